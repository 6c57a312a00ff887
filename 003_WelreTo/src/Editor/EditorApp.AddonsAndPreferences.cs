using System.IO;
using System.Numerics;
using System.Reflection;
using WelreTo.Core.Mesh;
using WelreTo.Core.Scenes;
using WelreTo.Core.Gta.Library;
using WelreTo.UI;
using ImGuiNET;
using WinForms = System.Windows.Forms;

namespace WelreTo.Editor;

public sealed partial class EditorApp : IDisposable, WelreTo.Core.Addons.IAddonHost
{
    /// <summary>
    /// PlayTest is an iterator, and each yield hands a wait, a frame count or a screenshot request
    /// to the caller that steps it, so the locals survive across many frames. It puts the editor in
    /// map mode and waits for the game data, the world index and, when MapLodTree is on, the world
    /// entities. Then, for each test spot, it starts play, walks, jumps, and then runs or swims,
    /// recording notes, expectations and shots.
    /// </summary>
    IEnumerable<object> PlayTest(string gtaFolder)
    {
        // Loads the real world index, gets out and walks around where GTA V is.
        Fresh();
        SetMapMode(true);
        ClearMapBuild();
        // A load starts only when no game is loaded and no earlier load task is still running, so
        // a second call does not start a second load. The folder is also stored in Settings.
        if (game == null) { Settings.GtaFolder = gtaFolder; if (gameTask == null || gameTask.IsCompleted) StartGameLoad(gtaFolder); }
        // The wait ends on success or on error, whichever comes first, with a limit of 400.
        yield return Until(() => game != null || gameError != null, 400);
        yield return Until(() => world != null, 600);
        // A missing world is recorded as one failed expectation. Map mode is left before stopping,
        // as at the normal end.
        if (world == null) { Expect(false, "map index"); SetMapMode(false); yield break; }
        // With MapLodTree off the entity list is not needed and this wait passes at once.
        // Otherwise it waits for the list, or for its task to finish even if that task failed.
        yield return Until(() => !Settings.MapLodTree || worldEnts != null || (worldEntsTask != null && worldEntsTask.IsCompleted), 300);

        // Only the active viewport's camera is driven. It is maximized and switched to perspective
        // for the screenshots.
        var vp = Viewports[ActiveViewport]; var cam = vp.Camera;
        Maximized = true;
        cam.Ortho = false;
        // Fixed hour and weather keep every run's screenshots under the same light.
        Hour = 13f; Settings.MapWeather = "Clear";
        // Each spot is a name, a position, a yaw and a water flag. Only the second spot has the
        // flag set, so the first spot gets the sprint test and the second gets the swim test.
        var spots = new[] { ("legion", new Vector3(188f, -927f, 30.7f), 2.2f, false),
            ("beach", new Vector3(-1450f, -1400f, 4f), 3.6f, true) };
        foreach (var (name, pos, yaw, testWater) in spots)
        {
            // Adding pi turns the camera half round from the spot's yaw, and the camera is aimed
            // at the spot from 12 units away.
            cam.Yaw = yaw + MathF.PI; cam.Pitch = PlayStepDown; cam.Distance = 12f; cam.Target = pos;
            {   // wait until the terrain around here is actually on the GPU
                // This is a fixed 12-second wall-clock wait, one frame per yield; it does not
                // check whether streaming has finished.
                var t0 = DateTime.Now; while ((DateTime.Now - t0).TotalSeconds < 12) yield return Frames(1); }
            cam.Pitch = 1.3f;
            // The pitch changes after loading, and four frames let the view update before play
            // starts.
            yield return Frames(4);
            StartPlay();
            // If play does not start, the failure is recorded and the rest of this spot is
            // skipped, but the loop still moves on to the next spot.
            Expect(PlayOn, name + ": Play starts");
            if (PlayOn)
            {
                // This is set after StartPlay, so the player faces the spot's own yaw.
                playYaw = yaw;
                yield return Frames(10);
                // Ten frames settle first. If the player neither stands nor swims within the
                // limit, the lines below still run and record that state.
                yield return Until(() => PlayGrounded || PlaySwimming, 400);
                var p0 = PlayPos;
                Note($"{name}: start {p0}, on the ground {PlayGrounded}, swimming {PlaySwimming}");
                // At the water spot the player must be grounded and higher than 0.3, so standing
                // on sand passes while swimming or sinking fails. At the other spot, grounded or
                // swimming is enough.
                Expect(testWater ? PlayGrounded && p0.Z > 0.3f : PlayGrounded || PlaySwimming,
                    name + ": lands on the ground" + (testWater ? $" (on the sand, not swimming under it: height {p0.Z:0.00})" : ""));
                yield return Shot("play_" + name + "_start");

                // Walking in a straight line for a few seconds.
                playTestWish = new Vector2(1f, 0f);
                // For three wall-clock seconds the wish (1, 0) is held. Each frame records the
                // lowest and highest Z and counts the frames where the player is neither grounded
                // nor swimming.
                float minZ = PlayPos.Z, maxZ = PlayPos.Z; int air = 0, n = 0;
                var tW = DateTime.Now;
                while ((DateTime.Now - tW).TotalSeconds < 3)
                {
                    yield return Frames(1);
                    minZ = MathF.Min(minZ, PlayPos.Z); maxZ = MathF.Max(maxZ, PlayPos.Z);
                    n++; if (!PlayGrounded && !PlaySwimming) air++;
                }
                // Clearing the wish and waiting ten frames lets the player stop before the end
                // position is read.
                playTestWish = null;
                yield return Frames(10);
                var p1 = PlayPos;
                // Only horizontal distance counts, so climbing or falling adds nothing. For
                // example, p0 (0, 0, 5) and p1 (3, 4, 2) give 5 m, which passes the 4 m check.
                float walked = Vector2.Distance(new Vector2(p0.X, p0.Y), new Vector2(p1.X, p1.Y));
                // Dividing by 3 gives frames per second because the loop ran three seconds; for
                // example, 180 frames prints 60.
                Note($"{name}: {n / 3f:0} frames a second while walking; walked {walked:0.0} m in 3 s, " +
                    $"height {minZ:0.00}..{maxZ:0.00}, in the air {air}/{n} frames, now {p1}, swimming {PlaySwimming}");
                Expect(walked > 4f, $"{name}: walking moves the player ({walked:0.0} m in 3 s)");
                // The drop is measured from the start height to the lowest height seen. A start Z
                // of 30 and a lowest Z of 21 give 9 m, which fails.
                Expect(p0.Z - minZ < 8f, $"{name}: does not fall through the ground ({p0.Z - minZ:0.0} m down)");
                yield return Shot("play_" + name + "_walked");

                // A swimming player skips the jump test.
                if (PlayGrounded)
                {
                    // The player must jump up and come back down.
                    float z0 = PlayPos.Z, top = z0;
                    playTestJump = true;
                    // Over 90 frames the highest Z is kept. The jump passes when the rise is
                    // between 0.6 and 1.6 and the player is grounded again at the end; for
                    // example, 30.0 up to 31.1 is a 1.1 m rise.
                    for (int i = 0; i < 90; i++) { yield return Frames(1); top = MathF.Max(top, PlayPos.Z); }
                    Note($"{name}: jump {top - z0:0.00} m high, back on the ground {PlayGrounded}");
                    Expect(top - z0 > 0.6f && top - z0 < 1.6f && PlayGrounded,
                        $"{name}: jump about 1 m and lands ({top - z0:0.00} m)");
                }

                if (!testWater)
                {
                    // Six seconds of sprinting in the same direction produce only a note and a
                    // shot, with no expectation.
                    playTestWish = new Vector2(1f, 0f); playTestSprint = true;
                    var tR = DateTime.Now; while ((DateTime.Now - tR).TotalSeconds < 6) yield return Frames(1);
                    playTestWish = null; playTestSprint = false;
                    yield return Frames(5);
                    Note($"{name}: after 6 s of running {PlayPos}, on the ground {PlayGrounded}");
                    yield return Shot("play_" + name + "_run");
                }
                else
                {
                    // Head for the water at a sprint until the player swims.
                    playYaw = MathF.Atan2(-0.55f, -0.83f);
                    playTestWish = new Vector2(1f, 0f); playTestSprint = true;
                    var tS = DateTime.Now; bool swam = false;
                    // swam latches on the first frame with PlaySwimming true, which ends the loop;
                    // otherwise the loop gives up after 25 seconds.
                    while ((DateTime.Now - tS).TotalSeconds < 25 && !swam) { yield return Frames(1); swam = PlaySwimming; }
                    // Thirty more frames of sprinting after swimming begins carry the player
                    // further before input stops.
                    yield return Frames(30);
                    playTestWish = null; playTestSprint = false;
                    // When gameWaterData is null the water height prints as empty.
                    Note($"{name}: swimming {PlaySwimming} at {PlayPos}, water {gameWaterData?.HeightAt(PlayPos.X, PlayPos.Y)}");
                    Expect(swam, name + ": the player swims in the sea");
                    yield return Shot("play_" + name + "_swim");
                }
                // Play stops at the end of each spot, so the next spot starts from the editor
                // camera.
                StopPlay();
                Expect(!PlayOn, name + ": Play stops");
            }
        }
        SetMapMode(false);
    }

