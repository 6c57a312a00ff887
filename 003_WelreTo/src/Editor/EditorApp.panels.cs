/*
 * Editor actions behind the outliner and paint panels: building collision groups and collision
 * copies for game drawables, rubber-band and click selection of outliner rows, folder
 * create/rename/delete/move, hand-drawn row icons, a scripted interior AI tutorial, and the file
 * paths of paint textures. Scene edits run inside named Do blocks. Selection edits change the
 * Selected set and ActiveId and then call SelectionChanged. Band selection needs BeginOutlinerBand
 * once, then UpdateOutlinerBand every frame until the button is released; it reads the row spans
 * in outBandRows. The tutorial and GenerateAndWait are iterators whose yielded wait objects set
 * the pacing.
 */
using System.IO;
using System.Numerics;
using ImGuiNET;
using WelreTo.Core.Gta.Export;
using WelreTo.Core.Gta.Import;
using WelreTo.Core.Paint;
using WelreTo.Core.Scenes;
using WelreTo.Core.Tools;
using WelreTo.Rendering;

using Imgui = ImGuiNET.ImGui;

namespace WelreTo.Editor;

// Outliner actions (collision groups, selection, folders, row icons), the interior AI overview
// tutorial and the paint texture paths.
public sealed partial class EditorApp
{
    /// <summary>
    /// Gets the drawable's collision group through CollisionGroupOf(node, true), puts the
    /// drawable's direct collision children and every selected collision object into it, then makes
    /// the group the only selected and active object.
    /// </summary>
    public void CreateCollisionGroup()
    {
        // The drawable itself, its child or its grandchild counts. Find the drawable from whatever
        // is selected, up the parent chain.
        var node = Current is { GtaType: GtaObjectType.Drawable } d ? d
                 : Current is { } c && Scene.Parent(c) is { GtaType: GtaObjectType.Drawable } dd ? dd
                 : Current is { } c2 && Scene.Parent(c2) is { } p && Scene.Parent(p) is { GtaType: GtaObjectType.Drawable } ddd ? ddd
                 : null;
        if (node == null) { SetStatus("Select a Drawable (or something under it) first."); return; }
        // group is assigned inside the Do action and read straight after Do returns, so the action
        // must have run by then.
        SceneObject group = null;
        Do("Collision group", () =>
        {
            group = CollisionGroupOf(node, true);
            // The drawable's own collisions and any selected ones move into the group.
            foreach (var c in Scene.Children(node).Where(c => c.GtaType == GtaObjectType.Collision).ToList()) Scene.SetParent(c, group);
            // A selected collision that the previous loop already moved is just given the same
            // parent again.
            foreach (var c in SelObjects().Where(c => c.GtaType == GtaObjectType.Collision).ToList()) Scene.SetParent(c, group);
        });
        Selected.Clear();
        Selected.Add(group.Id);
        ActiveId = group.Id;
        SelectionChanged();
        SetStatus($"Collision group '{group.Name}' under {node.Name}. Drag collision meshes into it.");
    }

    // Copies each selected mesh as a collision object, under its drawable's collision group.
    public void CollisionFromSelection()
    {
        // Meshes with no faces are skipped, so an empty selection and a selection of only empty
        // meshes give the same message.
        var objs = SelObjects().Where(o => o.GtaType == GtaObjectType.Mesh && o.Mesh.Faces.Count > 0).ToList();
        if (objs.Count == 0) { SetStatus("Select game meshes to copy as collision."); return; }
        var made = new List<SceneObject>();
        Do("Collision from selection", () =>
        {
            foreach (var o in objs)
            {
                var c = Scene.Add(o.Name + "_col", o.Mesh.Clone(), o.Position, GtaObjectType.Collision);
                c.Rotation = o.Rotation; c.Scale = o.Scale; c.Folder = o.Folder;
                c.Gta.CollisionMaterial = o.Gta.CollisionMaterial;
                var existing = Scene.Parent(o);
                // Only a direct Drawable parent counts. A mesh under a drawable puts its copy in
                // that drawable's collision group; any other mesh becomes the parent of its own
                // copy.
                var group = existing is { GtaType: GtaObjectType.Drawable } g ? g : (SceneObject)null;
                Scene.SetParent(c, group != null ? CollisionGroupOf(group, true) : o);
                made.Add(c);
            }
        });
        SetStatus($"{made.Count} collision object(s) added. Simplify them for the game (fewer polygons = better).");
    }

