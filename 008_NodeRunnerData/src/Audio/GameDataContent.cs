namespace NodeRunner.Data.Audio;

/// <summary>
/// Everything one compiled <c>.dat151.rel</c> declares: interiors, rooms, ambient zones,
/// static emitters and ambient rules.
/// </summary>
public sealed record GameDataContent(IReadOnlyList<InteriorAudioSettings> Interiors,
                                     IReadOnlyList<RoomAudioSettings> Rooms)
{
    /// <summary>
    /// These lists default to empty, so a reader that sets only interiors and rooms still yields a
    /// value that loops over safely.
    /// </summary>
    public IReadOnlyList<AmbientZone> AmbientZones { get; init; } = [];
    public IReadOnlyList<StaticEmitter> StaticEmitters { get; init; } = [];
    public IReadOnlyList<AmbientRule> AmbientRules { get; init; } = [];
}
