/*
 * Picks hostile targets for Dagon attacks, either by scoring live bodies against an aim ray or
 * heading, or by sweeping a capsule between two points and reading the colliders it overlaps.
 * Every picker skips bodies on the given team and dead ones, and can drop candidates that a domain
 * barrier separates from the caster. Ties on score go to the lower network id, so two equal
 * candidates always resolve the same way. The capsule pickers share one static collider buffer and
 * one static seen-set, and the scoring pickers share static score lists, so none of these calls
 * may overlap.
 */
using System;
using System.Collections.Generic;
using GojoSatoruMod.Components;
using GojoSatoruMod.States;
using RoR2;
using UnityEngine;

namespace GojoSatoruMod.Dagon.Components
{
    internal static class DagonHunt
    {
        /// <summary>
        /// Parallel to the caller's output list in Collect, index for index: scores holds each kept
        /// body's cone score and ids its network id, so a new candidate can be placed in order.
        /// </summary>
        static readonly List<float> scores = new List<float>();
        static readonly List<uint> ids = new List<uint>();

        /// <summary>
        /// Fills into with at most max hostile bodies inside range and inside the cone around
        /// aim.direction, best aligned first. into is cleared even when nothing qualifies or max is
        /// zero or less.
        /// </summary>
        internal static void Collect(TeamIndex team, Ray aim, float range, float coneDegrees,
            List<CharacterBody> into, int max, CharacterBody caster = null)
        {
            into.Clear();
            scores.Clear();
            ids.Clear();
            var all = CharacterBody.readOnlyInstancesList;
            if (all == null || max <= 0) return;
            // The cone test compares a cosine, so a 30 degree cone gives a floor of about 0.866; a
            // body 20 degrees off the ray scores about 0.94 and passes.
            var floor = Mathf.Cos(coneDegrees * Mathf.Deg2Rad);
            var limit = range * range;
            for (var i = 0; i < all.Count; i++)
            {
                var body = all[i];
                if (!Hostile(body, team)) continue;
                var to = body.corePosition - aim.origin;
                var distanceSq = to.sqrMagnitude;
                // Bodies sitting almost on the ray origin are dropped so the normalising division
                // on the next line never divides by near zero.
                if (distanceSq > limit || distanceSq < 0.0001f) continue;
                var score = Vector3.Dot(to / Mathf.Sqrt(distanceSq), aim.direction);
                if (score < floor) continue;
                if (WalledFromCaster(body, caster, "Collect")) continue;
                var id = NetId(body);
                var at = into.Count;
                while (at > 0 && (score > scores[at - 1] || (score == scores[at - 1] && id < ids[at - 1]))) at--;
                // A slot at or past max would be trimmed anyway, so the body is skipped before any
                // insert.
                if (at >= max) continue;
                into.Insert(at, body);
                scores.Insert(at, score);
                ids.Insert(at, id);
                // Only one body is added per pass, so at most one entry past max needs removing.
                if (into.Count <= max) continue;
                into.RemoveAt(max);
                scores.RemoveAt(max);
                ids.RemoveAt(max);
            }
        }

        internal static CharacterBody First(TeamIndex team, Ray aim, float range, float coneDegrees,
            CharacterBody caster = null)
        {
            // Builds a fresh one-slot list each call and takes Collect's top candidate, or null
            // when none qualifies.
            var one = new List<CharacterBody>(1);
            Collect(team, aim, range, coneDegrees, one, 1, caster);
            return one.Count > 0 ? one[0] : null;
        }

        internal static CharacterBody Nearest(TeamIndex team, Vector3 from, Vector3 heading, float range,
            HashSet<HealthComponent> excluding, CharacterBody caster = null)
        {
            // Score is distance plus 0.15 per degree off the heading, lower wins: a body 10 m away
            // 40 degrees off scores 16, losing to one 14 m away straight ahead.
            const float aheadPenaltyPerDegree = 0.15f;
            var all = CharacterBody.readOnlyInstancesList;
            if (all == null) return null;
            CharacterBody best = null;
            var bestScore = float.MaxValue;
            var bestId = uint.MaxValue;
            for (var i = 0; i < all.Count; i++)
            {
                var body = all[i];
                if (!Hostile(body, team)) continue;
                // excluding must not be null; bodies whose health component it holds are never
                // picked.
                if (excluding.Contains(body.healthComponent)) continue;
                var to = body.corePosition - from;
                var distance = to.magnitude;
                if (distance > range) continue;
                if (WalledFromCaster(body, caster, "Nearest")) continue;
                // A body within a millimetre has no usable direction, so it takes no angle
                // penalty.
                var off = distance > 0.001f ? Vector3.Angle(heading, to) : 0f;
                var score = distance + (aheadPenaltyPerDegree * off);
                var id = NetId(body);
                // Strictly lower score wins; on an equal score only a lower id replaces the
                // current best.
                if (score > bestScore || (score == bestScore && id >= bestId)) continue;
                bestScore = score;
                bestId = id;
                best = body;
            }
            return best;
        }

