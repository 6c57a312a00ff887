/*
 * Runs the game-files window. Before a game is loaded, it takes and checks the install folder and
 * starts the load. Once a game is loaded, a background pass sorts every model into families.
 * Search text, extension checkboxes and the picked family filter the models into a cached result
 * list. For the selected model it shows a 3D preview and the map placements. Each frame,
 * DrawGameBrowser calls RequestPreview, which starts or queues a worker import. PumpPreview turns
 * a finished import into previewScene and starts any queued asset. GameViewer sizes the render
 * target, handles the orbit input and sets previewWanted, and RenderPreview draws only on frames
 * where that flag is set. Hand-set families are saved in Settings by lower-cased name plus
 * extension, and each change bumps familyRev so the filter key changes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;
using ImGuiNET;
using WelreTo.Core.Addons;
using WelreTo.Core.Gta;
using WelreTo.Core.Gta.Game;
using WelreTo.Core.IO;
using WelreTo.Core.Scenes;
using WelreTo.Rendering;
using WelreTo.UI;
using SharpDX.Direct3D11;
using Ui = WelreTo.UI.Ui;

namespace WelreTo.Editor;

public sealed partial class EditorApp : IDisposable, IAddonHost
{
    private unsafe void DrawGameBrowser()
    {
        if (!gameOpen) return;
        ImGui.SetNextWindowSize(new Vector2(1100, 640), ImGuiCond.FirstUseEver);
        // The window is 1100 wide, so Width / 2 - 550 centres it, and it opens 40 pixels below the
        // menu and toolbar; FirstUseEver applies this only the first time.
        ImGui.SetNextWindowPos(new Vector2(gpu.Width / 2f - 550, menuH + toolbarH + 40), ImGuiCond.FirstUseEver);
        // Begin returns false when the window is collapsed, but ImGui still needs the matching
        // End, hence the early End and return.
        if (!ImGui.Begin("Game Files (GTA V)###gamefiles", ref gameOpen, ImGuiWindowFlags.NoSavedSettings))
        {
            ImGui.End();
            return;
        }

        if (game is null)
        {
            // The install folder
            var folder = Settings.GtaFolder ?? "";
            // The folder check both enables the load button and says whether the Enhanced edition
            // was found.
            var ok = GameFiles.LooksLikeGta(folder, out var enhanced);
            Ui.Heading("GTA V install");
            ImGui.SetNextItemWidth(-90);
            // Every edit of the path is written to the settings at once, so the check on the next
            // frame sees the new folder.
            if (ImGui.InputTextWithHint("##gfold", @"C:\Program Files\Rockstar Games\Grand Theft Auto V", ref folder, 400)) { Settings.GtaFolder = folder; Settings.Save(); }
            ImGui.SameLine();
            if (ImGui.Button("Browse", new Vector2(80, 0))) { var p = PickFolder("GTA V folder (with GTA5.exe)"); if (p is not null) { Settings.GtaFolder = p; Settings.Save(); } }
            Ui.TextDisabled(ok ? (enhanced ? "GTA V Enhanced found." : "GTA V found.") : "Pick the folder that contains GTA5.exe.");
            // A null task counts as not busy; only a task that exists and hasn't completed
            // disables the button.
            var busy = gameTask is { IsCompleted: false };
            // ok and busy are locals, so BeginDisabled and EndDisabled stay paired even if
            // StartGameLoad sets gameTask between them.
            if (!ok || busy) ImGui.BeginDisabled();
            if (ImGui.Button("Load the game files", new Vector2(220, 32))) StartGameLoad(folder);
            if (!ok || busy) ImGui.EndDisabled();
            if (busy) { ImGui.SameLine(); ImGui.TextUnformatted(gameStatus); }
            if (gameError is not null) Ui.TextColored(new Vector4(1.0f, 0.4f, 0.35f, 1), gameError);
            Ui.TextDisabled("The archives are read in place (nothing is modified). The first load takes a little while.");
            ImGui.End();
            return;
        }

        // Called every frame; it does nothing once a pass exists for the current game object.
        StartClassify();        // the families: a cheap pass, so the streaming index can't beat it

        // The filters
        ImGui.SetNextItemWidth(280);
        ImGui.InputTextWithHint("##gsearch", "search a model (e.g. chair, ss1_05, prop_bench)", ref gameSearch, 80);
        ImGui.SameLine(); ImGui.Checkbox("ydr", ref gYdr); ImGui.SameLine(); ImGui.Checkbox("yft", ref gYft);
        ImGui.SameLine(); ImGui.Checkbox("ydd", ref gYdd); ImGui.SameLine(); ImGui.Checkbox("ybn", ref gYbn);
        ImGui.SameLine();
        Ui.TextDisabled(gameStatus);

        // Read once per frame so the key and the filter below agree on whether the family bits can
        // be used.
        var cats = gameClassified;      // the bits aren't trusted until the pass is done
        // The filter re-runs only when this key changes. It includes the classify flag and
        // familyRev, so finishing the pass or editing a family refreshes the list. Example: "ch"
        // with only ydr and yft ticked, no family and the pass done gives
        // "ch|TrueTrueFalseFalse|-1|True|0".
        var key = $"{gameSearch}|{gYdr}{gYft}{gYdd}{gYbn}|{gameCat}|{cats}|{familyRev}";
        if (key != gameKey)
        {
            gameKey = key;
            var s = gameSearch.Trim();
            IEnumerable<GameAsset> found;
            // Two or more letters search by name. Otherwise, with a family picked and the pass
            // done, all models of the ticked extensions are listed; in any other case the list is
            // empty.
            if (s.Length >= 2)
                found = game.Search(s, gYdr, gYft, gYdd, gYbn);
            else if (gameCat >= 0 && cats)
                found = game.Models.Where(m => (m.Ext == ".ydr" && gYdr) || (m.Ext == ".yft" && gYft)
                    || (m.Ext == ".ydd" && gYdd) || (m.Ext == ".ybn" && gYbn));
            else found = Enumerable.Empty<GameAsset>();
            // The family bit also narrows search results. Example: family 3 tests bit 8 of
            // Categories.
            if (gameCat >= 0 && cats) { long bit = 1L << gameCat; found = found.Where(m => (m.Categories & bit) != 0); }
            // At most 5000 results are kept; the count label adds "+" when exactly 5000 came back.
            gameResults = found.Take(5000).ToList();
        }

        // Three columns: the families, the results (with a context menu on the families) and the model
        var avail = ImGui.GetContentRegionAvail();
        ImGui.BeginChild("##gcats", new Vector2(170, avail.Y), ImGuiChildFlags.Borders | ImGuiChildFlags.ResizeX);
        Ui.Label("FAMILIES", Theme.TextDim);
        if (ImGui.Selectable("All models", gameCat < 0)) gameCat = -1;
        if (!cats) Ui.TextDisabled("sorting the models...");
        for (int i = 0; i < GameCategories.All.Length; i++)
            if (ImGui.Selectable(GameCategories.All[i].Name, gameCat == i)) { gameCat = i; gameSel = null; }
        ImGui.EndChild();
        ImGui.SameLine();
        ImGui.BeginChild("##glist", new Vector2(300, avail.Y), ImGuiChildFlags.Borders | ImGuiChildFlags.ResizeX);
        if (gameResults.Count == 0)
            Ui.TextDisabled(gameCat < 0 ? "Type at least 2 letters, or pick a family." : !cats ? "Sorting the models into families, a few seconds..." : "Nothing in this family with these filters.");
        else
            Ui.TextDisabled($"{gameResults.Count:N0}{(gameResults.Count == 5000 ? "+" : "")} models");
        // The clipper is allocated natively each frame and destroyed after End, so it only lays
        // out the visible rows of a long list.
        var clip = new ImGuiListClipperPtr(ImGuiNative.ImGuiListClipper_ImGuiListClipper());
        clip.Begin(gameResults.Count);
        while (clip.Step())
            for (int i = clip.DisplayStart; i < clip.DisplayEnd; i++)
            {
                var a = gameResults[i];
                // The ##g{i} suffix gives every row its own ID even when two assets share a name
                // and extension.
                if (ImGui.Selectable($"{a.Name}{a.Ext}##g{i}", ReferenceEquals(gameSel, a), ImGuiSelectableFlags.AllowDoubleClick))
                {
                    gameSel = a;
                    // A single click only selects; a double click on the row imports right away.
                    if (ImGui.IsMouseDoubleClicked(ImGuiMouseButton.Left)) GameImport(a);
                }
                // A right-click selects the row too, so the family menu and the detail pane show
                // the same asset.
                if (ImGui.BeginPopupContextItem($"##gctx{i}"))
                {
                    gameSel = a;
                    FamilyMenu(a);
                    ImGui.EndPopup();
                }
            }
        clip.End();
        clip.Destroy();

        // Keyboard on the list, the Asset Browser way: arrows move, and the selection
        // is always its own, so the assign buttons act on a row already under the eye
        if (ImGui.IsWindowFocused() && gameSel is not null && gameResults.Count > 0)
        {
            // IndexOf is -1 when the selection isn't in the current results. Down then jumps to
            // the first row, and Up does nothing because at > 0 fails.
            int at = gameResults.IndexOf(gameSel);
            if (ImGui.IsKeyPressed(ImGuiKey.DownArrow) && at < gameResults.Count - 1) gameSel = gameResults[at + 1];
            if (ImGui.IsKeyPressed(ImGuiKey.UpArrow) && at > 0) gameSel = gameResults[at - 1];
        }
        ImGui.EndChild();

        ImGui.SameLine();
        ImGui.BeginChild("##gdetail", Vector2.Zero, ImGuiChildFlags.Borders);
        if (gameSel is null)
            Ui.TextDisabled("Pick a model: it shows here in 3D with its textures. Double-click imports it at the 3D cursor.");
        else
        {
            var a = gameSel;
            // Called every frame; it returns at once if this asset is already shown or queued.
            RequestPreview(a);                                          // the imports run ahead, never waited on
            var region = ImGui.GetContentRegionAvail();
            // Width and height of this square are equal: 75% of the width, capped at the height
            // minus 170 but never under 160. Example: a 600 x 500 region gives min(450, 330) =
            // 330. Only its Y is used; the viewer spans the full width.
            var vSize = new Vector2(MathF.Min(region.X * 0.75f, MathF.Max(160, region.Y - 170)));
            GameViewer(new Vector2(region.X, vSize.Y));

            Ui.TextColored(Theme.Gold, a.Name + a.Ext);
            Ui.TextDisabled(a.Path);
            // The texture chain needs the type index, which the classify worker builds after the
            // families; until then the line reads "embedded only".
            var chain = game.TypesIndexed ? game.TextureChainOf(a) : new List<GameAsset>();
            // Integer division, so the size is truncated to whole KB.
            Ui.TextDisabled($"{a.Size / 1024:N0} KB   textures: " + (chain.Count > 0 ? string.Join(" > ", chain.Select(c => c.Name + ".ytd")) : "embedded only"));
            if (previewInfo is not null) Ui.TextDisabled(previewInfo);
            ImGui.Spacing();
            if (ImGui.Button("Import at the 3D cursor", new Vector2(-1, 30))) GameImport(a);

            ImGui.Separator();
            // Where it's used: the streaming maps say which prop gets placed where
            Ui.Text("Where the game places it");
            var busy = gameTask is { IsCompleted: false };
            if (!game.MapIndexed)
            {
                // Any running game task shows its progress here, since the map build shares
                // gameTask and gameStatus.
                if (busy) ImGui.ProgressBar(gameProgress, new Vector2(-1, 0), gameStatus);
                else if (ImGui.Button("Find it in the map (reads every .ymap once)", new Vector2(-1, 0)))
                    gameTask = Task.Run(() =>
                    {
                        // The callback writes status and progress from the worker thread, and the
                        // window reads them on the next frame. An exception is kept as text in
                        // gameError.
                        try { game.BuildMapIndex((s, p) => { gameStatus = s; gameProgress = p; }); gameStatus = "Map index ready"; }
                        catch (Exception e) { gameError = e.Message; }
                    });
            }
            else
            {
                var at = game.PlacementsOf(a);
                if (at.Count == 0) Ui.TextDisabled("Not placed in the map (a prop spawned by scripts, an interior part, or a LOD).");
                else
                {
                    ImGui.Checkbox("Set the scene origin there (build around it)", ref gameSetOrigin);
                    Theme.Tip("The scene's GTA origin becomes that point: the building lands at 0,0,0 and your export goes back exactly there.");
                    int i = 0;
                    // Only the first 40 placements get a row; the rest are counted below.
                    foreach (var p in at.Take(40))
                    {
                        // Every row has an "Import here" button, so the pushed ID keeps their IDs
                        // apart.
                        ImGui.PushID(i++);
                        if (ImGui.Button("Import here")) GameImport(a, p);
                        ImGui.SameLine();
                        ImGui.TextUnformatted($"{p.Position.X:0.0}, {p.Position.Y:0.0}, {p.Position.Z:0.0}");
                        ImGui.SameLine();
                        Ui.TextDisabled(p.Ymap);
                        ImGui.PopID();
                    }
                    if (at.Count > 40) Ui.TextDisabled($"... {at.Count - 40} more");
                }
            }
        }
        ImGui.EndChild();
        ImGui.End();
    }

    // ── Family bits on the assets ──

    private static string FamilyKey(GameAsset a) => (a.Name + a.Ext).ToLowerInvariant();

    /// <summary>The families: one cheap pass over the models, off a worker.
    /// It runs BEFORE the type index, because that one sweeps the streaming payloads.</summary>
    private void StartClassify()
    {
        // Nothing to sort before a game is loaded.
        if (game is null) return;
        // One pass per game object: a newly loaded game gets a fresh pass, and the same one never
        // runs twice.
        if (gameClassify is not null && ReferenceEquals(gameClassifiedFor, game)) return;
        gameClassifiedFor = game;
        gameClassified = false;
        var f = game;
        // The worker gets a copy, so it never reads the dictionary while the family menu changes
        // it on the main thread.
        var overrides = new Dictionary<string, long>(Settings.FamilyOverrides);
        gameClassify = Task.Factory.StartNew(() =>
        {
            var sw = Stopwatch.StartNew();
            foreach (var a in f.Models)
                try { a.Categories = overrides.TryGetValue(FamilyKey(a), out var m) ? m : GameCategories.Classify(a.Name); }
                catch { a.Categories = 0; }
            // The done flag is set only if the same game is still loaded, so a pass for an older
            // game can't vouch for the new one.
            if (ReferenceEquals(f, game)) gameClassified = true;
            Console.WriteLine($"[families] {f.Models.Count} models sorted in {sw.ElapsedMilliseconds} ms");
            // The type index is built on the same worker only after all families are set. Its
            // failures are ignored, and its status text goes to gameStatus.
            try { f.BuildTypeIndex((st, _) => gameStatus = st); } catch { }   // families first, the slow sweep after
        }, default, TaskCreationOptions.LongRunning, TaskScheduler.Default);
    }

    /// <summary>Right-click: toggle families on the model, Asset Browser style.
    /// Overrides persist in the settings.</summary>
    private void FamilyMenu(GameAsset a)
    {
        Ui.TextDisabled(a.Name + a.Ext);
        ImGui.Separator();
        Ui.Label("FAMILIES (ASSET BROWSER)", Theme.TextDim);
        // The worker writes Categories for every model, so an edit made mid-pass could be
        // overwritten; the menu waits until the pass is done.
        if (!gameClassified) { Ui.TextDisabled("sorting the models..."); return; }
        ImGui.PushItemFlag(ImGuiItemFlags.AutoClosePopups, false);      // toggling doesn't close the menu
        for (int i = 0; i < GameCategories.All.Length; i++)
        {
            // Bit i stands for GameCategories.All[i], so a long holds at most 64 families.
            long bit = 1L << i;
            bool on = (a.Categories & bit) != 0;
            if (ImGui.MenuItem(GameCategories.All[i].Name, null, on))
                SetFamilies(a, on ? a.Categories & ~bit : a.Categories | bit);
        }
        ImGui.PopItemFlag();
        ImGui.Separator();
        bool overridden = Settings.FamilyOverrides.ContainsKey(FamilyKey(a));
        // Enabled only when a hand-set mask exists for this model.
        if (ImGui.MenuItem("Back to automatic", null, false, overridden))
        {
            Settings.FamilyOverrides.Remove(FamilyKey(a));
            Settings.Save();
            // Dropping the override re-derives the families from the name, and familyRev changes
            // the browser key so the list re-filters.
            a.Categories = GameCategories.Classify(a.Name);
            familyRev++;
            assetKey = null;
        }
        if (overridden) Ui.TextDisabled("(families set by hand)");
    }

    private void SetFamilies(GameAsset a, long mask)
    {
        // Even a zero mask is saved, so "no family" stays a hand-set choice and is not the same as
        // automatic.
        a.Categories = mask;
        Settings.FamilyOverrides[FamilyKey(a)] = mask;
        Settings.Save();
        familyRev++;
        assetKey = null;                                // re-run the filter
        // The status line lists the names of the set bits in family order, or "no family" for
        // zero.
        SetStatus($"{a.Name}: {(mask == 0 ? "no family" : string.Join(", ", Enumerable.Range(0, GameCategories.All.Length).Where(i => (mask & (1L << i)) != 0).Select(i => GameCategories.All[i].Name)))}");
    }

    // ── The model preview: the import in a corner of the window, orbited with the mouse ──

    private void RequestPreview(GameAsset a)
    {
        // Without this early return, every frame would restart the same import.
        if (ReferenceEquals(previewAsset, a) || ReferenceEquals(previewPending, a)) return;
        var busy = previewTask is { IsCompleted: false };
        // There is one queue slot, so a newer selection replaces an older waiting one; only the
        // last click is previewed after the running import.
        if (busy) { previewPending = a; return; }      // the latest selection wins over the queue
        StartPreview(a);
    }

    /// <summary>One worker at a time: only the latest selection is worth finishing.</summary>
    private void StartPreview(GameAsset a)
    {
        previewAsset = a;
        previewPending = null;
        previewInfo = "loading...";
        // Taken as a local so the worker uses this game object even if the field changes later.
        var game = this.game!;
        var dir = Path.Combine(GameExtractDir, a.Name);     // an asset keeps its own workspace (textures next to it)
        var opt = ImportOpts();
        // Extraction and import both run off the main thread. PumpPreview picks up the result.
        previewTask = Task.Run(() => ModelImporter.Import(game.Extract(a, dir), opt));
    }

    /// <summary>Main thread: turn the finished import into the preview scene (meshes only).</summary>
    private void PumpPreview()
    {
        // Nothing to do until the worker finishes, whether it succeeded or failed.
        if (previewTask is not { IsCompleted: true }) return;
        var task = previewTask;
        // Cleared first, so the queued start at the end can store its own task.
        previewTask = null;
        // The previous preview's objects are freed from the renderer by Id before the new scene
        // replaces it.
        if (previewScene is not null) renderer.FreePreview(previewScene.Objects.Select(o => o.Id));
        previewScene = null;
        // A failed import leaves no preview scene, only the base exception's message.
        if (task.IsFaulted) { previewInfo = "Can't show it: " + (task.Exception?.GetBaseException().Message ?? "error"); }
        else
        {
            var res = task.Result;
            var ps = new Scene();
            // The scene's own materials are replaced; each import material gets a clone whose Id
            // is its index, so ids run from 0 in order.
            ps.Materials.Clear();
            for (int i2 = 0; i2 < res.Materials.Count; i2++)
            {
                var pm = res.Materials[i2].Clone();
                pm.Id = i2;
                ps.Materials.Add(pm);
            }
            // A model with no materials still gets one grey default at index 0.
            if (ps.Materials.Count == 0) ps.Materials.Add(GtaMaterial.CreateDefault(0, "default", new Vector3(0.70f)));
            // Ids count down from -100000, so every preview object gets a distinct negative Id.
            int pid = -100000;
            foreach (var m in res.Meshes) ps.Objects.Add(new SceneObject { Id = pid--, Name = m.Name, Mesh = m.Mesh, GtaType = m.GtaType });
            // The textures the import just wrote are next to the model: serve straight from them
            foreach (var path in res.TexturesWritten)
            {
                var d = Path.GetDirectoryName(path);
                // Each folder the textures were written to is added once, and the resolve cache is
                // cleared so lookups search the new folders.
                if (d is not null && !renderer.Textures.SearchFolders.Contains(d)) renderer.Textures.SearchFolders.Add(d);
            }
            renderer.Textures.ClearResolveCache();
            // Frame the RENDERED geometry (collision would widen the box: the window's walls)
            var shown = ps.Objects.Where(o => o.GtaType != GtaObjectType.Collision).ToList();
            // A model made only of collision is framed by that collision rather than by nothing.
            if (shown.Count == 0) shown = ps.Objects;
            var min = new Vector3(float.MaxValue); var max = new Vector3(float.MinValue);
            foreach (var o in shown) foreach (var v in o.Mesh.Verts) { min = Vector3.Min(min, v); max = Vector3.Max(max, v); }
            // With no vertices at all, min stays above max, so a unit box is used instead.
            if (min.X > max.X) { min = Vector3.Zero; max = Vector3.One; }
            previewCentre = (min + max) * 0.5f;
            // The camera sits at 1.15 times the box diagonal, never under 0.5. Example: a 2 x 2 x
            // 1 box has a diagonal of 3, giving 3.45.
            previewDist = MathF.Max(0.5f, (max - min).Length() * 1.15f);
            previewScene = ps;
            int verts = shown.Sum(o => o.Mesh.Verts.Count), polys = shown.Sum(o => o.Mesh.Faces.Count);
            // Only warnings that mention textures are counted in the info line.
            int warnings = res.Warnings.Count(w => w.Contains("texture", StringComparison.OrdinalIgnoreCase));
            previewInfo = $"{verts:N0} verts · {polys:N0} polys · {res.TexturesWritten.Count} texture(s)" +
                          (warnings > 0 ? $" · {warnings} warning(s)" : "") +
                          $" · {(max - min).X:0.0} x {(max - min).Y:0.0} x {(max - min).Z:0.0} m";
        }
        // The queued selection starts only after the running import is handled, so at most one
        // import runs at a time.
        if (previewPending is not null) StartPreview(previewPending);   // keep clicking, keep previewing
    }

    /// <summary>The preview itself: an image of the offscreen colour view, plus the mouse
    /// on it (the orbit) and a repaint only when it's on screen (no point else).</summary>
    private void GameViewer(Vector2 size)
    {
        // Floored and at least 64 pixels each way, so the render target size is a stable whole
        // number.
        size = new Vector2(MathF.Max(64, MathF.Floor(size.X)), MathF.Max(64, MathF.Floor(size.Y)));
        // The target is rebuilt only when its pixel size changes.
        if (previewRt is null || previewRt.Width != (int)size.X || previewRt.Height != (int)size.Y)
        {
            previewRt?.Dispose();
            previewRt = new PreviewTarget(gpu.Device, (int)size.X, (int)size.Y);
        }

        var p = ImGui.GetCursorScreenPos();
        // The invisible button takes the mouse over the image, so a drag turns the model instead
        // of moving the window.
        ImGui.InvisibleButton("##gview", size);
        bool hover = ImGui.IsItemHovered();
        bool grab = ImGui.IsItemActive();
        ImGui.GetWindowDrawList().AddImage(imgui.IdOf(previewRt.Srv), p, p + size);
        if (ImGui.BeginPopupContextItem("##gviewctx") && gameSel is not null)      // a bare click stays the orbit
        {
            FamilyMenu(gameSel);
            ImGui.EndPopup();
        }
        if (grab && ImGui.IsMouseDragging(ImGuiMouseButton.Left))
        {
            var d = ImGui.GetIO().MouseDelta;
            previewYaw -= d.X * 0.01f;
            // Pitch is clamped to ±1.4 radians, just short of straight up or down, so the view
            // direction never lines up with the Z up vector used by CreateLookAt.
            previewPitch = Math.Clamp(previewPitch + d.Y * 0.01f, -1.4f, 1.4f);
            // Dragging stops the auto-spin; a double-click turns it back on.
            previewSpin = false;
        }
        if (hover)
        {
            // Each wheel notch scales the distance by 0.88 (in) or 1/0.88 (out). Example: two
            // notches in give 0.7744 of the distance.
            if (ImGui.GetIO().MouseWheel != 0) previewDist *= MathF.Pow(0.88f, ImGui.GetIO().MouseWheel);
        }
        if (hover && ImGui.IsMouseDoubleClicked(ImGuiMouseButton.Left)) previewSpin = true;

        var dl = ImGui.GetWindowDrawList();
        if (previewScene is null) dl.AddText(p + new Vector2(10, 10), ImGui.GetColorU32(ImGuiCol.TextDisabled), previewInfo ?? "");
        dl.AddText(p + new Vector2(8, size.Y - NodeRow), ImGui.GetColorU32(ImGuiCol.TextDisabled),
            "drag: turn · wheel: zoom · double-click: spin");
        ImGui.SetCursorScreenPos(p + new Vector2(size.X - 92, 6));
        ImGui.Checkbox("collision", ref previewCol);
        // The checkbox moved the cursor, so it is put back below the image for the widgets that
        // follow.
        ImGui.SetCursorScreenPos(p + new Vector2(0, size.Y + 4));
        // Tells RenderPreview this frame shows the viewer.
        previewWanted = true;
    }

    /// <summary>Main thread: draw the preview scene into its texture. Its own camera and
    /// light, so the view can be shared (two viewports) without fighting over the renderer.</summary>
    private void RenderPreview(float dt)
    {
        // The flag is reset on every call, so the preview is redrawn only on frames where
        // GameViewer ran.
        if (!previewWanted || previewRt is null) { previewWanted = false; return; }
        previewWanted = false;
        var c = gpu.Context;
        // Draws into the preview's own colour and depth target; the back buffer is bound again at
        // the end.
        c.OutputMerger.SetRenderTargets(previewRt.Dsv, previewRt.Rtv);
        c.ClearRenderTargetView(previewRt.Rtv, new SharpDX.Mathematics.Interop.RawColor4(0.106f, 0.118f, 0.141f, 1f));
        c.ClearDepthStencilView(previewRt.Dsv, DepthStencilClearFlags.Depth, 1f, 0);

        if (previewScene is not null)
        {
            // Auto-spin turns the model at 0.5 radians per second.
            if (previewSpin) previewYaw += dt * 0.5f;
            c.Rasterizer.SetViewport(0, 0, previewRt.Width, previewRt.Height);
            c.Rasterizer.SetScissorRectangle(0, 0, previewRt.Width, previewRt.Height);
            // Camera orbiting the centre in yaw and pitch
            var dir = new Vector3(MathF.Cos(previewPitch) * MathF.Cos(previewYaw), MathF.Cos(previewPitch) * MathF.Sin(previewYaw), MathF.Sin(previewPitch));
            var eye = previewCentre + dir * previewDist;
            var view = Matrix4x4.CreateLookAt(eye, previewCentre, Vector3.UnitZ);
            // The near and far planes scale with the distance, at 1% and 20 times it. Example: a
            // distance of 3.45 gives 0.0345 and 69.
            var proj = Matrix4x4.CreatePerspectiveFieldOfView(0.75f, (float)previewRt.Width / previewRt.Height, previewDist * 0.01f, previewDist * 20f);

            // Edit mode can be on: the selection's colour must not paint a preview that shows no edit box
            renderer.EditObjectId = int.MinValue;
            renderer.SetLights(null, Settings.Filmic ? RenderFlags.FilmicTonemap : RenderFlags.None);
            renderer.NoCull = false;
            // Lighting is fixed at hour 13, and the ambient boost is kept at 0.2 or more so the
            // preview never goes dark.
            renderer.BeginScene(view * proj, eye, GtaLighting.TimeOfDay(13), ShadingMode.Realistic, Exposure,
                MathF.Max(AmbientBoost, 0.2f));
            // In the first pass, opaque blending with the default depth state writes depth.
            c.OutputMerger.SetDepthStencilState(renderer.DepthDefault);
            c.OutputMerger.SetBlendState(renderer.Opaque, new SharpDX.Mathematics.Interop.RawColor4(0, 0, 0, 0));
            foreach (var o in previewScene.Objects)
                if (previewCol || o.GtaType != GtaObjectType.Collision) renderer.DrawObject(previewScene, o);
            // In the second pass, alpha blending with depth read-only draws the same objects
            // again, with the last argument set to true.
            c.OutputMerger.SetBlendState(renderer.Alpha, new SharpDX.Mathematics.Interop.RawColor4(0, 0, 0, 0));
            c.OutputMerger.SetDepthStencilState(renderer.DepthRead);
            foreach (var o in previewScene.Objects)
                if (previewCol || o.GtaType != GtaObjectType.Collision) renderer.DrawObject(previewScene, o, true);
        }
        gpu.BindBackBuffer();
    }
}
