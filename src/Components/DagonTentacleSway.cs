/*
 * Makes named bone chains on a character's model sway like tentacles in water. Once enabled, the
 * component runs from Application.onBeforeRender. The first callback searches the model for
 * three-bone chains and runs only once. Every later callback resets each bone to its rest
 * rotation. It then moves a damped spring particle toward the bone's rest tip, with a steady
 * downward pull and a time-varying current added, and turns the bone to point at that particle.
 * Because the reset happens each frame, these bones end up posed from the rest pose plus sway, not
 * from the animated pose.
 */
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace GojoSatoruMod.Dagon.Components
{
    internal sealed class DagonTentacleSway : MonoBehaviour
    {
        /// <summary>
        /// Build appends 1 to 3 to each stem to get the chain's bone names, for example
        /// "L_faceleg_A1" through "L_faceleg_A3".
        /// </summary>
        private static readonly string[] TentacleStems =
        {
            "L_faceleg_A", "L_faceleg_B", "L_faceleg_C",
            "R_faceleg_A", "R_faceleg_B", "R_faceleg_C"
        };
        /// <summary>
        /// Wing chains are built with stiffness 26 rather than 14, so they are pulled back toward
        /// rest harder than tentacles.
        /// </summary>
        private static readonly string[] WingStems = { "L_wing_A", "R_wing_A" };

        private readonly List<Chain> chains = new List<Chain>();
        /// <summary>
        /// Set before the search so the hierarchy is walked once, even when the search finds
        /// nothing.
        /// </summary>
        private bool searched;

        /// <summary>
        /// Particle is the simulated world-space tip of the bone. RestChildLocalPosition is that
        /// tip at rest, in this bone's local space.
        /// </summary>
        private sealed class Segment
        {
            internal Transform Bone;
            internal Quaternion RestLocalRotation;
            internal Vector3 RestChildLocalPosition;
            internal Vector3 Particle;
            internal Vector3 Velocity;
        }

        private sealed class Chain
        {
            internal Segment[] Segments;
            internal float Stiffness;
            internal float SwimPhase;
        }

        private void OnEnable()
        {
            // The event is static, so removing the handler in OnDisable is what stops a disabled
            // or destroyed component from still being called.
            Application.onBeforeRender += Sway;
        }

        private void OnDisable()
        {
            Application.onBeforeRender -= Sway;
        }

        private void Sway()
        {
            if (!searched)
            {
                searched = true;
                FindChains();
            }
            if (chains.Count == 0 || !isActiveAndEnabled)
                return;

            // Clamping keeps one slow frame from making the explicit integration overshoot. For
            // example, a 0.2 s hitch is treated as 0.05 s, which gives a damping factor of 1 - 3.5
            // × 0.05 = 0.825.
            float dt = Mathf.Clamp(Time.deltaTime, 0.001f, 0.05f);
            float time = Time.time;
            for (int c = 0; c < chains.Count; c++)
            {
                Chain chain = chains[c];
                // Each chain's SwimPhase shifts the current in time so chains don't move in step.
                // Overall strength is 0.35, and the vertical part is halved again.
                Vector3 current = new Vector3(
                    Mathf.Sin(time * 1.1f + chain.SwimPhase),
                    Mathf.Sin(time * 0.7f + chain.SwimPhase * 1.7f) * 0.5f,
                    Mathf.Cos(time * 0.9f + chain.SwimPhase)) * 0.35f;
                for (int i = 0; i < chain.Segments.Length; i++)
                {
                    Segment segment = chain.Segments[i];
                    if (!segment.Bone)
                        return;
                    // Restoring the rest rotation first means pivot and rest come from the rest
                    // pose, so last frame's sway rotation doesn't compound.
                    segment.Bone.localRotation = segment.RestLocalRotation;
                    Vector3 pivot = segment.Bone.position;
                    Vector3 rest = segment.Bone.TransformPoint(segment.RestChildLocalPosition);
                    float length = (rest - pivot).magnitude;
                    // A degenerate zero-length bone has no direction to rotate toward, so it is
                    // left at rest.
                    if (length < 0.00001f)
                        continue;
                    // The acceleration is a spring toward the rest tip scaled by stiffness, plus a
                    // constant 1.2 downward, plus the current.
                    Vector3 accel = (rest - segment.Particle) * chain.Stiffness
                                    + Vector3.down * 1.2f + current;
                    // The velocity is integrated first and then damped. Clamp01 keeps the damping
                    // factor within 0 to 1.
                    segment.Velocity = (segment.Velocity + accel * dt)
                                       * Mathf.Clamp01(1f - 3.5f * dt);
                    segment.Particle += segment.Velocity * dt;
                    // Projecting the particle back onto a sphere of radius length around the pivot
                    // keeps the bone from stretching.
                    segment.Particle = pivot + (segment.Particle - pivot).normalized * length;
                    // The world-space delta is pre-multiplied, and child bones inherit it. The
                    // next segment still starts from its own rest local rotation under the moved
                    // parent.
                    segment.Bone.rotation = Quaternion.FromToRotation(
                                              rest - pivot,
                                              segment.Particle - pivot) * segment.Bone.rotation;
                }
            }
        }

        private void FindChains()
        {
            // This needs a CharacterBody on the same object with a model locator. Without one, it
            // logs a warning and leaves the chain list empty.
            CharacterBody body = GetComponent<CharacterBody>();
            Transform model = body && body.modelLocator ? body.modelLocator.modelTransform : null;
            if (!model)
            {
                Plugin.Log.LogWarning("sway: model transform missing tentacles=still");
                return;
            }
            List<string> missing = new List<string>();
            Build(model, TentacleStems, 14f, missing);
            Build(model, WingStems, 26f, missing);
            int segmentTotal = 0;
            for (int c = 0; c < chains.Count; c++)
                segmentTotal += chains[c].Segments.Length;
            Plugin.Log.LogInfo($"sway: built chains={chains.Count} bones={segmentTotal}"
                               + (missing.Count > 0 ? " missing=" + string.Join(",", missing) : string.Empty));
        }

        /// <summary>
        /// For each stem, all three bones must be found. At the first missing bone, that name is
        /// recorded and the whole chain is skipped, so partial chains are never simulated.
        /// </summary>
        private void Build(Transform model, string[] stems, float stiffness, List<string> missing)
        {
            for (int e = 0; e < stems.Length; e++)
            {
                Segment[] segments = new Segment[3];
                bool complete = true;
                for (int i = 0; i < 3; i++)
                {
                    Transform found = FindDeep(model, stems[e] + (i + 1));
                    if (!found)
                    {
                        complete = false;
                        missing.Add(stems[e] + (i + 1));
                        break;
                    }
                    segments[i] = new Segment { Bone = found };
                }
                if (!complete)
                    continue;
                for (int i = 0; i < 3; i++)
                {
                    Segment segment = segments[i];
                    segment.RestLocalRotation = segment.Bone.localRotation;
                    // The next bone's localPosition is the tip in this bone's space when that bone
                    // is its direct child. The last segment has no next bone and reuses its own
                    // localPosition instead.
                    segment.RestChildLocalPosition = i < 2
                                                                                   ? segments[i + 1].Bone.localPosition
                                                                                   : segment.Bone.localPosition;
                    segment.Particle = segment.Bone.TransformPoint(segment.RestChildLocalPosition);
                    segment.Velocity = Vector3.zero;
                }
                // The phase grows by 1.3 per stem. Because e restarts at 0 for each array, the
                // first wing shares a phase with the first tentacle.
                chains.Add(new Chain { Segments = segments, Stiffness = stiffness, SwimPhase = e * 1.3f });
            }
        }

        /// <summary>
        /// Searches depth-first in pre-order, including root itself, and returns the first
        /// transform whose name matches.
        /// </summary>
        private static Transform FindDeep(Transform root, string name)
        {
            if (root.name == name)
                return root;
            for (int c = 0; c < root.childCount; c++)
            {
                Transform found = FindDeep(root.GetChild(c), name);
                if (found)
                    return found;
            }
            return null;
        }
    }
}
