/*
 * Draws a three-page export window chosen by mxPage: page 0 ticks model roots, page 1 sets format,
 * collision and folder, and page 2 shows progress and results. StartModelExport launches a
 * background task that writes one file per ticked root from a scene snapshot, while the UI thread
 * reads the shared mxProgress and mxDone fields each frame. When mxTask completes, the results
 * page takes its output into mxResult once and clears mxTask. Paint must be baked before the
 * snapshot is taken so that the exported meshes include it.
 */
using ImGuiNET;
using WelreTo.Core.Mesh;
using WelreTo.Core.Scenes;
using WelreTo.Rendering;
using WelreTo.UI;

namespace WelreTo.Editor;

/// <summary>Export the scene's models as .ydr or .yft files.</summary>
public sealed partial class EditorApp
{
    private void DrawModelExport()
    {
        // Returning before Begin means a closed window submits nothing to ImGui this frame.
        if (!mxOpen) return;
        var io = ImGui.GetIO();
        var mid = io.DisplaySize * 0.5f;
        ImGui.SetNextWindowSize(new System.Numerics.Vector2(460, 560), ImGuiCond.Appearing);
        ImGui.SetNextWindowPos(mid, ImGuiCond.Appearing, new System.Numerics.Vector2(0.5f, 0.5f));
        // busy is read before Begin so that a close click made this frame can be undone just
        // below.
        bool busy = mxTask is { IsCompleted: false };
        if (!ImGui.Begin("Export models###modelexport", ref mxOpen,
                ImGuiWindowFlags.NoCollapse | ImGuiWindowFlags.NoSavedSettings))
        {
            ImGui.End();
            return;
        }
        // Begin clears mxOpen when the title-bar close is clicked, and setting it back keeps the
        // results page drawn, which is the only place the finished task is collected.
        if (!mxOpen && busy) mxOpen = true;     // never close while the worker is writing

        var roots = ModelRoots();
        // The footer height is reserved at the bottom of each child list so the row of buttons
        // under it stays visible.
        float footer = ImGui.GetFrameHeightWithSpacing() * 1.6f;

        if (mxPage == 0)
        {
            Ui.Heading("Selection");
            Ui.TextDisabled("Tick the models to export (one file each, named after the model).");
            ImGui.SetNextItemWidth(-130);
            ImGui.InputTextWithHint("##mxfind", "Find...", ref mxFilter, 64);
            ImGui.SameLine();
            // All ticks every root, including rows the filter currently hides.
            if (ImGui.SmallButton("All##mx")) foreach (var r in roots) mxChecked.Add(r.Id);
            ImGui.SameLine();
            if (ImGui.SmallButton("None##mx")) mxChecked.Clear();
            ImGui.BeginChild("##mxlist", new System.Numerics.Vector2(-1, -footer), ImGuiChildFlags.Borders);
            foreach (var root in roots)
            {
                // An empty filter shows every root, and otherwise matching is a case-insensitive
                // substring test on the object name.
                if (mxFilter.Length > 0 && !root.Name.Contains(mxFilter, StringComparison.OrdinalIgnoreCase)) continue;
                // Scoping IDs by root.Id lets every row reuse the labels "##ex" and "##on" without
                // clashing.
                ImGui.PushID(root.Id);
                // Only descendants with at least one face, or of collision-mesh type, are listed.
                // A null Mesh makes the lifted comparison false.
                var meshes = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(Scene.Descendants(root), d =>
                    d.Mesh?.Faces.Count > 0 || d.GtaType == GtaObjectType.CollisionMesh));
                bool exp = mxExpanded.Contains(root.Id);
                // A row with no listed children gets a frame-height Dummy in place of the arrow so
                // that its checkbox lines up with the others.
                if (meshes.Count > 0)
                {
                    if (ImGui.ArrowButton("##ex", exp ? ImGuiDir.Down : ImGuiDir.Right))
                    {
                        if (exp) mxExpanded.Remove(root.Id); else mxExpanded.Add(root.Id);
                    }
                }
                else ImGui.Dummy(new System.Numerics.Vector2(ImGui.GetFrameHeight()));
                ImGui.SameLine();
                bool on = mxChecked.Contains(root.Id);
                if (ImGui.Checkbox("##on", ref on))
                {
                    if (on) mxChecked.Add(root.Id); else mxChecked.Remove(root.Id);
                }
                ImGui.SameLine();
                // The count is the root's own vertices plus those of each listed descendant. For
                // example, a root with 100 vertices and two meshes with 40 and 60 shows "200
                // verts".
                int subVerts = root.Mesh?.Verts.Count ?? 0;
                foreach (var d in meshes) subVerts += d.Mesh?.Verts.Count ?? 0;
                Ui.Text("[Model] " + ModelFileName(root));
                ImGui.SameLine();
                Ui.TextDisabled($"{subVerts:N0} verts");
                if (exp)
                {
                    foreach (var d in meshes)
                    {
                        ImGui.Indent(48);
                        Ui.TextDisabled((d.GtaType == GtaObjectType.CollisionMesh ? "[Collision] " : "[Mesh] ") + d.Name);
                        ImGui.Unindent(48);
                    }
                }
                ImGui.PopID();
            }
            if (roots.Count == 0) Ui.TextDisabled("The scene has no model with polygons.");
            ImGui.EndChild();
            // Only ids of current roots are counted, so ticked ids of objects no longer in the
            // list do not raise the total.
            int picked = roots.Count(r => mxChecked.Contains(r.Id));
            Ui.TextDisabled($"{picked} of {roots.Count} model(s) ticked");
            ImGui.SameLine(ImGui.GetContentRegionAvail().X - 110);
            ImGui.BeginDisabled(picked == 0);
            if (ImGui.Button("Continue", new System.Numerics.Vector2(110, 0))) mxPage = 1;
            ImGui.EndDisabled();
        }
        else if (mxPage == 1)
        {
            if (ImGui.ArrowButton("##back", ImGuiDir.Left)) mxPage = 0;
            ImGui.SameLine();
            Ui.Heading("Options");
            ImGui.Spacing();
            ImGui.AlignTextToFramePadding();
            Ui.Text("Format");
            ImGui.SameLine(110);
            ImGui.SetNextItemWidth(-1);
            // Index 0 is .ydr and index 1 is .yft, and the items are separated by NUL characters
            // as Combo expects.
            ImGui.Combo("##mxfmt", ref mxFormat, ".ydr (drawable)\0.yft (physical / fragment)\0");
            ImGui.Checkbox("Collisions", ref mxCollisions);
            Theme.Tip("On: each model takes its collision (its Collision children, or the collision set on the model). Off: no collision at all.");
            ImGui.AlignTextToFramePadding();
            Ui.Text("Folder");
            ImGui.SameLine(110);
            ImGui.SetNextItemWidth(-70);
            ImGui.InputText("##mxdir", ref mxFolder, 260);
            ImGui.SameLine();
            if (ImGui.Button("Browse##mx", new System.Numerics.Vector2(-1, 0)))
            {
                using var dlg = new System.Windows.Forms.FolderBrowserDialog
                {
                    SelectedPath = mxFolder,
                    Description = "Folder for the exported models"
                };
                if (dlg.ShowDialog(form) == System.Windows.Forms.DialogResult.OK) mxFolder = dlg.SelectedPath;
                // The folder dialog is modal, so held-key state is cleared when it closes.
                Input.ReleaseAllKeys();
            }
            ImGui.Spacing();
            Ui.TextDisabled("Textures are embedded in each model. Every model keeps its own pivot.");
            // Only these ticked current roots are exported, in the order of roots.
            var picked = roots.Where(r => mxChecked.Contains(r.Id)).ToList();
            string ext = mxFormat == 1 ? ".yft" : ".ydr";
            ImGui.BeginChild("##mxfiles", new System.Numerics.Vector2(-1, -footer), ImGuiChildFlags.Borders);
            foreach (var r in picked) Ui.Text(ModelFileName(r) + ext);
            ImGui.EndChild();
            // The X position right-aligns the 110-pixel Export button, adding back the window
            // padding.
            ImGui.SetCursorPosX(ImGui.GetContentRegionAvail().X - 110 + ImGui.GetStyle().WindowPadding.X);
            // Export stays disabled until at least one model is ticked and the folder is not
            // blank.
            ImGui.BeginDisabled(picked.Count == 0 || string.IsNullOrWhiteSpace(mxFolder));
            if (ImGui.Button("Export", new System.Numerics.Vector2(110, 0)))
            {
                StartModelExport(picked);
                // The page switches after the task starts, so the results page sees busy as true.
                mxPage = 2;
            }
            ImGui.EndDisabled();
        }
        else
        {
            Ui.TextColored(Theme.Gold, busy ? "Exporting..." : "Done");
            Ui.TextDisabled(busy ? mxProgress : mxFolder);
            // The fraction is mxDone over the ticked count. For example, 2 done of 4 ticked gives
            // 0.5, and Math.Max keeps the divisor at least 1.
            if (busy) ImGui.ProgressBar(mxDone / (float)Math.Max(1, mxChecked.Count), new System.Numerics.Vector2(-1, 0));
            // Task.Result wraps a worker exception in an AggregateException, so the inner message
            // is shown. Clearing mxTask makes the harvest and the status message happen only once.
            if (mxTask is { IsCompleted: true })
            {
                try { mxResult = mxTask.Result; }
                catch (Exception ex) { mxResult = new List<string> { "ERROR " + (ex.InnerException?.Message ?? ex.Message) }; }
                mxTask = null;
                // Lines beginning with "ERROR" are left out of the success count.
                SetStatus($"Exported {mxResult.Count(r => !r.StartsWith("ERROR"))} model(s) to {mxFolder}");
            }
            ImGui.BeginChild("##mxres", new System.Numerics.Vector2(-1, -footer), ImGuiChildFlags.Borders);
            if (mxResult != null)
                foreach (var line in mxResult)
                    Ui.TextColored(line.StartsWith("ERROR") ? new System.Numerics.Vector4(1, 0.45f, 0.4f, 1)
                                                           : new System.Numerics.Vector4(0.55f, 0.9f, 0.6f, 1), line);
            ImGui.EndChild();
            // Open, Back and Close stay disabled while the worker runs, so the page cannot be left
            // before its result is collected.
            ImGui.BeginDisabled(busy);
            if (ImGui.Button("Open the folder", new System.Numerics.Vector2(140, 0))) OpenUrl(mxFolder);
            ImGui.SameLine();
            if (ImGui.Button("Back", new System.Numerics.Vector2(80, 0))) mxPage = 0;
            ImGui.SameLine();
            if (ImGui.Button("Close", new System.Numerics.Vector2(80, 0))) mxOpen = false;
            ImGui.EndDisabled();
        }
        ImGui.End();
    }

    /// <summary>
    /// Format, folder and collision flag are copied into locals, so edits to the UI fields during
    /// the run do not change the export. The worker finds each root in the snapshot by id, not in
    /// the live Scene.
    /// </summary>
    private void StartModelExport(List<SceneObject> roots)
    {
        BakeAllPaint();                         // before the snapshot
        var snapshot = Undo.SnapshotForSave(Scene);
        // File names are worked out here on the UI thread and carried with each id.
        var items = roots.Select(r => (r.Id, name: ModelFileName(r))).ToList();
        var texFolders = renderer.Textures.SearchFolders.ToList();
        string ext = mxFormat == 1 ? ".yft" : ".ydr";
        string folder = mxFolder;
        bool col = mxCollisions;
        // These resets make the results page start empty with zero progress.
        mxResult = null;
        mxProgress = "";
        mxDone = 0;
        mxTask = Task.Run(() =>
        {
            var done = new List<string>();
            System.IO.Directory.CreateDirectory(folder);
            foreach (var (id, name) in items)
            {
                var root = snapshot.Find(id);
                // A root missing from the snapshot is skipped, with no result line and no step of
                // progress.
                if (root == null) continue;
                // The progress text reads, for example, "2/5  chair.ydr".
                mxProgress = $"{mxDone + 1}/{items.Count}  {name}{ext}";
                try
                {
                    // Each call exports a single root to its own file and returns the line that is
                    // shown in the results list.
                    done.Add(Core.Gta.Export.GtaExporter.ExportModelFile(snapshot, new[] { root },
                        System.IO.Path.Combine(folder, name + ext), LoadImageRgba, texFolders, col));
                }
                catch (Exception ex) { done.Add($"ERROR {name}: {ex.Message}"); }
                // The counter advances after every attempt, whether it succeeded or failed.
                mxDone++;
            }
            return done;
        });
    }
}
