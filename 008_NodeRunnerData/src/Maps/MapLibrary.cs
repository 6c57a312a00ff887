using System.Buffers.Binary;
using System.Collections.Concurrent;
using NodeRunner.Data.FileSystem;
using NodeRunner.Data.Hashing;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace NodeRunner.Data.Maps;

/// <summary>
/// The game's world library: every object type (from the YTYP files) and every map (from the
/// YMAP files), with the parent-child relationships that allow LOD swapping.
/// </summary>
public sealed class MapLibrary
{
    public const float CellSize = 100f;

    /// <summary>
    /// A map object without LOD parent drawn from further than this is listed among the <see cref="FarRoots"/>.
    /// </summary>
    public const float NearRootDistance = 1000f;

    /// <summary>
    /// (Interior) A window viewed from the outside (the end of a corridor) counts as "outside" up to this
    /// margin beyond the extent of the interior's portals.
    /// </summary>
    private const float WindowViewMargin = 100f;

    /// <summary>All the maps of the library, in reading order.</summary>
    public IReadOnlyList<MapData> Maps => _maps;

    /// <summary>The anomalies met while reading: a map asset that could not be read, etc.</summary>
    public List<string> Errors { get; } = [];

    /// <summary>The number of object types known.</summary>
    public int ArchetypeCount => _archetypes.Count;

    /// <summary>How many of the object types come from loose files.</summary>
    public int LooseArchetypeCount => _archetypeFiles.Values.Count(GameContent.IsLooseFile);

    /// <summary>The object types defined in the game's library files.</summary>
    public HashSet<uint> LibraryArchetypes()
    {
        var hashes = new HashSet<uint>();
        foreach (var hash in _archetypeFiles.Where(p => GameContent.IsLibraryFile(p.Value)).Select(p => p.Key))
        {
            hashes.Add(hash);
        }

        return hashes;
    }

    /// <summary>The hash of every object type of the library (for the saved maps diagnostics).</summary>
    public HashSet<uint> GetArchetypeHashes() => _archetypes.Keys.ToHashSet();

    /// <summary>
    /// Hash over the original maps and the object types that do not come from loose files: what the game
    /// actually ships, custom maps and editor saves excluded.
    /// </summary>
    public string ContentFingerprint()
    {
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        byte[] word = new byte[4];
        void AppendWord(uint value)
        {
            BinaryPrimitives.WriteUInt32LittleEndian(word, value);
            hash.AppendData(word);
        }

        // The order does not depend on reading order: maps are sorted by name hash, then by
        // lower-cased file name with an ordinal comparison, so the same content always gives the
        // same fingerprint.
        foreach (var (map, path) in _maps
            .Where(m => !m.IsCustom && !m.IsSaved)
            .Select(m => (Map: m, Name: Path.GetFileName(m.FilePath ?? "").ToLowerInvariant()))
            .OrderBy(m => m.Map.NameHash).ThenBy(m => m.Name, StringComparer.Ordinal))
        {
            AppendWord(map.NameHash);
            // The path bytes are written with no length prefix. The word that follows is the
            // entity count.
            hash.AppendData(Encoding.UTF8.GetBytes(path));
            // Objects with a negative source index are left out. Only objects read from the file
            // count, sorted back into file order.
            var entities = map.Entities.Where(e => e.SourceIndex >= 0).OrderBy(e => e.SourceIndex).ToList();
            AppendWord((uint)entities.Count);
            foreach (var entity in entities)
            {
                AppendWord(entity.ArchetypeHash);
            }
        }

        // An object type with no recorded file is counted as shipped content.
        foreach (var key in _archetypes.Keys.Where(k =>
                     !_archetypeFiles.TryGetValue(k, out var file) || !GameContent.IsLooseFile(file))
                     .Order())
        {
            AppendWord(key);
        }

        // Only the first 16 hex digits, that is the first 8 bytes of the SHA-256, are kept.
        return Convert.ToHexString(hash.GetHashAndReset())[..16];
    }

    /// <summary>The hash of every interior.</summary>
    public HashSet<uint> GetInteriorArchetypeHashes() =>
        _archetypes.Values
            .Where(a => a.Kind == ArchetypeKind.Interior)
            .Select(a => a.NameHash)
            .ToHashSet();

    /// <summary>The number of placed objects of the library.</summary>
    public int EntityCount { get; private set; }

    /// <summary>The archetype of a hash, when known.</summary>
    public Archetype? GetArchetype(uint nameHash)
    {
        return _archetypes.GetValueOrDefault(nameHash);
    }

    /// <summary>The interiors whose entity sets include a set by its hash.</summary>
    public List<uint> FindEntitySetInteriors(uint setHash) =>
        _archetypes.Values
            .Where(a => a.InteriorEntitySets.Any(s => s.NameHash == setHash))
            .Select(a => a.NameHash)
            .ToList();

    /// <summary>The file that defines an object type, when known.</summary>
    public string? GetArchetypeFile(uint nameHash)
    {
        return _archetypeFiles.GetValueOrDefault(nameHash);
    }

    /// <summary>The interiors defined in a file.</summary>
    public List<Archetype> InteriorsInFile(string path)
    {
        return _archetypeFiles
            .Where(f => string.Equals(f.Value, path, StringComparison.OrdinalIgnoreCase))
            .Select(f => GetArchetype(f.Key))
            .OfType<Archetype>()
            .Where(a => a.Kind == ArchetypeKind.Interior)
            .ToList();
    }

    /// <summary>
    /// The maximum distance from which an object is drawn: the object's own limit, or the limit of its type.
    /// </summary>
    public float DrawDistance(MapEntity entity)
    {
        // A limit of zero or less on the object means it uses its type's limit. It is 0 when the
        // type is unknown.
        return entity.LodDistance > 0 ? entity.LodDistance : GetArchetype(entity.ArchetypeHash)?.LodDistance ?? 0f;
    }

    /// <summary>
    /// The objects without LOD parent that are drawn from beyond <see cref="NearRootDistance"/>.
    /// </summary>
    public IReadOnlyList<MapEntity> FarRoots => _farRoots;

