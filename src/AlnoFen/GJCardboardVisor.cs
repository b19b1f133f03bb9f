/*
 * Copies a source mesh, locating one region by five UV landmarks, then moves, rotates and scales
 * it into a fixed box and cuts away everything outside. TryLensFrame matches landmark vertices and
 * solves an affine frame onto stored reference points. Build tries plain and vertically flipped
 * UVs, keeps the better fit and adds a fixed axis swap, scale and offset. Each triangle is then
 * transformed, clipped against six box planes by Clip and Distance, and fanned back into triangles
 * with its attributes and submesh kept. On failure Build returns null with a reason in report.
 */
using System.Collections.Generic;
using UnityEngine;

namespace AlnoFen;

internal static class GJCardboardVisor
{
    /// <summary>
    /// Only the ratio of these two is used: Build scales by 0.44 / 0.2178, about 2.02.
    /// </summary>
    private const float LensWidth = 0.21783832f;
    private const float DisplayWidth = 0.44f;

    /// <summary>
    /// Landmark UVs, in the same order as LensReference: the first four span the frame and the
    /// fifth checks it. LensCentre is subtracted from every reference point, which makes it the
    /// origin of the fitted frame.
    /// </summary>
    private static readonly Vector2[] LensUv = { new(0.746301f, .027525485f), new(.5316764f, .018176198f),
        new(.90864474f, .6851012f), new(.9225086f, .6796042f), new(.73953396f, .013312161f) }; private static readonly Vector3 LensCentre = new(.00218562f,2.2113893f,.16926575f);
    private static readonly Vector3[] LensReference = { new(-.10673354f,2.2081149f,.1003209f),
        new(.11110478f,2.2310205f,.095783554f), new(-.016101908f,2.2735808f,.15737589f),
        new(.012891366f,2.204708f,.16926575f), new(-.062049422f,2.149198f,.14774671f) };

    /// <summary>
    /// Builds an affine frame with origin a and axes b-a, c-a and d-a, so it maps (1,0,0) to b,
    /// (0,1,0) to c, (0,0,1) to d and the origin to a.
    /// </summary>
    private static Matrix4x4 Basis(Vector3 a, Vector3 b, Vector3 c, Vector3 d)
    {
        var m = Matrix4x4.identity;
        m.SetColumn(0, new Vector4(b.x - a.x, b.y - a.y, b.z - a.z));
        m.SetColumn(1, new Vector4(c.x - a.x, c.y - a.y, c.z - a.z));
        m.SetColumn(2, new Vector4(d.x - a.x, d.y - a.y, d.z - a.z));
        m.SetColumn(3, new Vector4(a.x, a.y, a.z, 1));
        return m;
    }

    /// <summary>
    /// Returns false with an infinite score when a landmark has no near UV, the matches are
    /// degenerate or the fifth landmark lands off target. Otherwise score is the summed squared UV
    /// error, which Build compares between the plain and flipped fits.
    /// </summary>
    private static bool TryLensFrame(Vector3[] vertices, Vector2[] uv, bool[] used,
        bool flipV, out Matrix4x4 frame, out float score)
    {
        frame = Matrix4x4.identity; score = float.PositiveInfinity;
        var matched = new Vector3[LensUv.Length]; float error = 0;
        for (int i = 0; i < LensUv.Length; i++)
        {
            // With flipV set, the landmark (0.7463, 0.0275) is looked up as (0.7463, 0.9725).
            var target = LensUv[i]; if (flipV) target.y = 1 - target.y;
            // best starts at the acceptance limit, a UV distance of about 0.0002, so only
            // near-exact matches count; with none, bestIndex stays -1.
            float best = 3.9999996e-08f; int bestIndex = -1;
            for (int v = 0; v < uv.Length; v++)
            {
                // Only vertices that some triangle references may match.
                if (!used[v]) continue;
                float e = (uv[v] - target).sqrMagnitude;
                if (e < best) { best = e; bestIndex = v; }
            }
            if (bestIndex < 0) return false;
            matched[i] = vertices[bestIndex]; error += best;
        }
        var source = Basis(matched[0], matched[1], matched[2], matched[3]);
        // Coplanar or coincident matches give no usable inverse, so the fit is refused.
        if (Mathf.Abs(source.determinant) < 1e-12f) return false;
        var reference = Basis(LensReference[0] - LensCentre, LensReference[1] - LensCentre,
            LensReference[2] - LensCentre, LensReference[3] - LensCentre);
        // Maps each of the first four matches exactly onto its reference point; shear and
        // non-uniform scale are allowed.
        frame = reference * source.inverse;
        // The fifth landmark plays no part in the solve and must land within 0.006 units of its
        // reference point.
        if (Vector3.Distance(frame.MultiplyPoint3x4(matched[4]), LensReference[4] - LensCentre) > .006f)
            return false;
        score = error; return true;
    }

