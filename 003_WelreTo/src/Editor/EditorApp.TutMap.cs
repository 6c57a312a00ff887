namespace WelreTo.Editor;

using System.Linq;
using System.Numerics;
using WelreTo.Core.Gta.Map;
using WelreTo.Core.Scenes;
using WelreTo.Rendering;

/// <summary>
/// Map mode scenarios: checks of the streamed map right where you build, a filmed
/// tutorial that builds on the map, and helpers for the tutorials.
/// </summary>
public sealed partial class EditorApp
{
    // map mode open -> streamed map checks -> interiors -> a scene imported onto the map
    // -> plan overlay -> close.
    System.Collections.Generic.IEnumerable<object> MapDiagOwnPath()
    {
        var gtaDir = SelfTestArgs.ElementAtOrDefault(0);
        Fresh(); Maximized = true;
        var vp = Viewports[ActiveViewport]; vp.Camera.Ortho = false;
        vp.Shading = ShadingMode.Realistic; SetMapMode(true);
        ClearMapBuild();
        if (game == null && !string.IsNullOrEmpty(gtaDir))
        {
            Settings.GtaFolder = gtaDir;
            if (gameTask == null || gameTask.IsCompleted) StartGameLoad(gtaDir);
        }
        yield return Until(() => game != null || gameError != null, 400);
        yield return Until(() => world != null, 600);

        var cam = vp.Camera;
        MapStream = true;
        var spot = new Vector3(445f, -1000f, 30f);
        GoTo(spot); cam.Distance = 35; cam.Pitch = 0.5f;
        // The streaming waits run in order: the map settles, then the stream queue and load task
        // empty, then the archetype loads finish. Counting before that would report a half-loaded
        // area.
        yield return Settle(() => MapSettled(), 120);
        yield return Settle(() => mapStreamQueue.Count == 0 && mapLoadTask == null, 60);
        yield return Settle(() => archLoading == 0, 60);
        yield return Frames(30);

        var eye = cam.Eye;
        var vis = Scene.Objects.Where(o => !o.Hidden && o.Gta.MapArchetype != null
            && Vector3.Distance(o.Position, spot) < 120f).ToList();
        // Positions are rounded to the NodeRow grid, so objects with the same instance key that
        // sit a hair apart still count as one place.
        var dupPl = vis.GroupBy(o => (o.InstanceKey, (int)MathF.Round(o.Position.X * NodeRow),
            (int)MathF.Round(o.Position.Y * NodeRow), (int)MathF.Round(o.Position.Z * NodeRow))).Where(g => g.Count() > 1).ToList();
        // Expect(true, ...) always passes; these lines only record the counts in the log.
        Expect(true, $"{vis.Count} map objects near, {dupPl.Count} duplicated places"
            + $"; e.g. " + string.Join(" | ", dupPl.Take(6).Select(g => string.Join(",", g.Select(o =>
                o.Name + "@" + o.Folder)))));

        // map docs near us
        var nearDocs = mapDocs.Keys.Where(k => vis.Any(o => o.Folder == k)).OrderBy(k => k).ToList();
        Expect(true, "docs near: " + string.Join(", ", nearDocs));
        var leakFar = backdrop.Where(o => !o.Hidden && Vector3.Distance(o.Position, spot) < 150
            && !FarSteppedAside(o, eye) && FarLodVisible(o, eye)).ToList();
        Expect(true, $"far models still drawn near the camera: {leakFar.Count}: "
            + string.Join(", ", leakFar.Take(12).Select(o => o.Name)));
        // Entities are grouped by archetype and by X/Y rounded to 0.1, so the same entity loaded
        // from two maps shows up as a group of more than one.
        var dupEn = entOf.Values.GroupBy(v => (v.Item2.ArchetypeHash,
            (int)MathF.Round(v.Item2.Position.X * 10), (int)MathF.Round(v.Item2.Position.Y * 10)))
            .Where(g => g.Count() > 1).ToList();
        Expect(true, $"entities in two loaded maps: {dupEn.Count}; e.g. "
            + string.Join(" | ", dupEn.Take(6).Select(g => string.Join(",", g.Select(v =>
                v.Item1.Name + ":" + v.Item2.DisplayName + ":L" + v.Item2.LodLevel)))));
        yield return Shot("diag_all");
        // interiors open by themselves; the Scene Explorer keeps streamed ones out
        yield return Settle(() => interiors.Count > 0, 20);
        yield return Frames(30);
        var autoOn = interiors.Values.Any(i => i.Auto);
        Expect(autoOn, $"interiors shown by themselves: {interiors.Count} "
            + $"({string.Join(", ", interiors.Values.Select(i => i.Doc.ArchetypeName + ":" + i.Doc.Entities.Count))})");
        // Streamed maps and interiors have to stay out of the Scene Explorer, which keeps its row
        // count under 400.
        Expect(outStreamedHidden > 0 && orows.Count < 400,
            $"Scene Explorer: {orows.Count} rows, {outStreamedHidden} streamed map(s)/interior(s) kept out");
        yield return Shot("diag_interiors");
        // =============== IMPORT A SCENE ONTO THE MAP ===============
        var scn = new WelreTo.Core.Scenes.Scene();
        var box = new WelreTo.Core.Scenes.SceneObject { Id = scn.NextObjectId++, Name = "my_shed",
            Mesh = WelreTo.Core.Mesh.Primitives.Box(3, 2, 2.5f) };
        scn.Objects.Add(box);
        var here = ImportSceneOnMap(scn, "test scene");
        // The import passes only with one object, editable, placed in the map build folder, and
        // with its lower bound within 4 units of the ground under the view.
        var impOk = here.Count == 1 && MapEditable(here[0]) && here[0].Folder == MapBuildFolder
            && Vector3.Distance(here[0].WorldBounds().Item1, MapGround()) < 4f;
        Expect(impOk, $"a scene imported onto the map: {here.Count} object(s) in '{here.FirstOrDefault()?.Folder}'");
        // =============== A PLAN ON A GTA MODEL ===============
        OpenPlanOnMap();
        yield return Frames(6);
        var planOk = planFoot != null && planFoot.Count > 20;
        Expect(planOk, $"MLO plan on the map: {planFoot?.Count} footprints of the buildings around");
        yield return Shot("diag_plan");
        planOpen = false;
        SetMapMode(false);
    }

