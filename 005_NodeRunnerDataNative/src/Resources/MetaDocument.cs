/*
 * Loads a Meta file into editable pieces and writes them back as fixed-size pages: raw header
 * bytes, structure and enum descriptions with their entry arrays, data blocks, and an optional
 * name. Read follows each header pointer through ResourceData and copies the raw bytes. With
 * descriptionsOnly it stops after the structures and enums. Write sizes every piece and lets
 * Layout place them on pages, repeating until the page count is stable, because the pages table
 * grows with that count. It then copies pieces in a fixed order and patches pointers and counts
 * into the copied header and info records. Pointer and DecodePointer handle the block-plus-offset
 * references stored inside blocks.
 */
using System.Buffers.Binary;

namespace NodeRunner.Data.Native.Resources;

/// <summary>
/// Représentation extensible d'un fichier Meta.
/// </summary>
public sealed class MetaDocument
{
    /// <summary>
    /// Byte offsets of fields inside the 112-byte header; Read and Write use the same ones.
    /// </summary>
    private const int PagesInfoPointerOffset = 8;
    private const int RootBlockOffset = 28;
    private const int StructureInfosPointerOffset = 32;
    private const int EnumInfosPointerOffset = 40;
    private const int DataBlocksPointerOffset = 48;
    private const int NamePointerOffset = 56;
    private const int UselessDataPointerOffset = 64;
    private const int StructureInfosCountOffset = 72;
    private const int EnumInfosCountOffset = 74;
    private const int DataBlocksCountOffset = 76;
    private const int HeaderSize = 112;
    private const int StructureInfoSize = 32;
    private const int StructureEntrySize = 16;
    private const int EnumInfoSize = 24;
    private const int EnumEntrySize = 8;
    private const int DataBlockInfoSize = 16;
    private const int PagesInfoHeaderSize = 16;
    private const int PagesInfoEntrySize = 8;
    /// <summary>
    /// Added to an output position to form the table addresses written by Write.
    /// </summary>
    private const ulong SystemBase = 0x50000000UL;

    public const int MaxBlockLength = 0x4000;
    /// <summary>
    /// Layout starts at this page size and doubles it while a piece does not fit or more than
    /// MaxPageCount pages are needed.
    /// </summary>
    private const int MinPageSize = 0x2000;
    private const int MaxPageCount = 127;
    private const int Alignment = 16;
    /// <summary>
    /// Each piece must leave at least this many free bytes before the end of its page.
    /// </summary>
    private const int PageMargin = 16;
    /// <summary>
    /// The whole header is kept as raw bytes so fields not modelled here survive a round trip;
    /// Write patches only the pointer and count fields in the output copy.
    /// </summary>
    private byte[] _header = new byte[HeaderSize];
    public string? Name { get; set; }
    public List<StructureInfo> Structures { get; } = new();
    public List<EnumInfo> Enums { get; } = new();
    public List<Block> Blocks { get; } = new();

    public int RootBlock
    {
        // Stored one-based, so a stored 0 reads as -1.
        get => BinaryPrimitives.ReadInt32LittleEndian(_header.AsSpan(RootBlockOffset)) - 1;
        set => BinaryPrimitives.WriteInt32LittleEndian(_header.AsSpan(RootBlockOffset), value + 1);
    }

