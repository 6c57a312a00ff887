/*
 * Streams world map documents around the camera in map mode. Each frame MapFrame starts one
 * background build of the world index, runs at most one map load at a time, trims caches and,
 * about every half second when the camera is not moving fast, refills the stream queue and unloads
 * far maps that have no edits. SpawnEntity turns a loaded document into scene objects tracked both
 * ways: entOf maps an object id to its document and entity, and objOf maps an entity back to its
 * id. Every unload path clears both of these together with the selection, the folder and the pin
 * set. Archetype meshes come from shared slots keyed by hash, and fall back to a project model or
 * a box placeholder.
 */
using System.Numerics;
using System.Text.Json;
using ImGuiNET;
using WelreTo.Core.Addons;
using WelreTo.Core.Gta;
using WelreTo.Core.Gta.Game;
using WelreTo.Core.Gta.Map;
using WelreTo.Core.Mesh;
using WelreTo.Core.Scenes;
using WelreTo.Rendering;

namespace WelreTo.Editor;

public sealed partial class EditorApp : IDisposable, IAddonHost
{
    /// <summary>Per-frame map work: camera planes, the world index, loads, streaming and culling. Outside map mode only reverse depth is set.</summary>
    private void MapFrame()
    {
        // Reverse depth is set on every viewport each frame, before the map-mode check.
        foreach (Viewport v in Viewports)
            v.Camera.ReverseZ = true;

        if (!MapMode)
            return;
        foreach (Viewport v in Viewports)
        {
            // The near plane follows the orbit distance: a distance of 100 gives 0.2, and a
            // distance of 10000 clamps to 4. Keeping it proportional preserves depth precision
            // with a far plane of 16000.
            v.Camera.Far = 16000; v.Camera.Near = Math.Clamp(v.Camera.Distance * 0.002f, 0.05f, 4.0f);
        }

        // The index build starts only once, because worldTask stays set after it finishes. The
        // worker thread writes the status and progress text through the callback.
        if (game is not null && world is null && worldTask is null)
        {
            GameFiles g = game;
            worldTask = Task.Run(() =>
            {
                try { world = MapWorldIndex.Build(g, Path.Combine(MapCacheDir, "ymap_index.json"), (s, p) => { worldStatus = s; worldProgress = p; }); }
                catch (Exception ex) { worldStatus = "Map index failed: " + ex.Message; }
            });
        }

        PumpMapLoad();
        Prof("map load");
        PumpWorldEntities();
        TrimWorldModels();
        renderer.Textures.Trim(MapTextureBudget());
        // With the LOD tree setting off, the backdrop is pumped. With it on and LodTreeOn, any
        // backdrop still loading is cancelled and the existing backdrop is cleared.
        if (!Settings.MapLodTree) PumpBackdrop();
        else if (LodTreeOn && backdrop.Count > 0) { backdropCancel?.Cancel(); ClearBackdrop(); }
        Prof("map far");
        PumpArchetypes();
        Prof("map models");

        Vector3 eye = Viewports[ActiveViewport].Camera.Eye;
        double now = ImGui.GetTime();
        // The eye is sampled only after more than 50 ms have passed, so the speed estimate below
        // is not taken from single short frames.
        float dt = (float)(now - mapEyeTime);
        if (dt > 0.05f)
        {
            // A speed above 12 units per second pauses streaming for 0.7 s; for example, 5 units
            // in 0.1 s is 50 units per second. A gap of a second or more, such as after a stall,
            // is not counted as flying.
            if (dt < 1f && Vector3.Distance(eye, mapEyePrev) / dt > 12f)
                mapFlyingUntil = now + 0.7;   // fast camera: let entities settle before streaming
            mapEyePrev = eye;
            mapEyeTime = now;
        }
        // Streaming runs at most every 0.5 s, and only when map streaming is on, the engine mode
        // is off, the index exists and the flying pause has ended.
        if (MapStream && !MapEngineOn && world is not null && now > mapFlyingUntil && now - mapLastStream > 0.5)
        {
            mapLastStream = now;
            StreamWorld(HdStreamingNow);
        }

        WorldSelectAfterLoad();
        PumpPendingCarSpot();
        PumpPendingOccluder();
        PinPickedMaps();
        AutoInteriors();
        Prof("map stream");

        // Culling runs every 15th frame. MapLive reruns it sooner when the object list or the
        // selection count changes.
        if (++mapCullTick % 15 == 0) UpdateMapCull();
    }

