// Userspace checks: the app posts its own window messages and drives the interface
// the way a user would. One mechanism drives these checks.
using ImGuiNET;
using WelreTo.Core.Mesh;
using WelreTo.Core.Scenes;
using WelreTo.UI;
using Matrix4x4 = System.Numerics.Matrix4x4;
using Vector2 = System.Numerics.Vector2;
using Vector3 = System.Numerics.Vector3;
using Vector4 = System.Numerics.Vector4;
using Keys = System.Windows.Forms.Keys;

namespace WelreTo.Editor;

public sealed partial class EditorApp
{
    /// <summary>When sub-object mode is "Faces", clicking a face selects only that face.
    /// The add key (Ctrl in the Max keymap, Shift otherwise) adds one face, not the whole
    /// loop, and a plain click on another face starts over with just that face.</summary>
    /// <remarks>Plain arrows move the camera while the mouse rests in the viewport, also in
    /// face mode with a selection, which they keep; Ctrl+Up / Ctrl+Down grow and shrink the
    /// selection by one ring.</remarks>
    IEnumerable<object> UserFaceSelection()
    {
        // Keeps the user's keymap so the finally block can put it back after the checks switch
        // keymaps.
        Keymap keymap0 = Settings.Keymap;
        // Synthetic input stays on for the whole run, and the finally block turns it off even if
        // the enumeration stops early.
        ImGuiBackend.SyntheticInput = true;
        try
        {
            // The same click and key sequence runs once per keymap, because the add modifier
            // differs between them.
            foreach (Keymap km in new[] { Keymap.Max, Keymap.Industry, Keymap.Blender })
            {
                // Each keymap round starts from a fresh scene, so selections from the previous
                // round cannot leak in.
                Fresh();
                Settings.Keymap = km;
                SceneObject o = Prim(CreateKind.Box, Vector3.Zero);
                o.Name = "strip";
                // Swaps the box for a flat strip inside Do so the change goes through the editor's
                // own action path. The checks below use faces up to order[7], so the strip needs
                // at least eight faces side by side along X.
                Do("strip", () => { o.Mesh = Primitives.Plane(8f, 1f, 8, 1, 0); o.Touch(); });
                SelectOnly(new[] { o });
                SetLevel(SubObject.Face);
                Viewport vp = Viewports[ActiveViewport];
                vp.Camera.SetView(ViewKind.Perspective);
                // The yaw, the steep pitch and the framing box spanning X from -4.5 to 4.5 aim the
                // camera down onto the strip so every face has its own spot on screen.
                vp.Camera.Yaw = -MathF.PI / 2f;
                vp.Camera.Pitch = 1.25f;
                vp.Camera.Frame(new Vector3(-4.5f, -1f, 0f), new Vector3(4.5f, 1f, 0.2f));
                // Lets a few frames render so the camera and viewport sizes are current before
                // face centres are projected to the screen.
                yield return Frames(3);

                PolyMesh m = o.Mesh;
                int n = m.Faces.Count;
                // Sorts face indices by the X of their centres, so order[k] is the k-th face from
                // the left whatever order the mesh stores them in.
                int[] order = Enumerable.Range(0, n).OrderBy(i => m.FaceCenter(i).X).ToArray();
                // The value goes out as the wParam of the synthetic click, so the editor sees the
                // key state a real mouse message would carry.
                int addMod = km == Keymap.Max ? 8 : 4;      // MK_CONTROL : MK_SHIFT
                PolySelection s = SubSel(o);

                // Each step of UClick is passed up to the driver, so frames run between the posted
                // down, up and move messages.
                foreach (object e in UClick(FaceOnScreen(vp, o, order[1]), 0)) yield return e;
                Expect(s.Faces.SetEquals(new[] { order[1] }), $"[{km}] click a face: only that face ({Faces(s.Faces)})");

                // order[1] and order[4] are not neighbours. If the result is exactly those two
                // faces, the add key added one face and did not select a run or loop between them.
                foreach (object e in UClick(FaceOnScreen(vp, o, order[4]), addMod)) yield return e;
                s = SubSel(o);
                bool two = s.Faces.SetEquals(new[] { order[1], order[4] });
                Expect(two, $"[{km}] quick {(addMod == 8 ? "Ctrl" : "Shift")}+click a 2nd face: 2 faces, not the whole loop ({Faces(s.Faces)} of {n})");

                // A plain click with two faces selected must replace the selection, leaving only
                // order[6].
                foreach (object e in UClick(FaceOnScreen(vp, o, order[6]), 0)) yield return e;
                s = SubSel(o);
                Expect(s.Faces.SetEquals(new[] { order[6] }), $"[{km}] quick plain click on another face: just that face ({Faces(s.Faces)})");

                // On a one-row strip, one ring around order[6] is its left and right neighbours.
                // Growing should give order[5], order[6] and order[7].
                foreach (object e in UKey(Keys.Up, true, 2)) yield return e;
                s = SubSel(o);
                Expect(s.Faces.SetEquals(new[] { order[5], order[6], order[7] }), $"[{km}] Ctrl+Up grows by one ring ({Faces(s.Faces)})");

                // Shrinking one ring from three faces in a row drops the two ends and returns to
                // order[6] alone.
                foreach (object e in UKey(Keys.Down, true, 2)) yield return e;
                s = SubSel(o);
                Expect(s.Faces.SetEquals(new[] { order[6] }), $"[{km}] Ctrl+Down shrinks back ({Faces(s.Faces)})");

                // Message 512 is WM_MOUSEMOVE with no buttons held. It parks the pointer in the
                // middle of the viewport, because plain arrows only steer the camera while the
                // mouse rests there.
                PostMouse(512, new Vector2(vp.X + vp.W * 0.5f, vp.Y + vp.H * 0.5f), 0);
                yield return Frames(3);
                // The eye is sampled before and after the arrow presses. A movement above 0.1
                // counts as the camera having moved.
                Vector3 eye0 = vp.Camera.Eye;
                foreach (object e in UKey(Keys.Up, false, 25)) yield return e;
                // Extra frames let any camera motion driven by the held key finish before the
                // distance is measured.
                yield return Frames(15);
                float d = Vector3.Distance(eye0, vp.Camera.Eye);
                s = SubSel(o);
                Expect(d > 0.1f && s.Faces.SetEquals(new[] { order[6] }), $"[{km}] Up arrow moves the camera in face mode ({d:0.00} m), selection kept ({Faces(s.Faces)})");
                // The keymap name goes into the screenshot name in lower case, so Keymap.Max gives
                // "user_faces_max".
                yield return Shot("user_faces_" + km.ToString().ToLowerInvariant());
                // Returns to object level so the next round's Fresh and SetLevel begin from the
                // same mode.
                SetLevel(SubObject.Object);
            }
        }
        finally
        {
            // Restores the keymap that was read on entry.
            Settings.Keymap = keymap0;
            ImGuiBackend.SyntheticInput = false;
        }
    }

