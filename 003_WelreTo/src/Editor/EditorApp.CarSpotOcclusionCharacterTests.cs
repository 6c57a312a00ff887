/*
 * Three scripted editor checks, each written as an iterator that a driver steps through: values
 * yielded from Until, Frames, Seconds and Shot pause the script between actions, and Expect
 * records each outcome. Each check clears the editor and switches to map mode. It starts a game
 * load from the given folder only if no game is held, then waits for the game (or its error) and
 * the world before aiming the active viewport at the same point. The car-spot and occluder checks
 * edit items through the editor, write maps into a temp folder with SaveMaps and read them back
 * with MapDocument.LoadFile to compare. They turn synthetic input on at the start and off on every
 * early exit and at the end.
 */
using System.Numerics;
using System.Text.Json;
using ImGuiNET;
using WelreTo.Core.Addons;
using WelreTo.Core.Gta.Map;
using WelreTo.Core.Mesh;
using WelreTo.Core.Scenes;
using WelreTo.Core.Tools;
using WelreTo.UI;
using WelreTo.Rendering;

namespace WelreTo.Editor;

public sealed partial class EditorApp : IDisposable, IAddonHost
{
    /// <summary>
    /// Car spots (cargens) at a clear spot in Legion Square: they are read and drawn, a click opens
    /// the spot, it moves with the gizmo, and add / delete / save work.
    /// </summary>
    private System.Collections.Generic.IEnumerable<object> CarSpotTest(string gtaFolder)
    {
        Fresh();
        ImGuiBackend.SyntheticInput = true;
        SetMapMode(true);
        ClearMapBuild();
        // A game kept from an earlier run is reused: the folder is only set when no game is held,
        // and a load is only started when gameTask is absent or already completed.
        if (game is null)
        {
            Settings.GtaFolder = gtaFolder;
            if (gameTask is null || gameTask.IsCompleted)
                StartGameLoad(gtaFolder);
        }
        // The first wait also ends on gameError, so a failed load does not hold the script until
        // the limit; the world wait after it is separate.
        yield return Until(() => game is not null || gameError is not null, 400);
        yield return Until(() => world is not null, 600);

        Settings.MapEngine = true;
        ShowCarSpots = true;
        var vp = Viewports[ActiveViewport];
        Maximized = true;
        vp.Camera.Ortho = false;
        vp.Shading = ShadingMode.Realistic;
        Hour = 13f;
        GoTo(new Vector3(200, -880, 30));
        vp.Camera.Distance = 90;
        vp.Camera.Pitch = 0.9f;
        // An iterator cannot yield a whole sequence in one step, so the items from Seconds are
        // re-yielded one by one.
        foreach (var _ in Seconds(25)) yield return _;
        yield return Until(() => carSpotLayer.Count > 0, 60);
        // Until may give up at its limit, so the count is tested again here, and the script stops
        // below if no spot is shown.
        Expect(carSpotLayer.Count > 0, $"car spots shown around the camera: {carSpotLayer.Count}");
        yield return Shot("carspots_layer");
        if (carSpotLayer.Count == 0)
        {
            ImGuiBackend.SyntheticInput = false;
            yield break;
        }

        // nearest one to the camera, so its circle is well drawn
        var pick = carSpotLayer.OrderBy(c => Vector3.Distance(c.Pos, vp.Camera.Target)).First();
        vp.Camera.Target = pick.Pos;
        vp.Camera.Distance = NodeHead;
        vp.Camera.Pitch = 1.1f;
        foreach (var _ in Seconds(6)) yield return _;
        carSpotLayerTime = -10;
        yield return Frames(3);
        Vector2 sp = ScreenOf(vp, pick.Pos + new Vector3(0, 0, 0.7f));   // its centre, above the circle
        // The layer click is called directly with the projected point; its return only says
        // whether the layer took the click, and the map opening and selection are waited for
        // afterwards through genOf.
        bool took = CarSpotLayerClick(vp, sp);
        Expect(took, $"a click on the spot is taken (map {pick.Gen:X8} spot {pick.Index})");
        yield return Until(() => Current is not null && genOf.ContainsKey(Current.Id), 120);
        var cur = Current;
        Expect(cur is not null && genOf.ContainsKey(cur.Id), "the spot's map opened and the spot is selected: " + cur?.Name + " in " + cur?.Folder);
        // hit is the genOf entry for the selected object; its Doc is the map document and its Gen
        // is the spot record edited below.
        if (cur is null || !genOf.TryGetValue(cur.Id, out var hit))
        {
            ImGuiBackend.SyntheticInput = false;
            yield break;
        }
        yield return Shot("carspot_selected");

        // move it with the gizmo — the drag has to land where the spot is, not where the scene sits
        Vector3 at = cur.Position;
        Tool = Tool.Move;
        yield return Frames(5);
        Vector2 grip = GizmoGrip(vp, GizmoHandle.X);
        SelectionPivot(out var pivot, out var _);
        // outDir is the normalized on-screen direction of world +X at the pivot, so the drag
        // follows the X axis however the camera is turned; for example, if +X points straight
        // right on screen, outDir is (1, 0) and the drag ends 120 px right of the grip.
        Vector2 outDir = Vector2.Normalize(ScreenOf(vp, pivot + Vector3.UnitX) - ScreenOf(vp, pivot));
        foreach (var _ in DragTo(grip, grip + outDir * 120f, 40, false)) yield return _;
        Vector3 moved = cur.Position;
        // Any move of more than 0.3 units between the positions before and after the drag counts
        // as moved.
        Expect(Vector3.Distance(at, moved) > 0.3f, $"spot moved with the gizmo: {at} -> {moved}");

        // change the model, save, and read the map back
        hit.Gen.Model = "sultan";
        hit.Doc.Modified = true;
        string dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "pm_carspot_test");
        // The temp folder is removed first, so the File.Exists checks only see what this SaveMaps
        // wrote.
        if (System.IO.Directory.Exists(dir)) System.IO.Directory.Delete(dir, true);
        int saved = SaveMaps(dir);
        string mapPath = System.IO.Path.Combine(dir, "stream", hit.Doc.Name + ".ymap");
        Expect(saved > 0 && System.IO.File.Exists(mapPath), "map saved: " + mapPath);
        if (System.IO.File.Exists(mapPath))
        {
            var doc = MapDocument.LoadFile(mapPath);
            int idx = pick.Index;
            // The spot is looked up by its old index, so this check relies on saving keeping spot
            // order; an index past the end gives null and fails moveOk.
            var got = idx < doc.CarGens.Count ? doc.CarGens[idx] : null;
            // Models are compared as hashes: the read-back value goes through NameOrHash and is
            // matched against Hash("sultan"), not compared as strings.
            bool moveOk = got is not null && Vector3.Distance(got.Position, moved) < 0.01f
                && MapDocument.NameOrHash(got.Model) == MapDocument.Hash("sultan");
            Expect(moveOk, $"read back: spot {idx} at {got?.Position} model {got?.Model} ({doc.CarGens.Count} spots, {hit.Doc.CarGens.Count} before)");
            Expect(doc.Entities.Count == hit.Doc.Entities.Count, $"its objects kept: {doc.Entities.Count} / {hit.Doc.Entities.Count}");
        }

