using System.Numerics;
using NodeRunner.Data.Collisions;
using NodeRunner.Data.Maps;

namespace NodeRunner.Editor;

/// <summary>How far a door's range may really be, given what stands beyond the hinge.</summary>
public static class DoorClearance
{
    /// <summary>The scan steps, in degrees of swing.</summary>
    const float Step = 3;

    /// <summary>The first angle, in degrees, the scan checks.</summary>
    const float FirstAngle = 12;

    /// <summary>How far, in units above the door's bottom, the swept area starts at most.</summary>
    const float BottomGap = 0.2f;

    /// <summary>How far, in units below the door's top, the swept area ends at most.</summary>
    const float TopGap = 0.15f;

    /// <summary>How far, in units, short of the door's edge the swept area ends.</summary>
    const float EdgeGap = 0.03f;

    /// <summary>How far, in units beyond the door's width, surfaces are gathered.</summary>
    const float Search = 0.3f;

    /// <summary>The least door width that is scanned, and how close to the door a surface facing across it is skipped.</summary>
    const float ClosedSlab = 0.2f;

    /// <summary>The least swing, in degrees, that still leaves a passage.</summary>
    public const float Passage = 70;

    /// <summary>The smallest size, in units, of a piece of furniture.</summary>
    const float MinFurniture = 0.4f;

    /// <summary>The largest size, in units, of a piece of furniture.</summary>
    public const float MaxFurniture = 4;

    /// <summary>How far, in units above the floor, a piece of furniture's lowest point may be.</summary>
    const float FurnitureReach = 1.2f;

    /// <summary>The angles, in degrees, the door truly swings to, given the collisions around it: the range's ends where nothing stops it.</summary>
    public static (float Min, float Max) Reach(DoorShape shape, float minAngle, float maxAngle, Matrix4x4 transform,
        IEnumerable<PlacedCollision> collisions)
    {
        // Only rotating doors at least ClosedSlab (0.2) wide are scanned. A transform that cannot
        // be inverted leaves the wanted range as it is.
        if(shape.Kind != DoorKind.Hinged || shape.Width < ClosedSlab || !Matrix4x4.Invert(transform, out var toDoor))
            return (minAngle, maxAngle);
        var triangles = Near(shape, toDoor, collisions);
        if(triangles.Count == 0)
            return (minAngle, maxAngle);
        // Each hand is scanned on its own, from closed toward its own limit.
        return (Side(shape, triangles, minAngle), Side(shape, triangles, maxAngle));
    }

    /// <summary>Whether the reached angle falls short of the wanted one.</summary>
    public static bool IsBlocked(float wanted, float reached) => MathF.Abs(reached) < MathF.Abs(wanted) - 0.5f;

    /// <summary>Whether the door's widest reached swing leaves no passage on either hand.</summary>
    public static bool NoPassage(float wantedMin, float wantedMax, float reachedMin, float reachedMax)
    {
        var wanted = MathF.Max(MathF.Abs(wantedMin), MathF.Abs(wantedMax));
        var reached = MathF.Max(MathF.Abs(reachedMin), MathF.Abs(reachedMax));
        // A door meant to swing less than Passage still passes if it reaches nearly all of what it
        // was asked for. For example, wanted 50 and reached 49.6 gives 49.6 < 49.5, which is
        // false, so it is not flagged.
        return reached < MathF.Min(Passage, wanted - 0.5f);
    }

    /// <summary>One hand's reach - how far the door may swing toward the limit before something stops it.</summary>
    static float Side(DoorShape shape, List<(Vector3 A, Vector3 B, Vector3 C)> triangles, float limit)
    {
        var wanted = MathF.Abs(limit);
        // Limits under FirstAngle (12 degrees) are never scanned, so small swings always count as
        // reached.
        if(wanted < FirstAngle)
            return limit;
        var sign = MathF.Sign(limit);
        var reached = 0f;
        var next = FirstAngle;
        while(true)
        {
            // Steps go 12, 15, 18 and so on, and the last step is capped at the limit. For
            // example, a limit of 80 is checked at 78 and then at 80.
            var angle = MathF.Min(next, wanted);
            if(Hits(shape, triangles, sign * angle))
                return sign * reached;
            reached = angle;
            if(angle >= wanted)
                return limit;
            next += Step;
        }
    }

