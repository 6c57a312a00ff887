/*
 * Flags problems in a list of occluder boxes by testing a fixed grid of sample points from each
 * box against placed interior and building volumes, path points and other boxes. Run walks the
 * boxes in order and reports at most one issue of each kind per box. PlacedVolume keeps the
 * inverse transform, so each sample test is one point transform. Rooms builds the interior volumes
 * Run takes, and Inside serves both the path and duplicate tests.
 */
using System.Numerics;
using NodeRunner.Data.Maps;

namespace NodeRunner.Editor;

public enum OccluderIssueKind
{
    InsideInterior,
    OutsideBuildings,
    AcrossPath,
    Duplicate,
    TooSmall,
}

/// <summary>
/// Box is the index into the checked list; Other holds the interior's archetype hash for
/// InsideInterior, the j index for Duplicate (negative for otherBoxes, -1 meaning otherBoxes[0])
/// and zero otherwise.
/// </summary>
public sealed record OccluderIssue(OccluderIssueKind Kind, int Box, long Other = 0);

/// A placed volume with its rotation resolved once, so checks test points without
/// reconstructing matrices in the inner loop. Built from an interior's rooms or a
/// building's cull volumes.
public sealed class PlacedVolume
{
    private readonly Matrix4x4 _toLocal;

    public PlacedVolume(Matrix4x4 transform, Vector3 min, Vector3 max, uint hash = 0)
    {
        Matrix4x4.Invert(transform, out _toLocal);
        Min = min;
        Max = max;
        Hash = hash;
        var center = Vector3.Transform((min + max) / 2, transform);
        Center = new Vector2(center.X, center.Y);
        // Half the local box diagonal, scaled by the longer XY part of the first two transform
        // rows, serves as the horizontal radius for the cheap Near test in Run.
        Reach = Vector3.Distance(min, max) / 2
            * MathF.Max(new Vector2(transform.M11, transform.M12).Length(), new Vector2(transform.M21, transform.M22).Length());
    }

    public Vector3 Min { get; }
    public Vector3 Max { get; }
    public uint Hash { get; }
    public Vector2 Center { get; }
    public float Reach { get; }

    /// <summary>
    /// A negative margin shrinks the box on every side, so Run's -0.5 only accepts points at least
    /// half a metre inside a room.
    /// </summary>
    public bool Contains(Vector3 point, float margin)
    {
        var local = Vector3.Transform(point, _toLocal);
        return local.X >= Min.X - margin && local.X <= Max.X + margin
            && local.Y >= Min.Y - margin && local.Y <= Max.Y + margin
            && local.Z >= Min.Z - margin && local.Z <= Max.Z + margin;
    }

    /// A point only has to stand over the volume's footprint and not above its top;
    /// there is no lower limit.
    public bool Covers(Vector3 point, float margin)
    {
        var local = Vector3.Transform(point, _toLocal);
        return local.X >= Min.X - margin && local.X <= Max.X + margin
            && local.Y >= Min.Y - margin && local.Y <= Max.Y + margin
            && local.Z <= Max.Z + margin;
    }
}

/// Checks a set of occluder boxes against the placed building and interior volumes,
/// the path points and each other.
public static class OccluderCheck
{
    /// <summary>
    /// Six per axis gives 216 samples per box, so the share thresholds become counts: more than
    /// 43.2 outside means 44 samples, and at least 172.8 inside another box means 173.
    /// </summary>
    private const int Samples = 6;
    private const float BuildingMargin = 1f;
    private const float InteriorInset = 0.5f;
    private const float WallThickness = 0.6f;
    private const float MaxOutside = 0.2f;
    private const float DuplicateShare = 0.8f;
    private const float MinFaceArea = 4f;

