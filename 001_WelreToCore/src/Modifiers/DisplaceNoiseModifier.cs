/*
 * Displaces each vertex along its summed adjacent face normals by a three-octave value-noise field
 * sampled at the vertex position divided by Size. Noise3 blends Hash values from integer lattice
 * corners, and Apply subtracts MidLevel, so noise below MidLevel pulls inward.
 */
using System.Numerics;
using WelreTo.Core.Mesh;

namespace WelreTo.Core.Modifiers;

/// <summary>Noise / random displacement along vertex normals.</summary>
public sealed class DisplaceNoiseModifier : Modifier
{
    public int Seed;
    public float Strength = 0.1f;
    public float Size = 1f;
    public float MidLevel = 0.5f;

    public DisplaceNoiseModifier() => Name = "Displace";
    public override string TypeName => "Displace";
    public override ModifierCategory Category => ModifierCategory.Deform;

    public override PolyMesh Apply(PolyMesh m, bool render)
    {
        var nrm = new Vector3[m.Verts.Count];
        foreach (var f in m.Faces)
        {
            var n = m.FaceNormal(f);
            // Vertices shared by several faces collect the sum of those face normals, which is
            // normalized only where it is used.
            foreach (var vi in f.V) nrm[vi] += n;
        }
        float inv = 1f / MathF.Max(Size, 1e-4f);
        for (int i = 0; i < m.Verts.Count; i++)
        {
            // Vertices in no face, or whose normals cancel out, would normalize to NaN, so they
            // stay in place.
            if (nrm[i].LengthSquared() < 1e-20f) continue;
            var p = m.Verts[i] * inv;
            // The octave weights sum to 1 and Hash lies in 0..1, so n stays in 0..1; Seed shifts
            // only the first octave.
            float n = Noise3(p.X + Seed * 17.1f, p.Y, p.Z) * 0.5f
                    + Noise3(p.X * 2f + 5, p.Y * 2f, p.Z * 2f) * 0.3f
                    + Noise3(p.X * 4, p.Y * 4 + 9, p.Z * 4) * 0.2f;      // 0..1 fbm
            // Example: n = 0.7, MidLevel 0.5 and Strength 0.1 move the vertex 0.02 along its
            // normal.
            m.Verts[i] += Vector3.Normalize(nrm[i]) * (n - MidLevel) * Strength;
        }
        return m;
    }

    // value noise — cheap, seedless-stable
    private static float Hash(int x, int y, int z)
    {
        int h = x * 374761393 + y * 668265263 + z * 1274126177;
        h = (h ^ (h >>> 13)) * 1274126177;
        // Keeps the low 24 bits and divides by their maximum, giving a value in 0..1 inclusive.
        return (float)((h ^ (h >>> 16)) & 0xFFFFFF) / 0xFFFFFF;
    }
    private static float Noise3(float x, float y, float z)
    {
        static float L(float a, float b, float t) => a + (b - a) * t;
        int ix = (int)MathF.Floor(x), iy = (int)MathF.Floor(y), iz = (int)MathF.Floor(z);
        float fx = x - ix, fy = y - iy, fz = z - iz;
        fx = fx * fx * (3 - 2 * fx); fy = fy * fy * (3 - 2 * fy); fz = fz * fz * (3 - 2 * fz);
        float c000 = Hash(ix, iy, iz), c100 = Hash(ix + 1, iy, iz), c010 = Hash(ix, iy + 1, iz), c110 = Hash(ix + 1, iy + 1, iz);
        float c001 = Hash(ix, iy, iz + 1), c101 = Hash(ix + 1, iy, iz + 1), c011 = Hash(ix, iy + 1, iz + 1), c111 = Hash(ix + 1, iy + 1, iz + 1);
        return L(L(L(c000, c100, fx), L(c010, c110, fx), fy),
                 L(L(c001, c101, fx), L(c011, c111, fx), fy), fz);
    }
}
