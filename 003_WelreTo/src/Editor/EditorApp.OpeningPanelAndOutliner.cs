/*
 * Draws the opening tool's floating panel, the wall-opening modifier's list of cuts, a Clean Up
 * command and the scene outliner. The opening panel edits the shared opRect in place while the
 * opening modal is in its confirm phase. In the outliner, DrawOutlinerContents draws the toolbar,
 * opens the parents and folder of a newly active object, hashes the scene into a signature, and
 * calls BuildOutlinerRows only when that signature changes or a filter is on. It then draws the
 * cached orows through a list clipper. SetShowMode, CollapseAll and ExpandAll change the hidden
 * flags, outFilter and the closed-folder and closed-object sets that the signature and the row
 * builder read.
 */
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;
using ImGuiNET;
using WelreTo.Core;
using WelreTo.Core.Mesh;
using WelreTo.Core.Modifiers;
using WelreTo.Core.Scenes;
using WelreTo.Rendering;
using WelreTo.UI;

namespace WelreTo.Editor;

public sealed partial class EditorApp
{
    // opening panel : the opening is a RECTANGLE on the wall (right/bottom/left/top edges), shaped Rect / Arch /
    // Gothic / Flat arch / Round, cut once you confirm. Door and window are presets of that same rectangle.
    private void OpeningPanel()
    {
        // only during the Confirm phase of the opening tool; the panel sits at the viewport's top right.
        if (modal.Kind != ModalKind.Opening || opRect is null || opPhase != 1) return;
        // ImGuiCond.Always re-anchors the panel every frame, 240 px in from the active viewport's
        // right edge and 70 px down, so it follows viewport resizes.
        var vp = Viewports[ActiveViewport];
        ImGui.SetNextWindowPos(new Vector2(vp.X + vp.W - 240f, vp.Y + 70f), ImGuiCond.Always);
        ImGui.SetNextWindowBgAlpha(0.92f);
        ImGui.Begin("##openingpanel", ImGuiWindowFlags.AlwaysAutoResize | ImGuiWindowFlags.NoResize | ImGuiWindowFlags.NoCollapse | ImGuiWindowFlags.NoTitleBar | ImGuiWindowFlags.NoSavedSettings
            | ImGuiWindowFlags.NoScrollbar | ImGuiWindowFlags.NoFocusOnAppearing);
        Ui.Heading("Wall Opening");
        float w  = opRect.Width;
        float h  = opRect.Height;
        // The sill is measured from the wall's base rather than from zero, e.g. opWallBottom 0.2
        // and Bottom 1.1 show a sill of 0.90 m.
        float sl = opRect.Bottom - opWallBottom;
        bool changed = false;
        ImGui.SetNextItemWidth(160);
        // Width and height are floored again at 0.05 when applied below, so a typed value outside
        // the drag range cannot give an empty or inverted rectangle.
        changed |= ImGui.DragFloat("Width", ref w, 0.01f, 0.05f, 50f, "%.2f m");
        ImGui.SetNextItemWidth(160);
        changed |= ImGui.DragFloat("Height", ref h, 0.01f, 0.05f, 50f, "%.2f m");
        ImGui.SetNextItemWidth(160);
        changed |= ImGui.DragFloat("Sill", ref sl, 0.01f, -50f, 50f, "%.2f m");
        TutRect("op_width");
        if (changed)
        {
            // A resize keeps the horizontal centre and pins the bottom to the sill, e.g. Left 1.0,
            // Right 2.0 and a new width of 1.6 give cx 1.5, Left 0.7 and Right 2.3; opWallBottom
            // 0, sill 0.9 and height 1.2 give Bottom 0.9 and Top 2.1.
            float cx = (opRect.Left + opRect.Right) * 0.5f;
            opRect.Left  = cx - MathF.Max(w, 0.05f) * 0.5f; opRect.Right = cx + MathF.Max(w, 0.05f) * 0.5f;
            opRect.Bottom = opWallBottom + sl; opRect.Top = opRect.Bottom + MathF.Max(h, 0.05f);
            // Only an opening that already exists (opEditIndex >= 0) touches the object here, so
            // its cut is re-evaluated while the fields change.
            if (opEditIndex >= 0) opObj.Touch();
            OpeningHeader();                    // the opening header line tracks the fields live
        }
        // the two presets, then the five shapes; the letter in the tooltip is the shortcut.
        if (ImGui.Button("Door (D)",   new Vector2(78, 0))) OpeningPreset(true);
        ImGui.SameLine();
        if (ImGui.Button("Window (W)", new Vector2(78, 0))) OpeningPreset(false);
        // Each entry holds the button label, the shape it sets and the shortcut letter appended to
        // its tooltip.
        var shapes = new[] { ("Rect", OpeningShape.Rect, "R"), ("Arch", OpeningShape.Arch, "A"),
            ("Gothic", OpeningShape.Gothic, "G"), ("Flat arch", OpeningShape.FlatArch, "S"), ("Round", OpeningShape.Round, "C") };
        for (int i = 0; i < shapes.Length; i++)
        {
            if (i > 0) ImGui.SameLine(0, 4);
            // The current shape's button is drawn with the ToggleOn colour, and the push and pop
            // bracket only that one button.
            bool on = opRect.Shape == shapes[i].Item2;
            if (on) ImGui.PushStyleColor(ImGuiCol.Button, Theme.ToggleOn);
            if (ImGui.Button(shapes[i].Item1 + "##shape", new Vector2(52, 0))) OpeningShapeSet(shapes[i].Item2);
            if (on) ImGui.PopStyleColor();
            Theme.Tip((shapes[i].Item2 switch {
                OpeningShape.Rect     => "Straight rectangle",
                OpeningShape.Arch     => "Round top, as wide as the opening",
                OpeningShape.Gothic   => "Pointed church arch (two arcs meeting at the top)",
                OpeningShape.FlatArch => "Shallow curved head (a fifth of the width)",
                _                     => "Round or oval window filling the rectangle",
            }) + " (" + shapes[i].Item3 + ")");
            // The tutorial anchor uses the lowercased label, e.g. "Flat arch" gives "op_shape_flat
            // arch".
            TutRect("op_shape_" + shapes[i].Item1.ToLowerInvariant());
        }
        // Segments only matter for curved heads, so the slider is hidden for Rect and limited to 3
        // to 96 points.
        if (opRect.Shape != OpeningShape.Rect)
        {
            int seg = opRect.Segments;
            ImGui.SetNextItemWidth(160);
            if (ImGui.SliderInt("Segments", ref seg, 3, 96)) OpeningSegments(seg);
            Theme.Tip("Points on the curve: more = rounder, fewer = lighter for the game (+ / - keys).");
            TutRect("op_segments");
        }
        // The label depends on whether an existing opening is being edited, but both cases go
        // through ConfirmModal.
        if (ImGui.Button(opEditIndex >= 0 ? "Done (Enter)" : "Cut (Enter)", new Vector2(160, 26))) ConfirmModal();
        TutRect("op_cut");
        ImGui.End();
    }

