using System.Numerics;

namespace WelreTo.Core.Mesh;

/// <summary>
/// "MeshClean": shared post-processing of a triangulated mesh before export.
///
/// What it does (in order):
///   1. Weld by proximity - merges vertices closer than <c>Weld</c> (only when
///      <c>Weld</c> is greater than zero).
///   2. CleanFaces.
///   3. Merge coplanar adjacent faces into polygons by angle, never across a
///      material boundary, and, when requested, never across a smoothing-group
///      or UV/colour seam.
///   4. Dissolve collinear vertices left on a polygon border (when
///      <c>StraightPoints</c> is on).
///   5. Recombine into quad-dominant faces when <c>Quads</c> is on and the mesh
///      is a closed manifold, keeping the result only if the UV layout holds
///      (when <c>KeepUvSeams</c> is on).
///   6. Drop vertices that are no longer used.
/// If the result fails validation (or stops being closed), the run is retried
/// without welding, and as a last resort the original mesh is returned.
/// </summary>
public static class MeshClean
{
    public static PolyMesh Run(PolyMesh src, CleanOptions o, out CleanReport report)
    {
        // Closedness is taken from the input. A result only has to stay closed when the source was
        // closed.
        var closed = src.IsClosedManifold(out _);
        var res    = RunOnce(src, o, out report);
        if (Sound(res, closed)) return res;
        // Not sound (winding destroyed / shape broken / topology lost): retry
        // without welding, which is the part that creates the problem.
        if (o.Weld > 0)
        {
            // All options are copied except Weld. Welding is the only step switched off on retry.
            var o2 = new CleanOptions
            {
                Angle = o.Angle,
                KeepUvSeams = o.KeepUvSeams,
                KeepSmoothing = o.KeepSmoothing,
                StraightPoints = o.StraightPoints,
                Weld = 0f,
                Quads = o.Quads,
            };
            res = RunOnce(src, o2, out report);
            if (Sound(res, closed)) return res;
        }
        // Last resort: export the original (raw) rather than corrupted welds.
        var raw = src.Clone();
        var t = Tris(raw);
        // The fallback report shows before and after counts as equal, because nothing was changed.
        report = new CleanReport(raw.Faces.Count, raw.Faces.Count, raw.Verts.Count, raw.Verts.Count, t, t);
        return raw;
    }

    static bool Sound(PolyMesh m, bool mustBeClosed)
    {
        // Any exception from Validate counts as an unsound result, not as an error for the caller.
        try { m.Validate(); } catch { return false; }
        if (mustBeClosed && !m.IsClosedManifold(out _)) return false;
        return true;
    }

    static PolyMesh RunOnce(PolyMesh src, CleanOptions o, out CleanReport report)
    {
        // All work happens on a clone, so src stays intact for the retry and the fallback.
        var m = src.Clone();
        int fB = m.Faces.Count, vB = m.Verts.Count;
        int tB = Tris(m);

        if (o.Weld > 0f) MeshOps.WeldByDistance(m, o.Weld);
        m.CleanFaces();
        MergeAreas(m, o);
        if (o.StraightPoints)
            for (int pass = 0; pass < 4 && DissolveStraight(m, o); pass++) { }
        if (o.Quads && m.IsClosedManifold(out _))
        {
            var csg = CsgClean.Clean(m);
            // The recombined mesh is adopted only when a different instance comes back, and, if
            // seams are kept, only when no new UVs appear.
            if (!ReferenceEquals(csg, m) && (!o.KeepUvSeams || SameUvLayout(m, csg)))
                m = csg;
        }
        // Done last, after merging, dissolving and recombining have finished dropping corners.
        m.RemoveUnusedVertices();

        report = new CleanReport(fB, m.Faces.Count, vB, m.Verts.Count, tB, Tris(m));
        return m;
    }

    /// <summary>
    /// A face with n corners counts as n-2 triangles. Faces with fewer than three corners count as
    /// zero.
    /// </summary>
    static int Tris(PolyMesh m) { int t = 0; foreach (var f in m.Faces) t += Math.Max(0, f.V.Length - 2); return t; }
    /// <summary>
    /// Packs a directed edge. The cast to uint keeps a negative b from sign-extending into the high
    /// half, so Key(a, b) and Key(b, a) are different keys.
    /// </summary>
    static long Key(int a, int b) => ((long)a << 32) | (uint)b;

