/*
 * Cuts a rectangular opening into a wall polygon of a PolyMesh and builds a matching door panel.
 * Cut projects the face into a 2D frame, with Right along the wall and Up as world Z projected
 * onto it, and checks that the face is a rectangle. It then removes the face and adds up to four
 * pieces: left, right, and optionally a lintel above and a sill below. Afterwards it inserts the
 * new edge vertices into neighbouring faces so their shared edges match. MidShift gives an offset
 * that centers the opening for Cut, and Leaf sizes a panel from the Width and Height reported in
 * Result.
 */
namespace WelreTo.Core.Tools;

using System.Numerics;
using WelreTo.Core.Mesh;

/// <summary>
/// Carves a rectangular opening into a flat wall. The wall face is split into
/// pieces around the opening, so every piece keeps its material, vertex color
/// and smooth flags.
/// </summary>
public static class Doorway
{
    public sealed class Result
    {
        /// <summary>
        /// False when Cut rejected the face or the size; Message then gives the reason and the
        /// other fields stay at their defaults.
        /// </summary>
        public bool Ok;
        public string Message;
        public Vector3 BottomCenter;     // bottom center of the opening
        public Vector3 Right, Up, Normal; // wall local axes (outward normal)
        public float Width, Height;       // actual cut size
    }

    /// <summary>Horizontal center of a wall face in its (Right, Up) frame.</summary>
    public static float MidShift(PolyMesh m, int faceIndex)
    {
        var f = m.Faces[faceIndex];
        var n = m.FaceNormal(f);
        // World Z minus its component along the normal; a near-zero result means the face is
        // horizontal, and 0 is returned.
        var up = Vector3.UnitZ - n * Vector3.Dot(Vector3.UnitZ, n);
        if (up.LengthSquared() < 1e-6f) return 0;
        var right = Vector3.Normalize(Vector3.Cross(Vector3.Normalize(up), n));
        var o = m.FaceCenter(f);
        var us = f.V.Select(v => Vector3.Dot(m.Verts[v] - o, right)).ToArray();
        // Offset of the extent's midpoint from FaceCenter along Right; passing it as Cut's offset
        // centers the opening even where FaceCenter is not the middle of the extent.
        return (us.Min() + us.Max()) / 2;
    }

