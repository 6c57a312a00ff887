/*
 * Scripted run, driven by whoever enumerates it: each yielded object is a wait, a frame count, a
 * screenshot or a timing step. It clears the scene, loads the game from a folder if none is
 * loaded, and waits for the map index and its level-of-detail objects. It then places the camera
 * at fixed spots and hours and writes notes: load counts, memory, models that failed to read, and
 * why nearby chosen objects are not drawn. It also takes screenshots and times frames with render
 * settings switched off. The steps must run in order: game before map, and worldEnts awaited
 * before it is indexed. Camera settings and changed options are restored between views, and map
 * mode is left at the end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using Microsoft.Win32;
using ImGuiNET;
using SharpDX;
using SharpDX.D3DCompiler;
using SharpDX.Direct3D;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using WelreTo.Core.Gta;
using WelreTo.Core.Gta.Game;
using WelreTo.Core.Gta.Map;
using WelreTo.Core.Gta.Anim;
using WelreTo.Core.IO;
using WelreTo.Core.Mesh;
using WelreTo.Core.Addons;
using Python.Runtime;
using WelreTo.Core.Scenes;
using Vector2 = System.Numerics.Vector2;
using Vector3 = System.Numerics.Vector3;
using Vector4 = System.Numerics.Vector4;

namespace WelreTo.Editor;

public sealed partial class EditorApp : IDisposable, IAddonHost
{
    /// <summary>
    /// Reproduction of what the main window does when it starts on a GTA folder: empty
    /// scene, folder saved, processing near it. ClearMapBuild forgets by-model build
    /// payloads from earlier sessions; without it a leftover can take over the live map.
    /// </summary>
    public IEnumerable<object> FreshAndMap(string gtaFolder)
    {
        Fresh();
        SetMapMode(true);
        ClearMapBuild();
        // A new load starts only when there is no game and no unfinished load task, so a second
        // run reuses a game that is already loaded or loading.
        if (game == null)
        {
            Settings.GtaFolder = gtaFolder;
            if (gameTask == null || gameTask.IsCompleted)
                StartGameLoad(gtaFolder);
        }
        // With a game already present, the condition holds at once and gameTask is never read, so
        // a null task there causes no problem.
        yield return Until(() => game != null || gameTask.IsFaulted, 400);
        // Either the map load has started or maps around the camera are queued to load; the null check
        // on world below catches the case where neither led to a map.
        yield return Until(() => mapLoadTask != null || mapStreamQueue.Count > 0, 600);
        if (world == null)
        {
            // Records a failed check labelled "map index" and leaves map mode before stopping, so
            // the editor is not left in it.
            Expect(false, "map index");
            SetMapMode(false);
            yield break;
        }
        var cam = Viewports[ActiveViewport].Camera;
        cam.Yaw = -0.1f; cam.Pitch = 0.2f; cam.Distance = PlayFallBack;
        var spot = new Vector3(2461f, -706f, 115f);
        cam.Target = spot + cam.Forward * PlayFallBack; // the look target sits as far ahead as the camera stands back
        Hour = 13f;
        // Both the level-of-detail note and the view-ready note measure from this moment, after
        // the camera is placed.
        var tRead = DateTime.Now;
        yield return Until(() => worldEnts != null, 300);
        Note($"level-of-detail world: {worldEnts?.E.Length ?? 0:N0} map objects read in {(DateTime.Now - tRead).TotalSeconds:0} s ({worldEntsStatus})");
        yield return Frames(30);
        // Waits in steps of 15 frames, at most 400 steps, while near models, the map load or
        // textures are still pending.
        for (var i = 0; i < 400 && (NearModelsWaiting() > 0 || mapLoadTask != null || renderer.Textures.Pending > 0); i++) yield return Frames(15);
        Note($"near models waiting: {NearModelsWaiting()}, reads running {archLoading}, textures pending {renderer.Textures.Pending}");
        Note($"view ready in {(DateTime.Now - tRead).TotalSeconds:0} s: {entOf.Count:N0} entities, {worldSel.Count:N0} world objects chosen, {MapVisible:N0} drawn, {MapDrawCalls} draw calls; memory {Environment.WorkingSet / 1048576:N0} MB");
        yield return Shot("look_tataviam_13h");
        // Frame-time samples recorded before the turn are skipped, so the median covers the 60
        // orbit frames. Zero durations are dropped, the rest sorted, and index Count/2 taken: with
        // 60 samples that is the 31st, in seconds times 1000 for ms.
        var nStart = stDts.Count;
        for (var f = 0; f < 60; f++) { cam.Orbit(1, 0); yield return Frames(1); }
        var turnDts = stDts.Skip(nStart).Where(d => d > 0).OrderBy(d => d).ToList();
        Note($"frame median {(turnDts.Count > 0 ? turnDts[turnDts.Count / 2] * 1000f : 0):0.0} ms; {ProfileText(6)}");
        // Shows how many objects were wanted at each detail level 0 to 5 in the last frame.
        Note("drawn by level: " + string.Join(", ", Enumerable.Range(0, 6).Select(L => $"{L}:{frameWantedByLevel[L]}")));
        // Undoes the sixty single-step orbits, so the untinted shot shows the same view as the
        // first shot.
        cam.Orbit(-60, 0);
        renderer.TintPalettes = false;
        yield return Frames(5);
        yield return Shot("look_tataviam_13h_notint");
        renderer.TintPalettes = true;
        // For the three mesh objects nearest the eye, lists each distinct material used by their
        // faces.
        foreach (var t in MapLive().Where(o => IsMeshObj(o)).OrderBy(o => Vector3.Distance(o.Position, cam.Eye)).Take(3))
        {
            Note($"{t.Name}: " + string.Join(" | ", t.Mesh.Faces.Select(f => f.MatId).Distinct().Select(Scene.Material).Select(m => describeMat(m))));
        }
        // For the four nearest terrain objects, counts faces per material id, ignoring faces with
        // a negative id.
        foreach (var t in MapLive().Where(o => TerrainMaterialOf(o) != null).OrderBy(o => Vector3.Distance(o.Position, cam.Eye)).Take(4))
            Note($"terrain {t.Name} ({Vector3.Distance(t.Position, cam.Eye):0} m): " + string.Join(" | ", t.Mesh.Faces.Where(f => f.MatId >= 0)
                .GroupBy(f => f.MatId).Select(g => $"{g.Key}={g.Count()}")));
        var t0 = DateTime.Now;
        // Allows up to 600 steps of 15 frames for model reads and textures before the full-load
        // note.
        for (var i = 0; i < 600 && (archLoading > 0 || renderer.Textures.Pending > 0); i++) yield return Frames(15);
        Note($"every chosen model read {(DateTime.Now - t0).TotalSeconds:0} s later ({archLoading} still reading); memory {Environment.WorkingSet / 1048576:N0} MB");
        // What the passes cost, one at a time against the as-is time.
        var mx = new List<string>();
        foreach (var f in TimeMatrix("as is", mx)) yield return f;
        {
            var sun0 = Settings.SunShadows;
            Settings.SunShadows = false;
            foreach (var f in TimeMatrix("no sun shadows", mx)) yield return f;
            Settings.SunShadows = sun0;
        }
        // The pixel cull and WorldDrawOff are assigned directly rather than saved: afterwards
        // WorldPixCull holds CarSpotHeight and WorldDrawOff is false.
        WorldPixCull = 3f;
        foreach (var f in TimeMatrix("cull under 3 px", mx)) yield return f;
        WorldPixCull = 6f;
        foreach (var f in TimeMatrix("cull under 6 px", mx)) yield return f;
        WorldPixCull = CarSpotHeight;
        WorldDrawOff = true;
        foreach (var f in TimeMatrix("world not drawn", mx)) yield return f;
        WorldDrawOff = false;
        {
            var sky0 = Settings.MapSky; var fog0 = Settings.MapFog;
            Settings.MapSky = false; Settings.MapFog = false;
            foreach (var f in TimeMatrix("no sky, no haze", mx)) yield return f;
            Settings.MapSky = sky0; Settings.MapFog = fog0;
        }
        {
            var o = Settings.MapOcclusion;
            Settings.MapOcclusion = false;
            foreach (var f in TimeMatrix("no occlusion", mx)) yield return f;
            Settings.MapOcclusion = o;
        }
        {
            var b = Settings.MapBloom;
            Settings.MapBloom = false;
            foreach (var f in TimeMatrix("no glow", mx)) yield return f;
            Settings.MapBloom = b;
        }
        {
            var c = Settings.MapClouds;
            Settings.MapClouds = false;
            foreach (var f in TimeMatrix("no clouds", mx)) yield return f;
            Settings.MapClouds = c;
        }
        {
            var w = Settings.MapWater;
            Settings.MapWater = false;
            foreach (var f in TimeMatrix("no water", mx)) yield return f;
            Settings.MapWater = w;
        }
        {
            var plx = renderer.Parallax;
            renderer.Parallax = false;
            foreach (var f in TimeMatrix("no relief", mx)) yield return f;
            renderer.Parallax = plx;
        }
        {
            var hdr = Settings.MapHdr;
            Settings.MapHdr = false;
            foreach (var f in TimeMatrix("no HDR (plain image)", mx)) yield return f;
            Settings.MapHdr = hdr;
        }
        {
            var nr = Settings.MapNrLook;
            Settings.MapNrLook = false;
            foreach (var f in TimeMatrix("old lighting", mx)) yield return f;
            Settings.MapNrLook = nr;
        }
        Note("frame time matrix: " + string.Join("; ", mx));
        // Which models the passes could not read at all, and what one of them contains.
        foreach (var s in archSlots.Values.Where(s => s.Mesh == null && s.State == 3).GroupBy(s => s.Error).OrderByDescending(g => g.Count()).Take(5))
            Note($"not read x{s.Count()}: " + (s.First().Name ?? s.First().Hash.ToString("X8")) + " - " + s.First().Error);
        // One specific model, resolved the way the loader resolves it and read through its
        // container, with everything the reader did to it.
        {
            // If no slot carries this name, the probe step adds nothing.
            var probe = archSlots.Values.FirstOrDefault(s => s.Name == "ch_prop_ch_v_gunrack");
            if (probe != null)
            {
                var asset = game.FindDictionaryOf(probe.Hash);
                if (asset != null)
                {
                    string read;
                    try
                    {
                        // Reads at scale 1 with an auto-smooth angle of 0. An exception becomes
                        // part of the note text, so the three notes below are written either way.
                        var r = ReadGameModel(game, asset, probe.Hash, new ImportOptions { Scale = 1, AutoSmoothAngle = 0 });
                        // Summarises up to 8 detail-level groups as level x count, up to 6
                        // distinct shaders and the first 3 warnings.
                        read = string.Join(", ", r.Meshes.GroupBy(m => m.LodLevel).Take(8).Select(g => $"{g.Key}x{g.Count()}")) +
                               "; materials " + string.Join(",", r.Materials.Select(m => m.Shader).Distinct().Take(6)) +
                               "; warnings " + string.Join(" | ", r.Warnings.Take(3));
                    }
                    catch (Exception ex) { read = "read failed: " + ex.Message; }
                    Note($"asset of {probe.Hash:X8}: {game.AssetOf(probe.Hash):X8}");
                    Note(game.DescribeYdd(asset));
                    Note($"{asset.Path}, asked for {probe.Hash:X8} ({probe.Name}): {read}");
                }
            }
        }
        // Counts chosen objects within 600 m whose model slot failed to load; worldEnts is non-null
        // by this point because it was awaited above.
        var none = worldSel.Count(i => archSlots.TryGetValue(worldEnts!.E[i].Arch, out var sl) && sl.State == ArchState.Failed && Vector3.Distance(worldEnts.E[i].Pos, cam.Eye) <= 600);
        Note($"chosen world objects within 600 m whose model could not be read: {none}");
        yield return Frames(150);
        // Collect, wait for finalizers, then collect again, so objects freed by finalizers are
        // counted too. Sizes are shown in MB by dividing bytes by 1048576.
        var managedBefore = GC.GetTotalMemory(false);
        GC.Collect();
        GC.WaitForPendingFinalizers();
        GC.Collect();
        var managedAfter = GC.GetTotalMemory(true);
        Note($"after a full collection: managed {managedBefore / 1048576:N0} -> {managedAfter / 1048576:N0} MB, process {Environment.WorkingSet / 1048576:N0} MB; models: " +
             $"{archSlots.Values.Count(s => s.Mesh != null):N0} with CPU mesh ({archSlots.Values.Where(s => s.Mesh != null).Sum(s => (long)s.Mesh.Faces.Count):N0} faces), " +
             $"{archSlots.Values.Count(s => s.GpuOnly):N0} GPU only, {archSlots.Values.Count(s => s.State == 3):N0} failed, {archSlots.Count:N0} known; world templates {worldTpl.Count:N0}");
        yield return Frames(10);
        yield return Shot("look_tataviam_13h_full");
        // Why chosen world objects near the eye are not drawn.
        var vp = Viewports[ActiveViewport];
        // Indices held by instance groups are skipped below, together with interior (Mlo) objects
        // and anything beyond 700 m. Only the first Count entries of each group are taken, and
        // negative entries are dropped.
        var instanced = new HashSet<int>(instGroups.Values.SelectMany(g => g.Ents.Take(g.Count)).Where(i => i >= 0));
        var reasons = new Dictionary<string, int>();
        var examples = new List<string>();
        var planes = FrustumPlanes(cam.ViewProj(vp.Aspect));
        foreach (var idx in worldSel)
        {
            var we = worldEnts.E[idx];
            if (instanced.Contains(idx) || we.Mlo || Vector3.Distance(we.Pos, cam.Eye) > 700f) continue;
            string why;
            // Each object gets one reason: no slot, a state other than 2 without a mesh (unless
            // GPU-only), or the result of a sphere test against the view.
            if (!archSlots.TryGetValue(we.Arch, out var slot))
                why = "no slot";
            else if ((slot.State != 2 || slot.Mesh == null) && !slot.GpuOnly)
                why = $"state {slot.State}";
            else
            {
                // Builds a bounding sphere. Example: box (-1,-1,0) to (1,1,4), ScaleXY 2, ScaleZ
                // 1. The local centre (0,0,2) times (2,2,1) is (0,0,2), rotated and then offset by
                // the position. The half diagonal is √24/2 ≈ 2.45, and 2.45 × max(2,1) ≈ 4.9.
                var center = we.Pos + Vector3.Transform((slot.Min + slot.Max) * 0.5f * new Vector3(we.ScaleXY, we.ScaleXY, we.ScaleZ), we.Rot);
                var rad = (slot.Max - slot.Min).Length() * 0.5f * MathF.Max(we.ScaleXY, we.ScaleZ);
                // The sphere counts as in view when no frustum plane puts its centre more than rad
                // on the negative side.
                var inView = planes.All(p => p.X * center.X + p.Y * center.Y + p.Z * center.Z + p.W >= -rad);
                why = inView ? $"in view, r {rad:0}" : "outside the view";
                if (inView && examples.Count < 6)
                {
                    var tpl = worldTpl.TryGetValue(we.Arch, out var tplObj) ? tplObj.Mesh?.Faces.Count.ToString() ?? "null" : "none";
                    examples.Add($"{slot.Name ?? we.Arch.ToString("X8")} L{we.Level} {worldEnts.Ymaps[we.Ymap]} at {Vector3.Distance(we.Pos, cam.Eye):0} m r {rad:0} tpl={tpl} gpuOnly={slot.GpuOnly}");
                }
                // The tally key drops the radius, so in-view objects are counted as one group
                // rather than one per radius.
                if (inView) why = "in view";
            }
            reasons[why] = reasons.GetValueOrDefault(why) + 1;
        }
        Note("chosen within 700 m, not drawn: " + string.Join(", ", reasons.Select(kv => $"{kv.Key} x{kv.Value}")) +
             (examples.Count > 0 ? " | e.g. " + string.Join(" ; ", examples) : ""));
        // Maps near the eye that hold objects but put none into the world.
        var present = new HashSet<int>(worldEnts.E.Select(e => (int)e.Ymap));
        var leftOut = new List<string>();
        foreach (var y in world.Ymaps)
        {
            if (y.Entities == 0 || y.Interior) continue;
            // Clamping gives the point of the map's box nearest the eye, and the test is in X and
            // Y only. Eye (0,0,50) and box (100,0,0) to (200,10,10) give (100,0,10), which is 100
            // m away.
            var closest = Vector3.Clamp(cam.Eye, y.Min, y.Max);
            if (Vector2.Distance(new Vector2(closest.X, closest.Y), new Vector2(cam.Eye.X, cam.Eye.Y)) > 500f) continue;
            var yi = worldEnts.YmapIndex(y.Name);
            // yi < 0 means worldEnts does not know the map name at all; otherwise the map is known
            // but placed no object.
            if (yi < 0 || !present.Contains(yi))
                leftOut.Add($"{y.Name} (flags {y.Flags}, {y.Entities} objects, levels {string.Join("/", y.Levels)})");
        }
        Note($"maps within 500 m left out: {leftOut.Count}: " + string.Join(", ", leftOut.Take(25)));
        // Picks the map at five fixed positions and notes the entity named by lastPickEnt with the
        // hit point, or "nothing".
        foreach (var at in new[] { new Vector2(2595f, 160f), new Vector2(2427f, 278f), new Vector2(2562f, 227f), new Vector2(2300f, 200f), new Vector2(2700f, 300f) })
        {
            var hit = GpuPickMap(vp, at, null);
            var what = hit.HasValue
                ? EntName(lastPickEnt) + $" hit {hit.Value.Point.X:0},{hit.Value.Point.Y:0},{hit.Value.Point.Z:0}"
                : "nothing";
            Note($"under {at.X:0},{at.Y:0}: {what}");
        }
        var view = Viewports[ActiveViewport];
        var savedTarget = cam.Target;
        var savedDistance = cam.Distance;
        var savedPitch = cam.Pitch;
        // Picks at the horizontal centre, 62% down the view, to find ground ahead of the camera.
        var ground = GpuPickMap(view, new Vector2(view.X + view.W * 0.5f, view.Y + view.H * 0.62f), null);
        var k = Scene.Materials.Count(m => m.HeightTexture != null);
        if (ground.HasValue)
        {
            // Moves in to 7 units from the ground point and waits up to 120 steps for reads and
            // textures. It then shoots the same view with parallax on and off.
            cam.Target = ground.Value.Point; cam.Distance = 7f; cam.Pitch = PlayStepUp;
            for (var i = 0; i < 120 && (archLoading > 0 || renderer.Textures.Pending > 0); i++) yield return Frames(15);
            yield return Frames(20);
            yield return Shot("look_ground_relief");
            renderer.Parallax = false;
            yield return Frames(5);
            yield return Shot("look_ground_flat");
            renderer.Parallax = true;
        }
        Note($"parallax: {k} materials with a height map known, ground under the view at {ground?.Point.ToString() ?? "-"}");
        // Puts back the camera saved before the close-up, whether or not ground was found.
        cam.Target = savedTarget; cam.Distance = savedDistance; cam.Pitch = savedPitch;
        yield return Frames(10);
        Hour = 19.5f;
        yield return Frames(10);
        yield return Shot("look_tataviam_19h30");
        Hour = 0f;
        yield return Frames(10);
        // Waits up to 120 steps only while a lights task exists and is unfinished.
        for (var wtd = 0; wtd < 120 && lightsTask != null && !lightsTask.IsCompleted; wtd++) yield return Frames(15);
        yield return Frames(5);
        Note($"night lights: {DistantLightCount:N0} distant lights");
        yield return Shot("look_tataviam_0h");
        // Saves the camera again, now with yaw, because the city view and the street view change
        // all four values.
        savedTarget = cam.Target; savedDistance = cam.Distance; savedPitch = cam.Pitch; var savedYaw = cam.Yaw;
        cam.Target = new Vector3(100, -600, 0); cam.Distance = 2200; cam.Pitch = 0.35f; cam.Yaw = 1.2f;
        yield return Frames(30);
        for (var wtd = 0; wtd < 120 && archLoading > 0; wtd++) yield return Frames(15);
        yield return Frames(10);
        yield return Shot("look_city_night");
        // The street-lamp views and timings run only when MapNrLookOn and the HDR light are both
        // on.
        if (MapNrLookOn && mapLight.IsHdr)
        {
            cam.Target = new Vector3(200, -870, 31); cam.Distance = 28; cam.Pitch = 0.22f; cam.Yaw = 2.4f;
            yield return Frames(30);
            for (var wtd = 0; wtd < 160 && (archLoading > 0 || renderer.Textures.Pending > 0); wtd++) yield return Frames(15);
            yield return Frames(20);
            // near is null unless the lights task finished successfully; the note then shows 0
            // detailed lamps.
            var near = lightsTask is { IsCompletedSuccessfully: true } ? lightsTask.Result : null;
            // The check passes only when more than 1000 lamps light the surfaces.
            Expect(lampsR is { Count: > 1000 },
                $"night lamps: {lampsR?.Count ?? 0:N0} lamps light the surfaces ({near?.Detailed ?? 0:N0} with their reach, cone and hours from the lodlights)");
            yield return Shot("look_street_night_lamps");
            var mtx = new List<string>();
            foreach (var f in TimeMatrix("lamps on", mtx)) yield return f;
            {
                var lamp0 = Settings.MapLampLight;
                // Lamp light is a number here, so it is switched off by setting it to 0 and
                // restored from the saved value.
                Settings.MapLampLight = 0f;
                foreach (var f in TimeMatrix("lamps off", mtx)) yield return f;
                yield return Shot("look_street_night_nolamps");
                Settings.MapLampLight = lamp0;
            }
            {
                var neon0 = Settings.MapNightLights;
                Settings.MapNightLights = false;
                foreach (var f in TimeMatrix("no night lights at all", mtx)) yield return f;
                Settings.MapNightLights = neon0;
            }
            Note("night frame time: " + string.Join("; ", mtx));
        }
        // Restores the camera saved before the city view, then returns to midday before framing
        // the bridge.
        cam.Target = savedTarget; cam.Distance = savedDistance; cam.Pitch = savedPitch; cam.Yaw = savedYaw;
        Hour = 13f;
        cam.Yaw = 2.3f; cam.Pitch = 0.25f; cam.Distance = PlayFallBack;
        var bridge = new Vector3(-1780f, -1150f, 45f);
        cam.Target = bridge + cam.Forward * PlayFallBack;
        yield return Frames(30);
        // Also waits until a water map exists, up to 240 steps, so the water count in the note is
        // filled.
        for (var f = 0; f < 240 && (archLoading > 0 || renderer.Textures.Pending > 0 || waterMap == null); f++) yield return Frames(15);
        yield return Frames(20);
        Note($"water: {WaterQuads:N0} surfaces from water.xml");
        yield return Shot("look_delperro_water");
        Expect(true, "look pictures taken");
        // Map mode is left only at the end; the early stop at the map-index failure leaves it
        // separately.
        SetMapMode(false);
    }
}
