using System.Numerics;
using ImGuiNET;
using WelreTo.Core.Gta;
using WelreTo.Core.Gta.Game;
using WelreTo.Core.Mesh;
using WelreTo.Core.Scenes;
using WelreTo.Rendering;
using WelreTo.UI;

namespace WelreTo.Editor;

/// <summary>
/// The Asset Browser: a window of thumbnails, free or docked along the bottom of the views.
/// Two sources, chosen on the left:
///  - My assets: one family per folder you add; every .mmx scene, and .glb/.gltf/.obj/.fbx/
///    .3ds/.dae found inside. Right-click a folder to show it or remove it from the browser.
///  - Game props: the game's models, one family per category, once the game files are loaded.
/// Double-click a thumbnail or drag it to the view to place it. The pictures are kept under
/// Documents\Landenor\Thumbnails, outside the folders, so they never appear as assets.
/// </summary>
public sealed partial class EditorApp
{
    private static string AssetThumbDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Landenor", "Thumbnails", "v2"); // outside the folder

    static string DefaultAssetFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Landenor", "Assets");

    /// <summary>Opens the browser; seeds a default folder the first time so there is a spot for assets.</summary>
    public void OpenAssetBrowser()
    {
        assetsOpen = true;
        // Seeding happens only when the list is empty, so a user who removes every folder gets the
        // default one back the next time the browser opens.
        if (Settings.AssetFolders.Count == 0) // seed the Documents folder once, so there is a spot for asset drops
        {
            Directory.CreateDirectory(DefaultAssetFolder);
            Settings.AssetFolders.Add(DefaultAssetFolder);
            Settings.Save();
        }
    }

