using GojoSatoruMod.Visuals;
using JetBrains.Annotations;
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace GojoSatoruMod.Dagon.Visuals {
  // The eldritch fish's skins and glows. Painted procedurally from a small
  // underwater palette — dark flank, pale belly, a few banded seams, pale
  // teeth and a dark throat as the contrast — and mapped onto the
  // procedural fish body.
  [PublicAPI]
  internal static class DagonFishSkin {
    //Paper-white body tint, so the skin's palette shows true.
    internal static readonly Color PaperTint = new Color(0.5f, 0.5f, 0.5f, 1f);

    //UV rows of the 192-wide body cloth.
    internal const float BodyV = 0.44f;
    internal const float FinV0 = 0.44f;
    internal const float FinV1 = 0.62f;
    internal const float JawV0 = 0.62f;
    internal const float JawMid = 0.71f;
    internal const float JawV1 = 0.8f;
    internal const float MawV0 = 0.8f;

    private sealed class Palette {
      internal Color Back, Flank, Belly, Fin, GlowEdge, Lip;
      //Banded seam positions along the body (null on a plain fish), such as
      //an isopod's countable segments.
      internal float[] Seams;
      internal float SeamWidth = 0.01f;
    }

    //Piranha: violet anglerfish.
    private static readonly Palette PiranhaPalette = new Palette {
      Back = new Color(0.13f, 0.04f, 0.26f),
      Flank = new Color(0.46f, 0.18f, 0.66f),
      Belly = new Color(0.90f, 0.82f, 0.96f),
      Fin = new Color(0.55f, 0.28f, 0.74f),
      GlowEdge = new Color(0.93f, 0.80f, 1f),
      Lip = new Color(0.88f, 0.52f, 0.78f),
    };

    //Hunter: red lobster.
    private static readonly Palette HunterPalette = new Palette {
      Back = new Color(0.24f, 0.02f, 0.04f),
      Flank = new Color(0.80f, 0.13f, 0.12f),
      Belly = new Color(0.98f, 0.80f, 0.66f),
      Fin = new Color(0.94f, 0.34f, 0.14f),
      GlowEdge = new Color(1f, 0.86f, 0.55f),
      Lip = new Color(0.88f, 0.52f, 0.78f),
    };

    //Shark: white shark with grey banding.
    private static readonly Palette SharkPalette = new Palette {
      Back = new Color(0.07f, 0.11f, 0.17f),
      Flank = new Color(0.36f, 0.50f, 0.60f),
      Belly = new Color(0.93f, 0.95f, 0.94f),
      Fin = new Color(0.16f, 0.24f, 0.33f),
      GlowEdge = new Color(0.70f, 0.85f, 0.95f),
      Lip = new Color(0.80f, 0.62f, 0.68f),
      //Eight seams evenly dividing the tapering body — including the tail —
      //so the shark reads as eight segments.
      Seams = new float[] { 0.30f, 0.38f, 0.46f, 0.54f, 0.62f, 0.70f, 0.78f, 0.86f },
      SeamWidth = 0.016f,
    };

    //Serpent: banded green sea snake.
    private static readonly Palette SerpentPalette = new Palette {
      Back = new Color(0.03f, 0.17f, 0.07f),
      Flank = new Color(0.17f, 0.52f, 0.22f),
      Belly = new Color(0.82f, 0.94f, 0.78f),
      Fin = new Color(0.26f, 0.62f, 0.28f),
      GlowEdge = new Color(0.80f, 1f, 0.76f),
      Lip = new Color(0.74f, 0.42f, 0.64f),
    };

    //Isopod: pale cave crustacean with countable body segments.
    private static readonly Palette IsopodPalette = new Palette {
      Back = new Color(0.40f, 0.31f, 0.43f),
      Flank = new Color(0.82f, 0.64f, 0.60f),
      Belly = new Color(0.95f, 0.91f, 0.83f),
      Fin = new Color(0.87f, 0.79f, 0.64f),
      GlowEdge = new Color(0.98f, 0.93f, 0.82f),
      Lip = new Color(0.88f, 0.52f, 0.78f),
      //Eight shell seams, then a run of closer ones on the tail.
      Seams = new float[] { 0.185f, 0.259f, 0.332f, 0.406f, 0.479f, 0.553f, 0.626f, 0.700f, 0.725f, 0.750f, 0.775f, 0.800f },
      SeamWidth = 0.010f,
    };

    //Skin glows, matched to each skin's own hit colours.
    internal static readonly Color SwarmGlow = new Color(0.62f, 0.22f, 0.95f);
    internal static readonly Color HunterGlow = new Color(1f, 0.32f, 0.18f);
    internal static readonly Color SharkGlow = new Color(0.45f, 0.70f, 0.95f);
    internal static readonly Color SerpentGlow = new Color(0.30f, 0.85f, 0.40f);
    internal static readonly Color IsopodGlow = new Color(0.95f, 0.75f, 0.80f);

    private static readonly Color Maw = new Color(0.34f, 0.07f, 0.16f);
    private static readonly Color Throat = new Color(0.09f, 0.02f, 0.05f);
    private static readonly Color Ivory = new Color(0.97f, 0.95f, 0.86f);
    private static readonly Color Amber = new Color(1f, 0.78f, 0.25f);
    private static readonly Color Ink = new Color(0.03f, 0.05f, 0.06f);

    private static Texture2D piranha, hunter, shark, serpent, isopod;

    /// <summary>
    /// Built once on first access; the Unity null check rebuilds the texture if it has been
    /// destroyed.
    /// </summary>
    internal static Texture2D Piranha => piranha
      ? piranha
      : piranha = JujutsuFxTextures.Build("texDagonPiranhaSkin", 192, (u, v) => Shade(u, v, false, PiranhaPalette));

    internal static Texture2D Hunter => hunter
      ? hunter
      : hunter = JujutsuFxTextures.Build("texDagonHunterSkin", 192, (u, v) => Shade(u, v, false, HunterPalette));

    internal static Texture2D Shark => shark
      ? shark
      : shark = JujutsuFxTextures.Build("texDagonSharkSkin", 192, (u, v) => Shade(u, v, true, SharkPalette));

    internal static Texture2D Serpent => serpent
      ? serpent
      : serpent = JujutsuFxTextures.Build("texDagonSerpentSkin", 192, (u, v) => Shade(u, v, true, SerpentPalette));

    internal static Texture2D Isopod => isopod
      ? isopod
      : isopod = JujutsuFxTextures.Build("texDagonIsopodSkin", 192, (u, v) => Shade(u, v, false, IsopodPalette));

    //The five skins differ only in palette, their jaws, teeth and fins all
    //keyed in one shared UV layout — `Shade` paints whichever palette it is
    //given.
    private static Color32 Shade(float u, float v, bool serpentStyle, Palette palette) {
      //Eye and lure share the u > 0.93 column; v > 0.93 is the eye (a bit
      //darker above v 0.965), the strip between v 0.6 and 0.7 on the same
      //column is the lure bulb.
      if (u > 0.93f) {
        if (v > 0.93f) {
          return ToColor32(v > 0.965f ? Ivory * 0.82f : Ivory, 1f);
        }
        if (v > 0.60f && v < 0.70f) {
          return ToColor32(Color.Lerp(Color.white, Amber, 0.35f), 1f);
        }
      }
      // v below BodyV is the body cloth, rescaled so the body sees th running 0 to 1 around its
      // circle; e.g. v 0.22 gives th 0.5, the belly side.
      if (v < BodyV) {
        return Body(u, v / BodyV, serpentStyle, palette);
      }
      if (v < FinV1) {
        // The fin band is remapped to fv 0 to 1 across FinV0..FinV1, so fv 1 is the rim where
        // FinMembrane fades alpha out.
        return FinMembrane(u, (v - FinV0) / (FinV1 - FinV0), palette);
      }
      if (v < JawV1) {
        return Jaw(u, v, palette);
      }
      return MawInterior(u);
    }

    private static Color32 Body(float u, float th, bool serpentStyle, Palette palette) {
      //th maps onto a circle: 0 and 1 are the dorsal (and tail) midline.
      var side = 1f - Mathf.Abs(th - 0.5f) * 2f; //1 at th 0.5, 0 on the dorsal midline
      // Above side 0.62 the colour runs from flank toward belly, saturating at side 0.92; below it,
      // back blends down into flank. Both halves meet at Flank when side is 0.62, so there is no
      // visible step.
      var colour = side > 0.62f
        ? Color.Lerp(palette.Flank, palette.Belly, (Mathf.Clamp(side, 0.62f, 0.92f) - 0.62f) / 0.30f)
        : Color.Lerp(palette.Back, palette.Flank, side / 0.62f);
      //Two low-frequency value layers of mottling.
      var mottle = (Value(u * 8f, th * 8f, 7) * 0.6f + Value(u * 19f, th * 19f, 23) * 0.4f - 0.5f)
        * (serpentStyle ? 0.30f : 0.20f) * Mathf.Clamp01((side - 0.4f) / 0.4f);
      colour *= 1f + mottle;
      //Scale pockets: faint offset scale rows.
      var row = Mathf.Floor(th * 30f);
      var offset = (u * 34f) + (row % 2f) * 0.5f;
      // Distance to the pocket centre in each scale cell; odd rows shift half a cell in u so the
      // rows interlock.
      var nearest = Mathf.Sqrt(Sq(offset - Mathf.Floor(offset) - 0.5f) + Sq(Mathf.Repeat(th * 30f, 1f) - 0.15f));
      // A thin ring at distance 0.42 darkening by at most 4.5 percent, faded in from side 0.3 and
      // out above side 0.85.
      var scalePocket = Mathf.Clamp01(1f - Mathf.Abs(nearest - 0.42f) * 9f) * 0.045f
        * Mathf.Clamp01((side - 0.3f) / 0.3f) * Mathf.Clamp01((0.85f - side) / 0.20f);
      colour *= 1f - scalePocket;
      //Banding: faint, lighter dorsal rings (denser on the serpent style).
      var band = Mathf.Sin(u * Mathf.PI * 2f * (serpentStyle ? 34f : 16f)) * 0.5f + 0.5f;
      // Banding only shows where side is under 0.30, peaking at 16 percent on the midline.
      var bandStrength = Mathf.Clamp01((0.30f - side) / 0.30f) * 0.16f;
      colour = Color.Lerp(colour, palette.Belly, Mathf.Clamp01(band * bandStrength * 1.2f));
      //A thin dark lateral line along the flank, from behind the head to
      //before the tail.
      var lateralLine = (u > 0.16f && u < 0.92f)
        ? Mathf.Exp(-Sq((side - 0.55f) / 0.022f)) * 0.45f
        : 0f;
      colour = Color.Lerp(colour, Ink, lateralLine);
      //A few dark slanted gill slits behind the head.
      var gill = 0f;
      var slits = serpentStyle ? 5 : 2;
      for (var slit = 0; slit < slits; slit++) {
        var start = (serpentStyle ? 0.12f : 0.15f) + slit * (serpentStyle ? 0.03f : 0.03f);
        // The slit leans with side, so each gill slit is slanted rather than a straight ring
        // around the body.
        var line = Mathf.Abs(u - start - (side - 0.55f) * 0.06f);
        gill = Mathf.Max(gill, Mathf.Clamp01(1f - line * 110f)
          * Mathf.Exp(-Sq((side - 0.55f) / (serpentStyle ? 0.17f : 0.17f))));
      }
      colour = Color.Lerp(colour, Ink, gill * 0.75f);
      //Banded seams (shark, isopod): dark rings between body segments.
      if (palette.Seams != null) {
        var seam = 0f;
        for (var i = 0; i < palette.Seams.Length; i++) {
          seam = Mathf.Max(seam, Mathf.Exp(-Sq((u - palette.Seams[i]) / palette.SeamWidth)));
        }
        // Seam darkening fades toward the dorsal midline, reaching full weight at side 0.46.
        colour = Color.Lerp(colour, Ink, seam * 0.55f * Mathf.Clamp01((side - 0.18f) / 0.28f));
      }
      //The two eyes, low on the head — drawn last, so nothing paints over them.
      var eyeU = serpentStyle ? 0.045f : 0.060f;
      var eyeRadius = serpentStyle ? 0.022f : 0.050f;
      var squash = serpentStyle ? 0.9f : 1.4f;
      // Each ring overwrites the last in this order (dark rim, amber iris, dark pupil, white
      // glint), so the checks must stay largest to smallest.
      for (var eye = 0; eye < 2; eye++) {
        var eyeTh = eye == 0 ? 0.31f : 0.69f;
        var d = Mathf.Sqrt(Sq(u - eyeU) + Sq((th - eyeTh) * squash));
        if (d < eyeRadius * 1.25f) colour = Ink;
        if (d < eyeRadius) colour = Amber;
        if (d < eyeRadius * 0.46f) colour = Ink;
        // The glint sits slightly forward and off-centre of the pupil, giving a fixed catch-light.
        if (Mathf.Sqrt(Sq(u - eyeU + eyeRadius * 0.24f) + Sq((th - eyeTh) * squash + eyeRadius * 0.28f)) < eyeRadius * 0.16f) {
          colour = Color.white;
        }
      }
      return ToColor32(colour, 1f);
    }

    //Fin membranes: translucent panels — spines lighter toward the rim, a
    //faint banding, alpha tapering off at the very edge, and the rim itself
    //picked out in the glow edge colour.
    private static Color32 FinMembrane(float u, float fv, Palette palette) {
      var rayBand = Mathf.Sin(u * Mathf.PI * 2f * 22f) * 0.5f + 0.5f;
      var colour = Color.Lerp(
        palette.Fin * (0.7f + 0.4f * fv) * (1f - 0.38f * rayBand * Mathf.Clamp01(fv * 1.4f)),
        palette.GlowEdge, Mathf.Clamp01((fv - 0.8f) / 0.2f));
      // Alpha stays at 0.92 up to fv 0.9 and reaches zero at fv 1.04, so the very rim is partly
      // transparent.
      var alpha = Mathf.Clamp01((1.04f - fv) / 0.14f) * 0.92f;
      return ToColor32(colour, alpha);
    }

    //The lower jaw seen from outside: hull blending into a lip, with a dark
    //gum line at u 0.55 and pale teeth beyond u 0.94.
    private static Color32 Jaw(float u, float v, Palette palette) {
      var hull = v < JawMid
        ? palette.Back * 0.90f + palette.Flank * 0.35f
        : palette.Belly * 0.75f + palette.Flank * 0.35f;
      // Summing scaled colours also sums their alpha; resetting it keeps the lerp to Lip from
      // carrying a stray alpha.
      hull.a = 1f;
      var lipT = Mathf.Clamp01((u - 0.55f) / 0.30f);
      var colour = Color.Lerp(hull, palette.Lip, lipT);
      // Each override is a mix, not a replacement, so some hull or lip colour still shows through.
      if (Mathf.Abs(u - 0.55f) < 0.022f) colour = Ink * 0.6f + colour * 0.2f; //gum line
      if (u > 0.94f) colour = Ivory * 0.8f + colour * 0.2f; //teeth
      var strip = Mathf.Sin(v * Mathf.PI * 2f * 60f) * 0.5f + 0.5f;
      colour *= 1f - 0.14f * strip * lipT; //faint ridges
      return ToColor32(colour, 1f);
    }

    //The maw's inner wall: warm flesh deepening toward the throat, with a
    //faint vessel tracery.
    private static Color32 MawInterior(float u) {
      var colour = Color.Lerp(Throat, Maw, u);
      var vessel = (Mathf.Sin(u * Mathf.PI * 2f * 12f) * 0.5f + 0.5f) * Mathf.Clamp01(u * 1.5f);
      return ToColor32(colour * (1f + 0.3f * vessel), 1f);
    }

    private static float Sq(float x) {
      return x * x;
    }

    private static Color32 ToColor32(Color colour, float alpha) {
      // Channels are clamped before scaling, because the multiplicative shading above can push
      // them past 1 or below 0.
      return new Color32(
        (byte)Mathf.RoundToInt(Mathf.Clamp01(colour.r) * 255f),
        (byte)Mathf.RoundToInt(Mathf.Clamp01(colour.g) * 255f),
        (byte)Mathf.RoundToInt(Mathf.Clamp01(colour.b) * 255f),
        (byte)Mathf.RoundToInt(Mathf.Clamp01(alpha) * 255f));
    }

    private static float Value(float x, float y, int seed) {
      // Value noise: hashes the four surrounding lattice corners and blends them with a smoothstep
      // so cell edges do not show.
      var xi = Mathf.FloorToInt(x);
      var yi = Mathf.FloorToInt(y);
      var tx = Smooth(x - xi);
      var ty = Smooth(y - yi);
      var a = Hash(xi, yi, seed);
      var b = Hash(xi + 1, yi, seed);
      var c = Hash(xi, yi + 1, seed);
      var d = Hash(xi + 1, yi + 1, seed);
      return Mathf.Lerp(Mathf.Lerp(a, b, tx), Mathf.Lerp(c, d, tx), ty);
    }

    private static float Smooth(float t) {
      return t * t * (3f - 2f * t);
    }

    private static float Hash(int x, int y, int seed) {
      // Integer overflow wraps in an unchecked context, which scatters the bits; the result is
      // deterministic per cell and seed.
      var n = x * 374761393 + y * 668265263 + seed * 1442695040;
      n = (n ^ (n >> 13)) * 1274126177;
      // Keeps the low 24 bits and divides by 2^24 - 1, giving a value in 0..1 inclusive.
      return ((n ^ (n >> 16)) & 0xFFFFFF) / 16777215f;
    }
  }
}
