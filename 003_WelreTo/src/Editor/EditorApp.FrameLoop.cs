/*
 * Runs one editor frame: Frame draws every UI window inside an exception guard, handles input or
 * play mode, ticks background pumps, prepares lighting, renders the visible viewports between GPU
 * timer marks, draws overlays and ImGui, presents, then does periodic collection. A section
 * profiler records each stretch of time since the previous Prof call into FrameProfile as a moving
 * average and into profCur as this frame's raw time. The "collect" section ends the frame, sums it
 * and may update the worst-frame record. Helpers lay out the viewport grid, cache edge lists per
 * object version and resolve the current object.
 */
using System.Diagnostics;
using System.Numerics;
using ImGuiNET;
using WelreTo.Core;
using WelreTo.Core.Mesh;
using WelreTo.Core.Scenes;
using WelreTo.Rendering;
using WelreTo.UI;
using SharpDX.Direct3D11;
using SW = System.Windows.Forms;

namespace WelreTo.Editor;

/// <summary>Landenor front end: main menu, style toolbar, scene explorer, properties editor, four viewports.</summary>
public sealed partial class EditorApp : IDisposable, WelreTo.Core.Addons.IAddonHost
{
    /// <summary>
    /// Creates and stores an empty selection the first time an object is asked for, so later edits
    /// persist. A null object gets a fresh, unstored selection, so changes to it are lost.
    /// </summary>
    public PolySelection SubSel(SceneObject? o)
    {
        if (o is null) return new PolySelection();
        if (!subSel.TryGetValue(o.Id, out var s)) subSel[o.Id] = s = new PolySelection();
        return s;
    }
    public double GpuViewMs => gpuTimer?.Ms ?? 0;

    /// <summary>
    /// Zeroes the worst-frame record and the renderer's slowest upload, so the next "collect"
    /// section starts comparing from zero.
    /// </summary>
    public void ResetWorstFrame()
    {
        WorstFrameMs = 0; worstFrame = new List<string>();
        renderer.SlowestUploadMs = 0; renderer.SlowestUpload = null;
    }
    public string WorstFrameText()
        => $"slowest frame {WorstFrameMs:0} ms: " + string.Join(", ", worstFrame!);
    /// <summary>
    /// Lists the n largest non-viewport sections by smoothed time, then every "view: " entry with
    /// its six-character prefix stripped, so "view: Top" prints as "Top 3.2".
    /// </summary>
    public string ProfileText(int n = 6)
        => string.Join(", ", FrameProfile.Where(kv => !kv.Key.StartsWith("view: ")).OrderByDescending(kv => kv.Value).Take(n).Select(kv => $"{kv.Key} {kv.Value:0.0}"))
         + " | " + string.Join(", ", FrameProfile.Where(kv => kv.Key.StartsWith("view: ")).Select(kv => $"{kv.Key[6..]} {kv.Value:0.0}"))
         + $"  [graphics card: views {GpuViewMs:0.0}]";

    /// <summary>
    /// With the panel shown, the outliner gets the PlayRadius fraction of the height between the
    /// toolbar and the status bar, floored. Otherwise it gets the full height.
    /// </summary>
    private float OutlinerH => ShowPanel ? MathF.Floor((gpu.Height - menuH - toolbarH - statusH) * PlayRadius) : gpu.Height - menuH - toolbarH - statusH;

    private void LayoutViewports()
    {
        // The content rectangle excludes the explorer, panel, paint shelf, status bar, timeline
        // and asset dock. It is clamped to at least 50 pixels each way.
        float x0 = ShowExplorer ? explorerW : 0;
        float y0 = menuH + toolbarH;
        float x1 = gpu.Width - (ShowPanel ? panelW : 0);
        float y1 = gpu.Height - statusH - (TimelineOpen ? TimelineH : 0) - AssetDockH;
        if (PaintShelfVisible)
        {
            x1 -= ShelfW;   // dock the paint shelf on the right
            shelfRect = (x1, y0, ShelfW, y1 - y0);
        }
        float w = MathF.Max(x1 - x0, 50);
        float h = MathF.Max(y1 - y0, 50);
        // Only the active viewport is resized here; the others keep their old rectangles, and
        // Frame skips rendering them.
        if (Maximized)
        {
            var v = Viewports[ActiveViewport];
            v.X = x0; v.Y = y0; v.W = w; v.H = h;
            return;
        }
        // For w=801 and h=600, vw=400 and vh=300. Viewport 0 spans x0 to x0+398, viewport 1 starts
        // at x0+402 and viewport 2 at y0+302, leaving a 4-pixel gutter.
        float vw = MathF.Floor(w / 2), vh = MathF.Floor(h / 2), gap = 2;
        for (int i = 0; i < 4; i++)
        {
            var v = Viewports[i];
            v.X = x0 + (i % 2) * (vw + gap);
            v.Y = y0 + (i / 2) * (vh + gap);
            v.W = vw - gap;
            v.H = vh - gap;
        }
    }

