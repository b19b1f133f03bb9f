/*
 * Loads a binary mesh-and-animation asset once, then builds merchant objects whose vertices are
 * animated on the CPU by morph offsets. Validate parses and checks the whole file into a static
 * Source. Create calls Validate, spawns one mesh object per part with a cached material, and hands
 * each mesh and its morph arrays to a Cloak20PosePlayer. The player samples four weights from the
 * idle or reach keyframe table on a throttled schedule and writes morphed vertices in Update. In
 * LateUpdate it turns the face part's upper vertices about a neck pivot. Parsed data, materials
 * and textures are static and shared by every merchant, while each player owns its meshes.
 */
using HarmonyLib;
using UnityEngine;
using GameNetcodeStuff;
using System;
using System.IO;
using System.Collections.Generic;
using System.Text;

namespace CyviVik;

internal static class Cloak20Merchant
{
    internal const float ModelHeight = 2.033f;
    /// <summary>
    /// Entries are never removed, so every merchant shares the same textures and materials.
    /// </summary>
    private static readonly Dictionary<string, Texture2D> Textures = new();
    private static readonly Dictionary<string, Material> Materials = new();
    /// <summary>
    /// Assigned only after a complete parse, so a failed Validate leaves it null and the next call
    /// retries; once it is set, later calls reuse it even if given a different folder.
    /// </summary>
    private static Source _source;
    private static string _folder;

    /// <summary>
    /// One sub-mesh: rest positions, UVs, four per-vertex morph offset sets, a flap offset and
    /// triangle indices, all sized by the part's vertex count.
    /// </summary>
    private sealed class Part
    {
        internal string Name, MaterialName, Texture;
        internal Color32 Color;
        internal bool DoubleSided;
        internal Vector3[] Base, Flap;
        internal Vector2[] Uv;
        internal Vector3[][] Morph;
        internal int[] Triangles;
    }

    private sealed class Source
    {
        internal float IdleDuration, ReachDuration;
        /// <summary>
        /// Flattened keyframes of four weights each, so frame k occupies [k*4 .. k*4+3].
        /// </summary>
        internal float[] Idle, Reach;
        internal List<Part> Parts = new();
    }

    /// <summary>
    /// A string is stored as a 32-bit length followed by that many UTF-8 bytes, and the length is
    /// checked before any bytes are read.
    /// </summary>
    private static string ReadString(BinaryReader br)
    {
        int n = br.ReadInt32();
        if (n < 0 || n > 1024) throw new InvalidDataException("CLOAK20 invalid string length");
        return Encoding.UTF8.GetString(br.ReadBytes(n));
    }

    private static Vector3 ReadVector3(BinaryReader br) => new(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());

