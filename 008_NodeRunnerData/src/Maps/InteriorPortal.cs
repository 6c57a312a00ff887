using System.Numerics;

namespace NodeRunner.Data.Maps;

/// <summary>
/// An authored MLO portal connecting two rooms. Project-only.
/// </summary>
public sealed record InteriorPortal(int RoomFrom, int RoomTo, uint Flags)
{
    /// <summary>
    /// Corner points of the portal.
    /// </summary>
    public IReadOnlyList<Vector3> Corners { get; init; } = [];

    /// <summary>
    /// Mirror priority of the portal.
    /// </summary>
    public int MirrorPriority { get; init; }

    /// <summary>
    /// How much the portal occludes the room behind it.
    /// </summary>
    public int Opacity { get; init; }

    /// <summary>
    /// Audio occlusion hash ("" hashes to 0).
    /// </summary>
    public uint AudioOcclusionHash { get; init; }

    /// <summary>
    /// Parse/edit-time face index; -1 when unset.
    /// </summary>
    public int SourceIndex { get; init; } = -1;

    /// <summary>
    /// Whether this portal has the same connection and geometry as
    /// <paramref name="other" />, ignoring the parse/edit-time face index.
    /// </summary>
    public bool SameAs(InteriorPortal other)
        => this with
        {
            Corners     = [],
            SourceIndex = 0,
        }
        == other with
        {
            Corners     = [],
            SourceIndex = 0,
        }
        && Corners.SequenceEqual(other.Corners);
}
