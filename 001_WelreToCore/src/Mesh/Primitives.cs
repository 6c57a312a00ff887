using System.Numerics;

namespace WelreTo.Core.Mesh;

/// <summary>
/// The basic shapes the editor creates. Boxes, rooms, doors, cylinders and cones stand on their
/// base at z = 0, centred in X and Y; planes lie at z = 0 facing +Z and spheres are centred on the
/// origin. Faces wind counter-clockwise seen from outside, UVs span 0..1 per side.
/// </summary>
public static class Primitives
{
    /// <summary>Adds a grid of quads from <paramref name="o"/> along <paramref name="du"/> (nu steps)
    /// and <paramref name="dv"/> (nv steps); its normal is du × dv.</summary>
    static void Grid(PolyMesh m, Vector3 o, Vector3 du, Vector3 dv, int nu, int nv, int mat, uint smooth = 0)
    {
        nu = Math.Max(1, nu); nv = Math.Max(1, nv);
        int b = m.Verts.Count;
        for (int j = 0; j <= nv; j++)
            for (int i = 0; i <= nu; i++)
                m.AddVertex(o + du * ((float)i / nu) + dv * ((float)j / nv));
        for (int j = 0; j < nv; j++)
            for (int i = 0; i < nu; i++)
            {
                int a = b + j * (nu + 1) + i;
                var f = m.AddFace(new[] { a, a + 1, a + nu + 2, a + nu + 1 }, mat, smooth);
                f.UV[0] = new((float)i / nu, (float)j / nv); f.UV[1] = new((float)(i + 1) / nu, (float)j / nv);
                f.UV[2] = new((float)(i + 1) / nu, (float)(j + 1) / nv); f.UV[3] = new((float)i / nu, (float)(j + 1) / nv);
            }
    }

    /// <summary>A box <paramref name="w"/> (X) by <paramref name="d"/> (Y) by <paramref name="h"/> (Z)
    /// standing on z = 0, each side split into the given segments.</summary>
    public static PolyMesh Box(float w, float d, float h, int sx = 1, int sy = 1, int sz = 1, int mat = 0)
    {
        var m = new PolyMesh();
        float x = w / 2, y = d / 2;
        Vector3 X = new(w, 0, 0), Y = new(0, d, 0), Z = new(0, 0, h);
        Grid(m, new(-x, -y, 0), Y, X, sy, sx, mat);          // bottom (-Z)
        Grid(m, new(-x, -y, h), X, Y, sx, sy, mat);          // top (+Z)
        Grid(m, new(-x, -y, 0), X, Z, sx, sz, mat);          // front (-Y)
        Grid(m, new(x, y, 0), -X, Z, sx, sz, mat);           // back (+Y)
        Grid(m, new(x, -y, 0), Y, Z, sy, sz, mat);           // right (+X)
        Grid(m, new(-x, y, 0), -Y, Z, sy, sz, mat);          // left (-X)
        MeshOps.WeldByDistance(m, 1e-5f);
        return m;
    }

    /// <summary>A box seen from inside: a room shell with its faces turned in.</summary>
    public static PolyMesh Room(float w, float d, float h, int mat = 0)
    {
        var m = Box(w, d, h, 1, 1, 1, mat);
        foreach (var f in m.Faces) f.Flip();
        return m;
    }

    /// <summary>A door leaf: <paramref name="w"/> wide (X), <paramref name="h"/> high and
    /// <paramref name="thickness"/> deep (Y).</summary>
    public static PolyMesh Door(float w, float h, float thickness, int mat = 0) => Box(w, thickness, h, 1, 1, 1, mat);

    /// <summary>A flat grid <paramref name="w"/> by <paramref name="l"/> on z = 0, facing +Z.</summary>
    public static PolyMesh Plane(float w, float l, int sx = 1, int sy = 1, int mat = 0)
    {
        var m = new PolyMesh();
        Grid(m, new(-w / 2, -l / 2, 0), new(w, 0, 0), new(0, l, 0), sx, sy, mat);
        return m;
    }

    /// <summary>A cylinder of radius <paramref name="r"/> from z = 0 to <paramref name="h"/>.</summary>
    public static PolyMesh Cylinder(float r, float h, int sides = 16, int segs = 1, bool caps = true, int mat = 0)
        => Cone(r, r, h, sides, caps, mat, segs);

