using NodeRunner.Data.Maps;

namespace NodeRunner.Editor;

/// <summary>
/// New objects added to one map, as one undoable step. Undo hides them by the deleted flag rather
/// than removing them, so Redo shows the same instances again.
/// </summary>
public sealed class AddEdit : IEdit
{
    private readonly MapLibrary _library;
    private readonly MapEntity[] _added;

    private AddEdit(MapLibrary library, MapEntity[] added, string description)
    {
        _library = library;
        _added = added;
        Description = description;
    }

    public string Description { get; }
    public MapEntity? Subject => _added.Length > 0 ? _added[^1] : null;
    public IEnumerable<MapEntity> Entities => _added;
    public IReadOnlyList<MapEntity> Selection => _added;

    /// <summary>Adds the objects to <paramref name="map"/> and records the step.</summary>
    public static AddEdit Apply(MapLibrary library, MapData map, IReadOnlyList<MapEntity> entities, string description)
    {
        foreach (MapEntity entity in entities)
            library.AddEntity(map, entity);
        return new AddEdit(library, entities.ToArray(), description);
    }

    public void Undo() => _library.SetDeleted(_added, true);
    public void Redo() => _library.SetDeleted(_added, false);
}