        // add a spot to a brand-new map (the map the button adds to must be active), save, read back
        var fresh = MapDocument.New("pm_carspot_new");
        mapDocs[fresh.Name] = fresh;
        mapPinned.Add(fresh.Name);
        Scene.Folders.Add(fresh.Name);
        mapActive = fresh.Name;
        AddCarSpot();
        yield return Frames(3);
        bool added = fresh.CarGens.Count == 1 && Current is not null && genOf.ContainsKey(Current.Id);
        Expect(added, $"Add: a new spot in {fresh.Name} ({fresh.CarGens.Count}), selected {Current?.Name}");
        fresh.CarGens[0].Model = "blista";
        // The second save goes into the same folder without clearing it, so files from the first
        // save stay beside the new map.
        SaveMaps(dir);
        string newPath = System.IO.Path.Combine(dir, "stream", fresh.Name + ".ymap");
        if (System.IO.File.Exists(newPath))
        {
            var doc2 = MapDocument.LoadFile(newPath);
            bool back = doc2.CarGens.Count == 1 && MapDocument.NameOrHash(doc2.CarGens[0].Model) == MapDocument.Hash("blista");
            Expect(back, $"new map read back: {doc2.CarGens.Count} spot, model {doc2.CarGens.FirstOrDefault()?.Model}, extents {doc2.EntitiesMin} - {doc2.EntitiesMax}");
        }
        else Expect(false, "new map with one spot saved");

