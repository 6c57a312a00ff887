using System.Numerics;
using WelreTo.Core.Mesh;

namespace WelreTo.Core.Modifiers;

/// <summary>Pulls vertices towards a sphere / cylinder / box shaped around their
/// own bounds (the cast is fit-to-object, not sized by a gizmo).</summary>
public sealed class CastModifier : Modifier
{
    public int Shape;       // 0 sphere 1 cylinder 2 box
    public float Radius;    // 0 = fit object average radius
    public float Factor = 0.5f;

    public CastModifier() => Name = "Cast";
    public override string TypeName => "Cast";
    public override ModifierCategory Category => ModifierCategory.Deform;

    public override PolyMesh Apply(PolyMesh m, bool render)
    {
        // An empty mesh has no bounds and no average radius, so it is returned untouched.
        if (m.Verts.Count == 0) return m;
        var (min, max) = m.Bounds();
        var c = (min + max) * 0.5f;
        // With Radius 0 the target radius is the mean distance from the bounds centre, measured in
        // XY only for the cylinder.
        float r = Radius > 0 ? Radius : m.Verts.Average(Rad2);
        var half = (max - min) * 0.5f;

        // For the cylinder, Z is dropped so vertices are pushed out radially around the Z axis and
        // keep their height.
        Vector3 Plane2(Vector3 d) => Shape == 1 ? new Vector3(d.X, d.Y, 0) : d;   // cylinder: round in XY
        float Rad2(Vector3 p)
        {
            var d = Plane2(p - c);
            return d.Length();
        }

        for (int i = 0; i < m.Verts.Count; i++)
        {
            var p = m.Verts[i];
            Vector3 target;
            if (Shape == 2)
            {
                var d = p - c;
                // Each axis is normalised by its half extent; the 1e-6 floor keeps a flat bounding
                // box from dividing by zero.
                var e = new Vector3(MathF.Abs(d.X) / MathF.Max(half.X, 1e-6f),
                                    MathF.Abs(d.Y) / MathF.Max(half.Y, 1e-6f),
                                    MathF.Abs(d.Z) / MathF.Max(half.Z, 1e-6f));
                float s = MathF.Max(e.X, MathF.Max(e.Y, e.Z));
                // Dividing by the largest normalised axis places the point on the box face, e.g.
                // d=(1,0.5,0) with half=(2,2,2) gives s=0.5 and a target of c+(2,1,0).
                target = s > 1e-6f ? c + d / s : p;   // scale onto the bounding box
            }
            else
            {
                var dir = Plane2(p - c);
                float len = dir.Length();
                // A vertex sitting on the centre, or on the axis for the cylinder, has no
                // direction and is left in place.
                target = len > 1e-6f ? p + (dir / len) * (r - len) : p;
            }
            // Factor blends from the original position (0) to the full cast shape (1); values
            // outside 0..1 extrapolate.
            m.Verts[i] = Vector3.Lerp(p, target, Factor);
        }
        return m;
    }
}
