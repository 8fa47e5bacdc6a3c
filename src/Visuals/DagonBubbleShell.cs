/*
 * Draws a shell around any body that gains the Bubble buff, and leaves the buff itself untouched.
 * DagonBubbleFx hooks the first-stack event, and when that buff arrives it calls
 * DagonBubbleSkin.Cast. Cast adds or re-enables a per-body component. That component lays a
 * temporary overlay on the character model and builds two sphere walls that follow the body. The
 * overlay uses a material cloned from the brittle overlay, with a procedural tiling sheet and a
 * colour ramp. The shell fades in over FormSeconds while the buff is held. When the buff goes, the
 * shell bursts, fades over ReleaseSeconds and goes back to sleep. After the first drawing
 * exception, a shared static flag stops every later cast.
 */
using System;
using GojoSatoruMod.Components;
using GojoSatoruMod.Content;
using GojoSatoruMod.Dagon.Content;
using GojoSatoruMod.Visuals;
using RoR2;
using UnityEngine;

namespace GojoSatoruMod.Dagon.Visuals
{
    internal static class DagonBubbleFx
    {
        static readonly Color Tint = new Color(1f, 1f, 1f, 1f);
        /// <summary>
        /// Fade-in length; Begin also uses it to turn the current alpha back into elapsed age.
        /// </summary>
        internal const float FormSeconds = 0.30f;
        internal const float ReleaseSeconds = 0.12f;

        const int Sheet = 128;
        const float Tiling = 2.5f;

        static Texture2D texture;
        static Texture2D ramp;
        static Material material;
        /// <summary>
        /// Set on the first read even when the build fails, so a missing brittle material is logged
        /// once and Material stays null after that, which makes every Attach fail.
        /// </summary>
        static bool materialResolved;
        static bool hooked;

        /// <summary>
        /// Built lazily; through Unity's object truth test, a destroyed texture reads as false and
        /// is built again.
        /// </summary>
        static Texture2D Texture => texture
            ? texture
            : texture = Build();

        static Texture2D Ramp => ramp
            ? ramp
            : ramp = BuildRamp();

        internal static Material Material
        {
            get
            {
                if (materialResolved) return material;
                materialResolved = true;
                Material source = CharacterModel.brittleMaterial;
                if (!source)
                {
                    Plugin.Log?.LogWarning(
                        "bubble: material missing brittleOverlay=unloaded" +
                        " armour=ok visual=off");
                    return null;
                }
                material = new Material(source)
                {
                    name = "matDagonBubble",
                    hideFlags = HideFlags.HideAndDontSave
                };
                material.SetColor("_TintColor", Tint);
                material.SetTexture("_MainTex", Texture);
                material.SetTextureScale("_MainTex",
                    Vector2.one * Tiling);
                material.SetTexture("_RemapTex", Ramp);
                Plugin.Log?.LogInfo(
                    "bubble: material built shader=" +
                    material.shader?.name + " " +
                    "sheet=" + Texture?.name + " " +
                    "tiling=" + Tiling.ToString("0.0") + " " +
                    "ramp=" + Ramp?.name);
                return material;
            }
        }

        internal static void Initialize()
        {
            // Guards against subscribing the hook twice if Initialize is called again.
            if (hooked) return;
            hooked = true;
            On.RoR2.CharacterBody.OnBuffFirstStackGained +=
                Wrap;
        }

        static void Wrap(
            On.RoR2.CharacterBody.orig_OnBuffFirstStackGained
                original,
            CharacterBody self,
            BuffDef buffDef)
        {
            // The original handler runs first, and drawing errors are caught here, so the buff is
            // applied whether or not the visual works.
            original(self, buffDef);
            if (!DagonBuffs.Bubble ||
                buffDef != DagonBuffs.Bubble ||
                !self) return;
            try
            {
                DagonBubbleSkin.Cast(self);
            }
            catch (Exception exception)
            {
                Plugin.Log?.LogWarning(
                    "bubble: draw failed body=" +
                    self.name + " armour=ok ex=" + exception);
            }
        }

