using System;
using System.Numerics;
using ImGuiNET;
using WelreTo.Editor;

namespace WelreTo.UI;

/// <summary>
/// Colours. Graphite, with one orange.
/// A styling switch swaps the whole palette.
/// </summary>
public static partial class Theme
{
    public static UiMode Mode { get; private set; } = UiMode.Blender;
    public static bool IsBlender => Mode == UiMode.Blender;

    public static Vector4 Panel, PanelDark, Field, Button, ButtonHover,
        ToggleOn, ToggleOnHover, ToggleOnText, Text, TextDim, Rollout,
        Gold, SelectWire, ActiveWire;

    public static readonly Vector4 NeonOrange = Rgb(242, 107, 29);
    public static readonly Vector4 NeonGreen = Rgb(79, 214, 106);
    public static readonly Vector4 NeonBlack = Rgb(8, 9, 11);
    /// <summary>Hovered items ease towards 1, not straight across.</summary>
    private static readonly System.Collections.Generic.Dictionary<uint, float> hoverEase = new();

    public static bool Neon { get; private set; }

    private static Vector4 Rgb(int r, int g, int b, float a = 1f)
        => new(r / 255f, g / 255f, b / 255f, a);

    public static void Apply(UiMode mode, bool neon = false)
    {
        Mode = mode;
        Neon = neon;
        if (mode == UiMode.Blender) ApplyBlender(); else ApplyMax();
        // Neon is applied after the base palette so it overrides only what it sets.
        if (neon) ApplyNeon();
    }

    /// <summary>How lit an item should be, easing between 0 and 1.</summary>
    public static float Ease(uint id, bool on)
    {
        float v = hoverEase.TryGetValue(id, out var x) ? x : 0f;
        // Frame time is capped at 0.05 s so a stall does not snap the glow fully on in one step.
        float dt = MathF.Min(ImGui.GetIO().DeltaTime, 0.05f);
        // Exponential approach at rate 14 per second: one 1/60 s frame moves about 21% of the
        // remaining gap.
        v += ((on ? 1f : 0f) - v) * (1f - MathF.Exp(-dt * 14f));
        // Entries that have faded out are dropped, so only lit or recently lit ids are kept.
        if (v < 0.004f && !on) hoverEase.Remove(id); else hoverEase[id] = v;
        // A hard cap bounds the table if ids keep changing; clearing only restarts fades from
        // zero.
        if (hoverEase.Count > 4000) hoverEase.Clear();
        return v;
    }

    /// <summary>Draws the neon outline around the item just submitted this frame.</summary>
    /// <param name="on">The item is active: a step, a toggle that is set, a pressed button.</param>
    public static void Glow(bool on = false)
    {
        if (!Neon) return;
        var min = ImGui.GetItemRectMin();
        var max = ImGui.GetItemRectMax();
        // Skips slivers and off-screen items before touching the ease table.
        if (max.X - min.X < 2f || !ImGui.IsRectVisible(min, max)) return;

        float h = Ease(ImGui.GetItemID(), ImGui.IsItemHovered());
        if (h <= 0.01f) return;

        var dl = ImGui.GetWindowDrawList();
        var col = on
            ? new Vector4(1f, 1f, 1f, 0.35f * h)
            : new Vector4(NeonOrange.X, NeonOrange.Y, NeonOrange.Z, 0.6f * h);
        dl.AddRect(min, max, ImGui.ColorConvertFloat4ToU32(col), ImGui.GetStyle().FrameRounding);
    }

    /// <summary>A thin orange accent line, horizontal or vertical.</summary>
    public static void AccentLine(ImGuiNET.ImDrawListPtr dl, Vector2 a, Vector2 b,
                                  float thickness = 1f, float alpha = 1f)
    {
        var col = NeonOrange;
        col.W = alpha * 0.8f;
        // Nearly equal X ends count as vertical; thickness then extends right rather than down.
        bool vertical = MathF.Abs(b.X - a.X) < 0.5f;
        dl.AddRectFilled(a,
            vertical ? new Vector2(a.X + thickness, b.Y) : new Vector2(b.X, a.Y + thickness),
            ImGui.ColorConvertFloat4ToU32(col));
    }

    public static (Vector4 top, Vector4 bottom) ViewportBackground(bool ortho)
    {
        if (Neon) return (Rgb(26, 29, 34), Rgb(12, 13, 16));
        if (IsBlender) return (Rgb(46, 51, 59), Rgb(34, 38, 44));
        // Perspective gets a gradient; orthographic views in this mode use one flat grey.
        if (!ortho) return (new Vector4(0.42f, 0.42f, 0.42f, 1), new Vector4(0.17f, 0.17f, 0.17f, 1));
        return (new Vector4(0.47f, 0.47f, 0.47f, 1), new Vector4(0.47f, 0.47f, 0.47f, 1));
    }

    /// <summary>A toggle that stays lit when on.</summary>
    public static bool Toggle(string label, bool on, Vector2 size = default)
    {
        if (on)
        {
            ImGui.PushStyleColor(ImGuiCol.Button, ToggleOn);
            ImGui.PushStyleColor(ImGuiCol.ButtonHovered, ToggleOnHover);
            ImGui.PushStyleColor(ImGuiCol.Text, ToggleOnText);
        }
        bool pressed = ImGui.Button(label, size);
        // Pops only the three colours pushed above, keeping the ImGui style stack balanced.
        if (on) ImGui.PopStyleColor(3);
        Glow(on);
        return pressed;
    }

    /// <summary>Tooltip, after a short hover delay.</summary>
    public static void Tip(string text)
    {
        if (ImGui.IsItemHovered(ImGuiHoveredFlags.DelayShort))
            Ui.SetTooltip(text);
    }
}
