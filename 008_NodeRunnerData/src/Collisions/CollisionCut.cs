namespace NodeRunner.Data.Collisions;

using System.Numerics;

/// <summary>
/// Picks the polygons of a collision mesh that removing objects takes away: those meeting one of
/// the objects' volumes, except the ground the objects stand on.
/// </summary>
public static class CollisionCut
{
    /// <summary>How far around a flat triangle the ground is looked for.</summary>
    public const float Reach = 1f;

    /// <summary>
    /// The polygon numbers (<see cref="CollisionMesh.Polygons"/>, or the triangle index where the
    /// mesh has none) of every triangle that meets a volume. A flat triangle is left when it
    /// reaches outside the volume's footprint, or when flat ground at its height carries on
    /// outside it; a <see cref="CutVolume.Tight"/> volume only takes flat triangles wholly inside.
    /// </summary>
    public static HashSet<int> Select(CollisionMesh mesh, Matrix4x4 meshToWorld, IEnumerable<CutVolume> volumes, FlatSurfaces surfaces)
    {
        var selected = new HashSet<int>();
        var list = volumes.ToList();
        for (var t = 0; t < mesh.TriangleCount; t++)
        {
            var a = Vector3.Transform(mesh.Vertices[mesh.Indices[t * 3]], meshToWorld);
            var b = Vector3.Transform(mesh.Vertices[mesh.Indices[t * 3 + 1]], meshToWorld);
            var c = Vector3.Transform(mesh.Vertices[mesh.Indices[t * 3 + 2]], meshToWorld);
            var flat = FlatSurfaces.IsFlat(a, b, c);
            foreach (var volume in list)
            {
                if (!Touches(volume, a, b, c)) continue;
                if (flat)
                {
                    if (volume.Tight
                            ? !(volume.Contains(a) && volume.Contains(b) && volume.Contains(c))
                            : !(volume.ContainsPlan(a) && volume.ContainsPlan(b) && volume.ContainsPlan(c))
                              || surfaces.ContinuesOutside((a + b + c) / 3, volume, Reach))
                        continue;
                }
                selected.Add(t < mesh.Polygons.Count && mesh.Polygons[t] >= 0 ? mesh.Polygons[t] : t);
                break;
            }
        }
        return selected;
    }

    /// <summary>Whether a world triangle meets the volume's box (separating axes, in the box's space).</summary>
    public static bool Touches(CutVolume volume, Vector3 a, Vector3 b, Vector3 c)
    {
        var centre = (volume.Min + volume.Max) / 2;
        var h = (volume.Max - volume.Min) / 2;
        var v0 = Vector3.Transform(a, volume.ToLocal) - centre;
        var v1 = Vector3.Transform(b, volume.ToLocal) - centre;
        var v2 = Vector3.Transform(c, volume.ToLocal) - centre;
        Vector3 e0 = v1 - v0, e1 = v2 - v1, e2 = v0 - v2;
        Span<Vector3> axes =
        [
            Vector3.UnitX, Vector3.UnitY, Vector3.UnitZ, Vector3.Cross(e0, e1),
            Vector3.Cross(Vector3.UnitX, e0), Vector3.Cross(Vector3.UnitX, e1), Vector3.Cross(Vector3.UnitX, e2),
            Vector3.Cross(Vector3.UnitY, e0), Vector3.Cross(Vector3.UnitY, e1), Vector3.Cross(Vector3.UnitY, e2),
            Vector3.Cross(Vector3.UnitZ, e0), Vector3.Cross(Vector3.UnitZ, e1), Vector3.Cross(Vector3.UnitZ, e2),
        ];
        foreach (var axis in axes)
        {
            if (axis.LengthSquared() < 1e-12f) continue;
            float p0 = Vector3.Dot(axis, v0), p1 = Vector3.Dot(axis, v1), p2 = Vector3.Dot(axis, v2);
            var r = h.X * MathF.Abs(axis.X) + h.Y * MathF.Abs(axis.Y) + h.Z * MathF.Abs(axis.Z);
            if (MathF.Min(p0, MathF.Min(p1, p2)) > r || MathF.Max(p0, MathF.Max(p1, p2)) < -r) return false;
        }
        return true;
    }
}
