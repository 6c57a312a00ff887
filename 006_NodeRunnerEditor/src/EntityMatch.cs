using System.Numerics;
using NodeRunner.Data.Maps;

namespace NodeRunner.Editor;

/// <summary>
/// Associates the entities of two snapshots of the same map. Entities are first paired on
/// their (archetype hash, GUID) when that key is unique in both snapshots. Per archetype,
/// what is left is then paired on an identical placement, then on mutual nearest
/// neighbours. Whatever still remains on both sides is flagged as ambiguous.
/// </summary>
public static class EntityMatch
{
    private const float ClearRatio = 2f;

    /// <param name="fromGameFile">The compared snapshot comes straight from the game file
    /// (right after a reload), and its <see cref="MapEntity.SourceIndex"/> still points into
    /// <paramref name="game"/>: it is matched through those indices only.</param>
    public static Result Find(IReadOnlyList<MapEntity> game, IReadOnlyList<MapEntity> other, bool inMemory = false, bool fromGameFile = false)
    {
        // Match holds, per game index, the paired index in other, or -1 while unpaired; paired and
        // the two ambiguity arrays are sized to their own side.
        var match = Enumerable.Repeat(-1, game.Count).ToArray();
        var ambiguous = new bool[game.Count];
        var otherAmbiguous = new bool[other.Count];
        var paired = new bool[other.Count];

        // Only the in-memory reload case may trust SourceIndex; the key, placement and distance
        // passes are skipped entirely, so nothing is ever flagged ambiguous here.
        if (inMemory && fromGameFile)
        {
            for (var j = 0; j < other.Count; j++)
            {
                var source = other[j].SourceIndex;
                // The first claim on a game index wins, and an archetype mismatch means the index
                // no longer points at the same object.
                if (source >= 0 && source < game.Count && match[source] < 0 && game[source].ArchetypeHash == other[j].ArchetypeHash)
                {
                    match[source] = j;
                    paired[j] = true;
                }
            }
            return new Result(match, ambiguous, otherAmbiguous);
        }

        // Keys seen twice on either side are dropped, so a copied GUID never pairs by key and
        // falls through to placement or distance.
        var otherKeys = UniqueKeys(other);
        var gameKeys = UniqueKeys(game);

        foreach (var (key, j) in otherKeys)
        {
            // In memory, an entity with no source index was created in the editor and must never
            // stand in for a game entity, so it stays out of every pass.
            if (inMemory && other[j].SourceIndex < 0) continue;
            if (!gameKeys.TryGetValue(key, out var i)) continue;
            match[i] = j;
            paired[j] = true;
        }

        // What is left is grouped by archetype.
        var leftovers = new Dictionary<uint, (List<int> Game, List<int> Other)>();
        List<int> Of(uint type, bool isGame)
        {
            if (!leftovers.TryGetValue(type, out var entry)) leftovers[type] = entry = ([], []);
            return isGame ? entry.Game : entry.Other;
        }

        for (var i = 0; i < game.Count; i++)
        {
            if (match[i] < 0) Of(game[i].ArchetypeHash, true).Add(i);
        }

        for (var j = 0; j < other.Count; j++)
        {
            if (!paired[j] && !(inMemory && other[j].SourceIndex < 0))
            {
                Of(other[j].ArchetypeHash, false).Add(j);
            }
        }

        foreach (var (gameLeft, otherLeft) in leftovers.Values)
        {
            // Same placement: the same entity, whatever its GUID or index says.
            foreach (var i in gameLeft.ToList())
            {
                var placement = Placement.Of(game[i]);
                // The first identical placement wins, so duplicates stacked on one spot pair in
                // list order.
                var j = otherLeft.FindIndex(j => MapMerge.Same(placement, Placement.Of(other[j])));
                if (j >= 0)
                {
                    match[i] = otherLeft[j];
                    otherLeft.RemoveAt(j);
                    gameLeft.Remove(i);
                }
            }

            // Then mutual nearest neighbours that are clearly closer than the runner-up,
            // pass after pass until a pass pairs nothing.
            var steady = true;
            // Stops as soon as a pass pairs nothing, which also ends the loop when one side runs
            // empty.
            while (steady && gameLeft.Count > 0 && otherLeft.Count > 0)
            {
                steady = false;

                // A single entity left on each side is paired whatever the distance, since no
                // other candidate could contest it.
                if (gameLeft.Count == 1 && otherLeft.Count == 1)
                {
                    match[gameLeft[0]] = otherLeft[0];
                    gameLeft.Clear();
                    otherLeft.Clear();
                    break;
                }

                foreach (var i in gameLeft.ToList())
                {
                    var j = Nearest(game[i].Position, otherLeft, other, out var clear);
                    // Both directions must agree: i's nearest is j and j's nearest is i, and each
                    // must be clear of its runner-up.
                    if (!clear || Nearest(other[j].Position, gameLeft, game, out var bijective) != i) continue;
                    if (bijective)
                    {
                        match[i] = j;
                        gameLeft.Remove(i);
                        otherLeft.Remove(j);
                        steady = true;
                    }
                }
            }

            // Whatever is left over on both sides is undecidable.
            if (gameLeft.Count > 0 && otherLeft.Count > 0)
            {
                foreach (var i in gameLeft) ambiguous[i] = true;
                foreach (var j in otherLeft) otherAmbiguous[j] = true;
            }
        }

        return new Result(match, ambiguous, otherAmbiguous);
    }