    /// <summary>The (non deleted) objects close to <paramref name="center"/> (XY plane), inside <paramref name="radius"/>.</summary>
    public IEnumerable<MapEntity> EntitiesAround(Vector2 center, float radius)
    {
        // The square of cells covering the circle. Cells are 100 units wide, so radius 150 around
        // (0, 0) scans cells -2..1 on each axis, 16 cells. The exact distance test below then
        // drops the corners of that square.
        var (minCell, maxCell) = (CellOf(center - new Vector2(radius)), CellOf(center + new Vector2(radius)));
        float radiusSquared = radius * radius;

        for (int cy = minCell.cy; cy <= maxCell.cy; cy++)
        for (int cx = minCell.cx; cx <= maxCell.cx; cx++)
        {
            if (!_cells.TryGetValue((cx, cy), out List<MapEntity>? cell)) continue;
            foreach (MapEntity entity in cell)
            {
                // Only X and Y count. Height is ignored, so objects stacked far above or below the
                // point are still returned.
                if (!entity.IsDeleted && Vector2.DistanceSquared(new(entity.Position.X, entity.Position.Y), center) <= radiusSquared)
                    yield return entity;
            }
        }
    }

    /// <summary>
    /// The objects' structure version: it moves when an object is deleted or restored (the LOD swaps
    /// must be recomputed then).
    /// </summary>
    public int StructureVersion { get; private set; }

    /// <summary>How many objects are currently deleted, objects of the interiors' entity sets included.</summary>
    public int DeletedCount { get; private set; }

    /// <summary>
    /// Only marks the objects as deleted (or restores them): the removal in bulk updates the structure once,
    /// not for each object.
    /// </summary>
    public void SetDeleted(IEnumerable<MapEntity> entities, bool deleted, bool countAsDeleted = true)
    {
        foreach (MapEntity entity in entities)
        {
            // The count moves only on a real change of state. With countAsDeleted false the flag
            // still changes but the count does not, which MoveToEntitySet uses for the definitions
            // it replaces.
            if (entity.IsDeleted != deleted && countAsDeleted) DeletedCount += deleted ? 1 : -1;
            entity.IsDeleted = deleted;
            if (entity.Definition is { } definition) definition.IsDeleted = deleted;
        }

        // The version moves once per call, even when nothing changed or the list was empty.
        StructureVersion++;
    }

    /// <summary>
    /// Adds an object of the interior's own archetype at a position in the interior's coordinates, to the
    /// archetype's model and to every loaded placement of the interior: the returned object is the one
    /// placed in <paramref name="instance"/>, of the loaded definition instance.
    /// </summary>
    public MapEntity AddToInterior(MapEntity instance, MapEntity definition)
    {
        if (!instance.IsInterior ||
            GetArchetype(instance.ArchetypeHash) is not { Kind: ArchetypeKind.Interior } archetype)
        {
            throw new ArgumentException("Not an interior instance.", nameof(instance));
        }

        archetype.AddInteriorEntity(definition);

        MapEntity? created = null;
        // Every loaded placement of this interior type gets a copy, not only the given instance.
        // The new definition is added to the archetype first, so placements filled later get it
        // too.
        foreach (MapEntity placed in _maps.SelectMany(m => m.Entities).Where(e =>
                     e.IsInterior && e.ArchetypeHash == instance.ArchetypeHash))
        {
            var copy = definition.PlaceInside(placed);
            placed.InteriorEntities = [.. placed.InteriorEntities, copy];

            if (placed == instance) created = copy;
        }

        StructureVersion++;
        // The archetype has already been changed when this throws.
        return created ?? throw new ArgumentException("Interior instance not loaded.", nameof(instance));
    }

    /// <summary>
    /// Moves an object of an interior into an entity set (<paramref name="setIndex"/> of the interior's
    /// archetype's sets, or the interior's own objects when negative): a replacement definition is added,
    /// the old one is deleted with its copies. The returned object is the one of <paramref name="placed"/>'s instance.
    /// </summary>
    public MapEntity MoveToEntitySet(MapEntity placed, int setIndex)
    {
        if (placed.Definition is not { } definition || placed.Interior is not { } instance ||
            GetArchetype(instance.ArchetypeHash) is not { Kind: ArchetypeKind.Interior } archetype)
        {
            throw new ArgumentException("Not an object of an interior.", nameof(placed));
        }

        // A negative index is allowed here: it means the interior's own objects.
        if (setIndex >= archetype.InteriorEntitySets.Count)
        {
            throw new ArgumentOutOfRangeException(nameof(setIndex));
        }

        var replacement = new MapEntity
        {
            ArchetypeHash = definition.ArchetypeHash,
            Position = definition.Position,
            StoredRotation = definition.StoredRotation,
            Scale = definition.Scale,
            Flags = definition.Flags,
            Guid = definition.Guid,
            LodDistance = definition.LodDistance,
            ChildLodDistance = definition.ChildLodDistance,
            LodLevel = definition.LodLevel,
            InteriorRoom = definition.InteriorRoom,
            MovedFrom = definition,
            IsWindowView = definition.IsWindowView
        };

        if (setIndex < 0)
        {
            archetype.AddInteriorEntity(replacement);
        }
        else
        {
            archetype.InteriorEntitySets[setIndex].AddEntity(replacement);
        }

        MapEntity? created = null;
        foreach (MapEntity hostEntity in _maps.SelectMany(m => m.Entities)
                     .Where(e => e.IsInterior && e.ArchetypeHash == instance.ArchetypeHash))
        {
            var copy = replacement.PlaceInside(hostEntity);

            if (setIndex < 0)
            {
                hostEntity.InteriorEntities = [.. hostEntity.InteriorEntities, copy];
            }
            else if (setIndex < hostEntity.EntitySets.Count)
            {
                PlacedEntitySet set = hostEntity.EntitySets[setIndex];
                copy.EntitySet = set;
                set.Entities = [.. set.Entities, copy];
            }

            if (hostEntity == instance) created = copy;
        }

        // The old definition and all its copies are hidden, not removed, and are not counted as
        // user deletions. The replacement keeps a link to the old definition through MovedFrom.
        SetDeleted(definition.Copies.Append(definition), true, countAsDeleted: false);

        return created ?? throw new ArgumentException("Interior instance not loaded.", nameof(placed));
    }

