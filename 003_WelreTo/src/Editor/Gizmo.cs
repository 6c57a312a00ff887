using System.Numerics;
using ImGuiNET;

namespace WelreTo.Editor;

/// <summary>
/// The transform gizmo shared by all viewports: where its axes, planes and ring lie on screen for
/// a pivot, and which of them the mouse is over. <see cref="Hover"/> is the part under the mouse,
/// <see cref="Active"/> the part being dragged.
/// </summary>
public sealed class Gizmo
{
    /// <summary>The gizmo's size on screen, pixels from the pivot to an axis tip.</summary>
    public const float Size = 90f;
    /// <summary>How near the mouse must be to an axis or the ring, pixels.</summary>
    public const float Reach = 8f;

    /// <summary>The handle names as the gizmo's own.</summary>
    public static class Handle
    {
        public const GizmoHandle None = GizmoHandle.None;
    }

    public GizmoHandle Hover = GizmoHandle.None;
    public GizmoHandle Active = GizmoHandle.None;

    /// <summary>The gizmo placed in one viewport: the pivot's screen point and each axis tip's.
    /// The default value is no gizmo.</summary>
    public struct Layout
    {
        public bool Valid;
        public Vector2 Center;
        public Vector2 TipX, TipY, TipZ;
        public Vector3 Pivot;
        public Matrix4x4 Orient;

        public readonly Vector2 Tip(int axis) => axis == 0 ? TipX : axis == 1 ? TipY : TipZ;
    }

    /// <summary>Places the gizmo at <paramref name="pivot"/>, its axes along the rows of
    /// <paramref name="orient"/>, in <paramref name="vp"/>'s pixels.</summary>
    public Layout Compute(Viewport vp, Vector3 pivot, Matrix4x4 orient)
    {
        var m = vp.Camera.ViewProj(vp.Aspect);
        if (!Camera.Project(m, pivot, vp.W, vp.H, out var c)) return default;
        var origin = new Vector2(vp.X, vp.Y);
        var l = new Layout { Valid = true, Center = origin + c, Pivot = pivot, Orient = orient };
        for (int i = 0; i < 3; i++)
        {
            var axis = Vector3.Normalize(Vector3.TransformNormal(i == 0 ? Vector3.UnitX : i == 1 ? Vector3.UnitY : Vector3.UnitZ, orient));
            // The screen direction of the axis, from a short step along it; an axis pointing at
            // the camera keeps a zero length and cannot be hit.
            Vector2 tip = l.Center;
            float step = MathF.Max(0.001f, vp.Camera.Ortho ? vp.Camera.OrthoHeight * 0.05f : Vector3.Distance(vp.Camera.Eye, pivot) * 0.05f);
            if (Camera.Project(m, pivot + axis * step, vp.W, vp.H, out var s))
            {
                var d = origin + s - l.Center;
                if (d.Length() > 1e-3f) tip = l.Center + Vector2.Normalize(d) * Size;
            }
            if (i == 0) l.TipX = tip; else if (i == 1) l.TipY = tip; else l.TipZ = tip;
        }
        return l;
    }

    /// <summary>The part of the gizmo at <paramref name="mouse"/> for <paramref name="tool"/>: the
    /// ring for rotation, the centre for a screen-plane move, a plane square, or an axis.</summary>
    public GizmoHandle HitTest(Viewport vp, in Layout l, Tool tool, Vector2 mouse)
    {
        if (!l.Valid || tool == Tool.Select || tool == Tool.None) return GizmoHandle.None;
        float fromCentre = Vector2.Distance(mouse, l.Center);
        if (tool == Tool.Rotate && MathF.Abs(fromCentre - Size) <= Reach) return GizmoHandle.View;
        if (fromCentre <= Reach + 2f) return GizmoHandle.View;
        if (tool != Tool.Rotate)
        {
            // The plane squares sit between two axes, from 20% to 40% of their length.
            (GizmoHandle h, int a, int b)[] planes = { (GizmoHandle.XY, 0, 1), (GizmoHandle.YZ, 1, 2), (GizmoHandle.ZX, 2, 0) };
            foreach (var (h, a, b) in planes)
            {
                Vector2 ua = (l.Tip(a) - l.Center) / Size, ub = (l.Tip(b) - l.Center) / Size;
                if (InParallelogram(mouse - l.Center, ua * Size * 0.2f, ub * Size * 0.2f, Size * 0.2f)) return h;
            }
        }
        GizmoHandle best = GizmoHandle.None;
        float bestD = Reach;
        for (int i = 0; i < 3; i++)
        {
            float d = SegmentDistance(mouse, l.Center, l.Tip(i));
            if (d < bestD) { bestD = d; best = i == 0 ? GizmoHandle.X : i == 1 ? GizmoHandle.Y : GizmoHandle.Z; }
        }
        return best;
    }

