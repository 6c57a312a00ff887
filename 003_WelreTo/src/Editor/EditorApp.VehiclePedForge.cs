/*
 * Draws the editor's Vehicle Forge and Ped Forge panels, their shared output and report widgets, a
 * 3D overlay that labels donor bones, and a background loader for the game files. Each panel is a
 * numbered workflow: load a donor from the game, fit the selected scene objects onto it, then
 * export. State passes between the steps through fields. LoadVehicleDonor sets vehicleDonor,
 * FindVehicleWheels sets vehicleWheels and vehicleWheelBoxes, FitVehicle moves them all, and
 * ExportVehicle uses the boxes to cut faces. The ped steps share pedBody in the same way. Each
 * export stores its result in forgeReport and forgeReportTab, which ForgeReportUi reads.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;
using ImGuiNET;
using WelreTo.Core;
using WelreTo.Core.Gta.Forge;
using WelreTo.Core.Gta.Game;
using WelreTo.Core.Mesh;
using WelreTo.Core.Scenes;
using WelreTo.Rendering;
using WelreTo.UI;

namespace WelreTo.Editor;

public sealed partial class EditorApp
{
    // ========== GTA bridge UI ==========

    void VehicleProps()
    {
        Ui.Header("Vehicle Forge");
        Ui.TextWrapped("Turn a 3D car into a FiveM vehicle: it takes the skeleton, wheels, " +
            "collision and handling of a game car.");
        // When ForgeNeedsGame returns true the panel stops here, so none of the controls below are
        // drawn.
        if (ForgeNeedsGame()) return;

        ImGui.SetNextItemWidth(-90);
        // Picking a suggestion writes vehicleDonorName, the same string the "Other" field edits,
        // so the text box shows the pick and can override it.
        if (ImGui.BeginCombo("Donor##2", vehicleDonorName))
        {
            foreach (var d in VehicleForge.Suggested)
                if (ImGui.Selectable(d, d == vehicleDonorName)) vehicleDonorName = d;
            ImGui.EndCombo();
        }
        ImGui.SetNextItemWidth(-90);
        ImGui.InputText("Other", ref vehicleDonorName, 32);
        Theme.Tip("Any game vehicle name (the spawn name): pick one about the size and type of your car.");
        // This only loads and shows the donor. Fitting also needs wheels found on the selection.
        if (ImGui.Button("1. Show the donor##2", new Vector2(-1, 0))) LoadVehicleDonor();
        TutRect("vf_donor");

        var sel = ForgeSelection();
        ImGui.Checkbox("My car faces +X / +Y", ref vehicleFrontPositive);
        Theme.Tip("Which end of your model is the front, along its length (untick if it comes out backwards).");
        // The button stays disabled while nothing is selected, because FindWheels would have no
        // meshes to search.
        ImGui.BeginDisabled(sel.Count == 0);
        if (ImGui.Button("2. Find my wheels", new Vector2(-1, 0))) FindVehicleWheels(sel);
        TutRect("vf_wheels");
        ImGui.EndDisabled();
        Theme.Tip("Looks for four separate round parts low in the model, one per corner.");
        // Each wheel key is shown from its seventh character on; the overlay labels them the same
        // way.
        if (vehicleWheels != null)
            Ui.TextDisabled("Wheels: " + string.Join("  ", vehicleWheels.Select(
                w => w.Key[6..] ?? "")));
        ImGui.Checkbox("Keep the proportions", ref vehicleKeepProportions);
        Theme.Tip("Off: stretched a little so your wheels land exactly on the donor's. On: same scale on every axis.");
        // FitVehicle dereferences both vehicleWheels and vehicleDonor with !, so the button stays
        // disabled until both exist.
        ImGui.BeginDisabled(vehicleWheels == null || vehicleDonor == null);
        if (ImGui.Button("3. Fit on the donor's wheels", new Vector2(-1, 0))) FitVehicle(sel);
        TutRect("vf_fit");
        ImGui.EndDisabled();

        ImGui.Separator();
        ImGui.Checkbox("Use the donor's wheels (they turn)", ref vehicleDonorWheels);
        Theme.Tip("Your wheels are left out of the body; the donor's steer and spin.");

        ImGui.SetNextItemWidth(-90);
        ImGui.InputText("Spawn name", ref vehicleName, 24);
        ImGui.SetNextItemWidth(-90);
        ImGui.InputText("Label", ref vehicleLabel, 40);

        // Export needs only a selection and a donor. If no wheel boxes were found, the body is
        // exported whole.
        var can = sel.Count > 0 && vehicleDonor != null;
        ImGui.BeginDisabled(!can);
        if (ImGui.Button("4. Make the vehicle", new Vector2(-1, 30))) ExportVehicle(sel);
        TutRect("vf_make");
        ImGui.EndDisabled();
        Theme.Tip("Writes name.yft (+ _hi), the donor's textures, vehicles / handling / carvariations " +
            "metas cloned from the donor, fxmanifest and a /spawn command.");

        ForgeOutputUi();
        ForgeReportUi();
    }

    void LoadVehicleDonor()
    {
        // On failure the donor is cleared, which keeps steps 3 and 4 disabled and skips importing
        // the ghost.
        try { vehicleDonor = VehicleForge.LoadDonor(game!, vehicleDonorName); }
        catch (Exception x) { SetStatus(x.Message); vehicleDonor = null; return; }
        ImportDonorGhost(vehicleDonor.Name);
        FrameAll();
        SetStatus($"{vehicleDonor.Name}: {vehicleDonor.Bones.Count} bones, " +
            $"{vehicleDonor.Wheels.Count} wheels. Select your car, then Find my wheels.");
    }

    /// <summary>
    /// Takes the world-space bounds of every selected vertex and returns 0 (X) when the X extent is
    /// at least the Y extent, else 1 (Y). Example: extents of 4.5 on X and 1.8 on Y give 0. A tie
    /// also goes to X.
    /// </summary>
    int VehicleLengthAxis(List<SceneObject> sel)
    {
        var (mn, mx) = Bounds(sel.SelectMany(o => o.Mesh.Verts.Select(
            v => Vector3.Transform(v, o.World))));
        return mx.X - mn.X >= mx.Y - mn.Y ? 0 : 1;
    }
    void FindVehicleWheels(List<SceneObject> sel)
    {
        // The axis is recomputed from the current world positions, so rotating the model between
        // steps changes it.
        int axis = VehicleLengthAxis(sel);
        // Each mesh is passed with its world matrix. The out argument replaces vehicleWheelBoxes
        // on every call, and a null result means four separate wheels were not found.
        vehicleWheels = VehicleForge.FindWheels(
            sel.Select(o => (o.Mesh, o.World)).ToList(), axis, vehicleFrontPositive, out vehicleWheelBoxes);
        SetStatus(vehicleWheels == null
            ? "Could not find four separate wheels: split them from the body (Separate, P) and try again."
            : "Four wheels found. Fit on the donor's wheels next.");
    }
    void FitVehicle(List<SceneObject> sel)
    {
        int axis = VehicleLengthAxis(sel);
        try
        {
            var fit = VehicleForge.Fit(vehicleWheels!, axis, vehicleFrontPositive,
                vehicleDonor!, vehicleKeepProportions);
            // The fit matrix is applied to every selected object under the given label.
            ApplyWorld(sel, fit, "Fit on the donor car");
            // The wheel centres are moved with the same matrix so they stay on the moved mesh.
            // Otherwise the overlay and the export cut would use the old positions.
            vehicleWheels = vehicleWheels!.ToDictionary(k => k.Key, k => Vector3.Transform(k.Value, fit));
            // Bounds re-sorts the two transformed corners into min and max. A fit that mirrors an
            // axis would otherwise leave lo above hi on that axis.
            vehicleWheelBoxes = vehicleWheelBoxes?.Select(b => Bounds(new[] {
                Vector3.Transform(b.lo, fit), Vector3.Transform(b.hi, fit) })).ToList();
            // The fitted model's front end is the donor's: keep its own orientation for the
            // remaining moves.
            vehicleFrontPositive = true;
            SetStatus($"Fitted on {vehicleDonor!.Name}'s wheels.");
        }
        catch (Exception x) { SetStatus(x.Message); }
    }
    void ExportVehicle(List<SceneObject> sel)
    {
        // Paint is baked before any mesh is cloned, so the clones and exported meshes carry it.
        BakeAllPaint();
        // Hide the wheels from the body (every piece the finder cut): the donor's wheels
        // turn with the steering, so baking yours in too would duplicate them.
        var use = new List<(SceneObject Model, Matrix4x4 World)>();
        var wheelsOut = new List<SceneObject>();
        foreach (var o in sel)
        {
            var model = o;
            // Faces are cut only when the donor's wheels are used and wheel boxes exist; otherwise
            // the original object is exported unchanged.
            if (vehicleDonorWheels && vehicleWheelBoxes != null)
            {
                // Only this model's own mesh is cut (a clone of it): faces whose centre, in
                // world space, falls inside a wheel box are removed, and the rest kept whole.
                var m = o.Mesh.Clone();
                var w = o.World;
                var kept = new List<Face>();
                foreach (var f in m.Faces)
                {
                    // The face centre is the mean of its corners in world space. Example: a
                    // triangle with corners at x = 0, 1 and 2 has its centre at x = 1.
                    var c = f.V.Aggregate(Vector3.Zero, (a, v) => a + Vector3.Transform(m.Verts[v], w)) / f.V.Length;
                    // A face is dropped when its centre lies inside any wheel box grown by 0.02 on
                    // each side. A face that straddles a box edge with its centre outside stays
                    // whole.
                    if (!vehicleWheelBoxes.Any(b =>
                        c.X >= b.lo.X - 0.02f && c.X <= b.hi.X + 0.02f &&
                        c.Y >= b.lo.Y - 0.02f && c.Y <= b.hi.Y + 0.02f &&
                        c.Z >= b.lo.Z - 0.02f && c.Z <= b.hi.Z + 0.02f)) kept.Add(f);
                }
                m.Faces.Clear();
                m.Faces.AddRange(kept);
                // The cut mesh goes into a new object made by o.Clone, so the scene object itself
                // keeps all its faces.
                model = o.Clone(m);
                wheelsOut.Add(model);
            }
            use.Add((model, model.World));
        }
        var options = new VehicleForge.Options { Name = vehicleName, Label = vehicleLabel };
        // The tab is recorded with the report so ForgeReportUi shows it only on the Vehicle tab.
        forgeReportTab = PropTab.Vehicle;
        forgeReport = VehicleForge.Export(game!, vehicleDonor!, Scene, use, options,
            ForgeOutputFolder(), LoadImageRgba, renderer.Textures.SearchFolders.ToList());
        SetStatus(forgeReport.Ok ? "Vehicle written to " + forgeReport.Folder
            : "Vehicle: " + string.Join(" | ", forgeReport.Errors));
    }

    // ---------- Ped ----------
    void PedProps()
    {
        Ui.Header("Ped Forge");
        Ui.TextWrapped("Turn any character or animal into a FiveM ped: it takes the skeleton, " +
            "ragdoll and animations of a game ped, and is skinned on it automatically.");
        if (ForgeNeedsGame()) return;

        var names = PedForge.Donors.Select(d => d.Label).ToArray();
        ImGui.SetNextItemWidth(-90);
        // Changing the donor clears pedBody, which disables Fit until the new donor is shown and
        // makes ExportPed pass null.
        if (ImGui.Combo("Donor##ped", ref pedDonor, names, names.Length)) pedBody = null;
        if (ImGui.Button("1. Show the donor##ped", new Vector2(-1, 0))) LoadPedDonor();
        TutRect("pf_donor");
        Theme.Tip("Brings the game ped in as an orange ghost at the origin (its body in the bind " +
            "pose, with its main bones).");

        var sel = ForgeSelection();
        ImGui.BeginDisabled(pedBody == null || sel.Count == 0);
        if (ImGui.Button("2. Fit my model on it##ped", new Vector2(-1, 0))) FitPed(sel);
        TutRect("pf_fit");
        ImGui.EndDisabled();
        Theme.Tip("Same height as the donor, feet on its feet, centred. Then pose-match by hand: " +
            "arms, legs and head over the donor's (the weights come from the nearest point of its " +
            "body).");

        ImGui.Separator();
        ImGui.SetNextItemWidth(-90);
        ImGui.InputText("Name##ped", ref pedName, 32);
        ImGui.BeginDisabled(sel.Count == 0);
        if (ImGui.Button("3. Make the ped", new Vector2(-1, 30))) ExportPed(sel);
        TutRect("pf_make");
        ImGui.EndDisabled();
        Theme.Tip("Writes name.ydd (your model, skinned), .ytd (its texture), .ymt (variations), " +
            ".yft (the donor's skeleton and ragdoll), peds.meta cloned from the donor, fxmanifest " +
            "and a /name command to become the ped.");

        ForgeOutputUi();
        ForgeReportUi();
    }

    void LoadPedDonor()
    {
        var d = PedForge.Donors[pedDonor];
        try { pedBody = PedForge.LoadDonor(game!, d.Model); }
        catch (Exception x) { SetStatus(x.Message); pedBody = null; return; }
        // Earlier objects in the forge folder are removed first, so only one ghost exists at a
        // time. The folder is created if it is missing.
        Scene.Objects.RemoveAll(o => o.Folder == ForgeFolder);
        if (!Scene.Folders.Contains(ForgeFolder)) Scene.Folders.Add(ForgeFolder);
        var ghost = Scene.Add(d.Model, PedForge.GhostMesh(pedBody), Vector3.Zero);
        ghost.Folder = ForgeFolder;
        // The ghost is frozen, tagged as the ped donor and drawn with an orange wire.
        ghost.Frozen = true;
        ghost.Gta.Role = GtaRole.PedDonor;
        ghost.WireColour = new Vector3(1, 0.55f, 0.15f);
        // The selection is cleared and SelectionChanged is called, so the panel's selection starts
        // empty after loading.
        Selected.Clear();
        SelectionChanged();
        FrameAll();
        SetStatus($"{d.Label}: {pedBody.BoneCount} bones, {pedBody.Points.Count:N0} body points. " +
            "Select your model, then Fit.");
    }
    void FitPed(List<SceneObject> sel)
    {
        // Every selected vertex, in world space, goes to PedForge.Fit, and the one matrix it
        // returns is applied to the whole selection.
        var pts = sel.SelectMany(o => o.Mesh.Verts.Select(v => Vector3.Transform(v, o.World))).ToList();
        ApplyWorld(sel, PedForge.Fit(pts, pedBody!), "Fit on the donor ped");
        SetStatus($"Fitted on {pedBody!.Model}. Line up the arms and legs with the donor's.");
    }
    void ExportPed(List<SceneObject> sel)
    {
        BakeAllPaint();
        var options = new PedForge.Options { Donor = PedForge.Donors[pedDonor], Name = pedName };
        forgeReportTab = PropTab.Ped;
        forgeReport = PedForge.Export(game!, Scene, sel, options, ForgeOutputFolder(), LoadImageRgba,
            renderer.Textures.SearchFolders.ToList(),
            pedBody?.Model == options.Donor.Model ? pedBody : null);
        SetStatus(forgeReport.Ok ? "Ped written to " + forgeReport.Folder
            : "Ped: " + string.Join(" | ", forgeReport.Errors));
    }

    // ---------- shared forge UI ----------
    void ForgeOutputUi()
    {
        // The current folder is edited in a local copy, with up to 400 characters, and written
        // back to forgeOut every frame.
        var o = ForgeOutputFolder();
        ImGui.SetNextItemWidth(-90); ImGui.InputText("Output", ref o, 400); forgeOut = o;
        Theme.Tip("Where the resource folder is written (your FiveM server's resources folder).");
    }
    void ForgeReportUi()
    {
        // Nothing is drawn before the first export, or when the report belongs to another tab.
        if (forgeReport == null || forgeReportTab != propTab) return;
        ImGui.Separator();
        // Errors are drawn in red, warnings in amber and info lines in the default colour.
        foreach (var e in forgeReport.Errors)
        { ImGui.PushStyleColor(ImGuiCol.Text, new Vector4(1, 0.4f, 0.35f, 1)); Ui.TextWrapped(e); ImGui.PopStyleColor(); }
        foreach (var w in forgeReport.Warnings)
        { ImGui.PushStyleColor(ImGuiCol.Text, new Vector4(1, 0.8f, 0.3f, 1)); Ui.TextWrapped(w); ImGui.PopStyleColor(); }
        foreach (var i in forgeReport.Info) Ui.TextWrapped(i);
        // The button appears only when the written folder exists. Any exception from starting
        // explorer is ignored.
        if (forgeReport.Folder != null && Directory.Exists(forgeReport.Folder) &&
            ImGui.Button("Open the folder", new Vector2(-1, 0)))
            try { Process.Start("explorer.exe", forgeReport.Folder); } catch { }
    }

    /// <summary>The bones worth seeing for a ped, vehicle or weapon donor, labelled on the 3D view.</summary>
    void ForgeOverlay(ImDrawListPtr dl, Viewport vp)
    {
        // The overlay is drawn only on the ped, vehicle and weapon tabs, and never in map mode.
        if (propTab is not (PropTab.Ped or PropTab.Vehicle or PropTab.Weapon) || MapMode) return;
        // Projects a world point to the screen and, when CageScreen succeeds, draws a 4-pixel dot
        // with the name 6 pixels right and 7 up.
        void Bet(Vector3 p, uint col, string name)
        {
            if (!CageScreen(vp, p, out var s)) return;
            dl.AddCircleFilled(s, 4f, col); dl.AddText(s + new Vector2(6, -7), col, name);
        }
        if (propTab == PropTab.Weapon)
        {
            if (weaponBones != null)
                foreach (var b in weaponBones) Bet(b.Position, 0xFF40A0FF, b.Name);
            if (weaponMuzzle is { } m) Bet(m, 0xFF30E0FF, "muzzle (yours)");
        }
        else if (propTab == PropTab.Ped)
        {
            // Only bones whose names contain Head, Hand, Foot or Pelvis (case-sensitive) are
            // labelled, so the view stays readable.
            if (pedBody != null)
                foreach (var b in pedBody.Bones.Where(b => b.Name != null &&
                    (b.Name.Contains("Head") || b.Name.Contains("Hand") ||
                     b.Name.Contains("Foot") || b.Name.Contains("Pelvis"))))
                    Bet(b.Position, 0xFF40A0FF, b.Name);
        }
        else
        {
            if (vehicleDonor != null)
                foreach (var w in vehicleDonor.Wheels) Bet(w.Value, 0xFF40A0FF, w.Key);
            // The donor's wheels and the user's wheels use different colours, and the user's are
            // marked "(yours)".
            if (vehicleWheels != null)
                foreach (var w in vehicleWheels) Bet(w.Value, 0xFF60E060, w.Key[6..] + " (yours)");
        }
    }

    // ========== from the game ==========

    static string GameExtractDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Landenor", "GameFiles");

    /// <summary>Opens the game-changer (also reachable from the File menu).</summary>
    public void OpenGameBrowser() { gameOpen = true; }

    void StartGameLoad(string folder)
    {
        // The previous error is cleared before the new load starts.
        gameError = null;
        var f = folder;
        gameTask = Task.Run(() =>
        {
            try
            {
                // The progress callback writes gameStatus from the worker thread. The saved key is
                // passed in, and the current key is then stored and saved for the next load.
                var gf = GameFiles.Open(f, s => gameStatus = s, Settings.GtaKey);
                Settings.GtaKey = GameFiles.CurrentKey;
                Settings.Save();
                // game is set only after GameFiles.Open succeeds. On an exception only gameError
                // is set and the previous game stays.
                game = gf;
                gameStatus = $"{gf.Models.Count:N0} models";
            }
            catch (Exception x) { gameError = x.Message; }
        });
    }
}
