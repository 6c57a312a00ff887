using System.Numerics;
using System.IO;
using System.Windows.Forms;
using WinKey = System.Windows.Forms.Keys;
using Gdi = System.Drawing;
using DI = ImGuiNET.ImGuiInputTextFlags;
using SharpDX;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using ImGuiNET;
using WelreTo.Core;
using WelreTo.Core.Scenes;
using WelreTo.Core.IO;
using WelreTo.Core.Gta;
using WelreTo.Core.Gta.Game;
using WelreTo.Core.Addons;
using WelreTo.Rendering;
using ShadingMode = WelreTo.Rendering.ShadingMode;
using WelreTo.UI;
using Vector2 = System.Numerics.Vector2;
using Vector3 = System.Numerics.Vector3;
using Vector4 = System.Numerics.Vector4;
using ImG = ImGuiNET.ImGui; using static WelreTo.UI.Ui;

namespace WelreTo.Editor;

public sealed partial class EditorApp : IDisposable, IAddonHost
{
    /// <summary>Feeds the thumbnail queue: starts background loads and finishes one job per frame.</summary>
    private void PumpThumbs()
    {
        thumbFrame++;
        if (!assetsOpen && !modularOpen) return;
        // every 30 frames drop requests not seen for 90 frames (left the current page)
        if (thumbFrame % 30 == 0)
            foreach (var k in thumbWant.Where(kv => thumbFrame - kv.Value.frame > 90).Select(kv => kv.Key).ToList()) thumbWant.Remove(k);
        // at most 3 jobs at once; the newest requests still on screen go first
        while (thumbJobs.Count < 3 && thumbWant.Count > 0)
        {
            // Only requests refreshed within the last 2 frames qualify, so items scrolled out of
            // view are not started even before the 90-frame purge drops them. If none qualify, the
            // loop stops and the stale ones wait.
            var p = thumbWant.Values.Where(w => thumbFrame - w.frame <= 2).OrderByDescending(w => w.frame).FirstOrDefault();
            if (p.a == null) break;
            thumbWant.Remove(p.a.Key);
            // An existing cache file counts as done without loading anything. Stale PNGs are
            // therefore never re-rendered here.
            if (File.Exists(ThumbPath(p.a))) { thumbDone.Add(p.a.Key); continue; }
            // The asset, game and options are copied into locals so the background task does not
            // read fields that the UI thread may change.
            var a = p.a; var g = game; var opt = ImportOpts();
            thumbJobs.Add((Task.Run(() => LoadThumbScene(a, g, opt)), a, 0));
        }
        int i = thumbJobs.FindIndex(j => j.task.IsCompleted); // only one per frame, kept in order
        if (i < 0) return;
        var (task, asset, tries) = thumbJobs[i];
        string path = ThumbPath(asset);
        // load failed (corrupt model, unreadable TXD): still write the cache with
        // a small plain tile so the copy is painted instead of hanging on the spinner.
        if (task.IsFaulted || task.Result == null)
        {
            thumbJobs.RemoveAt(i);
            thumbDone.Add(asset.Key);
            try { WriteBlankThumb(path); } catch { }
            return;
        }
        var sc = task.Result;
        bool done = true;
        // After 40 retries the render is forced with whatever textures are ready, so a texture
        // that never finishes loading cannot keep a job alive forever. A throw writes the blank
        // tile and leaves done true, so the job is still removed.
        try { done = RenderThumb(sc, path, tries >= 40); }
        catch { try { WriteBlankThumb(path); } catch { } }
        if (!done)
        {
            // The retry count is kept in the tuple, and the job keeps its place in the list, so
            // FindIndex finds it first again on the next frame.
            thumbJobs[i] = (task, asset, tries + 1); // textures not loaded yet → next frame
            return;
        }
        thumbJobs.RemoveAt(i);
        thumbDone.Add(asset.Key);
        // The preview GPU data is keyed by the scene's object ids, so the negative id ranges used
        // in LoadThumbScene keep it apart from the open scene's objects.
        renderer.FreePreview(sc.Objects.Select(o => o.Id));
        renderer.Textures.ForgetThumbs(new[] { path });
    }
    /// <summary>Loads an asset for its thumbnail on a background thread (no GPU work).</summary>
    private static Scene LoadThumbScene(AssetItem a, GameFiles g, ImportOptions opt)
    {
        if (a.File != null && a.File.EndsWith(".mmx", StringComparison.OrdinalIgnoreCase))
        {
            var sc = SceneIO.Load(a.File);
            // .mmx from the assets tab: NEW keys so it does not mix with the imported ones.
            int n = -300000; foreach (var o in sc.Objects) o.Id = n--;
            // The parent links point at the old ids, so they are cut to keep every object at the
            // root.
            foreach (var o in sc.Objects) o.ParentId = -1;
            return sc;
        }
        string path = a.File;
        // game archive: extract only the necessary .col/.dff/txd into its cache
        if (a.Game != null) path = g.Extract(a.Game, System.IO.Path.Combine(GameExtractDir, a.Game.Name));
        var r = ModelImporter.Import(path, opt);
        var scene = new Scene();
        scene.Materials.Clear(); // the scene always has at least one; the model's replace them
        for (int m = 0; m < r.Materials.Count; m++) { var mm = r.Materials[m].Clone(); mm.Id = m; scene.Materials.Add(mm); }
        if (scene.Materials.Count == 0) scene.Materials.Add(GtaMaterial.CreateDefault(0, "default", new Vector3(0.7f)));
        int k = -200000;
        foreach (var om in r.Meshes)
            // collision meshes are left out of the thumbnail
            if (om.GtaType != GtaObjectType.Col) scene.Objects.Add(new SceneObject { Id = k--, Name = om.Name, Mesh = om.Mesh, GtaType = om.GtaType });
        // The .dff names a texture without folder or extension:
        // look for it next to the textures the import wrote.
        var dirs = r.TexturesWritten.Select(System.IO.Path.GetDirectoryName).Where(d => d != null).Distinct().ToList();
        string Full(string n)
        {
            // A name that already has a folder, drive or separator is returned unchanged.
            // Otherwise the first matching directory and extension wins, in the order "", .dds,
            // .png, .jpg.
            if (string.IsNullOrEmpty(n) || n.IndexOfAny(new[] { '/', '\\', ':' }) >= 0) return n;
            foreach (var d in dirs) foreach (var ext in new[] { "", ".dds", ".png", ".jpg" })
            { var c = System.IO.Path.Combine(d, n + ext); if (File.Exists(c)) return c; }
            return n;
        }
        if (dirs.Count > 0)
            foreach (var m in scene.Materials)
            { m.DiffuseTexture = Full(m.DiffuseTexture); m.BumpTexture = Full(m.BumpTexture); m.SpecTexture = Full(m.SpecTexture); m.DetailTexture = Full(m.DetailTexture); }
        return scene;
    }