        // add a second one, delete the first, save, and read back
        int firstId = Current.Id;
        vp.Camera.Target += new Vector3(6, 0, 0);
        yield return Frames(2);
        AddCarSpot();
        yield return Frames(3);
        // Index 1 is the second spot only until the delete; giving it its own model lets the
        // read-back tell which spot survived.
        fresh.CarGens[1].Model = "panto";
        // The first spot is made the only selection and the active id, so DeleteSelection acts on
        // that spot.
        Selected.Clear(); Selected.Add(firstId); ActiveId = firstId;
        DeleteSelection();
        yield return Frames(3);
        SaveMaps(dir);
        if (System.IO.File.Exists(newPath))
        {
            var doc3 = MapDocument.LoadFile(newPath);
            // A single spot with model panto means the first spot was removed and the second kept.
            bool back = doc3.CarGens.Count == 1 && MapDocument.NameOrHash(doc3.CarGens[0].Model) == MapDocument.Hash("panto");
            Expect(back, $"deleted spot gone from the saved map: {doc3.CarGens.Count} left ({doc3.CarGens.FirstOrDefault()?.Model})");
        }
        yield return Shot("carspot_after");
        ImGuiBackend.SyntheticInput = false;
        SetMapMode(false);
    }

    /// <summary>
    /// Occlusion boxes and volumes at a clear spot in Legion Square (the nearest one): they are read
    /// and drawn, a click opens one, move / resize / delete / save write back, and a new map takes a
    /// box from the selection.
    /// </summary>
    private System.Collections.Generic.IEnumerable<object> OcclusionTest(string gtaFolder)
    {
        Fresh();
        ImGuiBackend.SyntheticInput = true;
        SetMapMode(true);
        ClearMapBuild();
        if (game is null)
        {
            Settings.GtaFolder = gtaFolder;
            if (gameTask is null || gameTask.IsCompleted)
                StartGameLoad(gtaFolder);
        }
        yield return Until(() => game is not null || gameError is not null, 400);
        yield return Until(() => world is not null, 600);

        Settings.MapEngine = true;
        ShowOccluders = true;
        var vp = Viewports[ActiveViewport];
        Maximized = true;
        vp.Camera.Ortho = false;
        vp.Shading = ShadingMode.Realistic;
        Hour = 13f;
        GoTo(new Vector3(200, -880, 30));
        vp.Camera.Distance = 220;
        vp.Camera.Pitch = 0.75f;

        // give the occluder maps time to be read and say how long it took
        var started = DateTime.Now;
        // Until may time out, so occLayer is checked again; the message also reports occLayerError
        // and how long the read took.
        yield return Until(() => occLayer is not null, 300);
        Expect(occLayer is not null, $"occluder maps read in {(DateTime.Now - started).TotalSeconds:0} s: {occLayer?.Count} maps, {occLayer?.Sum(m => m.Boxes.Count)} boxes, {occLayer?.Sum(m => m.Models.Count)} models {occLayerError}");
        if (occLayer is null)
        {
            ImGuiBackend.SyntheticInput = false;
            yield break;
        }
        foreach (var _ in Seconds(15)) yield return _;
        yield return Shot("occlusion_layer");

        // the nearest box to where the camera looks
        var near = occLayer.SelectMany(m => m.Boxes.Select((b, i) => (map: m, box: b, index: i)))
                           .OrderBy(x => Vector2.Distance(new Vector2(x.box.Center.X, x.box.Center.Y), new Vector2(200, -880))).FirstOrDefault();
        Expect(near.map is not null, $"a box occluder near Legion Square: {near.map?.Name} #{near.index} at {near.box?.Center} size {near.box?.Size}");
        if (near.map is null)
        {
            ImGuiBackend.SyntheticInput = false;
            yield break;
        }
        vp.Camera.Target = near.box!.Center;
        // The distance grows with the box's diagonal scaled by PlaySwim, but never falls below 40.
        vp.Camera.Distance = MathF.Max(40, near.box.Size.Length() * PlaySwim);
        vp.Camera.Pitch = PlayStepDown;
        foreach (var _ in Seconds(5)) yield return _;
        Vector2 sp = ScreenOf(vp, near.box.Center);
        bool took = OccluderLayerClick(vp, sp);
        Expect(took, "a click on the occluder is taken");
        yield return Until(() => Current is not null && occOf.ContainsKey(Current.Id), 120);
        var cur = Current;
        Expect(cur is not null && occOf.ContainsKey(cur.Id), "its map opened and the occluder is selected: " + cur?.Name + " in " + cur?.Folder);
        if (cur is null || !occOf.TryGetValue(cur.Id, out var hit))
        {
            ImGuiBackend.SyntheticInput = false;
            yield break;
        }
        yield return Shot("occluder_selected");

        // the map's the live document; move and resize the box's own object, delete one of the
        // map's model volumes, save, and read back
        var doc = hit.Doc;
        int boxes0 = doc.OccluderBoxes.Count, models0 = doc.OccludeModels.Count;
        // The index is taken before any edit so the saved copy can be found at the same position;
        // a result of -1 is guarded in the read-back.
        int bi = doc.OccluderBoxes.IndexOf(hit.Box);
        // The box is edited through its scene object, not its record; Touch is called after both
        // the position and scale changes.
        cur.Position += new Vector3(2, 0, 0);
        cur.Scale = new Vector3(CarSpotHeight, 1, 1);
        cur.Touch();
        // Expectations come from the untouched record: a box centred at (10, 20, 5) with size (4,
        // 6, 8) should come back at (12, 20, 5) with size (4 × CarSpotHeight, 6, 8).
        Vector3 want = hit.Box.Center + new Vector3(2, 0, 0), wantSize = hit.Box.Size * new Vector3(CarSpotHeight, 1, 1);
        // A model volume is deleted only when the map has one and occObj maps it to a scene object
        // id; that object is selected alone and deleted through the editor.
        if (models0 > 0 && occObj.TryGetValue(doc.OccludeModels[0], out int mapped))
        {
            Selected.Clear(); Selected.Add(mapped); ActiveId = mapped;
            DeleteSelection();
            yield return Frames(3);
        }
        string dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "pm_occl_test");
        if (System.IO.Directory.Exists(dir)) System.IO.Directory.Delete(dir, true);
        SaveMaps(dir);
        string mapPath = System.IO.Path.Combine(dir, "stream", doc.Name + ".ymap");
        Expect(System.IO.File.Exists(mapPath), "map saved: " + mapPath);
        if (System.IO.File.Exists(mapPath))
        {
            var back = MapDocument.LoadFile(mapPath);
            var got = bi >= 0 && bi < back.OccluderBoxes.Count ? back.OccluderBoxes[bi] : null;
            // Vector3.Distance is Euclidean, so 0.3 limits the combined error over all three axes;
            // the box count must also be unchanged.
            bool boxOk = back.OccluderBoxes.Count == boxes0 && got is not null
                && Vector3.Distance(got.Center, want) < 0.3f && Vector3.Distance(got.Size, wantSize) < 0.3f;
            Expect(boxOk, $"read back: {back.OccluderBoxes.Count}/{boxes0} boxes, box {bi} at {got?.Center} (want {want}) size {got?.Size} (want {wantSize}), angle {got?.Angle:0.000} (was {hit.Box.Angle:0.000})");
            // Math.Max keeps the expected count at zero when the map had no model volumes to
            // delete.
            Expect(back.OccludeModels.Count == Math.Max(0, models0 - 1), $"models: {back.OccludeModels.Count} (were {models0}, one deleted)");
        }

        // a new map, one box taken from a selected object (its oriented bounds, centred on it)
        var fresh = MapDocument.New("pm_occl_new");
        mapDocs[fresh.Name] = fresh;
        mapPinned.Add(fresh.Name);
        Scene.Folders.Add(fresh.Name);
        mapActive = fresh.Name;
        // Prim makes a box object at the look point; its mesh is then replaced by Primitives.Box
        // with the given arguments and followed by Touch.
        var box = Prim(CreateKind.Box, new Vector3(200, -880, 30));
        box.Mesh = Primitives.Box(NodeRow, 10, 15, 1, 1, 1, 0);
        box.Touch();
        Selected.Clear(); Selected.Add(box.Id); ActiveId = box.Id;
        OccluderFromSelection();
        yield return Frames(3);
        // The occluder must be centred 7.5 above the object's position, within 0.05 here and
        // within 0.3 after reading the map back.
        Vector3 wantCenter = box.Position + new Vector3(0, 0, 7.5f);
        bool added = fresh.OccluderBoxes.Count == 1 && Vector3.Distance(fresh.OccluderBoxes[0].Center, wantCenter) < 0.05f;
        Expect(added, $"box from selection: {fresh.OccluderBoxes.Count} box, centre {fresh.OccluderBoxes.FirstOrDefault()?.Center} (box at {box.Position}), size {fresh.OccluderBoxes.FirstOrDefault()?.Size}");
        // The helper object leaves the scene before saving, yet the saved map is still expected to
        // hold exactly one box.
        Scene.Objects.Remove(box);
        SaveMaps(dir);
        string newPath = System.IO.Path.Combine(dir, "stream", fresh.Name + ".ymap");
        if (System.IO.File.Exists(newPath))
        {
            var back = MapDocument.LoadFile(newPath);
            var got = back.OccluderBoxes.FirstOrDefault();
            bool ok = back.OccluderBoxes.Count == 1 && got is not null
                && Vector3.Distance(got.Center, wantCenter) < 0.3f && Vector3.Distance(got.Size, new Vector3(18, 9, 13.5f)) < 0.3f;
            Expect(ok, $"new map read back: {back.OccluderBoxes.Count} box at {got?.Center} size {got?.Size}");
        }
        else Expect(false, "new occluder map saved");
        yield return Shot("occluder_after");
        ImGuiBackend.SyntheticInput = false;
        SetMapMode(false);
    }

    /// <summary>
    /// The navmesh layer and the character browser: the game's own peds list, any of them shown,
    /// and the played animation applied on top.
    /// </summary>
    private System.Collections.Generic.IEnumerable<object> CharactersTest(string gtaFolder)
    {
        Fresh();
        SetMapMode(true);
        ClearMapBuild();
        if (game is null)
        {
            Settings.GtaFolder = gtaFolder;
            if (gameTask is null || gameTask.IsCompleted)
                StartGameLoad(gtaFolder);
        }
        yield return Until(() => game is not null || gameError is not null, 400);
        yield return Until(() => world is not null, 600);

        Settings.MapEngine = true;
        var vp = Viewports[ActiveViewport];
        Maximized = true;
        vp.Camera.Ortho = false;
        vp.Shading = ShadingMode.Realistic;
        Hour = 13f;
        GoTo(new Vector3(200, -880, 30));
        vp.Camera.Distance = PlayFallBack;
        vp.Camera.Pitch = 0.8f;
        yield return Until(() => MapEngineReady, 300);

        // the navmesh drawn where navigation was read (at Legion Square)
        ShowNavMesh = true;
        foreach (var _ in Seconds(12)) yield return _;
        Expect(NavMeshPolygonsShown > 0, $"navmesh polygons around Legion Square: {NavMeshPolygonsShown}");
        yield return Shot("navmesh_layer");
        ShowNavMesh = false;

        OpenCharacters();
        yield return Frames(5);
        // CharacterShow's return is only whether the request was taken; the names list, loading
        // flag and image are polled separately below.
        Expect(CharacterShow("s_m_y_cop_01"), "a ped asked: s_m_y_cop_01");
        yield return Until(() => CharacterNames() is not null, 120);
        // The list must be non-null with more than 500 entries, so a null left after a timed-out
        // wait fails too.
        Expect(CharacterNames() is { Count: > 500 }, $"the game's peds listed: {CharacterNames()?.Count}");
        yield return Until(() => !CharacterLoading, 120);
        foreach (var _ in Seconds(2)) yield return _;
        // The ped counts as shown only with no error, after CharacterLoading has cleared and two
        // more seconds have passed.
        Expect(CharacterError is null && CharacterImageShown, "ped shown (" + (CharacterError ?? "no error") + ")");
        yield return Shot("character_cop");

        // its animation packs — and one played
        yield return Until(() => CharacterAnimFiles() is not null, 180);
        var files = CharacterAnimFiles();
        Expect(files is not null && files.Count > 1000, $"animation dictionaries listed: {files?.Count}");
        // The exact dictionary name is matched ignoring case; failing that, the first name
        // containing "smoking" is used, and that Contains test is case-sensitive.
        string? dict = files?.FirstOrDefault(f => f.Equals("amb@world_human_smoking@male@male_a@base", StringComparison.OrdinalIgnoreCase))
                     ?? files?.FirstOrDefault(f => f.Contains("smoking"));
        if (dict is not null)
        {
            yield return Until(() => CharacterClips(dict) is not null, 60);
            var clips = CharacterClips(dict);
            // The message lists at most the first five clip names, joining an empty array when
            // clips is null.
            Expect(clips is { Count: > 0 }, $"{dict}: {clips?.Count} clip(s): {string.Join(", ", clips?.Take(5) ?? Array.Empty<string>())}");
            if (clips is { Count: > 0 })
            {
                Expect(CharacterPlay(dict, clips[0]), "clip played: " + clips[0]);
                // Two shots 1.2 seconds apart are taken while the clip plays, so they capture it
                // at different moments.
                foreach (var _ in Seconds(1.5)) yield return _;
                yield return Shot("character_cop_anim_a");
                foreach (var _ in Seconds(1.2)) yield return _;
                yield return Shot("character_cop_anim_b");
            }
        }
        else Expect(false, "a smoking dictionary found");

        // and an animal
        CharacterShow("a_c_shepherd");
        yield return Until(() => !CharacterLoading, 120);
        foreach (var _ in Seconds(2)) yield return _;
        Expect(CharacterError is null, "animal shown (" + (CharacterError ?? "no error") + ")");
        yield return Shot("character_dog");

        // This check never turned on synthetic input, so only the character panel flag and map
        // mode are undone here.
        charOpen = false;
        SetMapMode(false);
    }
}
