namespace NodeRunner.Data.Native.Maps;

using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using NodeRunner.Data.Hashing;
using NodeRunner.Data.Maps;
using NodeRunner.Data.Native.Resources;

/// <summary>
/// Writes a <see cref="MapData"/> in the game's binary map format
/// (<c>.ymap</c>), either over the file it was read from or, through
/// <see cref="Build"/>, on top of an existing file used as a template.
/// </summary>
public sealed class YmapWriter : IMapDataWriter
{
    const int PointerSize = 8;

    // CEntityDef, bytes.
    const int EntityGuid = 16;
    const int EntityPriority = 92;
    const int EntityExtensions = 96; // count of 2, capacity of 2
    const int EntityAmbientOcclusion = 112;
    const int EntityArtificialAmbientOcclusion = 116;
    const int EntityTint = 120;
    const int InstanceDefaultEntitySets = 136; // count of 0, capacity of 4

    // CMloInstanceDef, bytes.
    const int InstanceExitPortals = 152; // count of 4, capacity of 8

    const uint LodInParentMapFlag = 8;

    /// <summary>
    /// <c>0x7F800001</c>, written into the unused fourth component of both
    /// corners of a new timecycle modifier.
    /// </summary>
    const uint GameCornerW = 0x7F800001;

    static readonly (string Field, int Offset)[] CheckedEntityFields =
    [
        ("archetypeName", 8), ("flags", 12), ("guid", 16), ("position", 32), ("rotation", 48),
        ("scaleXY", 64), ("scaleZ", 68), ("parentIndex", 72), ("lodDist", 76), ("childLodDist", 80),
        ("lodLevel", 84), ("numChildren", 88), ("priorityLevel", 92), ("extensions", 96),
        ("ambientOcclusionMultiplier", 112), ("artificialAmbientOcclusion", 116), ("tintValue", 120),
    ];

    /// <summary>
    /// One array of the map root: the field at <see cref="Field"/> of the
    /// root, the structure and size of its items, and what to report when
    /// the description is missing.
    /// </summary>
    sealed record ArrayKind(int Field, uint Structure, int Size, string What);

    // Field offsets are byte offsets in the root structure.
    static readonly ArrayKind SpotArray = new(240, 0x6EE83BDF, 80, "places de véhicules (CCarGen)");
    static readonly ArrayKind ZoneArray = new(224, 0x674F9350, 64, "zones de timecycle (CTimeCycleModifier)");

    /// <inheritdoc />
    public MapFileContent Write(ReadOnlySpan<byte> source, MapData map, MapExtents extents)
        => Write(source, map, extents, null);

    /// <inheritdoc />
    /// <remarks>
    /// The description of any array the file gains must already be in the
    /// document or be listed in <paramref name="borrowed"/>; none is made up.
    /// </remarks>
    public MapFileContent Write(
        ReadOnlySpan<byte> source,
        MapData map,
        MapExtents extents,
        IReadOnlyList<MetaDocument.StructureInfo>? borrowed,
        byte[]? template = null,
        MetaDocument.StructureInfo? interiorInstance = null,
        Func<uint, NodeRunner.Data.Maps.Archetype>? archetypes = null)
    {
        var document = MetaDocument.Read(source);
        var root = document.RootBlock;
        if (root < 0 || root >= document.Blocks.Count || document.Blocks[root].Structure != MapFormat.MapData)
        {
            throw new InvalidDataException("Ce fichier n'est pas un fichier de carte (.ymap).");
        }

        var mapData = document.Blocks[root].Data;
        var kept = map.KeptEntities.ToList();
        var items = EntityItems(document, mapData);

        // Every entity read from this file must still find its own item there.
        foreach (var entity in map.Entities)
        {
            // SourceIndex indexes the entity pointer list as EntityItems filters it, keeping only
            // object and interior items; an archetype hash that differs at that index means the
            // file changed since the map was loaded, and writing would land on another object.
            if (entity.SourceIndex >= 0
                && (entity.SourceIndex >= items.Count
                    || ReadUInt32(document, items[entity.SourceIndex], 8) != entity.FileArchetypeHash))
            {
                throw new InvalidDataException(
                    $"L'objet n° {entity.SourceIndex + 1} du fichier n'est pas celui de la carte chargée.");
            }
        }

        var fresh = kept.Where(e => e.SourceIndex < 0).ToList();
        var added = fresh.Count == 0 ? new List<(int Block, int Offset)>()
            : AppendEntities(document, mapData, items, fresh, template, interiorInstance);
        var fresh_by_entity = new List<(int Block, int Offset)>(kept.Count);
        var nextFresh = 0;
        foreach (var entity in kept)
        {
            // New entities take the items AppendEntities returned in the order they appear in
            // kept, so nextFresh only stays in step because fresh was filtered from the same list
            // in the same order.
            fresh_by_entity.Add(entity.SourceIndex >= 0 ? items[entity.SourceIndex] : added[nextFresh++]);
        }

        for (var slot = 0; slot < kept.Count; slot++)
        {
            WriteEntity(document, fresh_by_entity[slot], kept[slot]);
            // Exit portals are only written where the item really is an interior block; an
            // interior entity whose item is a plain 128-byte object has no field at offset 152.
            if (kept[slot].IsInterior && document.Blocks[fresh_by_entity[slot].Block].Structure == MapFormat.EntityInterior
                && (archetypes is not null || kept[slot].SourceIndex < 0))
            {
                // A new interior, or any interior when archetypes are known.
                WriteExitPortals(document, fresh_by_entity[slot], kept[slot], archetypes);
            }
        }

        // CMapData.entities points at the kept entities, in order.
        WriteEntityPointers(document, mapData, fresh_by_entity, template);

        // The spots, zones and lights reuse their file sections where both
        // sides keep the same items in the same order, and give new ones a
        // section of their own.
        WriteArray(document, mapData, SpotArray, map.CarGenerators,
            s => s.SourceIndex, s => s.IsDeleted, WriteCarGenerator, borrowed);
        WriteArray(document, mapData, ZoneArray, map.TimecycleModifiers,
            z => z.SourceIndex, z => z.IsDeleted, WriteTimecycle, borrowed);
        WriteLights(document, mapData, map);

        WriteVector3(mapData, 32, extents.StreamingMin);
        WriteVector3(mapData, 48, extents.StreamingMax);
        WriteVector3(mapData, 64, extents.EntitiesMin);
        WriteVector3(mapData, 80, extents.EntitiesMax);

        var (content, hash) = document.Write();
        return new MapFileContent(content, hash);
    }

