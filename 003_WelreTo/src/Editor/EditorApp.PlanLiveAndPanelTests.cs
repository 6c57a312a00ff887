/*
 * Editor self-tests written as iterators: each builds a scene through the editor's own calls, then
 * yields wait requests (a number of frames, a condition with a time limit, or a named screenshot)
 * so the editor's frame loop runs between steps, and checks the result with Expect and Note. Every
 * test calls Fresh() before building its scene and works on the shared editor state: Scene,
 * Settings, selection, RoomMat, the main form and the ImGui backend. What one test leaves changed
 * can be seen by the next, so most put back the settings and window state they touched. The
 * covered areas are: live room-plan rebuilds, the extrude arrow and Adjust Last Operation, cube
 * projection, game resource export, the docked asset strip, gizmo placement for far pivots, and
 * panels dragged out to desktop windows.
 */
using System.ComponentModel;
using WelreTo.Core.Addons;
using WelreTo.Core.Gta;
using WelreTo.Core.Gta.Check;
using WelreTo.Core.Gta.Export;
using WelreTo.Core.Mesh;
using WelreTo.Core.Scenes;
using WelreTo.Core.Tools;
using WelreTo.Rendering;
using WelreTo.UI;
using SharpDX.Direct3D11;
using SharpDX.DXGI;

namespace WelreTo.Editor;

/// <summary>the whole editor: window, DX, ImGui, panels, tools, input</summary>
public sealed partial class EditorApp : IDisposable, IAddonHost
{
    // ---- room builder live mode: the 3D rooms follow the plan as it is edited ----------------
    IEnumerable<object> PlanLiveTest()
    {
        Fresh();
        Scene.Plan = new RoomPlanData();
        // Two 4 x 4 m rooms that share the wall at x = 4, plus an opening at (8, 2) on room b's
        // east edge.
        Scene.Plan.Rooms.Add(new PlanRoom { Name = "a", X0 = 0, Y0 = 0, X1 = 4, Y1 = 4 });
        Scene.Plan.Rooms.Add(new PlanRoom { Name = "b", X0 = 4, Y0 = 0, X1 = 8, Y1 = 4 });
        Scene.Plan.Openings.Add(new PlanOpening { X = 8, Y = 2 });
        planOpen = true;
        planTool = 3;
        // With live mode on, edits to Scene.Plan are picked up during the yielded frames without
        // another BuildPlan call.
        PlanLive = true;
        // The first build creates the scene objects named "a" and "b" that the checks below look
        // up.
        BuildPlan();
        yield return Frames(3);

        var before = Scene.Objects.First(o => o.Name == "b").Position;
        var room = Scene.Plan.Rooms[1];
        // Room b and its opening move 2 m together, so the opening goes from x = 8 to x = 10 and
        // stays on the new east edge. The 3D object is then expected 2 m further along X.
        room.X0 += 2f;
        room.X1 += 2f;
        Scene.Plan.Openings[0].X += 2f;
        yield return Frames(4);
        var after = Scene.Objects.First(o => o.Name == "b").Position;
        Expect(MathF.Abs(after.X - before.X - 2f) < 0.01f, $"live: room moved in 3D as the plan changed ({before.X:0.0} -> {after.X:0.0})");

        // Room a grows from 4 to 6 m deep. The 5.5 m threshold separates a rebuilt mesh from the
        // old 4 m one.
        Scene.Plan.Rooms[0].Y1 = 6f;
        yield return Frames(4);
        var (min, max) = Scene.Objects.First(o => o.Name == "a").Mesh.Bounds();
        Expect(max.Y - min.Y > 5.5f, $"live: resized room rebuilt ({max.Y - min.Y:0.0} m deep)");
        yield return Shot("plan_live");
        yield return Frames(20);

        // The check expects Y1 back at 4, so the live resize must have been recorded as one undo
        // step.
        DoUndo();
        yield return Frames(3);
        Expect(MathF.Abs(Scene.Plan.Rooms[0].Y1 - 4f) < 0.01f, $"undo restores the plan (room a depth back to {Scene.Plan.Rooms[0].Y1})");
        yield return Frames(20);

        bool keepSkirting = FinishSkirting;
        // This first flips the setting to the opposite of its current value, then sets it to
        // false. That guarantees a real change even when it started false, so the count taken next
        // comes from a fresh rebuild.
        FinishSkirting = !keepSkirting;
        yield return Frames(6);
        FinishSkirting = false;
        yield return Frames(6);
        // Only objects in PlanFolder are counted, which keeps other scene objects out of the
        // with/without comparison.
        int without = Scene.Objects.Count(o => o.Folder == PlanFolder);
        FinishSkirting = true;
        yield return Frames(6);
        int with = Scene.Objects.Count(o => o.Folder == PlanFolder);
        Expect(without < with, $"live: switching the skirting boards on / off rebuilds at once ({without} objects without, {with} with)");

        var tile = Scene.AddMaterial("plan_floor_test", new System.Numerics.Vector3(0.4f, 0.3f, 0.2f));
        int keepFloor = RoomMat[0];
        // The test expects RoomMat[0] to be the floor slot. Setting it to the new material must
        // show on room a's faces without a BuildPlan call.
        RoomMat[0] = tile.Id;
        yield return Frames(6);
        var roomA = Scene.Objects.First(o => o.Name == "a");
        Expect(roomA.Mesh.Faces.Any(f => f.MatId == tile.Id), "live: a floor material picked in the builder shows on the room at once");
        RoomMat[0] = keepFloor;
        // Both the floor material and the skirting setting go back to their earlier values.
        // PlanLive is left on.
        FinishSkirting = keepSkirting;
        yield return Frames(6);
        planOpen = false;
    }

