namespace NodeRunner.Editor;

using System.Numerics;
using NodeRunner.Data.Maps;

/// <summary>Building a new interior from its name — the archetype, its file, and the instance — in
/// one undoable step.</summary>
/// <remarks>Undo and redo flip the instance's deleted flag rather than removing or re-adding it.</remarks>
public sealed class InteriorCreateEdit : IEdit, IInteriorEdit
{
    readonly MapLibrary _library;

    InteriorCreateEdit(MapLibrary library, string name, MapEntity instance, string description)
    {
        _library = library; Name = name; Interior = instance; Description = description;
    }

    public string Name { get; }
    public MapEntity Interior { get; }
    public string Description { get; }
    public MapEntity Subject => Interior;
    public IEnumerable<MapEntity> Entities => [Interior];
    public IReadOnlyList<MapEntity> Selection => [Interior];

    /// <summary><paramref name="name"/> must be valid — see <see cref="InteriorCreation.IsValidName"/>.</summary>
    public static InteriorCreateEdit Apply(MapLibrary library, MapData map, string name,
        Vector3 position, Quaternion orientation, string description)
    {
        if (!InteriorCreation.IsValidName(name)) throw new ArgumentException("Invalid interior name.", nameof(name));
        var archetype = InteriorCreation.NewArchetype(name);
        // The archetype and its file are added before the instance so the instance's hash has an
        // archetype to resolve to; undo only marks the instance deleted and leaves this archetype
        // in the library.
        library.AddInteriorArchetype(archetype, InteriorCreation.ArchetypeFile(name));
        // A new archetype always uses the default distance; the duplicate path reads the copy's
        // own.
        var instance = InteriorCreation.NewInstance(archetype.NameHash, position, orientation, InteriorCreation.DefaultLodDistance);
        library.AddEntity(map, instance);
        return new InteriorCreateEdit(library, name, instance, description);
    }

    /// <summary>
    /// Undo and redo touch only the instance's deleted flag and keep the same entity object, so its
    /// Guid and references survive a round trip.
    /// </summary>
    public void Undo() => _library.SetDeleted([Interior], deleted: true);
    public void Redo() => _library.SetDeleted([Interior], deleted: false);
}

/// <summary>Making a placeable copy of an existing interior archetype — the copy, and the instance
/// of it. The source is untouched.</summary>
public sealed class InteriorDuplicateEdit : IEdit, IInteriorEdit
{
    readonly MapLibrary _library;

    InteriorDuplicateEdit(MapLibrary library, uint sourceHash, string name, MapEntity instance, string description)
    {
        _library = library; SourceHash = sourceHash; Name = name; Interior = instance; Description = description;
    }

    /// <summary>The hash of the archetype the copy was made from.</summary>
    public uint SourceHash { get; }
    public string Name { get; }
    public MapEntity Interior { get; }
    public string Description { get; }
    public MapEntity Subject => Interior;
    public IEnumerable<MapEntity> Entities => [Interior];
    public IReadOnlyList<MapEntity> Selection => [Interior];

    /// <summary>The instance takes its drawing distance from the copy — see
    /// <see cref="InteriorCreation.InstanceLodDistance"/> — and is placed at <paramref name="position"/>.</summary>
    public static InteriorDuplicateEdit Apply(MapLibrary library, MapData map, uint sourceHash,
        string name, Vector3 position, Quaternion orientation, string description)
    {
        // Checked before DuplicateInterior so a bad name adds nothing to the library.
        if (!InteriorCreation.IsValidName(name)) throw new ArgumentException("Invalid interior name.", nameof(name));
        // The copy's file path comes from the new name, not the source's.
        var archetype = library.DuplicateInterior(sourceHash, name, InteriorCreation.ArchetypeFile(name));
        var instance = InteriorCreation.NewInstance(
            archetype.NameHash, position, orientation, InteriorCreation.InstanceLodDistance(archetype));
        library.AddEntity(map, instance);
        return new InteriorDuplicateEdit(library, sourceHash, name, instance, description);
    }

    /// <summary>
    /// As for creation, the copied archetype stays in the library after undo; only the instance is
    /// flagged.
    /// </summary>
    public void Undo() => _library.SetDeleted([Interior], deleted: true);
    public void Redo() => _library.SetDeleted([Interior], deleted: false);
}
