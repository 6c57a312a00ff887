/*
 * Turns a set of mesh edges into a new mesh of flat quad strips that run along them. Build filters
 * the edges, Chains groups them into vertex runs, and each run becomes segments whose two side
 * slots hold a neighbouring face's in-plane perpendicular, matched from segment to segment by
 * normal similarity. Each chain vertex then gets a lifted centre point and one outer point per
 * slot, mitred through Solve where two segments meet. Each segment side becomes a quad, and
 * WeldPositions merges the duplicated corners.
 */
using System.Numerics;
using WelreTo.Core.Mesh;

namespace WelreTo.Core.Tools;

/// <summary>Builds quad strips along chains of edges. Each strip lies in the plane of an adjacent face,
/// perpendicular to the edge, with the configured width; joints between segments are mitred and the
/// result is welded.</summary>
public static class EdgeStrips
{
    /// <summary>
    /// One chain step from vertex A to B; a set Side slot holds the face normal, the perpendicular
    /// pointing into that face, and the face centre.
    /// </summary>
    private sealed class Seg
    {
        public int A, B;
        public Vector3 Dir;
        public float Len;
        public (Vector3 N, Vector3 P, Vector3 Center)?[] Side = new (Vector3, Vector3, Vector3)?[2];
    }

    public static PolyMesh Build(PolyMesh m, ISet<EdgeKey> edges, StripSettings s,
        int matId = 0, Vector4? colour = null)
    {
        var col = colour ?? new Vector4(0f, 0.7f, 0f, 1f);
        var map = m.BuildEdgeMap();
        // An edge is kept only if some face uses it and its endpoints are more than 1e-6 apart, so
        // Dir can be normalised.
        var eligible = edges.Where(e => map.ContainsKey(e) && map[e].Count > 0 && (m.Verts[e.A] - m.Verts[e.B]).LengthSquared() > 1e-12f).ToList();
        var outMesh = new PolyMesh();
        if (eligible.Count == 0) return outMesh; // nothing eligible — empty, no throw
        foreach (var chain in Chains(eligible))
        {
            var segs = new List<Seg>();
            for (int i = 0; i + 1 < chain.Count; i++)
            {
                int ia = chain[i], ib = chain[i + 1];
                var k = EdgeKey.Make(ia, ib);
                var dir = m.Verts[ib] - m.Verts[ia];
                var seg = new Seg { A = ia, B = ib, Len = dir.Length(), Dir = Vector3.Normalize(dir) };
                var mid = (m.Verts[ia] + m.Verts[ib]) * 0.5f;
                // Faces are taken in ascending index order, so face numbering fixes the slot order
                // on a chain's first segment.
                var faces = map[k].OrderBy(f => f).Take(s.OneSided ? 1 : 2).ToList();
                var observed = new List<(Vector3 N, Vector3 P, Vector3 Center)>();
                foreach (int f in faces)
                {
                    var n = m.FaceNormal(f); if (n.LengthSquared() < 1e-12f) continue;
                    var center = m.FaceCenter(f);
                    var perp = Vector3.Cross(n, seg.Dir); // perpendicular, in the face plane
                    if (perp.LengthSquared() < 1e-12f) continue; // degenerate edge
                    perp = Vector3.Normalize(perp);
                    // The cross product's sign is arbitrary; testing it against the face centre
                    // makes the strip lie over the face, and Flip turns it away.
                    if (Vector3.Dot(perp, center - mid) < 0) perp = -perp; // face-side
                    if (s.Flip) perp = -perp;
                    observed.Add((n, perp, center));
                }
                // pair the existing side slots to the (distinct) faces by highest dot with the prior segment
                if (segs.Count > 0 && observed.Count > 0)
                {
                    var prev = segs[segs.Count - 1].Side;
                    if (observed.Count == 2)
                    {
                        // The face order that best matches the previous segment's normals wins, so
                        // a strip side stays with the same face along the chain; Dot scores an
                        // empty slot as zero.
                        float keep = Dot(prev[0], observed[0]) + Dot(prev[1], observed[1]);
                        float swap = Dot(prev[0], observed[1]) + Dot(prev[1], observed[0]);
                        if (swap > keep) { var tmp = observed[0]; observed[0] = observed[1]; observed[1] = tmp; }
                    }
                    // pad: if the single face matches the prior segment's slot B better, keep it in slot B (slot A stays null)
                    else if (prev[1] != null && Dot(prev[1], observed[0]) > Dot(prev[0], observed[0]))
                        observed.Insert(0, default);
                }
                // An inserted default entry has a zero normal and is skipped, leaving slot 0 null
                // while the single face takes slot 1.
                for (int j = 0; j < Math.Min(2, observed.Count); j++)
                    if (observed[j].N != default) seg.Side[j] = observed[j];
                segs.Add(seg);
            }
            if (segs.Count == 0) continue;
            // A chain is "closed" if its first and last vertices coincide; its first and last
            // vertices then also take the segment on the other side of the shared corner.
            bool closed = chain.Count > 2 && chain[0] == chain[chain.Count - 1];
            int N = chain.Count;
            var pos = new Vector3[N];
            var off = new Vector3?[N, 2];
            var arc = new float[N];
            // Cumulative length from the chain start: segment lengths 2 and 3 give 0, 2, 5.
            for (int i = 1; i < N; i++) arc[i] = arc[i - 1] + segs[i - 1].Len;
            for (int i = 0; i < N; i++)
            {
                var ss = new List<Seg>();
                // On a closed chain, vertex 0 and the repeated last vertex both see the last and
                // the first segment.
                if (i > 0) ss.Add(segs[i - 1]);
                else if (closed) ss.Add(segs[segs.Count - 1]);
                if (i < segs.Count) ss.Add(segs[i]);
                else if (closed) ss.Add(segs[0]);
                var v = m.Verts[chain[i]];
                var avg = Vector3.Zero;
                foreach (var sg in ss) foreach (var sd in sg.Side) if (sd != null) avg += sd.Value.N;
                // The centre is lifted by Offset along the averaged normal of all adjacent sides,
                // or along +Z if there are none or they cancel.
                var V = avg.LengthSquared() > 1e-12f ? Vector3.Normalize(avg) : Vector3.UnitZ;
                pos[i] = v + V * s.Offset;
                for (int slot = 0; slot < 2; slot++)
                {
                    var co = ss.Where(sg => sg.Side[slot] != null).Select(sg => sg.Side[slot]!.Value).ToList();
                    if (co.Count == 0) continue;
                    if (co.Count == 1) off[i, slot] = pos[i] + co[0].P * s.Width;
                    else
                    {
                        var (n1, pp1, _) = co[0]; var (n2, pp2, _) = co[1];
                        var hint = n1 + n2; hint = hint.LengthSquared() > 1e-12f ? Vector3.Normalize(hint) : n1;
                        // The mitre has a projection of Width on each perpendicular and no
                        // component along the hint. For perpendiculars (1,0,0) and (0,1,0), hint
                        // (0,0,1) and Width 1, it is (1,1,0). Parallel perpendiculars on a
                        // straight run make the system singular, and pp1*Width is used instead.
                        var miter = Solve(pp1, pp2, hint, s.Width, s.Width, 0f) ?? pp1 * s.Width;
                        if (miter.Length() > 4f * s.Width) miter = Vector3.Normalize(miter) * 4f * s.Width; // clamp degenerate spike
                        off[i, slot] = pos[i] + miter;
                    }
                }
            }
            // U spans both sides of the strip: with Width 0.5, U is 1, so a point 3 units along
            // gets u = 3.
            float U = 2f * s.Width;
            for (int i = 0; i < segs.Count; i++)
            {
                int i0 = i, i1 = i + 1;
                for (int slot = 0; slot < 2; slot++)
                {
                    var side = segs[i].Side[slot]; if (side == null) continue;
                    if (off[i0, slot] == null || off[i1, slot] == null) continue;
                    // V is 0.5 on the centre line and 0 or 1 on the outer edge, so the two slots
                    // fill the two halves of one texture band.
                    float vv = slot == 0 ? 0f : 1f;
                    var quad = new[] { off[i0, slot]!.Value, pos[i0], pos[i1], off[i1, slot]!.Value };
                    var uv = new[] { new Vector2((arc[i0]) / U, vv), new Vector2((arc[i0]) / U, 0.5f), new Vector2((arc[i1]) / U, 0.5f), new Vector2((arc[i1]) / U, vv) };
                    // ensure the quad normal points with side.Value.N (outward)
                    if (Vector3.Dot(Vector3.Cross(quad[1] - quad[0], quad[2] - quad[1]), side.Value.N) < 0)
                    { Array.Reverse(quad); Array.Reverse(uv); }
                    // Each quad adds four fresh vertices; neighbouring quads share them only after
                    // welding.
                    var ids = quad.Select(p => outMesh.AddVertex(p)).ToArray();
                    var f = outMesh.AddFace(ids, matId, 0);
                    for (int k = 0; k < 4; k++) { f.UV[k] = uv[k]; f.Col[k] = col; }
                }
            }
        }
        WeldPositions(outMesh, 1e-5f);
        return outMesh;
    }