    // -------------------------------------------------------------------
    // Region merge - like Optimize: weld coplanar triangles into polygons.
    // -------------------------------------------------------------------
    static void MergeAreas(PolyMesh m, CleanOptions o)
    {
        int n = m.Faces.Count;
        var nrm = new Vector3[n];
        for (int i = 0; i < n; i++) nrm[i] = m.FaceNormal(i);

        // undirected-edge -> faces adjacency
        var dir = new Dictionary<long, (int f, int c)>(n * 4, MeshOps.LongKey.I);
        var undirCount = new Dictionary<long, int>(n * 4, MeshOps.LongKey.I);
        for (int fi = 0; fi < n; fi++)
        {
            var f = m.Faces[fi];
            for (int j = 0; j < f.V.Length; j++)
            {
                int a = f.V[j], b = f.V[(j + 1) % f.V.Length];
                // If the same directed edge appears twice, the last face wins. That only matters
                // on non-manifold edges, and the count check below already rejects those.
                dir[Key(a, b)] = (fi, j);
                long k = a < b ? Key(a, b) : Key(b, a);
                undirCount[k] = undirCount.GetValueOrDefault(k) + 1;
            }
        }

        // The angle is clamped to 89 degrees so the cosine stays positive. For example, Angle 30
        // gives cos of about 0.866.
        float cos = MathF.Cos(Math.Clamp(o.Angle, 0f, 89f) * MathF.PI / 180f);
        // With a zero angle, the normal test alone is nearly exact, and the plane test below also
        // applies.
        if (o.Angle <= 0f) cos = 0.99999f;

        int[] compOf = new int[n];
        Array.Fill(compOf, -1);
        // each component: list of faces
        var comps = new List<List<int>>();

        var stack = new Stack<int>();
        for (int start = 0; start < n; start++)
        {
            if (compOf[start] >= 0) continue;
            int cid = comps.Count;
            var comp = new List<int> { start };
            comps.Add(comp);
            compOf[start] = cid;
            var n0 = nrm[start];
            float d0 = Vector3.Dot(n0, m.Verts[m.Faces[start].V[0]]);
            stack.Push(start);
            while (stack.Count > 0)
            {
                int fi = stack.Pop();
                var f = m.Faces[fi];
                for (int j = 0; j < f.V.Length; j++)
                {
                    int a = f.V[j], b = f.V[(j + 1) % f.V.Length];
                    long k = a < b ? Key(a, b) : Key(b, a);
                    // Only edges shared by exactly two faces can join a region. Border and
                    // non-manifold edges always stay as region boundaries.
                    if (undirCount[k] != 2) continue;
                    if (!dir.TryGetValue(Key(b, a), out var nb)) continue;
                    int fj = nb.f;
                    if (compOf[fj] >= 0) continue;
                    // Every candidate is tested against the seed face's normal, not its
                    // neighbour's. This stops slow curvature from chaining a whole curved surface
                    // into one region.
                    if (Vector3.Dot(nrm[fj], n0) < cos) continue;
                    // with a zero angle, every vertex must also lie on the seed face's plane
                    if (o.Angle <= 0f && m.Faces[fj].V.Any(v => MathF.Abs(Vector3.Dot(n0, m.Verts[v]) - d0) > 1e-4f)) continue;
                    if (!HardOk(m, o, fi, j, fj, nb.c)) continue;
                    compOf[fj] = cid;
                    comp.Add(fj);
                    stack.Push(fj);
                }
            }
        }

        var outFaces = new List<Face>(n);
        foreach (var comp in comps)
        {
            // A single-face region is kept as it is, without tracing an outline.
            if (comp.Count == 1) { outFaces.Add(m.Faces[comp[0]]); continue; }
            var merged = Outline(m, comp, dir);
            if (merged == null) { foreach (int fi in comp) outFaces.Add(m.Faces[fi]); continue; }
            outFaces.Add(merged);
        }
        m.Faces = outFaces;
    }

