// Stand-in for the parent plug-in's domain rules: the registry of open rooms, the walls of walled
// rooms, the energy-paid overtime and which domain holds the theme. Walls and rooms are real
// geometry; the ripples and the music are a renderer's and a mixer's part and stay plain.
using System;
using System.Collections.Generic;
using System.Linq;
using GojoSatoruMod.Components;
using GojoSatoruMod.Content;
using RoR2;
using UnityEngine;

namespace GojoSatoruMod.States
{
    public static class DomainRegistry
    {
        private static readonly List<Room> rooms = new List<Room>();

        public static IReadOnlyList<Room> Rooms => rooms;

        /// <summary>A domain's room; centre and radius are read live, so a growing domain needs no reopening.</summary>
        public sealed class Room
        {
            private readonly Func<Vector3> centre;
            private readonly Func<float> radius;

            internal Room(object owner, CharacterBody caster, Func<Vector3> centre, Func<float> radius, bool walled, bool sureHit, Color colour)
            {
                Owner = owner;
                Caster = caster;
                this.centre = centre;
                this.radius = radius;
                Walled = walled;
                SureHit = sureHit;
                Colour = colour;
            }

            public object Owner { get; }
            public CharacterBody Caster { get; }
            public bool Walled { get; }
            public bool SureHit { get; }
            public Color Colour { get; }
            public bool EnemyInside { get; set; }
            public Vector3 Centre => centre();
            public float Radius => radius();

            public bool Contains(Vector3 point) => (point - Centre).sqrMagnitude <= Radius * Radius;
        }

        public static Room Open(object owner, CharacterBody caster, Func<Vector3> centre, Func<float> radius, bool walled,
            bool sureHit, Color colour)
        {
            Close(owner);
            var room = new Room(owner, caster, centre, radius, walled, sureHit, colour);
            rooms.Add(room);
            return room;
        }

        public static void Close(object owner) => rooms.RemoveAll(r => ReferenceEquals(r.Owner, owner));
    }

    public static class DomainBarrier
    {
        /// <summary>Wall touches, for checks; the ripple itself is the renderer's.</summary>
        public static int Touches { get; private set; }

        public static int WalledCount => DomainRegistry.Rooms.Count(r => r.Walled);

        public static Vector3 Point(CharacterBody body) => body ? body.corePosition : Vector3.zero;

        public static DomainRegistry.Room Divides(CharacterBody a, CharacterBody b) => a && b ? Divides(Point(a), Point(b)) : null;

        public static DomainRegistry.Room Divides(CharacterBody a, Vector3 b) => a ? Divides(Point(a), b) : null;

        // A walled room divides two points when one is inside its sphere and the other outside.
        private static DomainRegistry.Room Divides(Vector3 a, Vector3 b) =>
            DomainRegistry.Rooms.FirstOrDefault(r => r.Walled && r.Contains(a) != r.Contains(b));

        /// <summary>
        /// Where the segment first crosses a wall, pulled back by the margin toward its start.
        /// </summary>
        public static bool FirstWall(Vector3 from, Vector3 to, float margin, ref Vector3 at, ref DomainRegistry.Room room)
        {
            Vector3 line = to - from;
            float length = line.magnitude;
            if (length < 1e-5f) return false;
            Vector3 direction = line / length;
            float best = float.PositiveInfinity;
            DomainRegistry.Room hit = null;
            foreach (DomainRegistry.Room candidate in DomainRegistry.Rooms)
            {
                if (!candidate.Walled) continue;
                float t = Crossing(from, direction, candidate.Centre, candidate.Radius);
                if (t < 0f || t > length || t >= best) continue;
                best = t;
                hit = candidate;
            }
            if (hit == null) return false;
            at = from + direction * Mathf.Max(0f, best - margin);
            room = hit;
            return true;
        }

