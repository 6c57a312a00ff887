/*
 * Keeps open MLO interiors in step with their scene folders and streams the game's world entities
 * around the camera. SyncInterior reconciles the scene props of one interior folder with its YTYP
 * document, either only reporting whether they differ or also applying the changes. SaveInteriors
 * and the panel's close button build on it. The world path runs in order: PumpWorldEntities builds
 * the entity index and a camera pick in background tasks; GatherWorld and DrawWorldEntity queue
 * and instance the picked models; WorldPriorities feeds the queue into slot priorities; and
 * TrimWorldModels and ReleaseWorldModels free model memory that has gone unused for a while.
 */
using ImGuiNET;
using WelreTo.Core.Addons;
using WelreTo.Core.Gta;
using WelreTo.Core.Gta.Map;
using WelreTo.Core.Scenes;
using WelreTo.UI;
using Python.Runtime;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace WelreTo.Editor;

public sealed partial class EditorApp : IDisposable, IAddonHost
{
        /// <summary>
        /// With apply false this only reports whether the scene and the document differ, which the
        /// panel polls for its dirty mark; with apply true it also writes the differences into the
        /// document and the tracking maps.
        /// </summary>
        private bool SyncInterior(OpenInterior oi, bool apply)
        {
            bool changed = false;
            Quaternion inv = Quaternion.Conjugate(oi.Rot);
            // Iterates a copy because the apply branch removes entities from the document inside
            // the loop.
            foreach (var e in oi.Doc.Entities.ToList())
            {
                if (!oi.ObjOf.TryGetValue(e, out int id)) continue;
                var o = Scene.Find(id);
                if (o == null || o.Folder != oi.Folder)
                {
                    // deleted, or moved to another folder
                    if (o != null || mapDeleted.Contains(id))
                    {
                        changed = true;
                        if (apply) { oi.Doc.Remove(e); oi.ObjOf.Remove(e); intEntOf.Remove(id); }
                    }
                    continue;
                }
                // Placed holds the world transform last written for each prop. The rotation test
                // uses |dot| near 1, so q and -q count as the same rotation.
                if (!oi.Placed.TryGetValue(id, out var sent)
                    || Vector3.DistanceSquared(o.Position, sent.Item1) > 1e-10f
                    || MathF.Abs(MathF.Abs(Quaternion.Dot(o.Rotation, sent.Item2)) - 1f) > 1e-7f
                    || Vector3.DistanceSquared(o.Scale, sent.Item3) > 1e-10f)
                {
                    // Converts to interior-local space using the conjugate as the inverse
                    // rotation. Example: interior at (100,0,0) with identity rotation and a prop
                    // at (103,2,1) gives the local position (3,2,1).
                    Vector3 lp = Vector3.Transform(o.Position - oi.Pos, inv);
                    Quaternion lr = Quaternion.Normalize(inv * o.Rotation);
                    Vector3 s = new(o.Scale.X, o.Scale.X, o.Scale.Z);
                    changed = true;
                    if (apply)
                    {
                        e.Position = lp; e.Rotation = lr; e.Scale = s; oi.Doc.Modified = true;
                        oi.Placed[id] = (o.Position, o.Rotation, o.Scale);
                        // move to the room it now sits in, unless it is still inside its own
                        int was = oi.Doc.RoomAt(lp);
                        // Room 0 is never checked as a box, so a prop in room 0 moves into any
                        // positive room RoomAt finds for it.
                        var (_, rmn, rmx) = e.Room > 0 && e.Room < oi.Doc.Rooms.Count ? oi.Doc.Rooms[e.Room] : default;
                        // The room changes only when the prop has left its own room box and now
                        // lies inside another positive room.
                        if (!(e.Room > 0 && lp.X >= rmn.X && lp.X <= rmx.X && lp.Y >= rmn.Y && lp.Y <= rmx.Y && lp.Z >= rmn.Z && lp.Z <= rmx.Z) && was > 0)
                            e.Room = was;
                    }
                }
            }
            // props added since the last sync: create MLO entities
            foreach (var o in Scene.Objects)
            {
                if (o.Folder != oi.Folder || o.Gta.MapArchetype == null) continue;
                // Props that already have an interior entity are handled by the first loop.
                if (intEntOf.ContainsKey(o.Id)) continue;
                if (o.Id == placeGhost) continue;       // preview, not a prop
                changed = true;
                if (apply)
                {
                    // it may still belong to an outer map; props in this folder
                    // belong to the interior
                    if (entOf.TryGetValue(o.Id, out var mr)) { mr.Item1.Remove(mr.Item2); objOf.Remove(mr.Item2); entOf.Remove(o.Id); }
                    var ne = oi.Doc.Add(o.Gta.MapArchetype, Vector3.Transform(o.Position - oi.Pos, inv), Quaternion.Normalize(inv * o.Rotation), new Vector3(o.Scale.X, o.Scale.X, o.Scale.Z));
                    intEntOf[o.Id] = (oi, ne); oi.ObjOf[ne] = o.Id;
                    oi.Placed[o.Id] = (o.Position, o.Rotation, o.Scale);
                }
            }
            // Marks the document modified even when only deletions happened, so SaveInteriors
            // writes it.
            if (apply && changed) oi.Doc.Modified = true;
            return changed;
        }
        /// <summary>
        /// Returns the number of files written. A failure in one interior adds a message to errors
        /// and the loop continues with the next interior.
        /// </summary>
        private int SaveInteriors(string stream, List<string> errors, bool inPlace = false)
        {
            int n = 0;
            foreach (var oi in interiors.Values)
            {
                SyncInterior(oi, true);                 // picks up the scene edits
                // Interiors without edits are skipped, so unchanged files are not rewritten.
                if (!oi.Doc.Modified) continue;
                try
                {
                    var ytyp = oi.Doc.Save();
                    // over the source file in place, or into the stream folder
                    string outPath = inPlace && oi.FilePath != null ? oi.FilePath
                                   : Path.Combine(stream, oi.Doc.Name + ".ytyp");
                    // Creates the target folder, which may not exist yet in the stream folder.
                    Directory.CreateDirectory(Path.GetDirectoryName(outPath)!);
                    File.WriteAllBytes(outPath, ytyp);
                    n++;
                }
                catch (Exception ex) { errors.Add(oi.Doc.Name + ".ytyp: " + ex.Message); }
            }
            return n;
        }
        /// <summary>
        /// Drops the interior without saving. It also removes folder props that never got an
        /// entity, such as ones added since the last sync.
        /// </summary>
        private void CloseInterior(OpenInterior oi)
        {
            var ids = new HashSet<int>(oi.ObjOf.Values);
            Scene.Objects.RemoveAll(o => ids.Contains(o.Id) || (o.Folder == oi.Folder && o.Gta.MapArchetype != null));
            foreach (var id in ids) { intEntOf.Remove(id); Selected.Remove(id); }
            interiors.Remove(oi.Folder);
            Scene.Folders.Remove(oi.Folder);
            if (interiorActive == oi.Folder) interiorActive = null;
            // Called after Selected has been pruned, so listeners see the reduced selection.
            SelectionChanged();
        }
        private void InteriorsPanel()
        {
            // Nothing is drawn while no interior is open.
            if (interiors.Count == 0) return;
            Ui.Label("Interiors (MLO) open for editing", Theme.TextDim);
            foreach (var oi in interiors.Values.ToList())
            {
                ImGui.PushID(oi.Folder);
                if (ImGui.RadioButton("##iact", interiorActive == oi.Folder)) interiorActive = oi.Folder;
                Theme.Tip("New props go into this interior");
                ImGui.SameLine();
                // poll the 3D-side moves ~1/s to avoid syncing every prop every frame
                if (ImGui.GetTime() - interiorChangedTime > 1)
                {
                    interiorChangedTime = ImGui.GetTime(); interiorChanged.Clear();
                    foreach (var o in interiors.Values) if (SyncInterior(o, false)) interiorChanged.Add(o.Folder);
                }
                bool dirty = interiorChanged.Contains(oi.Folder) || oi.Doc.Modified;
                // Room index 0 is left out of the count, matching the e.Room > 0 tests in
                // SyncInterior.
                Ui.Text($"{oi.Doc.ArchetypeName ?? oi.Doc.Name}  {oi.Doc.Entities.Count} obj, {oi.Doc.Rooms.Count - 1} rooms{(dirty ? "  *" : "")}");
                ImGui.SameLine();
                // Closing is not blocked by unsaved edits; the status line only reports that they
                // were lost.
                if (ImGui.SmallButton("Close")) { if (dirty) SetStatus("Unsaved interior changes dropped: " + oi.Doc.Name); CloseInterior(oi); }
                ImGui.PopID();
            }
        }

