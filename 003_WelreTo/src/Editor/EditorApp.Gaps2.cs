using System.Numerics;
using System.Windows.Forms;
using ImGuiNET;
using WelreTo.Core.Gta;
using WelreTo.Core.Gta.Map;
using WelreTo.Core.Mesh;
using WelreTo.Core.Scenes;
using WelreTo.UI;

namespace WelreTo.Editor;

// Members the EditorApp files call and no file held (gap list 01).
public sealed partial class EditorApp
{
    /// <summary>What an object's modifier stack makes of it, in one line: points, faces and the
    /// size of the result, so a step that changes the shape shows as a different line.</summary>
    private static string ModSummary(SceneObject o)
    {
        var m = o.Evaluated();
        if (m.Verts.Count == 0) return $"0 points, {m.Faces.Count} faces";
        Vector3 mn = m.Verts[0], mx = m.Verts[0];
        foreach (var v in m.Verts) { mn = Vector3.Min(mn, v); mx = Vector3.Max(mx, v); }
        var s = mx - mn;
        return $"{m.Verts.Count} points, {m.Faces.Count} faces, {s.X:0.000} x {s.Y:0.000} x {s.Z:0.000} m";
    }

    /// <summary>An empty scene with one box of the Create menu's size at the origin, selected.</summary>
    private SceneObject NewCube()
    {
        Dirty = false;
        NewScene();
        return Prim(CreateKind.Box, Vector3.Zero);
    }

    /// <summary>A middle-button drag from <paramref name="at"/> by <paramref name="by"/> over
    /// <paramref name="frames"/> frames; the milliseconds per frame go into <paramref name="times"/>.</summary>
    private IEnumerable<object> MiddleDrag(Vector2 at, Vector2 by, int frames, List<double> times) =>
        new MiddleDragLocals { owner = this }.DragBy(at, by, frames, times);

    /// <summary>Splits every face of the object six times over (a box becomes about 25 000 quads),
    /// for the tests that need a heavy scene.</summary>
    private static void MakeHeavy(SceneObject o)
    {
        for (int i = 0; i < 6; i++) MeshOps.Tessellate(o.Mesh, null);
        o.Touch();
    }

    /// <summary>Applies one edit of the light panel to the selected lights.</summary>
    private void Hue(Action change)
    {
        change();
        Dirty = true;
    }

    /// <summary>Queues for loading every map of the game whose entities reach within
    /// <paramref name="radius"/> metres of <paramref name="spot"/> and that is not open yet.</summary>
    private void LoadAreaAt(Vector3 spot, float radius)
    {
        if (world == null) return;
        foreach (var y in world.Near(spot, radius))
            if (!mapDocs.ContainsKey(y.Name) && !mapLoadQueue.Contains(y)) mapLoadQueue.Enqueue(y);
    }

    // The terrain paint film's waits and strokes, by the scope that holds them.
    private bool GameLoadFinished() => new TerrainPaintScope { owner = this }.GameReady();

    private bool ImportFinished() => new TerrainPaintScope { owner = this }.ImportsDone();

    private string LayerName(GtaMaterial tm, int i) => new TerrainPaintScope { owner = this, tm = tm }.LayerName(i);

    /// <summary>Screen points of the selected ground under fractions of the box mn..mx, in the
    /// active view; points off the ground or near the view's edge are left out.</summary>
    private List<Vector2> GroundPath(Vector3 mn, Vector3 mx, (float fx, float fy)[] pts) =>
        new TerrainPaintScope { owner = this, mn = mn, mx = mx, ground = Current, vp = Viewports[ActiveViewport] }.ScreenPoints(pts);

    // ---- knife and loop cut: the end of the line, the header and the option panels ----

