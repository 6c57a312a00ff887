#nullable enable

using System;
using System.Collections.Generic;
using System.Linq;
using NodeRunner.Data.Maps;

namespace NodeRunner.Editor;

/// <summary>
/// Which interior room each of a batch of objects lives in, as one undoable step.
/// </summary>
public sealed class EntityRoomEdit : IEdit
{
    private readonly MapLibrary _library;
    private readonly MapEntity[] _placed;
    private readonly int[] _before;
    private readonly int[] _after;

    private EntityRoomEdit(MapLibrary library, MapEntity[] placed, int[] before, int[] after, string description)
    {
        _library = library;
        _placed = placed;
        _before = before;
        _after = after;
        Description = description;
    }

    public string Description { get; }
    public MapEntity Subject => _placed[^1];
    public IEnumerable<MapEntity> Entities => _placed;

    /// <summary>
    /// The objects it acts on, in the order given. The whole batch is one step,
    /// so undoing it takes it all back at once.
    /// </summary>
    public IReadOnlyList<MapEntity> Selection => _placed;

    /// <summary>The interior each now lives in, aligned with Selection.</summary>
    public IReadOnlyList<int> Rooms => _after;

    public static EntityRoomEdit Apply(MapLibrary library, IReadOnlyList<MapEntity> placed, IReadOnlyList<int> rooms, string description)
    {
        // An empty batch would leave Subject with no last element, so it is refused here along
        // with a count mismatch.
        if (placed.Count == 0 || rooms.Count != placed.Count)
            throw new ArgumentException("One room per object expected.", nameof(rooms));

        // Old rooms are read before Redo runs, so undo returns each object to where it stood
        // before this step.
        int[] before = placed.Select(static p => p.InteriorRoom).ToArray();
        // Both lists are copied, so later changes to the caller's lists do not alter what undo and
        // redo replay.
        var edit = new EntityRoomEdit(library, placed.ToArray(), before, rooms.ToArray(), description);
        edit.Redo();
        return edit;
    }

    public void Undo()
    {
        // Runs backwards, so if an object appears twice, its first recorded room is the one left
        // standing.
        for (int i = _placed.Length - 1; i >= 0; i--)
            _library.SetEntityRoom(_placed[i], _before[i]);
    }

    public void Redo()
    {
        for (int i = 0; i < _placed.Length; i++)
            _library.SetEntityRoom(_placed[i], _after[i]);
    }
}