    // ---- add-ons ----

    // Add-ons are .NET assemblies loaded from one folder under %APPDATA%, so dropping a
    // .dll there is enough.
    public static string AddonFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Landenor", "addons");

    /// <summary>
    /// This runs at most once per editor, because addonsLoaded is set before the scan. Every .dll
    /// in the folder and its subfolders is loaded. Each exported concrete class that implements the
    /// add-on interface is created, wrapped in a LoadedAddon, and enabled unless its name is listed
    /// as disabled.
    /// </summary>
    void LoadAddons()
    {
        if (addonsLoaded) return;
        addonsLoaded = true;
        // Creating the folder first keeps GetFiles from throwing when the folder does not exist
        // yet.
        Directory.CreateDirectory(AddonFolder);

        foreach (string dll in Directory.GetFiles(AddonFolder, "*.dll", SearchOption.AllDirectories))
        {
            try
            {
                // One assembly can yield several add-ons, one for each matching type.
                Assembly asm = Assembly.LoadFrom(dll);
                foreach (Type t in asm.GetExportedTypes().Where(t =>
                    typeof(WelreTo.Core.Addons.ISolrotixAddon).IsAssignableFrom(t) && !t.IsAbstract && !t.IsInterface))
                {
                    // CreateInstance needs a public parameterless constructor. A throw here or in
                    // the property reads lands in the catch below, and add-ons already taken from
                    // the same file stay in the list.
                    var inst = (WelreTo.Core.Addons.ISolrotixAddon)Activator.CreateInstance(t);
                    var la = new LoadedAddon
                    {
                        File = dll, Instance = inst, Name = inst.Name, Version = inst.Version,
                        Author = inst.Author, Description = inst.Description,
                    };
                    addons.Add(la);
                    // Disabled state is keyed by Name, so add-ons that share a name are enabled or
                    // disabled together.
                    if (!Settings.DisabledAddons.Contains(la.Name)) EnableAddon(la);
                }
            }
            catch (Exception e)
            {
                // Not every .dll in the folder is an add-on. A bad image format means it
                // is not a .NET file at all - say nothing, it could not be one.
                if (e is BadImageFormatException) continue;
                // Any other failure adds an entry with a file, a name taken from the file name and
                // the message, but no Instance, so EnableAddon skips it.
                addons.Add(new LoadedAddon { File = dll, Name = Path.GetFileNameWithoutExtension(dll), Error = e.Message });
            }
        }
    }

