/*
 * Reads a gzip-compressed binary mesh file that sits next to the plugin assembly and turns each
 * record into a child GameObject with a mesh, a MeshFilter and a MeshRenderer. LoadVisuals first
 * creates three pivot groups: a rear wheel, a steering group, and a front wheel nested under
 * steering. Records tagged with one of those group names are attached to that group so they move
 * with it, and all other records attach to the parent directly. Records with identical RGBA share
 * one material, and that material's name encodes the color, which ApplyVariant later matches to
 * swap tints through property blocks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace VelriTra
{
    /// <summary>
    /// Builds the scooter visuals at runtime from the bundled compressed mesh data.
    /// </summary>
    internal static class ScooterMeshLoader
    {
        /// <summary>
        /// Throws FileNotFoundException or InvalidDataException on a missing or malformed file, and
        /// the BinaryReader throws on a stream that ends early; GameObjects already created for
        /// earlier records stay under the parent because nothing is rolled back.
        /// </summary>
        public static void LoadVisuals(Transform parent)
        {
            // Resolves the data file relative to the folder of the executing assembly, so the
            // Assets folder must ship beside the plugin DLL.
            string root = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string dataPath = Path.Combine(root, "Assets", "GJ_ScooterMesh.dat.gz");
            if (!File.Exists(dataPath)) throw new FileNotFoundException("Scooter 3D data is missing", dataPath);

            using (FileStream fs = File.OpenRead(dataPath))
            using (GZipStream gz = new GZipStream(fs, CompressionMode.Decompress))
            using (BinaryReader br = new BinaryReader(gz))
            {
                // The header is four characters, then a UInt32 version that must be 1 and a UInt32
                // record count capped at 200.
                if (new string(br.ReadChars(4)) != "GJSM") throw new InvalidDataException("ELNEVEX Scooter mesh signature mismatch");
                uint version = br.ReadUInt32();
                uint count = br.ReadUInt32();
                if (version != 1 || count > 200) throw new InvalidDataException("Unknown scooter mesh format/version");

                // Pivot offsets are local to the parent; FrontWheel is a child of Steering, so its
                // position also follows any steering rotation.
                Transform rearWheel = MakeGroup(parent, "RearWheel", new Vector3(0f, .137f, -.535f));
                Transform steering = MakeGroup(parent, "Steering", new Vector3(0f, .202f, .505f));
                Transform frontWheel = MakeGroup(steering, "FrontWheel", new Vector3(0f, -.065f, .065f));

                // Cache keyed by the RGBA text, so records that share a color reuse one Material
                // instance.
                Dictionary<string, Material> materials = new Dictionary<string, Material>();
                for (int i = 0; i < count; i++)
                {
                    // Each record is a name, a group, four RGBA bytes, the vertex and index
                    // counts, six floats per vertex, then Int32 indices.
                    string name = ReadTinyString(br);
                    string group = ReadTinyString(br);
                    byte r = br.ReadByte(), g = br.ReadByte(), b = br.ReadByte(), a = br.ReadByte();
                    int vertexCount = br.ReadInt32();
                    int indexCount = br.ReadInt32();
                    // The index count must be a positive multiple of three because the list is
                    // read as triangles; for example, 36 indices form 12 triangles, while 35 is
                    // rejected.
                    if (vertexCount < 3 || vertexCount > 65000 || indexCount < 3 || indexCount > 1000000 || indexCount % 3 != 0) throw new InvalidDataException("Corrupted mesh counts at " + name);

                    Vector3[] vertices = new Vector3[vertexCount];
                    Vector3[] normals = new Vector3[vertexCount];
                    // Position and normal are interleaved, six floats (24 bytes) per vertex.
                    for (int v = 0; v < vertexCount; v++)
                    {
                        vertices[v] = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
                        normals[v] = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
                    }
                    int[] indices = new int[indexCount];
                    for (int t = 0; t < indexCount; t++) indices[t] = br.ReadInt32();

                    // Unrecognized or empty group names fall back to the parent transform.
                    Transform parentTransform = group == "RearWheel" ? rearWheel : group == "FrontWheel" ? frontWheel : group == "Steering" ? steering : parent;
                    GameObject go = new GameObject(name);
                    go.transform.SetParent(parentTransform, false);
                    Mesh mesh = new Mesh { name = name, indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
                    mesh.vertices = vertices;
                    mesh.normals = normals;
                    mesh.triangles = indices;
                    mesh.RecalculateBounds();
                    go.AddComponent<MeshFilter>().sharedMesh = mesh;

                    // For r=20, g=91, b=207, a=255 the key is "20,91,207,255" and the material
                    // name becomes GJ_Scooter_20_91_207_255, which is the exact name ApplyVariant
                    // switches on.
                    string key = r + "," + g + "," + b + "," + a;
                    Material mat;
                    if (!materials.TryGetValue(key, out mat))
                    {
                        // Tries HDRP/Lit first, then the built-in Standard and Diffuse shaders;
                        // the HasProperty checks let the same code set color and surface values on
                        // whichever shader was found.
                        Shader shader = Shader.Find("HDRP/Lit") ?? Shader.Find("Standard") ?? Shader.Find("Diffuse");
                        mat = new Material(shader) { name = "GJ_Scooter_" + r + "_" + g + "_" + b + "_" + a };
                        Color tint = new Color32(r, g, b, a);
                        if (mat.HasProperty("_BaseColor")) mat.SetColor("_BaseColor", tint);
                        if (mat.HasProperty("_Color")) mat.SetColor("_Color", tint);
                        if (mat.HasProperty("_Metallic")) mat.SetFloat("_Metallic", .4f);
                        if (mat.HasProperty("_Smoothness")) mat.SetFloat("_Smoothness", .4f);
                        materials[key] = mat;
                    }
                    go.AddComponent<MeshRenderer>().sharedMaterial = mat;
                }
            }
        }

        /// <summary>
        /// Tints through per-renderer MaterialPropertyBlocks, so the shared materials cached by
        /// LoadVisuals keep their original color. Inactive children are included. Variant 0 clears
        /// every block; any other value applies the one recolor table below, and renderers whose
        /// material is not in that table are cleared too.
        /// </summary>
        public static void ApplyVariant(Transform model, byte variant)
        {
            if (model == null) return;
            foreach (MeshRenderer renderer in model.GetComponentsInChildren<MeshRenderer>(true))
            {
                Material material = renderer.sharedMaterial;
                if (material == null) continue;
                if (variant == 0)
                {
                    // Variant 0 restores the original mesh colors.
                    renderer.SetPropertyBlock(null);
                    continue;
                }
                Color target;
                // Matches on the material name that LoadVisuals built from a record's RGBA; only
                // these four source colors get new targets.
                switch (material.name)
                {
                    case "GJ_Scooter_20_91_207_255": target = new Color32(236, 87, 161, 255); break;
                    case "GJ_Scooter_45_157_246_255": target = new Color32(255, 154, 202, 255); break;
                    case "GJ_Scooter_10_43_110_255": target = new Color32(132, 40, 96, 255); break;
                    case "GJ_Scooter_59_184_255_255": target = new Color32(255, 173, 218, 255); break;
                    default: renderer.SetPropertyBlock(null); continue;
                }
                MaterialPropertyBlock block = new MaterialPropertyBlock();
                // Reads the existing block first, so other properties already stored on it are
                // kept and only the color entries are overwritten.
                renderer.GetPropertyBlock(block);
                if (material.HasProperty("_BaseColor")) block.SetColor("_BaseColor", target);
                if (material.HasProperty("_Color")) block.SetColor("_Color", target);
                renderer.SetPropertyBlock(block);
            }
        }

        /// <summary>
        /// Reads a UInt16 byte length followed by that many UTF-8 bytes; lengths above 200 throw,
        /// and a stream that ends early yields fewer bytes rather than an exception.
        /// </summary>
        private static string ReadTinyString(BinaryReader br)
        {
            int n = br.ReadUInt16();
            if (n > 200) throw new InvalidDataException("Mesh name too long");
            return Encoding.UTF8.GetString(br.ReadBytes(n));
        }

        /// <summary>
        /// Parents with worldPositionStays false, so the position is taken in the parent's local
        /// space.
        /// </summary>
        private static Transform MakeGroup(Transform parent, string name, Vector3 position)
        {
            Transform t = new GameObject(name).transform;
            t.SetParent(parent, false);
            t.localPosition = position;
            return t;
        }
    }
}
