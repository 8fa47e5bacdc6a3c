// Stand-in for the kit's easing curves: the standard formulas, t from 0 to 1.
namespace GojoSatoruMod.Visuals
{
    public static class JujutsuEase
    {
        public static float OutCubic(float t)
        {
            float rest = 1f - t;
            return 1f - rest * rest * rest;
        }

        public static float InQuad(float t) => t * t;
    }
}
