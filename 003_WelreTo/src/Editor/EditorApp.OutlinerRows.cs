/*
 * Draws the outliner's folder and object rows with ImGui on every frame and applies what the user
 * does on them: eye and lock toggles, drag-to-hide across rows, inline renaming, tree open state,
 * selection, band selection, drag-and-drop linking and the right-click menus. Open or closed state
 * persists between frames in closedFolders and closedObjs. A rename in progress is kept in
 * folderRename or renameId, so that row draws an input field instead of a tree node on the next
 * frame. ObjectRow starts the eye drag in eyeDrag and eyeDragDone, later rows the mouse crosses
 * take the same state, and EndEyeDrag closes it once the button is up. ObjectDropTarget receives
 * the id payload set by ObjectRow's drag source, while CreateDrawable and CollisionGroupOf build
 * parent nodes that gather meshes under one drawable.
 */
using ImGuiNET;
using System.Linq;
using System.Numerics;
using System.Text.RegularExpressions;
using WelreTo.Core;
using WelreTo.Core.Addons;
using WelreTo.Core.Gta.Game;
using WelreTo.Core.Gta;
using WelreTo.Core.Gta.Map;
using WelreTo.Core.Mesh;
using WelreTo.Core.Scenes;
using WelreTo.Rendering;
using WelreTo.UI;

namespace WelreTo.Editor;

public sealed partial class EditorApp : IDisposable, IAddonHost
{
    /// <summary>
    /// Outliner filter test for one object. The type flags are ORed together: with Meshes and
    /// Lights both set, a mesh passes and a drawable fails, and with no type flag set every type
    /// passes. Instances, Hidden and Selected each add a further AND condition.
    /// </summary>
    private bool FilterOk(SceneObject o)
    {
        const OutFilter type = OutFilter.Meshes | OutFilter.Drawables | OutFilter.Collisions | OutFilter.Lights | OutFilter.Rooms;
        // Keeps only the type bits, so the other flags don't count as a type choice.
        var types = outFilter & type;
        if (types != 0)
        {
            bool ok = types.HasFlag(OutFilter.Meshes) && o.GtaType == GtaObjectType.Mesh ||
                types.HasFlag(OutFilter.Drawables) && o.GtaType == GtaObjectType.Drawable ||
                types.HasFlag(OutFilter.Collisions) && o.GtaType is GtaObjectType.Collision or GtaObjectType.CollisionFragment ||
                types.HasFlag(OutFilter.Lights) && o.GtaType == GtaObjectType.Light ||
                types.HasFlag(OutFilter.Rooms) && o.GtaType is GtaObjectType.Portal or GtaObjectType.TimeCycle;
            if (!ok) return false;
        }
        // An object counts as instanced only when instCount holds at least 2 for its InstanceKey;
        // a missing key or a count of 1 fails this filter.
        if (outFilter.HasFlag(OutFilter.Instances) &&
            (o.InstanceKey is null || !instCount.TryGetValue(o.InstanceKey, out int n) || n <= 1)) return false;
        if (outFilter.HasFlag(OutFilter.Hidden) && !o.Hidden) return false;
        if (outFilter.HasFlag(OutFilter.Selected) && !Selected.Contains(o.Id)) return false;
        return true;
    }

    // Zone under the mouse for the drag-to-toggle over the eye/lock column: the row's band,
    // from the window's left edge to just past the last item.
    private bool EyeColumnHovered()
    {
        // Uses the rect of the most recently submitted item. The band reaches down by one
        // ItemSpacing so the gap below a row still counts as that row, and 30 px past the item to
        // the right.
        Vector2 min = ImGui.GetItemRectMin(), max = ImGui.GetItemRectMax();
        Vector2 m = ImGui.GetMousePos();
        return m.Y >= min.Y && m.Y < max.Y + ImGui.GetStyle().ItemSpacing.Y
            && m.X >= ImGui.GetWindowPos().X && m.X <= max.X + 30f;
    }

    // Ends the eye drag once the mouse is up; after hiding, leaves sub-object editing if the current object got hidden.
    private void EndEyeDrag()
    {
        // eyeDrag is -1 with no drag, 1 while hiding and 0 while showing; nothing is ended while
        // the left button is still held.
        if (eyeDrag < 0 || ImGui.IsMouseDown(ImGuiMouseButton.Left)) return;
        // Only a hiding drag can leave the current object hidden, so only then is the editing
        // level checked.
        if (eyeDrag == 1) DropHiddenFromSelection();
        eyeDrag = -1;
        eyeDragDone.Clear();
    }

