/*
 * Builds collision boxes from a mesh's vertices after moving them into world space. Boxes either
 * treats all vertices as one group or asks LooseParts for groups of face-connected vertices, with
 * coincident positions welded together. It then fits each group with an axis-aligned box or with
 * one rotated only about Z. Groups under two points are dropped, and every half extent is raised
 * to at least 0.01 so flat parts still yield a box.
 */
namespace WelreTo.Core.Tools;

using System.Numerics;
using WelreTo.Core.Mesh;

/// <summary>
/// Box given as center, rotation and half extents; axis-aligned boxes use the identity rotation.
/// </summary>
public readonly record struct OBox(Vector3 Center, Quaternion Rotation, Vector3 Half);

/// <summary>
/// Derives collision boxes from geometry: one per loose part or one for the whole
/// mesh. Oriented boxes are turned about the vertical axis to fit tilted geometry tighter.
/// </summary>
public static partial class AutoCollision
{
    public enum Mode { PerPart, Single }

    /// <summary>Collision boxes of the mesh in world space, per loose part or one for all.</summary>
    public static List<OBox> Boxes(PolyMesh m, Matrix4x4 world, Mode mode, bool oriented)
    {
        var result = new List<OBox>();
        // Single mode takes every vertex index, including ones no face uses, while PerPart only
        // sees vertices that faces reference.
        var parts = mode == Mode.Single
            ? new List<List<int>> { m.Verts.Select((_, i) => i).ToList() }
            : LooseParts(m);
        foreach (var part in parts)
        {
            var pts = part.Select(i => Vector3.Transform(m.Verts[i], world)).ToList();
            // A lone point gives no box, so such parts are skipped and the result can be shorter
            // than the part list.
            if (pts.Count < 2) continue;
            result.Add(oriented ? Obb(pts) : Aabb(pts));
        }
        return result;
    }

    private static OBox Aabb(List<Vector3> pts)
    {
        var min = new Vector3(float.MaxValue);
        var max = new Vector3(float.MinValue);
        foreach (var p in pts) { min = Vector3.Min(min, p); max = Vector3.Max(max, p); }
        // Half extents are clamped to 0.01 so a flat part, such as a single quad, still gets a
        // thin box.
        return new OBox((min + max) / 2, Quaternion.Identity, Vector3.Max((max - min) / 2, new Vector3(0.01f)));
    }

    private static OBox Obb(List<Vector3> pts)
    {
        // Only X and Y enter the rotated fit; Z is handled afterwards as a plain min/max range.
        var c = pts.Aggregate(Vector2.Zero, (a, p) => a + new Vector2(p.X, p.Y)) / pts.Count;
        float syy = 0, sxx = 0, sxy = 0;
        foreach (var p in pts)
        {
            var d = new Vector2(p.X, p.Y) - c;
            syy += d.X * d.X; sxx += d.Y * d.Y; sxy += d.X * d.Y;
        }
        // Principal axis angle of the XY spread: syy here sums X deviations and sxx sums Y ones,
        // so points spread along the line y = x give theta near pi/4.
        float theta = 0.5f * MathF.Atan2(2 * sxy, syy - sxx);
        // best in-plane rotation over PCA + search window
        float bestArea = float.MaxValue, bestTheta = theta;
        // Tries 31 angles, from 15 degrees below to 15 above the principal axis in 1 degree steps,
        // and keeps the one with the smallest rectangle area; on a tie the earlier angle stays.
        for (int s = -15; s <= 15; s++)
        {
            float t = theta + s * MathF.PI / 180;
            float ca = MathF.Cos(t), sa = MathF.Sin(t);
            float u0 = float.MaxValue, u1 = float.MinValue, v0 = float.MaxValue, v1 = float.MinValue;
            foreach (var p in pts)
            {
                float u = p.X * ca + p.Y * sa, v = -p.X * sa + p.Y * ca;
                u0 = MathF.Min(u0, u); u1 = MathF.Max(u1, u);
                v0 = MathF.Min(v0, v); v1 = MathF.Max(v1, v);
            }
            float a = (u1 - u0) * (v1 - v0);
            if (a < bestArea) { bestArea = a; bestTheta = t; }
        }
        float cs = MathF.Cos(bestTheta), sn = MathF.Sin(bestTheta);
        float U0 = float.MaxValue, U1 = float.MinValue, V0 = float.MaxValue, V1 = float.MinValue;
        float W0 = float.MaxValue, W1 = float.MinValue;
        foreach (var p in pts)
        {
            float u = p.X * cs + p.Y * sn, v = -p.X * sn + p.Y * cs;
            U0 = MathF.Min(U0, u); U1 = MathF.Max(U1, u);
            V0 = MathF.Min(V0, v); V1 = MathF.Max(V1, v);
            W0 = MathF.Min(W0, p.Z); W1 = MathF.Max(W1, p.Z);
        }
        float cu = (U0 + U1) / 2, cvv = (V0 + V1) / 2;
        // Rotates the rectangle's center from the (u, v) frame back to world XY, using u = (cos,
        // sin) and v = (-sin, cos).
        var center = new Vector3(cu * cs - cvv * sn, cu * sn + cvv * cs, (W0 + W1) / 2);
        return new OBox(center, Quaternion.CreateFromAxisAngle(Vector3.UnitZ, bestTheta),
            Vector3.Max(new Vector3((U1 - U0) / 2, (V1 - V0) / 2, (W1 - W0) / 2), new Vector3(0.01f)));
    }

    /// <summary>Connected components of faces (as vertex groups) across the whole mesh.</summary>
    public static List<List<int>> LooseParts(PolyMesh m)
    {
        int n = m.Verts.Count;
        int[] parent = Enumerable.Range(0, n).ToArray();
        // Union-find with path halving; Union links roots without rank.
        int Find(int x) { while (parent[x] != x) { parent[x] = parent[parent[x]]; x = parent[x]; } return x; }
        void Union(int a, int b) { a = Find(a); b = Find(b); if (a != b) parent[a] = b; }
        // Each face joins all its vertices to its first one.
        foreach (var f in m.Faces)
            for (int i = 1; i < f.V.Length; i++) Union(f.V[0], f.V[i]);
        // weld coincident vertices so meshes split along seams stay one part
        var seen = new Dictionary<(int, int, int), int>();
        for (int i = 0; i < n; i++)
        {
            var p = m.Verts[i];
            // Positions are rounded to 1e-4 units, so only vertices landing on the same rounded
            // key are welded.
            var key = ((int)MathF.Round(p.X * 10000), (int)MathF.Round(p.Y * 10000), (int)MathF.Round(p.Z * 10000));
            if (seen.TryGetValue(key, out int other)) Union(i, other);
            else seen[key] = i;
        }
        var used = new HashSet<int>(m.Faces.SelectMany(f => f.V));
        // Vertices no face uses are dropped, and groups come out in order of each group's lowest
        // vertex index.
        return Enumerable.Range(0, n).Where(used.Contains).GroupBy(Find).Select(g => g.ToList()).ToList();
    }
}
