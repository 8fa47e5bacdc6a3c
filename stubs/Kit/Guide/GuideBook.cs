// Stand-in for the parent plug-in's guide book: keeps pages and moments in the order they were added so they can be listed and checked.
using System;
using System.Collections.Generic;

namespace GojoSatoruMod.Guide
{
    public sealed class GuideBook
    {
        private readonly List<GuidePage> pages = new List<GuidePage>();
        private readonly List<GuideMoment> moments = new List<GuideMoment>();

        /// <summary>Pages in reading order.</summary>
        public IReadOnlyList<GuidePage> Pages => pages;

        /// <summary>Moments in the order they were added; they are tips, not pages.</summary>
        public IReadOnlyList<GuideMoment> Moments => moments;

        public GuideBook Add(GuidePage page)
        {
            pages.Add(page ?? throw new ArgumentNullException(nameof(page)));
            return this;
        }

        public GuideBook Add(GuideMoment moment)
        {
            moments.Add(moment ?? throw new ArgumentNullException(nameof(moment)));
            return this;
        }
    }
}