    /// <summary>A piece of furniture's bounding box as a collision mesh, or null where it is not taken.</summary>
    public static CollisionMesh? Furniture(Vector3 boundsMin, Vector3 boundsMax, Matrix4x4 transform, Vector3 hinge, float floor)
    {
        var size = boundsMax - boundsMin;
        var diagonal = MathF.Max(size.X, MathF.Max(size.Y, size.Z));
        // The largest extent of the box is used, not its true diagonal.
        if(diagonal < MinFurniture || diagonal > MaxFurniture || !Matrix4x4.Invert(transform, out var toModel))
            return null;
        var inModel = Vector3.Transform(hinge, toModel);
        // A box that holds the hinge, within 0.05, is taken to be the door's own frame or leaf, so
        // it is skipped.
        if(Vector3.Clamp(inModel, boundsMin - new Vector3(0.05f), boundsMax + new Vector3(0.05f)) == inModel)
            return null;
        var lowest = float.MaxValue;
        var corners = new Vector3[8];
        for(var i = 0; i < 8; i++)
        {
            corners[i] = new((i & 1) == 0 ? boundsMin.X : boundsMax.X, (i & 2) == 0 ? boundsMin.Y : boundsMax.Y, (i & 4) == 0 ? boundsMin.Z : boundsMax.Z);
            lowest = MathF.Min(lowest, Vector3.Transform(corners[i], transform).Z);
        }
        // Furniture whose lowest corner stands more than FurnitureReach above the floor cannot
        // stop the door.
        if(lowest > floor + FurnitureReach)
            return null;
        // Twelve triangles over the corner bits, with bit 1 as X, bit 2 as Y and bit 4 as Z,
        // giving the box's six faces.
        return new() { BoundsMin = boundsMin, BoundsMax = boundsMax, Vertices = corners, Indices = new[] { 0, 1, 5, 0, 5, 4, 2, 6, 7, 2, 7, 3, 0, 4, 6, 0, 6, 2, 1, 3, 7, 1, 7, 5 }, Materials = new byte[8] };
    }

    /// <summary>The collisions' triangles near the door that could stop its swing, in the door's own space.</summary>
    static List<(Vector3 A, Vector3 B, Vector3 C)> Near(DoorShape shape, Matrix4x4 toDoor, IEnumerable<PlacedCollision> collisions)
    {
        var reach = shape.Width + Search;
        Vector3 min = new(-reach, -reach, shape.Bottom), max = new(reach, reach, shape.Bottom + shape.Height);
        var triangles = new List<(Vector3 A, Vector3 B, Vector3 C)>();
        foreach(var placed in collisions)
        {
            var mesh = placed.Mesh;
            // Composes mesh space to world space to door space, so the hinge is at the origin.
            var toMesh = placed.Transform * toDoor;
            var vertices = mesh.Vertices;
            var indices = mesh.Indices;
            for(var j = 0; j + 2 < indices.Count; j += 3)
            {
                var a = Vector3.Transform(vertices[indices[j]], toMesh);
                var b = Vector3.Transform(vertices[indices[j + 1]], toMesh);
                var c = Vector3.Transform(vertices[indices[j + 2]], toMesh);
                var lo = Vector3.Min(a, Vector3.Min(b, c));
                var hi = Vector3.Max(a, Vector3.Max(b, c));
                if(hi.X < min.X || lo.X > max.X || hi.Y < min.Y || lo.Y > max.Y || hi.Z < min.Z || lo.Z > max.Z)
                    continue;
                var normal = Vector3.Normalize(Vector3.Cross(b - a, c - a));
                // Degenerate triangles give a NaN normal. Floors and ceilings, with a normal
                // steeper than 0.7 in Z, are dropped because they cannot block a sideways swing.
                if(float.IsNaN(normal.X) || MathF.Abs(normal.Z) > 0.7f)
                    continue;
                // Faces across the door within ClosedSlab of its plane are taken as the closed
                // door's own slab or frame, so they are dropped.
                if(MathF.Abs(normal.Y) > 0.9f && MathF.Max(MathF.Abs(lo.Y), MathF.Abs(hi.Y)) < ClosedSlab)
                    continue;
                triangles.Add((a, b, c));
            }
        }
        return triangles;
    }