    public static MetaDocument Read(ReadOnlySpan<byte> data, int graphicsStart = -1,
        bool descriptionsOnly = false)
    {
        var file = new ResourceData(data, graphicsStart);
        if (file.Length < HeaderSize)
        {
            throw new InvalidDataException("Fichier Meta trop court.");
        }
        // Header bytes are copied as they are; RootBlock and Write work on this copy.
        var document = new MetaDocument { _header = data[..HeaderSize].ToArray() };
        var structureCount = file.UInt16(StructureInfosCountOffset);
        var structures = file.ResolveArray(file.UInt64(StructureInfosPointerOffset), structureCount,
            StructureInfoSize, "les structures");
        for (var index = 0; index < structureCount; index++)
        {
            var position = structures + index * StructureInfoSize;
            // Structure info layout: the entries pointer is at byte 16 and the entry count is a
            // ushort at byte 30; Write patches these same two fields.
            var entryCount = file.UInt16(position + 30);
            var entries = file.ResolveArray(file.UInt64(position + 16), entryCount,
                StructureEntrySize, "les champs d'une structure");
            // A zero count yields an empty array without slicing at the resolved position.
            document.Structures.Add(new StructureInfo(data.Slice(position, StructureInfoSize).ToArray(),
                entryCount == 0
                    ? Array.Empty<byte>()
                    : data.Slice(entries, entryCount * StructureEntrySize).ToArray()));
        }

        var enumCount = file.UInt16(EnumInfosCountOffset);
        var enums = file.ResolveArray(file.UInt64(EnumInfosPointerOffset), enumCount, EnumInfoSize,
            "les énumérations");
        for (var index = 0; index < enumCount; index++)
        {
            var position = enums + index * EnumInfoSize;
            // Enum info layout differs: the entries pointer is at byte 8 and the count is a uint
            // at byte 16.
            var entryCount = (int)file.UInt32(position + 16);
            var entries = file.ResolveArray(file.UInt64(position + 8), entryCount, EnumEntrySize,
                "les valeurs d'une énumération");
            document.Enums.Add(new EnumInfo(data.Slice(position, EnumInfoSize).ToArray(),
                entryCount == 0
                    ? Array.Empty<byte>()
                    : data.Slice(entries, entryCount * EnumEntrySize).ToArray()));
        }

        // Stops before blocks and name, so Blocks stays empty and Name stays null.
        if (descriptionsOnly)
        {
            return document;
        }

        var blockCount = file.UInt16(DataBlocksCountOffset);
        var blocks = file.ResolveArray(file.UInt64(DataBlocksPointerOffset), blockCount,
            DataBlockInfoSize, "les blocs");
        for (var index = 0; index < blockCount; index++)
        {
            var position = blocks + index * DataBlockInfoSize;
            // Block info layout: structure hash at 0, byte length at 4, data pointer at 8.
            var length = (int)file.UInt32(position + 4);
            var start = file.ResolveArray(file.UInt64(position + 8), length, 1, $"le bloc {index + 1}");
            document.Blocks.Add(new Block(file.UInt32(position),
                length == 0 ? Array.Empty<byte>() : data.Slice(start, length).ToArray()));
        }

        // A zero pointer means no name.
        var name = file.UInt64(NamePointerOffset);
        if (name != 0UL)
        {
            var start = file.ResolveArray(name, 1, 1, "le nom");
            // The name runs to the first zero byte, or to the end of data if none; for example,
            // bytes 'a','b',0 give "ab".
            var end = data[start..].IndexOf((byte)0);
            document.Name = System.Text.Encoding.ASCII.GetString(data.Slice(start, end < 0
                ? data.Length - start
                : end));
        }

        return document;
    }

    /// <summary>
    /// Copies only the header (cloned, so later edits do not touch this document); lists start
    /// empty and Name is null.
    /// </summary>
    public MetaDocument CreateEmpty() =>
        new() { _header = (byte[])_header.Clone() };

    /// <summary>
    /// Returns the first match in list order, or null.
    /// </summary>
    public StructureInfo? FindStructure(uint nameHash) =>
        Structures.Find(s => s.NameHash == nameHash);

    /// <summary>
    /// Block index plus one goes in the low 12 bits and the offset in the bits above; for example,
    /// block 0, offset 0x30 gives 0x30001. DecodePointer keeps 20 bits of offset, so a round trip
    /// holds for offsets below 0x100000 and blocks 0 to 4094.
    /// </summary>
    public static ulong Pointer(int block, int offset) => (uint)(block + 1) | ((ulong)(uint)offset << 12);

    public static (int Block, int Offset) DecodePointer(ulong pointer) =>
        ((int)(pointer & 0xFFF) - 1, (int)((pointer >> 12) & 0xFFFFF));