    // ---- extrude arrow, Adjust Last Operation and the Block-mapping panel ---------------------
    IEnumerable<object> ExtrudeCubeProjTest()
    {
        Fresh();
        var box = Prim(CreateKind.Box, System.Numerics.Vector3.Zero);
        SelectOnly(new[] { box });
        SetLevel(SubObject.Face);
        bool arrowWas = Settings.ExtrudeArrow;
        Settings.ExtrudeArrow = true;
        // The first face whose normal points clearly up (Z above 0.9) is the box top.
        int top = Enumerable.Range(0, box.Mesh.Faces.Count).First(f => box.Mesh.FaceNormal(f).Z > 0.9f);
        SubSel(box).Faces = new HashSet<int> { top };
        // Maximizing, realistic shading and FrameAll give the arrow a visible, repeatable view for
        // the screenshot.
        Maximized = true;
        Viewports[ActiveViewport].Shading = ShadingMode.Realistic;
        FrameAll(null);
        yield return Frames(3);

        // ExtrudeHandle reports the arrow's screen endpoints. Their distance in pixels is only
        // logged, not checked.
        Expect(ExtrudeHandle(Viewports[ActiveViewport], out var from, out var to, out _, out _), $"extrude arrow shown on the selected face ({System.Numerics.Vector2.Distance(from, to):0} px)");
        yield return Shot("extrude_arrow");

        // Item2 of Bounds() is the max corner, so topZ is the top height before extruding.
        float topZ = box.Mesh.Bounds().Item2.Z;
        BeginModal(ModalKind.Extrude);
        ApplyParametric(0.5f);
        ConfirmModal();
        Expect(lastMeshOp != null && MathF.Abs(box.Mesh.Bounds().Item2.Z - topZ - 0.5f) < 0.01f, "extruded 0.5 m, Adjust Last Operation ready");
        lastMeshOp.Value = 1.25f;
        lastMeshOp.Repeat = 3;
        // The rerun starts from BaseMesh and BaseSel, so the new values replace the 0.5 m extrude
        // rather than stacking on it. 1.25 x 3 gives 3.75 m above the original top, not 4.25.
        RunMeshOp(lastMeshOp.Kind, lastMeshOp.Obj, lastMeshOp.BaseMesh, lastMeshOp.BaseSel, lastMeshOp.Value, lastMeshOp.Repeat, 1);
        lastMeshOp.Version = box.Version;
        Expect(MathF.Abs(box.Mesh.Bounds().Item2.Z - topZ - 3.75f) < 0.02f, $"panel: offset 1.25 x 3 steps ({box.Mesh.Bounds().Item2.Z - topZ:0.00} m)");
        yield return Frames(2);
        yield return Shot("extrude_adjust_panel");

        SetLevel(SubObject.Object);
        SelectOnly(new[] { box });
        var brick = Scene.AddMaterial("test_brick", new System.Numerics.Vector3(0.7f, 0.35f, 0.25f));
        // The projection values are set on cubeProj between starting and applying. Setting
        // cubeProj to null afterwards ends the panel state.
        StartCubeProjection();
        cubeProj.MaterialId = brick.Id;
        cubeProj.SizeU = cubeProj.SizeV = 0.5f;
        cubeProj.Rotation = 90f;
        ApplyCubeProjection();
        Expect(box.Mesh.Faces.All(f => f.MatId == brick.Id), "cube projection: material on every face");
        var uvs = box.Mesh.Faces.SelectMany(f => f.UV).ToList();
        // The spread of U over all faces counts tile repeats. With SizeU at 0.5, each metre of
        // surface adds about 2, so a value above 1.5 shows the tiles repeat.
        float tiles = uvs.Max(u => u.X) - uvs.Min(u => u.X);
        Expect(tiles > 1.5f, $"cube projection: 0.5 m tiles repeat on a 1 m box ({tiles:0.0} tiles)");
        yield return Frames(2);
        yield return Shot("cube_projection_panel");
        cubeProj = null;
        Maximized = false;
        Settings.ExtrudeArrow = arrowWas;
    }

