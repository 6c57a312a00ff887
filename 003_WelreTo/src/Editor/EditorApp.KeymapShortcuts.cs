/*
 * Turns each frame's key presses into editor actions. There are two alternative shortcut sets, an
 * industry-style one and a Poly Max one, plus the level-switching, deletion and camera helpers
 * they share. Each set is a chain of checks that tests a key against a modifier combination and
 * returns on the first match. So one matched branch acts per call, and an earlier check shadows a
 * later one on the same key. Both sets read and write shared editor state: Level and
 * lastEditLevel, Tool, the current object's selection, and the active viewport's camera and
 * display flags. lastEditLevel is recorded whenever a shortcut leaves a sub-object level, so Tab
 * can later return to it.
 */
using System;
using System.Linq;
using ImGuiNET;
using WelreTo.Core.Addons;
using WelreTo.Core.Mesh;
using WelreTo.Core.Modifiers;

namespace WelreTo.Editor;

public sealed partial class EditorApp : IDisposable, IAddonHost
{
    /// <summary>Industry-standard shortcut set.</summary>
    private void IndustryKeys(bool ctrl, bool shift, bool alt, bool edit)
    {
        // The local helper passes repeat=false, so holding a key fires its action once instead of
        // on every key-repeat tick.
        bool P(ImGuiKey k) => ImGui.IsKeyPressed(k, false);
        // plain means no modifier is held, which lets one letter carry another meaning with
        // modifiers: plain E picks Rotate, while Ctrl+E in edit mode starts an extrude.
        var plain = !ctrl && !shift && !alt;
        var cam = Viewports[ActiveViewport].Camera;

        // —— Mode & panels ——
        if (P(ImGuiKey.Tab) && plain) { ToggleEditMode(); return; }
        if (ctrl && P(ImGuiKey.LeftBracket)) { ShowExplorer = !ShowExplorer; return; }
        if (ctrl && P(ImGuiKey.RightBracket)) { ShowPanel = !ShowPanel; return; }
        // Enter seeds the rename state with the current object's id and name and asks for keyboard
        // focus; with no current object it falls through.
        if ((P(ImGuiKey.Enter) || P(ImGuiKey.KeypadEnter)) && plain && Current != null) { renameId = Current.Id; renameBuf = Current.Name; renameFocus = true; return; }

        // —— Navigation & view ——
        if (P(ImGuiKey.F1) && !shift && !alt) { cam.SetView(ctrl ? ViewKind.Back : ViewKind.Front); return; }
        if (P(ImGuiKey.F2) && !shift && !alt) { cam.SetView(ctrl ? ViewKind.Left : ViewKind.Right); return; }
        if (P(ImGuiKey.F3) && !shift && !alt) { cam.SetView(ctrl ? ViewKind.Bottom : ViewKind.Top); return; }
        if (P(ImGuiKey.F4) && plain) { cam.SetView(ViewKind.Perspective); return; }
        // F5 orbits the active camera by a fixed horizontal amount with no vertical change.
        if (P(ImGuiKey.F5) && plain) { cam.Orbit(523.5988f, 0f); return; }
        // Shift is allowed here, so Shift+A also frames everything; Ctrl is excluded so Ctrl+A
        // reaches the selection check below.
        if (P(ImGuiKey.A) && !ctrl && !alt) { FrameAll(); return; }
        if (P(ImGuiKey.F) && plain) { FrameSelection(); return; }
        if (P(ImGuiKey.V) && plain) { OpenPopup("quickio"); return; }
        if (P(ImGuiKey.GraveAccent) && plain) { OpenPopup("view"); return; }

        // —— Isolate & snap ——
        if (shift && !ctrl && P(ImGuiKey.I)) { IsolateSelection(); return; }          // solo
        if (shift && !ctrl && !alt && P(ImGuiKey.X)) { OpenPopup("snap"); return; }   // snap menu

        // —— Mode / sub-object switching ——
        if (plain)
        {
            // Keys 1–3 go through SetLevelDirect, which carries the current sub-object selection
            // over to the new level.
            if (P(ImGuiKey._1)) { SetLevelDirect(SubObject.Vertex); return; }
            if (P(ImGuiKey._2)) { SetLevelDirect(SubObject.Edge); return; }
            if (P(ImGuiKey._3)) { SetLevelDirect(SubObject.Face); return; }
            // Key 4 records the level in lastEditLevel only when leaving a sub-object level, so
            // pressing it while already at Object keeps the level Tab will return to.
            if (P(ImGuiKey._4)) { if (Level != SubObject.Object) { lastEditLevel = Level; Level = SubObject.Object; } return; }
            if (P(ImGuiKey.Q)) { Tool = Tool.Select; return; }
            if (P(ImGuiKey.W)) { Tool = Tool.Move; return; }
            if (P(ImGuiKey.E)) { Tool = Tool.Rotate; return; }
            if (P(ImGuiKey.R)) { Tool = Tool.Scale; return; }
            if (P(ImGuiKey.T)) { Tool = Tool.Move; return; }
        }

        // —— Selection helpers ——
        if (ctrl && !alt && P(ImGuiKey.A)) { if (shift) SelectNone(); else SelectAll(); return; }
        if (ctrl && !shift && !alt && P(ImGuiKey.I)) { SelectInvert(); return; }

        // —— Edit-mode ops ——
        var e = edit;
        // Grow, Shrink and SelectLinked are tested only in edit mode; in object mode these keys
        // fall through to the object-level guard below.
        if (P(ImGuiKey.UpArrow)   && ctrl && !shift && !alt && e) { Grow(); return; }
        if (P(ImGuiKey.DownArrow) && ctrl && !shift && !alt && e) { Shrink(); return; }
        if (ctrl && !shift && P(ImGuiKey.L) && e) { SelectLinked(); return; }

        // —— Visibility (Blender alt-H style) ——
        if (P(ImGuiKey.H))
        {
            // A bare H matches none of the three branches and falls through without an action.
            if (alt && !ctrl && !shift) { UnhideAll(); return; }
            if (shift && !ctrl && !alt) { HideUnselected(); return; }
            if (ctrl && !shift && !alt) { HideSelection(); return; }
        }

        // —— Dupe / move ——
        if (ctrl && !shift && !alt && P(ImGuiKey.D)) { if (edit) DuplicateAndGrab(false); else CloneSelection(false); return; }

        // —— Delete (Ctrl = remove) ——
        if ((P(ImGuiKey.Delete) || P(ImGuiKey.Backspace)) && !alt)
        {
            // At object level whole objects are deleted. In edit mode Ctrl chooses the dissolving
            // MaxRemove, and a bare Delete or Backspace chooses the level-dependent MaxDelete.
            // Shift is accepted in every case.
            if (!edit) { DeleteSelection(); return; }
            if (ctrl) { MaxRemove(); return; }       // remove (dissolve) selection
            MaxDelete();
            return;
        }

        // alt-W wireframe
        if (alt && !ctrl && !shift && P(ImGuiKey.W)) { var v2 = Viewports[ActiveViewport]; v2.WireframeOnly = !v2.WireframeOnly; SetStatus(v2.WireframeOnly ? "Wireframe" : "Shaded"); return; }

        // —— Object level: clear transforms; everything below is edit-mode only ——
        if (!edit) { if (alt && !ctrl && !shift && P(ImGuiKey.E)) { ClearTransform(1); return; } if (alt && !ctrl && !shift && P(ImGuiKey.R)) { ClearTransform(2); return; } return; }

        // —— Edit-mode ops ——
        if (ctrl && !shift && !alt && P(ImGuiKey.E)) { BeginModal(ModalKind.Extrude); return; }
        if (P(ImGuiKey.I)  && plain)                   { BeginModal(ModalKind.Inset); return; }
        if (alt && !ctrl && !shift && P(ImGuiKey.C))  { BeginModal(ModalKind.LoopCut); return; }
        if (ctrl && !shift && !alt && P(ImGuiKey.B))  { BeginModal(ModalKind.Chamfer); return; }
        if (shift && !ctrl && !alt && P(ImGuiKey.K))  { BeginModal(ModalKind.Knife); return; }
    }