    /// <summary>
    /// registering tells the host callbacks which add-on they belong to while Register runs. The
    /// finally clears it even on a throw. On failure Registered stays false, so the add-on can be
    /// tried again later.
    /// </summary>
    void EnableAddon(LoadedAddon a)
    {
        if (a.Registered || a.Instance == null) return;
        registering = a;
        try { a.Instance.Register(this); a.Registered = true; a.Error = null; }
        catch (Exception e) { a.Error = e.Message; }
        finally { registering = null; }
    }

    void DisableAddon(LoadedAddon a)
    {
        if (!a.Registered) return;
        // Errors from Unregister are swallowed so the cleanup below still runs.
        try { a.Instance.Unregister(); } catch { }
        // Remove what this add-on registered. File commands stay.
        Commands().RemoveAll(c => a.Commands.Contains(c.Label) && c.Menu != "File");
        // Clearing Panels stops AddonProps from drawing this add-on's panels.
        a.Commands.Clear(); a.Panels.Clear();
        a.Registered = false;
    }

    // ---- IAddonHost ----

    WelreTo.Core.Scenes.Scene WelreTo.Core.Addons.IAddonHost.Scene => Scene;
    /// <summary>
    /// OrderBy is stable, so after the active object the others keep their SelObjects order. ToList
    /// gives a snapshot.
    /// </summary>
    IReadOnlyList<SceneObject> WelreTo.Core.Addons.IAddonHost.Selection =>
        SelObjects().OrderBy(o => o.Id == ActiveId ? 0 : 1).ToList();   // active first
    SceneObject WelreTo.Core.Addons.IAddonHost.Active => Current;
    void WelreTo.Core.Addons.IAddonHost.AddCommand(string name, string category, Action run, string description)
    {
        AddAddonCommand(name, category, run, description);
        // Only commands added while Register runs are recorded. Commands added later are still
        // added but not tracked.
        registering?.Commands.Add(name);   // removed again when the add-on is disabled
    }
    /// <summary>
    /// A panel added outside Register is dropped, because registering is null then and nothing else
    /// stores it.
    /// </summary>
    void WelreTo.Core.Addons.IAddonHost.AddPanel(string title, Action draw) =>
        registering?.Panels.Add((title, draw));
    void WelreTo.Core.Addons.IAddonHost.Undoable(string name, Action change) => Do(name, change);
    WelreTo.Core.Scenes.SceneObject WelreTo.Core.Addons.IAddonHost.AddObject(string name, PolyMesh mesh, System.Numerics.Vector3 position)
    {
        SceneObject made = null;
        // Going through Do makes the add a single undo step named "Add <name>". It also makes the
        // new object the only selected and active one, always as a Prop.
        Do("Add " + name, () =>
        {
            made = Scene.Add(name, mesh, position, GtaObjectType.Prop);
            Selected.Clear(); Selected.Add(made.Id); ActiveId = made.Id;
        });
        return made;
    }
    void WelreTo.Core.Addons.IAddonHost.Status(string message) => SetStatus(message);
    string WelreTo.Core.Addons.IAddonHost.DataFolder(string addonName)
    {
        // Each add-on gets its own folder under AddonFolder\_data, named by SafeName.
        // CreateDirectory does nothing when the folder already exists.
        var d = Path.Combine(AddonFolder, "_data", WelreTo.Core.Gta.Export.TextureBank.SafeName(addonName));
        Directory.CreateDirectory(d);
        return d;
    }

