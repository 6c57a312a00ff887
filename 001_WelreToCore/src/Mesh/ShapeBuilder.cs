namespace WelreTo.Core.Mesh;

/// <summary>Procedural shapes built on a spline path.</summary>
public static class ShapeBuilder
{
    // ---------- shared shape utilities ----------
    public static System.Numerics.Vector3 PlaneNormal(IReadOnlyList<System.Numerics.Vector3> p, bool closed)
    {
        // Newell's method: summing these terms over every edge gives a normal whose length is
        // twice the polygon's area, so it stays stable for non-planar or concave loops. The wrap
        // to p[0] is always applied, even for open paths.
        var n = System.Numerics.Vector3.Zero;
        for (int i = 0, c = p.Count; i < c; i++)
        {
            var a = p[i];
            var b = p[(i + 1) % c];
            n += new System.Numerics.Vector3((a.Y - b.Y) * (a.Z + b.Z), (a.Z - b.Z) * (a.X + b.X), (a.X - b.X) * (a.Y + b.Y));
        }
        // A zero sum means the points are collinear or coincident; fall back to a normal chosen
        // from the line's direction.
        if (n.LengthSquared() > 1e-10f) return System.Numerics.Vector3.Normalize(n);
        var e = p.Count >= 2 ? p[^1] - p[0] : System.Numerics.Vector3.UnitX;
        if (e.LengthSquared() < 1e-12f) return System.Numerics.Vector3.UnitZ;
        e = System.Numerics.Vector3.Normalize(e);
        // A line that is not near-vertical lies in some plane containing Z-up, so UnitZ is used; a
        // near-vertical line gets a horizontal normal perpendicular to it instead.
        if (MathF.Abs(e.Z) < 0.9f) return System.Numerics.Vector3.UnitZ;
        return System.Numerics.Vector3.Normalize(System.Numerics.Vector3.Cross(e, System.Numerics.Vector3.UnitX));
    }

    public static PolyMesh Build(ShapeData s)
    {
        // Generate rewrites s.Points and s.Closed for rectangle, circle and arc kinds, so it must
        // run before Clean reads them.
        Generate(s);
        var pts = Clean(s.Points, s.Closed);
        var m = new PolyMesh();
        // Fewer than two distinct points cannot be swept, so only the bare vertices are emitted.
        if (pts.Count < 2 || s.Render == ShapeRender.None)
        {
            foreach (var p in pts) m.AddVertex(p);
            return m;
        }
        // A closed loop needs at least three points; two closed points would make a degenerate
        // double-back segment.
        bool closed = s.Closed && pts.Count >= 3;
        var path = Path(s);
        var n = PlaneNormal(path, closed);
        // PlaneNormal's sign follows the path's winding, so it is turned toward Facing when one is
        // given.
        if (s.Facing.LengthSquared() > 1e-8f && System.Numerics.Vector3.Dot(n, s.Facing) < 0f) n = -n;
        // Flip reverses the extrude direction here; for sweeps Flip is passed on to Sweep instead.
        if (s.Flip && s.Render == ShapeRender.Extrude) n = -n;
        switch (s.Render)
        {
            case ShapeRender.Rectangular:
            {
                // Width and depth are floored at 1e-4 so a zero setting still yields a valid,
                // non-degenerate cross-section.
                float hw = MathF.Max(s.Width, 1e-4f) / 2, hd = MathF.Max(s.Depth, 1e-4f) / 2;
                Sweep(m, path, closed, n, new() { new(-hw, -hd), new(hw, -hd), new(hw, hd), new(-hw, hd) }, false, s.Flip);
                break;
            }
            case ShapeRender.Round:
            {
                // Sides below 3 would give no area; the cap of 64 bounds the vertex count.
                int k = Math.Clamp(s.Sides, 3, 64);
                float r = MathF.Max(s.Thickness, 1e-4f) / 2;
                var prof = Enumerable.Range(0, k).Select(i => new System.Numerics.Vector2(MathF.Cos(2 * MathF.PI * i / k) * r, MathF.Sin(2 * MathF.PI * i / k) * r)).ToList();
                Sweep(m, path, closed, n, prof, false, s.Flip);
                break;
            }
            case ShapeRender.DoorFrame:
            {
                // same casing as the door-frame tool; transpose one quadrant for an outward-normal U profile
                var prof = Tools.TrimSweep.Profile(CasingSettings(s)).Select(q => new System.Numerics.Vector2(q.Y, q.X)).ToList();
                Sweep(m, path, closed, n, prof, true, s.Flip);
                break;
            }
            case ShapeRender.Extrude:
                Extrude(m, path, closed, n * s.Amount);
                break;
            case ShapeRender.Lathe:
                Lathe(m, path, closed, s);
                break;
            case ShapeRender.Sweep:
            {
                var prof = (s.Profile ?? new()).Select(q => q * s.ProfileScale).ToList();
                // A scaled profile with fewer than three points cannot close a cross-section, so a
                // 0.1-wide square is swept instead.
                if (prof.Count < 3)
                {
                    float r = 0.05f;
                    prof = new() { new(-r, -r), new(r, -r), new(r, r), new(-r, r) };
                }
                Sweep(m, path, closed, n, prof, true, s.Flip);
                break;
            }
        }
        // Normals are recomputed after all faces exist, so the flips applied inside Lathe and
        // Sweep are reflected.
        MeshOps.RecalcNormals(m, null, false);   // flat per-face (hard corners)
        foreach (var f in m.Faces)               // default vertex color
            for (int i = 0; i < f.Col.Length; i++)
                f.Col[i] = new System.Numerics.Vector4(0, 1, 0, 1);
        MeshOps.BoxMap(m, null, 1f);             // box-map every face
        return m;
    }