    /// <summary>Poly Max shortcut set: 1–5 sub-object levels (a second press returns to Object), 6 = back to
    ///   Object. Many shortcuts leave the mode untouched and act on the existing edit-mode selection.</summary>
    private void MaxKeys(bool ctrl, bool shift, bool alt, bool edit)
    {
        bool P(ImGuiKey k) => ImGui.IsKeyPressed(k, false);
        var active = Viewports[ActiveViewport];

        // —— Numpad view switch ——
        if (NumpadViews(ctrl)) return;

        // —— Plain keys (no extras) ——
        if (!ctrl && !alt && !shift)
        {
            // Inside this block no modifier is held, so every key here stays distinct from its
            // Ctrl, Alt and Shift variants handled further down.
            if (P(ImGuiKey.Q)) { Tool = Tool.Select; return; }
            if (P(ImGuiKey.W)) { Tool = Tool.Move; return; }
            if (P(ImGuiKey.E)) { Tool = Tool.Rotate; return; }
            if (P(ImGuiKey.R)) { Tool = Tool.Scale; return; }

            // Sub-object levels (Vertex / Edge / Border / Face / Element); a second press of the active level → Object.
            if (P(ImGuiKey._1)) { MaxLevel(SubObject.Vertex); return; }
            if (P(ImGuiKey._2)) { MaxLevel(SubObject.Edge); return; }
            if (P(ImGuiKey._3)) { MaxLevel(SubObject.Border); return; }
            if (P(ImGuiKey._4)) { MaxLevel(SubObject.Face); return; }
            if (P(ImGuiKey._5)) { MaxLevel(SubObject.Element); return; }
            // Key 6 leaves any sub-object level for Object and remembers that level for Tab,
            // matching key 4 in the industry set.
            if (P(ImGuiKey._6)) { if (Level != SubObject.Object) { lastEditLevel = Level; Level = SubObject.Object; } return; }

            if (P(ImGuiKey.Z)) { FrameSelection(); return; }

            // Perspective / orthographic and the named single-view presets.
            if (P(ImGuiKey.T)) { active.Camera.SetView(ViewKind.Top); return; }
            if (P(ImGuiKey.B)) { active.Camera.SetView(ViewKind.Bottom); return; }
            if (P(ImGuiKey.F)) { active.Camera.SetView(ViewKind.Front); return; }
            if (P(ImGuiKey.L)) { active.Camera.SetView(ViewKind.Left); return; }
            if (P(ImGuiKey.P)) { active.Camera.SetView(ViewKind.Perspective); return; }
            // U toggles between perspective and an orthographic view sized by ToggleOrtho.
            if (P(ImGuiKey.U)) { ToggleOrtho(active.Camera); return; }

            if (P(ImGuiKey.G)) { ShowGrid = !ShowGrid; return; }

            // Snaps.
            if (P(ImGuiKey.S)) { Snap = !Snap; SetStatus(Snap ? $"Snaps on ({GridStep} m, {AngleSnap}°)" : "Snaps off"); return; }
            if (P(ImGuiKey.A)) { Snap = !Snap; SetStatus(Snap ? $"Angle snap on ({AngleSnap}°)" : "Angle snap off"); return; }
            // The filter is reset together with the popup request, so the name list opens
            // unfiltered.
            if (P(ImGuiKey.H)) { OpenPopup("selectbyname"); selectByNameFilter = ""; return; }

            // Editors and viewport display.
            if (P(ImGuiKey.M)) { materialEditorOpen = !materialEditorOpen; return; }
            // F3 and F4 flip display flags on the active viewport only.
            if (P(ImGuiKey.F3)) { active.WireframeOnly = !active.WireframeOnly; return; }
            if (P(ImGuiKey.F4)) { active.EdgedFaces = !active.EdgedFaces; return; }
            if (P(ImGuiKey.F2) && Current != null) { renameId = Current.Id; renameBuf = Current.Name; renameFocus = true; return; }
            if (P(ImGuiKey.F9)) { adjustOpen = !adjustOpen; return; }

            // Delete removes objects at object level and deletes elements by level in edit mode;
            // Backspace acts only in edit mode, where it dissolves instead.
            if (P(ImGuiKey.Delete)) { if (edit) MaxDelete(); else DeleteSelection(); return; }
            if (P(ImGuiKey.Backspace) && edit) { MaxRemove(); return; }

            if (P(ImGuiKey.Home)) { FrameAll(); return; }
            if (P(ImGuiKey.GraveAccent)) { OpenPopup("view"); return; }
        }

        // —— Ctrl (selection tools, on the *existing* edit-mode selection unless noted) ——
        if (ctrl && !shift && !alt)
        {
            // In this set Ctrl+D clears the selection, whereas in the industry set Ctrl+D
            // duplicates.
            if (P(ImGuiKey.A)) { SelectAll(); return; }
            if (P(ImGuiKey.D)) { SelectNone(); return; }
            if (P(ImGuiKey.I)) { SelectInvert(); return; }
            // Clone options open only at Object level with at least one object selected; otherwise
            // Ctrl+V is still consumed by the return.
            if (P(ImGuiKey.V)) { if (Level == SubObject.Object && Selected.Count > 0) OpenPopup("cloneopts"); return; }
            if (P(ImGuiKey.Backspace) && edit) { RemoveEdges(true); return; }    // Remove Edges
            // Ctrl+Space and Alt+W flip the same Maximized flag.
            if (P(ImGuiKey.Space)) { Maximized = !Maximized; return; }           // Maximize viewport
        }

        // —— Alt ——
        if (alt && !ctrl && !shift)
        {
            if (P(ImGuiKey.W)) { Maximized = !Maximized; return; }    // single-view maximize
            if (P(ImGuiKey.Q)) { IsolateSelection(false); return; }
            if (P(ImGuiKey.L) && edit) { Loop(); return; }            // select edge loops
            if (P(ImGuiKey.R) && edit) { Ring(); return; }            // select edge rings
        }

        // Shift is not tested, so Ctrl+Shift+Alt+C also collapses.
        if (ctrl && alt && P(ImGuiKey.C) && edit) { Collapse(); return; }   // Collapse to a single vertex (or merge verts)

        // —— Shift ——
        if (shift && !ctrl && P(ImGuiKey.E) && edit) { BeginModal(ModalKind.Extrude); return; }
        // Ctrl+Shift+E connects, while Shift+E without Ctrl extrudes; the two checks differ only
        // in Ctrl, and Alt is untested in both.
        if (shift && ctrl && P(ImGuiKey.E) && edit) { ConnectEdges(); return; }          // Connect Edges between the verts/edges/faces selected
        if (shift && ctrl && P(ImGuiKey.I)) { SelectInvert(); return; }
        // Ctrl+Up and Ctrl+Down repeat the Grow and Shrink bindings of the industry set.
        if (ctrl && !shift && !alt && edit && P(ImGuiKey.UpArrow)) { Grow(); return; }
        if (ctrl && !shift && !alt && edit && P(ImGuiKey.DownArrow)) { Shrink(); return; }
        if (shift && !ctrl && P(ImGuiKey.Z)) { OpenPopup("shading"); return; }           // shading submenu
        if (alt && !ctrl && !shift && P(ImGuiKey.Z)) { SelectVisibleOnly = !SelectVisibleOnly; SetStatus(SelectVisibleOnly ? "Visible only: edit-mode selection takes only what you can see" : "Selection goes through the mesh (hidden vertices / faces too)"); return; }
        // Shift+Tab toggles snap whatever Ctrl or Alt are doing, and sets no status message.
        if (shift && P(ImGuiKey.Tab)) { Snap = !Snap; return; }                          // shift-tab: toggle snap
    }

