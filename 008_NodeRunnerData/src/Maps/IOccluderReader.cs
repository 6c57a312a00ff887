/*
 * Reads the occluders held in a span of map file bytes.
 */
namespace NodeRunner.Data.Maps;

public interface IOccluderReader
{
    MapOccluders ReadOccluders(ReadOnlySpan<byte> map);
}
