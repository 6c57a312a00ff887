namespace WelreTo.Core.Tools;

using System.Collections.Generic;
using System.Numerics;
using WelreTo.Core.Mesh;

/// <summary>
/// Where the seams of a room are: the edges shared by exactly two faces of a mesh, sorted
/// into those where a wall meets the floor, where a wall meets the ceiling, and the
/// vertical corners where two walls meet at an angle.
/// </summary>
public static class RoomFinish
{
    public sealed class Edges
    {
        /// <summary>Horizontal edges where one face is upward-facing and the other is a wall.</summary>
        public HashSet<EdgeKey> FloorWall = new();
        /// <summary>Horizontal edges where one face is downward-facing and the other is a wall.</summary>
        public HashSet<EdgeKey> CeilingWall = new();
        /// <summary>Vertical edges where two walls meet at more than the corner angle.</summary>
        public HashSet<EdgeKey> Corners = new();
    }

    /// <param name="cornerAngleDeg">Angle two wall normals must differ by for their shared edge to count as a corner.</param>
    public static Edges Classify(PolyMesh m, float cornerAngleDeg = 30f)
    {
        Edges e = new();
        Dictionary<EdgeKey, List<int>> adj = new();
        for (int f = 0; f < m.Faces.Count; f++)
        {
            int[] v = m.Faces[f].V;
            for (int i = 0; i < v.Length; i++)
            {
                // Edge keys are built so that both winding directions give the same key, which
                // lets two faces meet on one entry.
                EdgeKey k = EdgeKey.Make(v[i], v[(i + 1) % v.Length]);
                if (!adj.TryGetValue(k, out List<int>? fs)) adj[k] = fs = new List<int>(2);
                fs.Add(f);
            }
        }
        float cos = MathF.Cos(cornerAngleDeg * MathF.PI / 180f);
        foreach ((EdgeKey key, List<int> fs) in adj)
        {
            // Border edges (one face) and non-manifold edges (three or more) are skipped.
            if (fs.Count != 2) continue;
            Vector3 n0 = m.FaceNormal(m.Faces[fs[0]]), n1 = m.FaceNormal(m.Faces[fs[1]]);
            // A face counts as a wall when its normal is within about 17 degrees of horizontal.
            bool wall0 = MathF.Abs(n0.Z) < 0.3f, wall1 = MathF.Abs(n1.Z) < 0.3f;
            Vector3 axis = m.Verts[key.B] - m.Verts[key.A];
            // Relative tolerance on the rise plus a small absolute term, so very short edges still
            // count as horizontal.
            bool horizontal = MathF.Abs(axis.Z) < 1e-3f * MathF.Max(axis.Length(), 1e-3f) + 1e-4f;
            // Floor is checked before ceiling and both before corners, so an edge lands in at most
            // one set.
            if (horizontal && ((n0.Z > 0.7f && wall1) || (n1.Z > 0.7f && wall0))) { e.FloorWall.Add(key); continue; }
            if (horizontal && ((n0.Z < -0.7f && wall1) || (n1.Z < -0.7f && wall0))) { e.CeilingWall.Add(key); continue; }
            // The edge must be steeper than 30 degrees from horizontal to count as a corner.
            bool vertical = MathF.Abs(axis.Z) > .5f * axis.Length();
            if (wall0 && wall1 && Vector3.Dot(n0, n1) < cos && vertical) e.Corners.Add(key);
        }
        return e;
    }
}
