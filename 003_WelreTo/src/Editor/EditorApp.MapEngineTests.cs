/*
 * Runs scripted map engine sequences in the editor. Each one is an iterator, and its yielded
 * values are frame waits, condition waits, screenshots and forwarded sub-steps, which are consumed
 * one at a time. Every sequence starts the same way: reset with Fresh, enter map mode, clear the
 * map build, start a game load if none is loaded, then wait for the game and the world index
 * before placing the camera. Results go through Expect and Note, and images through Shot. Each
 * sequence leaves map mode before it finishes, including the early exits in EngineTest.
 */
using System.Diagnostics;
using System.Numerics;
using WelreTo.Core.Addons;
using WelreTo.Rendering;
using WelreTo.UI;
using Landenor.MapEngine;

namespace WelreTo.Editor;

public sealed partial class EditorApp : IDisposable, IAddonHost
{
    /// <summary>The map drawing engine at Legion Square: its memory on the
    /// card, the frame time by day, a click on a model of the map, and the
    /// same place by night.</summary>
    IEnumerable<object> EngineTest(string gtaFolder)
    {
        Fresh();
        SetMapMode(true);
        ClearMapBuild();
        // A load is started only if no load task exists or the last one has completed, so a rerun
        // does not start a second load over one still running.
        if (game == null)
        {
            Settings.GtaFolder = gtaFolder;
            if (gameTask == null || gameTask.IsCompleted) StartGameLoad(gtaFolder);
        }
        // The world wait does not check gameError, because the check below treats a world that is
        // still null as a failure.
        yield return Until(() => game != null || gameError != null, 400);
        yield return Until(() => world != null, 600);
        // Code after yield break never runs, so this exit has to leave map mode itself.
        if (world == null) { Expect(false, "map index"); SetMapMode(false); yield break; }
        var vp = Viewports[ActiveViewport];
        var cam = vp.Camera;
        Maximized = true;
        cam.Ortho = false;
        // The hour is saved here so that both the early exit and the normal end can put it back.
        float hour0 = Hour;
        Hour = 13;
        Settings.MapWeather = "Clear";
        cam.Yaw = 5.341593f; cam.Pitch = 0.45f; cam.Distance = 60;
        cam.Target = new Vector3(188f, -927f, 30.7f);
        // Open map documents are unloaded and their pins cleared, so the engine's own drawing is
        // measured rather than editable copies. Five frames let the unload take effect.
        if (mapDocs.Count > 0) { mapPinned.Clear(); UnloadMapDocs([.. mapDocs.Values]); yield return Frames(5); }
        Expect(MapEngineOn, $"the map engine is on in this build ({MapEngineStatus})");
        if (!MapEngineOn) { Hour = hour0; SetMapMode(false); yield break; }
        yield return Until(() => MapEngineReady, 600);
        // 15 s of real frames while the engine fills
        var t0 = DateTime.Now;
        while ((DateTime.Now - t0).TotalSeconds < 15) yield return Frames(1);
        // Dividing by 1 << 20 (1,048,576) prints bytes as whole mebibytes, so 209,715,200 bytes
        // shows as 200 MB.
        Note($"textures of Landenor's own drawing on the graphics card: {renderer.Textures.GpuBytes / (1 << 20):N0} MB (budget {MapTextureBudget() / (1 << 20):N0} MB), let go so far {renderer.Textures.Trimmed}; process {Process.GetCurrentProcess().PrivateMemorySize64 / (1 << 20):N0} MB");
        // The threshold 50L << 20 is 52,428,800 bytes. The engine must also report ready.
        Expect(MapEngineReady && MapEngineGpuBytes > 50L << 20,
            $"the game's map is on the graphics card ({MapEngineGpuBytes / (1 << 20):N0} MB, '{MapEngineStatus}')");
        Expect(MapLive().Count < 50,
            $"no editable copies loaded around the camera on their own ({MapLive().Count})");
        // Recording the current count means only frame times added during the next 90 frames are
        // measured.
        int s0 = stDts.Count;
        yield return Frames(90);
        // Entries of zero or less are dropped, and the rest are turned from seconds into
        // milliseconds and sorted. The median is element Count / 2, so 90 samples use index 45,
        // the upper of the two middle values. An empty list prints 0.
        var ms = stDts.Skip(s0).Where(x => x > 0).Select(x => x * 1000).OrderBy(x => x).ToList();
        Note($"Legion Square by day: frame median {(ms.Count > 0 ? ms[ms.Count / 2] : 0f):0.0} ms");
        yield return Shot("engine_legion_day");
        // The viewport centre in window coordinates is its origin plus half its width and height.
        bool hit = MapEngineClick(vp, new Vector2(vp.X + vp.W / 2f, vp.Y + vp.H / 2f));
        Note($"click: {hit}, picked {MapEngineLastPick}"
            + (MapEngineError != null ? " ERROR " + MapEngineError.Substring(0, Math.Min(500, MapEngineError.Length)) : ""));
        Expect(hit, "a click on a model of the game's map is taken");
        // The selection can arrive frames after the click, so the test waits for it and then 30
        // more frames before reading it.
        yield return Until(() => Selected.Count > 0, 600);
        yield return Frames(30);
        var sel = Selected.Count > 0 ? Scene.Find(Selected.First()) : null;
        // An empty selection gives a null object and fails. A found object must also pass
        // MapGameModel.
        bool selOk = sel != null && MapGameModel(sel);
        Expect(selOk,
            $"the clicked model is selected as a model of its map ({sel?.Name}, {MapLive().Count} objects of its map opened)");
        yield return Shot("engine_clicked");
        Hour = 22;
        yield return Frames(120);
        yield return Shot("engine_legion_night");
        Hour = hour0;
        SetMapMode(false);
    }