    /// <summary>
    /// Writes a <see cref="MapData"/> on top of a template: an existing map
    /// file whose structure descriptions are kept while its blocks are
    /// replaced by the map's own.
    /// </summary>
    /// <param name="template">An existing map file of the same kind.</param>
    /// <param name="map">The map to write.</param>
    /// <param name="name">The document name the file is written under.</param>
    /// <param name="extents">The bounds; <see cref="MapExtents"/> computes them.</param>
    /// <param name="interiorInstance">
    /// The description of placed interiors, used when the template has none;
    /// <see cref="InteriorInstanceDescription"/> reads it off a game file.
    /// </param>
    /// <param name="archetypes">The archetypes the exit portals of interiors are counted from.</param>
    /// <param name="borrowed">Descriptions of arrays the template doesn't declare.</param>
    public MapFileContent Build(
        ReadOnlySpan<byte> template,
        MapData map,
        string name,
        MapExtents extents,
        MetaDocument.StructureInfo? interiorInstance = null,
        Func<uint, NodeRunner.Data.Maps.Archetype>? archetypes = null,
        IReadOnlyList<MetaDocument.StructureInfo>? borrowed = null)
    {
        var document = MetaDocument.Read(template);
        var root = document.RootBlock;
        if (root < 0 || root >= document.Blocks.Count || document.Blocks[root].Structure != MapFormat.MapData)
        {
            throw new InvalidDataException("Le modèle n'est pas un fichier de carte (.ymap).");
        }

        CheckEntityLayout(document);
        var mapData = document.Blocks[root].Data;
        var template_entity = EntityItems(document, mapData)
            .Where(i => document.Blocks[i.Block].Structure == MapFormat.EntityObject)
            .Select(i => document.Blocks[i.Block].Data[i.Offset..(i.Offset + 128)].ToArray())
            .FirstOrDefault()
            ?? throw new InvalidDataException("Le modèle ne contient aucun objet.");
        // The pointer array's structure is read before the blocks are cleared; afterwards the
        // template's entity pointer no longer resolves.
        var entityStructure = document.Blocks[
            MetaDocument.DecodePointer(BinaryPrimitives.ReadUInt64LittleEndian(mapData.AsSpan(EntityExtensions))).Block].Structure;
        var savedDocument = map.SavedContent is { } saved ? MetaDocument.Read(saved) : null;

        // Borrowed descriptions are added only for arrays that hold something.
        var kept_spots = map.KeptCarGenerators.ToList();
        // Zones are filtered on IsDeleted here, while spots use KeptCarGenerators.
        var kept_zones = map.TimecycleModifiers.Where(z => !z.IsDeleted).ToList();
        if (kept_spots.Count > 0)
        {
            RequireStructure(document, SpotArray, borrowed);
        }

        if (kept_zones.Count > 0)
        {
            RequireStructure(document, ZoneArray, borrowed);
        }

        var entities = savedDocument is null ? []
            : EntityItems(savedDocument, savedDocument.Blocks[savedDocument.RootBlock].Data);
        if (map.KeptEntities.Any(e => e.IsInterior)
            && document.FindStructure(MapFormat.EntityInterior) is null)
        {
            // Placed interiors need their description; only the 160-byte
            // layout is taken.
            if (interiorInstance is not { Size: 160 })
            {
                throw new InvalidDataException(
                    "Description des intérieurs placés (CMloInstanceDef) introuvable.");
            }

            document.Structures.Add(interiorInstance);
        }
        // Structure descriptions are kept, every block is dropped; mapData was taken before the
        // clear, so its length still sizes the new root.
        document.Blocks.Clear();
        document.Name = name;

        var kept = map.KeptEntities.ToList();
        // The new root starts as zeros of the template root's size; only name, parent, flags,
        // extents and arrays are set, and everything else stays zero.
        var output = new byte[mapData.Length];
        BinaryPrimitives.WriteUInt32LittleEndian(output.AsSpan(8), map.NameHash);
        BinaryPrimitives.WriteUInt32LittleEndian(output.AsSpan(12), map.ParentHash);
        var (flags1, flags2) = MapFlags(kept);
        BinaryPrimitives.WriteUInt32LittleEndian(output.AsSpan(16), flags1);
        BinaryPrimitives.WriteUInt32LittleEndian(output.AsSpan(20), flags2);
        WriteVector3(output, 32, extents.StreamingMin);
        WriteVector3(output, 48, extents.StreamingMax);
        WriteVector3(output, 64, extents.EntitiesMin);
        WriteVector3(output, 80, extents.EntitiesMax);
        document.Blocks.Add(new MetaDocument.Block(MapFormat.MapData, output));
        document.RootBlock = 0;

        var items = new List<(int Block, int Offset)>();
        List<byte> current = [];
        var currentStructure = MapFormat.EntityObject;
        var renumbered = new HashSet<int>();

        void Flush()
        {
            if (current.Count == 0)
            {
                return;
            }

            document.Blocks.Add(new MetaDocument.Block(currentStructure, [.. current]));
            current.Clear();
        }

        foreach (var entity in kept)
        {
            var structure = entity.IsInterior ? MapFormat.EntityInterior : MapFormat.EntityObject;
            var size = entity.IsInterior ? 160 : 128;
            byte[] record;
            // A saved item is reused only if its kind (object or interior) still matches;
            // otherwise the entity is rebuilt from the template object or zeros and its fixed
            // fields are filled in below.
            if (entity.SourceIndex >= 0 && savedDocument is not null && entity.SourceIndex < entities.Count
                && savedDocument.Blocks[entities[entity.SourceIndex].Block].Structure == structure)
            {
                var (block, offset) = entities[entity.SourceIndex];
                record = savedDocument.Blocks[block].Data.AsSpan(offset, size).ToArray();
                // The saved extensions don't follow the entity into this file.
                record.AsSpan(EntityExtensions, EntityGuid).Clear();
                if (entity.IsInterior)
                {
                    // Nor do an interior's default entity sets.
                    record.AsSpan(InstanceDefaultEntitySets, EntityGuid).Clear();
                }
            }
            else
            {
                record = entity.IsInterior ? new byte[size] : (byte[])template_entity.Clone();
                renumbered.Add(items.Count);
            }

            // Items of one structure are packed together into blocks of at most 0x4000 bytes; a
            // change of structure or a full block starts a new one. Example: 128 objects of 128
            // bytes fill exactly 0x4000, so the 129th starts a second block.
            if (current.Count > 0 && (structure != currentStructure || current.Count + record.Length > 0x4000))
            {
                Flush();
            }

            currentStructure = structure;
            // The item's block index is the next index Blocks will receive, which only holds
            // because Flush adds exactly one block and nothing else adds blocks inside this loop.
            items.Add((document.Blocks.Count, current.Count));
            current.AddRange(record);
        }

        Flush();
        // Fields are written after every block exists, since items point into document.Blocks by
        // index and the data only lives there once Flush has run.
        for (var slot = 0; slot < kept.Count; slot++)
        {
            if (renumbered.Contains(slot))
            {
                WriteNewEntityFields(document.Blocks[items[slot].Block].Data, items[slot].Offset, kept[slot]);
            }

            WriteEntity(document, items[slot], kept[slot]);
            if (kept[slot].IsInterior)
            {
                WriteExitPortals(document, items[slot], kept[slot], archetypes);
            }
        }

        if (items.Count > 0)
        {
            var pointers = new byte[items.Count * PointerSize];
            for (var i = 0; i < items.Count; i++)
            {
                BinaryPrimitives.WriteUInt64LittleEndian(
                    pointers.AsSpan(i * PointerSize), MetaDocument.Pointer(items[i].Block, items[i].Offset));
            }

            document.Blocks.Add(new MetaDocument.Block(entityStructure, pointers));
            // A template with no kept entities leaves the entities field zero, which reads back as
            // an empty array.
            var field = output.AsSpan(EntityExtensions);
            BinaryPrimitives.WriteUInt64LittleEndian(field, MetaDocument.Pointer(document.Blocks.Count - 1, 0));
            // Count and capacity are both written at offsets 8 and 10 of the array field. A ushort
            // holds at most 65535 items, so a longer list wraps around.
            BinaryPrimitives.WriteUInt16LittleEndian(field[8..], (ushort)items.Count);
            BinaryPrimitives.WriteUInt16LittleEndian(field[10..], (ushort)items.Count);
        }

        // Spots and zones start from their saved items where this map was
        // saved before.
        AddArray(document, output, SpotArray, kept_spots, x => x.SourceIndex,
            (b, o, x) => WriteCarGenerator(b, o, x), savedDocument);
        AddArray(document, output, ZoneArray, kept_zones, x => x.SourceIndex,
            (b, o, x) => WriteTimecycle(b, o, x), savedDocument);

        var (content, hash) = document.Write();
        return new MapFileContent(content, hash);
    }