    private void DropHiddenFromSelection()
    {
        // Sub-object editing on a hidden current object falls back to Object level; at Object
        // level, or with a visible Current, nothing changes.
        if (Level != SubObject.Object && Current is { Hidden: true })
            SetLevel(SubObject.Object);
    }

    // What the eye, the lock and the dragged row think of as the target: the row itself,
    // grouped with its descendants; if the row is part of the selection, the whole selection.
    private IEnumerable<SceneObject> RowTargets(SceneObject o)
    {
        // A row that is one of several selected objects acts for the whole selection; an
        // unselected row, or the only selected one, acts for itself alone.
        var list = Selected.Contains(o.Id) && Selected.Count > 1
            ? SelObjects().ToList() : [o];
        // The set removes overlaps, so a selected parent and its selected child yield the child
        // once.
        var done = new HashSet<SceneObject>();
        foreach (var s in list)
        {
            done.Add(s);
            foreach (var d in Scene.Descendants(s))
                done.Add(d);
        }
        return done;
    }

    // A folder row: click selects its objects, double-click renames it.
    private void FolderRow(string folder, List<SceneObject> objs)
    {
        ImGui.PushID("F:" + folder);
        // An empty folder counts as neither all hidden nor all frozen, so its buttons draw as
        // visible and unlocked.
        bool allHidden = objs.Count > 0 && objs.All(o => o.Hidden);
        bool allFrozen = objs.Count > 0 && objs.All(o => o.Frozen);
        if (EyeButton(!allHidden))
        {
            // With any object visible the eye hides them all; only when every object is hidden
            // does it show them.
            foreach (var o in objs) o.Hidden = !allHidden;
            if (!allHidden) DropHiddenFromSelection();
        }
        ImGui.SameLine(0, 2);
        if (FreezeButton(allFrozen))
            foreach (var o in objs) o.Frozen = !allFrozen;
        ImGui.SameLine(0, 4);

        // The empty folder name is the default folder; it is never renamed or deleted here.
        string label = folder == "" ? "0 (default)" : folder;
        if (folderRename == folder && folder != "")
        {
            ImGui.SetNextItemWidth(-1);
            if (folderRenameFocus) { ImGui.SetKeyboardFocusHere(); folderRenameFocus = false; }
            // Enter applies the trimmed text, limited by the 63-character buffer size.
            if (ImGui.InputText("##frn", ref folderRenameBuf, 63,
                ImGuiInputTextFlags.EnterReturnsTrue | ImGuiInputTextFlags.AutoSelectAll))
                RenameFolder(folder, folderRenameBuf.Trim());
            // Fires after Enter as well as on losing focus, so both leave rename mode.
            if (ImGui.IsItemDeactivated()) folderRename = null;
            ImGui.PopID();
            return;
        }
        // Folders are open unless listed in closedFolders. The state is forced each frame, so only
        // a change ImGui reports on this frame (arrow or double-click) is written back to the
        // sets.
        bool want = !closedFolders.Contains(folder);
        ImGui.SetNextItemOpen(want);
        // The label is drawn by hand next to the icon.
        bool open = ImGui.TreeNodeEx("##fold", ImGuiTreeNodeFlags.OpenOnArrow |
            ImGuiTreeNodeFlags.OpenOnDoubleClick | ImGuiTreeNodeFlags.SpanAvailWidth
            | ImGuiTreeNodeFlags.NoTreePushOnOpen, "");
        if (open != want)
        {
            if (open) { closedFolders.Remove(folder); outUserOpened.Add(folder); }
            else { closedFolders.Add(folder); outUserOpened.Remove(folder); }
        }
        Vector2 rowMin = ImGui.GetItemRectMin();
        // A click that toggled the arrow doesn't select.
        if (ImGui.IsItemClicked(ImGuiMouseButton.Left) && !ImGui.IsItemToggledOpen())
        {
            // A double-click on a named folder starts renaming; any other click selects the
            // folder's objects, passing whether Ctrl is held.
            if (ImGui.IsMouseDoubleClicked(ImGuiMouseButton.Left) && folder != "")
            { folderRename = folder; folderRenameBuf = folder; folderRenameFocus = true; }
            else SelectObjects(objs, ImGui.GetIO().KeyCtrl);
        }
        FolderDropTarget(folder);
        if (ImGui.BeginPopupContextItem("##fctx"))
        {
            if (ImGui.MenuItem("Select objects")) SelectObjects(objs, false);
            if (ImGui.MenuItem("Collapse all")) CollapseAll();
            if (ImGui.MenuItem("Expand all")) ExpandAll();
            if (ImGui.MenuItem("Move selection here", null, false, Selected.Count > 0))
                MoveToFolder(SelObjects().ToList(), folder, true);
            ImGui.Separator();
            if (ImGui.MenuItem("Expand all"))
            { closedFolders.Clear(); closedObjs.Clear(); }
            if (ImGui.MenuItem("Collapse all"))
                foreach (var s in Scene.Objects) closedObjs.Add(s.Id);
            ImGui.Separator();
            // The save items appear only in map mode and when the folder name is a key of mapDocs.
            if (MapMode && mapDocs.TryGetValue(folder, out var fm))
            {
                if (ImGui.MenuItem("Save this .ymap", "Ctrl+S")) SaveMapDoc(fm);
                if (ImGui.MenuItem("Save this .ymap as...")) SaveMapDoc(fm, true);
                ImGui.Separator();
            }
            if (ImGui.MenuItem("New folder")) NewFolder();
            if (folder != "")
            {
                if (ImGui.MenuItem("Rename")) { folderRename = folder; folderRenameBuf = folder; folderRenameFocus = true; }
                if (ImGui.MenuItem("Delete folder (keep objects)")) DeleteFolder(folder);
            }
            ImGui.EndPopup();
        }
        // Icon, name and object count are drawn on the window draw list after the tree node,
        // starting at the label offset.
        var dl0 = ImGui.GetWindowDrawList();
        float tx0 = rowMin.X + ImGui.GetTreeNodeToLabelSpacing();
        float h0 = ImGui.GetTextLineHeight();
        DrawFolderIcon(dl0, new Vector2(tx0, rowMin.Y + 1), h0, null);
        dl0.AddText(new Vector2(tx0 + 18, rowMin.Y), ImGui.GetColorU32(ImGuiCol.Text), label);
        // The count sits 6 px after the label, which starts 18 px past the icon origin.
        dl0.AddText(new Vector2(tx0 + 24 + ImGui.CalcTextSize(label).X, rowMin.Y),
            ImGui.GetColorU32(ImGuiCol.TextDisabled), $"{objs.Count}");
        ImGui.PopID();
    }