    /// <summary>
    /// Starts a band at the left-click position. It keeps the scroll offset so the start can follow
    /// the list, and keeps the current selection as the base only when ctrl or shift is held, so a
    /// plain drag replaces the selection.
    /// </summary>
    private void BeginOutlinerBand()
    {
        var io = ImGui.GetIO();
        outBandStart = io.MouseClickedPos[0];
        outBandScroll = ImGui.GetScrollY();
        outBandBase = io.KeyCtrl || io.KeyShift ? new HashSet<int>(Selected) : new HashSet<int>();
    }

    private void UpdateOutlinerBand()
    {
        // A null start means no band is active, so this call does nothing.
        if (outBandStart is not { } s0) return;
        var io = ImGui.GetIO();
        // Example: a drag starting at y = 300 with scroll 0 is drawn from y = 260 after the list
        // scrolls down by 40.
        var s = s0 - new Vector2(0, ImGui.GetScrollY() - outBandScroll);     // the start stays on its row when the list scrolls
        var c = io.MousePos;
        float y0 = MathF.Min(s.Y, c.Y), y1 = MathF.Max(s.Y, c.Y);
        var dl = ImGui.GetWindowDrawList();
        var wp = ImGui.GetWindowPos();
        var ws = ImGui.GetWindowSize();
        dl.AddRectFilled(new Vector2(wp.X + 2, y0), new Vector2(wp.X + ws.X - 2, y1), 0x30D0A040u);
        dl.AddRect(new Vector2(wp.X + 2, y0), new Vector2(wp.X + ws.X - 2, y1), 0xC0D0A040u);
        // Within 10 pixels of the top or bottom edge the list scrolls 8 pixels each frame, and the
        // start point follows through the offset above.
        if (c.Y < wp.Y + 10) ImGui.SetScrollY(ImGui.GetScrollY() - 8);                // runs off the top of the outliner
        else if (c.Y > wp.Y + ws.Y - 10) ImGui.SetScrollY(ImGui.GetScrollY() + 8);
        // The selection is rebuilt from the base every frame, so rows that leave the band are
        // deselected again.
        Selected.Clear();
        Selected.UnionWith(outBandBase);
        int last = -1;
        foreach (var (id, top, bot) in outBandRows)
        {
            // A row is taken if any part of it overlaps the band's vertical span.
            if (bot < y0 || top > y1) continue;
            var o = Scene.Find(id);
            if (o == null || o.Frozen) continue;
            Selected.Add(id);
            last = id;
        }
        // The active object becomes the last overlapped row in outBandRows order, and is left
        // unchanged when the band covers no row.
        if (last >= 0) ActiveId = last;
        SelectionChanged();
        // Releasing the button ends the band.
        if (!ImGui.IsMouseDown(ImGuiMouseButton.Left)) { outBandStart = null; outBandBase = null; }
    }

