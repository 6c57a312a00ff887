using System.Numerics;

namespace WelreTo.Core.Mesh;

/// <summary>
/// Boolean solids (union / subtract / intersect) done polygon by polygon over BSP trees.
/// </summary>
public static class Csg
{
    public enum Op { Union, Subtract, Intersect }

    // ───────────────────────── polygon core ─────────────────────────

    private struct Vtx
    {
        public Vector3 P; public Vector2 UV; public Vector4 Col;
        public Vtx Lerp(Vtx o, float t) => new()
        {
            P = Vector3.Lerp(P, o.P, t), UV = Vector2.Lerp(UV, o.UV, t), Col = Vector4.Lerp(Col, o.Col, t)
        };
    }

    // a planar polygon; Normal + W (plane offset) recomputed on demand
    private sealed class Poly
    {
        public List<Vtx> V;
        public Vector3 N; public float W;
        public int Mat; public uint Smooth;
        public bool Cut;            // points from splitting algebra — never eligible to preserve a face
        public bool Whole;          // piece IS an original polygon (not part of a split, not boundary-cut)
        public int Src = -1;        // original face of A, -1 for pieces of B
        public int Grp = -1;        // region group — original face index of A, or 1000000 + face index of B

        public Poly(List<Vtx> v, int mat, uint smooth)
        {
            V = v; Mat = mat; Smooth = smooth;
            var n = Vector3.Cross(v[1].P - v[0].P, v[2].P - v[0].P);
            // If the first three corners are nearly collinear, later triangle fans are tried until
            // one has usable area. A fully degenerate polygon falls back to +Z.
            for (int k = 2; k + 1 < v.Count && n.LengthSquared() < 1e-14f; k++)
                n = Vector3.Cross(v[k].P - v[0].P, v[k + 1].P - v[0].P);
            N = n.LengthSquared() > 0 ? Vector3.Normalize(n) : Vector3.UnitZ;
            W = Vector3.Dot(N, v[0].P);
        }
        public Poly Flipped()
        {
            var v = new List<Vtx>(V); v.Reverse();
            return new Poly(v, Mat, Smooth) { Src = Src, Cut = Cut, Whole = Whole, Grp = Grp };
        }
    }

    // clip one polygon against plane (n,w); coplanar ones follow their own facing
    private const float Eps = 1e-5f;
    // gigantic controlled-curve/disc meshes would otherwise recurse until stack death —
    // past this depth the remaining polygons are just kept
    private const int MaxDepth = 20000;
    private static void Split(Vector3 n, float w, Poly p, List<Poly> coF, List<Poly> coB, List<Poly> front, List<Poly> back)
    {
        int type = 0;
        var t = new int[p.V.Count];
        for (int k = 0; k < p.V.Count; k++)
        {
            float d = Vector3.Dot(n, p.V[k].P) - w;
            // Classes are bit flags, front 1 and back 2, so OR-ing them gives 0 for coplanar, 1 or
            // 2 for one side, and 3 for a polygon straddling the plane.
            t[k] = d < -Eps ? 2 : d > Eps ? 1 : 0;
            type |= t[k];
        }
        switch (type)
        {
            case 0:   // coplanar
                (Vector3.Dot(n, p.N) > 0 ? coF : coB).Add(p); break;
            case 1:
                front.Add(p); break;
            case 2:
                back.Add(p); break;
            default:
                var fa = new List<Vtx>(); var ba = new List<Vtx>();
                for (int k = 0; k < p.V.Count; k++)
                {
                    int j = (k + 1) % p.V.Count;
                    int ti = t[k], tj = t[j];
                    var vi = p.V[k]; var vj = p.V[j];
                    // Vertices on the plane (class 0) go into both halves, so the two halves share
                    // that corner exactly.
                    if (ti != 2) fa.Add(vi);
                    if (ti != 1) ba.Add(vi);
                    if ((ti | tj) == 3)
                    {
                        // u is where the signed distance crosses zero along vi→vj. Example:
                        // distances -0.5 at vi and +1.5 at vj give u = 0.5/2 = 0.25. The
                        // denominator is nonzero here because the endpoints lie on opposite sides
                        // by more than Eps.
                        float u = (w - Vector3.Dot(n, vi.P)) / Vector3.Dot(n, vj.P - vi.P);
                        var c = vi.Lerp(vj, u);
                        fa.Add(c); ba.Add(c);
                    }
                }
                // Split pieces keep the parent's plane instead of recomputing it, so slivers with
                // nearly collinear corners still carry the exact original normal. Cut marks them
                // as unable to preserve a whole face.
                if (fa.Count >= 3) front.Add(new Poly(fa, p.Mat, p.Smooth) { N = p.N, W = p.W, Src = p.Src, Grp = p.Grp, Cut = true });
                if (ba.Count >= 3) back.Add(new Poly(ba, p.Mat, p.Smooth) { N = p.N, W = p.W, Src = p.Src, Grp = p.Grp, Cut = true });
                break;
        }
    }

