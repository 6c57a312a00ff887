using System.Numerics;
using NodeRunner.Data.Models;

namespace NodeRunner.Editor;

/// <summary>
///  Reduces a model's triangle count while keeping its shape, for when a scene carries more
///  of a model than it needs to.
/// </summary>
/// <remarks>
///  Quadric error decimation: each point accumulates the squared distances to the planes of
///  its triangles, and the cheapest collapses are taken first.
/// </remarks>
public static class ModelSimplifier
{
    /// <summary>
    /// Target never asks for fewer than this, however small the ratio.
    /// </summary>
    private const int MinTriangles = 4;
    /// <summary>
    /// A border plane counts ten times a face plane, so sliding a point off an open edge costs far
    /// more than moving it within the surface.
    /// </summary>
    private const float BorderWeight = 10;

    public static ModelData Simplify(ModelData model, float ratio, float maxError = 0.02f, float smallPart = 0.03f)
        => SimplifyWithSources(model, ratio, maxError, smallPart).Item1;

    /// <summary>
    ///  The simplified model together with, for each mesh of it, the mesh it came from:
    ///  parts that are too small or simplified away are dropped, so the two can differ in
    ///  their length.
    /// </summary>
    public static (ModelData Model, int[] Sources) SimplifyWithSources(ModelData model, float ratio, float maxError = 0.02f, float smallPart = 0.03f)
    {
        float size = Vector3.Distance(model.BoundsMin, model.BoundsMax);
        // Bounds that are unset or zero fall back to the extent of the points themselves.
        if (size <= 0) size = MeshSize(model.Meshes);

        // The error is kept as distance squared, which orders the collapses the same way the
        // distance itself does.
        double maxQuadric = Math.Pow(size * maxError, 2);

        List<ModelMesh> meshes = [];
        List<int> sources = [];

        // A part too small to simplify is dropped unless it is all there is to keep the model with.
        for (int part = 0; part < model.Meshes.Count; part++)
        {
            ModelMesh mesh = model.Meshes[part];
            if (mesh.Indices.Length < 3) continue;
            // Example: with a model 2 m across and smallPart 0.03, a part under 6 cm across is
            // dropped.
            if (MeshSize(new[] { mesh }) < size * smallPart) continue;

            ModelMesh simplified = SimplifyMesh(mesh, Target(mesh, ratio), maxQuadric);
            if (simplified.Indices.Length < 3) continue;

            meshes.Add(simplified);
            sources.Add(part);
        }

        // When every part was dropped, the largest part with at least one whole triangle is
        // simplified anyway so the result is never empty while such a part exists.
        if (meshes.Count == 0
            && Enumerable.Range(0, model.Meshes.Count).Where(i => model.Meshes[i].Indices.Length >= 3).Select(i => (int?)i).MaxBy(i => MeshSize(new[] { model.Meshes[i!.Value] })) is int largest)
        {
            meshes.Add(SimplifyMesh(model.Meshes[largest], Target(model.Meshes[largest], ratio), maxQuadric));
            sources.Add(largest);
        }

        return (new ModelData
        {
            NameHash = model.NameHash, BoundsMin = model.BoundsMin, BoundsMax = model.BoundsMax,
            Meshes = meshes, EmbeddedTextures = model.EmbeddedTextures, Skeleton = model.Skeleton,
        }, sources.ToArray());
    }

    private static int Target(ModelMesh mesh, float ratio)
        => Math.Max(MinTriangles, (int)MathF.Round(mesh.Indices.Length / 3 * ratio));

    /// <summary>The extent of a mesh's own points, before anything decides what size it counts.</summary>
    private static float MeshSize(IEnumerable<ModelMesh> meshes)
    {
        Vector3 min = new(float.MaxValue), max = new(float.MinValue);
        foreach (ModelMesh mesh in meshes)
            foreach (int i in mesh.Indices)
            {
                min = Vector3.Min(min, mesh.Positions[i]);
                max = Vector3.Max(max, mesh.Positions[i]);
            }

        // Min above max means no index was read, and the size is then zero rather than a huge
        // distance.
        return min.X > max.X ? 0 : Vector3.Distance(min, max);
    }

    /// <summary>
    ///  One mesh, simplified to about targetTriangles, never spending more than maxError in
    ///  squared distance on a collapse.
    /// </summary>
    public static ModelMesh SimplifyMesh(ModelMesh mesh, int targetTriangles, double maxError)
    {
        (int[] Indices, int[] Local, Vector3[] Positions) result = Simplify(mesh.Positions,
            Array.ConvertAll(mesh.Indices, i => (int)i), targetTriangles, maxError);

        // The ushort cast assumes the surviving points still number within the range of the
        // original indices.
        return mesh.Subset(result.Indices, Array.ConvertAll(result.Local, i => (ushort)i), result.Positions);
    }