    // Click selects, ctrl+click toggles, shift+click selects the rows from the last clicked one.
    private void OutlinerClick(SceneObject o)
    {
        // Stores the frame number of this click in outClickFrame.
        outClickFrame = ImGui.GetFrameCount();
        var io = ImGui.GetIO();
        if (io.KeyShift && outlinerAnchor >= 0)
        {
            // If the anchor or the clicked row is not in outlinerOrder, the shift branch is
            // skipped and the click acts as a plain or ctrl click.
            int a = outlinerOrder.IndexOf(outlinerAnchor), b = outlinerOrder.IndexOf(o.Id);
            if (a >= 0 && b >= 0)
            {
                // Ctrl+shift adds the range to the existing selection. The anchor is not moved, so
                // repeated shift-clicks keep extending from the same row: with order [4, 7, 9, 2]
                // and anchor 7, shift-clicking 2 selects 7, 9 and 2.
                if (!io.KeyCtrl) Selected.Clear();
                // Span, not just the endpoints
                for (int i = Math.Min(a, b); i <= Math.Max(a, b); i++) Selected.Add(outlinerOrder[i]);
                ActiveId = o.Id;
                SelectionChanged();
                return;
            }
        }
        if (!io.KeyCtrl) Selected.Clear();
        // Without ctrl the set was just cleared, so Add succeeds. With ctrl, Add fails on an
        // already selected row and the row is removed instead, which gives the toggle.
        if (!Selected.Add(o.Id) && io.KeyCtrl) Selected.Remove(o.Id);
        // A row toggled off by ctrl leaves ActiveId as it was.
        if (Selected.Contains(o.Id)) ActiveId = o.Id;
        outlinerAnchor = o.Id;
        SelectionChanged();
    }

    // Selects the given objects, skipping hidden and frozen ones.
    private void SelectObjects(IEnumerable<SceneObject> objs, bool add)
    {
        // With add set the current selection is kept and extended. ActiveId is never changed here.
        if (!add) Selected.Clear();
        foreach (var o in objs)
        {
            if (o.Hidden || o.Frozen) continue;
            Selected.Add(o.Id);
        }
        SelectionChanged();
    }

    // Declared folders plus any folder an object names.
    private IEnumerable<string> AllFolders() =>
        Scene.Folders.Concat(Scene.Objects.Select(o => o.Folder ?? "")).Where(f => f != "").Distinct();

    private void NewFolder(bool withSelection = false)
    {
        string name;
        // Picks the lowest free number: with "Folder 1" and "Folder 3" taken, the name is "Folder
        // 2".
        int n = 1;
        do name = "Folder " + n++;
        while (AllFolders().Contains(name));
        // The selection is captured before Do, so the action works on the objects selected at call
        // time.
        var objs = withSelection ? SelObjects().ToList() : new List<SceneObject>();
        Do("New folder", () =>
        {
            Scene.Folders.Add(name);
            foreach (var o in objs)
            {
                // Each object is detached from its parent so it can sit at the folder's root, and
                // its descendants take the same folder.
                Scene.SetParent(o, null);
                o.Folder = name;
                foreach (var d in Scene.Descendants(o)) d.Folder = name;
            }
        });
        // Puts the new folder straight into rename mode, with the text box focused.
        folderRename = name;
        folderRenameBuf = name;
        folderRenameFocus = true;
    }

    private void RenameFolder(string from, string to)
    {
        // Rename mode ends on every call, even when an empty or unchanged name makes it return
        // without edits.
        folderRename = null;
        if (to.Length == 0 || to == from) return;
        Do("Rename folder", () =>
        {
            for (int i = 0; i < Scene.Folders.Count; i++)
                if (Scene.Folders[i] == from) Scene.Folders[i] = to;
            // Adds the new name when the old one was never declared and existed only as an
            // object's folder.
            if (!Scene.Folders.Contains(to)) Scene.Folders.Add(to);
            foreach (var o in Scene.Objects)
                if (o.Folder == from) o.Folder = to;
        });
    }

    // The folder's objects go back to the default folder.
    private void DeleteFolder(string folder)
    {
        Do("Delete folder", () =>
        {
            // Objects of the deleted folder get the empty name, which AllFolders treats as the
            // default folder.
            Scene.Folders.Remove(folder);
            foreach (var o in Scene.Objects)
                if (o.Folder == folder) o.Folder = "";
        });
    }

