using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace WelreTo.Core.Mesh;

/// <summary>UV toolset on a face selection: islands, uniform density, bounds fit and a shelf packer.</summary>
public static class UvTools
{
    /// <summary>Connected-component islands: two faces are linked when they share a VERTEX and have matching UVs at that vertex (quantised).</summary>
    public static List<List<int>> Islands(PolyMesh m, IEnumerable<int> faces = null)
    {
        // Out-of-range face indices are dropped and duplicates collapse in the set.
        var f = (faces ?? Enumerable.Range(0, m.Faces.Count)).Where(f => f >= 0 && f < m.Faces.Count).ToHashSet();
        var parent = new Dictionary<int, int>();
        foreach (int x in f) parent[x] = x;
        // Path halving keeps the find chains short.
        int Find(int x) { while (parent[x] != x) { parent[x] = parent[parent[x]]; x = parent[x]; } return x; }
        var first = new Dictionary<(int, int, int), int>();
        foreach (int x in f)
        {
            var fc = m.Faces[x];
            for (int i = 0; i < fc.V.Length; i++)
            {
                // UVs are rounded to 1/65536 steps so tiny float differences still count as a
                // match.
                var uv = fc.UV[i]; var key = (fc.V[i], (int)MathF.Round(uv.X * 65536), (int)MathF.Round(uv.Y * 65536));
                // The first face to claim a vertex-and-UV key becomes the anchor; every later face
                // with that key is joined to it.
                if (first.TryGetValue(key, out int o)) { int a = Find(x), b = Find(o); if (a != b) parent[a] = b; }
                else first[key] = x;
            }
        }
        return f.GroupBy(Find).Select(g => g.ToList()).ToList();
    }

    public static (Vector2 lo, Vector2 hi) Bounds(PolyMesh m, IEnumerable<int> faces)
    {
        var lo = new Vector2(float.MaxValue); var hi = new Vector2(float.MinValue);
        foreach (int fi in faces) foreach (var uv in m.Faces[fi].UV) { lo = Vector2.Min(lo, uv); hi = Vector2.Max(hi, uv); }
        return (lo, hi);
    }

    public static void Transform(PolyMesh m, IEnumerable<int> faces, Matrix3x2 t)
    {
        foreach (int fi in faces.Distinct())
        { var fc = m.Faces[fi]; for (int i = 0; i < fc.UV.Length; i++) fc.UV[i] = Vector2.Transform(fc.UV[i], t); }
    }

    /// <summary>Rotate/scale <paramref name="t"/> around a pivot.</summary>
    public static Matrix3x2 Around(Vector2 pivot, Matrix3x2 t)
        => Matrix3x2.CreateTranslation(-pivot) * t * Matrix3x2.CreateTranslation(pivot);

    /// <summary>UV area of a face (shoelace, absolute).</summary>
    public static float UvArea(PolyMesh m, int f)
    {
        var uv = m.Faces[f].UV; float a = 0;
        // The sum is signed by winding order, so the absolute value taken below keeps both
        // windings positive.
        for (int i = 0; i < uv.Length; i++) { var p = uv[i]; var q = uv[(i + 1) % uv.Length]; a += p.X * q.Y - q.X * p.Y; }
        return MathF.Abs(a) * 0.5f;
    }

    /// <summary>Texel density: UV pixels per world unit, with 1 UV unit = <paramref name="texSize"/> pixels; optional world transform applied to the 3D area.</summary>
    public static float TexelDensity(PolyMesh m, IEnumerable<int> faces, int texSize = 1024, Matrix4x4? world = null)
    {
        double areaUv = 0, areaW = 0;
        foreach (int f in faces)
        {
            areaUv += UvArea(m, f);
            var fc = m.Faces[f]; var n = Vector3.Zero;
            for (int i = 0; i < fc.V.Length; i++)
            {
                var p0 = m.Verts[fc.V[i]]; var p1 = m.Verts[fc.V[(i + 1) % fc.V.Length]];
                if (world.HasValue) { p0 = Vector3.Transform(p0, world.Value); p1 = Vector3.Transform(p1, world.Value); }
                // Summing cross products of the edges gives twice the vector area, which also
                // holds for non-planar polygons.
                n += Vector3.Cross(p0, p1);
            }
            areaW += n.Length() * 0.5f;
        }
        // Density scales with the square root of the area ratio, e.g. a UV area of 0.25 over a
        // world area of 1 at 1024 pixels gives 512.
        return areaW < 1e-12 ? 0 : (float)(Math.Sqrt(areaUv / areaW) * texSize);
    }

