// Stand-in for the game's hook layer: each hooked method runs its hooks around the original, the
// newest hook outermost.
using System.Collections.Generic;

namespace On.RoR2
{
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

        internal static void CallRecalculateStats(global::RoR2.CharacterBody self)
        {
            orig_RecalculateStats call = body => body.RecalculateStatsCore();
            foreach (hook_RecalculateStats hook in recalculate.ToArray())
            {
                orig_RecalculateStats inner = call;
                call = body => hook(inner, body);
            }
            call(self);
        }

        internal static void CallOnBuffFirstStackGained(global::RoR2.CharacterBody self, global::RoR2.BuffDef buffDef)
        {
            orig_OnBuffFirstStackGained call = (body, buff) => { };
            foreach (hook_OnBuffFirstStackGained hook in firstStack.ToArray())
            {
                orig_OnBuffFirstStackGained inner = call;
                call = (body, buff) => hook(inner, body, buff);
            }
            call(self, buffDef);
        }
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

        internal static void CallTakeDamage(global::RoR2.HealthComponent self, global::RoR2.DamageInfo damageInfo)
        {
            orig_TakeDamage call = (health, info) => health.TakeDamageCore(info);
            foreach (hook_TakeDamage hook in takeDamage.ToArray())
            {
                orig_TakeDamage inner = call;
                call = (health, info) => hook(inner, health, info);
            }
            call(self, damageInfo);
        }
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

        internal static void CallApplyAmmoPack(global::RoR2.SkillLocator self)
        {
            orig_ApplyAmmoPack call = locator => locator.ApplyAmmoPackCore();
            foreach (hook_ApplyAmmoPack hook in ammoPack.ToArray())
            {
                orig_ApplyAmmoPack inner = call;
                call = locator => hook(inner, locator);
            }
            call(self);
        }
    }
}
