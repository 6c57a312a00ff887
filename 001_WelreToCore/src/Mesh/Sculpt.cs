/*
 * Sculpts a mesh in place by moving vertices within a spherical brush. The constructor builds edge
 * adjacency once, so face topology must stay fixed. Normals are refreshed only by RecalcNormals,
 * EndGrab and SmoothAll. Brush queries use a grid hashed by cell that is rebuilt lazily from
 * current positions. Dab applies the brush at the stroke and at each enabled mirror, and grabbing
 * runs BeginGrab, DragGrab, EndGrab against positions captured at the start.
 */
namespace WelreTo.Core.Mesh;

using System.Numerics;

/// <summary>
/// Strength is clamped by each brush before use. Falloff blends the smooth and hard weight profiles
/// in Gather.
/// </summary>
public sealed class SculptSettings
{
    public SculptBrush Brush = SculptBrush.Smooth;
    public float Radius = 0.2f;
    public float Strength = 0.5f;
    public float Falloff = 1.0f;
    public bool Invert;
    public bool SymX, SymY, SymZ;
}

/// <summary>
/// Interactive sculpt state for one mesh: a spatial hash for local queries,
/// per-vertex normals (so Inflate/Draw always work along the surface, not the
/// screen), and mirror handling. Mutates the mesh's vertex array in place.
/// </summary>
public sealed class SculptSession
{
    public readonly PolyMesh Mesh;
    /// <summary>
    /// Unique neighbours of each vertex, taken from consecutive corners of every face.
    /// </summary>
    readonly int[][] neighbours;
    readonly Dictionary<(int, int, int), List<int>> grid = new();
    float cell;
    Vector3[] normals = null!;
    int dabsSinceGrid;

    public SculptSession(PolyMesh mesh)
    {
        Mesh = mesh;
        var adj = new HashSet<int>[mesh.Verts.Count];
        for (int i = 0; i < adj.Length; i++) adj[i] = new();
        foreach (var f in mesh.Faces)
            for (int k = 0; k < f.V.Length; k++)
            {
                int a = f.V[k], b = f.V[(k + 1) % f.V.Length];
                adj[a].Add(b); adj[b].Add(a);
            }
        neighbours = adj.Select(s => s.ToArray()).ToArray();
        RecalcNormals();
    }

    /// <summary>
    /// Each vertex gets the normalised, unweighted sum of its faces' normals, or +Z when it has no
    /// faces or the normals cancel.
    /// </summary>
    public void RecalcNormals()
    {
        normals = new Vector3[Mesh.Verts.Count];
        foreach (var f in Mesh.Faces)
        {
            var fn = Mesh.FaceNormal(f);
            foreach (var v in f.V) normals[v] += fn;
        }
        for (int i = 0; i < normals.Length; i++)
            normals[i] = normals[i].LengthSquared() > 1e-20f ? Vector3.Normalize(normals[i]) : Vector3.UnitZ;
    }

    void BuildGrid(float radius)
    {
        // The cell size equals the radius, floored at 1e-4 so the key division stays finite.
        cell = MathF.Max(radius, 1e-4f);
        grid.Clear();
        for (int i = 0; i < Mesh.Verts.Count; i++)
        {
            var k = Key(Mesh.Verts[i]);
            if (!grid.TryGetValue(k, out var l)) grid[k] = l = new List<int>();
            l.Add(i);
        }
        dabsSinceGrid = 0;
    }

    (int, int, int) Key(Vector3 p) =>
        ((int)MathF.Floor(p.X / cell), (int)MathF.Floor(p.Y / cell), (int)MathF.Floor(p.Z / cell));

    /// <summary>Vertices inside the radius with their 0..1 falloff weight.</summary>
    public List<(int idx, float w)> Gather(Vector3 c, float radius, float falloff = 1f)
    {
        // Rebuilds the grid when it is empty, when the radius differs from cell by more than half
        // itself (a cell of 0.2 rebuilds for a radius under about 0.134 or over 0.4), or after 40
        // dabs, since moved vertices stay filed under their old cells.
        if (grid.Count == 0 || MathF.Abs(cell - radius) > radius * 0.5f || dabsSinceGrid > 40)
            BuildGrid(radius);
        dabsSinceGrid++;
        var res = new List<(int, float)>();
        var (cx, cy, cz) = Key(c);
        // Once the grid has been rebuilt for this radius, this is 1 or 2, so the scan covers a
        // 3×3×3 or 5×5×5 block of cells.
        int r = (int)MathF.Ceiling(radius / cell);
        float r2 = radius * radius;
        for (int dx = -r; dx <= r; dx++)
            for (int dy = -r; dy <= r; dy++)
                for (int dz = -r; dz <= r; dz++)
                {
                    if (!grid.TryGetValue((cx + dx, cy + dy, cz + dz), out var list)) continue;
                    foreach (int i in list)
                    {
                        float d2 = Vector3.DistanceSquared(Mesh.Verts[i], c);
                        if (d2 > r2) continue;
                        float t = MathF.Sqrt(d2) / radius;
                        float smooth = (1 - t * t) * (1 - t * t);
                        // Blends the (1 - t²)² curve with a flat 1 that drops to the curve only
                        // from t = 0.95. At t = 0.5 the curve is 0.5625, so a falloff of 1 gives
                        // 0.5625 and a falloff of 0 gives 1.
                        res.Add((i, falloff * smooth + (1 - falloff) * (t < 0.95f ? 1f : smooth)));
                    }
                }
        return res;
    }

