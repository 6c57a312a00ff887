using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text;
using System.Windows.Forms;
using ImGuiNET;
using WelreTo.Core.Mesh;
using WelreTo.Core.Modifiers;
using WelreTo.Core.Scenes;
using WelreTo.Rendering;

namespace WelreTo.Editor;

public sealed partial class EditorApp : IDisposable
{
    StTest St => stTests[stIndex];

    void Expect(bool ok, string what) { St.Lines.Add((ok ? "  ok   " : "  FAIL ") + what); if (!ok) St.Failed = true; }
    void Note(string s)   => St.Lines.Add("       " + s);
    static object Frames(int n) => n;
    static object Shot(string name) => "shot:" + name;

    // Model loading takes time that differs a great deal between machines, so a test that only waited
    // for a few seconds could pass for one person and fail for another. Wait at most this long instead,
    // and stop sooner as soon as the models themselves are in.
    static object Until(Func<bool> c, double seconds = 180) => (c, seconds);

    /// <summary>Everything the map has asked for has arrived. Models are picked when their slot comes
    /// up for a reading, so "nothing is waiting" alone would be true at the start, while nothing has
    /// been chosen yet; also count the requests that are still to go.</summary>
    bool MapSettled()
    {
        // Archives live as long as the streaming tree does, so once the tree is built every model is in. The
        // request lists are only filled while the backdrop splats, so waiting for those would stop at once.
        if (Settings.MapLodTree) return (worldEnts != null || worldEntsTask is { IsCompleted: true })
            && worldWanted.All(kv => !archSlots.TryGetValue(kv.Key, out var s) || s.State >= 2);
        // Both conditions are needed: the queue is empty at the start too, before any map has been
        // counted.
        return backdropIn.IsEmpty && backdropMaps >= backdropTotal;
    }

    /// <summary>Waits until the condition holds or the given time has passed, whichever comes first.</summary>
    static object Settle(Func<bool> c, double seconds)
    {
        var end = DateTime.Now.AddSeconds(seconds);
        // The lambda reports true once the wall clock passes the end, so a settle never fails; the
        // extra 30 seconds only keeps the runner's own deadline from firing first.
        return (new Func<bool>(() => c() || DateTime.Now > end), seconds + 30);
    }

    string StPath(params string[] p) => Path.Combine(new[] { SelfTestDir }.Concat(p).ToArray());

    /// <summary>Called once per frame by the renderer. A coroutine per test, stepped by the clock, so a
    /// test may read well or call the same object twice where a table cannot.</summary>
    void SelfTestTick(float dt)
    {
        if (SelfTestDir == null) return;
        SelfTestHeartbeat++;
        stDts.Add(dt);
        if (stTests == null)
        {
            stTests = SelfTests();
            // Twenty frames pass before the first test, giving the program time to draw and settle
            // after it opens.
            stFrames = 20;
        }
        // While a screenshot is pending nothing advances, not even frame counts, so the picture
        // shows the state the test asked for and not a later one.
        if (stShot != null) return;             // the picture goes out first
        if (stFrames > 0) { stFrames--; return; }
        if (stWait != null)
        {
            bool met;
            try { met = stWait(); }
            catch (Exception ex) { met = true; Expect(false, "wait threw " + ex.Message); }
            // A wait that is not met and still inside its deadline returns without touching the
            // test, so the coroutine is only resumed after the condition holds or the time runs
            // out.
            if (!met && ImGui.GetTime() < stWaitUntil) return;
            // On time out the test is failed and ended, and the loop below then moves to the next
            // test instead of resuming this one.
            if (!met) { Expect(false, "timed out"); EndTest(); }
            stWait = null;
            // A wait that ended the test leaves stCur null; returning here makes the next test
            // start on a later frame rather than in this one.
            if (stCur == null) return;
        }
        // Move on while the test itself does not ask for time; one that does wait, wait.
        while (true)
        {
            // stIndex starts one before the first test, so this increment is what reaches test
            // zero; past the last test the run finishes and the program closes.
            if (stCur == null && ++stIndex >= stTests.Count) { FinishSelfTest(); return; }
            if (stCur == null)
            {
                St.Lines.Clear();
                stClock.Restart();
                // Creating the enumerator runs no test code yet for an iterator, but a Body that
                // throws while building its sequence is caught here and ends that test.
                try { stCur = St.Body().GetEnumerator(); }
                catch (Exception ex) { Expect(false, "start: " + ex.Message); EndTest(); continue; }
            }
            bool more;
            try { more = stCur.MoveNext(); }
            catch (Exception ex)
            {
                Expect(false, "exception: " + ex.GetType().Name + ": " + ex.Message);
                Note(ex.StackTrace?.Split('\n').FirstOrDefault()?.Trim() ?? "");
                EndTest(); continue;
            }
            // A test that ran to its end is closed and the loop goes straight on to the next test
            // in the same frame.
            if (!more) { EndTest(); continue; }
            switch (stCur.Current)
            {
                case int n: stFrames = n; return;
                case string s when s.StartsWith("shot:"): stShot = s[5..]; return;
                // A tuple from Until or Settle arms a wait with its own deadline measured on the
                // ImGui clock; Settle's inner deadline is on the wall clock and ends 30 seconds
                // before this one, so the condition times out on its own and "timed out" is not
                // reported.
                case (Func<bool> cond, double secs): stWait = cond; stWaitUntil = ImGui.GetTime() + secs; return;
                // Any other yielded value, including null, waits a single frame.
                default: stFrames = 1; return;
            }
        }
    }

