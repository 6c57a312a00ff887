using System.Numerics;
using ImGuiNET;
using WelreTo.Core.Mesh;
using WelreTo.Core.Scenes;
using WelreTo.UI;

namespace WelreTo.Editor;

// Parts of the frame the frame loop draws each time: the ground grid, the splat clouds, the
// viewport labels, the panel splitters, the timeline strip, the command search, the small
// dialogs and the tutorial captions.
public sealed partial class EditorApp
{
    static readonly string[] ViewNamesByIndex = { "Top", "Front", "Left", "Perspective" };

    /// <summary>The ground grid on z = 0 around the camera's target: a line every grid step, a
    /// brighter one every ten, and the X and Y axes in red and green.</summary>
    private void DrawGrid(Viewport vp)
    {
        var cam = vp.Camera;
        float step = MathF.Max(GridStep, 0.01f);
        float reach = cam.Ortho ? cam.OrthoHeight * MathF.Max(1f, vp.Aspect) : MathF.Max(cam.Distance * 2.5f, 10f);
        // Coarser steps far away, so the grid never holds more than about 200 lines a side.
        while (reach / step > 100f) step *= 10f;
        var c = new Vector2(MathF.Round(cam.Target.X / step) * step, MathF.Round(cam.Target.Y / step) * step);
        int n = (int)MathF.Ceiling(reach / step);
        var minor = new Vector4(0.5f, 0.5f, 0.5f, 0.25f);
        var major = new Vector4(0.6f, 0.6f, 0.6f, 0.5f);
        for (int i = -n; i <= n; i++)
        {
            float x = c.X + i * step, y = c.Y + i * step;
            bool mx = MathF.Abs(MathF.IEEERemainder(x, step * 10f)) < step * 0.01f;
            bool my = MathF.Abs(MathF.IEEERemainder(y, step * 10f)) < step * 0.01f;
            if (MathF.Abs(x) > step * 0.01f) lines.Line(new Vector3(x, c.Y - reach, 0), new Vector3(x, c.Y + reach, 0), mx ? major : minor);
            if (MathF.Abs(y) > step * 0.01f) lines.Line(new Vector3(c.X - reach, y, 0), new Vector3(c.X + reach, y, 0), my ? major : minor);
        }
        lines.Line(new Vector3(c.X - reach, 0, 0), new Vector3(c.X + reach, 0, 0), new Vector4(0.9f, 0.25f, 0.25f, 0.8f));
        lines.Line(new Vector3(0, c.Y - reach, 0), new Vector3(0, c.Y + reach, 0), new Vector4(0.35f, 0.85f, 0.3f, 0.8f));
    }

    /// <summary>The splat clouds gathered for this view, drawn after the image pass. The splat
    /// renderer is made with the first scan drawn; where its shader fails, as the clouds' does,
    /// scans are not drawn.</summary>
    private void DrawSplats(Viewport vp)
    {
        if (splatDraws.Count == 0 || splatsFailed) return;
        try { splats ??= new WelreTo.Rendering.SplatRenderer(gpu.Device); }
        catch { splatsFailed = true; splatDraws.Clear(); return; }
        var cam = vp.Camera;
        int index = Array.IndexOf(Viewports, vp);
        foreach (var o in splatDraws)
            splats.Draw(o, cam.View, cam.Projection(vp.Aspect), index, vp.W, vp.H, cam.Ortho, cam.Near);
        splatDraws.Clear();
    }

    /// <summary>In vertex mode, a tick at each point of the edited object in this view, the
    /// selected ones red; over 60 000 points every n-th, so the ticks still cover the whole mesh.
    /// The count drawn goes into <see cref="vertexTicksDrawn"/>.</summary>
    private void VertexTicks(ImDrawListPtr dl, Viewport vp)
    {
        if (vp == Viewports[ActiveViewport]) vertexTicksDrawn = 0;
        var o = Current;
        if (Level != SubObject.Vertex || o?.Mesh == null || o.Hidden) return;
        var sp = ScreenVerts(vp, o);
        var sel = SubSel(o).Verts;
        int step = sp.P.Length / 60000 + 1, n = 0;
        for (int v = 0; v < sp.P.Length; v += step)
        {
            var q = sp.P[v];
            if (!sp.Ok[v] || q.X < 0 || q.Y < 0 || q.X > vp.W || q.Y > vp.H) continue;
            var p = new Vector2(vp.X + q.X, vp.Y + q.Y);
            dl.AddRectFilled(p - new Vector2(1.5f), p + new Vector2(1.5f), sel.Contains(v) ? 0xFF2020FFu : 0xFFFF8040u);
            n++;
        }
        if (vp == Viewports[ActiveViewport]) vertexTicksDrawn = n;
    }

