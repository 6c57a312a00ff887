/*
 * Part of the editor that runs two interactive tools: an ImGui browser for picking .mmx scene
 * files, and a modal tool that cuts rectangular or shaped holes in a wall. The browser keeps
 * cached folder listings and rebuilds them only when the folder changes, sending every choice
 * through OpenGo or OpenPick. The opening tool keeps its state in the op* fields across frames.
 * StartOpeningTool or EditOpening sets them up, and OpeningMouse and OpeningKeys then reshape
 * opRect each frame, moving from phase 0 (drag out the rectangle) to phase 1 (tune it).
 * OpeningLines and OpeningOverlay draw it, and ConfirmOpening or CancelOpening end it. New holes
 * go into a WallOpeningModifier through Do, while edits change the modifier's own rectangle in
 * place under an undo record taken up front.
 */
namespace WelreTo.Editor;

using System.Numerics;
using System.Windows.Forms;
using ImGuiNET;
using WelreTo.Core;
using WelreTo.Rendering;
using WelreTo.UI;
using WelreTo.Core.Mesh;
using WelreTo.Core.Modifiers;
using WelreTo.Core.Scenes;
using WelreTo.Core.Addons;
using ImGuiV = ImGuiNET.ImGui;
using Mod = WelreTo.Core.Modifiers.Modifier;

