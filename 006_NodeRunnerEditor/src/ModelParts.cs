using System.Numerics;

namespace NodeRunner.Editor;

/// <summary>Address of one triangle, into the model's parallel mesh list.</summary>
public readonly record struct MeshTriangle(int Mesh, int Triangle);

/// <summary>
///  Editing a model part by part, on which the 3D tools stand: a ray out of the camera to
///  hit the model, the faces joined to the one that was hit, and the box around a selection.
/// </summary>
public static class ModelParts
{
    /// <summary>Whether two of a triangle's corners are the same point.</summary>
    public static bool IsEmpty(Vector3[] positions, ushort[] indices, int triangle)
    {
        int first = triangle * 3;
        // Compares indices, not positions, so a triangle whose corners are separate points at the
        // same spot still counts as not empty.
        return indices[first] == indices[first + 1] || indices[first + 1] == indices[first + 2] || indices[first] == indices[first + 2];
    }

    /// <summary>
    ///  Nearest hit among meshes; the triangle that is struck, and how far along the ray.
    /// </summary>
    public static (MeshTriangle Triangle, float Distance)? Hit(IReadOnlyList<(Vector3[] Positions, ushort[] Indices)> meshes, Vector3 origin, Vector3 direction)
    {
        (MeshTriangle, float)? nearest = null;
        for (int mesh = 0; mesh < meshes.Count; mesh++)
        {
            (Vector3[] positions, ushort[] indices) = meshes[mesh];
            // A trailing index or two that cannot make a whole triangle is ignored.
            for (int first = 0; first + 2 < indices.Length; first += 3)
            {
                if (IsEmpty(positions, indices, first / 3)) continue;
                if (RayTriangle(origin, direction, positions[indices[first]], positions[indices[first + 1]], positions[indices[first + 2]]) is not { } distance) continue;
                // Strictly nearer only, so of two hits at the same distance the first mesh and
                // triangle in order keep it.
                if (nearest is null || distance < nearest.Value.Item2) nearest = (new MeshTriangle(mesh, first / 3), distance);
            }
        }
        return nearest;
    }

    /// <summary>
    ///  The triangles reachable from this one through corners at the same position, to the
    ///  nearest millimetre, so points split at a seam still join.
    /// </summary>
    public static HashSet<int> Connected(Vector3[] positions, ushort[] indices, int triangle)
    {
        // Keyed by rounded corner position rather than by index, so corners split at a seam fall
        // into the same list.
        Dictionary<(int, int, int), List<int>> edges = [];
        int triangles = indices.Length / 3;
        for (int t = 0; t < triangles; t++)
        {
            if (IsEmpty(positions, indices, t)) continue;

            for (int k = 0; k < 3; k++)
            {
                (int, int, int) a = Key(positions[indices[t * 3 + k]]);

                // Each position lists every live triangle with a corner there; one triangle can
                // appear once per corner.
                if (!edges.TryGetValue(a, out List<int>? list)) edges[a] = list = [];
                list.Add(t);
            }
        }

        // The starting triangle is in the result even if it is empty, though empty triangles are
        // never reached from it.
        HashSet<int> island = [triangle];
        Queue<int> queue = new([triangle]);

        while (queue.Count > 0)
        {
            int t = queue.Dequeue();

            for (int k = 0; k < 3; k++)
            {
                if (!edges.TryGetValue(Key(positions[indices[t * 3 + k]]), out List<int>? list)) continue;

                // Add returns false for a triangle already taken, so each triangle is queued once
                // and the walk ends.
                foreach (int next in list) if (island.Add(next)) queue.Enqueue(next);
            }
        }
        return island;
    }

    /// <summary>
    ///  The triangles whose three corners are all inside a box, which is how a lasso or a box
    ///  select reads the shell: by containment rather than by crossing, so a border of
    ///  triangles straddling the edge is left out rather than folded in half.
    /// </summary>
    public static List<int> Inside(Vector3[] positions, ushort[] indices, Vector3 min, Vector3 max)
    {
        List<int> triangles = [];
        for (int t = 0; t * 3 + 2 < indices.Length; t++)
        {
            if (IsEmpty(positions, indices, t)) continue;

            bool inside = true;
            for (int k = 0; k < 3 && inside; k++)
            {
                Vector3 p = positions[indices[t * 3 + k]];
                // Clamp leaves a point unchanged only when it lies within the box on every axis,
                // borders included.
                inside = Vector3.Clamp(p, min, max) == p;
            }
            if (inside) triangles.Add(t);
        }
        return triangles;
    }

    /// <summary>
    ///  The axis-aligned box a lump of triangles' corners fit into, for the wire that shows
    ///  what is selected and for a scale that stretches it about its own middle rather than
    ///  the whole model's.
    /// </summary>
    public static (Vector3 Min, Vector3 Max) Box(Vector3[] positions, ushort[] indices, IEnumerable<int> triangles)
    {
        // With no triangles the box stays inverted, min above max, which a caller can test for.
        Vector3 min = new(float.MaxValue), max = new(float.MinValue);
        foreach (int triangle in triangles)
            for (int k = 0; k < 3; k++)
            {
                Vector3 p = positions[indices[triangle * 3 + k]];
                min = Vector3.Min(min, p);
                max = Vector3.Max(max, p);
            }
        return (min, max);
    }

    // Positions in metres are keyed to the nearest millimetre.
    private const float Weld = 1000f;

    /// <summary>
    /// Example: 1.2344 m keys to 1234 and 1.2346 m to 1235, so points closer than half a millimetre
    /// usually share a key.
    /// </summary>
    private static (int, int, int) Key(Vector3 p) => ((int)MathF.Round(p.X * Weld), (int)MathF.Round(p.Y * Weld), (int)MathF.Round(p.Z * Weld));

    /// <summary>Moeller-Trumbore, back faces included; how far along the ray it struck.</summary>
    private static float? RayTriangle(Vector3 origin, Vector3 direction, Vector3 a, Vector3 b, Vector3 c)
    {
        Vector3 ab = b - a, ac = c - a;
        Vector3 p = Vector3.Cross(direction, ac);
        float det = Vector3.Dot(ab, p);
        // A ray within rounding of a triangle's plane would divide its way into infinity.
        if (MathF.Abs(det) < 1e-12f) return null;

        float inv = 1f / det;
        Vector3 t = origin - a;
        float u = Vector3.Dot(t, p) * inv;
        // u and v are the barycentric weights of b and c; the hit is inside only while both are
        // non-negative and sum to at most one.
        if (u < 0f || u > 1f) return null;

        Vector3 q = Vector3.Cross(t, ab);
        float v = Vector3.Dot(direction, q) * inv;
        if (v < 0f || u + v > 1f) return null;

        float distance = Vector3.Dot(ac, q) * inv;
        // Only hits in front of the origin count; a hit exactly at it is dropped.
        return distance > 0f ? distance : null;
    }
}
