// Stand-in for the engine's rendering: renderers, meshes, materials, shader globals, lights,
// cameras and textures. Nothing is drawn; a texture keeps its pixels in memory and EncodeToPNG
// writes a real PNG. A camera "renders" its background colour into its target.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    /// <summary>
    /// Holds renderer, mesh, material and texture data in memory without drawing any of it.
    /// Camera.Render only stores its background colour on the target RenderTexture, and
    /// Texture2D.ReadPixels copies that colour from RenderTexture.active into its pixels.
    /// EncodeToPNG builds a PNG by hand from the stored pixels, writing the bottom row last, with
    /// zlib-compressed data and CRC-checked chunks.
    /// </summary>
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace UnityEngine
{
    public class Renderer : Component
    {
        Material[] m_Materials = new Material[1];
        [NonSerialized] bool m_OwnMaterial;
        internal MaterialPropertyBlock m_Block;

        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;

        public Material sharedMaterial
        {
            get => m_Materials.Length > 0 ? m_Materials[0] : null;
            set { if (m_Materials.Length == 0) m_Materials = new Material[1]; m_Materials[0] = value; m_OwnMaterial = false; }
        }
        // Like the engine: the first read makes this renderer its own copy of the material.
        public Material material
        {
            get
            {
                if (!m_OwnMaterial)
                {
                    var shared = sharedMaterial;
                    sharedMaterial = shared != null ? new Material(shared) { name = shared.name + " (Instance)" } : new Material((Shader)null);
                    m_OwnMaterial = true;
                }
                return sharedMaterial;
            }
            set => sharedMaterial = value;
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties) => m_Block = properties == null ? null : properties.Copy();

        // The world box of the mesh this renderer shows (its position alone without one).
        public Bounds bounds
        {
            get
            {
                var t = transform;
                var mesh = GetComponent<MeshFilter>()?.sharedMesh;
                if (mesh == null) return new Bounds(t.position, Vector3.zero);
                Bounds lb = mesh.bounds, b = new Bounds(t.TransformPoint(lb.center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    b.Encapsulate(t.TransformPoint(lb.center + Vector3.Scale(lb.extents,
                        new Vector3((i & 1) != 0 ? 1 : -1, (i & 2) != 0 ? 1 : -1, (i & 4) != 0 ? 1 : -1))));
                return b;
            }
        }
    }

    public class MeshRenderer : Renderer { }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Mesh : Object
    {
        Vector3[] m_Vertices = Array.Empty<Vector3>();
        int[] m_Triangles = Array.Empty<int>();
        internal int m_Version;

        public Vector3[] vertices
        {
            get => (Vector3[])m_Vertices.Clone();
            set { m_Vertices = (Vector3[])(value ?? Array.Empty<Vector3>()).Clone(); m_Version++; RecalculateBounds(); }
        }
        public int[] triangles
        {
            get => (int[])m_Triangles.Clone();
            set { m_Triangles = (int[])(value ?? Array.Empty<int>()).Clone(); m_Version++; }
        }
        public Bounds bounds { get; set; }

        public void RecalculateBounds()
        {
            if (m_Vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(m_Vertices[0], Vector3.zero);
            foreach (var v in m_Vertices) b.Encapsulate(v);
            bounds = b;
        }

        // The unit primitives that GameObject.CreatePrimitive builds.
        internal static Mesh Primitive(PrimitiveType type)
        {
            var m = new Mesh { name = type.ToString() };
            switch (type)
            {
                case PrimitiveType.Cube:
                {
                    var v = new List<Vector3>(); var t = new List<int>();
                    for (int axis = 0; axis < 3; axis++)
                        for (int s = -1; s <= 1; s += 2)
                        {
                            Vector3 n = Vector3.zero; n[axis] = s;
                            Vector3 u = Vector3.zero; u[(axis + 1) % 3] = 1;
                            Vector3 w = Vector3.Cross(n, u);
                            int b = v.Count;
                            v.Add((n - u - w) * 0.5f); v.Add((n - u + w) * 0.5f); v.Add((n + u + w) * 0.5f); v.Add((n + u - w) * 0.5f);
                            t.AddRange(new[] { b, b + 1, b + 2, b, b + 2, b + 3 });
                        }
                    m.vertices = v.ToArray(); m.triangles = t.ToArray();
                    break;
                }
                // The plane here is one quad of two triangles, 10 units wide, while Unity's plane
                // has the same size but is split into 10 by 10 quads.
                case PrimitiveType.Plane:
                case PrimitiveType.Quad:
                {
                    float h = type == PrimitiveType.Plane ? 5f : 0.5f;
                    m.vertices = type == PrimitiveType.Plane
                        ? new[] { new Vector3(-h, 0, -h), new Vector3(-h, 0, h), new Vector3(h, 0, h), new Vector3(h, 0, -h) }
                        : new[] { new Vector3(-h, -h, 0), new Vector3(-h, h, 0), new Vector3(h, h, 0), new Vector3(h, -h, 0) };
                    m.triangles = new[] { 0, 1, 2, 0, 2, 3 };
                    break;
                }
                // Unity also builds Sphere, Capsule and Cylinder primitives; here those types
                // throw.
                default: throw new NotSupportedException($"The stand-in makes no {type} primitive (only Cube, Plane and Quad).");
            }
            return m;
        }
    }

    public class Shader : Object
    {
        static readonly Dictionary<string, int> s_Ids = new Dictionary<string, int>();
        static readonly Dictionary<int, object> s_Globals = new Dictionary<int, object>();
        static readonly Dictionary<string, Shader> s_Shaders = new Dictionary<string, Shader>();

        public static int PropertyToID(string name)
        {
            lock (s_Ids)
            {
                if (!s_Ids.TryGetValue(name, out int id)) s_Ids[name] = id = s_Ids.Count + 1;
                return id;
            }
        }
        /// <summary>
        /// Any name gives a shader here, made and cached on first request, whereas Unity's
        /// Shader.Find returns null for a name it cannot find.
        /// </summary>
        public static Shader Find(string name)
        {
            if (!s_Shaders.TryGetValue(name, out var s)) s_Shaders[name] = s = new Shader { name = name };
            return s;
        }
        public static void SetGlobalColor(int id, Color value) => s_Globals[id] = value;
        public static void SetGlobalFloat(int id, float value) => s_Globals[id] = value;
        public static void SetGlobalVector(int id, Vector4 value) => s_Globals[id] = value;
    }

    public class Material : Object
    {
        readonly Dictionary<int, object> m_Props = new Dictionary<int, object>();
        readonly HashSet<string> m_Keywords = new HashSet<string>();
        static readonly int s_Color = Shader.PropertyToID("_Color");

        public Material(Shader shader) { this.shader = shader; name = shader?.name ?? "Material"; }
        public Material(Material source)
        {
            shader = source.shader; name = source.name;
            foreach (var kv in source.m_Props) m_Props[kv.Key] = kv.Value;
            m_Keywords.UnionWith(source.m_Keywords);
        }
        public Shader shader { get; set; }
        public Color color { get => GetColor(s_Color); set => SetColor(s_Color, value); }
        public void SetColor(int id, Color value) => m_Props[id] = value;
        public Color GetColor(int id) => m_Props.TryGetValue(id, out var v) && v is Color c ? c : Color.white;
        public void EnableKeyword(string keyword) => m_Keywords.Add(keyword);
    }

    public class MaterialPropertyBlock
    {
        readonly Dictionary<int, object> m_Props = new Dictionary<int, object>();
        public void SetColor(int id, Color value) => m_Props[id] = value;
        internal MaterialPropertyBlock Copy()
        {
            var b = new MaterialPropertyBlock();
            foreach (var kv in m_Props) b.m_Props[kv.Key] = kv.Value;
            return b;
        }
    }

    public enum LightType { Spot, Directional, Point, Rectangle, Disc }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Directional;
        public float intensity { get; set; } = 1f;
        public Color color { get; set; } = Color.white;
    }

    public class Camera : Behaviour
    {
        // The first live, enabled camera (the stand-in has no tags).
        public static Camera main
        {
            get
            {
                foreach (var c in PlayerLoop.s_Components)
                    if (c is Camera cam && !cam.m_Destroyed && cam.isActiveAndEnabled) return cam;
                return null;
            }
        }
        public RenderTexture targetTexture { get; set; }
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        // Draws nothing: the target is filled with the background colour.
        public void Render() { if (targetTexture != null) targetTexture.m_Fill = backgroundColor; }
    }

    public static class RenderSettings
    {
        public static Color ambientSkyColor { get; set; }
        public static Color ambientEquatorColor { get; set; }
        public static Color ambientGroundColor { get; set; }
        public static Color fogColor { get; set; }
    }

    public enum TextureFormat { Alpha8 = 1, ARGB4444 = 2, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum FilterMode { Point, Bilinear, Trilinear }

    public class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    }

    public class RenderTexture : Texture
    {
        internal Color m_Fill = Color.black;
        /// <summary>
        /// The depth argument is ignored; in Unity it sets the bit count of the depth buffer.
        /// </summary>
        public RenderTexture(int width, int height, int depth) { this.width = width; this.height = height; }
        public static RenderTexture active { get; set; }
    }

    public class Texture2D : Texture
    {
        readonly Color[] m_Pixels;
        readonly TextureFormat m_Format;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        /// <summary>
        /// mipChain is ignored, so no mip levels are kept.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            if (width <= 0 || height <= 0) throw new ArgumentException("A texture needs a positive size.");
            this.width = width; this.height = height; m_Format = textureFormat;
            m_Pixels = new Color[width * height];
            Array.Fill(m_Pixels, new Color(1f, 1f, 1f, 1f));
        }

        // Row 0 is the bottom row, like the engine's.
        public void SetPixel(int x, int y, Color color) { if (x >= 0 && y >= 0 && x < width && y < height) m_Pixels[y * width + x] = Stored(color); }
        public void SetPixels(Color[] colors)
        {
            if (colors == null || colors.Length < m_Pixels.Length) throw new ArgumentException("SetPixels needs width * height colours.");
            for (int i = 0; i < m_Pixels.Length; i++) m_Pixels[i] = Stored(colors[i]);
        }
        /// <summary>
        /// Empty here because nothing is drawn; in Unity it uploads the changed pixels to the GPU.
        /// </summary>
        public void Apply() { }

        // Reads the active render texture (its fill colour) into this texture at (destX, destY).
        public void ReadPixels(Rect source, int destX, int destY)
        {
            var rt = RenderTexture.active;
            Color c = rt != null ? rt.m_Fill : Color.black;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++) SetPixel(destX + x, destY + y, c);
        }

        Color Stored(Color c)
        {
            static float Q(float f) => MathF.Round(Mathf.Clamp01(f) * 255f) / 255f;
            return new Color(Q(c.r), Q(c.g), Q(c.b), m_Format == TextureFormat.RGB24 ? 1f : Q(c.a));
        }

        public byte[] EncodeToPNG()
        {
            bool alpha = m_Format != TextureFormat.RGB24;
            int bpp = alpha ? 4 : 3, stride = width * bpp + 1;
            var raw = new byte[stride * height];
            for (int row = 0; row < height; row++)
            {
                int y = height - 1 - row, o = row * stride;   // PNG rows run top to bottom
                raw[o++] = 0;
                for (int x = 0; x < width; x++)
                {
                    var c = m_Pixels[y * width + x];
                    raw[o++] = B(c.r); raw[o++] = B(c.g); raw[o++] = B(c.b);
                    if (alpha) raw[o++] = B(c.a);
                }
            }
            var png = new MemoryStream();
            png.Write(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A });
            var ihdr = new byte[13];
            BigEndian(ihdr, 0, (uint)width); BigEndian(ihdr, 4, (uint)height);
            ihdr[8] = 8; ihdr[9] = (byte)(alpha ? 6 : 2);
            Chunk(png, "IHDR", ihdr);
            var z = new MemoryStream();
            using (var zs = new ZLibStream(z, CompressionLevel.Optimal, true)) zs.Write(raw);
            Chunk(png, "IDAT", z.ToArray());
            Chunk(png, "IEND", Array.Empty<byte>());
            return png.ToArray();
        }

        static byte B(float f) => (byte)MathF.Round(Mathf.Clamp01(f) * 255f);
        static void BigEndian(byte[] b, int at, uint v) { b[at] = (byte)(v >> 24); b[at + 1] = (byte)(v >> 16); b[at + 2] = (byte)(v >> 8); b[at + 3] = (byte)v; }

        static void Chunk(Stream s, string type, byte[] data)
        {
            var head = new byte[8];
            BigEndian(head, 0, (uint)data.Length);
            for (int i = 0; i < 4; i++) head[4 + i] = (byte)type[i];
            s.Write(head);
            s.Write(data);
            uint crc = Crc(Crc(0xFFFFFFFFu, head, 4, 4), data, 0, data.Length) ^ 0xFFFFFFFFu;
            var tail = new byte[4];
            BigEndian(tail, 0, crc);
            s.Write(tail);
        }

        static uint[] s_CrcTable;
        static uint Crc(uint crc, byte[] b, int from, int count)
        {
            if (s_CrcTable == null)
            {
                var t = new uint[256];
                for (uint n = 0; n < 256; n++)
                {
                    uint c = n;
                    for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                    t[n] = c;
                }
                s_CrcTable = t;
            }
            for (int i = from; i < from + count; i++) crc = s_CrcTable[(crc ^ b[i]) & 0xFF] ^ (crc >> 8);
            return crc;
        }
    }

    public class Font : Object { }

    public class TextMesh : Component
    {
        public string text { get; set; } = "";
    }

    public enum WrapMode { Default = 0, Once = 1, Loop = 2, PingPong = 4, ClampForever = 8 }

    // An animation with no clips: every lookup answers null.
    public class Animation : Behaviour
    {
        public AnimationState this[string name] => null;
        public void CrossFade(string animation, float fadeLength) { }
    }

    public sealed class AnimationState
    {
        AnimationState() { }
        public WrapMode wrapMode { get; set; }
        public float time { get; set; }
        public float normalizedTime { get; set; }
        public float speed { get; set; } = 1f;
        public float length => 0f;
    }
}