    /// <summary>Level switch with Poly Max toggle-off: switching to a level you're already in returns to Object
    ///   mode (selection kept).</summary>
    private void MaxLevel(SubObject l)
    {
        // Pressing the active level again drops to Object, keeps the sub-object selection and
        // records the level for Tab; any other level goes through SetLevelDirect, which converts
        // the selection.
        if (Level == l)              { lastEditLevel = l; Level = SubObject.Object; return; }
        SetLevelDirect(l);
    }

    /// <summary>Explicit Delete, depending on the level: vertex → vertices, edge / border → edges,
    ///   otherwise → faces (with their isolated vertices).</summary>
    private void MaxDelete()
    {
        // Each branch runs its edit through DoMesh under an undo-style label and clears the
        // sub-object selection afterwards, since that selection named elements that were just
        // deleted.
        switch (Level)
        {
            case SubObject.Vertex:
                DoMesh("Delete Vertices", (o, m, s) => { MeshOps.DeleteVertices(m, s.VerticesOf(m, Level)); s.Clear(); });
                break;
            case SubObject.Edge:
            case SubObject.Border:
                // Edge and Border share one path, taking their edges from EdgesInScope for the
                // object and selection.
                DoMesh("Delete Edges", (o, m, s) => { MeshOps.DeleteEdges(m, EdgesInScope(o, s)); s.Clear(); });
                break;
            default:
                // Face, Element and any other level land here and delete the faces derived from
                // the selection.
                DoMesh("Delete Faces", (o, m, s) => { MeshOps.DeleteFaces(m, FacesFromSelection(m, s), true); s.Clear(); });
                break;
        }
    }

