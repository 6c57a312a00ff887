/*
 * Runs an external map engine that draws the game world in the viewport in place of the editor's
 * own map objects, and handles clicks into that picture, car-spot picking and opening interiors
 * (MLOs) as editable scene objects. MapEngineUpdate decides whether the engine is on, creates it
 * for the game folder, sends it the set of maps to hide and updates it with a frame built from the
 * active viewport. MapEngineDraw only draws after that update has set mapEngineFrameSet.
 * EditInterior loads an interior's .ytyp and spawns its entities, AutoInteriors opens and closes
 * interiors near the map focus, and SyncInteriorHidden keeps their hidden flags in step.
 */
using System.Diagnostics;
using System.Numerics;
using Landenor.MapEngine;
using ImGuiNET;
using WelreTo.Core.Addons;
using WelreTo.Core.Gta.Game;
using WelreTo.Core.Gta.Look;
using WelreTo.Core.Gta.Map;
using WelreTo.Core.Scenes;
using WelreTo.Rendering;

namespace WelreTo.Editor;

public sealed partial class EditorApp : IDisposable, IAddonHost
{
    /// <summary>Hide every map object and show the engine's own picture in
    /// the viewport.</summary>
    internal bool MapEngineOn => MapMode && Settings.MapEngine && !mapEngineFailed
     && gpu.FeatureLevel11 && MapNrLookOn && Settings.MapHdr
     // never during a play session
     && !PlayOn;
    /// <summary>
    /// Ignores mode and settings: only an earlier failure or a GPU without feature level 11 rules
    /// the engine out.
    /// </summary>
    internal bool MapEngineAvailable => !mapEngineFailed && gpu.FeatureLevel11;
    internal bool MapEngineReady => mapEngine != null && mapEngine.HasMap;
    /// <summary>
    /// The engine's error, when set, is shown instead of its normal status.
    /// </summary>
    internal string MapEngineStatus =>
        mapEngine == null ? "not started" : mapEngine.Error ?? mapEngine.Status;
    internal long MapEngineGpuBytes => mapEngine?.GpuBytes ?? 0L;

    /// <summary>The game's own camera, picture size and time for one
    /// viewport.</summary>
    MapEngineFrame EngineFrame(Viewport vp, Matrix4x4 viewProj)
    {
        var c = vp.Camera;
        // The editor camera's yaw is turned by pi and its pitch negated for the engine. The near
        // plane is held at 0.05 or more, shadow distance at 50 or more, anisotropy at 1 or more,
        // and the shadow size is fixed at 4096.
        return new MapEngineFrame
        {
            Eye = c.Eye,
            Yaw = c.Yaw - (float)Math.PI,
            Pitch = -c.Pitch,
            FieldOfView = c.Fov,
            NearPlane = Math.Max(c.Near, 0.05f),
            AspectRatio = vp.Aspect,
            ViewProjection = viewProj,
            Hour = Hour,
            FogDistance = mapLight.FogDistance,
            ViewDistance = Settings.MapViewDistance,
            ShadowDistance = Math.Max(50f, Settings.MapShadowDistance),
            Hdr = Settings.MapHdr,
            PhysicalSky = Settings.MapPhysicalSky,
            Shadows = Settings.SunShadows,
            SurfaceDetail = renderer.Parallax,
            Weather = Settings.MapWeather,
            Anisotropy = Math.Max(1, Settings.Anisotropy),
            ShadowSize = 4096
        };
    }

