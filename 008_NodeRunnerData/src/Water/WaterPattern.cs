namespace NodeRunner.Data.Water;

/// <summary>
/// Represents a water pattern.
/// </summary>
public sealed record WaterPattern(
    int Width,
    int Height,
    int Channels,
    byte[] Values);
