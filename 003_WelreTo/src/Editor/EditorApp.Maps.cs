using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;
using ImGuiNET;
using WelreTo.Core.Gta;
using WelreTo.Core.Gta.Game;
using WelreTo.Core.Gta.Map;
using WelreTo.Core.IO;
using WelreTo.Core.Mesh;
using WelreTo.Core.Scenes;
using WelreTo.Rendering;

namespace WelreTo.Editor;

/// <summary>Streams the big map as it goes, so the rest of the scene is usable while a map loads.
/// Geometry is built on background threads (disk reads and meshing need no live scene), up to
/// <see cref="ArchParallel"/> of them at once. As each one finishes it is added to the scene.
/// The map document: finding or starting the active one, and syncing it with the scene.</summary>
partial class EditorApp {
  void PumpArchetypes() {
    if (game == null && stream == null) return;
    // Instances that came in with the same hash share one model. Group them once and file each
    // finished archetype against its group, so finding which ones came back is a hash lookup
    // instead of a walk of the whole scene. Built on the first archetype that finishes in a pass.
    Dictionary<string, (List<SceneObject> Map, List<SceneObject> Backdrop)>? byKey = null;
    // Finished work is taken every quarter second, or every frame while the scene is small.
    bool due = ImGui.GetTime() - archTakeTime >= 0.25 || Scene.Objects.Count + backdrop.Count < 4000;
    if (due) archTakeTime = ImGui.GetTime();

    // Harvest whatever has finished.
    for (int k = archInFlight.Count - 1; k >= 0 && due; k--) {
      ArchSlot s = archInFlight[k];
      // A slot that left the loading state some other way, or never got a task, is dropped from
      // the in-flight list without touching the loading count.
      if (s.State != ArchState.Loading || s.Task == null) { archInFlight.RemoveAt(k); continue; }
      if (!s.Task.IsCompleted) continue;
      archInFlight.RemoveAt(k);
      archLoading--;
      // A faulted task has no usable Result, so the fault check must come before the result is
      // read; the error is the base exception's message plus the first stack line, or else the
      // loader's own reason.
      if (s.Task.IsFaulted || s.Task.Result?.R == null) {
        s.State = ArchState.Failed;
        s.Error = s.Task.Exception?.GetBaseException() is {} ex
          ? ex.Message + (ex.StackTrace?.Split('\n').FirstOrDefault() is {} f ? " (" + f.Trim() + ")" : "") : s.Task.Result?.Why;
        s.Task = null; continue;
      }
      var r = s.Task.Result!;
      var res = r.R!;
      s.Task = null;
      // The folders of the textures this model wrote join the renderer's search list.
      var texSearch = renderer.Textures.SearchFolders;
      // When the renderer's search list has fewer entries than the folders recorded here, it was
      // reset elsewhere, so the record is rebuilt from it before new folders are added.
      if (texSearch.Count < mapTexFolders.Count) {
        mapTexFolders.Clear();
        mapTexFolders.UnionWith(texSearch);
      }
      foreach (var png in res.TexturesWritten) {
        string? dir = Path.GetDirectoryName(png);
        if (dir != null && mapTexFolders.Add(dir) && !texSearch.Contains(dir)) texSearch.Add(dir);
      }
      // The written textures may have been looked up by name before they existed on disk;
      // forgetting the names lets the renderer find them now.
      renderer.Textures.ForgetNames(res.TexturesWritten);
      {
        PolyMesh? m = r.Mesh;
        if (m == null || m.Faces.Count == 0) { s.State = ArchState.Failed; s.Error = "no geometry"; continue; }
        // Shared material bank.
        int[] matMap = new int[Math.Max(1, res.Materials.Count)];
        for (int i = 0; i < res.Materials.Count; i++) matMap[i] = MapMaterial(res.Materials[i]);
        if (res.Materials.Count == 0) matMap[0] = 0;
        // Remapped once per archetype, after its background build.
        foreach (var fc in m.Faces) fc.MatId = matMap[fc.MatId];
        // Group ids are clamped before the lookup so an out-of-range id maps to the first or last
        // material instead of throwing.
        foreach (var g in r.Groups) g.MaterialId = matMap[Math.Clamp(g.MaterialId, 0, matMap.Length - 1)];
        renderer.Prebuilt.AddOrUpdate(m, r.Groups);
        if (r.Gpu != null) renderer.PrebuiltGpu.AddOrUpdate(m, r.Gpu);
        s.Mesh = m; s.Min = r.Min; s.Max = r.Max; s.State = ArchState.Ready; archReady++;
        string key = "map:" + s.Hash.ToString("X8");
        // Built only when the first archetype of this pass is ready, so a pass where nothing
        // finishes never walks the scene.
        if (byKey == null) {
          byKey = [];
          foreach (var o in Scene.Objects) if (o.InstanceKey is string a) {
            if (!byKey.TryGetValue(a, out var lg)) byKey[a] = lg = ([], []);
            lg.Map.Add(o);
          }
          foreach (var o in backdrop) if (o.InstanceKey is string a) {
            if (!byKey.TryGetValue(a, out var lg)) byKey[a] = lg = ([], []);
            lg.Backdrop.Add(o);
          }
        }
        // When the key has no group, grp is the default tuple and both of its lists are null,
        // which the null checks below rely on.
        byKey.TryGetValue(key, out var grp);
        var list = grp.Map;
        SceneObject? anyMap = null;
        if (list != null) foreach (var o in list) {
          o.Mesh = m;                  // points straight at the shared mesh: no per-instance copy
          anyMap ??= o;
        }
        // One version per archetype when it attaches: every instance of it asks "did my mesh
        // change" with this, instead of a Touch on each instance.
        anyMap?.Touch();
        int ver = anyMap?.Version ?? 0;
        // A newly attached backdrop mesh can change which backdrop objects an open map hides, so
        // that set is marked for recomputation.
        if (mapDocs.Count > 0) backdropHiddenDirty = true;
        var far = grp.Backdrop;
        if (far != null) foreach (var o in far) {
          o.Mesh = m;
          // With no map instance, the first backdrop instance takes the Touch and every other
          // instance copies its version.
          if (anyMap == null) { o.Touch(); anyMap = o; ver = o.Version; }
          else o.Version = ver;
        }
        // The world template of this archetype gets the mesh too.
        if (worldTpl.TryGetValue(s.Hash, out var so)) {
          so.Mesh = m;
          if (anyMap == null) { so.Touch(); anyMap = so; ver = so.Version; }
          else so.Version = ver;
        }
        // Zero when no instance or template received the mesh.
        s.Ver = anyMap != null ? ver : 0;
      }
    }
    // Start more while there is room.
    int inBackground = 0;
    // Counted after the harvest, so slots that just finished free their place within the same
    // frame.
    foreach (var s in archInFlight) if (s.Task != null && !s.Task.IsCompleted) inBackground++;
    if (inBackground >= ArchParallel) return;

    // Priorities move with the camera, so they are recomputed every quarter second.
    if (ImGui.GetTime() - archScanTime >= 0.25) {
      archScanTime = ImGui.GetTime();
      Vector3 eye = Viewports[ActiveViewport].Camera.Eye;
      // Every slot starts unreachable; only slots with a qualifying instance get a finite priority
      // and enter the queue.
      foreach (var s in archSlots.Values) { s.Priority = float.MaxValue; s.Seen = true; }
      foreach (var o in MapLive().Concat(backdrop)) {
        if (o.InstanceKey == null || !mapSlotOf.TryGetValue(o.InstanceKey, out var s)) continue;
        if (s.State != ArchState.Queued) continue;
        // Instances with a non-negative id always count; others count only when their far level of
        // detail is visible and not stepped aside. The squared distance is divided by 100, so an
        // instance 50 units away gets priority 25.
        if (o.Id >= 0 || (!FarSteppedAside(o, eye) && FarLodVisible(o, eye)))
          s.Priority = MathF.Min(s.Priority, Vector3.DistanceSquared(o.Position, eye) / 100f);
      }
      if (mapPinned.Count > 0 || mapActive != null)   // only the active map and the kept ones count
        foreach (var o in Scene.Objects) {
          if (o.InstanceKey == null || !mapSlotOf.TryGetValue(o.InstanceKey, out var s)) continue;
          if (s.State != ArchState.Queued) continue;
          // Scene instances count only if their row belongs to a pinned map or the active one.
          if (entOf.TryGetValue(o.Id, out var de) && (mapPinned.Contains(de.Doc.Name) || de.Doc.Name == mapActive))
            s.Priority = MathF.Min(s.Priority, Vector3.DistanceSquared(o.Position, eye) / 100f);
        }
      WorldPriorities(eye);
      // The queue is walked in this order until the next rescan.
      archQueue.Clear();
      archQueue.AddRange(archSlots.Values.Where(s => s.State == ArchState.Queued && s.Priority < float.MaxValue)
                                          .OrderBy(s => s.Priority));
      archQueuePos = 0;
    }

    // Never more than ArchParallel models in flight at once.
    int busy = inBackground;   // counted once, in the shared pass above
    while (busy < ArchParallel && archQueuePos < archQueue.Count) {
      var s = archQueue[archQueuePos++];
      // The queue is only rebuilt on a rescan, so entries already started, failed or ready since
      // then are skipped here.
      if (s.State != ArchState.Queued) continue;
      string? local = stream?.ModelFile(s.Hash);
      if (s.Asset == null && local == null) s.Asset = game?.FindModel(s.Hash);
      // With neither a stream file nor game files there is no source to load from, so the slot
      // fails instead of waiting in the queue.
      if (local == null && game == null) { s.State = ArchState.Failed; s.Error = "not in the stream folder (load the game for its models)"; continue; }
      s.State = ArchState.Loading; archLoading++; busy++; archInFlight.Add(s);
      // Captured into locals so the background task uses the values of this moment, not fields
      // that may change while it runs.
      var g = game; var a = local == null ? s.Asset : null; uint h = s.Hash;
      var sfNow = stream;   // the texture dictionaries belong with the pack the model came from
      // A stream-folder file gets no game asset, so the local import path is taken first in the
      // loader.
      s.Task = Task.Run(() => LoadArchetype(g!, h, a!, local, sfNow == null ? null : () => sfNow.TexturesFor(g, h)));
    }
  }

