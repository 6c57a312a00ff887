/*
 * Runs a scripted ped-export check as an iterator. It waits for the game files, then for each
 * donor job it loads the donor body, fits a box mesh onto it, takes a screenshot, exports the ped
 * and checks the written files with Expect. Yielded Until, Frames and Shot values pause between
 * steps, so the checks only happen as the caller keeps stepping the enumerator. Editor fields such
 * as propTab, pedDonor and pedName are set before each LoadPedDonor, FitPed and ExportPed call. An
 * FBX named by an environment variable can take the same path and is then read back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using WelreTo.Core.Addons;
using WelreTo.Core.Gta.Forge;
using WelreTo.Core.Mesh;
using WelreTo.Core.Scenes;

namespace WelreTo.Editor;

public sealed partial class EditorApp : IDisposable, IAddonHost
{
    private IEnumerable<object> PedForgeSmoke(string gtaFolder)
    {
        Fresh();
        if (game == null)
        {
            Settings.GtaFolder = gtaFolder;
            // A load is started only when none is pending, so a repeated run does not start a
            // second one.
            if (gameTask == null || gameTask.IsCompleted)
            {
                StartGameLoad(gtaFolder);
            }
        }
        // The wait ends once either the game or an error is set, with 400.0 as the limit; if it
        // ends with no game, the run fails and stops.
        yield return Until(delegate { return game != null || gameError != null; }, 400.0);
        if (game == null)
        {
            Expect(false, "game files " + gameError);
            yield break;
        }
        string outFolder = StPath("pedforge_out");
        // The output folder is cleared first so the file checks below cannot pass on files left
        // from an earlier run.
        if (Directory.Exists(outFolder))
        {
            Directory.Delete(outFolder, recursive: true);
        }
        forgeOut = outFolder;
        (int Donor, string Name)[] jobs = new (int, string)[2] { (3, "solrotix_testdeer"), (0, "solrotix_testman") };
        int i = 0;
        while (i < jobs.Length)
        {
            (int donor, string name) = jobs[i];
            Fresh();
            propTab = PropTab.Ped;
            ShowPanel = true;
            pedDonor = donor;
            pedName = name;
            LoadPedDonor();
            PedForge.Donor spec = PedForge.Donors[donor];
            // Idx must hold exactly four entries per body point, so 120 points need 480 entries.
            Expect(pedBody != null && pedBody.BoneCount > 10 && pedBody.Points.Count > 100 && pedBody.Idx.Count == pedBody.Points.Count * 4, $"donor {spec.Model}: {pedBody?.BoneCount} bones, {pedBody?.Points.Count} body points with weights, size {(pedBody != null ? (pedBody.Max - pedBody.Min).Length() : 0f):0.00} m");
            if (pedBody != null)
            {
                // The box starts at (5, 3, 2) so the check below measures where FitPed put it, not
                // where it began.
                SceneObject character = Scene.Add("my_char", Primitives.Box(PlayStepDown, 0.4f, 3.6f, 1, 1, 1, 0), new Vector3(5f, 3f, 2f), default(GtaObjectType));
                character.Name = "my_char";
                SelectOnly(character);
                FitPed(ForgeSelection());
                (Vector3 lo, Vector3 hi) = Bounds(character.Mesh.Verts.Select((Vector3 p) => Vector3.Transform(p, character.World)));
                // Passes when the lowest world vertex is within 0.01 of the donor's Min.Z and the
                // box height matches the donor's Z span within 0.01.
                Expect(MathF.Abs(lo.Z - pedBody.Min.Z) < 0.01f && MathF.Abs(hi.Z - lo.Z - (pedBody.Max.Z - pedBody.Min.Z)) < 0.01f, $"fitted on the donor: feet {lo.Z:0.000} vs {pedBody.Min.Z:0.000}, height {hi.Z - lo.Z:0.000}");
                yield return Frames(4);
                yield return Shot("pedforge_" + name);
                ExportPed(ForgeSelection());
                string dir = forgeReport?.Folder;
                // All six stream and script files must exist, plus either peds.meta or peds.ymt;
                // '/' is swapped for the platform separator before joining.
                bool files = forgeReport != null && forgeReport.Ok && new string[6] { "stream/" + name + ".ydd", "stream/" + name + ".ytd", "stream/" + name + ".ymt", "stream/" + name + ".yft", "fxmanifest.lua", "client.lua" }.All((string f) => File.Exists(Path.Combine(dir, f.Replace('/', Path.DirectorySeparatorChar)))) && (File.Exists(Path.Combine(dir, "peds.meta")) || File.Exists(Path.Combine(dir, "peds.ymt")));
                int bundled = 0;
                int skinned = 0;
                if (files)
                {
                    (bundled, skinned) = PedForge.YddInfo(File.ReadAllBytes(Path.Combine(dir, "stream/" + name + ".ydd")));
                }
                string ymt = (files ? PedForge.YmtXml(File.ReadAllBytes(Path.Combine(dir, "stream/" + name + ".ymt"))) : "");
                bool written = false;
                // Needs three bundled and three skinned drawables and a ymt whose read-back XML
                // names CPedVariationInfo.
                if (files && bundled == 3 && skinned == 3 && ymt.Contains("CPedVariationInfo"))
                {
                    // When peds.meta is absent, peds.ymt was written, so the readable XML is
                    // checked instead.
                    string meta = (File.Exists(Path.Combine(dir, "peds.meta")) ? File.ReadAllText(Path.Combine(dir, "peds.meta")) : File.ReadAllText(Path.Combine(dir, "peds_readable.xml")));
                    // A peds.meta containing ">hash_" fails, and the manifest must declare
                    // PED_METADATA_FILE.
                    written = meta.Contains(name) && meta.Contains("<Pedtype>") && !(File.Exists(Path.Combine(dir, "peds.meta")) && meta.Contains(">hash_")) && File.ReadAllText(Path.Combine(dir, "fxmanifest.lua")).Contains("PED_METADATA_FILE");
                }
                Expect(written, $"ped {name} written: ydd {bundled} skinned drawables ({skinned}), ytd, ymt {(ymt.Contains("CPedVariationInfo") ? "reads back" : "BAD")}, yft, peds.meta, fxmanifest" + ((forgeReport != null) ? (" " + string.Join(" | ", forgeReport.Errors.Concat(forgeReport.Warnings))) : ""));
            }
            i++;
        }
        string clothFbx = Environment.GetEnvironmentVariable("LANDENOR_PED_FBX");
        // This part runs only when the environment variable names an existing file.
        if (!string.IsNullOrEmpty(clothFbx) && File.Exists(clothFbx))
        {
            Fresh();
            propTab = PropTab.Ped;
            pedDonor = 0;
            pedName = "solrotix_pedfbx";
            LoadPedDonor();
            List<SceneObject> imported = ImportFile(clothFbx, Vector3.Zero);
            importReportOpen = false;
            // Only imported objects with at least one face are selected for fitting.
            SelectOnly(imported.Where((SceneObject o) => o.Mesh.Faces.Count > 0).ToArray());
            FitPed(ForgeSelection());
            yield return Frames(4);
            yield return Shot("pedforge_fbx");
            ExportPed(ForgeSelection());
            string text = forgeReport?.Folder;
            string ydd = ((text != null) ? Path.Combine(text, "stream", "solrotix_pedfbx.ydd") : null);
            if (ydd != null && File.Exists(ydd))
            {
                // Non-forge objects are cleared so the result shot shows the forged ped beside its
                // read-back copy.
                Scene.Objects.RemoveAll((SceneObject o) => o.Folder != ForgeFolder);
                string dir = StPath("pedforge_readback");
                Directory.CreateDirectory(dir);
                string readback = Path.Combine(dir, "solrotix_pedfbx.ydd");
                // The import opens a copy in its own folder, not the exported file itself.
                File.Copy(ydd, readback, overwrite: true);
                ImportFile(readback, new Vector3(1.2f, 0f, 0f));
                importReportOpen = false;
                FrameAll();
                yield return Frames(4);
                yield return Shot("pedforge_fbx_result");
            }
            // This passes on a successful report even if the read-back step was skipped.
            Expect(forgeReport != null && forgeReport.Ok, Path.GetFileName(clothFbx) + " made into ped solrotix_pedfbx: " + ((forgeReport == null) ? "" : string.Join(" | ", forgeReport.Errors.Concat(forgeReport.Warnings).Concat(forgeReport.Info))));
        }
        // Forge objects are removed and the object tab is restored for whatever runs next.
        Scene.Objects.RemoveAll((SceneObject o) => o.Folder == ForgeFolder);
        propTab = PropTab.Object;
    }
}
