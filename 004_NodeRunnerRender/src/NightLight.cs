using System.Numerics;
using System.Runtime.InteropServices;

namespace NodeRunner.Render;

/// <summary>A point, spot or sun light for the world shader.</summary>
[StructLayout(LayoutKind.Sequential)]
public readonly record struct NightLight(Vector3 Position, float Reach,
    Vector3 Color, float Corona,
    Vector3 Direction, float CosOuter, float CosInner,
    float Spare1 = 0, float Spare2 = 0, float Spare3 = 0);
