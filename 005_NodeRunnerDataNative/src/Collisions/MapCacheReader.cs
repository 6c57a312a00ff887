/*
 * Extracts collision boxes from a cache buffer by scanning the bytes after the header as
 * newline-separated names. A name found in BinaryModules is followed by a little-endian 32-bit
 * length and that many payload bytes, which are skipped. BoundsStore payloads are the exception:
 * they are cut into 32-byte records and turned into CollisionBox values. Lines with other names
 * are passed over as text.
 */
using System.Buffers.Binary;
using System.Numerics;
using System.Text;
using NodeRunner.Data.Collisions;

namespace NodeRunner.Data.Native.Collisions;

// `pack/<map>_cache.dat`: a 100-byte header, then named, length-prefixed `rage::datResource` modules,
// ended by a NUL byte. We need just the `BoundsStore` min/max AABBs.
public sealed class MapCacheReader : IMapCacheReader
{
    private const int HeaderLength = 100;
    private const int BoundsRecordLength = 32;

    private static readonly HashSet<string> BinaryModules = ["fwMapDataStore", "CInteriorProxy", "BoundsStore"];

    public IReadOnlyList<CollisionBox> ReadCollisionBoxes(ReadOnlySpan<byte> data)
    {
        if (data.Length < HeaderLength)
            throw new InvalidDataException("Fichier cache trop court.");

        var boxes = new List<CollisionBox>();
        var name = new StringBuilder();
        for (var p = HeaderLength; p < data.Length; p++)
        {
            var c = data[p];
            if (c == 0)
                break;
            if (c == '\n')
            {
                var line = name.ToString().TrimEnd('\r');
                name.Clear();
                if (!BinaryModules.Contains(line))
                    continue;
                if (p + 5 > data.Length)
                    throw new InvalidDataException($"Module {line} tronqué.");
                // The length sits in the four bytes right after the newline, so the payload starts
                // five bytes past it.
                var payloadLength = BinaryPrimitives.ReadInt32LittleEndian(data[(p + 1)..]);
                var payloadStart = p + 5;
                if (payloadLength < 0 || payloadStart + payloadLength > data.Length)
                    throw new InvalidDataException($"Module {line} tronqué.");
                if (line == "BoundsStore")
                {
                    // Trailing bytes too short for a full record are ignored.
                    for (var record = payloadStart; record + BoundsRecordLength <= payloadStart + payloadLength; record += BoundsRecordLength)
                        boxes.Add(ReadBox(data[record..]));
                }

                // Minus one because the loop's p++ then lands on the first byte after the payload.
                p = payloadStart + payloadLength - 1;
            }
            else
            {
                // Each byte maps directly to one char; a name with no newline before the end is
                // dropped.
                name.Append((char)c);
            }
        }

        return boxes;
    }

    private static CollisionBox ReadBox(ReadOnlySpan<byte> record)
    {
        // The model id is at offset 0, min at 4 and max at 16; bytes 28 to 31 are not read.
        var modelId = BinaryPrimitives.ReadUInt32LittleEndian(record);
        return new CollisionBox(modelId, ReadVector(record[4..]), ReadVector(record[16..]));
    }

    private static Vector3 ReadVector(ReadOnlySpan<byte> data) => new(
        BinaryPrimitives.ReadSingleLittleEndian(data),
        BinaryPrimitives.ReadSingleLittleEndian(data[4..]),
        BinaryPrimitives.ReadSingleLittleEndian(data[8..]));
}