    /// <summary>
    /// This is true only when at least one registered add-on has a panel.
    /// </summary>
    bool AnyAddonPanels => addons.Any(a => a.Registered && a.Panels.Count > 0);

    void AddonProps()
    {
        foreach (var a in addons.Where(a => a.Registered))
            foreach (var (panelName, draw) in a.Panels)
            {
                // Open by default.
                if (!Ui.Header(panelName + "##" + a.Name, Open)) continue;
                try { draw(); }
                catch (Exception e) { Ui.TextColored(new System.Numerics.Vector4(1f, 0.5f, .4f, 1), e.Message); }
            }
        if (!AnyAddonPanels) Ui.TextDisabled("No add-on panel. Install add-ons in Edit > Preferences > Add-ons.");
    }

    // ----- Preferences -----
    // Sections on the left, settings on the right.

    void DrawPreferences()
    {
        // prefsOpen is passed by ref, so the window's close button clears it.
        if (!prefsOpen) return;
        ImGui.SetNextWindowSize(new System.Numerics.Vector2(720, 500), ImGuiCond.FirstUseEver);
        // FirstUseEver applies the size and position only once. The 720-wide window is centred by
        // subtracting half its width, 360, from the screen centre, and placed 40 below the menu
        // and toolbar.
        ImGui.SetNextWindowPos(new System.Numerics.Vector2(gpu.Width / 2f - 360, menuH + toolbarH + 40), ImGuiCond.FirstUseEver);
        // ImGui requires End after every Begin, even when Begin returns false.
        if (!ImGui.Begin("Landenor Preferences###prefs", ref prefsOpen, ImGuiWindowFlags.NoCollapse | ImGuiWindowFlags.NoSavedSettings))
        {
            ImGui.End();
            return;
        }

        // Section list on the left, the chosen section on the right.
        ImGui.BeginChild("##prefnav", new System.Numerics.Vector2(150, 0), ImGuiChildFlags.Borders);
        // Clicking an entry stores its index. The switch below maps indices 0 to 8, so
        // PrefSections must list the sections in that order; an index with no case leaves the
        // right pane empty.
        for (int i = 0; i < PrefSections.Length; i++)
            if (ImGui.Selectable(PrefSections[i], prefsSection == i)) prefsSection = i;
        ImGui.EndChild();
        ImGui.SameLine();

        // A zero size makes the body fill the remaining space.
        ImGui.BeginChild("##prefbody", System.Numerics.Vector2.Zero, ImGuiChildFlags.Borders);
        switch (prefsSection)
        {
            case 0: PrefsKeymap(); break;
            case 1: PrefsInterface(); break;
            case 2: PrefsImport(); break;
            case 3: PrefsLibrary(); break;
            case 4: PrefsTripo(); break;
            case 5: PrefsAddons(); break;
            case 6: PrefsFiles(); break;
            case 7: PrefsGta(); break;
            case 8: PrefsScripting(); break;
        }
        ImGui.EndChild();

        ImGui.End();
    }