    /// <summary>Loop Cut end to end: hovering an edge previews the loops, + adds one, a click
    /// cuts them; Tab turns the cut the other way, so the new loop stands up.</summary>
    IEnumerable<object> UserLoopCut()
    {
        ImGuiBackend.SyntheticInput = true;
        // The loop count and direction are shared editor state that this check changes, so both
        // are saved and restored in the finally block.
        int cuts0 = loopCuts;
        bool cross0 = loopCross;
        try
        {
            Fresh();
            SceneObject o = Prim(CreateKind.Box, Vector3.Zero);
            o.Name = "loop_box";
            SelectOnly(new[] { o });
            SetLevel(SubObject.Edge);
            Viewport vp = Viewports[ActiveViewport];
            vp.Camera.SetView(ViewKind.Perspective);
            var (lo, hi) = o.Mesh.Bounds();
            // Frames the box by its bounds moved into world space, so an object transform still
            // leaves it in view.
            vp.Camera.Frame(Vector3.Transform(lo, o.World), Vector3.Transform(hi, o.World));
            yield return Frames(3);

            PolyMesh m = o.Mesh;
            // Chooses an upright edge, one whose ends differ in Z by more than 0.5, with its
            // midpoint closest to the camera. That puts the hovered edge on the side facing the
            // viewer.
            EdgeKey edge = m.BuildEdgeMap().Keys
                .Where(k => MathF.Abs(m.Verts[k.A].Z - m.Verts[k.B].Z) > 0.5f)
                .OrderBy(k => Vector3.Distance(Vector3.Transform((m.Verts[k.A] + m.Verts[k.B]) / 2f, o.World), vp.Camera.Eye))
                .First();
            // The projected midpoint is the screen spot used for hovering and clicking in both
            // halves of the check.
            Vector2 mid = ScreenOf(vp, Vector3.Transform((m.Verts[edge.A] + m.Verts[edge.B]) / 2f, o.World));

            // Starts from two loops so that a single + press should read 3.
            loopCuts = 2;
            loopCross = false;
            int f0 = o.Mesh.Faces.Count;
            // New vertices are appended after v0, so Skip(v0) below picks out only what the cut
            // created.
            int v0 = o.Mesh.Verts.Count;
            BeginModal(ModalKind.LoopCut);
            yield return Frames(2);
            // Hovering the chosen edge is what makes the modal build its preview segments.
            PostMouse(512, mid, 0);
            yield return Frames(3);
            foreach (object e in UKey(Keys.Add, false, 2)) yield return e;
            // The check expects 12 segments for 3 loops, that is 4 per loop, one across each face
            // of the ring around the box.
            Expect(loopCuts == 3 && modal.Preview.Count == 12, $"+ adds a loop: {loopCuts} loops, preview {modal.Preview.Count} segments");
            yield return Shot("user_loopcut_preview");
            foreach (object e in UClick(mid, 0)) yield return e;
            // Counts how many distinct heights the new points sit at, rounded to 0.01. Three
            // horizontal loops should give 3 heights.
            int heights = o.Mesh.Verts.Skip(v0).Select(v => MathF.Round(v.Z, 2)).Distinct().Count();
            // Each loop is expected to add 4 faces, so 3 loops give f0 + 12.
            Expect(o.Mesh.Faces.Count == f0 + 12 && heights == 3, $"3 loops cut: {f0} -> {o.Mesh.Faces.Count} faces, at {heights} heights");
            // The click may already end the modal, so it is cancelled only if it is still open.
            if (ModalActive) CancelModal();
            yield return Frames(2);
            DoUndo();
            yield return Frames(2);

            // After undo the object is looked up again by Id, so the steps that follow act on what
            // the scene now holds rather than the old reference.
            o = Scene.Find(o.Id);
            SelectOnly(new[] { o });
            SetLevel(SubObject.Edge);
            loopCuts = 1;
            // Vertex count is re-read after undo, so the second cut's new points are measured from
            // the restored mesh.
            v0 = o.Mesh.Verts.Count;
            BeginModal(ModalKind.LoopCut);
            yield return Frames(2);
            // Tab is pressed inside the modal before hovering, so the preview is built in the
            // turned direction.
            foreach (object e in UKey(Keys.Tab, false, 2)) yield return e;
            PostMouse(512, mid + new Vector2(1f, 0f), 0);
            yield return Frames(3);
            Expect(loopCross, "Tab turns the cut the other way");
            foreach (object e in UClick(mid + new Vector2(1f, 0f), 0)) yield return e;
            List<Vector3> added = o.Mesh.Verts.Skip(v0).ToList();
            // New points spread more than 0.5 in Z mean the loop runs up the box instead of around
            // it.
            bool standing = added.Count > 0 && added.Max(v => v.Z) - added.Min(v => v.Z) > 0.5f;
            Expect(standing, $"after Tab the loop stands up ({added.Count} new points)");
            yield return Shot("user_loopcut_across");
            if (ModalActive) CancelModal();
            yield return Frames(2);
            SetLevel(SubObject.Object);
        }
        finally
        {
            // Restores the loop settings even if an Expect or a step throws.
            loopCuts = cuts0;
            loopCross = cross0;
            ImGuiBackend.SyntheticInput = false;
        }
    }

