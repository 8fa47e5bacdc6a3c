// Stand-in for the kit's particle motes and impact flashes: only counted, since showing them is a renderer's part.
using UnityEngine;

namespace GojoSatoruMod.Visuals
{
    public enum JujutsuMoteKind
    {
        Black,
        Blue,
        Branch,
        Chant,
        Cursed,
        Jujutsu,
        Printed,
        Spark,
        Toward,
        Water
    }

    public static class JujutsuMotes
    {
        /// <summary>Calls made so far; tests may reset it.</summary>
        public static int Bursts { get; set; }

        public static void Burst(
            Vector3 position,
            Vector3 direction,
            Color colour,
            float radius,
            JujutsuMoteKind kind,
            int count)
        {
            Bursts++;
        }
    }

    public static class JujutsuImpact
    {
        /// <summary>Calls made so far; tests may reset it.</summary>
        public static int Strikes { get; set; }

        public static void Strike(
            Vector3 position,
            Vector3 normal,
            Color colour,
            float radius,
            float duration,
            bool ring = false,
            bool flash = false)
        {
            Strikes++;
        }
    }
}
