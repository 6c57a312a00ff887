/*
 * Builds UV coordinates for a polygon mesh. AutoSeams marks seam edges from open edges, material
 * boundaries and sharp creases. It then adds cuts, for at most three passes, while a chart fails
 * the IsDisc Euler test, and Charts floods faces across non-seam edges to form each chart. Peel
 * flattens each chart with a least-squares conformal system solved by conjugate gradients, undoes
 * mirroring, rotates the chart to a small bounding box and rescales it to its 3D area, writing
 * face UVs in place. Unwrap and AutoUnwrap chain these steps and hand packing to UvTools, while
 * Relax and Stitch work on UV islands that already exist.
 */
using System.Numerics;

namespace WelreTo.Core.Mesh;

/// <summary>
/// Automatic UV unwrapping: seams from open edges, material changes and creases, extra cuts
/// until every chart is a disc, a conformal map per chart, and packing to 0..1.
/// </summary>
public static class UvUnfold
{
    /// <summary>Seams: open edges, material changes and creases past <paramref name="angleDeg"/>, then cuts until each chart is a disc (at most three passes).</summary>
    public static HashSet<EdgeKey> AutoSeams(PolyMesh m, float angleDeg = 66f, ISet<int>? faces = null)
    {
        var seams = new HashSet<EdgeKey>();
        // A null selection means every face. The set also bounds EdgeFaces, so an edge with only
        // one face inside the selection reports one face and becomes a seam below.
        var idx = faces ?? Enumerable.Range(0, m.Faces.Count).ToHashSet();
        var edges = EdgeFaces(m, idx);
        // The dot of the two face normals is compared with this value. For unit normals at the
        // default 66 degrees, cos is about 0.407: a 90 degree corner (dot 0) becomes a seam, while
        // a 45 degree bend (dot about 0.707) does not.
        float cos = MathF.Cos(angleDeg * MathF.PI / 180f);

        // crease first, so the chart pass below only splits what really needs it
        var nrm = new Dictionary<int, Vector3>();
        // Caches each face normal by index, so the crease test and the dominant-axis pass below
        // compute it once per face.
        Vector3 N(int i) => nrm.TryGetValue(i, out var n) ? n : (nrm[i] = m.FaceNormal(i));
        foreach (var (e, fs) in edges)
        {
            // Open edges (one face) and non-manifold edges (three or more faces) always become
            // seams.
            if (fs.Count != 2)
            {
                seams.Add(e);
            }
            else if (m.Faces[fs[0]].MatId != m.Faces[fs[1]].MatId || Vector3.Dot(N(fs[0]), N(fs[1])) < cos)
            {
                seams.Add(e);
            }
        }

        // Each pass recomputes the charts from the seams found so far. The loop stops as soon as a
        // pass cuts nothing, and after three passes a chart may still not be a disc.
        for (int pass = 0; pass < 3; pass++)
        {
            bool cut = false;
            // Charts returns a finished list, so seams added inside this loop only split charts on
            // the next pass.
            foreach (var chart in Charts(m, seams, idx))
            {
                if (IsDisc(m, chart, seams))
                {
                    continue;
                }
                // cut each edge whose two faces map to different dominant axes; only when
                // nothing has been cut in this pass go along the chart's interior instead
                var dom = new Dictionary<int, int>();
                foreach (int f in chart)
                {
                    dom[f] = Dominant(N(f));
                }
                foreach (int f in chart)
                {
                    var face = m.Faces[f];
                    for (int i = 0; i < face.V.Length; i++)
                    {
                        var e = EdgeKey.Make(face.V[i], face.V[(i + 1) % face.V.Length]);
                        // Skips edges that are already cut, edges outside the selection, and edges
                        // not shared by exactly two faces.
                        if (seams.Contains(e) || !edges.TryGetValue(e, out var fs) || fs.Count != 2)
                        {
                            continue;
                        }
                        int other = fs[0] == f ? fs[1] : fs[0];
                        if (dom.TryGetValue(other, out int d) && d != dom[f])
                        {
                            seams.Add(e);
                            cut = true;
                        }
                    }
                }
                // The `cut` flag is shared by all charts in the pass. Once any chart in this pass
                // has received an axis cut, later non-disc charts wait for the next pass before
                // getting a path cut.
                if (!cut && !IsDisc(m, chart, seams))
                {
                    CutOnePath(m, chart, seams, edges);
                    cut = true;
                }
            }
            if (!cut)
            {
                break;
            }
        }
        return seams;
    }

    // major axis and sign of the face normal, as one of six directions
    static int Dominant(Vector3 n)
    {
        var a = Vector3.Abs(n);
        // Directions map as +X 0, −X 1, +Y 2, −Y 3, +Z 4, −Z 5. Ties favour X over Y over Z, and a
        // zero component counts as positive. For example, (0.2, −0.9, 0.3) gives 3.
        return a.X >= a.Y && a.X >= a.Z ? !(n.X >= 0f) ? 1 : 0 : a.Y >= a.Z ? !(n.Y >= 0f) ? 3 : 2 : !(n.Z >= 0f) ? 5 : 4;
    }

