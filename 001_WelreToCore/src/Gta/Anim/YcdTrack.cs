using System.Numerics;
using WelreTo.Core.Gta.Export;

namespace WelreTo.Core.Gta.Anim;

/// <summary>A decoded YCD track: bone id, track type, sampled values.</summary>
public sealed class YcdTrack
{
    public ushort Bone;
    public byte Track;
    /// <summary>
    /// Tracks 1 and 6 hold quaternions and use all four components; the other tracks use x, y and z
    /// only.
    /// </summary>
    public bool IsRotation => Track is 1 or 6;
    public int Components => IsRotation ? 4 : 3;
    /// <summary>One vector per frame: quaternions (x,y,z,w) or translations.</summary>
    public Vector4[] Values = Array.Empty<Vector4>();

    public override string ToString() => $"bone {Bone} track {Track} ({Values.Length} frames)";
}
