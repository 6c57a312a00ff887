/*
 * Scripted editor episodes and the bone and skin tools they exercise. Each episode is an iterator:
 * it sets up a scene, yields frame waits, input drags and screenshots so the running UI processes
 * each step, and records results through Expect and Note. Episodes that post input turn
 * ImGuiBackend.SyntheticInput on and reset it in a finally block; UserCtrlNoSnap and
 * UserWalkLeaves also restore the keymap in that block. AddBone builds chains from the selected
 * bone. BindSkin binds weights, and SkinTick marks skinned objects dirty when their pose changes,
 * with both sharing skinPoseHash.
 */
using ImGuiNET;
using WelreTo.Core.Gta.Map;
using System.Numerics;
using System.Windows.Forms;
using WelreTo.Core.Addons;
using WelreTo.Core.Paint;
using WelreTo.Core.Mesh;
using WelreTo.Core.Modifiers;
using WelreTo.Core.Scenes;
using WelreTo.UI;

namespace WelreTo.Editor;

public sealed partial class EditorApp : IDisposable, IAddonHost
{
    /// <summary>A node material, linked the way the user does it: a mouse drag from one socket to another.</summary>
    private IEnumerable<object> UserNodeMaterial()
    {
        // Posted mouse events only reach ImGui while this is on; the finally block resets it even
        // when the episode ends early with yield break or the enumerator is disposed mid-run.
        ImGuiBackend.SyntheticInput = true;
        try { Fresh();
            var wall = Prim(CreateKind.Box, Vector3.Zero); wall.Name = "node_wall";
            Do("wall", () => { wall.Mesh = Primitives.Box(3.0f, 0.3f, 2.4f); wall.Touch(); });
            SelectOnly(wall); DoMesh("Smart UV Project",
                (oo, mm, s2) => UvUnwrap.SmartProject(mm, angleLimitDeg: 66f));
            // The object is looked up again by Id, so later steps use the instance the scene holds
            // after the mesh operation rather than the earlier reference.
            wall = Scene.Find(wall.Id)!;
            propTab = PropTab.Paint; paintTab = 1; paintRes = 512; StartPaint(wall);
            yield return Frames(4);
            // Without a paint state the failed expectation is recorded and the episode stops,
            // since every later step needs ts.
            var ts = wall.Paint?.Cur; Expect(ts != null, "paint started"); if (ts == null) yield break;
            // Clearing first makes the node layer the only one, so any colour change measured
            // later comes from the node graph alone.
            ts.Layers.Clear();
            var l = new PaintLayer { Name = "Nodes", Kind = LayerKind.Base };
            AddLayer(ts, l); OpenNodeEditor(l);
            yield return Frames(6);
            // The starter graph must contain a node of type "Color ramp", otherwise First on the
            // next line throws.
            Expect(nodeOpen && l.Graph?.Nodes.Count == 3, $"the node editor opens with a starter graph ({l.Graph?.Nodes.Count} nodes)");
            var g = l.Graph!; var ramp = g.Nodes.First(n => n.Type == "Color ramp");
            // A dark-to-light ramp makes a new input show up as a large colour shift in most
            // texels.
            ramp.C1 = new Vector3(0.1f, 0.1f, 0.1f); ramp.C2 = new Vector3(0.9f, 0.9f, 0.9f);
            var vor = g.Add("Voronoi", new Vector2(20, 260)); vor.S = 3f;
            // The graph is marked changed and repainted before the baseline is taken, so adding
            // Voronoi itself does not count as the link's effect.
            g.Changed(); ts.Refresh(false);
            yield return Frames(6);
            // ToArray makes a separate array, so the baseline stays fixed while CColor is
            // repainted.
            var before = ts.CColor.ToArray();
            // Drag out of Voronoi's first output onto the ramp's first input, with the mouse.
            var p1 = TutCentre($"nout:{vor.Id}:0");
            var p2 = TutCentre($"nin:{ramp.Id}:0");
            Note($"drag from {p1.X:0},{p1.Y:0} to {p2.X:0},{p2.Y:0}");
            // The drag runs in 20 steps, and its yields are passed through so each mouse move gets
            // its own frame.
            foreach (var o in DragTo(p1, p2, 20)) yield return o;
            yield return Frames(12);
            var link = g.Links.FirstOrDefault(k => k.ToNode == ramp.Id && k.ToIn == 0);
            Expect(link?.FromNode == vor.Id, $"the mouse drag linked Voronoi to the ramp (from node {link?.FromNode})");
            // A texel counts as changed when its colour moves by more than 0.05 in vector length
            // from the baseline.
            int changed = Enumerable.Range(0, ts.Map.Count).Count(t => (ts.CColor[t] - before[t]).Length() > 0.05f);
            // More than a tenth must change, using integer division: with 10000 texels, 1001 or
            // more are needed.
            Expect(changed > ts.Map.Count / 10, $"the layer changed with the new link ({changed} of {ts.Map.Count} texels)");
            yield return Shot("user_node_material");
            // The editor is closed so the next episode starts without it.
            nodeOpen = false;
        } finally { ImGuiBackend.SyntheticInput = false; }
    }