    // ───────────────────── node (BSP over planes) ─────────────────────

    private sealed class Node
    {
        private Vector3 n; private float w; private bool hasPlane;
        private Node front, back;
        private List<Poly> polys = new();

        public Node(List<Poly> list = null) { if (list != null) Build(list); }

        public void Invert()
        {
            // Flipping reverses each polygon's winding and the plane; swapping the children keeps
            // inside and outside consistent.
            for (int i = 0; i < polys.Count; i++) polys[i] = polys[i].Flipped();
            n = -n; w = -w;
            front?.Invert(); back?.Invert();
            (front, back) = (back, front);
        }

        /// Polygons of `list` that end up outside this node's solid.
        public List<Poly> ClipPolygons(List<Poly> list)
        {
            if (!hasPlane) return new List<Poly>(list);
            var cf = new List<Poly>(); var cb = new List<Poly>();
            // The same lists are passed as coplanar and side outputs: front-facing coplanar pieces
            // are treated as in front and back-facing ones as behind.
            foreach (var p in list) Split(n, w, p, cf, cb, cf, cb);
            cf = front != null ? front.ClipPolygons(cf) : cf;
            // With no back child, the back side is solid, so whatever lands there is dropped.
            cb = back != null ? back.ClipPolygons(cb) : new List<Poly>();
            cf.AddRange(cb);
            return cf;
        }

        public void ClipTo(Node bsp)
        {
            polys = bsp.ClipPolygons(polys);
            front?.ClipTo(bsp);
            back?.ClipTo(bsp);
        }

        public List<Poly> All()
        {
            var list = new List<Poly>(polys);
            if (front != null) list.AddRange(front.All());
            if (back != null) list.AddRange(back.All());
            return list;
        }

        public void Build(List<Poly> list) => Build(list, 0);

        private void Build(List<Poly> list, int depth)
        {
            if (list.Count == 0) return;
            // Past MaxDepth the node holds polygons without sorting them. Clipping against such a
            // subtree treats them as plain members and does not partition by them.
            if (depth > MaxDepth) { polys.AddRange(list); return; }   // keep the rest as-is (no plane)
            // A node that already has a plane, as when Build is called again after clipping, keeps
            // it and only sorts the new polygons into it.
            if (!hasPlane) { n = list[0].N; w = list[0].W; hasPlane = true; }
            var f = new List<Poly>(); var b = new List<Poly>();
            // Coplanar polygons of either facing stay on this node; only strictly front or back
            // pieces recurse.
            foreach (var p in list) Split(n, w, p, polys, polys, f, b);
            if (f.Count > 0) (front ??= new Node()).Build(f, depth + 1);
            if (b.Count > 0) (back ??= new Node()).Build(b, depth + 1);
        }
    }

    // ─────────────────────────── mesh ⇄ polys ───────────────────────────

