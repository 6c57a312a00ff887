/*
 * Draws tool-style editor panels: a two-tab tools panel, a create page that lists categories and
 * then their items, an export page that polls a background task, a results page and an information
 * page, plus a few hub helpers. Most buttons either switch the hub page through HubGo or call
 * scene operations elsewhere in the class. State is shared through fields: gToolsTab picks the
 * tab, a null gCreateCat means the category list is shown, and exportTask feeds lastReport.
 * GimsExport must collect a finished task into lastReport before GimsResults has a report to show.
 */
using System.Diagnostics;
using System.Numerics;
using ImGuiNET;
using WelreTo.Core.Addons;
using WelreTo.Core.Gta;
using WelreTo.Core.Gta.Check;
using WelreTo.Core.Gta.Export;
using WelreTo.Core.Gta.Library;
using WelreTo.Core.Scenes;
using WelreTo.Core.Tools;
using WelreTo.UI;

namespace WelreTo.Editor;

public sealed partial class EditorApp : IAddonHost
{
    // GIMS's own Tools panel.
    private void GimsTools(float u)
    {
        // All sizes are multiples of the scale unit u; with u = 2 each tab toggle is 52 by 18
        // pixels.
        float tw = 26f * u;
        if (Theme.Toggle("Landenor##gtt", gToolsTab == 0, new Vector2(tw, 9f * u))) gToolsTab = 0;
        ImGui.SameLine(0, 2f * u);
        if (Theme.Toggle("Game##gtt", gToolsTab == 1, new Vector2(tw, 9f * u))) gToolsTab = 1;
        TutRect("g:tab_game");
        ImGui.Spacing();
        // The first tab hands the whole panel to HubTools and returns, so none of the game tools
        // below are drawn.
        if (gToolsTab == 0) { HubTools(); return; }

        float full = ImGui.GetContentRegionAvail().X;
        // Two buttons share a row with a 2u gap; for full = 200 and u = 2, each is 98 wide.
        float half = (full - 2f * u) / 2f;
        GimsGroup("Hierarchy");
        if (ImGui.Button("Create object", new Vector2(half, 9f * u)))
        {
            // Clearing the category makes the Create page open on its category list rather than
            // the last visited category.
            gCreateCat = null;
            HubGo(HubPage.Create);
        }
        ImGui.SameLine(0, 2f * u);
        if (ImGui.Button("Drawable from selection", new Vector2(half, 9f * u))) CreateDrawable();

        GimsGroup("Selected objects actions");
        if (ImGui.Button("Clone", new Vector2(26f * u, 9f * u)))
        {
            // The selection is copied before cloning so that, when the checkbox is off, the
            // original objects can be selected again and SelectionChanged raised.
            var sel = Selected.ToHashSet();
            CloneSelection();
            if (!gCloneSelect) { Selected.Clear(); foreach (int i in sel) Selected.Add(i); SelectionChanged(); }
        }
        ImGui.SameLine(0, 2f * u);
        ImGui.Checkbox("Select cloned objects", ref gCloneSelect);
        if (ImGui.Button("Collision from selection", new Vector2(full, 9f * u))) CollisionFromSelection();
        // The click is kept in a variable so TutRect runs right after the button is submitted and
        // before the fix runs.
        bool fixing = ImGui.Button("Fix vertex colours (green inside, red outside, white emissive)", new Vector2(full, 9f * u));
        TutRect("g:fixvc");
        if (fixing) { Do("Fix vertex colours", () => GtaChecker.FixAll(Scene)); hubIssuesTime = -10; }
        if (ImGui.Button("Clean up (fewer edges, same shape)", new Vector2(full, 9f * u))) CleanUpSelected();
        if (ImGui.Button("Run the checks", new Vector2(full, 9f * u)))
        {
            // The page is switched before the checks run.
            HubGo(HubPage.Checks);
            RunGtaChecks();
        }

        GimsGroup("Pages");
        if (ImGui.Button("Object properties", new Vector2(half, 9f * u))) HubGo(HubPage.Object);
        ImGui.SameLine(0, 2f * u);
        if (ImGui.Button("Collision settings", new Vector2(half, 9f * u))) HubGo(HubPage.Collision);
        if (ImGui.Button("Paint", new Vector2(half, 9f * u)))
        {
            // Paint is not a hub page; it selects the Paint property tab and makes the panel
            // visible.
            propTab = PropTab.Paint;
            ShowPanel = true;
        }
        ImGui.SameLine(0, 2f * u);
        if (ImGui.Button("Materials library", new Vector2(half, 9f * u))) OpenLibrary(LibraryAction.Browse);
    }