    /// <summary>Rust drips are run down the wall, right in the paint space.</summary>
    private IEnumerable<object> UserPaintDrips()
    {
        Fresh();
        var wall = Prim(CreateKind.Box, Vector3.Zero); wall.Name = "drip_wall";
        Do("wall", () => { wall.Mesh = Primitives.Box(3.0f, 0.3f, 2.4f); wall.Touch(); });
        SelectOnly(wall); DoMesh("Smart UV Project",
            (oo, mm, s2) => UvUnwrap.SmartProject(mm, angleLimitDeg: 66f));
        wall = Scene.Find(wall.Id)!;
        paintRes = 1024; StartPaint(wall);
        yield return Frames(4);
        var ts = wall.Paint?.Cur; Expect(ts != null, "paint started"); if (ts == null) yield break;
        AddLayer(ts, new PaintLayer { Name = "Rust drips", Kind = LayerKind.Add });
        // The brush settings are kept in a tuple and put back at the end of the episode, after the
        // drip test has overwritten them.
        var keep = (brush.Drips, brush.DripLength, brush.Radius, brush.ColorValue, brush.Strength);
        paintTool = PaintTool.Brush; brush.Erase = false; brush.Stamp = null; brush.Tip = null;
        brush.Drips = 1.0f; brush.DripLength = 1.2f; brush.Radius = 0.12f; brush.Strength = 1f;
        brush.ColorValue = new Vector3(0.45f, 0.20f, 0.07f);
        // A row of prints along the top, running downhill.
        float zTop = wall.Mesh.Verts.Min(v => v.Y);
        // Twelve prints at height 2.1, spaced 0.2 apart: X runs from -1.2 to -1.2 + 11 × 0.2 =
        // 1.0.
        for (int i = 0; i < 12; i++)
        {
            var p = new Vector3(-1.2f + i * 0.2f, zTop, 2.1f);
            StampAll(wall, ts, p, -Vector3.UnitY, brush.Radius, p);
        }
        // The layer is refreshed and uploaded before coverage is read, so the count and the
        // screenshot both see the finished drips.
        ts.Refresh(true); UploadPaint(wall, ts, true);
        var pl = ts.Current;
        int below = 0;
        for (int t = 0; t < ts.Map.Count; t++)
            if (pl.Cover is { } c && c[t] > 0.3f && ts.Map.Pos[t].Z < 1.7f && ts.Map.Nrm[t].Y < -0.5f) below++;
        Note($"painted texels well below the prints (z < 1.7 m): {below}");
        Expect(below > 20, $"drops ran down the wall ({below} texels below the prints)");
        // Look at the wall, with the drips on it.
        var vp = Viewports[ActiveViewport];
        vp.Camera.SetView(ViewKind.Perspective);
        // The camera is aimed at height 1.2 from 4.5 away with a slight pitch, so the screenshot
        // shows the stamped face.
        vp.Camera.Target = new Vector3(0, 0f, 1.2f); vp.Camera.Distance = 4.5f;
        vp.Camera.Yaw = -MathF.PI / 2f; vp.Camera.Pitch = 0.10f;
        yield return Frames(4);
        yield return Shot("user_paint_drips");
        (brush.Drips, brush.DripLength, brush.Radius, brush.ColorValue, brush.Strength) = keep;
    }