    /// <summary>
    ///  Collapses edges until no more than targetTriangles remain, merging the first point
    ///  of an edge into the second.
    /// </summary>
    /// <remarks>
    ///  The points are welded by position first, so a seam that had split one point in two
    ///  is collapsed across as one.
    /// </remarks>
    /// <returns>
    ///  The original points that survive, the triangles as indices into that list, and the
    ///  position of every original point after the collapses.
    /// </returns>
    public static (int[] Triangles, int[] Local, Vector3[] Positions) Simplify(Vector3[] positions, int[] triangles, int targetTriangles, double maxError)
    {
        // The welded position of every point, and one index per position.
        int count = positions.Length;
        Vector3[] points = (Vector3[])positions.Clone();
        int[] pointOf = new int[count];
        List<Vector3> welded = [];
        // Welding is by exact position, so points that differ by any rounding stay apart.
        Dictionary<Vector3, int> at = [];

        for (int i = 0; i < count; i++)
        {
            if (!at.TryGetValue(points[i], out int p)) { p = welded.Count; welded.Add(points[i]); at[points[i]] = p; }
            pointOf[i] = p;
        }

        int n = welded.Count;
        int[] tris = (int[])triangles.Clone();
        int total = tris.Length / 3;
        bool[] alive = new bool[total];

        List<int>[] around = new List<int>[n];
        for (int p = 0; p < n; p++) around[p] = [];

        Quadric[] quadrics = new Quadric[n];

        // How many triangles border each edge: an edge bordered by one triangle is an
        // open side of the model, and collapsing across it moves the silhouette rather
        // than just rearranging the surface, so it is kept in place with a penalty.
        Dictionary<(int, int), int> shared = [], edges = [];
        int triangleCount = 0;

        for (int t = 0; t < total; t++)
        {
            int a = tris[t * 3], b = tris[t * 3 + 1], c = tris[t * 3 + 2];
            // A triangle pointing past the position list is left dead and never returned.
            if (a >= count || b >= count || c >= count) continue;

            int p = pointOf[a], q = pointOf[b], r = pointOf[c];
            if (p == q || q == r || p == r) continue;   // degenerate, already

            alive[t] = true;
            triangleCount++;
            around[p].Add(t); around[q].Add(t); around[r].Add(t);

            Vector3 normal = Vector3.Cross(welded[q] - welded[p], welded[r] - welded[p]);
            float area = normal.Length();
            if (area > 0)
            {
                // The normal is unit length, so each face plane weighs the same whatever the
                // triangle's area.
                Quadric plane = Quadric.Plane(normal / area, welded[p], 1);
                quadrics[p].Add(plane);
                quadrics[q].Add(plane);
                quadrics[r].Add(plane);
            }

            foreach ((int from, int to) in new[] { (a, b), (b, c), (c, a) })
            {
                (int, int) key = Key(pointOf[from], pointOf[to]);
                shared[key] = shared.GetValueOrDefault(key) + 1;

                // The same edge counted by the original points, so each side of a seam
                // that split its points counts on its own.
                (int, int) direction = Key(from, to);
                edges[direction] = edges.GetValueOrDefault(direction) + 1;
            }
        }

        // An edge bordered by one triangle, by welded or by original points, gets a plane
        // standing up along it, weighted so collapses keep it in place.
        for (int t = 0; t < total; t++)
        {
            if (!alive[t]) continue;

            int a = tris[t * 3], b = tris[t * 3 + 1], c = tris[t * 3 + 2];
            Vector3 normal = Vector3.Cross(welded[pointOf[b]] - welded[pointOf[a]], welded[pointOf[c]] - welded[pointOf[a]]);
            if (normal.LengthSquared() == 0) continue;

            normal = Vector3.Normalize(normal);

            foreach ((int from, int to) in new[] { (a, b), (b, c), (c, a) })
            {
                int p = pointOf[from], q = pointOf[to];
                // Either count being one marks a border: a welded open edge, or one side of a seam
                // whose points were split.
                if (shared[Key(p, q)] != 1 && edges[Key(from, to)] != 1) continue;

                Vector3 along = welded[q] - welded[p];
                if (along.LengthSquared() == 0) continue;

                // The wall plane contains the edge and stands perpendicular to the face, so moving
                // along the edge is free but moving off it is not.
                Quadric walls = Quadric.Plane(Vector3.Normalize(Vector3.Cross(along, normal)), welded[p], BorderWeight);
                quadrics[p].Add(walls);
                quadrics[q].Add(walls);
            }
        }

        // The cheapest collapses first, with the cost as it stood when queued: an entry
        // whose cost has grown since is requeued rather than applied out of order.
        PriorityQueue<(int, int), double> queue = new();
        void Queue(int p, int q) => queue.Enqueue((p, q), Cost(quadrics, welded, p, q));

        // Both directions are queued, since collapsing p into q is measured at q and costs
        // differently from q into p.
        foreach ((int p, int q) in shared.Keys) { Queue(p, q); Queue(q, p); }

        bool[] gone = new bool[n];

        while (triangleCount > targetTriangles && queue.TryDequeue(out (int, int) edge, out double queued))
        {
            (int p, int q) = edge;
            // Entries for a point already merged away are stale and skipped.
            if (gone[p] || gone[q]) continue;

            double cost = Cost(quadrics, welded, p, q);
            // A cost that grew since it was queued goes back in at its new value; the small slack
            // keeps rounding from requeuing forever.
            if (cost > queued + 1e-12)
            {
                queue.Enqueue(edge, cost);
                continue;
            }

            // The queue is ordered by cost, so once one live collapse is too dear every later one
            // is too, and the loop ends.
            if (cost > maxError) break;

            // Only points that share a live triangle are collapsed.
            if (!Connected(around[p], tris, alive, pointOf, q)) continue;

            // Nor is one that would turn a triangle around p too far.
            if (Flips(around[p], tris, alive, pointOf, welded, p, q)) continue;

            // Where a triangle already has a corner at q, its corner at p takes that same
            // original point rather than being moved.
            Dictionary<int, int> overlapping = [];
            foreach (int t in around[p])
            {
                if (!alive[t]) continue;
                int i = t * 3;
                for (int k = 0; k < 3; k++)
                {
                    int corner = tris[i + k];
                    if (pointOf[corner] != p) continue;
                    for (int j = 0; j < 3; j++)
                        if (pointOf[tris[i + j]] == q) overlapping.TryAdd(corner, tris[i + j]);
                }
            }

            // Each live triangle around p moves its corners at p to q; one left with two
            // corners at the same point dies, the rest join q's list.
            foreach (int t in around[p])
            {
                if (!alive[t]) continue;

                int i = t * 3;

                for (int k = 0; k < 3; k++)
                {
                    int from = tris[i + k];
                    if (pointOf[from] != p) continue;
                    // The corner reuses the original point already at q, keeping that triangle's
                    // own seam side instead of shifting a shared point.
                    if (overlapping.TryGetValue(from, out int below)) tris[i + k] = below;
                    else { pointOf[from] = q; points[from] = welded[q]; }
                }

                int a = pointOf[tris[i]], b = pointOf[tris[i + 1]], c = pointOf[tris[i + 2]];

                if (a == b || b == c || a == c)
                {
                    alive[t] = false;
                    // Counted here so the loop's condition stops as soon as the target is met.
                    triangleCount--;
                }
                else around[q].Add(t);
            }

            around[p].Clear();
            gone[p] = true;
            // q inherits p's planes, so later collapses into q still pay for the surface p stood
            // for.
            quadrics[q].Add(quadrics[p]);
            // Dead triangles and the duplicates added from p's list are dropped so q's list stays
            // one entry per live triangle.
            around[q] = [.. around[q].Where(t => alive[t]).Distinct()];

            // Every pair around q is requeued at its new cost; older entries for them are caught
            // as stale when dequeued.
            foreach (int t in Neighbours(around[q], tris, pointOf, q)) { Queue(q, t); Queue(t, q); }
        }

        // What survives, with the points renumbered down over the ones that remain.
        int[] given = new int[count];
        Array.Fill(given, -1);

        List<int> indices = [], local = [];

        for (int t = 0; t < total; t++)
        {
            if (!alive[t]) continue;

            for (int k = 0; k < 3; k++)
            {
                int p = tris[t * 3 + k];
                // Each original point is numbered once, in the order the surviving triangles first
                // use it.
                if (given[p] < 0) { given[p] = indices.Count; indices.Add(p); }
                local.Add(given[p]);
            }
        }

        // points holds every original point, moved where collapses sent it, indexed by the
        // original numbering rather than by local.
        return (indices.ToArray(), local.ToArray(), points);
    }

