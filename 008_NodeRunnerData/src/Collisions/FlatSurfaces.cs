namespace NodeRunner.Data.Collisions;

using System.Numerics;

/// <summary>
/// The flat, upward-facing collision triangles of an area, gathered across files, so a cut can
/// tell the ground a removed object stands on (which carries on around it) from the object's own
/// floors and roofs.
/// </summary>
public sealed class FlatSurfaces
{
    /// <summary>A triangle counts as flat when its normal's Z is at least this.</summary>
    public const float FlatNormal = 0.8f;

    /// <summary>Heights closer than this count as one level.</summary>
    public const float LevelTolerance = 0.3f;

    private readonly List<(Vector3 A, Vector3 B, Vector3 C)> _triangles = [];

    public int Count => _triangles.Count;

    /// <summary>Whether a triangle faces up steeply enough to be walked on.</summary>
    public static bool IsFlat(Vector3 a, Vector3 b, Vector3 c)
    {
        var normal = Vector3.Cross(b - a, c - a);
        return normal.LengthSquared() > 1e-12f && Vector3.Normalize(normal).Z >= FlatNormal;
    }

    /// <summary>Adds the mesh's flat triangles, in world space, whose plan box meets <paramref name="low"/>-<paramref name="high"/>.</summary>
    public void Add(CollisionMesh mesh, Matrix4x4 meshToWorld, Vector2 low, Vector2 high)
    {
        for (var t = 0; t < mesh.TriangleCount; t++)
        {
            var a = Vector3.Transform(mesh.Vertices[mesh.Indices[t * 3]], meshToWorld);
            var b = Vector3.Transform(mesh.Vertices[mesh.Indices[t * 3 + 1]], meshToWorld);
            var c = Vector3.Transform(mesh.Vertices[mesh.Indices[t * 3 + 2]], meshToWorld);
            if (!IsFlat(a, b, c)) continue;
            var min = Vector3.Min(a, Vector3.Min(b, c));
            var max = Vector3.Max(a, Vector3.Max(b, c));
            if (max.X < low.X || max.Y < low.Y || min.X > high.X || min.Y > high.Y) continue;
            _triangles.Add((a, b, c));
        }
    }

    /// <summary>
    /// Whether a flat surface at the height of <paramref name="point"/> carries on outside the
    /// volume's footprint within <paramref name="reach"/> of it: the ground under an object does,
    /// the object's own floor does not.
    /// </summary>
    public bool ContinuesOutside(Vector3 point, CutVolume volume, float reach)
    {
        foreach (var (a, b, c) in _triangles)
        {
            var min = Vector3.Min(a, Vector3.Min(b, c));
            var max = Vector3.Max(a, Vector3.Max(b, c));
            if (point.X < min.X - reach || point.Y < min.Y - reach || point.X > max.X + reach || point.Y > max.Y + reach) continue;
            if (point.Z < min.Z - LevelTolerance || point.Z > max.Z + LevelTolerance) continue;
            if (!volume.ContainsPlan(a) || !volume.ContainsPlan(b) || !volume.ContainsPlan(c)) return true;
        }
        return false;
    }
}
