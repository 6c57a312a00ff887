/*
 * Holds one ambient zone's audio settings as an immutable record, together with the File it came
 * from.
 */
using System.Collections.Generic;

namespace NodeRunner.Data.Audio;

/// <summary>
/// Record equality compares Rules and DirectionalAmbiences by list reference, not by their
/// contents.
/// </summary>
public sealed record AmbientZone(
    uint NameHash,
    uint Flags,
    AudioZoneShape Shape,
    AudioZoneVolume Activation,
    AudioZoneVolume Positioning,
    float BuiltUpFactor,
    float MinPedDensity,
    float MaxPedDensity,
    uint WindSounds,
    uint EnvironmentRule,
    uint AudioScene,
    uint PedWalla,
    int RulesToPlay,
    IReadOnlyList<uint> Rules,
    IReadOnlyList<DirectionalAmbience> DirectionalAmbiences,
    // Source file
    string File);