    private void MoveToFolder(List<SceneObject> objs, string folder, bool unlink = false)
    {
        if (objs.Count == 0) return;
        Do("Move to folder", () =>
        {
            // The empty name is the default folder and is never added to the declared list.
            if (folder != "" && !Scene.Folders.Contains(folder)) Scene.Folders.Add(folder);
            foreach (var o in objs)
            {
                // With unlink set, objects leave their parent before moving, and descendants
                // follow them into the folder.
                if (unlink) Scene.SetParent(o, null);
                o.Folder = folder;
                foreach (var d in Scene.Descendants(o)) d.Folder = folder;
            }
        });
        // The default folder shows as "0 (default)" in the status line.
        SetStatus($"{objs.Count} object(s) moved to {(folder == "" ? "0 (default)" : folder)}");
    }

    // Dropping an outliner row on a folder moves it there, or the whole selection if the row is selected.
    private unsafe void FolderDropTarget(string folder)
    {
        if (!ImGui.BeginDragDropTarget()) return;
        var payload = ImGui.AcceptDragDropPayload(ObjDragType);
        if (payload.NativePtr != null)
        {
            // The payload carries one object id as an int. A selected row drags the whole
            // selection; an unselected row moves only its own object, and both are unparented.
            int id = *(int*)payload.Data;
            var objs = Selected.Contains(id) ? SelObjects().ToList() : Scene.Objects.Where(o => o.Id == id).ToList();
            MoveToFolder(objs, folder, true);
        }
        ImGui.EndDragDropTarget();
    }

    /// <summary>
    /// Draws a 16-pixel eye toggle over an invisible button and returns whether it was clicked this
    /// frame. On shows an open eye from two quadratic curves and a pupil, brightening on hover; off
    /// shows a dimmed flat line.
    /// </summary>
    private bool EyeButton(bool on)
    {
        var p = ImGui.GetCursorScreenPos();
        float h = ImGui.GetTextLineHeight();
        bool pressed = ImGui.InvisibleButton("##eye", new Vector2(16, h));
        bool hover = ImGui.IsItemHovered();
        var dl = ImGui.GetWindowDrawList();
        uint col = ImGui.GetColorU32(on ? ImGuiCol.Text : ImGuiCol.TextDisabled, on ? (hover ? 1f : 0.75f) : 0.5f);
        var c = p + new Vector2(8, h * 0.5f);
        if (on)
        {
            dl.AddBezierQuadratic(c - new Vector2(7, 0), c - new Vector2(0, 7), c + new Vector2(7, 0), col, 1.3f);
            dl.AddBezierQuadratic(c - new Vector2(7, 0), c + new Vector2(0, 7), c + new Vector2(7, 0), col, 1.3f);
            dl.AddCircleFilled(c, 2.2f, col);
        }
        else dl.AddLine(c - new Vector2(6, 0), c + new Vector2(6, 0), col, 1.3f);
        if (hover) ImGui.SetTooltip(on ? "Hide" : "Unhide");
        return pressed;
    }

    /// <summary>
    /// Draws a freeze toggle as a star of crossing lines, light blue when frozen and faint grey
    /// otherwise, and returns whether it was clicked this frame.
    /// </summary>
    private bool FreezeButton(bool frozen)
    {
        var p = ImGui.GetCursorScreenPos();
        float h = ImGui.GetTextLineHeight();
        bool pressed = ImGui.InvisibleButton("##frz", new Vector2(14, h));
        bool hover = ImGui.IsItemHovered();
        var dl = ImGui.GetWindowDrawList();
        var c = p + new Vector2(7, h * 0.5f);
        uint col = frozen ? ImGui.ColorConvertFloat4ToU32(new Vector4(0.55f, 0.8f, 1, 1))
                          : ImGui.GetColorU32(ImGuiCol.TextDisabled, hover ? 0.8f : 0.3f);
        for (int i = 0; i < 3; i++)
        {
            // Angles 0, 60 and 120 degrees; each line passes through the centre, so the three
            // lines make six spokes of length 5.
            float a = i * MathF.PI / 3;
            var r = new Vector2(MathF.Cos(a), MathF.Sin(a)) * 5;
            dl.AddLine(c - r, c + r, col, 1.2f);
        }
        if (hover) ImGui.SetTooltip(frozen ? "Unfreeze" : "Freeze (can't be selected)");
        return pressed;
    }

