/*
 * Draws the editor's prop library tab: a left list to choose the whole game or one interior, and a
 * right grid of props that can be clicked, double-clicked or dragged into the view. Interior
 * names, the prop list and collision flags are each read on background tasks that start from the
 * per-frame draw and are polled on later frames through shared fields, so the UI never waits on
 * the game files. RefreshModItems turns the current source and search text into a key, and a new
 * read starts only when that key changes. ModFilter then narrows the loaded items on every frame.
 */
using System.IO;
using System.Numerics;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using ImGuiNET;
using WelreTo.Core.Tools.Modular;
using WelreTo.Rendering;
using WelreTo.Core;
using WelreTo.Core.Addons;
using WelreTo.Core.Gta;
using WelreTo.Core.Gta.Game;
using WelreTo.Core.Scenes;
using WelreTo.UI;
using Vk = System.Windows.Forms.Keys;

namespace WelreTo.Editor;

public sealed partial class EditorApp : IDisposable, IAddonHost
{
    private void ModLibrary()
    {
        // Keeps 30 pixels below the panes for the status line, but only while there is a status to
        // show.
        float gridH = ImGui.GetContentRegionAvail().Y - (string.IsNullOrEmpty(modStatus) ? 0 : 30);
        ImGui.BeginChild("##msrc", new Vector2(250, gridH), ImGuiChildFlags.Borders | ImGuiChildFlags.ResizeX);
        // Interior names are read only once, when no list and no task exist yet; a throwing read
        // becomes an empty list.
        if (modInteriors == null && modNamesTask == null)
        {
            var g = game!;
            modNamesTask = Task.Run(() =>
            {
                try { return g.InteriorNames(); }
                catch { return new List<string>(); }
            });
        }
        // The task is polled on every frame and cleared once its result is taken, so the read is
        // never repeated.
        if (modInteriors == null && modNamesTask != null && modNamesTask.IsCompleted)
        {
            modInteriors = modNamesTask.Exception == null ? modNamesTask.Result : new List<string>();
            modNamesTask = null;
        }
        // While names load, an empty grid child is still drawn so the layout keeps its shape.
        if (modInteriors == null) { Ui.TextDisabled("Reading the game's interiors…"); ImGui.EndChild(); ImGui.SameLine(); ImGui.BeginChild("##mgrid", new Vector2(0, gridH), ImGuiChildFlags.Borders); ImGui.EndChild(); return; }
        // An empty source means a game-wide search; clearing modItemsKey makes RefreshModItems
        // reload on the next call.
        if (ImGui.Selectable("All the game's props (search)", modSource == "")) { modSource = ""; modItemsKey = null; }
        ImGui.Spacing();
        Ui.Label("Interiors", Theme.TextDim);
        ImGui.SetNextItemWidth(-1);
        ImGui.InputTextWithHint("##mif", "find an interior", ref modInteriorFind, 60);
        // Favourites are kept only when the game lists them, and they lead the list unless at
        // least two letters are typed; either way the list stops at 400 entries.
        var favs = ModFavourites.Where(f => modInteriors.Contains(f, StringComparer.OrdinalIgnoreCase)).ToList();
        foreach (var ipl in (modInteriorFind.Length >= 2 ? modInteriors.Where(n => n.Contains(modInteriorFind, StringComparison.OrdinalIgnoreCase)) : favs.Concat(modInteriors.Except(favs))).Take(400))
        { if (ImGui.Selectable(ipl + "##mi", modSource == ipl)) { modSource = ipl; modItemsKey = null; modCopyRoom = -1; } }
        ImGui.EndChild(); ImGui.SameLine();
        ImGui.BeginChild("##mgrid", new Vector2(0, gridH), ImGuiChildFlags.Borders);
        ImGui.SetNextItemWidth(220);
        ImGui.InputTextWithHint("##ms", modSource == "" ? "search a prop (sofa, fridge, coke...)" : "filter by name", ref modSearch, 60);
        ImGui.SameLine(); ImGui.SetNextItemWidth(170);
        // Index 0 is the "All categories" entry, which is why ModFilter reads
        // PropCategories.All[modCat - 1].
        var modCats = new[] { "All categories" }.Concat(PropCategories.All).ToArray();
        ImGui.Combo("##mcat", ref modCat, modCats, modCats.Length);
        ImGui.SameLine(); ImGui.SetNextItemWidth(150);
        ImGui.Combo("##mcol", ref modColFilter, new[] { "Collision: any", "With collision", "Without collision" }, 3);
        ImGui.SameLine();
        ImGui.Checkbox("Not reusable", ref modShowMelted);
        Theme.Tip("Pieces melted into their interior's shell (v_57_*, v_54_* without collision, decals, big decor meshes): " +
                  "hidden unless ticked.");
        RefreshModItems();
        if (modItemsTask != null && !modItemsTask.IsCompleted) { Ui.TextDisabled("Reading the interior…"); ImGui.EndChild(); return; }
        var filtered = modItems.Where(ModFilter).ToList();
        string info = $"{filtered.Count} props";
        // Room index 0 is left out of this count, just as the room combo below starts at 1.
        string shell = modInterior is null ? "" : $" · {modInterior.Name}: {modInterior.Rooms.Count - 1} rooms, {modInterior.Entities.Count} placements, " +
            $"sets: {(modInterior.Sets.Count == 0 ? "none" : string.Join(", ", modInterior.Sets))}";
        // Copied into a local so the null check and IsCompleted test the same task.
        var colTask = modColTask;
        Ui.TextDisabled(info + shell + (colTask != null && !colTask.IsCompleted ? " · reading collisions…" : ""));
        // The whole interior in one go (every prop, its entity set, its position and turn) or
        // a room of it, fitted into the selected shell room.
        if (modInterior != null)
        {
            if (ImGui.Button("Import the layout")) ImportVanillaLayout(modInterior);
            Theme.Tip("Every prop of this interior at its exact place and turn, at the 3D cursor, " +
                      "in folders by room; entity-set props keep their set.");
            ImGui.SameLine();
            ImGui.SetNextItemWidth(200);
            string[] rooms = modInterior.Rooms.Select(r => r.Item1).ToArray();
            string preview = modCopyRoom >= 1 && modCopyRoom < rooms.Length ? rooms[modCopyRoom] : "copy a room…";
            if (ImGui.BeginCombo("##mroom", preview))
            {
                for (int i = 1; i < rooms.Length; i++)
                    if (ImGui.Selectable($"{rooms[i]} ({modInterior.Entities.Count(e => e.Room == rooms[i])} props)", modCopyRoom == i)) modCopyRoom = i;
                ImGui.EndCombo();
            }
            ImGui.SameLine();
            // Fitting needs both a chosen room (index 1 or above) and a current object that is an
            // interior shell.
            bool shellSel = modCopyRoom >= 1 && Current?.GtaType == GtaObjectType.InteriorShell;
            if (!shellSel) ImGui.BeginDisabled();
            if (ImGui.Button("Fit into the selected room")) CopyVanillaRoom(modInterior, modCopyRoom, Current!);
            if (!shellSel) ImGui.EndDisabled();
            Theme.Tip("Select a room of your shell: the pieces of that vanilla room are set against its walls and corners, those that do not fit are listed.");
        }
        // virtualised: only the rows on screen are laid out
        ImGui.BeginChild("##mcells", Vector2.Zero);
        {
            // Worked example: 494 pixels of width and 80-pixel cells give (494 + 6) / 86 = 5 cells
            // per row; 23 props then need (23 + 4) / 5 = 5 rows.
            float cell = modCell; int perRow = Math.Max(1, (int)((ImGui.GetContentRegionAvail().X + 6) / (cell + 6)));
            int rows = (filtered.Count + perRow - 1) / perRow; float rowH = cell + 40;
            float scroll = ImGui.GetScrollY(), avail = ImGui.GetWindowHeight();
            // With rowH 120, a scroll of 250 and a height of 300, r0 = max(0, 2 - 1) = 1 and r1 =
            // min(4, 4 + 1) = 4, so only rows 1 to 4 are laid out. The rows above are replaced by
            // a 120-pixel spacer.
            int r0 = Math.Max(0, (int)(scroll / rowH) - 1), r1 = Math.Min(rows - 1, (int)((scroll + avail) / rowH) + 1);
            ImGui.Dummy(new Vector2(0, r0 * rowH));
            var dl = ImGui.GetWindowDrawList();
            for (int row = r0; row <= r1; row++)
            for (int col = 0; col < perRow; col++)
            {
                int i = row * perRow + col; if (i >= filtered.Count) break;
                var p = filtered[i];
                if (col > 0) ImGui.SameLine(0, 6);
                ImGui.BeginGroup();
                ImGui.PushID(i);
                Vector2 at = ImGui.GetCursorScreenPos();
                // A click selects the prop and a double-click places it. A drag sets modDrag,
                // while the payload itself carries no data, so the drop side must read modDrag.
                if (ImGui.InvisibleButton("##t", new Vector2(cell, cell))) modSel = p;
                bool hov = ImGui.IsItemHovered();
                if (hov && ImGui.IsMouseDoubleClicked(ImGuiMouseButton.Left)) PlaceLibraryProp(p);
                if (ImGui.BeginDragDropSource(ImGuiDragDropFlags.SourceNoPreviewTooltip)) { modDrag = p; modSel = p; ImGui.SetDragDropPayload("POLY_MODPROP", nint.Zero, 0); ImGui.TextUnformatted(p.Archetype); ImGui.EndDragDropSource(); }
                // the preview thumbnail; while it is missing the category stands as the mark
                var thumb = ThumbItem(p);
                // The texture is loaded only after the thumbnail file exists. Until then a grey
                // tile with the category name is drawn and a thumbnail is requested, and this
                // repeats on every frame until one appears.
                var tex = thumb != null && File.Exists(ThumbPath(thumb)) ? renderer.Textures.Thumb(ThumbPath(thumb)) : null;
                if (tex == null)
                { dl.AddRectFilled(at, at + new Vector2(cell, cell), 0xFF2A2A2E, 6); if (thumb != null) RequestThumb(thumb); dl.AddText(at + new Vector2(8, 8), 0xFF808080, p.Category); }
                else dl.AddImage(imgui.IdOf(tex), at, at + new Vector2(cell, cell));
                dl.AddRect(at, at + new Vector2(cell, cell), ReferenceEquals(modSel, p) ? ImGui.ColorConvertFloat4ToU32(Theme.ToggleOnHover) : (hov ? 0xFF707070 : 0xFF202020), 6, default, ReferenceEquals(modSel, p) ? 2 : 1);
                // a collision flag: green when the prop brings its own, red when it does
                // not (an invisible one to add), grey while still unknown
                uint colDot = p.Collision == true ? 0xFF58C46A : p.Collision == false ? 0xFF4A4AE0 : 0xFF707070;
                dl.AddCircleFilled(at + new Vector2(cell - 9, 9), 4, colDot);
                // Text width is estimated at 7 pixels per letter, and at least four letters are
                // kept. An 80-pixel cell with a 15-letter name gives 105 > 80, so the first 10
                // letters and an ellipsis are shown.
                Ui.Text(p.Archetype.Length * 7 > cell ? p.Archetype.Substring(0, Math.Max(4, (int)(cell / 7) - 1)) + "…" : p.Archetype);
                Ui.TextDisabled(p.Count > 1 ? $"×{p.Count} · {p.Room}" : p.Room);
                if (hov) Ui.SetTooltip($"{p.Archetype}\n{p.Category} · {p.Size.X:0.00} × {p.Size.Y:0.00} × {p.Size.Z:0.00} m" +
                    $"\nfrom {(p.Interior == "" ? "the game" : p.Interior)}{(p.Room != "" ? ", room " + p.Room : "")}{(p.Set != "" ? ", set " + p.Set : "")}" +
                    $"\ncollision: {(p.Collision == true ? "yes" : p.Collision == false ? "no (add a box in Collision)" : "not read yet")}" +
                    $"{(p.Reusable ? "" : "\nmelted into its shell: not reusable")}" +
                    "\nDouble-click or drag into the view");
                ImGui.PopID(); ImGui.EndGroup();
            }
            // The spacer stands in for the rows below the visible ones, so the scrollbar keeps the
            // full height.
            ImGui.Dummy(new Vector2(0, Math.Max(0, rows - r1 - 1) * rowH));
            if (filtered.Count == 0) Ui.TextDisabled(modSource == "" && modSearch.Length < 2 ? "Type at least two letters, or pick an interior on the left." : "Nothing matches these filters.");
        }
        ImGui.EndChild();
        ImGui.EndChild();
    }