    /// <summary>
    /// Cuts the opening. The face must be a rectangle (one quad per wall, like
    /// MLO room boxes). offset = opening center from the wall center along Right.
    /// </summary>
    public static Result Cut(PolyMesh m, int faceIndex, float width, float height, float offset = 0, float sill = 0)
    {
        var res = new Result();
        var f = m.Faces[faceIndex];
        var n = m.FaceNormal(f);
        if (n.LengthSquared() < 1e-12f) { res.Message = "Degenerate face."; return res; }
        var up = Vector3.UnitZ - n * Vector3.Dot(Vector3.UnitZ, n);
        // For a unit normal |up|² equals 1 - nz², so this rejects faces whose normal lies within
        // 30 degrees of vertical.
        if (up.LengthSquared() < 0.25f) { res.Message = "Pick a wall face (not a floor or ceiling)."; return res; }
        up = Vector3.Normalize(up);
        var right = Vector3.Normalize(Vector3.Cross(up, n));
        var o = m.FaceCenter(f);
        var pr = f.V.Select(v => new Vector2(Vector3.Dot(m.Verts[v] - o, right), Vector3.Dot(m.Verts[v] - o, up))).ToArray();
        float r0 = pr.Min(p => p.X), r1 = pr.Max(p => p.X), u0 = pr.Min(p => p.Y), u1 = pr.Max(p => p.Y);
        // Rectangle test in the projected frame: at least four vertices, every vertex on one of
        // the four bounding lines within 1e-3, and all four corners present; extra vertices along
        // the sides are allowed and are kept later.
        if (f.V.Length < 4 || !pr.All(p =>
                Math.Abs(p.X - r0) < 1e-3f || Math.Abs(p.X - r1) < 1e-3f ||
                Math.Abs(p.Y - u0) < 1e-3f || Math.Abs(p.Y - u1) < 1e-3f)
            || !pr.Any(p => Math.Abs(p.X - r0) < 1e-3f && Math.Abs(p.Y - u0) < 1e-3f)
            || !pr.Any(p => Math.Abs(p.X - r1) < 1e-3f && Math.Abs(p.Y - u0) < 1e-3f)
            || !pr.Any(p => Math.Abs(p.X - r1) < 1e-3f && Math.Abs(p.Y - u1) < 1e-3f)
            || !pr.Any(p => Math.Abs(p.X - r0) < 1e-3f && Math.Abs(p.Y - u1) < 1e-3f))
        { res.Message = "The wall face must be a rectangle (one quad per wall, like MLO room boxes)."; return res; }

        // Coordinates from here on are relative to FaceCenter o, with b0 and t0 measured up from
        // u0; for example u0 = -1.5, sill 0.9 and height 1.2 give b0 = -0.6 and t0 = 0.6.
        float cen = offset;
        float x0 = cen - width / 2, x1 = cen + width / 2;
        float t0 = u0 + sill + height, b0 = u0 + sill;
        // Leaves more than 0.01 of wall on each side so the left and right pieces keep a width.
        if (x0 <= r0 + 0.01f || x1 >= r1 - 0.01f)
        { res.Message = "The opening is wider than the wall (or too close to its corners)."; return res; }
        // A top within 0.01 of the wall top snaps to it, and then no lintel piece is made.
        if (t0 >= u1 - 0.01f) t0 = u1;            // full height cut down to the ceiling
        bool hasLintel = t0 < u1 - 1e-4f;
        bool hasSill = sill > 1e-4f;

        // remember the original boundary corners before we change anything
        int c00 = Idx(false, false), c10 = Idx(true, false), c11 = Idx(true, true), c01 = Idx(false, true);
        int Idx(bool hiR, bool hiU) => Array.FindIndex(pr, p => Math.Abs(p.X - (hiR ? r1 : r0)) < 1e-3f && Math.Abs(p.Y - (hiU ? u1 : u0)) < 1e-3f);
        Vector2 NearUV(float x, float y)
        {
            // Bilinear blend of the four corner UVs by position; the middle of the bottom edge,
            // for example, gets the average of the two bottom corners' UVs.
            float tx = (x - r0) / (r1 - r0), ty = (y - u0) / (u1 - u0);
            return Vector2.Lerp(Vector2.Lerp(f.UV[c00], f.UV[c10], tx), Vector2.Lerp(f.UV[c01], f.UV[c11], tx), ty);
        }

        var cache = new Dictionary<(int, int), int>();
        // Gives one vertex per position across all pieces, keyed by coordinates rounded to 1e-4;
        // an original face vertex at that spot is reused, otherwise a new mesh vertex is placed in
        // the wall plane.
        int VertexAt(float x, float y)
        {
            var key = ((int)MathF.Round(x * 10000), (int)MathF.Round(y * 10000));
            if (cache.TryGetValue(key, out var hit)) return hit;
            for (int i = 0; i < pr.Length; i++)
                if (Math.Abs(pr[i].X - x) < 1e-4f && Math.Abs(pr[i].Y - y) < 1e-4f) return cache[key] = f.V[i];
            return cache[key] = m.AddVertex(o + right * x + up * y);
        }

        var old = f.V.ToArray();
        // The face is removed before the pieces are added, and f still supplies its material, UVs
        // and colors.
        m.Faces.RemoveAt(faceIndex);
        // Indices of original vertices that are not corners, that is, the extra points lying along
        // the sides.
        var keep = Enumerable.Range(0, pr.Length)
            .Where(i => Math.Abs(pr[i].X - r0) >= 1e-3f && Math.Abs(pr[i].X - r1) >= 1e-3f || Math.Abs(pr[i].Y - u0) >= 1e-3f && Math.Abs(pr[i].Y - u1) >= 1e-3f)
            .ToList();

        // The left piece spans the full wall height and carries points at the sill and lintel
        // heights on its inner side, so it shares those edges with the sill and lintel quads.
        var leftSide = new List<(float, float)> { (r0, u0), (x0, u0) };
        if (hasSill) leftSide.Add((x0, b0));
        if (hasLintel) leftSide.Add((x0, t0));
        leftSide.Add((x0, u1));
        leftSide.Add((r0, u1));
        // The right piece mirrors it and lists its inner side from top to bottom, so it keeps the
        // same winding.
        var rightSide = new List<(float, float)> { (x1, u0), (r1, u0), (r1, u1), (x1, u1) };
        if (hasLintel) rightSide.Add((x1, t0));
        if (hasSill) rightSide.Add((x1, b0));

        var rings = new List<(float, float)[]>
        {
            leftSide.ToArray(),
            rightSide.ToArray(),
        };
        if (hasLintel)
            rings.Add(new[] { (x0, t0), (x1, t0), (x1, u1), (x0, u1) });
        if (hasSill)
            rings.Add(new[] { (x0, u0), (x1, u0), (x1, b0), (x0, b0) });

        // split ring edges at original face vertices lying on them so the pieces share edges
        for (int r = 0; r < rings.Count && keep.Count > 0; r++)
        {
            var ring = rings[r];
            var extra = new List<(float, float)>();
            for (int i = 0; i < ring.Length; i++)
            {
                var a = ring[i];
                var b = ring[(i + 1) % ring.Length];
                extra.Add(a);
                float dx = b.Item1 - a.Item1, dy = b.Item2 - a.Item2, L2 = dx * dx + dy * dy;
                if (L2 < 1e-10f) continue;
                var hits = new List<(float, (float, float))>();
                foreach (var k in keep)
                {
                    float t = ((pr[k].X - a.Item1) * dx + (pr[k].Y - a.Item2) * dy) / L2;
                    float dist = a.Item1 + dx * t - pr[k].X, distY = a.Item2 + dy * t - pr[k].Y;
                    if (t > 1e-4f && t < 1 - 1e-4f && dist * dist + distY * distY < 1e-7f)
                        hits.Add((t, (pr[k].X, pr[k].Y)));
                }
                foreach (var h in hits.OrderBy(x => x.Item1)) extra.Add(h.Item2);
            }
            rings[r] = extra.ToArray();
        }

        foreach (var ring in rings)
        {
            var vs = ring.Select(p => VertexAt(p.Item1, p.Item2)).ToArray();
            var nf = new Face(vs, f.MatId, f.Smooth);
            // Every corner takes the original face's first color, and UVs are resampled from
            // position so the pieces line up with the old texture mapping.
            for (int i = 0; i < vs.Length; i++) { nf.UV[i] = NearUV(ring[i].Item1, ring[i].Item2); nf.Col[i] = f.Col[0]; }
            // Flips any piece whose normal opposes the original, so the wall keeps its facing.
            if (Vector3.Dot(m.FaceNormal(nf), n) < 0) nf.Flip();
            m.Faces.Add(nf);
        }

        // neighbouring faces get the new vertices that lie on the original edges
        var interior = cache.Values.Distinct().Where(v => !old.Contains(v)).ToList();
        for (int k = 0; k < old.Length; k++)
        {
            // For each old edge from i0 to i1, new vertices strictly inside it are collected with
            // their position t measured from i0.
            int i0 = old[k], i1 = old[(k + 1) % old.Length];
            var a = m.Verts[i0];
            var ab = m.Verts[i1] - a;
            float L2 = ab.LengthSquared();
            var hits = new List<(int v, float t)>();
            foreach (var v in interior)
            {
                float t = Vector3.Dot(m.Verts[v] - a, ab) / L2;
                if (t > 1e-4f && t < 1 - 1e-4f && (a + ab * t - m.Verts[v]).LengthSquared() < 1e-8f) hits.Add((v, t));
            }
            if (hits.Count == 0) continue;
            foreach (var fa in m.Faces)
            {
                int at = Array.IndexOf(fa.V, i1);
                // The neighbour is the face that walks the same edge the other way, i1 then i0;
                // only the first such face is updated.
                if (at < 0 || fa.V[(at + 1) % fa.V.Length] != i0) continue;
                var ids = fa.V.ToList();
                var uvs = fa.UV.ToList();
                var cols = fa.Col.ToList();
                var ie = fa.UV[(at + 1) % ids.Count];   // line order is reversed on the other face
                var io = fa.UV[at];
                var co = fa.Col[at];
                int ins = at + 1;
                // Inserted after i1 in falling t, so they run from i1 toward i0; UVs blend the
                // neighbour's UVs at i0 (t = 0) and i1 (t = 1), and colors copy the one at i1.
                foreach (var (v, t) in hits.OrderByDescending(x => x.t))
                {
                    ids.Insert(ins, v);
                    uvs.Insert(ins, Vector2.Lerp(ie, io, t));
                    cols.Insert(ins, co);
                    ins++;
                }
                fa.V = ids.ToArray();
                fa.UV = uvs.ToArray();
                fa.Col = cols.ToArray();
                break;
            }
        }

        res.Ok = true;
        // BottomCenter lies in the wall plane at the opening's horizontal center and bottom
        // height.
        res.BottomCenter = o + right * cen + up * b0;
        res.Right = right;
        res.Up = up;
        res.Normal = n;
        res.Width = width;
        // Height is capped at the space up to the wall top, which matches a snapped top.
        res.Height = Math.Min(height, u1 - b0);
        res.Message = $"Opening {width:0.00} x {res.Height:0.00} m cut.";
        return res;
    }