    /// <summary>Each visible view's name in its top-left corner.</summary>
    private void DrawViewportLabels()
    {
        var dl = ImGui.GetBackgroundDrawList();
        for (int i = 0; i < Viewports.Length; i++)
        {
            if (Maximized && i != ActiveViewport) continue;
            var vp = Viewports[i];
            string name = vp.Camera.Ortho || i < 3 ? ViewNamesByIndex[Math.Min(i, 3)] : "Perspective";
            if (i == 3 && vp.Camera.Ortho) name = "User";
            uint col = i == ActiveViewport ? 0xFF40C0FFu : 0xC0FFFFFFu;
            dl.AddText(new Vector2(vp.X + 8, vp.Y + 6), col, $"[{name}] {vp.Shading}");
        }
    }

    /// <summary>The draggable edges between the explorer, the views and the properties panel.</summary>
    private void DrawSplitters()
    {
        float y0 = menuH + toolbarH, y1 = gpu.Height - statusH;
        void Splitter(string id, float x, ref float width, float sign)
        {
            ImGui.SetNextWindowPos(new Vector2(x - 3, y0));
            ImGui.SetNextWindowSize(new Vector2(6, MathF.Max(1, y1 - y0)));
            // As in HSplitter: without a smaller minimum ImGui widens the window to 32 px, over the panel's tabs.
            ImGui.PushStyleVar(ImGuiStyleVar.WindowPadding, Vector2.Zero); ImGui.PushStyleVar(ImGuiStyleVar.WindowMinSize, new Vector2(1, 1));
            ImGui.Begin(id, ImGuiWindowFlags.NoDecoration | ImGuiWindowFlags.NoBackground | ImGuiWindowFlags.NoSavedSettings | ImGuiWindowFlags.NoFocusOnAppearing | ImGuiWindowFlags.NoNav);
            ImGui.InvisibleButton(id + "b", new Vector2(6, MathF.Max(1, y1 - y0)));
            if (ImGui.IsItemHovered() || ImGui.IsItemActive()) ImGui.SetMouseCursor(ImGuiMouseCursor.ResizeEW);
            if (ImGui.IsItemActive()) { splitDragging = true; width = Math.Clamp(width + sign * ImGui.GetIO().MouseDelta.X, 160f, gpu.Width * 0.45f); }
            else if (ImGui.IsItemDeactivated()) splitDragging = false;
            ImGui.End(); ImGui.PopStyleVar(2);
        }
        if (ShowExplorer) Splitter("##split_l", explorerW, ref explorerW, 1f);
        if (ShowPanel) Splitter("##split_r", gpu.Width - panelW, ref panelW, -1f);
    }

    /// <summary>The timeline strip under the views: play, the frame slider, the range and the camera key.</summary>
    private void DrawTimeline()
    {
        if (!TimelineOpen) return;
        float x0 = ShowExplorer ? explorerW : 0, x1 = gpu.Width - (ShowPanel ? panelW : 0);
        ImGui.SetNextWindowPos(new Vector2(x0, gpu.Height - statusH - TimelineH));
        ImGui.SetNextWindowSize(new Vector2(MathF.Max(100, x1 - x0), TimelineH));
        if (ImGui.Begin("##timeline", ImGuiWindowFlags.NoDecoration | ImGuiWindowFlags.NoSavedSettings))
        {
            if (ImGui.Button(AnimPlaying ? "Pause" : "Play")) AnimPlaying = !AnimPlaying;
            ImGui.SameLine();
            if (ImGui.Button("|<")) SetFrame(Anim.Start);
            ImGui.SameLine();
            if (ImGui.Button("Key camera")) KeyCamera();
            ImGui.SameLine();
            int s = Anim.Start, e = Anim.End;
            ImGui.SetNextItemWidth(70); if (ImGui.InputInt("##tl_s", ref s)) Anim.Start = Math.Min(s, Anim.End - 1);
            ImGui.SameLine();
            ImGui.SetNextItemWidth(70); if (ImGui.InputInt("##tl_e", ref e)) Anim.End = Math.Max(e, Anim.Start + 1);
            float f = CurrentFrame;
            ImGui.SetNextItemWidth(-1);
            if (ImGui.SliderFloat("##tl_f", ref f, Anim.Start, Anim.End, "frame %.0f")) { AnimPlaying = false; SetFrame(MathF.Round(f)); }
        }
        ImGui.End();
    }