    /// <summary>
    /// Reads in order: the magic, idle count and duration, reach count and duration, both weight
    /// tables, and the part count. Each part then has three strings, four colour bytes, a
    /// double-sided byte, vertex and index counts, 20 floats per vertex (position, UV, four morphs,
    /// flap) and the indices. Any bad size throws, so no partial Source is kept.
    /// </summary>
    internal static void Validate(string assets)
    {
        if (_source != null) return;
        _folder = assets;
        var loaded = new Source();
        using (var fs = File.OpenRead(Path.Combine(assets, "Cloak20Merchant.gjc2")))
        using (var br = new BinaryReader(fs))
        {
            if (Encoding.ASCII.GetString(br.ReadBytes(4)) != "GJC2") throw new InvalidDataException("Not a CLOAK_20 GJC2 asset");
            int idleCount = br.ReadInt32(); loaded.IdleDuration = br.ReadSingle();
            int reachCount = br.ReadInt32(); loaded.ReachDuration = br.ReadSingle();
            // At least two frames are needed because sampling always interpolates between a frame
            // and the next one.
            if (idleCount < 2 || idleCount > 300 || reachCount < 2 || reachCount > 300) throw new InvalidDataException("CLOAK_20 clip frame count invalid");
            loaded.Idle = new float[idleCount * 4];
            loaded.Reach = new float[reachCount * 4];
            for (int i = 0; i < loaded.Idle.Length; i++) loaded.Idle[i] = br.ReadSingle();
            for (int i = 0; i < loaded.Reach.Length; i++) loaded.Reach[i] = br.ReadSingle();
            int partCount = br.ReadInt32();
            if (partCount < 1 || partCount > 40) throw new InvalidDataException("CLOAK_20 part count invalid");
            for (int p = 0; p < partCount; p++)
            {
                var part = new Part { Name = ReadString(br), MaterialName = ReadString(br), Texture = ReadString(br), Color = new Color32(br.ReadByte(), br.ReadByte(), br.ReadByte(), br.ReadByte()), DoubleSided = br.ReadByte() != 0 };
                int vertexCount = br.ReadInt32(), triangleIndexCount = br.ReadInt32();
                // Three indices form one triangle, so 36 indices give 12 triangles; a count that
                // is not a multiple of three is rejected.
                if (vertexCount < 1 || vertexCount > 300000 || triangleIndexCount < 3 || triangleIndexCount > 1000000 || triangleIndexCount % 3 != 0) throw new InvalidDataException("CLOAK_20 bad mesh size: " + part.Name);
                part.Base = new Vector3[vertexCount]; part.Uv = new Vector2[vertexCount]; part.Morph = new Vector3[4][];
                for (int m = 0; m < 4; m++) part.Morph[m] = new Vector3[vertexCount];
                part.Flap = new Vector3[vertexCount];
                for (int v = 0; v < vertexCount; v++)
                {
                    part.Base[v] = ReadVector3(br); part.Uv[v] = new Vector2(br.ReadSingle(), br.ReadSingle());
                    for (int m = 0; m < 4; m++) part.Morph[m][v] = ReadVector3(br);
                    part.Flap[v] = ReadVector3(br);
                }
                part.Triangles = new int[triangleIndexCount];
                for (int i = 0; i < part.Triangles.Length; i++)
                {
                    int index = br.ReadInt32();
                    // Keeps Mesh.triangles in Create from ever receiving an index outside the
                    // vertex array.
                    if (index < 0 || index >= vertexCount) throw new InvalidDataException("CLOAK_20 invalid triangle");
                    part.Triangles[i] = index;
                }
                // A missing texture fails here, at load time, rather than later in GetTexture.
                if (!string.IsNullOrEmpty(part.Texture) && !File.Exists(Path.Combine(assets, part.Texture))) throw new FileNotFoundException("CLOAK_20 missing texture", part.Texture);
                loaded.Parts.Add(part);
            }
            // Leftover bytes mean the file's layout did not match what was read, so the whole file
            // is rejected.
            if (fs.Position != fs.Length) throw new InvalidDataException("CLOAK_20 unexpected trailing bytes");
        }
        _source = loaded;
    }

