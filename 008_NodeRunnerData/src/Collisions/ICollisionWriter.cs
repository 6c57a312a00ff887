using NodeRunner.Data.Models;

namespace NodeRunner.Data.Collisions;

public interface ICollisionWriter
{
    /// <summary>
    /// Returns the rewritten file bytes; the source file is not modified by this call.
    /// </summary>
    byte[] RemovePolygons(string path, IReadOnlySet<int> polygons);

    /// <summary>Deletes polygons, reassigns the survivors' surface codes, and pushes chosen vertices across the collision exactly where the renderer moves its mesh; one write for all three.</summary>
    byte[] Edit(
        string path,
        IReadOnlySet<int> removed,
        IReadOnlyDictionary<int, byte> materials,
        IReadOnlyList<CollisionMove> moves,
        IReadOnlyList<Opening>? openings = null,
        IReadOnlyDictionary<int, ushort>? flags = null,
        IReadOnlyList<PlacedTriangle>? added = null);

    /// <summary>The surviving collision corrected by the same vertex displacements the renderer applies, in the same order.</summary>
    CollisionMesh ReadMoved(string path, IReadOnlyList<CollisionMove> moves);
}