    private IEnumerable<MapEntity> InteriorInstances(uint interiorHash) =>
        _maps.SelectMany(m => m.Entities).Where(e => e.IsInterior && e.ArchetypeHash == interiorHash);

    /// <summary>Adds an entity set to an interior type: each of its placed copies gets the set too.</summary>
    public void AddEntitySet(uint interiorHash, InteriorEntitySet set)
    {
        if (GetArchetype(interiorHash) is not { Kind: ArchetypeKind.Interior } archetype)
        {
            throw new ArgumentException("Not an interior.", nameof(interiorHash));
        }

        archetype.AddEntitySet(set);
        foreach (MapEntity instance in InteriorInstances(interiorHash))
        {
            instance.EntitySets = [.. instance.EntitySets, PlaceEntitySet(set, instance)];
        }

        StructureVersion++;
    }

    /// <summary>
    /// Removes an entity set from an interior type: its placed copy is removed from every placement.
    /// </summary>
    public void RemoveEntitySet(uint interiorHash, InteriorEntitySet set)
    {
        // An unknown interior or set is ignored here, while renaming throws.
        if (GetArchetype(interiorHash) is not { } archetype)
        {
            return;
        }

        // The position is taken before the set is removed, because placements hold their sets in
        // the archetype's order, index for index.
        int index = archetype.InteriorEntitySets.ToList().IndexOf(set);
        if (index < 0)
        {
            return;
        }

        archetype.RemoveEntitySet(set);
        foreach (MapEntity instance in InteriorInstances(interiorHash))
        {
            if (index < instance.EntitySets.Count)
            {
                instance.EntitySets = [.. instance.EntitySets.Where((_, i) => i != index)];
            }
        }

        StructureVersion++;
    }

    /// <summary>Renames an entity set of an interior type, in its copies and in every placement.</summary>
    public void RenameEntitySet(uint interiorHash, int index, uint nameHash)
    {
        if (GetArchetype(interiorHash) is not { } archetype ||
            index < 0 || index >= archetype.InteriorEntitySets.Count)
        {
            throw new ArgumentOutOfRangeException(nameof(index));
        }

        archetype.InteriorEntitySets[index].NameHash = nameHash;
        foreach (MapEntity instance in InteriorInstances(interiorHash))
        {
            if (index < instance.EntitySets.Count)
            {
                instance.EntitySets[index].Rename(nameHash);
            }
        }
    }

    /// <summary>The rooms and portals structure version: it moves with every edit.</summary>
    public int RoomVersion { get; private set; }

    /// <summary>
    /// Replaces a room of an interior: the rooms are shared by the interior archetype and its
    /// placements.
    /// </summary>
    public void SetRoom(uint interiorHash, int index, InteriorRoom room)
    {
        if (GetArchetype(interiorHash) is not { } archetype ||
            index < 0 || index >= archetype.InteriorRooms.Count)
        {
            throw new ArgumentOutOfRangeException(nameof(index));
        }

        archetype.SetRoom(index, room);
        RoomVersion++;
    }

    /// <summary>Replaces a portal of an interior: shared by the interior archetype and its placements.</summary>
    public void SetPortal(uint interiorHash, int index, InteriorPortal portal)
    {
        if (GetArchetype(interiorHash) is not { } archetype ||
            index < 0 || index >= archetype.InteriorPortals.Count)
        {
            throw new ArgumentOutOfRangeException(nameof(index));
        }

        archetype.SetPortal(index, portal);
        RoomVersion++;
    }

    /// <summary>
    /// Moves an object of an interior (its original definition, hence its copies too) into a room.
    /// </summary>
    public void SetEntityRoom(MapEntity placed, int room)
    {
        var definition = placed.Definition ?? throw new ArgumentException("Not an object of an interior.", nameof(placed));
        var instance = placed.Interior;
        // -1 places the object in the interior's exterior, so it is accepted.
        if (instance is null || room < -1 || room >= InteriorArchetype(instance.ArchetypeHash).InteriorRooms.Count)
        {
            throw new ArgumentOutOfRangeException(nameof(room));
        }

        // The definition is changed, so every placed copy follows it. The object keeps its portal.
        definition.SetInteriorPlace(room, definition.InteriorPortal);
        RoomVersion++;
    }

    /// <summary>
    /// Puts an object anywhere in its interior - in a room or in the exterior (<paramref name="room"/>
    /// = -1) -, attached to a portal or not (<paramref name="portal"/> = -1).
    /// </summary>
    public void SetEntityPlace(MapEntity placed, int room, int portal)
    {
        if (placed.Definition is not { } definition)
        {
            throw new ArgumentException("Not an object of an interior.", nameof(placed));
        }

        if (placed.Interior is not { } instance)
        {
            throw new ArgumentException("Not an object of an interior.", nameof(placed));
        }

        var archetype = InteriorArchetype(instance.ArchetypeHash);
        if (room < -1 || room >= archetype.InteriorRooms.Count)
        {
            throw new ArgumentOutOfRangeException(nameof(room));
        }

        if (portal < -1 || portal >= archetype.InteriorPortals.Count)
        {
            throw new ArgumentOutOfRangeException(nameof(portal));
        }

        definition.SetInteriorPlace(room, portal);
        RoomVersion++;
    }

    /// <summary>The rooms, the portals and the place of every object of an interior.</summary>
    public InteriorLayout GetLayout(uint interiorHash)
    {
        var archetype = InteriorArchetype(interiorHash);
        return new(archetype.InteriorRooms, archetype.InteriorPortals,
            [.. archetype.AllInteriorEntities.Select(e => (e, e.InteriorRoom, e.InteriorPortal))]);
    }

