using System.Numerics;

namespace NodeRunner.Data.Collisions;

/// <summary>
/// One file's collision inside a level's collision: its path, name, bounds and kind.
/// </summary>
public sealed record CollisionFile(
    string Path,
    string Name,
    Vector3 BoundsMin,
    Vector3 BoundsMax,
    CollisionKind Kind)
{
    /// <summary>
    /// The file's transform; identity when the file sits in place as it is.
    /// </summary>
    public Matrix4x4 Transform { get; init; } = Matrix4x4.Identity;

    /// <summary>
    /// Whether the file belongs to an interior.
    /// </summary>
    public bool IsInterior { get; init; }
}

/// <summary>
/// One named box inside a collision file.
/// </summary>
public readonly record struct CollisionBox(
    uint NameHash,
    Vector3 Min,
    Vector3 Max);