    /// <summary>Selected axes mirror the stroke across the origin on that axis, in every combination.</summary>
    static IEnumerable<(Vector3 pos, Vector3 normal, Vector3 flip)> Mirrors(Vector3 p, Vector3 n, SculptSettings s)
    {
        // Yields the stroke first, then one image per non-empty subset of the enabled axes; with X
        // and Y on, that is four dabs in all.
        yield return (p, n, Vector3.One);
        var axes = new List<Vector3>();
        if (s.SymX) axes.Add(new Vector3(-1, 1, 1));
        if (s.SymY) axes.Add(new Vector3(1, -1, 1));
        if (s.SymZ) axes.Add(new Vector3(1, 1, -1));
        int count = axes.Count;
        for (int mask = 1; mask < (1 << count); mask++)
        {
            var m = Vector3.One;
            for (int b = 0; b < count; b++) if ((mask & (1 << b)) != 0) m *= axes[b];
            yield return (p * m, n * m, m);
        }
    }

    /// <summary>Apply one dab. Returns number of vertices touched.</summary>
    public int Dab(Vector3 center, Vector3 normal, SculptSettings s, float pressure = 1f)
    {
        int touched = 0;
        foreach (var (p, n, _) in Mirrors(center, normal, s))
            touched += DabOne(p, n, s, pressure);
        return touched;
    }

    /// <summary>
    /// Hits are gathered once before anything moves. Draw and Inflate displacements scale with the
    /// radius.
    /// </summary>
    int DabOne(Vector3 c, Vector3 n, SculptSettings s, float pressure)
    {
        var hits = Gather(c, s.Radius, s.Falloff);
        if (hits.Count == 0) return 0;
        float str = Math.Clamp(s.Strength, 0, 1) * pressure;
        float sgn = s.Invert ? -1 : 1;
        var v = Mesh.Verts;
        switch (s.Brush)
        {
            case SculptBrush.Draw:
            {
                // Draw moves all hits along one weighted average normal, or along the stroke
                // normal if those cancel.
                var avg = Vector3.Zero;
                foreach (var (i, w) in hits) avg += normals[i] * w;
                avg = avg.LengthSquared() > 1e-12f ? Vector3.Normalize(avg) : n;
                foreach (var (i, w) in hits)
                    v[i] += avg * (sgn * str * w * s.Radius * 0.15f);
                break;
            }
            case SculptBrush.Inflate:
                foreach (var (i, w) in hits)
                    v[i] += normals[i] * (sgn * str * w * s.Radius * 0.12f);
                break;
            case SculptBrush.Smooth:
            case SculptBrush.Relax:
            {
                // New positions are buffered so each vertex averages its neighbours' positions
                // from before this dab.
                var next = new Vector3[hits.Count];
                for (int k = 0; k < hits.Count; k++)
                {
                    int i = hits[k].idx;
                    var nb = neighbours[i];
                    if (nb.Length == 0) { next[k] = v[i]; continue; }
                    var sum = Vector3.Zero;
                    foreach (int j in nb) sum += v[j];
                    sum /= nb.Length;
                    var d = sum - v[i];
                    if (s.Brush == SculptBrush.Relax) // tangent only: spreads verts along the surface, keeps shape
                        d -= normals[i] * Vector3.Dot(d, normals[i]);
                    next[k] = v[i] + d;
                }
                // The blend amount str·w·1.5 is capped at 1; a strength of 0.8 and a weight of 1
                // give 1.2, capped to a full move.
                for (int k = 0; k < hits.Count; k++)
                    v[hits[k].idx] = Vector3.Lerp(v[hits[k].idx], next[k], MathF.Min(1f, str * hits[k].w * 1.5f));
                break;
            }
            case SculptBrush.Flatten:
            {
                var avgP = Vector3.Zero; var avgN = Vector3.Zero; float wsum = 0;
                foreach (var (i, w) in hits) { avgP += v[i] * w; avgN += normals[i] * w; wsum += w; }
                if (wsum <= 0) break;
                avgP /= wsum;
                avgN = avgN.LengthSquared() > 1e-12f ? Vector3.Normalize(avgN) : n;
                foreach (var (i, w) in hits)
                {
                    // Signed distance from the weighted average plane. With Invert, vertices above
                    // the plane are skipped, so only dips are raised.
                    float d = Vector3.Dot(v[i] - avgP, avgN);
                    if (s.Invert && d > 0) continue;
                    v[i] -= avgN * (d * MathF.Min(1f, str * w));
                }
                break;
            }
            case SculptBrush.Pinch:
                foreach (var (i, w) in hits)
                {
                    var to = c - v[i];
                    // The pull toward the centre is projected off n, so vertices slide sideways
                    // without moving along the stroke normal.
                    to -= n * Vector3.Dot(to, n);
                    v[i] += to * (sgn * str * w * 0.3f);
                }
                break;
        }
        if (s.Brush is SculptBrush.Draw or SculptBrush.Smooth or SculptBrush.Relax)
            foreach (var (i, _) in hits) normals[i] = Vector3.Normalize(normals[i]);
        return hits.Count;
    }

