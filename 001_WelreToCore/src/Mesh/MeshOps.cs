using System.Numerics;

namespace WelreTo.Core.Mesh;

/// <summary>Higher-level operator toolkit on top of <see cref="PolyMesh"/> — edit-mode operators
/// (Weld by Distance, vertex-budget split, selection collapse etc.).</summary>
public static class MeshOps
{
    /// <summary>
    /// Merge vertices that lie within <paramref name="tol"/> of each other. Faces referencing merged
    /// vertices are remapped and cleaned; the merged position is the centroid of the cluster.
    /// <paramref name="only"/> restricts the candidate set (e.g. to the current selection).
    /// Returns the number of vertices removed.
    /// </summary>
    public static int WeldByDistance(PolyMesh m, float tol = 1e-4f, ISet<int>? only = null)
    {
        int n = m.Verts.Count;
        int inputCount = n;
        // Clamp so a zero or negative tolerance still yields a positive cell size and distance
        // test.
        tol = MathF.Max(tol, 1e-7f);
        // Cells are 64 tolerances wide, so a neighbour within tol can only sit in an adjacent cell
        // when the point lies within tol/cell (1/64) of a cell wall.
        float cell = tol * 64f;
        float tolSq = tol * tol;
        // Capacity is capped at about a million entries so huge meshes don't pre-allocate an
        // oversized table.
        var hash = new Dictionary<long, int>(Math.Min(inputCount, 1 << 20), LongKey.I);
        // head[i] links vertex i to the previous representative stored in the same cell, giving a
        // singly linked list per cell that ends in -1.
        var head = new int[inputCount];
        // parent[i] is the representative vertex i merges into; vertices that keep parent[i] == i
        // survive as their own cluster.
        var parent = new int[inputCount];
        // Cell coords are packed into three 21-bit fields; coords outside that range wrap and may collide.
        static long Pack(long cc, long cg, long ch) => ((cc & 0x1FFFFFL) << 42) | ((cg & 0x1FFFFFL) << 21) | (ch & 0x1FFFFFL);
        for (int i = 0; i < inputCount; i++) parent[i] = i;

        var pts = m.Verts;
        for (int i = 0; i < inputCount; i++)
        {
            // Vertices outside the candidate set are never hashed, so they can neither absorb nor
            // be absorbed.
            if (only is not null && !only.Contains(i)) continue;
            var p = pts[i];
            float gx = p.X / cell, gy = p.Y / cell, gz = p.Z / cell;
            long cx = (long)MathF.Floor(gx), cy = (long)MathF.Floor(gy), cz = (long)MathF.Floor(gz);
            // slop is the tolerance in cell units: with cell = 64*tol it is always 1/64.
            float slop = tol / cell;
            // Probe the lower or upper neighbour cell only when the point is within slop of that
            // wall; otherwise the range stays at the home cell alone. At most 2x2x2 cells are
            // visited.
            int i0 = (gx - cx) < slop ? -1 : 0, i1 = (cx + 1 - gx) < slop ? 1 : 0;
            int j0 = (gy - cy) < slop ? -1 : 0, j1 = (cy + 1 - gy) < slop ? 1 : 0;
            int k0 = (gz - cz) < slop ? -1 : 0, k1 = (cz + 1 - gz) < slop ? 1 : 0;
            int found = -1;
            for (long ci = i0; ci <= i1 && found < 0; ci++)
            for (long cj = j0; cj <= j1 && found < 0; cj++)
            for (long ck = k0; ck <= k1 && found < 0; ck++)
            {
                // Only representatives are ever inserted, so every chain entry is a cluster root
                // and a match never points at an already-merged vertex.
                if (!hash.TryGetValue(Pack(cx + ci, cy + cj, cz + ck), out int h)) continue;
                while (h >= 0)
                {
                    // First match wins; clusters are not transitive, so a vertex near two roots
                    // joins whichever is found first in probe order.
                    if (Vector3.DistanceSquared(pts[h], p) <= tolSq) { found = h; break; }
                    h = head[h];
                }
            }
            // Matched vertices are not inserted, so a cluster's reach stays tol around its root
            // rather than chaining along a line of points.
            if (found >= 0) parent[i] = found;
            else { long key = Pack(cx, cy, cz); head[i] = hash.TryGetValue(key, out int e) ? e : -1; hash[key] = i; }
        }

        // sum/cnt are accumulated on the root index; cnt stays 0 for roots that absorbed nothing.
        var sum = new Vector3[inputCount]; var cnt = new int[inputCount];
        bool any = false;
        for (int i = 0; i < inputCount; i++)
        {
            // The root's own position is seeded once on first contact, so a root with two
            // followers ends with cnt = 3 and sum of all three positions.
            if (parent[i] != i) { any = true; int t = parent[i]; if (cnt[t] == 0) { sum[t] = pts[t]; cnt[t] = 1; } sum[t] += pts[i]; cnt[t]++; }
        }
        // Nothing merged: return before touching faces so an unchanged mesh is left exactly as it
        // was.
        if (!any) return 0;
        // Move each root to its cluster centroid, e.g. roots at x=0 and followers at x=0.2 and
        // x=0.4 give x=0.2.
        for (int i = 0; i < inputCount; i++) if (cnt[i] > 1) pts[i] = sum[i] / cnt[i];

        foreach (var f in m.Faces)
            for (int k = 0; k < f.V.Length; k++) f.V[k] = parent[f.V[k]];
        m.CleanFaces();
        m.RemoveUnusedVertices();
        // Result is the drop in vertex count, which also includes any vertices that were already
        // unused before the weld.
        return inputCount - m.Verts.Count;
    }

    /// <summary>
    /// Split a mesh into several meshes, each with at most <paramref name="budget"/> unique vertices.
    /// Faces are bisected by recursive median cuts along the longest axis of the face centroids; a
    /// single face is never split further. Returns the pieces (copies — original untouched).
    /// </summary>
    public static List<PolyMesh> SplitByVertexBudget(PolyMesh m, int budget)
    {
        var res = new List<PolyMesh>();
        var all = Enumerable.Range(0, m.Faces.Count).ToList();

        // Unique vertex count of a face subset; shared corners count once.
        static int VertCount(PolyMesh mm, IEnumerable<int> faces)
        {
            var s = new HashSet<int>();
            foreach (int fi in faces) foreach (int v in mm.Faces[fi].V) s.Add(v);
            return s.Count;
        }

        // Sorts faces in place along the longest axis of their centre bounding box; the returned
        // axis itself is not used by the caller.
        static int Axis(PolyMesh mm, List<int> faces)
        {
            var min = new Vector3(float.MaxValue); var max = new Vector3(float.MinValue);
            var cs = new Dictionary<int, Vector3>(faces.Count);
            foreach (int fi in faces) { var c = mm.FaceCenter(fi); cs[fi] = c; min = Vector3.Min(min, c); max = Vector3.Max(max, c); }
            var d = max - min;
            // Ties go to X, then Y, so a cube-shaped spread splits along X.
            int axis = (d.X >= d.Y && d.X >= d.Z) ? 0 : (d.Y >= d.Z ? 1 : 2);
            float Val(Vector3 v) => axis switch { 0 => v.X, 1 => v.Y, _ => v.Z };
            faces.Sort((a, b) => Val(cs[a]).CompareTo(Val(cs[b])));
            return axis;
        }

        void Rec(List<int> faces)
        {
            // A single face is accepted even if it alone exceeds the budget, which also stops
            // recursion on an empty or one-face list.
            if (VertCount(m, faces) <= budget || faces.Count < 2) { res.Add(Extract(m, faces)); return; }
            // Called for its side effect: the list is now ordered by centre along the chosen axis.
            Axis(m, faces);
            // Median split by face count, e.g. 7 faces give pieces of 3 and 4. Vertices on the cut
            // are duplicated into both pieces.
            int mid = faces.Count / 2;
            Rec(faces.GetRange(0, mid));
            Rec(faces.GetRange(mid, faces.Count - mid));
        }

        Rec(all);
        return res;
    }

    /// <summary>Extract the given faces (and their referenced verts) into a new standalone mesh.</summary>
    public static PolyMesh Extract(PolyMesh m, IEnumerable<int> faces)
    {
        // Maps source vertex index to its index in the new mesh so shared corners stay shared in
        // the copy.
        var remap = new Dictionary<int, int>();
        var res = new PolyMesh();
        foreach (int fi in faces)
        {
            // Cloned so remapping corner indices does not alter the source face.
            var f = m.Faces[fi].Clone();
            for (int i = 0; i < f.V.Length; i++)
            {
                if (!remap.TryGetValue(f.V[i], out int nv))
                {
                    nv = res.Verts.Count;
                    res.Verts.Add(m.Verts[f.V[i]]);
                    remap[f.V[i]] = nv;
                }
                f.V[i] = nv;
            }
            res.Faces.Add(f);
        }
        return res;
    }

    // ====================================================================================
    // Vertex / face / edge operators.
    // Rule: every mutator works on plain PolyMesh, never touches UI state.
    // ====================================================================================

    /// <summary>
    /// Collapse: every edge with both endpoints in <paramref name="verts"/> joins its endpoints into
    /// connected components, and each component collapses to one vertex at its centroid. Degenerate
    /// faces drop out.
    /// </summary>
    public static void Collapse(PolyMesh m, ISet<int> verts)
    {
        // Fewer than two vertices can never form an edge inside the set, so there is nothing to
        // collapse.
        if (verts is null || verts.Count < 2) return;
        var parent = new Dictionary<int, int>();
        foreach (int v in verts) parent[v] = v;
        // Path-halving find; every key is a member of verts, so lookups never miss for edge
        // endpoints tested below.
        int Find(int x) { while (parent[x] != x) { x = parent[x] = parent[parent[x]]; } return x; }
        foreach (var e in m.BuildEdgeMap().Keys)
            if (verts.Contains(e.A) && verts.Contains(e.B)) parent[Find(e.A)] = Find(e.B);

        // Group selected vertices by their final root.
        var comps = verts.GroupBy(Find);
        var map = Enumerable.Range(0, m.Verts.Count).ToArray();
        foreach (var g in comps)
        {
            var c = g.ToList();
            if (c.Count < 2) continue;
            Vector3 sum = Vector3.Zero;
            foreach (int v in c) sum += m.Verts[v];
            // The first member of each component keeps the centroid and becomes the survivor for
            // all others.
            m.Verts[c[0]] = sum / c.Count;
            foreach (int v in c) map[v] = c[0];
        }
        foreach (var f in m.Faces)
            for (int k = 0; k < f.V.Length; k++) f.V[k] = map[f.V[k]];
        // Faces that now repeat a vertex are cleaned before unused vertices are removed, so
        // indices stay valid for CleanFaces.
        m.CleanFaces();
        m.RemoveUnusedVertices();
    }

    /// <summary>
    /// Re-point every use of <paramref name="src"/> to <paramref name="dst"/> so the shared point is
    /// bit-identical, then clean faces and drop unused vertices. Returns the surviving target index
    /// (found by position), or -1.
    /// </summary>
    public static int TargetWeld(PolyMesh m, int src, int dst)
    {
        if (src == dst || src < 0 || dst < 0 || src >= m.Verts.Count || dst >= m.Verts.Count) return -1;
        // Capture the target position before compaction, since RemoveUnusedVertices may shift
        // dst's index.
        var d = m.Verts[dst];
        foreach (var f in m.Faces)
            for (int k = 0; k < f.V.Length; k++) if (f.V[k] == src) f.V[k] = dst;
        m.CleanFaces();
        m.RemoveUnusedVertices();
        // Finds the survivor by exact position match; another vertex at the same point earlier in
        // the list would be returned instead.
        for (int i = 0; i < m.Verts.Count; i++) if (m.Verts[i] == d) return i;
        return -1;
    }

    /// <summary>Drop faces (and optionally their now-unused verts).</summary>
    public static void DeleteFaces(PolyMesh m, ISet<int> faces, bool removeIsolatedVerts = true)
    {
        if (faces is null || faces.Count == 0) return;
        var keep = new List<Face>(m.Faces.Count);
        // Rebuilt by index rather than removed in place, so face indices in the set stay valid
        // throughout.
        for (int i = 0; i < m.Faces.Count; i++) if (!faces.Contains(i)) keep.Add(m.Faces[i]);
        m.Faces = keep;
        if (removeIsolatedVerts) m.RemoveUnusedVertices();
    }

    /// <summary>Removing a selected vertex drops every face that references it.</summary>
    public static void DeleteVertices(PolyMesh m, ISet<int> verts)
    {
        if (verts is null || verts.Count == 0) return;
        var bad = new HashSet<int>();
        for (int fi = 0; fi < m.Faces.Count; fi++)
            if (m.Faces[fi].V.Any(verts.Contains)) bad.Add(fi);
        // Vertex cleanup is done after, in one pass, rather than inside DeleteFaces.
        DeleteFaces(m, bad, removeIsolatedVerts: false);
        m.RemoveUnusedVertices();
    }

    /// <summary>Reverse the vertex order of the given faces — flips the face normal.</summary>
    public static void FlipFaces(PolyMesh m, IEnumerable<int> faces)
    {
        foreach (int fi in faces) m.Faces[fi].Flip();
    }

    /// <summary>Reverse every face.</summary>
    public static void FlipAll(PolyMesh m)
    {
        foreach (var f in m.Faces) f.Flip();
    }

    /// <summary>
    /// Detach: copy the selected faces into a new <see cref="PolyMesh"/> with verts re-indexed, then
    /// delete them (and any vertices left unused) from the original.
    /// </summary>
    public static PolyMesh Detach(PolyMesh m, ISet<int> faces)
    {
        var res = new PolyMesh();
        var remap = new Dictionary<int, int>();
        // Sorted so the detached faces keep their original relative order.
        foreach (int fi in faces.OrderBy(x => x))
        {
            var f = m.Faces[fi].Clone();
            for (int i = 0; i < f.V.Length; i++)
            {
                if (!remap.TryGetValue(f.V[i], out int nv))
                {
                    nv = res.AddVertex(m.Verts[f.V[i]]);
                    remap[f.V[i]] = nv;
                }
                f.V[i] = nv;
            }
            res.Faces.Add(f);
        }
        // Must run after copying, because deleting shifts face indices used by the copy loop.
        DeleteFaces(m, faces, removeIsolatedVerts: true);
        return res;
    }

    /// <summary>Assign a material id to faces.</summary>
    public static void SetMaterial(PolyMesh m, IEnumerable<int> faces, int matId)
    {
        foreach (int fi in faces) m.Faces[fi].MatId = matId;
    }

    /// <summary>Paint every corner of the given faces with one colour.</summary>
    public static void SetFaceColour(PolyMesh m, IEnumerable<int> faces, Vector4 c)
    {
        // Col is per-corner, so every corner of each listed face gets the same colour.
        foreach (int fi in faces) { var f = m.Faces[fi]; for (int i = 0; i < f.Col.Length; i++) f.Col[i] = c; }
    }