    void MapEngineUpdate()
    {
        // Cleared first, so a return or exception below leaves MapEngineDraw refusing to draw.
        mapEngineFrameSet = false;
        // Editor map objects are hidden exactly while the engine is meant to draw; the catch below
        // turns them back on if the engine fails.
        WorldDrawOff = MapEngineOn;
        if (!MapEngineOn)
        {
            // While off, an engine that was used keeps getting Update calls with false, but only
            // once 20 seconds have passed since it was last on. After more than 120 such calls
            // engineHolds drops and the calls stop.
            if (mapEngine != null && engineHolds && ImGui.GetTime() - engineLastOn > 20d)
            {
                try { mapEngine.Update(ref mapEngineFrame, false); } catch { }
                if (++engineIdleFrames > 120) { engineHolds = false; engineIdleFrames = 0; }
            }
            engineWasOn = false;
            return;
        }
        // On the first update after switching on, unmodified game-sourced map documents are
        // unloaded unless they are changed, active or pinned.
        if (!engineWasOn)
        {
            engineWasOn = true;
            try
            {
                var changed = ChangedMapDocs();
                var unused = mapDocs.Values.Where(d => d.FromGame && !d.Modified && !changed.Contains(d.Name)
                    && d.Name != mapActive && !mapPinned.Contains(d.Name)).ToList();
                if (unused.Count > 0) UnloadMapDocs(unused);
            }
            catch { }
        }
        // Restarts the 20-second wait and the idle count used by the off branch.
        engineLastOn = ImGui.GetTime();
        engineHolds = true;
        engineIdleFrames = 0;
        try
        {
            string folder = Settings.GtaFolder;
            // Without an existing game folder nothing is updated, so nothing is drawn this time.
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) return;
            // The engine is rebuilt when there is none or the game folder setting has changed; the
            // character viewer and the old engine are disposed first.
            if (mapEngine == null || mapEngineFolder != folder)
            {
                try { charViewer?.Dispose(); } catch { }
                charViewer = null;
                mapEngine?.Dispose();
                // The engine's status lines follow NodeRunner's language, French unless set.
                NodeRunner.Editor.Localization.Loc.Current = NodeRunner.Editor.Localization.Language.English;
                mapEngine = new MapEngineHost(gpu.Device.NativePointer, gpu.Context.NativePointer);
                mapEngineFolder = folder;
                // The enhanced edition is detected only by this executable being in the folder.
                bool enhanced = File.Exists(Path.Combine(folder, "GTA5_Enhanced.exe"));
                mapEngine.LoadGame(folder, enhanced, true);
            }
            // The hidden set is resent only when the document count, the engine's HasMap or the
            // presence of a world changes. Names are not compared, only the count.
            if (mapDocs.Count != engineHiddenCount || mapEngine.HasMap != engineHiddenReady || (world != null) != engineHiddenWorld)
            {
                engineHiddenCount = mapDocs.Count;
                engineHiddenReady = mapEngine.HasMap;
                engineHiddenWorld = world != null;
                // Every open map document is hidden by its name hash, so the engine does not draw
                // what the editor shows. Maps that ScriptedMaps reports as never in free roam are
                // also hidden.
                var hidden = mapDocs.Keys.Select(k => MapDocument.Hash(k)).ToHashSet();
                if (world != null)
                    foreach (var ym in world.Ymaps)
                        if (ScriptedMaps.NeverInFreeRoam(ym.Name)) hidden.Add(MapDocument.Hash(ym.Name));
                mapEngine.SetHiddenMaps(hidden);
            }
            var vp = Viewports[ActiveViewport];
            // Wireframe-only viewports skip the engine update, so mapEngineFrameSet stays false
            // and nothing is drawn.
            if (wireOnlyView(vp)) return;
            // Built from the active viewport only; MapEngineDraw later puts in each viewport's own
            // view-projection and eye.
            mapEngineFrame = EngineFrame(vp, vp.Camera.ViewProj(vp.Aspect));
            long started = Stopwatch.GetTimestamp();
            mapEngine.Update(ref mapEngineFrame, true);
            Slow("map engine: streaming + shadows", started, 40d);
            mapEngineFrameSet = true;
        }
        catch (Exception ex)
        {
            // Any exception turns the engine off for as long as mapEngineFailed is set and gives
            // the viewport back to the editor's own map drawing.
            mapEngineFailed = true;
            MapEngineError = ex.ToString();
            SetStatus("Map engine off: " + ex.Message);
            WorldDrawOff = false;
        }
    }

    /// <summary>
    /// Forgetting the folder makes the next update create a new engine. A count of -1 never
    /// matches, so the hidden set is resent.
    /// </summary>
    internal void MapEngineClose()
    {
        try { charViewer?.Dispose(); } catch { }
        charViewer = null;
        try { mapEngine?.Dispose(); } catch { }
        mapEngine = null;
        mapEngineFolder = null;
        engineHiddenCount = -1;
        mapEngineFrameSet = false;
    }

    static bool wireOnlyView(Viewport vp) => vp.WireframeOnly;

    bool MapEngineClick(Viewport hv, Vector2 mouse)
    {
        if (!MapEngineOn || mapEngine == null || world == null) return false;
        try
        {
            // Mouse position in viewport pixels; clicks outside the viewport are not handled.
            int x = (int)(mouse.X - hv.X), y = (int)(mouse.Y - hv.Y);
            if (x < 0 || y < 0 || x >= hv.W || y >= hv.H) return false;
            var pick = mapEngine.Pick(hv.Camera.ViewProj(hv.Aspect), (int)hv.W, (int)hv.H, x, y);
            // The back buffer is rebound after every pick, before any result check.
            gpu.BindBackBuffer();
            // Anything that is not a tuple, or a negative index, means no map entity was hit.
            if (pick is not (uint docHash, int index, uint model, Vector3 at) || index < 0) return false;
            // The owning map is found by hashing each world map's name and comparing it with the
            // hash the engine returned.
            var owner = world.Ymaps.FirstOrDefault(m => MapDocument.Hash(m.Name) == docHash);
            if (owner is null) return false;
            MapEngineLastPick = $"{owner.Name} #{index} model {model:X8} at {at}";
            // An open document is selected at once. Otherwise the selection waits in
            // pendingWorldSelect while the map is queued once for loading.
            if (mapDocs.TryGetValue(owner.Name, out var ownerDoc)) { SelectMapEntity(ownerDoc, index); return true; }
            pendingWorldSelect = (owner.Name, index);
            if (!mapLoadQueue.Contains(owner)) mapLoadQueue.Enqueue(owner);
            SetStatus("Opening " + owner.Name + " for editing...");
            return true;
        }
        catch (Exception ex)
        {
            MapEngineError = ex.ToString();
            return false;
        }
    }

    bool MapEngineDraw(Viewport vp, Matrix4x4 viewProj, Action afterSolid)
    {
        // Draws only when this round's update has set up a frame.
        if (!MapEngineOn || mapEngine == null || !mapEngineFrameSet) return false;
        try
        {
            var frame = mapEngineFrame;
            // The active viewport's frame is used with this viewport's view-projection and eye.
            frame.ViewProjection = viewProj;
            frame.Eye = vp.Camera.Eye;
            mapEngine.Draw(ref frame, afterSolid);
            return true;
        }
        catch (Exception ex)
        {
            mapEngineFailed = true;
            MapEngineError = ex.ToString();
            SetStatus("Map engine off: " + ex.Message);
            // Same shutdown as a failed update: the engine stays off and editor map drawing
            // returns.
            WorldDrawOff = false;
            return false;
        }
    }

    bool CarSpotLayerClick(Viewport hv, Vector2 mouse)
    {
        if (!MapMode || !ShowCarSpots || carSpotLayer.Count == 0 || world == null) return false;
        var local = hv.Local(mouse);
        var ray = hv.Camera.ScreenRay(local.X, local.Y, hv.W, hv.H);
        float best = float.MaxValue; int hit = -1;
        for (int i = 0; i < carSpotLayer.Count; i++)
        {
            var cg = carSpotLayer[i];
            // the box is the spot's footprint, in the spot's own space
            var rot = Quaternion.Conjugate(Quaternion.CreateFromAxisAngle(Vector3.UnitZ, cg.Heading));
            var o = Vector3.Transform(ray.Origin - cg.Pos, rot);
            var d = Vector3.Transform(ray.Direction, rot);
            // Half extents are Head/2 and Tail/2, each at least 0.25, and a fixed 0.75 high. Head
            // 4 and Tail 2 give a box from -2 to 2 by -1 to 1.
            var he = new Vector3(Math.Max(0.5f, cg.Head) / 2, Math.Max(0.5f, cg.Tail) / 2, 0.75f);
            // Lowering the ray origin by the half height puts the box from the spot's position up
            // to 1.5 above it.
            o.Z -= he.Z;
            if (RayBox(o, d, -he, he, out float t) && t < best) { best = t; hit = i; }
        }
        if (hit < 0) return false;
        // a streamed map document in front of the spot keeps the click
        if (MapPick(hv, mouse, -1, out var mapHit, out _) && Vector3.Distance(ray.Origin, mapHit) + 0.5f < best) return false;
        var spotHit = carSpotLayer[hit];
        var owner = world.Ymaps.FirstOrDefault(m => MapDocument.Hash(m.Name) == spotHit.Doc);
        if (owner is null) return false;
        if (mapDocs.TryGetValue(owner.Name, out var ownerDoc)) SelectCarSpot(ownerDoc, spotHit.Index);
        else
        {
            // the bay's document is not open yet: pin it, open it, and
            // select the spot once it has arrived
            pendingCarSpot = (owner.Name, spotHit.Index);
            // Pinning keeps the document from being unloaded when the engine switches on, since
            // pinned documents are skipped there.
            mapPinned.Add(owner.Name);
            if (!mapLoadQueue.Contains(owner)) mapLoadQueue.Enqueue(owner);
            SetStatus("Opening " + owner.Name + " for editing...");
        }
        return true;
    }

    /// <summary>Select a car spot of a loaded map: its spot instance is
    /// spawned if needed and selected; its move and turn use the gizmo,
    /// its settings are in the MAP panel.</summary>
    void SelectCarSpot(MapDocument doc, int index)
    {
        // The document is pinned even when the index is out of range.
        mapPinned.Add(doc.Name);
        if (index < 0 || index >= doc.CarGens.Count) return;
        // An already spawned spot object is reused through genObj; otherwise one is spawned.
        if (!genObj.TryGetValue(doc.CarGens[index], out int id))
            id = SpawnCarSpot(doc, doc.CarGens[index]).Id;
        Selected.Clear(); Selected.Add(id); ActiveId = id; SelectionChanged();
        SetStatus("Car spot of " + doc.Name + " selected: move / turn it with the gizmo, settings in the MAP panel.");
    }

    /// <summary>Picks up a pending car-spot selection once its bay's
    /// document has arrived.</summary>
    void PumpPendingCarSpot()
    {
        // The pending request is cleared before selecting, so it runs once.
        if (pendingCarSpot is (string Doc, int Index) ps
            && mapDocs.TryGetValue(ps.Doc, out var doc)) { pendingCarSpot = null; SelectCarSpot(doc, ps.Index); }
    }

    /// <summary>Slab test against an axis-aligned box, both in box space.</summary>
    static bool RayBox(Vector3 o, Vector3 d, Vector3 mn, Vector3 mx, out float t)
    {
        // t0 starts at 0, so boxes wholly behind the origin miss and an origin inside the box
        // gives t = 0. For example, o = (0,0,-5), d = (0,0,1) and a box from -1 to 1 give entry 4
        // and exit 6, so t = 4.
        float t0 = 0f, t1 = float.MaxValue;
        for (int i = 0; i < 3; i++)
        {
            float og = i == 0 ? o.X : i == 1 ? o.Y : o.Z;
            float dr = i == 0 ? d.X : i == 1 ? d.Y : d.Z;
            float lo = i == 0 ? mn.X : i == 1 ? mn.Y : mn.Z;
            float hi = i == 0 ? mx.X : i == 1 ? mx.Y : mx.Z;
            // A ray parallel to a pair of slabs hits only if its origin lies between them.
            if (Math.Abs(dr) < 1e-9f) { if (og < lo || og > hi) { t = 0; return false; } }
            else
            {
                float a = (lo - og) / dr, b = (hi - og) / dr;
                if (a > b) (a, b) = (b, a);
                t0 = Math.Max(t0, a); t1 = Math.Min(t1, b);
                if (t0 > t1) { t = 0; return false; }
            }
        }
        t = t0; return true;
    }

    /// <summary>
    /// Mirrors each interior instance's hidden flag onto all its spawned objects, only when it has
    /// changed. A missing instance counts as not hidden.
    /// </summary>
    void SyncInteriorHidden()
    {
        foreach (var oi in interiors.Values)
        {
            var inst = Scene.Find(oi.InstanceId);
            bool hidden = inst != null && inst.Hidden;
            if (hidden == oi.Hidden) continue;
            oi.Hidden = hidden;
            foreach (int id in oi.ObjOf.Values)
                if (Scene.Find(id) is { } o) o.Hidden = hidden;
        }
    }

    void AutoInteriors()
    {
        // Runs at most once per second and only with game files loaded.
        if (ImGui.GetTime() - interiorAutoTime < 1d || game == null) return;
        interiorAutoTime = ImGui.GetTime();
        var focus = MapFocus();
        foreach (var oi in interiors.Values.Where(i => i.Auto).ToList())
        {
            // Closing uses 1.5 times the opening radius, so an interior near the edge is not
            // opened and closed over and over. It is closed only if unmodified, not hidden, with
            // no hidden objects, and SyncInterior returns false.
            bool gone = Scene.Find(oi.InstanceId) == null || !MapShowInteriors
                || Vector2.Distance(new Vector2(oi.Pos.X, oi.Pos.Y), new Vector2(focus.X, focus.Y)) > MapInteriorRadius * 1.5f;
            if (gone && !oi.Doc.Modified && !oi.Hidden
                && !oi.ObjOf.Values.Any(id => Scene.Find(id) is { } o && o.Hidden)
                && !SyncInterior(oi, false))
                CloseInterior(oi);
        }
        if (!MapShowInteriors || !HdStreamingNow) return;
        int opened = 0;
        // Candidates are MLO entities within MapInteriorRadius of the focus, measured in the
        // horizontal plane.
        var near = entOf.Where(kv => kv.Value.Item2.IsMlo
            && Vector2.Distance(new Vector2(kv.Value.Item2.Position.X, kv.Value.Item2.Position.Y), new Vector2(focus.X, focus.Y)) <= MapInteriorRadius).ToList();
        foreach (var (id, (doc, e)) in near)
        {
            if (interiorFailed.Contains(e.ArchetypeHash)) continue;
            // Among MLO entities less than 4 apart, the one whose document name has the larger bhg
            // value wins.
            if (near.Any(o => o.Key != id && Vector3.Distance(o.Value.Item2.Position, e.Position) < 4f
                && bhg(o.Value.Item1.Name) > bhg(doc.Name))) continue;
            if (interiors.Values.Any(i => i.InstanceId == id)) continue;
            var inst = Scene.Find(id);
            if (inst == null) continue;
            // EditInterior changes the active interior and the status line. Both are restored so
            // automatic opening changes neither.
            string keepActive = interiorActive;
            string keepStatus = status;
            if (EditInterior(inst))
            {
                interiors.Values.First(i => i.InstanceId == id).Auto = true;
                interiorActive = keepActive;
            }
            else interiorFailed.Add(e.ArchetypeHash);
            status = keepStatus;
            // At most two interiors are opened per call.
            if (++opened >= 2) return;
        }
    }

    /// <summary>
    /// View-only means opened automatically, unmodified, not active, and with none of its objects
    /// selected.
    /// </summary>
    bool IsViewOnlyInterior(string folder) =>
        interiors.TryGetValue(folder ?? "", out var oi) && oi.Auto && !oi.Doc.Modified && interiorActive != folder
        && !Selected.Any(id => intEntOf.TryGetValue(id, out var ie) && ie.Item1 == oi);

    public bool EditInterior(SceneObject inst)
    {
        if (inst == null || !entOf.TryGetValue(inst.Id, out var owner) || !owner.Item2.IsMlo)
        {
            SetStatus("Select an interior (MLO) of a loaded map first.");
            return false;
        }
        var open = interiors.Values.FirstOrDefault(i => i.InstanceId == inst.Id);
        // An interior already open for this instance is only made active.
        if (open != null) { interiorActive = open.Folder; return true; }
        var ent = owner.Item2;
        byte[]? data;
        string name;
        string? file = null;
        // An interior file from the streamed resource is used before the game files; file stays
        // null when the game files are read and becomes FilePath.
        if (stream != null && stream.Interiors.TryGetValue(ent.ArchetypeHash, out file))
        {
            try
            {
                data = File.ReadAllBytes(file);
                name = Path.GetFileNameWithoutExtension(file);
            }
            catch (Exception ex) { SetStatus("Interior not readable: " + ex.Message); return false; }
        }
        else
        {
            if (game == null)
            {
                SetStatus("Load the game files first (the interior is read from them).");
                return false;
            }
            try { data = game.InteriorTypeFile(ent.ArchetypeHash, out name); }
            catch (Exception ex) { SetStatus("Interior not readable: " + ex.Message); return false; }
        }
        if (data == null)
        {
            SetStatus("The interior " + ent.DisplayName + " is not in the game files (.ytyp not found).");
            return false;
        }
        MloDocument doc;
        try { doc = MloDocument.Load(data, name + ".ytyp", ent.ArchetypeHash, StreamName); }
        catch (Exception ex) { SetStatus("Interior not readable: " + ex.Message); return false; }
        // Without a name in the .ytyp, the entity's archetype name is used, then the file name.
        if (string.IsNullOrEmpty(doc.ArchetypeName)) doc.ArchetypeName = ent.Archetype ?? name;
        // The folder name is also the interiors key, so an interior with the same archetype name
        // replaces the entry.
        string folder = "interior " + doc.ArchetypeName;
        var oi = new OpenInterior
        {
            Doc = doc,
            InstanceId = inst.Id,
            Pos = ent.Position,
            Rot = Quaternion.Normalize(ent.Rotation),
            Folder = folder,
            Hidden = inst.Hidden,
            FilePath = file
        };
        interiors[folder] = oi;
        if (!Scene.Folders.Contains(folder)) Scene.Folders.Add(folder);
        foreach (var me in doc.Entities) SpawnInteriorEntity(oi, me);
        interiorActive = folder;
        SetStatus($"Interior {doc.ArchetypeName ?? name}: {doc.Entities.Count} objects in {doc.Rooms.Count - 1} room(s). Save the map resource to write its .ytyp.");
        return true;
    }

    SceneObject SpawnInteriorEntity(OpenInterior oi, MloEntity e)
    {
        // Each entity's local placement is turned into world space. With the interior at (100,0,0)
        // turned 90° about Z, a local position of (1,0,0) ends at (100,1,0). Rotations are
        // combined as interior times entity.
        var slot = Slot(e.ArchetypeHash, e.Archetype);
        var o = new SceneObject
        {
            Id = Scene.NextObjectId++,
            Name = e.DisplayName,
            Mesh = slot.Mesh ?? Placeholder(slot),
            Position = oi.Pos + Vector3.Transform(e.Position, oi.Rot),
            Rotation = Quaternion.Normalize(oi.Rot * e.Rotation),
            Scale = new Vector3(e.Scale.X, e.Scale.X, e.Scale.Z),
            Folder = oi.Folder,
            InstanceKey = "map:" + e.ArchetypeHash.ToString("X8"),
            WireColour = new Vector3(0.55f, 0.85f, 1f)
        };
        o.Gta.MapArchetype = e.Archetype ?? e.ArchetypeHash.ToString("X8");
        o.Gta.Role = GtaRole.InteriorEntity;
        o.Hidden = oi.Hidden;
        Scene.Objects.Add(o);
        // Three links are kept: object id to interior and entity, entity to object id, and the
        // transform the object was spawned with.
        intEntOf[o.Id] = (oi, e);
        oi.ObjOf[e] = o.Id;
        oi.Placed[o.Id] = (o.Position, o.Rotation, o.Scale);
        return o;
    }
}