    // ---------------- DEMO TUTORIALS ----------------
    // Tutorials driven in the Map tab against a live GTA map: every step really happens on
    // screen and the camera follows it. Each is filmed as it runs.

    // A map-building tutorial: go to a spot in the game, model a box right on the map, lay out
    // MLO rooms with the plan tools, edit a game model in place, then point at SAVE MAP RESOURCE.
    System.Collections.Generic.IEnumerable<object> TutMapBuild()
    {
        var gtaDir = SelfTestArgs.ElementAtOrDefault(0);
        Fresh();
        SetMapMode(true);
        ClearMapBuild();
        if (game == null && !string.IsNullOrEmpty(gtaDir))
        {
            Settings.GtaFolder = gtaDir;
            if (gameTask == null || gameTask.IsCompleted) StartGameLoad(gtaDir);
        }
        yield return Until(() => game != null || gameError != null, 400);
        yield return Until(() => world != null, 600);
        // Without a map index there is nothing to build on, so the tutorial records the failure,
        // leaves map mode and stops.
        if (world == null) { Expect(false, "map index"); SetMapMode(false); yield break; }
        var vp = Viewports[ActiveViewport]; var cam = vp.Camera;
        var spot = new Vector3(195f, -934f, 30f);
        GoTo(spot); cam.Distance = 45f; cam.Pitch = 0.55f;
        MapStream = true;
        ShowPanel = true; propTab = PropTab.Map;
        // THE MAP TAB MODELS RIGHT ON THE MAP: Box here makes a box in the view, a
        // shift+drag pulls a new floor up, MLO rooms open the plan tools over the ground.
        LoadAreaAt(spot, 15f);
        // The film waits until more than 100 entities have loaded, so the opening shot does not
        // show an empty map.
        yield return Until(() => mapLoadQueue.Count == 0 && mapLoadTask == null && entOf.Count > 100, 240);
        yield return Until(() => archLoading == 0, 90);
        yield return Frames(30);
        foreach (var _ in StartFilm("10_map_modeling", 6)) yield return _;
        foreach (var _ in Say("Model right on the map", "Every modeling tool works in MAP mode, at the real place", 70)) yield return _;
        // a box lands on the ground; then a floor gets pulled up on top of it
        foreach (var _ in Say("Map tab > Box here", "A box on the ground in the middle of the view", 45)) yield return _;
        foreach (var _ in ClickAt(TutCentre("map_box"), false, 35)) yield return _;
        yield return Frames(25);
        var box = Current;
        if (box != null)
        {
            box.Scale = new Vector3(4f, 4f, 3f); box.Touch();
            foreach (var _ in Say("Tab: edit mode, like in MODEL", "Shift + drag the arrow: a new floor on top", 45)) yield return _;
            SetLevel(WelreTo.Core.Mesh.SubObject.Poly);
            int top = FaceToward(box, Vector3.UnitZ);
            SubSel(box).Clear(); SubSel(box).Faces.Add(top);
            Tool = WelreTo.Editor.Tool.Move;
            yield return Frames(15);
            var up = GizmoGrip(vp, GizmoHandle.Z);
            foreach (var _ in MouseTo(up, 22, 0)) yield return _;
            // Shift is held during the drag, so pulling the face extrudes a new floor instead of
            // just moving the face.
            KeyDownT(System.Windows.Forms.Keys.ShiftKey);
            yield return Frames(8);
            foreach (var _ in DragTo(up, up - new Vector2(0, 110), 45, false)) yield return _;
            KeyUpT(System.Windows.Forms.Keys.ShiftKey);
            yield return Frames(30);
            SetLevel(WelreTo.Core.Mesh.SubObject.Object);
            Tool = WelreTo.Editor.Tool.Select;
        }
        // THE MLO ROOMS TOOL IS ON THE MAP TAB: one click and the room plan is on the ground
        foreach (var _ in Say("Map tab > MLO rooms here", "The Room Builder plan stands on the ground right there", 45)) yield return _;
        cam.Target = spot + new Vector3(8f, 6f, 0f); cam.Distance = 40f;
        yield return Frames(5);                              // the camera lands before the overlay
        // A new plan with a live preview is set before the click, so the drawn rooms go into a
        // fresh plan rather than an old one.
        Scene.Plan = new WelreTo.Core.Tools.RoomPlanData(); PlanLive = true;
        FinishFrames = true; FinishJoinDoors = true;
        foreach (var _ in ClickAt(TutCentre("map_mlo"), false, 35)) yield return _;
        planTool = 0; planZoom = 26f; planPan = new Vector2(40, 40);
        yield return Frames(20);
        foreach (var _ in DragTo(PlanToScreen(new Vector2(0, 0)), PlanToScreen(new Vector2(6, 5)), 40, false)) yield return _;
        yield return Frames(10);
        foreach (var _ in DragTo(PlanToScreen(new Vector2(6, 0)), PlanToScreen(new Vector2(10, 5)), 40, false)) yield return _;
        // then the second plan tool, a click on two edges
        planTool = 1;
        yield return Frames(8);
        foreach (var _ in ClickAt(PlanToScreen(new Vector2(6, 2.5f)), false, 22)) yield return _;
        foreach (var _ in ClickAt(PlanToScreen(new Vector2(3, 0)), false, 22)) yield return _;
        yield return Frames(20);
        planOpen = false;
        yield return Frames(10);
        // The plan origin is read after the plan closes, once the rooms have been placed on the
        // ground.
        var mloAt = new System.Numerics.Vector3(Scene.Plan.OriginX, Scene.Plan.OriginY, Scene.Plan.OriginZ);
        foreach (var _ in CamTo(vp, mloAt + new Vector3(5, 2.5f, 1), NodeHead, cam.Yaw + PlayStepDown, PlayStepDown, 50)) yield return _;
        for (int i = 0; i < 80; i++) { cam.Orbit(1.2f, 0); yield return Frames(1); }
        // EDIT A GAME MODEL AS YOUR OWN: click a building, EDIT MODEL takes your own
        // editable copy in place, and a floor gets pulled up on it.
        foreach (var _ in Say("Edit a game model: your own copy, in place", "The other places that use it keep the original", 45)) yield return _;
        var ent = Scene.Objects                              // the building right where we stand
            .Where(o => entOf.TryGetValue(o.Id, out var v) && !v.Item2.IsMlo
                && archSlots.TryGetValue(v.Item2.ArchetypeHash, out var s) && s.State == 2 && o.Mesh.Faces.Count > 50)
            .OrderBy(o => Vector3.DistanceSquared(o.Position, spot)).FirstOrDefault();
        if (ent != null)
        {
            var (emn, emx) = ent.WorldBounds();
            foreach (var _ in CamTo(vp, (emn + emx) * 0.5f, MathF.Max(15f, (emx - emn).Length() * 1.2f), cam.Yaw, 0.5f, 40)) yield return _;
            foreach (var _ in ClickAt(ScreenOf(vp, (emn + emx) * 0.5f), false, 22)) yield return _;
            SelectOnly(ent);
            yield return Frames(15);
            foreach (var _ in ClickAt(TutCentre("map_edit"), false, 35)) yield return _;
            yield return Frames(20);
            // When the EDIT MODEL click did not enter poly level, the same in-place copy and level
            // change are made directly, so the steps that follow still run.
            if (Level != WelreTo.Core.Mesh.SubObject.Poly)
            { EditInPlace(ent); SetLevel(WelreTo.Core.Mesh.SubObject.Poly); }
            // pull a new floor up off the top face of the building itself, the same edit as modeling
            int top = FaceToward(ent, Vector3.UnitZ);
            SubSel(ent).Clear(); SubSel(ent).Faces.Add(top);
            Tool = WelreTo.Editor.Tool.Move;
            yield return Frames(15);
            var z = GizmoGrip(vp, GizmoHandle.Z);
            foreach (var _ in DragTo(z, z - new Vector2(0, 90), 45, false)) yield return _;
            yield return Frames(30);
            SetLevel(WelreTo.Core.Mesh.SubObject.Object);
            Tool = WelreTo.Editor.Tool.Select;
        }
        // the closing line: SAVE MAP RESOURCE
        foreach (var _ in Say("SAVE MAP RESOURCE writes it all", "New models, the MLO, the edited .ymap: one FiveM resource", 30)) yield return _;
        foreach (var _ in CamTo(vp, spot + new Vector3(4, 3, 0), 70f, cam.Yaw + 0.8f, 0.7f, 60)) yield return _;
        for (int i = 0; i < 60; i++) { cam.Orbit(1.0f, 0); yield return Frames(1); }
        foreach (var _ in EndFilm()) yield return _;
        SetMapMode(false);
    }

