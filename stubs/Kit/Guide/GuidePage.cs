// Stand-in for the parent plug-in's guide page: an id, a title and its cards in order.
using System;
using System.Collections.Generic;

namespace GojoSatoruMod.Guide
{
    public sealed class GuidePage
    {
        private readonly GuideCard[] cards;

        private GuidePage(string id, string title, GuideCard[] cards)
        {
            Id = id ?? throw new ArgumentNullException(nameof(id));
            Title = title ?? string.Empty;
            this.cards = cards ?? Array.Empty<GuideCard>();
        }

        public string Id { get; }

        /// <summary>Unresolved; may hold {Key} or {Skill:TOKEN} names, see GuideText.Resolve.</summary>
        public string Title { get; }

        public IReadOnlyList<GuideCard> Cards => cards;

        public static GuidePage Of(string id, string title, params GuideCard[] cards)
        {
            return new GuidePage(id, title, cards);
        }

        /// <summary>
        /// The same page under another id, so a shared page can appear in a book without clashing
        /// with another copy of it.
        /// </summary>
        public GuidePage As(string id)
        {
            return new GuidePage(id, Title, cards);
        }
    }
}