    public static List<OccluderIssue> Run(
        IReadOnlyList<OccluderBox> boxes,
        IReadOnlyList<OccluderBox> otherBoxes,
        IReadOnlyList<PlacedVolume> buildings,
        IReadOnlyList<PlacedVolume> interiors,
        IReadOnlyList<Vector3> pathPoints)
    {
        var issues = new List<OccluderIssue>();

        for (var i = 0; i < boxes.Count; i++)
        {
            var box = boxes[i];
            var samples = SamplePoints(box);
            // Half the box's horizontal diagonal, added to each volume's Reach to skip far volumes
            // before any sampling.
            var reach = new Vector2(box.Size.X, box.Size.Y).Length() / 2;
            var center = new Vector2(box.Center.X, box.Center.Y);

            // Thin wall slabs are not checked against interiors.
            foreach (var interior in MathF.Min(box.Size.X, box.Size.Y) <= WallThickness
                ? []
                : interiors)
                if (Near(interior) && samples.Any(p => interior.Contains(p, -InteriorInset)))
                {
                    issues.Add(new OccluderIssue(OccluderIssueKind.InsideInterior, i, interior.Hash));
                    break;
                }

            var near = buildings.Where(Near).ToList();
            // A sample counts as outside only when no nearby building covers it within one metre;
            // buildings that fail Near cannot cover it.
            if (samples.Count(p => !near.Any(v => v.Covers(p, BuildingMargin))) > MaxOutside * samples.Length)
                issues.Add(new OccluderIssue(OccluderIssueKind.OutsideBuildings, i));

            // The path band reaches two metres below the box bottom, so points slightly under the
            // box still count, and stops at its top.
            var bottom = box.Center.Z - box.Size.Z / 2 - 2;
            var top = box.Center.Z + box.Size.Z / 2;
            if (pathPoints.Any(PathCrosses))
                issues.Add(new OccluderIssue(OccluderIssueKind.AcrossPath, i));

            var largest = MathF.Max(box.Size.X * box.Size.Y,
                MathF.Max(box.Size.X * box.Size.Z, box.Size.Y * box.Size.Z));
            if (largest < MinFaceArea)
                issues.Add(new OccluderIssue(OccluderIssueKind.TooSmall, i));

            // Negative j walks otherBoxes first, mapped by -1 - j, then non-negative j walks this
            // list, skipping the box itself; two similar boxes in the same list can flag each
            // other.
            for (var j = -otherBoxes.Count; j < boxes.Count; j++)
            {
                if (j == i) continue;
                var other = j >= 0 ? boxes[j] : otherBoxes[-1 - j];
                // Skips pairs whose horizontal centres are farther apart than the sum of their
                // half diagonals, since such boxes cannot overlap.
                if (Vector2.Distance(new Vector2(other.Center.X, other.Center.Y), center)
                        > reach + new Vector2(other.Size.X, other.Size.Y).Length() / 2)
                    continue;
                if (samples.Count(p => Inside(other, p)) >= DuplicateShare * samples.Length)
                {
                    issues.Add(new OccluderIssue(OccluderIssueKind.Duplicate, i, j));
                    break;
                }
            }

            bool Near(PlacedVolume v) => Vector2.Distance(v.Center, center) <= v.Reach + reach;

            bool PathCrosses(Vector3 p)
            {
                if (p.Z < bottom || p.Z > top) return false;
                var flat = p;
                // Moving the point to the box's centre height lets Inside judge only the
                // footprint, as the band check has already decided height.
                flat.Z = box.Center.Z;
                return Inside(box, flat);
            }
        }

        return issues;
    }

    /// Rooms as placed volumes, skipping empty bounds and the limbo room. Interiors
    /// without such rooms fall back to their bounds box.
    public static IEnumerable<PlacedVolume> Rooms(MapEntity interior, Archetype archetype, Vector3 min, Vector3 max)
    {
        var rooms = archetype.InteriorRooms
            .Where(r => r.BoundsMin != r.BoundsMax && !r.Name.Equals("limbo", StringComparison.OrdinalIgnoreCase))
            .ToList();
        if (rooms.Count == 0)
            return [new PlacedVolume(interior.Transform, min, max, interior.ArchetypeHash)];
        return rooms.Select(r => new PlacedVolume(interior.Transform, r.BoundsMin, r.BoundsMax, interior.ArchetypeHash));
    }

    /// Whether a point lies in the rotated box, with a millimetre of tolerance.
    public static bool Inside(OccluderBox box, Vector3 point)
    {
        var v = point - box.Center;
        var cos = MathF.Cos(box.Angle);
        var sin = MathF.Sin(box.Angle);
        // Rotates the offset by minus Angle into box axes; Z needs no rotation because boxes only
        // turn about the vertical axis.
        var lx = v.X * cos + v.Y * sin;
        var ly = -v.X * sin + v.Y * cos;
        return MathF.Abs(lx) <= box.Size.X / 2 + 1e-3f && MathF.Abs(ly) <= box.Size.Y / 2 + 1e-3f
            && MathF.Abs(v.Z) <= box.Size.Z / 2 + 1e-3f;
    }

    private static Vector3[] SamplePoints(OccluderBox box)
    {
        var xAxis = new Vector3(MathF.Cos(box.Angle), MathF.Sin(box.Angle), 0);
        var yAxis = new Vector3(-xAxis.Y, xAxis.X, 0);
        var points = new Vector3[Samples * Samples * Samples];
        var i = 0;
        // Each sample sits at a cell centre: for Size.X 12 the X offsets are -5, -3, -1, 1, 3 and
        // 5, so no sample lies on a face.
        for (var ix = 0; ix < Samples; ix++)
        for (var iy = 0; iy < Samples; iy++)
        for (var iz = 0; iz < Samples; iz++)
            points[i++] = box.Center
                + xAxis * (((ix + 0.5f) / Samples - 0.5f) * box.Size.X)
                + yAxis * (((iy + 0.5f) / Samples - 0.5f) * box.Size.Y)
                + Vector3.UnitZ * (((iz + 0.5f) / Samples - 0.5f) * box.Size.Z);
        return points;
    }
}