    private void ObjectRow(SceneObject o, List<SceneObject> kids)
    {
        ImGui.PushID(o.Id);
        EyeButton(!o.Hidden);
        TutRect("eye:" + o.Id);
        // A press on the eye starts a drag: the row's new state goes to all its RowTargets and is
        // kept in eyeDrag. Later rows the mouse crosses take that state once each, tracked in
        // eyeDragDone, with their descendants but not the selection.
        if (ImGui.IsItemActivated())
        {
            bool hide = !o.Hidden; // the drag paints this state onto every row it passes
            eyeDrag = hide ? 1 : 0;
            eyeDragDone.Clear(); eyeDragDone.Add(o.Id);
            foreach (var t in RowTargets(o)) t.Hidden = hide;
        }
        else if (eyeDrag >= 0 && !eyeDragDone.Contains(o.Id) && EyeColumnHovered())
        { eyeDragDone.Add(o.Id); o.Hidden = eyeDrag == 1; foreach (var d in Scene.Descendants(o)) d.Hidden = eyeDrag == 1; }
        ImGui.SameLine(0, 2);
        // The lock gives all RowTargets this row's inverted frozen state, so a mixed selection
        // ends up uniform.
        if (FreezeButton(o.Frozen))
        {
            bool freeze = !o.Frozen;
            foreach (var t in RowTargets(o)) t.Frozen = freeze;
        }
        ImGui.SameLine(0, 4);
        if (renameId == o.Id)
        {
            ImGui.SetNextItemWidth(-1);
            if (renameFocus) { ImGui.SetKeyboardFocusHere(); renameFocus = false; }
            // An empty trimmed name is ignored but still leaves rename mode; a real one is applied
            // through Do under the label "Rename".
            if (ImGui.InputText("##rn", ref renameBuf, 63, ImGuiInputTextFlags.EnterReturnsTrue | ImGuiInputTextFlags.AutoSelectAll))
            { var newName = renameBuf.Trim(); if (newName.Length > 0) Do("Rename", () => o.Name = newName); renameId = -1; }
            if (ImGui.IsItemDeactivated()) renameId = -1;
            ImGui.PopID();
            return;
        }
        bool sel = Selected.Contains(o.Id);
        // Rows without children are leaves and never open; others are open unless listed in
        // closedObjs.
        bool open = kids.Count > 0 && !closedObjs.Contains(o.Id);
        if (sel)
        {
            // The active object gets a stronger red than other selected rows; hover multiplies RGB
            // by 1.15 and keeps alpha.
            var hi = o.Id == ActiveId ? new Vector4(0.62f, 0.27f, 0.27f, 0.85f) : new Vector4(0.5f, 0.24f, 0.24f, .6f);
            ImGui.PushStyleColor(ImGuiCol.Header, hi);
            ImGui.PushStyleColor(ImGuiCol.HeaderHovered, hi * new Vector4(1.15f, 1.15f, 1.15f, 1));
            ImGui.PushStyleColor(ImGuiCol.HeaderActive, hi);
        }
        var flags = ImGuiTreeNodeFlags.OpenOnArrow | ImGuiTreeNodeFlags.SpanAvailWidth
            | ImGuiTreeNodeFlags.NoTreePushOnOpen | (sel ? ImGuiTreeNodeFlags.Selected : 0)
            | (kids.Count == 0 ? ImGuiTreeNodeFlags.Leaf : 0);
        if (kids.Count > 0) ImGui.SetNextItemOpen(open);
        bool nodeOpen = ImGui.TreeNodeEx("##obj", flags, "");
        // Pops exactly the three colors pushed above, and only when they were pushed.
        if (sel) ImGui.PopStyleColor(3);
        if (kids.Count > 0 && nodeOpen != open)
        { if (nodeOpen) closedObjs.Remove(o.Id); else closedObjs.Add(o.Id); }
        // The label is drawn by hand over this row; a press on the name starts a drag-and-drop,
        // a press past it starts a band selection.
        Vector2 rowMin = ImGui.GetItemRectMin(), rowMax = ImGui.GetItemRectMax();
        TutRect("row:" + o.Id);
        // Each drawn row's vertical span is recorded so a band selection can test which rows it
        // covers.
        outBandRows.Add((o.Id, rowMin.Y, rowMax.Y));
        // The name ends at the arrow spacing plus 24 px plus the name width. It is compared with
        // where the press began, not with the current mouse position.
        float labelEnd = rowMin.X + ImGui.GetTreeNodeToLabelSpacing() + 24f + ImGui.CalcTextSize(o.Name).X;
        bool overName = ImGui.GetIO().MouseClickedPos[0].X <= labelEnd;
        if (ImGui.IsItemClicked(ImGuiMouseButton.Left) && !ImGui.IsItemToggledOpen())
        {
            if (ImGui.IsMouseDoubleClicked(ImGuiMouseButton.Left))
            { renameId = o.Id; renameBuf = o.Name; renameFocus = true; }
            else OutlinerClick(o);
        }
        // A band selection starts only from a press past the name, after more than 4 px of
        // dragging, and when no band is already running.
        if (ImGui.IsItemActive() && !overName && outBandStart is null &&
            ImGui.IsMouseDragging(ImGuiMouseButton.Left, 4f))
            BeginOutlinerBand();
        // The payload is the pressed row's id as a 4-byte int; the preview counts the whole
        // selection when that row is selected.
        if (overName && outBandStart is null && ImGui.BeginDragDropSource())
        {
            dragObjId = o.Id;
            int dragId = o.Id;
            unsafe { ImGui.SetDragDropPayload(ObjDragType, (nint)(&dragId), sizeof(int)); }
            int n = Selected.Contains(o.Id) ? Selected.Count : 1;
            ImGui.Text(n > 1 ? $"{n} objects" : o.Name);
            Ui.TextDisabled("on an object = link as child   |   on a folder = unlink");
            ImGui.EndDragDropSource();
        }
        ObjectDropTarget(o);
        // inst is 1 for objects without an InstanceKey or whose key isn't in instCount.
        int inst = o.InstanceKey is { } k && instCount.TryGetValue(k, out int c) ? c : 1;
        if (ImGui.BeginPopupContextItem("##octx"))
        {
            // Right-clicking an unselected row first makes it the only and active selection, so
            // the menu's selection commands act on it.
            if (!Selected.Contains(o.Id)) { Selected.Clear(); Selected.Add(o.Id); ActiveId = o.Id; SelectionChanged(); }
            if (MapMode && SelectedMapDoc() is { } mD)
            {
                if (ImGui.MenuItem("Save its .ymap (" + mD.Name + ")")) SaveMapDoc(mD);
                ImGui.Separator();
            }
            if (ImGui.MenuItem("Rename")) { renameId = o.Id; renameBuf = o.Name; renameFocus = true; }
            if (ImGui.MenuItem("Create Drawable from selection")) CreateDrawable();
            if (ImGui.MenuItem("Collision from selection")) CollisionFromSelection();
            if (ImGui.MenuItem("New collision group here")) CreateCollisionGroup();
            ImGui.Separator();
            if (ImGui.MenuItem("Copy", K("Shift+D", "Ctrl+D"))) CloneSelection(false);
            if (ImGui.MenuItem("Instance", K("Alt+D", "Ctrl+V"))) CloneSelection(true);
            if (inst > 1)
            {
                if (ImGui.MenuItem($"Select instances ({inst})")) SelectInstances(o);
                if (ImGui.MenuItem("Make unique")) MakeUniqueSelection();
            }
            ImGui.Separator();
            // Disabled for leaf rows; adds every descendant to the selection.
            if (ImGui.MenuItem("Select children", null, false, kids.Count > 0))
            { foreach (var child in Scene.Descendants(o)) Selected.Add(child.Id); SelectionChanged(); }
            // Enabled by the clicked row's parent, but unlinks every selected object.
            if (ImGui.MenuItem("Unlink from parent", null, false, Scene.Parent(o) is not null))
                Do("Unlink", () => { foreach (var s in SelObjects().ToList()) Scene.SetParent(s, null); });
            if (ImGui.BeginMenu("Move to folder"))
            {
                if (ImGui.MenuItem("0 (default)")) MoveToFolder(SelObjects().ToList(), "", true);
                foreach (var fo in AllFolders()) if (ImGui.MenuItem(fo)) MoveToFolder(SelObjects().ToList(), fo, true);
                ImGui.EndMenu();
            }
            ImGui.Separator();
            SendToModelMenuItem();
            HideMenuItems();
            ImGui.Separator();
            if (ImGui.MenuItem("Collapse all")) CollapseAll();
            if (ImGui.MenuItem("Expand all")) ExpandAll();
            ImGui.Separator();
            if (ImGui.MenuItem("Delete", "X")) DeleteSelection();
            ImGui.EndPopup();
        }
        var dl = ImGui.GetWindowDrawList();
        float tx = rowMin.X + ImGui.GetTreeNodeToLabelSpacing();
        float h = ImGui.GetTextLineHeight();
        DrawTypeIcon(dl, o, kids.Count > 0, new Vector2(tx, rowMin.Y + 1), h);
        // Hidden dimming takes priority over the instance color.
        uint nameCol = o.Hidden ? ImGui.GetColorU32(ImGuiCol.TextDisabled)
            : inst > 1 ? ImGui.ColorConvertFloat4ToU32(ColInstance) : ImGui.GetColorU32(ImGuiCol.Text);
        dl.AddText(new Vector2(tx + 18, rowMin.Y), nameCol, o.Name);
        string? tag = o.GtaType == GtaObjectType.Drawable ? "Drawable" :
            o.GtaType == GtaObjectType.CollisionFragment ? "Col" : null;
        // For example, a drawable shared by 3 objects shows "Drawable x3", and a plain mesh shared
        // by 3 shows "x3".
        if (inst > 1) tag = (tag is null ? "" : tag + " ") + $"x{inst}";
        if (tag is not null)
        {
            // Type tags in the folder color, plain instance counts in the instance color.
            float tw = ImGui.CalcTextSize(tag).X;
            // The instance color is used only for a bare count; a tag naming a type uses the
            // folder color, both at 80% alpha.
            var tc = inst > 1 && o.GtaType is not GtaObjectType.Drawable and not GtaObjectType.CollisionFragment
                ? ColInstance * new Vector4(1, 1, 1, .8f) : ColFolder * new Vector4(1, 1, 1, .8f);
            // The tag is right-aligned and drawn only when it starts past the end of the name.
            if (rowMax.X - tw - 4 > tx + 24 + ImGui.CalcTextSize(o.Name).X)
                dl.AddText(new Vector2(rowMax.X - tw - 4, rowMin.Y), ImGui.ColorConvertFloat4ToU32(tc), tag);
        }
        if (ImGui.IsItemHovered() && inst > 1 && !ImGui.IsMouseDragging(ImGuiMouseButton.Left))
            ImGui.SetTooltip($"Instance: {inst} objects share this mesh. Edit one, they all change.");
        ImGui.PopID();
    }

