namespace NodeRunner.Data.Models;

using System.Numerics;

/// <summary>An opening punched through a facade, cut the way a boolean
/// solid would: the triangle being cut is clipped against the opening's four
/// edges, and whatever falls inside them is dropped.</summary>
public static class WallOpening
{
    /// <summary>
    /// Compared with |normal.Z| / area in local space, i.e. the cosine between the triangle's
    /// normal and the opening's Normal; below 0.25 the triangle counts as running through the wall.
    /// </summary>
    const float Facing = 0.25f;      // below this a triangle does not face out of the opening
    const float Epsilon = 0.0001f;

    // Margin that keeps corners on the opening's border from counting as
    // inside it.
    const float SidewaysInset = 0.01f;
    /// <summary>
    /// Twice-area in Cut and plain area in CutTriangle; slivers at or below this are treated as
    /// empty.
    /// </summary>
    const float MinArea = 0.000001f;

    /// <summary>
    /// Trailing indices that do not make a whole triangle are ignored.
    /// </summary>
    public static MeshCut Cut(
        IReadOnlyList<Vector3> positions, IReadOnlyList<ushort> indices,
        Opening opening) => Cut(
            positions, indices.Count / 3, i => indices[i], opening);

    public static MeshCut Cut(
        IReadOnlyList<Vector3> positions, IReadOnlyList<int> indices,
        Opening opening) => Cut(
            positions, indices.Count / 3, i => indices[i], opening);

    static MeshCut Cut(
        IReadOnlyList<Vector3> positions, int triangles,
        Func<int, int> index, Opening opening)
    {
        var cut = new MeshCut([], [], []);

        var half = opening.Width * 0.5f;
        var height = opening.Height;

        for (var t = 0; t < triangles; t++)
        {
            var i0 = index(t * 3);
            var i1 = index(t * 3 + 1);
            var i2 = index(t * 3 + 2);

            // Degenerate and out-of-range triangles are skipped, so they are never removed or cut.
            if (i0 == i1 || i1 == i2 || i0 == i2 ||
                Math.Max(i0, Math.Max(i1, i2)) >= positions.Count ||
                Math.Min(i0, Math.Min(i1, i2)) < 0)
            {
                continue;
            }

            var a = opening.Local(positions[i0]);
            var b = opening.Local(positions[i1]);
            var c = opening.Local(positions[i2]);

            // Triangles wholly outside the opening's solid are left alone.
            if (Max(a.X, b.X, c.X) <= -half ||// entirely off to one side
                Min(a.X, b.X, c.X) >= half ||
                Max(a.Y, b.Y, c.Y) <= 0 ||  // entirely below the floor
                Min(a.Y, b.Y, c.Y) >= height ||
                Min(a.Z, b.Z, c.Z) > opening.Depth ||
                Max(a.Z, b.Z, c.Z) < -opening.Depth)
            {
                continue;
            }

            var normal = Vector3.Cross(b - a, c - a);
            var area = normal.Length();
            if (area < MinArea)
            {
                continue;
            }

            // Because area here is the cross product's length, this ratio is independent of
            // triangle size.
            var facingness = MathF.Abs(normal.Z) / area;
            if (facingness < Facing)
            {
                // A triangle running through the wall: it goes only when it
                // lies wholly inside the opening, with the margin.
                if (!Inside(a, half, height, opening.Depth) ||
                    !Inside(b, half, height, opening.Depth) ||
                    !Inside(c, half, height, opening.Depth))
                {
                    continue;
                }

                cut.Removed.Add(t);
                continue;
            }

            // A triangle facing out of the opening is cut only when its
            // middle lies within the depth.
            if (MathF.Abs((a.Z + b.Z + c.Z) / 3) > opening.Depth)
            {
                continue;
            }

            // Triangle index t stays the key for removal and for interpolating its new corners.
            CutTriangle(t, a, b, c, half, height, cut);
        }

        return cut;
    }

    static bool Inside(Vector3 p, float hw, float height, float depth) =>
        MathF.Abs(p.X) < hw - SidewaysInset &&
        p.Y > SidewaysInset &&
        p.Y < height - SidewaysInset &&
        MathF.Abs(p.Z) <= depth;

