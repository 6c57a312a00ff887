using System.Numerics;

namespace NodeRunner.Data.Models;

/// <summary>A .ycd segment of a clip: its animation, start and end time, and playback rate.</summary>
public sealed record ClipPart(AnimationData Animation, float Start, float End, float Rate)
{
    /// <summary>Seconds this segment spans at its playback rate.</summary>
    public float Length => Rate > 0.0f ? Math.Max(End - Start, 0.0f) / Rate : 0.0f;
    /// <summary>Maps a clip time onto this segment's source timeline, wrapping within Start..End.</summary>
    public float TimeAt(float clipTime)
    {
        float span = End - Start;
        // A zero or reversed span pins sampling to Start.
        if (span <= 0.0f) return Start;
        // The C# % operator keeps the sign of the dividend, so negative times give a negative
        // remainder, which the next line shifts back into the span. For example, with span 2 and
        // clipTime -0.5 at rate 1, t = -0.5 and the result is Start + 1.5.
        float t = clipTime * Rate % span;
        return Start + (t < 0.0f ? t + span : t);
    }
}

/// <summary>A sampleable .clip: one name hash with the ycd segments it plays.</summary>
public sealed class AnimationClip
{
    /// <summary>32-bit hash of the clip name.</summary>
    public required uint NameHash { get; init; }
    /// <summary>Resolved clip name, or null when unknown.</summary>
    public string? Name { get; init; }
    /// <summary>Segments of the clip.</summary>
    public required IReadOnlyList<ClipPart> Parts { get; init; }

    /// <summary>Clip seconds: the length of its longest part.</summary>
    public float Duration => Parts.Count > 0 ? Parts.Max(p => p.Length) : 0.0f;

    /// <summary>
    /// Scalar of the first object-channel (BoneTag 0) track of the given kind at <paramref name="time"/>.
    /// Returns null when the clip has no such track.
    /// </summary>
    public float? Value(float time, AnimationTrackKind kind)
    {
        // Parts are scanned in order and the first match in any part is returned, so later parts
        // never supply this value.
        foreach (var part in Parts)
            foreach (var track in part.Animation.Tracks)
                if (track.BoneTag == 0 && track.Kind == (byte)kind)
                    return track.Sample(part.Animation.FrameAt(part.TimeAt(time))).X;
        return null;
    }

    /// <summary>
    /// Root translation and rotation at <paramref name="time"/>, read from the object-channel
    /// (BoneTag 0) tracks of the given kinds; the last matching track wins. Either is null when absent.
    /// </summary>
    public (Vector3? Translation, Quaternion? Rotation) Root(float time, AnimationTrackKind positionKind, AnimationTrackKind rotationKind)
    {
        Vector3? translation = null;
        Quaternion? rotation = null;
        foreach (var part in Parts)
        {
            // Each part maps the same clip time onto its own timeline, so the parts can loop
            // independently.
            float frame = part.Animation.FrameAt(part.TimeAt(time));
            foreach (var track in part.Animation.Tracks)
            {
                if (track.BoneTag != 0) continue;
                // The position kind is tested first, so if both kinds are given the same value a
                // track is only ever read as translation.
                if (track.Kind == (byte)positionKind)
                {
                    var v = track.Sample(frame);
                    translation = new Vector3(v.X, v.Y, v.Z);
                }
                else if (track.Kind == (byte)rotationKind)
                    rotation = Quaternion.Normalize(track.SampleRotation(frame));
            }
        }
        return (translation, rotation);
    }
}
