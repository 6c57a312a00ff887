/*
 * Converts PSO binaries to XML and back, using the structure and enum descriptions in a PsoSchema
 * to lay out the binary side. Read builds a hash-to-name lookup from the known names, hands
 * parsing to PsoDocument.Parse and then renames any element whose local name starts with "_0x" to
 * use a "hash_" prefix. Build resolves the root element to a structure hash and reserves its slot
 * through a Builder. It then writes every field recursively and calls Finish once to assemble the
 * PSIN, PMAP and PSCH sections. Builder keeps one growing byte block per type hash, which nested
 * structures, arrays and strings append to, and records every structure and enum used so their
 * descriptions can be copied into PSCH.
 */
using System.Buffers.Binary;
using System.Numerics;
using System.Text;
using System.Xml.Linq;

namespace NodeRunner.Data.Native.Resources;

/// <summary>PSO → XML et XML → PSO.</summary>
public static class PsoXml
{
    /// <summary>
    /// Type codes compared against Field.Type; ArrayInfo is compared against Field.Name to mark
    /// item-description fields, StringBlock is the block type that holds pointed-to strings, and
    /// Padding is the byte used for alignment gaps and header filler.
    /// </summary>
    private const byte Bool = 0;
    private const byte SByte = 1;
    private const byte UByte = 2;
    private const byte SShort = 3;
    private const byte UShort = 4;
    private const byte SInt = 5;
    private const byte UInt = 6;
    private const byte Float = 7;
    private const byte Float2 = 8;
    private const byte Float3 = 9;
    private const byte Float4 = 10;
    private const byte String = 11;
    private const byte Structure = 12;
    private const byte Array = 13;
    private const byte Enum = 14;
    private const byte Flags = 15;
    private const byte Float3a = 20;
    private const byte Float4a = 21;
    private const byte HFloat = 30;
    private const byte Long = 31;
    private const uint ArrayInfo = 256;
    private const uint StringBlock = 1;
    private const byte Padding = 112;

    public static XElement Read(byte[] data, IReadOnlyCollection<string> knownNames)
    {
        // When two known names hash to the same value, TryAdd keeps the first one in enumeration
        // order.
        Dictionary<uint, string> names = [];
        foreach (string known in knownNames)
        {
            names.TryAdd(MetaXml.LiteralHash(known), known);
        }

        XElement root = PsoDocument.Parse(data, knownNames, names);
        foreach (XElement element in root.DescendantsAndSelf())
        {
            // For example "_0x1A2B" becomes "hash_1A2B", since the slice drops the first three
            // characters.
            if (element.Name.LocalName.StartsWith("_0x", StringComparison.Ordinal))
            {
                element.Name = "hash_" + element.Name.LocalName[3..];
            }
        }

        return root;
    }

    public static byte[] Build(XElement root, PsoSchema schema)
    {
        Builder builder = new(schema);
        // The predicate lets Resolve prefer a reading of the name that the schema recognises; an
        // unknown root still reaches Require and throws there.
        uint hash = MetaXml.Resolve(root.Name.LocalName, h => schema.Structure(h) is not null);
        PsoSchema.StructureInfo info = builder.Require(hash, root.Name.LocalName);
        (int block, int offset) = builder.Reserve(hash, info.Length);
        builder.WriteStructure(root, info, block, offset);
        return builder.Finish(block);
    }

    private sealed class Builder(PsoSchema schema)
    {
        private readonly PsoSchema _schema = schema;
        /// <summary>
        /// Blocks are numbered by their position in this list, and pointers encode that position.
        /// </summary>
        private readonly List<BlockData> _blocks = [];
        /// <summary>
        /// Maps a type hash to its block index, so every instance of one type is appended to the
        /// same block.
        /// </summary>
        private readonly Dictionary<uint, int> _open = [];
        /// <summary>
        /// Structure and enum hashes, in first-use order and without duplicates, which become the
        /// PSCH entries.
        /// </summary>
        private readonly List<uint> _structures = [];
        private readonly List<uint> _enums = [];