    /// <summary>An eased glide of a group from its current pose to its pose under <paramref name="fit"/> (world * fit), one step per frame, optionally orbiting the camera.</summary>
    System.Collections.Generic.IEnumerable<object> GlideFit(System.Collections.Generic.List<SceneObject> objs, System.Numerics.Matrix4x4 fit,
        int frames, Viewport vp = null, float orbit = 0)
    {
        // The start poses are captured once, before any frame runs, so each step interpolates from
        // a fixed origin rather than from the last step, and the eased curve keeps its shape.
        var from = objs.Select(o => (p: o.Position, q: o.Rotation, s: o.Scale)).ToList();
        var to = objs.Select(o =>
        {
            var m = o.World * fit;
            // When the combined matrix cannot be decomposed (for example a zero scale), the object
            // keeps its current pose, so it simply does not move during the glide.
            if (!System.Numerics.Matrix4x4.Decompose(m, out var s, out var q, out var t)) return (p: o.Position, q: o.Rotation, s: o.Scale);
            // Decompose can return a quaternion that is slightly off unit length; it is normalized
            // so Slerp stays well behaved.
            return (p: t, q: Quaternion.Normalize(q), s: s);
        }).ToList();
        // f runs from 1 to frames, so the first frame already moves and the last one lands exactly
        // on the target (t = Ease(1)). With frames at zero or below the loop never runs and
        // nothing moves.
        for (int f = 1; f <= frames; f++)
        {
            // With frames = 40, frame 10 feeds Ease 0.25, frame 20 feeds 0.5 and frame 40 feeds 1.
            float t = Ease(f / (float)frames);
            for (int i = 0; i < objs.Count; i++)
            {
                objs[i].Position = Vector3.Lerp(from[i].p, to[i].p, t);
                objs[i].Rotation = Quaternion.Slerp(from[i].q, to[i].q, t);
                objs[i].Scale = Vector3.Lerp(from[i].s, to[i].s, t);
                objs[i].Touch();
            }
            if (vp != null && orbit != 0) vp.Camera.Orbit(orbit, 0);
            yield return Frames(1);
        }
    }

