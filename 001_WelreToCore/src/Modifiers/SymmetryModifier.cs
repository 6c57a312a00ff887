using WelreTo.Core.Mesh;

namespace WelreTo.Core.Modifiers;

/// <summary>Makes the mesh symmetric about a plane across one axis (<see cref="Axis"/> 0, 1, 2
/// for X, Y, Z) at <see cref="Offset"/>: the positive half (the negative one when flipped) is
/// kept, cut along the plane when slicing, and copied over the other half; the seam is welded
/// within <see cref="Threshold"/>.</summary>
public sealed class SymmetryModifier : Modifier
{
    public int Axis;
    public bool Flip;
    public bool Slice = true;
    public bool Weld = true;
    public float Threshold = 0.001f;
    public float Offset;

    public SymmetryModifier() => Name = "Symmetry";
    public override string TypeName => "Symmetry";
    public override ModifierCategory Category => ModifierCategory.Generate;

    public override PolyMesh Apply(PolyMesh m, bool render)
    {
        int a = Math.Clamp(Axis, 0, 2);
        ModifierKit.KeepSide(m, a, Offset, !Flip, Slice);
        if (Weld)
            for (int i = 0; i < m.Verts.Count; i++)
                if (MathF.Abs(ModifierKit.Get(m.Verts[i], a) - Offset) <= Threshold) m.Verts[i] = ModifierKit.Set(m.Verts[i], a, Offset);
        ModifierKit.AppendMirror(m, a, Offset);
        if (Weld) ModifierKit.WeldOnPlane(m, a, Offset, Threshold);
        return m;
    }
}
