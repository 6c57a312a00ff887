using System.Numerics;

namespace NodeRunner.Data.Maps;

/// <summary>
/// Timecycle modifier: a box volume (bounds) in the world, with a percentage, a range
/// and the hours it applies between.
/// </summary>
public sealed record TimecycleModifier
{
    public required uint NameHash { get; init; }
    public required Vector3 BoundsMin { get; init; }
    public required Vector3 BoundsMax { get; init; }
    public float Percentage { get; init; }
    public float Range { get; init; }
    public uint StartHour { get; init; }
    public uint EndHour { get; init; }
    /// <summary>
    /// -1 marks a modifier not read from a source list; any value at or above zero is the position
    /// it came from.
    /// </summary>
    public int SourceIndex { get; init; } = -1;
    public bool IsDeleted { get; init; }

    /// <summary>
    /// Midpoint of the box, e.g. min (0,0,0) and max (10,4,2) give center (5,2,1) and size
    /// (10,4,2); no check that min is below max.
    /// </summary>
    public Vector3 Center => (BoundsMin + BoundsMax) / 2f;
    public Vector3 Size => BoundsMax - BoundsMin;
}
