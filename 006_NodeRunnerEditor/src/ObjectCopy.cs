/*
 * Stores a selection as offsets from one shared origin and builds new objects from them. Copy
 * measures the origin, and Paste adds each offset to a chosen point and creates fresh objects with
 * the copied orientation and scale.
 */
namespace NodeRunner.Editor;

using System.Numerics;
using NodeRunner.Data.Maps;

/// <param name="Offset">From the selection pivot, which rests on the lowest ground point.</param>
public readonly record struct CopiedObject(uint ArchetypeHash, Vector3 Offset, Quaternion Orientation, Vector3 Scale);

/// <summary>Relative copies of selections.</summary>
public static class ObjectCopy
{
    public static IReadOnlyList<CopiedObject> Copy(IReadOnlyList<MapEntity> entities, Func<uint, Archetype?> archetypes)
    {
        if (entities.Count == 0) return [];
        Vector3 pivot = GroupTransform.Pivot(entities.Select(e => e.Position));
        // The lowest world-box bottom among the objects, or an object's position Z when it has no
        // box. For example, pivot (10,4,7) with lowest bottom 2 gives origin (10,4,2).
        float groundZ = entities.Min(e => GroundSnap.WorldBox(e, archetypes(e.ArchetypeHash))?.Item1.Z ?? e.Position.Z);
        Vector3 origin = pivot with { Z = groundZ };

        return [..
            from e in entities
            select new CopiedObject(e.ArchetypeHash, e.Position - origin, e.Orientation, e.Scale)];
    }

    public static IReadOnlyList<MapEntity> Paste(IReadOnlyList<CopiedObject> copied, Vector3 at,
        Func<uint, Archetype?> archetypes)
    {
        List<MapEntity> created = new(copied.Count);
        foreach (CopiedObject c in copied)
        {
            MapEntity entity = Adding.NewEntity(c.ArchetypeHash, archetypes(c.ArchetypeHash), at + c.Offset, c.Orientation);
            // Scale is applied after creation and keeps the position and orientation that
            // NewEntity set.
            entity.SetPlacement(entity.Position, entity.Orientation, c.Scale);
            created.Add(entity);
        }
        return created;
    }
}
