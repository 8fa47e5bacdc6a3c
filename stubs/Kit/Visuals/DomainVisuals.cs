// Stand-in for the kit's domain cut-in card and barrier seal: recorded only, since showing them is a renderer's part.
using RoR2;
using UnityEngine;

namespace GojoSatoruMod.Visuals
{
    /// <summary>Which technique's look a domain effect takes.</summary>
    public enum GojoTechniqueStyle
    {
        Dagon,
        Chant
    }

    /// <summary>The camera shots a domain's cut-in card plays.</summary>
    public enum DomainShots
    {
        Dagon
    }

    public static class DomainBarrierVisual
    {
        /// <summary>Calls made so far; tests may reset it.</summary>
        public static int Seals { get; set; }

        public static void SpawnSeal(Vector3 centre, Color colour, float radius, GojoTechniqueStyle style)
        {
            Seals++;
        }
    }

    public static class DomainCutIn
    {
        /// <summary>Starts the card for <paramref name="seconds"/>; only the local caster would see it.</summary>
        public static DomainCast Announce(CharacterBody body, DomainShots shots, float seconds, bool local) =>
            new DomainCast(body, shots, seconds, local);
    }

    /// <summary>One cut-in: sealed when the domain opens, released when the cast ends either way.</summary>
    public sealed class DomainCast
    {
        internal DomainCast(CharacterBody body, DomainShots shots, float seconds, bool local)
        {
            Body = body;
            Shots = shots;
            Seconds = seconds;
            Local = local;
        }

        public CharacterBody Body { get; }
        public DomainShots Shots { get; }
        public float Seconds { get; }
        public bool Local { get; }
        public bool Sealed { get; private set; }
        public bool Released { get; private set; }

        public void Seal()
        {
            Sealed = true;
        }

        public void Release()
        {
            Released = true;
        }
    }
}
