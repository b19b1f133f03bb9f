/*
 * Cuts a rectangular doorway into one existing scene wall panel near an anchor by swapping the
 * panel's rendered mesh and its collider for carved copies that can later be put back. TryCarve
 * first undoes any earlier cut, and FindVisiblePanels must then isolate exactly one matching
 * renderer. ClipMesh moves each triangle into door space, with the door center as the origin,
 * clips it against the opening rectangle with Clip, and writes the surrounding pieces back through
 * Append. A sphere overlap around the door then has to show that the panel's own collider is the
 * only thing in the way before anything in the scene is changed. The originals live in static
 * fields and committed meshes in Generated, so Restore can reinstate the originals and destroy the
 * copies; ExportInspection writes a text report of nearby geometry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;
using BepInEx;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using TMPro;

namespace CyviVik
{
    /// <summary>
    /// All state is static, so only one doorway cut is active at a time, and each new TryCarve
    /// starts by restoring the previous one.
    /// </summary>
    internal static class GJNativeWallCut
    {
        /// <summary>
        /// One candidate panel, plus the distance from the door center to the nearest point of its
        /// renderer bounds, which is used to sort candidates.
        /// </summary>
        private sealed class Face
        {
            internal MeshFilter filter;
            internal MeshRenderer renderer;
            internal float distance;
        }
        /// <summary>
        /// One vertex with every attribute channel, so that clipping can interpolate all of them
        /// together; p holds the door-space position while clipping runs.
        /// </summary>
        private struct V
        {
            internal Vector3 p; internal Vector3 normal; internal Vector2 uv; internal Vector2 uv2; internal Vector4 tangent; internal Color color;
        }
        /// <summary>
        /// Meshes created by a committed cut; Restore destroys them and clears the list.
        /// </summary>
        private static readonly List<Mesh> Generated = new List<Mesh>();
        private static MeshFilter _changedFilter;
        private static Mesh _originalVisual;
        private static MeshCollider _changedMeshCollider;
        private static Mesh _originalCollision;
        private static BoxCollider _changedBoxCollider;
        /// <summary>
        /// Enabled state of the BoxCollider before the cut disabled it, so Restore can put back
        /// exactly that state.
        /// </summary>
        private static bool _previousBoxEnabled;
        /// <summary>
        /// MeshCollider added next to a thin BoxCollider in the box case; Restore disables and
        /// destroys it.
        /// </summary>
        private static MeshCollider _generatedCollider;
        /// <summary>
        /// Outcome text of the last TryCarve, which ExportInspection reads; a rejection for door
        /// size leaves it unchanged.
        /// </summary>
        internal static string LastResult = "Not inspected";

        /// <summary>
        /// Walks up the hierarchy and returns true if the object or any ancestor has a name
        /// starting with either prefix, ignoring case, so those objects are never picked as wall
        /// candidates or counted as blockers.
        /// </summary>
        private static bool IsGenerated(Transform t)
        {
            while (t != null)
            {
                if (t.name.StartsWith("GJ_", StringComparison.OrdinalIgnoreCase) ||
                    t.name.StartsWith("CozyRoom", StringComparison.OrdinalIgnoreCase)) return true;
                t = t.parent;
            }
            return false;
        }

        /// <summary>
        /// Accepts only thin, door-sized slabs: no horizontal side over 16, height from 1.9 to 6.6
        /// and at most roomHeight + 2, and a nearest point within 0.70 of the door. With forward
        /// (0,0,1) and bounds (4, 3, 0.3), the thickness alongDoor is 0.3 (&lt; 1.10) and the span
        /// acrossDoor is 4, which must lie between 2.4 and roomWidth + 3.
        /// </summary>
        private static bool IsIsolatedWall(Bounds b, Vector3 door, Vector3 frontAxis, float roomWidth, float roomHeight)
        {
            if (b.size.x > 16f || b.size.z > 16f || b.size.y > 6.6f || b.size.y < 1.9f || b.size.y > roomHeight + 2f) return false;
            var nearest = b.ClosestPoint(door);
            if (Vector3.Distance(nearest, door) > 0.70f) return false;
            float alongDoor = Mathf.Abs(frontAxis.x) * b.size.x + Mathf.Abs(frontAxis.z) * b.size.z;
            float acrossDoor = Mathf.Abs(frontAxis.z) * b.size.x + Mathf.Abs(frontAxis.x) * b.size.z;
            return alongDoor < 1.10f && acrossDoor >= 2.4f && acrossDoor <= roomWidth + 3f;
        }

        /// <summary>
        /// Prepends names while climbing at most seven levels, so Root/Wall/Panel gives
        /// "Root/Wall/Panel/", with the deepest name last and a trailing slash.
        /// </summary>
        private static string PathOf(Transform t)
        {
            string prefix = "";
            for (int i = 0; t != null && i < 7; i++, t = t.parent) prefix = t.name + "/" + prefix;
            return prefix;
        }

        /// <summary>
        /// Scans every loaded MeshFilter and returns the panels that pass all filters, nearest
        /// first; TryCarve requires exactly one.
        /// </summary>
        private static List<Face> FindVisiblePanels(VanillaCompanyContainer.Anchor a)
        {
            var result = new List<Face>();
            Vector3 doorFront = a.Rotation * Vector3.forward;
            foreach (MeshFilter f in UnityEngine.Object.FindObjectsOfType<MeshFilter>())
            {
                if (f == null || f.sharedMesh == null || IsGenerated(f.transform)) continue;
                var r = f.GetComponent<MeshRenderer>();
                // Skips disabled renderers, inactive objects, invalid or unloaded scenes, and
                // anything in the DontDestroyOnLoad scene.
                if (r == null || !r.enabled || !r.gameObject.activeInHierarchy || !r.gameObject.scene.IsValid() || !r.gameObject.scene.isLoaded || r.gameObject.scene.name == "DontDestroyOnLoad") continue;
                Bounds b = r.bounds;
                float d = Vector3.Distance(b.ClosestPoint(a.Door), a.Door);
                // Quick distance pre-check before the stricter shape test in IsIsolatedWall.
                if (d > 1f) continue;
                if (!IsIsolatedWall(b, a.Door, doorFront, a.Width, a.Height)) continue;
                if (!VanillaCompanyContainer.IsBlueContainerRenderer(r)) continue;
                result.Add(new Face { filter = f, renderer = r, distance = d });
            }
            result.Sort((x, y) => x.distance.CompareTo(y.distance));
            return result;
        }

        /// <summary>
        /// Door-space axes are x across the opening, y up, and z along the door's forward. The test
        /// is true when the triangle's bounding box overlaps the opening rectangle, with strict
        /// comparisons, and lies entirely within 0.46 of the door plane. With height 2.2, hh is
        /// 1.1, so the opening spans y from -1.1 to 1.1 around the door center.
        /// </summary>
        private static bool InWallRegion(V a, V b, V c, float halfWidth, float halfHeight)
        {
            float minx = Mathf.Min(a.p.x, Mathf.Min(b.p.x, c.p.x)), maxx = Mathf.Max(a.p.x, Mathf.Max(b.p.x, c.p.x));
            float miny = Mathf.Min(a.p.y, Mathf.Min(b.p.y, c.p.y)), maxy = Mathf.Max(a.p.y, Mathf.Max(b.p.y, c.p.y));
            float minz = Mathf.Min(a.p.z, Mathf.Min(b.p.z, c.p.z)), maxz = Mathf.Max(a.p.z, Mathf.Max(b.p.z, c.p.z));
            return minx < halfWidth && maxx > -halfWidth && miny < halfHeight && maxy > -halfHeight && minz > -0.46f && maxz < 0.46f;
        }

        /// <summary>
        /// Signed distance past one opening edge: positive means outside that edge. For side 0 with
        /// hw 0.5 and x -0.8, the result is -0.5 + 0.8 = 0.3, so the point is outside to the left.
        /// </summary>
        private static float Signed(V a, int side, float hw, float hh)
        {
            if (side == 0) return -hw - a.p.x; // left
            if (side == 1) return a.p.x - hw;  // right
            if (side == 2) return -hh - a.p.y; // bottom
            return a.p.y - hh;                 // top
        }

        /// <summary>
        /// Interpolates every channel at t; the normal is renormalized, while the tangent,
        /// including its w, is lerped as it is.
        /// </summary>
        private static V Mix(V a, V b, float t)
        {
            return new V
            {
                p = Vector3.LerpUnclamped(a.p, b.p, t),
                normal = Vector3.LerpUnclamped(a.normal, b.normal, t).normalized,
                uv = Vector2.LerpUnclamped(a.uv, b.uv, t),
                uv2 = Vector2.LerpUnclamped(a.uv2, b.uv2, t),
                tangent = Vector4.LerpUnclamped(a.tangent, b.tangent, t),
                color = Color.LerpUnclamped(a.color, b.color, t)
            };
        }

        /// <summary>
        /// One clipping pass of a convex polygon against a single edge line. With exterior it keeps
        /// the part outside the edge (signed &gt;= 0), and otherwise the part inside (&lt;= 0);
        /// points exactly on the edge go to both sides. An empty input gives an empty output.
        /// </summary>
        private static List<V> Clip(List<V> polygon, int side, bool exterior, float hw, float hh)
        {
            var output = new List<V>();
            if (polygon.Count == 0) return output;
            V previous = polygon[polygon.Count - 1];
            float pd = Signed(previous, side, hw, hh);
            bool pInside = exterior ? pd >= 0 : pd <= 0;
            foreach (V current in polygon)
            {
                float cd = Signed(current, side, hw, hh);
                bool cInside = exterior ? cd >= 0 : cd <= 0;
                if (pInside != cInside)
                    output.Add(Mix(previous, current, Mathf.Clamp01(pd / (pd - cd))));
                if (cInside) output.Add(current);
                previous = current; pd = cd; pInside = cInside;
            }
            return output;
        }

        /// <summary>
        /// Builds a new mesh in which the opening's interior is removed and everything else is
        /// kept. Vertices are not shared: every output triangle gets three fresh vertices. removed
        /// counts triangles that entered the wall region, and any failure returns false with a
        /// reason in why.
        /// </summary>
        private static bool ClipMesh(Mesh old, Transform transform, Vector3 door, Quaternion rot,
            float width, float height, out Mesh output, out int removed, out string why)
        {
            output = null; removed = 0; why = "";
            // Reading the vertex arrays requires CPU-readable mesh data.
            if (old == null || !old.isReadable) { why = "native mesh CPU readback unavailable (isReadable=false)"; return false; }
            // Meshes that are very large, very small, or have many submeshes are rejected before
            // any work is done.
            if (old.vertexCount > 60000 || old.subMeshCount > 20 || old.vertexCount < 6) { why = "mesh is too large/complex for a safe local wall carve"; return false; }
            try
            {
                Vector3[] vertices = old.vertices;
                Vector3[] normalsIn = old.normals;
                Vector2[] uv0 = old.uv;
                Vector2[] uv1 = old.uv2;
                Vector4[] tangentsIn = old.tangents;
                Color[] colorsIn = old.colors;
                // A channel counts as present only when its array length equals the vertex count;
                // missing channels get placeholder values that are never written to the output.
                bool hasNormals = normalsIn.Length == vertices.Length;
                bool hasUv0 = uv0.Length == vertices.Length;
                bool hasUv1 = uv1.Length == vertices.Length;
                bool hasTangents = tangentsIn.Length == vertices.Length;
                bool hasColors = colorsIn.Length == vertices.Length;
                var outVertices = new List<Vector3>(vertices.Length * 2);
                var outNormals = new List<Vector3>(vertices.Length * 2);
                var outUv0 = new List<Vector2>(vertices.Length * 2);
                var outUv1 = new List<Vector2>(vertices.Length * 2);
                var outTangents = new List<Vector4>(vertices.Length * 2);
                var outColors = new List<Color>(vertices.Length * 2);
                var submeshes = new List<int[]>();
                // The inverse door rotation turns world offsets from the door center into
                // door-space coordinates.
                Quaternion inverseDoor = Quaternion.Inverse(rot);
                float hw = width * .5f, hh = height * .5f;
                for (int sm = 0; sm < old.subMeshCount; sm++)
                {
                    int[] tri = old.GetTriangles(sm);
                    var outTri = new List<int>(tri.Length);
                    for (int i = 0; i + 2 < tri.Length; i += 3)
                    {
                        V[] vv = new V[3];
                        for (int k = 0; k < 3; k++)
                        {
                            int vi = tri[i + k];
                            // Only the position is moved into door space. Normals, UVs, tangents
                            // and colors are copied unchanged, because Append writes positions
                            // back into the same object's local space.
                            vv[k] = new V
                            {
                                p = inverseDoor * (transform.TransformPoint(vertices[vi]) - door),
                                normal = hasNormals ? normalsIn[vi] : Vector3.up, uv = hasUv0 ? uv0[vi] : Vector2.zero,
                                uv2 = hasUv1 ? uv1[vi] : Vector2.zero, tangent = hasTangents ? tangentsIn[vi] : Vector4.zero,
                                color = hasColors ? colorsIn[vi] : Color.white
                            };
                        }
                        // A triangle outside the region is re-emitted whole, as new vertices, with
                        // no clipping.
                        if (!InWallRegion(vv[0], vv[1], vv[2], hw, hh)) { Append(new List<V>(vv), transform, door, rot, outVertices, outNormals, outUv0, outUv1, outTangents, outColors, outTri); continue; }
                        var current = new List<V>(vv);
                        // Peels the triangle edge by edge: the part outside each edge is kept as
                        // wall, and the part inside goes on to the next edge. Whatever is left
                        // after all four edges lies inside the opening and is dropped. The loop
                        // stops early once nothing of at least three vertices remains.
                        for (int side = 0; side < 4 && current.Count >= 3; side++)
                        {
                            var kept = Clip(current, side, true, hw, hh);
                            if (kept.Count >= 3) Append(kept, transform, door, rot, outVertices, outNormals, outUv0, outUv1, outTangents, outColors, outTri);
                            current = Clip(current, side, false, hw, hh);
                        }
                        // Counted once per triangle that entered the region, even if clipping kept
                        // all of it.
                        removed++;
                    }
                    submeshes.Add(outTri.ToArray());
                    // Checked after each submesh, so a huge result stops before the next submesh
                    // is processed.
                    if (outVertices.Count > 340000) { why = "carved mesh would be excessively large"; return false; }
                }
                // Fewer than two touched triangles means the opening does not really cross this
                // mesh.
                if (removed < 2) { why = "no original wall triangles intersect the designed doorway"; return false; }
                var m = new Mesh();
                m.name = "GJ_Reversible_OriginalBlueWall_Carved";
                // The default 16-bit index buffer cannot address more than 65535 vertices.
                if (outVertices.Count > 65535) m.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                m.SetVertices(outVertices);
                if (hasNormals) m.SetNormals(outNormals);
                if (hasUv0) m.SetUVs(0, outUv0);
                if (hasUv1) m.SetUVs(1, outUv1);
                if (hasTangents) m.SetTangents(outTangents);
                if (hasColors) m.SetColors(outColors);
                m.subMeshCount = submeshes.Count;
                // Bounds are not computed per submesh here because RecalculateBounds runs once
                // afterwards.
                for (int sm = 0; sm < submeshes.Count; sm++) m.SetTriangles(submeshes[sm], sm, false);
                // Normals are rebuilt from geometry only when the source had none, since the
                // placeholder up vectors were never written.
                if (!hasNormals) m.RecalculateNormals();
                m.RecalculateBounds();
                output = m;
                return true;
            }
            catch (Exception ex) { why = ex.GetType().Name + ": " + ex.Message; return false; }
        }

        /// <summary>
        /// Fan-triangulates a convex polygon from vertex 0, turning n vertices into n-2 triangles
        /// with 3(n-2) new vertices; a pentagon gives 3 triangles and 9 vertices. Each position
        /// goes from door space back to the source's local space. Every channel list is appended,
        /// so all of them stay index-aligned with xyz.
        /// </summary>
        private static void Append(List<V> poly, Transform source, Vector3 origin, Quaternion rotation,
            List<Vector3> xyz, List<Vector3> normals, List<Vector2> uv, List<Vector2> uv2, List<Vector4> tangents,
            List<Color> colors, List<int> idx)
        {
            if (poly.Count < 3) return;
            for (int i = 1; i + 1 < poly.Count; i++)
            {
                foreach (V v in new V[] { poly[0], poly[i], poly[i + 1] })
                {
                    idx.Add(xyz.Count);
                    xyz.Add(source.InverseTransformPoint(origin + rotation * v.p));
                    normals.Add(v.normal); uv.Add(v.uv); uv2.Add(v.uv2); tangents.Add(v.tangent); colors.Add(v.color);
                }
            }
        }

        /// <summary>
        /// A solid, enabled collider that is not a generated object and whose world bounds pass the
        /// same thin-wall shape test as the visual panel.
        /// </summary>
        private static bool ValidPlayerWallCollider(Collider candidate, VanillaCompanyContainer.Anchor a)
        {
            if (candidate == null || candidate.isTrigger || !candidate.enabled || IsGenerated(candidate.transform)) return false;
            return IsIsolatedWall(candidate.bounds, a.Door, a.Rotation * Vector3.forward, a.Width, a.Height);
        }

        internal static bool TryCarve(VanillaCompanyContainer.Anchor a, float width, float height, out string detail)
        {
            // Undoing any earlier cut first keeps at most one doorway active and frees the
            // previous carved meshes.
            Restore();
            detail = "";
            // Accepted openings are 0.85 to 3 wide and 1.8 to 3.2 high.
            if (width < .85f || width > 3f || height < 1.8f || height > 3.2f) { detail = "door dimensions outside safety bounds"; return false; }
            List<Face> panels = FindVisiblePanels(a);
            // Zero matches, or several, are both rejected so that only one panel is ever edited.
            if (panels.Count != 1) { detail = "native container front panel not uniquely isolated (matches=" + panels.Count + ")"; LastResult = detail; return false; }
            Face face = panels[0];
            // A static-batched renderer draws from combined geometry, so swapping its mesh is
            // refused.
            if (face.renderer.isPartOfStaticBatch) { detail = "blue wall participates in Unity static batching; cannot replace without touching other map pieces"; LastResult = detail; return false; }
            Mesh oldVisual = face.filter.sharedMesh;
            if (!ClipMesh(oldVisual, face.filter.transform, a.Door, a.Rotation, width, height, out Mesh carvedVisual,
                out int visualRemoved, out string reason)) { detail = "blue visual panel cannot be safely clipped: " + reason; LastResult = detail; return false; }

            // Every solid collider on every layer within 0.95 of the door center; triggers are
            // ignored.
            Collider[] nearby = Physics.OverlapSphere(a.Door, .95f, ~0, QueryTriggerInteraction.Ignore);
            MeshCollider exactCollider = null;
            BoxCollider boxCollider = null;
            int blockers = 0;
            foreach (Collider c in nearby)
            {
                // Player colliders and generated objects are never counted as blockers.
                if (c == null || c.GetComponentInParent<GameNetcodeStuff.PlayerControllerB>() != null || IsGenerated(c.transform)) continue;
                if (ValidPlayerWallCollider(c, a))
                {
                    // A wall-like collider on another transform blocks the cut. On the panel's own
                    // transform it is taken as the mesh or box collider, and if there are several
                    // of one type, the last one found is used.
                    if (c.transform != face.filter.transform) { blockers++; continue; }
                    if (c is MeshCollider mc) exactCollider = mc;
                    if (c is BoxCollider bc) boxCollider = bc;
                    continue;
                }
                // Any other collider that contains the door center, or comes within 0.25 of it,
                // blocks the cut.
                if (c.bounds.Contains(a.Door) || Vector3.Distance(c.bounds.ClosestPoint(a.Door), a.Door) < .25f) blockers++;
            }
            // The carved visual is not in Generated yet, so it must be destroyed here by hand.
            if (blockers > 0 || (exactCollider == null && boxCollider == null)) { UnityEngine.Object.Destroy(carvedVisual); detail = "native physics is combined/non-isolated (blockers=" + blockers + ")"; LastResult = detail; return false; }

            Mesh carvedCollision = null;
            // A MeshCollider gets its own carve from its own mesh. Otherwise the box is accepted
            // only on the panel's transform, and only if it is not over 1 in both world x and z;
            // the carved visual mesh then also serves as the collision shape.
            if (exactCollider != null)
            {
                if (!ClipMesh(exactCollider.sharedMesh, exactCollider.transform, a.Door, a.Rotation, width, height,
                    out carvedCollision, out _, out reason))
                { UnityEngine.Object.Destroy(carvedVisual); detail = "native mesh collider cannot be safely clipped: " + reason; LastResult = detail; return false; }
            }
            else if (boxCollider.transform != face.filter.transform || (boxCollider.bounds.size.x > 1f && boxCollider.bounds.size.z > 1f))
            { UnityEngine.Object.Destroy(carvedVisual); detail = "solid/full-container BoxCollider cannot be safely replaced"; LastResult = detail; return false; }
            else carvedCollision = carvedVisual;

            // Originals are recorded before anything changes, so the catch below can call Restore
            // and undo a partial commit.
            _changedFilter = face.filter; _originalVisual = oldVisual;
            if (exactCollider != null) { _changedMeshCollider = exactCollider; _originalCollision = exactCollider.sharedMesh; }
            if (boxCollider != null && exactCollider == null) { _changedBoxCollider = boxCollider; _previousBoxEnabled = boxCollider.enabled; }
            try
            {
                face.filter.sharedMesh = carvedVisual;
                if (exactCollider != null)
                {
                    // Cleared before the new mesh is set, the same order Restore uses.
                    exactCollider.sharedMesh = null;
                    exactCollider.sharedMesh = carvedCollision;
                }
                else
                {
                    // A non-convex MeshCollider built from the carved visual takes over collision,
                    // and disabling the box leaves only the carved shape solid.
                    _generatedCollider = boxCollider.gameObject.AddComponent<MeshCollider>();
                    _generatedCollider.convex = false;
                    _generatedCollider.sharedMesh = carvedVisual;
                    boxCollider.enabled = false;
                }
                // When the box case reuses the visual as collision, it is added only once.
                Generated.Add(carvedVisual); if (carvedCollision != carvedVisual) Generated.Add(carvedCollision);
                detail = "TRUE local native doorway clipped: visual triangles=" + visualRemoved + "; collider=" + (exactCollider != null ? "isolated MeshCollider" : "isolated thin BoxCollider") + "; source=" + PathOf(face.filter.transform);
                LastResult = detail;
                return true;
            }
            catch (Exception ex) { if (!Generated.Contains(carvedVisual)) Generated.Add(carvedVisual); if (carvedCollision != carvedVisual && carvedCollision != null && !Generated.Contains(carvedCollision)) Generated.Add(carvedCollision); detail = "door commit failed: " + ex.Message; Restore(); LastResult = detail; return false; }
        }

        /// <summary>
        /// Puts back the original meshes, removes the added collider, re-enables the box to its
        /// earlier state, clears all references and destroys the generated meshes. When nothing was
        /// changed, every step is skipped, so calling it again does nothing.
        /// </summary>
        internal static void Restore()
        {
            if (_changedFilter != null) _changedFilter.sharedMesh = _originalVisual;
            if (_changedMeshCollider != null)
            {
                _changedMeshCollider.sharedMesh = null;
                _changedMeshCollider.sharedMesh = _originalCollision;
            }
            // Object.Destroy is deferred to the end of the frame, so the collider is disabled
            // first to stop it colliding at once.
            if (_generatedCollider != null) { _generatedCollider.enabled = false; UnityEngine.Object.Destroy(_generatedCollider); }
            if (_changedBoxCollider != null) _changedBoxCollider.enabled = _previousBoxEnabled;
            _changedFilter = null; _originalVisual = null; _changedMeshCollider = null; _originalCollision = null;
            _changedBoxCollider = null; _generatedCollider = null;
            // Runs after the originals are reassigned, so no component still points at a mesh
            // being destroyed.
            foreach (Mesh m in Generated) if (m != null) UnityEngine.Object.Destroy(m);
            Generated.Clear();
        }

        /// <summary>
        /// Writes a diagnostic report of the anchor, the requested opening, nearby renderers and
        /// colliders, and the last results, then returns a short status message naming the file, or
        /// the exception message on failure.
        /// </summary>
        internal static string ExportInspection(VanillaCompanyContainer.Anchor a, float width, float height)
        {
            try
            {
                var sb = new StringBuilder();
                sb.AppendLine("GJ Store v0.1.39 - Original blue Company container doorway scan");
                sb.AppendLine("DoorCenter=" + a.Door.ToString("F4") + " Rotation=" + a.Rotation.eulerAngles.ToString("F2"));
                sb.AppendLine("RoomWidth=" + a.Width.ToString("F2") + " RoomDepth=" + a.Depth.ToString("F2") + " RoomHeight=" + a.Height.ToString("F2"));
                sb.AppendLine("OpeningWidth=" + width.ToString("F2") + " OpeningHeight=" + height.ToString("F2"));
                List<KeyValuePair<float, string>> nearbyLines = new List<KeyValuePair<float, string>>();
                int n = 0;
                foreach (MeshFilter f in UnityEngine.Object.FindObjectsOfType<MeshFilter>())
                {
                    if (f == null || f.sharedMesh == null || IsGenerated(f.transform)) continue;
                    var r = f.GetComponent<MeshRenderer>();
                    if (r == null || !r.enabled || !r.gameObject.scene.IsValid() || !r.gameObject.scene.isLoaded) continue;
                    float d = Vector3.Distance(r.bounds.ClosestPoint(a.Door), a.Door);
                    // Uses a wider 4 radius than the carve's filters, so near-miss candidates also
                    // show up.
                    if (d > 4f) continue;
                    n++;
                    string matName = r.sharedMaterial != null ? r.sharedMaterial.name : "<none>";
                    string line = "VISUAL dist=" + d.ToString("F3") + " blue=" + VanillaCompanyContainer.IsBlueContainerRenderer(r) +
                        " path=" + PathOf(f.transform) + " scene=" + r.gameObject.scene.name + " bounds=" + r.bounds.size.ToString("F3") +
                        " mesh=" + f.sharedMesh.name + " vertices=" + f.sharedMesh.vertexCount + " readable=" + f.sharedMesh.isReadable +
                        " staticBatched=" + r.isPartOfStaticBatch + " material=" + matName;
                    nearbyLines.Add(new KeyValuePair<float, string>(d, line));
                }
                sb.AppendLine("NearbyRenderers=" + n);
                nearbyLines.Sort((x, y) => x.Key.CompareTo(y.Key));
                // At most the 30 nearest are listed, while NearbyRenderers counts every renderer
                // within range.
                for (int i = 0; i < Mathf.Min(30, nearbyLines.Count); i++) sb.AppendLine(nearbyLines[i].Value);
                Collider[] cols = Physics.OverlapSphere(a.Door, 3f, ~0, QueryTriggerInteraction.Ignore);
                // This count also includes generated colliders that the loop below leaves out.
                sb.AppendLine("NearbyColliders=" + cols.Length);
                foreach (Collider c in cols)
                {
                    if (c == null || IsGenerated(c.transform)) continue;
                    var mc = c as MeshCollider;
                    sb.AppendLine("PHYSICS type=" + c.GetType().Name + " path=" + PathOf(c.transform) + " bounds=" + c.bounds.size.ToString("F3") +
                        " enabled=" + c.enabled + " trigger=" + c.isTrigger + " worldCenter=" + c.bounds.center.ToString("F3") +
                        ((c as BoxCollider) != null ? (" localCenter=" + ((BoxCollider)c).center.ToString("F3") + " localSize=" + ((BoxCollider)c).size.ToString("F3") + " rotation=" + c.transform.rotation.eulerAngles.ToString("F2")) : "") +
                        (mc != null && mc.sharedMesh != null ? " mesh=" + mc.sharedMesh.name + " readable=" + mc.sharedMesh.isReadable + " vertices=" + mc.sharedMesh.vertexCount : ""));
                }
                sb.AppendLine("LastCutAttempt=" + LastResult);
                sb.AppendLine("LastShellAttempt=" + GJNativeShellReplacement.LastStatus);
                // CreateDirectory does nothing when the folder already exists.
                Directory.CreateDirectory(Paths.ConfigPath);
                // Each export overwrites the previous report.
                File.WriteAllText(Path.Combine(Paths.ConfigPath, "GJ_Store_OriginalWall_Scan.txt"), sb.ToString());
                return "벽 구조 검사 저장: BepInEx/config/GJ_Store_OriginalWall_Scan.txt";
            }
            catch (Exception ex) { return "벽 구조 검사 실패: " + ex.Message; }
        }
    }
}
