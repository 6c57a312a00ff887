/*
 * Draws a floating hub window with ImGui, and also imports game assets and clears cached files.
 * DrawGimsHub runs each frame: it draws a custom title bar (back arrow, title, close cross, drag
 * strip), then either the home tile grid (GimsMain) or a child region filled by the current page's
 * method, then a footer with icon buttons. Navigation state is shared through hubPage and the
 * hubBack stack, changed only by HubGo and HubBack. All layout is in units of u = window width /
 * 120, so tiles, icons and bars scale with the window. GimsTile, GimsIconButton and DrawGimsIcon
 * pair an invisible ImGui button for input with shapes drawn by hand on the window draw list.
 */
using System.IO.Compression;
using System.Numerics;
using System.Runtime.InteropServices;
using ImGuiNET;
using WelreTo.Core.Anim;
using WelreTo.Core.Scenes;
using WelreTo.Rendering;
using WelreTo.UI;
using Gta = WelreTo.Core.Gta;

namespace WelreTo.Editor;


public sealed partial class EditorApp : IDisposable, WelreTo.Core.Addons.IAddonHost
{
    /// <summary>
    /// In map mode the asset is handed to StartPlacement by name and the game browser closes, so no
    /// import happens. Otherwise the asset is imported from a folder named after it under
    /// GameExtractDir. An optional placement supplies position, rotation and scale.
    /// </summary>
    private void GameImport(Gta.Game.GameAsset a, Gta.Game.GamePlacement? at = null)
    {
        if (MapMode) { StartPlacement(a.Name); gameOpen = false; return; }

        var dir = Path.Combine(GameExtractDir, a.Name);

        // The game field is copied into a local so the extraction lambda uses the instance current
        // at this call, not whatever the field holds when the lambda runs.
        var g = game; Vector3? origin = null; Quaternion? rot = null; Vector3? scale = null;
        if (at is { } p)
        {
            // With gameSetOrigin, the placement position becomes the scene origin and the object
            // lands at zero. Otherwise the position is made relative to the existing origin.
            // Example: origin (100,200,0) and placement (110,195,5) give origin (10,-5,5).
            if (gameSetOrigin) { Do("Set GTA origin", () => Scene.GtaOrigin = p.Position); origin = Vector3.Zero; }
            else origin = p.Position - Scene.GtaOrigin;
            rot = p.Rotation; scale = p.Scale;
        }
        // The import is given the path dir/name+ext together with a delegate that calls Extract
        // for this asset into the same dir.
        ImportFilesAsync(new[] { Path.Combine(dir, a.Name + a.Ext) }, origin, rot, scale, _ => g!.Extract(a, dir));
        SetStatus("Importing " + a.Name + a.Ext + " from the game...");
    }

    /// <summary>
    /// Packs a float RGBA colour into the uint form that ImDrawList calls take.
    /// </summary>
    private static uint U(Vector4 c) => ImGui.ColorConvertFloat4ToU32(c);

    /// <summary>
    /// Pushes the current page only when it differs, so clicking the page already shown adds no
    /// duplicate back-stack entries.
    /// </summary>
    private void HubGo(HubPage p)
    {
        if (p == hubPage) return;
        hubBack.Push(hubPage);
        hubPage = p;
    }

    /// <summary>
    /// An empty back stack falls back to Home, so Back never throws.
    /// </summary>
    private void HubBack() => hubPage = hubBack.Count > 0 ? hubBack.Pop() : HubPage.Home;

    /// <summary>
    /// sel only changes the Export title. Tools and GTools share one title, and pages not listed
    /// read "Coming", like the default case that calls HubComing.
    /// </summary>
    private static string HubTitle(HubPage p, bool sel) => p switch
    {
        HubPage.Home => "Landenor GTA",
        HubPage.Export => sel ? "Export models" : "Export",
        HubPage.Mlo => "MLO builder",
        HubPage.Object => "Object",
        HubPage.Collision => "Collision",
        HubPage.Checks => "Checks",
        HubPage.Tripo => "Tripo",
        HubPage.Tools => "Tools",
        HubPage.GTools => "Tools",
        HubPage.Anim => "Animation",
        HubPage.Create => "Create",
        HubPage.Settings => "Settings",
        HubPage.Info => "Information",
        HubPage.Results => "Report",
        _ => "Coming",
    };

