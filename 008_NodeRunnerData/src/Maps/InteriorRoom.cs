using System.Numerics;

namespace NodeRunner.Data.Maps;

/// <summary>
/// An authored MLO room volume — point/contains tests, no geometry.
/// </summary>
public sealed record InteriorRoom(Vector3 BoundsMin, Vector3 BoundsMax)
{
    /// <summary>
    /// Room name (Node Runner room key).
    /// </summary>
    public string Name { get; init; } = "";

    /// <summary>
    /// Room flags; <see cref="HidesExterior" /> is the only one we author.
    /// </summary>
    public uint Flags { get; init; }

    /// <summary>
    /// Occludes the exterior behind it (flag 0x100).
    /// </summary>
    public bool HidesExterior => (Flags & 0x100u) != 0;

    /// <summary>
    /// How many exterior occluders above the viewpoint this room hides.
    /// </summary>
    public int ExteriorVisibilityDepth { get; init; } = -1;

    /// <summary>
    /// Timecycle modifier hash ("" hashes to 0); applies while inside.
    /// </summary>
    public uint TimecycleHash { get; init; }

    /// <summary>
    /// Secondary timecycle modifier hash ("" hashes to 0).
    /// </summary>
    public uint SecondaryTimecycleHash { get; init; }

    /// <summary>
    /// Floor id; rooms and portals on the same floor connect.
    /// </summary>
    public int FloorId { get; init; }

    /// <summary>
    /// Parse/edit-time index; -1 when unset.
    /// </summary>
    public int SourceIndex { get; init; } = -1;

    /// <summary>
    /// Whether <paramref name="point" /> lies inside this room.
    /// </summary>
    public bool Contains(Vector3 point)
        => Vector3.Clamp(point, BoundsMin, BoundsMax) == point;
}
