/*
 * A scripted editor scenario, written as an iterator that yields frame waits and input steps so
 * the UI processes each event before the next `Expect` check. It builds a box wall, views it from
 * the front and places four Line points on its front face, ends the line with a right click, then
 * rebuilds the line's shape twice (as a frame casing, then with fillets) and checks bounds and
 * face counts. A second line checks a constrained click and Backspace. Snap, the next shape render
 * mode and synthetic input are put back in `finally` when the iterator ends or is disposed early.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using WelreTo.Core.Addons;
using WelreTo.Core.Mesh;
using WelreTo.Core.Scenes;
using WelreTo.UI;
using Keys = System.Windows.Forms.Keys;

namespace WelreTo.Editor;

public sealed partial class EditorApp : IDisposable, IAddonHost
{
    /// <summary>Scripted check of the Line tool: four clicks on the corners of a selected wall make an open line, which then becomes a
    /// casing standing out of the wall, gets rounded top corners, and a second line tests Shift and Backspace before the tool is cancelled.</summary>
    private IEnumerable<object> LineCasingScenario()
    {
        ImGuiBackend.SyntheticInput = true;
        // Saved before they are changed so the `finally` block can restore them.
        bool snap = Snap;
        ShapeRender render = NextShapeRender;
        try
        {
            Fresh();
            // Grid snap is off, so the exact-corner checks below depend on the Line tool landing
            // on the selected wall's corners, not on a grid.
            Snap = false;
            NextShapeRender = ShapeRender.Line;
            Tool = Tool.Select;
            SceneObject wall = Prim(CreateKind.Box, Vector3.Zero);
            wall.Name = "door_wall";
            SelectOnly([wall]);
            Viewport vp = Viewports[ActiveViewport];
            vp.Camera.SetView(ViewKind.Front);
            (Vector3 mn, Vector3 mx) = wall.Mesh.Bounds();
            // The framed box is the wall's world bounds padded by `PlayStepDown` on every axis.
            vp.Camera.Frame(Vector3.Transform(mn, wall.World) - new Vector3(PlayStepDown), Vector3.Transform(mx, wall.World) + new Vector3(PlayStepDown));
            yield return Frames(4);

            Matrix4x4 w = wall.World;
            // `Corner` uses X as across and Z as up on the face at `mn.Y`, so only the X and Z
            // extents are needed; for example `Corner(0.5f, 1f)` is the top middle of that face.
            float sx = mx.X - mn.X;
            float sz = mx.Z - mn.Z;

            // a point on the wall's front face, u across and v up
            Vector3 Corner(float u, float v) => Vector3.Transform(new Vector3(mn.X + u * sx, mn.Y, mn.Z + v * sz), w);

            // Bottom-left, top-left, top-right, bottom-right: a door outline that stays open at
            // the bottom as long as the line is not closed.
            Vector3[] corners = [Corner(0f, 0f), Corner(0f, 1f), Corner(1f, 1f), Corner(1f, 0f)];
            BeginLine();
            yield return Frames(3);

            Expect(modal.Kind == ModalKind.Line, "the Line tool starts");
            // With screen Y growing downward, each offset moves its click a few pixels inward from
            // its corner, so the clicks land near the corners rather than exactly on them.
            Vector2[] nudges = [new(5f, -4f), new(4f, 5f), new(-5f, 4f), new(-4f, -5f)];
            for (int n = 0; n < 4; n++)
            {
                foreach (object step in UClick(ScreenOf(vp, corners[n]) + nudges[n], 0))
                {
                    yield return step;
                }
            }

            Note("clicked: " + string.Join(" ", linePts.Select(p => p.ToString())));
            Expect(linePts.Count == 4, $"4 points placed ({linePts.Count})");
            // `Math.Min` keeps the loop from indexing past the list when fewer than four points
            // were placed.
            for (int p = 0; p < Math.Min(4, linePts.Count); p++)
            {
                Expect(Vector3.Distance(linePts[p], corners[p]) < 0.001f, $"point {p + 1} snapped on the corner of the selected wall ({Vector3.Distance(linePts[p], corners[p]):0.0000} m off)");
            }

            // The right click lands mid-face; the count check below expects it to end the line
            // without adding a fifth point.
            foreach (object step in URightClick(ScreenOf(vp, Corner(0.5f, 0.5f))))
            {
                yield return step;
            }

            yield return Frames(3);

            Expect(modal.Kind == ModalKind.None, "the right click ends the line");
            SceneObject line = Scene.Objects.LastOrDefault(o => o.Shape != null);
            Expect(line != null && line.Shape.Points.Count == 4 && !line.Shape.Closed, $"an open line object of 4 points ({line?.Shape?.Points.Count})");
            // Stopping here still runs the `finally` block.
            if (line == null)
            {
                yield break;
            }

            Expect(line.Mesh.Faces.Count == 0 && line.Mesh.Verts.Count == 4, "a bare line: its 4 points, no faces");
            SelectNone();
            yield return Frames(3);

            // Three pixels below the top middle of the face, i.e. next to the line's top segment.
            foreach (object step in UClick(ScreenOf(vp, Corner(0.5f, 1f)) + new Vector2(0f, 3f), 0))
            {
                yield return step;
            }

            Expect(Selected.Contains(line.Id), "clicking the line selects it");
            SelectOnly([line]);
            yield return Frames(2);

            // The shape is copied and replaced, and the mesh is rebuilt from it, rather than
            // editing the line's current shape.
            ShapeData casing = line.Shape.Copy();
            casing.Render = ShapeRender.Frame;
            casing.FrameWidth = 0.12f;
            line.Shape = casing;
            line.Mesh = ShapeBuilder.Build(casing);
            line.Touch();
            yield return Frames(3);

            (Vector3 lo, Vector3 hi) = line.Mesh.Bounds();
            Matrix4x4 lw = line.World;
            Vector3 casingMin = Vector3.Transform(lo, lw);
            Vector3 casingMax = Vector3.Transform(hi, lw);
            Vector3 openMin = Vector3.Transform(mn, w);
            Vector3 openMax = Vector3.Transform(mx, w);
            Note($"casing {casingMin} .. {casingMax}, opening {openMin} .. {openMax}, {line.Mesh.Faces.Count} faces");
            Expect(line.Mesh.Faces.Count > 10, $"the casing has faces ({line.Mesh.Faces.Count})");
            // With a 0.12 frame width, the casing must reach more than 0.1 past the opening's
            // sides and top.
            Expect(casingMin.X < openMin.X - 0.1f && casingMax.X > openMax.X + 0.1f && casingMax.Z > openMax.Z + 0.1f, "the casing grows away from the opening (outside its sides and top)");
            Expect(MathF.Abs(casingMin.Z - openMin.Z) < 0.001f, "it stands on the floor line (open at the bottom)");
            // Lower Y than the wall's front face means toward the camera in the front view.
            Expect(casingMin.Y < openMin.Y - 0.02f && casingMax.Y < openMin.Y + 0.001f, "it stands out of the wall, toward the view (not into the wall)");

            // Kept so the filleted mesh can be checked for added faces.
            int before = line.Mesh.Faces.Count;
            ShapeData rounded = line.Shape.Copy();
            rounded.Fillet = 0.25f;
            rounded.FilletSegs = 4;
            line.Shape = rounded;
            line.Mesh = ShapeBuilder.Build(rounded);
            line.Touch();
            yield return Frames(3);

            Expect(line.Mesh.Faces.Count > before && line.Mesh.IsClosedManifold(out _), $"rounded top corners: more faces, still closed ({before} -> {line.Mesh.Faces.Count})");
            SelectOnly([wall]);
            yield return Frames(2);

            BeginLine();
            yield return Frames(3);

            foreach (object step in UClick(ScreenOf(vp, Corner(0.3f, 0.4f)), 0))
            {
                yield return step;
            }

            // This target sits 0.07 of the wall's height above the first point, so the equal-Z
            // check below only passes if the modifier passed as 4 (Shift, per the check's message)
            // straightens the segment.
            foreach (object step in UClick(ScreenOf(vp, Corner(0.7f, 0.47f)), 4))
            {
                yield return step;
            }

            Expect(linePts.Count == 2 && MathF.Abs(linePts[1].Z - linePts[0].Z) < 0.0001f && MathF.Abs(linePts[1].Y - linePts[0].Y) < 0.0001f,
                $"Shift keeps the segment straight along X ({(linePts.Count != 2 ? Vector3.Zero : linePts[1] - linePts[0])})");

            foreach (object step in UKey(Keys.Back, false, 2))
            {
                yield return step;
            }

            Expect(linePts.Count == 1, $"Backspace removes the last point ({linePts.Count})");
            // Cancelling is expected to clear the remaining point as well.
            CancelModal();
            yield return Frames(2);

            Expect(modal.Kind == ModalKind.None && linePts.Count == 0, "Esc / cancel leaves the tool");
        }
        finally
        {
            Snap = snap;
            NextShapeRender = render;
            // Closes a Line modal left open when a check stopped the scenario early.
            if (modal.Kind == ModalKind.Line)
            {
                CancelModal();
            }

            ImGuiBackend.SyntheticInput = false;
        }
    }
}