    /// <summary>Replaces the rooms, the portals and the objects' places of an interior, in one edit.</summary>
    public void SetLayout(uint interiorHash, InteriorLayout layout)
    {
        InteriorArchetype(interiorHash).SetLayout(layout.Rooms, layout.Portals);
        foreach (var (entity, room, portal) in layout.Places)
        {
            entity.SetInteriorPlace(room, portal);
        }

        RoomVersion++;
    }

    /// <summary>Adds a new room, returns its index.</summary>
    public int AddRoom(uint interiorHash, InteriorRoom room)
    {
        var archetype = InteriorArchetype(interiorHash);
        // A source index of -1 marks the room as created, not read from a file. Its index is the
        // new last one.
        archetype.SetLayout([.. archetype.InteriorRooms, room with { SourceIndex = -1 }], archetype.InteriorPortals);
        RoomVersion++;
        return archetype.InteriorRooms.Count - 1;
    }

    /// <summary>
    /// Removes a room: the portals linking it are removed, the rooms above it shift, and the objects of
    /// the removed room go to the smallest other room that contains them (to room 0 otherwise).
    /// </summary>
    public void RemoveRoom(uint interiorHash, int index)
    {
        var archetype = InteriorArchetype(interiorHash);
        // Room 0 cannot be removed, since it is where objects go when no other room contains them.
        if (index < 1 || index >= archetype.InteriorRooms.Count)
        {
            throw new ArgumentOutOfRangeException(nameof(index));
        }

        // Room numbers above the removed one shift down by one. Example: when room 2 is removed,
        // room 3 becomes 2, and rooms 0 to 2 keep their numbers.
        int Compact(int room) => room <= index ? room : room - 1;

        // Walking backwards keeps the remaining indices valid while each removal shifts the
        // portals above it.
        for (int i = archetype.InteriorPortals.Count - 1; i >= 0; i--)
        {
            var portal = archetype.InteriorPortals[i];
            if (portal.RoomFrom == index || portal.RoomTo == index)
            {
                RemovePortalAt(archetype, i);
            }
        }

        // Room 0 and the removed room are left out. Sorting by volume makes the first room that
        // contains an object the smallest such room.
        var deeper = archetype.InteriorRooms.Select((r, i) => (Room: r, Index: i))
            .Where(r => r.Index > 0 && r.Index != index)
            .OrderBy(r => Volume(r.Room))
            .ToList();

        foreach (var entity in archetype.AllInteriorEntities)
        {
            int room = entity.InteriorRoom;
            if (room == index)
            {
                room = deeper.FirstOrDefault(r => r.Room.Contains(entity.Position)).Room is not null
                    ? deeper.First(r => r.Room.Contains(entity.Position)).Index
                    : 0;
            }

            // Objects already in rooms below the removed one are left alone, to avoid needless
            // writes.
            if (room != entity.InteriorRoom || room > index)
            {
                entity.SetInteriorPlace(Compact(room), entity.InteriorPortal);
            }
        }

        archetype.SetLayout(
            [..archetype.InteriorRooms.Where((_, i) => i != index)],
            [..archetype.InteriorPortals.Select(p => p with { RoomFrom = Compact(p.RoomFrom), RoomTo = Compact(p.RoomTo) })]);
        RoomVersion++;
    }

    /// <summary>Adds a new portal, returns its index.</summary>
    public int AddPortal(uint interiorHash, InteriorPortal portal)
    {
        var archetype = InteriorArchetype(interiorHash);
        archetype.SetLayout(
            archetype.InteriorRooms,
            [.. archetype.InteriorPortals, portal with { SourceIndex = -1 }]);

        RoomVersion++;
        return archetype.InteriorPortals.Count - 1;
    }

    /// <summary>Removes a portal: the portals above it shift, the objects attached to it lose their portal.</summary>
    public void RemovePortal(uint interiorHash, int index)
    {
        var archetype = InteriorArchetype(interiorHash);
        if (index < 0 || index >= archetype.InteriorPortals.Count)
        {
            throw new ArgumentOutOfRangeException(nameof(index));
        }

        RemovePortalAt(archetype, index);
        RoomVersion++;
    }

    private static void RemovePortalAt(Archetype archetype, int index)
    {
        foreach (var entity in archetype.AllInteriorEntities)
        {
            int portal = entity.InteriorPortal;
            // Objects attached to the removed portal are left with no portal (-1). Those attached
            // to higher portals shift down by one.
            if (portal >= index) entity.SetInteriorPlace(entity.InteriorRoom, portal == index ? -1 : portal - 1);
        }

        archetype.SetLayout(
            archetype.InteriorRooms,
            [..archetype.InteriorPortals.Where((_, i) => i != index)]);
    }

    private static float Volume(InteriorRoom room)
    {
        // Abs keeps the volume positive even if a room's min and max corners are swapped.
        var size = room.BoundsMax - room.BoundsMin;
        return MathF.Abs(size.X * size.Y * size.Z);
    }

    internal void AddArchetype(Archetype archetype)
    {
        _archetypes[archetype.NameHash] = archetype;
    }

    /// <summary>
    /// Registers a fully defined interior under its own name so that placed instances can use it: the
    /// caller provides a hash that is unique in the library.
    /// </summary>
    public void AddInteriorArchetype(Archetype archetype, string file)
    {
        if (archetype.Kind != ArchetypeKind.Interior)
        {
            throw new ArgumentException("Not an interior.", nameof(archetype));
        }

        if (_archetypes.ContainsKey(archetype.NameHash))
        {
            throw new ArgumentException("An object type of that name already exists.", nameof(archetype));
        }

        // New dictionaries are swapped in rather than changed in place, so code still enumerating
        // the old ones is not disturbed.
        _archetypes = new(_archetypes) { [archetype.NameHash] = archetype };
        _archetypeFiles = new(_archetypeFiles) { [archetype.NameHash] = file };
        StructureVersion++;
    }