    private readonly Dictionary<string, List<string>> thumbLoaded = new();
    /// <summary>Renders the scene into a 192 px thumbnail PNG. Returns false while its textures are
    /// still loading, unless <paramref name="force"/> is set.</summary>
    private bool RenderThumb(Scene sc, string path, bool force = false)
    {
        thumbRt ??= new PreviewTarget(gpu.Device, 192, 192);
        var texs = renderer.Textures;
        bool pending = false;
        if (!thumbLoaded.TryGetValue(path, out var loaded)) thumbLoaded[path] = loaded = new List<string>();
        double oldBudget = texs.FrameBudgetMs;
        // A budget of 0 is set while requesting the thumbnail's textures, and the finally restores
        // the old value even if Get throws.
        texs.FrameBudgetMs = 0; // sin tope de descompresion: el thumbnail lo justifica
        try
        {
            foreach (var m in sc.Materials)
                foreach (var t in new[] { m.DiffuseTexture, m.BumpTexture, m.SpecTexture })
                {
                    if (string.IsNullOrEmpty(t)) continue;
                    // Only textures that were not already resident are recorded, so the later
                    // Unload does not evict textures the open scene is using.
                    if (!texs.IsLoaded(t) && !loaded.Contains(t)) loaded.Add(t);
                    texs.Get(t);
                    pending |= texs.LastGetPending;
                }
        }
        finally { texs.FrameBudgetMs = oldBudget; }
        if (pending && !force) return false;
        // ONLY geometry (the .col is collision: it is not put in the draw loop)
        var objs = sc.Objects.Where(o => o.Mesh != null && o.Mesh.Faces.Count > 0 && o.GtaType != GtaObjectType.Col).ToList();
        var mn = new Vector3(float.MaxValue); var mx = new Vector3(float.MinValue);
        foreach (var o in objs) { var (a, b) = o.WorldBounds(); mn = Vector3.Min(mn, a); mx = Vector3.Max(mx, b); }
        // No drawable geometry leaves mn above mx, which would give a NaN-free but negative box; a
        // unit box keeps the camera distance and clip planes finite.
        if (mn.X > mx.X) { mn = Vector3.Zero; mx = Vector3.One; }
        // The radius is the full box diagonal times 1.05, so the whole model fits the 0.75 rad
        // field of view. The 0.3 floor stops a tiny or flat model from collapsing the near and far
        // planes; for a 2×2×2 box the radius is about 3.64.
        var center = (mn + mx) * 0.5f; float radius = MathF.Max(0.3f, (mx - mn).Length() * 1.05f);
        var ctx = gpu.Context;
        // The depth view is bound before clearing, and draws use the thumbnail target. The main
        // back buffer is rebound before returning.
        ctx.OutputMerger.SetRenderTargets(thumbRt.Dsv, thumbRt.Rtv);
        ctx.ClearRenderTargetView(thumbRt.Rtv, new SharpDX.Mathematics.Interop.RawColor4(0.15f, 0.16f, 0.18f, 1));
        ctx.ClearDepthStencilView(thumbRt.Dsv, DepthStencilClearFlags.Depth, 1f, 0);
        ctx.Rasterizer.SetViewport(0, 0, 192, 192);
        ctx.Rasterizer.SetScissorRectangle(0, 0, 192, 192); // don't inherit the main viewport's scissor
        // three-quarter camera, slightly downward, Z-up (the GTA engine standard)
        float az = -2.2f, el = 0.42f;
        var dir = new Vector3(MathF.Cos(el) * MathF.Cos(az), MathF.Cos(el) * MathF.Sin(az), MathF.Sin(el));
        // eye = center - dir * (-radius) is center + dir * radius, so the camera sits one radius
        // out along dir, above the model because el is positive. With az = -2.2 and el = 0.42, dir
        // is about (-0.54, -0.74, 0.41).
        var eye = center - dir * (-radius);
        var view = Matrix4x4.CreateLookAt(eye, center, Vector3.UnitZ);
        // The near and far planes scale with the radius (1% and 20×), so depth precision follows
        // the model's size instead of a fixed range.
        var proj = Matrix4x4.CreatePerspectiveFieldOfView(0.75f, 1f, radius * 0.01f, radius * 20f);
        var blend = new SharpDX.Mathematics.Interop.RawColor4(0, 0, 0, 0); // blend factor
        // int.MinValue is used as an object id no scene object has, so no edit overlay is drawn.
        renderer.EditObjectId = int.MinValue;             // no edit overlay
        renderer.SetLights(null, Settings.Filmic ? RenderFlags.Filmic : RenderFlags.None, Matrix4x4.Identity, 0, 0);
        renderer.NoCull = false;
        // The ambient boost has a floor of 0.25 so a thumbnail is never rendered near black,
        // whatever the user's ambient setting.
        renderer.BeginScene(view * proj, eye, GtaLighting.TimeOfDay(13), ShadingMode.Realistic, Exposure, Math.Max(AmbientBoost, 0.25f));
        ctx.OutputMerger.SetDepthStencilState(renderer.DepthDefault, 0);
        ctx.OutputMerger.SetBlendState(renderer.Opaque, blend);
        // There are two passes: opaque draws with depth write, then the transparent pass with
        // blending and depth read only, so alpha surfaces sort against the solid ones.
        foreach (var o in objs) renderer.DrawObject(sc, o, false, Vector4.Zero, false);
        ctx.OutputMerger.SetBlendState(renderer.Alpha, blend);
        ctx.OutputMerger.SetDepthStencilState(renderer.DepthRead, 0);
        foreach (var o in objs) renderer.DrawObject(sc, o, true, Vector4.Zero, false);
        // save the render
        gpu.BindBackBuffer();
        thumbRt.SavePng(ctx, path);
        // release what the thumbnail loaded
        renderer.FreePreview(sc.Objects.Select(o => o.Id));
        texs.Unload(loaded);
        thumbLoaded.Remove(path);
        return true;
    }
    private static void WriteBlankThumb(string path)
    {
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
        using var bmp = new Gdi.Bitmap(8, 8);
        using (var g = Gdi.Graphics.FromImage(bmp)) g.Clear(Gdi.Color.FromArgb(255, 42, 42, 46));
        bmp.Save(path, Gdi.Imaging.ImageFormat.Png);
    }
    /// <summary>
    /// The docked height is clamped between 140 and 70% of the space left under the menu, toolbar
    /// and status bar (minus 190 when the timeline is open). The upper bound never drops below 140,
    /// so Clamp's min never exceeds its max.
    /// </summary>
    private float AssetDockH => !assetsOpen || !Settings.AssetsDocked ? 0f
        : MathF.Floor(Math.Clamp(Settings.AssetsDockHeight, 140f, MathF.Max(140, (gpu.Height - menuH - toolbarH - statusH - (TimelineOpen ? 190f : 0f)) * 0.7f)));
    /// <summary>Horizontal splitter between panels. Returns true while it is dragged by a non-zero delta <paramref name="dy"/>.</summary>
    private bool HSplitter(string id, float x, float w, float y, out float dy)
    {
        dy = 0f;
        ImGui.SetNextWindowPos(new Vector2(x, y - 3)); ImGui.SetNextWindowSize(new Vector2(w, 6));
        ImGui.PushStyleVar(ImGuiStyleVar.WindowPadding, Vector2.Zero); ImGui.PushStyleVar(ImGuiStyleVar.WindowBorderSize, 0); ImGui.PushStyleVar(ImGuiStyleVar.WindowMinSize, new Vector2(1, 1));
        ImGui.SetNextWindowBgAlpha(0);
        ImGui.Begin(id, ImGuiWindowFlags.NoDecoration | ImGuiWindowFlags.NoMove | ImGuiWindowFlags.NoResize | ImGuiWindowFlags.NoBackground | ImGuiWindowFlags.NoSavedSettings | ImGuiWindowFlags.NoFocusOnAppearing);
        ImGui.InvisibleButton(id + "b", new Vector2(w, 6));
        bool hov = ImGui.IsItemHovered(), act = ImGui.IsItemActive();
        if (hov || act)
        {
            ImGui.SetMouseCursor(ImGuiMouseCursor.ResizeNS);
            var p = ImGui.GetItemRectMin();
            ImGui.GetWindowDrawList().AddRectFilled(p + new Vector2(0, 2), p + new Vector2(w, 4), ImGui.ColorConvertFloat4ToU32(Theme.ToggleOnHover));
        }
        // splitDragging is only ever set here and is never cleared.
        if (act) { dy = ImGui.GetIO().MouseDelta.Y; splitDragging = true; }
        ImGui.End(); ImGui.PopStyleVar(3);
        // A held splitter with no mouse movement returns false, so callers only resize on a real
        // delta.
        return act && dy != 0;
    }