    /// <summary>
    /// Style pushes must balance on both exits: three colours are pushed before Begin and popped on
    /// the early return and at the end. The padding var is popped right after Begin so it applies
    /// only to this window.
    /// </summary>
    private void DrawGimsHub()
    {
        if (!HubOpen) return;
        float top = menuH + toolbarH;

        // Places the window 470 px left of the right edge, or of the side panel when it shows.
        // While recordDir is set the position is reapplied every frame; otherwise only on first
        // use.
        ImGui.SetNextWindowPos(new Vector2(gpu.Width - (ShowPanel ? panelW : 0) - 470, top + 8), recordDir != null ? ImGuiCond.Always : ImGuiCond.FirstUseEver);
        // Height is capped at 608 px and at the space between the top bars and the status bar,
        // minus 16 px margin.
        ImGui.SetNextWindowSize(new Vector2(456, MathF.Min(608, gpu.Height - top - statusH - 16)), ImGuiCond.FirstUseEver);
        ImGui.SetNextWindowSizeConstraints(new Vector2(380, 420), new Vector2(1000, 2000));
        ImGui.PushStyleColor(ImGuiCol.WindowBg, GBlack);
        ImGui.PushStyleColor(ImGuiCol.ChildBg, GBlack);
        ImGui.PushStyleColor(ImGuiCol.Border, new Vector4(0.2f, 0.2f, 0.2f, 1f));
        ImGui.PushStyleVar(ImGuiStyleVar.WindowPadding, Vector2.Zero);

        // Both the ImGui close flag and the custom close button write this local; HubOpen takes
        // its value only at the end of the frame.
        bool open = HubOpen;
        bool vis = ImGui.Begin("Landenor GTA###hub", ref open, ImGuiWindowFlags.NoScrollbar | ImGuiWindowFlags.NoCollapse | ImGuiWindowFlags.NoTitleBar);
        ImGui.PopStyleVar();
        // Even when Begin reports not visible, End must still be called and the colours popped.
        if (!vis)
        { ImGui.End(); ImGui.PopStyleColor(3); HubOpen = open; return; }

        var wp = ImGui.GetWindowPos(); var ws = ImGui.GetWindowSize();
        // The window is treated as 120 units wide: at 456 px, u = 3.8, so the bar is 17 × 3.8 =
        // 64.6 px high.
        float u = ws.X / 120f;                            // unit px<->GIMS
        var dl = ImGui.GetWindowDrawList();
        float hubBarH = 17f * u;

        // Back arrow over any page but Home
        bool guide = hubPage != HubPage.Home;
        // The title starts at 6 units, moved to 13 units when the back arrow takes the left
        // corner.
        float titleX = 6f * u;
        if (guide)
        {
            ImGui.SetCursorScreenPos(wp + new Vector2(3 * u, 4 * u));
            // The invisible button supplies the click area and hover state; the arrow itself is
            // drawn by hand below with the draw list.
            if (ImGui.InvisibleButton("##hubback", new Vector2(9 * u, 9 * u))) HubBack();
            TutRect("g:back");
            bool bh = ImGui.IsItemHovered();
            var bc = wp + new Vector2(7.5f * u, 8.5f * u);
            float br = 3.2f * u;
            // The ring turns to the accent colour while hovered.
            dl.AddCircle(bc, br + PlayStepDown * u, U(bh ? GAccent : GGray), 24, CarSpotHeight);   // Circle Outline
            dl.AddLine(bc + new Vector2(br * 0.55f, 0), bc - new Vector2(br * PlayStepDown, 0), U(GWhite), 2f);           // bar
            dl.AddLine(bc - new Vector2(br * PlayStepDown, 0), bc + new Vector2(-br * 0.05f, -br * 0.55f), U(GWhite), 2f);   // <
            dl.AddLine(bc - new Vector2(br * PlayStepDown, 0), bc + new Vector2(-br * 0.05f, br * 0.55f), U(GWhite), 2f);
            titleX = 13f * u;
        }

        ImGui.PushFont(WelreTo.UI.Ui.HeaderFont);
        // Drawn straight onto the draw list, so the title takes no layout space and cannot be
        // clicked.
        dl.AddText(wp + new Vector2(titleX, 2.2f * u), U(GWhite), HubTitle(hubPage, exportSelectedOnly));
        ImGui.PopFont();

        // Close Buttons
        ImGui.SetCursorScreenPos(wp + new Vector2(ws.X - 9 * u, 2 * u));
        // Clicking only clears open; the window closes when HubOpen is written at the end of this
        // frame.
        if (ImGui.InvisibleButton("##hubclose", new Vector2(7 * u, 7 * u))) open = false;
        bool ch = ImGui.IsItemHovered();
        var cc = wp + new Vector2(ws.X - 5.5f * u, 5.5f * u);
        float cr = 1.8f * u;
        uint ccol = U(ch ? GAccent : GGray);
        dl.AddLine(cc - new Vector2(cr, cr), cc + new Vector2(cr, cr), ccol, 2);
        dl.AddLine(cc + new Vector2(-cr, cr), cc + new Vector2(cr, -cr), ccol, 2);

        // Drag
        ImGui.SetCursorScreenPos(wp + new Vector2(titleX, 0));
        // The window has no title bar, so this strip moves it by adding the mouse delta. It starts
        // at titleX, so it never covers the back button. It stops 10 units short of the right
        // edge, leaving the close button free, and is at least 10 px wide.
        ImGui.InvisibleButton("##hubdrag", new Vector2(MathF.Max(10, ws.X - titleX - 10 * u), hubBarH));
        if (ImGui.IsItemActive() && ImGui.IsMouseDragging(ImGuiMouseButton.Left))
            ImGui.SetWindowPos(wp + ImGui.GetIO().MouseDelta);

        // Footer height is reserved here because the page child is sized to leave room for it.
        float footH = 9 * u;
        ImGui.PushStyleColor(ImGuiCol.Text, GWhite);
        // Home tiles are placed in absolute unit positions on the window. Every other page gets a
        // child region between the bar and the footer, where normal widgets flow.
        if (hubPage == HubPage.Home) GimsMain(wp, u, dl);
        else
        {
            ImGui.SetCursorScreenPos(wp + new Vector2(4 * u, hubBarH));
            ImGui.PushStyleVar(ImGuiStyleVar.WindowPadding, new Vector2(2 * u, 1 * u));
            // Child height is window height minus bar, footer and 2 units of spacing; width leaves
            // 4 units on each side.
            ImGui.BeginChild("##hubpage", new Vector2(ws.X - 8 * u, ws.Y - hubBarH - footH - 2 * u), ImGuiChildFlags.AlwaysUseWindowPadding);
            ImGui.PopStyleVar();
            // These four colours apply only to page content and are popped before EndChild.
            ImGui.PushStyleColor(ImGuiCol.Button, GTheme);
            ImGui.PushStyleColor(ImGuiCol.ButtonHovered, GAccent);
            ImGui.PushStyleColor(ImGuiCol.ButtonActive, GAccent);
            ImGui.PushStyleColor(ImGuiCol.FrameBg, new Vector4(0.1f, 0.1f, 0.12f, 1));
            switch (hubPage)
            {
                case HubPage.Export: GimsExport(); break;
                case HubPage.Mlo: HubMlo(); break;
                case HubPage.Object: HubObject(); break;
                case HubPage.Collision: HubCollision(); break;
                case HubPage.Checks: HubChecks(); break;
                case HubPage.Tripo: HubTripo(); break;
                case HubPage.Tools: HubTools(); break;
                case HubPage.Anim: HubAnim(); break;
                case HubPage.GTools: GimsTools(u); break;
                case HubPage.Create: GimsCreate(u); break;
                case HubPage.Settings: PrefsGta(); break;
                case HubPage.Info: GimsInfo(); break;
                case HubPage.Results: GimsResults(u); break;
                default: HubComing(); break;
            }
            ImGui.PopStyleColor(4);
            ImGui.EndChild();
        }

        // Footer
        var fp = wp + new Vector2(0, ws.Y - footH);
        // The footer is drawn after the page content, so it paints over anything that reaches the
        // bottom.
        dl.AddRectFilled(fp, fp + new Vector2(ws.X, footH), U(new Vector4(0.13f, 0.15f, 0.17f, 1)));
        WelreTo.UI.Ui.TextDisabled("");
        // Vertically centres the resource name in the footer, and shows nothing when the name is
        // null.
        dl.AddText(fp + new Vector2(3 * u, (footH - ImGui.GetFontSize()) * 0.5f),
                   U(GGray), Scene.Gta.ResourceName ?? "");
        // Settings
        if (GimsIconButton("##hubset", fp + new Vector2(ws.X - 17 * u, 1 * u), 7 * u, GimsIcon.Settings))
            HubGo(HubPage.Settings);
        if (ImGui.IsItemHovered()) ImGui.SetTooltip("Settings (GTA & FiveM)");
        if (GimsIconButton("##hubinfo", fp + new Vector2(ws.X - 8 * u, 1 * u), 7 * u, GimsIcon.Info)) HubGo(HubPage.Info);
        if (ImGui.IsItemHovered()) ImGui.SetTooltip("Information");
        // Pops the white text colour pushed before the page was drawn.
        ImGui.PopStyleColor();
        ImGui.End();
        ImGui.PopStyleColor(3);
        HubOpen = open;
    }

