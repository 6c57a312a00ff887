/*
 * Runs as a coroutine that opens a scene file named by an environment variable, picks a visible
 * mesh and drives the editor with synthetic input through camera orbits, mouse movement, face and
 * edge picking, a gizmo drag and an undo. Each yielded value hands control back so frames can run
 * between steps. PerfTime and PerfMeasure add their timings to the shared perfLines list, which is
 * cleared first and written to a text file at the end. Synthetic input is turned on once the file
 * is found and turned off just before the results are written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using ImGui = ImGuiNET.ImGui;
using WelreTo.Core.Scenes;
using WelreTo.Core.Mesh;
using WelreTo.Core.Addons;
using WelreTo.Core.Modifiers;
using WelreTo.UI;
using Python.Runtime;

namespace WelreTo.Editor;

public sealed partial class EditorApp : IDisposable, IAddonHost
{
    // Measures how the editor feels on a user-supplied scene (LANDENOR_PERF_FILE):
    // camera turning, hovering, picking, dragging a face and undo, each timed and written to perf_user.txt.
    private IEnumerable<object> PerfUserTest()
    {
        // Cleared first so timings from an earlier run do not end up in this run's file.
        perfLines.Clear();
        string file = Environment.GetEnvironmentVariable("LANDENOR_PERF_FILE");
        // A missing variable or path ends the test before synthetic input is turned on, and no
        // results file is written.
        if (string.IsNullOrEmpty(file) || !File.Exists(file))
        {
            Note("LANDENOR_PERF_FILE not set: skipped");
            yield break;
        }

        ImGuiBackend.SyntheticInput = true;
        PerfTime("open the scene", () => OpenFile(file));
        yield return Frames(20);

        SceneObject current = Current;
        // The current object is used if it has a visible mesh. Otherwise the visible mesh with the
        // most faces is used, so objects with 200 and 5,000 faces give the 5,000-face one.
        SceneObject o = current != null && current.Mesh != null && !current.Hidden
            ? current
            : Scene.Objects
                .Where(s => s.Mesh != null && !s.Hidden)
                .OrderByDescending(s => s.Mesh.Faces.Count)
                .FirstOrDefault();
        if (o == null)
        {
            Note("no visible mesh");
            yield break;
        }

        // A null modifier list becomes an empty sequence, so Join prints nothing instead of
        // throwing.
        IEnumerable<string> modifierNames = o.Modifiers?.Select(m => m.Name) ?? Array.Empty<string>();
        Note($"object {o.Name}: {o.Mesh.Verts.Count:N0} verts, {o.Mesh.Faces.Count:N0} polys, modifiers: {string.Join(", ", modifierNames)}");
        // Face counts are summed as long so that a very large scene total cannot overflow int.
        Note($"scene: {Scene.Objects.Count} objects, {Scene.Objects.Count(s => s.Mesh != null && !s.Hidden)} visible, {Scene.Objects.Sum(s => (long)(s.Mesh?.Faces.Count ?? 0)):N0} polys in all");

        var vp = Viewports[ActiveViewport];
        var cam = vp.Camera;
        List<Modifier> modifiers = o.Modifiers;
        if (modifiers != null && modifiers.Count > 0)
        {
            PerfTime("modifiers evaluated once", () => EvaluateModifiers(o));
        }

        SelectOnly(new[] { o });
        FrameSelection(null);
        yield return Frames(10);

        // Screen-space centre of the active viewport, so X=100 and W=800 give 500.
        Vector2 center = new Vector2(vp.X + vp.W / 2f, vp.Y + vp.H / 2f);

        foreach (object step in PerfMeasure("object mode, camera turning", 60, i => OrbitCamera(cam, i)))
            yield return step;

        Lv(SubObject.Polygon);
        yield return Frames(5);

        foreach (object step in PerfMeasure("polygon mode, idle", 40, null))
            yield return step;

        foreach (object step in PerfMeasure("polygon mode, mouse moving", 60, i => WiggleMouse(center, i)))
            yield return step;

        foreach (object step in PerfMeasure("polygon mode, camera turning", 60, i => OrbitCamera(cam, i)))
            yield return step;

        PerfTime("click select a face", () => ClickAt(center));
        yield return Frames(5);

        Note($"faces selected: {SubSel(o).Faces.Count}");

        foreach (object step in PerfMeasure("polygon mode, 1 face selected, mouse moving", 40, i => WiggleMouse(center, i)))
            yield return step;

        Tool = Tool.Move;
        yield return Frames(3);

        // The drag only runs if the click selected a face, because otherwise the move gizmo has
        // nothing to grab.
        if (SubSel(o).Faces.Count > 0)
        {
            Vector2 g = GizmoGrip(vp, GizmoHandle.Z);
            foreach (object step in MouseTo(g, 6, 0))
                yield return step;

            // Press, moves and release are posted in that order so the gizmo sees one whole drag.
            // The last argument is 1 while the button is held and 0 on release.
            PostMouse(513, g, 1);
            yield return Frames(2);

            // Step i sits i pixels above the grip, so the 30 steps cover 0 to 29 and the release
            // lands 30 above.
            foreach (object step in PerfMeasure("dragging one face", 30, i => PostMouse(512, g + new Vector2(0f, -i), 1)))
                yield return step;

            PostMouse(514, g + new Vector2(0f, -30f), 0);
            yield return Frames(4);

            PerfTime("undo the move", () => DoUndo());
            yield return Frames(5);
        }

        Lv(SubObject.Edge);
        yield return Frames(5);

        foreach (object step in PerfMeasure("edge mode, mouse moving", 60, i => WiggleMouse(center, i)))
            yield return step;

        int tookEdge = 0;
        double slowest = 0d;
        for (int k = 0; k < 10; k++)
        {
            // x runs from -150 to +147 in steps of 33 and y cycles through -60, 0 and +60, so k=4
            // clicks at (-18, 0).
            Vector2 at = center + new Vector2(-150 + k * 33, (k % 3 - 1) * 60);
            double ms = PerfTime($"click select an edge #{k}", () => ClickAt(at));
            slowest = Math.Max(slowest, ms);
            if (SubSel(o).Edges.Count > 0)
                tookEdge++;
            yield return Frames(2);
        }

        Note($"edge clicks that took an edge: {tookEdge}/10, slowest {slowest:0} ms");
        yield return Shot("perf_user_edges");

        Lv(SubObject.Polygon);
        // Selects up to the first 3000 faces to load selection drawing. A mesh with 1,200 faces
        // gets faces 0 to 1199.
        SubSel(o).Faces = new HashSet<int>(Enumerable.Range(0, Math.Min(3000, o.Mesh.Faces.Count)));
        cam.Distance *= 2.5f;
        yield return Frames(6);
        yield return Shot("perf_user_zoomed_out");

        // Together with the 2.5 factor, the camera ends at five times the framed distance.
        cam.Distance *= 2f;
        yield return Frames(6);
        yield return Shot("perf_user_far");

        Lv(SubObject.Object);
        ImGuiBackend.SyntheticInput = false;
        File.WriteAllLines(Path.Combine(SelfTestDir, "perf_user.txt"), perfLines);
        Expect(perfLines.Count > 5, $"{perfLines.Count} measures written to perf_user.txt");
    }
}