    private void GimsGroup(string t)
    {
        ImGui.Spacing();
        ImGui.PushFont(Ui.TileFont); Ui.TextColored(GGray, t); ImGui.PopFont();
    }

    // GIMS's Create page: a list of categories, then the tiles of that category.
    private void GimsCreate(float u)
    {
        // A chosen category takes effect on the next frame, when the item list is drawn instead.
        if (gCreateCat == null)
        {
            ImGui.PushFont(Ui.TileFont); Ui.Text("Select an object category"); ImGui.PopFont();
            ImGui.BeginChild("##gcats", new Vector2(-1, -1), ImGuiChildFlags.FrameStyle);
            foreach (var (cat, _) in GimsCreateCats)
            {
                if (ImGui.Selectable(cat, false, ImGuiSelectableFlags.None, new Vector2(0, 7 * u)))
                    gCreateCat = cat;
                TutRect("gc:" + cat);
            }
            ImGui.EndChild();
            return;
        }
        ImGui.PushFont(Ui.TileFont); Ui.Text("Select an object to create"); ImGui.PopFont();
        // Returning right after the reset keeps the code below from looking up a null category on
        // this frame.
        if (ImGui.SmallButton("< categories")) { gCreateCat = null; return; }
        ImGui.BeginChild("##gobjs", new Vector2(-1, -1), ImGuiChildFlags.FrameStyle);
        // First throws when no entry matches, so gCreateCat must only ever hold a name taken from
        // GimsCreateCats.
        var items = GimsCreateCats.First(c => c.Cat == gCreateCat).Items;
        foreach (var (name, tip) in items)
        {
            // A single click only selects; the object is created only on a left double-click.
            if (ImGui.Selectable(name, false, ImGuiSelectableFlags.AllowDoubleClick, new Vector2(0, 7 * u))
                && ImGui.IsMouseDoubleClicked(ImGuiMouseButton.Left))
                GimsCreateObject(name);
            TutRect("gc:" + name);
            GimsTip(tip + " (double-click)");
        }
        ImGui.EndChild();
    }

    private void GimsCreateObject(string name)
    {
        // Names with no case fall through and do nothing.
        switch (name)
        {
            case "Drawable from selection": CreateDrawable(); break;
            case "Box": AddPrimitive(CreateKind.Box); break;
            case "Plane": AddPrimitive(CreateKind.Plane); break;
            case "Cylinder": AddPrimitive(CreateKind.Cylinder); break;
            case "Sphere": AddPrimitive(CreateKind.Sphere); break;
            case "Stairs": AddPrimitive(CreateKind.Stairs); break;
            case "Door": AddPrimitive(CreateKind.Door); break;
            case "Collision from selection": CollisionFromSelection(); break;
            case "Collision box": AddPrimitive(CreateKind.CollisionBox); break;
            case "Collision settings": HubGo(HubPage.Collision); break;
            case "Room": AddPrimitive(CreateKind.Room); break;
            case "Portal": AddPrimitive(CreateKind.Portal); break;
            case "Room builder (floor plan)": OpenRoomBuilder(); break;
            case "Point light": AddLight(GtaLightKind.Point); break;
            case "Spot light": AddLight(GtaLightKind.Spot); break;
        }
    }