        // how far the streamed world loads: 1 = editor defaults, 2 = double
        public float MapLodMult => Math.Clamp(Settings.MapViewDistance, 0.25f, 4f);
        /// <summary>
        /// The world path is active only with the setting on and the entity index built.
        /// </summary>
        private bool LodTreeOn => Settings.MapLodTree && worldEnts != null;
        // a prop from an open game map whose world entity is outside the current pick
        private bool WorldHidesEditable(SceneObject o)
        {
            // Props from non-game maps and selected props are never hidden, so the prop being
            // edited stays visible.
            if (!LodTreeOn || !entOf.TryGetValue(o.Id, out var me) || !me.Item1.FromGame
                || Selected.Contains(o.Id)) return false;
            int idx = worldEnts.Find(worldEnts.YmapIndex(me.Item1.Name), me.Item2.Index);
            // Returns false when the entity is not found in the index (idx -1).
            return idx >= 0 && !worldSelSet.Contains(idx);
        }
        // fills worldEnts in place and keeps a running pick of what's in range
        private void PumpWorldEntities()
        {
            if (!Settings.MapLodTree || world == null || game == null) return;
            // The index is built at most once. The task assigns worldEnts itself, and the checks
            // below treat null as not ready yet.
            if (worldEnts == null && worldEntsTask == null)
            {
                var (w, g) = (world, game);
                worldEntsTask = Task.Run(() => { worldEnts = new MloCatalog(w, g.ArchetypeMloNames).BuildEntityIndex(g.ArchetypeLodDist, Path.Combine(MapCacheDir, "world_entities.bin")); });
            }
            if (worldEnts == null) return;
            // publish a finished pick (on the main thread)
            if (worldSelTask != null && worldSelTask.IsCompleted)
            {
                (worldSel, worldSelNext) = (worldSelNext, worldSel);
                worldSelTask = null;
                worldSelSet.Clear(); worldSelSet.UnionWith(worldSel);
                worldSelGen++;
            }
            // pan or zoom: start a fresh pick (small drifts just keep the running one)
            Vector3 eye = Viewports[ActiveViewport].Camera.Eye;
            // Only one pick runs at a time. A new one starts when the camera has moved more than 8
            // units, or when the open map count or the view-distance multiplier has changed.
            if (worldSelTask == null && (Vector3.Distance(eye, worldSelCam) > 8f
                || worldSelMaps != mapDocs.Count || worldSelMult != MapLodMult))
            {
                worldSelCam = eye; worldSelMaps = mapDocs.Count; worldSelMult = MapLodMult;
                // Maps already open from disk are recorded by index so GatherWorld can skip their
                // entities.
                worldOpenMaps = new HashSet<int>(mapDocs.Keys.Select(worldEnts.YmapIndex).Where(i => i >= 0));
                var we = worldEnts; var mult = MapLodMult; var into = worldSelNext;     // closure locals: the fields may be reassigned
                worldSelTask = Task.Run(() => we.Select(cam: eye, mult: mult, into: into));
            }
        }
        // every 2 s: models used in the last 20 s stay; an unused template keeps
        // only its GPU copy, and is dropped once it is idle
        private void TrimWorldModels()
        {
            if (!LodTreeOn || ImGui.GetTime() - worldTrimTime < 2) return;
            worldTrimTime = ImGui.GetTime();
            // Instance keys of all scene props; models listed here are never freed by this pass.
            var props = Scene.Objects.Where(o => o.InstanceKey != null).Select(o => o.InstanceKey).ToHashSet();
            var backdrop = new HashSet<string>(this.backdrop.Select(o => o.InstanceKey));
            double now = ImGui.GetTime();
            // templates no scene prop uses: keep the GPU copy while shown, then release
            foreach (var (hash, tpl) in worldTpl)
                if (archSlots.TryGetValue(hash, out var s))
                {
                    // shown means the slot was used for drawing within the last 20 s. Shown
                    // templates are added to the keep set passed to the renderer at the end.
                    bool shown = now - s.LastUsed < 20;
                    if (shown) backdrop.Add(tpl.InstanceKey);
                    if (props.Contains(tpl.InstanceKey)) continue;
                    // A GPU-only template that has gone 20 s without drawing is released
                    // completely and must be loaded again.
                    if (s.GpuOnly && !shown)
                    {
                        s.GpuOnly = false; s.State = 0; s.Mesh = null; s.Ver = 0; tpl.Mesh = null;
                    }
                    else if (!s.GpuOnly && s.State == 2 && s.Mesh != null && !renderer.NeedsUpload(tpl))
                    {
                        s.GpuOnly = true; s.Mesh = null; tpl.Mesh = GpuOnlyStub;
                    }
                }
            // Slots without a world template that have gone unused for 20 s are freed, unless a
            // prop or the backdrop still uses their key. In that case the timer is refreshed, so
            // the key is only checked again 20 s later.
            foreach (var s in archSlots.Values)
                if (s.State == 2 && s.Mesh != null && !worldTpl.ContainsKey(s.Hash) && now - s.LastUsed >= 20)
                {
                    // still used by a prop or the backdrop: keep it
                    string key = "map:" + s.Hash.ToString("X8");
                    if (props.Contains(key) || backdrop.Contains(key)) { s.LastUsed = now; continue; }
                    s.State = 0; s.Mesh = null; s.Ver = 0;
                }
            renderer.KeepInstanceKeys = backdrop;
        }

