/*
 * Draws an animated cosmetic aura around a networked shovel object. Sync, called from elsewhere,
 * adds or removes one component per spawned object so that each upgraded state with a nonzero
 * effect id has a component whose Kind matches it. On Start the component measures the shovel's
 * mesh into a local long axis, a width and a set of surface points. It then builds a camera-facing
 * particle mesh and several inflated shell copies of the shovel that glow as a rim. Every
 * LateUpdate the shells are recoloured and, unless the shovel is hidden or far away, the particle
 * mesh is rebuilt in world space for the current camera using the effect routine chosen by Kind.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
namespace VeltaTec;
internal class ShovelFx : MonoBehaviour
{
    /// <summary>
    /// Effect id compared against (int)Variant values; it is set by Sync right after AddComponent
    /// and is read in Start, so it must be set before the first frame.
    /// </summary>
    public int Kind;

    private GameObject? _go;
    private Mesh? _mesh;
    private MeshRenderer? _mr;

    /// <summary>
    /// _a and _b are the ends of the shovel's longest bounding axis in this object's local space;
    /// _axis, _side and _up are unit local axes, with _side the wider of the two remaining axes.
    /// </summary>
    private Vector3 _a, _b, _axis, _side, _up;
    private float _len = 1.2f, _width = 0.12f;

    /// <summary>
    /// Parallel lists of sampled surface points and their normals in this object's local space;
    /// Measure guarantees at least 8 entries, so every Random.Range(0, _pts.Count) in the effects
    /// has a valid index.
    /// </summary>
    private readonly List<Vector3> _pts = new(), _nrm = new();
    /// <summary>
    /// Renderers counted as the shovel body; they drive visibility and are the sources for the
    /// shells.
    /// </summary>
    private readonly List<Renderer> _shovelRenderers = new();

    /// <summary>
    /// One component per network object id, so Sync never stacks two auras on the same object.
    /// </summary>
    private static readonly Dictionary<ulong, ShovelFx> _active = new();

    private struct P
    {
        /// <summary>
        /// Pt indexes _pts and _nrm; Life runs from 0 to 1 and gains Rate per second; Seed, Off and
        /// Ang are per-particle random phase, offset and angle; Size scales the sprite.
        /// </summary>
        public int Pt;
        public float Life, Rate, Seed, Size;
        public Vector3 Off;
        public float Ang;
    }
    private P[] _ps = System.Array.Empty<P>();
    /// <summary>
    /// Thunder timing: a burst lasts until _burstUntil, the next one may start at _nextBurst, and
    /// arcs are re-rolled no sooner than _nextArc.
    /// </summary>
    private float _burstUntil;
    private float _nextBurst;
    private float _nextArc;
    /// <summary>
    /// World-space polylines of the current thunder arcs, kept between frames until re-rolled or
    /// the burst ends.
    /// </summary>
    private readonly List<Vector3[]> _arcs = new();

    // frame build
    private List<Vector3> _v = new();
    /// <summary>
    /// Per-frame vertex, UV and index buffers, all in world space; Rebuild clears them and the
    /// effect routines append to them through Quad and Strip.
    /// </summary>
    private List<Vector2> _uv = new();
    private List<int> _tri = new();
    /// <summary>
    /// Camera position and basis cached by Rebuild for the billboard helpers.
    /// </summary>
    private Vector3 _camPos, _camR, _camU, _camF;
    /// <summary>
    /// World length of the _a to _b segment; most effect offsets and sizes are fractions of it, so
    /// the aura scales with the shovel.
    /// </summary>
    private float _wl;

    /// <summary>
    /// Extra smoke particles, allocated only for the Void effect and empty otherwise.
    /// </summary>
    private P[] _smokePs = System.Array.Empty<P>();

    // aura shells to render backfaces of the real mesh as a rim around it
    private readonly List<GameObject> _shellGos = new();
    /// <summary>
    /// Shell renderers are added renderer by renderer, each followed by exactly ShellOut.Length
    /// layers, so layer k of every renderer sits at indices k, k+4, k+8 and so on, which SetShell
    /// relies on.
    /// </summary>
    private readonly List<Renderer> _shellRs = new();
    private readonly List<Mesh> _shellMeshes = new();
    /// <summary>
    /// Per-layer outward push as a fraction of the shovel's world length; layer 0 is the tightest
    /// and brightest.
    /// </summary>
    private static readonly float[] ShellOut = new[] { 0.004f, 0.010f, 0.018f, 0.030f };
    private Material[]? _shellMats;
    /// <summary>
    /// Last visibility applied to the shells; it starts false, so shells are created disabled until
    /// LateUpdate first sees the shovel.
    /// </summary>
    private bool _visible;

    /// <summary>
    /// Beyond FarCull distance the particle overlay is hidden; beyond HalfRate it is rebuilt only
    /// every other frame.
    /// </summary>
    private const float FarCull = 30f;
    private const float HalfRate = 12f;
    private float _lastRebuild;

    // ------------------------------------------------------------------
    public static void Sync()
    {
        // With no network manager nothing can be looked up, so all tracked entries are dropped;
        // the components themselves are not destroyed here.
        var nm = Unity.Netcode.NetworkManager.Singleton;
        if (nm == null || nm.SpawnManager == null)
        {
            _active.Clear();
            return;
        }
        foreach (var kv in Store.AllStates)
        {
            // Upgraded states use their Fx id, and any other state maps to 0, meaning no aura.
            int want = kv.Value.Upgraded ? kv.Value.Fx : 0;
            _active.TryGetValue(kv.Key, out var cur);
            // A Kind change destroys the old component instead of retargeting it, because Build
            // sizes particles and shells for one Kind only.
            if (cur != null && cur.Kind != want)
            {
                Destroy(cur);
                _active.Remove(kv.Key);
                cur = null;
            }
            // A component is added only when the id resolves to a live spawned object; otherwise
            // it is retried on the next Sync.
            if (want != 0 && cur == null &&
                nm.SpawnManager.SpawnedObjects.TryGetValue(kv.Key, out var no) &&
                no != null)
            {
                var c = no.gameObject.AddComponent<ShovelFx>();
                c.Kind = want;
                _active[kv.Key] = c;
            }
        }
        // Removals are gathered first because _active cannot be changed while it is being
        // enumerated.
        List<ulong>? gone = null;
        foreach (var kv in _active)
        {
            var s = Store.StateOf(kv.Key);
            // kv.Value == null also catches components Unity has already destroyed, for example
            // with their GameObject.
            if (kv.Value == null || s == null || !s.Upgraded || s.Fx == 0)
                (gone ??= new List<ulong>()).Add(kv.Key);
        }
        if (gone != null)
            foreach (var id in gone)
            {
                if (_active.TryGetValue(id, out var c) && c != null) Destroy(c);
                _active.Remove(id);
            }
    }

    /// <summary>
    /// Failures while building are logged once under a fixed key and leave _mr null, which makes
    /// LateUpdate do nothing.
    /// </summary>
    private void Start()
    {
        try { Build(); }
        catch (System.Exception ex) { MerchantPlugin.LogOnce("fxbuild", ex); }
    }

    private void OnDisable()
    {
        // Shell objects live under the shovel's own mesh transforms, so they go inactive with it;
        // only the unparented overlay object needs hiding by hand.
        if (_mr != null) _mr.enabled = false; // hide the overlay only
    }

    private void OnDestroy()
    {
        // Destroys only what this component created; in the scaled-shell case the source mesh is
        // shared and is deliberately absent from _shellMeshes.
        if (_go != null) Destroy(_go);
        foreach (var go in _shellGos) if (go != null) Destroy(go);
        foreach (var m in _shellMeshes) if (m != null) Destroy(m);
        if (_shellMats != null)
            foreach (var m in _shellMats) if (m != null) Destroy(m);
        if (_mesh != null) Destroy(_mesh);
    }

    // ------------------------------------------------------------------ setup
    private void Measure()
    {
        // Collects the bounds of all shovel meshes, including inactive children, expressed in this
        // object's local space.
        bool any = false;
        Bounds b = default;
        var filters = GetComponentsInChildren<MeshFilter>(true);
        foreach (var f in filters)
        {
            var r = f.GetComponent<Renderer>();
            if (f.sharedMesh == null || r == null) continue;
            // scan decal is a transparent plane overlay, weighting it in would skew the axis
            if (f.name.IndexOf("Scan", System.StringComparison.Ordinal) >= 0) continue;
            _shovelRenderers.Add(r);
            var mb = f.sharedMesh.bounds;
            // Each mesh's 8 bounding-box corners are taken to world space and then into this
            // object's space, so child rotation and scale are reflected; bit i selects the sign of
            // each axis.
            for (int i = 0; i < 8; i++)
            {
                var c = mb.center + Vector3.Scale(mb.extents,
                    new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                var w = f.transform.TransformPoint(c);
                var l = transform.InverseTransformPoint(w);
                if (!any) { b = new Bounds(l, Vector3.zero); any = true; }
                else b.Encapsulate(l);
            }
        }
        // With no usable mesh, a default box with its long axis on z is assumed.
        if (!any) b = new Bounds(Vector3.zero, new Vector3(0.25f, 0.1f, 1.2f));

        var e = b.extents;
        float[] arr = { e.x, e.y, e.z };
        // Picks the longest extent as the axis and, of the other two, the larger as side and the
        // smaller as up; e.g. extents (0.1, 0.05, 0.6) give axis z, side x, up y, _len 1.2 and
        // _width 0.1.
        int li = e.x >= e.y && e.x >= e.z ? 0 : (e.y >= e.z ? 1 : 2);
        int s1 = (li + 1) % 3, s2 = (li + 2) % 3;
        int sideAxis = arr[s1] >= arr[s2] ? s1 : s2, upAxis = sideAxis == s1 ? s2 : s1;
        _axis = Axis(li); _side = Axis(sideAxis); _up = Axis(upAxis);
        _len = arr[li] * 2f;
        // Width is clamped to 0.04–0.30 so the aurora radius stays within a visible range.
        _width = Mathf.Clamp(arr[sideAxis], 0.04f, 0.30f);

        // The segment ends lie on the bounds centre line at both ends of the long axis.
        _a = b.center - _axis * arr[li];
        _b = b.center + _axis * arr[li];

        // surface points + their normals from actual mesh triangles
        try
        {
            foreach (var f in filters)
            {
                var r = f.GetComponent<Renderer>();
                if (f.sharedMesh == null || r == null || !_shovelRenderers.Contains(r)) continue;
                if (!f.sharedMesh.isReadable) continue; // store mesh may not be readable on this Unity build
                var vs = f.sharedMesh.vertices;
                var ns = f.sharedMesh.normals;
                // Sampling stride aims at about 200 points per mesh; 1000 vertices give a step of
                // 5 and 200 points, and fewer than 200 vertices use every vertex.
                int step = Mathf.Max(1, vs.Length / 200);
                for (int i = 0; i < vs.Length; i += step)
                {
                    _pts.Add(transform.InverseTransformPoint(f.transform.TransformPoint(vs[i])));
                    // Normals are used only when there is one per vertex; otherwise _up stands in
                    // so each point still has a direction.
                    var nn = ns != null && ns.Length == vs.Length
                        ? transform.InverseTransformDirection(f.transform.TransformDirection(ns[i])).normalized
                        : _up;
                    _nrm.Add(nn);
                }
            }
        }
        catch { _pts.Clear(); _nrm.Clear(); }

        // Fallback: 120 random points along the axis; points in the last 32 % toward _b spread
        // across the full width and the rest across 15 % of it, with normals randomly ±_up.
        if (_pts.Count < 8)
        {
            _pts.Clear(); _nrm.Clear();
            for (int i = 0; i < 120; i++)
            {
                float u = Random.value;
                float wx = u > 0.68f ? _width : _width * 0.15f;
                _pts.Add(Vector3.Lerp(_a, _b, u) + _side * Random.Range(-1f, 1f) * wx);
                _nrm.Add(Random.value > 0.5f ? _up : -_up);
            }
        }
    }

    /// <summary>
    /// Maps 0, 1, 2 to the local x, y and z unit vectors.
    /// </summary>
    private static Vector3 Axis(int i) => i == 0 ? Vector3.right : i == 1 ? Vector3.up : Vector3.forward;

    private void Build()
    {
        // Measure runs first because both the particles and the shells depend on _pts, _a and _b.
        Measure();
        var mat = AuraAssets.Mat;
        if (mat == null) return; // no aura assets, nothing to draw

        _go = new GameObject("GJ_ShovelAura");
        // The overlay stays on the shovel's layer so it is drawn by the same cameras; LateUpdate
        // copies the layer again every frame.
        _go.layer = gameObject.layer;
        _mesh = new Mesh { name = "GJ_ShovelAura" };
        // Marked dynamic because Rebuild replaces its contents nearly every frame.
        _mesh.MarkDynamic();
        var mf = _go.AddComponent<MeshFilter>();
        mf.sharedMesh = _mesh;
        _mr = _go.AddComponent<MeshRenderer>();
        _mr.sharedMaterial = mat;
        _mr.shadowCastingMode = ShadowCastingMode.Off;
        _mr.receiveShadows = false;

        // Void smoke uses its own rate range, which is reapplied after each respawn in VoidFx.
        if (Kind == (int)Variant.Void)
        {
            _smokePs = new P[18];
            for (int i = 0; i < _smokePs.Length; i++) { Respawn(ref _smokePs[i], i, true); _smokePs[i].Rate = Random.Range(0.13f, 0.20f); }
        }

        // Particle counts per effect; the default branch covers the Aurora effect.
        int n = Kind switch
        {
            (int)Variant.Gold => 26,
            (int)Variant.Thunder => 16,
            (int)Variant.Inferno => 60,
            (int)Variant.Sakura => 22,
            (int)Variant.Frost => 34,
            (int)Variant.Prism => 26,
            (int)Variant.Hearts => 7,
            (int)Variant.Void => 48,
            _ => 54,
        };
        _ps = new P[n];
        // first = true randomizes the starting Life so particles do not all appear and die
        // together.
        for (int i = 0; i < _ps.Length; i++) Respawn(ref _ps[i], i, true);

        BuildShells(mat);
    }

    // Back-face aura shells: duplicate each readable mesh a few times and
    // push its vertices along the averaged (welded, smoothed) normals, render
    // them with cull front under a glow material, so they read as an even rim
    // that hugs the real geometry from any angle. Non-readable meshes get a
    // scaled copy instead.
    private void BuildShells(Material baseMat)
    {
        // World length of the axis, used so shell thickness is a fixed fraction of the shovel's
        // size whatever its scale.
        float baseScale = (transform.TransformPoint(_b) - transform.TransformPoint(_a)).magnitude;
        if (baseScale < 0.01f) baseScale = 1f;

        _shellMats = new Material[ShellOut.Length];
        for (int i = 0; i < ShellOut.Length; i++)
        {
            // One material copy per layer so each layer can take its own texture offset and colour
            // in SetShell.
            var m = new Material(baseMat) { name = "GJ_FX_AuraShell" + i };
            // cull front -> render the far side walls only
            foreach (var prop in new[] { "_CullMode", "_CullModeForward" })
                if (m.HasProperty(prop)) m.SetFloat(prop, (float)CullMode.Front);
            // sample a single texel; the frame loop moves the offset via SetShell
            foreach (var prop in new[] { "_UnlitColorMap", "_MainTex" })
                if (m.HasProperty(prop)) m.SetTextureScale(prop, Vector2.zero);
            _shellMats[i] = m;
        }

        int baked = 0, cheap = 0;
        foreach (var r in _shovelRenderers)
        {
            if (r == null) continue;
            // skinned-mesh shells are skipped; store shovel is rigid
            if (r is SkinnedMeshRenderer) continue;
            var mf = r.GetComponent<MeshFilter>();
            if (mf == null || mf.sharedMesh == null) continue;

            var src = mf.sharedMesh;
            var s = mf.transform.lossyScale;
            // Mean absolute world scale of the mesh object, floored to avoid division by zero,
            // converts the world-space push into mesh-local units.
            float avg = Mathf.Max(0.0001f, (Mathf.Abs(s.x) + Mathf.Abs(s.y) + Mathf.Abs(s.z)) / 3f);

            Vector3[]? verts = null, norms = null;
            int[]? tris = null;
            if (src.isReadable)
            {
                try
                {
                    verts = src.vertices;
                    tris = src.triangles;
                    // Smoothed normals keep split vertices at hard edges moving together, so the
                    // pushed shell does not crack open at seams.
                    norms = SmoothNormals(verts, src.normals, tris);
                }
                catch { verts = null; } // store mesh may be non-readable despite the flag
            }

            for (int i = 0; i < ShellOut.Length; i++)
            {
                // Example: baseScale 1.2 and avg 1 give a local push of 0.0048 for layer 0 and
                // 0.036 for layer 3.
                float delta = ShellOut[i] * baseScale / avg; // local-space inflate
                var go = new GameObject("GJ_AuraShell" + i);
                go.layer = mf.gameObject.layer;
                // Parented without keeping world position, so the shell inherits the mesh's exact
                // transform and follows it.
                go.transform.SetParent(mf.transform, false);
                var smf = go.AddComponent<MeshFilter>();

                if (verts != null)
                {
                    var pushed = new Vector3[verts.Length];
                    // Each vertex moves along its smoothed normal, inflating the whole surface
                    // evenly.
                    for (int v = 0; v < verts.Length; v++) pushed[v] = verts[v] + norms![v] * delta;
                    var sm = new Mesh { name = "GJ_AuraShell" + i };
                    // UVs are dummies (shader samples a cell center via offset alone)
                    if (pushed.Length > 65000) sm.indexFormat = IndexFormat.UInt32;
                    sm.vertices = pushed;
                    sm.uv = new Vector2[pushed.Length];
                    sm.triangles = tris;
                    sm.RecalculateBounds();
                    smf.sharedMesh = sm;
                    _shellMeshes.Add(sm);
                    if (i == 0) baked++;
                }
                else
                {
                    // scaled copy keyed to the mesh bounds: +d in world ~ scale*sz/mean(sz), matching
                    // the readable-mesh outward extent of `delta`
                    var mb = src.bounds;
                    var sz = mb.size;
                    // Each axis grows by 2·delta so each face moves out by about delta; size 0.2
                    // and delta 0.005 give 1.05, and Max(size, delta) keeps a flat axis at a
                    // factor of 3 instead of dividing by zero.
                    var gs = new Vector3(
                        1f + 2f * delta / Mathf.Max(sz.x, delta),
                        1f + 2f * delta / Mathf.Max(sz.y, delta),
                        1f + 2f * delta / Mathf.Max(sz.z, delta));
                    go.transform.localScale = gs;
                    // mesh + center offset: u' = (u - ctr) * gs + ctr keeps the effective pivot at the store
                    // mesh's own bounds center, in case it is not the GameObject origin
                    go.transform.localPosition = mb.center - Vector3.Scale(gs, mb.center);
                    smf.sharedMesh = src;
                    if (i == 0) cheap++;
                }

                var smr = go.AddComponent<MeshRenderer>();
                smr.sharedMaterial = _shellMats[i];
                smr.shadowCastingMode = ShadowCastingMode.Off;
                smr.receiveShadows = false;
                // New shells follow the current visibility, which during Build is still false.
                smr.enabled = _visible;
                _shellGos.Add(go);
                _shellRs.Add(smr);
            }
        }
        // Reports how many renderers got pushed or scaled shells, logged only once.
        MerchantPlugin.LogOnceInfo("auraShells", $"ELNEVEX merchant: aura shells readable={baked} scaled={cheap}");
    }

    /// <summary>Area-weighted vertex normals grouped by quantized position, so
    /// normals line up across seams; fall back to existing normal, then up.</summary>
    private static Vector3[] SmoothNormals(Vector3[] vs, Vector3[] ns, int[] tris)
    {
        // Positions are quantized to 1/2000 of a unit, so vertices that coincide within that step
        // share one accumulated normal.
        static Vector3Int K(Vector3 v) => new(
            Mathf.RoundToInt(v.x * 2000f), Mathf.RoundToInt(v.y * 2000f), Mathf.RoundToInt(v.z * 2000f));
        var acc = new Dictionary<Vector3Int, Vector3>();
        // The i + 2 bound ignores a trailing incomplete triangle.
        for (int i = 0; i + 2 < tris.Length; i += 3)
        {
            var a = vs[tris[i]]; var b = vs[tris[i + 1]]; var c = vs[tris[i + 2]];
            // The cross product's length is twice the triangle's area, so larger faces weigh more
            // in the average.
            var face = Vector3.Cross(b - a, c - a); // area-weighted face normal
            for (int t = 0; t < 3; t++)
            {
                var k = K(vs[tris[i + t]]);
                acc.TryGetValue(k, out var cur);
                acc[k] = cur + face;
            }
        }
        var outN = new Vector3[vs.Length];
        for (int i = 0; i < vs.Length; i++)
        {
            acc.TryGetValue(K(vs[i]), out var acc_);
            // If the summed normal vanishes, as for an unused vertex or one whose faces cancel,
            // the mesh's own normal is used, then world up.
            outN[i] = acc_.sqrMagnitude > 1e-12f ? acc_.normalized
                : (ns != null && ns.Length == vs.Length ? ns[i] : Vector3.up);
        }
        return outN;
    }

    /// <summary>
    /// Sets one shell layer's colour and brightness across every shovel renderer.
    /// </summary>
    private void SetShell(int layer, int row, float bright)
    {
        if (_shellMats == null || layer >= _shellMats.Length) return;
        var m = _shellMats[layer];
        // Brightness is floored at 0.01 so the lookup always gets a valid cell, while visibility
        // below uses the unfloored value.
        var c = AuraAssets.CellCenter(row, Mathf.Max(bright, 0.01f));
        foreach (var prop in new[] { "_UnlitColorMap", "_MainTex" })
            if (m.HasProperty(prop)) m.SetTextureOffset(prop, c);
        // Layers at or below 0.03 brightness are turned off rather than drawn nearly black.
        bool vis = bright > 0.03f;
        // Steps by the layer count to reach this layer on every renderer, following the order
        // BuildShells used.
        for (int n = layer; n < _shellRs.Count; n += ShellOut.Length)
            if (_shellRs[n] != null) _shellRs[n].enabled = vis && _visible;
    }

    private void Shells(float t)
    {
        // Default fade per layer from innermost to outermost, so the rim softens outward.
        float[] layerFade = { 1f, 0.66f, 0.40f, 0.20f };
        switch (Kind)
        {
            case (int)Variant.Gold:
            {
                float b = 0.85f + 0.15f * Mathf.Sin(t * 1.6f);
                for (int i = 0; i < 4; i++) SetShell(i, AuraAssets.RowGold, 0.6f * layerFade[i] * b);
                break;
            }
            case (int)Variant.Thunder:
            {
                // During a thunder burst the shells flicker randomly every frame; between bursts
                // they hum gently at about 0.42.
                float b = Time.time < _burstUntil ? Random.Range(0.75f, 1.05f) : 0.42f + 0.05f * Mathf.Sin(t * 9f);
                for (int i = 0; i < 4; i++) SetShell(i, AuraAssets.RowBlue, b * layerFade[i]);
                break;
            }
            case (int)Variant.Inferno:
            {
                // Perlin noise gives the fire shells an irregular flicker instead of a smooth
                // sine.
                float b = 0.75f + 0.25f * Mathf.PerlinNoise(t * 3f, 0.3f);
                SetShell(0, AuraAssets.RowFireYellow, 0.6f * b);
                SetShell(1, AuraAssets.RowFireOrange, 0.45f * b);
                SetShell(2, AuraAssets.RowFireOrange, 0.28f * b);
                SetShell(3, AuraAssets.RowFireRed, 0.16f * b);
                break;
            }
            case (int)Variant.Sakura:
            {
                float b = 0.9f + 0.1f * Mathf.Sin(t * 1.2f);
                for (int i = 0; i < 4; i++) SetShell(i, AuraAssets.RowSakura, 0.55f * layerFade[i] * b);
                break;
            }
            case (int)Variant.Frost:
            {
                float b = 0.9f + 0.1f * Mathf.Sin(t * 0.9f);
                for (int i = 0; i < 4; i++) SetShell(i, AuraAssets.RowFrost, 0.6f * layerFade[i] * b);
                break;
            }
            case (int)Variant.Prism:
            {
                float b = 0.88f + 0.12f * Mathf.Sin(t * 2f);
                for (int i = 0; i < 4; i++) SetShell(i, AuraAssets.RowWhite, 0.5f * layerFade[i] * b);
                break;
            }
            case (int)Variant.Hearts:
            {
                // |sin|^6 stays near zero with short sharp peaks, which makes a heartbeat pulse;
                // brightness runs from 0.45 to 0.65 before the layer fade.
                float b = Mathf.Pow(Mathf.Abs(Mathf.Sin(t * 2.4f)), 6f);
                for (int i = 0; i < 4; i++) SetShell(i, AuraAssets.RowHeartAura, (0.45f + 0.2f * b) * layerFade[i]);
                break;
            }
            case (int)Variant.Void:
            {
                float b = 0.82f + 0.18f * Mathf.Sin(t * 0.8f);
                float w = 0.5f + 0.5f * Mathf.Sin(t * 0.37f);
                SetShell(0, AuraAssets.RowVoid, 0.65f * b);
                SetShell(1, AuraAssets.RowVoidMag, (0.44f + 0.08f * w) * b);
                SetShell(2, AuraAssets.RowVoidMag, 0.30f * b);
                SetShell(3, AuraAssets.RowVoidDeep, 0.16f * b);
                break;
            }
            default: // Aurora
            {
                float b = 0.9f + 0.1f * Mathf.Sin(t * 1.3f);
                for (int i = 0; i < 4; i++)
                    SetShell(i, AuroraRow(t * 0.07f + 0.1f * Mathf.Sin(t * 0.35f) + i * 0.12f), 0.6f * layerFade[i] * b);
                break;
            }
        }
    }

    /// <summary>
    /// Gives a particle a new surface point, seed, offset and angle; only the first spawn
    /// randomizes Life, and later respawns start at 0.
    /// </summary>
    private void Respawn(ref P p, int i, bool first)
    {
        p.Pt = Random.Range(0, _pts.Count);
        p.Seed = Random.value;
        p.Life = first ? Random.value : 0f;
        p.Off = Random.insideUnitSphere;
        p.Ang = Random.value * Mathf.PI * 2f;
        // Rate is Life gained per second, so 0.5 means a two-second lifetime; the default case
        // comes before others in the text but still applies only to Kind values not listed.
        switch (Kind)
        {
            case (int)Variant.Gold:
                p.Rate = Random.Range(0.35f, 0.7f); p.Size = Random.Range(0.6f, 1f); break;
            case (int)Variant.Thunder:
                p.Rate = Random.Range(2.5f, 4f); p.Size = Random.Range(0.5f, 1f); break;
            case (int)Variant.Inferno:
                p.Rate = Random.Range(0.9f, 1.6f); p.Size = Random.Range(0.7f, 1.2f); break;
            default:
                p.Rate = Random.Range(0.11f, 0.18f); p.Size = Random.Range(0.7f, 1.1f); break;
            case (int)Variant.Sakura:
                p.Rate = Random.Range(0.14f, 0.22f); p.Size = Random.Range(0.7f, 1.1f); break;
            case (int)Variant.Frost:
                p.Rate = Random.Range(0.15f, 0.3f); p.Size = Random.Range(0.6f, 1.1f); break;
            case (int)Variant.Prism:
                p.Rate = Random.Range(0.7f, 1.2f); p.Size = Random.Range(0.6f, 1.1f); break;
            case (int)Variant.Hearts:
                p.Rate = Random.Range(0.22f, 0.32f); p.Size = Random.Range(0.7f, 1.1f); break;
            case (int)Variant.Void:
                p.Rate = Random.Range(0.35f, 0.6f); p.Size = Random.Range(0.7f, 1.1f); break;
        }
    }

    // ------------------------------------------------------------------ update
    private static Camera? ViewCam
    {
        get
        {
            // Prefers the round's active camera, since that is the one currently rendering.
            var r = StartOfRound.Instance;
            if (r != null && r.activeCamera != null) return r.activeCamera;
            return Camera.main; // fallback when there is no round camera
        }
    }

    private bool ShovelVisible()
    {
        // Visible when any shovel renderer is enabled and active, so the aura hides when the
        // shovel is hidden, for example when put away.
        if (!gameObject.activeInHierarchy) return false;
        foreach (var r in _shovelRenderers)
            if (r != null && r.enabled && r.gameObject.activeInHierarchy) return true;
        return false;
    }

    private void LateUpdate()
    {
        // Null when Build failed or found no aura material; then the component stays inert.
        if (_mr == null) return;
        try
        {
            bool vis = ShovelVisible();
            _mr.enabled = vis;
            // Shell renderers are switched only on a change, so SetShell's per-layer brightness
            // toggling is not overwritten every frame.
            if (vis != _visible)
            {
                _visible = vis;
                // follow the shovel's visibility with the shell renderers
                foreach (var r in _shellRs) if (r != null) r.enabled = vis;
            }
            if (!vis) return;

            // Shells recolour even when the overlay is far-culled below; only the particle mesh is
            // skipped by distance.
            Shells(Time.time);
            _go!.layer = gameObject.layer;
            var cam = ViewCam;
            if (cam == null) return;
            float dist = Vector3.Distance(cam.transform.position, transform.position);
            if (dist > FarCull) { _mr.enabled = false; return; }
            // Distant shovels rebuild on alternate frames, and the instance id spreads which frame
            // each one uses.
            if (dist > HalfRate && ((Time.frameCount + GetInstanceID()) & 1) == 0) return;

            // dt runs from the last rebuild, so skipped frames are made up; it is capped at 0.1 s
            // so the first call or a hitch does not jump particles forward.
            float dt = Mathf.Min(Time.time - _lastRebuild, 0.1f);
            _lastRebuild = Time.time;
            Rebuild(cam, Time.time, dt);
        }
        catch (System.Exception ex) { MerchantPlugin.LogOnce("fxanim", ex); }
    }

    // world helpers on build locals
    private Vector3 W(Vector3 lp) => transform.TransformPoint(lp);
    /// <summary>
    /// W and WN turn local build points and normals into world space; the overlay mesh is
    /// unparented, so its vertices are used as world coordinates.
    /// </summary>
    private Vector3 WN(Vector3 ln) => transform.TransformDirection(ln).normalized;

    /// <summary>
    /// Appends one camera-facing sprite using the atlas cell for row and brightness; with stretchUp
    /// and upDir the sprite stretches along upDir as seen by the camera, and rot is ignored.
    /// </summary>
    private void Quad(Vector3 c, float size, float rot, int row, float bright, float stretchUp = 1f, Vector3 upDir = default)
    {
        // Dim or empty sprites are skipped entirely, which is how faded particles cost no
        // geometry.
        if (bright <= 0.02f || size <= 0f) return;
        AuraAssets.Cell(row, bright, out var uvA, out var uvB);
        Vector3 right, up;
        if (stretchUp != 1f && upDir != default)
        {
            // Removing the component along the view direction gives the on-screen direction of
            // upDir; if that is nearly zero the camera's up is used instead.
            var proj = upDir - _camF * Vector3.Dot(upDir, _camF);
            up = proj.normalized;
            if (up.sqrMagnitude < 0.01f) up = _camU;
            right = Vector3.Cross(_camF, up).normalized;
        }
        else
        {
            // Unstretched sprites spin in the screen plane by rot radians.
            float c2 = Mathf.Cos(rot), s2 = Mathf.Sin(rot);
            right = _camR * c2 + _camU * s2;
            up = -_camR * s2 + _camU * c2;
        }
        right *= size * 0.5f;
        up *= size * 0.5f * stretchUp;
        int i = _v.Count;
        _v.Add(c - right - up); _v.Add(c + right - up); _v.Add(c + right + up); _v.Add(c - right + up);
        _uv.Add(new Vector2(uvA.x, uvA.y)); _uv.Add(new Vector2(uvB.x, uvA.y)); _uv.Add(new Vector2(uvB.x, uvB.y)); _uv.Add(new Vector2(uvA.x, uvB.y));
        // Two triangles per quad, wound so the front face points toward the camera.
        _tri.Add(i); _tri.Add(i + 2); _tri.Add(i + 1); _tri.Add(i); _tri.Add(i + 3); _tri.Add(i + 2);
    }

    /// <summary>
    /// Draws a polyline as a camera-facing ribbon of width width; all vertices sample the cell
    /// centre, so the ribbon is a flat colour.
    /// </summary>
    private void Strip(Vector3[] pts, float width, int row, float bright)
    {
        var uv = AuraAssets.CellCenter(row, bright);
        for (int i = 0; i < pts.Length - 1; i++)
        {
            var tangent = pts[i + 1] - pts[i];
            // Sideways is perpendicular to both the segment and the view ray, so the ribbon shows
            // its full width to the camera.
            var side = Vector3.Cross(tangent, _camPos - pts[i]).normalized * width * 0.5f;
            int v = _v.Count;
            _v.Add(pts[i] - side); _v.Add(pts[i] + side); _v.Add(pts[i + 1] + side); _v.Add(pts[i + 1] - side);
            for (int k = 0; k < 4; k++) _uv.Add(uv);
            _tri.Add(v); _tri.Add(v + 2); _tri.Add(v + 1); _tri.Add(v); _tri.Add(v + 3); _tri.Add(v + 2);
        }
    }

    /// <summary>
    /// Returns a point beside the surface as seen by the camera, and edge, which is 0 where the
    /// surface faces the camera and 1 at the silhouette.
    /// </summary>
    private Vector3 Halo(int pt, float outward, out float edge)
    {
        var lp = _pts[pt]; var ln = _nrm[pt];
        var p = W(lp); var n = WN(ln);
        var viewDir = (_camPos - p).normalized;
        float face = Mathf.Abs(Vector3.Dot(n, viewDir));
        // Squaring concentrates edge near the outline; edge 0.3 means |n·v| below about 0.45.
        edge = 1f - face; edge *= edge;
        // Only the normal's part across the view is used, so points are pushed out past the
        // visible outline instead of toward the camera.
        var parallel = n - viewDir * Vector3.Dot(n, viewDir);
        if (parallel.sqrMagnitude > 1e-4f) parallel.Normalize();
        // The small step toward the camera keeps sprites in front of the shovel's surface.
        return p + parallel * (outward * _wl) + viewDir * (_wl * 0.03f);
    }
    private Vector3 Halo(int pt, float outward) => Halo(pt, outward, out _);

    private void Rebuild(Camera cam, float t, float dt)
    {
        _v.Clear(); _uv.Clear(); _tri.Clear();
        var ct = cam.transform;
        _camPos = ct.position; _camR = ct.right; _camU = ct.up; _camF = ct.forward;
        _wl = (W(_b) - W(_a)).magnitude;
        // A degenerate segment falls back to 1 so sizes do not collapse to zero.
        if (_wl < 0.01f) _wl = 1f;
        // effects rise along world up
        var wUp = Vector3.up;
        var wAxis = (W(_b) - W(_a)).normalized;

        switch (Kind)
        {
            case (int)Variant.Gold: Golden(t, dt, wUp); break;
            case (int)Variant.Thunder: Thunder(t, dt, wUp); break;
            case (int)Variant.Inferno: Fire(t, dt, wUp); break;
            case (int)Variant.Sakura: Sakura(t, dt, wUp); break;
            case (int)Variant.Frost: Frost(t, dt, wUp); break;
            case (int)Variant.Prism: Prism(t, dt); break;
            case (int)Variant.Hearts: Hearts(t, dt, wUp); break;
            case (int)Variant.Void: VoidFx(t, dt, wUp); break;
            default: Aurora(t, dt, wUp, wAxis); break;
        }

        _mesh!.Clear();
        _mesh.SetVertices(_v);
        _mesh.SetUVs(0, _uv);
        // Bounds are not computed from the vertices; a fixed cube three times the shovel's length
        // around its middle is set instead, cheap and large enough for the effects.
        _mesh.SetTriangles(_tri, 0, false);
        _mesh.bounds = new Bounds(W((_a + _b) * 0.5f), Vector3.one * (_wl * 3f));
    }

    // ------------------------------------------------------------------ gold
    private void Golden(float t, float dt, Vector3 wUp)
    {
        // The first 7 particles are surface sparkles and the rest are gold motes that rise.
        int sparks = 7;
        for (int i = 0; i < _ps.Length; i++)
        {
            ref var p = ref _ps[i];
            p.Life += dt * p.Rate;
            if (p.Life >= 1f) Respawn(ref p, i, false);
            if (i < sparks)
            {
                float pulse = Mathf.Sin(p.Life * Mathf.PI);
                // Cubing sin(πLife) keeps the sparkle dark for most of its life with a short
                // bright flash in the middle.
                pulse = pulse * pulse * pulse;
                var c = W(_pts[p.Pt]) + WN(_nrm[p.Pt]) * (_wl * 0.012f);
                Quad(c, _wl * 0.09f * p.Size * (0.35f + 0.65f * pulse), t * 1.2f + p.Seed * 6f, AuraAssets.RowGoldStar, pulse);
            }
            else
            {
                float r = p.Life;
                // Motes start at the halo point and rise up to 0.22 of the shovel length over
                // their life.
                var c = Halo(p.Pt, 0.02f) + wUp * (r * _wl * 0.22f) + p.Off * (_wl * 0.02f);
                Quad(c, _wl * 0.05f * p.Size * (0.6f + 0.4f * r), p.Ang, AuraAssets.RowGold, 0.5f * Mathf.Sin(r * Mathf.PI));
            }
        }
    }

    // ------------------------------------------------------------------ thunder
    private void Thunder(float t, float dt, Vector3 wUp)
    {
        bool burst = Time.time < _burstUntil;
        // Burst schedule: a burst lasts 0.12–0.4 s and the next may begin 0.3–1.4 s after it ends.
        if (!burst && Time.time >= _nextBurst)
        {
            _burstUntil = Time.time + Random.Range(0.12f, 0.4f);
            _nextBurst = _burstUntil + Random.Range(0.3f, 1.4f);
            burst = true;
        }
        float flick = burst ? Random.Range(0.5f, 0.8f) : Mathf.Sin(t * 7f);

        if (burst && Time.time >= _nextArc)
        {
            // During a burst, arcs are re-rolled every 30–70 ms so the lightning crackles.
            _nextArc = Time.time + Random.Range(0.03f, 0.07f);
            _arcs.Clear();
            int n = Random.Range(1, 4);
            for (int a = 0; a < n; a++)
            {
                int src = Random.Range(0, _pts.Count);
                int dst = src;
                // Of 12 random candidates, the closest one between 5 % and 25 % of the shovel
                // length away is the arc's end; if none qualifies, the arc ends where it starts.
                float best = 9f;
                for (int tries = 0; tries < 12; tries++)
                {
                    int c = Random.Range(0, _pts.Count);
                    float d = Vector3.Distance(_pts[c], _pts[src]) / Mathf.Max(0.001f, _len);
                    if (d > 0.05f && d < 0.25f && d < best) { best = d; dst = c; }
                }
                var arr = new Vector3[8];
                for (int s = 0; s < arr.Length; s++)
                {
                    float u = (float)s / (arr.Length - 1);
                    var lp = Vector3.Lerp(_pts[src], _pts[dst], u);
                    var ln = Vector3.Lerp(_nrm[src], _nrm[dst], u);
                    var n2 = ln.normalized;
                    // Arc points ride over the surface, raised by 1.2 % of the length plus an arch
                    // of 2.5 % at the middle, and the inner points are jittered.
                    var hover = W(lp) + WN(n2) * (_wl * (0.012f + Mathf.Sin(u * Mathf.PI) * 0.025f));
                    if (s > 0 && s < arr.Length - 1)
                        hover += Random.insideUnitSphere * (_wl * 0.02f);
                    arr[s] = hover;
                }
                _arcs.Add(arr);
            }
        }
        if (!burst) _arcs.Clear();
        foreach (var arc in _arcs)
        {
            // Each arc is drawn twice, as a wide blue glow and a thin bright core on top.
            Strip(arc, _wl * 0.022f, AuraAssets.RowBlue, 0.9f);
            Strip(arc, _wl * 0.007f, AuraAssets.RowBlueCore, 1f);
        }

        for (int i = 0; i < _ps.Length; i++)
        {
            ref var p = ref _ps[i];
            p.Life += dt * p.Rate;
            if (p.Life >= 1f)
            {
                // Outside bursts, finished sparks stay at Life 1, where size and brightness are
                // zero, so new sparks appear only during bursts.
                if (!burst) { p.Life = 1f; continue; }
                Respawn(ref p, i, false);
            }
            float f = p.Life;
            // Sparks fly out along the surface normal, plus a random offset, up to 10 % of the
            // length as they fade.
            var c = W(_pts[p.Pt]) + (WN(_nrm[p.Pt]) + p.Off * 0.8f) * (f * _wl * 0.10f);
            Quad(c, _wl * 0.03f * p.Size * (1f - f), 0f, AuraAssets.RowBlueCore, 1f - f);
        }
    }

    // ------------------------------------------------------------------ inferno
    private void Fire(float t, float dt, Vector3 wUp)
    {
        // The last 12 particles are slower embers (0.45× rate); the rest are flame tongues.
        int smoke = 12;
        for (int i = 0; i < _ps.Length; i++)
        {
            ref var p = ref _ps[i];
            p.Life += dt * p.Rate * (i < _ps.Length - smoke ? 1f : 0.45f);
            if (p.Life >= 1f) Respawn(ref p, i, false);
            float r = p.Life;
            if (i < _ps.Length - smoke)
            {
                float wob = Mathf.Sin(t * 5f + p.Seed * 20f) * _wl * 0.015f;
                var c = Halo(p.Pt, 0.025f, out float e) + wUp * (r * r * _wl * 0.14f) + _camR * wob;
                // Flames are drawn only near the silhouette, where they read as fire around the
                // outline instead of across the face.
                if (e < 0.30f) continue;
                // Colour moves from yellow to orange to red with age, at 0.25 and 0.6 of life.
                int row = r < 0.25f ? AuraAssets.RowFireYellow : r < 0.6f ? AuraAssets.RowFireOrange : AuraAssets.RowFireRed;
                // Fades in over the first 15 % of life, then out linearly to zero at its end.
                float fade = (r < 0.15f ? r / 0.15f : 1f) * (1f - r) * 0.95f;
                float sz = _wl * 0.055f * p.Size * (0.8f + 0.5f * r);
                Quad(c, sz, 0f, row, fade * 0.8f, stretchUp: 2.2f, upDir: wUp);
            }
            else
            {
                // Embers drift straight up to 0.4 of the length, swaying sideways on screen.
                var c = W(_pts[p.Pt]) + wUp * (r * _wl * 0.4f) + _camR * (Mathf.Sin(t * 2f + p.Seed * 30f) * _wl * 0.03f);
                Quad(c, _wl * 0.018f * p.Size, 0f, AuraAssets.RowEmber, Mathf.Sin(r * Mathf.PI));
            }
        }
    }

    // ------------------------------------------------------------------ sakura
    private Vector3 Outward(int pt)
    {
        // On-screen outward direction of a surface normal; if the normal points at the camera it
        // falls back to camera up.
        var p = W(_pts[pt]); var n = WN(_nrm[pt]);
        var vd = (_camPos - p).normalized;
        var r = n - vd * Vector3.Dot(n, vd);
        return r.sqrMagnitude > 1e-4f ? r.normalized : _camU;
    }

    private void Sakura(float t, float dt, Vector3 wUp)
    {
        for (int i = 0; i < _ps.Length; i++)
        {
            ref var p = ref _ps[i];
            p.Life += dt * p.Rate;
            if (p.Life >= 1f) Respawn(ref p, i, false);
            float r = p.Life;
            // Petals start 8 % of the length above their halo point and fall 38 % of it over their
            // life while swaying.
            var center = Halo(p.Pt, 0.04f) + wUp * (_wl * 0.08f) + p.Off * (_wl * 0.06f);
            var sway = _camR * (Mathf.Sin(t * 1.8f + p.Seed * 20f) * _wl * 0.05f)
                     + Vector3.Cross(wUp, _camR) * (Mathf.Cos(t * 1.3f + p.Seed * 9f) * _wl * 0.02f);
            var c = center - wUp * (r * _wl * 0.38f) + sway;
            // Fades in over the first sixth of life and out over the last quarter.
            float fade = Mathf.Clamp01(r * 6f) * Mathf.Clamp01((1f - r) * 4f);
            float sz = _wl * 0.045f * p.Size * (0.7f + 0.3f * Mathf.Abs(Mathf.Sin(t * 3f + p.Seed * 10f)));
            Quad(c, sz, p.Ang + t * (0.8f + p.Seed), AuraAssets.RowPetal, 0.95f * fade);
        }
    }

    // ------------------------------------------------------------------ frost
    private void Frost(float t, float dt, Vector3 wUp)
    {
        // Particles are split by index: the first 14 are falling snow, the next 8 are ice glints
        // on the surface, and the rest are frost mist; with 34 particles, 12 are mist.
        int wisps = 14, motes = 8;
        for (int i = 0; i < _ps.Length; i++)
        {
            ref var p = ref _ps[i];
            // Speed per band: snow 1×, glints 0.8×, mist 1.4×.
            p.Life += dt * p.Rate * (i < wisps ? 1f : i < wisps + motes ? 0.8f : 1.4f);
            if (p.Life >= 1f) Respawn(ref p, i, false);
            float r = p.Life;
            if (i < wisps)
            {
                var c = Halo(p.Pt, 0.05f) + wUp * (_wl * 0.1f) + p.Off * (_wl * 0.07f) - wUp * (r * _wl * 0.3f)
                        + _camR * (Mathf.Sin(t * 1.1f + p.Seed * 15f) * _wl * 0.025f);
                float fade = Mathf.Clamp01(r * 5f) * Mathf.Clamp01((1f - r) * 4f);
                Quad(c, _wl * 0.04f * p.Size, p.Ang + t * 0.6f * (p.Seed - 0.5f), AuraAssets.RowSnow, 0.95f * fade);
            }
            else if (i < wisps + motes)
            {
                float rad = Mathf.Sin(r * Mathf.PI);
                var outward = Outward(p.Pt) * (_wl * 0.012f);
                var p0 = W(_pts[p.Pt]) + outward;
                var toCam = _camPos - W(_pts[p.Pt]);
                // Glints sit just outside the surface and a little toward the camera, so they are
                // not hidden by the shovel.
                var p1 = p0 + toCam.normalized * (_wl * 0.02f);
                Quad(p1, _wl * 0.035f * p.Size * (0.5f + 0.5f * rad), p.Ang, AuraAssets.RowIce, rad);
            }
            else
            {
                var c = Halo(p.Pt, 0.03f, out float e) - wUp * (r * _wl * 0.12f);
                // Mist is drawn only near the silhouette and stretched downward.
                if (e < 0.30f) continue;
                Quad(c, _wl * 0.08f * p.Size * (0.8f + 0.6f * r), p.Ang, AuraAssets.RowFrost, 0.35f * Mathf.Sin(r * Mathf.PI), stretchUp: 1.4f, upDir: -wUp);
            }
        }
    }

    // ------------------------------------------------------------------ prism
    private void Prism(float t, float dt)
    {
        for (int i = 0; i < _ps.Length; i++)
        {
            ref var p = ref _ps[i];
            p.Life += dt * p.Rate;
            if (p.Life >= 1f)
            {
                Respawn(ref p, i, false);
                // Ang is reset to a 0–1 value here.
                p.Ang = Random.value;
            }
            float r = p.Life;
            // Chooses one of six consecutive prism star rows from the seed and index, so
            // neighbouring particles tend to differ in colour.
            int row = AuraAssets.RowPrismStar0 + (int)(Mathf.Repeat(p.Seed + i * 0.13f, 1f) * 6f) % 6;
            var baseP = W(_pts[p.Pt]);
            var n0 = baseP + (_camPos - baseP).normalized * (_wl * 0.02f);
            var n = (Outward(p.Pt) + p.Off * 0.6f).normalized;
            // 1 − (1 − r)² eases out, so stars shoot from the surface quickly and slow as they
            // reach 14 % of the length.
            var target = n0 + n * (_wl * 0.14f) * (1f - (1f - r) * (1f - r));
            float fade = Mathf.Clamp01(r * 8f) * (1f - r);
            if (r < 0.6f)
                Strip(new[] { n0 + n * (_wl * 0.04f) * (1f - (1f - r) * (1f - r)), target }, _wl * 0.006f, row, 0.45f * fade);
            Quad(target, _wl * 0.06f * p.Size * (0.6f + 0.4f * Mathf.Sin(r * Mathf.PI)), t * 2f + p.Seed * 6f, row, fade);
        }
    }

    // ------------------------------------------------------------------ hearts
    private void Hearts(float t, float dt, Vector3 wUp)
    {
        for (int i = 0; i < _ps.Length; i++)
        {
            ref var p = ref _ps[i];
            p.Life += dt * p.Rate;
            if (p.Life >= 1f) Respawn(ref p, i, false);
            float r = p.Life;
            // Hearts rise up to 30 % of the length from their halo point, swaying sideways.
            var c = Halo(p.Pt, 0.04f) + wUp * (r * _wl * 0.3f) + _camR * (Mathf.Sin(t * 2.2f + p.Seed * 17f) * _wl * 0.02f);
            float fade = r < 0.15f ? r / 0.15f : 1f;
            float sz = _wl * 0.05f * p.Size * (0.5f + 0.5f * fade) * (1f + 0.08f * Mathf.Sin(t * 6f + p.Seed * 5f));
            // Fades in over the first 15 % of life and stays full until 60 %, then fades out, with
            // a slight rocking rotation.
            Quad(c, sz, Mathf.Sin(t * 1.5f + p.Seed * 8f) * 0.25f, AuraAssets.RowHeart, fade * Mathf.Clamp01((1f - r) * 2.5f));
        }
    }

    // ------------------------------------------------------------------ void
    private Vector3 VoidOrbit(float u, int k, Vector3 wa, Vector3 wb, Vector3 s1, Vector3 s2, float radius)
    {
        // Position along the shaft oscillates between 10 % and 90 % while the point circles the
        // axis twice per unit of u; k offsets the phase of each wisp.
        float osc = 0.5f + 0.4f * Mathf.Sin(u * Mathf.PI * 2f + k * 1.7f);
        float ang = u * Mathf.PI * 4f + k * 2.09f;
        return Vector3.Lerp(wa, wb, osc) + (s1 * Mathf.Cos(ang) + s2 * Mathf.Sin(ang)) * radius;
    }

    private void VoidFx(float t, float dt, Vector3 wUp)
    {
        var wa = W(_a); var wb = W(_b);
        var dir = (wb - wa).normalized;
        var u0 = dir;
        // World up is used to build the circle's plane unless the shaft is nearly vertical, when
        // forward is used to avoid a zero cross product.
        var s1 = Vector3.Cross(u0, Mathf.Abs(Vector3.Dot(u0, Vector3.up)) < 0.9f ? Vector3.up : Vector3.forward).normalized;
        var s2 = Vector3.Cross(dir, s1);
        float radius = _wl * 0.06f;

        // whirling trail: 3 wisps, each with afterimage trail echoing at past phase
        for (int k = 0; k < 3; k++)
        {
            // The three wisps start a third of a cycle apart and advance 0.11 of a cycle per
            // second.
            float u = t * 0.11f + k / 3f;
            var pos = VoidOrbit(u, k, wa, wb, s1, s2, radius);
            float pulse = 0.85f + 0.15f * Mathf.Sin(t * 3f + k * 2f);
            Quad(pos, _wl * 0.10f * pulse, 0f, AuraAssets.RowVoidMag, 0.70f); // halo
            Quad(pos, _wl * 0.045f, 0f, AuraAssets.RowVoidDot, 1f); // core
            for (int tr = 1; tr <= 9; tr++)
            {
                // Each trail sample is the same orbit 0.007 earlier per step, with fade dropping
                // from 0.9 to 0.1; the first three are magenta and the rest violet.
                var pp = VoidOrbit(u - tr * 0.007f, k, wa, wb, s1, s2, radius);
                float fade = 1f - tr / 10f;
                Quad(pp, _wl * 0.05f * fade, 0f, tr < 4 ? AuraAssets.RowVoidMag : AuraAssets.RowVoid, 0.7f * fade);
            }
        }

        // smoke blobs rise from core
        for (int i = 0; i < _smokePs.Length; i++)
        {
            ref var p = ref _smokePs[i];
            p.Life += dt * p.Rate;
            // Smoke keeps its own slower rate range after each respawn, instead of the Void rate
            // that Respawn sets.
            if (p.Life >= 1f) { Respawn(ref p, i, false); p.Rate = Random.Range(0.13f, 0.20f); }
            float r = p.Life;
            // The rise r²·0.6 + 0.4r starts slowly and speeds up, reaching 30 % of the length by
            // the end of life.
            var c = Halo(p.Pt, 0.02f) + wUp * (r * r * 0.6f + 0.4f * r) * (_wl * 0.3f)
                    + _camR * (Mathf.Sin(t * 0.7f + p.Seed * 13f) * _wl * 0.03f * r)
                    + p.Off * (_wl * 0.03f * r);
            float sz = _wl * 0.13f * p.Size * (0.45f + 1.1f * r);
            // Fades in over the first fifth of life, then out along (1 − r)^1.4, capped at 0.6
            // brightness.
            float fade = Mathf.Clamp01(r * 5f) * Mathf.Pow(1f - r, 1.4f) * 0.6f;
            Quad(c, sz, p.Ang + t * 0.3f * (p.Seed - 0.5f), r < 0.3f ? AuraAssets.RowVoidMag : AuraAssets.RowVoidDeep, fade);
        }

        // ember motes churn above shaft
        for (int i = 0; i < _ps.Length; i++)
        {
            ref var p = ref _ps[i];
            // Every third particle is a slow mote (0.45× rate) and the rest are flame tongues.
            p.Life += dt * p.Rate * (i % 3 == 0 ? 0.45f : 1f);
            if (p.Life >= 1f) Respawn(ref p, i, false);
            float r = p.Life;
            if (i % 3 == 0)
            {
                var spine = Halo(p.Pt, 0.01f);
                float ease = 1f - (1f - r) * (1f - r);
                float turn = p.Ang + r * 1.4f;
                var outDir = (_camR * Mathf.Cos(turn) + _camU * Mathf.Sin(turn)) * 0.6f + p.Off * 0.4f;
                // Motes start up to 22 % of the length out on screen and ease in onto the surface
                // point as life goes on.
                var c = spine + outDir * (_wl * 0.22f * (0.7f + 0.6f * p.Seed) * (1f - ease));
                float fade = Mathf.Clamp01(r * 4f) * Mathf.Clamp01((1f - r) * 5f);
                float tw = 0.75f + 0.25f * Mathf.Sin(t * 5f + p.Seed * 20f);
                Quad(c, _wl * 0.028f * p.Size * (1f - 0.4f * ease), 0f, AuraAssets.RowVoidDot, fade * tw);
            }
            else
            {
                float wob = Mathf.Sin(t * 2.5f + p.Seed * 20f) * _wl * 0.012f;
                var c = Halo(p.Pt, 0.03f, out float e) + wUp * (r * r * _wl * 0.15f) + _camR * wob;
                // Flames here use a looser silhouette threshold (0.15) than Inferno's 0.30, so
                // more of them show.
                if (e < 0.15f) continue;
                int row = r < 0.3f ? AuraAssets.RowVoidMag : r < 0.65f ? AuraAssets.RowVoid : AuraAssets.RowVoidDeep;
                float fade = (r < 0.15f ? r / 0.15f : 1f) * (1f - r);
                Quad(c, _wl * 0.065f * p.Size * (0.8f + 0.5f * r), 0f, row, fade, stretchUp: 2.2f, upDir: wUp);
            }
        }
    }

    // ------------------------------------------------------------------ aurora
    private int AuroraRow(float u) => AuraAssets.RowAurora0 + (int)Mathf.Floor(Mathf.Repeat(u, 1f) * 6f) % 6;

    private void Aurora(float t, float dt, Vector3 wUp, Vector3 wAxis)
    {
        // The start end is the lower one in world terms, so particles always flow upward whichever
        // way the shovel is held.
        bool upright = Vector3.Dot(wAxis, wUp) >= 0f;
        var wa = W(_a); var wb = W(_b);
        var start = upright ? wa : wb;
        var end = upright ? wb : wa;
        var dir = (end - start).normalized;
        var u0 = dir;
        // Forward is used to build the circle's plane unless the axis is nearly parallel to it,
        // when right is used.
        var s1 = Vector3.Cross(u0, Mathf.Abs(Vector3.Dot(u0, Vector3.forward)) < 0.9f ? Vector3.forward : Vector3.right).normalized;
        var s2 = Vector3.Cross(dir, s1);
        // Radius is the shovel's width-to-length ratio in world scale, times 1.35; width 0.1,
        // length 1.2 and _wl 1.2 give 0.135.
        float radius = _width / Mathf.Max(0.001f, _len) * _wl * 1.35f;

        for (int i = 0; i < _ps.Length; i++)
        {
            ref var p = ref _ps[i];
            p.Life += dt * p.Rate;
            if (p.Life >= 1f) Respawn(ref p, i, false);
            float r = p.Life;
            float ang = p.Ang + r * Mathf.PI * 2f * 1.6f;
            float rad = radius * (0.85f + 0.3f * p.Seed);
            // Particles travel from 5 % before the start to 110 % along the shaft, so they enter
            // and leave past the ends, turning 1.6 times around it.
            var c = Vector3.Lerp(start, end, -0.05f + r * 1.15f)
                    + (s1 * Mathf.Cos(ang) + s2 * Mathf.Sin(ang)) * rad;
            float fade = Mathf.Sin(r * Mathf.PI) * 0.75f;
            // Colour cycles with the particle's progress and slowly over time, so bands move
            // through the spiral.
            int row = AuroraRow(r * 1.2f + t * 0.06f + p.Seed * 0.15f);
            Quad(c, _wl * 0.075f * p.Size, ang, row, fade);
        }
    }
}
