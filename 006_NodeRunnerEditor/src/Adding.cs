using System.Numerics;
using NodeRunner.Data.Maps;

namespace NodeRunner.Editor;

/// <summary>New objects, before they are added to a map.</summary>
public static class Adding
{
    /// <summary>
    /// A new object of an archetype at a place, facing <paramref name="orientation"/>, at scale
    /// one. An interior becomes an interior instance; anything else an entity with no LOD parent,
    /// drawn as far as its archetype says.
    /// </summary>
    public static MapEntity NewEntity(uint archetypeHash, Archetype? archetype, Vector3 position, Quaternion orientation)
    {
        float lodDistance = archetype is null ? InteriorCreation.DefaultLodDistance : InteriorCreation.InstanceLodDistance(archetype);
        if (archetype?.Kind == ArchetypeKind.Interior)
            return InteriorCreation.NewInstance(archetypeHash, position, orientation, lodDistance);
        return new MapEntity
        {
            ArchetypeHash = archetypeHash,
            Position = position,
            // Other than interiors, entities store the inverse of their orientation.
            StoredRotation = Quaternion.Inverse(orientation),
            Guid = (uint)Random.Shared.Next(1, int.MaxValue),
            LodDistance = lodDistance,
            LodLevel = LodLevel.OrphanHd,
        };
    }
}
