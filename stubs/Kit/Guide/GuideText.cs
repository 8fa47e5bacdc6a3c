// Stand-in for the parent plug-in's guide text helpers: number wording and resolving {Key} and {Skill:TOKEN} names.
using System.Text.RegularExpressions;

namespace GojoSatoruMod.Guide
{
    public static class GuideText
    {
        private const string SkillPrefix = "Skill:";
        private static readonly Regex Name = new Regex(@"\{([^{}]+)\}");

        /// <summary>A figure as card text: no trailing zeros, and the same in every culture.</summary>
        public static string Number(float value) => GojoSatoruMod.Content.StatText.Number(value);

        public static string Seconds(float value)
        {
            return Number(value) + " s";
        }

        /// <summary>
        /// Replaces {Skill:TOKEN} with the language table's string for TOKEN and {KeyName} with a
        /// plain label for that GuideKey. Anything else in braces is left as written.
        /// </summary>
        public static string Resolve(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return text;
            }
            return Name.Replace(text, match =>
            {
                string inner = match.Groups[1].Value;
                if (inner.StartsWith(SkillPrefix, System.StringComparison.Ordinal))
                {
                    return RoR2.Language.GetString(inner.Substring(SkillPrefix.Length));
                }
                return KeyLabel(inner) ?? match.Value;
            });
        }

        // One label per GuideKey member; nameof keeps the names in step with the enum.
        private static string KeyLabel(string name)
        {
            switch (name)
            {
                case nameof(GuideKey.Primary): return "Primary skill";
                case nameof(GuideKey.Secondary): return "Secondary skill";
                case nameof(GuideKey.Utility): return "Utility skill";
                case nameof(GuideKey.Special): return "Special skill";
                case nameof(GuideKey.Jump): return "Jump";
                case nameof(GuideKey.Side1): return "Side skill 1";
                case nameof(GuideKey.Side2): return "Side skill 2";
                case nameof(GuideKey.Domain): return "Domain key";
                case nameof(GuideKey.Stance): return "Stance key";
                case nameof(GuideKey.Rct): return "RCT key";
                case nameof(GuideKey.MoveForward): return "Move forward";
                case nameof(GuideKey.MoveBack): return "Move back";
                case nameof(GuideKey.MoveLeft): return "Move left";
                case nameof(GuideKey.MoveRight): return "Move right";
                default: return null;
            }
        }
    }
}