    static double ImGui_Time() => ImGui.GetTime();

    void EndTest()
    {
        St.Done = true;
        St.Ms = stClock.ElapsedMilliseconds;
        // Disposing the enumerator runs any finally blocks left in the test body; an exception
        // there must not stop the run.
        try { stCur?.Dispose(); } catch { }
        stCur = null;
        // The report is rewritten after each test so that a run cut short still leaves a readable
        // account.
        WriteSelfTestReport(false);
    }

    /// <summary>Takes the pending picture once the frames have been drawn. Called from the render loop,
    /// right after the frame has gone through the device.</summary>
    void SelfTestAfterRender()
    {
        if (SelfTestDir == null) return;
        RecordFrame();
        if (stShot == null) return;
        var name = $"{++stShotN:00}_{stShot}.png";
        try { gpu.Capture(StPath("shots", name)); Note("screenshot " + name); }
        catch (Exception ex) { Expect(false, "screenshot failed: " + ex.Message); }
        stShot = null;
        // Without a timer no frame is drawn after a capture, so one frame of delay is needed here;
        // otherwise stFrames stays at zero and the run waits forever.
        stFrames = 1;               // and the next test's picture: no drawn frame without a timer, so without this the self test waits forever
    }

    /// <summary>Also written as the tests go along, so a screenshot cut short by the self test is still
    /// explained in words instead of being an unexplained picture.</summary>
    void WriteSelfTestReport(bool final)
    {
        var sb = new StringBuilder();
        int pass = stTests.Count(t => t.Done && !t.Failed), fail = stTests.Count(t => t.Done && t.Failed);
        sb.AppendLine($"Landenor self test  {DateTime.Now:yyyy-MM-dd HH:mm}  GPU {gpu.Width}x{gpu.Height} MSAA {gpu.SampleCount}");
        // Finished tests and the one running now are listed; tests not yet reached are left out.
        foreach (var t in stTests.Where(t => t.Done || t == stTests.ElementAtOrDefault(stIndex)))
        {
            sb.AppendLine($"{(t.Done ? (t.Failed ? "FAIL" : "PASS") : "....")} {t.Name}  ({t.Ms} ms)");
            foreach (var l in t.Lines) sb.AppendLine(l);
        }
        sb.AppendLine(final ? $"\n{pass} passed, {fail} failed" : $"\n(running) {pass} passed, {fail} failed");
        // A failed report write is ignored so that it cannot end the run.
        try { File.WriteAllText(StPath("report.txt"), sb.ToString()); } catch { }
    }

