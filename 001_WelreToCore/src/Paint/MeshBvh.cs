using System.Numerics;
using WelreTo.Core.Mesh;

namespace WelreTo.Core.Paint;

/// <summary>
/// Ray queries against the poly-mesh's triangulated surface, with the vertices placed by the
/// given model matrix. Median-split binary BVH,
/// iterative for safety. Per-vertex normals are area-weighted from the source faces, so faceted imported meshes interpolate smoothly when textured while the geometry itself is untouched.
/// </summary>
public sealed class MeshBvh {
    /// <summary>
    /// One ray hit. T, U and V stay in the space of the ray passed to Trace, and the weight of A is
    /// 1 - U - V.
    /// </summary>
    public struct Hit {
        public float T, U, V; // T: distance; U/V: barycentric weights of B and C
        public int Tri;
    }

    /// <summary>
    /// Flat per-triangle arrays indexed by triangle number. A triangle's corners, normals, UVs and
    /// colours share one index across every array.
    /// </summary>
    Vector3[] A, B, C, NA, NB, NC;
    Vector2[] UA, UB, UC;   // per-vertex UV0, interpolated so painting lands where you see it
    Vector4[] CA, CB, CC;
    /// <summary>
    /// VA/VB/VC index the source mesh vertices, so per-vertex data built before Build can still be
    /// sampled after the mesh is dropped.
    /// </summary>
    int[] Mat, VA, VB, VC;  // per triangle: source slot + the three source vertex indices
    Node[] nodes;
    int[] tris;

    /// <summary>
    /// Length of the root box's diagonal in transformed space. It stays 0 when the mesh has no
    /// triangles.
    /// </summary>
    public float Diagonal { get; private set; }

    public static MeshBvh Build(PolyMesh m, Matrix4x4 xf) {
        // Per-vertex normals from the faces that share them (needs the source mesh, gone after).
        var vn = new Vector3[m.Verts.Count];
        // The normal is weighted by face area, so large faces dominate. The 1e-8 floor keeps a
        // zero-area face from dropping out entirely.
        foreach (var f in m.Faces) {
            var n = m.FaceNormal(f) * MathF.Max(m.FaceArea(f), 1e-8f);
            foreach (var v in f.V) vn[v] += n;
        }
        // Normals use the inverse-transpose so non-uniform scale keeps them perpendicular. A
        // singular matrix falls back to identity rather than failing.
        var inv = Matrix4x4.Invert(xf, out var invB) ? Matrix4x4.Transpose(invB) : Matrix4x4.Identity;
        Vector3 P(int v) => Vector3.Transform(m.Verts[v], xf);
        Vector3 N(int v) {
            var n = Vector3.TransformNormal(vn[v], inv);
            // A vertex whose summed normal cancels out, or that no face uses, gets +Z instead of a
            // NaN from normalising zero.
            return n.LengthSquared() > 1e-20f ? Vector3.Normalize(n) : Vector3.UnitZ;
        }
        var b = new MeshBvh();
        var A_ = new List<Vector3>(); var B_ = new List<Vector3>(); var C_ = new List<Vector3>();
        var NA_ = new List<Vector3>(); var NB_ = new List<Vector3>(); var NC_ = new List<Vector3>();
        var UA_ = new List<Vector2>(); var UB_ = new List<Vector2>(); var UC_ = new List<Vector2>();
        var CA_ = new List<Vector4>(); var CB_ = new List<Vector4>(); var CC_ = new List<Vector4>();
        var Mat_ = new List<int>();
        var VA_ = new List<int>(); var VB_ = new List<int>(); var VC_ = new List<int>();
        foreach (var f in m.Faces) {
            // Each face is split into triangles that carry the face's own corner indices. UV and
            // colour are read per face corner, so seams keep their split values.
            foreach (var (a, v1, c2) in Triangulator.Triangulate(m, f)) {
                A_.Add(P(f.V[a])); B_.Add(P(f.V[v1])); C_.Add(P(f.V[c2]));
                NA_.Add(N(f.V[a])); NB_.Add(N(f.V[v1])); NC_.Add(N(f.V[c2]));
                UA_.Add(f.UV[a]); UB_.Add(f.UV[v1]); UC_.Add(f.UV[c2]);
                CA_.Add(f.Col[a]); CB_.Add(f.Col[v1]); CC_.Add(f.Col[c2]);
                Mat_.Add(f.MatId);
                VA_.Add(f.V[a]); VB_.Add(f.V[v1]); VC_.Add(f.V[c2]);
            }
        }
        b.A = A_.ToArray(); b.B = B_.ToArray(); b.C = C_.ToArray();
        b.NA = NA_.ToArray(); b.NB = NB_.ToArray(); b.NC = NC_.ToArray();
        b.UA = UA_.ToArray(); b.UB = UB_.ToArray(); b.UC = UC_.ToArray();
        b.CA = CA_.ToArray(); b.CB = CB_.ToArray(); b.CC = CC_.ToArray();
        b.Mat = Mat_.ToArray();
        b.VA = VA_.ToArray(); b.VB = VB_.ToArray(); b.VC = VC_.ToArray();
        // tris is a permutation of triangle numbers. BuildNode reorders it so each leaf owns a
        // contiguous range.
        b.tris = [.. Enumerable.Range(0, b.A.Length)];
        var nodeList = new List<Node>();
        // With no triangles there are no nodes, and Trace then returns false at once.
        if (b.A.Length > 0) b.BuildNode(nodeList, 0, b.tris.Length);
        b.nodes = [.. nodeList];
        if (b.nodes.Length > 0) b.Diagonal = (b.nodes[0].Max - b.nodes[0].Min).Length();
        return b;
    }

