using System.Numerics;

namespace WelreTo.Core.Mesh;

/// <summary>
/// n-gon mesh. Vertices share positions, faces keep their own UVs/colours per corner
/// (vertex attributes are stored per face corner like Blender's loop data, since GTA5
/// vertices can hold multiple UV sets and the engine interpolates per triangle corner).
/// </summary>
public sealed class PolyMesh
{
    public List<Vector3> Verts = new();
    public List<Face> Faces = new();

    public static readonly Vector4 DefaultColour = new(0, 1, 0, 1);

    public int AddVertex(Vector3 p) { Verts.Add(p); return Verts.Count - 1; }

    public Face AddFace(int[] v, int matId = 0, uint smooth = 0)
    {
        var f = new Face(v, matId, smooth);
        Faces.Add(f);
        return f;
    }

    public PolyMesh Clone()
    {
        var m = new PolyMesh { Verts = new List<Vector3>(Verts) };
        int n = Faces.Count;
        // Small meshes are cloned serially. Larger ones are cloned in 8192-face chunks, e.g. 20000
        // faces give 3 chunks.
        if (n < 20_000) { m.Faces = new List<Face>(n); foreach (var f in Faces) m.Faces.Add(f.Clone()); return m; }
        // chunks write disjoint indices so order is kept
        var src = Faces; var arr = new Face[n];
        System.Threading.Tasks.Parallel.For(0, (n + 8191) / 8192, c =>
        { int end = Math.Min(n, (c + 1) * 8192); for (int i = c * 8192; i < end; i++) arr[i] = src[i].Clone(); });
        m.Faces = new List<Face>(arr);
        return m;
    }

    public Vector3 FaceNormal(int f) => FaceNormal(Faces[f]);

    /// <summary>Newell's method; robust for n-gons and concave faces.</summary>
    public Vector3 FaceNormal(Face f)
    {
        float nx = 0, ny = 0, nz = 0;
        int n = f.V.Length;
        for (int i = 0; i < n; i++)
        {
            var a = Verts[f.V[i]];
            var b = Verts[f.V[(i + 1) % n]];
            // Newell sums stay stable for non-planar and concave loops. The sign follows the
            // winding.
            nx += (a.Y - b.Y) * (a.Z + b.Z);
            ny += (a.Z - b.Z) * (a.X + b.X);
            nz += (a.X - b.X) * (a.Y + b.Y);
        }
        var v = new Vector3(nx, ny, nz);
        float l = v.Length();
        // A degenerate face with near-zero length falls back to +Z instead of dividing by zero.
        return l > 1e-12f ? v / l : Vector3.UnitZ;
    }

    public float FaceArea(Face f)
    {
        var sum = Vector3.Zero;
        int n = f.V.Length;
        for (int i = 0; i < n; i++)
            sum += Vector3.Cross(Verts[f.V[i]], Verts[f.V[(i + 1) % n]]);
        return sum.Length() * 0.5f;
    }

    public Vector3 FaceCenter(int f) => FaceCenter(Faces[f]);
    public Vector3 FaceCenter(Face f)
    {
        var c = Vector3.Zero;
        foreach (var v in f.V) c += Verts[v];
        // Averages corner positions, so a vertex repeated in a face is weighted twice.
        return c / f.V.Length;
    }

    public IEnumerable<EdgeKey> FaceEdges(Face f)
    {
        for (int i = 0; i < f.V.Length; i++)
            yield return EdgeKey.Make(f.V[i], f.V[(i + 1) % f.V.Length]);
    }

    public Dictionary<EdgeKey, List<int>> BuildEdgeMap()
    {
        var map = new Dictionary<EdgeKey, List<int>>();
        for (int fi = 0; fi < Faces.Count; fi++)
        {
            var f = Faces[fi];
            for (int i = 0; i < f.V.Length; i++)
            {
                var e = EdgeKey.Make(f.V[i], f.V[(i + 1) % f.V.Length]);
                // The key comes from EdgeKey.Make for both winding directions of a side. Each list
                // usually holds the two faces sharing that edge, hence the capacity of 2.
                if (!map.TryGetValue(e, out var l)) map[e] = l = new List<int>(2);
                l.Add(fi);
            }
        }
        return map;
    }

