/*
 * Produces map file content from the source bytes, a MapData and its extents.
 */
namespace NodeRunner.Data.Maps;

public interface IMapDataWriter
{
    MapFileContent Write(ReadOnlySpan<byte> source, MapData map, MapExtents extents);
}