    void FinishSelfTest()
    {
        WriteSelfTestReport(true);
        // done.txt is written only after the final report, so whatever waits for it finds the
        // finished report already in place.
        File.WriteAllText(StPath("done.txt"), "done");
        SelfTestDir = null;         // so that closing does not ask to save
        Dirty = false;
        form.BeginInvoke(new Action(() => form.Close()));
    }

    SceneObject Obj(string name) => Scene.Objects.LastOrDefault(o => o.Name == name);   // the one made last, so a dropped part of an existing name, which the importer keeps and adds into a second box, does not hand a test the empty one
    void SelectOnly(params SceneObject[] objs)
    {
        Selected.Clear();
        foreach (var o in objs) Selected.Add(o.Id);
        // objs must hold at least one object, because Last throws on an empty array.
        ActiveId = objs.Last().Id;
        SelectionChanged();
    }

    SceneObject Prim(CreateKind k, Vector3 at)
    {
        Cursor3D = at;
        AddPrimitive(k);
        adjustOpen = false;
        // If lastAdd is null or no longer found, the newest object in the scene stands in for it.
        return Scene.Find(lastAdd?.Id ?? -1) ?? Scene.Objects.Last();
    }

    // ---------------------------------------------------------------- session

    /// <summary>An empty scene with the defaults, as when the program opens. For the self test, which must
    /// start from what the program opens with, not from whatever the previous test left behind.</summary>
    void Fresh()
    {
        var o = Current;
        // An open modifier edit is saved and closed before the scene is replaced, so its state is
        // not carried into the next test.
        if (o?.ModEdit != null) EndModifierEdit(o, true);   // the self test cleared the history right before
        if (PlayOn) { Note("Play was on, started by: " + playStartedBy); StopPlay(); }
        if (MapMode) SetMapMode(false);
        if (Settings.Mode != UiMode.Blender) SetMode(UiMode.Blender);   // Modeling re-parents the panels
        AnimPlaying = false;
        AutoKey = false;
        keySel.Clear();
        animFrame = 0;
        ycdWindow = false;
        ShowPanel = true;
        Level = SubObject.None;
        Dirty = false;
        NewScene();
        Cursor3D = Vector3.Zero;
        importReportOpen = false;
        checkOpen = false;
    }