    /// <summary>Whether a prop passes the props tab's filters.</summary>
    private bool ModFilter(LibraryProp p)
    {
        // Melted pieces are hidden unless "Not reusable" is ticked.
        if (!modShowMelted && !p.Reusable) return false;
        if (modCat > 0 && p.Category != PropCategories.All[modCat - 1]) return false;
        // A prop whose collision is still unknown (null) fails both the "with" and the "without"
        // filter until its read finishes.
        if (modColFilter == 1 && p.Collision != true) return false;
        if (modColFilter == 2 && p.Collision != false) return false;
        // Name filtering applies only inside an interior; the game-wide search already used the
        // text to fetch items.
        if (modSource != "" && modSearch.Length > 0 && !p.Archetype.Contains(modSearch, StringComparison.OrdinalIgnoreCase)) return false;
        return true;
    }

    /// <summary>The model whose thumbnail stands for a prop, cached by archetype hash.</summary>
    private AssetItem? ThumbItem(LibraryProp p)
    {
        // Misses are cached as null too, so a failed model lookup is not repeated on every frame.
        if (modThumb.TryGetValue(p.Hash, out var item)) return item;
        var model = game?.FindModel(p.Hash);
        item = model != null && (model.Ext == ".ydr" || model.Ext == ".yft") ? new AssetItem { Name = model.Name, Game = model } : null;
        modThumb[p.Hash] = item;
        return item;
    }

