/*
 * Holds settings for processing the scene image. IsUsed decides whether any processing is needed
 * at all.
 */
namespace NodeRunner.Render;

public readonly record struct SceneImageOptions {
    public bool Hdr { get; init; }
    public float Scale { get; init; }
    public float Exposure { get; init; }
    public float Adaptation { get; init; }
    public float Sharpness { get; init; }
    public bool Antialiasing { get; init; }
    public int AmbientOcclusion { get; init; }
    public float OcclusionStrength { get; init; }
    public float Bloom { get; init; }
    /// <summary>
    /// Exposure, Bloom or Sharpness alone don't count. A Scale of 0.9995 is still treated as full
    /// size.
    /// </summary>
    public bool IsUsed => Hdr || Antialiasing || AmbientOcclusion > 0 || Scale < 0.999f;
}
