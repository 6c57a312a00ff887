/*
 * Runs the editor's scene-changing actions: starting Python add-ons and running their menu entries
 * or console code, the Import/Export and UV menus, quick export to .glb or GTA formats, and a
 * sun-ray self-test. An add-on run records one undo step up front and folds any steps the add-on
 * records into it. Every UV command goes through DoUv, which picks either the selected faces or
 * whole objects and wraps the work in one undo step. SunRaysTest is an iterator that yields waits
 * (Until, Frames, Shot) between its steps.
 */
using WelreTo.Core.Gta.Export;
using WelreTo.Core.IO;
using WelreTo.Core.Mesh;
using WelreTo.Core.Modifiers;
using WelreTo.Core.Scenes;
using WelreTo.Rendering;
using WelreTo.UI;
using ImGuiNET;
using Python.Runtime;
using System.Linq;
using System.Numerics;
using Rect = System.Drawing.Rectangle;

namespace WelreTo.Editor;

// Things that happen against the open scene: add-ons, UV tools, export and the sun-ray self-test.
public sealed partial class EditorApp
{
    /// <summary>
    /// Skipped entirely in self-test runs. Otherwise Python is started only if the bundled folder
    /// or the user add-ons folder holds at least one .py file whose name does not start with an
    /// underscore.
    /// </summary>
    private void StartupAddons()
    {
        if (SelfTestDir is not null) return;   // the tests call methods directly; no need to spin up Python
        // Only if there is something to load (the user folder, or a sample bundled in the build).
        if (new[] { PyBundledAddons, AddonsFolder }.Any(d =>
                Directory.Exists(d) && Directory.EnumerateFiles(d, "*.py").Any(f => !Path.GetFileName(f).StartsWith("_"))))
            LoadPyAddons();
    }

    /// <summary>
    /// Runs add-on menu entry index through poly._menu_run, which hands back a pair: printed output
    /// first, then an error string or None. Ok is set only when that call returns without an error.
    /// If the index has no menu label, the undo step and the status line use "Add-on" instead.
    /// </summary>
    public ScriptRun RunAddonMenu(int index)
    {
        var r = new ScriptRun();
        if (!EnsurePython()) { r.Error = pyError; return r; }
        Undo.Record(index < pyMenu.Count ? pyMenu[index] : "Add-on", Scene, anyObject: true);
        // Taken right after recording, so every undo step with a later stamp was recorded by the
        // add-on itself.
        long stamp = Undo.LastStamp;
        try
        {
            // Python objects may only be touched while holding the GIL. The using blocks dispose
            // the result, the module and then the GIL, in reverse order.
            using (Py.GIL())
            using (PyObject p = Py.Import("poly"))
            using (PyObject res = p.InvokeMethod("_menu_run", new PyInt(index)))
            {
                r.Output = res[0].As<string?>();
                r.Error = res[1].IsNone() ? null : res[1].As<string?>();
                r.Ok = r.Error == null;
            }
        }
        catch (Exception ex) { r.Error = ex.Message; }
        // Steps the add-on recorded on its own fold into the one recorded above: one run, one undo.
        while (Undo.CanUndo && Undo.LastStamp > stamp)
            Undo.DropLastKeepRedo();
        // Runs whether or not the add-on failed, because it may have changed the scene before
        // raising.
        Dirty = true; AfterSceneSwap(); ResetSelectionBaseline();
        // Only the last line of the trimmed error or output reaches the status bar. For example,
        // an error ending in "...\nValueError: bad face" shows as "Add-on error: ValueError: bad
        // face".
        string status = !r.Ok ? "Add-on error: " + r.Error?.Trim().Split('\n')[^1]
            : (index < pyMenu.Count ? pyMenu[index] : "Add-on") + " done."
              + (string.IsNullOrWhiteSpace(r.Output) ? "" : " " + r.Output.Trim().Split('\n')[^1]);
        SetStatus(status);
        // The console opens only on failure or when the add-on printed something, and it shows the
        // output followed by the error.
        if (!r.Ok || !string.IsNullOrWhiteSpace(r.Output)) { pyEditorOpen = true; pyEditorOut = r.Output + r.Error; }
        return r;
    }