    void PrefsKeymap()
    {
        Ui.Heading("Keymap");
        // A stored value past the last name is clamped to the last button. RadioButton sets k to i
        // and returns true when clicked, which then calls SetKeymap.
        int k = Math.Min((int)Settings.Keymap, KeymapNames.Length - 1);
        for (int i = 0; i < KeymapNames.Length; i++)
        {
            if (i > 0) ImGui.SameLine();
            if (ImGui.RadioButton(KeymapNames[i] + "##pk", ref k, i)) SetKeymap((Keymap)i);
        }
        // Any keymap other than Standard shows the second text.
        Ui.TextDisabled(Settings.Keymap == Keymap.Standard
            ? "Standard keymap, left-click select. Search: F3."
            : "Industry Compatible keymap (Alt+mouse navigation). Tab: edit mode. Search: Space.");

        ImGui.Separator();

        PrefsCustomKeys();

        ImGui.Separator();
        Ui.Heading("Keymap keys");

        if (ImGui.BeginTable("##keys", 2, ImGuiTableFlags.RowBg | ImGuiTableFlags.BordersInnerV | ImGuiTableFlags.ScrollY,
            new System.Numerics.Vector2()))
        {
            ImGui.TableSetupColumn("Keys", ImGuiTableColumnFlags.WidthFixed, 230);
            ImGui.TableSetupColumn("Does");
            // Two fixed rows come first, then one row for each ShortcutTable entry.
            ImGui.TableNextRow(); ImGui.TableNextColumn(); Ui.Text(SearchKey);
            ImGui.TableNextColumn(); Ui.TextDisabled("Search every command");
            ImGui.TableNextRow(); ImGui.TableNextColumn(); Ui.Text("Ctrl+,");
            ImGui.TableNextColumn(); Ui.TextDisabled("Preferences");
            foreach (var (k2, d) in ShortcutTable())
            {
                ImGui.TableNextRow(); ImGui.TableNextColumn(); Ui.Text(k2);
                ImGui.TableNextColumn(); Ui.TextDisabled(d);
            }
            ImGui.EndTable();
        }
    }