    /// <summary>Places from the .ymap itself, no coordinates needed.</summary>
    private IEnumerable<object> UserPlaceFromYmap()
    {
        // A .ymap on disk: the scene placed at 100, 200, 30, rotated 90 around Z.
        var dir = Path.Combine(SelfTestDir, "place_ymap");
        Directory.CreateDirectory(Path.Combine(dir, "stream"));
        var scene = new Scene();
        // pm_a is a composite at (2, 0, 0) with a drawable child reset to its local origin; pm_b
        // is a plain drawable at (6, 0, 0).
        var a = scene.Add("pm_a", new PolyMesh(), new Vector3(2, 0, 0), GtaObjectType.Composite);
        var d = scene.Add("pm_a_high_0", Primitives.Box(1, 1, 1), Vector3.Zero, GtaObjectType.Drawable);
        scene.SetParent(d, a); d.Position = Vector3.Zero; d.Rotation = Quaternion.Identity;
        var b = scene.Add("pm_b", Primitives.Box(1, 1, 1), new Vector3(6, 0, 0), GtaObjectType.Drawable);
        // With System.Numerics row vectors the rotation applies first, then the move. Tracing
        // pm_b: (6, 0, 0) turns 90° about Z to (0, 6, 0), then shifts to (100, 206, 30), the point
        // checked below.
        var within = Matrix4x4.CreateRotationZ(MathF.PI / 2) * Matrix4x4.CreateTranslation(100, 200, 30);
        var doc = MapDocument.New("pm_test");
        foreach (var o in new[] { a, b })
        {
            // Each model's world pose, placed by within, is split into rotation and position for
            // the map entry; the scale is discarded and written as one.
            Matrix4x4.Decompose(o.World * within, out _, out var q4, out var p4);
            doc.Add(o.Name, p4, q4, Vector3.One, 200f);
        }
        string path = Path.Combine(dir, "stream", "pm_test.ymap");
        File.WriteAllBytes(path, doc.Save());
        // The dialog path, without the UI.
        var (placement, count, log) = PlacementFromYmap(scene, path);
        Note("placement from the .ymap: " + log);
        Expect(placement.HasValue && count == 2, $"both models found in the .ymap ({count})");
        if (placement.HasValue)
        {
            // The recovered placement is applied to pm_b's world origin and must land within 0.01
            // of (100, 206, 30).
            var where = Vector3.Transform(Vector3.Zero, b.World * placement.Value);
            Expect(Vector3.Distance(where, new Vector3(100, 206, 30)) < 0.01f,
                $"pm_b goes to 100, 206, 30 ({where.X:0.00}, {where.Y:0.00}, {where.Z:0.00})");
        }
        // And the dialog, opened the way the Create menu opens it.
        AskPlaceOnMap(scene, "test scene", dir);
        yield return Frames(4);
        // The dialog has to scan the folder, find the single .ymap written above, and preselect it
        // (mode 0 with FromYmap set) without user input.
        Expect(pendingPlace is { Mode: 0, FromYmap: not null } && pendingPlace.Ymaps.Count == 1,
            $"the dialog found the .ymap by itself and picked it ({pendingPlace?.Ymaps.Count} found, mode {pendingPlace?.Mode})");
        yield return Shot("user_place_ymap");
        // Setting placeCancel acts like the Cancel button; the following frames let the dialog
        // react before the popup is checked.
        placeCancel = true;
        yield return Frames(3);
        Expect(pendingPlace == null && !ImGui.IsPopupOpen("Put on the map###mapplace", ImGuiPopupFlags.AnyPopupId), "Cancel closes it");
    }

    /// <summary>A right-click at p: move there, press, let go.</summary>
    private IEnumerable<object> URightClick(Vector2 p)
    {
        // Each event gets its own frames, so the move, the press and the release are handled in
        // separate UI updates, as a real click would be.
        PostMouse(0x0200, p, 0);
        yield return Frames(2);
        PostMouse(0x0204, p, 0x0002);
        yield return Frames(2);
        PostMouse(0x0205, p, 0);
        yield return Frames(3);
    }