    /// <summary>
    /// DragGrab rebuilds positions from this snapshot plus the total drag delta, so repeated drags
    /// do not accumulate.
    /// </summary>
    List<(int idx, float w)>? grabbed; Vector3 grabStart; Vector3[] grabOrigin = null!;

    public void BeginGrab(Vector3 c, SculptSettings s)
    {
        grabbed = Gather(c, s.Radius, s.Falloff);
        grabStart = c;
        grabOrigin = grabbed.Select(h => Mesh.Verts[h.idx]).ToArray();
    }

    public void DragGrab(Vector3 c, SculptSettings s)
    {
        if (grabbed == null) return;
        var delta = c - grabStart;
        // With a strength of 0.25 (doubled to 0.5) and a weight of 0.5, a vertex moves a quarter
        // of the drag.
        for (int i = 0; i < grabbed.Count; i++)
            Mesh.Verts[grabbed[i].idx] = grabOrigin[i] + delta * grabbed[i].w * Math.Clamp(s.Strength * 2f, 0, 1);
    }

    public void EndGrab()
    {
        grabbed = null;
        RecalcNormals();
    }

    /// <summary>Uniform smooth over whole mesh (toolbar action, not stroke).</summary>
    public void SmoothAll(int iterations, float factor, bool relaxOnly)
    {
        var locked = new bool[Mesh.Verts.Count];
        // lock border vertices so UV shells don't pull apart at open edges
        var counts = new Dictionary<EdgeKey, int>();
        foreach (var f in Mesh.Faces)
            for (int k = 0; k < f.V.Length; k++)
            {
                var e = EdgeKey.Make(f.V[k], f.V[(k + 1) % f.V.Length]);
                counts[e] = counts.TryGetValue(e, out var c) ? c + 1 : 1;
            }
        // An edge used by exactly one face lies on an open border, so both of its ends stay fixed.
        foreach (var (e, c) in counts)
            if (c == 1) { locked[e.A] = true; locked[e.B] = true; }

        var v = Mesh.Verts;
        var next = new Vector3[v.Count];
        for (int it = 0; it < iterations; it++)
        {
            // Relax mode needs normals of the current shape for its tangent projection.
            if (relaxOnly) RecalcNormals();
            for (int i = 0; i < v.Count; i++)
            {
                var nb = neighbours[i];
                if (locked[i] || nb.Length == 0) { next[i] = v[i]; continue; }
                var sum = Vector3.Zero;
                foreach (int j in nb) sum += v[j];
                sum /= nb.Length;
                var d = sum - v[i];
                if (relaxOnly) d -= normals[i] * Vector3.Dot(d, normals[i]);
                next[i] = v[i] + d * factor;
            }
            // Positions change only after the full sweep, so each iteration averages old
            // positions.
            for (int i = 0; i < v.Count; i++) v[i] = next[i];
        }
        RecalcNormals();
    }

    /// <summary>Average edge length over a sample, for scaling gizmos/brush sizes.</summary>
    public float AverageEdge()
    {
        double sum = 0; int n = 0;
        // Stops scanning new vertices once 20000 lengths are summed, counting each edge from both
        // ends. A mesh with no edges returns 0.05.
        for (int i = 0; i < neighbours.Length && n < 20000; i++)
            foreach (int j in neighbours[i]) { sum += Vector3.Distance(Mesh.Verts[i], Mesh.Verts[j]); n++; }
        return n > 0 ? (float)(sum / n) : 0.05f;
    }
}
