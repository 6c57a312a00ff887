using System.Numerics;

namespace NodeRunner.Render;

/// <summary>
/// Triangle geometry as vertex positions and indices.
/// </summary>
/// <param name="positions">The positions of the vertices in the geometry.</param>
/// <param name="indices">
/// The indices that assemble the vertices into triangles.
/// </param>
internal sealed class RayGeometry(
  Vector3[] positions,
  ushort[] indices) {

    /// <summary>
    /// Indices are 16-bit, so a geometry can address at most 65,536 vertices.
    /// </summary>
    public Vector3[] Positions { get; } = positions;

    public ushort[] Indices { get; } = indices;

}
