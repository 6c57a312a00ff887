/*
 * Runs a scripted map-texture diagnostic and draws the Weapon Forge props tab. OpenMapTexDiag is
 * an iterator: it loads the game if needed, turns on the map engine, places the camera, clicks the
 * viewport centre to open a map document, then at three checkpoints logs object, material,
 * texture-cache and streaming-slot counts for every map document. The forge runs in three user
 * steps: LoadWeaponDonor fills weaponBones and imports the donor as a frozen ghost in ForgeFolder,
 * FitWeapon moves the selection onto that ghost and sets weaponMuzzle, and ExportWeapon writes the
 * files into forgeReport. Changing the donor clears weaponBones and weaponMuzzle, so Fit stays
 * disabled until the donor is shown again.
 */
using System.Linq;
using System.Numerics;
using System.Windows.Forms;
using ImGuiNET;
using WelreTo.Core.Addons;
using WelreTo.Core.Mesh;
using WelreTo.Core.Scenes;
using WelreTo.UI;
using WelreTo.Rendering;
using WelreTo.Core.Gta;
using WelreTo.Core.Gta.Export;
using WelreTo.Core.Gta.Forge;
using WelreTo.Core.Gta.Game;
using WelreTo.Core.Gta.Map;
using System.Collections.Generic;
using System;
using System.Collections;
using System.IO;

namespace WelreTo.Editor;

