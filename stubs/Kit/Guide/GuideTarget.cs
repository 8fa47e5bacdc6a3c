// Stand-in for the parent plug-in's guide targets: the part of the screen a card points at.
using System;

namespace GojoSatoruMod.Guide
{
    /// <summary>Parts of the energy bar a card can point at.</summary>
    public enum GuideBarPart
    {
        StateLine,
    }

    public sealed class GuideTarget
    {
        private enum Kind
        {
            Skill,
            Health,
            StripAll,
            Strip,
            BuffIcon,
            Energy,
        }

        private readonly Kind kind;
        private readonly RoR2.SkillSlot slot;
        private readonly GuideKey key;
        private readonly string name;
        // A getter, not a BuffDef, because the buff may not be registered when the book is built.
        private readonly Func<RoR2.BuffDef> buff;
        private readonly GuideBarPart part;

        private GuideTarget(Kind kind, RoR2.SkillSlot slot = RoR2.SkillSlot.None, GuideKey key = default,
            string name = null, Func<RoR2.BuffDef> buff = null, GuideBarPart part = default)
        {
            this.kind = kind;
            this.slot = slot;
            this.key = key;
            this.name = name;
            this.buff = buff;
            this.part = part;
        }

        /// <summary>The health bar.</summary>
        public static GuideTarget Health => new GuideTarget(Kind.Health);

        /// <summary>The whole strip of extra keys.</summary>
        public static GuideTarget StripAll => new GuideTarget(Kind.StripAll);

        public static GuideTarget Skill(RoR2.SkillSlot slot)
        {
            return new GuideTarget(Kind.Skill, slot: slot);
        }

        /// <summary>One key's place on the strip of extra keys.</summary>
        public static GuideTarget Strip(GuideKey key)
        {
            return new GuideTarget(Kind.Strip, key: key);
        }

        public static GuideTarget BuffIcon(string name, Func<RoR2.BuffDef> buff)
        {
            return new GuideTarget(Kind.BuffIcon, name: name, buff: buff ?? throw new ArgumentNullException(nameof(buff)));
        }

        public static GuideTarget Energy(GuideBarPart part)
        {
            return new GuideTarget(Kind.Energy, part: part);
        }
    }
}