    /// <summary>Paint-by-vertex colour: every corner touching a selected vertex.</summary>
    public static void SetVertexColour(PolyMesh m, ISet<int> verts, Vector4 c)
    {
        foreach (var f in m.Faces)
            for (int i = 0; i < f.V.Length; i++)
                if (verts.Contains(f.V[i])) f.Col[i] = c;
    }

    /// <summary>Set or clear smoothing-group bits on faces.</summary>
    public static void SetSmoothing(PolyMesh m, IEnumerable<int> faces, uint bits, bool on)
    {
        foreach (int fi in faces)
        {
            var f = m.Faces[fi];
            // Other bits are preserved; e.g. Smooth 0b101 with bits 0b100 off gives 0b001.
            f.Smooth = on ? (f.Smooth | bits) : (f.Smooth & ~bits);
        }
    }

    /// <summary>Clear all smoothing groups on the given faces (hard-edge everything).</summary>
    public static void ClearSmoothing(PolyMesh m, IEnumerable<int> faces)
    {
        foreach (int fi in faces) m.Faces[fi].Smooth = 0;
    }

    /// <summary>
    /// Automatic smoothing groups: adjacent selected faces whose normals lie within
    /// <paramref name="angleDeg"/> are union-found into clusters; each cluster then gets the lowest bit
    /// not used by a hard-edged neighbouring cluster (capped at bit 31).
    /// </summary>
    public static void AutoSmooth(PolyMesh m, ISet<int>? faces, float angleDeg)
    {
        int total = m.Faces.Count;
        var sel = new bool[total];
        // Null means the whole mesh; out-of-range indices in an explicit set are ignored.
        if (faces is null) Array.Fill(sel, true);
        else foreach (int fi in faces) if (fi >= 0 && fi < total) sel[fi] = true;

        // Faces are soft when the dot of their normals is at least cos(angle), e.g. 42 degrees
        // gives about 0.743.
        float cosT = MathF.Cos(angleDeg * MathF.PI / 180f);

        // Parallelise the embarrassingly-parallel parts: per-face normals and the per-face
        // shared-edge scan.  Union-find stays sequential.
        var normals = new Vector3[total];
        // Normals are written to distinct slots, so the parallel loop needs no locking.
        System.Threading.Tasks.Parallel.For(0, total, i => normals[i] = m.FaceNormal(m.Faces[i]));

        // Vertex → faces flat-packed CSR adjacency for the edge scan below.
        var (vs, vi) = m.BuildVertexFacesPacked();

        // Per-thread bags avoid lock contention.
        var softBag = new System.Collections.Concurrent.ConcurrentBag<List<(int, int)>>();
        // Each thread's lists are added here once, by the final delegate, after its range is done.
        var hardBag = new System.Collections.Concurrent.ConcurrentBag<List<(int, int)>>();
        System.Threading.Tasks.Parallel.For<(List<(int, int)> soft, List<(int, int)> hard)>(
            0, total, () => (new List<(int, int)>(), new List<(int, int)>()),
            (fi, _, acc) =>
            {
                // Unselected faces contribute no edges, so they are neither clustered nor counted
                // as conflicts.
                if (!sel[fi]) return acc;
                var vs_ = m.Faces[fi].V;
                for (int i = 0; i < vs_.Length; i++)
                {
                    // Edge a→b of face fi; neighbours are found through a's face list and then
                    // checked for b.
                    int a = vs_[i], b = vs_[(i + 1) % vs_.Length];
                    // cnt starts at 1 for fi itself, so cnt == 2 means the edge is manifold with
                    // exactly one other face.
                    int other = -1, cnt = 1;
                    for (int k = vs[a]; k < vs[a + 1]; k++)
                    {
                        int f2 = vi[k];
                        if (f2 == fi) continue;
                        var vs2 = m.Faces[f2].V;
                        bool hasB = false;
                        for (int j = 0; j < vs2.Length; j++) if (vs2[j] == b) { hasB = true; break; }
                        if (!hasB) continue;
                        cnt++;
                        other = f2;
                    }
                    // The other < fi test records each shared edge once, from its lower-index
                    // face; non-manifold and border edges are skipped.
                    if (cnt != 2 || other < fi || !sel[other]) continue;
                    // Soft pairs will be unioned; hard pairs only constrain which bit each cluster
                    // may take.
                    if (Vector3.Dot(normals[fi], normals[other]) >= cosT) acc.soft.Add((fi, other));
                    else acc.hard.Add((fi, other));
                }
                return acc;
            },
            acc => { softBag.Add(acc.soft); hardBag.Add(acc.hard); });

        // Concatenate the per-thread buckets for downstream serial union-find.
        var softEdges = softBag.SelectMany(x => x).ToList();
        var hardEdges = hardBag.SelectMany(x => x).ToList();

        // Union-find runs sequentially over the collected pairs; its result does not depend on
        // pair order.
        var parent = new int[total];
        for (int i = 0; i < total; i++) parent[i] = i;
        int Find(int x) { while (parent[x] != x) { x = parent[x] = parent[parent[x]]; } return x; }
        foreach (var (a, b) in softEdges)
        {
            int ra = Find(a), rb = Find(b);
            // Union by pointing one root at the other; Find halves paths so chains stay short.
            if (ra != rb) parent[ra] = rb;
        }

        var comp = new int[total];
        var comps = new Dictionary<int, int>();
        for (int i = 0; i < total; i++)
        {
            if (!sel[i]) continue;
            int r = Find(i);
            // Clusters get dense ids 0..n-1 in face order, so bit assignment below is
            // deterministic.
            if (!comps.TryGetValue(r, out int id)) comps[r] = id = comps.Count;
            comp[i] = id;
        }
        int n = comps.Count;
        var conflict = new List<int>[n];
        foreach (var (a, b) in hardEdges)
        {
            int ca = comp[a], cb = comp[b];
            // A hard pair inside one cluster (linked through other soft paths) cannot force
            // different bits.
            if (ca == cb) continue;
            (conflict[ca] ??= new List<int>(4)).Add(cb);
            (conflict[cb] ??= new List<int>(4)).Add(ca);
        }
        var bit = new uint[n];
        // Greedy colouring in cluster id order; neighbours with higher ids still have bit 0 and so
        // impose nothing yet.
        for (int i = 0; i < n; i++)
        {
            uint used = 0;
            if (conflict[i] is { } cs) foreach (int o in cs) used |= bit[o];
            int b = 0;
            while (b < 31 && (used & (1u << b)) != 0) b++;
            bit[i] = 1u << b;
        }
        for (int i = 0; i < total; i++)
            if (sel[i]) m.Faces[i].Smooth = bit[comp[i]];
    }

    // ====================================================================================
    // UV projections
    // ====================================================================================

    /// <summary>
    /// Box mapping: per face, project on the dominant axis of its normal; u/v come from the remaining
    /// two axes, divided by the tile size. <paramref name="space"/> optionally transforms positions
    /// and normals first.
    /// </summary>
    public static void BoxMap(PolyMesh m, ISet<int>? faces, float tile, Matrix4x4? space = null)
    {
        // Minimum tile avoids division by zero for tile = 0.
        tile = MathF.Max(tile, 1e-4f);
        for (int fi = 0; fi < m.Faces.Count; fi++)
        {
            if (faces is not null && !faces.Contains(fi)) continue;
            var f = m.Faces[fi];
            var n = m.FaceNormal(f);
            // Normals take TransformNormal, which ignores translation, and are renormalised
            // because scale changes their length.
            if (space is { } mtx) n = Vector3.Normalize(Vector3.TransformNormal(n, mtx));
            var abs = Vector3.Abs(n);
            for (int i = 0; i < f.V.Length; i++)
            {
                var p = m.Verts[f.V[i]];
                if (space is { } mtx2) p = Vector3.Transform(p, mtx2);
                Vector2 uv;
                // Dominant-axis test: ties favour Z, then X. The sign flips keep the image
                // unmirrored on opposite faces.
                if (abs.Z >= abs.X && abs.Z >= abs.Y) uv = new Vector2(n.Z >= 0 ? p.X : -p.X, -p.Y);
                else if (abs.X >= abs.Y) uv = new Vector2(n.X >= 0 ? p.Y : -p.Y, -p.Z);
                else uv = new Vector2(n.Y >= 0 ? -p.X : p.X, -p.Z);
                // UV scales by 1/tile, so tile 2 maps a 2-unit span to one UV unit.
                f.UV[i] = uv / tile;
            }
        }
    }

    /// <summary>Planar projection along a given axis, using a basis perpendicular to it scaled by width and height.</summary>
    public static void PlanarMap(PolyMesh m, ISet<int>? faces, Vector3 axis, float width, float height)
    {
        // Axis is normalised here; width and height are used as given, so zero gives infinite UVs.
        axis = Vector3.Normalize(axis);
        Triangulator.Basis(axis, out var right, out var up);
        for (int fi = 0; fi < m.Faces.Count; fi++)
        {
            if (faces is not null && !faces.Contains(fi)) continue;
            var f = m.Faces[fi];
            for (int i = 0; i < f.V.Length; i++)
            {
                var p = m.Verts[f.V[i]];
                // V is negated, matching the sign convention used by BoxMap.
                f.UV[i] = new Vector2(Vector3.Dot(p, right) / width, -Vector3.Dot(p, up) / height);
            }
        }
    }

    // ====================================================================================
    // Tri topology: Convert to Quads, bridge, border caps
    // ====================================================================================

    /// <summary>
    /// Convert to Quads: merge triangle pairs that (1) share an edge, (2) have normals within
    /// <paramref name="maxAngleDeg"/>, (3) carry identical UVs on the shared vertices and the same
    /// material, and (4) produce a convex quad. Rectangular, flat candidates merge first; unmerged
    /// triangles are preserved. Returns the number of merges.
    /// </summary>
    public static int TrisToQuads(PolyMesh m, float maxAngleDeg = 90f)
    {
        // Shared vertices must carry nearly identical UVs (squared distance below 1e-10),
        // otherwise merging would lose a seam.
        bool nearUV(Vector2 p, Vector2 q) => Vector2.DistanceSquared(p, q) < 1e-10f;
        int n = m.Faces.Count;
        float cosMin = MathF.Cos(maxAngleDeg * MathF.PI / 180f);

        // Per-face outward normal; non-triangles are never merge candidates but stay in the face list.
        var fn = new Vector3[n];
        for (int i = 0; i < n; i++)
            fn[i] = m.Faces[i].V.Length == 3 ? m.FaceNormal(m.Faces[i]) : Vector3.Zero;

        // Shared edges between two triangles.
        var counts = new Dictionary<EdgeKey, (int first, int second, int cnt)>();
        for (int fi = 0; fi < n; fi++)
        {
            var f = m.Faces[fi];
            if (f.V.Length != 3) continue;
            for (int k = 0; k < 3; k++)
            {
                var ek = EdgeKey.Make(f.V[k], f.V[(k + 1) % 3]);
                // Tracks the first two triangles on each edge; cnt above 2 marks non-manifold
                // edges, which are rejected.
                counts[ek] = counts.TryGetValue(ek, out var c) ? (c.first, fi, c.cnt + 1) : (fi, -1, 1);
            }
        }

        var candidates = new List<(float score, int faceA, int faceB, EdgeKey ek)>();
        foreach (var (ek, pair) in counts)
        {
            // Only edges shared by exactly two triangles are candidates.
            if (pair.cnt != 2 || pair.second < 0) continue;
            var A = m.Faces[pair.first]; var B = m.Faces[pair.second];
            if (A.MatId != B.MatId) continue;
            float dot = Vector3.Dot(fn[pair.first], fn[pair.second]);
            // The angle limit: 90 degrees gives cosMin 0, rejecting only back-facing pairs.
            if (dot < cosMin) continue;

            int aip = A.IndexOf(ek.A), aiq = A.IndexOf(ek.B);
            int bip = B.IndexOf(ek.A), biq = B.IndexOf(ek.B);
            // Compare UVs at both shared vertices through each face's own corner slots.
            if (!nearUV(A.UV[aip], B.UV[bip]) || !nearUV(A.UV[aiq], B.UV[biq])) continue;

            // c = vertex of A not on the edge; d = vertex of B not on it.
            int c = -1; for (int k = 0; k < 3; k++) if (A.V[k] != ek.A && A.V[k] != ek.B) c = A.V[k];
            int d = -1; for (int k = 0; k < 3; k++) if (B.V[k] != ek.A && B.V[k] != ek.B) d = B.V[k];
            if (c < 0 || d < 0) continue;

            // Rectangularity: sum of |cos| of the prospective quad's corner angles (0 for a rectangle).
            int[] q = { c, ek.A, d, ek.B };
            float rectIdx = 0f;
            for (int k = 0; k < 4; k++)
            {
                var u = m.Verts[q[(k + 3) % 4]] - m.Verts[q[k]];
                var v = m.Verts[q[(k + 1) % 4]] - m.Verts[q[k]];
                float lu = u.Length(), lv = v.Length();
                // Degenerate corners count as 1 (worst case) rather than dividing by a near-zero
                // length.
                rectIdx += lu > 1e-9f && lv > 1e-9f ? MathF.Abs(Vector3.Dot(u, v) / (lu * lv)) : 1f;
            }
            // Score = (1 - dot) + rectIdx/4; e.g. a flat square pair scores 0, a flat pair with
            // all corners at 60 degrees scores 4*0.5/4 = 0.5.
            candidates.Add((1f - dot + rectIdx * 0.25f, pair.first, pair.second, ek));
        }

        // Greedy: lowest score first.
        candidates.Sort((x, y) => x.score.CompareTo(y.score));
        var consumed = new bool[n];
        var merged = new List<(int face, Face quad)>();
        int made = 0;
        foreach (var cand in candidates)
        {
            // Greedy: each triangle merges at most once, so a lower-scored pair earlier in the
            // list wins.
            if (consumed[cand.faceA] || consumed[cand.faceB]) continue;
            var A = m.Faces[cand.faceA]; var B = m.Faces[cand.faceB];
            int e0 = -1;
            for (int k = 0; k < 3; k++)
                if (EdgeKey.Make(A.V[k], A.V[(k + 1) % 3]) == cand.ek) { e0 = k; break; }
            // A's edge index for the shared edge; e0 is its start corner.
            if (e0 < 0) continue;
            int e1 = (e0 + 1) % 3, e2 = (e0 + 2) % 3;
            int d = -1;
            for (int k = 0; k < 3; k++) if (B.V[k] != cand.ek.A && B.V[k] != cand.ek.B) d = k;
            // B's winding must run the shared edge opposite to A's.
            if (d < 0 || B.V[(d + 1) % 3] != A.V[e1]) continue;

            // Corner sources: -1 marks B's free vertex, the rest are A's slots.
            int[] slots = { e0, -1, e1, e2 };
            // Quad runs A.V[e0], B's free vertex, A.V[e1], A.V[e2], preserving A's winding with
            // B's vertex inserted on the shared edge.
            int[] quadVerts = { A.V[e0], B.V[d], A.V[e1], A.V[e2] };
            var nsum = fn[cand.faceA] + fn[cand.faceB];
            bool convex = true;
            for (int k = 0; k < 4 && convex; k++)
            {
                var p0 = m.Verts[quadVerts[k]]; var p1 = m.Verts[quadVerts[(k + 1) % 4]]; var p2 = m.Verts[quadVerts[(k + 2) % 4]];
                // Each turn must agree in sign with the summed normal; a non-positive value marks
                // a reflex or collinear corner.
                if (Vector3.Dot(Vector3.Cross(p1 - p0, p2 - p1), nsum) <= 1e-12f) convex = false;
            }
            if (!convex) continue;

            var fdr = new Face(quadVerts, A.MatId, A.Smooth | B.Smooth);
            for (int k = 0; k < 4; k++)
            {
                bool fromB = slots[k] < 0;
                int si = fromB ? d : slots[k];
                var srcFace = fromB ? B : A;
                fdr.UV[k] = srcFace.UV[si];
                fdr.Col[k] = srcFace.Col[si];
                // Col1 is filled whenever either face has it; Col1At supplies the corner value for
                // a face that may lack the array.
                if (A.Col1 is not null || B.Col1 is not null) { fdr.Col1 ??= new Vector4[4]; fdr.Col1[k] = srcFace.Col1At(si); }
                // UV1 is kept only when both faces have it, since there is no fallback for a
                // missing set.
                if (A.UV1 is not null && B.UV1 is not null) { fdr.UV1 ??= new Vector2[4]; fdr.UV1[k] = srcFace.UV1![si]; }
            }
            consumed[cand.faceA] = true; consumed[cand.faceB] = true;
            // The quad replaces faceA's slot; faceB is marked consumed and dropped below.
            merged.Add((cand.faceA, fdr));
            made++;
        }
        if (made == 0) return 0;

        var replacement = new Dictionary<int, Face>();
        foreach (var (face, quad) in merged) replacement[face] = quad;
        // Rebuilt in original order so untouched faces keep their relative positions.
        var final2 = new List<Face>(n - made);
        for (int i = 0; i < n; i++)
        {
            if (replacement.TryGetValue(i, out var fq)) final2.Add(fq);
            else if (!consumed[i]) final2.Add(m.Faces[i]);
        }
        m.Faces = final2;
        return made;
    }