    /// <summary>
    /// Checks on a dense plane under a Drawable: all vertex ticks are drawn with the mouse far
    /// away, Separate splits faces off and undo puts them back, and the outliner eye hides the node
    /// and its mesh from vertex mode, including a click with no move before it.
    /// </summary>
    IEnumerable<object> UserDenseDrawable()
    {
        ImGuiBackend.SyntheticInput = true;
        try
        {
            Fresh();
            SceneObject m = Prim(CreateKind.Box, Vector3.Zero);
            m.Name = "room_03_high_0";
            // A finely divided plane, so a drawing limit near the mouse would show up as a low
            // tick count.
            Do("dense", () => { m.Mesh = Primitives.Plane(10f, 10f, 220, 220, 0); m.Touch(); });
            SelectOnly(new[] { m });
            CreateDrawable();
            yield return Frames(4);
            m = Scene.Find(m.Id);
            // CreateDrawable is expected to put the mesh under a new parent node, so the parent
            // lookup finds it.
            SceneObject node = Scene.Parent(m);
            Expect(node != null, "Drawable made (" + node?.Name + ")");
            // The rest of the check clicks the node's row and eye, so it stops here without a
            // node.
            if (node == null) yield break;

            Viewport vp = Viewports[ActiveViewport];
            vp.Camera.SetView(ViewKind.Perspective);
            vp.Camera.Pitch = 1.2f;
            vp.Camera.Frame(new Vector3(-5f, -5f, 0f), new Vector3(5f, 5f, 0.1f));
            SelectOnly(new[] { m });
            SetLevel(SubObject.Vertex);
            yield return Frames(4);
            int n = m.Mesh.Verts.Count;
            // The pointer sits 30 pixels in from the viewport's bottom-left corner, away from the
            // middle of the plane, so a count limited to points near the mouse would fail.
            PostMouse(512, new Vector2(vp.X + 30f, vp.Y + vp.H - 30f), 0);
            yield return Frames(4);
            // Passes when more than 90% of the mesh's points got a tick.
            Expect(vertexTicksDrawn > n * 0.9f, $"every point of a {n}-point mesh is shown, not only near the mouse ({vertexTicksDrawn} drawn)");
            yield return Shot("user_dense_ticks");

            // Selects the points within 0.06 of the origin in X and Y, a small patch in the middle
            // of the plane.
            List<int> grid = Enumerable.Range(0, n)
                .Where(i => MathF.Abs(m.Mesh.Verts[i].X) < 0.06f && MathF.Abs(m.Mesh.Verts[i].Y) < 0.06f)
                .ToList();
            SubSel(m).Clear();
            foreach (int i in grid) SubSel(m).Verts.Add(i);
            int faces0 = m.Mesh.Faces.Count;
            int objs0 = Scene.Objects.Count;
            // The new object is found by the name prefix m.Name + "_detached". The split passes
            // when its faces plus the faces left behind add up to the starting count.
            DetachFaces(false);
            yield return Frames(3);
            m = Scene.Find(m.Id);
            SceneObject piece = Scene.Objects.LastOrDefault(o => o.Name.StartsWith(m.Name + "_detached"));
            bool split = piece != null && piece.Mesh.Faces.Count > 0 && m.Mesh.Faces.Count == faces0 - piece.Mesh.Faces.Count;
            Expect(split, $"Separate from {grid.Count} selected points: {(piece != null ? piece.Mesh.Faces.Count : 0)} faces to a new object ({faces0} -> {m.Mesh.Faces.Count})");
            DoUndo();
            yield return Frames(3);
            m = Scene.Find(m.Id);
            node = Scene.Find(node.Id);
            // Undo must restore both the face count and the object count, so the detached object
            // is gone again.
            Expect(m.Mesh.Faces.Count == faces0 && Scene.Objects.Count == objs0, "undo puts the faces back");

            SelectOnly(new[] { m });
            SetLevel(SubObject.Vertex);
            yield return Frames(6);
            // Clicks the item registered as "row:" plus the node id. Note records the selection,
            // level and current object without failing the run.
            foreach (object e in ClickAt(TutCentre("row:" + node.Id), false, 6)) yield return e;
            yield return Frames(3);
            Note($"after the row click: selected {string.Join(",", Selected.Select(i => Scene.Find(i)?.Name))}, level {Level}, current {Current?.Name}");
            foreach (object e in ClickAt(TutCentre("eye:" + node.Id), false, 6)) yield return e;
            yield return Frames(4);
            m = Scene.Find(m.Id);
            node = Scene.Find(node.Id);
            // Hiding the Drawable node must also hide its mesh child, starting from vertex mode.
            Expect(node.Hidden && m.Hidden, $"Drawable row then its eye, from vertex mode: hidden (node {node.Hidden}, mesh {m.Hidden}, level {Level})");
            yield return Shot("user_dense_eye");
            // A second eye click toggles both back to visible.
            foreach (object e in ClickAt(TutCentre("eye:" + node.Id), false, 6)) yield return e;
            yield return Frames(3);
            Expect(!Scene.Find(node.Id).Hidden && !Scene.Find(m.Id).Hidden, "the eye again shows it");

            SelectOnly(new[] { m });
            SetLevel(SubObject.Vertex);
            yield return Frames(6);
            foreach (object e in ClickAt(TutCentre("eye:" + node.Id), false, 6)) yield return e;
            yield return Frames(4);
            Expect(Scene.Find(node.Id).Hidden && Scene.Find(m.Id).Hidden, $"Drawable eye while editing its mesh: hidden (level {Level})");
            // Visibility is reset directly on the objects, so the next check does not depend on
            // the toggle working.
            foreach (SceneObject o in Scene.Objects) o.Hidden = false;

            SelectOnly(new[] { m });
            SetLevel(SubObject.Vertex);
            SubSel(m).Clear();
            yield return Frames(4);
            // After a move to the viewport centre, the button down (513) and up (514) are posted
            // straight at the eye with no move to it first; wParam 1 marks the left button as
            // down.
            PostMouse(512, new Vector2(vp.X + vp.W * 0.5f, vp.Y + vp.H * 0.5f), 0);
            yield return Frames(4);
            Vector2 eye = TutCentre("eye:" + node.Id);
            PostMouse(513, eye, 1);
            yield return Frames(3);
            PostMouse(514, eye, 0);
            yield return Frames(4);
            // The click must reach the eye and must not fall through to a vertex pick in the
            // viewport, so the point selection stays empty.
            Expect(Scene.Find(node.Id).Hidden && SubSel(m).Verts.Count == 0, $"a click with no move before it hits the eye (hidden {Scene.Find(node.Id).Hidden}), not the view ({SubSel(m).Verts.Count} points picked)");
            foreach (SceneObject o in Scene.Objects) o.Hidden = false;
            SetLevel(SubObject.Object);
        }
        finally
        {
            ImGuiBackend.SyntheticInput = false;
        }
    }