    // Cut one path of interior edges: start at the lowest vertex along the chart's longest
    // axis and keep stepping to the unvisited neighbour that lies farthest along it.
    static void CutOnePath(PolyMesh m, List<int> chart, HashSet<EdgeKey> seams, Dictionary<EdgeKey, List<int>> edgeFaces)
    {
        // Candidates are the chart's uncut interior edges, shared by exactly two faces that both
        // lie in this chart. Each one is found once from each of its faces, so the list holds
        // duplicates that Distinct removes.
        var set = chart.ToHashSet();
        var rim = new List<EdgeKey>();
        foreach (int f in chart)
        {
            var face = m.Faces[f];
            for (int i = 0; i < face.V.Length; i++)
            {
                var e = EdgeKey.Make(face.V[i], face.V[(i + 1) % face.V.Length]);
                if (seams.Contains(e) || !edgeFaces.TryGetValue(e, out var fs) || fs.Count != 2 ||
                    !set.Contains(fs[0]) || !set.Contains(fs[1]))
                {
                    continue;
                }
                rim.Add(e);
            }
        }
        // A chart with no uncut interior edge gets no cut.
        if (rim.Count == 0)
        {
            return;
        }

        var adj = new Dictionary<int, List<int>>();
        foreach (var e in rim.Distinct())
        {
            (adj.TryGetValue(e.A, out var a) ? a : adj[e.A] = new()).Add(e.B);
            (adj.TryGetValue(e.B, out var b) ? b : adj[e.B] = new()).Add(e.A);
        }
        var lo = new Vector3(float.MaxValue);
        var hi = new Vector3(float.MinValue);
        foreach (int v in adj.Keys)
        {
            lo = Vector3.Min(lo, m.Verts[v]);
            hi = Vector3.Max(hi, m.Verts[v]);
        }
        var ext = hi - lo;
        // Picks the longest extent of the candidate vertices' bounding box, with ties going to X,
        // then Y.
        int ax = ext.X >= ext.Y && ext.X >= ext.Z ? 0 : ext.Y >= ext.Z ? 1 : 2;
        float Along(int v) => ax == 0 ? m.Verts[v].X : ax == 1 ? m.Verts[v].Y : m.Verts[v].Z;

        // OrderBy is stable, so among vertices tied at the lowest value, the first key enumerated
        // wins.
        int start = adj.Keys.OrderBy(Along).First();
        var used = new HashSet<int> { start };
        // Each step must strictly increase Along, so the walk always ends, and the guard caps the
        // path at 4096 edges. From a vertex at 0 with unused neighbours at 1 and 3, the walk takes
        // the one at 3, the farthest, not the nearest.
        for (int guard = 0; guard < 4096; guard++)
        {
            int next = -1;
            float best = Along(start);
            foreach (int n in adj[start])
            {
                if (!used.Contains(n) && Along(n) > best)
                {
                    best = Along(n);
                    next = n;
                }
            }
            if (next < 0)
            {
                break;
            }
            // Each walked edge goes into the caller's seam set, so the next Charts and IsDisc
            // calls see it.
            seams.Add(EdgeKey.Make(start, next));
            used.Add(next);
            start = next;
        }
    }

    public static Dictionary<EdgeKey, List<int>> EdgeFaces(PolyMesh m, ISet<int> faces)
    {
        // Maps each edge key to the selected faces whose loops contain it, one entry per
        // occurrence. Capacity 2 fits a manifold edge, and more entries mean a non-manifold one.
        var d = new Dictionary<EdgeKey, List<int>>();
        foreach (int fi in faces)
        {
            var f = m.Faces[fi];
            int n = f.V.Length;
            for (int i = 0; i < n; i++)
            {
                // Corner i joins vertex i to vertex i + 1, wrapping from the last corner back to
                // the first.
                var e = EdgeKey.Make(f.V[i], f.V[(i + 1) % n]);
                if (!d.TryGetValue(e, out var l))
                {
                    d[e] = l = new(2);
                }
                l.Add(fi);
            }
        }
        return d;
    }

    /// <summary>Interior edges whose UV positions differ between two neighbouring faces are seams.</summary>
    public static HashSet<EdgeKey> SeamsFromUv(PolyMesh m, ISet<int>? faces = null)
    {
        Vector2 U(int fi, int v)
        {
            var f = m.Faces[fi];
            // Returns the UV of the first corner of this face that sits at mesh vertex v.
            return f.UV[Array.IndexOf(f.V, v)];
        }

        var set = faces ?? Enumerable.Range(0, m.Faces.Count).ToHashSet();
        var r = new HashSet<EdgeKey>();
        foreach (var (e, fs) in EdgeFaces(m, set))
        {
            // Open and non-manifold edges are seams. Otherwise both endpoints must match within a
            // squared distance of 1e-10, about 1e-5 in UV units.
            if (fs.Count != 2 ||
                Vector2.DistanceSquared(U(fs[0], e.A), U(fs[1], e.A)) > 1e-10f ||
                Vector2.DistanceSquared(U(fs[0], e.B), U(fs[1], e.B)) > 1e-10f)
            {
                r.Add(e);
            }
        }
        return r;
    }

