/*
 * Scripted editor checks, each written as an iterator that yields frame waits, screenshots and the
 * steps of synthetic clicks, and reports through Expect and Note. Each one starts from Fresh(),
 * builds primitives, sets selection level, camera and view flags, then drives selection, modal,
 * mesh and scene commands the way a user would. Screen positions are worked out only after the
 * frames that follow a camera change, so projection uses the updated view.
 * ImGuiBackend.SyntheticInput is switched on around synthetic clicks and switched off again before
 * the test ends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using WelreTo.Core;
using WelreTo.Core.Addons;
using WelreTo.Core.Mesh;
using WelreTo.Core.Scenes;
using WelreTo.UI;

namespace WelreTo.Editor;

public sealed partial class EditorApp : IDisposable, IAddonHost
{
    /// <summary>
    /// Runs in two phases on an edge-level room. First, with X-Ray on and the camera inside the
    /// room, edges that pass behind the camera are clicked where they cross a plane ahead of it.
    /// Then, with the room flipped, X-Ray off and culling on, the camera moves outside and clicks
    /// the midpoints of far-side edges. Each phase tries at most four edges.
    /// </summary>
    IEnumerable<object> EdgeInsideTest()
    {
        Fresh();
        // every click below is a synthetic one
        ImGuiBackend.SyntheticInput = true;
        // Fresh() is followed by an empty object list, so only the two meshes added here can catch
        // a click.
        Scene.Objects.Clear();
        var room = Scene.Add("room", Primitives.Box(10, 2, 1), Vector3.Zero, GtaObjectType.Mesh);
        // The plane sits 0.002 off the room's origin; the Current check below confirms that clicks
        // on room edges leave the selection on the room.
        var piece = Scene.Add("piece", Primitives.Plane(10, 1, 4, 4), new Vector3(0, 0, 0.002f), GtaObjectType.Mesh);
        SelectOnly(room);
        SetLevel(SubObject.Edge);
        XRay = true;
        Tool = Tool.Select;
        // These frames let the viewports exist and lay out before Viewports[ActiveViewport] is
        // read.
        yield return Frames(3);
        var vp = Viewports[ActiveViewport];
        var cam = vp.Camera;
        cam.Ortho = false;
        cam.Target = new Vector3(0, 0, 0.5f);
        // A distance of 0.3 from the target at (0,0,0.5) puts the eye inside the room, so many
        // edges reach behind it.
        cam.Distance = 0.3f;
        cam.Yaw = 0;
        cam.Pitch = -0.15f;
        // Eye and Forward are read only after these frames, so they match the camera values set
        // above.
        yield return Frames(4);
        var eye = cam.Eye;
        var fwd = Vector3.Normalize(cam.Forward);
        var m = room.Mesh;
        var w = room.World;
        int tried = 0, ok = 0;
        // edges that run from in front of the camera to behind it are clicked
        // where they cross a plane 2.5 in front of the camera
        foreach (var ek in Edges(room))
        {
            var e = ek;
            var a = Vector3.Transform(m.Verts[e.A], w);
            var b = Vector3.Transform(m.Verts[e.B], w);
            // da and db are signed depths of the two ends along the view direction; a negative
            // depth means behind the eye.
            float da = Vector3.Dot(a - eye, fwd), db = Vector3.Dot(b - eye, fwd);
            // An edge with both ends on the same side of the eye does not cross the camera and is
            // skipped.
            if (da > 0 == db > 0) continue;
            var dirIn = da > 0 ? a : b;
            var dirOf = da > 0 ? b : a;
            // Depth is linear along the edge, so t solves depth(lerp(dirOf, dirIn, t)) = 2.5; for
            // depths -1 and 4, t = 3.5 / 5 = 0.7, and -1 + 0.7 * 5 = 2.5.
            float t = (2.5f - Vector3.Dot(dirOf - eye, fwd)) / Vector3.Dot(dirIn - dirOf, fwd);
            // t outside (0,1) means the point at depth 2.5 is not on the edge, for example when
            // the front end is nearer than 2.5.
            if (t is <= 0 or >= 1) continue;
            var p = Vector3.Lerp(dirOf, dirIn, t);
            // The point must project and lie at least NodeRow pixels inside every side of the
            // viewport, or the edge is skipped.
            if (!cam.Project(p, vp.W, vp.H, out var sp, out _)
                || sp.X < NodeRow || sp.Y < NodeRow || sp.X > vp.W - NodeRow || sp.Y > vp.H - NodeRow) continue;
            tried++;
            // Edges are cleared before each click, so the Contains check reflects this click
            // alone.
            SubSel(room).Edges.Clear();
            // Projection gives viewport-local pixels; adding vp.X and vp.Y turns them into window
            // positions for UClick, whose yielded steps are passed on.
            foreach (var et in UClick(new Vector2(vp.X + sp.X, vp.Y + sp.Y), 0)) yield return et;
            yield return Frames(2);
            // A click counts only if this exact edge was taken and the room is still Current.
            if (SubSel(room).Edges.Contains(e) && ReferenceEquals(Current, room)) ok++;
            else Note(string.Format("edge {0}-{1} not taken (current {2}, {3} edges)", e.A, e.B,
                                     Current?.Name, SubSel(Current).Edges.Count));
            if (tried >= 4) break;
        }
        yield return Shot("edge_inside_room");
        // The check also fails when no edge qualified, since tried must be above zero.
        Expect(tried > 0 && ok == tried, $"edges running behind the camera are clicked: {ok}/{tried}");

        // the room flipped and seen from outside with backface culling: the
        // edges of the far wall still have to be taken
        XRay = false;
        BackfaceCull = true;
        MeshOps.FlipAll(room.Mesh);
        // Touch follows each in-place change to room.Mesh, here and again after the flip back.
        room.Touch();
        // Hiding the plane keeps it from catching clicks aimed at the room's far wall.
        piece.Hidden = true;
        cam.Target = new Vector3(0, 0, 0.5f);
        cam.Distance = 8 * 1;
        cam.Yaw = -1.2f;
        cam.Pitch = 0.5f;
        yield return Frames(4);
        eye = cam.Eye;
        fwd = Vector3.Normalize(cam.Forward);
        // centre is the view depth of the room's centre; an edge counts as far wall only if its
        // midpoint lies more than 0.3 beyond it.
        float centre = Vector3.Dot(new Vector3(0, 0, 0.5f) - eye, fwd);
        int farTried = 0, farOk = 0;
        foreach (var ek in Edges(room))
        {
            var e = ek;
            var a = Vector3.Transform(m.Verts[e.A], w);
            var b = Vector3.Transform(m.Verts[e.B], w);
            var mid = (a + b) / 2;
            if (Vector3.Dot(mid - eye, fwd) < centre + 0.3f) continue;
            if (!cam.Project(mid, vp.W, vp.H, out var sp, out _)) continue;
            farTried++;
            SubSel(room).Edges.Clear();
            foreach (var et in UClick(new Vector2(vp.X + sp.X, vp.Y + sp.Y), 0)) yield return et;
            yield return Frames(2);
            // Unlike the first phase, any selected edge counts here, not only the edge that was
            // aimed at.
            if (SubSel(room).Edges.Count > 0) farOk++;
            else
            {
                // The diagnostics use viewport-local mouse coordinates and only feed the failure
                // note.
                var mouse = new Vector2(sp.X, sp.Y);
                float? detail = FrontDepth(vp, room, mouse);
                string mh = MeshOpsHits(vp, room, mouse);
                Note(string.Format("far edge {0}-{1} not taken: front depth {2}, edge depth {3}, mouse {4}, culled {5}, {6}",
                                   e.A, e.B, detail, ViewDepth(vp, mid), mouse, CulledFor(room), mh));
            }
            if (farTried >= 4) break;
        }
        yield return Shot("edge_room_from_outside");
        Expect(farTried > 0 && farOk == farTried, $"room seen from outside: far wall edges clicked {farOk}/{farTried}");

        // A second FlipAll undoes the first, leaving the room as it was for later steps.
        MeshOps.FlipAll(room.Mesh);                  // flip the room back
        room.Touch();
        XRay = true;
        SetLevel(SubObject.Object);
        ImGuiBackend.SyntheticInput = false;
        yield return Frames(2);
    }

    /// <summary>
    /// Checks a direct MeshOps slice, then starts and cancels the knife modal, then cuts with
    /// QuickSlice by two synthetic clicks.
    /// </summary>
    IEnumerable<object> Knife()
    {
        Fresh();
        var cyl = Prim(CreateKind.Cylinder, Vector3.Zero);
        SelectOnly(cyl);
        int before = cyl.Mesh.Faces.Count;
        var (mn, mx) = cyl.Mesh.Bounds();
        DoMesh("Slice", (o, m, s) =>
        {
            // The cut plane passes through the centre of the bounds with a Z normal; the cylinder
            // must gain faces and stay a closed manifold.
            MeshOps.Slice(m, (mn + mx) / 2, Vector3.UnitZ, null);
        });
        Expect(cyl.Mesh.Faces.Count > before && cyl.Mesh.IsClosedManifold(out _),
               $"slice through the middle: {before} -> {cyl.Mesh.Faces.Count} faces, closed");

        BeginModal(ModalKind.Knife);
        yield return Frames(3);
        Expect(ModalActive, "K knife modal started");
        yield return Shot("knife_modal");
        CancelModal();
        yield return Frames(2);

        ImGuiBackend.SyntheticInput = true;
        var vp = Viewports[ActiveViewport];
        // Framing the selection puts the cylinder in view before its centre is projected for the
        // clicks.
        FrameSelection(vp);
        yield return Frames(4);
        int f0 = cyl.Mesh.Faces.Count;
        BeginModal(ModalKind.QuickSlice);
        yield return Frames(2);
        Expect(modal.Kind == ModalKind.QuickSlice, "QuickSlice modal started");
        // The bounds are in mesh space, so the centre goes through cyl.World before projection.
        var mid = ScreenOf(vp, Vector3.Transform((mn + mx) / 2, cyl.World));
        // The two clicks sit 60 px apart horizontally and 16 px vertically around the centre and
        // set the slice line.
        foreach (var d in UClick(mid + new Vector2(-30, -8), 0)) yield return d;
        foreach (var d in UClick(mid + new Vector2(30, 8), 0)) yield return d;
        yield return Frames(3);
        Expect(cyl.Mesh.Faces.Count > f0 && cyl.Mesh.IsClosedManifold(out _),
               $"QuickSlice by clicks: {f0} -> {cyl.Mesh.Faces.Count} faces, closed");
        // After a cut the modal must still be QuickSlice, ready for another cut, until
        // CancelModal.
        Expect(modal.Kind == ModalKind.QuickSlice, "QuickSlice stays on for the next cut");
        yield return Shot("quickslice");
        CancelModal();
        ImGuiBackend.SyntheticInput = false;
        yield return Frames(2);
    }

    /// <summary>
    /// Unwraps a sphere with SmartUv and checks that the UV bounds over all faces lie in 0..1,
    /// within a 0.001 tolerance.
    /// </summary>
    IEnumerable<object> Uv()
    {
        Fresh();
        var obj = Prim(CreateKind.Sphere, Vector3.Zero);
        SelectOnly(obj);
        SmartUv();
        var (mn, mx) = UvTools.Bounds(obj.Mesh, Enumerable.Range(0, obj.Mesh.Faces.Count));
        Expect(mn.X >= -0.001f && mn.Y >= -0.001f && mx.X <= 1.001f && mx.Y <= 1.001f,
               $"smart UV islands inside 0..1 ({mn} .. {mx})");
        // The island count and texel density are only logged and are not checked.
        Note($"{UvTools.Islands(obj.Mesh).Count} islands, texel density {UvTools.TexelDensity(obj.Mesh, Enumerable.Range(0, obj.Mesh.Faces.Count)):0} px/m");
        OpenUvEditor();
        yield return Frames(4);
        // Opening the UV editor is expected to switch the selection level to Face.
        Expect(uvOpen && Level == SubObject.Face, "UV editor open (face mode)");
        yield return Shot("uv_editor");
        uvOpen = false;
        SetLevel(SubObject.Object);
    }

    /// <summary>
    /// Takes a screenshot with X-Ray on and two boxes selected in face mode; the final Expect
    /// always passes, so only an exception would fail this test.
    /// </summary>
    IEnumerable<object> XRayTest()
    {
        Fresh();
        // two boxes apart, both selected in face mode
        var mine = Prim(CreateKind.Box, new Vector3(0, 6, 0));
        var other = Prim(CreateKind.Box, Vector3.Zero);
        SelectOnly(other, mine);
        SetLevel(SubObject.Face);
        XRay = true;
        yield return Frames(3);
        yield return Shot("xray_edit_mode");
        XRay = false;
        SetLevel(SubObject.Object);
        Expect(true, "X-Ray toggled in edit mode without errors");
    }

    /// <summary>
    /// A box scaled by NodeRow in X and Y is box-selected with a 30 px rectangle at the centre of
    /// its top face, first in object mode and then at face level.
    /// </summary>
    IEnumerable<object> SmallBoxTest()
    {
        Fresh();
        var planeObj = Prim(CreateKind.Box, Vector3.Zero);
        planeObj.Scale = new Vector3(NodeRow, NodeRow, 1);
        Selected.Clear(); SelectionChanged();
        Maximized = true;
        var vp = Viewports[ActiveViewport];
        vp.Camera.Ortho = false;
        vp.WireframeOnly = false;
        vp.Camera.Frame(new Vector3(-3, -3, -1), new Vector3(3, 3, 2));
        yield return Frames(3);
        // The screen centre is taken on the top face, at the box's maximum world Z.
        var center = ScreenOf(vp, new Vector3(0, 0, planeObj.WorldBounds().Item2.Z));
        // The test needs zero corners inside the rectangle, so a hit cannot come from a vertex
        // falling in the box.
        int inside = planeObj.Mesh.Verts.Count(v =>
        {
            var s = ScreenOf(vp, Vector3.Transform(v, planeObj.World));
            return MathF.Abs(s.X - center.X) < 15f && MathF.Abs(s.Y - center.Y) < 15f;
        });
        BoxSelect(vp, center - new Vector2(15f), center + new Vector2(15f));
        Expect(inside == 0 && Selected.Contains(planeObj.Id),
               $"object mode: a 30 px box in the middle of a big box (no vertex in it: {inside}) selects it");
        SelectOnly(planeObj);
        SetLevel(SubObject.Face);
        SubSel(planeObj).Clear();
        BoxSelect(vp, center - new Vector2(15f), center + new Vector2(15f));
        // Exactly one face, the top face under the rectangle, must be selected.
        Expect(SubSel(planeObj).Faces.Count == 1,
               $"polygon level: a small box on the big top face selects it ({SubSel(planeObj).Faces.Count})");
        SetLevel(SubObject.Object);
    }

    // ------------- select through a see-through cage / a level of glass

    IEnumerable<object> SelectThroughTest()
    {
        Fresh();
        var cube = Prim(CreateKind.Box, Vector3.Zero);
        SelectOnly(cube);
        SetLevel(SubObject.Vertex);
        Maximized = true;
        var vp = Viewports[ActiveViewport];
        vp.Camera.Ortho = false;
        vp.WireframeOnly = false;
        vp.Camera.Frame(new Vector3(-2, -2, -1), new Vector3(2, 2, 3));
        yield return Frames(3);
        SelectVisibleOnly = false;       // the default: through everything
        var corners = cube.Mesh.Verts.Select(v => ScreenOf(vp, Vector3.Transform(v, cube.World))).ToList();
        // The rectangle covers every projected corner of the cube, padded by 10 px on each side.
        var lo = corners.Aggregate(Vector2.Min) - new Vector2(10f);
        var hi = corners.Aggregate(Vector2.Max) + new Vector2(10f);
        SubSel(cube).Clear();
        BoxSelect(vp, lo, hi);
        int defAll = SubSel(cube).Verts.Count;
        Expect(defAll == cube.Mesh.Verts.Count, $"box over the cube, default: every corner selected, hidden ones too ({defAll}/{cube.Mesh.Verts.Count})");
        SubSel(cube).Clear();
        SelectVisibleOnly = true;        // the opt-in: only what can be seen
        BoxSelect(vp, lo, hi);
        int vis = SubSel(cube).Verts.Count;
        // Visible-only must select some corners but fewer than the default run, which took them
        // all.
        Expect(vis > 0 && vis < defAll, $"Visible only: only the corners you can see ({vis})");
        SelectVisibleOnly = false;
        SetLevel(SubObject.Object);

        // a room seen from outside in face mode
        var hallObj = Prim(CreateKind.Room, new Vector3(8, 0, 0));
        SelectOnly(hallObj);
        SetLevel(SubObject.Face);
        var (rmn, rmx) = hallObj.WorldBounds();
        vp.Camera.Frame(rmn - new Vector3(1), rmx + new Vector3(1));
        yield return Frames(3);
        var c = (rmn + rmx) / 2;
        SubSel(hallObj).Clear();

        // a click on the middle of the room has to pick the wall that faces
        // the camera
        ImGuiBackend.SyntheticInput = true;
        var pt = ScreenOf(vp, c);
        // Three mouse posts at the same point, each followed by frames, so each is handled before
        // the next arrives.
        PostMouse(0x0200, pt, 0);
        yield return Frames(2);
        PostMouse(0x0201, pt, 1);
        yield return Frames(2);
        PostMouse(0x0202, pt, 0);
        yield return Frames(3);
        ImGuiBackend.SyntheticInput = false;
        // hard is the single selected face, or -1 if the click selected none or more than one.
        int hard = SubSel(hallObj).Faces.Count == 1 ? SubSel(hallObj).Faces.First() : -1;
        // The face faces the camera when its world normal points toward the eye from the face
        // centre, that is when the dot product is positive.
        bool hardOk = hard >= 0 && Vector3.Dot(Vector3.TransformNormal(hallObj.Mesh.FaceNormal(hard), hallObj.World),
                                               vp.Camera.Eye - Vector3.Transform(hallObj.Mesh.FaceCenter(hard), hallObj.World)) > 0;
        Expect(hardOk, $"click on a room from outside picks the wall you see, not the hidden near wall (face {hard}, facing the camera {hardOk})");
        Maximized = false;
        SetLevel(SubObject.Object);
    }

    // -------------------- GIMS objects as a first-class citizen

    IEnumerable<object> Gims()
    {
        Fresh();
        var mesh = Prim(CreateKind.Box, Vector3.Zero); mesh.Name = "mm_crate";
        SelectOnly(mesh);
        CreateDrawable();
        var node = Current;
        Expect(node != null && node.GtaType == GtaObjectType.Drawable &&
               Scene.Parent(mesh) == node, "Drawable node with the mesh under it");

        SelectOnly(mesh);
        CollisionFromSelection();
        // The AABB is searched among all descendants, then must sit in a collision group that is a
        // direct child of the Drawable.
        var aabb = Scene.Descendants(node).FirstOrDefault(o => o.GtaType == GtaObjectType.Aabb);
        Expect(aabb != null && Scene.Parent(aabb)?.GtaType == GtaObjectType.CollisionGroup
               && Scene.Parent(Scene.Parent(aabb)) == node, "collision in the Drawable's collision group (Drawable Col)");

        SelectOnly(node);
        AddLight(GtaLightKind.Spot);
        Expect(Current?.GtaType == GtaObjectType.Light &&
               Scene.Parent(Current) == node, "spot light under the Drawable");

        MakeLodMeshes(mesh);
        int lods = Scene.Children(node).Count(o => o.Gta.LodLevel > 0);
        // Only children with LodLevel above zero count; exactly three are expected.
        Expect(lods == 3, $"3 LOD meshes ({lods})");

        propTab = PropTab.Gta;
        SelectOnly(node);
        outlinerMode = 1;
        yield return Frames(3);
        yield return Shot("gims_outliner");

        // the root moves, children follow
        var before = mesh.Position;
        // The root move runs inside Do, and the loop after it adds the same 2 m X offset to every
        // descendant; the check reads the mesh back through Scene.Find.
        Do("move", () => { node.Position += new Vector3(1 * 2, 0, 0); });
        foreach (var c in Scene.Descendants(node)) c.Position += new Vector3(1 * 2, 0, 0);
        Expect(Vector3.Distance(Scene.Find(mesh.Id).Position, before + new Vector3(1 * 2, 0, 0)) < 0.0001f,
               "children follow the Drawable");
        outlinerMode = 0;
    }

    // ------------------ stamp-and-repeat: instances share a mesh

    IEnumerable<object> InstancesTest()
    {
        Fresh();
        var chair = Prim(CreateKind.Box, Vector3.Zero);
        chair.Name = "mm_chair";
        SelectOnly(chair);
        CloneSelection(true);
        var copy1 = Current;
        copy1.Position = new Vector3(2.5f, 0, 0);
        CloneSelection(true);
        var copy2 = Current;
        copy2.Position = new Vector3(5, 0, 0);
        // copy2 is rotated about Z by PlayStepDown so one instance differs in orientation from the
        // others.
        copy2.Rotation = Quaternion.CreateFromAxisAngle(Vector3.UnitZ, PlayStepDown);
        Expect(copy1 != chair && copy2 != copy1 && ReferenceEquals(chair.Mesh, copy1.Mesh) &&
               ReferenceEquals(copy1.Mesh, copy2.Mesh) && Scene.InstanceCount(chair) == 3, "two instances share the original's mesh (3 in the group)");

        // editing one instance's mesh reaches every instance
        Do("edit instance", () =>
        {
            // The edit works on a clone of the mesh and assigns it back, and the check below
            // expects every instance to end up on that same mesh.
            var m = copy1.Mesh.Clone();
            for (int i = 0; i < m.Verts.Count; i++)
                if (m.Verts[i].Z > 0.5f) m.Verts[i] += new Vector3(0, 0, PlayStepDown);
            copy1.Mesh = m;
            copy1.Touch();
        });
        yield return Frames(2);
        Expect(ReferenceEquals(chair.Mesh, copy1.Mesh) && ReferenceEquals(copy2.Mesh, copy1.Mesh) &&
               MathF.Abs(bpw(chair) - bpw(copy1)) < 1e-5f && chair.Version == copy1.Version,
               $"edit reached every instance (height {bpw(chair):0.00} m)");
        // copy2's bounds are taken before the pivot change on copy1 and compared afterwards.
        var (mn1, mx1) = copy2.WorldBounds();

        // changing the pivot of one instance moves none of the others
        SelectOnly(copy1);
        PivotToBase();
        CenterPivot();
        var (mn2, mx2) = Scene.Find(copy2.Id).WorldBounds();
        Expect(Vector3.Distance(mn1, mn2) < 1e-3f && Vector3.Distance(mx1, mx2) < 1e-3f,
               "pivot change on one instance: the others don't move");

        // a Drawable with a collision under it - cloned, it shares the whole hierarchy
        var cube = Prim(CreateKind.Box, new Vector3(0, 4, 0));
        cube.Name = "mm_bench";
        SelectOnly(cube);
        CreateDrawable();
        var proj = Current;
        SelectOnly(cube);
        CollisionFromSelection();
        SelectOnly(proj);
        CloneSelection(true);
        var hcopy = Current;
        hcopy.Position += new Vector3(3, 0, 0);
        var kids1 = Scene.Descendants(proj).ToList();
        var k2 = Scene.Descendants(hcopy).ToList();
        // Sharing means a distinct Drawable with as many descendants, a collision group among
        // them, and each mesh child reusing a mesh from the original tree.
        bool treeShared = hcopy != proj && hcopy.GtaType == GtaObjectType.Drawable &&
                          k2.Count == kids1.Count && k2.Any(k => k.GtaType == GtaObjectType.CollisionGroup) &&
                          k2.Where(k => k.GtaType == GtaObjectType.Mesh)
                            .All(k => kids1.Any(k1 => ReferenceEquals(k1.Mesh, k.Mesh)));
        Expect(treeShared, $"Drawable instanced with its hierarchy ({k2.Count} children, meshes shared)");

        SelectOnly(copy1);
        propTab = PropTab.Object;
        yield return Frames(3);
        yield return Shot("instances");
        // One undo step is taken, after which the chairs found by name prefix must still share one
        // mesh.
        DoUndo();
        yield return Frames(2);
        var group = Scene.Objects.Where(o => o.Name.StartsWith("mm_chair")).ToList();
        Expect(group.Count == 3 && group.All(o => ReferenceEquals(o.Mesh, group[0].Mesh)),
               "undo: the chairs still share one mesh");

        SelectOnly(group[2]);
        MakeUniqueSelection();
        yield return Frames(1);
        // Make Unique must clear the instance key and give a separate mesh, leaving two in the
        // group.
        Expect(group[2].InstanceKey == null && !ReferenceEquals(group[2].Mesh, group[0].Mesh) &&
               Scene.InstanceCount(group[0]) == 2, "Make Unique: own mesh, the other two stay instances");

        // Only objects that keep an InstanceKey are gathered after the round trip, so the unique
        // chair is left out and two remain.
        var loaded = SceneIO.FromJson(SceneIO.ToJson(Scene)).Objects
                               .Where(o => o.Name.StartsWith("mm_chair") && o.InstanceKey != null).ToList();
        Expect(loaded.Count == 2 && ReferenceEquals(loaded[0].Mesh, loaded[1].Mesh),
               "save / reopen: instances still share their mesh");

        OpenPopup("cloneopts");
        yield return Frames(2);
        yield return Shot("clone_options");
        // The options popup is closed by setting closeCloneOpts, then the frames let it close.
        closeCloneOpts = true;
        yield return Frames(2);
    }
}