    /// <summary>
    /// Handles a drop on this row: the dragged objects become its children.
    /// </summary>
    private void ObjectDropTarget(SceneObject parent)
    {
        if (!ImGui.BeginDragDropTarget()) return;
        unsafe
        {
            var p = ImGui.AcceptDragDropPayload(ObjDragType);
            if (p.NativePtr != null)
            {
                // If the dragged id is selected, the whole selection is linked; otherwise only
                // that object.
                int id = *(int*)p.Data;
                var objs = Selected.Contains(id) ? SelObjects().ToList()
                    : Scene.Objects.Where(o => o.Id == id).ToList();
                // The target is removed from the list so it is never linked under itself.
                objs.RemoveAll(o => o == parent);
                int bad = 0;
                // Each false result from SetParent counts as a refused link, and any refusal
                // replaces the success message.
                Do("Link", () => { foreach (var o in objs) if (!Scene.SetParent(o, parent)) bad++; });
                SetStatus(bad > 0 ? "Can't link an object under its own child."
                    : $"{objs.Count} object(s) linked under {parent.Name}");
            }
        }
        ImGui.EndDragDropTarget();
    }

    public void CreateDrawable()
    {
        // Only Mesh and Collision objects from the selection go into the drawable.
        var objs = SelObjects().Where(o => o.GtaType is GtaObjectType.Mesh or GtaObjectType.Collision).ToList();
        if (objs.Count == 0) { SetStatus("Select the game meshes to put in the Drawable."); return; }
        // The name comes from the first mesh, or the first collision if there is no mesh. The
        // end-anchored, case-insensitive strip turns "door_high_2" into "door" and "wall_col" into
        // "wall".
        var first = objs.FirstOrDefault(o => o.GtaType == GtaObjectType.Mesh) ?? objs[0];
        string name = Regex.Replace(first.Name, @"(_high(_\d+)?|_mesh|_col)$", "", RegexOptions.IgnoreCase);
        SceneObject? node = null;
        Do("Create Drawable", () =>
        {
            node = Scene.Add(name, new PolyMesh(), first.Position, GtaObjectType.Drawable);
            // The stripped name is kept unless an object outside this group already has it; then
            // the name Scene.Add gave stays.
            node.Name = Scene.Objects.Any(o => o != node && !objs.Contains(o) && o.Name == name) ? node.Name : name;
            node.Rotation = first.Rotation;
            // Folder, role and collision material follow the first object.
            node.Folder = first.Folder;
            node.Gta.Role = first.Gta.Role == GtaRole.None ? GtaRole.None : first.Gta.Role;
            node.Gta.CollisionMaterial = first.Gta.CollisionMaterial;
            // The drawable takes the first object's parent, unless that parent moves into it too.
            var par = Scene.Parent(first);
            // Taking the parent is skipped when that parent is one of the objects being moved
            // under the new node.
            if (par is not null && !objs.Contains(par)) Scene.SetParent(node, par);
            int n = 0;
            foreach (var o in objs)
            {
                // n counts renames, so two meshes named "door" under a drawable named "door"
                // become door_high_0 and door_high_1.
                Scene.SetParent(o, node);
                // Meshes named like the drawable are renamed to <name>_high_<n>.
                if (o.GtaType == GtaObjectType.Mesh && o.Name == node.Name)
                    o.Name = $"{name}_high_{n++}";
            }
        });
        // node is assigned inside the Do callback; the selection then moves to the new drawable
        // alone.
        Selected.Clear(); Selected.Add(node!.Id); ActiveId = node.Id;
        SelectionChanged();
        SetStatus($"Drawable '{node.Name}' created with {objs.Count} object(s). It exports as one model.");
    }

    // The drawable's collision group child; made when missing if asked to.
    private SceneObject? CollisionGroupOf(SceneObject? node, bool create)
    {
        if (node is null) return null;
        // The group is the first CollisionFragment child. The method returns null when node is
        // null, and returns that child, or null if none exists, when create is false.
        var col = Scene.Children(node).FirstOrDefault(c => c.GtaType == GtaObjectType.CollisionFragment);
        if (col is not null || !create) return col;
        // A new group is named after the node plus "_col" and placed at the node's position,
        // rotation and folder before being parented to it.
        col = Scene.Add(node.Name + "_col", new PolyMesh(), node.Position, GtaObjectType.CollisionFragment);
        col.Name = node.Name + "_col";
        col.Folder = node.Folder;
        col.Rotation = node.Rotation;
        Scene.SetParent(col, node);
        return col;
    }
}
