/*
 * Serializes interior and room settings into the layout GameDataReader parses: header type,
 * element block, a four-byte section, the name table, then a table of positions. Rooms are laid
 * out first at their fixed length, then interiors with their room lists. As each element is
 * placed, its name entry and the positions of certain of its fields are recorded. Zones, emitters
 * and rules are not part of the output.
 */
using NodeRunner.Data.Audio;
using System.Buffers.Binary;
using System.Numerics;

namespace NodeRunner.Data.Native.Audio;
public static class GameDataWriter
{
    #region Building
    /// <summary>
    /// Sérialise une nouvelle description audio : nœuds de pièce puis d'intérieur. L'index des noms et la table des
    /// décalages sont régénérés.
    /// </summary>
    public static byte[] Write(IReadOnlyList<InteriorAudioSettings> interiors, IReadOnlyList<RoomAudioSettings> rooms)
    {
        // The block starts with four zero bytes, so the first element starts at 4 and no element
        // start is 0.
        var elements = new List<byte>([0, 0, 0, 0]);
        var names = new List<(uint Name, int Start, int Length)>();
        var offsets = new List<int>();
        foreach (var room in rooms)
        {
            var start = elements.Count;
            var item = new byte[GameDataReader.RoomLength];
            item[0] = GameDataReader.RoomType;
            Put(item, 4, room.Flags); Put(item, 8, room.RoomName); Put(item, 12, room.AmbientZone); Put(item, 16, room.InteriorType);
            Put(item, 20, room.ReverbSmall); Put(item, 24, room.ReverbMedium); Put(item, 28, room.ReverbLarge); Put(item, 32, room.RoomTone); Put(item, 36, room.RainType);
            Put(item, 40, room.ExteriorAudibility); Put(item, 44, room.RoomOcclusionDamping); Put(item, 48, room.NonMarkedPortalOcclusion); Put(item, 52, room.DistanceFromPortalForOcclusion); Put(item, 56, room.DistanceFromPortalFadeDistance); Put(item, 60, room.WeaponMetrics); Put(item, 64, room.WallaSoundSet);
            elements.AddRange(item);
            names.Add(new(room.NameHash, start, item.Length));
            // Records the block position of the field at offset 12 of each room; interiors record
            // each room entry instead.
            offsets.Add(start + 12);
        }
        foreach (var interior in interiors)
        {
            var start = elements.Count;
            // Size is 20 plus 4 per room, matching the reader's check; for example, 3 rooms give
            // 32 bytes.
            var item = new byte[20 + interior.Rooms.Count * 4];
            item[0] = GameDataReader.InteriorType;
            Put(item, 4, interior.Flags); Put(item, 8, interior.WallaSoundSet); Put(item, 12, interior.Reflections); Put(item, 16, (uint)interior.Rooms.Count);
            for (var i = 0; i < interior.Rooms.Count; i++) { Put(item, 20 + i * 4, interior.Rooms[i]); offsets.Add(start + 20 + i * 4); }
            elements.AddRange(item);
            names.Add(new(interior.NameHash, start, item.Length));
        }
        var content = new List<byte>(elements.Count + names.Count * 12 + offsets.Count * 4 + 32);
        Add(content, GameDataReader.GameDataType); Add(content, elements.Count); content.AddRange(elements);
        // A length of 4 followed by one zero int forms the section that Read skips with cursor +=
        // 4 + length.
        Add(content, 4); Add(content, 0); Add(content, names.Count);
        // Entries are sorted by the hash rotated right 8 bits, so the order follows its upper
        // three bytes, then its low byte; starts stay relative to the block, as Read expects.
        foreach (var item in names.OrderBy(static i => BitOperations.RotateRight(i.Name, 8))) { Add(content, (int)item.Name); Add(content, item.Start); Add(content, item.Length); }
        Add(content, offsets.Count);
        // Adding 8 turns block positions into file positions, because the block follows the 8-byte
        // header; Read never reads this table.
        foreach (var offset in offsets) Add(content, 8 + offset);
        Add(content, 0);
        return [.. content];
    }
    private static void Put(byte[] item, int at, uint value) => BinaryPrimitives.WriteUInt32LittleEndian(item.AsSpan(at), value);
    private static void Put(byte[] item, int at, float value) => BinaryPrimitives.WriteSingleLittleEndian(item.AsSpan(at), value);
    /// <summary>
    /// Writes an int as four little-endian bytes, the form the reader's I32 decodes.
    /// </summary>
    private static void Add(List<byte> bytes, int value) { Span<byte> buffer = stackalloc byte[4]; BinaryPrimitives.WriteInt32LittleEndian(buffer, value); bytes.AddRange(buffer); }
    #endregion
}
