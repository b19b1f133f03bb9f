using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace CyviVik
{
    /// <summary>
    /// The showroom's mesh props: Assets/&lt;asset&gt;.bin beside the plugin, in RuntimeAssets' mesh
    /// format, each loaded once. A missing or unreadable asset gives empty bounds and no object.
    /// </summary>
    internal static class RuntimeMeshes
    {
        private static readonly Dictionary<string, Mesh> Meshes = new Dictionary<string, Mesh>();
        private static Material _material;

        internal static string DirectoryPath => Path.Combine(Path.GetDirectoryName(typeof(RuntimeMeshes).Assembly.Location) ?? ".", "Assets");

        private static Mesh Load(string asset)
        {
            if (Meshes.TryGetValue(asset, out Mesh mesh)) return mesh;
            try { mesh = RuntimeAssets.LoadMesh(Path.Combine(DirectoryPath, asset + ".bin")); }
            catch (Exception e) { Debug.LogWarning("[ELNEVEX Store] Mesh " + asset + " unavailable: " + e.Message); }
            Meshes[asset] = mesh;
            return mesh;
        }

        internal static Bounds GetLocalBounds(string asset)
        {
            Mesh mesh = Load(asset);
            return mesh != null ? mesh.bounds : default(Bounds);
        }

        /// <summary>The prop with its mesh, a shared plain material and a mesh collider.</summary>
        internal static GameObject Create(string asset, Transform parent, Vector3 localPos, Quaternion localRot, float scale)
        {
            Mesh mesh = Load(asset);
            if (mesh == null) return null;
            if (_material == null) _material = new Material(Shader.Find("HDRP/Lit") ?? Shader.Find("Standard")) { name = "GJ_RuntimeMesh_Plain" };
            var go = new GameObject(asset);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPos;
            go.transform.localRotation = localRot;
            go.transform.localScale = Vector3.one * scale;
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = _material;
            go.AddComponent<MeshCollider>().sharedMesh = mesh;
            return go;
        }
    }
}