    // GIMS's Export page: a greeting, a list of the steps, one button.
    private void GimsExport()
    {
        // While the task runs, an indeterminate bar loops: time times 0.35, modulo 1, restarts
        // about every 2.9 seconds.
        if (exportTask != null && !exportTask.IsCompleted)
        {
            // a working notice in GIMS's own blue, with a moving bar.
            ImGui.PushStyleColor(ImGuiCol.PlotHistogram, GAccent);
            ImGui.ProgressBar((float)(ImGui.GetTime() * 0.35 % 1), new Vector2(-1, 6), "");
            ImGui.PopStyleColor();
            ImGui.Spacing();
            Ui.TextWrapped(exportProgress ?? ""); // copied first: the export job writes it on its own thread
        }
        else if (exportTask != null && exportTask.IsCompleted)
        {
            // Result rethrows the task's failure wrapped in another exception, so the inner
            // message is preferred when one exists.
            try { lastReport = exportTask.Result; }
            catch (Exception ex) { lastReport = new ExportReport(); lastReport.Errors.Add(ex.InnerException?.Message ?? ex.Message); }
            // Clearing the task means the report is collected only once; the next frame falls
            // through to HubExport.
            exportTask = null;
            SetStatus(lastReport.Ok ? $"Exported {lastReport.Files.Count} files to {lastReport.ResourceFolder}" : "Export failed, see the report.");
            // A failed export opens the results page on the error list; a successful one opens on
            // warnings and info.
            gResultErrors = !lastReport.Ok;
            HubGo(HubPage.Results);
        }
        else HubExport();
    }

    private void GimsResults(float u)
    {
        var r = lastReport;
        if (r == null) { Ui.TextDisabled("No report yet."); return; }
        ImGui.PushFont(Ui.TileFont);
        Ui.TextWrapped(r.Ok ? "The operation's completed" + (r.Warnings.Count > 0 ? " with some messages" : "") : "Something's gone wrong.");
        ImGui.PopFont();

        // The error view shows only errors; the other view builds a new list with warnings first,
        // then info lines.
        var shown = gResultErrors ? r.Errors : [.. r.Warnings.Concat(r.Info)];
        ImGui.BeginChild("##gres", new Vector2(-1, -11 * u), ImGuiChildFlags.FrameStyle);
        if (shown.Count == 0) Ui.TextDisabled(gResultErrors ? "No error." : "No warning.");
        foreach (string line in shown)
        {
            ImGui.PushTextWrapPos();
            // In the non-error view, any line that is also in Warnings takes the warning colour,
            // even if it came from Info; other lines are white.
            Ui.TextColored(gResultErrors ? new Vector4(1, 0.42f, 0.38f, 1f) : r.Warnings.Contains(line) ? GWarning : GWhite, line);
            ImGui.PopTextWrapPos();
        }
        ImGui.EndChild();
        if (ImGui.Button("Copy", new Vector2(26 * u, 9 * u)))
            ImGui.SetClipboardText(r.ToString());
        ImGui.SameLine(0, 4 * u);
        Ui.TextColored(GWarning, $"{r.Warnings.Count} warnings");
        ImGui.SameLine();
        // The toggle is never drawn as active; each click flips the view, and the ##sw suffix
        // keeps its ID the same while the arrow changes.
        if (Theme.Toggle((gResultErrors ? " > ##sw" : " < ##sw"), false, new Vector2(11 * u, 0))) gResultErrors = !gResultErrors;
        ImGui.SameLine();
        Ui.TextColored(new Vector4(1, 0.42f, 0.38f, 1f), $"{r.Errors.Count} errors");
        // The button appears only when the folder still exists; a failure to start the file
        // browser is ignored.
        if (r.ResourceFolder != null && Directory.Exists(r.ResourceFolder) && ImGui.Button("Open the resource folder", new Vector2(-1, 9 * u)))
        {
            try { Process.Start(new ProcessStartInfo("explorer.exe") { ArgumentList = { r.ResourceFolder } }); } catch { }
        }
    }

