using System.Numerics;
using WelreTo.Core.Mesh;

namespace WelreTo.Core.Modifiers;

/// <summary>Gives the surface a thickness: a second skin is built along the points' normals,
/// facing the other way. <see cref="Offset"/> places the thickness (-1 all inside, 0 centred,
/// 1 all outside); even thickness keeps the walls' width at corners; the open borders are closed by
/// a rim.</summary>
public sealed class SolidifyModifier : Modifier
{
    public float Thickness = 0.01f;
    public float Offset = -1f;
    public bool EvenThickness;
    public bool FillRim = true;
    public bool FlipNormals;

    public SolidifyModifier() => Name = "Solidify";
    public override string TypeName => "Solidify";
    public override ModifierCategory Category => ModifierCategory.Generate;

    public override bool IsNoOp(PolyMesh m, bool render) => Thickness == 0 || m.Faces.Count == 0;

    public override PolyMesh Apply(PolyMesh m, bool render)
    {
        int n = m.Verts.Count, nf = m.Faces.Count;
        var nrm = new Vector3[n];
        foreach (var f in m.Faces)
        {
            // The area-weighted face normal (the face's cross sum) adds to each of its points.
            var fn = Vector3.Zero;
            for (int i = 0; i < f.V.Length; i++) fn += Vector3.Cross(m.Verts[f.V[i]], m.Verts[f.V[(i + 1) % f.V.Length]]);
            foreach (int v in f.V) nrm[v] += fn;
        }
        for (int i = 0; i < n; i++) nrm[i] = nrm[i].LengthSquared() > 1e-20f ? Vector3.Normalize(nrm[i]) : Vector3.Zero;
        var scale = new float[n];
        Array.Fill(scale, 1f);
        if (EvenThickness)
        {
            // At a corner the point's normal leans away from each face's; dividing by the cosine
            // keeps the wall as thick as asked measured from each face.
            var minDot = new float[n];
            Array.Fill(minDot, 1f);
            foreach (var f in m.Faces)
            {
                var fn = m.FaceNormal(f);
                foreach (int v in f.V) minDot[v] = MathF.Min(minDot[v], MathF.Abs(Vector3.Dot(fn, nrm[v])));
            }
            for (int i = 0; i < n; i++) scale[i] = 1f / MathF.Max(0.25f, minDot[i]);
        }
        float outer = Thickness * (Offset + 1f) * 0.5f, inner = Thickness * (Offset - 1f) * 0.5f;
        var baseVerts = m.Verts.ToArray();
        for (int i = 0; i < n; i++) m.Verts[i] = baseVerts[i] + nrm[i] * outer * scale[i];
        for (int i = 0; i < n; i++) m.Verts.Add(baseVerts[i] + nrm[i] * inner * scale[i]);
        for (int fi = 0; fi < nf; fi++)
        {
            var f = m.Faces[fi].Clone();
            for (int k = 0; k < f.V.Length; k++) f.V[k] += n;
            f.Flip();
            m.Faces.Add(f);
        }
        if (FillRim)
        {
            // A border edge belongs to one face; its rim quad joins the two skins, wound the way
            // that face runs along the edge.
            var use = new Dictionary<EdgeKey, int>();
            for (int fi = 0; fi < nf; fi++)
                foreach (var e in m.FaceEdges(m.Faces[fi])) use[e] = use.TryGetValue(e, out var c) ? c + 1 : 1;
            for (int fi = 0; fi < nf; fi++)
            {
                var f = m.Faces[fi];
                for (int i = 0; i < f.V.Length; i++)
                {
                    int a = f.V[i], b = f.V[(i + 1) % f.V.Length];
                    if (use[EdgeKey.Make(a, b)] != 1) continue;
                    var rim = ModifierKit.Blend(f, new[] { b, a, a + n, b + n },
                        new[] { new[] { ((i + 1) % f.V.Length, 1f) }, new[] { (i, 1f) }, new[] { (i, 1f) }, new[] { ((i + 1) % f.V.Length, 1f) } });
                    m.Faces.Add(rim);
                }
            }
        }
        // Thickness below zero builds the second skin on the outside: the faces turn over so the
        // shell still faces out.
        if (FlipNormals ^ (Thickness < 0)) MeshOps.FlipAll(m);
        return m;
    }
}
