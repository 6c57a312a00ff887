/*
 * Enums naming mesh blend modes, emission timing and terrain blending, each member pinned to an
 * explicit integer.
 */
namespace NodeRunner.Data.Models;

public enum MeshBlendMode
{
    Opaque = 0,
    Cutout = 1,
    Translucent = 2,
    Water = 3,
    DecalHole = 4,
}

public enum MeshEmission
{
    None = 0,
    Always = 1,
    Night = 2,
}

public enum TerrainBlendMode
{
    Mixed = 0,
    VertexOnly = 1,
    MaskOnly = 2,
    Layered = 3,
}
