namespace NodeRunner.Data.Maps;

/// <summary>LODLight source type bit values.</summary>
public enum LodLightType
{
    /// <summary>
    /// Bit values, so kinds can be combined.
    /// </summary>
    Point = 1 << 0,
    Spot = 1 << 1,
    Capsule = 1 << 2
}