  static string MeshCachePath(uint hash) => Path.Combine(MapMeshesDir, hash.ToString("X8") + ".pmc");

  static string LoadTimesText() {
    double ms = 1000.0 / System.Diagnostics.Stopwatch.Frequency;
    // Divisors are held at least 1, so the averages read 0 instead of dividing by zero before
    // anything has loaded.
    int all = Math.Max(1, LoadCached + LoadImported);
    var g = WelreTo.Core.Gta.Import.GtaImporter.Prof;
    int imp = Math.Max(1, LoadImported);
    return $" [game read split, ms each: archive + texture dictionaries {WelreTo.Core.Gta.Game.GameFiles.ReadModelTicks * ms / imp:0},"
         + $" parse {g[0] * ms / imp:0}, convert {g[1] * ms / imp:0} (of which texture files {g[2] * ms / imp:0}), finish {g[3] * ms / imp:0}, merge {LoadMergeTicks * ms / imp:0}, cache write {LoadSaveTicks * ms / imp:0}]"
         + $" {LoadCached} from the cache ({LoadCacheTicks * ms / Math.Max(1, LoadCached):0.0} ms each), "
         + $"{LoadImported} read from the game ({LoadImportTicks * ms / Math.Max(1, LoadImported):0.0} ms each), "
         + $"render mesh {LoadBuildTicks * ms / all:0.0} ms each, graphics card buffers {LoadGpuTicks * ms / all:0.0} ms each";
  }

