using System.Numerics;

namespace NodeRunner.Data.Native.Classic;

/// <summary>A collision entry's model name and bounding volume.</summary>
public readonly record struct ClassicBounds(
    string Model, Vector3 Min, Vector3 Max, Vector3 Center, float Radius);