    // polygon soup from a PolyMesh: triangulated, no degenerates.
    // Every face gets a distinct group.
    private static List<Poly> ToPolys(PolyMesh m, Matrix4x4 world)
    {
        var polys = new List<Poly>();
        for (int fi = 0; fi < m.Faces.Count; fi++)
        {
            var f = m.Faces[fi];
            foreach (var (a, b, c) in Triangulator.Triangulate(m, f))
            {
                var vs = new List<Vtx>();
                foreach (int k in new[] { a, b, c })
                    vs.Add(new Vtx { P = Vector3.Transform(m.Verts[f.V[k]], world), UV = f.UV[k], Col = f.Col[k] });
                if (Vector3.Cross(vs[1].P - vs[0].P, vs[2].P - vs[0].P).LengthSquared() > 1e-14f)
                    polys.Add(new Poly(vs, f.MatId, f.Smooth) { Grp = 1000000 + fi });
            }
        }
        return polys;
    }

    public static PolyMesh Apply(PolyMesh a, Matrix4x4 wa, PolyMesh b, Matrix4x4 wb, Op op)
    {
        // the recursion is written recursively by design — controlled curves and disc faces
        // across pass A and pass B can need far more stack than a thread pool worker has,
        // so run the whole boolean on a dedicated big-stack thread instead
        PolyMesh res = null; Exception err = null;
        // Exceptions are caught inside the worker and rethrown on the calling thread. Join blocks
        // until the boolean finishes.
        var t = new System.Threading.Thread(() => { try { res = ApplyCore(a, wa, b, wb, op); } catch (Exception e) { err = e; } },
                                            maxStackSize: 256 * 1024 * 1024);
        t.Start(); t.Join();
        if (err != null) throw new InvalidOperationException("Boolean failed: " + err.Message, err);
        return res;
    }

    private static PolyMesh ApplyCore(PolyMesh a, Matrix4x4 wa, PolyMesh b, Matrix4x4 wb, Op op)
    {
        // Centre the booleaned pair to kill f32 cancellation on big coordinates. Identical transform
        // is applied to A and B (the world positions are offset, not B-relative), and undone at the
        // end, so the result is exact in place — A stays fully fixed.
        Vector3 centre = Vector3.Zero;
        if (a.Verts.Count > 0)
        {
            // The centre is the midpoint of A's world-space bounding box. Example: X from 1000 to
            // 1002 gives centre 1001, so coordinates near ±1 are stored instead of near 1000.
            var mn = new Vector3(float.MaxValue); var mx = new Vector3(float.MinValue);
            foreach (var p in a.Verts) { var v = Vector3.Transform(p, wa); mn = Vector3.Min(mn, v); mx = Vector3.Max(mx, v); }
            centre = (mn + mx) * 0.5f;
        }
        var shift = Matrix4x4.CreateTranslation(-centre);
        var waL = wa * shift;
        var polysB = ToPolys(b, wb * shift);
        // Every B polygon counts as cut, so none can be mistaken for an original face of A.
        foreach (var p in polysB) p.Cut = true;
        var bMin = new Vector3(float.MaxValue); var bMax = new Vector3(float.MinValue);
        foreach (var p in polysB) foreach (var v in p.V) { bMin = Vector3.Min(bMin, v.P); bMax = Vector3.Max(bMax, v.P); }
        // B's box is padded by 1e-3 so A faces touching B exactly still count as near.
        bMin -= new Vector3(1e-3f); bMax += new Vector3(1e-3f);
        // pass A: only faces near B — others pass through untouched
        var near = new List<Poly>(); var far = new List<int>();
        var wvA = a.Verts.Select(v => Vector3.Transform(v, waL)).ToArray();
        for (int fi = 0; fi < a.Faces.Count; fi++)
        {
            var f = a.Faces[fi];
            var fmn = new Vector3(float.MaxValue); var fmx = new Vector3(float.MinValue);
            foreach (int vi in f.V) { fmn = Vector3.Min(fmn, wvA[vi]); fmx = Vector3.Max(fmx, wvA[vi]); }
            // A face counts as far only when its box misses B's padded box on some axis. Far faces
            // never enter the BSP and are copied verbatim.
            if (fmn.X > bMax.X || fmx.X < bMin.X || fmn.Y > bMax.Y || fmx.Y < bMin.Y || fmn.Z > bMax.Z || fmx.Z < bMin.Z)
                far.Add(fi);
            else near.AddRange(FacePolys(a, f, fi, wvA));
        }
        // Run gets both wa and the centred waL. Output is mapped back into A's local frame, so A's
        // untouched faces keep their exact coordinates.
        var res = Run(a, b, near, polysB, far, op, waL, wa, centre, out var region);
        // fallback: on failure or a result that is not a closed manifold, rebuild with all
        // of A decomposed; the common path keeps its provenance.
        if (res == null || !res.IsClosedManifold(out var s))
        {
            var near2 = new List<Poly>();
            for (int fi = 0; fi < a.Faces.Count; fi++)
                near2.AddRange(FacePolys(a, a.Faces[fi], fi, wvA));
            // B is converted again because the first Run's trees modified or flipped the earlier
            // polygon objects.
            var polysB2 = ToPolys(b, wb * shift);
            foreach (var p in polysB2) p.Cut = true;
            // In the fallback there are no far faces; everything goes through the BSP. The
            // fallback result is used only if Run returns non-null, even if it is still not a
            // closed manifold.
            var alt = Run(a, b, near2, polysB2, new List<int>(), op, waL, wa, centre, out region);
            if (alt != null) res = alt;
        }
        return CsgClean.Clean(res, region);
    }