    public static List<List<int>> Charts(PolyMesh m, HashSet<EdgeKey> seams, ISet<int> faces)
    {
        // The edge map is built over the same faces, so every edge met below is a key and the
        // flood never leaves the selection.
        var ef = EdgeFaces(m, faces);
        var done = new HashSet<int>();
        var r = new List<List<int>>();
        foreach (int s in faces)
        {
            // Faces are marked when pushed, so each face is pushed once and lands in exactly one
            // chart.
            if (!done.Add(s)) { continue; }
            var comp = new List<int>();
            var q = new Stack<int>();
            q.Push(s);
            while (q.Count > 0)
            {
                int x = q.Pop();
                comp.Add(x);
                var f = m.Faces[x];
                for (int i = 0; i < f.V.Length; i++)
                {
                    var e = EdgeKey.Make(f.V[i], f.V[(i + 1) % f.V.Length]);
                    if (seams.Contains(e))
                    {
                        continue;
                    }
                    foreach (int n in ef[e])
                    {
                        if (done.Add(n))
                        {
                            q.Push(n);
                        }
                    }
                }
            }
            r.Add(comp);
        }
        return r;
    }

    /// <summary>The chart has an open or seam edge and Euler V − E + F == 1 over its cut vertices — a closed shell does not qualify.</summary>
    public static bool IsDisc(PolyMesh m, List<int> chart, HashSet<EdgeKey> seams)
    {
        // Counts how many chart faces use each edge: 1 means the edge is open within the chart, 2
        // means it is interior.
        var edges = new Dictionary<EdgeKey, int>();
        foreach (int s in chart)
        {
            var f = m.Faces[s];
            for (int i = 0; i < f.V.Length; i++)
            {
                var e = EdgeKey.Make(f.V[i], f.V[(i + 1) % f.V.Length]);
                edges[e] = edges.TryGetValue(e, out int c) ? c + 1 : 1;
            }
        }
        // Without any open or seam edge, the chart is a closed surface and cannot flatten as one
        // disc.
        if (edges.Where(kv => kv.Value == 1 || seams.Contains(kv.Key)).Select(kv => kv.Key).ToList().Count == 0)
        {
            return false;
        }
        // V counts points after splitting along seams, and E counts each seam edge shared by two
        // chart faces twice, once per side, to match that split.
        int V = UnfoldVertices(m, chart, seams, out _).Count;
        int F = chart.Count;
        int E = edges.Count + edges.Keys.Count(e => seams.Contains(e) && edges[e] == 2);
        // Two triangles on an uncut shared edge give 4 − 5 + 2 = 1, a disc. An uncut tube of four
        // quads gives 8 − 12 + 4 = 0, so it is not a disc.
        return V - E + F == 1;
    }

    static List<int> UnfoldVertices(PolyMesh m, List<int> chart, HashSet<EdgeKey> seams, out Dictionary<(int, int), int> pointOf)
    {
        // Holds one entry per face corner, and cornerIdx finds an entry by (face, corner index).
        var corners = new List<(int F, int v)>();
        var cornerIdx = new Dictionary<(int, int), int>();
        foreach (int f in chart)
        {
            for (int i = 0; i < m.Faces[f].V.Length; i++)
            {
                cornerIdx[(f, i)] = corners.Count;
                corners.Add((f, i));
            }
        }
        // Union-find over corners, where Find shortens paths by halving as it walks.
        var parent = Enumerable.Range(0, corners.Count).ToArray();
        int Find(int x)
        {
            while (parent[x] != x)
            {
                parent[x] = parent[parent[x]];
                x = parent[x];
            }
            return x;
        }
        void Union(int a, int b)
        {
            a = Find(a); b = Find(b);
            if (a != b)
            {
                parent[a] = b;
            }
        }

        // corners of two faces that share a non-seam edge are the same point
        var byEdge = new Dictionary<EdgeKey, (int F, int i)>();
        // The first face to meet an edge records it in byEdge. Later faces sharing that edge join
        // their two corners with the recorded face's corners at the same mesh vertices.
        foreach (int f in chart)
        {
            var face = m.Faces[f];
            int n = face.V.Length;
            for (int i = 0; i < n; i++)
            {
                var e = EdgeKey.Make(face.V[i], face.V[(i + 1) % n]);
                // Seam edges never join corners, so a vertex on a seam can end up as more than one
                // point.
                if (seams.Contains(e))
                {
                    continue;
                }
                if (byEdge.TryGetValue(e, out var other))
                {
                    var o = m.Faces[other.F];
                    int oa = Array.IndexOf(o.V, face.V[i]), ob = Array.IndexOf(o.V, face.V[(i + 1) % n]);
                    // IndexOf gives −1 if the recorded face lacks that vertex, and then nothing is
                    // joined.
                    if (oa >= 0)
                    {
                        Union(cornerIdx[(f, i)], cornerIdx[(other.F, oa)]);
                    }
                    if (ob >= 0)
                    {
                        Union(cornerIdx[(f, (i + 1) % n)], cornerIdx[(other.F, ob)]);
                    }
                }
                else
                {
                    byEdge[e] = (f, i);
                }
            }
        }

        pointOf = new();
        var rootOf = new Dictionary<int, int>();
        var pts = new List<int>();
        // Numbers the union-find roots in corner order: pts gives each point's mesh vertex, and
        // pointOf gives each corner's point. Two triangles on an uncut edge have 6 corners and 4
        // points; with the edge cut, they have 6 points.
        for (int c = 0; c < corners.Count; c++)
        {
            int r = Find(c);
            if (!rootOf.TryGetValue(r, out int p))
            {
                rootOf[r] = p = pts.Count;
                pts.Add(m.Faces[corners[c].F].V[corners[c].v]);
            }
            pointOf[corners[c]] = p;
        }
        return pts;
    }