    // the opening modifier's panel : a new cut starts the opening tool with this modifier active; existing cuts are
    // listed with an Edit (shows the rectangle in the viewport: move its sides, Enter) and a remove.
    private void WallOpeningFields(SceneObject o, WallOpeningModifier mod)
    {
        // This modifier's index in the stack is recorded as the object's active modifier before
        // the opening tool starts.
        if (ImGui.Button("+ Trace a new opening on the wall", new Vector2(-1f, 26f)))
        { activeModifier[o.Id] = o.Modifiers.IndexOf(mod); StartOpeningTool(); }
        Theme.Tip("Drag a rectangle on the wall, pull its sides, pick Rect / Arch / Round, Enter cuts. Also: right-click the wall > Cut opening.");
        if (mod.Openings.Count == 0) { Ui.TextDisabled("No opening yet."); return; }
        // The removal is deferred until after the loop so the list is not changed while its rows
        // are still being drawn, and it runs once inside Do under its own label.
        int remove = -1;
        for (int i = 0; i < mod.Openings.Count; i++)
        {
            var r = mod.Openings[i];
            // Every row has the same "Edit" and "x" labels, so the row index pushed as an ID keeps
            // their IDs apart.
            ImGui.PushID(i);
            ImGui.AlignTextToFramePadding();
            // Rect and FlatArch get no name prefix, but every non-Rect shape shows its segment
            // count, e.g. "2.  Arch 1.20 x 2.10 m, 24 seg.".
            Ui.Text($"{i + 1}.  " + (r.Shape == OpeningShape.Arch ? "Arch " :
                r.Shape == OpeningShape.Gothic ? "Gothic " : r.Shape == OpeningShape.Round ? "Round " : "")
                + $"{r.Width:0.00} x {r.Height:0.00} m" + (r.Shape != OpeningShape.Rect ? $", {r.Segments} seg." : ""));
            // The 96 px reserved on the right hold the 50 px Edit button, a 4 px gap and the 24 px
            // remove button.
            ImGui.SameLine(ImGui.GetContentRegionAvail().X - 96);
            if (ImGui.Button("Edit", new Vector2(50, 0)))
                EditOpening(o, mod, i);
            Theme.Tip("Shows the rectangle on the wall: pull its sides, Enter when done.");
            ImGui.SameLine(0f, 4);
            if (ImGui.Button("x", new Vector2(24, 0))) remove = i;
            Theme.Tip("Remove this opening (the wall closes again).");
            ImGui.PopID();
        }
        if (remove >= 0) Do("Remove opening", () => { mod.Openings.RemoveAt(remove); o.Touch(); });
    }

