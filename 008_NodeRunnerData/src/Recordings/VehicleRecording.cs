using System;
using System.Collections.Generic;
using System.Numerics;

namespace NodeRunner.Data.Recordings;

/// <summary>
/// One sampled point of a .rrr recording: game time plus the vehicle's position/velocity,
/// its right/forward frame vectors and the driver inputs.
/// </summary>
public readonly record struct VehicleRecordingFrame(
    float Time, Vector3 Position, Vector3 Velocity, Vector3 Right, Vector3 Forward,
    float Steering, float Gas, float Brake, bool Handbrake);

/// <summary>The object-level data available at a sampled game time.</summary>
public readonly record struct VehicleRecordingPose(
    Vector3 Position, Quaternion Rotation, Vector3 Velocity,
    float Steering, float Gas, float Brake, bool Handbrake)
{
    public float Speed => Velocity.Length();
}

/// <summary>
/// Parsed cinematic vehicle track. Group and number may come from the filename suffix supplied by
/// <see cref="SplitName"/>.
/// </summary>
public sealed class VehicleRecording
{
    public required string Name { init; get; }
    public required string Group { init; get; }
    public required int Number { init; get; }
    public required IReadOnlyList<VehicleRecordingFrame> Frames { init; get; }
    public float Duration => Frames.Count == 0 ? 0f : Frames[^1].Time;

    /// <summary>
    /// Split a RAGE recording name into its object group and numeric instance suffix. Only three decimal
    /// digits that follow an object stem are treated as numbering; names such as "CORPOL5" are not.
    /// </summary>
    public static (string Group, int Number) SplitName(string name)
    {
        var suffix = 0;
        while (suffix < 3 && suffix < name.Length - 1 && char.IsAsciiDigit(name[^(suffix + 1)])) suffix++;
        return suffix < 3
            ? (name, 0)
            : (name[..^3], int.Parse(name.AsSpan(name.Length - 3), System.Globalization.NumberStyles.Integer));
    }

    /// <summary>
    /// Sample the recording at a point in its native path time. Positions between samples follow a
    /// Hermite curve, falling back to linear interpolation where the curve overshoots.
    /// </summary>
    public VehicleRecordingPose Sample(float time)
    {
        if (Frames.Count == 0) return new VehicleRecordingPose(
            Vector3.Zero, Quaternion.Identity, Vector3.Zero, 0, 0, 0, false);
        int after = FirstAfter(time);
        // Before the first sample or at or past the last one, hold the nearest end frame rather
        // than extrapolating.
        if (after == 0 || after >= Frames.Count)
        {
            var f = Frames[after == 0 ? 0 : Frames.Count - 1];
            return new(f.Position, Orientation(f), f.Velocity, f.Steering, f.Gas, f.Brake, f.Handbrake);
        }
        var a = Frames[after - 1]; var b = Frames[after];
        // Coincident sample times would divide by nearly zero, so t is pinned to the earlier
        // sample instead.
        float dt = b.Time - a.Time, t = dt > 0.0001f ? Math.Clamp((time - a.Time) / dt, 0, 1) : 0;
        // Velocities are per second, so scaling by the sample gap turns them into the curve
        // tangents Hermite expects over t in 0..1.
        var hermite = Hermite(a.Position, a.Velocity * dt, b.Position, b.Velocity * dt, t);
        // Fall back to straight blending when the curve strays further from the chord point than
        // the squared gap between samples plus 4, about 2 units for coincident samples.
        if (Vector3.DistanceSquared(hermite, Vector3.Lerp(a.Position, b.Position, t))
            > 4 + Vector3.DistanceSquared(a.Position, b.Position)) hermite = Vector3.Lerp(a.Position, b.Position, t);
        return new(hermite, Quaternion.Slerp(Orientation(a), Orientation(b), t),
            Vector3.Lerp(a.Velocity, b.Velocity, t), float.Lerp(a.Steering, b.Steering, t),
            float.Lerp(a.Gas, b.Gas, t), float.Lerp(a.Brake, b.Brake, t),
            t < 0.5f ? a.Handbrake : b.Handbrake);
    }
    private int FirstAfter(float time)
    {
        int lo = 0, hi = Frames.Count;
        // Upper-bound search: returns the first frame whose time is strictly greater, so an exact
        // hit on a sample time pairs it with the next frame.
        while (lo < hi) { int mid = (lo + hi) >> 1; if (Frames[mid].Time <= time) lo = mid + 1; else hi = mid; }
        return lo;
    }
    public static Quaternion Orientation(in VehicleRecordingFrame frame)
    {
        // The stored Forward vector is used as the up row of the rotation matrix, and Right is
        // made perpendicular to it before the third axis is crossed.
        var up = SafeNormalize(frame.Forward, Vector3.UnitY);
        var right = SafeNormalize(frame.Right - up * Vector3.Dot(frame.Right, up), Vector3.UnitX);
        var front = Vector3.Cross(right, up);
        return Quaternion.Normalize(Quaternion.CreateFromRotationMatrix(new Matrix4x4(
            right.X, right.Y, right.Z, 0, up.X, up.Y, up.Z, 0, front.X, front.Y, front.Z, 0,0,0,0,1)));
    }
    private static Vector3 SafeNormalize(Vector3 v, Vector3 fallback)
    { var l = v.Length(); return l > .0001f && float.IsFinite(l) ? v / l : fallback; }
    private static Vector3 Hermite(Vector3 p0, Vector3 m0, Vector3 p1, Vector3 m1, float t)
    {
        float t2 = t * t, t3 = t2 * t;
        return (2 * t3 - 3 * t2 + 1) * p0 + (t3 - 2 * t2 + t) * m0
             + (-2 * t3 + 3 * t2) * p1 + (t3 - t2) * m1;
    }
}
