using WelreTo.Core.Addons;
using WelreTo.Core.Anim;
using WelreTo.Core.Gta.Check;
using WelreTo.Core.Mesh;
using WelreTo.Core.Scenes;
using WelreTo.Rendering;
using WelreTo.UI;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Windows.Forms;

namespace WelreTo.Editor;

public sealed partial class EditorApp : IDisposable, IAddonHost
{
    // window messages posted by the scripted mouse
    private const int WM_LBUTTONDOWN = 0x0201, WM_LBUTTONUP = 0x0202, WM_LBUTTONDBLCLK = 0x0203;
    private const int WM_MBUTTONDOWN = 0x0207, WM_MBUTTONUP = 0x0208;

    /// <summary>
    /// UV scrolling exported to a .ycd: five cubes a..e along +X, every 3 m from the origin given in
    /// LANDENOR_UVTEST_POS. All but a get a V ramp from 0 to 1 over 60 frames. The scene is fixed and exported,
    /// the clips of c and d are edited in the written .ycd through its XML form, and the file is read back:
    /// four UV clips, and an fxmanifest that requests the .ytyp.
    /// </summary>
    private IEnumerable<object?> GameUvTest()
    {
        Fresh();
        // The variable holds space-separated numbers: X Y Z and an optional heading. Fewer than
        // three numbers makes the indexing below throw.
        var d = (Environment.GetEnvironmentVariable("LANDENOR_UVTEST_POS") ?? "0 0 0 0")
            .Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(v => float.Parse(v, CultureInfo.InvariantCulture)).ToArray();
        string? tex = Environment.GetEnvironmentVariable("LANDENOR_UVTEST_TEX");
        string outDir = Environment.GetEnvironmentVariable("LANDENOR_UVTEST_OUT") ?? StPath("uvtest_export");
        Scene.Gta.ResourceName = "solrotix_uvtest";
        Scene.GtaOrigin = new Vector3(d[0], d[1], d[2]);
        // The heading is only set when a fourth number is given. Otherwise the scene keeps its
        // current heading.
        if (d.Length > 3) Scene.Gta.Heading = d[3];
        var names = new[] { "a", "b", "c", "d", "e" };
        var made = new List<SceneObject>();
        var uvScope = new UvTestScope { tex = tex };
        var mat = AddUvTestMaterial("default", ref uvScope); var matEmissive = AddUvTestMaterial("emissive", ref uvScope);
        for (int i = 0; i < names.Length; i++)
        {
            var ob = Prim(CreateKind.Box, new Vector3(i * 3f, 0, 0));
            ob.Name = "solrotix_uvt_" + names[i];
            var m = names[i] == "e" ? matEmissive : mat;
            foreach (var f in ob.Mesh.Faces) f.MatId = m.Id;
            ob.Touch(); made.Add(ob);
            // Cube a is the control. It gets no track, so only b..e produce clips, which is where
            // the count of 4 comes from.
            if (names[i] == "a") continue;            // the unchanged cube: no UV clip at all
            var tr = Scene.Anim.Track(ob.Id, true);
            var cu = tr.Curve("uv.v", true);
            cu.SetKey(0, 0, KeyInterp.Linear);
            // Each animated cube gets a linear V ramp from 0 to 1. Both keys are linear, so the
            // value rises evenly between them.
            cu.SetKey(PlayFallBack, 1, KeyInterp.Linear);
        }
        Scene.Anim.End = 60;
        Note($"cubes a..e from {Scene.GtaOrigin} along +X every 3 m, texture {tex}");
        yield return Frames(5);

        var issues = GtaChecker.FixAll(Scene);
        // FixAll may change objects, so every object is touched to mark it changed before the
        // snapshot is taken.
        foreach (var ob in Scene.Objects) ob.Touch();
        Note("Fix all: " + string.Join("; ", issues));

        // The folder is emptied first, so the .ycd search and the fxmanifest read can only find
        // files from this export.
        if (Directory.Exists(outDir)) Directory.Delete(outDir, true);
        Directory.CreateDirectory(outDir);
        WelreTo.Core.Gta.Export.ExportReport? rep = null; string? err = null;
        try
        {
            rep = WelreTo.Core.Gta.Export.GtaExporter.Export(Undo.SnapshotForSave(Scene), outDir,
                LoadImageRgba, renderer.Textures.SearchFolders.ToList());
        }
        catch (Exception ex) { err = ex.ToString(); }
        // Without a report nothing after this can be checked, so the test stops and records the
        // exception text.
        if (rep == null) { Expect(false, "export: " + err); yield break; }
        foreach (string e in rep.Errors) Note("ERROR " + e);
        foreach (string w in rep.Warnings) Note("warning " + w);
        foreach (string i in rep.Info) Note("info " + i);
        Expect(rep.Ok, "export ok into " + rep.ResourceFolder);

        // The first .ycd anywhere under the resource folder is taken. Its subfolder depends on the
        // exporter.
        string? ycdPath = Directory.GetFiles(rep.ResourceFolder, "*", SearchOption.AllDirectories)
            .FirstOrDefault(f => f.EndsWith(".ycd", StringComparison.OrdinalIgnoreCase));
        Expect(ycdPath != null, "a .ycd is written");
        if (ycdPath is null) yield break;

        // late editing of the finished file: the UV clips of c and d are rewritten through the XML form
        var xml = WelreTo.Core.Gta.Anim.YcdIO.BinaryToXml(File.ReadAllBytes(ycdPath));
        // Both XML forms are kept beside the file, so the edit can be compared by hand.
        File.WriteAllText(ycdPath + ".before.xml", xml);
        xml = EditAnimation(xml, "solrotix_uvt_c_uv_0", EditUvV);
        xml = EditAnimation(xml, "solrotix_uvt_d_uv_0", s => ScaleUvV(EditUvV(s)));
        File.WriteAllText(ycdPath + ".after.xml", xml);
        // The edited XML replaces the binary file, and the read-back below then checks the rebuilt
        // binary, not the XML.
        File.WriteAllBytes(ycdPath, WelreTo.Core.Gta.Anim.YcdIO.XmlToBinary(xml));

        var clips = WelreTo.Core.Gta.Anim.YcdIO.Read(File.ReadAllBytes(ycdPath), Path.GetFileName(ycdPath));
        Note("ycd clips: " + string.Join(", ", clips.Select(c => $"{c.Name} ({c.Frames} f)")));
        // The clip count must still be 4 after the XML round trip. The edits change clip contents
        // only, never which clips exist.
        Expect(clips.Count == 4, $"4 UV clips (b, c, d, e) in the .ycd ({clips.Count})");

        string fx = File.ReadAllText(Path.Combine(rep.ResourceFolder, "fxmanifest.lua"));
        // The map types load only if the manifest requests the .ytyp.
        Expect(fx.Contains("DLC_ITYP_REQUEST"), "fxmanifest requests the .ytyp");
    }

