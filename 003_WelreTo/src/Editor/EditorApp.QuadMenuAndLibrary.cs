/*
 * Draws the editor's quad menu, the Select By Name popup, the per-keymap shortcut list and the
 * Solrotix Materials library window. QuadMenu lays out a two-by-two ImGui table and sends each
 * clicked item to an editing call, or opens a popup by ID; SelectByName draws the "selectbyname"
 * popup, so the ID it begins must match the one QuadMenu opens. The library is loaded lazily:
 * OpenLibrary records what the window is for, EnsureLibrary loads only while `library` is null,
 * and the folder box, Browse and Reload all null it before calling EnsureLibrary again.
 * DrawLibraryWindow caches search results under a category-plus-search key, draws only the grid
 * rows in view, and sets `libSelected`, which LibraryDetail reads to show the material and its
 * actions.
 */
using System.Diagnostics.CodeAnalysis;
using System.Numerics;
using System.Text.Json;
using ImGuiNET;
using SharpDX.Direct3D11;
using WelreTo.Core;
using WelreTo.Core.Addons;
using WelreTo.Core.Gta;
using WelreTo.Core.Gta.Library;
using WelreTo.Core.Mesh;
using WelreTo.Core.Modifiers;
using WelreTo.Core.Scenes;
using WelreTo.UI;
using static WelreTo.UI.Ui;

namespace WelreTo.Editor
{
    public sealed partial class EditorApp : IDisposable, IAddonHost
    {
        // ---------------- editing menus ----------------

