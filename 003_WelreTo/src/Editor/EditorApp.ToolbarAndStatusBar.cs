/*
 * Draws the editor's fixed frame with ImGui and handles the numeric type-in fields. There is a
 * toolbar under the menu bar, an optional explorer column and a status bar at the bottom, each a
 * window pinned by menuH, toolbarH, statusH and the gpu size. Toolbar buttons flip editor state
 * (Level, Tool, ScaleCage, LocalCoords, view flags) or call into other modes. At object level,
 * TransformTypeIn rewrites Current's transform and carries the same delta to the other selected
 * roots. In sub-object levels, SubTypeIn collects an offset that ApplySubOffset turns into a world
 * matrix around the selection pivot and applies to the selected vertices through DoMesh.
 */
using System.Numerics;
using ImGuiNET;
using WelreTo.Core.Gta.Game;
using WelreTo.Core.Gta.Map;
using WelreTo.Core.Mesh;
using WelreTo.Core.Scenes;
using WelreTo.Rendering;
using WelreTo.UI;

namespace WelreTo.Editor;

public sealed partial class EditorApp
{
    /// <summary>The tool bar: edit mode selector (Object = exit), the three transform
    /// tools, reference coordinate system, snapping and layout toggles.</summary>
    void DrawToolbar()
    {
        // Sits right below the menu bar at full width; the explorer and status bar use the same
        // height constants, so the three windows tile without overlap.
        ImGui.SetNextWindowPos(new Vector2(0, menuH));
        ImGui.SetNextWindowSize(new Vector2(gpu.Width, toolbarH));
        // NoBringToFrontOnFocus keeps a click on the bar from raising it over popups or other
        // windows.
        ImGui.Begin("##toolbar", ImGuiWindowFlags.NoDecoration | ImGuiWindowFlags.NoResize | ImGuiWindowFlags.NoMove | ImGuiWindowFlags.NoScrollbar | ImGuiWindowFlags.NoSavedSettings | ImGuiWindowFlags.NoBringToFrontOnFocus);
        // Width 0 lets ImGui size each button to its label; the shared 26 px height keeps toggles
        // and buttons on one line.
        var sz = new Vector2(0, 26);
        if (ImGui.Button("Undo", sz)) DoUndo();
        Theme.Tip("Ctrl+Z");
        ImGui.SameLine();
        if (ImGui.Button("Redo", sz)) DoRedo();
        Theme.Tip("Ctrl+Y");
        ImGui.SameLine();
        ToolbarSep();
        // edit eddit modes (the sub-object level)
        foreach (var (mode, label, key, keyGta) in new[]
        {
            (SubObject.Object, "Object", "Tab", "Q"), (SubObject.Vertex, "Vertex", "1", "1"),
            (SubObject.Edge, "Edge", "2", "2"), (SubObject.Polygon, "Polygon", "3", "3"),
            (SubObject.Element, "Element", "4", "4"),
        })
        {
            // The test does not depend on mode, so in map mode all five level buttons, Object
            // included, are hidden together unless the current object is map-editable or a placed
            // entity.
            if (MapMode && !MapEditable(Current) && !(Current != null && entOf.ContainsKey(Current.Id)))
                continue;     // on the map only editable objects and placed entities
            if (Theme.Toggle(label, Level == mode, sz))
            {
                // Clicking Object always calls SetLevel, while a level button that is already lit
                // does nothing, so a second click never leaves the mode.
                if (mode == SubObject.Object) SetLevel(SubObject.Object);   // Leave edit mode (Done)
                else if (Level != mode) SetLevel(mode);                     // Edit mode turns on
            }
            Theme.Tip(mode == SubObject.Object
                ? "Leave edit mode"
                : label + " (" + K(key + " in edit mode", keyGta, null) + ")"
                  + (mode == SubObject.Element ? ": click selects the whole connected piece" : ""));
            ImGui.SameLine();
        }
        if (MapMode) { ImGui.AlignTextToFramePadding(); Ui.TextDisabled("Map"); ImGui.SameLine(); }
        if (MapMode)
        {
            // The map's look switches take several rows, more than the toolbar's one, and its end
            // runs past narrower windows: they open below the toolbar, under this button near the
            // row's start.
            if (ImGui.Button("Look", sz)) ImGui.OpenPopup("##maplook");
            Theme.Tip("The map's look: sky, haze, water, lights, HDR, view distance, and the map engine.");
            // GetItemRectMin refers to the Look button just drawn; this must run before BeginPopup
            // so the popup opens at the button's left edge, directly under the toolbar.
            ImGui.SetNextWindowPos(new Vector2(ImGui.GetItemRectMin().X, menuH + toolbarH));
            if (ImGui.BeginPopup("##maplook")) { MapLookControls(); ImGui.EndPopup(); }
            ImGui.SameLine();
        }
        ToolbarSep();
        // The four tools act as radio buttons: a click only sets Tool, so clicking the lit one
        // keeps it.
        if (Theme.Toggle("Select", Tool == Tool.Select, sz)) Tool = Tool.Select;
        Theme.Tip(K("Select tool", "Select tool (Q)", null));
        ImGui.SameLine();
        if (Theme.Toggle("Move", Tool == Tool.Move, sz)) Tool = Tool.Move;
        Theme.Tip(K("Move tool with gizmo (or G anytime)", "Move tool (W)", null));
        ImGui.SameLine();
        if (Theme.Toggle("Rotate", Tool == Tool.Rotate, sz)) Tool = Tool.Rotate;
        Theme.Tip(K("Rotate tool with gizmo (or R anytime)", "Rotate tool (E)", null));
        ImGui.SameLine();
        if (Theme.Toggle("Scale", Tool == Tool.Scale, sz)) Tool = Tool.Scale;
        Theme.Tip(K("Scale tool with gizmo (or S anytime)", "Scale tool (R)", null));
        // A 2 px gap visually ties the Box toggle to Scale.
        ImGui.SameLine(0, 2);
        if (Theme.Toggle("Box##scalecage", ScaleCage, new Vector2(0, sz.Y)))
        {
            ScaleCage = !ScaleCage;
            // Turning the box on also switches to Scale; turning it off leaves Tool as it is.
            if (ScaleCage) Tool = Tool.Scale;   // useless with another tool
        }
        Theme.Tip("Scale box: with the Scale tool, a box with handles around the selection. Drag a side, an edge or a corner: it stretches from the opposite side, only that way. Shift keeps the proportions, snapping rounds the size to the grid.");
        ImGui.SameLine();
        ImGui.SetNextItemWidth(72);
        // Combo index 0 means World and 1 means Local, mapped to and from the LocalCoords flag.
        int coord = LocalCoords ? 1 : 0;
        if (ImGui.Combo("##coord", ref coord, new string[] { "World", "Local" }, 2)) LocalCoords = coord == 1;
        Theme.Tip("Reference Coordinate System");
        ImGui.SameLine();
        ToolbarSep();
        SnapButton(sz.Y);
        ImGui.SameLine();
        ToolbarSep();
        if (Theme.Toggle("Material Editor", materialEditorOpen, sz)) materialEditorOpen = !materialEditorOpen;
        Theme.Tip("M");
        ImGui.SameLine();
        // The label names the current layout and is lit while four views show.
        if (Theme.Toggle(Maximized ? "1 View" : "4 Views", !Maximized, sz))
            Maximized = !Maximized;
        Theme.Tip("One view / four views (" + K("Ctrl+Alt+Q", "menu View", "Alt+W") + ")");
        ImGui.SameLine();
        // Only the active viewport's flag flips; the other viewports keep their own setting.
        if (Theme.Toggle("Edged Faces", Viewports[ActiveViewport].EdgedFaces, sz))
        { var v = Viewports[ActiveViewport]; v.EdgedFaces = !v.EdgedFaces; }
        Theme.Tip("F4");
        ImGui.SameLine();
        if (Theme.Toggle("Backface Cull", BackfaceCull, sz)) BackfaceCull = !BackfaceCull;
        Theme.Tip("Hide polygons seen from behind, like the game does. MLO rooms are always culled.");
        ImGui.SameLine();
        if (Theme.Toggle("Face Orientation", FaceOrientation, sz)) FaceOrientation = !FaceOrientation;
        Theme.Tip("Front of the polygons in blue, back (flipped normals) in red. Colours in Preferences > Interface.");
        ImGui.SameLine();
        if (Theme.Toggle("Visible only", SelectVisibleOnly, sz)) SelectVisibleOnly = !SelectVisibleOnly;
        Theme.Tip("Alt+Z. Off (default): edit-mode clicks and boxes select through the mesh. On: only the vertices, edges and polygons you can see.");
        ImGui.SameLine();
        if (ImGui.Button("Ped")) AddPedReference();
        Theme.Tip("Add a GTA ped (1.818 m) to check the scale. Never exported. Auto scale in the Tool tab.");
        ImGui.SameLine();
        // Lit while the modal is the opening tool; a click cancels that modal, otherwise it starts
        // the tool.
        if (Theme.Toggle("Opening", modal.Kind == ModalKind.Opening)) { if (modal.Kind == ModalKind.Opening) CancelModal(); else StartOpeningTool(); }
        TutRect("tb_opening");
        Theme.Tip("Wall Opening: drag a rectangle on the selected wall (door, window, passage), pull its sides, Enter cuts.");
        ImGui.SameLine();
        if (Theme.Toggle("Sculpt", SculptMode)) ToggleSculptMode();
        TutRect("tb_sculpt");
        Theme.Tip("Sculpt the selected mesh: draw, smooth, inflate, grab, pinch, flatten... (brushes in the panel, Esc leaves)");
        ImGui.SameLine();
        if (Theme.Toggle("Paint", paintMode)) TogglePaintMode();
        TutRect("tb_paint");
        Theme.Tip("Solrotix Paint: paint the selected model in layers like Substance (smart materials, masks, bake, GTA textures)");
        ImGui.SameLine();
        if (Theme.Toggle("Timeline", TimelineOpen)) ToggleTimeline();
        TutRect("tb_timeline");
        Theme.Tip("Animation: timeline, keyframes (I), auto key, camera keys, GTA .ycd import / export");
        ImGui.SameLine();
        if (Theme.Toggle("Assets", assetsOpen))
        {
            // Closing only clears the flag, while opening goes through OpenAssetBrowser.
            if (assetsOpen) assetsOpen = false; else OpenAssetBrowser();
        }
        Theme.Tip("Asset Browser: your models and the game props as thumbnails; double-click or drag into the view");
        ImGui.SameLine();
        if (ImGui.Button("Scan")) ScanButton();
        Theme.Tip("Scan to block-out: import a Gaussian splat scan (.ply / .spz / .splat), then copy the prompt for your AI connected through MCP: it models the room over the scan.");
        if (MapMode)
        {
            ImGui.SameLine();
            if (ImGui.Button(PlayOn ? "Stop play" : "Play"))
            {
                if (PlayOn) StopPlay(); else StartPlay();
            }
            // Uses a plain ImGui tooltip shown on hover instead of Theme.Tip.
            if (ImGui.IsItemHovered())
                ImGui.SetTooltip("Walk on the map as a player: ZQSD / WASD, Shift run, Space jump, right button look, Esc leaves");
        }
        ImGui.SameLine();
        ToolbarSep();
        ImGui.AlignTextToFramePadding();
        Ui.Text(InteriorLight ? "Interior" : "Sun");
        ImGui.SameLine();
        // The slider shrinks from 140 to 100 px on windows narrower than 2100 px.
        ImGui.SetNextItemWidth(gpu.Width < 2100 ? 100 : 140);
        // Only one slider shows at a time, hours 0–24 or interior ambient 0–1.5; the checkbox
        // picks which, and both values are kept.
        if (!InteriorLight) ImGui.SliderFloat("##tod", ref Hour, 0, 24, "%.1f h");
        else ImGui.SliderFloat("##int", ref InteriorLevel, 0, 1.5f, "amb %.2f");
        ImGui.SameLine();
        ImGui.Checkbox("Interior", ref InteriorLight);
        ImGui.SameLine();
        ToolbarSep();
        if (Theme.Toggle("GTA", HubOpen, sz)) HubOpen = !HubOpen;
        Theme.Tip("GTA panel (F10): export the FiveM resource, MLO builder, collision, checks.");
        ImGui.SameLine();
        ToolbarSep();
        // Whatever width is left on the row, less a 4 px margin, decides how the search button is
        // drawn.
        var rightW = ImGui.GetContentRegionAvail().X - 4;          // right edge of the toolbar
        bool showKey = rightW >= 96;
        // Example: rightW 200 gives a 64 px button plus keycap; 80 gives 80 px with "Search" and
        // no keycap; 50 gives 50 px showing the key; 30 gives 32 px, the floor; below 28 nothing
        // is drawn.
        var labelW = MathF.Max(32, MathF.Min(showKey ? 64 : 110, rightW - (showKey ? 32 : 0)));
        // "##tbsearch" keeps the widget ID stable while the visible label switches between
        // "Search" and the key text.
        if (rightW >= 28 && ImGui.Button((rightW >= 70 ? "Search" : SearchKey) + $"##tbsearch", new Vector2(labelW, sz.Y)))
            OpenSearch();
        if (showKey) { ImGui.SameLine(0, 6); Keycap(SearchKey, sz.Y); }
        Theme.Tip("Find any command by name (" + SearchKey + ")");
        ImGui.End();
    }

