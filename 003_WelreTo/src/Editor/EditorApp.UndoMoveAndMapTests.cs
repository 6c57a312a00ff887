/*
 * Self-test routines for the editor, written as iterators that yield waits (Frames, Until, Settle)
 * and screenshots (Shot) between steps of synthetic input. UndoMoveTest drags a box along the move
 * gizmo's X handle and presses Ctrl+Z. It then checks that paint mode undoes a newer model move
 * before a paint stroke, and finally repeats the move and undo on a streamed map object. TripoDiag
 * reports on recent .glb files and imports the newest into the view. MapTerrainTest visits two
 * world spots and lists untextured materials. OwnMapPath wraps other test bodies and restores the
 * map-engine setting when they end.
 */
using System.IO.Compression;
using WelreTo.Core.Gta;
using WelreTo.Core.Gta.Game;
using WelreTo.Core.Gta.Map;
using WelreTo.Core.IO;
using WelreTo.Core.Mesh;
using WelreTo.Core.Scenes;
using WelreTo.Core.Paint;
using WelreTo.Rendering;
using WelreTo.UI;
using System.Text.Json;
using System.Windows.Forms;
using ImGuiNET;
using System.Numerics;

namespace WelreTo.Editor;

public sealed partial class EditorApp : IDisposable, WelreTo.Core.Addons.IAddonHost
{
    /// <summary>
    /// Used by TripoDiag to resolve and look up diffuse textures of imported materials.
    /// </summary>
    readonly SceneRenderer renderer;
    public Tool Tool = Tool.Select;
    /// <summary>
    /// The map tests start a game load only when this is null or completed, so a load already in
    /// flight is not restarted.
    /// </summary>
    Task? gameTask;
    /// <summary>
    /// The tests wait until either the game or this error is set, so a failed load also ends the
    /// wait.
    /// </summary>
    string? gameError;
    Task<(YmapInfo info, MapDocument doc, string path)>? mapLoadTask;
    /// <summary>
    /// Count of pending archetype loads; the map tests settle until it reaches zero.
    /// </summary>
    int archLoading = 0;
    bool paintMode = false;
    PaintTool paintTool = PaintTool.Brush;

    /// <summary>
    /// These three constants are reused here as camera pitch and distance values.
    /// </summary>
    const float PlayStepUp = 0.45f;
    const float PlayStepDown = 0.6f;
    const float PlayFallBack = 60f;