public sealed partial class EditorApp : IDisposable, IAddonHost
{
    /// <summary>
    /// Yields its steps in order (Until conditions, Wait pauses, Shot captures), and the code
    /// driving the enumerator carries them out; the map mode it switches on at the start is
    /// switched off again at the end.
    /// </summary>
    IEnumerable<object> OpenMapTexDiag(string gtaFolder)
    {
        Fresh();
        SetMapMode(true);
        ClearMapBuild();
        // A new load starts only when no load task exists or the last one has finished, so an open
        // diagnostic never runs two loads at once.
        if (game == null)
        {
            Settings.GtaFolder = gtaFolder;
            if (gameTask == null || gameTask.IsCompleted) StartGameLoad(gtaFolder);
        }
        // Goes on once the game has loaded or reported an error, so a failed load does not stall
        // here; the world wait comes next.
        yield return Until(() => game != null || gameError != null, 400);
        yield return Until(() => world != null, 600);
        Settings.MapEngine = true;
        var vp = Viewports[ActiveViewport];
        Maximized = true;
        vp.Camera.Ortho = false;
        vp.Shading = ShadingMode.Realistic;
        Hour = 14f;
        var cam = vp.Camera;
        cam.Yaw = 0.9f;
        cam.Pitch = 0.5f;
        cam.Distance = 55f;
        cam.Target = new Vector3(1155f, -640f, 57f);
        yield return Until(() => MapEngineReady, 300);
        foreach (var e in Wait(12)) yield return e;
        yield return Shot("opentex_before");
        // The camera target sits at the viewport centre, so this click picks whatever map object
        // lies at that target point; Current then names the document it opened.
        MapEngineClick(vp, new Vector2(vp.X + vp.W / 2f, vp.Y + vp.H / 2f));
        yield return Until(() => Selected.Count > 0, 60);
        var doc = Current?.Folder;
        Note($"opened: {doc} ({Current?.Name})");
        // The waits of 3, 12 and 25 add up to 3, 15 and 40, matching the "after N s" labels in the
        // notes.
        foreach (var sec in new[] { 3, 15, 40 })
        {
            foreach (var e in Wait(sec == 3 ? 3 : sec == 15 ? 12 : 25)) yield return e;
            // Only objects from the opened document's folder that have a mesh with faces are
            // counted.
            var objs = Scene.Objects.Where(o => o.Folder == doc && o.Mesh != null && o.Mesh.Faces.Count > 0).ToList();
            // Collects each material id used by any face once; ids with no scene material are
            // dropped.
            var mats = objs.SelectMany(o => o.Mesh.Faces.Select(f => f.MatId)).Distinct().Select(id => Scene.Material(id)).Where(m => m != null).ToList();
            int withDiffuse = 0, shown = 0;
            var problems = new List<string>();
            foreach (var mat in mats)
            {
                if (string.IsNullOrEmpty(mat.DiffuseTexture))
                {
                    // Both branches stop adding lines once there are 12 problems, but the counters
                    // still cover every material.
                    if (problems.Count < 12) problems.Add(mat.Name + ": NO diffuse (" + mat.Shader + ")");
                }
                else
                {
                    withDiffuse++;
                    // A diffuse counts as shown only when the texture cache returns it; otherwise
                    // the note gives the resolved path, or NOT FOUND when Resolve returns null.
                    if (renderer.Textures.Get(mat.DiffuseTexture) != null) shown++;
                    else if (problems.Count < 12) problems.Add($"{mat.Name}: {mat.DiffuseTexture} -> {renderer.Textures.Resolve(mat.DiffuseTexture) ?? "NOT FOUND"} ({mat.Shader})");
                }
            }
            // Objects whose mesh is still a key in placeholderOf are the ones still drawn as
            // boxes.
            var boxes = objs.Count(o => placeholderOf.ContainsKey(o.Mesh));
            // Several objects can map to the same slot, so slots are de-duplicated before they are
            // grouped by state.
            var slots = objs.Where(o => o.InstanceKey != null && mapSlotOf.ContainsKey(o.InstanceKey)).Select(o => mapSlotOf[o.InstanceKey]).Distinct().ToList();
            Note($"   slots: {string.Join(", ", slots.GroupBy(x => x.State).Select(g => $"state {g.Key}: {g.Count()}"))}; in flight {archInFlight.Count} (running {archInFlight.Count(x => x.Task != null && !x.Task.IsCompleted)}), queue {archQueue.Count} at {archQueuePos}, loading {archLoading}; prio of waiting: {string.Join(" ", slots.Where(x => x.State == 0).Take(5).Select(x => x.Priority.ToString("0")))}; errors: {string.Join(" | ", slots.Where(x => x.Error != null).Take(4).Select(x => x.Name + ": " + x.Error))}");
            // Byte counts are divided by 1048576 to give MB, for example 268435456 bytes prints as
            // 256 MB.
            Note($"after {sec} s: {objs.Count} objects ({boxes} still boxes), {mats.Count} materials, {withDiffuse} with a diffuse, {shown} shown; pending {renderer.Textures.Pending}, let go {renderer.Textures.Trimmed}, card {renderer.Textures.GpuBytes / 1048576L:N0} MB / budget {MapTextureBudget() / 1048576L:N0} MB");
            foreach (var line in problems) Note("   " + line);
            var live = MapLive().Select(o => o.Id).ToHashSet();
            foreach (var d in mapDocs.Values)
            {
                var docObjs = Scene.Objects.Where(o => o.Folder == d.Name).ToList();
                var docBoxes = docObjs.Where(o => o.Mesh != null && placeholderOf.ContainsKey(o.Mesh)).ToList();
                // Lists up to six placeholder objects per document and marks with * those that are
                // in MapLive.
                Note($"   doc {d.Name}: {docObjs.Count} objects, {docObjs.Count(o => live.Contains(o.Id))} live, {docBoxes.Count} boxes ({string.Join(", ", docBoxes.Take(6).Select(o => o.Name + (live.Contains(o.Id) ? "*" : "")))}), pinned {mapPinned.Contains(d.Name)}");
            }
        }
        Selected.Clear();
        SelectionChanged();
        yield return Shot("opentex_after");
        SetMapMode(false);
    }

