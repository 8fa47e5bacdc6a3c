using System.Collections;
using GojoSatoruMod.Content;
using UnityEngine;

namespace GojoSatoruMod.Dagon.Content;

/// <summary>
/// Dagon's personal assets: the ink-on-teal ability icons, the domain's spoken lines and its
/// own score, and the swarm warning call.
/// </summary>
internal static class DagonAssets
{
    /// <summary>Swarm throws closer together than this many seconds count as one run.</summary>
    internal const float SwarmRunGap = 2f;

    /// <summary>
    /// Once a new run starts, the warning is held back until this many seconds have passed since it
    /// last actually played.
    /// </summary>
    internal const float SwarmCallInterval = 45f;

    /// <summary>
    /// Edge length in pixels of every drawn placeholder icon.
    /// </summary>
    private const int Size = 128;
    private static readonly Color Backing = new Color(0.05f, 0.16f, 0.16f, 0.9f);
    private static readonly Color Ink = new Color(0.55f, 0.95f, 0.9f, 1f);

    internal static Sprite SwarmIcon { get; private set; }
    internal static Sprite TideIcon { get; private set; }
    internal static Sprite BubbleIcon { get; private set; }
    internal static Sprite BathynomusIcon { get; private set; }
    internal static Sprite WombIcon { get; private set; }
    internal static Sprite SerpentIcon { get; private set; }
    internal static Sprite HorizonIcon { get; private set; }

    internal static GojoAssets.DecodedAttackSound DomainTheme { get; private set; }
    /// <summary>
    /// Starts empty rather than null so picking a voice before the sounds load has an empty set to
    /// choose from.
    /// </summary>
    internal static GojoAssets.DecodedAttackSound[] DomainVoices { get; private set; }
        = new GojoAssets.DecodedAttackSound[0];
    internal static GojoAssets.DecodedAttackSound SwarmCall { get; private set; }

    internal static IEnumerator LoadSounds()
    {
        DomainTheme = GojoAssets.LoadSound("dagon-domain-theme.mp3", 1f, "Dagon", 90f);
        // Yielding after each load spreads the decoding over several frames.
        yield return null;
        // Keep whichever of the two spoken readings loaded.
        var takes = new System.Collections.Generic.List<GojoAssets.DecodedAttackSound>(2);
        // Each reading is optional; a missing file is dropped and leaves no null entry.
        foreach (string file in new[] { "dagon-domain1.wav", "dagon-domain2.wav" })
        {
            GojoAssets.DecodedAttackSound take = GojoAssets.LoadSound(file, 1f, "Dagon", 0f);
            if (take != null) takes.Add(take);
            yield return null;
        }
        // Ends up holding zero, one or two lines depending on which files loaded.
        DomainVoices = takes.ToArray();
        SwarmCall = GojoAssets.LoadSound("dagon-death-swarm.wav", 0.55f, "Dagon", 0f);
        yield return null;
    }

    /// <summary>Plays one of the spoken domain lines at the given position.</summary>
    internal static void PlayDomainVoice(Vector3 position)
    {
        GojoAssets.DecodedAttackSound voice = GojoAssets.PickVoice(DomainVoices);
        // Null covers the case where no spoken line loaded.
        if (voice == null) return;
        GojoAssets.PlayAttackSound(voice, position, 1f, 0f, "Dagon", false, false, true);
    }

    // Throws closer than SwarmRunGap apart belong to one run; the warning rings at most once
    // per SwarmCallInterval.
    private static float lastSwarmThrowTime = -1000f;
    /// <summary>
    /// Starting far in the past lets the first throw and first warning pass both checks.
    /// </summary>
    private static float lastSwarmCallTime = -1000f;

    /// <summary>The warning rings only when the previous throw is at least
    /// <see cref="SwarmRunGap"/> seconds back, and at most once every forty-five seconds.</summary>
    internal static void PlaySwarmCall(Vector3 position)
    {
        // Real time keeps the gap and the interval measured in wall-clock seconds regardless of
        // time scale.
        float now = Time.realtimeSinceStartup;
        bool run = now - lastSwarmThrowTime < SwarmRunGap;
        // Updated before the early return, so every throw extends the current run, and a steady
        // stream of throws under two seconds apart never rings.
        lastSwarmThrowTime = now;
        // A missing sound still records the throw time, so the run tracking keeps working.
        if (run || now - lastSwarmCallTime < SwarmCallInterval || SwarmCall == null) return;

        // Only counts as rung when the sound actually played.
        if (GojoAssets.PlayAttackSound(SwarmCall, position, 1f, 0f, "Dagon", true, false, null) is not null)
            lastSwarmCallTime = now;
    }

