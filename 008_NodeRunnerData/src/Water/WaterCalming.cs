namespace NodeRunner.Data.Water;

/// <summary>
/// Represents a calm-water region.
/// </summary>
public readonly record struct WaterCalming(
    float MinX,
    float MaxX,
    float MinY,
    float MaxY,
    float Dampening);