    /// <summary>Where the knife line ends now: the mouse, turned onto the nearest step of the
    /// angle snap (1-4 keys; Shift alone gives 45 degree steps) around the first point.</summary>
    private Vector2 KnifeEnd()
    {
        var m = Input.Mouse;
        if (!knifeA.HasValue) return m;
        var a = new Vector2(knifeA.Value.X, knifeA.Value.Y);
        int step = knifeSnap > 0 ? knifeSnap : Input.Shift ? 45 : 0;
        var d = m - a;
        if (step == 0 || d.LengthSquared() < 1e-4f) return m;
        float s = step * MathF.PI / 180f;
        float ang = MathF.Round(MathF.Atan2(d.Y, d.X) / s) * s;
        var dir = new Vector2(MathF.Cos(ang), MathF.Sin(ang));
        return a + dir * Vector2.Dot(d, dir);
    }

    /// <summary>The knife's line at the top of the view, with its current options.</summary>
    private void KnifeHeader() =>
        modal.Header = $"Knife: click two points · snap {(knifeSnap == 0 ? "off" : knifeSnap + "°")} (1-4) · "
                     + $"{(knifeVisibleOnly ? "visible faces only" : "through the mesh")} (V) · {(knifeWorld ? "world axes" : "view")} (A) · Esc to end";

    /// <summary>The knife's options beside the view while the knife is on.</summary>
    private void KnifePanel()
    {
        if (modal.Kind != ModalKind.Knife) return;
        // At the window's right edge, over the properties, so it never takes a click meant for the view.
        var vp = Viewports[ActiveViewport];
        ImGui.SetNextWindowPos(new Vector2(gpu.Width - 8f, vp.Y + 70f), ImGuiCond.Always, new Vector2(1f, 0f));
        ImGui.SetNextWindowBgAlpha(0.92f);
        ImGui.Begin("##knifepanel", ImGuiWindowFlags.AlwaysAutoResize | ImGuiWindowFlags.NoResize | ImGuiWindowFlags.NoCollapse | ImGuiWindowFlags.NoTitleBar
            | ImGuiWindowFlags.NoSavedSettings | ImGuiWindowFlags.NoScrollbar | ImGuiWindowFlags.NoFocusOnAppearing);
        Ui.Heading("Knife");
        bool changed = false;
        ImGui.TextUnformatted("Angle snap");
        foreach (int a in new[] { 0, 15, 45, 90 })
        {
            ImGui.SameLine();
            if (ImGui.RadioButton(a == 0 ? "off" : a + "°", knifeSnap == a)) { knifeSnap = a; changed = true; }
        }
        changed |= ImGui.Checkbox("Visible faces only (V)", ref knifeVisibleOnly);
        changed |= ImGui.Checkbox("World axes (A)", ref knifeWorld);
        if (changed) KnifeHeader();
        ImGui.End();
    }

    /// <summary>The loop cut's options beside the view while the tool is on.</summary>
    private void LoopCutPanel()
    {
        if (modal.Kind != ModalKind.LoopCut) return;
        // At the window's right edge, over the properties, so it never takes a click meant for the view.
        var vp = Viewports[ActiveViewport];
        ImGui.SetNextWindowPos(new Vector2(gpu.Width - 8f, vp.Y + 70f), ImGuiCond.Always, new Vector2(1f, 0f));
        ImGui.SetNextWindowBgAlpha(0.92f);
        ImGui.Begin("##loopcutpanel", ImGuiWindowFlags.AlwaysAutoResize | ImGuiWindowFlags.NoResize | ImGuiWindowFlags.NoCollapse | ImGuiWindowFlags.NoTitleBar
            | ImGuiWindowFlags.NoSavedSettings | ImGuiWindowFlags.NoScrollbar | ImGuiWindowFlags.NoFocusOnAppearing);
        Ui.Heading("Loop Cut");
        ImGui.SetNextItemWidth(160);
        ImGui.SliderInt("Cuts (wheel)", ref loopCuts, 1, 32);
        ImGui.Checkbox("Across (Tab)", ref loopCross);
        ImGui.End();
    }

