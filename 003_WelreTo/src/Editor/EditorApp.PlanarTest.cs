using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Numerics;
using WelreTo.Core;
using WelreTo.Core.Mesh;
using WelreTo.Core.Paint;
using WelreTo.Core.Scenes;
using WelreTo.Rendering;
using WelreTo.UI;

namespace WelreTo.Editor;

public sealed partial class EditorApp
{
    /// <summary>Selection brackets, Make Planar, polygon-level picking, Preserve UVs,
    /// vertex snap and selected-object export.
    ///
    /// 1) Object mode draws the bracket box around the selected object.
    /// 2) Make Planar at vertex level: axis Z puts every picked vertex at one
    ///    world Z, axis X at one world X; best fit keeps the vertex count.</summary>
    private IEnumerable<object> PlanarTest()
    {
        Fresh();
        if (MapMode) SetMapMode(false);
        Maximized = true; ActiveViewport = 3;
        Viewport vp = Viewports[ActiveViewport];
        vp.Camera.Ortho = false;
        yield return Frames(2);

        // ---- 1: a lone object, tilted so the box is not axis-aligned ---------
        foreach (object step in ClickAt(new Vector2(vp.X + 40, vp.Y + vp.H - 40), false, 22))
            yield return step;
        SceneObject box = Prim(CreateKind.Box, Vector3.Zero);
        box.Name = "lvl";
        box.Rotation = Quaternion.CreateFromAxisAngle(Vector3.UnitX, 0.4f); box.Touch();
        vp.Camera.Frame(new Vector3(-3, -3, -2), new Vector3(3, 3, 3));
        bracketsDrawn = 0;
        SelectOnly(new[] { box });
        yield return Frames(5);
        Expect(bracketsDrawn > 0, $"object mode: selection box drawn ({bracketsDrawn} box)");
        yield return Shot("planar_brackets");

        // ---- 2: vertex level, Make Planar ------------------------------------
        SetLevel(SubObject.Vertex);
        PolyMesh m = box.Mesh;
        PolySelection vs = SubSel(box); vs.Clear();
        // The vertex set is every vertex above Z 0.01 plus every third index, which gives a mix of
        // heights to flatten.
        for (int i = 0; i < m.Verts.Count; i++) if (m.Verts[i].Z > 0.01f || i % 3 == 0) vs.Verts.Add(i);
        int nsel = vs.Verts.Count;

        // planarTo picks the reference value: here 0, and 1 in the X step below, which the
        // expectation text calls the lowest.
        planarTo = 0; planarLocal = false;                      // Axis Z
        MakePlanar(2);
        yield return Frames(3);
        List<float> wz = vs.Verts.Select(i => Vector3.Transform(box.Mesh.Verts[i], box.World).Z).ToList();
        Expect(wz.Count == nsel && wz.Max() - wz.Min() < 0.001f,
            $"Make Planar Z: {wz.Count} vertices at one world height (spread {wz.Max() - wz.Min():0.#####})");

        planarTo = 1;                                            // Axis X
        MakePlanar(0);
        yield return Frames(3);
        List<float> wx = vs.Verts.Select(i => Vector3.Transform(box.Mesh.Verts[i], box.World).X).ToList();
        Expect(wx.Max() - wx.Min() < 0.001f, "Make Planar X to the lowest");

        // The two Make Planar steps are undone so the best-fit run starts from the original box.
        DoUndo(); DoUndo(); yield return Frames(3);
        vs = SubSel(Obj("lvl"));
        for (int i = 0; i < Obj("lvl").Mesh.Verts.Count; i++) vs.Verts.Add(i);
        List<Vector3> before = Obj("lvl").Mesh.Verts.ToList();
        MakePlanar(-1);                                          // best fit
        yield return Frames(3);
        List<Vector3> after = Obj("lvl").Mesh.Verts;
        Vector3 c0 = Vector3.Zero;
        foreach (Vector3 v in after) c0 += v;
        c0 /= after.Count;
        Expect(after.Count == before.Count, "best-fit plane keeps the vertices");
        yield return Shot("planar_done");
        SetLevel(SubObject.Object);

        // ---- 3: clicking another mesh in polygon level switches to it --------
        SceneObject ground = Prim(CreateKind.Box, new Vector3(9, 0, 0));
        ground.Name = "other";
        vp.Camera.Frame(new Vector3(7, -2, -1), new Vector3(11, 2, 3));
        yield return Frames(3);
        SelectOnly(new[] { Obj("lvl") });
        SetLevel(SubObject.Polygon);
        Tool = Tool.Select;
        yield return Frames(2);
        // Picks the face whose normal points toward +Z, which for the second box is its top face;
        // the click must land on a face of a mesh other than the one being edited.
        int ft = FaceToward(ground, Vector3.UnitZ);             // the other box's top face
        foreach (object step in ClickAt(FaceScreen(vp, ground, ft), false, 22))
            yield return step;
        yield return Frames(3);
        // Passing requires three things at once: the click made the other box current, polygon
        // level is still active, and exactly the clicked face is selected on it.
        bool keep = Current == ground && Level == SubObject.Polygon && SubSel(ground).Faces.Count == 1;
        Expect(keep, $"click on another mesh in polygon level: now editing '{Current?.Name}', {SubSel(ground).Faces.Count} face selected");

        // ---- 4: Preserve UVs -------------------------------------------------
        // With Preserve UVs on, a moved vertex gets the UV that its face's
        // fitted linear map predicts for the new position.
        SetLevel(SubObject.Object);
        SceneObject plane = Prim(CreateKind.Plane, new Vector3(0, 8, 0));
        plane.Name = "uvplane";
        SelectOnly(new[] { plane });
        SetLevel(SubObject.Vertex);
        yield return Frames(2);
        PolyMesh pm = plane.Mesh;
        Face fc = pm.Faces[0];
        int corner = 0, vi = fc.V[corner];
        Vector2 before2 = fc.UV[corner];
        // Move the vertex along the face plane.
        Vector3 p = pm.Verts[vi];
        // Goes a quarter of the way toward the opposite corner, then restores Z, so the new
        // position stays in the plane's flat face and the fitted map still applies.
        Vector3 target = p + (pm.Verts[fc.V[2]] - p) * 0.25f; target.Z = p.Z;
        UvMap map = FitUvMap(pm, fc);
        Vector2 predicted = default;
        if (map != null)
        {
            // The expected UV comes from the same fitted map. It takes the offset from the map
            // origin, projects it onto T and B to get (a, b), and evaluates U and V as affine
            // functions of that pair. For example, U = (1, 0, 0.5) with a = 0.2 gives u = 0.7.
            Vector3 d = target - map.C;
            float a = Vector3.Dot(d, map.T), b = Vector3.Dot(d, map.B);
            predicted = new Vector2(map.U.X * a + map.U.Y * b + map.U.Z,
                                    map.V.X * a + map.V.Y * b + map.V.Z);
        }
        Settings.PreserveUVs = true;
        SubSel(plane).Clear(); SubSel(plane).Verts.Add(vi);
        // The originals must be captured before ApplyLive, since the live transform computes the
        // move against them.
        CaptureOriginals();
        Vector3 w0 = Vector3.Transform(target, plane.World);
        // The translate callback returns the fixed world target for the picked vertex, and
        // rotation and scale pass through unchanged.
        ApplyLive(_ => w0, (t, r, s) => (t, r, s));
        Vector2 after2 = plane.Mesh.Faces[0].UV[corner];
        // Requiring the UV to differ from its old value keeps a no-op from passing, because an
        // untouched corner would never match a prediction taken at a moved position.
        Expect(map != null && Vector2.Distance(after2, predicted) < 0.001f && Vector2.Distance(after2, before2) > 0.001f,
            $"Preserve UVs: moved corner UV {before2} -> {after2} (expected {predicted})");
        Settings.PreserveUVs = false;
        SetLevel(SubObject.Object);

        // ---- 5: vertex snap along one axis -----------------------------------
        // At vertex level, dragging one vertex along Y with vertex snap on must
        // land it on the Y of the other box's vertex while X and Z stay put.
        // The drag is fed as synthetic mouse input through the translate modal.
        ImGuiBackend.SyntheticInput = true;
        SceneObject near = Prim(CreateKind.Box, new Vector3(0, 14, 0));
        near.Name = "snapv_a";
        SceneObject far = Prim(CreateKind.Box, new Vector3(2.5f, 15.3f, PlayStepDown));
        far.Name = "snapv_b";
        Maximized = true; ActiveViewport = 3;
        Viewport vp3 = Viewports[3];
        vp3.Camera.Frame(new Vector3(-2, 12, -1), new Vector3(5, 18, 3));
        yield return Frames(3);

        // The first box's vertex with the largest X + Z and the second box's
        // vertex with the smallest X - Z, in world space, captured before the drag.
        int iv = Enumerable.Range(0, near.Mesh.Verts.Count).OrderByDescending(i => bud(near, i).X + bud(near, i).Z).First();
        int v0 = Enumerable.Range(0, far.Mesh.Verts.Count).OrderBy(i => bud(far, i).X - bud(far, i).Z).First();
        Vector3 startV = bud(near, iv), tgt = bud(far, v0);

        // Only vertex snap is left on, and grid, edge, face and nearest are off, so the only
        // possible landing spot is the other box's vertex.
        Snap = true; SnapGrid = false; SnapVertexT = true;
        SnapEdge = SnapFace = SnapNearest = false;
        SnapAxisConstraint = true;
        SelectOnly(new[] { near });
        SetLevel(SubObject.Vertex);
        SubSel(near).Clear(); SubSel(near).Verts.Add(iv);
        yield return Frames(2);
        PostMouse(512, ScreenOf(vp3, startV), 0);
        yield return Frames(3);
        // The translate modal is locked to axis 1 (Y) with plane mode off. Because of this lock, X
        // and Z must stay within 1e-4 of where they started.
        BeginModal(ModalKind.Translate); modal.Axis = 1; modal.Plane = false;
        for (int i = 1; i <= 10; i++)
        {
            // The pointer is moved in ten steps with one frame between them, so the modal sees
            // continuous motion rather than a single jump.
            PostMouse(512, Vector2.Lerp(ScreenOf(vp3, startV), ScreenOf(vp3, tgt), i / 10f), 0);
            yield return Frames(1);
        }
        yield return Frames(2);
        yield return Shot("snap_vertex_level_y");
        ConfirmModal();
        Vector3 ws = bud(near, iv);
        Expect(MathF.Abs(ws.Y - tgt.Y) < 0.001f && MathF.Abs(ws.X - startV.X) < 1e-4f && MathF.Abs(ws.Z - startV.Z) < 1e-4f,
            $"vertex level, Y + vertex snap: Y {startV.Y:0.000} -> {ws.Y:0.000} (target {tgt.Y:0.000}), X/Z kept ({ws.X - startV.X:0.0000}, {ws.Z - startV.Z:0.0000})");

        SetLevel(SubObject.Object);
        // The snap settings are reset afterward so that later tests start with grid snap on.
        Snap = false; SnapGrid = true; SnapEdge = SnapFace = true;
        ImGuiBackend.SyntheticInput = false;

        // ---- 6: selected-object export ---------------------------------------
        // Exporting the two selected boxes must write two .ydr files, each
        // larger than 1000 bytes.
        Maximized = false;
        string exDir = StPath("sel_export");
        // Any earlier output is cleared first, so the count of two files reflects only this
        // export.
        if (Directory.Exists(exDir)) Directory.Delete(exDir, true);
        SelectOnly(new[] { Obj("snapv_a"), Obj("snapv_b") });
        exportSelFormat = 0;
        StartExportSelected(ExportRoots(), exDir);
        // Waits up to 120 frames for the background export task to finish or for it to be absent.
        yield return Until(() => exportSelTask == null || exportSelTask.IsCompleted, 120);
        string[] outs = Directory.Exists(exDir) ? Directory.GetFiles(exDir) : Array.Empty<string>();
        Expect(outs.Length == 2 && outs.All(f => f.EndsWith(".ydr") && new FileInfo(f).Length > 1000),
            $"export selected: {outs.Length} file(s): {string.Join(", ", outs.Select(Path.GetFileName))} " +
            $"{string.Join(" | ", exportSelTask?.Result ?? new List<string>())}");
    }

