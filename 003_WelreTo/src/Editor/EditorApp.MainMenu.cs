/*
 * Builds the editor's main menu bar with ImGui's immediate-mode calls, so every item is declared
 * again on each call and a click is handled in the same call by invoking an editor method or
 * flipping an editor field. No menu state is kept here: open flags, settings, the selection, the
 * clipboard count and the active viewport live in the rest of the partial class and are read each
 * time to set labels, check marks and enabled states. The bar is laid out in a fixed order: logo,
 * File, Edit, Add-ons, Tools, Create, the game menu, Views, Rendering, the add-on menu hook, Help,
 * then mode tabs and the update button. ShadingItems fills the shading part of Views for the
 * active viewport, and KindLabel names the Create entries.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Windows.Forms;
using ImGuiNET;
using WelreTo.Core;
using WelreTo.Core.Addons;
using WelreTo.Core.Gta;
using WelreTo.Core.Gta.Library;
using WelreTo.Core.Gta.Map;
using WelreTo.Core.Mesh;
using WelreTo.Core.Scenes;
using WelreTo.Rendering;
using WelreTo.UI;

namespace WelreTo.Editor;

public sealed partial class EditorApp : IDisposable, IAddonHost
{
    private void DrawMainMenu()
    {
        // ImGui requires EndMainMenuBar only after BeginMainMenuBar returned true, so returning
        // early here keeps the Begin/End pair matched when the bar is not drawn.
        if (!ImGui.BeginMainMenuBar()) return;
        // The bar height is stored in a field before anything else so the logo size below follows
        // it; for example a height of 24 gives s = 20.
        menuH = ImGui.GetWindowSize().Y;
        //  Logo at a fixed size, clicking it opens About. Moved
        //  left (by the lettering's left whitespace) and slightly down.
        float s = menuH - 4;
        // The logo is painted straight onto the draw list at the cursor, shifted left by 12% of
        // its size (2.4 px when s is 20) and down by one pixel.
        var p0 = ImGui.GetCursorScreenPos();
        Ui.DrawLogo(ImGui.GetWindowDrawList(), new Vector2(p0.X - s * 0.12f, p0.Y + 1), s);
        // Painting to the draw list creates no ImGui item, so this invisible item reserves the
        // space (14.4 by 20 px for s = 20) and is what the hover and click tests on the next two
        // lines refer to.
        ImGui.Dummy(new Vector2(s * 0.72f, s));
        if (ImGui.IsItemHovered()) ImGui.SetTooltip("Landenor 2.2.1 - 3D modelling for GTA V & FiveM");
        if (ImGui.IsItemClicked()) aboutOpen = true;
        // Each BeginMenu that returns true must be closed by EndMenu inside its own block, which
        // is why every menu ends with that call.
        if (ImGui.BeginMenu("File"))
        {
            // The shortcut strings are only shown beside the labels; ImGui's MenuItem does not
            // bind those keys.
            if (ImGui.MenuItem("New", "Ctrl+N")) NewScene();
            if (ImGui.MenuItem("Open...", "Ctrl+O")) OpenDialog();
            RecentMenu();
            if (ImGui.MenuItem("Save", "Ctrl+S")) Save(false);
            if (ImGui.MenuItem("Save As...", "Ctrl+Shift+S")) Save(true);
            ImGui.Separator();
            if (ImGui.MenuItem("Import model (GLB, glTF, OBJ)...", "Ctrl+Shift+O")) ImportDialog();
            if (ImGui.MenuItem("Import map folder (FiveM resource / stream)...")) OpenStreamFolderDialog();
            if (ImGui.IsItemHovered()) ImGui.SetTooltip("A map resource or its stream folder (.ymap, .ytyp, .ydr, .ytd...): opens it in MAP mode, at its place on the GTA map, to edit and save in place.");
            if (ImGui.MenuItem("Export models (.ydr / .yft)...")) OpenModelExport();
            if (ImGui.MenuItem("Export OBJ (all)...")) ExportObj(false);
            // The fourth argument enables the item, so exporting the selection is greyed out while
            // nothing is selected.
            if (ImGui.MenuItem("Export OBJ (selected)...", null, false, Selected.Count > 0)) ExportObj(true);
            ImGui.Separator();
            // BeginInvoke queues the close on the form's message loop, so the window closes after
            // this frame's drawing returns rather than partway through the menu bar.
            if (ImGui.MenuItem("Exit")) form.BeginInvoke(form.Close);
            ImGui.EndMenu();
        }
        if (ImGui.BeginMenu("Edit"))
        {
            if (ImGui.BeginMenu("Look (theme)"))
            {
                // The check mark shows the current mode; the same two theme items appear again
                // under Views.
                if (ImGui.MenuItem("Standard", null, Settings.Mode == UiMode.Blender)) SetMode(UiMode.Blender);
                if (ImGui.MenuItem("Classic (4 views)", null, Settings.Mode == UiMode.Max)) SetMode(UiMode.Max);
                ImGui.Separator();
                // The item's check mark reflects the setting, and clicking passes its opposite, so
                // the item toggles the look.
                if (ImGui.MenuItem("Solrotix look (black, orange, green, animated)", null, Settings.SolrotixLook)) SetSolrotixLook(!Settings.SolrotixLook);
                ImGui.EndMenu();
            }
            ImGui.Separator();
            // When an undo step exists its name is added to the label, e.g. "Undo Move"; otherwise
            // the item is disabled.
            if (ImGui.MenuItem(Undo.CanUndo ? $"Undo {Undo.UndoName}" : "Undo", "Ctrl+Z", false, Undo.CanUndo)) DoUndo();
            if (ImGui.MenuItem(Undo.CanRedo ? $"Redo {Undo.RedoName}" : "Redo",
                K("Ctrl+Shift+Z", "Ctrl+Shift+Z", "Ctrl+Y"), false, Undo.CanRedo)) DoRedo();
            ImGui.Separator();
            if (ImGui.MenuItem("Copy objects", "Ctrl+C", false, Selected.Count > 0)) CopySelection();
            if (ImGui.MenuItem("Cut objects", "Ctrl+X", false, Selected.Count > 0)) CutSelection();
            // The label shows how many objects wait on the clipboard, e.g. 3 gives "Paste 3
            // object(s)", and both paste items stay disabled at zero.
            string pasteLabel = ClipboardCount > 0 ? $"Paste {ClipboardCount} object(s)" : "Paste objects";
            if (ImGui.MenuItem(pasteLabel, "Ctrl+V", false, ClipboardCount > 0)) PasteClipboard(false);
            if (ImGui.MenuItem("Paste at the 3D cursor", "Ctrl+Shift+V", false, ClipboardCount > 0)) PasteClipboard(true);
            ImGui.Separator();
            if (ImGui.MenuItem("Delete", K("X", "Del", null))) DeleteSelection();
            if (ImGui.MenuItem(K("Duplicate", "Duplicate", "Clone"), K("Shift+D", "Ctrl+D", "Ctrl+V")))
            {
                // With the Blender keymap duplicating also starts a grab; any other keymap makes a
                // plain clone instead.
                if (Settings.Keymap == Keymap.Blender) DuplicateAndGrab(false); else CloneSelection(false);
            }
            if (ImGui.MenuItem("Instance", K("Alt+D", "", "Ctrl+V"), false, Selected.Count > 0)) CloneSelection(true);
            // Enabled only when at least one selected object carries an InstanceKey, since only
            // those have something to make unique.
            if (ImGui.MenuItem("Make Unique", null, false, SelObjects().Any(o => o.InstanceKey != null))) MakeUniqueSelection();
            if (ImGui.MenuItem("Join", "Ctrl+J")) JoinSelected();
            ImGui.Separator();
            if (ImGui.MenuItem("Select All", K("A", "Ctrl+A", null))) SelectAll();
            if (ImGui.MenuItem("Select None", K("Alt+A", "Ctrl+Shift+A", "Ctrl+D"))) SelectNone();
            if (ImGui.MenuItem("Select Invert", K("Ctrl+I", "Ctrl+I", "Ctrl+I"))) SelectInvert();
            if (Settings.Keymap == Keymap.Max)
            {
                // The filter is cleared on opening so the popup always starts with an empty
                // search.
                if (ImGui.MenuItem("Select by Name...", "H")) { OpenPopup("selectbyname"); selectByNameFilter = ""; }
            }
            ImGui.Separator();
            if (ImGui.MenuItem("Hide Selection", K("H", "Ctrl+H", ""))) HideSelection();
            if (ImGui.MenuItem("Hide Unselected", K("Shift+H", "Shift+H", ""))) HideUnselected();
            if (ImGui.MenuItem("Unhide All", K("Alt+H", "Alt+H", ""))) UnhideAll();
            if (ImGui.MenuItem("Isolate Selection", K("Numpad /", "Shift+I", "Alt+Q"))) IsolateSelection(false);
            ImGui.Separator();
            if (ImGui.MenuItem("Search Commands...", SearchKey)) OpenSearch();
            if (ImGui.MenuItem("Preferences...", "Ctrl+,")) prefsOpen = true;
            ImGui.EndMenu();
        }
        // The whole menu is skipped when no add-ons are loaded, and only registered add-ons list
        // their commands.
        if (addons.Count > 0 && ImGui.BeginMenu("Add-ons"))
        {
            //  An add-on's commands live with the rest, so they bind and show in the keymap.
            foreach (var a in addons.Where(a => a.Registered))
            foreach (string name in a.Commands)
                    if (ImGui.MenuItem(name)) Commands().FirstOrDefault(c => c.Label == name)?.Run();
            // If no command matches a label nothing runs; if two commands share a label the first
            // one found wins.
            ImGui.Separator();
            // Opens the preferences window and jumps it to the add-ons page by storing that page's
            // enum value as an int.
            if (ImGui.MenuItem("Manage add-ons...")) { prefsOpen = true; prefsSection = (int)PrefsPage.Addons; }
            ImGui.EndMenu();
        }
        if (ImGui.BeginMenu("Tools"))
        {
            if (ImGui.MenuItem("Material Editor", "M", materialEditorOpen)) materialEditorOpen = !materialEditorOpen;
            // Needs a current object to sculpt, so the item is disabled while Current is null.
            if (ImGui.MenuItem("Sculpt Mode", null, SculptMode, Current != null)) ToggleSculptMode();
            if (ImGui.MenuItem("Run Python Script...")) RunScriptDialog();
            if (ImGui.MenuItem("Python & MCP (Claude)...")) { prefsOpen = true; prefsSection = (int)PrefsPage.Scripting; }
            ImGui.Separator();
            if (ImGui.MenuItem("Apply Rotation & Scale", K("Ctrl+A", "", null))) ResetXForm();
            if (ImGui.MenuItem("Origin to Geometry")) CenterPivot();
            if (ImGui.MenuItem("Origin to Bottom")) PivotToBase();
            if (ImGui.MenuItem("Origin to 3D Cursor")) OriginToCursor();
            if (ImGui.BeginMenu("Mirror"))
            {
                // MirrorObjects takes the axis as an index: 0 for X, 1 for Y, 2 for Z.
                if (ImGui.MenuItem("X")) MirrorObjects(0);
                if (ImGui.MenuItem("Y")) MirrorObjects(1);
                if (ImGui.MenuItem("Z")) MirrorObjects(2);
                ImGui.EndMenu();
            }
            ImGui.Separator();
            if (ImGui.MenuItem("Check Scene for GTA")) RunGtaChecks();
            ImGui.EndMenu();
        }
        if (ImGui.BeginMenu("Create"))
        {
            Ui.TextDisabled("Added at the 3D cursor (Shift+A)");
            // Every CreateKind value except None becomes an item, named by KindLabel, and the
            // chosen kind is remembered in lastCreateKind after the primitive is added.
            foreach (CreateKind k in Enum.GetValues<CreateKind>())
            {
                if (k == CreateKind.None) continue;
                if (ImGui.MenuItem(KindLabel(k))) { AddPrimitive(k); lastCreateKind = k; }
            }
            ImGui.Separator();
            if (ImGui.MenuItem("Line (shape)")) BeginLine();
            if (ImGui.MenuItem("Rectangle (shape)")) CreateShapeKind(CreateKind.ShapeRectangle);
            if (ImGui.MenuItem("Circle (shape)")) CreateShapeKind(CreateKind.ShapeCircle);
            if (ImGui.MenuItem("Arc (shape)")) CreateShapeKind(CreateKind.ShapeArc);
            ImGui.Separator();
            if (ImGui.MenuItem("Bone")) AddBone();
            ImGui.Separator();
            if (ImGui.MenuItem("Light (point)")) AddLight(GtaLightKind.Point);
            if (ImGui.MenuItem("Light (spot)")) AddLight(GtaLightKind.Spot);
            ImGui.Separator();
            if (ImGui.MenuItem("Drawable from selection", null, false, Selected.Count > 0)) CreateDrawable();
            if (ImGui.MenuItem("Collision from selection", null, false, Selected.Count > 0)) CollisionFromSelection();
            ImGui.Separator();
            if (ImGui.MenuItem("Import model...", "Ctrl+Shift+O")) ImportDialog();
            ImGui.EndMenu();
        }
        if (ImGui.BeginMenu("GTA"))
        {
            if (ImGui.MenuItem("GTA panel", "F10", HubOpen)) HubOpen = !HubOpen;
            if (ImGui.MenuItem("Game files browser (GTA V)...")) OpenGameBrowser();
            if (ImGui.MenuItem("Characters (peds, animals, animations)...")) OpenCharacters();
            if (ImGui.MenuItem("Asset Browser")) OpenAssetBrowser();
            if (ImGui.MenuItem("Import MLO (.ytyp)...")) ImportMloDialog();
            if (ImGui.MenuItem("MLO Room Builder (floor plan)...")) OpenRoomBuilder();
            if (ImGui.MenuItem("Interior AI (prompt to furnished MLO)...")) OpenInteriorAi();
            if (ImGui.MenuItem("Modular interiors (vanilla props, entity sets)...")) OpenModular();
            ImGui.Separator();
            if (ImGui.MenuItem("Export models (.ydr / .yft)...")) OpenModelExport();
            if (ImGui.MenuItem("Export FiveM resource...")) OpenHub(Hub.Export);
            if (ImGui.MenuItem("MLO builder")) OpenHub(Hub.Mlo);
            if (ImGui.MenuItem("Object properties")) OpenHub(Hub.Properties);
            if (ImGui.MenuItem("Collision")) OpenHub(Hub.Collision);
            // The checks are run as the panel opens so its results are current straight away.
            if (ImGui.MenuItem("Checks")) { OpenHub(Hub.Checks); RunGtaChecks(); }
            ImGui.Separator();
            if (ImGui.MenuItem("Tripo (AI 3D models)")) OpenHub(Hub.Tripo);
            if (ImGui.MenuItem("Solrotix Materials (GTA texture library)")) OpenLibrary(LibraryAction.Browse);
            // Switches the properties panel to its paint tab and makes sure the panel is shown.
            if (ImGui.MenuItem("Solrotix Paint")) { propTab = PropTab.Paint; ShowPanel = true; }
            if (ImGui.MenuItem("Solrotix Tools")) OpenHub(Hub.Tools);
            ImGui.EndMenu();
        }
        if (ImGui.BeginMenu("Views"))
        {
            if (ImGui.MenuItem("Maximize Viewport Toggle", K("Ctrl+Alt+Q", "", "Alt+W"), Maximized))
                Maximized = !Maximized;
            if (ImGui.BeginMenu("Look (theme)"))
            {
                if (ImGui.MenuItem("Standard", null, Settings.Mode == UiMode.Blender)) SetMode(UiMode.Blender);
                if (ImGui.MenuItem("Classic (4 views)", null, Settings.Mode == UiMode.Max)) SetMode(UiMode.Max);
                ImGui.EndMenu();
            }
            // View, shading and wireframe items below act only on the active viewport, not on all
            // of them.
            var vp = Viewports[ActiveViewport];
            ImGui.Separator();
            foreach (ViewKind k in new[] { ViewKind.Perspective, ViewKind.Top, ViewKind.Bottom,
                ViewKind.Front, ViewKind.Back, ViewKind.Left, ViewKind.Right })
                if (ImGui.MenuItem(k.ToString(), null, vp.Camera.Kind == k)) vp.Camera.SetView(k);
            ImGui.Separator();
            ShadingItems(vp);
            ImGui.Separator();
            if (ImGui.MenuItem(K("Frame Selected", "Frame Selected", "Zoom Extents Selected"), K("Numpad .", "F", "Z"))) FrameSelection();
            if (ImGui.MenuItem(K("Frame All", "Frame All", "Zoom Extents All"), K("Home", "A", "Ctrl+Shift+Z"))) FrameAll();
            if (ImGui.MenuItem("Show Grid", K("", "", "G"), ShowGrid)) ShowGrid = !ShowGrid;
            if (ImGui.MenuItem("Statistics", null, ShowStats)) ShowStats = !ShowStats;
            if (ImGui.MenuItem("Backface Cull", null, BackfaceCull)) BackfaceCull = !BackfaceCull;
            if (ImGui.MenuItem("Face Orientation", null, FaceOrientation)) FaceOrientation = !FaceOrientation;
            ImGui.Separator();
            ViewRadiusMenu();
            ImGui.Separator();
            if (ImGui.MenuItem("Scene Explorer", K("T", "Ctrl+[", null), ShowExplorer)) ShowExplorer = !ShowExplorer;
            // The panel's name follows the theme, but the same ShowPanel flag is toggled either
            // way.
            if (ImGui.MenuItem(Theme.IsBlender ? "Properties" : "Command Panel", K("N", "Ctrl+]", null), ShowPanel)) ShowPanel = !ShowPanel;
            ImGui.EndMenu();
        }
        if (ImGui.BeginMenu("Rendering"))
        {
            ImGui.SetNextItemWidth(180);
            // Sliders write through ref into the editor's fields while dragged, so lighting
            // changes show without any further step; the hour runs from 0 to 24.
            ImGui.SliderFloat("Time of day", ref Hour, 0, 24, "%.1f h");
            ImGui.Checkbox("Interior lighting (no sun)", ref InteriorLight);
            ImGui.SetNextItemWidth(180);
            ImGui.SliderFloat("Interior ambient", ref InteriorLevel, 0, 1.5f);
            ImGui.SetNextItemWidth(180);
            ImGui.SliderFloat("Exposure", ref Exposure, 0.3f, 3);
            ImGui.SetNextItemWidth(180);
            ImGui.SliderFloat("Modelling light", ref AmbientBoost, 0, 0.6f);
            ImGui.Separator();
            PhotoRenderMenuItems();
            ImGui.EndMenu();
        }
        AddonsMenu();
        if (ImGui.BeginMenu("Help"))
        {
            if (ImGui.MenuItem("Keyboard Shortcuts")) shortcutsOpen = true;
            if (ImGui.MenuItem("About Landenor")) aboutOpen = true;
            if (ImGui.MenuItem("Check for updates...")) CheckUpdates(manual: true);
            ImGui.Separator();
            if (ImGui.MenuItem("Video tutorials (website)")) OpenUrl("https://landenor.example/#tutorials");
            if (ImGui.MenuItem("Report a bug (GitHub)")) OpenUrl("https://landenor.example/issues");
            if (ImGui.MenuItem("Solrotix Modding Discord")) OpenUrl("https://community.example/invite");
            if (ImGui.MenuItem("Get Tripo (AI 3D models)")) OpenUrl(TripoLink);
            if (ImGui.MenuItem("Licence"))
            {
                //  Local licence file if present, else the online copy.
                string lic = Path.Combine(AppContext.BaseDirectory, "LICENSE");
                // The path is quoted so a base folder with spaces still opens as one file, and a
                // failure to start the editor is swallowed so the menu keeps drawing.
                if (File.Exists(lic)) { try { Process.Start("notepad.exe", '"' + lic + '"'); } catch { } }
                else OpenUrl("https://landenor.example/LICENSE");
            }
            ImGui.EndMenu();
        }
        // These are drawn after the menus but before EndMainMenuBar, so they sit in the same bar
        // to the right.
        ModeTabs();
        UpdateMenuButton();
        ImGui.EndMainMenuBar();
    }

    /// <summary>
    /// A shading item shows checked only when it matches the viewport and wireframe is off; picking
    /// one also turns wireframe off, while the Wireframe item toggles alone and leaves Shading
    /// untouched, so switching it off returns to the previous mode.
    /// </summary>
    private void ShadingItems(Viewport vp)
    {
        // Distinct keeps one item per underlying value, so enum names sharing a value would not
        // produce duplicate entries.
        foreach (ShadingMode m in Enum.GetValues<ShadingMode>().Distinct())
            if (ImGui.MenuItem(m switch
            {
                ShadingMode.Realistic => "Realistic (GTA shader)",
                ShadingMode.Shaded => "Shaded",
                ShadingMode.VertexColour => "Vertex Color (GTA bake)",
                ShadingMode.Normals => "Normals",
                ShadingMode.UVChecker => "UV Checker",
                _ => "Flat Color"
            }, null, vp.Shading == m && !vp.WireframeOnly)) { vp.Shading = m; vp.WireframeOnly = false; }
        if (ImGui.MenuItem("Wireframe", K("Shift+Z", "Alt+W", "F3"), vp.WireframeOnly)) vp.WireframeOnly = !vp.WireframeOnly;
        if (ImGui.MenuItem("Edged Faces", "F4", vp.EdgedFaces)) vp.EdgedFaces = !vp.EdgedFaces;
        ImGui.Separator();
        if (ImGui.MenuItem("Photo render (path traced)...", "F12"))
        {
            // The photo render works from the realistic view, so the viewport is switched to it
            // before the render window opens.
            if (vp.Shading != ShadingMode.Realistic) vp.Shading = ShadingMode.Realistic;
            photoOpen = true;
        }
        Theme.Tip("A real photo of this view: light bouncing, soft shadows, glass. Rendered in the background.");
    }

    /// <summary>
    /// Three kinds get readable names, e.g. Room becomes "MLO Room"; every other kind is shown by
    /// its enum name as declared.
    /// </summary>
    private static string KindLabel(CreateKind k) => k switch
    {
        CreateKind.Room => "MLO Room",
        CreateKind.CollisionBox => "Collision Box",
        CreateKind.Tufted => "Tufted Cushion",
        _ => k.ToString()
    };
}