    /// <summary>
    /// A small tab rectangle on top of a wider body rectangle, drawn in ColFolder unless another
    /// colour is given.
    /// </summary>
    private static void DrawFolderIcon(ImDrawListPtr dl, Vector2 p, float h, Vector4? colour = null)
    {
        uint col = ImGui.ColorConvertFloat4ToU32(colour ?? ColFolder);
        float top = p.Y + h * 0.18f, bot = p.Y + h * 0.88f;
        dl.AddRectFilled(new Vector2(p.X, top), new Vector2(p.X + 6, top + 3), col, 1);
        dl.AddRectFilled(new Vector2(p.X, top + 2), new Vector2(p.X + 14, bot), col, 1.5f);
    }

    /// <summary>
    /// Draws a type glyph centred 7 pixels right of p and about halfway down the line height,
    /// picking its shape and colour from GtaType.
    /// </summary>
    private static void DrawTypeIcon(ImDrawListPtr dl, SceneObject o, bool parent, Vector2 p, float h)
    {
        var c = p + new Vector2(7, h * 0.52f);
        uint col;
        switch (o.GtaType)
        {
            case GtaObjectType.Collision:
                col = ImGui.ColorConvertFloat4ToU32(ColBound);
                dl.AddRect(c - new Vector2(5, 5), c + new Vector2(5, 5), col, 0, ImDrawFlags.None, 1.5f);
                dl.AddLine(c - new Vector2(5, 5), c + new Vector2(5, 5), col, 1);
                return;
            case GtaObjectType.Room:
                col = ImGui.ColorConvertFloat4ToU32(ColRoom);
                dl.AddTriangleFilled(c + new Vector2(-6, -1), c + new Vector2(0, -6), c + new Vector2(6, -1), col);
                dl.AddRectFilled(c + new Vector2(-4.5f, -1), c + new Vector2(4.5f, 5.5f), col);
                return;
            case GtaObjectType.Portal:
                col = ImGui.ColorConvertFloat4ToU32(ColPortal);
                dl.AddRect(c - new Vector2(4, 6), c + new Vector2(4, 6), col, 0, ImDrawFlags.None, 2);
                return;
            case GtaObjectType.Light:
                // Lights use their own colour, or a warm default when the light has no data.
                col = ImGui.ColorConvertFloat4ToU32(new Vector4(o.Gta.Light?.Colour ?? new Vector3(1, 0.85f, 0.5f), 1));
                dl.AddCircleFilled(c, 3.5f, col);
                // Eight rays 45 degrees apart, each running from radius 5 to radius 7 around the
                // filled centre.
                for (int i = 0; i < 8; i++)
                {
                    float a = i * MathF.PI / 4;
                    var d = new Vector2(MathF.Cos(a), MathF.Sin(a));
                    dl.AddLine(c + d * 5, c + d * 7, col, 1.2f);
                }
                return;
            case GtaObjectType.CollisionGroup:
                col = ImGui.ColorConvertFloat4ToU32(ColBound);
                dl.AddRect(c + new Vector2(-6, -3), c + new Vector2(6, 6), col, 1.5f, ImDrawFlags.None, 1.5f);
                dl.AddRectFilled(c + new Vector2(-6, -6), c + new Vector2(-1, -3), col, 1);
                dl.AddLine(c + new Vector2(-6, -3), c + new Vector2(6, 6), col, 1);
                return;
            case GtaObjectType.Drawable:
                col = ImGui.ColorConvertFloat4ToU32(ColFolder);
                dl.AddTriangle(c + new Vector2(-6, 6), c + new Vector2(-6, -6), c + new Vector2(6, 6), col, 1.6f);
                dl.AddLine(c + new Vector2(-6, 1), c + new Vector2(-1, 6), col, 1);
                return;
            default:
                // Every other type gets a plain dot in the text colour.
                col = ImGui.GetColorU32(ImGuiCol.Text, 0.85f);
                dl.AddCircleFilled(c, 4, col);
                return;
        }
    }