    /// <summary>
    /// LSCM-style conformal map per chart (least squares over the 2|V| coordinates with two
    /// points pinned), then scale so the chart area equals its 3D area. Returns false if
    /// the system is degenerate.
    /// </summary>
    public static bool Peel(PolyMesh m, List<int> chart, HashSet<EdgeKey> seams)
    {
        // Point p has its u at unknown p and its v at unknown n + p, so the system has 2n
        // unknowns.
        var meshVert = UnfoldVertices(m, chart, seams, out var pointOf);
        int n = meshVert.Count;
        if (n < 3)
        {
            return false;
        }

        // conformality per triangle: two residual rows (u and v) built from the gradient
        // weights of the triangle laid out in its own plane
        var rows = new List<(int[] Idx, float[] Coef)>();
        double total3d = 0;
        foreach (int f in chart)
        {
            var face = m.Faces[f];
            // Triangulate yields corner indices of this face, so each triangle's points are found
            // through pointOf.
            foreach (var (i, j, k) in Triangulator.Triangulate(m, face))
            {
                var idx = new[]
                {
                    pointOf[(f, i)],     pointOf[(f, j)],     pointOf[(f, k)],
                    n + pointOf[(f, i)], n + pointOf[(f, j)], n + pointOf[(f, k)]
                };
                var p = m.Verts[face.V[i]];
                var q = m.Verts[face.V[j]];
                var r = m.Verts[face.V[k]];
                var ab = q - p;
                var ac = r - p;
                var nrm = Vector3.Cross(ab, ac);
                float area = nrm.Length() * 0.5f;
                if (area < 1e-12f) { continue; }
                total3d += area;
                // basis of the face plane: eu along ab, ev completes a right-handed frame
                var eu = Vector3.Normalize(ab);
                var ev = Vector3.Cross(Vector3.Normalize(nrm), eu);
                // Local layout: p sits at the origin, q on the x axis at |ab|, and r at its
                // coordinates in the (eu, ev) basis.
                var locs = new[] { Vector2.Zero, new Vector2(ab.Length(), 0), new Vector2(Vector3.Dot(ac, eu), Vector3.Dot(ac, ev)) };
                var w = new Vector2[3];
                for (int i2 = 0; i2 < 3; i2++)
                {
                    // w[i2] is the edge opposite corner i2, turned by 90 degrees and divided by
                    // twice the area. That is the gradient of the corner's linear basis function,
                    // so the gradient of u over the triangle is the sum of w[i]·u[i].
                    var e = locs[(i2 + 2) % 3] - locs[(i2 + 1) % 3];
                    w[i2] = new Vector2(-e.Y, e.X) / (2f * area);
                }
                // scale the row pair by sqrt(area): larger triangles weigh more
                float ka = MathF.Sqrt(area);
                // The first row is −du/dy − dv/dx and the second is du/dx − dv/dy. Both vanish
                // when (u, v) is a rotation of the triangle's own coordinates, as the
                // Cauchy-Riemann conditions require. Squaring a residual scaled by sqrt(area)
                // weights it by the area.
                rows.Add((idx, new[] { -w[0].Y * ka, -w[1].Y * ka, -w[2].Y * ka, -w[0].X * ka, -w[1].X * ka, -w[2].X * ka }));
                rows.Add((idx, new[] { w[0].X * ka, w[1].X * ka, w[2].X * ka, -w[0].Y * ka, -w[1].Y * ka, -w[2].Y * ka }));
            }
        }
        // Every triangle in the chart was degenerate.
        if (rows.Count == 0)
        {
            return false;
        }

        // pin the two chart points that are farthest apart along the chart's longest axis
        int pa = 0, pb = 0;
        float dist = -1;
        var lo = new Vector3(float.MaxValue);
        var hi = new Vector3(float.MinValue);
        foreach (int v in meshVert)
        {
            lo = Vector3.Min(lo, m.Verts[v]);
            hi = Vector3.Max(hi, m.Verts[v]);
        }
        var ext = hi - lo;
        int ax = ext.X >= ext.Y && ext.X >= ext.Z ? 0 : ext.Y >= ext.Z ? 1 : 2;
        float Along(int pt)
        {
            var v = m.Verts[meshVert[pt]];
            return ax == 0 ? v.X : ax == 1 ? v.Y : v.Z;
        }
        float minAlong = float.MaxValue, maxAlong = float.MinValue;
        // pa takes the first point with the smallest axis value and pb the first with the largest.
        // Pinning two points removes the free translation, rotation and scale of the conformal
        // system.
        for (int pt = 0; pt < n; pt++)
        {
            float t = Along(pt);
            if (t < minAlong)
            {
                minAlong = t;
                pa = pt;
            }
            if (t > maxAlong)
            {
                maxAlong = t;
                pb = pt;
            }
        }
        dist = Vector3.Distance(m.Verts[meshVert[pa]], m.Verts[meshVert[pb]]);
        if (pa == pb || dist < 1e-9f)
        {
            return false;
        }
        // Pins pa at (0, 0) and pb at (dist, 0), so the flat chart starts with its real 3D span
        // along u.
        var fixedVal = new Dictionary<int, double>
        {
            [pa] = 0,
            [n + pa] = 0,
            [pb] = dist,
            [n + pb] = 0,
        };

        var x = Solve(rows, 2 * n, fixedVal);
        if (x is null)
        {
            return false;
        }
        // signed area in the plane, flip if the map came out mirrored
        var uv = new Vector2[n];
        for (int i = 0; i < n; i++)
        {
            uv[i] = new((float)x[i], (float)x[n + i]);
        }
        // a2 sums twice the signed area of every triangle. A negative total means the map is
        // mirrored, and negating v reverses that without changing the magnitude.
        double a2 = 0;
        foreach (int f in chart)
        {
            var face = m.Faces[f];
            foreach (var (i, j, k) in Triangulator.Triangulate(m, face))
            {
                var p = uv[pointOf[(f, i)]];
                var q = uv[pointOf[(f, j)]];
                var r = uv[pointOf[(f, k)]];
                a2 += (q.X - p.X) * (r.Y - p.Y) - (r.X - p.X) * (q.Y - p.Y);
            }
        }
        if (a2 < 0)
        {
            for (int i = 0; i < n; i++)
            {
                uv[i].Y = -uv[i].Y;
            }
        }
        // rotate the chart onto its minimum-area bounding box, judged over its edge directions
        AlignMinArea(uv, chart.SelectMany(f => Enumerable.Range(0, m.Faces[f].V.Length).Select(c => (pointOf[(f, c)], pointOf[(f, (c + 1) % m.Faces[f].V.Length)]))).ToList());
        // conformal map preserves angles but not area; fit the flat area to the real one
        a2 = Math.Abs(a2) * 0.5;
        // Area under a uniform scale grows with the square, hence the square root: a flat area of
        // 4 against a 3D area of 1 gives a scale of 0.5. A zero flat area leaves the scale at 1.
        float scale = a2 > 1e-12 ? (float)Math.Sqrt(total3d / a2) : 1f;

        foreach (int f in chart)
        {
            var face = m.Faces[f];
            for (int i = 0; i < face.V.Length; i++)
            {
                // UVs are written per face corner, so corners split by a seam can get different
                // UVs.
                face.UV[i] = uv[pointOf[(f, i)]] * scale;
            }
        }
        return true;
    }

