using NodeRunner.Data.Maps;

namespace NodeRunner.Editor;

/// <summary>
/// Objects of an interior moved into one of its entity sets (or back to the interior's own objects
/// for a negative index), as one undoable step. The library puts a replacement definition in place
/// and hides the old one; undo hides the replacements and shows the old ones again.
/// </summary>
public sealed class EntitySetMoveEdit : IEdit, IInteriorEdit
{
    private readonly MapLibrary _library;
    private readonly MapEntity[] _old;
    private readonly MapEntity[] _new;

    private EntitySetMoveEdit(MapLibrary library, MapEntity[] old, MapEntity[] moved, int setIndex, string description)
    {
        _library = library;
        _old = old;
        _new = moved;
        SetIndex = setIndex;
        Description = description;
    }

    public string Description { get; }
    public MapEntity Interior => _new[^1].Interior!;
    public MapEntity? Subject => _new[^1];
    public IEnumerable<MapEntity> Entities => _new;
    public IReadOnlyList<MapEntity> Selection => _new;

    /// <summary>The objects as they were placed before the move, in the order given.</summary>
    public IReadOnlyList<MapEntity> OldPlaced => _old;

    /// <summary>The set they went to; negative for the interior's own objects.</summary>
    public int SetIndex { get; }

    public static EntitySetMoveEdit Apply(MapLibrary library, IReadOnlyList<MapEntity> placed, int setIndex, string description)
    {
        if (placed.Count == 0)
            throw new ArgumentException("Nothing to move.", nameof(placed));
        var moved = placed.Select(p => library.MoveToEntitySet(p, setIndex)).ToArray();
        return new EntitySetMoveEdit(library, placed.ToArray(), moved, setIndex, description);
    }

    public void Undo()
    {
        _library.SetDeleted(Copies(_new), true, countAsDeleted: false);
        _library.SetDeleted(Copies(_old), false, countAsDeleted: false);
    }

    public void Redo()
    {
        _library.SetDeleted(Copies(_old), true, countAsDeleted: false);
        _library.SetDeleted(Copies(_new), false, countAsDeleted: false);
    }

    // Every placed copy of each object's definition, in all the placements of the interior.
    private static IEnumerable<MapEntity> Copies(IEnumerable<MapEntity> placed) =>
        placed.SelectMany(p => p.Definition is { } d ? d.Copies : [p]);
}
