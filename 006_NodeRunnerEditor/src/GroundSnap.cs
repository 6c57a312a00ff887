using System.Numerics;
using NodeRunner.Data.Collisions;
using NodeRunner.Data.Maps;

namespace NodeRunner.Editor;

/// <summary>
/// Snaps a map entity so it stands on the highest collision surface below it. The
/// entity's centre and its inset bottom corners are tested against every collision
/// triangle, and the entity is moved vertically so its bottom rests on the highest hit.
/// </summary>
public static class GroundSnap
{
    /// <summary>
    /// The furthest above the entity's bottom that a surface may lie and still be
    /// considered ground.
    /// </summary>
    public const float MaxRise = 2f;

    /// <summary>Corners are pulled in so a mesh's edge trim never reads as ground.</summary>
    private const float CornerInset = 0.9f;

    /// <summary>
    /// An archetype's footprint as one axis-aligned box in its own space. Uses the
    /// archetype's own bounds when they are set, otherwise the box enclosing every
    /// interior room with non-empty bounds.
    /// </summary>
    public static (Vector3 Min, Vector3 Max)? LocalBox(Archetype? archetype)
    {
        if (archetype is null) return null;
        // Equal min and max marks the bounds as unset.
        if (archetype.BoundsMin != archetype.BoundsMax)
            return (archetype.BoundsMin, archetype.BoundsMax);

        var rooms = archetype.InteriorRooms.Where(r => r.BoundsMin != r.BoundsMax).ToList();
        if (rooms.Count is 0) return null;
        return (rooms.Select(r => r.BoundsMin).Aggregate(Vector3.Min),
                rooms.Select(r => r.BoundsMax).Aggregate(Vector3.Max));
    }

    /// <summary>
    /// The footprint of a map entity in world space, with the entity's transform applied.
    /// Null when the archetype is missing or has no usable bounds.
    /// </summary>
    public static (Vector3 Min, Vector3 Max)? WorldBox(MapEntity entity, Archetype? archetype)
    {
        var box = LocalBox(archetype);
        if (box is null) return null;
        var (min, max) = box.Value;

        var matrix = entity.Transform;
        // These seeds make the first transformed corner replace both extremes.
        var worldMin = new Vector3(float.MaxValue);
        var worldMax = new Vector3(float.MinValue);
        // All eight corners are transformed because rotation can make any of them the extreme on
        // an axis.
        foreach (var corner in Corners(min, max))
        {
            var world = Vector3.Transform(corner, matrix);
            worldMin = Vector3.Min(worldMin, world);
            worldMax = Vector3.Max(worldMax, world);
        }
        return (worldMin, worldMax);
    }

    /// <summary>
    /// The position an entity should stand at, or null if there is nothing to stand on.
    /// Only the height changes; it is shifted by the distance between the entity's
    /// bottom and the ground found.
    /// </summary>
    public static Vector3? Snap(MapEntity entity, Archetype? archetype,
        IReadOnlyList<PlacedCollision> collisions)
    {
        // Without usable bounds the entity counts as a point, so the search starts at its own
        // position and ground is measured from there.
        var (bottom, top) = WorldBox(entity, archetype) ?? (entity.Position, entity.Position);
        // A bottom of 0 and top of 10 starts at 2 (capped), while a top of 1 starts at 0.5, so
        // ceilings and overhangs above that are never taken as ground.
        var fromZ = StartHeight(bottom.Z, top.Z);

        var at = new Vector2(entity.Position.X, entity.Position.Y);
        var points = new List<Vector2> { at };
        if (archetype is not null && archetype.BoundsMin != archetype.BoundsMax)
        {
            // The bottom corners of the archetype's bounds, pulled towards the centre.
            var matrix = entity.Transform;
            var bottomZ = archetype.BoundsMin.Z;
            // This uses only the archetype's own bounds, not the room box. If the bounds are flat
            // in Z, all eight corners match, so each bottom point is tested twice.
            foreach (var corner in Corners(archetype.BoundsMin, archetype.BoundsMax)
                         .Where(c => c.Z == bottomZ))
            {
                var world = Vector3.Transform(corner, matrix);
                // A corner 10 units from the centre is tested 9 units out.
                points.Add(at + (new Vector2(world.X, world.Y) - at) * CornerInset);
            }
        }

        float? highest = null;
        foreach (var point in points)
        {
            var landed = HighestBelow(collisions, point, fromZ);
            if (landed is { } z && (highest is null || z > highest.Value)) highest = z;
        }
        // When no point hits any surface, the caller leaves the entity where it is.
        if (highest is not { } ground) return null;

        var snapped = entity.Position;
        // Only the offset between the box bottom and the ground is applied, so pivots off the
        // bottom are kept: bottom at 10 and ground at 7.5 lowers Z by 2.5.
        snapped.Z = entity.Position.Z + (ground - bottom.Z);
        return snapped;
    }