    // ---- Clean Up ------------------------------------------------------------------------------
    // Gives each selected mesh a Clean Up modifier (once) and reports the face count before and after.
    public void CleanUpSelected()
    {
        // Only selected objects with a mesh are cleaned up; with none, the current object is used
        // instead.
        var objs = SelObjects().Where(o => o.Mesh != null).ToList();
        if (objs.Count == 0 && Current is not null) objs.Add(Current);
        if (objs.Count == 0) { SetStatus("Select an object to clean up."); return; }
        int before = 0, after = 0;
        Do("Clean up", () =>
        {
            foreach (var o in objs)
            {
                // An object gets at most one Clean Up modifier; one that already has it keeps it
                // and is only touched so it re-evaluates.
                if (!o.Modifiers.OfType<CleanUpModifier>().Any())
                {
                    var cm = new CleanUpModifier();
                    // The default name is made unique within the object's stack before the
                    // modifier is added.
                    cm.Name = ModifierStack.UniqueName(o.Modifiers, cm.Name);
                    o.Modifiers.Add(cm);
                }
                o.Touch();
            }
        });
        // evaluate now so both the tab and the status line show the real result.
        foreach (var o in objs)
        {
            // Each object got a Clean Up modifier in the step above, so First finds the one whose
            // report is summed.
            var cm = o.Modifiers.OfType<CleanUpModifier>().First();
            // Evaluating here fills LastReport right away; objects whose report is still null add
            // nothing to the before and after totals.
            o.Evaluated(false, false);
            if (cm.LastReport is not null) { before += cm.LastReport.FacesBefore; after += cm.LastReport.FacesAfter; }
        }
        propTab = PropTab.Modifiers;
        SetStatus($"Clean up: {before:N0} -> {after:N0} faces, same shape (Clean Up modifier: tune or remove it in the Modifiers tab).");
    }

    // Sollumz type: what this object becomes on export.
    private static string SollumzType(SceneObject o) => o.GtaType switch
    {
        GtaObjectType.BoundComposite => "Bound Composite",
        GtaObjectType.MloRoom        => "MLO Room",
        GtaObjectType.MloPortal      => "MLO Portal",
        _                            => o.Gta.Fragment ? "Fragment" : "Drawable",
    };

    /// <summary>
    /// Uses the same cases as SollumzType, giving each export type its own outliner colour.
    /// </summary>
    private static Vector4 TypeColour(SceneObject o) => o.GtaType switch
    {
        GtaObjectType.BoundComposite => ColBound,
        GtaObjectType.MloRoom        => ColRoom,
        GtaObjectType.MloPortal      => ColPortal,
        _                            => o.Gta.Fragment ? ColFragment : ColDrawable,
    };

