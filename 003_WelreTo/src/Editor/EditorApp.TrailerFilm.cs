/*
 * Plays a scripted demo as an iterator: every yielded object comes from Frames or from helpers
 * such as Say, Stroke and ClickAt, and is handed to whatever enumerates TrailerFilm, so the script
 * only advances as far as it is pulled. It resets the scene, builds a sphere named "rock", and
 * frames the camera on it. It then clicks the Sculpt button and, only if SculptMode turned on,
 * runs brush strokes and a camera orbit; the Paint section follows the same pattern gated on
 * paintMode. A second reset hands over to SofaPaintDemo before EndFilm.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using WelreTo.Core;
using WelreTo.Core.Addons;
using WelreTo.Core.Mesh;
using WelreTo.Core.Scenes;
using WelreTo.Rendering;

namespace WelreTo.Editor;

/// <summary>
/// The viewport editor's brain: viewports, tools, ortho navigation, modifier
/// stack editing, selection and shading modes. The window is a viewer; this is
/// the modeller.
/// </summary>
public sealed partial class EditorApp : IDisposable, IAddonHost
{
    /// <summary>Plays the sculpt and paint demo film into this window.</summary>
    public IEnumerable<object> TrailerFilm()
    {
        Fresh();
        if (MapMode) SetMapMode(false);
        Maximized = true;                           // the viewport fills the window
        ShowPanel = true;
        var vp = Viewports[ActiveViewport];
        var cam = vp.Camera;
        vp.Shading = ShadingMode.Realistic;

        Params.Radius = 1f; Params.Segments = 96;
        // The sphere is created at the origin after Params has been given radius 1 and 96
        // segments.
        var rock = Prim(CreateKind.Sphere, System.Numerics.Vector3.Zero);
        rock.Name = "rock";
        // ctr is the plain mean of all vertex positions, the summed vector divided by the count;
        // for vertices (0,0,0) and (2,0,0) it is (1,0,0).
        var ctr = rock.Mesh.Verts.Aggregate(System.Numerics.Vector3.Zero,
                      (a, v) => a + v) / rock.Mesh.Verts.Count;
        SelectOnly(rock);
        // The framed box is a cube centred on ctr, reaching CarSpotHeight along each axis in both
        // directions.
        cam.Frame(ctr - new System.Numerics.Vector3(CarSpotHeight), ctr + new System.Numerics.Vector3(CarSpotHeight));
        cam.Pitch = 0.25f; cam.Yaw = -1.9f;

        yield return Frames(10);

        // ---- Sculpt --------------------------------------------------------
        foreach (var t in StartFilm("13_demo_sculpt_paint", 9)) yield return t;
        // Each helper's steps are forwarded with foreach so they run inside this same enumeration,
        // in order.
        foreach (var t in Say("Sculpt and Paint", "Two buttons in the top bar: Sculpt and Paint", 70)) yield return t;
        foreach (var t in Say("1. Select a mesh, click Sculpt", "The brushes open in the panel on the right", 30)) yield return t;
        foreach (var t in ClickAt(TutCentre("tb_sculpt"), false, 30)) yield return t;

        yield return Frames(30);
        // The mode is checked only after the click and a 30-frame wait; if it is off, the whole
        // sculpt section is skipped and the current status is noted, so the film still goes on.
        if (SculptMode)
        {
            Sculpt.SymX = false; Sculpt.Strength = 1f;
            Sculpt.Brush = SculptBrush.Raise; Sculpt.Radius = 0.3f;
            foreach (var t in Say("2. Draw: hold the left button", "It raises the surface under the brush", 20)) yield return t;
            // Each of the four rows lowers both stroke endpoints by 0.3, so the end point's y runs
            // 0.35, 0.05, -0.25, -0.55.
            for (int row = 0; row < 4; row++)
                foreach (var t in Stroke(bst(-0.55f, PlayStepUp - row * 0.3f), bst(0.55f, 0.35f - row * 0.3f),
                                         28, 1)) yield return t;
            foreach (var t in Say("3. Ctrl + drag digs", "Ctrl inverts any brush", 20)) yield return t;
            // Ctrl is pressed, then two frames pass before the stroke starts; it is released
            // straight after, so the following Inflate stroke runs without it.
            KeyDownT(Keys.ControlKey); yield return Frames(2);
            foreach (var t in Stroke(bst(-0.50f, -0.10f), bst(0.50f, 0.05f), 32, 9)) yield return t;
            KeyUpT(Keys.ControlKey);
            Sculpt.Brush = SculptBrush.Inflate; Sculpt.Radius = 0.4f;
            foreach (var t in Say("4. Inflate", "Swells the shape (pick the brush in the panel)", 20)) yield return t;
            foreach (var t in Stroke(bst(0.30f, 0.50f), bst(0.50f, 0.10f), 30, 1)) yield return t;
            Sculpt.Brush = SculptBrush.Grab; Sculpt.Radius = 0.5f;
            foreach (var t in Say("5. Grab", "Pulls a whole area with the mouse", 20)) yield return t;
            // The Grab stroke ends 40 units left and 90 units up from where it starts, in the same
            // space as the value bst returns.
            foreach (var t in Stroke(bst(-0.20f, 0.75f), bst(-0.20f, 0.75f) + new System.Numerics.Vector2(-40, -90), 34, 1)) yield return t;
            Sculpt.Brush = SculptBrush.Raise; Sculpt.Radius = 0.35f;
            foreach (var t in Say("6. Shift + drag smooths", "Shift smooths with any brush", 20)) yield return t;
            // Shift follows the same press, wait, stroke and release order as Ctrl above.
            KeyDownT(Keys.ShiftKey); yield return Frames(2);
            foreach (var t in Stroke(bst(-0.50f, 0.20f), bst(0.50f, 0.20f), 34, 5)) yield return t;
            KeyUpT(Keys.ShiftKey);
            // Orbit the camera around the sculpted result.
            for (int o = 0; o < 70; o++) { cam.Orbit(PlaySwim, 0f); yield return Frames(1); }
            foreach (var t in ClickAt(TutCentre("tb_sculpt"), false, 24)) yield return t;
        }
        else Note("sculpt mode did not start: " + status);

        // ---- Paint ---------------------------------------------------------
        foreach (var t in Say("7. Paint: click Paint", "UVs are made by themselves; layers, smart materials, masks like Substance", 30)) yield return t;
        foreach (var t in ClickAt(TutCentre("tb_paint"), false, 30)) yield return t;
        yield return Frames(40);
        // Same gating as the sculpt section: when paintMode is off, only a note with the status is
        // written.
        if (paintMode)
        {
            paintTool = PaintTool.Brush; brush.Color = true;
            brush.ColorValue = new System.Numerics.Vector3(0.75f, 0.2f, 0.12f);
            brush.Strength = 0.9f; brush.Radius = 0.18f;
            foreach (var t in Say("8. Paint with the brush", "B brush, E eraser, F fill, [ ] size", 15)) yield return t;
            // Three rows, each 0.25 lower than the one before.
            for (int row = 0; row < 3; row++)
                foreach (var t in Stroke(bst(-0.5f, 0.30f - row * 0.25f), bst(0.5f, 0.25f - row * 0.25f),
                                         26, 1)) yield return t;
            foreach (var t in ClickAt(TutCentre("tb_paint"), false, 24)) yield return t;
        }
        else Note("paint mode did not start: " + status);

        foreach (var t in Say("9. Smart materials, wear, dust, bake", "Then export straight to GTA textures (DDS)", 40)) yield return t;

        // The viewport is read from Viewports again after this reset instead of reusing the
        // earlier reference.
        Fresh(); Maximized = true; vp = Viewports[ActiveViewport];
        vp.Shading = ShadingMode.Realistic;
        foreach (var t in SofaPaintDemo(vp)) yield return t;
        foreach (var t in EndFilm()) yield return t;
    }
}
