namespace NodeRunner.Data.Collisions;

using System.Numerics;

/// <summary>
/// Pure JSON form of a whole-polygon movement: the polygon numbers moved and the transform they
/// take, a 4 by 4 matrix stored flat as sixteen floats, row by row.
/// </summary>
public sealed record CollisionMove(int[] Polygons, float[] Matrix)
{
    /// <summary>The polygons, in ascending order, and the transform stored flat.</summary>
    public static CollisionMove Of(IEnumerable<int> polygons, Matrix4x4 m) =>
        new(polygons.Order().ToArray(),
            [m.M11, m.M12, m.M13, m.M14, m.M21, m.M22, m.M23, m.M24,
             m.M31, m.M32, m.M33, m.M34, m.M41, m.M42, m.M43, m.M44]);

    /// <summary>
    /// The transform; a stored matrix that is not exactly sixteen floats reads as the identity.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public Matrix4x4 Transform => Matrix.Length == 16
        ? new(Matrix[0], Matrix[1], Matrix[2], Matrix[3], Matrix[4], Matrix[5], Matrix[6], Matrix[7],
              Matrix[8], Matrix[9], Matrix[10], Matrix[11], Matrix[12], Matrix[13], Matrix[14], Matrix[15])
        : Matrix4x4.Identity;

    /// <summary>
    /// The vertices after the moves, in order: each move takes the corners of the triangles whose
    /// polygon number it lists, and every vertex standing at one of those corners moves with them,
    /// once per move.
    /// </summary>
    public static IReadOnlyList<Vector3> MoveVertices(IReadOnlyList<Vector3> vertices, IReadOnlyList<int> indices,
        IReadOnlyList<int> polygons, IReadOnlyList<CollisionMove> moves)
    {
        var result = vertices.ToArray();
        foreach (var move in moves)
        {
            var wanted = move.Polygons.ToHashSet();
            var corners = new HashSet<Vector3>();
            for (var t = 0; t < polygons.Count && t * 3 + 2 < indices.Count; t++)
                if (wanted.Contains(polygons[t]))
                    for (var k = 0; k < 3; k++)
                        if (indices[t * 3 + k] is var i && i >= 0 && i < result.Length) corners.Add(result[i]);
            if (corners.Count == 0) continue;
            var transform = move.Transform;
            for (var i = 0; i < result.Length; i++)
                if (corners.Contains(result[i])) result[i] = Vector3.Transform(result[i], transform);
        }
        return result;
    }
}
