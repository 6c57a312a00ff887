using System.Collections.Generic;
using System.Numerics;
using ImGuiNET;
using WelreTo.Core.Gta.Export;
using WelreTo.Core.Scenes;
using WelreTo.UI;

namespace WelreTo.Editor;

// Exporting the selected models as game model files (.ydr or .yft), one file per model, through
// GtaExporter.ExportModelFile on a worker thread.
public sealed partial class EditorApp
{
    static readonly string[] ExportSelFormats = { "Drawable (.ydr)", "Fragment (.yft)" };
    string? exportSelFolder;

    /// <summary>The selected models to export: each selected object whose parent is not selected
    /// too (a child goes out with its root), with a mesh, no collision of its own.</summary>
    private List<SceneObject> ExportRoots() =>
        SelObjects().Where(o => (o.ParentId < 0 || !Selected.Contains(o.ParentId))
                                && o.Mesh != null && o.Mesh.Faces.Count > 0 && o.GtaType != GtaObjectType.Collision).ToList();

    /// <summary>Writes each of <paramref name="roots"/> to <paramref name="folder"/> as its own model
    /// file in the background; <see cref="exportSelTask"/> holds the written paths or the errors.</summary>
    private void StartExportSelected(List<SceneObject> roots, string folder)
    {
        if (exportSelTask is { IsCompleted: false }) return;
        if (roots.Count == 0) { SetStatus("Select the models to export."); return; }
        var snapshot = Undo.SnapshotForSave(Scene);
        var ids = roots.Select(r => (r.Id, r.Name)).ToList();
        var texFolders = renderer.Textures.SearchFolders.ToList();
        string ext = exportSelFormat == 1 ? ".yft" : ".ydr";
        exportSelProgress = "";
        exportSelTask = Task.Run(() =>
        {
            var done = new List<string>();
            Directory.CreateDirectory(folder);
            int n = 0;
            foreach (var (id, name) in ids)
            {
                var root = snapshot.Find(id);
                if (root == null) continue;
                exportSelProgress = $"{++n}/{ids.Count}  {name}{ext}";
                try { done.Add(GtaExporter.ExportModelFile(snapshot, new[] { root }, Path.Combine(folder, TextureBank.SafeName(name) + ext), LoadImageRgba, texFolders)); }
                catch (Exception ex) { done.Add($"ERROR {name}: {ex.Message}"); }
            }
            return done;
        });
        SetStatus($"Exporting {roots.Count} model(s) to {folder}...");
    }

    /// <summary>The hub's "Selected models" export: the format, the folder and the Export button,
    /// then what was written.</summary>
    private void HubExportSelected()
    {
        var roots = ExportRoots();
        Ui.TextDisabled(roots.Count == 0 ? "Select the models to export." : $"{roots.Count} model(s): " + string.Join(", ", roots.Take(6).Select(r => r.Name)) + (roots.Count > 6 ? "..." : ""));
        ImGui.SetNextItemWidth(-1);
        ImGui.Combo("##exsel_fmt", ref exportSelFormat, ExportSelFormats, ExportSelFormats.Length);
        exportSelFolder ??= Path.Combine(CurrentFile != null ? Path.GetDirectoryName(CurrentFile)! : AppSettings.DataDir, "export");
        string f = exportSelFolder;
        ImGui.SetNextItemWidth(-1);
        if (ImGui.InputText("##exsel_dir", ref f, 512)) exportSelFolder = f;
        bool busy = exportSelTask is { IsCompleted: false };
        if (busy) Ui.TextDisabled(exportSelProgress);
        else if (ImGui.Button("EXPORT", new Vector2(-1, 28f)) && roots.Count > 0) StartExportSelected(roots, exportSelFolder);
        if (exportSelTask is { IsCompletedSuccessfully: true } t)
            foreach (var line in t.Result) Ui.TextWrapped(line);
    }
}
