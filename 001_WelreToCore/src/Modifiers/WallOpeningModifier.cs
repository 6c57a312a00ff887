/*
 * Subtracts a list of openings from a mesh one after another, each cut receiving the previous
 * cut's result. Cut sends meshes over 2000 faces through LocalRegion and CutLocal, which cut a
 * submesh around the opening and weld it back; otherwise CutAll takes the whole mesh. CutAll
 * builds a prism cutter as deep as the wall and subtracts it with Csg. When no depth is found, it
 * falls back to Surface, which cuts a doorway into one face for rect openings, or to SurfaceShape,
 * which clips in-plane faces against the outline. An unchanged mesh comes back as the very input
 * instance, and IsNoOp and CutLocal test for that with ReferenceEquals.
 */
using System.Numerics;
using WelreTo.Core.Mesh;

namespace WelreTo.Core.Modifiers;

/// <summary>Cuts openings into a wall: a boolean through the wall's depth where it
/// has one, a cut into the surface where it doesn't.</summary>
public sealed class WallOpeningModifier : Modifier
{
    /// <summary>
    /// Order matters: each opening is cut from the mesh left by the ones before it.
    /// </summary>
    public List<OpeningRect> Openings = new List<OpeningRect>();

    public WallOpeningModifier() { Name = "Wall Opening"; }
    public override string TypeName => "Wall Opening";
    public override ModifierCategory Category => ModifierCategory.Generate;

    public override Modifier Clone()
    {
        var c = (WallOpeningModifier)base.Clone();
        // The clone gets its own list built from each opening's Copy, so editing the clone's
        // openings leaves this list alone.
        c.Openings = Openings.Select(o => o.Copy()).ToList();
        return c;
    }

    public override PolyMesh Apply(PolyMesh m, bool render)
    {
        foreach (var op in Openings) m = Cut(m, op);
        return m;
    }

    public override bool IsNoOp(PolyMesh m, bool render)
    {
        if (Openings.Count == 0) return true;
        // Small meshes aren't worth checking. On big ones, cut the faces around each
        // opening and see whether anything changed.
        if (m.Faces.Count <= 2000) return false;
        // Each opening is tested against the input mesh, not the mesh left by earlier openings.
        foreach (var op in Openings)
        {
            if (op.Width < 0.01f || op.Height < 0.01f) continue;
            var region = LocalRegion(m, op);
            if (region.Count == 0) continue;
            // A region this large gives no saving, so a change is assumed; with 3000 faces, a
            // region of 2100 or more returns false.
            if (region.Count >= m.Faces.Count * 0.7f) return false;
            var sub = MeshOps.Extract(m, region);
            if (!ReferenceEquals(CutAll(sub, op), sub)) return false;
        }
        return true;
    }

    public static PolyMesh Cut(PolyMesh m, OpeningRect op)
    {
        // Openings under 0.01 on either side and empty meshes return m itself, which callers read
        // as unchanged.
        if (op.Width < 0.01f || op.Height < 0.01f || m.Faces.Count == 0) return m;
        // Booleans on big meshes are slow, so cut only the faces near the opening
        // and weld them back into the rest of the mesh.
        if (m.Faces.Count > 2000)
        {
            var region = LocalRegion(m, op);
            if (region != null)
            {
                if (region.Count == 0) return m;
                // With 5000 faces, a region of 300 goes through CutLocal, while one of 3500 or
                // more falls through to CutAll.
                if (region.Count < m.Faces.Count * 0.7f) return CutLocal(m, op, region);
            }
        }
        return CutAll(m, op);
    }
    // Which faces the cut could touch: those overlapping the cutter's padded bounds.
    static List<int> LocalRegion(PolyMesh m, OpeningRect op)
    {
        var (right, up, n) = op.Axes();
        // The box runs from 0.1 in front of the surface along n to depth plus 0.1 behind it, or
        // 3.1 behind when Depth isn't positive; with Depth 0.2 it covers +0.1 to -0.3.
        float depth = (op.Depth > 0 ? op.Depth : 3f) + 0.1f;
        float rear = 0.1f;
        var mn = new Vector3(float.MaxValue);
        var mx = new Vector3(float.MinValue);
        foreach (var p in op.Outline())
            foreach (float e in new[] { rear, -depth })
            {
                var c = op.Origin + right * p.X + up * p.Y + n * e;
                mn = Vector3.Min(mn, c); mx = Vector3.Max(mx, c);
            }
        mn -= new Vector3(0.05f); mx += new Vector3(0.05f);
        var region = new List<int>();
        var verts = m.Verts;
        for (int i = 0; i < m.Faces.Count; i++)
        {
            var vi = m.Faces[i].V;
            var lo = verts[vi[0]]; var hi = lo;
            for (int k = 1; k < vi.Length; k++) { lo = Vector3.Min(lo, verts[vi[k]]); hi = Vector3.Max(hi, verts[vi[k]]); }
            // Only bounding boxes are compared, so the region can hold faces the cut never
            // reaches.
            if (hi.X < mn.X || lo.X > mx.X || hi.Y < mn.Y || lo.Y > mx.Y || hi.Z < mn.Z || lo.Z > mx.Z) continue;
            region.Add(i);
        }
        return region;
    }

