namespace NodeRunner.Data.Models;

using System.Numerics;

/// <summary>A doorway in the surface, described in world space.
/// <see cref="Edges" /> rebuilds its outline from the description whenever
/// it is drawn.</summary>
public readonly record struct Opening(
    Vector3 Bottom,
    Vector3 Normal,
    float Width,
    float Height,
    float Depth = Opening.DefaultDepth)
{
    public const float DefaultWidth = 1.2f;   // wide enough to walk through
    public const float DefaultHeight = 2.3f;  // doorway height above the floor
    public const float DefaultDepth = 1.0f;   // through a metre of wall

    /// <summary>Along the wall, level with the ground.</summary>
    public Vector3 Right =>
        Vector3.Normalize(Vector3.Cross(Vector3.UnitZ, Normal));

    /// <summary>The middle of the doorway, up at mid-height.</summary>
    public Vector3 Center => Bottom + new Vector3(0, 0, Height * 0.5f);

    /// <summary>A doorway at the point a ray has hit the surface.
    ///
    /// A surface that is not steep enough to be a wall comes back as null.
    /// When <paramref name="floor" /> lies above the point, the doorway
    /// stands on it; otherwise the point is at the doorway's mid-height.</summary>
    public static Opening? At(
        Vector3 point, Vector3 surfaceNormal,
        float width = DefaultWidth, float height = DefaultHeight,
        float? floor = null)
    {
        // Only a wall gets a doorway.
        var facing = new Vector3(surfaceNormal.X, surfaceNormal.Y, 0);

        // A normal counts as a wall when its horizontal part holds at least a quarter of its
        // squared length, i.e. it tilts no more than 60 degrees from level. A horizontal normal
        // passes; a straight-up one (0,0,1) gives 0 < 0.25 and returns null.
        if (facing.LengthSquared() < 0.25f * surfaceNormal.LengthSquared())
        {
            return null;
        }

        // A floor at or below the hit point is ignored, so the doorway is centred on the hit: with
        // the default height 2.3 and a hit at z 5, the bottom is 3.85.
        var bottom = floor is { } level && level > point.Z ?
            level :
            point.Z - height * 0.5f;

        // Depth is left at its default of one unit each way through the wall.
        return new Opening(
            new Vector3(point.X, point.Y, bottom),
            Vector3.Normalize(facing),
            width,
            height);
    }

    /// <summary>x sideways, y up, z out. z is the depth through the wall:
    /// at zero it is the facade itself.</summary>
    public Vector3 Local(Vector3 p)
    {
        // Right and Normal are both level and perpendicular, and up is world Z, so the three axes
        // are orthonormal and World inverts this mapping.
        var relative = p - Bottom;

        return new Vector3(
            Vector3.Dot(relative, Right),
            relative.Z,
            Vector3.Dot(relative, Normal));
    }

    /// <summary>
    /// Right is undefined if Normal is vertical; At never builds such an opening.
    /// </summary>
    public Vector3 World(float right, float up, float outwards) =>
        Bottom + Right * right + Vector3.UnitZ * up + Normal * outwards;

    /// <summary>The edges that bound the opening: its outline at the facade
    /// and at both depths, then the four corners running through the
    /// depth.</summary>
    public IEnumerable<(Vector3 A, Vector3 B)> Edges()
    {
        // The outline is centred on Bottom sideways and starts at it vertically.
        var half = Width * 0.5f;

        // The solid is `Width` across, `Height` tall and 2 * Depth through.
        foreach (var outwards in (float[])[0, Depth, -Depth])
        {
            var foot = World(-half, 0, outwards);
            var top = World(half, 0, outwards);
            var crown = World(half, Height, outwards);
            var roof = World(-half, Height, outwards);

            yield return (foot, top);
            yield return (top, crown);
            yield return (crown, roof);
            yield return (roof, foot);
        }

        // The four corners, from the back plane to the front one.
        yield return (World(-half, 0, -Depth), World(-half, 0, Depth));
        // Each of these joins the back rectangle at -Depth to the front one at +Depth, passing
        // through the facade rectangle.
        yield return (World(half, 0, -Depth), World(half, 0, Depth));
        yield return (World(half, Height, -Depth), World(half, Height, Depth));
        yield return (World(-half, Height, -Depth), World(-half, Height, Depth));
    }
}
