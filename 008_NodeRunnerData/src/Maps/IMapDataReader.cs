/*
 * Decodes a span of map file bytes into a single MapData.
 */
namespace NodeRunner.Data.Maps;

public interface IMapDataReader
{
    MapData Read(ReadOnlySpan<byte> data);
}