        /// <summary>
        /// Throws InvalidDataException when the schema has no such structure; otherwise it records
        /// the hash for PSCH and returns the description.
        /// </summary>
        public PsoSchema.StructureInfo Require(uint hash, string name)
        {
            PsoSchema.StructureInfo info = _schema.Structure(hash)
                ?? throw new InvalidDataException(
                    "structure " + name + " inconnue (absente des fichiers du jeu)");
            if (!_structures.Contains(hash))
            {
                _structures.Add(hash);
            }

            return info;
        }

        /// <summary>
        /// Returns null for an enum the schema lacks, and records only the enums that were found.
        /// </summary>
        private PsoSchema.EnumInfo? EnumInfo(uint hash)
        {
            PsoSchema.EnumInfo? info = _schema.Enum(hash);
            if (info is not null && !_enums.Contains(hash))
            {
                _enums.Add(hash);
            }

            return info;
        }

        /// <summary>
        /// Appends length zeroed bytes to the block for this type and returns where they start. For
        /// example, with a 64-byte array and Length 60, reserving 16 resizes to max(128, 76) = 128
        /// and returns offset 60.
        /// </summary>
        public (int Block, int Offset) Reserve(uint type, int length)
        {
            if (!_open.TryGetValue(type, out int index))
            {
                index = _blocks.Count;
                _blocks.Add(new BlockData(type));
                _open[type] = index;
            }

            BlockData block = _blocks[index];
            int offset = block.Length;
            if (offset + length > block.Data.Length)
            {
                // Array.Resize replaces the array, so any span taken earlier from this block
                // points at the old copy.
                System.Array.Resize(ref block.Data, Math.Max(block.Data.Length * 2, offset + length));
            }

            block.Length += length;
            return (index, offset);
        }

        /// <summary>
        /// The span is taken from the current array, so it has to be fetched again after any
        /// Reserve that may have grown the block.
        /// </summary>
        private Span<byte> At(int block, int offset, int length)
            => _blocks[block].Data.AsSpan(offset, length);

        /// <summary>
        /// The one-based block index goes in the low 12 bits and the offset above them: block 0 at
        /// offset 0x40 gives 1 | 0x40000 = 0x40001.
        /// </summary>
        private static uint Pointer(int block, int offset)
            => unchecked((uint)(block + 1 | offset << 12));

        public void WriteStructure(XElement element, PsoSchema.StructureInfo info, int block, int offset)
        {
            // XML children are matched to fields by resolved hash; with duplicates the first child
            // wins, and fields with no matching child stay zero.
            Dictionary<uint, XElement> children = [];
            foreach (XElement child in element.Elements())
            {
                children.TryAdd(
                    MetaXml.Resolve(child.Name.LocalName, h => info.Fields.Any(f => f.Name == h)),
                    child);
            }

            foreach (PsoSchema.Field field in info.Fields)
            {
                if (field.Type == Enum)
                {
                    // The enum is registered for PSCH even when the XML omits the field.
                    EnumInfo(field.Reference);
                }

                // Array-info fields are never written directly; WriteArray reads them as item
                // descriptions.
                if (field.Name == ArrayInfo || !children.TryGetValue(field.Name, out XElement? value))
                {
                    continue;
                }

                try
                {
                    WriteField(value, info, field, block, offset + field.Offset);
                }
                catch (FormatException e)
                {
                    // The FormatException is rewrapped so the message names the element whose text
                    // failed to parse.
                    throw new InvalidDataException($"<{value.Name.LocalName}> : {e.Message}");
                }
            }
        }

