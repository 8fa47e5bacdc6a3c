// Stand-in for the parent plug-in's input layer: the configured side-skill and domain keys, read
// from the keyboard unless the kit blocks input (a menu or chat is open).
using BepInEx.Configuration;
using GojoSatoruMod.Config;
using UnityEngine;

namespace GojoSatoruMod.Components
{
    public static class JujutsuConfig
    {
        public static ConfigEntry<KeyboardShortcut> SideSkill2Key { get; private set; }
        public static ConfigEntry<KeyboardShortcut> DomainKey { get; private set; }

        internal static void Bind(ConfigFile config)
        {
            SideSkill2Key = config.Bind("Keys", "Side skill 2", new KeyboardShortcut(JujutsuKeys.SideSkill2), "The second side skill.");
            DomainKey = config.Bind("Keys", "Domain", new KeyboardShortcut(JujutsuKeys.Domain), "The domain expansion.");
        }
    }

    public static class JujutsuInput
    {
        /// <summary>Set while a menu or the chat has the keyboard.</summary>
        public static bool IsBlocked { get; set; }

        public static bool GetKey(ConfigEntry<KeyboardShortcut> key)
        {
            if (key == null || !Input.GetKey(key.Value.MainKey)) return false;
            foreach (KeyCode modifier in key.Value.Modifiers)
                if (!Input.GetKey(modifier)) return false;
            return true;
        }
    }
}
