using WelreTo.Core.Mesh;

namespace WelreTo.Core.Modifiers;

/// <summary>Splits every face of at least <see cref="MinVertices"/> corners into triangles (what
/// the game draws), keeping each corner's UVs and colours.</summary>
public sealed class TriangulateModifier : Modifier
{
    public int MinVertices = 4;

    public TriangulateModifier() => Name = "Triangulate";
    public override string TypeName => "Triangulate";
    public override ModifierCategory Category => ModifierCategory.Generate;

    /// <summary>The triangulated mesh, as for the viewport.</summary>
    public PolyMesh Apply(PolyMesh m) => Apply(m, false);

    public override PolyMesh Apply(PolyMesh m, bool render)
    {
        int min = Math.Max(4, MinVertices);
        var faces = new List<Face>(m.Faces.Count * 2);
        foreach (var f in m.Faces)
        {
            if (f.V.Length < min) { faces.Add(f); continue; }
            foreach (var (a, b, c) in Triangulator.Triangulate(m, f))
                faces.Add(ModifierKit.Blend(f, new[] { f.V[a], f.V[b], f.V[c] }, new[] { new[] { (a, 1f) }, new[] { (b, 1f) }, new[] { (c, 1f) } }));
        }
        m.Faces = faces;
        return m;
    }
}