        private void WriteField(XElement element, PsoSchema.StructureInfo owner, PsoSchema.Field field, int block, int at)
        {
            switch (field.Type)
            {
                // Subtype 0 embeds the structure in place at this offset of the current block.
                case Structure when field.Subtype == 0:
                {
                    uint type = field.Reference;
                    PsoSchema.StructureInfo info = Require(type, $"0x{type:X8}");
                    WriteStructure(element, info, block, at);
                    break;
                }

                // Any other subtype stores a pointer. A "type" attribute may name a structure
                // other than the declared reference, and the child goes into that type's own
                // block.
                case Structure when element.HasElements || element.Attribute("type") is not null:
                {
                    string? name = element.Attribute("type")?.Value;
                    uint type = name is null
                        ? field.Reference
                        : MetaXml.Resolve(name, h => _schema.Structure(h) is not null);
                    PsoSchema.StructureInfo info = Require(type, name ?? $"0x{type:X8}");
                    (int childBlock, int childOffset) = Reserve(type, info.Length);
                    WriteStructure(element, info, childBlock, childOffset);
                    // The span is taken after the child is written because Reserve can resize this
                    // same block when both share a type.
                    BinaryPrimitives.WriteUInt32BigEndian(At(block, at, 4), Pointer(childBlock, childOffset));
                    break;
                }

                // A pointer field with neither children nor a type attribute is left as a zero
                // pointer.
                case Structure:
                    break;

                case Array:
                    WriteArray(element, owner, field, block, at);
                    break;

                default:
                    WriteValue(element, owner, field, block, at);
                    break;
            }
        }

        private void WriteArray(XElement element, PsoSchema.StructureInfo owner, PsoSchema.Field field, int block, int at)
        {
            // The low 12 bits of the reference index the item-description field inside the owning
            // structure.
            int itemIndex = (int)field.Reference & 0xFFF;
            if (itemIndex >= owner.Fields.Length)
            {
                throw new InvalidDataException("description de tableau invalide");
            }

            PsoSchema.Field item = owner.Fields[itemIndex];
            List<XElement> items = Items(element, item);
            int size = item.Type == Structure && item.Subtype == 0
                ? Require(item.Reference, $"0x{item.Reference:X8}").Length
                : ItemSize(item);

            // These subtypes hold a fixed inline array whose capacity is in the upper 16 bits.
            // Extra items are dropped, and missing ones stay zero.
            if (field.Subtype is 1 or 2 or 129)
            {
                int capacity = (int)field.Reference >>> 16;
                for (int i = 0; i < Math.Min(capacity, items.Count); i++)
                {
                    WriteItem(items[i], owner, item, block, at + i * size);
                }

                return;
            }

            if (field.Subtype is not 0 and not 4)
            {
                throw new InvalidDataException($"type de tableau {field.Subtype} non pris en charge");
            }

            // An empty list leaves the pointer and both counts zero and reserves nothing.
            if (items.Count == 0)
            {
                return;
            }

            // Items are grouped into a block typed by the structure hash for inline structures, by
            // 6 for string subtypes 7 and 8, and otherwise by the item's type code. For example,
            // three Float items reserve 12 bytes in block type 7.
            uint type = item.Type switch
            {
                Structure when item.Subtype == 0 => item.Reference,
                String when item.Subtype is 7 or 8 => 6,
                _ => item.Type
            };
            (int block2, int offset) = Reserve(type, items.Count * size);
            for (int i = 0; i < items.Count; i++)
            {
                WriteItem(items[i], owner, item, block2, offset + i * size);
            }

            // The header has a 4-byte pointer at +0 and the item count written twice, at +8 and
            // +10.
            BinaryPrimitives.WriteUInt32BigEndian(At(block, at, 4), Pointer(block2, offset));
            BinaryPrimitives.WriteUInt16BigEndian(At(block, at + 8, 2), (ushort)items.Count);
            BinaryPrimitives.WriteUInt16BigEndian(At(block, at + 10, 2), (ushort)items.Count);
        }

        /// <summary>
        /// Uses Item children when there are any. For other types the element text is split into
        /// tokens, each wrapped as an Item with a value attribute. Vectors, strings, structures,
        /// Float3a and Float4a always use Item children.
        /// </summary>
        private static List<XElement> Items(XElement element, PsoSchema.Field item)
        {
            List<XElement> items = [.. element.Elements("Item")];
            if (items.Count > 0 || item.Type is (>= Float2 and <= Structure) or Float3a or Float4a)
            {
                return items;
            }

            return [.. MetaXml.Tokens(element.Value).Select(
                t => new XElement("Item", new XAttribute("value", t)))];
        }