    /// <summary>
    /// Duplicates an interior: the copy gets the same rooms, portals and objects under a new name.
    /// </summary>
    public Archetype DuplicateInterior(uint sourceHash, string name, string file)
    {
        var source = InteriorArchetype(sourceHash);
        uint nameHash = Joaat.Hash(name);

        // Each definition is copied once: an object moved from another definition points to that
        // definition's copy.
        var copies = new Dictionary<MapEntity, MapEntity>();
        // Copies are memoized, so a definition reached twice, directly and through MovedFrom, maps
        // to one copy.
        MapEntity Copy(MapEntity definition) =>
            copies.TryGetValue(definition, out var copy)
                ? copy
                : copies[definition] = definition.CopyDefinition(
                    definition.MovedFrom is { } referenced ? Copy(referenced) : null);

        var archetype = new Archetype
        {
            NameHash = nameHash,
            Kind = ArchetypeKind.Interior,
            BoundsMin = source.BoundsMin,
            BoundsMax = source.BoundsMax,
            SphereCenter = source.SphereCenter,
            SphereRadius = source.SphereRadius,
            LodDistance = source.LodDistance,
            Flags = source.Flags,
            TimeFlags = source.TimeFlags,
            TextureDictionaryHash = source.TextureDictionaryHash,
            DrawableDictionaryHash = source.DrawableDictionaryHash,
            PhysicsDictionaryHash = source.PhysicsDictionaryHash,
            AssetType = source.AssetType,
            AssetNameHash = nameHash,
            IsCreated = true,
            CopiedFromHash = source.IsCreated ? source.CopiedFromHash : source.NameHash,
            InteriorEntities = [.. source.InteriorEntities.Select(Copy)],
            InteriorEntitySets = [..source.InteriorEntitySets.Select(s =>
                new InteriorEntitySet(s.NameHash, [.. s.Entities.Select(Copy)]))],
            InteriorRooms = source.InteriorRooms,
            InteriorPortals = source.InteriorPortals
        };

        AddInteriorArchetype(archetype, file);
        return archetype;
    }

    private Archetype InteriorArchetype(uint interiorHash) =>
        GetArchetype(interiorHash) is { Kind: ArchetypeKind.Interior } archetype
            ? archetype
            : throw new ArgumentException("Not an interior.", nameof(interiorHash));

    /// <summary>Sets an entity set active or inactive.</summary>
    public void SetEntitySetActive(PlacedEntitySet set, bool active)
    {
        if (set.IsActive == active)
        {
            return;
        }

        // The shown objects change, so the LOD swaps must be recomputed.
        set.IsActive = active;
        // The displayed objects change: the LOD swaps must be recomputed.
        StructureVersion++;
    }

    /// <summary>Creates an empty custom map, named after its file.</summary>
    public MapData CreateCustomMap(string fileName)
    {
        var map = new MapData
        {
            NameHash = Joaat.Hash(Path.GetFileNameWithoutExtension(fileName).ToLowerInvariant()),
            Entities = Array.Empty<MapEntity>(),
            FilePath = fileName,
            IsCustom = true
        };

        // A new list is swapped in rather than added to, for readers enumerating the old one.
        _maps = [.. _maps, map];
        StructureVersion++;
        return map;
    }

    /// <summary>A custom map already created, by its file name.</summary>
    public MapData? FindCustomMap(string fileName) => _maps.Find(m =>
        m.IsCustom && string.Equals(m.FilePath, fileName, StringComparison.OrdinalIgnoreCase));

    /// <summary>Adds an entity to a loaded map.</summary>
    public void AddEntity(MapData map, MapEntity entity)
    {
        map.AddEntity(entity);
        entity.Map = map;
        // A created interior starts with the contents of its archetype.
        if (entity.IsInterior && entity.InteriorEntities.Count == 0 && entity.EntitySets.Count == 0)
        {
            PlaceInteriorContents(entity);
        }

        // The cell is updated by copy because the index may already be read from another thread.
        AddToCell(entity, copy: true);
        EntityCount++;
        StructureVersion++;
    }

    /// <summary>The maps parented by this map.</summary>
    public IEnumerable<MapData> ChildMaps(MapData map)
    {
        return _maps.Where(m => m.ParentHash == map.NameHash && m != map);
    }

    /// <summary>The parent map of a map, when loaded.</summary>
    public MapData? ParentMap(MapData map)
    {
        if (map.ParentHash == 0) return null;
        // A map never counts as its own parent.
        return _maps.FirstOrDefault(m => m.NameHash == map.ParentHash && m != map);
    }

    /// <summary>Whether a map has objects that lost some of their LOD children.</summary>
    public static bool HasLostChildren(MapData map) => map.Entities.Any(HasLostChildren);

    public static bool HasLostChildren(MapEntity entity) =>
        !entity.IsDeleted && entity.Children.Count > 0 &&
        entity.Children.Count(c => !c.IsDeleted) < entity.ChildCount;

