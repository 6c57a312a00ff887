namespace NodeRunner.Data.Collisions;

/// <summary>
/// Surface groups for collision polygons.
/// </summary>
public enum CollisionSurface
{
    Road,
    Terrain,
    Vegetation,
    Water,
    Glass,
    Building,

    // Surface classes of the classic games' collision materials (ClassicCollisions.Surface).
    Hard,
    Soft,
    Wood,
    Rubber,
    None,
}