    /// <summary>
    /// Signed distance to one face of the box x 0.5–0.78, y 0.884–1.032, z ±0.252, positive inside;
    /// any index above 4 means the upper z face. Example: x = 0.6 on plane 1 gives 0.78 - 0.6 =
    /// 0.18, so the point is inside.
    /// </summary>
    private static float Distance(Vector3 p, int plane) => plane switch
    { 0 => p.x - .5f, 1 => .78f - p.x, 2 => p.y - .884f, 3 => 1.032f - p.y,
        4 => p.z + .252f, _ => .252f - p.z };

    private struct Vertex
    {
        internal Vector3 Position, Normal;
        internal Vector4 Tangent, Uv0, Uv1, Uv2, Uv3;
        internal Color Color;

        /// <summary>
        /// Interpolates every attribute at t; only the normal is renormalised.
        /// </summary>
        internal static Vertex Blend(Vertex a, Vertex b, float t) => new()
        {
            Position = Vector3.LerpUnclamped(a.Position, b.Position, t),
            Normal = Vector3.LerpUnclamped(a.Normal, b.Normal, t).normalized,
            Tangent = Vector4.LerpUnclamped(a.Tangent, b.Tangent, t),
            Uv0 = Vector4.LerpUnclamped(a.Uv0, b.Uv0, t),
            Uv1 = Vector4.LerpUnclamped(a.Uv1, b.Uv1, t),
            Uv2 = Vector4.LerpUnclamped(a.Uv2, b.Uv2, t),
            Uv3 = Vector4.LerpUnclamped(a.Uv3, b.Uv3, t),
            Color = Color.LerpUnclamped(a.Color, b.Color, t)
        };
    }

    /// <summary>
    /// One Sutherland-Hodgman step: keeps the inside vertices in order and inserts a new vertex
    /// wherever an edge crosses the plane. input and output must be different lists, since output
    /// is cleared first.
    /// </summary>
    private static void Clip(List<Vertex> input, List<Vertex> output, int plane)
    {
        output.Clear(); if (input.Count == 0) return;
        // Starting from the last vertex makes the first edge the closing edge of the polygon.
        var previous = input[^1]; float previousD = Distance(previous.Position, plane);
        foreach (var current in input)
        {
            float currentD = Distance(current.Position, plane);
            // The two signs differ, so the denominator is never zero: previousD 0.2 and currentD
            // -0.1 give t = 0.2 / 0.3, about 0.667.
            if ((currentD >= 0) != (previousD >= 0))
                output.Add(Vertex.Blend(previous, current,
                    Mathf.Clamp01(previousD / (previousD - currentD))));
            // Vertices lying exactly on the plane count as inside.
            if (currentD >= 0) output.Add(current);
            previous = current; previousD = currentD;
        }
    }

