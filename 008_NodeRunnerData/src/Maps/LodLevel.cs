/*
 * Map LOD levels valued 0 to 6 in declaration order, with OrphanHd at 5 and Slod4 at 6.
 */
namespace NodeRunner.Data.Maps;

public enum LodLevel
{
    Hd,
    Lod,
    Slod1,
    Slod2,
    Slod3,
    OrphanHd,
    Slod4
}