    /// <summary>2.1.0 take. The new map engine from a cold start at Legion
    /// Square: the whole city comes up sharp, the camera flies while the map
    /// goes on turning, a model click opens the map under it, then the sea
    /// and the square from day into night. The first argument is the game
    /// folder.</summary>
    IEnumerable<object> TutNew210()
    {
        // ElementAtOrDefault yields null when no argument was given. In that case no load is
        // started and the sequence relies on a game already being loaded.
        string? gtaFolder = SelfTestArgs!.ElementAtOrDefault(0);
        Fresh();
        // The panel flags are saved here so the end can restore what the user had before they were
        // hidden for filming.
        bool exp0 = ShowExplorer, stats0 = ShowStats, panel0 = ShowPanel;
        Maximized = true;
        var vp = Viewports[ActiveViewport];
        vp.Camera.Ortho = false;
        vp.Shading = ShadingMode.Realistic;
        SetMapMode(true);
        ClearMapBuild();
        if (game == null && !string.IsNullOrEmpty(gtaFolder))
        {
            Settings.GtaFolder = gtaFolder;
            if (gameTask == null || gameTask.IsCompleted) StartGameLoad(gtaFolder);
        }
        yield return Until(() => game != null || gameError != null, 400);
        yield return Until(() => world != null, 600);
        if (mapDocs.Count > 0) { mapPinned.Clear(); UnloadMapDocs([.. mapDocs.Values]); yield return Frames(5); }
        var cam = vp.Camera;
        float hour0 = Hour;
        Hour = 13;
        Settings.MapWeather = "Clear";
        ShowExplorer = false; ShowPanel = false; ShowStats = false;
        tutHideCursor = true;
        cam.Yaw = 5.341593f; cam.Pitch = 0.5f; cam.Distance = 160;
        cam.Target = new Vector3(188f, -927f, 30.7f);
        // If the engine is off, the wait is skipped so the film still runs.
        yield return Until(() => !MapEngineOn || MapEngineReady, 600);
        var t = DateTime.Now;
        while ((DateTime.Now - t).TotalSeconds < 12) yield return Frames(1);
        // StartFilm's steps are passed through one by one, so its waits happen inside this
        // iterator.
        foreach (var d in StartFilm("31_new_210", 5)) yield return d;
        ShowPanel = false;
        tutHideCursor = true;

        tutStep = 1;
        tutCaption = "Landenor 2.1  -  a new map engine";
        tutSub = "The whole city, sharp from the first second";
        // Over 300 frames at 0.25 per frame, the orbit adds up to 75 in Orbit's units.
        for (int i = 0; i < 300; i++) { cam.Orbit(0.25f, 0); yield return Frames(1); }

        tutStep = 2;
        tutCaption = "Smooth while you fly";
        tutSub = "60 frames a second over Legion Square";
        cam.Distance = 40; cam.Pitch = 0.25f;
        var from = new Vector3(60, -1100, 60);
        var to = new Vector3(330, -700, 75);
        for (int i = 0; i < 420; i++)
        {
            // i / 419f runs from 0 at i = 0 to exactly 1 at i = 419, so the last frame lands on
            // `to`. Ease shapes the speed in between.
            cam.Target = Vector3.Lerp(from, to, Ease(i / 419f));
            cam.Orbit(0.08f, 0);
            yield return Frames(1);
        }

        cam.Yaw = 5.341593f; cam.Pitch = 0.45f; cam.Distance = 60;
        cam.Target = new Vector3(188f, -927f, 30.7f);
        tutStep = 3;
        tutCaption = "Click any model of the map";
        tutSub = "Its map opens for editing, the model is selected";
        yield return Frames(90);
        // The click result is not checked here. The loop below waits up to 40 seconds for a
        // selection and then moves on either way.
        MapEngineClick(vp, new Vector2(vp.X + vp.W / 2f, vp.Y + vp.H / 2f));
        t = DateTime.Now;
        while (Selected.Count == 0 && (DateTime.Now - t).TotalSeconds < 40) yield return Frames(1);
        for (int i = 0; i < 180; i++) { cam.Orbit(0.15f, 0); yield return Frames(1); }
        // SelectionChanged follows the clear so the rest of the editor sees the empty selection
        // before the sea scene.
        Selected.Clear();
        SelectionChanged();

        tutStep = 4;
        tutCaption = "The sea, the sky, the light";
        tutSub = "Waves, foam, clouds and sun shadows as before";
        cam.Target = new Vector3(-1792, -1572, 6);
        cam.Distance = 30; cam.Pitch = 0.12f; cam.Yaw = 0.6f;
        t = DateTime.Now;
        while ((DateTime.Now - t).TotalSeconds < 5) yield return Frames(1);
        for (int i = 0; i < 300; i++) { cam.Orbit(0.1f, 0); yield return Frames(1); }

        tutStep = 5;
        tutCaption = "Day and night";
        tutSub = "Free download: downloads.example/landenor";
        cam.Yaw = 5.341593f; cam.Pitch = 0.35f; cam.Distance = 90;
        cam.Target = new Vector3(188f, -927f, 30.7f);
        t = DateTime.Now;
        while ((DateTime.Now - t).TotalSeconds < 5) yield return Frames(1);
        for (int i = 0; i < 240; i++)
        {
            // The hour goes from 17 at i = 0 to 17 + 239/240 × 6 ≈ 22.98 on the last frame, so it
            // never quite reaches 23.
            Hour = 17f + i / 240f * 6f;
            cam.Orbit(0.2f, 0);
            yield return Frames(1);
        }
        for (int i = 0; i < 120; i++) { cam.Orbit(0.2f, 0); yield return Frames(1); }
        foreach (var d in EndFilm()) yield return d;

        // Each setting changed for filming is put back, and the window is left un-maximized.
        Hour = hour0;
        ShowExplorer = exp0; ShowStats = stats0; ShowPanel = panel0;
        tutHideCursor = false;
        Maximized = false;
        SetMapMode(false);
    }