    private EdgeKey[] Edges(SceneObject o)
    {
        // Entries are keyed by object id and reused only while o.Version matches. The edges are
        // the keys of the mesh's edge map.
        if (edgeCache.TryGetValue(o.Id, out var e) && e.ver == o.Version) return e.edges;
        var arr = o.Mesh.BuildEdgeMap().Keys.ToArray();
        edgeCache[o.Id] = (o.Version, arr);
        return arr;
    }

    private EdgeKey[] EvalEdges(SceneObject o)   // wires of the modified shape (modifier chain applied)
    {
        // Objects without modifiers share the base edge cache. Modified results are cached
        // separately and refreshed only when Version changes.
        if (o.Modifiers == null || o.Modifiers.Count == 0) return Edges(o);
        if (evalEdgeCache.TryGetValue(o.Id, out var e) && e.ver == o.Version) return e.edges;
        var arr = o.Evaluated(false, false).BuildEdgeMap().Keys.ToArray();
        evalEdgeCache[o.Id] = (o.Version, arr);
        return arr;
    }

    /// <summary>
    /// Prefers the active object if it is selected. Otherwise only a single selection yields an
    /// object, so several selections without a selected active one give null.
    /// </summary>
    public SceneObject? Current => Scene.Find(ActiveId) is { } a && Selected.Contains(a.Id)
        ? a : Selected.Count == 1 ? Scene.Find(Selected.First()) : null;

    public void SetStatus(string s) { status = s; statusTime = ImGui.GetTime(); }

    public Core.Gta.GtaGlobalLights Lights => InteriorLight
        ? Core.Gta.GtaLighting.Interior(InteriorLevel)
        : Core.Gta.GtaLighting.TimeOfDay(Hour, InteriorLevel);

    private void UpdateTitle()
    {
        string file = MapMode ? (MapWorkFile != null ? Path.GetFileName(MapWorkFile) + " (MAP)" : "MAP")
            : (CurrentFile != null ? Path.GetFileName(CurrentFile) : "Untitled");
        form.Text = file + (Dirty ? " *" : "") + " - Landenor"
            + (SelfTestDir != null ? "   [AUTOMATIC TEST RUNNING - DO NOT TOUCH]" : "");
    }

    private static Vector4 V4(Vector3 c, float a = 1f) => new(c, a);

