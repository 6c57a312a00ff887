/*
 * Reduces a polygon mesh to about a given fraction of its triangle count. Faces are split into
 * triangles that keep per-corner UVs and colours, and every vertex gets a list of its triangles
 * and an area-weighted quadric. Vertices on edges used by a single triangle, or touching more than
 * one material, are locked. Candidate edge collapses are then popped from a min-priority queue
 * ordered by quadric error. Entries whose vertex versions have changed are skipped, and collapses
 * that would flip or flatten a neighbour are refused. The surviving triangles are written to a new
 * PolyMesh that holds only the vertices they use.
 */
using System.Numerics;

namespace WelreTo.Core.Mesh;

/// <summary>
/// Polygon-budget decimation — Garland &amp; Heckbert 1997 quadric error metrics.
///
/// Approach: triangulate the faces to a temporary tri mesh, collapse edges
/// in order of ascending quadric cost until the triangle budget is met, then
/// emit the surviving triangles.
///
/// Boundary edges are locked (a collapse anywhere on them opens a seam), and
/// so are vertices shared between materials.
/// </summary>
public static class MeshSimplify
{
    /// <summary>Symmetric 4x4 plane quadric. A point's error is v'Qv.</summary>
    private struct Quadric
    {
        public double A, B, C, D, E, F, G, H, I, J;
        /// <summary>
        /// For a plane n·p + d = 0 with unit n, Eval gives w times the squared distance; e.g.
        /// n=(0,0,1), d=-2, w=1 gives H=1, I=-2, J=4, so a point at z=5 scores 25-20+4 = 9.
        /// </summary>
        public static Quadric Plane(Vector3 n, float d, double w)
        {
            double x = n.X, y = n.Y, z = n.Z, e = d;
            return new()
            {
                A = x * x * w, B = x * y * w, C = x * z * w, D = x * e * w,
                E = y * y * w, F = y * z * w, G = y * e * w,
                H = z * z * w, I = z * e * w,
                J = e * e * w,
            };
        }

        public static Quadric operator +(in Quadric q, in Quadric r) => new()
        {
            A = q.A + r.A, B = q.B + r.B, C = q.C + r.C, D = q.D + r.D,
            E = q.E + r.E, F = q.F + r.F, G = q.G + r.G,
            H = q.H + r.H, I = q.I + r.I,
            J = q.J + r.J,
        };

        public double Eval(Vector3 v)
        {
            double x = v.X, y = v.Y, z = v.Z;
            // Off-diagonal terms are doubled because each appears twice in v'Qv with v = (x, y, z,
            // 1).
            return A * x * x + 2 * B * x * y + 2 * C * x * z + 2 * D * x
                 + E * y * y + 2 * F * y * z + 2 * G * y
                 + H * z * z + 2 * I * z
                 + J;
        }
    }

    private sealed class Tri
    {
        public int[] V = new int[3];
        public Vector2[] UV = new Vector2[3];
        public Vector4[] Col = new Vector4[3];
        public int Mat;
        public uint Smooth;
        public bool Dead;
    }