    /// <summary>A merge is forbidden across a material / smoothing / UV seam (shared edge attributes).</summary>
    static bool HardOk(PolyMesh m, CleanOptions o, int fa, int ca, int fb, int cb)
    {
        var a = m.Faces[fa]; var b = m.Faces[fb];
        if (a.MatId != b.MatId) return false;
        if (o.KeepSmoothing && a.Smooth != b.Smooth) return false;
        if (o.KeepUvSeams)
        {
            int na = a.V.Length, nb2 = b.V.Length;
            // ca and an2 both point at vertex a, and an1 and cb both point at vertex b. Each pair
            // below compares the same corner as seen from the two faces.
            int an1 = (ca + 1) % na, an2 = (cb + 1) % nb2;   // ca shares a->b, cb shares b->a
            const float eps = 1e-4f;
            if (Vector2.DistanceSquared(a.UV[ca], b.UV[an2]) > eps * eps) return false;
            if (Vector2.DistanceSquared(a.UV[an1], b.UV[cb]) > eps * eps) return false;
            // Colour uses a looser squared tolerance (1e-6) than UV, which uses 1e-8.
            if (Vector4.DistanceSquared(a.Col[ca], b.Col[an2]) > 1e-6f) return false;
            if (Vector4.DistanceSquared(a.Col[an1], b.Col[cb]) > 1e-6f) return false;
            if (a.Col1 != null || b.Col1 != null)
            {
                // A secondary channel present on only one side counts as a seam.
                if (a.Col1 == null || b.Col1 == null) return false;
                if (Vector4.DistanceSquared(a.Col1[ca], b.Col1[an2]) > 1e-6f) return false;
                if (Vector4.DistanceSquared(a.Col1[an1], b.Col1[cb]) > 1e-6f) return false;
            }
            if (a.UV1 != null || b.UV1 != null)
            {
                if (a.UV1 == null || b.UV1 == null) return false;
                if (Vector2.DistanceSquared(a.UV1[ca], b.UV1[an2]) > 1e-8f) return false;
                if (Vector2.DistanceSquared(a.UV1[an1], b.UV1[cb]) > 1e-8f) return false;
            }
        }
        return true;
    }

    // -------------------------------------------------------------------
    // Outer contour trace for a merged group of triangles (sharing one plane and material).
    // -------------------------------------------------------------------
    static Face Outline(PolyMesh m, List<int> g, Dictionary<long, (int f, int c)> dir)
    {
        var inComp = new HashSet<int>(g);
        // next-vertex map along each face's boundary edges (a -> (b, face, edgeIdx))
        var next = new Dictionary<int, (int b, int f, int c)>();
        int boundaryCount = 0;
        foreach (int fi in g)
        {
            var f = m.Faces[fi];
            for (int j = 0; j < f.V.Length; j++)
            {
                int a = f.V[j], b = f.V[(j + 1) % f.V.Length];
                // boundary edge = edge whose reverse isn't in the group
                if (!(dir.TryGetValue(Key(b, a), out var nb) && inComp.Contains(nb.f)))
                {
                    // A vertex that starts two boundary edges (a pinch or a hole touching the rim)
                    // has no single outline. The group then falls back to its original faces.
                    if (next.ContainsKey(a)) return null;          // ambiguous -> bail
                    next[a] = (b, fi, j);
                    boundaryCount++;
                }
            }
        }
        if (boundaryCount < 3) return null;
        int start = next.Keys.First();
        int cur = start, guard = 0;
        var verts = new List<int>();
        var colR = new List<Vector2>();
        var colR2 = new List<Vector4>();
        var colR3 = new List<Vector4>();
        var colR4 = new List<Vector2>();
        var first = m.Faces[g[0]];
        // Secondary UVs and colours are carried only when every face in the group has them.
        // Otherwise they are dropped from the merged face.
        bool hasC2 = g.All(fi => m.Faces[fi].Col1 != null);
        bool hasU2 = g.All(fi => m.Faces[fi].UV1 != null);

        do
        {
            // The guard stops an endless walk if the next map ever forms a cycle that misses
            // start.
            if (!next.TryGetValue(cur, out var e) || guard++ > boundaryCount) return null;
            var ef = m.Faces[e.f];
            verts.Add(cur);
            colR.Add(ef.UV[e.c]);
            colR2.Add(ef.Col[e.c]);
            if (hasC2) colR3.Add(ef.Col1[e.c]);
            if (hasU2) colR4.Add(ef.UV1[e.c]);
            cur = e.b;
        } while (cur != start);

        // A loop shorter than the boundary means more than one loop, such as a region with a hole.
        // A single polygon cannot represent that, so the group is left unmerged.
        if (verts.Count != boundaryCount) return null;

        return new Face(verts.ToArray(), first.MatId, first.Smooth)
        {
            UV  = colR.ToArray(),
            Col = colR2.ToArray(),
            Col1 = hasC2 ? colR3.ToArray() : null,
            UV1  = hasU2 ? colR4.ToArray() : null,
        };
    }