    /// <summary>Vertical separator between toolbar groups.</summary>
    private static void ToolbarSep()
    {
        // An 8 px gap on each side, a 1 px line inset 5 px top and bottom, and a Dummy that
        // advances the cursor past the drawn line.
        ImGui.SameLine(0, 8);
        var p = ImGui.GetCursorScreenPos();
        float h = ImGui.GetFrameHeight();
        // Text colour at 12 % alpha, so the line follows the theme but stays faint.
        ImGui.GetWindowDrawList().AddLine(new Vector2(p.X, p.Y + 5), new Vector2(p.X, p.Y + h - 5),
            ImGui.ColorConvertFloat4ToU32(new Vector4(Theme.Text.X, Theme.Text.Y, Theme.Text.Z, 0.12f)));
        ImGui.Dummy(new Vector2(1, h));
        ImGui.SameLine(0, 8);
    }

    /// <summary>A keycap badge showing a key (GTA-panel shortcut, status bar). <paramref name="rowH"/>
    /// may be the height of a button row, so the badge lines up with the buttons next to it.</summary>
    private static void Keycap(string key, float rowH = 20f)
    {
        var ts = ImGui.CalcTextSize(key);
        // The badge is at least 20 px wide, or the text width plus 6 px padding per side.
        var bw = MathF.Max(20, ts.X + 12);
        // Centres the 20 px badge in the row; for a 26 px button row it moves down 3 px.
        var pos = ImGui.GetCursorScreenPos() + new Vector2(0, (rowH - 20) / 2f);
        var dl = ImGui.GetWindowDrawList();
        dl.AddRect(pos, pos + new Vector2(bw, 20), ImGui.ColorConvertFloat4ToU32(new Vector4(Theme.Text.X, Theme.Text.Y, Theme.Text.Z, 0.18f)), 4f);
        dl.AddText(pos + (new Vector2(bw, 20) - ts) / 2, ImGui.ColorConvertFloat4ToU32(Theme.TextDim), key);
        // Drawing on the draw list does not move the cursor, so the Dummy reserves the badge's
        // width and full row height.
        ImGui.Dummy(new Vector2(bw, rowH));
    }