    /// <summary>Holding Ctrl must not turn the snap off or on: checked with both maps.</summary>
    private IEnumerable<object> UserCtrlNoSnap()
    {
        ImGuiBackend.SyntheticInput = true;
        // The keymap and the snap toggle are saved here and restored in the finally block, even if
        // the episode stops partway.
        var keymap0 = Settings.Keymap;
        bool snap0 = Snap;
        try
        {
            // The same four checks run under both keymaps, since each map binds Ctrl differently.
            foreach (var km in new[] { Keymap.Industry, Keymap.Blender })
            {
                Fresh();
                Settings.Keymap = km;
                Snap = false;
                var a = Prim(CreateKind.Box, Vector3.Zero);
                SelectOnly(a);
                yield return Frames(3);
                // Ctrl is pressed with snap off, and SnapActive must stay false. Ctrl is released
                // before Snap is changed, so the second check starts from no keys held.
                PostKey((Keys)0x11, true);
                yield return Frames(4);
                Expect(!SnapActive, $"[{km}] Ctrl held, snap off: the snap stays off ({SnapActive})");
                PostKey((Keys)0x11, false);
                yield return Frames(3);
                Snap = true;
                PostKey((Keys)0x11, true);
                yield return Frames(4);
                Expect(SnapActive, $"[{km}] Ctrl held, snap on: it stays on ({SnapActive})");
                PostKey((Keys)0x11, false);
                yield return Frames(3);
                // Snap is reset so the next keymap starts from the same state.
                Snap = false;
            }
        }
        finally { Settings.Keymap = keymap0; Snap = snap0; ImGuiBackend.SyntheticInput = false; }
    }

    /// <summary>A big selection must keep its outline meshes: rebuilding 90 of them every frame is a second per frame.</summary>
    private IEnumerable<object> UserBigSelection()
    {
        Fresh();
        var objs = new List<SceneObject>();
        for (int i = 0; i < 90; i++)
        {
            // Ten per row, 3 apart: piece 23 sits at (9, 6, 0).
            var o = Prim(CreateKind.Box, new Vector3(i % 10 * 3f, i / 10 * 3f, 0));
            o.Name = $"piece_{i:00}";
            // Each piece gets a 100 × 100 subdivided plane, so rebuilding 90 outline meshes would
            // be slow enough to show in the profile.
            o.Mesh = Primitives.Plane(2.0f, 2.0f, 100, 100);
            o.Touch();
            objs.Add(o);
        }
        Maximized = false;
        // Every viewport is framed on the whole 10 × 10 grid, so all pieces are drawn in both
        // measurements.
        foreach (var vv in Viewports) vv.Camera.Frame(new Vector3(-2, -2, -1), new Vector3(30, 30, 2));
        Selected.Clear(); SelectionChanged(); yield return Frames(10);
        // Viewport time is read after ten frames with nothing selected, to serve as the baseline.
        double before = FrameProfile.GetValueOrDefault("viewports");
        foreach (var o in objs) Selected.Add(o.Id);
        SelectionChanged(); yield return Frames(40);
        double after = FrameProfile.GetValueOrDefault("viewports");
        yield return Shot("user_big_selection");
        // The limit is the larger of 40 ms and four times the baseline: a 5 ms baseline allows 40
        // ms, a 15 ms baseline allows 60 ms.
        Expect(after < Math.Max(40.0, before * 4.0),
            $"90 objects selected: views {before:0.0} ms -> {after:0.0} ms per frame (outline meshes kept, not rebuilt every frame)");
        // A scene piece: its mesh under a Drawable node.
        SelectOnly(objs[0]); CreateDrawable(); yield return Frames(3);
        var node = Scene.Parent(Scene.Find(objs[0].Id)!)!;
        SelectOnly(node);
        HideSelection(); yield return Frames(3);
        // Hiding only the Drawable must also hide its child mesh.
        Expect(Scene.Find(node.Id)!.Hidden && Scene.Find(objs[0].Id)!.Hidden,
            "Hide on a selected Drawable hides it and its mesh");
        UnhideAll();
        // Leave the scene the way the other episodes find it.
        Maximized = true; yield return Frames(2);
    }