    private void RefreshModItems()
    {
        // Example: a game search for " sofa " gives "|sofa", and an interior "x" gives "x|".
        // Typing a filter inside an interior therefore keeps the key the same and triggers no
        // reload.
        string key = modSource + "|" + (modSource == "" ? modSearch.Trim() : "");
        if (key == modItemsKey) return;
        // With fewer than two letters the list is emptied and the key is stored, so no search
        // starts.
        if (modSource == "" && modSearch.Trim().Length < 2) { modItems = new(); modInterior = null; modItemsKey = key; return; }
        // Only one read runs at a time; the key still differs, so the next frame checks again.
        if (modItemsTask != null && !modItemsTask.IsCompleted) return;
        // the previous search, if any, collected here
        var done = modItemsTask;
        // A result is used only if it finished cleanly and was started for the current key. A
        // stale or failed task falls through, and a fresh read starts for the present key.
        if (done != null && done.IsCompleted && done.Exception == null && modItemsKeyPending == key)
        {
            (modItems, modInterior) = done.Result; modItemsKey = key; modItemsTask = null;
            StartCollisionReads(modItems);
            return;
        }
        modItemsKeyPending = key;
        // Source and text are copied so the task does not see later edits to the fields.
        var g = game!; string src = modSource, text = modSearch.Trim();
        modItemsTask = Task.Run(() =>
        {
            var found = new List<LibraryProp>();
            if (src != "")
            {
                var vi = g.ReadInterior(src);
                if (vi == null) return (found, (VanillaInterior?)null);
                // One prop per archetype hash. The first placement supplies room, set and box, and
                // Count holds the number of placements.
                foreach (var grp in vi.Entities.GroupBy(e => e.Hash))
                {
                    var e = grp.First();
                    found.Add(new LibraryProp
                    {
                        Archetype = e.Archetype, Hash = e.Hash, Interior = vi.Name,
                        Room = e.Room, Set = e.Set, BoxMin = e.BoxMin, BoxMax = e.BoxMax,
                        Category = PropCategories.Classify(e.Archetype),
                        Reusable = PropCategories.Reusable(e.Archetype, e.Size, null),
                        Count = grp.Count(),
                    });
                }
                return (found.OrderBy(x => x.Category).ThenBy(x => x.Archetype).ToList(), vi);
            }
            // LOD models are dropped, and only the first 600 matching models are kept.
            foreach (var m in g.Search(text, true, true).Where(m => (m.Ext==".ydr"||m.Ext==".yft") && !m.Name.Contains("_lod") && !m.Name.EndsWith("_slod")).Take(600))
            {
                // A model without a known box gets a 0.5 m cube centred on its origin.
                var box = g.ArchetypeBox(m.Hash) ?? (new Vector3(-0.25f), new Vector3(0.25f));
                Vector3 s = box.Item2 - box.Item1;
                found.Add(new LibraryProp
                {
                    Archetype = m.Name, Hash = m.Hash, BoxMin = box.Item1, BoxMax = box.Item2,
                    Category = PropCategories.Classify(m.Name),
                    Reusable = PropCategories.Reusable(m.Name, s, m.Ext == ".yft" ? true : null),
                    Collision = m.Ext == ".yft" ? true : null,
                });
            }
            return (found.OrderBy(x => x.Archetype).ToList(), (VanillaInterior?)null);
        });
    }

