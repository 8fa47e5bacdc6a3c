// Stand-in for the parent plug-in's guide card: keeps its title, text, keys, target, timeline, taught tokens, anchor and tasks.
using System;
using System.Collections.Generic;

namespace GojoSatoruMod.Guide
{
    public sealed class GuideCard
    {
        private readonly List<GuideCap> keys = new List<GuideCap>();
        private readonly List<string> teaches = new List<string>();
        private readonly List<GuideTask> tasks = new List<GuideTask>();
        // Kept so a card's whole build is held, though nothing here reads them back.
        private GuideTarget target;
        private GuideTimeline timeline;
        private Type anchor;

        private GuideCard(string title)
        {
            Title = title ?? string.Empty;
        }

        /// <summary>Unresolved; may hold {Key} or {Skill:TOKEN} names, see GuideText.Resolve.</summary>
        public string Title { get; }

        /// <summary>Unresolved; may hold {Key} or {Skill:TOKEN} names, see GuideText.Resolve.</summary>
        public string Text { get; private set; } = string.Empty;

        public IReadOnlyList<GuideTask> Tasks => tasks;

        public static GuideCard Of(string title)
        {
            return new GuideCard(title);
        }

        public GuideCard Say(string text)
        {
            Text = text ?? string.Empty;
            return this;
        }

        public GuideCard Keys(params GuideCap[] caps)
        {
            if (caps != null)
            {
                keys.AddRange(caps);
            }
            return this;
        }

        public GuideCard At(GuideTarget target)
        {
            this.target = target;
            return this;
        }

        public GuideCard Over(GuideTimeline timeline)
        {
            this.timeline = timeline;
            return this;
        }

        public GuideCard Teaches(params string[] tokens)
        {
            if (tokens != null)
            {
                teaches.AddRange(tokens);
            }
            return this;
        }

        public GuideCard Anchored(Type type)
        {
            anchor = type;
            return this;
        }

        public GuideCard Do(string name, Func<RoR2.CharacterBody, bool> done)
        {
            tasks.Add(new GuideTask(name, done));
            return this;
        }
    }

    /// <summary>A card's task: done while its predicate holds for the body.</summary>
    public sealed class GuideTask
    {
        private readonly Func<RoR2.CharacterBody, bool> done;

        internal GuideTask(string name, Func<RoR2.CharacterBody, bool> done)
        {
            Name = name ?? string.Empty;
            this.done = done ?? throw new ArgumentNullException(nameof(done));
        }

        public string Name { get; }

        public bool Holds(RoR2.CharacterBody body)
        {
            return done(body);
        }
    }
}
