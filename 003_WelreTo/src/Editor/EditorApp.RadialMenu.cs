/*
 * Draws the editor's dialogs and right-click popups every frame, then runs each command the user
 * picks from them. A popup that was queued by name is opened first, and each `BeginPopup` block
 * after that draws its items only while its popup is open. The right-click menu is either the
 * Max-style quad menu or a flat context menu, depending on `MaxKeymap`. The flat menu changes its
 * items depending on whether a sub-object level is being edited. Two helpers turn the current
 * selection into edge or face sets for the delete commands, and `QuadHeader` draws the section
 * title bars used in the quad menu.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using ImGuiNET;
using WelreTo.Core.Mesh;
using WelreTo.Core.Scenes;
using WelreTo.UI;

namespace WelreTo.Editor;

public sealed partial class EditorApp
{
    /// <summary>
    /// Runs once per frame inside the ImGui frame. Each `BeginPopup` returns true only while that
    /// popup is open, so a closed popup adds no widgets and triggers no commands.
    /// </summary>
    private void DrawPopups()
    {
        // A queued popup is opened here, at the same ID stack level as the `BeginPopup` calls
        // below, as ImGui requires. The name is then cleared, so the popup is opened once and not
        // again on every frame.
        if (pendingPopup != null) { ImGui.OpenPopup(pendingPopup); pendingPopup = null; }
        // Shift+D clone dialog (Max -> Clone Options): Copy or Instance, and for
        // Copy how many. Enter = OK, Esc = Cancel.
        if (ImGui.BeginPopup("Clone Options##shift"))
        {
            Ui.Label("Clone Options", Theme.Gold);
            ImGui.Separator();
            Ui.Label("Object", Theme.TextDim);
            // `shiftCloneMode` holds the radio values: 0 means Copy and 1 means Instance.
            ImGui.RadioButton("Copy##sc", ref shiftCloneMode, 0);
            ImGui.RadioButton("Instance##sc", ref shiftCloneMode, 1);
            Theme.Tip("Shares the mesh with the original: edit one, they all change. GTA: one model placed several times.");
            ImGui.SetNextItemWidth(120f);
            ImGui.InputInt("Number of copies", ref shiftCloneCount);
            // The count is clamped every frame, so typing 0 or a negative number becomes 1 and
            // typing 5000 becomes 1000.
            shiftCloneCount = Math.Clamp(shiftCloneCount, 1, 1000);
            // The hint appears only when no move offset is recorded and more than one copy is
            // requested.
            if (shiftCloneDelta == Vector3.Zero && shiftCloneCount > 1)
                Ui.TextDisabled("More copies follow the move offset (Move tool).");
            // OK and the Enter key take the same path. The popup is closed first, and then
            // `FinishShiftClone` creates the copies.
            if (ImGui.Button("OK", new Vector2(80, 0)) || ImGui.IsKeyPressed(ImGuiKey.Enter)) { ImGui.CloseCurrentPopup(); FinishShiftClone(); }
            ImGui.SameLine();
            // Both Cancel and Esc go through `CancelShiftClone` rather than just closing the
            // popup.
            if (ImGui.Button("Cancel", new Vector2(80, 0)) || ImGui.IsKeyPressed(ImGuiKey.Escape)) { ImGui.CloseCurrentPopup(); CancelShiftClone(); }
            ImGui.EndPopup();
        }
        // Shift+D (clone with options) dialog: Copy or Instance.
        if (ImGui.BeginPopup("cloneopts"))
        {
            ImGui.TextUnformatted("Clone Options");
            ImGui.Separator();
            { int cm = CloneAsInstance ? 1 : 0; ImGui.RadioButton("Copy", ref cm, 0); Theme.Tip("A new, independent mesh"); ImGui.RadioButton("Instance", ref cm, 1); Theme.Tip("Shares the mesh with the original: edit one, they all change.\nGTA: one model, placed several times."); CloneAsInstance = cm == 1; }
            Ui.TextDisabled("Shift+drag uses this choice too");
            if (ImGui.Button("OK##2", new Vector2(80, 0)) || ImGui.IsKeyPressed(ImGuiKey.Enter)) { ImGui.CloseCurrentPopup(); CloneSelection(); }
            ImGui.SameLine();
            // This Cancel has no Esc check of its own; it also fires when `closeCloneOpts` is set.
            // The flag is reset here, so one request closes the popup only once.
            if (ImGui.Button("Cancel##2", new Vector2(80, 0)) || closeCloneOpts) { ImGui.CloseCurrentPopup(); closeCloneOpts = false; }
            ImGui.EndPopup();
        }

        // `editing` is true only at a sub-object level with a current object. The Delete popup and
        // the context menus use it to choose between component commands and object commands.
        bool editing = Level != SubObject.Object && Current != null;
        // "Add" popup (Shift+A): meshes and GTA shells.
        if (ImGui.BeginPopup("add"))
        {
            Ui.TextDisabled("Add (at the 3D cursor)");
            if (ImGui.BeginMenu("Mesh"))
            {
                // Both submenus label each kind through `KindLabel` and send the chosen kind to
                // `AddPrimitive`.
                foreach (var k in new CreateKind[] { CreateKind.Box, CreateKind.Plane, CreateKind.Sphere, CreateKind.Cylinder, CreateKind.Cone, CreateKind.Tube, CreateKind.Tufted })
                    if (ImGui.MenuItem(KindLabel(k))) AddPrimitive(k);
                ImGui.EndMenu();
            }
            if (ImGui.BeginMenu("GTA / MLO"))
            {
                foreach (var k in new CreateKind[] { CreateKind.Room, CreateKind.Wall, CreateKind.Stairs, CreateKind.Door, CreateKind.Portal, CreateKind.CollisionBox })
                    if (ImGui.MenuItem(KindLabel(k))) AddPrimitive(k);
                ImGui.EndMenu();
            }
            ImGui.Separator();
            if (ImGui.MenuItem("Import model (GLB, glTF, OBJ)...", "Ctrl+Shift+O")) ImportDialog();
            ImGui.EndPopup();
        }
        // "Delete" popup.
        if (ImGui.BeginPopup("delete"))
        {
            if (editing)
            {
                Ui.TextDisabled("Delete");
                // Each component delete runs through `DoMesh`, which hands the lambda the object,
                // the mesh and the selection. Every variant clears the selection after it edits
                // the mesh.
                if (ImGui.MenuItem("Vertices")) DoMesh("Delete Vertices", (o, m, s) => { MeshOps.DeleteVertices(m, s.VerticesOf(m, Level)); s.Clear(); });
                if (ImGui.MenuItem("Edges")) DoMesh("Delete Edges", (o, m, s) => { var set = EdgesInScope(o, s); MeshOps.DeleteEdges(m, set); s.Clear(); });
                // Faces and Only Faces call the same `DeleteFaces`; they differ only in the bool
                // passed, true here and false for Only Faces.
                if (ImGui.MenuItem("Faces")) DoMesh("Delete Faces", (o, m, s) => { MeshOps.DeleteFaces(m, FacesFromSelection(m, s), true); s.Clear(); });
                if (ImGui.MenuItem("Only Faces")) DoMesh("Delete Only Faces", (o, m, s) => { MeshOps.DeleteFaces(m, FacesFromSelection(m, s), false); s.Clear(); });
                ImGui.Separator();
                if (ImGui.MenuItem("Dissolve Edges")) DoMesh("Dissolve Edges", (o, m, s) => { var set = EdgesInScope(o, s); MeshOps.RemoveEdges(m, set, true); s.Clear(); });
            }
            else if (ImGui.MenuItem("Delete")) DeleteSelection();
            ImGui.EndPopup();
        }
        // "Merge" popup.
        if (ImGui.BeginPopup("merge"))
        {
            Ui.TextDisabled("Merge");
            if (ImGui.MenuItem("At Center")) Collapse();
            // At Cursor first moves the selection onto the 3D cursor and then collapses it there.
            if (ImGui.MenuItem("At Cursor")) { SelectionToCursor(); Collapse(); }
            // Merge by distance uses the stored `weldT` threshold; the context menu's vertex merge
            // uses the same value.
            if (ImGui.MenuItem("By Distance")) Weld(weldT);
            ImGui.EndPopup();
        }
        // Normals popup.
        if (ImGui.BeginPopup("normals"))
        {
            Ui.TextDisabled("Normals");
            if (ImGui.MenuItem("Flip")) FlipFaces();
            if (ImGui.MenuItem("Recalculate Outside", "Shift+N")) RecalcNormals(false);
            if (ImGui.MenuItem("Recalculate Inside (MLO room)", "Ctrl+Shift+N")) RecalcNormals(true);
            ImGui.EndPopup();
        }
        if (ImGui.BeginPopup("apply"))
        {
            Ui.TextDisabled("Apply");
            if (ImGui.MenuItem("Rotation & Scale")) ResetXForm();
            if (ImGui.MenuItem("All Transforms")) ApplyAllTransforms();
            ImGui.Separator();
            if (ImGui.MenuItem("Origin to Geometry")) CenterPivot();
            if (ImGui.MenuItem("Origin to Bottom")) PivotToBase();
            if (ImGui.MenuItem("Origin to 3D Cursor")) OriginToCursor();
            ImGui.EndPopup();
        }
        if (ImGui.BeginPopup("snap"))
        {
            Ui.TextDisabled("Snap");
            if (ImGui.MenuItem("Selection to Cursor")) SelectionToCursor();
            if (ImGui.MenuItem("Cursor to Selected")) CursorToSelected();
            // Writes `Cursor3D` directly instead of calling a command method.
            if (ImGui.MenuItem("Cursor to World Origin")) Cursor3D = Vector3.Zero;
            ImGui.EndPopup();
        }
        // Shading items always act on the active viewport.
        if (ImGui.BeginPopup("shading")) { ShadingItems(Viewports[ActiveViewport]); ImGui.EndPopup(); }
        if (ImGui.BeginPopup("uv"))
        {
            Ui.TextDisabled("UV");
            UvMenuItems();
            ImGui.Separator();
            // Box mapping comes in three fixed tile sizes of 1, 2 and 0.5 metres, all with the
            // same true flag.
            if (ImGui.MenuItem("Box Map (1 m per tile)")) BoxMap(1f, true);
            if (ImGui.MenuItem("Box Map (2 m per tile)")) BoxMap(2f, true);
            if (ImGui.MenuItem("Box Map (0.5 m per tile)")) BoxMap(0.5f, true);
            ImGui.EndPopup();
        }
        if (ImGui.BeginPopup("quickio")) { QuickIoMenu(); ImGui.EndPopup(); }
        // "View" popup.
        if (ImGui.BeginPopup("view"))
        {
            var cam = Viewports[ActiveViewport].Camera;
            Ui.TextDisabled("View");
            // Each view is paired with its shortcut text. The menu label is the enum name, for
            // example "Front", and picking it sets that view on the active camera.
            foreach (var (dir, key) in new (ViewKind, string)[]
            { (ViewKind.Front, "Numpad 1"), (ViewKind.Back, "Ctrl+Numpad 1"), (ViewKind.Right, "Numpad 3"),
                (ViewKind.Left, "Ctrl+Numpad 3"), (ViewKind.Top, "Numpad 7"), (ViewKind.Bottom, "Ctrl+Numpad 7") })
                if (ImGui.MenuItem(dir.ToString(), key)) cam.SetView(dir);
            if (ImGui.MenuItem("Perspective / Orthographic", "Numpad 5")) ToggleOrtho(cam);
            ImGui.Separator();
            if (ImGui.MenuItem("Frame Selected", K("Numpad .", "F"))) FrameSelection();
            if (ImGui.MenuItem("Frame All", K("Home", "A"))) FrameAll();
            ImGui.EndPopup();
        }
        if (MaxKeymap)
        {
            // Max right-click opens the quad menu, centred on the quad centre
            // when it appears.
            ImGui.SetNextWindowPos(quadCenter, ImGuiCond.Appearing, new Vector2(0.5f, 0.5f));
            if (ImGui.BeginPopup("context", ImGuiWindowFlags.NoMove))
            {
                QuadMenu(editing);
                ImGui.EndPopup();
            }
        }
        else if (ImGui.BeginPopup("context")) { ContextMenu(editing); ImGui.EndPopup(); }
        // These two run every frame after all the popups, whether or not any popup is open.
        SelectByName();
        ModeChooser();
    }

    // ================= Max context menu (Quad 4/Quad 1 style) ==============

    // Edges of the selection: at edge/border level the selected edges, else
    // the edges whose both ends are selected vertices.
    private HashSet<EdgeKey> EdgesInScope(SceneObject o, PolySelection s)
    {
        // At edge or border level this returns a copy of the selected edges. Otherwise it builds
        // the mesh's edge map and keeps only edges whose both ends are selected. For example, on a
        // quad with corners 0-1-2-3 and vertices {1,2,3} selected, it yields 1-2 and 2-3 but not
        // 3-0 or 0-1.
        if (Level is SubObject.Edge or SubObject.Border) return new HashSet<EdgeKey>(s.Edges);
        var v = s.VerticesOf(o.Mesh, Level);
        return o.Mesh.BuildEdgeMap().Keys.Where(e => v.Contains(e.A) && v.Contains(e.B)).ToHashSet();
    }
    private HashSet<int> FacesFromSelection(PolyMesh m, PolySelection s)
    {
        // At face or polygon level this returns a copy of the selected faces. Otherwise a face
        // counts only if every one of its corners is selected: a triangle 4-5-6 with only {4,5}
        // selected is left out.
        if (Level is SubObject.Face or SubObject.Polygon) return new HashSet<int>(s.Faces);
        var v = s.VerticesOf(m, Level);
        return Enumerable.Range(0, m.Faces.Count).Where(f => m.Faces[f].V.All(v.Contains)).ToHashSet();
    }

    private void ContextMenu(bool edit)
    {
        // In the object menu, many items pass an enabled argument tied to the selection count or
        // to `Current`, so they show greyed out instead of doing nothing.
        if (!edit)
        {
            Ui.TextDisabled("Object");
            if (ImGui.MenuItem("Clone...", K("Shift+D", "Ctrl+V"), false, Selected.Count > 0)) OpenPopup("cloneopts");
            Theme.Tip("Copy or instance (shares the mesh) of the selection");
            if (ImGui.MenuItem("Join", "Ctrl+J", false, Selected.Count > 1)) JoinSelected();
            if (ImGui.MenuItem("Edit Mode", "Tab", false, Current != null)) ToggleEditMode();
            if (ImGui.MenuItem("Cut opening (door / window)", null, false, Current != null)) StartOpeningTool();
            if (ImGui.MenuItem("Clean up (fewer edges, same shape)", null, false, Current != null)) CleanUpSelected();
            Theme.Tip("Wall Opening: drag a rectangle on the wall, pull its sides, Enter cuts. No cutter, no boolean to set up.");
            if (ImGui.BeginMenu("Set Origin"))
            {
                if (ImGui.MenuItem("Origin to Geometry")) CenterPivot();
                if (ImGui.MenuItem("Origin to Bottom")) PivotToBase();
                if (ImGui.MenuItem("Origin to 3D Cursor")) OriginToCursor();
                ImGui.EndMenu();
            }
            if (ImGui.MenuItem("Apply Rotation & Scale", K("Ctrl+A", ""))) ResetXForm();
            if (ImGui.MenuItem("Shade Smooth (auto 40°)"))
            {
                // The selection is copied into a list before `Do` is called, so the lambda works
                // on that fixed set of objects.
                var objs = SelObjects().ToList();
                // Each object is auto-smoothed at a 40° angle, with null as the second argument,
                // and then `Touch` is called on it.
                Do("Shade Smooth", () => { foreach (var o in objs) { MeshOps.AutoSmooth(o.Mesh, null, 40f); o.Touch(); } });
            }
            // "Move to" frames the selection (Max's Move To). No mesh move.
            if (ImGui.MenuItem("Move to (frame selected)", K("F / Numpad .", "F", "Z"), false, Selected.Count > 0)) FrameSelection();
            // Solrotix One Click: merge by distance, triangles to quads, auto smooth by angle.
            if (ImGui.MenuItem("Solrotix One Click (normals)", null, false, Selected.Count > 0)) SolrotixOneClick(42f);
            Theme.Tip("Like the Solrotix One Click add-on: merge by distance 0.0001, triangles to quads, auto smooth 42°");
            if (ImGui.MenuItem("Shade Flat"))
            {
                var objs = SelObjects().ToList();
                // Flat shading clears smoothing on every face index from 0 to `Faces.Count - 1` on
                // each selected object.
                Do("Shade Flat", () => { foreach (var o in objs) { MeshOps.ClearSmoothing(o.Mesh, Enumerable.Range(0, o.Mesh.Faces.Count)); o.Touch(); } });
            }
            UvMenu();
            if (ImGui.MenuItem("Auto scale (GTA size)", null, false, Selected.Count > 0)) AutoScale();
            if (ImGui.MenuItem("Add ped (scale)")) AddPedReference();
            if (ImGui.MenuItem("Flip Normals", null, false, Selected.Count > 0))
            {
                var objs = SelObjects().ToList();
                Do("Flip Normals", () => { foreach (var o in objs) { MeshOps.FlipAll(o.Mesh); o.Touch(); } });
            }
            ImGui.Separator();
            SendToModelMenuItem();
            HideMenuItems();
            if (ImGui.MenuItem("Delete", K("X", "Del"), false, Selected.Count > 0)) DeleteSelection();
            ImGui.Separator();
            if (ImGui.MenuItem("Add...", "Shift+A")) OpenPopup("add");
        }
        else
        {
            // Max edit-poly right-click menu.
            Ui.TextDisabled(Level switch { SubObject.Vertex => "Vertex", SubObject.Edge or SubObject.Border => "Edge", _ => "Face" });
            {
                if (Level is SubObject.Face or SubObject.Polygon)
                {
                    if (ImGui.MenuItem("Extrude Faces", K("E", "Ctrl+E"))) BeginModal(ModalKind.Extrude);
                    if (ImGui.MenuItem("Inset Faces", K("I", "I"))) BeginModal(ModalKind.Inset);
                    if (ImGui.MenuItem("Subdivide (Tessellate)")) Tessellate();
                    if (ImGui.MenuItem("Separate (Detach)", "P")) DetachFaces(false);
                    // The click is stored first, so `TutRect` is called right after the Bridge
                    // item is drawn and before `Bridge` runs.
                    bool bridge = ImGui.MenuItem("Bridge");
                    TutRect("bridge_face");
                    if (bridge) Bridge();
                    Theme.Tip("Joins two faces (or two groups of faces) with a tube, any corner counts");
                }
                if (Level is SubObject.Edge or SubObject.Border)
                {
                    if (ImGui.MenuItem("Loop Cut", "Ctrl+R")) BeginModal(ModalKind.LoopCut);
                    if (ImGui.MenuItem("Bridge")) Bridge();
                    Theme.Tip("Joins two edges, two edge chains or two loops with new faces");
                    if (ImGui.MenuItem("Connect (subdivide ring)")) ConnectEdges();
                    if (ImGui.MenuItem("Select Loop")) Loop();
                    if (ImGui.MenuItem("Select Ring")) Ring();
                    if (ImGui.MenuItem("Dissolve Edges")) RemoveEdges(true);
                    if (ImGui.MenuItem("Fill Hole (Cap)")) Cap();
                }
                // The merge items appear only at vertex level.
                if (Level == SubObject.Vertex) { if (ImGui.MenuItem("Merge at Center", "M")) Collapse(); if (ImGui.MenuItem("Merge by Distance")) Weld(
                    weldT); }
                // Face and polygon levels already list Detach above, so each level shows it
                // exactly once.
                if (Level is SubObject.Vertex or SubObject.Edge or SubObject.Border)
                    if (ImGui.MenuItem("Separate (Detach)", "P")) DetachFaces(false);
                if (ImGui.MenuItem("Make Face", K("F", ""))) MakeFace();
                // Edge and border levels already list Loop Cut above, so this adds it at every
                // other level and each level shows it once.
                if (Level is not (SubObject.Edge or SubObject.Border))
                    if (ImGui.MenuItem("Loop Cut", "Ctrl+R")) BeginModal(ModalKind.LoopCut);
                ImGui.Separator();
                UvMenu();
                if (ImGui.MenuItem("Flip Normals")) FlipFaces();
                if (ImGui.MenuItem("Recalculate Normals Outside", "Shift+N")) RecalcNormals(false);
                if (ImGui.MenuItem("Recalculate Normals Inside", "Ctrl+Shift+N")) RecalcNormals(true);
                ImGui.Separator();
                if (ImGui.MenuItem("Select All", K("A", "Ctrl+A"))) SelectAll();
                if (ImGui.MenuItem("Select Linked", "Ctrl+L")) SelectLinked();
                if (ImGui.MenuItem("Delete", K("X", "Del"))) MaxDelete();
                ImGui.Separator();
                if (ImGui.MenuItem("Object Mode", "Tab")) ToggleEditMode();
            }
        }
    }

    /// <summary>Shaded title bar at the top of a quad menu section, grouping
    /// the commands that follow.</summary>
    private static void QuadHeader(string title)
    {
        // The bar spans the full available width and is the text line height plus 4 pixels tall.
        // The cursor is then moved 4 pixels right and 2 down, so the title sits inside the bar,
        // with spacing below it.
        var dl = ImGui.GetWindowDrawList();
        var p = ImGui.GetCursorScreenPos();
        var w = ImGui.GetContentRegionAvail().X;
        dl.AddRectFilled(p, p + new Vector2(w, ImGui.GetTextLineHeight() + 4), ImGui.ColorConvertFloat4ToU32(new Vector4(0.25f, 0.25f, 0.25f, 1f)));
        ImGui.SetCursorScreenPos(p + new Vector2(4, 2));
        Ui.TextColored(Theme.Gold, title);
        ImGui.Spacing();
    }
}