    // a 512 x 512 checker of two colours, saved as a generated texture
    string TestTexture(string name, System.Numerics.Vector3 colorA, System.Numerics.Vector3 colorB)
    {
        var image = new RgbaImage(512, 512);
        for (int y = 0; y < 512; y++)
        {
            for (int x = 0; x < 512; x++)
            {
                // Integer division by 64 makes the colour alternate every 64 px, giving 8 x 8
                // squares on a 512 image.
                var color = (x / 64 + y / 64) % 2 == 0 ? colorA : colorB;
                // Pixels is row-major RGBA with 4 bytes per pixel. For example, x = 1, y = 1 gives
                // (512 + 1) * 4 = 2052.
                int p = (y * 512 + x) * 4;
                // Colour components in 0..1 are scaled to bytes, so 0.95 becomes 242.
                image.Pixels[p] = (byte)(color.X * 255f);
                image.Pixels[p + 1] = (byte)(color.Y * 255f);
                image.Pixels[p + 2] = (byte)(color.Z * 255f);
                image.Pixels[p + 3] = 255;
            }
        }
        // The returned string is what callers store in a material's DiffuseTexture.
        return SaveGenerated(name, image, false);
    }

    // ---- a prop and an interior, exported as resources to try in the game ---------------------
    IEnumerable<object> InGameContentTest()
    {
        // Both exported resources are written under this one folder.
        string root = StPath("ingame");
        Directory.CreateDirectory(root);
        Fresh();
        var checker = Scene.AddMaterial("zz_poly_checker", new System.Numerics.Vector3(1f));
        checker.DiffuseTexture = TestTexture("zz_poly_checker", new System.Numerics.Vector3(0.95f, 0.42f, 0.11f), new System.Numerics.Vector3(0.12f, 0.71f, 0.64f));
        var crate = Prim(CreateKind.Box, System.Numerics.Vector3.Zero);
        crate.Name = "zz_poly_crate";
        crate.Scale = new System.Numerics.Vector3(1.5f);
        crate.ResetXForm();
        crate.Mesh.SetAllMaterial(checker.Id);
        crate.Touch();
        MeshOps.BoxMap(crate.Mesh, null, 1.5f, null);
        SelectOnly(new[] { crate });
        // The crate is the only selected object when collision is generated from the selection.
        CollisionFromSelection();

        var bollard = Prim(CreateKind.Cylinder, new System.Numerics.Vector3(3f, 0f, 0f));
        bollard.Name = "zz_poly_bollard";
        bollard.Mesh.SetAllMaterial(checker.Id);
        MeshOps.BoxMap(bollard.Mesh, null, 0.5f, null);
        bollard.Touch();
        bollard.Gta.Role = GtaRole.Prop;
        SelectOnly(new[] { bollard });
        // k runs 1 to 4, giving four instances at 1.5, 3, 4.5 and 6 m along Y from the bollard.
        for (int k = 1; k < 5; k++)
            Scene.AddInstance(bollard, null).Position = bollard.Position + new System.Numerics.Vector3(0f, k * 1.5f, 0f);
        Scene.GtaOrigin = new System.Numerics.Vector3(197f, -931f, 29.7f);
        Scene.Gta.OutputFolder = root;
        Scene.Gta.ResourceName = "zz_poly_prop";
        StartExport();
        // exportTask is copied to a local so the wait and the result read stay on this export's
        // task.
        var propTask = exportTask;
        yield return Until(() => propTask == null || propTask.IsCompleted, 120d);
        yield return Frames(3);
        // If no task was started or it did not complete successfully, lastReport is used for the
        // check instead.
        var report = propTask != null && propTask.IsCompletedSuccessfully ? propTask.Result : lastReport;
        Expect(report != null && report.Ok, "prop resource exported " + (report == null ? "" : string.Join(" ", report.Errors)));
        if (report != null)
            Note(report.ToString().Replace("\n", " | "));
        // The hub is closed before the next scene is built.
        HubOpen = false;

        Fresh();
        var wall = Scene.AddMaterial("zz_poly_wall", new System.Numerics.Vector3(1f));
        wall.DiffuseTexture = TestTexture("zz_poly_wall", new System.Numerics.Vector3(0.85f, 0.83f, 0.78f), new System.Numerics.Vector3(0.62f, 0.6f, 0.56f));
        var floor = Scene.AddMaterial("zz_poly_floor", new System.Numerics.Vector3(1f));
        floor.DiffuseTexture = TestTexture("zz_poly_floor", new System.Numerics.Vector3(0.35f, 0.3f, 0.26f), new System.Numerics.Vector3(0.5f, 0.45f, 0.4f));
        Scene.Plan = new RoomPlanData();
        // A 6 x 4 m hall and a 4 x 4 m office, joined by an opening on their shared wall at x = 6.
        // A second opening sits on the hall's west wall at x = 0.
        Scene.Plan.Rooms.Add(new PlanRoom { Name = "hall", X0 = 0, Y0 = 0, X1 = 6, Y1 = 4 });
        Scene.Plan.Rooms.Add(new PlanRoom { Name = "office", X0 = 6, Y0 = 0, X1 = 10, Y1 = 4 });
        Scene.Plan.Openings.Add(new PlanOpening { X = 6, Y = 2 });
        Scene.Plan.Openings.Add(new PlanOpening { X = 0, Y = 2 });
        RoomMat[0] = floor.Id;
        RoomMat[1] = wall.Id;
        FinishSkirting = true;
        BuildPlan();
        // The material slots are cleared right after the build, so later plan builds do not pick
        // up these test materials.
        RoomMat[0] = RoomMat[1] = -1;
        Scene.GtaOrigin = new System.Numerics.Vector3(1560f, 3180f, 39.55f);
        Scene.Gta.OutputFolder = root;
        Scene.Gta.ResourceName = "zz_poly_mlo";
        var issues = GtaChecker.Run(Scene);
        // Only warnings and errors are logged. Info-level findings are filtered out.
        Note("GTA check before export: " + string.Join(" | ", issues.Where(i => i.Level != CheckLevel.Info).Select(i => i.Level + ": " + i.Message)));
        StartExport();
        var mloTask = exportTask;
        yield return Until(() => mloTask == null || mloTask.IsCompleted, 120d);
        yield return Frames(3);
        report = mloTask != null && mloTask.IsCompletedSuccessfully ? mloTask.Result : lastReport;
        Expect(report != null && report.Ok, "MLO resource exported " + (report == null ? "" : string.Join(" ", report.Errors)));
        if (report != null)
            Note(report.ToString().Replace("\n", " | "));
        if (report != null)
        {
            // The file checks only look at name endings, compared case-insensitively.
            Expect(report.Files.Any(f => f.EndsWith("zz_poly_mlo.ybn", StringComparison.OrdinalIgnoreCase))
                   && report.Files.Any(f => f.EndsWith("_manifest.ymf", StringComparison.OrdinalIgnoreCase)),
                "MLO collision named after the archetype + _manifest.ymf: " + string.Join(", ", report.Files.Where(f => f.EndsWith(".ybn") || f.EndsWith(".ymf"))));
            // The "none" fallback keeps Path.Combine from receiving null when no _milo_ ymap is
            // listed, so that case fails the File.Exists check instead of throwing.
            string ymap = Path.Combine(root, "zz_poly_mlo", report.Files.FirstOrDefault(f => f.EndsWith("_milo_.ymap")) ?? "none");
            Expect(File.Exists(ymap), "the _milo_ ymap is written");
        }
        HubOpen = false;
    }

