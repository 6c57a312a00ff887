using WelreTo.Core.Mesh;

namespace WelreTo.Core.Modifiers;

/// <summary>Joins the points that lie within <see cref="Distance"/> of each other.</summary>
public sealed class WeldModifier : Modifier
{
    public float Distance = 0.001f;

    public WeldModifier() => Name = "Weld";
    public override string TypeName => "Weld";
    public override ModifierCategory Category => ModifierCategory.Edit;

    public override PolyMesh Apply(PolyMesh m, bool render)
    {
        MeshOps.WeldByDistance(m, Distance);
        return m;
    }
}