    /// <summary>Uniform density: scale each island about its own centre so texels/unit equals <paramref name="target"/>.</summary>
    public static void SetDensity(PolyMesh m, IEnumerable<int> faces, float target, int texSize = 1024, Matrix4x4? world = null)
    {
        foreach (var isl in Islands(m, faces))
        {
            float d = TexelDensity(m, isl, texSize, world);
            // Islands with no UV area are skipped, since scaling them cannot reach the target.
            if (d <= 1e-6f) continue;
            var (lo, hi) = Bounds(m, isl);
            // Density grows linearly with uniform scale, so scaling by target/d lands exactly on
            // the target.
            Transform(m, isl, Around((lo + hi) * 0.5f, Matrix3x2.CreateScale(target / d)));
        }
    }

    /// <summary>Fit the selection bounds into 0..1 (keeping aspect ratio).</summary>
    public static void Fit01(PolyMesh m, IEnumerable<int> faces, float margin = 0.01f)
    {
        var fl = faces.ToList();
        var (lo, hi) = Bounds(m, fl); var sz = hi - lo;
        // The larger side decides the scale so the aspect ratio is kept, e.g. a 2x1 box with
        // margin 0.01 is scaled by 0.49.
        float s = (1 - 2 * margin) / MathF.Max(MathF.Max(sz.X, sz.Y), 1e-6f);
        Transform(m, fl, Matrix3x2.CreateTranslation(-lo) * Matrix3x2.CreateScale(s) * Matrix3x2.CreateTranslation(margin, margin));
    }

    /// <summary>Shelf pack into 0..1 preserving relative island size: tall islands are turned sideways, islands sorted by height are laid out in rows for a range of target widths, and the layout with the largest scale wins.</summary>
    public static void Pack(PolyMesh m, IEnumerable<int> faces, float margin = 0.005f)
    {
        var islands = Islands(m, faces).Select(i => (i, b: Bounds(m, i))).ToList();
        if (islands.Count == 0) return;
        // The 1.2 threshold leaves near-square islands as they are.
        for (int k = 0; k < islands.Count; k++) // tall islands go sideways instead of too small
        {
            var (ii, b) = islands[k]; var s = b.hi - b.lo;
            if (s.Y > s.X * 1.2f) { Transform(m, ii, Around((b.lo + b.hi) * 0.5f, Matrix3x2.CreateRotation(MathF.PI / 2))); islands[k] = (ii, Bounds(m, ii)); }
        }
        // Tallest first, so each row's height is set by its first island.
        islands.Sort((a, b) => (b.b.hi.Y - b.b.lo.Y).CompareTo(a.b.hi.Y - a.b.lo.Y));
        double totalArea = islands.Sum(i => (i.b.hi.X - i.b.lo.X + margin) * (double)(i.b.hi.Y - i.b.lo.Y + margin));
        float maxW = islands.Max(i => i.b.hi.X - i.b.lo.X) + margin;
        List<(List<int> isl, Vector2 off)> best = null; float bestScale = 0;
        // Row widths from 0.7 to 2.0 times the square root of the total area are tried; maxW is
        // the floor so the widest island always fits.
        for (float pw = 0.7f; pw <= 2.01f; pw += 0.05f)
        {
            float target = MathF.Max((float)Math.Sqrt(totalArea) * pw, maxW);
            float x = 0, y = 0, rowH = 0, used = 0; var cur = new List<(List<int>, Vector2)>();
            foreach (var (ii, b) in islands)
            {
                var s = b.hi - b.lo;
                // A row always takes at least one island, even one wider than the target.
                if (x > 0 && x + s.X > target) { y += rowH + margin; x = 0; rowH = 0; }
                // The offset moves the island's low corner onto the cursor; used tracks the widest
                // row, trailing margin included.
                cur.Add((ii, new Vector2(x, y) - b.lo)); x += s.X + margin; rowH = MathF.Max(rowH, s.Y); used = MathF.Max(used, x);
            }
            // The larger of total width and height is scaled to 1, so the layout fits the unit
            // square.
            float scale = 1f / MathF.Max(used, y + rowH);
            if (scale > bestScale) { bestScale = scale; best = cur; }
        }
        foreach (var (isl, off) in best)
            Transform(m, isl, Matrix3x2.CreateTranslation(off) * Matrix3x2.CreateScale(bestScale));
    }
}