    /// <summary>Mesh a lathe shape: spin its profile about an axis through its own
    /// center. Profile points are expected in the plane through the axis; a point on
    /// the axis becomes a pole shared by all segments.</summary>
    static void Lathe(PolyMesh m, System.Collections.Generic.List<System.Numerics.Vector3> pts, bool closed, ShapeData s)
    {
        var axis = s.LatheAxis == 0 ? System.Numerics.Vector3.UnitX
            : s.LatheAxis == 1 ? System.Numerics.Vector3.UnitY : System.Numerics.Vector3.UnitZ;
        int segs = Math.Clamp(s.LatheSegs, 3, 128);
        float sweep = Math.Clamp(s.LatheDegrees, 1f, 360f);
        // The threshold absorbs float error in a value clamped to 360, so 360 is treated as a
        // closed revolution.
        bool full = sweep >= 359.999f;
        int cols = full ? segs : segs + 1;       // full goes around once; partial needs both ends
        int rings = pts.Count;
        var idx = new int[cols, rings];
        for (int j = 0; j < rings; j++)
        {
            var p = pts[j];
            float coord = System.Numerics.Vector3.Dot(p, axis);
            var rad = p - axis * coord;          // distance from the spin axis
            // Points closer than 1e-5 to the axis share one vertex for every column, so no ring of
            // coincident vertices is created.
            bool pole = rad.Length() < 1e-5f;
            int center = pole ? m.AddVertex(axis * coord) : -1;
            for (int i = 0; i < cols; i++)
            {
                if (pole) { idx[i, j] = center; continue; }
                // Column i sits at sweep·i/segs degrees; for a partial sweep column segs lands
                // exactly on the end angle.
                var q = System.Numerics.Quaternion.CreateFromAxisAngle(axis, sweep * MathF.PI / 180f * i / segs);
                idx[i, j] = m.AddVertex(System.Numerics.Vector3.Transform(p, q));
            }
        }
        int pairs = closed ? rings : rings - 1;
        for (int i = 0; i < segs; i++)
        {
            // A full revolution wraps the last column back to column 0 instead of duplicating the
            // seam.
            int i2 = full ? (i + 1) % cols : i + 1;
            for (int j = 0; j < pairs; j++)
            {
                int j2 = (j + 1) % rings;
                // Distinct collapses pole repeats, so a quad touching the axis becomes a triangle;
                // fewer than 3 left means a zero-area face, which is skipped.
                var quad = new[] { idx[i, j], idx[i, j2], idx[i2, j2], idx[i2, j] }.Distinct().ToArray();
                if (quad.Length >= 3) m.AddFace(quad);
            }
        }
        // Wind every face the same way: faces follow profile order, but the
        // profile itself has no intrinsic direction (an L could be drawn either
        // way round), so settle whether shells come out inward or outward from
        // the loop. Slivers at the poles make per-face cross products unreliable,
        // so sum the signed volume over a triangle fan instead.
        if (m.Faces.Count > 0)
        {
            double volume = 0;
            foreach (var face in m.Faces)
                for (int t = 1; t + 1 < face.V.Length; t++)
                    volume += System.Numerics.Vector3.Dot(m.Verts[face.V[0]],
                        System.Numerics.Vector3.Cross(m.Verts[face.V[t]], m.Verts[face.V[t + 1]]));
            // Flip inverts which sign counts as correct, so a flipped shape ends with the opposite
            // winding.
            if ((volume < 0) != s.Flip)
                foreach (var face in m.Faces) face.Flip();
        }
    }