    /// <summary>
    /// Same tick check on a much larger plane with the pointer in the far corner. It needs more
    /// than 150000 points and more than 20000 ticks, a far lower share than the dense check's 90%.
    /// </summary>
    IEnumerable<object> UserHugeTicks()
    {
        ImGuiBackend.SyntheticInput = true;
        try
        {
            Fresh();
            SceneObject m = Prim(CreateKind.Box, Vector3.Zero);
            m.Name = "joined_building";
            // The mesh is swapped inside Do, so the object is fetched again by Id before use.
            Do("huge", () => { m.Mesh = Primitives.Plane(20f, 20f, 430, 430, 0); m.Touch(); });
            m = Scene.Find(m.Id);
            Viewport vp = Viewports[ActiveViewport];
            vp.Camera.SetView(ViewKind.Perspective);
            vp.Camera.Pitch = 1.2f;
            vp.Camera.Frame(new Vector3(-10f, -10f, 0f), new Vector3(10f, 10f, 0.1f));
            SelectOnly(new[] { m });
            SetLevel(SubObject.Vertex);
            yield return Frames(4);
            PostMouse(512, new Vector2(vp.X + 20f, vp.Y + vp.H - 20f), 0);
            yield return Frames(4);
            Note($"{m.Mesh.Verts.Count} points, {vertexTicksDrawn} ticks drawn");
            Expect(m.Mesh.Verts.Count > 150000 && vertexTicksDrawn > 20000, $"points shown over the whole mesh, mouse far away ({vertexTicksDrawn} ticks)");
            yield return Shot("user_huge_ticks");
            SetLevel(SubObject.Object);
        }
        finally
        {
            ImGuiBackend.SyntheticInput = false;
        }
    }