    /// <summary>A map shown only because it is near - not pinned by editing, not the entered map.</summary>
    private bool IsViewOnlyMap(string? folder) =>
        folder is not null
        && mapDocs.TryGetValue(folder, out MapDocument? d) && !mapPinned.Contains(folder) && folder != mapActive && !d.Modified && d.FromGame;
    /// <summary>A map object you pick is something you are editing, so its map stays put.</summary>
    private void PinPickedMaps()
    {
        // Selections of more than 200 objects pin nothing, so a large selection does not keep many
        // maps loaded.
        if (Selected.Count == 0 || Selected.Count > 200)
            return;
        foreach (int id in Selected)
        {
            // A pinned map is left out of stream unloading and is not queued for streaming.
            if (entOf.TryGetValue(id, out var e) && !mapPinned.Contains(e.Doc.Name))
            {
                mapPinned.Add(e.Doc.Name);
                SetStatus($"{e.Doc.Name} opened for editing ({e.Doc.Entities.Count} objects).");
            }
            // An interior picked in the 3D view opens for editing.
            if (intEntOf.TryGetValue(id, out var ie) && ie.Int.Auto)
            {
                ie.Int.Auto = false;
                SetStatus("Interior " + ie.Int.Doc.ArchetypeName + " opened for editing.");
            }
        }
    }
    private Vector3 MapFocus() => Viewports[ActiveViewport].Camera.Target;
    /// <summary>
    /// HD streaming needs level 0 or level 5 visible and the camera within MapHdZoom. Otherwise
    /// StreamWorld only empties the queue and unloads unpinned maps.
    /// </summary>
    private bool HdStreamingNow => (MapLevelOn[0] || MapLevelOn[5]) && Viewports[ActiveViewport].Camera.Distance <= MapHdZoom;
    private void StreamWorld(bool near)
    {
        Vector3 p = MapFocus();
        if (mapStreamQueue.Count > 0)
        {
            // When not near, the whole queue is dropped. When near, only queued maps whose centre
            // lies within the radius of the focus in XY stay, in their old order.
            var left = near ? mapStreamQueue.Where(y => Vector2.Distance(y.Center, new Vector2(p.X, p.Y)) <= MapStreamRadius).ToList() : [];
            mapStreamQueue.Clear();
            foreach (var y in left)
                mapStreamQueue.Enqueue(y);
        }
        if (near)
        {
            // Queue the maps around the focus that are not loaded yet, nearest first.
            var near2 = world!.Near(p, MapStreamRadius).Where(y => !mapDocs.ContainsKey(y.Name) && !mapPinned.Contains(y.Name));
            foreach (var y in near2.OrderBy(y => Vector2.DistanceSquared(y.Center, new Vector2(p.X, p.Y))))
                mapStreamQueue.Enqueue(y);
        }
        List<MapDocument>? far = null;
        HashSet<string>? changed = null;
        foreach (MapDocument d in mapDocs.Values)
        {
            // Pinned maps and the entered map are never unloaded here. When not near, the keep
            // test below is skipped, so every other map without edits is unloaded.
            if (mapPinned.Contains(d.Name) || d.Name == mapActive)
                continue;
            // The distance runs from the focus to the nearest point of the document's entity
            // bounds in XY, so a large map whose edge reaches the radius stays loaded.
            Vector3 near2 = Vector3.Clamp(p, d.EntitiesMin, d.EntitiesMax);
            // Maps within the keep radius around the focus stay loaded.
            if (near && new Vector2(near2.X - p.X, near2.Y - p.Y).Length() < MapStreamRadius * PlaySwim)
                continue;
            // ChangedMapDocs is computed lazily, at most once per call, and only once some map is
            // a candidate for unloading.
            changed ??= ChangedMapDocs();
            if (!d.Modified && !changed.Contains(d.Name))   // edited or changed maps keep their entities and their place in the outliner
                (far ??= []).Add(d);
        }
        if (far is not null) UnloadMapDocs(far);
    }