    private void AddonsMenu()
    {
        if (!ImGui.BeginMenu("Add-ons")) return;
        // Offered only while Python is neither running nor has a recorded start-up error.
        if (!pyReady && pyError is null && ImGui.MenuItem("Load add-ons")) LoadPyAddons();
        // Rebuilt every time the menu is open, so entries registered by a reload show up straight
        // away.
        RefreshPyMenu();
        for (int i = 0; i < pyMenu.Count; i++)
            if (ImGui.MenuItem(pyMenu[i] + "##pym" + i)) RunAddonMenu(i);
        if (pyMenu.Count > 0) ImGui.Separator();
        if (ImGui.MenuItem("Python Script Editor...")) pyEditorOpen = true;
        // Reloads the add-ons and puts the load report in the console output.
        if (ImGui.MenuItem("Reload add-ons")) { LoadPyAddons(); pyEditorOut = addonReport; }
        if (ImGui.MenuItem("Open add-ons folder"))
        {
            Directory.CreateDirectory(AddonsFolder);          // the user's own additions live here
            OpenUrl(AddonsFolder);
        }
        if (pyError is not null) Ui.TextDisabled("Python: " + pyError);
        ImGui.EndMenu();
    }

    // ---- The Python console: write a piece of `poly` code and run it against the open scene. --------
    private void DrawPyEditor()
    {
        if (!pyEditorOpen) return;
        ImGui.SetNextWindowSize(new Vector2(640, 520), ImGuiCond.FirstUseEver);
        // Begin returns false when the window is collapsed, but End must still be called to
        // balance it.
        if (!ImGui.Begin("Python Script Editor", ref pyEditorOpen)) { ImGui.End(); return; }
        bool run = ImGui.Button("Run  (Ctrl+Enter)"); TutRect("py_run");
        ImGui.SameLine();
        if (ImGui.Button("Clear output")) pyEditorOut = "";
        ImGui.SameLine(); Ui.TextDisabled("import poly  -  like bpy. One run = one Ctrl+Z.");
        var ca = ImGui.GetContentRegionAvail();
        // The code box takes 62% of the free height; the output box below it (-1, -1) fills
        // whatever is left. Each buffer holds up to 200000 characters.
        ImGui.InputTextMultiline("##pycode", ref pyEditorCode, 200000, new Vector2(-1, ca.Y * 0.62f),
            ImGuiInputTextFlags.AllowTabInput);
        // Ctrl+Enter only runs the code while the code box has keyboard focus.
        if (ImGui.IsItemFocused() && ImGui.GetIO().KeyCtrl && ImGui.IsKeyPressed(ImGuiKey.Enter)) run = true;
        // Output is built as printed text, then "-> value" if the run returned a result, then the
        // error, then the time in ms.
        if (run) { var r = RunPython(pyEditorCode); pyEditorOut = r.Output + (r.Result is not null ? "-> " + r.Result + "\n" : "") + r.Error + $"({r.Ms} ms)\n"; }
        ImGui.InputTextMultiline("##pyout", ref pyEditorOut, 200000, new Vector2(-1, -1),
            ImGuiInputTextFlags.ReadOnly);
        ImGui.End();
    }

    // ---- Import / Export, from the Quick menu -------------------------------------------------------
    private void QuickIoMenu()
    {
        Ui.TextDisabled("Import / Export   (V)");
        if (ImGui.MenuItem("Import...", "ydr yft ybn ydd glb obj")) ImportDialog();
        if (ImGui.MenuItem("From the game files (GTA V)...")) OpenGameBrowser();
        if (ImGui.MenuItem("MLO from a .ytyp...")) ImportMloDialog();
        ImGui.Separator();
        // Selection exports are greyed out when nothing is selected; the whole-scene .glb export
        // below does not need a selection.
        bool any = Selected.Count > 0;
        Ui.TextDisabled(any ? $"Selection ({Selected.Count})" : "Select objects to export them");
        if (ImGui.MenuItem("Export selected  >  GTA .ydr", null, false, any)) QuickExport(".ydr");
        if (ImGui.MenuItem("Export selected  >  GTA .yft (physical)", null, false, any)) QuickExport(".yft");
        if (ImGui.MenuItem("Export selected  >  .glb", null, false, any)) QuickExport(".glb");
        // .obj goes through its own exporter rather than QuickExport.
        if (ImGui.MenuItem("Export selected  >  .obj", null, false, any)) ExportObj(true);
        ImGui.Separator();
        if (ImGui.MenuItem("Export scene  >  .glb")) QuickExport(".glb", all: true);
        if (ImGui.MenuItem("Export FiveM resource...", "F10")) OpenHub(1);
        if (ImGui.MenuItem("Send to my FiveM server")) SendToServer();
    }

