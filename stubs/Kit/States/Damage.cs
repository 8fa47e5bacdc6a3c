// Stand-in for the parent plug-in's damage helpers: find the enemies of the other team in a shape,
// skip those already in the victims set (and add them), and deal real damage through TakeDamage.
// Hit colours and effects are a renderer's part.
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace GojoSatoruMod.States
{
    public static class GojoDamageUtility
    {
        public static void ApplyDamage(GameObject attacker, HealthComponent victim, float damage, Vector3 force, bool crit,
            float baseProc, DamageTypeCombo damageType, DamageColorIndex damageColorIndex, Color muzzleColor,
            float effectScale = 1f, GameObject inflictor = null, bool quiet = false)
        {
            if (!victim || !victim.alive) return;
            victim.TakeDamage(new DamageInfo
            {
                damage = damage,
                attacker = attacker,
                inflictor = inflictor ? inflictor : attacker,
                crit = crit,
                force = force,
                procCoefficient = baseProc,
                damageType = damageType,
                damageColorIndex = damageColorIndex,
                position = victim.body ? victim.body.corePosition : victim.transform.position
            });
        }

        /// <summary>The living enemy behind a collider, once: null for an ally, a corpse or one already seen.</summary>
        public static HealthComponent FindEnemyHealth(Collider collider, TeamIndex team, HashSet<HealthComponent> seen)
        {
            HealthComponent health = collider ? collider.GetComponentInParent<HealthComponent>() : null;
            if (!health || !health.alive || TeamComponent.GetObjectTeam(health.gameObject) == team) return null;
            return seen == null || seen.Add(health) ? health : null;
        }
    }

    public static class JujutsuDamageUtility
    {
        private static readonly Collider[] found = new Collider[256];

        /// <summary>
        /// Hits every enemy in the sphere once, pushing it away from the centre and up; a body at the
        /// very centre has no "away" and is not pushed.
        /// </summary>
        public static int FireSphere(GameObject attacker, TeamIndex team, Vector3 centre, float radius, float damage,
            float radialForce, float upwardForce, bool crit, float procCoefficient, DamageTypeCombo damageType,
            Color? colour = null, bool burstEffect = false)
        {
            var victims = new List<HealthComponent>();
            Collect(team, centre, centre, radius, new HashSet<HealthComponent>(), victims);
            foreach (HealthComponent victim in victims)
            {
                Vector3 away = victim.body.corePosition - centre;
                away.y = 0f;
                Vector3 force = away.sqrMagnitude > 1e-4f ? away.normalized * radialForce + Vector3.up * upwardForce : Vector3.zero;
                GojoDamageUtility.ApplyDamage(attacker, victim, damage, force, crit, procCoefficient, damageType,
                    DamageColorIndex.Default, colour ?? Color.white);
            }
            return victims.Count;
        }

        public static int FireCapsuleSegment(GameObject attacker, TeamIndex team, Vector3 from, Vector3 to, float radius,
            float damage, Vector3 force, bool crit, float procCoefficient, DamageTypeCombo damageType,
            HashSet<HealthComponent> victims, Color colour)
        {
            var fresh = new List<HealthComponent>();
            Collect(team, from, to, radius, victims, fresh);
            foreach (HealthComponent victim in fresh)
                GojoDamageUtility.ApplyDamage(attacker, victim, damage, force, crit, procCoefficient, damageType,
                    DamageColorIndex.Default, colour);
            return fresh.Count;
        }

        /// <summary>As FireCapsuleSegment, then each enemy struck is thrown with the launch velocity.</summary>
        public static int FireLaunchingCapsuleSegment(GameObject attacker, TeamIndex team, Vector3 from, Vector3 to,
            float radius, float damage, Vector3 launchVelocity, bool crit, float procCoefficient, DamageTypeCombo damageType,
            HashSet<HealthComponent> victims, Color colour)
        {
            var fresh = new List<HealthComponent>();
            Collect(team, from, to, radius, victims, fresh);
            foreach (HealthComponent victim in fresh)
            {
                GojoDamageUtility.ApplyDamage(attacker, victim, damage, Vector3.zero, crit, procCoefficient, damageType,
                    DamageColorIndex.Default, colour);
                CharacterMotor motor = victim.GetComponent<CharacterMotor>();
                if (!motor || !victim.alive) continue;
                motor.Unground();
                motor.velocity = launchVelocity;
            }
            return fresh.Count;
        }

        private static void Collect(TeamIndex team, Vector3 from, Vector3 to, float radius, HashSet<HealthComponent> seen,
            List<HealthComponent> into)
        {
            int count = Physics.OverlapCapsuleNonAlloc(from, to, radius, found, LayerIndex.entityPrecise.mask,
                QueryTriggerInteraction.Collide);
            for (int i = 0; i < count; i++)
            {
                HealthComponent health = GojoDamageUtility.FindEnemyHealth(found[i], team, seen);
                if (health) into.Add(health);
            }
        }
    }
}
