namespace NodeRunner.Data.Native.Gta4;

/// <summary>
/// A light authored on an object: a 2dfx entry whose effect type is 0.
/// <paramref name="Position"/> is in model space and must be transformed by
/// the object's placement.
/// </summary>
public readonly record struct Gta4ModelLight(
    System.Numerics.Vector3 Position,
    byte Red, byte Green, byte Blue,
    float Reach, float Intensity,
    bool IsSpot, System.Numerics.Vector3 Direction,
    float ConeInner, float ConeOuter);