    /// <summary>One-click clean-up: weld, convert triangle pairs to quads, then auto-smooth.</summary>
    public static (int welded, int quads) SolrotixOneClick(PolyMesh m, float angleDeg = 42f)
    {
        // Order matters: welding first lets triangles that share positions but not indices be
        // found as neighbours by TrisToQuads.
        int welded = WeldByDistance(m, 1e-4f, null);
        int quads = TrisToQuads(m, 90f);
        AutoSmooth(m, null, angleDeg);
        return (welded, quads);
    }

    // ====================================================================================
    // Extended edit-mode operators: duplicate, edge-verts, connect, loop/ring/face-loop
    // ====================================================================================

    /// <summary>Append copies of the given faces (own verts), returning their indices.</summary>
    public static List<int> CloneFaces(PolyMesh m, ISet<int> faces)
    {
        var remap = new Dictionary<int, int>();
        var added = new List<int>();
        // Out-of-range indices are ignored; materialised with ToList because the loop appends to
        // m.Faces.
        foreach (int fi in faces.Where(f => f >= 0 && f < m.Faces.Count).OrderBy(x => x).ToList())
        {
            var f = m.Faces[fi].Clone();
            for (int i = 0; i < f.V.Length; i++)
            {
                // Shared corners among the cloned faces stay shared in the copy, but never with
                // the originals.
                if (!remap.TryGetValue(f.V[i], out int nv)) { nv = m.Verts.Count; m.Verts.Add(m.Verts[f.V[i]]); remap[f.V[i]] = nv; }
                f.V[i] = nv;
            }
            // Index recorded before the Add, so it is the new face's slot.
            added.Add(m.Faces.Count);
            m.Faces.Add(f);
        }
        return added;
    }

    /// <summary>
    /// Duplicate only the selected edges: each edge gets private verts and a quad strip added on top of
    /// the original mesh (which stays untouched). Returns the new strip's edges.
    /// </summary>
    public static HashSet<EdgeKey> CloneEdgesAsStrip(PolyMesh m, ISet<EdgeKey> edges)
    {
        var copy = new Dictionary<int, int>();
        // Each original vertex is duplicated at most once across all strips, so adjacent selected
        // edges share their copies.
        int Dup(int v) { if (!copy.TryGetValue(v, out int t)) { t = m.Verts.Count; m.Verts.Add(m.Verts[v]); copy[v] = t; } return t; }

        // One quad per selected edge: old edge (p,q) and its duplicate (p',q').
        var found = new Dictionary<EdgeKey, (int fi, int ip, int iq, bool sameDir)>();
        for (int fi = 0; fi < m.Faces.Count; fi++)
        {
            var f = m.Faces[fi];
            for (int k = 0; k < f.V.Length; k++)
            {
                var p = f.V[k]; var q = f.V[(k + 1) % f.V.Length];
                var ek = EdgeKey.Make(p, q);
                // Only the first face that carries a selected edge is used as its owner.
                if (!edges.Contains(ek) || found.ContainsKey(ek)) continue;
                found[ek] = (fi, k, (k + 1) % f.V.Length, p == ek.A);
            }
        }
        var created = new HashSet<EdgeKey>();
        foreach (var ek in edges)
        {
            if (!found.TryGetValue(ek, out var fk)) continue;
            var f = m.Faces[fk.fi];
            int p = f.V[fk.ip], q = f.V[fk.iq];
            int pc = Dup(p), qc = Dup(q);
            // Wound against the owner face so the strip faces the other way along the edge.
            var strip = new Face(new[] { q, p, pc, qc }, f.MatId, f.Smooth);
            // Copies reuse the owner's UVs and colours at the matching endpoints.
            strip.UV[0] = f.UV[fk.iq]; strip.UV[1] = f.UV[fk.ip]; strip.UV[2] = f.UV[fk.ip]; strip.UV[3] = f.UV[fk.iq];
            strip.Col[0] = f.Col[fk.iq]; strip.Col[1] = f.Col[fk.ip]; strip.Col[2] = f.Col[fk.ip]; strip.Col[3] = f.Col[fk.iq];
            m.Faces.Add(strip);
            // Reports the duplicated edge, not the original one.
            created.Add(EdgeKey.Make(pc, qc));
        }
        return created;
    }

    /// <summary>Faces whose vertices all lie in <paramref name="verts"/>.</summary>
    public static HashSet<int> FacesInside(PolyMesh m, ISet<int> verts)
    {
        var res = new HashSet<int>();
        for (int fi = 0; fi < m.Faces.Count; fi++)
            if (m.Faces[fi].V.All(verts.Contains)) res.Add(fi);
        return res;
    }

    /// <summary>
    /// Split an edge set into vertex chains: open chains are walked from their endpoints first, then
    /// the remaining edges form chains flagged closed when they return to their start.
    /// </summary>
    public static List<(List<int> chain, bool closed)> EdgeChains(IEnumerable<EdgeKey> edges)
    {
        var adj = new Dictionary<int, List<int>>();
        foreach (var e in edges)
        {
            if (!adj.TryGetValue(e.A, out var la)) adj[e.A] = la = new List<int>();
            la.Add(e.B);
            if (!adj.TryGetValue(e.B, out var lb)) adj[e.B] = lb = new List<int>();
            lb.Add(e.A);
        }
        var used = new HashSet<EdgeKey>();

        // Follows unused edges from start, taking the first free neighbour each time, until stuck
        // or back at start.
        List<int> Walk(int start)
        {
            var chain = new List<int> { start };
            int cur = start, next;
            do
            {
                next = -1;
                foreach (int x in adj[cur])
                    if (!used.Contains(EdgeKey.Make(cur, x))) { next = x; break; }
                if (next < 0) break;
                used.Add(EdgeKey.Make(cur, next));
                chain.Add(next);
                cur = next;
            } while (next != start);
            return chain;
        }
        bool HasFree(int v) => adj[v].Any(x => !used.Contains(EdgeKey.Make(v, x)));

        var result = new List<(List<int> chain, bool closed)>();
        // Open chains are taken from degree-1 endpoints first so they are not cut in the middle by
        // the pass below.
        foreach (int v in adj.Keys.Where(k => adj[k].Count == 1).ToList())
            if (HasFree(v)) result.Add((Walk(v), false));
        foreach (int v in adj.Keys.ToList())
        {
            if (!HasFree(v)) continue;
            var chain = Walk(v);
            // Closed means at least a triangle returned to its start; the duplicated end is then
            // removed.
            bool closed = chain.Count > 2 && chain[chain.Count - 1] == chain[0];
            if (closed) chain.RemoveAt(chain.Count - 1);
            result.Add((chain, closed));
        }
        return result;
    }

    /// <summary>
    /// Bridge two vertex chains (both open or both closed, sharing no vertex). Open chains are paired
    /// end to end in the cheaper direction; closed chains take the orientation and rotation with the
    /// least total distance. Equal lengths give quads, otherwise triangles advance the chain that lags.
    /// The strip is flipped to agree with a neighbouring face. Returns the number of faces added.
    /// </summary>
    public static int BridgeChains(PolyMesh m, List<int> a, bool aClosed, List<int> b, bool bClosed, int mat = -1)
    {
        // Both must be open or both closed, with at least two vertices each and no shared vertex.
        if (a.Count < 2 || b.Count < 2 || aClosed != bClosed || a.Intersect(b).Any()) return 0;
        Vector3 P(int v) => m.Verts[v];

        var other = b.ToList();
        if (!aClosed)
        {
            float straight = Vector3.Distance(P(a[0]), P(other[0])) + Vector3.Distance(P(a[a.Count - 1]), P(other[other.Count - 1]));
            // Reverse b when crossing its ends costs less than pairing them straight.
            if (Vector3.Distance(P(a[0]), P(other[other.Count - 1])) + Vector3.Distance(P(a[a.Count - 1]), P(other[0])) < straight)
                other.Reverse();
        }
        else
        {
            var options = new[] { other, Enumerable.Reverse(other).ToList() };
            float best = float.MaxValue;
            var bestOrder = other;
            foreach (var cand in options)
                for (int s = 0; s < cand.Count; s++)
                {
                    float cost = 0f;
                    for (int i = 0; i < a.Count; i++)
                        cost += Vector3.Distance(P(a[i]), P(cand[(s + i * cand.Count / a.Count) % cand.Count]));
                    // The winner is stored already rotated so index 0 lines up with a[0].
                    if (cost < best) { best = cost; bestOrder = cand.Skip(s).Concat(cand.Take(s)).ToList(); }
                }
            other = bestOrder;
        }

        // With no material given, the first face's material (or 0 on an empty mesh) is used.
        if (mat < 0) mat = m.Faces.Count > 0 ? m.Faces[0].MatId : 0;
        var added = new List<Face>();
        int na = a.Count, nb = other.Count;
        int ia = 0, ib = 0;
        // Open chains have one fewer span than vertices; closed chains wrap, so indices are taken
        // modulo the count.
        int ea = aClosed ? na : na - 1, eb = aClosed ? nb : nb - 1;
        while (ia < ea || ib < eb)
        {
            int va = a[ia % na], vb = other[ib % nb];
            bool canA = ia < ea, canB = ib < eb;
            // Equal counts step both chains together, making one quad per span.
            if (canA && canB && na == nb)
            {
                added.Add(m.AddFace(new[] { va, a[(ia + 1) % na], other[(ib + 1) % nb], vb }, mat, 0u));
                ia++; ib++;
            }
            else if (canA && (!canB || (float)(ia + 1) / ea <= (float)(ib + 1) / eb))
            {
                added.Add(m.AddFace(new[] { va, a[(ia + 1) % na], vb }, mat, 0u));
                ia++;
            }
            else
            {
                added.Add(m.AddFace(new[] { va, other[(ib + 1) % nb], vb }, mat, 0u));
                ib++;
            }
        }
        if (added.Count == 0) return 0;

        // Keep shared normal sense with the first neighbour found.
        var em = m.BuildEdgeMap();
        foreach (var f in added)
        {
            bool decided = false;
            for (int i = 0; i < f.V.Length && !decided; i++)
            {
                int u = f.V[i], w = f.V[(i + 1) % f.V.Length];
                if (!em.TryGetValue(EdgeKey.Make(u, w), out var owners)) continue;
                // Neighbour is the first owner of the edge that is not one of the new faces.
                var neighbour = owners.Select(fi => m.Faces[fi]).FirstOrDefault(o => !added.Contains(o));
                if (neighbour is null) continue;
                int j = Array.IndexOf(neighbour.V, u);
                // A neighbour running u→w the same way as the new face means windings disagree, so
                // the whole strip flips.
                if (j >= 0 && neighbour.V[(j + 1) % neighbour.V.Length] == w)
                    foreach (var g in added) g.Flip();
                decided = true;
            }
            // Only the first neighbour found decides; later faces are not checked once orientation
            // is fixed.
            if (decided) break;
        }
        return added.Count;
    }

    /// <summary>
    /// Bridge two edge-connected groups of selected faces: each group's single outer border loop is
    /// traced, the groups are deleted and the loops are joined with <see cref="BridgeChains"/>.
    /// Returns the number of faces added (0 when the selection is not exactly two simple groups).
    /// </summary>
    public static int BridgeFaceGroups(PolyMesh m, ISet<int> faces)
    {
        var em = m.BuildEdgeMap();
        var left = new HashSet<int>(faces.Where(f => f >= 0 && f < m.Faces.Count));
        var groups = new List<HashSet<int>>();
        while (left.Count > 0)
        {
            var group = new HashSet<int>();
            var stack = new Stack<int>();
            stack.Push(left.First());
            // Flood fill over shared edges inside the selection; each stack pop is skipped if
            // already taken.
            while (stack.Count > 0)
            {
                int fi = stack.Pop();
                if (!left.Remove(fi)) continue;
                group.Add(fi);
                var fv = m.Faces[fi].V;
                for (int k = 0; k < fv.Length; k++)
                    foreach (int o in em[EdgeKey.Make(fv[k], fv[(k + 1) % fv.Length])])
                        if (left.Contains(o)) stack.Push(o);
            }
            groups.Add(group);
        }
        // Exactly two edge-connected groups are required.
        if (groups.Count != 2) return 0;

        var loopA = GroupBorder(groups[0]);
        var loopB = GroupBorder(groups[1]);
        // Each group needs one simple border loop, and the loops must not share vertices.
        if (loopA is null || loopB is null || loopA.Intersect(loopB).Any()) return 0;
        int mat = m.Faces[groups[0].First()].MatId;
        // Vertices are kept because the loops still reference them for the bridge.
        DeleteFaces(m, new HashSet<int>(groups[0].Concat(groups[1])), removeIsolatedVerts: false);
        return BridgeChains(m, loopA, true, loopB, true, mat);

        List<int>? GroupBorder(HashSet<int> g)
        {
            var next = new Dictionary<int, int>();
            foreach (int gi in g)
            {
                var gv = m.Faces[gi].V;
                for (int j = 0; j < gv.Length; j++)
                {
                    int p = gv[j], q = gv[(j + 1) % gv.Length];
                    // Border edges are those used by exactly one face of this group.
                    if (em[EdgeKey.Make(p, q)].Count(x => g.Contains(x)) != 1) continue;
                    // A vertex starting two border edges means the border is not a simple loop.
                    if (next.ContainsKey(p)) return null;
                    next[p] = q;
                }
            }
            if (next.Count < 3) return null;
            var loop = new List<int>();
            int start = next.Keys.First(), cur = start;
            do
            {
                loop.Add(cur);
                // Guard: a missing successor or a walk longer than the edge count aborts.
                if (!next.TryGetValue(cur, out cur) || loop.Count > next.Count) return null;
            } while (cur != start);
            // Requiring the loop to cover every border edge rejects groups with holes (more than
            // one loop).
            return loop.Count == next.Count ? loop : null;
        }
    }