    /// <summary>
    /// Tiles sit on the 120-unit grid: columns at 6, 34, 62 and 90 are 26 wide with 2-unit gaps,
    /// and 54-wide tiles span two columns. A null exportTask counts as not exporting, so the tile
    /// reads "Export".
    /// </summary>
    private void GimsMain(Vector2 wp, float u, ImDrawListPtr dl)
    {
        bool exporting = exportTask is { IsCompleted: false };

        if (GimsTile("Import", wp, u, 6, 19, 26, 26, GimsIcon.Import)) ImportDialog();
        GimsTip("Import a model (GLB, OBJ, ydr, yft, ydd, ybn...)");
        if (GimsTile(exporting ? "Exporting" : "Export", wp, u, 34, 19, 26, 26, GimsIcon.Export)) HubGo(HubPage.Export);
        GimsTip("Export the FiveM resource or the selected models");
        // Opening Checks also starts the checks, so the page has results to show right away.
        if (GimsTile("Checks", wp, u, 62, 19, 26, 26, GimsIcon.Check)) { HubGo(HubPage.Checks); RunGtaChecks(); }
        GimsTip("Vertex colours, normals, limbo, names, rooms");
        if (GimsTile("Server", wp, u, 90, 19, 26, 26, GimsIcon.Send)) SendToServer();
        GimsTip("Export into your FiveM server and restart the resource");

        GimsSection("Scene", wp, u, 4, 47);
        if (GimsTile("Material editor", wp, u, 6, 55, 54, 26, GimsIcon.Materials)) materialEditorOpen = true;
        GimsTip("GTA shaders: diffuse, normal, specular, parameters");
        if (GimsTile("Tools", wp, u, 62, 55, 26, 26, GimsIcon.Tools)) HubGo(HubPage.GTools);
        GimsTip("Selected objects actions and the building tools (doors, finishing, decals...)");
        if (GimsTile("MLO", wp, u, 90, 55, 26, 26, GimsIcon.Mlo)) HubGo(HubPage.Mlo);
        GimsTip("Rooms, automatic portals, limbo, timecycles");
        // gCreateCat is cleared before navigating, so Create opens without a category chosen.
        if (GimsTile("Create object", wp, u, 6, 83, 54, 9, GimsIcon.None)) { gCreateCat = null; HubGo(HubPage.Create); }
        if (GimsTile("Object properties", wp, u, 62, 83, 54, 9, GimsIcon.None)) HubGo(HubPage.Object);

        GimsSection("Miscellaneous", wp, u, 4, 94);
        if (GimsTile("Browse game models", wp, u, 6, 102, 110, 9, GimsIcon.None)) OpenGameBrowser();
        GimsTip("Every GTA V model of your game by family: preview it, import it with its textures");
        if (GimsTile("Clear cache", wp, u, 6, 113, 26, 26, GimsIcon.Cache)) ClearHubCache();
        GimsTip("Thumbnails, extracted game files and the map mesh cache are rebuilt when needed");
        if (GimsTile("Animation", wp, u, 34, 113, 26, 26, GimsIcon.Play)) HubGo(HubPage.Anim);
        GimsTip("UV and object animations, written as a GTA .ycd");
    }