    /// <summary>Remove: at vertex level removes every edge touching the selected vertices; at other levels
    ///   removes the selected edges.</summary>
    private void MaxRemove()
    {
        // At vertex level, each edge with either endpoint among the selected vertices is removed.
        // Example: selecting vertex 3 on a mesh with edges (2,3), (3,7) and (5,6) removes the
        // first two and keeps (5,6). ToHashSet keeps each edge once.
        if (Level == SubObject.Vertex)
            DoMesh("Remove Vertices", (o, m, s) =>
            {
                var vs = s.VerticesOf(m, Level);
                var edges = m.BuildEdgeMap().Keys.Where(e => vs.Contains(e.A) || vs.Contains(e.B)).ToHashSet();
                MeshOps.RemoveEdges(m, edges, true);
                s.Clear();
            });
        else
            RemoveEdges(false);
    }

    /// <summary>Numpad views (5 toggles orthographic) and the orbit nudges. Returns whether a key fired.</summary>
    private bool NumpadViews(bool ctrl)
    {
        bool P(ImGuiKey k) => ImGui.IsKeyPressed(k, false);
        var active = Viewports[ActiveViewport];
        // Ctrl flips each numpad preset to the opposite side, as F1–F3 do in the industry set.
        if (P(ImGuiKey.Keypad1)) { active.Camera.SetView(ctrl ? ViewKind.Back : ViewKind.Front); return true; }
        if (P(ImGuiKey.Keypad3)) { active.Camera.SetView(ctrl ? ViewKind.Left : ViewKind.Right); return true; }
        if (P(ImGuiKey.Keypad7)) { active.Camera.SetView(ctrl ? ViewKind.Bottom : ViewKind.Top); return true; }
        if (P(ImGuiKey.Keypad5)) { ToggleOrtho(active.Camera); return true; }
        // S is the fixed orbit step; a negated value turns the other way on the same axis.
        const float S = 43.633232f;
        // These use the repeating default of IsKeyPressed, so holding a key keeps orbiting step by
        // step, unlike the single-fire presets above.
        if (ImGui.IsKeyPressed(ImGuiKey.Keypad4)) { active.Camera.Orbit(-S, 0f); return true; }
        if (ImGui.IsKeyPressed(ImGuiKey.Keypad6)) { active.Camera.Orbit(S, 0f); return true; }
        if (ImGui.IsKeyPressed(ImGuiKey.Keypad8)) { active.Camera.Orbit(0f, S); return true; }
        if (ImGui.IsKeyPressed(ImGuiKey.Keypad2)) { active.Camera.Orbit(0f, -S); return true; }
        return false;
    }