    static void AlignMinArea(Vector2[] uv, List<(int A, int B)> edges)
    {
        if (uv.Length < 3 || edges.Count == 0)
        {
            return;
        }
        // try each distinct edge direction (modulo 90 degrees) as the u axis and keep the
        // rotation whose axis-aligned bounding box is smallest
        var seen = new HashSet<int>();
        float bestArea = float.MaxValue;
        float angle = 0;
        // The step grows with the edge count: 960 edges give a step of 10 (96 samples), while
        // under 192 edges every edge is tried.
        int step = Math.Max(1, edges.Count / 96);
        for (int k = 0; k < edges.Count; k += step)
        {
            var d = uv[edges[k].B] - uv[edges[k].A];
            if (d.LengthSquared() < 1e-14f)
            {
                continue;
            }
            float a = MathF.Atan2(d.Y, d.X);
            // Folds the angle into [0, 90°) and rounds it to thousandths of a radian, because
            // directions 90 degrees apart give the same box. Both −π/4 and π/4 give key 785.
            int key = (int)MathF.Round((((a % (MathF.PI / 2) + MathF.PI / 2) % (MathF.PI / 2)) * 1000f));
            if (!seen.Add(key))
            {
                continue;
            }
            // Rotating by −a lays the candidate edge along +u.
            float ca = MathF.Cos(-a), sa = MathF.Sin(-a);
            float minU = float.MaxValue, maxU = float.MinValue, minV = float.MaxValue, maxV = float.MinValue;
            foreach (var p in uv)
            {
                float su = p.X * ca - p.Y * sa;
                float sv = p.X * sa + p.Y * ca;
                minU = MathF.Min(minU, su); maxU = MathF.Max(maxU, su);
                minV = MathF.Min(minV, sv); maxV = MathF.Max(maxV, sv);
            }
            float area = (maxU - minU) * (maxV - minV);
            // Only a box smaller by more than 1e-9 replaces the best, so the first of equal
            // candidates wins. With no usable edge, the angle stays 0 and the final rotation is
            // the identity.
            if (area < bestArea - 1e-9f)
            {
                bestArea = area;
                angle = a;
            }
        }
        float co = MathF.Cos(-angle), si = MathF.Sin(-angle);
        for (int i = 0; i < uv.Length; i++)
        {
            uv[i] = new(uv[i].X * co - uv[i].Y * si, uv[i].X * si + uv[i].Y * co);
        }
    }