        // The quad menu: four panes, tools 1 / display on top, tools 2 / transform below. With edit set the
        // Editable Poly tools show, otherwise the object-level ones.
        private void QuadMenu(bool edit)
        {
            // When BeginTable returns false nothing may be drawn and EndTable must not be called,
            // so the method leaves at once.
            if (!ImGui.BeginTable("##quad", 2, ImGuiTableFlags.BordersInner | ImGuiTableFlags.SizingFixedFit))
                return;
            // Two fixed 200 px columns; each TableNextColumn fills one pane, and the second
            // TableNextRow starts the lower pair.
            ImGui.TableSetupColumn("l", ImGuiTableColumnFlags.WidthFixed, 200f);
            ImGui.TableSetupColumn("r", ImGuiTableColumnFlags.WidthFixed, 200f);
            ImGui.TableNextRow();

            ImGui.TableNextColumn();
            QuadHeader("tools 1");
            if (edit)
            {
                // The shortcut label is the level's enum value as text, and the check mark shows
                // on the level now active.
                foreach (var (lv, name) in new[] { (SubObject.Vertex, "Vertex"), (SubObject.Edge, "Edge"), (SubObject.Border, "Border"), (SubObject.Polygon, "Polygon"), (SubObject.Element, "Element") })
                    if (ImGui.MenuItem(name, ((int)lv).ToString(), Level == lv)) SetLevelDirect(lv);
                // The current level is kept in lastEditLevel before dropping to SubObject.None, so
                // it can be restored later.
                if (ImGui.MenuItem("Top-level", "6")) { lastEditLevel = Level; Level = SubObject.None; }
            }
            else
            {
                if (ImGui.BeginMenu("Create"))
                {
                    // Every create kind except Empty gets an item; the chosen kind is also stored
                    // in lastCreateKind.
                    foreach (CreateKind k in Enum.GetValues<CreateKind>())
                        if (k != CreateKind.Empty && ImGui.MenuItem(KindLabel(k))) { AddPrimitive(k); lastCreateKind = k; }
                    ImGui.EndMenu();
                }
                if (ImGui.MenuItem("Import model...", "Ctrl+Shift+O")) ImportDialog();
                // The fourth argument enables the item, so these entries stay greyed out while
                // there is no current object.
                if (ImGui.MenuItem("Editable Poly: Vertex", "1", false, Current != null)) SetLevelDirect(SubObject.Vertex);
                if (ImGui.MenuItem("Editable Poly: Polygon", "4", false, Current != null)) SetLevelDirect(SubObject.Polygon);
                // Joining needs at least two selected objects.
                if (ImGui.MenuItem("Attach (Join)", null, false, Selected.Count > 1)) JoinSelected();
                if (ImGui.MenuItem("Solrotix One Click (normals)", null, false, Selected.Count > 0)) SolrotixOneClick(42f);
            }

            ImGui.TableNextColumn();
            QuadHeader("display");
            HideMenuItems();
            // Edged Faces and Wireframe change only the active viewport, while Face Orientation is
            // a single EditorApp property shared by every viewport.
            var vp = Viewports[ActiveViewport];
            if (ImGui.MenuItem("Edged Faces", "F4", vp.EdgedFaces)) vp.EdgedFaces = !vp.EdgedFaces;
            if (ImGui.MenuItem("Face Orientation", null, FaceOrientation)) FaceOrientation = !FaceOrientation;
            if (ImGui.MenuItem("Wireframe", K("Shift+Z", "Alt+W", "F3"), vp.WireframeOnly)) vp.WireframeOnly = !vp.WireframeOnly;

            ImGui.TableNextRow();
            ImGui.TableNextColumn();
            QuadHeader("tools 2");
            if (edit)
            {
                // Polygon and Element levels share the face tools; the Edge/Border and Vertex
                // blocks below are separate, so only one of the three shows.
                if (Level is SubObject.Polygon or SubObject.Element)
                {
                    // Extrude and Inset start an interactive modal, while Bevel runs at once with
                    // the stored bevelH, bevelO and byPolygon values.
                    if (ImGui.MenuItem("Extrude", "Shift+E")) BeginModal(ModalKind.Extrude);
                    if (ImGui.MenuItem("Inset")) BeginModal(ModalKind.Inset);
                    if (ImGui.MenuItem("Bevel")) BevelFaces(bevelH, bevelO, byPolygon);
                    if (ImGui.MenuItem("Tessellate")) Tessellate();
                    if (ImGui.MenuItem("Detach")) DetachFaces(false);
                    if (ImGui.MenuItem("Flip")) FlipFaces();
                }
                if (Level is SubObject.Edge or SubObject.Border)
                {
                    if (ImGui.MenuItem("Connect", "Ctrl+Shift+E")) ConnectEdges();
                    if (ImGui.MenuItem("Swift Loop")) BeginModal(ModalKind.LoopCut);
                    if (ImGui.MenuItem("Remove", "Backspace")) MaxRemove();
                    if (ImGui.MenuItem("Cap")) Cap();
                }
                if (Level == SubObject.Vertex)
                {
                    if (ImGui.MenuItem("Weld")) Weld(weldT);
                    if (ImGui.MenuItem("Collapse", "Ctrl+Alt+C")) Collapse();
                    if (ImGui.MenuItem("Remove", "Backspace")) MaxRemove();
                    if (ImGui.MenuItem("Swift Loop")) BeginModal(ModalKind.LoopCut);
                }
                // The `or` pattern is tested first and && short-circuits, so this item is only
                // drawn at Vertex, Edge or Border; the "##ve" suffix gives it its own ImGui ID
                // while the label still reads Detach.
                if (Level is SubObject.Vertex or SubObject.Edge or SubObject.Border && ImGui.MenuItem("Detach##ve")) DetachFaces(false);
                if (ImGui.BeginMenu("Make Planar"))
                {
                    // The argument picks the axis: 2 gives equal Z, 0 equal X, 1 equal Y and -1 a
                    // best-fit plane.
                    if (ImGui.MenuItem("Level (same Z)")) MakePlanar(2);
                    if (ImGui.MenuItem("Same X")) MakePlanar(0);
                    if (ImGui.MenuItem("Same Y")) MakePlanar(1);
                    if (ImGui.MenuItem("Best-fit plane")) MakePlanar(-1);
                    ImGui.EndMenu();
                }
                // These three items show at every sub-object level in edit mode.
                if (ImGui.MenuItem("Create (Make Face)")) MakeFace();
                if (ImGui.MenuItem("Normals Inside (MLO room)")) RecalcNormals(true);
                if (ImGui.MenuItem("Normals Outside")) RecalcNormals(false);
            }
            else
            {
                if (ImGui.MenuItem("Reset XForm")) ResetXForm();
                if (ImGui.MenuItem("Pivot: Center")) CenterPivot();
                if (ImGui.MenuItem("Pivot: Bottom")) PivotToBase();
                if (ImGui.BeginMenu("Mirror"))
                {
                    if (ImGui.MenuItem("X")) MirrorObjects(0);
                    if (ImGui.MenuItem("Y")) MirrorObjects(1);
                    if (ImGui.MenuItem("Z")) MirrorObjects(2);
                    ImGui.EndMenu();
                }
                if (ImGui.MenuItem("Material Editor", "M")) materialEditorOpen = true;
                if (ImGui.MenuItem("Delete", "Del", false, Selected.Count > 0)) DeleteSelection();
            }

            ImGui.TableNextColumn();
            QuadHeader("transform");
            // Each tool item carries a check mark when it is the current tool, and clicking it
            // just switches Tool.
            if (ImGui.MenuItem("Move", "W", Tool == Tool.Move)) Tool = Tool.Move;
            if (ImGui.MenuItem("Rotate", "E", Tool == Tool.Rotate)) Tool = Tool.Rotate;
            if (ImGui.MenuItem("Scale", "R", Tool == Tool.Scale)) Tool = Tool.Scale;
            if (ImGui.MenuItem("Select", "Q", Tool == Tool.Select)) Tool = Tool.Select;
            if (edit)
            {
                if (ImGui.MenuItem("Select Loop", "Alt+L")) Loop();
                if (ImGui.MenuItem("Select Ring", "Alt+R")) Ring();
                if (ImGui.MenuItem("Grow")) Grow();
                if (ImGui.MenuItem("Shrink")) Shrink();
            }
            else
            {
                // Clone only opens the "cloneopts" popup for its options, while Instance clones
                // straight away with true.
                if (ImGui.MenuItem("Clone", "Ctrl+V / Shift+drag", false, Selected.Count > 0)) OpenPopup("cloneopts");
                if (ImGui.MenuItem("Instance", null, false, Selected.Count > 0)) CloneSelection(true);
                // Starts inline rename: the object's ID, its name as the buffer and a focus
                // request; `Current!` holds because a disabled item never returns true.
                if (ImGui.MenuItem("Rename", "F2", false, Current != null)) { renameId = Current!.Id; renameBuf = Current.Name; renameFocus = true; }
                // The filter is cleared each time the picker is opened.
                if (ImGui.MenuItem("Select by Name...", "H")) { OpenPopup("selectbyname"); selectByNameFilter = ""; }
            }
            ImGui.EndTable();
        }

