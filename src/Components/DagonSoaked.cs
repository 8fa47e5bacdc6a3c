/*
 * Gives, tests and searches for the soaked buff. Apply and SoakSphere act only on the server, and
 * SoakSphere gives the buff to every living body off the owner's team whose core lies within
 * reach. TryFindPrey picks one already-soaked target in a cone ahead of a point.
 */
using System.Collections.Generic;
using GojoSatoruMod.Dagon.Content;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace GojoSatoruMod.Dagon.Components
{
    // What being soaked means, in one place.
    internal static class DagonSoaked
    {
        internal const float TideSeconds = 4f;
        internal const float SplashSeconds = 4f;
        internal const float HeldSeconds = 1.2f;
        internal const float SerpentBonus = 1.5f;
        internal const float WombMultiplier = 2f;
        private const float PreyRange = 30f;
        private const float PreyConeDegrees = 40f;

        internal static bool Is(CharacterBody body)
        {
            // Also false when DagonBuffs.Soaked is null.
            return body && DagonBuffs.Soaked && body.HasBuff(DagonBuffs.Soaked);
        }

        internal static void Apply(CharacterBody body, float seconds)
        {
            if (!NetworkServer.active || !body || !DagonBuffs.Soaked || seconds <= 0f)
            {
                return;
            }

            // Added with a maximum of one stack.
            body.AddTimedBuff(DagonBuffs.Soaked, seconds, 1);
        }

        internal static void SoakSphere(TeamIndex ownerTeam, Vector3 centre, float radius, float seconds)
        {
            if (!NetworkServer.active || !DagonBuffs.Soaked)
            {
                return;
            }

            var bodies = CharacterBody.readOnlyInstancesList;
            if (bodies == null)
            {
                return;
            }

            sphereCaught.Clear();

            for (int i = 0; i < bodies.Count; i++)
            {
                var candidate = bodies[i];
                if (!candidate || !candidate.teamComponent || candidate.teamComponent.teamIndex == ownerTeam
                    || !candidate.healthComponent || !candidate.healthComponent.alive)
                {
                    continue;
                }

                // Reach adds the candidate's own radius, so with radius 5 a body of radius 1 is
                // caught up to 6 units from its core. A negative body radius counts as zero.
                float reach = radius + Mathf.Max(0f, candidate.radius);
                if ((candidate.corePosition - centre).sqrMagnitude > reach * reach)
                {
                    continue;
                }

                sphereCaught.Add(candidate);
            }

            // Every match is gathered before any buff is added; the buffs go on in this second
            // pass.
            for (int i = 0; i < sphereCaught.Count; i++)
            {
                Apply(sphereCaught[i], seconds);
            }

            sphereCaught.Clear();
        }

        // Takes the nearest soaked living hostile inside the cone by the distance itself,
        // NetId ascending as the tie-break, skipping anything in `excluding`.
        internal static bool TryFindPrey(TeamIndex team, Vector3 from, Vector3 heading,
            HashSet<HealthComponent> excluding, out CharacterBody prey)
        {
            prey = null;

            var bodies = CharacterBody.readOnlyInstancesList;
            var soaked = DagonBuffs.Soaked;
            if (bodies == null || !soaked)
            {
                return false;
            }

            // A near-zero heading falls back to world forward.
            var direction = heading.sqrMagnitude > 1e-6f ? heading.normalized : Vector3.forward;
            // The cone's half-angle is 40 degrees, so a target passes when its cosine to the
            // heading is at least about 0.77.
            float cos = Mathf.Cos(PreyConeDegrees * Mathf.Deg2Rad);
            float rangeSq = PreyRange * PreyRange;

            float bestDistance = float.MaxValue;
            uint bestId = uint.MaxValue;

            for (int i = 0; i < bodies.Count; i++)
            {
                var candidate = bodies[i];
                if (!candidate || !candidate.teamComponent || candidate.teamComponent.teamIndex == team
                    || !candidate.healthComponent || !candidate.healthComponent.alive
                    || !candidate.HasBuff(soaked))
                {
                    continue;
                }

                if (excluding != null && excluding.Contains(candidate.healthComponent))
                {
                    continue;
                }

                var delta = candidate.corePosition - from;
                float squared = delta.sqrMagnitude;
                // Beyond 30 units is out of range. Closer than 0.1 units is skipped, which also
                // keeps the division below away from zero.
                if (squared > rangeSq || squared < 1e-4f)
                {
                    continue;
                }

                float distance = Mathf.Sqrt(squared);
                if (Vector3.Dot(delta / distance, direction) < cos)
                {
                    continue;
                }

                // Bodies without a network identity count as id 0 and so win ties.
                uint id = NetId(candidate);
                if (distance < bestDistance || (distance == bestDistance && id < bestId))
                {
                    bestDistance = distance;
                    bestId = id;
                    prey = candidate;
                }
            }

            // Unity's bool conversion makes this true exactly when a prey was set.
            return prey;
        }

        private static uint NetId(CharacterBody body)
        {
            return body.networkIdentity ? body.networkIdentity.netId.Value : 0u;
        }

        /// <summary>
        /// A shared scratch list, cleared before and after each use.
        /// </summary>
        private static readonly List<CharacterBody> sphereCaught = new List<CharacterBody>();
    }
}