    static PolyMesh CutLocal(PolyMesh m, OpeningRect op, List<int> region)
    {
        var sub = MeshOps.Extract(m, region);
        var cut = CutAll(sub, op);
        // An unchanged submesh returns the original instance, keeping the by-reference unchanged
        // signal.
        if (ReferenceEquals(cut, sub)) return m;
        var inRegion = new HashSet<int>(region);
        var res = new PolyMesh();
        // Original vertices keep their indices so faces outside the region can be copied as they
        // are.
        res.Verts.AddRange(m.Verts);
        var move = new HashSet<int>();
        for (int i = 0; i < m.Faces.Count; i++)
        {
            // The replaced faces' vertices and every cut vertex below go into move, the set handed
            // to WeldByDistance.
            if (inRegion.Contains(i)) foreach (int v in m.Faces[i].V) move.Add(v);
            else res.Faces.Add(m.Faces[i]);
        }
        // Cut vertices follow the originals; with 4000 original vertices, cut vertex 0 becomes
        // 4000, and each cut face's indices shift by that on a clone of the face.
        int off = res.Verts.Count;
        res.Verts.AddRange(cut.Verts);
        for (int j = 0; j < cut.Verts.Count; j++) move.Add(off + j);
        foreach (var f in cut.Faces) { var g = f.Clone(); for (int j = 0; j < g.V.Length; j++) g.V[j] += off; res.Faces.Add(g); }
        // Welding at 1e-4 joins the patch to coinciding vertices of the untouched faces; the
        // region's old vertices, now unused, are then removed.
        MeshOps.WeldByDistance(res, 1e-4f, move);
        res.RemoveUnusedVertices();
        return res;
    }

    static PolyMesh CutAll(PolyMesh m, OpeningRect op)
    {
        var (right, up, n) = op.Axes();
        var centroid = op.At((op.Left + op.Right) * 0.5f, (op.Bottom + op.Top) * 0.5f);
        float depth = op.Depth > 0 ? op.Depth : Thickness(m, centroid, n);
        // With no depth found, the opening is cut into the surface instead of through the wall.
        if (depth <= 0) return Surface(m, op);

        float len = depth + 0.04f;                 // slightly longer than the wall so the booleans are unambiguous
        var cutter = Prism(op.Outline(), len);

        // Give the cutter the material of the face facing along n that lies
        // nearest the opening's centre.
        int mat = -1;
        float best = float.MaxValue;
        foreach (var f in m.Faces)
        {
            // Only faces within about 8 degrees of n count, measured by their first vertex's
            // distance from the centroid along n; if none qualify the cutter keeps material 0.
            if (Vector3.Dot(m.FaceNormal(f), n) < 0.99f) continue;
            float d = MathF.Abs(Vector3.Dot(m.Verts[f.V[0]] - centroid, n));
            if (d < best) { best = d; mat = f.MatId; }
        }
        if (mat >= 0) foreach (var f in cutter.Faces) f.MatId = mat;

        // Rows map the prism's x to right, its length axis y to -n and z to up, starting 0.02 in
        // front; with depth 0.3 the 0.34-long cutter spans +0.02 to -0.32 along n, past both
        // faces.
        var cutterMatrix = new Matrix4x4(right.X, right.Y, right.Z, 0,
                                        -n.X, -n.Y, -n.Z, 0,
                                        up.X, up.Y, up.Z, 0,
                                        0, 0, 0, 1) { Translation = op.Origin + n * 0.02f };
        try
        {
            var result = Csg.Apply(m, Matrix4x4.Identity, cutter, cutterMatrix, Csg.Op.Subtract);
            // An empty result or any exception from Csg returns m itself.
            return result.Faces.Count > 0 ? result : m;
        }
        catch { return m; }
    }