    /// <summary>
    /// Checks that Ctrl+Up leaves the camera in place and that walking shortens the orbit distance.
    /// It then checks that a middle-button orbit ends walk mode, restoring the old distance without
    /// the eye jumping back.
    /// </summary>
    private IEnumerable<object> UserWalkLeaves()
    {
        var keymap0 = Settings.Keymap;
        ImGuiBackend.SyntheticInput = true;
        try
        {
            Fresh();
            Settings.Keymap = Keymap.Blender;
            Prim(CreateKind.Box, Vector3.Zero);
            Selected.Clear(); SelectionChanged();
            var vv = Viewports[ActiveViewport];
            var cam = vv.Camera;
            cam.SetView(ViewKind.Perspective);
            // Framing a 40 × 40 area puts the orbit distance well above the 6 m that walking
            // brings it down to.
            cam.Frame(new Vector3(-20, -20, 0), new Vector3(20, 20, 5));
            var mid = new Vector2(vv.X + vv.W * 0.5f, vv.Y + vv.H * 0.5f);
            // The pointer is moved to the viewport's centre first, so the key presses act on this
            // viewport.
            PostMouse(0x0200, mid, 0);
            yield return Frames(3);
            float d0 = cam.Distance; var e0 = cam.Eye;
            // According to its expectation, this press is Ctrl+Up and must move the eye by less
            // than 0.01.
            foreach (var o in UKey((Keys)38, true, 20)) yield return o;
            yield return Frames(10);
            Expect(Vector3.Distance(e0, cam.Eye) < 0.01f, $"Ctrl+Up does not walk ({Vector3.Distance(e0, cam.Eye):0.00} m)");
            // This press must walk: the orbit distance has to drop to at most 6.01, from above
            // 6.01.
            foreach (var o in UKey((Keys)38, false, 20)) yield return o;
            yield return Frames(15);
            float walked = cam.Distance;
            Expect(walked <= 6.01f && d0 > 6.01f, $"walking: orbit distance {d0:0.0} -> {walked:0.0} m");
            Vector3 eye = cam.Eye;
            // Walk and navigation state are logged before the orbit, to trace a failure in the
            // next checks.
            Note($"before the orbit: remembered {walkDistance.Count}, fly speed {flyVel.Length():0.00}, nav {nav}, selected {Selected.Count}, tool {Tool}");
            // Middle-button orbit.
            PostMouse(0x0207, mid, 0x0010);
            yield return Frames(2);
            Note($"middle pressed: nav {nav}, remembered {walkDistance.Count}, distance {cam.Distance:0.0}, hovered {Hovered() != null}, ui {ImGui.GetIO().WantCaptureMouse}");
            PostMouse(0x0200, mid + new Vector2(1f, 0f), 0x0010);
            yield return Frames(2);
            PostMouse(0x0208, mid + new Vector2(1f, 0f), 0);
            yield return Frames(3);
            // After the orbit the distance must return to within 0.5 of the pre-walk value, and
            // the eye must stay within 1.5 of where walking left it.
            Expect(MathF.Abs(cam.Distance - d0) < 0.5f,
                $"after a middle-button orbit the walk mode is gone: distance {cam.Distance:0.0} m (was {d0:0.0})");
            Expect(Vector3.Distance(eye, cam.Eye) < 1.5f, $"the camera does not jump back ({Vector3.Distance(eye, cam.Eye):0.00} m)");
        }
        finally { Settings.Keymap = keymap0; ImGuiBackend.SyntheticInput = false; }
    }

    /// <summary>Create > Bone: a chain, shown and selected the way the scene is.</summary>
    public SceneObject? AddBone()
    {
        // A parent is used only when exactly one object is selected and it is a bone; anything
        // else starts a new chain at the 3D cursor.
        var parent = Selected.Count == 1 ? Scene.Find(Selected.First()) : null;
        if (parent is not { IsBone: true }) parent = null;
        // A chained bone takes its parent's length; a new chain starts at 0.3.
        float len = parent?.BoneLength ?? 0.3f;
        // Out along the tip of the selected bone, or where the cursor is.
        var at = parent != null ? Vector3.Transform(new Vector3(0, 0, parent.BoneLength), parent.World) : Cursor3D;
        var rot = parent?.Rotation ?? Quaternion.Identity;
        // If AddObject fails, nothing is changed and null is returned.
        var b = AddObject("Bone", BoneMesh(len), at);
        if (b == null) return null;
        Do("Bone settings", () =>
        {
            b.IsBone = true; b.BoneLength = len; b.Rotation = rot;
            b.Gta.Role = GtaRole.Bone;
            b.WireColour = new Vector3(0.9f, 0.75f, 0.3f);
            if (parent != null) b.ParentId = parent.Id;
            b.Touch();
        });
        SelectOnly(b);
        SetStatus(parent != null ? "Bone added at the tip of the selected one (a chain). Add more, then put a Skin modifier on the mesh."
            : "Bone added. With it selected, Create > Bone again continues the chain.");
        return b;
    }