    /// <summary>Looks at the map from fixed spots after 3, 10 and 30 seconds each, and notes frame time,
    /// loading, memory and what lies under a grid of points on the screen.</summary>
    IEnumerable<object> CompareTest(string gtaFolder)
    {
        Fresh();
        SetMapMode(true);
        ClearMapBuild();
        if (game == null)
        {
            Settings.GtaFolder = gtaFolder;
            if (gameTask == null || gameTask.IsCompleted) StartGameLoad(gtaFolder);
        }
        // The game load and the map index get long upper limits and stop as soon as their objects
        // exist; a game error also ends the first wait.
        yield return Until(() => game != null || gameError != null, 400);
        yield return Until(() => world != null, 600);
        if (world == null)
        {
            Expect(false, "map index");
            SetMapMode(false);
            yield break;
        }
        yield return Until(() => !Settings.MapLodTree || worldEnts != null || worldEntsTask is { IsCompleted: true }, 300);

        var cam = Viewports[ActiveViewport].Camera;
        float fov0 = cam.Fov;
        // A fixed field of view and hour keep pictures from different runs comparable; the old
        // field of view is put back at the end.
        cam.Fov = 1.0471976f;       // 60 degrees
        Hour = 13;
        Settings.MapWeather = "Clear";
        Note($"settings: shadows {Settings.MapShadowDistance:0} m (4096), haze {Settings.MapFogDistance:0} m, view distance x{Settings.MapViewDistance:0.##}, HDR {Settings.MapHdr}, occlusion {Settings.MapOcclusion}, glow {Settings.MapBloom}, clouds {Settings.MapClouds}");

        foreach (var (name, eye, yaw, pitch) in CompareSpots)
        {
            // The camera orbits its target, so the eye is set by placing the target NodeRow ahead
            // of the spot along the view, with yaw turned half a turn and pitch negated.
            cam.Yaw = yaw + MathF.PI;
            cam.Pitch = -pitch;
            cam.Distance = NodeRow;
            cam.Target = eye + cam.Forward * NodeRow;
            var t0 = DateTime.Now;
            foreach (int sec in new[] { 3, 10, 30 })
            {
                while ((DateTime.Now - t0).TotalSeconds < sec) yield return Frames(1);
                int s0 = stDts.Count;
                yield return Frames(20);
                // Frame time is the median of the 20 frames that follow, with zero times left out;
                // with 20 samples it is the 11th smallest, index 10.
                var dts = stDts.Skip(s0).Where(x => x > 0).OrderBy(x => x).ToList();
                Note($"{name} +{sec} s: frame {(dts.Count > 0 ? dts[dts.Count / 2] * 1000f : 0f):0.0} ms, models loading {archLoading}, textures waiting {renderer.Textures.Pending}, drawn {MapVisible:N0}; profile {ProfileText(7)}; draws {renderer.StatDraws:N0}, triangles {renderer.StatTris:N0}; memory: process {Process.GetCurrentProcess().PrivateMemorySize64 / (1024 * 1024):N0} MB, managed {GC.GetTotalMemory(false) / (1024 * 1024):N0} MB, map engine on the card {MapEngineGpuBytes / (1024 * 1024):N0} MB, own textures {renderer.Textures.GpuBytes / (1024 * 1024):N0} MB, own meshes {renderer.MeshCount}");
                yield return Shot($"cmp_{name}_{sec}s");
                if (name == "sea_close" && sec == 30)
                {
                    bool waves0 = Settings.MapWaterWaves;
                    Settings.MapWaterWaves = false;
                    yield return Frames(10);
                    yield return Shot("cmp_sea_close_flat");
                    // Each water setting and debug mode is put back after its picture, so the
                    // following marks and spots are shot with the normal settings.
                    Settings.MapWaterWaves = waves0;
                    float pitch0 = cam.Pitch;
                    cam.Pitch = 1.2f;
                    cam.Target = eye + cam.Forward * NodeRow;
                    yield return Frames(10);
                    yield return Shot("cmp_sea_close_down");
                    Settings.MapWaterWaves = false;
                    yield return Frames(10);
                    yield return Shot("cmp_sea_close_down_flat");
                    Settings.MapWaterWaves = waves0;
                    Note($"water renderer: surface vertices {gameWater?.SurfaceVertices}, grid indices {gameWater?.GridIndices}, open water {gameWater?.OpenWater}, eye {cam.Eye}, sea height there {gameWaterData?.HeightAt(cam.Eye.X, cam.Eye.Y)}");
                    GameWaterRenderer.DebugSolid = 1;
                    yield return Frames(5);
                    yield return Shot("cmp_sea_debug_red");
                    GameWaterRenderer.DebugSolid = 2;
                    yield return Frames(5);
                    yield return Shot("cmp_sea_debug_red_nodepth");
                    GameWaterRenderer.DebugSolid = 0;
                    Settings.MapWaterWaves = waves0;
                    cam.Pitch = pitch0;
                    // The target is set again after the pitch is restored, because it depends on
                    // cam.Forward.
                    cam.Target = eye + cam.Forward * NodeRow;
                }
                if (PlayOn) Note("Play is on during the comparison (started by " + playStartedBy + ")");
                if (sec == 3) Expect(!gameWaterFailed, $"the water shader works (failed {gameWaterFailed}; status: {status})");
                if (sec == 3)
                    Note($"water: quads {gameWaterData?.Quads.Count}, drawn by the game water {gameWater != null}, failed {gameWaterFailed}, task {gameWaterTask?.Status}, look {MapNrLookOn}, HDR {mapLight.IsHdr}, image {hdrImage != null}, DX11 {gpu.FeatureLevel11}, water on {Settings.MapWater}; colour maps {gameWaterData?.ColorMaps.Count}, ocean waves {gameWaterData?.OceanWaves != null}, shore {gameWaterData?.ShoreWaves != null}, ripples {gameWaterData?.Ripples != null}, foam {gameWaterData?.Foam != null}, caustics {gameWaterData?.Caustics != null}, errors: {string.Join(" | ", gameWaterData?.Errors ?? new List<string>())}; {status}");
            }

            var vp = Viewports[ActiveViewport];
            var picks = new List<string>();
            for (int row = 1; row <= 4; row++)
                for (int col = 1; col <= 4; col++)
                {
                    // A 4 by 4 grid at fifths of the viewport; for a 1000-pixel-wide view the
                    // columns fall at 200, 400, 600 and 800.
                    var at = new Vector2(vp.X + vp.W * col / 5f, vp.Y + vp.H * row / 5f);
                    var hit = GpuPickMap(vp, at, null);
                    if (hit?.Object == null) { picks.Add($"({col},{row}) nothing"); continue; }
                    var ob = hit.Value.Object;
                    var mesh = ob.Mesh;
                    string mats = mesh != null && mesh.Faces.Count > 0 && mesh != GpuOnlyStub
                        ? string.Join("/", mesh.Faces.Select(f => f.MatId).Distinct().Take(3).Select(id =>
                        {
                            var t = Scene.Material(id);
                            return t == null ? "?" : t.Shader + ":" + Path.GetFileName(t.DiffuseTexture ?? "-");
                        }))
                        : "gpu only";
                    if (mats == "gpu only")
                    {
                        var key = ob.InstanceKey;
                        // Only meshes drawn on the card alone are looked up in the cache, by the
                        // hex hash after "map:".
                        if (key != null && key.StartsWith("map:") && uint.TryParse(key.Substring(4), NumberStyles.HexNumber, null, out uint hash))
                        {
                            var cached = FromCache(hash);
                            if (cached != null)
                                mats = "cached: " + string.Join("/", cached.R.Materials.Take(3).Select(m =>
                                    m.Shader + ":" + Path.GetFileName(m.DiffuseTexture ?? "-") + (m.Layer(1) != null ? "+layers" : "")));
                        }
                    }
                    picks.Add($"({col},{row}) {ob.Name} {hit.Value.Distance:0} m [{mats}]");
                }
            Note(name + ": model reads so far: " + LoadTimesText());
            int waiting = archSlots.Values.Count(x => x.State == 0);
            int reading = archSlots.Values.Count(x => x.State == 1);
            // GpuOnly slots are counted as ready whatever their state, so these four totals may
            // add up to more than the number of slots.
            int ready = archSlots.Values.Count(x => x.State == 2 || x.GpuOnly);
            int failed = archSlots.Values.Count(x => x.State == 3);
            Note($"{name}: models waiting {waiting}, reading {reading}, ready {ready}, failed {failed}; chosen {worldSel.Count}, families waiting for their detail {worldBlocked.Count}, parents standing in {worldFallbacks}, wanted {worldWanted.Count}");
            Note(name + " picks: " + string.Join(" | ", picks));
        }

        // The third spot is looked at again with the view distance at x1, to compare with the
        // setting that was used for the earlier pictures.
        var (farName, farEye, farYaw, farPitch) = CompareSpots[2];
        float view0 = Settings.MapViewDistance;
        Settings.MapViewDistance = 1;
        cam.Yaw = farYaw + MathF.PI;
        cam.Pitch = -farPitch;
        cam.Distance = NodeRow;
        cam.Target = farEye + cam.Forward * NodeRow;
        var start = DateTime.Now;
        while ((DateTime.Now - start).TotalSeconds < 20) yield return Frames(1);
        Note($"{farName} at view distance x1 after 20 s: models loading {archLoading}, chosen {worldSel.Count}, drawn {MapVisible:N0}, families waiting {worldBlocked.Count}");
        yield return Shot("cmp_" + farName + "_x1");
        Settings.MapViewDistance = view0;
        cam.Fov = fov0;
        SetMapMode(false);
    }

    IEnumerable<object> MapModeTest(string gtaFolder) => OwnMapPath(MapModeOwnPathTest(gtaFolder));

}
