using System.Numerics;

namespace NodeRunner.Data.NavMeshes;

/// <summary>A decoded NavMesh tile: its bounds, shared vertices and indices, and its polygons.</summary>
public sealed class NavMeshTile
{
    public required int AreaId { get; init; }
    public required Vector3 BoundsMin { get; init; }
    public required Vector3 BoundsMax { get; init; }
    public required IReadOnlyList<Vector3> Vertices { get; init; }
    public required IReadOnlyList<ushort> Indices { get; init; }
    public required IReadOnlyList<NavMeshPolygon> Polygons { get; init; }
    public bool IsVehicleMesh { get; init; }

    /// <summary>The vertices of a polygon, skipping indices that fall outside the tile's buffers.</summary>
    public IEnumerable<Vector3> PolygonVertices(NavMeshPolygon polygon)
    {
        // FirstIndex and IndexCount point into the shared Indices buffer, which several polygons
        // can draw on.
        for (int i = 0; i < polygon.IndexCount; i++)
        {
            int index = polygon.FirstIndex + i;
            // Both checks apply, so a polygon with bad indices yields fewer vertices rather than
            // throwing; callers must not assume IndexCount vertices come back.
            if (index < Indices.Count && Indices[index] < Vertices.Count)
                yield return Vertices[Indices[index]];
        }
    }
}

/// <summary>Aggregated flags of a NavMesh polygon.</summary>
public readonly record struct NavMeshPolygon(int FirstIndex, int IndexCount, ushort Flags0, uint Flags1, uint Flags2)
{
    /// <summary>
    /// Flags0 and Flags1 are separate bit sets, so 0x40 is steep slope in Flags0 but interior in
    /// Flags1.
    /// </summary>
    public bool IsPavement => (Flags0 & 0x04) != 0;
    public bool IsSteepSlope => (Flags0 & 0x40) != 0;
    public bool IsWater => (Flags0 & 0x80) != 0;
    public bool IsInterior => (Flags1 & 0x40) != 0;
    public bool IsRoad => (Flags1 & 0x400) != 0;
    public bool IsTrainTrack => (Flags1 & 0x1000) != 0;
    public bool IsShallowWater => (Flags1 & 0x2000) != 0;
    /// <summary>
    /// The surface kind of this polygon, decoded from its flags: water (deep or shallow, checked first
    /// — a submerged road is water), train track, interior, road (checked before pavement — road
    /// polys also carry the pavement bit), pavement, steep slope, or ground. First match wins.
    /// </summary>
    public NavMeshSurface Surface => IsWater || IsShallowWater
        ? NavMeshSurface.Water
        : IsTrainTrack
            ? NavMeshSurface.TrainTrack
            : IsInterior
                ? NavMeshSurface.Interior
                : IsRoad
                    ? NavMeshSurface.Road
                    : IsPavement
                        ? NavMeshSurface.Pavement
                        : IsSteepSlope
                            ? NavMeshSurface.SteepSlope
                            : NavMeshSurface.Ground;
}