    /// <summary>
    /// Deletes every file, recursively, under the game extract folder and the temp thumbnail
    /// folder; the folders themselves stay. A missing folder is skipped.
    /// </summary>
    private void ClearHubCache()
    {
        long bytes = 0; int files = 0;
        foreach (var dir in new[] { GameExtractDir, Path.Combine(Path.GetTempPath(), "landenor_thumbs") })
            try
            {
                if (!Directory.Exists(dir)) continue;
                // A file that cannot be read or deleted is skipped by the inner catch, and the
                // outer catch covers a folder that cannot be listed, so one failure does not stop
                // the rest.
                foreach (var f in Directory.GetFiles(dir, "*", SearchOption.AllDirectories)) try
                    {
                        // The size is read before deletion, because after File.Delete there is
                        // nothing left to measure; files counts only deletions that returned.
                        bytes += new FileInfo(f).Length; File.Delete(f); files++;
                    }
                    catch { }
            }
            catch { }
        // MB is bytes / 1048576 with one decimal: 5,242,880 bytes shows as 5.0 MB.
        SetStatus($"Cache cleared: {files} file(s), {bytes / 1048576.0:0.0} MB.");
    }

    /// <summary>
    /// Applies to the last submitted item, so it must come straight after the tile it describes.
    /// </summary>
    private void GimsTip(string t) { if (ImGui.IsItemHovered()) ImGui.SetTooltip(t); }