        // Distance along the ray to where it crosses the sphere's surface: out of it from inside, in from outside.
        private static float Crossing(Vector3 origin, Vector3 direction, Vector3 centre, float radius)
        {
            Vector3 offset = origin - centre;
            float b = Vector3.Dot(offset, direction);
            float c = offset.sqrMagnitude - radius * radius;
            float disc = b * b - c;
            if (disc < 0f) return -1f;
            float root = Mathf.Sqrt(disc);
            return c < 0f ? -b + root : -b - root;
        }

        public static void Touch(DomainRegistry.Room room, Vector3 at)
        {
            if (room != null) Touches++;
        }
    }

    public enum DomainSustainStep
    {
        Running,
        RanDry,
        Elapsed
    }

    /// <summary>
    /// Overtime: after the paid time, a domain whose caster asked for it keeps its walls up on
    /// energy, until the energy runs dry or the walls' lifetime ends. A tap of the domain key
    /// toggles the wish.
    /// </summary>
    public sealed class DomainSustain
    {
        /// <summary>Walls last at most this many times the paid duration.</summary>
        public const float LifetimeFactor = 2f;
        /// <summary>Energy a second of overtime costs for each ten seconds of paid duration.</summary>
        public const float UpkeepPerTenSeconds = 4f;

        private float armed;

        public bool Wanted { get; private set; }
        public bool Active { get; private set; }
        public float Remaining { get; private set; }
        public float Sustained { get; private set; }
        public float LiveRent { get; private set; }

        public static float CeilingLifetime(float duration, bool authority) => duration * LifetimeFactor;

        public static float UpkeepFor(float duration) => UpkeepPerTenSeconds * duration / 10f;

        public void Arm(float overtime) => armed = Mathf.Max(0f, overtime);

        public void Stop()
        {
            Wanted = false;
            Active = false;
            Remaining = 0f;
            Sustained = 0f;
            LiveRent = 0f;
        }

        /// <summary>A tap toggles overtime; turning off a running overtime is left to close the domain.</summary>
        public bool AcceptPress(DomainPress reason)
        {
            if (reason != DomainPress.Activate) return false;
            Wanted = !Wanted;
            Plugin.Log.LogInfo("domain: overtime " + (Wanted ? "on" : "off"));
            return Wanted || !Active;
        }

        /// <summary>Starts overtime when it is wanted, armed and the caster has the energy for a second of it.</summary>
        public bool Begin(float duration, float upkeep, bool authority)
        {
            if (!Wanted || armed <= 0f) return false;
            Active = true;
            Remaining = armed;
            Sustained = 0f;
            LiveRent = upkeep;
            return true;
        }

        public DomainSustainStep Tick(float dt, CursedEnergyController energy, bool authority)
        {
            if (!Active) return DomainSustainStep.Elapsed;
            Sustained += dt;
            Remaining -= dt;
            if (authority && (!energy || !energy.DrainPriced(LiveRent * dt))) return DomainSustainStep.RanDry;
            return Remaining <= 0f ? DomainSustainStep.Elapsed : DomainSustainStep.Running;
        }
    }

    /// <summary>Which standing domain holds the theme; one at a time.</summary>
    public static class DomainMusic
    {
        public const float ThemeVolume = 0.6f;

        public static object Holder { get; private set; }
        public static GojoAssets.DecodedAttackSound Playing { get; private set; }

        public static bool Open(object owner, Vector3 centre, float radius)
        {
            if (Holder != null && !ReferenceEquals(Holder, owner)) return false;
            Holder = owner;
            return true;
        }

        public static void PlayTheme(GojoAssets.DecodedAttackSound theme, float volume) => Playing = theme;

        public static void KeepTheme(GojoAssets.DecodedAttackSound theme, float volume)
        {
            if (Playing == null) Playing = theme;
        }

        public static void Stop(object owner)
        {
            if (!ReferenceEquals(Holder, owner)) return;
            Holder = null;
            Playing = null;
        }
    }
}
