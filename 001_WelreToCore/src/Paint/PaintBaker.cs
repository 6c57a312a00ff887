/*
 * Bakes per-texel normals, ambient occlusion, curvature and colour from a high poly mesh onto a
 * low poly texel map. Bake builds a BVH of the high mesh moved into low space, then handles every
 * texel in parallel. Each iteration writes only its own index in the result arrays, and the shared
 * hit and progress counters are updated with Interlocked. Hemisphere supplies the sample
 * directions for occlusion, and BakeSettings turns each channel on or off.
 */
using System.Numerics;
using WelreTo.Core.Gta.Export;
using WelreTo.Core.Gta.Library;
using WelreTo.Core.Mesh;

namespace WelreTo.Core.Paint;

public sealed class BakeSettings
{
    /// <summary>
    /// Used both as the lift above the low surface where each ray starts and as half the ray's
    /// length.
    /// </summary>
    public float MaxDistance = 0.05f;
    public bool Normal = true;
    public bool Ao = true;
    public bool Curvature = true;
    public bool Colour = true;
    /// <summary>
    /// Raised to at least 4 in Bake.
    /// </summary>
    public int AoRays = 24;
}

public sealed class BakeResult
{
    public Vector3[] Normal;  // tangent space
    public float[] Ao;
    public float[] Curv;
    public Vector3[] Colour;
    public bool[] Hit;
    public int Hits;
    public int Texels;
    /// <summary>
    /// For example, 300 hits over 1200 texels gives 0.25. An empty map returns 0 instead of
    /// dividing by zero.
    /// </summary>
    public float HitRatio => Texels == 0 ? 0 : (float)Hits / Texels;
}

/// <summary>Projects a high poly mesh onto a lowpoly texel map (a ray from just above the low
/// surface back along its normal), giving normals, ambient occlusion, curvature and baked colours.
/// Texels that miss the high poly fall back to a flat normal and the low mesh's own values.</summary>
public static class PaintBaker
{
    public static BakeResult Bake(TexelMap map, PolyMesh high, Matrix4x4 highToLow,
        BakeSettings s, Func<int, RgbaImage> textureOfMaterial = null, Action<float> progress = null)
    {
        var bvh = MeshBvh.Build(high, highToLow);
        int n = map.Count;
        var r = new BakeResult
        {
            Normal = new Vector3[n], Ao = new float[n], Curv = new float[n],
            Hit = new bool[n], Texels = n,
        };
        // Colour stays null when disabled, and the loop checks for null rather than the setting.
        if (s.Colour) r.Colour = new Vector3[n];

        var curvHigh = s.Curvature ? TexelMap.VertexCurvature(high) : null;
        var textures = new Dictionary<int, RgbaImage>();
        // Textures are fetched once per distinct material before the parallel loop, so the
        // callback is never called from worker threads.
        if (s.Colour && textureOfMaterial != null)
            foreach (int mat in high.Faces.Select(f => f.MatId).Distinct())
                textures[mat] = textureOfMaterial(mat);

        var dirs = Hemisphere(Math.Max(4, s.AoRays));
        // For example, a diagonal of 2 with MaxDistance 0.05 gives max(0.5, 0.2) = 0.5.
        float aoDist = MathF.Max(bvh.Diagonal * 0.25f, s.MaxDistance * 4f);
        int done = 0;

        Parallel.For(0, n, t =>
        {
            var pos = map.Pos[t];
            var nrm = map.Nrm[t];
            // Casting back along -nrm for 2 × MaxDistance catches high surfaces up to MaxDistance
            // on either side of the low surface.
            Vector3 origin = pos + nrm * s.MaxDistance;
            // On a miss, the texel gets the tangent-space flat normal (0,0,1), the low map's own
            // occlusion and curvature, and mid grey.
            if (!bvh.Closest(origin, -nrm, s.MaxDistance * 2f, out var hit))
            {
                r.Normal[t] = Vector3.UnitZ;
                r.Ao[t] = map.Ao[t];
                r.Curv[t] = map.Curv[t];
                if (r.Colour != null) r.Colour[t] = new Vector3(0.5f);
            }
            else
            {
                r.Hit[t] = true;
                var hn = bvh.NormalAt(hit);
                // Flipped into the low normal's side, so a reversed high face still bakes outward.
                if (Vector3.Dot(hn, nrm) < 0) hn = -hn;

                // The normal is projected onto tangent, bitangent and normal. Z is floored at 0.02
                // before normalizing, so it never lies flat in or below the surface.
                var v = Vector3.Normalize(new Vector3(Vector3.Dot(hn, map.Tan[t]), Vector3.Dot(hn, map.Bit[t]),
                    MathF.Max(Vector3.Dot(hn, nrm), 0.02f)));
                r.Normal[t] = v;

                if (s.Ao)
                {
                    float hp = bvh.Diagonal * 0.0002f;   // nudge off the hit
                    // The hit point along the ray, nudged off the surface along hn so occlusion
                    // rays don't hit their own triangle.
                    var start = origin - nrm * hit.T + hn * hp;
                    Triangulator.Basis(hn, out var du, out var dv);
                    float weighted = 0, total = 0;
                    foreach (var d in dirs)
                    {
                        var world = Vector3.Normalize(du * d.X + dv * d.Y + hn * d.Z);
                        // Directions are weighted by their height d.Z (cosine weighting), so
                        // unblocked rays near the normal count most. A result of 1 means fully
                        // open and 0 fully occluded.
                        total += d.Z;
                        if (!bvh.Any(start, world, aoDist)) weighted += d.Z;
                    }
                    r.Ao[t] = total > 0 ? weighted / total : 1;
                }
                else r.Ao[t] = map.Ao[t];

                r.Curv[t] = curvHigh != null ? bvh.Interpolate(hit, curvHigh) : map.Curv[t];

                if (r.Colour != null)
                {
                    var (tri, uv, fallback) = bvh.Surface(hit);
                    if (textures.TryGetValue(tri, out var tex) && tex != null)
                    {
                        var c = TextureReader.Sample(tex, uv.X, uv.Y);
                        r.Colour[t] = new Vector3(c.X, c.Y, c.Z);
                    }
                    else r.Colour[t] = new Vector3(fallback.X, fallback.Y, fallback.Z);
                }
                // Many iterations finish at once, so a plain increment would lose counts.
                Interlocked.Increment(ref r.Hits);
            }

            int count = Interlocked.Increment(ref done);
            // The mask reports every 16384 texels. The callback runs on whichever worker thread
            // hits that count.
            if (progress != null && (count & 0x3FFF) == 0) progress((float)count / n);
        });

        return r;
    }

    private static List<Vector3> Hemisphere(int n)
    {
        var dirs = new List<Vector3>(n);
        // The golden angle, about 2.4 radians, spreads successive samples evenly around the axis.
        float golden = MathF.PI * (3f - MathF.Sqrt(5f));
        for (int i = 0; i < n; i++)
        {
            // Z steps evenly from just under 1 down to 0.5/n. The 0.05 floor below leaves vectors
            // slightly off unit length, which the Normalize in Bake corrects.
            float z = 1 - (i + 0.5f) / n;
            float r = MathF.Sqrt(MathF.Max(0, 1 - z * z));
            float th = golden * i;
            dirs.Add(new Vector3(MathF.Cos(th) * r, MathF.Sin(th) * r, MathF.Max(z, 0.05f)));
        }
        return dirs;
    }
}