    void PrefsInterface()
    {
        // Theme helpers: a colour button that writes back into a setting and saves.
        // Returns true when the colour changed.
        bool ColourPref(string label, float[] c, Action<float[]> set)
        {
            // A null or short array shows white (1, 1, 1). An edit writes a new three-element
            // array through set and saves at once.
            var v = new System.Numerics.Vector3(c != null && c.Length >= 3 ? c[0] : 1f,
                c != null && c.Length >= 3 ? c[1] : 1f, c != null && c.Length >= 3 ? c[2] : 1f);
            ImGui.SetNextItemWidth(220);
            if (!ImGui.ColorEdit3(label, ref v)) return false;
            set(new[] { v.X, v.Y, v.Z });
            Settings.Save();
            return true;
        }

        Ui.Heading("Look (theme)");
        {
            // The two toggles split the width minus an 8-pixel gap; for example, 408 available
            // gives 200 each.
            float bw = (ImGui.GetContentRegionAvail().X - 8) / 2;
            if (Theme.Toggle("Standard##look", Settings.Mode == UiMode.Blender, new System.Numerics.Vector2(bw, 28))) SetMode(UiMode.Blender);
            Theme.Tip("Dark look, one big view.");
            ImGui.SameLine();
            if (Theme.Toggle("Classic (4 views)##look", Settings.Mode == UiMode.Max, new System.Numerics.Vector2(bw, 28))) SetMode(UiMode.Max);
            Theme.Tip("Classic grey colours and 4 views. Your keys stay the same.");
            Ui.TextDisabled("Also in Edit > Look and Views > Look. Only the colours and views change, never the keys.");
        }

        ImGui.Separator();
        Ui.Heading("Interface");
        // These checkboxes write straight into editor fields and are not saved here, unlike the
        // settings below that call Save at once.
        ImGui.Checkbox("Outliner", ref ShowExplorer);
        ImGui.Checkbox("Properties", ref ShowPanel);
        ImGui.Checkbox("Show grid", ref ShowGrid);
        ImGui.Checkbox("Back-face culling in the viewport", ref BackfaceCull);
        ImGui.Checkbox("Face orientation (front / back colours)", ref FaceOrientation);
        bool arrowPref = Settings.ExtrudeArrow;
        if (ImGui.Checkbox("Extrude arrow on selected polygons (yellow)", ref arrowPref))
            { Settings.ExtrudeArrow = arrowPref; Settings.Save(); }
        Theme.Tip("Off: extrude with E or the Extrude button.");
        bool outside = Settings.PanelsOutside;
        if (ImGui.Checkbox("Panels can leave the window (other monitors)", ref outside))
        { Settings.PanelsOutside = outside; Settings.Save(); SetStatus("Applied at the next start of Landenor."); }
        Theme.Tip("Drag a floating panel (Asset Browser, Material Editor...) out of Landenor by its title: it becomes a window of its own, on another monitor too. Drag it back over Landenor to put it inside again. Applied at the next start.");

        Ui.Heading("Normals colours");
        ColourPref("Face orientation: front", Settings.FaceFrontColour, c => Settings.FaceFrontColour = c);
        ColourPref("Face orientation: back (flipped)", Settings.FaceBackColour, c => Settings.FaceBackColour = c);
        ColourPref("Selected polygon: seen from the front", Settings.SelFrontColour, c => Settings.SelFrontColour = c);
        ColourPref("Selected polygon: seen from behind", Settings.SelBackColour, c => Settings.SelBackColour = c);
        if (ImGui.Button("Default normals colours"))
        {
            // A fresh AppSettings supplies the defaults. Only the four normals colours are copied,
            // and other settings stay as they are.
            var d = new AppSettings();
            Settings.FaceFrontColour = d.FaceFrontColour; Settings.FaceBackColour = d.FaceBackColour;
            Settings.SelFrontColour = d.SelFrontColour; Settings.SelBackColour = d.SelBackColour;
            Settings.Save();
        }
        Ui.TextDisabled("A selected polygon shown dark is seen from behind: its normal is flipped.");

        ImGui.Separator();
        Ui.TextDisabled("Snapping");
        ImGui.SetNextItemWidth(160);
        // The drag ranges are 0.001 to 100 for the grid step and 0.5 to 90 degrees for the angle
        // snap. Neither value is saved here.
        ImGui.DragFloat("Grid step", ref GridStep, 0.005f, 0.001f, 100f, "%.3f m");
        ImGui.SetNextItemWidth(160);
        ImGui.DragFloat("Angle snap", ref AngleSnap, 0.5f, 0.5f, 90f, "%.1f°");
    }