    /// <summary>Loads the ability icons, with drawn placeholder art as the fallback.</summary>
    internal static void Initialize()
    {
        // The drawing lambda only runs when LoadIcon falls back to it, so no texture is built
        // needlessly.
        SwarmIcon = GojoAssets.LoadIcon("dagon-swarm", () => Draw("texDagonSwarm", Shape.Fish));
        TideIcon = GojoAssets.LoadIcon("dagon-tide", () => Draw("texDagonTide", Shape.Wave));
        BubbleIcon = GojoAssets.LoadIcon("dagon-bubble", () => Draw("texDagonBubble", Shape.Bubble));
        BathynomusIcon = GojoAssets.LoadIcon("dagon-bathynomus",
            () => Draw("texDagonBathynomus", Shape.Isopod));
        WombIcon = GojoAssets.LoadIcon("dagon-womb", () => Draw("texDagonWomb", Shape.Womb));
        SerpentIcon = GojoAssets.LoadIcon("dagon-serpent", () => Draw("texDagonSerpent", Shape.Serpent));
        HorizonIcon = GojoAssets.LoadIcon("dagon-horizon", () => Draw("texDagonHorizon", Shape.Horizon));
    }

    private enum Shape { Fish, Wave, Bubble, Isopod, Womb, Serpent, Horizon }

    /// <summary>Simple shape fills on a teal panel.</summary>
    private static Sprite Draw(string name, Shape shape)
    {
        // No mipmaps and clamped edges keep the transparent border from bleeding into the panel.
        var texture = new Texture2D(Size, Size, TextureFormat.RGBA32, false) { name = name };
        texture.wrapMode = TextureWrapMode.Clamp;
        var pixels = new Color[Size * Size];

        // Rows run bottom to top, matching the row order SetPixels expects.
        for (int j = 0; j < Size; j++)
        for (int i = 0; i < Size; i++)
        {
            // Coordinates in [-1, 1] with y up.
            float x = ((i + 0.5f) / Size) * 2f - 1f;
            // The half-pixel offset samples pixel centres; at Size 128 the first pixel maps to
            // -0.9922 and the last to 0.9922.
            float y = ((j + 0.5f) / Size) * 2f - 1f;
            pixels[j * Size + i] = Sample(shape, x, y);
        }

        texture.SetPixels(pixels);
        // Apply uploads the pixel array to the GPU; the sprite reads nothing without it.
        texture.Apply();

        // The pivot sits at the centre and 100 pixels make one unit, so the icon is 1.28 units
        // across.
        var sprite = Sprite.Create(texture, new Rect(0f, 0f, Size, Size), new Vector2(0.5f, 0.5f), 100f);
        sprite.name = "sprite" + name;
        GojoAssets.PreparePersistentSprite(sprite);
        return sprite;
    }