    public List<EdgeKey> AllEdges() => BuildEdgeMap().Keys.ToList();

    /// <summary>
    /// Every edge once: a face side running from a lower to a higher vertex index is always
    /// kept, one running the other way only when no face holds the opposite side
    /// </summary>
    public EdgeKey[] DrawEdges()
    {
        var (start, idx) = BuildVertexFacesPacked();
        var parts = new System.Collections.Concurrent.ConcurrentBag<List<EdgeKey>>();
        // Each worker fills its own list and hands it to the bag when it finishes. Edge order in
        // the result therefore varies from run to run.
        System.Threading.Tasks.Parallel.For(0, Faces.Count,
            () => new List<EdgeKey>(),
            (fi, _, acc) =>
            {
                var fv = Faces[fi].V;
                int n = fv.Length;
                for (int i = 0; i < n; i++)
                {
                    int a = fv[i], b = fv[(i + 1) % n];
                    if (a == b) continue;
                    if (a < b) { acc.Add(new EdgeKey(a, b)); continue; }
                    bool shared = false;
                    // Looks only at faces touching b, using the packed adjacency, for one whose
                    // side runs b to a. If one exists, that face emits the edge itself because a <
                    // b there, so this face skips it.
                    for (int k = start[b]; k < start[b + 1] && !shared; k++)
                    {
                        var ov = Faces[idx[k]].V;
                        int m = ov.Length;
                        for (int j = 0; j < m; j++)
                            if (ov[j] == b && ov[(j + 1) % m] == a) { shared = true; break; }
                    }
                    if (!shared) acc.Add(new EdgeKey(b, a));
                }
                return acc;
            },
            acc => parts.Add(acc));
        var result = new EdgeKey[parts.Sum(p => p.Count)];
        int at = 0;
        foreach (var p in parts) { p.CopyTo(result, at); at += p.Count; }
        return result;
    }

    /// <summary>
    /// CSR flat vertex-to-face adjacency built in three linear sweeps
    /// </summary>
    public (int[] Start, int[] Faces) BuildVertexFacesPacked()
    {
        // start[v]..start[v+1] is the slice of idx holding faces that use vertex v. The array is
        // one longer than the vertex count so the last slice has an end. Counts go into v+1, and
        // the prefix sum turns them into offsets, e.g. counts [2,1,3] give start [0,2,3,6].
        var start = new int[Verts.Count + 1];
        foreach (var f in Faces) foreach (var v in f.V) start[v + 1]++;
        for (int i = 0; i < Verts.Count; i++) start[i + 1] += start[i];
        var idx = new int[start[Verts.Count]];
        // fill is a write cursor per vertex. start must stay untouched because it is returned.
        var fill = (int[])start.Clone();
        for (int fi = 0; fi < Faces.Count; fi++)
            foreach (var v in Faces[fi].V) idx[fill[v]++] = fi;
        return (start, idx);
    }

    public List<int>[] BuildVertexFaces()
    {
        var adj = new List<int>[Verts.Count];
        for (int i = 0; i < adj.Length; i++) adj[i] = new List<int>(4);
        for (int fi = 0; fi < Faces.Count; fi++)
            foreach (var v in Faces[fi].V) adj[v].Add(fi);
        return adj;
    }

    /// <summary>Drops vertices no face references and reindexes. Returns old->new map (-1 = removed).</summary>
    public int[] RemoveUnusedVertices()
    {
        var used = new bool[Verts.Count];
        foreach (var f in Faces) foreach (var v in f.V) used[v] = true;
        var map = new int[Verts.Count];
        var newVerts = new List<Vector3>(Verts.Count);
        for (int i = 0; i < Verts.Count; i++)
        {
            if (used[i]) { map[i] = newVerts.Count; newVerts.Add(Verts[i]); }
            else map[i] = -1;
        }
        Verts = newVerts;
        // Faces are tracked by reference so a Face object held twice in the list is remapped only
        // once. Remapping an already remapped index would corrupt it.
        var seen = new HashSet<Face>(ReferenceEqualityComparer.Instance);
        foreach (var f in Faces)
        {
            if (!seen.Add(f)) continue;
            for (int k = 0; k < f.V.Length; k++) f.V[k] = map[f.V[k]];
        }
        return map;
    }