    /// <summary>
    /// Join checks driven by direct calls rather than posted input, so synthetic input is left off.
    /// The first half joins three visible Drawables and skips a hidden one; the second joins loose
    /// boxes into a Drawable that has no mesh.
    /// </summary>
    IEnumerable<object> UserJoinNodes()
    {
        Fresh();
        // Paint and sculpt are switched off so JoinSelected runs from plain object editing.
        paintMode = false;
        SculptMode = false;
        var meshes = new List<SceneObject>();
        for (int i = 0; i < 4; i++)
        {
            // Boxes spaced 3 units apart along X, named room_00_high_0 to room_03_high_0.
            SceneObject q = Prim(CreateKind.Box, new Vector3(i * 3, 0f, 0f));
            q.Name = $"room_{i:00}_high_0";
            SelectOnly(new[] { q });
            CreateDrawable();
            yield return Frames(2);
            meshes.Add(Scene.Find(q.Id));
        }
        List<SceneObject> nodes = meshes.Select(mesh => Scene.Parent(Scene.Find(mesh.Id))).ToList();
        // Only the first three meshes count toward the expected total, because the fourth is
        // hidden below.
        int faces = meshes.Take(3).Sum(mesh => mesh.Mesh.Faces.Count);
        Scene.Find(meshes[3].Id).Hidden = true;
        Selected.Clear();
        foreach (SceneObject node in nodes) Selected.Add(node.Id);
        foreach (SceneObject mesh in meshes) Selected.Add(mesh.Id);
        // The first node is made active, so its mesh is the one expected to receive the join.
        ActiveId = nodes[0].Id;
        SelectionChanged();
        yield return Frames(2);
        JoinSelected();
        yield return Frames(4);

        // Sums faces held directly by objects of Drawable type. After the join, nodes are expected
        // to hold none.
        int inNodes = Scene.Objects.Where(o => o.GtaType == GtaObjectType.Drawable).Sum(o => o.Mesh?.Faces.Count ?? 0);
        SceneObject joined = Scene.Find(meshes[0].Id);
        Note("after the join: " + string.Join(", ", Scene.Objects.Select(o => $"{o.Name}({o.Mesh?.Faces.Count}{(o.Hidden ? ",H" : "")})")));
        Expect(inNodes == 0, $"no Drawable node holds faces ({inNodes})");
        Expect(joined != null && joined.Mesh.Faces.Count == faces, $"the active Drawable's mesh received the visible meshes ({joined?.Mesh.Faces.Count} of {faces} faces)");
        SceneObject hidden = Scene.Find(meshes[3].Id);
        // The hidden mesh and its own node must both survive unchanged.
        Expect(hidden != null && hidden.Hidden && Scene.Find(nodes[3].Id) != null, "the hidden mesh and its Drawable are left alone");
        Expect(Scene.Find(nodes[1].Id) == null && Scene.Find(nodes[2].Id) == null, "the emptied Drawables are removed");
        // Exactly one object, meshes[0], is left selected after the join.
        Expect(Selected.Count == 1 && Selected.Contains(meshes[0].Id), "the joined mesh is selected (it can be clicked in the view)");
        DoUndo();
        yield return Frames(3);
        Expect(Scene.Find(nodes[1].Id) != null && Scene.Find(meshes[1].Id) != null, "undo brings everything back");

        Fresh();
        SceneObject a = Prim(CreateKind.Box, Vector3.Zero);
        a.Name = "a_high_0";
        SelectOnly(new[] { a });
        CreateDrawable();
        yield return Frames(2);
        SceneObject na = Scene.Parent(Scene.Find(a.Id));
        // Deletes the mesh under the new node, leaving a Drawable with nothing beneath it.
        Scene.RemoveObjects(x => x.Id == a.Id);
        SceneObject b = Prim(CreateKind.Box, new Vector3(3f, 0f, 0f));
        SceneObject c = Prim(CreateKind.Box, new Vector3(6f, 0f, 0f));
        Selected.Clear();
        Selected.Add(na.Id);
        Selected.Add(b.Id);
        Selected.Add(c.Id);
        ActiveId = na.Id;
        SelectionChanged();
        JoinSelected();
        yield return Frames(3);
        SceneObject under = Scene.Objects.FirstOrDefault(o => Scene.Parent(o) == Scene.Find(na.Id));
        // b and c are the same box primitive, so the new child mesh should hold twice b's faces
        // while the node itself stays empty.
        bool gotFaces = Scene.Find(na.Id).Mesh.Faces.Count == 0 && under != null && under.Mesh.Faces.Count == b.Mesh.Faces.Count * 2;
        Expect(gotFaces, $"empty Drawable active: a new mesh under it gets the faces ({under?.Name}, {under?.Mesh.Faces.Count})");
    }
}
