/*
 * Builds the ordered list of editor self tests, and defines several of their bodies inline. Each
 * test is a name plus a generator that drives the running editor and yields frame waits and
 * screenshots. SelfTests reads up to three positional arguments from SelfTestArgs: a game folder,
 * a .ydr path and a .ytyp path. Each one that points at an existing file or folder adds its own
 * group of tests. The LANDENOR_ST_ONLY and LANDENOR_ST_ENGINE variables then filter the list or
 * change a setting. The bodies share the editor's own state (scene, selection, sub-object level,
 * tool, modal, undo stack), so most of them start with Fresh() and put the tool and level back
 * when they finish. MeshOpsHits is a separate helper that describes, as text, which face a screen
 * point picks.
 */
using System.Numerics;
using ImGuiNET;
using WelreTo.Core;
using WelreTo.Core.Gta;
using WelreTo.Core.Gta.Export;
using WelreTo.Core.Gta.Game;
using WelreTo.Core.Gta.Library;
using WelreTo.Core.Mesh;
using WelreTo.Core.Scenes;
using WelreTo.UI;

namespace WelreTo.Editor;

public sealed partial class EditorApp : IDisposable, WelreTo.Core.Addons.IAddonHost
{
    // =========== SELF TEST ===========
    private List<StTest> SelfTests()
    {
        // CreateDirectory does nothing when the folder already exists, so it is safe to call here
        // before any test that takes screenshots.
        Directory.CreateDirectory(StPath("shots"));
        // ElementAtOrDefault returns null when fewer arguments were passed. A missing argument
        // simply leaves out the tests that depend on it.
        string? gtaFolder = SelfTestArgs.ElementAtOrDefault(0);
        string? extraYdr = SelfTestArgs.ElementAtOrDefault(1);
        string? ytyp = SelfTestArgs.ElementAtOrDefault(2);
        var list = new List<StTest>();
        // T only stores the body; nothing runs here. The list keeps the order of the T calls, the
        // helper methods' calls included.
        void T(string name, Func<IEnumerable<object>> body) => list.Add(new StTest { Name = name, Body = body });

        // Render-only mode: when the first argument is literally "--render" and a second one is
        // given, the list holds just that render test. It returns before the tutorial removal, the
        // LANDENOR_ST_ONLY filter and the LANDENOR_ST_ENGINE switch are reached.
        if (gtaFolder == "--render" && extraYdr != null)
        {
            T("render " + Path.GetFileName(extraYdr), () => Render(extraYdr));
            return list;
        }

        // Recovery comes first because the crash recovery prompt is open from startup, and the
        // other tests work on the scene behind it.
        T("startup + crash recovery prompt", Recovery);
        T("primitives + viewport", PrimitivesTest);
        T("chamfer (Ctrl+B)", Chamfer);
        T("bridge", BridgeTest);
        T("boolean subtract + undo / redo", BooleanTest);
        T("knife / slice", Knife);
        T("ASSETS DOCK: the Asset Browser docks at the bottom and the views make room", AssetsDockTest);
        T("GIZMO: a model whose pivot is far away gets its gizmo on itself", GizmoFarPivotTest);
        T("MY KEYS: record my own key, replace and free keymap keys, Ctrl+X cut, export / import", MyKeysTest);
        T("VIEW RADIUS: in MODEL mode only what is near the camera is drawn and picked", TestMapViewRadius);
        T("BIG SCENE UNDO: delete and Ctrl+Z stay quick on a very big scene", BigSceneCheck);
        T("PANELS OUTSIDE: a panel dragged out of the window becomes a window of its own, and comes back inside", PanelsOutsideTest);
        T("scale box: drag a side, a corner, in edit mode", ScaleBoxTest);
        T("edge click inside a room: edges with one end behind the camera, overlapping piece", EdgeInsideTest);
        T("smart UV + UV editor", Uv);
        T("selection: edit-mode picking keeps working with X-Ray", XRayTest);
        T("vertex selection goes through the mesh by default, Visible only limits it", SelectThroughTest);
        T("SMALL BOX: a small box inside a big object or face still selects it", SmallBoxTest);
        T("GIMS: create Drawable, collision, light, LODs", Gims);
        T("instances: Alt+D / Clone Options, shared edits, Drawable hierarchy, make unique, undo",
            InstancesTest);
        T("Edit Poly + Unwrap UVW modifiers inside the stack", ModifierEditTest);
        T("scripting API (HTTP) + Python package + MCP server", ApiTest);
        T("sculpt mode: brushes clean a noisy generated mesh", SculptRunbook);
        T("real mouse + keyboard: click select, Tab into Edit Poly, sculpt stroke, Shift smooth, undo",
            RealInputTest);
        T("snaps menu, Shift clone, isolate, eye on selection, walk camera", SnapsCloneIsolateTest);
        T("edit mode Shift + move copies faces / pulls edges, view cube drag", EditShiftCloneTest);
        T("Light tab: scene lights, temperature, sun shadows, face orientation, material click, hub",
            LightsNormalsTest);
        T("GTA check + Fix all", Checker);
        T("MLO room builder", RoomBuilderTest);
        T("room builder: plan picture, size references, materials, skirting + dirt", PlanPhotoTest);
        T("room builder: live 3D while moving / resizing, one undo", PlanLiveTest);
        T("extrude arrow + Adjust Last Operation, cube projection with material", ExtrudeCubeProjTest);
        T("FiveM export (F10)", ExportTest);
        T("IN-GAME content: textured props + MLO resources for the test server", InGameContentTest);
        T("send to my FiveM server + bridge", SendToServerRunbook);
        T("GTA scale: ped button + Auto scale from the name", ScaleToGtaProductionRunbook);
        T("save / open / .bak / recent", SaveOpen);
        T("glb export + re-import", GlbRoundTrip);
        // The real .ydr test joins only when the second argument names a file that exists.
        // File.Exists returns false for a path that is not there.
        if (extraYdr != null && File.Exists(extraYdr))
        {
            T("background import of a real game .ydr", YdrImportTest);
        }
        if (ytyp != null && File.Exists(ytyp))
        {
            T("MLO import from a real .ytyp", () => MloReal(ytyp));
        }
        // Everything in this block needs a game install folder that exists. The tests pass it on
        // through their lambdas.
        if (gtaFolder != null && Directory.Exists(gtaFolder))
        {
            T("game files browser (real install)", () => GameBrowserTest(gtaFolder));
            T("MAP mode: stream Legion Square, place a bench, edit + save .ymap", () => MapModeTest(gtaFolder));
            T("MAP LOOK: the reference view (Tataviam, 13:00)", () => FreshAndMap(gtaFolder));
            T("COMPARE: the reference spots, pictures after 3, 10 and 30 s", () => CompareTest(gtaFolder));
            T("PLAY: walk on the map (ground, steps, walls, jump, swim)", () => PlayTest(gtaFolder));
            T("FLIGHT: the reference flight over Legion Square (filmed from outside), frame times", () => FlightTest(gtaFolder));
            T("MAP ENGINE: the game's map by the map engine, click a model, night", () => EngineTest(gtaFolder));
            // These diagnostic tests are added only when LANDENOR_ST_ONLY names them, on top of
            // needing the game folder; a missing variable counts as an empty string, so they stay
            // out of a normal run.
            if ((Environment.GetEnvironmentVariable("LANDENOR_ST_ONLY") ?? "").Contains("STREAM TEX DIAG"))
                T("STREAM TEX DIAG: the textures of a stream folder", () => StreamTexDiag(gtaFolder));
            if ((Environment.GetEnvironmentVariable("LANDENOR_ST_ONLY") ?? "").Contains("OPEN TEX"))
                T("OPEN TEX: textures of a game map opened for editing", () => OpenMapTexDiag(gtaFolder));
            if ((Environment.GetEnvironmentVariable("LANDENOR_ST_ONLY") ?? "").Contains("CHARACTERS"))
                T("CHARACTERS: peds, animals, animations; navmesh layer", () => CharactersTest(gtaFolder));
            if ((Environment.GetEnvironmentVariable("LANDENOR_ST_ONLY") ?? "").Contains("OCCLUSION"))
                T("OCCLUSION: occluders shown, clicked, moved, resized, deleted, made, saved", () => OcclusionTest(gtaFolder));
            if ((Environment.GetEnvironmentVariable("LANDENOR_ST_ONLY") ?? "").Contains("CAR SPOTS"))
                T("CAR SPOTS: parking spots shown, clicked, moved, saved", () => CarSpotTest(gtaFolder));
            if ((Environment.GetEnvironmentVariable("LANDENOR_ST_ONLY") ?? "").Contains("MAP DRAG"))
                T("MAP DRAG: move and click with reversed depth", () => MapDragDiag(gtaFolder));
            if ((Environment.GetEnvironmentVariable("LANDENOR_ST_ONLY") ?? "").Contains("DECAL FAR"))
                T("DECAL FAR: decals seen from far away", () => DecalFarDiag(gtaFolder));
            if ((Environment.GetEnvironmentVariable("LANDENOR_ST_ONLY") ?? "").Contains("MEMORY DIAG"))
                T("MEMORY DIAG: where the memory goes in MAP mode", MemoryDiag);
            // Unlike the diagnostics above, the tests from here to the end of the block join any
            // run that has a game folder.
            T("MAP image: sun rays and sharpness on and off (pictures, cost)", () => SunRaysTest(gtaFolder));
            T("LIBRARY BUILD: texture library from my own GTA V (every interior)", () => LibraryBuildTest(gtaFolder));
            T("MAP modeling: build on the map, MLO rooms, edit a game model in place", () => MapBuildTest(gtaFolder));
            T("FORGE: weapon and vehicle from a model, game donors", ForgeTest);
            T("PED FORGE: a model becomes a ped (deer + man donors)", () => PedForgeSmoke(gtaFolder));
            // This test needs both the game folder and an existing .ytyp, so it sits inside the
            // game-folder block.
            if (ytyp != null && File.Exists(ytyp))
                T("MLO import with its models taken from the game", MloGameTest);
        }

        // === Solrotix Paint ===
        T("Solrotix Paint: two materials = two texture sets, tools tab", PaintStart);
        T("Solrotix Paint: symmetry stroke, tip, fill, clone, mask painting", PaintStrokes);
        T("Solrotix Paint: folders, smart masks, filters, my smart material", PaintLayersTest);
        T("Solrotix Paint: starter alphas, relief, eyedropper, radial / scatter, new masks and filters", PaintPackTest);
        T("Solrotix Paint: high-poly bake (normal, AO, colour)", PaintBakeTest);
        T("Solrotix Paint: vertex colours, emissive, export (DDS + Sollumz), save / reopen", PaintExportTest);
        T("performance: 1M vertices", Perf);
        T("preferences + hub windows", Windows);
        // These helpers receive T itself, so the tests they add go into the same list after the
        // paint tests. They are filtered like every other test.
        UserFlowTests(T);
        Tools17Tests(T);
        Tutorials(T);

        // LANDENOR_ST_ONLY: run only the tests whose name contains any of the given markers
        string? only = Environment.GetEnvironmentVariable("LANDENOR_ST_ONLY");
        // Setting LANDENOR_ST_ENGINE to "0" turns the map engine setting off for the whole run,
        // before any test body starts.
        if (Environment.GetEnvironmentVariable("LANDENOR_ST_ENGINE") == "0") Settings.MapEngine = false;
        // Tutorial tests run only when LANDENOR_ST_ONLY asks for them by "TUTO" (any case); an
        // empty or unset variable removes them too, so a full run never includes them.
        if (string.IsNullOrEmpty(only) || !only.Contains("TUTO", StringComparison.OrdinalIgnoreCase))
            list.RemoveAll(t => t.Name.StartsWith("TUTO"));

        // The whole value of the variable is matched as one case-sensitive substring of each name.
        // For example, "GIZMO" keeps only "GIZMO: a model whose pivot is far away…". The TUTO
        // check above ignores case, but this filter does not, so "tuto" gets past that check and
        // still needs a lowercase "tuto" in a name.
        if (!string.IsNullOrEmpty(only))
        {
            // Only tests whose name holds the marker survive, so a run filtered by
            // LANDENOR_ST_ONLY keeps just the tests named that way.
            list = list.Where(t => t.Name.Contains(only)).ToList();
            // The filter usually removes the startup test, but the prompt is still open. A
            // recovery step is therefore placed at index 0 so it runs before the tests that were
            // kept.
            list.Insert(0, new StTest { Name = "close the recovery prompt", Body = () => Recovery() });
        }
        return list;

        // Checks that the prompt was shown and takes a picture of it. If the prompt is open, it
        // loads the autosave and points CurrentFile at the original file. It marks the scene as
        // changed and closes the prompt, so the next test sees a restored, unsaved scene.
        IEnumerable<object> Recovery()
        {
            Expect(recoveryOpen, "recovery prompt shown at startup");
            yield return Shot("recovery_prompt");
            if (recoveryOpen)
            {
                OpenFile(recovery.Autosave);
                // CurrentFile names the original file rather than the autosave that was just
                // opened, so the restored scene is treated as that file.
                CurrentFile = recovery.Original;
                Dirty = true;
                recoveryOpen = false;
                Expect(Scene.Objects.Count > 0, $"autosave restored ({Scene.Objects.Count} objects)");
            }
            // A few frames let the closed prompt and the loaded scene reach the screen before the
            // next test.
            yield return Frames(5);
        }

        // Four primitives are made, but only box, sphere and cylinder are checked for being
        // closed; the room is only counted.
        IEnumerable<object> PrimitivesTest()
        {
            Fresh();
            SceneObject box = Prim(CreateKind.Box, new Vector3(0, 0, 0));
            SceneObject sphere = Prim(CreateKind.Sphere, new Vector3(4, 0, 0));
            SceneObject cyl = Prim(CreateKind.Cylinder, new Vector3(-4, 0, 0));
            Prim(CreateKind.Room, new Vector3(0, 8, 0));
            Expect(Scene.Objects.Count == 4, $"4 objects ({Scene.Objects.Count})");
            Expect(box.Mesh.IsClosedManifold(out _) && sphere.Mesh.IsClosedManifold(out _) && cyl.Mesh.IsClosedManifold(out _),
                "box / sphere / cylinder closed");
            FrameAll();
            yield return Frames(3);
            yield return Shot("primitives");
            // Index 3 is the view that the "perspective_max" shot is taken from. It is maximized
            // and framed on its own.
            Maximized = true; ActiveViewport = 3;
            FrameAll(Viewports[3]);
            yield return Frames(3);
            yield return Shot("perspective_max");
        }

        IEnumerable<object> Chamfer()
        {
            Fresh();
            SceneObject box = Prim(CreateKind.Box, Vector3.Zero);
            SelectOnly(box); SetLevel(SubObject.Edge);
            // ToList takes a copy of the edges first, so the selection set is filled from a fixed
            // list.
            foreach (EdgeKey k in box.Mesh.AllEdges().ToList()) SubSel(box).Edges.Add(k);
            yield return Frames(2);
            yield return Shot("edges_selected");
            int before = box.Mesh.Faces.Count;
            // DoMesh passes in the object, its mesh and its sub-selection. The edge selection is
            // cleared afterwards, so no keys from the mesh before the chamfer stay selected.
            DoMesh("Chamfer", (o, m, s) =>
            {
                MeshOps.ChamferEdges(m, s.Edges.ToList(), 0.1f);
                s.Edges.Clear();
            });
            // Worked count: a box has 6 faces, 12 edges and 8 corners. Chamfering every edge keeps
            // the 6 faces (made smaller), adds one face per edge (12) and one per corner (8): 6 +
            // 12 + 8 = 26.
            Expect(box.Mesh.Faces.Count == 26, $"chamfer all edges of a box: {before} -> {box.Mesh.Faces.Count} faces (26 expected)");
            Expect(box.Mesh.IsClosedManifold(out string err), "still closed " + err);
            FrameAll();
            yield return Frames(2);
            yield return Shot("chamfer");

            // the same through the Ctrl+B modal
            EdgeKey e = box.Mesh.AllEdges().First();
            // One edge must be selected, or the modal may refuse to start. started and st0 record
            // the state right after BeginModal for the failure message.
            SubSel(box).Edges.Add(e);
            BeginModal(ModalKind.Chamfer);
            bool started = ModalActive;
            string st0 = status;
            yield return Frames(3);
            Expect(ModalActive, $"Ctrl+B modal started (right after: {started}, level {Level}, edges {SubSel(box).Edges.Count}, status '{st0}' / '{status}')");
            CancelModal();
            // Cancelling must leave the count at the 26 from the first chamfer, which shows the
            // modal changed nothing.
            Expect(!ModalActive && box.Mesh.Faces.Count == 26, "modal cancelled, mesh unchanged");
            SetLevel(SubObject.None);
        }

        IEnumerable<object> BridgeTest()
        {
            Fresh();
            PolyMesh two = Primitives_Two();
            SceneObject o = AddObject("two_boxes", two, Vector3.Zero);
            SelectOnly(o); SetLevel(SubObject.Polygon);
            // Picks the top face of the lower box: its centre is at Z = 1 and its normal points up
            // (+Z).
            int f1 = Enumerable.First(Enumerable.Range(0, two.Faces.Count),
                i => MathF.Abs(two.FaceCenter(i).Z - 1f) < 0.001f && two.FaceNormal(i).Z > 0.9f);
            // Picks the bottom face of the upper box: its centre is at Z = 3 and its normal points
            // down (−Z). The two faces face each other across the gap.
            int f2 = Enumerable.First(Enumerable.Range(0, two.Faces.Count),
                i => MathF.Abs(two.FaceCenter(i).Z - 3f) < 0.001f && two.FaceNormal(i).Z < -0.9f);
            SubSel(o).Faces.Add(f1); SubSel(o).Faces.Add(f2);
            yield return Frames(2);
            yield return Shot("bridge_before");
            Bridge();
            // Two boxes have 12 faces. The bridge removes the 2 selected faces and adds 4 side
            // faces joining their edges: 12 − 2 + 4 = 14, all in one closed piece.
            Expect(o.Mesh.IsClosedManifold(out string err) && o.Mesh.Faces.Count == 14,
                $"bridged into one closed piece: {o.Mesh.Faces.Count} faces {err}");
            FrameAll();
            yield return Frames(2);
            yield return Shot("bridge_after");
            SetLevel(SubObject.None);
        }

        // Joins two identical boxes into one mesh, the second moved 3 units along Z. The result is
        // two separate pieces with a gap, which is the layout BridgeTest searches for.
        static PolyMesh Primitives_Two()
        {
            PolyMesh a = Primitives.Box(1, 1, 1, 1, 1, 1);
            PolyMesh b = Primitives.Box(1, 1, 1, 1, 1, 1);
            b.Transform(Matrix4x4.CreateTranslation(0, 0, 3));
            a.Append(b);
            return a;
        }

        IEnumerable<object> BooleanTest()
        {
            Fresh();
            SceneObject cutter = Prim(CreateKind.Sphere, new Vector3(1, 1, 1.4f));
            SceneObject box = Prim(CreateKind.Box, Vector3.Zero);
            // Both objects are selected, the cutter first. After the subtraction the check expects
            // the cutter to be hidden, not deleted.
            SelectOnly(cutter, box);
            int f0 = box.Mesh.Faces.Count;
            int v0 = box.Version;
            Boolean(Csg.Op.Subtract);
            // The box is looked up again by its Id, so the checks read whatever object the scene
            // now holds under that Id.
            SceneObject after = Scene.Find(box.Id);
            Expect(after.Mesh.Faces.Count > f0 && Scene.Find(cutter.Id).Hidden,
                $"subtract: {f0} -> {after.Mesh.Faces.Count} faces, cutter hidden");
            Expect(after.Mesh.IsClosedManifold(out string err), "result closed " + err);
            FrameAll();
            yield return Frames(2);
            yield return Shot("boolean_subtract");
            DoUndo();
            // A single undo must bring back both the face count and the cutter's visibility, so
            // the subtraction is one undo step.
            Expect(Scene.Find(box.Id).Mesh.Faces.Count == f0 && !Scene.Find(cutter.Id).Hidden, "undo restores the box and shows the cutter");
            DoRedo();
            Expect(Scene.Find(box.Id).Mesh.Faces.Count == after.Mesh.Faces.Count, "redo");
            yield return Frames(2);
        }

        IEnumerable<object> ScaleBoxTest()
        {
            // The box with side handles and corner handles. Dragging one sizes the selection from the
            // opposite side, so the sides that were not dragged stay where they were.
            Fresh();
            // Turned on for the posted mouse and key messages below, and turned off again at the
            // end of the test.
            ImGuiBackend.SyntheticInput = true;
            SceneObject box = Prim(CreateKind.Box, Vector3.Zero);
            SelectOnly(box);
            Tool = Tool.Scale;
            ScaleCage = true;

            Viewport vp = Viewports[ActiveViewport];
            FrameSelection(vp);
            yield return Frames(6);

            Expect(SelectionCage(out CageBox b0), "the box is around the selection");
            Vector3 size0 = b0.Half * 2f;
            // min0 is the X position of the −X side of the box. After the +X side is dragged it
            // must not move.
            float min0 = Vector3.Dot(b0.Point(new Vector3(-1, 0, 0)), Vector3.UnitX);
            Vector3 sideHandle = new(1, 0, 0);
            int sh = Array.IndexOf(CageDirs, sideHandle);
            Vector2 p0 = ScreenOf(vp, b0.Point(CageDirs[sh]));
            // The target is half the box width further along +X, which would ideally give 1.5
            // times the width. The check below accepts anything above 1.3 times.
            Vector2 p1 = ScreenOf(vp, b0.Point(CageDirs[sh]) + Vector3.UnitX * size0.X * 0.5f);
            foreach (object f in MouseTo(p0)) yield return f;
            yield return Frames(2);
            Expect(cageHover == sh, $"the mouse is on the +X side handle (hover {cageHover})");
            // The last argument is the wParam flags, where 1 marks the left button as held. The
            // same flags are passed to MouseTo while dragging.
            PostMouse(0x0201, p0, 1);   // WM_LBUTTONDOWN
            yield return Frames(3);
            foreach (object f in MouseTo(p1, 10, 1)) yield return f;
            yield return Shot("scale_box_side");
            PostMouse(0x0202, p1, 0);   // WM_LBUTTONUP
            yield return Frames(4);
            // The object is fetched again by Id after the drag so the following steps use the
            // current one.
            box = Scene.Find(box.Id);
            SelectionCage(out CageBox b1);
            Vector3 size1 = b1.Half * 2f;
            float min1 = Vector3.Dot(b1.Point(new Vector3(-1, 0, 0)), Vector3.UnitX);
            Expect(size1.X > size0.X * 1.3f && MathF.Abs(size1.Y - size0.Y) < 0.001f && MathF.Abs(size1.Z - size0.Z) < 0.001f,
                $"side handle: only X grows ({size0.X:0.00} -> {size1.X:0.00}, Y {size1.Y:0.00}, Z {size1.Z:0.00})");
            Expect(MathF.Abs(min1 - min0) < 0.001f, $"the opposite side stays where it was ({min0:0.000} / {min1:0.000})");
            // Undo returns the box to its first size, so the corner test starts from the same box.
            DoUndo();
            yield return Frames(3);

            // a corner handle: Shift keeps the proportions
            box = Scene.Find(box.Id);
            SelectionCage(out CageBox b);
            CageBox bc = b;
            size0 = bc.Half * 2f;
            Vector3 cornerHandle = new(1, -1, 1);
            int ch = Array.IndexOf(CageDirs, cornerHandle);
            p0 = ScreenOf(vp, bc.Point(CageDirs[ch]));
            // The drag moves along the corner's own diagonal, scaled by the box width times
            // PlayStepDown.
            p1 = ScreenOf(vp, bc.Point(CageDirs[ch]) + Vector3.Normalize(cornerHandle) * size0.X * PlayStepDown);
            foreach (object f in MouseTo(p0)) yield return f;
            yield return Frames(2);
            Expect(cageHover >= 0, $"a corner handle under the mouse ({cageHover})");
            // Shift is posted as pressed before the button goes down and released only after it is
            // up. The mouse messages carry MK_SHIFT too, so the whole drag sees Shift held.
            PostKey((Keys)VK_SHIFT, true);
            yield return Frames(2);
            PostMouse(0x0201, p0, MK_SHIFT | 1);
            yield return Frames(3);
            foreach (object f in MouseTo(p1, 10, MK_SHIFT | 1)) yield return f;
            PostMouse(0x0202, p1, MK_SHIFT);
            yield return Frames(4);
            PostKey((Keys)VK_SHIFT, false);
            yield return Frames(2);
            SelectionCage(out CageBox b2);
            Vector3 size2 = b2.Half * 2f;
            Vector3 ratio = size2 / size0;
            // Keeping proportions means all three size ratios agree within 0.02, while X grows by
            // more than 15%.
            Expect(ratio.X > 1.15f && MathF.Abs(ratio.X - ratio.Y) < 0.02f && MathF.Abs(ratio.X - ratio.Z) < 0.02f,
                $"corner + Shift keeps the proportions ({ratio.X:0.00} {ratio.Y:0.00} {ratio.Z:0.00})");
            DoUndo();
            yield return Frames(3);

            // edit mode: the box is around the selected polygon
            box = Scene.Find(box.Id);
            SetLevel(SubObject.Polygon);
            SubSel(box).Clear();
            // FaceToward picks the polygon facing +Z. The box around a single flat face has almost
            // no depth, which is what the Half.Z check tests.
            SubSel(box).Faces.Add(FaceToward(box, Vector3.UnitZ));
            yield return Frames(4);
            Expect(SelectionCage(out CageBox b3) && b3.Half.Z < 0.0001f, "edit mode: the box is around the selected polygon");
            size0 = b3.Half * 2f;
            // Uses the same +X side handle index (sh) as in object mode, with the drag again half
            // the width outward.
            p0 = ScreenOf(vp, b3.Point(CageDirs[sh]));
            p1 = ScreenOf(vp, b3.Point(CageDirs[sh]) + Vector3.UnitX * size0.X * 0.5f);
            foreach (object f in MouseTo(p0)) yield return f;
            yield return Frames(2);
            PostMouse(0x0201, p0, 1);
            yield return Frames(3);
            foreach (object f in MouseTo(p1, 10, 1)) yield return f;
            PostMouse(0x0202, p1, 0);
            yield return Frames(4);
            SelectionCage(out CageBox bp);
            Vector3 sizep = bp.Half * 2f;
            Expect(sizep.X > size0.X * 1.3f && MathF.Abs(sizep.Y - size0.Y) < 0.001f,
                $"edit mode: the top polygon is stretched in X ({size0.X:0.00} -> {sizep.X:0.00})");
            yield return Shot("scale_box_edit");
            // Undo, the return to object level, the Move tool and switching synthetic input off
            // restore the editor state that later tests expect.
            DoUndo();
            SetLevel(SubObject.None);
            Tool = Tool.Move;
            ImGuiBackend.SyntheticInput = false;
            yield return Frames(2);
        }
    }

    /// <summary>
    /// Casts a ray from the camera through a point given in the view's own pixels. It picks the
    /// object's faces twice: once as usual, and once with an extra true argument. It reports each
    /// hit face and its view depth, or NaN when nothing was hit.
    /// </summary>
    string MeshOpsHits(Viewport vp, SceneObject o, Vector2 local)
    {
        Ray ray = vp.Camera.ScreenRay(local.X, local.Y, vp.W, vp.H);
        // The ray is passed by ref, and both picks use that same ray variable.
        PickHit? front = Picking.PickFace(o, ref ray, false);
        PickHit? over = Picking.PickFace(o, ref ray, false, true);
        return $"hit both sides f{front?.Face} d{(front != null ? ViewDepth(vp, front.Value.Point) : float.NaN):0.000}, drawn side f{over?.Face} d{(over != null ? ViewDepth(vp, over.Value.Point) : float.NaN):0.000}";
    }
}
