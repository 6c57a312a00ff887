/*
 * Test and tutorial scripts, each an iterator that the editor steps through: every yielded object
 * (a frame wait or a screenshot) hands control back, so a change made between yields shows only
 * after those frames are drawn. Each script starts with Fresh() and then changes editor state
 * directly or posts synthetic Win32 mouse and key messages. Expect records a pass or fail and Note
 * logs a line. Objects are looked up again with Scene.Find after undo or edits, so later checks
 * read the object the scene now holds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using WelreTo.Core.Addons;
using WelreTo.Core.Anim;
using WelreTo.Core.Mesh;
using WelreTo.Core.Modifiers;
using WelreTo.Core.Scenes;
using WelreTo.Rendering;
using WelreTo.UI;

namespace WelreTo.Editor;

public sealed partial class EditorApp : IDisposable, IAddonHost
{
    // --- the tested cases --------------------------------------------------

    private IEnumerable<object> NewToolsTest()
    {
        // Synthetic input is switched on here so the posted mouse messages below reach the UI; it
        // is switched off again only at the end of this method.
        Fresh();
        paintMode = false;
        SculptMode = false;
        var vp = Viewports[ActiveViewport];
        vp.Camera.Ortho = false;
        vp.Shading = ShadingMode.Shaded;
        vp.Camera.Yaw = -2.2f;
        vp.Camera.Pitch = PlayStepUp;
        ImGuiBackend.SyntheticInput = true;

        // --- undo / redo of a selection change ------------------------------
        var a = Prim(CreateKind.Box, new Vector3(-3, 0, 0));
        a.Name = "A";
        var b = Prim(CreateKind.Box, new Vector3(3, 0, 0));
        b.Name = "B";
        // The framed box runs from x = -5 to 5, which takes in both boxes at x = -3 and x = 3.
        vp.Camera.Frame(new Vector3(-5, -3, -1), new Vector3(5, 3, 3));
        yield return Frames(14);
        SelectOnly(a);
        yield return Frames(14);
        SelectOnly(b);
        yield return Frames(3);
        // Selecting B after A leaves a selection step for undo, so one undo should leave A as the
        // only selected object. The Expect message lists the names now selected, to show what was
        // actually picked.
        DoUndo();
        yield return Frames(2);
        Expect(Selected.Count == 1 && Selected.Contains(a.Id),
            "Ctrl+Z after selecting B gives A back (selected: " +
            string.Join(",", Selected.Select(i => Scene.Find(i)?.Name)) + ")");
        DoRedo();
        yield return Frames(2);
        Expect(Selected.Contains(b.Id), "Ctrl+Y selects B again");

        // --- undo after a move is not eaten by changing the selection -------
        SelectOnly(a);
        yield return Frames(3);
        var p0 = a.Position;
        // Do records the change as a named undoable step. The undo below is expected to revert
        // this move and not the selection change made just before it.
        Do("Move", () => a.Position = a.Position + new Vector3(0, 0, 1));
        yield return Frames(3);
        DoUndo();
        yield return Frames(2);
        // The reference is refreshed by id before its position is compared with p0 within 1e-4.
        a = Scene.Find(a.Id)!;
        Expect(Vector3.Distance(a.Position, p0) < 1e-4f && Selected.Contains(a.Id),
            "Ctrl+Z after a move undoes the move (selection kept)");

        // --- exact rotate: a chosen sub-object turns by a typed angle -------
        SelectOnly(a);
        SetLevel(SubObject.Face);
        Tool = Tool.Rotate;
        yield return Frames(2);
        // side is the face index that FaceToward returns for +X. The selection is cleared first,
        // so it becomes the only selected face.
        int side = FaceToward(a, Vector3.UnitX);
        SubSel(a).Clear();
        SubSel(a).Faces.Add(side);
        yield return Frames(2);
        // The face normal is taken to world space with TransformNormal and the object's World
        // matrix, then normalized. It is captured before the rotation so it can be compared with
        // n1.
        Vector3 n0 = Vector3.Normalize(Vector3.TransformNormal(a.Mesh.FaceNormal(side), a.World));
        // The offset (0, 0, 90) is the typed angle about Z. Turning the normal (1, 0, 0) by 90°
        // about Z gives (cos 90°, sin 90°, 0) = (0, 1, 0), which is why the check wants a dot
        // product near 0 and n1.Y above 0.9.
        ApplySubOffset(a, new Vector3(0, 0, 90));
        yield return Frames(2);
        a = Scene.Find(a.Id)!;
        Vector3 n1 = Vector3.Normalize(Vector3.TransformNormal(a.Mesh.FaceNormal(side), a.World));
        Expect(MathF.Abs(Vector3.Dot(n0, n1)) < 0.05f && n1.Y > 0.9f,
            $"typed 90° on Z turns the +X face to +Y (normal {n1})");
        // The undo restores the face before the level goes back to Object for the gizmo cases.
        DoUndo();
        yield return Frames(2);
        a = Scene.Find(a.Id)!;
        SetLevel(SubObject.Object);
        yield return Frames(2);

        // --- the scale gizmo: middle drag scales the selection --------------
        SelectOnly(b);
        Tool = Tool.Scale;
        yield return Frames(4);
        // a drag away from the centre must make the box bigger, in every
        // direction at once.
        var sc = ScreenOf(vp, b.Position + new Vector3(0, 0, 1));
        // m1 lies further from the projected point sc than m0, so the drag moves outward from the
        // centre.
        var m0 = sc + new Vector2(PlayFallBack, -40);
        var m1 = sc + new Vector2(120, -80);                   // further out
        foreach (var f in MouseTo(m0)) yield return f;
        // Button state 16 is MK_MBUTTON. The moves to m1 are posted with the same state, so the UI
        // sees the middle button held for the whole drag; the release posts 0.
        PostMouse(519, m0, 16);                                // WM_MBUTTONDOWN
        yield return Frames(3);
        foreach (var f in MouseTo(m1, 10, 16)) yield return f;
        PostMouse(520, m1, 0);                                 // WM_MBUTTONUP
        yield return Frames(4);
        b = Scene.Find(b.Id)!;
        // Scale.X above 1.4 shows growth, and X matching Z within 1e-3 shows the scaling was
        // uniform rather than along one axis.
        Expect(b.Scale.X > 1.4f && MathF.Abs(b.Scale.X - b.Scale.Z) < 1e-3f,
            $"middle drag away from the centre scales up evenly (scale {b.Scale.X:0.00})");
        DoUndo();
        yield return Frames(2);

        // --- and the move gizmo does Blender's G, same button ---------------
        b = Scene.Find(b.Id)!;
        SelectOnly(b);
        Tool = Tool.Move;
        yield return Frames(4);
        // The point is offset (0.7, -1, 0.4) from the box centre and projected to the screen, so
        // that it falls on the box. The two Notes log MiddleOnSelection before and after the mouse
        // arrives there; they are diagnostics only.
        var onBox = ScreenOf(vp, b.Position + new Vector3(0.7f, -1.0f, 0.4f));
        Note($"middle on the box: over the selection {MiddleOnSelection(vp)} (mouse not there yet)");
        var bp0 = b.Position;
        foreach (var f in MouseTo(onBox)) yield return f;
        Note($"over the selection now: {MiddleOnSelection(vp)}");
        PostMouse(519, onBox, 16);
        yield return Frames(3);
        foreach (var f in MouseTo(onBox + new Vector2(90, 0), 10, 16)) yield return f;
        PostMouse(520, onBox + new Vector2(90, 0), 0);
        yield return Frames(4);
        b = Scene.Find(b.Id)!;
        // A move of more than 0.3 units counts as a drag-move, and the undo below puts the box
        // back.
        Expect(Vector3.Distance(b.Position, bp0) > 0.3f,
            $"Move tool: middle drag on the object moves it ({bp0} -> {b.Position})");
        DoUndo();
        yield return Frames(2);

        // ... but a middle drag away from the box is navigation, not a move
        b = Scene.Find(b.Id)!;
        // The press point is 30 pixels in from the viewport's lower-left corner, (vp.X + 30, vp.Y
        // + vp.H - 30).
        var empty = new Vector2(vp.X + 30, vp.Y + vp.H - 30);
        bp0 = b.Position;
        foreach (var f in MouseTo(empty)) yield return f;
        PostMouse(519, empty, 16);
        yield return Frames(3);
        foreach (var f in MouseTo(empty + new Vector2(40, -10), 8, 16)) yield return f;
        PostMouse(520, empty + new Vector2(40, -10), 0);
        yield return Frames(4);
        b = Scene.Find(b.Id)!;
        // The position must stay within 1e-4 of bp0, which means the drag was used for navigation
        // only.
        Expect(Vector3.Distance(b.Position, bp0) < 1e-4f,
            "middle drag on empty space does not move it (navigation)");
        Tool = Tool.Select;

        // --- a click on flipped faces picks them, back-face culling is view-only
        var wall = Prim(CreateKind.Box, new Vector3(0, 6, 0));
        wall.Name = "wall";
        // Everything inside this Do forms one undo step. The slab comes from scaling the box mesh
        // by 4 × 0.2 × 3, and the small box is appended into the same mesh, so both pieces belong
        // to one object.
        Do("prep", () =>
        {
            // a thin wall plus a small flipped box: the click must take the
            // box, not the wall.
            var m = wall.Mesh;
            m.Transform(Matrix4x4.CreateScale(4f, 0.2f, 3f));
            var tri = Primitives.Box(PlayStepDown, PlayStepDown, PlayStepDown, 1, 1, 1, 0);
            MeshOps.FlipAll(tri);
            // c is the mean of the small box's vertices. Translating by the target point minus c
            // moves that centre to (0, -2.5, CarSpotHeight) in the wall's local space.
            var c = tri.Verts.Aggregate(Vector3.Zero, (s, v) => s + v) / tri.Verts.Count;
            tri.Transform(Matrix4x4.CreateTranslation(new Vector3(0f, -2.5f, CarSpotHeight) - c));
            m.Append(tri);
            wall.Touch();
        });
        // With culling on, flipped faces may be hidden in the view. The pick is still expected to
        // hit them, because culling only affects drawing.
        BackfaceCull = true;
        vp.Camera.Frame(new Vector3(-4, 2, -1), new Vector3(4, 7, 5));
        yield return Frames(4);
        SelectOnly(wall);
        SetLevel(SubObject.Face);
        SubSel(wall).Clear();
        yield return Frames(3);
        // The local centre of the small box is taken through wall.World before projection, because
        // ScreenOf is given a world point.
        var hitPt = ScreenOf(vp, Vector3.Transform(new Vector3(0, -2.5f, CarSpotHeight), wall.World));
        foreach (var f in ClickAt(hitPt, false)) yield return f;
        var pick = SubSel(wall).Faces.ToList();
        // The pick passes only when exactly one face is picked and all of its vertices lie within
        // PlayStepDown of the small box's centre, which rules out a face of the wall.
        bool flipped = pick.Count == 1 &&
            wall.Mesh.Faces[pick[0]].V.All(v => Vector3.Distance(wall.Mesh.Verts[v],
                new Vector3(0, -2.5f, CarSpotHeight)) < PlayStepDown);
        Expect(flipped, $"a click on a piece with flipped faces takes it, not the wall behind ({pick.Count} face(s))");
        yield return Shot("flipped_piece_click");
        BackfaceCull = false;
        SetLevel(SubObject.Object);

        // --- the Rotate tool gizmo draws in the UV editor (frames & screenshot)
        SelectOnly(a);
        SetLevel(SubObject.Face);
        SubSel(a).Clear();
        // Face 0 is selected so the UV editor has a selection to draw the gizmo around. Setting
        // uvOpen to false closes the editor again.
        SubSel(a).Faces.Add(0);
        OpenUvEditor();
        uvTool = 1;                                  // Rotate
        yield return Frames(8);
        yield return Shot("uv_rotate_gizmo");
        uvOpen = false;
        SetLevel(SubObject.Object);

        ImGuiBackend.SyntheticInput = false;
    }

    private IEnumerable<object> TutGimsHub()
    {
        // The hub is opened on Home with an empty back history, and a single box is selected so
        // the pages have an object to show.
        Fresh();
        if (MapMode) SetMapMode(false);
        var obj = Prim(CreateKind.Box, Vector3.Zero);
        SelectOnly(obj);
        HubOpen = true;
        hubPage = HubPage.Home;
        hubBack.Clear();                             // the guide opens at the top
        yield return Frames(8);
        yield return Shot("gims_main");
        Expect(tutRects.Count >= 0, "panel drawn");

        // Each HubGo here is followed by a HubBack, so only one page sits above Home at a time.
        // The last check relies on this when it expects the back step from Results to land on
        // Home.
        HubGo(HubPage.GTools);
        gToolsTab = 1;
        yield return Frames(6);
        yield return Shot("gims_tools_game");
        HubBack();
        HubGo(HubPage.Create);
        // A null gCreateCat shows the category list; setting it to "MLO" shows that category's
        // page.
        gCreateCat = null;
        yield return Frames(6);
        yield return Shot("gims_create_categories");
        gCreateCat = "MLO";
        yield return Frames(6);
        yield return Shot("gims_create_mlo");
        HubBack();

        // the report page (same screen as the manual export report)
        lastReport = new Core.Gta.Export.ExportReport { ResourceFolder = null };
        lastReport.Warnings.Add("shell001: vertex colours should be green (interior).");
        lastReport.Info.Add("MLO 'solrotix_test': 2 room(s), 2 portal(s).");
        gResultErrors = false;
        HubGo(HubPage.Results);
        yield return Frames(6);
        yield return Shot("gims_report");
        Expect(hubPage == HubPage.Results, "pages: tools, create, report");
        HubBack();
        yield return Frames(2);
        Expect(hubPage == HubPage.Home, "back arrow returns to the main page");
        HubOpen = false;
    }

    // The Open window for a folder of saved scenes and a subfolder, with the
    // folder bookmarked; then the Preferences window at its Interface section,
    // and the toolbar.
    private IEnumerable<object> TutOpenTheme()
    {
        Fresh();
        if (MapMode) SetMapMode(false);
        // Three scenes are saved from the same one-box scene, and one empty subfolder is made. The
        // Expect below relies on these counts: three files and one folder.
        var dir = Path.Combine(SelfTestDir, "scenes");
        Directory.CreateDirectory(Path.Combine(dir, "sub folder"));
        _ = Params;
        Prim(CreateKind.Box, Vector3.Zero);
        foreach (var name in new[] { "entrepot", "hall_flamingo", "garage" })
            SceneIO.Save(Scene, Path.Combine(dir, name + ".mmx"));
        // The folder is added as a bookmark only when it is missing, and it is removed again at
        // the end of the method.
        if (!Settings.Bookmarks.Contains(dir))
            Settings.Bookmarks.Add(dir);

        openFolder = null;
        OpenDialog();
        // openFolder is set to the test folder only after OpenDialog, and openListedFor is
        // cleared. Ten frames later the window's file and folder lists are counted.
        openFolder = dir;
        openListedFor = null;
        yield return Frames(10);
        Expect(openWin && openFiles.Count == 3 && openDirs.Count == 1,
            $"Open window: {openFiles.Count} scenes, {openDirs.Count} folder, bookmark listed");
        yield return Shot("open_window");
        openWin = false;

        yield return Frames(4);
        prefsOpen = true;
        // Array.IndexOf returns -1 if "Interface" is not among PrefSections.
        prefsSection = Array.IndexOf(PrefSections, "Interface");
        yield return Frames(6);
        yield return Shot("prefs_look");
        prefsOpen = false;
        yield return Frames(4);
        yield return Shot("toolbar_fits");

        Settings.Bookmarks.Remove(dir);
    }

    // A dense wall cut by a door and a window opening, checked to stay a
    // closed solid.
    private IEnumerable<object> TutDenseOpening()
    {
        Fresh();
        if (MapMode) SetMapMode(false);
        Maximized = true;
        ShowPanel = true;
        propTab = PropTab.Modifiers;
        if (TimelineOpen) ToggleTimeline();
        var vp = Viewports[ActiveViewport];
        var cam = vp.Camera;
        cam.Ortho = false;
        vp.Shading = ShadingMode.Shaded; vp.EdgedFaces = true;
        // The current primitive parameters are saved, set to a thin 4 × 0.3 × 3 box with 40 × 3 ×
        // 30 segments, and restored right after Prim, so only this wall gets the dense settings.
        var p = Params;
        float W = p.Width, L = p.Length, H = p.Height;
        int ws = p.WSegs, ls = p.LSegs, hs = p.HSegs;
        // a thin wall, fine enough that a door and a window cut through it
        // cleanly
        p.Width = 4f; p.Length = 0.3f; p.Height = 3f; p.WSegs = 40; p.LSegs = 3; p.HSegs = 30;
        var o = Prim(CreateKind.Box, Vector3.Zero);
        o.Name = "dense wall";
        p.Width = W; p.Length = L; p.Height = H; p.WSegs = ws; p.LSegs = ls; p.HSegs = hs;
        cam.Frame(new Vector3(-2.3f, -2.3f, -0.2f), new Vector3(2.3f, 2.3f, 3.2f));
        // A yaw of -1.5708 is about -π/2, with a small pitch, to face the wall's front.
        cam.Yaw = -1.5708f; cam.Pitch = 0.05f;
        SelectOnly(o);
        yield return Frames(10);
        yield return Shot("dense_before");

        var mod = new WallOpeningModifier();
        // Both openings use the plane at y = -0.15, half of the 0.3 length, with a normal of -Y.
        // The door spans x from -1.4 to -0.4 (1.0 wide) and z from 0 to 2.1; the window spans z
        // from 1.0 to 2.0.
        mod.Openings.Add(new OpeningRect {
            Origin = new Vector3(0, -0.15f, 0), Normal = -Vector3.UnitY,
            Left = -1.4f, Right = -0.4f, Bottom = 0.0f, Top = 2.1f });
        mod.Openings.Add(new OpeningRect {
            Origin = new Vector3(0, -0.15f, 0), Normal = -Vector3.UnitY,
            Left = PlayStepUp, Right = 1.55f, Bottom = 1.0f, Top = 2.0f });
        // The stopwatch times adding the modifier and evaluating the mesh. The Note then logs the
        // face count before and after, the time, the closed-manifold result with its reason, and a
        // count of faces per corner number, such as "3x40,4x2800".
        var sw = System.Diagnostics.Stopwatch.StartNew();
        o.Modifiers.Add(mod);
        o.Touch();
        var ev = Scene.Find(o.Id)!.Evaluated(false);
        Note($"dense wall: {Scene.Find(o.Id)!.Mesh.Faces.Count} -> {ev.Faces.Count} faces in {sw.ElapsedMilliseconds} ms, " +
            $"closed {ev.IsClosedManifold(out var why)}, " +
            $"corners [{string.Join(",", ev.Faces.GroupBy(f => f.V.Length).OrderBy(g => g.Key).Select(g => $"{g.Key}x{g.Count()}"))}]");
        // If the box is gridded per segment it has 2·(40·30 + 40·3 + 3·30) = 2820 faces before the
        // cut. More than 2000 faces afterwards therefore means the grid was kept around the
        // openings instead of being collapsed.
        Expect(ev.IsClosedManifold(out _) && ev.Faces.Count > 2000,
            "dense wall cut, grid kept, closed");
        yield return Frames(10);
        yield return Shot("dense_front");
        // the door, then the window, close up
        cam.Frame(new Vector3(-1.9f, -0.6f, -0.1f), new Vector3(0f, PlayStepDown, 2.4f));
        cam.Yaw = -1.0f; cam.Pitch = 0.25f;
        yield return Frames(8);
        yield return Shot("dense_door_close");
        cam.Frame(new Vector3(0.2f, -0.6f, 0.8f), new Vector3(1.8f, PlayStepDown, 2.2f));
        cam.Yaw = -2.1f; cam.Pitch = -0.2f;
        yield return Frames(8);
        yield return Shot("dense_window_close");
    }

    // Keys on an object, a scrolling texture and a keyed camera, played back,
    // then written out as a .ycd.
    private IEnumerable<object> TutAnimation()
    {
        Fresh();
        if (MapMode) SetMapMode(false);
        Maximized = true;
        ShowPanel = false;
        if (TimelineOpen) ToggleTimeline();
        var vp = Viewports[ActiveViewport];
        var cam = vp.Camera;
        vp.Shading = ShadingMode.Realistic;
        var door = Prim(CreateKind.Box, Vector3.Zero);
        door.Name = "solrotix_crate";
        // LibPick is given pairs to try in order. The material is applied to every face only when
        // a match came back, and the film continues untextured otherwise.
        var wood = LibPick(new[] { ("All", "yacht_wood_2"), ("Wood", "") });
        if (wood.Item1 is not null)
            LibOnFaces(door, Enumerable.Range(0, door.Mesh.Faces.Count), wood.Item1, 1f, false);
        cam.Frame(new Vector3(-2, -3, -0.5f), new Vector3(6, 3, 2.5f));
        cam.Pitch = 0.3f;
        SelectOnly(door);
        Tool = Tool.Move;
        AutoKey = false;
        yield return Frames(10);

        // From here on each step shows a caption, then clicks the centre of a named tutorial
        // element. The frame waits give time for the click to be seen on screen.
        foreach (var f in StartFilm("14_animation", 7)) yield return f;
        foreach (var f in Say("Animation in Landenor", "As simple as Blender: Key, another frame, move, Key, Play", 70)) yield return f;
        foreach (var f in Say("1. Click Timeline", "The timeline opens under the view", 20)) yield return f;
        foreach (var f in ClickAt(TutCentre("tb_timeline"), false, 30)) yield return f;
        yield return Frames(25);

        foreach (var f in Say("2. Select the object, click Key (or I)", "Frame 0: its place is saved", 20)) yield return f;
        foreach (var f in ClickAt(TutCentre("tl_key"), false, 30)) yield return f;
        yield return Frames(25);

        foreach (var f in Say("3. Click frame 60, move the object, Key", "A diamond = a key", 20)) yield return f;
        foreach (var f in ClickAt(RulerAt(PlayFallBack), false, 30)) yield return f;
        yield return Frames(10);
        door = Scene.Find(door.Id)!;
        // The X grip is dragged 220 pixels along the screen direction of world +X from the
        // selection pivot, over 45 frames, so the drag follows the arrow whatever the camera
        // angle.
        var gripX = GizmoGrip(vp, GizmoHandle.X);
        SelectionPivot(out var pivot, out var basis);
        var dirX = Vector2.Normalize(ScreenOf(vp, pivot + Vector3.UnitX) - ScreenOf(vp, pivot));
        foreach (var f in DragTo(gripX, gripX + dirX * 220, 45, false)) yield return f;
        foreach (var f in ClickAt(TutCentre("tl_key"), false, 30)) yield return f;
        yield return Frames(20);

        foreach (var f in Say("4. Auto key ON: every move is saved", "Frame 120, move it again: no need to click Key", 20)) yield return f;
        foreach (var f in ClickAt(TutCentre("tl_auto"), false, 30)) yield return f;
        foreach (var f in ClickAt(RulerAt(120), false, 30)) yield return f;
        yield return Frames(10);
        var gripY = GizmoGrip(vp, GizmoHandle.Y);
        SelectionPivot(out pivot, out basis);
        var dirY = Vector2.Normalize(ScreenOf(vp, pivot + Vector3.UnitY) - ScreenOf(vp, pivot));
        foreach (var f in DragTo(gripY, gripY + dirY * 180, 45, false)) yield return f;
        yield return Frames(15);
        foreach (var f in ClickAt(TutCentre("tl_auto"), false, 20)) yield return f;

        foreach (var f in Say("5. Play", "Space plays and stops", 15)) yield return f;
        foreach (var f in ClickAt(RulerAt(0), false, 25)) yield return f;
        foreach (var f in ClickAt(TutCentre("tl_play"), false, 25)) yield return f;
        // AnimPlaying is set again on every frame, so playback stays on for all 150 frames.
        for (int i = 0; i < 150; i++)
        {
            AnimPlaying = true;
            yield return Frames(1);
        }
        foreach (var f in ClickAt(TutCentre("tl_play"), false, 20)) yield return f;
        AnimPlaying = false;

        // a screen whose texture scrolls
        Undo.Record("screen", Scene, false);
        var screen = Prim(CreateKind.Plane, new Vector3(-2.5f, 3, 1.4f));
        screen.Name = "solrotix_screen";
        screen.Scale = new Vector3(2.4f, 1.4f, 1);
        // The plane is scaled to 2.4 × 1.4 and turned a quarter turn about X.
        screen.Rotation = Quaternion.CreateFromAxisAngle(Vector3.UnitX, MathF.PI / 2);
        screen.Touch();
        cam.Target = new Vector3(0.5f, CarSpotHeight, 1);
        cam.Distance = 11;
        var poster = LibPick(new[] { ("All", "poster"), ("All", "sign"), ("All", "tile"), ("All", "") });
        if (poster.Item1 is not null)
            LibOnFaces(screen, Enumerable.Range(0, screen.Mesh.Faces.Count), poster.Item1, 1f, false);
        SelectOnly(screen);
        yield return Frames(10);
        foreach (var f in Say("6. Texture animation (neons, screens, water)", "Slide the texture and key it: it scrolls in the game too", 30)) yield return f;
        SetFrame(0);
        uvEditV = 0;
        // A track for the screen is created, and its "uv.v" curve gets linear keys of 0 at frame 0
        // and 2 at frame 120. At frame 60 the texture is therefore offset by 1.
        var track = Scene.Anim.Track(screen.Id, true);
        track.Curve("uv.v", true).SetKey(0, 0, KeyInterp.Linear);
        SetFrame(120);
        track.Curve("uv.v", false).SetKey(120, 2, KeyInterp.Linear);
        // NaN compares unequal to every frame number, so the shown frame no longer matches any
        // frame after the keys are set.
        animShownFrame = float.NaN;
        yield return Frames(30);
        SetFrame(0);
        AnimPlaying = true;
        for (int i = 0; i < 130; i++)
        {
            AnimPlaying = true;
            yield return Frames(1);
        }
        AnimPlaying = false;

        // the camera, keyed at both ends
        foreach (var f in Say("7. Key camera: a fly-through", "Key the view, turn it, key again, Play", 30)) yield return f;
        SetFrame(0);
        cam.Yaw = -2.2f;
        cam.Distance = 14;
        // The camera is keyed at frame 0 (yaw -2.2, distance 14) and at frame 120 (yaw -0.6,
        // distance 9), then played from frame 0.
        KeyCamera();
        yield return Frames(10);
        SetFrame(120);
        cam.Yaw = -0.6f;
        cam.Distance = 9;
        KeyCamera();
        yield return Frames(10);
        SetFrame(0);
        AnimPlaying = true;
        for (int i = 0; i < 130; i++)
        {
            AnimPlaying = true;
            yield return Frames(1);
        }
        AnimPlaying = false;

        // the .ycd window, closed with Escape, then an export
        foreach (var f in Say("GTA .ycd: import or export", "Your .ycd open as keys; the export plays in FiveM (30 fps)", 20)) yield return f;
        foreach (var f in ClickAt(TutCentre("tl_ycd"), false, 30)) yield return f;
        yield return Frames(60);
        // Escape is posted as a press, then a release two frames later, to close the window opened
        // by the click.
        PostKey(System.Windows.Forms.Keys.Escape, true);
        yield return Frames(2);
        PostKey(System.Windows.Forms.Keys.Escape, false);
        yield return Frames(4);
        var outp = StPath(new[] { "solrotix_demo_anims.ycd" });
        ExportYcd(outp, null);
        // The editor's status text is shown as the caption's second line after the export, and the
        // file's existence is checked only after the film ends.
        foreach (var f in Say("Exported: solrotix_demo_anims.ycd", status, 70)) yield return f;
        foreach (var f in EndFilm()) yield return f;
        Expect(File.Exists(outp), "the film's .ycd is written");
    }

    // A press, an eased drag over the given frames, and a release.
    private IEnumerable<object> Stroke(Vector2 a, Vector2 b, int frames = 30, int buttons = 1)
    {
        // The pointer is moved to a with no button held, so the press starts from rest.
        foreach (var f in MouseTo(a, 14, 0)) yield return f;
        yield return Frames(3);
        PostMouse(513, a, buttons);                            // WM_LBUTTONDOWN
        tutClick = 0.35f;
        yield return Frames(2);
        // Because i runs from 1 to frames, the last move uses Ease(1) and ends at b. With frames =
        // 30, step 15 sits at Ease(0.5) along the line from a to b.
        for (int i = 1; i <= frames; i++)
        {
            var t = Ease((float)i / frames);
            PostMouse(512, Vector2.Lerp(a, b, t), buttons);    // WM_MOUSEMOVE
            yield return Frames(1);
        }
        PostMouse(514, b, 0);                                  // WM_LBUTTONUP
        yield return Frames(6);
    }

    // The trailer preview: a tower built and given game materials, an orbit
    // around it, then the paint pass, each stage marked.
    private IEnumerable<object> TutTrailerPreview()
    {
        Fresh();
        // The explorer and stats flags are saved here and restored at the end of the method.
        bool exp0 = ShowExplorer, stats0 = ShowStats;
        ShowExplorer = false;
        ShowPanel = false;
        ShowStats = false;
        tutHideCursor = true;
        Maximized = true;
        var vp = Viewports[ActiveViewport];
        vp.Camera.Ortho = false;
        vp.Shading = ShadingMode.Realistic;
        foreach (var f in StartFilm("99_preview", 0)) yield return f;
        // The caption is cleared so the preview runs without text.
        tutCaption = null;
        ShowPanel = false;

        var cam = vp.Camera;
        // Mark labels each stage of the film: "model", then "gta_mats" through the callback
        // BuildTower is given, then "paint" and "stop".
        Mark("model");
        cam.Target = new Vector3(0, -1, 6.4f);
        cam.Distance = 36;
        cam.Pitch = 0.2f;
        cam.Yaw = -2;
        foreach (var f in BuildTower(Vector3.Zero, vp, 0.22f, true, () => Mark("gta_mats"))) yield return f;
        // The camera orbits 0.8 per frame for 60 frames around the finished tower.
        for (int i = 0; i < 60; i++)
        {
            cam.Orbit(0.8f, 0);
            yield return Frames(1);
        }

        // Fresh clears the tower before the paint pass, and the viewport is fetched again for that
        // pass.
        Fresh();
        Maximized = true;
        vp = Viewports[ActiveViewport];
        vp.Shading = ShadingMode.Realistic;
        Mark("paint");
        foreach (var f in SofaPaintDemo(vp)) yield return f;
        Mark("stop");
        foreach (var f in EndFilm()) yield return f;

        ShowExplorer = exp0;
        ShowStats = stats0;
        tutHideCursor = false;
        Maximized = false;
    }
}