    // ---------------- FORGE TUTORIALS ----------------
    // Building your own mod with GTA assets as the base: pull a real model off a live game
    // into the scene and reuse it yourself.

    // Starts the game load from the self-test argument when needed and waits for it.
    System.Collections.Generic.IEnumerable<object> ForgeGame()
    {
        var gtaDir = SelfTestArgs.ElementAtOrDefault(0);
        if (game == null && !string.IsNullOrEmpty(gtaDir))
        {
            Settings.GtaFolder = gtaDir;
            if (gameTask == null || gameTask.IsCompleted) StartGameLoad(gtaDir);
        }
        yield return Until(() => game != null || gameError != null, 400);
    }

    // A game model pulled into the scene as your own copy: placed at a point with a yaw,
    // renamed, its helper objects hidden. Returns the mesh objects.
    System.Collections.Generic.List<SceneObject> ImportAsMine(string model, Vector3 at, float yawDeg, string name)
    {
        var asset = game.FindModel(MapDocument.Hash(model));
        // When the model is not in the game, the result is an empty list, so callers can check its
        // Count without handling null.
        if (asset == null) return new System.Collections.Generic.List<SceneObject>();
        var got = ImportFile(game.Extract(asset, System.IO.Path.Combine(System.IO.Path.GetTempPath(), "landenor_mine")), Vector3.Zero);
        importReportOpen = false;
        var yaw = Quaternion.CreateFromAxisAngle(Vector3.UnitZ, yawDeg * MathF.PI / 180f);
        // The parents of the imported objects are also moved, and Distinct keeps a shared parent
        // from being transformed twice. ToList fixes the set before positions change.
        foreach (var o in got.Concat(got.Select(Scene.Parent).Where(p => p != null)).Distinct().ToList())
        {
            // The offset is turned about Z around the import origin (Vector3.Zero) before being
            // shifted to the target point, so the model's layout stays intact.
            o.Position = at + Vector3.Transform(o.Position, yaw);
            // The yaw goes first in the product so it is applied to the object's existing
            // rotation; swapping the order would make it turn about the wrong axis.
            o.Rotation = yaw * o.Rotation;
            o.Touch();
            if (o.GtaType == GtaObjectType.Collision || o.GtaType == GtaObjectType.Occluder) o.Hidden = true;
            // Any name containing the model string gets the new name put in its place, so helper
            // names built from the model name follow along.
            o.Name = o.Name.Replace(model, name);
        }
        // Only plain mesh objects that have faces are returned, so the caller does not animate
        // collision, occluder or empty parent objects.
        return got.Where(o => o.GtaType == GtaObjectType.None && o.Mesh.Faces.Count > 0).ToList();
    }
}
