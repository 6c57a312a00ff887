/*
 * Plays a scripted editor demo as an iterator: it builds a scene directly, then yields step
 * objects from helpers such as Say, ClickAt, DragTo and Frames, so whoever advances the enumerator
 * sets the pace. Between steps it changes shared editor state (Viewports, Tool, Maximized, Current
 * and the sub-object selections) and sends synthetic key and mouse input. It runs three segments
 * in order: copying a face with Shift and move, extruding plane edges with Shift and move, and
 * bridging two faces of a joined pair of boxes. The final resets run only if the enumerator is
 * advanced to its end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Numerics;
using System.Text.Json;
using ImGuiNET;
using Microsoft.CodeAnalysis.CSharp.Scripting;
using Microsoft.CodeAnalysis.Scripting;
using WelreTo.Core;
using WelreTo.Core.Mesh;
using WelreTo.Core.Modifiers;
using WelreTo.Core.Scenes;
using WelreTo.Rendering;
using SDI = System.Drawing.Imaging;
using Keys = System.Windows.Forms.Keys;

namespace WelreTo.Editor;

public sealed partial class EditorApp : IDisposable, WelreTo.Core.Addons.IAddonHost
{
    #region Introduction films: modeling
    // Film "01_modeling": Shift + move copies faces, Shift + move on edges pulls
    // out new faces, and Bridge joins two faces through the right-click menu.
    private IEnumerable<object> FilmModeling()
    {
        // The scene and camera are set up before any StartFilm step is yielded, so the film opens
        // on the framed box.
        Fresh();
        Maximized = true;
        var vp = Viewports[ActiveViewport];
        vp.Camera.Ortho = false;
        vp.Shading = ShadingMode.Realistic;
        var box = Prim(CreateKind.Box, Vector3.Zero);
        box.Name = "box";
        vp.Camera.Frame(new Vector3(-3f, -3f, -1f), new Vector3(3f, 3f, 4f));

        foreach (var step in StartFilm("01_modeling", 6)) yield return step;
        foreach (var step in Say("Modeling in Landenor", "Edit mode tools: copy, pull edges, bridge", 60)) yield return step;

        // Shift + move on a face copies it.
        foreach (var step in Say("Shift + move copies the selection", "Polygon mode: pick a face, hold Shift, drag an arrow", 45)) yield return step;
        SelectOnly(new[] { box });
        SetLevel(SubObject.Polygon);
        Tool = Tool.Select;
        int face = FaceToward(box, Vector3.UnitZ);
        // The click only moves the cursor; the selection is then set directly, so the selected
        // face is `face` whatever the click hit.
        foreach (var step in ClickAt(FaceScreen(vp, box, face), false, 22)) yield return step;
        SubSel(box).Clear();
        SubSel(box).Faces.Add(face);
        Tool = Tool.Move;
        yield return Frames(15);

        var grip = GizmoGrip(vp, GizmoHandle.Z);
        foreach (var step in MouseTo(grip, 22, 0)) yield return step;
        // Shift stays down for the whole drag and is released after it, so only this drag is a
        // Shift move; the drag goes 140 pixels up the screen.
        KeyDownT(Keys.ShiftKey);
        yield return Frames(10);
        foreach (var step in DragTo(grip, grip - new Vector2(0f, 140f), 45, false)) yield return step;
        KeyUpT(Keys.ShiftKey);
        yield return Frames(30);

        // Shift + move on border edges extrudes new faces.
        foreach (var step in Say("Shift + move on edges pulls out new faces", "Left, right, up or down: the way you drag", 45)) yield return step;
        var plane = Prim(CreateKind.Plane, new Vector3(4.5f, 0f, 0f));
        plane.Name = "plane";
        vp.Camera.Frame(new Vector3(-2f, -3f, -1f), new Vector3(8f, 3f, 4f));
        yield return Frames(10);

        SelectOnly(new[] { plane });
        SetLevel(SubObject.Edge);
        var mesh = plane.Mesh;
        // The tolerance compares float coordinates; for a plane with vertex Y values of -1 and 1,
        // top is 1 and only border edges with both ends at Y = 1 are selected.
        float top = mesh.Verts.Max(v => v.Y);
        var sel = SubSel(plane);
        sel.Clear();
        foreach (var edge in MeshOps.BorderEdges(mesh))
        {
            if (MathF.Abs(mesh.Verts[edge.A].Y - top) < 0.0001f && MathF.Abs(mesh.Verts[edge.B].Y - top) < 0.0001f)
                sel.Edges.Add(edge);
        }
        yield return Frames(20);

        var edgeGrip = GizmoGrip(vp, GizmoHandle.Y);
        SelectionPivot(out Vector3 pivot, out Matrix4x4 _);
        // This is the screen direction of world +Y at the pivot, so the drag follows the Y axis as
        // drawn in perspective rather than a fixed screen direction.
        var upOnScreen = Vector2.Normalize(ScreenOf(vp, pivot + Vector3.UnitY) - ScreenOf(vp, pivot));
        foreach (var step in MouseTo(edgeGrip, 22, 0)) yield return step;
        KeyDownT(Keys.ShiftKey);
        yield return Frames(8);
        foreach (var step in DragTo(edgeGrip, edgeGrip + upOnScreen * 110f, 40, false)) yield return step;
        KeyUpT(Keys.ShiftKey);
        yield return Frames(15);

        // The Z grip is read after the first drag, so it uses the gizmo's position at that point.
        var zGrip = GizmoGrip(vp, GizmoHandle.Z);
        KeyDownT(Keys.ShiftKey);
        yield return Frames(8);
        foreach (var step in DragTo(zGrip, zGrip - new Vector2(0f, 110f), 40, false)) yield return step;
        KeyUpT(Keys.ShiftKey);
        yield return Frames(30);

        // Bridge two facing faces of a joined pair of boxes.
        foreach (var step in Say("Bridge joins two faces with a tube", "Select two faces, right click > Bridge", 45)) yield return step;
        // Sets the object level before the new boxes are created, selected and joined.
        SetLevel(SubObject.None);
        var left = Prim(CreateKind.Box, new Vector3(0f, 5f, 0f));
        var right = Prim(CreateKind.Box, new Vector3(4f, 5f, 0.5f));
        SelectOnly(new[] { left, right });
        JoinSelected();
        yield return Frames(5);

        // After JoinSelected, Current is taken as the joined object.
        var joined = Current;
        vp.Camera.Frame(new Vector3(-2f, 2f, -1f), new Vector3(6f, 8f, 4f));
        yield return Frames(10);

        SetLevel(SubObject.Polygon);
        // The two faces closest to the middle gap are chosen from each side; for example, with
        // left face centers at X = -1, 0, 0, 0, 0, 1 and right ones at 3, 4, 4, 4, 4, 5, midX is
        // 2, so faceA is the face at 1 and faceB the face at 3.
        var faces = Enumerable.Range(0, joined.Mesh.Faces.Count).ToList();
        float midX = faces.Average(f => joined.Mesh.FaceCenter(f).X);
        int faceA = faces.Where(f => joined.Mesh.FaceCenter(f).X < midX)
                         .OrderByDescending(f => joined.Mesh.FaceCenter(f).X).First();
        int faceB = faces.Where(f => joined.Mesh.FaceCenter(f).X > midX)
                         .OrderBy(f => joined.Mesh.FaceCenter(f).X).First();
        Tool = Tool.Select;
        foreach (var step in ClickAt(FaceScreen(vp, joined, faceA), false, 22)) yield return step;
        SubSel(joined).Clear();
        SubSel(joined).Faces.Add(faceA);
        yield return Frames(10);

        KeyDownT(Keys.ControlKey);
        foreach (var step in ClickAt(FaceScreen(vp, joined, faceB), false, 22)) yield return step;
        KeyUpT(Keys.ControlKey);
        // The selection is reset to exactly faceA and faceB, whatever the Ctrl click selected.
        SubSel(joined).Clear();
        SubSel(joined).Faces.Add(faceA);
        SubSel(joined).Faces.Add(faceB);
        yield return Frames(20);

        // The menu opens at the point between the two faces on screen, moved down by PlayFallBack.
        var menuAt = (FaceScreen(vp, joined, faceA) + FaceScreen(vp, joined, faceB)) * 0.5f + new Vector2(0f, PlayFallBack);
        foreach (var step in ClickAt(menuAt, true, 22)) yield return step;
        yield return Frames(20);
        // Clicks the screen point that TutCentre returns for "bridge_face".
        foreach (var step in ClickAt(TutCentre("bridge_face"), false, 22)) yield return step;
        yield return Frames(40);

        foreach (var step in Say("Flip normals, UVs and more: right click", "Everything for the selection is in the menu", 45)) yield return step;
        // A second right click, 120 pixels right of and 40 pixels below the first, shows the menu
        // again.
        foreach (var step in ClickAt(menuAt + new Vector2(120f, 40f), true, 22)) yield return step;
        yield return Frames(50);

        // Close the menu and click into empty space.
        PostKey(Keys.Escape, true);
        yield return Frames(2);
        PostKey(Keys.Escape, false);
        yield return Frames(4);
        // The corner point sits 30 pixels inside the viewport's left edge and 40 pixels above its
        // bottom.
        var corner = new Vector2(vp.X + 30f, vp.Y + vp.H - 40f);
        PostMouse(512, corner, 0); // WM_MOUSEMOVE
        yield return Frames(2);
        PostMouse(513, corner, 1); // WM_LBUTTONDOWN
        yield return Frames(2);
        PostMouse(514, corner, 0); // WM_LBUTTONUP
        yield return Frames(6);

        SetLevel(SubObject.None);
        foreach (var step in Say("Ctrl+Z undoes every step", null, 40)) yield return step;
        foreach (var step in EndFilm()) yield return step;
        // Restores the window and tool state once EndFilm's steps have all been yielded.
        Maximized = false;
        Tool = Tool.Select;
    }
    #endregion
}