    // ------------------------- props tab -------------------------
    string ForgeOutputFolder()
        => forgeOut ??= Directory.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "base_para_testes", "resources"))
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "base_para_testes", "resources", "[landenor]")
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Landenor", "FiveM");

    /// <summary>
    /// Leaves out the donor ghost, meshes without faces and map objects, so only the user's own
    /// model is fitted and exported.
    /// </summary>
    List<SceneObject> ForgeSelection()
        => SelObjects().Where(o => o.Folder != ForgeFolder && o.Mesh.Faces.Count > 0 && o.GtaType != GtaObjectType.Map).ToList();

    void ResetForge()
    {
        weaponBones = null;
        weaponMuzzle = null;
        forgeReport = null;
        vehicleDonor = null;
        vehicleWheels = null;
        vehicleWheelBoxes = null;
        pedBody = null;
    }

    /// <summary>
    /// Returns true while the game is not loaded, so the caller returns early; the button starts a
    /// load only if the configured folder passes LooksLikeGta.
    /// </summary>
    bool ForgeNeedsGame()
    {
        if (game != null) return false;
        Ui.TextWrapped("The donors come from your GTA V files.");
        if (gameTask is { IsCompleted: false }) Ui.TextDisabled("Loading the game files...");
        else if (ImGui.Button("Load the game files", new Vector2(-1, 0)))
        {
            if (GameFiles.LooksLikeGta(Settings.GtaFolder, out _)) StartGameLoad(Settings.GtaFolder);
            else SetStatus("Set the GTA V folder in the Scene tab first.");
        }
        return true;
    }

    /// <summary>
    /// Removes any earlier ghost first, so only one donor is in the scene at a time; returns an
    /// empty list when the model is not in the game files.
    /// </summary>
    List<SceneObject> ImportDonorGhost(string model)
    {
        Scene.Objects.RemoveAll(o => o.Folder == ForgeFolder);
        var asset = game.FindModel(MapDocument.Hash(model));
        if (asset == null) { SetStatus($"{model} is not in the game files."); return new(); }
        var dir = Path.Combine(Path.GetTempPath(), "landenor_donor");
        var imp = ImportFile(game.Extract(asset, dir), Vector3.Zero);
        importReportOpen = false;
        if (!Scene.Folders.Contains(ForgeFolder)) Scene.Folders.Add(ForgeFolder);
        // Parents of the imported objects are also moved into the forge folder, so the whole donor
        // hierarchy is frozen and tinted orange together.
        foreach (var o in imp.Concat(imp.Select(Scene.Parent).Where(p => p != null)).Distinct().ToList())
        {
            o.Folder = ForgeFolder;
            o.Frozen = true;
            o.Gta.Role = GtaRole.Decoration;
            o.WireColour = new(1f, 0.55f, 0.15f);
            if (o.GtaType is GtaObjectType.Map or GtaObjectType.Vehicle) o.Hidden = true;
        }
        Selected.Clear();
        SelectionChanged();
        return imp;
    }

    /// <summary>
    /// With no points the result stays inverted (min at float.MaxValue, max at float.MinValue), so
    /// callers need at least one vertex.
    /// </summary>
    static (Vector3 min, Vector3 max) Bounds(IEnumerable<Vector3> pts)
    {
        var min = new Vector3(float.MaxValue);
        var max = new Vector3(float.MinValue);
        foreach (var v in pts) { min = Vector3.Min(min, v); max = Vector3.Max(max, v); }
        return (min, max);
    }

    // Applies a transform to objects' world matrix and writes the result back
    // into position/rotation/scale.
    void ApplyWorld(List<SceneObject> objs, Matrix4x4 m, string undo)
        => Do(undo, () =>
        {
            foreach (var o in objs)
            {
                // System.Numerics uses row vectors, so o.World * m applies m after the object's
                // own transform; if Decompose fails, the position, rotation and scale are left as
                // they were, but the object is still touched.
                if (Matrix4x4.Decompose(o.World * m, out var sc, out var q, out var pos)) { o.Position = pos; o.Rotation = Quaternion.Normalize(q); o.Scale = sc; }
                o.Touch();
            }
        });

    void WeaponProps()
    {
        Ui.Header("Weapon Forge");
        Ui.TextWrapped("Turn any 3D model into a GTA weapon: it takes the skeleton of a game weapon (grip, muzzle, attachments).");
        if (ForgeNeedsGame()) return;

        var names = WeaponForge.Donors.Select(d => d.Label).ToArray();
        ImGui.SetNextItemWidth(-90);
        // A new donor makes the loaded bones and muzzle stale, so both are cleared.
        if (ImGui.Combo("Donor", ref weaponDonor, names, names.Length)) { weaponBones = null; weaponMuzzle = null; }
        var donor = WeaponForge.Donors[weaponDonor];
        if (ImGui.Button("1. Show the donor", new Vector2(-1, 0))) LoadWeaponDonor();
        TutRect("wf_donor");
        Theme.Tip("Brings the game weapon in as an orange ghost at the origin, with its bones.");

        var sel = ForgeSelection();
        ImGui.Checkbox("Same size as the donor", ref weaponMatchSize);
        // Fit needs the donor's bones from step 1 and at least one selected object.
        ImGui.BeginDisabled(weaponBones == null || sel.Count == 0);
        if (ImGui.Button("2. Fit my model on it", new Vector2(-1, 0))) FitWeapon(sel);
        TutRect("wf_fit");
        ImGui.EndDisabled();
        Theme.Tip("Select your model: its barrel (the thin end) goes on the donor's muzzle, same length, centred. Fine-tune with the gizmo.");
        // The muzzle field appears only after a fit has set weaponMuzzle; edits go straight into
        // the value that export uses.
        if (weaponMuzzle is Vector3 mp) { var v = mp; ImGui.SetNextItemWidth(-90); if (ImGui.DragFloat3("Muzzle", ref v, 0.002f)) weaponMuzzle = v; Theme.Tip("Where the bullets and the flash come out (the gun_muzzle bone)."); }

        ImGui.Separator();
        ImGui.RadioButton("Add-on weapon", !weaponReplace); if (ImGui.IsItemClicked()) weaponReplace = false;
        ImGui.SameLine();
        ImGui.RadioButton("Replace the " + donor.Label.ToLowerInvariant(), weaponReplace); if (ImGui.IsItemClicked()) weaponReplace = true;
        if (!weaponReplace) { ImGui.SetNextItemWidth(-90); ImGui.InputText("Name", ref weaponName, 40); }
        ImGui.BeginDisabled(sel.Count == 0);
        if (ImGui.Button("3. Make the weapon", new Vector2(-1, 30))) ExportWeapon(sel);
        TutRect("wf_make");
        ImGui.EndDisabled();
        Theme.Tip(weaponReplace ? "Streams your model under the donor's name: every one in game becomes yours." : "A new weapon with its metas cloned from the donor (stats, animations), fxmanifest and a /give command.");
        ForgeOutputUi();
        ForgeReportUi();
    }

    /// <summary>
    /// Bones are read before the ghost is imported; if reading them throws, the error goes to the
    /// status bar and no ghost is added.
    /// </summary>
    void LoadWeaponDonor()
    {
        var d = WeaponForge.Donors[weaponDonor];
        try { weaponBones = WeaponForge.DonorBones(game, d); }
        catch (Exception x) { SetStatus(x.Message); return; }
        ImportDonorGhost(d.Model);
        FrameAll();
        SetStatus($"{d.Label}: {weaponBones.Count} bones. Select your model, then Fit.");
    }

    void FitWeapon(List<SceneObject> sel)
    {
        var donor = WeaponForge.Donors[weaponDonor];
        // Only visible ghost meshes, in world space, give the donor box, so hidden map or vehicle
        // parts do not stretch it.
        var b = Bounds(Scene.Objects.Where(o => o.Folder == ForgeFolder && !o.Hidden && o.Mesh.Faces.Count > 0)
                            .SelectMany(o => o.Mesh.Verts.Select(v => Vector3.Transform(v, o.World))));
        // Falls back to the centre of the box's +X face; for example min (-0.1,-0.02,-0.05) and
        // max (0.4,0.02,0.1) give (0.4, 0, 0.025).
        var muzzle = weaponBones.FirstOrDefault(bone => bone.Name != null && bone.Name.Contains("muzzle", StringComparison.OrdinalIgnoreCase))?.Position
            ?? new Vector3(b.max.X, (b.min.Y + b.max.Y) / 2, (b.min.Z + b.max.Z) / 2);
        var (m, p) = WeaponForge.Fit(sel.SelectMany(o => o.Mesh.Verts.Select(v => Vector3.Transform(v, o.World))).ToList(),
            b.min, b.max, muzzle, weaponMatchSize);
        // The whole fit is one undo step; the returned point p is kept as the muzzle for export.
        ApplyWorld(sel, m, "Fit on the donor weapon");
        weaponMuzzle = p;
        SetStatus($"Fitted on the {donor.Label.ToLowerInvariant()}: muzzle at {p.X:0.000}, {p.Y:0.000}, {p.Z:0.000}.");
    }

    void ExportWeapon(List<SceneObject> sel)
    {
        // Paint is baked first so the export reads the painted textures.
        BakeAllPaint();
        var opts = new WeaponForge.Options { Donor = WeaponForge.Donors[weaponDonor], Name = weaponName, Replace = weaponReplace, Muzzle = weaponMuzzle };
        // Tags the report as a weapon report before Export fills it, so the report is shown under
        // the weapon tab.
        forgeReportTab = PropTab.Weapon;
        forgeReport = WeaponForge.Export(game, Scene, sel, opts, ForgeOutputFolder(), LoadImageRgba, renderer.Textures.SearchFolders.ToList());
        SetStatus(forgeReport.Ok ? "Weapon written to " + forgeReport.Folder : "Weapon: " + string.Join(" | ", forgeReport.Errors));
    }
}