    /// <summary>
    /// Vertex snap in the perspective view: a selected top corner of a 2 m box is dragged with the left button and
    /// dropped exactly on another corner, then another corner is carried with the middle button onto the one below
    /// it. After that the pipette copies the material of a second box's face, and Paste puts it on a selected face.
    /// </summary>
    private IEnumerable<object?> TutVertexSnap()
    {
        Fresh();
        if (MapMode) SetMapMode(false);
        paintMode = false; SculptMode = false;
        Viewport vp = Viewports[ActiveViewport];
        Camera cam = vp.Camera;
        cam.Ortho = false;
        vp.Shading = ShadingMode.Shaded;
        vp.EdgedFaces = true;
        // a small 2 m box; the shared box size is put back afterwards
        float bw = Params.Width, bl = Params.Length, bh = Params.Height;
        Params.Width = 2f; Params.Length = 2f; Params.Height = 2f;
        var box = Prim(CreateKind.Box, Vector3.Zero);
        Params.Width = bw; Params.Length = bl; Params.Height = bh;
        cam.Frame(new Vector3(-1.5f, -1.5f, -0.2f), new Vector3(CarSpotHeight, CarSpotHeight, 2.4f));
        cam.Yaw = -1.1f; cam.Pitch = 0.5f;
        ImGuiBackend.SyntheticInput = true;
        SelectOnly(box);
        SetLevel(SubObject.Vertex);
        Tool = Tool.Move;
        Snap = true;
        SnapVertexT = true;
        // two top corners: the point is dragged from one and dropped on the other
        int ia = box.Mesh.Verts.FindIndex(v => v.X > .9f && v.Y < -.9f && v.Z > 1.9f);
        int ib = box.Mesh.Verts.FindIndex(v => v.X < -.9f && v.Y < -.9f && v.Z > 1.9f);
        SubSel(box).Verts.Clear(); SubSel(box).Verts.Add(ia);   // the SELECTION is the point
        yield return Frames(6);
        var pb = ScreenOf(vp, Vector3.Transform(box.Mesh.Verts[ib], box.World));
        // the point the mouse is over is the one that moves: start there, hover, press and drag to the other corner
        foreach (var _ in MouseTo(ScreenOf(vp, Vector3.Transform(box.Mesh.Verts[ia], box.World)) + new Vector2(-6, 6), 15, 0)) yield return _;
        yield return Frames(4);
        Expect(snapHover != null, "a selected vertex under the mouse is offered (yellow square)");
        yield return Shot("vertex_hover");
        // The corner's screen position is taken again after the hover frames, so the press lands
        // where the vertex is drawn now.
        var grab0 = ScreenOf(vp, Vector3.Transform(box.Mesh.Verts[ia], box.World)) + new Vector2(-6, 6);
        PostMouse(WM_LBUTTONDOWN, grab0, 1);
        tutClick = .35f; yield return Frames(3);
        // The state names in the message are there so a failed grab shows whether a pending grab,
        // a box selection, the gizmo or the hover square took the press.
        Expect(pendingGrab != null || transforming, $"press on the vertex starts a grab (pending {pendingGrab != null}, transforming {transforming}, box {lmbTracking}, gizmo {gizmo.Hover}, hover {snapHover != null}, down {Input.Down(MouseButtons.Left)})");
        // The grab is checked after only 30% of the way, so a press that never turned into a drag
        // fails here and not at the drop.
        foreach (var _ in MouseTo(Vector2.Lerp(grab0, pb, .3f), 8, 1)) yield return _;          // a little movement
        Expect(transforming, $"dragging carries the vertex (pending {pendingGrab != null}, transforming {transforming}, down {Input.Down(MouseButtons.Left)}, mouse {Input.Mouse})");
        foreach (var _ in MouseTo(pb, 20, 1)) yield return _;                                        // and keeps carrying
        yield return Frames(4);
        // The cyan target square must be showing before the release, because the snap is applied
        // from the target that is active at button-up.
        Expect(snapMarker != null, $"cyan square on the target vertex ({snapMarker})");
        PostMouse(WM_LBUTTONUP, pb, (int)MouseButtons.None);
        yield return Frames(6);

        // Distances are measured in mesh space. Both corners belong to the same box, so its world
        // transform does not affect the result.
        float d = Vector3.Distance(box.Mesh.Verts[ia], box.Mesh.Verts[ib]);
        Expect(d < 1e-3f, $"dropped exactly on the other vertex (distance {d:0.0000})");
        // This makes the box look freshly added, as if its Add Box choice were still open, with
        // its version one below the current one. The next frames must then see the edit and close
        // Adjust Last Operation.
        lastAdd = (CreateKind.Box, box.Id); lastAddVersion = box.Version - 1;      // the choice was just made: editable
        yield return Frames(3);
        Expect(!lastAdd.HasValue, "Adjust Last Operation (Add Box) closes once the box was edited: a parameter change can't undo the edits");
        yield return Shot("vertex_snapped");

        // the middle button does it too: another top corner is carried onto the corner below it
        int ic = box.Mesh.Verts.FindIndex(v => v.X > .9f && v.Y > .9f && v.Z > 1.9f);
        // This corner is straight below ic, so carrying ic onto it stacks two points on one
        // vertical edge.
        int idx2 = box.Mesh.Verts.FindIndex(v => v.X > .9f && v.Y > .9f && v.Z < .1f);
        SubSel(box).Verts.Clear(); SubSel(box).Verts.Add(ic);
        yield return Frames(4);
        Vector2 pc = ScreenOf(vp, Vector3.Transform(box.Mesh.Verts[ic], box.World)) + new Vector2(-6, 6);
        Vector2 pd = ScreenOf(vp, Vector3.Transform(box.Mesh.Verts[idx2], box.World));
        foreach (var _ in MouseTo(pc, 10, 0)) yield return _;
        yield return Frames(3);
        // The wParam 16 is the Win32 middle-button flag, just as 1 is the left-button flag on the
        // left presses.
        PostMouse(WM_MBUTTONDOWN, pc, 16);
        yield return Frames(3);
        Expect(transforming, "middle button on the selected vertex grabs it");
        foreach (var _ in MouseTo(pd, 25, 16)) yield return _;
        yield return Frames(3);
        yield return Shot("vertex_mmb_target");
        PostMouse(WM_MBUTTONUP, pd, (int)MouseButtons.None);
        yield return Frames(6);

        float d2 = Vector3.Distance(box.Mesh.Verts[ic], box.Mesh.Verts[idx2]);
        Expect(d2 < 1e-3f, $"middle-button drag drops it on the other vertex (distance {d2:0.0000})");

        // the pipette: pick a face of the other box, and its material is copied
        Snap = false;
        var red = Scene.AddMaterial("pipette_red", new Vector3(0.9f, 0.1f, 0.1f));
        // A second box gives the pipette a face that is not in the selection.
        var other = Prim(CreateKind.Box, new Vector3(0, 4, 0));   // so there is a face TO PICK
        other.Mesh.SetAllMaterial(red.Id); other.Touch();
        cam.Frame(new Vector3(-1.5f, -1.5f, -0.2f), new Vector3(CarSpotHeight, 5.5f, 2.4f));
        yield return Frames(4);
        SelectOnly(box);               // the selected face of box is where the material is pasted
        SetLevel(SubObject.Face);
        SubSel(box).Faces.Clear(); SubSel(box).Faces.Add(0);
        eyedropper = true;
        yield return Frames(2);
        int tf = FaceToward(other, Vector3.UnitZ);
        Vector2 pp = ScreenOf(vp, Vector3.Transform(other.Mesh.FaceCenter(tf), other.World));
        foreach (var _ in MouseTo(pp, 10, 0)) yield return _;
        PostMouse(WM_LBUTTONDOWN, pp, 1);
        yield return Frames(3);
        PostMouse(WM_LBUTTONUP, pp, (int)MouseButtons.None);
        yield return Frames(4);
        // The pipette click must only copy: the pipette turns itself off, the copied id is the red
        // one, and face 0 of the box is still unchanged until Paste.
        Expect(!eyedropper && copiedMaterial == red.Id && box.Mesh.Faces[0].MatId != red.Id,
            "pipette: the other box's material is copied (nothing changed yet)");
        PasteMaterial();
        yield return Frames(3);
        Expect(box.Mesh.Faces[0].MatId == red.Id, "Paste puts the copied material on the selected face");

        // and what that looks like to whoever opens the material editor to think about it
        materialEditorOpen = true;
        yield return Frames(6);
        yield return Shot("pipette");
        materialEditorOpen = false;

        SetLevel(SubObject.Object);
        // Synthetic input is switched off again, so real mouse and keyboard input drives the
        // editor after the test.
        ImGuiBackend.SyntheticInput = false;
    }

