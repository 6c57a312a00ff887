/*
 * Cuts door and window openings into a building's render model and collision, and yields
 * replacement file bytes. Patches is the entry point. It loads the building's drawable and runs
 * CutModel to drop triangles inside any door or window box. It then scans collision files that
 * share the model's area prefix and runs CutCollision on those whose bounds reach a door.
 * CutCollision uses Overlaps to pick triangles, and Subtract with Clip to rebuild them, working in
 * each door's local frame (Local, World). N and X convert between SharpDX and System.Numerics
 * vectors.
 */
using System.Numerics;
using CodeWalker.GameFiles;
using WelreTo.Core.Gta.Game;
using WelreTo.Core.Scenes;

namespace WelreTo.Core.Gta.Map;

public static class EntranceCut
{
    /// <summary>
    /// Separating-axis test between a triangle and the door's local box. The box spans ±Width/2 in
    /// X, ±Depth in Y, and -0.3 to Height in Z. It returns true only when none of the 13 axes
    /// separates them.
    /// </summary>
    public static bool Overlaps(DoorBox b, Vector3 p0, Vector3 p1, Vector3 p2)
    {
        var a = b.Local(p0);
        var c = b.Local(p1);
        var d = b.Local(p2);
        // The Z extent is centred on mid. With Height 2.2, hz is 1.25 and mid is 0.95, so the box
        // runs from -0.3 to 2.2.
        var hx = b.Width / 2f; var hy = b.Depth; var hz = (b.Height + 0.3f) / 2f;
        var half = new Vector3(hx, hy, hz);
        var mid = new Vector3(0, 0, (b.Height - 0.3f) / 2f);
        a -= mid; c -= mid; d -= mid;

        // These three checks are the box face axes: the triangle's extent on each local axis is
        // compared with the half size.
        if (MathF.Max(a.X, MathF.Max(c.X, d.X)) < -half.X || MathF.Min(a.X, MathF.Min(c.X, d.X)) > half.X) return false;
        if (MathF.Max(a.Y, MathF.Max(c.Y, d.Y)) < -half.Y || MathF.Min(a.Y, MathF.Min(c.Y, d.Y)) > half.Y) return false;
        if (MathF.Max(a.Z, MathF.Max(c.Z, d.Z)) < -half.Z || MathF.Min(a.Z, MathF.Min(c.Z, d.Z)) > half.Z) return false;

        var normal = Vector3.Cross(c - a, d - a);
        // r is the box's projected radius on the triangle normal. A triangle plane farther from
        // the centre than r misses the box.
        float r = half.X * MathF.Abs(normal.X) + half.Y * MathF.Abs(normal.Y) + half.Z * MathF.Abs(normal.Z);
        if (MathF.Abs(Vector3.Dot(normal, a)) > r) return false;

        var edges = new[] { c - a, d - c, a - d };
        var axes = new[] { Vector3.UnitX, Vector3.UnitY, Vector3.UnitZ };
        foreach (var e in edges) foreach (var u in axes)
        {
            var ax = Vector3.Cross(e, u);
            // An edge parallel to a box axis gives a zero cross product, which can't separate
            // anything, so it is skipped.
            if (ax.LengthSquared() < 1e-12f) continue;
            float t0 = Vector3.Dot(ax, a), t1 = Vector3.Dot(ax, c), t2 = Vector3.Dot(ax, d);
            float rr = half.X * MathF.Abs(ax.X) + half.Y * MathF.Abs(ax.Y) + half.Z * MathF.Abs(ax.Z);
            if (MathF.Min(t0, MathF.Min(t1, t2)) > rr) return false;
            if (MathF.Max(t0, MathF.Max(t1, t2)) < -rr) return false;
        }
        return true;
    }

    /// <summary>
    /// Returns the parts of the triangle outside the door's X/Z opening as world-space triangles. Y
    /// is never clipped, so the hole passes through the full depth. The part inside the opening is
    /// discarded.
    /// </summary>
    public static List<Vector3[]> Subtract(DoorBox b, Vector3 p0, Vector3 p1, Vector3 p2)
    {
        var outTris = new List<Vector3[]>();
        var poly = new List<Vector3> { b.Local(p0), b.Local(p1), b.Local(p2) };
        // Each plane is a normal and offset in local space: left side, right side, above Height,
        // and below -0.3.
        var planes = new[]
        {
            ( new Vector3(-1, 0, 0),  b.Width / 2f ),
            ( new Vector3( 1, 0, 0),  b.Width / 2f ),
            ( new Vector3(0, 0,  1),  b.Height ),
            ( new Vector3(0, 0, -1),  0.3f ),
        };
        foreach (var (n, d) in planes)
        {
            // The piece beyond the plane is emitted as a fan from its first vertex. The rest is
            // carried on to the next plane, so the pieces do not overlap.
            var outside = Clip(poly, n, d);
            var inside = Clip(poly, -n, -d);
            if (outside.Count >= 3)
                for (int i = 1; i + 1 < outside.Count; i++)
                    outTris.Add(new[] { b.World(outside[0]), b.World(outside[i]), b.World(outside[i + 1]) });
            poly = inside;
            // Once the remainder is empty or degenerate, nothing is left to split.
            if (poly.Count < 3) break;
        }
        return outTris;
    }

