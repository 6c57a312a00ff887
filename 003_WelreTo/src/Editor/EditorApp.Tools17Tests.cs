/*
 * Self-tests for editor tools, registered through the delegate passed in. Each test is an iterator
 * that yields frame waits, screenshots and synthetic mouse or key events, so the editor runs
 * between steps. After each step it checks scene, modifier or modal state with Expect. Each test
 * starts with Fresh. The tests that drive the pointer turn ImGuiBackend.SyntheticInput on and
 * switch it off again before they end. Several tests save the scene to SelfTestDir, reload it, and
 * compare the loaded copy with the live object.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Numerics;
using WelreTo.Core.Mesh;
using WelreTo.Core.Modifiers;
using WelreTo.Core.Scenes;
using WelreTo.UI;

namespace WelreTo.Editor;

public sealed partial class EditorApp
{
    /// <summary>
    /// Tools 17: ein neues Ziel-Schweißen (erster Klick geht auf den zweiten Punkt), Free-Form-Deformation auf einem eigenen
    /// GitterModifikator (ziehen, sichern, öffnen), ProOptimizer mit UVs von der Quelle, Formen (Rechteck, Kreis, glatte Linie,
    /// Kurve, halbe Kontur → Drehung), Knochen mit automatischen Gewichten, UV-Punkte/Kanten/Flächen/Insel.
    /// </summary>
    private void Tools17Tests(Action<string, Func<IEnumerable<object>>> T)
    {
        // Each entry pairs a label with an iterator method that has the factory signature T
        // expects.
        T("TOOLS17: Target Weld by two clicks: the first vertex goes onto the second, the mesh stays closed, undo", TargetWeldTest);
        T("TOOLS17: FFD 3x3x3: drag the top middle point up, the box bulges smoothly, undo, save / open keeps it", FfdTest);
        T("TOOLS17: ProOptimizer: fewer polygons, UVs from the source, closed, in the GTA export mesh, save / open", ProOptimizerTest);
        T("TOOLS17: shapes: rectangle extrude, circle pipe, smooth curve, lathe of a half outline (closed, outward)", ShapesTest);
        T("TOOLS17: bones + Skin: bind with automatic weights, turn a bone (the top bends, the bottom stays), paint weights with the mouse, save / open", SkinTest);
        T("TOOLS17: UV editor selection: vertex near the point, edge, face from its edge, island, box, L, drag moves", UvSelectTest);
        T("SPLAT: block-out tools: info, measure floor/ceiling, ray to a wall, planes, view and plan cut with the block-out drawn over", SplatToolsTest);
    }

    private IEnumerable<object> TargetWeldTest()
    {
        Fresh();
        ImGuiBackend.SyntheticInput = true;
        SceneObject box = Prim(CreateKind.Box, Vector3.Zero);
        SelectOnly(box);
        Viewport vp = Viewports[ActiveViewport];
        FrameSelection(vp);
        // Lets the editor run frames after framing, so the screen positions read next come from
        // the framed view.
        yield return Frames(4);
        // The vertex count before the weld is the reference: a box with N vertices must have N - 1
        // afterwards, and N again after undo.
        int v0 = box.Mesh.Verts.Count;

        BeginModal(ModalKind.TargetWeld);
        yield return Frames(2);
        Expect(modal.Kind == ModalKind.TargetWeld && Level == SubObject.Vertex, "Target Weld started (vertex mode)");

        ScreenPts s = ScreenVerts(vp, box);
        // The chosen edge must have both ends on screen and more than 40 pixels apart, so the two
        // clicks cannot land on the same vertex. Neither end may be hidden behind the front
        // surface.
        WelreTo.Core.Mesh.EdgeKey e = Edges(box).First(k => s.Ok[k.A] && s.Ok[k.B]
                                        && Vector2.Distance(s.P[k.A], s.P[k.B]) > 40f
                                        && NotBehind(vp, Vector3.Transform(box.Mesh.Verts[k.A], box.World), FrontDepth(vp, box, s.P[k.A]))
                                        && NotBehind(vp, Vector3.Transform(box.Mesh.Verts[k.B], box.World), FrontDepth(vp, box, s.P[k.B])));
        // The target is remembered as a world position, not an index, because removing a vertex
        // can shift indices. The check below therefore searches for any vertex at this spot.
        Vector3 keepWorld = Vector3.Transform(box.Mesh.Verts[e.B], box.World);
        // Both clicks land a few pixels off the projected vertex, so picking has to work by
        // nearness rather than an exact hit.
        foreach (object o in UClick(vp.ToScreen(s.P[e.A]) + new Vector2(3, 2), 0)) { yield return o; }
        Expect(twSrc == e.A, $"first click takes the vertex near the mouse ({twSrc} / {e.A})");
        foreach (object o in UClick(vp.ToScreen(s.P[e.B]) + new Vector2(-2, 3), 0)) { yield return o; }
        // The object is fetched again by Id, so the checks read what the scene holds after the
        // weld.
        box = Scene.Find(box.Id);
        Expect(box.Mesh.Verts.Count == v0 - 1, $"one vertex less ({v0} -> {box.Mesh.Verts.Count})");
        Expect(box.Mesh.Verts.Any(v => Vector3.Distance(Vector3.Transform(v, box.World), keepWorld) < 1e-4f), "the target vertex did not move");
        Expect(box.Mesh.IsClosedManifold(out _), "still a closed mesh");
        // The mode stays active after a weld, which is why it is cancelled before undo.
        Expect(modal.Kind == ModalKind.TargetWeld, "stays on for the next weld");
        yield return Shot("target_weld");

        CancelModal();
        DoUndo();
        yield return Frames(3);
        Expect(Scene.Find(box.Id).Mesh.Verts.Count == v0, "Ctrl+Z gives the vertex back");
        // Restores object level and real input, so later tests do not start in vertex mode with
        // synthetic input.
        SetLevel(SubObject.Object);
        ImGuiBackend.SyntheticInput = false;
    }

    private IEnumerable<object> FfdTest()
    {
        Fresh();
        ImGuiBackend.SyntheticInput = true;
        SceneObject box = Prim(CreateKind.Box, Vector3.Zero);
        // A 2-unit box with eight divisions per side gives the lattice interior vertices to bend.
        // A plain box would only have its corners.
        Do("subdivide", () => { box.Mesh = Primitives.Box(2, 2, 2, 8, 8, 8); box.Touch(); });
        SelectOnly(box);
        Viewport vp = Viewports[ActiveViewport];
        // At resolution 3 each lattice index runs 0 to 2, so Index(1, 1, 2) is the middle point in
        // X and Y on the top layer.
        FfdModifier ffd = new(); ffd.SetResolution(3, 3, 3);
        box.Modifiers.Add(ffd);
        box.Touch();
        FrameSelection(vp);
        // A tilted perspective view makes an upward move visible on screen. From straight above,
        // pAt and pUpAt would project to nearly the same pixel.
        vp.Camera.Yaw = -2.2f;
        vp.Camera.Pitch = 0.45f;
        vp.Camera.Ortho = false;
        yield return Frames(4);
        // Highest Z of the evaluated mesh before the lattice is edited; the later checks compare
        // against it.
        float top0 = box.Evaluated(false, false).Verts.Max(v => v.Z);
        BeginFfdEdit(box, ffd);
        yield return Frames(3);
        Expect(modal.Kind == ModalKind.FfdPoints && ffd.HasBox, "FFD point editing started, cage fitted");
        int topMid = ffd.Index(1, 1, 2);
        // Punkt am Schirm finden, hochziehen und mit Z auf Z sperren
        Vector2 pAt = ScreenOf(vp, Vector3.Transform(ffd.Point(topMid), box.World));
        // Screen target for the drag, 1.2 units straight above the control point in world space.
        Vector2 pUpAt = ScreenOf(vp, Vector3.Transform(ffd.Point(topMid) + Vector3.UnitZ * 1.2f, box.World));
        foreach (object o in MouseTo(pAt, 6, 0)) { yield return o; }
        yield return Frames(2);
        Expect(ffdHover == topMid, $"the top middle point is under the mouse ({ffdHover} / {topMid})");
        // Z is pressed and released, with frames between, before the drag starts, so the axis lock
        // is already set when the move begins.
        PostKey(System.Windows.Forms.Keys.Z, true); yield return Frames(1); PostKey(System.Windows.Forms.Keys.Z, false); yield return Frames(2);
        Expect(ffdAxis == 2, "Z locks the move on Z");
        // The drag starts on the hovered point, moves to pUpAt in ten steps and ends there.
        PostMouse(0x201, pAt, 1);
        yield return Frames(2);
        foreach (object o in MouseTo(pUpAt, 10, 1)) { yield return o; }
        PostMouse(0x202, pUpAt, 0);
        yield return Frames(3);
        PolyMesh ev = box.Evaluated(false, false);
        float top1 = ev.Verts.Max(v => v.Z);
        Vector3 offs = ffd.Offset(topMid);
        // Requiring only 0.5 of the 1.2 units leaves room for projection error. The near-zero X
        // and Y show the Z lock held.
        Expect(offs.Z > 0.5f && MathF.Abs(offs.X) < 1e-3f && MathF.Abs(offs.Y) < 1e-3f, $"point moved straight up {offs}");
        Expect(top1 > top0 + 0.2f, $"the top bulges ({top0:0.00} -> {top1:0.00})");
        // Vertices with |X| and |Y| equal to 1 lie on the box's vertical corner edges. Their top
        // must stay at top0, so the bulge stays between the corners.
        float farTop = ev.Verts.Where(v => MathF.Abs(MathF.Abs(v.X) - 1f) < 1e-3f && MathF.Abs(MathF.Abs(v.Y) - 1f) < 1e-3f).Max(v => v.Z);
        Expect(MathF.Abs(farTop - top0) < 1e-3f, $"the top corners stay ({farTop:0.000})");
        yield return Shot("ffd_bulge");

        // The edit is confirmed before the scene is saved, so the moved point is part of the file.
        ConfirmModal();
        string path = Path.Combine(SelfTestDir, "ffd_test.mmx");
        SceneIO.Save(Scene, path);
        // The reloaded object is matched by name. Both the stored offset and the evaluated height
        // must survive the round trip.
        SceneObject re = SceneIO.Load(path).Objects.First(x => x.Name == box.Name);
        FfdModifier? again = re.Modifiers.OfType<FfdModifier>().FirstOrDefault();
        Expect(again != null && Vector3.Distance(again.Offset(topMid), offs) < 1e-5f
               && MathF.Abs(re.Evaluated(false, false).Verts.Max(v => v.Z) - top1) < 1e-4f,
               "save / open keeps the FFD and its moved point");
        // Undo runs after the save and must return the offset's Z to zero on the live object.
        DoUndo();
        yield return Frames(3);
        Expect(Scene.Find(box.Id).Modifiers.OfType<FfdModifier>().First().Offset(topMid).Z < 1e-4f, "Ctrl+Z puts the point back");
        ImGuiBackend.SyntheticInput = false;
    }

    private IEnumerable<object> ProOptimizerTest()
    {
        Fresh();
        SceneObject sph = Prim(CreateKind.Sphere, Vector3.Zero);
        // A 64-segment sphere gives enough faces that a 30 percent reduction is clearly
        // measurable.
        Do("dense sphere", () => { sph.Mesh = Primitives.Sphere(1f, 64, true); sph.Touch(); });
        SelectOnly(sph);
        FrameSelection(Viewports[ActiveViewport]);
        yield return Frames(3);
        int f0 = sph.Mesh.Faces.Count;
        ProOptimizerModifier po = new() { Percent = 30 };
        sph.Modifiers.Add(po);
        sph.Touch();
        yield return Frames(3);
        Stopwatch sw = Stopwatch.StartNew();
        PolyMesh ev = sph.Evaluated(false, false);
        Note($"ProOptimizer 30 %: {f0} -> {ev.Faces.Count} faces, {sw.ElapsedMilliseconds} ms");
        // The accepted band is wide. For 1000 source faces, anything from 151 to 699 passes.
        Expect(ev.Faces.Count < f0 * 0.7f && ev.Faces.Count > f0 * 0.15f, $"about a third of the polygons left ({ev.Faces.Count} / {f0})");
        Expect(ev.IsClosedManifold(out _), "still closed");
        // All reduced vertices must lie on the unit sphere, so the optimizer may only keep source
        // points, not create new positions.
        Expect(ev.Verts.All(v => MathF.Abs(v.Length() - 1f) < 1e-4f), "every point is a point of the sphere (none invented)");
        // Source UVs are rounded to four decimals, so tiny float differences are not counted as
        // new UVs.
        HashSet<(float, float)> uvs = new();
        foreach (Face f in sph.Mesh.Faces)
            foreach (Vector2 uv in f.UV) uvs.Add((MathF.Round(uv.X, 4), MathF.Round(uv.Y, 4)));
        int stray = 0;
        foreach (Face f in ev.Faces)
            foreach (Vector2 uv in f.UV) if (!uvs.Contains((MathF.Round(uv.X, 4), MathF.Round(uv.Y, 4)))) stray++;
        Expect(stray == 0, $"UVs all from the source ({stray} new)");
        // The second argument set to true yields the render mesh. It must have the same face count
        // as the reduced viewport mesh.
        PolyMesh rv = sph.Evaluated(false, true);
        Expect(rv.Faces.Count == ev.Faces.Count, "the GTA export mesh (render) is the reduced one");
        yield return Shot("prooptimizer");
        string path = Path.Combine(SelfTestDir, "proopt_test.mmx");
        SceneIO.Save(Scene, path);
        SceneObject re = SceneIO.Load(path).Objects.First(x => x.Name == sph.Name);
        Expect(re.Modifiers.OfType<ProOptimizerModifier>().FirstOrDefault()?.Percent == 30
               && re.Evaluated(false, false).Faces.Count == ev.Faces.Count, "save / open keeps it");
    }

    private IEnumerable<object> ShapesTest()
    {
        Fresh();
        // Rechteck extrudiert
        Cursor3D = Vector3.Zero;
        SceneObject? rect = CreateShapeKind(1);
        Expect(rect?.Shape is { Kind: 1, Closed: true, Points.Count: 4 }, "rectangle: 4 points, closed");
        // The shape is edited on a copy. Assigning the copy and rebuilding the mesh happen
        // together inside Do.
        ShapeData rs = rect!.Shape!.Copy();
        rs.RectWidth = 2; rs.RectLength = 1; rs.Render = ShapeRender.Extrude; rs.Amount = 0.5f;
        Do("rect", () => { rect.Shape = rs; rect.Mesh = ShapeBuilder.Build(rs); rect.Touch(); });
        var (mn, mx) = rect.Mesh.Bounds();
        // The bounds must measure 2 by 1 by 0.5 within 0.001, and the mesh must be closed.
        Expect(rect.Mesh.IsClosedManifold(out _) && MathF.Abs(mx.X - mn.X - 2f) < 0.001f && MathF.Abs(mx.Y - mn.Y - 1f) < 0.001f
               && MathF.Abs(mx.Z - mn.Z - 0.5f) < 0.001f, $"rectangle 2 x 1 extruded 0.5: a closed box of that size ({mx - mn})");
        // Kreis als Rohr
        Cursor3D = new Vector3(4, 0, 0);
        SceneObject? circ = CreateShapeKind(2);
        ShapeData cs = circ!.Shape!.Copy();
        cs.Radius = 1f; cs.Render = ShapeRender.Pipe; cs.Thickness = 0.2f;
        Do("circle", () => { circ.Shape = cs; circ.Mesh = ShapeBuilder.Build(cs); circ.Touch(); });
        Expect(circ.Mesh.IsClosedManifold(out _), $"circle as a pipe: a closed ring ({circ.Mesh.Faces.Count} faces)");
        // glatte Kurve
        SceneObject line = CreateLine(new[] { new Vector3(0, 4, 0), new Vector3(1, 5, 0), new Vector3(2, 4, 0), new Vector3(3, 5, 0) });
        ShapeData ls = line.Shape!.Copy(); ls.Smooth = true; ls.Steps = 8;
        List<Vector3> path = ShapeBuilder.Path(ls);
        // Besides more than 20 samples, every clicked point must appear on the smoothed path, so
        // smoothing passes through the input points.
        Expect(path.Count > 20 && ls.Points.All(p => path.Any(q => Vector3.Distance(p, q) < 1e-4f)),
               $"smooth curve: {path.Count} points, through every clicked point");
        // halbe Kontur → Drehung
        SceneObject half = CreateLine(new[] { new Vector3(0, 8, 0), new Vector3(0.5f, 8, 0), new Vector3(0.5f, 8, 1f), new Vector3(0, 8, 1f) });
        ShapeData hs = half.Shape!.Copy(); hs.Render = ShapeRender.Lathe; hs.LatheAxis = 2; hs.LatheSegs = 24;
        Do("lathe", () => { half.Shape = hs; half.Mesh = ShapeBuilder.Build(hs); half.Touch(); });
        PolyMesh lat = half.Mesh;
        // Signed volume: each face is split into a fan of triangles, and each adds v0 · (vi ×
        // vi+1) / 6. On a closed mesh the sum does not depend on position, so the y = 8 offset
        // does not matter. It is positive only when the faces wind outward.
        double vsum = 0;
        foreach (Face f in lat.Faces)
            for (int i = 1; i + 1 < f.V.Length; i++)
                vsum += Vector3.Dot(lat.Verts[f.V[0]], Vector3.Cross(lat.Verts[f.V[i]], lat.Verts[f.V[i + 1]])) / 6f;
        // The expected volume is pi × 0.5² × 1 ≈ 0.785. Flipped faces would give a negative value,
        // and 24 segments stay just under the true circle.
        Expect(lat.IsClosedManifold(out _) && vsum > 0.7 && vsum < 0.8, $"lathe: closed cylinder, faces outward, volume {vsum:0.000} (pi r^2 h = 0.785)");
        SelectOnly(half);
        FrameSelection(Viewports[ActiveViewport]);
        yield return Frames(4);
        yield return Shot("lathe");
    }
}
