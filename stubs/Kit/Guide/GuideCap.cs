// Stand-in for the parent plug-in's guide key caps: which key, how it is pressed, its label and how it joins the cap before it.
using System;

namespace GojoSatoruMod.Guide
{
    /// <summary>The keys a guide can name; each has a {Name} form in card text.</summary>
    public enum GuideKey
    {
        Primary,
        Secondary,
        Utility,
        Special,
        Jump,
        Side1,
        Side2,
        Domain,
        Stance,
        Rct,
        MoveForward,
        MoveBack,
        MoveLeft,
        MoveRight,
    }

    public sealed class GuideCap
    {
        private enum Press
        {
            Tap,
            Hold,
            Again,
            Dead,
            Words,
        }

        // How this cap follows the one before it in a row: alongside, after it, or instead of it.
        private enum Join
        {
            With,
            Then,
            Or,
        }

        private readonly Press press;
        private readonly GuideKey key;
        private readonly string words;
        private string label;
        private Join join;

        private GuideCap(Press press, GuideKey key, string words)
        {
            this.press = press;
            this.key = key;
            this.words = words;
        }

        /// <summary>This cap comes after the one before it.</summary>
        public GuideCap Then => Joined(Join.Then);

        /// <summary>This cap is an alternative to the one before it.</summary>
        public GuideCap Or => Joined(Join.Or);

        public static GuideCap Tap(GuideKey key)
        {
            return new GuideCap(Press.Tap, key, null);
        }

        public static GuideCap Hold(GuideKey key)
        {
            return new GuideCap(Press.Hold, key, null);
        }

        public static GuideCap Again(GuideKey key)
        {
            return new GuideCap(Press.Again, key, null);
        }

        /// <summary>A key that does nothing for this character.</summary>
        public static GuideCap Dead(GuideKey key)
        {
            return new GuideCap(Press.Dead, key, null);
        }

        /// <summary>A step written in words rather than a key.</summary>
        public static GuideCap Words(string words)
        {
            return new GuideCap(Press.Words, default, words ?? throw new ArgumentNullException(nameof(words)));
        }

        public GuideCap Labelled(string label)
        {
            this.label = label;
            return this;
        }

        private GuideCap Joined(Join how)
        {
            join = how;
            return this;
        }
    }
}
