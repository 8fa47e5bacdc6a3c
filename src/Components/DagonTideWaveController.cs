/*
 * Drives an expanding ring-shaped wave of 32 points on its own GameObject, created by Launch. Each
 * physics tick, a shared travelled distance advances every still-rolling point outward.
 * Alternating ground probes let each point follow terrain height, and a point stops for good when
 * a linecast hits world geometry. Runs of neighbouring rolling points fire launching capsule
 * damage. Hit health components get DagonSoaked once each, and two mesh strips, a face and a lip,
 * are rebuilt from the point state. Once the range is reached or no point is rolling, Splash plays
 * closing effects and destroys the object, and OnDestroy releases the meshes and strip hosts.
 */
using System;
using System.Collections.Generic;
using GojoSatoruMod.States;
using GojoSatoruMod.Visuals;
using RoR2;
using UnityEngine;

namespace GojoSatoruMod.Dagon.Components
{
    internal sealed class DagonTideWaveController : MonoBehaviour
    {
        private const float Speed = 44f;
        internal const float Range = 38f;
        internal const float StartRadius = 2f;

        private const int RingPoints = 32;
        private const float Wander = 0.6f;
        private const float CrestHeight = 5f;
        private const float GrowLength = 5f;
        private const float SweepRadius = 3.2f;
        private const float SweepLift = 2.4f;
        private const float LaunchUpSpeed = 17f;
        private const float LaunchCarrySpeed = 8f;
        private const float ProcCoefficient = 1f;
        private const float ClimbRate = 50f;
        private const float GroundProbe = 4f;
        private const float WallProbeLift = 1.6f;
        private const float FadeRate = 4f;
        private const float FoamInterval = 0.08f;
        private const float BreakInterval = 0.15f;
        private static readonly Color Deep = new Color(
            Dagon.Content.DagonLanguage.Colour.r * 0.3f,
            Dagon.Content.DagonLanguage.Colour.g * 0.5f,
            Dagon.Content.DagonLanguage.Colour.b * 0.55f, 0.5f);
        private static readonly Color Bright = new Color(0.55f, 0.95f, 0.92f, 0.9f);
        private static readonly Color LipEdge = new Color(0.7f, 0.95f, 0.93f, 0.35f);
        private static readonly Color LipSpine = new Color(0.92f, 1f, 0.98f, 1f);

        /// <summary>
        /// Filled by every capsule segment across all ticks. soaked records which victims already
        /// received DagonSoaked.
        /// </summary>
        private readonly HashSet<HealthComponent> victims = new HashSet<HealthComponent>();
        private readonly HashSet<HealthComponent> soaked = new HashSet<HealthComponent>();
        /// <summary>
        /// Parallel per-point arrays indexed 0 to 31.
        /// </summary>
        private readonly Vector3[] outward = new Vector3[RingPoints];
        private readonly float[] angle = new float[RingPoints];
        private readonly float[] baseY = new float[RingPoints];
        private readonly float[] reach = new float[RingPoints];
        private readonly float[] fade = new float[RingPoints];
        private readonly float[] wander = new float[RingPoints];
        private readonly bool[] rolling = new bool[RingPoints];

        private GameObject attacker;
        private TeamIndex team;
        private Vector3 centre;
        private float damage;
        private bool crit;
        private float travelled;
        private float grown;
        private float foamTimer;
        private float breakTimer;
        private int rollingCount;
        /// <summary>
        /// Incremented each tick so the ground probes alternate between odd and even points.
        /// </summary>
        private int probePhase;
        private bool finished;

        private GameObject faceHost;
        private Mesh faceMesh;
        private GameObject lipHost;
        private Mesh lipMesh;
        /// <summary>
        /// Cached in Awake so Roll does not allocate new delegates every tick.
        /// </summary>
        private Func<float, float, Vector3> facePoint;
        private Func<float, float, Color> faceShade;
        private Func<float, float, Vector3> lipPoint;
        private Func<float, float, Color> lipShade;