    /// <summary>
    /// Keeps the side of the polygon where n·p - d ≥ 0, adding crossing points on edges that change
    /// side. For example, da = 1 and dc = -3 give t = 0.25 along the edge.
    /// </summary>
    private static List<Vector3> Clip(List<Vector3> poly, Vector3 n, float d)
    {
        var res = new List<Vector3>();
        for (int i = 0; i < poly.Count; i++)
        {
            var a = poly[i]; var c = poly[(i + 1) % poly.Count];
            float da = Vector3.Dot(n, a) - d, dc = Vector3.Dot(n, c) - d;
            if (da >= 0) res.Add(a);
            if (da >= 0 != dc >= 0)
                res.Add(a + (c - a) * (da / (da - dc)));
        }
        if (res.Count >= 3)
        {
            float area = 0;
            for (int i = 1; i + 1 < res.Count; i++)
                area += Vector3.Cross(res[i] - res[0], res[i + 1] - res[0]).Length() * 0.5f;
            // A result with a fan area under 1e-4 is cleared, so slivers yield no triangles.
            if (area < 1e-4f) res.Clear();
        }
        return res;
    }

    private static Vector3 N(SharpDX.Vector3 v) => new(v.X, v.Y, v.Z);

    private static SharpDX.Vector3 X(Vector3 v) => new(v.X, v.Y, v.Z);

    /// <summary>
    /// Edits every geometry under root in place and returns how many original polygons were removed
    /// or replaced, not how many pieces were added.
    /// </summary>
    public static int CutCollision(CodeWalker.GameFiles.Bounds root, IList<DoorBox> doors)
    {
        int total = 0;
        foreach (var geom in Geometries(root))
        {
            if (geom.Polygons == null) continue;
            var cuts = new List<(CodeWalker.GameFiles.BoundPolygonTriangle Poly, byte Material, List<Vector3[]> Tris)>();
            var gone = new List<CodeWalker.GameFiles.BoundPolygon>();
            foreach (var p in geom.Polygons)
            {
                if (p is CodeWalker.GameFiles.BoundPolygonBox box && box.VertexIndices != null && box.VertexIndices.Length > 0)
                {
                    // set[k][d] is box vertex k in door d's local space. Each door's local AABB is
                    // then taken from it.
                    var set = box.VertexIndices.Select(i => doors.Select(d => d.Local(N(geom.GetVertexPos(i)))).ToArray()).ToArray();
                    for (int d = 0; d < doors.Count; d++)
                    {
                        var dd = doors[d];
                        float minx = set.Min(q => q[d].X), maxx = set.Max(q => q[d].X);
                        float miny = set.Min(q => q[d].Y), maxy = set.Max(q => q[d].Y);
                        float minz = set.Min(q => q[d].Z), maxz = set.Max(q => q[d].Z);
                        // A box polygon is removed when its local AABB meets the door in X and Y
                        // and spans any of the 0.8 to 1.2 height band.
                        if (!(maxx < -dd.Width / 2f || minx > dd.Width / 2f || maxy < -dd.Depth || miny > dd.Depth || minz > 1.2f || maxz < 0.8f))
                        {
                            gone.Add(box); break;
                        }
                    }
                    continue;
                }
                if (p is not CodeWalker.GameFiles.BoundPolygonTriangle tri) continue;
                var a = N(geom.GetVertexPos(tri.vertIndex1));
                var b = N(geom.GetVertexPos(tri.vertIndex2));
                var c = N(geom.GetVertexPos(tri.vertIndex3));
                foreach (var door in doors)
                    if (Overlaps(door, a, b, c))
                    {
                        var n = Vector3.Cross(b - a, c - a);
                        // The break leaves the door loop, so a triangle whose normal is steeper
                        // than 0.7 in Z is kept whole even if other doors overlap it.
                        if (n.LengthSquared() > 0 && MathF.Abs(Vector3.Normalize(n).Z) > 0.7f) break; // walk-on floor
                        // The material comes from the triangle's own slot, or 0 when the slot is
                        // absent.
                        byte mat = geom.PolygonMaterialIndices != null && tri.Index < geom.PolygonMaterialIndices.Length ? geom.PolygonMaterialIndices[tri.Index] : (byte)0;
                        cuts.Add((tri, mat, Subtract(door, a, b, c)));
                        break;
                    }
            }
            if (cuts.Count == 0 && gone.Count == 0) continue;
            // Deletion waits until the scan of Polygons has finished, so the collection is not
            // changed while it is being enumerated.
            foreach (var p in gone) geom.DeletePolygon(p);
            foreach (var (poly, _, _) in cuts) geom.DeletePolygon(poly);
            foreach (var (_, mat, pieces) in cuts)
                foreach (var tri in pieces)
                {
                    // Once the vertex count nears short.MaxValue, the remaining pieces are not
                    // added.
                    if (geom.Vertices != null && geom.Vertices.Length + 3 >= short.MaxValue) break;
                    var np = (CodeWalker.GameFiles.BoundPolygonTriangle)geom.AddPolygon(CodeWalker.GameFiles.BoundPolygonType.Triangle);
                    geom.SetVertexPos(np.vertIndex1, X(tri[0]));
                    geom.SetVertexPos(np.vertIndex2, X(tri[1]));
                    geom.SetVertexPos(np.vertIndex3, X(tri[2]));
                    // New pieces get ushort.MaxValue in every edge index instead of links to their
                    // neighbours.
                    np.edgeIndex1 = np.edgeIndex2 = np.edgeIndex3 = ushort.MaxValue;
                    if (geom.PolygonMaterialIndices != null && np.Index < geom.PolygonMaterialIndices.Length)
                        geom.PolygonMaterialIndices[np.Index] = mat;
                }
            total += cuts.Count + gone.Count;
            // A BVH geometry is rebuilt after its polygons change.
            if (geom is CodeWalker.GameFiles.BoundBVH bvh) bvh.BuildBVH(true);
        }
        return total;
    }

