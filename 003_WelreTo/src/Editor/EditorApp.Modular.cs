/*
 * Runs the modular-interiors window. The load pump, drop-on-view and overlay run every frame
 * before the open check, so they keep working while the window is closed. Without game files the
 * window offers only to open them, and otherwise it draws the tab bar and the active tab's page.
 */
using ImGuiNET;
using WelreTo.Core;
using WelreTo.UI;

namespace WelreTo.Editor;

public sealed partial class EditorApp
{
    // --- modular interiors ---

    public void OpenModular() => modularOpen = true;


    /// <summary>
    /// The templates folder sits under the user's roaming application-data folder.
    /// </summary>
    private static string TemplateDir => System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Landenor", "RoomTemplates");

    private void DrawModular()
    {
        PumpModularLoad();
        ModularDropOnView();
        DrawModularOverlay();
        if (!modularOpen) return;

        ImGui.SetNextWindowSize(new System.Numerics.Vector2(980, 640), ImGuiCond.FirstUseEver);
        ImGui.SetNextWindowPos(new System.Numerics.Vector2(explorerW + PlayFallBack, menuH + toolbarH + PlayFallBack), ImGuiCond.FirstUseEver);
        if (!ImGui.Begin("Modular interiors###modular", ref modularOpen, ImGuiWindowFlags.NoSavedSettings))
        {
            ImGui.End();
            return;
        }

        if (game == null)
        {
            Ui.TextWrapped("The library reads the interiors of your GTA V: open the game files first.");
            if (ImGui.Button("Open the game files"))
            {
                var folder = Settings.GtaFolder;
                // A saved folder that passes the game-files check is loaded at once, and otherwise
                // the browser opens to pick one.
                if (Core.Gta.Game.GameFiles.LooksLikeGta(folder, out _)) StartGameLoad(folder);
                else OpenGameBrowser();
            }
            ImGui.End();
            return;
        }

        string[] tabs = { "Library", "Placement", "Entity sets", "Collision", "Templates", "Check" };
        for (int t = 0; t < tabs.Length; t++)
        {
            if (t > 0) ImGui.SameLine();
            // The tab index matches the switch cases below, so the two lists must keep the same
            // order.
            if (Theme.Toggle(tabs[t] + "##mt", modTab == t)) modTab = t;
        }
        ImGui.Separator();
        switch (modTab)
        {
            case 0: ModLibrary(); break;
            case 1: ModPlacement(); break;
            case 2: ModSets(); break;
            case 3: ModCollision(); break;
            case 4: ModTemplates(); break;
            case 5: ModCheck(); break;
        }
        if (!string.IsNullOrEmpty(modStatus)) { ImGui.Separator(); Ui.TextWrapped(modStatus); }
        ImGui.End();
    }
}