    internal static GameObject Create(Transform parent, Vector3 localPosition, Quaternion localRotation, float scale, string assets, float nearHz, float farHz, float farDistance, float pauseDistance, bool castShadows)
    {
        Validate(assets);
        var root = new GameObject("GJ_CLOAK_20_Rigged_Merchant");
        root.transform.SetParent(parent, false);
        root.transform.localPosition = localPosition;
        root.transform.localRotation = localRotation;
        root.transform.localScale = Vector3.one * scale;
        var player = root.AddComponent<Cloak20PosePlayer>();
        player.Initialize(_source.Idle, _source.IdleDuration, _source.Reach, _source.ReachDuration);
        player.ConfigurePerformance(nearHz, farHz, farDistance, pauseDistance);
        // Neck height for the hood pivot, equal to the NeckPivot the player turns the face part
        // about.
        Vector3 neckPivot = new Vector3(0f, 1.57f, 0f);
        var headPivot = new GameObject("GJ_CLOAK20_HeadPivot");
        headPivot.transform.SetParent(root.transform, false);
        headPivot.transform.localPosition = neckPivot;
        headPivot.transform.localRotation = Quaternion.identity;
        var renderers = new List<Renderer>();
        foreach (var p in _source.Parts)
        {
            // Parts with this prefix are parsed and validated but not instantiated.
            if (p.Name.StartsWith("PHOTO_PROJECTED_FRONT", StringComparison.Ordinal)) continue;
            var obj = new GameObject("CLOAK20_" + p.Name);
            bool head = p.Name == "HOOD_fitted_heavy_fabric" || p.Name == "HOOD_black_interior";
            // The negative offset cancels headPivot's offset, so hood parts appear where authored
            // while any rotation of headPivot would swing them about neck height.
            obj.transform.SetParent(head ? headPivot.transform : root.transform, false);
            if (head) obj.transform.localPosition = -neckPivot;
            var mesh = new Mesh { name = "CLOAK20_" + p.Name };
            // 16-bit indices can address only 65536 vertices, so larger parts need 32-bit indices.
            if (p.Base.Length > 65535) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            mesh.MarkDynamic(); mesh.vertices = p.Base; mesh.uv = p.Uv; mesh.triangles = p.Triangles;
            // Normals and bounds come from rest positions, and the player never recalculates them.
            // The bounds are padded by 0.25 on each side so morphed vertices near the edge are not
            // culled.
            mesh.RecalculateNormals(); mesh.RecalculateBounds(); var bounds = mesh.bounds; bounds.Expand(0.25f); mesh.bounds = bounds;
            obj.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = obj.AddComponent<MeshRenderer>(); renderer.sharedMaterial = GetMaterial(p);
            renderer.shadowCastingMode = castShadows ? UnityEngine.Rendering.ShadowCastingMode.On : UnityEngine.Rendering.ShadowCastingMode.Off; renderer.receiveShadows = true;
            renderers.Add(renderer);
            // Only the part with exactly this name gets head-yaw handling; if none matches,
            // LateUpdate does nothing.
            bool dynamicFace = p.Name == "SCAVENGER_Original_Lethal_Company_LOD1";
            player.Add(mesh, p.Base, p.Morph, p.Flap, dynamicFace);
        }
        player.SetRenderers(renderers.ToArray());
        return root;
    }

    /// <summary>
    /// Cached by material name, texture, RGB and double-sided flag, so parts with identical values
    /// share one Material; alpha is left out because it is forced to 1.
    /// </summary>
    private static Material GetMaterial(Part p)
    {
        string key = p.MaterialName + "/" + p.Texture + "/" + p.Color.r + "/" + p.Color.g + "/" + p.Color.b + "/" + p.DoubleSided;
        if (Materials.TryGetValue(key, out var cached)) return cached;
        // Tries HDRP Lit, then HDRP Unlit, then Standard, and every property write below is
        // guarded because these shaders expose different properties.
        var shader = Shader.Find("HDRP/Lit") ?? Shader.Find("HDRP/Unlit") ?? Shader.Find("Standard");
        if (shader == null) throw new InvalidOperationException("No compatible CLOAK20 shader");
        var material = new Material(shader) { name = "GJ_CLOAK20_" + p.MaterialName };
        Color baseColor = p.Color;
        // Fabric is darkened to 72 percent, so a channel of 200 (0.784) becomes about 0.565.
        if (p.MaterialName.IndexOf("Fabric", StringComparison.OrdinalIgnoreCase) >= 0)
            baseColor = new Color(baseColor.r * .72f, baseColor.g * .72f, baseColor.b * .72f, 1f);
        baseColor.a = 1f;
        if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", baseColor);
        if (material.HasProperty("_Color")) material.SetColor("_Color", baseColor);
        if (!string.IsNullOrEmpty(p.Texture))
        {
            var tex = GetTexture(p.Texture);
            if (material.HasProperty("_BaseColorMap")) material.SetTexture("_BaseColorMap", tex);
            if (material.HasProperty("_MainTex")) material.SetTexture("_MainTex", tex);
        }
        // Forces an opaque, non-metallic, slightly glossy surface with no alpha clipping and with
        // depth writes, whichever shader was found.
        if (material.HasProperty("_Metallic")) material.SetFloat("_Metallic", 0f);
        if (material.HasProperty("_Smoothness")) material.SetFloat("_Smoothness", .07f);
        if (material.HasProperty("_SurfaceType")) material.SetFloat("_SurfaceType", 0f); // opaque
        if (material.HasProperty("_BlendMode")) material.SetFloat("_BlendMode", 0f);
        if (material.HasProperty("_AlphaCutoffEnable")) material.SetFloat("_AlphaCutoffEnable", 0f);
        if (material.HasProperty("_SrcBlend")) material.SetFloat("_SrcBlend", 1f); // One
        if (material.HasProperty("_DstBlend")) material.SetFloat("_DstBlend", 0f); // Zero
        if (material.HasProperty("_ZWrite")) material.SetFloat("_ZWrite", 1f);
        // Cull mode 0 turns off back-face culling, so both sides of thin cloth render.
        if (p.DoubleSided)
        {
            if (material.HasProperty("_DoubleSidedEnable")) material.SetFloat("_DoubleSidedEnable", 1f);
            if (material.HasProperty("_CullMode")) material.SetFloat("_CullMode", 0f);
            if (material.HasProperty("_CullModeForward")) material.SetFloat("_CullModeForward", 0f);
            material.EnableKeyword("_DOUBLESIDED_ON");
        }
        material.DisableKeyword("_SURFACE_TYPE_TRANSPARENT");
        material.DisableKeyword("_ALPHATEST_ON");
        material.SetOverrideTag("RenderType", "Opaque"); material.renderQueue = 2000;
        Materials.Add(key, material); return material;
    }