    /// <summary>Loads the whole game content: every YTYP then every YMAP of the game's filesystem.</summary>
    public static MapLibrary Load(
        GameContent content,
        IMapTypesReader typesReader,
        IMapDataReader mapReader,
        IProgress<string>? progress = null,
        IReadOnlySet<string>? hiddenScriptedMaps = null,
        IReadOnlyDictionary<string, byte[]>? savedMaps = null)
    {
        var library = new MapLibrary();

        var savedNames = savedMaps is null
            ? []
            : savedMaps.Keys.ToHashSet(StringComparer.OrdinalIgnoreCase);

        IReadOnlyList<string> typeFiles = content.EnumerateFiles(".ytyp", recursive: true);
        MapTypes?[] types = ReadAll(content, typeFiles, typesReader.Read, library.Errors, progress, "Lecture des types d'objets", 100);
        for (int i = 0; i < typeFiles.Count; i++)
        {
            foreach (Archetype archetype in types[i]?.Archetypes ?? [])
            {
                library._archetypes[archetype.NameHash] = archetype;
                library._archetypeFiles[archetype.NameHash] = typeFiles[i];
            }
        }

        IReadOnlyList<string> mapFiles = content.EnumerateFiles(".ymap", recursive: false);
        var winners = new Dictionary<uint, (MapData Map, string Path)>();
        var scripted = new List<(MapData Map, string Path)>();
        MapData?[] loaded = ReadAll(content, mapFiles, mapReader.Read, library.Errors, progress, "Lecture des objets de la carte", 250);
        for (int i = 0; i < mapFiles.Count; i++)
        {
            var path = mapFiles[i];
            MapData? map = loaded[i];
            if (map is null) continue;

            if (savedMaps is not null && savedMaps.TryGetValue(Path.GetFileName(path), out var saved))
            {
                savedNames.Remove(Path.GetFileName(path));
                map = library.UseSaved(map, saved, mapReader, Path.GetFileName(path));
            }

            // Among non-scripted maps that share an internal name, the first one read wins. A
            // later map replaces it only when its own file name matches the internal name and the
            // current winner's does not.
            if (map.IsScripted) scripted.Add((map, path));
            else if (!winners.TryGetValue(map.NameHash, out var existing)
                     || (IsOriginal(map, path) && !IsOriginal(existing.Map, existing.Path)))
                winners[map.NameHash] = (map, path);
        }

        // The scripted maps that are not hidden replace the default maps of their name; the mp2025_02
        // pack takes part in choosing the variants hidden by default.
        bool withMansions = content.Packs.Contains("mp2025_02", StringComparer.OrdinalIgnoreCase);
        library.AddScriptedMaps(scripted, winners, hiddenScriptedMaps, withMansions);

        foreach (var (map, path) in winners.Values)
        {
            map.FilePath = path;
            library.Add(map);
        }

        // The saved maps left over: those named like a game map that is not loaded are reported, the
        // others are added as custom maps.
        var mapNames = savedNames.Count == 0
            ? new HashSet<string>()
            : content.EnumerateFiles(".ymap", recursive: true)
                .Select(Path.GetFileName).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // A leftover that bears a game map's name is only reported, never loaded. This keeps a
        // saved file from showing up as a duplicate custom map next to a version of the game map.
        foreach (string name in savedNames)
        {
            if (mapNames.Contains(name))
            {
                library.SavedMapErrors.Add(name + " : aucun YMAP de ce nom dans la carte chargée (autre version de la carte ou DLC ?)");
                continue;
            }

            try
            {
                MapData map = mapReader.Read(savedMaps![name]);
                map.FilePath = name;
                map.IsCustom = true;
                map.IsSaved = true;
                map.SavedContent = savedMaps![name];
                library.Add(map);
            }
            catch (InvalidDataException ex)
            {
                library.SavedMapErrors.Add(name + " : " + ex.Message);
            }
        }

        // Order matters: the LOD tree is linked once every map is in. Window views are marked on
        // the archetypes' definitions before the interiors are filled, so the placed copies are
        // made from already-marked definitions.
        library.LinkLodTree();
        library.MarkWindowViews();
        library.PlaceInteriorContents();
        return library;
    }

    /// <summary>Library of the given maps, without object types.</summary>
    internal static MapLibrary Create(params (MapData Map, string Path)[] maps)
    {
        var library = new MapLibrary();
        foreach (var (map, path) in maps)
        {
            map.FilePath = path;
            library.Add(map);
        }

        library.LinkLodTree();
        return library;
    }

    /// <summary>Library of the given object types and maps.</summary>
    public static MapLibrary FromMaps(IEnumerable<Archetype> archetypes, IEnumerable<(MapData Map, string Path)> maps) =>
        Create(archetypes, maps.ToArray());

    /// <summary>Library of the given object types and maps, interiors filled.</summary>
    internal static MapLibrary Create(IEnumerable<Archetype> archetypes, params (MapData Map, string Path)[] maps)
    {
        var library = new MapLibrary();
        foreach (Archetype archetype in archetypes)
        {
            library.AddArchetype(archetype);
        }

        foreach (var (map, path) in maps)
        {
            map.FilePath = path;
            library.Add(map);
        }

        library.LinkLodTree();
        library.PlaceInteriorContents();
        return library;
    }

    /// <summary>
    /// Lists the scripted map variants and puts those that are not hidden in place of the maps of their
    /// name, with their scripted parents.
    /// </summary>
    private void AddScriptedMaps(
        List<(MapData Map, string Path)> scripted,
        Dictionary<uint, (MapData Map, string Path)> byName,
        IReadOnlySet<string>? hidden,
        bool withMansions)
    {
        // A variant is a scripted map that no other scripted map names as its parent, so only the
        // leaves of scripted chains are offered to show or hide. Duplicate file names keep the
        // first entry.
        var parentsOfScripted = scripted.Select(s => s.Map.ParentHash).ToHashSet();
        var variants = scripted.Where(s => !parentsOfScripted.Contains(s.Map.NameHash))
            .DistinctBy(s => Key(s.Path)).ToList();
        ScriptedMapNames = variants.Select(s => Key(s.Path)).Order(StringComparer.Ordinal).ToList();
        DefaultHiddenScriptedMaps = ScriptedMapVariants.DefaultHidden(
            variants.Select(s => (Name: Key(s.Path), s.Map)).ToList(), byName.Values.Select(m => m.Map), withMansions);
        // When no hidden set is given, the defaults are used, so a null set and an empty set
        // differ: an empty set shows every variant.
        hidden ??= DefaultHiddenScriptedMaps;
        ScriptedMapExtents = variants.ToDictionary(s => Key(s.Path),
            s => (s.Map.EntitiesExtentsMin, s.Map.EntitiesExtentsMax));

        var scriptedByName = new Dictionary<uint, (MapData Map, string Path)>();
        // TryAdd keeps the first scripted map of each internal name when following parents.
        foreach (var s in scripted) scriptedByName.TryAdd(s.Map.NameHash, s);

        // Pulling a map pulls its scripted parents too.
        var pending = new Queue<(MapData Map, string Path)>(variants.Where(s => !hidden.Contains(Key(s.Path))));
        // The walk up the parents stops at a parent already chosen by name. A parent that is
        // already present is not replaced, and that also ends any cycle in the parent hashes.
        while (pending.TryDequeue(out var scriptedMap))
        {
            byName[scriptedMap.Map.NameHash] = scriptedMap;
            var parent = scriptedMap.Map.ParentHash;
            if (parent != 0 && !byName.ContainsKey(parent) && scriptedByName.TryGetValue(parent, out var parentMap))
                pending.Enqueue(parentMap);
        }
    }

