#nullable disable
using System.Numerics;
using NodeRunner.Data.Maps;
using NodeRunner.Data.NavMeshes;

namespace NodeRunner.Editor;

/// Does a placed archetype carve holes in the nav mesh? Pure geometry, no stream
/// lookups.
public static class NavMeshCheck
{
    /// Footprint and height a model must reach before the game treats it as blocking.
    public const float MinWidth = 2.0f;
    /// <summary>
    /// Height is the box's local Z extent; the footprint test uses the larger of X and Y, so a 2 m
    /// by 0.1 m wall counts as wide enough.
    /// </summary>
    public const float MinHeight = 1.5f;

    /// <summary>
    /// Threshold in square metres for the value CrossedArea returns; nothing in this file compares
    /// against it.
    /// </summary>
    public const float MinCrossedArea = 10.0f;

    public const float FloatingGap = 1.5f;

    private const float StartAbove = 0.3f;

    public const float PedHeight = 1.8f;

    /// Models flagged 0x20000000 and empty LODs never block; otherwise the model's local
    /// box must reach the minimum footprint and height. A model without a box does not block.
    public static bool BlocksPeds(Archetype archetype)
    {
        if (archetype == null
            || (archetype.Flags & 0x20000000u) != 0
            || archetype.AssetType == ArchetypeAssetType.Assetless)
            return false;

        // With no box the tuple defaults to two zero vectors, the size is zero and the test fails,
        // so a model without a box never blocks.
        var (min, max) = GroundSnap.LocalBox(archetype) ?? default;
        var size = max - min;
        return MathF.Max(size.X, size.Y) >= MinWidth && size.Z >= MinHeight;
    }

    /// The mesh tiles a world AABB touches, every third one.
    public static IEnumerable<NavMeshTileKey> Tiles(Vector3 min, Vector3 max)
    {
        // Tiles are keyed by their X/Y cell only; height plays no part in choosing them.
        var first = NavMeshCatalog.TileAt(new Vector2(min.X, min.Y));
        var last = NavMeshCatalog.TileAt(new Vector2(max.X, max.Y));
        // Stepping by three yields only every third tile key from the first corner, so tiles
        // between the steps are never returned.
        for (var x = first.X; x <= last.X; x += 3)
        for (var y = first.Y; y <= last.Y; y += 3)
            yield return new NavMeshTileKey(x, y);
    }

    /// Total area of the polygons near the box that have model geometry within
    /// pedestrian height above one of their probe points.
    public static float CrossedArea(IEnumerable<NavMeshTile> tiles, Matrix4x4 transform, Vector3 min, Vector3 max,
        IReadOnlyList<Vector3> triangles)
    {
        var grid = new TriangleGrid(triangles);
        var area = 0f;
        foreach (var (point, polygon) in Polygons(tiles, transform, min, max))
        {
            foreach (var v in polygon)
            {
                // The centroid is probed as is; each vertex is pulled 30% of the way towards the
                // centroid so probes sit inside the polygon rather than on a shared edge.
                var probe = v == point ? point : Vector3.Lerp(v, point, StartAbove);
                // Geometry counts only between 0.3 m and 1.8 m above the probe, so floor the
                // polygon lies on, or anything higher than a pedestrian, does not block.
                if (grid.LowestAbove(probe, probe.Z + StartAbove, probe.Z + PedHeight) != null)
                {
                    // A polygon adds its whole area once, at its first blocked probe; the break
                    // stops a second vertex counting it again.
                    area += Area(polygon);
                    break;
                }
            }
        }
        return area;
    }

    /// World centroids of the polygons whose local position lies inside the box, with a
    /// metre of headroom above it, highest first.
    public static List<Vector3> CentresInside(IEnumerable<NavMeshTile> tiles, Matrix4x4 transform, Vector3 min, Vector3 max)
    {
        // If the transform cannot be inverted, the inverse is left as zeros and every centroid
        // maps to the origin.
        Matrix4x4.Invert(transform, out var inverse);
        var result = new List<Vector3>();
        foreach (var (centroid, _) in Polygons(tiles, transform, min, max))
        {
            var local = Vector3.Transform(centroid, inverse);
            // The extra metre above max.Z keeps polygons lying just on top of the model.
            if (local.X >= min.X && local.X <= max.X && local.Y >= min.Y && local.Y <= max.Y
                && local.Z >= min.Z && local.Z <= max.Z + 1.0f)
                result.Add(centroid);
        }
        // Sorts descending by Z, so the highest centroid comes first.
        result.Sort((a, b) => b.Z.CompareTo(a.Z));
        return result;
    }

