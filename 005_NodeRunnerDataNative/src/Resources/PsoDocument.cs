/*
 * Turns a big-endian PSO binary into an XElement tree. Parse walks the top-level sections to find
 * the map and schema sections. It reads the block table from the map section and the structure
 * definitions from the schema section, then builds a Context that ReadStructure, ReadField,
 * ReadMap and ReadString all share. Reading starts at the root block chosen by the export count
 * and recurses through the fields, resolving packed pointers against the block table. Name hashes
 * become names through the lookup table, with a hex fallback; once the headers are valid,
 * out-of-range data yields empty or skipped elements rather than exceptions.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Text;
using System.Xml.Linq;
using NodeRunner.Data.Hashing;

namespace NodeRunner.Data.Native.Resources;

/// <summary>
/// Lecteur PSO sans dépendance native.
/// </summary>
internal static class PsoDocument
{
    /// <summary>
    /// Section magics, compared big-endian against the first four bytes of each top-level section
    /// header.
    /// </summary>
    private const uint DataSection = 0x5053494E, MapSection = 0x504D4150, SchemaSection = 0x50534348;
    /// <summary>
    /// Name hashes that ReadMap uses to find the key field and the value field inside a map entry
    /// structure.
    /// </summary>
    private const uint KeyField = 0x6098A50E, ItemField = 0x063FA3F2;
    /// <summary>
    /// The numeric values are the type codes read from byte 4 of each field descriptor; the
    /// explicit values leave gaps before 20 and 30.
    /// </summary>
    private enum FieldType : byte { Bool, SByte, UByte, SShort, UShort, SInt, UInt, Float, Float2, Float3, Float4, String, Structure, Array, Enum, Flags, Map, Float3a = 20, Float4a, HFloat = 30, Long }
    /// <summary>
    /// Name is a name hash and Offset is relative to the start of the structure. For arrays,
    /// Reference packs an item count in its high 16 bits and a child field index in its low 16
    /// bits; for embedded structures it is a type hash; for inline strings its high 16 bits give
    /// the size.
    /// </summary>
    private readonly record struct Field(uint Name, FieldType Type, byte Subtype, int Offset, uint Reference);
    private sealed record Structure(int Length, Field[] Fields);
    /// <summary>
    /// Type is the block's structure type hash; Offset is absolute in the file and Length is in
    /// bytes, both taken from the map table.
    /// </summary>
    private readonly record struct Block(uint Type, int Offset, int Length);

    private sealed class Context
    {
        public byte[] Data { get; }
        public Block[] Blocks { get; }
        public Dictionary<uint, Structure> Structures { get; }
        private Dictionary<uint, string> names;

        public Context(byte[] data, Block[] blocks, Dictionary<uint, Structure> structures, Dictionary<uint, string> names)
        {
            Data = data;
            this.names = names;
            Blocks = blocks;
            Structures = structures;
        }
        public string Name(uint hash)
        {
            // An unknown hash 0x1234ABCD is returned as "_0x1234ABCD"; ReadString relies on this
            // prefix to recognise unresolved hashes.
            if (!names.TryGetValue(hash, out var name)) return "_0x" + hash.ToString("X8", CultureInfo.InvariantCulture);
            return name;
        }
    }

    /// <summary>
    /// Only checks the length and the first big-endian word, so a file passing this can still fail
    /// later in Parse.
    /// </summary>
    public static bool IsPso(ReadOnlySpan<byte> data) => data.Length >= 8 && BinaryPrimitives.ReadUInt32BigEndian(data) == DataSection;

    public static XElement Parse(byte[] data, IEnumerable<string> knownNames, IReadOnlyDictionary<uint, string>? aliases = null)
    {
        if (!IsPso(data)) throw new InvalidDataException("Ce n'est pas un fichier PSO.");
        // Aliases are copied first and known names are added with TryAdd, so a name never replaces
        // an alias with the same hash, and the first of two colliding names wins.
        var names = aliases is null ? new Dictionary<uint, string>() : new Dictionary<uint, string>(aliases);
        foreach (var name in knownNames) names.TryAdd(Joaat.Hash(name), name);

        int? map = null, schema = null;
        // Each section header is a magic followed by a size that includes the 8-byte header. The
        // walk stops at the first size that is too small or overruns the file, and a repeated
        // magic keeps its last offset.
        for (int offset = 0; offset + 8 <= data.Length;)
        {
            var magic = BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(offset));
            int size = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(offset + 4));
            if (size < 8 || size > data.Length - offset) break;
            if (magic == MapSection) map = offset;
            else if (magic == SchemaSection) schema = offset;
            offset += size;
        }
        if (map is null || schema is null) throw new InvalidDataException("PSO : sections PMAP ou PSCH absentes.");

        int mapData = map.Value, schemaData = schema.Value;
        // The map header is 16 bytes: the export count at +8, a signed 16-bit block count at +12,
        // and 16-byte block entries from +16.
        if (mapData > data.Length - 16) throw new InvalidDataException("PSO : section PMAP tronquée.");
        int exportCount = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(mapData + 8));
        int blockCount = BinaryPrimitives.ReadInt16BigEndian(data.AsSpan(mapData + 12));
        // Guarantees that every 16-byte entry fits in the file before any entry is read.
        if (blockCount < 0 || blockCount > (data.Length - mapData - 16) / 16)
            throw new InvalidDataException("PSO : nombre de blocs invalide.");
        var blocks = new Block[blockCount];
        for (int i = 0; i < blockCount; i++)
        {
            int at = mapData + 16 + i * 16;
            // Each entry holds the type at +0, the offset at +4 and the length at +12; the word at
            // +8 is not read.
            blocks[i] = new(U32(data, at), BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(at + 4)),
                BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(at + 12)));
            // Only the start of a block is checked against the file, so its length may run past
            // the end; ReadMap and ReadString clamp to data.Length.
            if (blocks[i].Offset < 0 || blocks[i].Offset > data.Length || blocks[i].Length < 0)
                throw new InvalidDataException("PSO : bloc hors du fichier.");
        }

        var structures = new Dictionary<uint, Structure>();
        if (schemaData > data.Length - 12) throw new InvalidDataException("PSO : section PSCH tronquée.");
        // The schema header holds a structure count at +8, followed by 8-byte entries: a type hash
        // and an offset relative to the section start.
        int schemaDataSize = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(schemaData + 8));
        if (schemaDataSize < 0 || schemaDataSize > (data.Length - schemaData - 12) / 8)
            throw new InvalidDataException("PSO : nombre de structures invalide.");
        for (int i = 0; i < schemaDataSize; i++)
        {
            uint type = U32(data, schemaData + 12 + i * 8);
            int location = schemaData + BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(schemaData + 16 + i * 8));
            if (location < 0 || location > data.Length - 12)
                throw new InvalidDataException("PSO : structure hors du fichier.");
            uint marker = U32(data, location);
            // Entries whose marker has a nonzero top byte are skipped, so those types have no
            // Structure and ReadStructure returns them empty.
            if (marker >> 24 != 0) continue;
            int fieldCount = (int)(marker & 0xFFFF), length = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(location + 4));
            // When the marker's third byte is 1, four extra bytes precede the field table. For
            // example, marker 0x00010003 gives 3 fields starting at location + 16.
            int fields = location + 12 + (((marker >>> 16) & 0xFF) == 1 ? 4 : 0);
            // Each field descriptor is 12 bytes: name hash, type byte, subtype byte, 16-bit offset
            // and reference word.
            if (fields > data.Length - fieldCount * 12)
                throw new InvalidDataException("PSO : champs hors du fichier.");
            var list = new Field[fieldCount];
            for (int f = 0; f < fieldCount; f++)
            {
                int at = fields + f * 12;
                list[f] = new(U32(data, at), (FieldType)data[at + 4], data[at + 5], BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(at + 6)), U32(data, at + 8));
            }
            // A type hash that appears twice keeps the later definition.
            structures[type] = new(length, list);
        }

        var context = new Context(data, blocks, structures, names);
        // The export count serves as a 1-based index of the root block.
        if (exportCount < 1 || exportCount > blocks.Length) throw new InvalidDataException("PSO : bloc racine introuvable.");
        var root = blocks[exportCount - 1];
        return ReadStructure(context, context.Name(root.Type), root.Type, root.Offset, 0);
    }

    private static XElement ReadStructure(Context c, string elementName, uint type, int at, int depth)
    {
        var element = new XElement(elementName);
        // The depth cap stops pointer cycles from recursing without end; an unknown type still
        // produces an empty named element.
        if (depth > 32 || !c.Structures.TryGetValue(type, out var structure)) return element;
        foreach (var field in structure.Fields)
        {
            // Fields whose name hash is 0x100 are not emitted.
            if (field.Name == 0x100) continue;
            var value = ReadField(c, structure, field, at + field.Offset, depth);
            if (value is null) continue;
            value.Name = c.Name(field.Name);
            element.Add(value);
        }
        return element;
    }

    private static XElement? ReadField(Context c, Structure owner, Field field, int at, int depth)
    {
        var data = c.Data;
        if (at < 0 || at >= data.Length) return null;
        // Width is the number of bytes that must exist at `at` before reading. Pointer arrays need
        // their pointer and the count at +8. Inline arrays, maps and embedded structures use 0
        // because their own readers check bounds.
        int width = field.Type switch
        {
            FieldType.Map => 0,
            FieldType.Structure => field.Subtype == 3 ? 4 : 0,
            FieldType.String => field.Subtype == 0 ? 0 : 4,
            FieldType.Array => field.Subtype is 0 or 3 ? 10 : 0,
            FieldType.Float3a => 12,
            _ => Size(c, field),
        };
        if (at > data.Length - width) return null;
        // Primitives and strings become a single text value; composite types fall through to null
        // and are handled below.
        string? scalar = field.Type switch
        {
            FieldType.Bool => data[at] != 0 ? "true" : "false",
            FieldType.SByte => ((sbyte)data[at]).ToString(CultureInfo.InvariantCulture),
            FieldType.UByte => data[at].ToString(CultureInfo.InvariantCulture),
            FieldType.SShort => BinaryPrimitives.ReadInt16BigEndian(data.AsSpan(at)).ToString(CultureInfo.InvariantCulture),
            FieldType.UShort => BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(at)).ToString(CultureInfo.InvariantCulture),
            FieldType.SInt => BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(at)).ToString(CultureInfo.InvariantCulture),
            FieldType.UInt => "0x" + U32(data, at).ToString("X8", CultureInfo.InvariantCulture),
            FieldType.Float => F32(data, at),
            FieldType.HFloat => BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(at)).ToString(CultureInfo.InvariantCulture),
            FieldType.Long => "0x" + BinaryPrimitives.ReadUInt64BigEndian(data.AsSpan(at)).ToString("X16", CultureInfo.InvariantCulture),
            FieldType.Float2 => F32(data, at) + ' ' + F32(data, at + 4),
            FieldType.Float3 or FieldType.Float3a => F32(data, at) + ' ' + F32(data, at + 4) + ' ' + F32(data, at + 8),
            FieldType.Float4 or FieldType.Float4a => F32(data, at) + ' ' + F32(data, at + 4) + ' ' + F32(data, at + 8) + ' ' + F32(data, at + 12),
            FieldType.Enum or FieldType.Flags => field.Subtype switch
            {
                1 => BinaryPrimitives.ReadInt16BigEndian(data.AsSpan(at)).ToString(CultureInfo.InvariantCulture),
                2 => data[at].ToString(CultureInfo.InvariantCulture),
                _ => BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(at)).ToString(CultureInfo.InvariantCulture),
            },
            FieldType.String => ReadString(c, field, at),
            _ => null,
        };
        if (scalar is not null) return new XElement("value", scalar);

        if (field.Type == FieldType.Structure)
        {
            // Subtype 3 is a pointer to a structure. Its type comes from the target block, not
            // from the field, so it is recorded as a type attribute.
            if (field.Subtype == 3)
            {
                if (Pointer(c, U32(data, at)) is not (int block, int itemOffset)) return null;
                uint type = c.Blocks[block].Type;
                var element = ReadStructure(c, "value", type, itemOffset, depth + 1);
                element.SetAttributeValue("type", c.Name(type));
                return element;
            }
            // An embedded structure is laid out inline at the field's own offset.
            return ReadStructure(c, "value", field.Reference, at, depth + 1);
        }

        if (field.Type == FieldType.Map) return ReadMap(c, field, at, depth);
        if (field.Type != FieldType.Array) return null;

        // The low 16 bits of Reference index the item descriptor within the owning structure's
        // field list.
        int child = (int)field.Reference & 0xFFFF;
        if (child >= owner.Fields.Length) return null;
        var item = owner.Fields[child];
        int stride = Size(c, item);
        int count, start;
        // Subtypes 0 and 3 hold a pointer and a 16-bit count at +8. Other subtypes store items
        // inline, with the count in the high 16 bits of Reference.
        if (field.Subtype is 0 or 3)
        {
            count = BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(at + 8));
            if (count == 0 || Pointer(c, U32(data, at)) is not (_, int address)) return new XElement("value");
            start = address;
        }
        else
        {
            count = (int)field.Reference >>> 16;
            start = at;
        }
        // A zero stride, for example a map item or an unknown structure type, yields an empty
        // array element.
        if (stride <= 0 || count <= 0) return new XElement("value");

        var array = new XElement("value");
        // Plain numeric items are joined into one space-separated value; three UByte items 1, 2, 3
        // become "1 2 3", and an unreadable item becomes an empty string.
        if ((item.Type is FieldType.SByte or FieldType.UByte or FieldType.SShort or FieldType.UShort or FieldType.SInt or FieldType.Float)
            && item.Subtype == 0)
        {
            var values = new List<string>(count);
            for (int i = 0; i < count; i++) values.Add(ReadField(c, owner, item, start + i * stride, depth)?.Value ?? "");
            array.Value = string.Join(' ', values);
            return array;
        }

        // Other items become Item children at the same depth; structure items raise the depth
        // themselves when read.
        for (int i = 0; i < count; i++)
        {
            var element = ReadField(c, owner, item, start + i * stride, depth);
            if (element is null) continue;
            element.Name = "Item";
            array.Add(element);
        }
        return array;
    }

    private static XElement ReadMap(Context c, Field field, int at, int depth)
    {
        var data = c.Data;
        var element = new XElement("value");
        // Only subtype 1 is decoded, and it needs 24 readable bytes.
        if (field.Subtype != 1 || at + 24 > data.Length) return element;
        // The wide layout, marked by a first word of 0x1000000, keeps the count at +16 and the
        // pointer pair at +8; otherwise the count is at +2 and the pointers at +16.
        bool wide = U32(data, at) == 0x1000000;
        int count = BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(wide ? at + 16 : at + 2));
        if (count == 0 || PairPointer(c, data, wide ? at + 8 : at + 16) is not (int block, int itemOffset)) return element;

        var blockInfo = c.Blocks[block];
        if (!c.Structures.TryGetValue(blockInfo.Type, out var structure)) return element;
        var keyField = structure.Fields.FirstOrDefault(f => f.Name == KeyField);
        var valueField = structure.Fields.FirstOrDefault(f => f.Name == ItemField);
        // FirstOrDefault returns a Field with Name 0 when the hash is absent, which is how a
        // missing key or value field is detected.
        if (keyField.Name == 0 || valueField.Name == 0 || structure.Length <= 0) return element;
        // Entries are read one structure length apart until the count is reached or the next entry
        // would pass the block end, clamped to the file.
        int end = Math.Min(blockInfo.Offset + blockInfo.Length, data.Length);
        for (int i = 0, offset = itemOffset; i < count && offset + structure.Length <= end; i++, offset += structure.Length)
        {
            var value = ReadField(c, structure, valueField, offset + valueField.Offset, depth + 1);
            if (value is null) continue;
            value.Name = "Item";
            // The key is decoded with ReadString using the key field's own subtype.
            value.SetAttributeValue("key", ReadString(c, keyField, offset + keyField.Offset) ?? "");
            element.Add(value);
        }
        return element;
    }

    /// <summary>
    /// Tries the first pointer word, then falls back to the following word when the first does not
    /// resolve to a block.
    /// </summary>
    private static (int Block, int Offset)? PairPointer(Context c, byte[] data, int at)
        => Pointer(c, U32(data, at)) ?? Pointer(c, U32(data, at + 4));

    private static string? ReadString(Context c, Field field, int at)
    {
        var data = c.Data;
        // Subtype 0 is a fixed-size inline string, subtypes 1 to 3 are pointers to text, and any
        // other subtype is a name hash.
        if (at < 0 || at > data.Length - (field.Subtype == 0 ? 0 : 4)) return null;
        switch (field.Subtype)
        {
            case 0:
            {
                // The size comes from the high 16 bits of Reference, is clamped to the file, and
                // the text stops at the first zero byte.
                int size = (int)field.Reference >>> 16;
                var span = data.AsSpan(at, Math.Min(size, data.Length - at));
                int zero = span.IndexOf((byte)0);
                return Encoding.ASCII.GetString(zero < 0 ? span : span[..zero]);
            }
            case 1 or 2 or 3:
            {
                if (Pointer(c, U32(data, at)) is not (int block, int offset)) return "";
                // The text may run to the end of the target block, clamped to the file; an offset
                // past the end gives length 0.
                int length = Math.Max(0, Math.Min(c.Blocks[block].Offset + c.Blocks[block].Length, data.Length) - offset);
                var span = data.AsSpan(Math.Min(offset, data.Length), length);
                int zero = span.IndexOf((byte)0);
                return Encoding.ASCII.GetString(zero < 0 ? span : span[..zero]);
            }
            default:
            {
                uint hash = U32(data, at);
                if (hash == 0) return "";
                var name = c.Name(hash);
                // Unresolved hashes are written as "hash_" plus eight hex digits instead of
                // Context's "_0x" form.
                return name.StartsWith("_0x", StringComparison.Ordinal) ? "hash_" + hash.ToString("X8", CultureInfo.InvariantCulture) : name;
            }
        }
    }

    private static (int Block, int Offset)? Pointer(Context c, uint pointer)
    {
        // The low 12 bits hold a 1-based block index and bits 12 to 31 an offset inside that
        // block. For example, 0x00005003 resolves to block 2 at offset 5; an index of 0 gives
        // null.
        int block = (int)(pointer & 0xFFF) - 1;
        if (block < 0 || block >= c.Blocks.Length) return null;
        return (block, c.Blocks[block].Offset + (int)((pointer >>> 12) & 0xFFFFF));
    }

    /// <summary>
    /// Gives the stride of array items and the width checked before scalar reads; maps and unknown
    /// types return 0.
    /// </summary>
    private static int Size(Context c, Field f) => f.Type switch
    {
        FieldType.Bool or FieldType.SByte or FieldType.UByte => 1,
        FieldType.SShort or FieldType.UShort or FieldType.HFloat => 2,
        FieldType.SInt or FieldType.UInt or FieldType.Float => 4,
        FieldType.Float2 or FieldType.Long => 8,
        FieldType.Float3 => 12,
        FieldType.Float4 or FieldType.Float3a or FieldType.Float4a => 16,
        FieldType.Enum or FieldType.Flags => f.Subtype switch { 1 => 2, 2 => 1, _ => 4 },
        FieldType.String => f.Subtype switch { 0 => (int)f.Reference >>> 16, 1 or 2 or 3 => 16, _ => 4 },
        FieldType.Structure => f.Subtype == 3 ? 8 : (c.Structures.TryGetValue(f.Reference, out var s) ? s.Length : 0),
        FieldType.Array => 16,
        _ => 0,
    };

    private static uint U32(byte[] data, int at) => BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(at));
    /// <summary>
    /// The "R" format with the invariant culture keeps round-trip precision and a dot decimal
    /// separator.
    /// </summary>
    private static string F32(byte[] data, int at) => BinaryPrimitives.ReadSingleBigEndian(data.AsSpan(at)).ToString("R", CultureInfo.InvariantCulture);
}
