using System.Numerics;
using System.Runtime.CompilerServices;

namespace WelreTo.Core.Mesh
{
    public static class MeshSelect
    {
        // Canonical weld + polygon adjacency (shared-vertex rings) is the dominant
        // cost and depends only on the mesh geometry/topology. Caching it per mesh
        // (a) makes repeated GrowFaces/ShrinkFaces-style calls during drag
        // gestures hit one table instead of rebuilding the weld dictionary
        // and adjacency from scratch every motion event, and
        // (b) lets repeated Element picks on an unchanged mesh hit a warm table.
        // Keyed by mesh via identity weak reference + a caller-supplied version
        // guard, so it is rebuilt when the version or the vert/face counts change.
        static readonly ConditionalWeakTable<PolyMesh, ElemTable> elemCache = new();
        sealed class ElemTable
        {
            public int Version;
            public int Verts;
            public int Faces;
            public int[] Canon = null!;
            public int[] Start = null!;
            public int[] Idx = null!;
        }

        // Element = every polygon reachable through shared (topologically welded) vertices.
        // Duplicate verts at the same position are welded to bridge them.
        public static HashSet<int> Elements(PolyMesh m, IEnumerable<int> seed, int version)
        {
            // The cached table is reused only while the version and the vertex and face counts all
            // match; a change in any of them rebuilds it.
            if (!elemCache.TryGetValue(m, out var t) || t.Version != version
                || t.Verts != m.Verts.Count || t.Faces != m.Faces.Count)
            {
                t = BuildElemTable(m, 1e-4f);
                t.Version = version;
                // The cache holds the mesh weakly, so an entry goes away with its mesh.
                elemCache.AddOrUpdate(m, t);
            }
            return Walk(m, seed, t);
        }

        // Element = every polygon reachable through shared (topologically welded) vertices.
        // Duplicate verts at the same position are welded to bridge them.
        // (Uncached: direct/test calls always rebuild, so callers that mutate a
        // mesh outside the version guard can't observe stale results.)
        public static HashSet<int> Elements(PolyMesh m, IEnumerable<int> seed, float weld = 1e-4f)
            => Walk(m, seed, BuildElemTable(m, weld));

        static HashSet<int> Walk(PolyMesh m, IEnumerable<int> seed, ElemTable t)
        {
            int nv = m.Verts.Count, nf = m.Faces.Count;
            int[] canon = t.Canon, start = t.Start, idx = t.Idx;

            // Marking a face as visited when it is pushed keeps each face on the stack at most
            // once, even with duplicate seeds.
            var visited = new bool[nf];
            var outF = new HashSet<int>();
            var stack = new Stack<int>();
            foreach (var s in seed)
                if (s >= 0 && s < nf && !visited[s]) { visited[s] = true; outF.Add(s); stack.Push(s); }

            while (stack.Count > 0)
            {
                int f = stack.Pop();
                foreach (int rv in m.Faces[f].V)
                {
                    if (rv >= nv) continue;
                    // Looks up faces by canonical vertex, so faces that touch only through
                    // co-located duplicate vertices still connect.
                    int ci = canon[rv];
                    for (int k = start[ci]; k < start[ci + 1]; k++)
                    {
                        int g = idx[k];
                        if (!visited[g]) { visited[g] = true; outF.Add(g); stack.Push(g); }
                    }
                }
            }
            return outF;
        }

        static ElemTable BuildElemTable(PolyMesh m, float weld)
        {
            int nv = m.Verts.Count, nf = m.Faces.Count;

            // canon[i] = smallest vertex index welded to the same position
            var map = new Dictionary<(int, int, int), int>(nv);
            int[] canon = new int[nv];
            float inv = 1f / weld;
            for (int i = 0; i < nv; i++)
            {
                var p = m.Verts[i];
                // Positions are snapped to a grid of size weld; with weld 1e-4, x values of
                // 0.00004 and 0.00001 both round to cell 0 and weld.
                var key = ((int)MathF.Round(p.X * inv), (int)MathF.Round(p.Y * inv), (int)MathF.Round(p.Z * inv));
                // The first vertex in a cell becomes canonical, so canon[i] is never greater than
                // i.
                if (map.TryGetValue(key, out int c)) canon[i] = c;
                else { map[key] = i; canon[i] = i; }
            }

            // packed polys-per-canonical-vertex adjacency
            int[] start = new int[nv + 1];
            // Counts into slot canon+1, so after the prefix sum start[c] to start[c+1] spans the
            // faces at canonical vertex c. Counts 2,1 become starts 0,2,3.
            foreach (var f in m.Faces) foreach (var v in f.V) if (v < nv) start[canon[v] + 1]++;
            for (int i = 0; i < nv; i++) start[i + 1] += start[i];
            // fill is a write cursor per vertex, so start stays intact for lookups.
            var fill = (int[])start.Clone();
            int[] adj = new int[start[nv]];
            for (int f = 0; f < nf; f++)
                foreach (var v in m.Faces[f].V)
                    if (v < nv) adj[fill[canon[v]]++] = f;

            return new ElemTable { Verts = nv, Faces = nf, Canon = canon, Start = start, Idx = adj };
        }

