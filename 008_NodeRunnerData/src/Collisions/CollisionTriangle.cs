namespace NodeRunner.Data.Collisions;

using System.Numerics;

/// <summary>
/// Pure JSON form of a wholly added triangle: flat world coordinates, material and flags,
/// no named types.
/// </summary>
public sealed record CollisionTriangle(float[] Corners, byte Material, ushort Flags)
{
    /// <summary>
    /// Corners stored flat as nine floats: A at 0 to 2, B at 3 to 5, C at 6 to 8.
    /// </summary>
    public static CollisionTriangle Of(Vector3 a, Vector3 b, Vector3 c, byte material, ushort flags) =>
        new([a.X, a.Y, a.Z, b.X, b.Y, b.Z, c.X, c.Y, c.Z], material, flags);

    /// <summary>The runtime placement (<see cref="CollisionFileEdit.AddedNow"/>) takes vectors.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public Vector3 A => Corner(0);
    [System.Text.Json.Serialization.JsonIgnore]
    public Vector3 B => Corner(1);
    [System.Text.Json.Serialization.JsonIgnore]
    public Vector3 C => Corner(2);

    /// <summary>
    /// A corner list that is not exactly nine floats puts every corner at the origin, so the
    /// triangle collapses to a point instead of throwing.
    /// </summary>
    private Vector3 Corner(int k) =>
        Corners.Length == 9 ? new(Corners[k * 3], Corners[k * 3 + 1], Corners[k * 3 + 2]) : Vector3.Zero;
}

/// <summary>A wholly added triangle with its polygon number — for consumers (the map renderer).</summary>
public readonly record struct PlacedTriangle(int Number, Vector3 A, Vector3 B, Vector3 C, byte Material, ushort Flags);
