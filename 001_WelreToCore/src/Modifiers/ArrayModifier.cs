using System.Numerics;
using WelreTo.Core.Mesh;

namespace WelreTo.Core.Modifiers;

/// <summary>Copies the mesh <see cref="Count"/> times in a row. Each copy is moved by the
/// relative offset (a factor of the mesh's size) plus the constant offset (metres) from the one
/// before; copies may be welded where they touch.</summary>
public sealed class ArrayModifier : Modifier
{
    public int Count = 2;
    public bool UseRelativeOffset = true;
    public Vector3 RelativeOffset = new(1, 0, 0);
    public bool UseConstantOffset;
    public Vector3 ConstantOffset = Vector3.Zero;
    public bool MergeVertices;
    public float MergeDistance = 0.01f;

    public ArrayModifier() => Name = "Array";
    public override string TypeName => "Array";
    public override ModifierCategory Category => ModifierCategory.Generate;

    public override bool IsNoOp(PolyMesh m, bool render) => Count <= 1 || m.Verts.Count == 0;

    public override PolyMesh Apply(PolyMesh m, bool render)
    {
        var (lo, hi) = m.Bounds();
        var step = (UseRelativeOffset ? RelativeOffset * (hi - lo) : Vector3.Zero) + (UseConstantOffset ? ConstantOffset : Vector3.Zero);
        var one = m.Clone();
        for (int i = 1; i < Math.Clamp(Count, 1, 10000); i++)
        {
            var copy = one.Clone();
            copy.Transform(Matrix4x4.CreateTranslation(step * i));
            m.Append(copy);
        }
        if (MergeVertices) MeshOps.WeldByDistance(m, MergeDistance);
        return m;
    }
}