    /// <summary>Where a screen point meets the ground (z = 0), or the plane through the view's
    /// target facing the eye; snapped to the grid when snapping is on.</summary>
    private bool GridPoint(Viewport vp, Vector2 screen, out Vector3 p)
    {
        var ray = RayAt(vp, screen);
        if (!Picking.RayGround(in ray, 0f, out p) && !Picking.RayPlane(in ray, vp.Camera.Target, -vp.Camera.Forward, out p))
            return false;
        if (Snap) p = new Vector3(SnapValue(p.X, GridStep), SnapValue(p.Y, GridStep), SnapValue(p.Z, GridStep));
        return true;
    }

    /// <summary>Turns the camera a step round its target, one step a frame (for the timings).</summary>
    private static void OrbitCamera(Camera cam, int i) => cam.Orbit(6f, 0f);

    /// <summary>Keys one UV channel of an object at the current frame.</summary>
    private void KeyUv(SceneObject o, string ch, float v)
    {
        Scene.Anim.Track(o.Id, true)!.Curve(ch, true)!.SetKey(CurrentFrame, v);
        Dirty = true;
    }

    /// <summary>Keys the selected objects at the current frame, on the channels the name lists
    /// ("Loc", "Rot", "Scale", or together as "LocRotScale"), as one undo step.</summary>
    private void InsertKeyframe(string what)
    {
        var objs = SelObjects().ToList();
        if (objs.Count == 0) { SetStatus("Select an object to key."); return; }
        var channels = new List<string>();
        if (what.Contains("Loc")) channels.AddRange(WelreTo.Core.Anim.Ch.Loc);
        if (what.Contains("Rot")) channels.AddRange(WelreTo.Core.Anim.Ch.Rot);
        if (what.Contains("Scale")) channels.AddRange(WelreTo.Core.Anim.Ch.Scale);
        Do("Insert keyframe", () => { foreach (var o in objs) Scene.Anim.KeyObject(o, CurrentFrame, channels); });
        SetStatus($"Keyed {objs.Count} object(s) at frame {CurrentFrame:0} ({what}).");
    }

    /// <summary>The visible mesh objects a selected object brings to a join: itself, or the
    /// meshes under a group, Drawable or interior.</summary>
    private IEnumerable<SceneObject> JoinMeshes(SceneObject o)
    {
        if (IsMeshObj(o)) { if (!o.Hidden) yield return o; yield break; }
        foreach (var d in Scene.Descendants(o))
            if (IsMeshObj(d) && !d.Hidden) yield return d;
    }

    /// <summary>Where an object lands when dropped: its lowest point on the first surface straight
    /// below it (the selected objects left out), else on the ground plane; unchanged over nothing.</summary>
    private Vector3 GroundBelow(SceneObject o)
    {
        var (mn, mx) = o.FastWorldBounds();
        var ray = new Ray(new Vector3((mn.X + mx.X) / 2f, (mn.Y + mx.Y) / 2f, mn.Z + 0.01f), -Vector3.UnitZ);
        float z;
        if (Picking.PickObject(Scene, in ray, x => !Selected.Contains(x.Id) && !x.Hidden) is { } hit) z = hit.Point.Z;
        else if (Picking.RayGround(in ray, 0f, out var g)) z = g.Z;
        else return o.Position;
        return o.Position + new Vector3(0, 0, z - mn.Z);
    }