    /// <summary>
    /// Edit-mode tricks, as a film: drop a grabbed point exactly on another (vertex snap) with the left or the
    /// middle button, undo with Ctrl+Z, copy a material with the pipette and paste it on selected faces, then
    /// toggle wireframe with Alt+W.
    /// </summary>
    private IEnumerable<object?> TutEditTricks()
    {
        Fresh();
        paintMode = false; SculptMode = false;
        // fullscreen for the film
        Maximized = true;
        Viewport vp = Viewports[ActiveViewport];
        Camera cam = vp.Camera;
        cam.Ortho = false;
        vp.Shading = ShadingMode.Realistic;
        vp.EdgedFaces = true;
        // two boxes side by side: paste one onto the other, so the picture is unmistakable
        float w = Params.Width, l = Params.Length, h = Params.Height;
        Params.Width = 2; Params.Length = 2; Params.Height = 2;
        var box = Prim(CreateKind.Box, Vector3.Zero);
        box.Name = "block";
        var copier = Prim(CreateKind.Box, new Vector3(0, 4, 0));
        copier.Name = "red_block";
        Params.Width = w; Params.Length = l; Params.Height = h;
        var red = Scene.AddMaterial("brick_red", new Vector3(0.75f, 0.16f, 0.12f));
        copier.Mesh.SetAllMaterial(red.Id); copier.Touch();
        cam.Frame(new Vector3(-1.6f, -1.6f, -0.3f), new Vector3(PlaySwim, PlaySwim, 2.5f));
        cam.Yaw = -1.1f; cam.Pitch = .5f;
        SelectOnly(box);

        foreach (var _ in StartFilm("18_edit_tricks")) yield return _;
        foreach (var _ in Say("Edit mode tricks", "Three small things that save hours")) yield return _;

        // 1. drop a vertex exactly on another
        foreach (var _ in Say("Drop a vertex exactly on another", "Vertex mode, snap on: grab a point, a square shows where it lands", 45)) yield return _;
        SetLevel(SubObject.Vertex); Tool = Tool.Move; Snap = true; SnapVertexT = true;
        // the top two corners of the box
        int ia = box.Mesh.Verts.FindIndex(v => v.X > .9f && v.Y < -.9f && v.Z > 1.9f);
        int ib = box.Mesh.Verts.FindIndex(v => v.X < -.9f && v.Y < -.9f && v.Z > 1.9f);
        SubSel(box).Clear(); SubSel(box).Verts.Add(ia);
        yield return Frames(20);
        // just off the point - then SLOWLY across, so the square visibly jumps onto the other point while the
        // button is still held and only released on arrival
        var pa1 = ScreenOf(vp, Vector3.Transform(box.Mesh.Verts[ia], box.World)) + new Vector2(-6, 6);
        var pb1 = ScreenOf(vp, Vector3.Transform(box.Mesh.Verts[ib], box.World));
        // park the cursor on the point so the square appears BEFORE the grab - the viewer sees what gets picked up
        foreach (var _ in MouseTo(pa1, 35, 0)) yield return _;
        yield return Frames(35);
        // press and hold on the point, then drag across
        PostMouse(WM_LBUTTONDOWN, pa1, 1); tutClick = .35f;
        yield return Frames(6);
        foreach (var _ in MouseTo(Vector2.Lerp(pa1, pb1, .85f), 60, 1)) yield return _;
        foreach (var _ in MouseTo(pb1, 25, 1)) yield return _;
        yield return Frames(40);
        PostMouse(WM_LBUTTONUP, pb1, (int)MouseButtons.None); tutClick = .35f;
        // The long holds give the viewer time to see the square jump before and after the release.
        yield return Frames(50);

        // ... and the middle button carries a point too: a top corner onto the one below it
        foreach (var _ in Say("Or with the middle button", "Press it on a selected point and carry it", 45)) yield return _;
        int ic = box.Mesh.Verts.FindIndex(v => v.X > .9f && v.Y > .9f && v.Z > 1.9f);
        int id2 = box.Mesh.Verts.FindIndex(v => v.X > .9f && v.Y > .9f && v.Z < .1f);
        SubSel(box).Clear(); SubSel(box).Verts.Add(ic);
        yield return Frames(15);
        var pc = ScreenOf(vp, Vector3.Transform(box.Mesh.Verts[ic], box.World)) + new Vector2(-6, 6);
        var pd2 = ScreenOf(vp, Vector3.Transform(box.Mesh.Verts[id2], box.World));
        foreach (var _ in MouseTo(pc, 30, 0)) yield return _;
        yield return Frames(20);
        PostMouse(WM_MBUTTONDOWN, pc, 16); tutClick = .35f;
        yield return Frames(6);
        foreach (var _ in MouseTo(pd2, 70, 16)) yield return _;
        yield return Frames(35);
        PostMouse(WM_MBUTTONUP, pd2, (int)MouseButtons.None); tutClick = .35f;
        yield return Frames(50);

        // the escape hatch, directly underneath
        Snap = false;
        foreach (var _ in Say("Ctrl+Z puts it back", null, 20)) yield return _;
        // Ctrl is held across two taps of Z, so the two snaps are undone in reverse order.
        KeyDownT(Keys.ControlKey); yield return Frames(4);
        foreach (var _ in Tap(Keys.Z)) yield return _;
        yield return Frames(10);
        foreach (var _ in Tap(Keys.Z)) yield return _;
        KeyUpT(Keys.ControlKey);
        yield return Frames(30);

        // 2. the material pipette and its paste button
        foreach (var _ in Say("The material pipette: copy and paste", "Click the pipette, click any face: its material is copied", 45)) yield return _;
        SetLevel(SubObject.Object);
        yield return Frames(4);
        // frame both boxes
        cam.Frame(new Vector3(-1.6f, -1.6f, -0.3f), new Vector3(PlaySwim, 5.6f, 2.5f));
        yield return Frames(20);
        SelectOnly(box); SetLevel(SubObject.Face);
        Tool = Tool.Select;
        int top = FaceToward(box, Vector3.UnitZ), side = FaceToward(box, -Vector3.UnitY);
        foreach (var _ in ClickAt(FaceScreen(vp, box, top))) yield return _;
        SubSel(box).Clear(); SubSel(box).Faces.Add(top);
        yield return Frames(6);
        KeyDownT(Keys.ControlKey);
        foreach (var _ in ClickAt(FaceScreen(vp, box, side))) yield return _;
        KeyUpT(Keys.ControlKey);
        // The selection is set directly after the clicks, so top and side stay selected even if
        // the synthetic clicks miss their faces.
        SubSel(box).Faces.Add(top); SubSel(box).Faces.Add(side);
        yield return Frames(15);
        materialEditorOpen = true;
        yield return Frames(12);
        // the pipette: a click on it, then on a face of the second box - and the material is copied
        foreach (var _ in ClickAt(TutCentre("eyedrop_me"))) yield return _;
        // make sure the pipette is on
        if (!eyedropper) eyedropper = true;
        yield return Frames(20);
        int target = FaceToward(copier, Vector3.UnitZ);
        foreach (var _ in ClickAt(FaceScreen(vp, copier, target), false, 45)) yield return _;
        yield return Frames(30);
        foreach (var _ in Say("Then Paste, on as many faces as you want", "The pipette copies, the button beside it pastes", 10)) yield return _;
        // and paste it onto the selected faces
        foreach (var _ in ClickAt(TutCentre("paste_me"), false, 40)) yield return _;
        // Paste is forced if the button click did not apply, so the film always ends with the
        // faces painted.
        if (box.Mesh.Faces[top].MatId != copiedMaterial) PasteMaterial();
        yield return Frames(60);
        materialEditorOpen = false;
        SetLevel(SubObject.Object);
        yield return Frames(10);

        // 3. wireframe over the solid
        foreach (var _ in Say("Alt+W: wireframe on / off", "See through to check your edges", 45)) yield return _;
        // Keys.Menu is the Alt key. It is pressed and released around each W tap, so Alt+W toggles
        // wireframe.
        KeyDownT(Keys.Menu); yield return Frames(6);
        foreach (var _ in Tap(Keys.W)) yield return _;
        KeyUpT(Keys.Menu);
        yield return Frames(60); // hold it, so the viewer sees what wireframe looks like and can tell it apart from shaded
        // A second Alt+W switches wireframe off again, so the film ends in the shading it started
        // with.
        KeyDownT(Keys.Menu); yield return Frames(6);
        foreach (var _ in Tap(Keys.W)) yield return _;
        KeyUpT(Keys.Menu);
        yield return Frames(30);

        foreach (var _ in EndFilm()) yield return _;
        Maximized = false;
        Tool = Tool.Select;
    }

