/*
 * Records one change to an interior's entity sets, made through the library and keyed by the
 * interior's archetype hash. Create and Rename make the change at once and return the edit. Undo
 * and Redo then branch on whether a set was created. A creation keeps that same set instance, so
 * Undo removes it and Redo adds it back. A rename keeps the index with the old and new name
 * hashes.
 */
namespace NodeRunner.Editor;

using NodeRunner.Data.Maps;

/// <summary>Create or rename one <see cref="InteriorEntitySet"/> on a named
/// interior. Undo is exact either way: creating removes the set again, and
/// renaming restores the old hash.</summary>
public sealed class EntitySetEdit : IEdit, IInteriorEdit
{
    readonly MapLibrary _library;
    /// <summary>
    /// Non-null only for a creation, and it is also the flag that picks the branch in Undo and
    /// Redo.
    /// </summary>
    readonly InteriorEntitySet? _created;
    readonly int _index;
    readonly uint _oldName, _newName;

    EntitySetEdit(MapLibrary library, MapEntity interior,
        InteriorEntitySet? created, int index,
        uint oldName, uint newName, string description)
    {
        _library = library;
        Interior = interior;
        _created = created;
        _index = index;
        _oldName = oldName;
        _newName = newName;
        Description = description;
    }

    public MapEntity Interior { get; }
    public string Description { get; }

    public MapEntity? Subject => Interior;
    public IEnumerable<MapEntity> Entities => [];

    public bool IsCreation => _created != null;
    public int Index => _index;
    public uint NewName => _newName;

    public static EntitySetEdit Create(MapLibrary library, MapEntity interior,
        uint nameHash, string description)
    {
        InteriorEntitySet set = new(nameHash, []);
        library.AddEntitySet(interior.ArchetypeHash, set);
        // Index -1 and old name 0 fill unused slots; the creation branches never read them.
        return new EntitySetEdit(library, interior, set, -1, 0, nameHash, description);
    }

    public static EntitySetEdit Rename(MapLibrary library, MapEntity interior,
        int index, uint nameHash, string description)
    {
        // The old hash is read before the library rename so that Undo can put it back.
        uint old = interior.EntitySets[index].NameHash;
        library.RenameEntitySet(interior.ArchetypeHash, index, nameHash);
        return new EntitySetEdit(library, interior, null, index, old, nameHash, description);
    }

    public void Undo()
    {
        if (_created != null)
            _library.RemoveEntitySet(Interior.ArchetypeHash, _created);
        else
            _library.RenameEntitySet(Interior.ArchetypeHash, _index, _oldName);
    }

    public void Redo()
    {
        if (_created != null)
            _library.AddEntitySet(Interior.ArchetypeHash, _created);
        else
            _library.RenameEntitySet(Interior.ArchetypeHash, _index, _newName);
    }
}