  static ArchLoad? FromCache(uint hash) {
    string p = MeshCachePath(hash);
    (PolyMesh M, List<GtaMaterial> Mats)? c = File.Exists(p) ? MapMeshCache.Load(p) : null;
    if (c == null) return null;
    var load = new ArchLoad { R = new ImportResult(), Mesh = c.Value.M };
    load.R.Materials.AddRange(c.Value.Mats);
    return load;
  }

  static ArchLoad LoadArchetype(GameFiles g, uint hash, GameAsset? a, string? local = null,
      Func<IList<object>>? streamTextures = null) {
    // A model file from the stream folder goes through the disk importer, with a texture
    // folder of its own.
    if (local != null) {
      var lopt = new ImportOptions { Scale = 1f, AutoSmoothAngle = 0f,
        TextureFolder = Path.Combine(MapModelsDir, "stream",
          Path.GetFileNameWithoutExtension(local) + "_" + Path.GetDirectoryName(Path.GetFullPath(local))!
            .ToLowerInvariant().GetHashCode().ToString("X8") + "_textures") };
      // The stream folder's texture dictionaries; the import is retried without them if they
      // make it fail.
      try { lopt.ExtraDictionaries = streamTextures?.Invoke(); } catch { }
      ImportResult impr;
      try { impr = ModelImporter.Import(local, lopt); }
      catch when (lopt.ExtraDictionaries != null) {
        lopt.ExtraDictionaries = null; impr = ModelImporter.Import(local, lopt); }
      // A .ydd holds several drawables, each with its own hash; only this one's parts are taken.
      bool ydd = local.EndsWith(".ydd", StringComparison.OrdinalIgnoreCase);
      var parts = impr.Meshes.Where(m => m.GtaType != GtaObjectType.Cloth
        && (!ydd || m.DrawableHash == hash)).ToList();
      var ml = Merge(impr, parts);
      if (ml.Mesh.Faces.Count > 0) {
        (ml.Min, ml.Max) = ml.Mesh.Bounds();
        ml.Groups = RenderMeshBuilder.Build(ml.Mesh);
        return ml;
      }
      // Without game files an empty stream model ends here; with them the lookup falls through to
      // the game's copy.
      if (g == null) { ml.Why = "no geometry in " + Path.GetFileName(local); return ml; }
      a ??= g.FindModel(hash);
    }
    // Models that share an asset are looked up in the cache under either hash.
    uint asset = g?.AssetOf(hash) ?? hash;
    // The mesh cache first, by hash and then by asset.
    long _c = Stopwatch.GetTimestamp();
    var r = FromCache(hash) ?? (asset != hash ? FromCache(asset) : null) ?? new ArchLoad();
    if (r.Mesh != null) System.Threading.Interlocked.Add(ref LoadCacheTicks, Stopwatch.GetTimestamp() - _c);
    if (r.Mesh != null) System.Threading.Interlocked.Increment(ref LoadCached);
    long _r = Stopwatch.GetTimestamp();
    bool reading = r.Mesh == null;
    if (r.Mesh == null) {
      // Only the textures the model uses are written, and ones already on disk are skipped.
      var parseOpt = new ImportOptions { Scale = 1f, AutoSmoothAngle = 0f,
        SkipExistingTextures = true, OnlyUsedTextures = true };
      // When the stream import fell through, g is non-null here; reaching this with neither a
      // stream file nor game files is ruled out before the task starts.
      if (a == null) a = g.FindModel(hash);
      if (a != null) {
        var res = ReadGameModel(g, a, hash, parseOpt);
        long _im = Stopwatch.GetTimestamp();
        var parts = res.Meshes.Where(m => m.GtaType != GtaObjectType.Cloth).ToList();
        r = Merge(res, parts);
        long _merge = Stopwatch.GetTimestamp();
        System.Threading.Interlocked.Add(ref LoadMergeTicks, _merge - _im);
        // Cache writes are best effort; a failed save only means the next load reads from the game
        // again.
        if (r.Mesh.Faces.Count > 0) { try { MapMeshCache.Save(MeshCachePath(hash), r.Mesh, r.R!.Materials); } catch { } }
        System.Threading.Interlocked.Add(ref LoadSaveTicks, Stopwatch.GetTimestamp() - _merge);
      } else {
        // No own archive: the drawable sits inside a shared dictionary's models, and one disk
        // import serves those too. Each dictionary is imported once, under its own lock.
        var src = g.FindDictionaryOf(hash);
        if (src == null) { r.Why = g.WhyNoModel(hash); return r; }
        else {
          // One lock per dictionary: threads that want other models of the same dictionary wait,
          // then find them in the cache written by the first thread.
          lock (yddLocks.GetOrAdd(src.Hash, _ => new object())) {
            // Rechecked under the lock, since another thread may have cached this model while this
            // one waited.
            var redo = FromCache(hash) ?? (asset != hash ? FromCache(asset) : null);
            if (redo != null) r = redo;
            else if (yddDone.ContainsKey(src.Hash)) r.Why = "not in " + src.Name + ".ydd";
            else {
              yddDone[src.Hash] = true;
              var res = ReadGameModel(g, src, hash, parseOpt);
              foreach (var grp in res.Meshes.Where(m => m.GtaType != GtaObjectType.Cloth && m.DrawableHash != 0)
                         .GroupBy(m => m.DrawableHash)) {
                var rr = Merge(res, grp.ToList());
                if (rr.Mesh.Faces.Count == 0) continue;
                // The whole dictionary's worth gets cached: the other models in it will want
                // exactly this.
                try { MapMeshCache.Save(MeshCachePath(grp.Key), rr.Mesh, rr.R!.Materials); } catch { }
                // This request's result is chosen by hash or asset while the rest of the
                // dictionary is only cached.
                if (grp.Key == hash || grp.Key == asset) r = rr;
              }
              // The message lists up to four distinct part hashes from what the dictionary held.
              if (r.Mesh == null) { r.Why = $"{src.Name}.ydd read: {res.Meshes.Count} parts, hashes {string.Join(",", res.Meshes.Select(m => m.DrawableHash.ToString("X8")).Distinct().Take(4))}"; }
            }
          }
        }
      }
    }
    if (reading) { System.Threading.Interlocked.Add(ref LoadImportTicks, Stopwatch.GetTimestamp() - _r); System.Threading.Interlocked.Increment(ref LoadImported); }
    if (r.Mesh != null && r.Mesh.Faces.Count > 0) {
      long _p = Stopwatch.GetTimestamp();
      (r.Min, r.Max) = r.Mesh.Bounds();
      r.Groups = RenderMeshBuilder.Build(r.Mesh);
      long _gpu = Stopwatch.GetTimestamp(); System.Threading.Interlocked.Add(ref LoadBuildTicks, _gpu - _p);
      // Buffer creation failing leaves Gpu null; the prebuilt render groups are still registered
      // on the main thread.
      try { r.Gpu = SceneRenderer.MakeBuffers(r.Groups!); } catch { r.Gpu = null; }
      System.Threading.Interlocked.Add(ref LoadGpuTicks, Stopwatch.GetTimestamp() - _gpu);
    }
    return r;
  }

