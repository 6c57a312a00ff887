using System.Numerics;

namespace NodeRunner.Data.Maps;

/// <summary>
/// Represents vehicle spawning locations in the game world.
/// CarGenerators define where vehicles spawn and their properties.
/// </summary>
public sealed record CarGenerator
{
    /// <summary>
    /// Center position of the car generator
    /// </summary>
    public required Vector3 Position { get; init; }

    /// <summary>
    /// Orientation as vector (direction the car will face when spawned)
    /// </summary>
    public required Vector2 Orientation { get; init; }

    /// <summary>
    /// Width of the parking spot (perpendicular to orientation)
    /// </summary>
    public float Width { get; init; }

    /// <summary>
    /// Vehicle model hash to spawn
    /// </summary>
    public uint CarModel { get; init; }

    /// <summary>
    /// Creation flags (bitfield)
    /// </summary>
    public uint Flags { get; init; }

    /// <summary>
    /// Color 1 index (-1 = random)
    /// </summary>
    public int Color1 { get; init; } = -1;

    /// <summary>
    /// Color 2 index (-1 = random)
    /// </summary>
    public int Color2 { get; init; } = -1;

    /// <summary>
    /// Color 3 index (-1 = random)
    /// </summary>
    public int Color3 { get; init; } = -1;

    /// <summary>
    /// Color 4 index (-1 = random)
    /// </summary>
    public int Color4 { get; init; } = -1;

    /// <summary>
    /// Population group hash
    /// </summary>
    public uint PopGroup { get; init; }

    /// <summary>
    /// Livery index (-1 = random)
    /// </summary>
    public int Livery { get; init; } = -1;

    /// <summary>
    /// Original source index for reference
    /// </summary>
    public int SourceIndex { get; init; } = -1;

    /// <summary>
    /// Whether this car generator has been deleted.
    /// </summary>
    public bool IsDeleted { get; init; }

    /// <summary>
    /// Gets the length of the parking spot (magnitude of orientation)
    /// </summary>
    public float Length => Orientation.Length();

    /// <summary>
    /// Gets the angle in radians from orientation vector
    /// </summary>
    public float Angle => MathF.Atan2(Orientation.Y, Orientation.X);

    /// <summary>
    /// Gets the world-space corners of the parking spot
    /// </summary>
    public Vector3[] Corners()
    {
        // Below a length of 0.0001 the orientation is too short to normalize, so the spot is laid
        // along the X axis instead; with a zero vector the result would be NaN corners.
        var forward = Length > 0.0001f ? Vector2.Normalize(Orientation) : Vector2.UnitX;
        // Rotating forward by -90 degrees gives the right-hand side, e.g. forward (0,1) gives
        // right (1,0).
        var right = new Vector2(forward.Y, -forward.X);

        // Half extents are used so the box is centred on Position; Z stays at Position.Z, so the
        // corners lie flat.
        var centerForward = new Vector3(forward * (Length / 2f), 0);
        var centerRight = new Vector3(right * (Width / 2f), 0);

        // Corners go back-right, front-right, front-left, back-left, so each one is next to the
        // one before it and the last joins the first. Keep this order if the result is drawn as a
        // closed outline.
        return [
            Position - centerForward + centerRight,
            Position + centerForward + centerRight,
            Position + centerForward - centerRight,
            Position - centerForward - centerRight
        ];
    }
}
