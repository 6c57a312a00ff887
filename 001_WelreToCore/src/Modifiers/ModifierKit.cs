using System.Numerics;
using WelreTo.Core.Mesh;

namespace WelreTo.Core.Modifiers;

/// <summary>Mesh steps shared by the mirror, symmetry, array and subdivision modifiers.</summary>
internal static class ModifierKit
{
    public static float Get(Vector3 v, int axis) => axis == 0 ? v.X : axis == 1 ? v.Y : v.Z;

    public static Vector3 Set(Vector3 v, int axis, float x) => axis == 0 ? v with { X = x } : axis == 1 ? v with { Y = x } : v with { Z = x };

    public static Vector3 Unit(int axis) => axis == 0 ? Vector3.UnitX : axis == 1 ? Vector3.UnitY : Vector3.UnitZ;

    /// <summary>Cuts the mesh along the plane coord[axis] = <paramref name="at"/> and drops what
    /// lies on the other side than <paramref name="keepPositive"/> asks (a face goes by its
    /// centre, so a face crossing the plane uncut goes by its larger part).</summary>
    public static void KeepSide(PolyMesh m, int axis, float at, bool keepPositive, bool slice)
    {
        if (slice) MeshOps.Slice(m, Unit(axis) * at, Unit(axis));
        const float eps = 1e-5f;
        m.Faces = m.Faces.Where(f =>
        {
            float c = Get(m.FaceCenter(f), axis) - at;
            return keepPositive ? c >= -eps : c <= eps;
        }).ToList();
        m.RemoveUnusedVertices();
    }

    /// <summary>Appends the mirror image of every face across coord[axis] = <paramref name="at"/>,
    /// turned so it faces outwards, and returns the index of the first copied vertex. UVs are
    /// mirrored about 0.5 and shifted where asked.</summary>
    public static int AppendMirror(PolyMesh m, int axis, float at, bool mirrorU = false, bool mirrorV = false, float offsetU = 0, float offsetV = 0)
    {
        int b = m.Verts.Count, nf = m.Faces.Count;
        for (int i = 0; i < b; i++) m.Verts.Add(Set(m.Verts[i], axis, 2 * at - Get(m.Verts[i], axis)));
        for (int fi = 0; fi < nf; fi++)
        {
            var f = m.Faces[fi].Clone();
            for (int k = 0; k < f.V.Length; k++)
            {
                f.V[k] += b;
                var uv = f.UV[k];
                if (mirrorU) uv.X = 1f - uv.X + offsetU; else uv.X += offsetU;
                if (mirrorV) uv.Y = 1f - uv.Y + offsetV; else uv.Y += offsetV;
                f.UV[k] = uv;
            }
            f.Flip();
            m.Faces.Add(f);
        }
        return b;
    }

    /// <summary>Welds the vertices lying within <paramref name="dist"/> of the plane
    /// coord[axis] = <paramref name="at"/>, after snapping them onto it.</summary>
    public static void WeldOnPlane(PolyMesh m, int axis, float at, float dist)
    {
        var near = new HashSet<int>();
        for (int i = 0; i < m.Verts.Count; i++)
            if (MathF.Abs(Get(m.Verts[i], axis) - at) <= dist) { near.Add(i); m.Verts[i] = Set(m.Verts[i], axis, at); }
        if (near.Count > 0) MeshOps.WeldByDistance(m, MathF.Max(dist, 1e-6f), near);
    }

    /// <summary>A face over some corners of <paramref name="src"/>: corner k of the result takes
    /// vertex <paramref name="v"/>[k] and the attributes blended from the source corners with the
    /// given weights.</summary>
    public static Face Blend(Face src, int[] v, (int corner, float w)[][] from)
    {
        var f = new Face(v, src.MatId, src.Smooth);
        bool c1 = src.Col1 != null && src.Col1.Length >= src.V.Length, u1 = src.UV1 != null && src.UV1.Length >= src.V.Length;
        if (c1) f.Col1 = new Vector4[v.Length];
        if (u1) f.UV1 = new Vector2[v.Length];
        for (int k = 0; k < v.Length; k++)
        {
            Vector2 uv = default, uv1 = default; Vector4 col = default, col1 = default;
            foreach (var (c, w) in from[k])
            {
                uv += src.UV[c] * w; col += src.Col[c] * w;
                if (c1) col1 += src.Col1![c] * w;
                if (u1) uv1 += src.UV1![c] * w;
            }
            f.UV[k] = uv; f.Col[k] = col;
            if (c1) f.Col1![k] = col1;
            if (u1) f.UV1![k] = uv1;
        }
        return f;
    }
}
