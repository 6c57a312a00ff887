/*
 * Splits one mesh face into triangles, each an index triple into the face's own vertex list.
 * Three-vertex faces give a single triangle. Four-vertex faces try each diagonal and keep a split
 * only if both halves agree with the face normal. Every other face is projected onto a 2D basis
 * built from the normal and ear-clipped; the clipper falls back to a fan when it finds no ear.
 */
namespace WelreTo.Core.Mesh;

/// <summary>Face triangulation — simple fans for tris/quads, ear-clipping for n-gons.</summary>
public static class Triangulator
{
    /// <summary>Triangulate one face. Indices are into f.V.</summary>
    public static List<(int A, int B, int C)> Triangulate(PolyMesh m, Face f)
    {
        int n = f.V.Length;
        var tris = new List<(int, int, int)>(Math.Max(1, n - 2));
        // Faces with fewer than three vertices return an empty list.
        if (n < 3) return tris;
        if (n == 3) { tris.Add((0, 1, 2)); return tris; }
        var fn = m.FaceNormal(f);
        if (n == 4)
        {
            var p0 = m.Verts[f.V[0]]; var p1 = m.Verts[f.V[1]]; var p2 = m.Verts[f.V[2]]; var p3 = m.Verts[f.V[3]];
            // Split along the 0–2 diagonal only if both triangles' cross products point along the
            // face normal. On a concave quad one half would point backward and overlap the other.
            if (System.Numerics.Vector3.Dot(System.Numerics.Vector3.Cross(p1 - p0, p2 - p0), fn) > 0 &&
                System.Numerics.Vector3.Dot(System.Numerics.Vector3.Cross(p2 - p0, p3 - p0), fn) > 0)
            { tris.Add((0, 1, 2)); tris.Add((0, 2, 3)); return tris; }
            // Next, try the 1–3 diagonal. If neither split passes, the quad goes through
            // ear-clipping like an n-gon.
            if (System.Numerics.Vector3.Dot(System.Numerics.Vector3.Cross(p1 - p0, p3 - p0), fn) > 0 &&
                System.Numerics.Vector3.Dot(System.Numerics.Vector3.Cross(p2 - p1, p3 - p1), fn) > 0)
            { tris.Add((0, 1, 3)); tris.Add((1, 2, 3)); return tris; }
        }
        // ear-clipping on the face plane
        Basis(fn, out var u, out var v);
        var pts = new System.Numerics.Vector2[n];
        for (int i = 0; i < n; i++)
        {
            var p = m.Verts[f.V[i]];
            pts[i] = new System.Numerics.Vector2(System.Numerics.Vector3.Dot(p, u), System.Numerics.Vector3.Dot(p, v));
        }
        Triangulate2D(pts, tris);
        return tris;
    }

    public static void Basis(System.Numerics.Vector3 n, out System.Numerics.Vector3 u, out System.Numerics.Vector3 v)
    {
        // The helper axis is picked so it is never near-parallel to n, which keeps the cross
        // product from vanishing. u and v lie in the face plane and are orthogonal; both are unit
        // length when n is.
        var up = MathF.Abs(n.Z) < 0.9f ? System.Numerics.Vector3.UnitZ : System.Numerics.Vector3.UnitX;
        u = System.Numerics.Vector3.Normalize(System.Numerics.Vector3.Cross(up, n));
        v = System.Numerics.Vector3.Cross(n, u);
    }

    public static void Triangulate2D(System.Numerics.Vector2[] pts, List<(int, int, int)> tris)
    {
        int n = pts.Length;
        var idx = new List<int>(n);
        for (int i = 0; i < n; i++) idx.Add(i);
        // After this reversal, a positive Cross in IsEar always means a convex corner, whichever
        // way the face was wound.
        if (SignedArea(pts) < 0) idx.Reverse();   // make CCW
        int guard = 0;
        // The guard caps the loop at n*n+16 passes. Each pass clips at most one ear.
        while (idx.Count > 3 && guard++ < n * n + 16)
        {
            bool clipped = false;
            for (int i = 0; i < idx.Count; i++)
            {
                int ia = idx[(i + idx.Count - 1) % idx.Count], ib = idx[i], ic = idx[(i + 1) % idx.Count];
                if (!IsEar(pts, idx, ia, ib, ic)) continue;
                tris.Add((ia, ib, ic));
                idx.RemoveAt(i);
                clipped = true;
                break;
            }
            if (!clipped) break;   // degenerate polygon — fan the rest
        }
        // Three indices left make the final ear. Any longer remainder, left after a failed pass,
        // is fanned from its first index.
        if (idx.Count == 3) { tris.Add((idx[0], idx[1], idx[2])); return; }
        for (int i = 1; i + 1 < idx.Count; i++) tris.Add((idx[0], idx[i], idx[i + 1]));
    }

    static float SignedArea(System.Numerics.Vector2[] p)
    {
        float a = 0;
        for (int i = 0; i < p.Length; i++)
        {
            var p0 = p[i]; var p1 = p[(i + 1) % p.Length];
            // Shoelace term. The sum is twice the signed area, positive for counter-clockwise
            // order.
            a += p0.X * p1.Y - p1.X * p0.Y;
        }
        return a * 0.5f;
    }

    static float Cross(System.Numerics.Vector2 o, System.Numerics.Vector2 a, System.Numerics.Vector2 b)
        => (a.X - o.X) * (b.Y - o.Y) - (a.Y - o.Y) * (b.X - o.X);

    static bool IsEar(System.Numerics.Vector2[] p, List<int> idx, int ia, int ib, int ic)
    {
        var A = p[ia]; var B = p[ib]; var C = p[ic];
        // In counter-clockwise order, a positive cross at B means B is a convex corner.
        if (Cross(A, B, C) <= 1e-12f) return false;   // reflex or degenerate
        // No other vertex may lie inside OR on the ear's boundary. Touching counts: on a tiny
        // face (a smooth segment) a boundary-grazing point read as "inside", so no ear was ever
        // clipped and the face fell to a fan of overlapping triangles, leaving junk shading.
        foreach (var ii in idx)
        {
            if (ii == ia || ii == ib || ii == ic) continue;
            var P = p[ii];
            // Points at the same position as an ear corner, such as duplicated vertices, are
            // skipped so they cannot block every ear.
            if ((P - A).LengthSquared() < 1e-14f || (P - B).LengthSquared() < 1e-14f || (P - C).LengthSquared() < 1e-14f) continue;
            if (Cross(A, B, P) >= -1e-9f && Cross(B, C, P) >= -1e-9f && Cross(C, A, P) >= -1e-9f) return false;
        }
        return true;
    }
}
