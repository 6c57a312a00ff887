/*
 * Draws the sculpt-mode overlay: a brush ring on the hovered surface, plus a floating tool window
 * pinned near the active viewport's top-left corner. The window edits the shared Sculpt settings
 * in place through refs and toggles, so there is no separate apply step. Whole-mesh smoothing runs
 * inside Do under a named label and ensures a sculpt session exists before using it. The panel
 * turns sculpt mode off itself when no object is current.
 */
using System;
using System.Numerics;
using ImGuiNET;
using WelreTo;
using WelreTo.Core;
using WelreTo.Core.Scenes;
using WelreTo.UI;

namespace WelreTo.Editor;

public sealed partial class EditorApp : IDisposable, Core.Addons.IAddonHost
{
    //  The editor-wide find-action key.
    private string SearchKey => BlenderKeymap ? "F3" : "X";

    //  ---- sculpt ----------------------------------------------------------------

    /// The cursor circle belongs on the surface the brush will actually touch -
    /// mirrored copies included when symmetry is on, so you can see where both
    /// sides are going to land.
    private void SculptCursorLines()
    {
        // Nothing is drawn unless sculpting is on, the pointer hit the surface and an object is
        // current; the pattern also binds that object as o.
        if (!SculptMode || !sculptHover.Hit || Current is not { } o) return;
        // Holding Ctrl flips the Invert setting, so the ring shows the effective direction: blue
        // when exactly one of the two is on, orange otherwise.
        var ring = Sculpt.Invert ^ Input.Ctrl
            ? new Vector4(0.45f, 0.75f, 1f, 1f) : new Vector4(0.95f, 0.42f, 0.11f, 1f);
        Circle(sculptHover.P, sculptHover.N, sculptHover.R, ring);
        if (Sculpt.SymX || Sculpt.SymY || Sculpt.SymZ) {
            // Mirroring is done in object space: point and normal go to local coordinates, each
            // enabled axis is negated, and the result goes back to world. With SymX, local (0.3,
            // 1, 0) becomes (-0.3, 1, 0). The mirrored ring keeps the radius and uses 60% of the
            // colour, alpha included.
            Matrix4x4.Invert(o.World, out var inv);
            var lp = Vector3.Transform(sculptHover.P, inv);
            var ln = Vector3.TransformNormal(sculptHover.N, inv);
            var s = new Vector3(Sculpt.SymX ? -1 : 1, Sculpt.SymY ? -1 : 1, Sculpt.SymZ ? -1 : 1);
            Circle(Vector3.Transform(lp * s, o.World),
                Vector3.Normalize(Vector3.TransformNormal(ln * s, o.World)),
                sculptHover.R, ring * 0.6f);
        }
    }

    private void DrawSculptPanel()
    {
        if (!SculptMode) return;
        var o = Current;
        if (o is null) { SculptMode = false; return; }
        var v = Viewports[ActiveViewport];
        ImGui.SetNextWindowPos(new Vector2(v.X + 8, v.Y + 40));
        ImGui.SetNextWindowBgAlpha(0.9f);
        ImGui.Begin("##sculpt", ImGuiWindowFlags.NoDecoration | ImGuiWindowFlags.AlwaysAutoResize
            | ImGuiWindowFlags.NoMove | ImGuiWindowFlags.NoSavedSettings
            | ImGuiWindowFlags.NoFocusOnAppearing);
        Ui.Label("SCULPT", Theme.Gold);
        var brushSz = new Vector2(74, 26);
        for (int k = 0; k < SculptBrushes.Length; k++) {
            var (b, name, tip) = SculptBrushes[k];
            // Odd indices join the previous button's line, giving a two-column grid.
            if (k % 2 == 1) ImGui.SameLine(0, 4);
            if (Theme.Toggle(name, Sculpt.Brush == b, brushSz)) Sculpt.Brush = b;
            Theme.Tip(tip);
        }
        ImGui.Spacing();
        //  Strength and falloff are both the shape of a brush stamp. Strength is
        //  how deep it cuts; falloff is how soft the rim is.
        ImGui.SetNextItemWidth(152);
        // Drag speed is 1% of the current radius plus a small floor, so a 2 m brush moves 0.02 per
        // step and a tiny brush still moves.
        ImGui.DragFloat("##srad", ref Sculpt.Radius, Sculpt.Radius * 0.01f + 0.0005f, 0.002f, 50f, "Radius %.3f m");
        Theme.Tip("[ and ] change it while sculpting");
        ImGui.SetNextItemWidth(152);
        ImGui.SliderFloat("##sstr", ref Sculpt.Strength, 0.01f, 1f, "Strength %.2f");
        ImGui.SetNextItemWidth(152);
        ImGui.SliderFloat("##sfall", ref Sculpt.Falloff, 0f, 1f, "Softness %.2f");
        ImGui.Checkbox("Invert (Ctrl)", ref Sculpt.Invert);
        Ui.Label("Symmetry", Theme.TextDim);
        var axBtn = new Vector2(48, 0);
        if (Theme.Toggle("X##ssx", Sculpt.SymX, axBtn)) Sculpt.SymX = !Sculpt.SymX;
        ImGui.SameLine(0, 4);
        if (Theme.Toggle("Y##ssy", Sculpt.SymY, axBtn)) Sculpt.SymY = !Sculpt.SymY;
        ImGui.SameLine(0, 4);
        if (Theme.Toggle("Z##ssz", Sculpt.SymZ, axBtn)) Sculpt.SymZ = !Sculpt.SymZ;
        Ui.Label("Whole mesh", Theme.TextDim);
        if (ImGui.Button("Smooth all", new Vector2(74, 0))) SculptWhole(o, false);
        ImGui.SameLine(0, 4);
        if (ImGui.Button("Relax all", new Vector2(74, 0))) SculptWhole(o, true);
        Theme.Tip("Five passes over the whole mesh (open borders stay put). Relax keeps the shape.");
        Ui.TextDisabled($"{o.Mesh.Verts.Count:N0} verts");
        if (ImGui.Button("Exit sculpt", new Vector2(152, 0))) ToggleSculptMode();
        ImGui.End();
    }

    private void SculptWhole(SceneObject o, bool relax)
    {
        Do(relax ? "Relax all" : "Smooth all", () => {
            EnsureSculptSession(o);
            // Five passes at 0.5; the mesh is then validated and passed to the usual post-dab
            // handling.
            sculptSession!.SmoothAll(5, 0.5f, relax);
            o.Mesh.Validate();
            AfterDab(o);
        });
    }

    private void OpenSearch() { searchOpen = true; searchFocus = true; searchText = ""; searchIndex = 0; }
}