    // Faces that are exactly one convex polygon stay whole (original geometry, triangulated
    // again by the caller — bevels, panels and caps slice exactly along their topology).
    // Concave faces go through the fill triangulator, and its triangles are proper boundary
    // pieces, not copies — duplicating the original there would spoil a seam.
    private static IEnumerable<Poly> FacePolys(PolyMesh m, Face f, int fi, Vector3[] world)
    {
        if (f.V.Length >= 3 && IsFlatConvex(f.V.Select(v => world[v]).ToArray()))
        {
            var vs = f.V.Select((vi, k) => new Vtx { P = world[vi], UV = f.UV[k], Col = f.Col[k] }).ToList();
            yield return new Poly(vs, f.MatId, f.Smooth) { Src = fi, Grp = fi, Whole = true };
            yield break;
        }
        foreach (var (a, b, c) in Triangulator.Triangulate(m, f))
        {
            var vs = new List<Vtx>();
            foreach (int k in new[] { a, b, c })
                vs.Add(new Vtx { P = world[f.V[k]], UV = f.UV[k], Col = f.Col[k] });
            if (Vector3.Cross(vs[1].P - vs[0].P, vs[2].P - vs[0].P).LengthSquared() > 1e-14f)
                yield return new Poly(vs, f.MatId, f.Smooth) { Src = fi, Grp = fi };   // the referenced face
        }
    }

    // planar + convex (in order along the winding) + non-zero area
    private static bool IsFlatConvex(Vector3[] p)
    {
        int n = p.Length;
        if (n < 3) return false;
        var n0 = Vector3.Zero;
        // The sum of cross products of consecutive corners is twice the area-weighted normal
        // (Newell's method). It is robust even when the first corners are collinear.
        for (int i = 0; i < n; i++) n0 += Vector3.Cross(p[i], p[(i + 1) % n]);
        if (n0.LengthSquared() < 1e-14f) return false;
        n0 = Vector3.Normalize(n0);
        float d0 = Vector3.Dot(n0, p[0]);
        for (int i = 0; i < n; i++)
        {
            if (MathF.Abs(Vector3.Dot(n0, p[i]) - d0) > 1e-5f) return false;
            // A negative turn against the averaged normal means a reflex corner. Collinear corners
            // (zero turn) are still accepted as convex.
            if (Vector3.Dot(Vector3.Cross(p[(i + 1) % n] - p[i], p[(i + 2) % n] - p[(i + 1) % n]), n0) < -1e-9f)
                return false;
        }
        return true;
    }

