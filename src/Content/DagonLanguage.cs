/*
 * Registers the English strings for the character's tokens through R2API's LanguageAPI. Skill
 * descriptions build their figures from the gameplay constants, formatted by StatText, and several
 * end with shared rule text. Register has to run before these tokens are shown, or they will not
 * resolve to these strings.
 */
using GojoSatoruMod.Content;
using GojoSatoruMod.Dagon.Components;
using GojoSatoruMod.Dagon.States;
using R2API;
using UnityEngine;

namespace GojoSatoruMod.Dagon.Content
{
    internal static class DagonLanguage
    {
        /// <summary>
        /// Every token registered below starts with this prefix, and DagonGuide repeats it in its
        /// own literal constants, so all of them must change together.
        /// </summary>
        internal const string Prefix = "CODEX_DAGON_";
        /// <summary>
        /// RGB components only; alpha takes the constructor's default of 1.
        /// </summary>
        internal static readonly Color Colour = new Color(0.18f, 0.66f, 0.62f);

        /// <summary>
        /// Tokens are written as full literals rather than built from Prefix.
        /// </summary>
        internal static void Register()
        {
            LanguageAPI.Add("CODEX_DAGON_NAME", "Dagon");
            LanguageAPI.Add("CODEX_DAGON_SUBTITLE", "Horizon of the Captivating Skandha");
            LanguageAPI.Add("CODEX_DAGON_DESCRIPTION", "A durable ranged fighter. Soak enemies with water, then overwhelm them with shikigami.");
            LanguageAPI.Add("CODEX_DAGON_PASSIVE_NAME", "Cursed Womb");
            // The passive text ends with the shared energy rule from StatText.
            LanguageAPI.Add("CODEX_DAGON_PASSIVE_DESCRIPTION", "Heal from damage dealt, more against Soaked enemies. Excess healing grants barrier. Double-tap Jump to hover; hold Jump to rise, draining energy. " + StatText.EnergyRule());
            LanguageAPI.Add("CODEX_DAGON_PRIMARY_NAME", "Death Swarm");
            // The figures in the descriptions are read from the skills' own values, so the text
            // follows them.
            LanguageAPI.Add("CODEX_DAGON_PRIMARY_DESCRIPTION", "Launch " + StatText.Number(DagonShoal.VolleySize)
                + " fish for " + StatText.Damage(StatText.Percent(DagonSwarmState.Coefficient)) + " damage each. Free; hits restore energy. "
                + "The shoal regrows between throws and grows with level. Wait at full capacity to grow a piercing Ferocious Fish.");
            // The eel's percentage is read from DagonSerpentState.Coefficient.
            LanguageAPI.Add("CODEX_DAGON_SECONDARY_NAME", "Sea Serpent");
            LanguageAPI.Add("CODEX_DAGON_SECONDARY_DESCRIPTION", "Release a seeking eel for " + StatText.Damage(StatText.Percent(DagonSerpentState.Coefficient))
                + " damage per enemy. Soaked enemies take extra damage.");
            LanguageAPI.Add("CODEX_DAGON_UTILITY_NAME", "Cursed Bubble");
            // The burst percentage comes from DagonBubble.SplashCoefficient, not from the bubble's
            // cast state.
            LanguageAPI.Add("CODEX_DAGON_UTILITY_DESCRIPTION", "Shield yourself and nearby allies with water, granting armor and speed. "
                + "A hit bursts the bubble for " + StatText.Damage(StatText.Percent(DagonBubble.SplashCoefficient)) + " damage, knocking enemies back and Soaking them.");
            LanguageAPI.Add("CODEX_DAGON_SPECIAL_NAME", "Bathynomus Giganteus");
            // The hold length comes from DagonBathynomusController.HoldSeconds, while the key
            // named in the text is written literally.
            LanguageAPI.Add("CODEX_DAGON_SPECIAL_DESCRIPTION", "Two giant shikigami pin and chew a target for " + StatText.Number(DagonBathynomusController.HoldSeconds)
                + "s, then crush it. Press R again to crush early. More bites strengthen the crush; killing the target makes them leap to another.");
            LanguageAPI.Add("CODEX_DAGON_DOMAIN_NAME", "Horizon of the Captivating Skandha");
            // The duration comes from DagonDomainField.Duration, and the text ends with the shared
            // pooling rule, called with false.
            LanguageAPI.Add("CODEX_DAGON_DOMAIN_DESCRIPTION", "Trap enemies on the beach for " + StatText.Number(DagonDomainField.Duration) + "s. "
                + "The swarm divides its damage among them; all are slowed and Soaked, and your fish cannot miss. "
                + "Hold the domain key to close early; tap to toggle energy-paid overtime. " + StatText.PoolingRule(false));
            LanguageAPI.Add("CODEX_DAGON_TIDE_NAME", "Disaster Tides");
            // Both the damage and the Soaked length come from constants, the latter from
            // DagonSoaked.TideSeconds.
            LanguageAPI.Add("CODEX_DAGON_TIDE_DESCRIPTION", "Send out a wave for " + StatText.Damage(StatText.Percent(DagonTideState.Coefficient))
                + " damage, launching enemies and leaving them Soaked for " + StatText.Number(DagonSoaked.TideSeconds) + "s.");
            // The flavour lines are plain text with no computed values.
            LanguageAPI.Add("CODEX_DAGON_OUTRO_FLAVOR", "..and so it left, dragging the horizon in behind it.");
            LanguageAPI.Add("CODEX_DAGON_OUTRO_FAILURE", "..and so it sank, and the beach stood empty forever.");
        }
    }
}