    // The same pair of points whichever way the edge runs.
    private static (int, int) Key(int a, int b) => a < b ? (a, b) : (b, a);

    /// <summary>
    ///  What collapsing p into q would cost: the sum of the planes at p and q, measured at q.
    /// </summary>
    private static double Cost(Quadric[] quadrics, List<Vector3> points, int p, int q)
    {
        Quadric both = quadrics[p];
        both.Add(quadrics[q]);

        // Rounding can leave the sum a little below zero; the cost is held at zero or above.
        return Math.Max(0, both.Error(points[q]));
    }

    /// <summary>
    ///  Whether moving p to q would turn one of p's live triangles that does not touch q by
    ///  more than about 73 degrees, or flatten it to nothing.
    /// </summary>
    private static bool Flips(List<int> around, int[] tris, bool[] alive, int[] pointOf, List<Vector3> points, int p, int q)
    {
        Span<Vector3> corners = stackalloc Vector3[3], moved = stackalloc Vector3[3];

        foreach (int t in around)
        {
            int i = t * 3;
            // Triangles touching q die in the collapse, so only the ones that would survive are
            // checked.
            if (!alive[t] || pointOf[tris[i]] == q || pointOf[tris[i + 1]] == q || pointOf[tris[i + 2]] == q) continue;

            for (int k = 0; k < 3; k++)
            {
                int point = pointOf[tris[i + k]];
                corners[k] = points[point];
                moved[k] = point == p ? points[q] : corners[k];
            }

            Vector3 before = Vector3.Cross(corners[1] - corners[0], corners[2] - corners[0]);
            Vector3 after = Vector3.Cross(moved[1] - moved[0], moved[2] - moved[0]);

            float turned = before.Length() * after.Length();

            // A dot product below 0.3 of the lengths' product means the normal turns by more than
            // about 73 degrees, the angle whose cosine is 0.3.
            if (turned == 0 || Vector3.Dot(before, after) < turned * 0.3f) return true;
        }

        return false;
    }