    /// <summary>
    /// Points a written file at its parent map: sets the parent map hash and,
    /// for each entry (file index of an entity mapped to its parent's index),
    /// the <c>LOD_IN_PARENT_MAP</c> flag, the parent index and a lod level of 0.
    /// </summary>
    public static MapFileContent LinkToParent(
        MapFileContent written, uint parentMap, IReadOnlyDictionary<int, int> parents)
    {
        var document = MetaDocument.Read(written.Content);
        var root = document.Blocks[document.RootBlock].Data;
        BinaryPrimitives.WriteUInt32LittleEndian(root.AsSpan(12), parentMap);
        var items = EntityItems(document, root);
        foreach (var (file, parent) in parents)
        {
            var (block, offset) = items[file];
            // File indices follow EntityItems' filtering, so they match the SourceIndex numbering;
            // an index past the end throws.
            var entity = document.Blocks[block].Data.AsSpan(offset, 128);
            BinaryPrimitives.WriteUInt32LittleEndian(
                entity[12..], BinaryPrimitives.ReadUInt32LittleEndian(entity[12..]) | LodInParentMapFlag);
            BinaryPrimitives.WriteInt32LittleEndian(entity[72..], parent);
            // A lod level of 0 is written for every linked entity, whatever its level was.
            BinaryPrimitives.WriteInt32LittleEndian(entity[84..], 0);
        }

        var (content, hash) = document.Write();
        return new MapFileContent(content, hash);
    }

    /// <summary>
    /// Sets <c>numChildren</c> and <c>childLodDist</c> on the given entities
    /// of a written file, keyed by their file index.
    /// </summary>
    public static MapFileContent SetChildren(
        MapFileContent written, IReadOnlyDictionary<int, (int FirstChild, float Distance)> children)
    {
        var document = MetaDocument.Read(written.Content);
        var items = EntityItems(document, document.Blocks[document.RootBlock].Data);
        foreach (var (file, link) in children)
        {
            var (block, offset) = items[file];
            var entity = document.Blocks[block].Data.AsSpan(offset, 128);
            // The number passed as FirstChild is written into the numChildren field at offset 88.
            BinaryPrimitives.WriteInt32LittleEndian(entity[88..], link.FirstChild);
            BinaryPrimitives.WriteSingleLittleEndian(entity[80..], link.Distance);
        }

        var (content, hash) = document.Write();
        return new MapFileContent(content, hash);
    }

    /// <summary>The placed-vehicle structure <see cref="Build"/> stores its spots in.</summary>
    public static MetaDocument.StructureInfo? CarGeneratorDescription(ReadOnlySpan<byte> source)
        => MetaDocument.Read(source).FindStructure(MapFormat.CarGenerator);

    /// <summary>The timecycle zone structure <see cref="Build"/> stores its zones in.</summary>
    public static MetaDocument.StructureInfo? TimecycleDescription(ReadOnlySpan<byte> source)
        => MetaDocument.Read(source).FindStructure(MapFormat.Timecycle);

    /// <summary>
    /// Writes an interior's count of exit portals (portals with no room on
    /// one side), taken from its archetype.
    /// </summary>
    static void WriteExitPortals(
        MetaDocument document, (int Block, int Offset) item, MapEntity entity,
        Func<uint, NodeRunner.Data.Maps.Archetype>? archetypes)
    {
        // A zero count — nothing known about its doors — leaves the file's
        // own untouched.
        var count = archetypes?.Invoke(entity.ArchetypeHash)?.InteriorPortals.Count(
            p => p.RoomFrom == 0 || p.RoomTo == 0);
        // A null or zero count leaves an existing interior's value as it is; a new interior always
        // gets a value, 0 when nothing is known.
        if (count is > 0 || entity.SourceIndex < 0)
        {
            BinaryPrimitives.WriteInt32LittleEndian(
                document.Blocks[item.Block].Data.AsSpan(item.Offset + InstanceExitPortals), count ?? 0);
        }
    }

