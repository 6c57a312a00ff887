/*
 * Plain data holders for map archetypes and placed entities: names, flags, bounds, level-of-detail
 * distances and placement, with defaults such as a 100 cutoff and identity rotation.
 */
using System.Numerics;

namespace WelreTo.Core.Gta.Export;

public sealed class ArchetypeDef
{
    public string Name;
    public uint Flags;
    public Vector3 Min, Max;
    public float LodDist = 100;
    public string TextureDictionary = "";
    public string ClipDictionary = "";
    public string AssetType = "ASSET_TYPE_DRAWABLE"; // drawable / fragment / drawable_dictionary
    public float HdTextureDist = 40;
}

public sealed class EntityDef
{
    public string EntitySet;
    public int Room;
    public string Archetype;
    public uint Flags;
    public uint Guid;
    public Vector3 Position, Min, Max;
    public Quaternion Rotation = Quaternion.Identity;
    /// <summary>
    /// One scale factor is shared by X and Y, with a separate one for Z; both default to 1.
    /// </summary>
    public float ScaleXY = 1f, ScaleZ = 1f;
    public float LodDist = 100;
}
