using System.Numerics;

namespace NodeRunner.Editor;

/// Picking and projection for the transform gizmo.
public static class GizmoMath
{
    /// Closest point about an axis, as a parameter along that axis, to a ray.
    ///
    /// Null when the ray is parallel to the axis.
    public static float? ClosestAxisParameter(Vector3 axisOrigin, Vector3 axisDirection, Vector3 rayOrigin, Vector3 rayDirection)
    {
        // Both directions are normalized so the dot product is the cosine of the angle between
        // them.
        var a = Vector3.Normalize(axisDirection);
        var b = Vector3.Normalize(rayDirection);
        var facing = Vector3.Dot(a, b);
        // Sine squared of that angle; below 0.0001, about 0.6 degrees, the lines count as
        // parallel.
        var denominator = 1f - (facing * facing);
        if (denominator < 0.0001f)
        {
            return null;
        }
        var difference = axisOrigin - rayOrigin;
        var dA = Vector3.Dot(a, difference);
        var dB = Vector3.Dot(b, difference);
        // Parameter along the normalized axis from axisOrigin, so it is a distance in world units,
        // not a multiple of axisDirection.
        return (facing * dB - dA) / denominator;
    }

    /// Point where a ray meets a plane through a point.
    ///
    /// Null when the ray is parallel to the plane, or the meeting point is
    /// behind the ray origin.
    public static Vector3? IntersectPlane(Vector3 rayOrigin, Vector3 rayDirection, Vector3 planePoint, Vector3 planeNormal)
    {
        var facing = Vector3.Dot(rayDirection, planeNormal);
        // Almost no component of the ray along the normal means it runs along the plane.
        if (MathF.Abs(facing) < 0.000001f)
        {
            return null;
        }
        // Measured in multiples of rayDirection, which need not have unit length.
        var distance = Vector3.Dot(planePoint - rayOrigin, planeNormal) / facing;
        return distance < 0f ? null : rayOrigin + (rayDirection * distance);
    }

    /// Angle of a vector about an axis, measured from an arbitrary but fixed
    /// reference direction in the plane normal to the axis.
    public static float AngleAround(Vector3 vector, Vector3 axis)
    {
        var (reference, reference2) = PlaneBasis(axis);
        return MathF.Atan2(Vector3.Dot(vector, reference2), Vector3.Dot(vector, reference));
    }

    /// Two perpendicular unit vectors of the plane normal to the given axis.
    public static (Vector3 Reference, Vector3 Tangent) PlaneBasis(Vector3 axis)
    {
        var normal = Vector3.Normalize(axis);
        // The seed avoids a near-zero cross product when the axis lies close to Z, keeping the
        // basis well defined.
        var seed = MathF.Abs(normal.Z) < 0.9f ? Vector3.UnitZ : Vector3.UnitX;
        var reference = Vector3.Normalize(Vector3.Cross(seed, normal));
        // Both inputs are unit and perpendicular, so the tangent is already unit length.
        var tangent = Vector3.Cross(normal, reference);
        return (reference, tangent);
    }

    /// Angle kept between -pi and pi.
    public static float WrapAngle(float radians)
    {
        // The remainder keeps the sign, giving a value in (-tau, tau) before it is shifted into
        // range; for example 4 becomes 4 - tau, about -2.28.
        radians %= MathF.Tau;
        if (radians > MathF.PI)
        {
            radians -= MathF.Tau;
        }
        else if (radians < -MathF.PI)
        {
            radians += MathF.Tau;
        }
        return radians;
    }

    /// Rounded to the nearest multiple of the step ; a step of zero or less
    /// leaves the value alone.
    public static float Snap(float value, float step)
    {
        // Step 0.25: 1.13 becomes 1.25. MathF.Round rounds halves to even, so 0.125 becomes 0.
        return step > 0f ? MathF.Round(value / step) * step : value;
    }

    /// Distance in pixels between a point and the nearest point of a segment.
    public static float DistanceToSegment(Vector2 point, Vector2 a, Vector2 b)
    {
        var ab = b - a;
        var squared = ab.LengthSquared();
        // A degenerate segment is treated as the single point a.
        var t = squared < 0.000001f ? 0f : Math.Clamp(Vector2.Dot(point - a, ab) / squared, 0f, 1f);
        return Vector2.Distance(point, a + (ab * t));
    }

    /// True when the point lies on or inside the convex quad a, b, c, d in that
    /// order (either winding).
    public static bool InsideQuad(Vector2 point, Vector2 a, Vector2 b, Vector2 c, Vector2 d)
    {
        static float Side(Vector2 p, Vector2 from, Vector2 to)
        {
            return ((to.X - from.X) * (p.Y - from.Y)) - ((to.Y - from.Y) * (p.X - from.X));
        }
        var s1 = Side(point, a, b);
        var s2 = Side(point, b, c);
        var s3 = Side(point, c, d);
        var s4 = Side(point, d, a);
        // The four signs must all agree; allowing either sign accepts both windings, and a zero
        // keeps edge points inside.
        return (s1 >= 0 && s2 >= 0 && s3 >= 0 && s4 >= 0) || (s1 <= 0 && s2 <= 0 && s3 <= 0 && s4 <= 0);
    }
}
