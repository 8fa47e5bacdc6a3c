// Stand-in for the engine's graphics objects: data holders that keep what is set on them; nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TextureFormat
    {
        RGBA32 = 4
    }

    public enum TextureWrapMode
    {
        Repeat = 0,
        Clamp = 1
    }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        private static readonly Dictionary<string, Shader> found = new Dictionary<string, Shader>();

        private Shader(string name)
        {
            this.name = name;
        }

        // Ids are handed out in order of first use, so the same name always maps to the same id.
        public static int PropertyToID(string name)
        {
            string key = name ?? string.Empty;
            if (!ids.TryGetValue(key, out int id))
            {
                id = ids.Count + 1;
                ids.Add(key, id);
            }
            return id;
        }

        // No shader files exist here, so any name is found: one shared instance per name.
        public static Shader Find(string name)
        {
            string key = name ?? string.Empty;
            if (!found.TryGetValue(key, out Shader shader) || !shader)
            {
                shader = new Shader(key);
                found[key] = shader;
            }
            return shader;
        }
    }

    public class Material : Object
    {
        private readonly Dictionary<int, Color> colours = new Dictionary<int, Color>();
        private readonly Dictionary<int, Texture> textures = new Dictionary<int, Texture>();
        private readonly Dictionary<int, Vector2> textureScales = new Dictionary<int, Vector2>();
        private readonly Dictionary<int, float> floats = new Dictionary<int, float>();

        // The renderer whose .material made this copy, so it is not copied again.
        internal Renderer instanceOwner;

        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public Material(Material source)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            name = source.name;
            shader = source.shader;
            foreach (KeyValuePair<int, Color> pair in source.colours) colours[pair.Key] = pair.Value;
            foreach (KeyValuePair<int, Texture> pair in source.textures) textures[pair.Key] = pair.Value;
            foreach (KeyValuePair<int, Vector2> pair in source.textureScales) textureScales[pair.Key] = pair.Value;
            foreach (KeyValuePair<int, float> pair in source.floats) floats[pair.Key] = pair.Value;
        }

        public Shader shader { get; set; }

        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public void SetColor(int nameID, Color value) => colours[nameID] = value;
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public Color GetColor(int nameID) => colours.TryGetValue(nameID, out Color value) ? value : default;

        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);
        public void SetTexture(int nameID, Texture value) => textures[nameID] = value;
        public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));
        public Texture GetTexture(int nameID) => textures.TryGetValue(nameID, out Texture value) ? value : null;

        public void SetTextureScale(string name, Vector2 value) => textureScales[Shader.PropertyToID(name)] = value;
        public Vector2 GetTextureScale(string name) =>
            textureScales.TryGetValue(Shader.PropertyToID(name), out Vector2 value) ? value : Vector2.one;

        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public void SetFloat(int nameID, float value) => floats[nameID] = value;
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public float GetFloat(int nameID) => floats.TryGetValue(nameID, out float value) ? value : 0f;
    }

    public sealed class Mesh : Object
    {
        private Vector3[] vertexData = new Vector3[0];
        private Vector2[] uvData = new Vector2[0];
        private Color[] colourData = new Color[0];
        private int[] triangleData = new int[0];

        // The filter whose .mesh made this copy, so it is not copied again.
        internal MeshFilter instanceOwner;

        public Mesh()
        {
        }

        // The engine hands out copies; changing them does not change the mesh.
        public Vector3[] vertices => (Vector3[])vertexData.Clone();
        public Vector2[] uv => (Vector2[])uvData.Clone();
        public Color[] colors => (Color[])colourData.Clone();
        public int[] triangles => (int[])triangleData.Clone();

        public void SetVertices(List<Vector3> inVertices) => vertexData = inVertices.ToArray();

        // Only the first channel is read back here; the others are kept by nothing that reads them.
        public void SetUVs(int channel, List<Vector2> uvs)
        {
            if (channel == 0) uvData = uvs.ToArray();
        }

        public void SetColors(List<Color> inColors) => colourData = inColors.ToArray();

        // A single submesh is all anything here builds.
        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds = true)
        {
            if (submesh != 0) throw new ArgumentOutOfRangeException(nameof(submesh), "only submesh 0 is kept");
            triangleData = (int[])triangles.Clone();
        }

        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds = true) =>
            SetTriangles(triangles.ToArray(), submesh, calculateBounds);

        // Bounds only serve culling, which nothing does here.
        public void RecalculateBounds()
        {
        }

        internal Mesh Copy() => new Mesh
        {
            name = name + " Instance",
            vertexData = vertexData,
            uvData = uvData,
            colourData = colourData,
            triangleData = triangleData
        };
    }

    public sealed class MeshFilter : Component
    {
        // Serialized, so a clone of a prefab keeps its mesh as the engine's own component does.
        [SerializeField] private Mesh meshData;

        public Mesh sharedMesh { get => meshData; set => meshData = value; }

        // As in the engine, reading .mesh gives this filter its own copy of the shared mesh.
        public Mesh mesh
        {
            get
            {
                if (!sharedMesh)
                    sharedMesh = new Mesh { instanceOwner = this };
                else if (sharedMesh.instanceOwner != this)
                {
                    Mesh copy = sharedMesh.Copy();
                    copy.instanceOwner = this;
                    sharedMesh = copy;
                }
                return sharedMesh;
            }
            set => sharedMesh = value;
        }
    }

    public class Renderer : Component
    {
        // Serialized, so a clone of a prefab keeps these as the engine's own component does.
        [SerializeField] private bool on = true;
        [SerializeField] private Material materialData;

        public bool enabled { get => on; set => on = value; }

        public Material sharedMaterial { get => materialData; set => materialData = value; }

        // As in the engine, reading .material gives this renderer its own copy of the shared one.
        public Material material
        {
            get
            {
                if (!sharedMaterial) return null;
                if (sharedMaterial.instanceOwner != this)
                {
                    var copy = new Material(sharedMaterial) { name = sharedMaterial.name + " (Instance)" };
                    copy.instanceOwner = this;
                    sharedMaterial = copy;
                }
                return sharedMaterial;
            }
            set => sharedMaterial = value;
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
    }

    public sealed class Texture2D : Texture
    {
        // RGBA32 keeps a byte per channel, so colours are stored as they would be on the card.
        private readonly Color32[] pixels;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            if (width <= 0 || height <= 0) throw new ArgumentException("texture size must be positive");
            this.width = width;
            this.height = height;
            pixels = new Color32[width * height];
        }

        public void SetPixels(Color[] colors)
        {
            CheckLength(colors.Length);
            for (int i = 0; i < pixels.Length; i++) pixels[i] = ToBytes(colors[i]);
        }

        public void SetPixels32(Color32[] colors)
        {
            CheckLength(colors.Length);
            Array.Copy(colors, pixels, pixels.Length);
        }

        public void SetPixel(int x, int y, Color color) => pixels[Index(x, y)] = ToBytes(color);

        public Color GetPixel(int x, int y) => ToColour(pixels[Index(x, y)]);

        public Color32[] GetPixels32() => (Color32[])pixels.Clone();

        // Uploading to a graphics card is the renderer's part.
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
        }

        private void CheckLength(int length)
        {
            if (length != pixels.Length)
                throw new ArgumentException($"{length} pixels given for a {width}x{height} texture");
        }

        // Coordinates outside the texture wrap or clamp by the wrap mode, as the engine does.
        private int Index(int x, int y) => Wrap(y, height) * width + Wrap(x, width);

        private int Wrap(int at, int size)
        {
            if (wrapMode == TextureWrapMode.Clamp) return at < 0 ? 0 : at >= size ? size - 1 : at;
            return ((at % size) + size) % size;
        }

        private static Color32 ToBytes(Color c) =>
            new Color32(Byte(c.r), Byte(c.g), Byte(c.b), Byte(c.a));

        private static byte Byte(float channel) => (byte)Mathf.RoundToInt(Mathf.Clamp01(channel) * 255f);

        private static Color ToColour(Color32 c) =>
            new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
    }

    public sealed class Sprite : Object
    {
        private Sprite()
        {
        }

        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public float pixelsPerUnit { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) =>
            new Sprite { texture = texture, rect = rect, pixelsPerUnit = pixelsPerUnit };
    }

    public class Camera : Behaviour
    {
    }
}