        // "Select By Name": a picker over the scene (hidden included) with a filter box; Enter selects every
        // match.
        private void SelectByName()
        {
            // ImGuiCond.Appearing applies the size and the centred position (pivot 0.5, 0.5 on the
            // screen centre) only when the popup appears, so a move made while it is open sticks.
            ImGui.SetNextWindowSize(new Vector2(360, 420), ImGuiCond.Appearing);
            ImGui.SetNextWindowPos(new Vector2(gpu.Width / 2f, gpu.Height / 2f), ImGuiCond.Appearing, new Vector2(.5f, .5f));
            // Must run every frame; it draws only while the popup opened by
            // OpenPopup("selectbyname") is open.
            if (!ImGui.BeginPopup("selectbyname")) return;
            Text("Select From Scene");
            ImGui.SetNextItemWidth(-1);
            // Gives the filter box keyboard focus on the first frame, so typing starts at once.
            if (ImGui.IsWindowAppearing()) ImGui.SetKeyboardFocusHere();
            // With EnterReturnsTrue, `enter` is true only on the frame Enter is pressed; the
            // filter is capped at 64 characters.
            bool enter = ImGui.InputTextWithHint("##sbn", "Find...", ref selectByNameFilter, 64, ImGuiInputTextFlags.EnterReturnsTrue);
            ImGui.BeginChild("##sbnlist", new Vector2(0, -30), ImGuiChildFlags.Borders);
            // Filtered by the box.
            var shown = Scene.Objects.Where(o => selectByNameFilter.Length == 0 || o.Name.Contains(selectByNameFilter, StringComparison.OrdinalIgnoreCase)).ToList();
            // An empty filter shows all objects; otherwise the match is a case-insensitive
            // substring, and hidden objects stay listed with a "(hidden)" mark.
            foreach (var o in shown)
            {
                // The object ID scopes the ImGui IDs, so two objects with the same name don't
                // clash.
                ImGui.PushID(o.Id);
                if (ImGui.Selectable(o.Name + (o.Hidden ? "  (hidden)" : ""), Selected.Contains(o.Id)))
                {
                    // A plain click replaces the selection and Ctrl+click adds to it; the clicked
                    // object becomes active either way.
                    if (!ImGui.GetIO().KeyCtrl) Selected.Clear();
                    Selected.Add(o.Id); ActiveId = o.Id; SelectionChanged();
                }
                ImGui.PopID();
            }
            ImGui.EndChild();
            // Enter with no match changes nothing and leaves the popup open.
            if (enter && shown.Count > 0)
            {
                // Enter selects every match, the top one active, and closes.
                Selected.Clear(); foreach (var o in shown) Selected.Add(o.Id);
                // The first match in scene order becomes the active object.
                ActiveId = shown[0].Id; SelectionChanged();
                ImGui.CloseCurrentPopup();
            }
            if (ImGui.Button("OK##3", new Vector2(100, 0))) ImGui.CloseCurrentPopup();
            ImGui.SameLine();
            // The count is of filtered objects, not of the whole scene.
            TextDisabled($"{shown.Count} object(s)");
            ImGui.EndPopup();
        }

