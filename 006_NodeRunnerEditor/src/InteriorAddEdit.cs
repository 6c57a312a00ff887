using NodeRunner.Data.Maps;

namespace NodeRunner.Editor;

/// <summary>
/// New objects added to an interior type, as one undoable step: each definition goes to the
/// interior's archetype and to every loaded placement of it. Undo hides the definitions and their
/// copies, Redo shows the same ones again.
/// </summary>
public sealed class InteriorAddEdit : IEdit, IInteriorEdit
{
    private readonly MapLibrary _library;
    private readonly MapEntity[] _placed;

    private InteriorAddEdit(MapLibrary library, MapEntity interior, MapEntity[] placed, string description)
    {
        _library = library;
        Interior = interior;
        _placed = placed;
        Description = description;
    }

    public string Description { get; }
    public MapEntity Interior { get; }
    public MapEntity? Subject => _placed.Length > 0 ? _placed[^1] : Interior;
    public IEnumerable<MapEntity> Entities => _placed;

    /// <summary>The added objects as placed in <see cref="Interior"/>, in the order given.</summary>
    public IReadOnlyList<MapEntity> Selection => _placed;

    public static InteriorAddEdit Apply(MapLibrary library, MapEntity interior, IReadOnlyList<MapEntity> definitions, string description)
    {
        var placed = definitions.Select(d => library.AddToInterior(interior, d)).ToArray();
        return new InteriorAddEdit(library, interior, placed, description);
    }

    // SetDeleted flags each placed object's definition too; the copies in other placements of the
    // interior follow through the definition's list.
    public void Undo() => _library.SetDeleted(All(), true);
    public void Redo() => _library.SetDeleted(All(), false);

    private IEnumerable<MapEntity> All() => _placed.SelectMany(p => p.Definition is { } d ? d.Copies : [p]);
}
