/*
 * Swaps the archetype hash on a group of map objects as one undoable step. Apply checks every
 * object, records each current hash, then runs Redo once, so the change is already in effect when
 * the edit is returned. Undo writes each recorded hash back to its own object by position, while
 * Redo writes the single new hash to all of them.
 */
namespace NodeRunner.Editor;

using NodeRunner.Data.Maps;

/// <summary>
/// Replaces objects' archetype in place. Undo restores each object's own.
/// </summary>
public sealed class ArchetypeEdit : IEdit
{
    readonly MapEntity[] _entities;
    /// <summary>
    /// Parallel to _entities: slot i holds the hash object i had before Apply, so both arrays must
    /// keep the same order and length.
    /// </summary>
    readonly uint[] _before;

    ArchetypeEdit(MapEntity[] entities, uint[] before, uint after, string description)
    {
        _entities = entities;
        _before = before;
        Archetype = after;
        Description = description;
    }

    public string Description { get; }
    /// <summary>
    /// The last object in the selection; Apply rejects an empty list, so _entities[^1] always has
    /// an element.
    /// </summary>
    public MapEntity Subject => _entities[^1];
    public IEnumerable<MapEntity> Entities => _entities;
    public IReadOnlyList<MapEntity> Selection => _entities;
    public uint Archetype { get; }

    /// <summary>Not for objects inside an interior, interiors themselves, or deleted objects.</summary>
    public static bool CanChange(MapEntity entity) =>
        entity.Interior == null && !entity.IsInterior && !entity.IsDeleted;

    public static ArchetypeEdit Apply(IReadOnlyList<MapEntity> entities, uint archetypeHash,
        string description)
    {
        // An empty list, or a single object that fails CanChange, rejects the whole batch before
        // anything is changed.
        if (entities.Count == 0 || entities.Any(e => !CanChange(e)))
            throw new ArgumentException("Objects whose type cannot be changed.", nameof(entities));
        ArchetypeEdit edit = new(entities.ToArray(), entities.Select(e => e.ArchetypeHash).ToArray(),
            archetypeHash, description);
        edit.Redo();
        return edit;
    }

    public void Undo()
    {
        for (int i = 0; i < _entities.Length; i++)
            _entities[i].SetArchetype(_before[i]);
    }

    public void Redo()
    {
        foreach (MapEntity entity in _entities)
            entity.SetArchetype(Archetype);
    }
}