    // =================================================================================
    // AUTOSAVE + CRASH RECOVERY
    //
    //   AUTOSAVE: every N minutes (0 = off) a snapshot of the scene is written from a
    //   background task THAT NEVER TOUCHES THE RENDERER.
    // =================================================================================
    private static string AutosaveDir => System.IO.Path.Combine(AppSettings.DataDir, "autosave");
    private void AutosaveFrame()
    {
        // The recovery check runs once, before the new session marker overwrites the old one.
        // Reversing the order would hide every crash.
        if (!recoveryChecked) { recoveryChecked = true; CheckRecovery(); WriteSession(null); }
        DrawRecovery();
        double t = ImG.GetTime();
        if (lastAutosave < 0) lastAutosave = t;           // first frame of the program
        int min = Settings.AutosaveMinutes;
        if (MapMode) return;
        // only if there are changes and no dialog is open
        if (min <= 0 || !Dirty || t - lastAutosave < min * 60) return;
        if (autosaveTask is { IsCompleted: false } || ModalActive) return;
        // The timer resets before the save runs, so a failing save retries one full interval later
        // rather than every frame.
        lastAutosave = t;                                 // one attempt per interval
        // The snapshot is taken here so the background task never reads the live Scene while the
        // UI edits it.
        var snap = Undo.SnapshotForSave(Scene);           // snapshot taken on the UI thread
        string name = CurrentFile != null ? System.IO.Path.GetFileNameWithoutExtension(CurrentFile) : "untitled";
        string orig = CurrentFile, target = System.IO.Path.Combine(AutosaveDir, name + "_autosave.mmx");
        autosaveTask = Task.Run(() =>                              // NEVER touches the scene, the renderer nor the UI
        {
            try
            {
                Directory.CreateDirectory(AutosaveDir);
                string tmp = target + ".tmp";
                SceneIO.Save(snap, tmp);
                // Writing to .tmp and then moving it over the target means a crash mid-write
                // leaves the previous autosave intact.
                File.Move(tmp, target, true);
                WriteSession(new SessionInfo { Autosave = target, Original = orig, Time = DateTime.Now });
            }
            catch { /* autosave is best-effort: never stops the editor */ }
        });
        // The status message is shown when the task starts, not when it finishes, and it appears
        // even if the save fails.
        SetStatus($"Autosaved ({DateTime.Now:HH:mm})");
    }
    /// <summary>Writes the session marker that tells the next start whether this one ended cleanly.</summary>
    private void WriteSession(SessionInfo info)
    {
        try
        {
            Directory.CreateDirectory(AutosaveDir);
            // A null info writes a marker with no Autosave path. CheckRecovery ignores such a
            // marker, so a crash before the first autosave offers nothing.
            info ??= new SessionInfo { Time = DateTime.Now };
            File.WriteAllText(SessionFile, System.Text.Json.JsonSerializer.Serialize(info));
        }
        catch { }
    }
    /// <summary>Clean exit: waits for any autosave in progress and drops the session marker.</summary>
    public void EndSession()
    {
        // The wait is capped at 5 s. If the autosave is still running, the marker is deleted
        // anyway.
        try { autosaveTask?.Wait(5000); if (File.Exists(SessionFile)) File.Delete(SessionFile); }
        catch { }
    }
    private static string SessionFile => System.IO.Path.Combine(AutosaveDir, "session.json");
    private void CheckRecovery()
    {
        try
        {
            if (!File.Exists(SessionFile)) return;
            var s = System.Text.Json.JsonSerializer.Deserialize<SessionInfo>(File.ReadAllText(SessionFile));
            // A marker whose autosave file is gone is ignored, and the marker is left in place.
            if (s?.Autosave != null && File.Exists(s.Autosave)) { recovery = s; recoveryOpen = true; }
        }
        catch { }
    }
    // modal "Recover work?": restore the autosave or start fresh
    private void DrawRecovery()
    {
        if (!recoveryOpen) return;
        // OpenPopup is called every frame while recoveryOpen is true, which keeps the modal open
        // until one of the buttons clears the flag.
        ImG.OpenPopup("Recover work?");
        ImG.SetNextWindowPos(new Vector2(gpu.Width / 2f, gpu.Height / 2f), ImGuiCond.Always, new Vector2(0.5f));
        if (ImG.BeginPopupModal("Recover work?", ImGuiWindowFlags.AlwaysAutoResize | ImGuiWindowFlags.NoSavedSettings))
        {
            ImG.Text("Landenor did not close properly last time.");
            TextDisabled($"Autosave from {recovery.Time:dd/MM HH:mm}" + (recovery.Original != null ? " (" + System.IO.Path.GetFileName(recovery.Original) + ")" : ""));
            ImG.Spacing();
            if (ImG.Button("Restore the autosave", new Vector2(200, 30)))
            {
                OpenFile(recovery.Autosave);
                // OpenFile sets the autosave as the current file, so the original path is restored
                // afterwards. That way a save writes back to the user's file, not into the
                // autosave folder.
                CurrentFile = recovery.Original; Dirty = true; // it was never saved: keep unsaved
                recoveryOpen = false; ImG.CloseCurrentPopup();
            }
            ImG.SameLine();
            if (ImG.Button("Start fresh", new Vector2(120, 30))) { recoveryOpen = false; ImG.CloseCurrentPopup(); }
            ImG.EndPopup();
        }
    }