    /// <summary>The command search (F3 / Space): type to filter every command, Enter or a click runs it.</summary>
    private void DrawSearch()
    {
        if (!searchOpen) return;
        ImGui.SetNextWindowPos(new Vector2(gpu.Width * 0.5f, menuH + toolbarH + 40), ImGuiCond.Always, new Vector2(0.5f, 0));
        ImGui.SetNextWindowSize(new Vector2(460, 0));
        if (ImGui.Begin("Search##cmdsearch", ref searchOpen, ImGuiWindowFlags.NoCollapse | ImGuiWindowFlags.NoSavedSettings))
        {
            if (searchFocus) { ImGui.SetKeyboardFocusHere(); searchFocus = false; }
            ImGui.SetNextItemWidth(-1);
            ImGui.InputText("##search_text", ref searchText, 128);
            var hits = Commands().Where(c => (c.Available == null || SafeBool(c.Available))
                && (searchText.Length == 0 || c.Label.Contains(searchText, StringComparison.OrdinalIgnoreCase) || c.Menu.Contains(searchText, StringComparison.OrdinalIgnoreCase)))
                .Take(14).ToList();
            searchIndex = hits.Count == 0 ? 0 : Math.Clamp(searchIndex, 0, hits.Count - 1);
            if (ImGui.IsKeyPressed(ImGuiKey.DownArrow)) searchIndex = Math.Min(searchIndex + 1, Math.Max(0, hits.Count - 1));
            if (ImGui.IsKeyPressed(ImGuiKey.UpArrow)) searchIndex = Math.Max(searchIndex - 1, 0);
            Command? run = null;
            for (int i = 0; i < hits.Count; i++)
            {
                string keys = hits[i].ShortcutText?.Invoke() ?? "";
                if (ImGui.Selectable($"{hits[i].Label}  ({hits[i].Menu}){(keys.Length > 0 ? "   " + keys : "")}##s{i}", i == searchIndex)) run = hits[i];
            }
            if (ImGui.IsKeyPressed(ImGuiKey.Enter) && hits.Count > 0) run = hits[searchIndex];
            if (ImGui.IsKeyPressed(ImGuiKey.Escape)) searchOpen = false;
            if (run != null) { searchOpen = false; run.Run(); }
        }
        ImGui.End();
    }

    /// <summary>The small windows of the Help menu: About and the shortcut list.</summary>
    private void DrawDialogs()
    {
        if (aboutOpen)
        {
            ImGui.SetNextWindowSize(new Vector2(420, 0), ImGuiCond.FirstUseEver);
            if (ImGui.Begin("About Landenor", ref aboutOpen, ImGuiWindowFlags.NoCollapse))
            {
                Ui.Text("Landenor - a 3D map and model editor for GTA V and FiveM.");
                Ui.TextDisabled(typeof(EditorApp).Assembly.GetName().Version?.ToString() ?? "");
            }
            ImGui.End();
        }
        if (shortcutsOpen)
        {
            ImGui.SetNextWindowSize(new Vector2(560, 480), ImGuiCond.FirstUseEver);
            if (ImGui.Begin("Shortcuts", ref shortcutsOpen, ImGuiWindowFlags.NoCollapse))
                foreach (var (keys, does) in ShortcutTable())
                {
                    ImGui.TextUnformatted(keys); ImGui.SameLine(230); Ui.TextDisabled(does);
                }
            ImGui.End();
        }
    }

    /// <summary>What is drawn over everything: each view's own marks (the vertex ticks, the scale
    /// box, snap dots, rooms, donor bones, the modal tool's lines and panels, the fly and play
    /// hints, the view cube), the tutorial caption and subtitle, and the click ripple of the
    /// scripted cursor.</summary>
    private void DrawOverlays()
    {
        var bg = ImGui.GetBackgroundDrawList();
        for (int i = 0; i < Viewports.Length; i++)
        {
            if (Maximized && i != ActiveViewport) continue;
            var vp = Viewports[i];
            bg.PushClipRect(new Vector2(vp.X, vp.Y), new Vector2(vp.X + vp.W, vp.Y + vp.H), true);
            VertexTicks(bg, vp); DrawCage(bg, vp); SnapDotsOverlay(bg, vp); HubOverlay(bg, vp); ForgeOverlay(bg, vp);
            ModalOverlay(bg, vp); FlyOverlay(bg, vp); PlayOverlay(bg, vp); gizmo.Draw(bg, GizmoLayout(vp), Tool); ViewCube.Draw(bg, vp);
            bg.PopClipRect();
        }
        var dl = ImGui.GetForegroundDrawList();
        if (tutCaption != null)
        {
            var big = ImGui.CalcTextSize(tutCaption) * 1.6f;
            var at = new Vector2((gpu.Width - big.X) * 0.5f, gpu.Height - statusH - 120);
            dl.AddRectFilled(at - new Vector2(16, 10), at + big + new Vector2(16, tutSub != null ? 40 : 10), 0xC0101010, 8);
            dl.AddText(ImGui.GetFont(), ImGui.GetFontSize() * 1.6f, at, 0xFFFFFFFF, tutCaption);
            if (tutSub != null) dl.AddText(at + new Vector2(0, big.Y + 6), 0xFFC0C0C0, tutSub);
        }
        if (tutClick > 0)
        {
            var m = Input.Mouse;
            dl.AddCircle(m, 10 + (0.35f - tutClick) * 60f, ImGui.ColorConvertFloat4ToU32(new Vector4(1, 0.8f, 0.3f, tutClick * 2.5f)), 24, 2f);
            tutClick = MathF.Max(0, tutClick - ImGui.GetIO().DeltaTime);
        }
    }
}