        /// <summary>
        /// Every sine has whole-number multiples of u and v, so the sheet repeats seamlessly under
        /// Repeat wrapping. At pixel (0,0) all the sines are 0, so warp is 0.5 and a = (0.35 +
        /// 0.325) × 255 ≈ 172. Clamping keeps a between 89 and 255.
        /// </summary>
        static Texture2D Build()
        {
            var built = new Texture2D(Sheet, Sheet,
                TextureFormat.RGBA32, false)
            {
                name = "texDagonBubble",
                wrapMode = TextureWrapMode.Repeat
            };
            var pixels = new Color32[Sheet * Sheet];
            for (int y = 0; y < Sheet; y++)
            {
                for (int x = 0; x < Sheet; x++)
                {
                    float u = x / (float)Sheet;
                    float v = y / (float)Sheet;
                    float warp =
                        0.5f +
                        0.28f * Mathf.Sin(
                            (u * 3f + v) * Mathf.PI * 2f) *
                        Mathf.Sin(
                            (v * 2f - u) * Mathf.PI * 2f) +
                        0.22f * Mathf.Sin(
                            (u + v * 4f) * Mathf.PI * 2f);
                    warp = Mathf.Clamp01(warp);
                    byte a = (byte)((0.35f + 0.65f * warp) *
                                    255f);
                    pixels[y * Sheet + x] =
                        new Color32(a, a, a, a);
                }
            }
            built.SetPixels32(pixels);
            built.Apply();
            return built;
        }

        /// <summary>
        /// Dividing by 63 puts the last texel exactly on high. Squaring t holds the ramp near low
        /// for longer; at x = 31, t ≈ 0.49 and the blend is ≈ 0.24.
        /// </summary>
        static Texture2D BuildRamp()
        {
            var built = new Texture2D(64, 1, TextureFormat.RGBA32,
                false)
            {
                name = "rampDagonBubble",
                wrapMode = TextureWrapMode.Clamp
            };
            Color low = new Color(0.05f, 0.28f, 0.3f, 0.4f);
            Color high = new Color(0.75f, 1f, 0.97f, 1f);
            for (int x = 0; x < 64; x++)
            {
                float t = x / 63f;
                built.SetPixel(x, 0,
                    Color.Lerp(low, high, t * t));
            }
            built.Apply();
            return built;
        }
    }

    /// <summary>
    /// One component per body, reused across casts. Sleep disables it rather than destroying it,
    /// and Cast enables it again.
    /// </summary>
    internal sealed class DagonBubbleSkin : MonoBehaviour
    {
        static readonly int ExternalAlpha =
            Shader.PropertyToID("_ExternalAlpha");
        /// <summary>
        /// How long Attach keeps retrying each frame before a shell-less bubble gives up.
        /// </summary>
        const float PatienceSeconds = 0.5f;
        /// <summary>
        /// Scale factors and base alphas for the outer (index 0) and inner wall; the two arrays are
        /// indexed together.
        /// </summary>
        static readonly float[] ShellSpans = { 1f, 0.9f };
        static readonly float[] ShellAlphas = { 0.2f, 0.13f };
        /// <summary>
        /// Shared by every body: after one drawing exception, Cast refuses all later casts.
        /// </summary>
        static bool failureLogged;
        static bool shellReported;
        /// <summary>
        /// -1 means not releasing; Draw starts the burst and fade when it sees a negative value.
        /// </summary>
        float releasing = -1f;

        CharacterBody body;
        TemporaryOverlayInstance overlay;
        Transform shellRoot;
        Material[] shellMaterials;
        Color[] shellColours;
        bool shellsTried;
        float age;
        float waited;
        float alpha;

        /// <summary>
        /// Reuses an existing component, so recasting on a body that is already fading simply
        /// restarts it.
        /// </summary>
        internal static void Cast(CharacterBody wearer)
        {
            if (!wearer || failureLogged) return;
            DagonBubbleSkin skin =
                wearer.GetComponent<DagonBubbleSkin>();
            if (!skin)
                skin = wearer.gameObject
                    .AddComponent<DagonBubbleSkin>();
            skin.enabled = true;
            skin.Begin();
        }

        void Awake()
        {
            body = GetComponent<CharacterBody>();
        }

