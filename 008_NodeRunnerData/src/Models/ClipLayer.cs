namespace NodeRunner.Data.Models;

/// <summary>
/// One clip in a layered pose, with the time to sample it at and how strongly
/// it counts.
/// </summary>
public readonly record struct ClipLayer(AnimationClip Clip, float Time, float Weight);