        internal static void Launch(
            GameObject attacker,
            TeamIndex team,
            Vector3 origin,
            float damage,
            bool crit)
        {
            GameObject host = new GameObject("DagonTideWave");
            host.transform.position = origin;
            // Awake runs inside AddComponent, so the delegates exist before the fields below are
            // filled.
            DagonTideWaveController controller = host.AddComponent<DagonTideWaveController>();
            controller.attacker = attacker;
            controller.team = team;
            controller.centre = origin;
            controller.damage = damage;
            controller.crit = crit;
            Vector3 lift = Vector3.up * WallProbeLift;
            for (int i = 0; i < RingPoints; i++)
            {
                // Points are evenly spaced. For example, i = 8 gives π/2, so outward is (0, 0, 1).
                float theta = i / (float)RingPoints * Mathf.PI * 2f;
                controller.angle[i] = theta;
                controller.outward[i] = new Vector3(Mathf.Cos(theta), 0f, Mathf.Sin(theta));
                controller.baseY[i] = origin.y;
                controller.reach[i] = StartRadius;
                controller.fade[i] = 1f;
                controller.rolling[i] = true;
                // Perlin noise, roughly in 0 to 1, is shifted to an offset of about ±0.6 added to
                // each point's reach, so the front is not a perfect circle.
                controller.wander[i] = (Mathf.PerlinNoise(i * 0.63f, 0.17f) - 0.5f) * 2f * Wander;
                Vector3 start = origin + controller.outward[i] * StartRadius;
                // A point whose first 2 m is already blocked, checked 1.6 m up, starts stopped.
                // Its reach is pulled 0.3 short of the hit, with a minimum of 0.4.
                if (Physics.Linecast(origin + lift, start + lift, out RaycastHit blocked,
                                     LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                {
                    controller.rolling[i] = false;
                    controller.reach[i] = Mathf.Max(0.4f, controller.Flat(blocked.point) - 0.3f);
                }
            }
            // Either strip can come back null with a null mesh. Roll and OnDestroy check for that,
            // and damage still runs without visuals.
            controller.faceHost = BuildStrip("DagonTideWaveFace", JujutsuFxLayer.GojoWorld,
                                             out controller.faceMesh);
            controller.lipHost = BuildStrip("DagonTideWaveLip", JujutsuFxLayer.DomainFront,
                                            out controller.lipMesh);
        }

        private void Awake()
        {
            facePoint = FacePoint;
            faceShade = FaceShade;
            lipPoint = LipPoint;
            lipShade = LipShade;
        }

        private static GameObject BuildStrip(string name, JujutsuFxLayer layer, out Mesh mesh)
        {
            mesh = null;
            GojoEffectVisual.Skin skin = GojoEffectVisual.BuildSkin(
                "mat" + name, Dagon.Content.DagonLanguage.Colour, layer,
                JujutsuFxTextures.Streak, GojoFxLook.Ura);
            if (skin == null || !skin.Material)
                return null;
            GameObject host = JujutsuFxMesh.Object(name, out mesh, out MeshRenderer renderer);
            renderer.sharedMaterial = skin.Material;
            JujutsuFxMaterials.Claim(host, skin.Material);
            return host;
        }

        private void FixedUpdate()
        {
            if (finished)
                return;
            float dt = Time.fixedDeltaTime;
            // With the usual 0.02 s fixed step, this advances 0.88 per tick, so 38 is reached on
            // the 44th tick.
            travelled = Mathf.Min(travelled + Speed * dt, Range);
            // Goes from 0 to 1 over the first 5 units travelled, scaling crest height and lip
            // width.
            grown = Mathf.Clamp01(travelled / GrowLength);
            breakTimer -= dt;
            probePhase++;
            Vector3 lift = Vector3.up * WallProbeLift;
            rollingCount = 0;
            for (int i = 0; i < RingPoints; i++)
            {
                if (!rolling[i])
                {
                    fade[i] = Mathf.Max(0f, fade[i] - FadeRate * dt);
                    continue;
                }
                Vector3 frontier = Point(i);
                float target = StartRadius + travelled + wander[i];
                Vector3 goal = centre + outward[i] * target;
                goal.y = baseY[i];
                // The parity test probes half the points each tick. The ray starts 4 above the
                // goal and reaches 12 down, so it finds steps up to 4 higher and drops up to 8
                // lower. baseY then moves toward the hit at 100 units per second.
                if ((i ^ probePhase) % 2 == 0 && Physics.Raycast(
                        goal + Vector3.up * GroundProbe, Vector3.down, out RaycastHit ground,
                        GroundProbe * 3f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                {
                    baseY[i] = Mathf.MoveTowards(baseY[i], ground.point.y, ClimbRate * dt * 2f);
                    goal.y = baseY[i];
                }
                // Both ends are lifted 1.6 so small ground bumps below that height do not stop a
                // point.
                if (Physics.Linecast(frontier + lift, goal + lift, out RaycastHit wall,
                                     LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                {
                    rolling[i] = false;
                    // Reach is pulled 0.3 short of the wall but never below StartRadius.
                    reach[i] = Mathf.Max(StartRadius, Flat(wall.point) - 0.3f);
                    Break(wall.point);
                }
                else
                {
                    reach[i] = target;
                    rollingCount++;
                }
            }
            Sweep();
            Roll();
            Foam(dt);
            // finished blocks any further ticks before the destroy takes effect.
            if (travelled >= Range || rollingCount == 0)
                Splash();
        }

        private void Sweep()
        {
            // The ring is split into fewer, longer segments while it is small. Below 11 units
            // travelled, a stride of 4 gives 8 segments. Below 24 it gives 16, and after that
            // every point pairs with its neighbour.
            int stride = travelled < GrowLength * 2.2f ? 4
                         : travelled < GrowLength * 4.8f ? 2 : 1;
            Vector3 lift = Vector3.up * SweepLift;
            for (int i = 0; i < RingPoints; i += stride)
            {
                // A segment fires only if every point from i to i + stride, inclusive, is still
                // rolling.
                if (!Unbroken(i, stride))
                    continue;
                int next = (i + stride) % RingPoints;
                Vector3 facing = (outward[i] + outward[next]).normalized;
                JujutsuDamageUtility.FireLaunchingCapsuleSegment(
                    attacker, team,
                    Point(i) + lift, Point(next) + lift, SweepRadius, damage,
                    Vector3.up * LaunchUpSpeed + facing * LaunchCarrySpeed, crit,
                    ProcCoefficient, DamageTypeCombo.GenericSecondary, victims,
                    Dagon.Content.DagonLanguage.Colour);
            }
            foreach (HealthComponent victim in victims)
                if (victim && soaked.Add(victim))
                    DagonSoaked.Apply(victim.body, DagonSoaked.TideSeconds);
        }

        /// <summary>
        /// Indices wrap, so the last segment joins back to point 0.
        /// </summary>
        private bool Unbroken(int from, int stride)
        {
            for (int i = 0; i <= stride; i++)
                if (!rolling[(from + i) % RingPoints])
                    return false;
            return true;
        }

        private Vector3 Point(int i)
        {
            return new Vector3(centre.x + outward[i].x * reach[i], baseY[i],
                               centre.z + outward[i].z * reach[i]);
        }

        private float Flat(Vector3 at)
        {
            float dx = at.x - centre.x;
            float dz = at.z - centre.z;
            return Mathf.Sqrt(dx * dx + dz * dz);
        }

        private float HeightAt(int i)
        {
            // The shape term runs from 0.68 to 1.0 and makes three travelling lobes around the
            // ring. A stopped point's height falls with its fade.
            float shape = 0.84f + 0.16f * Mathf.Sin(3f * angle[i] - Time.time * 9f);
            return CrestHeight * grown * shape * fade[i];
        }

        private float LipWidth(int i)
        {
            return 1.3f * grown * fade[i];
        }

        private void Roll()
        {
            if (faceMesh)
                JujutsuFxMesh.Sheet(faceMesh, 2, RingPoints, 1f, facePoint, faceShade);
            if (lipMesh)
                JujutsuFxMesh.Sheet(lipMesh, 2, RingPoints, 1f, lipPoint, lipShade);
        }

        private Vector3 FacePoint(float theta, float rise)
        {
            int i = IndexAt(theta);
            return Point(i) + Vector3.up * (HeightAt(i) * rise);
        }

        private Color FaceShade(float theta, float rise)
        {
            // The colour is brightest at mid height (rise 0.5) and deepest at the base and the
            // top.
            Color rim = Color.Lerp(Deep, Bright, 1f - Mathf.Abs(rise * 2f - 1f));
            rim.a *= Alpha(IndexAt(theta));
            return rim;
        }

        private float Alpha(int i)
        {
            int before = (i + RingPoints - 1) % RingPoints;
            int after = (i + 1) % RingPoints;
            // A point whose reach differs from either neighbour's by more than 6.4 is drawn
            // invisible. For example, a stopped point at 10 beside a rolling point at 20 gets
            // alpha 0.
            if (Mathf.Abs(reach[i] - reach[before]) > GrowLength * 1.28f
                || Mathf.Abs(reach[i] - reach[after]) > GrowLength * 1.28f)
                return 0f;
            return fade[i];
        }

        private Vector3 LipPoint(float theta, float across)
        {
            int i = IndexAt(theta);
            float pulse = 0.8f + 0.25f * Mathf.Sin(Time.time * 11f - 2f * angle[i]);
            // The crest is pushed outward by a pulse between 0.55 and 1.05, scaled by grown.
            Vector3 crest = Point(i) + Vector3.up * HeightAt(i) + outward[i] * (pulse * grown);
            Vector3 side = (outward[i] + Vector3.up * 0.45f).normalized;
            // across values from 0 to 1 span the lip width, centred on the crest, along a
            // direction tilted outward and upward.
            return crest + side * ((across - 0.5f) * LipWidth(i));
        }

        private Color LipShade(float theta, float across)
        {
            Color shade = Color.Lerp(LipEdge, LipSpine, 1f - Mathf.Abs(across * 2f - 1f));
            shade.a *= Alpha(IndexAt(theta));
            return shade;
        }

        private static int IndexAt(float theta)
        {
            // Rounds to the nearest index, and the double modulo wraps negative angles. For
            // example, θ = -0.1 rounds -0.509 to -1 and becomes 31, while θ = 2π gives 32, which
            // becomes 0.
            return (Mathf.RoundToInt(theta / (Mathf.PI * 2f) * RingPoints) % RingPoints
                    + RingPoints) % RingPoints;
        }

        private void Foam(float dt)
        {
            foamTimer -= dt;
            if (foamTimer > 0f)
                return;
            foamTimer = FoamInterval;
            // Every 0.08 s this starts at a random point and scans forward at most once around the
            // ring for a rolling point. If none is found, no foam is spawned.
            int start = UnityEngine.Random.Range(0, RingPoints);
            for (int n = 0; n < RingPoints && !rolling[start]; n++,
                 start = (start + 1) % RingPoints)
                ;
            if (!rolling[start])
                return;
            JujutsuMotes.Burst(Point(start) + Vector3.up * 0.3f,
                               (outward[start] + Vector3.up * 0.8f).normalized,
                               Dagon.Content.DagonLanguage.Colour, 1.4f,
                               JujutsuMoteKind.Branch, 4);
        }

        private void Break(Vector3 at)
        {
            // One shared timer limits wall-break effects to one every 0.15 s across all points.
            if (breakTimer > 0f)
                return;
            breakTimer = BreakInterval;
            JujutsuImpact.Strike(at + Vector3.up, Vector3.up,
                                 Dagon.Content.DagonLanguage.Colour, 2f, 0.45f, true, true);
            JujutsuMotes.Burst(at, Vector3.up, Dagon.Content.DagonLanguage.Colour,
                               1.6f, JujutsuMoteKind.Branch, 5);
        }

        private void Splash()
        {
            finished = true;
            // Integer division gives a stride of 5, so bursts land at points 0, 5, 10, 15, 20 and
            // 25, with strikes only at 0, 10 and 20.
            int stride = RingPoints / 6;
            for (int n = 0; n < 6; n++)
            {
                int i = n * stride;
                Vector3 at = Point(i);
                JujutsuMotes.Burst(at, (outward[i] + Vector3.up).normalized,
                                   Dagon.Content.DagonLanguage.Colour, 2.2f,
                                   JujutsuMoteKind.Branch, 5);
                if (n % 2 == 0)
                    JujutsuImpact.Strike(at + Vector3.up, Vector3.up,
                                         Dagon.Content.DagonLanguage.Colour, 2.6f, 0.5f, true, true);
            }
            // Destroying the object triggers OnDestroy, which frees the meshes and strip hosts.
            UnityEngine.Object.Destroy(gameObject);
        }

        private void OnDestroy()
        {
            if (faceMesh)
                UnityEngine.Object.Destroy(faceMesh);
            if (lipMesh)
                UnityEngine.Object.Destroy(lipMesh);
            if (faceHost)
                UnityEngine.Object.Destroy(faceHost);
            if (lipHost)
                UnityEngine.Object.Destroy(lipHost);
        }
    }
}
