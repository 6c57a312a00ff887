using WelreTo.Core.Mesh;

namespace WelreTo.Core.Modifiers;

/// <summary>Mirrors the mesh across the object's own planes through its origin, on each axis
/// switched on: optionally cut at the plane first (bisect, keeping the positive side, or the
/// negative one when flipped), with the points on the plane held to it (clipping) and joined with
/// their mirror (merge). The copy's UVs may be mirrored and shifted.</summary>
public sealed class MirrorModifier : Modifier
{
    public bool AxisX = true, AxisY, AxisZ;
    public bool BisectX, BisectY, BisectZ;
    public bool FlipX, FlipY, FlipZ;
    public bool Clipping;
    public bool Merge = true;
    public float MergeDistance = 0.001f;
    public bool MirrorU, MirrorV;
    public float OffsetU, OffsetV;

    public MirrorModifier() => Name = "Mirror";
    public override string TypeName => "Mirror";
    public override ModifierCategory Category => ModifierCategory.Generate;

    public override bool IsNoOp(PolyMesh m, bool render) => !AxisX && !AxisY && !AxisZ;

    public override PolyMesh Apply(PolyMesh m, bool render)
    {
        bool[] axis = { AxisX, AxisY, AxisZ }, bisect = { BisectX, BisectY, BisectZ }, flip = { FlipX, FlipY, FlipZ };
        for (int a = 0; a < 3; a++)
        {
            if (!axis[a]) continue;
            if (bisect[a]) ModifierKit.KeepSide(m, a, 0f, !flip[a], true);
            if (Clipping)
                for (int i = 0; i < m.Verts.Count; i++)
                    if (MathF.Abs(ModifierKit.Get(m.Verts[i], a)) <= MathF.Max(MergeDistance, 1e-6f)) m.Verts[i] = ModifierKit.Set(m.Verts[i], a, 0f);
            ModifierKit.AppendMirror(m, a, 0f, MirrorU, MirrorV, OffsetU, OffsetV);
            if (Merge) ModifierKit.WeldOnPlane(m, a, 0f, MergeDistance);
        }
        return m;
    }
}