        /// <summary>Release every world model that no scene or backdrop object uses.</summary>
        private void ReleaseWorldModels(bool collect)
        {
            // Keeps every model still used by a scene object or the backdrop.
            var keys = new HashSet<string>(Scene.Objects.Where(o => o.InstanceKey != null).Select(o => o.InstanceKey));
            foreach (var o in backdrop) if (o.InstanceKey != null) keys.Add(o.InstanceKey);
            int n = 0;
            // Unlike TrimWorldModels this ignores LastUsed and frees at once, GPU-only copies
            // included. Ver is reset, so the next load gives a fresh version.
            foreach (var s in archSlots.Values)
                if (s.State == 2 && !keys.Contains("map:" + s.Hash.ToString("X8")))
                {
                    s.State = 0; s.Mesh = null; s.Ver = 0; s.GpuOnly = false; n++;
                    if (worldTpl.TryGetValue(s.Hash, out var tpl)) tpl.Mesh = null;
                }
            worldWanted.Clear();                             // nothing stays queued for it
            renderer.KeepInstanceKeys = new HashSet<string>(backdrop.Select(o => o.InstanceKey));
            // The compacting collection runs only when something was freed and the caller asked
            // for it. GatherWorld's idle release passes false.
            if (n > 0 && collect)
            {
                GCSettings.LargeObjectHeapCompactionMode = GCLargeObjectHeapCompactionMode.CompactOnce;
                GC.Collect();
            }
        }

