/*
 * Self-tests written as coroutines. Each test posts synthetic mouse and key messages, yields frame
 * waits and screenshots so the editor can process them, and then checks editor state with Expect.
 * The skin test binds a tube to a two-bone chain and poses it. It then paints weights and
 * round-trips the result through scene save, the .ydr and .ycd exporters, and undo. The UV test
 * drives the UV editor's vertex, edge, face, island and box selection. UClick and UKey are
 * reusable input sequences that tests splice in with foreach/yield, and UserFlowTests hands
 * further named tests to a registration callback.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Windows.Forms;
using ImGuiNET;
using WelreTo.Core.Anim;
using WelreTo.Core.Mesh;
using WelreTo.Core.Modifiers;
using WelreTo.Core.Scenes;
using WelreTo.UI;

namespace WelreTo.Editor;

public sealed partial class EditorApp : IDisposable, WelreTo.Core.Addons.IAddonHost
{
    /// <summary>Bones and weighted skinning, end to end: binding, posing, weight
    /// painting, save / open, the GTA .ydr and .ycd export, and undo of the painted
    /// stroke.</summary>
    private System.Collections.Generic.IEnumerable<object> SkinTest()
    {
        Fresh();
        // Synthetic input stays on for the whole test and is switched off only at the end of the
        // method.
        ImGuiBackend.SyntheticInput = true;

        // Radius 0.15 and height 2 give a tube whose points run from the first bone's base up past
        // the second bone, so the lowest and highest points can each be expected to follow a
        // different bone.
        var tube = Prim(CreateKind.Cylinder, Vector3.Zero);
        // Slim and tall.
        Do("tall", () => { tube.Mesh = WelreTo.Core.Mesh.Primitives.Cylinder(0.15f, 2f, 12, 16); tube.Touch(); });

        // With the 3D cursor at the origin and nothing selected, the first bone starts at the
        // origin with no parent.
        Cursor3D = Vector3.Zero;
        SelectNone();
        var b0 = AddBone();
        Do("len", () => { b0.BoneLength = 1f; b0.Mesh = BoneMesh(1f); b0.Touch(); });
        // Because the first bone was set to length 1 along +Z, the second bone is expected to
        // appear as its child at the tip, (0,0,1).
        var b1 = AddBone();
        Expect(b0.IsBone && b1.IsBone && b1.ParentId == b0.Id
               && Vector3.Distance(b1.Position, new Vector3(0, 0, 1f)) < 1e-4f,
            "bone chain: second bone at the tip of the first (" + b1.Position + ")");
        Expect(b0.Gta.Role == GtaRole.Dummy, "bones are not exported to GTA");

        var sk = new SkinModifier();
        tube.Modifiers.Add(sk);
        tube.Touch();
        // selectedOnly false binds against both bones, so the check below expects exactly two bone
        // ids.
        BindSkin(tube, sk, selectedOnly: false);
        // The count comes from the unevaluated base mesh, so HasWeights(n) checks that weights
        // exist for every base point.
        int n = tube.Mesh.Verts.Count;
        Expect(sk.HasWeights(n) && sk.BoneIds.Count == 2, $"bound: {sk.BoneIds.Count} bones, {sk.VertexCount} points");
        // Automatic weights must be normalized, meaning bone 0 plus bone 1 equals 1 within 1e-3 at
        // every point.
        bool every = Enumerable.Range(0, n).All(i => MathF.Abs(sk.Weight(i, 0) + sk.Weight(i, 1) - 1f) < 1e-3f);
        // These are the lowest and highest points by Z. On ties, OrderBy is stable, so the first
        // index wins.
        int lowI = Enumerable.Range(0, n).OrderBy(i => tube.Mesh.Verts[i].Z).First();
        int topI = Enumerable.Range(0, n).OrderBy(i => -tube.Mesh.Verts[i].Z).First();
        Expect(every && sk.Weight(lowI, 0) > 0.9f && sk.Weight(topI, 1) > 0.9f,
            $"automatic weights: bottom on bone 1 ({sk.Weight(lowI, 0):0.00}), top on bone 2 " +
            $"({sk.Weight(topI, 1):0.00}), each point sums to 1");

        // ---- the points follow the bone
        Do("pose", () => b1.Rotation = Quaternion.CreateFromAxisAngle(Vector3.UnitX, MathF.PI * 0.5f));
        // The frames let the pose reach the evaluated mesh before it is read.
        yield return Frames(3);
        var posedMesh = tube.Evaluated(false, false);
        // The bottom point is weighted almost fully to bone 0, which did not move, so it must stay
        // within 1e-3 of its rest position.
        Expect(Vector3.Distance(posedMesh.Verts[lowI], tube.Mesh.Verts[lowI]) < 1e-3f,
            "the bottom stays");
        Vector3 bent = posedMesh.Verts[topI];
        // Turning bone 2 by +90 degrees about X around its head at (0,0,1) maps an offset (0,0,1)
        // to (0,-1,0). A top point near Z=2 therefore drops toward Z=1 and swings out to |Y| near
        // 1. The two named constants serve as the thresholds.
        Expect(bent.Z < CarSpotHeight && MathF.Abs(bent.Y) > PlayStepDown,
            $"the top bends with the bone ({tube.Mesh.Verts[topI]} -> {bent})");
        var vp = Viewports[ActiveViewport];
        SelectOnly(tube);
        FrameSelection(vp);
        yield return Frames(4);
        yield return Shot("skin_bent");

        // Back at rest, the painted surface matches the base positions that the brush point is
        // computed from below.
        Do("rest", () => b1.Rotation = Quaternion.Identity);
        yield return Frames(3);

        BeginWeightPaint(tube, sk);
        // The brush targets bone 0 with radius 0.4 and strength 1. The checks expect the stroke to
        // raise bone 0's weight.
        wpBone = 0; wpMode = 0; wpRadius = 0.4f; wpStrength = 1f;
        yield return Frames(3);
        Expect(modal.Kind == ModalKind.WeightPaint, "weight paint on");
        // Z=1.3 is above the joint at Z=1, so bone 0 starts low there and has room to gain the 0.1
        // the check requires.
        int midI = Enumerable.Range(0, n).OrderBy(i => MathF.Abs(tube.Mesh.Verts[i].Z - 1.3f)).First();
        float w0 = sk.Weight(midI, 0);
        // This projects the point on the tube's axis at midI's height into the active view, so the
        // brush lands on the mesh around that point.
        Vector2 mm = ScreenOf(vp, Vector3.Transform(new Vector3(0f, 0, tube.Mesh.Verts[midI].Z), tube.World));
        foreach (var w in MouseTo(mm, 4, 0)) yield return w;
        // The press, a 12/6 px drag in 10 steps with the button held, and the release make one
        // paint stroke.
        PostMouse(WM_LBUTTONDOWN, mm, 1); yield return Frames(2);
        foreach (var w in MouseTo(mm + new Vector2(12, 6), 10, 1)) yield return w;
        PostMouse(WM_LBUTTONUP, mm + new Vector2(12, 6), 0); yield return Frames(3);
        float w1 = sk.Weight(midI, 0);
        // A hit reported by the brush or a measured weight change counts as a hit. The message
        // shows wpHit for diagnosis.
        Expect(wpHitOk || w1 > w0, $"brush on the mesh ({wpHit})");
        // Painting one bone must keep the normalization, so bone 1 loses what bone 0 gains.
        Expect(w1 > w0 + 0.1f && MathF.Abs(sk.Weight(midI, 0) + sk.Weight(midI, 1) - 1f) < 1e-3f,
            $"painting adds bone 1 there ({w0:0.00} -> {w1:0.00}), still sums to 1");
        yield return Shot("skin_weights");
        // Confirming closes weight paint and keeps the stroke.
        ConfirmModal();

        // ---- save / open keeps bones, binding and painted weights
        string mmx = Path.Combine(SelfTestDir, "skin_test.mmx");
        // The scene is saved and reloaded into a separate scene. The tube is found there by name,
        // because the check compares the reloaded weights with the live value w1 to 1e-5.
        SceneIO.Save(Scene, mmx);
        var reloaded = SceneIO.Load(mmx);
        var sk2r = reloaded.Objects.First(x => x.Name == tube.Name).Modifiers.OfType<SkinModifier>().FirstOrDefault();
        Expect(sk2r != null && sk2r.HasWeights(n) && MathF.Abs(sk2r.Weight(midI, 0) - w1) < 1e-5f
               && reloaded.Objects.Count(x => x.IsBone) == 2,
            "save / open keeps the bones, the binding and the painted weights");

        // ---- GTA: the .ydr keeps the bone chain
        string ydr = Path.Combine(SelfTestDir, "skin_tube.ydr");
        // The returned error string and a thrown exception are kept apart so either can appear in
        // the failure message.
        string gtaErr = null; Exception gtaEx = null;
        try
        {
            // The callback passed last returns null for every argument it is given.
            gtaErr = WelreTo.Core.Gta.Export.GtaExporter.ExportModelFile(Scene,
                new[] { tube }, ydr, _ => null);
        }
        catch (Exception e) { gtaEx = e; }
        // If export threw, no file is read, and the empty bone list makes the checks fail instead
        // of throwing.
        var yd = gtaEx == null ? WelreTo.Core.Gta.Forge.ForgeCommon.YdrBones(File.ReadAllBytes(ydr))
                               : new();
        // Three bones means a root plus the two scene bones. The last one must hang under the
        // middle one at (0,0,1), which keeps the chain order.
        bool gtaOk = gtaEx == null && yd.Count == 3 && yd[2].Parent == 1
                     && Vector3.Distance(yd[2].Position, new Vector3(0, 0, 1f)) < 1e-3f;
        Expect(gtaOk, $"GTA export: skinned .ydr, root + 2 bones, chain kept ({gtaErr ?? gtaEx?.Message}; " +
                     $"{string.Join(", ", yd.Select(x => x.Name + "@" + x.Position))})");

        // ---- animation: the turn of the second bone survives the .ycd round trip.
        int a0s = Scene.Anim.Start, a1s = Scene.Anim.End;
        // Keys go on frame 0 at identity and on frame 30 at 90 degrees about X. The live rotation
        // is then reset, so only the keys carry the turn.
        Scene.Anim.Start = 0; Scene.Anim.End = 30;
        Scene.Anim.KeyObject(b1, 0, WelreTo.Core.Anim.Ch.Rot);
        b1.Rotation = Quaternion.CreateFromAxisAngle(Vector3.UnitX, MathF.PI * 0.5f);
        Scene.Anim.KeyObject(b1, 30, WelreTo.Core.Anim.Ch.Rot);
        b1.Rotation = Quaternion.Identity;
        var clips = WelreTo.Core.Anim.AnimGta.ToClips(Scene);
        string ycd = Path.Combine(SelfTestDir, "skin_tube.ycd");
        // A failed .ycd export yields an empty clip list, so the lookups below return null instead
        // of throwing.
        var roundTrip = ExportYcd(ycd, clips) ? WelreTo.Core.Gta.Anim.YcdIO.Read(File.ReadAllBytes(ycd), ycd)
                                              : new List<WelreTo.Core.Gta.Anim.YcdClip>();
        var clip = roundTrip.FirstOrDefault(c => c.Name == WelreTo.Core.Anim.AnimGta.ModelName(tube).ToLowerInvariant());
        // The yd.Count == 3 guard keeps yd[2] from being indexed when the .ydr bones could not be
        // read.
        var tr = clip?.Tracks.FirstOrDefault(t => t.Track == 1 && yd.Count == 3 &&
                     t.Bone == (ushort)WelreTo.Core.Gta.Export.SkinExport.Tag(yd[2].Name));
        // The angle is taken from the last rotation value as 2*acos(|w|). A 90 degree turn has w =
        // cos 45 = 0.7071, acos gives 45, and doubling gives 90. Abs treats q and -q alike, and
        // the clamp keeps acos in its domain against rounding. A missing track gives -1.
        float turn = tr == null ? -1 : 2f * MathF.Acos(Math.Clamp(MathF.Abs(tr.Values[^1].W), 0f, 1f)) * 180f / MathF.PI;
        Expect(clip != null && tr != null && MathF.Abs(turn - 90f) < 1f,
            $"bone animation .ycd: clip '{clip?.Name}' ({clip?.Tracks.Count} tracks), second bone turns {turn:0.0} deg");
        // Removing the keys and restoring the range leaves the scene animation as it was before
        // this block.
        Scene.Anim.Tracks.RemoveAll(t => t.ObjectId == b1.Id);
        Scene.Anim.Start = a0s; Scene.Anim.End = a1s;

        // ---- undo removes the painted stroke again
        DoUndo(); yield return Frames(3);
        Expect(Scene.Find(tube.Id).Modifiers.OfType<SkinModifier>().First().Weight(midI, 0) < w1 - 0.05f,
            "Ctrl+Z undoes the stroke");
        ImGuiBackend.SyntheticInput = false;
    }

    /// <summary>Selection in the UV editor: keys 1/2/3 for vertex, edge and face
    /// mode, a vertex click and drag move exactly the selected corners, an edge click
    /// takes the edge, a face click takes the face, L takes the island under the
    /// mouse, and a box over 0-1 takes every face.</summary>
    private IEnumerable<object> UvSelectTest()
    {
        Fresh();
        ImGuiBackend.SyntheticInput = true;
        var box = Prim(CreateKind.Box, Vector3.Zero);
        SelectOnly(box);
        SetLevel(SubObject.Face);
        // All faces are selected so SmartUv unwraps the whole box. The face selection is then
        // cleared so the clicks below start from nothing.
        foreach (int i in Enumerable.Range(0, box.Mesh.Faces.Count)) SubSel(box).Faces.Add(i);
        SmartUv();
        SubSel(box).Faces.Clear();
        uvOpen = true;
        uvWinAt = new Vector2(80, 120);
        uvMode = 3;
        // The corner selection is cleared so the first click alone decides it.
        uvCorn.Clear();
        yield return Frames(4);

        // Move the mouse onto the canvas, away from every face.
        PostMouse(WM_MOUSEMOVE, uvC0 + new Vector2(200, 200), 0);
        yield return Frames(2);
        // F is pressed while the mouse rests on an empty part of the canvas.
        PostKey(Keys.F, true); yield return Frames(1); PostKey(Keys.F, false);
        yield return Frames(3);
        var m = box.Mesh;

        // ------- 1 — vertex mode
        PostKey(Keys.D1, true); yield return Frames(1); PostKey(Keys.D1, false);
        yield return Frames(2);
        Expect(uvMode == 0, "1 = vertex mode");
        Vector2 target = m.Faces[0].UV[0];
        // The click lands 2/1 px off the corner to check that picking takes the nearest point.
        foreach (var w in UClick(UvToScreen(target) + new Vector2(2, 1))) yield return w;
        Note($"vertex click: mode {uvMode}, hot {uvHot}, {uvCorn.Count} corner(s), first {(uvCorn.Count > 0 ? uvCorn.First() : -1)}");
        // Each selected corner key holds the face index above the low 8 bits and the corner index
        // in them. Every such corner must project within 3 px of the target, so corners of other
        // faces sharing that UV point are allowed.
        bool first = uvCorn.Count > 0 && uvCorn.All(k => Vector2.Distance(UvToScreen(m.Faces[(int)(k >> 8)].UV[(int)(k & 255)]),
                                               UvToScreen(target)) < 3f);
        Expect(first, $"a click near the point takes the point there ({uvCorn.Count} corner(s) at that place)");

        // Drag that point 40 px to the right: exactly the selected corners move.
        var before = m.Faces.Select(f => (Vector2[])f.UV.Clone()).ToList();
        Vector2 dragTo = UvToScreen(target) + new Vector2(40, 0);
        PostMouse(WM_LBUTTONDOWN, UvToScreen(target), 1); yield return Frames(2);
        foreach (var w in MouseTo(dragTo, 6, 1)) yield return w;
        PostMouse(WM_LBUTTONUP, dragTo, 0); yield return Frames(3);
        int moved = 0, extra = 0;
        for (int fi = 0; fi < m.Faces.Count; fi++)
            for (int v = 0; v < m.Faces[fi].UV.Length; v++)
            {
                bool m2 = Vector2.Distance(before[fi][v], m.Faces[fi].UV[v]) > 1e-5f;
                if (m2) moved++;
                // This counts any mismatch in either direction: a corner that moved but is not
                // selected, or one that is selected but did not move.
                if (m2 != uvCorn.Contains(CK(fi, v))) extra++;
            }
        Expect(moved == uvCorn.Count && extra == 0, $"the drag moves exactly the selected point ({moved} corner(s))");

        DoUndo(); yield return Frames(3);
        // The mesh is re-fetched because undo may replace the object.
        m = Scene.Find(box.Id).Mesh;

        // ------- 2 — edge mode, the edge under the mouse
        // Move the mouse onto the canvas first.
        PostMouse(WM_MOUSEMOVE, UvToScreen(new Vector2(0.5f, 0.5f)), 0);
        yield return Frames(2);
        Note($"before 2: canvas under mouse {UvCanvasUnderMouse}, hover {uvHover}, imgui mouse {new Vector2(ImGui.GetIO().MousePos.X, ImGui.GetIO().MousePos.Y)}, canvas {uvC0} {uvCanvasSize}, current {Current?.Name}, open {uvOpen}");
        PostKey(Keys.D2, true); yield return Frames(1); PostKey(Keys.D2, false);
        yield return Frames(2);
        uvCorn.Clear();
        // The edge is formed by corners 0 and 1 of face 1. The click lands 4 px off its midpoint.
        Vector2 e0 = m.Faces[1].UV[0], e1 = m.Faces[1].UV[1];
        foreach (var w in UClick(UvToScreen((e0 + e1) * 0.5f) + new Vector2(0, 4))) yield return w;
        Note($"edge click: mode {uvMode}, hot {uvHot}, {uvCorn.Count} corner(s), at {UvToScreen((e0 + e1) * 0.5f)}, canvas {uvC0}, level {Level}");
        Expect(uvMode == 1 && uvCorn.Count >= 2 && uvCorn.Contains(CK(1, 0)) && uvCorn.Contains(CK(1, 1)),
               $"edge mode: the edge under the mouse ({uvCorn.Count} corners)");

        PostKey(Keys.D3, true); yield return Frames(1); PostKey(Keys.D3, false);
        yield return Frames(2);
        Note($"after 3 (no mouse move): mode {uvMode}, canvas under mouse {UvCanvasUnderMouse}, hover {uvHover}, imgui mouse {new Vector2(ImGui.GetIO().MousePos.X, ImGui.GetIO().MousePos.Y)}, want kb {ImGui.GetIO().WantCaptureKeyboard}, xf {uvXfMode}, drag {uvDragging}, box {uvBoxing}, level {Level}");
        // If the first 3 press did not switch to face mode, the mouse is nudged 1 px, the press is
        // retried, and both attempts are logged.
        if (uvMode != 2)
        {
            PostMouse(WM_MOUSEMOVE, ImGui.GetIO().MousePos + new Vector2(1, 1), 0);
            yield return Frames(2);
            PostKey(Keys.D3, true); yield return Frames(1); PostKey(Keys.D3, false);
            yield return Frames(2);
            Note($"after 3 (mouse moved 1 px): mode {uvMode}, canvas under mouse {UvCanvasUnderMouse}, hover {uvHover}");
        }

        // ------- 3 — face mode, the face under the mouse
        SubSel(box).Faces.Clear();
        // The average of face 2's UV corners is used as the click point inside that face.
        Vector2 fc = Vector2.Zero;
        foreach (var v in m.Faces[2].UV) fc += v;
        fc /= m.Faces[2].UV.Length;
        foreach (var w in UClick(UvToScreen(fc))) yield return w;
        Note($"face click: mode {uvMode}, hot {uvHot}, faces {Faces(SubSel(box).Faces)}, level {Level}, current {Current?.Name}");
        Expect(uvMode == 2 && SubSel(box).Faces.SetEquals(new[] { 2 }),
               "face mode: the face clicked (" + Faces(SubSel(box).Faces) + ")");

        // ------- 4 — L takes the island under the mouse
        PostKey(Keys.D4, true); yield return Frames(1); PostKey(Keys.D4, false);
        yield return Frames(2);
        // The selection is cleared and the mouse put back over face 2, so L alone must produce the
        // island.
        SubSel(box).Faces.Clear();
        PostMouse(WM_MOUSEMOVE, UvToScreen(fc), 0);
        yield return Frames(3);
        PostKey(Keys.L, true); yield return Frames(1); PostKey(Keys.L, false);
        yield return Frames(2);
        // The expected island is computed independently as the UvTools island that contains face
        // 2.
        var island = WelreTo.Core.Mesh.UvTools.Islands(m).First(i => i.Contains(2));
        Expect(SubSel(box).Faces.SetEquals(island),
            $"L takes the island under the mouse ({SubSel(box).Faces.Count} / {island.Count} faces)");
        // 3 returns to face mode before the box selection.
        PostKey(Keys.D3, true); yield return Frames(1); PostKey(Keys.D3, false);
        yield return Frames(2);

        // ------- 5 — a box over 0-1
        Vector2 boxMin = UvToScreen(Vector2.Zero) - new Vector2(18, 18);
        Vector2 boxMax = UvToScreen(Vector2.One) + new Vector2(18, 18);
        PostMouse(WM_MOUSEMOVE, boxMin, 0); yield return Frames(2);
        PostMouse(WM_LBUTTONDOWN, boxMin, 1); yield return Frames(2);
        foreach (var w in MouseTo(boxMax, 8, 1)) yield return w;
        PostMouse(WM_LBUTTONUP, boxMax, 0); yield return Frames(3);
        Expect(SubSel(box).Faces.Count == m.Faces.Count,
            $"a box over 0-1 takes every face ({SubSel(box).Faces.Count} / {m.Faces.Count})");
        yield return Shot("uv_select");

        // Cleanup.
        uvOpen = false; uvWinAt = null;
        SetLevel(SubObject.None);
        ImGuiBackend.SyntheticInput = false;
    }

    /// <summary>
    /// Indices are sorted and braced, such as {1,2,5}, so messages read the same whatever the set's
    /// order.
    /// </summary>
    static string Faces(IEnumerable<int> f) => "{" + string.Join(",", f.OrderBy(i => i)) + "}";

    /// <summary>Registers the tests for the flows users reported.</summary>
    private void UserFlowTests(Action<string, Func<IEnumerable<object>>> T)
    {
        // Each call hands T a description and a factory for the test coroutine.
        T("USER: faces: click, quick Ctrl+click a 2nd face (no loop over the whole mesh), Ctrl+Up / Down, arrows still move the camera",
          UserFaceSelection);
        T("USER: knife: cut starting inside a face, 90° step gives a straight cut, straight on world axes",
          KnifeAltDragUserRun);
        T("USER: loop cut: several loops with +, Tab turns the cut the other way",
          UserLoopCut);
        T("USER: select 90 heavy objects at once: the views stay fast; Hide on a Drawable hides its meshes",
          UserBigSelection);
        T("USER: walk with the arrows, then orbit with the mouse: the walk mode leaves (orbit distance back); Ctrl+arrow never walks",
          UserWalkLeaves);
        T("USER: dense room mesh in vertex mode: every point shown, Drawable row + eye hides it, Separate from points",
          UserDenseDrawable);
        T("USER: a joined building of 180 000+ points in vertex mode: points shown all over it, not only around the mouse",
          UserHugeTicks);
        T("USER: detach faces, make a Drawable of them, click the eye of its mesh row (selected or not, from face mode): it hides",
          UserDetachEye);
        T("USER: Join (Ctrl+J) with Drawable nodes selected: the meshes join into a mesh, never into the node; hidden ones stay out",
          UserJoinNodes);
        T("USER: after an undo / redo (the objects are new copies), the eye of a row still hides the real object",
          UserEyeAfterUndo);
        T("USER: node material: open it on a fill layer, drag a link with the mouse from Voronoi to the ramp, the layer changes",
          UserNodeMaterial);
        T("USER: Solrotix Paint drips: a print near the top of a wall lets drops run down it",
          UserPaintDrips);
        T("USER: MODEL scene to MAP with its .ymap: the dialog finds the .ymap and the models go where it places them",
          UserPlaceFromYmap);
        T("USER: holding Ctrl (to add to the selection) never turns the snap on; inside a G move it still flips it",
          UserCtrlNoSnap);
        T("USER: Line: click the corners of a door (snapped on the vertices, the wall selected), RMB ends; door frame casing; Shift straight; click selects it",
          LineCasingScenario);
        T("USER: Shift+click two rows (range of Drawables and meshes), then the eye of one: every selected row hides (Shift held or not, each keymap)",
          TestOutlinerShiftEye);
    }

    /// <summary>One left click at client point p (move, down, up), with the
    /// modifier keys named in mods held across it.</summary>
    private IEnumerable<object> UClick(Vector2 p, int mods = 0)
    {
        // Bits 8 and 4 are the Win32 MK_CONTROL and MK_SHIFT flags. Their keys go down before the
        // mouse moves and come up in reverse order afterward, so the modifiers are held across the
        // whole click.
        if ((mods & 8) != 0) { PostKey(Keys.ControlKey, true); yield return Frames(1); }
        if ((mods & 4) != 0) { PostKey(Keys.ShiftKey, true); yield return Frames(1); }
        PostMouse(WM_MOUSEMOVE, p, mods);
        yield return Frames(2);
        // Only the down message carries MK_LBUTTON. The move and the up carry just the modifiers.
        PostMouse(WM_LBUTTONDOWN, p, MK_LBUTTON | mods);
        yield return Frames(2);
        PostMouse(WM_LBUTTONUP, p, mods);
        yield return Frames(2);
        if ((mods & 4) != 0) { PostKey(Keys.ShiftKey, false); yield return Frames(1); }
        if ((mods & 8) != 0) { PostKey(Keys.ControlKey, false); yield return Frames(1); }
        yield return Frames(1);
    }

    /// <summary>Key down for a few frames, key up (with Ctrl optionally held).</summary>
    private IEnumerable<object> UKey(Keys k, bool ctrl = false, int hold = 2)
    {
        // Ctrl goes down before the key and comes up after its release, so the key is seen as
        // Ctrl+key for every held frame.
        if (ctrl) { PostKey(Keys.ControlKey, true); yield return Frames(1); }
        PostKey(k, true);
        yield return Frames(hold);
        PostKey(k, false);
        yield return Frames(1);
        if (ctrl) { PostKey(Keys.ControlKey, false); yield return Frames(1); }
        yield return Frames(1);
    }

    /// <summary>
    /// The face center is taken in object space, moved to world by the object's transform, then
    /// projected into the view.
    /// </summary>
    private Vector2 FaceOnScreen(Viewport vp, SceneObject o, int fi)
        => ScreenOf(vp, Vector3.Transform(o.Mesh.FaceCenter(fi), o.World));
}
