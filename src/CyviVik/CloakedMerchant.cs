/*
 * Reads a binary cloaked-character model from disk once, builds a Unity object hierarchy from it,
 * and animates each part with two blended sets of vertex offsets. Validate parses and checks the
 * whole file and caches the result in a static field. Create calls Validate, builds a dynamic mesh
 * and an opaque renderer for every part except those whose names start with PHOTO_PROJECTED_FRONT,
 * and registers each mesh with a CloakedMerchantBreathing component. Materials and textures are
 * cached in static dictionaries that every created instance shares. The component loops two weight
 * curves over the model's duration and rewrites vertex positions at most about ten times per
 * second of real time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;

namespace CyviVik
{
    internal static class CloakedMerchant
    {
        /// <summary>
        /// Set only after a complete, successful parse, so a failed Validate leaves it null and the
        /// next call parses the file again from the start.
        /// </summary>
        private static ModelData _model;
        internal const float ModelHeight = 2.033f;

        /// <summary>
        /// Assigned on every Validate call, even when the model is already cached, so TextureFor
        /// reads textures from the directory of the most recent call.
        /// </summary>
        private static string _directory;

        internal static void Validate(string directory)
        {
            _directory = directory;
            if (_model != null) return;
            var model = new ModelData();
            // Layout: a 4-byte tag, an Int32 frame count, a float duration, one pair of floats per
            // frame, an Int32 part count, then the part records.
            using (var fs = File.OpenRead(Path.Combine(directory, "CloakedMerchant.gjc")))
            using (var br = new BinaryReader(fs))
            {
                string fourCC = System.Text.Encoding.ASCII.GetString(br.ReadBytes(4));
                if (fourCC != "GJC1") throw new InvalidDataException("CloakedMerchant.gjc is not GJC1");
                int frames = br.ReadInt32(); model.Duration = br.ReadSingle();
                // At least two frames are needed because Update interpolates between frame i and
                // frame i + 1.
                if (frames < 2 || frames > 1000 || model.Duration < 0.1f)
                    throw new InvalidDataException("Invalid cloak animation header");
                model.InhaleWeights = new float[frames]; model.FollowWeights = new float[frames];
                for (int i = 0; i < frames; i++)
                {
                    // Weights are interleaved per frame: the inhale weight first, then the follow
                    // weight.
                    model.InhaleWeights[i] = br.ReadSingle(); model.FollowWeights[i] = br.ReadSingle();
                }
                int partCount = br.ReadInt32();
                if (partCount < 1 || partCount > 64) throw new InvalidDataException("Invalid cloak mesh part count");
                for (int p = 0; p < partCount; p++)
                {
                    var part = new ModelPart();
                    // Each part holds three length-prefixed strings, RGBA bytes, a double-sided
                    // flag byte, vertex and index counts, then 11 floats per vertex (position, UV,
                    // inhale offset, follow offset) and the indices.
                    part.Name = ReadString(br); part.MaterialName = ReadString(br); part.TextureFile = ReadString(br);
                    part.Color = new Color32(br.ReadByte(), br.ReadByte(), br.ReadByte(), br.ReadByte());
                    part.DoubleSided = br.ReadByte() != 0;
                    int vertexCount = br.ReadInt32(), indexCount = br.ReadInt32();
                    // The index count must split into whole triangles; for example, 12 indices
                    // make 4 triangles, while 10 are rejected.
                    if (vertexCount < 1 || vertexCount > 500000 || indexCount < 3 || indexCount > 3000000 || indexCount % 3 != 0)
                        throw new InvalidDataException("Invalid cloak mesh dimensions: " + part.Name);
                    part.Base = new Vector3[vertexCount]; part.UV = new Vector2[vertexCount];
                    part.Inhale = new Vector3[vertexCount]; part.Follow = new Vector3[vertexCount];
                    for (int v = 0; v < vertexCount; v++)
                    {
                        part.Base[v] = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
                        part.UV[v] = new Vector2(br.ReadSingle(), br.ReadSingle());
                        part.Inhale[v] = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
                        part.Follow[v] = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
                    }
                    part.Triangles = new int[indexCount];
                    for (int t = 0; t < indexCount; t++)
                    {
                        int index = br.ReadInt32();
                        // Indices are local to this part, so each is checked against this part's
                        // own vertex count.
                        if (index < 0 || index >= vertexCount) throw new InvalidDataException("Out-of-range triangle in " + part.Name);
                        part.Triangles[t] = index;
                    }
                    // A missing texture fails here, during validation, rather than later when
                    // TextureFor first loads it.
                    if (!string.IsNullOrEmpty(part.TextureFile) &&
                        !File.Exists(Path.Combine(directory, part.TextureFile)))
                        throw new FileNotFoundException("Missing CLOAK_08 texture", part.TextureFile);
                    model.Parts.Add(part);
                }
                // Leftover bytes mean the file layout did not match the reader, so the whole model
                // is rejected.
                if (fs.Position != fs.Length) throw new InvalidDataException("CloakedMerchant.gjc unexpected trailing bytes");
            }
            _model = model;
        }

        private static string ReadString(BinaryReader br)
        {
            // The Int32 prefix is a byte count from 0 to 1024, and those bytes are decoded as
            // UTF-8.
            int length = br.ReadInt32();
            if (length < 0 || length > 1024) throw new InvalidDataException("Invalid CLOAK string length");
            return System.Text.Encoding.UTF8.GetString(br.ReadBytes(length));
        }

        internal static GameObject Create(Transform parent, Vector3 localPosition, Quaternion localRotation,
            float localScale, string directory)
        {
            // Throws if the file is bad; otherwise later calls reuse the cached model without
            // reading it again.
            Validate(directory);
            var root = new GameObject("GJ_CLOAK_08_Cloaked_Merchant_Breathing");
            root.transform.SetParent(parent, false);
            root.transform.localPosition = localPosition; root.transform.localRotation = localRotation;
            root.transform.localScale = Vector3.one * localScale;
            var behaviour = root.AddComponent<CloakedMerchantBreathing>();
            // The weight arrays are handed over by reference, so every instance reads the same
            // cached curves.
            behaviour.Initialize(_model.Duration, _model.InhaleWeights, _model.FollowWeights);
            foreach (var part in _model.Parts)
            {
                // The ordinal, case-sensitive check drops these parts entirely: they get no
                // renderer and no animation.
                if (part.Name.StartsWith("PHOTO_PROJECTED_FRONT", StringComparison.Ordinal))
                    continue;
                var child = new GameObject("CLOAK_08_" + part.Name);
                child.transform.SetParent(root.transform, false);
                var mesh = new Mesh { name = part.Name + "_BreathRuntime" };
                // Meshes with more than 65535 vertices need 32-bit indices, and the format must be
                // set before the triangles are assigned.
                if (part.Base.Length > 65535)
                    mesh.indexFormat = IndexFormat.UInt32;
                // Vertices are assigned before triangles because Unity checks the triangle indices
                // against the current vertex count.
                mesh.MarkDynamic(); mesh.vertices = part.Base; mesh.uv = part.UV; mesh.triangles = part.Triangles;
                // Normals and bounds come from the base pose only, because Update rewrites
                // positions without recomputing either of them.
                mesh.RecalculateNormals(); mesh.RecalculateBounds();
                // The box grows by 0.08 along each axis (0.04 per face) in local units, which
                // leaves room for the animated offsets.
                var bounds = mesh.bounds; bounds.Expand(0.08f); mesh.bounds = bounds;
                var filter = child.AddComponent<MeshFilter>(); filter.sharedMesh = mesh;
                var renderer = child.AddComponent<MeshRenderer>(); renderer.sharedMaterial = MaterialFor(part);
                renderer.shadowCastingMode = ShadowCastingMode.On; renderer.receiveShadows = true;
                behaviour.Add(mesh, part.Base, part.Inhale, part.Follow);
            }
            return root;
        }

        /// <summary>
        /// Static caches that live as long as the class, shared across all Create calls; OnDestroy
        /// does not release them.
        /// </summary>
        private static readonly Dictionary<string, Material> Materials = new Dictionary<string, Material>();
        private static readonly Dictionary<string, Texture2D> Textures = new Dictionary<string, Texture2D>();

        private static Material MaterialFor(ModelPart part)
        {
            // Alpha is left out of the key because it is forced to 1; an example key is
            // "Cloth|cloak.png|120,80,40|True".
            string key = part.MaterialName + "|" + part.TextureFile + "|" + part.Color.r + "," +
                part.Color.g + "," + part.Color.b + "|" + part.DoubleSided;
            Material material;
            if (Materials.TryGetValue(key, out material)) return material;
            // The first shader found in this order is used, which covers HDRP and built-in
            // pipelines.
            Shader shader = Shader.Find("HDRP/Lit") ?? Shader.Find("HDRP/Unlit") ?? Shader.Find("Standard") ??
                Shader.Find("Unlit/Texture");
            if (shader == null) throw new InvalidOperationException("No compatible shader for CLOAK_08");
            material = new Material(shader) { name = "CLOAK_08_" + part.MaterialName };
            Color color = part.Color;
            // Parts whose names contain this token, in any case, get near-black. Fabric materials
            // are halved: bytes (200,100,50) become roughly (0.39,0.20,0.10). Multiplying also
            // halves alpha, which the next line resets.
            if (part.Name.IndexOf("PHOTO_PROJECTED_FRONT", StringComparison.OrdinalIgnoreCase) >= 0)
                color = new Color(0.05f, 0.05f, 0.05f, 1f);
            else if (part.MaterialName.IndexOf("Fabric", StringComparison.OrdinalIgnoreCase) >= 0)
                color *= 0.5f;
            color.a = 1f;
            // Each property is set only if the shader has it, so one code path forces an opaque,
            // unclipped, depth-writing surface on any of the fallback shaders.
            if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", color);
            if (material.HasProperty("_SurfaceType")) material.SetFloat("_SurfaceType", 0f);
            if (material.HasProperty("_Surface")) material.SetFloat("_Surface", 0f);
            if (material.HasProperty("_BlendMode")) material.SetFloat("_BlendMode", 0f);
            if (material.HasProperty("_AlphaCutoffEnable")) material.SetFloat("_AlphaCutoffEnable", 0f);
            if (material.HasProperty("_AlphaClip")) material.SetFloat("_AlphaClip", 0f);
            if (material.HasProperty("_SrcBlend")) material.SetFloat("_SrcBlend", (float)BlendMode.One);
            if (material.HasProperty("_DstBlend")) material.SetFloat("_DstBlend", (float)BlendMode.Zero);
            if (material.HasProperty("_ZWrite")) material.SetFloat("_ZWrite", 1f);
            material.SetOverrideTag("RenderType", "Opaque");
            material.DisableKeyword("_SURFACE_TYPE_TRANSPARENT");
            material.DisableKeyword("_ALPHATEST_ON");
            material.renderQueue = (int)RenderQueue.Geometry;
            if (material.HasProperty("_Color")) material.SetColor("_Color", color);
            if (material.HasProperty("_Metallic")) material.SetFloat("_Metallic", 0f);
            if (material.HasProperty("_Smoothness")) material.SetFloat("_Smoothness", 0.03f);
            // Double-sided parts turn culling off, under whichever property names the chosen
            // shader uses.
            if (part.DoubleSided)
            {
                if (material.HasProperty("_DoubleSidedEnable")) material.SetFloat("_DoubleSidedEnable", 1f);
                if (material.HasProperty("_CullMode")) material.SetFloat("_CullMode", (float)CullMode.Off);
                if (material.HasProperty("_CullModeForward")) material.SetFloat("_CullModeForward", (float)CullMode.Off);
                material.EnableKeyword("_DOUBLESIDED_ON");
            }
            // The texture goes into whichever base-colour slot the shader exposes.
            if (!string.IsNullOrEmpty(part.TextureFile))
            {
                var texture = TextureFor(part.TextureFile);
                if (material.HasProperty("_BaseColorMap")) material.SetTexture("_BaseColorMap", texture);
                if (material.HasProperty("_UnlitColorMap")) material.SetTexture("_UnlitColorMap", texture);
                if (material.HasProperty("_MainTex")) material.SetTexture("_MainTex", texture);
            }
            Materials.Add(key, material);
            return material;
        }

        private static Texture2D TextureFor(string name)
        {
            Texture2D texture;
            if (Textures.TryGetValue(name, out texture)) return texture;
            // The 2×2 size is temporary, because LoadImage resizes the texture to the decoded
            // image. The path uses _directory from the last Validate call.
            texture = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = "CLOAK_08_" + name };
            if (!ImageConversion.LoadImage(texture, File.ReadAllBytes(Path.Combine(_directory, name)), false))
                throw new InvalidDataException("Cannot read CLOAK_08 texture: " + name);
            var pixels = texture.GetPixels32();
            // Alpha is forced to 255 so the texture stays opaque, to match the opaque material
            // setup.
            for (int i = 0; i < pixels.Length; i++) pixels[i].a = 255;
            // Uploads the edited pixels to the GPU; the texture has no mipmaps, because it was
            // created without a mip chain.
            texture.SetPixels32(pixels); texture.Apply(false, false);
            texture.wrapMode = TextureWrapMode.Repeat; texture.filterMode = FilterMode.Bilinear;
            Textures.Add(name, texture);
            return texture;
        }

        private sealed class ModelPart
        {
            internal string Name, MaterialName, TextureFile;
            internal Color32 Color; internal bool DoubleSided;
            /// <summary>
            /// Base, UV, Inhale and Follow are parallel arrays with one entry per vertex, and
            /// Triangles holds indices into them.
            /// </summary>
            internal Vector3[] Base, Inhale, Follow; internal Vector2[] UV; internal int[] Triangles;
        }

        private sealed class ModelData
        {
            internal float Duration; internal float[] InhaleWeights, FollowWeights;
            internal List<ModelPart> Parts = new List<ModelPart>();
        }
    }

    internal sealed class CloakedMerchantBreathing : MonoBehaviour
    {
        private readonly List<Part> _parts = new List<Part>();
        private float[] _inhaleWeights, _followWeights;
        /// <summary>
        /// _elapsed counts scaled game time, while _nextUpdate is measured in unscaled time and
        /// limits how often meshes are rewritten.
        /// </summary>
        private float _duration, _elapsed, _nextUpdate;

        internal void Initialize(float duration, float[] inhale, float[] follow)
        {
            _duration = duration; _inhaleWeights = inhale; _followWeights = follow;
        }

        internal void Add(Mesh mesh, Vector3[] baseVertices, Vector3[] inhale, Vector3[] follow)
        {
            _parts.Add(new Part { Mesh = mesh, Base = baseVertices, Inhale = inhale, Follow = follow,
                Working = new Vector3[baseVertices.Length] });
        }

        private void Update()
        {
            // Does nothing until Initialize has supplied the curves.
            if (_inhaleWeights == null || _duration <= 0f) return;
            // Elapsed time advances every frame, even when the write is skipped, so the animation
            // phase follows game time while writes happen at most every 0.1 seconds of real time.
            _elapsed += Time.deltaTime; if (Time.unscaledTime < _nextUpdate) return;
            _nextUpdate = Time.unscaledTime + 0.1f;
            // Example: duration 4, 9 frames, elapsed 5.25 → Repeat gives 1.25 → 1.25 / 4 × 8 =
            // 2.5, so i = 2 and a = 0.5, halfway between frames 2 and 3.
            float p = Mathf.Repeat(_elapsed, _duration) / _duration * (_inhaleWeights.Length - 1);
            // The clamp keeps i + 1 within the array for every value of p.
            int i = Mathf.Clamp(Mathf.FloorToInt(p), 0, _inhaleWeights.Length - 2);
            float a = p - i;
            float inhale = Mathf.Lerp(_inhaleWeights[i], _inhaleWeights[i + 1], a);
            float follow = Mathf.Lerp(_followWeights[i], _followWeights[i + 1], a);
            foreach (var part in _parts)
            {
                for (int v = 0; v < part.Working.Length; v++)
                    part.Working[v] = part.Base[v] + part.Inhale[v] * inhale + part.Follow[v] * follow;
                part.Mesh.vertices = part.Working;
            }
        }

        /// <summary>
        /// Destroys only the per-instance meshes made in Create; the cached materials and textures
        /// stay alive.
        /// </summary>
        private void OnDestroy()
        {
            foreach (var part in _parts)
                if (part.Mesh != null) UnityEngine.Object.Destroy(part.Mesh);
            _parts.Clear();
        }

        private sealed class Part
        {
            /// <summary>
            /// Working is a per-part scratch buffer, allocated once in Add, so Update creates no
            /// new arrays.
            /// </summary>
            internal Mesh Mesh; internal Vector3[] Base, Inhale, Follow, Working;
        }
    }
}