    // ---------- shape path ----------

    /// <summary>A circle/rectangle becomes a closed polygon (no node list is stored); expand
    /// into Points. Arc becomes an open ring from ArcFrom to ArcTo.</summary>
    public static void Generate(ShapeData s)
    {
        if (s.Kind == ShapeKind.Path) return;            // freehand: node list is the truth
        var pts = new System.Collections.Generic.List<System.Numerics.Vector3>();
        if (s.Kind == ShapeKind.Rectangle)
        {
            float hw = MathF.Max(s.RectWidth, 1e-4f) / 2, hl = MathF.Max(s.RectLength, 1e-4f) / 2;
            pts.AddRange(new[] { new System.Numerics.Vector3(-hw, -hl, 0), new System.Numerics.Vector3(hw, -hl, 0),
                                 new System.Numerics.Vector3(hw, hl, 0), new System.Numerics.Vector3(-hw, hl, 0) });
            // A rectangle is always closed regardless of the incoming flag.
            s.Closed = true;
        }
        else
        {
            float r = MathF.Max(s.Radius, 1e-4f);
            bool arc = s.Kind == ShapeKind.Arc;
            float from = arc ? s.ArcFrom : 0f, to = arc ? s.ArcTo : 360f;
            // Sample count scales with the angle covered: with Sides 4 a full circle gets 16
            // points, a 90° arc ceil(90/360·16) = 4 segments. The result is clamped to 3..256.
            int n = Math.Clamp((int)MathF.Ceiling(MathF.Abs(to - from) / 360f * Math.Max(8, s.Sides * 4)), 3, 256);
            // An arc includes both endpoints (n+1 points); a full circle stops one short so the
            // seam point is not duplicated.
            for (int i = 0; i <= (arc ? n : n - 1); i++)
            {
                float a = (from + (to - from) * i / n) * MathF.PI / 180f;
                pts.Add(new(MathF.Cos(a) * r, MathF.Sin(a) * r, 0));
            }
            s.Closed = !arc;
        }
        s.Points = pts;
    }

    /// <summary>Catmull-Rom through the points: every node lies exactly on the curve. Phantom
    /// points at the ends keep closed curves tangent-continuous across the seam.</summary>
    static System.Collections.Generic.List<System.Numerics.Vector3> SmoothCurve(
        System.Collections.Generic.List<System.Numerics.Vector3> p, bool closed, int steps)
    {
        int n = p.Count;
        System.Numerics.Vector3 P(int i)
        {
            // Open curves repeat the end knot as the phantom point, so the curve starts and ends
            // with no overshoot.
            if (!closed) return p[Math.Clamp(i, 0, n - 1)];
            // The double modulo keeps the index non-negative for i = -1.
            return p[((i % n) + n) % n];
        }
        steps = Math.Clamp(steps, 1, 64);
        // Below three points, the input list itself is returned, not a copy.
        if (n < 3) return p;
        var outPts = new System.Collections.Generic.List<System.Numerics.Vector3>();
        int segs = closed ? n : n - 1;
        for (int i = 0; i < segs; i++)
        {
            var p0 = P(i - 1); var a = P(i); var b = P(i + 1); var p3 = P(i + 2);
            for (int k = 0; k < steps; k++)
            {
                // Each segment emits u = 0..(steps-1)/steps, so a knot is emitted only at the
                // start of its own segment.
                float u = (float)k / steps, u2 = u * u, u3 = u2 * u;
                outPts.Add(0.5f * ((2f * a) + (-p0 + b) * u
                    + (2f * p0 - 5f * a + 4f * b - p3) * u2
                    + (-p0 + 3f * a - 3f * b + p3) * u3));
            }
        }
        if (!closed) outPts.Add(p[^1]);   // the last knot isn't reached by the u<1 samples
        return outPts;
    }