    // A block with the given outline as its ends and depth as its length.
    public static PolyMesh Prism(List<Vector2> outline, float len)
    {
        var cutter = new PolyMesh();
        int n = outline.Count;
        // The first n vertices sit at y 0, the next n at y len; outline X goes to x and outline Y
        // to z.
        for (int i = 0; i < n; i++) cutter.AddVertex(new Vector3(outline[i].X, 0, outline[i].Y));
        for (int i = 0; i < n; i++) cutter.AddVertex(new Vector3(outline[i].X, len, outline[i].Y));
        // The caps use the outline as UVs, the far cap reversed to match its reversed winding.
        cutter.AddFace(Enumerable.Range(0, n).ToArray(), 0, 0).UV = outline.ToArray();
        cutter.AddFace(Enumerable.Range(0, n).Reverse().Select(i => i + n).ToArray(), 0, 0).UV =
            Enumerable.Range(0, n).Reverse().Select(i => outline[i]).ToArray();
        float u = 0;
        for (int i = 0; i < n; i++)
        {
            int j = (i + 1) % n;
            float w = Vector2.Distance(outline[i], outline[j]);
            // Side quads take U from the running perimeter length; for a unit square outline the
            // sides span U 0 to 1, 1 to 2, 2 to 3 and 3 to 4.
            cutter.AddFace(new[] { j, i, i + n, j + n }, 0, 0).UV = new[] { new Vector2(u + w, 0), new Vector2(u, 0), new Vector2(u, len), new Vector2(u + w, len) };
            u += w;
        }
        // A negative signed volume means the faces wind inward for this outline, so vertices and
        // UVs are reversed together to stay paired.
        if (CsgClean.Volume(cutter) < 0)
            foreach (var f in cutter.Faces) { Array.Reverse(f.V); Array.Reverse(f.UV); }
        return cutter;
    }

    // The wall's depth at a point on its surface: the distance along -n to the
    // nearest face looking the other way, or 0 if there is none.
    public static float Thickness(PolyMesh m, Vector3 onSurface, Vector3 n)
    {
        var ray = new Scenes.Ray(onSurface - n * 0.001f, -n);
        float best = float.MaxValue;
        foreach (var f in m.Faces)
        {
            // Only faces turned away from n, with a dot of at most -0.5, can be the wall's back.
            if (Vector3.Dot(m.FaceNormal(f), n) > -0.5f) continue;
            foreach (var (a, b, c) in Triangulator.Triangulate(m, f))
            {
                float fd = Scenes.Picking.RayTriangle(in ray, m.Verts[f.V[a]], m.Verts[f.V[b]], m.Verts[f.V[c]], true);
                if (fd > 0.0001f && fd < best) best = fd;
            }
        }
        // The 0.001 start offset is added back: a back face 0.2 behind the surface is hit at 0.199
        // and reported as 0.2.
        return best < float.MaxValue ? best + 0.001f : 0f;
    }

    // Cuts the opening out of the faces lying in its plane, leaving the wall's depth alone.
    public static PolyMesh CutSurface(PolyMesh m, OpeningRect op) => SurfaceShape(m, op);

