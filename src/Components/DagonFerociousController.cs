/*
 * Drives one short-lived shark. Launch builds a host object, moves a start that lies across a
 * domain wall back to the caster's side, and draws the fish body. Each fixed update swells the
 * fish toward full size and picks a steering goal in priority order: the nearest enemy in a
 * same-team domain, then soaked prey, then the launch target under a limited turn budget. It then
 * advances at fixed speed, cutting the step at the first domain wall or world hit. Every swept
 * segment deals capsule damage and records bodies crossed, and the first crossing restores cursed
 * energy once. The fish ends by splashing, or after one second, and its body is destroyed with it.
 */
using System.Collections.Generic;
using System.Globalization;
using GojoSatoruMod.Components;
using GojoSatoruMod.Dagon.Content;
using GojoSatoruMod.Dagon.Visuals;
using GojoSatoruMod.States;
using GojoSatoruMod.Visuals;
using RoR2;
using UnityEngine;

namespace GojoSatoruMod.Dagon.Components
{
    /// <summary>
    /// Ferocious Fish: a short-lived shark that homes on prey, bites along its
    /// path and splashes on terrain or a domain wall.
    /// </summary>
    internal sealed class DagonFerociousController : MonoBehaviour
    {
        internal const float Coefficient = 7f;
        /// <summary>
        /// At 70 units per second for a 1 s life, an unobstructed shark covers about 70 units.
        /// </summary>
        private const float Speed = 70f;
        private const float Life = 1f;
        private const float BiteRadius = 2.0f;
        private const float ProcCoefficient = 1f;
        /// <summary>
        /// growth moves toward 1 at step / 0.15 per update; a worn fish at 0.4 reaches full size
        /// after 0.09 s.
        /// </summary>
        private const float SwellSeconds = 0.15f;
        private float growth = 1f;
        internal const float BodyLength = 2.4f;
        private const float Force = 0f;
        /// <summary>
        /// Turn rate is Speed / radius in radians per second: 7 rad/s while hunting, 3.5 rad/s
        /// while seeking. Seeking is also capped at 12 degrees in total per target.
        /// </summary>
        private const float HuntTurnRadius = 10f;
        private const float SeekTurnRadius = 20f;
        private const float SeekBudgetDegrees = 12f;

        internal static void Launch(GameObject attacker, TeamIndex team, Vector3 position, Vector3 direction,
            float damage, bool crit, CharacterBody target, DagonFishBody worn)
        {
            GameObject host = new GameObject("DagonFerociousFish");
            host.transform.position = position;
            DagonFerociousController controller = host.AddComponent<DagonFerociousController>();
            controller.attacker = attacker;
            controller.attackerBody = attacker ? attacker.GetComponent<CharacterBody>() : null;
            Vector3 safeFirst = default(Vector3);
            DomainRegistry.Room launchRoom = null;
            // Checks for a wall between the caster's point and the spawn; if one lies between, the
            // fish starts at the returned point on the caster's side.
            if (controller.attackerBody && DomainBarrier.FirstWall(DomainBarrier.Point(controller.attackerBody),
                position, WallMargin, ref safeFirst, ref launchRoom))
            {
                position = safeFirst;
                host.transform.position = safeFirst;
                if (!launchWalledLogged)
                {
                    launchWalledLogged = true;
                    Plugin.Log.LogInfo("swarm: first shark started across a domain wall, moved to the caster's side room="
                        + (launchRoom != null && launchRoom.Caster ? launchRoom.Caster.GetDisplayName() : "none"));
                }
            }
            controller.team = team;
            controller.direction = direction.normalized;
            controller.damage = damage;
            controller.crit = crit;
            controller.target = target;
            // Cached once; Spine reads nose, side and beat, which Swim sets before each redraw.
            controller.spine = controller.Spine;
            // A worn body is reused and swells from its own Grow, clamped to 0..1; a fresh shark
            // body starts at full size.
            controller.body = worn ?? DagonFishBody.Create(DagonFishBody.Kind.Shark, "DagonFerociousFishBody", BodyLength);
            controller.growth = worn != null ? Mathf.Clamp01(worn.Grow) : 1f;
            controller.Swim(position);
        }

