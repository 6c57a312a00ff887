/*
 * Four iterator methods script filmed tutorials: three for the weapon, ped and vehicle forges and
 * one for map mode. Each method resets the editor, waits for the game files, sets the viewport and
 * the forge fields, then yields waits, captions, simulated clicks and camera moves between
 * StartFilm and EndFilm. A caller advances each method by enumerating it and acting on the yielded
 * values, so every shot happens in the order written. Fields such as game, forgeReport, propTab
 * and Maximized are shared with the rest of the editor, and the methods restore some of them at
 * the end.
 */
using System.IO;
using System.Linq;
using WelreTo.Core.Scenes;
using Vector4 = System.Numerics.Vector4;
using Quaternion = System.Numerics.Quaternion;
using Vector3 = System.Numerics.Vector3;
using WelreTo.Rendering;
using WelreTo.Core;
using WelreTo.Core.Gta.Forge;
using WelreTo.Core.Gta.Game;
using WelreTo.Core.Gta.Map;
using WelreTo.Core.Mesh;
using WelreTo.Core.Gta;

namespace WelreTo.Editor;

public sealed partial class EditorApp : IDisposable, WelreTo.Core.Addons.IAddonHost
{
    /// <summary>Films the Weapon Forge tutorial.</summary>
    IEnumerable<object?> TutWeaponForge()
    {
        // ForgeGame is itself an iterator, so its items are passed on to the caller, which does
        // the waiting while the game files load.
        Fresh();
        foreach (var g in ForgeGame()) yield return g;
        // If game is still null once ForgeGame ends, a failed expectation is recorded and the film
        // stops before StartFilm, so no later step runs without game files.
        if (game == null) { Expect(false, "game files"); yield break; }

        Maximized = true;
        ShowPanel = true;
        propTab = PropTab.Weapon;
        var vp = Viewports[ActiveViewport];
        vp.Camera.Ortho = false;
        vp.Shading = ShadingMode.Realistic;
        // Output goes to the film's own path, and the nullable forge fields are cleared so bones,
        // muzzle or a report from an earlier run don't carry into this build.
        forgeOut = StPath("forge_film");
        weaponDonor = 7;
        weaponName = "solrotix_rifle";
        weaponReplace = false;
        weaponBones = null;
        weaponMuzzle = null;
        forgeReport = null;

        // The audience's new rifle
        var mine = ImportAsMine("w_ar_assaultrifle", new Vector3(0.2f, 0.7f, 0.25f), 90f, "my_rifle");
        // The box's corners surround the point where the rifle was imported, (0.2, 0.7, 0.25), so
        // the first shot shows the model.
        vp.Camera.Frame(new Vector3(-0.6f, -0.5f, -0.2f), new Vector3(0.8f, 1.2f, 0.6f));

        // Every helper here (StartFilm, Say, ClickAt, CamTo, EndFilm) is an iterator, and each
        // one's items are forwarded with foreach so its steps run in order before the next line.
        foreach (var f in StartFilm("11_weapon_forge", 5))
            yield return f;
        foreach (var f in Say("Weapon Forge", "Any 3D model becomes a GTA weapon", 70))
            yield return f;
        foreach (var f in Say("1. Pick a game weapon as donor", "It comes in as an orange ghost, with its bones: grip, muzzle, attachments", 45))
            yield return f;
        // The click target is looked up by the key "wf_donor" rather than given as fixed
        // coordinates, so it follows that control wherever the layout puts it.
        foreach (var f in ClickAt(TutCentre("wf_donor"), false, 35))
            yield return f;
        yield return Frames(20);

        // The camera is reframed on the same box after the donor click, so the next shot starts
        // from a known view.
        vp.Camera.Frame(new Vector3(-0.6f, -0.5f, -0.2f), new Vector3(0.8f, 1.2f, 0.6f));
        yield return Frames(40);
        foreach (var f in Say("2. Select your model and Fit", "The barrel goes on the muzzle, same length, centred", 45)) yield return f;
        // The caption's step needs the model selected before Fit is clicked, so the selection is
        // made here, between the caption and the click.
        SelectOnly(mine.ToArray());
        yield return Frames(20);
        foreach (var f in ClickAt(TutCentre("wf_fit"), false, 35)) yield return f;
        yield return Frames(30);

        foreach (var f in CamTo(vp, new Vector3(0.1f, 0, 0.05f), 1.1f, vp.Camera.Yaw + 0.5f, 0.25f, 50)) yield return f;
        // Orbit is called 70 times at 1.5 each, one frame apart, a total turn of 105 in Orbit's
        // units.
        for (int i = 0; i < 70; i++) { vp.Camera.Orbit(1.5f, 0); yield return Frames(1); }

        foreach (var f in Say("3. Make the weapon", "Add-on: metas cloned from the donor, fxmanifest and /give command. Or replace the game's one", 45)) yield return f;
        foreach (var f in ClickAt(TutCentre("wf_make"), false, 35)) yield return f;
        yield return Frames(90);
        foreach (var f in Say("ensure the resource, /give_solrotix_rifle in game", null, 60)) yield return f;
        foreach (var f in EndFilm()) yield return f;
        // Cleanup runs only if enumeration reaches this point: forge-folder objects are removed,
        // the window is restored and the Object tab is shown again.
        Scene.Objects.RemoveAll(o => o.Folder == ForgeFolder);
        Maximized = false;
        propTab = PropTab.Object;
    }

