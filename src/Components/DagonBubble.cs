using System.Collections.Generic;
using GojoSatoruMod.Dagon.Content;
using GojoSatoruMod.States;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace GojoSatoruMod.Dagon.Components
{
    /// <summary>
    /// Wet fish in a sphere. Allies in reach are wrapped in armour and
    /// speed while it lasts - and the first blow that lands breaks it,
    /// answering with the water it carried.
    /// </summary>
    internal static class DagonBubble
    {
        /// <summary>
        /// Compared squared in Shield, so 15 m gives 225 against sqrMagnitude.
        /// </summary>
        internal const float Radius = 15f;
        internal const float Armour = 40f;
        internal const float SpeedBonus = 0.3f;
        internal const float Duration = 10f;
        internal const float SplashRadius = 9f;
        internal const float SplashCoefficient = 2.5f;
        private const float SplashRadialForce = 2400f;
        private const float SplashUpwardForce = 600f;
        // The pop is one clean proc, not a second cast.
        private const float SplashProcCoefficient = 0.5f;

        private static bool hooked;
        // Each of these lines is logged once.
        private static bool weatherLogged;
        private static bool critLogged;
        private static bool orphanLogged;

        // Who wrapped whom, so the pop can credit the caster rather
        // than the wearer that took the blow.
        private struct Wrap
        {
            internal GameObject Caster;
            internal float Damage;
        }
        private static readonly Dictionary<CharacterBody, Wrap> wraps =
            new Dictionary<CharacterBody, Wrap>();
        private static readonly List<CharacterBody> stale = new List<CharacterBody>();

        internal static void Initialize()
        {
            if (hooked)
            {
                return;
            }
            hooked = true;
            On.RoR2.CharacterBody.RecalculateStats += Harden;
            On.RoR2.HealthComponent.TakeDamage += Pop;
            Plugin.Log.LogInfo("bubble: armed armour=" + Armour.ToString("0") + " speed=+"
                + (SpeedBonus * 100f).ToString("0") + "%"
                + " radius=" + Radius.ToString("0") + "m until=hit");
        }

        internal static void Shield(CharacterBody caster)
        {
            if (!NetworkServer.active || !caster || !DagonBuffs.Bubble)
            {
                return;
            }
            TeamIndex team = caster.teamComponent ? caster.teamComponent.teamIndex : TeamIndex.Player;
            // Wraps whose bubble is already gone are dropped first.
            Forget();
            int wrapped = 0;
            // TeamComponent's own registry is where teams live; a hard
            // sphere search found 0 members around a caster in the
            // middle of the fight.
            foreach (TeamComponent mate in TeamComponent.GetTeamMembers(team))
            {
                CharacterBody body = mate ? mate.body : null;
                if (!body || !body.healthComponent || !body.healthComponent.alive
                    || (body.corePosition - caster.corePosition).sqrMagnitude > Radius * Radius)
                {
                    continue;
                }
                // One buff per body - a re-cast renews rather than stacks.
                body.ClearTimedBuffs(DagonBuffs.Bubble.buffIndex);
                body.AddTimedBuff(DagonBuffs.Bubble, Duration, 1);
                // The splash damage is fixed at cast time; a caster damage of 12 stores 30,
                // whatever the caster's damage is at the pop.
                wraps[body] = new Wrap { Caster = caster.gameObject, Damage = caster.damage * SplashCoefficient };
                wrapped++;
            }
            Plugin.Log.LogInfo("bubble: wrapped count=" + wrapped + " radius=" + Radius.ToString("0") + "m "
                + "caster=" + caster.GetDisplayName());
        }

        private static void Harden(On.RoR2.CharacterBody.orig_RecalculateStats original, CharacterBody self)
        {
            // Runs after the base stats so the armour and speed add on top of every other
            // modifier.
            original.Invoke(self);
            if (!DagonBuffs.Bubble || !self.HasBuff(DagonBuffs.Bubble))
            {
                return;
            }
            self.armor += Armour;
            // A body with zero move speed, such as a rooted one, stays unmoved instead of being
            // scaled.
            if (self.moveSpeed > 0f)
            {
                self.moveSpeed *= 1f + SpeedBonus;
                // Acceleration is scaled too, so the faster top speed is reached no more slowly
                // than before.
                self.acceleration *= 1f + SpeedBonus;
            }
        }

        private static void Pop(On.RoR2.HealthComponent.orig_TakeDamage original, HealthComponent self,
            DamageInfo damageInfo)
        {
            // The damage resolves first; the pop follows the hit rather than blocking it.
            original.Invoke(self, damageInfo);
            if (!NetworkServer.active || !DagonBuffs.Bubble
                || damageInfo == null || damageInfo.rejected || damageInfo.damage <= 0f)
            {
                return;
            }
            CharacterBody wearer = self ? self.body : null;
            if (!wearer || !wearer.HasBuff(DagonBuffs.Bubble))
            {
                return;
            }
            if (!IsBlow(wearer, damageInfo))
            {
                if (!weatherLogged)
                {
                    weatherLogged = true;
                    Plugin.Log.LogInfo("bubble: weather kept " + wearer.GetDisplayName()
                        + " attacker=" + (damageInfo.attacker ? damageInfo.attacker.name : "none")
                        + " dot=" + damageInfo.dotIndex);
                }
                return;
            }
            // Cleared before the splash, so a splash that re-enters TakeDamage cannot pop the same
            // wearer twice.
            wearer.ClearTimedBuffs(DagonBuffs.Bubble.buffIndex);
            // A wearer with no recorded wrap still splashes; Splash then
            // credits no caster.
            Wrap wrap;
            // A miss leaves a default Wrap with no caster and zero damage, which Splash fills from
            // the wearer.
            wraps.TryGetValue(wearer, out wrap);
            wraps.Remove(wearer);
            Splash(wearer, wrap);
        }

        /// <summary>
        /// Damage over time does not break a wrapped body. A blow by an
        /// attacker of the wearer's own team does nothing, because
        /// friendly fire does no damage, though HealthComponent still
        /// runs TakeDamage for it.
        ///
        /// An attacker that has dropped by the blow's arrival must not
        /// blind this. An inflictor left with its team still pops - its
        /// own team is what it fought for - while one that comes back
        /// with no team, or the wearer's, waits for another hit.
        /// </summary>
        private static bool IsBlow(CharacterBody wearer, DamageInfo damageInfo)
        {
            if (damageInfo.dotIndex != DotController.DotIndex.None
                || (damageInfo.damageType.damageType & DamageType.DoT) != DamageType.Generic
                || (damageInfo.damageType.damageTypeExtended & DamageTypeExtended.ImmuneToDebuff) != 0)
            {
                return false;
            }
            TeamIndex theirSide = wearer.teamComponent ? wearer.teamComponent.teamIndex : TeamIndex.None;
            if (damageInfo.attacker)
            {
                // A living attacker decides alone; the inflictor is read only when the attacker is
                // absent.
                return TeamComponent.GetObjectTeam(damageInfo.attacker) != theirSide;
            }
            TeamIndex shooterTeam = InflictorTeam(damageInfo.inflictor);
            if (shooterTeam == TeamIndex.None || shooterTeam == theirSide)
            {
                return false;
            }
            if (!orphanLogged)
            {
                orphanLogged = true;
                Plugin.Log.LogInfo("bubble: a shot whose owner died popped " + wearer.GetDisplayName() + " "
                    + "inflictor=" + damageInfo.inflictor.name
                    + " team=" + shooterTeam);
            }
            return true;
        }

        private static TeamIndex InflictorTeam(GameObject inflictor)
        {
            if (!inflictor)
            {
                return TeamIndex.None;
            }
            // Projectiles often carry their team only in a TeamFilter, which is checked second.
            TeamIndex team = TeamComponent.GetObjectTeam(inflictor);
            if (team != TeamIndex.None)
            {
                return team;
            }
            TeamFilter filter = inflictor.GetComponent<TeamFilter>();
            return filter ? filter.teamIndex : TeamIndex.None;
        }

        private static void Splash(CharacterBody wearer, Wrap wrap)
        {
            if (!wearer)
            {
                return;
            }
            GameObject inflictor = wrap.Caster ? wrap.Caster : wearer.gameObject;
            TeamIndex team = wearer.teamComponent ? wearer.teamComponent.teamIndex : TeamIndex.Player;
            // Example: with no wrap and wearer damage 12, the splash deals 12 × 2.5 = 30.
            float damage = wrap.Damage > 0f ? wrap.Damage : wearer.damage * SplashCoefficient;
            Vector3 heart = wearer.corePosition;
            // Rolled once for the whole pop, so one burst is one
            // coin-flip however many it hits.
            CharacterBody roller = wrap.Caster ? wrap.Caster.GetComponent<CharacterBody>() : null;
            if (!roller)
            {
                roller = wearer;
            }
            // Falls back to the wearer's crit chance when the caster is gone.
            bool crit = Util.CheckRoll(roller.crit, roller.master);
            if (!critLogged)
            {
                critLogged = true;
                Plugin.Log.LogInfo("bubble: pop rolls crit roller=" + roller.GetDisplayName()
                    + " chance=" + roller.crit.ToString("0") + "% crit=" + crit);
            }
            JujutsuDamageUtility.FireSphere(inflictor, team, heart, SplashRadius, damage,
                SplashRadialForce, SplashUpwardForce, crit,
                SplashProcCoefficient, DamageTypeCombo.GenericUtility,
                DagonLanguage.Colour, true);
            // What the spray reaches is Soaked as well.
            DagonSoaked.SoakSphere(team, heart, SplashRadius, DagonSoaked.SplashSeconds);
        }

        private static void Forget()
        {
            stale.Clear();
            BuffDef bubble = DagonBuffs.Bubble;
            // Keys are gathered first and removed afterwards, because removing from a Dictionary
            // while enumerating it throws.
            foreach (KeyValuePair<CharacterBody, Wrap> wrap in wraps)
            {
                if (!wrap.Key || !bubble || !wrap.Key.HasBuff(bubble))
                {
                    stale.Add(wrap.Key);
                }
            }
            for (int i = 0; i < stale.Count; i++)
            {
                wraps.Remove(stale[i]);
            }
            stale.Clear();
        }
    }
}