    /// <summary>
    /// Flattens composite bounds depth-first into their leaf geometries, skipping null children.
    /// Other bound types yield nothing.
    /// </summary>
    private static IEnumerable<CodeWalker.GameFiles.BoundGeometry> Geometries(CodeWalker.GameFiles.Bounds b)
    {
        if (b is CodeWalker.GameFiles.BoundComposite c && c.Children?.data_items != null)
        {
            foreach (var ch in c.Children.data_items)
                if (ch != null) foreach (var g in Geometries(ch)) yield return g;
        }
        else if (b is CodeWalker.GameFiles.BoundGeometry g) yield return g;
    }

    public static (Vector3 Min, Vector3 Max) Box(CodeWalker.GameFiles.Bounds b) => (N(b.BoxMin), N(b.BoxMax));

    /// <summary>
    /// Removes, in place, each triangle whose three world-space corners all pass Inside for some
    /// box with a 0.15 argument. Returns the number removed.
    /// </summary>
    public static int CutModel(CodeWalker.GameFiles.Drawable? d, Matrix4x4 world, IList<DoorBox> doors)
    {
        if (d?.AllModels == null) return 0;
        int n = 0;
        foreach (var m in d.AllModels)
        {
            if (m?.Geometries == null) continue;
            foreach (var g in m.Geometries)
            {
                var vd = g?.VertexData;
                var ib = g?.IndexBuffer;
                if (vd == null || ib?.Indices == null) continue;
                var keep = new List<ushort>(ib.Indices.Length);
                for (int i = 0; i + 2 < ib.Indices.Length; i += 3)
                {
                    // Element 0 of each vertex is read as its position and moved into world space
                    // with the given matrix.
                    var w0 = Vector3.Transform(N(vd.GetVector3(ib.Indices[i], 0)), world);
                    var w1 = Vector3.Transform(N(vd.GetVector3(ib.Indices[i + 1], 0)), world);
                    var w2 = Vector3.Transform(N(vd.GetVector3(ib.Indices[i + 2], 0)), world);
                    if (doors.Any(b => b.Inside(w0, 0.15f) && b.Inside(w1, 0.15f) && b.Inside(w2, 0.15f)))
                    {
                        n++;
                        continue;
                    }
                    keep.Add(ib.Indices[i]); keep.Add(ib.Indices[i + 1]); keep.Add(ib.Indices[i + 2]);
                }
                // Indices past the last full triple are never copied to keep, so such a buffer is
                // always rewritten without them.
                if (keep.Count != ib.Indices.Length)
                {
                    ib.Indices = keep.ToArray();
                    ib.IndicesCount = (uint)keep.Count;
                    // the rendered geometry keeps its own copy of the index count
                    g!.IndicesCount = ib.IndicesCount;
                    g.TrianglesCount = ib.IndicesCount / 3;
                }
            }
        }
        return n;
    }

