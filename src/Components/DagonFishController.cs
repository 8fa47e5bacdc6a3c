/*
 * Spawns short-lived swarm fish and moves each one a step at a time until world geometry, a domain
 * wall, a bite or old age ends it. Launch enforces the shared cap, moves a fish that starts across
 * a wall back to the caster's side, builds or reuses its body and draws it at once. FixedUpdate
 * then steers toward a hunting ground or prey, clips the step at the first wall, casts against the
 * world and searches for a body along the step, and bites, splashes or moves. Fish of one burst
 * share a Volley, so only the first unwalled bite refunds energy. OnDestroy drops the fish from
 * the live list and tears down its body, however it ended.
 */
using System;
using System.Collections.Generic;
using EntityStates;
using GojoSatoruMod.Components;
using GojoSatoruMod.States;
using GojoSatoruMod.Dagon.Content;
using GojoSatoruMod.Dagon.Visuals;
using GojoSatoruMod.Visuals;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace GojoSatoruMod.Dagon.Components
{
    // One fish of the swarm: it swims ahead, may steer toward prey, bites
    // the first body along its path and stops at domain walls.
    internal sealed class DagonFishController : MonoBehaviour
    {
        internal const float Speed = 80f;
        internal const float HunterSpeed = 65f;

        /// <summary>
        /// Lifetimes in seconds of age, which counts only after any delay. Life or HunterLife is
        /// picked again every step, and HeldLife replaces it on steps spent inside an unwalled
        /// hunting ground. A plain fish of age 1.2 s that leaves a ground therefore retires on its
        /// next step.
        /// </summary>
        private const float Life = 0.9f;
        private const float HunterLife = 1.6f;
        private const float HeldLife = 2f;
        /// <summary>
        /// Radius of the body search along each step.
        /// </summary>
        private const float BiteRadius = 1.4f;
        /// <summary>
        /// BiteSphere is the radius of the damage sphere centred on the victim's core.
        /// </summary>
        private const float BiteSphere = 1.4f;
        private const float ProcCoefficient = 0.35f;
        /// <summary>
        /// Growth moves toward 1 by dt/0.1 each step, so a fish at 0.5 is full after 0.05 s.
        /// </summary>
        private const float SwellSeconds = 0.1f;
        internal const float BodyLength = 0.75f;
        internal const float HunterBodyLength = 0.9f;
        /// <summary>
        /// The turn rate is speed divided by radius, in radians per second. At speed 80 inside a
        /// domain that is about 16.7 rad/s, or 0.33 rad on a 0.02 s step. A hunter at 65 turns at
        /// 13 rad/s.
        /// </summary>
        private const float DomainTurnRadius = 4.8f;
        private const float HunterTurnRadius = 5f;
        private const float HunterRange = 45f;
        private const float HunterConeDegrees = 50f;
        // Cap the live fish: above the roof the oldest one retires.
        private const int MaxLive = 40;
        private const float WallMargin = 0.3f;
        /// <summary>
        /// Shared by all fish: each log line below is written only the first time its case happens,
        /// and nothing here clears these flags.
        /// </summary>
        private static bool wallLogged;
        private static bool preyWalledLogged;
        private static bool launchWalledLogged;
        private static bool biteWalledLogged;
        private static bool volleyLogged;

        /// <summary>
        /// In launch order, so index 0 is the oldest fish; OnDestroy removes entries.
        /// </summary>
        private static readonly List<DagonFishController> live =
            new List<DagonFishController>();

        // One burst, one energy refund: the first fish of it to strike a
        // body pays for the whole volley (PayVolley).
        internal sealed class Volley
        {
            /// <summary>
            /// Set once, by the first bite on the attacker's authoritative machine, and never
            /// cleared.
            /// </summary>
            internal bool Paid;
        }

        /// <summary>
        /// Null for a fish launched without a burst, which then refunds nothing.
        /// </summary>
        private Volley volley;
        private GameObject attacker;
        private CharacterBody attackerBody;
        private TeamIndex team;
        private Vector3 direction;
        private float speed;
        private float damage;
        private bool crit;
        /// <summary>
        /// Drives both the lifetime and the wiggle, and stands still while delayed.
        /// </summary>
        private float age;
        private float wigglePhase;
        // The hunter's single prey, looked for again once it is lost.
        private CharacterBody target;
        private bool hunter;
        private float length;
        private float growth = 1f;
        /// <summary>
        /// Seconds the fish holds still before it ages or moves.
        /// </summary>
        private float delay;
        /// <summary>
        /// Destroy is deferred, so this stops a retired or splashed fish from running another step.
        /// </summary>
        private bool finished;

        private DagonFishBody body;
        /// <summary>
        /// Swim writes nose, side and beat; Spine reads them while Redraw samples it.
        /// </summary>
        private Vector3 nose;
        private Vector3 side;
        private float beat;
        /// <summary>
        /// Cached once, so each Redraw gets the same delegate instead of a new method-group
        /// conversion.
        /// </summary>
        private Func<float, Vector3> spine;

        // Makes a fish and swims it. Every fish of one burst shares the
        // burst's volley, so the burst pays once.
        internal static void Launch(GameObject attacker, TeamIndex team,
            Vector3 position, Vector3 direction, float speed, float damage,
            bool crit, bool hunter, CharacterBody target, float wigglePhase,
            float delay, DagonFishBody worn, Volley volley = null)
        {
            // Cap first, before spawning the replacement.
            if (live.Count >= MaxLive)
            {
                // With 40 live, launching one more retires the first launched and leaves 40.
                var oldest = live[0];
                live.RemoveAt(0);
                // The list may still hold a fish destroyed earlier this frame.
                if (oldest) oldest.Retire();
            }

            var obj = new GameObject("DagonSwarmFish");
            obj.transform.position = position;

            var fish = obj.AddComponent<DagonFishController>();
            fish.attacker = attacker;
            // Null when there is no attacker or it has no body. Then the launch wall check is
            // skipped, and bites are never withheld by walls.
            fish.attackerBody = attacker ? attacker.GetComponent<CharacterBody>() : null;
            // A fish aimed across a wall starts this side of it.
            Vector3 walled = default;
            DomainRegistry.Room room = null;
            // Tests the line from the caster to the spawn point and starts the fish at the wall
            // point if a wall crosses it.
            if (fish.attackerBody
                && DomainBarrier.FirstWall(
                    DomainBarrier.Point(fish.attackerBody), position,
                    WallMargin, ref walled, ref room))
            {
                position = walled;
                obj.transform.position = walled;
                if (!launchWalledLogged)
                {
                    launchWalledLogged = true;
                    string keeper = room != null && room.Caster
                        ? room.Caster.GetDisplayName() : "none";
                    Plugin.Log.LogInfo(
                        "swarm: first fish started across a domain wall,"
                        + " moved to the caster's side "
                        + FormattableString.Invariant(
                            $"room={keeper} hunter={hunter}"));
                }
            }
            fish.volley = volley;
            fish.team = team;
            fish.direction = direction.normalized;
            fish.speed = speed;
            fish.damage = damage;
            fish.crit = crit;
            fish.hunter = hunter;
            // Only a hunter keeps a target.
            fish.target = hunter ? target : null;
            fish.wigglePhase = wigglePhase;
            // A negative delay counts as none.
            fish.delay = Mathf.Max(0f, delay);
            fish.length = hunter ? HunterBodyLength : BodyLength;
            fish.spine = fish.Spine;
            // A worn body is reused; otherwise a new one of the matching kind and length is built.
            fish.body = worn ?? DagonFishBody.Create(
                hunter ? DagonFishBody.Kind.Hunter
                    : DagonFishBody.Kind.Piranha,
                "DagonSwarmFishBody", fish.length);
            // A worn fish keeps its own growth; a new one starts full.
            fish.growth = worn != null ? Mathf.Clamp01(worn.Grow) : 1f;
            // Added after setup, so list order stays launch order for the cap.
            live.Add(fish);
            // Draws at once, so the fish shows before its first physics step.
            fish.Swim(position);
        }

        private void FixedUpdate()
        {
            if (finished) return;
            float dt = Time.fixedDeltaTime;
            Vector3 at = transform.position;

            // A delayed fish keeps still until its delay runs out.
            if (delay > 0f)
            {
                // The fish is redrawn in place with age and growth frozen, so its pose holds.
                delay -= dt;
                Swim(at);
                return;
            }

            age += dt;
            growth = Mathf.MoveTowards(growth, 1f, dt / SwellSeconds);
            float life = hunter ? HunterLife : Life;
            // A hunting ground that is not walled from the caster wins over prey. The fish turns
            // toward the ground's core, and a hunter's target is not updated meanwhile.
            if (DagonDomainField.TryGetHuntingGround(team, at, out var ground)
                && !WalledFromCaster(ground))
            {
                Steer(ground.corePosition - at, (speed / DomainTurnRadius) * dt);
                life = HeldLife;
            }
            else if (hunter)
            {
                // A dead or healthless target is dropped and searched for again below.
                if (target && (!target.healthComponent
                    || !target.healthComponent.alive))
                    target = null;
                if (!target)
                    target = DagonHunt.Ahead(team, at, direction,
                        HunterRange, HunterConeDegrees, attackerBody);
                // Prey behind a wall is dropped, so this step flies straight and the next one
                // searches again.
                if (WalledFromCaster(target)) target = null;
                if (target)
                    Steer(target.corePosition - at,
                        (speed / HunterTurnRadius) * dt);
            }

            // Domain walls stop the fish along its step.
            Vector3 place = at + direction * (speed * dt);
            // At speed 80 on a 0.02 s step the fish moves 1.6 units, cut short at any wall.
            Vector3 wallAt = default;
            DomainRegistry.Room wallRoom = null;
            bool walled = DomainBarrier.FirstWall(
                at, place, WallMargin, ref wallAt, ref wallRoom);
            if (walled) place = wallAt;

            // Cast on the clipped step, so geometry beyond a wall is never reached.
            if (Physics.Linecast(at, place, out var hit,
                LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
            {
                Splash(hit.point);
                return;
            }

            // Searched on the clipped step too, so bodies past a wall are never bitten.
            var victim = DagonHunt.FirstBodyAlong(
                team, at, place, BiteRadius, null, false);
            if (victim)
            {
                var strike = victim.corePosition;
                // A non-null room means a wall divides caster and victim; the bite then does no
                // damage and pays nothing.
                var keeps = attackerBody
                    ? DomainBarrier.Divides(attackerBody, victim) : null;
                if (keeps != null)
                {
                    BiteWalled(victim, keeps, walled, wallAt, wallRoom, at);
                    return;
                }
                // One hit per fish, a sphere on the victim's core.
                JujutsuDamageUtility.FireSphere(
                    attacker, team, strike, BiteSphere,
                    damage, 0f, 0f, crit, ProcCoefficient,
                    DamageTypeCombo.GenericPrimary, null, false);
                // Refund comes before the splash that destroys the fish.
                PayVolley();
                Splash(strike);
                return;
            }

            // Reached only when no body lay along the clipped step.
            if (walled)
            {
                SplashOnWall(wallAt, wallAt, wallRoom);
                return;
            }

            transform.position = place;
            Swim(place);

            // Checked after the move, so the last step is still drawn.
            if (age >= life) Retire();
        }

        // One refund per volley: the first bite claims it, and only the
        // attacker's authoritative machine restores energy.
        private void PayVolley()
        {
            // Only the authoritative machine marks the volley paid, so fish on other machines
            // simply return.
            if (volley == null || volley.Paid || !attacker
                || !Util.HasEffectiveAuthority(attacker)) return;
            // Marked before the controller lookup, so a caster without one still uses up the
            // volley.
            volley.Paid = true;
            var controller = attacker.GetComponent<CursedEnergyController>();
            if (!controller) return;
            controller.RestoreFromMelee(DagonSurvivor.Costs.VolleyRestore);
            if (!volleyLogged)
            {
                volleyLogged = true;
                Plugin.Log.LogInfo(string.Format(
                    "swarm: volley bit a body, energy +{0:0} base", DagonSurvivor.Costs.VolleyRestore));
            }
        }

        // Whether a domain wall stands between the caster and the candidate.
        private bool WalledFromCaster(CharacterBody candidate)
        {
            // Without a candidate or a caster body nothing counts as walled.
            if (!candidate || !attackerBody
                || DomainBarrier.Divides(attackerBody, candidate) == null)
                return false;
            if (!preyWalledLogged)
            {
                preyWalledLogged = true;
                Plugin.Log.LogInfo(
                    "swarm: first prey left behind a domain wall prey="
                    + candidate.GetDisplayName() + " "
                    + FormattableString.Invariant(
                        $"hunter={hunter}"));
            }
            return true;
        }

        // The fish ends at a wall: the wall ripples and the fish splashes.
        private void SplashOnWall(Vector3 at, Vector3 ripple,
            DomainRegistry.Room room)
        {
            if (!wallLogged)
            {
                wallLogged = true;
                string keeper = room != null && room.Caster
                    ? room.Caster.GetDisplayName() : "none";
                Plugin.Log.LogInfo(
                    "swarm: first fish stopped by a domain wall "
                    + FormattableString.Invariant(
                        $"room={keeper} hunter={hunter}"));
            }
            // The ripple may sit apart from the splash, as BiteWalled uses.
            DomainBarrier.Touch(room, ripple);
            Splash(at);
        }

        // A bite on a body that a domain wall divides from the caster does
        // no damage; the fish ends on the wall instead.
        private void BiteWalled(CharacterBody prey, DomainRegistry.Room keeps,
            bool walled, Vector3 wallAt, DomainRegistry.Room wallRoom,
            Vector3 here)
        {
            if (!biteWalledLogged)
            {
                biteWalledLogged = true;
                string keeper = keeps.Caster
                    ? keeps.Caster.GetDisplayName() : "none";
                Plugin.Log.LogInfo(
                    "swarm: first bite held off by a domain wall prey="
                    + prey.GetDisplayName() + " "
                    + FormattableString.Invariant(
                        $"room={keeper} hunter={hunter} paid=no"));
            }
            // If the step was clipped, the fish already stands at a wall and ends there.
            if (walled)
            {
                SplashOnWall(wallAt, wallAt, wallRoom ?? keeps);
            }
            else
            {
                // The ripple belongs on the wall between here and the caster.
                Vector3 roofAt = default;
                DomainRegistry.Room roofRoom = null;
                // With no wall found back toward the caster, the splash and ripple both fall at
                // the fish, using the victim's room.
                if (!DomainBarrier.FirstWall(
                    here, DomainBarrier.Point(attackerBody), WallMargin,
                    ref roofAt, ref roofRoom))
                {
                    SplashOnWall(here, here, keeps);
                }
                else
                {
                    SplashOnWall(here, roofAt, roofRoom ?? keeps);
                }
            }
        }

        private void Retire()
        {
            // Set before the deferred Destroy so FixedUpdate stops at once.
            finished = true;
            Destroy(gameObject);
        }

        private void Steer(Vector3 towards, float maxRadians)
        {
            // A near-zero vector, as when the fish sits on the core, leaves the heading unchanged.
            if (towards.sqrMagnitude < 0.0001f) return;
            // A magnitude delta of 0 keeps the length and turns by at most maxRadians.
            direction = Vector3.RotateTowards(
                direction, towards.normalized, maxRadians, 0f).normalized;
        }

        private void Swim(Vector3 at)
        {
            if (body == null) return;
            nose = at;
            // Sideways axis for the wiggle. The fallback covers a straight-up or straight-down
            // heading, where the cross with up is zero.
            side = Vector3.Cross(direction, Vector3.up);
            if (side.sqrMagnitude < 0.0001f)
                side = Vector3.Cross(direction, Vector3.right);
            side.Normalize();
            // The main beat runs at 22 rad/s of age and the twitch at 20, so the two drift apart
            // over time.
            beat = age * 11f * 2f + wigglePhase;
            // A second small beat, out of step with the first.
            float twitch = Mathf.Sin(age * 10f * 2f + wigglePhase);
            body.Grow = growth;
            // As twitch runs from -1 to 1, the two values passed range from 11 to 21 and from 17
            // to 31.
            body.Redraw(spine, direction,
                16f + 5f * twitch,
                24f + 7f * twitch);
        }

        // The swim's spine: the nose at the fish's place, the tail
        // trailing, the body bending side to side.
        private Vector3 Spine(float t)
        {
            // At t = 0 the point is the nose; at t = 1 it is full length behind. With length 0.75
            // and growth 1 the tail lies 0.75 back and sways up to 0.09 sideways, while the nose
            // does not sway.
            float full = length * growth;
            return nose - direction * (t * full)
                 + side * (Mathf.Sin(t * 5.5f - beat) * 0.12f * full * t);
        }

        private void Splash(Vector3 position)
        {
            finished = true;
            // Motes burst back along the heading, tinted by fish kind.
            JujutsuMotes.Burst(position, -direction,
                hunter ? DagonFishSkin.HunterGlow : DagonFishSkin.SwarmGlow,
                0.9f, JujutsuMoteKind.Toward, 6);
            Destroy(gameObject);
        }

        private void OnDestroy()
        {
            // Runs for every ending, including the cap, so the list and drawn body never outlive
            // the fish.
            live.Remove(this);
            body?.Destroy();
        }
    }
}
