using NodeRunner.Data.Hashing;

namespace NodeRunner.Data.Audio;

/// <summary>
/// Per-room acoustic settings as declared in one game data file.
/// </summary>
public sealed record RoomAudioSettings(uint NameHash, uint Flags, uint RoomName, uint AmbientZone,
    uint InteriorType, float ReverbSmall, float ReverbMedium, float ReverbLarge, uint RoomTone,
    uint RainType, float ExteriorAudibility, float RoomOcclusionDamping, float NonMarkedPortalOcclusion,
    float DistanceFromPortalForOcclusion, float DistanceFromPortalFadeDistance,
    uint WeaponMetrics, uint WallaSoundSet, string File = "");
