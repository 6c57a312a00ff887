namespace WelreTo.Core.Mesh
{
    // ── selection sets (port of Max subobject selections) ───────────────────
    public sealed class PolySelection
    {
        public HashSet<int> Verts = new();   // for Vertex
        public HashSet<EdgeKey> Edges = new();   // for Edge / Border
        public HashSet<int> Faces = new();   // for Polygon / Element

        public void Clear() { Verts.Clear(); Edges.Clear(); Faces.Clear(); }

        /// <summary>
        /// Copies each set so the clone and the original can be edited independently; EdgeKey
        /// values are copied with the set.
        /// </summary>
        public PolySelection Clone()
        {
            return new PolySelection { Verts = new HashSet<int>(Verts), Edges = new HashSet<EdgeKey>(Edges), Faces = new HashSet<int>(Faces) };
        }

        /// <summary>
        /// Edge and Border share one edge set, and Polygon and Element share one face set, so
        /// switching between those pairs keeps the selection.
        /// </summary>
        public int Count(SubObject level) => level switch
        {
            SubObject.Vertex => Verts.Count,
            SubObject.Edge or SubObject.Border => Edges.Count,
            SubObject.Polygon or SubObject.Element => Faces.Count,
            _ => 0,
        };

        /// <summary>
        /// Drop indices that no longer exist in <paramref name="m"/> (stale selections from
        /// before an undo, Delete, Detach, etc.) so operators never index out of range.
        /// </summary>
        public void Sanitise(PolyMesh m)
        {
            Verts.RemoveWhere(v => v < 0 || v >= m.Verts.Count);
            Faces.RemoveWhere(f => f < 0 || f >= m.Faces.Count);
            if (Edges.Count == 0) return;

            // An EdgeKey is only meaningful while its two vertices still share a
            // face. Builds an adjacency index once (a linear scan over
            // m.Faces for every edge becomes quadratic the moment a
            // selection holds more than a handful of edges), then keeps
            // just the edges that still resolve.
            var (vertStart, vertIdx) = m.BuildVertexFacesPacked();
            int nVert = m.Verts.Count;

            // An edge is dropped if either vertex is out of range, checked before indexing
            // vertStart, or if no face touching A still has A and B adjacent in either winding.
            Edges.RemoveWhere(e =>
            {
                if (e.A < 0 || e.A >= nVert || e.B < 0 || e.B >= nVert) return true;
                for (int k = vertStart[e.A]; k < vertStart[e.A + 1]; k++)
                {
                    var v = m.Faces[vertIdx[k]].V;
                    int n = v.Length;
                    for (int i = 0; i < n; i++)
                    {
                        // The modulo closes the polygon, so the last vertex pairs with the first;
                        // a quad 0,1,2,3 also yields the edge 3-0.
                        int a = v[i], b = v[(i + 1) % n];
                        if ((a == e.A && b == e.B) || (a == e.B && b == e.A)) return false;
                    }
                }
                return true;
            });
        }

        public HashSet<int> VerticesOf(PolyMesh m, SubObject level)
        {
            switch (level)
            {
                case SubObject.Vertex:
                    return Verts.Where(v => v >= 0 && v < m.Verts.Count).ToHashSet();
                case SubObject.Edge:
                case SubObject.Border:
                    {
                        var s = new HashSet<int>();
                        foreach (var e in Edges)
                        {
                            // Only the upper bound is checked here, so these vertices are not
                            // range-checked the way Vertex and Polygon selections are.
                            if (e.A < m.Verts.Count && e.B < m.Verts.Count)
                            { s.Add(e.A); s.Add(e.B); }
                        }
                        return s;
                    }
                case SubObject.Polygon:
                case SubObject.Element:
                    {
                        var s = new HashSet<int>();
                        foreach (var f in Faces)
                        {
                            if (f < 0 || f >= m.Faces.Count) continue;
                            foreach (var v in m.Faces[f].V) s.Add(v);
                        }
                        return s;
                    }
                default:
                    // Any other level falls back to every vertex in the mesh, so converting from
                    // it selects everything the target level can hold.
                    return new HashSet<int>(Enumerable.Range(0, m.Verts.Count));
            }
        }

        // Convert the current selection between levels (Max "Convert Sub-Object Selection")
        public void Convert(PolyMesh m, SubObject from, SubObject to)
        {
            // Gathers the vertices of the source level first, so every target is rebuilt only from
            // vertex membership.
            var verts = VerticesOf(m, from);
            switch (to)
            {
                case SubObject.Vertex:
                    Verts = verts;
                    break;
                case SubObject.Edge:
                    // Keeps an edge only when both ends are in the set, so a single selected
                    // vertex yields no edges.
                    Edges = m.BuildEdgeMap().Keys.Where(e => verts.Contains(e.A) && verts.Contains(e.B)).ToHashSet();
                    break;
                case SubObject.Border:
                    Edges = MeshOps.BorderEdges(m).Where(e => verts.Contains(e.A) && verts.Contains(e.B)).ToHashSet();
                    break;
                case SubObject.Polygon:
                case SubObject.Element:
                    // A face is kept only when all of its corners are selected; Element then
                    // widens that to whole connected pieces.
                    Faces = Enumerable.Range(0, m.Faces.Count).Where(f => m.Faces[f].V.All(verts.Contains)).ToHashSet();
                    if (to == SubObject.Element) Faces = MeshSelect.Elements(m, Faces);
                    break;
            }
        }
    }
}