    /// <summary>Names of the loaded maps with edits: deleted, moved, rescaled, swapped or re-foldered entities, or new props.</summary>
    private HashSet<string> ChangedMapDocs()
    {
        HashSet<string> changed = new(StringComparer.OrdinalIgnoreCase);
        // Each tracked entity's scene object is compared with the entity as it was loaded.
        foreach ((int id, (MapDocument doc, MapEntity e)) in entOf)
        {
            if (changed.Contains(doc.Name))
                continue;
            SceneObject? o = Scene.Find(id);
            // A missing object counts as a change only when its id is recorded in mapDeleted.
            if (o is null) { if (mapDeleted.Contains(id)) changed.Add(doc.Name); continue; }
            // An entity moved to another map marks both maps.
            if (o.Folder != doc.Name) { changed.Add(doc.Name); if (o.Folder is not null && mapDocs.ContainsKey(o.Folder)) changed.Add(o.Folder); continue; }
            // Scale is rebuilt with X for both X and Y, matching how SpawnEntity set it, so an
            // untouched object compares equal.
            Vector3 scale = new(o.Scale.X, o.Scale.X, o.Scale.Z);
            // Rotation is compared through the absolute dot product, so q and -q, which are the
            // same rotation, count as equal.
            bool moved = Vector3.DistanceSquared(o.Position, e.Position) > 1e-8f || MathF.Abs(MathF.Abs(Quaternion.Dot(o.Rotation, e.Rotation)) - 1) > 1e-6f
                      || Vector3.DistanceSquared(scale, e.Scale) > 1e-8f;
            // An object counts as swapped when its archetype differs, ignoring case, from the
            // entity's name, or from its 8-digit hex hash when the entity has no name.
            bool swapped = o.Gta.MapArchetype is not null && !string.Equals(o.Gta.MapArchetype, e.Archetype ?? e.ArchetypeHash.ToString("X8"), StringComparison.OrdinalIgnoreCase);
            if (moved || swapped)
                changed.Add(doc.Name);
        }
        foreach (SceneObject o in Scene.Objects)   // a brand-new prop counts too, even in a document that had none
            if (o.Gta.MapArchetype is not null && o.Folder is not null && !entOf.ContainsKey(o.Id) && mapDocs.ContainsKey(o.Folder))
                changed.Add(o.Folder);
        return changed;
    }

    /// <summary>Drops the given map documents with their entities and folders; the archetype slots stay loaded.</summary>
    private void UnloadMapDocs(List<MapDocument> docs)
    {
        if (docs.Count == 0)
            return;
        HashSet<string> names = new(docs.Select(d => d.Name), StringComparer.Ordinal);
        HashSet<int> ids = [];
        foreach (MapDocument d in docs)
            foreach (MapEntity e in d.Entities)
                if (objOf.TryGetValue(e, out int id))
                    ids.Add(id);
        // This removes the tracked objects and also any map props filed under these folders that
        // have no entOf entry.
        Scene.Objects.RemoveAll(o => ids.Contains(o.Id) || (o.Folder is not null && names.Contains(o.Folder) && !entOf.ContainsKey(o.Id) && o.Gta.MapArchetype is not null));
        foreach (int id in ids)
        {
            entOf.Remove(id); Selected.Remove(id);
        }
        foreach (MapDocument d in docs)
        {
            foreach (MapEntity e in d.Entities)
                objOf.Remove(e);
            UnloadCarSpots(d);
            UnloadOccluders(d);
            mapDocs.Remove(d.Name);
            mapPinned.Remove(d.Name);
            Scene.Folders.Remove(d.Name);
        }
        renderer.Collect(Scene);
        UpdateBackdropHidden();
    }