    /// <summary>The open curve built from ShapeData's path, after fillet (rounds
    /// corners with tangent arcs at the node) and smooth (Catmull-Rom interpolation).
    /// Arcs are polygonal arrays — never Béziers. Only corners <see cref="ShapeData.Fillet"/>
    /// touch are rounded; nothing else moves, so the extrusion matches the picture.</summary>
    public static System.Collections.Generic.List<System.Numerics.Vector3> Path(ShapeData s)
    {
        Generate(s);
        var nodes = Clean(s.Points, s.Closed);
        bool closed = s.Closed && nodes.Count >= 3;
        // Smoothing runs before filleting, so with both on, the fillet rounds the corners between
        // smoothed samples.
        if (s.Smooth && nodes.Count >= 3) nodes = SmoothCurve(nodes, closed, s.Steps);
        if (s.Fillet <= 1e-5f || nodes.Count < 3) return nodes;
        int n = nodes.Count;
        int seg = Math.Clamp(s.FilletSegs, 1, 32);
        var outPts = new System.Collections.Generic.List<System.Numerics.Vector3>();
        for (int i = 0; i < n; i++)
        {
            bool open = !closed && (i == 0 || i == n - 1);
            var c = nodes[i];
            // Open ends have only one neighbour and stay in place.
            if (open) { outPts.Add(c); continue; }
            var prev = nodes[(i - 1 + n) % n];
            var next = nodes[(i + 1) % n];
            float d0 = System.Numerics.Vector3.Distance(prev, c), d1 = System.Numerics.Vector3.Distance(next, c);
            var u = (prev - c) / d0;
            var v = (next - c) / d1;
            float theta = MathF.Acos(Math.Clamp(System.Numerics.Vector3.Dot(u, v), -1f, 1f));
            // Nearly straight (θ near π) or folded-back (θ near 0) corners have no usable tangent
            // arc and are kept as is.
            if (theta < 1e-3f || theta > MathF.PI - 1e-3f) { outPts.Add(c); continue; }
            float half = theta / 2;
            // The tangent distance t = r / tan(θ/2) is capped at half the shorter leg, so fillets
            // on neighbouring corners never overlap. For a 90° corner with Fillet 0.2 and legs of
            // 1, t = 0.2.
            float t = MathF.Min(s.Fillet / MathF.Tan(half), MathF.Min(d0, d1) * 0.5f);
            // The radius is recomputed from the capped t, so a clamped fillet shrinks instead of
            // leaving the edges.
            float rr = t * MathF.Tan(half);
            var t0 = c + u * t;
            var t1 = c + v * t;
            // The center lies on the corner bisector at r / sin(θ/2) from the corner, equidistant
            // from both legs.
            var center = c + System.Numerics.Vector3.Normalize(u + v) * (rr / MathF.Sin(half));
            var r0 = t0 - center; var r1 = t1 - center;
            float span = MathF.Acos(Math.Clamp(
                System.Numerics.Vector3.Dot(System.Numerics.Vector3.Normalize(r0), System.Numerics.Vector3.Normalize(r1)), -1f, 1f));
            for (int k = 0; k <= seg; k++)
            {
                float x = (float)k / seg;
                if (seg == 1 || span < 1e-4f) { outPts.Add(System.Numerics.Vector3.Lerp(t0, t1, x)); continue; }
                // Slerp weights on r0 and r1 keep every sample at radius rr from the center.
                float a0 = MathF.Sin((1f - x) * span) / MathF.Sin(span);
                float a1 = MathF.Sin(x * span) / MathF.Sin(span);
                outPts.Add(center + r0 * a0 + r1 * a1);
            }
        }
        // Clean merges each arc's end point with the next arc's start where the two coincide.
        return Clean(outPts, closed);
    }

