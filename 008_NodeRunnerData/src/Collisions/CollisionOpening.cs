namespace NodeRunner.Data.Collisions;

using System.Numerics;
using NodeRunner.Data.Models;

/// <summary>
/// Pure JSON form of <see cref="Opening"/> — vectors as float triples, no named types.
/// </summary>
public sealed record CollisionOpening(float[] Bottom, float[] Normal, float Width, float Height, float Depth)
{
    /// <summary>
    /// The opening stored as three float triples and three sizes, ready for JSON.
    /// </summary>
    public static CollisionOpening Of(Opening o) =>
        new([o.Bottom.X, o.Bottom.Y, o.Bottom.Z], [o.Normal.X, o.Normal.Y, o.Normal.Z], o.Width, o.Height, o.Depth);

    /// <summary>The runtime cutter (<see cref="WallOpening.Cut"/>) takes the opening itself.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public Opening Value => new(At(Bottom), At(Normal), Width, Height, Depth);

    /// <summary>
    /// A stored vector that is not exactly three floats reads as straight up rather than failing.
    /// </summary>
    private static Vector3 At(float[] v) =>
        v.Length == 3 ? new(v[0], v[1], v[2]) : Vector3.UnitY;
}