        internal static CharacterBody Ahead(TeamIndex team, Vector3 from, Vector3 heading, float range,
            float coneDegrees, CharacterBody caster = null)
        {
            const float aheadPenaltyPerDegree = 0.15f;
            var all = CharacterBody.readOnlyInstancesList;
            if (all == null) return null;
            var floor = Mathf.Cos(coneDegrees * Mathf.Deg2Rad);
            var limit = range * range;
            CharacterBody best = null;
            var bestScore = float.MaxValue;
            var bestId = uint.MaxValue;
            for (var i = 0; i < all.Count; i++)
            {
                var body = all[i];
                if (!Hostile(body, team)) continue;
                var to = body.corePosition - from;
                var distanceSq = to.sqrMagnitude;
                if (distanceSq > limit || distanceSq < 0.0001f) continue;
                var distance = Mathf.Sqrt(distanceSq);
                var off = Vector3.Dot(to / distance, heading);
                if (off < floor) continue;
                if (WalledFromCaster(body, caster, "Ahead")) continue;
                // The dot product is clamped before Acos because float error can push it just past
                // 1 and Acos would return NaN.
                var degrees = Mathf.Acos(Mathf.Clamp(off, -1f, 1f)) * Mathf.Rad2Deg;
                var score = distance + (aheadPenaltyPerDegree * degrees);
                // A soaked body has its score halved, so it can beat a dry body up to twice as far
                // away.
                if (DagonSoaked.Is(body)) score *= 0.5f;
                var id = NetId(body);
                if (score > bestScore || (score == bestScore && id >= bestId)) continue;
                bestScore = score;
                bestId = id;
                best = body;
            }
            return best;
        }

        /// <summary>
        /// Set once the first walled skip is logged; nothing here resets it, so the message appears
        /// only once per load.
        /// </summary>
        static bool walledLogged;

        static bool WalledFromCaster(CharacterBody candidate, CharacterBody caster, string picker)
        {
            // With no walls up or no caster given, no candidate is ever treated as walled.
            if (DomainBarrier.WalledCount == 0 || !caster) return false;
            if (DomainBarrier.Divides(caster, candidate) == null) return false;
            ReportWalled(candidate, picker, "caster");
            return true;
        }

        static bool WalledFromSweep(CharacterBody candidate, Vector3 start, CharacterBody caster, string picker)
        {
            if (DomainBarrier.WalledCount == 0 || !candidate) return false;
            // First checks whether a barrier lies between the candidate and the sweep's start
            // point, then falls back to the caster check.
            if (DomainBarrier.Divides(candidate, start) != null)
            {
                ReportWalled(candidate, picker, "sweep");
                return true;
            }
            return WalledFromCaster(candidate, caster, picker);
        }

        static void ReportWalled(CharacterBody candidate, string picker, string from)
        {
            if (walledLogged) return;
            walledLogged = true;
            Plugin.Log.LogInfo("dagon hunt: first candidate skipped behind a domain wall picker=" + picker + " from=" + from
                               + " body=" + (candidate ? candidate.GetDisplayName() : "none"));
        }

        /// <summary>
        /// Grows on demand and is shared by every sweep, so results in it are valid only until the
        /// next Sweep call.
        /// </summary>
        static Collider[] sweepBuffer = new Collider[64];
        static readonly HashSet<HealthComponent> sweepSeen = new HashSet<HealthComponent>();

        static int Sweep(Vector3 start, Vector3 end, float radius)
        {
            while (true)
            {
                var found = Physics.OverlapCapsuleNonAlloc(start, end, radius, sweepBuffer,
                    LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide);
                // A full buffer may mean hits were cut off, so it doubles and queries again; 64
                // hits grow it to 128. Once it reaches 1024 slots the count is returned as is.
                if (found < sweepBuffer.Length || sweepBuffer.Length >= 1024) return found;
                sweepBuffer = new Collider[sweepBuffer.Length * 2];
            }
        }

