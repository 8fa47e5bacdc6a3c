// Stand-in for the kit's effect skins and flares: real materials and objects that record their layer and look; nothing drawn.
using UnityEngine;

namespace GojoSatoruMod.Visuals
{
    /// <summary>Where an effect sits among the kit's drawn layers.</summary>
    public enum JujutsuFxLayer
    {
        Body,
        Veil,
        Glow,
        GojoWorld,
        DomainFront
    }

    /// <summary>A technique's look an effect skin can take.</summary>
    public enum GojoFxLook
    {
        Ura
    }

    public static class GojoEffectVisual
    {
        public sealed class Skin
        {
            public Material Material;
            public JujutsuFxLayer Layer;
            public GojoFxLook? Look;
        }

        public static Skin BuildSkin(
            string name,
            Color colour,
            JujutsuFxLayer layer,
            Texture2D texture,
            GojoFxLook? look = null)
        {
            Material material = JujutsuFxMaterials.CreateBlendedMaterial(name, colour, texture);
            return material ? new Skin { Material = material, Layer = layer, Look = look } : null;
        }

        /// <summary>
        /// A glow sphere under <paramref name="parent"/> with its own skin; the caller sizes it.
        /// <paramref name="pulse"/> is how it would throb, which is the renderer's part.
        /// </summary>
        public static Transform BuildFlare(
            Transform parent,
            string name,
            Color colour,
            JujutsuFxLayer layer,
            float pulse,
            out Skin skin)
        {
            skin = BuildSkin("mat" + name, colour, layer, JujutsuFxTextures.Grain);
            if (skin == null) return null;
            GameObject flare = JujutsuPrimitives.Sphere(name, parent ? parent.position : Vector3.zero, false);
            flare.GetComponent<MeshRenderer>().sharedMaterial = skin.Material;
            if (parent) flare.transform.SetParent(parent, false);
            flare.transform.localPosition = Vector3.zero;
            return flare.transform;
        }
    }
}
