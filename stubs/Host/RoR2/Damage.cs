// Stand-in for the game's damage, buff and catalogue types, and its small utilities. Plain.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    [Flags]
    public enum DamageType : uint
    {
        Generic = 0,
        DoT = 1 << 20
    }

    [Flags]
    public enum DamageTypeExtended : uint
    {
        Generic = 0,
        ImmuneToDebuff = 1 << 3
    }

    public enum DamageSource
    {
        NoneSpecified,
        Primary,
        Secondary,
        Utility,
        Special
    }

    public struct DamageTypeCombo
    {
        public DamageType damageType;
        public DamageTypeExtended damageTypeExtended;
        public DamageSource damageSource;

        private static DamageTypeCombo Of(DamageSource source) => new DamageTypeCombo { damageSource = source };

        public static DamageTypeCombo Generic => Of(DamageSource.NoneSpecified);
        public static DamageTypeCombo GenericPrimary => Of(DamageSource.Primary);
        public static DamageTypeCombo GenericSecondary => Of(DamageSource.Secondary);
        public static DamageTypeCombo GenericUtility => Of(DamageSource.Utility);
        public static DamageTypeCombo GenericSpecial => Of(DamageSource.Special);
    }

    public enum DamageColorIndex
    {
        Default
    }

    public sealed class DotController
    {
        public enum DotIndex
        {
            None = -1,
            Bleed,
            Burn
        }
    }

    public struct ProcChainMask
    {
    }

    public sealed class DamageInfo
    {
        public float damage;
        public bool crit;
        public GameObject attacker;
        public GameObject inflictor;
        public Vector3 position;
        public Vector3 force;
        public float procCoefficient = 1f;
        public DamageTypeCombo damageType;
        public DamageColorIndex damageColorIndex;
        public DotController.DotIndex dotIndex = DotController.DotIndex.None;
        public bool rejected;
        public ProcChainMask procChainMask;
    }

    public sealed class DamageReport
    {
        public DamageReport(DamageInfo damageInfo, HealthComponent victim, float damageDealt)
        {
            this.damageInfo = damageInfo;
            this.victim = victim;
            this.damageDealt = damageDealt;
            victimBody = victim ? victim.body : null;
            attackerBody = damageInfo.attacker ? damageInfo.attacker.GetComponent<CharacterBody>() : null;
        }

        public DamageInfo damageInfo { get; }
        public HealthComponent victim { get; }
        public CharacterBody victimBody { get; }
        public CharacterBody attackerBody { get; }
        public float damageDealt { get; }
    }

    public static class GlobalEventManager
    {
        public static event Action<DamageReport> onServerDamageDealt;

        internal static void ServerDamageDealt(DamageReport report) => onServerDamageDealt?.Invoke(report);
    }

    public enum BuffIndex
    {
        None = -1
    }

    public sealed class BuffDef : ScriptableObject
    {
        public Color buffColor = Color.white;
        public Sprite iconSprite;
        public bool canStack;
        public bool isDebuff;
        public bool isCooldown;
        public bool isHidden;
        public bool ignoreGrowthNectar;

        public BuffDef()
        {
            // Each BuffDef takes the next catalog index as soon as it is constructed, even one
            // that is never registered. In the game, indices are handed out only when the buff
            // catalog is initialised from the registered defs.
            buffIndex = BuffCatalog.Add(this);
        }

        public BuffIndex buffIndex { get; }
    }

    public static class BuffCatalog
    {
        private static readonly List<BuffDef> defs = new List<BuffDef>();

        internal static BuffIndex Add(BuffDef def)
        {
            defs.Add(def);
            return (BuffIndex)(defs.Count - 1);
        }

        public static BuffDef Get(BuffIndex index) => index >= 0 && (int)index < defs.Count ? defs[(int)index] : null;
    }

    public static class RoR2Content
    {
        public static class Buffs
        {
            public static readonly BuffDef Slow50 = Make("bdSlow50", true);
            public static readonly BuffDef HealingDisabled = Make("bdHealingDisabled", true);

            private static BuffDef Make(string name, bool debuff)
            {
                BuffDef def = ScriptableObject.CreateInstance<BuffDef>();
                def.name = name;
                def.isDebuff = debuff;
                return def;
            }
        }
    }

    public sealed class SurvivorDef : ScriptableObject
    {
        public string cachedName;
        public GameObject bodyPrefab;
        public GameObject displayPrefab;
        public string displayNameToken;
        public string descriptionToken;
        public string outroFlavorToken;
        public string mainEndingEscapeFailureFlavorToken;
        public Color primaryColor;
        public float desiredSortPosition;
    }

    public struct LayerIndex
    {
        public int intVal;
        public LayerMask mask => 1 << intVal;

        public static readonly LayerIndex world = new LayerIndex { intVal = 11 };
        public static readonly LayerIndex entityPrecise = new LayerIndex { intVal = 14 };
    }

    public static class Language
    {
        /// <summary>
        /// No language file is read. The table holds only what Set puts in, so GetString returns
        /// any other token unchanged and IsTokenInvalid calls it invalid, whereas the game loads
        /// its text for each language.
        /// </summary>
        private static readonly Dictionary<string, string> strings = new Dictionary<string, string>();

        /// <summary>The token itself when it is missing, as the game shows it.</summary>
        public static string GetString(string token) =>
            token != null && strings.TryGetValue(token, out string text) ? text : token;

        public static bool IsTokenInvalid(string token) => token == null || !strings.ContainsKey(token);

        internal static void Set(string token, string text) => strings[token] = text;
    }

    public static class Util
    {
        /// <summary>
        /// The master argument is ignored, so luck never changes a roll here. The game rolls again
        /// for the master's luck and keeps the better or worse result.
        /// </summary>
        public static bool CheckRoll(float percentChance, CharacterMaster master = null) =>
            percentChance > 0f && UnityEngine.Random.value * 100f < percentChance;

        public static GameObject FindNetworkObject(NetworkInstanceId id) => NetworkIdentity.Find(id);

        public static bool HasEffectiveAuthority(GameObject gameObject)
        {
            NetworkIdentity identity = gameObject ? gameObject.GetComponent<NetworkIdentity>() : null;
            return identity ? identity.hasAuthority || NetworkServer.active : NetworkServer.active;
        }
    }
}
