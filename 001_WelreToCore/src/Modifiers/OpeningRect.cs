using System.Numerics;

namespace WelreTo.Core.Modifiers;

/// <summary>A plane-space opening rectangle: origin, plane normal, extents in
/// plane coords (Left/Right along U, Bottom/Top along V), depth, and the
/// outline shape that is cut.</summary>
public sealed class OpeningRect
{
    /// <summary>Outline kind — every shape is flat in plane coords;
    /// Arch/Gothic/Segmental/Circle just change the closed outline.
    /// The default shape is the plain rectangle.</summary>
    public OpeningShape Shape = OpeningShape.Rectangle;

    public Vector3 Origin;
    public float Left, Right, Bottom, Top, Depth;
    public Vector3 Normal = Vector3.UnitY;

    /// <summary>Curve resolution of the shaped outlines, stored per rect and
    /// clamped to the shared bounds.</summary>
    public const int MinSegments = 3, MaxSegments = 96;
    public int Segments = 16;
    /// <summary>
    /// Width and Height go negative if Left &gt; Right or Bottom &gt; Top; Outline does not reorder
    /// the extents.
    /// </summary>
    public float Width => Right - Left;
    public float Height => Top - Bottom;

    /// <summary>
    /// A shallow copy is enough because every field is a value type.
    /// </summary>
    public OpeningRect Copy() => (OpeningRect)MemberwiseClone();

    /// <summary>Plane frame: normal, then u/v in the plane (v→Top).</summary>
    public (Vector3 U, Vector3 V, Vector3 N) Axes()
    {
        var n = Normal.LengthSquared() > 1e-12f ? Vector3.Normalize(Normal) : Vector3.UnitY;
        // V is world Z projected onto the plane, so Top points up on walls; when the normal is
        // almost vertical, Y is used instead.
        var v = Vector3.UnitZ - n * n.Z;
        if (v.LengthSquared() < 0.01f) v = Vector3.UnitY - n * n.Y;
        v = Vector3.Normalize(v);
        // Cross(v, n) fixes U so that (U, V, N) is a consistent frame for every normal.
        var u = Vector3.Normalize(Vector3.Cross(v, n));
        return (u, v, n);
    }

    /// <summary>World point at plane coords (x along U, y along V from the origin).</summary>
    public Vector3 At(float x, float y)
    {
        var (u, v, _) = Axes();
        return Origin + u * x + v * y;
    }

    /// <summary>The closed outline polygon (plane coords) for the current shape,
    /// starting at the bottom edge. Rectangle is exactly the four corners.</summary>
    public List<Vector2> Outline()
    {
        float l = Left, r = Right, b = Bottom, t = Top;
        float cx = (l + r) * 0.5f;
        // The stored segment count is clamped here, so out-of-range values are never saved back.
        int n = Math.Clamp(Segments, MinSegments, MaxSegments);
        var p = new List<Vector2>();
        switch (Shape)
        {
            case OpeningShape.Arch:
            {
                // Rect with a half-ellipse top spanning the width: x radius is
                // half the width, rise is at most that and the rect height.
                float rr = (r - l) * 0.5f, m = Math.Min(rr, t - b), aTop = t - m;
                p.Add(new Vector2(l, b));
                p.Add(new Vector2(r, b));
                // The side point is added only when there is a straight run below the springing
                // line, so no duplicate vertex is made when the arch fills the rect.
                if (aTop > b + 1e-4f) p.Add(new Vector2(r, aTop)); // straight side segment
                for (int i = 1; i < n; i++)
                {
                    // Angles run from 0 to π without the endpoints, which are the side points
                    // already added.
                    float th = MathF.PI * i / n;
                    p.Add(new Vector2(cx + rr * MathF.Cos(th), aTop + m * MathF.Sin(th)));
                }
                if (aTop > b + 1e-4f) p.Add(new Vector2(l, aTop));
                break;
            }
            case OpeningShape.Gothic:
            {
                // Lancet: two arcs of radius = width meeting at the apex
                // (rise = width·√3/2), squashed vertically to fit the height.
                float W = r - l, sqrt3o2 = W * 0.8660254f;
                // scaleY < 1 squashes the arcs vertically when the rect is shorter than the full
                // rise; taller rects keep true arcs with a straight run below.
                float scaleY = MathF.Min(1f, (t - b) / sqrt3o2), a = t - sqrt3o2 * scaleY;
                // Each half gets at least two steps, and the apex is added separately between the
                // two halves.
                int half = Math.Max(2, n / 2);
                p.Add(new Vector2(l, b));
                p.Add(new Vector2(r, b));
                if (a > b + 1e-4f) p.Add(new Vector2(r, a));
                for (int i = 1; i < half; i++) // right side up to the apex
                {
                    float th = MathF.PI / 3f * i / half;
                    // The right arc is centred on the left edge, and the left arc on the right
                    // edge.
                    p.Add(new Vector2(l + W * MathF.Cos(th), a + W * MathF.Sin(th) * scaleY));
                }
                p.Add(new Vector2(cx, a + sqrt3o2 * scaleY));
                for (int i = 1; i < half; i++) // apex→left edge
                {
                    float th = 2 * MathF.PI / 3 + MathF.PI / 3f * i / half;
                    p.Add(new Vector2(r + W * MathF.Cos(th), a + W * MathF.Sin(th) * scaleY));
                }
                if (a > b + 1e-4f) p.Add(new Vector2(l, a));
                break;
            }
            case OpeningShape.Segmental:
            {
                // Shallow flattened arch: given half-span w and rise h, the circle
                // through both springing points and the apex has radius
                // (w²+h²)/(2h); its centre sits below the rect top by that radius.
                float W = (r - l) * 0.5f, h = MathF.Min((r - l) * 0.2f, (t - b) * 0.5f), aTop = t - h;
                // For half span 1 and rise 0.4 the radius is (1+0.16)/0.8 = 1.45.
                float rr = (W * W + h * h) / (2f * h), rccy = t - rr;
                float th0 = MathF.Atan2(aTop - rccy, W);
                p.Add(new Vector2(l, b));
                p.Add(new Vector2(r, b));
                p.Add(new Vector2(r, aTop));
                for (int i = 1; i < n; i++)
                {
                    // The arc runs from th0 to π-th0, so the end points fall on the springing
                    // points at aTop.
                    float th = th0 + (MathF.PI - 2f * th0) * i / n;
                    p.Add(new Vector2(cx + rr * MathF.Cos(th), rccy + rr * MathF.Sin(th)));
                }
                p.Add(new Vector2(l, aTop)); // closes back up the left side
                break;
            }
            case OpeningShape.Circle:
            {
                // Ellipse inscribed in the rect, starting at the bottom (-π/2).
                float rx = (r - l) * 0.5f, ry = (t - b) * 0.5f, cy = (b + t) * 0.5f;
                // Ellipses use at least six points whatever the clamped segment count.
                n = Math.Max(n, 6);
                for (int i = 0; i < n; i++)
                {
                    float th = -MathF.PI * 0.5f + 2f * MathF.PI * i / n;
                    p.Add(new Vector2(cx + rx * MathF.Cos(th), cy + ry * MathF.Sin(th)));
                }
                break;
            }
            default: // Rectangle
                p.Add(new Vector2(l, b));
                p.Add(new Vector2(r, b));
                p.Add(new Vector2(r, t));
                p.Add(new Vector2(l, t));
                break;
        }
        return p;
    }
}