    /// <summary>
    /// The placed-interior description <see cref="Build"/> takes for a map
    /// with interiors whose template has none, read off a game file.
    /// </summary>
    public static MetaDocument.StructureInfo? InteriorInstanceDescription(ReadOnlySpan<byte> source)
        => MetaDocument.Read(source).FindStructure(MapFormat.EntityInterior);

    /// <summary>Fills the fixed fields of a new entity item.</summary>
    internal static void WriteNewEntityFields(byte[] data, int o, MapEntity entity)
    {
        var item = data.AsSpan(o, 128);
        BinaryPrimitives.WriteUInt32LittleEndian(item[8..], entity.ArchetypeHash);
        BinaryPrimitives.WriteUInt32LittleEndian(item[12..], entity.Flags);
        BinaryPrimitives.WriteUInt32LittleEndian(item[EntityGuid..], entity.Guid);
        // No parent.
        BinaryPrimitives.WriteInt32LittleEndian(item[72..], -1);
        BinaryPrimitives.WriteSingleLittleEndian(item[76..], entity.LodDistance);
        BinaryPrimitives.WriteSingleLittleEndian(item[80..], entity.ChildLodDistance);
        BinaryPrimitives.WriteInt32LittleEndian(item[84..], (int)entity.LodLevel);
        // numChildren starts at 0; SetChildren or WriteEntity fills it in where an entity has
        // children.
        BinaryPrimitives.WriteInt32LittleEndian(item[88..], 0);
        BinaryPrimitives.WriteInt32LittleEndian(item[EntityPriority..], 0);
        // No extensions.
        item.Slice(EntityExtensions, EntityGuid).Clear();
        // 0xFF is written into both ambient occlusion fields of a new entity, unsigned for one and
        // signed for the other.
        BinaryPrimitives.WriteUInt32LittleEndian(item[EntityAmbientOcclusion..], 0xFF);
        BinaryPrimitives.WriteInt32LittleEndian(item[EntityArtificialAmbientOcclusion..], 0xFF);
        BinaryPrimitives.WriteUInt32LittleEndian(item[EntityTint..], 0);
    }

    /// <summary>
    /// The flags are ORed over all entities, so one entity of a level is enough to set its bit; the
    /// shown code sets 2 in the first word for any level other than Hd and OrphanHd.
    /// </summary>
    static (uint Flags1, uint Flags2) MapFlags(IEnumerable<MapEntity> entities)
    {
        uint flags1 = 0, flags2 = 0;
        foreach (var entity in entities)
        {
            if (entity.IsInterior)
            {
                flags2 |= 8; // interiors
            }

            if (entity.LodLevel is LodLevel.Hd or LodLevel.OrphanHd)
            {
                flags2 |= 1;
            }
            else if (entity.LodLevel == LodLevel.Lod)
            {
                flags2 |= 2;
                flags1 |= 2;
            }
            else if (entity.LodLevel == LodLevel.Slod1)
            {
                flags2 |= 16;
                flags1 |= 2;
            }
            else
            {
                // Levels past Slod1 set 20, which is 16 and 4 together.
                flags2 |= 20;
                flags1 |= 2;
            }
        }

        return (flags1, flags2);
    }

    static void CheckEntityLayout(MetaDocument document)
    {
        var info = document.FindStructure(MapFormat.EntityObject)
            ?? throw new InvalidDataException("Le modèle ne décrit pas les objets (CEntityDef).");
        if (info.Size != 128)
        {
            throw new InvalidDataException("Taille inattendue des objets (CEntityDef) dans le modèle.");
        }

        var offsets = new Dictionary<uint, int>();
        // Each field entry is 16 bytes: the name hash at +0 and the offset at +4; a trailing part
        // shorter than 16 bytes is ignored.
        for (var pos = 0; pos + 16 <= info.Entries.Length; pos += 16)
        {
            offsets[BinaryPrimitives.ReadUInt32LittleEndian(info.Entries.AsSpan(pos))]
                = BinaryPrimitives.ReadInt32LittleEndian(info.Entries.AsSpan(pos + 4));
        }

        foreach (var (field, offset) in CheckedEntityFields)
        {
            // Only fields the description declares are checked; a missing field passes, while a
            // declared field at another offset stops the write, because the fixed offsets used
            // here would then hit the wrong bytes.
            if (offsets.TryGetValue(Joaat.Hash(field), out var at) && at != offset)
            {
                throw new InvalidDataException($"Champ {field} des objets à un emplacement inattendu ({at} au lieu de {offset}).");
            }
        }
    }

    static List<(int Block, int Offset)> EntityItems(MetaDocument document, byte[] mapData)
    {
        var items = new List<(int, int)>();
        var extension = MetaDocument.DecodePointer(BinaryPrimitives.ReadUInt64LittleEndian(mapData.AsSpan(EntityExtensions)));
        // The count at 104 is the ushort at offset 8 of the entities field at 96.
        var count = BinaryPrimitives.ReadUInt16LittleEndian(mapData.AsSpan(104)); // entities count
        if (count == 0 || extension.Block < 0)
        {
            return items;
        }

        var pointers = document.Blocks[extension.Block].Data;
        for (var i = 0; i < count; i++)
        {
            var pointer = MetaDocument.DecodePointer(BinaryPrimitives.ReadUInt64LittleEndian(pointers.AsSpan(extension.Offset + (i * PointerSize))));
            // Null pointers and pointers to blocks of another structure are left out, so file
            // indices count only object and interior items.
            if (pointer.Block >= 0 && document.Blocks[pointer.Block].Structure is MapFormat.EntityObject or MapFormat.EntityInterior)
            {
                items.Add((pointer.Block, pointer.Offset));
            }
        }

        return items;
    }