    internal static Mesh Build(Mesh source, Vector3 boxScale, out string report)
    {
        report = "original suit mesh unavailable";
        if (source == null) return null;
        var source_vertices = source.vertices;
        var source_normals = source.normals;
        var source_uv = source.uv;
        // Landmarks are found by UV, so the mesh must have exactly one UV per vertex.
        if (source_vertices.Length == 0 || source_uv.Length != source_vertices.Length)
        { report = "original suit has no readable visor UVs"; return null; }
        var submeshes = new int[source.subMeshCount][];
        var usedByTriangle = new bool[source_vertices.Length];
        for (int submesh = 0; submesh < submeshes.Length; submesh++)
        {
            submeshes[submesh] = source.GetTriangles(submesh);
            foreach (var i in submeshes[submesh]) usedByTriangle[i] = true;
        }
        bool front = TryLensFrame(source_vertices, source_uv, usedByTriangle, false,
            out var frame, out float frontError);
        bool back = TryLensFrame(source_vertices, source_uv, usedByTriangle, true,
            out var vflipFrame, out float backError);
        if (!front && !back)
        { report = "original LC visor landmarks not found; unsupported replacement player mesh"; return null; }
        // The flipped frame wins only when it is the sole fit or has strictly lower error; a tie
        // keeps the plain frame.
        if (back && (!front || backError < frontError)) frame = vflipFrame;
        float scale = DisplayWidth / LensWidth;
        var face = Matrix4x4.identity;
        // Frame x goes to output -z, y stays y and z goes to x, each scaled by about 2.02 and
        // divided by the matching boxScale component.
        face.SetColumn(0, new Vector4(0, 0, -scale / boxScale.z));
        face.SetColumn(1, new Vector4(0, scale / boxScale.y, 0));
        face.SetColumn(2, new Vector4(scale / boxScale.x, 0, 0));
        // The frame origin lands at (0.774, 0.958, 0), which is inside the clip box.
        face.SetColumn(3, new Vector4(.774f, .958f, 0, 1));
        var transform = face * frame;
        // The inverse transpose keeps normals perpendicular to their surfaces under shear and
        // non-uniform scale.
        var inverseTranspose = transform.inverse.transpose;
        // A mirroring transform flips triangle winding and the sign of tangent w below.
        bool reverse = transform.determinant < 0;

        var tangents = source.tangents; var colours = source.colors;
        var uv = new List<Vector4>[4]; var fittedUv = new List<Vector4>[4];
        for (int channel = 0; channel < 4; channel++) { uv[channel] = new(); source.GetUVs(channel, uv[channel]); fittedUv[channel] = new(); }
        var vertices = new Vertex[source_vertices.Length];
        for (int i = 0; i < vertices.Length; i++)
        {
            // Where a source array is incomplete, fixed per-vertex defaults are used here, and
            // that attribute is left out of the result mesh.
            var normal = source_normals.Length == source_vertices.Length
                ? inverseTranspose.MultiplyVector(source_normals[i]).normalized : Vector3.right;
            var tangent = tangents.Length == source_vertices.Length ? tangents[i] : new Vector4(1, 0, 0, 1);
            var tangentVector = transform.MultiplyVector(tangent);
            tangentVector = Vector3.ProjectOnPlane(tangentVector, normal).normalized;
            vertices[i] = new Vertex
            {
                Position = transform.MultiplyPoint3x4(source_vertices[i]),
                Normal = normal,
                Tangent = new Vector4(tangentVector.x, tangentVector.y, tangentVector.z, tangent.w * (reverse ? -1f : 1f)),
                Uv0 = uv[0].Count == source_vertices.Length ? uv[0][i] : Vector4.zero,
                Uv1 = uv[1].Count == source_vertices.Length ? uv[1][i] : Vector4.zero,
                Uv2 = uv[2].Count == source_vertices.Length ? uv[2][i] : Vector4.zero,
                Uv3 = uv[3].Count == source_vertices.Length ? uv[3][i] : Vector4.zero,
                Color = colours.Length == source_vertices.Length ? colours[i] : Color.white
            };
        }

        var mesh_vertices = new List<Vector3>(); var mesh_normals = new List<Vector3>();
        var mesh_tangents = new List<Vector4>(); var mesh_colours = new List<Color>();
        var fitted = new List<int>[submeshes.Length];
        // A triangle gains at most one vertex per plane, nine in all, so twelve slots are enough.
        var clip = new List<Vertex>(12); var clipped = new List<Vertex>(12);
        int faces = 0;
        for (int submesh = 0; submesh < submeshes.Length; submesh++)
        {
            var output = fitted[submesh] = new List<int>();
            var indices = submeshes[submesh];
            for (int i = 0; i + 2 < indices.Length; i += 3)
            {
                clip.Clear();
                clip.Add(vertices[indices[i]]); clip.Add(vertices[indices[i + 1]]); clip.Add(vertices[indices[i + 2]]);
                // The two lists swap after each plane so that clip always holds the latest
                // polygon; a triangle clipped below three vertices is dropped.
                for (int plane = 0; plane < 6 && clip.Count >= 3; plane++)
                    { Clip(clip, clipped, plane); (clip, clipped) = (clipped, clip); }
                if (clip.Count < 3) continue;
                // Each polygon gets its own vertex copies starting at first, so source vertices
                // shared between triangles are duplicated.
                int first = mesh_vertices.Count;
                foreach (var v in clip)
                {
                    mesh_vertices.Add(v.Position); mesh_normals.Add(v.Normal);
                    // Blending can tilt tangents off the surface, so they are projected back onto
                    // it, and w is reduced to -1 or 1.
                    var tangent = Vector3.ProjectOnPlane(new Vector3(v.Tangent.x,v.Tangent.y,v.Tangent.z),v.Normal).normalized;
                    mesh_tangents.Add(new Vector4(tangent.x,tangent.y,tangent.z, v.Tangent.w<0?-1:1)); mesh_colours.Add(v.Color);
                    fittedUv[0].Add(v.Uv0); fittedUv[1].Add(v.Uv1); fittedUv[2].Add(v.Uv2); fittedUv[3].Add(v.Uv3);
                }
                // Fans the polygon out from vertex 0: a pentagon gives (0,1,2), (0,2,3) and
                // (0,3,4). Slivers with near-zero area are skipped and not counted.
                for (int k = 1; k + 1 < clip.Count; k++)
                {
                    var cross = Vector3.Cross(clip[k].Position - clip[0].Position, clip[k + 1].Position - clip[0].Position);
                    if (cross.sqrMagnitude < 1e-16f) continue;
                    output.Add(first); output.Add(first + (reverse ? k + 1 : k));
                    output.Add(first + (reverse ? k : k + 1)); faces++;
                }
            }
        }
        if (faces == 0) { report = "visor fit yielded no visible original triangles"; return null; }
        var result = new Mesh { name = "GJ_083_OriginalVisor_FittedBehindHandle" };
        // More than 65535 vertices need 32-bit indices, which must be set before the triangles.
        if (mesh_vertices.Count > 65535) result.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
        result.SetVertices(mesh_vertices); result.SetNormals(mesh_normals);
        if (tangents.Length == source_vertices.Length) result.SetTangents(mesh_tangents);
        if (colours.Length == source_vertices.Length) result.SetColors(mesh_colours);
        for (int channel = 0; channel < 4; channel++)
            if (uv[channel].Count == source_vertices.Length) result.SetUVs(channel, fittedUv[channel]);
        result.subMeshCount = fitted.Length;
        for (int i = 0; i < fitted.Length; i++) result.SetTriangles(fitted[i], i, false);
        result.RecalculateBounds();
        // Without source tangents, Unity derives them from the normals and UV channel 0.
        if (tangents.Length != source_vertices.Length) result.RecalculateTangents();
        report = $"5/5 original glass landmarks; {faces} triangles; original UVs/normals/tangents/materials; cached";
        return result;
    }
}
