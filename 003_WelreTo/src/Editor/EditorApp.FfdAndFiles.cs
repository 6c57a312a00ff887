/*
 * Runs the interactive editing of a free-form deformation cage and the scene's file operations:
 * new, open, save, OBJ export, texture picking, drag-and-drop and model import. FfdMouse drives a
 * pick, select, drag and box-select cycle through fields shared with FfdOverlay, which draws the
 * lattice and selection box, and with FfdFields, the panel that starts or stops editing and resets
 * or refits the cage. NewScene and OpenFile both replace the scene and clear undo, selection,
 * caches and tool state together. NewScene, and DropFile before it calls OpenFile, ask through
 * ConfirmDiscard, which may call Save. ImportFilesAsync queues background import tasks that
 * PumpImports drains in order, drawing a progress window while any remain.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;
using System.Windows.Forms;
using WelreTo.Core.Scenes;
using WelreTo.Rendering;
using WelreTo.UI;
using Vector3 = System.Numerics.Vector3;

namespace WelreTo.Editor
{
    // Landenor: a native GTA V modding editor. 3ds Max interface language
    // (viewports, command panel, modeling ribbon, asset browser, status strip),
    // GTA V mechanics underneath.
    public sealed partial class EditorApp : IDisposable, WelreTo.Core.Addons.IAddonHost
    {
        #region FFD cage editing

        /// <summary>
        /// Takes the hovered viewport, but once a drag has begun it keeps using modal.Vp, the
        /// viewport the press happened in, so crossing into another viewport does not switch the
        /// camera mid-drag.
        /// </summary>
        private void FfdMouse(Viewport hv)
        {
            // The cage edit ends when its object or its modifier is gone.
            if (ffdObj == null || ffdMod == null || !Scene.Objects.Contains(ffdObj) || !ffdObj.Modifiers.Contains(ffdMod))
            {
                // Leaving the FfdPoints mode also stops FfdOverlay from drawing, since the overlay
                // checks modal.Kind.
                modal.Kind = ModalKind.None;
                return;
            }
            // Right-click cancels only when no drag is running; during a drag it is ignored.
            if (Input.Pressed(System.Windows.Forms.MouseButtons.Right) && !ffdDragging)
            {
                modal.Kind = ModalKind.None;       // right-click leaves the cage, like Esc
                return;
            }
            var vp = ffdDragging ? modal.Vp : hv;
            if (vp == null) return;
            // Hover is recomputed only while idle, so during a drag or box the value from the
            // press is kept. It is -1 while ImGui owns the mouse, so clicks on panels never pick a
            // cage point.
            if (!ffdDragging && !ffdBox.HasValue)
                ffdHover = ImGuiNET.ImGui.GetIO().WantCaptureMouse ? -1 : FfdPick(vp, Input.Mouse);
            if (Input.Pressed(System.Windows.Forms.MouseButtons.Left) && !ImGuiNET.ImGui.GetIO().WantCaptureMouse)
            {
                bool additive = Input.Shift;
                if (ffdHover >= 0)
                {
                    // Shift toggles the point in or out. A plain click on an unselected point
                    // replaces the selection, while a plain click on an already selected point
                    // keeps the whole group so it can be dragged together.
                    if (additive) { if (!ffdSel.Remove(ffdHover)) ffdSel.Add(ffdHover); }
                    else if (!ffdSel.Contains(ffdHover)) { ffdSel.Clear(); ffdSel.Add(ffdHover); }
                    // A Shift-click that just removed the point from the selection does not start
                    // a drag.
                    if (ffdSel.Contains(ffdHover))
                    {
                        // Snapshot the full offset grid, so undo puts it back.
                        Undo.Record("Move FFD points", Scene);
                        modal.Vp = vp;
                        ffdDragging = true;
                        // ffdGrab anchors the drag plane and axis line. ffdStart keeps every
                        // offset as it was at the press, so each frame sets start plus total
                        // motion instead of adding up per-frame steps.
                        ffdGrab = FfdWorld(ffdHover);
                        ffdStart = new Vector3[ffdMod.Count];
                        for (int i = 0; i < ffdMod.Count; i++) ffdStart[i] = ffdMod.Offset(i);
                        modal.MouseStart = Input.Mouse;
                    }
                }
                else
                {
                    // Clicking empty space starts a box; without Shift the old selection is
                    // dropped first, and on release the boxed points are added.
                    if (!additive) ffdSel.Clear();
                    ffdBox = Input.Mouse;
                    modal.Vp = vp;
                }
                FfdHeader();
            }
            if (ffdDragging)
            {
                // Releasing the button ends the drag and marks the scene dirty; the undo snapshot
                // was already taken at the press.
                if (!Input.Down(System.Windows.Forms.MouseButtons.Left))
                {
                    ffdDragging = false;
                    Dirty = true;
                    FfdHeader();
                }
                else
                {
                    var cam = vp.Camera;
                    var nrm = Vector3.Normalize(cam.Forward);
                    // Intersects the mouse ray with the plane through ffdGrab facing the camera.
                    // When the ray is almost parallel to it (dot below 1e-6) it returns ffdGrab
                    // itself rather than dividing by near zero.
                    Vector3 PlaneHit(Vector2 m)
                    {
                        var ray = RayAt(vp, m);
                        float d2 = Vector3.Dot(ray.Direction, nrm);
                        return Math.Abs(d2) < 1e-6f
                            ? ffdGrab : ray.Origin + ray.Direction * (Vector3.Dot(ffdGrab - ray.Origin, nrm) / d2);
                    }
                    // World displacement between the press and the current cursor on that plane,
                    // e.g. hits at (1, 0, 0) then (1.5, 0, 0.2) give w = (0.5, 0, 0.2).
                    var w = PlaneHit(Input.Mouse) - PlaneHit(modal.MouseStart);
                    // With an axis lock (0 = X, 1 = Y, 2 = Z), w is replaced by motion along that
                    // axis only: the difference of the two ray parameters on the line through
                    // ffdGrab, times the unit axis.
                    if (ffdAxis >= 0)
                    {
                        var ax = ffdAxis == 0 ? Vector3.UnitX : ffdAxis == 1 ? Vector3.UnitY : Vector3.UnitZ;
                        var ray = RayAt(vp, Input.Mouse);
                        var ray0 = RayAt(vp, modal.MouseStart);
                        float t1 = WelreTo.Core.Scenes.Picking.RayLineParam(ref ray, ffdGrab, ax);
                        float t0 = WelreTo.Core.Scenes.Picking.RayLineParam(ref ray0, ffdGrab, ax);
                        w = ax * (t1 - t0);
                    }
                    // Each component is snapped on its own, so the total move from the start lands
                    // on grid steps, not the points' positions.
                    if (SnapActive && GridStep > 0)
                        w = new Vector3(SnapValue(w.X, GridStep), SnapValue(w.Y, GridStep), SnapValue(w.Z, GridStep));
                    // Offsets live in object space. The world step goes through the inverse world
                    // matrix with TransformNormal, which drops translation, so on an object scaled
                    // by 2 a 1 m drag becomes 0.5 units of offset.
                    Matrix4x4.Invert(ffdObj.World, out var inv);
                    var dl = Vector3.TransformNormal(w, inv);      // world step to object space
                    foreach (int i in ffdSel) ffdMod.SetOffset(i, ffdStart[i] + dl);
                    ffdObj.Touch();
                    SetStatus($"Move {ffdSel.Count} FFD point(s)  {w.X:0.###}, {w.Y:0.###}, {w.Z:0.###} m");
                }
            }
            else if (ffdBox is { } p0)
            {
                // While the button stays down the box just grows; FfdOverlay draws it from ffdBox
                // to the cursor.
                if (Input.Down(System.Windows.Forms.MouseButtons.Left)) { }
                else
                {
                    var p1 = Input.Mouse;
                    ffdBox = null;
                    var lo = Vector2.Min(p0, p1);
                    var hi = Vector2.Max(p0, p1);
                    // A release within 3 pixels of the press counts as a click on empty space and
                    // adds nothing. Points that CageScreen cannot place on screen are never boxed.
                    if (Vector2.Distance(p0, p1) >= 3)
                    {
                        for (int i = 0; i < ffdMod.Count; i++)
                            if (CageScreen(vp, FfdWorld(i), out var s) && s.X >= lo.X && s.Y >= lo.Y && s.X <= hi.X && s.Y <= hi.Y)
                                ffdSel.Add(i);
                    }
                    FfdHeader();
                }
            }
        }

        /// <summary>
        /// Draws only in FfdPoints mode with a cage set. Each point links to its next neighbour
        /// along i, j and k, so every lattice edge is drawn once, and a segment is skipped when
        /// either end fails CageScreen.
        /// </summary>
        private void FfdOverlay(ImGuiNET.ImDrawListPtr dl, Viewport vp)
        {
            if (modal.Kind != ModalKind.FfdPoints || ffdMod == null || ffdObj == null) return;
            var m = ffdMod;
            uint line = 0xC0FFB040, col = 0xFF60D0FF, selCol = 0xFF30A0FF, hov = ImGuiNET.ImGui.ColorConvertFloat4ToU32(Theme.Gold);
            void Seg(int a, int b)
            {
                if (CageScreen(vp, FfdWorld(a), out var s0) && CageScreen(vp, FfdWorld(b), out var s1))
                    dl.AddLine(s0, s1, line, 1.2f);
            }
            // Lattice lines between neighbours.
            for (int k = 0; k < m.Nz; k++)
                for (int j = 0; j < m.Ny; j++)
                    for (int i = 0; i < m.Nx; i++)
                    {
                        int ix = m.Index(i, j, k);
                        if (i + 1 < m.Nx) Seg(ix, m.Index(i + 1, j, k));
                        if (j + 1 < m.Ny) Seg(ix, m.Index(i, j + 1, k));
                        if (k + 1 < m.Nz) Seg(ix, m.Index(i, j, k + 1));
                    }
            for (int i = 0; i < m.Count; i++)
            {
                if (!CageScreen(vp, FfdWorld(i), out var s)) continue;
                bool sel = ffdSel.Contains(i);
                // Hover wins over selection for both size and colour: half-size 6 px hovered, 5
                // selected, 4 otherwise, plus a 1 px dark outline.
                float rad = i == ffdHover ? 6 : sel ? 5 : 4;
                dl.AddRectFilled(s - new Vector2(rad), s + new Vector2(rad), i == ffdHover ? hov : sel ? selCol : col);
                dl.AddRect(s - new Vector2(rad + 1), s + new Vector2(rad + 1), 0xFF202020);
            }
            // The box is drawn only in the viewport where it was started.
            if (ffdBox is { } p0 && modal.Vp == vp)
            {
                dl.AddRectFilled(Vector2.Min(p0, Input.Mouse), Vector2.Max(p0, Input.Mouse), 0x2030A0FF);
                dl.AddRect(Vector2.Min(p0, Input.Mouse), Vector2.Max(p0, Input.Mouse), 0xC030A0FF);
            }
        }

        // Points per axis (2 to 8) and the control-point editing of the cage.
        private bool FfdFields(WelreTo.Core.Modifiers.FfdModifier m, Action<string> label)
        {
            // Returns true when anything in the panel changed the modifier; c is the current
            // object the modifier belongs to.
            bool edited = false; var c = Current;
            label("Points");
            int[] r = { m.Nx, m.Ny, m.Nz };
            // The drag is clamped to 2..8 points per axis. Old point indices no longer match a new
            // grid, so selection and hover are cleared when this is the cage being edited.
            if (ImGuiNET.ImGui.DragInt3("##ffdres", ref r[0], 0.05f, 2, 8))   // up to a 8x8x8 cage
            {
                m.SetResolution(r[0], r[1], r[2]); edited = true;
                if (ffdMod == m) { ffdSel.Clear(); ffdHover = -1; }
            }
            Theme.Tip("Control points per axis (2x2x2, 3x3x3, 4x4x4; each axis can differ). Changing it resets the points.");
            edited |= ImGuiNET.ImGui.Checkbox("Only in volume", ref m.InsideOnly);
            Theme.Tip("On: only the points inside the cage move. Off: the whole mesh follows.");
            var editing = modal.Kind == ModalKind.FfdPoints && ffdMod == m;
            if (Theme.Toggle(editing ? "Editing control points (Esc)##ffded" : "Edit control points##ffded", editing, new Vector2(-1, 0)))
            {
                // The same toggle button both enters and leaves editing; entering uses c! and so
                // expects a current object.
                if (editing) modal.Kind = ModalKind.None; else BeginFfdEdit(c!, m);
            }
            Theme.Tip("Shows the cage on the object: click points, drag to move them (X / Y / Z lock an axis).");
            // Each button gets half the row minus the 4 px gap that SameLine(0, 4) puts between
            // them.
            float half2 = (ImGuiNET.ImGui.GetContentRegionAvail().X - 4) / 2;
            // Both are full snapshot undos: reset clears every offset, conform
            // refits the grid to the object. Discrete, so they always record.
            if (ImGuiNET.ImGui.Button("Reset##ffd", new Vector2(half2, 0)) && c != null)
            {
                Undo.Record("Reset FFD", Scene);
                for (int t = 0; t < m.Count; t++) m.SetOffset(t, default);
                edited = true;
            }
            Theme.Tip("Puts every point back in place.");
            ImGuiNET.ImGui.SameLine(0, 4);
            if (ImGuiNET.ImGui.Button("Conform##ffd", new Vector2(half2, 0)) && c != null)
            {
                Undo.Record("Conform FFD", Scene);
                // The cage is fitted to the mesh as evaluated by only the modifiers below this
                // one, so it wraps the shape it deforms. If the modifier is not in the stack,
                // IndexOf gives -1, Math.Max turns that into 0 and the base mesh is used.
                int fi = c.Modifiers.IndexOf(m);
                m.Fit(WelreTo.Core.Modifiers.ModifierStack.Evaluate(c.Mesh,
                    c.Modifiers.Take(Math.Max(0, fi)).ToList(), false, false), true);
                edited = true;
            }
            Theme.Tip("Fits the cage to the object again (and resets the points).");
            // Touch runs only when something changed, so idle frames leave the object alone.
            if (edited) c?.Touch();
            return edited;
        }
        #endregion

        /// <summary>
        /// Returns whether the caller may go on. Yes returns Save's result, so a cancelled save
        /// dialog or a failed write stops the caller; No goes on without saving.
        /// </summary>
        public bool ConfirmDiscard()
        {
            if (!Dirty) return true;
            var r = MessageBox.Show(form, "Save changes to the current scene?", "Landenor",
                MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
            if (r == DialogResult.Cancel) return false;
            if (r == DialogResult.Yes) return Save(false);
            return true;
        }

        public void NewScene()
        {
            if (!ConfirmDiscard()) return;
            // Every piece of state tied to the old scene is cleared along with it: undo, active
            // id, object and sub-object selection, edge cache and tool state.
            Scene = new Scene();
            Undo.Clear();
            lastAdd = null;
            ActiveId = -1;
            Selected.Clear(); subSel.Clear();
            Level = WelreTo.Core.Mesh.SubObject.Object;
            CurrentFile = null; Dirty = false;
            renderer.Invalidate(); edgeCache.Clear();
            ResetForge();
            cubeProj = null; decalPlace = null; showMode = 0; showModeHidden = null;
            SetStatus("New scene");
        }

        public void OpenFile(string path)
        {
            // In map mode the path goes to the map workflow instead of being loaded as a scene.
            if (MapMode) { OpenMapWork(path); return; }
            try
            {
                // Load runs first; if it throws, nothing below has run and the current scene stays
                // as it was.
                Scene = WelreTo.Core.Scenes.SceneIO.Load(path);
                lastAdd = null;
                ActiveId = -1;
                Undo.Clear();
                Selected.Clear(); subSel.Clear();
                Level = WelreTo.Core.Mesh.SubObject.Object;
                CurrentFile = path; Dirty = false;
                renderer.Invalidate(); edgeCache.Clear();
                ResetForge();
                cubeProj = null; decalPlace = null; showMode = 0; showModeHidden = null;
                // A loose cube authored as a bound: draw it as its wireframe,
                // like a typebounds, instead of a solid white box.
                foreach (var o in Scene.Objects)
                    if (o.GtaType == WelreTo.Core.Scenes.GtaObjectType.CollisionBound
                        && o.Folder != PlanFolder
                        && o.Mesh.Verts.Count == 8 && o.Mesh.Faces.Count == 6)
                        o.Gta.BoundsOnly = true;
                // Textures are looked up in the scene file's own folder, and cached lookups from
                // the previous scene are dropped.
                renderer.Textures.SearchFolders.Clear();
                renderer.Textures.SearchFolders.Add(Path.GetDirectoryName(Path.GetFullPath(path))!);
                renderer.Textures.ClearResolveCache();
                FrameSelection(Viewports[3]);
                LoadPaintSets();
                // Opening an autosave is a crash recovery, not a project, so
                // keep it out of the Recent list.
                var music = Path.Combine("Landenor", "autosave");
                // Paths containing the autosave folder segment, built with the platform separator,
                // are not added to Recent.
                if (!path.Contains(music)) AddRecent(path);
                SetStatus($"Opened {Path.GetFileName(path)} ({Scene.Objects.Count} objects)");
            }
            catch (Exception e)
            {
                // Under inApi the exception goes back to the caller instead of a message box.
                if (inApi) throw;
                MessageBox.Show(form, "Could not open the scene:\n" + e.Message, "Landenor",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Returns true only when the file was written. Save As, or a scene with no file yet, asks
        /// for a path first.
        /// </summary>
        public bool Save(bool saveAs)
        {
            if (MapMode) return SaveMapWork(saveAs);
            string? path = CurrentFile;
            if (saveAs || path == null)
            {
                using (var dlg = new SaveFileDialog
                {
                    Filter = SceneFilter,
                    Title = "Save scene",
                    FileName = path != null ? Path.GetFileName(path) : "scene.mmx",
                })
                {
                    // Keys are released on both the cancel and the OK path of the dialog.
                    if (ShowFileDialog(dlg) != System.Windows.Forms.DialogResult.OK) { Input.ReleaseAllKeys(); return false; }
                    path = dlg.FileName;
                    Input.ReleaseAllKeys();
                }
            }
            try
            {
                // CurrentFile is set before the write, so after a failure it still points at the
                // new path while Dirty stays true.
                CurrentFile = path;
                // Paint is baked before the write so the file includes it, and the existing file
                // is backed up before SceneIO overwrites it.
                BakeAllPaint();
                // Copy the existing file before overwriting it.
                BackupBeforeSave(path);
                WelreTo.Core.Scenes.SceneIO.Save(Scene, path);
                AddRecent(path);
                Dirty = false;
                SetStatus("Saved " + Path.GetFileName(path));
                return true;
            }
            catch (Exception e)
            {
                if (inApi) throw;
                MessageBox.Show(form, "Could not save:\n" + e.Message, "Landenor",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
        }

        public void ExportObj(bool selectedOnly)
        {
            using (var dlg = new SaveFileDialog
            {
                Filter = "Wavefront OBJ (*.obj)|*.obj",
                Title = "Export OBJ for Sollumz",
                FileName = "landenor_export.obj",
            })
            {
                if (ShowFileDialog(dlg) != System.Windows.Forms.DialogResult.OK) { Input.ReleaseAllKeys(); return; }
                Input.ReleaseAllKeys();
                try
                {
                    // Both the flag and the current selection are passed on, so SceneIO chooses
                    // whether to export all objects or only the selected ones.
                    WelreTo.Core.Scenes.SceneIO.ExportObj(Scene, dlg.FileName, selectedOnly, Selected);
                    SetStatus("Exported " + Path.GetFileName(dlg.FileName) + " (Y-up, vertex colours kept)");
                }
                catch (Exception e)
                {
                    MessageBox.Show(form, "Export failed:\n" + e.Message, "Landenor",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
        }

        public string? PickTexture()
        {
            using (var dlg = new OpenFileDialog
            {
                Filter = "Textures (*.dds;*.png;*.jpg;*.bmp)|*.dds;*.png;*.jpg;*.jpeg;*.bmp|All files (*.*)|*.*",
                Title = "Choose a texture",
            })
            {
                // Returns null when the dialog is cancelled.
                string? r = ShowFileDialog(dlg) == System.Windows.Forms.DialogResult.OK ? dlg.FileName : null;
                Input.ReleaseAllKeys();
                return r;
            }
        }

        public void DropFile(string path)
        {
            // A folder counts as a streaming world if it has a stream subfolder or any .ymap,
            // .ytyp or .ydr among its first 5000 files; Take caps the scan on large trees.
            if (Directory.Exists(path))
            {
                // A project folder with stream\ data in it is a streaming world.
                if (Directory.Exists(Path.Combine(path, "stream"))
                    || Directory.EnumerateFiles(path, "*.*", SearchOption.AllDirectories).Take(5000)
                       .Any(f => f.EndsWith(".ymap", StringComparison.OrdinalIgnoreCase)
                            || f.EndsWith(".ytyp", StringComparison.OrdinalIgnoreCase)
                            || f.EndsWith(".ydr", StringComparison.OrdinalIgnoreCase)))
                    OpenStreamFolder(path);
                else SetStatus("No map files (.ymap, .ytyp, .ydr) in " + path);
                return;
            }
            string ext = Path.GetExtension(path).ToLowerInvariant();
            // Order matters: scene files first, then splat scans, which are tried before the
            // general model importer, then textures.
            if (ext == ".mmx")
            {
                if (ConfirmDiscard()) OpenFile(path);
            }
            else if (TryImportSplat(path, null, false))
            {   // Gaussian splat scans keep their soft look, they can't survive as a mesh
            }
            else if (WelreTo.Core.IO.ModelImporter.CanImport(path))
                ImportFilesAsync(new[] { path });
            else if (ext is ".dds" or ".png" or ".jpg" or ".jpeg" or ".bmp")
            {
                // A dropped texture makes its own material, and gets applied if
                // something is selected (the 3ds Max material drop).
                string name = Path.GetFileNameWithoutExtension(path).ToLowerInvariant();
                // The material is named after the file in lower case with a 0.8 grey base colour,
                // applied to the selection if there is one, and opened in the material editor.
                var mat = Scene.AddMaterial(name, new Vector3(0.8f));
                mat.DiffuseTexture = path;
                mat.Shader = "default";
                if (Selected.Count > 0) AssignMaterial(mat.Id);
                selectedMaterial = mat.Id;
                materialEditorOpen = true;
                SetStatus("Material " + name + " created from the dropped texture");
            }
            else SetStatus(ext + " files are not supported.");
        }

        public void ImportDialog()
        {
            using (var dlg = new OpenFileDialog
            {
                Filter = "All supported|*.fbx;*.glb;*.gltf;*.obj;*.ydr;*.ydd;*.yft;*.ybn;*.xml;*.ply;*.spz;*.splat|"
                       + "Gaussian splat scans (*.ply;*.spz;*.splat)|*.ply;*.spz;*.splat|"
                       + "GTA V (*.ydr;*.ydd;*.yft;*.ybn)|*.ydr;*.ydd;*.yft;*.ybn|"
                       + "CodeWalker XML (*.ydr.xml, *.yft.xml...)|*.xml|"
                       + "FBX (*.fbx)|*.fbx|glTF binary (*.glb)|*.glb|glTF (*.gltf)|*.gltf|"
                       + "Wavefront OBJ (*.obj)|*.obj|All files (*.*)|*.*",
                Title = "Import model",
                Multiselect = true,
                InitialDirectory = Settings.LastFolder is { } d && Directory.Exists(d) ? d : "",
            })
            {
                bool ok = ShowFileDialog(dlg) == System.Windows.Forms.DialogResult.OK;
                Input.ReleaseAllKeys();
                if (!ok) return;
                // The folder of the first chosen file is remembered as the next starting folder.
                Settings.LastFolder = Path.GetDirectoryName(dlg.FileNames[0]);
                Settings.Save();
                ImportFilesAsync(dlg.FileNames);
            }
        }

        /// <summary>
        /// A scale of zero or less falls back to 1.
        /// </summary>
        private WelreTo.Core.IO.ImportOptions ImportOpts() => new()
        {
            YUpToZUp = Settings.ImportYUp,
            Scale = Settings.ImportScale <= 0 ? 1 : Settings.ImportScale,
            AutoSmoothAngle = Settings.ImportSmoothAngle,
            MergeIntoOne = Settings.ImportMerge,
        };

        public List<WelreTo.Core.Scenes.SceneObject> ImportFile(string path,
            Vector3? at = null, Quaternion? rot = null, Vector3? scale = null)
        {
            // Synchronous import. A splat returns the newest object (highest Id) whose SplatFile
            // matches the path; a failed model import returns an empty list after reporting.
            if (TryImportSplat(path, at, true))
                return Scene.Objects.Where(x => string.Equals(x.SplatFile, path, StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(x => x.Id).Take(1).ToList();
            WelreTo.Core.IO.ImportResult res;
            var sw = System.Diagnostics.Stopwatch.StartNew();
            try { res = WelreTo.Core.IO.ModelImporter.Import(path, ImportOpts()); }
            catch (Exception e) { ImportFailed(path, e); return new(); }
            return AddImported(path, res, at, sw, rot, scale);
        }

        private void ImportFailed(string path, Exception e)
        {
            importReportTitle = "Import failed: " + Path.GetFileName(path);
            importReport.Clear();
            importReport.Add(e.Message);
            importReportOpen = true;
            SetStatus("Import failed: " + e.Message);
        }

        public void ImportFilesAsync(IEnumerable<string> paths, Vector3? at = null,
            Quaternion? rot = null, Vector3? scale = null, Func<string, string>? prepare = null)
        {
            var opt = ImportOpts();
            foreach (string p in paths)
            {
                // Splats are handled here at once unless a prepare function is given; prepare then
                // maps the path inside the task, and the options are captured once when the batch
                // is queued.
                if (prepare == null && TryImportSplat(p, at, false)) continue;
                pendingImports.Add(new PendingImport
                {
                    Path = p, At = at, Rot = rot, Scale = scale,
                    Sw = System.Diagnostics.Stopwatch.StartNew(),
                    Task = Task.Run(() => WelreTo.Core.IO.ModelImporter.Import(prepare != null ? prepare(p) : p, opt)),
                });
                // importTotal counts queued files for the progress text and bar.
                importTotal++;
            }
        }

        private void PumpImports()
        {
            // Results are taken only from the front of the queue, so a file that finishes early
            // waits behind an earlier one and models are added in request order.
            while (pendingImports.Count > 0 && pendingImports[0].Task.IsCompleted)
            {
                var pd = pendingImports[0];
                pendingImports.RemoveAt(0);
                importDone++;
                if (pd.Task.IsFaulted)
                    ImportFailed(pd.Path, pd.Task.Exception?.InnerException ?? pd.Task.Exception!);
                else
                    AddImported(pd.Path, pd.Task.Result, pd.At, pd.Sw, pd.Rot, pd.Scale);
            }
            // Counters reset once the queue is empty, so the next batch counts from zero.
            if (pendingImports.Count == 0) { importTotal = importDone = 0; return; }
            var f = pendingImports[0];
            ImGuiNET.ImGui.SetNextWindowPos(new Vector2(gpu.Width / 2f, menuH + toolbarH + 50),
                ImGuiNET.ImGuiCond.Always, new Vector2(0.5f, 0));
            ImGuiNET.ImGui.SetNextWindowBgAlpha(0.92f);
            ImGuiNET.ImGui.Begin("##importprogress", ImGuiNET.ImGuiWindowFlags.NoDecoration
                | ImGuiNET.ImGuiWindowFlags.AlwaysAutoResize | ImGuiNET.ImGuiWindowFlags.NoMove
                | ImGuiNET.ImGuiWindowFlags.NoSavedSettings | ImGuiNET.ImGuiWindowFlags.NoFocusOnAppearing);
            ImGuiNET.ImGui.Text($"Importing {Path.GetFileName(f.Path)}   ({importDone + 1}/{importTotal})");
            // A looping wave as progress; the elapsed time of the current file
            // shows in the bar.
            float wave = (float)(ImGuiNET.ImGui.GetTime() % 1.2) / 1.2f;
            // wave loops 0 to 1 every 1.2 s. With 3 files, 1 done and wave 0.5, the bar shows (1 +
            // 0.5) / 3 = 0.5.
            float prog = importTotal > 1 ? (importDone + wave) / importTotal : wave;
            ImGuiNET.ImGui.ProgressBar(prog, new Vector2(320, 0), $"{f.Sw.Elapsed.TotalSeconds:0.0} s");
            Ui.TextDisabled("You can keep working; the model appears when it is ready.");
            ImGuiNET.ImGui.End();
        }
    }
}