    /// <summary>
    /// Returns the result of Present. While recording, dt is forced to a fixed step before any
    /// input or UI update uses it.
    /// </summary>
    public bool Frame(float dt)
    {
        if (recordDir != null) dt = 1f / 30f;   // fixed timestep while recording so playback is smooth
        Input.BeginFrame();
        imgui.NewFrame(gpu.Width, gpu.Height, dt);
        DeviceContext ctx = gpu.Context;

        // An exception skips the rest of this block but not the rendering below. It is kept in
        // frameError and rethrown after Present.
        try
        {
            ProfStart();
            renderer.Textures.FrameBudgetMs = MapMode ? 4 : 0;
        renderer.Textures.BeginFrame();
            DrawMainMenu();
            DrawToolbar();
            Prof("menus");
            DrawSceneExplorer();
            Prof("outliner");
            DrawPropertiesEditor();
            Prof("properties");
            DrawSplitters();
            DrawStatusBar();
            DrawTimeline();
            DrawYcdWindow();
            DrawMaterialEditor();
            DrawDialogs();
            DrawModelExport();
            DrawMapPlacementDialog();
            DrawNodeEditor();
            DrawPopups();
            if (cubeProj != null) DrawCubeProjectionPanel();
            else if (lastMeshOp != null) DrawMeshOpPanel();
            else DrawAdjustPanel();
            DrawImportPanel();
            PumpTripoJobs();
            DrawHub();
            LayoutViewports();
            DrawViewportLabels();
            MapModelBanner();
            LoadAddons();
            DrawLibraryWindow();
            DrawInteriorAiWindow();
            DrawPreferences();
            DrawSearch();
            DrawPaintShelf();
            DrawPaintToolStrip();
            DrawSculptPanel();
            DrawPhotoRender();
            Prof("windows");
            MaterialDropCheck();
            HandleShortcuts();
            AnimFrameUpdate(dt);
            // Walking and viewport input run only on frames where PlayFrame returns false.
            if (!PlayFrame(dt))
            {
                WalkCamera(dt);
                HandleViewportInput();
            }
            Prof("input");
            // The loader hooks are installed lazily. Each frame re-checks them and sets them only
            // while they are still null.
            if (Core.Gta.Library.TextureReader.BitmapLoader == null)
                Core.Gta.Library.TextureReader.BitmapLoader = LoadImageRgba;
            if (Core.Paint.BrushTips.PackFolder == null)
                Core.Paint.BrushTips.PackFolder = Path.Combine(AppContext.BaseDirectory, "Assets", "paint", "alphas");
            PaintFrame();
            AutosaveFrame();
            DrawChecker();
            PumpImports();
            DrawGameBrowser();
            DrawCharacters();
            DrawOpenBrowser();
            DrawAssetBrowser();
            AssetDropOnView();
            DrawModular();
            DrawUvEditor();
            DrawRoomBuilder();
            PumpSend();
            DrawBridgeHelp();
            DrawScriptConsole();
            Prof("tools");
            SelfTestTick(dt);
            inApi = true;
            // The finally block clears inApi even if Pump throws.
            try { Api.Pump(64); } finally { inApi = false; }
        }
        catch (Exception ex) { SetStatus("Error: " + ex.Message); frameError = ex; }
        TrackSelection();
        UpdateTick();
        // Runs once, after the first UI pass, to start the update check and addon startup.
        if (!updateStarted) { updateStarted = true; AutoCheckUpdates(); StartupAddons(); }
        ApplyViewLens();
        ModEditGuard();
        SkinTick();
        // In map mode instances sync on every tenth frame only; otherwise they sync every frame.
        if (!MapMode || (syncTick = syncTick + 1) % 10 == 0) Scene.SyncInstances();
        Prof("sync");
        PumpPreview();
        { long t0 = Stopwatch.GetTimestamp(); MapFrame(); Slow("map frame (streaming, model loads)", t0, 60); } Prof("map");
        RenderPreview(dt);
        PumpThumbs();
        { long t0 = Stopwatch.GetTimestamp(); PrepareLighting(); Slow("lighting (all)", t0, 100); }
        MapEngineUpdate(); Prof("map engine");
        Prof("lighting");

        gpu.BindBackBuffer();
        ctx.ClearRenderTargetView(gpu.BackBufferView, new(0.27f, 0.27f, 0.27f, 1f));
        renderer.UploadBudgetMs = MapMode ? 12 : 0;
        renderer.BeginFrameUploads();
        PumpSplats(); splats?.BeginFrame();
        // The timer is created on first use and brackets only the viewport renders, which is what
        // GpuViewMs reports.
        gpuTimer ??= new GpuTimer(gpu.Device);
        gpuTimer.Begin(ctx);
        for (int i = 0; i < Viewports.Length; i++)
            if (!Maximized || i == ActiveViewport) RenderViewport(Viewports[i], i == ActiveViewport);
        gpuTimer.End(ctx);
        renderer.FogOff();
        Prof("viewports");

        // Resets the scissor to the full back buffer before overlays and ImGui draw.
        ctx.Rasterizer.SetScissorRectangle(0, 0, gpu.Width, gpu.Height);
        try { DrawOverlays(); } catch (Exception ex) { SetStatus("Error: " + ex.Message); frameError = ex; }
        Prof("overlays");
        imgui.Render();
        Prof("imgui");

        SelfTestAfterRender();
        PumpShotQueue();
        // The capture runs after ImGui renders and before Present, so the image includes the UI.
        // The path is cleared whether the capture succeeds or fails.
        if (apiShotPath != null)
        {
            try { Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(apiShotPath))!); gpu.Capture(apiShotPath); }
            catch (Exception ex) { SetStatus("Screenshot failed: " + ex.Message); }
            apiShotPath = null;
        }

        bool again = gpu.Present(vsync: true);
        Prof("present");
        // collectTick is not yet incremented here. Renderer collection runs every 10 frames, or
        // every 30 in map mode, and outside map mode also whenever the object count changed.
        if (collectTick % (MapMode ? 30 : 10) == 0 || (Scene.Objects.Count != collectCount && !MapMode))
        {
            renderer.Collect(Scene); collectCount = Scene.Objects.Count;
        }
        // Prunes wire data against the set of live object ids every 30 frames, or every 300 in map
        // mode.
        if (++collectTick % (MapMode ? 300 : 30) == 0)
            wires.Collect(Scene.Objects.Select(o => o.Id).ToHashSet());
        // Fires on ticks 10, 30, 50 and so on, but only when no modal, painting or transform is in
        // progress.
        if (collectTick % 20 == 10 && !ModalActive && !painting && !transforming)
            Undo.Prefreeze(Scene);
        UpdateTitle();
        Prof("collect");
        // Rethrowing after Present keeps this frame on screen and keeps the inner exception.
        if (frameError is { } fe) { frameError = null; throw new InvalidOperationException(fe.Message, fe); }
        return again;
    }

    void ProfStart()
    {
        // Baselines for GC pause, upload and texture time, so Prof reports this frame's deltas.
        profSw.Restart(); profGatherMs = 0;
        profGc0 = GC.GetTotalPauseDuration(); profUp0 = renderer.UploadMs; profTex0 = renderer.Textures.LoadMs;
    }

    /// <summary>Times one viewport's render for the perf breakdown.</summary>
    private void VpProf(string name)
    {
        // Uses its own stopwatch, so each call measures the time since the previous VpProf call or
        // restart.
        double ms = vpSw.Elapsed.TotalMilliseconds;
        vpSw.Restart();
        string key = "view: " + name;
        // Exponential moving average: a previous 2.0 and a new 4.0 give 2.2. The first sample is
        // stored as is.
        FrameProfile[key] = FrameProfile.TryGetValue(key, out double prev) ? prev * 0.9 + ms * 0.1 : ms;
    }

    void Prof(string section)
    {
        double ms = profSw.Elapsed.TotalMilliseconds;
        profSw.Restart();
        FrameProfile[section] = FrameProfile.TryGetValue(section, out double prev) ? prev * 0.9 + ms * 0.1 : ms;
        // profCur keeps the raw time for this frame only, which feeds the sum below.
        profCur[section] = ms;
        // "collect" is the last section Frame records, so it closes the frame's totals.
        if (section == "collect")
        {
            double sum = profCur.Values.Sum();
            // CPU time is the frame sum minus the present section.
            LastFrameCpuMs = sum - (profCur.GetValueOrDefault("present"));
            if (sum > WorstFrameMs)
            {
                WorstFrameMs = sum;
                worstFrame = profCur.OrderByDescending(kv => kv.Value).Take(5).Select(kv => $"{kv.Key} {kv.Value:0.0}").ToList();
                // what *inside* the long sections cost this frame - map culling/gather, mesh uploads, textures, GC pauses
                worstFrame.Add($"(of which mesh uploads {renderer.UploadMs - profUp0:0.0}" + (renderer.SlowestUpload != null ? $" - slowest {renderer.SlowestUpload}" : "")
                    + $", textures {renderer.Textures.LoadMs - profTex0:0.0}, map culling {profGatherMs:0.0}, GC pause {(GC.GetTotalPauseDuration() - profGc0).TotalMilliseconds:0.0})");
            }
            // Cleared so the next frame's sum starts empty.
            profCur.Clear();
        }
    }
}
