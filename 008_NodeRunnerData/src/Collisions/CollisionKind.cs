/*
 * Three collision kinds, Standard, Vehicle and Other, valued 0 to 2.
 */
namespace NodeRunner.Data.Collisions;

public enum CollisionKind
{
    Standard,
    Vehicle,
    Other,
}
