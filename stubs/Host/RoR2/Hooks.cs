// Stand-in for the game's hook layer: each hooked method runs its hooks around the original, the
// newest hook outermost.
using System;
using System.Collections.Generic;

namespace On.RoR2
{
    internal static class Chain
    {
        /// <summary>The original wrapped by each hook in turn, so the newest hook runs outermost.</summary>
        internal static TOrig Wrap<TOrig, THook>(TOrig original, List<THook> hooks, Func<THook, TOrig, TOrig> bind)
        {
            TOrig call = original;
            foreach (THook hook in hooks.ToArray()) call = bind(hook, call);
            return call;
        }
    }

    public static class CharacterBody
    {
        public delegate void orig_RecalculateStats(global::RoR2.CharacterBody self);
        public delegate void hook_RecalculateStats(orig_RecalculateStats orig, global::RoR2.CharacterBody self);
        public delegate void orig_OnBuffFirstStackGained(global::RoR2.CharacterBody self, global::RoR2.BuffDef buffDef);
        public delegate void hook_OnBuffFirstStackGained(orig_OnBuffFirstStackGained orig, global::RoR2.CharacterBody self, global::RoR2.BuffDef buffDef);

        private static readonly List<hook_RecalculateStats> recalculate = new List<hook_RecalculateStats>();
        private static readonly List<hook_OnBuffFirstStackGained> firstStack = new List<hook_OnBuffFirstStackGained>();

        public static event hook_RecalculateStats RecalculateStats
        {
            add => recalculate.Add(value);
            remove => recalculate.Remove(value);
        }

        public static event hook_OnBuffFirstStackGained OnBuffFirstStackGained
        {
            add => firstStack.Add(value);
            remove => firstStack.Remove(value);
        }

        internal static void CallRecalculateStats(global::RoR2.CharacterBody self) =>
            Chain.Wrap<orig_RecalculateStats, hook_RecalculateStats>(body => body.RecalculateStatsCore(), recalculate,
                (hook, inner) => body => hook(inner, body))(self);

        /// <summary>
        /// The original here has an empty body, so a hook that calls orig sets off none of the
        /// game's own first-stack handling of the buff. Only the hooks themselves have any effect.
        /// </summary>
        internal static void CallOnBuffFirstStackGained(global::RoR2.CharacterBody self, global::RoR2.BuffDef buffDef) =>
            Chain.Wrap<orig_OnBuffFirstStackGained, hook_OnBuffFirstStackGained>((body, buff) => { }, firstStack,
                (hook, inner) => (body, buff) => hook(inner, body, buff))(self, buffDef);
    }

    public static class HealthComponent
    {
        public delegate void orig_TakeDamage(global::RoR2.HealthComponent self, global::RoR2.DamageInfo damageInfo);
        public delegate void hook_TakeDamage(orig_TakeDamage orig, global::RoR2.HealthComponent self, global::RoR2.DamageInfo damageInfo);

        private static readonly List<hook_TakeDamage> takeDamage = new List<hook_TakeDamage>();

        public static event hook_TakeDamage TakeDamage
        {
            add => takeDamage.Add(value);
            remove => takeDamage.Remove(value);
        }

        internal static void CallTakeDamage(global::RoR2.HealthComponent self, global::RoR2.DamageInfo damageInfo) =>
            Chain.Wrap<orig_TakeDamage, hook_TakeDamage>((health, info) => health.TakeDamageCore(info), takeDamage,
                (hook, inner) => (health, info) => hook(inner, health, info))(self, damageInfo);
    }

    public static class SkillLocator
    {
        public delegate void orig_ApplyAmmoPack(global::RoR2.SkillLocator self);
        public delegate void hook_ApplyAmmoPack(orig_ApplyAmmoPack orig, global::RoR2.SkillLocator self);

        private static readonly List<hook_ApplyAmmoPack> ammoPack = new List<hook_ApplyAmmoPack>();

        public static event hook_ApplyAmmoPack ApplyAmmoPack
        {
            add => ammoPack.Add(value);
            remove => ammoPack.Remove(value);
        }

        internal static void CallApplyAmmoPack(global::RoR2.SkillLocator self) =>
            Chain.Wrap<orig_ApplyAmmoPack, hook_ApplyAmmoPack>(locator => locator.ApplyAmmoPackCore(), ammoPack,
                (hook, inner) => locator => hook(inner, locator))(self);
    }
}
