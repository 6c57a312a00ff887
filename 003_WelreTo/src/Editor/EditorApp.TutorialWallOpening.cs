/*
 * Builds a 4 x 0.3 x 3 m box wall and drives the opening tool through simulated clicks, drags and
 * keys, as one recorded film yielded step by step. It traces a door and adjusts one side, cuts it,
 * adds a window, edits that window and undoes the edit. After each stage it reads the editor's
 * opening state (modal, opRect, opPhase) or the wall's WallOpeningModifier and records the result
 * with Expect. Every helper's steps are forwarded with foreach/yield, so the caller advances the
 * film one frame at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Windows.Forms;
using WelreTo.Core.Scenes;
using WelreTo.Core.Modifiers;
using WelreTo.Rendering;

namespace WelreTo.Editor;

public sealed partial class EditorApp : IDisposable, Core.Addons.IAddonHost
{
    /// <summary>The wall-opening film: a door and a window traced on a wall, adjusted, cut, edited and undone.</summary>
    IEnumerable<object> TutorialWallOpening()
    {
        // The editor is reset to a fixed layout, and the camera to perspective with shaded, edged
        // faces, so every run films the same view.
        Fresh();
        if (MapMode) SetMapMode(false);
        Maximized = true;
        ShowPanel = true;
        propTab = PropTab.Modifiers;
        if (TimelineOpen) ToggleTimeline();
        var vp = Viewports[ActiveViewport];
        var cam = vp.Camera;
        cam.Ortho = false;
        vp.Shading = ShadingMode.Shaded;
        vp.EdgedFaces = true;

        // a 4 x 0.3 x 3 m wall; the creation sizes are put back afterwards
        var p = Params;
        float width = p.Width, length = p.Length, height = p.Height;
        p.Width = 4f;
        p.Length = 0.3f;
        p.Height = 3f;
        var wall = Prim(CreateKind.Box, Vector3.Zero);
        wall.Name = "wall";
        // Restoring the saved sizes keeps later box creations at the user's previous values
        // instead of the wall's.
        p.Width = width;
        p.Length = length;
        p.Height = height;

        // This box extends 0.6 m past each end of a 4 m wide wall and 0.3 m beyond its height
        // range.
        cam.Frame(new Vector3(-2.6f, -2.5f, -0.3f), new Vector3(2.6f, 2.5f, 3.3f));
        cam.Yaw = -1.3f;
        cam.Pitch = 0.12f;
        SelectOnly(new SceneObject[] { wall });
        // These frames pass before StartFilm's steps run.
        yield return Frames(10);

        foreach (var step in StartFilm("17_wall_opening", 7)) yield return step;
        foreach (var step in Say("Wall Opening", "Doors and windows traced straight on the wall. No cutter, no boolean.", 70)) yield return step;

        // 1. the tool from the toolbar, a rectangle dragged on the wall
        foreach (var step in Say("1. Click Opening, drag a rectangle on the wall", "Select the wall first (or right-click > Cut opening)", 25)) yield return step;
        foreach (var step in ClickAt(TutCentre("tb_opening"), false, 25)) yield return step;
        // The modal kind is read right after the toolbar click and before the drag, so this
        // records whether the button itself started the tool.
        bool toolOpen = modal.Kind == ModalKind.Opening;
        // The arguments are positions on the wall (across, up). The drag spans from -1.4 to -0.5
        // across, about 0.9 m, so the width check allows slack down to 0.7.
        foreach (var step in DragTo(WallPoint(vp, wall, -1.4f, PlayStepDown), WallPoint(vp, wall, -0.5f, 1.8f), 40, false)) yield return step;
        yield return Frames(15);

        // opPhase 1 is taken as the traced-but-uncut state that the D key and Enter act on.
        bool traced = opRect != null && opPhase == 1;
        Note($"traced: tool {toolOpen}, rect {opRect?.Width:0.00} x {opRect?.Height:0.00}");
        Expect(toolOpen && traced && opRect.Width > 0.7f && opRect.Height > 1f,
            $"tool started from the toolbar, rectangle traced ({opRect?.Width:0.00} x {opRect?.Height:0.00} m)");

        // 2. D: a door
        foreach (var step in Say("2. D = door: from the floor, 2.10 m high", "W = window (sill 0.90 m, 1.20 m high)", 20)) yield return step;
        foreach (var step in PressKey(Keys.D)) yield return step;
        yield return Frames(20);

        // A door must be exactly 2.10 m high, within 0.01, and start at opWallBottom, so its sill
        // is zero.
        Expect(MathF.Abs(opRect.Height - 2.1f) < 0.01f && MathF.Abs(opRect.Bottom - opWallBottom) < 0.01f,
            $"D makes it a door ({opRect.Width:0.00} x {opRect.Height:0.00}, sill {opRect.Bottom - opWallBottom:0.00})");

        // 3. the right side pulled outwards
        foreach (var step in Say("3. Pull a side to adjust it", "Each side has its handle; the middle one moves it all", 20)) yield return step;
        float right = opRect.Right;
        // The grip is the right edge at mid-height, converted from wall coordinates to screen
        // space.
        var side = OpScreen(vp, opRect.Right, (opRect.Bottom + opRect.Top) * 0.5f);
        // Two wall points 1 m apart horizontally give the unit screen direction of the wall's +X,
        // so dragging PlayFallBack pixels along it pushes the right side outward whatever the
        // camera angle.
        var across = Vector2.Normalize(WallPoint(vp, wall, 1f, 1f) - WallPoint(vp, wall, 0f, 1f));
        foreach (var step in DragTo(side, side + across * PlayFallBack, 30, false)) yield return step;
        yield return Frames(15);

        Expect(opRect.Right > right + 0.05f, $"pulling the right side widens it ({right:0.00} -> {opRect.Right:0.00})");

        // 4. Enter cuts it
        foreach (var step in Say("4. Enter: the opening is cut", "Clean straight faces, the reveal inside the wall", 20)) yield return step;
        // The wall report is taken before Enter so the note shows the change the cut made.
        string before = WallReport(wall);
        foreach (var step in PressKey(Keys.Enter)) yield return step;
        yield return Frames(30);

        var openings = Scene.Find(wall.Id).Modifiers.OfType<WallOpeningModifier>().FirstOrDefault();
        string door = WallReport(wall);
        Note("door: " + before + " -> " + door);
        // Passing requires one opening in the modifier and a closed-manifold evaluated mesh, while
        // the base mesh keeps the box's 6 faces. The cut exists only in the modifier stack.
        Expect(openings != null && openings.Openings.Count == 1
               && Scene.Find(wall.Id).Evaluated(false, false).IsClosedManifold(out _)
               && Scene.Find(wall.Id).Mesh.Faces.Count == 6,
            "Enter cuts the door (" + door + "), base mesh untouched");

        // 5. a window: one click, W, Cut
        foreach (var step in Say("5. A window: one click, W, Cut", "A click makes a 1.20 m window, the panel gives exact sizes", 20)) yield return step;
        foreach (var step in ClickAt(TutCentre("tb_opening"), false, 25)) yield return step;
        // One click with no drag at (1.1, CarSpotHeight) makes the default window. The cut comes
        // from the panel's op_cut button rather than Enter.
        foreach (var step in ClickAt(WallPoint(vp, wall, 1.1f, CarSpotHeight), false, 25)) yield return step;
        yield return Frames(10);
        foreach (var step in PressKey(Keys.W)) yield return step;
        yield return Frames(15);
        foreach (var step in ClickAt(TutCentre("op_cut"), false, 25)) yield return step;
        yield return Frames(30);

        openings = Scene.Find(wall.Id).Modifiers.OfType<WallOpeningModifier>().FirstOrDefault();
        string window = WallReport(wall);
        Note("window: " + window);
        Expect(openings != null && openings.Openings.Count == 2
               && Scene.Find(wall.Id).Evaluated(false, false).IsClosedManifold(out _),
            "window cut from the panel button (" + window + ")");

        // 6. the window edited later from the modifier
        foreach (var step in Say("6. Change it later: Modifiers > Edit", "Pull a side, the cut follows live. Enter when done.", 20)) yield return step;
        propTab = PropTab.Modifiers;
        yield return Frames(15);
        // Index 1 is the second opening, the window, since the door was added first.
        EditOpening(Scene.Find(wall.Id), openings, 1);
        yield return Frames(15);

        float top = openings.Openings[1].Top;
        // The top-middle handle is located from opRect, the rectangle the edit works on.
        var grip = OpScreen(vp, (opRect.Left + opRect.Right) * 0.5f, opRect.Top);
        // This is the wall's upward direction on screen, so a 50-pixel drag raises the top edge.
        var up = Vector2.Normalize(WallPoint(vp, wall, 0f, 2f) - WallPoint(vp, wall, 0f, 1f));
        foreach (var step in DragTo(grip, grip + up * 50f, 30, false)) yield return step;
        yield return Frames(10);
        foreach (var step in PressKey(Keys.Enter)) yield return step;
        yield return Frames(25);

        // The modifier is read from the scene again so the value reflects the committed edit.
        float raised = Scene.Find(wall.Id).Modifiers.OfType<WallOpeningModifier>().First().Openings[1].Top;
        Expect(raised > top + 0.05f && Scene.Find(wall.Id).Evaluated(false, false).IsClosedManifold(out _),
            $"editing the window raises its top ({top:0.00} -> {raised:0.00}), {WallReport(wall)}");

        // 7. Ctrl+Z
        foreach (var step in Say("7. Ctrl+Z", "Every step can be undone", 20)) yield return step;
        // Control goes down before Z and comes up after it, so Z is held with Control for 4 frames
        // as a single Ctrl+Z.
        KeyDownT(Keys.ControlKey);
        KeyDownT(Keys.Z);
        yield return Frames(4);
        KeyUpT(Keys.Z);
        KeyUpT(Keys.ControlKey);
        yield return Frames(30);

        float back = Scene.Find(wall.Id).Modifiers.OfType<WallOpeningModifier>().First().Openings[1].Top;
        // Matching the top from before the edit within 0.01 shows that one undo reverts the whole
        // drag-and-Enter edit.
        Expect(MathF.Abs(back - top) < 0.01f, $"Ctrl+Z puts the window back ({raised:0.00} -> {back:0.00})");

        foreach (var step in Say("Wall Opening", "Right-click the wall > Cut opening, or the Opening button. Apply the modifier when it's final.", 70)) yield return step;
        foreach (var step in EndFilm()) yield return step;
    }
}
