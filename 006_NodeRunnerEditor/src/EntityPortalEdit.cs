/*
 * Records moving a batch of map entities to new room and portal places as one undoable step. Apply
 * checks that there is exactly one target per entity, the constructor captures each entity's
 * current InteriorRoom and InteriorPortal, and Redo then runs at once so the change takes effect.
 * Redo writes the targets in order through SetEntityPlace, and Undo writes the captured places
 * back in reverse order.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Linq;
using NodeRunner.Data.Maps;

namespace NodeRunner.Editor;

/// <summary>
/// Where a batch of objects stands relative to the room and portal that hold it.
/// Grouped into one step.
/// </summary>
public sealed class EntityPortalEdit : IEdit
{
    private readonly MapLibrary _library;
    private readonly MapEntity[] _placed;
    private readonly (int Room, int Portal)[] _before;
    private readonly (int Room, int Portal)[] _after;

    private EntityPortalEdit(MapLibrary library, MapEntity[] placed, (int Room, int Portal)[] after, string description)
    {
        _library = library;
        _placed = placed;
        // Captured in the constructor, which Apply calls before Redo, so these are the places the
        // entities held before the change.
        _before = placed.Select(static p => (p.InteriorRoom, p.InteriorPortal)).ToArray();
        _after = after;
        Description = description;
    }

    public string Description { get; }
    public MapEntity Subject => _placed[^1];
    public IEnumerable<MapEntity> Entities => _placed;
    public IReadOnlyList<MapEntity> Selection => _placed;

    /// <summary>Each object's new spot, aligned with Selection.</summary>
    public IReadOnlyList<(int Room, int Portal)> Places => _after;

    public static EntityPortalEdit Apply(MapLibrary library, IReadOnlyList<MapEntity> placed,
                                         IReadOnlyList<(int Room, int Portal)> places, string description)
    {
        // An empty batch is rejected as well as a mismatched one, since Subject reads the last
        // entity; for example, 3 entities with 2 places throws.
        if (placed.Count == 0 || places.Count != placed.Count)
            throw new ArgumentException("One place per object expected.", nameof(places));

        var edit = new EntityPortalEdit(library, placed.ToArray(), places.ToArray(), description);
        edit.Redo();
        return edit;
    }

    public void Undo()
    {
        for (int i = _placed.Length - 1; i >= 0; i--)
            _library.SetEntityPlace(_placed[i], _before[i].Room, _before[i].Portal);
    }

    public void Redo()
    {
        for (int i = 0; i < _placed.Length; i++)
            _library.SetEntityPlace(_placed[i], _after[i].Room, _after[i].Portal);
    }
}
