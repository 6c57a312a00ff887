/*
 * Holds one static audio emitter's settings as an immutable record.
 */
using System;
using System.Numerics;

namespace NodeRunner.Data.Audio;

/// <summary>
/// Two emitters are equal only when every field matches, File included.
/// </summary>
public sealed record StaticEmitter(
    uint NameHash,
    uint Flags,
    uint ChildSound,
    uint RadioStation,
    Vector3 Position,
    float MinDistance,
    float MaxDistance,
    int Volume,
    uint Interior,
    uint Room,
    int StartMinutes,
    int EndMinutes,
    // Source file
    string File);