    /// <summary>Scene Explorer (Studio tree) when <see cref="ShowExplorer"/>, between menu
    /// and status bar.</summary>
    void DrawSceneExplorer()
    {
        if (!ShowExplorer) return;
        // Fills the left column from below the toolbar down to the top of the status bar,
        // explorerW wide.
        var y = menuH + toolbarH;
        ImGui.SetNextWindowPos(new Vector2(0, y));
        ImGui.SetNextWindowSize(new Vector2(explorerW, gpu.Height - y - statusH));
        // "###explorer" ties the window ID to that suffix alone, independent of the visible title.
        ImGui.Begin("Scene Explorer###explorer", ImGuiWindowFlags.NoCollapse | ImGuiWindowFlags.NoResize | ImGuiWindowFlags.NoMove | ImGuiWindowFlags.NoSavedSettings | ImGuiWindowFlags.NoBringToFrontOnFocus);
        DrawOutlinerContents();
        ImGui.End();
    }

    /// <summary>Status line with what the active tool is doing.</summary>
    void DrawStatusBar()
    {
        // Pinned to the bottom edge at full width, statusH tall.
        ImGui.SetNextWindowPos(new Vector2(0, gpu.Height - statusH));
        ImGui.SetNextWindowSize(new Vector2(gpu.Width, statusH));
        ImGui.Begin("##status", ImGuiWindowFlags.NoDecoration | ImGuiWindowFlags.NoResize | ImGuiWindowFlags.NoMove | ImGuiWindowFlags.NoScrollbar | ImGuiWindowFlags.NoSavedSettings | ImGuiWindowFlags.NoBringToFrontOnFocus);
        if (Theme.Neon)                                           // the PreNeon rules
        {
            // Foreground draw list lines are painted over every window, so they show on the
            // toolbar's bottom edge and the status bar's top edge.
            var dl = ImGui.GetForegroundDrawList();               // above the menus and bars
            Theme.AccentLine(dl, new Vector2(0, menuH + toolbarH - 1), new Vector2(gpu.Width, menuH + toolbarH - 1), 1f, 0.9f);
            Theme.AccentLine(dl, new Vector2(0, gpu.Height - statusH), new Vector2(gpu.Width, gpu.Height - statusH), 1f, 0.6f);
        }
        var o = Current;
        string left;
        // At object level, or with no current object, the count comes from the object selection;
        // otherwise from the sub-object selection of the current object.
        if (Level == SubObject.Object || o == null)
            left = Selected.Count == 0 ? "None Selected" : Selected.Count == 1 ? "1 Object Selected" : $"{Selected.Count} Objects Selected";
        else
        {
            var sub = SubSel(o);
            // Prints the Level enum name, adding "s" unless the count is exactly 1.
            left = $"{sub.Count(Level)} {Level}{(sub.Count(Level) == 1 ? "" : "s")} Selected";
        }
        ImGui.AlignTextToFramePadding();
        Ui.Text(left.PadRight(26));
        // A fixed x of 200 makes the type-in fields start in the same column whatever the left
        // text says.
        ImGui.SameLine(200);
        // Object level edits the transform; in a sub-object level the fields appear only when the
        // mesh has selected points, otherwise there are greyed placeholders.
        if (o != null && Level == SubObject.Object)
            TransformTypeIn(o);
        else if (o != null && o.Mesh != null && SelectedPoints(o).Count > 0)
            SubTypeIn(o);
        else
            Ui.TextDisabled("X:          Y:          Z:");
        ImGui.SameLine();
        Ui.TextDisabled($"   Grid = {GridStep:0.###} m{(Snap ? "  [Snap]" : "")}");
        // With no SameLine before it, the status message starts a new row of the bar.
        string tip = status;
        // A message stays bright for 6 seconds after statusTime, then dims.
        Ui.TextColored(ImGui.GetTime() - statusTime < 6 ? Theme.Text : Theme.TextDim, tip);
        string fps = $"{ImGui.GetIO().Framerate:0} fps";
        // The fps readout is placed 70 px from the right edge.
        ImGui.SameLine(gpu.Width - 70);
        Ui.TextDisabled(fps);
        ImGui.End();
    }