        private void WriteItem(XElement element, PsoSchema.StructureInfo owner, PsoSchema.Field item, int block, int at)
        {
            // Inline structure items are written in place; all other items go through WriteField
            // with the item description acting as the field.
            if (item.Type == Structure && item.Subtype == 0)
            {
                WriteStructure(element, Require(item.Reference, $"0x{item.Reference:X8}"), block, at);
                return;
            }

            WriteField(element, owner, item, block, at);
        }

        /// <summary>
        /// Byte size of one array item. Fixed strings take their buffer size from the upper 16 bits
        /// of the reference, so a reference of 0x00400000 gives 64.
        /// </summary>
        private static int ItemSize(PsoSchema.Field f) => f.Type switch
        {
            Bool or SByte or UByte => 1,
            SShort or UShort or HFloat => 2,
            SInt or UInt or Float => 4,
            Float2 or Long => 8,
            Float3 or Float4 or Float3a or Float4a => 16,
            Enum or Flags => f.Subtype switch { 1 => 2, 2 => 1, _ => 4 },
            String => f.Subtype switch { 0 => (int)f.Reference >>> 16, 1 or 2 => 8, 3 => 16, _ => 4 },
            Structure => 8,
            Array => 16,
            _ => throw new InvalidDataException($"type de champ 0x{f.Type:X2} non pris en charge")
        };

        private void WriteValue(XElement element, PsoSchema.StructureInfo owner, PsoSchema.Field field, int block, int at)
        {
            string text = MetaXml.Value(element);
            switch (field.Type)
            {
                case Bool:
                    At(block, at, 1)[0] = MetaXml.ParseBoolean(text) ? (byte)1 : (byte)0;
                    break;

                case SByte or UByte:
                    At(block, at, 1)[0] = (byte)MetaXml.ParseInteger(text);
                    break;

                case SShort or UShort or HFloat:
                    // HFloat is written from integer text as raw 16 bits, not converted from a
                    // decimal value.
                    BinaryPrimitives.WriteUInt16BigEndian(At(block, at, 2), (ushort)MetaXml.ParseInteger(text));
                    break;

                case SInt or UInt:
                    BinaryPrimitives.WriteUInt32BigEndian(At(block, at, 4), (uint)MetaXml.ParseInteger(text));
                    break;

                case Long:
                    BinaryPrimitives.WriteInt64BigEndian(At(block, at, 8), MetaXml.ParseInteger(text));
                    break;

                case Float:
                    BinaryPrimitives.WriteSingleBigEndian(At(block, at, 4), MetaXml.ParseFloat(text));
                    break;

                case Float2 or Float3 or Float4 or Float3a or Float4a:
                    // Float3a stores three components and Float4a four, written into 16-byte slots.
                    int count = field.Type switch { Float2 => 2, Float4 or Float4a => 4, _ => 3 };
                    float[] v = MetaXml.Vector(element, count, 0);
                    for (int i = 0; i < count; i++)
                    {
                        BinaryPrimitives.WriteSingleBigEndian(At(block, at + i * 4, 4), v[i]);
                    }

                    break;

                case String:
                    WriteString(element.Value.Trim(), field, block, at);
                    break;

                case Enum:
                    // Empty text writes 0. Numeric text is used as is, and any other text must
                    // name a value of the referenced enum.
                    long enumValue = 0;
                    string v1 = element.Value.Trim();
                    if (v1.Length > 0 && !MetaXml.TryParseInteger(v1, out enumValue))
                    {
                        enumValue = Named(EnumInfo(field.Reference), v1)
                            ?? throw new InvalidDataException($"valeur « {v1} » inconnue");
                    }

                    WriteSized(field.Subtype, enumValue, block, at);
                    break;

                case Flags:
                    // The low 12 bits point at a sibling ArrayInfo field whose reference is the
                    // enum hash. If that field is missing, only numeric words are accepted.
                    int fi = (int)field.Reference & 0xFFF;
                    PsoSchema.EnumInfo? info = fi < owner.Fields.Length && owner.Fields[fi].Name == ArrayInfo
                        ? EnumInfo(owner.Fields[fi].Reference) : null;
                    long bits = 0;
                    // Numeric words are ORed in as masks, while names give bit positions. With A =
                    // 3, "A|1" gives (1 << 3) | 1 = 9.
                    foreach (string word in MetaXml.Tokens(text, '|'))
                    {
                        if (MetaXml.TryParseInteger(word, out long numeric))
                        {
                            bits |= numeric;
                            continue;
                        }

                        long bit = Named(info, word) ?? throw new InvalidDataException($"valeur « {word} » inconnue");
                        bits |= 1L << (int)bit;
                    }

                    WriteSized(field.Subtype, bits, block, at);
                    break;

                default:
                    throw new InvalidDataException($"type de champ 0x{field.Type:X2} non pris en charge");
            }
        }