    // the outliner : search field, kind filter popup, Drawable / collision tools, show mode, then the rows.
    private unsafe void DrawOutlinerContents()
    {
        // The available width is read once, and the search field leaves PlayFallBack pixels for
        // the filter and folder buttons that follow on its line.
        float avail = ImGui.GetContentRegionAvail().X;
        ImGui.SetNextItemWidth(avail - PlayFallBack);
        ImGui.InputTextWithHint("##filter", "Find...", ref explorerFilter, 64);
        ImGui.SameLine(0, 4);
        bool filterOn = outFilter != OutFilter.None;
        if (filterOn) ImGui.PushStyleColor(ImGuiCol.Button, Theme.ToggleOn);
        // The button is highlighted while any kind filter bit is set, and the popup lists every
        // flag except None.
        if (ImGui.Button("≡##of", new Vector2(26, 0))) ImGui.OpenPopup("##outfilter");
        if (filterOn) ImGui.PopStyleColor();
        Theme.Tip(filterOn ? "Filter on: " + outFilter : "Show only some kinds of objects");
        if (ImGui.BeginPopup("##outfilter"))
        {
            Ui.Label("Show only", Theme.TextDim);
            foreach (var kind in Enum.GetValues<OutFilter>())
            {
                if (kind == OutFilter.None) continue;
                bool on = outFilter.HasFlag(kind);
                // Each checkbox sets or clears its own bit, e.g. ticking Lights gives outFilter |
                // Lights and leaves the other bits as they were.
                if (ImGui.Checkbox(FilterLabel(kind), ref on)) outFilter = on ? outFilter | kind : outFilter & ~kind;
            }
            ImGui.Separator();
            if (ImGui.Button("Clear", new Vector2(-1, 0))) outFilter = OutFilter.None;
            ImGui.EndPopup();
        }
        ImGui.SameLine(0, 4);
        if (ImGui.Button("+##nf", new Vector2(26, 0))) NewFolder(true);
        Theme.Tip("New folder (selected objects go inside)");

        // The three buttons share the width minus two 4 px gaps, and the last one takes whatever
        // remains with -1.
        float third = (avail - 8f) / 3f;
        if (ImGui.Button("Drawable", new Vector2(third, 0))) CreateDrawable();
        Theme.Tip("GIMS: put the selected game meshes (and their collision) under a new Drawable. One Drawable = one .ydr.");
        ImGui.SameLine(0, 4);
        if (ImGui.Button("Col group", new Vector2(third, 0))) CreateCollisionGroup();
        Theme.Tip("GIMS 'Drawable Col': a folder under the Drawable that holds its collision meshes (drag collisions into it)");
        ImGui.SameLine(0, 4);
        if (ImGui.Button("Collision", new Vector2(-1, 0))) CollisionFromSelection();
        Theme.Tip("Copy the selected meshes as Collision, into the Drawable's collision group");

        // The 64 px taken away cover the two 24 px buttons and the four 4 px gaps on this line.
        float modeW = (avail - 12f - 52f) / 3f;
        var modes = new[] { "All", "Drawables", "Collisions" };
        for (int i = 0; i < 3; i++)
        {
            if (i > 0) ImGui.SameLine(0, 4);
            if (Theme.Toggle(modes[i] + "##sm", showMode == i, new Vector2(modeW, 0))) SetShowMode(i);
        }
        Theme.Tip("Show only the drawables or only the collisions, in the view and in this list. All brings everything back.");
        ImGui.SameLine(0, 4);
        if (ImGui.Button("−##coll", new Vector2(24, 0))) CollapseAll();
        Theme.Tip("Collapse all");
        ImGui.SameLine(0, 4);
        if (ImGui.Button("+##expa", new Vector2(24, 0))) ExpandAll();
        Theme.Tip("Expand all");

        // Filtering means search text or any kind filter; the rows are then flat and are rebuilt
        // every frame.
        bool filtering = explorerFilter.Length > 0 || outFilter != OutFilter.None;
        // a newly active object (not clicked in this list) opens its parents and its folder, then gets scrolled to.
        if (ActiveId != outRevealSeen)
        {
            outRevealSeen = ActiveId;
            // A click in this list within the last 3 frames means the outliner made the object
            // active itself, so nothing is opened or scrolled.
            if (ImGui.GetFrameCount() - outClickFrame > 3)
            {
                var active = Scene.Find(ActiveId);
                if (active is not null)
                {
                    // Every ancestor is opened by removing it from closedObjs.
                    for (var p = Scene.Parent(active); p is not null; p = Scene.Parent(p)) closedObjs.Remove(p.Id);
                    var root = active;
                    while (Scene.Parent(root) is { } up) root = up;
                    // In map mode, every folder except the active root's own folder and those the
                    // user opened by hand is closed.
                    if (MapMode)
                        foreach (var folder in Scene.Folders)
                            if (folder != (root.Folder ?? "") && !outUserOpened.Contains(folder)) closedFolders.Add(folder);
                    closedFolders.Remove(root.Folder ?? "");
                    outRevealId = active.Id;
                    // A negative time forces the signature to be recomputed this frame, and
                    // outRevealId asks the drawing pass below to scroll to the row.
                    outlinerSigTime = -1;
                }
            }
        }

        // the rows are rebuilt only when this signature changes (big scenes recompute it at most every 0.25 s).
        bool forced = outlinerSigTime < 0;
        // Scenes of up to 3000 objects recompute the signature every frame; larger ones do so at
        // most every 0.25 s unless filtering or forced.
        bool recompute = (Scene.Objects.Count <= 3000 || ImGui.GetTime() - outlinerSigTime > 0.25) | filtering | forced;
        long sig = outlinerSig;
        if (recompute)
        {
            outlinerSigTime = ImGui.GetTime();
            // The signature mixes counts, ids, parents, folders, instance keys and each object's
            // identity hash, so a replaced object with the same Id still changes it.
            sig = Scene.Objects.Count * 7L + (filtering ? 1 : 0) + closedFolders.Count * 131L + closedObjs.Count * 8191L;
            foreach (var o in Scene.Objects)
                sig = sig * 1000003L + o.Id * 31L + o.ParentId * 17L + (o.Folder?.GetHashCode() ?? 0) + (o.InstanceKey == null ? 0 : 5) + RuntimeHelpers.GetHashCode(o);
            foreach (var folder in Scene.Folders) sig = sig * 31L + folder.GetHashCode();
            // Closed folders and closed objects are summed rather than chained, so the order of
            // the sets does not affect the result.
            foreach (var folder in closedFolders) sig += folder.GetHashCode();
            foreach (var id in closedObjs) sig += id * 92821L;
            sig = sig * 31L + (folderRename?.GetHashCode() ?? 0);
            if (MapMode)
                sig = sig * 31L + mapPinned.Count * 7919L + (mapActive?.GetHashCode() ?? 0) + interiors.Count * 104729L + (interiorActive?.GetHashCode() ?? 0) + Selected.Count * 13L;
        }
        // A rebuild happens whenever filtering is on, even if the signature is unchanged.
        if (filtering || sig != outlinerSig)
        {
            outlinerSig = sig;
            BuildOutlinerRows(filtering);
        }
        if (MapMode && outStreamedHidden > 0)
        {
            Ui.TextDisabled($"{outStreamedHidden} map(s) / interior(s) around the camera: view only");
            Theme.Tip("The HD around the camera is shown, not listed. Click a model in the view to edit it: its map comes here.");
        }

        ImGui.BeginChild("##objs", Vector2.Zero, ImGuiChildFlags.Border);
        outBandRows.Clear();
        // A row's top is its index times outRowH, e.g. row 100 at 20 px is y = 2000; if that is
        // off screen in a 400 px window, the scroll moves to 1840, placing the row 40% down.
        if (outRevealId >= 0)
        {
            int idx = orows.FindIndex(r => r.Obj is not null && r.Obj.Id == outRevealId);
            if (idx >= 0)
            {
                float y = idx * outRowH;
                float winH = ImGui.GetWindowHeight();
                if (y < ImGui.GetScrollY() || y + outRowH > ImGui.GetScrollY() + winH)
                    ImGui.SetScrollY(MathF.Max(0f, y - winH * 0.4f));
            }
            outRevealId = -1;
        }
        ImGui.PushStyleVar(ImGuiStyleVar.ItemSpacing, new Vector2(4, 2));
        // The clipper is created natively and destroyed after End, and only the visible row range
        // is drawn.
        var clipper = new ImGuiListClipperPtr(ImGuiNative.ImGuiListClipper_ImGuiListClipper());
        clipper.Begin(orows.Count);
        bool measured = false;
        while (clipper.Step())
        {
            for (int i = clipper.DisplayStart; i < clipper.DisplayEnd; i++)
            {
                var row = orows[i];
                // the object was replaced in the scene: take the live one, skip the row if it is gone
                if (row.Obj is not null && !ReferenceEquals(Scene.Find(row.Obj.Id), row.Obj))
                {
                    outlinerSigTime = -1;
                    var live = Scene.Find(row.Obj.Id);
                    if (live is null) continue;
                    row.Obj = live;
                }
                // Folder rows have depth 0 and are not indented; objects are indented by their
                // depth times the style's indent spacing.
                float indent = row.Depth * ImGui.GetStyle().IndentSpacing;
                if (indent > 0) ImGui.Indent(indent);
                if (row.Obj is null) FolderRow(row.Folder, row.FolderObjs);
                else ObjectRow(row.Obj, row.Kids);
                if (indent > 0) ImGui.Unindent(indent);
                // The first row height the clipper measures is stored for the reveal scroll in
                // later frames.
                if (!measured && clipper.ItemsHeight > 1f) { outRowH = clipper.ItemsHeight; measured = true; }
            }
        }
        clipper.End();
        clipper.Destroy();
        EndEyeDrag();
        ImGui.PopStyleVar();
        // the empty space under the rows: click clears the selection, drag starts a band, right-click has its menu
        ImGui.InvisibleButton("##empty", new Vector2(-1, MathF.Max(NodeRow, ImGui.GetContentRegionAvail().Y)));
        // A Ctrl-click in the empty area keeps the selection.
        if (ImGui.IsItemClicked(ImGuiMouseButton.Left) && !ImGui.GetIO().KeyCtrl)
        {
            Selected.Clear();
            SelectionChanged();
        }
        // A band selection starts only after a 4 px drag and only if none is already running.
        if (ImGui.IsItemActive() && !outBandStart.HasValue && ImGui.IsMouseDragging(ImGuiMouseButton.Left, 4f)) BeginOutlinerBand();
        if (ImGui.BeginPopupContextItem("##emptyctx"))
        {
            if (ImGui.MenuItem("New folder")) NewFolder(false);
            ImGui.Separator();
            if (ImGui.MenuItem("Collapse all")) CollapseAll();
            if (ImGui.MenuItem("Expand all")) ExpandAll();
            ImGui.EndPopup();
        }
        UpdateOutlinerBand();
        ImGui.EndChild();
    }