    /// <summary>
    /// Connect: split the selected edges at their midpoints and, in every face holding two or more of
    /// them, join consecutive pairs of split points. Faces with fewer selected edges get the split
    /// points inserted so the mesh stays conforming. Returns the created connecting edges.
    /// </summary>
    public static HashSet<EdgeKey> ConnectEdges(PolyMesh m, ISet<EdgeKey> edges) => ConnectEdges(m, edges, 1);

    /// <summary>
    /// Connect with <paramref name="segments"/> evenly spaced split points per selected edge; each face
    /// joins its selected edges pairwise in boundary order, point by point. Returns the created
    /// connecting edges.
    /// </summary>
    public static HashSet<EdgeKey> ConnectEdges(PolyMesh m, ISet<EdgeKey>? edges, int segments)
    {
        var result = new HashSet<EdgeKey>();
        if (edges is null || edges.Count == 0) return result;
        // Segment count is clamped to 1–64.
        int seg = Math.Clamp(segments, 1, 64);

        var splits = new Dictionary<EdgeKey, int[]>();
        foreach (var ek in edges)
        {
            var chain = new int[seg];
            for (int i = 0; i < seg; i++)
                chain[i] = m.AddVertex(Vector3.Lerp(m.Verts[ek.A], m.Verts[ek.B], (i + 1f) / (seg + 1f)));
            splits[ek] = chain;
        }

        var newFaces = new List<Face>(m.Faces.Count + edges.Count * seg);
        // Every face is rebuilt, so neighbours of split edges pick up the inserted points too.
        foreach (var original in m.Faces)
        {
            int n = original.V.Length;
            var outV = new List<int>();
            var outUV = new List<Vector2>();
            var outCol = new List<Vector4>();
            var outCol1 = original.Col1?.Length == n ? new List<Vector4>() : null;
            var outUV1 = original.UV1?.Length == n ? new List<Vector2>() : null;
            var splitRuns = new List<List<int>>();
            for (int i = 0; i < n; i++)
            {
                int j = (i + 1) % n;
                outV.Add(original.V[i]); outUV.Add(original.UV[i]); outCol.Add(original.Col[i]);
                outCol1?.Add(original.Col1![i]); outUV1?.Add(original.UV1![i]);
                var ek = EdgeKey.Make(original.V[i], original.V[j]);
                if (!splits.TryGetValue(ek, out var chain)) continue;
                var run = new List<int>();
                for (int k = 0; k < seg; k++)
                {
                    float t = (k + 1f) / (seg + 1f);
                    // Index reversed when the face runs B→A, so points come out in the face's own
                    // order.
                    int sp = ek.A == original.V[i] ? k : seg - 1 - k;
                    run.Add(chain[sp]);
                    outV.Add(chain[sp]);
                    // UVs and colours interpolate along this face's edge, so seams keep their own
                    // values per face.
                    outUV.Add(Vector2.Lerp(original.UV[i], original.UV[j], t));
                    outCol.Add(Vector4.Lerp(original.Col[i], original.Col[j], t));
                    outCol1?.Add(Vector4.Lerp(original.Col1![i], original.Col1[j], t));
                    outUV1?.Add(Vector2.Lerp(original.UV1![i], original.UV1[j], t));
                }
                splitRuns.Add(run);
            }
            // Faces with fewer than two split edges only gain the inserted points.
            if (splitRuns.Count < 2)
            {
                original.V = outV.ToArray(); original.UV = outUV.ToArray(); original.Col = outCol.ToArray();
                if (outCol1 is not null) original.Col1 = outCol1.ToArray();
                if (outUV1 is not null) original.UV1 = outUV1.ToArray();
                newFaces.Add(original); continue;
            }

            // Pair consecutive split runs (0-1, 2-3, …) and cut the shell holding both points of each
            // matching pair in two; UVs/colours stay those of the boundary corners.
            var shells = new List<(List<int> v, List<Vector2> uv, List<Vector4> col)>
                { (outV, outUV, outCol) };
            for (int s = 0; s + 1 < splitRuns.Count; s += 2)
            {
                var ra = splitRuns[s];
                for (int r = 0; r < seg; r++)
                {
                    // Points are matched from opposite ends because the two runs go in opposite
                    // directions round the face.
                    int pa = ra[r], pb = splitRuns[s + 1][seg - 1 - r];
                    for (int si = 0; si < shells.Count; si++)
                    {
                        var (sv, suv, scol) = shells[si];
                        int ia = sv.IndexOf(pa), ib = sv.IndexOf(pb);
                        if (ia < 0 || ib < 0) continue;
                        if (ia > ib) (ia, ib) = (ib, ia);
                        // Adjacent (or wrap-adjacent) corners cannot be split; the cut is skipped
                        // for this point.
                        if (ib - ia < 2 && !(ia == 0 && ib == sv.Count - 1)) break;
                        var na = new List<int>(); var na2 = new List<Vector2>(); var nc = new List<Vector4>();
                        var nb = new List<int>(); var nb2 = new List<Vector2>(); var nc2 = new List<Vector4>();
                        // First shell is the arc ia..ib inclusive; the second is the rest of the
                        // ring, also closing at ia.
                        for (int k = ia; k <= ib; k++) { na.Add(sv[k]); na2.Add(suv[k]); nc.Add(scol[k]); }
                        for (int k = ib; k != ia; k = (k + 1) % sv.Count) { nb.Add(sv[k]); nb2.Add(suv[k]); nc2.Add(scol[k]); }
                        nb.Add(sv[ia]); nb2.Add(suv[ia]); nc2.Add(scol[ia]);
                        shells[si] = (na, na2, nc);
                        shells.Add((nb, nb2, nc2));
                        result.Add(EdgeKey.Make(pa, pb)); // the new edge joining the two split verts
                        break;
                    }
                }
            }
            foreach (var (sv, suv, scol) in shells)
            {
                // Shells below three corners are dropped.
                if (sv.Count < 3) continue;
                var f = new Face(sv.ToArray(), original.MatId, original.Smooth) { UV = suv.ToArray(), Col = scol.ToArray() };
                newFaces.Add(f);
            }
        }
        m.Faces = newFaces;
        return result;
    }

    /// <summary>
    /// Remove edges: merge the two faces that share each selected edge into a single face around the
    /// removed edge. With <paramref name="removeVertices"/>, the edge endpoints left on straight lines
    /// are dissolved too (<see cref="DissolveStraightVertices"/>).
    /// </summary>
    public static void RemoveEdges(PolyMesh m, ISet<EdgeKey> edges, bool removeVertices = false)
    {
        if (edges is null) return;
        var touched = new HashSet<int>();
        foreach (var ek in edges)
        {
            int fa = -1, fai = -1, fb = -1, fbi = -1;
            // Stops scanning once one face with A→B and one with B→A have been found.
            for (int fi = 0; fi < m.Faces.Count && (fa < 0 || fb < 0); fi++)
            {
                var f = m.Faces[fi]; int n = f.V.Length;
                for (int i = 0; i < n; i++)
                {
                    int u = f.V[i], v = f.V[(i + 1) % n];
                    if (u == ek.A && v == ek.B && fa < 0) { fa = fi; fai = i; }
                    else if (u == ek.B && v == ek.A && fb < 0) { fb = fi; fbi = i; }
                }
            }
            // The edge must be used in both directions by two different faces.
            if (fa < 0 || fb < 0 || fa == fb) continue; // open border edge: nothing to merge
            var A = m.Faces[fa]; var B = m.Faces[fb];
            // Merged ring: all of A starting just after the shared edge, then B's vertices that are
            // not on the shared edge, in B's own order.
            var vis = new List<int>(); var uvs = new List<Vector2>(); var cols = new List<Vector4>();
            int na = A.V.Length, nb = B.V.Length;
            for (int k = 0; k < na; k++)
            {
                // A's ring from the vertex after A's edge start, ending at the edge start itself.
                int idx = (fai + 1 + k) % na;
                vis.Add(A.V[idx]); uvs.Add(A.UV[idx]); cols.Add(A.Col[idx]);
            }
            // Skips B's first two corners, which are the shared edge's endpoints.
            for (int k = 2; k < nb; k++)
            {
                int idx = (fbi + k) % nb;
                vis.Add(B.V[idx]); uvs.Add(B.UV[idx]); cols.Add(B.Col[idx]);
            }
            // Merged rings that repeat a vertex are skipped.
            if (vis.Distinct().Count() != vis.Count) continue; // degenerate (e.g. B is the mirror tri)
            var merged = new Face(vis.ToArray(), A.MatId, A.Smooth | B.Smooth) { UV = uvs.ToArray(), Col = cols.ToArray() };
            int hi = Math.Max(fa, fb), lo = Math.Min(fa, fb);
            // Higher index removed first so the lower index stays valid.
            m.Faces.RemoveAt(hi);
            m.Faces.RemoveAt(lo);
            m.Faces.Add(merged);
            touched.Add(ek.A); touched.Add(ek.B);
        }
        if (removeVertices && touched.Count > 0)
            DissolveStraightVertices(m, touched);
    }

    /// <summary>
    /// Dissolve candidates used by at most two faces, none of them a triangle, where the vertex lies on
    /// a straight line between its neighbours in every face; surviving faces drop the vertex.
    /// </summary>
    public static void DissolveStraightVertices(PolyMesh m, ISet<int> candidates)
    {
        var vf = m.BuildVertexFaces();
        var drop = new HashSet<int>();
        foreach (int v in candidates)
        {
            // Candidates beyond the face-map or used by zero or more than two faces are skipped.
            if (v >= vf.Length || vf[v].Count == 0 || vf[v].Count > 2) continue;
            bool ok = true;
            foreach (int fi in vf[v])
            {
                var f = m.Faces[fi];
                int i = f.IndexOf(v), n = f.V.Length;
                if (n <= 3) { ok = false; break; } // would collapse a triangle to nothing
                var pp = m.Verts[f.V[(i - 1 + n) % n]];
                var nn = m.Verts[f.V[(i + 1) % n]];
                var s = Vector3.Normalize(m.Verts[v] - pp);
                var t = Vector3.Normalize(nn - m.Verts[v]);
                // Straight means the two edge directions are almost parallel (cosine at least
                // 0.9999).
                if (Vector3.Dot(s, t) < 0.9999f) { ok = false; break; } // not straight
            }
            if (ok) drop.Add(v);
        }
        if (drop.Count == 0) return;
        foreach (var f in m.Faces)
        {
            if (!f.V.Any(drop.Contains)) continue;
            var keep = Enumerable.Range(0, f.V.Length).Where(i => !drop.Contains(f.V[i])).ToArray();
            // A face that would fall below three corners keeps the vertex.
            if (keep.Length < 3) continue;
            f.V = keep.Select(i => f.V[i]).ToArray();
            f.UV = keep.Select(i => f.UV[i]).ToArray();
            f.Col = keep.Select(i => f.Col[i]).ToArray();
        }
        // Vertices dropped from every face are no longer used and are removed here.
        if (drop.Count > 0) m.RemoveUnusedVertices();
    }

    /// <summary>
    /// Edge loop select: from <paramref name="start"/>, walk both ways through vertices of valence
    /// four, each step taking the edge that shares no face with the previous one; stops at borders
    /// and poles.
    /// </summary>
    public static HashSet<EdgeKey> EdgeLoop(PolyMesh m, EdgeKey start)
    {
        var emap = m.BuildEdgeMap();
        var result = new HashSet<EdgeKey> { start };
        var neighbours = new Dictionary<int, List<int>>();
        foreach (var ek in emap.Keys)
        {
            if (!neighbours.TryGetValue(ek.A, out var la)) neighbours[ek.A] = la = new List<int>();
            la.Add(ek.B);
            if (!neighbours.TryGetValue(ek.B, out var lb)) neighbours[ek.B] = lb = new List<int>();
            lb.Add(ek.A);
        }
        void Walk(int from, int at)
        {
            EdgeKey last = EdgeKey.Make(from, at);
            // The guard caps steps at the edge count so a broken loop cannot run forever.
            for (int guard = 0; guard < emap.Count; guard++)
            {
                // Only valence-four vertices continue the loop; borders and poles end it.
                if (!neighbours.TryGetValue(at, out var nb) || nb.Count != 4) return; // borders die; hubs end
                var ls = emap[last];
                // The neighbour whose edge shares no face with the edge we arrived over.
                int next = -1; EdgeKey nextEk = default;
                foreach (int c in nb)
                {
                    if (c == from) continue;
                    var ek = EdgeKey.Make(at, c);
                    // The continuing edge is the one sharing no face with the arrival edge, i.e.
                    // the opposite edge at this vertex.
                    if (emap[ek].Any(ls.Contains)) continue;
                    next = c; nextEk = ek; break;
                }
                if (next < 0) return;
                // Stops when the walk meets an edge already in the result, which ends a closed
                // loop.
                if (!result.Add(nextEk)) return;
                from = at; at = next; last = nextEk;
            }
        }
        // Walk away from the seed in both directions.
        Walk(start.A, start.B);
        // The second walk adds the other half; on a closed loop it stops on meeting the first.
        Walk(start.B, start.A);
        return result;
    }

