// Stand-in for the kit's item-display hider: it only records which overlay materials it must leave on the model.
using System.Collections.Generic;
using UnityEngine;

namespace GojoSatoruMod.Visuals
{
    public static class NoItemDisplaysController
    {
        private static readonly HashSet<Material> kept = new HashSet<Material>();

        public static void Keep(Material material)
        {
            if (material) kept.Add(material);
        }

        public static void Forget(Material material)
        {
            if (material is object) kept.Remove(material);
        }

        public static bool Keeps(Material material) => material is object && kept.Contains(material);
    }
}