        // ---------------- modes ----------------

        private void ModeChooser() { }

        // The shortcut table for the active keymap.
        private (string keys, string does)[] ShortcutTable()
        {
            // The Max keymap returns the shared MaxShortcuts array; the other two lists are built
            // fresh on each call.
            if (Settings.Keymap == Keymap.Max)
                return MaxShortcuts;
            // Any keymap other than Max or Blender gets this list.
            if (Settings.Keymap != Keymap.Blender)
                return new[] {
                    ("Alt+LMB / Alt+MMB / Alt+RMB, wheel", "Orbit / Pan / Zoom"), ("F1 F2 F3 (Ctrl = opposite) / F4 / F5", "Front, Right, Top views / Perspective / Orbit 180°"),
                    ("F / A / V / Shift+I", "Frame selected / Frame all / View menu / Local view"), ("LMB, Shift+LMB, drag", "Select, toggle, box (Shift adds, Ctrl removes)"),
                    ("Double-click / Alt+double-click", "Edge or face loop / ring"), ("Ctrl+A / Ctrl+Shift+A / Ctrl+I / Up, Down / Ctrl+L", "Select all / none / invert / more, less / linked"),
                    ("Q / W / E / R / T", "Select / Move / Rotate / Scale / Transform tool"), ("Alt+W", "Wireframe on / off"), ("Alt+E / Alt+R", "Clear rotation / scale"),
                    ("Shift+RMB / X / Shift+X", "Place cursor / Snapping / Snap menu"), ("Ctrl+D / Del, Backspace / Ctrl+Del", "Duplicate / Delete / Dissolve"),
                    ("Tab / 1 2 3 / 4", "Edit mode on / off / Vertex, Edge, Face / Object mode"), ("Space", "Search every command"),
                    ("Ctrl+E / I / Alt+C", "Extrude / Inset / Loop cut"), ("Ctrl+H / Shift+H / Alt+H", "Hide / Hide others / Unhide"),
                    ("Ctrl+[ / Ctrl+] / Enter", "Toolbar (explorer) / Sidebar / Rename"), ("RMB", "Context menu (add, join, merge, normals...)"), ("Ctrl+Z / Ctrl+Shift+Z / Ctrl+S / Ctrl+Shift+O", "Undo / Redo / Save / Import model"),
                };
            // Only the Blender keymap reaches this list.
            return new[] {
                ("MMB / Shift+MMB / Ctrl+MMB / wheel", "Orbit / Pan / Zoom"), ("Numpad 1 3 7 (Ctrl = opposite), 5, 2 4 6 8", "Front, Right, Top views, ortho toggle, orbit 15°"),
                ("Numpad . / Home / ` (² on AZERTY) / Numpad /", "Frame selected / Frame all / View menu / Local view"), ("LMB, Shift+LMB, drag", "Select, toggle, box (Shift adds, Ctrl removes)"),
                ("Alt+LMB / Ctrl+Alt+LMB", "Edge or face loop / ring"), ("A / Alt+A / Ctrl+I / L / Ctrl+L / Ctrl+Numpad +-", "Select all / none / invert / linked under mouse / linked / more, less"),
                ("G / R / S", "Move / Rotate / Scale: then X Y Z (twice = local, Shift = plane), type a value, Ctrl snaps"), ("Alt+G / Alt+R / Alt+S", "Clear location / rotation / scale"),
                ("Shift+A / Shift+RMB / Shift+C / Shift+S", "Add at 3D cursor / place cursor / reset cursor / snap menu"), ("Shift+D / X, Del / Ctrl+X / Ctrl+J / P", "Duplicate & move / Delete / Dissolve / Join / Separate"),
                ("Tab / 1 2 3", "Edit mode / Vertex, Edge, Face"), ("E / I / Ctrl+R / F / M", "Extrude / Inset / Loop cut / Make face / Merge"), ("Alt+N / Shift+N / Ctrl+Shift+N", "Normals menu / Recalculate outside / inside"),
                ("Ctrl+A / U", "Apply menu / UV menu"), ("H / Shift+H / Alt+H", "Hide / Hide others / Unhide"), ("Z / Shift+Z / Shift+Tab", "Shading menu / Wireframe / Snapping"),
                ("N / T / Ctrl+Space / Ctrl+Alt+Q", "Sidebar / Outliner / Maximize area / Quad view"), ("F2 / F9 / RMB", "Rename / Adjust last operation / Context menu"),
                ("Ctrl+Z / Ctrl+Shift+Z / Ctrl+S / Ctrl+Shift+O", "Undo / Redo / Save / Import model"),
            };
        }