    // A rect opening in a wall without depth: cut a doorway into the face in the
    // opening's plane that holds its centre.
    static PolyMesh Surface(PolyMesh m, OpeningRect op)
    {
        if (op.Shape != OpeningShape.Rect) return SurfaceShape(m, op);
        var (right, up, n) = op.Axes();
        var centroid = op.At((op.Left + op.Right) * 0.5f, (op.Bottom + op.Top) * 0.5f);
        for (int fi = 0; fi < m.Faces.Count; fi++)
        {
            var f = m.Faces[fi];
            var nrm = m.FaceNormal(f);
            // The face must face along n within 0.999, and its plane, measured at its first
            // vertex, must pass within 0.001 of the centroid.
            if (Vector3.Dot(nrm, n) < 0.999f) continue;
            if (MathF.Abs(Vector3.Dot(m.Verts[f.V[0]] - centroid, nrm)) > 0.001f) continue;
            var o = m.FaceCenter(f);
            var uv = f.V.Select(v => new Vector2(Vector3.Dot(m.Verts[v] - o, right),
                                                 Vector3.Dot(m.Verts[v] - o, up))).ToArray();
            float fl = uv.Min(p => p.X), fr = uv.Max(p => p.X), fb = uv.Min(p => p.Y);
            var c = new Vector2(Vector3.Dot(centroid - o, right), Vector3.Dot(centroid - o, up));
            // The centroid must lie between the face's left and right extents and above its
            // bottom; the top isn't checked, and only the first face that passes is cut.
            if (c.X < fl || c.X > fr || c.Y < fb) continue;
            var r = m.Clone();
            float l = c.X;             // in o's frame; the hole rides the centre line
            // With the face's lower edge at -1.5, an opening bottom at -1.5 gives 0, a door at
            // floor level, while one at -0.6 gives 0.9; negatives clamp to 0.
            float bot = Vector3.Dot(op.At(0, op.Bottom) - o, up) - fb;   // height above the face piece's lower edge
            if (!Tools.Doorway.Cut(r, fi, op.Width, op.Height, l, MathF.Max(0f, bot)).Ok) return m;
            return r;
        }
        return m;
    }
    // Cut the opening's outline out of the faces lying in its plane, keeping what
    // lies outside it as new faces.
    static PolyMesh SurfaceShape(PolyMesh m0, OpeningRect op)
    {
        var (right, up, n) = op.Axes();
        var outline = op.Outline();
        float oLeft = outline.Min(p => p.X), oRight = outline.Max(p => p.X), oBottom = outline.Min(p => p.Y), oTop = outline.Max(p => p.Y);
        var m = m0.Clone();
        // Reference equality tracks these exact Face objects, limiting the coplanar merge below to
        // new faces.
        var added = new HashSet<Face>(ReferenceEqualityComparer.Instance);
        var faces = new List<Face>();
        bool changed = false;
        foreach (var f in m.Faces)
        {
            if (Vector3.Dot(m.FaceNormal(f), n) < 0.999f || MathF.Abs(Vector3.Dot(m.Verts[f.V[0]] - op.Origin, n)) > 0.001f)
            { faces.Add(f); continue; }
            var poly = f.V.Select(v => new Vector2(Vector3.Dot(m.Verts[v] - op.Origin, right),
                                                   Vector3.Dot(m.Verts[v] - op.Origin, up))).ToList();
            // Faces whose bounds miss the outline's bounds are kept whole.
            if (poly.Max(p => p.X) <= oLeft || poly.Min(p => p.X) >= oRight ||
                poly.Max(p => p.Y) <= oBottom || poly.Min(p => p.Y) >= oTop)
            { faces.Add(f); continue; }
            // Carry the face's UVs over to the pieces through its plane.
            var uvOf = AffineUv(m, f, p => new Vector2(Vector3.Dot(p - op.Origin, right), Vector3.Dot(p - op.Origin, up)));
            var polys = new List<List<Vector2>>();
            // Concave faces are first split into triangles, since each piece is clipped as one
            // polygon.
            if (IsConvex(poly)) polys.Add(poly);
            else foreach (var (a, b, c) in Triangulator.Triangulate(m, f))
                    polys.Add(new List<Vector2> { poly[a], poly[b], poly[c] });
            var clipped = new List<List<Vector2>>();
            foreach (var pp in polys)
            {
                var shape = pp;
                // For each outline edge, the part right of it is kept as a new piece and the left
                // part goes on to the next edge; what lies left of every edge is the hole and is
                // dropped, as are pieces of signed area up to 1e-7.
                for (int e = 0; e < outline.Count && shape.Count >= 3; e++)
                {
                    var a = outline[e]; var b = outline[(e + 1) % outline.Count];
                    var part = Clip(shape, a, b, keepLeft: false);
                    if (Area(part) > 1e-7f) clipped.Add(part);
                    shape = Clip(shape, a, b, keepLeft: true);
                }
            }
            // Any face overlapping the outline's bounds is replaced by its pieces, even if they
            // cover it whole.
            changed = true;
            foreach (var part in clipped)
            {
                var g = new Face(part.Select(q => m.AddVertex(op.Origin + right * q.X + up * q.Y)).ToArray(), f.MatId, f.Smooth)
                {
                    UV = part.Select(uvOf).ToArray(),
                    Col = System.Linq.Enumerable.Repeat(f.Col[0], part.Count).ToArray()
                };
                if (f.Col1 != null) g.Col1 = System.Linq.Enumerable.Repeat(f.Col1[0], part.Count).ToArray();
                faces.Add(g);
                added.Add(g);
            }
        }
        // No face hit, so m0 itself is returned as the unchanged signal.
        if (!changed) return m0;
        m.Faces = faces;
        // Welding joins the pieces' shared corners, T-junctions are fixed, and only the new faces
        // are merged into larger coplanar faces before collinear vertices are dissolved.
        MeshOps.WeldByDistance(m, 1e-5f, null);
        Csg.FixTJunctions(m, 1e-5f);
        Csg.MergeCoplanar(m, f => added.Contains(f));
        CsgClean.DissolveCollinear(m);
        m.RemoveUnusedVertices();
        return m;
    }

