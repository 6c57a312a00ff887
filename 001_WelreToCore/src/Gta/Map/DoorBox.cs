using System.Numerics;

namespace WelreTo.Core.Gta.Map;

/// <summary>
/// An oriented rectangle standing on the ground: where a door swings.
/// The pivot, the direction it is open towards, its width and its height.
/// </summary>
public readonly record struct DoorBox(Vector3 At, Vector2 Inward, float Width, float Height, float Depth = 0.9f)
{
    /// <summary>
    /// Inward turned 90 degrees counter-clockwise. This is a rotation only when Inward has unit
    /// length.
    /// </summary>
    Vector2 Along => new(-Inward.Y, Inward.X);

    /// <summary>World into the box: x along, y out from the pivot, z up.</summary>
    public Vector3 Local(Vector3 p)
    {
        var d = p - At;
        var w = new Vector2(d.X, d.Y);
        return new Vector3(Vector2.Dot(w, Along), Vector2.Dot(w, Inward), d.Z);
    }

    /// <summary>Local coordinates of the box back into the world.</summary>
    public Vector3 World(Vector3 l)
    {
        // Inverse of Local only when Inward has unit length.
        var o = Along * l.X + Inward * l.Y;
        return At + new Vector3(o, l.Z);
    }

    public bool Inside(Vector3 p, float grow = 0f)
    {
        var l = Local(p);
        // The box allows 0.3 below the pivot for the floor, and grow widens every side.
        return MathF.Abs(l.X) <= Width / 2 + grow && MathF.Abs(l.Y) <= Depth + grow &&
               l.Z >= -0.3f - grow && l.Z <= Height + grow;
    }

    /// <summary>
    /// Seven floats per box. Depth is not stored, so loading restores the 0.9 default.
    /// </summary>
    public float[] ToArray() => new[]
    {
        At.X, At.Y, At.Z, Inward.X, Inward.Y, Width, Height,
    };

    public static List<DoorBox> FromArray(float[]? a)
    {
        var r = new List<DoorBox>();
        // Reads whole groups of seven and ignores a short tail; inward is normalised on load.
        for (int i = 0; a != null && i + 6 < a.Length; i += 7)
            r.Add(new DoorBox(new Vector3(a[i], a[i + 1], a[i + 2]), Vector2.Normalize(new Vector2(a[i + 3], a[i + 4])),
                a[i + 5], a[i + 6]));
        return r;
    }
}
