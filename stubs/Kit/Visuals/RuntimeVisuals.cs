// Stand-in for the kit's domain shell visual: an object that records where and how large the shell stands; nothing drawn.
using UnityEngine;

namespace GojoSatoruMod.Visuals
{
    public static class RuntimeVisuals
    {
        public static RuntimeDomainVisual CreateDomain(
            Vector3 centre,
            float radius,
            float lifetime,
            Color colour,
            Color shellTint,
            int variant)
        {
            var host = new GameObject("RuntimeDomainVisual");
            RuntimeDomainVisual visual = host.AddComponent<RuntimeDomainVisual>();
            visual.Set(centre, radius, lifetime, colour, shellTint, variant);
            return visual;
        }

        /// <summary>Redraws the shell at a new size; a shell already gone is made afresh.</summary>
        public static RuntimeDomainVisual RegrowDomain(
            RuntimeDomainVisual visual,
            Vector3 centre,
            float radius,
            float lifetime,
            Color colour,
            Color shellTint,
            int variant)
        {
            if (!visual) return CreateDomain(centre, radius, lifetime, colour, shellTint, variant);
            visual.Set(centre, radius, lifetime, colour, shellTint, variant);
            return visual;
        }
    }

    public sealed class RuntimeDomainVisual : MonoBehaviour
    {
        public Vector3 Centre { get; private set; }
        public float Radius { get; private set; }
        public float Lifetime { get; private set; }
        public Color Colour { get; private set; }
        public Color ShellTint { get; private set; }
        public int Variant { get; private set; }

        internal void Set(Vector3 centre, float radius, float lifetime, Color colour, Color shellTint, int variant)
        {
            transform.position = centre;
            Centre = centre;
            Radius = radius;
            Lifetime = lifetime;
            Colour = colour;
            ShellTint = shellTint;
            Variant = variant;
        }

        // The dissolve is the renderer's part; the shell simply goes.
        public void Dismiss()
        {
            Destroy(gameObject);
        }
    }
}
