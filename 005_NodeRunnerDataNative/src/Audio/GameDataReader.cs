/*
 * Parses a binary audio data file into lists of interior, room, ambient zone, static emitter and
 * ambient rule records. Read checks the header type and skips the element block and a
 * length-prefixed section to reach a table of 12-byte entries. It then slices each entry's element
 * out of the block and picks a record type from the element's first byte. ReadZone handles the
 * variable-length zone layout, and the small helpers decode little-endian values at byte offsets.
 * Elements of any other type, or shorter than the minimum for their type, are skipped without
 * error.
 */
using NodeRunner.Data.Audio;
using System.Buffers.Binary;
using System.Numerics;

namespace NodeRunner.Data.Native.Audio;
public sealed class GameDataReader : IAudioGameDataReader
{
    /// <summary>
    /// Value expected in the first four bytes of the file; GameDataWriter writes the same value.
    /// </summary>
    internal const int GameDataType = 151;
    internal const byte InteriorType = 44, RoomType = 46;
    /// <summary>
    /// Type bytes are compared with each element's first byte, and the Length constants are minimum
    /// element sizes, so longer elements are still read; the writer gives every room exactly
    /// RoomLength bytes.
    /// </summary>
    internal const int RoomLength = 68;
    internal const byte AmbientZoneType = 37;
    internal const int AmbientZoneLength = 232;
    internal const byte StaticEmitterType = 6;
    internal const int StaticEmitterLength = 84;
    internal const byte AmbientRuleType = 38;
    internal const int AmbientRuleLength = 68;
    #region Reading
    /// <inheritdoc />
    public GameDataContent Read(byte[] data, string @file)
    {
        ReadOnlySpan<byte> span = data;
        // Sixteen bytes is the floor before the header is read, and the type check rejects any
        // other kind of file.
        if (span.Length < 16 || I32(span, 0) != GameDataType) throw new InvalidDataException("Ce n'est pas un fichier de données audio .dat151.");
        var size = I32(span, 4);
        // Elements occupy bytes 8 to 8+size, and every element start in the table is relative to
        // byte 8; the next line skips a section whose byte length is its own first int.
        var cursor = 8 + size;
        Check(span, cursor, 4); cursor += 4 + I32(span, cursor);
        Check(span, cursor, 4);
        var count = I32(span, cursor);
        cursor += 4;
        // Each table entry holds a name hash, a start and a length; the product is computed as
        // long so a huge count cannot wrap past the check.
        Check(span, cursor, (long)count * 12);
        var interiors = new List<InteriorAudioSettings>();
        var rooms = new List<RoomAudioSettings>();
        var zones = new List<AmbientZone>();
        var statics = new List<StaticEmitter>();
        var rules = new List<AmbientRule>();
        for (var n = 0; n < count; n++, cursor += 12)
        {
            var name = U32(span, cursor);
            var start = I32(span, cursor + 4);
            var length = I32(span, cursor + 8);
            // Bounds are checked against the declared block size, so an entry cannot reach into
            // the sections after the block; a length of at least 1 keeps item[0] readable.
            if (start < 0 || length < 1 || (long)start + length > size) throw new InvalidDataException($"Élément {n} hors des données.");
            var item = span.Slice(8 + start, length);
            if (item[0] == InteriorType && length >= 20)
            {
                // The room count at offset 16 is followed by that many 4-byte values from offset
                // 20; for example, a count of 3 needs at least 32 bytes.
                var total = I32(item, 16);
                if (total < 0 || 20L + total * 4L > length) throw new InvalidDataException($"Intérieur 0x{name:X8} : nombre de salles invalide.");
                var items = new uint[total];
                for (var i = 0; i < total; i++) items[i] = U32(item, 20 + i * 4);
                interiors.Add(new(name, U32(item, 4), U32(item, 8), U32(item, 12), items, @file));
            }
            else if (item[0] == RoomType && length >= RoomLength)
                rooms.Add(new(name, U32(item, 4), U32(item, 8), U32(item, 12), U32(item, 16), F32(item, 20), F32(item, 24), F32(item, 28), U32(item, 32), U32(item, 36), F32(item, 40), F32(item, 44), F32(item, 48), F32(item, 52), F32(item, 56), U32(item, 60), U32(item, 64), @file));
            else if (item[0] == AmbientZoneType && length >= AmbientZoneLength) zones.Add(ReadZone(name, item, @file));
            else if (item[0] == StaticEmitterType && length >= StaticEmitterLength)
                statics.Add(new(name, U32(item, 4), U32(item, 8), U32(item, 12), V3(item, 16), F32(item, 28), F32(item, 32), I32(item, 36), U32(item, 48), U32(item, 52), U16(item, 80), U16(item, 82), @file));
            else if (item[0] == AmbientRuleType && length >= AmbientRuleLength)
                rules.Add(new(name, U32(item, 32), F32(item, 52), F32(item, 56), F32(item, 60), U16(item, 64), U16(item, 66), @file));
        }
        return new(interiors, rooms) { AmbientZones = zones, StaticEmitters = statics, AmbientRules = rules };
    }
    #endregion
    #region Parsing
    /// <summary>
    /// Reads the fixed 232-byte part plus a trailing variable section. A status count taken from
    /// byte 230 gives that many 4-byte values right after byte 232. Next, a count byte opens a
    /// 4-byte field, and 8-byte pairs of hash and float follow it. For example, a status count of 2
    /// puts that field at 240 and requires at least 244 bytes. The pair loop stops early when the
    /// element ends, so a count larger than the remaining data yields fewer entries instead of an
    /// error.
    /// </summary>
    private static AmbientZone ReadZone(uint name, ReadOnlySpan<byte> item, string @file)
    {
        // Each volume reads two vectors 16 bytes apart and a 16-bit value at +64; the two volumes
        // start at 16 and 96.
        static AudioZoneVolume Volume(ReadOnlySpan<byte> s, int at) => new(V3(s, at), V3(s, at + 16), U16(s, at + 64));
        var statusCount = item[230];
        var cursor = AmbientZoneLength + statusCount * 4;
        if (cursor + 4 > item.Length) throw new InvalidDataException($"Zone audio 0x{name:X8} : nombre de règles invalide.");
        var statuses = new uint[statusCount];
        for (var i = 0; i < statusCount; i++) statuses[i] = U32(item, AmbientZoneLength + i * 4);
        var ruleCount = item[cursor];
        cursor += 4;
        var directional = new List<DirectionalAmbience>();
        for (var i = 0; i < ruleCount && cursor + 8 <= item.Length; i++, cursor += 8) directional.Add(new(U32(item, cursor), F32(item, cursor + 4)));
        return new(name, U32(item, 4), (AudioZoneShape)item[8], Volume(item, 16), Volume(item, 96), F32(item, 176), F32(item, 180), F32(item, 184), U32(item, 204), U32(item, 208), U32(item, 212), U32(item, 220), item[228], statuses, directional, @file);
    }
    /// <summary>
    /// The sum is computed in long so a large length cannot overflow; the check throws for negative
    /// positions or ranges past the end.
    /// </summary>
    private static void Check(ReadOnlySpan<byte> span, int at, long length) { if (at < 0 || at + length > span.Length) throw new InvalidDataException("Fichier tronqué."); }
    /// <summary>
    /// Each helper reads from the given byte onward, so a position or width past the end throws
    /// instead of returning a value.
    /// </summary>
    private static int I32(ReadOnlySpan<byte> s, int at) => BinaryPrimitives.ReadInt32LittleEndian(s[at..]);
    private static uint U32(ReadOnlySpan<byte> s, int at) => BinaryPrimitives.ReadUInt32LittleEndian(s[at..]);
    private static float F32(ReadOnlySpan<byte> s, int at) => BinaryPrimitives.ReadSingleLittleEndian(s[at..]);
    private static ushort U16(ReadOnlySpan<byte> s, int at) => BinaryPrimitives.ReadUInt16LittleEndian(s[at..]);
    private static Vector3 V3(ReadOnlySpan<byte> s, int at) => new(F32(s, at), F32(s, at + 4), F32(s, at + 8));
    #endregion
}