    /// <summary>
    /// The height to search down from: halfway up the entity, but no more than
    /// <see cref="MaxRise"/> above its bottom.
    /// </summary>
    public static float StartHeight(float bottom, float top) =>
        bottom + MathF.Min((top - bottom) * 0.5f, MaxRise);

    /// <summary>Highest surface at or below fromZ that the point lies over.</summary>
    public static float? HighestBelow(IReadOnlyList<PlacedCollision> collisions, Vector2 point, float fromZ)
    {
        float? highest = null;
        foreach (var (mesh, transform) in collisions)
        {
            // Identity transforms mean the vertices are already in world space, so the per-vertex
            // transform is skipped.
            var worldSpace = transform.IsIdentity;
            var vertices = mesh.Vertices;
            var indices = mesh.Indices;
            // A trailing index count that is not a multiple of three is ignored.
            for (int i = 0; i + 2 < indices.Count; i += 3)
            {
                var a = vertices[indices[i]];
                var b = vertices[indices[i + 1]];
                var c = vertices[indices[i + 2]];
                if (!worldSpace)
                {
                    a = Vector3.Transform(a, transform);
                    b = Vector3.Transform(b, transform);
                    c = Vector3.Transform(c, transform);
                }
                // A surface exactly at fromZ still counts.
                if (HeightAt(a, b, c, point) is not { } z || z > fromZ) continue;
                if (highest is null || z > highest.Value) highest = z;
            }
        }
        return highest;
    }

    /// <summary>Z where the XY point sits on the triangle's face, or null if it misses.</summary>
    public static float? HeightAt(Vector3 a, Vector3 b, Vector3 c, Vector2 p)
    {
        // This cheap bounding-rectangle reject skips the barycentric math for most triangles.
        if (p.X < MathF.Min(a.X, MathF.Min(b.X, c.X)) ||
            p.X > MathF.Max(a.X, MathF.Max(b.X, c.X)) ||
            p.Y < MathF.Min(a.Y, MathF.Min(b.Y, c.Y)) ||
            p.Y > MathF.Max(a.Y, MathF.Max(b.Y, c.Y)))
            return null;

        var det = (b.Y - c.Y) * (a.X - c.X) + (c.X - b.X) * (a.Y - c.Y);
        // Triangles that are vertical, or collapse to a line seen from above, have no face to
        // stand on.
        if (MathF.Abs(det) < 1e-9f) return null; // Degenerate in XY.

        var u = ((b.Y - c.Y) * (p.X - c.X) + (c.X - b.X) * (p.Y - c.Y)) / det;
        var v = ((c.Y - a.Y) * (p.X - c.X) + (a.X - c.X) * (p.Y - c.Y)) / det;
        var w = 1 - u - v;
        var epsilon = -1e-5f;
        // The small negative tolerance keeps points lying exactly on an edge shared by two
        // triangles from missing both.
        if (u < epsilon || v < epsilon || w < epsilon) return null;
        return u * a.Z + v * b.Z + w * c.Z;
    }

    private static IEnumerable<Vector3> Corners(Vector3 min, Vector3 max)
    {
        // Bits 0, 1 and 2 of i pick min or max for X, Y and Z respectively.
        for (int i = 0; i < 8; i++)
            yield return new Vector3(
                (i & 1) is 0 ? min.X : max.X,
                (i & 2) is 0 ? min.Y : max.Y,
                (i & 4) is 0 ? min.Z : max.Z);
    }
}