    // region per output face: int.MinValue for faces kept whole, the group key for rebuilt ones
    private static PolyMesh Run(PolyMesh a, PolyMesh b, List<Poly> nearA, List<Poly> polysB, List<int> far, Op op, Matrix4x4 waL, Matrix4x4 wa, Vector3 centre, out Dictionary<Face, int> region)
    {
        region = new Dictionary<Face, int>(ReferenceEqualityComparer.Instance);
        var na = new Node(nearA);
        var nb = new Node(polysB);
        switch (op)
        {
            case Op.Union:
                // The second Invert/ClipTo/Invert on nb removes B's faces that are coplanar with
                // A's and face the same way, so a shared surface is emitted once.
                na.ClipTo(nb); nb.ClipTo(na); nb.Invert(); nb.ClipTo(na); nb.Invert();
                na.Build(nb.All()); break;
            case Op.Subtract:
                // Subtract is computed as the complement of (not A ∪ B). The final Invert restores
                // A's outward winding.
                na.Invert(); na.ClipTo(nb); nb.ClipTo(na); nb.Invert(); nb.ClipTo(na); nb.Invert();
                na.Build(nb.All()); na.Invert(); break;
            case Op.Intersect:
                // Intersect is the complement of (not A ∪ not B), done with the same clip sequence
                // on inverted trees.
                na.Invert(); nb.ClipTo(na); nb.Invert(); na.ClipTo(nb); nb.ClipTo(na);
                na.Build(nb.All()); na.Invert(); break;
        }
        // back-transform: centred world → world → A-local
        Matrix4x4.Invert(wa, out var invWa);
        var inv = Matrix4x4.CreateTranslation(centre) * invWa;
        var res = new PolyMesh();

        // copies an original face of A (in A's local frame) into the result
        Face CopyFace(Face f)
        {
            var vi = f.V.Select(v => res.AddVertex(a.Verts[v])).ToArray();
            var c = res.AddFace(vi, f.MatId, f.Smooth);
            c.UV = (Vector2[])f.UV.Clone();
            c.Col = (Vector4[])f.Col.Clone();
            if (f.Col1 != null) c.Col1 = (Vector4[])f.Col1.Clone();
            return c;
        }

        // far faces pass straight through with no matrix roundtrip, so they are whole by construction
        if (op != Op.Intersect)
            foreach (int fi in far) region[CopyFace(a.Faces[fi])] = int.MinValue;
        var all = na.All();
        // A face of A survives whole when its pieces all came through the boolean uncut and
        // still face the way the original did; carriers must be facets of the original, not
        // a fresh cut face, and a referenced face that is wound out must split too.
        var nA = new Dictionary<int, int>();
        var nB = new Dictionary<int, int>();
        foreach (var p in nearA)
            if (!p.Whole) nA[p.Src] = nA.GetValueOrDefault(p.Src) + 1;
        foreach (var p in all)
            if (p.Src >= 0 && !p.Whole && !p.Cut) nB[p.Src] = nB.GetValueOrDefault(p.Src) + 1;
        var whole = new HashSet<int>();
        var groups = new Dictionary<int, List<Poly>>();     // one region per group
        foreach (var p in all)
        {
            bool facedIn = false;
            if (p.Src >= 0)
            {
                var fn = a.FaceNormal(a.Faces[p.Src]);
                // An inverted piece, such as an A face turned inward by Subtract or Intersect,
                // fails this test and is rebuilt rather than copied.
                facedIn = Vector3.Dot(p.N, fn.LengthSquared() > 0 ? Vector3.Normalize(Vector3.TransformNormal(fn, waL)) : p.N) > 0f;
            }
            // A face is copied whole only if its pieces came through uncut, face the way the
            // original does, and all its triangles survived (equal counts). A partial survivor
            // goes to its group to be rebuilt.
            if (p.Src >= 0 && !p.Cut && facedIn &&
                (p.Whole || nB.GetValueOrDefault(p.Src) == nA.GetValueOrDefault(p.Src)))
            {
                // whole.Add makes a face with several surviving triangles get copied only once.
                if (whole.Add(p.Src)) region[CopyFace(a.Faces[p.Src])] = int.MinValue;
                continue;
            }
            (groups.TryGetValue(p.Grp, out var g) ? g : groups[p.Grp] = new List<Poly>()).Add(p);
        }
        // Emit each region on its own, still in A's local frame, then restitch the copies.
        // Only valid within a single original face: groups never span faces.
        foreach (var (grp, polys) in groups)
        {
            var t = new PolyMesh();
            foreach (var p in polys)
            {
                // Pieces are mapped back with inv = un-centre then inverse of wa, so rebuilt faces
                // share A's local frame with the copied ones.
                var ia = p.V.Select(v => t.AddVertex(Vector3.Transform(v.P, inv))).ToArray();
                var f = t.AddFace(ia, p.Mat, p.Smooth);
                f.UV = p.V.Select(v => v.UV).ToArray();
                f.Col = p.V.Select(v => v.Col).ToArray();
            }
            // weld the region's copies, close its T-junctions, then merge its coplanar pieces
            MeshOps.WeldByDistance(t, 1e-4f, null);
            FixTJunctions(t, 1e-4f);
            MergeCoplanar(t);
            foreach (var f in t.Faces)
            {
                int[] vi = f.V.Select(v => res.AddVertex(t.Verts[v])).ToArray();
                var nf = res.AddFace(vi, f.MatId, f.Smooth);
                nf.UV = f.UV; nf.Col = f.Col;
                region[nf] = grp;
            }
        }
        // A final weld across the whole result joins rebuilt regions to copied faces, then
        // T-junctions along those seams are closed.
        MeshOps.WeldByDistance(res, 1e-4f, null);
        FixTJunctions(res, 1e-4f);
        return res;
    }