    /// <summary>
    /// Remove a vertex `X` left lying on a polygon border (`A-X-C`). Only when
    /// every face using `X` has more than three vertices, sees the same
    /// neighbours `A` and `C`, `X` lies strictly between them on segment A-C,
    /// and its UV and colour match the interpolation between A and C - never
    /// removes a genuine silhouette corner.
    /// </summary>
    static bool DissolveStraight(PolyMesh m, CleanOptions o)
    {
        // vertex -> set of faces using it
        var vFaces = m.BuildVertexFaces();

        var drop = new HashSet<int>();
        for (int v = 0; v < vFaces.Length; v++)
        {
            var fs = vFaces[v];
            // Border vertices use one face and interior seam vertices use two. Vertices shared by
            // more faces are treated as real corners.
            if (fs.Count == 0 || fs.Count > 2) continue;        // only vertices used by one or two faces

            // For each containing face, the neighbours A (prev) and C (next) must be the same pair
            // in all faces (that's what makes X an inert seam merge marker, not a real corner).
            (int, int)? seam = null;
            bool eligible = true;
            foreach (int fi in fs)
            {
                var f = m.Faces[fi];
                int nv = f.V.Length;
                // Removing a vertex from a triangle would leave a degenerate face.
                if (nv <= 3) { eligible = false; break; }
                int idx = Array.IndexOf(f.V, v);
                int prev = (idx - 1 + nv) % nv;
                int next = (idx + 1) % nv;
                int a = f.V[prev], c = f.V[next];
                var pair = a < c ? (a, c) : (c, a);
                if (seam == null) seam = pair;
                else if (seam.Value != pair) { eligible = false; break; }

                // "straight" check
                var A = m.Verts[a]; var C = m.Verts[c];
                var seg = C - A;
                float segLen2 = seg.LengthSquared();
                if (segLen2 < 1e-12f) { eligible = false; break; }        // dead segment; no silhouette info
                // t is the position of X along A-C. It must be strictly between 0 and 1, so X lies
                // inside the segment and not on an endpoint.
                float t  = Vector3.Dot(m.Verts[v] - A, seg) / segLen2;
                float dist = Vector3.DistanceSquared(A + seg * t, m.Verts[v]);
                // The off-line tolerance grows with the squared segment length, so long edges are
                // not held to an absolute tiny distance.
                if (t <= 0f || t >= 1f || dist > 1e-10f * MathF.Max(1f, segLen2)) { eligible = false; break; }

                // UV consistency with interpolation between A and C in the face.
                var UVt = Vector2.Lerp(f.UV[prev], f.UV[next], t);
                var Ct  = Vector4.Lerp(f.Col[prev], f.Col[next], t);
                if (Vector2.DistanceSquared(UVt, f.UV[idx]) > 1e-8f) { eligible = false; break; }
                if (Vector4.DistanceSquared(Ct, f.Col[idx])  > 1e-5f) { eligible = false; break; }
            }
            if (eligible && seam != null) drop.Add(v);
        }

        if (drop.Count == 0) return false;

        // Remove them from the faces.
        foreach (var f in m.Faces)
        {
            // Faces are edited in place. This only touches the clone made in RunOnce, never src.
            if (!f.V.Any(drop.Contains)) continue;
            var keep = Enumerable.Range(0, f.V.Length).Where(i => !drop.Contains(f.V[i])).ToArray();
            f.V    = keep.Select(i => f.V[i]).ToArray();
            f.UV   = keep.Select(i => f.UV[i]).ToArray();
            f.Col  = keep.Select(i => f.Col[i]).ToArray();
            if (f.Col1 != null) f.Col1 = keep.Select(i => f.Col1[i]).ToArray();
            if (f.UV1  != null) f.UV1  = keep.Select(i => f.UV1[i]).ToArray();
        }
        return true;
    }

    /// <summary>Whether two meshes have the same UV seam/slot layout.</summary>
    static bool SameUvLayout(PolyMesh a, PolyMesh b)
    {
        // Positions are quantised to 1e-4 units, so 0.12344 becomes 1234. Matching vertices of
        // both meshes land in the same bucket despite tiny float drift.
        static (long, long, long) K(Vector3 p) => ((long)MathF.Round(p.X * 10000f), (long)MathF.Round(p.Y * 10000f), (long)MathF.Round(p.Z * 10000f));
        var map = new Dictionary<(long, long, long), List<Vector2>>();
        foreach (var f in a.Faces)
            for (int i = 0; i < f.V.Length; i++)
            {
                var k = K(a.Verts[f.V[i]]);
                if (!map.TryGetValue(k, out var l)) map[k] = l = new List<Vector2>();
                l.Add(f.UV[i]);
            }
        // Every corner in b at a known position must reuse a UV that a already had there.
        // Positions that appear only in b are not checked.
        foreach (var f in b.Faces)
            for (int i = 0; i < f.V.Length; i++)
                if (map.TryGetValue(K(b.Verts[f.V[i]]), out var l))
                    if (!l.Any(u => Vector2.DistanceSquared(u, f.UV[i]) < 1e-6f)) return false;
        return true;
    }
}
