using NodeRunner.Data.Maps;

namespace NodeRunner.Editor;

/// <summary>
/// An undoable change that gives map entities new guids, one guid per
/// entity.
/// </summary>
public sealed class GuidEdit : IEdit {
    private readonly MapEntity[] _entities;
    private readonly uint[] _before;
    /// <summary>
    /// The guids assigned when this was created,  kept whether or not
    /// the change is currently applied, so reporting what was given
    /// still works once the change has been undone.
    /// </summary>
    public IReadOnlyList<uint> Guids { get; }

    /// <summary>
    /// Entities, old guids and new guids are parallel arrays, matched by index.
    /// </summary>
    private GuidEdit(MapEntity[] entities, uint[] before, uint[] after, string description) {
        _entities = entities;
        _before = before;
        Guids = after;
        Description = description;
    }

    public string Description { get; }
    /// <summary>
    /// The last entity of the batch stands for the whole edit.
    /// </summary>
    public MapEntity Subject => _entities[^1];
    public IEnumerable<MapEntity> Entities => _entities;
    public IReadOnlyList<MapEntity> Selection => _entities;

    /// <summary>
    /// Assigns one guid per entity, at once for all of them, as one
    /// undoable change.
    /// </summary>
    public static GuidEdit Apply(IReadOnlyList<MapEntity> entities, IReadOnlyList<uint> guids, string description) {
        // An empty batch or a mismatched count is rejected before anything changes, so no entity
        // is left half updated.
        if (entities.Count == 0 || entities.Count != guids.Count) {
            throw new ArgumentException("One new guid per object.", nameof(guids));
        }
        // The old guids are read before Redo runs, so Undo can restore them. The arrays are
        // copied, so later changes to the caller's lists do not affect the edit.
        GuidEdit edit = new([.. entities], [.. entities.Select(e => e.Guid)], [.. guids], description);
        edit.Redo();
        return edit;
    }

    public void Undo() {
        for (int i = 0; i < _entities.Length; i++) _entities[i].SetGuid(_before[i]);
    }

    public void Redo() {
        for (int i = 0; i < _entities.Length; i++) _entities[i].SetGuid(Guids[i]);
    }
}
