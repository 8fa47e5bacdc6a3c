// Stand-in for the kit's effect materials: real Material objects holding tint and texture, freed with their owner.
using System.Collections.Generic;
using UnityEngine;

namespace GojoSatoruMod.Visuals
{
    public static class JujutsuFxMaterials
    {
        // An engine shader with the _TintColor and _MainTex slots the blended effects use.
        private const string BlendedShader = "Legacy Shaders/Particles/Alpha Blended";
        private const string TintColor = "_TintColor";
        private const string MainTex = "_MainTex";

        public static Material CreateBlendedMaterial(string name, Color tint, Texture2D texture)
        {
            var material = new Material(Shader.Find(BlendedShader)) { name = name };
            material.SetColor(TintColor, tint);
            material.SetTexture(MainTex, texture);
            return material;
        }

        /// <summary>The material is destroyed when <paramref name="owner"/> is.</summary>
        public static void Claim(GameObject owner, Material material)
        {
            if (!owner || !material) return;
            ClaimedMaterials claimed = owner.GetComponent<ClaimedMaterials>();
            if (!claimed) claimed = owner.AddComponent<ClaimedMaterials>();
            claimed.Add(material);
        }

        // Shadow, probe and sorting settings only matter to a real renderer; nothing to set here.
        public static void PrepareRenderer(Renderer renderer)
        {
        }

        /// <summary>Sets the tint with its colour scaled by <paramref name="intensity"/>; alpha is kept.</summary>
        public static void SetTint(Material material, Color colour, float intensity)
        {
            if (!material) return;
            material.SetColor(TintColor,
                new Color(colour.r * intensity, colour.g * intensity, colour.b * intensity, colour.a));
        }
    }

    internal sealed class ClaimedMaterials : MonoBehaviour
    {
        private readonly List<Material> materials = new List<Material>();

        internal void Add(Material material)
        {
            if (!materials.Contains(material)) materials.Add(material);
        }

        private void OnDestroy()
        {
            foreach (Material material in materials)
                if (material)
                    Destroy(material);
            materials.Clear();
        }
    }
}
