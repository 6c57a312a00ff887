/*
 * Scripted editor tests, each an iterator that yields frame waits, screenshots and synthetic mouse
 * or key steps for its caller to play out one frame at a time, and reports results through Expect
 * and Note. They cover painting terrain layers, running C# scripts, the update check, download and
 * install, and the eye buttons that hide and show outliner rows. The tests share editor state such
 * as paintMode, terrainPaintLayer, brush, updateAvail, updateState and tutRects. Tests that click
 * or drag turn ImGuiBackend.SyntheticInput on first, and every path that reaches their end turns
 * it off again. After an edit or undo they look objects up again by Id instead of reusing the
 * earlier reference.
 */
using System.Numerics;
using System.Text.Json.Nodes;
using System.Windows.Forms;
using ImGuiNET;
using WelreTo.Core.Gta;
using WelreTo.Core.Mesh;
using WelreTo.Core.Scenes;
using WelreTo.Rendering;
using WelreTo.UI;

namespace WelreTo.Editor;

public sealed partial class EditorApp
{
    /// <summary>
    /// Makes a plane into a 4-layer terrain, paints one stroke with layer index 2 along y = 0 from
    /// x = -3 to x = 3, checks vertex colour 1 along that line, then checks undo and the F key
    /// while painting. Layer indices count from zero, so index 2 is texture 3, and the test expects
    /// it to show as green in Col1.
    /// </summary>
    private IEnumerable<object> TerrainLayerTest()
    {
        // a plane made into a 4-layer terrain, then painted with its third texture
        Fresh();
        // Clears paint, sculpt, isolation and navigation state left from an earlier test, and
        // maximises viewport 3 so that every screen position comes from that one viewport.
        paintMode = false;
        SculptMode = false;
        EndIsolate();
        Maximized = true;
        ActiveViewport = 3;
        nav = NavMode.None;
        yield return Frames(3);
        var vp = Viewports[ActiveViewport];
        vp.Camera.Ortho = false;
        vp.Shading = ShadingMode.Shaded;
        ImGuiBackend.SyntheticInput = true;

        var ground = Prim(CreateKind.Plane, Vector3.Zero);
        ground.Name = "terrain";
        // Do records the mesh swap as an undo step named "ground". The plane is a dense grid, so a
        // narrow stroke still covers many corners.
        Do("ground", () => { ground.Mesh = Primitives.Plane(10, 10, 40, 40); ground.Touch(); });
        SelectOnly(ground);
        yield return Frames(2);

        MakeTerrainMaterial(ground);
        yield return Frames(2);
        var tm0 = TerrainMaterialOf(ground);
        Expect(tm0 != null && tm0.Shader.Contains("4lyr"),
            $"the material became a 4-layer terrain ({tm0?.Shader})");

        // The radius is set before paint starts, and the note below logs whatever radius
        // StartTerrainPaint leaves behind.
        brush.Radius = 0.08f;
        StartTerrainPaint(ground);
        yield return Frames(4);
        Note($"brush after PAINT TERRAIN LAYERS: {brush.Radius:0.00} m");
        Expect(paintMode && terrainPaintLayer == 1, "PAINT TERRAIN LAYERS turns paint mode on with texture 2");

        // paint texture 3 across the middle of the 4-layer terrain
        terrainPaintLayer = 2;
        // A pitch of 1.45 rad looks almost straight down, so the straight screen line from a to b
        // stays on the y = 0 strip of the plane.
        vp.Camera.Yaw = 0; vp.Camera.Pitch = 1.45f;
        vp.Camera.Frame(new Vector3(-5, -5, -0.5f), new Vector3(5, 5, 0.5f));
        yield return Frames(6);
        var a = ScreenOf(vp, new Vector3(-3, 0, 0));
        var b = ScreenOf(vp, new Vector3(3, 0, 0));
        // The mouse first moves to the stroke start, so that the hover hit is computed before the
        // button goes down. The following note logs that hover state for diagnosis.
        foreach (var f in MouseTo(a, 8)) yield return f;
        yield return Frames(3);
        Note($"before the stroke: hover hit {paintHover.hit}, paint doc {ground.Paint != null}, level {Level}, current {Current?.Name}, tool {paintTool}, layer {terrainPaintLayer}, radius {brush.Radius:0.00}");
        foreach (var f in DragTo(a, b, 30)) yield return f;
        yield return Frames(6);

        ground = Scene.Find(ground.Id);
        // The middle face is used only for the log line.
        var ff = ground.Mesh.Faces[ground.Mesh.Faces.Count / 2];
        Note($"after: undo step '{Undo.UndoName}', faces with colour 1: {ground.Mesh.Faces.Count(f => f.Col1 != null)}, centre face col1 {(ff.Col1 != null ? ff.Col1[0].ToString() : "null")}, col0 {ff.Col[0]}");
        var mm = Scene.Material(ff.MatId);
        Note($"material of the faces: {mm.Name} shader {mm.Shader}, same as the terrain one {ReferenceEquals(mm, TerrainMaterialOf(ground))}");

        // A corner within 0.3 of y = 0 and within 2.5 of x = 0 counts as green if its colour 1 has
        // green above 0.8 and blue below 0.2. The 2.5 limit stays inside the stroke ends at ±3. A
        // corner with |y| > 3 counts as outside if its green is above 0.2. Faces with no Col1 read
        // as zero, so they never count as green. For example, a corner at (1, 0.25) whose Col1 is
        // (0, 1, 0, 1) adds one to green.
        int green = 0, outside = 0;
        foreach (var f in ground.Mesh.Faces)
            for (int k = 0; k < f.V.Length; k++)
            {
                var w = ground.Mesh.Verts[f.V[k]];
                bool onStroke = MathF.Abs(w.Y) < 0.3f && MathF.Abs(w.X) < 2.5f;
                bool far = MathF.Abs(w.Y) > 3f;             // well away from the line
                var c = f.Col1 != null ? f.Col1[k] : Vector4.Zero;
                if (onStroke && c.Y > 0.8f && c.Z < 0.2f) green++;
                if (far && c.Y > 0.2f) outside++;
            }
        Note($"vertex colour 1: {green} green corners on the stroke, {outside} touched far from it");
        Expect(green > 20, $"the stroke paints texture 3 (vertex colour 1 green) along the line ({green})");
        Expect(outside == 0, $"nothing painted far from the stroke ({outside})");
        yield return Shot("terrain_painted");

        // Paint mode is turned off so the screenshot in vertex-colour shading shows the colours
        // without the brush, and shading is then set back to Shaded.
        paintMode = false;
        yield return Frames(4);
        vp.Shading = ShadingMode.VertexColour;
        yield return Frames(4);
        yield return Shot("terrain_vertex_colour_view");
        vp.Shading = ShadingMode.Shaded;

        // Ctrl+Z takes the stroke back
        paintMode = true;
        yield return Frames(2);
        DoUndo();
        yield return Frames(4);
        ground = Scene.Find(ground.Id);
        int green2 = ground.Mesh.Faces.Sum(f => f.Col1?.Count(c => c.Y > 0.8f) ?? 0);
        Note($"after Ctrl+Z: {green2} green corners");

        // F frames the object being painted
        vp.Camera.Frame(new Vector3(40, 40, 0), new Vector3(42, 42, 1));
        yield return Frames(3);
        var far0 = vp.Camera.Target;
        // The key goes down, frames pass, and then it goes up, so the key is seen as held for at
        // least one frame.
        PostKey(Keys.F, true); yield return Frames(2); PostKey(Keys.F, false);
        yield return Frames(4);
        Expect(paintMode && terrainPaintLayer >= 0 && paintTool == PaintTool.VertexColour
            && Vector3.Distance(vp.Camera.Target, Vector3.Zero) < 2
            && Vector3.Distance(far0, Vector3.Zero) > NodeRow,
            $"F while painting the 4 layers frames the object (view on {vp.Camera.Target.X:0.0}, {vp.Camera.Target.Y:0.0}, {vp.Camera.Target.Z:0.0}), " +
            $"the terrain brush stays ({paintTool}, layer {terrainPaintLayer})");
        // Leaves paint mode off and no terrain layer chosen, so the next test starts outside
        // terrain painting.
        paintMode = false; terrainPaintLayer = -1;
        ImGuiBackend.SyntheticInput = false;
    }

