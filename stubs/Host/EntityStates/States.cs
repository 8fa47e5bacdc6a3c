// Stand-in for the game's entity states: the base state with its ages and components, the skill
// state, and the character's main state, which for the authority runs the skill buttons exactly as
// the game does and jumps from the ground.
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace EntityStates
{
    public enum InterruptPriority
    {
        Any,
        Skill,
        PrioritySkill,
        Pain,
        Stun,
        Frozen,
        Vehicle,
        Death
    }

    public class EntityState
    {
        public EntityStateMachine outer;

        public float fixedAge { get; protected set; }
        public float age { get; protected set; }
        public GameObject gameObject => outer.gameObject;
        public Transform transform => outer.transform;
        public bool isAuthority => Util.HasEffectiveAuthority(gameObject);
        public CharacterBody characterBody => GetComponent<CharacterBody>();
        public CharacterMotor characterMotor => GetComponent<CharacterMotor>();
        public CharacterDirection characterDirection => GetComponent<CharacterDirection>();
        public InputBankTest inputBank => GetComponent<InputBankTest>();
        public SkillLocator skillLocator => GetComponent<SkillLocator>();
        public HealthComponent healthComponent => GetComponent<HealthComponent>();

        public T GetComponent<T>() => outer.GetComponent<T>();

        public virtual void OnEnter()
        {
        }

        public virtual void OnExit()
        {
        }

        public virtual void FixedUpdate() => fixedAge += Time.fixedDeltaTime;
        public virtual void Update() => age += Time.deltaTime;

        public virtual void OnSerialize(NetworkWriter writer)
        {
        }

        public virtual void OnDeserialize(NetworkReader reader)
        {
        }

        public virtual InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;

        protected TeamIndex GetTeam() => TeamComponent.GetObjectTeam(gameObject);
    }

    public class BaseState : EntityState
    {
        protected float damageStat, attackSpeedStat, critStat, moveSpeedStat;

        public override void OnEnter()
        {
            base.OnEnter();
            if (!characterBody) return;
            damageStat = characterBody.damage;
            attackSpeedStat = characterBody.attackSpeed;
            critStat = characterBody.crit;
            moveSpeedStat = characterBody.moveSpeed;
        }

        protected Ray GetAimRay() => inputBank ? inputBank.GetAimRay() : new Ray(transform.position, transform.forward);

        protected bool RollCrit() => characterBody && Util.CheckRoll(critStat, characterBody.master);
    }

    public class BaseSkillState : BaseState
    {
        public GenericSkill activatorSkillSlot { get; set; }
    }

    public class Idle : EntityState
    {
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Any;
    }

    public class GenericCharacterMain : BaseState
    {
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!isAuthority || !inputBank) return;
            SetStateOnHurt hurt = GetComponent<SetStateOnHurt>();
            if (hurt && hurt.isStunned) return;
            if (characterMotor) characterMotor.moveDirection = inputBank.moveVector;
            if (characterDirection)
            {
                Vector3 aim = inputBank.aimDirection;
                characterDirection.moveVector = new Vector3(aim.x, 0f, aim.z);
            }
            // Only jumps from the ground happen here, and there is no sprinting. The game's main
            // state also handles sprint input and allows air jumps up to the body's maximum jump
            // count.
            if (characterMotor && inputBank.jump.justPressed && characterMotor.isGrounded && characterBody)
            {
                characterMotor.Unground();
                characterMotor.velocity.y = characterBody.jumpPower;
            }
            SkillLocator skills = skillLocator;
            if (!skills) return;
            Handle(skills.primary, ref inputBank.skill1);
            Handle(skills.secondary, ref inputBank.skill2);
            Handle(skills.utility, ref inputBank.skill3);
            Handle(skills.special, ref inputBank.skill4);
        }

        private static void Handle(GenericSkill skill, ref ButtonState button)
        {
            if (skill && button.down && (!skill.mustKeyPress || !button.hasPressBeenClaimed) && skill.ExecuteIfReady())
                button.hasPressBeenClaimed = true;
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Any;
    }
}
