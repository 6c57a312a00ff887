#nullable enable

using System;
using NodeRunner.Data.Maps;

namespace NodeRunner.Editor;

/// <summary>
/// A change to a layout's rooms or portals, kept as the two layouts it went
/// between. Undo and redo put the whole layout back.
/// </summary>
public sealed class InteriorLayoutEdit : IEdit, IInteriorEdit
{
    private MapLibrary _library;
    private InteriorLayout _before;
    private InteriorLayout _after;

    public InteriorLayoutEdit(MapLibrary library, MapEntity interior,
                              InteriorLayout before, InteriorLayout after,
                              string description, bool isPortal, int index, bool added)
    {
        _library = library;
        _before = before;
        _after = after;
        Interior = interior;
        Description = description;
        IsPortal = isPortal;
        Index = index;
        Added = added;
    }

    public MapEntity Interior { get; }
    public string Description { get; }
    public MapEntity? Subject => Interior;
    public System.Collections.Generic.IEnumerable<MapEntity> Entities =>
        Array.Empty<MapEntity>();

    /// <summary>True when a portal changed, false when a room did.</summary>
    public bool IsPortal { get; }

    /// <summary>Where the room or portal changed.</summary>
    public int Index { get; }

    /// <summary>True when the layout grew a room or portal, false when it lost one.</summary>
    public bool Added { get; }

    /// <summary>The layout as this change left it, for the edits that follow.</summary>
    public InteriorLayout After => _after;

    /// <summary>
    /// Records the change made by mutating the layout once. The number comes back
    /// from the mutation so the edit knows where the value now stands.
    /// </summary>
    public static InteriorLayoutEdit Apply(MapLibrary library, MapEntity interior,
                                           Func<int> change, string description,
                                           bool isPortal, bool added)
    {
        // The layout is read before and after the change runs; the change must mutate the library,
        // or both snapshots match and undo does nothing.
        InteriorLayout before = library.GetLayout(interior.ArchetypeHash);
        // The returned number becomes Index, the place where the room or portal was added or
        // removed.
        int index = change();
        InteriorLayout after = library.GetLayout(interior.ArchetypeHash);

        return new InteriorLayoutEdit(library, interior, before, after,
                                      description, isPortal, index, added);
    }

    /// <summary>
    /// Undo and redo replace the whole layout, so a later edit to the same interior must be undone
    /// first or it will be overwritten.
    /// </summary>
    public void Undo() => _library.SetLayout(Interior.ArchetypeHash, _before);
    public void Redo() => _library.SetLayout(Interior.ArchetypeHash, _after);
}