    /// <summary>
    /// Removes faces a GTA5 bound would reject. Triangles and quads with distinct vertices
    /// are kept as they are. Otherwise a consecutive duplicate is dropped by shortening the
    /// face, a face with fewer than 3 distinct vertices is removed, and a face that repeats
    /// a vertex - e.g. [5,12,13,12,7] - is split at the repeat, dropping any piece with
    /// fewer than 3 corners
    /// </summary>
    public void CleanFaces()
    {
        var keep = new List<Face>(Faces.Count);
        foreach (var f in Faces)
        {
            var c = f.V;
            if (c.Length == 3 && c[0] != c[1] && c[1] != c[2] && c[0] != c[2]) { keep.Add(f); continue; }
            if (c.Length == 4 && c[0] != c[1] && c[0] != c[2] && c[0] != c[3]
                              && c[1] != c[2] && c[1] != c[3] && c[2] != c[3]) { keep.Add(f); continue; }
            var nv = new List<int>(f.V.Length);
            var nu = new List<Vector2>();
            var nc = new List<Vector4>();
            for (int i = 0; i < f.V.Length; i++)
                if (nv.Count == 0 || nv[^1] != f.V[i]) { nv.Add(f.V[i]); nu.Add(f.UV[i]); nc.Add(f.Col[i]); }
            // Removes a closing duplicate where the last corner equals the first. It loops because
            // several trailing copies can collapse into the first corner.
            while (nv.Count > 1 && nv[0] == nv[^1]) { nv.RemoveAt(nv.Count - 1); nu.RemoveAt(nu.Count - 1); nc.RemoveAt(nc.Count - 1); }
            // A face with under 3 distinct vertices has no area. It is dropped rather than split.
            if (nv.Distinct().Count() < 3) continue;
            if (nv.Count == f.V.Length && !RepeatsVertex(f.V)) { keep.Add(f); continue; }

            // split at the first repeated vertex; recurse so each half is rechecked
            bool first = true;
            foreach (var (v, uv, col) in SplitPinched(nv, nu, nc))
            {
                if (v.Count < 3) continue;
                // The first surviving piece reuses the original Face object, keeping its material
                // and smoothing. Later pieces are clones.
                var g = first ? f : f.Clone();
                first = false;
                g.V = v.ToArray(); g.UV = uv.ToArray(); g.Col = col.ToArray();
                // Secondary UV and colour sets are cleared, since their per-corner arrays no
                // longer match the rebuilt corners.
                g.Col1 = null; g.UV1 = null;
                keep.Add(g);
            }
        }
        Faces = keep;
    }

    /// <summary>
    /// Recursively splits a corner loop at its first repeated vertex. For [5,12,13,12,7], i=1 and
    /// j=3 give piece [12,13] and piece [12,7,5], the second wrapping past the end. Each piece is
    /// split again until no vertex repeats. Pieces are yielded in order, and the caller drops any
    /// with fewer than 3 corners.
    /// </summary>
    private static IEnumerable<(List<int> V, List<Vector2> UV, List<Vector4> Col)> SplitPinched(
        List<int> v, List<Vector2> uv, List<Vector4> col)
    {
        for (int i = 0; i < v.Count; i++)
        for (int j = i + 1; j < v.Count; j++)
        {
            if (v[i] != v[j]) continue;
            var av = v.GetRange(i, j - i);
            var auv = uv.GetRange(i, j - i);
            var ac = col.GetRange(i, j - i);
            // The second piece starts at the repeat and wraps around to just before i, so it keeps
            // the loop's original winding.
            var bv = v.Skip(j).Concat(v.Take(i)).ToList();
            var buv = uv.Skip(j).Concat(uv.Take(i)).ToList();
            var bc = col.Skip(j).Concat(col.Take(i)).ToList();
            foreach (var r in SplitPinched(av, auv, ac)) yield return r;
            foreach (var r in SplitPinched(bv, buv, bc)) yield return r;
            yield break;
        }
        yield return (v, uv, col);
    }