        /// <summary>
        /// Subtype 1 writes 2 bytes, subtype 2 writes 1 byte and anything else writes 4, matching
        /// the Enum and Flags sizes in ItemSize.
        /// </summary>
        private void WriteSized(byte subtype, long value, int block, int at)
        {
            switch (subtype)
            {
                case 1:
                    BinaryPrimitives.WriteUInt16BigEndian(At(block, at, 2), (ushort)value);
                    break;

                case 2:
                    At(block, at, 1)[0] = (byte)value;
                    break;

                default:
                    BinaryPrimitives.WriteUInt32BigEndian(At(block, at, 4), (uint)value);
                    break;
            }
        }

        /// <summary>
        /// Returns the value of the first entry whose hash matches the resolved name, or null when
        /// the enum is unknown or has no such entry.
        /// </summary>
        private static long? Named(PsoSchema.EnumInfo? info, string name)
        {
            if (info is null)
            {
                return null;
            }

            uint hash = MetaXml.Resolve(name, h => info.Values.Any(v => v.Name == h));
            foreach ((uint candidate, int value) in info.Values)
            {
                if (candidate == hash)
                {
                    return value;
                }
            }

            return null;
        }

        private void WriteString(string text, PsoSchema.Field field, int block, int at)
        {
            switch (field.Subtype)
            {
                case 0:
                    byte[] ascii = Encoding.ASCII.GetBytes(text);
                    // One byte of the buffer is held back so a terminating zero remains: with
                    // capacity 16, a 19-character string copies 15 bytes.
                    int length = Math.Min(ascii.Length, ((int)field.Reference >>> 16) - 1);
                    if (length > 0)
                    {
                        ascii.AsSpan(0, length).CopyTo(At(block, at, length));
                    }

                    break;

                // These subtypes store the NUL-terminated text in the shared string block and
                // write a pointer to it. Empty text leaves the pointer zero.
                case 1 or 2 or 3:
                    if (text.Length == 0)
                    {
                        break;
                    }

                    byte[] encoded = Encoding.ASCII.GetBytes(text + "\0");
                    (int childBlock, int childOffset) = Reserve(StringBlock, encoded.Length);
                    encoded.CopyTo(At(childBlock, childOffset, encoded.Length));
                    BinaryPrimitives.WriteUInt32BigEndian(At(block, at, 4), Pointer(childBlock, childOffset));
                    // Subtype 3 also stores the length without the terminator at +8 and with it at
                    // +10.
                    if (field.Subtype == 3)
                    {
                        BinaryPrimitives.WriteUInt16BigEndian(At(block, at + 8, 2), (ushort)text.Length);
                        BinaryPrimitives.WriteUInt16BigEndian(At(block, at + 10, 2), (ushort)encoded.Length);
                    }

                    break;

                default:
                    // Every other subtype stores only the hash of the text.
                    BinaryPrimitives.WriteUInt32BigEndian(At(block, at, 4), MetaXml.HashValue(text));
                    break;
            }
        }