    private static Color Sample(Shape shape, float u, float v)
    {
        // Square panel, clear outside.
        if (Mathf.Max(Mathf.Abs(u), Mathf.Abs(v)) > 0.94f) return Color.clear;

        // Later tests overwrite earlier ones, so the order inside each case sets which part is
        // drawn on top.
        Color colour = Backing;
        switch (shape)
        {
            case Shape.Fish: // body with the tail to the left and an eye cut out
            {
                // The body is widest at u = 0.15, with a half-height of 0.34, and narrows
                // quadratically toward the head and tail.
                float taper = 0.34f * (1f - (u - 0.15f) * (u - 0.15f) * 1.6f);
                if (u > -0.35f && u < 0.72f && Mathf.Abs(v) < taper) colour = Ink;
                if (u <= -0.3f && u > -0.72f && Mathf.Abs(v) < (-u - 0.3f) * 0.9f) colour = Ink;
                // Painting Backing here cuts the eye out of the body that was already inked.
                if ((u - 0.5f) * (u - 0.5f) + (v - 0.08f) * (v - 0.08f) < 0.0035f) colour = Backing;
                break;
            }
            case Shape.Wave: // a crest over the tide, a spray arc beside it
            {
                float crest = 0.15f + 0.42f * Mathf.Sin((u + 0.55f) * 2.4f);
                if (v < crest && v > -0.75f) colour = Ink;
                float dx = u - 0.42f, dy = v - 0.34f, r = dx * dx + dy * dy;
                if (r < 0.12f && r > 0.045f && dy > -0.05f) colour = Ink;
                break;
            }
            case Shape.Bubble: // ring with a small highlight arc
            {
                float d = Mathf.Sqrt(u * u + v * v);
                if (d < 0.78f && d > 0.62f) colour = Ink;
                float hx = u + 0.28f, hy = v - 0.30f, hd = Mathf.Sqrt(hx * hx + hy * hy);
                if (hd < 0.2f && hd > 0.1f && hx < 0f && hy > 0f) colour = Ink;
                break;
            }
            case Shape.Isopod: // armoured oval, four bars inside, four plates each side, two antennae
            {
                float e = (u / 0.40f), f = (v / 0.68f);
                float d2 = e * e + f * f;
                if (d2 < 1f && d2 > 0.7f) colour = Ink;                 // body outline
                // This is the body's half-width at this height, so the bars stay inside the oval
                // and the plates start just past it.
                float half = Mathf.Abs(f) < 1f ? 0.40f * Mathf.Sqrt(1f - f * f) : 0f;
                for (int rung = 0; rung < 4; rung++) // bars across the inside of the body
                {
                    float ly = 0.34f - rung * 0.22f;
                    if (Mathf.Abs(v - ly) < 0.035f && Mathf.Abs(u) < half) colour = Ink;
                }
                for (int plate = 0; plate < 4; plate++) // free plates, just past the body
                {
                    float ly = 0.23f - plate * 0.22f;
                    float abs = Mathf.Abs(u);
                    if (Mathf.Abs(v - ly) < 0.035f && abs > half - 0.02f && abs < half + 0.17f) colour = Ink;
                }
                float apex = Mathf.Abs(u); // antennae
                if (v > 0.6f && v < 0.86f && Mathf.Abs(apex - (0.12f + (v - 0.6f) * 1.1f)) < 0.045f) colour = Ink;
                break;
            }
            case Shape.Serpent: // one stroke of a sine along the up-right diagonal, head and eye
            {
                // Rotates the frame 45 degrees so the stroke runs along the diagonal from lower
                // left to upper right.
                float along = (u + v) * 0.5f, across = (v - u) * 0.5f;
                float centre = 0.32f * Mathf.Sin(along * 4.4f);
                if (along > -0.62f && along < 0.55f && Mathf.Abs(across - centre) < 0.16f - 0.05f * Mathf.Abs(along)) colour = Ink;
                float hx = u - 0.62f, hy = v - 0.55f;
                if (hx * hx + hy * hy < 0.028f) colour = Ink;
                if ((u - 0.66f) * (u - 0.66f) + (v - 0.6f) * (v - 0.6f) < 0.0022f) colour = Backing;
                break;
            }
            case Shape.Horizon: // a low bar, a cut sun above it, a trough beneath it
            {
                if (v > -0.35f && v < -0.22f && Mathf.Abs(u) < 0.8f) colour = Ink;
                if (Mathf.Sqrt(u * u + (v + 0.05f) * (v + 0.05f)) < 0.34f && v > -0.22f) colour = Ink;
                if (v < -0.45f && v > -0.55f && Mathf.Abs(u) < 0.35f) colour = Ink;
                if (v < -0.66f && v > -0.74f && Mathf.Abs(u) < 0.18f) colour = Ink;
                break;
            }
            case Shape.Womb: // an oval ring around two inner arcs
            {
                // The v squared term flattens the lower half of the oval more than the upper half.
                float a = u / 0.55f, c = v / 0.72f - v * v * 0.18f;
                float d = a * a + c * c;
                if (d < 1f && d > 0.7f) colour = Ink;
                float r = Mathf.Sqrt(u * u + v * v);
                // && binds tighter than ||, so this is two separate arcs, each with its own
                // bounds.
                if (r < 0.34f && r > 0.24f && u < 0.15f || r < 0.16f && r > 0.07f && u > -0.1f) colour = Ink;
                break;
            }
        }

        return colour;
    }
}
