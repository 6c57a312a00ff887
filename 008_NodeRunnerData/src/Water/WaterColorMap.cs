using System.Numerics;

namespace NodeRunner.Data.Water;

/// <summary>
/// Represents a water color map.
/// </summary>
public sealed record WaterColorMap(
    int Width,
    int Height,
    byte[] Rgba,
    Vector4 Area);