    private void GimsSection(string text, Vector2 wp, float u, float x, float y)
    {
        var dl = ImGui.GetWindowDrawList();
        ImGui.PushFont(Ui.SubHeaderFont);
        // The label is raised by CarSpotHeight units above the given y so it sits over the tiles
        // that follow.
        dl.AddText(wp + new Vector2(x * u, y * u - CarSpotHeight * u), U(GWhite), text);
        ImGui.PopFont();
    }

    /// <summary>
    /// x, y, w and h are in units, scaled by u. The ImGui ID comes from the label, so two tiles
    /// with the same text in the hub would share one ID.
    /// </summary>
    private bool GimsTile(string text, Vector2 wp, float u, float x, float y, float w, float h, GimsIcon icon)
    {
        var p = wp + new Vector2(x * u, y * u);
        var size = new Vector2(w * u, h * u);
        ImGui.SetCursorScreenPos(p);
        bool clicked = ImGui.InvisibleButton("##gt" + text, size);
        TutRect("g:" + text);
        bool hot = ImGui.IsItemHovered(), held = ImGui.IsItemActive();
        var dl = ImGui.GetWindowDrawList();
        // The fill switches to the accent colour while hovered or held.
        dl.AddRectFilled(p, p + size, U(hot || held ? GAccent : GTheme));
        ImGui.PushFont(Ui.TileFont);
        var ts = ImGui.CalcTextSize(text);
        // With no icon, or when shorter than 12 units (such as the 9-unit wide buttons), the label
        // is centred alone. Otherwise the icon is centred at 42% of the height, sized 0.42 of the
        // shorter side, and the label sits 1.2 units above the bottom.
        if (icon == GimsIcon.None || h < 12)
            dl.AddText(p + (size - ts) * 0.5f, U(GWhite), text);
        else
        {
            float s = MathF.Min(size.X, size.Y) * 0.42f;
            var c = p + new Vector2(size.X * 0.5f, size.Y * 0.42f);
            DrawGimsIcon(dl, icon, c, s, U(GWhite));
            dl.AddText(p + new Vector2((size.X - ts.X) * 0.5f, size.Y - ts.Y - 1.2f * u), U(GWhite), text);
        }
        ImGui.PopFont();
        return clicked;
    }

    /// <summary>
    /// A square button of side s, with its icon drawn at 80% of s, in white or the accent colour
    /// while hovered.
    /// </summary>
    private bool GimsIconButton(string id, Vector2 p, float s, GimsIcon icon)
    {
        ImGui.SetCursorScreenPos(p);
        bool clicked = ImGui.InvisibleButton(id, new Vector2(s, s));
        DrawGimsIcon(ImGui.GetWindowDrawList(), icon, p + new Vector2(s, s) * 0.5f, s * 0.8f,
                     U(ImGui.IsItemHovered() ? GAccent : GWhite));
        return clicked;
    }