  /// <summary>Reads one asset: in memory unless disk import is switched on, otherwise from the
  /// file extracted into the models folder.</summary>
  static ImportResult ReadGameModel(GameFiles g, GameAsset a, uint hash, ImportOptions opt) {
    try {
      if (!MapDiskImport) {
        var ri = g.ImportInMemory(a, hash, MapModelsDir, opt);
        if (ri != null) return ri;
      }
    } catch { }   // the extracted file is the fallback
    string ydr = Path.Combine(MapModelsDir, a.Name + a.Ext);
    if (!File.Exists(ydr)) ydr = g.Extract(a, MapModelsDir, hash);
    return ModelImporter.Import(ydr, opt);
  }

  /// <summary>Folds a model's parts into one mesh. Each source material is kept once; a model
  /// with no materials gets one grey default.</summary>
  static ArchLoad Merge(ImportResult r, List<ImportedMesh> parts) {
    var ml = new ArchLoad { R = new ImportResult(), Mesh = new PolyMesh() };
    var map = new Dictionary<int, int>();
    foreach (var part in parts) {
      var pm = part.Mesh.Clone();
      foreach (var f in pm.Faces) {
        // A face whose material id is out of range falls back to source material 0.
        int srcMat = f.MatId >= 0 && f.MatId < r.Materials.Count ? f.MatId : 0;
        if (!map.TryGetValue(srcMat, out int v)) {
          v = map[srcMat] = ml.R.Materials.Count;
          // With no source materials, every face shares one grey default, created on the first
          // face.
          ml.R.Materials.Add(r.Materials.Count > 0 ? r.Materials[srcMat]
            : GtaMaterial.CreateDefault(0, "imported", new Vector3(0.75f)));
        }
        f.MatId = v;
      }
      ml.Mesh.Append(pm);
    }
    ml.R.TexturesWritten.AddRange(r.TexturesWritten);
    return ml;
  }