        // one template object per archetype holds the model that all its
        // world instances draw with
        private SceneObject WorldTemplate(ArchSlot s)
        {
            // a GPU-only slot keeps its template as it is
            if (s.GpuOnly && worldTpl.TryGetValue(s.Hash, out var kept)) return kept;
            if (!worldTpl.TryGetValue(s.Hash, out var tpl))
            {
                // Template ids count down from worldTplNext, and IsWorldTemplate recognizes them
                // by id alone.
                tpl = new SceneObject { Id = worldTplNext--, Name = s.Name ?? s.Hash.ToString("X8"),
                                        InstanceKey = "map:" + s.Hash.ToString("X8"), Mesh = s.Mesh };
                worldTpl[s.Hash] = tpl;
                tpl.Gta.MapArchetype = s.Name;               // no model path; renders via InstanceKey
                tpl.Gta.Role = GtaRole.Map;
                // The version is stored on the slot, so a template made again for the same mesh
                // gets the same version. After a release Ver is 0, and Touch issues a new one.
                if (s.Ver != 0) tpl.Version = s.Ver; else { tpl.Touch(); s.Ver = tpl.Version; }
            }
            else if (!ReferenceEquals(tpl.Mesh, s.Mesh))
            {
                // A changed mesh updates the template the same way, keeping the version tied to
                // the mesh that is in use.
                tpl.Mesh = s.Mesh; if (s.Ver != 0) tpl.Version = s.Ver; else { tpl.Touch(); s.Ver = tpl.Version; }
            }
            return tpl;
        }
        // a third of the dedicated video memory, 1.5 to 6 GB; halved while the
        // world isn't drawn
        private long MapTextureBudget()
        {
            // A negative value means not queried yet, so the adapter is asked only once. A failed
            // query stores 0, which clamps to the minimum.
            if (videoMemory < 0)
                try
                {
                    using var dxgi = gpu.Device.QueryInterface<SharpDX.DXGI.Device>();
                    using var adapter = dxgi.Adapter;
                    videoMemory = (long)adapter.Description.DedicatedVideoMemory;
                }
                catch { videoMemory = 0; }
            // 3L<<29 is 1.5 GiB and 6L<<30 is 6 GiB. For example, 12 GiB of VRAM gives 4 GiB, and
            // 3 GiB gives 1 GiB, which is raised to 1.5 GiB.
            long budget = Math.Clamp(videoMemory / 3, 3L << 29, 6L << 30);
            return WorldDrawOff ? budget / 2 : budget;
        }
        private bool IsWorldTemplate(SceneObject o) => o != null && o.Id <= -2000000;
        // loaded, or kept on the GPU only
        private bool WorldReady(ArchSlot s) => s.State == 2 && s.Mesh != null || s.GpuOnly;