    /// <summary>Reduce a set of coplanar world points to 2D offsets in a sensible profile frame: horizontal arrays
    /// become (x, z) so they sweep up as a wall strip; otherwise it's spanned on the plane's own axes (cross-section).</summary>
    public static System.Collections.Generic.List<System.Numerics.Vector2> ProfileFrom(IReadOnlyList<System.Numerics.Vector3> world)
    {
        var outs = new System.Collections.Generic.List<System.Numerics.Vector2>();
        if (world.Count < 2) return outs;
        var n = PlaneNormal(world, true);
        // Cross with Z is horizontal in the plane; it is zero only when the plane is horizontal,
        // where UnitX is used.
        var u = System.Numerics.Vector3.Cross(System.Numerics.Vector3.UnitZ, n);
        u = u.LengthSquared() > 1e-6f ? System.Numerics.Vector3.Normalize(u) : System.Numerics.Vector3.UnitX;
        var v = System.Numerics.Vector3.Normalize(System.Numerics.Vector3.Cross(n, u));
        // v is made to point upward (or toward +Y when level) so the same points always map to the
        // same orientation.
        if (v.Z < -1e-4f || (MathF.Abs(v.Z) <= 1e-4f && v.Y < 0)) { v = -v; u = -u; }
        var c0 = world[0];
        // Coordinates are relative to the first point, so that point maps to (0, 0).
        foreach (var w in world) outs.Add(new(System.Numerics.Vector3.Dot(w - c0, u), System.Numerics.Vector3.Dot(w - c0, v)));
        return outs;
    }

    /// <summary>Map a profile shape's section style to trim-rail edges and settings.</summary>
    public static Tools.TrimSettings CasingSettings(ShapeData s)
    {
        var t = Tools.TrimSettings.Frame(Tools.TrimKind.DoorFrame);
        t.Height = MathF.Max(s.FrameWidth, 0.01f);
        t.Depth = MathF.Max(s.FrameDepth, 0.002f);
        t.CapEnds = true;
        switch (s.FrameStyle)
        {
            case 0: t.Inner = Tools.TrimEdge.Square; t.Outer = Tools.TrimEdge.Square; break;
            case 2: t.Inner = Tools.TrimEdge.Chamfer; t.Outer = Tools.TrimEdge.Chamfer; t.InnerAmount = 0.5f; t.OuterAmount = 0.5f; break;
            case 3: t.Inner = Tools.TrimEdge.Round; t.Outer = Tools.TrimEdge.Round; t.InnerAmount = 0.6f; t.OuterAmount = 0.6f; t.Segments = 4; break;
            default: break; // Molding
        }
        return t;
    }

    static System.Collections.Generic.List<System.Numerics.Vector3> Clean(System.Collections.Generic.List<System.Numerics.Vector3> src, bool closed)
    {
        var pts = new System.Collections.Generic.List<System.Numerics.Vector3>();
        // Consecutive points within 1e-5 collapse into one, so zero-length edges never reach
        // normalization.
        foreach (var p in src) if (pts.Count == 0 || System.Numerics.Vector3.Distance(pts[^1], p) > 1e-5f) pts.Add(p);
        // A closed loop whose last point repeats the first would otherwise produce a zero-length
        // closing segment.
        if (closed && pts.Count > 2 && System.Numerics.Vector3.Distance(pts[0], pts[^1]) < 1e-5f) pts.RemoveAt(pts.Count - 1);
        return pts;
    }