    /// <summary>Draws the gizmo as <see cref="HitTest"/> reads it: the three axes (X red, Y green,
    /// Z blue), the plane squares for a move or a scale, the ring for a rotation and the centre;
    /// the part hovered or dragged in yellow.</summary>
    public void Draw(ImDrawListPtr dl, in Layout l, Tool tool)
    {
        if (!l.Valid || tool == Tool.Select || tool == Tool.None) return;
        GizmoHandle lit = Active != GizmoHandle.None ? Active : Hover;
        uint Colour(GizmoHandle h, uint c) => h == lit ? 0xFF00E0FFu : c;
        uint[] axisColours = { 0xFF4040E0u, 0xFF40C040u, 0xFFE06040u };
        if (tool == Tool.Rotate) dl.AddCircle(l.Center, Size, Colour(GizmoHandle.View, 0xFFC0C0C0u), 64, 2f);
        else
        {
            (GizmoHandle h, int a, int b)[] planes = { (GizmoHandle.XY, 0, 1), (GizmoHandle.YZ, 1, 2), (GizmoHandle.ZX, 2, 0) };
            foreach (var (h, a, b) in planes)
            {
                Vector2 ua = (l.Tip(a) - l.Center) * 0.2f, ub = (l.Tip(b) - l.Center) * 0.2f, o = l.Center + ua + ub;
                dl.AddQuadFilled(o, o + ua, o + ua + ub, o + ub, Colour(h, axisColours[3 - a - b] & 0x80FFFFFFu));
            }
        }
        for (int i = 0; i < 3; i++)
        {
            var h = i == 0 ? GizmoHandle.X : i == 1 ? GizmoHandle.Y : GizmoHandle.Z;
            dl.AddLine(l.Center, l.Tip(i), Colour(h, axisColours[i]), 3f);
            if (tool == Tool.Scale) dl.AddRectFilled(l.Tip(i) - new Vector2(5f), l.Tip(i) + new Vector2(5f), Colour(h, axisColours[i]));
            else if (tool == Tool.Move) dl.AddCircleFilled(l.Tip(i), 6f, Colour(h, axisColours[i]));
        }
        dl.AddCircle(l.Center, Reach + 2f, Colour(GizmoHandle.View, 0xFFFFFFFFu), 16, 2f);
    }

    private static float SegmentDistance(Vector2 p, Vector2 a, Vector2 b)
    {
        var ab = b - a;
        float len = ab.LengthSquared();
        if (len < 1e-6f) return float.MaxValue;
        float t = Math.Clamp(Vector2.Dot(p - a, ab) / len, 0f, 1f);
        return Vector2.Distance(p, a + ab * t);
    }

    /// <summary>Whether <paramref name="p"/> lies in the square spanned from <paramref name="ua"/>
    /// and <paramref name="ub"/> (the corner nearest the pivot) by <paramref name="side"/> along each.</summary>
    private static bool InParallelogram(Vector2 p, Vector2 ua, Vector2 ub, float side)
    {
        Vector2 ea = ua.LengthSquared() > 1e-6f ? Vector2.Normalize(ua) : Vector2.Zero;
        Vector2 eb = ub.LengthSquared() > 1e-6f ? Vector2.Normalize(ub) : Vector2.Zero;
        float det = ea.X * eb.Y - ea.Y * eb.X;
        if (MathF.Abs(det) < 0.05f) return false;
        var q = p - ua - ub;
        float s = (q.X * eb.Y - q.Y * eb.X) / det, t = (ea.X * q.Y - ea.Y * q.X) / det;
        return s >= 0 && s <= side && t >= 0 && t <= side;
    }
}
