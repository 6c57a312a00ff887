using NodeRunner.Data.Maps;

namespace NodeRunner.Editor;

/// <summary>Modifie un portail d'un intérieur.</summary>
public sealed class PortalEdit : IEdit, IInteriorEdit
{
    private readonly MapLibrary _library;
    private readonly InteriorPortal _before;
    private readonly InteriorPortal _after;

    public PortalEdit(MapLibrary library, MapEntity interior, int index, InteriorPortal before, InteriorPortal after, string description)
    {
        _library = library;
        _before = before;
        _after = after;
        Interior = interior;
        Index = index;
        Description = description;
    }

    /// <summary>L'entité d'intérieur.</summary>
    public MapEntity Interior  { get; }
    /// <summary>Le portail résultant de la modification.</summary>
    public InteriorPortal After => _after;
    public int Index           { get; }
    public string Description  { get; }

    /// <summary>L'intérieur modifié.</summary>
    public MapEntity Subject => Interior;

    /// <summary>Une modification d'intérieur ne touche aucune entité prise isolément.</summary>
    public IEnumerable<MapEntity> Entities => [];

    /// <summary>Applique la modification.</summary>
    /// <param name="after">Le portail modifié.</param>
    /// <param name="description">Description affichée pour l'annulation de l'opération.</param>
    public static PortalEdit Apply(MapLibrary library, MapEntity interior, int index, InteriorPortal after, string description)
    {
        // An unknown interior throws before anything is modified. In that case no edit object
        // exists to undo.
        Archetype archetype = library.GetArchetype(interior.ArchetypeHash)
                              ?? throw new ArgumentException("Unknown interior.", nameof(interior));
        // The prior portal is captured before the write on the next line. Swapping these two lines
        // would make Undo restore the new value.
        InteriorPortal before = archetype.InteriorPortals[index];

        // Unlike RoomEdit, the first application writes directly rather than through Redo. Any
        // change to Redo must be mirrored here.
        library.SetPortal(interior.ArchetypeHash, index, after);
        return new PortalEdit(library, interior, index, before, after, description);
    }

    /// <summary>Restaure le portail d'avant modification.</summary>
    public void Undo() => _library.SetPortal(Interior.ArchetypeHash, Index, _before);

    /// <summary>Rejoue la modification.</summary>
    public void Redo() => _library.SetPortal(Interior.ArchetypeHash, Index, _after);
}