    /// <summary>
    /// Element 0 is read as the game folder; on an empty array ElementAtOrDefault gives null and no
    /// game load is started.
    /// </summary>
    public static string[] SelfTestArgs = new string[0];
    IEnumerable<object?> UndoMoveTest()
    {
        string gtaFolder = SelfTestArgs.ElementAtOrDefault(0);
        Fresh();
        // Must be switched off again on both exits: the early yield break at the ground check and
        // the end of the test.
        ImGuiBackend.SyntheticInput = true;
        Maximized = true;
        var vp = Viewports[ActiveViewport];
        vp.Camera.Ortho = false;

        // Model: move a box, Ctrl+Z in the view
        var box = Prim(CreateKind.Box, Vector3.Zero);
        vp.Camera.Frame(new Vector3(-4, -4, -1), new Vector3(4, 4, 3));
        SelectOnly(box);
        Tool = Tool.Move; yield return Frames(5);
        var p0 = box.Position;
        var g = GizmoGrip(vp, GizmoHandle.X);
        SelectionPivot(out var c0, out _);
        // Projecting the pivot and the pivot plus UnitX gives the X axis's on-screen direction, so
        // the 140-pixel drag follows the handle whatever the camera angle.
        var w0 = ScreenOf(vp, c0 + Vector3.UnitX); var c = ScreenOf(vp, c0); var d = Vector2.Normalize(w0 - c);
        // Each step of the drag is forwarded so it runs across real frames.
        foreach (var _ in DragTo(g, g + d * 140, 40, false)) yield return _;
        var moved = box.Position;
        // Ctrl and Z are held four frames so the key press is seen, then released in reverse
        // order.
        KeyDownT(Keys.ControlKey); KeyDownT(Keys.Z); yield return Frames(4); KeyUpT(Keys.Z); KeyUpT(Keys.ControlKey);
        yield return Frames(4);
        // If the box is no longer found, the 999 fallback makes the distance check fail.
        var back = Scene.Find(box.Id)?.Position ?? new Vector3(999);
        Expect(Vector3.Distance(moved, p0) > 0.1f && Vector3.Distance(back, p0) < 0.001f,
            $"MODEL: moved {p0} -> {moved}, Ctrl+Z -> {back} (undo: {status})");

        // In paint mode Ctrl+Z undoes the newer model move first, then the stroke
        box = Scene.Find(box.Id)!;
        SelectOnly(box); StartPaint(box); paintMode = true; paintTool = PaintTool.Brush;
        yield return Frames(3);
        var tex = box.Paint.Cur;
        int strokesBefore = paintUndo.Count;
        // The stroke is prepared before the model undo step is recorded, so the model move is the
        // newer action and the first Ctrl+Z must take it.
        PrepareStroke(box, tex);
        yield return Frames(2);
        var pm0 = box.Position;
        Undo.Record("Move", Scene, false);              // a model-undo step from before paint mode
        // Touch follows the direct position change.
        box.Position = pm0 + new Vector3(3, 0, 0); box.Touch();
        var pm1 = box.Position;
        KeyDownT(Keys.ControlKey); KeyDownT(Keys.Z); yield return Frames(4); KeyUpT(Keys.Z); KeyUpT(Keys.ControlKey);
        yield return Frames(4);
        var pm2 = Scene.Find(box.Id)!.Position;
        int strokesAfter1 = paintUndo.Count;
        KeyDownT(Keys.ControlKey); KeyDownT(Keys.Z); yield return Frames(4); KeyUpT(Keys.Z); KeyUpT(Keys.ControlKey);
        yield return Frames(4);
        // Passing needs the first Ctrl+Z to restore the position while the stroke count is still
        // one above its start, and the second to bring the count back.
        Expect(Vector3.Distance(pm1, pm0) > 0.1f && Vector3.Distance(pm2, pm0) < 0.001f &&
               strokesAfter1 == strokesBefore + 1 && paintUndo.Count == strokesBefore,
            $"in paint mode: move {pm0} -> {pm1}, 1st Ctrl+Z -> {pm2} (strokes {strokesBefore + 1} -> {strokesAfter1}), 2nd Ctrl+Z undoes the stroke ({paintUndo.Count})");
        paintMode = false;

        // Map: moving a ground object and undoing it
        SetMapMode(true);
        ClearMapBuild();
        if (game == null && !string.IsNullOrEmpty(gtaFolder)) { Settings.GtaFolder = gtaFolder; if (gameTask == null || gameTask.IsCompleted) StartGameLoad(gtaFolder); }
        yield return Until(() => game != null || gameError != null, 400);
        yield return Until(() => world != null, 600);
        MapStream = true;
        vp = Viewports[ActiveViewport];
        var spot = new Vector3(230, -790, 30); GoTo(spot);
        vp.Camera.Distance = 45; vp.Camera.Pitch = PlayStepDown;
        yield return Settle(() => mapStreamQueue.Count == 0 && mapLoadTask == null, 90);
        yield return Settle(() => archLoading == 0, 60);
        yield return Frames(20);
        // Picks the candidate with the largest XY bounds area within 80 units, needing a non-empty
        // mesh, a non-negative Id and an entry in entOf. For example, a 40×30 footprint (1200)
        // beats 50×20 (1000).
        var ground = MapLive().Where(o => o.Id >= 0 && !o.Hidden && o.Mesh != null && o.Mesh.Faces.Count > 0
                                          && entOf.ContainsKey(o.Id) && Vector3.Distance(o.Position, spot) < 80)
                              .OrderByDescending(o => { var (mn, mx) = o.FastWorldBounds(); return (mx.X - mn.X) * (mx.Y - mn.Y); }).FirstOrDefault();
        Expect(ground != null, "ground picked: " + ground?.Name);
        // Resets synthetic input before leaving, because the end of the method is not reached.
        if (ground == null) { ImGuiBackend.SyntheticInput = false; yield break; }
        SelectOnly(ground); PinPickedMaps(); Tool = Tool.Move; yield return Frames(5);
        // Re-centers the camera on the selection pivot so the gizmo handle is on screen for the
        // drag.
        SelectionPivot(out var pivot, out _); vp.Camera.Target = pivot; vp.Camera.Distance = 40;
        yield return Frames(10);
        var gp0 = ground.Position;
        var gh = GizmoGrip(vp, GizmoHandle.X);
        SelectionPivot(out var gc, out _);
        var gw = ScreenOf(vp, gc + Vector3.UnitX); var gcs = ScreenOf(vp, gc); var gd = Vector2.Normalize(gw - gcs);
        foreach (var _ in DragTo(gh, gh + gd * 140, 40, false)) yield return _;
        // Falls back to the start position, which makes the moved check fail if the object is
        // gone.
        var gm = Scene.Find(ground.Id)?.Position ?? gp0;
        yield return Frames(30);
        KeyDownT(Keys.ControlKey); KeyDownT(Keys.Z); yield return Frames(4); KeyUpT(Keys.Z); KeyUpT(Keys.ControlKey);
        yield return Frames(6);
        var gb = Scene.Find(ground.Id)?.Position ?? new Vector3(999);
        Expect(Vector3.Distance(gm, gp0) > 0.1f && Vector3.Distance(gb, gp0) < 0.001f,
            $"MAP ground {ground.Name}: moved {gp0} -> {gm}, Ctrl+Z -> {gb} (status: {status}, undo name now {Undo.UndoName})");
        yield return Shot("map_undo");
        ImGuiBackend.SyntheticInput = false;
    }
    IEnumerable<object?> MapMloHideTest() => OwnMapPath(MapMloHideTestOwnPath());

