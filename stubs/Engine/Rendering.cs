// Stand-in for the engine: rendering data and components (Shader, Material, MaterialPropertyBlock, Mesh, MeshFilter,
// Renderer, MeshRenderer, SkinnedMeshRenderer, Camera, Light) and UnityEngine.Rendering (ShadowCastingMode, RenderPipelineManager).
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, string[]> s_Table = new Dictionary<string, string[]>();
        private static readonly Dictionary<string, Shader> s_Cache = new Dictionary<string, Shader>();
        internal string[] m_Properties = new string[0];

        static Shader()
        {
            string[] standard = { "_Color", "_MainTex", "_Cutoff", "_Glossiness", "_GlossMapScale", "_Metallic", "_MetallicGlossMap", "_BumpScale", "_BumpMap", "_OcclusionStrength", "_OcclusionMap", "_EmissionColor", "_EmissionMap", "_Mode", "_SrcBlend", "_DstBlend", "_ZWrite" };
            string[] hdrpLit = { "_BaseColor", "_BaseColorMap", "_Metallic", "_Smoothness", "_MaskMap", "_NormalMap", "_NormalScale", "_EmissiveColor", "_EmissiveColorMap", "_EmissiveIntensity", "_SurfaceType", "_BlendMode", "_SrcBlend", "_DstBlend", "_AlphaSrcBlend", "_AlphaDstBlend", "_ZWrite", "_ZTestTransparent", "_CullMode", "_DoubleSidedEnable", "_AlphaCutoffEnable", "_AlphaCutoff", "_TransparentDepthPrepassEnable", "_TransparentDepthPostpassEnable", "_TransparentBackfaceEnable", "_EnableBlendModePreserveSpecularLighting", "_EnableFogOnTransparent", "_Color", "_MainTex" };
            string[] hdrpUnlit = { "_UnlitColor", "_UnlitColorMap", "_EmissiveColor", "_EmissiveColorMap", "_SurfaceType", "_BlendMode", "_SrcBlend", "_DstBlend", "_AlphaSrcBlend", "_AlphaDstBlend", "_ZWrite", "_ZTestTransparent", "_CullMode", "_DoubleSidedEnable", "_AlphaCutoffEnable", "_AlphaCutoff", "_TransparentDepthPrepassEnable", "_TransparentDepthPostpassEnable", "_EnableFogOnTransparent", "_Color", "_MainTex" };
            string[] urpLit = { "_BaseColor", "_BaseMap", "_Cutoff", "_Smoothness", "_Metallic", "_BumpMap", "_EmissionColor", "_EmissionMap", "_Surface", "_Blend", "_SrcBlend", "_DstBlend", "_ZWrite", "_Cull", "_Color", "_MainTex" };
            string[] urpUnlit = { "_BaseColor", "_BaseMap", "_Cutoff", "_Surface", "_Blend", "_SrcBlend", "_DstBlend", "_ZWrite", "_Cull", "_Color", "_MainTex" };
            s_Table["Standard"] = standard;
            s_Table["Standard (Specular setup)"] = standard;
            s_Table["Unlit/Color"] = new[] { "_Color" };
            s_Table["Unlit/Texture"] = new[] { "_MainTex" };
            s_Table["Unlit/Transparent"] = new[] { "_MainTex" };
            s_Table["Unlit/Transparent Cutout"] = new[] { "_MainTex", "_Cutoff" };
            s_Table["Legacy Shaders/Diffuse"] = new[] { "_Color", "_MainTex" };
            s_Table["Legacy Shaders/Transparent/Diffuse"] = new[] { "_Color", "_MainTex" };
            s_Table["Sprites/Default"] = new[] { "_MainTex", "_Color", "_RendererColor" };
            s_Table["UI/Default"] = new[] { "_MainTex", "_Color", "_StencilComp", "_Stencil", "_ColorMask" };
            s_Table["GUI/Text Shader"] = new[] { "_MainTex", "_Color" };
            s_Table["Hidden/Internal-Colored"] = new[] { "_Color", "_SrcBlend", "_DstBlend", "_Cull", "_ZWrite", "_ZTest", "_ZBias" };
            s_Table["Particles/Standard Unlit"] = new[] { "_MainTex", "_Color", "_Mode", "_SrcBlend", "_DstBlend", "_ZWrite" };
            s_Table["HDRP/Lit"] = hdrpLit;
            s_Table["HDRP/LitTessellation"] = hdrpLit;
            s_Table["HDRP/Unlit"] = hdrpUnlit;
            s_Table["Universal Render Pipeline/Lit"] = urpLit;
            s_Table["Universal Render Pipeline/Simple Lit"] = urpLit;
            s_Table["Universal Render Pipeline/Unlit"] = urpUnlit;
            s_Table["TextMeshPro/Distance Field"] = new[] { "_FaceColor", "_OutlineColor", "_OutlineWidth", "_MainTex" };
        }

        public static Shader Find(string name)
        {
            if (name == null || !s_Table.TryGetValue(name, out string[] props)) return null;
            if (s_Cache.TryGetValue(name, out Shader s) && s != null) return s;
            s = new Shader { m_Name = name, m_Properties = props, m_IsAssetObject = true };
            s_Cache[name] = s;
            return s;
        }

        internal bool Declares(string property) => Array.IndexOf(m_Properties, property) >= 0;
        /// <summary>
        /// Every shader reports queue 2000 here. In the engine the queue comes from the shader's
        /// Queue tag, so a shader such as Unlit/Transparent gives 3000, and materials without a
        /// queue of their own inherit that value.
        /// </summary>
        public int renderQueue => 2000;
    }

    public class Material : Object
    {
        private Shader m_Shader;
        private Dictionary<string, Color> m_Colors = new Dictionary<string, Color>();
        private Dictionary<string, float> m_Floats = new Dictionary<string, float>();
        private Dictionary<string, Texture> m_Textures = new Dictionary<string, Texture>();
        private Dictionary<string, Vector4> m_Vectors = new Dictionary<string, Vector4>();
        private Dictionary<string, Vector2> m_TexOffsets = new Dictionary<string, Vector2>();
        private Dictionary<string, Vector2> m_TexScales = new Dictionary<string, Vector2>();
        private HashSet<string> m_Keywords = new HashSet<string>();
        private Dictionary<string, string> m_Tags = new Dictionary<string, string>();
        private Dictionary<string, bool> m_Passes = new Dictionary<string, bool>();
        private int m_RenderQueue = -1;

        public Material(Shader shader) { m_Shader = shader; m_Name = shader != null ? shader.name : ""; }
        public Material(Material source)
        {
            if (source == null) return;
            CopyFrom(source);
            m_Name = source.m_Name;
        }

        private void CopyFrom(Material s)
        {
            m_Shader = s.m_Shader;
            m_Colors = new Dictionary<string, Color>(s.m_Colors);
            m_Floats = new Dictionary<string, float>(s.m_Floats);
            m_Textures = new Dictionary<string, Texture>(s.m_Textures);
            m_Vectors = new Dictionary<string, Vector4>(s.m_Vectors);
            m_TexOffsets = new Dictionary<string, Vector2>(s.m_TexOffsets);
            m_TexScales = new Dictionary<string, Vector2>(s.m_TexScales);
            m_Keywords = new HashSet<string>(s.m_Keywords);
            m_Tags = new Dictionary<string, string>(s.m_Tags);
            m_Passes = new Dictionary<string, bool>(s.m_Passes);
            m_RenderQueue = s.m_RenderQueue;
            enableInstancing = s.enableInstancing;
        }

        internal override Object CloneAsset() => new Material(this);

        public Shader shader { get => m_Shader; set => m_Shader = value; }
        private string FirstDeclared(string fallback, params string[] names)
        {
            if (m_Shader != null) foreach (string n in names) if (m_Shader.Declares(n)) return n;
            return fallback;
        }
        private string MainTexName => FirstDeclared("_MainTex", "_BaseColorMap", "_BaseMap", "_UnlitColorMap", "_MainTex");
        public Texture mainTexture { get => GetTexture(MainTexName); set => SetTexture(MainTexName, value); }
        public int renderQueue { get => m_RenderQueue >= 0 ? m_RenderQueue : (m_Shader != null ? m_Shader.renderQueue : 2000); set => m_RenderQueue = value; }
        public bool enableInstancing { get; set; }

        public bool HasProperty(string name) => m_Shader != null && m_Shader.Declares(name);

        public void SetColor(string name, Color value) => m_Colors[name] = value;
        /// <summary>
        /// An unset colour that the shader declares reads as white, and an undeclared one reads as
        /// transparent black. The engine instead returns the shader's default for that property,
        /// which need not be white: the Standard shader's _EmissionColor defaults to black.
        /// </summary>
        public Color GetColor(string name) => m_Colors.TryGetValue(name, out Color c) ? c : HasProperty(name) ? Color.white : new Color(0f, 0f, 0f, 0f);
        public void SetFloat(string name, float value) => m_Floats[name] = value;
        /// <summary>
        /// Unset floats read 0 even when the shader declares the property, whereas the engine
        /// returns the shader's default, such as 0.5 for the Standard shader's _Glossiness.
        /// </summary>
        public float GetFloat(string name) => m_Floats.TryGetValue(name, out float f) ? f : 0f;
        public void SetTexture(string name, Texture value) => m_Textures[name] = value;
        public Texture GetTexture(string name) => m_Textures.TryGetValue(name, out Texture t) ? t : null;
        public void SetTextureOffset(string name, Vector2 value) => m_TexOffsets[name] = value;
        public void SetTextureScale(string name, Vector2 value) => m_TexScales[name] = value;

        public void EnableKeyword(string keyword) => m_Keywords.Add(keyword);
        public void DisableKeyword(string keyword) => m_Keywords.Remove(keyword);
        public void SetOverrideTag(string tag, string val) => m_Tags[tag] = val;
        public void SetShaderPassEnabled(string passName, bool enabled) => m_Passes[passName] = enabled;
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<string, object> m_Values = new Dictionary<string, object>();
        public bool isEmpty => m_Values.Count == 0;
        public void Clear() => m_Values.Clear();
        public void SetColor(string name, Color value) => m_Values[name] = value;
        public Color GetColor(string name) => m_Values.TryGetValue(name, out object v) && v is Color c ? c : new Color(0f, 0f, 0f, 0f);
        internal void CopyTo(MaterialPropertyBlock other) { other.m_Values.Clear(); foreach (var kv in m_Values) other.m_Values[kv.Key] = kv.Value; }
    }

    public struct BoneWeight
    {
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
        public float weight0, weight1, weight2, weight3;
    }

    public sealed class Mesh : Object
    {
        private Vector3[] m_Vertices = new Vector3[0];
        private Vector3[] m_Normals = new Vector3[0];
        private Vector4[] m_Tangents = new Vector4[0];
        private Vector2[] m_UV = new Vector2[0], m_UV2 = new Vector2[0], m_UV3 = new Vector2[0], m_UV4 = new Vector2[0];
        private Color[] m_Colors = new Color[0];
        private List<int[]> m_SubMeshes = new List<int[]> { new int[0] };
        private Bounds m_Bounds;

        public Mesh() { }

        internal override Object CloneAsset()
        {
            Mesh m = new Mesh();
            m.CopyFrom(this);
            return m;
        }
        internal void CopyFrom(Mesh s)
        {
            m_Vertices = (Vector3[])s.m_Vertices.Clone(); m_Normals = (Vector3[])s.m_Normals.Clone(); m_Tangents = (Vector4[])s.m_Tangents.Clone();
            m_UV = (Vector2[])s.m_UV.Clone(); m_UV2 = (Vector2[])s.m_UV2.Clone(); m_UV3 = (Vector2[])s.m_UV3.Clone(); m_UV4 = (Vector2[])s.m_UV4.Clone();
            m_Colors = (Color[])s.m_Colors.Clone();
            m_SubMeshes = new List<int[]>(); foreach (int[] t in s.m_SubMeshes) m_SubMeshes.Add((int[])t.Clone());
            m_Bounds = s.m_Bounds; indexFormat = s.indexFormat;
        }

        public IndexFormat indexFormat { get; set; }
        /// <summary>Whether the vertex data can be read back. The setter is stand-in only: the scene sets it
        /// (the engine takes it from the mesh's import settings).</summary>
        public bool isReadable { get; set; } = true;
        public int vertexCount => m_Vertices.Length;
        public int subMeshCount
        {
            get => m_SubMeshes.Count;
            set { while (m_SubMeshes.Count < value) m_SubMeshes.Add(new int[0]); while (m_SubMeshes.Count > Math.Max(1, value)) m_SubMeshes.RemoveAt(m_SubMeshes.Count - 1); }
        }
        public Bounds bounds { get => m_Bounds; set => m_Bounds = value; }
        public Vector3[] vertices { get => (Vector3[])m_Vertices.Clone(); set { m_Vertices = value != null ? (Vector3[])value.Clone() : new Vector3[0]; RecalculateBounds(); } }
        public Vector3[] normals { get => (Vector3[])m_Normals.Clone(); set => m_Normals = value != null ? (Vector3[])value.Clone() : new Vector3[0]; }
        public Vector4[] tangents { get => (Vector4[])m_Tangents.Clone(); set => m_Tangents = value != null ? (Vector4[])value.Clone() : new Vector4[0]; }
        public Vector2[] uv { get => (Vector2[])m_UV.Clone(); set => m_UV = value != null ? (Vector2[])value.Clone() : new Vector2[0]; }
        public Vector2[] uv2 { get => (Vector2[])m_UV2.Clone(); set => m_UV2 = value != null ? (Vector2[])value.Clone() : new Vector2[0]; }
        public Vector2[] uv3 { get => (Vector2[])m_UV3.Clone(); set => m_UV3 = value != null ? (Vector2[])value.Clone() : new Vector2[0]; }
        public Vector2[] uv4 { get => (Vector2[])m_UV4.Clone(); set => m_UV4 = value != null ? (Vector2[])value.Clone() : new Vector2[0]; }
        public Color[] colors { get => (Color[])m_Colors.Clone(); set => m_Colors = value != null ? (Color[])value.Clone() : new Color[0]; }
        public int[] triangles
        {
            get { List<int> all = new List<int>(); foreach (int[] t in m_SubMeshes) all.AddRange(t); return all.ToArray(); }
            set { m_SubMeshes = new List<int[]> { value != null ? (int[])value.Clone() : new int[0] }; RecalculateBounds(); }
        }

        public void Clear() => Clear(true);
        public void Clear(bool keepVertexLayout)
        {
            m_Vertices = new Vector3[0]; m_Normals = new Vector3[0]; m_Tangents = new Vector4[0];
            m_UV = new Vector2[0]; m_UV2 = new Vector2[0]; m_UV3 = new Vector2[0]; m_UV4 = new Vector2[0]; m_Colors = new Color[0];
            m_SubMeshes = new List<int[]> { new int[0] };
            m_Bounds = default;
        }
        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices?.ToArray();
        public void SetNormals(List<Vector3> inNormals) => normals = inNormals?.ToArray();
        public void SetTangents(List<Vector4> inTangents) => tangents = inTangents?.ToArray();
        public void SetColors(List<Color> inColors) => colors = inColors?.ToArray();
        public void SetUVs(int channel, List<Vector2> uvs) => SetUVs(channel, uvs?.ToArray());
        public void SetUVs(int channel, Vector2[] uvs)
        {
            // Channels 3 and above all land in uv4, so channels 4 to 7 overwrite uv4 here. The
            // engine keeps each of those channels as a separate UV set.
            switch (channel) { case 0: uv = uvs; break; case 1: uv2 = uvs; break; case 2: uv3 = uvs; break; default: uv4 = uvs; break; }
        }
        /// <summary>
        /// Each Vector4 is cut to its x and y, so z and w are lost and GetUVs hands them back as
        /// zero. The engine stores UVs given as Vector4 with all four components.
        /// </summary>
        public void SetUVs(int channel, List<Vector4> uvs) => SetUVs(channel, uvs?.ConvertAll(v => (Vector2)v).ToArray());
        public void GetUVs(int channel, List<Vector4> uvs)
        {
            uvs.Clear();
            foreach (Vector2 v in channel == 0 ? m_UV : channel == 1 ? m_UV2 : channel == 2 ? m_UV3 : m_UV4) uvs.Add(v);
        }
        public BoneWeight[] boneWeights { get; set; } = new BoneWeight[0];
        public void SetTriangles(int[] triangles, int submesh) => SetTriangles(triangles, submesh, true, 0);
        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds) => SetTriangles(triangles, submesh, calculateBounds, 0);
        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds, int baseVertex)
        {
            if (submesh >= subMeshCount) subMeshCount = submesh + 1;
            int[] t = triangles != null ? (int[])triangles.Clone() : new int[0];
            if (baseVertex != 0) for (int i = 0; i < t.Length; i++) t[i] += baseVertex;
            m_SubMeshes[submesh] = t;
            if (calculateBounds) RecalculateBounds();
        }
        public void SetTriangles(List<int> triangles, int submesh) => SetTriangles(triangles?.ToArray(), submesh, true, 0);
        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds) => SetTriangles(triangles?.ToArray(), submesh, calculateBounds, 0);
        public int[] GetTriangles(int submesh) => (int[])m_SubMeshes[submesh].Clone();

        public void RecalculateBounds()
        {
            if (m_Vertices.Length == 0) { m_Bounds = default; return; }
            Vector3 min = m_Vertices[0], max = m_Vertices[0];
            foreach (Vector3 v in m_Vertices) { min = Vector3.Min(min, v); max = Vector3.Max(max, v); }
            m_Bounds = new Bounds((min + max) * 0.5f, max - min);
        }
        public void RecalculateNormals()
        {
            Vector3[] n = new Vector3[m_Vertices.Length];
            foreach (int[] tris in m_SubMeshes)
                for (int i = 0; i + 2 < tris.Length; i += 3)
                {
                    int a = tris[i], b = tris[i + 1], c = tris[i + 2];
                    if (a >= n.Length || b >= n.Length || c >= n.Length) continue;
                    Vector3 f = Vector3.Cross(m_Vertices[b] - m_Vertices[a], m_Vertices[c] - m_Vertices[a]);
                    n[a] += f; n[b] += f; n[c] += f;
                }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            m_Normals = n;
        }
        public void RecalculateTangents()
        {
            m_Tangents = new Vector4[m_Vertices.Length];
            // Every tangent is set to (1, 0, 0, 1) whatever the normals and UVs are, while the
            // engine derives tangents from the mesh's normals and UV set 0.
            for (int i = 0; i < m_Tangents.Length; i++) m_Tangents[i] = new Vector4(1f, 0f, 0f, 1f);
        }
        public void MarkDynamic() { }

        internal static Mesh Primitive(PrimitiveType type)
        {
            Mesh m = new Mesh { m_Name = type.ToString(), m_IsAssetObject = true };
            switch (type)
            {
                // The plane is a single quad of 4 vertices, 10 units across, while the engine's
                // Plane mesh is subdivided into 10 by 10 cells. The size matches, but the vertex
                // count and layout do not.
                case PrimitiveType.Plane: m.BuildQuad(10f, true); break;
                case PrimitiveType.Quad: m.BuildQuad(1f, false); break;
                case PrimitiveType.Sphere: m.BuildSphere(1f); break;
                // Capsule and Cylinder share one shape here: the 8 by 12 segment sphere stretched
                // to 2 units tall. The engine instead gives a capsule with round caps and a
                // cylinder with flat caps.
                case PrimitiveType.Capsule:
                case PrimitiveType.Cylinder: m.BuildSphere(2f); break;
                default: m.BuildCube(); break;
            }
            return m;
        }
        private void BuildCube()
        {
            List<Vector3> v = new List<Vector3>(); List<Vector3> n = new List<Vector3>(); List<Vector2> uvs = new List<Vector2>(); List<int> t = new List<int>();
            Vector3[] dirs = { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back };
            foreach (Vector3 d in dirs)
            {
                Vector3 a = Mathf.Abs(d.y) > 0.5f ? Vector3.forward : Vector3.up;
                Vector3 b = Vector3.Cross(d, a);
                int s = v.Count;
                v.Add((d - a - b) * 0.5f); v.Add((d + a - b) * 0.5f); v.Add((d + a + b) * 0.5f); v.Add((d - a + b) * 0.5f);
                for (int i = 0; i < 4; i++) n.Add(d);
                uvs.Add(new Vector2(0, 0)); uvs.Add(new Vector2(0, 1)); uvs.Add(new Vector2(1, 1)); uvs.Add(new Vector2(1, 0));
                t.AddRange(new[] { s, s + 1, s + 2, s, s + 2, s + 3 });
            }
            vertices = v.ToArray(); normals = n.ToArray(); uv = uvs.ToArray(); triangles = t.ToArray();
        }
        private void BuildQuad(float size, bool horizontal)
        {
            float h = size * 0.5f;
            vertices = horizontal
                ? new[] { new Vector3(-h, 0, -h), new Vector3(-h, 0, h), new Vector3(h, 0, h), new Vector3(h, 0, -h) }
                : new[] { new Vector3(-h, -h, 0), new Vector3(-h, h, 0), new Vector3(h, h, 0), new Vector3(h, -h, 0) };
            Vector3 nn = horizontal ? Vector3.up : Vector3.back;
            normals = new[] { nn, nn, nn, nn };
            uv = new[] { new Vector2(0, 0), new Vector2(0, 1), new Vector2(1, 1), new Vector2(1, 0) };
            triangles = new[] { 0, 1, 2, 0, 2, 3 };
        }
        private void BuildSphere(float height)
        {
            const int lat = 8, lon = 12;
            List<Vector3> v = new List<Vector3>(); List<Vector3> n = new List<Vector3>(); List<Vector2> uvs = new List<Vector2>(); List<int> t = new List<int>();
            for (int i = 0; i <= lat; i++)
            {
                float th = Mathf.PI * i / lat;
                for (int j = 0; j <= lon; j++)
                {
                    float ph = 2f * Mathf.PI * j / lon;
                    Vector3 d = new Vector3(Mathf.Sin(th) * Mathf.Cos(ph), Mathf.Cos(th), Mathf.Sin(th) * Mathf.Sin(ph));
                    v.Add(new Vector3(d.x * 0.5f, d.y * 0.5f * height, d.z * 0.5f)); n.Add(d); uvs.Add(new Vector2((float)j / lon, 1f - (float)i / lat));
                }
            }
            for (int i = 0; i < lat; i++) for (int j = 0; j < lon; j++)
            {
                int a = i * (lon + 1) + j, b = a + lon + 1;
                t.AddRange(new[] { a, b, a + 1, a + 1, b, b + 1 });
            }
            vertices = v.ToArray(); normals = n.ToArray(); uv = uvs.ToArray(); triangles = t.ToArray();
        }
    }

    public sealed class MeshFilter : Component
    {
        internal Mesh m_Mesh;
        [NonSerialized] private bool m_Instanced;
        public Mesh sharedMesh { get => m_Mesh; set { m_Mesh = value; m_Instanced = false; } }
    }

    public class Renderer : Component
    {
        internal bool m_Enabled = true;
        internal Material[] m_Materials = new Material[0];
        [NonSerialized] private bool[] m_Instanced = new bool[0];
        internal ShadowCastingMode m_ShadowCastingMode = ShadowCastingMode.On;
        internal bool m_ReceiveShadows = true;
        [NonSerialized] private MaterialPropertyBlock m_Block;

        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        public ShadowCastingMode shadowCastingMode { get => m_ShadowCastingMode; set => m_ShadowCastingMode = value; }
        public bool receiveShadows { get => m_ReceiveShadows; set => m_ReceiveShadows = value; }
        public bool forceRenderingOff { get; set; }
        /// <summary>
        /// True whenever the renderer is on and its GameObject is active. The engine's isVisible
        /// instead reports whether any camera, shadow-casting views included, rendered the object
        /// in the last frame.
        /// </summary>
        public bool isVisible => m_Enabled && !forceRenderingOff && gameObject != null && gameObject.activeInHierarchy;
        /// <summary>Whether the renderer draws as part of a static batch. The setter is stand-in only: the
        /// scene sets it (the engine batches the level's static objects when it is built).</summary>
        public bool isPartOfStaticBatch { get; set; }

        public Material sharedMaterial
        {
            get => m_Materials.Length > 0 ? m_Materials[0] : null;
            set
            {
                if (m_Materials.Length == 0) { m_Materials = new Material[1]; m_Instanced = new bool[1]; }
                m_Materials[0] = value; EnsureFlags(); m_Instanced[0] = false;
            }
        }
        public Material[] sharedMaterials
        {
            get => (Material[])m_Materials.Clone();
            set { m_Materials = value != null ? (Material[])value.Clone() : new Material[0]; m_Instanced = new bool[m_Materials.Length]; }
        }
        public Material material
        {
            get { if (m_Materials.Length == 0) return null; InstanceSlot(0); return m_Materials[0]; }
            set => sharedMaterial = value;
        }
        public Material[] materials
        {
            get { for (int i = 0; i < m_Materials.Length; i++) InstanceSlot(i); return (Material[])m_Materials.Clone(); }
            set { sharedMaterials = value; for (int i = 0; i < m_Instanced.Length; i++) m_Instanced[i] = true; }
        }
        private void EnsureFlags() { if (m_Instanced == null || m_Instanced.Length != m_Materials.Length) Array.Resize(ref m_Instanced, m_Materials.Length); }
        private void InstanceSlot(int i)
        {
            EnsureFlags();
            if (m_Instanced[i] || m_Materials[i] == null) return;
            Material src = m_Materials[i];
            m_Materials[i] = new Material(src) { name = src.name + " (Instance)" };
            m_Instanced[i] = true;
        }
        public void GetSharedMaterials(List<Material> m) { m.Clear(); m.AddRange(m_Materials); }

        public void SetPropertyBlock(MaterialPropertyBlock properties) { if (properties == null) { m_Block = null; return; } m_Block = new MaterialPropertyBlock(); properties.CopyTo(m_Block); }
        public void GetPropertyBlock(MaterialPropertyBlock properties) { if (m_Block != null) m_Block.CopyTo(properties); else properties.Clear(); }
        public bool HasPropertyBlock() => m_Block != null && !m_Block.isEmpty;

        internal virtual Mesh BoundsMesh => GetComponent<MeshFilter>()?.sharedMesh;
        /// <summary>
        /// Assigning localBounds is ignored, so the value always comes from the mesh. In the
        /// engine, a value set here overrides the mesh bounds.
        /// </summary>
        public Bounds localBounds { get { Mesh m = BoundsMesh; return m != null ? m.bounds : default; } set { } }
        public Bounds bounds
        {
            get
            {
                Mesh m = BoundsMesh;
                Bounds lb = m != null ? m.bounds : new Bounds(Vector3.zero, Vector3.zero);
                Matrix4x4 w = transform.localToWorldMatrix;
                Vector3 c = w.MultiplyPoint3x4(lb.center), e = lb.extents;
                Vector3 ax = new Vector3(w.m00, w.m10, w.m20) * e.x, ay = new Vector3(w.m01, w.m11, w.m21) * e.y, az = new Vector3(w.m02, w.m12, w.m22) * e.z;
                Vector3 ext = new Vector3(Mathf.Abs(ax.x) + Mathf.Abs(ay.x) + Mathf.Abs(az.x), Mathf.Abs(ax.y) + Mathf.Abs(ay.y) + Mathf.Abs(az.y), Mathf.Abs(ax.z) + Mathf.Abs(ay.z) + Mathf.Abs(az.z));
                return new Bounds(c, ext * 2f);
            }
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public enum SkinQuality { Auto = 0 }

    public class SkinnedMeshRenderer : Renderer
    {
        internal Mesh m_SharedMesh;
        internal Transform[] m_Bones = new Transform[0];
        internal Transform m_RootBone;
        public Mesh sharedMesh { get => m_SharedMesh; set => m_SharedMesh = value; }
        public Transform[] bones { get => (Transform[])m_Bones.Clone(); set => m_Bones = value != null ? (Transform[])value.Clone() : new Transform[0]; }
        public Transform rootBone { get => m_RootBone; set => m_RootBone = value; }
        public bool updateWhenOffscreen { get; set; }
        public SkinQuality quality { get; set; }
        internal override Mesh BoundsMesh => m_SharedMesh;
        /// <summary>Copies the shared mesh (the stand-in has no skinning, so the rest pose is the current pose).</summary>
        public void BakeMesh(Mesh mesh)
        {
            if (mesh == null) throw new ArgumentNullException(nameof(mesh));
            if (m_SharedMesh == null) { mesh.Clear(); return; }
            mesh.CopyFrom(m_SharedMesh);
        }
    }

    public class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);
        public static CameraCallback onPreCull;
        public static CameraCallback onPreRender;
        public static CameraCallback onPostRender;

        internal float m_FieldOfView = 60f, m_Near = 0.3f, m_Aspect = -1f, m_OrthoSize = 5f, m_Depth;
        internal bool m_Orthographic;
        internal int m_CullingMask = -1;
        internal Rect m_Rect = new Rect(0f, 0f, 1f, 1f);

        public static Camera current { get; private set; }
        public static Camera main
        {
            get
            {
                foreach (Camera c in ActiveCameras()) if (c.gameObject.CompareTag("MainCamera")) return c;
                return null;
            }
        }
        internal static List<Camera> ActiveCameras()
        {
            List<Camera> list = new List<Camera>();
            foreach (Object o in LiveSnapshot()) if (o is Camera c && c.m_EnabledState) list.Add(c);
            list.Sort((a, b) => a.m_Depth.CompareTo(b.m_Depth));
            return list;
        }
        public float nearClipPlane { get => m_Near; set => m_Near = value; }
        public float aspect { get => m_Aspect > 0f ? m_Aspect : (float)pixelWidth / Mathf.Max(1, pixelHeight); set => m_Aspect = value; }
        public int cullingMask { get => m_CullingMask; set => m_CullingMask = value; }
        public RenderTexture targetTexture { get; set; }
        public Rect pixelRect => new Rect(m_Rect.x * Screen.width, m_Rect.y * Screen.height, m_Rect.width * Screen.width, m_Rect.height * Screen.height);
        public int pixelWidth => Mathf.RoundToInt(m_Rect.width * Screen.width);
        public int pixelHeight => Mathf.RoundToInt(m_Rect.height * Screen.height);

        private float TanHalf => Mathf.Tan(m_FieldOfView * 0.5f * Mathf.Deg2Rad);

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 p = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            if (m_Orthographic)
                return new Vector3(0.5f + p.x / (2f * m_OrthoSize * aspect), 0.5f + p.y / (2f * m_OrthoSize), p.z);
            float z = p.z;
            float zs = Mathf.Abs(z) < 1E-7f ? 1E-7f : z;
            return new Vector3(0.5f + p.x / (zs * TanHalf * aspect) * 0.5f, 0.5f + p.y / (zs * TanHalf) * 0.5f, z);
        }
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 v = WorldToViewportPoint(position);
            Rect r = pixelRect;
            return new Vector3(r.x + v.x * r.width, r.y + v.y * r.height, v.z);
        }
        public Vector3 ViewportToWorldPoint(Vector3 position)
        {
            Vector3 local = m_Orthographic
                ? new Vector3((position.x - 0.5f) * 2f * m_OrthoSize * aspect, (position.y - 0.5f) * 2f * m_OrthoSize, position.z)
                : new Vector3((position.x - 0.5f) * 2f * position.z * TanHalf * aspect, (position.y - 0.5f) * 2f * position.z * TanHalf, position.z);
            return transform.position + transform.rotation * local;
        }

        /// <summary>
        /// Fires both the built-in pipeline's Camera callbacks and the scriptable pipeline's camera
        /// events, whatever GraphicsSettings.currentRenderPipeline holds, and draws nothing in
        /// between. In the engine only one of the two sets fires, chosen by the active pipeline,
        /// around real culling and drawing.
        /// </summary>
        internal void RenderInternal(ScriptableRenderContext ctx)
        {
            current = this;
            try
            {
                Raise(onPreCull);
                RenderPipelineManager.RaiseBeginCamera(ctx, this);
                Raise(onPreRender);
                Raise(onPostRender);
                RenderPipelineManager.RaiseEndCamera(ctx, this);
            }
            finally { current = null; }
        }
        private void Raise(CameraCallback callback)
        {
            if (callback == null) return;
            foreach (CameraCallback d in callback.GetInvocationList())
            {
                try { d(this); } catch (Exception e) { Debug.LogException(e); }
            }
        }
    }

    public enum LightType { Point = 2 }
    public enum LightShadows { None = 0 }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1 }
    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }
    public enum BlendMode { Zero = 0, One = 1 }
    public enum CullMode { Off = 0, Front = 1 }
    public enum RenderQueue { Geometry = 2000 }

    public struct ScriptableRenderContext { }

    public class RenderPipelineAsset : ScriptableObject { }

    public static class GraphicsSettings
    {
        /// <summary>Null: the built-in pipeline.</summary>
        public static RenderPipelineAsset currentRenderPipeline { get; set; }
    }

    public static class RenderPipelineManager
    {
        public static event Action<ScriptableRenderContext, Camera> beginCameraRendering;
        public static event Action<ScriptableRenderContext, Camera> endCameraRendering;
        public static event Action<ScriptableRenderContext, Camera[]> beginFrameRendering;
        public static event Action<ScriptableRenderContext, Camera[]> endFrameRendering;
        internal static void RaiseBeginCamera(ScriptableRenderContext ctx, Camera cam) => Raise(beginCameraRendering, ctx, cam);
        internal static void RaiseEndCamera(ScriptableRenderContext ctx, Camera cam) => Raise(endCameraRendering, ctx, cam);
        internal static void RaiseBeginFrame(ScriptableRenderContext ctx, Camera[] cams) => Raise(beginFrameRendering, ctx, cams);
        internal static void RaiseEndFrame(ScriptableRenderContext ctx, Camera[] cams) => Raise(endFrameRendering, ctx, cams);
        private static void Raise<T>(Action<ScriptableRenderContext, T> ev, ScriptableRenderContext ctx, T arg)
        {
            if (ev == null) return;
            foreach (Action<ScriptableRenderContext, T> d in ev.GetInvocationList())
            {
                try { d(ctx, arg); } catch (Exception e) { Debug.LogException(e); }
            }
        }
    }
}
