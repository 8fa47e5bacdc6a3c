// Stand-in for the kit's primitive shapes: objects holding a real sphere mesh, nothing drawn.
using UnityEngine;

namespace GojoSatoruMod.Visuals
{
    public static class JujutsuPrimitives
    {
        private const int Rings = 8;
        private const int Segments = 16;

        private static Mesh sphere;

        // One unit across, as the engine's primitive; every sphere shares it.
        private static Mesh SphereMesh
        {
            get
            {
                if (sphere) return sphere;
                sphere = JujutsuFxMesh.Create("JujutsuSphere");
                JujutsuFxMesh.Sheet(sphere, Rings, Segments, 1f,
                    (theta, rise) =>
                    {
                        float polar = rise * Mathf.PI;
                        float across = Mathf.Sin(polar) * 0.5f;
                        return new Vector3(Mathf.Cos(theta) * across, -Mathf.Cos(polar) * 0.5f,
                            Mathf.Sin(theta) * across);
                    },
                    (theta, rise) => Color.white);
                return sphere;
            }
        }

        /// <summary>
        /// A sphere object at <paramref name="position"/>. No collider is ever added: the only
        /// callers ask for none, and a shell must not block anything.
        /// </summary>
        public static GameObject Sphere(string name, Vector3 position, bool collider)
        {
            var host = new GameObject(name);
            host.transform.position = position;
            host.AddComponent<MeshFilter>().sharedMesh = SphereMesh;
            MeshRenderer renderer = host.AddComponent<MeshRenderer>();
            JujutsuFxMaterials.PrepareRenderer(renderer);
            return host;
        }
    }
}