    /// <summary>
    /// Lists up to four of the newest .glb files under TripoFolder, reports their images,
    /// extensions and imported materials, then imports the newest one into the view.
    /// </summary>
    IEnumerable<object?> TripoDiag()
    {
        Fresh();
        string folder = TripoFolder;
        var files = Directory.Exists(folder) ? new DirectoryInfo(folder).GetFiles("*.glb", SearchOption.AllDirectories)
            .OrderByDescending(f => f.LastWriteTime).Take(4).ToList() : new List<FileInfo>();
        Expect(true, $"{files.Count} recent .glb in {folder}");
        foreach (var f in files)
        {
            var bytes = File.ReadAllBytes(f.FullName);
            // A binary glTF has a 12-byte header followed by the JSON chunk, whose length is at
            // byte 12 and whose data starts at byte 20. Min clamps a length that runs past the
            // file end, and files of 20 bytes or less give empty JSON.
            string json = ""; if (bytes.Length > 20) { int jl = BitConverter.ToInt32(bytes, 12); json = System.Text.Encoding.UTF8.GetString(bytes, 20, Math.Min(jl, bytes.Length - 20)); }
            // Regex scans of the raw JSON pull every mimeType value and the extensionsUsed array
            // text without parsing the document.
            var images = System.Text.RegularExpressions.Regex.Matches(json, "\"mimeType\"\\s*:\\s*\"([^\"]+)\"").Select(m => m.Groups[1].Value);
            var used = System.Text.RegularExpressions.Regex.Match(json, "\"extensionsUsed\"\\s*:\\s*\\[([^\\]]*)\\]").Groups[1].Value;

            // Each file imports into its own texture folder, named after the file, under
            // tripo_tex.
            var imp = ModelImporter.Import(f.FullName, new ImportOptions { TextureFolder = StPath("tripo_tex", Path.GetFileNameWithoutExtension(f.Name)) });
            var diffs = imp.Materials.Select(m => m.DiffuseTexture).Where(t => t != null).ToList();
            // Each diffuse path is opened as a Bitmap to record its width or the failure message;
            // the query is lazy and runs inside string.Join.
            var found = diffs.Select(t =>
            { try { using var bm = new System.Drawing.Bitmap(t!); return $"{Path.GetFileName(t)} ok {bm.Width}"; } catch (Exception e) { return Path.GetFileName(t) + " FAIL " + e.Message; } });

            Expect(true, $"{f.Name} ({f.LastWriteTime:HH:mm}): images [{string.Join(",", images)}], extensions [{used}], {imp.Materials.Count} materials, diffuse: {string.Join(" | ", found)}; warnings: {string.Join(" | ", imp.Warnings.Take(4))}");
        }

        // Bring the newest model into the world and view it in colour instead of having to trust it.
        if (files.Count > 0)
        {
            var vp = Viewports[ActiveViewport];
            vp.Shading = ShadingMode.Realistic;
            Maximized = true;
            // files is ordered newest first, so index 0 is the most recent model.
            var created = ImportFile(files[0].FullName, Vector3.Zero);
            yield return Frames(10);
            if (created.Count > 0)
            {
                SelectOnly(created[0]);
                FrameSelection(vp);
                // The selection serves only to frame the view and is cleared afterward.
                Selected.Clear();
            }
            yield return Frames(20);
            // Collects the distinct materials used by the faces of the imported objects, then
            // reports how the renderer resolves each diffuse texture and whether it holds a
            // texture for it.
            var texs = created.SelectMany(o => o.Mesh!.Faces.Select(f => f.MatId)).Distinct()
                .Select(id => Scene.Material(id)).ToList()
                .Select(m => $"{m.Name} shader {m.Shader} diffuse {m.DiffuseTexture} resolved {renderer.Textures.Resolve(m.DiffuseTexture)} srv {renderer.Textures.Get(m.DiffuseTexture) != null}");
            Expect(true, $"in the view: {created.Count} object(s); {string.Join(" | ", texs)}; texture errors: {string.Join(" | ", renderer.Textures.Errors.TakeLast(4))}");
            yield return Shot("tripo_in_view");
        }
        yield return Frames(2);
    }