    /// <summary>
    /// Used by SetShowMode for the object itself and for its direct parent.
    /// </summary>
    private static bool IsCollisionObj(SceneObject o) => o.GtaType is GtaObjectType.BoundComposite or GtaObjectType.Collision;

    // show mode : 0 all, 1 drawables only, 2 collisions only. The visibility each object had before is kept and given back.
    private void SetShowMode(int mode)
    {
        if (mode == showMode) return;
        // The saved hidden flags are restored first, so a switch from mode 1 to mode 2 starts from
        // the user's own visibility.
        if (showModeHidden != null)
            foreach (var o in Scene.Objects)
                if (showModeHidden.TryGetValue(o.Id, out var wasHidden)) o.Hidden = wasHidden;
        showModeHidden = null;
        showMode = mode;
        // The three kind bits that show mode manages are cleared, then set again below to match
        // the new mode.
        outFilter &= ~(OutFilter.Meshes | OutFilter.Drawables | OutFilter.Collisions);
        if (mode == 0) { SetStatus("Showing everything."); return; }
        // The snapshot is taken before anything is hidden, so the next mode change can restore it.
        showModeHidden = Scene.Objects.ToDictionary(o => o.Id, o => o.Hidden);
        int shown = 0;
        foreach (var o in Scene.Objects)
        {
            // An object counts as collision if it or its direct parent is a bound composite or a
            // collision; grandparents are not checked.
            bool isCollision = IsCollisionObj(o) || (Scene.Parent(o) is { } parent && IsCollisionObj(parent));
            bool show = mode == 2 ? isCollision : !isCollision;
            // the Drawable node stays visible with its collisions
            if (!show && o.GtaType == GtaObjectType.Drawable && mode == 2) show = true;
            // An object that was hidden before stays hidden even when the mode shows it.
            o.Hidden = !show || showModeHidden[o.Id];
            if (show && o.Mesh is not null && o.Mesh.Faces.Count > 0) shown++;
        }
        outFilter |= mode == 2 ? OutFilter.Collisions : OutFilter.Meshes | OutFilter.Drawables;
        SetStatus(mode == 2 ? $"Collisions only ({shown} shown). All shows everything again." : $"Drawables only ({shown} shown). All shows everything again.");
    }