    /// <summary>Whether the door, swung to the angle, meets the collisions.</summary>
    static bool Hits(DoorShape shape, List<(Vector3 A, Vector3 B, Vector3 C)> triangles, float angle)
    {
        var radians = angle * MathF.PI / 180;
        Vector3 edge = new(shape.Side * MathF.Cos(radians), shape.Side * MathF.Sin(radians), 0);
        // The swept panel starts a little out from the hinge, at least 0.08 or a tenth of the
        // width, so walls at the hinge do not count as hits.
        var toward = MathF.Max(0.08f, shape.Width * 0.1f);
        var away = shape.Width - EdgeGap;
        // The gaps are capped at a fifth of the height, so short doors still keep a panel.
        var low = shape.Bottom + MathF.Min(BottomGap, shape.Height * 0.2f);
        var high = shape.Bottom + shape.Height - MathF.Min(TopGap, shape.Height * 0.2f);
        var p0 = edge * toward + new Vector3(0, 0, low);
        var p1 = edge * away + new Vector3(0, 0, low);
        var p2 = edge * away + new Vector3(0, 0, high);
        var p3 = edge * toward + new Vector3(0, 0, high);
        foreach(var (t0, t1, t2) in triangles)
            if(TrianglesCross(p0, p1, p2, t0, t1, t2) || TrianglesCross(p0, p2, p3, t0, t1, t2))
                return true;
        return false;
    }

    /// <summary>Whether two triangles meet - an edge of one crossing the other.</summary>
    static bool TrianglesCross(Vector3 a0, Vector3 a1, Vector3 a2, Vector3 b0, Vector3 b1, Vector3 b2)
        => SegmentHits(a0, a1, b0, b1, b2) || SegmentHits(a1, a2, b0, b1, b2) || SegmentHits(a2, a0, b0, b1, b2)
        || SegmentHits(b0, b1, a0, a1, a2) || SegmentHits(b1, b2, a0, a1, a2) || SegmentHits(b2, b0, a0, a1, a2);

    /// <summary>Whether the segment crosses the triangle.</summary>
    static bool SegmentHits(Vector3 from, Vector3 to, Vector3 a, Vector3 b, Vector3 c)
    {
        var dir = to - from;
        var e1 = b - a;
        var e2 = c - a;
        var pvec = Vector3.Cross(dir, e2);
        var det = Vector3.Dot(e1, pvec);
        // A segment parallel to the triangle's plane counts as a miss.
        if(MathF.Abs(det) < 1e-9f)
            return false;
        var invDet = 1 / det;
        var tvec = from - a;
        var u = Vector3.Dot(tvec, pvec) * invDet;
        if(u is < 0 or > 1)
            return false;
        var qvec = Vector3.Cross(tvec, e1);
        var v = Vector3.Dot(dir, qvec) * invDet;
        if(v < 0 || u + v > 1)
            return false;
        var s = Vector3.Dot(e2, qvec) * invDet;
        // s is the place along the segment, with 0 at from and 1 at to, so only hits within the
        // segment count.
        return s is >= 0 and <= 1;
    }
}