    /// <summary>
    /// Marks the objects of the rooms hiding the exterior whose center lies outside the extent of the
    /// interior's portals (widened by the margin): they can be seen from the outside.
    /// </summary>
    private void MarkWindowViews()
    {
        foreach (var archetype in _archetypes.Values)
        {
            if (!archetype.InteriorRooms.Any(r => r.HidesExterior)) continue;
            var portals = archetype.InteriorPortals
                .SelectMany(p => p.Corners)
                .ToList();
            // Without portals there is no extent to compare with, and the interior's objects keep
            // their current flag.
            if (portals.Count == 0) continue;

            var min = portals.Aggregate(Vector3.Min) - new Vector3(WindowViewMargin);
            var max = portals.Aggregate(Vector3.Max) + new Vector3(WindowViewMargin);

            foreach (MapEntity entity in archetype.InteriorEntities)
            {
                int room = entity.InteriorRoom;
                if (room < 0 || room >= archetype.InteriorRooms.Count || !archetype.InteriorRooms[room].HidesExterior)
                {
                    continue;
                }

                if (GetArchetype(entity.ArchetypeHash) is not { } light)
                {
                    continue;
                }

                // The archetype's sphere center is moved into the interior's space with the
                // object's transform, and the test uses that point rather than the object's
                // origin.
                var lightPosition = Vector3.Transform(light.SphereCenter, entity.Transform);
                // Clamp changes the point only when it lies outside the widened box on some axis,
                // so an object whose center is inside the portals' extent plus 100 is not a window
                // view.
                entity.IsWindowView = Vector3.Clamp(lightPosition, min, max) != lightPosition;
            }
        }
    }

    /// <summary>Places the saved copy of a map over the game's one, when it fits it exactly (same name, same YMAP parent).</summary>
    private MapData UseSaved(MapData original, byte[] saved, IMapDataReader reader, string name)
    {
        try
        {
            MapData map = reader.Read(saved);
            if (map.NameHash == original.NameHash && map.ParentHash == original.ParentHash)
            {
                map.IsSaved = true;
                map.SavedContent = saved;
                return map;
            }

            SavedMapErrors.Add(name + " : ne correspond plus au fichier du jeu (autre nom interne ou autre YMAP parent), version du jeu affichée");
        }
        catch (InvalidDataException ex)
        {
            SavedMapErrors.Add(name + " : " + ex.Message);
        }

        return original;
    }

    /// <summary>Lower-cased file name of a path, without its extension - the scripted maps' own name.</summary>
    internal static string Key(string path) => Path.GetFileNameWithoutExtension(path).ToLowerInvariant();

    /// <summary>A copy of an interior definition placed in an instance, deleted like the definition.</summary>
    internal static MapEntity PlaceDefinition(MapEntity definition, MapEntity instance)
    {
        var placed = definition.PlaceInside(instance);
        // A placed copy starts deleted when its definition is deleted, so deletions show in new
        // placements.
        placed.IsDeleted = definition.IsDeleted;
        return placed;
    }

    /// <summary>
    /// Places copies of the archetypes' objects and entity sets into the interiors of the loaded maps.
    /// </summary>
    private void PlaceInteriorContents()
    {
        foreach (MapData map in _maps)
        foreach (MapEntity instance in map.Entities)
        {
            if (!instance.IsInterior || GetArchetype(instance.ArchetypeHash) is not { } archetype) continue;
            // Empty archetype lists keep whatever the placement already had.
            if (archetype.InteriorEntities.Count > 0)
                instance.InteriorEntities = archetype.InteriorEntities
                    .Select(e => e.PlaceInside(instance)).ToList();
            if (archetype.InteriorEntitySets.Count > 0)
                instance.EntitySets = archetype.InteriorEntitySets
                    .Select(set => PlaceEntitySet(set, instance)).ToList();
        }
    }

    /// <summary>Fills a created interior with copies of its archetype's objects and entity sets.</summary>
    private void PlaceInteriorContents(MapEntity instance)
    {
        if (GetArchetype(instance.ArchetypeHash) is not { Kind: ArchetypeKind.Interior } archetype) return;

        instance.InteriorEntities = archetype.InteriorEntities
            .Select(e => PlaceDefinition(e, instance)).ToList();
        instance.EntitySets = archetype.InteriorEntitySets.Select(set => PlaceEntitySet(set, instance)).ToList();
        foreach (var entity in instance.EntitySets.SelectMany(s => s.Entities))
        {
            entity.IsDeleted = entity.Definition?.IsDeleted ?? false;
        }
    }

    /// <summary>An interior entity set, copied for one instance: the copied entities trace to the archetype's ones.</summary>
    private static PlacedEntitySet PlaceEntitySet(InteriorEntitySet set, MapEntity instance)
    {
        var placed = new PlacedEntitySet { NameHash = set.NameHash, Interior = instance };
        placed.Entities = set.Entities.Select(e =>
        {
            var entity = e.PlaceInside(instance);
            entity.EntitySet = placed;
            return entity;
        }).ToList();
        return placed;
    }

    private void LinkLodTree()
    {
        var maps = new Dictionary<uint, MapData>();
        foreach (var map in _maps) maps[map.NameHash] = map;

        foreach (var map in _maps)
        {
            var parent = map.ParentHash != 0 ? maps.GetValueOrDefault(map.ParentHash) : null;
            for (int index = 0; index < map.Entities.Count; index++)
            {
                var entity = map.Entities[index];
                int parentIndex = entity.ParentIndex;
                // Some objects reference an entity index of the parent map.
                var siblings = entity.LodInParentMap ? parent?.Entities : map.Entities;
                if (parentIndex < 0 || siblings is null || parentIndex >= siblings.Count) continue;
                // Only a parent index in the object's own map can point back at the object itself,
                // and that self-link is skipped. A parent-map index equal to the object's own
                // index is a different object.
                if (ReferenceEquals(siblings, map.Entities) && parentIndex == index) continue;

                var parentEntity = siblings[parentIndex];
                // A parent displays its children instead: the parent is always the coarser object.
                if (LodLevels.Coarseness(parentEntity.LodLevel) > LodLevels.Coarseness(entity.LodLevel))
                    parentEntity.AddChild(entity);
            }
        }

        // This runs after every parent link has been made, because an object with a parent is
        // never a far root. Since objects are only added to the list, calling this again would
        // list the same roots twice.
        foreach (var map in _maps)
        foreach (var entity in map.Entities)
        {
            if (entity.Parent is null && DrawDistance(entity) > NearRootDistance) _farRoots.Add(entity);
        }
    }

