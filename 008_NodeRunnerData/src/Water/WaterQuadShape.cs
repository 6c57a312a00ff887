/*
 * Water quad shapes: a full rectangle, or one missing a corner.
 */
namespace NodeRunner.Data.Water;

public enum WaterQuadShape
{
    Rectangle = 0,
    WithoutNorthEast = 1,
    WithoutSouthEast = 2,
    WithoutSouthWest = 3,
    WithoutNorthWest = 4,
}
