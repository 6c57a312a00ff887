/*
 * Scripts the editor's guided tour as an iterator: each yield hands control back to whatever
 * enumerates TutShowcase, so scene edits, posted mouse and key input, Say captions and the values
 * from Frames and Until are spread over successive steps. Helper iterators such as Say, ClickAt,
 * DragTo, MouseTo, SnapDrag and CamTo are flattened into the same stream with foreach and yield
 * return. Each scene either starts from Fresh or undoes its own edits, and the tour changes shared
 * editor state (Tool, snap flags, the active viewport's camera, recordDir, map mode) before
 * restoring the map mode and window size at the end.
 */
using System.Numerics;
using System.Windows.Forms;
using WelreTo.Core.Addons;
using WelreTo.Core.Gta;
using WelreTo.Core.Mesh;
using WelreTo.Core.Scenes;
using WelreTo.Core.Tools;
using WelreTo.Rendering;
using ImGuiNET;

namespace WelreTo.Editor;

public sealed partial class EditorApp : IDisposable, IAddonHost
{
    /// <summary>The tour. Films a Landenor session (the virtual mouse and keys drive it, so the
    /// cursor you see is the tool's own).</summary>
    private IEnumerable<object?> TutShowcase()
    {
        // The GTA folder comes from the first self-test argument; it is null when no argument was
        // given, and the map scene then loads the game only if it is already loaded or loading.
        string? gtaFolder = SelfTestArgs.ElementAtOrDefault(0);
        Fresh();
        Maximized = true;                            // the tour is the editor's best face
        var vp = Viewports[ActiveViewport];
        vp.Camera.Ortho = false;                     // Realistic on a perspective camera
        vp.Shading = ShadingMode.Realistic;
        // Two boxes, one at the origin and one at (4, 1, 0), are reused by the first five scenes,
        // so later steps rely on that spacing along X.
        var box = Prim(CreateKind.Box, Vector3.Zero);
        box.Name = "box";
        var box2 = Prim(CreateKind.Box, new Vector3(4, 1, 0));
        box2.Name = "box2";
        vp.Camera.Yaw = -2.2f;
        vp.Camera.Pitch = PlayStepUp;
        vp.Camera.Frame(new Vector3(-3, -3, -1), new Vector3(7, 4, 4));
        SelectOnly(box);
        // The steps of StartFilm are passed through before the first caption, so everything after
        // this point is part of the same film.
        foreach (var step in StartFilm("08_best_of_all", 16)) yield return step;

        // 0. The splash, and a roll call of what Landenor brings together.
        foreach (var step in Say("Landenor", "The best of 3ds Max, Blender and the GTA V tools, in one free app", 90)) yield return step;
        foreach (var step in Say("From 3ds Max", "The workflow modellers know by heart", 60)) yield return step;

        // 1. Sub-object levels and Shift + drag to clone. A click on the viewport picks the
        //    face before the move.
        foreach (var step in Say("3ds Max · Sub-object levels and Shift + drag to clone", "Here: a face copied by dragging the arrow with Shift", 20)) yield return step;
        SetLevel(SubObject.Face);
        Tool = Tool.Select;
        // FaceToward picks the box face facing +Z, and the click lands on that face's screen point
        // so the pick is shown on screen; the selection is then set directly, so the result does
        // not depend on the click.
        int faceT = FaceToward(box, Vector3.UnitZ);
        foreach (var step in ClickAt(FaceScreen(vp, box, faceT), false, 22)) yield return step;
        SubSel(box).Clear();
        SubSel(box).Faces.Add(faceT);
        Tool = Tool.Move;
        yield return Frames(12);
        // The grip is taken after switching to Move and waiting, since the gizmo's screen position
        // is read from the current tool and selection.
        Vector2 grip = GizmoGrip(vp, GizmoHandle.Z);
        foreach (var step in MouseTo(grip, 22, 0)) yield return step;
        var before = Undo.LastStamp;                       // drag-copy must add its own record
        KeyDownT(Keys.ShiftKey);
        yield return Frames(8);
        // The drag goes 120 pixels straight up the screen from the Z handle while Shift is held,
        // so the release of Shift must come after the drag finishes.
        foreach (var step in DragTo(grip, grip - new Vector2(0, 120), 40, false)) yield return step;
        KeyUpT(Keys.ShiftKey);
        yield return Frames(30);
        Expect(Undo.LastStamp != before, "tour: Shift + drag copied the face");
        // At most four undos are done, stopping as soon as the stamp is back to its value before
        // the drag or nothing is left to undo.
        for (int i = 0; i < 4 && Undo.LastStamp != before && Undo.CanUndo; i++) DoUndo();
        // The box references are looked up again by Id after undo so later steps act on the
        // objects the scene now holds; the null-forgiving operator assumes both still exist.
        box = Scene.Find(box.Id)!;
        box2 = Scene.Find(box2.Id)!;
        Note($"tour: after undo box has {box.Mesh.Faces.Count} faces");
        SetLevel(SubObject.Object);
        yield return Frames(10);

        // 2. Vertex / edge / face snaps — a corner of one box landed exactly on another's.
        foreach (var step in Say("3ds Max · Vertex / edge / face snaps", "Corner on corner, exactly", 20)) yield return step;
        SnapGrid = true;
        // Grid, vertex, edge and face snaps are all turned on with nearest-point snapping off, and
        // Snap is the switch that makes them apply to the drag.
        SnapVertexT = SnapEdge = SnapFace = true;
        SnapNearest = false;
        Snap = true;
        SelectOnly(box);
        Tool = Tool.Move;
        yield return Frames(10);
        // Vertices no face uses may stay in the list, so they are filtered out to
        // keep a stale position from being picked as a corner.
        var boxCorners = Enumerable.Range(0, box.Mesh.Verts.Count).Where(
            i => box.Mesh.Faces.Any(f => f.V.Contains(i))).ToList();
        var box2Corners = Enumerable.Range(0, box2.Mesh.Verts.Count).Where(
            i => box2.Mesh.Faces.Any(f => f.V.Contains(i))).ToList();
        var (bl, bh) = box2.WorldBounds();
        // The target point is the screen projection of the centre of box2's world bounds.
        var c2 = ScreenOf(vp, (bl + bh) * 0.5f);
        // The moving box's corner nearest the target box on screen, and the target's corner
        // nearest that one.
        int iA = boxCorners.OrderBy(i => Vector2.DistanceSquared(
            ScreenOf(vp, WorldVert(box, i)), c2)).First();
        var cA = ScreenOf(vp, WorldVert(box, iA));
        int iB = box2Corners.OrderBy(i => Vector2.DistanceSquared(
            ScreenOf(vp, WorldVert(box2, i)), cA)).First();
        var cBS = ScreenOf(vp, WorldVert(box2, iB));
        Note($"tour: box at {box.World.Translation}, bounds {box.WorldBounds()}, corner "
            + $"{WorldVert(box, iA)} -> screen {cA}; target "
            + $"{WorldVert(box2, iB)} -> {cBS}; viewport "
            + $"{vp.X},{vp.Y} {vp.W}x{vp.H}");
        // The stamp is taken just before the drag so the check below can tell whether the snapped
        // move recorded an undo step.
        var afterBox = Undo.LastStamp;
        // The first caption string carries a title and subtitle joined by a bar; the three
        // following strings are passed to SnapDrag for its later stages.
        foreach (var step in SnapDrag(cA, cBS, "3ds Max · Vertex / edge / face snaps|"
            + "Hover a corner: the yellow square is the point you grab",
            "Drag it onto the other box", "Corner on corner, exactly", null)) yield return step;
        Expect(Undo.LastStamp != afterBox,
            $"tour: the box was carried corner on corner (hover {snapHover != null})");
        // The move is undone only when it was recorded, so a failed drag does not undo an earlier
        // edit.
        if (Undo.LastStamp != afterBox) DoUndo();              // keep the scene for the next scenes
        Snap = false;
        yield return Frames(10);

        // 3. ViewCube — drag it and the viewport turns with it.
        foreach (var step in Say("3ds Max · ViewCube", "Drag it to turn, click a face to jump", 15)) yield return step;
        // The drag starts at a fixed offset from the viewport's top-right corner, eight pixels in
        // from each edge plus the fixed offset, and moves 110 pixels left and 25 down.
        Vector2 cube = new(vp.X + vp.W - 46.199997f - 8, vp.Y + 46.199997f + 8);
        foreach (var step in DragTo(cube, cube + new Vector2(-110, 25), 45, false)) yield return step;
        yield return Frames(25);

        // 4. Modifier stack: the Unwrap modifier opened from the Modify panel.
        vp.Camera.Frame(new Vector3(-3, -3, -1), new Vector3(7, 4, 4));
        yield return Frames(10);
        foreach (var step in Say("3ds Max · Modifier stack: Edit Poly, Unwrap UVW",
            "Non-destructive, insert anywhere in the stack", 20)) yield return step;
        SelectOnly(box);
        showModifyTab = true;
        yield return Frames(15);
        OpenUnwrapModifier();
        // The UV editor is closed right after opening the modifier and the Modify tab is forced
        // back on, so the panel stays what is on screen.
        uvOpen = false;
        showModifyTab = true;
        yield return Frames(40);
        // The mouse target is the horizontal middle of the right-hand panel, 140 pixels below the
        // menu and toolbar.
        Vector2 uvMenu = new(gpu.Width - panelW * 0.5f, menuH + toolbarH + 140);
        foreach (var step in MouseTo(uvMenu, 30)) yield return step;
        yield return Frames(60);
        // The modifier edit is closed before the next scene so the object returns to object level.
        EndModifierEdit(Current, true);
        SetLevel(SubObject.Object);
        yield return Frames(10);
        foreach (var step in Say("From Blender", "Fast menus and modern tools", 60)) yield return step;
        foreach (var step in Say("Blender · Right-click menus with everything",
            "UV: Smart UV, Cube, Cylinder, Sphere, Project From View...", 15)) yield return step;
        SelectOnly(box2);
        Tool = Tool.Select;
        yield return Frames(8);
        var (ml, mh) = box2.WorldBounds();
        Vector2 onBox2 = ScreenOf(vp, (ml + mh) * 0.5f);
        // A right-button click on box2's bounds centre opens the context menu; the menu entries
        // are then found by TutCentre using their names.
        foreach (var step in ClickAt(onBox2, true, 22)) yield return step;
        yield return Frames(15);
        foreach (var step in MouseTo(TutCentre("uv_menu"), 25)) yield return step;
        yield return Frames(30);
        foreach (var step in ClickAt(TutCentre("uv_cube"), false, 20)) yield return step;
        yield return Frames(40);
        // Escape is posted as a down and an up key event, followed by a move, press and release of
        // the left button at a point 30 pixels in and 40 pixels up from the viewport's lower-left
        // corner.
        PostKey(Keys.Escape, true);
        yield return Frames(2);
        PostKey(Keys.Escape, false);
        yield return Frames(6);
        Vector2 outside = new(vp.X + 30, vp.Y + vp.H - 40);
        PostMouse(0x0200, outside, 0);               // mouse move
        yield return Frames(2);
        PostMouse(0x0201, outside, 1);               // left button down
        yield return Frames(2);
        PostMouse(0x0202, outside, 0);               // left button up
        yield return Frames(6);

        // 5. From Blender — Join two objects, and Bridge spans the gap between two faces.
        foreach (var step in Say("Blender · Bridge", "Two faces joined by a tube, any corner count", 15)) yield return step;
        vp.Camera.Ortho = false;
        vp.Camera.Yaw = -2.2f;
        vp.Camera.Pitch = PlayStepUp;
        vp.Camera.Frame(new Vector3(-2, -2, -1), new Vector3(6, 4, 3));
        yield return Frames(5);
        SelectOnly(box, box2);
        // Join leaves the merged object current, which the next line reads with the null-forgiving
        // operator.
        JoinSelected();
        yield return Frames(5);
        SceneObject joined = Current!;
        SetLevel(SubObject.Face);
        List<int> joinedFaces = Enumerable.Range(0, joined.Mesh.Faces.Count).ToList();
        // midX is the mean X of all face centres; faces within 0.3 of it are ignored so only faces
        // clearly on either side are picked.
        float midX = joinedFaces.Average(f => CenterOf(joined.Mesh, f).X);
        // With box2 placed at larger X, fa is the highest face on box2's side and fb the lowest
        // face on box's side; First throws if either side has no face past the margin.
        int fa = joinedFaces.Where(f => CenterOf(joined.Mesh, f).X > midX + 0.3f)
            .OrderByDescending(f => CenterOf(joined.Mesh, f).Z).First();
        int fb = joinedFaces.Where(f => CenterOf(joined.Mesh, f).X < midX - 0.3f)
            .OrderBy(f => CenterOf(joined.Mesh, f).Z).First();
        SubSel(joined).Clear();
        SubSel(joined).Faces.Add(fa);
        SubSel(joined).Faces.Add(fb);
        yield return Frames(30);
        // Bridge runs on exactly the two faces just put in the sub-selection.
        Bridge();
        yield return Frames(45);
        SetLevel(SubObject.Object);
        yield return Frames(5);

        // 6. From Blender: fly through the scene like in a game.
        foreach (var step in Say("Blender · Fly like in a game", "Right button + Z Q S D / W A S D", 10)) yield return step;
        // The fly point is horizontally centred and PlayStepUp of the viewport height down from
        // its top.
        Vector2 fly = new(vp.X + vp.W * 0.5f, vp.Y + vp.H * PlayStepUp);
        foreach (var step in MouseTo(fly, 22, 0)) yield return step;
        PostMouse(0x0204, fly, 2);                   // right button down
        yield return Frames(4);
        // The last argument 2 is passed while the right button is held, matching the button value
        // posted just above.
        foreach (var step in MouseTo(fly + new Vector2(120, -20), 35, 2)) yield return step;
        KeyDownT(Keys.Z);
        yield return Frames(35);
        KeyUpT(Keys.Z);
        KeyDownT(Keys.D);
        yield return Frames(25);
        KeyUpT(Keys.D);
        PostMouse(0x0205, fly + new Vector2(120, -20), 0);   // right button up
        yield return Frames(15);
        // The camera is put back to perspective in case the fly input switched it to orthographic.
        if (vp.Camera.Ortho) vp.Camera.Ortho = false;
        foreach (var step in Say("From the GTA V tools", "CodeWalker, Sollumz, the MLO workflow", 60)) yield return step;

        // ---------------- Part 2 — the GTA V tools, for real, rendered ----------------
        // 7. Sollumz: point, spot and capsule lights go with the object.
        foreach (var step in Say("Sollumz · Point, Spot and Capsule lights", "Every game field, exported as is", 10)) yield return step;
        Fresh();
        Hour = 23f;
        InteriorLight = false;
        var room2 = Prim(CreateKind.Box, new Vector3(0, 0, -0.2f));
        room2.Scale = new Vector3(6, 6, 0.1f);
        room2.Touch();
        var lamp = Prim(CreateKind.Box, new Vector3(0, 3, 0));
        // The lamp slab is a second scaled box on the y = 3 edge of the floor; Touch follows each
        // scale change.
        lamp.Scale = new Vector3(6, 0.2f, PlaySwim);
        lamp.Touch();
        vp.Camera.Frame(new Vector3(-6, -6, -1), new Vector3(6, 4, 4));
        // Each light is placed at Cursor3D, so the cursor is moved before every AddLight.
        Cursor3D = new Vector3(1, 0, CarSpotHeight);
        AddLight(GtaLightKind.Point);
        yield return Frames(25);
        Cursor3D = new Vector3(-2, 2, 2.5f);
        AddLight(GtaLightKind.Spot);
        // Colour and intensity are only set when AddLight left a current object carrying a light.
        if (Current?.Gta.Light != null)
        {
            Current.Gta.Light.Colour = new Vector3(0.4f, PlayStepDown, 1f);
            Current.Gta.Light.Intensity = NodeRow;
        }
        yield return Frames(25);
        Cursor3D = new Vector3(2, 2.6f, 1.2f);
        AddLight(GtaLightKind.Capsule);
        if (Current?.Gta.Light != null)
        {
            Current.Gta.Light.Colour = new Vector3(1f, 0.3f, 0.7f);
            Current.Gta.Light.CapsuleLength = 2f;
            Current.Gta.Light.Intensity = 12f;
        }
        // Sixty single-frame steps each orbit the camera by CarSpotHeight around the lights.
        for (int i = 0; i < 60; i++) { vp.Camera.Orbit(CarSpotHeight, 0); yield return Frames(1); }
        Hour = 13f;
        foreach (var step in Say("MLO workflow · rooms, portals, .ytyp, FiveM resource",
            "Landenor adds: a live Room Builder with joined door frames", 10)) yield return step;
        // An MLO drawn in three clicks: two rooms, a doorway between, a window.
        Fresh();
        var scene = Scene!;
        scene.Plan = new RoomPlanData();
        // Example plan: room_1 spans x 0 to 6 and room_2 x 6 to 11, both y 0 to 5, so they share
        // the wall at x = 6.
        FinishFrames = true; FinishFrameStyle = 0; FinishJoinDoors = true;   // seamless doors between rooms
        scene.Plan.Rooms.Add(new PlanRoom { Name = "room_1", X0 = 0, Y0 = 0, X1 = 6, Y1 = 5 });
        scene.Plan.Rooms.Add(new PlanRoom { Name = "room_2", X0 = 6, Y0 = 0, X1 = 11, Y1 = 5 });
        // (6, 2.5) is the middle of the shared wall, (3, 0) the middle of room_1's y = 0 wall, and
        // (11, 2.5) the middle of room_2's far wall, with a sill and height set for the window.
        scene.Plan.Openings.Add(new PlanOpening { X = 6, Y = 2.5f });                       // the doorway
        scene.Plan.Openings.Add(new PlanOpening { X = 3, Y = 0 });                          // a second door
        scene.Plan.Openings.Add(new PlanOpening { X = 11, Y = 2.5f, Sill = 0.9f, Height = 1.2f }); // a window
        BuildPlan(true);
        vp.Camera.Frame(new Vector3(-1, -1, 0), new Vector3(12, 6, 3));
        yield return Frames(10);
        for (int i = 0; i < 70; i++) { vp.Camera.Orbit(PlaySwim, 0); yield return Frames(1); }
        // The camera move ends at (6, 2.5, 1.2), which is the shared doorway at a height of 1.2.
        foreach (var step in CamTo(vp, new Vector3(6f, 2.5f, 1.2f), 4.0f, MathF.PI * 0.75f, 0.12f, 50)) yield return step;
        yield return Frames(40);
        // 8. The GTA check panel.
        foreach (var step in Say("GTA check before export",
            "Shell, closed rooms, normals, vertex limit... fixed in one click", 15)) yield return step;
        RunGtaChecks();
        yield return Frames(80);
        // The check panel is closed by clearing its flag directly after it has been shown.
        checkOpen = false;
        yield return Frames(5);
        // 9. CodeWalker: the whole map streaming around the camera.
        foreach (var step in Say("CodeWalker · The whole GTA V map",
            "Landenor adds: HD loaded around the camera, edit, save a FiveM resource", 10)) yield return step;
        Fresh();
        SetMapMode(true);
        ClearMapBuild();
        // The game is loaded only when none is loaded and a folder was given, and a new load
        // starts only if no earlier load task is still running.
        if (game == null && !string.IsNullOrEmpty(gtaFolder))
        {
            Settings.GtaFolder = gtaFolder;
            if (gameTask == null || gameTask.IsCompleted) StartGameLoad(gtaFolder);
        }
        string? saveDir = recordDir;
        recordDir = null;              // the wait for the map is not filmed
        // Both waits have limits, so the tour goes on even if the game or the map build does not
        // finish in time.
        yield return Until(() => game != null, 400);
        yield return Until(() => mapBuilt >= mapTotal && mapTotal > 0, 600);
        // A glide from a town overview down to street level, filmed as one shot.
        if (world != null)
        {
            var flight = vp.Camera;
            MapStream = true;                           // the fly-through streams the HD mirror
            // The glide starts above (-300, 900, 0) at distance 6500 and pitch 1.05.
            flight.Target = new Vector3(-300, 900, 0);
            flight.Distance = 6500; flight.Pitch = 1.05f;
            yield return Until(() => mapStream.Active, 300);
            yield return Frames(20);
            // Recording resumes only once streaming is active and a short settle has passed.
            recordDir = saveDir;
            for (int i = 0; i < 50; i++) { flight.Orbit(2f, 0); yield return Frames(1); }
            Vector3 down = new Vector3(195, -934, 30);
            for (int i = 0; i <= 100; i++)
            {
                float p = Ease(i / 100f);
                flight.Target = Vector3.Lerp(new Vector3(-300, 900, 0), down, p);
                // Distance is 6500 times 0.04 to the power p: 6500 at p = 0, 1300 at p = 0.5 and
                // 260 at p = 1.
                flight.Distance = 6500f * MathF.Pow(0.04f, p);      // a smooth 25× drawing closer
                // Pitch falls linearly with p, from 1.05 at p = 0 to 0.65 at p = 1.
                flight.Pitch = 1.05f - 0.4f * p;
                yield return Frames(1);
            }
            yield return Until(() => mapStream.Active, 40);
            for (int i = 0; i < 80; i++) { flight.Orbit(CarSpotHeight, 0); yield return Frames(1); }
            flight = null;
        }
        // Recording is also restored here, for the case where no world was available and the block
        // above was skipped.
        recordDir = saveDir;        // resume: the save dialog continues the movie
        foreach (var step in Say("Landenor · free forever", "Made by Solrotix Modding", 90)) yield return step;
        foreach (var step in EndFilm()) yield return step;
        // Map mode and maximised state are reset last, reversing what the tour set at its start
        // and before the map scene.
        SetMapMode(false);
        Maximized = false;
    }
}