        // ---------------- the Solrotix Materials window ----------------

        private void OpenLibrary(LibraryAction action)
        {
            // Stamp forces the Decals category; other actions keep whatever category was last
            // chosen.
            libraryOpen = true;
            libraryAction = action;
            if (action == LibraryAction.Stamp) libCategory = "Decals";
            // Loads only if no library is held yet, so reopening the window is cheap.
            EnsureLibrary();
        }

        private void EnsureLibrary()
        {
            // A loaded library is kept until something sets it to null.
            if (library != null) return;
            // Without a stored folder the default folder is used.
            string folder = Settings.LibraryFolder ?? MaterialLibrary.DefaultFolder;
            try
            {
                // Clearing libResultsKey makes the grid rebuild its results against the new
                // library; if Load throws, library stays null and the window shows libraryError
                // with the build panel.
                library = MaterialLibrary.Load(folder);
                libraryError = null;
                libResultsKey = null;
            }
            catch (Exception e) { libraryError = e.Message; }
        }

        private void DrawLibraryWindow()
        {
            if (!libraryOpen) return;
            // With a remembered spot, ImGuiCond.Always sets size and position every frame, so the
            // window stays pinned there while libWinAt is set.
            if (libWinAt is { } at)
            {
                // A remembered spot puts the window back there.
                ImGui.SetNextWindowSize(new Vector2(720, 540), ImGuiCond.Always);
                ImGui.SetNextWindowPos(at, ImGuiCond.Always);
            }
            else
            {
                // First time: beside the explorer.
                ImGui.SetNextWindowSize(new Vector2(760, 560), ImGuiCond.FirstUseEver);
                // FirstUseEver applies only when the window is first created, so later moves and
                // resizes hold.
                ImGui.SetNextWindowPos(new Vector2(explorerW + PlayFallBack, menuH + toolbarH + 30), ImGuiCond.FirstUseEver);
            }
            // The title follows the action: RoomSlot uses libRoomSlot as an index into
            // RoomSlotNames, and the terrain layer is shown one-based (index 0 reads "layer 1").
            string title = libraryAction switch
            {
                LibraryAction.Fill => "Solrotix Materials - pick a fill for Solrotix Paint",
                LibraryAction.Stamp => "Solrotix Materials - pick a decal stamp",
                LibraryAction.RoomSlot => "Solrotix Materials - pick the " + RoomSlotNames[libRoomSlot].ToLowerInvariant() + " material",
                LibraryAction.TerrainLayer => $"Solrotix Materials - pick terrain layer {libLayerIndex + 1}",
                _ => "Solrotix Materials - GTA V texture library",
            };
            // "###library" keeps one window ID whatever the visible title, so a change of action
            // keeps the same window; End is still called when Begin returns false, and the close
            // button clears libraryOpen.
            if (!ImGui.Begin(title + "###library", ref libraryOpen, ImGuiWindowFlags.NoSavedSettings)) { ImGui.End(); return; }

            // Library folder.
            string lf = Settings.LibraryFolder ?? MaterialLibrary.DefaultFolder;
            ImGui.SetNextItemWidth(-160);
            // `lf` is a per-frame copy; the folder is saved and the library reloaded only when
            // Enter commits the edit.
            if (ImGui.InputText("##libfolder", ref lf, 400, ImGuiInputTextFlags.EnterReturnsTrue))
                { Settings.LibraryFolder = lf; Settings.Save(); library = null; EnsureLibrary(); }
            ImGui.SameLine();
            if (ImGui.Button("Browse...", new Vector2(70, 0)))
            {
                using var dlg = new System.Windows.Forms.FolderBrowserDialog { Description = "SolrotixTextureLibrary folder (with data\\materials.json)" };
                // On OK the chosen folder is saved and the library reloaded the same way as with
                // Enter.
                if (dlg.ShowDialog(form) == System.Windows.Forms.DialogResult.OK)
                    { Settings.LibraryFolder = dlg.SelectedPath; Settings.Save(); library = null; EnsureLibrary(); }
                Input.ReleaseAllKeys();
            }
            ImGui.SameLine();
            // Reload drops the cached library and loads it again from the same folder.
            if (ImGui.Button("Reload", new Vector2(-1, 0))) { library = null; EnsureLibrary(); }

            // Reached when loading failed or never ran; the window then offers only the error and
            // the build panel.
            if (library == null)
            {
                // No library: offer to build one from the user's own game.
                TextColored(new Vector4(1, .5f, .4f, 1), libraryError ?? "Library not loaded.");
                TextWrapped("Point to a texture library folder (data\\materials.json, textures\\), or make one from your own game:");
                ImGui.Separator();
                LibraryBuildPanel();
                ImGui.End();
                return;
            }

            // Category + search.
            ImGui.SetNextItemWidth(220);
            ImGui.InputTextWithHint("##libsearch", "search: name, shader, interior (v_michael...)", ref libSearch, 100);
            ImGui.SameLine();
            ImGui.SetNextItemWidth(170);
            // IndexOf gives -1 for a category not in the list, and Math.Max turns that into 0, so
            // the combo shows the first category.
            int ci = Math.Max(0, Array.IndexOf(MaterialLibrary.Categories, libCategory));
            if (ImGui.Combo("##libcat", ref ci, MaterialLibrary.Categories, MaterialLibrary.Categories.Length))
                libCategory = MaterialLibrary.Categories[ci];
            // Search reruns only when category or text changes; for example "Decals|" becomes
            // "Decals|brick" after typing, and a reload clears the key to force it.
            string key = libCategory + "|" + libSearch;
            if (key != libResultsKey) { libResults = library.Search(libCategory, libSearch).ToList(); libResultsKey = key; }
            ImGui.SameLine();
            // N0 formats both counts with thousands separators.
            TextDisabled($"{libResults.Count:N0} / {library.Materials.Count:N0}");

            // Grid on the left, detail on the right.
            float tex = 84, pad = 4;
            float detailW = 250;
            ImGui.BeginChild("##libgrid", new Vector2(-detailW - 8, 0), ImGuiChildFlags.Borders);
            // The extra pad covers the missing gap after the last cell: with 440 px free,
            // (440+4)/88 gives 5 columns, taking 5×84+4×4 = 436 px, and never fewer than one
            // column.
            int cols = Math.Max(1, (int)((ImGui.GetContentRegionAvail().X + pad) / (tex + pad)));
            // Ceiling division: 23 results in 5 columns gives (23+4)/5 = 5 rows.
            int rows = (libResults.Count + cols - 1) / cols;
            // Row height is the thumbnail plus 22 px for the name line, 106 px in all.
            float rowH = tex + 22;
            float scroll = ImGui.GetScrollY(), viewH = ImGui.GetWindowHeight();
            // Only rows in view plus one each side are drawn; at scroll 530 and height 400 that is
            // rows 4 to 9 (capped at the last row), with Dummy spacers above and below keeping the
            // scroll height right.
            int firstRow = Math.Max(0, (int)(scroll / rowH) - 1);
            int lastRow = Math.Min(rows - 1, (int)((scroll + viewH) / rowH) + 1);
            ImGui.Dummy(new Vector2(0, firstRow * rowH));
            for (int r = firstRow; r <= lastRow; r++)
                for (int c = 0; c < cols; c++)
                {
                    int i = r * cols + c;
                    // The last row may be partial, so the column loop stops at the end of the
                    // results.
                    if (i >= libResults.Count) break;
                    var m = libResults[i];
                    if (c > 0) ImGui.SameLine(0, pad);
                    ImGui.BeginGroup();
                    // The result index scopes the IDs, keeping each cell's button unique.
                    ImGui.PushID(i);
                    var p = ImGui.GetCursorScreenPos();
                    bool selected = libSelected == m;
                    // The invisible button takes the click and reserves the space, and the image
                    // is drawn over it at `p`, captured before it.
                    if (ImGui.InvisibleButton("##t", new Vector2(tex, tex))) libSelected = m;
                    // Checked right after the button, so the hover test refers to the thumbnail.
                    bool dbl = ImGui.IsItemHovered() && ImGui.IsMouseDoubleClicked(ImGuiMouseButton.Left);
                    var dl = ImGui.GetWindowDrawList();
                    // When Thumb gives no view, a grey square stands in for the preview.
                    var srv = renderer.Textures.Thumb(library.PreviewPath(m));
                    if (srv != null) dl.AddImage(imgui.IdOf(srv), p, p + new Vector2(tex, tex));
                    else dl.AddRectFilled(p, p + new Vector2(tex, tex), 0xFF3A3A3A);
                    // The selected cell gets a 3 px coloured border, the others a 1 px dark one.
                    dl.AddRect(p, p + new Vector2(tex, tex), selected ? 0xFF30B0FFu : 0xFF202020u, 0, 0, selected ? 3 : 1);
                    if (m.IsDecal) dl.AddText(p + new Vector2(3, 2), 0xFFFFFFFF, "decal");
                    // Names longer than 13 characters are cut to 12 plus an ellipsis, e.g.
                    // "brick_wall_old_01" shows as "brick_wall_o…".
                    TextDisabled(m.Name.Length > 13 ? m.Name[..12] + "…" : m.Name);
                    if (ImGui.IsItemHovered() || ImGui.IsItemActive())
                        ImGui.SetTooltip($"{m.Name}\n{m.Shader}  ({m.Uses} uses)");
                    ImGui.PopID(); ImGui.EndGroup();
                    // The double-click action runs after the ID and group are popped, so the
                    // cell's ImGui scopes are closed first.
                    if (dbl) LibraryPrimary(m);
                }
            // The spacer stands for the rows below lastRow; with no results lastRow is -1 and it
            // is 0 high.
            ImGui.Dummy(new Vector2(0, Math.Max(0, rows - lastRow - 1) * rowH));
            ImGui.EndChild();

            // Detail panel.
            ImGui.SameLine();
            // The fixed width matches the `-detailW - 8` left for it by the grid child.
            ImGui.BeginChild("##libdetail", new Vector2(detailW, 0), ImGuiChildFlags.Borders);
            LibraryDetail();
            ImGui.EndChild();

            ImGui.End();
        }

