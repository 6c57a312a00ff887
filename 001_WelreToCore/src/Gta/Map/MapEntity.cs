/*
 * Editable map entity placement: archetype hash and optional name, transform, LOD settings, flags,
 * GUID and hierarchy indices, with an optional internal CodeWalker YmapEntityDef.
 */
using System.Numerics;

namespace WelreTo.Core.Gta.Map;

public sealed class MapEntity
{
    public uint ArchetypeHash;
    public string? Archetype; // when known
    public Vector3 Position;
    public Quaternion Rotation = Quaternion.Identity;
    public Vector3 Scale = Vector3.One;
    public float LodDist = 200f;
    public uint Flags = 32;
    public int LodLevel = 5; // orphan HD for things placed without one
    public bool IsMlo;
    public uint Guid;
    public int NumChildren;
    public float ChildLodDist;
    /// <summary>
    /// True for LodLevel 0 or 5.
    /// </summary>
    public bool IsHd => LodLevel is 0 /* HD */ or 5 /* Orphan HD */;
    /// <summary>
    /// Falls back to the hash as eight hex digits, so 0x1A2B shows as "0x00001A2B".
    /// </summary>
    public string DisplayName => Archetype ?? $"0x{ArchetypeHash:X8}";
    public int Index = -1;
    public int ParentIndex = -1;
    internal CodeWalker.GameFiles.YmapEntityDef? Def;
}
