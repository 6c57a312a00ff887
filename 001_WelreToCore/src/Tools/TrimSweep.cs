using System.Numerics;
using WelreTo.Core.Mesh;

namespace WelreTo.Core.Tools;

/// <summary>
/// Sweeps a 2D mitre-trim profile along chains of boundary edges.
///
/// The profile lives in (across, up) coordinates. Across is taken from the face
/// the edge came from, and every joint is mitred between its two segments.
/// </summary>
public static class TrimSweep
{
    /// <summary>
    /// The section swept along the chain, with its inner and outer ends shaped.
    /// </summary>
    public static List<Vector2> Profile(TrimSettings s)
    {
        // Depth and height are floored at 1e-4 so a zero or negative setting still gives a section
        // with extent and the divisions below stay finite.
        var D = MathF.Max(s.Depth, 1e-4f);
        var H = MathF.Max(s.Height, 1e-4f);
        var half = H / 2;

        var (inner, iw) = End(s.Inner, D, half, s.InnerAmount, s.Steps,
            s.StepDepth, s.Segments);
        var (outer, ow) = End(s.Outer, D, half, s.OuterAmount, s.Steps,
            s.StepDepth, s.Segments);

        // The shaft runs the interior face's height; each end's run rides out
        // horizontally along the top, and their summed length has to fit.
        var prof = new List<Vector2> { Vector2.Zero };   // outdoor bottom
        for (var i = inner.Count - 1; i >= 0; i--)       // interior edge going up
        {
            // The inner end is walked backwards and its Y mirrored against its run, so the points
            // climb from the bottom corner instead of descending onto it.
            prof.Add(new Vector2(inner[i].X, iw - inner[i].Y));
        }
        for (var i = 0; i < outer.Count; i++)            // along the outdoor top
        {
            // The outer end is hung down from the top by its run, so the two ends meet the full
            // height H between them.
            prof.Add(new Vector2(outer[i].X, H - ow + outer[i].Y));
        }
        prof.Add(new Vector2(0, H));                     // top of the interior face
        // Only merge *consecutive* duplicates.
        var out2 = new List<Vector2>();
        foreach (var p in prof)
        {
            // A chamfer or cove end point can land exactly on the next corner; dropping that
            // repeat avoids zero-length spans and degenerate quads.
            if (out2.Count == 0
                || Vector2.Distance(out2[^1], p) > 1e-7f)
            {
                out2.Add(p);
            }
        }

        return out2;
    }

    /// <summary>One end of the profile: its points from the corner it frees, and
    /// its run from that corner.</summary>
    private static (List<Vector2> End, float Run) End(TrimEdge kind, float D,
        float budget, float amount, int steps, float stepDepth, int seg)
    {
        // The cut is the smaller of depth and half the height, times at most 0.98, so it never
        // consumes a whole side; e.g. D=2, half=1, amount=0.5 gives c=0.5.
        var c = MathF.Min(D, budget) * Math.Clamp(amount, 0, .98f);
        seg = Math.Max(1, seg);

        switch (kind)
        {
            case TrimEdge.Chamfer when c > 1e-6f:
            {
                return ([new Vector2(D, 0), new Vector2(D - c, c)], c);
            }
            case TrimEdge.Round when c > 1e-6f:
            {
                var r = new List<Vector2>();
                for (var i = 0; i <= seg; i++)
                {
                    var t = MathF.PI / 2 * i / seg;
                    r.Add(new Vector2(D - c + (c * MathF.Cos(t)),
                        c * MathF.Sin(t)));
                }
                return (r, c);
            }
            case TrimEdge.Cove when c > 1e-6f:
            {
                // Scooped in; the other way a round bulges, on the same budget.
                var r = new List<Vector2>();
                for (var i = 0; i <= seg; i++)
                {
                    // The angle sweeps from -90 to -180 degrees around the centre (D, c), so the
                    // arc curves inward from (D,0) to (D-c,c), the mirror of the round.
                    var t = -MathF.PI / 2 - (MathF.PI / 2 * i / seg);
                    r.Add(new Vector2(D + (c * MathF.Cos(t)),
                        c + (c * MathF.Sin(t))));
                }
                return (r, c);
            }
            case TrimEdge.Ogee:
            {
                // An S reaching its full step at the full budget, the way every
                // other end's reaches its full width at its full size.
                var rise = MathF.Min(budget, D * 4);
                var r = new List<Vector2>();
                for (var i = 0; i <= seg; i++)
                {
                    var t = (float)i / seg;
                    // The smoothstep 3t^2-2t^3 eases in and out, so the S leaves and meets the
                    // flat faces with zero slope.
                    var s = (t * t) * (3 - (2 * t));
                    r.Add(new Vector2(D * (1 - s), rise * t));
                }
                return (r, rise);
            }
            case TrimEdge.Step:
            {
                var n = Math.Max(1, steps);
                // Steps may use the full budget (clamp to 1, not 0.98), because each riser ends in
                // its own flat tread rather than a point.
                var total = budget * Math.Clamp(amount, 0, 1);
                var riser = D * Math.Clamp(stepDepth, 0, 1);
                var r = new List<Vector2> { new(D, 0) };
                for (var i = 1; i <= n; i++)
                {
                    // Every step adds two points, a riser top then a tread, so n steps give 2n+1
                    // points; e.g. n=2, riser 1, total 1 ends at (D-1, 1).
                    var x = D - (riser * i / n);
                    r.Add(new Vector2(x, total * (i - 1) / n));
                    r.Add(new Vector2(x, total * i / n));
                }
                return (r, total);
            }
            default:
                // Unshaped ends, and shaped ends whose cut rounds to nothing, keep just the square
                // corner with no run.
                return ([new Vector2(D, 0)], 0);
        }
    }