    /// <summary>Conjugate gradients on the normal equations.</summary>
    static double[]? Solve(List<(int[] Idx, float[] Coef)> rows, int n, Dictionary<int, double> fixedVal)
    {
        // free maps each unknown to its compact index among the c unpinned ones, or to −1 if it is
        // pinned.
        var free = new int[n];
        int c = 0;
        for (int i = 0; i < n; i++)
        {
            free[i] = fixedVal.ContainsKey(i) ? -1 : c++;
        }

        // A^T A is never built: each row touches at most 6 unknowns (3 points x 2
        // channels), so A^T(Ax) is two linear sweeps over the rows. The pinned points'
        // contribution moves to the right-hand side d.
        int R = rows.Count;
        var d = new double[R];
        var rc = new int[R][];
        var rv = new double[R][];
        for (int r = 0; r < R; r++)
        {
            var (idx, coef) = rows[r];
            var ci = new List<int>(6);
            var cv = new List<double>(6);
            for (int k = 0; k < idx.Length; k++)
            {
                if (fixedVal.TryGetValue(idx[k], out double val))
                {
                    // Taking Ax − d as the residual, a pinned term moves into d with its sign
                    // flipped.
                    d[r] -= coef[k] * val;
                }
                else
                {
                    ci.Add(free[idx[k]]);
                    cv.Add(coef[k]);
                }
            }
            rc[r] = ci.ToArray();
            rv[r] = cv.ToArray();
        }

        // Jacobi-preconditioned CG, applying A^T A as two sparse sweeps
        void Mul(double[] inp, double[] outp)
        {
            // Computes A^T(A·inp): first each row's value s, then s scattered back through the
            // same coefficients.
            Array.Clear(outp);
            for (int r = 0; r < R; r++)
            {
                double s = 0;
                var ci = rc[r];
                var cv = rv[r];
                for (int k = 0; k < ci.Length; k++)
                {
                    s += cv[k] * inp[ci[k]];
                }
                for (int k = 0; k < ci.Length; k++)
                {
                    outp[ci[k]] += cv[k] * s;
                }
            }
        }

        var diag = new double[c];
        var b = new double[c];
        // b = A^T d is the right-hand side of the normal equations, and diag holds the diagonal of
        // A^T A for the Jacobi preconditioner.
        for (int r = 0; r < R; r++)
        {
            for (int k = 0; k < rc[r].Length; k++)
            {
                diag[rc[r][k]] += rv[r][k] * rv[r][k];
                b[rc[r][k]] += rv[r][k] * d[r];
            }
        }

        // x starts at zero, so the initial residual is b itself.
        var x = new double[c];
        var res = (double[])b.Clone();
        var z = new double[c];
        var p = new double[c];
        var ap = new double[c];
        for (int i = 0; i < c; i++)
        {
            // A zero diagonal entry (an unknown that appears in no row) is left unpreconditioned.
            z[i] = diag[i] > 1e-30 ? res[i] / diag[i] : res[i];
        }
        Array.Copy(z, p, c);
        double rz = 0;
        for (int i = 0; i < c; i++)
        {
            rz += res[i] * z[i];
        }

        // The tiny offset keeps the stopping threshold positive even when b is zero.
        double bn = Math.Sqrt(b.Sum(v => v * v)) + 1e-30;
        // The iteration cap is 4c clamped to 200..20000: c = 10 gives 200, and c = 1000 gives
        // 4000.
        int iters = Math.Max(200, Math.Min(20000, c * 4));
        for (int it = 0; it < iters; it++)
        {
            Mul(p, ap);
            double pap = 0;
            for (int i = 0; i < c; i++)
            {
                pap += p[i] * ap[i];
            }
            // A vanishing pᵀAp means no further progress is possible, as when b is zero.
            if (Math.Abs(pap) < 1e-300)
            {
                break;
            }
            double a = rz / pap;
            double rn = 0;
            for (int i = 0; i < c; i++)
            {
                x[i] += a * p[i];
                res[i] -= a * ap[i];
                rn += res[i] * res[i];
            }
            // Stops once the residual falls below 1e-9 of |b|. If the cap is reached first, the
            // current x is returned anyway.
            if (Math.Sqrt(rn) < 1e-9 * bn)
            {
                break;
            }
            for (int i = 0; i < c; i++)
            {
                z[i] = diag[i] > 1e-30 ? res[i] / diag[i] : res[i];
            }
            double rz1 = 0;
            for (int i = 0; i < c; i++)
            {
                rz1 += res[i] * z[i];
            }
            double beta = rz1 / rz;
            rz = rz1;
            for (int i = 0; i < c; i++)
            {
                p[i] = z[i] + beta * p[i];
            }
        }

        var outx = new double[n];
        for (int i = 0; i < n; i++)
        {
            // Rebuilds the full vector of length n, with the pinned values at their own indices.
            outx[i] = fixedVal.TryGetValue(i, out double val) ? val : x[free[i]];
        }
        // A NaN anywhere makes Peel report failure.
        return outx.Any(double.IsNaN) ? null : outx;
    }

