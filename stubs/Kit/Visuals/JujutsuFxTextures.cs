// Stand-in for the kit's procedural effect textures: painted for real, pixel by pixel, from a shading function.
using System;
using UnityEngine;

namespace GojoSatoruMod.Visuals
{
    public static class JujutsuFxTextures
    {
        private const int SmallSize = 64;

        private static Texture2D streak;
        private static Texture2D grain;

        // A soft band across v, brightest along its middle, with faint runs along u.
        public static Texture2D Streak => streak
            ? streak
            : streak = Build("texJujutsuStreak", SmallSize, (u, v) =>
            {
                float band = 1f - Mathf.Abs(v * 2f - 1f);
                float runs = 0.75f + 0.25f * Mathf.Sin(u * Mathf.PI * 2f * 3f);
                return Grey(band * band * runs);
            });

        // Fine, even noise, so a tinted surface does not read as flat.
        public static Texture2D Grain => grain
            ? grain
            : grain = Build("texJujutsuGrain", SmallSize, (u, v) =>
                Grey(0.7f + 0.3f * Hash(Mathf.FloorToInt(u * SmallSize), Mathf.FloorToInt(v * SmallSize))));

        /// <summary>Calls <paramref name="shade"/> at every pixel centre, u and v running 0 to 1.</summary>
        public static Texture2D Build(string name, int size, Func<float, float, Color32> shade)
        {
            var texture = new Texture2D(size, size, TextureFormat.RGBA32, false) { name = name };
            var pixels = new Color32[size * size];
            for (int y = 0; y < size; y++)
            {
                float v = (y + 0.5f) / size;
                for (int x = 0; x < size; x++)
                    pixels[y * size + x] = shade((x + 0.5f) / size, v);
            }
            texture.SetPixels32(pixels);
            texture.Apply();
            return texture;
        }

        private static Color32 Grey(float value)
        {
            byte b = (byte)Mathf.RoundToInt(Mathf.Clamp01(value) * 255f);
            return new Color32(b, b, b, b);
        }

        private static float Hash(int x, int y)
        {
            unchecked
            {
                int n = x * 374761393 + y * 668265263;
                n = (n ^ (n >> 13)) * 1274126177;
                return ((n ^ (n >> 16)) & 0xFFFF) / 65535f;
            }
        }
    }
}
