using System.Numerics;
using CodeWalker.GameFiles;

namespace WelreTo.Core.Gta.Map;

/// One archetype placement inside an interior. Positions are interior-local
/// (the MLO's own coordinate space).
public sealed class MloEntity
{
    public uint ArchetypeHash;
    public string? Archetype;
    public string DisplayName => Archetype ?? $"0x{ArchetypeHash:X8}";
    public Vector3 Position;
    public Quaternion Rotation = Quaternion.Identity;
    public Vector3 Scale = Vector3.One;
    public float LodDist = 100f;
    /// <summary>
    /// Defaults apply to a placement whose values are not otherwise set.
    /// </summary>
    public uint Flags = 32u;
    /// <summary>
    /// Room defaults to 1, not 0.
    /// </summary>
    public int Room = 1;
    internal MCEntityDef? Def;
}