/// <summary>Owns the scene, the UX state and the frame: this is the whole editor.</summary>
public sealed partial class EditorApp : IDisposable, IAddonHost
{
    // The Open dialog: a two-pane browser, in ImGui.
    void DrawOpenBrowser()
    {
        if (!openWin) return;
        // The listing is rebuilt only on the frame when openFolder differs from openListedFor, so
        // the disk is not read every frame; the path bar is reset to follow the new folder.
        if (openListedFor != openFolder)
        {
            openListedFor = openFolder; openPathEdit = openFolder;
            // If either read throws, both lists are emptied and the error goes to the status line,
            // so the panes show the empty-folder message rather than stale entries.
            try
            {
                // Folders with the Hidden attribute are dropped; folders sort by name ignoring
                // case, while scene files below sort newest first by last write time.
                openDirs = Directory.GetDirectories(openFolder).Where(d => (new DirectoryInfo(d).Attributes & FileAttributes.Hidden) == 0)
                    .OrderBy(d => d, StringComparer.OrdinalIgnoreCase).ToList();
                openFiles = Directory.GetFiles(openFolder, "*.mmx").OrderByDescending(File.GetLastWriteTime).ToList();
            }
            catch (Exception e) { openDirs = new List<string>(); openFiles = new List<string>(); SetStatus("Can't read " + openFolder + ": " + e.Message); }
        }
        ImGuiV.SetNextWindowSize(new Vector2(860, 520), ImGuiCond.FirstUseEver);
        // The position is applied only when the window appears, centring it on the render surface:
        // 430 and 260 are half of the 860 x 520 size.
        ImGuiV.SetNextWindowPos(new Vector2(gpu.Width / 2f - 430, gpu.Height / 2f - 260), ImGuiCond.Appearing);
        // The ### part keeps the window ID fixed whatever the label, and ref openWin lets the
        // close button clear the flag; End is still required when Begin returns false.
        if (!ImGuiV.Begin("Open scene###openscene", ref openWin, ImGuiWindowFlags.NoCollapse | ImGuiWindowFlags.NoSavedSettings)) { ImGuiV.End(); return; }
        // Left: bookmarks + places.
        ImGuiV.BeginChild("##openleft", new Vector2(250, -34f), ImGuiChildFlags.Borders);
        Ui.Heading("Bookmarks");
        // A removal is only noted here and applied after the loop, because removing from
        // Settings.Bookmarks while the foreach walks it would break the enumeration.
        string bmDel = null;
        foreach (string b in Settings.Bookmarks)
        {
            bool exists = Directory.Exists(b);
            // A bookmark whose folder is gone stays listed but disabled, so it can still be
            // removed with a right-click.
            if (!exists) ImGuiV.BeginDisabled();
            // Trailing separators are trimmed first because GetFileName of a path ending in a
            // separator is empty; the ##bm+path suffix keeps IDs unique when two bookmarks end in
            // the same folder name.
            if (ImGuiV.Selectable(Path.GetFileName(b.TrimEnd('\\', '/')) + "##bm" + b, string.Equals(b, openFolder, StringComparison.OrdinalIgnoreCase))) OpenGo(b);
            if (!exists) ImGuiV.EndDisabled();
            if (ImGuiV.IsItemHovered()) ImGuiV.SetTooltip(b + "\nRight-click: remove");
            if (ImGuiV.BeginPopupContextItem("##bmctx" + b)) { if (ImGuiV.MenuItem("Remove bookmark")) bmDel = b; ImGuiV.EndPopup(); }
        }
        if (bmDel != null) { Settings.Bookmarks.Remove(bmDel); Settings.Save(); }
        if (Settings.Bookmarks.Count == 0) Ui.TextDisabled("None yet: open a folder, then\n\"Bookmark this folder\".");
        // The button shows only when the current folder is not already bookmarked, compared
        // case-insensitively like the highlight above.
        if (!Settings.Bookmarks.Any(b => string.Equals(b, openFolder, StringComparison.OrdinalIgnoreCase))
            && ImGuiV.Button("+ Bookmark this folder", new Vector2(-1, 0))) AddBookmark(openFolder);
        ImGuiV.Spacing();
        Ui.Heading("Places");
        foreach ((string n, string p) in new[] { ("Desktop", Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)), ("Documents", Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)) })
            if (ImGuiV.Selectable(n + "##pl", string.Equals(p, openFolder, StringComparison.OrdinalIgnoreCase))) OpenGo(p);
        ImGuiV.Spacing();
        Ui.Heading("Recent scenes");
        // Recent files that no longer exist are skipped, and at most ten are listed.
        foreach (string r in Settings.RecentFiles.Where(File.Exists).Take(10))
        {
            if (ImGuiV.Selectable(Path.GetFileName(r) + "##rc" + r)) OpenPick(r);
            if (ImGuiV.IsItemHovered()) ImGuiV.SetTooltip(r);
        }
        ImGuiV.EndChild();
        ImGuiV.SameLine();
        // Right: path bar + listing.
        ImGuiV.BeginGroup();
        if (ImGuiV.Button("Up", new Vector2(40, 0)))
        {
            // Trimming first makes C:\a\b\ go up to C:\a rather than to C:\a\b; at a root the
            // parent comes back null or empty and nothing happens.
            string up = Path.GetDirectoryName(openFolder?.TrimEnd('\\', '/') ?? "");
            if (!string.IsNullOrEmpty(up)) OpenGo(up);
        }
        ImGuiV.SameLine(); ImGuiV.SetNextItemWidth(-1);
        // With EnterReturnsTrue, navigation happens only when Enter is pressed, not on every
        // keystroke; 500 caps the edit buffer.
        if (ImGuiV.InputText("##openpath", ref openPathEdit, 500, ImGuiInputTextFlags.EnterReturnsTrue)) OpenGo(openPathEdit);
        ImGuiV.BeginChild("##openlist", new Vector2(-1, -34f), ImGuiChildFlags.Borders);
        foreach (string d in openDirs)
        {
            // Folders open only on a double-click; the break stops drawing the old listing once
            // navigation has been asked for.
            if (ImGuiV.Selectable("[ ] " + Path.GetFileName(d) + "##d" + d, false, ImGuiSelectableFlags.AllowDoubleClick) && ImGuiV.IsMouseDoubleClicked(ImGuiMouseButton.Left)) { OpenGo(d); break; }
            ImGuiV.IsItemClicked(); // single click does nothing
        }
        // doubleFile collects the file to open, from a double-click or the Open button; OpenPick
        // runs only after End, so the window is closed out first.
        string doubleFile = null;
        foreach (string f in openFiles)
        {
            if (ImGuiV.Selectable(Path.GetFileNameWithoutExtension(f) + "##f" + f, openSel == f, ImGuiSelectableFlags.AllowDoubleClick))
            {
                // A click selects the file, and the same click counting as a double-click also
                // marks it for opening.
                openSel = f; if (ImGuiV.IsMouseDoubleClicked(ImGuiMouseButton.Left)) doubleFile = f;
            }
            // The date column is placed 120 px before the right edge of the list.
            ImGuiV.SameLine(ImGuiV.GetContentRegionAvail().X - 120);
            Ui.TextDisabled(File.GetLastWriteTime(f).ToString("dd/MM/yyyy HH:mm"));
        }
        if (openDirs.Count == 0 && openFiles.Count == 0) Ui.TextDisabled("No scene (.mmx) and no folder here.");
        ImGuiV.EndChild();
        ImGuiV.EndGroup();
        // Open stays disabled until a file is selected.
        if (openSel == null) ImGuiV.BeginDisabled();
        if (ImGuiV.Button("Open", new Vector2(120, 26))) doubleFile = openSel;
        if (openSel == null) ImGuiV.EndDisabled();
        ImGuiV.SameLine();
        // The ImGui browser is closed before the OS dialog opens, so the two never show together.
        if (ImGuiV.Button("Windows window...", new Vector2(150, 26)))      // the real OS window
        { openWin = false; OpenDialogWindows(); }
        Theme.Tip("The usual Windows file window (your bookmarks are on its left too).");
        ImGuiV.SameLine();
        if (ImGuiV.Button("Cancel", new Vector2(90, 26))) openWin = false;
        ImGuiV.SameLine(); Ui.TextDisabled("Double-click a folder to go in, a scene to open it.");
        ImGuiV.End();
        if (doubleFile != null) OpenPick(doubleFile);
    }
    #region Wall opening tool (drag the hole on the wall, then tune it in pieces)

    /// <summary>Starts the tool: the next drag on the wall puts a hole there.</summary>
    public void StartOpeningTool()
    {
        // The tool needs a current object with at least one face.
        SceneObject o = Current;
        if (o == null || o.Mesh.Faces.Count == 0) { SetStatus("Wall Opening: select the wall first."); return; }
        // Any other modal, modifier edit or sub-object level is ended first, so the tool starts
        // from object level with no competing modal.
        if (ModalActive) CancelModal();
        if (o.ModEdit != null) EndModifierEdit(o, true);
        if (Level != SubObject.Object) SetLevel(SubObject.Object);
        // opRect null means nothing is dragged yet, opEditIndex -1 means a new hole rather than an
        // edit, phase 0 waits for the drag, and handle -1 means none is grabbed.
        opObj = o; opRect = null; opEditIndex = -1; opPhase = 0; opHandle = -1;
        // The hovered viewport is used when there is one, else the active one.
        Viewport vp0 = Hovered() ?? Viewports[ActiveViewport];
        StartModalCommon(ModalKind.Opening, vp0, Vector3.Zero);
        modal.Header = "Wall Opening: drag a rectangle on the wall (a click = 1.2 x 1.2 m window)   Esc cancel";
        SetStatus("Wall Opening: drag a rectangle on the wall, then pull its sides. Enter cuts, Esc cancels.");
    }

    /// <summary>Edits an opening the modifier already has (double-click it in the stack).
    /// Recorded in undo: editing a hole is an edit like any other, and an ongoing ESC must
    /// be able to restore the wall.</summary>
    public void EditOpening(SceneObject o, WallOpeningModifier mod, int index)
    {
        // An index out of range returns without starting anything.
        if (o == null || index < 0 || index >= mod.Openings.Count) return;
        if (ModalActive) CancelModal();
        // The undo record comes before any change, because the edit works in place on
        // mod.Openings[index]; CancelOpening drops this record again.
        Undo.Record("Edit opening", Scene, false);
        // opRect is the modifier's own rectangle, so changes show live; opBefore keeps a copy for
        // Esc to restore.
        opObj = o; opRect = mod.Openings[index]; opBefore = opRect.Copy();
        opEditIndex = index; opPhase = 1; opHandle = -1;
        // Needs opRect set first, since the limits are measured along its axes.
        WallLimits();
        Viewport vp0 = Viewports[ActiveViewport];
        StartModalCommon(ModalKind.Opening, vp0, Vector3.Zero);
        OpeningHeader();
    }

    void OpeningHeader()
    {
        // The sill is measured from the wall bottom: a window with Bottom = opWallBottom + 0.9
        // shows sill 0.90.
        modal.Header = $"Wall Opening {opRect.Width:0.00} x {opRect.Height:0.00} m, sill {opRect.Bottom - opWallBottom:0.00} m: "
            + $"pull the sides or the middle   D door  W window   R A G C rect / arch / gothic / round   + - segments   Enter cut  Esc cancel";
    }

    /// <summary>
    /// Only the first WallOpeningModifier on the object is used; null if there is none.
    /// </summary>
    WallOpeningModifier OpeningModifierOf(SceneObject o) => o.Modifiers.OfType<WallOpeningModifier>().FirstOrDefault();

    /// <summary>Wall limits along the opening's up axis: what the presets rest on (the floor edges).</summary>
    void WallLimits()
    {
        (Vector3 _, Vector3 a, Vector3 b) = opRect.Axes();
        // The limits are read from the object's base mesh vertices, not from the evaluated mesh.
        PolyMesh ev = opObj.Mesh;
        float bot = float.MaxValue, top = float.MinValue;
        foreach (Vector3 v in ev.Verts)
        {
            // Vertices more than 1 cm off the opening's plane are skipped, so only points lying in
            // the wall's plane count; e.g. for a 3 m wall clicked at 1.2 m height, bot = -1.2 and
            // top = 1.8.
            if (MathF.Abs(Vector3.Dot(v - opRect.Origin, b)) > 0.01f) continue;   // only the wall faces
            float u = Vector3.Dot(v - opRect.Origin, a);
            bot = MathF.Min(bot, u); top = MathF.Max(top, u);
        }
        // When no vertex lies in the plane, 0 and 3 m are used as the bottom and top.
        opWallBottom = bot < float.MaxValue ? bot : 0f;
        opWallTop = top > float.MinValue ? top : 3f;
    }

    /// <summary>The opening's plane point under the cursor (wall-local x = along the wall, y = up).</summary>
    bool OpeningPlanePoint(Viewport vp, out Vector2 xy)
    {
        // Returns false with xy at zero when the ray misses the plane or the world matrix cannot
        // be inverted.
        xy = default;
        Matrix4x4 m = opObj.World;
        (Vector3 ax, Vector3 up, Vector3 n) = opRect.Axes();
        // The ray hit is found in world space, then taken back to object space so dot products
        // with the local axes give wall coordinates relative to the origin.
        Vector3 worldO = Vector3.Transform(opRect.Origin, m);
        Vector3 worldN = Vector3.Normalize(Vector3.TransformNormal(n, m));
        Vector3 hit;
        if (!Picking.RayPlane(RayAt(vp, Input.Mouse), worldO, worldN, out hit)) return false;
        if (!Matrix4x4.Invert(m, out Matrix4x4 inv)) return false;
        Vector3 local = Vector3.Transform(hit, inv);
        xy = new Vector2(Vector3.Dot(local - opRect.Origin, ax), Vector3.Dot(local - opRect.Origin, up));
        return true;
    }

    /// <summary>Snaps a wall coordinate: 1 cm, 10 cm with Ctrl.</summary>
    float OpSnap(float v) { float s = Input.Ctrl ? 0.1f : 0.01f; return MathF.Round(v / s) * s; }

    /// <summary>Screen spot of an opening point (wall-local) through the viewport camera.</summary>
    Vector2 OpScreen(Viewport vp, float x, float y)
    {
        Vector3 p = Vector3.Transform(opRect.At(x, y), opObj.World);
        // Points that fail to project go to -9999, far outside the 12 px hover radius used for
        // handles.
        return vp.Camera.Project(p, vp.W, vp.H, out Vector2 s, out _) ? vp.ToScreen(s) : new Vector2(-9999, -9999);
    }

    void OpeningMouse(Viewport hv)
    {
        // The object is looked up again by Id each frame, and the tool cancels if it has left the
        // scene.
        if (opObj == null || Scene.Find(opObj.Id) == null) { CancelModal(); return; }
        opObj = Scene.Find(opObj.Id);
        // WantCaptureMouse stops clicks over ImGui windows from reaching the wall.
        bool wantMouse = ImGuiV.GetIO().WantCaptureMouse;
        if (opPhase == 0)                                   // drag the rectangle on the wall
        {
            if (opRect == null)
            {
                // Phase 0 starts with a left press that must hit a face of the selected object.
                if (Input.Pressed(MouseButtons.Left) && hv != null && !wantMouse)
                {
                    PickHit? hit = Picking.PickFace(opObj, RayAt(hv, Input.Mouse), true);
                    if (hit == null) { SetStatus("Wall Opening: click on the selected wall."); return; }
                    PolyMesh ev = opObj.Evaluated();
                    if (!Matrix4x4.Invert(opObj.World, out Matrix4x4 inv)) return;
                    // The origin is the hit point in object space, so all later wall x and y
                    // values are offsets from the click point.
                    opRect = new OpeningRect { Origin = Vector3.Transform(hit.Value.Point, inv), Normal = ev.FaceNormal(hit.Value.Face) };
                    WallLimits();
                    opGrab = Vector2.Zero;     // phase 0 anchors the rectangle, not a grabbed handle
                }
            }
            else if (hv != null
                && OpeningPlanePoint(hv, out Vector2 xy))
            {
                // The rectangle spans from the origin to the snapped cursor in any direction; e.g.
                // a cursor at (-0.8, 1.1) gives Left -0.8, Right 0, Bottom 0, Top 1.1.
                float x = OpSnap(xy.X), y = OpSnap(xy.Y);
                opRect.Left = MathF.Min(0, x); opRect.Right = MathF.Max(0, x);
                opRect.Bottom = MathF.Min(0, y); opRect.Top = MathF.Max(0, y);
                modal.Header = $"Wall Opening {opRect.Width:0.00} x {opRect.Height:0.00} m";
            }
            // Releasing the button ends the drag and moves to phase 1.
            if (opRect != null && hv != null && !Input.Down(MouseButtons.Left))
            {
                // A click without a real drag (under 5 cm on either side) becomes a 1.2 x 1.2 m
                // rectangle centred on the click.
                if (opRect.Width < 0.05f || opRect.Height < 0.05f) { opRect.Left = -0.6f; opRect.Right = 0.6f; opRect.Bottom = -0.6f; opRect.Top = 0.6f; }
                opPhase = 1; OpeningHeader();
            }
            if (Input.Pressed(MouseButtons.Right)) CancelModal();
            return;
        }
        // Falls back to the modal's viewport when no viewport is hovered.
        Viewport vp = hv ?? modal.Vp;                       // tune: handles and rectangle move
        if (opHandle < 0)
        {
            opHover = -1;
            if (vp != null && !wantMouse)
            {
                // Here cy is the horizontal middle and cx the vertical middle of the rectangle.
                float cy = (opRect.Left + opRect.Right) * 0.5f, cx = (opRect.Bottom + opRect.Top) * 0.5f;
                // Handle order is 0 left, 1 right, 2 bottom, 3 top, 4 middle; the switch below and
                // OpeningOverlay use the same order.
                Vector2[] spots = { OpScreen(vp, opRect.Left, cx), OpScreen(vp, opRect.Right, cx),
                    OpScreen(vp, cy, opRect.Bottom), OpScreen(vp, cy, opRect.Top), OpScreen(vp, cy, cx) };
                // The nearest handle within 12 px wins; if none is near, a point strictly inside
                // the rectangle picks the move handle 4.
                float best = 12;
                for (int i = 0; i < spots.Length; i++)
                {
                    float d = Vector2.Distance(spots[i], Input.Mouse);
                    if (d < best) { best = d; opHover = i; }
                }
                if (opHover < 0 && OpeningPlanePoint(vp, out Vector2 xy)
                    && xy.X > opRect.Left && xy.X < opRect.Right && xy.Y > opRect.Bottom && xy.Y < opRect.Top) opHover = 4;
            }
            // The grab stores the cursor's plane point and a copy of the rectangle, and drags are
            // applied as offsets from these, so snapping errors do not build up frame to frame.
            if (opHover >= 0 && Input.Pressed(MouseButtons.Left) && OpeningPlanePoint(vp, out Vector2 g))
            { opHandle = opHover; opGrab = g; opGrabRect = opRect.Copy(); }
            if (Input.Pressed(MouseButtons.Right)) CancelModal();
            return;
        }
        if (OpeningPlanePoint(vp, out Vector2 xy2))
        {
            Vector2 d = xy2 - opGrab;
            OpeningRect g0 = opGrabRect;
            switch (opHandle)
            {
                // Each side stays at least 5 cm from the opposite one: with Right at 0.6, dragging
                // Left to 0.7 leaves it at 0.55.
                case 0: opRect.Left = MathF.Min(OpSnap(g0.Left + d.X), opRect.Right - 0.05f); break;
                case 1: opRect.Right = MathF.Max(OpSnap(g0.Right + d.X), opRect.Left + 0.05f); break;
                case 2: opRect.Bottom = MathF.Min(OpSnap(g0.Bottom + d.Y), opRect.Top - 0.05f); break;
                case 3: opRect.Top = MathF.Max(OpSnap(g0.Top + d.Y), opRect.Bottom + 0.05f); break;
                case 4:
                    // A move snaps the offset rather than the sides, so the size is kept exactly.
                    float dx = OpSnap(d.X), dy = OpSnap(d.Y);
                    opRect.Left = g0.Left + dx; opRect.Right = g0.Right + dx;
                    opRect.Bottom = g0.Bottom + dy; opRect.Top = g0.Top + dy;
                    break;
            }
            // Only an edited hole belongs to the modifier already, so only then does the mesh need
            // rebuilding.
            if (opEditIndex >= 0) opObj.Touch();
            OpeningHeader();
        }
        // Releasing the button drops the grabbed handle.
        if (!Input.Down(MouseButtons.Left)) opHandle = -1;
    }

    void OpeningKeys()
    {
        // Keys act only in the tuning phase and never while an ImGui text field has focus.
        if (opPhase != 1) return;
        if (ImGuiV.GetIO().WantTextInput) return;
        // Passing false ignores key repeat, so holding a key fires once.
        bool P(ImGuiKey k) => ImGuiV.IsKeyPressed(k, false);
        if (P(ImGuiKey.D)) OpeningPreset(true);              // door: from the floor
        if (P(ImGuiKey.W)) OpeningPreset(false);             // window
        if (P(ImGuiKey.R)) OpeningShapeSet(OpeningShape.Rect);
        if (P(ImGuiKey.A)) OpeningShapeSet(OpeningShape.Arch);
        if (P(ImGuiKey.G)) OpeningShapeSet(OpeningShape.Gothic);
        if (P(ImGuiKey.C)) OpeningShapeSet(OpeningShape.Round);
        if (P(ImGuiKey.S)) OpeningShapeSet(OpeningShape.Segmental);
        // Segment counts step by 2, and OpeningSegments clamps them to 3..96.
        if (P(ImGuiKey.Equal) || P(ImGuiKey.KeypadAdd)) OpeningSegments(opRect.Segments + 2);
        if (P(ImGuiKey.Minus) || P(ImGuiKey.KeypadSubtract)) OpeningSegments(opRect.Segments - 2);
    }

    void OpeningShapeSet(OpeningShape shape) { opRect.Shape = shape; if (opEditIndex >= 0) opObj.Touch(); OpeningHeader(); }
    /// <summary>
    /// E.g. 3 - 2 = 1 clamps back to 3.
    /// </summary>
    void OpeningSegments(int n) { opRect.Segments = Math.Clamp(n, 3, 96); if (opEditIndex >= 0) opObj.Touch(); OpeningHeader(); }

    /// <summary>Door (2.1 m high, from the floor) or window (1.2 m high, 0.9 m sill), centred on the opening.</summary>
    void OpeningPreset(bool door)
    {
        float cx = (opRect.Left + opRect.Right) * 0.5f;
        // A window is widened to at least 0.6 m; for a door, w is set again next: the current
        // width if it is at least 0.6 m, else 1 m (a 0.4 m rectangle becomes a 1 m door).
        float w = door ? MathF.Max(opRect.Width, 0.9f) : MathF.Max(opRect.Width, 0.6f);
        if (door) { w = opRect.Width >= 0.6f ? opRect.Width : 1f; opRect.Bottom = opWallBottom; opRect.Top = opWallBottom + 2.1f; }
        else { opRect.Bottom = opWallBottom + 0.9f; opRect.Top = opRect.Bottom + 1.2f; }
        // The new width is centred on the old horizontal centre.
        opRect.Left = cx - w * 0.5f; opRect.Right = cx + w * 0.5f;
        if (opEditIndex >= 0) opObj.Touch();
        OpeningHeader();
    }

    /// <summary>Enter: cut the hole (or keep editing means: enter again).</summary>
    void ConfirmOpening()
    {
        // The modal ends first, so even the early returns leave the tool.
        modal.Kind = ModalKind.None;
        if (opObj == null || opRect == null || opPhase != 1) return;
        // An edit was live on the modifier's rectangle and its undo record was taken at the start,
        // so only a rebuild and the dirty flag remain.
        if (opEditIndex >= 0) { opObj.Touch(); Dirty = true; SetStatus($"Opening {opRect.Width:0.00} x {opRect.Height:0.00} m updated."); return; }
        SceneObject o = opObj;
        // A copy goes into the modifier, so the modifier's rectangle is not the tool's opRect.
        OpeningRect rect = opRect.Copy();
        Do("Cut opening", () =>
        {
            WallOpeningModifier mod = OpeningModifierOf(o);
            // The modifier is created on the first cut, named uniquely from its default name.
            if (mod == null) { mod = new WallOpeningModifier { Name = ModifierStack.UniqueName(o.Modifiers, new WallOpeningModifier().Name) }; o.Modifiers.Add(mod); }
            mod.Openings.Add(rect); o.Touch();
        });
        // Evaluating right away makes the mesh rebuild with the new hole at once.
        int faces = o.Evaluated().Faces.Count;       // tripwire: still buildable
        SetStatus($"Opening {rect.Width:0.00} x {rect.Height:0.00} m cut (Wall Opening modifier: edit or remove it any time in the Modifiers tab).");
        opRect = null;
    }

    void CancelOpening()
    {
        // Fields are copied back one by one instead of replacing opRect, because opRect is the
        // same object the modifier holds; the undo record from EditOpening is then dropped.
        if (opEditIndex >= 0 && opRect != null && opBefore != null)
        {
            opRect.Left = opBefore.Left; opRect.Right = opBefore.Right;
            opRect.Bottom = opBefore.Bottom; opRect.Top = opBefore.Top; opRect.Shape = opBefore.Shape; opRect.Segments = opBefore.Segments; opObj?.Touch();
            Undo.DropLast();
        }                                            // cancelling an edit changes nothing
        opRect = null; opEditIndex = -1;
    }

    /// <summary>The opening's outline + the wall lines the cut draws, in viewports.</summary>
    void OpeningLines()
    {
        if (modal.Kind != ModalKind.Opening || opRect == null || opObj == null) return;
        Matrix4x4 m = opObj.World;
        // Maps wall coordinates to world space through the object's matrix.
        Vector3 P(float x, float y) => Vector3.Transform(opRect.At(x, y), m);
        Vector4 col = new(1f, 0.82f, 0.1f, 1f);                   // editing yellow
        var pts = opRect.Outline();
        // The index wraps with % so the last outline point joins the first.
        for (int i = 0; i < pts.Count; i++) { Vector2 a = pts[i], b = pts[(i + 1) % pts.Count]; lines.Line(P(a.X, a.Y), P(b.X, b.Y), col); }
        // Non-rectangular shapes also get their bounding rectangle drawn at 35% alpha.
        if (opRect.Shape != OpeningShape.Rect)                     // ghost of the cut: the bounding rect
        {
            Vector4 ghost = new(1f, 0.82f, 0.1f, 0.35f);
            Vector3 l0 = P(opRect.Left, opRect.Bottom), r0 = P(opRect.Right, opRect.Bottom), r1 = P(opRect.Right, opRect.Top), l1 = P(opRect.Left, opRect.Top);
            lines.Line(l0, r0, ghost); lines.Line(r0, r1, ghost); lines.Line(r1, l1, ghost); lines.Line(l1, l0, ghost);
        }
    }

    /// <summary>The rectangle's handles and the roomy size panel, in the overlay.</summary>
    void OpeningOverlay(ImDrawListPtr dl, Viewport vp)
    {
        // Handles show only in the tuning phase and only in the active viewport.
        if (modal.Kind != ModalKind.Opening || opRect == null || opPhase != 1 || vp != Viewports[ActiveViewport]) return;
        float cx = (opRect.Left + opRect.Right) * 0.5f, cy = (opRect.Bottom + opRect.Top) * 0.5f;
        Vector2[] s = { OpScreen(vp, opRect.Left, cy), OpScreen(vp, opRect.Right, cy),
            OpScreen(vp, cx, opRect.Bottom), OpScreen(vp, cx, opRect.Top), OpScreen(vp, cx, cy) };
        for (int i = 0; i < s.Length; i++)
        {
            bool hot = i == opHover || i == opHandle;
            uint c = hot ? 0xFF60FFFFu : 0xFF20C8F0u;
            // The four side handles are filled dots; the middle one is a circle with a cross, and
            // all grow when hovered or grabbed.
            if (i < 4) dl.AddCircleFilled(s[i], hot ? 8 : 6, c, 16);
            else { dl.AddCircle(s[i], hot ? 10 : 8, c, 16, 2); dl.AddLine(s[i] - new Vector2(5, 0), s[i] + new Vector2(5, 0), c, 2); dl.AddLine(s[i] - new Vector2(0, 5), s[i] + new Vector2(0, 5), c, 2); }
        }
        string w = $"{opRect.Width:0.00} m", h = $"{opRect.Height:0.00} m";
        // The width label is centred above the top handle, and the height label sits to the right
        // of the right handle.
        dl.AddText(s[3] + new Vector2(-ImGuiV.CalcTextSize(w).X * 0.5f, -22), 0xFF60FFFFu, w);
        dl.AddText(s[1] + new Vector2(12, -8), 0xFF60FFFFu, h);
        // opPanelPos is placed 40 px right of whichever of the right or top handles lies further
        // right, at the top handle's height.
        opPanelPos = new Vector2(MathF.Max(s[1].X, s[3].X) + 40, s[3].Y);
    }

    #endregion
}
