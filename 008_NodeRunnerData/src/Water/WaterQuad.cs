/*
 * Models an axis-aligned rectangle at height Z that can be cut to a triangle by dropping one
 * corner. Triangles and Contains branch on Shape with matching corner sets, so the triangles
 * emitted cover exactly the region Contains accepts.
 */
using System.Collections.Generic;
using System.Numerics;

namespace NodeRunner.Data.Water;

/// <summary>
/// Represents an exact water quad.
/// </summary>
public readonly record struct WaterQuad(
    float MinX,
    float MaxX,
    float MinY,
    float MaxY,
    float Z,
    WaterQuadShape Shape)
{
    /// <summary>
    /// Returns the triangle vertices covering the quad, three per triangle.
    /// </summary>
    public IEnumerable<Vector3> Triangles()
    {
        var southWest = new Vector3(MinX, MinY, Z);
        var southEast = new Vector3(MaxX, MinY, Z);
        var northWest = new Vector3(MinX, MaxY, Z);
        var northEast = new Vector3(MaxX, MaxY, Z);

        // Unmatched Shape values get the full quad: two triangles sharing the northwest–southeast
        // diagonal.
        return Shape switch
        {
            WaterQuadShape.WithoutNorthEast => new[] { southWest, southEast, northWest },
            WaterQuadShape.WithoutSouthEast => new[] { southWest, northEast, northWest },
            WaterQuadShape.WithoutSouthWest => new[] { southEast, northEast, northWest },
            WaterQuadShape.WithoutNorthWest => new[] { southWest, southEast, northEast },
            _ => new[] { southWest, southEast, northWest, northWest, southEast, northEast },
        };
    }

    /// <summary>
    /// Determines whether the given point lies within the quad's shape.
    /// </summary>
    public bool Contains(float x, float y)
    {
        // Comparisons are strict, so points on the edges count as inside.
        if (x < MinX || x > MaxX || y < MinY || y > MaxY)
        {
            return false;
        }

        // Normalizes the point to 0..1 across the box, e.g. x=3 with MinX 2 and MaxX 6 gives
        // u=0.25; a zero-width side yields 0 rather than dividing by zero.
        float u = MaxX > MinX ? (x - MinX) / (MaxX - MinX) : 0f;
        float v = MaxY > MinY ? (y - MinY) / (MaxY - MinY) : 0f;

        // Each triangular shape keeps one side of a diagonal: u=0.25, v=0.5 passes
        // WithoutNorthEast since 0.75 <= 1.
        return Shape switch
        {
            WaterQuadShape.WithoutNorthEast => u + v <= 1f,
            WaterQuadShape.WithoutSouthEast => v >= u,
            WaterQuadShape.WithoutSouthWest => u + v >= 1f,
            WaterQuadShape.WithoutNorthWest => v <= u,
            _ => true,
        };
    }
}