  MapDocument ActiveDoc() {
    if (mapActive != null && mapDocs.TryGetValue(mapActive, out var d)) return d;
    // Named for the resource being edited.
    string name = MapSafeName((modelScene?.Gta.ResourceName ?? "solrotix") + "_map");
    if (!mapDocs.TryGetValue(name, out d)) {
      d = MapDocument.New(name); mapDocs[name] = d;
      // A new map is also pinned, so its instances keep loading priority when another map becomes
      // active.
      mapPinned.Add(name);       // a map begun here stays shown until it is deleted
      if (!Scene.Folders.Contains(name)) Scene.Folders.Add(name);
    }
    mapActive = name;
    return d;
  }

  static string MapSafeName(string s) => new string((s ?? "map").ToLowerInvariant()
    .Select(c => char.IsLetterOrDigit(c) || c == '_' ? c : '_').ToArray());

  /// <summary>True when the document and the scene disagree. With apply, the scene wins.</summary>
  bool SyncMapDoc(MapDocument d, bool apply) {
    bool diff = false;
    // q and -q are the same rotation, so the absolute value of the dot product is compared against
    // 1.
    static bool SameQ(Quaternion a, Quaternion b) => MathF.Abs(MathF.Abs(Quaternion.Dot(a, b)) - 1f) <= 1e-6f;
    foreach (var e in d.Entities.ToList())
      if (objOf.TryGetValue(e, out int id)) {
        var o = Scene.Find(id);
        // An instance missing from the scene only removes its row if the user deleted it;
        // otherwise the row is kept.
        if (o == null) {
          if (mapDeleted.Contains(id)) {   // removed by the user
            diff = true; if (apply) { d.Remove(e); objOf.Remove(e); entOf.Remove(id); }
          }
        } else if (o.Folder == d.Name) {
          // Y scale is taken from X, so a Y scale differing from X in the scene is not written to
          // the document.
          var sc = new Vector3(o.Scale.X, o.Scale.X, o.Scale.Z);   // X and Y scale as one
          bool moved = Vector3.DistanceSquared(o.Position, e.Position) > 1e-8f || !SameQ(o.Rotation, e.Rotation)
              || Vector3.DistanceSquared(sc, e.Scale) > 1e-8f;
          // The document name, or the hash in hex when there is no name, is compared
          // case-insensitively with the scene's archetype.
          bool archDiff = o.Gta.MapArchetype != null && !string.Equals(o.Gta.MapArchetype, e.Archetype ?? e.ArchetypeHash.ToString("X8"), StringComparison.OrdinalIgnoreCase);
          if (moved || archDiff) { diff = true;
            if (apply) { e.Position = o.Position; e.Rotation = Quaternion.Normalize(o.Rotation);
              e.Scale = sc; d.Modified = true;
              if (archDiff) { e.Archetype = o.Gta.MapArchetype!.ToLowerInvariant();
                e.ArchetypeHash = MapDocument.Hash(e.Archetype); }
            }
          }
        }
      }
    // Instances in this map's folder without a row get one; rows whose instance left the
    // folder are removed.
    foreach (var o in Scene.Objects)
      if (o.Gta.MapArchetype != null) {
        bool here = o.Folder == d.Name;
        if (entOf.TryGetValue(o.Id, out var eo)) {
          // A row whose instance moved to another folder is removed from this map only; the
          // instance stays in the scene.
          if (eo.Doc == d && !here) {
            diff = true; if (apply) { d.Remove(eo.Ent); objOf.Remove(eo.Ent); entOf.Remove(o.Id); } }
        } else if (here) {
          diff = true;
          if (apply) { var ne = d.Add(o.Gta.MapArchetype!, o.Position, o.Rotation,
              new Vector3(o.Scale.X, o.Scale.X, o.Scale.Z), 200f);
            entOf[o.Id] = (d, ne); objOf[ne] = o.Id; }
        }
      }
    if (SyncCarSpots(d, apply)) diff = true;
    if (SyncOccluders(d, apply)) diff = true;
    // Modified is raised once for any change, including car spots and occluders.
    if (apply && diff) d.Modified = true;
    return diff;
  }

  string MapOutputDir() {
    var s = modelScene;
    string root = string.IsNullOrWhiteSpace(s?.Gta.OutputFolder)
      ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Landenor", "FiveM")
      : s!.Gta.OutputFolder;
    return Path.Combine(root, MapSafeName((s?.Gta.ResourceName ?? "solrotix") + "_map"));
  }
}