    private void CollapseAll()
    {
        // The root folder "" is closed too, and every object that has children is closed.
        foreach (var folder in AllFolders().Append("")) closedFolders.Add(folder);
        outUserOpened.Clear();
        foreach (var o in Scene.Objects)
            if (o.ParentId >= 0) closedObjs.Add(o.ParentId);
    }

    private void ExpandAll()
    {
        // Marking every folder as user-opened stops the map-mode reveal from closing them again.
        closedFolders.Clear();
        closedObjs.Clear();
        foreach (var folder in AllFolders()) outUserOpened.Add(folder);
    }

    // one row per folder, then its objects as a tree (flat when filtering).
    private void BuildOutlinerRows(bool filtering)
    {
        outlinerOrder.Clear();
        kidsOf.Clear();
        // The set of live ids lets an object whose parent is missing from the scene be treated as
        // a root.
        var ids = new HashSet<int>(Scene.Objects.Select(o => o.Id));

        void AddObj(SceneObject o, int depth)
        {
            outlinerOrder.Add(o.Id);
            // Kids are dropped while filtering, for a flat list, and below depth 32, which also
            // stops a parent cycle from recursing forever.
            var kids = filtering || depth > 32 || !kidsOf.TryGetValue(o.Id, out var found) ? NoKids : found;
            orows.Add(new ORow { Obj = o, Depth = depth, Kids = kids });
            // A closed object keeps its own row but its children are left out.
            if (kids.Count > 0 && !closedObjs.Contains(o.Id))
                foreach (var kid in kids) AddObj(kid, depth + 1);
        }

        instCount.Clear();
        foreach (var o in Scene.Objects)
        {
            if (o.ParentId >= 0 && ids.Contains(o.ParentId))
            {
                if (!kidsOf.TryGetValue(o.ParentId, out var list)) kidsOf[o.ParentId] = list = new List<SceneObject>();
                list.Add(o);
            }
            if (o.InstanceKey != null)
                instCount[o.InstanceKey] = instCount.TryGetValue(o.InstanceKey, out var n) ? n + 1 : 1;
        }
        var byFolder = new Dictionary<string, List<SceneObject>>();
        // The root folder "" comes first, then the scene's folders in order, then folders found
        // only on objects.
        var folders = new List<string> { "" };
        foreach (var folder in Scene.Folders)
            if (!folders.Contains(folder)) folders.Add(folder);
        foreach (var o in Scene.Objects)
        {
            string folder = o.Folder ?? "";
            if (folder != "" && !folders.Contains(folder)) folders.Add(folder);
            // While filtering, every object whose name matches and that passes FilterOk is listed
            // at top level; otherwise only roots are listed.
            bool listed = filtering
                ? (explorerFilter.Length == 0 || o.Name.Contains(explorerFilter, StringComparison.OrdinalIgnoreCase)) && FilterOk(o)
                : o.ParentId < 0 || !ids.Contains(o.ParentId);
            if (!listed) continue;
            if (!byFolder.TryGetValue(folder, out var list)) byFolder[folder] = list = new List<SceneObject>();
            list.Add(o);
        }
        orows.Clear();
        outStreamedHidden = 0;
        foreach (var folder in folders)
        {
            // map mode: the maps / interiors streamed around the camera are counted, not listed
            if (MapMode && !filtering && (IsViewOnlyMap(folder) || IsViewOnlyInterior(folder))) { outStreamedHidden++; continue; }
            var objs = byFolder.TryGetValue(folder, out var found) ? found : NoKids;
            // The root folder's row is left out when it is empty and other folders exist.
            if (folder == "" && objs.Count == 0 && folders.Count > 1) continue;
            orows.Add(new ORow { Folder = folder, FolderObjs = objs });
            // A folder that is being renamed stays expanded even if it is in closedFolders.
            if (!closedFolders.Contains(folder) || folderRename == folder)
                foreach (var o in objs) AddObj(o, 1);
        }
    }

    private static string FilterLabel(OutFilter f) => f switch
    {
        OutFilter.Meshes     => "Game meshes",
        OutFilter.Drawables  => "Drawable nodes",
        OutFilter.Collisions => "Collisions",
        OutFilter.Lights     => "Lights",
        OutFilter.Rooms      => "MLO rooms / portals",
        OutFilter.Instances  => "Instances only",
        OutFilter.Hidden     => "Hidden only",
        OutFilter.Selected   => "Selected only",
        _                    => f.ToString(),
    };
}