    /// <summary>
    /// RunCSharp returns a ScriptRun whose Result holds the script's last expression as text. The
    /// first script adds three scene objects: a box, the room and the light; the material is not
    /// one of them. A box has 6 faces, so the expected result is "6".
    /// </summary>
    private IEnumerable<object> ScriptTest()
    {
        // --- a script builds a room, lights and a prop like the UI would
        Fresh();
        int n0 = Scene.Objects.Count;
        var r = RunCSharp("""

            var floor = Create("box", new Vector3(0, 0, 0), "room_floor");
            var m = Primitives.Box(6, 4, 3);
            MeshOps.FlipAll(m);                       // a room: normals inward
            var room = Add("room_01", m, new Vector3(10, 0, 0));
            var mat = NewMaterial("wall_paint", "solrotix_wall_01");
            SetMaterial(room, mat);
            var light = AddLight("spot", new Vector3(10, 0, 2.5f));
            Select(room, floor);
            print("objects", scene.Objects.Count, "room faces", room.Mesh.Faces.Count);
            room.Mesh.Faces.Count
            """);
        Note($"run: ok {r.Ok}, {r.Ms} ms, out '{r.Output?.Trim()}', result {r.Result}, error {r.Error}");
        Expect(r.Ok && r.Result == "6" && Scene.Objects.Count == n0 + 3,
            $"a script builds a box, a room (flipped), a material and a spot light ({Scene.Objects.Count - n0} new)");
        var room = Scene.Objects.FirstOrDefault(o => o.Name.StartsWith("room_01"));
        Expect(room != null && Scene.Material(room.Mesh.Faces[0].MatId)?.Name == "wall_paint",
            "the room got its material");
        Expect(Scene.Objects.Any(o => o.GtaType == GtaObjectType.Light && o.Gta.Light?.Kind == GtaLightKind.Spot),
            "a spot light was added");
        Expect(r.Output.Contains("objects"), "print() comes back in the output");

        // --- reaching the editor's own members
        var g = RunCSharp("Invoke(\"SetStatus\", \"hello from a script\"); (string)Get(\"status\")");
        Expect(g.Ok && g.Result == "hello from a script", $"Invoke / Get reach private members ({g.Result} {g.Error})");

        // --- errors are shown, not thrown
        int n1 = Scene.Objects.Count;
        // Neither error may throw into the test. The compile error must be reported with a
        // "Compile error" prefix, and the runtime error from reading Name on a missing object must
        // report NullReference. The object count must stay at n1.
        var bad = RunCSharp("var x = ;");
        Expect(!bad.Ok && bad.Error.StartsWith("Compile error"), "a compile error is reported (" + bad.Error?.Split('\n')[0] + ")");
        var run = RunCSharp("Find(\"nothing_here\").Name");
        Expect(!run.Ok && run.Error.Contains("NullReference"), "a runtime error is reported (" + run.Error?.Split('\n')[0] + ")");
        Expect(Scene.Objects.Count == n1, "errors leave the scene as it was");

        // --- undo takes a whole script back in one step
        DoUndo(); DoUndo();
        yield return Frames(2);
        Note($"after 2 undos: {Scene.Objects.Count} objects (started with {n0})");
        Expect(Scene.Objects.Count == n0, $"Ctrl+Z removes what a script made in one step ({Scene.Objects.Count} vs {n0})");

        // --- api: script.run_cs, and 200 boxes from one script
        var via = Api.CallLocal("script.run_cs", new JsonObject { ["code"] = "Create(\"sphere\", new Vector3(0,5,0), \"ball\"); scene.Objects.Count" }) as ScriptRun;
        Expect(via != null && via.Ok && Scene.Objects.Any(o => o.Name.StartsWith("ball")), $"script.run_cs through the API works ({via?.Result} {via?.Error})");
        // The crates go in rows of 20: crate i sits at (i % 20, i / 20, 0), so crate 45 lands at
        // (5, 2, 0). The run must report under 3000 ms.
        var slow = RunCSharp("for (int i = 0; i < 200; i++) Add(\"crate_\" + i, Primitives.Box(0.5f, 0.5f, 0.5f), new Vector3(i % 20, i / 20, 0)); scene.Objects.Count");
        Note($"200 boxes: {slow.Ms} ms, ok {slow.Ok}");
        Expect(slow.Ok && slow.Ms < 3000, $"200 boxes in {slow.Ms} ms");

        FrameAll(null); yield return Frames(4); yield return Shot("script");
    }