    // ---- UV menu, its own top-level one in the menu bar. -------------------------------------------
    // The scope follows the Edit sub-object, same as the other modifier ops: Polygon mode uses the
    // selected faces, any other mode the whole object.
    // Opens (or adds) the Unwrap UVW modifier on the selected object and drops it into
    // sub-object level with its unwrap editor open.
    public void OpenUnwrapModifier()
    {
        // Reuses the first Unwrap UVW in the object's stack if there is one. Otherwise it adds a
        // new one as an undoable step, closing any open modifier edit first.
        var o = Current;
        if (o is null) { SetStatus("Select a mesh first."); return; }
        int mi = o.FullStack.FindIndex(m => m is UnwrapUvwModifier);
        if (mi < 0)
        {
            Do("Add Unwrap UVW", () => { EndModifierEdit(o, false); o.Modifiers.Add(new UnwrapUvwModifier()); o.Touch(); });
            // The added modifier was appended, so it is the last in Modifiers.
            mi = o.Modifiers.Count - 1;
        }
        EditModifier(o, mi, SubObject.Face);            // the modifier's polygon sub-level
        OpenUvEditor();
    }

    /// <summary>
    /// In a sub-object level with a current object, op runs once through DoMesh. It gets a copy of
    /// the face selection only in Face or Element level with at least one face selected; otherwise
    /// it gets null, meaning the whole mesh. At Object level, op runs on every selected object that
    /// has faces, all in one undo step.
    /// </summary>
    private void DoUv(string name, Action<SceneObject, PolyMesh, ISet<int>?> op)
    {
        var o = Current;
        if (Level != SubObject.Object && o is not null)
        {
            bool faces = Level is SubObject.Face or SubObject.Element && SubSel(o).Faces.Count > 0;
            DoMesh(name, (t, m, s) => op(t, m, faces ? new HashSet<int>(s.Faces) : null));
            SetStatus($"{name}: " + (faces ? SubSel(o).Faces.Count + " selected face(s)" : "whole object") + ".");
            return;
        }
        // The property pattern also drops objects whose Mesh is null.
        var objs = SelObjects().Where(o => o.Mesh is { Faces.Count: > 0 }).ToList();
        if (objs.Count == 0) { SetStatus("Select an object (or faces in Polygon mode) first."); return; }
        Do(name, () => { foreach (var t in objs) { op(t, t.Mesh!, null); t.Touch(); } });
        SetStatus($"{name}: {objs.Count} object(s).");
    }

    private void UvMenu()
    {
        // TutRect follows BeginMenu directly so it marks the menu header whether or not the menu
        // is open.
        bool open = ImGui.BeginMenu("UV");
        TutRect("uv_menu");
        if (!open) return;
        UvMenuItems();
        ImGui.EndMenu();
    }