    public static PolyMesh Decimate(PolyMesh src, float ratio)
    {
        // A ratio of zero or less still keeps 1%, and anything above 1 means no reduction.
        ratio = Math.Clamp(ratio, 0.01f, 1f);

        var pos = new List<Vector3>(src.Verts);
        var tris = new List<Tri>();

        // Triangulate. Winding is preserved so normals stay correct.
        foreach (var f in src.Faces)
            foreach (var (ia, ib, ic) in Triangulator.Triangulate(src, f))
            {
                var t = new Tri { Mat = f.MatId, Smooth = f.Smooth };
                t.V[0] = f.V[ia]; t.V[1] = f.V[ib]; t.V[2] = f.V[ic];
                t.UV[0] = f.UV[ia]; t.UV[1] = f.UV[ib]; t.UV[2] = f.UV[ic];
                t.Col[0] = f.Col[ia]; t.Col[1] = f.Col[ib]; t.Col[2] = f.Col[ic];
                // Triangles that repeat a vertex index are dropped, so each corner of a kept
                // triangle is a distinct vertex.
                if (t.V[0] != t.V[1] && t.V[1] != t.V[2] && t.V[0] != t.V[2])
                    tris.Add(t);
            }

        // Truncates, with a floor of 4; e.g. 1000 triangles at 0.25 gives 250, and 10 at 0.1 gives
        // 4.
        int want = Math.Max(4, (int)(tris.Count * ratio));
        int vcount = pos.Count;

        // Per-vertex incidence lists; collapses update them in place.
        var vt = new List<int>[vcount];
        for (int i = 0; i < vcount; i++) vt[i] = new List<int>(6);
        for (int ti = 0; ti < tris.Count; ti++)
            foreach (int i in tris[ti].V) vt[i].Add(ti);

        // Quadrics: area-weighted planes from incident triangles.
        var q = new Quadric[vcount];
        foreach (var t in tris)
        {
            var e1 = pos[t.V[1]] - pos[t.V[0]];
            var e2 = pos[t.V[2]] - pos[t.V[0]];
            var cross = Vector3.Cross(e1, e2);
            // The cross product's length is twice the triangle's area, so dividing by it gives the
            // unit normal, and half of it is the weight.
            float area2 = cross.Length();
            // Near-zero-area triangles have no usable normal and add nothing to their vertices'
            // quadrics.
            if (area2 < 1e-12f) continue;
            var n = cross / area2;
            var p = Quadric.Plane(n, -Vector3.Dot(n, pos[t.V[0]]), area2 * 0.5);
            foreach (int i in t.V) q[i] += p;
        }

        // Locks: boundary edges (watertightness depends on them) and
        // material splits both read as a hole if a collapse crosses them.
        var locked = new bool[vcount];

        // Packs an unordered pair into one long with the smaller index in the high 32 bits, so
        // (3,7) and (7,3) share a key.
        static long Key(int a, int b) => a < b ? (long)a << 32 | (uint)b : (long)b << 32 | (uint)a;

        var edgeUseCount = new Dictionary<long, int>(MeshOps.LongKey.I);
        foreach (var t in tris)
            for (int k = 0; k < 3; k++)
            {
                long key = Key(t.V[k], t.V[(k + 1) % 3]);
                edgeUseCount[key] = edgeUseCount.TryGetValue(key, out int c) ? c + 1 : 1;
            }
        foreach (var (key, cnt) in edgeUseCount)
            if (cnt == 1) { locked[(int)(key >> 32)] = true; locked[(int)(key & 0xFFFFFFFFL)] = true; }
        for (int i = 0; i < vcount; i++)
        {
            int m0 = -1;
            foreach (int ti in vt[i])
            {
                // The first incident triangle sets the reference material, and any different one
                // locks the vertex.
                if (m0 < 0) { m0 = tris[ti].Mat; continue; }
                if (tris[ti].Mat != m0) { locked[i] = true; break; }
            }
        }

        // Bumped on every collapse, so queue entries built from older versions are recognised as
        // stale.
        var version = new int[vcount];
        var heap = new PriorityQueue<(int A, int B, int VA, int VB, Vector3 NewPos), double>();

        void Cost(int a, int b)
        {
            // With both ends locked no entry is queued, so the edge never collapses.
            if (locked[a] && locked[b]) return;
            Quadric sum = q[a] + q[b];
            Vector3 np;
            double cost;
            // A locked endpoint must not move, so the merged vertex sits on it.
            if (locked[a]) { np = pos[a]; cost = sum.Eval(np); }
            else if (locked[b]) { np = pos[b]; cost = sum.Eval(np); }
            else
            {
                // Try endpoints and midpoint; keep whichever is cheapest.
                var m = (pos[a] + pos[b]) * 0.5f;
                double ca = sum.Eval(pos[a]), cb = sum.Eval(pos[b]), cm = sum.Eval(m);
                (np, cost) = (ca <= cb && ca <= cm) ? (pos[a], ca)
                           : (cb <= cm) ? (pos[b], cb)
                           : (m, cm);
            }
            // Tie-break by shortest edge.
            heap.Enqueue((a, b, version[a], version[b], np),
                         cost + 1e-9 * Vector3.DistanceSquared(pos[a], pos[b]));
        }

        foreach (long k in edgeUseCount.Keys)
            Cost((int)(k >> 32), (int)(k & 0xFFFFFFFFL));

        int live = tris.Count;
        // Stops once the budget is met or the queue runs dry; one collapse can remove several
        // triangles, so live may end below want.
        while (live > want && heap.TryDequeue(out var top, out _))
        {
            (int a, int b, int va, int vb, var np) = top;
            // Either endpoint changed since this entry was queued, so its cost and position are
            // out of date.
            if (version[a] != va || version[b] != vb) continue;
            // If only one end is locked, it becomes a, so the removed vertex b is the unlocked
            // one.
            if (locked[b] && !locked[a]) (a, b) = (b, a);

            // Folding check: refuse if any surviving triangle flips.
            bool Folds(int keep, int gone, Vector3 newPos)
            {
                foreach (int ti in vt[gone])
                {
                    var t = tris[ti];
                    // Triangles holding both endpoints die in the collapse, so they are not
                    // tested.
                    if (t.Dead || t.V.Contains(keep)) continue;
                    var n0 = Vector3.Cross(pos[t.V[1]] - pos[t.V[0]], pos[t.V[2]] - pos[t.V[0]]);
                    Vector3 P(int i) => t.V[i] == gone ? newPos : pos[t.V[i]];
                    var n1 = Vector3.Cross(P(1) - P(0), P(2) - P(0));
                    if (n1.LengthSquared() < 1e-14f) return true;
                    // A dot product below 0.3 means the face normal would turn by more than about
                    // 72.5 degrees.
                    if (Vector3.Dot(Vector3.Normalize(n0), Vector3.Normalize(n1)) < 0.3f) return true;
                }
                return false;
            }
            if (Folds(a, b, np)) continue;
            // Both endpoints move to np, so triangles around each are checked.
            if (Folds(b, a, np)) continue;

            // Collapse b into a.
            pos[a] = np;
            // Summing keeps later costs at a measured against every plane that fed either vertex.
            q[a] += q[b];
            foreach (int ti in vt[b])
            {
                var t = tris[ti];
                if (t.Dead) continue;
                // Triangles sharing the edge a–b become degenerate and are killed.
                if (t.V.Contains(a)) { t.Dead = true; live--; continue; }
                for (int k = 0; k < 3; k++) if (t.V[k] == b) t.V[k] = a;
                vt[a].Add(ti);
            }
            vt[b].Clear();
            // Also drops triangles that a shared with b, which were marked dead above.
            vt[a].RemoveAll(ti => tris[ti].Dead);

            version[a]++;
            // Invalidates every queued entry that touches either vertex.
            version[b]++;

            var ring = new HashSet<int>();
            foreach (int ti in vt[a])
                foreach (int i in tris[ti].V)
                    if (i != a) ring.Add(i);
            // Re-queues each edge around a with costs from its new position and merged quadric.
            foreach (int i in ring) Cost(a, i);
        }

        // Emit surviving triangles; compact unused verts.
        var outp = new PolyMesh();
        var remap = new Dictionary<int, int>();
        // New indices follow first use while emitting, so unreferenced vertices are left out.
        int Map(int vi)
        {
            if (!remap.TryGetValue(vi, out int n))
            {
                n = outp.Verts.Count;
                outp.Verts.Add(pos[vi]);
                remap[vi] = n;
            }
            return n;
        }
        foreach (var t in tris)
        {
            if (t.Dead) continue;
            var idx = new[] { Map(t.V[0]), Map(t.V[1]), Map(t.V[2]) };
            // Two corners can only map to the same index if they already held the same vertex.
            if (idx[0] == idx[1] || idx[1] == idx[2] || idx[0] == idx[2]) continue;
            var f = outp.AddFace(idx, t.Mat, 0u);
            // Cloned so the output faces do not share arrays with the working triangles.
            f.UV = (Vector2[])t.UV.Clone();
            f.Col = (Vector4[])t.Col.Clone();
            f.Smooth = t.Smooth;
        }
        return outp;
    }
}