    private void Add(MapData map)
    {
        _maps.Add(map);
        foreach (MapEntity entity in map.Entities)
        {
            entity.Map = map;
            AddToCell(entity);
        }
        EntityCount += map.Entities.Count;
    }

    private void AddToCell(MapEntity entity, bool copy = false)
    {
        var cell = CellOf(new Vector2(entity.Position.X, entity.Position.Y));
        entity.Index = this;
        entity.IndexedCell = cell;

        // A new cell is published as a fresh one-element list. An edit adds to an existing cell by
        // swapping in a copy, so a concurrent reader never sees a list grow under its enumeration.
        if (!_cells.TryGetValue(cell, out var list))
            _cells[cell] = [entity];
        else if (copy)
            _cells[cell] = [.. list, entity];
        else
            list.Add(entity); // single thread
    }

    internal void Relocate(MapEntity entity)
    {
        var cell = CellOf(new Vector2(entity.Position.X, entity.Position.Y));
        var (cx, cy) = entity.IndexedCell;
        if (cell.cx == cx && cell.cy == cy) return;

        // Cells are read from another thread without locking: the removal copies the cell.
        if (_cells.TryGetValue(entity.IndexedCell, out var prev))
        {
            // The removal copies the cell instead of calling RemoveAt, so a reader holding the old
            // list is not disturbed. If the object is not found, the cell is left untouched.
            int prevIndex = prev.FindIndex(e => e == entity);
            if (prevIndex >= 0) _cells[entity.IndexedCell] = [.. prev.Take(prevIndex), .. prev.Skip(prevIndex + 1)];
        }
        AddToCell(entity, copy: true);
    }

    /// <summary>
    /// Floor rather than truncation keeps negative coordinates in their own cells: X = -50 gives
    /// cell -1, not 0. With CellSize 100, a point at (250, -30) falls in cell (2, -1).
    /// </summary>
    private static (int cx, int cy) CellOf(Vector2 position) =>
        ((int)MathF.Floor(position.X / CellSize), (int)MathF.Floor(position.Y / CellSize));

    private delegate T? Reader<T>(ReadOnlySpan<byte> data);

    /// <summary>
    /// Reads every file, in parallel and in their order: only the structured data is kept. An empty file
    /// gives no result; a file that cannot be read is reported in <paramref name="errors"/>.
    /// </summary>
    private static T?[] ReadAll<T>(
        GameContent content, IReadOnlyList<string> paths, Reader<T> read, List<string> errors,
        IProgress<string>? progress, string label, int reportEvery) where T : class
    {
        var results = new T?[paths.Count];
        var fileErrors = new string?[paths.Count];
        int done = 0;

        // One core is left free for the rest of the program. Results go by index, so reading order
        // is kept.
        Parallel.For(0, paths.Count, new() { MaxDegreeOfParallelism = Math.Max(1, Environment.ProcessorCount - 1) }, i =>
        {
            try
            {
                byte[]? data = content.ReadFile(paths[i]);
                // A missing or empty file gives a null result, and no error is reported for it.
                results[i] = data is null || data.Length == 0 ? null : read(data);
            }
            catch (Exception ex) when (ex is InvalidDataException or IOException)
            {
                fileErrors[i] = $"{paths[i]} : {ex.Message}";
            }

            int step = Interlocked.Increment(ref done);
            // Progress is reported every reportEvery files. The counter is atomic but reports can
            // arrive out of order.
            if (step % reportEvery == 0) progress?.Report($"{label} : {step} / {paths.Count} fichiers");
        });

        // Errors are gathered in file order after the parallel loop, so the list is never written
        // from several threads.
        errors.AddRange(fileErrors.OfType<string>());
        return results;
    }

    /// <summary>Whether the internal name of <paramref name="map"/> is the name of its file.</summary>
    private static bool IsOriginal(MapData map, string path) =>
        map.NameHash == Joaat.Hash(Path.GetFileNameWithoutExtension(path));

    private Dictionary<uint, Archetype> _archetypes = new();
    private Dictionary<uint, string> _archetypeFiles = new();
    private List<MapData> _maps = new();
    /// <summary>
    /// Cells are read from another thread without locking: during edits a cell list is replaced by
    /// a copy, never mutated, so a reader keeps enumerating the list it already holds. Only the
    /// initial load appends in place.
    /// </summary>
    private readonly ConcurrentDictionary<(int cx, int cy), List<MapEntity>> _cells = new();
    private readonly List<MapEntity> _farRoots = [];

    /// <summary>Names of the scripted map variants, sorted.</summary>
    public IReadOnlyList<string> ScriptedMapNames { get; private set; } = Array.Empty<string>();

    /// <summary>Scripted map variants hidden by default (see <see cref="ScriptedMapVariants"/>).</summary>
    public IReadOnlySet<string> DefaultHiddenScriptedMaps { get; private set; } = new HashSet<string>();

    /// <summary>World extent of the entities of every scripted map variant, by name.</summary>
    public IReadOnlyDictionary<string, (Vector3 Min, Vector3 Max)> ScriptedMapExtents { get; private set; } =
        new Dictionary<string, (Vector3 Min, Vector3 Max)>();

    /// <summary>Saved maps that could not be opened or placed (message listed by the file name).</summary>
    public List<string> SavedMapErrors { get; } = [];
}