    /// <summary>Peel every chart between the given seams, lay the charts side by side and pack them into 0..1.</summary>
    public static int Unwrap(PolyMesh m, HashSet<EdgeKey> seams, ISet<int>? faces = null, float margin = 0.006f)
    {
        var set = faces ?? Enumerable.Range(0, m.Faces.Count).ToHashSet();
        var charts = Charts(m, seams, set);
        int disc = 0;
        float x = 0;
        foreach (var chart in charts)
        {
            // A failed peel leaves the chart's existing UVs in place, but the chart is still moved
            // and packed.
            if (Peel(m, chart, seams))
            {
                disc++;
            }
            var (lo, hi) = UvTools.Bounds(m, chart);
            // Shifts the chart so its UV box starts at (x, 0). x then advances by the width plus
            // 1, so the chart boxes sit side by side without overlapping before Pack runs.
            UvTools.Transform(m, chart, Matrix3x2.CreateTranslation(new Vector2(x, 0) - lo));
            x += hi.X - lo.X + 1f;
        }
        UvTools.Pack(m, set, margin);
        // Returns the number of charts, not the number that peeled successfully.
        return charts.Count;
    }

    /// <summary>
    /// Spring-relax each UV island toward its 3D edge lengths, scaled to the island's
    /// current size, and keep the island's centroid where it was.
    /// </summary>
    public static void Relax(PolyMesh m, IEnumerable<int> faces, int iterations = 60, float strength = 0.5f)
    {
        foreach (var chart in UvTools.Islands(m, faces))
        {
            // corners that share a vertex and a UV position are one point, so a UV seam
            // between two faces never becomes a spring
            var pts = new List<Vector2>();
            var vtx = new List<int>();
            var map = new Dictionary<(int, int, int), int>();
            var at = new Dictionary<(int F, int v), int>();
            foreach (int f in chart)
            {
                var face = m.Faces[f];
                for (int i = 0; i < face.V.Length; i++)
                {
                    // The key is the vertex plus its UV rounded to a 1e-5 grid, so corners at one
                    // vertex with different UV positions stay separate points.
                    var key = (face.V[i], (int)MathF.Round(face.UV[i].X * 1e5f), (int)MathF.Round(face.UV[i].Y * 1e5f));
                    if (!map.TryGetValue(key, out int p))
                    {
                        map[key] = p = pts.Count;
                        pts.Add(face.UV[i]);
                        vtx.Add(face.V[i]);
                    }
                    at[(f, i)] = p;
                }
            }
            // Creates one spring per distinct point pair along face edges, stored with the lower
            // index first.
            var springs = new HashSet<(int, int)>();
            foreach (int f in chart)
            {
                int n = m.Faces[f].V.Length;
                for (int i = 0; i < n; i++)
                {
                    int a = at[(f, i)], b = at[(f, (i + 1) % n)];
                    springs.Add(a < b ? (a, b) : (b, a));
                }
            }
            // Rest lengths come from 3D, and springs whose 3D edges have zero length are dropped.
            var list = springs.Select(e => (e.Item1, e.Item2, Vector3.Distance(m.Verts[vtx[e.Item1]], m.Verts[vtx[e.Item2]])))
                              .Where(e => e.Item3 > 1e-9f).ToList();
            if (list.Count == 0)
            {
                continue;
            }
            // A total UV length of 2 against a total 3D length of 4 gives a spread of 0.5, so an
            // edge 1 long in 3D rests at 0.5.
            double target = list.Sum(e => Vector2.Distance(pts[e.Item1], pts[e.Item2]));
            double len = list.Sum(e => e.Item3);
            // rest lengths are the 3D lengths scaled to the island's current UV size
            float spread = (float)(target / len);
            var center = pts.Aggregate(Vector2.Zero, (a, b) => a + b) / pts.Count;
            var d = new Vector2[pts.Count];
            var c = new int[pts.Count];
            for (int it = 0; it < iterations; it++)
            {
                Array.Clear(d);
                Array.Clear(c);
                foreach (var (a, b, l) in list)
                {
                    var dv = pts[b] - pts[a];
                    float dl = dv.Length();
                    if (dl < 1e-12f)
                    {
                        continue;
                    }
                    // Each end moves half the length error toward the other: a spring 3 long with
                    // a rest length of 2 moves each end 0.5 inward.
                    var move = dv * ((dl - l * spread) / dl) * 0.5f;
                    d[a] += move;
                    d[b] -= move;
                    c[a]++;
                    c[b]++;
                }
                // Moves are averaged over each point's springs and damped by strength, all
                // computed from the same old positions.
                for (int i = 0; i < pts.Count; i++)
                {
                    if (c[i] > 0)
                    {
                        pts[i] += d[i] / c[i] * strength;
                    }
                }
            }
            // Shifts the whole island so its centroid returns to where it was before relaxing.
            var after = pts.Aggregate(Vector2.Zero, (a, b) => a + b) / pts.Count;
            foreach (var ((fi, ci), p) in at)
            {
                m.Faces[fi].UV[ci] = pts[p] - after + center;
            }
        }
    }

