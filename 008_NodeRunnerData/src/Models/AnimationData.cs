using System.Numerics;

namespace NodeRunner.Data.Models;

/// <summary>One animation track from a .ycd: a bone (or object) channel with per-frame values.</summary>
public sealed class AnimationTrack
{
    /// <summary>Bone tag of the channel (0 = object channel).</summary>
    public required ushort BoneTag { get; init; }
    /// <summary>Value format of the track; kinds 1, 6 and 8 are rotations.</summary>
    public required byte Kind { get; init; }
    /// <summary>Per-frame values: X/Y/Z for vectors, X/Y/Z/W for rotations, X for scalars.</summary>
    public required Vector4[] Frames { get; init; }

    /// <summary>True for rotation kinds (1, 6, 8) — the interpolated result is renormalized.</summary>
    public bool IsRotation => Kind is 1 or 6 or 8;

    /// <summary>Linear interpolation at a fractional frame; rotations interpolate in x/y/z/w with sign continuity.</summary>
    public Vector4 Sample(float frame)
    {
        // count is the index of the last frame, which is also the largest frame value that can be
        // sampled.
        int count = Frames.Length - 1;
        // A single frame is returned as it is; an empty track returns zero, not identity, and that
        // applies to rotations too.
        if (count <= 0) return count == 0 ? Frames[0] : Vector4.Zero;
        // NaN would survive Clamp, so it is mapped to frame 0 first.
        frame = float.IsNaN(frame) ? 0.0f : Math.Clamp(frame, 0.0f, count);
        // At the last frame this picks i = count - 1 with t = 1, so i + 1 stays within the array.
        int i = Math.Min((int)frame, count - 1);
        float t = frame - i;
        var a = Frames[i];
        var b = Frames[i + 1];
        if (IsRotation)
        {
            // q and -q describe the same rotation; flipping b keeps the blend on the shorter arc.
            // For example, a dot of -0.9 means b is negated.
            if (Vector4.Dot(a, b) < 0.0f) b = -b;
            var q = Vector4.Lerp(a, b, t);
            float length = q.Length();
            // A near-zero blend, which happens only when both keys are near zero, falls back to
            // the identity rotation.
            return length > 1e-6f ? q / length : new Vector4(0.0f, 0.0f, 0.0f, 1.0f);
        }
        return Vector4.Lerp(a, b, t);
    }

    /// <summary>Rotation at <paramref name="frame"/>, read from the sampled X/Y/Z/W values.</summary>
    public Quaternion SampleRotation(float frame)
    {
        var v = Sample(frame);
        return new Quaternion(v.X, v.Y, v.Z, v.W);
    }
}

/// <summary>A decoded animation (.ycd): block-wide frame count/duration and its bone tracks.</summary>
/// <seealso cref="AnimationTrack"/>
public sealed class AnimationData
{
    /// <summary>Block-wide frame count; tracks may carry fewer keys and clamp their last one.</summary>
    public required int FrameCount { get; init; }
    /// <summary>Seconds the animation spans.</summary>
    public required float Duration { get; init; }
    /// <summary>Animated channels (bone tracks and object channels).</summary>
    public required IReadOnlyList<AnimationTrack> Tracks { get; init; }

    /// <summary>
    /// Fractional source frame at <paramref name="time"/>, so callers can interpolate between
    /// neighbouring source frames.
    /// </summary>
    public float FrameAt(float time)
        => Duration > 0.0f && FrameCount > 1
            ? Math.Clamp(time / Duration, 0.0f, 1.0f) * (FrameCount - 1)
            : 0.0f;
}