    /// <summary>Screenshots of a folder of maps opened for streaming
    /// (LANDENOR_STREAM_DIR): the map engine on at 45 and 85 s, off at
    /// 45 s, then a close and a closer look at the objects of every map whose
    /// name holds one of the words in LANDENOR_STREAM_CLOSE.</summary>
    IEnumerable<object> StreamTexDiag(string gtaFolder)
    {
        // This check runs before Fresh and map mode, so failing here leaves nothing to undo.
        string? dir = Environment.GetEnvironmentVariable("LANDENOR_STREAM_DIR");
        if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir))
        {
            Expect(false, "LANDENOR_STREAM_DIR names a folder");
            yield break;
        }
        Fresh();
        SetMapMode(true);
        ClearMapBuild();
        if (game == null)
        {
            Settings.GtaFolder = gtaFolder;
            if (gameTask == null || gameTask.IsCompleted) StartGameLoad(gtaFolder);
        }
        yield return Until(() => game != null || gameError != null, 400);
        yield return Until(() => world != null, 600);
        var vp = Viewports[ActiveViewport];
        Maximized = true; vp.Camera.Ortho = false;
        vp.Shading = ShadingMode.Realistic;
        Hour = 13f;
        OpenStreamFolder(dir);
        // the map engine on: a log line and a shot at 45 s and again at 85 s
        foreach (var t in StreamSettle(45)) yield return t;
        MapLog("map engine on, 45 s");
        yield return Shot("stream_engine_on");
        foreach (var t in StreamSettle(40)) yield return t;
        MapLog("map engine on, 85 s");
        yield return Shot("stream_engine_on_later");
        // the map engine off for 45 s
        Settings.MapEngine = false;
        foreach (var t in StreamSettle(45)) yield return t;
        MapLog("map engine off, 45 s");
        yield return Shot("stream_engine_off");
        Settings.MapEngine = true;
        // close looks: "x" makes one view over the middle of every object
        // whose map name contains x, then a closer one
        var cam = vp.Camera;
        int shots = 0;
        // A missing variable gives an empty word list and no close views. Entries are trimmed and
        // blanks dropped, so "a, ,b" yields "a" and "b".
        var want = (Environment.GetEnvironmentVariable("LANDENOR_STREAM_CLOSE") ?? "")
            .Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        foreach (var w in want)
        {
            // Only objects with an entry in entOf are considered, matched on their map document's
            // name without regard to case.
            var pts = Scene.Objects.Where(o => entOf.TryGetValue(o.Id, out var e) && e.Doc.Name.Contains(w, StringComparison.OrdinalIgnoreCase))
                .Select(o => o.Position).ToList();
            if (pts.Count == 0) { Note($"close view '{w}': no map of that name"); continue; }
            // The median is taken on each axis separately, so the point need not be any object's
            // position. X values 1, 5, 9 with Y values 7, 2, 3 give X 5 and Y 3.
            var mid = new Vector3(
                pts.Select(p => p.X).OrderBy(x => x).ElementAt(pts.Count / 2),
                pts.Select(p => p.Y).OrderBy(x => x).ElementAt(pts.Count / 2),
                pts.Select(p => p.Z).OrderBy(x => x).ElementAt(pts.Count / 2));
            // The yaw moves 1.3 further for each view taken. Words with no objects skip the
            // increment through continue, so they do not shift the angle.
            cam.Target = mid + new Vector3(0, 0, 1.5f); cam.Distance = 35; cam.Pitch = 0.3f; cam.Yaw = 0.8f + shots * 1.3f;
            foreach (var t in StreamSettle(28)) yield return t;
            Note($"close view '{w}': {pts.Count} objects, camera on {mid.X:0}, {mid.Y:0}, {mid.Z:0}; textures waiting {renderer.Textures.Pending}");
            yield return Shot("close_" + w);
            shots++;
            // The closer look keeps the same target and only shortens the distance and flattens
            // the pitch.
            cam.Distance = 14; cam.Pitch = 0.18f;
            foreach (var t in StreamSettle(10)) yield return t;
            yield return Shot("closer_" + w);
        }
        CloseStreamFolder();
        SetMapMode(false);
    }

    /// <summary>The decal bias off and on over Legion Square, from a near
    /// and a far distance, four shots each a hair's turn apart.</summary>
    IEnumerable<object> DecalFarDiag(string gtaFolder)
    {
        Fresh();
        SetMapMode(true);
        ClearMapBuild();
        if (game == null)
        {
            Settings.GtaFolder = gtaFolder;
            if (gameTask == null || gameTask.IsCompleted) StartGameLoad(gtaFolder);
        }
        yield return Until(() => game != null || gameError != null, 400);
        yield return Until(() => world != null, 600);
        var vp = Viewports[ActiveViewport];
        Maximized = true; vp.Camera.Ortho = false;
        vp.Shading = ShadingMode.Realistic;
        Hour = 13f;
        Settings.MapEngine = true;
        var cam = vp.Camera;
        int view = 0;
        // There are two views, a near one (260, pitch 0.75) and a far one (600, pitch 0.6). Only
        // the first gets the longer 60-second settle.
        foreach ((float dist, float pitch) in new[] { (260f, 0.75f), (600f, 0.6f) })
        {
            cam.Target = new Vector3(215, -900, 30);
            cam.Distance = dist; cam.Pitch = pitch; cam.Yaw = 0.6f;
            foreach (var t in SettleSeconds(view == 0 ? 60 : 25)) yield return t;
            // The loop value is assigned straight to DecalOffset, and the shot name follows that
            // value: false is named "off" and true is named "on".
            foreach (bool off in new[] { false, true })
            {
                MapEngineHost.DecalOffset = off;
                for (int i = 0; i < 4; i++)
                {
                    // The yaw steps by 0.0004 per shot, from 0.6 to 0.6012, giving four nearly
                    // identical frames.
                    cam.Yaw = 0.6f + i * 0.0004f;
                    yield return Frames(4);
                    yield return Shot($"decal_v{view}_{(off ? "on" : "off")}_{i}");
                }
            }
            view++;
        }
        // DecalOffset is left true whichever value the loop ended on.
        MapEngineHost.DecalOffset = true;
        Note($"map engine on {MapEngineOn}");
        SetMapMode(false);
    }

    /// <summary>A box over Legion Square is moved with the gizmo and clicked
    /// back into the selection; then the map drawing pick is tried beside
    /// it.</summary>
    IEnumerable<object> MapDragDiag(string gtaFolder)
    {
        Fresh();
        // Synthetic input stays on for the scripted drag and click below and is switched off again
        // before leaving.
        ImGuiBackend.SyntheticInput = true;
        SetMapMode(true);
        ClearMapBuild();
        if (game == null)
        {
            Settings.GtaFolder = gtaFolder;
            if (gameTask == null || gameTask.IsCompleted) StartGameLoad(gtaFolder);
        }
        yield return Until(() => game != null || gameError != null, 400);
        yield return Until(() => world != null, 600);
        Settings.MapEngine = true;
        var vp = Viewports[ActiveViewport];
        Maximized = true; vp.Camera.Ortho = false;
        vp.Shading = ShadingMode.Realistic;
        Hour = 13f;
        var spot = new Vector3(200, -930, 30.5f);
        GoTo(spot);
        vp.Camera.Distance = 25; vp.Camera.Pitch = 0.5f;
        foreach (var t in StreamSettle(25)) yield return t;
        Note($"reversed depth {vp.Camera.ReverseZ}, map engine on {MapEngineOn}");
        // a box just above the asphalt, then selected with the move gizmo
        var box = Prim(CreateKind.Box, spot + new Vector3(0, 0, 2));
        SelectOnly(box);
        Tool = Tool.Move;
        yield return Frames(5);
        // The camera is retargeted on the selection pivot so the gizmo sits where the grip
        // position is read.
        SelectionPivot(out var piv, out _);
        vp.Camera.Target = piv; vp.Camera.Distance = 20;
        yield return Frames(10);
        var p0 = box.Position;
        // the X grip dragged along the screen direction of the world X axis
        var g = GizmoGrip(vp, GizmoHandle.X);
        // Projecting the pivot and a point one unit along world X gives the on-screen direction of
        // the X axis. Normalizing it makes the drag exactly 140 screen units long.
        var ax = Vector2.Normalize(ScreenOf(vp, piv + Vector3.UnitX) - ScreenOf(vp, piv));
        foreach (var t in DragTo(g, g + ax * 140, 40, false)) yield return t;
        var p1 = box.Position;
        // A move under 0.1 counts as no move at all.
        Expect(Vector3.Distance(p0, p1) > 0.1f,
            $"box on the map moved with the gizmo: {p0} -> {p1}");
        yield return Shot("map_drag");
        SelectNone();
        yield return Frames(3);
        // click it back
        var sp = ScreenOf(vp, box.Position + new Vector3(0, 0, 0.5f));
        foreach (var t in ClickAt(sp, false, 22)) yield return t;
        yield return Frames(6);
        Expect(Selected.Contains(box.Id), "click on the box selects it (selected: " + string.Join(",", Selected) + ")");
        // and the map drawing pick at a point beside the box
        var pick = GpuPickMap(vp, ScreenOf(vp, spot + new Vector3(6, 6, -2)), _ => false);
        Note($"map pick beside the box: {pick?.Object?.Name} at {pick?.Point}, info {LastGpuPickInfo}");
        ImGuiBackend.SyntheticInput = false;
        SetMapMode(false);
    }
}