    /// <summary>Fit each UV island touched by <paramref name="faces"/> onto already placed islands across shared 3D edges, starting from the largest.</summary>
    public static int Stitch(PolyMesh m, ISet<int> faces)
    {
        // Islands are built over the whole mesh, so untouched neighbours can also serve as placed
        // targets.
        var islands = UvTools.Islands(m, Enumerable.Range(0, m.Faces.Count).ToList());
        var islandOf = new int[m.Faces.Count];
        for (int i = 0; i < islands.Count; i++)
        {
            foreach (int f in islands[i])
            {
                islandOf[f] = i;
            }
        }
        var ids = faces.Select(f => islandOf[f]).Distinct().ToList();
        if (ids.Count < 2)
        {
            return 0;
        }
        // The anchor is the touched island with the most faces, and it is never moved.
        int anchor = ids.OrderByDescending(i => islands[i].Count).First();
        var done = new HashSet<int> { anchor };
        int stitched = 0;
        var ef = EdgeFaces(m, Enumerable.Range(0, m.Faces.Count).ToHashSet());
        bool progress = true;
        // Repeats passes until one places nothing. A touched island that never shares an edge with
        // a placed island is left where it is.
        while (progress)
        {
            progress = false;
            foreach (int id in ids)
            {
                if (done.Contains(id))
                {
                    continue;
                }
                // per shared vertex: its UV in this island and in the placed neighbour
                var pairs = new Dictionary<int, (Vector2 From, Vector2 To)>();
                foreach (var (e, fs) in ef)
                {
                    if (fs.Count != 2)
                    {
                        continue;
                    }
                    int A = fs[0], B = fs[1];
                    // Orients the pair so that A lies in this island and B in a placed one, and
                    // skips every other edge.
                    if (islandOf[A] == id && done.Contains(islandOf[B])) { }
                    else if (islandOf[B] == id && done.Contains(islandOf[A])) { (A, B) = (B, A); }
                    else { continue; }
                    foreach (int v in new[] { e.A, e.B })
                    {
                        var fa = m.Faces[A];
                        var fb = m.Faces[B];
                        // Keyed by vertex, so a vertex on several shared edges keeps the last pair
                        // found.
                        pairs[v] = (fa.UV[Array.IndexOf(fa.V, v)], fb.UV[Array.IndexOf(fb.V, v)]);
                    }
                }
                // At least two shared vertices are needed to determine rotation and scale.
                if (pairs.Count < 2)
                {
                    continue;
                }
                var t = FitSimilarity(pairs.Values.Select(p => p.From).ToList(), pairs.Values.Select(p => p.To).ToList());
                UvTools.Transform(m, islands[id], t);
                // snap coincident points exactly
                foreach (int f in islands[id])
                {
                    var face = m.Faces[f];
                    for (int i = 0; i < face.V.Length; i++)
                    {
                        // Every corner at a shared vertex is set to its recorded target UV, so
                        // those corners coincide with the placed island whatever error the fit
                        // left.
                        if (pairs.TryGetValue(face.V[i], out var p))
                        {
                            face.UV[i] = p.To;
                        }
                    }
                }
                done.Add(id);
                stitched++;
                progress = true;
            }
        }
        return stitched;
    }

    /// <summary>Best rotation+uniform scale+translation mapping <paramref name="from"/> onto <paramref name="to"/>.</summary>
    public static Matrix3x2 FitSimilarity(List<Vector2> from, List<Vector2> to)
    {
        // from and to are paired by index, and their counts are read separately, so the two lists
        // are expected to be equally long.
        var ca = from.Aggregate(Vector2.Zero, (a, b) => a + b) / from.Count;
        var cb = to.Aggregate(Vector2.Zero, (a, b) => a + b) / to.Count;
        double dot = 0, crossSum = 0, norm = 0;
        for (int i = 0; i < from.Count; i++)
        {
            var a = from[i] - ca;
            var b = to[i] - cb;
            dot += a.X * b.X + a.Y * b.Y;
            crossSum += a.X * b.Y - a.Y * b.X;
            norm += a.X * a.X + a.Y * a.Y;
        }
        // All the from points coincide, so only the translation between centroids is defined.
        if (norm < 1e-20)
        {
            return Matrix3x2.CreateTranslation(cb - ca);
        }
        // Closed-form 2D least-squares fit: the angle is atan2(cross, dot) and the scale is
        // sqrt(dot² + cross²)/norm. Mapping (0,0),(1,0) onto (0,0),(0,2) gives dot 0, cross 1 and
        // norm 0.5, hence a 90 degree angle and a scale of 2, and (1,0) lands on (0,2).
        float scale = (float)(Math.Sqrt(dot * dot + crossSum * crossSum) / norm);
        float angle = (float)Math.Atan2(crossSum, dot);
        // Matrix3x2 acts on row vectors, so the factors apply left to right: center, rotate,
        // scale, then move to the target centroid.
        return Matrix3x2.CreateTranslation(-ca)
            * Matrix3x2.CreateRotation(angle)
            * Matrix3x2.CreateScale(scale)
            * Matrix3x2.CreateTranslation(cb);
    }

    /// <summary>Convenience: auto-seam + unwrap a whole mesh.</summary>
    public static (int Charts, HashSet<EdgeKey> Seams) AutoUnwrap(PolyMesh m, float angleDeg = 66f, ISet<int>? faces = null, float margin = 0.006f)
    {
        // The same selection feeds both steps, and the seams are returned along with the chart
        // count.
        var seams = AutoSeams(m, angleDeg, faces);
        int charts = Unwrap(m, seams, faces, margin);
        return (charts, seams);
    }
}