    private static int Nearest(Vector3 position, List<int> candidates, IReadOnlyList<MapEntity> entities, out bool clear)
    {
        var best = -1;
        var bestD = float.MaxValue;
        var secondD = float.MaxValue;

        foreach (var j in candidates)
        {
            // One pass keeps best and runner-up; a new best pushes the old best down to second
            // place.
            var d = Vector3.Distance(position, entities[j].Position);
            if (d < bestD) { secondD = bestD; bestD = d; best = j; }
            else if (d < secondD) { secondD = d; }
        }

        // Clear means the runner-up is at least twice as far and over 0.5 units farther: best 1
        // with second 2.4 passes, best 0.2 with second 0.6 fails on the 0.5 rule. A lone candidate
        // is always clear; with none, best stays -1.
        clear = candidates.Count == 1 || (secondD >= bestD * ClearRatio && secondD - bestD > 0.5f);
        return best;
    }

    /// <summary>
    /// The (type, GUID) pairs that occur only once, GUID 0 left out.
    /// </summary>
    private static Dictionary<(uint Type, uint Guid), int> UniqueKeys(IReadOnlyList<MapEntity> entities)
    {
        var keys = new Dictionary<(uint Type, uint Guid), int>();
        var recycled = new HashSet<(uint Type, uint Guid)>();

        for (var i = 0; i < entities.Count; i++)
        {
            // GUID 0 is left out, so such entities never pair by key.
            if (entities[i].Guid == 0) continue;
            var key = (entities[i].ArchetypeHash, entities[i].Guid);
            if (!keys.TryAdd(key, i)) recycled.Add(key);
        }

        // Recycled keys are removed only after the scan, since a third occurrence would otherwise
        // be added back.
        foreach (var key in recycled) keys.Remove(key);
        return keys;
    }

    /// <summary>Per game index, the index of <b>other</b> that stands for the same placement.</summary>
    public sealed record Result(int[] Match, bool[] Ambiguous, bool[] OtherAmbiguous)
    {
        /// <summary>Game entities with no successor at all, removed for real. Ambiguous ones
        /// are told apart by <see cref="Ambiguous"/>.</summary>
        public IEnumerable<int> Removed => Enumerable.Range(0, Match.Length).Where(i => Match[i] < 0 && !Ambiguous[i]);
    }
}