    /// <summary>The thumbnail .png of an item, named after its key with unsafe characters replaced.</summary>
    string ThumbPath(AssetItem a)
    {
        // Keys that differ only in replaced characters share one picture file.
        string safe = string.Concat(a.Key.Select(c => char.IsLetterOrDigit(c) || c == '.' || c == '_' ? c : '_'));
        return Path.Combine(AssetThumbDir, safe + ".png");
    }

#nullable disable
    void DrawAssetBrowser()
    {
        if (!assetsOpen) return;
        bool docked = Settings.AssetsDocked;
        var flags = ImGuiWindowFlags.NoSavedSettings;
        if (docked)
        {
            // The bottom dock: along the foot of the view, above the docked Timeline, with a
            // splitter on its top edge.
            float left = ShowExplorer ? explorerW : 0, right = gpu.Width - (ShowPanel ? panelW : 0);
            // The dock sits above the status bar and, when the Timeline is open, above the
            // Timeline too.
            float baseY = gpu.Height - statusH - (TimelineOpen ? TimelineH : 0);
            float h = AssetDockH;
            if (HSplitter("##splitAssets", left, right - left, baseY - h, out float dy))
            {
                // dy is how far the splitter moved; dragging it up makes the dock taller. The
                // height stays between 140 and 70% of the space left under the menu and toolbar.
                Settings.AssetsDockHeight = Math.Clamp(AssetDockH - dy, 140f,
                    (gpu.Height - menuH - toolbarH - statusH) * 0.7f);
                h = AssetDockH;
            }
            ImGui.SetNextWindowPos(new Vector2(left, baseY - h));
            ImGui.SetNextWindowSize(new Vector2(right - left, h));
            flags |= ImGuiWindowFlags.NoResize | ImGuiWindowFlags.NoMove | ImGuiWindowFlags.NoCollapse;
        }
        else
        {
            ImGui.SetNextWindowSize(new Vector2(980, 520), ImGuiCond.FirstUseEver);
            ImGui.SetNextWindowPos(new Vector2(explorerW + 40, gpu.Height - 560), ImGuiCond.FirstUseEver);
            // A queued placement is used once and then cleared, so afterwards the user can move
            // the window freely.
            if (assetPlace is { } ap) { ImGui.SetNextWindowPos(ap.Item1); ImGui.SetNextWindowSize(ap.Item2); assetPlace = null; }
        }
        if (!ImGui.Begin("Asset Browser###assets", ref assetsOpen, flags))
        { ImGui.End(); return; }
        assetWinPos = ImGui.GetWindowPos();
        assetWinSize = ImGui.GetWindowSize();

        // The left column: the family lists (my folders; game props when the game files are loaded).
        float ch = ImGui.GetContentRegionAvail().Y;
        // TimelineH is used here as the left column's starting width.
        ImGui.BeginChild("##asrc", new Vector2(TimelineH, ch), ImGuiChildFlags.Borders | ImGuiChildFlags.ResizeX);
        Ui.Label("MY ASSETS", Theme.TextDim);
        for (int i = 0; i < Settings.AssetFolders.Count; i++)
        {
            string folder = Settings.AssetFolders[i];
            if (ImGui.Selectable(Path.GetFileName(folder.TrimEnd('\\', '/')) + "##af" + i, assetSource == 0 && assetFamily == i))
            { assetSource = 0; assetFamily = i; assetSel = null; }
            if (ImGui.IsItemHovered()) ImGui.SetTooltip(folder);
            if (ImGui.BeginPopupContextItem("##afctx" + i))
            {
                if (ImGui.MenuItem("Show in Explorer")) { try { System.Diagnostics.Process.Start("explorer.exe", "\"" + folder + "\""); } catch { } }
                if (ImGui.MenuItem("Remove from the browser"))
                {
                    // Only the entry in the list: the folder itself stays on disk.
                    Settings.AssetFolders.RemoveAt(i);
                    Settings.Save(); assetKey = null;
                    ImGui.EndPopup();
                    // The list was changed inside the loop; carrying on would reuse i against the
                    // shifted entries. The popup is closed first so Begin and End stay paired.
                    break; // the list changed; the next frame redraws it
                }
                ImGui.EndPopup();
            }
        }
        if (ImGui.SmallButton("+ Add a folder"))
        {
            using var fb = new System.Windows.Forms.FolderBrowserDialog
            {
                Description = "A folder of your models (.mmx, .glb, .obj, .ydr, .yft)",
                UseDescriptionForTitle = true,
            };
            if (fb.ShowDialog(form) == System.Windows.Forms.DialogResult.OK && !Settings.AssetFolders.Contains(fb.SelectedPath))
            { Settings.AssetFolders.Add(fb.SelectedPath); Settings.Save(); assetSource = 0; assetFamily = Settings.AssetFolders.Count - 1; assetKey = null; }
            // The modal dialog takes the key-up events, so keys held at the time would otherwise
            // stay down.
            Input.ReleaseAllKeys(); // the folder dialog took focus away; drop stuck keys
        }
        Theme.Tip("Add a folder of your models: they show here as thumbnails, ready to drop in the scene.");

        ImGui.Spacing();
        Ui.Label("GAME PROPS", Theme.TextDim);
        if (game == null)
        {
            Ui.TextDisabled("Load the game files first.");
            if (ImGui.SmallButton("Open the game files")) OpenGameBrowser();
        }
        else
        {
            // StartClassify is called every frame while the game files are loaded.
            StartClassify();
            for (int i = 0; i < GameCategories.All.Length; i++)
            {
                var c = GameCategories.All[i];
                if (ImGui.Selectable(c.Name + "##gf" + i, assetSource == 1 && assetFamily == i)) { assetSource = 1; assetFamily = i; assetSel = null; }
            }
        }
        ImGui.EndChild();
        ImGui.SameLine();

        // The main area: search, size, refresh and dock buttons, then the grid.
        ImGui.BeginChild("##agrid", new Vector2(0, ch), ImGuiChildFlags.Borders);
        ImGui.SetNextItemWidth(260);
        ImGui.InputTextWithHint("##asearch", assetSource == 1 ? "search a prop (bench, chair, prop_bin...)" : "search my assets", ref assetSearch, 80);
        ImGui.SameLine();
        ImGui.SetNextItemWidth(120);
        ImGui.SliderFloat("##acell", ref assetCell, 72, 200, "size %.0f");
        ImGui.SameLine();
        if (ImGui.SmallButton("Refresh")) RefreshAssetThumbs();
        Theme.Tip("Read the folder again and make the pictures of this list again");
        ImGui.SameLine();
        if (ImGui.SmallButton(docked ? "Float" : "Dock at the bottom"))
        {
            Settings.AssetsDocked = !docked; Settings.Save();
        }
        Theme.Tip(docked ? "Make the Asset Browser a free window again"
            : "Attach the Asset Browser along the bottom of the views (drag its top edge to resize)");
        RefreshAssetItems();
        ImGui.SameLine();
        Ui.TextDisabled($"{assetItems.Count:N0}{(assetItems.Count >= 3000 ? "+" : "")} assets");
        if (assetSel != null) { ImGui.SameLine(); Ui.TextDisabled("· double-click or drag into the view to place " + assetSel.Name); }

        ImGui.BeginChild("##acells", Vector2.Zero);
        float cell = assetCell;
        // Each cell takes its width plus a gap of 6; the extra 6 on the width allows for the last
        // cell having no gap. A width of 640 with 100px cells gives (646 / 106) = 6 columns, and
        // there is always at least one.
        int cols = Math.Max(1, (int)((ImGui.GetContentRegionAvail().X + 6) / (cell + 6)));
        int rows = (assetItems.Count + cols - 1) / cols;
        float rowH = cell + 24;
        float top = ImGui.GetScrollY();
        float viewH = ImGui.GetWindowHeight();
        // Only the rows on screen are laid out; the rest is a spacer of the same height.
        int firstRow = Math.Max(0, (int)(top / rowH) - 1), lastRow = Math.Min(rows - 1, (int)((top + viewH) / rowH) + 1);
        // This spacer, together with the one after the loop, makes the scroll height equal to the
        // full grid, so scrolling stays consistent while only a few rows exist.
        ImGui.Dummy(new Vector2(0, firstRow * rowH));
        var dl = ImGui.GetWindowDrawList();
        for (int r = firstRow; r <= lastRow; r++)
        {
            for (int c = 0; c < cols; c++)
            {
                int idx = r * cols + c;
                if (idx >= assetItems.Count) break;
                var a = assetItems[idx];
                if (c > 0) ImGui.SameLine(0, 6);
                ImGui.BeginGroup();
                ImGui.PushID(idx);
                var p0 = ImGui.GetCursorScreenPos();
                // A single click only selects the item; placing it needs a double-click or a drag.
                if (ImGui.InvisibleButton("##t", new Vector2(cell, cell))) assetSel = a;
                bool hovered = ImGui.IsItemHovered();
                if (hovered && ImGui.IsMouseDoubleClicked(ImGuiMouseButton.Left)) PlaceAsset(a, null);
                if (a.Game != null && ImGui.BeginPopupContextItem("##actx"))
                {
                    assetSel = a;
                    FamilyMenu(a.Game);
                    ImGui.EndPopup();
                }
                if (ImGui.BeginDragDropSource(ImGuiDragDropFlags.SourceNoPreviewTooltip))
                {
                    assetDrag = a;
                    assetSel = a;
                    // The payload is empty; assetDrag carries the item to AssetDropOnView.
                    ImGui.SetDragDropPayload("POLY_ASSET", IntPtr.Zero, 0);
                    ImGui.TextUnformatted(a.Name);
                    ImGui.EndDragDropSource();
                }

                // The picture, or a placeholder and a request for it while it is still being made.
                string thumb = ThumbPath(a);
                var pic = File.Exists(thumb) ? renderer.Textures.Thumb(thumb) : null;
                if (pic == null)
                {
                    dl.AddRectFilled(p0, p0 + new Vector2(cell), 0xFF2A2A2E);
                    dl.AddText(p0 + new Vector2(8, cell / 2 - 7), 0xFF808080, "...");
                    // The picture is requested every frame until it exists. RequestThumb skips
                    // items already done.
                    RequestThumb(a);
                }
                else dl.AddImage(imgui.IdOf(pic), p0, p0 + new Vector2(cell));
                bool picked = ReferenceEquals(assetSel, a);
                dl.AddRect(p0, p0 + new Vector2(cell), picked ? 0xFF30B0FF : hovered ? 0xFF707070 : 0xFF202020, 3, ImDrawFlags.None, picked ? 2.5f : 1f);

                // The name under the picture, cut to the cell's width.
                Ui.TextDisabled(a.Name.Length * 7 > cell ? a.Name.Substring(0, Math.Max(4, (int)(cell / 7) - 1)) + "…" : a.Name);
                if (hovered) ImGui.SetTooltip(a.Game != null ? a.Game.Name + a.Game.Ext + "  (game)" : a.File);
                ImGui.PopID();
                ImGui.EndGroup();
            }
        }
        // An empty spacer after the visible rows, so the scrollbar covers the whole grid.
        ImGui.Dummy(new Vector2(0, Math.Max(0, rows - lastRow - 1) * rowH));
        if (assetItems.Count == 0)
            Ui.TextDisabled(assetSource == 0 ? "No model in this folder yet: save .mmx scenes or put .glb / .obj / .ydr files in it."
                : "Type a few letters or pick another family.");
        ImGui.EndChild();
        ImGui.EndChild();

        ImGui.End();
    }