    /// <summary>
    /// Pinning happens when the load is requested, so an explicitly requested map stays pinned even
    /// if its load fails.
    /// </summary>
    private void StartMapLoad(YmapInfo y, bool pin)
    {
        if (pin)
            mapPinned.Add(y.Name);
        MapWorldIndex w = world!;
        // Only one load task exists at a time. Errors come back as the third tuple item instead of
        // an exception, so PumpMapLoad can read Result without a try.
        mapLoadTask = Task.Run(() =>
        {
            MapDocument doc;
            try { doc = w.Open(y); } catch (Exception ex) { return (y, null!, ex.Message); }
            doc.FromGame = true;
            return (y, doc, (string)null!);
        });
    }
    private void PumpMapLoad()
    {
        // Explicit requests from mapLoadQueue start before streamed ones, and at most one is
        // dequeued per frame.
        if (mapLoadTask is null && mapLoadQueue.Count > 0)
        {
            YmapInfo y = mapLoadQueue.Dequeue();
            // The same map queued twice (picked under two names, double-clicked) must not replace a live document -
            // dropping its undo and its edits would throw away unsaved work.
            if (!mapDocs.ContainsKey(y.Name))
                StartMapLoad(y, true);
        }
        // Queued names that are already loaded are skipped until one load starts or the queue runs
        // empty.
        while (mapLoadTask is null && mapStreamQueue.Count > 0)
        {
            YmapInfo y = mapStreamQueue.Dequeue();
            if (!mapDocs.ContainsKey(y.Name))
                StartMapLoad(y, false);
        }

        // The result is collected only on a frame where the task has completed. Until then the
        // pump returns.
        if (mapLoadTask is null || !mapLoadTask.IsCompleted)
            return;
        var (info, doc, error) = mapLoadTask.Result;
        mapLoadTask = null;
        if (doc is null)
        {
            SetStatus(info.Name + ": " + error);
            mapDocs[info.Name] = MapDocument.New(info.Name);   // remembered as an empty document so it is not loaded again
            return;
        }
        AddMapDoc(doc);
        UpdateBackdropHidden();
    }
    private void AddMapDoc(MapDocument doc)
    {
        // A different document already under the same name is fully unloaded before it is
        // replaced.
        if (mapDocs.TryGetValue(doc.Name, out MapDocument? old) && old != doc)
            UnloadMapDoc(old);
        mapDocs[doc.Name] = doc;
        if (!Scene.Folders.Contains(doc.Name))
            Scene.Folders.Add(doc.Name);
        foreach (MapEntity e in doc.Entities)
        {
            // Only HD entities get scene objects unless MapShowLodFar is set. The others stay in
            // the document with no objOf entry.
            if (e.IsHd || MapShowLodFar)
                SpawnEntity(doc, e);
        }
        SpawnCarSpots(doc);
        SpawnOccluders(doc);
    }