        // queue the picked entities' models, nearest relative to their size
        // first, and draw those that are ready
        private void GatherWorld(Vector4[] planes, Vector3 eye, float pix, float vr2)
        {
            // While the world is off nothing is queued. After 20 s of idling the models are
            // released once, without a forced collection, and worldReleased prevents a repeat
            // until drawing resumes.
            if (!LodTreeOn || WorldDrawOff)
            {
                worldWanted.Clear();
                if (worldIdleSince < 0) worldIdleSince = ImGui.GetTime();
                if (LodTreeOn && !worldReleased && ImGui.GetTime() - worldIdleSince > 20)
                {
                    worldReleased = true;
                    ReleaseWorldModels(false);
                }
                return;
            }
            worldIdleSince = -1; worldReleased = false;
            worldNow = ImGui.GetTime();
            worldWanted.Clear(); worldBlocked.Clear(); worldFallbackDrawn.Clear();
            var we = worldEnts;
            foreach (int i in worldSel)
            {
                // By reference, so the entity struct in the index array is not copied.
                ref var e = ref we.E[i];
                if (e.Mlo) continue;
                if (worldOpenMaps.Contains(e.Ymap)) continue;        // a map from disk draws it
                if (!archSlots.TryGetValue(e.Arch, out var s)) s = Slot(e.Arch);
                if (WorldReady(s) || s.State == 3) continue;
                // An unready child blocks its parent. Further down, all children of that parent
                // are skipped and the parent or a ready ancestor is drawn instead.
                if (e.Parent >= 0) worldBlocked.Add(e.Parent);       // the parent draws instead
                if (s.State == 0)
                {
                    // Priority is squared distance divided by squared size, and lower loads first.
                    // Example: an entity 100 m away with size 20 gets 10000/400 = 25. The same
                    // entity outside a frustum plane gets 25*4+10000 = 10100, so on-screen models
                    // come first.
                    float centerD = Vector3.DistanceSquared(e.Pos, eye);
                    // Size is at least 5 before scaling, so tiny archetypes are not pushed to the
                    // front of the queue.
                    float sz = MathF.Max(game?.ArchetypeSize(e.Arch) ?? NodeRow, 5f) * MathF.Max(e.ScaleXY, e.ScaleZ);
                    centerD /= sz * sz;
                    foreach (var p in planes)
                        if (p.X * e.Pos.X + p.Y * e.Pos.Y + p.Z * e.Pos.Z + p.W < -sz) { centerD = centerD * 4f + 10000f; break; }
                    // Each archetype keeps its best score over all of its instances.
                    if (!worldWanted.TryGetValue(e.Arch, out var cur) || centerD < cur) worldWanted[e.Arch] = centerD;
                }
                // A not-ready slot is marked as used too, so TrimWorldModels leaves it alone while
                // it is still wanted.
                s.LastUsed = worldNow;
            }
            foreach (int i in worldSel)
            {
                ref var e = ref we.E[i];
                if (e.Mlo || worldOpenMaps.Contains(e.Ymap)) continue;
                // Children of a blocked parent are all hidden, ready or not, so a parent and its
                // children are never drawn at the same time.
                if (e.Parent >= 0 && worldBlocked.Contains(e.Parent)) continue;
                DrawWorldEntity(i, planes, eye, pix, vr2);
            }
            // a child that isn't ready shows its nearest ready ancestor instead,
            // so nothing pops out of existence
            worldFallbacks = 0;
            foreach (int i in worldBlocked)
            {
                int p = i;
                // Walks up the parent chain until it reaches a ready ancestor. If there is none, p
                // ends at -1 and nothing is drawn for this branch.
                for (; p >= 0; p = we.E[p].Parent)
                {
                    ref var e = ref we.E[p];
                    if (archSlots.TryGetValue(e.Arch, out var s) && WorldReady(s)) break;
                    // ancestors not yet resident are queued too
                    if (!archSlots.TryGetValue(e.Arch, out s)) s = Slot(e.Arch);
                    // Ancestors are queued by plain distance over size, with no off-screen
                    // penalty.
                    if (s.State == 0)
                    {
                        float szA = MathF.Max(game?.ArchetypeSize(e.Arch) ?? NodeRow, 5f) * MathF.Max(e.ScaleXY, e.ScaleZ);
                        float dA = Vector3.DistanceSquared(e.Pos, eye) / (szA * szA);
                        if (!worldWanted.TryGetValue(e.Arch, out var curA) || dA < curA) worldWanted[e.Arch] = dA;
                    }
                }
                // The set makes sure an ancestor shared by several blocked parents is drawn once.
                if (p >= 0 && worldFallbackDrawn.Add(p)) { worldFallbacks++; DrawWorldEntity(p, planes, eye, pix, vr2); }
            }
        }
        /// <summary>
        /// The mask holds one bit per hour in its low 24 bits. Without game data every hour is on.
        /// </summary>
        private bool ShownAtThisHour(uint arch)
        {
            uint mask = game?.ArchetypeHours(arch) ?? 0xFFFFFF;
            if ((mask & 0xFFFFFF) == 0xFFFFFF) return true;      // all 24 hours set: always on
            // Wraps any hour into 0..23: Hour -1.5 floors to -2, (-2 % 24 + 24) % 24 is 22, and
            // 25.3 gives 1.
            int h = ((int)MathF.Floor(Hour) % 24 + 24) % 24;
            return (mask >> h & 1) != 0;
        }
        private void DrawWorldEntity(int i, Vector4[] planes, Vector3 eye, float pix, float vr2)
        {
            ref var e = ref worldEnts.E[i];
            // Only ready models are drawn; the rest are covered by GatherWorld's queue and
            // fallbacks.
            if (!archSlots.TryGetValue(e.Arch, out var s) || !WorldReady(s)) return;
            if (!ShownAtThisHour(e.Arch)) return;            // time-flagged to other hours
            float sMax = MathF.Max(e.ScaleXY, e.ScaleZ);
            Vector3 center = (s.Min + s.Max) * 0.5f;
            // Bounding sphere in world space: the model box center is scaled and rotated, then
            // offset by the entity position, and the radius is half the box diagonal times the
            // larger scale.
            Vector3 wc = e.Pos + Vector3.Transform(center * new Vector3(e.ScaleXY, e.ScaleXY, e.ScaleZ), e.Rot);
            float radius = (s.Max - s.Min).Length() * 0.5f * sMax;
            foreach (var p in planes)
                if (p.X * wc.X + p.Y * wc.Y + p.Z * wc.Z + p.W < -radius) return;
            s.LastUsed = worldNow;
            float d = Vector3.Distance(wc, eye);
            // Screen-size cull: radius/d approximates the angular size, and spheres smaller than
            // pix*WorldPixCull are dropped unless the eye is inside them.
            if (pix > 0 && d > radius && radius / d < pix * WorldPixCull) return;
            // vr2 is a squared range compared with the distance to the sphere's surface. Zero or
            // less turns this test off, as pix does above.
            if (vr2 > 0 && MathF.Max(0, d - radius) is var dd && dd * dd > vr2) return;
            var tpl = WorldTemplate(s);
            if (!instGroups.TryGetValue(tpl.InstanceKey, out var g)) instGroups[tpl.InstanceKey] = g = new();
            // The first template sets the group's mesh. An entity whose template mesh differs is
            // left out of that group for the rest of the pass.
            if (g.Template == null) g.Template = tpl;
            else if (!ReferenceEquals(g.Template.Mesh, tpl.Mesh)) return;
            // All three arrays double together and stay the same length, indexed by g.Count.
            if (g.Count == g.Worlds.Length)
            {
                Array.Resize(ref g.Worlds, g.Worlds.Length * 2);
                Array.Resize(ref g.Objs, g.Worlds.Length);
                Array.Resize(ref g.Ents, g.Worlds.Length);
            }
            // MapVisible counts entities placed into groups.
            g.Objs[g.Count] = tpl; g.Ents[g.Count] = i; g.Worlds[g.Count++] = e.World; MapVisible++;
        }
        // the drawn world meshes near c as shadow casters; matrices are
        // grouped per archetype
        private List<(SceneObject, Matrix4x4[], int)> WorldShadowCasters(Vector3 c, float r, ref long ver, float minRadius = 0)
        {
            // A new list is returned on each call. The per-archetype matrix lists are reused and
            // cleared, and groups left empty are not returned.
            shadowList = new();
            if (!LodTreeOn || WorldDrawOff) return shadowList;
            foreach (var (_, m) in shadowGroups.Values) m.Clear();
            var we = worldEnts;
            // The same entities GatherWorld drew: picked entities whose parent is not blocked,
            // plus the ancestors drawn as fallbacks.
            foreach (int i in worldSel.Where(x => we.E[x].Parent < 0 || !worldBlocked.Contains(we.E[x].Parent))
                                  .Concat(worldFallbackDrawn))
            {
                ref var e = ref we.E[i];
                if (e.Mlo || !archSlots.TryGetValue(e.Arch, out var s)) continue;
                if (!(s.State == 2 && s.Mesh != null || s.GpuOnly)) continue;
                float rad = (s.Max - s.Min).Length() * 0.5f * MathF.Max(e.ScaleXY, e.ScaleZ);
                if (rad < minRadius) continue;
                // Range is tested as a square on X and Y only, widened by the caster's radius;
                // height is ignored.
                if (MathF.Abs(e.Pos.X - c.X) > r + rad || MathF.Abs(e.Pos.Y - c.Y) > r + rad) continue;
                if (!shadowGroups.TryGetValue(e.Arch, out var g)) shadowGroups[e.Arch] = g = (null, new());
                g.Item2.Add(e.World);
                // the version sum changes whenever the caster set does
                ver += i * 31 + s.Ver;
            }
            foreach (var (arch, (_, mats)) in shadowGroups)
                if (mats.Count > 0 && archSlots.TryGetValue(arch, out var s))
                    shadowList.Add((WorldTemplate(s), mats.ToArray(), mats.Count));
            return shadowList;
        }
        private void WorldPriorities(Vector3 eye)
        {
            // Priority only drops; each slot keeps the lowest wanted value it has been given.
            if (!LodTreeOn) return;                     // queued entries would never be consumed
            foreach (var (arch, d) in worldWanted)
                if (archSlots.TryGetValue(arch, out var s) && s.State == 0)
                    s.Priority = MathF.Min(s.Priority, d);
        }
        // select a world entity: in its open map, or once that map has loaded
        private bool OpenWorldEntity(int ent)
        {
            // Returns false for an invalid index or a map not in the world list. Otherwise it
            // returns true, either after selecting now or after queueing the load.
            if (worldEnts == null || ent < 0 || ent >= worldEnts.E.Length) return false;
            var e = worldEnts.E[ent];
            string ymap = worldEnts.Ymaps[e.Ymap];
            var info = world?.Ymaps.FirstOrDefault(x => string.Equals(x.Name, ymap, StringComparison.OrdinalIgnoreCase));
            if (info is null) return false;
            // When the map is already open, the entity is selected at once by its index within
            // that map.
            if (mapDocs.TryGetValue(ymap, out var doc)) { SelectMapEntity(doc, e.Index); return true; }
            // The selection is stored until the map finishes loading, and the map is queued only
            // once even if this is called again.
            pendingWorldSelect = (ymap, e.Index);
            if (!mapLoadQueue.Contains(info)) mapLoadQueue.Enqueue(info);
            SetStatus("Opening " + ymap + " for editing...");
            return true;
        }
}