    private static float Dot((Vector3 N, Vector3 P, Vector3 Center)? a, (Vector3 N, Vector3 P, Vector3 Center) b)
        => a != null ? Vector3.Dot(a.Value.N, b.N) : 0f;

    /// Solve x*a + y*b + z*c = r for (x,y,z); null if a,b,c are ~coplanar (singular matrix).
    private static Vector3? Solve(Vector3 a, Vector3 b, Vector3 c, float x, float y, float z)
    {
        // With rows a, b and c, the inverse applied to (x, y, z) gives the v with a·v = x, b·v = y
        // and c·v = z; the fourth row only pads the 3x3 system.
        var mat = new Matrix4x4(a.X, a.Y, a.Z, 0, b.X, b.Y, b.Z, 0, c.X, c.Y, c.Z, 0, 0, 0, 0, 1);
        if (Math.Abs(mat.GetDeterminant()) < 1e-6f) return null;
        if (!Matrix4x4.Invert(mat, out var inv)) return null;
        return new Vector3(inv.M11 * x + inv.M12 * y + inv.M13 * z,
                           inv.M21 * x + inv.M22 * y + inv.M23 * z,
                           inv.M31 * x + inv.M32 * y + inv.M33 * z);
    }

    /// <summary>Group a set of edges into maximal chains (vertex-sharing runs). Junction vertices
    /// (degree > 2 within the set) terminate chains.</summary>
    public static List<List<int>> Chains(IEnumerable<EdgeKey> edges)
    {
        var adj = new Dictionary<int, List<EdgeKey>>();
        foreach (var e in edges)
        {
            if (!adj.TryGetValue(e.A, out var l)) adj[e.A] = l = new List<EdgeKey>();
            l.Add(e);
            if (!adj.TryGetValue(e.B, out var l2)) adj[e.B] = l2 = new List<EdgeKey>();
            l2.Add(e);
        }
        var used = new HashSet<EdgeKey>();
        var res = new List<List<int>>();
        // Degree-one vertices come first, so open runs start at their ends. The full key list then
        // picks up loops and edges left at junctions.
        foreach (int start in adj.Keys.Where(v => adj[v].Count == 1).OrderBy(v => v).Concat(adj.Keys.OrderBy(v => v)))
        {
            // A junction start vertex yields one chain for each of its unused edges.
            while (adj[start].Any(e => !used.Contains(e)))
            {
                var chain = new List<int> { start };
                int cur = start;
                do
                {
                    // The walk stops at a dead end, at a vertex with more than two edges, or back
                    // at the start. With edges listed as 1-2, 2-3, 3-1, it yields [1, 2, 3, 1].
                    var nxt = adj[cur].Where(e => !used.Contains(e)).Select(e => (EdgeKey?)e).FirstOrDefault();
                    if (nxt == null) break;
                    used.Add(nxt.Value);
                    cur = nxt.Value.Other(cur);
                    chain.Add(cur);
                } while (cur != start && adj[cur].Count <= 2);
                if (chain.Count > 1) res.Add(chain);
            }
        }
        return res;
    }

    /// <summary>Weld near-coincident vertices and drop faces that become degenerate after welding.</summary>
    public static void WeldPositions(PolyMesh m, float tol)
    {
        var map = new Dictionary<(long, long, long), int>();
        var remap = new int[m.Verts.Count];
        var newVerts = new List<Vector3>();
        for (int i = 0; i < m.Verts.Count; i++)
        {
            var p = m.Verts[i];
            // Positions snap to a grid of cell size tol, and the first vertex in each cell is
            // kept. For example, with tol 1e-5, x = 0.000012 falls in cell 1.
            var key = ((long)MathF.Round(p.X / tol), (long)MathF.Round(p.Y / tol), (long)MathF.Round(p.Z / tol));
            if (!map.TryGetValue(key, out int id)) { id = newVerts.Count; newVerts.Add(p); map[key] = id; }
            remap[i] = id;
        }
        m.Verts = newVerts;
        foreach (var f in m.Faces)
            for (int i = 0; i < f.V.Length; i++) f.V[i] = remap[f.V[i]];
        // Faces that keep fewer than three distinct vertices after remapping are removed.
        m.Faces.RemoveAll(f => f.V.Distinct().Count() < 3);
    }
}
