namespace WelreTo.Core.Tools;

using System.Numerics;
using WelreTo.Core.Mesh;
using WelreTo.Core.Paint;

/// <summary>
/// The game's vertex colour conventions as painting tools: the preset colours
/// (<see cref="VertexPaint.Presets"/>), an interior's height gradient and the glow of the sun
/// around an opening.
/// </summary>
public static class VertexColours
{
    public static readonly Vector4 Green = VertexPaint.Presets[0].Col;
    public static readonly Vector4 DarkGreen = VertexPaint.Presets[1].Col;
    public static readonly Vector4 White = VertexPaint.Presets[2].Col;
    public static readonly Vector4 Red = VertexPaint.Presets[3].Col;
    /// <summary>The colour an interior's ceiling takes.</summary>
    public static readonly Vector4 Blue = new(0, 0, 1, 1);

    /// <summary>Colours every face corner by its height in the world: from the floor (green) to
    /// dark green at <paramref name="split"/> of the height, then to blue at the ceiling. The floor
    /// and ceiling heights are the mesh's own world bounds where NaN.</summary>
    public static void InteriorGradient(PolyMesh m, Matrix4x4 world, float split, float floorZ, float ceilingZ)
    {
        if (m.Verts.Count == 0) return;
        if (float.IsNaN(floorZ) || float.IsNaN(ceilingZ))
        {
            float lo = float.MaxValue, hi = float.MinValue;
            foreach (var v in m.Verts) { float z = Vector3.Transform(v, world).Z; lo = MathF.Min(lo, z); hi = MathF.Max(hi, z); }
            if (float.IsNaN(floorZ)) floorZ = lo;
            if (float.IsNaN(ceilingZ)) ceilingZ = hi;
        }
        float span = MathF.Max(ceilingZ - floorZ, 1e-4f);
        split = Math.Clamp(split, 0.01f, 0.99f);
        foreach (var f in m.Faces)
            for (int i = 0; i < f.V.Length; i++)
            {
                float t = Math.Clamp((Vector3.Transform(m.Verts[f.V[i]], world).Z - floorZ) / span, 0f, 1f);
                f.Col[i] = t <= split ? Vector4.Lerp(Green, DarkGreen, t / split)
                                      : Vector4.Lerp(DarkGreen, Blue, (t - split) / (1 - split));
            }
    }

    /// <summary>Whitens the face corners within <paramref name="radius"/> metres of any of the
    /// world points <paramref name="centres"/> (the sun coming through a window or a door): full
    /// white at a centre, fading smoothly to the corner's own colour at the radius.</summary>
    public static void SunGlow(PolyMesh m, Matrix4x4 world, IReadOnlyList<Vector3> centres, float radius)
    {
        if (centres.Count == 0 || radius <= 0) return;
        foreach (var f in m.Faces)
            for (int i = 0; i < f.V.Length; i++)
            {
                var p = Vector3.Transform(m.Verts[f.V[i]], world);
                float d = centres.Min(c => Vector3.Distance(c, p));
                if (d >= radius) continue;
                float k = 1 - d / radius;
                f.Col[i] = Vector4.Lerp(f.Col[i], White, k * k * (3 - 2 * k));
            }
    }
}