    /// <summary>Clips the triangle against the four half-planes, keeping
    /// whatever is outside them. Each corner carries its weights across the
    /// original triangle's three corners.</summary>
    static void CutTriangle(
        int t, Vector3 a, Vector3 b, Vector3 c,
        float hw, float height, MeshCut cut)
    {
        // Unit weights put each corner at one original vertex; crossings interpolate them, so
        // every new corner is a barycentric mix of a, b and c.
        List<Point> rest = [
            new Point(new Vector2(a.X, a.Y), Vector3.UnitX),
            new Point(new Vector2(b.X, b.Y), Vector3.UnitY),
            new Point(new Vector2(c.X, c.Y), Vector3.UnitZ),
        ];

        List<List<Point>> outside = [];

        // Left, right, below, above. What is left over is what is inside.
        (Vector2 Into, float Limit)[] planes = [
            (new Vector2(-1, 0), hw),
            (new Vector2(1, 0), hw),
            (new Vector2(0, -1), 0),
            (new Vector2(0, 1), height),
        ];

        foreach (var (into, limit) in planes)
        {
            var (keep, lost) = Split(rest, into, limit);

            if (Area(lost) > MinArea)
            {
                outside.Add(lost);
            }

            rest = keep;

            // Once nothing is left inside, later planes cannot add to it.
            if (Area(rest) <= MinArea)
            {
                break;
            }
        }

        // Nothing of the triangle lies inside the opening: it stays whole.
        if (Area(rest) <= MinArea)
        {
            return;
        }

        // The whole triangle is dropped and only the outside pieces are re-added, so the part
        // inside the opening disappears.
        cut.Removed.Add(t);

        foreach (var polygon in outside)
        {
            // Vertices are appended per polygon, so indices are offsets from this start.
            var start = cut.Vertices.Count;

            foreach (var point in polygon)
            {
                cut.Vertices.Add(new CutVertex(t, point.Weights));
            }

            // Each outside piece is convex, so a fan from its first corner triangulates it.
            for (var i = 1; i + 1 < polygon.Count; i++)
            {
                if (Area([polygon[0], polygon[i], polygon[i + 1]]) <= MinArea)
                {
                    continue;
                }

                cut.Indices.Add(start);
                cut.Indices.Add(start + i);
                cut.Indices.Add(start + i + 1);
            }
        }
    }

    /// <summary>x . <paramref name="axis" /> - limit, positive on the far
    /// side of the half-plane. Convex polygons stay convex, so each split is
    /// two more of them.</summary>
    static (List<Point> Keep, List<Point> Lost) Split(
        List<Point> polygon, Vector2 axis, float limit)
    {
        List<Point> keep = [];
        List<Point> rest = [];

        for (var i = 0; i < polygon.Count; i++)
        {
            var current = polygon[i];
            var next = polygon[(i + 1) % polygon.Count];

            var a = Vector2.Dot(axis, current.At) - limit;
            var b = Vector2.Dot(axis, next.At) - limit;

            // A corner within Epsilon of the line goes to both sides, so shared edges stay closed
            // without a duplicate crossing.
            if (a <= Epsilon)
            {
                keep.Add(current);
            }
            if (a >= -Epsilon)
            {
                rest.Add(current);
            }

            // Crossings are made only when the edge clearly straddles the line, so t stays within
            // 0 to 1 and the division never meets zero.
            if ((a < -Epsilon && b > Epsilon) ||
                (a > Epsilon && b < -Epsilon))
            {
                // With a = -1 and b = 3, t = 0.25: a quarter of the way toward next.
                var t = a / (a - b);

                var crossing = new Point(
                    Vector2.Lerp(current.At, next.At, t),
                    Vector3.Lerp(current.Weights, next.Weights, t));

                keep.Add(crossing);
                rest.Add(crossing);
            }
        }

        return (keep, rest);
    }

    /// <summary>The shoelace formula: the polygon's unsigned area.</summary>
    static float Area(List<Point> polygon)
    {
        if (polygon.Count < 3)
        {
            return 0;
        }

        var sum = 0f;

        for (var i = 0; i < polygon.Count; i++)
        {
            var a = polygon[i].At;
            var b = polygon[(i + 1) % polygon.Count].At;

            sum += a.X * b.Y - b.X * a.Y;
        }

        return MathF.Abs(sum) * 0.5f;
    }

    static float Min(float a, float b, float c) => MathF.Min(a, MathF.Min(b, c));

    static float Max(float a, float b, float c) => MathF.Max(a, MathF.Max(b, c));

    readonly record struct Point(Vector2 At, Vector3 Weights);
}

/// <summary>A corner left by a cut, described by its weights across the
/// three corners of the original triangle.</summary>
public readonly record struct CutVertex(int Triangle, Vector3 Weights);

public sealed record MeshCut(
    List<int> Removed,
    List<CutVertex> Vertices,
    List<int> Indices)
{
    /// <summary>Nothing overlapped this opening.</summary>
    public bool IsEmpty => Removed.Count == 0;
}
