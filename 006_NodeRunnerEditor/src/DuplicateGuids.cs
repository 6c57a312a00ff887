using NodeRunner.Data.Maps;

namespace NodeRunner.Editor;

/// <summary>
/// Finding guids that several map entities share, choosing which of
/// them are copies, and picking new guids for those copies.
/// </summary>
public static class DuplicateGuids {
    /// <summary>
    /// Every non-zero guid that appears more than once across the given
    /// maps. Each result lists the file of every occurrence. Results are
    /// sorted by the first file, then by guid.
    /// </summary>
    public static List<Duplicate> Find(IEnumerable<(string Name, IEnumerable<MapEntity> Entities)> maps) {
        // Each guid keeps the archetype hash of the first entity seen with it. The file list holds
        // one entry per occurrence, so a name repeats when one map holds the same guid twice.
        Dictionary<uint, (uint Archetype, List<string> Files)> seen = [];
        foreach ((string name, IEnumerable<MapEntity> entities) in maps) {
            foreach (var entity in entities) {
                // Guid zero is skipped, so entities without a guid are never reported as sharing
                // one.
                if (entity.Guid == 0) continue;
                if (!seen.TryGetValue(entity.Guid, out var found)) seen[entity.Guid] = found = (entity.ArchetypeHash, []);
                found.Files.Add(name);
            }
        }
        // A guid seen twice in one file counts as a duplicate, since only the occurrence count is
        // checked.
        return seen
            .Where(pair => pair.Value.Files.Count > 1)
            .Select(pair => new Duplicate(pair.Key, pair.Value.Archetype, pair.Value.Files))
            .OrderBy(entry => entry.Files[0], StringComparer.OrdinalIgnoreCase)
            .ThenBy(entry => entry.Guid)
            .ToList();
    }

    /// <summary>
    /// The entities that should get new guids. Entities are grouped by
    /// guid, and all but one entity in each group count as copies. The
    /// entity that keeps its guid comes from an imported map if there
    /// is one. After that, an entity with a source index is preferred.
    /// </summary>
    public static List<MapEntity> Copies(IEnumerable<(bool Imported, IEnumerable<MapEntity> Entities)> maps) {
        List<MapEntity> copies = [];
        foreach (var group in maps
                        .SelectMany(m => m.Entities.Select(e => (m.Imported, e)))
                        .Where(x => x.e.Guid != 0)
                        .GroupBy(x => x.e.Guid)) {
            // Descending on bools puts true first, so an imported entity keeps its guid, then one
            // with a source index. OrderBy is stable, so ties keep the input order.
            var ordered = group.OrderByDescending(x => x.Imported).ThenByDescending(x => x.e.SourceIndex >= 0).ToList();
            // Everything after the first entry is a copy; a group of one yields none.
            copies.AddRange(ordered.Skip(1).Select(x => x.e));
        }
        return copies;
    }

    /// <summary>
    /// Returns <paramref name="count"/> distinct guids. None of them is
    /// in <paramref name="used"/>.
    /// </summary>
    public static List<uint> NewGuids(int count, IReadOnlySet<uint> used, Random random) {
        // Seeding with the used set means a guid is rejected both when it is already used and when
        // it was already picked in this call.
        HashSet<uint> chosen = [.. used];
        List<uint> guids = new(count);
        while (guids.Count < count) {
            // Results fall in 1 to int.MaxValue - 1, never zero and never with the top bit set.
            // The loop keeps drawing until enough fresh values are found.
            var guid = (uint) random.Next(1, int.MaxValue);
            if (chosen.Add(guid)) guids.Add(guid);
        }
        return guids;
    }

    public sealed record Duplicate(uint Guid, uint ArchetypeHash, IReadOnlyList<string> Files);
}