    /// <summary>
    /// Loads the game map and visits two spots. At each it waits for streaming to settle, lists
    /// materials without a diffuse texture among map-archetype objects within 200 units, and takes
    /// a numbered shot.
    /// </summary>
    IEnumerable<object?> MapTerrainTest()
    {
        string gtaFolder = SelfTestArgs.ElementAtOrDefault(0);
        Fresh();
        Maximized = true;
        var vp = Viewports[ActiveViewport];
        vp.Camera.Ortho = false;
        vp.Shading = ShadingMode.Realistic;
        SetMapMode(true);
        ClearMapBuild();
        if (game == null && !string.IsNullOrEmpty(gtaFolder)) { Settings.GtaFolder = gtaFolder; if (gameTask == null || gameTask.IsCompleted) StartGameLoad(gtaFolder); }
        yield return Until(() => game != null || gameError != null, 400);
        yield return Until(() => world != null, 600);
        var cam = vp.Camera;
        MapStream = true;
        int shots = 0;
        foreach (var spot in new[] { new Vector3(-800, -1300, NodeRow), new Vector3(-1100, 400, 70) })
        {
            GoTo(spot);
            cam.Distance = PlayFallBack;
            cam.Pitch = PlayStepUp;
            // The waits run in order: map settled, stream queue empty with no map load, then no
            // pending archetypes, then 30 more frames.
            yield return Settle(() => MapSettled(), 120);
            yield return Settle(() => mapStreamQueue.Count == 0 && mapLoadTask == null, 60);
            yield return Settle(() => archLoading == 0, 60);
            yield return Frames(30);
            var objs = Scene.Objects.Where(o => !o.Hidden && o.Mesh != null && o.Gta.MapArchetype != null
                                                && Vector3.Distance(o.Position, spot) < 200).ToList();
            var mats = objs.SelectMany(o => o.Mesh!.Faces.Select(f => f.MatId)).Distinct()
                .Select(id => Scene.Material(id)).ToList();
            var untextured = mats.Where(m => m.DiffuseTexture == null).Select(m => m.Name).ToList();
            Expect(true, $"spot {spot}: {objs.Count} objects, {mats.Count} materials, {untextured.Count} without texture ({string.Join(", ", untextured.Take(8))})");
            // The pre-increment names the shots terrain_1 and terrain_2.
            yield return Shot("terrain_" + ++shots);
        }
    }

    IEnumerable<object?> MapDiag() => OwnMapPath(MapDiagOwnPath());

    /// <summary>
    /// Runs a test body with Settings.MapEngine temporarily changed and puts the prior value back
    /// afterward.
    /// </summary>
    IEnumerable<object?> OwnMapPath(IEnumerable<object?> body)
    {
        bool engine0 = Settings.MapEngine;
        // The map engine stays on for the test only when it was already enabled and
        // LANDENOR_ST_ENGINE is "1"; otherwise the own-path code runs.
        Settings.MapEngine = engine0 && Environment.GetEnvironmentVariable("LANDENOR_ST_ENGINE") == "1";
        // The finally runs when enumeration completes or the enumerator is disposed early, so the
        // setting is restored either way.
        try
        {
            foreach (var step in body) yield return step;
        }
        finally { Settings.MapEngine = engine0; }
    }
}
