/*
 * Pairs a sound value with its volume as one immutable value type.
 */
namespace NodeRunner.Data.Audio;

public readonly record struct DirectionalAmbience(
    uint Sound,
    float Volume);
