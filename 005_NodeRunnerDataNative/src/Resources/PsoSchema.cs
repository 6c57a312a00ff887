using System.Buffers.Binary;
using System.Collections.Generic;

namespace NodeRunner.Data.Native.Resources;

/// <summary>
/// PSO schema dictionary: resolves a 32-bit name hash to a structure's field layout
/// (name hash, type, subtype, offset, struct/enum reference) or to an enum's value list.
/// Built from the 'PSCH' schema section of a PSO container.
///
/// Each entry keeps the definition's raw bytes behind the typed accessors.
/// </summary>
public sealed class PsoSchema
{
    // 'PSCH' — the schema section tag (0x50534348).
    private const uint SchemaSection = 0x50534348;

    /// <summary>
    /// Structures and enums are kept apart, so one hash may appear in both.
    /// </summary>
    private readonly Dictionary<uint, StructureInfo> _structures = new();
    private readonly Dictionary<uint, EnumInfo> _enums = new();

    /// <summary>Number of structure and enum definitions.</summary>
    public int Count => _structures.Count + _enums.Count;

    /// <summary>Resolves a structure-name hash, or null when it's unknown / an enum (use Enum()).</summary>
    public StructureInfo? Structure(uint hash) => _structures.GetValueOrDefault(hash);

    /// <summary>Resolves an enum-name hash, or null when it's unknown / a structure (use Structure()).</summary>
    public EnumInfo? Enum(uint hash) => _enums.GetValueOrDefault(hash);

    /// <summary>Ingests the first 'PSCH' section of a PSO container. Later adds never override an existing hash.</summary>
    public void Add(ReadOnlySpan<byte> file)
    {
        int offset = 0;
        while (offset + 8 <= file.Length)
        {
            // The container is a sequence of ([4]Name, int Length) sections; Length counts the
            // whole section including its own prefix. Stop on a corrupt/short length rather than
            // mis-slicing the rest of the stream.
            var name = BinaryPrimitives.ReadUInt32BigEndian(file[offset..]);
            var length = BinaryPrimitives.ReadInt32BigEndian(file[(offset + 4)..]);
            // A length under 8 would fail to advance past its own prefix and loop forever.
            if (length < 8 || offset + length > file.Length) break;

            if (name == SchemaSection)
            {
                AddSection(file.Slice(offset, length));
                // Only the first schema section is taken; any later one in the same file is
                // ignored.
                return;
            }
            offset += length;
        }
    }

    // The section is (Int32 Name, Int32 Length, Int32 Count, entry[]) with each entry =
    // (UInt32 NameHash, Int32 DefinitionOffset); the offset counts from the start of the section.
    private void AddSection(ReadOnlySpan<byte> section)
    {
        // A section too short to hold its count carries no entries.
        if (section.Length < 12) return;
        var count = BinaryPrimitives.ReadInt32BigEndian(section[8..]);
        // The bound keeps each 8-byte entry inside the section, so a count larger than the table
        // can hold stops at the last whole entry; a zero or negative count reads nothing.
        for (var i = 0; i < count && 12 + i * 8 + 8 <= section.Length; i++)
        {
            var nameHash = BinaryPrimitives.ReadUInt32BigEndian(section[(12 + i * 8)..]);

            var definitionOffset = BinaryPrimitives.ReadInt32BigEndian(section[(16 + i * 8)..]);
            // A bad offset skips only this entry; the rest of the table is still read.
            if (definitionOffset < 0 || definitionOffset + 4 > section.Length) continue;
            var definition = section[definitionOffset..];

            var first = BinaryPrimitives.ReadUInt32BigEndian(definition);

            // A zero top byte marks a structure; anything else is read as an enum.
            if ((first >> 24) is 0)
            {
                // Structure: the low 16 bits hold the field count; a value of 1 in bits 16..23
                // widens the 12-byte header by 4 bytes. Then one 12-byte record per field.
                var prefix = 12 + ((first >> 16 & 0xff) == 1 ? 4 : 0);
                var count2 = (int)first & 0xffff;
                var recordSize = count2 * 12;

                // Checking the whole definition before slicing means a truncated structure is
                // dropped instead of yielding partial fields; the field count is at most 65535, so
                // the size can't overflow.
                if (definitionOffset + prefix + recordSize > section.Length) continue;

                // First add wins.
                if (_structures.ContainsKey(nameHash)) continue;

                // Copying to an array lets the entry outlive the span passed to Add.
                var raw = section.Slice(definitionOffset, prefix + recordSize).ToArray();
                var fields = new Field[count2];
                for (var k = 0; k < count2; k++)
                {
                    // Each record is 12 bytes: name hash, type byte, subtype byte, a 16-bit
                    // offset, then the reference hash.
                    var record = raw.AsSpan(prefix + k * 12);
                    fields[k] = new Field(
                        BinaryPrimitives.ReadUInt32BigEndian(record),
                        record[4],
                        record[5],
                        BinaryPrimitives.ReadUInt16BigEndian(record[6..]),
                        BinaryPrimitives.ReadUInt32BigEndian(record[8..]));
                }

                // The structure's byte size is the second word of the header, read from the copied
                // bytes.
                _structures[nameHash] = new StructureInfo(
                    nameHash,
                    BinaryPrimitives.ReadInt32BigEndian(raw.AsSpan(4)),
                    fields,
                    raw);
            }
            else
            {
                // Enum: the low 24 bits hold the value count, then count × (nameHash[4], value[4]).
                var count2 = (int)first & 0xffffff;
                // With up to 16,777,215 values this stays within int range, e.g. a count of 3
                // gives 4 + 3 × 8 = 28 bytes.
                var length2 = 4 + count2 * 8;

                if (definitionOffset + length2 > section.Length) continue;
                // As with structures, the first definition for a hash wins and later ones are
                // ignored.
                if (_enums.ContainsKey(nameHash)) continue;

                var raw = section.Slice(definitionOffset, length2).ToArray();
                var values = new (uint Name, int Value)[count2];
                for (var k = 0; k < count2; k++)
                {
                    var record = raw.AsSpan(4 + k * 8);
                    values[k] = (
                        BinaryPrimitives.ReadUInt32BigEndian(record),
                        BinaryPrimitives.ReadInt32BigEndian(record[4..]));
                }

                _enums[nameHash] = new EnumInfo(nameHash, values, raw);
            }
        }
    }

    /// <summary>A structure definition: its byte size plus an ordered, typed field list.</summary>
    public sealed record StructureInfo(
        uint Name,
        int Length,
        Field[] Fields,
        byte[] Raw);   // the definition's raw bytes behind the typed fields

    /// <summary>One field: its name hash, data type, array subtype, byte offset in the struct, and the referenced structure/enum hash.</summary>
    public readonly record struct Field(
        uint Name,
        byte Type,
        byte Subtype,
        int Offset,
        uint Reference);

    /// <summary>An enum definition: its name hash and full name-hash → value list.</summary>
    public sealed record EnumInfo(
        uint Name,
        (uint Name, int Value)[] Values,
        byte[] Raw);
}