    // --- the update check: compare versions; offer the download; check the installed copy
    private IEnumerable<object> UpdateUiTest()
    {
        // These checks pin a numeric, part-by-part comparison: 10 beats 9, a missing part equals
        // zero, so "1.1" equals "1.1.0", and a leading "v" is ignored.
        Expect(CompareVersions("1.10.0", "1.9.3") > 0 && CompareVersions("1.1.0", "1.1") == 0
            && CompareVersions("v1.2.0", "1.1.9") > 0 && CompareVersions("1.0.0", "1.1.0") < 0,
            "versions compare by number (1.10 > 1.9, 1.1 = 1.1.0)");

        // the bar: the button and the window, shown for a version there is
        updateAvail = new UpdateInfo { Version = "99.0.0", Setup = "https://example.invalid/setup.exe", Size = 55_000_000,
                                       Notes = "Test notes: new tools." };
        updateState = null;
        // The button's rectangle is removed from tutRects, so its return proves the button was
        // drawn again during the frames that follow.
        tutRects.Remove("update_btn");
        yield return Frames(3);
        Expect(tutRects.ContainsKey("update_btn"), "a newer version shows the green Update button in the menu bar");

        ImGuiBackend.SyntheticInput = true;
        // TutCentre gives the centre of the rectangle recorded under a key, and ClickAt clicks
        // there through synthetic input.
        foreach (var f in ClickAt(TutCentre("update_btn"))) yield return f;
        yield return Frames(3);
        yield return Shot("update_window");
        Expect(ImGui.IsPopupOpen("Update Landenor", ImGuiPopupFlags.AnyPopup), "a click opens the update window");
        foreach (var f in ClickAt(TutCentre("upd_later"))) yield return f;
        yield return Frames(3);
        Expect(!ImGui.IsPopupOpen("Update Landenor", ImGuiPopupFlags.AnyPopup), "Later closes it");

        // Clearing the offer hides the button again before the install-directory check.
        updateAvail = null; yield return Frames(3);
        Expect(!InstalledDirLooksWrong(), "an unzipped copy is not taken for an installed one");
        ImGuiBackend.SyntheticInput = false;
    }