        /// <summary>
        /// Age resumes from the current alpha rather than from zero; for example, alpha 0.5 gives
        /// an age of 0.15 s.
        /// </summary>
        void Begin()
        {
            age = alpha * DagonBubbleFx.FormSeconds;
            waited = 0f;
            releasing = -1f;
        }

        /// <summary>
        /// Any exception switches the effect off for everyone and puts this body's bubble to sleep.
        /// </summary>
        void Update()
        {
            try
            {
                Draw();
            }
            catch (Exception exception)
            {
                failureLogged = true;
                Plugin.Log?.LogWarning(
                    "bubble: drawing failed state=off " +
                    "armour=ok ex=" + exception);
                Sleep();
            }
        }

        /// <summary>
        /// Waiting time counts only while attaching fails. Shells are tried once per wake. With
        /// neither an overlay nor shells, Draw waits out the patience and then sleeps. The shell
        /// root is a separate world object, so it is moved to the body every frame: it turns at 14°
        /// per second and pulses ±2% in scale. For example, 0.06 s into the release, t is 0.5.
        /// </summary>
        void Draw()
        {
            bool attached = overlay != null;
            if (!attached && waited <= PatienceSeconds)
            {
                attached = Attach();
                if (!attached)
                    waited += Time.deltaTime;
            }
            if (!shellsTried) BuildShells();
            if (!attached && !shellRoot)
            {
                if (waited > PatienceSeconds) Sleep();
                return;
            }
            if (shellRoot && body)
            {
                shellRoot.position = body.corePosition;
                shellRoot.Rotate(0f, 14f * Time.deltaTime, 0f);
                shellRoot.localScale =
                    Vector3.one *
                    (1f + Mathf.Sin(Time.time * 2.4f) * 0.02f);
            }

            bool holding = body && DagonBuffs.Bubble &&
                           body.HasBuff(DagonBuffs.Bubble);
            if (holding)
            {
                releasing = -1f;
                age += Time.deltaTime;
                SetAlpha(JujutsuEase.OutCubic(
                    Mathf.Clamp01(age /
                        DagonBubbleFx.FormSeconds)));
                return;
            }

            if (releasing < 0f)
            {
                releasing = 0f;
                Burst();
            }
            releasing += Time.deltaTime;
            float t = Mathf.Clamp01(releasing /
                DagonBubbleFx.ReleaseSeconds);
            SetAlpha(1f - JujutsuEase.InQuad(t));
            if (t >= 1f) Sleep();
        }

        /// <summary>
        /// Resets the state so the next Cast starts from alpha 0; disabling the component stops
        /// Update.
        /// </summary>
        void Sleep()
        {
            Detach();
            DestroyShells();
            waited = 0f;
            releasing = -1f;
            age = 0f;
            alpha = 0f;
            enabled = false;
        }

        /// <summary>
        /// Radius is max(1.15, bestFitRadius × 0.72): a bestFitRadius of 2 gives 1.44, so the walls
        /// scale to 2.88 and 2.592. A wall whose skin fails is skipped. If none are built, the root
        /// is destroyed, and shellsTried stays true until DestroyShells resets it.
        /// </summary>
        void BuildShells()
        {
            shellsTried = true;
            if (!body) return;
            float wall =
                Mathf.Max(1.15f, body.bestFitRadius * 0.72f);
            Transform root =
                new GameObject("DagonBubbleSphere").transform;
            root.position = body.corePosition;
            shellMaterials = new Material[ShellSpans.Length];
            shellColours = new Color[ShellSpans.Length];

            int walls = 0;
            for (int i = 0; i < ShellSpans.Length; i++)
            {
                Color wallColour =
                    DagonLanguage.Colour;
                wallColour.a = ShellAlphas[i];
                var skin =
                    GojoEffectVisual.BuildSkin(
                        "matDagonBubbleWall" + i,
                        wallColour,
                        i == 0
                            ? JujutsuFxLayer.Veil
                            : JujutsuFxLayer.Body,
                        JujutsuFxTextures.Grain);
                if (skin == null || !skin.Material) continue;
                GameObject wallObject =
                    JujutsuPrimitives.Sphere(
                        "DagonBubbleWall_" + i,
                        root.position,
                        false);
                wallObject.transform.SetParent(root, false);
                wallObject.transform.localPosition =
                    Vector3.zero;
                wallObject.transform.localScale =
                    Vector3.one *
                    (wall * 2f * ShellSpans[i]);
                Renderer renderer =
                    wallObject.GetComponent<Renderer>();
                JujutsuFxMaterials.PrepareRenderer(renderer);
                renderer.sharedMaterial = skin.Material;
                JujutsuFxMaterials.Claim(
                    wallObject,
                    skin.Material);
                shellMaterials[i] = skin.Material;
                shellColours[i] = wallColour;
                walls++;
            }

            if (walls == 0)
            {
                Destroy(root.gameObject);
                shellMaterials = null;
                shellColours = null;
                return;
            }

            shellRoot = root;
            // Applies the current fade at once, so walls built partway through a cast do not flash
            // at full strength.
            SetAlpha(alpha);
            if (!shellReported)
            {
                shellReported = true;
                Plugin.Log?.LogInfo(
                    "bubble: sphere built " +
                    "walls=" + walls + " " +
                    "radius=" + wall.ToString("0.00") + " " +
                    "body=" + body.name);
            }
        }