    // ---- the asset browser docked as a strip under the viewports -----------------------------
    IEnumerable<object> AssetsDockTest()
    {
        Fresh();
        bool wasDocked = Settings.AssetsDocked;
        float wasHeight = Settings.AssetsDockHeight;
        Settings.AssetsDocked = true;
        Settings.AssetsDockHeight = 280f;
        OpenAssetBrowser();
        yield return Frames(20);
        // bottom is the window height minus the status bar and, when open, the timeline. The
        // docked strip is expected directly above that.
        float bottom = gpu.Height - statusH - (TimelineOpen ? TimelineH : 0f);
        float viewsEnd = Viewports.Max(v => v.Y + v.H);
        // This asks for four things: a strip height of 280 within 1 px, viewports ending at least
        // 279 px above bottom, the browser top at bottom minus 280 within 2 px, and a browser
        // width over 600 px.
        Expect(MathF.Abs(AssetDockH - 280f) < 1f && viewsEnd <= bottom - 279f && MathF.Abs(assetWinPos.Y - (bottom - 280f)) < 2f && assetWinSize.X > 600f,
            $"docked: strip {AssetDockH:0} px, views end at {viewsEnd:0}, browser window at y {assetWinPos.Y:0} size {assetWinSize.X:0} x {assetWinSize.Y:0}");
        yield return Shot("assets_docked");

        Settings.AssetsDocked = false;
        yield return Frames(4);
        viewsEnd = Viewports.Max(v => v.Y + v.H);
        // Undocked, the strip height must be zero and the viewports must reach within 10 px of
        // bottom.
        Expect(AssetDockH == 0f && viewsEnd > bottom - 10f, $"floating again: views back to {viewsEnd:0}");
        assetsOpen = false;
        Settings.AssetsDocked = wasDocked;
        Settings.AssetsDockHeight = wasHeight;
        yield return Frames(2);
    }

