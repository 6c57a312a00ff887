namespace WelreTo.Core.Tools;

using System.Numerics;

public static partial class PlanReferences
{
    /// <summary>True when plan point <paramref name="p"/> (metres) lies on the placed reference's
    /// footprint: its W x D rectangle, centred on X/Y and turned by Rotation degrees.</summary>
    public static bool Contains(PlanProp pr, Vector2 p)
    {
        var rf = Of(pr.Kind);
        float a = pr.Rotation * MathF.PI / 180f;
        var d = p - new Vector2(pr.X, pr.Y);
        float along = d.X * MathF.Cos(a) + d.Y * MathF.Sin(a);      // along W
        float across = -d.X * MathF.Sin(a) + d.Y * MathF.Cos(a);    // along D
        return MathF.Abs(along) <= rf.W * 0.5f && MathF.Abs(across) <= rf.D * 0.5f;
    }
}
