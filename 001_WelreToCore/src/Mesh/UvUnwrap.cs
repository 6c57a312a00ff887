/*
 * Assigns per-corner UVs to a polygon mesh in three stages. It groups the chosen faces into
 * islands by flooding across shared edges, projects each island onto a plane facing its mean
 * normal, then shelf-packs the island bounding boxes into one square sheet scaled down to the unit
 * range. Island data lives in parallel lists indexed by island number (islands, projs, rects), and
 * the return value is the island count.
 */
using System.Numerics;

namespace WelreTo.Core.Mesh;

/// <summary>
/// MakeClasses-equivalent UV unwrapping: Blender's "Smart UV Project" (Angle Limit + Island Margin).
/// Method: normal-cluster into angle-limited islands, project each island planarly, normalize into a
/// shared atlas sheet with margin, never stretch.
/// </summary>
public static class UvUnwrap
{
    public static int SmartProject(PolyMesh m, float angleLimitDeg = 66, float islandMargin = 0.004f,
        ISet<int>? onlyFaces = null)
    {
        // Face indices outside the mesh are dropped, and only faces in this set are ever added to
        // an island.
        var faceIds = onlyFaces != null ? onlyFaces.Where(f => f >= 0 && f < m.Faces.Count).ToList()
                                        : Enumerable.Range(0, m.Faces.Count).ToList();
        if (faceIds.Count == 0) return 0;
        var selSet = new HashSet<int>(faceIds);
        var edgeMap = m.BuildEdgeMap();
        var n = new Vector3[m.Faces.Count];
        foreach (var f in faceIds) n[f] = m.FaceNormal(f);
        float cos = MathF.Cos(angleLimitDeg * MathF.PI / 180f);

        // flood-fill angle-limited islands
        int[] isl = new int[m.Faces.Count];
        Array.Fill(isl, -1);
        var islands = new List<List<int>>();
        // Seeds are taken largest face first, and neighbours are tested against the seed's normal
        // N rather than the adjacent face's normal, so an island cannot drift around a curve. With
        // the default 66 degrees, cos is about 0.407.
        foreach (var seed in faceIds.OrderByDescending(f => m.FaceArea(m.Faces[f])))
        {
            if (isl[seed] >= 0) continue;
            var island = new List<int> { seed };
            isl[seed] = islands.Count;
            var N = n[seed];
            var q = new Queue<int>();
            q.Enqueue(seed);
            while (q.Count > 0)
            {
                int f = q.Dequeue();
                foreach (var ek in m.FaceEdges(m.Faces[f]))
                    foreach (var g in edgeMap[ek])
                    {
                        if (g == f || isl[g] >= 0 || !selSet.Contains(g)) continue;
                        if (Vector3.Dot(n[g], N) < cos) continue;
                        isl[g] = islands.Count; island.Add(g); q.Enqueue(g);
                    }
            }
            islands.Add(island);
        }

        // per-island planar projection (world coords along island basis)
        var rects = new List<(int isl, float w, float h)>();
        var projs = new List<Dictionary<(int face, int ci), Vector2>>();
        for (int i = 0; i < islands.Count; i++)
        {
            Vector3 nSum = Vector3.Zero;
            // Each face's normal is weighted by its area, floored at 1e-9 so zero-area faces still
            // count. A sum near zero falls back to UnitZ.
            foreach (var f in islands[i]) nSum += n[f] * MathF.Max(m.FaceArea(m.Faces[f]), 1e-9f);
            var up = nSum.LengthSquared() > 1e-20f ? Vector3.Normalize(nSum) : Vector3.UnitZ;
            Triangulator.Basis(up, out var u, out var b);
            var pr = new Dictionary<(int, int), Vector2>();
            var mn = new Vector2(float.MaxValue); var mx = new Vector2(float.MinValue);
            foreach (var f in islands[i])
            {
                var face = m.Faces[f];
                for (int v = 0; v < face.Count; v++)
                {
                    var p = m.Verts[face.V[v]];
                    var uv = new Vector2(Vector3.Dot(p, u), -Vector3.Dot(p, b));
                    pr[(f, v)] = uv; mn = Vector2.Min(mn, uv); mx = Vector2.Max(mx, uv);
                }
            }
            var keys = pr.Keys.ToList();
            // Each island is shifted so its minimum corner sits at the origin, so the packer only
            // needs the width and height.
            foreach (var k in keys) pr[k] -= mn;
            projs.Add(pr);
            // Sizes are floored at 1e-5 so a flat, zero-width island still takes up space in the
            // packing.
            var size = Vector2.Max(mx - mn, new Vector2(1e-5f));
            rects.Add((i, size.X, size.Y));
        }

        // shelf-pack into atlas sheet (square-ish), grow on overflow
        float totalArea = rects.Sum(r => r.w * r.h);
        // The gap scales with the sheet size. For example, a total area of 4 with margin 0.004
        // gives m2 = 2 * 0.004 * 2 = 0.016, and half of it is added on each side at the placement
        // step.
        float m2 = MathF.Sqrt(totalArea) * islandMargin * 2f;
        var order = rects.OrderByDescending(r => r.h).ToList();
        // The starting side length is the larger of 5% above the square root of the total area,
        // and the largest island side plus the gap.
        float S = MathF.Max(MathF.Sqrt(totalArea) * 1.05f, order.Max(r => MathF.Max(r.w, r.h)) + m2);
        Dictionary<int, Vector2> place = null!;
        // On overflow the side grows by 5%, for at most 60 tries. If every try fails, the empty
        // dictionary on the following line leaves all islands at the origin.
        for (int attempt = 0; attempt < 60 && place == null; attempt++)
        {
            var tmp = new Dictionary<int, Vector2>();
            float cx = 0, cy = 0, rowH = 0;
            bool ok = true;
            foreach (var r in order)
            {
                float w = r.w + m2, h = r.h + m2;
                if (cx + w > S) { cx = 0; cy += rowH; rowH = 0; }
                if (cy + h > S) { ok = false; break; }
                tmp[r.isl] = new Vector2(cx + m2 / 2, cy + m2 / 2);
                cx += w; rowH = MathF.Max(rowH, h);
            }
            if (ok) place = tmp; else S *= 1.05f;
        }
        place ??= new Dictionary<int, Vector2>();

        // One shared scale maps the whole sheet into 0 to 1, so islands keep their relative sizes.
        float inv = 1f / S;
        for (int i = 0; i < islands.Count; i++)
        {
            var off = place.TryGetValue(i, out var o) ? o : Vector2.Zero;
            foreach (var kv in projs[i])
            {
                var (f, ci) = kv.Key;
                m.Faces[f].UV[ci] = (kv.Value + off) * inv;
            }
        }
        return islands.Count;
    }
}