        /// <summary>
        /// victims is handed to every capsule hit of this fish; passed collects bodies the fish
        /// crossed, which are never chosen as targets again and trigger the energy restore.
        /// </summary>
        private readonly HashSet<HealthComponent> victims = new HashSet<HealthComponent>();
        private readonly HashSet<HealthComponent> passed = new HashSet<HealthComponent>();

        private GameObject attacker;
        private CharacterBody attackerBody;
        private TeamIndex team;
        private Vector3 direction;
        private float damage;
        private bool crit;
        private float age;

        private CharacterBody target;
        // Degrees of turn spent toward this target, capped by SeekBudgetDegrees
        private float turnSpent;

        private bool finished;
        private bool restored;
        private static bool restoreLogged;

        private DagonFishBody body;
        private Vector3 nose;
        private Vector3 side;
        private float beat;
        private System.Func<float, Vector3> spine;
        private const float WallMargin = 0.3f;
        private static bool wallLogged;
        private static bool launchWalledLogged;

        private void FixedUpdate()
        {
            if (finished) return;

            float step = Time.fixedDeltaTime;
            age += step;
            growth = Mathf.MoveTowards(growth, 1f, step / SwellSeconds);
            Vector3 position = transform.position;

            // A target already passed through, or behind a domain wall, is dropped
            if (target)
            {
                if ((target.healthComponent && passed.Contains(target.healthComponent)) || WalledFromCaster(target))
                    target = null;
            }
            // Hunting inside a domain outranks soaked prey, which outranks the launch target; each
            // candidate is skipped if already crossed or walled off from the caster.
            if (DagonDomainField.TryGetHuntingGround(team, position, out CharacterBody encircled)
                && encircled.healthComponent && !passed.Contains(encircled.healthComponent)
                && !WalledFromCaster(encircled))
            {
                // Inside a friendly domain the shark turns toward the nearest enemy in it
                Steer(encircled.corePosition - position, (Speed / HuntTurnRadius) * step);
            }
            else if (DagonSoaked.TryFindPrey(team, position, direction, passed, out CharacterBody quarry)
                && !WalledFromCaster(quarry))
            {
                // Otherwise soaked prey is preferred
                Steer(quarry.corePosition - position, (Speed / HuntTurnRadius) * step);
            }
            else if (target)
            {
                if (!target.healthComponent || !target.healthComponent.alive)
                {
                    target = null;
                }
                else if (turnSpent < SeekBudgetDegrees)
                {
                    // Aim slightly above the target's core
                    Vector3 before = direction;
                    Steer(target.corePosition + Vector3.up * 0.2f - position,
                        Mathf.Min((Speed / SeekTurnRadius) * step, (SeekBudgetDegrees - turnSpent) * Mathf.Deg2Rad));
                    // The angle actually turned is charged, which can be less than the limit when
                    // the fish already points near the target.
                    turnSpent += Vector3.Angle(before, direction);
                }
            }

            Vector3 destination = position + direction * (Speed * step);
            Vector3 wallPoint = default(Vector3);
            DomainRegistry.Room wallRoom = null;
            // The wall check runs first so the terrain linecast covers only the stretch before the
            // wall; terrain closer than the wall still wins.
            bool stoppedAtWall = DomainBarrier.FirstWall(position, destination, WallMargin,
                ref wallPoint, ref wallRoom);
            if (stoppedAtWall) destination = wallPoint;

            // The fish bites only up to the hit point and ends there without moving.
            if (Physics.Linecast(position, destination, out RaycastHit hit, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
            {
                Bite(position, hit.point);
                Splash(hit.point);
                return;
            }

            if (stoppedAtWall)
            {
                Bite(position, wallPoint);
                SplashOnWall(wallPoint, wallRoom);
                return;
            }

            // Damage sweeps the old-to-new segment before the fish moves.
            Bite(position, destination);
            transform.position = destination;
            Swim(destination);

            // Life is checked only after a full unobstructed move, so a fish that splashes ends
            // earlier.
            if (age >= Life) Retire();
        }

        private void Bite(Vector3 from, Vector3 to)
        {
            JujutsuDamageUtility.FireCapsuleSegment(attacker, team, from, to, BiteRadius, damage,
                direction * Force, crit, ProcCoefficient, DamageTypeCombo.GenericPrimary, victims,
                DagonFishSkin.SharkGlow);
            DagonHunt.CollectAlong(team, from, to, BiteRadius, passed, attackerBody);
            // Only the first step that leaves passed non-empty triggers the restore.
            if (!restored && passed.Count > 0) Restore();
        }

        // One release restores the caster once, however many the shark crosses
        private void Restore()
        {
            // The flag is set before the authority check, so copies without authority also stop
            // trying.
            restored = true;
            if (!attacker || !Util.HasEffectiveAuthority(attacker)) return;
            CursedEnergyController energy = attacker.GetComponent<CursedEnergyController>();
            if (!energy) return;
            energy.RestoreFromMelee(DagonSurvivor.Costs.SharkRestore);
            if (!restoreLogged)
            {
                restoreLogged = true;
                Plugin.Log.LogInfo("swarm: shark swam through a body, energy +" + DagonSurvivor.Costs.SharkRestore.ToString("0") + " base");
            }
        }

        private bool WalledFromCaster(CharacterBody candidate)
        {
            // A body counts as walled off when DomainBarrier.Divides finds a room separating it
            // from the caster.
            return candidate && attackerBody && DomainBarrier.Divides(attackerBody, candidate) != null;
        }

        private void SplashOnWall(Vector3 at, DomainRegistry.Room room)
        {
            if (!wallLogged)
            {
                wallLogged = true;
                Plugin.Log.LogInfo("swarm: first shark stopped by a domain wall room="
                    + (room != null && room.Caster ? room.Caster.GetDisplayName() : "none")
                    + " age=" + age.ToString("0.00", CultureInfo.InvariantCulture) + "s");
            }
            DomainBarrier.Touch(room, at);
            Splash(at);
        }

        private void Retire()
        {
            finished = true;
            Destroy(gameObject);
        }

        private void Steer(Vector3 towards, float maxRadians)
        {
            // A near-zero offset leaves direction unchanged; otherwise the turn is limited to
            // maxRadians with no change in length.
            if (towards.sqrMagnitude < 0.0001f) return;
            direction = Vector3.RotateTowards(direction, towards.normalized, maxRadians, 0f).normalized;
        }

        private void Swim(Vector3 at)
        {
            if (body == null) return;
            nose = at;
            // side is perpendicular to travel; a vertical direction makes the cross with up
            // vanish, so right is used instead.
            side = Vector3.Cross(direction, Vector3.up);
            if (side.sqrMagnitude < 0.0001f) side = Vector3.Cross(direction, Vector3.right);
            side.Normalize();
            // Fast, flat tail flicks; the bend values sway with them a little.
            beat = age * 14f;
            float flick = Mathf.Sin(age * 13f);
            body.Grow = growth;
            // The two bend values sway between 6 and 14 and between 19 and 35 as flick runs from
            // -1 to 1.
            body.Redraw(spine, direction, 10f + 4f * flick,
                27f + 8f * flick);
        }

        // Point along the body from nose (t = 0) backward, with a sideways
        // sine sway that widens toward the tail.
        private Vector3 Spine(float t)
        {
            // At t = 1 and full growth the point lies 2.4 units behind the nose with up to 0.28
            // units of sideways sway; at t = 0 it is the nose with no sway.
            return nose
                - direction * (t * BodyLength * growth)
                + side * (Mathf.Sin(t * 5.5f - beat) * 0.28f * growth * t);
        }

        private void Splash(Vector3 position)
        {
            // finished stops further updates before the host is actually destroyed.
            finished = true;
            JujutsuMotes.Burst(position, -direction, DagonFishSkin.SharkGlow, 1.6f, JujutsuMoteKind.Jujutsu, 14);
            Destroy(gameObject);
        }

        private void OnDestroy()
        {
            // A worn body is destroyed here as well, since it becomes this fish's body.
            body?.Destroy();
        }
    }
}
