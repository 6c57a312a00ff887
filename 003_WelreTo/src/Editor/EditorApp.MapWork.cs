/*
 * Handles what the user models in map mode. It picks the MapEditable objects out of the live
 * scene, saves them as their own work scene file, and merges such a file back in by adopting its
 * objects with new ids and matched materials. SaveMapWork bakes paint, snapshots through
 * MapWorkScene, writes the file and then calls SaveMaps. SaveMapBuild exports a shifted copy of
 * the same objects through GtaExporter into a temp folder, then copies the result into
 * stream/build. The panel and the import dialog add new content and hand it to MapAdopt so it
 * joins the build folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Windows.Forms;
using WelreTo.Core.Addons;
using WelreTo.Core.Gta;
using WelreTo.Core.Gta.Export;
using WelreTo.Core.Gta.Game;
using WelreTo.Core.Gta.Map;
using WelreTo.Core.Mesh;
using WelreTo.Core.Paint;
using WelreTo.Core.Scenes;
using WelreTo.Rendering;
using WelreTo.UI;
using static ImGuiNET.ImGui;
using ImGuiNET;

namespace WelreTo.Editor {
    public sealed partial class EditorApp : IDisposable, IAddonHost {
        // Saves what map mode modeled to its work file, then writes the map resource.
        public bool SaveMapWork(bool saveAs, string? pathOverride = null, string? mapDir = null) {
            // A pathOverride skips both the dialog and the nothing-modeled shortcut below, and it
            // always goes straight to writing the file.
            var path = pathOverride ?? MapWorkFile;
            if (pathOverride == null) {
                bool noMapBuild = !Scene.Objects.Any(MapEditable);
                // This shortcut applies only when nothing is modeled, no work file is known yet
                // and this is not Save As. The map is still saved and the call counts as success
                // without asking for a path.
                if (!saveAs && path == null && noMapBuild) {
                    SaveMaps(mapDir);               // nothing modeled yet: still write settings + macro resource
                    Dirty = false;
                    return true;
                }
                if (saveAs || path == null) {
                    // The dialog seed is the known work file, else the current file if it is an
                    // .mmx. With neither, the dialog proposes my_map.mmx in no particular folder.
                    var seed = path ?? (CurrentFile != null && CurrentFile.EndsWith(".mmx", StringComparison.OrdinalIgnoreCase)
                        ? CurrentFile : null);
                    var sd = new SaveFileDialog {
                        Filter = SceneFilter,
                        Title = "Save what you modeled on the map",
                        FileName = seed != null ? Path.GetFileName(seed) : "my_map.mmx",
                    };
                    using (sd) {
                        // InitialDirectory is set only when the seed's folder still exists on
                        // disk.
                        if (seed != null && Directory.Exists(Path.GetDirectoryName(seed)))
                            sd.InitialDirectory = Path.GetDirectoryName(seed)!;
                        // A cancel returns false and leaves Dirty as it was, so the unsaved state
                        // is kept.
                        if (ShowFileDialog(sd) != DialogResult.OK) { Input.ReleaseAllKeys(); SetStatus("Save cancelled"); return false; }
                        path = sd.FileName; Input.ReleaseAllKeys();
                    }
                }
            }
            // n keeps the snapshot's object count for the status line. MapWorkFile and the recent
            // list change only after SceneIO.Save has succeeded.
            int n;
            // Bake goes BEFORE the snapshot so the work file carries the colours.
            try { BakeAllPaint(); var work = MapWorkScene(); n = work.Objects.Count; BackupBeforeSave(path!); SceneIO.Save(work, path!); MapWorkFile = path; AddRecent(path!); }
            catch (Exception e) {
                // Inside an API call the exception goes up to the caller instead of opening a
                // message box.
                if (inApi) throw;
                MessageBox.Show(form, "Could not save:\n" + e.Message, "Landenor", MessageBoxButtons.OK, MessageBoxIcon.Warning); return false;
            }
            // A failure in the map resource does not fail the save: the work file is already
            // written. Dirty stays true, so the map still shows as unsaved.
            int mapped = 0; string MapStatus; bool mapFailed = false;
            try { mapped = SaveMaps(mapDir); MapStatus = status; }
            catch (Exception e) { MapStatus = "map resource not written: " + e.Message; mapFailed = true; }
            Dirty = mapFailed;
            // The map part is added to the status only when SaveMaps reported mapped items or
            // failed. MapStatus is the status text as SaveMaps left it.
            SetStatus($"Saved {Path.GetFileName(path)} ({n} objects modeled on the map)" + (mapped > 0 || mapFailed ? " · " + MapStatus : ""));
            return true;
        }

        // The work file: what map mode models, as its own scene.
        Scene MapWorkScene() {
            // Objects whose ids are keys in occOf or genOf are left out, even when they are
            // MapEditable.
            var objs = Scene.Objects.Where(o => MapEditable(o) && !occOf.ContainsKey(o.Id) && !genOf.ContainsKey(o.Id)).ToList();
            var work = new Scene();
            work.Materials.Clear();
            work.Folders.Clear();
            // Only materials used by some face are copied, plus id 0. If neither exists,
            // Scene.Material(0) supplies one, so the work scene never has an empty material list.
            var used = new HashSet<int>(objs.SelectMany(o => o.Mesh.Faces.Select(f => f.MatId)));
            work.Materials.AddRange(Scene.Materials.Where(m => used.Contains(m.Id) || m.Id == 0));
            if (work.Materials.Count == 0)
                work.Materials.Add(Scene.Material(0));
            // Object and material ids keep their live values, so both counters are copied to stay
            // above them.
            work.NextMaterialId = Scene.NextMaterialId;
            var ids = new HashSet<int>(objs.Select(o => o.Id));
            foreach (var o in objs) {
                var c = o.Clone();
                // A parent that is not in the snapshot is cut to -1, which makes the child a root.
                // This avoids dangling links in the file.
                if (c.ParentId >= 0 && !ids.Contains(c.ParentId)) c.ParentId = -1;
                work.Objects.Add(c);
                if (!string.IsNullOrEmpty(c.Folder) && !work.Folders.Contains(c.Folder)) work.Folders.Add(c.Folder);
            }
            work.NextObjectId = Scene.NextObjectId;
            work.Plan = Scene.Plan;
            // The GTA settings are a clone of the MODEL scene's, or defaults when there is none.
            // Editing the work scene never changes them.
            work.Gta = (modelScene?.Gta ?? new GtaProjectSettings()).Clone();
            return work;
        }

        // Loads a work file for this map and puts its objects back by ADOPTING
        // them: they leave the overlay and stay editable in map mode. A scene
        // that is not this map's will not line up; that is the user's call.
        public void OpenMapWork(string path) {
            Scene src;
            try { src = SceneIO.Load(path); }
            catch (Exception e) {
                if (inApi) throw;
                MessageBox.Show(form, "Could not open the scene:\n" + e.Message, "Landenor", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            int added = 0;
            Do("Open " + Path.GetFileName(path), () => {
                var levelMat = new Dictionary<int, int>();      // the file's material id -> ours
                foreach (var m in src.Materials) {
                    // A file material is reused when name, shader and all three textures match
                    // ours. For example, file id 3 equal to our id 7 maps 3 to 7. Otherwise a
                    // clone gets the next free id.
                    var hit = Scene.Materials.FirstOrDefault(x =>
                        x.Name == m.Name && x.Shader == m.Shader && x.DiffuseTexture == m.DiffuseTexture
                        && x.LookupTexture == m.LookupTexture && x.TintTexture == m.TintTexture);
                    if (hit != null) levelMat[m.Id] = hit.Id;
                    else {
                        var mm = m.Clone(); mm.Id = Scene.NextMaterialId++;
                        Scene.Materials.Add(mm); levelMat[m.Id] = mm.Id;
                    }
                }
                // Occluders built from the "landenor_occluder" material, in a folder that is one
                // of this map's documents, are skipped. They come back from the map's own data and
                // would otherwise appear twice.
                var occMat = src.Materials.Where(w => w.Name == "landenor_occluder").Select(an => an.Id).ToHashSet();
                var objs = src.Objects.Where(o => {
                    // A mesh with no faces is never skipped. Every face must use an occluder
                    // material, and a null folder is looked up as "".
                    if (occMat.Count > 0 && o.Gta.Role == GtaRole.Occlude && o.Mesh.Faces.Count > 0
                        && o.Mesh.Faces.All(f => occMat.Contains(f.MatId)) && mapDocs.ContainsKey(o.Folder ?? "")) return false;
                    return true;
                }).ToList();
                // All new ids are handed out before any clone is made, so a parent listed after
                // its child still resolves.
                var levelId = new Dictionary<int, int>();
                foreach (var o in objs) levelId[o.Id] = Scene.NextObjectId++;
                Selected.Clear();
                foreach (var o in objs) {
                    var c = o.Clone();
                    c.Id = levelId[o.Id];
                    c.ParentId = o.ParentId >= 0 && levelId.TryGetValue(o.ParentId, out int p) ? p : -1;
                    // A face whose material id is not in the file's list falls back to material 0.
                    foreach (var f in c.Mesh.Faces) f.MatId = levelMat.TryGetValue(f.MatId, out int m) ? m : 0;
                    c.Gta.MapArchetype = null;                  // from here on it is a work object
                    c.InstanceKey = null;
                    if (string.IsNullOrEmpty(c.Folder)) c.Folder = MapBuildFolder;
                    if (!Scene.Folders.Contains(c.Folder)) Scene.Folders.Add(c.Folder);
                    // The name is made unique against the live scene, so merged objects cannot
                    // clash with existing ones.
                    c.Name = Scene.UniqueName(c.Name);
                    c.Touch();
                    Scene.Objects.Add(c);
                    Selected.Add(c.Id);
                    added++;
                }
                // Every merged object ends up selected, and the first one in file order becomes
                // active.
                if (objs.Count > 0) ActiveId = levelId[objs[0].Id];
            });
            MapWorkFile = path;
            AddRecent(path);
            // The work file's folder joins the texture search path, and the resolve cache is
            // cleared so textures next to the file are found.
            renderer.Textures.SearchFolders.Add(Path.GetDirectoryName(Path.GetFullPath(path))!);
            renderer.Textures.ClearResolveCache();
            Dirty = false;
            SetStatus($"{Path.GetFileName(path)}: {added} objects put back on the map, editable (Ctrl+S saves them there again)");
        }

        // A work-mode object becomes an editable map object of this map: it
        // leaves the overlay and joins the "Landenor build" folder.
        void MapAdopt(SceneObject o) {
            // This runs only in map mode. Objects with a MapArchetype stay as they are, and an
            // object that already has a folder keeps it.
            if (!MapMode || o == null || o.Gta.MapArchetype != null) return;
            if (string.IsNullOrEmpty(o.Folder)) {
                o.Folder = MapBuildFolder;
                if (!Scene.Folders.Contains(MapBuildFolder)) Scene.Folders.Add(MapBuildFolder);
            }
        }

        // What MAP mode modeled, as a GTA export into stream/build. Built from a copy
        // with the anchor folded in, so the level's own objects are never touched;
        // the export goes to a temp folder first and is copied into place afterwards.
        int SaveMapBuild(string dir, List<string> errors) {
            // With nothing modeled, any old stream/build folder is removed (errors ignored) and 0
            // files are reported.
            var buildDir = Path.Combine(dir, "stream", "build");
            var objs = MapBuildObjects();
            if (objs.Count == 0) {
                if (Directory.Exists(buildDir)) {
                    try { Directory.Delete(buildDir, true); } catch { }
                }
                return 0;
            }
            BakeAllPaint();
            var anchor = MapBuildAnchor(objs);
            var build = new Scene();
            build.Materials.Clear();
            build.Materials.AddRange(Scene.Materials);
            build.NextMaterialId = Scene.NextMaterialId;
            build.Folders.Clear();
            var ids = objs.Select(o => o.Id).ToHashSet();
            // Heading applies only when an MLO sits in the plan folder; otherwise it is 0. The
            // turn is the negative of the heading about Z, so a heading of 90 rotates by -π/2.
            // build.Gta.Heading then records 90.
            float heading = objs.Any(o => o.Folder == PlanFolder && o.GtaType == GtaObjectType.Mlo)
                ? Scene.Plan?.Heading ?? 0f : 0f;
            var turn = Quaternion.CreateFromAxisAngle(Vector3.UnitZ, -heading * MathF.PI / 180f);
            foreach (var o in objs) {
                var c = o.Clone();
                // Positions become relative to the anchor, and GtaOrigin stores the anchor so the
                // export can place them back.
                c.Position -= anchor;
                if (heading != 0f) {
                    c.Position = Vector3.Transform(c.Position, turn);
                    c.Rotation = Quaternion.Normalize(turn * c.Rotation);
                }
                if (c.ParentId >= 0 && !ids.Contains(c.ParentId)) c.ParentId = -1;
                build.Objects.Add(c);
            }
            build.NextObjectId = Scene.NextObjectId;
            build.GtaOrigin = anchor;
            // The resource name is the map folder's name plus "_build", passed through
            // MapSafeName.
            var resource = MapSafeName(Path.GetFileName(dir) + "_build");
            build.Gta = (modelScene?.Gta ?? new GtaProjectSettings()).Clone();
            build.Gta.ResourceName = resource;
            build.Gta.Heading = heading;
            // Cut settings come from the live scene when it has an occluder or entrance cut;
            // otherwise they come from the MODEL scene's.
            var cuts = Scene.Gta?.OccluderCut != null || Scene.Gta?.EntranceCut != null ? Scene.Gta : modelScene?.Gta;
            build.Gta.OccluderCut = cuts?.OccluderCut;
            build.Gta.EntranceCut = cuts?.EntranceCut;
            build.Gta.EntranceModel = cuts?.EntranceModel;
            build.Gta.EntranceModelWorld = cuts?.EntranceModelWorld;
            build.Gta.SharedPivot = false;
            // Each export gets its own temp folder. The finally block deletes it on every path.
            var tmp = Path.Combine(Path.GetTempPath(), "landenor_build_" + Guid.NewGuid().ToString("N"));
            try {
                var report = GtaExporter.Export(build, tmp, LoadImageRgba, renderer.Textures.SearchFolders.ToList(), null);
                errors.AddRange(report.Errors.Select(err => "build: " + err));
                mapBuildReport = report;
                // Only a failed report that built no models stops here. Export errors with some
                // models still copy, and the old build is deleted only past this point.
                if (!report.Ok && report.Models == 0) return 0;
                var from = Path.Combine(tmp, resource, "stream");
                if (Directory.Exists(buildDir)) Directory.Delete(buildDir, true);
                int copied = 0;
                // Files keep their path relative to the exported stream folder. The return value
                // is the number of files copied, which is 0 if that folder is missing.
                foreach (var f in Directory.Exists(from) ? Directory.GetFiles(from, "*", SearchOption.AllDirectories) : Array.Empty<string>()) {
                    var to = Path.Combine(buildDir, Path.GetRelativePath(from, f));
                    Directory.CreateDirectory(Path.GetDirectoryName(to)!);
                    File.Copy(f, to, true);
                    copied++;
                }
                return copied;
            }
            catch (Exception e) { errors.Add("build: " + e.Message); return 0; }
            finally {
                try { Directory.Delete(tmp, true); } catch { }
            }
        }

        // The build's origin: the room plan's origin when an MLO is drawn, otherwise
        // the middle of everything at ground level.
        Vector3 MapBuildAnchor(List<SceneObject> objs) {
            // For example, bounds from (10.4, 2, 3.7) to (20, 8, 9) give an anchor of (15, 5, 3):
            // X and Y are the rounded midpoints and Z is the floored minimum.
            if (objs.Any(o => o.Folder == PlanFolder && o.GtaType == GtaObjectType.Mlo) && Scene.Plan != null)
                return new Vector3(Scene.Plan.OriginX, Scene.Plan.OriginY, Scene.Plan.OriginZ);
            var min = objs.Select(o => o.WorldBounds().Item1).Aggregate(Vector3.Min);
            var max = objs.Select(o => o.WorldBounds().Item2).Aggregate(Vector3.Max);
            return new Vector3(MathF.Round((min.X + max.X) * 0.5f), MathF.Round((min.Y + max.Y) * 0.5f), MathF.Floor(min.Z));
        }

        /// <summary>
        /// Removes every MapEditable object and resets the room plan, then clears the selection and
        /// reports the change.
        /// </summary>
        void ClearMapBuild() {
            Scene.Objects.RemoveAll(o => MapEditable(o));
            Scene.Plan = new WelreTo.Core.Tools.RoomPlanData();      // the build cleared the markers too
            Selected.Clear();
            SelectionChanged();
        }

        void MapBuildPanel() {
            Ui.Text("Model on the map");
            Theme.Tip("Everything made here is written with the map: new models, an MLO when you draw rooms, and the entities that place them.");
            // Two buttons share a row with a 4-pixel gap, so each takes half of what is left.
            float half = (GetContentRegionAvail().X - 4) / 2;
            if (Button("Box here", new Vector2(half, 0))) { Cursor3D = MapGround(); AddPrimitive(CreateKind.Box); }
            TutRect("map_box");
            Theme.Tip("A box on the ground at the middle of the view. Tab (or 1-5) to edit it like in MODEL mode.");
            SameLine(0, 4);
            if (Button("MLO rooms here", new Vector2(half, 0))) OpenPlanOnMap();
            TutRect("map_mlo");
            Theme.Tip("Opens the MLO Room Builder with its plan on the ground at the middle of the view: the rooms build right on the map.");
            // This button appears only when the current object has an entOf entry. The level
            // switches only if EditInPlace succeeds.
            if (Current != null && entOf.ContainsKey(Current.Id)) {
                if (Button("Edit this game model", new Vector2(-1, 0)) && EditInPlace(Current)) SetLevel(SubObject.Object);
                TutRect("map_edit");
                Theme.Tip("Makes your own copy of the selected game model, right where it is, and opens it in edit mode.");
            }
            if (Button("Import a 3D scene here...", new Vector2(half, 0)))
                ImportSceneOnMapDialog();
            TutRect("map_import");
            Theme.Tip("A Landenor scene (.mmx), a .glb / .obj or a GTA model, put on the ground at the middle of the view. It is saved with the map.");
            SameLine(0, 4);
            var ms = otherMode?.Scene;
            // The button is disabled without a MODEL scene or with an empty one. The ms null check
            // still guards the call.
            BeginDisabled(ms == null || ms.Objects.Count == 0);
            if (Button("My MODEL scene here", new Vector2(half, 0)) && ms != null)
                AskPlaceOnMap(ms, "MODEL scene", string.IsNullOrEmpty(CurrentFile) ? null : Path.GetDirectoryName(CurrentFile));
            EndDisabled();
            Theme.Tip("A copy of what you modeled in MODEL mode, on the ground at the middle of the view.");
            // MapBuildObjects is counted anew on every panel draw.
            int build = MapBuildObjects().Count;
            Ui.TextDisabled(build == 0 ? "Nothing modeled yet." : $"{build} object(s) modeled here, written to stream/build on save.");
        }

        void ImportSceneOnMapDialog() {
            var fd = new OpenFileDialog {
                Filter = "Scenes and models|*.mmx;*.fbx;*.glb;*.gltf;*.obj;*.ydr;*.yft;*.ydd|Landenor scene (*.mmx)|*.mmx|glTF (*.glb, *.gltf)|*.glb;*.gltf|Wavefront OBJ (*.obj)|*.obj|GTA V (*.ydr, *.yft, *.ydd)|*.ydr;*.yft;*.ydd",
                Title = "Import a 3D scene onto the map",
            };
            using (fd) {
                if (ShowFileDialog(fd) != DialogResult.OK) return;
                string path = fd.FileName;
                // An .mmx scene goes through AskPlaceOnMap. Every other format is imported at the
                // ground point in the middle of the view.
                if (path.EndsWith(".mmx", StringComparison.OrdinalIgnoreCase)) {
                    Scene src;
                    try { src = SceneIO.Load(path); }
                    catch (Exception e) { SetStatus("Could not open the scene: " + e.Message); return; }
                    AskPlaceOnMap(src, Path.GetFileNameWithoutExtension(path), Path.GetDirectoryName(path));
                    return;
                }
                var pos = MapGround();
                var list = ImportFile(path, pos);
                importReportOpen = false;
                // Imported objects and their parents are each handled once. The folder is emptied
                // first so that MapAdopt moves them into the build folder.
                foreach (var x in list.Concat(list.Select(Scene.Parent).Where(x => x != null)).Distinct()) {
                    x!.Folder = "";
                    MapAdopt(x!);                                   // map mode: it is modeling for the map
                }
                Selected.Clear(); foreach (var o in list) Selected.Add(o.Id);
                SelectionChanged();
                SetStatus($"{Path.GetFileName(path)}: {list.Count} object(s) on the map, saved with it.");
            }
        }
    }
}
