/*
 * Two scripted editor checks, each written as a local iterator handed to StartScript, which
 * returns the Task the caller waits on. ShiftCloneFlow posts synthetic mouse and Shift key input
 * to clone a box face and a plane's border edges with the move gizmo. It then tests undo, material
 * drops at polygon and object level, and dragging versus clicking the view cube. VisualPassChecks
 * mostly sets editor fields directly and checks the property tabs, the material panel, the Scene
 * Explorer reveal, filling a terrain layer from the library, and MLO room volumes. Both begin with
 * Fresh() and change shared editor state such as Maximized, Tool, Level and propTab, so each
 * leaves the editor in the state its last steps set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using WelreTo.Core.Gta;
using WelreTo.Core.Mesh;
using WelreTo.Core.Scenes;
using WelreTo.Rendering;
using WelreTo.UI;
using Keys = System.Windows.Forms.Keys;

namespace WelreTo.Editor;

public sealed partial class EditorApp
{
    /// <summary>
    /// The script pauses at every yield, and the frames between posted events are what the
    /// following Expect calls rely on. Each check compares mesh counts, selection or camera state
    /// against what the input just posted should produce.
    /// </summary>
    public System.Threading.Tasks.Task ShiftCloneFlow()
    {
        IEnumerable<object> Script()
        {
            // The last PostMouse argument is 1 while the left button is held and 0 otherwise,
            // matching the down, drag and up sequence.
            const int MouseMove = 0x200, LButtonDown = 0x201, LButtonUp = 0x202;
            Fresh();

            // one box at the origin
            var box = Prim(CreateKind.Box, System.Numerics.Vector3.Zero);
            box.Name = "shift_box";
            yield return Frames(2);

            Maximized = true;
            var wvp = Viewports[ActiveViewport];
            wvp.Camera.Ortho = false;
            wvp.Camera.Frame(new System.Numerics.Vector3(-3, -3f, -1f), new System.Numerics.Vector3(3, 3f, 5f));
            ImGuiBackend.SyntheticInput = true;
            // A point 30 pixels in from the viewport's lower-left corner, well away from the box
            // framed at the centre, so this press and release lands on empty space before the face
            // is chosen.
            var empty = new System.Numerics.Vector2(wvp.X + 30, wvp.Y + wvp.H - 30);
            PostMouse(MouseMove, empty, 0);
            yield return Frames(2);

            PostMouse(LButtonDown, empty, 1);
            yield return Frames(2);
            PostMouse(LButtonUp, empty, 0);
            yield return Frames(3);

            // the top face is picked in Polygon mode with the move tool
            SelectOnly(box);
            Tool = Tool.Move;
            Level = SubObject.Polygon;
            // topZ is the highest vertex Z. topFace is the first face whose every vertex lies
            // within 0.0001 of it; First throws if no face matches.
            float topZ = box.Mesh.Verts.Max(v => v.Z);
            int topFace = Enumerable.Range(0, box.Mesh.Faces.Count).First(f =>
                box.Mesh.Faces[f].V.All(v => MathF.Abs(box.Mesh.Verts[v].Z - topZ) < 0.0001f));
            var sel = SubSel(box);
            sel.Clear(); sel.Faces.Add(topFace);
            yield return Frames(3);

            // shift+drag the Z arrow of the transform gizmo
            ImGuiBackend.SyntheticInput = true;
            var handle = gizmoHandlePoint(wvp, GizmoHandle.Z);
            // Face and vertex counts are taken before the drag so the clone can be measured
            // against them afterwards.
            int faces0 = box.Mesh.Faces.Count, verts0 = box.Mesh.Verts.Count;
            PostMouse(MouseMove, handle, 0);
            yield return Frames(3);
            // Shift goes down before the button and comes up only after the button is released, so
            // the whole drag is a Shift drag.
            PostKey(Keys.ShiftKey, true);
            yield return Frames(2);
            PostMouse(LButtonDown, handle, 1);
            yield return Frames(2);
            for (int i = 1; i <= 10; i++)
            {
                // Screen Y grows downward, so subtracting moves the cursor up the screen: 8 pixels
                // per step over 10 steps, ending 80 pixels above the handle.
                PostMouse(MouseMove, handle - new System.Numerics.Vector2(0, i * 8), 1);
                yield return Frames(1);
            }
            PostMouse(LButtonUp, handle - new System.Numerics.Vector2(0, 80), 0);
            yield return Frames(2);
            PostKey(Keys.ShiftKey, false);
            yield return Frames(2);

            // the original face stays where the drag started and the copy is the moved one on top
            var m = box.Mesh;
            var rebuiltSel = SubSel(box);
            // After the clone the selection should hold only the new face. If it holds none or
            // several, newF is -1 and newTop is 0, which fails the check below.
            int newF = rebuiltSel.Faces.Count == 1 ? rebuiltSel.Faces.First() : -1;
            float newTop = newF >= 0 ? m.Faces[newF].V.Average(v => m.Verts[v].Z) : 0f;
            // topFace is still used as an index here, so this passes only if the face at the old
            // index is still at the old height.
            bool originalKept = m.Faces[topFace].V.All(v => MathF.Abs(m.Verts[v].Z - topZ) < 0.0001f);
            yield return Shot("edit_shift_clone_face");
            // A quad copied with its own four vertices: for example, a box with 6 faces and 8
            // vertices must end with 7 faces and 12 vertices, and the copy's average Z must rise
            // more than 0.05 above topZ.
            Expect(m.Faces.Count == faces0 + 1 && m.Verts.Count == verts0 + 4 && newF != topFace
                   && newTop > topZ + 0.05f && originalKept,
                $"Shift + drag the Z arrow on a face: a copy moves up "
                + $"({faces0} -> {m.Faces.Count} faces, copy at z {newTop:0.00} above {topZ:0.00}), the original stays");

            // two undos take back the move and then the copy
            DoUndo();
            DoUndo();
            var afterUndo = Obj("shift_box");
            Expect(afterUndo != null && afterUndo.Mesh.Faces.Count == faces0,
                $"two undos: move, then copy ({afterUndo?.Mesh.Faces.Count} faces)");

            // the same on a plane and its border edges
            Fresh();
            var plane = Prim(CreateKind.Plane, System.Numerics.Vector3.Zero);
            plane.Name = "shift_plane";
            yield return Frames(2);
            SelectOnly(plane);
            Tool = Tool.Move;
            Level = SubObject.Edge;
            var pm = plane.Mesh;
            // the border edges along the top side
            var border = MeshOps.BorderEdges(pm);
            float topY = pm.Verts.Max(v => v.Y);
            var se = SubSel(plane);
            se.Clear();
            foreach (var e in border)
                if (MathF.Abs(pm.Verts[e.A].Y - topY) < 0.0001f && MathF.Abs(pm.Verts[e.B].Y - topY) < 0.0001f)
                    se.Edges.Add(e);
            int edges0 = se.Edges.Count;
            int plFaces0 = pm.Faces.Count;
            wvp.Camera.Ortho = false;
            wvp.Camera.Yaw = -2.2f;
            wvp.Camera.Pitch = PlayStepDown;
            // The framing box is padded by 3 extra units in +Y so the edge pulled out along Y
            // stays in view.
            wvp.Camera.Frame(pm.Bounds().Item1 - new System.Numerics.Vector3(1), pm.Bounds().Item2 + new System.Numerics.Vector3(1, 3, 1));
            yield return Frames(3);

            var handleY = gizmoHandlePoint(wvp, GizmoHandle.Y);
            // The on-screen direction of world +Y at the selection pivot is normalised so the drag
            // follows the Y arrow at any camera yaw and pitch.
            SelectionPivot(out var plPivot, out _);
            var planeUp = ScreenOf(wvp, plPivot + System.Numerics.Vector3.UnitY) - ScreenOf(wvp, plPivot);
            planeUp = System.Numerics.Vector2.Normalize(planeUp);
            PostMouse(MouseMove, handleY, 0);
            yield return Frames(3);
            PostKey(Keys.ShiftKey, true);
            yield return Frames(2);
            PostMouse(LButtonDown, handleY, 1);
            yield return Frames(2);
            for (int i = 1; i <= 10; i++)
            {
                // 8 pixels per frame along that direction, 80 in all, matching the release point.
                PostMouse(MouseMove, handleY + planeUp * (i * 8), 1);
                yield return Frames(1);
            }
            PostMouse(LButtonUp, handleY + planeUp * 80, 0);
            yield return Frames(2);
            PostKey(Keys.ShiftKey, false);
            yield return Frames(2);

            pm = plane.Mesh;
            float topY2 = pm.Verts.Max(v => v.Y);
            yield return Shot("edit_shift_clone_edges");
            // Each selected edge should extrude one new face: two top edges would give plFaces0 +
            // 2. The selection must still hold edges0 edges, now the moved copies.
            Expect(pm.Faces.Count == plFaces0 + edges0 && topY2 > topY + 0.05f && SubSel(plane).Edges.Count == edges0,
                $"Shift + drag {edges0} border edges: a strip of {pm.Faces.Count - plFaces0} new faces "
                + $"pulled out (edge at y {topY2:0.00}, was {topY:0.00})");

            // material drop: one area gets the material, nothing else changes
            var newMat = Scene.AddMaterial("drop_test", new System.Numerics.Vector3(0.9f, 0.2f, 0.2f));
            Level = SubObject.Polygon;
            SubSel(plane).Clear();
            // The centre of face 0 is the average of its vertices. It is projected to screen so
            // the drop lands inside that face.
            var centre = plane.Mesh.Faces[0].V.Select(v => plane.Mesh.Verts[v]).Aggregate(System.Numerics.Vector3.Zero, (q, v) => q + v) / plane.Mesh.Faces[0].V.Length;
            bool drop1 = DropMaterial(wvp, ScreenOf(wvp, centre), newMat.Id);
            // Counting every face that carries the id, not just face 0, is what proves no
            // neighbouring face was tagged.
            int tagged = plane.Mesh.Faces.Count(f => f.MatId == newMat.Id);
            Expect(drop1 && tagged == 1 && plane.Mesh.Faces[0].MatId == newMat.Id,
                $"material dropped on a face in Polygon mode: only that face takes it ({tagged} face)");

            // same thing at object level and on a second object: the whole model takes it,
            // and nothing else is touched
            Level = SubObject.Object;
            // Placed 4 units down Y from the plane. The new framing covers both objects so the
            // drop on box2 hits it, not the plane.
            var box2 = Prim(CreateKind.Box, new System.Numerics.Vector3(0, -4f, 0));
            box2.Name = "drop_box";
            wvp.Camera.Frame(new System.Numerics.Vector3(-3, -7f, -1f), new System.Numerics.Vector3(3, 3f, 3));
            yield return Frames(3);
            var (lo2, hi2) = box2.WorldBounds();
            bool drop2 = DropMaterial(wvp, ScreenOf(wvp, (lo2 + hi2) * 0.5f), newMat.Id);
            // The plane must still have exactly one tagged face, so the object-level drop did not
            // spill onto it.
            Expect(drop2 && box2.Mesh.Faces.All(f => f.MatId == newMat.Id)
                   && plane.Mesh.Faces.Count(f => f.MatId == newMat.Id) == 1,
                "material dropped on an object: every face of that object takes it, nothing else changes");
            Expect(Scene.Objects.Where(o => IsMeshObj(o) && o != box2 && o != plane).All(o => o.Mesh.Faces.All(f => f.MatId != newMat.Id)),
                "creating a material applies it to nothing by itself");

            // view cube: hold the left button and drag it. the view turns with the mouse,
            // nothing snaps to a face view, and a real click still jumps to one
            var camRef = wvp.Camera;
            float yaw0 = camRef.Yaw;
            // A point near the viewport's top-right corner, the same distance in from the right
            // edge and down from the top.
            var cubeAt = new System.Numerics.Vector2(wvp.X + wvp.W - 46.199997f - 8, wvp.Y + 46.199997f + 8);
            PostMouse(MouseMove, cubeAt, 0);
            yield return Frames(2);
            PostMouse(LButtonDown, cubeAt, 1);
            yield return Frames(2);
            for (int i = 1; i <= 10; i++)
            {
                PostMouse(MouseMove, cubeAt + new System.Numerics.Vector2(i * 10, 0), 1);
                yield return Frames(1);
            }
            PostMouse(LButtonUp, cubeAt + new System.Numerics.Vector2(100, 0), 0);
            yield return Frames(3);
            // Yaw change in degrees. A 100-pixel drag must turn the view more than 10 degrees, and
            // Kind must stay Perspective or User rather than a face view.
            float turned = (camRef.Yaw - yaw0) * 180f / MathF.PI;
            Expect(MathF.Abs(turned) > 10f && camRef.Kind is ViewKind.Perspective or ViewKind.User,
                $"view cube held and dragged: the view turns ({turned:0} deg), no face view jumped to");
            // The hit test runs on the camera as the drag left it, so face is the cube face under
            // the point at the moment of the click. A press and release with no movement must then
            // switch Kind to exactly that face.
            bool hitCube = ViewCube.HitTest(wvp, cubeAt, out var face);
            PostMouse(MouseMove, cubeAt, 0);
            yield return Frames(2);
            PostMouse(LButtonDown, cubeAt, 1);
            yield return Frames(2);
            PostMouse(LButtonUp, cubeAt, 0);
            yield return Frames(3);
            Expect(hitCube && camRef.Kind == face, $"view cube click: jumps to {face} ({camRef.Kind})");

            // Synthetic input, the maximised layout and the select tool are reset so later scripts
            // start from ordinary input.
            ImGuiBackend.SyntheticInput = false;
            Maximized = false;
            Tool = Tool.Select;
            yield return Frames(2);
        }
        return StartScript(Script);
    }

    public System.Threading.Tasks.Task VisualPassChecks()
    {
        IEnumerable<object> Script()
        {
            // a box in the maximized perspective viewport with realistic shading
            Fresh();
            // Map mode is left first so the ordinary editor view and tabs are shown.
            if (MapMode)
                SetMapMode(false);
            Maximized = true;
            ShowPanel = true;
            // Viewport 3 is made active. Its shading is set here, and it is reused later by
            // FrameSelection.
            ActiveViewport = 3;
            var pvp = Viewports[3];
            pvp.Shading = ShadingMode.Realistic;
            yield return Frames(3);

            var preview = Prim(CreateKind.Box, System.Numerics.Vector3.Zero);
            preview.Name = "chk_box";
            SelectOnly(preview);
            // propTab is forced to Object before entering vertex level, so a switch to Data can
            // only come from SetLevel.
            propTab = PropTab.Object;
            yield return Frames(4);

            // the edit mode tab rule: editing brings up Edit, back to object mode leaves it
            SetLevel(SubObject.Vertex);
            yield return Frames(4);
            bool onEditTab = propTab == PropTab.Data;
            yield return Shot("chk_edit_tab");
            SetLevel(SubObject.Object);
            yield return Frames(4);
            Expect(onEditTab && propTab == PropTab.Object,
                $"edit mode brings the Edit tab ({onEditTab}), object mode goes back to Object ({propTab})");

            // two materials on the model, one per half. the picked face decides which one
            // the material tab is showing
            var matRed = Scene.AddMaterial("chk_red", new System.Numerics.Vector3(0.8f, 0.2f, 0.2f));
            var matBlue = Scene.AddMaterial("chk_blue", new System.Numerics.Vector3(0.2f, 0.3f, 0.9f));
            // Faces 0 to 2 get red and all later faces blue, so face 4 is blue and face 0 is red.
            // Touch follows because MatId is changed in place.
            for (int f = 0; f < preview.Mesh.Faces.Count; f++)
                preview.Mesh.Faces[f].MatId = f < 3 ? matRed.Id : matBlue.Id;
            preview.Touch();
            SetLevel(SubObject.Polygon);
            propTab = PropTab.Material;
            // Blue is picked first and red second, so the panel has to change its material in both
            // steps for the two flags to be true.
            SubSel(preview).Clear(); SubSel(preview).Faces.Add(4);   // a blue face
            yield return Frames(4);
            bool onBlue = selectedMaterial == matBlue.Id;
            SubSel(preview).Clear(); SubSel(preview).Faces.Add(0);
            yield return Frames(4);
            bool onRed = selectedMaterial == matRed.Id;
            yield return Shot("chk_material_follows");
            Expect(onRed && onBlue, $"material panel follows the selected face (blue {onBlue}, red {onRed})");

            // the Scene Explorer opens the closed parent of a selected part and scrolls to it,
            // with a hundred more rows in the list
            SetLevel(SubObject.Object);
            var tops = Prim(CreateKind.Box, new System.Numerics.Vector3(0, 6f, 0));
            tops.Name = "chk_drawable";
            var highPart = Prim(CreateKind.Box, new System.Numerics.Vector3(0, 6f, 1));
            highPart.Name = "chk_drawable_high_0";
            highPart.ParentId = tops.Id;
            // 120 filler boxes at x = 30, 33, … 387 make the list long enough that the child row
            // needs scrolling to.
            for (int f = 0; f < 120; f++)
                Prim(CreateKind.Box, new System.Numerics.Vector3(30 + f * 3, 0, 0)).Name = $"filler_{f:000}";
            // The parent is closed and the selection cleared, and frames pass so the list is drawn
            // collapsed before the child is picked.
            closedObjs.Add(tops.Id);
            Selected.Clear();
            yield return Frames(6);
            // Selected, ActiveId and SelectionChanged are set directly rather than through
            // SelectOnly. The reveal therefore has to come from the selection-change path.
            Selected.Add(highPart.Id);
            ActiveId = highPart.Id;
            SelectionChanged();
            yield return Frames(8);
            bool parentOpen = !closedObjs.Contains(tops.Id);
            // outBandRows must contain a row whose first item is the child's id.
            bool rowShown = outBandRows.Any(r => r.Item1 == highPart.Id);
            yield return Shot("chk_outliner_reveal");
            Expect(parentOpen && rowShown,
                $"Scene Explorer opens the parent ({parentOpen}) and scrolls to the picked model ({rowShown})");

            // a library material picked for a terrain layer fills that layer's diffuse and bump
            var terrainMat = Scene.AddMaterial("chk_terrain", new System.Numerics.Vector3(PlayStepDown));
            terrainMat.Shader = "terrain_cb_w_4lyr";
            EnsureLibrary();
            // Waits until the library is loaded, with 60 as the limit passed to Until.
            yield return Until(() => library != null, 60);
            // The first library material that has both a diffuse and a bump texture is used. If
            // none exists, the Expect below fails and its message shows "-" for both.
            var terrainLib = library?.Materials.FirstOrDefault(x => x.Diffuse != null && x.Bump != null);
            if (terrainLib != null)
            {
                // The target material, layer index 2 (the third layer) and the terrain-layer
                // action are all set before LibraryPrimary, which receives the picked entry.
                libLayerMat = terrainMat; libLayerIndex = 2; libraryAction = LibraryAction.TerrainLayer;
                LibraryPrimary(terrainLib);
            }
            Expect(terrainLib != null && terrainMat.Layer(2) == terrainLib.Diffuse && terrainMat.LayerBump(2) == terrainLib.Bump,
                "terrain layer 3 picked from Solrotix Materials: "
                + Path.GetFileName(terrainMat.Layer(2) ?? "-") + " + " + Path.GetFileName(terrainMat.LayerBump(2) ?? "-"));

            // paint tab on a model with the terrain material
            foreach (var f in preview.Mesh.Faces) f.MatId = terrainMat.Id;
            preview.Touch();
            SelectOnly(preview);
            propTab = PropTab.Paint;
            yield return Frames(4);
            Expect(TerrainMaterialOf(preview) != null, "Paint tab offers PAINT TERRAIN LAYERS on a terrain model");
            yield return Shot("chk_paint_terrain_button");

            // Tripo tab
            propTab = PropTab.Tripo;
            yield return Frames(4);
            // Only the link's prefix is compared, not the whole string.
            Expect(TripoLink.StartsWith("https://tripo.pxf.io/"), "Get Tripo button links to https://tripo.pxf.io/0G7AVP");
            yield return Shot("chk_tripo_tab");

            // MLO rooms are shown as volumes, and a click from above does not pick them
            const string mloFile = @"C:\Users\devuser\Desktop\base_para_testes\resources\[map]\solrotix_bolingbrokeprison\stream\solrotix_bp.ytyp";
            // The MLO check runs only when this file is on disk; otherwise a Note is recorded and
            // no Expect runs.
            if (File.Exists(mloFile))
            {
                Fresh();
                ImportMlo(mloFile);
                // Waits until Volumes returns true, with 180 as the limit passed to Until.
                yield return Until(Volumes, 180);

                // MloRoom objects in PlanFolder are excluded. A room counts as generated only when
                // its mesh has exactly 36 vertices, and a null mesh does not match.
                var rooms = Scene.Objects.Where(o => o.GtaType == GtaObjectType.MloRoom
                                                     && !string.Equals(o.Folder, PlanFolder)).ToList();
                int generated = rooms.Count(o => o.Mesh is { Verts.Count: 36 });

                var first = rooms.FirstOrDefault();
                bool clickMiss = true;
                if (first != null)
                {
                    var (lo, hi) = first.WorldBounds();
                    var mid = (lo + hi) * 0.5f;
                    // A ray starting 200 units above the first room's bounds centre and pointing
                    // straight down. clickMiss is true when nothing is hit or the hit is not a
                    // room.
                    var r = new Ray(mid + new System.Numerics.Vector3(0, 0, 200), -System.Numerics.Vector3.UnitZ);
                    var hit = Picking.PickObject(Scene, ref r);
                    clickMiss = hit == null || hit.Value.Object.GtaType != GtaObjectType.MloRoom;
                    // The room is selected only to frame the view on it. The selection is then
                    // cleared, so the screenshot shows the volumes unselected.
                    SelectOnly(first);
                    FrameSelection(pvp);
                    Selected.Clear();
                }
                yield return Frames(10);
                yield return Shot("chk_mlo_volumes");
                // With no rooms, clickMiss stays true, but rooms.Count > 0 still fails the check.
                Expect(rooms.Count > 0 && generated == rooms.Count && clickMiss,
                    $"solrotix_bp.ytyp: {rooms.Count} rooms, {generated} shown as volumes, a click does not pick them ({clickMiss})");
            }
            else Note("solrotix_bp.ytyp not found: MLO volumes not checked");
        }
        return StartScript(Script);
    }
}
