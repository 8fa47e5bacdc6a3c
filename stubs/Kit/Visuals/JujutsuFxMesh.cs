// Stand-in for the kit's effect meshes: real mesh data (vertices, colours, uvs, triangles), nothing drawn.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace GojoSatoruMod.Visuals
{
    public static class JujutsuFxMesh
    {
        public static Mesh Create(string name) => new Mesh { name = name };

        /// <summary>A new object holding a new mesh in a filter, and a renderer for it.</summary>
        public static GameObject Object(string name, out Mesh mesh, out MeshRenderer renderer)
        {
            var host = new GameObject(name);
            mesh = Create(name);
            host.AddComponent<MeshFilter>().sharedMesh = mesh;
            renderer = host.AddComponent<MeshRenderer>();
            JujutsuFxMaterials.PrepareRenderer(renderer);
            return host;
        }

        /// <summary>
        /// Rebuilds <paramref name="mesh"/> as a grid of <paramref name="rows"/> by
        /// <paramref name="columns"/> quads. Columns run round <paramref name="turns"/> of a full
        /// circle: point and shade get the angle in radians (0 to turns·2π, the last column
        /// repeating the first on a full turn) and the row's place across the sheet, 0 to 1.
        /// </summary>
        public static void Sheet(
            Mesh mesh,
            int rows,
            int columns,
            float turns,
            Func<float, float, Vector3> point,
            Func<float, float, Color> shade)
        {
            if (!mesh || rows < 1 || columns < 1) return;
            int across = columns + 1;
            int count = (rows + 1) * across;
            var vertices = new List<Vector3>(count);
            var colours = new List<Color>(count);
            var uvs = new List<Vector2>(count);
            for (int r = 0; r <= rows; r++)
            {
                float rise = r / (float)rows;
                for (int c = 0; c <= columns; c++)
                {
                    float along = c / (float)columns;
                    float theta = along * turns * Mathf.PI * 2f;
                    vertices.Add(point(theta, rise));
                    colours.Add(shade(theta, rise));
                    uvs.Add(new Vector2(along, rise));
                }
            }
            var triangles = new int[rows * columns * 6];
            int t = 0;
            for (int r = 0; r < rows; r++)
            {
                for (int c = 0; c < columns; c++)
                {
                    int low = r * across + c;
                    int high = low + across;
                    triangles[t++] = low;
                    triangles[t++] = high;
                    triangles[t++] = low + 1;
                    triangles[t++] = low + 1;
                    triangles[t++] = high;
                    triangles[t++] = high + 1;
                }
            }
            mesh.SetVertices(vertices);
            mesh.SetColors(colours);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(triangles, 0, false);
            mesh.RecalculateBounds();
        }
    }
}
