// Stand-in for the parent plug-in's guide moments: tips tied to a page, shown when their predicate on a GuideContext holds.
using System;

namespace GojoSatoruMod.Guide
{
    public sealed class GuideMoment
    {
        private readonly Func<GuideContext, bool> when;

        private GuideMoment(string id, string pageId, Func<GuideContext, bool> when, GuideCard card)
        {
            Id = id ?? throw new ArgumentNullException(nameof(id));
            PageId = pageId;
            this.when = when ?? throw new ArgumentNullException(nameof(when));
            Card = card ?? throw new ArgumentNullException(nameof(card));
        }

        public string Id { get; }

        /// <summary>The page the tip belongs to.</summary>
        public string PageId { get; }

        public GuideCard Card { get; }

        public static GuideMoment Of(string id, string pageId, Func<GuideContext, bool> when, GuideCard card)
        {
            return new GuideMoment(id, pageId, when, card);
        }

        public bool Holds(GuideContext context)
        {
            return when(context);
        }
    }

    /// <summary>What a moment's predicate is asked about: the body the guide follows.</summary>
    public sealed class GuideContext
    {
        public GuideContext(RoR2.CharacterBody body)
        {
            Body = body;
        }

        public RoR2.CharacterBody Body { get; }
    }
}