    /// Seams the split left behind: a vertex sitting on another face's boundary in its plane
    /// becomes an extra collinear corner, so that face's edge can lose its pair and break the
    /// restitch (a clean wing halves meeting a roof disc). Insert every such vertex into that
    /// edge's path — welded adjacency re-forms.
    public static void FixTJunctions(PolyMesh m, float eps)
    {
        // Each pass can expose new boundary edges to split, so up to four passes run. It stops
        // early once there are no boundary edges or no insertions.
        for (int pass = 0; pass < 4; pass++)
        {
            // weld-free boundary edges of the current topology (counts all faces)
            var cnt = new Dictionary<EdgeKey, int>();
            foreach (var f in m.Faces)
                for (int k = 0; k < f.V.Length; k++)
                {
                    var e = EdgeKey.Make(f.V[k], f.V[(k + 1) % f.V.Length]);
                    cnt[e] = cnt.TryGetValue(e, out int c) ? c + 1 : 1;
                }
            var bnd = cnt.Where(kv => kv.Value == 1).Select(kv => kv.Key).ToList();
            if (bnd.Count == 0) return;
            var verts = bnd.SelectMany(e => new[] { e.A, e.B }).Distinct().ToArray();
            // The candidate search is boundary edges times boundary vertices. Above 50 million
            // pairs the pass gives up and leaves the mesh unchanged.
            if ((long)bnd.Count * verts.Length > 50_000_000L) return;   // pathological mesh

            // per face: rebuild the cycle with every vertex lying on one of its boundary edges,
            // inserted in edge-parameter order
            bool any = false;
            foreach (var f in m.Faces)
            {
                List<int> nv = null; List<System.Numerics.Vector2> nuv = null; List<System.Numerics.Vector4> ncol = null;
                int c = f.V.Length;
                for (int k = 0; k < c; k++)
                {
                    int a0 = f.V[k], b0 = f.V[(k + 1) % c];
                    List<(float, int)> ins = null;
                    if (cnt[EdgeKey.Make(a0, b0)] == 1)
                    {
                        var pa = m.Verts[a0]; var d = m.Verts[b0] - pa; float ld = d.LengthSquared();
                        if (ld > eps * eps)
                            foreach (int v in verts)
                            {
                                if (v == a0 || v == b0) continue;
                                float t = Vector3.Dot(m.Verts[v] - pa, d) / ld;
                                // Only interior parameters count. t near 0 or 1 would duplicate an
                                // endpoint. Example: a vertex at the midpoint of a 2-unit edge
                                // gives t = 0.5.
                                if (t <= 1e-4f || t >= 0.9999f) continue;
                                if (Vector3.DistanceSquared(pa + d * t, m.Verts[v]) > eps * eps) continue;
                                (ins ??= new()).Add((t, v));
                            }
                    }
                    if (ins == null && nv == null) continue;
                    // The first insertion copies the unchanged prefix up to corner k. Later
                    // corners are appended one at a time, so faces with no insertions are never
                    // reallocated.
                    if (nv == null) { nv = f.V.Take(k + 1).ToList(); nuv = f.UV.Take(k + 1).ToList(); ncol = f.Col.Take(k + 1).ToList(); }
                    else { nv.Add(a0); nuv.Add(f.UV[k]); ncol.Add(f.Col[k]); }
                    if (ins != null)
                    {
                        int q = (k + 1) % c;
                        foreach (var (t, v) in ins.OrderBy(x => x.Item1))
                        {
                            nv.Add(v);
                            // UV and colour of an inserted corner are interpolated along the edge
                            // by the same t, so texturing does not shift.
                            nuv.Add(System.Numerics.Vector2.Lerp(f.UV[k], f.UV[q], t));
                            ncol.Add(System.Numerics.Vector4.Lerp(f.Col[k], f.Col[q], t));
                        }
                        any = true;
                    }
                }
                if (nv != null && nv.Count > c) { f.V = nv.ToArray(); f.UV = nuv.ToArray(); f.Col = ncol.ToArray(); }
            }
            if (!any) return;
        }
    }