    /// <summary>Status-bar fields with the selection's transform (3ds Max Status Toolbar:
    /// Position · Rotate · Scale): type a value + Enter and the selection is set, the other
    /// axes left alone (when the object is parented, where "world" equals its local axis).</summary>
    private void TransformTypeIn(SceneObject o)
    {
        Vector3 values;
        string format;
        float speed;
        // The fields show Euler degrees for Rotate, percent for Scale (1.0 shows as 100) and
        // metres otherwise; speed is the change per dragged pixel.
        if (Tool == Tool.Rotate) { values = QuatToEulerDeg(o.Rotation); format = "%.1f°"; speed = .5f; }
        else if (Tool == Tool.Scale) { values = o.Scale * 100; format = "%.1f%%"; speed = .5f; }
        else { values = o.Position; format = "%.3f m"; speed = .01f; }
        bool changed = false;
        // Xpos / Ypos / Zpos fields: type a value and Enter, only that axis moves.
        foreach (int axis in new[] { 0, 1, 2 })
        {
            ImGui.SameLine();
            Ui.Text(new[] { "X", "Y", "Z" }[axis] + ":");
            ImGui.SameLine();
            ImGui.SetNextItemWidth(92);
            float v = axis == 0 ? values.X : axis == 1 ? values.Y : values.Z;
            // With min and max both 0, ImGui does not clamp the drag.
            if (ImGui.DragFloat("##ti" + axis, ref v, speed, 0, 0, format))
            {
                if (axis == 0) values.X = v; else if (axis == 1) values.Y = v; else values.Z = v;
                changed = true;
            }
            // one undo step for the whole drag of the field, not one per pixel
            if (ImGui.IsItemActivated()) Undo!.Record("Transform Type-In", Scene, false);
        }
        if (!changed) return;
        // The old transform, kept to work out the delta for the other selected objects.
        var bp = o.Position; var br = o.Rotation; var bs = o.Scale;   // before, for the group
        // A rotation edit rebuilds the quaternion from all three shown angles, going through
        // QuatToEulerDeg and EulerDegToQuat.
        if (Tool == Tool.Rotate) o.Rotation = EulerDegToQuat(values);
        else if (Tool == Tool.Scale) o.Scale = values / 100f;
        else o.Position = values;
        o.Touch();
        // With a multi-selection, the others get the same change: a position offset, a rotation
        // delta or a per-axis scale ratio.
        if (Selected.Count > 1)                      // type-in drives the whole set, like the gizmo
        {
            var sel = new HashSet<int>(Selected);
            var dMove = o.Position - bp;
            // With System.Numerics order (a*b applies b first), new = rAfter * old, so rAfter is
            // exactly the turn that was added.
            var rAfter = o.Rotation * Quaternion.Inverse(br);
            var qDelta = Quaternion.Normalize(rAfter);
            // Example: scale X from 2 to 3 gives a ratio of 1.5 for every other object; a before
            // value near 0 gives 1.
            var scale = new Vector3(Safe(o.Scale.X, bs.X), Safe(o.Scale.Y, bs.Y), Safe(o.Scale.Z, bs.Z));
            foreach (var x in SelObjects())
            {
                // The edited object and anything below a selected ancestor are skipped, since the
                // parent already moves them.
                if (ReferenceEquals(x, o) || AncestorSelected(x, sel)) continue;   // ride with an ancestor
                // Each other object turns about its own origin; positions stay put.
                if (Tool == Tool.Rotate) x.Rotation = Quaternion.Normalize(qDelta * x.Rotation);
                else if (Tool == Tool.Scale) x.Scale *= scale;
                else x.Position += dMove;
                x.Touch();
            }
        }
        Dirty = true;
    }