    /// <summary>A fresh w x h wall, smart-UV projected and painted with the layers of
    /// one smart material, returned with its texture set and viewport; null when
    /// painting could not start.</summary>
    private (SceneObject wall, WelreTo.Core.Paint.TextureSet set, Viewport vp)? FilmWall(string smart,
        float w = 3.2f, float h = 2.4f)
    {
        Fresh();
        if (MapMode) SetMapMode(false);
        Maximized = true; ShowPanel = true;
        Viewport vp = Viewports[ActiveViewport]; Camera cam = vp.Camera;
        vp.Shading = ShadingMode.Realistic; cam.Ortho = false;
        SceneObject wall = Prim(CreateKind.Box, Vector3.Zero);
        wall.Name = "wall";
        Do("wall", () => { wall.Mesh = Primitives.Box(w, 0.3f, h, 1, 1, 1, 0); wall.Touch(); });
        SelectOnly(new[] { wall });
        propTab = PropTab.Paint;
        paintTab = 0;
        paintRes = 1024;
        // The smart UV projection runs before painting starts, since the paint texture set depends
        // on the mesh UVs.
        DoMesh("Smart UV Project", (o, m, s) => UvUnwrap.SmartProject(m, 66));
        // The wall is looked up again by Id, because the mesh operation can leave the earlier
        // reference stale.
        wall = Scene.Find(wall.Id);
        StartPaint(wall);
        WelreTo.Core.Paint.TextureSet set = wall.Paint?.Cur; if (set == null) return null;
        // The default layers are cleared so the wall shows only the smart material's layers.
        set.Layers.Clear();
        foreach (PaintLayer L7 in SmartMaterials.Make(smart, 4))
            AddLayer(set, L7);
        set.Refresh(true);
        UploadPaint(wall, set, true);
        cam.Target = new Vector3(0, 0, h / 2);
        cam.Distance = 4.3f; cam.Pitch = 0.08f; cam.Yaw = -MathF.PI / 2;
        return (wall, set, vp);
    }
}