    // =================================================================================
    // OPEN RECENT + DATA BACKUPS
    // =================================================================================
    private static void BackupBeforeSave(string path)
    {
        try { if (File.Exists(path)) File.Copy(path, path + ".bak", true); } catch { /* backup best-effort: never blocks the save */ }
    }
    private void AddRecent(string path)
    {
        if (string.IsNullOrEmpty(path)) return;
        // The comparison ignores case, so the same path with different casing moves to the top
        // instead of being listed twice. The list is capped at 10 entries.
        Settings.RecentFiles.RemoveAll(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
        Settings.RecentFiles.Insert(0, path);
        if (Settings.RecentFiles.Count > 10) Settings.RecentFiles.RemoveRange(10, Settings.RecentFiles.Count - 10);
        Settings.Save();
    }
    private void RecentMenu()
    {
        if (!ImG.BeginMenu("Open Recent", Settings.RecentFiles.Count > 0)) return;
        var list = Settings.RecentFiles.ToList();
        for (int i = 0; i < list.Count; i++)
        {
            string p = list[i], name = System.IO.Path.GetFileName(p);
            // When two recent files share a name, the parent folder name is appended to tell them
            // apart.
            if (list.Count(x => string.Equals(System.IO.Path.GetFileName(x), name, StringComparison.OrdinalIgnoreCase)) > 1)
                name = name + "  -  " + System.IO.Path.GetFileName(System.IO.Path.GetDirectoryName(p) ?? "");
            ImG.PushID(i);
            if (ImG.MenuItem(name, null, false, File.Exists(p)) && ConfirmDiscard()) OpenFile(p);
            if (ImG.IsItemHovered()) ImG.SetTooltip(p);
            ImG.PopID();
        }
        ImG.Separator();
        if (ImG.MenuItem("Open autosave folder")) { try { System.Diagnostics.Process.Start("explorer.exe", AutosaveDir); } catch { } }
        ImG.EndMenu();
    }

    // =================================================================================
    // FILE DIALOGS WITH MEMORY + BOOKMARKS
    // =================================================================================
    private DialogResult ShowFileDialog(FileDialog d)
    {
        // The title is the memory key, with the filter as a fallback. Dialogs that share a title
        // therefore share a remembered folder.
        string key = !string.IsNullOrEmpty(d.Title) ? d.Title : d.Filter ?? "file";
        try
        {
            d.AutoUpgradeEnabled = true;                                // Vista-style dialog, WinForms default anyway
            // bookmarks plus the folders of the latest recent files
            var recentDirs = Settings.RecentFiles
                .Select(f => { try { return System.IO.Path.GetDirectoryName(f); } catch { return null; } })
                .Where(p => p != null && System.IO.Directory.Exists(p)).Take(4);
            // Bookmarks come first, then up to 4 folders from recent files, with duplicates
            // removed ignoring case, for at most 16 places in total.
            foreach (var b in Settings.Bookmarks.Where(System.IO.Directory.Exists).Concat(recentDirs).Distinct(StringComparer.OrdinalIgnoreCase).Take(16))
                d.CustomPlaces.Add(b);
            // ---------- MEMORY: open where this kind of dialog was last used ----------
            if (string.IsNullOrEmpty(d.InitialDirectory) && Settings.LastFolders.TryGetValue(key, out var last) && System.IO.Directory.Exists(last))
                d.InitialDirectory = last;
        }
        catch { /* dialog niceties are best-effort; never block the file dialog */ }
        var r = d.ShowDialog(form);
        if (r == DialogResult.OK && !string.IsNullOrEmpty(d.FileName))
        {
            try { Settings.LastFolders[key] = System.IO.Path.GetDirectoryName(d.FileName); Settings.Save(); } catch { }
        }
        // Without this, keys held when the dialog opened would stay down in the editor.
        Input.ReleaseAllKeys();   // the native dialog's modal loop ate the key-ups
        return r;
    }

    /// <summary>Pin a folder to every open/save dialog (and its "Bookmarks" menu).</summary>
    public void AddBookmark(string folder)
    {
        if (string.IsNullOrEmpty(folder) || !System.IO.Directory.Exists(folder)) return;
        if (Settings.Bookmarks.Any(b => string.Equals(b, folder, StringComparison.OrdinalIgnoreCase)))
        { SetStatus("Already bookmarked: " + folder); return; }
        Settings.Bookmarks.Add(folder);
        Settings.Save();
        SetStatus("Bookmarked: " + folder + " (shown on the left of the open / save windows)");
    }
    private void BookmarksMenu()
    {
        if (!ImG.BeginMenu("Bookmarks")) return;
        if (ImG.MenuItem("Bookmark a folder..."))
        {
            using var browser = new FolderBrowserDialog { Description = "Folder to pin in the open / save windows", UseDescriptionForTitle = true };
            if (browser.ShowDialog(form) == DialogResult.OK) AddBookmark(browser.SelectedPath);
            Input.ReleaseAllKeys();
        }
        if (CurrentFile != null && ImG.MenuItem("Bookmark this scene's folder"))
            AddBookmark(System.IO.Path.GetDirectoryName(CurrentFile));
        if (Settings.Bookmarks.Count > 0) ImG.Separator();
        // The list is copied because "Remove bookmark" edits Settings.Bookmarks while it is being
        // iterated.
        foreach (var b in Settings.Bookmarks.ToList())
        {
            // The "##bm" suffix plus the path gives each menu a unique ImGui id, even when the
            // "(missing)" prefix changes the visible label.
            if (ImG.BeginMenu((System.IO.Directory.Exists(b) ? "" : "(missing) ") + b + "##bm" + b))
            {
                if (ImG.MenuItem("Open a scene from here...") && ConfirmDiscard())
                    using (var sd = new OpenFileDialog { Filter = SceneFilter, Title = "Open scene", InitialDirectory = b })
                        if (ShowFileDialog(sd) == DialogResult.OK) OpenFile(sd.FileName);
                if (ImG.MenuItem("Import from here..."))
                {
                    Settings.LastFolder = b;
                    ImportDialog();
                }
                if (ImG.MenuItem("Show in Explorer"))
                {
                    try { System.Diagnostics.Process.Start("explorer.exe", "\"" + b + "\""); } catch { }
                }
                if (ImG.MenuItem("Remove bookmark")) { Settings.Bookmarks.Remove(b); Settings.Save(); }
                ImG.EndMenu();
            }
        }
        if (Settings.Bookmarks.Count == 0) ImG.TextDisabled("No bookmark yet.");
        ImG.EndMenu();
    }

    /// <summary>Opens the characters editor window.</summary>
    public void OpenCharacters() => charOpen = true;
}
