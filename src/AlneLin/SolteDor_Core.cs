/*
 * Displays a captured enemy inside a cage scrap item and hooks that item into the game's save
 * reset, item activation and scanner. CapturedCageController runs on each cage: it matches the
 * item's properties to a species index, builds an orb, walls and a roof under its own transform,
 * fills in the scan node, and keeps retrying until a copy of the enemy's look can be placed in the
 * orb. VanillaCageAppearance finds a loaded enemy prefab by name, copies its renderers into a
 * per-species cached snapshot, and instantiates a scaled, centered copy on request. The scanner
 * patch offers unheld, visible cages to the HUD when the normal scan pass has not listed them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using LethalLib.Modules;
using LethalLib.Extras;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using GameNetcodeStuff;

namespace AlneLin
{
    /// <summary>
    /// Lives on the cage item's GameObject and needs a GrabbableObject there to learn which species
    /// it holds; until one matches, Update does nothing.
    /// </summary>
    internal sealed class CapturedCageController : MonoBehaviour
    {
        /// <summary>
        /// Index into GJCageTrap's parallel species arrays; -1 until ResolveSpeciesFromVanillaItem
        /// finds a match.
        /// </summary>
        internal int species = -1;
        private Transform root, sphere;
        private GameObject visual;
        /// <summary>
        /// Unscaled time before which Update will not try to build the enemy look again; zero means
        /// try on the next frame.
        /// </summary>
        private float retryAt;
        /// <summary>
        /// Keep the missing-look warning and the resolve message to one log line per cage.
        /// </summary>
        private bool reportedMissingLook, resolvedLogged;

        /// <summary>
        /// Compares the item's runtime Item with each entry of GJCageTrap.Captured, by reference or
        /// by exact ordinal name, and takes the first match as the species. Null entries are
        /// skipped, and false comes back when the item or its properties are absent or nothing
        /// matches. It runs on every Update, so it must stay cheap.
        /// </summary>
        private bool ResolveSpeciesFromVanillaItem()
        {
            GrabbableObject scrap = GetComponent<GrabbableObject>();
            Item runtime = scrap != null ? scrap.itemProperties : null;
            if (runtime == null) return false;
            for (int i = 0; i < GJCageTrap.Captured.Length; i++)
            {
                Item candidate = GJCageTrap.Captured[i];
                if (candidate == null) continue;
                if (runtime == candidate || string.Equals(runtime.name, candidate.name, StringComparison.Ordinal))
                {
                    if (species != i)
                    {
                        species = i;
                        // The old look belongs to the previous species, so it is destroyed and the
                        // retry timer cleared, letting Update build the right one straight away.
                        if (visual != null) { Destroy(visual); visual = null; }
                        retryAt = 0f;
                        reportedMissingLook = false;
                    }
                    if (!resolvedLogged)
                    {
                        resolvedLogged = true;
                        GJCageTrap.Owner?.CageLogger.LogInfo("[GJ CAGE SCRAP ID] " + runtime.itemName + " => " + GJCageTrap.NamesEn[i] + ", nativeScrap=" + runtime.isScrap);
                    }
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Builds the cage geometry once; Update waits for sphere to be set here before animating.
        /// </summary>
        private void Start()
        {
            ResolveSpeciesFromVanillaItem();
            // Bounds are checked before indexing Codes because species may still be -1 if the item
            // properties were not matched yet.
            if (GJCageTrap.Codes != null && species >= 0 && species < GJCageTrap.Codes.Length && GJCageTrap.Codes[species] == "butler")
            {
                Type type = AccessTools.TypeByName("ButlerEnemyAI");
                FieldInfo field = type != null ? AccessTools.Field(type, "murderMusicAudio") : null;
                // The field is read as a static (GetValue(null)), and the extra null test uses
                // Unity's destroyed-object check after the type pattern succeeds.
                if (field?.GetValue(null) is AudioSource murder && murder != null) { murder.volume = 0f; murder.Stop(); }
            }
            // Walls, roof and orb hang off this unit-scale root so they keep their authored size
            // relative to the item.
            root = new GameObject("Full_Size_Captured_Cage").transform; root.SetParent(transform, false); root.localScale = Vector3.one;
            sphere = GJCageTrap.MeshChild(root, "ROUND_Cyan_Orb", GJCageTrap.OrbMesh, GJCageTrap.Aqua).transform;
            sphere.localPosition = new Vector3(0f, 0.89f, 0f); sphere.localScale = Vector3.one * 1.5f;
            GJCageTrap.AddOrbOutline(sphere);
            MeshRenderer sr = sphere.GetComponent<MeshRenderer>(); if (sr != null) sr.enabled = true;
            Transform basePlate = transform.Find("Captured_Base"); if (basePlate != null) basePlate.localScale = Vector3.one;
            // Exactly four wall meshes are read, so WallMeshes needs at least four entries.
            for (int i = 0; i < 4; i++) { GameObject wall = GJCageTrap.MeshChild(root, "Captured_Cage_Wall_" + i, GJCageTrap.WallMeshes[i], GJCageTrap.Steel); wall.transform.localPosition = Vector3.zero; wall.transform.localScale = Vector3.one; }
            GameObject roof = GJCageTrap.MeshChild(root, "Captured_Cage_Roof", GJCageTrap.RoofMesh, GJCageTrap.Steel); roof.transform.localPosition = new Vector3(0f, 1.425f, 0f); roof.transform.localScale = Vector3.one;
            retryAt = 0f;
            // Called after the geometry so the scan node is filled in as soon as the cage appears.
            RefreshScanNode();
        }

        /// <summary>
        /// Writes the species name and value into the child scan node; it returns early if the
        /// species is unresolved, out of range for NamesKo, or no scan node exists, even an
        /// inactive one.
        /// </summary>
        internal void RefreshScanNode()
        {
            if (!ResolveSpeciesFromVanillaItem()) return;
            if (species < 0 || species >= GJCageTrap.NamesKo.Length) return;
            GrabbableObject scrap = GetComponent<GrabbableObject>();
            ScanNodeProperties node = GetComponentInChildren<ScanNodeProperties>(true); if (node == null) return;
            node.headerText = "케이지에 갇힌 " + GJCageTrap.NamesKo[species];
            // The item's own scrap value wins when positive; otherwise the species default is
            // shown. For example, scrapValue 0 with Values[species] 60 gives the sub text "Value:
            // $60".
            node.subText = "Value: "; node.nodeType = 2; node.scrapValue = scrap != null && scrap.scrapValue > 0 ? scrap.scrapValue : GJCageTrap.Values[species]; node.subText = "Value: $" + node.scrapValue;
            int scanLayer = LayerMask.NameToLayer("ScanNode"); if (scanLayer >= 0) node.gameObject.layer = scanLayer;
            // The 25 maximum range is also the cutoff the scanner fallback checks against through
            // node.maxRange.
            node.minRange = 0; node.maxRange = 25; node.gameObject.SetActive(true); GJCageTrap.Optional(node, "requiresLineOfSight", false);
            Collider nodeCollider = node.GetComponent<Collider>(); if (nodeCollider != null) { nodeCollider.isTrigger = false; nodeCollider.enabled = true; }
        }

        /// <summary>
        /// Each frame it bobs the orb and, at most every four seconds, tries to place the enemy
        /// look inside it until one succeeds.
        /// </summary>
        private void Update()
        {
            if (sphere == null || !ResolveSpeciesFromVanillaItem()) return;
            // A sine bob of amplitude 0.025 keeps the orb between heights 0.865 and 0.915 around
            // its resting point set in Start.
            sphere.localPosition = new Vector3(0f, 0.89f + Mathf.Sin(Time.time * 2.2f) * 0.025f, 0f);
            if (visual == null && Time.unscaledTime >= retryAt)
            {
                // The next retry time is set before the attempt, so a failure waits four unscaled
                // seconds instead of retrying every frame.
                retryAt = Time.unscaledTime + 4f;
                // 0.76 is the height and width box the look is fitted into, in the orb's local
                // units.
                visual = VanillaCageAppearance.InstantiateLook(species, sphere, 0.76f, 0.76f);
                if (visual != null) { GJCageTrap.Owner?.CageLogger.LogInfo("[GJ CAGE SCRAP LOOK] " + GJCageTrap.NamesEn[species] + " real mesh visible inside clear orb."); }
                else if (!reportedMissingLook)
                {
                    reportedMissingLook = true; GJCageTrap.Owner?.CageLogger.LogWarning("[GJ CAGE SCRAP LOOK] Species " + GJCageTrap.NamesEn[species] + " has no loaded vanilla mesh yet; retrying.");
                }
            }
        }
    }

    /// <summary>
    /// Prepare turns the patch off when the target method is absent, so the postfix is never
    /// applied to a missing method.
    /// </summary>
    [HarmonyPatch(typeof(GameNetworkManager), "ResetSavedGameValues")]
    internal static class GJCageVanillaResetPatch
    {
        [HarmonyPrepare]
        private static bool Prepare() { return AccessTools.Method(typeof(GameNetworkManager), "ResetSavedGameValues") != null; }
        [HarmonyPostfix]
        private static void Postfix() { GJCageTrap.OnVanillaSaveReset(); }
    }

    /// <summary>
    /// Runs after every GrabbableObject activation, so OnVanillaActivate receives any held item,
    /// not only cages.
    /// </summary>
    [HarmonyPatch(typeof(GrabbableObject), nameof(GrabbableObject.ItemActivate))]
    internal static class GJCageVanillaActivationPatch
    {
        [HarmonyPostfix]
        private static void Postfix(GrabbableObject __instance) { GJCageTrap.OnVanillaActivate(__instance); }
    }

    /// <summary>
    /// After the HUD assigns scan nodes, this adds cage nodes that the regular pass left out,
    /// calling the private AttemptScanNode through reflection.
    /// </summary>
    [HarmonyPatch(typeof(HUDManager), "AssignNewNodes")]
    internal static class GJCageScannerFallbackPatch
    {
        /// <summary>
        /// Looked up once by reflection; when it is null, Prepare rejects the patch.
        /// </summary>
        private static readonly MethodInfo Attempt = AccessTools.Method(typeof(HUDManager), "AttemptScanNode");
        /// <summary>
        /// Shared throttle for the success and failure messages, so at most one of them is logged
        /// per ten seconds.
        /// </summary>
        private static float nextLogAt;

        [HarmonyPrepare]
        private static bool Prepare() { return Attempt != null && AccessTools.Method(typeof(HUDManager), "AssignNewNodes") != null; }

        [HarmonyPostfix]
        private static void Postfix(HUDManager __instance, PlayerControllerB playerScript, List<ScanNodeProperties> ___nodesOnScreen)
        {
            if (__instance == null || playerScript == null || playerScript.gameplayCamera == null || ___nodesOnScreen == null || Attempt == null) return;
            Camera camera = playerScript.gameplayCamera;
            try
            {
                foreach (CapturedCageController cage in UnityEngine.Object.FindObjectsOfType<CapturedCageController>())
                {
                    if (cage == null || !cage.gameObject.activeInHierarchy) continue;
                    GrabbableObject scrap = cage.GetComponent<GrabbableObject>();
                    // Cages in a player's hands are not offered to the scanner.
                    if (scrap == null || scrap.isHeld) continue;
                    ScanNodeProperties node = cage.GetComponentInChildren<ScanNodeProperties>(true);
                    if (node == null || !node.gameObject.activeInHierarchy || ___nodesOnScreen.Contains(node)) continue;
                    Vector3 delta = node.transform.position - camera.transform.position;
                    float distance = delta.magnitude;
                    // Uses the node's own maxRange, 25 as set by RefreshScanNode, and skips nodes
                    // within 0.05 of the camera.
                    if (distance > node.maxRange || distance < 0.05f) continue;
                    Vector3 viewport = camera.WorldToViewportPoint(node.transform.position);
                    // A node counts as visible when it is in front of the camera and within 0.08
                    // of the screen edges; for example viewport x 1.05 passes, but 1.1 or any z at
                    // or below zero does not.
                    if (viewport.z <= 0f || viewport.x < -0.08f || viewport.x > 1.08f || viewport.y < -0.08f || viewport.y > 1.08f) continue;
                    int before = ___nodesOnScreen.Count;
                    // The current list count is passed as the index argument, and a longer list
                    // afterwards shows the node was accepted.
                    Attempt.Invoke(__instance, new object[] { node, before, playerScript });
                    if (___nodesOnScreen.Count > before && Time.time >= nextLogAt)
                    {
                        nextLogAt = Time.time + 10f;
                        GJCageTrap.Owner?.CageLogger.LogInfo("[GJ CAGE SCAN] Runtime scrap passed to vanilla scanner: " + node.headerText);
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions from Invoke reach here wrapped in TargetInvocationException, so the
                // logged message is the wrapper's; during the throttle window they are dropped
                // silently.
                if (Time.time < nextLogAt) return;
                nextLogAt = Time.time + 10f;
                GJCageTrap.Owner?.CageLogger.LogWarning("[GJ CAGE SCAN] Vanilla fallback unavailable: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Caches one renderer snapshot per species and builds fresh GameObjects from it, so each cage
    /// gets its own hierarchy while meshes and materials are shared.
    /// </summary>
    internal static class VanillaCageAppearance
    {
        /// <summary>
        /// One copied renderer: mesh, materials and a pose relative to the enemy root.
        /// ownsBakedMesh marks meshes created by baking, which must be destroyed here; prefab
        /// meshes are shared and must not be.
        /// </summary>
        private sealed class Part
        {
            internal Mesh mesh;
            internal bool ownsBakedMesh;
            internal Material[] materials;
            internal Vector3 pos, scale;
            internal Quaternion rot;
        }

        private sealed class Snapshot
        {
            internal readonly List<Part> parts = new List<Part>();
            /// <summary>
            /// Starting at infinity means the first Include sets both min and max to that point.
            /// </summary>
            internal Vector3 min = new Vector3(float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity);
            internal Vector3 max = new Vector3(float.NegativeInfinity, float.NegativeInfinity, float.NegativeInfinity);
            internal void Include(Vector3 v) { min = Vector3.Min(min, v); max = Vector3.Max(max, v); }
        }

        /// <summary>
        /// The first non-empty snapshot per species stays until ResetSession, and later Remember
        /// calls for that species are ignored.
        /// </summary>
        private static readonly Dictionary<int, Snapshot> looks = new Dictionary<int, Snapshot>();

        /// <summary>
        /// Only baked meshes are destroyed, because MeshFilter meshes still belong to the loaded
        /// prefab.
        /// </summary>
        internal static void ResetSession() { foreach (Snapshot snapshot in looks.Values) foreach (Part part in snapshot.parts) if (part.ownsBakedMesh && part.mesh != null) UnityEngine.Object.Destroy(part.mesh); looks.Clear(); }
        internal static void Remember(int species, EnemyAI source)
        {
            if (species < 0 || species >= GJCageTrap.Codes.Length || source == null || looks.ContainsKey(species)) return;
            Snapshot snapshot = Build(source);
            if (snapshot != null && snapshot.parts.Count > 0)
            {
                looks[species] = snapshot;
                GJCageTrap.Owner?.CageLogger.LogInfo("[GJ CAGE LOOK] Captured authentic " + GJCageTrap.NamesEn[species] + " renderers=" + snapshot.parts.Count);
            }
        }

        /// <summary>
        /// Walks from the renderer up to, but not including, the enemy root; a disabled renderer,
        /// any ancestor on layer 14 or 22, an inactive ancestor, or an ancestor name containing one
        /// of the listed words marks it as non-character.
        /// </summary>
        private static bool IsAuxiliaryVisual(Renderer renderer, EnemyAI enemy)
        {
            if (renderer == null || !renderer.enabled) return true;
            for (Transform t = renderer.transform; t != null && t != enemy.transform; t = t.parent)
            {
                int layer = t.gameObject.layer;
                if (layer == 14 || layer == 22) return true;
                string name = t.gameObject.name.ToLowerInvariant();
                if (name.Contains("particle") || name.Contains("broom") || name.Contains("mapdot") || name.Contains("radar") || name.Contains("scannode") ||
                    name.Contains("vfx") || name.Contains("visualeffect") || name.Contains("hitbox") || name.Contains("collider") || name.Contains("trigger") ||
                    name.Contains("debug") || name.Contains("marker") || !t.gameObject.activeSelf || name.Contains("target") || name.Contains("placeholder") ||
                    name.Contains("gizmo") || name.Contains("decal") || name.Contains("laser") || name.Contains("lightvolume") || name.Contains("vfx") || name.Contains("effectroot")) return true;
            }
            return false;
        }

        /// <summary>
        /// Only small meshes (up to 1200 vertices and a bounds diagonal up to 4) qualify, and every
        /// material must read as red. For example (0.9, 0.3, 0.2) passes, since 0.9 exceeds 1.28 ×
        /// 0.3 = 0.384; a missing color property falls back to white, which fails, and any null
        /// material or shader rejects the whole renderer.
        /// </summary>
        private static bool IsRedEffectPrimitive(Renderer renderer, Mesh mesh)
        {
            if (mesh == null || mesh.vertexCount > 1200 || mesh.bounds.size.magnitude > 4f) return false;
            Material[] materials = renderer.sharedMaterials;
            if (materials == null || materials.Length == 0) return false;
            int red = 0;
            foreach (Material material in materials)
            {
                if (material == null || material.shader == null) return false;
                Color c = material.HasProperty("_BaseColor") ? material.GetColor("_BaseColor") : material.HasProperty("_UnlitColor") ? material.GetColor("_UnlitColor") : material.HasProperty("_Color") ? material.GetColor("_Color") : Color.white;
                if (c.r > 0.65f && c.g < 0.59f && c.b < 0.59f && c.r > 1.28f * Mathf.Max(c.g, c.b)) red++;
            }
            return red == materials.Length;
        }

        /// <summary>
        /// Turns every kept renderer of the enemy into a Part and grows the snapshot bounds from
        /// each part's mesh box, giving null when nothing survives the filters.
        /// </summary>
        private static Snapshot Build(EnemyAI enemy)
        {
            Snapshot snapshot = new Snapshot();
            int effects = 0;
            foreach (Renderer renderer in enemy.GetComponentsInChildren<Renderer>(true))
            {
                if (IsAuxiliaryVisual(renderer, enemy)) { effects++; continue; }
                Mesh mesh = null;
                bool bakedOwned = false;
                if (renderer is SkinnedMeshRenderer skinned && skinned.sharedMesh != null)
                {
                    // Skinned meshes are baked in the prefab's current pose; a failed bake
                    // destroys the half-made mesh and counts as excluded.
                    try { mesh = new Mesh(); skinned.BakeMesh(mesh); bakedOwned = true; }
                    catch { if (mesh != null) UnityEngine.Object.Destroy(mesh); effects++; continue; }
                }
                else if (renderer is MeshRenderer)
                {
                    MeshFilter filter = renderer.GetComponent<MeshFilter>();
                    if (filter != null) mesh = filter.sharedMesh;
                }
                // Only meshes with 1 to 65000 vertices are kept; renderers without a mesh, such as
                // a MeshRenderer lacking a MeshFilter, are skipped without being counted.
                if (mesh == null || mesh.vertexCount == 0 || mesh.vertexCount > 65000) continue;
                Vector3 authoredSize = mesh.bounds.size;
                // Any bounds axis above 14 or a NaN size rejects the part; a baked copy is
                // destroyed first because nothing else holds it.
                if (authoredSize.x > 14f || authoredSize.y > 14f || authoredSize.z > 14f || float.IsNaN(authoredSize.x) || float.IsNaN(authoredSize.y) || float.IsNaN(authoredSize.z)) { if (bakedOwned) UnityEngine.Object.Destroy(mesh); effects++; continue; }
                if (IsRedEffectPrimitive(renderer, mesh)) { if (bakedOwned) UnityEngine.Object.Destroy(mesh); effects++; continue; }
                Part part = new Part();
                part.mesh = mesh;
                part.ownsBakedMesh = bakedOwned;
                part.materials = renderer.sharedMaterials;
                // Position and rotation are stored relative to the enemy root so the copy can be
                // rebuilt under any parent.
                part.pos = enemy.transform.InverseTransformPoint(renderer.transform.position);
                part.rot = Quaternion.Inverse(enemy.transform.rotation) * renderer.transform.rotation;
                Vector3 enemyScale = enemy.transform.lossyScale;
                Vector3 partScale = renderer.transform.lossyScale;
                // A BakeMesh result already contains its transform scale, so it is not
                // applied a second time to the detached copy.
                if (bakedOwned) partScale = Vector3.one;
                // Scale becomes relative to the enemy's; for example a part lossy scale of 2 under
                // an enemy of 0.5 gives 4. The 0.0001 floor avoids division by zero.
                part.scale = new Vector3(partScale.x / Mathf.Max(0.0001f, Mathf.Abs(enemyScale.x)), partScale.y / Mathf.Max(0.0001f, Mathf.Abs(enemyScale.y)), partScale.z / Mathf.Max(0.0001f, Mathf.Abs(enemyScale.z)));
                snapshot.parts.Add(part);
                GJCageTrap.Owner?.CageLogger.LogInfo("[GJ CAGE LOOK PART] " + enemy.GetType().Name + " part=" + renderer.name + " layer=" + renderer.gameObject.layer + " verts=" + mesh.vertexCount + " baked=" + bakedOwned + " scale=" + part.scale.ToString("F3"));
                Bounds b = mesh.bounds;
                Matrix4x4 m = Matrix4x4.TRS(part.pos, part.rot, part.scale);
                // The eight corners of the mesh box, placed by the part's pose, stretch the
                // snapshot bounds that InstantiateLook later centers and fits.
                for (int x = -1; x <= 1; x += 2) for (int y = -1; y <= 1; y += 2) for (int z = -1; z <= 1; z += 2) snapshot.Include(m.MultiplyPoint3x4(b.center + Vector3.Scale(b.extents, new Vector3(x, y, z))));
            }
            if (effects > 0) GJCageTrap.Owner?.CageLogger.LogInfo("[GJ CAGE LOOK] Excluded " + effects + " non-character effects/markers while baking " + enemy.GetType().Name);
            return snapshot.parts.Count > 0 ? snapshot : null;
        }

        /// <summary>
        /// Does nothing once a look is cached; otherwise it searches the loaded EnemyType assets
        /// for the species' name.
        /// </summary>
        internal static void FindLoadedPrefab(int species)
        {
            if (looks.ContainsKey(species)) return;
            string[] names = { "Nutcracker", "Hoarding Bug", "Bunker Spider", "Centipede", "Baboon Hawk", "Crawler", "Flowerman", "Butler", "Masked", "Cave Dweller", "Stingray", "Cadaver Bloom", "Bush Wolf", "Puma", "Doublewing", "Flower Snake" };
            // Entry i is the enemy name looked up for species i, so this order must follow the
            // species indices. A species past the sixteenth entry throws here.
            string wanted = names[species];
            // FindObjectsOfTypeAll also returns loaded assets that are not in the scene, so
            // prefabs can be found without a live enemy.
            foreach (EnemyType type in Resources.FindObjectsOfTypeAll<EnemyType>())
            {
                if (type == null || type.enemyPrefab == null) continue;
                EnemyAI enemy = type.enemyPrefab.GetComponent<EnemyAI>();
                // The match ignores case; if a match yields no parts the search goes on to the
                // next EnemyType with the same name.
                if (enemy != null && string.Equals(type.enemyName, wanted, StringComparison.OrdinalIgnoreCase)) { Remember(species, enemy); if (looks.ContainsKey(species)) break; }
            }
        }

        /// <summary>
        /// Builds a new hierarchy under orb from the cached snapshot and returns its root, or null
        /// when the species is out of range or has no look yet.
        /// </summary>
        internal static GameObject InstantiateLook(int species, Transform orb, float maxHeight = 0.34f, float maxWidth = 0.34f, Material overrideMaterial = null)
        {
            if (orb == null || species < 0 || species >= GJCageTrap.Codes.Length) return null;
            FindLoadedPrefab(species);
            if (!looks.TryGetValue(species, out Snapshot snapshot) || snapshot == null || snapshot.parts.Count == 0) return null;
            GameObject visualRoot = new GameObject("OriginalVanilla_" + GJCageTrap.Codes[species]);
            visualRoot.transform.SetParent(orb, false);
            visualRoot.transform.localPosition = Vector3.zero;
            // Preserve the vanilla authored proportions; clamp only a runaway
            // mesh authored in another unit scale.
            Vector3 size = snapshot.max - snapshot.min;
            float horizontal = Mathf.Max(size.x, size.z);
            // Takes the tighter of the height and width ratios. For example, bounds 2 high and 1
            // wide with both limits 0.76 give min(0.38, 0.76) = 0.38; the 0.15 floor keeps tiny
            // meshes from being blown up.
            float authenticFit = Mathf.Min(maxHeight / Mathf.Max(0.15f, size.y), maxWidth / Mathf.Max(0.15f, horizontal));
            float scale = Mathf.Clamp(authenticFit, 0.035f, 2.5f);
            Vector3 center = (snapshot.min + snapshot.max) * 0.5f;
            GameObject bakedRoot = new GameObject("Baked_Enemy_Actual_Meshes");
            bakedRoot.transform.SetParent(visualRoot.transform, false);
            bakedRoot.transform.localScale = Vector3.one * scale;
            // Shifting by the scaled center puts the middle of the snapshot bounds at the orb's
            // origin.
            bakedRoot.transform.localPosition = -center * scale;
            foreach (Part part in snapshot.parts)
            {
                if (part.mesh == null) continue;
                GameObject go = new GameObject("Vanilla_Render_Part");
                go.transform.SetParent(bakedRoot.transform, false);
                go.transform.localPosition = part.pos;
                go.transform.localRotation = part.rot;
                go.transform.localScale = part.scale;
                go.AddComponent<MeshFilter>().sharedMesh = part.mesh;
                MeshRenderer r = go.AddComponent<MeshRenderer>();
                // An override material fills every slot, using the part's material count with a
                // minimum of one; otherwise the shared prefab materials are used.
                r.sharedMaterials = overrideMaterial != null ? Enumerable.Repeat(overrideMaterial, Mathf.Max(1, part.materials != null ? part.materials.Length : 1)).ToArray() : part.materials;
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
            return visualRoot;
        }
    }
}
