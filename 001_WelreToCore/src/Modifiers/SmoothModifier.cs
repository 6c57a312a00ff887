/*
 * Moves each vertex toward the average of its edge neighbours by Factor, repeated up to 200
 * passes, changing only the axes whose flag is set.
 */
using System.Numerics;
using WelreTo.Core.Mesh;

namespace WelreTo.Core.Modifiers;

/// <summary>Laplacian smooth stack version, restricted per axis by the X/Y/Z
/// booleans.</summary>
public sealed class SmoothModifier : Modifier
{
    public float Factor = 0.5f;
    public int Repeat = 1;
    public bool X = true, Y = true, Z = true;

    public SmoothModifier() => Name = "Smooth";
    public override string TypeName => "Smooth";
    public override ModifierCategory Category => ModifierCategory.Deform;

    public override PolyMesh Apply(PolyMesh m, bool render)
    {
        // The edge list is built once, because the passes move vertices but keep the topology.
        var adj = m.BuildEdgeMap().Keys.ToList();
        for (int pass = 0; pass < Math.Clamp(Repeat, 0, 200); pass++)
        {
            // All sums are gathered before any vertex moves, so each pass reads only the previous
            // pass's positions.
            var sum = new Vector3[m.Verts.Count];
            var cnt = new int[m.Verts.Count];
            foreach (var e in adj)
            {
                sum[e.A] += m.Verts[e.B]; cnt[e.A]++;
                sum[e.B] += m.Verts[e.A]; cnt[e.B]++;
            }
            for (int i = 0; i < m.Verts.Count; i++)
            {
                if (cnt[i] == 0) continue;
                var p = m.Verts[i];
                var target = sum[i] / cnt[i];
                // Example: Factor 0.5, with the vertex at X 0 and neighbours at X 2 and 4, gives
                // target 3 and moves it to 1.5.
                var d = (target - p) * Factor;
                m.Verts[i] = new Vector3(X ? p.X + d.X : p.X,
                                         Y ? p.Y + d.Y : p.Y,
                                         Z ? p.Z + d.Z : p.Z);
            }
        }
        return m;
    }
}
