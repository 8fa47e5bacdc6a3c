// Stand-in for the engine's physics queries: colliders register with the world, and rays, lines and
// capsule overlaps test them for real with layer masks. Boxes (axis-aligned) serve world geometry,
// spheres serve bodies.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Colliders are added to and removed from one static list through Register and Unregister, and
    /// every query walks that list, skipping colliders that are destroyed, disabled, inactive,
    /// masked out by layer or triggers being ignored.
    /// </summary>
    public enum QueryTriggerInteraction
    {
        UseGlobal,
        Ignore,
        Collide
    }

    public struct LayerMask
    {
        public int value;

        public static implicit operator int(LayerMask mask) => mask.value;
        public static implicit operator LayerMask(int value) => new LayerMask { value = value };
    }

    public struct RaycastHit
    {
        public Vector3 point;
        public Vector3 normal;
        public float distance;
        public Collider collider;
        public Transform transform => collider ? collider.transform : null;
    }

    public abstract class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;

        internal abstract bool Ray(Vector3 origin, Vector3 direction, float reach, out float distance, out Vector3 normal);
        internal abstract float Distance(Vector3 point);
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;

        private void Bounds(out Vector3 min, out Vector3 max)
        {
            // The box ignores the transform's rotation and stays axis-aligned, unlike Unity, whose
            // box collider turns with its transform.
            Vector3 half = Vector3.Scale(size, transform.lossyScale) * 0.5f;
            Vector3 middle = transform.position + Vector3.Scale(center, transform.lossyScale);
            min = middle - new Vector3(Math.Abs(half.x), Math.Abs(half.y), Math.Abs(half.z));
            max = middle + new Vector3(Math.Abs(half.x), Math.Abs(half.y), Math.Abs(half.z));
        }

        // Slab test; a ray that starts inside the box does not hit it, as in the engine.
        internal override bool Ray(Vector3 origin, Vector3 direction, float reach, out float distance, out Vector3 normal)
        {
            Bounds(out Vector3 min, out Vector3 max);
            distance = 0f;
            normal = Vector3.zero;
            float enter = float.NegativeInfinity, exit = float.PositiveInfinity;
            for (int axis = 0; axis < 3; axis++)
            {
                float o = Get(origin, axis), d = Get(direction, axis), lo = Get(min, axis), hi = Get(max, axis);
                if (Math.Abs(d) < 1e-8f)
                {
                    if (o < lo || o > hi) return false;
                    continue;
                }
                float t1 = (lo - o) / d, t2 = (hi - o) / d;
                float near = Math.Min(t1, t2), far = Math.Max(t1, t2);
                if (near > enter)
                {
                    enter = near;
                    normal = Vector3.zero;
                    Set(ref normal, axis, d > 0f ? -1f : 1f);
                }
                exit = Math.Min(exit, far);
                if (enter > exit) return false;
            }
            if (enter < 0f || enter > reach) return false;
            distance = enter;
            return true;
        }

        internal override float Distance(Vector3 point)
        {
            Bounds(out Vector3 min, out Vector3 max);
            var outside = new Vector3(
                Math.Max(0f, Math.Max(min.x - point.x, point.x - max.x)),
                Math.Max(0f, Math.Max(min.y - point.y, point.y - max.y)),
                Math.Max(0f, Math.Max(min.z - point.z, point.z - max.z)));
            return outside.magnitude;
        }

        private static float Get(Vector3 v, int axis) => axis == 0 ? v.x : axis == 1 ? v.y : v.z;

        private static void Set(ref Vector3 v, int axis, float value)
        {
            if (axis == 0) v.x = value;
            else if (axis == 1) v.y = value;
            else v.z = value;
        }
    }

    public sealed class SphereCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;

        private float Radius => radius * Math.Max(Math.Abs(transform.lossyScale.x), Math.Max(Math.Abs(transform.lossyScale.y), Math.Abs(transform.lossyScale.z)));
        private Vector3 Middle => transform.TransformPoint(center);

        internal override bool Ray(Vector3 origin, Vector3 direction, float reach, out float distance, out Vector3 normal)
        {
            distance = 0f;
            normal = Vector3.zero;
            Vector3 offset = origin - Middle;
            float r = Radius;
            float b = Vector3.Dot(offset, direction);
            float c = offset.sqrMagnitude - r * r;
            if (c <= 0f) return false;
            float disc = b * b - c;
            if (disc < 0f) return false;
            float t = -b - (float)Math.Sqrt(disc);
            if (t < 0f || t > reach) return false;
            distance = t;
            normal = (origin + direction * t - Middle).normalized;
            return true;
        }

        internal override float Distance(Vector3 point) => Math.Max(0f, (point - Middle).magnitude - Radius);
    }

    public sealed class Rigidbody : Component
    {
        public Vector3 velocity;
        public Vector3 angularVelocity;
        public bool isKinematic;

        public Vector3 position
        {
            get => transform.position;
            set => transform.position = value;
        }
    }

    public static class Physics
    {
        private static readonly List<Collider> colliders = new List<Collider>();

        /// <summary>
        /// Starts at -30 on y, unlike Unity, whose default gravity is -9.81 on y.
        /// </summary>
        public static Vector3 gravity = new Vector3(0f, -30f, 0f);

        internal static void Register(Collider collider) => colliders.Add(collider);
        internal static void Unregister(Collider collider) => colliders.Remove(collider);
        internal static IEnumerable<GameObject> Owners()
        {
            foreach (Collider c in colliders.ToArray())
                if (c) yield return c.transform.root.gameObject;
        }

        private static bool Counts(Collider c, int mask, QueryTriggerInteraction triggers) =>
            c && c.enabled && c.gameObject.activeInHierarchy && (mask & (1 << c.gameObject.layer)) != 0
            && !(c.isTrigger && triggers == QueryTriggerInteraction.Ignore);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance,
            int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            Vector3 dir = direction.normalized;
            float best = float.PositiveInfinity;
            foreach (Collider c in colliders)
            {
                if (!Counts(c, layerMask, queryTriggerInteraction)) continue;
                if (!c.Ray(origin, dir, maxDistance, out float distance, out Vector3 normal) || distance >= best) continue;
                best = distance;
                hitInfo = new RaycastHit { point = origin + dir * distance, normal = normal, distance = distance, collider = c };
            }
            return best < float.PositiveInfinity;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction) =>
            Raycast(origin, direction, out _, maxDistance, layerMask, queryTriggerInteraction);

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction) =>
            Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction)
        {
            Vector3 line = end - start;
            hitInfo = default;
            float length = line.magnitude;
            return length > 1e-6f && Raycast(start, line / length, out hitInfo, length, layerMask, queryTriggerInteraction);
        }

        // Colliders within radius of the segment, tested at points spaced well under the radius.
        public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius, Collider[] results,
            int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            int found = 0;
            float length = (point1 - point0).magnitude;
            // A collider counts only if one of samples + 1 evenly spaced points on the segment
            // lies within radius of it, unlike Unity, which measures against the whole segment.
            int samples = Math.Max(1, (int)Math.Ceiling(length / Math.Max(0.05f, radius * 0.25f)));
            foreach (Collider c in colliders)
            {
                if (found >= results.Length) break;
                if (!Counts(c, layerMask, queryTriggerInteraction)) continue;
                for (int i = 0; i <= samples; i++)
                {
                    if (c.Distance(Vector3.Lerp(point0, point1, i / (float)samples)) > radius) continue;
                    results[found++] = c;
                    break;
                }
            }
            return found;
        }
    }
}