    /// <summary>Ratio that never divides by (almost) zero: the scale of that axis goes from 0
    /// (a Plane) and the compound scale must neither blow up nor get lost. When it is zero
    /// in both, every child keeps its scale: meaningless.</summary>
    private static float Safe(float a, float b) => MathF.Abs(b) < 1e-6f ? 1f : a / b;
    /// <summary>Whether <paramref name="x"/> or an ancestor is in <paramref name="sel"/>: then
    /// its transform already arrives through the chain above.</summary>
    private bool AncestorSelected(SceneObject x, HashSet<int> sel)
    {
        // Starts at x's parent and follows ParentId until it is negative or Scene.Find returns
        // null; the 64-step limit ends the walk even if the chain loops.
        for (int g = 0, a = x.ParentId; a >= 0 && g < 64; g++, a = Scene.Find(a)?.ParentId ?? -1)
            if (sel.Contains(a)) return true;
        return false;
    }

    // --------------------------------------------------------------- View settings

    /// <summary>Vertical FOV to focal length (mm, 36 mm film back).</summary>
    private static float FocalFromFov(float vfov, float aspect)
    {
        // Half of the 36 mm back is 18 mm, so focal = 18 / tan(half horizontal angle).
        float tanHalf = MathF.Tan(vfov / 2);
        // Landscape widens the vertical tangent by the aspect; portrait uses the vertical tangent
        // as it is.
        float horiz = tanHalf * (aspect >= 1 ? aspect : 1);
        // Example: 60° vertical at aspect 1 gives 18/0.577 ≈ 31.2 mm; the 1e-4 floor avoids
        // dividing by zero at fov 0.
        return 18f / MathF.Max(horiz, 1e-4f);
    }