    /// <summary>
    /// Each file is decoded once. LoadImage resizes the 2x2 placeholder to the image's size, and a
    /// decode failure throws instead of caching a blank texture.
    /// </summary>
    private static Texture2D GetTexture(string name)
    {
        if (Textures.TryGetValue(name, out var texture)) return texture;
        texture = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = "GJ_CLOAK20_" + name };
        if (!ImageConversion.LoadImage(texture, File.ReadAllBytes(Path.Combine(_folder, name)), false)) throw new InvalidDataException("CLOAK20 texture decode failed: " + name);
        var pixels = texture.GetPixels32();
        // Alpha is forced opaque so that transparency in the source image cannot show through.
        for (int i = 0; i < pixels.Length; i++) pixels[i].a = 255;
        texture.SetPixels32(pixels); texture.Apply(false, false);
        texture.wrapMode = TextureWrapMode.Repeat; texture.filterMode = FilterMode.Bilinear;
        Textures.Add(name, texture); return texture;
    }
}

/// <summary>
/// Create calls Initialize, ConfigurePerformance, Add for each part and then SetRenderers, all
/// before the first Update runs.
/// </summary>
internal sealed class Cloak20PosePlayer : MonoBehaviour
{
    /// <summary>
    /// Work is a reusable scratch buffer with the same length as Base, so updates allocate nothing.
    /// </summary>
    private sealed class AnimatedPart { internal Mesh Mesh; internal Vector3[] Base, Flap; internal Vector3[][] Morph; internal Vector3[] Work; }
    private readonly List<AnimatedPart> _parts = new();
    private AnimatedPart _facePart;
    private Vector3[] _faceTurned;
    /// <summary>
    /// Starting at NaN makes the first yaw comparison in LateUpdate fail, so the first pass always
    /// applies the turn.
    /// </summary>
    private float _headYaw, _appliedHeadYaw = float.NaN;
    /// <summary>
    /// Set whenever Update rewrites the face vertices, which discards the previous turn, so
    /// LateUpdate must redo the turn even if yaw is unchanged.
    /// </summary>
    private bool _faceBaseDirty;
    // Only the upper cowl/neck rotates; shoulders remain in the fixed body mesh.
    private static readonly Vector3 NeckPivot = new Vector3(0f, 1.57f, 0f);
    /// <summary>
    /// A face vertex whose rest height is at or below the bottom stays fixed, one at or above the
    /// top turns fully, and one in between is blended.
    /// </summary>
    private const float NeckBlendBottom = 1.44f, NeckBlendTop = 1.65f;
    private float[] _idle, _reach;
    private readonly float[] _weight = new float[4];
    private float _idleLength, _reachLength, _clock, _nextUpdate;
    private bool _reaching;
    /// <summary>
    /// Distances are kept squared so Update can compare them with sqrMagnitude directly; the
    /// defaults correspond to 10 and 24.
    /// </summary>
    private float _nearHz = 8f, _farHz = 2f, _farDistanceSq = 100f, _pauseDistanceSq = 576f;
    private bool _forceRefresh = true;
    private Renderer[] _renderers;

