// Stand-in of the engine's rendering objects. Nothing is drawn: materials, shaders, textures,
// meshes, renderers, cameras and lights only keep what is set on them, so a run can read it back.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, ARGB4444 = 2, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, R16 = 9, RGBAHalf = 17, RGBAFloat = 20, BGRA32 = 14 }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Default = 7, DefaultHDR = 9, ARGBFloat = 11, R8 = 16 }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum LightType { Spot, Directional, Point, Area = 3, Rectangle = 3, Disc = 4 }
    public enum LightShadows { None, Hard, Soft }
    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }
    public enum DepthTextureMode { None = 0, Depth = 1, DepthNormals = 2, MotionVectors = 4 }
    public enum MaterialGlobalIlluminationFlags { None = 0, RealtimeEmissive = 1, BakedEmissive = 2, EmissiveIsBlack = 4, AnyEmissive = 3 }
    public enum LineTextureMode { Stretch, Tile, DistributePerSegment, RepeatPerSegment }
    public enum LineAlignment { View, Local, TransformZ = 1 }
    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }
    public enum SpriteMeshType { FullRect, Tight }
    public enum SpriteDrawMode { Simple, Sliced, Tiled }
    public enum FullScreenMode { ExclusiveFullScreen, FullScreenWindow, MaximizedWindow, Windowed }
    public enum CursorLockMode { None, Locked, Confined }
    public enum CameraType { Game = 1, SceneView = 2, Preview = 4, VR = 8, Reflection = 16 }
    public enum ColorSpace { Uninitialized = -1, Gamma = 0, Linear = 1 }

    public class Shader : Object
    {
        private static readonly Dictionary<string, Shader> s_Shaders = new Dictionary<string, Shader>();
        private static readonly Dictionary<string, int> s_Ids = new Dictionary<string, int>();
        private static readonly Dictionary<string, object> s_Globals = new Dictionary<string, object>();
        /// <summary>Shader names the host ships (set by the host before the plugins start).</summary>
        public static readonly HashSet<string> Available = new HashSet<string>();
        public bool isSupported { get { return true; } }
        public int renderQueue { get; set; } = 2000;
        public static Shader Find(string name)
        {
            if (name == null || !Available.Contains(name)) return null;
            if (!s_Shaders.TryGetValue(name, out Shader s) || s == null) { s = new Shader { name = name }; s_Shaders[name] = s; }
            return s;
        }
        public static int PropertyToID(string name)
        {
            lock (s_Ids) { if (!s_Ids.TryGetValue(name, out int id)) { id = s_Ids.Count + 1; s_Ids[name] = id; } return id; }
        }
        internal static string NameOf(int id) { lock (s_Ids) foreach (var p in s_Ids) if (p.Value == id) return p.Key; return "#" + id; }
        public static void SetGlobalFloat(string name, float value) { s_Globals[name] = value; }
        public static void SetGlobalFloat(int id, float value) { s_Globals[NameOf(id)] = value; }
        public static void SetGlobalColor(string name, Color value) { s_Globals[name] = value; }
        public static void SetGlobalVector(string name, Vector4 value) { s_Globals[name] = value; }
        public static void SetGlobalTexture(string name, Texture value) { s_Globals[name] = value; }
        public static float GetGlobalFloat(string name) { return s_Globals.TryGetValue(name, out object v) && v is float f ? f : 0f; }
        public static void EnableKeyword(string keyword) { s_Globals["kw:" + keyword] = true; }
        public static void DisableKeyword(string keyword) { s_Globals.Remove("kw:" + keyword); }
        public static bool IsKeywordEnabled(string keyword) { return s_Globals.ContainsKey("kw:" + keyword); }
    }

    public class Material : Object
    {
        [NonSerialized] internal Dictionary<string, object> m_Props = new Dictionary<string, object>();
        [NonSerialized] internal HashSet<string> m_Keywords = new HashSet<string>();
        private Shader m_Shader;
        public int renderQueue = -1;
        public MaterialGlobalIlluminationFlags globalIlluminationFlags;
        public bool enableInstancing;
        public bool doubleSidedGI;

        public Material(Shader shader) { m_Shader = shader; name = shader != null ? shader.name : ""; }
        public Material(Material source)
        {
            m_Shader = source.m_Shader; name = source.name; renderQueue = source.renderQueue;
            m_Props = new Dictionary<string, object>(source.m_Props); m_Keywords = new HashSet<string>(source.m_Keywords);
        }
        public Shader shader { get { return m_Shader; } set { m_Shader = value; } }
        public Color color { get { return GetColor("_Color"); } set { SetColor("_Color", value); } }
        public Texture mainTexture { get { return GetTexture("_MainTex"); } set { SetTexture("_MainTex", value); } }
        public Vector2 mainTextureOffset { get { return GetTextureOffset("_MainTex"); } set { SetTextureOffset("_MainTex", value); } }
        public Vector2 mainTextureScale { get { return GetTextureScale("_MainTex"); } set { SetTextureScale("_MainTex", value); } }
        public string[] shaderKeywords { get { return new List<string>(m_Keywords).ToArray(); } set { m_Keywords = new HashSet<string>(value ?? new string[0]); } }
        public int passCount { get { return 1; } }

        public bool HasProperty(string name) { return m_Shader != null || m_Props.ContainsKey(name); }
        public bool HasProperty(int id) { return HasProperty(Shader.NameOf(id)); }
        private T Get<T>(string key, T fallback) { return m_Props.TryGetValue(key, out object v) && v is T t ? t : fallback; }

        public void SetColor(string name, Color value) { m_Props[name] = value; }
        public void SetColor(int id, Color value) { SetColor(Shader.NameOf(id), value); }
        public Color GetColor(string name) { return Get(name, name == "_Color" || name == "_TintColor" ? Color.white : Color.clear); }
        public Color GetColor(int id) { return GetColor(Shader.NameOf(id)); }
        public void SetFloat(string name, float value) { m_Props[name] = value; }
        public void SetFloat(int id, float value) { SetFloat(Shader.NameOf(id), value); }
        public float GetFloat(string name) { return Get(name, 0f); }
        public float GetFloat(int id) { return GetFloat(Shader.NameOf(id)); }
        public void SetInt(string name, int value) { m_Props[name] = (float)value; }
        public void SetInt(int id, int value) { SetInt(Shader.NameOf(id), value); }
        public int GetInt(string name) { return (int)GetFloat(name); }
        public int GetInt(int id) { return GetInt(Shader.NameOf(id)); }
        public void SetInteger(string name, int value) { SetInt(name, value); }
        public void SetVector(string name, Vector4 value) { m_Props[name] = value; }
        public void SetVector(int id, Vector4 value) { SetVector(Shader.NameOf(id), value); }
        public Vector4 GetVector(string name) { return Get(name, Vector4.zero); }
        public Vector4 GetVector(int id) { return GetVector(Shader.NameOf(id)); }
        public void SetTexture(string name, Texture value) { m_Props[name] = value; }
        public void SetTexture(int id, Texture value) { SetTexture(Shader.NameOf(id), value); }
        public Texture GetTexture(string name) { return Get<Texture>(name, null); }
        public Texture GetTexture(int id) { return GetTexture(Shader.NameOf(id)); }
        public void SetTextureOffset(string name, Vector2 value) { m_Props[name + "_ST.offset"] = value; }
        public void SetTextureOffset(int id, Vector2 value) { SetTextureOffset(Shader.NameOf(id), value); }
        public Vector2 GetTextureOffset(string name) { return Get(name + "_ST.offset", Vector2.zero); }
        public Vector2 GetTextureOffset(int id) { return GetTextureOffset(Shader.NameOf(id)); }
        public void SetTextureScale(string name, Vector2 value) { m_Props[name + "_ST.scale"] = value; }
        public void SetTextureScale(int id, Vector2 value) { SetTextureScale(Shader.NameOf(id), value); }
        public Vector2 GetTextureScale(string name) { return Get(name + "_ST.scale", Vector2.one); }
        public Vector2 GetTextureScale(int id) { return GetTextureScale(Shader.NameOf(id)); }
        public void SetFloatArray(string name, float[] values) { m_Props[name] = values; }
        public void SetVectorArray(string name, Vector4[] values) { m_Props[name] = values; }
        public void SetColorArray(string name, Color[] values) { m_Props[name] = values; }
        public void SetMatrix(string name, Matrix4x4 value) { m_Props[name] = value; }
        public void EnableKeyword(string keyword) { m_Keywords.Add(keyword); }
        public void DisableKeyword(string keyword) { m_Keywords.Remove(keyword); }
        public bool IsKeywordEnabled(string keyword) { return m_Keywords.Contains(keyword); }
        public void SetOverrideTag(string tag, string value) { m_Props["tag:" + tag] = value; }
        public string GetTag(string tag, bool searchFallbacks, string defaultValue = "") { return Get("tag:" + tag, defaultValue); }
        public void CopyPropertiesFromMaterial(Material mat) { foreach (var p in mat.m_Props) m_Props[p.Key] = p.Value; }
        public void Lerp(Material start, Material end, float t) { color = Color.Lerp(start.color, end.color, t); }
        public bool SetPass(int pass) { return true; }
        public string[] GetTexturePropertyNames() { var l = new List<string>(); foreach (var p in m_Props) if (p.Value is Texture) l.Add(p.Key); return l.ToArray(); }
        public void GetTexturePropertyNameIDs(List<int> outNames) { outNames.Clear(); foreach (string n in GetTexturePropertyNames()) outNames.Add(Shader.PropertyToID(n)); }
    }

    public class MaterialPropertyBlock
    {
        internal readonly Dictionary<string, object> Props = new Dictionary<string, object>();
        public bool isEmpty { get { return Props.Count == 0; } }
        public void Clear() { Props.Clear(); }
        public void SetColor(string name, Color value) { Props[name] = value; }
        public void SetColor(int id, Color value) { Props[Shader.NameOf(id)] = value; }
        public Color GetColor(string name) { return Props.TryGetValue(name, out object v) && v is Color c ? c : Color.clear; }
        public Color GetColor(int id) { return GetColor(Shader.NameOf(id)); }
        public void SetFloat(string name, float value) { Props[name] = value; }
        public void SetFloat(int id, float value) { Props[Shader.NameOf(id)] = value; }
        public float GetFloat(string name) { return Props.TryGetValue(name, out object v) && v is float f ? f : 0f; }
        public float GetFloat(int id) { return GetFloat(Shader.NameOf(id)); }
        public void SetVector(string name, Vector4 value) { Props[name] = value; }
        public void SetVector(int id, Vector4 value) { Props[Shader.NameOf(id)] = value; }
        public Vector4 GetVector(string name) { return Props.TryGetValue(name, out object v) && v is Vector4 f ? f : Vector4.zero; }
        public Vector4 GetVector(int id) { return GetVector(Shader.NameOf(id)); }
        public void SetTexture(string name, Texture value) { Props[name] = value; }
        public void SetTexture(int id, Texture value) { Props[Shader.NameOf(id)] = value; }
    }

    public class Texture : Object
    {
        public int width = 4, height = 4;
        public FilterMode filterMode = FilterMode.Bilinear;
        public TextureWrapMode wrapMode;
        public TextureWrapMode wrapModeU, wrapModeV;
        public int anisoLevel = 1;
        public float mipMapBias;
        public int mipmapCount { get { return 1; } }
        public Rendering.TextureDimension dimension = Rendering.TextureDimension.Tex2D;
        /// <summary>Counts the changes of the texture's contents (Apply, Blit and draws into it).</summary>
        public uint updateCount { get; internal set; }
        public Vector2 texelSize { get { return new Vector2(1f / Math.Max(1, width), 1f / Math.Max(1, height)); } }
        public IntPtr GetNativeTexturePtr() { return IntPtr.Zero; }
    }

    public class Texture2D : Texture
    {
        [NonSerialized] private Color[] m_Pixels;
        public TextureFormat format = TextureFormat.RGBA32;
        public bool isReadable { get { return true; } }
        private static Texture2D s_White, s_Black, s_Gray;
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            this.width = Math.Max(1, width); this.height = Math.Max(1, height); format = textureFormat;
            m_Pixels = new Color[this.width * this.height];
        }
        public static Texture2D whiteTexture { get { return s_White ?? (s_White = Filled(Color.white, "WhiteTexture")); } }
        public static Texture2D blackTexture { get { return s_Black ?? (s_Black = Filled(Color.black, "BlackTexture")); } }
        public static Texture2D grayTexture { get { return s_Gray ?? (s_Gray = Filled(Color.gray, "GrayTexture")); } }
        private static Texture2D Filled(Color c, string n) { var t = new Texture2D(4, 4) { name = n }; for (int i = 0; i < t.m_Pixels.Length; i++) t.m_Pixels[i] = c; return t; }
        public void SetPixel(int x, int y, Color c) { if (x >= 0 && y >= 0 && x < width && y < height) m_Pixels[y * width + x] = c; }
        public Color GetPixel(int x, int y) { x = Mathf.Clamp(x, 0, width - 1); y = Mathf.Clamp(y, 0, height - 1); return m_Pixels[y * width + x]; }
        public Color GetPixelBilinear(float u, float v) { return GetPixel((int)(u * width), (int)(v * height)); }
        public void SetPixels(Color[] colors) { if (colors != null) Array.Copy(colors, m_Pixels, Math.Min(colors.Length, m_Pixels.Length)); }
        public void SetPixels(int x, int y, int w, int h, Color[] colors) { for (int j = 0; j < h; j++) for (int i = 0; i < w; i++) SetPixel(x + i, y + j, colors[j * w + i]); }
        public Color[] GetPixels() { return (Color[])m_Pixels.Clone(); }
        public void SetPixels32(Color32[] colors) { for (int i = 0; i < Math.Min(colors.Length, m_Pixels.Length); i++) m_Pixels[i] = colors[i]; }
        public Color32[] GetPixels32() { var r = new Color32[m_Pixels.Length]; for (int i = 0; i < r.Length; i++) r[i] = m_Pixels[i]; return r; }
        public void Apply() { updateCount++; }
        public void Apply(bool updateMipmaps) { updateCount++; }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { updateCount++; }
        public bool Resize(int w, int h) { return Reinitialize(w, h); }
        public bool Reinitialize(int w, int h) { width = Math.Max(1, w); height = Math.Max(1, h); m_Pixels = new Color[width * height]; return true; }
        public void ReadPixels(Rect source, int destX, int destY) { }
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps) { }
        public byte[] EncodeToPNG() { return new byte[0]; }
        public byte[] GetRawTextureData() { return new byte[width * height * 4]; }
        public void LoadRawTextureData(byte[] data) { }
        /// <summary>Image decoding is not part of the stand-in: the texture keeps its size and gets the byte count as a 1-row width.</summary>
        internal bool LoadImageBytes(byte[] data) { return data != null && data.Length > 0; }
    }

    public static class ImageConversion
    {
        public static bool LoadImage(this Texture2D tex, byte[] data) { return tex.LoadImageBytes(data); }
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable) { return tex.LoadImageBytes(data); }
        public static byte[] EncodeToPNG(this Texture2D tex) { return new byte[0]; }
    }

    public class Cubemap : Texture { }
    public class Texture3D : Texture { }

    public struct RenderTextureDescriptor
    {
        public int width, height, depthBufferBits, msaaSamples;
        public bool useMipMap, autoGenerateMips, sRGB;
        public RenderTextureFormat colorFormat;
        public RenderTextureDescriptor(int width, int height) { this.width = width; this.height = height; depthBufferBits = 0; msaaSamples = 1; colorFormat = RenderTextureFormat.Default; }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }
        public int depth;
        public RenderTextureFormat format;
        public bool useMipMap, autoGenerateMips;
        public int antiAliasing = 1;
        public bool enableRandomWrite;
        public bool sRGB;
        public RenderTexture(int width, int height, int depth) { this.width = width; this.height = height; this.depth = depth; }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) : this(width, height, depth) { this.format = format; }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite rw) : this(width, height, depth, format) { }
        public RenderTexture(RenderTextureDescriptor d) : this(d.width, d.height, d.depthBufferBits, d.colorFormat) { useMipMap = d.useMipMap; autoGenerateMips = d.autoGenerateMips; sRGB = d.sRGB; antiAliasing = d.msaaSamples; }
        public RenderTextureDescriptor descriptor { get { return new RenderTextureDescriptor(width, height) { colorFormat = format, depthBufferBits = depth, useMipMap = useMipMap, autoGenerateMips = autoGenerateMips, sRGB = sRGB, msaaSamples = antiAliasing }; } }
        public bool Create() { return true; }
        public void Release() { }
        public bool IsCreated() { return true; }
        public void DiscardContents() { }
        public static RenderTexture GetTemporary(int width, int height) { return new RenderTexture(width, height, 0); }
        public static RenderTexture GetTemporary(int width, int height, int depth) { return new RenderTexture(width, height, depth); }
        public static RenderTexture GetTemporary(int width, int height, int depth, RenderTextureFormat format) { return new RenderTexture(width, height, depth, format); }
        public static RenderTexture GetTemporary(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite rw) { return new RenderTexture(width, height, depth, format); }
        public static RenderTexture GetTemporary(RenderTextureDescriptor d) { return new RenderTexture(d); }
        public static void ReleaseTemporary(RenderTexture temp) { }
    }

    public class Mesh : Object
    {
        private Vector3[] m_Vertices = new Vector3[0];
        private int[] m_Triangles = new int[0];
        public Vector3[] normals = new Vector3[0];
        public Vector4[] tangents = new Vector4[0];
        public Vector2[] uv = new Vector2[0];
        public Vector2[] uv2 = new Vector2[0];
        public Color[] colors = new Color[0];
        public Color32[] colors32 = new Color32[0];
        public BoneWeight[] boneWeights = new BoneWeight[0];
        public Matrix4x4[] bindposes = new Matrix4x4[0];
        private Bounds m_Bounds = new Bounds(Vector3.zero, Vector3.one);
        public Rendering.IndexFormat indexFormat;
        public bool isReadable { get { return true; } }
        public int subMeshCount { get; set; } = 1;
        public Vector3[] vertices { get { return (Vector3[])m_Vertices.Clone(); } set { m_Vertices = value ?? new Vector3[0]; RecalculateBounds(); } }
        public int[] triangles { get { return (int[])m_Triangles.Clone(); } set { m_Triangles = value ?? new int[0]; } }
        public int vertexCount { get { return m_Vertices.Length; } }
        public Bounds bounds { get { return m_Bounds; } set { m_Bounds = value; } }
        public void Clear() { Clear(true); }
        public void Clear(bool keepVertexLayout) { m_Vertices = new Vector3[0]; m_Triangles = new int[0]; normals = new Vector3[0]; uv = new Vector2[0]; colors = new Color[0]; }
        public void SetVertices(List<Vector3> v) { vertices = v.ToArray(); }
        public void SetVertices(Vector3[] v) { vertices = v; }
        public void GetVertices(List<Vector3> into) { into.Clear(); into.AddRange(m_Vertices); }
        public void SetNormals(List<Vector3> n) { normals = n.ToArray(); }
        public void SetTangents(List<Vector4> t) { tangents = t.ToArray(); }
        public void SetColors(List<Color> c) { colors = c.ToArray(); }
        public void SetColors(List<Color32> c) { colors32 = c.ToArray(); }
        public void SetColors(Color[] c) { colors = c; }
        public void SetUVs(int channel, List<Vector2> u) { if (channel == 0) uv = u.ToArray(); else uv2 = u.ToArray(); }
        public void SetUVs(int channel, List<Vector3> u) { }
        public void SetUVs(int channel, List<Vector4> u) { }
        public void SetUVs(int channel, Vector2[] u) { if (channel == 0) uv = u; else uv2 = u; }
        public void SetTriangles(List<int> t, int submesh) { m_Triangles = t.ToArray(); }
        public void SetTriangles(List<int> t, int submesh, bool calculateBounds) { m_Triangles = t.ToArray(); }
        public void SetTriangles(int[] t, int submesh) { m_Triangles = t; }
        public void SetTriangles(int[] t, int submesh, bool calculateBounds) { m_Triangles = t; }
        public int[] GetTriangles(int submesh) { return triangles; }
        public void SetIndices(int[] indices, MeshTopology topology, int submesh) { m_Triangles = indices; }
        public void SetIndices(List<int> indices, MeshTopology topology, int submesh) { m_Triangles = indices.ToArray(); }
        public void SetIndices(int[] indices, MeshTopology topology, int submesh, bool calculateBounds) { m_Triangles = indices; }
        public int[] GetIndices(int submesh) { return triangles; }
        public void RecalculateBounds()
        {
            if (m_Vertices.Length == 0) { m_Bounds = new Bounds(Vector3.zero, Vector3.zero); return; }
            Bounds b = new Bounds(m_Vertices[0], Vector3.zero);
            foreach (Vector3 v in m_Vertices) b.Encapsulate(v);
            m_Bounds = b;
        }
        public void RecalculateNormals() { normals = new Vector3[m_Vertices.Length]; for (int i = 0; i < normals.Length; i++) normals[i] = Vector3.up; }
        public void RecalculateTangents() { tangents = new Vector4[m_Vertices.Length]; }
        public void MarkDynamic() { }
        public void UploadMeshData(bool markNoLongerReadable) { }
        public void Optimize() { }
        public void CombineMeshes(CombineInstance[] combine) { CombineMeshes(combine, true, true); }
        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes, bool useMatrices)
        {
            var verts = new List<Vector3>(); var tris = new List<int>();
            foreach (CombineInstance ci in combine)
            {
                if (ci.mesh == null) continue;
                int offset = verts.Count;
                foreach (Vector3 v in ci.mesh.m_Vertices) verts.Add(useMatrices ? ci.transform.MultiplyPoint3x4(v) : v);
                foreach (int t in ci.mesh.m_Triangles) tris.Add(t + offset);
            }
            m_Vertices = verts.ToArray(); m_Triangles = tris.ToArray(); RecalculateBounds();
        }
    }

    public struct CombineInstance { public Mesh mesh; public Matrix4x4 transform; public int subMeshIndex; }
    public struct BoneWeight { public int boneIndex0, boneIndex1, boneIndex2, boneIndex3; public float weight0, weight1, weight2, weight3; }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
        public Mesh mesh
        {
            get { if (sharedMesh != null && !m_Owned) { sharedMesh = Instantiate(sharedMesh); m_Owned = true; } return sharedMesh ?? (sharedMesh = new Mesh()); }
            set { sharedMesh = value; m_Owned = true; }
        }
        [NonSerialized] private bool m_Owned;
    }

    public class Renderer : Component
    {
        private bool m_Enabled = true;
        private Material[] m_Materials = new Material[0];
        [NonSerialized] private bool m_Instanced;
        [NonSerialized] private readonly MaterialPropertyBlock m_Block = new MaterialPropertyBlock();
        public Rendering.ShadowCastingMode shadowCastingMode = Rendering.ShadowCastingMode.On;
        public bool receiveShadows = true;
        public int sortingOrder;
        public int sortingLayerID;
        public string sortingLayerName = "Default";
        public int rendererPriority;
        public bool allowOcclusionWhenDynamic = true;
        public Rendering.LightProbeUsage lightProbeUsage;
        public Rendering.ReflectionProbeUsage reflectionProbeUsage;
        public MotionVectorGenerationMode motionVectorGenerationMode;
        public uint renderingLayerMask = 1;
        public int lightmapIndex = -1;
        public bool forceRenderingOff;
        public bool enabled { get { return m_Enabled; } set { m_Enabled = value; } }
        public bool isVisible { get { return m_Enabled && gameObject.activeInHierarchy; } }
        public virtual Bounds bounds { get { return new Bounds(transform.position, transform.lossyScale); } }
        public Bounds localBounds { get { return new Bounds(Vector3.zero, Vector3.one); } set { } }
        public Material sharedMaterial { get { return m_Materials.Length > 0 ? m_Materials[0] : null; } set { if (m_Materials.Length == 0) m_Materials = new Material[1]; m_Materials[0] = value; } }
        public Material[] sharedMaterials { get { return (Material[])m_Materials.Clone(); } set { m_Materials = value != null ? (Material[])value.Clone() : new Material[0]; m_Instanced = false; } }
        public Material material
        {
            get { MakeInstances(); return m_Materials.Length > 0 ? m_Materials[0] : null; }
            set { sharedMaterial = value; m_Instanced = true; }
        }
        public Material[] materials
        {
            get { MakeInstances(); return (Material[])m_Materials.Clone(); }
            set { sharedMaterials = value; m_Instanced = true; }
        }
        private void MakeInstances()
        {
            if (m_Instanced) return;
            m_Instanced = true;
            for (int i = 0; i < m_Materials.Length; i++)
                if (m_Materials[i] != null) { var m = new Material(m_Materials[i]); m.name = m_Materials[i].name + " (Instance)"; m_Materials[i] = m; }
        }
        public void GetSharedMaterials(List<Material> m) { m.Clear(); m.AddRange(m_Materials); }
        public void GetMaterials(List<Material> m) { m.Clear(); m.AddRange(materials); }
        public void SetPropertyBlock(MaterialPropertyBlock properties) { m_Block.Clear(); if (properties != null) foreach (var p in properties.Props) m_Block.Props[p.Key] = p.Value; }
        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex) { SetPropertyBlock(properties); }
        public void GetPropertyBlock(MaterialPropertyBlock dest) { dest.Clear(); foreach (var p in m_Block.Props) dest.Props[p.Key] = p.Value; }
        public void GetPropertyBlock(MaterialPropertyBlock dest, int materialIndex) { GetPropertyBlock(dest); }
        public bool HasPropertyBlock() { return !m_Block.isEmpty; }
    }

    public enum MotionVectorGenerationMode { Camera, Object, ForceNoMotion }

    public class MeshRenderer : Renderer
    {
        public Mesh additionalVertexStreams;
        public override Bounds bounds
        {
            get { MeshFilter f = GetComponent<MeshFilter>(); Bounds b = f != null && f.sharedMesh != null ? f.sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.one); return new Bounds(transform.TransformPoint(b.center), Vector3.Scale(b.size, transform.lossyScale)); }
        }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
        public Transform[] bones = new Transform[0];
        public Transform rootBone;
        public bool updateWhenOffscreen;
        public SkinQuality quality;
        public void BakeMesh(Mesh mesh) { if (sharedMesh != null) { mesh.vertices = sharedMesh.vertices; mesh.triangles = sharedMesh.triangles; } }
        public void BakeMesh(Mesh mesh, bool useScale) { BakeMesh(mesh); }
        public float GetBlendShapeWeight(int index) { return 0f; }
        public void SetBlendShapeWeight(int index, float value) { }
    }
    public enum SkinQuality { Auto, Bone1, Bone2, Bone4 = 4 }

    public class SpriteRenderer : Renderer
    {
        public Sprite sprite;
        public Color color = Color.white;
        public bool flipX, flipY;
        public SpriteDrawMode drawMode;
        public Vector2 size = Vector2.one;
    }

    public class LineRenderer : Renderer
    {
        private Vector3[] m_Positions = new Vector3[2];
        public float startWidth = 1f, endWidth = 1f;
        public Color startColor = Color.white, endColor = Color.white;
        public bool useWorldSpace = true;
        public bool loop;
        public int numCapVertices, numCornerVertices;
        public LineTextureMode textureMode;
        public LineAlignment alignment;
        public Gradient colorGradient = new Gradient();
        public AnimationCurve widthCurve = AnimationCurve.Constant(0, 1, 1);
        public float widthMultiplier = 1f;
        public bool generateLightingData;
        public float shadowBias;
        public int positionCount { get { return m_Positions.Length; } set { Array.Resize(ref m_Positions, Math.Max(0, value)); } }
        public void SetPosition(int index, Vector3 position) { m_Positions[index] = position; }
        public Vector3 GetPosition(int index) { return m_Positions[index]; }
        public void SetPositions(Vector3[] positions) { for (int i = 0; i < positions.Length && i < m_Positions.Length; i++) m_Positions[i] = positions[i]; }
        public int GetPositions(Vector3[] positions) { int n = Math.Min(positions.Length, m_Positions.Length); Array.Copy(m_Positions, positions, n); return n; }
        public void SetVertexCount(int count) { positionCount = count; }
        public void SetWidth(float start, float end) { startWidth = start; endWidth = end; }
        public void SetColors(Color start, Color end) { startColor = start; endColor = end; }
        public void BakeMesh(Mesh mesh, bool useTransform = false) { mesh.vertices = (Vector3[])m_Positions.Clone(); }
        public void BakeMesh(Mesh mesh, Camera camera, bool useTransform = false) { BakeMesh(mesh, useTransform); }
    }

    public class TrailRenderer : Renderer
    {
        public float time = 5f;
        public float startWidth = 1f, endWidth = 1f, widthMultiplier = 1f;
        public Color startColor = Color.white, endColor = Color.white;
        public Gradient colorGradient = new Gradient();
        public AnimationCurve widthCurve = AnimationCurve.Constant(0, 1, 1);
        public float minVertexDistance = 0.1f;
        public bool autodestruct, emitting = true;
        public int numCapVertices, numCornerVertices;
        public LineTextureMode textureMode;
        public LineAlignment alignment;
        public bool generateLightingData;
        public int positionCount { get { return 0; } }
        public void Clear() { }
        public void AddPosition(Vector3 position) { }
        public int GetPositions(Vector3[] positions) { return 0; }
    }

    public class Sprite : Object
    {
        public Texture2D texture;
        public Rect rect;
        public Vector2 pivot;
        public float pixelsPerUnit = 100f;
        public Bounds bounds { get { return new Bounds(Vector3.zero, new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0)); } }
        public Rect textureRect { get { return rect; } }
        public Vector4 border;
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) { return Create(texture, rect, pivot, 100f); }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) { return new Sprite { texture = texture, rect = rect, pivot = pivot, pixelsPerUnit = pixelsPerUnit, name = texture != null ? texture.name : "" }; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType) { return Create(texture, rect, pivot, pixelsPerUnit); }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border) { var s = Create(texture, rect, pivot, pixelsPerUnit); s.border = border; return s; }
    }

    public class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);
        public static CameraCallback onPreCull, onPreRender, onPostRender;
        public float fieldOfView = 60f;
        public float nearClipPlane = 0.3f, farClipPlane = 1000f;
        public bool orthographic;
        public float orthographicSize = 5f;
        public float depth;
        public int cullingMask = -1;
        public Color backgroundColor = new Color(0.19f, 0.3f, 0.47f, 0f);
        public CameraClearFlags clearFlags = CameraClearFlags.Skybox;
        public RenderTexture targetTexture;
        public bool allowHDR = true, allowMSAA = true, useOcclusionCulling = true;
        public DepthTextureMode depthTextureMode;
        public Rect rect = new Rect(0, 0, 1, 1);
        public CameraType cameraType = CameraType.Game;
        public float aspect { get { return (float)Screen.width / Math.Max(1, Screen.height); } set { } }
        public int pixelWidth { get { return Screen.width; } }
        public int pixelHeight { get { return Screen.height; } }
        public Rect pixelRect { get { return new Rect(0, 0, Screen.width, Screen.height); } set { } }
        public Matrix4x4 worldToCameraMatrix { get { return transform.worldToLocalMatrix; } set { } }
        public Matrix4x4 cameraToWorldMatrix { get { return transform.localToWorldMatrix; } }
        public Matrix4x4 projectionMatrix { get; set; } = Matrix4x4.identity;
        public Vector3 velocity { get { return Vector3.zero; } }
        public int eventMask = -1;
        public static Camera main
        {
            get { foreach (Camera c in allCameras) if (c.CompareTag("MainCamera")) return c; return null; }
        }
        public static Camera current { get { return main; } }
        public static Camera[] allCameras
        {
            get
            {
                var l = new List<Camera>();
                foreach (Object o in Engine.Search(typeof(Camera), false)) if (((Camera)o).enabled) l.Add((Camera)o);
                return l.ToArray();
            }
        }
        public static int allCamerasCount { get { return allCameras.Length; } }
        public static int GetAllCameras(Camera[] cameras) { Camera[] all = allCameras; int n = Math.Min(all.Length, cameras.Length); Array.Copy(all, cameras, n); return n; }
        public void Render() { }
        public void ResetProjectionMatrix() { }
        public void ResetWorldToCameraMatrix() { }
        public void ResetAspect() { }
        public void CopyFrom(Camera other) { fieldOfView = other.fieldOfView; nearClipPlane = other.nearClipPlane; farClipPlane = other.farClipPlane; orthographic = other.orthographic; cullingMask = other.cullingMask; }
        public Vector3 WorldToScreenPoint(Vector3 p)
        {
            Vector3 local = transform.InverseTransformPoint(p);
            float z = local.z;
            float scale = z > 1e-4f ? Screen.height * 0.5f / ((float)Math.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad) * z) : 0f;
            return new Vector3(Screen.width * 0.5f + local.x * scale, Screen.height * 0.5f + local.y * scale, z);
        }
        public Vector3 WorldToViewportPoint(Vector3 p) { Vector3 s = WorldToScreenPoint(p); return new Vector3(s.x / Screen.width, s.y / Screen.height, s.z); }
        public Vector3 ScreenToWorldPoint(Vector3 s)
        {
            float t = (float)Math.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad) * s.z / (Screen.height * 0.5f);
            return transform.TransformPoint(new Vector3((s.x - Screen.width * 0.5f) * t, (s.y - Screen.height * 0.5f) * t, s.z));
        }
        public Vector3 ViewportToWorldPoint(Vector3 v) { return ScreenToWorldPoint(new Vector3(v.x * Screen.width, v.y * Screen.height, v.z)); }
        public Vector3 ScreenToViewportPoint(Vector3 s) { return new Vector3(s.x / Screen.width, s.y / Screen.height, s.z); }
        public Vector3 ViewportToScreenPoint(Vector3 v) { return new Vector3(v.x * Screen.width, v.y * Screen.height, v.z); }
        public Ray ScreenPointToRay(Vector3 s) { Vector3 far = ScreenToWorldPoint(new Vector3(s.x, s.y, 1f)); return new Ray(transform.position, far - transform.position); }
        public Ray ViewportPointToRay(Vector3 v) { return ScreenPointToRay(ViewportToScreenPoint(v)); }
    }

    public class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public Color color = Color.white;
        public float intensity = 1f;
        public float range = 10f;
        public float spotAngle = 30f;
        public float bounceIntensity = 1f;
        public LightShadows shadows;
        public float shadowStrength = 1f;
        public int cullingMask = -1;
        public LightRenderMode renderMode;
        public float colorTemperature = 6570f;
        public bool useColorTemperature;
    }
    public enum LightRenderMode { Auto, ForcePixel, ForceVertex }

    public class LODGroup : Component
    {
        public LOD[] GetLODs() { return new LOD[0]; }
        public void SetLODs(LOD[] lods) { }
        public void ForceLOD(int index) { }
        public bool enabled { get; set; } = true;
    }
    public struct LOD { public float screenRelativeTransitionHeight; public Renderer[] renderers; }

    public class Projector : Behaviour { public Material material; }
    public class Skybox : Behaviour { public Material material; }
    public class ReflectionProbe : Behaviour { public float intensity = 1f; }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
        public static float dpi { get { return 96f; } }
        public static bool fullScreen { get; set; }
        public static FullScreenMode fullScreenMode { get; set; }
        public static Resolution currentResolution { get { return new Resolution { width = width, height = height, refreshRate = 60 }; } }
        public static Resolution[] resolutions { get { return new[] { currentResolution }; } }
        public static void SetResolution(int w, int h, bool full) { width = w; height = h; fullScreen = full; }
    }
    public struct Resolution { public int width, height, refreshRate; }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }
        public static void SetCursor(Texture2D texture, Vector2 hotspot, CursorMode mode) { }
    }
    public enum CursorMode { Auto, ForceSoftware }

    public static class RenderSettings
    {
        public static Color ambientLight = Color.gray;
        public static float ambientIntensity = 1f;
        public static bool fog;
        public static Color fogColor = Color.gray;
        public static float fogDensity = 0.01f, fogStartDistance, fogEndDistance = 300f;
        public static Material skybox;
        public static Light sun;
        public static Color ambientSkyColor = Color.gray, ambientEquatorColor = Color.gray, ambientGroundColor = Color.gray;
        public static Rendering.AmbientMode ambientMode;
        public static float reflectionIntensity = 1f;
    }

    public static class QualitySettings
    {
        public static int vSyncCount { get; set; }
        public static int antiAliasing { get; set; }
        public static float shadowDistance { get; set; } = 150f;
        public static float lodBias { get; set; } = 1f;
        public static int pixelLightCount { get; set; } = 4;
        public static int GetQualityLevel() { return 0; }
        public static void SetQualityLevel(int index) { }
        public static string[] names { get { return new[] { "Default" }; } }
        public static ShadowQuality shadows { get; set; }
        public static ColorSpace activeColorSpace { get; set; } = ColorSpace.Linear;
    }
    public enum ShadowQuality { Disable, HardOnly, All }

    public static class SystemInfo
    {
        public static string deviceModel { get { return "host"; } }
        public static string graphicsDeviceName { get { return "none"; } }
        public static int systemMemorySize { get { return 8192; } }
        public static int graphicsMemorySize { get { return 1024; } }
        public static int processorCount { get { return Environment.ProcessorCount; } }
        public static string operatingSystem { get { return Environment.OSVersion.ToString(); } }
        public static bool supportsComputeShaders { get { return false; } }
        public static bool SupportsRenderTextureFormat(RenderTextureFormat f) { return true; }
        public static bool SupportsTextureFormat(TextureFormat f) { return true; }
        public static int maxTextureSize { get { return 16384; } }
        public static bool graphicsUVStartsAtTop { get { return false; } }
    }

    public static class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest) { if (dest != null) dest.updateCount++; }
        public static void Blit(Texture source, RenderTexture dest, Material mat) { Blit(source, dest); }
        public static void Blit(Texture source, RenderTexture dest, Material mat, int pass) { Blit(source, dest); }
        public static void ExecuteCommandBuffer(Rendering.CommandBuffer buffer) { }
        public static void Blit(Texture source, Material mat) { }
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer) { }
        public static void DrawMesh(Mesh mesh, Vector3 position, Quaternion rotation, Material material, int layer) { }
        public static void DrawMeshNow(Mesh mesh, Matrix4x4 matrix) { }
        public static void DrawTexture(Rect screenRect, Texture texture) { }
        public static void CopyTexture(Texture src, Texture dst) { }
    }

    public static class GL
    {
        public const int LINES = 1, LINE_STRIP = 2, TRIANGLES = 4, TRIANGLE_STRIP = 5, QUADS = 7;
        public static bool sRGBWrite { get; set; }
        public static void PushMatrix() { }
        public static void PopMatrix() { }
        public static void LoadOrtho() { }
        public static void LoadPixelMatrix() { }
        public static void LoadIdentity() { }
        public static void MultMatrix(Matrix4x4 m) { }
        private static int s_Mode, s_Vertices;
        /// <summary>Line segments drawn by OnRenderObject in the last frame (nothing is drawn; they are counted).</summary>
        public static int LastFrameLines { get; private set; }
        internal static void BeginFrame() { s_Vertices = 0; }
        internal static void EndFrame() { LastFrameLines = s_Vertices / 2; }
        public static void Begin(int mode) { s_Mode = mode; }
        public static void End() { }
        public static void Color(Color c) { }
        public static void Vertex(Vector3 v) { if (s_Mode == LINES) s_Vertices++; }
        public static void Vertex3(float x, float y, float z) { if (s_Mode == LINES) s_Vertices++; }
        public static void TexCoord2(float x, float y) { }
        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor) { }
        public static void Flush() { }
    }

    public static class Resources
    {
        /// <summary>Assets the host registered by path.</summary>
        public static readonly Dictionary<string, Object> Registered = new Dictionary<string, Object>(StringComparer.OrdinalIgnoreCase);
        /// <summary>Registers an asset by path. Assets belong to no scene, so a GameObject asset's root leaves its scene.</summary>
        public static void Register(string path, Object asset)
        {
            Registered[path] = asset;
            GameObject go = asset as GameObject ?? (asset as Component)?.gameObject;
            if (go != null) go.transform.root.gameObject.MoveToScene(null);
        }
        public static T Load<T>(string path) where T : Object { return Registered.TryGetValue(path, out Object o) ? o as T : null; }
        public static Object Load(string path) { return Registered.TryGetValue(path, out Object o) ? o : null; }
        public static Object Load(string path, Type type) { Object o = Load(path); return o != null && type.IsInstanceOfType(o) ? o : null; }
        public static T[] LoadAll<T>(string path) where T : Object { var l = new List<T>(); foreach (var p in Registered) if (p.Key.StartsWith(path, StringComparison.OrdinalIgnoreCase) && p.Value is T t) l.Add(t); return l.ToArray(); }
        public static T[] FindObjectsOfTypeAll<T>() where T : Object { var l = new List<T>(); foreach (Object o in Engine.AllLive(typeof(T))) l.Add((T)o); return l.ToArray(); }
        public static Object[] FindObjectsOfTypeAll(Type type) { List<Object> all = Engine.AllLive(type); Array a = Array.CreateInstance(type, all.Count); for (int i = 0; i < all.Count; i++) a.SetValue(all[i], i); return (Object[])a; }
        public static void UnloadAsset(Object o) { }
        public static AsyncOperation UnloadUnusedAssets() { var op = new AsyncOperation(); op.Finish(); return op; }
    }
}

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }
    public enum TextureDimension { Unknown = -1, None = 0, Any = 1, Tex2D = 2, Tex3D = 3, Cube = 4, Tex2DArray = 5, CubeArray = 6 }
    public enum LightProbeUsage { Off, BlendProbes, UseProxyVolume = 4, CustomProvided = 8 }
    public enum ReflectionProbeUsage { Off, BlendProbes, BlendProbesAndSkybox, Simple }
    public enum AmbientMode { Skybox, Trilight, Flat = 3, Custom = 4 }
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum BlendMode { Zero, One, DstColor, SrcColor, OneMinusDstColor, SrcAlpha, OneMinusSrcColor, DstAlpha, OneMinusDstAlpha, SrcAlphaSaturate, OneMinusSrcAlpha }
    public enum CompareFunction { Disabled, Never, Less, Equal, LessEqual, Greater, NotEqual, GreaterEqual, Always }
    public enum CullMode { Off, Front, Back }
    public enum RenderQueue { Background = 1000, Geometry = 2000, AlphaTest = 2450, GeometryLast = 2500, Transparent = 3000, Overlay = 4000 }
    public enum BuiltinRenderTextureType { CameraTarget = 2, CurrentActive = 1 }
    public enum CameraEvent { BeforeImageEffects = 18, AfterImageEffects = 19, AfterEverything = 20, BeforeForwardOpaque = 2 }

    public struct RenderTargetIdentifier
    {
        public RenderTargetIdentifier(BuiltinRenderTextureType type) { }
        public RenderTargetIdentifier(Texture tex) { }
        public RenderTargetIdentifier(int id) { }
        public static implicit operator RenderTargetIdentifier(Texture tex) { return new RenderTargetIdentifier(tex); }
        public static implicit operator RenderTargetIdentifier(BuiltinRenderTextureType type) { return new RenderTargetIdentifier(type); }
        public static implicit operator RenderTargetIdentifier(int id) { return new RenderTargetIdentifier(id); }
    }

    public class CommandBuffer : IDisposable
    {
        public string name { get; set; }
        public int sizeInBytes { get { return 0; } }
        public void Clear() { }
        public void Release() { }
        public void Dispose() { }
        public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier dest) { }
        public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier dest, Material mat) { }
        public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier dest, Material mat, int pass) { }
        public void SetGlobalFloat(string name, float value) { }
        public void SetGlobalTexture(string name, RenderTargetIdentifier value) { }
        public void SetRenderTarget(RenderTargetIdentifier rt) { }
        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material) { }
        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex, int shaderPass) { }
        public void DrawRenderer(Renderer renderer, Material material) { }
        public void GetTemporaryRT(int nameID, int width, int height) { }
        public void ReleaseTemporaryRT(int nameID) { }
        public void BeginSample(string name) { }
        public void EndSample(string name) { }
    }

    public class Volume : MonoBehaviour { public float weight = 1f; public float priority; public bool isGlobal = true; }
}