        private void LibraryDetail()
        {
            var m = libSelected;
            // With nothing picked the panel shows only a hint.
            if (m == null) { TextWrapped("Pick a material. Double-click does the main action of the window."); return; }
            // `library!` holds because this runs only after DrawLibraryWindow has checked library
            // for null.
            var srv = renderer.Textures.Thumb(library!.PreviewPath(m));
            if (srv != null) ImGui.Image(imgui.IdOf(srv), new Vector2(234, 234));
            TextWrapped(m.Name);
            TextDisabled(m.Shader + ".sps  -  " + m.Category);
            // Shows the use count and up to four MLO names, with an ellipsis when there are more.
            TextDisabled($"Used {m.Uses}x" + (m.Mlos.Length > 0 ? " in " + string.Join(", ", m.Mlos.Take(4)) + (m.Mlos.Length > 4 ? "…" : "") : ""));
            // The local helper skips texture slots that are null, so only present maps are listed.
            void Tex(string what, string? n) { if (n != null) TextDisabled(what + ": " + n); }
            Tex("Diffuse", m.Diffuse); Tex("Normal", m.Bump); Tex("Spec", m.Spec); Tex("Height", m.Height);
            // Tile size is shown to two decimals, and only for non-decal materials.
            if (!m.IsDecal) TextDisabled($"Tile ~{m.TileMetres:0.00} m");
            ImGui.Separator();
            float w = ImGui.GetContentRegionAvail().X;
            if (ImGui.Button("Assign to selection", new Vector2(w, 0))) LibraryAssign(m);
            Theme.Tip("Selected faces (Edit Mode) or whole selected objects. Shader, textures and parameters as in GTA.");
            bool set = CurSet != null;
            // The paint buttons need an active paint set; BeginDisabled and EndDisabled both hang
            // on the same `set` value, so they stay paired.
            if (!set) ImGui.BeginDisabled();
            if (ImGui.Button("Solrotix Paint: fill layer", new Vector2(w, 0))) LibraryFill(m);
            if (ImGui.Button("Solrotix Paint: decal stamp", new Vector2(w, 0))) LibraryStamp(m);
            if (!set) ImGui.EndDisabled();
            if (!set) TextDisabled("(start Solrotix Paint on the object first)");
            ImGui.Separator();
            // Placing is on when decalPlace is this material; the toggle clears it, or sets this
            // material, turns paint mode off and posts a status hint.
            bool placing = decalPlace == m;
            if (Theme.Toggle(placing ? "Placing: click surfaces (Esc)" : "Place GTA decal", placing, new Vector2(w, 0)))
                { decalPlace = placing ? null : m; if (!placing) { paintMode = false; SetStatus("Click on a surface to place the decal (Esc to stop)."); } }
            Theme.Tip("A small plane stuck on the surface with the decal shader, like Rockstar's decals.");
            ImGui.SetNextItemWidth(-60);
            // Speed 0.01 per pixel, lower bound 0.05 m, upper bound NodeRow.
            ImGui.DragFloat("Size", ref decalSize, 0.01f, 0.05f, NodeRow, "%.2f m");
        }
    }
}
