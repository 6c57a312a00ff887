/*
 * Immutable record of one ambient sound rule: hashes, weight, distance range, minute window,
 * source file.
 */
namespace NodeRunner.Data.Audio;

public sealed record AmbientRule(uint NameHash, uint ChildSound, float Weight,
    float MinDistance, float MaxDistance, int StartMinutes, int EndMinutes, string File);