    /// <summary>Films the Ped Forge tutorial.</summary>
    IEnumerable<object?> TutPedForge()
    {
        Fresh();
        foreach (var g in ForgeGame()) yield return g;
        if (game == null) { Expect(false, "game files"); yield break; }

        // A missing variable becomes "", and File.Exists returns false for it, so the film stops
        // with a failed expectation instead of importing nothing.
        string fbx = Environment.GetEnvironmentVariable("LANDENOR_PED_FBX") ?? "";
        if (!System.IO.File.Exists(fbx)) { Expect(false, "LANDENOR_PED_FBX not set"); yield break; }

        Maximized = true;
        ShowPanel = true;
        propTab = PropTab.Ped;
        var vp = Viewports[ActiveViewport];
        vp.Camera.Ortho = false;
        vp.Shading = ShadingMode.Realistic;
        forgeOut = StPath("forge_film");
        pedName = "solrotix_character";
        forgeReport = null;
        pedBody = null;
        pedDonor = 3;
        // The donor is loaded right after pedDonor is set, and five frames pass before the camera
        // is framed on it.
        LoadPedDonor();
        yield return Frames(5);
        vp.Camera.Frame(new Vector3(-1.6f, -1.6f, -1.1f), new Vector3(1.6f, 1.6f, 1.2f));
        foreach (var f in StartFilm("24_ped_forge", 6)) yield return f;
        foreach (var f in Say("Ped Forge", "Any character or animal becomes a FiveM ped", 70)) yield return f;
        foreach (var f in Say("Animals too", "Deer, boar, cow, dogs, cat, chimp... their skeleton, ragdoll and animations", 45)) yield return f;
        for (int i = 0; i < 90; i++) { vp.Camera.Orbit(2f, 0); yield return Frames(1); }

        // Their model out, their own in (the pack's file), standing beside the donor
        pedDonor = 0;
        Scene.Objects.RemoveAll(o => o.Folder == ForgeFolder);
        pedBody = null;
        var mine = ImportFile(fbx, new Vector3(1.9f, 0.6f, 0f), null, null);
        // The import report is closed so it doesn't cover the film.
        importReportOpen = false;
        // Only objects with faces are kept, so parts without geometry that come from the import
        // are neither renamed nor selected for the Fit.
        mine = mine.Where(o => o.Mesh.Faces.Count > 0).ToList();
        foreach (var o in mine) o.Name = "my_character";
        vp.Camera.Frame(new Vector3(-1.2f, -1.4f, -1.1f), new Vector3(3.2f, 2f, 1.1f));
        yield return Frames(10);
        foreach (var f in Say("Your character, from any app", ".fbx, .glb, .obj: T-pose or A-pose", 45)) yield return f;
        yield return Frames(30);

        foreach (var f in Say("1. Pick a game ped as donor", "It comes in as an orange ghost with its bones", 45)) yield return f;
        foreach (var f in ClickAt(TutCentre("pf_donor"), false, 35)) yield return f;
        yield return Frames(15);

        vp.Camera.Frame(new Vector3(-1.2f, -1.4f, -1.1f), new Vector3(3.2f, 2f, 1.1f));
        yield return Frames(40);
        foreach (var f in Say("2. Select your character and Fit", "Same height, feet on the donor's feet", 45)) yield return f;
        SelectOnly(mine.ToArray());
        yield return Frames(20);
        foreach (var f in ClickAt(TutCentre("pf_fit"), false, 35)) yield return f;
        yield return Frames(30);

        foreach (var f in CamTo(vp, Vector3.Zero, 3.6f, vp.Camera.Yaw + 0.4f, 0.15f, 50)) yield return f;
        for (int i = 0; i < 80; i++) { vp.Camera.Orbit(1.5f, 0); yield return Frames(1); }

        foreach (var f in Say("3. Make the ped", "Skinned automatically: T-pose arms brought to the game's pose", 45)) yield return f;
        foreach (var f in ClickAt(TutCentre("pf_make"), false, 35)) yield return f;
        yield return Frames(40);

        // What the build wrote: its own .ydd loaded back
        var ydd = forgeReport?.Folder is { } fold ? Path.Combine(fold, "stream", "solrotix_character.ydd") : null;
        // The read-back runs only when the report names a folder and
        // folder/stream/solrotix_character.ydd exists. Otherwise the film goes straight to the
        // check below.
        if (ydd != null && File.Exists(ydd))
        {
            // The built file is copied, overwriting any earlier copy, into a separate folder and
            // imported from there, so the read-back never opens the build output itself.
            var built = StPath("forge_film_readback");
            System.IO.Directory.CreateDirectory(built);
            var copy = Path.Combine(built, "solrotix_character.ydd");
            File.Copy(ydd, copy, true);
            // The source model is hidden, so the shot shows only the read-back ped, placed at
            // (1.2, 0, 0).
            foreach (var o in mine) o.Hidden = true;
            ImportFile(copy, new Vector3(1.2f, 0, 0), null, null);
            importReportOpen = false;
            // Clearing the selection and then calling SelectionChanged keeps the panels in step
            // with the empty selection.
            Selected.Clear();
            SelectionChanged();
            vp.Camera.Frame(new Vector3(-1.2f, -1.2f, -1.1f), new Vector3(2.4f, 1.2f, 1.1f));
            yield return Frames(10);
            foreach (var f in Say("Your ped, on the game's skeleton", ".ydd .ytd .ymt .yft, peds metadata, fxmanifest, /solrotix_character", 45)) yield return f;
            for (int i = 0; i < 90; i++) { vp.Camera.Orbit(1.2f, 0); yield return Frames(1); }
        }
        // The check runs whether or not the read-back happened. A null report makes Ok not true
        // and gives an empty error list, so the expectation fails with no details.
        Expect(forgeReport?.Ok == true, "film: ped made " + string.Join(" | ", forgeReport?.Errors ?? new List<string>()));

        foreach (var f in Say("ensure the resource, /solrotix_character in game", null, 60)) yield return f;
        foreach (var f in EndFilm()) yield return f;
        Scene.Objects.RemoveAll(o => o.Folder == ForgeFolder);
        Maximized = false;
        propTab = PropTab.Object;
    }

