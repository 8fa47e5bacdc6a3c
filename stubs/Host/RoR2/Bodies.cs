// Stand-in for the game's body components: stats with levels and buffs, health and damage, teams,
// the motor, the input bank and the small components bodies carry. Plain, but they do what the
// plug-in reads from them.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public enum TeamIndex : sbyte
    {
        None = -1,
        Neutral,
        Player,
        Monster
    }

    public sealed class CharacterBody : MonoBehaviour
    {
        private static readonly List<CharacterBody> instances = new List<CharacterBody>();
        public static readonly ReadOnlyCollection<CharacterBody> readOnlyInstancesList = instances.AsReadOnly();

        public string baseNameToken;
        public float baseMaxHealth = 100f, levelMaxHealth = 30f;
        public float baseDamage = 12f, levelDamage = 2.4f;
        public float baseArmor, levelArmor;
        public float baseMoveSpeed = 7f, baseAcceleration = 80f, baseJumpPower = 15f;
        public float baseAttackSpeed = 1f, baseCrit = 1f;
        public float radius = 1f;
        /// <summary>Height of the core above the feet; the transform stands at the feet.</summary>
        public float coreHeight = 1f;
        public bool isPlayerControlled;
        /// <summary>Stand-in only: the level the run has given the body (the game reads it off the master).</summary>
        public float level = 1f;

        public float maxHealth { get; private set; }
        public float damage { get; private set; }
        public float armor { get; set; }
        public float moveSpeed { get; set; }
        public float acceleration { get; set; }
        public float attackSpeed { get; set; }
        public float crit { get; set; }
        public float jumpPower { get; set; }
        public float aimTimer { get; private set; }
        public Run.FixedTimeStamp localStartTime { get; private set; }

        private readonly List<BuffDef> buffs = new List<BuffDef>();
        private readonly List<(BuffDef buff, float left)> timed = new List<(BuffDef, float)>();

        public HealthComponent healthComponent => GetComponent<HealthComponent>();
        public TeamComponent teamComponent => GetComponent<TeamComponent>();
        public CharacterMotor characterMotor => GetComponent<CharacterMotor>();
        public CharacterDirection characterDirection => GetComponent<CharacterDirection>();
        public InputBankTest inputBank => GetComponent<InputBankTest>();
        public ModelLocator modelLocator => GetComponent<ModelLocator>();
        public SkillLocator skillLocator => GetComponent<SkillLocator>();
        public NetworkIdentity networkIdentity => GetComponent<NetworkIdentity>();
        /// <summary>
        /// Always null in this stub; in the game this is the body's CharacterMaster.
        /// </summary>
        public CharacterMaster master => null;
        public bool hasEffectiveAuthority => Util.HasEffectiveAuthority(gameObject);
        public Vector3 corePosition => transform.position + Vector3.up * coreHeight;
        public Vector3 footPosition => transform.position;
        public float bestFitRadius => radius;

        private void Awake()
        {
            localStartTime = Run.FixedTimeStamp.now;
            RecalculateStats();
            HealthComponent health = healthComponent;
            if (health) health.health = maxHealth;
        }

        private void OnEnable() => instances.Add(this);
        private void OnDisable() => instances.Remove(this);

        public string GetDisplayName() => string.IsNullOrEmpty(baseNameToken) ? name : Language.GetString(baseNameToken);

        public void SetAimTimer(float duration) => aimTimer = duration;

        public void RecalculateStats() => On.RoR2.CharacterBody.CallRecalculateStats(this);

        internal void RecalculateStatsCore()
        {
            // Only max health, damage and armour grow with level here, and items play no part. In
            // the game, level also raises move speed, attack speed, crit and jump power, and items
            // change the stats too.
            float gained = Mathf.Max(0f, level - 1f);
            float oldMax = maxHealth;
            maxHealth = baseMaxHealth + levelMaxHealth * gained;
            damage = baseDamage + levelDamage * gained;
            armor = baseArmor + levelArmor * gained;
            moveSpeed = baseMoveSpeed * (HasBuff(RoR2Content.Buffs.Slow50) ? 0.5f : 1f);
            acceleration = baseAcceleration;
            attackSpeed = baseAttackSpeed;
            crit = baseCrit;
            jumpPower = baseJumpPower;
            HealthComponent health = healthComponent;
            if (health && oldMax > 0f && maxHealth > oldMax) health.health += maxHealth - oldMax;
        }

        public bool HasBuff(BuffDef buff) => buff && buffs.Contains(buff);
        public int GetBuffCount(BuffDef buff) => buffs.Count(b => b == buff);
        public IEnumerable<BuffDef> activeBuffs => buffs.Distinct();

        public void AddBuff(BuffDef buff)
        {
            if (!buff || (!buff.canStack && HasBuff(buff))) return;
            buffs.Add(buff);
            if (GetBuffCount(buff) == 1) On.RoR2.CharacterBody.CallOnBuffFirstStackGained(this, buff);
            RecalculateStats();
        }

        public void RemoveBuff(BuffDef buff)
        {
            if (!buffs.Remove(buff)) return;
            RecalculateStats();
        }

        // A non-stacking buff keeps one timer, renewed to the longer of the two.
        public void AddTimedBuff(BuffDef buff, float duration, int maxStacks)
        {
            if (!buff) return;
            int at = timed.FindIndex(t => t.buff == buff);
            if (at >= 0 && (!buff.canStack || GetBuffCount(buff) >= maxStacks))
            {
                timed[at] = (buff, Mathf.Max(timed[at].left, duration));
                return;
            }
            timed.Add((buff, duration));
            AddBuff(buff);
        }

        public void ClearTimedBuffs(BuffIndex index)
        {
            BuffDef buff = BuffCatalog.Get(index);
            if (!buff) return;
            timed.RemoveAll(t => t.buff == buff);
            bool had = buffs.RemoveAll(b => b == buff) > 0;
            if (had) RecalculateStats();
        }

        private void FixedUpdate()
        {
            aimTimer = Mathf.Max(0f, aimTimer - Time.fixedDeltaTime);
            for (int i = timed.Count - 1; i >= 0; i--)
            {
                float left = timed[i].left - Time.fixedDeltaTime;
                if (left > 0f)
                {
                    timed[i] = (timed[i].buff, left);
                    continue;
                }
                BuffDef buff = timed[i].buff;
                timed.RemoveAt(i);
                RemoveBuff(buff);
            }
        }
    }

    public sealed class HealthComponent : MonoBehaviour
    {
        public float health;
        public float barrier;

        public CharacterBody body => GetComponent<CharacterBody>();
        public float fullHealth => body ? body.maxHealth : health;
        public bool alive => health > 0f;

        public void TakeDamage(DamageInfo damageInfo) => On.RoR2.HealthComponent.CallTakeDamage(this, damageInfo);

        // Armour reduces, crit doubles, barrier absorbs first, force moves the motor, and the server
        // damage event reports what landed. A blow from the victim's own team does nothing.
        internal void TakeDamageCore(DamageInfo damageInfo)
        {
            // This version has no shields, damage types, item procs or death handling. A body that
            // reaches zero health here only reads as not alive. In the game, reaching zero health
            // makes the character die.
            if (!alive || damageInfo == null || damageInfo.rejected) return;
            TeamIndex team = TeamComponent.GetObjectTeam(gameObject);
            if (damageInfo.attacker && damageInfo.attacker != gameObject
                && TeamComponent.GetObjectTeam(damageInfo.attacker) == team && team != TeamIndex.None)
            {
                damageInfo.rejected = true;
                return;
            }
            float armor = body ? body.armor : 0f;
            float amount = damageInfo.damage * (damageInfo.crit ? 2f : 1f);
            amount *= armor >= 0f ? 100f / (100f + armor) : 2f - 100f / (100f - armor);
            float absorbed = Mathf.Min(barrier, amount);
            barrier -= absorbed;
            float dealt = Mathf.Min(health, amount - absorbed) + absorbed;
            health = Mathf.Max(0f, health - (amount - absorbed));
            CharacterMotor motor = GetComponent<CharacterMotor>();
            if (motor && damageInfo.force != Vector3.zero) motor.ApplyForce(damageInfo.force);
            GlobalEventManager.ServerDamageDealt(new DamageReport(damageInfo, this, dealt));
        }

        /// <summary>
        /// This stub ignores procChainMask and nonRegen. In the game, these take part in item
        /// effects that react to healing.
        /// </summary>
        public float Heal(float amount, ProcChainMask procChainMask, bool nonRegen = true)
        {
            CharacterBody owner = body;
            if (!alive || amount <= 0f || owner && owner.HasBuff(RoR2Content.Buffs.HealingDisabled)) return 0f;
            float before = health;
            health = Mathf.Min(fullHealth, health + amount);
            return health - before;
        }

        public void AddBarrier(float amount)
        {
            if (!alive || amount <= 0f) return;
            barrier = Mathf.Min(fullHealth, barrier + amount);
        }
    }

    public sealed class TeamComponent : MonoBehaviour
    {
        private static readonly List<TeamComponent> all = new List<TeamComponent>();

        public TeamIndex teamIndex = TeamIndex.Neutral;
        public CharacterBody body => GetComponent<CharacterBody>();

        private void OnEnable() => all.Add(this);
        private void OnDisable() => all.Remove(this);

        public static ReadOnlyCollection<TeamComponent> GetTeamMembers(TeamIndex team) =>
            all.Where(t => t && t.teamIndex == team).ToList().AsReadOnly();

        public static TeamIndex GetObjectTeam(GameObject gameObject)
        {
            TeamComponent team = gameObject ? gameObject.GetComponent<TeamComponent>() : null;
            return team ? team.teamIndex : TeamIndex.None;
        }
    }

    public sealed class TeamFilter : MonoBehaviour
    {
        public TeamIndex teamIndex = TeamIndex.None;
    }

    public sealed class CharacterMaster : MonoBehaviour
    {
    }

    // The motor: velocity, gravity and ground contact against the world's boxes. The transform
    // stands at the feet.
    public sealed class CharacterMotor : MonoBehaviour
    {
        public Vector3 velocity;
        public Vector3 moveDirection;
        public Vector3 rootMotion;
        public bool useGravity = true;
        public float mass = 100f;
        public bool isGrounded { get; private set; }
        private bool mustUnground;
        public KinematicCharacterController.KinematicCharacterMotor Motor => GetComponent<KinematicCharacterController.KinematicCharacterMotor>();

        public void ApplyForce(Vector3 force)
        {
            velocity += force / mass;
            if (force.y > 0f) mustUnground = true;
        }

        /// <summary>Leaves the ground at the motor's next step, as a jump or a launch does.</summary>
        public void Unground() => mustUnground = true;

        /// <summary>
        /// The game's motor moves through the kinematic character controller with capsule
        /// collision. This one checks walls with a single knee-high linecast along the flat step
        /// and finds the ground with a downward raycast.
        /// </summary>
        private void FixedUpdate()
        {
            float dt = Time.fixedDeltaTime;
            if (mustUnground) isGrounded = mustUnground = false;
            CharacterBody body = GetComponent<CharacterBody>();
            float speed = body ? body.moveSpeed : 7f;
            float accel = body ? body.acceleration : 80f;
            var flat = new Vector3(velocity.x, 0f, velocity.z);
            Vector3 wanted = new Vector3(moveDirection.x, 0f, moveDirection.z) * speed;
            if (isGrounded) flat = Vector3.MoveTowards(flat, wanted, accel * dt);
            else if (wanted.sqrMagnitude > 0f) flat = Vector3.MoveTowards(flat, wanted, accel * 0.25f * dt);
            velocity = new Vector3(flat.x, velocity.y, flat.z);
            if (useGravity && !isGrounded) velocity += Physics.gravity * dt;
            if (isGrounded && velocity.y < 0f) velocity.y = 0f;

            Vector3 from = transform.position;
            Vector3 step = velocity * dt + rootMotion;
            rootMotion = Vector3.zero;
            Vector3 to = from + step;
            int world = LayerIndex.world.mask;
            var knee = Vector3.up * 0.5f;
            var flatStep = new Vector3(step.x, 0f, step.z);
            if (flatStep.sqrMagnitude > 1e-8f && Physics.Linecast(from + knee, from + knee + flatStep, out RaycastHit wall, world,
                    QueryTriggerInteraction.Ignore))
            {
                to.x = from.x;
                to.z = from.z;
                velocity -= Vector3.Project(new Vector3(velocity.x, 0f, velocity.z), wall.normal);
            }
            float top = Mathf.Max(from.y, to.y) + 0.5f;
            bool wasGrounded = isGrounded;
            isGrounded = false;
            if (velocity.y <= 0.01f && Physics.Raycast(new Vector3(to.x, top, to.z), Vector3.down, out RaycastHit ground,
                    top - to.y + (wasGrounded ? 0.3f : 0.05f), world, QueryTriggerInteraction.Ignore))
            {
                to.y = ground.point.y;
                isGrounded = true;
                velocity.y = 0f;
            }
            transform.position = to;
        }
    }

    public sealed class RigidbodyMotor : MonoBehaviour
    {
        public Vector3 moveVector;
    }

    public sealed class CharacterDirection : MonoBehaviour
    {
        public Vector3 moveVector;

        public Vector3 forward
        {
            get => transform.forward;
            set
            {
                value.y = 0f;
                if (value.sqrMagnitude > 1e-6f) transform.rotation = Quaternion.LookRotation(value);
            }
        }

        private void FixedUpdate()
        {
            if (moveVector.sqrMagnitude > 1e-6f) forward = moveVector;
        }
    }

    public sealed class ModelLocator : MonoBehaviour
    {
        public Transform modelTransform;
    }

    // The game's stun hook: a stunned body cannot act until the stun runs out.
    public sealed class SetStateOnHurt : MonoBehaviour
    {
        public bool canBeStunned = true;
        public float stunnedUntil { get; private set; } = -1f;
        public int stuns { get; private set; }
        public bool isStunned => Time.fixedTime < stunnedUntil;

        /// <summary>
        /// This stub only counts the stun and records when it ends, which GenericCharacterMain
        /// checks. In the game, stunning moves the body's state machine into a stun state.
        /// </summary>
        public static void SetStunOnObject(GameObject target, float duration)
        {
            SetStateOnHurt hurt = target ? target.GetComponent<SetStateOnHurt>() : null;
            if (!hurt || !hurt.canBeStunned) return;
            hurt.stuns++;
            hurt.stunnedUntil = Mathf.Max(hurt.stunnedUntil, Time.fixedTime + duration);
        }
    }

    public struct ButtonState
    {
        public bool down;
        public bool wasDown;
        public bool hasPressBeenClaimed;
        public bool justPressed => down && !wasDown;
        public bool justReleased => !down && wasDown;

        // Releasing the button clears the claim, so the next press counts as fresh.
        public void PushState(bool newState)
        {
            hasPressBeenClaimed &= newState;
            wasDown = down;
            down = newState;
        }
    }

    public sealed class InputBankTest : MonoBehaviour
    {
        public ButtonState skill1, skill2, skill3, skill4, jump;
        public Vector3 moveVector;
        private Vector3 aim = Vector3.forward;
        private readonly bool[] held = new bool[5];
        private static readonly string[] names = { "primary", "secondary", "utility", "special", "jump" };

        public Vector3 aimDirection
        {
            get => aim;
            set => aim = value.sqrMagnitude > 1e-8f ? value.normalized : aim;
        }

        public Vector3 aimOrigin
        {
            get
            {
                CharacterBody body = GetComponent<CharacterBody>();
                return body ? body.corePosition : transform.position;
            }
        }

        public Ray GetAimRay() => new Ray(aimOrigin, aimDirection);

        /// <summary>Stand-in only: the player holds or lets go of a button ("primary" ... "special", "jump").</summary>
        public bool Hold(string button, bool down)
        {
            int at = Array.IndexOf(names, button);
            if (at < 0) return false;
            held[at] = down;
            return true;
        }

        // The player's input arrives before the body's machines run each step.
        private void FixedUpdate()
        {
            skill1.PushState(held[0]);
            skill2.PushState(held[1]);
            skill3.PushState(held[2]);
            skill4.PushState(held[3]);
            jump.PushState(held[4]);
        }
    }

    public sealed class Run
    {
        public struct FixedTimeStamp
        {
            private readonly float t;

            private FixedTimeStamp(float t) { this.t = t; }

            /// <summary>
            /// Measured from Unity's fixed time here. The game's Run.FixedTimeStamp counts from the
            /// run's own fixed time.
            /// </summary>
            public static FixedTimeStamp now => new FixedTimeStamp(Time.fixedTime);
            public float timeSince => Time.fixedTime - t;
        }
    }
}

namespace KinematicCharacterController
{
    public sealed class KinematicCharacterMotor : MonoBehaviour
    {
        public void SetPosition(Vector3 position) => transform.position = position;
    }
}