    // Sutherland-Hodgman clip of poly against the line through a and b, keeping
    // the left side or the right one.
    static List<Vector2> Clip(List<Vector2> poly, Vector2 a, Vector2 b, bool keepLeft)
    {
        // Side is the cross product of b - a with p - a, positive left of a-to-b, negated when
        // keeping the right.
        float Side(Vector2 p) { var s = (b.X - a.X) * (p.Y - a.Y) - (b.Y - a.Y) * (p.X - a.X); return keepLeft ? s : -s; }
        var output = new List<Vector2>(poly.Count + 2);
        for (int i = 0; i < poly.Count; i++)
        {
            var cur = poly[i]; var nxt = poly[(i + 1) % poly.Count];
            float c = Side(cur), nn = Side(nxt);
            if (c >= 0) output.Add(cur);
            if ((c > 0 && nn < 0) || (c < 0 && nn > 0))
                output.Add(cur + (nxt - cur) * (c / (c - nn)));
        }
        var outcrop = new List<Vector2>();
        // Consecutive points under 1e-6 apart are merged, and a last point equal to the first is
        // dropped.
        foreach (var p in output) if (outcrop.Count == 0 || Vector2.DistanceSquared(outcrop[outcrop.Count - 1], p) > 1e-12f) outcrop.Add(p);
        if (outcrop.Count > 1 && Vector2.DistanceSquared(outcrop[0], outcrop[outcrop.Count - 1]) <= 1e-12f) outcrop.RemoveAt(outcrop.Count - 1);
        return outcrop;
    }

    static float Area(List<Vector2> p)
    {
        if (p.Count < 3) return 0;
        float s = 0;
        // Shoelace sum, positive when counter-clockwise: (0,0),(1,0),(1,1),(0,1) gives 1.
        for (int i = 0; i < p.Count; i++) { var q = p[(i + 1) % p.Count]; s += p[i].X * q.Y - q.X * p[i].Y; }
        return s * 0.5f;
    }

    // An outline is convex iff every corner turns the same way.
    static bool IsConvex(List<Vector2> p)
    {
        for (int i = 0; i < p.Count; i++)
        {
            var a = p[i]; var b = p[(i + 1) % p.Count]; var c = p[(i + 2) % p.Count];
            if ((b.X - a.X) * (c.Y - b.Y) - (b.Y - a.Y) * (c.X - b.X) < -1e-9f) return false;
        }
        // A positive area is also required, so a clockwise convex outline returns false and gets
        // triangulated.
        return Area(p) > 0;
    }

    // The affine map from the face's own plane to its UVs.
    static Func<Vector2, Vector2> AffineUv(PolyMesh m, Face f, Func<Vector3, Vector2> to2)
    {
        var poly = f.V.Select(v => to2(m.Verts[v])).ToArray();
        // Takes the first fan triangle from corner 0 whose edges aren't parallel.
        for (int i = 1; i + 1 < poly.Length; i++)
        {
            var e1 = poly[i] - poly[0];
            var e2 = poly[i + 1] - poly[0];
            float det = e1.X * e2.Y - e1.Y * e2.X;
            if (MathF.Abs(det) < 1e-9f) continue;
            var u0 = f.UV[0];
            var du1 = f.UV[i] - u0;
            var du2 = f.UV[i + 1] - u0;
            return q =>
            {
                var d = q - poly[0];
                // Cramer's rule solves q - poly[0] = u e1 + v e2; with e1 (1,0), e2 (0,1) and d
                // (0.5,0.25), u is 0.5 and v 0.25.
                float u = (d.X * e2.Y - d.Y * e2.X) / det;
                float v = (e1.X * d.Y - e1.Y * d.X) / det;
                return u0 + du1 * u + du2 * v;
            };
        }
        // If every fan triangle is degenerate, every point gets the face's first UV.
        return _ => f.UV[0];
    }
}