    /// <summary>
    /// Edge ring: from an edge, step through each quad face to the edge OPPOSITE it; stop on non-quads,
    /// boundary or a revisit. Returns the visited edges including the seed.
    /// </summary>
    public static HashSet<EdgeKey> EdgeRing(PolyMesh m, EdgeKey start)
    {
        var emap = m.BuildEdgeMap();
        var result = new HashSet<EdgeKey> { start };
        void Walk(EdgeKey e, int viaFace)
        {
            for (int guard = 0; guard < emap.Count; guard++)
            {
                var f = m.Faces[viaFace];
                // Only quads have an opposite edge; any other face ends the ring.
                if (f.V.Length != 4) return;
                int i = -1;
                for (int k = 0; k < 4; k++) if (EdgeKey.Make(f.V[k], f.V[(k + 1) % 4]) == e) { i = k; break; }
                if (i < 0) return;
                // Opposite edge of slot i in a quad is slot i+2.
                var across = EdgeKey.Make(f.V[(i + 2) % 4], f.V[(i + 3) % 4]);
                if (!result.Add(across)) return;
                // Continue through the face on the other side of the opposite edge, or stop on a
                // border.
                int next = emap[across].FirstOrDefault(fi => fi != viaFace, -1);
                if (next < 0) return;
                e = across; viaFace = next;
            }
        }
        // Walk once through each face that owns the seed edge, covering both directions.
        foreach (int fi in emap[start]) Walk(start, fi);
        return result;
    }

    /// <summary>Boundary edges (edges used by exactly one face).</summary>
    public static HashSet<EdgeKey> BorderEdges(PolyMesh m) =>
        m.BuildEdgeMap().Where(kv => kv.Value.Count == 1).Select(kv => kv.Key).ToHashSet();

    /// <summary>Border-loop detection: flood over boundary edges connected through shared verts.</summary>
    public static HashSet<EdgeKey> BorderLoop(PolyMesh m, EdgeKey start)
    {
        var borders = BorderEdges(m);
        var res = new HashSet<EdgeKey>();
        if (!borders.Contains(start)) return res;
        var stack = new Stack<EdgeKey>();
        stack.Push(start); res.Add(start);
        while (stack.Count > 0)
        {
            var e = stack.Pop();
            foreach (var other in borders)
            {
                if (res.Contains(other)) continue;
                // Border edges sharing an endpoint are joined, so two loops touching at one vertex
                // come back as one set.
                if (other.Has(e.A) || other.Has(e.B))
                {
                    res.Add(other);
                    stack.Push(other);
                }
            }
        }
        return res;
    }

    /// <summary>
    /// Make Face: build one face from the selected vertices, ordered by angle around their centroid in
    /// the axis-aligned projection with the largest area. Winding runs against existing faces' edges
    /// (or away from the mesh centre). Returns the new face's index, -1 for invalid selection.
    /// </summary>
    public static int MakeFace(PolyMesh m, ISet<int> verts)
    {
        if (verts is null || verts.Count < 3) return -1;
        // Out-of-range vertex indices are dropped.
        var vs = verts.Where(v => v >= 0 && v < m.Verts.Count).ToList();
        if (vs.Count < 3) return -1;

        // Centroid-angle sort around each axis' basis; the projection with the largest area wins.
        var center = Vector3.Zero;
        foreach (int v in vs) center += m.Verts[v];
        center /= vs.Count;

        List<int>? sorted = null;
        float bestArea = -1f;
        foreach (var axis in new[] { Vector3.UnitX, Vector3.UnitY, Vector3.UnitZ })
        {
            Triangulator.Basis(axis, out var u, out var w);
            var ring = vs.OrderBy(v =>
            {
                var d = m.Verts[v] - center;
                return MathF.Atan2(Vector3.Dot(d, w), Vector3.Dot(d, u));
            }).ToList();
            float area = m.FaceArea(new Face(ring.ToArray(), 0));
            // The axis whose projection gives the biggest polygon gives the least distorted
            // angular order.
            if (area > bestArea) { bestArea = area; sorted = ring; }
        }
        // Selections whose best projection has almost no area are rejected.
        if (bestArea < 1e-10f) return -1;

        var nf = new Face(sorted!.ToArray(), 0);
        // Orient the new face against existing faces: flip if more of its edges run the same way
        // as an existing face's edges than the reverse way.
        var used = new HashSet<(int,int)>();
        foreach (var f in m.Faces)
            for (int i = 0; i < f.V.Length; i++) used.Add((f.V[i], f.V[(i+1) % f.V.Length]));
        int fwd = 0, bwd = 0;
        for (int i = 0; i < nf.V.Length; i++)
        {
            var ek = (nf.V[i], nf.V[(i+1) % nf.V.Length]);
            if (used.Contains(ek)) fwd++;
            if (used.Contains((ek.Item2, ek.Item1))) bwd++;
        }
        // More existing edges running the same way means the new face would disagree with its
        // neighbours, so it flips.
        if (fwd > bwd) nf.Flip();
        else if (bwd == 0 && m.Verts.Count > 0)
        {
            var cMesh = Vector3.Zero;
            foreach (var p in m.Verts) cMesh += p;
            cMesh /= m.Verts.Count;
            // With no shared edge, the face is oriented away from the mesh's vertex centroid.
            if (Vector3.Dot(m.FaceNormal(nf), m.FaceCenter(nf) - cMesh) < 0) nf.Flip();
        }

        // Inherit material/smoothing and colour of the first face touching the selection.
        var sample = m.Faces.FirstOrDefault(f => f.V.Any(verts.Contains));
        if (sample is not null)
        {
            nf.MatId = sample.MatId;
            nf.Smooth = sample.Smooth;
            // Every corner takes the first corner colour of the sample face.
            for (int i = 0; i < nf.Col.Length; i++) nf.Col[i] = sample.Col[0];
        }
        m.Faces.Add(nf);
        // Seed per-corner UVs with a box projection.
        BoxMap(m, new HashSet<int> { m.Faces.Count - 1 }, 1f);
        return m.Faces.Count - 1;
    }

    /// <summary>
    /// Recalculate normals: walk every shared-edge component over <paramref name="faces"/> and flip
    /// faces so neighbours agree on winding, then flip whole components whose signed volume is
    /// negative (positive with <paramref name="inside"/>). Returns the number of faces flipped.
    /// </summary>
    public static int RecalcNormals(PolyMesh m, ISet<int>? faces = null, bool inside = false)
    {
        // Null means every face.
        var target = faces ?? new HashSet<int>(Enumerable.Range(0, m.Faces.Count));
        var edgeToFaces = m.BuildEdgeMap();
        var seen = new HashSet<int>();
        int flipped = 0;

        foreach (int seed in target)
        {
            if (seen.Contains(seed)) continue;
            var comp = new List<int>();
            var q = new Queue<int>();
            q.Enqueue(seed); seen.Add(seed);
            while (q.Count > 0)
            {
                int fi = q.Dequeue();
                comp.Add(fi);
                var f = m.Faces[fi];
                for (int i = 0; i < f.V.Length; i++)
                {
                    int u = f.V[i], v = f.V[(i + 1) % f.V.Length];
                    var nb = edgeToFaces[EdgeKey.Make(u, v)];
                    // Only manifold edges (exactly two faces) propagate orientation.
                    if (nb.Count != 2) continue;
                    foreach (int o in nb)
                    {
                        if (o == fi || seen.Contains(o) || !target.Contains(o)) continue;
                        var cand = m.Faces[o];
                        bool agrees = false;
                        for (int j = 0; j < cand.V.Length; j++)
                            if (cand.V[j] == u && cand.V[(j + 1) % cand.V.Length] == v) { agrees = true; break; }
                        if (agrees) { cand.Flip(); flipped++; }
                        // Faces are marked seen as they are enqueued, so each is oriented once
                        // from its first neighbour.
                        seen.Add(o); q.Enqueue(o);
                    }
                }
            }
            // Determine outward direction by signed volume of the component itself
            // (the inside flag inverts the direction).
            var centroid = Vector3.Zero;
            int count = 0;
            foreach (int fi in comp) foreach (int vi in m.Faces[fi].V) { centroid += m.Verts[vi]; count++; }
            // Centroid over corners (shared vertices counted once per face); max guards an empty
            // component.
            centroid /= Math.Max(count, 1);
            float vol = 0f;
            foreach (int fi in comp)
            {
                var f = m.Faces[fi];
                var fan = Triangulator.Triangulate(m, f);
                foreach (var (a, b, c) in fan)
                    vol += Vector3.Dot(m.Verts[f.V[a]] - centroid, Vector3.Cross(m.Verts[f.V[b]] - centroid, m.Verts[f.V[c]] - centroid));
            }
            // For an open or flat component the sign may be near zero and the result arbitrary.
            bool wantFlip = inside ? vol > 0 : vol < 0;
            if (wantFlip)
            {
                foreach (int fi in comp) m.Faces[fi].Flip();
                flipped += comp.Count;
            }
        }
        return flipped;
    }

    /// <summary>Delete Edges: drop every face that contains one of the given edges.</summary>
    public static void DeleteEdges(PolyMesh m, ISet<EdgeKey> edges)
    {
        if (edges is null || edges.Count == 0) return;

        var victims = new HashSet<int>();
        for (int fi = 0; fi < m.Faces.Count; fi++)
            if (m.FaceEdges(m.Faces[fi]).Any(edges.Contains)) victims.Add(fi);
        DeleteFaces(m, victims, removeIsolatedVerts: true);
    }

    /// <summary>Loop cut: every quad on the edge's ring gets ONE cut through the ring edges.</summary>
    public static HashSet<EdgeKey> LoopCut(PolyMesh m, EdgeKey edge) => LoopCut(m, edge, 1);

    /// <summary>
    /// N‑cut loop: the ring's quads get <paramref name="cuts"/> evenly spaced cuts through the ring
    /// edges.
    /// </summary>
    public static HashSet<EdgeKey> LoopCut(PolyMesh m, EdgeKey edge, int cuts)
    {
        var ring = EdgeRing(m, edge);
        // The ring edges are split and joined pairwise in each face, giving the cuts.
        return ConnectEdges(m, ring, Math.Clamp(cuts, 1, 64));
    }

    /// <summary>
    /// The edge following <paramref name="edge"/> in the first face that contains it, or null when no
    /// face has it.
    /// </summary>
    public static EdgeKey? CrossEdge(PolyMesh m, EdgeKey edge)
    {
        foreach (var f in m.Faces)
        {
            int n = f.V.Length;
            for (int i = 0; i < n; i++)
            {
                var ek = EdgeKey.Make(f.V[i], f.V[(i + 1) % n]);
                // Returns the next edge in that face's order, i.e. one sharing the edge's second
                // corner.
                if (ek.Equals(edge)) return EdgeKey.Make(f.V[(i + 1) % n], f.V[(i + 2) % n]);
            }
        }
        return null;
    }

    /// <summary>
    /// Loop-cut live preview: for every face on the ring, the segment of the prospective cut between
    /// its two ring edges. Pure geometry, no mutation.
    /// </summary>
    public static List<(Vector3 a, Vector3 b)> LoopCutPreview(PolyMesh m, EdgeKey edge) => LoopCutPreview(m, edge, 1);

    /// <summary>Preview of an N‑cut loop (<paramref name="cuts"/> segments per ring face).</summary>
    public static List<(Vector3 a, Vector3 b)> LoopCutPreview(PolyMesh m, EdgeKey edge, int cuts)
    {
        var ring = EdgeRing(m, edge);
        int seg = Math.Clamp(cuts, 1, 64);
        var segs = new List<(Vector3, Vector3)>();
        foreach (var f in m.Faces)
        {
            int n = f.V.Length;
            var hits = new List<(Vector3 a, Vector3 b)>();
            for (int i = 0; i < n; i++)
            {
                int u = f.V[i], v = f.V[(i + 1) % n];
                if (ring.Contains(EdgeKey.Make(u, v)))
                    hits.Add((m.Verts[u], m.Verts[v]));
            }
            // A quad on the ring has two ring edges on opposite sides.
            if (hits.Count >= 2)
                for (int k = 0; k < seg; k++)
                {
                    float t = (k + 1f) / (seg + 1f);
                    segs.Add((Vector3.Lerp(hits[0].a, hits[0].b, t),
                              Vector3.Lerp(hits[1].a, hits[1].b, 1f - t)));
                }
        }
        return segs;
    }

    /// <summary>
    /// Face loop: faces with at least two edges on the edge ring through <paramref name="edge"/>.
    /// </summary>
    public static HashSet<int> FaceLoop(PolyMesh m, EdgeKey edge)
    {
        var ring = EdgeRing(m, edge);
        var faces = new HashSet<int>();
        for (int fi = 0; fi < m.Faces.Count; fi++)
            if (m.FaceEdges(m.Faces[fi]).Count(ring.Contains) >= 2) faces.Add(fi);
        return faces;
    }

    // ====================================================================================
    // Extrude, Inset, Bevel. Each selected connected region is processed as a unit.
    // ====================================================================================

    /// <summary>
    /// Boundary of a face region: edges used by exactly one face of the region. Returned tuples are
    /// directed as in their owner face (A, B, owner, edgeIndex).
    /// </summary>
    private static List<(int A, int B, int owner, int edgeIndex)> RegionBoundary(PolyMesh m, ICollection<int> faces)
    {
        var count = new Dictionary<EdgeKey, int>();
        foreach (int fi in faces)
            foreach (var e in m.FaceEdges(m.Faces[fi]))
                count[e] = count.TryGetValue(e, out var c) ? c + 1 : 1;
        var result = new List<(int, int, int, int)>();
        foreach (int fi in faces)
        {
            var f = m.Faces[fi];
            for (int i = 0; i < f.V.Length; i++)
            {
                int a = f.V[i], b = f.V[(i + 1) % f.V.Length];
                // Tuples keep the owner face's direction and slot so side faces can copy its
                // corners.
                if (count[EdgeKey.Make(a, b)] == 1) result.Add((a, b, fi, i));
            }
        }
        return result;
    }