    /// <summary>
    /// Lazy sequence of replacement files: first the entrance model, then collision files. Windows
    /// are cut from the model only, and the collision pass needs at least one door.
    /// </summary>
    public static IEnumerable<(string File, byte[] Bytes, string Note)> Patches(GameFiles? g, GtaProjectSettings st)
    {
        var doors = DoorBox.FromArray(st.EntranceCut);
        var windows = DoorBox.FromArray(st.WindowCut);
        if (g == null || doors.Count + windows.Count == 0) yield break;
        var all = doors.Concat(windows).ToList();

        if (!string.IsNullOrEmpty(st.EntranceModel) && st.EntranceModelWorld is { Length: 16 } wf16)
        {
            // The 16 floats fill the matrix in M11 to M44 order.
            var wm = new Matrix4x4(wf16[0], wf16[1], wf16[2], wf16[3], wf16[4], wf16[5], wf16[6], wf16[7],
                wf16[8], wf16[9], wf16[10], wf16[11], wf16[12], wf16[13], wf16[14], wf16[15]);
            var asset = g.FindModel(MapDocument.Hash(st.EntranceModel));
            if (asset != null && asset.Ext == ".ydr")
            {
                byte[]? bytes = null;
                int n = 0;
                // C# forbids yield return inside a try that has a catch, so results are stored in
                // locals and yielded afterwards. Any failure just yields no patch.
                try
                {
                    var ydr = g.LoadYdr(asset);
                    n = CutModel(ydr?.Drawable, wm, all);
                    if (n > 0) bytes = ydr!.Save();
                }
                catch { }
                if (bytes != null)
                    yield return (asset.Name + ".ydr", bytes,
                        $"{asset.Name}.ydr: {n} triangle(s) of its doors and windows taken out of the building's model (this copy replaces the game's).");
            }
        }

        if (AreaPrefix(st.EntranceModel ?? "") is not { } prefix || doors.Count == 0) yield break;
        var seen = new HashSet<string>();
        // Sorting on the bool puts paths containing "patch" or "dlc" first.
        foreach (var a in g.Search(prefix, false, false, false, true).Where(x => x.Ext == ".ybn")
                       .OrderByDescending(x => x.Path?.Contains("patch", StringComparison.OrdinalIgnoreCase) == true
                                            || x.Path?.Contains("dlc", StringComparison.OrdinalIgnoreCase) == true))
        {
            // Names are compared lower-cased, so only the first copy of each file name is cut.
            if (!seen.Add(a.Name.ToLowerInvariant())) continue;
            CodeWalker.GameFiles.YbnFile? ybn = null;
            try { ybn = g.LoadYbn(a); } catch { }
            if (ybn?.Bounds == null) continue;
            var (mn, mx) = Box(ybn.Bounds);
            // A file is skipped unless some door's position lies within its bounds grown by 1 in X
            // and Y, and the door's height range meets the bounds' Z range.
            if (!doors.Any(d => d.At.X > mn.X - 1 && d.At.Y > mn.Y - 1 && d.At.X < mx.X + 1 && d.At.Y < mx.Y + 1
                             && d.At.Z + d.Height > mn.Z && d.At.Z < mx.Z)) continue;
            byte[]? bytes = null;
            int n = 0;
            try { n = CutCollision(ybn.Bounds, doors); if (n > 0) bytes = ybn.Save(); } catch { }
            if (bytes != null)
                yield return (a.Name + ".ybn", bytes, $"{a.Name}.ybn: {n} collision triangle(s) across the entrance cut round the doorway (this copy replaces the game's).");
        }
    }

    /// <summary>
    /// Lower-cases the name, splits it on '_', skips one leading token from the listed set, and
    /// joins the next two tokens. For example, "hei_dt1_02_build" gives "dt1_02", while "foo" or ""
    /// gives null.
    /// </summary>
    public static string? AreaPrefix(string model)
    {
        var p = model.ToLowerInvariant().Split('_');
        int s = p.Length > 0 && p[0] is "hei" or "imp" or "sum" or "lr" or "ba" or "tr" or "sf" or "xm" ? 1 : 0;
        return p.Length < s + 2 ? null : p[s] + "_" + p[s + 1];
    }
}