    // The interior AI tutorial: generate a mansion, orbit the whole building, walk along the hall,
    // then orbit again with the interior AI window open.
    private IEnumerable<object> TutOverviewIa()
{
        // the GTA folder may come as the first self-test argument
        string gta = System.Linq.Enumerable.ElementAtOrDefault(SelfTestArgs, 0);
        Fresh();
        // The panel visibility is saved here and restored at the end, because the shot hides all
        // panels.
        bool exp0 = ShowExplorer, panel0 = ShowPanel, stats0 = ShowStats;
        Maximized = true;
        var vp = Viewports[ActiveViewport];
        vp.Camera.Ortho = false;
        vp.Shading = WelreTo.Rendering.ShadingMode.Realistic;
        // A game load starts only if no game is loaded and a folder was given, and not while an
        // earlier load is still running.
        if (game == null && !string.IsNullOrEmpty(gta))
        {
            Settings.GtaFolder = gta;
            if (gameTask == null || gameTask.IsCompleted) StartGameLoad(gta);
        }
        // Waits until loading succeeds or fails, with 400 as the limit, so a missing game folder
        // does not stop the tutorial.
        yield return Until(() => game != null || gameError != null, 400);
        ShowExplorer = ShowPanel = ShowStats = false;                              // the whole window is the shot
        tutHideCursor = true;
        var cam = vp.Camera;
        // Fixed options, so every run generates the same interior.
        InteriorAiCondition = 1;
        InteriorAiHead = 0; InteriorAiArchAmount = 0; InteriorAiSkirting = 0; InteriorAiFrame = 0;
        InteriorAiTrimTexture = 0; InteriorAiSkirtingColour = null; InteriorAiFrameColour = null;
        iaPrompt = "a luxury mansion with a living room, a dining room, a kitchen and two bedrooms";
        string gen = null;
        // The generation's waits are yielded through this iterator, with seed 5, so the film
        // starts only after the interior is done.
        foreach (var _ in GenerateAndWait(iaPrompt, 5, s => gen = s)) yield return _;
        Note("interior AI: " + gen);
        interiorAiOpen = false;
        ShowExplorer = ShowPanel = false;                    // nothing at all around the drawing
        var rooms0 = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(Scene.Objects, o => o.GtaType == GtaObjectType.Room && !o.Hidden));
        Expect(rooms0.Count > 0, $"interior rooms: {rooms0.Count}");
            foreach (var _ in StartFilm("41_overview_ia")) yield return _;
        tutCaption = null; ShowPanel = false; tutHideCursor = true;
        if (rooms0.Count > 0)
        {
            // The union of the world bounds of all visible rooms gives the building's box.
            var lo = System.Linq.Enumerable.Aggregate(System.Linq.Enumerable.Select(rooms0, o => o.WorldBounds().Item1), Vector3.Min);
            var hi = System.Linq.Enumerable.Aggregate(System.Linq.Enumerable.Select(rooms0, o => o.WorldBounds().Item2), Vector3.Max);
            Vector3 story = new((lo.X + hi.X) / 2, (lo.Y + hi.Y) / 2, lo.Z + 0.3f);
            // The orbit radius is the larger footprint side times 1.1 plus 3: a 20 by 12 building
            // gives 20 × 1.1 + 3 = 25.
            float R = System.MathF.Max(hi.X - lo.X, hi.Y - lo.Y) * 1.1f + 3;
            Mark("interior_ai");                          // start of orbit
            // 200 eased steps take the yaw from -1.25 to -0.45 and the pitch from 0.95 down to
            // 0.83.
            for (int i = 0; i < 200; i++)
            {
                float k = Ease(i / 199f);
                cam.Target = story;
                cam.Distance = R;
                cam.Yaw = -1.25f + k * 0.8f;
                cam.Pitch = 0.95f - k * 0.12f;
                yield return Frames(1);
            }
            Mark("arches");                                        // start of the walk along the hall
            var hall = System.Linq.Enumerable.FirstOrDefault(Scene.Plan.Rooms, r => r.Name == "hall");
            if (hall != null)
            {
                float hy = (hall.Y0 + hall.Y1) / 2;
                // The walk goes backwards along X, from 48% to 28% of the hall's length, along the
                // hall's middle in Y at height 1.45, offset by the plan origin.
                float x0 = hall.X0 + (hall.X1 - hall.X0) * 0.48f;
                float x1 = hall.X0 + (hall.X1 - hall.X0) * 0.28f;
                var o = new Vector3(Scene.Plan.OriginX, Scene.Plan.OriginY, Scene.Plan.OriginZ);
                for (int i = 0; i < 150; i++)
                {
                    float k = Ease(i / 149f);
                    cam.Target = o + new System.Numerics.Vector3(x0 + (x1 - x0) * k, hy, 1.45f);
                    cam.Distance = 3.2f;
                    cam.Yaw = 0; cam.Pitch = 0.03f;
                    yield return Frames(1);
                }
            }
            Mark("ia_window");                                     // the interior AI window open while the camera orbits
            interiorAiOpen = true;
            // 120 frames of 0.08 orbit each, with the interior AI window shown.
            for (int i = 0; i < 120; i++) { cam.Orbit(0.08f, 0); yield return Frames(1); }
            interiorAiOpen = false;
        }
        Mark("stop");
        foreach (var _ in EndFilm()) yield return _;
        // Restores the saved panel state and the cursor, and leaves maximized mode.
        ShowExplorer = exp0; ShowPanel = panel0; ShowStats = stats0;
        tutHideCursor = false;
        Maximized = false;
    }

    // Starts a generation and waits until its status reports the result (or stops changing).
    private IEnumerable<object> GenerateAndWait(string prompt, int seed, Action<string> done)
    {
        // The returned string is kept only as a fallback in case no status has been set by the
        // end.
        string r = InteriorAiGenerate(prompt, seed);
        yield return Frames(5);
        // Done when the status shows one of the final stage markers or no longer ends with an
        // ellipsis, with 240 as the limit; the 30 frames after that let the result settle before
        // it is reported.
        yield return Until(() => iaStatus != null && (iaStatus.Contains("game props (") || iaStatus.Contains("contact shadows") || !iaStatus.EndsWith("…")), 240);
        yield return Frames(30);
        done?.Invoke(iaStatus ?? r);
    }

    private TextureSet CurSet => Current?.Paint?.Cur;

    // Paint textures sit beside the scene file, or in Documents while the scene is unsaved.
    private string PaintDir => CurrentFile == null
        ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Landenor", "paint")
        : Path.Combine(Path.GetDirectoryName(Path.GetFullPath(CurrentFile)), Path.GetFileNameWithoutExtension(CurrentFile) + "_paint");

    /// <summary>
    /// The object's SafeName, followed by "_" and the texture set's SafeName only when the set has
    /// a name.
    /// </summary>
    private static string PaintBase(SceneObject o, TextureSet ts) =>
        TextureBank.SafeName(o.Name) + (string.IsNullOrEmpty(ts.Name) ? "" : "_" + TextureBank.SafeName(ts.Name));

    /// <summary>
    /// Suffix "d" gives the base name plus ".dds"; any other suffix, for example "n", gives base +
    /// "_n.dds".
    /// </summary>
    private string PaintTexPath(SceneObject o, TextureSet ts, string suffix) =>
        Path.Combine(PaintDir, suffix == "d" ? PaintBase(o, ts) + ".dds" : PaintBase(o, ts) + "_" + suffix + ".dds");

    /// <summary>
    /// The paint material name is the same base name with "_paint" added.
    /// </summary>
    private string PaintMaterialName(SceneObject o, TextureSet ts) => PaintBase(o, ts) + "_paint";
}