    static void WriteEntity(MetaDocument document, (int Block, int Offset) item, MapEntity entity)
    {
        var data = document.Blocks[item.Block].Data;
        var o = item.Offset;
        BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(o + 8), entity.ArchetypeHash);
        BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(o + 16), entity.Guid);
        WriteVector3(data, o + 32, entity.Position);
        var q = entity.StoredRotation;
        WriteVector3(data, o + 48, new Vector3(q.X, q.Y, q.Z));
        // The quaternion's W goes right after XYZ, at offset 60.
        WriteFloat(data, o + 48 + 12, q.W);
        WriteFloat(data, o + 64, entity.Scale.X);
        WriteFloat(data, o + 68, entity.Scale.Z);
        // The parent index is only rewritten when the parent belongs to a map; otherwise the item
        // keeps what it already holds.
        if (entity.Parent?.Map is { } map)
        {
            BinaryPrimitives.WriteInt32LittleEndian(data.AsSpan(o + 72), map.KeptIndexOf(entity.Parent));
        }

        // numChildren is only recounted when HasLostChildren says so; it counts children that
        // aren't deleted.
        if (MapLibrary.HasLostChildren(entity))
        {
            BinaryPrimitives.WriteInt32LittleEndian(data.AsSpan(o + 88),
                entity.Children.Count(c => !c.IsDeleted));
        }
    }

    /// <summary>
    /// Adds the new entities of a map in blocks of their own and returns
    /// their items. Missing descriptions are taken from
    /// <paramref name="interiorInstance"/> and <paramref name="gameTemplate"/>.
    /// </summary>
    static List<(int Block, int Offset)> AppendEntities(
        MetaDocument document, byte[] mapData, List<(int Block, int Offset)> sources, List<MapEntity> added,
        byte[]? gameTemplate, MetaDocument.StructureInfo? interiorInstance)
    {
        // Placed interiors need their description; only the 160-byte layout
        // is taken.
        if (added.Any(e => e.IsInterior) && document.FindStructure(MapFormat.EntityInterior) is null)
        {
            if (interiorInstance is not { Size: 160 })
            {
                throw new InvalidDataException(
                    "Description des intérieurs placés (CMloInstanceDef) introuvable.");
            }

            document.Structures.Add(interiorInstance);
        }

        // New objects start as a copy of the file's first object, or blank
        // where the file has none.
        byte[]? gameEntity = null;
        // A new object starts as a copy of the file's first object, so fields this writer doesn't
        // set take that object's values.
        if (added.Any(e => !e.IsInterior))
        {
            var same = sources.FindIndex(i => document.Blocks[i.Block].Structure is MapFormat.EntityObject);
            if (same >= 0)
            {
                var (block, offset) = sources[same];
                gameEntity = document.Blocks[block].Data.AsSpan(offset, 128).ToArray();
            }
            else
            {
                // The object description is borrowed from the game file
                // where this document has none.
                if (document.FindStructure(MapFormat.EntityObject) is null)
                {
                    var info = (gameTemplate is not null
                            ? MetaDocument.Read(gameTemplate).FindStructure(MapFormat.EntityObject)
                            : null)
                        ?? throw new InvalidDataException("Description des objets (CEntityDef) introuvable.");
                    document.Structures.Add(info);
                }

                gameEntity = new byte[128];
            }

            // The layout check runs after a borrowed description may have been added, so the
            // borrowed description is checked too.
            CheckEntityLayout(document);
        }

        var items = new List<(int Block, int Offset)>();
        List<byte> current = [];
        var currentStructure = MapFormat.EntityObject;

        void Flush()
        {
            if (current.Count == 0)
            {
                return;
            }

            document.Blocks.Add(new MetaDocument.Block(currentStructure, [.. current]));
            current.Clear();
        }

        foreach (var entity in added)
        {
            var structure = entity.IsInterior ? MapFormat.EntityInterior : MapFormat.EntityObject;
            // Every new object shares the same gameEntity array; AddRange copies its bytes into
            // the block, so each item still gets its own copy.
            var record = entity.IsInterior ? new byte[160] : gameEntity!;
            if (current.Count > 0 && (structure != currentStructure || current.Count + record.Length > 0x4000))
            {
                Flush();
            }

            currentStructure = structure;
            items.Add((document.Blocks.Count, current.Count));
            current.AddRange(record);
        }

        Flush();
        for (var i = 0; i < added.Count; i++)
        {
            WriteNewEntityFields(document.Blocks[items[i].Block].Data, items[i].Offset, added[i]);
        }

        var (flags1, flags2) = MapFlags(added);
        // New flags are ORed into the file's existing ones; a bit is never cleared here even if
        // the entity it came from is gone.
        BinaryPrimitives.WriteUInt32LittleEndian(mapData.AsSpan(16), BinaryPrimitives.ReadUInt32LittleEndian(mapData.AsSpan(16)) | flags1);
        BinaryPrimitives.WriteUInt32LittleEndian(mapData.AsSpan(20), BinaryPrimitives.ReadUInt32LittleEndian(mapData.AsSpan(20)) | flags2);
        return items;
    }

    /// <summary>
    /// Points CMapData.entities at all of the map's entities, the new ones
    /// included. The array's existing block is reused where its capacity
    /// fits the list; otherwise a new block is added, of the existing
    /// array's structure or, where there was none, the game template's.
    /// </summary>
    static void WriteEntityPointers(
        MetaDocument document, byte[] mapData, List<(int Block, int Offset)> items, byte[]? gameTemplate)
    {
        var field = mapData.AsSpan(EntityExtensions);
        var extension = MetaDocument.DecodePointer(BinaryPrimitives.ReadUInt64LittleEndian(field));
        var capacity = BinaryPrimitives.ReadUInt16LittleEndian(field[8..]);
        // The array's capacity decides this, not its count: a list that fits keeps the existing
        // block and the rest of its slots are zeroed.
        if (items.Count > capacity)
        {
            var structure = extension.Block >= 0 && extension.Block < document.Blocks.Count
                ? document.Blocks[extension.Block].Structure
                : PointerArrayStructure(document, gameTemplate);
            var pointers = new byte[items.Count * PointerSize];
            for (var i = 0; i < items.Count; i++)
            {
                BinaryPrimitives.WriteUInt64LittleEndian(
                    pointers.AsSpan(i * PointerSize), MetaDocument.Pointer(items[i].Block, items[i].Offset));
            }

            document.Blocks.Add(new MetaDocument.Block(structure, pointers));
            BinaryPrimitives.WriteUInt64LittleEndian(field, MetaDocument.Pointer(document.Blocks.Count - 1, 0));
            BinaryPrimitives.WriteUInt16LittleEndian(field[8..], (ushort)items.Count);
            BinaryPrimitives.WriteUInt16LittleEndian(field[10..], (ushort)items.Count);
            return;
        }

        // A null array with a capacity of at least the count only happens for an empty list here,
        // since any entity would exceed a capacity of 0.
        if (extension.Block < 0)
        {
            return; // nothing to write in
        }

        var pointersAt = document.Blocks[extension.Block].Data.AsSpan(extension.Offset, capacity * PointerSize);
        pointersAt.Clear();
        for (var i = 0; i < items.Count; i++)
        {
            BinaryPrimitives.WriteUInt64LittleEndian(
                pointersAt[(i * PointerSize)..], MetaDocument.Pointer(items[i].Block, items[i].Offset));
        }

        // An empty list writes a null pointer with a count of 0.
        BinaryPrimitives.WriteUInt64LittleEndian(field, items.Count == 0 ? 0UL : MetaDocument.Pointer(extension.Block, extension.Offset));
        BinaryPrimitives.WriteUInt16LittleEndian(field[8..], (ushort)items.Count);
        BinaryPrimitives.WriteUInt16LittleEndian(field[10..], (ushort)items.Count);
    }

    /// <summary>
    /// The structure of the entity pointer array, taken from a game map
    /// file; its description is added to <paramref name="document"/> where
    /// missing.
    /// </summary>
    static uint PointerArrayStructure(MetaDocument document, byte[]? gameTemplate)
    {
        var game = gameTemplate is null ? null : MetaDocument.Read(gameTemplate);
        if (game is null || game.RootBlock < 0 || game.RootBlock >= game.Blocks.Count)
        {
            throw new InvalidDataException(
                "Aucun fichier de carte du jeu utilisable comme modèle pour la liste des objets.");
        }

        var block = MetaDocument.DecodePointer(
            BinaryPrimitives.ReadUInt64LittleEndian(
                game.Blocks[game.RootBlock].Data.AsSpan(EntityExtensions))).Block;
        if (block < 0 || block >= game.Blocks.Count)
        {
            throw new InvalidDataException(
                "Aucun fichier de carte du jeu utilisable comme modèle pour la liste des objets.");
        }

        var structure = game.Blocks[block].Structure;
        // The description is taken from the game file only if this document lacks it; if the game
        // file lacks it as well, nothing is added.
        if (document.FindStructure(structure) is null
            && game.FindStructure(structure) is { } description)
        {
            document.Structures.Add(description);
        }

        return structure;
    }

    /// <summary>
    /// Writes a spot or zone array: rewritten in place where the list keeps
    /// the file's items in order, otherwise packed anew, starting from each
    /// kept item's original bytes.
    /// </summary>
    static void WriteArray<T>(
        MetaDocument document,
        byte[] mapData,
        ArrayKind kind,
        IReadOnlyList<T> all,
        Func<T, int> source,
        Func<T, bool> deleted,
        Action<byte[], int, T> write,
        IReadOnlyList<MetaDocument.StructureInfo>? borrowed)
    {
        var old = FindArray(document, mapData, kind);
        var count = old?.Count ?? 0;
        var kept = all.Where(x => !deleted(x)).ToList();
        // The check runs over all items, deleted ones included, so a list that names an index the
        // file doesn't hold is refused before anything is written.
        if (all.Any(x => source(x) >= count))
        {
            throw new InvalidDataException($"Les {kind.What} ne sont pas celles du fichier.");
        }

        // Example: a file with 3 zones whose list keeps sources 0, 1 and 2 in that order is
        // rewritten in place; deleting zone 1 or swapping two zones makes the count or the order
        // differ, so the array is packed anew.
        if (kept.Count == count
            && Enumerable.Range(0, count).All(i => source(kept[i]) == i))
        {
            // The same set: every item is rewritten at its own offset,
            // nothing of the packing changes.
            if (old is { } same)
            {
                var data = document.Blocks[same.Block].Data;
                for (var i = 0; i < count; i++)
                {
                    write(data, same.Offset + (i * kind.Size), kept[i]);
                }
            }

            return;
        }

        // An emptied array drops its pointer and count; the old block stays in the document.
        if (kept.Count == 0)
        {
            SetArray(mapData, kind.Field, -1, 0);
            return;
        }

        RequireStructure(document, kind, borrowed);

        // Each kept item starts from its original bytes, so fields the writer doesn't set keep the
        // file's values; a new item (source below 0) starts as zeros.
        var originalData = old is { } o ? document.Blocks[o.Block].Data : null;
        var bytes = NewItems(kept, source, kind.Size, write,
            i => originalData is null ? ReadOnlySpan<byte>.Empty
                : originalData.AsSpan(old!.Value.Offset + (i * kind.Size), kind.Size));
        // A block that held only this array takes the new items in its place.
        if (old is { } only && only.Offset == 0
            && document.Blocks[only.Block].Data.Length == only.Count * kind.Size)
        {
            document.Blocks[only.Block].Data = bytes;
            SetArray(mapData, kind.Field, only.Block, kept.Count);
        }
        else
        {
            document.Blocks.Add(new MetaDocument.Block(kind.Structure, bytes));
            SetArray(mapData, kind.Field, document.Blocks.Count - 1, kept.Count);
        }
    }

    /// <summary>
    /// Adds a spot or zone array to a map <see cref="Build" /> writes, in a
    /// block of its own, starting from each item's saved bytes where there
    /// are any.
    /// </summary>
    static void AddArray<T>(
        MetaDocument document,
        byte[] mapData,
        ArrayKind kind,
        List<T> kept,
        Func<T, int> source,
        Action<byte[], int, T> write,
        MetaDocument? saved)
    {
        if (kept.Count == 0)
        {
            return;
        }

        var original = saved is null ? null : FindArray(saved, saved.Blocks[saved.RootBlock].Data, kind);
        // An item reuses saved bytes only when its source index is inside the saved array; others
        // start as zeros.
        var bytes = NewItems(kept, source, kind.Size, write,
            i => original is { } o && i < o.Count
                ? saved!.Blocks[o.Block].Data.AsSpan(o.Offset + (i * kind.Size), kind.Size)
                : ReadOnlySpan<byte>.Empty);
        document.Blocks.Add(new MetaDocument.Block(kind.Structure, bytes));
        SetArray(mapData, kind.Field, document.Blocks.Count - 1, kept.Count);
    }

    /// <summary>
    /// Makes sure the document declares the structure of an array: an
    /// existing declaration is kept, otherwise a borrowed one of the same
    /// hash and size is added.
    /// </summary>
    static void RequireStructure(MetaDocument document, ArrayKind kind, IReadOnlyList<MetaDocument.StructureInfo>? borrowed)
    {
        if (document.FindStructure(kind.Structure) is not null)
        {
            return;
        }

        // Same hash, same size.
        var namesOwn = borrowed?.FirstOrDefault(d => d.NameHash == kind.Structure && d.Size == kind.Size)
            ?? throw new InvalidDataException($"Description des {kind.What} introuvable.");
        document.Structures.Add(namesOwn);
    }

    /// <summary>Packs the kept items into one buffer, in order.</summary>
    static byte[] NewItems<T>(
        List<T> kept,
        Func<T, int> source,
        int size,
        Action<byte[], int, T> write,
        OriginalItem original)
    {
        var bytes = new byte[kept.Count * size];
        for (var i = 0; i < kept.Count; i++)
        {
            var o = i * size;
            if (source(kept[i]) >= 0)
            {
                // A span of the wrong length (empty for a new item) is skipped, so the item stays
                // zeroed before write fills it.
                var record = original(source(kept[i]));
                if (record.Length == size)
                {
                    record.CopyTo(bytes.AsSpan(o));
                }
            }

            write(bytes, o, kept[i]);
        }

        return bytes;
    }

    /// <summary>The original bytes of an item, empty where there are none.</summary>
    delegate ReadOnlySpan<byte> OriginalItem(int sourceIndex);

    /// <summary>
    /// An array field of the root map: its block, offset and item count,
    /// none where it is empty.
    /// </summary>
    static (int Block, int Offset, int Count)? FindArray(MetaDocument document, byte[] mapData, ArrayKind kind)
    {
        var field = mapData.AsSpan(kind.Field);
        // The count is the ushort at offset 8; a zero count is empty whatever the pointer holds.
        var count = BinaryPrimitives.ReadUInt16LittleEndian(field[8..]);
        if (count == 0)
        {
            return null;
        }

        var (block, offset) = MetaDocument.DecodePointer(BinaryPrimitives.ReadUInt64LittleEndian(field));
        // A pointer outside the document, of the wrong structure, or whose items run past the
        // block's end means the file doesn't match the description.
        if (block < 0 || block >= document.Blocks.Count || document.Blocks[block].Structure != kind.Structure
            || offset + (count * kind.Size) > document.Blocks[block].Data.Length)
        {
            throw new InvalidDataException($"{kind.What} introuvables ou tronquées dans le fichier.");
        }

        return (block, offset, count);
    }

    static void SetArray(byte[] mapData, int fieldOffset, int block, int count)
    {
        var field = mapData.AsSpan(fieldOffset);
        // A zero count writes a null pointer; otherwise items always start at offset 0 of the
        // block.
        BinaryPrimitives.WriteUInt64LittleEndian(field, count == 0 ? 0 : MetaDocument.Pointer(block, 0));
        BinaryPrimitives.WriteUInt16LittleEndian(field[8..], (ushort)count);
        BinaryPrimitives.WriteUInt16LittleEndian(field[10..], (ushort)count);
    }

    static void WriteLights(MetaDocument document, byte[] mapData, MapData map)
    {
        // Distant lod lights at 392: positions at 400, colours at 416,
        // street light count at 432 and category at 434.
        const int D = 392;
        var near = map.KeptDistantLights;
        // A lights section is touched when the map keeps lights or the file already had some, so
        // removing all lights empties the file's arrays.
        if (near.Count > 0 || ArrayCount(mapData, D + 8) > 0)
        {
            LightArray(document, mapData, D + 8, 12, near.Count, (d, o, i) => WriteVector3(d, o, near[i].Position));
            LightArray(document, mapData, D + 24, 4, near.Count, (d, o, i) => BinaryPrimitives.WriteUInt32LittleEndian(d.AsSpan(o), near[i].Rgbi));
            // The street light count is stored as a ushort and wraps past 65535.
            BinaryPrimitives.WriteUInt16LittleEndian(mapData.AsSpan(D + 40), (ushort)map.KeptStreetLights); // lodLightsSOA.numStreetLights
            BinaryPrimitives.WriteUInt16LittleEndian(mapData.AsSpan(D + 42), (ushort)map.DistantCategory);
        }

        // Lod lights at 256: one parallel array per field.
        const int L = 256;
        var detail = map.KeptLodLights;
        if (detail.Count > 0 || ArrayCount(mapData, L + 8) > 0)
        {
            var n = detail.Count;
            LightArray(document, mapData, L + 8, 12, n, (d, o, i) => WriteVector3(d, o, detail[i].Direction));
            LightArray(document, mapData, L + 24, 4, n, (d, o, i) => WriteFloat(d, o, detail[i].Falloff));
            LightArray(document, mapData, L + 40, 4, n, (d, o, i) => WriteFloat(d, o, detail[i].FalloffExponent));
            LightArray(document, mapData, L + 56, 4, n, (d, o, i) => BinaryPrimitives.WriteUInt32LittleEndian(d.AsSpan(o), detail[i].TimeAndStateFlags));
            LightArray(document, mapData, L + 72, 4, n, (d, o, i) => BinaryPrimitives.WriteUInt32LittleEndian(d.AsSpan(o), detail[i].Hash));
            LightArray(document, mapData, L + 88, 1, n, (d, o, i) => d[o] = detail[i].ConeInnerAngle);
            LightArray(document, mapData, L + 104, 1, n, (d, o, i) => d[o] = detail[i].ConeOuterAngleOrCapExt);
            LightArray(document, mapData, L + 120, 1, n, (d, o, i) => d[o] = detail[i].CoronaIntensity);
        }
    }

    static int ArrayCount(byte[] mapData, int field)
        => BinaryPrimitives.ReadUInt16LittleEndian(mapData.AsSpan(field + 8));

    /// <summary>
    /// Writes (or clears) one of the map's parallel light arrays, reusing
    /// its block when the count still fits it.
    /// </summary>
    static void LightArray(
        MetaDocument document, byte[] mapData, int field, int size, int count,
        Action<byte[], int, int> write)
    {
        var span = mapData.AsSpan(field);
        // The ushort at offset 8 is read as the array's capacity here.
        var capacity = BinaryPrimitives.ReadUInt16LittleEndian(span[8..]);
        var pointer = MetaDocument.DecodePointer(BinaryPrimitives.ReadUInt64LittleEndian(span));
        // The old array must lie inside its block, or the file isn't the one these lights were
        // read from.
        var preserved = capacity > 0 && pointer.Block >= 0 && pointer.Block < document.Blocks.Count
            && pointer.Offset + (capacity * size) <= document.Blocks[pointer.Block].Data.Length;
        if (capacity > 0 && !preserved)
        {
            throw new InvalidDataException("Les lumières ne sont pas celles du fichier.");
        }

        // Same count as before: written in place, block untouched.
        if (preserved && count == capacity)
        {
            var data = document.Blocks[pointer.Block].Data;
            for (var i = 0; i < count; i++)
            {
                write(data, pointer.Offset + (i * size), i);
            }

            return;
        }

        if (count == 0)
        {
            SetArray(mapData, field, -1, 0);
            return;
        }

        // A new array borrows its structure from the existing one; a file with no such array can't
        // gain one, since no structure is known for it.
        if (!preserved)
        {
            throw new InvalidDataException("Le fichier n'a pas de tableau de lumières à reprendre.");
        }

        var bytes = new byte[count * size];
        for (var i = 0; i < count; i++)
        {
            write(bytes, i * size, i);
        }

        // The block is only replaced when it holds this array alone.
        if (pointer.Offset == 0 && document.Blocks[pointer.Block].Data.Length == capacity * size)
        {
            document.Blocks[pointer.Block].Data = bytes;
        }
        else
        {
            document.Blocks.Add(new MetaDocument.Block(document.Blocks[pointer.Block].Structure, bytes));
            pointer = (document.Blocks.Count - 1, 0);
        }

        SetArray(mapData, field, pointer.Block, count);
    }

    /// <summary>Writes just the light arrays of a map file; everything else is the template's.</summary>
    public MapFileContent BuildLights(ReadOnlySpan<byte> template, MapData map, string name, MapExtents extents)
    {
        var document = MetaDocument.Read(template);
        var root = document.RootBlock;
        if (root < 0 || root >= document.Blocks.Count || document.Blocks[root].Structure != MapFormat.MapData)
        {
            throw new InvalidDataException("Le modèle n'est pas un fichier de carte (.ymap).");
        }

        var data = document.Blocks[root].Data;
        if (map.KeptEntities.Any())
        {
            throw new InvalidDataException("Un fichier de lumières ne contient pas d'objets.");
        }

        // Entities are cleared before any check, on the root this method rewrites.
        SetArray(data, EntityExtensions, -1, 0); // no entities in a lights file
        // The distant and lod light position arrays at 400 and 264 must already exist in the
        // template, because LightArray can't create them.
        if ((map.DistantLights.Count > 0 && ArrayCount(data, 400) == 0)
            || (map.LodLights.Count > 0 && ArrayCount(data, 264) == 0))
        {
            throw new InvalidDataException("Le modèle n'est pas un fichier de lumières du même genre.");
        }

        document.Name = name;
        BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(8), map.NameHash);
        BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(12), map.ParentHash);
        WriteLights(document, data, map);
        WriteVector3(data, 32, extents.StreamingMin);
        WriteVector3(data, 48, extents.StreamingMax);
        WriteVector3(data, 64, extents.EntitiesMin);
        WriteVector3(data, 80, extents.EntitiesMax);
        var (content, hash) = document.Write();
        return new MapFileContent(content, hash);
    }

    static void WriteTimecycle(byte[] data, int o, TimecycleModifier zone)
    {
        BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(o + 8), zone.NameHash);
        WriteVector3(data, o + 16, zone.BoundsMin);
        WriteVector3(data, o + 32, zone.BoundsMax);
        // Existing zones keep their fourth components from the original bytes; only new, zeroed
        // zones get the value.
        if (zone.SourceIndex < 0)
        {
            // A new zone gets the fourth component of its corners filled in.
            BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(o + 16 + 12), GameCornerW);
            BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(o + 32 + 12), GameCornerW);
        }

        WriteFloat(data, o + 48, zone.Percentage);
        WriteFloat(data, o + 52, zone.Range);
        BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(o + 56), zone.StartHour);
        BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(o + 60), zone.EndHour);
    }

    /// <summary>Writes the fields of a CCarGen item.</summary>
    static void WriteCarGenerator(byte[] data, int o, CarGenerator spot)
    {
        WriteVector3(data, o + 16, spot.Position);
        WriteFloat(data, o + 32, spot.Orientation.X);
        WriteFloat(data, o + 36, spot.Orientation.Y);
        WriteFloat(data, o + 40, spot.Width);
        BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(o + 44), spot.CarModel);
        BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(o + 48), spot.Flags);
        BinaryPrimitives.WriteInt32LittleEndian(data.AsSpan(o + 52), spot.Color1);
        // The four colours are consecutive int32 fields starting at offset 52.
        BinaryPrimitives.WriteInt32LittleEndian(data.AsSpan(o + 52 + 4), spot.Color2);
        BinaryPrimitives.WriteInt32LittleEndian(data.AsSpan(o + 52 + 8), spot.Color3);
        BinaryPrimitives.WriteInt32LittleEndian(data.AsSpan(o + 52 + 12), spot.Color4);
        BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(o + 68), spot.PopGroup);
        // Only the low byte of the livery is stored.
        data[o + 72] = (byte)spot.Livery;
    }

    static uint ReadUInt32(MetaDocument document, (int Block, int Offset) item, int field)
        => BinaryPrimitives.ReadUInt32LittleEndian(document.Blocks[item.Block].Data.AsSpan(item.Offset + field));

    static void WriteVector3(byte[] data, int offset, Vector3 v)
    {
        WriteFloat(data, offset, v.X);
        WriteFloat(data, offset + 4, v.Y);
        WriteFloat(data, offset + 8, v.Z);
    }

    static void WriteFloat(byte[] data, int offset, float value)
        => BinaryPrimitives.WriteSingleLittleEndian(data.AsSpan(offset, 4), value);
}