    private void UvMenuItems()
    {
        if (ImGui.MenuItem("Unwrap (angle based)"))
            DoUv("Unwrap", (o, m, f) => UvUnfold.AutoUnwrap(m, 66f, f, 0.006f));
        Theme.Tip("Seams on sharp edges (66°), each part flattened and packed in 0..1");
        bool smart = ImGui.MenuItem("Smart UV Project"); TutRect("uv_smart");
        if (smart)
            DoUv("Smart UV Project", (o, m, f) => UvUnwrap.SmartProject(m, 66f, 0.004f, f));
        if (ImGui.MenuItem("Lightmap Pack"))
            DoUv("Lightmap Pack", (o, m, f) => UvProject.LightmapPack(m, f, 0.01f));
        Theme.Tip("Each face its own island, all packed in 0..1");
        ImGui.Separator();
        bool hasSel = Selected.Count > 0;
        bool cube = ImGui.MenuItem("Cube Projection...", null, false, hasSel); TutRect("uv_cube");
        if (cube) StartCubeProjection();
        Theme.Tip("Box map with size, offset, rotation and the material, in a panel");
        if (ImGui.MenuItem("Cylinder Projection"))
            DoUv("Cylinder Projection", (o, m, f) => UvProject.Cylinder(m, f));
        if (ImGui.MenuItem("Sphere Projection"))
            DoUv("Sphere Projection", (o, m, f) => UvProject.Sphere(m, f));
        // The camera is read when the menu is drawn. The projections use its Right and CamUp as
        // the U and V axes.
        var cam = Viewports[ActiveViewport].Camera;
        if (ImGui.MenuItem("Project From View"))
            DoUv("Project From View", (o, m, f) => UvProject.FromView(m, f, cam.Right, cam.CamUp, false));
        Theme.Tip("Flat projection along the camera, 1 UV unit = 1 m");
        if (ImGui.MenuItem("Project From View (Bounds)"))
            DoUv("Project From View (Bounds)", (o, m, f) => UvProject.FromView(m, f, cam.Right, cam.CamUp, bounds: true));
        Theme.Tip("Flat projection along the camera, fitted to 0..1");
        ImGui.Separator();
        if (ImGui.MenuItem("Pack Islands"))
            DoUv("Pack Islands", (o, m, f) => UvTools.Pack(m, f ?? Enumerable.Range(0, m.Faces.Count), 0.005f));
        if (ImGui.MenuItem("Minimize Stretch"))
            DoUv("Minimize Stretch", (o, m, f) => UvUnfold.Relax(m, f ?? Enumerable.Range(0, m.Faces.Count), 60, 0.5f));
        if (ImGui.MenuItem("Reset"))
            DoUv("Reset UVs", (o, m, f) => UvProject.Reset(m, f));
        Theme.Tip("Each face fills the whole 0..1 square");
        ImGui.Separator();
        if (ImGui.MenuItem("Seams, peel, stitch (Unwrap UVW)...", null, false, Current is not null))
            OpenUnwrapModifier();
        if (ImGui.MenuItem("UV Editor...", null, false, Current is not null))
            OpenUvEditor();
    }

    public void SmartUv()
    {
        if (Current is null) { SetStatus("Select an object to unwrap."); return; }
        // Uses the same scope rule as DoUv, but only on the current object, and passes the live
        // face selection.
        bool faces = Level is SubObject.Face or SubObject.Element && SubSel(Current).Faces.Count > 0;
        DoMesh("Smart UV Project", (o, m, s) => UvUnwrap.SmartProject(m, 66f, 0.004f, faces ? s.Faces : null));
        SetStatus(faces ? "Smart UV Project on the selected faces."
                        : "Smart UV Project: whole object unwrapped (islands packed in 0..1).");
    }