    /// <summary>Pushes Preferences > Viewport (focal, clip planes) onto the 3D viewports; in
    /// map mode the clip planes are left alone.</summary>
    private void ApplyViewLens()
    {
        foreach (var vp in Viewports)
        {
            var c = vp.Camera;
            // A focal of 0 or less leaves each camera's Fov unchanged.
            if (Settings.ViewFocalMm > 0)
            {
                // Size clamped to 1 so a collapsed viewport gives a finite aspect.
                float aspect = MathF.Max(vp.W, 1) / MathF.Max(vp.H, 1);
                float half = MathF.Atan(18f / Settings.ViewFocalMm);
                // Inverse of FocalFromFov. Example: 18 mm gives half = 45°; at aspect 2 that is
                // atan(0.5) ≈ 26.6° vertical, so Fov ≈ 53.1° (in radians).
                float vfov = aspect >= 1 ? MathF.Atan(MathF.Tan(half) / aspect) : half;
                c.Fov = 2f * vfov;
            }
            // Clip distances are applied only outside map mode.
            if (!MapMode) { c.Near = Settings.ViewClipStart; c.Far = Settings.ViewClipEnd; }
        }
    }

    // --------------------------------------------------------------- type-in for sub-objects

    /// <summary>Sub-object selection length: type a distance, Enter, the selected points
    /// are moved along the chosen axis.</summary>
    private void SubTypeIn(SceneObject o)
    {
        // reset the fields when the tool changes (100 % for Scale)
        if (subTypeInTool != Tool)
        {
            // subTypeInTool and subTypeIn persist across frames; they are reset to neutral when
            // the tool changes.
            subTypeInTool = Tool;
            subTypeIn = Tool == Tool.Scale ? new Vector3(100) : Vector3.Zero;
        }
        string format = Tool == Tool.Rotate ? "%.1f°" : Tool == Tool.Scale ? "%.1f%%" : "%.3f m";
        foreach (int axis in new[] { 0, 1, 2 })
        {
            ImGui.SameLine();
            Ui.Text(new[] { "X", "Y", "Z" }[axis] + ":");
            ImGui.SameLine();
            ImGui.SetNextItemWidth(92);
            float v = axis == 0 ? subTypeIn.X : axis == 1 ? subTypeIn.Y : subTypeIn.Z;
            // A step of 0 hides the +/- buttons.
            if (ImGui.InputFloat("##sti" + axis, ref v, 0, 0, format))     // no stepper arrows
            {
                if (axis == 0) subTypeIn.X = v; else if (axis == 1) subTypeIn.Y = v; else subTypeIn.Z = v;
            }
            if (ImGui.IsItemDeactivatedAfterEdit())    // Enter (or click away) applies the typed offset
            {
                // Only this field's axis is taken from the typed value; the other axes stay
                // neutral, so move 2 in Y gives (0,2,0).
                var keep = Tool == Tool.Scale ? new Vector3(100) : Vector3.Zero;
                var delta = keep;
                if (axis == 0) delta.X = v; else if (axis == 1) delta.Y = v; else delta.Z = v;
                subTypeIn = keep;                           // the fields go back to neutral
                // A neutral entry (0 for move and rotate, 100 for scale) changes nothing.
                if (delta != keep) ApplySubOffset(o, delta);
            }
            Theme.Tip(Tool == Tool.Rotate ? "Type an angle and press Enter: the selection turns by it around its centre (World / Local axes)" : Tool == Tool.Scale
                ? "Type a percentage and press Enter: the selection is scaled by it along this axis"
                : "Type a distance and press Enter: the selection moves by it");
        }
    }