        /// <summary>Expand a face selection by one ring (faces sharing at least one vertex).</summary>
        public static HashSet<int> GrowFaces(PolyMesh m, ISet<int> faces)
        {
            var verts = new HashSet<int>();
            // Faces touching any selected corner are added; faces are not range-checked here, so
            // stale indices throw.
            foreach (int f in faces) foreach (int v in m.Faces[f].V) verts.Add(v);
            var grown = new HashSet<int>(faces);
            for (int f = 0; f < m.Faces.Count; f++)
                if (m.Faces[f].V.Any(verts.Contains)) grown.Add(f);
            return grown;
        }

        public static HashSet<int> ShrinkFaces(PolyMesh m, ISet<int> faces)
        {
            var outline = new HashSet<int>();
            var touched = new HashSet<int>();
            foreach (int f in faces) foreach (int v in m.Faces[f].V) touched.Add(v);
            for (int f = 0; f < m.Faces.Count; f++)
                if (!faces.Contains(f))
                    foreach (int v in m.Faces[f].V) if (touched.Contains(v)) outline.Add(v);

            // With no unselected neighbours, open edges used by exactly one selected face give the
            // outline, so a closed fully selected mesh stays as it is.
            if (outline.Count == 0) // everything selected - take the boundary
            {
                foreach (var kv in m.BuildEdgeMap())
                    if (kv.Value.Count(faces.Contains) == 1) { outline.Add(kv.Key.A); outline.Add(kv.Key.B); }
            }
            // Drops every selected face that touches the outline, peeling one ring off.
            return faces.Where(f => !m.Faces[f].V.Any(outline.Contains)).ToHashSet();
        }

        public static HashSet<int> GrowVerts(PolyMesh m, ISet<int> verts)
        {
            var grown = new HashSet<int>(verts);
            foreach (var e in m.BuildEdgeMap().Keys)
            {
                if (verts.Contains(e.A)) grown.Add(e.B);
                if (verts.Contains(e.B)) grown.Add(e.A);
            }
            return grown;
        }

        public static HashSet<int> ShrinkVerts(PolyMesh m, ISet<int> verts)
        {
            var shrunk = new HashSet<int>(verts);
            foreach (var e in m.BuildEdgeMap().Keys)
            {
                // A selected vertex with any unselected edge neighbour is removed; isolated
                // vertices stay.
                if (verts.Contains(e.A) && !verts.Contains(e.B)) shrunk.Remove(e.A);
                if (verts.Contains(e.B) && !verts.Contains(e.A)) shrunk.Remove(e.B);
            }
            return shrunk;
        }

        public static HashSet<EdgeKey> ShrinkEdges(PolyMesh m, ISet<EdgeKey> edges)
        {
            // An edge survives only if both its verts keep another selected edge
            var deg = new Dictionary<int, int>();
            // deg counts the selected edges at each vertex; for the chain 0-1-2 only vertex 1 has
            // degree 2, so both of its edges are removed.
            foreach (var e in edges) { deg[e.A] = deg.GetValueOrDefault(e.A) + 1; deg[e.B] = deg.GetValueOrDefault(e.B) + 1; }
            return edges.Where(e => deg[e.A] > 1 && deg[e.B] > 1).ToHashSet();
        }

        public static HashSet<EdgeKey> GrowEdges(PolyMesh m, ISet<EdgeKey> edges)
        {
            var verts = new HashSet<int>();
            foreach (var e in edges) { verts.Add(e.A); verts.Add(e.B); }
            // Takes every mesh edge touching a selected vertex, so the result also holds the
            // original edges that still exist.
            return m.BuildEdgeMap().Keys.Where(e => verts.Contains(e.A) || verts.Contains(e.B)).ToHashSet();
        }

        public static HashSet<int> FacesByMaterial(PolyMesh m, int matId)
            => Enumerable.Range(0, m.Faces.Count).Where(f => m.Faces[f].MatId == matId).ToHashSet();

        public static HashSet<int> FacesBySmoothing(PolyMesh m, uint bits)
            => Enumerable.Range(0, m.Faces.Count).Where(f => (m.Faces[f].Smooth & bits) != 0).ToHashSet();
    }
}