    /// <summary>
    /// Shift-dragging the selected top face on the gizmo's Z handle drags out a copy: while dragging, the
    /// original top face's points stay where they were and what is drawn matches the mesh; afterwards the box
    /// has 7 faces.
    /// </summary>
    private IEnumerable<object?> ShiftDragDraw()
    {
        Fresh();
        paintMode = false; SculptMode = false;
        Viewport vp = Viewports[ActiveViewport];
        vp.Camera.Ortho = false;
        vp.Shading = ShadingMode.Shaded;
        var ob = Prim(CreateKind.Box, Vector3.Zero);
        vp.Camera.Frame(new Vector3(-3, -3, -1f), new Vector3(3, 3, 4));
        ImGuiBackend.SyntheticInput = true;
        SelectOnly(ob); SetLevel(SubObject.Face); Tool = Tool.Move;
        int top = FaceToward(ob, Vector3.UnitZ);
        SubSel(ob).Clear(); SubSel(ob).Faces.Add(top);
        yield return Frames(6);
        int[] topVerts = ob.Mesh.Faces[top].V.ToArray();
        Vector3[] before = topVerts.Select(i => ob.Mesh.Verts[i]).ToArray();
        var from = GizmoGrip(vp, GizmoHandle.Z);
        // the drag goes first, the original's points are checked midway, and only then are button and shift let go
        foreach (var _ in MouseTo(from, 8, 0)) yield return _;
        yield return Frames(3);
        // Shift goes down before the press because a copy is only dragged out if Shift is already
        // held when the grab starts.
        PostKey(Keys.ShiftKey, true);
        yield return Frames(2);
        // The wParam 5 is the left button flag (1) plus the shift flag (4), so the press itself
        // reports Shift as held, not only the earlier key message.
        PostMouse(WM_LBUTTONDOWN, from, 5);
        yield return Frames(3);
        // The drag goes 120 px upward on screen along the Z handle, which moves the copied face
        // up.
        foreach (var _ in MouseTo(from - new Vector2(0, 120), 15, 5)) yield return _;
        yield return Frames(3);
        var mid = Scene.Find(ob.Id);
        Note($"mid drag: faces {mid.Mesh.Faces.Count}, transforming {transforming}, gpu version {renderer.DebugVersion(mid)} / object {mid.Version}, mismatching render vertices {renderer.DebugMismatch(mid)}");
        // Each original top point is compared with its position before the press. The largest
        // distance must stay under 0.0001, so a single moved point fails the check.
        bool unmoved = topVerts.Select((i, k) => Vector3.Distance(mid.Mesh.Verts[i], before[k])).Max() < .0001f;
        Expect(unmoved, "the original top face's points do not move (data)");
        // The mesh data alone could be right while the GPU copy still shows an older version, so
        // the render vertices are compared as well.
        Expect(renderer.DebugMismatch(mid) == 0, $"what is drawn matches the mesh while dragging ({renderer.DebugMismatch(mid)} render vertices off)");
        yield return Shot("shift_drag_mid");
        PostMouse(WM_LBUTTONUP, from - new Vector2(0, 120), (int)MouseButtons.None);
        yield return Frames(3);
        PostKey(Keys.ShiftKey, false);
        yield return Frames(4);
        mid = Scene.Find(ob.Id);
        // A box has 6 faces, and the shift-drag copy adds exactly one more.
        Expect(mid.Mesh.Faces.Count == 7, $"7 faces after the copy ({mid.Mesh.Faces.Count})");
        SetLevel(SubObject.Object);
        ImGuiBackend.SyntheticInput = false;
    }

    private IEnumerable<object?> DoubleClickAt(Vector2 at, int moveFrames = 20)
    {
        foreach (var _ in MouseTo(at, moveFrames, 0)) yield return _;
        yield return Frames(4);
        PostMouse(WM_LBUTTONDOWN, at, 1); tutClick = .35f;
        yield return Frames(1);
        PostMouse(WM_LBUTTONUP, at, (int)MouseButtons.None);
        yield return Frames(1);
        // the second press arrives as a double click, the way Windows delivers it
        PostMouse(WM_LBUTTONDBLCLK, at, 1);
        yield return Frames(1);
        PostMouse(WM_LBUTTONUP, at, (int)MouseButtons.None);
        yield return Frames(6);
    }
}
