/*
 * Tracks map entities touched by edits, keeping for each the look it had before its first tracked
 * change, and lists those whose current look differs from it. Watch and Observe add entities;
 * later touches leave the stored look alone. Refresh folds the tracked set into a signature and
 * bumps Revision when it moves, Reset empties the set and bumps it too, and Items turns the
 * differences into before/after records, nearest first.
 */
using System.Numerics;
using System.Text.Json;
using System.Text.Json.Nodes;
using NodeRunner.Data.Maps;

namespace NodeRunner.Editor;

// The placement preview: for each tracked map entity, what it looked like before and what it looks like now,
// sent to the running ride for the entities whose state has changed.
public sealed class GameLinkPreview
{
    /// <summary>
    /// Keyed by reference, so two entities that compare equal as values are still tracked apart.
    /// </summary>
    private readonly Dictionary<MapEntity, Tracked> _tracked = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// Keys keep counting across Reset, so one instance never hands out a key twice.
    /// </summary>
    private int _nextKey = 1;

    /// <summary>
    /// A null Look stands for an entity that is deleted.
    /// </summary>
    private readonly record struct Look(uint Model, Vector3 Position, Quaternion Orientation);

    private sealed class Tracked(int key, Look? before)
    {
        public int Key { get; } = key;

        public Look? Before { get; } = before;
    }

    private static Look Present(MapEntity entity, Placement place) => new(entity.ArchetypeHash, place.Position, place.Orientation);

    /// <summary>
    /// present builds a Look from the stored values even for a deleted entity.
    /// </summary>
    private static Look? LookOf(MapEntity entity, bool present = false) => entity.IsDeleted && !present
        ? null : new Look(entity.ArchetypeHash, entity.Position, entity.Orientation);

    public int Revision { get; private set; }

    public int Count => _tracked.Count;

    public static bool CanPreview(MapEntity entity)
        => entity.Interior == null && !entity.IsInterior && entity.Definition == null && entity.Copies.Count == 0;

    public void Reset()
    {
        if (_tracked.Count == 0)
            return;
        _tracked.Clear();
        // Zeroing the signature makes the next Refresh report a change, since even an empty set
        // hashes to 17.
        _signature = 0;
        Revision++;
    }

    // Entities already there when preview comes on.
    public void Watch(MapEntity entity)
    {
        if (!_tracked.ContainsKey(entity) && CanPreview(entity))
            _tracked[entity] = new Tracked(_nextKey++, LookOf(entity));
    }

    public void Observe(IEdit edit, bool undone)
    {
        // Each case picks the look from before the step being observed, with undone meaning the
        // step reverses the edit: an undone move started at the edit's After, an undone add from
        // an entity that was present, and an undone delete from nothing.
        switch (edit)
        {
            case PlacementEdit placement:
                Track(placement.Entity, entity => Present(entity, undone ? placement.After : placement.Before));
                break;
            case GroupPlacementEdit group:
                List<MapEntity> grouped = group.Entities.ToList();
                IReadOnlyList<Placement> place = undone ? group.After : group.Before;
                // Entities and placements pair by index, and extra items on the longer side are
                // ignored.
                for (int i = 0; i < grouped.Count && i < place.Count; i++)
                {
                    Placement one = place[i];
                    Track(grouped[i], entity => Present(entity, one));
                }
                break;
            case AddEdit add:
                foreach (MapEntity added in add.Entities)
                    Track(added, entity => undone ? Read(entity) : null);
                break;
            case DeleteEdit delete:
                foreach (MapEntity removed in delete.Entities)
                    Track(removed, entity => undone ? null : Read(entity));
                break;
            default:
                foreach (MapEntity single in edit.Entities)
                    Track(single, entity => LookOf(entity));
                break;
        }

        static Look? Read(MapEntity entity) => LookOf(entity, present: true);
    }

    private void Track(MapEntity entity, Func<MapEntity, Look?> before)
    {
        // Only the first observation sticks, so the before look comes from the earliest tracked
        // edit.
        if (!_tracked.ContainsKey(entity) && CanPreview(entity))
            _tracked[entity] = new Tracked(_nextKey++, before(entity));
    }

    // What is shown is read back off the entities themselves; a changed signature bumps the revision.
    public bool Refresh()
    {
        long signature = 17;
        // A rolling hash over key, entity revision, deleted flag and model, in dictionary order;
        // the long multiply wraps in the default unchecked context.
        foreach (var (entity, track) in _tracked)
            signature = signature * 31 + HashCode.Combine(track.Key, entity.Revision, entity.IsDeleted, entity.ArchetypeHash);
        if (signature == _signature)
            return false;
        _signature = signature;
        Revision++;
        return true;
    }

    private long _signature;

    /// <summary>
    /// Two absent looks match and one absent look does not. Positions match within 0.001 units
    /// (squared 1e-6), and using the absolute dot treats q and -q as the same rotation.
    /// </summary>
    private static bool Same(Look? a, Look? b)
        => a is { } l && b is { } r
            ? l.Model == r.Model
            && Vector3.DistanceSquared(l.Position, r.Position) < 1e-6f
            && MathF.Abs(Quaternion.Dot(l.Orientation, r.Orientation)) > 0.999999f
            : !a.HasValue && !b.HasValue;

    // The entities whose shown state no longer matches what they were, nearest to the given point first.
    public JsonArray Items(Vector3 around, int max = 600)
    {
        List<(float distance, JsonObject item)> changed = [];
        foreach (var (entity, track) in _tracked)
        {
            Look? shown = LookOf(entity);
            if (Same(track.Before, shown))
                continue;
            JsonObject item = new() { ["k"] = track.Key };
            // Both looks cannot be null here, since Same skips that case; a deleted entity is
            // placed by its before position.
            Vector3 reference = (shown ?? track.Before)!.Value.Position;
            if (track.Before is { } before)
            {
                // The uint model hash is cast to int, so values above int.MaxValue go out negative
                // with the same bits.
                item["hm"] = (int)before.Model;
                item["hx"] = Round(before.Position.X);
                item["hy"] = Round(before.Position.Y);
                item["hz"] = Round(before.Position.Z);
            }
            if (shown is { } look)
            {
                item["m"] = (int)look.Model;
                item["x"] = Round(look.Position.X);
                item["y"] = Round(look.Position.Y);
                item["z"] = Round(look.Position.Z);
                Quaternion q = Quaternion.Normalize(look.Orientation);
                item["qx"] = Round(q.X);
                item["qy"] = Round(q.Y);
                item["qz"] = Round(q.Z);
                item["qw"] = Round(q.W);
            }
            // Squared distance sorts in the same order as distance, without a square root.
            changed.Add((Vector3.DistanceSquared(reference, around), item));
        }

        JsonArray items = new();
        // With 700 changed entities and the default max of 600, the 100 farthest are left out.
        foreach (JsonNode? item in changed.OrderBy(i => i.distance).Take(max).Select(i => i.item))
            items.Add(item);
        return items;
    }

    /// <summary>
    /// Four decimals, rounding halves away from zero: 12.345678 becomes 12.3457.
    /// </summary>
    private static double Round(float value) => Math.Round((double)value, 4, MidpointRounding.AwayFromZero);
}