    void PrefsFiles()
    {
        Ui.Heading("Files & autosave");
        int am = Settings.AutosaveMinutes;
        ImGui.SetNextItemWidth(160);
        // The format string follows the current value, so 0 shows "off" and other values show
        // minutes. Each change saves.
        if (ImGui.SliderInt("Autosave every", ref am, 0, 30, am == 0 ? "off" : "%d min"))
        { Settings.AutosaveMinutes = am; Settings.Save(); }
        Ui.TextDisabled("Saved in the background to %APPDATA%\\Landenor\\autosave. After a crash Landenor offers to restore it.");
        Ui.TextDisabled("Every save also keeps the previous version as scene.mmx.bak.");
        if (ImGui.Button("Open autosave folder"))
        {
            // The folder is created first so Explorer has something to open; any failure is
            // ignored.
            try { Directory.CreateDirectory(AutosaveDir);
                System.Diagnostics.Process.Start("explorer.exe", AutosaveDir); } catch { }
        }
    }

    // The game folder and a local FiveM server.
    void PrefsGta()
    {
        Ui.Heading("GTA V install (game files browser)");
        // A null setting becomes an empty string for the text box. Every keystroke saves, and the
        // status below checks for either executable in the current text.
        string gf = Settings.GtaFolder ?? "";
        ImGui.SetNextItemWidth(-90);
        if (ImGui.InputTextWithHint("##gtaf", @"C:\Program Files\Rockstar Games\Grand Theft Auto V", ref gf, 400))
        { Settings.GtaFolder = gf; Settings.Save(); }
        ImGui.SameLine();
        if (ImGui.Button("Browse##g", new System.Numerics.Vector2(80, 0)))
            if (PickFolder("GTA V folder (with GTA5.exe)") is { } d) { Settings.GtaFolder = d; Settings.Save(); }
        Ui.TextDisabled(File.Exists(Path.Combine(gf, "GTA5.exe")) || File.Exists(Path.Combine(gf, "GTA5_Enhanced.exe"))
            ? "GTA V found." : "Pick the folder that contains GTA5.exe.");

        ImGui.Separator();
        Ui.Heading("Local FiveM server (Send to server)");
        string sf = Settings.ServerResourcesFolder ?? "";
        ImGui.SetNextItemWidth(-90);
        if (ImGui.InputTextWithHint("##srvf", @"C:\FXServer\server-data\resources\[solrotix]", ref sf, 400))
        { Settings.ServerResourcesFolder = sf; Settings.Save(); }
        ImGui.SameLine();
        if (ImGui.Button("Browse##s", new System.Numerics.Vector2(80, 0)))
            if (PickFolder("Server resources folder") is { } d) { Settings.ServerResourcesFolder = d; Settings.Save(); }
        string su = Settings.ServerRestartUrl ?? "";
        ImGui.SetNextItemWidth(-90);
        // The URL is optional and is stored even when empty.
        if (ImGui.InputTextWithHint("##srvu", "optional: http://127.0.0.1:30120/welreto_bridge/ensure (from the welreto_bridge resource)", ref su, 400))
        { Settings.ServerRestartUrl = su; Settings.Save(); }
        Ui.TextDisabled("Send to server writes the resource there. With the bridge URL it also restarts it in the running server.");
        if (ImGui.Button("Install the bridge resource in my server", new System.Numerics.Vector2(-1, 0))) InstallBridge();
        Theme.Tip("Writes welreto_bridge (a tiny server script) and gives the 3 lines to add to server.cfg.");
    }

    // Folder picker; null when cancelled.
    string PickFolder(string title)
    {
#pragma warning disable CS0618
        using var dlg = new WinForms.FolderBrowserDialog { Description = title, UseDescriptionForTitle = true };
#pragma warning restore CS0618
        // ShowDialog with form as owner is modal, and only an OK result yields a path.
        var picked = dlg.ShowDialog(form) == WinForms.DialogResult.OK ? dlg.SelectedPath : null;
        Input.ReleaseAllKeys();     // the modal loop ate the key-up of this click
        return picked;
    }