    internal void ConfigurePerformance(float nearHz, float farHz, float farDistance, float pauseDistance)
    {
        _nearHz = Mathf.Clamp(nearHz, 2f, 20f);
        _farHz = Mathf.Clamp(farHz, .5f, 10f);
        farDistance = Mathf.Clamp(farDistance, 5f, 25f);
        // For example, farDistance 30 clamps to 25, and pauseDistance 20 is raised to 26 so it
        // always exceeds the far distance by at least 1; the stored squares are 625 and 676.
        pauseDistance = Mathf.Max(farDistance + 1f, Mathf.Clamp(pauseDistance, 10f, 80f));
        _farDistanceSq = farDistance * farDistance; _pauseDistanceSq = pauseDistance * pauseDistance;
    }
    internal void SetRenderers(Renderer[] renderers) { _renderers = renderers; }
    /// <summary>
    /// With no renderers registered this reports visible, so Update's visibility skip never
    /// triggers.
    /// </summary>
    private bool AnyRendererVisible()
    {
        if (_renderers == null || _renderers.Length == 0) return true;
        foreach (var r in _renderers) if (r != null && r.enabled && r.isVisible) return true;
        return false;
    }

    internal void Initialize(float[] idle, float idleLength, float[] reach, float reachLength)
    {
        _idle = idle; _idleLength = idleLength; _reach = reach; _reachLength = reachLength;
    }

    /// <summary>
    /// Update reads Morph[0..3] with the same index as baseVertices, so four arrays of that length
    /// are required. A later face part replaces an earlier one.
    /// </summary>
    internal void Add(Mesh mesh, Vector3[] baseVertices, Vector3[][] morphs, Vector3[] flap, bool containsOriginalFace)
    {
        var part = new AnimatedPart { Mesh = mesh, Base = baseVertices, Morph = morphs, Flap = flap, Work = new Vector3[baseVertices.Length] };
        _parts.Add(part);
        if (containsOriginalFace)
        {
            _facePart = part; _faceTurned = new Vector3[baseVertices.Length]; _faceBaseDirty = true;
        }
    }

    // LateUpdate applies this yaw to the face mesh above the neck so the shoulders remain stationary.
    internal void SetHeadYaw(float yawDegrees) { _headYaw = Mathf.Clamp(yawDegrees, -35f, 35f); }

    /// <summary>
    /// Restarting the clock and clearing the throttle makes the next Update write the first reach
    /// pose.
    /// </summary>
    internal void PlayReach() { _clock = 0f; _reaching = true; _forceRefresh = true; _nextUpdate = 0f; }

