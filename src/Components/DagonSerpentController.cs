/*
 * Drives one sea serpent projectile from launch until it hits a steep wall or its lifetime runs
 * out. Each physics step it keeps or picks a target, steers toward it, hugs floors and slides
 * along shallow walls, then moves the head forward. The stretch just swept is passed to Bite,
 * which damages enemies on the server, and to DagonHunt.CollectAlong, which records passed enemies
 * so retargeting skips them. Head positions are stored with their travelled distance in a ring
 * buffer, and Spine reads that path back to bend the drawn fish body along where the head has
 * been.
 */
using System.Collections.Generic;
using GojoSatoruMod.Components;
using GojoSatoruMod.Dagon.Visuals;
using GojoSatoruMod.States;
using GojoSatoruMod.Visuals;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
namespace GojoSatoruMod.Dagon.Components
{
    internal sealed class DagonSerpentController : MonoBehaviour
    {
        const float Speed = 70f;
        const float BodyLength = 7f;
        const float BiteRadius = 2f;
        const float TurnDegrees = 650f;
        /// <summary>
        /// The trail ring keeps the 64 newest head positions; trailArc holds the distance travelled
        /// when each was stored.
        /// </summary>
        const int TrailCapacity = 64;
        internal const float Life = 1.5f;
        internal const float RetargetRange = 30f;
        const float FloorClearance = 2.5f;
        const float SlideNormalY = 0.45f;
        GameObject attacker;
        CharacterBody attackerBody;
        TeamIndex team;
        Vector3 origin;
        Vector3 head;
        Vector3 direction;
        Vector3 flat;
        float damage;
        bool crit;
        float travelled;
        float age;
        bool finished;
        CharacterBody target;
        readonly HashSet<HealthComponent> victims = new HashSet<HealthComponent>();
        readonly HashSet<HealthComponent> passed = new HashSet<HealthComponent>();
        readonly List<HealthComponent> bitten = new List<HealthComponent>();
        readonly Vector3[] trailPos = new Vector3[TrailCapacity];
        readonly float[] trailArc = new float[TrailCapacity];
        /// <summary>
        /// Starts at -1 so the first Push lands in slot 0.
        /// </summary>
        int trailNewest = -1;
        int trailCount;
        DagonFishBody body;
        System.Func<float, Vector3> spine;

        internal static void Launch(GameObject attacker, TeamIndex team, Vector3 origin, Vector3 direction,
            float damage, bool crit, CharacterBody quarry)
        {
            var host = new GameObject("DagonSeaSerpent") { transform = { position = origin } };
            var controller = host.AddComponent<DagonSerpentController>();
            controller.attacker = attacker;
            controller.attackerBody = attacker ? attacker.GetComponent<CharacterBody>() : null;
            controller.team = team;
            controller.origin = origin;
            controller.head = origin;
            controller.direction = direction.normalized;
            var flat = controller.direction; flat.y = 0f;
            // flat keeps a horizontal heading for when the real direction has to be flattened; a
            // near vertical launch falls back to world forward.
            controller.flat = flat.sqrMagnitude > 0.01f ? flat.normalized : Vector3.forward;
            controller.damage = damage;
            controller.crit = crit;
            controller.target = quarry;
            // The delegate is created once here so each Swim passes the same instance instead of
            // allocating a new one.
            controller.spine = controller.Spine;
            // Records the origin at arc 0 before the first draw, so sampling always has a trail
            // entry to read.
            controller.Push(origin, 0f);
            controller.body = DagonFishBody.Create(DagonFishBody.Kind.Serpent, "DagonSeaSerpentBody", BodyLength);
            controller.Swim();
        }

