using NodeRunner.Data.Maps;

namespace NodeRunner.Editor;

public static class RemovedEntities
{
    /// <param name="fromGameFile">The newest snapshot comes straight from the game file
    /// (the one right after a reload), whose <see cref="MapEntity.SourceIndex"/> still
    /// points into the original one: entities are then matched through those indices.</param>
    public static (List<MapEntity> Removed, List<MapEntity> Added, List<MapEntity> Ambiguous) Compare(
        IReadOnlyList<MapEntity> original, IReadOnlyList<MapEntity> current, bool fromGameFile = false)
    {
        // Current entities added in the editor, with no source index, never match and end up in
        // added.
        var match = EntityMatch.Find(original, current, inMemory: true, fromGameFile);

        var removed = new List<MapEntity>();
        var ambiguous = new List<MapEntity>();
        var matched = new bool[current.Count];

        for (var i = 0; i < original.Count; i++)
        {
            var j = match.Match[i];
            if (j >= 0) matched[j] = true;

            // Ambiguous comes first, so an ambiguous entity is never also counted as removed.
            if (match.Ambiguous[i])
            {
                ambiguous.Add(original[i]);
            }
            else if (j < 0 || current[j].IsDeleted)
            {
                removed.Add(original[i]);
            }
        }

        // Entities marked ambiguous or deleted are kept out of added, as are those already paired.
        var added = current.Where((entity, j) => !matched[j] && !match.OtherAmbiguous[j] && !entity.IsDeleted).ToList();
        return (removed, added, ambiguous);
    }

    /// <summary>
    /// High-detail child entities whose archetype is either unknown or has no physics
    /// dictionary, no drawable asset type and not flag 0x20000000.
    /// </summary>
    public static bool IsScenery(MapEntity entity, Archetype? archetype) => entity.LodLevel == LodLevel.Hd
        && entity.ParentIndex >= 0
        && (archetype is null
            || ((archetype.Flags & 0x20000000u) == 0
                && archetype.AssetType != ArchetypeAssetType.Drawable
                && archetype.PhysicsDictionaryHash == 0));
}