    /// <summary>
    /// The clock uses scaled time while scheduling uses unscaled time. When the reach clip ends,
    /// playback returns to idle at time zero with a forced refresh.
    /// </summary>
    private void Update()
    {
        if (_idle == null || _reach == null) return;
        _clock += Time.deltaTime;
        if (_reaching && _clock >= _reachLength) { _reaching = false; _clock = 0f; _forceRefresh = true; }
        float now = Time.unscaledTime;
        if (!_forceRefresh && now < _nextUpdate) return;
        float distanceSq = 0f; bool hasPlayer = false;
        var manager = GameNetworkManager.Instance;
        if (manager != null && manager.localPlayerController != null) { distanceSq = (manager.localPlayerController.transform.position - transform.position).sqrMagnitude; hasPlayer = true; }
        // While idling and not forced, a player beyond the pause distance only causes a recheck
        // every 0.65 s. With no local player, distance counts as zero and the near rate applies.
        if (!_reaching && !_forceRefresh && hasPlayer && distanceSq > _pauseDistanceSq) { _nextUpdate = now + .65f; return; }
        // Beyond 4 units (16 squared) with no visible renderer, updates wait 0.45 s; closer than
        // that they continue even when unseen.
        if (!_reaching && !_forceRefresh && hasPlayer && distanceSq > 16f && !AnyRendererVisible()) { _nextUpdate = now + .45f; return; }
        float hz = hasPlayer && distanceSq > _farDistanceSq ? _farHz : _nearHz;
        // Reach is sampled at least 10 times a second at any distance.
        if (_reaching) hz = Mathf.Max(hz, 10f);
        _nextUpdate = now + 1f / hz; _forceRefresh = false;
        var frames = _reaching ? _reach : _idle;
        float duration = _reaching ? _reachLength : _idleLength;
        int count = frames.Length / 4;
        // With 4 frames over 2 s and a clock of 1.5, position is 1.5/2*3 = 2.25, so index is 2 and
        // t is 0.25.
        float position = Mathf.Repeat(_clock, duration) / duration * (count - 1);
        // Clamping to count-2 keeps index+1 valid; a position exactly on the last frame gives
        // index count-2 and t 1.
        int index = Mathf.Clamp(Mathf.FloorToInt(position), 0, count - 2);
        float t = position - index;
        for (int i = 0; i < 4; i++) _weight[i] = Mathf.Lerp(frames[index * 4 + i], frames[(index + 1) * 4 + i], t);
        float idle1 = _weight[0], idle2 = _weight[1], right = _weight[2], left = _weight[3];
        // For example, right 0.8 and left 0.5 give 0.8 + 0.1 = 0.9, and the result is capped at 1.
        float flap = _reaching ? Mathf.Clamp01(right + left * .2f) : 0f;
        foreach (var part in _parts)
        {
            var m0 = part.Morph[0]; var m1 = part.Morph[1]; var r = part.Morph[2]; var l = part.Morph[3];
            if (_reaching)
                for (int i = 0; i < part.Work.Length; i++) part.Work[i] = part.Base[i] + r[i] * right + l[i] * left + part.Flap[i] * flap;
            else
                for (int i = 0; i < part.Work.Length; i++) part.Work[i] = part.Base[i] + m0[i] * idle1 + m1[i] * idle2;
            part.Mesh.vertices = part.Work;
            if (part == _facePart) _faceBaseDirty = true;
        }
    }

    /// <summary>
    /// Runs after Update in the same frame and overwrites the face vertices just uploaded.
    /// Influence comes from rest height, not morphed height, so the blend zone stays put while the
    /// body animates.
    /// </summary>
    private void LateUpdate()
    {
        if (_facePart == null || _faceTurned == null) return;
        // Nothing is redone when the vertices are unchanged and yaw has moved less than 0.1
        // degrees since it was last applied.
        if (!_faceBaseDirty && Mathf.Abs(Mathf.DeltaAngle(_appliedHeadYaw, _headYaw)) < 0.1f) return;
        Quaternion q = Quaternion.Euler(0f, _headYaw, 0f);
        Vector3[] work = _facePart.Work;
        Vector3[] restingBase = _facePart.Base;
        for (int i = 0; i < work.Length; i++)
        {
            float blend = Mathf.InverseLerp(NeckBlendBottom, NeckBlendTop, restingBase[i].y);
            // Smoothstep: a rest y of 1.545 gives blend 0.5 and influence 0.5, so the vertex moves
            // halfway toward its turned position.
            float influence = blend * blend * (3f - 2f * blend);
            if (influence <= 0f) { _faceTurned[i] = work[i]; continue; }
            Vector3 p = work[i];
            // Rotates about the vertical axis through the neck pivot rather than about the origin.
            Vector3 turned = NeckPivot + q * (p - NeckPivot);
            _faceTurned[i] = influence >= 1f ? turned : Vector3.Lerp(p, turned, influence);
        }
        _facePart.Mesh.vertices = _faceTurned;
        _appliedHeadYaw = _headYaw;
        _faceBaseDirty = false;
    }

    /// <summary>
    /// Destroys only this instance's meshes; materials and textures stay in the static caches for
    /// other merchants.
    /// </summary>
    private void OnDestroy()
    {
        foreach (var part in _parts) if (part.Mesh != null) Destroy(part.Mesh);
        _parts.Clear();
    }
}
