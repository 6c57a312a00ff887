/*
 * Reads the collision boxes held in a span of map cache bytes.
 */
namespace NodeRunner.Data.Collisions;

public interface IMapCacheReader
{
    IReadOnlyList<CollisionBox> ReadCollisionBoxes(ReadOnlySpan<byte> data);
}