    /// <summary>
    /// Turns a typed offset into one world-space matrix about the selection pivot and applies it to
    /// the selected vertices as a single mesh edit named after the operation.
    /// </summary>
    private void ApplySubOffset(SceneObject o, Vector3 d)
    {
        // Without a pivot and axis frame from SelectionPivot, nothing is applied.
        if (!SelectionPivot(out var pivot, out var axis)) return;
        var pts = SelectedPoints(o).ToArray();
        // TransformNormal ignores translation, so these are the frame's X, Y and Z as unit world
        // directions.
        var axisW = new[] { Vector3.Normalize(Vector3.TransformNormal(Vector3.UnitX, axis)), Vector3.Normalize(Vector3.TransformNormal(Vector3.UnitY, axis)), Vector3.Normalize(Vector3.TransformNormal(Vector3.UnitZ, axis)) };
        Matrix4x4 m;
        if (Tool == Tool.Rotate)
        {
            var rad = d * (MathF.PI / 180f);
            // With the multiply order applying right first, X turns first, then Y, then Z.
            var rot = Quaternion.CreateFromAxisAngle(axisW[2], rad.Z) * Quaternion.CreateFromAxisAngle(axisW[1], rad.Y) * Quaternion.CreateFromAxisAngle(axisW[0], rad.X);
            // Row-vector order: shift the pivot to the origin, rotate, shift back.
            m = Matrix4x4.CreateTranslation(-pivot) * Matrix4x4.CreateFromQuaternion(rot) * Matrix4x4.CreateTranslation(pivot);
        }
        else if (Tool == Tool.Scale)
        {
            var f = d / 100f;
            Matrix4x4.Invert(axis, out var inv);
            // Takes points into the axis frame, scales there by percent/100 (150 becomes 1.5),
            // then returns to world and back to the pivot.
            m = Matrix4x4.CreateTranslation(-pivot) * inv * Matrix4x4.CreateScale(f) * axis * Matrix4x4.CreateTranslation(pivot);
        }
        else
            m = Matrix4x4.CreateTranslation(axisW[0] * d.X + axisW[1] * d.Y + axisW[2] * d.Z);
        string what = Tool == Tool.Rotate ? $"Rotate {d.X:0.#}/{d.Y:0.#}/{d.Z:0.#}°" : Tool == Tool.Scale ? "Scale" : "Move";
        DoMesh(what, (oo, mesh, s) =>
        {
            // m is a world-space matrix; World, then m, then the inverse world applies it to the
            // mesh's local vertex positions.
            Matrix4x4.Invert(oo.World, out var worldInv);
            var local = oo.World * m * worldInv;
            // Uses the indices captured before the edit and skips any that are past the current
            // vertex count.
            foreach (int p in pts) if (p < mesh.Verts.Count) mesh.Verts[p] = Vector3.Transform(mesh.Verts[p], local);
        });
        SetStatus(what + " applied");
    }