    /// <summary>Films the Vehicle Forge tutorial.</summary>
    IEnumerable<object?> TutVehicleForge()
    {
        Fresh();
        foreach (var g in ForgeGame()) yield return g;
        if (game == null) { Expect(false, "game files"); yield break; }

        Maximized = true;
        ShowPanel = true;
        propTab = PropTab.Vehicle;
        var vp = Viewports[ActiveViewport];
        vp.Camera.Ortho = false;
        vp.Shading = ShadingMode.Realistic;
        forgeOut = StPath("forge_film");
        vehicleDonorName = "sultan2";
        vehicleName = "solrotix_comet";
        vehicleLabel = "Solrotix Comet";
        vehicleFrontPositive = true;
        vehicleDonorWheels = true;
        vehicleDonor = null;
        vehicleWheels = null;
        forgeReport = null;

        // The small car becomes the audience's own
        var at = new Vector3(0, 5.5f, 0);
        var mine = ImportAsMine("comet2", at, -90f, "my_car");
        // The same model is loaded as donor data only to read its wheel positions. The ! is
        // justified by the null check on game above.
        var donor = VehicleForge.LoadDonor(game!, "comet2");
        // A -90° turn about Z, the same angle the car was imported with, maps donor-space wheel
        // positions onto the imported car.
        var rot = Quaternion.CreateFromAxisAngle(Vector3.UnitZ, -MathF.PI / 2);
        // Only the four corner wheel keys are used, and each entry is deconstructed into its name
        // and its position.
        foreach (var (wheel, p) in donor.Wheels.Where(w => w.Key is "wheel_lf" or "wheel_rf" or "wheel_lr" or "wheel_rr"))
        {
            // The height is the wheel centre's rise above the donor's lowest point, floored at
            // 0.25. For example, p.Z 0.35 and Min.Z -0.05 give 0.4, while a rise of 0.1 gives
            // 0.25.
            float h = Math.Max(0.25f, p.Z - donor.Min.Z);
            var shape = Scene.Add("my_" + wheel, Primitives.Cylinder(h, 0.24f, 20), Vector3.Zero, GtaObjectType.Props);
            shape.Name = "my_" + wheel;
            // The wheel's world centre is the car origin plus the rotated donor position. For
            // example, p (1, 0, 0) turns to (0, -1, 0), giving (0, 4.5, 0).
            var at2 = at + Vector3.Transform(p, rot);
            var spin = Vector3.Transform(Vector3.UnitX, rot);
            // spin is the car's X axis after the turn. Crossing Z with it gives a horizontal axis,
            // and the shape is turned a quarter turn about that axis. With spin (0, -1, 0), the
            // axis is (1, 0, 0).
            shape.Rotation = Quaternion.CreateFromAxisAngle(Vector3.Normalize(Vector3.Cross(Vector3.UnitZ, spin)), MathF.PI / 2);
            var (lo, hi) = shape.WorldBounds();
            // The bounds are taken while Position is still zero, so their centre is the geometry's
            // own offset. Subtracting it puts the geometry's centre exactly on at2.
            shape.Position = at2 - (lo + hi) * 0.5f;
            shape.Touch();
            mine.Add(shape);
        }
        vp.Camera.Frame(new Vector3(-3, -3, 0), new Vector3(3, 8, 2));

        foreach (var f in StartFilm("12_vehicle_forge", 6))
            yield return f;
        foreach (var f in Say("Vehicle Forge", "Any car model becomes a FiveM vehicle", 70))
            yield return f;
        foreach (var f in Say("1. Pick a game car as donor", "Its skeleton, wheels, collision and handling will carry your body", 45))
            yield return f;
        foreach (var f in ClickAt(TutCentre("vf_donor"), false, 35))
            yield return f;
        yield return Frames(15);

        vp.Camera.Frame(new Vector3(-3, -3, 0), new Vector3(3, 8, 2));
        yield return Frames(40);
        foreach (var f in Say("2. Select your car: Find my wheels", "Four round parts, one per corner", 45)) yield return f;
        SelectOnly(mine.ToArray());
        // The axis flag is set again right before Find my wheels is clicked.
        vehicleFrontPositive = true;
        yield return Frames(15);
        foreach (var f in ClickAt(TutCentre("vf_wheels"), false, 35)) yield return f;
        yield return Frames(50);

        // Fit on the donor's wheels
        foreach (var f in Say("3. Fit on the donor's wheels", "Turned, scaled and placed: your wheels on the donor's", 45)) yield return f;
        foreach (var f in ClickAt(TutCentre("vf_fit"), false, 35)) yield return f;
        yield return Frames(30);
        // Forge-folder objects are hidden, so the orbit shows only the fitted car.
        foreach (var o in Scene.Objects.Where(o => o.Folder == ForgeFolder)) o.Hidden = true;
        foreach (var f in CamTo(vp, new Vector3(0, 0, 0.7f), 7, vp.Camera.Yaw + 0.6f, 0.3f, 50)) yield return f;
        for (int i = 0; i < 80; i++) { vp.Camera.Orbit(1.5f, 0); yield return Frames(1); }

        foreach (var f in Say("4. Make the vehicle", ".yft on the donor's skeleton, textures, vehicles / handling / carvariations metas, /spawn command", 45)) yield return f;
        foreach (var f in ClickAt(TutCentre("vf_make"), false, 35)) yield return f;
        yield return Frames(90);
        foreach (var f in Say("ensure the resource, /spawn_solrotix_comet in game", null, 60)) yield return f;
        foreach (var f in EndFilm()) yield return f;
        Scene.Objects.RemoveAll(o => o.Folder == ForgeFolder);
        Maximized = false;
        propTab = PropTab.Object;
    }

