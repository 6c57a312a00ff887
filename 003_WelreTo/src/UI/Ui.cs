/*
 * ViewCube draws a navigation cube in a viewport's top-right corner and turns clicks on it into a
 * ViewKind. Draw and HitTest both go through Visible and P, so a face is picked exactly where it
 * is painted. Ui holds fonts that are assigned elsewhere, and pushes the label font only when
 * HasLabelFont is set. It routes ImGui text calls through E so percent signs stay literal, and
 * draws the logo.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using ImGuiNET;
using WelreTo.Editor;

namespace WelreTo.UI;

/// <summary>
/// The viewport navigation cube. Drawn and hit-tested with the same projection, so
/// they can never disagree about which face is under the mouse.
/// </summary>
public static class ViewCube
{
    /// <summary>
    /// The cube's centre sits 54.2 px in from the viewport's right and top edges.
    /// </summary>
    private static Vector2 Centre(Viewport vp) => new Vector2(vp.X + vp.W - 46.2f - 8, vp.Y + 46.2f + 8);
    /// <summary>
    /// Pixels per cube unit; face corners lie at ±1 along each axis, so a face spans up to 44 px.
    /// </summary>
    private const float R = 22;

    private static Vector2 P(Viewport vp, Vector3 p)
    {
        var c = Centre(vp); var cam = vp.Camera;
        // Orthographic projection onto the camera's right and up axes; y is negated because screen
        // y grows downward.
        return c + new Vector2(Vector3.Dot(p, cam.Right), -Vector3.Dot(p, cam.CamUp)) * R;
    }

    private struct FaceDef { public Vector3 N; public string Label; public ViewKind View; }
    /// <summary>
    /// Z is up and the front face looks along -Y.
    /// </summary>
    private static readonly FaceDef[] faces =
    {
        new() { N = Vector3.UnitZ, Label = "TOP", View = ViewKind.Top },
        new() { N = -Vector3.UnitZ, Label = "BOTTOM", View = ViewKind.Bottom },
        new() { N = -Vector3.UnitY, Label = "FRONT", View = ViewKind.Front },
        new() { N = Vector3.UnitY, Label = "BACK", View = ViewKind.Back },
        new() { N = Vector3.UnitX, Label = "RIGHT", View = ViewKind.Right },
        new() { N = -Vector3.UnitX, Label = "LEFT", View = ViewKind.Left },
    };

    private static IEnumerable<(FaceDef f, Vector2[] q, float z)> Visible(Viewport vp)
    {
        var fwd = vp.Camera.Forward;
        foreach (var f in faces)
        {
            // Keeps only faces whose normal points against the camera's forward vector, and also
            // drops faces that are nearly edge-on.
            if (Vector3.Dot(f.N, fwd) > -0.02f) continue;
            // The two unit axes u and v span the face: an X normal gives Y,Z; a Y normal gives
            // X,Z; a Z normal gives X,Y.
            int big = MathF.Abs(f.N.X) > 0.5f ? 0 : MathF.Abs(f.N.Y) > 0.5f ? 1 : 2;
            var u = big == 0 ? Vector3.UnitY : Vector3.UnitX;
            var v = big == 2 ? Vector3.UnitY : Vector3.UnitZ;
            var quad = new[]
            {
                P(vp, f.N + u + v), P(vp, f.N - u + v),
                P(vp, f.N - u - v), P(vp, f.N + u - v),
            };
            // z runs up to 1 for a face seen head-on.
            yield return (f, quad, -Vector3.Dot(f.N, fwd));
        }
    }

    public static void Draw(ImDrawListPtr dl, Viewport vp)
    {
        // Compass ring
        var ring = new Vector2[49];
        // 49 points, so the last one repeats the first and closes the ring, drawn at radius 1.9
        // just below the cube.
        for (int i = 0; i <= 48; i++)
        {
            float a = MathF.PI * 2 * i / 48;
            ring[i] = P(vp, new Vector3(MathF.Cos(a) * 1.9f, MathF.Sin(a) * 1.9f, -1.05f));
        }
        uint ringCol = ImGui.ColorConvertFloat4ToU32(new Vector4(0.82f, 0.82f, 0.82f, 0.45f));
        for (int i = 0; i < 48; i++) dl.AddLine(ring[i], ring[i + 1], ringCol, 3.5f);
        var n = P(vp, new Vector3(0, 2.3f, -1.05f));
        dl.AddText(n - new Vector2(4, 7), ringCol, "N");

        var mouse = ImGui.GetIO().MousePos;
        // Faces are drawn from least to most frontal, so the frontal face paints on top.
        foreach (var (f, q, z) in Visible(vp).OrderBy(x => x.z))
        {
            bool hover = InQuad(mouse, q);
            // For example, z = 1 gives shade 0.9, while a barely visible face gets about 0.56.
            float shade = 0.55f + 0.35f * z;
            var col = hover ? new Vector4(0.62f, 0.78f, 0.96f, 0.95f) : new Vector4(shade, shade, shade, 0.92f);
            dl.AddQuadFilled(q[0], q[1], q[2], q[3], ImGui.ColorConvertFloat4ToU32(col));
            dl.AddQuad(q[0], q[1], q[2], q[3], 0xFF404040u, 1);
            // Oblique faces with z up to 0.3 get no label.
            if (z > 0.3f)
            {
                var c = (q[0] + q[1] + q[2] + q[3]) / 4;
                var sz = ImGui.CalcTextSize(f.Label) * 0.8f;
                dl.AddText(ImGui.GetFont(), ImGui.GetFontSize() * 0.75f, c - sz / 2,
                    0xFF262626u, f.Label);
            }
        }
    }

    private static bool InQuad(Vector2 p, Vector2[] q)
    {
        // The sign of the 2D cross product tells which side of edge o→e the point f lies on.
        static float Cr(Vector2 o, Vector2 e, Vector2 f) => (e.X - o.X) * (f.Y - o.Y) - (e.Y - o.Y) * (f.X - o.X);
        float a = Cr(q[0], q[1], p), b = Cr(q[1], q[2], p), c = Cr(q[2], q[3], p), d = Cr(q[3], q[0], p);
        // Inside when p is on the same side of all four edges, for either winding; points exactly
        // on an edge count as inside.
        return (a >= 0 && b >= 0 && c >= 0 && d >= 0) || (a <= 0 && b <= 0 && c <= 0 && d <= 0);
    }

    /// <summary>
    /// A quick radius check around the centre, without projecting any faces.
    /// </summary>
    public static bool InArea(Viewport vp, Vector2 mouse)
        => Vector2.Distance(mouse, Centre(vp)) <= 52.8f;

    public static bool HitTest(Viewport vp, Vector2 mouse, out ViewKind kind)
    {
        kind = ViewKind.Perspective;
        if (Vector2.Distance(mouse, Centre(vp)) > 52.8f) return false;
        // Most frontal first, so where quads overlap the face drawn on top wins.
        foreach (var (f, q, z) in Visible(vp).OrderByDescending(x => x.z))
            if (InQuad(mouse, q)) { kind = f.View; return true; }
        return false;
    }
}

/// <summary>
/// Thin wrappers over the raw ImGui bindings that keep literal percent signs
/// from being read as format patterns.
/// </summary>
public static class Ui
{
    /// <summary>
    /// Set elsewhere; they are used only when the matching Has flag is true.
    /// </summary>
    public static ImFontPtr LabelFont, BrandFont, HeaderFont, SubHeaderFont, TileFont, CaptionFont, CaptionSubFont;
    public static bool HasCaptionFont;
    public static bool HasLabelFont;

    /// <summary>
    /// ImGui parses every string it is given as a format pattern, so any literal
    /// percent sign has to be doubled.
    /// </summary>
    private static string E(string s) => string.IsNullOrEmpty(s) ? "" : s.Replace("%", "%%");

    /// <summary>A collapsing header in the label font.</summary>
    public static bool Header(string label, ImGuiTreeNodeFlags flags = 0)
    {
        if (HasLabelFont) ImGui.PushFont(LabelFont);
        bool open = ImGui.CollapsingHeader(label, flags);
        if (HasLabelFont) ImGui.PopFont();
        return open;
    }

    /// <summary>
    /// With the ref overload, ImGui shows a close button and sets visible to false when it is
    /// clicked.
    /// </summary>
    public static bool Header(string label, ref bool visible, ImGuiTreeNodeFlags flags = 0)
    {
        if (HasLabelFont) ImGui.PushFont(LabelFont);
        bool open = ImGui.CollapsingHeader(label, ref visible, flags);
        if (HasLabelFont) ImGui.PopFont();
        return open;
    }

    /// <summary>The brandmark, drawn so it reads on the toolbar.</summary>
    public static void DrawLogo(ImDrawListPtr dl, System.Numerics.Vector2 at, float size, bool dots = true)
    {
        // Converts 0xRRGGBB into ImGui's packed colour with full alpha.
        uint C(uint rgb) { return ImGui.ColorConvertFloat4ToU32(new System.Numerics.Vector4(((rgb >> 16) & 255) / 255f, ((rgb >> 8) & 255) / 255f, (rgb & 255) / 255f, 1)); }
        // Scales a 1024-unit design grid; for size 32, s = 0.03125 and (425, 102) maps to at +
        // (13.3, 3.2).
        float s = size / 1024f;
        System.Numerics.Vector2 P(float x, float y) => at + new System.Numerics.Vector2(x * s, y * s);
        var c = P(425, 102); var e = P(660, 102); var a = P(598, 368);
        var f = P(823, 266); var center = P(823, 470); var i = P(660, 634);
        var k = P(425, 634); var l = P(200, 921);
        dl.AddTriangleFilled(P(200, 102), c, l, C(0x1FB5A3));
        dl.AddTriangleFilled(c, P(425, 921), l, C(0x1B8579));
        // The last six triangles all share point a and fan around it.
        dl.AddTriangleFilled(c, e, a, C(0xF26B1D));
        dl.AddTriangleFilled(e, f, a, C(0xBA551C));
        dl.AddTriangleFilled(f, center, a, C(0xF26B1D));
        dl.AddTriangleFilled(center, i, a, C(0xBA551C));
        dl.AddTriangleFilled(i, k, a, C(0xF26B1D));
        dl.AddTriangleFilled(k, c, a, C(0x8D441B));
        if (!dots) return;
        uint dark = C(0x121418);
        // Line width and dot radius have floors of 1 and 1.2 px so the details survive tiny sizes.
        float sw = MathF.Max(1f, 14 * s);
        foreach (var (p1, p2) in new[] { (c, l), (c, a), (e, a), (f, a), (center, a), (i, a), (k, a) })
            dl.AddLine(p1, p2, dark, sw);
        float r = MathF.Max(1.2f, 24 * s);
        foreach (var t in new[] { c, l, f, i })
            dl.AddCircleFilled(t, r, C(0xEEF0F2));
    }

    /// <summary>The small recessed label the reference gives every control.</summary>
    public static void Label(string s, Vector4? colour = null)
    {
        if (HasLabelFont) ImGui.PushFont(LabelFont);
        // Only the coloured path needs escaping; TextUnformatted does no format parsing, and a
        // null string becomes empty.
        if (colour is { } c) ImGui.TextColored(c, E(s));
        else ImGui.TextUnformatted(s ?? "");
        if (HasLabelFont) ImGui.PopFont();
    }

    /// <summary>
    /// Each wrapper escapes through E before handing the text to ImGui.
    /// </summary>
    public static void Text(string s) => ImGui.Text(E(s));
    public static void Heading(string s) => ImGui.TextColored(Theme.Text, E(s));
    public static void TextColored(Vector4 c, string s) => ImGui.TextColored(c, E(s));
    public static void TextDisabled(string s) => ImGui.TextDisabled(E(s));
    public static void TextWrapped(string s) => ImGui.TextWrapped(E(s));
    public static void SetTooltip(string s) => ImGui.SetTooltip(E(s));
}
