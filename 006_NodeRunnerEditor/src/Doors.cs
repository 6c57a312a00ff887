using System.Numerics;
using NodeRunner.Data.Maps;

namespace NodeRunner.Editor;

/// <summary>Finding the doors a map holds around an entity.</summary>
public static class Doors
{
    /// <summary>How far, in units, the box around an entity is grown when looking for doors.</summary>
    private const float Margin = 1;

    /// <summary>Whether an archetype's name is a door's: it holds "door" once "outdoor" and "indoor" are taken out, or it holds "garaged".</summary>
    public static bool IsDoor(string name)
    {
        if(string.IsNullOrEmpty(name))
            return false;
        // Both words are taken out before the test, so names like "outdoor_lamp" are not matched
        // through them.
        var folded = name.ToLowerInvariant().Replace("outdoor", "").Replace("indoor", "");
        return folded.Contains("door") || folded.Contains("garaged");
    }

    /// <summary>The live doors around an entity: the shown doors of its interior, or those within its grown world box together with those of the
    /// interiors found there.</summary>
    public static List<MapEntity> Of(MapEntity entity, MapLibrary library, Func<uint, string> names)
    {
        // An entity inside an interior looks only at that room's doors and skips the world search.
        var interior = entity.IsInterior ? entity : entity.Interior;
        if(interior is not null)
            return Shown(interior).Where(Live).ToList();
        var archetype = library.GetArchetype(entity.ArchetypeHash);
        if(archetype is null)
            return Live(entity) ? new() { entity } : new();
        var (min, max) = WorldBox(archetype.BoundsMin, archetype.BoundsMax, entity.Transform);
        min -= new Vector3(Margin);
        max += new Vector3(Margin);
        var center = new Vector2((min.X + max.X) / 2, (min.Y + max.Y) / 2);
        // The search radius reaches the grown box's corner, so the circle covers the whole box.
        // Shows then trims the result back to the box.
        var reach = Vector2.Distance(center, new Vector2(max.X, max.Y));
        List<MapEntity> found = new();
        // Written as is, the pattern binds as LodLevel is (Hd or OrphanHd), so it reads the same
        // as a check for those two levels.
        bool Live(MapEntity e) => !e.IsDeleted && e.LodLevel is LodLevel.Hd or LodLevel.OrphanHd && IsDoor(names(e.ArchetypeHash));
        bool Shows(MapEntity e) => Vector3.Clamp(e.Position, min, max) == e.Position;
        foreach(var near in library.EntitiesAround(center, reach))
        {
            if(Live(near) && Shows(near))
                found.Add(near);
            if(near.IsInterior)
                found.AddRange(Shown(near).Where(e => Live(e) && Shows(e)));
        }
        // Interior doors can be found both directly and through their interior, so the list is
        // deduplicated.
        return found.Distinct().ToList();
    }

    /// <summary>A room's entities that the game shows - those in no entity set or in an active one.</summary>
    private static IEnumerable<MapEntity> Shown(MapEntity interior) => interior.InteriorEntities
        .Where(e => e.EntitySet is null || e.EntitySet.IsActive);

    /// <summary>The axis-aligned box of a bounding box taken through a transform.</summary>
    private static (Vector3 Min, Vector3 Max) WorldBox(Vector3 boundsMin, Vector3 boundsMax, Matrix4x4 transform)
    {
        // An inverted box starts the loop, so the first corner sets both min and max.
        Vector3 min = new(float.MaxValue), max = new(float.MinValue);
        for(var i = 0; i < 8; i++)
        {
            var corner = new Vector3((i & 1) == 0 ? boundsMin.X : boundsMax.X, (i & 2) == 0 ? boundsMin.Y : boundsMax.Y,
                (i & 4) == 0 ? boundsMin.Z : boundsMax.Z);
            var placed = Vector3.Transform(corner, transform);
            min = Vector3.Min(min, placed);
            max = Vector3.Max(max, placed);
        }
        return (min, max);
    }
}