    // GIMS's Information page.
    private void GimsInfo()
    {
        ImGui.PushFont(Ui.TileFont); Ui.Text("Landenor"); ImGui.PopFont();
        // When the assembly carries no version, "1.0" is shown instead.
        Ui.TextDisabled("Version " + (System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "1.0"));
        ImGui.Spacing();
        Ui.TextWrapped("3D modelling for GTA V / FiveM by Nimbus Works: models, MLO, collision, textures and animations, exported straight to a FiveM resource.");
        ImGui.Spacing();
        Ui.TextWrapped("This panel follows the layout of GIMS Evo (dev_one, dev_two), the 3ds Max tool many of us learned with.");
        ImGui.Spacing();
        if (ImGui.Button("Website", new Vector2(-1, 0)))
        {
            try { Process.Start(new ProcessStartInfo("https://landenor.example/") { UseShellExecute = true }); } catch { }
        }
        // IndexOf gives -1 when the named section is missing from PrefSections.
        if (ImGui.Button("Preferences", new Vector2(-1, 0))) { prefsOpen = true; prefsSection = Array.IndexOf(PrefSections, "GTA & FiveM"); }
    }

    private void DrawHub()
    {
        DrawGimsHub();
    }

    public void OpenHub(int page = 0)
    {
        HubOpen = true;
        // The integer is cast to HubPage without any range check.
        hubPage = (HubPage)page;
    }

    /// <summary>
    /// Draws a 74-pixel-high tile over an invisible button, which takes the click and hover. The
    /// enabled flag only changes colours and adds the "(coming)" suffix; the click result is
    /// returned unchanged.
    /// </summary>
    private bool Tile(string title, string text, float w, bool enabled = true)
    {
        Vector2 p = ImGui.GetCursorScreenPos(), sz = new(w, 74);
        bool clicked = ImGui.InvisibleButton(title, sz);
        bool hover = ImGui.IsItemHovered();
        var dl = ImGui.GetWindowDrawList();
        var bg = hover && enabled ? Theme.ButtonHover : Theme.Button;
        // Disabled tiles are darkened to 80% in red, green and blue, with alpha kept.
        if (!enabled) bg *= new Vector4(0.8f, 0.8f, 0.8f, 1f);
        dl.AddRectFilled(p, p + sz, ImGui.ColorConvertFloat4ToU32(bg), ImGui.GetStyle().FrameRounding);
        // A 4-pixel strip on the left edge shows the accent colour, or the dim text colour when
        // disabled.
        dl.AddRectFilled(p, p + new Vector2(4, sz.Y), ImGui.ColorConvertFloat4ToU32(enabled ? HubAccent : Theme.TextDim));
        dl.AddText(p + new Vector2(12, 8), ImGui.ColorConvertFloat4ToU32(enabled ? Theme.Text : Theme.TextDim), title);
        string t = enabled ? text : text + " (coming)";
        // The body text wraps at w - 20, which leaves room for the 12-pixel left inset.
        dl.AddText(ImGui.GetFont(), ImGui.GetFontSize(), p + new Vector2(12, 28), ImGui.ColorConvertFloat4ToU32(Theme.TextDim), t, w - 20);
        return clicked;
    }

    private int SceneVersionSum()
    {
        // Starts from the object count times 7919, then folds in each object's Version and Hidden
        // flag with a multiplier of 31, so counts, order, versions and visibility all affect the
        // result. For one visible object at version 3: 7919 × 31 + 3 = 245492. Integer overflow
        // wraps around.
        int v = Scene.Objects.Count * 7919;
        foreach (var o in Scene.Objects) v = v * 31 + o.Version + (o.Hidden ? 1 : 0);
        return v;
    }
}