    // the real download and the real install, from the feed named in LANDENOR_UPDATE_FEED
    private IEnumerable<object> UpdateE2E()
    {
        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("LANDENOR_UPDATE_FEED")))
        { Note("no test feed: skipped"); yield break; }
        Note("installed in: " + (InstalledDir() ?? "(not an installed copy)"));

        Dirty = false;
        CheckUpdates(true);
        // Waits, with a limit of 30, until the check finishes with no state or ends in an error.
        yield return Until(() => updateState == null || updateState.StartsWith("error"), 30);
        bool offered = updateAvail != null;
        Expect(offered, $"the feed offers a newer version ({updateAvail?.Version}, state {updateState})");
        if (updateAvail == null) yield break;
        yield return Shot("e2e_offer");

        // the download, and its hash checked against the feed
        updateInstallWhenReady = false;           // only fetch; the install is started below
        DownloadUpdate();
        // The download gets a much larger limit of 300 and stops waiting on either "ready" or an
        // error state.
        yield return Until(() => updateState == "ready" || (updateState?.StartsWith("error") ?? false), 300);
        Expect(updateState == "ready", $"downloaded and checksum ok ({updateState}, {updateFile})");
        if (updateState != "ready") yield break;

        // the install: this copy exits, the new one starts
        Note("installing and restarting now");
        InstallUpdate();
        yield return Frames(30);
    }

    /// <summary>
    /// Gives true only when an install directory is found and it lacks the uninstaller. A null
    /// directory, as for an unzipped copy, gives false.
    /// </summary>
    private static bool InstalledDirLooksWrong()
        => InstalledDir() is { } d && !File.Exists(Path.Combine(d, "Uninstall Landenor.exe"));

    /// <summary>
    /// Checks the eye button on outliner rows: on a selected mesh, in edit mode, on a Drawable node
    /// together with its child mesh, on a multi-selection, by dragging across several eyes, and
    /// together with isolate and Unhide All.
    /// </summary>
    private IEnumerable<object> EyeRowTest()
    {
        Fresh(); paintMode = false; SculptMode = false;
        ImGuiBackend.SyntheticInput = true;

        // a game mesh under its Drawable game node
        var mesh = Prim(CreateKind.Box, new Vector3(0, 0, 0)); mesh.Name = "room_18_high";
        SelectOnly(mesh);
        // CreateDrawable puts the selected mesh under a new Drawable node, which Scene.Parent then
        // returns.
        CreateDrawable();
        yield return Frames(4);
        mesh = Scene.Find(mesh.Id)!;
        var node = Scene.Parent(mesh);
        Note($"node {node?.Name} ({node?.GtaType}), child {mesh.Name}");

        // --- the eye on the selected game mesh hides it, and the selection stays ---
        SelectOnly(mesh);
        yield return Frames(4);
        // Each row's eye button is recorded in tutRects under "eye:" plus the object Id.
        foreach (var f in ClickAt(TutCentre("eye:" + mesh.Id))) yield return f;
        yield return Frames(3);
        mesh = Scene.Find(mesh.Id)!;
        Expect(mesh.Hidden && Selected.Count == 1,
            $"eye on the selected game mesh hides it, it stays selected (hidden {mesh.Hidden}, selected {Selected.Count})");
        yield return Shot("eye_hidden");

        // --- and it works back: a second click on the eye shows it again ---
        foreach (var f in ClickAt(TutCentre("eye:" + mesh.Id))) yield return f;
        yield return Frames(3);
        mesh = Scene.Find(mesh.Id)!;
        Expect(!mesh.Hidden, "a second click shows it again");

        // --- in edit mode too: hiding goes back to object level ---
        SelectOnly(mesh);
        // The mesh is put into edge level first, so that the check can show that hiding it returns
        // the editor to object level.
        SetLevel(SubObject.Edge);
        yield return Frames(4);
        foreach (var f in ClickAt(TutCentre("eye:" + mesh.Id))) yield return f;
        yield return Frames(3);
        mesh = Scene.Find(mesh.Id)!;
        Expect(mesh.Hidden && Level == SubObject.Object,
            $"in edit mode too: hidden, edit mode left (hidden {mesh.Hidden}, level {Level})");
        yield return Shot("eye_hidden_edit");

        // --- the eye on the selected Drawable row hides it and its meshes ---
        SetLevel(SubObject.Object);
        mesh.Hidden = false;
        // The Drawable node is selected alone. Hiding it must also hide the child mesh, even
        // though the mesh itself is not selected.
        SelectOnly(node);
        yield return Frames(4);
        foreach (var f in ClickAt(TutCentre("eye:" + node.Id))) yield return f;
        yield return Frames(3);
        mesh = Scene.Find(mesh.Id)!;
        Expect(Scene.Find(node.Id)!.Hidden && mesh.Hidden,
            $"eye on the selected Drawable hides it and its meshes (node {Scene.Find(node.Id)!.Hidden}, mesh {mesh.Hidden})");

        // --- with three rows selected, the eye on one of them hides all three ---
        foreach (var o in Scene.Objects.ToArray()) o.Hidden = false;
        var three = new List<SceneObject>();
        for (int i = 0; i < 3; i++)
        {
            var b = Prim(CreateKind.Box, new Vector3(4 + i * 3, 0, 0)); b.Name = "piece_" + i;
            three.Add(b);
        }
        SelectOnly(three.ToArray());
        yield return Frames(4);
        foreach (var f in ClickAt(TutCentre("eye:" + three[0].Id))) yield return f;
        yield return Frames(3);
        Expect(three.All(o => Scene.Find(o.Id)!.Hidden), "eye on one of 3 selected rows hides all 3");
        foreach (var f in ClickAt(TutCentre("eye:" + three[0].Id))) yield return f;
        yield return Frames(3);
        Expect(three.All(o => !Scene.Find(o.Id)!.Hidden), "and a second click shows all 3 again");

        // --- sliding down the eyes hides each row passed ---
        SelectNone();
        yield return Frames(3);
        foreach (var f in DragTo(TutCentre("eye:" + three[0].Id), TutCentre("eye:" + three[2].Id), 20)) yield return f;
        yield return Frames(3);
        Expect(three.All(o => Scene.Find(o.Id)!.Hidden), $"sliding down the eyes hides each row passed ({three.Count(o => Scene.Find(o.Id)!.Hidden)}/3)");
        yield return Shot("eye_slide");
        foreach (var f in DragTo(TutCentre("eye:" + three[2].Id), TutCentre("eye:" + three[0].Id), 20)) yield return f;
        yield return Frames(3);
        Expect(three.All(o => !Scene.Find(o.Id)!.Hidden), "sliding back up shows them again");

        // --- isolate and unhide work on objects too ---
        foreach (var o in Scene.Objects.ToArray()) o.Hidden = false;
        SelectOnly(three[0]);
        // IsolateSelection sets the isolated flag and hides the other objects. Unhide All must
        // clear both.
        IsolateSelection(true);
        yield return Frames(2);
        Expect(isolated && Scene.Find(three[1].Id)!.Hidden, "isolate hides the others");
        UnhideAll();
        yield return Frames(2);
        Expect(!isolated && Scene.Objects.All(o => !o.Hidden), "Unhide All shows everything and ends the isolation");

        var vp = Viewports[ActiveViewport];
        // Clicks in the lower middle of the active viewport and then clears the selection, so the
        // next test starts with nothing selected.
        foreach (var f in ClickAt(new Vector2(vp.X + vp.W * 0.5f, vp.Y + vp.H * 0.85f))) yield return f;
        SelectNone();
        yield return Frames(3);
        ImGuiBackend.SyntheticInput = false;
    }
}