    public (Vector3 Min, Vector3 Max) Bounds()
    {
        // An empty mesh returns a zero box rather than inverted MaxValue/MinValue bounds.
        if (Verts.Count == 0) return (Vector3.Zero, Vector3.Zero);
        var mn = new Vector3(float.MaxValue);
        var mx = new Vector3(float.MinValue);
        foreach (var v in Verts) { mn = Vector3.Min(mn, v); mx = Vector3.Max(mx, v); }
        return (mn, mx);
    }

    public bool IsClosedManifold(out string problem)
    {
        // directed edge count of 1 means a face goes the wrong way or an edge is open
        var dir = new Dictionary<(int, int), int>();
        foreach (var f in Faces)
            for (int i = 0; i < f.V.Length; i++)
            {
                var key = (f.V[i], f.V[(i + 1) % f.V.Length]);
                // Counts are per directed side. In a closed, consistently wound mesh each side
                // appears once, and its reverse appears once too.
                dir[key] = dir.TryGetValue(key, out int c) ? c + 1 : 1;
            }
        foreach (var kv in dir)
        {
            if (kv.Value > 1) { problem = $"edge {kv.Key} used twice in the same direction"; return false; }
            if (!dir.ContainsKey((kv.Key.Item2, kv.Key.Item1))) { problem = $"open edge {kv.Key}"; return false; }
        }
        problem = null;
        return true;
    }

    /// <summary>Every face has at least 3 distinct vertices and attribute arrays line up.</summary>
    public void Validate()
    {
        for (int i = 0; i < Faces.Count; i++)
        {
            var f = Faces[i];
            if (f.V.Length < 3) throw new InvalidOperationException($"face {i} has {f.V.Length} vertices");
            if (f.UV.Length != f.V.Length || f.Col.Length != f.V.Length)
                throw new InvalidOperationException($"face {i} attribute count mismatch");
            // Mismatched secondary sets are dropped instead of rejected. This makes Validate
            // change the mesh.
            if (f.Col1 != null && f.Col1.Length != f.V.Length) f.Col1 = null;
            if (f.UV1 != null && f.UV1.Length != f.V.Length) f.UV1 = null;
            foreach (var v in f.V) if (v < 0 || v >= Verts.Count) throw new InvalidOperationException($"face {i} references vertex {v}");
            if (RepeatsVertex(f.V)) throw new InvalidOperationException($"face {i} repeats a vertex");
        }
    }

    // pairwise scan for small faces; larger n-gons compare a HashSet's count with the length
    private static bool RepeatsVertex(int[] v)
    {
        int n = v.Length;
        // At 16 corners or fewer, the pairwise scan with at most 120 comparisons avoids allocating
        // a HashSet.
        if (n <= 16)
        {
            for (int i = 0; i < n; i++)
                for (int j = i + 1; j < n; j++)
                    if (v[i] == v[j]) return true;
            return false;
        }
        return new HashSet<int>(v).Count != n;
    }

    /// <summary>Appends another mesh and returns the index of its first face.</summary>
    public int Append(PolyMesh other)
    {
        int voff = Verts.Count;
        int foff = Faces.Count;
        Verts.AddRange(other.Verts);
        foreach (var f in other.Faces)
        {
            var g = f.Clone();
            // Indices are shifted by the old vertex count so they point at the appended copies of
            // the other mesh's vertices.
            for (int i = 0; i < g.V.Length; i++) g.V[i] += voff;
            Faces.Add(g);
        }
        return foff;
    }

    public void Transform(Matrix4x4 m)
    {
        for (int i = 0; i < Verts.Count; i++) Verts[i] = Vector3.Transform(Verts[i], m);
        // a mirror flips winding, which would make every face face inwards
        if (m.GetDeterminant() < 0)
            foreach (var f in Faces) f.Flip();
    }

    public void SetAllMaterial(int matId) { foreach (var f in Faces) f.MatId = matId; }

    public void SetAllColour(Vector4 c)
    {
        foreach (var f in Faces)
            for (int i = 0; i < f.Col.Length; i++) f.Col[i] = c;
    }

    public int TriangleCount
    {
        // This fan count assumes every face has at least 3 corners. A face with fewer would
        // subtract from the total.
        get { int n = 0; foreach (var f in Faces) n += f.V.Length - 2; return n; }
    }
}