    public void QuickExport(string ext, bool all = false)
    {
        // A scene export takes every object that is not hidden; otherwise it takes the selection.
        var objs = (all ? Scene.Objects.Where(o => !o.Hidden) : SelObjects()).ToList();
        if (objs.Count == 0) { SetStatus("Nothing to export."); return; }
        // The suggested file name comes from the first object's sanitized name, or "scene" for a
        // whole-scene export. Any extension other than .ydr or .yft gets the glTF filter.
        string stem = TextureBank.SafeName(objs[0].Name);
        string filter = ext switch { ".ydr" => "GTA drawable (*.ydr)|*.ydr", ".yft" => "GTA fragment (*.yft)|*.yft", _ => "glTF binary (*.glb)|*.glb" };
        using var d = new System.Windows.Forms.SaveFileDialog { Filter = filter, FileName = (all ? "scene" : stem) + ext, Title = "Export " + ext };
        bool picked = ShowFileDialog(d) == System.Windows.Forms.DialogResult.OK;
        // Clears held keys after the modal dialog, so no key is left marked as pressed from before
        // it opened.
        Input.ReleaseAllKeys();
        if (!picked) return;
        // Painted layers are baked only for the GTA formats.
        if (ext != ".glb") BakeAllPaint();
        try
        {
            if (ext == ".glb")
            {
                // Each texture is embedded as PNG through TexturePng; a texture that comes back
                // null is simply not embedded.
                GlbExporter.Export(Scene, objs, d.FileName, path => TexturePng(path));
                SetStatus($"Exported {Path.GetFileName(d.FileName)} ({objs.Count} object(s), Y-up, textures embedded)");
            }
            else
            {
                // The exporter returns the text shown after "Exported". Collisions are included,
                // and the renderer's texture search folders are passed as a list copy.
                string done = GtaExporter.ExportModelFile(Scene, objs, d.FileName,
                    path => LoadImageRgba(path),
                    textureFolders: renderer.Textures.SearchFolders.ToList(),
                    collisions: true);
                SetStatus("Exported " + done);
            }
        }
        catch (Exception ex)
        {
            // A failure shows a warning box and leaves the status bar unchanged.
            System.Windows.Forms.MessageBox.Show(form, "Export failed:\n" + ex.Message, "Landenor",
                System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
        }
    }

    // PNG of a node's texture for the .glb - lets other viewers show the map.
    private byte[]? TexturePng(string path)
    {
        try
        {
            // Returns null when the path cannot be resolved, when the image cannot be loaded, or
            // on any exception.
            var p = renderer.Textures.Resolve(path);
            if (p is null) return null;
            // .dds files are read through TextureReader; every other format goes through
            // LoadImageRgba.
            var img = p.EndsWith(".dds", StringComparison.OrdinalIgnoreCase)
                ? Core.Gta.Library.TextureReader.Load(p, 1024) : LoadImageRgba(p);
            if (img is null) return null;
            using var bmp = new System.Drawing.Bitmap(img.Width, img.Height,
                System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            var bd = bmp.LockBits(new Rect(0, 0, img.Width, img.Height),
                System.Drawing.Imaging.ImageLockMode.WriteOnly, bmp.PixelFormat);
            // Format32bppArgb stores bytes in memory as B, G, R, A, so red and blue are swapped.
            // For example, an opaque red pixel 255,0,0,255 becomes 0,0,255,255.
            var bgra = new byte[img.Pixels.Length];
            for (int i = 0; i < bgra.Length; i += 4)
            { bgra[i] = img.Pixels[i + 2]; bgra[i + 1] = img.Pixels[i + 1]; bgra[i + 2] = img.Pixels[i]; bgra[i + 3] = img.Pixels[i + 3]; }
            // Copied row by row because the bitmap's Stride can be wider than Width * 4.
            for (int y = 0; y < img.Height; y++)
                System.Runtime.InteropServices.Marshal.Copy(bgra, y * img.Width * 4, bd.Scan0 + y * bd.Stride, img.Width * 4);
            bmp.UnlockBits(bd);
            using var ms = new MemoryStream();
            bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
            return ms.ToArray();
        }
        catch { return null; }
    }

    // Loads the map, aims near the sun and shoots it with rays off and on, timing each combination
    // of sun rays and sharpening.
    private IEnumerable<object?> SunRaysTest(string gtaFolder)
    {
        // Starts from an empty scene in map mode. A game load begins only if no game is loaded and
        // no load is still running.
        Fresh();
        SetMapMode(true);
        ClearMapBuild();
        if (game is null)
        {
            Settings.GtaFolder = gtaFolder;
            if (gameTask is null || gameTask.IsCompleted) StartGameLoad(gtaFolder);
        }
        yield return Until(() => game is not null || gameError is not null, 400);
        yield return Until(() => world is not null, 600);
        // Without a map index the test records a failure, leaves map mode and stops.
        if (world is null) { Expect(false, "map index"); SetMapMode(false); yield break; }
        // Waits for the LOD entities only when the LOD tree is switched on, and stops waiting once
        // the loading task has finished.
        yield return Until(() => !Settings.MapLodTree || worldEnts is not null || (worldEntsTask is { IsCompleted: true }), 300);
        var vp = Viewports[ActiveViewport]; var cam = vp.Camera;
        Maximized = true; cam.Ortho = false;
        // The user's ray, sharpen and hour settings are saved here and restored at the end.
        bool rays0 = Settings.MapSunRays;
        float sharp0 = Settings.MapSharpen, hour0 = Hour;
        Hour = 17f; Settings.MapWeather = "Clear"; cam.Distance = 12; cam.Target = new Vector3(-1380f, -1330f, 9f);
        yield return Frames(10);
        // Searches 72 yaw steps of 5° (π/36) against 13 pitches from -0.6 to 0.6 rad for the view
        // that faces the sun most directly. best starts at -2, below any possible dot product, so
        // the first sample always wins.
        var sun = Vector3.Normalize(mapLight.SunDirection); float best = -2; float by = 0, bp = 0;
        for (int yi = 0; yi < 72; yi++) for (int pi = -6; pi <= 6; pi++)
        {
            cam.Yaw = yi * MathF.PI / 36f; cam.Pitch = pi * 0.1f;
            float dd = Vector3.Dot(Vector3.Normalize(cam.Forward), sun);
            if (dd > best) { best = dd; by = cam.Yaw; bp = cam.Pitch; }
        }
        cam.Yaw = by + 0.25f; cam.Pitch = bp;             // look a little to the side: frame and sun both
        Note($"sun {sun}, camera forward . sun = {best:0.00}");
        // Waits 25 seconds of wall-clock time, one frame per yield.
        var t0 = DateTime.Now;
        while ((DateTime.Now - t0).TotalSeconds < 25) yield return Frames(1);
        // Toggle through all four combinations of sharpness and sun rays. Each settles for 20 frames
        // and is then timed over the next 90.
        Settings.MapSunRays = false; Settings.MapSharpen = 0; yield return Frames(20);
        // The sample count is taken before the 90 timed frames, so bjt is given only this block's
        // samples.
        int from = stDts.Count; yield return Frames(90);
        double off = bjt(from);
        // With rays off, no rays may be drawn; the matching check for "on" follows the fourth
        // block.
        Expect(!hdrImage.RaysDrawn, "off: no rays drawn");
        yield return Shot("rays_off");
        Settings.MapSunRays = false; Settings.MapSharpen = 0.35f; yield return Frames(20);    // sharpening alone
        from = stDts.Count; yield return Frames(90);
        double sharp = bjt(from);
        Settings.MapSunRays = true; Settings.MapSharpen = 0; yield return Frames(20);
        from = stDts.Count; yield return Frames(90);
        double ray = bjt(from);
        Settings.MapSunRays = true; Settings.MapSharpen = 0.35f; yield return Frames(20);     // both
        from = stDts.Count; yield return Frames(90);
        double on = bjt(from);
        Expect(hdrImage.RaysDrawn, $"on: rays drawn towards the sun (strength {hdrImage.SunRays.Z:0.00})");
        yield return Shot("rays_on");
        Settings.MapSunRays = false; Settings.MapSharpen = 0; yield return Frames(20);        // and back to the start: still near the baseline?
        from = stDts.Count; yield return Frames(90);
        double f = bjt(from);
        Note($"frame: without {off:0.0} ms (again {f:0.0}), sharpness alone {sharp:0.0}, sun rays alone {ray:0.0}, both {on:0.0} ms");
        // Passes if the both-on frame time is within 2.5 ms of the slower of the two off runs. For
        // example, off 8.0 ms and again 8.4 ms allow "on" up to 10.9 ms.
        Expect(on < Math.Max(off, f) + 2.5, $"sun rays and sharpness cost little ({off:0.0} -> {on:0.0} ms)");
        // Noon: both off, then both on.
        Hour = 13f; yield return Frames(30);
        Settings.MapSunRays = false; Settings.MapSharpen = 0; yield return Frames(20);
        yield return Shot("sharp_off_noon");
        Settings.MapSunRays = true; Settings.MapSharpen = 0.35f; yield return Frames(20);
        yield return Shot("sharp_on_noon");
        // Puts back the settings saved before the test and leaves map mode.
        Settings.MapSunRays = rays0; Settings.MapSharpen = sharp0; Hour = hour0;
        SetMapMode(false);
    }

    // ---- Room designer: the plan view in its own window ---------------------------------------------
    public void OpenRoomBuilder() { planOpen = true; }

    // Plan coordinates (Y up) to screen pixels on the plan canvas.
    private Vector2 PlanToScreen(Vector2 w) =>
        new(planCanvasC0.X + planPan.X + w.X * planZoom, planCanvasC0.Y + planCanvasSize.Y - planPan.Y - w.Y * planZoom);
}