    /// <summary>
    /// Sérialise le document dans ses pages.
    /// </summary>
    public (byte[] Pages, uint Flags) Write()
    {
        // The order of sizes must match the order of Place calls below exactly, since Place
        // consumes Layout's positions one by one.
        var sizes = new List<int>
        {
            HeaderSize,
            Structures.Count * StructureInfoSize
        };
        sizes.AddRange(Structures.Select(s => s.Entries.Length));
        sizes.Add(Enums.Count * EnumInfoSize);
        sizes.AddRange(Enums.Select(e => e.Entries.Length));
        sizes.Add(Blocks.Count * DataBlockInfoSize);
        sizes.AddRange(Blocks.Select(b => b.Data.Length));
        // Counts the terminating zero byte; a null name still takes a zero-length slot.
        sizes.Add(Name == null ? 0 : Name.Length + 1);
        // Le tableau des pages complète les blocs : sa taille dépend du nombre de pages obtenu.
        var pageCount = 1;
        int[] offsets;
        int pageSize;
        // Lays out with a pages table sized for pageCount and retries with the count Layout
        // actually used. For example, a first pass with 1 page that needs 3 reruns with a 40-byte
        // table.
        while (true)
        {
            sizes.Add(PagesInfoHeaderSize + PagesInfoEntrySize * pageCount);
            (offsets, pageSize, var used) = Layout(sizes);
            // Drops the trial table size so the next pass can add a resized one.
            sizes.RemoveAt(sizes.Count - 1);
            if (used == pageCount)
            {
                break;
            }

            pageCount = used;
        }

        // Unplaced bytes and alignment gaps stay zero.
        var output = new byte[pageCount * pageSize];
        var next = 0;
        // Copies the next piece to its precomputed position and returns that position.
        int Place(ReadOnlySpan<byte> bytes)
        {
            var position = offsets[next++];
            bytes.CopyTo(output.AsSpan(position));
            return position;
        }

        // An empty piece or table gets a null address; for tables a count is passed as the length,
        // so an empty list writes 0.
        ulong Address(int position, int length) =>
            length == 0 ? 0UL : SystemBase + (uint)position;

        var headerPosition = Place(_header);
        // Info records are concatenated and their pointer and count fields overwritten in output;
        // the Info arrays themselves are left unchanged.
        var structurePosition = Place(Concat(Structures.Select(s => s.Info)));
        for (var index = 0; index < Structures.Count; index++)
        {
            var position = structurePosition + index * StructureInfoSize;
            var entries = Structures[index].Entries;
            var entryPosition = Place(entries);
            BinaryPrimitives.WriteUInt64LittleEndian(output.AsSpan(position + 16),
                Address(entryPosition, entries.Length));
            // The count is derived from the entry bytes, 16 per structure entry.
            BinaryPrimitives.WriteUInt16LittleEndian(output.AsSpan(position + 30),
                (ushort)(entries.Length / StructureEntrySize));
        }

        var enumPosition = Place(Concat(Enums.Select(e => e.Info)));
        for (var index = 0; index < Enums.Count; index++)
        {
            var position = enumPosition + index * EnumInfoSize;
            var entries = Enums[index].Entries;
            var entryPosition = Place(entries);
            BinaryPrimitives.WriteUInt64LittleEndian(output.AsSpan(position + 8),
                Address(entryPosition, entries.Length));
            BinaryPrimitives.WriteUInt32LittleEndian(output.AsSpan(position + 16),
                (uint)(entries.Length / EnumEntrySize));
        }

        // Placed as zeros and filled per block in the loop, where each block's data is placed
        // right after the preceding one.
        var blockPosition = Place(new byte[Blocks.Count * DataBlockInfoSize]);
        for (var index = 0; index < Blocks.Count; index++)
        {
            var block = Blocks[index];
            var position = Place(block.Data);
            var offset = blockPosition + index * DataBlockInfoSize;
            BinaryPrimitives.WriteUInt32LittleEndian(output.AsSpan(offset), block.Structure);
            BinaryPrimitives.WriteUInt32LittleEndian(output.AsSpan(offset + 4), (uint)block.Data.Length);
            BinaryPrimitives.WriteUInt64LittleEndian(output.AsSpan(offset + 8),
                Address(position, block.Data.Length));
        }

        // Placed even when empty, to keep Place in step with the name's zero-size slot.
        var namePosition = Place(Name == null
            ? Array.Empty<byte>()
            : System.Text.Encoding.ASCII.GetBytes(Name + "\0"));
        var pages = new byte[PagesInfoHeaderSize + PagesInfoEntrySize * pageCount];
        // The page count goes in byte 8 of the pages table; the per-page entries stay zero. At
        // most 127 pages keeps it within a byte.
        pages[PagesInfoPointerOffset] = (byte)pageCount;
        var pagesPosition = Place(pages);
        // Patches the header copy in output, not _header.
        var tableInfo = output.AsSpan(headerPosition);
        BinaryPrimitives.WriteUInt64LittleEndian(tableInfo[PagesInfoPointerOffset..],
            Address(pagesPosition, 1));
        BinaryPrimitives.WriteUInt64LittleEndian(tableInfo[StructureInfosPointerOffset..],
            Address(structurePosition, Structures.Count));
        BinaryPrimitives.WriteUInt64LittleEndian(tableInfo[EnumInfosPointerOffset..],
            Address(enumPosition, Enums.Count));
        BinaryPrimitives.WriteUInt64LittleEndian(tableInfo[DataBlocksPointerOffset..],
            Address(blockPosition, Blocks.Count));
        BinaryPrimitives.WriteUInt64LittleEndian(tableInfo[NamePointerOffset..],
            Address(namePosition, Name == null ? 0 : 1));
        // Always writes a null pointer at offset 64.
        BinaryPrimitives.WriteUInt64LittleEndian(tableInfo[UselessDataPointerOffset..], 0UL);
        BinaryPrimitives.WriteUInt16LittleEndian(tableInfo[StructureInfosCountOffset..],
            (ushort)Structures.Count);
        BinaryPrimitives.WriteUInt16LittleEndian(tableInfo[EnumInfosCountOffset..],
            (ushort)Enums.Count);
        BinaryPrimitives.WriteUInt16LittleEndian(tableInfo[DataBlocksCountOffset..],
            (ushort)Blocks.Count);
        return (output, PageFlags(pageCount, pageSize));
    }