    /// <summary>
    /// Splits the region off its surroundings along its boundary: region faces get new vertex
    /// copies and quad side faces join old and new outlines.
    /// </summary>
    private static (List<(int oldV,int copyV)> vertCopies, List<int> sideFaces) SplitRegion(
        PolyMesh m, List<int> faces, bool metricSideUV,
        out List<(int A,int B,int owner,int edgeIndex)> boundary)
    {
        boundary = RegionBoundary(m, faces);
        var boundaryVerts = new HashSet<int>();
        foreach (var (A,B,_,_) in boundary) { boundaryVerts.Add(A); boundaryVerts.Add(B); }

        // Each boundary vertex gets one copy per fan of region faces connected around it.
        var copyOf = new Dictionary<(int vert,int face), int>();
        var vertCopies = new List<(int,int)>();
        foreach (int v in boundaryVerts)
        {
            // Region faces around v, unioned into fans below when they share a neighbour of v.
            var around = faces.Where(fi => Array.IndexOf(m.Faces[fi].V, v) >= 0).ToList();
            var parent = new Dictionary<int, int>();
            foreach (int fi in around) parent[fi] = fi;
            int Find(int x) { while (parent[x] != x) { parent[x] = parent[parent[x]]; x = parent[x]; } return x; }
            var byVert = new Dictionary<int, int>();
            foreach (int fi in around)
            {
                var V = m.Faces[fi].V; int d = V.Length; int i = Array.IndexOf(V, v);
                foreach (int nb in new[] { V[(i + 1) % d], V[(i + d - 1) % d] })
                {
                    // Two faces that both hold the same neighbour of v share that edge, so they
                    // stay in one fan.
                    if (byVert.TryGetValue(nb, out int other)) { int ra = Find(fi), rb = Find(other); if (ra != rb) parent[ra] = rb; }
                    else byVert[nb] = fi;
                }
            }
            var comp = new Dictionary<int, int>();
            foreach (int fi in around)
            {
                // One copy per fan; region faces meeting only at v get separate copies.
                int root = Find(fi); if (!comp.TryGetValue(root, out int nv)) { comp[root] = nv = m.AddVertex(m.Verts[v]); vertCopies.Add((v, nv)); }
                copyOf[(v, fi)] = nv;
            }
        }

        // Side info is read before corners are rewritten, while boundary vertices are still the
        // originals.
        var sides = new List<(int A,int B,Face owner,int edgeIndex,int next,int c1,int c2)>();
        foreach (var (A,B,owner,edgeIndex) in boundary)
            sides.Add((A, B, m.Faces[owner], edgeIndex, (edgeIndex + 1) % m.Faces[owner].V.Length, copyOf[(A, owner)], copyOf[(B, owner)]));

        foreach (int fi in faces)
        {
            var f = m.Faces[fi];
            // Only region faces are remapped; outside faces keep the original vertices.
            for (int i = 0; i < f.V.Length; i++) if (copyOf.TryGetValue((f.V[i], fi), out int nv)) f.V[i] = nv;
        }

        var sideIdx = new List<int>();
        foreach (var (A,B,owner,edgeIndex,o1,c1,c2) in sides)
        {
            // Quad A, B, copyB, copyA joins the old outline to the region's new one.
            var s = new Face(new[]{A,B,c2,c1}, owner.MatId);
            s.Col[0]=owner.Col[edgeIndex]; s.Col[1]=owner.Col[o1]; s.Col[2]=owner.Col[o1]; s.Col[3]=owner.Col[edgeIndex];
            // With metric UVs the side UVs are set later by SideUVMetric.
            if (!metricSideUV) { s.UV[0]=owner.UV[edgeIndex]; s.UV[1]=owner.UV[o1]; s.UV[2]=owner.UV[o1]; s.UV[3]=owner.UV[edgeIndex]; }
            m.Faces.Add(s); sideIdx.Add(m.Faces.Count-1);
        }
        return (vertCopies, sideIdx);
    }

    private static List<List<int>> Components(PolyMesh m, IEnumerable<int> faces)
    {
        var list = faces.Distinct().ToList();
        var index = new Dictionary<int, int>(list.Count);
        for (int i = 0; i < list.Count; i++) index[list[i]] = i;
        var parent = new int[list.Count];
        int Find(int x) { while (parent[x] != x) { parent[x] = parent[parent[x]]; x = (parent[x]); } return x; }
        for (int i = 0; i < parent.Length; i++) parent[i] = i;
        // Faces join when they share any edge; vertex-only contact keeps them apart.
        var edgeFirst = new Dictionary<EdgeKey, int>(list.Count * 4);
        for (int i = 0; i < list.Count; i++)
        {
            var V = m.Faces[list[i]].V;
            for (int j = 0; j < V.Length; j++)
            {
                var e = EdgeKey.Make(V[j], V[(j + 1) % V.Length]);
                if (edgeFirst.TryGetValue(e, out int o))
                {
                    int ra = Find(i), rb = Find(o);
                    if (ra != rb) parent[ra] = rb;
                }
                else edgeFirst[e] = i;
            }
        }
        var byRoot = new Dictionary<int, List<int>>();
        for (int i = 0; i < list.Count; i++)
        {
            int root = Find(i);
            if (!byRoot.TryGetValue(root, out var l)) byRoot[root] = l = new List<int>();
            l.Add(list[i]);
        }
        return byRoot.Values.ToList();
    }

    // Normalise, or return the fallback for zero-length or non-finite vectors.
    internal static Vector3 SN(Vector3 v, Vector3 fallback)
    {
        var len = v.Length();
        // A tiny or non-finite length returns the fallback, not a NaN.
        return len > 1e-12f && float.IsFinite(len) ? v / len : fallback;
    }

    /// <summary>Side-face metric UVs: width from the V0→V1 edge length, depth from the V0→V3 edge length.</summary>
    public static void SideUVMetric(PolyMesh m, IEnumerable<int> ring)
    {
        foreach (int s in ring)
        {
            var f = m.Faces[s];
            var a = m.Verts[f.V[0]]; var b = m.Verts[f.V[1]]; var d = m.Verts[f.V[3]];
            float widthIn = Vector3.Distance(a, b), depthIn = Vector3.Distance(a, d);
            // UVs in world units: e.g. a 2-wide, 0.5-deep side gives
            // (0,0),(2,0),(2,-0.5),(0,-0.5).
            f.UV[0] = Vector2.Zero; f.UV[1] = new Vector2(widthIn, 0); f.UV[2] = new Vector2(widthIn, -depthIn); f.UV[3] = new Vector2(0, -depthIn);
        }
    }

    /// <summary>
    /// Extrude faces: each connected selection region (or each face with <paramref name="byPolygon"/>)
    /// is extruded as a unit along its area-weighted average normal, sides stitched with metric UVs.
    /// Returns the created side faces.
    /// </summary>
    public static List<int> ExtrudeFaces(PolyMesh m, ISet<int> faces, float height, bool byPolygon = false)
        => ExtrudeFaces(m, faces, height, byPolygon, null);

    /// <summary>Extrude that reports the vertices it moved (index → unit direction) for modal grab-extrude.</summary>
    public static List<int> ExtrudeFaces(PolyMesh m, ISet<int> faces, float height, bool byPolygon,
        List<(int v, Vector3 dir)>? moved)
    {
        var created = new List<int>();
        if (faces is null || faces.Count == 0) return created;

        var regions = byPolygon
            ? faces.Select(f => new List<int> { f }).ToList()
            : Components(m, faces);
        foreach (var region in regions)
        {
            var dir = Vector3.Zero;
            // Area weights the normal; a minimum of 1e-6 keeps zero-area faces from dropping out
            // entirely.
            foreach (int fi in region) dir += m.FaceNormal(fi) * MathF.Max(m.FaceArea(m.Faces[fi]), 1e-6f);
            // Faces whose normals cancel extrude along +Z.
            dir = dir.LengthSquared() > 1e-12f ? Vector3.Normalize(dir) : Vector3.UnitZ;

            // Split first, then move: vertices of the region are now the copies, so the outline
            // left behind stays put.
            var (_, sides) = SplitRegion(m, region, metricSideUV: true, out _);
            var movedVerts = new HashSet<int>();
            foreach (int fi in region) foreach (int v in m.Faces[fi].V) movedVerts.Add(v);
            foreach (int v in movedVerts)
            {
                // Every vertex of the region moves, including its interior.
                m.Verts[v] += dir * height;
                moved?.Add((v, dir));
            }

            SideUVMetric(m, sides);
            created.AddRange(sides);
        }
        return created;
    }

    /// <summary>
    /// Inset faces: each region's boundary vertices are split off and the copies used by the region
    /// move inward by <paramref name="amount"/> (mitred at simple corners, toward the adjacent face
    /// centres otherwise); side faces join the original outline to the inset one, keeping the owner's
    /// material, UVs and colours. Returns the side faces.
    /// </summary>
    public static List<int> InsetFaces(PolyMesh m, ISet<int> faces, float amount, bool byPolygon = false)
    {
        var created = new List<int>();
        if (faces is null || faces.Count == 0) return created;

        var regions = byPolygon
            ? faces.Select(f => new List<int> { f }).ToList()
            : Components(m, faces);

        foreach (var region in regions)
        {
            var boundary = RegionBoundary(m, region);
            var nextOfBoundary = new Dictionary<int, List<int>>();
            var prevOfBoundary = new Dictionary<int, List<int>>();
            // Lists, because a boundary vertex can begin or end more than one boundary edge.
            foreach (var (A,B,_,_) in boundary) { (nextOfBoundary.TryGetValue(A, out var la) ? la : nextOfBoundary[A] = new()).Add(B); (prevOfBoundary.TryGetValue(B, out var lb) ? lb : prevOfBoundary[B] = new()).Add(A); }

            var vertexFaceNormals = new Dictionary<int, Vector3>();
            var vertexFaceCenters = new Dictionary<int, Vector3>();
            var vertexFaceCount = new Dictionary<int, int>();
            foreach (int fi in region)
            {
                var n = m.FaceNormal(fi); var c = m.FaceCenter(fi);
                foreach (int v in m.Faces[fi].V)
                {
                    vertexFaceNormals[v] = (vertexFaceNormals.TryGetValue(v, out var old1) ? old1 : default) + n;
                    vertexFaceCenters[v] = (vertexFaceCenters.TryGetValue(v, out var old2) ? old2 : default) + c;
                    vertexFaceCount[v] = (vertexFaceCount.TryGetValue(v, out var old3) ? old3 : default) + 1;
                }
            }

            var targets = new Dictionary<int, Vector3>();
            foreach (int v in nextOfBoundary.Keys)
            {
                var p = m.Verts[v];
                var rawNormal = vertexFaceNormals[v];
                var normal = SN(rawNormal, Vector3.UnitZ);

                // Mitring applies only where exactly one boundary edge enters and one leaves.
                bool tailOnly = prevOfBoundary.TryGetValue(v, out var prevs) && prevs.Count == 1 && nextOfBoundary[v].Count == 1;
                if (tailOnly)
                {
                    // Mitred corner: the inward perpendiculars of both boundary edges are averaged and the
                    // offset is scaled so each edge moves by the inset amount.
                    var pq = SN(p - m.Verts[prevs[0]], Vector3.Zero);
                    var qr = SN(m.Verts[nextOfBoundary[v][0]] - p, Vector3.Zero);
                    var bi = SN(Vector3.Cross(normal, pq), Vector3.Zero);
                    var bo = SN(Vector3.Cross(normal, qr), Vector3.Zero);
                    var dir = bi + bo;
                    if (dir.LengthSquared() < 1e-10f) dir = bi.LengthSquared() > 0 ? bi : bo;
                    dir = SN(dir, Vector3.Zero);
                    // Divide by cos of the half-angle so each edge offsets by amount; the floor
                    // 0.2 caps the stretch at 5x for sharp corners.
                    float diag = MathF.Max(Vector3.Dot(dir, bi), 0.2f);
                    targets[v] = dir == Vector3.Zero ? p : p + dir * (amount / diag);
                }
                else
                {
                    int cnt = vertexFaceCount[v];
                    var t = vertexFaceCenters[v] / cnt - p;
                    // The direction is flattened into the vertex's average plane before use.
                    t -= normal * Vector3.Dot(t, normal);
                    targets[v] = t.LengthSquared() > 1e-12f ? p + Vector3.Normalize(t) * amount : p;
                }
            }

            // Targets are computed from the original positions before splitting and then applied
            // only to the copies.
            var (vertexCopies, sides) = SplitRegion(m, region, metricSideUV: false, out _);
            foreach (var (original, copy) in vertexCopies)
                if (targets.TryGetValue(original, out var t)) m.Verts[copy] = t;
            created.AddRange(sides);
        }
        return created;
    }

    /// <summary>
    /// Bevel: Extrude, then offset each region's new outline by <paramref name="outline"/> along the
    /// mitred corner bisectors. Returns the side faces of the extrusion.
    /// </summary>
    public static List<int> BevelFaces(PolyMesh m, ISet<int> faces, float height, float outline, bool byPolygon = false)
    {
        var created = ExtrudeFaces(m, faces, height, byPolygon);
        // Negligible outline returns the plain extrude.
        if (MathF.Abs(outline) < 1e-7f) return created;

        // Offset the extruded outline sideways.
        var regions = byPolygon ? faces.Select(f => new List<int> { f }).ToList() : Components(m, faces);
        foreach (var region in regions)
        {
            var boundary = RegionBoundary(m, region);
            var nextOf = new Dictionary<int, int>();
            var prevOf = new Dictionary<int, int>();
            foreach (var (A, B, _, _) in boundary) { nextOf[A] = B; prevOf[B] = A; }
            var cSum = Vector3.Zero;
            foreach (int fi in region) cSum += m.FaceNormal(fi);
            var normal = SN(cSum, Vector3.UnitZ);
            var targets = new Dictionary<int, Vector3>();
            foreach (int v in nextOf.Keys)
            {
                // Only vertices with both a previous and next boundary edge are offset.
                if (!prevOf.ContainsKey(v)) continue;
                var p = m.Verts[v];
                var toPrev = SN(p - m.Verts[prevOf[v]], Vector3.Zero);
                var toNext = SN(m.Verts[nextOf[v]] - p, Vector3.Zero);
                var inPerp = SN(Vector3.Cross(normal, toPrev), Vector3.Zero);
                var outPerp = SN(Vector3.Cross(normal, toNext), Vector3.Zero);
                var bisector = inPerp + outPerp;
                if (bisector.LengthSquared() < 1e-10f) bisector = inPerp.LengthSquared() > 0 ? inPerp : outPerp;
                bisector = SN(bisector, Vector3.Zero);
                if (bisector == Vector3.Zero) continue;
                float diag = MathF.Max(Vector3.Dot(bisector, inPerp), 0.2f);
                // Offset is subtracted, so a positive outline moves corners back along the
                // bisector.
                targets[v] = p - bisector * (outline / diag);
            }
            foreach (var (v, t) in targets) m.Verts[v] = t;
        }
        return created;
    }