        void FixedUpdate()
        {
            if (finished) return;
            var dt = Time.fixedDeltaTime;
            age += dt;
            // A new target is chosen when the old one is dead, already passed, or behind a barrier
            // from the attacker; Nearest gets passed as its exclusion set.
            if (!Alive(target) || passed.Contains(target.healthComponent)
                || DomainBarrier.Divides(attackerBody, target) != null)
                target = DagonHunt.Nearest(team, head, direction, RetargetRange, passed, attackerBody);
            if (target)
            {
                // Aims 0.4 m above the target's core position.
                var to = target.corePosition + Vector3.up * 0.4f - head;
                if (to.sqrMagnitude > 0.0001f)
                    direction = Vector3.RotateTowards(direction, to.normalized, TurnDegrees * Mathf.Deg2Rad * dt, 0f).normalized;
            }
            // When heading downward with ground within 2.5 m below, the vertical part is dropped
            // so the serpent skims the floor; a purely downward direction falls back to flat.
            if (direction.y < 0f && Physics.Raycast(head, Vector3.down, FloorClearance,
                    LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
            {
                direction.y = 0f;
                direction = direction.sqrMagnitude > 0.0001f ? direction.normalized : flat;
            }
            var heading = direction; heading.y = 0f;
            if (heading.sqrMagnitude > 0.01f) flat = heading.normalized;
            var from = head;
            var next = head + direction * (Speed * dt);
            if (Physics.Linecast(from, next, out var wall, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
            {
                // Surfaces whose normal points up less than 0.45 count as walls and end the
                // serpent at the contact point.
                if (wall.normal.y < SlideNormalY) { Finish(wall.point); return; }
                var slid = Vector3.ProjectOnPlane(direction, wall.normal);
                if (slid.sqrMagnitude > 0.0001f) direction = slid.normalized;
                // On shallower slopes the head is placed 0.4 m off the surface and keeps sliding
                // along it.
                next = wall.point + wall.normal * 0.4f;
            }
            head = next;
            travelled += (head - from).magnitude;
            Bite(from, head);
            // Enemies the head has swept past join passed, which the retarget check skips.
            DagonHunt.CollectAlong(team, from, head, BiteRadius, passed, attackerBody);
            Push(head, travelled);
            Swim();
            // Lifetime is 1.5 s; at 70 m/s the head covers at most about 105 m.
            if (age >= Life) Finish(head);
        }

        void Bite(Vector3 from, Vector3 to)
        {
            // Damage is dealt only on the server; victims persists for the serpent's life and is
            // the seen set handed to each sweep.
            if (!NetworkServer.active) return;
            DagonHunt.SweepEnemies(team, from, to, BiteRadius, victims, bitten, attackerBody);
            for (var i = 0; i < bitten.Count; i++)
            {
                var health = bitten[i];
                if (!health || !health.body || !health.alive) continue;
                // A soaked foe takes the serpent's Soaked bonus, 1.5x.
                var deal = DagonSoaked.Is(health.body) ? damage * DagonSoaked.SerpentBonus : damage;
                GojoDamageUtility.ApplyDamage(attacker, health, deal, direction * 3000f, crit,
                    1f, DamageTypeCombo.GenericSpecial, DamageColorIndex.Default,
                    DagonFishSkin.SerpentGlow);
            }
            bitten.Clear();
        }

        static bool Alive(CharacterBody body) => body && body.healthComponent && body.healthComponent.alive;

        void Push(Vector3 at, float arc)
        {
            // Wraps around, overwriting the oldest entry once all 64 slots are full.
            trailNewest = (trailNewest + 1) % TrailCapacity;
            trailPos[trailNewest] = at;
            trailArc[trailNewest] = arc;
            if (trailCount < TrailCapacity) trailCount++;
        }

        /// <summary>
        /// Walks from newest to oldest entry, treating the live head as the youngest point, until
        /// it finds an entry at or below the requested arc, then interpolates toward the next
        /// younger point.
        /// </summary>
        Vector3 Sample(float arc, out Vector3 tangent)
        {
            var youngPos = head;
            var youngArc = travelled;
            var slot = trailNewest;
            for (var i = 0; i < trailCount; i++)
            {
                if (trailArc[slot] <= arc)
                    return Between(trailPos[slot], trailArc[slot], youngPos, youngArc, arc, out tangent);
                youngPos = trailPos[slot];
                youngArc = trailArc[slot];
                slot = (slot - 1 + TrailCapacity) % TrailCapacity;
            }
            // If every stored entry is younger than the requested arc, the stretch back to the
            // origin at arc 0 is used.
            return Between(origin, 0f, youngPos, youngArc, arc, out tangent);
        }

        Vector3 Between(Vector3 oldPos, float oldArc, Vector3 youngPos, float youngArc, float arc, out Vector3 tangent)
        {
            tangent = youngPos - oldPos;
            tangent = tangent.sqrMagnitude > 1e-6f ? tangent.normalized : direction;
            var span = youngArc - oldArc;
            // A zero-length span returns the younger point; otherwise the fraction is clamped so
            // the result stays between the two points.
            var f = span > 0.0001f ? Mathf.Clamp01((arc - oldArc) / span) : 1f;
            return Vector3.Lerp(oldPos, youngPos, f);
        }

        void Swim()
        {
            if (body == null) return;
            // Body size ramps in over the first 17.5 m travelled; at 8.75 m the ramp is 0.5,
            // giving a width of 7.5 before the pulse.
            const float full = BodyLength * 2.5f;
            var ramp = Mathf.Clamp01(travelled / full);
            var pulse = Mathf.Sin(Time.time * 9f) * ramp;
            var width = Mathf.Lerp(3f, 12f, ramp) + 2.5f * pulse;
            var height = Mathf.Lerp(4f, 18f, ramp) + 3.5f * pulse;
            body.Redraw(spine, direction, width, height);
        }

        Vector3 Spine(float t)
        {
            // t runs from 0 at the head to 1 at the tail, 7 m back along the path; any point
            // behind the launch point stays at the origin, so a fresh serpent bunches there.
            var back = travelled - t * BodyLength;
            if (back <= 0f) return origin;
            var here = Sample(back, out var tangent);
            var side = Vector3.Cross(tangent, Vector3.up);
            // When the tangent points straight up or down, its cross product with up vanishes, so
            // world right is used instead.
            if (side.sqrMagnitude < 0.0001f) side = Vector3.Cross(tangent, Vector3.right);
            side.Normalize();
            var up = Vector3.Cross(side, tangent);
            // The side-to-side wave grows over the first 7 m of path from the origin, so the part
            // near the launch point barely moves.
            var amplitude = Mathf.Clamp01(back / BodyLength);
            var wave = Mathf.Sin(back * 0.9f - Time.time * 14f);
            return here + side * (0.55f * wave * amplitude) + up * (0.2f * Mathf.Sin(back * 0.5f - Time.time * 9f));
        }

        void Finish(Vector3 at)
        {
            // Set first so no further FixedUpdate runs before Unity destroys the object at the end
            // of the frame.
            finished = true;
            JujutsuMotes.Burst(at, direction, DagonFishSkin.SerpentGlow, 1.4f, JujutsuMoteKind.Blue, 12);
            Destroy(gameObject);
        }
        void OnDestroy() => body?.Destroy();
    }
}
