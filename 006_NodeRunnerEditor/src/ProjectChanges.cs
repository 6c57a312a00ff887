using NodeRunner.Data.Maps;

namespace NodeRunner.Editor;

/// <summary>
/// One object the project changes, and how.
/// </summary>
/// <param name="Kind">What happens to it: moved, removed or added.</param>
/// <param name="Entity">The object: the map's own, or the game's where it was removed.</param>
/// <param name="Map">The map it belongs to.</param>
public sealed record ObjectChange(ChangeKind Kind, MapEntity Entity, MapData Map);
/// <summary>
/// What a map changes about the objects the game draws.
/// </summary>
public static class ProjectChanges
{
    /// <summary>
    /// The changes one map makes.
    /// </summary>
    /// <param name="map">The map, which holds every edit made to it this session.</param>
    /// <param name="gameEntities">The objects the game draws for the same map. Null and every
    /// object still in the map is listed as added.</param>
    public static List<ObjectChange> Compare(MapData map, IReadOnlyList<MapEntity>? gameEntities)
    {
        // Deleted objects stay in map.Entities with IsDeleted set, so every pass below has to skip
        // them itself.
        var changes = new List<ObjectChange>();
        var mine = map.Entities;
        // With nothing to compare against, nothing can be moved or removed, only added.
        if (gameEntities is null)
        {
            foreach (var e in mine)
                if (!e.IsDeleted)
                    changes.Add(new ObjectChange(ChangeKind.Added, e, map));
            return changes;
        }
        // Pairs the game's objects with the map's: one without a partner, or with a deleted one,
        // was removed; one whose partner lies elsewhere was moved.
        var match = EntityMatch.Find(gameEntities, mine, true, !map.IsSaved);
        var m  = match.Match;
        // Marks the map objects some game object paired with, so the last loop lists only unpaired
        // ones as added.
        var claimed = new bool[mine.Count];
        for (int g = 0; g < gameEntities.Count; g++)
        {
            // A negative index means the game object found no partner in the map.
            int j = m[g];
            if (j >= 0) claimed[j] = true;
            // The claim above still happens before this skip, so an ambiguous pairing never makes
            // its map object count as added.
            if (match.Ambiguous[g]) continue;
            if (j < 0 || mine[j].IsDeleted)
            {
                changes.Add(new ObjectChange(ChangeKind.Deleted, gameEntities[g], map));
            }
            else if (!MapMerge.Same(Placement.Of(gameEntities[g]), Placement.Of(mine[j])))
            {
                changes.Add(new ObjectChange(ChangeKind.Moved, mine[j], map));
            }
        }
        // An unpaired object that is also ambiguous on the map side is left out rather than
        // guessed as added.
        for (int i = 0; i < mine.Count; i++)
            if (!claimed[i] && !mine[i].IsDeleted && !match.OtherAmbiguous[i])
                changes.Add(new ObjectChange(ChangeKind.Added, mine[i], map));
        return changes;
    }
}
