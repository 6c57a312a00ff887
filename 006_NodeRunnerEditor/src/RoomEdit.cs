using NodeRunner.Data.Maps;

namespace NodeRunner.Editor;

/// <summary>Modifie une pièce de l'intérieur. Ses portails l'accompagnent.</summary>
public sealed class RoomEdit : IEdit, IInteriorEdit
{
    private readonly MapLibrary _library;
    private readonly InteriorRoom _before;
    private readonly InteriorRoom _after;

    /// <param name="portals">Les portails à changer en même temps que la pièce ; vides, aucun ne change.</param>
    public RoomEdit(MapLibrary library, MapEntity interior, int index, InteriorRoom before, InteriorRoom after, string description,
                    IReadOnlyList<PortalChange>? portals = null)
    {
        _library = library;
        _before = before;
        _after = after;
        Portals = portals ?? [];
        Interior = interior;
        Index = index;
        Description = description;
    }

    /// <summary>Les portails changés avec la pièce ; vides, aucun ne change.</summary>
    public IReadOnlyList<PortalChange> Portals { get; }

    /// <summary>L'entité d'intérieur.</summary>
    public MapEntity Interior   { get; }
    /// <summary>Le contenu de la pièce résultant de la modification.</summary>
    public InteriorRoom After  => _after;
    public int Index            { get; }
    public string Description   { get; }

    /// <summary>L'intérieur modifié.</summary>
    public MapEntity Subject => Interior;

    /// <summary>Une modification d'intérieur ne touche aucune entité prise isolément.</summary>
    public IEnumerable<MapEntity> Entities => [];

    /// <summary>Applique la modification.</summary>
    public static RoomEdit Apply(MapLibrary library, MapEntity interior, int index, InteriorRoom after, string description,
                                 IReadOnlyList<(int Index, InteriorPortal Before)>? portals = null)
    {
        // An interior whose archetype is not in the library cannot be edited. An out-of-range
        // index throws from the list indexer before any change is made.
        Archetype archetype = library.GetArchetype(interior.ArchetypeHash)
                              ?? throw new ArgumentException("Unknown interior.", nameof(interior));
        InteriorRoom before = archetype.InteriorRooms[index];

        // Each portal's current value is read before Redo runs, so these snapshots precede the
        // change. The caller's Before value becomes the state that Redo writes.
        List<PortalChange> changes = [.. (portals ?? [])
            .Select(p => new PortalChange(p.Index, archetype.InteriorPortals[p.Index], p.Before))];

        RoomEdit edit = new(library, interior, index, before, after, description, changes);
        // Apply performs the change through Redo, so the first application and every replay follow
        // the same code path.
        edit.Redo();
        return edit;
    }

    /// <summary>Restaure la pièce avant modification, ses portails compris.</summary>
    public void Undo()
    {
        // The room is restored before its portals, the reverse of nothing: both steps write
        // independent slots keyed by index.
        _library.SetRoom(Interior.ArchetypeHash, Index, _before);
        // Portals whose PortalChange list is empty are left untouched by both Undo and Redo.
        foreach (PortalChange portal in Portals)
            _library.SetPortal(Interior.ArchetypeHash, portal.Index, portal.Before);
    }

    /// <summary>Rejoue la modification.</summary>
    public void Redo()
    {
        _library.SetRoom(Interior.ArchetypeHash, Index, _after);
        foreach (PortalChange portal in Portals)
            _library.SetPortal(Interior.ArchetypeHash, portal.Index, portal.After);
    }
}
