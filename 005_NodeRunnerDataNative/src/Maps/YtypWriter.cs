/*
 * Edits and assembles .ytyp map type files by patching a MetaDocument of blocks: fields inside
 * existing records are overwritten, and any list that must grow is written to a new block appended
 * to the document, with the owning array field repointed at it. Write finds each interior's record
 * in the root's archetype pointer list by name hash, then updates entity set names, rooms,
 * portals, interior entities and entity set members, in that order. The room and portal ownership
 * of entities is read from the file before the room and portal lists are rebuilt, so that entity
 * lists can be renumbered against the new ones. Entities pair with the file's records by position,
 * and their pre-edit 128-byte records are kept so that moved or copied entities can reuse them.
 * Build passes a Skeleton of one-room interiors through Write, Duplicate renames one interior and
 * makes it the only archetype listed, and structure descriptions a file lacks are taken from those
 * borrowed from other files.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text;
using NodeRunner.Data.Hashing;
using NodeRunner.Data.Maps;
using NodeRunner.Data.Native.Resources;

namespace NodeRunner.Data.Native.Maps;

/// <summary>
///     Writes a .ytyp (map types) file: the interior edits back, and interiors recombined
///     from parts taken in other .ytyp files. Like the .ymap writer it only changes
///     fields and appends blocks, so whatever it does not know about comes back untouched.
/// </summary>
public sealed class YtypWriter : IMapTypesWriter
{
    /// <summary>
    /// Each entry in a pointer list is a 64-bit value that MetaDocument.Pointer builds and
    /// DecodePointer splits into a block index and a byte position.
    /// </summary>
    private const int PointerSize = 8;
    /// <summary>
    /// Structure given to the blocks that WriteString creates to hold text.
    /// </summary>
    private const uint StringStructure = 0x0000_0010;
    /// <summary>
    /// Fallback structure for new index lists when no existing list in the document has one to
    /// copy.
    /// </summary>
    private const uint UIntStructure = 0x0000_0015;
    /// <summary>
    /// Structure used for a new portal's corner block when the file's first portal has no corners
    /// to copy it from.
    /// </summary>
    private const uint CornerStructure = 0x0000_0033;

    /// <summary>
    /// 0x54 is 84, the same offset CheckedInteriorFields expects for hdTextureDist; Skeleton writes
    /// DefaultHdTextureDistance there.
    /// </summary>
    private const int ArchHdTextureDistance = 0x54;
    /// <summary>
    /// Byte length of one interior record (240); Skeleton lays its records out back to back at
    /// multiples of this, and CheckFields refuses a template whose interior description has another
    /// size.
    /// </summary>
    private const int InteriorArchetypeSize = 0xF0;
    /// <summary>
    /// Offset of blend inside a 112-byte room record; Skeleton sets it to 1 after checking that the
    /// template places it here.
    /// </summary>
    private const int RoomBlend = 0x40;

    /// <summary>The attributes a room is created with: none of the whole-frame bits.</summary>
    public const uint DefaultRoomFlags = 0x60;

    private const float DefaultHdTextureDistance = 5f;

    /// <summary>
    /// Offsets Skeleton relies on when it fills interior records by hand; CheckFields compares each
    /// with the template's own description. Entities (152), rooms (168) and portals (184) are also
    /// the array fields the rest of the class reads and rewrites.
    /// </summary>
    private static readonly (string Name, int Offset)[] CheckedInteriorFields =
    [
        ("lodDist", 8), ("flags", 12), ("hdTextureDist", 84), ("name", 88), ("physicsDictionary", 104),
        ("assetType", 108), ("assetName", 112), ("entities", 152), ("rooms", 168), ("portals", 184)
    ];


    /// <summary>Writes the interiors' edits back into a .ytyp read from <paramref name="source" />.</summary>
    public MapFileContent Write(ReadOnlySpan<byte> source, IReadOnlyList<Archetype> interiors)
        => Write(source, interiors, null);

    /// <summary>
    /// Applies each model interior to its record in source; borrowed supplies entity set, room and
    /// portal descriptions the file lacks when new lists must be created. All edits happen in
    /// memory and the document is serialized once at the end, so any exception is thrown before
    /// bytes are produced.
    /// </summary>
    public MapFileContent Write(ReadOnlySpan<byte> source, IReadOnlyList<Archetype> interiors,
        IReadOnlyList<MetaDocument.StructureInfo>? borrowed)
    {
        var document = MetaDocument.Read(source);

        // The root block must carry the types resource structure; a RootBlock outside the block
        // list is refused before it is used as an index.
        if (document.RootBlock < 0 || document.RootBlock >= document.Blocks.Count ||
            document.Blocks[document.RootBlock].Structure != 3649811809u)
            throw new InvalidDataException("Ce fichier n'est pas un fichier de types (.ytyp).");

        var root = (document.RootBlock, 0);
        // Offset 24 of the root record holds the archetype pointer list; PointerItems leaves out
        // slots that decode to no block.
        var items = PointerItems(document, root, 24);

        foreach (var interior in interiors)
        {
            // An interior is recognised by both its record structure and the name hash at offset
            // 88; when several match, Find keeps the first.
            var matches = items.Find(i => document.Blocks[i.Block].Structure == 273704021u
                                          && ReadUInt32(document, i, 88) == interior.NameHash);

            // List.Find returns default, (0, 0), when nothing matches, so that value is taken as a
            // missing interior.
            if (matches is { Block: 0, Position: 0 })
                throw new InvalidDataException($"L'intérieur 0x{interior.NameHash:X8} n'est pas dans ce fichier.");

            // Offset 200 of the interior record is its entity set array; each set is 48 bytes with
            // its name hash at +8, its room index list at +16 and its entity pointer list at +32.
            var (entitySets, entitySetOffset, fileEntitySets) = Array(document, matches, 200);

            // Sets pair with the model by position: the file may hold fewer, which are then
            // extended, but more means the model was not read from this file. Example: 2 sets in
            // the file and 3 in the model give a new 3-set block whose first two are copies.
            if (fileEntitySets > interior.InteriorEntitySets.Count)
                throw new InvalidDataException("Les entity sets de l'intérieur ne sont pas ceux du fichier.");
            else if (fileEntitySets < interior.InteriorEntitySets.Count)
            {
                (entitySets, entitySetOffset) = AppendEntitySets(document, matches, entitySets, entitySetOffset,
                    fileEntitySets, interior.InteriorEntitySets.Count, borrowed);
                // From here on the count matches the model, so the loops below visit the appended
                // blank sets too.
                fileEntitySets = interior.InteriorEntitySets.Count;
            }

            // Every set's name hash is overwritten, so appended blank sets get theirs here.
            for (var i = 0; i < fileEntitySets; i++)
                BinaryPrimitives.WriteUInt32LittleEndian(
                    document.Blocks[entitySets].Data.AsSpan(entitySetOffset + (i * 48) + 8),
                    interior.InteriorEntitySets[i].NameHash);

            // Pre-edit copies of each entity's 128-byte record, taken before any placement is
            // written, for AddEntities to clone when an entity was moved or copied from one of
            // them.
            var originals = new Dictionary<MapEntity, byte[]>();

            CollectOriginals(document,
                PointerItems(document, matches, 152),
                interior.InteriorEntities,
                originals);

            // Entity set members go into the same dictionary, so an entity moved between a set and
            // the interior's own list still finds its record.
            for (var i = 0; i < fileEntitySets; i++)
                CollectOriginals(document,
                    PointerItems(document, (entitySets, entitySetOffset + (i * 48)), 32),
                    interior.InteriorEntitySets[i].Entities,
                    originals);

            // Raw slot count of the entity pointer list, null slots included, which bounds the
            // entity indexes Owners accepts.
            var itemCount = Array(document, matches, 152).Count;

            // Owners runs here, on the file's room and portal lists, because WriteRooms and
            // WritePortals may replace those lists; the Layout keeps the old ownership for
            // WriteInteriorEntities to compare against.
            var layout = new Layout(
                Owners(document, matches, 168, 112, 96, itemCount),
                Owners(document, matches, 184, 64, 48, itemCount),
                interior.InteriorRooms.Select(r => r.SourceIndex).ToArray(),
                interior.InteriorPortals.Select(p => p.SourceIndex).ToArray(),
                LayoutChanged(document, matches, interior));

            // Rooms and portals are written before entities so that the owner lists the entity
            // step renumbers or rewrites belong to the final room and portal lists.
            WriteRooms(document, matches, interior, layout.Rebuilt, borrowed);
            WritePortals(document, matches, interior.InteriorPortals, layout.Rebuilt, borrowed);
            WriteInteriorEntities(document, matches, interior.InteriorEntities, originals, layout);

            // Entity sets come last; the model's room count bounds which room a set member may be
            // given.
            for (var i = 0; i < fileEntitySets; i++)
                WriteEntitySet(document, matches, (entitySets, entitySetOffset + (i * 48)),
                    interior.InteriorEntitySets[i].Entities, originals, interior.InteriorRooms.Count);
        }

        // Serializes every block, including those appended above; the second value is handed to
        // MapFileContent alongside the bytes.
        var (bytes, total) = document.Write();
        return new MapFileContent(bytes, total);
    }

    /// <summary>Writes a brand new .ytyp holding whole interiors taken from other files.</summary>
    public MapFileContent Build(ReadOnlySpan<byte> template, string name, IReadOnlyList<Archetype> interiors,
        IReadOnlyList<MetaDocument.StructureInfo>? borrowed)
        => Write(Skeleton(template, name, interiors), interiors, borrowed);

    /// <summary>
    ///     A .ytyp holding only the archetypes of <paramref name="interiors" />, each with a lone
    ///     limbo room, built on the structure descriptions of <paramref name="template" />.
    /// </summary>
    internal static byte[] Skeleton(ReadOnlySpan<byte> template, string name, IReadOnlyList<Archetype> interiors)
    {
        // Only the template's structure descriptions and the layout of its archetype list are
        // used; its blocks are discarded below.
        var document = MetaDocument.Read(template);

        if (document.RootBlock < 0 || document.RootBlock >= document.Blocks.Count ||
            document.Blocks[document.RootBlock].Structure != 3649811809u)
            throw new InvalidDataException("Le modèle n'est pas un fichier de types (.ytyp).");

        // Descriptions that the skeleton and the later Write need; all are checked for presence
        // here, and two of them for layout below.
        uint[] needed =
        [
            273704021u, 186126833u,
            2572186314u, 3461354627u
        ];

        foreach (var structure in needed)
        {
            if (document.FindStructure(structure) is null)
                throw new InvalidDataException("Le modèle ne décrit pas les intérieurs, salles, portails " +
                                               "et objets.");
        }

        // Skeleton fills interior and room records at fixed offsets, so a template whose
        // descriptions place those fields elsewhere is refused.
        CheckFields(document.FindStructure(273704021u)!,
            InteriorArchetypeSize, CheckedInteriorFields);

        CheckFields(document.FindStructure(186126833u)!,
            112, [("blend", RoomBlend), ("flags", 0x4C)]);

        // Both values are read before Blocks.Clear, since they depend on the template's root block
        // and its archetype list.
        var archetypeArray = PointerArrayStructure(document);
        // Size of the root record: the description's size when the template has one, otherwise the
        // length of the template's root block.
        var resourceSize = document.FindStructure(3649811809u)?.Size ?? document.Blocks[document.RootBlock].Data.Length;

        // Write pairs model rooms with the skeleton's single room by SourceIndex, so each interior
        // must list that room first with SourceIndex 0; an interior with no rooms is refused too.
        if (interiors.Any(i => i.InteriorRooms.Count == 0 || i.InteriorRooms[0].SourceIndex != 0))
            throw new ArgumentException("A new interior starts with its limbo room (SourceIndex 0).", nameof(interiors));

        // From here the document keeps only its name and structure descriptions and is refilled
        // block by block, the root first.
        document.Blocks.Clear();
        document.Name = name;

        var resource = new byte[resourceSize];
        // Offset 40 of the root record holds the file's name hash, the Joaat hash of the
        // lowercased name.
        BinaryPrimitives.WriteUInt32LittleEndian(resource.AsSpan(40), Joaat.Hash(name.ToLowerInvariant()));
        document.Blocks.Add(new(3649811809u, resource));

        document.RootBlock = 0;
        // Index the next Add gives, which is the interior records block, not the root; the
        // pointers and array fields below use it as such.
        var resourceBlock = document.Blocks.Count;

        // All interiors share one block, each record at i * 240, and items collects one pointer
        // per interior for the archetype list.
        var synthetics = new byte[interiors.Count * InteriorArchetypeSize];
        document.Blocks.Add(new(273704021u, synthetics));
        var items = new byte[interiors.Count * (PointerSize * 1)];

        for (var i = 0; i < interiors.Count; i++)
        {
            var interior = interiors[i];
            var itemOffset = i * InteriorArchetypeSize;

            // The record starts zeroed; these writes fill the scalar fields at the offsets
            // CheckFields just confirmed, while rooms, portals, entities and entity sets are left
            // to Write.
            BinaryPrimitives.WriteSingleLittleEndian(
                synthetics.AsSpan(itemOffset + 8), interior.LodDistance);
            BinaryPrimitives.WriteUInt32LittleEndian(
                synthetics.AsSpan(itemOffset + 12), interior.Flags);
            BinaryPrimitives.WriteSingleLittleEndian(
                synthetics.AsSpan(itemOffset + ArchHdTextureDistance), DefaultHdTextureDistance);
            BinaryPrimitives.WriteUInt32LittleEndian(
                synthetics.AsSpan(itemOffset + 88), interior.NameHash);
            BinaryPrimitives.WriteUInt32LittleEndian(
                synthetics.AsSpan(itemOffset + 104), interior.PhysicsDictionaryHash);
            BinaryPrimitives.WriteUInt32LittleEndian(
                synthetics.AsSpan(itemOffset + 108), 4);
            BinaryPrimitives.WriteUInt32LittleEndian(
                synthetics.AsSpan(itemOffset + 112), interior.AssetNameHash);

            // Pointer to this interior's record, stored in slot i of the archetype list.
            BinaryPrimitives.WriteUInt64LittleEndian(items.AsSpan(i * PointerSize),
                MetaDocument.Pointer(resourceBlock, itemOffset));

            // Each interior starts with its limbo room only.
            var room = new byte[112];
            // Limbo bounds start as an inverted box, minimum at float.MaxValue and maximum at
            // float.MinValue; when Build passes the skeleton to Write, WriteRooms overwrites them
            // with the model's bounds.
            WriteVector3(room, 32, new Vector3(float.MaxValue));
            WriteVector3(room, 48, new Vector3(float.MinValue));
            WriteFloat(room, RoomBlend, 1);
            BinaryPrimitives.WriteUInt32LittleEndian(room.AsSpan(76), DefaultRoomFlags);
            // Offset 88 is where WriteRooms stores ExteriorVisibilityDepth; the new room starts at
            // -1.
            BinaryPrimitives.WriteInt32LittleEndian(room.AsSpan(88), -1);

            // Each interior gets a one-room block of its own, which Rebuild copies from for
            // SourceIndex 0.
            var roomsBlock = document.Blocks.Count;
            document.Blocks.Add(new(186126833u, room));

            SetArray(document, (resourceBlock, itemOffset), 168, roomsBlock, 0, 1);
            // The name string goes in a block appended after the room block, so the room block
            // index taken above stays valid.
            WriteString(document, (roomsBlock, 8), "limbo");
        }

        // The new archetype list block takes the structure that the template's own list had.
        var array = document.Blocks.Count;
        document.Blocks.Add(new(archetypeArray, items));
        // Points offset 24 of the root record, block 0, at the pointer list.
        SetArray(document, (0, 0), 24, array, 0, interiors.Count);

        // Only the bytes are returned; Build feeds them straight to Write.
        return document.Write().Item1;
    }

    /// <summary>Makes a .ytyp holding only one interior of another, renamed.</summary>
    public static byte[] Duplicate(ReadOnlySpan<byte> source, uint sourceHash, string name)
    {
        var document = MetaDocument.Read(source);

        if (document.RootBlock < 0 || document.RootBlock >= document.Blocks.Count ||
            document.Blocks[document.RootBlock].Structure != 3649811809u)
            throw new InvalidDataException("Ce fichier n'est pas un fichier de types (.ytyp).");

        (int Block, int Position) root = (document.RootBlock, 0);

        var items = PointerItems(document, root, 24);

        // Same lookup as in Write: interior record structure plus the name hash at offset 88,
        // first match kept.
        var matches = items.Find(i => document.Blocks[i.Block].Structure == 273704021u
                                      && ReadUInt32(document, i, 88) == sourceHash);

        if (matches is { Block: 0, Position: 0 })
            throw new InvalidDataException($"L'intérieur 0x{sourceHash:X8} n'est pas dans ce fichier.");

        // MLO renaming: the hash the game searches for, everything else shared with the source.
        var hash = Joaat.Hash(name.ToLowerInvariant());
        // Both the name hash (88) and the asset name hash (112) take the new name's hash; the
        // other fields stay as in the source record.
        var data = document.Blocks[matches.Block].Data;
        BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(matches.Position + 88), hash);
        BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(matches.Position + 112), hash);

        // A new .ytyp names itself after the MLO being renamed.
        BinaryPrimitives.WriteUInt32LittleEndian(document.Blocks[root.Block].Data.AsSpan(40), hash);
        document.Name = name;

        // The archetype list holds the duplicated interior alone.
        var pointer = new byte[PointerSize];
        // A fresh one-slot pointer list with the old list's structure replaces the root's
        // archetype list, so the other archetypes are no longer listed.
        BinaryPrimitives.WriteUInt64LittleEndian(pointer, MetaDocument.Pointer(matches.Block, matches.Position));
        var list = document.Blocks.Count;
        document.Blocks.Add(new(PointerArrayStructure(document), pointer));
        SetArray(document, root, 24, list, 0, 1);

        // Composite entity types are not carried over.
        if (FieldOffset(document.FindStructure(3649811809u), "compositeEntityTypes") is { } compositeField)
            SetArray(document, root, compositeField, 0, 0, 0);

        return document.Write().Item1;
    }

    /// <summary>
    /// Looks up a field's offset in a structure description by the Joaat hash of its name; null
    /// when the description or the field is absent, which lets Duplicate skip a field the file does
    /// not describe.
    /// </summary>
    private static int? FieldOffset(MetaDocument.StructureInfo? structure, string field)
    {
        if (structure == null) return null;
        var fieldHash = Joaat.Hash(field);

        // Entries of 16 bytes: the field's name hash, then its offset.
        for (var i = 0; i + 16 <= structure.Entries.Length; i += 16)
        {
            // The first entry with the hash wins.
            if (BinaryPrimitives.ReadUInt32LittleEndian(structure.Entries.AsSpan(i)) == fieldHash)
                return BinaryPrimitives.ReadInt32LittleEndian(structure.Entries.AsSpan(i + 4));
        }

        return null;
    }

    /// <summary>Checks that a template's structure has the expected size and field offsets.</summary>
    private static void CheckFields(MetaDocument.StructureInfo structure, int size,
        (string Name, int Offset)[] fields)
    {
        // Size must match exactly, whatever the field offsets say.
        if (structure.Size != size)
            throw new InvalidDataException(
                $"Taille inattendue de la structure 0x{structure.NameHash:X8} dans le modèle.");

        // Hash-to-offset table of every entry; a later duplicate hash overwrites an earlier one.
        var offsets = new Dictionary<uint, int>();

        for (var i = 0; i + 16 <= structure.Entries.Length; i += 16)
        {
            offsets[BinaryPrimitives.ReadUInt32LittleEndian(structure.Entries.AsSpan(i))] =
                BinaryPrimitives.ReadInt32LittleEndian(structure.Entries.AsSpan(i + 4));
        }

        foreach (var (name, offset) in fields)
        {
            // A field the description does not list passes; only a listed field at another offset
            // is refused. Example: blend listed at 0x44 instead of 0x40 throws.
            if (offsets.TryGetValue(Joaat.Hash(name), out var position) && position != offset)
                throw new InvalidDataException($"Champ {name} à un emplacement inattendu dans le modèle.");
        }
    }

    /// <summary>Whether a .ytyp can serve as a skeleton: the structures every interior is made of.</summary>
    public static bool CanBeTemplate(ReadOnlySpan<byte> source)
    {
        // Applies the same root and structure presence checks as Skeleton but not its size and
        // field checks, so a file passing here may still be refused by Skeleton.
        var document = MetaDocument.Read(source);

        return document.RootBlock >= 0 && document.RootBlock < document.Blocks.Count &&
               document.Blocks[document.RootBlock].Structure == 3649811809u &&
               new uint[]
               {
                   273704021u, 186126833u,
                   2572186314u, 3461354627u
               }.All(s => document.FindStructure(s) is not null);
    }

    /// <summary>A .ytyp's own description of one structure, for handing to other saves.</summary>
    public static MetaDocument.StructureInfo? Structure(ReadOnlySpan<byte> source, uint structure)
        => MetaDocument.Read(source).FindStructure(structure);

    /// <summary>
    ///     The descriptions the interiors need that <paramref name="source" /> lacks:
    ///     entity sets, rooms and portals.
    /// </summary>
    public static IReadOnlyList<uint> MissingStructures(ReadOnlySpan<byte> source,
        IReadOnlyList<Archetype> interiors)
    {
        // Each kind of content is checked only when some interior has any of it.
        var document = MetaDocument.Read(source);
        var missing = new List<uint>();

        if (interiors.Any(i => i.InteriorEntitySets.Count > 0)) missing.Add(3601308153u);
        if (interiors.Any(i => i.InteriorRooms.Count > 0)) missing.Add(186126833u);
        if (interiors.Any(i => i.InteriorPortals.Count > 0)) missing.Add(2572186314u);

        // Hashes the document already describes are dropped; the rest keep the order entity sets,
        // rooms, portals.
        return missing.Where(n => document.FindStructure(n) is null).ToList();
    }

    /// <summary>
    ///     Adds a structure description the document lacks, taken from those borrowed
    ///     from other files.
    /// </summary>
    private static void RequireStructure(MetaDocument document, uint structure,
        IReadOnlyList<MetaDocument.StructureInfo>? borrowed, string what)
    {
        // Does nothing when the document already has the description, so it can be called before
        // every rebuild.
        if (document.FindStructure(structure) is null)
        {
            // The first borrowed description with the same name hash is added as it is; its layout
            // is not compared with the offsets this class writes.
            var copy = borrowed?.FirstOrDefault(b => b.NameHash == structure);
            if (copy is null) throw new InvalidDataException($"description des {what} introuvable (aucun autre .ytyp n'en a)");

            document.Structures.Add(copy);
        }
    }

    /// <summary>
    ///     Whether rooms or portals were added, removed or reordered, so that their lists
    ///     must be rebuilt.
    /// </summary>
    private static bool LayoutChanged(MetaDocument document, (int, int) interior, Archetype archetype)
    {
        // A count change is enough; otherwise any item whose SourceIndex differs from its position
        // marks a reorder or a new item. Example: rooms with SourceIndex [0, 2, 1] give true.
        if (Array(document, interior, 168).Count != archetype.InteriorRooms.Count
            || Array(document, interior, 184).Count != archetype.InteriorPortals.Count) return true;

        return archetype.InteriorRooms.Select((r, i) => r.SourceIndex != i).Any(c => c)
               || archetype.InteriorPortals.Select((p, i) => p.SourceIndex != i).Any(c => c);
    }

    /// <summary>For each entity index, the room or portal that holds it (-1 if none).</summary>
    private static int[] Owners(MetaDocument document, (int Block, int Position) interior, int field, int size,
        int objectsField,
        int itemCount)
    {
        // Every slot starts at -1, meaning no owner.
        var owners = new int[itemCount];
        System.Array.Fill(owners, -1);

        var (list, listAt, count) = Array(document, interior, field);

        for (var i = 0; i < count; i++)
        {
            // Each room or portal record has a list of 32-bit entity indexes at objectsField (96
            // for rooms, 48 for portals).
            var (block, offset, objectCount) = Array(document, (list, listAt + (i * size)), objectsField);

            for (var j = 0; j < objectCount; j++)
            {
                var index = BinaryPrimitives.ReadUInt32LittleEndian(document.Blocks[block].Data
                    .AsSpan(offset + (j * 4)));
                // Indexes past the entity list are skipped, and an entity listed by two owners
                // ends with the later one. Example: room 0 lists [1, 3] and room 2 lists [3],
                // giving owners[1] = 0 and owners[3] = 2.
                if (index < owners.Length) owners[index] = i;
            }
        }

        return owners;
    }

    /// <summary>
    ///     A new list of rooms or portals copied from the given sources in order; negative
    ///     sources get a blank item with the cleared fields emptied.
    /// </summary>
    private static (int Block, int Position) Rebuild(MetaDocument document, (int Block, int Position) interior,
        int field,
        int size, uint structure, IReadOnlyList<int> sources, int[] cleared)
    {
        var (block, offset, count) = Array(document, interior, field);

        // A blank item starts as a copy of an existing one, the second if there is one.
        var blank = new byte[size];
        // Copying the second item means the blank is not modeled on item 0 when another item
        // exists; with no items at all the blank stays zeroed.
        if (count > 0) document.Blocks[block].Data.AsSpan(offset + (count > 1 ? size : 0), size).CopyTo(blank);
        // Each cleared offset is a 12-byte array or string header, pointer and two counts, so the
        // blank does not share that list with the item it was copied from.
        foreach (var slice in cleared) blank.AsSpan(slice, 12).Clear();

        var data = new byte[sources.Count * size];

        // Example: sources [0, -1, 2] copy item 0, a blank, then item 2 into positions 0 to 2.
        for (var i = 0; i < sources.Count; i++)
        {
            var source = sources[i];
            // A source past the file's items means the model does not belong to this file; a
            // negative source is a new item.
            if (source >= count)
                throw new InvalidDataException("Les salles ou portails de l'intérieur ne sont pas ceux du fichier.");

            (source < 0 ? blank : document.Blocks[block].Data.AsSpan(offset + (source * size), size))
                .CopyTo(data.AsSpan(i * size));
        }

        // The old list stays in its block; the array field is repointed at the new one, whose
        // block and position are returned.
        var newBlock = document.Blocks.Count;
        document.Blocks.Add(new(structure, data));
        SetArray(document, interior, field, newBlock, 0, sources.Count);

        return (newBlock, 0);
    }

    /// <summary>
    ///     Moves the interior's entity sets to a new, longer list: the file's sets copied over,
    ///     the rest left blank to be filled in.
    /// </summary>
    private static (int Block, int Position) AppendEntitySets(MetaDocument document, (int Block, int Position) interior,
        int block, int offset, int fileCount, int count, IReadOnlyList<MetaDocument.StructureInfo>? borrowed)
    {
        // A file whose interiors had no sets may lack their description, so it is borrowed before
        // a block of that structure is created.
        RequireStructure(document, 3601308153u, borrowed, "entity sets");

        var data = new byte[count * 48];

        // Only the missing rest is blank; the file's own sets carry on from here.
        if (fileCount > 0) document.Blocks[block].Data.AsSpan(offset, fileCount * 48).CopyTo(data);

        var newBlock = document.Blocks.Count;
        document.Blocks.Add(new(3601308153u, data));
        SetArray(document, interior, 200, newBlock, 0, count);

        return (newBlock, 0);
    }

    /// <summary>Remembers the file's record of each entity, pairing them in list order.</summary>
    private static void CollectOriginals(MetaDocument document,
        List<(int Block, int Position)> items, IReadOnlyList<MapEntity> entities, Dictionary<MapEntity, byte[]> into)
    {
        // Pairs the n-th entity record among items with entities[n]; pointer items of other
        // structures are passed over without using up an entity, and records past the end of
        // entities are ignored.
        var entityIndex = 0;

        foreach (var (block, position) in items)
        {
            if (document.Blocks[block].Structure != 3461354627u || entityIndex >= entities.Count) continue;

            // A copy is stored, so later placement writes into the block do not alter it; a
            // MapEntity seen twice keeps the later record.
            into[entities[entityIndex++]] = document.Blocks[block].Data.AsSpan(position, 128).ToArray();
        }
    }

    /// <summary>
    ///     Writes new entities into a new block of records: each a copy of the record of the
    ///     entity it came from, or a blank one with its fields filled in.
    /// </summary>
    private static List<(int Block, int Position)> AddEntities(MetaDocument document, List<MapEntity> added, 
        Dictionary<MapEntity, byte[]> originals)
    {
        var result = new List<(int Block, int Position)>();
        // No block is added when there is nothing to add.
        if (added.Count == 0) return result;
        var records = new byte[added.Count * 128];
        var block = document.Blocks.Count;
        document.Blocks.Add(new(3461354627u, records));

        // An entity moved or copied from another carries its nearest known ancestor's record.
        byte[]? blank = null;

        for (var i = 0; i < added.Count; i++)
        {
            var o = i * 128;

            // Walks the MovedFrom chain until it reaches an entity whose record was collected.
            // Example: C moved from B moved from A, with only A in the file, copies A's record.
            var source = added[i].MovedFrom;
            while (source is not null && !originals.ContainsKey(source)) source = source.MovedFrom;

            if (source is not null)
                originals[source].CopyTo(records, o);
            else
            {
                // The blank template is made once per call: the first 128 bytes of the first
                // entity block in the document, or zeros when there is none.
                blank ??= AnyEntity(document) ?? new byte[128];
                blank.CopyTo(records, o);
                YmapWriter.WriteNewEntityFields(records, o, added[i]);
            }

            // Placement is written over copies too, so a copied entity gets its own position,
            // rotation and scale.
            WritePlacement(records, o, added[i]);
            // Positions are in the new block, in the order of added, for the caller to list as
            // pointers.
            result.Add((block, o));
        }

        return result;
    }

    /// <summary>Writes the rooms' fields, rebuilding their list first when the layout changed.</summary>
    private static void WriteRooms(MetaDocument document, (int Block, int Position) interior, Archetype archetype,
        bool rebuild,
        IReadOnlyList<MetaDocument.StructureInfo>? borrowed)
    {
        var rooms = archetype.InteriorRooms;
        var (block, offset, count) = Array(document, interior, 168);

        if (rebuild)
        {
            // Rebuild clears the name string (8) and entity list (96) of new rooms, so they start
            // with no name and no entities.
            RequireStructure(document, 186126833u, borrowed, "salles");
            (block, offset) = Rebuild(document, interior, 168,
                112, 186126833u,
                rooms.Select(r => r.SourceIndex).ToList(), [8, 0x60]);
            count = rooms.Count;
        }

        // Without a rebuild the model must have exactly the file's room count, since fields are
        // written in place by position.
        if (count != rooms.Count)
            throw new InvalidDataException("Les salles de l'intérieur ne sont pas celles du fichier.");

        for (var i = 0; i < count; i++)
        {
            var room = rooms[i];
            var o = offset + (i * 112);
            var data = document.Blocks[block].Data;

            // Each room's fields are overwritten from the model by position, whether it was
            // copied, blank or untouched.
            WriteVector3(data, o + 32, room.BoundsMin);
            WriteVector3(data, o + 48, room.BoundsMax);
            BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(o + 68), room.TimecycleHash);
            BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(o + 72),
                room.SecondaryTimecycleHash);
            BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(o + 76), room.Flags);
            BinaryPrimitives.WriteInt32LittleEndian(data.AsSpan(o + 84), room.FloorId);
            BinaryPrimitives.WriteInt32LittleEndian(data.AsSpan(o + 88),
                room.ExteriorVisibilityDepth);
            var index = i;
            // Offset 80 counts the portals touching this room from either side. Example: portals
            // 0→1 and 1→2 give room 1 a count of 2 and rooms 0 and 2 a count of 1.
            BinaryPrimitives.WriteInt32LittleEndian(data.AsSpan(o + 80),
                archetype.InteriorPortals.Count(p => p.RoomFrom == index || p.RoomTo == index));

            // A new string block is added only when the name changed, so unchanged rooms keep
            // their string; a name set to empty clears the field.
            if (ReadString(document, (block, o + 8)) != room.Name)
                WriteString(document, (block, o + 8), room.Name);
        }
    }

    /// <summary>
    ///     Writes the portals' fields and corners, rebuilding their list first when the layout
    ///     changed; a new portal gets a corner list of its own.
    /// </summary>
    private static void WritePortals(MetaDocument document, (int Block, int Position) interior,
        IReadOnlyList<InteriorPortal> portals, bool rebuild, IReadOnlyList<MetaDocument.StructureInfo>? borrowed)
    {
        var (block, offset, count) = Array(document, interior, 184);

        // The corner structure is read before Rebuild replaces the portal list, while the file's
        // first portal is still there to copy it from.
        if (rebuild && portals.Count > 0)
        {
            var structure = CornerStructure;

            if (count > 0)
            {
                var (fileCorners, _, fileCornerCount) = Array(document, (block, offset), 32);
                if (fileCornerCount > 0) structure = document.Blocks[fileCorners].Structure;
            }

            // Rebuild clears the corners (32) and entity list (48) of new portals; copied portals
            // keep their corner list pointer.
            RequireStructure(document, 2572186314u, borrowed, "portails");
            (block, offset) = Rebuild(document, interior, 184,
                64, 2572186314u,
                portals.Select(p => p.SourceIndex).ToList(), [32, 48]);
            count = portals.Count;

            // A new portal has no corner list yet.
            for (var i = 0; i < count; i++)
            {
                if (portals[i].SourceIndex < 0)
                {
                    // Corners are 16 bytes each; the position is written below with the other
                    // fields, and the fourth float is set to NaN.
                    var corners = new byte[portals[i].Corners.Count * 16];

                    for (var j = 0; j < portals[i].Corners.Count; j++) WriteFloat(corners, (j * 16) + 12, float.NaN);

                    var cornerBlock = document.Blocks.Count;
                    document.Blocks.Add(new(structure, corners));
                    // Points the new portal's corner field at its own block, so the count check
                    // below passes for it.
                    SetArray(document, (block, offset + (i * 64)),
                        32, cornerBlock, 0, portals[i].Corners.Count);
                }
            }
        }
        else if (rebuild)
        {
            // With no portals left, the array field is cleared instead of rebuilt.
            SetArray(document, interior, 184, -1, 0, 0);
            count = 0;
        }

        // Without a rebuild the model must keep the file's portal count, since fields are written
        // in place by position.
        if (count != portals.Count)
            throw new InvalidDataException("Les portails de l'intérieur ne sont pas ceux du fichier.");

        for (var i = 0; i < count; i++)
        {
            var portal = portals[i];
            var o = offset + (i * 64);
            var data = document.Blocks[block].Data;

            // RoomFrom, RoomTo, MirrorPriority and Opacity are cast to uint, so a negative value
            // is stored in two's complement.
            BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(o + 8),
                (uint)portal.RoomFrom);
            BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(o + 12),
                (uint)portal.RoomTo);
            BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(o + 16), portal.Flags);
            BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(o + 20),
                (uint)portal.MirrorPriority);
            BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(o + 24),
                (uint)portal.Opacity);
            BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(o + 28),
                portal.AudioOcclusionHash);

            var (cornerBlock, cornerOffset, cornerCount) =
                Array(document, (block, o), 32);

            // A copied portal must keep its file corner count, since corners are only written in
            // place.
            if (cornerCount != portal.Corners.Count)
                throw new InvalidDataException("Les coins du portail ne sont pas ceux du fichier.");

            // Only the first 12 bytes of each 16-byte corner are written; the fourth float keeps
            // what it had.
            for (var j = 0; j < cornerCount; j++)
                WriteVector3(document.Blocks[cornerBlock].Data, cornerOffset + (j * 16), portal.Corners[j]);
        }
    }

    #region MetaDocument access

    /// <summary>
    /// Reads ASCII text through the same header shape as arrays: the count is the byte length, and
    /// the text ends at the first zero byte, or at the count if none. An empty or null header gives
    /// the empty string.
    /// </summary>
    private static string ReadString(MetaDocument document, (int Block, int Position) field)
    {
        var (block, offset, count) = Array(document, field, 0);
        if (count == 0) return "";

        var span = document.Blocks[block].Data.AsSpan(offset, count);
        var end = span.IndexOf((byte)0);
        return Encoding.ASCII.GetString(end >= 0 ? span[..end] : span);
    }

    /// <summary>
    ///     Points a string field at a new block holding the text; an empty text clears the field.
    /// </summary>
    private static void WriteString(MetaDocument document, (int Block, int Position) field, string text)
    {
        var data = document.Blocks[field.Block].Data.AsSpan(field.Position);

        if (text.Length == 0)
        {
            // 12 bytes: the 8-byte pointer and the two 16-bit counts.
            data[..12].Clear();
            return;
        }

        // One extra zero byte ends the text; the first count is the text length and the second the
        // block size, so "limbo" stores 5 and 6. Encoding.ASCII writes '?' for characters outside
        // ASCII.
        var bytes = new byte[text.Length + 1];
        Encoding.ASCII.GetBytes(text, bytes);

        var block = document.Blocks.Count;
        document.Blocks.Add(new(StringStructure,bytes));
        // The field points at offset 0 of the new block; a previous text block is no longer
        // referenced by this field.
        BinaryPrimitives.WriteUInt64LittleEndian(data, MetaDocument.Pointer(block, 0));
        BinaryPrimitives.WriteUInt16LittleEndian(data[8..], (ushort)text.Length);
        BinaryPrimitives.WriteUInt16LittleEndian(data[10..], (ushort)bytes.Length);
    }

    /// <summary>
    ///     Writes the interior's entities: deleted ones dropped, new ones appended, and the
    ///     rooms' and portals' entity lists brought up to date.
    /// </summary>
    private static void WriteInteriorEntities(MetaDocument document, (int Block, int Position) interior,
        IReadOnlyList<MapEntity> entities,
        Dictionary<MapEntity, byte[]> originals, Layout layout)
    {
        var items = PointerItems(document, interior, 152);
        // Placements of the file's entities are written in place first; updated is how many entity
        // records the file had, paired with the first entities.
        var updated = WriteEntities(document, items, entities);

        // indexes maps each old item position to its new one, -1 for a dropped entity; kept
        // collects surviving pointer items; places records the room and portal of each survivor in
        // the new order.
        var indexes = new int[items.Count];
        var kept = new List<(int Block, int Position)>();
        var places = new List<(int, int)>();

        var rebuilt = layout.Rebuilt;
        var placeIndex = 0;

        for (var item = 0; item < items.Count; item++)
        {
            // Items of other structures are never deleted and do not advance placeIndex, so they
            // keep their file place.
            var isEntity = document.Blocks[items[item].Block].Structure == 3461354627u;
            var keep = !isEntity || !entities[placeIndex].IsDeleted;

            if (keep)
            {
                // FilePlace translates the file's owner of this item into the new room and portal
                // positions, so an unmoved entity compares equal even after rooms were reordered;
                // items past the owner table have no place.
                var filePlace = item < layout.FileRooms.Length ? layout.FilePlace(item) : (-1, -1);
                var place = isEntity ? (entities[placeIndex].InteriorRoom, entities[placeIndex].InteriorPortal) : filePlace;

                // Any entity whose room or portal differs from where the file put it forces every
                // owner list to be rewritten.
                rebuilt |= place != filePlace;
                places.Add(place);
            }

            if (isEntity) placeIndex++;

            // Dropped items map to -1 so Renumber removes them from owner lists.
            indexes[item] = keep ? kept.Count : -1;
            if (keep) kept.Add(items[item]);
        }

        // Entities past the file's records are new; new ones already marked deleted are not
        // written.
        var added = entities.Skip(updated).Where(e => !e.IsDeleted).ToList();

        // Nothing was removed, added or moved, so the entity list and owner lists stay as they
        // are.
        if (kept.Count == items.Count && added.Count == 0 && !rebuilt) return;

        var newTargets = new List<(int Block, int Position)>();
        var newPortalTargets = new List<(int Block, int Position)>();

        // Each tuple uses the (Block, Position) shape for (new entity index, target room or
        // portal). Example: with 5 kept items, an added entity in room 2 gives (5, 2).
        foreach (var (block, position) in AddEntities(document, added, originals))
        {
            // newTargets.Count is the index into added, so the portal target must be taken before
            // newTargets grows.
            newPortalTargets.Add((kept.Count, added[newTargets.Count].InteriorPortal));
            newTargets.Add((kept.Count, added[newTargets.Count].InteriorRoom));
            kept.Add((block, position));
        }

        // The entity pointer list now holds the survivors in file order, followed by the new
        // records.
        WritePointers(document, interior, 152, kept);

        if (!rebuilt)
        {
            // Without moves, existing owner lists only need old indexes remapped and new entities
            // appended.
            Renumber(document, interior, 168, 112,
                96, indexes, newTargets);

            Renumber(document, interior, 184, 64,
                48, indexes, newPortalTargets);

            return;
        }

        // Entities moved between rooms or portals: every owner list is written anew.
        places.AddRange(added.Select(e => (e.InteriorRoom, e.InteriorPortal)));

        // places is indexed by new entity position, so room lists are rebuilt from the room halves
        // and portal lists from the portal halves.
        WriteOwnerLists(document, interior, 168, 112,
            96, places.Select(p => p.Item1).ToArray());

        WriteOwnerLists(document, interior, 184, 64,
            48, places.Select(p => p.Item2).ToArray());
    }

    /// <summary>
    /// Gives each room or portal i the ascending list of entity indexes e with ownerOf[e] == i.
    /// Example: ownerOf [0, -1, 0, 1] gives owner 0 [0, 2] and owner 1 [3]; owners past the list's
    /// count are dropped.
    /// </summary>
    private static void WriteOwnerLists(MetaDocument document, (int Block, int Position) interior, int field,
        int size,
        int objectsField, int[] ownerOf)
    {
        var (block, offset, count) = Array(document, interior, field);

        for (var i = 0; i < count; i++)
        {
            var list = new List<uint>();
            for (var e = 0; e < ownerOf.Length; e++) if (ownerOf[e] == i) list.Add((uint)e);

            WriteList(document, (block, offset + (i * size)), objectsField, list);
        }
    }

    /// <summary>
    ///     A list longer than the one in the file goes into a block of its own; one that fits
    ///     is written in place.
    /// </summary>
    private static void WriteList(MetaDocument document, (int Block, int Position) owner, int field,
        List<uint> list)
    {
        var (block, offset, count) = Array(document, owner, field);

        if (list.Count > count)
        {
            // A grown list goes into a new block of UIntStructure; the old one is no longer
            // referenced by this field.
            block = document.Blocks.Count;
            offset = 0;
            document.Blocks.Add(new(UIntStructure, new byte[list.Count * 4]));
        }

        for (var i = 0; i < list.Count; i++)
            BinaryPrimitives.WriteUInt32LittleEndian(document.Blocks[block].Data.AsSpan(offset + (i * 4)), list[i]);

        // Count and capacity both become the new length, so a list written in place shrinks
        // without clearing its tail.
        SetArray(document, owner, field, block, offset, list.Count);
    }

    /// <summary>
    /// Same steps as WriteInteriorEntities for one entity set, but ownership here is a per-entity
    /// room index list at offset 16 of the set, paired by position with the pointer list at 32.
    /// </summary>
    private static void WriteEntitySet(MetaDocument document, (int Block, int Position) interior,
        (int Block, int Position) set,
        IReadOnlyList<MapEntity> entities, Dictionary<MapEntity, byte[]> originals, int roomCount)
    {
        var items = PointerItems(document, set, 32);
        var updated = WriteEntities(document, items, entities);

        var (flags, flagsOffset, flagCount) = Array(document, set, 16);
        var newFlags = new List<(int, int)>();
        var newRooms = new List<uint>();

        var rebuilt = false;
        var placeIndex = 0;

        for (var item = 0; item < items.Count; item++)
        {
            var isEntity = document.Blocks[items[item].Block].Structure == 3461354627u;
            // Deleted entities are dropped; items of other structures are kept.
            var keep = !isEntity || !entities[placeIndex].IsDeleted;

            var room = isEntity ? entities[placeIndex].InteriorRoom : -1;

            if (isEntity) placeIndex++;

            if (keep)
            {
                newFlags.Add(items[item]);

                // Survivors beyond the file's room list get no room entry here; they are padded
                // with room 0 below only when entities are added.
                if (item < flagCount)
                {
                    var fileRoom = BinaryPrimitives.ReadUInt32LittleEndian(
                        document.Blocks[flags].Data.AsSpan(flagsOffset + (item * 4)));

                    // An entity in no known room keeps the room the file gave it.
                    var newRoom = room >= 0 && room < roomCount ? (uint)room : fileRoom;
                    rebuilt |= newRoom != fileRoom;
                    newRooms.Add(newRoom);
                }
            }
        }

        var added = entities.Skip(updated).Where(e => !e.IsDeleted).ToList();

        // Nothing dropped, added or moved, so the set is left as the file had it.
        if (newFlags.Count == items.Count && added.Count == 0 && !rebuilt) return;

        // Padding newRooms up to the survivors' count lines the rooms of added entities up with
        // their pointers; an added entity with InteriorRoom -1 also gets room 0.
        if (added.Count > 0)
        {
            while (newRooms.Count < newFlags.Count) newRooms.Add(0);

            newFlags.AddRange(AddEntities(document, added, originals));
            newRooms.AddRange(added.Select(e => e.InteriorRoom == -1 ? 0u : (uint)e.InteriorRoom));
        }

        WritePointers(document, set, 32, newFlags);

        // A longer room list goes into a new block whose structure is copied from an existing
        // index list of the interior.
        if (newRooms.Count > flagCount)
        {
            flags = document.Blocks.Count;
            flagsOffset = 0;
            document.Blocks.Add(new(UIntArrayStructure(document, interior), new byte[newRooms.Count * 4]));
        }

        for (var i = 0; i < newRooms.Count; i++)
            BinaryPrimitives.WriteUInt32LittleEndian(document.Blocks[flags].Data
                .AsSpan(flagsOffset + (i * 4)), newRooms[i]);

        SetArray(document, set, 16, flags, flagsOffset, newRooms.Count);
    }

    /// <summary>The structure of an existing list of indexes in the interior, for a new one to use.</summary>
    private static uint UIntArrayStructure(MetaDocument document, (int Block, int Position) interior)
    {
        // Looks first through the entity sets' room lists (offset 16 of each 48-byte set), then
        // the rooms' entity lists (offset 96 of each 112-byte room), and returns the structure of
        // the first non-empty one.
        foreach (var (field, size, objects) in new[]
                 {(200, 48, 16),
                  (168, 112, 96)})
        {
            var (block, offset, count) = Array(document, interior, field);

            for (var r = 0; r < count; r++)
            {
                var (b, _, n) = Array(document, (block, offset + r * size), objects);
                if (n > 0) return document.Blocks[b].Structure;
            }
        }

        return UIntStructure;
    }

    private static byte[]? AnyEntity(MetaDocument document)
    {
        // Takes the first entity block large enough for one record; its first 128 bytes serve as a
        // template for new entities.
        var block = document.Blocks.Find(b => b.Structure == 3461354627u && b.Data.Length >= 128);

        return block is null ? null : block.Data.AsSpan(0, 128).ToArray();
    }

    /// <summary>
    ///     The list already on the disc is reused when it has room: the stale entries past the
    ///     new count are never read, so nothing else needs to be touched.
    /// </summary>
    private static void WritePointers(MetaDocument document, (int Block, int Position) item, int field,
        List<(int Block, int Position)> targets)
    {
        var (block, offset, count) = Array(document, item, field);

        // Grown lists move to a new block; nothing is copied from the old one since every target
        // is rewritten below.
        if (targets.Count > count)
        {
            // A new list takes the old one's structure, or the archetype list's if there was none.
            var structure = block >= 0 ? document.Blocks[block].Structure : PointerArrayStructure(document);

            block = document.Blocks.Count;
            offset = 0;
            document.Blocks.Add(new(structure, new byte[targets.Count * PointerSize]));
        }

        // A negative block only remains when the field had no list and targets is empty; then only
        // the header is written.
        if (block >= 0)
        {
            var data = document.Blocks[block].Data;

            for (var i = 0; i < targets.Count; i++)
                BinaryPrimitives.WriteUInt64LittleEndian(data.AsSpan(offset + (i * PointerSize)),
                    MetaDocument.Pointer(targets[i].Block, targets[i].Position));
        }

        SetArray(document, item, field, block, offset, targets.Count);
    }

    private static uint PointerArrayStructure(MetaDocument document)
    {
        // Structure of the block the root's archetype list points at, used whenever a new pointer
        // list is created.
        var (block, _, _) = Array(document, (document.RootBlock, 0), 24);
        return document.Blocks[block].Structure;
    }

    private static void Renumber(MetaDocument document, (int Block, int Position) interior, int field, int size,
        int objectsField, int[] newIndex, List<(int Block, int Position)> additions)
    {
        var (block, offset, count) = Array(document, interior, field);
        uint? addedStructure = null;

        for (var i = 0; i < count; i++)
        {
            // This first pass only picks the structure for grown lists: that of the first
            // non-empty list.
            var (b, _, n) = Array(document, (block, offset + (i * size)), objectsField);

            // A list that has to grow takes the structure of an existing one.
            if (n > 0) addedStructure ??= document.Blocks[b].Structure;
        }

        for (var i = 0; i < count; i++)
        {
            var list = (block, offset + (i * size));
            var (b, o, n) = Array(document, list, objectsField);

            var indexes = new List<uint>();
            // Example: newIndex [0, -1, 1] turns a list [0, 1, 2] into [0, 1].
            for (var j = 0; j < n; j++)
            {
                var old = BinaryPrimitives.ReadUInt32LittleEndian(document.Blocks[b].Data.AsSpan(o + (j * 4)));

                // Indexes past the old entity list are kept as they are; deleted entities drop out.
                if (old >= newIndex.Length) indexes.Add(old);
                else if (newIndex[old] >= 0) indexes.Add((uint)newIndex[old]);
            }

            // Appends the indexes of new entities whose target room or portal is this one.
            indexes.AddRange(additions.Where(a => a.Position == i).Select(a => (uint)a.Block));

            // A list that grew past its old count is written to a new block, taking the structure
            // found in the first pass or UIntStructure.
            if (indexes.Count > n)
            {
                b = document.Blocks.Count;
                o = 0;
                document.Blocks.Add(new(addedStructure ?? UIntStructure,
                    new byte[indexes.Count * 4]));
            }

            for (var j = 0; j < indexes.Count; j++)
                BinaryPrimitives.WriteUInt32LittleEndian(document.Blocks[b].Data.AsSpan(o + (j * 4)), indexes[j]);

            // Shrunk lists are written in place; SetArray sets both counts to the new length.
            SetArray(document, list, objectsField, b, o, indexes.Count);
        }
    }

    /// <summary>
    /// Writes a 16-byte array header at item + field: an 8-byte pointer, zero when count is 0, then
    /// count and capacity as 16-bit values, both set to count.
    /// </summary>
    private static void SetArray(MetaDocument document, (int Block, int Position) item, int field, int block,
        int offset, int count)
    {
        var data = document.Blocks[item.Block].Data.AsSpan(item.Position + field);

        BinaryPrimitives.WriteUInt64LittleEndian(data, count == 0 ? 0 : MetaDocument.Pointer(block, offset));
        BinaryPrimitives.WriteUInt16LittleEndian(data[8..], (ushort)count);
        BinaryPrimitives.WriteUInt16LittleEndian(data[10..], (ushort)count);
    }

    /// <summary>
    ///     Writes the placements of the entities the file already holds, in place, and
    ///     returns how many there were.
    /// </summary>
    private static int WriteEntities(MetaDocument document, List<(int Block, int Position)> items,
        IReadOnlyList<MapEntity> entities)
    {
        // Only pointer items of the entity record structure pair with entities.
        var records = items.Where(i => document.Blocks[i.Block].Structure == 3461354627u).ToList();

        // The file's records pair in order with the first entities; more records than
        // entities means they do not match.
        if (records.Count > entities.Count)
            throw new InvalidDataException("Les objets de l'intérieur ne sont pas ceux du fichier.");

        for (var i = 0; i < records.Count; i++)
        {
            // Offset 8 of an entity record holds its archetype hash; a mismatch at any position
            // means the model's entity order is not the file's.
            if (ReadUInt32(document, records[i], 8) != entities[i].ArchetypeHash)
                throw new InvalidDataException($"L'objet n° {i + 1} de l'intérieur n'est pas celui du fichier.");

            WritePlacement(document.Blocks[records[i].Block].Data, records[i].Position, entities[i]);
        }

        return records.Count;
    }

    /// <summary>Writes an entity's position, stored rotation and scale into its record.</summary>
    private static void WritePlacement(byte[] data, int o, MapEntity entity)
    {
        // Record offsets: position at 32, rotation at 48 with W at 60, then the scale values at 64
        // and 68.
        WriteVector3(data, o + 32, entity.Position);

        var rotation = entity.StoredRotation;
        WriteVector3(data, o + 48, new(rotation.X, rotation.Y, rotation.Z));
        WriteFloat(data, o + 48 + 12, rotation.W);

        WriteFloat(data, o + 64, entity.Scale.X);
        WriteFloat(data, o + 68, entity.Scale.Z);
    }

    /// <summary>
    /// Decodes an array header at item + field into the target block, byte offset and count; the
    /// capacity at +10 is not read. A pointer that decodes to a negative block gives (-1, 0, 0),
    /// which callers treat as an empty list.
    /// </summary>
    private static (int Block, int Position, int Count) Array(MetaDocument document,
        (int Block, int Position) item,
        int field)
    {
        var data = document.Blocks[item.Block].Data.AsSpan(item.Position + field);

        var (block, offset) = MetaDocument.DecodePointer(BinaryPrimitives.ReadUInt64LittleEndian(data));
        var count = BinaryPrimitives.ReadUInt16LittleEndian(data[8..]);

        return block >= 0 ? (block, offset, count) : (-1, 0, 0);
    }

    /// <summary>
    /// Returns the targets of a pointer list in order; slots whose pointer decodes to a negative
    /// block are left out, so the result can be shorter than the header's count.
    /// </summary>
    private static List<(int Block, int Position)> PointerItems(MetaDocument document, (int, int) item, int field)
    {
        var items = new List<(int Block, int Position)>();
        var (block, offset, count) = Array(document, item, field);
        if (count == 0) return items;

        var data = document.Blocks[block].Data;
        for (var i = 0; i < count; i++)
        {
            var (b, o) = MetaDocument.DecodePointer(
                BinaryPrimitives.ReadUInt64LittleEndian(data.AsSpan(offset + (i * PointerSize))));

            if (b >= 0) items.Add((b, o));
        }

        return items;
    }

    /// <summary>
    /// Reads a 32-bit field of a record, used for the name hash (88) of interiors and the archetype
    /// hash (8) of entities.
    /// </summary>
    private static uint ReadUInt32(MetaDocument document, (int Block, int Position) item, int field)
        => BinaryPrimitives.ReadUInt32LittleEndian(document.Blocks[item.Block].Data.AsSpan(item.Position + field));

    #region Primitives

    private static void WriteVector3(byte[] data, int offset, Vector3 v)
    {
        WriteFloat(data, offset, v.X);
        WriteFloat(data, offset + 4, v.Y);
        WriteFloat(data, offset + 8, v.Z);
    }

    private static void WriteFloat(byte[] data, int offset, float value) =>
        BinaryPrimitives.WriteSingleLittleEndian(data.AsSpan(offset, 4), value);

    #endregion

    /// <summary>
    /// FileRooms and FilePortals hold the file's owner of each entity slot, from Owners;
    /// RoomSources and PortalSources are the model's SourceIndex lists; Rebuilt is LayoutChanged's
    /// answer.
    /// </summary>
    private sealed record Layout(int[] FileRooms, int[] FilePortals, int[] RoomSources, int[] PortalSources, bool Rebuilt)
    {
        /// <summary>
        /// Translates a file owner into its position in the new list through IndexOf, so a removed
        /// owner gives -1. Example: FileRooms[item] = 2 with RoomSources [0, 2, 1] gives room 1.
        /// </summary>
        public (int Room, int Portal) FilePlace(int item) => (
            FileRooms[item] >= 0 ? System.Array.IndexOf(RoomSources, FileRooms[item]) : -1,
            FilePortals[item] >= 0 ? System.Array.IndexOf(PortalSources, FilePortals[item]) : -1);
    }

    #endregion
}