    public static void MergeCoplanar(PolyMesh m) => MergeCoplanar(m, null);

    /// <summary>
    /// Restitch split halves where the dissolve does no harm. Seam edges in pairs need TWO
    /// neighbours coplanar with the same material. `allow` can veto faces from merging.
    /// </summary>
    public static void MergeCoplanar(PolyMesh m, Func<Face, bool> allow)
    {
        var nrm = new Vector3[m.Faces.Count]; var pl = new float[m.Faces.Count];
        for (int i = 0; i < nrm.Length; i++)
        {
            nrm[i] = m.FaceNormal(i);
            pl[i] = Vector3.Dot(nrm[i], m.Verts[m.Faces[i].V[0]]);
        }
        var side = new Dictionary<EdgeKey, (int Face, int Count)>();
        var dissolve = new HashSet<EdgeKey>();
        for (int fi = 0; fi < m.Faces.Count; fi++)
        {
            var f = m.Faces[fi];
            for (int k = 0; k < f.V.Length; k++)
            {
                var e = EdgeKey.Make(f.V[k], f.V[(k + 1) % f.V.Length]);
                if (!side.TryGetValue(e, out var s)) { side[e] = (fi, 1); continue; }
                side[e] = (s.Face, s.Count + 1);
                int other = s.Face;
                // An edge is marked for dissolve only on its second sighting, between two distinct
                // faces with matching material, near-identical normals (dot > 0.99999) and plane
                // offsets within 1e-4. A third sighting removes it.
                if (s.Count == 1 && other != fi && (allow == null || allow(m.Faces[other]) && allow(f)) && m.Faces[other].MatId == f.MatId &&
                    Vector3.Dot(nrm[other], nrm[fi]) > 0.99999f &&
                    MathF.Abs(pl[other] - pl[fi]) < 1e-4f) dissolve.Add(e);
                else dissolve.Remove(e);
            }
        }
        // Edges used by more than two faces are never dissolved, which keeps non-manifold seams
        // intact.
        dissolve.RemoveWhere(e => side[e].Count != 2);
        if (dissolve.Count > 0) MeshOps.RemoveEdges(m, dissolve, true);
    }
}
