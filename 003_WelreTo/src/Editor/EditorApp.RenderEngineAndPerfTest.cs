/*
 * Locates an external render executable, draws one texture-slot row in the ImGui property panel,
 * runs a scripted performance profile and pumps the API from a background tick. PerfFull is a
 * coroutine: the caller iterates it, and each yielded Frames(n) lets n frames render before the
 * script continues. It builds heavy scenes and times work two ways. PerfMeasure samples the CPU
 * time of each frame while a per-frame action runs, and PerfTime times one synchronous call. Both
 * append to the shared perfLines list, which PerfFull clears at the start and writes to perf.txt
 * at the end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using ImGuiNET;
using WelreTo.Core.Mesh;
using WelreTo.Core.Scenes;
using WelreTo.Rendering;
using WelreTo.UI;
using SharpDX.Direct3D11;
using Primitives = WelreTo.Core.Mesh.Primitives;

namespace WelreTo.Editor
{
    public sealed partial class EditorApp : IDisposable, WelreTo.Core.Addons.IAddonHost
    {
        /// <summary>
        /// Returns photoFolder whenever it is not null, even when it is empty; otherwise it returns
        /// a subfolder of the user's Pictures folder.
        /// </summary>
        public string PicturesFolder => photoFolder ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "Landenor");
        static string PhotoScript => Path.Combine(PythonFolder, "render", "photo_render.py");
        /// <summary>
        /// Returns the configured path if that file exists. Otherwise it scans both Program Files
        /// roots and returns the candidate with the highest version, or null when none is found.
        /// For example, folders whose names carry 3.6 and 4.1 yield versions 3.6 and 4.1, and the
        /// 4.1 executable wins.
        /// </summary>
        public string FindRenderEngine()
        {
            if (!string.IsNullOrEmpty(Settings.RenderEngine) && File.Exists(Settings.RenderEngine)) return Settings.RenderEngine;
            var found = new System.Collections.Generic.List<(Version Ver, string Exe)>();
            foreach (var root in new[] { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                                          Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) })
            {
                // GetFolderPath returns an empty string for a special folder that does not exist
                // on this machine, so that root is skipped.
                if (string.IsNullOrEmpty(root)) continue;
                var bf = Path.Combine(root, "Blender Foundation");
                if (Directory.Exists(bf))
                    foreach (var dir in Directory.GetDirectories(bf))
                    {
                        var exe = Path.Combine(dir, "blender.exe");
                        if (!File.Exists(exe)) continue;
                        // Only the first major.minor pair in the folder name counts, so a name
                        // ending in 4.1.2 ranks as 4.1. A name with no digits gets 0.0, which
                        // ranks below every parsed version.
                        var m = System.Text.RegularExpressions.Regex.Match(Path.GetFileName(dir), @"(\d+)\.(\d+)");
                        found.Add((m.Success ? new Version(int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value)) : new Version(0, 0), exe));
                    }
                // Steam distribution of Blender
                var steam = Path.Combine(root, "Steam", "steamapps", "common", "Blender", "blender.exe");
                // The fixed version 0.1 ranks this executable above unnumbered folders (0.0) and
                // below any numbered install.
                if (File.Exists(steam)) found.Add((new Version(0, 1), steam));
            }
            // OrderByDescending is stable, so on equal versions the candidate found first,
            // scanning Program Files before Program Files (x86), is returned.
            return found.OrderByDescending(f => f.Ver).Select(f => f.Exe).FirstOrDefault();
        }
        /// <summary>
        /// True only while a photo render process has been started and is still running.
        /// </summary>
        public bool PhotoRendering => photoProc != null && !photoProc.HasExited;

        /// <summary>
        /// Draws a label, a square thumbnail, an editable path, a pick button and a clear button,
        /// and writes any change back through path. Every change sets Dirty. When enabled is false,
        /// the whole row is greyed and non-interactive.
        /// </summary>
        void TexSlot(string label, ref string path, bool enabled)
        {
            // Scoping IDs by label keeps the "##p", "..." and "x" widgets distinct across several
            // slots in one window, so each label must be unique there.
            ImGui.PushID(label);
            if (!enabled) ImGui.BeginDisabled();
            ImGui.AlignTextToFramePadding(); Ui.Text(label); ImGui.SameLine(86);
            float s = ImGui.GetFrameHeight(); Vector2 q = ImGui.GetCursorScreenPos();
            // The dummy reserves the thumbnail square as an item, so IsItemHovered below refers to
            // the thumbnail and not to the label.
            ImGui.Dummy(new Vector2(s, s));
            var draw = ImGui.GetWindowDrawList();
            // Resolve yields null when the stored path cannot be found as a file. The slot then
            // shows as empty, and the warning further down fires.
            var abs = path != null ? renderer.Textures.Resolve(path) : null;
            var view = abs != null ? renderer.Textures.Thumb(abs) : null;
            if (view != null)
                draw.AddImage(imgui.IdOf(view), q, q + new Vector2(s, s));
            else
                draw.AddRectFilled(q, q + new Vector2(s, s), 0xFF2A2A2A, 2f);     // empty slot
            draw.AddRect(q, q + new Vector2(s, s), 0xFF505050, 2f);
            // Hovering a loaded thumbnail shows a 192-pixel preview with the file name.
            if (view != null && ImGui.IsItemHovered())
            {
                ImGui.BeginTooltip();
                ImGui.Image(imgui.IdOf(view), new Vector2(192, 192));
                Ui.TextDisabled(Path.GetFileName(abs));
                ImGui.EndTooltip();
            }
            ImGui.SameLine(0, 4);
            string cur = path ?? "";
            // This leaves 62 pixels to the right for the two buttons.
            ImGui.SetNextItemWidth(ImGui.GetContentRegionAvail().X - 62f);
            // Clearing the text stores null instead of "", so an empty slot is always null. Input
            // is capped at 260 characters.
            if (ImGui.InputTextWithHint("##p", "none", ref cur, 260)) { path = cur.Length > 0 ? cur : null; Dirty = true; }
            ImGui.SameLine();
            // The picked file is reloaded so a changed file with the same path shows its new
            // contents; every change of the path marks the document dirty.
            if (ImGui.Button("...")) { var pick = PickTexture(); if (pick != null) { path = pick; renderer.Textures.Reload(pick); Dirty = true; } }
            ImGui.SameLine();
            if (ImGui.Button("x")) { path = null; Dirty = true; }
            if (!enabled) ImGui.EndDisabled();
            // The marker is drawn after EndDisabled, and only for an enabled slot whose non-null
            // path does not resolve.
            if (enabled && path != null && renderer.Textures.Resolve(path) == null) { ImGui.SameLine(); Ui.TextColored(new Vector4(1, .5f, .4f, 1), "!"); Theme.Tip("File not found. Use a full path or add a texture folder in Utilities."); }
            ImGui.PopID();
        }

        #region perf
        // A performance profile for Landenor. Creates a deliberately heavy scene and
        // reports, in milliseconds, what the expensive common operations cost.
        // It writes perf.txt in the self-test folder, with one line per measurement,
        // so the numbers can be read without any window.
        IEnumerable<object> PerfMeasure(string label, int frames, Action<int> perFrame = null)
        {
            // Each iteration runs perFrame(i), waits one frame and then reads that frame's CPU
            // time. The first three frames are not sampled. With 60 frames there are 57 samples,
            // the median is sorted index 28 and the 95% figure is index (int)(57*0.95) = 54. With
            // three frames or fewer, both figures report 0.
            var ms = new List<double>();
            // Resetting the worst frame and zeroing the profile counters makes ProfileText and
            // WorstFrameText describe only this measurement.
            ResetWorstFrame();
            // The keys are copied first, so the dictionary is not enumerated while its values are
            // written.
            foreach (var k in FrameProfile.Keys.ToList()) FrameProfile[k] = 0;
            for (int i = 0; i < frames; i++)
            {
                perFrame?.Invoke(i);
                yield return Frames(1);
                if (i >= 3) ms.Add(LastFrameCpuMs);   // skip the first frames, still warming up
            }
            ms.Sort();
            // For an even count, this takes the upper of the two middle samples.
            double median = ms.Count > 0 ? ms[ms.Count / 2] : 0;
            double p95 = ms.Count > 0 ? ms[(int)(ms.Count * 0.95)] : 0;
            var line = $"PERF {label}: median {median:0.0} ms, 95% {p95:0.0} ms | {ProfileText(5)} | {WorstFrameText()}";
            perfLines.Add(line);
            Note(line);
        }

        /// <summary>
        /// SetLevel is called only when the sub-object level actually changes.
        /// </summary>
        void Lv(SubObject l) { if (Level != l) SetLevel(l); }
        /// <summary>
        /// Times one synchronous call. If the call throws, the exception message is noted, and the
        /// elapsed time up to the throw is still recorded and returned.
        /// </summary>
        double PerfTime(string label, Action a)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            try { a(); } catch (Exception e) { Note("PERF " + label + ": threw " + e.Message); }
            double ms = sw.Elapsed.TotalMilliseconds;
            var line = $"PERF {label}: {ms:0} ms";
            perfLines.Add(line);
            Note(line);
            return ms;
        }

        /// <summary>
        /// Runs as a coroutine, so the profile advances only as the caller iterates it. It starts
        /// from a fresh scene in perspective, shaded, object-mode view with the Object tab, so
        /// every run measures the same setup.
        /// </summary>
        IEnumerable<object> PerfFull()
        {
            perfLines.Clear();
            Fresh(); if (MapMode) SetMapMode(false);
            paintMode = false; SculptMode = false;
            propTab = PropTab.Object;                          // start from a known tab, not whatever the ui.ini last remembered
            // Synthetic input lets the posted mouse messages below drive the UI. It is turned off
            // again after the last measurement.
            ImGuiBackend.SyntheticInput = true;
            var vp = Viewports[ActiveViewport];
            var cam = vp.Camera; cam.Ortho = false;
            vp.Shading = ShadingMode.Shaded; vp.EdgedFaces = true;
            Maximized = true;

            // the scene: 490,000 polygons in one object
            SceneObject big = null;
            // A 700 by 700 segment plane gives 490,000 quads over 60 by 60 units. It is added
            // inside Do so the creation forms one named step.
            PerfTime("create a 490k-polygon mesh", () => Do("perf big", () =>
                big = Scene.Add("big", Primitives.Plane(60f, 60f, 700, 700), System.Numerics.Vector3.Zero, 0)));
            FrameAll();
            yield return Frames(15);
            // The screen point of the world origin serves as the base for every simulated mouse
            // move on the mesh.
            Vector2 center = ScreenOf(vp, Vector3.Zero);

            // 1. the camera alone, object mode, no selection
            foreach (var p in PerfMeasure("object mode, 490k polys, camera turning", 90,
                     i => cam.Orbit(3f, 0f))) yield return p;

            // 2. the same view with the object selected
            SelectOnly(big);
            foreach (var p in PerfMeasure("object mode, 490k polys selected", 60,
                     i => cam.Orbit(3f, 0f))) yield return p;

            // 3. vertex mode with nothing selected and the mouse moving over it
            Lv(SubObject.Vertex); yield return Frames(5);
            // The offsets cycle through ((i % 20) * 3, (i % 7) * 3), which stays within a 57 by 18
            // pixel box. For i = 23 the offset is (9, 6), so the hover target changes on every
            // frame.
            foreach (var p in PerfMeasure("vertex mode, nothing selected, mouse moving on the mesh", 60,
                     i => PostMouse(WM.MOUSEMOVE, center + new Vector2((i % 20) * 3, (i % 7) * 3)))) yield return p;

            // 4. vertex mode with 50,000 vertices selected
            SubSel(big).Verts.UnionWith(System.Linq.Enumerable.Range(0, 50000));
            foreach (var p in PerfMeasure("vertex mode, 50k vertices selected, mouse moving", 60,
                     i => PostMouse(WM.MOUSEMOVE, center + new Vector2((i % 20) * 3, (i % 7) * 3)))) yield return p;

            // 5. edge mode, mouse moving
            Lv(SubObject.Edge); yield return Frames(5);
            foreach (var p in PerfMeasure("edge mode, mouse moving", 60,
                     i => PostMouse(WM.MOUSEMOVE, center + new Vector2((i % 20) * 3, (i % 7) * 3)))) yield return p;

            // 6. polygon mode with 50,000 faces selected
            Lv(SubObject.Polygon); SubSel(big).Faces = new HashSet<int>(System.Linq.Enumerable.Range(0, 50000));
            yield return Frames(5);
            foreach (var p in PerfMeasure("polygon mode, 50k faces selected, mouse moving", 60,
                     i => PostMouse(WM.MOUSEMOVE, center + new Vector2((i % 20) * 3, (i % 7) * 3)))) yield return p;

            // 7. the Material tab open, drawn every frame
            propTab = PropTab.Material; ShowPanel = true; yield return Frames(3);
            foreach (var p in PerfMeasure("polygon mode, Material tab open", 40,
                     i => PostMouse(WM.MOUSEMOVE, center + new Vector2((i % 20) * 3, 0)))) yield return p;
            materialEditorOpen = true; yield return Frames(3);
            foreach (var p in PerfMeasure("polygon mode, Material Editor open", 40,
                     i => PostMouse(WM.MOUSEMOVE, center + new Vector2((i % 20) * 3, 0)))) yield return p;
            materialEditorOpen = false; propTab = PropTab.Object;

            // 8. dragging with 50,000 faces selected
            Tool = Tool.Move; yield return Frames(3);
            // The pointer moves onto the X gizmo handle and presses there. It then moves 2 pixels
            // right per frame, 78 pixels over 40 frames, and releases at +80.
            var grip = GizmoGrip(vp, GizmoHandle.X);
            foreach (var p in MouseTo(grip)) yield return p;
            PostMouse(WM.LBUTTONDOWN, grip, 1); yield return Frames(2);
            foreach (var p in PerfMeasure("dragging 50k selected faces", 40,
                     i => PostMouse(WM.MOUSEMOVE, grip + new Vector2(i * 2, 0), 1))) yield return p;
            PostMouse(WM.LBUTTONUP, grip + new Vector2(80, 0), 0); yield return Frames(4);
            // This reports whether the undo stack has an entry after the drag.
            Note("drag moved the faces: " + (Undo.CanUndo ? "yes" : "no"));

            // 9. extrude as a modal operator (E), followed by mouse motion
            Lv(SubObject.Polygon); SubSel(big).Faces = new HashSet<int>(System.Linq.Enumerable.Range(0, 50000));
            yield return Frames(3);
            PostMouse(WM.MOUSEMOVE, center, 0);
            yield return Frames(2);
            BeginModal(ModalKind.Extrude);
            yield return Frames(2);
            Note($"extrude modal on: {modal.Kind}, faces {big.Mesh.Faces.Count:N0}");
            // The mouse moves 2 pixels upward per frame, negative y, to drive the extrude height.
            foreach (var p in PerfMeasure("extrude (E) on 50k faces, mouse moving", 40,
                     i => PostMouse(WM.MOUSEMOVE, center + new Vector2(0, -i * 2), 0))) yield return p;
            Note($"extrude height reached {modal.LastValue:0.000} m, faces {big.Mesh.Faces.Count:N0}");
            yield return Shot("perf_extrude_modal");
            ConfirmModal();
            yield return Frames(5);
            // Undoing the confirmed extrude returns the mesh to its 490,000 faces for the steps
            // that follow.
            DoUndo();
            yield return Frames(5);

            // 10. one click select
            PerfTime("click select a face (polygon mode)", () => ClickSelect(vp, center));
            Lv(SubObject.Element); PerfTime("click select an element (490k faces)", () => ClickSelect(vp, center));

            // 11. select all and the extrude
            Lv(SubObject.Polygon);
            // The same 50,000 faces are selected before each timed call, so SelectAll starts from
            // a known selection and the extrude works on exactly 50,000 faces rather than on
            // everything.
            SubSel(big).Faces = new HashSet<int>(System.Linq.Enumerable.Range(0, 50000));
            PerfTime("select all faces", () => SelectAll());
            SubSel(big).Faces = new HashSet<int>(System.Linq.Enumerable.Range(0, 50000));
            PerfTime("extrude 50k faces", () => ExtrudeFaces(0.2f, false));
            yield return Frames(5);
            PerfTime("undo the extrude", () => DoUndo()); yield return Frames(5);
            PerfTime("redo", () => DoRedo()); yield return Frames(5);

            // 12. save and load the scene
            string tmp = Path.Combine(SelfTestDir, "perf_big.mmx");
            // Only the timings matter here; the loaded scene is not used.
            PerfTime("save the scene (490k polys)", () => WelreTo.Core.Scenes.SceneIO.Save(Scene, tmp));
            PerfTime("open the scene again", () => WelreTo.Core.Scenes.SceneIO.Load(tmp));

            // 13. many small objects: create them, turn the camera, select, click and drag
            Lv(SubObject.Object); Fresh(); Maximized = true;
            // The boxes sit on a 60-column grid with a spacing of 1.2. For example, i = 61 lands
            // at (1.2, 1.2, 0), and the grid spans 0 to 70.8 in x and 0 to 58.8 in y.
            PerfTime("create 3000 objects", () => Do("perf many", () =>
                {
                    for (int i = 0; i < 3000; i++)
                        Scene.Add("prop" + i, Primitives.Box(0.5f, 0.5f, 0.5f, 2, 2, 2),
                            new Vector3(i % 60 * 1.2f, i / 60 * 1.2f, 0), 0);
                }));
            FrameAll();
            yield return Frames(15);
            foreach (var p in PerfMeasure("3000 objects, camera turning", 90,
                     i => cam.Orbit(3f, 0f))) yield return p;
            PerfTime("select all 3000", () => SelectAll());
            yield return Frames(3);
            foreach (var p in PerfMeasure("3000 objects all selected", 60,
                     i => cam.Orbit(3f, 0f))) yield return p;
            // a single click among the 3000 objects
            Vector2 mid = ScreenOf(vp, new Vector3(36, 30, 0));
            PerfTime("click select one of 3000", () => ClickSelect(vp, mid));
            // and the move of the whole selection
            Tool = Tool.Move; SelectAll(); yield return Frames(3);
            var g2 = GizmoGrip(vp, GizmoHandle.X);
            foreach (var p in MouseTo(g2)) yield return p;
            PostMouse(WM.LBUTTONDOWN, g2, 1); yield return Frames(2);
            foreach (var p in PerfMeasure("dragging 3000 objects", 40,
                     i => PostMouse(WM.MOUSEMOVE, g2 + new Vector2(i * 2, 0), 1))) yield return p;
            PostMouse(WM.LBUTTONUP, g2 + new Vector2(80, 0), 0); yield return Frames(4);
            PerfTime("undo the move of 3000", () => DoUndo());
            yield return Frames(3);

            ImGuiBackend.SyntheticInput = false;
            // perf.txt is overwritten with one line per measurement, and the check passes only if
            // more than ten lines were collected.
            File.WriteAllLines(Path.Combine(SelfTestDir, "perf.txt"), perfLines);
            Expect(perfLines.Count > 10, $"{perfLines.Count} measures written to perf.txt");
        }
        #endregion

        /// <summary>
        /// The inApi flag is set while the API pump runs. Any exception from the pump is swallowed,
        /// and finally clears the flag in every case.
        /// </summary>
        public void BackgroundTick() { inApi = true; try { Api.Pump(64); } catch { } finally { inApi = false; } }
    }
}