    // ---- a model whose pivot sits far away from its mesh -------------------------------------
    IEnumerable<object> GizmoFarPivotTest()
    {
        Fresh();
        var mesh = Primitives.Box(4f, 4f, 6f, 1, 1, 1, 0);
        // Every vertex is shifted by (300, 120, 3) while the object stays at the origin, so the
        // mesh sits far from its pivot.
        for (int v = 0; v < mesh.Verts.Count; v++)
            mesh.Verts[v] += new System.Numerics.Vector3(300f, 120f, 3f);
        var far = Scene.Add("far_pivot", mesh, System.Numerics.Vector3.Zero, default(GtaObjectType));
        var near = Scene.Add("near_pivot", Primitives.Box(2f, 2f, 2f, 1, 1, 1, 0), new System.Numerics.Vector3(10f, 0f, 1f), default(GtaObjectType));
        SelectOnly(new[] { far });
        Tool = Tool.Move;
        yield return Frames(3);

        SelectionPivot(out var pivot, out _);
        var (min, max) = far.WorldBounds();
        // For the far model, the gizmo pivot must be the centre of its world bounds, not its
        // position.
        Expect(System.Numerics.Vector3.Distance(pivot, (min + max) * 0.5f) < 0.01f, $"pivot far from the model: the gizmo is on the model ({pivot.X:0.0}, {pivot.Y:0.0}, {pivot.Z:0.0}), not at its pivot (0, 0, 0)");

        SelectOnly(new[] { near });
        yield return Frames(2);
        SelectionPivot(out var nearPivot, out _);
        // For a box built around its own origin, the pivot stays on the object position within 1
        // mm.
        Expect(System.Numerics.Vector3.Distance(nearPivot, near.Position) < 0.001f, "a normal pivot keeps the gizmo on the pivot");

        SelectOnly(new[] { far });
        // The move goes through Do, so it follows the editor's normal edit path. The pivot is then
        // expected 1 m further along X.
        Do("move", () => { far.Position += new System.Numerics.Vector3(1f, 0f, 0f); });
        SelectionPivot(out var moved, out _);
        Expect(System.Numerics.Vector3.Distance(moved, pivot + new System.Numerics.Vector3(1f, 0f, 0f)) < 0.01f, "the gizmo follows the model when it moves");
        yield return Frames(2);
    }

