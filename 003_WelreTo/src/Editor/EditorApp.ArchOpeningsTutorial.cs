/*
 * Scripts an editor tutorial as an iterator that yields waits, input steps and screenshots while
 * checking results with Expect and Note. In the first part it resets the editor, builds a
 * segmented box named "wall" with temporary create parameters, and uses the opening tool twice: an
 * arch door dragged out and cut with Return, then a round window clicked and cut with the cut
 * button. It then reopens the arch and lowers its segment count. In the second part it starts a
 * fresh scene with a triangulated box and cylinder, runs Clean Up on both, and undoes it. The
 * shared ArchDoorLocals instance carries the viewport and wall between steps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using WelreTo.Core.Addons;
using WelreTo.Core.Mesh;
using WelreTo.Core.Modifiers;
using WelreTo.Rendering;
using Keys = System.Windows.Forms.Keys;

namespace WelreTo.Editor;

public sealed partial class EditorApp : IDisposable, IAddonHost
{
    // Tutorial: an arch door and a round window cut into a fresh wall through the opening tool,
    // then Clean Up on a messy box and cylinder, undone again.
    private IEnumerable<object> ArchOpeningsAndCleanUpTutorial()
    {
        // Holds the tutorial's shared state and key, wall-point and opening-query helpers, so it
        // needs the editor before any of those helpers run.
        var tut = new ArchDoorLocals();
        tut.app = this;
        Fresh();
        if (MapMode) {
            SetMapMode(false);
        }
        Maximized = true;
        ShowPanel = true;
        propTab = PropTab.Modifiers;
        if (TimelineOpen) {
            ToggleTimeline();
        }
        tut.vp = Viewports[ActiveViewport];
        var cam = tut.vp.Camera;
        cam.Ortho = false;          // back to a perspective camera
        tut.vp.Shading = ShadingMode.Shaded;
        tut.vp.EdgedFaces = true;

        // build the wall with its own create params, then restore the previous ones
        var createParams = Params;
        // The current create values are saved here, before anything changes them, so both builds
        // below can restore them.
        float width = createParams.Width;
        float length = createParams.Length;
        float height = createParams.Height;
        int wSegs = createParams.WSegs;
        int lSegs = createParams.LSegs;
        int hSegs = createParams.HSegs;
        createParams.Width = 4f;
        createParams.Length = 0.3f;
        createParams.Height = 3f;
        createParams.WSegs = 20;
        createParams.LSegs = 2;
        createParams.HSegs = 15;
        tut.wall = Prim(CreateKind.Box, Vector3.Zero);
        tut.wall.Name = "wall";
        createParams.Width = width;
        createParams.Length = length;
        createParams.Height = height;
        createParams.WSegs = wSegs;
        createParams.LSegs = lSegs;
        createParams.HSegs = hSegs;
        cam.Frame(new Vector3(-2.4f, -2.4f, -0.2f), new Vector3(2.4f, 2.4f, 3.2f));
        cam.Yaw = -1.5708f;
        cam.Pitch = 0.05f;
        SelectOnly(tut.wall);
        yield return Frames(10);

        foreach (var step in ClickAt(TutCentre("tb_opening"), false, 10)) yield return step;
        // Drags between two wall points 1 unit apart horizontally and 1.3 units apart vertically,
        // in WallPoint's coordinates.
        foreach (var step in DragTo(tut.WallPoint(-1.5f, 0.5f), tut.WallPoint(-0.5f, 1.8f), 20, false)) yield return step;
        yield return Frames(8);   // the panel and its picks settle

        foreach (var step in tut.PressKey(Keys.D)) yield return step;
        foreach (var step in ClickAt(TutCentre("op_shape_arch"), false, 10)) yield return step;
        yield return Frames(8);

        // Whether the segments slider appears is only reported in the message; the check itself is
        // on the arch shape alone.
        bool sliderShown = tutRects.ContainsKey("op_segments");
        Expect(opRect is { Shape: OpeningShape.Arch }, $"Arch button picks the arch shape (segments slider shown {sliderShown})");
        yield return Shot("arch_preview");

        foreach (var step in tut.PressKey(Keys.Return)) yield return step;
        // Gives the cut time to finish before the wall is checked through OpeningModifier.
        yield return Frames(20);

        // the arch door cut lands as a closed part
        Expect(tut.OpeningModifier() is { Openings.Count: 1 } && tut.OpeningModifier().Openings[0].Shape == OpeningShape.Arch && Scene.Find(tut.wall.Id).Evaluated(false, false).IsClosedManifold(out _), "arch door cut: " + tut.OpeningsText());
        foreach (var step in ClickAt(TutCentre("tb_opening"), false, 10)) yield return step;
        foreach (var step in ClickAt(tut.WallPoint(1f, 1.2f), false, 10)) yield return step;
        yield return Frames(8);

        foreach (var step in tut.PressKey(Keys.W)) yield return step;
        foreach (var step in tut.PressKey(Keys.C)) yield return step;
        foreach (var step in tut.PressKey(Keys.Oemplus)) yield return step;
        foreach (var step in tut.PressKey(Keys.Oemplus)) yield return step;
        // Read only for the message; the check below reads the segment count from the stored
        // opening instead.
        int segmentsAfterPlus = opRect?.Segments ?? 0;
        foreach (var step in ClickAt(TutCentre("op_cut"), false, 10)) yield return step;
        yield return Frames(20);

        var cut = tut.OpeningModifier();
        // The window is the second opening, index 1, because the arch door already sits at index
        // 0.
        Expect(cut is { Openings.Count: 2 } && cut.Openings[1].Shape == OpeningShape.Round && cut.Openings[1].Segments == 20, $"round window with + + = {segmentsAfterPlus} segments: " + tut.OpeningsText());
        yield return Frames(10);

        // the cut result from the front
        yield return Shot("arch_round_front");

        cam.Frame(new Vector3(-1.8f, -0.6f, 0f), new Vector3(1.8f, PlayStepDown, 2.6f));
        cam.Yaw = -1.1f;
        cam.Pitch = 0.2f;
        yield return Frames(8);

        yield return Shot("arch_round_angle");

        // Reopens opening 0, the arch, on the wall found again by Id, so the key presses below
        // change its settings.
        EditOpening(Scene.Find(tut.wall.Id), cut, 0);
        yield return Frames(10);

        for (int i = 0; i < 4; i++) {
            foreach (var step in tut.PressKey(Keys.OemMinus)) yield return step;
        }
        foreach (var step in tut.PressKey(Keys.Return)) yield return step;
        yield return Frames(20);

        // After four minus presses and Return the arch must hold 8 segments and the wall must
        // still be a closed manifold.
        Expect(tut.OpeningModifier().Openings[0].Segments == 8 && Scene.Find(tut.wall.Id).Evaluated(false, false).IsClosedManifold(out _), $"arch down to {tut.OpeningModifier().Openings[0].Segments} segments: " + tut.OpeningsText());
        yield return Shot("arch_8_segments");

        Fresh();
        if (MapMode) {
            SetMapMode(false);
        }
        tut.vp = Viewports[ActiveViewport];
        cam = tut.vp.Camera;
        tut.vp.Shading = ShadingMode.Shaded;
        tut.vp.EdgedFaces = true;
        // The same saved values from before the wall build restore the create parameters again
        // after the box is made.
        createParams.WSegs = 8;
        createParams.LSegs = 8;
        createParams.HSegs = 8;
        createParams.Width = 2f;
        createParams.Length = 2f;
        createParams.Height = 2f;
        var box = Prim(CreateKind.Box, Vector3.Zero);
        box.Name = "messy box";
        createParams.Width = width;
        createParams.Length = length;
        createParams.Height = height;
        createParams.WSegs = wSegs;
        createParams.LSegs = lSegs;
        createParams.HSegs = hSegs;
        // Welding and face clean-up run on the box's base mesh before it is triangulated.
        MeshOps.WeldByDistance(box.Mesh);
        box.Mesh.CleanFaces();
        // triangulate: every face a triangle, so Clean Up actually changes the evaluated mesh
        box.Mesh = new TriangulateModifier().Apply(box.Mesh.Clone());
        box.Touch();
        var cylinder = Prim(CreateKind.Cylinder, new Vector3(3f, 0f, 0f));
        cylinder.Name = "messy cylinder";
        cylinder.Mesh = new TriangulateModifier().Apply(cylinder.Mesh.Clone());
        cylinder.Touch();
        cam.Frame(new Vector3(-1.5f, -2f, -0.2f), new Vector3(4.5f, 2f, 2.4f));
        cam.Yaw = -1f;
        cam.Pitch = 0.35f;
        SelectOnly(box, cylinder);
        yield return Frames(10);

        // The evaluated face counts of both objects are summed before Clean Up, so the note can
        // compare totals.
        int facesBefore = box.Evaluated(false, false).Faces.Count + cylinder.Evaluated(false, false).Faces.Count;
        yield return Shot("cleanup_before");

        CleanUpSelected();
        yield return Frames(15);

        // Both objects are looked up again by Id after Clean Up, and their CleanUpModifier reports
        // are read from those lookups.
        var boxResult = Scene.Find(box.Id).Evaluated(false, false);
        var cylinderResult = Scene.Find(cylinder.Id).Evaluated(false, false);
        Note($"clean up: {facesBefore} -> {boxResult.Faces.Count + cylinderResult.Faces.Count} faces; box {Scene.Find(box.Id).Modifiers.OfType<CleanUpModifier>().First().LastReport}; cylinder {Scene.Find(cylinder.Id).Modifiers.OfType<CleanUpModifier>().First().LastReport}");
        // The evaluated box must drop to 6 faces while its stored mesh keeps over 300, which shows
        // Clean Up works as a modifier on the evaluated result.
        Expect(boxResult.Faces.Count == 6 && boxResult.IsClosedManifold(out _) && cylinderResult.IsClosedManifold(out _) && Scene.Find(box.Id).Mesh.Faces.Count > 300, $"Clean Up: box -> {boxResult.Faces.Count} faces, cylinder -> {cylinderResult.Faces.Count}, base meshes untouched");
        SelectOnly(Scene.Find(box.Id));
        yield return Frames(10);

        yield return Shot("cleanup_after");

        // Two undo steps are taken; the check that follows asserts only that no CleanUpModifier
        // remains on the box.
        DoUndo();
        yield return Frames(2);

        DoUndo();
        yield return Frames(10);

        Expect(!Scene.Find(box.Id).Modifiers.OfType<CleanUpModifier>().Any(), "undo removes the clean up");
    }
}