    private static void ToggleOrtho(Camera cam)
    {
        // Leaving orthographic always sets the view kind back to Perspective.
        if (cam.Ortho) { cam.Ortho = false; cam.Kind = ViewKind.Perspective; return; }
        // The ortho height equals the height the perspective frustum shows at the orbit distance,
        // so the framing stays close. Example: Distance 10 with Fov 1.0 (radians, as MathF.Tan
        // expects) gives 2·10·tan(0.5) ≈ 10.93. A zero distance would give 0, so 0.1 is the floor.
        cam.OrthoHeight = MathF.Max(0.1f, 2f * cam.Distance * MathF.Tan(cam.Fov / 2f));
        cam.Ortho = true;
        // Entering orthographic sets Kind to User rather than keeping a named preset.
        cam.Kind = ViewKind.User;
    }

    /// <summary>Tab: toggle edit mode on/off.</summary>
    private void ToggleEditMode()
    {
        // A second Tab returns to object selection, keeping what's selected.
        if (Level != SubObject.Object) { lastEditLevel = Level; Level = SubObject.Object; return; }
        // In map mode Tab does nothing unless MapCanEdit allows it; this runs before the
        // no-selection check, so no status message appears then.
        if (MapMode && !MapCanEdit()) return;
        if (Current == null) { SetStatus("Select an object to edit it."); return; }
        // lastAdd is cleared when entering edit mode from Object, as SetLevelDirect also does.
        lastAdd = null;
        var ix = ActiveModifierIndex(Current);
        if (ix >= 0 && Current.FullStack[ix] is IEditableModifier)       // edit on its modifier (UV Unwrap
        {                                                                //  on the Face level)
            // An editable active modifier is entered through EditModifier. An UnwrapUvwModifier
            // forces the Face level and also opens the UV editor; any other modifier uses the
            // remembered level.
            EditModifier(Current, ix,
                Current.FullStack[ix] is UnwrapUvwModifier ? SubObject.Face : lastEditLevel);
            if (Current.FullStack[ix] is UnwrapUvwModifier) OpenUvEditor();   // its UV view
        }
        else Level = lastEditLevel;                                  // nothing editable: just a sub-object level
    }

    /// <summary>Direct level switch from a shortcut; the sub-object selection is converted to the new level.</summary>
    private void SetLevelDirect(SubObject l)
    {
        var cur = Current;
        if (cur == null) { SetStatus("Select an object to edit it."); return; }
        // The selection is converted only between two different sub-object levels; choosing the
        // current level leaves it untouched.
        if (Level != SubObject.Object && Level != l) SubSel(cur).Convert(cur.Mesh, Level, l);   // carry the selection
        if (Level == SubObject.Object) lastAdd = null;                             // fresh edit: don't append to an old stroke
        Level = l;
        // lastEditLevel is updated so a later Tab out and back returns to this level.
        lastEditLevel = l;
    }
}