    /// <summary>Sweep a 2D cross-section along the path. The plane's normal gives an up vector;
    /// the cross-section is oriented in-plane at each ring (optionally flipped outward).</summary>
    static void Sweep(PolyMesh m, System.Collections.Generic.List<System.Numerics.Vector3> pts, bool closed,
        System.Numerics.Vector3 n, System.Collections.Generic.List<System.Numerics.Vector2> prof, bool outward, bool flip)
    {
        int np = pts.Count, segs = closed ? np : np - 1;       // segments between consecutive rings
        var tang = new System.Numerics.Vector3[segs];
        for (int i = 0; i < segs; i++)
        {
            // tang holds the in-plane sideways direction n × t per segment; UnitX is used when the
            // segment is parallel to n.
            var t = System.Numerics.Vector3.Normalize(pts[(i + 1) % np] - pts[i]);
            var b = System.Numerics.Vector3.Cross(n, t);
            tang[i] = b.LengthSquared() > 1e-10f ? System.Numerics.Vector3.Normalize(b) : System.Numerics.Vector3.UnitX;
        }
        float sign = 1f;
        if (outward)
        {
            var centroid = System.Numerics.Vector3.Zero;
            foreach (var p in pts) centroid += p;
            centroid /= np;
            float bulge = 0f;
            for (int i = 0; i < segs; i++)
            {
                var mid = (pts[i] + pts[(i + 1) % np]) * 0.5f;
                bulge += System.Numerics.Vector3.Dot(tang[i], mid - centroid) * System.Numerics.Vector3.Distance(pts[i], pts[(i + 1) % np]);
            }
            // Bulge sums each segment's sideways direction against its offset from the centroid,
            // weighted by length; its sign tells whether sideways points out of the loop.
            sign = bulge >= 0 ? 1 : -1;
        }
        if (flip) sign = -sign;
        // Miter the offset: each ring sits at the mean of the segment planes it bends between, so at an
        // L-corner the cross-section's vertical coordinate folds INTO the plane's turn (lands between the
        // last "up" and first "out") instead of carrying in the normal and producing a skewed cross-section
        // whose top and bottom are out of sync. Scaled up so the miter keeps the section's height rather than
        // shrink, and arc points chain into one long miter and stay round.
        var bin = new System.Numerics.Vector3[np];
        for (int i = 0; i < np; i++)
        {
            bool hasPrev = closed || i > 0, hasNext = closed || i < np - 1;
            var tPrev = hasPrev ? tang[(i - 1 + segs) % segs] : tang[i];
            var tNext = hasNext ? tang[i % segs] : tPrev;
            var miter = tPrev + tNext;
            if (miter.LengthSquared() < 1e-8f) miter = tNext;
            miter = System.Numerics.Vector3.Normalize(miter);
            // Dividing by cos(half-angle) lengthens the miter so the section keeps its width; the
            // 0.25 floor caps the stretch at 4× for sharp hairpins.
            float cosHalf = MathF.Max(System.Numerics.Vector3.Dot(miter, tNext), 0.25f);
            bin[i] = (miter / cosHalf) * sign;                 // "up" inside this ring's cross-sections
        }
        int np2 = prof.Count;
        var idx = new int[np, np2];
        for (int i = 0; i < np; i++)
            for (int k = 0; k < np2; k++)
                idx[i, k] = m.AddVertex(pts[i] + bin[i] * prof[k].X + n * prof[k].Y);
        int qsegs = closed ? np : np - 1;
        for (int i = 0; i < qsegs; i++)
        {
            int i2 = (i + 1) % np;
            for (int k = 0; k < np2; k++)
            {
                int k2 = (k + 1) % np2;
                m.AddFace(new[] { idx[i, k], idx[i2, k], idx[i2, k2], idx[i, k2] });
            }
        }
        if (!closed)
        {
            // The start cap is reversed so that both caps face away from the tube.
            m.AddFace(Enumerable.Range(0, np2).Select(j => idx[0, j]).Reverse().ToArray());   // start cap (flipped)
            m.AddFace(Enumerable.Range(0, np2).Select(j => idx[np - 1, j]).ToArray());        // end cap
        }
    }

    static void Extrude(PolyMesh m, System.Collections.Generic.List<System.Numerics.Vector3> pts, bool closed, System.Numerics.Vector3 dir)
    {
        int n = pts.Count;
        var back = pts.Select(p => m.AddVertex(p)).ToArray();
        var front = pts.Select(p => m.AddVertex(p + dir)).ToArray();
        int segs = closed ? n : n - 1;
        for (int i = 0; i < segs; i++)
        {
            int j = (i + 1) % n;
            m.AddFace(new[] { back[i], back[j], front[j], front[i] });       // side
        }
        // Caps are added only for closed outlines; the back one is reversed so it faces away from
        // the front.
        if (closed) { m.AddFace(back.Reverse().ToArray()); m.AddFace((int[])front.Clone()); }
    }
}