    private static IEnumerable<(Vector3 Centroid, List<Vector3> Vertices)> Polygons(IEnumerable<NavMeshTile> tiles,
        Matrix4x4 transform, Vector3 min, Vector3 max)
    {
        var (worldMin, worldMax) = WorldBox(transform, min, max);
        foreach (var tile in tiles)
        foreach (var polygon in tile.Polygons)
        {
            // Starts inverted so the first vertex sets both corners.
            var bbMin = new Vector3(float.MaxValue);
            var bbMax = new Vector3(float.MinValue);
            var count = 0;
            foreach (var v in tile.PolygonVertices(polygon))
            {
                bbMin = Vector3.Min(bbMin, v);
                bbMax = Vector3.Max(bbMax, v);
                count++;
            }
            // Polygons with no vertices are skipped so the centroid never divides by zero;
            // vertically the filter allows 2 m of slack beyond the world box.
            if (count == 0 || bbMax.X < worldMin.X || bbMin.X > worldMax.X
                || bbMax.Y < worldMin.Y || bbMin.Y > worldMax.Y
                || bbMax.Z < worldMin.Z - 2.0f || bbMin.Z > worldMax.Z + 2.0f)
                continue;

            var vertices = tile.PolygonVertices(polygon).ToList();
            var centroid = vertices.Aggregate(Vector3.Zero, (a, b) => a + b) / vertices.Count;
            // The centroid is appended as the last element; callers probe it along with the
            // vertices and Area drops it again.
            vertices.Add(centroid);
            yield return (centroid, vertices);
        }
    }

    private static float Area(List<Vector3> points)
    {
        // vertices plus the centroid appended by Polygons
        var sum = 0f;
        // n excludes the appended centroid, and (i + 1) % n wraps the last real vertex back to the
        // first, giving the shoelace sum over the X/Y projection.
        for (int n = points.Count - 1, i = 0; i < n; i++)
        {
            var a = points[i];
            var b = points[(i + 1) % n];
            sum += (a.X * b.Y) - (b.X * a.Y);
        }
        // Absolute value, so the result does not depend on winding order; for a 2 x 3 rectangle
        // the sum is ±12 and the area is 6.
        return MathF.Abs(sum) / 2;
    }

    /// Triangle bucketing for vertical probes: a query only walks the cell its point
    /// lands in.
    private sealed class TriangleGrid
    {
        private const float Cell = 2.0f;

        private readonly IReadOnlyList<Vector3> _triangles;
        private readonly Dictionary<(int, int), List<int>> _cells = new();

        public TriangleGrid(IReadOnlyList<Vector3> triangles)
        {
            _triangles = triangles;
            // Trailing entries that do not form a full triangle are ignored.
            for (var i = 0; i + 2 < triangles.Count; i += 3)
            {
                var corners = new[] { triangles[i], triangles[i + 1], triangles[i + 2] };
                var x0 = (int)MathF.Floor(MathF.Min(corners[0].X, MathF.Min(corners[1].X, corners[2].X)) / Cell);
                var x1 = (int)MathF.Floor(MathF.Max(corners[0].X, MathF.Max(corners[1].X, corners[2].X)) / Cell);
                var y0 = (int)MathF.Floor(MathF.Min(corners[0].Y, MathF.Min(corners[1].Y, corners[2].Y)) / Cell);
                var y1 = (int)MathF.Floor(MathF.Max(corners[0].Y, MathF.Max(corners[1].Y, corners[2].Y)) / Cell);
                // A huge triangle would paint too many cells
                if ((long)(x1 - x0 + 1) * (y1 - y0 + 1) > 10000) continue;
                for (var x = x0; x <= x1; x++)
                for (var y = y0; y <= y1; y++)
                {
                    if (!_cells.TryGetValue((x, y), out var bucket)) _cells[(x, y)] = bucket = new List<int>();
                    bucket.Add(i);
                }
            }
        }

        public float? LowestAbove(Vector3 point, float from, float to)
        {
            // Only the cell the probe lands in is searched; a triangle is listed in every cell its
            // X/Y bounding box touches.
            if (!_cells.TryGetValue(((int)MathF.Floor(point.X / Cell), (int)MathF.Floor(point.Y / Cell)), out var bucket))
                return null;
            float? best = null;
            var pos = new Vector2(point.X, point.Y);
            foreach (var i in bucket)
            {
                var height = GroundSnap.HeightAt(_triangles[i], _triangles[i + 1], _triangles[i + 2], pos);
                // A null height means the probe is outside the triangle in plan; among hits within
                // [from, to] the lowest one wins.
                if (height is float z && z >= from && z <= to && (best == null || z < best.Value))
                    best = z;
            }
            return best;
        }
    }

    public static (Vector3 Min, Vector3 Max) WorldBox(Matrix4x4 transform, Vector3 min, Vector3 max)
    {
        var worldMin = new Vector3(float.MaxValue);
        var worldMax = new Vector3(float.MinValue);
        // Bits 0, 1 and 2 of i choose min or max for X, Y and Z, covering all eight corners.
        for (var i = 0; i < 8; i++)
        {
            var v = Vector3.Transform(new Vector3((i & 1) == 0 ? min.X : max.X, (i & 2) == 0 ? min.Y : max.Y,
                (i & 4) == 0 ? min.Z : max.Z), transform);
            worldMin = Vector3.Min(worldMin, v);
            worldMax = Vector3.Max(worldMax, v);
        }
        return (worldMin, worldMax);
    }
}