    /// <summary>Rotation matrix to XYZ Euler degrees (Max's order).</summary>
    private static Vector3 QuatToEulerDeg(Quaternion q)
    {
        var m = Matrix4x4.CreateFromQuaternion(q);
        // The Y angle comes from M13, clamped so rounding just past ±1 cannot make Asin return
        // NaN.
        float sy = MathF.Asin(Math.Clamp(-m.M13, -1, 1));
        float rx, rz;
        // Near ±90° of Y, X and Z turn about the same axis, so Z is set to 0 and X takes the whole
        // remaining turn from M32 and M22.
        if (MathF.Abs(m.M13) < 0.9999f) { rx = MathF.Atan2(m.M23, m.M33); rz = MathF.Atan2(m.M12, m.M11); }
        else { rx = MathF.Atan2(-m.M32, m.M22); rz = 0; }
        return new Vector3(rx, sy, rz) * (180f / MathF.PI);
    }

    /// <summary>
    /// Builds X, then Y, then Z, the order QuatToEulerDeg reads back; the result is normalized so
    /// repeated type-ins do not drift the quaternion's length.
    /// </summary>
    private static Quaternion EulerDegToQuat(Vector3 d)
    {
        var r = d * (MathF.PI / 180f);
        return Quaternion.Normalize(
            Quaternion.CreateFromAxisAngle(Vector3.UnitZ, r.Z) *
            Quaternion.CreateFromAxisAngle(Vector3.UnitY, r.Y) *
            Quaternion.CreateFromAxisAngle(Vector3.UnitX, r.X));
    }
}