    struct Node { public Vector3 Min, Max; public int Left, Right, Start, Count; }

    /// <summary>
    /// Appends the node before its children, so a parent always precedes them and the root is
    /// always index 0.
    /// </summary>
    int BuildNode(List<Node> list, int start, int count) {
        var bmin = new Vector3(float.MaxValue); var bmax = new Vector3(float.MinValue);
        for (int i = start; i < start + count; i++) {
            int t = tris[i];
            bmin = Vector3.Min(bmin, Vector3.Min(A[t], Vector3.Min(B[t], C[t])));
            bmax = Vector3.Max(bmax, Vector3.Max(A[t], Vector3.Max(B[t], C[t])));
        }
        int idx = list.Count;
        list.Add(new Node { Min = bmin, Max = bmax, Left = -1, Right = -1, Start = start, Count = count });
        // Four or fewer triangles make a leaf. Count holds the triangles for leaves and is zeroed
        // for inner nodes.
        if (count <= 4) return idx;
        // Median split on the longest axis (precomputed centroids keep it O(n log n)).
        var d = bmax - bmin;
        // Ties go to the later axis: an equal X and Y with Z smaller picks Y, and a fully equal
        // box picks Z.
        int axis = d.X > d.Y ? (d.X > d.Z ? 0 : 2) : (d.Y > d.Z ? 1 : 2);
        var cent = new float[count];
        var order = new int[count];
        for (int i = 0; i < count; i++) {
            order[i] = tris[start + i];
            // The sum of the three corners is three times the centroid. Only the ordering matters,
            // so the division is skipped.
            var c = A[order[i]] + B[order[i]] + C[order[i]];
            cent[i] = axis == 0 ? c.X : axis == 1 ? c.Y : c.Z;
        }
        // Sorting sorts order by the centroid keys, then writes it back into this node's range.
        // Splitting at count/2 keeps both halves non-empty.
        Array.Sort(cent, order);
        Array.Copy(order, 0, tris, start, count);
        int half = count / 2;
        int l = BuildNode(list, start, half);
        int r = BuildNode(list, start + half, count - half);
        // Node is a struct, so it must be copied out, edited and written back into the list.
        var nd = list[idx]; nd.Left = l; nd.Right = r; nd.Count = 0; list[idx] = nd;
        return idx;
    }

    /// <summary>Nearest hit along the ray (origin, dir normalised), within maxDist (model units).</summary>
    public bool Closest(Vector3 o, Vector3 d, float maxDist, out Hit hit) => Trace(o, d, maxDist, false, out hit);

    /// <summary>Any hit at all (for shadows / occlusion).</summary>
    public bool Any(Vector3 o, Vector3 d, float maxDist) => Trace(o, d, maxDist, true, out _);