        /// <summary>
        /// Clears shellsTried so that the next wake builds the walls again.
        /// </summary>
        void DestroyShells()
        {
            if (shellRoot)
                Destroy(shellRoot.gameObject);
            shellRoot = null;
            shellMaterials = null;
            shellColours = null;
            shellsTried = false;
        }

        /// <summary>
        /// Each missing piece returns false, so Draw can retry on the next frame. The overlay has
        /// no duration and no shader-alpha animation, so SetAlpha alone drives it through
        /// _ExternalAlpha, starting from 0.
        /// </summary>
        bool Attach()
        {
            if (!body || !body.modelLocator) return false;
            Transform model = body.modelLocator.modelTransform;
            if (!model) return false;
            CharacterModel characterModel =
                model.GetComponent<CharacterModel>();
            if (!characterModel) return false;
            Material mat = DagonBubbleFx.Material;
            if (!mat) return false;

            overlay =
                TemporaryOverlayManager.AddOverlay(
                    model.gameObject);
            overlay.originalMaterial = mat;
            overlay.animateShaderAlpha = false;
            overlay.duration = 0f;
            overlay.destroyComponentOnEnd = true;
            overlay.destroyObjectOnEnd = false;
            overlay.AddToCharacterModel(characterModel);
            // Matched by Forget on the same material instance in Detach.
            NoItemDisplaysController.Keep(
                overlay.materialInstance);
            SetAlpha(0f);
            return true;
        }

        void Burst()
        {
            if (!body) return;
            // Floored at 0.6 so that small bodies still get a visible burst; the strike reaches
            // 0.6 further.
            float radius = Mathf.Max(0.6f, body.radius);
            JujutsuMotes.Burst(body.corePosition,
                Vector3.up, DagonLanguage.Colour, radius,
                JujutsuMoteKind.Printed, 10);
            JujutsuImpact.Strike(body.corePosition,
                Vector3.up, DagonLanguage.Colour,
                radius + 0.6f, 0.3f, false, true);
        }

        /// <summary>
        /// Each wall's own alpha is scaled by the fade; for example, the outer wall at alpha 0.5
        /// gets 0.2 × 0.5 = 0.1.
        /// </summary>
        void SetAlpha(float value)
        {
            alpha = Mathf.Clamp01(value);
            Material mat = overlay?.materialInstance;
            if (mat) mat.SetFloat(ExternalAlpha, alpha);
            if (shellMaterials == null) return;
            for (int i = 0; i < shellMaterials.Length; i++)
            {
                if (!shellMaterials[i]) continue;
                Color colour = shellColours[i];
                colour.a *= alpha;
                JujutsuFxMaterials.SetTint(
                    shellMaterials[i], colour, 1f);
            }
        }

        /// <summary>
        /// The shell root is not a child of the body, so it has to be destroyed here as well.
        /// </summary>
        void OnDestroy()
        {
            Detach();
            DestroyShells();
        }

        void Detach()
        {
            if (overlay == null) return;
            NoItemDisplaysController.Forget(
                overlay.materialInstance);
            overlay.Destroy();
            overlay = null;
        }
    }
}