    /// <summary>Places a map entity in the scene as an editable object.</summary>
    private SceneObject SpawnEntity(MapDocument doc, MapEntity e)
    {
        // Slot may reset a GPU-only slot so that the archetype loads in full.
        ArchSlot slot = Slot(e.ArchetypeHash, e.Archetype);
        SceneObject o = new()
        {
            Id = Scene.NextObjectId++,
            Name = e.IsMlo ? "MLO " + e.DisplayName : e.DisplayName,
            Mesh = slot.Mesh ?? Placeholder(slot),
            Position = e.Position,
            Rotation = e.Rotation,
            Scale = new(e.Scale.X, e.Scale.X, e.Scale.Z),
            Folder = doc.Name,
            InstanceKey = "map:" + e.ArchetypeHash.ToString("X8"),
            WireColour = e.IsMlo ? new(0.30f, 0.85f, 0.95f) : new(0.75f, 0.75f, 0.78f)
        };
        // The name, or the hex hash when there is no name, is stored in the same form
        // ChangedMapDocs compares against.
        o.Gta.MapArchetype = e.Archetype ?? e.ArchetypeHash.ToString("X8");
        o.Gta.Role = GtaRole.MapEntity;
        // Only LOD levels 0 and 5 are checked against MapLevelOn when the object is spawned.
        if ((e.LodLevel is 0 or 5) && !MapLevelOn[e.LodLevel])
            o.Hidden = true;
        Scene.Objects.Add(o);
        // Both lookups are filled together, and every unload path removes them together.
        entOf[o.Id] = (doc, e);
        objOf[e] = o.Id;
        return o;
    }
    private void UnloadMapDoc(MapDocument d)
    {
        // Only spawned entities have ids. LOD entities that were never spawned are skipped.
        HashSet<int> ids = new(d.Entities.Where(objOf.ContainsKey).Select(e => objOf[e]));
        // This is the single-document form of UnloadMapDocs, which AddMapDoc uses when it replaces
        // a document.
        Scene.Objects.RemoveAll(o => ids.Contains(o.Id) || (o.Folder == d.Name && !entOf.ContainsKey(o.Id) && o.Gta.MapArchetype is not null));
        foreach (int id in ids)
        {
            entOf.Remove(id); Selected.Remove(id);
        }
        foreach (MapEntity e in d.Entities)
            objOf.Remove(e);
        UnloadCarSpots(d);
        UnloadOccluders(d);
        mapDocs.Remove(d.Name);
        mapPinned.Remove(d.Name);
        Scene.Folders.Remove(d.Name);
        renderer.Collect(Scene);
        UpdateBackdropHidden();
    }
    private void MapAfterSceneSwap()
    {
        HashSet<int> ids = new(Scene.Objects.Select(o => o.Id));
        foreach (MapDocument doc in mapDocs.Values)
        {
            if (!Scene.Folders.Contains(doc.Name))
                Scene.Folders.Add(doc.Name);
            foreach (MapEntity e in doc.Entities)
            {
                // An entity never spawned gets spawned now if it qualifies under the same HD and
                // LOD rule as AddMapDoc.
                if (!objOf.TryGetValue(e, out int id))
                {
                    if (e.IsHd || MapShowLodFar)
                        SpawnEntity(doc, e);
                }
                else if (!ids.Contains(id) && !mapDeleted.Contains(id))
                {
                    // The object is gone from the swapped-in scene but was not deleted, so the
                    // stale mapping is dropped and the entity is respawned.
                    entOf.Remove(id); objOf.Remove(e); SpawnEntity(doc, e);
                }
            }
        }
        // Map props whose folder no longer has a loaded document or open interior are removed.
        Scene.Objects.RemoveAll(o => o.Gta.MapArchetype is not null && !string.IsNullOrEmpty(o.Folder) && !mapDocs.ContainsKey(o.Folder) && !interiors.ContainsKey(o.Folder));
        CarSpotsAfterSceneSwap();
        OccludersAfterSceneSwap();
        foreach (SceneObject o in Scene.Objects)
        {
            // The key "map:" followed by 8 hex digits parses back to the archetype hash. Objects
            // whose slot now has a mesh lose their placeholder.
            if (o.InstanceKey?.StartsWith("map:", StringComparison.Ordinal) == true &&
                archSlots.TryGetValue(Convert.ToUInt32(o.InstanceKey.Substring(4), 16), out ArchSlot? s) && s.Mesh is not null)
                o.Mesh = s.Mesh;
        }
    }
    /// <summary>Culls map objects beyond their LOD distance or outside the optional view radius - never what is picked.</summary>
    private void UpdateMapCull()
    {
        mapCulled.Clear();
        mapLive.Clear();
        Vector3 eye = Viewports[ActiveViewport].Camera.Eye;
        // When the view radius is on, the cap is at least NodeRow. A cap of 0 turns the radius
        // test off.
        float cap = Settings.MapViewRadiusOn ? MathF.Max(NodeRow, Settings.MapViewRadius) : 0;
        float capSqr = cap * cap;
        // The current object and every selected object are never culled. int.MinValue stands for
        // having no current object.
        int protId = Current?.Id ?? int.MinValue;
        foreach (SceneObject m in Scene.Objects)
        {
            bool keep = m.Id == protId || Selected.Contains(m.Id);
            if (!keep && entOf.TryGetValue(m.Id, out var e))
            {
                // pinned and entered maps keep a wider range; a zero LodDist still gets a minimum
                float cull = mapPinned.Contains(e.Doc.Name) || e.Doc.Name == mapActive
                    ? MathF.Max(e.Ent.LodDist, 150) * CarSpotHeight
                    : MathF.Max(e.Ent.LodDist, 30) * 1.15f;
                // For example, an unpinned entity with LodDist 20 is culled beyond max(20, 30) ×
                // 1.15 = 34.5 units from the eye.
                if (Vector3.DistanceSquared(m.Position, eye) > cull * cull) { mapCulled.Add(m.Id); continue; }
            }
            // The radius test measures from the eye to the nearest point of the object's world
            // bounds. Objects with no vertices skip this test.
            if (!keep && cap > 0 && m.Mesh is not null && m.Mesh.Verts.Count > 0
                && Vector3.DistanceSquared(Vector3.Clamp(eye, m.FastWorldBounds().Min, m.FastWorldBounds().Max), eye) > capSqr) { mapCulled.Add(m.Id); continue; }
            mapLive.Add(m);
        }
        // The snapshot lets MapLive detect changes. A change that keeps the same count, list and
        // selection count waits for the 15-frame tick.
        mapLiveCount = Scene.Objects.Count;
        mapLiveList = Scene.Objects;
        mapLiveSel = Selected.Count;
    }
    private List<SceneObject> MapLive()
    {
        if (mapLiveCount != Scene.Objects.Count || mapLiveList != Scene.Objects || mapLiveSel != Selected.Count) UpdateMapCull();
        return mapLive;
    }