    bool Trace(Vector3 o, Vector3 d, float maxDist, bool any, out Hit hit) {
        // hit.T starts at maxDist and shrinks with each closer hit. This also narrows the box test
        // so farther boxes get skipped.
        hit = default; hit.T = maxDist;
        bool found = false;
        if (nodes.Length == 0) return false;
        // Near-zero direction components are replaced by 1e-12 before inverting, which keeps
        // infinities and NaNs out of the slab test.
        var invD = new Vector3(1f / (MathF.Abs(d.X) > 1e-12f ? d.X : 1e-12f),
                               1f / (MathF.Abs(d.Y) > 1e-12f ? d.Y : 1e-12f),
                               1f / (MathF.Abs(d.Z) > 1e-12f ? d.Z : 1e-12f));
        // Fixed 64-entry stack on the stack frame, with no heap allocation per ray.
        Span<int> stack = stackalloc int[64];
        int sp = 0;
        stack[sp++] = 0;
        while (sp > 0) {
            var n = nodes[stack[--sp]];
            // Ray/AABB slab test against the current best distance.
            var t1 = (n.Min - o) * invD; var t2 = (n.Max - o) * invD;
            var tmin = Vector3.Min(t1, t2); var tmax = Vector3.Max(t1, t2);
            // tnear is clamped to 0, so boxes entirely behind the origin get rejected.
            float tnear = MathF.Max(MathF.Max(tmin.X, tmin.Y), MathF.Max(tmin.Z, 0));
            float tfar = MathF.Min(MathF.Min(tmax.X, tmax.Y), MathF.Min(tmax.Z, hit.T));
            if (tnear > tfar) continue;
            // Left < 0 marks a leaf, as set at creation.
            if (n.Left < 0) {
                for (int i = n.Start; i < n.Start + n.Count; i++) {
                    int t = tris[i];
                    var e1 = B[t] - A[t]; var e2 = C[t] - A[t];
                    var p = Vector3.Cross(d, e2);
                    float det = Vector3.Dot(e1, p);
                    // Möller–Trumbore intersection. A near-zero determinant means the ray runs
                    // parallel to the triangle plane. Both windings are hit, since only the
                    // magnitude is tested.
                    if (MathF.Abs(det) < 1e-14f) continue;
                    float inv = 1f / det;
                    var s = o - A[t];
                    float u = Vector3.Dot(s, p) * inv;
                    if (u < 0 || u > 1) continue;
                    var q = Vector3.Cross(s, e1);
                    float v = Vector3.Dot(d, q) * inv;
                    if (v < 0 || u + v > 1) continue;
                    float dist = Vector3.Dot(e2, q) * inv;
                    // The 1e-6 minimum keeps a ray cast from a surface point from hitting its own
                    // triangle.
                    if (dist <= 1e-6f || dist >= hit.T) continue;
                    hit = new Hit { T = dist, U = u, V = v, Tri = t };
                    found = true;
                    // For occlusion queries the first hit in range is enough, so traversal stops
                    // without finding the nearest.
                    if (any) return true;
                }
            } else {
                if (sp < 62) { stack[sp++] = n.Left; stack[sp++] = n.Right; }
            }
        }
        return found;
    }

    /// <summary>Interpolated smooth normal (model space, unit) at a hit.</summary>
    public Vector3 NormalAt(Hit h) {
        float w = 1 - h.U - h.V;
        var n = NA[h.Tri] * w + NB[h.Tri] * h.U + NC[h.Tri] * h.V;
        // When the interpolated normals cancel, this falls back to the geometric face normal. That
        // normal follows the A-B-C winding.
        return n.LengthSquared() > 1e-20f ? Vector3.Normalize(n) : Vector3.Normalize(Vector3.Cross(B[h.Tri] - A[h.Tri], C[h.Tri] - A[h.Tri]));
    }

    /// <summary>Interpolate a per-source-vertex value to a hit (bake target sampling).</summary>
    public float Interpolate(Hit h, float[] perVertex)
        => perVertex[VA[h.Tri]] * (1 - h.U - h.V) + perVertex[VB[h.Tri]] * h.U + perVertex[VC[h.Tri]] * h.V;

    /// <summary>Material slot + interpolated UV0 + colour at a hit, for a single texture-backed sample.</summary>
    public (int Mat, Vector2 UV, Vector4 Col) Surface(Hit h) {
        float w = 1 - h.U - h.V;
        int t = h.Tri;
        // UV and colour use the same weights as the normal, so a hit samples the texel under that
        // exact point.
        return (Mat[t], UA[t] * w + UB[t] * h.U + UC[t] * h.V, CA[t] * w + CB[t] * h.U + CC[t] * h.V);
    }
}
