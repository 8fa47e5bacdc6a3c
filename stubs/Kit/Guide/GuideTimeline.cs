// Stand-in for the parent plug-in's guide timeline: a key held over time, with marks and zones along it.
using System.Collections.Generic;

namespace GojoSatoruMod.Guide
{
    public sealed class GuideTimeline
    {
        public GuideKey Key { get; set; }

        /// <summary>In seconds.</summary>
        public float Length { get; set; }

        public IReadOnlyList<GuideMark> Marks { get; set; }

        public IReadOnlyList<GuideZone> Zones { get; set; }
    }

    /// <summary>A labelled instant on a timeline.</summary>
    public readonly struct GuideMark
    {
        private readonly float at;
        private readonly string label;

        public GuideMark(float at, string label)
        {
            this.at = at;
            this.label = label;
        }
    }

    /// <summary>A labelled span on a timeline.</summary>
    public readonly struct GuideZone
    {
        private readonly float start;
        private readonly float end;
        private readonly string label;
        private readonly bool highlighted;

        public GuideZone(float start, float end, string label, bool highlighted)
        {
            this.start = start;
            this.end = end;
            this.label = label;
            this.highlighted = highlighted;
        }
    }
}