    /// <summary>Starts the downloaded setup and closes this copy, so the setup can replace it.</summary>
    private void InstallUpdate()
    {
        if (updateState != "ready" || updateFile == null || !File.Exists(updateFile)) return;
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(updateFile) { UseShellExecute = true }); }
        catch (Exception e) { updateState = "error: " + e.Message; SetStatus("Update failed: " + e.Message); return; }
        updateState = "installing";
        ClosingForUpdate = true;
        form.BeginInvoke(new Action(() => form.Close()));
    }

    // The smart masks the sofa film lays: worn edges, and dirt in the creases (the corners light
    // does not reach).
    private static bool IsEdgeMask(WelreTo.Core.Paint.SmartMasks.Preset p) => p.Name == "Edge wear";

    private static bool IsCreaseMask(WelreTo.Core.Paint.SmartMasks.Preset p) => p.Name == "Dirt in corners";

    /// <summary>While a shortcut is being recorded (<see cref="keyCapture"/> names its command): the
    /// first key pressed, with Ctrl / Shift / Alt, becomes that command's own key, written as the
    /// keymaps write theirs ("Ctrl+Shift+A", "Numpad 1"); another command holding the same key
    /// loses it. Esc leaves the key as it was.</summary>
    private void KeyCaptureFrame()
    {
        if (keyCapture == null) return;
        if (ImGui.IsKeyPressed(ImGuiKey.Escape, false)) { SetStatus("Shortcut unchanged."); keyCapture = null; return; }
        static string Label(ImGuiKey k) => k switch
        {
            >= ImGuiKey._0 and <= ImGuiKey._9 => ((int)(k - ImGuiKey._0)).ToString(),
            >= ImGuiKey.Keypad0 and <= ImGuiKey.Keypad9 => "Numpad " + (int)(k - ImGuiKey.Keypad0),
            ImGuiKey.KeypadDecimal => "Numpad .", ImGuiKey.KeypadDivide => "Numpad /", ImGuiKey.KeypadMultiply => "Numpad *",
            ImGuiKey.KeypadSubtract => "Numpad -", ImGuiKey.KeypadAdd => "Numpad +", ImGuiKey.KeypadEnter => "Numpad Enter",
            _ => k.ToString(),
        };
        var io = ImGui.GetIO();
        for (var k = ImGuiKey.Tab; k <= ImGuiKey.KeypadEqual; k++)
        {
            if (k is >= ImGuiKey.LeftCtrl and <= ImGuiKey.RightSuper || !ImGui.IsKeyPressed(k, false)) continue;
            string combo = (io.KeyCtrl ? "Ctrl+" : "") + (io.KeyShift ? "Shift+" : "") + (io.KeyAlt ? "Alt+" : "") + Label(k);
            foreach (var other in Settings.CustomKeys.Where(kv => kv.Value == combo && kv.Key != keyCapture).Select(kv => kv.Key).ToList())
                Settings.CustomKeys.Remove(other);
            Settings.CustomKeys[keyCapture] = combo;
            Settings.Save();
            SetStatus($"{keyCapture}: {combo}");
            keyCapture = null;
            return;
        }
    }

    /// <summary>Drag and drop on a row of the paint layer list: a layer dropped on a folder goes
    /// inside it; dropped on any other row it moves there, the rows between shifting by one.</summary>
    private void LayerDragDrop(WelreTo.Core.Paint.TextureSet ts, int i)
    {
        const string type = "PAINT_LAYER";
        if (ImGui.BeginDragDropSource())
        {
            int from = i;
            unsafe { ImGui.SetDragDropPayload(type, (nint)(&from), sizeof(int)); }
            ImGui.TextUnformatted(ts.Layers[i].Name);
            ImGui.EndDragDropSource();
        }
        if (!ImGui.BeginDragDropTarget()) return;
        int src = -1;
        unsafe
        {
            var p = ImGui.AcceptDragDropPayload(type);
            if (p.NativePtr != null) src = *(int*)p.Data;
        }
        ImGui.EndDragDropTarget();
        if (src < 0 || src >= ts.Layers.Count || src == i) return;
        var dragged = ts.Layers[src];
        if (ts.Layers[i].IsFolder && !dragged.IsFolder) { dragged.Folder = ts.Layers[i].Id; ts.Refresh(false); return; }
        int step = Math.Sign(i - src);
        for (int k = src; k != i; k += step) MoveLayer(ts, k, k + step);
    }

    /// <summary>A left click in MAP mode: a parking spot or an occluder of the shown layers, a
    /// model drawn by the map engine, or a game model drawn from the map index (which opens its
    /// map for editing). False leaves the click to the ordinary selection.</summary>
    private bool MapClick(Viewport hv)
    {
        var mouse = Input.Mouse;
        if (CarSpotLayerClick(hv, mouse) || OccluderLayerClick(hv, mouse)) return true;
        if (MapEngineOn && MapEngineClick(hv, mouse)) return true;
        if (GpuPickMap(hv, mouse, o => o.Frozen) is { } hit && hit.Object.Id < 0 && lastPickEnt >= 0)
            return OpenWorldEntity(lastPickEnt);
        return false;
    }

    /// <summary>The mouse while a modal tool runs. The tools with mouse handling of their own get
    /// it; move, rotate, scale, extrude, inset and chamfer follow the mouse (or the typed number)
    /// from where they started. The left button confirms, the right button puts everything back.</summary>
    private void ModalMouse(Viewport? hv)
    {
        switch (modal.Kind)
        {
            case ModalKind.Line: LineMouse(hv); return;
            case ModalKind.Opening: OpeningMouse(hv!); return;
            case ModalKind.LoopCut: LoopCutMouse(hv!); return;
            case ModalKind.FfdLattice or ModalKind.FfdPoints: FfdMouse(hv!); return;
            case ModalKind.WeightPaint: WeightPaintMouse(hv!); return;
            case ModalKind.Knife or ModalKind.QuickSlice: KnifeMouse(hv); return;
            case ModalKind.TargetWeld: TargetWeldMouse(hv); return;
        }
        bool overUi = ImGui.GetIO().WantCaptureMouse;
        if (!overUi && Input.Pressed(MouseButtons.Right)) { CancelModal(); return; }
        var vp = modal.Vp;
        bool typed = NumValue(out float num);
        if (modal.Kind == ModalKind.Translate)
        {
            var axes = modal.Axes;
            Vector3 delta = Vector3.Zero;
            if (typed) delta = modal.Axis >= 0 ? axes[modal.Axis] * num : Vector3.Zero;
            else if (modal.Axis >= 0 && !modal.Plane)
            {
                var a = axes[modal.Axis];
                delta = a * (Picking.RayLineParam(RayAt(vp, Input.Mouse), modal.Pivot, a) - Picking.RayLineParam(RayAt(vp, modal.MouseStart), modal.Pivot, a));
            }
            else
            {
                var n = modal.Axis >= 0 ? axes[modal.Axis] : -vp.Camera.Forward;
                if (Picking.RayPlane(RayAt(vp, Input.Mouse), modal.Pivot, n, out var now)
                    && Picking.RayPlane(RayAt(vp, modal.MouseStart), modal.Pivot, n, out var start))
                    delta = now - start;
            }
            if (!typed) delta = ApplySnaps(vp, delta, modal.Pivot, axes, modal.Axis, modal.Plane);
            ApplyLive(p => p + delta, (pos, rot, sc) => (pos + delta, rot, sc));
            modal.Header = $"Move  X {delta.X:0.000}  Y {delta.Y:0.000}  Z {delta.Z:0.000} m" + (modal.Num.Length > 0 ? "  [" + modal.Num + "]" : "");
        }
        else if (modal.Kind == ModalKind.Rotate)
        {
            // The turn of the mouse round the pivot on screen, added up so it can pass a full turn.
            float cur = MathF.Atan2(Input.Mouse.Y - modal.PivotScreen.Y, Input.Mouse.X - modal.PivotScreen.X);
            float step = cur - modal.LastAngle;
            if (step > MathF.PI) step -= 2 * MathF.PI; else if (step < -MathF.PI) step += 2 * MathF.PI;
            modal.AngleAcc += step; modal.LastAngle = cur;
            var axis = modal.Axis >= 0 ? modal.Axes[modal.Axis] : -vp.Camera.Forward;
            // Screen y runs down, so a clockwise turn on screen is a negative angle about the axis
            // that points at the viewer; an axis pointing away turns the other way.
            float deg = -modal.AngleAcc * 180f / MathF.PI * (Vector3.Dot(axis, -vp.Camera.Forward) < 0 ? -1f : 1f);
            if (typed) deg = num;
            else if (SnapActive && SnapGrid) deg = SnapValue(deg, AngleSnap);
            ApplyRotation(axis, deg * MathF.PI / 180f, modal.Pivot);
            modal.Header = $"Rotate {deg:0.0}°" + (modal.Num.Length > 0 ? "  [" + modal.Num + "]" : "");
        }
        else if (modal.Kind == ModalKind.Scale)
        {
            float f = Vector2.Distance(Input.Mouse, modal.PivotScreen) / MathF.Max(4f, Vector2.Distance(modal.MouseStart, modal.PivotScreen));
            if (typed) f = num;
            else if (SnapActive) f = MathF.Max(0.1f, MathF.Round(f * 10f) / 10f);
            Vector3 fv = modal.Axis < 0 ? new Vector3(f) : Vector3.One;
            if (modal.Axis >= 0)
                for (int i = 0; i < 3; i++)
                    if ((i == modal.Axis) != modal.Plane) fv[i] = f;
            ApplyScale(fv, modal.Pivot, modal.Axes);
            modal.Header = $"Scale {f * 100f:0.0}%" + (modal.Num.Length > 0 ? "  [" + modal.Num + "]" : "");
        }
        else if (modal.Kind is ModalKind.Extrude or ModalKind.Inset or ModalKind.Chamfer && modal.Obj != null)
        {
            // Metres from pixels at the pivot's depth.
            float ppm = MathF.Max(1e-3f, Vector2.Distance(ScreenOf(vp, modal.Pivot + vp.Camera.Right), modal.PivotScreen));
            float v;
            if (typed) v = num;
            else if (modal.Kind == ModalKind.Extrude)
            {
                // Along the faces' normal as it shows on screen.
                var nW = Vector3.Normalize(Vector3.TransformNormal(modal.Normal, modal.Obj.World));
                var d = ScreenOf(vp, modal.Pivot + nW) - modal.PivotScreen;
                v = d.LengthSquared() > 1f ? Vector2.Dot(Input.Mouse - modal.MouseStart, d) / d.LengthSquared() : (modal.MouseStart.Y - Input.Mouse.Y) / ppm;
            }
            else v = MathF.Max(0f, Vector2.Distance(Input.Mouse, modal.PivotScreen) - modal.D0) / ppm;
            if (!typed && SnapActive && SnapGrid) v = SnapValue(v, GridStep);
            ApplyParametric(v);
            modal.Header = $"{modal.Kind} {v:0.000} m" + (modal.Num.Length > 0 ? "  [" + modal.Num + "]" : "");
        }
        if (!overUi && Input.Pressed(MouseButtons.Left)) ConfirmModal();
    }

    /// <summary>Interiors the modular panel lists first when the game has them. None are named
    /// here, so the panel lists the game's interiors in their own order.</summary>
    private static readonly string[] ModFavourites = Array.Empty<string>();

    /// <summary>Self-test (with the game folder): the memory of each part, written into the log
    /// at each stage of a MAP mode session at Legion Square and after leaving it.</summary>
    private IEnumerable<object> MemoryDiag()
    {
        string? gtaFolder = SelfTestArgs.ElementAtOrDefault(0);
        Fresh();
        LogMemory("empty scene");
        SetMapMode(true);
        ClearMapBuild();
        if (game == null && gtaFolder != null)
        {
            Settings.GtaFolder = gtaFolder;
            if (gameTask == null || gameTask.IsCompleted) StartGameLoad(gtaFolder);
        }
        yield return Until(GameLoadFinished, 600);
        LogMemory("game files read");
        yield return Until(() => world != null, 600);
        Expect(world != null, "map index " + gameError);
        if (world == null) { SetMapMode(false); yield break; }
        var legion = new Vector3(195f, -934f, 30f);
        GoTo(legion);
        LoadAreaAt(legion, 60f);
        yield return Until(() => mapLoadQueue.Count == 0 && mapLoadTask == null, 240);
        foreach (var f in StreamSettle(20)) yield return f;
        LogMemory("Legion Square streamed");
        Expect(entOf.Count > 0, $"map entities loaded at Legion Square ({entOf.Count:N0})");
        yield return Shot("memory_legion");
        SetMapMode(false);
        yield return Frames(30);
        GC.Collect();
        GC.WaitForPendingFinalizers();
        GC.Collect();
        LogMemory("MAP mode left");
    }

    /// <summary>Self-test (with the game folder and a .ytyp): the MLO import with the game files
    /// loaded first, so its models are taken from the game.</summary>
    private IEnumerable<object> MloGameTest()
    {
        string? gtaFolder = SelfTestArgs.ElementAtOrDefault(0), ytyp = SelfTestArgs.ElementAtOrDefault(2);
        Fresh();
        if (game == null && gtaFolder != null)
        {
            Settings.GtaFolder = gtaFolder;
            if (gameTask == null || gameTask.IsCompleted) StartGameLoad(gtaFolder);
        }
        yield return Until(GameLoadFinished, 600);
        Expect(game != null, "game files loaded " + gameError);
        if (game == null || ytyp == null) yield break;
        foreach (var s in MloReal(ytyp)) yield return s;
    }

    /// <summary>Self-test body of the MAP mode test (run on the editor's own map path): Legion
    /// Square streamed from the game, a bench placed, moved and undone, and its map saved as a
    /// .ymap in the self-test folder and read back.</summary>
    private IEnumerable<object?> MapModeOwnPathTest(string gtaFolder)
    {
        Fresh();
        SetMapMode(true);
        ClearMapBuild();
        if (game == null)
        {
            Settings.GtaFolder = gtaFolder;
            if (gameTask == null || gameTask.IsCompleted) StartGameLoad(gtaFolder);
        }
        yield return Until(GameLoadFinished, 600);
        yield return Until(() => world != null, 600);
        if (world == null) { Expect(false, "map index " + gameError); SetMapMode(false); yield break; }
        var legion = new Vector3(195f, -934f, 30f);
        GoTo(legion);
        LoadAreaAt(legion, 15f);
        yield return Until(() => mapLoadQueue.Count == 0 && mapLoadTask == null && entOf.Count > 100, 240);
        Expect(entOf.Count > 100, $"Legion Square streamed: {entOf.Count:N0} entities in {mapDocs.Count} maps");
        yield return Shot("map_legion");

        // A bench, placed where the ghost is put by hand (no mouse in a self-test).
        StartPlacement("prop_bench_01a");
        yield return Until(() => Scene.Find(placeGhost) != null, 120);
        var ghost = Scene.Find(placeGhost);
        Expect(ghost != null, "the bench ghost is shown");
        if (ghost == null) { SetMapMode(false); yield break; }
        ghost.Position = legion;
        int placedId = ConfirmPlacement();
        EndPlacement();
        var bench = Scene.Find(placedId);
        Expect(bench != null, "the bench is placed");
        if (bench == null) { SetMapMode(false); yield break; }
        yield return Frames(5);

        // Moved as one undo step, undone, moved again.
        Do("Move", () => bench.Position += new Vector3(2, 0, 0));
        var moved = Scene.Find(placedId)?.Position ?? default;
        DoUndo();
        var back = Scene.Find(placedId)?.Position ?? default;
        Expect(Vector3.Distance(moved, legion + new Vector3(2, 0, 0)) < 0.01f && Vector3.Distance(back, legion) < 0.01f,
            $"move + undo on the map ({moved} -> {back})");
        bench = Scene.Find(placedId);
        if (bench == null) { SetMapMode(false); yield break; }
        Do("Move", () => bench.Position += new Vector3(2, 0, 0));
        yield return Frames(5);
        yield return Shot("map_bench");

        // Saved as a .ymap and read back: the bench is in it, where it was moved to.
        var doc = bench.Folder != null && mapDocs.TryGetValue(bench.Folder, out var f) ? f : ActiveDoc();
        string path = StPath("map_test.ymap");
        bool saved = SaveMapDoc(doc, true, path);
        var read = saved && File.Exists(path) ? MapDocument.LoadFile(path) : null;
        var e = read?.Entities.FirstOrDefault(x => x.ArchetypeHash == MapDocument.Hash("prop_bench_01a")
                                                  && Vector3.Distance(x.Position, legion + new Vector3(2, 0, 0)) < 0.05f);
        Expect(e != null, $"{doc.Name}.ymap saved and read back with the moved bench ({read?.Entities.Count} entities)");
        Dirty = false;
        SetMapMode(false);
    }

    /// <summary>Self-test of my own keys: a key recorded for a command runs it, the same key
    /// recorded for another command moves to that one, Esc leaves a recording unchanged, and
    /// Ctrl+X in object mode cuts the selection (undone by Ctrl+Z).</summary>
    private IEnumerable<object> MyKeysTest()
    {
        Fresh();
        ImGuiBackend.SyntheticInput = true;
        var keep = new Dictionary<string, string>(Settings.CustomKeys);
        Settings.CustomKeys.Clear();
        var a = Prim(CreateKind.Box, Vector3.Zero);
        var b = Prim(CreateKind.Box, new Vector3(4, 0, 0));
        SelectOnly(a);
        yield return Frames(2);

        // Record F9 for "Select All", then press it.
        keyCapture = "Select All";
        PostKey(Keys.F9, true); yield return Frames(3); PostKey(Keys.F9, false); yield return Frames(3);
        Expect(keyCapture == null && Settings.CustomKeys.TryGetValue("Select All", out var k1) && k1 == "F9",
            $"F9 recorded for Select All ({string.Join(", ", Settings.CustomKeys.Select(kv => kv.Key + "=" + kv.Value))})");
        PostKey(Keys.F9, true); yield return Frames(3); PostKey(Keys.F9, false); yield return Frames(3);
        Expect(Selected.Contains(a.Id) && Selected.Contains(b.Id), $"F9 runs Select All ({Selected.Count} selected)");

        // The same key for another command takes it from the first.
        keyCapture = "Select None";
        PostKey(Keys.F9, true); yield return Frames(3); PostKey(Keys.F9, false); yield return Frames(3);
        Expect(!Settings.CustomKeys.ContainsKey("Select All") && Settings.CustomKeys.GetValueOrDefault("Select None") == "F9",
            "F9 moves to Select None and leaves Select All");
        PostKey(Keys.F9, true); yield return Frames(3); PostKey(Keys.F9, false); yield return Frames(3);
        Expect(Selected.Count == 0, $"F9 now runs Select None ({Selected.Count} selected)");

        // Esc ends a recording and changes nothing.
        keyCapture = "Select None";
        PostKey(Keys.Escape, true); yield return Frames(3); PostKey(Keys.Escape, false); yield return Frames(3);
        Expect(keyCapture == null && Settings.CustomKeys.GetValueOrDefault("Select None") == "F9", "Esc keeps the recorded key");

        // Ctrl+X cuts the selected object; Ctrl+Z brings it back.
        SelectOnly(a);
        yield return Frames(2);
        PostKey(Keys.ControlKey, true); PostKey(Keys.X, true); yield return Frames(3); PostKey(Keys.X, false); PostKey(Keys.ControlKey, false);
        yield return Frames(3);
        Expect(Scene.Find(a.Id) == null, "Ctrl+X cuts the selected object");
        PostKey(Keys.ControlKey, true); PostKey(Keys.Z, true); yield return Frames(3); PostKey(Keys.Z, false); PostKey(Keys.ControlKey, false);
        yield return Frames(3);
        Expect(Scene.Find(a.Id) != null, "Ctrl+Z brings the cut object back");

        Settings.CustomKeys.Clear();
        foreach (var kv in keep) Settings.CustomKeys[kv.Key] = kv.Value;
        Settings.Save();
        ImGuiBackend.SyntheticInput = false;
    }
}