    /// <summary>
    /// Tessellate selected faces: triangles split 1→4 through their edge midpoints, other faces get a
    /// centre vertex and one quad per corner. Unselected faces get the shared edge midpoints inserted
    /// so the mesh stays conforming. Returns the indices of the new faces.
    /// </summary>
    public static HashSet<int> Tessellate(PolyMesh m, ISet<int>? faces)
    {
        var sel = faces ?? new HashSet<int>(Enumerable.Range(0, m.Faces.Count));
        var mid = new Dictionary<EdgeKey, int>();
        int Mid(int a, int b)
        {
            var ek = EdgeKey.Make(a, b);
            // One midpoint per edge, shared by both faces on it.
            if (!mid.TryGetValue(ek, out int m2)) mid[ek] = m2 = m.AddVertex((m.Verts[a] + m.Verts[b]) * 0.5f);
            return m2;
        }
        var newFaces = new List<Face>();
        var kept = new List<Face>(m.Faces.Count);
        for (int fi = 0; fi < m.Faces.Count; fi++)
        {
            var f = m.Faces[fi];
            void Tri(int a, Vector2 ua, Vector4 ca, int b, Vector2 ub, Vector4 cb, int c, Vector2 uc, Vector4 cc)
            {
                var t = new Face(new[] { a, b, c }, f.MatId, f.Smooth);
                t.UV[0] = ua; t.UV[1] = ub; t.UV[2] = uc;
                t.Col[0] = ca; t.Col[1] = cb; t.Col[2] = cc;
                newFaces.Add(t);
            }
            // Unselected faces are updated below with any midpoints on their edges.
            if (!sel.Contains(fi)) { kept.Add(f); continue; }
            int n = f.V.Length;
            var md = new int[n];
            var mu = new Vector2[n];
            var mc = new Vector4[n];
            for (int i = 0; i < n; i++)
            {
                int j = (i + 1) % n;
                md[i] = Mid(f.V[i], f.V[j]);
                mu[i] = (f.UV[i] + f.UV[j]) * 0.5f;
                mc[i] = (f.Col[i] + f.Col[j]) * 0.5f;
            }
            if (n == 3)
            {
                Tri(f.V[0], f.UV[0], f.Col[0], md[0], mu[0], mc[0], md[2], mu[2], mc[2]);
                Tri(f.V[1], f.UV[1], f.Col[1], md[1], mu[1], mc[1], md[0], mu[0], mc[0]);
                Tri(f.V[2], f.UV[2], f.Col[2], md[2], mu[2], mc[2], md[1], mu[1], mc[1]);
                // Centre triangle joins the three midpoints; the four together cover the original
                // triangle.
                Tri(md[0], mu[0], mc[0], md[1], mu[1], mc[1], md[2], mu[2], mc[2]);
            }
            else
            {
                // Non-triangles get a centre vertex and one quad per corner, e.g. a quad becomes
                // four quads.
                int c = m.AddVertex(m.FaceCenter(f));
                var cu = Vector2.Zero; var cc = Vector4.Zero;
                for (int i = 0; i < n; i++) { cu += f.UV[i]; cc += f.Col[i]; }
                cu /= n; cc /= n;
                for (int i = 0; i < n; i++)
                {
                    int prev = (i - 1 + n) % n;
                    var q = new Face(new[] { f.V[i], md[i], c, md[prev] }, f.MatId, f.Smooth);
                    q.UV[0] = f.UV[i]; q.UV[1] = mu[i]; q.UV[2] = cu; q.UV[3] = mu[prev];
                    q.Col[0] = f.Col[i]; q.Col[1] = mc[i]; q.Col[2] = cc; q.Col[3] = mc[prev];
                    newFaces.Add(q);
                }
            }
        }
        // Unselected neighbours take the new midpoints on their shared edges.
        foreach (var f in kept)
        {
            var vs = new List<int>(); var uvs = new List<Vector2>(); var cols = new List<Vector4>();
            for (int i = 0; i < f.V.Length; i++)
            {
                int j = (i + 1) % f.V.Length;
                vs.Add(f.V[i]); uvs.Add(f.UV[i]); cols.Add(f.Col[i]);
                if (!mid.TryGetValue(EdgeKey.Make(f.V[i], f.V[j]), out int mv)) continue;
                vs.Add(mv); uvs.Add((f.UV[i] + f.UV[j]) * 0.5f); cols.Add((f.Col[i] + f.Col[j]) * 0.5f);
            }
            f.V = vs.ToArray(); f.UV = uvs.ToArray(); f.Col = cols.ToArray();
        }
        // Kept faces go first, so the new faces occupy indices kept.Count onwards.
        m.Faces = kept.Concat(newFaces).ToList();
        return new HashSet<int>(Enumerable.Range(kept.Count, newFaces.Count));
    }

    /// <summary>
    /// Fill border loops with new faces: singly-used edges are chained into loops; each complete loop
    /// with enough corners gets a face with the neighbouring material and box UVs. With
    /// <paramref name="touching"/>, only loops touching that vertex set are filled.
    /// </summary>
    public static List<int> CapBorders(PolyMesh m, ISet<int>? touching = null)
    {
        var emap = m.BuildEdgeMap();
        // Boundary edges are stored reversed (b→a), so following them gives the winding a cap
        // needs to face opposite the border faces.
        var directed = new Dictionary<int, int>(); // boundary half-edges reversed: v[i+1] → v[i]
        var matOf = new Dictionary<int, int>();
        foreach (var f in m.Faces)
        {
            for (int i = 0; i < f.V.Length; i++)
            {
                int a = f.V[i], b = f.V[(i + 1) % f.V.Length];
                if (emap[EdgeKey.Make(a, b)].Count == 1) { directed[b] = a; matOf[b] = f.MatId; }
            }
        }
        var added = new List<int>();
        var used = new HashSet<int>();
        foreach (int start in directed.Keys.ToList())
        {
            if (used.Contains(start)) continue;
            var loop = new List<int>();
            int v = start, guard = 0;
            // The guard caps the walk so a broken chain cannot loop forever.
            while (guard++ < directed.Count + 2)
            {
                if (!directed.TryGetValue(v, out int nx)) { loop.Clear(); break; }
                loop.Add(v); used.Add(v); v = nx;
                if (v == start) break;
                // A loop that reaches an already-used vertex that is not its start is discarded.
                if (used.Contains(v)) { loop.Clear(); break; } // meets another loop at a pinch point
            }
            if (loop.Count < 3) continue;
            if (touching is not null && !loop.Any(touching.Contains)) continue;
            m.AddFace(loop.ToArray(), matOf[start]);
            added.Add(m.Faces.Count - 1);
        }
        // New caps get box UVs at tile 1.
        if (added.Count > 0) BoxMap(m, new HashSet<int>(added), 1f);
        return added;
    }

    /// <summary>Chamfer the selected edges with a single segment.</summary>
    public static void ChamferEdges(PolyMesh m, ICollection<EdgeKey> edges, float amount) => ChamferEdges(m, edges, amount, 1);

    /// <summary>
    /// Chamfer (bevel) selected edges. Every face corner at an endpoint next to a selected edge gets its
    /// own vertex pulled back by <paramref name="amount"/> (at most about half the shorter adjacent
    /// edge); neighbouring faces take the new corners into their outlines, each selected edge gets a
    /// strip (with <paramref name="segments"/> rows on a quarter-circle profile) between its two faces,
    /// and endpoints with two or more selected edges get a corner cap. New corners are welded together.
    /// </summary>
    public static void ChamferEdges(PolyMesh m, ICollection<EdgeKey> edges, float amount, int segments)
    {
        // Zero or negative amounts do nothing.
        if (edges is null || edges.Count == 0 || amount <= 0f) return;
        segments = Math.Clamp(segments, 1, 32);

        var sel = new HashSet<EdgeKey>(edges);
        var endpoints = new HashSet<int>();
        foreach (var e in sel) { endpoints.Add(e.A); endpoints.Add(e.B); }
        var vf = m.BuildVertexFaces();

        // Corner copies: along the bisector when both adjacent edges are selected, otherwise along
        // the unselected adjacent edge.
        var copyOf = new Dictionary<(int face, int vert), int>();
        // Face count fixed now so strips and caps added later are not treated as originals.
        int faceCount = m.Faces.Count;
        var corners = new List<(int face, int slot, int copy)>();
        for (int fi = 0; fi < faceCount; fi++)
        {
            var f = m.Faces[fi];
            int n = f.V.Length;
            for (int i = 0; i < n; i++)
            {
                int v = f.V[i];
                if (!endpoints.Contains(v)) continue;
                int p = f.V[(i + n - 1) % n];
                int q = f.V[(i + 1) % n];
                bool prevSel = sel.Contains(EdgeKey.Make(p, v));
                bool nextSel = sel.Contains(EdgeKey.Make(v, q));
                if (!prevSel && !nextSel) continue;

                var pos = m.Verts[v];
                var toP = SN(m.Verts[p] - pos, Vector3.Zero);
                var toQ = SN(m.Verts[q] - pos, Vector3.Zero);
                Vector3 dir;
                if (prevSel && nextSel)
                {
                    // s is sin of half the corner angle, floored at 0.2; dividing by it keeps the
                    // offset from each edge equal to amount.
                    float s = MathF.Max(0.2f, MathF.Sqrt(MathF.Max(0f, (1f - Vector3.Dot(toP, toQ)) * 0.5f)));
                    dir = SN(toP + toQ, Vector3.Zero) / s;
                }
                else dir = nextSel ? toP : toQ;
                float room = MathF.Min(Vector3.Distance(m.Verts[p], pos), Vector3.Distance(m.Verts[q], pos));
                // Pull-back is limited to 49% of the shorter adjacent edge so copies from both
                // ends of an edge never cross.
                int copy = m.AddVertex(pos + dir * MathF.Min(amount, room * 0.49f));
                copyOf[(fi, v)] = copy;
                corners.Add((fi, i, copy));
            }
        }

        // An endpoint is kept when some face around it without a copy has a neighbour across one of
        // its corner edges that has no copy either.
        var kept = new HashSet<int>();
        foreach (int v in endpoints)
        {
            foreach (int fi in vf[v])
            {
                if (copyOf.ContainsKey((fi, v))) continue;
                var f = m.Faces[fi];
                int n = f.V.Length;
                int i = Array.IndexOf(f.V, v);
                if (i < 0) continue;
                int p = f.V[(i + n - 1) % n];
                int q = f.V[(i + 1) % n];
                int prevFace = vf[p].Intersect(vf[v]).FirstOrDefault(x => x != fi, -1);
                int nextFace = vf[v].Intersect(vf[q]).FirstOrDefault(x => x != fi, -1);
                bool prevCut = prevFace >= 0 && copyOf.ContainsKey((prevFace, v));
                bool nextCut = nextFace >= 0 && copyOf.ContainsKey((nextFace, v));
                // A vertex is kept when some copy-less face around it has a copy-less neighbour on
                // one side.
                if (!(prevCut && nextCut)) { kept.Add(v); break; }
            }
        }

        // Corners are rewritten only after all copies exist, so positions above came from the
        // originals.
        foreach (var (fi, slot, copy) in corners) m.Faces[fi].V[slot] = copy;
        var origOfCopy = copyOf.ToDictionary(kv => kv.Value, kv => kv.Key.vert);
        var arcs = new Dictionary<(int, int, int), List<int>>();

        // Quarter-circle points around v from qa to qb (segments - 1 of them), cached per direction.
        List<int> Arc(int v, int qa, int qb)
        {
            if (segments <= 1 || qa == qb) return new List<int>();
            if (arcs.TryGetValue((v, qa, qb), out var known)) return known;
            // A cached reverse direction is reused reversed, so both neighbours share the same arc
            // vertices.
            if (arcs.TryGetValue((v, qb, qa), out var back)) { var rev = new List<int>(back); rev.Reverse(); return rev; }
            var o = m.Verts[v];
            var da = m.Verts[qa] - o;
            var db = m.Verts[qb] - o;
            var pts = new List<int>();
            for (int k = 1; k < segments; k++)
            {
                // Arc points use sin/cos of a quarter turn, e.g. 2 segments put one point at 45
                // degrees.
                float t = (float)k / segments * MathF.PI * 0.5f;
                pts.Add(m.AddVertex(o + da * (1f - MathF.Sin(t)) + db * (1f - MathF.Cos(t))));
            }
            arcs[(v, qa, qb)] = pts;
            return pts;
        }
        bool HasArc(int v, int qa, int qb) => arcs.ContainsKey((v, qa, qb)) || arcs.ContainsKey((v, qb, qa));
        int OtherFace(int fi, int a, int b) => vf[a].Intersect(vf[b]).FirstOrDefault(g => g != fi, -1);
        int Orig(int x) => origOfCopy.TryGetValue(x, out int o) ? o : x;
        bool ShareSelectedEdge(int fa, int fb, int v)
        {
            foreach (var ek in sel)
            {
                if (!ek.Has(v)) continue;
                var common = vf[ek.A].Intersect(vf[ek.B]).ToList();
                if (common.Count == 2 && common.Contains(fa) && common.Contains(fb)) return true;
            }
            return false;
        }
        // One rail of a strip: q1, the arc (or the kept endpoint repeated), q2.
        List<int> Rail(int end, int q1, int q2)
        {
            var list = new List<int> { q1 };
            if (kept.Contains(end))
                for (int k = 1; k < segments; k++) list.Add(end);
            else list.AddRange(Arc(end, q1, q2));
            list.Add(q2);
            return list;
        }

        // Faces that still use an endpoint take the neighbouring faces' corner copies into their outline.
        for (int fi = 0; fi < faceCount; fi++)
        {
            var f = m.Faces[fi];
            int n = f.V.Length;
            var vs = new List<int>(); var uvs = new List<Vector2>(); var cols = new List<Vector4>();
            bool changed = false;
            void Put(int vert, int slot) { vs.Add(vert); uvs.Add(f.UV[slot]); cols.Add(f.Col[slot]); }
            for (int i = 0; i < n; i++)
            {
                int v = f.V[i];
                // Only corners that kept the original endpoint take in neighbours' copies.
                if (!endpoints.Contains(v) || copyOf.ContainsKey((fi, v))) { Put(v, i); continue; }
                int p = f.V[(i + n - 1) % n];
                int q = f.V[(i + 1) % n];
                int prevFace = OtherFace(fi, Orig(p), v);
                int nextFace = OtherFace(fi, v, Orig(q));
                if (kept.Contains(v))
                {
                    bool hasPrev = prevFace >= 0 && copyOf.ContainsKey((prevFace, v));
                    bool hasNext = nextFace >= 0 && copyOf.ContainsKey((nextFace, v));
                    if (hasPrev) Put(copyOf[(prevFace, v)], i);
                    Put(v, i);
                    if (hasNext) Put(copyOf[(nextFace, v)], i);
                    changed |= hasPrev | hasNext;
                }
                else
                {
                    bool any = false;
                    if (prevFace >= 0 && copyOf.TryGetValue((prevFace, v), out int pc)) { Put(pc, i); any = true; }
                    // Skips the next copy when it equals the one just added.
                    if (nextFace >= 0 && copyOf.TryGetValue((nextFace, v), out int nc) && (!any || nc != vs[vs.Count - 1]))
                    {
                        if (any && !sel.Contains(EdgeKey.Make(v, Orig(p))) && prevFace >= 0 && ShareSelectedEdge(prevFace, nextFace, v))
                            foreach (int a in Arc(v, vs[vs.Count - 1], nc)) Put(a, i);
                        Put(nc, i);
                        any = true;
                    }
                    if (!any) Put(v, i);
                    else changed = true;
                }
            }
            if (changed) { f.V = vs.ToArray(); f.UV = uvs.ToArray(); f.Col = cols.ToArray(); }
        }

        // One strip per selected edge between its two faces' corner copies.
        foreach (var e in sel)
        {
            var shared = vf[e.A].Intersect(vf[e.B]).ToList();
            if (shared.Count != 2) continue;
            int f0 = shared[0], f1 = shared[1];
            if (!copyOf.TryGetValue((f0, e.A), out int a0) || !copyOf.TryGetValue((f0, e.B), out int b0) ||
                !copyOf.TryGetValue((f1, e.A), out int a1) || !copyOf.TryGetValue((f1, e.B), out int b1)) continue;
            var face0 = m.Faces[f0];
            int ia = Array.IndexOf(face0.V, a0);
            // Orientation of the strip follows face0's direction along the edge.
            bool forward = face0.V[(ia + 1) % face0.V.Length] == b0;
            if (segments == 1)
            {
                var railA = kept.Contains(e.A) ? new List<int> { a0, e.A, a1 } : new List<int> { a0, a1 };
                var railB = kept.Contains(e.B) ? new List<int> { b0, e.B, b1 } : new List<int> { b0, b1 };
                var ring = forward ? railA.Concat(Enumerable.Reverse(railB)) : railB.Concat(Enumerable.Reverse(railA));
                var side = m.AddFace(ring.ToArray(), face0.MatId, 0u);
                for (int k = 0; k < side.Col.Length; k++) side.Col[k] = face0.Col[0];
            }
            else
            {
                var railA = Rail(e.A, a0, a1);
                var railB = Rail(e.B, b0, b1);
                for (int k = 0; k + 1 < railA.Count; k++)
                {
                    var quad = forward
                        ? m.AddFace(new[] { railB[k], railA[k], railA[k + 1], railB[k + 1] }, face0.MatId, 0u)
                        : m.AddFace(new[] { railA[k], railB[k], railB[k + 1], railA[k + 1] }, face0.MatId, 0u);
                    // Multi-segment strips get smoothing group 1 so the rounded profile shades
                    // smoothly.
                    quad.Smooth = segments > 1 ? 1u : 0u;
                    for (int c = 0; c < 4; c++) quad.Col[c] = face0.Col[0];
                }
            }
        }

        // Corner caps where two or more selected edges meet at a vertex that was not kept.
        foreach (int v in endpoints)
        {
            // Caps are only made where two or more selected edges meet and the vertex was not
            // kept.
            if (sel.Count(ek => ek.Has(v)) < 2 || kept.Contains(v)) continue;
            var ring = vf[v].Where(fi => copyOf.ContainsKey((fi, v))).Select(fi => copyOf[(fi, v)]).Distinct().ToList();
            if (ring.Count < 3) continue;
            var centre = Vector3.Zero;
            foreach (int r in ring) centre += m.Verts[r];
            centre /= ring.Count;
            var normal = Vector3.Zero;
            foreach (int fi in vf[v]) normal += m.FaceNormal(fi);
            if (normal.LengthSquared() < 1e-12f) continue;
            normal = Vector3.Normalize(normal);
            Triangulator.Basis(normal, out var u, out var w);
            float Angle(int x) => MathF.Atan2(Vector3.Dot(m.Verts[x] - centre, w), Vector3.Dot(m.Verts[x] - centre, u));
            // Cap corners are ordered by angle around the averaged normal.
            ring.Sort((x, y) => Angle(x).CompareTo(Angle(y)));
            if (segments > 1)
            {
                var withArcs = new List<int>();
                for (int k = 0; k < ring.Count; k++)
                {
                    int a = ring[k], b = ring[(k + 1) % ring.Count];
                    withArcs.Add(a);
                    if (HasArc(v, a, b)) withArcs.AddRange(Arc(v, a, b));
                }
                ring = withArcs;
            }
            var cap = m.AddFace(ring.ToArray(), m.Faces[vf[v][0]].MatId, 0u);
            for (int k = 0; k < cap.Col.Length; k++) cap.Col[k] = m.Faces[vf[v][0]].Col[0];
        }

        var created = new HashSet<int>(copyOf.Values);
        foreach (var arc in arcs.Values) foreach (int a in arc) created.Add(a);
        // Welding joins copies made independently from neighbouring faces at the same spot.
        WeldByDistance(m, 1e-5f, created);
        m.RemoveUnusedVertices();
        m.CleanFaces();
    }