    /// <summary>A single door panel sized to fit the opening, with UVs across its width and height.</summary>
    public static PolyMesh Leaf(float width, float height, float thickness = 0.05f, float clearance = 0.01f)
    {
        // The panel is smaller than the opening by clearance on each side and at the top.
        var m = Primitives.Door(width - 2 * clearance, height - clearance, thickness, 0);
        foreach (var fa in m.Faces)
        {
            var nrm = m.FaceNormal(fa);
            for (int i = 0; i < fa.V.Length; i++)
            {
                var p = m.Verts[fa.V[i]];
                // Maps X from -width/2 to width/2 onto 0..1 using the opening width, so with width
                // 1 and clearance 0.01 the panel sides at ±0.49 get u 0.01 and 0.99.
                float u = (p.X + width / 2) / width;                    // across the opening width
                float uZ = (p.Y + thickness / 2) / thickness * 0.02f;   // across the thin edge
                float v = 1 - p.Z / height;
                // Faces whose normal points mostly along X take the narrow uZ band instead; v runs
                // from 1 at Z = 0 to 0 at Z = height.
                fa.UV[i] = new Vector2(Math.Abs(nrm.X) > 0.9f ? uZ : u, v);
                fa.Col[i] = new Vector4(0, 1, 0, 1);
            }
        }
        return m;
    }
}