    /// <summary>
    /// c is the icon centre and r half of s. Line thickness is the larger of CarSpotHeight and 7%
    /// of s. Icons without a case here, None among them, draw nothing.
    /// </summary>
    private static void DrawGimsIcon(ImDrawListPtr dl, GimsIcon icon, Vector2 c, float s, uint col)
    {
        float r = s * 0.5f, th = MathF.Max(CarSpotHeight, s * 0.07f);
        switch (icon)
        {
            // Import and Export share one open tray. Export's shaft runs from 0.55r below the
            // centre up to r above it, and Import's runs the other way; d flips the arrowhead so
            // it points along the shaft.
            case GimsIcon.Import: case GimsIcon.Export:
                dl.AddLine(c + new Vector2(-r, r * 0.2f), c + new Vector2(-r, r), col, th);
                dl.AddLine(c + new Vector2(-r, r), c + new Vector2(r, r), col, th);
                dl.AddLine(c + new Vector2(r, r), c + new Vector2(r, r * 0.2f), col, th);
                bool up = icon == GimsIcon.Export;
                var bot = c + new Vector2(0, up ? r * 0.55f : -r);
                var top = c + new Vector2(0, up ? -r : r * 0.55f);
                dl.AddLine(bot, top, col, th);
                var tip = top; float d = up ? 1 : -1;
                dl.AddLine(tip, tip + new Vector2(-r * 0.4f, r * 0.4f * d), col, th);
                dl.AddLine(tip, tip + new Vector2(r * 0.4f, r * 0.4f * d), col, th);
                break;
            case GimsIcon.Materials:
                dl.AddCircle(c, r * 0.9f, col, 32, th);
                dl.AddCircleFilled(c + new Vector2(-r * 0.3f, -r * 0.3f), r * 0.18f, col, 16);
                dl.AddBezierCubic(c + new Vector2(-r * 0.9f, r * 0.05f), c + new Vector2(-r * 0.3f, r * PlayStepUp),
                                  c + new Vector2(r * 0.3f, r * PlayStepUp), c + new Vector2(r * 0.9f, r * 0.05f), col, th * 0.7f);
                break;
            case GimsIcon.Tools:
                {
                    var a = c + new Vector2(-r * 0.75f, r * 0.75f);
                    var b = c + new Vector2(r * 0.25f, -r * 0.25f);
                    dl.AddLine(a, b, col, th * PlaySwim);
                    // The arc runs from 0.9π to 2.6π, a 1.7π sweep, leaving a gap in the ring.
                    dl.PathArcTo(c + new Vector2(r * 0.45f, -r * 0.45f), r * 0.42f, MathF.PI * 0.9f, MathF.PI * 2.6f, 16);
                    dl.PathStroke(col, 0, th * 1.4f);
                }
                break;
            case GimsIcon.Settings:
                dl.AddCircle(c, r * 0.42f, col, 20, th);
                // Eight spokes 45° apart, running from 0.62r to 0.95r, between the inner and
                // middle circles.
                for (int k = 0; k < 8; k++)
                {
                    float ang = k * MathF.PI / 4;
                    var dir = new Vector2(MathF.Cos(ang), MathF.Sin(ang));
                    dl.AddLine(c + dir * r * 0.62f, c + dir * r * 0.95f, col, th * PlaySwim);
                }
                dl.AddCircle(c, r * 0.68f, col, 24, th);
                break;
            case GimsIcon.Info:
                dl.AddCircle(c, r * 0.9f, col, 24, th);
                dl.AddCircleFilled(c + new Vector2(0, -r * 0.42f), th * 0.9f, col);
                dl.AddLine(c + new Vector2(0, -r * 0.12f), c + new Vector2(0, r * 0.5f), col, th * 1.2f);
                break;
            case GimsIcon.Cache:
                dl.AddLine(c + new Vector2(-r * 0.75f, -r * 0.55f), c + new Vector2(r * 0.75f, -r * 0.55f), col, th);
                dl.AddLine(c + new Vector2(-r * 0.25f, -r * 0.55f), c + new Vector2(-r * 0.2f, -r * 0.8f), col, th);
                dl.AddLine(c + new Vector2(-r * 0.2f, -r * 0.8f), c + new Vector2(r * 0.2f, -r * 0.8f), col, th);
                dl.AddLine(c + new Vector2(r * 0.2f, -r * 0.8f), c + new Vector2(r * 0.25f, -r * 0.55f), col, th);
                dl.AddQuad(c + new Vector2(-r * PlayStepDown, -r * PlayStepUp), c + new Vector2(r * PlayStepDown, -r * PlayStepUp), c + new Vector2(r * PlayStepUp, r * 0.85f), c + new Vector2(-r * PlayStepUp, r * 0.85f), col, th);
                // Three lines at k = -1, 0, 1 that narrow slightly towards the bottom.
                for (int k = -1; k <= 1; k++)
                    dl.AddLine(c + new Vector2(k * r * 0.22f, -r * 0.25f), c + new Vector2(k * r * 0.18f, r * 0.65f), col, th * 0.8f);
                break;
            case GimsIcon.Check:
                dl.AddLine(c + new Vector2(-r * 0.7f, 0), c + new Vector2(-r * 0.15f, r * 0.55f), col, th * CarSpotHeight);
                dl.AddLine(c + new Vector2(-r * 0.15f, r * 0.55f), c + new Vector2(r * 0.8f, -r * PlayStepDown), col, th * CarSpotHeight);
                break;
            case GimsIcon.Send:
                dl.AddTriangle(c + new Vector2(-r * 0.85f, -r * 0.1f), c + new Vector2(r * 0.85f, -r * 0.7f), c + new Vector2(r * 0.2f, r * 0.8f), col, th);
                dl.AddLine(c + new Vector2(r * 0.85f, -r * 0.7f), c + new Vector2(-r * 0.1f, r * 0.15f), col, th);
                break;
            case GimsIcon.Mlo:
                dl.AddLine(c + new Vector2(-r * 0.9f, -r * 0.05f), c + new Vector2(0, -r * 0.85f), col, th);
                dl.AddLine(c + new Vector2(0, -r * 0.85f), c + new Vector2(r * 0.9f, -r * 0.05f), col, th);
                dl.AddRect(c + new Vector2(-r * 0.65f, -r * 0.15f), c + new Vector2(r * 0.65f, r * 0.85f), col, 0, 0, th);
                dl.AddRect(c + new Vector2(-r * 0.18f, r * 0.3f), c + new Vector2(r * 0.18f, r * 0.85f), col, 0, 0, th * 0.8f);
                break;
            case GimsIcon.Collision:
                dl.AddRect(c - new Vector2(r * 0.75f, r * 0.75f), c + new Vector2(r * 0.75f, r * 0.75f), col, 0, 0, th);
                // Two lines inside the square at ±0.37r plus one through the centre in each
                // direction form a 4×4 grid.
                for (int k = -1; k <= 1; k++)
                    dl.AddLine(c + new Vector2(-r * 0.75f, k * r * 0.37f), c + new Vector2(r * 0.75f, k * r * 0.37f), col, th * 0.5f);
                for (int k = -1; k <= 1; k++)
                    dl.AddLine(c + new Vector2(k * r * 0.37f, -r * 0.75f), c + new Vector2(k * r * 0.37f, r * 0.75f), col, th * 0.5f);
                break;
            case GimsIcon.Play:
                dl.AddCircle(c, r * 0.9f, col, 24, th);
                dl.AddTriangleFilled(c + new Vector2(-r * 0.3f, -r * PlayStepUp),
                                     c + new Vector2(r * 0.5f, 0),
                                     c + new Vector2(-r * 0.3f, r * PlayStepUp), col);
                break;
            case GimsIcon.Cube:
                {
                    // Draws an isometric box: a top face T-R-C-L, three vertical edges, and two
                    // bottom edges meeting at bb.
                    var T = c + new Vector2(0, -r * 0.85f);
                    var L = c + new Vector2(-r * 0.8f, -r * 0.4f);
                    var R = c + new Vector2(r * 0.8f, -r * 0.4f);
                    var C = c + new Vector2(0, 0.05f * r);
                    var bl = c + new Vector2(-r * 0.8f, r * 0.5f);
                    var br = c + new Vector2(r * 0.8f, r * 0.5f);
                    var bb = c + new Vector2(0, r * 0.95f);
                    dl.AddQuad(T, R, C, L, col, th);
                    dl.AddLine(L, bl, col, th);
                    dl.AddLine(R, br, col, th);
                    dl.AddLine(C, bb, col, th);
                    dl.AddLine(bl, bb, col, th);
                    dl.AddLine(br, bb, col, th);
                }
                break;
        }
    }

}