    /// <summary>
    /// Remove two faces with the same corner count and join their outlines with a quad strip, using
    /// the rotation of the second face's reversed outline with the least total distance.
    /// </summary>
    public static bool BridgeFaces(PolyMesh m, int fa, int fb)
    {
        if (fa == fb || fa < 0 || fb < 0 || fa >= m.Faces.Count || fb >= m.Faces.Count) return false;
        var a = m.Faces[fa]; var b = m.Faces[fb];
        if (a.V.Length != b.V.Length) return false;

        int n = a.V.Length;
        // The second face is reversed so its outline runs opposite to the first, as a tube needs.
        var reversed = Enumerable.Reverse(b.V).ToArray();
        int bestShift = 0; float best = float.MaxValue;
        for (int shift = 0; shift < n; shift++)
        {
            float cost = 0f;
            for (int i = 0; i < n; i++)
                cost += Vector3.Distance(m.Verts[a.V[i]], m.Verts[reversed[(i + shift) % n]]);
            if (cost < best) { best = cost; bestShift = shift; }
        }

        int matId = a.MatId;
        var aPoints = a.V.ToArray();
        // Removed from the higher index down so the lower index stays valid.
        foreach (int drop in new[]{ fa, fb }.OrderByDescending(x => x)) m.Faces.RemoveAt(drop);

        for (int i = 0; i < n; i++)
        {
            int p = aPoints[i];
            int q = aPoints[(i + 1) % n];
            int pr = reversed[(i + bestShift) % n];
            int qr = reversed[(i + 1 + bestShift) % n];
            // Vertex indices were captured before removal, so removing faces does not affect them.
            m.AddFace(new[] { p, q, qr, pr }, matId);
        }
        return true;
    }

    /// <summary>
    /// Bridge two equal-length edge loops with a quad strip, using the orientation and rotation of the
    /// second loop with the least total distance; the strip is flipped to agree with a neighbour.
    /// </summary>
    public static bool BridgeLoops(PolyMesh m, ICollection<EdgeKey> edges)
    {
        var loops = SplitLoops(edges);
        // Two equal-length loops of three or more are required.
        if (loops.Count != 2 || loops[0].Count != loops[1].Count || loops[0].Count < 3)
            return false;
        var a = loops[0]; var b = loops[1];
        int n = a.Count;

        var reversed = Enumerable.Reverse(b).ToList();
        var best = (shifted: b, shift: 0, cost: float.MaxValue);
        foreach (var orientation in new[]{ b, reversed })
            for (int shift = 0; shift < n; shift++)
            {
                float cost = 0f;
                for (int i = 0; i < n; i++)
                    cost += Vector3.Distance(m.Verts[a[i]], m.Verts[orientation[(i + shift) % n]]);
                if (cost < best.cost) best = (orientation, shift, cost);
            }

        int mat = m.Faces.Count > 0 ? m.Faces[0].MatId : 0;
        var added = new List<Face>();
        for (int i = 0; i < n; i++)
        {
            int p = a[i];
            int q = a[(i + 1) % n];
            int pr = best.shifted[(i + best.shift) % n];
            int qr = best.shifted[(i + 1 + best.shift) % n];
            added.Add(m.AddFace(new[] { p, q, qr, pr }, mat));
        }

        // Keep shared normal sense with neighbours when we know one exists.
        var em = m.BuildEdgeMap();
        var first = added[0];
        var firstEdge = EdgeKey.Make(first.V[0], first.V[1]);
        if (em.TryGetValue(firstEdge, out var owners))
        {
            var other = owners.Select(i => m.Faces[i]).FirstOrDefault(f => !ReferenceEquals(f, first));
            if (other is not null)
            {
                int i0 = Array.IndexOf(other.V, first.V[0]);
                if (other.V[(i0 + 1) % other.V.Length] == first.V[1])
                    foreach (var f in added) f.Flip();
            }
        }
        return true;
    }

    public static List<List<int>> SplitLoops(IEnumerable<EdgeKey> edges)
    {
        var adj = new Dictionary<int, List<int>>();
        foreach (var e in edges)
        {
            if (!adj.TryGetValue(e.A, out var l1)) adj[e.A] = l1 = new List<int>(); l1.Add(e.B);
            if (!adj.TryGetValue(e.B, out var l2)) adj[e.B] = l2 = new List<int>(); l2.Add(e.A);
        }
        var seen = new HashSet<int>();
        var result = new List<List<int>>();
        foreach (int start in adj.Keys)
            if (!seen.Contains(start))
            {
                var loop = new List<int> { start };
                seen.Add(start);
                int prev = -1, cur = start;
                while (true)
                {
                    // Walks one chain; branches beyond the first free neighbour are left for later
                    // starts.
                    int nx = adj[cur].FirstOrDefault(x => x != prev && !seen.Contains(x), -1);
                    if (nx < 0) break;
                    loop.Add(nx); seen.Add(nx); prev = cur; cur = nx;
                }
                result.Add(loop);
            }
        return result;
    }

    /// <summary>
    /// Slice: cut every edge crossing the plane, split crossing faces along the new cuts, and return
    /// the new edges. <paramref name="faces"/> restricts the cut (null = all faces).
    /// </summary>
    public static HashSet<EdgeKey> Slice(PolyMesh m, Vector3 planePoint, Vector3 planeNormal, ISet<int>? faces = null)
    {
        planeNormal = Vector3.Normalize(planeNormal);
        var result = new HashSet<EdgeKey>();
        int origFaces = m.Faces.Count;
        float D(int v) => Vector3.Dot(m.Verts[v] - planePoint, planeNormal);

        // One new vertex per crossing edge, cut at the exact plane intersection.
        var newV = new Dictionary<EdgeKey, (int vi, float along, int lo)>();
        for (int fi = 0; fi < origFaces; fi++)
        {
            if (faces is not null && !faces.Contains(fi)) continue;
            var f = m.Faces[fi];
            int n = f.V.Length;
            for (int i = 0; i < n; i++)
            {
                int a = f.V[i], b = f.V[(i + 1) % n];
                float da = D(a), db = D(b);
                // Crossing requires one end clearly on each side, beyond 1e-5; points near the
                // plane do not make cuts.
                if (!(da > 1e-5f && db < -1e-5f || da < -1e-5f && db > 1e-5f)) continue;
                var ek = EdgeKey.Make(a, b);
                if (newV.ContainsKey(ek)) continue;
                // Parameter from a, e.g. da = 1 and db = -3 gives t = 0.25.
                float t = da / (da - db);
                newV[ek] = (m.AddVertex(Vector3.Lerp(m.Verts[a], m.Verts[b], t)), t, a);
            }
        }
        if (newV.Count == 0) return result;

        // Insert the cut vertices into every face that uses a cut edge (UVs/colours blended), so
        // neighbouring faces stay conforming and face indices don't change.
        for (int fi = 0; fi < origFaces; fi++)
        {
            var f = m.Faces[fi];
            int n = f.V.Length;
            bool touched = false;
            for (int i = 0; i < n && !touched; i++) touched = newV.ContainsKey(EdgeKey.Make(f.V[i], f.V[(i + 1) % n]));
            if (!touched) continue;
            var vi = new List<int>();
            var uv = new List<Vector2>();
            var col = new List<Vector4>();
            var col1 = f.Col1 is not null ? new List<Vector4>() : null;
            for (int i = 0; i < n; i++)
            {
                int j = (i + 1) % n;
                vi.Add(f.V[i]); uv.Add(f.UV[i]); col.Add(f.Col[i]); col1?.Add(f.Col1![i]);
                if (!newV.TryGetValue(EdgeKey.Make(f.V[i], f.V[j]), out var nv)) continue;
                // t is measured from the stored start vertex, so it flips when this face runs the
                // other way.
                float t = nv.lo == f.V[i] ? nv.along : 1 - nv.along;
                vi.Add(nv.vi);
                uv.Add(Vector2.Lerp(f.UV[i], f.UV[j], t));
                col.Add(Vector4.Lerp(f.Col[i], f.Col[j], t));
                col1?.Add(Vector4.Lerp(f.Col1![i], f.Col1[j], t));
            }
            f.V = vi.ToArray(); f.UV = uv.ToArray(); f.Col = col.ToArray();
            if (col1 is not null) f.Col1 = col1.ToArray();
        }

        for (int fi = 0; fi < origFaces; fi++)
        {
            if (faces is not null && !faces.Contains(fi)) continue;
            var f = m.Faces[fi];
            int n = f.V.Length;
            var d = new float[n];
            // Near-plane distances snap to 0 so the inserted cut vertices count as on the plane.
            for (int i = 0; i < n; i++) d[i] = MathF.Abs(D(f.V[i])) <= 1e-5f ? 0f : D(f.V[i]);
            int runs = 0, last = 0, first = 0;
            for (int i = 0; i < n; i++)
            {
                int s = Math.Sign(d[i]);
                if (s == 0) continue;
                if (first == 0) first = s;
                else if (s != last) runs++;
                last = s;
            }
            // Counts sign runs cyclically; exactly two means the face crosses the plane once.
            if (first != 0 && last != first) runs++;
            if (runs != 2) continue;

            var idxA = new List<int>();
            var idxB = new List<int>();
            for (int i = 0; i < n; i++)
            {
                // On-plane corners go into both halves, which then share the cut edge.
                if (d[i] >= 0) idxA.Add(i);
                if (d[i] <= 0) idxB.Add(i);
            }
            if (idxA.Count < 3 || idxB.Count < 3) continue;
            Face piece(List<int> idx) => new(idx.Select(i => f.V[i]).ToArray(), f.MatId, f.Smooth)
            {
                UV = idx.Select(i => f.UV[i]).ToArray(),
                Col = idx.Select(i => f.Col[i]).ToArray(),
                Col1 = f.Col1 is null ? null : idx.Select(i => f.Col1![i]).ToArray()
            };

            m.Faces[fi] = piece(idxA);
            m.Faces.Add(piece(idxB));

            var cutVerts = Enumerable.Range(0, n).Where(i => d[i] == 0f).Select(i => f.V[i]).Distinct().ToList();
            // A cut edge is reported only when exactly two on-plane corners exist.
            if (cutVerts.Count == 2)
                result.Add(EdgeKey.Make(cutVerts[0], cutVerts[1]));
        }
        return result;
    }

    /// <summary>Cheap equality comparer for packed cell keys.</summary>
    internal sealed class LongKey : IEqualityComparer<long>
    {
        public static readonly LongKey I = new LongKey();

        public bool Equals(long a, long b) => a == b;

        public int GetHashCode(long x)
        {
            // Multiplicative hash spreads packed cell keys whose low bits often match.
            ulong h = unchecked((ulong)x * 0x9E3779B97F4A7C15UL);
            return (int)(h >> 32) ^ (int)h;
        }
    }
}