    /// <summary>Reads, in the background, which of these props brings its own collision.</summary>
    private void StartCollisionReads(List<LibraryProp> items)
    {
        // The list is copied, but the LibraryProp objects stay shared, so the grid's dots and
        // filters change as each read completes.
        var g = game!; var snapshot = items.ToList();
        modColTask = Task.Run(() =>
        {
            foreach (var p in snapshot)
            {
                // Only unknown flags are read. Reusability is then worked out again with the
                // collision now given instead of null.
                if (p.Collision == null) p.Collision = g.HasOwnCollision(p.Hash);
                p.Reusable = PropCategories.Reusable(p.Archetype, p.Size, p.Collision); // now we know
            }
        });
    }

    /// <summary>Every placement of an interior as props, at the 3D cursor, in folders by
    /// room; pieces melted into the shell only when they are shown.</summary>
    private void ImportVanillaLayout(VanillaInterior vi)
    {
        var origin = MapMode ? Cursor3D : Cursor3D;
        // Pieces judged not reusable are skipped unless "Not reusable" is ticked. Each piece goes
        // under ModularFolder/interior/room, and pieces with no room go to "limbo".
        var specs = vi.Entities.Where(e => PropCategories.Reusable(e.Archetype, e.Size, null) || modShowMelted)
            .Select(e => (e.Archetype, origin + e.Position, e.Rotation, e.Set, $"{ModularFolder}/{vi.Name}/{(string.IsNullOrEmpty(e.Room) ? "limbo" : e.Room)}", false)).ToList();
        QueueModularProps(specs);
        modStatus = $"Importing {specs.Count} props of {vi.Name} at the 3D cursor ({vi.Rooms.Count - 1} rooms, sets: {(vi.Sets.Count == 0 ? "none" : string.Join(", ", vi.Sets))})…";
    }

}
