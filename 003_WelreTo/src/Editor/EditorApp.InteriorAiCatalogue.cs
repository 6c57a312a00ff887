/*
 * Loads the interior prop catalogue from its saved file when that file passes its checks, and
 * otherwise learns it from the opened game files on a background task, reporting progress through
 * iaStatus. EnsureCatalogue returns early while a catalogue exists or a learn is running, so it
 * can be called on every frame until iaCatalogue is set.
 */
using System.Numerics;
using ImGuiNET;
using WelreTo.Core.Addons;
using WelreTo.Core.Gta.Game;
using WelreTo.Core.Tools.Interior;
using WelreTo.UI;

namespace WelreTo.Editor;

public sealed partial class EditorApp : IDisposable, IAddonHost
{
    // The props, once learnt from the game's interiors. The learning runs once in the
    // background and is kept, to disk as well.
    private void EnsureCatalogue()
    {
        if (iaCatalogue is not null || iaLearnTask is { IsCompleted: false })
            return;
        try
        {
            if (File.Exists(CataloguePath))
            {
                iaCatalogue = PropCatalogue.FromJson(File.ReadAllText(CataloguePath));
                // A saved catalogue with no rooms read, or with another version, is discarded so
                // that it gets relearnt.
                if (iaCatalogue.RoomsRead > 0 && iaCatalogue.Version == 4)
                {
                    // A book or profiles built from an older catalogue are stale.
                    iaBook = null;
                    iaProfiles = null;
                    return;
                }
                iaCatalogue = null;
            }
        }
        catch { iaCatalogue = null; }
        if (game is null)
        {
            if (gameTask is null || gameTask.IsCompleted)
            {
                // A game load starts only when the folder looks like GTA; a later call, once game
                // is set, starts the learning.
                if (GameFiles.LooksLikeGta(Settings.GtaFolder, out _)) StartGameLoad(Settings.GtaFolder);
                else { iaStatus = "Set the GTA V folder (Game files browser) so the props can be learnt from the game."; return; }
            }
            iaStatus = "Opening the GTA V files…";
            return;
        }
        // Captures the current game instance for the background task.
        var g = game;
        iaStatus = "Learning the props of the game's interiors (once, about a minute)…";
        iaLearnTask = Task.Run(() =>
        {
            try
            {
                var cat = PropCatalogue.Learn(g.InteriorRoomSamples((s, f) =>
                    iaStatus = $"Learning interiors… {f * 100f:0}%"), null);
                Directory.CreateDirectory(Path.GetDirectoryName(CataloguePath)!);
                File.WriteAllText(CataloguePath, cat.ToJson());
                // Set only after the write succeeds; on any failure it stays null, so a later call
                // tries again.
                iaCatalogue = cat;
                iaStatus = $"Learnt {cat.ByType.Sum(k => k.Value.Count)} props in {cat.RoomsRead} rooms of {cat.Interiors} interiors.";
            }
            catch (Exception ex) { iaStatus = "Learning failed: " + ex.Message; }
        });
    }

    // TRIM colours: the user's own when ticked, else the one said in the prompt.
    private static void TrimColour(string label, ref bool custom, ref Vector3 colour)
    {
        // The ID scope keeps each label's hidden "##own" checkbox distinct.
        ImGui.PushID(label);
        ImGui.Checkbox("##own", ref custom);
        Theme.Tip("Off: the colour said in the prompt (\"black skirting\", \"plinthes en chêne\", \"walnut door frames\"...), else off-white.");
        ImGui.SameLine();
        if (custom) ImGui.ColorEdit3(label, ref colour, ImGuiColorEditFlags.NoInputs);
        else { ImGui.AlignTextToFramePadding(); Ui.TextDisabled(label + ": from the prompt"); }
        ImGui.PopID();
    }

}
