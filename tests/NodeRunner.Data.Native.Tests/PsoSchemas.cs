/*
 * Builds a PSO schema section by hand, in big-endian order. The section starts with a 12-byte
 * header: magic, total length and structure count. An 8-byte table entry follows for each
 * structure, holding its name and the offset of its definition. Each definition is a 12-byte
 * header followed by one 12-byte record per field.
 */
using System.Buffers.Binary;
using NodeRunner.Data.Native.Resources;

namespace NodeRunner.Data.Native.Tests;

/// <summary>A PSO schema section written by hand, as a game file would carry it.</summary>
internal static class PsoSchemas
{
    /// <summary>
    /// Only the type codes the tests and Occlusion use are listed here.
    /// </summary>
    public const byte Bool = 0, UInt = 6, Float = 7, Structure = 12, Array = 13;
    /// <summary>
    /// Items names a field that describes array items. In Occlusion it always comes just before its
    /// array.
    /// </summary>
    public const uint Items = 0x100;

    public readonly record struct Field(uint Name, byte Type, int Offset, uint Reference = 0);

    public static PsoSchema Schema(params (uint Name, int Size, Field[] Fields)[] structures)
    {
        // For a Sample with two fields, the definition is 12 + 2 × 12 = 36 bytes, and the whole
        // section is 12 + 8 + 36 = 56.
        var definitions = structures.Select(s => 12 + s.Fields.Length * 12).ToArray();
        var section = new byte[12 + structures.Length * 8 + definitions.Sum()];
        BinaryPrimitives.WriteUInt32BigEndian(section, 0x50534348); // PSCH
        BinaryPrimitives.WriteInt32BigEndian(section.AsSpan(4), section.Length);
        BinaryPrimitives.WriteInt32BigEndian(section.AsSpan(8), structures.Length);
        // Definitions begin right after the header and the table, and at advances by each
        // definition's size.
        var at = 12 + structures.Length * 8;
        for (var i = 0; i < structures.Length; i++)
        {
            var (name, size, fields) = structures[i];
            BinaryPrimitives.WriteUInt32BigEndian(section.AsSpan(12 + i * 8), name);
            BinaryPrimitives.WriteInt32BigEndian(section.AsSpan(16 + i * 8), at);
            // The definition header holds the field count at +0 and the size at +4; bytes +8 to
            // +11 stay zero.
            BinaryPrimitives.WriteUInt32BigEndian(section.AsSpan(at), (uint)fields.Length);
            BinaryPrimitives.WriteInt32BigEndian(section.AsSpan(at + 4), size);
            for (var f = 0; f < fields.Length; f++)
            {
                var record = section.AsSpan(at + 12 + f * 12);
                BinaryPrimitives.WriteUInt32BigEndian(record, fields[f].Name);
                record[4] = fields[f].Type;
                // The offset is stored in 16 bits, and byte 5 of the record stays zero.
                BinaryPrimitives.WriteUInt16BigEndian(record[6..], (ushort)fields[f].Offset);
                BinaryPrimitives.WriteUInt32BigEndian(record[8..], fields[f].Reference);
            }
            at += definitions[i];
        }
        var schema = new PsoSchema();
        schema.Add(section);
        return schema;
    }

    /// <summary>The interior occlusion metadata, under the field hashes the occlusion files use.</summary>
    public static PsoSchema Occlusion()
    {
        // These small keys name the nested structures. An Items field refers to a structure by
        // key, while an Array refers to the index of its Items field in the same list. For
        // example, portal's array has Reference 5, the sixth field.
        const uint portal = 1, entity = 2, node = 3, child = 4;
        return Schema(
            (0xDE5DB4C2, 32, [new(Items, Structure, 0, portal), new(0xB7E5D57C, Array, 0, 0),
                new(Items, Structure, 0, node), new(0x44159989, Array, 16, 2)]),
            (portal, 40, [new(0xDF6B30EF, UInt, 0), new(0x3F480757, UInt, 4), new(0xBAF48C55, UInt, 8),
                new(0x036D7020, UInt, 12), new(0x3D535EDA, UInt, 16), new(Items, Structure, 0, entity), new(0xBEF8BC2C, Array, 24, 5)]),
            (entity, 16, [new(0x6C0EB7BF, UInt, 0), new(0xB4E6530E, Float, 4), new(0xE3674005, UInt, 8),
                new(0x1C4929EB, Bool, 12), new(0x3F33CAAD, Bool, 13)]),
            (node, 24, [new(0x6098A50E, UInt, 0), new(Items, Structure, 0, child), new(0xD27114DC, Array, 8, 1)]),
            (child, 8, [new(0xA23CDE7B, UInt, 0), new(0x40A50F77, UInt, 4)]));
    }
}
