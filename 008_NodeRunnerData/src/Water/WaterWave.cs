using System.Numerics;

namespace NodeRunner.Data.Water;

/// <summary>
/// Represents a water wave region.
/// </summary>
public readonly record struct WaterWave(
    float MinX,
    float MaxX,
    float MinY,
    float MaxY,
    float Amplitude,
    Vector2 Direction);