    // ---- a panel dragged out of the main window becomes a desktop window, and back -----------
    IEnumerable<object> PanelsOutsideTest()
    {
        // These are the standard Win32 message ids for mouse move, left button down and left
        // button up.
        const int WmMouseMove = 0x0200, WmLButtonDown = 0x0201, WmLButtonUp = 0x0202;

        Fresh();
        // If ImGui viewports are off, the test records a failure and stops without changing any
        // state.
        if (!imgui.ViewportsOn)
        {
            Expect(false, "panels outside the window are switched off (setting or LANDENOR_NO_VIEWPORTS)");
            yield break;
        }
        bool wasDocked = Settings.AssetsDocked;
        Settings.AssetsDocked = false;
        var state0 = form.WindowState;
        var bounds0 = form.Bounds;
        var area = System.Windows.Forms.Screen.FromControl(form).WorkingArea;
        form.WindowState = System.Windows.Forms.FormWindowState.Normal;
        // The main window is shrunk to 55% x 80% of the work area, 20 px in from its corner, which
        // leaves desktop room to its right for the dragged panel.
        form.Bounds = new System.Drawing.Rectangle(area.X + 20, area.Y + 20, (int)(area.Width * 0.55f), (int)(area.Height * 0.8f));
        yield return Frames(15);
        OpenAssetBrowser();
        assetPlace = (new System.Numerics.Vector2(explorerW + 60f, 160f), new System.Numerics.Vector2(720f, 420f));
        yield return Frames(10);

        // While this flag is set, the mouse messages posted below are fed to ImGui. It is cleared
        // again at the end of the test.
        ImGuiBackend.SyntheticInput = true;
        var mainScreen = form.PointToScreen(System.Drawing.Point.Empty);
        var grab = assetWinPos + new System.Numerics.Vector2(120f, 10f);
        // The grab point is 120 px right of the browser's left edge. The target is gpu.Width +
        // 240, which places the window's left edge 120 px past the main window's width.
        var outside = new System.Numerics.Vector2(gpu.Width + 120 + (grab.X - assetWinPos.X), grab.Y + 40f);
        PostMouse(WmMouseMove, grab, 0);
        yield return Frames(2);
        PostMouse(WmLButtonDown, grab, 1);
        yield return Frames(2);
        // The drag moves in 15 interpolated steps, 2 frames each, so ImGui sees continuous
        // movement with the button held.
        for (int step = 1; step <= 15; step++)
        {
            PostMouse(WmMouseMove, System.Numerics.Vector2.Lerp(grab, outside, step / 15f), 1);
            yield return Frames(2);
        }
        yield return Frames(6);

        var rects = imgui.OutsideWindowRects.ToList();
        var mainRect = new System.Drawing.Rectangle(mainScreen.X, mainScreen.Y, gpu.Width, gpu.Height);
        // A desktop window counts only if it is wider than 600 px and does not overlap the main
        // window's screen rectangle.
        bool ownWindow = rects.Any(r => r.Item1.Width > 600 && !r.Item1.IntersectsWith(mainRect));
        bool isOutside = imgui.OutsideWindows >= 1 && ownWindow && assetWinPos.X > gpu.Width;
        Expect(isOutside, $"dragged out of the main window, the Asset Browser is a window of its own on the desktop ({imgui.OutsideWindows} outside: {string.Join(", ", rects.Select(r => $"{r.Item1.X},{r.Item1.Y} {r.Item1.Width}x{r.Item1.Height}"))}; main at {mainScreen.X},{mainScreen.Y} {gpu.Width}x{gpu.Height}; browser at {assetWinPos.X:0},{assetWinPos.Y:0})");

        PostMouse(WmLButtonUp, outside, 0);
        yield return Frames(8);
        Expect(imgui.OutsideWindows >= 1 && assetWinPos.X > gpu.Width, $"let go out there, it stays out ({imgui.OutsideWindows} outside, browser at {assetWinPos.X:0})");

        bool topMost0 = form.TopMost;
        // Topmost keeps the main window above other windows while the screen is copied. The old
        // value is restored after the capture.
        form.TopMost = true;
        yield return Frames(6);
        try
        {
            var capture = mainRect;
            // The capture covers the main window plus every outside window, with a 10 px margin on
            // each side.
            foreach (var (rect, _) in imgui.OutsideWindowRects)
                capture = System.Drawing.Rectangle.Union(capture, rect);
            capture.Inflate(10, 10);
            using var shot = new System.Drawing.Bitmap(capture.Width, capture.Height);
            using (var g = System.Drawing.Graphics.FromImage(shot))
                g.CopyFromScreen(capture.Location, System.Drawing.Point.Empty, capture.Size);
            shot.Save(StPath("panel_outside_desktop.png"), System.Drawing.Imaging.ImageFormat.Png);
            Note("desktop capture panel_outside_desktop.png");
        }
        catch (Exception ex)
        {
            // A failed capture is only logged and does not fail the test.
            Note("desktop capture failed: " + ex.Message);
        }
        form.TopMost = topMost0;
        yield return Frames(4);
        Expect(assetsOpen, "the browser is still open out there");

        var back = new System.Numerics.Vector2(explorerW + 200f, 200f);
        // The second drag grabs the browser at the same offset from its new position, then brings
        // it back to a point inside the main window.
        var grab2 = assetWinPos + new System.Numerics.Vector2(120f, 10f);
        PostMouse(WmMouseMove, grab2, 0);
        yield return Frames(2);
        PostMouse(WmLButtonDown, grab2, 1);
        yield return Frames(2);
        for (int step = 1; step <= 15; step++)
        {
            PostMouse(WmMouseMove, System.Numerics.Vector2.Lerp(grab2, back, step / 15f), 1);
            yield return Frames(2);
        }
        PostMouse(WmLButtonUp, back, 0);
        yield return Frames(8);
        // Back inside, no outside windows may remain and the browser's X must lie between 0 and
        // the main window width.
        Expect(imgui.OutsideWindows == 0 && assetWinPos.X < gpu.Width && assetWinPos.X > 0f, $"dragged back over Landenor, it is inside again ({imgui.OutsideWindows} outside, browser at {assetWinPos.X:0},{assetWinPos.Y:0})");
        yield return Shot("panel_back_inside");

        // Synthetic input, the browser, the dock setting and the window bounds and state are put
        // back, then 15 frames let the window settle.
        ImGuiBackend.SyntheticInput = false;
        assetsOpen = false;
        Settings.AssetsDocked = wasDocked;
        form.Bounds = bounds0;
        form.WindowState = state0;
        yield return Frames(15);
    }
}