    /// <summary>
    ///  Whether one of the live triangles around a point has a corner at q.
    /// </summary>
    private static bool Connected(List<int> around, int[] tris, bool[] alive, int[] pointOf, int q)
    {
        foreach (int t in around)
        {
            if (!alive[t]) continue;

            int i = t * 3;
            if (pointOf[tris[i]] == q || pointOf[tris[i + 1]] == q || pointOf[tris[i + 2]] == q) return true;
        }

        return false;
    }

    private static IEnumerable<int> Neighbours(List<int> around, int[] tris, int[] pointOf, int q)
    {
        HashSet<int> seen = [];

        foreach (int t in around)
            for (int k = 0; k < 3; k++)
            {
                int p = pointOf[tris[t * 3 + k]];
                // q itself is skipped, and each neighbour yielded once though several triangles
                // share it.
                if (p != q && seen.Add(p)) yield return p;
            }
    }

    /// <summary>
    ///  A symmetric 4x4 quadric, stored as its ten independent terms; the error of a
    ///  point is the sum of the weighted squared distances to the planes that meet there.
    /// </summary>
    private struct Quadric
    {
        /// <summary>
        /// The upper triangle of the symmetric matrix, by rows: a b c d, e f g, h i, j.
        /// </summary>
        private double _a, _b, _c, _d, _e, _f, _g, _h, _i, _j;

        public static Quadric Plane(Vector3 normal, Vector3 point, float weight)
        {
            double a = normal.X, b = normal.Y, c = normal.Z, d = -Vector3.Dot(normal, point);

            return new Quadric
            {
                _a = weight * a * a, _b = weight * a * b, _c = weight * a * c, _d = weight * a * d,
                _e = weight * b * b, _f = weight * b * c, _g = weight * b * d,
                _h = weight * c * c, _i = weight * c * d,
                _j = weight * d * d,
            };
        }

        public void Add(Quadric q)
        {
            _a += q._a; _b += q._b; _c += q._c; _d += q._d;
            _e += q._e; _f += q._f; _g += q._g; _h += q._h; _i += q._i; _j += q._j;
        }

        /// <summary>The sum of the squared distances between p and the accumulated planes.</summary>
        public readonly double Error(Vector3 p)
        {
            double x = p.X, y = p.Y, z = p.Z;

            // The matrix product of (x, y, z, 1) with itself, off-diagonal terms doubled for
            // symmetry.
            return _a * x * x + 2 * _b * x * y + 2 * _c * x * z + 2 * _d * x
                 + _e * y * y + 2 * _f * y * z + 2 * _g * y
                 + _h * z * z + 2 * _i * z + _j;
        }
    }
}