    void PrefsImport()
    {
        Ui.Heading("Import (GLB, glTF, OBJ)");
        bool yUp = Settings.ImportYUp;
        if (ImGui.Checkbox("Y-up file to Z-up", ref yUp)) { Settings.ImportYUp = yUp; Settings.Save(); }
        float scale = Settings.ImportScale;
        ImGui.SetNextItemWidth(160);
        if (ImGui.DragFloat("Scale", ref scale, 0.01f, 0.001f, 1000f, "%.3f")) { Settings.ImportScale = scale; Settings.Save(); }
        float ang = Settings.ImportSmoothAngle;
        ImGui.SetNextItemWidth(160);
        if (ImGui.SliderFloat("Smooth angle", ref ang, 0f, 180f, "%.0f°")) { Settings.ImportSmoothAngle = ang; Settings.Save(); }
        bool merge = Settings.ImportMerge;
        if (ImGui.Checkbox("Merge all meshes into one object", ref merge)) { Settings.ImportMerge = merge; Settings.Save(); }
        Ui.TextDisabled("Scale 0.01 for files modelled in centimetres. GTA files (ydr, yft, ybn) are always imported as they are.");
    }

    void PrefsLibrary()
    {
        Ui.Heading("Solrotix texture library");
        // An unset folder shows DefaultFolder. The value is saved only when Enter is pressed, and
        // setting library to null makes EnsureLibrary load from the new folder.
        string lf = Settings.LibraryFolder ?? MaterialLibrary.DefaultFolder;
        ImGui.SetNextItemWidth(-90);
        if (ImGui.InputText("##plib", ref lf, 400, ImGuiInputTextFlags.EnterReturnsTrue))
        { Settings.LibraryFolder = lf; Settings.Save(); library = null; }
        ImGui.SameLine();
        if (ImGui.Button("Browse...", new System.Numerics.Vector2(-1, 0)))
        {
            using var dlg = new WinForms.FolderBrowserDialog { Description = "SolrotixTextureLibrary folder" };
            if (dlg.ShowDialog(form) == WinForms.DialogResult.OK)
            { Settings.LibraryFolder = dlg.SelectedPath; Settings.Save(); library = null; }
            Input.ReleaseAllKeys();
        }
        // EnsureLibrary is called every frame this section is shown. Either a loaded library or
        // its error text is shown below.
        EnsureLibrary();
        if (library != null) Ui.TextDisabled($"{library.Materials.Count:N0} materials loaded.");
        else Ui.TextColored(new System.Numerics.Vector4(1, 0.5f, .4f, 1), libraryError ?? "");

        ImGui.Separator();
        Ui.TextDisabled("Extra texture folders (searched for bare texture names)");
        if (ImGui.Button("Add texture folder..."))
        {
            using var dlg = new WinForms.FolderBrowserDialog();
            // Clearing the resolve cache makes names that were already resolved be looked up again
            // with the new folder. The folder list is not written to Settings here.
            if (dlg.ShowDialog(form) == WinForms.DialogResult.OK) { renderer.Textures.SearchFolders.Add(dlg.SelectedPath); renderer.Textures.ClearResolveCache(); }
            Input.ReleaseAllKeys();
        }
        TextureFolderList("##texfolders");

        ImGui.Separator();
        LibraryBuildPanel();
    }

    void TextureFolderList(string id)
    {
        var tf = renderer.Textures.SearchFolders;
        if (tf.Count == 0) return;
        Ui.TextDisabled($"{tf.Count} folder(s) searched");
        float rh = ImGui.GetTextLineHeightWithSpacing();
        // The list grows to at most six rows and then scrolls; with 10 folders and a row height of
        // 17 the box is 6 × 17 + 6 = 108 high.
        ImGui.BeginChild(id, new System.Numerics.Vector2(-1, MathF.Min(tf.Count, 6) * rh + 6), ImGuiChildFlags.Borders);
        foreach (var f in tf) Ui.TextDisabled(f);
        ImGui.EndChild();
    }

    void PrefsTripo()
    {
        Ui.Heading("Tripo");
        Ui.TextWrapped("The API key is stored encrypted for your Windows account. Set it or change it on the Tripo tab.");
        // The button switches the properties panel to that tab, shows the panel and closes
        // Preferences.
        if (ImGui.Button("Open the Tripo tab")) { propTab = PropTab.Tripo; ShowPanel = true; prefsOpen = false; }
        bool china = Settings.TripoChina;
        // The endpoint choice is saved as soon as it changes.
        if (ImGui.Checkbox("Use the China endpoint", ref china)) { Settings.TripoChina = china; Settings.Save(); }
    }

}
