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
}
