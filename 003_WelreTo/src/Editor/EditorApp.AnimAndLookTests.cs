/*
 * Self-test routines, each an iterator that drives the editor as a user would and yields waits
 * between actions (frame counts, conditions with frame limits, screenshots), recording results
 * with Note and Expect. The map test copies a stream folder aside, loads it in map mode, picks the
 * largest terrain model, opens the paint tab by a synthetic click, and drags a brush across the
 * face nearest its middle, comparing corner colours before and after. The animation test keys a
 * box by key press and by an auto-keyed gizmo drag, checks interpolation, playback, UV and camera
 * keys, then writes a .ycd file and reads it back. The look and mode tests switch the interface
 * and check that keys, timeline and undo stay as they were.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using WelreTo.Core.Addons;
using WelreTo.Core.Anim;
using WelreTo.Core.Gta.Anim;
using WelreTo.Core.Gta.Map;
using WelreTo.Core.Mesh;
using WelreTo.Core.Scenes;
using WelreTo.Rendering;
using WelreTo.UI;
using WinKeys = System.Windows.Forms.Keys;

namespace WelreTo.Editor;

public sealed partial class EditorApp : IDisposable, IAddonHost
{
    // ============================================================== self-test

    /// <summary>Paints a terrain layer on a model of a map folder copied aside,
    /// through the Paint tab and a real mouse stroke.</summary>
    private IEnumerable<object> MapTerrainPaintTest()
    {
        // The first self-test argument, if any, becomes the game folder when no game is loaded
        // yet; ElementAtOrDefault gives null when there are no arguments.
        string gtaFolder = SelfTestArgs.ElementAtOrDefault(0);
        string src = null;
        // The first of these map folders that exists is the source; if none exists the test only
        // notes it and ends.
        foreach (string name in new[] { "solrotix_ile_keys", "solrotix_ile_cartel", "solrotix_narcos_island" })
        {
            string candidate = Path.Combine(@"C:\Users\tester\Desktop\base_para_testes\resources\[map]", name, "stream");
            if (Directory.Exists(candidate))
            {
                src = candidate;
                break;
            }
        }
        if (src == null)
        {
            Note("no map of Kira found: not checked");
            yield break;
        }

        // The earlier copy is deleted first, so File.Copy below never meets an existing file,
        // which would throw; the stroke then changes the copy, not the source folder.
        string dir = Path.Combine(StPath(new[] { "paint_copy" }), "stream");
        if (Directory.Exists(StPath(new[] { "paint_copy" })))
            Directory.Delete(StPath(new[] { "paint_copy" }), true);
        foreach (string file in Directory.EnumerateFiles(src, "*.*", SearchOption.AllDirectories))
        {
            // Keeping each path relative to the source rebuilds its subfolders under the copy's
            // stream folder.
            string target = Path.Combine(dir, Path.GetRelativePath(src, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.Copy(file, target);
        }

        // Paint, navigation and right-button state left by earlier tests is cleared so the
        // synthetic clicks reach the interface as on a fresh start.
        Fresh();
        paintMode = false;
        terrainPaintLayer = -1;
        nav = NavMode.None;
        rmbTracking = false;
        Maximized = true;
        var vp = Viewports[ActiveViewport];
        vp.Camera.Ortho = false;
        vp.Shading = ShadingMode.Realistic;
        SetMapMode(true);
        ClearMapBuild();
        // Game data loads only if absent, and a new load starts only if none is running; the wait
        // below ends on either a loaded game or a load error, within 400 frames.
        if (game is null && !string.IsNullOrEmpty(gtaFolder))
        {
            Settings.GtaFolder = gtaFolder;
            if (gameTask == null || gameTask.IsCompleted)
                StartGameLoad(gtaFolder);
        }
        yield return Until(() => game is not null || gameError != null, 400);
        // Clearing modified flags and pending deletions keeps earlier map edits from counting as
        // unsaved work when the copied folder opens.
        foreach (MapDocument doc in mapDocs.Values)
            doc.Modified = false;
        mapDeleted.Clear();
        OpenStreamFolder(dir);
        Note("opened " + src + ": " + status);
        // Waits for archive loading to reach zero, then gives the scene 20 more frames to draw.
        yield return Settle(() => archLoading == 0, 180);
        yield return Frames(20);

        // Candidates are meshed models placed by an entity from a file in the opened stream set,
        // with at least one terrain-material face; sorted by face count, so terrain[0] is the
        // largest.
        List<SceneObject> terrain = MapLive()
            .Where(o => o.Mesh is not null && o.Mesh.Faces.Count > 0
                && entOf.TryGetValue(o.Id, out var placed) && stream.Contains(placed.Item1.FilePath)
                && o.Mesh.Faces.Any(f => Scene.Material(f.MatId)?.IsTerrain ?? false))
            .OrderByDescending(o => o.Mesh.Faces.Count)
            .ToList();
        string firstFew = string.Join(", ", terrain.Take(5).Select(o => $"{o.Name} {o.Mesh.Faces.Count} faces"));
        int inFolder = MapLive().Count(o => entOf.TryGetValue(o.Id, out var placed) && stream.Contains(placed.Item1.FilePath));
        Note($"terrain models in the folder: {terrain.Count} ({firstFew}); all models {inFolder}");
        if (terrain.Count == 0)
        {
            // With no terrain found, up to 20 distinct shaders from the folder are reported to
            // show what was loaded instead.
            IEnumerable<string> shaders = MapLive()
                .Where(o => o.Mesh is not null && entOf.TryGetValue(o.Id, out var placed) && stream.Contains(placed.Item1.FilePath))
                .SelectMany(o => o.Mesh.Faces.Select(f => Scene.Material(f.MatId)?.Shader))
                .Distinct()
                .Take(20);
            Expect(false, "a terrain model to paint: shaders in the folder " + string.Join(", ", shaders));
            yield break;
        }

        SceneObject model = terrain[0];
        ImGuiBackend.SyntheticInput = true;
        SelectOnly(new[] { model });
        yield return Frames(3);
        // The camera aims at the model's world centre from 35% of its larger horizontal extent
        // times scale, clamped to 20..160: a 200 m model at scale 1 gives 70, a 40 m one gives 20.
        var (min, max) = model.Mesh.Bounds();
        Vector3 centre = Vector3.Transform((min + max) / 2f, model.World);
        float size = MathF.Max(max.X - min.X, max.Y - min.Y) * MathF.Max(model.Scale.X, model.Scale.Y);
        vp.Camera.Yaw = 0.6f;
        vp.Camera.Pitch = 1.1f;
        vp.Camera.Target = centre;
        vp.Camera.Distance = MathF.Min(MathF.Max(size * 0.35f, 20f), 160f);
        yield return Frames(10);
        int sharing = MapLive().Count(o => o.InstanceKey == model.InstanceKey);
        Note($"selected {Current?.Name} (instance key {model.InstanceKey}, shared mesh users {sharing}), paint set {model.Paint is not null}, terrain material {TerrainMaterialOf(model)?.Name} ({TerrainMaterialOf(model)?.Shader}), level {Level}");

        propTab = PropTab.Object;
        ShowPanel = true;
        // Removing the tab's rectangle means TutHas reports it only if the next frames draw the
        // tab again.
        tutRects.Remove("tab_Paint");
        yield return Frames(10);
        Expect(TutHas("tab_Paint"), "MAP mode: the Paint tab shows for a terrain model placed by a map file");
        // Without the tab the test switches to Paint directly, so the later steps still run after
        // the failed Expect.
        if (TutHas("tab_Paint"))
        {
            foreach (object step in ClickAt(TutCentre("tab_Paint"), false, 22))
                yield return step;
        }
        else
        {
            propTab = PropTab.Paint;
        }
        yield return Frames(25);
        Expect(propTab == PropTab.Paint, "a click on the tab icon opens Solrotix Paint");
        yield return Shot("map_paint_tab");
        foreach (object step in ClickAt(TutCentre("terrain_start"), false, 22))
            yield return step;
        yield return Frames(6);
        Note($"after PAINT TERRAIN LAYERS: paint mode {paintMode}, layer {terrainPaintLayer}, tool {paintTool}, brush {brush.Radius:0.00} m, current {Current?.Name}");
        // Starting terrain paint on a map model is expected to move the selection to an editable
        // copy; later steps work on Current from here.
        bool own = Current is not null && MapEditable(Current);
        Expect(own, $"the model became my own copy, saved with the map ({Current?.Name} in '{Current?.Folder}')");
        model = Current ?? model;
        Expect(paintMode && terrainPaintLayer >= 0, $"the button starts the terrain painting (paint mode {paintMode}, layer {terrainPaintLayer})");
        // Starts terrain painting directly if the button click did not, so the stroke can still be
        // tried.
        if (!paintMode || terrainPaintLayer < 0)
            StartTerrainPaint(model);

        terrainPaintLayer = 2;
        brush.Strength = 1f;
        brush.Hardness = 0.6f;
        model = Scene.Find(model.Id);
        Note($"colour 1 before: {ColorSums(model)}; layer {terrainPaintLayer}, backface cull {brush.BackfaceCull}");
        int before = GreenCornerCount(model);
        // Each face's colour-1 corners are cloned, so the stroke cannot alter the snapshot used
        // for the per-corner comparison below.
        List<Vector4[]> snap = model.Mesh.Faces
            .Select(f => f.Col1 != null ? (Vector4[])f.Col1.Clone() : null)
            .ToList();

        // the terrain face nearest the middle of the model, with its world centre
        var (faceIndex, faceCentre) = model.Mesh.Faces
            .Select((f, k) => (Face: f, Index: k))
            .Where(x => Scene.Material(x.Face.MatId)?.IsTerrain ?? false)
            .Select(x => (x.Index, Vector3.Transform(
                x.Face.V.Aggregate(Vector3.Zero, (acc, vi) => acc + model.Mesh.Verts[vi]) / x.Face.V.Length,
                model.World)))
            .OrderBy(x => Vector3.Distance(x.Item2, centre))
            .First();
        // The target is the terrain face whose centre (vertex average, moved to world space) lies
        // nearest the model's centre; the camera closes in to 25 m.
        vp.Camera.Target = faceCentre;
        vp.Camera.Distance = 25f;
        yield return Frames(6);

        // The stroke runs 4 m along the camera's right vector, 2 m each side of the face centre,
        // with a 1.5 m brush.
        Vector2 start = ScreenOf(vp, faceCentre - vp.Camera.Right * 2f);
        Vector2 end = ScreenOf(vp, faceCentre + vp.Camera.Right * 2f);
        brush.Radius = 1.5f;
        // Moving to the start before pressing lets the hover hit be computed first.
        foreach (object step in MouseTo(start, 8, 0))
            yield return step;
        yield return Frames(4);
        Note($"before the stroke: hover hit {paintHover.Item4} at {paintHover.Item1}, screen {start}");

        // paint the layer that is not there yet, so the stroke shows
        Face face = model.Mesh.Faces[faceIndex];
        // Colour-1 green is read as the third layer's weight: above 0.5 the stroke paints layer 0,
        // otherwise layer 2, so there is something to change; green 0.8 gives layer 0, green 0.1
        // gives layer 2.
        float green = face.Col1 == null ? 0f : face.Col1.Average(cc => cc.Y);
        terrainPaintLayer = green > 0.5f ? 0 : 2;
        Note($"layer painted: {terrainPaintLayer + 1} (colour 1 green there {green:0.00})");
        foreach (object step in DragTo(start, end, 40, false))
            yield return step;
        yield return Frames(8);

        model = Scene.Find(model.Id);
        int after = GreenCornerCount(model);
        Note($"after the stroke: undo step '{Undo.UndoName}', texture-3 corners {before} -> {after}, version {model.Version}; colour 1 after: {ColorSums(model)}; layer {terrainPaintLayer}, same mesh {ReferenceEquals(model.Mesh, Current?.Mesh)}");

        // Diagnostics only: a hit at the stroke's middle, then a count, in the model's local
        // space, of faces within 3 m of it and of those whose normal turns away from the hit
        // normal.
        HitLocal(model, vp, (start + end) / 2f, out Vector3 hitPoint, out Vector3 hitNormal, out int hitFace);
        int near = 0;
        int away = 0;
        foreach (Face each in model.Mesh.Faces)
        {
            Vector3 mid = each.V.Aggregate(Vector3.Zero, (acc, vi) => acc + model.Mesh.Verts[vi]) / each.V.Length;
            if (Vector3.Distance(mid, hitPoint) < 3f)
            {
                near++;
                if (Vector3.Dot(model.Mesh.FaceNormal(each), hitNormal) < 0.05f)
                    away++;
            }
        }
        Note($"under the brush: hit face {hitFace}, normal {hitNormal}, faces within 3 m {near}, of which facing away {away}; average edge {AverageEdgeLength(model):0.00} m");

        int changed = 0;
        // Counts corners whose green plus blue change exceeds 0.2; a face without a snapshot
        // compares against zero, and the loop stops at the shorter face list if the mesh size
        // changed.
        for (int fi = 0; fi < model.Mesh.Faces.Count && fi < snap.Count; fi++)
        {
            Face painted = model.Mesh.Faces[fi];
            if (painted.Col1 == null) continue;
            for (int ci = 0; ci < painted.Col1.Length; ci++)
            {
                Vector4 old = snap[fi] != null && ci < snap[fi].Length ? snap[fi][ci] : Vector4.Zero;
                if (MathF.Abs(painted.Col1[ci].Y - old.Y) + MathF.Abs(painted.Col1[ci].Z - old.Z) > 0.2f)
                    changed++;
            }
        }
        Note($"corners whose layer blend changed under the stroke: {changed}");
        // Passes if the texture-3 corner count rose or any corner blend changed, since painting
        // layer 0 can lower that count.
        Expect(after > before || changed > 0, $"the stroke paints texture 3 on my map's terrain ({before} -> {after} corners at texture 3, {changed} corners changed)");
        yield return Shot("map_paint_stroke");
        Expect(!WorldHidesEditable(model), "the painted terrain is the one drawn (not hidden behind a world copy)");

        // Leaves paint mode, synthetic input and map mode so the following tests start clean.
        paintMode = false;
        terrainPaintLayer = -1;
        ImGuiBackend.SyntheticInput = false;
        SetMapMode(false);
    }

    /// <summary>Keys, auto-keys and plays a box, keys UV and camera, and sends
    /// the animation out as .ycd and back in.</summary>
    private IEnumerable<object> AnimTest()
    {
        Fresh();
        ImGuiBackend.SyntheticInput = true;
        Maximized = true;
        var vp = Viewports[ActiveViewport];
        vp.Camera.Ortho = false;
        vp.Shading = ShadingMode.Realistic;
        SceneObject box = Prim(CreateKind.Box, Vector3.Zero);
        box.Name = "solrotix_anim_box";
        // Frames the camera on a region around the box at the origin.
        vp.Camera.Frame(new Vector3(-4f, -4f, -1f), new Vector3(8f, 4f, 4f));
        SelectOnly(new[] { box });
        Tool = Tool.Move;
        if (!TimelineOpen)
            ToggleTimeline();
        yield return Frames(5);

        SetFrame(0f);
        yield return Frames(2);
        KeyDownT(WinKeys.I);
        yield return Frames(3);
        KeyUpT(WinKeys.I);
        yield return Frames(3);
        AnimTrack track = Scene.Anim.Track(box.Id, false);
        bool keyed = track is not null && track.Curves.Count == 9 && track.Curves.All(c => c.Keys.Count == 1);
        Expect(keyed, $"I at frame 0: {track?.Curves.Count ?? 0} curves keyed ({status})");

        // With auto-key on, dragging the X handle at frame 60 should add a second X location key.
        AutoKey = true;
        SetFrame(60f);
        yield return Frames(3);
        box = Scene.Find(box.Id);
        Vector2 grip = GizmoGrip(vp, GizmoHandle.X);
        SelectionPivot(out Vector3 pivot, out Matrix4x4 _);
        // Screen direction of the world X axis at the pivot, so the 160-pixel drag follows the
        // handle.
        Vector2 axis = Vector2.Normalize(ScreenOf(vp, pivot + Vector3.UnitX) - ScreenOf(vp, pivot));
        foreach (object step in DragTo(grip, grip + axis * 160f, 40, false))
            yield return step;
        box = Scene.Find(box.Id);
        track = Scene.Anim.Track(box.Id, false);
        float x60 = box.Position.X;
        Expect(x60 > 0.5f && track.Curve("loc.x", false).Keys.Count == 2,
            $"auto key: moved to x {x60:0.00} at frame 60, X location keys {track.Curve("loc.x", false).Keys.Count}  (grip {grip}, status '{status}', panel {ShowPanel}, hover {gizmo.Hover})");

        AutoKey = false;
        SetFrame(30f);
        yield return Frames(3);
        box = Scene.Find(box.Id);
        // Frame 30 is halfway between the keys at 0 and 60, so X must lie within 30%..70% of the
        // frame-60 value: x60 = 2 needs 0.6..1.4.
        Expect(box.Position.X > x60 * 0.3f && box.Position.X < x60 * 0.7f, $"frame 30: x {box.Position.X:0.00} between 0 and {x60:0.00}");

        SetFrame(0f);
        // Forty drawn frames of playback must advance the frame past 5.
        AnimPlaying = true;
        yield return Frames(40);
        AnimPlaying = false;
        float played = animFrame;
        Expect(played > 5f, $"Play: the frame runs ({played:0.0} after 40 drawn frames)");

        // V is keyed linear 0 at frame 0 and constant 1 at frame 60, so row 1's Z is expected at
        // 0.5 at frame 30; NaN equals no frame, so the shown frame differs from the current one.
        Undo.Record("uv", Scene, false);
        AnimTrack uvTrack = Scene.Anim.Track(box.Id, true);
        uvTrack.Curve("uv.v", true).SetKey(0f, 0f, KeyInterp.Linear);
        uvTrack.Curve("uv.v", false).SetKey(60f, 1f, KeyInterp.Constant);
        SetFrame(30f);
        animShownFrame = float.NaN;
        yield return Frames(3);
        box = Scene.Find(box.Id);
        Expect(MathF.Abs(box.UvRow1.Z - 0.5f) < 0.01f && box.UvRow1.W > 0f, $"UV offset keyed: row 1 at frame 30 = {box.UvRow1}");
        yield return Shot("anim_timeline");

        // Yaw keyed 0 at frame 0 and 90 degrees at 60 should be near 45 degrees (0.79 rad) at
        // frame 30, inside the 0.2..1.4 rad window.
        var cam = vp.Camera;
        SetFrame(0f);
        cam.Yaw = 0f;
        KeyCamera();
        SetFrame(60f);
        cam.Yaw = MathF.PI / 2f;
        KeyCamera();
        SetFrame(30f);
        animShownFrame = float.NaN;
        yield return Frames(3);
        Expect(cam.Yaw > 0.2f && cam.Yaw < 1.4f, $"camera keys: yaw at frame 30 = {cam.Yaw * 180f / MathF.PI:0} degrees");

        string path = StPath(new[] { "solrotix_anim_test.ycd" });
        Expect(ExportYcd(path, null) && File.Exists(path), "export .ycd: " + status);
        // A second box with the same name receives the imported clips; at least two clips must
        // come back and the copy must get X location keys.
        SceneObject copy = Prim(CreateKind.Box, Vector3.Zero);
        copy.Name = "solrotix_anim_box";
        SelectOnly(new[] { copy });
        yield return Frames(2);
        // Undo point taken before the import changes the scene.
        Undo.Record("clear", Scene, false);
        int applied = ImportYcd(path);
        AnimTrack copyTrack = Scene.Anim.Track(copy.Id, false);
        bool back = ycdClips != null && ycdClips.Count >= 2 && copyTrack is not null && copyTrack.Has("loc.x");
        Expect(back, $"import back: {ycdClips?.Count} clip(s), {applied} applied, the copy has keys {copyTrack?.Curves.Count ?? 0}  ({status})");
        ycdWindow = false;

        // every .ycd of the local test resources has to read
        string resources = @"C:\Users\tester\Desktop\base_para_testes\resources";
        // Every .ycd under the resources folder is read, counting clips, UV clips and clips with a
        // track on a non-zero bone; errors are collected per file instead of ending the test, and
        // the first six files are described.
        if (Directory.Exists(resources))
        {
            int files = 0;
            int clips = 0;
            int skinned = 0;
            int uvClips = 0;
            var errors = new List<string>();
            foreach (string file in Directory.EnumerateFiles(resources, "*.ycd", SearchOption.AllDirectories))
            {
                files++;
                try
                {
                    List<YcdClip> read = YcdIO.Read(File.ReadAllBytes(file), Path.GetFileName(file));
                    clips += read.Count;
                    uvClips += read.Count(c => c.IsUv);
                    skinned += read.Count(c => c.Tracks.Any(t => t.Bone != 0));
                    if (files <= 6)
                        Note(Path.GetFileName(file) + ": " + string.Join(", ", read.Take(3).Select(c => AnimGta.Describe(c))));
                }
                catch (Exception ex)
                {
                    errors.Add(Path.GetFileName(file) + ": " + ex.Message);
                }
            }
            Expect(errors.Count == 0 && clips > 0, $"your .ycd files: {files} read, {clips} clips ({uvClips} UV, {skinned} with a skeleton); errors: {string.Join(" | ", errors.Take(3))}");
        }

        // Restores synthetic input and closes the timeline if the test left it open.
        ImGuiBackend.SyntheticInput = false;
        if (TimelineOpen)
            ToggleTimeline();
    }

    /// <summary>The Solrotix look: colours only, and no frame time that shows.</summary>
    private IEnumerable<object> SolrotixLookTest()
    {
        Fresh();
        // The look setting, keymap and maximized state are saved to compare after switching and to
        // restore at the end.
        bool look0 = Settings.SolrotixLook;
        var keys0 = Settings.Keymap;
        bool max0 = Maximized;
        SetSolrotixLook(false);
        SceneObject box = Prim(CreateKind.Box, Vector3.Zero);
        Prim(CreateKind.Sphere, new Vector3(3f, 0f, 0f));
        SelectOnly(new[] { box });
        FrameSelection(null);
        propTab = PropTab.Tool;
        ShowPanel = true;
        yield return Frames(20);
        // The frame-time count marks a start, so each average covers only the 90 frames after 20
        // settling frames.
        int s0 = stDts.Count;
        yield return Frames(90);
        double plainCpu = LastFrameCpuMs;
        double plain = AverageFrameMsSince(s0);
        yield return Shot("look_standard");

        SetSolrotixLook(true);
        yield return Frames(20);
        int s1 = stDts.Count;
        yield return Frames(90);
        double solrotixCpu = LastFrameCpuMs;
        double solrotix = AverageFrameMsSince(s1);
        yield return Shot("look_solrotix");
        propTab = PropTab.Material;
        yield return Frames(30);
        yield return Shot("look_solrotix_material");

        Note($"frame: standard {plain:0.0} ms (processor {plainCpu:0.0}), Solrotix look {solrotix:0.0} ms (processor {solrotixCpu:0.0})");
        Expect(Theme.Neon && Settings.Keymap == keys0 && Maximized == max0, "the Solrotix look changes colours only: same keys, same layout");
        // The pass rule compares only the last frame's processor time, allowing 1.5 ms more; the
        // averages are only noted.
        Expect(solrotixCpu < plainCpu + 1.5, $"the animations cost nothing that shows (processor time {plainCpu:0.0} -> {solrotixCpu:0.0} ms per frame)");
        SetSolrotixLook(false);
        yield return Frames(5);
        Expect(!Theme.Neon, "off again: the standard look is back");
        // Restores whichever look was set before the test.
        SetSolrotixLook(look0);
    }

    /// <summary>The classic look: four views, same keys, and undo still works.</summary>
    private IEnumerable<object> ClassicModeTest()
    {
        Fresh();
        ImGuiBackend.SyntheticInput = true;
        var keys0 = Settings.Keymap;
        bool tl0 = TimelineOpen;
        // The Max mode is expected to leave the maximized single view, showing four views.
        SetMode(UiMode.Max);
        yield return Frames(10);
        bool quad = !Maximized;
        yield return Shot("classic_look");

        SceneObject box = Prim(CreateKind.Box, Vector3.Zero);
        SelectOnly(new[] { box });
        yield return Frames(3);
        // Undo point, then a direct move to x = 3; synthetic Ctrl+Z should bring the box back to x
        // near 0.
        Undo.Record("Move", Scene, false);
        Scene.Find(box.Id).Position = new Vector3(3f, 0f, 0f);
        KeyDownT(WinKeys.ControlKey);
        KeyDownT(WinKeys.Z);
        yield return Frames(4);
        KeyUpT(WinKeys.Z);
        KeyUpT(WinKeys.ControlKey);
        yield return Frames(4);

        // Passes only with four views, an unchanged keymap, the timeline as before and the box
        // back at the origin.
        bool ok = quad && Settings.Keymap == keys0 && TimelineOpen == tl0
            && Scene.Find(box.Id) is { } undone && undone.Position.X < 0.01f;
        Expect(ok, $"Classic look: 4 views {quad}, keys unchanged {Settings.Keymap == keys0}, timeline untouched {TimelineOpen == tl0}, Ctrl+Z {Scene.Find(box.Id)?.Position.X:0.00}");

        // Switching back should return to one maximized view with the same keymap.
        SetMode(UiMode.Blender);
        yield return Frames(6);
        Expect(Maximized && Settings.Keymap == keys0, $"back to Standard: 1 view {Maximized}, keys {Settings.Keymap}");
        ImGuiBackend.SyntheticInput = false;
    }
}