    /// <summary>The bone itself: a cone from the root to the tip, so it shows and clicks like everything else.</summary>
    private static PolyMesh BoneMesh(float len)
    {
        var m = new PolyMesh();
        // With len 0.3 the ring sits at height 0.045 with half-width 0.03, and the tip is at (0,
        // 0, 0.3).
        float w = len * 0.1f, h = len * 0.15f;
        int root = m.AddVertex(Vector3.Zero);
        int tip = m.AddVertex(new Vector3(0, 0, len));
        int a = m.AddVertex(new Vector3(-w, -w, h)), b2 = m.AddVertex(new Vector3(w, -w, h));
        int c = m.AddVertex(new Vector3(w, w, h)), d = m.AddVertex(new Vector3(-w, w, h));
        int[] ring = { a, b2, c, d };
        for (int i = 0; i < 4; i++)
        {
            // (i + 1) % 4 wraps the last ring vertex back to the first, so eight triangles close
            // the cone: four to the root and four to the tip, wound in opposite orders because
            // they face opposite ends.
            int p = ring[i], q = ring[(i + 1) % 4];
            m.AddFace(new[] { root, q, p });   // wound outward
            m.AddFace(new[] { tip, p, q });
        }
        MeshOps.RecalcNormals(m);
        return m;
    }

    /// <summary>Every visible bone in the scene, in scene order.</summary>
    private List<SceneObject> SceneBones() => Scene.Objects.Where(x => x.IsBone && !x.Hidden).ToList();

    /// <summary>Tell the skin modifier where the bones are.</summary>
    private void SkinTick()
    {
        // The lookup from bone Id to world matrix is set only once, and it returns null for
        // missing objects.
        SkinModifier.WorldOf ??= id => Scene.Find(id)?.World;
        foreach (var o in Scene.Objects)
        {
            if (o.Modifiers == null || o.Modifiers.Count == 0) continue;
            foreach (var m in o.Modifiers)
            {
                if (m is not SkinModifier sk || sk.BoneIds.Count == 0) continue;
                // A bone counts as moved if its place, its spin or its size changed.
                var h = new HashCode();
                h.Add(o.Position); h.Add(o.Rotation); h.Add(o.Scale);
                foreach (var id in sk.BoneIds) { var b = Scene.Find(id); if (b != null) { h.Add(b.Position); h.Add(b.Rotation); h.Add(b.Scale); } }
                int sig = h.ToHashCode();
                // An unchanged signature means no redeform is needed this frame.
                if (skinPoseHash.TryGetValue(o.Id, out int was) && was == sig) continue;
                // The first time an object is seen, its signature is only stored, not touched;
                // only a later change marks it dirty.
                if (skinPoseHash.ContainsKey(o.Id)) o.Touch();   // a bone moved: the skin deforms this frame
                skinPoseHash[o.Id] = sig;
            }
        }
    }

    /// <summary>Bind a skin modifier to the bones, and colour the mesh with the weights.</summary>
    public void BindSkin(SceneObject o, SkinModifier sk, bool selectedOnly = false)
    {
        if (o == null || sk == null) return;
        // Scene.Find may return null for a selected Id; the pattern drops those along with
        // non-bones.
        var bones = selectedOnly ? Selected.Select(Scene.Find).Where(b => b is { IsBone: true }).ToList() : SceneBones();
        if (bones.Count == 0) { SetStatus("No bone: Create > Bone first (a chain: add one, keep it selected, add again)."); return; }
        // The mesh before this modifier, so the weights are made right away.
        int idx = o.Modifiers!.IndexOf(sk);
        var input = ModifierStack.Evaluate(o.Mesh, o.Modifiers.Take(Math.Max(0, idx)).ToList());
        Do("Bind skin", () =>
        {
            sk.OwnerId = o.Id;
            // Each bone is passed as its Id, current world matrix and length, along with the
            // owner's world matrix and the pre-skin mesh.
            sk.Bind(input, o.World, bones.Select(b => (b.Id, b.World, b.BoneLength)).ToList());
            o.Touch();
        });
        skinPoseHash.Remove(o.Id);   // this frame's redeform starts the pose check fresh
        SetStatus($"Skin: bound to {bones.Count} bone(s), weights made from the distance to each bone. Paint them to fix the joints.");
    }
}