    /// <summary>A (cut) cone: radius <paramref name="r1"/> at z = 0, <paramref name="r2"/> at
    /// <paramref name="h"/>; a zero radius meets in a point. Sides are smooth shaded, caps flat.</summary>
    public static PolyMesh Cone(float r1, float r2, float h, int sides = 16, bool caps = true, int mat = 0, int segs = 1)
    {
        sides = Math.Max(3, sides); segs = Math.Max(1, segs);
        var m = new PolyMesh();
        for (int j = 0; j <= segs; j++)
        {
            float t = (float)j / segs, r = r1 + (r2 - r1) * t;
            for (int i = 0; i < sides; i++)
            {
                float a = MathF.Tau * i / sides;
                m.AddVertex(new Vector3(MathF.Cos(a) * r, MathF.Sin(a) * r, h * t));
            }
        }
        int V(int i, int j) => j * sides + i % sides;
        for (int j = 0; j < segs; j++)
            for (int i = 0; i < sides; i++)
            {
                var f = m.AddFace(new[] { V(i, j), V(i + 1, j), V(i + 1, j + 1), V(i, j + 1) }, mat, 1);
                f.UV[0] = new((float)i / sides, (float)j / segs); f.UV[1] = new((float)(i + 1) / sides, (float)j / segs);
                f.UV[2] = new((float)(i + 1) / sides, (float)(j + 1) / segs); f.UV[3] = new((float)i / sides, (float)(j + 1) / segs);
            }
        if (caps)
        {
            Cap(m, Enumerable.Range(0, sides).Select(i => V(i, 0)).Reverse().ToArray(), r1, mat);
            Cap(m, Enumerable.Range(0, sides).Select(i => V(i, segs)).ToArray(), r2, mat);
        }
        // A zero radius leaves a ring of coincident points: weld it into the tip.
        if (r1 <= 0 || r2 <= 0) { MeshOps.WeldByDistance(m, 1e-6f); m.CleanFaces(); }
        return m;
    }

    static void Cap(PolyMesh m, int[] ring, float r, int mat)
    {
        if (r <= 0) return;
        var f = m.AddFace(ring, mat, 0);
        for (int i = 0; i < ring.Length; i++)
        {
            var p = m.Verts[ring[i]];
            f.UV[i] = new Vector2(p.X / (2 * r) + 0.5f, p.Y / (2 * r) + 0.5f);
        }
    }

    /// <summary>A UV sphere of radius <paramref name="r"/> round the origin, <paramref name="segs"/>
    /// around and half as many from pole to pole.</summary>
    public static PolyMesh Sphere(float r, int segs = 24, bool smooth = true, int mat = 0)
    {
        segs = Math.Max(3, segs);
        int rings = Math.Max(2, segs / 2);
        var m = new PolyMesh();
        uint sg = smooth ? 1u : 0u;
        int bottom = m.AddVertex(new Vector3(0, 0, -r));
        for (int j = 1; j < rings; j++)
        {
            float phi = MathF.PI * j / rings - MathF.PI / 2;
            for (int i = 0; i < segs; i++)
            {
                float a = MathF.Tau * i / segs;
                m.AddVertex(new Vector3(MathF.Cos(phi) * MathF.Cos(a) * r, MathF.Cos(phi) * MathF.Sin(a) * r, MathF.Sin(phi) * r));
            }
        }
        int top = m.AddVertex(new Vector3(0, 0, r));
        int V(int i, int j) => 1 + (j - 1) * segs + i % segs;
        Vector2 Uv(int i, int j) => new((float)i / segs, (float)j / rings);
        for (int i = 0; i < segs; i++)
        {
            var f = m.AddFace(new[] { bottom, V(i + 1, 1), V(i, 1) }, mat, sg);
            f.UV[0] = Uv(i, 0); f.UV[1] = Uv(i + 1, 1); f.UV[2] = Uv(i, 1);
        }
        for (int j = 1; j < rings - 1; j++)
            for (int i = 0; i < segs; i++)
            {
                var f = m.AddFace(new[] { V(i, j), V(i + 1, j), V(i + 1, j + 1), V(i, j + 1) }, mat, sg);
                f.UV[0] = Uv(i, j); f.UV[1] = Uv(i + 1, j); f.UV[2] = Uv(i + 1, j + 1); f.UV[3] = Uv(i, j + 1);
            }
        for (int i = 0; i < segs; i++)
        {
            var f = m.AddFace(new[] { V(i, rings - 1), V(i + 1, rings - 1), top }, mat, sg);
            f.UV[0] = Uv(i, rings - 1); f.UV[1] = Uv(i + 1, rings - 1); f.UV[2] = Uv(i, rings);
        }
        return m;
    }
}
