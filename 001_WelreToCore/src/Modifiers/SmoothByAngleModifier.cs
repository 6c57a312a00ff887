/*
 * Runs the mesh auto-smooth pass in place using Angle clamped to 0..180, and returns the same
 * mesh.
 */
using WelreTo.Core.Mesh;

namespace WelreTo.Core.Modifiers;

public sealed class SmoothByAngleModifier : Modifier
{
    public float Angle = 30f;

    public SmoothByAngleModifier() => Name = "Smooth by Angle";
    public override string TypeName => "Smooth by Angle";
    public override ModifierCategory Category => ModifierCategory.Normals;

    public override PolyMesh Apply(PolyMesh m, bool render)
    {
        MeshOps.AutoSmooth(m, null, Math.Clamp(Angle, 0, 180));
        return m;
    }
}