        internal static bool TryFindFirstEnemyAlong(TeamIndex team, Vector3 start, Vector3 end, float radius,
            out Vector3 hitPosition, CharacterBody caster = null)
        {
            // hitPosition stays at end when the sweep finds no reachable enemy, and the method
            // then returns false.
            hitPosition = end;
            var found = Sweep(start, end, radius);
            sweepSeen.Clear();
            var nearest = float.MaxValue;
            var hit = false;
            for (var i = 0; i < found; i++)
            {
                // sweepSeen is handed in as FindEnemyHealth's seen set for this sweep and is
                // cleared before and after, so nothing carries over between calls.
                var health = GojoDamageUtility.FindEnemyHealth(sweepBuffer[i], team, sweepSeen);
                if (!health || !health.body) continue;
                if (WalledFromSweep(health.body, start, caster, "TryFindFirstEnemyAlong")) continue;
                var at = health.body.corePosition;
                var distance = (at - start).sqrMagnitude;
                if (distance >= nearest) continue;
                nearest = distance;
                hitPosition = at;
                hit = true;
            }
            sweepSeen.Clear();
            return hit;
        }

        internal static void CollectAlong(TeamIndex team, Vector3 start, Vector3 end, float radius,
            HashSet<HealthComponent> passed, CharacterBody caster = null)
        {
            var found = Sweep(start, end, radius);
            for (var i = 0; i < found; i++)
            {
                var health = GojoDamageUtility.FindEnemyHealth(sweepBuffer[i], team, passed);
                // Only enemies found to be behind a wall are acted on; they are taken back out of
                // passed so a barrier does not count them as passed.
                if (!health || !WalledFromSweep(health.body, start, caster, "CollectAlong")) continue;
                passed.Remove(health);
            }
        }

        internal static CharacterBody FirstBodyAlong(TeamIndex team, Vector3 start, Vector3 end, float radius,
            CharacterBody caster = null, bool sightLine = false)
        {
            var found = Sweep(start, end, radius);
            sweepSeen.Clear();
            CharacterBody best = null;
            var nearest = float.MaxValue;
            for (var i = 0; i < found; i++)
            {
                var health = GojoDamageUtility.FindEnemyHealth(sweepBuffer[i], team, sweepSeen);
                if (!health || !health.body) continue;
                // With sightLine set, only the caster-to-candidate wall check runs, so a wall
                // between the sweep start and the body is ignored.
                var blocked = sightLine
                    ? WalledFromCaster(health.body, caster, "FirstBodyAlong")
                    : WalledFromSweep(health.body, start, caster, "FirstBodyAlong");
                if (blocked) continue;
                var distance = (health.body.corePosition - start).sqrMagnitude;
                if (distance >= nearest) continue;
                nearest = distance;
                best = health.body;
            }
            sweepSeen.Clear();
            return best;
        }

        /// <summary>
        /// Hostile means a live body with a team component on any team other than the given one.
        /// </summary>
        static bool Hostile(CharacterBody body, TeamIndex team) => body && body.teamComponent
            && body.teamComponent.teamIndex != team && body.healthComponent && body.healthComponent.alive;

        internal static void SweepEnemies(TeamIndex team, Vector3 start, Vector3 end, float radius,
            HashSet<HealthComponent> victims, List<HealthComponent> into, CharacterBody caster = null)
        {
            into.Clear();
            var found = Sweep(start, end, radius);
            for (var i = 0; i < found; i++)
            {
                var health = GojoDamageUtility.FindEnemyHealth(sweepBuffer[i], team, victims);
                if (!health) continue;
                // A walled enemy is removed from victims and left out of into, so a later sweep
                // can still reach it.
                if (WalledFromSweep(health.body, start, caster, "SweepEnemies"))
                {
                    victims.Remove(health);
                    continue;
                }
                into.Add(health);
            }
        }

        /// <summary>
        /// Bodies without a network identity get id 0, so they win every equal-score tie.
        /// </summary>
        static uint NetId(CharacterBody body) => body.networkIdentity ? body.networkIdentity.netId.Value : 0;
    }
}