        /// <summary>
        /// Lays out a 16-byte placeholder header and then each block aligned to 16 with Padding
        /// bytes. PMAP follows, then PSCH, and the header is filled in last.
        /// </summary>
        public byte[] Finish(int rootBlock)
        {
            using MemoryStream data = new();
            data.Write(new byte[16]);
            int[] offsets = new int[_blocks.Count];
            for (int i = 0; i < _blocks.Count; i++)
            {
                // A first block of 20 bytes at offset 16 ends at 36, so the next block starts at
                // 48 after 12 padding bytes.
                while (data.Length % 16 != 0)
                {
                    data.WriteByte(Padding);
                }

                offsets[i] = (int)data.Length;
                data.Write(_blocks[i].Data, 0, _blocks[i].Length);
            }

            // The offset where PMAP begins, stored in the header at +4.
            int headers = (int)data.Length;
            byte[] chunks = new byte[16 + _blocks.Count * 16];
            BinaryPrimitives.WriteUInt32BigEndian(chunks, 0x504D4150); // "PMAP"
            BinaryPrimitives.WriteInt32BigEndian(chunks.AsSpan(4), chunks.Length);
            // Stored one-based, like the block part of a pointer.
            BinaryPrimitives.WriteInt32BigEndian(chunks.AsSpan(8), rootBlock + 1);
            BinaryPrimitives.WriteInt16BigEndian(chunks.AsSpan(12), (short)_blocks.Count);
            chunks[14] = Padding;
            chunks[15] = Padding;
            for (int i = 0; i < _blocks.Count; i++)
            {
                // Each 16-byte entry holds the type at +0, the file offset at +4 and the used
                // length at +12, and bytes +8 to +11 stay zero.
                Span<byte> entry = chunks.AsSpan(16 + i * 16);
                BinaryPrimitives.WriteUInt32BigEndian(entry, _blocks[i].Type);
                BinaryPrimitives.WriteInt32BigEndian(entry[4..], offsets[i]);
                BinaryPrimitives.WriteInt32BigEndian(entry[12..], _blocks[i].Length);
            }

            data.Write(chunks);

            // The null-forgiving lookups hold because Require and EnumInfo register only hashes
            // the schema returned.
            List<(uint Hash, byte[] Raw)> refs =
                [.. _structures.Select(s => (s, _schema.Structure(s)!.Raw)),
                   .. _enums.Select(e => (e, _schema.Enum(e)!.Raw))];
            // The section header is 12 bytes and each entry is 8: a hash and the offset of its raw
            // description from the start of PSCH.
            int table = 12 + refs.Count * 8;
            byte[] names = new byte[table + refs.Sum(e => e.Raw.Length)];
            BinaryPrimitives.WriteUInt32BigEndian(names, 0x50534348); // "PSCH"
            BinaryPrimitives.WriteInt32BigEndian(names.AsSpan(4), names.Length);
            BinaryPrimitives.WriteInt32BigEndian(names.AsSpan(8), refs.Count);
            int position = table;
            for (int i = 0; i < refs.Count; i++)
            {
                BinaryPrimitives.WriteUInt32BigEndian(names.AsSpan(12 + i * 8), refs[i].Hash);
                BinaryPrimitives.WriteInt32BigEndian(names.AsSpan(16 + i * 8), position);
                refs[i].Raw.CopyTo(names, position);
                position += refs[i].Raw.Length;
            }

            data.Write(names);

            // The magic overwrites the placeholder written at the start, and header bytes 8 to 15
            // become Padding.
            byte[] result = data.ToArray();
            BinaryPrimitives.WriteUInt32BigEndian(result, 0x5053494E); // "PSIN"
            BinaryPrimitives.WriteInt32BigEndian(result.AsSpan(4), headers);
            result.AsSpan(8, 8).Fill(Padding);
            return result;
        }

        private sealed class BlockData(uint type)
        {
            public uint Type { get; } = type;

            /// <summary>
            /// Data can be longer than Length after doubling, and Finish writes out only the first
            /// Length bytes. It is a field so Array.Resize can take it by reference.
            /// </summary>
            public byte[] Data = new byte[64];

            public int Length;
        }
    }
}