    /// <summary>Films the map mode tutorial.</summary>
    IEnumerable<object?> TutMap()
    {
        // The game folder comes from the first self-test argument, or "" when there is none.
        string gta = SelfTestArgs.ElementAtOrDefault(0) ?? "";
        Fresh();
        SetMapMode(true);
        ClearMapBuild();
        if (game == null && !string.IsNullOrEmpty(gta))
        {
            Settings.GtaFolder = gta;
            // A load starts only when none is running or the last one has finished, so two loads
            // never run at once.
            if (gameTask == null || gameTask.IsCompleted) StartGameLoad(gta);
        }

        // The game files and the world index
        yield return Until(() => game != null || gameError != null, 400);
        // The first wait also ends on gameError, so a failed load doesn't use up the whole wait.
        // If world is still null after its own wait, map mode is switched off before the film
        // stops.
        yield return Until(() => world != null, 600);
        if (world == null) { Expect(false, "map index"); SetMapMode(false); yield break; }
        Maximized = true;
        var vp = Viewports[ActiveViewport];
        var cam = vp.Camera;
        MapStream = true;
        cam.Target = new Vector3(-300f, 900f, 0); cam.Distance = 6500f; cam.Pitch = 1.05f;
        // The overview shot starts only after the map has settled and no archetype loads remain,
        // or after 300.
        yield return Until(() => MapSettled() && archLoading == 0, 300);
        yield return Frames(30);
        foreach (var f in StartFilm("07_map_mode", 5)) yield return f;
        foreach (var f in Say("MAP mode: the whole GTA V map", "Far models (LOD / SLOD) like the game, light and fast", 70)) yield return f;

        // The far ring
        for (int i = 0; i < 60; i++) { cam.Orbit(2f, 0); yield return Frames(1); }
        foreach (var f in Say("Levels of detail: one checkbox each", "World panel > Levels of detail", 45)) yield return f;
        // Level 2 is switched off for 40 frames and then back on, showing the checkbox's effect.
        SetMapLevel(2, false);
        yield return Frames(40);
        SetMapLevel(2, true);
        yield return Frames(30);

        // The near ring
        foreach (var f in Say("Zoom in: the real models (HD) load around the camera", "They go again when you zoom out", 45)) yield return f;
        var target = new Vector3(195, -934, 30);
        // The loop runs 91 steps, so k reaches exactly 1. Distance falls as 6500 × 0.04^k: 6500 at
        // k 0, 1300 at k 0.5 and 260 at k 1. Pitch goes from 1.05 to 0.65.
        for (int i = 0; i <= 90; i++)
        {
            float k = Ease(i / 90f);
            cam.Target = Vector3.Lerp(new Vector3(-300, 900, 0), target, k);
            cam.Distance = 6500f * MathF.Pow(0.04f, k);
            cam.Pitch = 1.05f - 0.4f * k;
            yield return Frames(1);
        }
        // The orbit waits for the stream queue to empty and for no load task to remain, for at
        // most 60.
        yield return Until(() => mapStreamQueue.Count == 0 && mapLoadTask == null, 60);
        for (int i = 0; i < 90; i++) { cam.Orbit(1.5f, 0); yield return Frames(1); }

        // A prop placed by hand (Place props panel)
        foreach (var f in Say("Place props: they stick to the surfaces", "Place props panel, click to drop, wheel to turn", 45)) yield return f;
        StartPlacement("prop_bench_01a");
        // The mouse moves only once the bench's archetype slot reaches state 2 or above, or after
        // 60.
        yield return Until(() => archSlots.TryGetValue(MapDocument.Hash("prop_bench_01a"), out var s) && s.State >= 2, 60);
        // The drop point is the viewport's horizontal centre, 55% of the way down.
        var centre = new System.Numerics.Vector2(vp.X + vp.W * 0.5f, vp.Y + vp.H * 0.55f);
        // The pointer starts 150 pixels left of the drop point and glides in before the click.
        foreach (var f in MouseTo(centre - new System.Numerics.Vector2(150, 0), 20, 0)) yield return f;
        foreach (var f in MouseTo(centre, 50, 0)) yield return f;
        foreach (var f in ClickAt(centre, false, 5)) yield return f;
        // Placement ends right after the click, so only one bench is dropped.
        EndPlacement();
        yield return Frames(30);

        // The export: a folder the game can ensure
        foreach (var f in Say("SAVE MAP RESOURCE writes a FiveM resource", "Changed .ymap / .ytyp + fxmanifest, ready to ensure", 45)) yield return f;
        yield return Frames(40);
        foreach (var f in EndFilm()) yield return f;
        // Map mode and the window are restored. The properties tab is not touched here, unlike the
        // forge films.
        SetMapMode(false);
        Maximized = false;
    }
}