    private static (int[] Layout, int PageSize, int PageCount) Layout(List<int> pieces)
    {
        var pageSize = MinPageSize;
        // Doubles until the largest piece plus the margin fits on one page; for example, a
        // 0x2500-byte piece needs 0x4000.
        while (pieces.Max() + PageMargin > pageSize)
        {
            // Les plus gros blocs imposent leur propre taille (multiple de 8 Ko).
            pageSize *= 2;
        }

        while (true)
        {
            var positions = new int[pieces.Count];
            var page = 0;
            var used = 0;
            for (var index = 0; index < pieces.Count; index++)
            {
                var length = pieces[index];
                // page*pageSize - used is the room left on the current page. Starting with page 0
                // makes the first piece open page 1 at position 0, so the header always lands at
                // offset 0.
                if (page * pageSize - used < length + PageMargin)
                {
                    page++;
                    used = (page - 1) * pageSize;
                }

                positions[index] = used;
                used += length;
                // Rounds the next position up to 16; for example, 40 becomes 48.
                used = (used + Alignment - 1) / Alignment * Alignment;
            }

            // Too many pages: retry the whole layout with pages twice as large.
            if (page <= MaxPageCount)
            {
                return (positions, pageSize, page);
            }

            pageSize *= 2;
        }
    }

    public static uint PageFlags(int pageCount, int pageSize)
    {
        uint level = 0;
        // Level is the smallest value with 512 << level >= pageSize; for example, 0x2000 gives 4.
        while ((512 << (int)level) < pageSize)
        {
            level++;
        }

        var count = (uint)pageCount;
        // Page count bits 0 to 3 go to bits 27 down to 24 and bits 4 to 10 to bits 17 to 23. For
        // example, 3 pages of 0x2000 give 0x0C000004.
        return ((count & 1) << 27) | (((count >> 1) & 1) << 26) |
               (((count >> 2) & 1) << 25) | (((count >> 3) & 1) << 24) |
               (((count >> 4) & 0x7F) << 17) | level;
    }

    private static byte[] Concat(IEnumerable<byte[]> parts) => parts.SelectMany(p => p).ToArray();

    public sealed record StructureInfo(byte[] Info, byte[] Entries)
    {
        public uint NameHash => BinaryPrimitives.ReadUInt32LittleEndian(Info);
        /// <summary>
        /// Reads the int at byte 24 of the info, the same field MetaResource.StructureSize reads;
        /// MetaSchema keeps the largest Size per hash.
        /// </summary>
        public int Size => BinaryPrimitives.ReadInt32LittleEndian(Info.AsSpan(EnumInfoSize));
    }

    public sealed record EnumInfo(byte[] Info, byte[] Entries);

    /// <summary>
    /// Data is settable, and Write uses its length at the time of writing.
    /// </summary>
    public sealed class Block
    {
        public Block(uint structure, byte[] data)
        {
            Structure = structure;
            Data = data;
        }

        public uint Structure { get; }
        public byte[] Data { get; set; }
    }
}