    /// <summary>
    /// Reads the list again only when the source, family, search, folder set or the game's
    /// families changed; otherwise the last list stays.
    /// </summary>
    void RefreshAssetItems()
    {
        // The key folds in every input the list depends on, so an unchanged frame costs one string
        // compare; setting assetKey to null anywhere forces a re-read on the next frame. The
        // folder count catches an add or remove, and familyRev and gameClassified catch the game's
        // categories changing.
        string key = $"{assetSource}|{assetFamily}|{assetSearch}|{Settings.AssetFolders.Count}|{game != null}|{gameClassified}|{familyRev}";
        if (key == assetKey) return;
        assetKey = key;
        string q = assetSearch.Trim();
        var items = new List<AssetItem>();
        if (assetSource == 0 && assetFamily < Settings.AssetFolders.Count && Directory.Exists(Settings.AssetFolders[assetFamily]))
        {
            try
            {
                foreach (var f in Directory.EnumerateFiles(Settings.AssetFolders[assetFamily], "*.*", SearchOption.AllDirectories))
                {
                    if (!AssetExts.Contains(Path.GetExtension(f).ToLowerInvariant()) || f.EndsWith(".bak", StringComparison.OrdinalIgnoreCase)) continue;
                    string name = Path.GetFileNameWithoutExtension(f);
                    if (q.Length > 0 && !name.Contains(q, StringComparison.OrdinalIgnoreCase)) continue;
                    items.Add(new AssetItem { Name = name, File = f });
                    // The list stops at 3000 items, which is why the count shows a "+" at that
                    // size.
                    if (items.Count >= 3000) break;
                }
            }
            catch { } // an unreadable folder keeps what was found so far
        }
        else if (assetSource == 1 && game != null && gameClassified)
        {
            // Each category is one bit of a 64-bit mask, so this works only while the family index
            // stays below 64; category 3 gives bit 8.
            long bit = 1L << assetFamily;
            // One letter would match almost every name, so the game search starts at two
            // characters; shorter text lists every .ydr and .yft model of the family.
            IEnumerable<GameAsset> found = q.Length >= 2 ? game.Search(q, true, true, false, false)
                : game.Models.Where(m => m.Ext == ".ydr" || m.Ext == ".yft");
            // LOD models are left out so each prop shows once, under its full-detail name.
            found = found.Where(m => (m.Categories & bit) != 0 && !m.Name.Contains("_lod") && !m.Name.EndsWith("_slod"));
            items.AddRange(found.Take(3000).Select(m => new AssetItem { Name = m.Name, Game = m }));
        }
        assetItems = items.OrderBy(a => a.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    // Drop an asset from the browser onto the view: a model or a scene, placed where it lands.
    void AssetDropOnView()
    {
        // A drop counts only once the mouse is released; while the button is still down the drag
        // is still going on.
        if (assetDrag == null || ImGui.IsMouseDown(ImGuiMouseButton.Left)) return;
        // The drag is cleared before any early return, so a drop onto a panel or onto empty space
        // cancels it for good.
        var a = assetDrag; assetDrag = null;
        // The views are not ImGui windows, so a hovered ImGui window means the drop landed on a
        // panel.
        if (ImGui.IsWindowHovered(ImGuiHoveredFlags.AnyWindow)) return; // dropped on a panel, not the view
        var m = Input.Mouse;
        var vp = Viewports.FirstOrDefault(v => m.X >= v.X && m.X < v.X + v.W && m.Y >= v.Y && m.Y < v.Y + v.H && v.W > 0);
        if (vp == null) return;
        Vector3 at = default;
        var ray = RayAt(vp, m);
        // In map mode the drop has to hit the map, or nothing is placed.
        if (MapMode) { if (!MapPick(vp, m, -1, out at, out _)) return; }
        else
        {
            var hit = Picking.PickObject(Scene, ref ray, null);
            if (hit.HasValue) at = hit.Value.Point; // snapped onto what is under the cursor
            else if (!Picking.RayGround(ref ray, 0, out at)) return;
        }
        PlaceAsset(a, at);
    }

    // Place an asset: a game prop through the game import; a scene or model file into the scene.
    void PlaceAsset(AssetItem a, Vector3? at)
    {
        if (a.Game != null)
        {
            // Map mode hands the prop to the placement tool.
            if (MapMode) { StartPlacement(a.Game.Name); return; }
            if (at.HasValue) Cursor3D = at.Value; // where a view click or a drop asked for it
            GameImport(a.Game);
            return;
        }
        // A double-click passes no position: the model goes to the 3D cursor, or to the map's
        // ground in map mode.
        Vector3 pos = at ?? (MapMode ? MapGround() : Cursor3D);
        if (a.File.EndsWith(".mmx", StringComparison.OrdinalIgnoreCase))
        {
            Scene src;
            try { src = SceneIO.Load(a.File); }
            catch (Exception ex) { SetStatus($"Could not open {a.Name}: {ex.Message}"); return; }
            if (MapMode) ImportSceneOnMap(src, a.Name);
            else PlaceSceneCopy(src, a.Name, pos); // a copy, the file untouched
        }
        else
        {
            var added = ImportFile(a.File, pos);
            // A drop from the browser does not open the import report.
            importReportOpen = false;
            // On the map, the imported objects and their parents leave any folder and are adopted by the map.
            if (MapMode)
            {
                // Parents of the imported objects are adopted too, and Distinct stops an object
                // that is both imported and a parent from being adopted twice.
                foreach (var top in added.Concat(added.Select(Scene.Parent).Where(x => x != null)).Distinct())
                { top!.Folder = ""; MapAdopt(top); }
            }
            SetStatus($"{a.Name}: {added.Count} object(s) placed.");
        }
    }

    /// <summary>
    /// Copies another scene into this one, centred on a spot: its materials, and the parent
    /// links between its objects. The scene file on disk is never touched.
    /// </summary>
    void PlaceSceneCopy(Scene src, string label, Vector3 at)
    {
        var items = src.Objects.Where(o => o.Mesh != null).ToList();
        if (items.Count == 0) return;
        var top = items.Where(o => o.Mesh.Faces.Count > 0).ToList();
        Vector3 lo = top.Count == 0 ? Vector3.Zero : top.Select(o => o.WorldBounds().Item1).Aggregate(Vector3.Min);
        Vector3 hi = top.Count == 0 ? Vector3.Zero : top.Select(o => o.WorldBounds().Item2).Aggregate(Vector3.Max);
        // The copy is centred on X and Y, but its lowest point is set on the spot, so it stands on
        // the surface. Bounds from 0..4 in X and 2..6 in Z, dropped at (10,0,1), give a shift of
        // (8,..,-1). Objects without faces do not count toward the bounds.
        var shift = at - new Vector3((lo.X + hi.X) / 2, (lo.Y + hi.Y) / 2, lo.Z);
        var made = new List<SceneObject>();
        // Ids are handed out and objects added inside Do, so one undo removes the whole placement.
        Do("Place " + label, () =>
        {
            // Materials come along; one already there under the same name and shader is reused
            var mapping = new Dictionary<int, int>();
            foreach (var m in src.Materials)
            {
                var same = Scene.Materials.FirstOrDefault(x => x.Name == m.Name && x.Shader == m.Shader);
                if (same != null) { mapping[m.Id] = same.Id; continue; }
                var cp = m.Clone();
                cp.Id = Scene.NextMaterialId++;
                Scene.Materials.Add(cp);
                mapping[m.Id] = cp.Id;
            }
            var idMap = new Dictionary<int, int>();
            foreach (var o in items)
            {
                var cp = o.Clone();
                cp.Id = Scene.NextObjectId++;
                idMap[o.Id] = cp.Id;
                // A face whose material id has no match in the source keeps its id unchanged.
                foreach (var f in cp.Mesh!.Faces) if (mapping.TryGetValue(f.MatId, out int mi)) f.MatId = mi;
                // Every object is shifted, children too: positions are stored in world space.
                cp.Position += shift;
                Scene.Objects.Add(cp);
                made.Add(cp);
            }
            // Parents are remapped only after every copy has its new id. A parent that was not
            // copied (it had no mesh) turns the child into a root.
            foreach (var o in made) { o.ParentId = o.ParentId >= 0 && idMap.TryGetValue(o.ParentId, out int p) ? p : -1; o.Touch(); }
            Selected.Clear();
            // Only the roots are selected, so moving the selection moves each model once.
            foreach (var c in made.Where(c => c.ParentId < 0)) Selected.Add(c.Id);
            SelectionChanged();
        });
        renderer.Collect(Scene);
        SetStatus($"{label}: {made.Count} object(s) placed.");
    }

    /// <summary>Asks for an item's thumbnail, unless it was already asked for.</summary>
    void RequestThumb(AssetItem a)
    {
        // Requests are keyed by item, so asking again only updates the frame number.
        if (thumbDone.Contains(a.Key)) return;
        thumbWant[a.Key] = (a, thumbFrame);
    }

    /// <summary>Deletes the pictures of the current list and reads the list again, so every picture is made again.</summary>
    void RefreshAssetThumbs()
    {
        var paths = assetItems.Select(ThumbPath).ToList();
        foreach (var p in paths)
        {
            try { if (File.Exists(p)) File.Delete(p); } catch { }
        }
        // The cached textures have to be dropped as well, or the old pictures would stay on
        // screen.
        renderer.Textures.ForgetThumbs(paths);
        foreach (var a in assetItems) thumbDone.Remove(a.Key);
        thumbWant.Clear();
        // This makes RefreshAssetItems read the folder again on the next frame.
        assetKey = null;
        SetStatus($"Asset Browser: list read again, {paths.Count} pictures to make again");
    }
}