    /// <summary>
    /// Builds the finished mitre trim: the swept section and its capped ends.
    /// </summary>
    public static PolyMesh Build(PolyMesh m, ISet<EdgeKey> edges, TrimSettings s,
        int matId = 0)
    {
        var res = new PolyMesh();
        var prof = Profile(s);

        var map = m.BuildEdgeMap();
        // Only edges the mesh knows and that have a length are swept.
        var rawGroups = edges
            .Where(e => map.ContainsKey(e) && (m.Verts[e.A] - m.Verts[e.B]).LengthSquared() > 1e-12f)
            .ToList();

        var up = Vector3.UnitZ;
        foreach (var raw in EdgeStrips.Chains(rawGroups))
        {
            var pts = raw.Select(i => m.Verts[i]).ToList();
            // A closed chain (a room's top edge is one) keeps its joint at the
            // seam as well, so the trim is continuous all the way round.
            var closed = raw.Count > 2 && raw[0] == raw[^1];
            var n = pts.Count - 1;
            if (n < 1)
            {
                continue;
            }

            // How far across the wall this trim stands, taken from the flattest
            // face on the edge and squared to the edge itself.
            var across = new Vector3[n];
            for (var i = 0; i < n; i++)
            {
                var seg = Vector3.Normalize(pts[i + 1] - pts[i]);
                var key = EdgeKey.Make(raw[i], raw[i + 1]);
                var nrm = Vector3.Zero;
                var flattest = float.MaxValue;
                foreach (var fi in map[key])
                {
                    var fn = m.FaceNormal(fi);
                    // Steepness is |n·up|; the face with the smallest value is the one nearest
                    // vertical, whose normal supplies across.
                    var steep = MathF.Abs(Vector3.Dot(fn, up));
                    if (steep < flattest)
                    {
                        flattest = steep;
                        nrm = fn;
                    }
                }
                // Rail and reveal trims stand plumb off the wall; the other
                // kinds keep the sloped bed.
                if (s.Kind is TrimKind.Rail or TrimKind.Reveal)
                {
                    nrm -= up * Vector3.Dot(nrm, up);
                }
                // Removing the along-edge part keeps across square to the segment; if nothing is
                // left, the horizontal perpendicular Cross(up, seg) is used.
                nrm -= seg * Vector3.Dot(nrm, seg);
                across[i] = nrm.LengthSquared() > 1e-12f
                    ? Vector3.Normalize(nrm)
                    : Vector3.Normalize(Vector3.Cross(up, seg));

                // A flipped trim faces the other side of the edge.
                if (s.Flip)
                {
                    across[i] = -across[i];
                }
            }

            // Bed planes can swing the mitre past its neighbour and back. Keep each
            // step on the same side of across as the last.
            for (var i = 1; i < n; i++)
            {
                // A dot below -0.7 means the direction turned more than about 134 degrees from the
                // last segment, which is treated as a flip, not a real corner.
                if (Vector3.Dot(across[i], across[i - 1]) < -0.7f)
                {
                    across[i] = -across[i];
                }
            }

            // Which way round it runs is taken from the span itself.
            var cen = Vector3.Zero;
            // The repeated seam point of a closed chain is left out so it does not count twice in
            // the centre.
            var cn = closed ? pts.Count - 1 : pts.Count;
            for (var i = 0; i < cn; i++)
            {
                cen += pts[i];
            }
            cen /= cn;
            var swept = 0f;
            for (var i = 0; i < n; i++)
            {
                var d = pts[i + 1] - pts[i];
                var w = Vector3.Cross(Vector3.Normalize(d), across[i]);
                // Bolections are wound about the chain's centre; every other
                // kind by the up axis.
                swept += d.Length() * (s.Kind is TrimKind.Bolection or TrimKind.BoldBolection
                    ? Vector3.Dot(w, (pts[i] + pts[i + 1]) / 2 - cen)
                    : Vector3.Dot(w, up));
            }
            // A negative winding sum reverses points, indices and across together so every array
            // still describes the same segments.
            if (swept < 0)
            {
                pts.Reverse();
                Array.Reverse(across);
                raw.Reverse();
            }

            // per-segment direction along run, in the bevel plane
            var dir = new Vector3[n];
            var outw = new Vector3[n];
            var binorm = new Vector3[n];
            var dist = new float[pts.Count];
            for (var i = 0; i < n; i++)
            {
                dir[i] = Vector3.Normalize(pts[i + 1] - pts[i]);
                outw[i] = Vector3.Normalize(
                    across[i] - (dir[i] * Vector3.Dot(across[i], dir[i])));
                binorm[i] = Vector3.Normalize(Vector3.Cross(dir[i], outw[i]));

                // cornice flips the binormal vs rail
                if (s.Kind == TrimKind.Cornice)
                {
                    binorm[i] = -binorm[i];
                }

                // dist holds the running length to each point and feeds the V coordinate of the
                // sweep.
                dist[i + 1] = dist[i] + (pts[i + 1] - pts[i]).Length();
            }

            // joints bisect the two segments; a closed chain also gets one where
            // it crosses the seam
            var node = new Vector3[pts.Count];
            var bin = new Vector3[pts.Count];
            for (var i = 0; i < pts.Count; i++)
            {
                var a = i - 1;
                var b = i;
                if (closed)
                {
                    if (a < 0)
                    {
                        // On a closed chain the first and last points both join the last and first
                        // segments, so the seam gets a mitred joint too.
                        a = n - 1;
                    }
                    if (b >= n)
                    {
                        b = 0;
                    }
                }
                var hasA = a >= 0 && a < n;
                var hasB = b >= 0 && b < n;

                if (hasA && hasB && a != b)
                {
                    node[i] = Joint(dir[a], dir[b], outw[a], outw[b], s.MiterLimit);
                    bin[i] = Joint(dir[a], dir[b], binorm[a], binorm[b], s.MiterLimit);
                }
                else
                {
                    // An open end has one segment, so its frame is that segment's own, with no
                    // mitre.
                    var live = hasA ? a : b;
                    node[i] = outw[live];
                    bin[i] = binorm[live];
                }
            }

            // Vertex positions only (section offsets in X/Y profile coords).
            var mpts = prof.Count;
            // Cumulative length along the section, for V.
            var procd = new float[mpts];
            for (var j = 1; j < mpts; j++)
            {
                procd[j] = procd[j - 1] + Vector2.Distance(prof[j], prof[j - 1]);
            }
            var ring = new int[pts.Count, mpts];
            for (var i = 0; i < pts.Count; i++)
            {
                for (var j = 0; j < mpts; j++)
                {
                    ring[i, j] = res.AddVertex(pts[i]
                        + node[i] * prof[j].X + bin[i] * prof[j].Y);
                }
            }

            // UV at a ring vertex, measured along the segment being swept.
            Vector2 Vw(int span, int node, int pi)
            {
                var tt = dist[span]
                    + Vector3.Dot(res.Verts[ring[node, pi]] - pts[span], dir[span]);
                if (s.UvFit)
                {
                    // Whole sweep round [0,1], the run tiled by UvTile.
                    var off = mpts > 2 ? procd[1] : 0f;
                    var t = 1f - Math.Clamp((procd[pi] - off)
                        / MathF.Max(1e-5f, procd[mpts - 1] - off), 0f, 1f);
                    // The tile length is floored at 0.05 so a zero or tiny setting cannot blow up
                    // U.
                    var along = tt / MathF.Max(.05f, s.UvTile);
                    return s.UvRotate
                        ? new Vector2(t, along)
                        : new Vector2(along, t);
                }
                return new Vector2(procd[pi] / s.UvScale, tt / s.UvScale);
            }

            // One quad per profile span per segment, wound to face the span's
            // outward normal.
            void Quad(int a, int b, int c, int d, Vector2 va, Vector2 vb, Vector2 vc, Vector2 vd,
                Vector3 want)
            {
                var es = new[] { a, b, c, d };
                var uvs = new[] { va, vb, vc, vd };
                var nrm = Vector3.Cross(
                    res.Verts[es[1]] - res.Verts[es[0]],
                    res.Verts[es[2]] - res.Verts[es[1]]);
                // If the corner normal disagrees with the wanted side, both indices and UVs are
                // reversed so they stay paired.
                if (Vector3.Dot(nrm, want) < 0)
                {
                    Array.Reverse(es);
                    Array.Reverse(uvs);
                }
                var f = res.AddFace(es, matId);
                for (var k = 0; k < 4; k++)
                {
                    f.UV[k] = uvs[k];
                    f.Col[k] = s.Colour;
                }
            }

            for (var i = 0; i < n; i++)
            {
                // The loop starts at 1, so the span from the first point to the second is never
                // swept as a face.
                for (var j = 1; j + 1 < mpts; j++)
                {
                    var ev1 = prof[j + 1] - prof[j];
                    // This is the span's outward normal in world space; a span with no length
                    // gives zero and is skipped.
                    var en = outw[i] * ev1.Y - binorm[i] * ev1.X;
                    if (en.LengthSquared() < 1e-14f)
                    {
                        continue;
                    }

                    Quad(ring[i, j], ring[i, j + 1], ring[i + 1, j + 1], ring[i + 1, j],
                        Vw(i, i, j), Vw(i, i, j + 1), Vw(i, i + 1, j + 1), Vw(i, i + 1, j),
                        en);
                }
            }

            // cap both ends of an open chain
            if (s.CapEnds && !closed && mpts >= 3)
            {
                // end ring and its neighbour for each cap
                foreach (var (i, j) in new[] { (0, 1), (pts.Count - 1, pts.Count - 2) })
                {
                    // The cap should face away from the chain, from the neighbouring point out
                    // past the end point.
                    var bn = Vector3.Normalize(pts[i] - pts[j]);
                    var f = new Face(Enumerable.Range(0, mpts)
                        .Select(k => ring[i, k]).ToArray(), matId);
                    for (var k = 0; k < mpts; k++)
                    {
                        // End cap UVs straight from the profile.
                        f.UV[k] = new Vector2(prof[k].Y / s.UvScale, prof[k].X / s.UvScale);
                        f.Col[k] = s.Colour;
                    }
                    if (Vector3.Dot(res.FaceNormal(f), bn) < 0)
                    {
                        f.Flip();
                    }
                    res.Faces.Add(f);
                }
            }
        }

        // weld coincident vertices
        EdgeStrips.WeldPositions(res, 0.0002f);
        return res;
    }

    /// <summary>
    /// The axis shared by two segments at a joint, clamped to the mitre limit.
    /// </summary>
    private static Vector3 Joint(Vector3 da, Vector3 db, Vector3 axA,
        Vector3 axB, float limit)
    {
        var cs = Vector3.Dot(da, db);
        var den = 1 - (cs * cs);
        // Parallel segments (den close to 0) give no unique intersection; the first axis is used
        // as is.
        if (den < 1e-9f)
        {
            return axA;                          // straight run: same either way
        }
        var dv = axB - axA;
        var tB = (Vector3.Dot(da, dv) - (cs * Vector3.Dot(db, dv))) / den;
        var o = axA + (da * tB);

        // re-entrant corners have no mitre plane: clamp so it cannot overshoot
        if (o.Length() > limit)
        {
            o = (Vector3.Normalize(o) * limit);
        }
        return o;
    }
}