    private ArchSlot Slot(uint hash, string? name = null)
    {
        if (archSlots.TryGetValue(hash, out ArchSlot? slot))
        {
            // A GPU-only slot is reset so the archetype loads in full.
            if (slot.GpuOnly)
            {
                slot.GpuOnly = false;
                slot.Mesh = null;
                // Resetting State and Ver to 0 makes the slot load again. StillLoadingBox treats
                // any State below 2 as still loading.
                slot.State = 0;
                slot.Ver = 0;
            }
            return slot;
        }
        slot = new ArchSlot { Hash = hash, Name = name };
        // A model of the project's own with this name wins over the game's archetype.
        PolyMesh? own = ProjectModel(name);
        if (own is not null)
        {
            // A project model marks the slot ready at once, and the game asset is not looked up.
            slot.Mesh = own; (slot.Min, slot.Max) = own.Bounds(); slot.State = 2;
        }
        else if ((slot.Asset = game?.FindModel(hash)) is not null && slot.Name is null)
        {
            slot.Name = slot.Asset.Name;
        }
        archSlots[hash] = slot;
        // mapSlotOf uses the same key string as SpawnEntity's InstanceKey.
        mapSlotOf["map:" + hash.ToString("X8")] = slot;
        return slot;
    }

    /// <summary>The project's own polygons for a model name, merged into one mesh in the model's space, or null.</summary>
    private PolyMesh? ProjectModel(string? name)
    {
        Scene? src = modelScene;
        if (src is null || string.IsNullOrEmpty(name))
            return null;
        // A match is either a group or a top-level model, and is named by ModelName, or by Name
        // when ModelName is empty.
        SceneObject? o = src.Objects.FirstOrDefault(o =>
            (o.GtaType == GtaObjectType.Group || (o.GtaType == GtaObjectType.Model && src.Parent(o) is null))
            && string.Equals(string.IsNullOrEmpty(o.Gta.ModelName) ? o.Name : o.Gta.ModelName, name, StringComparison.OrdinalIgnoreCase));
        if (o is null)
            return null;
        // For a group, only LOD level 0 model descendants that have faces are merged.
        var parts = o.GtaType == GtaObjectType.Group ? [.. src.Descendants(o).Where(d => d.GtaType == GtaObjectType.Model && d.Gta.LodLevel == 0 && d.Mesh.Faces.Count > 0)] : new List<SceneObject> { o };
        PolyMesh combined = new();
        // Multiplying each part's world matrix by this inverse puts its geometry relative to the
        // found object, so the mesh can be placed like an archetype.
        Matrix4x4.Invert(o.World, out Matrix4x4 inv);
        foreach (SceneObject part in parts)
        {
            PolyMesh m = part.Evaluated(editMode: false, render: false).Clone();   // the model's own geometry, not a player-dependent variation
            m.Transform(part.World * inv);
            foreach (Face f in m.Faces)
                f.MatId = MapMaterial(src.Material(f.MatId));
            combined.Append(m);
        }
        // Null sends Slot on to the game asset instead.
        return combined.Faces.Count > 0 ? combined : null;
    }
    /// <summary>Adds a polygon model's material to the map scene once and reuses it, rather than copying per face.</summary>
    private int MapMaterial(GtaMaterial? src)
    {
        // The map scene is the current scene in map mode, and otherwise the other mode's scene.
        // Without one, or without a source material, 0 is returned.
        Scene? ms = MapMode ? Scene : otherMode?.Scene;
        if (ms is null || src is null)
            return 0;
        // Faces keep material ids, so each source material is mapped to one id in the map scene.
        string key = src.Name + "|" + src.Shader + "|" + src.DiffuseTexture;
        // A cached id is checked again against the scene, since the material at that id may have
        // changed.
        if (mapMatKey.TryGetValue(key, out int hit))
        {
            GtaMaterial? kept = ms.Material(hit);
            if (kept is not null && kept.Id == hit && kept.Name == src.Name && kept.Shader == src.Shader && kept.DiffuseTexture == src.DiffuseTexture)
                return hit;
        }
        // Large maps hold thousands of materials: indexing only the new tail keeps this cheap per placement.
        if (!ReferenceEquals(mapMatScanScene, ms) || mapMatScanned > ms.Materials.Count)
        {
            mapMatScan.Clear(); mapMatScanned = 0; mapMatScanScene = ms;
        }
        while (mapMatScanned < ms.Materials.Count)
        {
            GtaMaterial m = ms.Materials[mapMatScanned];
            mapMatScan.TryAdd(m.Name + "|" + m.Shader + "|" + m.DiffuseTexture, m.Id);
            mapMatScanned++;
        }
        if (mapMatScan.TryGetValue(key, out int existing))
        {
            GtaMaterial? e = ms.Material(existing);
            if (e is not null && e.Id == existing && e.Name == src.Name && e.Shader == src.Shader && e.DiffuseTexture == src.DiffuseTexture)
            {
                mapMatKey[key] = e.Id; return e.Id;
            }
        }
        // No match is found, so a clone is appended with a fresh id from the scene's counter.
        GtaMaterial copy = src.Clone();
        copy.Id = ms.NextMaterialId++; copy.FromGame = true;
        ms.Materials.Add(copy);
        mapMatKey[key] = copy.Id;
        return copy.Id;
    }
    private PolyMesh Placeholder(ArchSlot s)
    {
        if (placeholders.TryGetValue(s, out PolyMesh? m))
            return m;
        // Each side is at least 0.2. For example, bounds (0,0,0) to (4,2,0) give a 4 × 2 × 0.2
        // box.
        Vector3 size = Vector3.Max(s.Max - s.Min, new(0.2f));
        m = Primitives.Box(size.X, size.Y, size.Z, 1, 1, 1, 0);
        // The box is moved to the XY centre of the bounds and to their lowest Z.
        m.Transform(Matrix4x4.CreateTranslation(new Vector3((s.Min.X + s.Max.X) / 2, (s.Min.Y + s.Max.Y) / 2, s.Min.Z)));
        placeholders[s] = m;
        // The reverse map lets StillLoadingBox tell a placeholder from a real mesh.
        placeholderOf[m] = s;
        return m;
    }
    /// <summary>
    /// A mesh is a loading box only when it is a placeholder whose slot State is below 2.
    /// </summary>
    private bool StillLoadingBox(PolyMesh m) => placeholderOf.TryGetValue(m, out ArchSlot? s) && s.State < 2;
}
