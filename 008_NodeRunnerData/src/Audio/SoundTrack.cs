namespace NodeRunner.Data.Audio;

public sealed class SoundTrack
{
    public required uint Id { get; init; }
    public required int SampleRate { get; init; }
    public required int SampleCount { get; init; }

    public short Headroom { get; init; }

    public bool IsCompressed { get; init; }

    /// <summary>-1 is a one-shot; otherwise the frame the loop restarts from.</summary>
    public int LoopStart { get; init; } = -1;

    /// <summary>-1 is ungrouped.</summary>
    public int Group { get; init; } = -1;

    public required Func<short[]> Decode { get; init; }

    /// <summary>
    /// Zero when the sample rate is not positive, so a bad header never divides by zero.
    /// </summary>
    public double Seconds => SampleRate > 0 ? (double)SampleCount / SampleRate : 0;
}

public sealed record SoundBank(IReadOnlyList<SoundTrack> Tracks);
