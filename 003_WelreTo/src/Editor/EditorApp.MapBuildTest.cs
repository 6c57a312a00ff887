/*
 * Runs a scripted check of the editor's map mode as a coroutine, yielding waits and frame counts
 * so the editor keeps running between steps. It loads the game folder, moves to a fixed point and
 * waits for models to stream in. It then checks edit, undo and redo on a new box and on a game
 * model, and building a room plan. It also checks saving a stream folder, view-radius culling, the
 * .mmx round trip, and copy and paste into model mode. The steps share Scene, entOf, archSlots,
 * Settings and ImGuiBackend.SyntheticInput and must run in order, since later steps reuse the box
 * and game model from earlier ones.
 */
using WelreTo.Core.Addons;
using WelreTo.Core.Gta.Map;
using WelreTo.Core.Mesh;
using WelreTo.Core.Scenes;
using WelreTo.Core.Tools;
using WelreTo.UI;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Windows.Forms;

namespace WelreTo.Editor
{
    public sealed partial class EditorApp : IDisposable, IAddonHost
    {
        /// <summary>
        /// Nothing runs until the returned sequence is enumerated; each yielded object is handed to
        /// the caller, and the next step runs only when the caller resumes the enumeration.
        /// </summary>
        IEnumerable<object> MapBuildTest(string gtaFolder)
        {
            Fresh();
            SetMapMode(true);
            ClearMapBuild();
            // Loading starts only when no game is loaded and no load task is still running, so a
            // load already in progress is waited on rather than started twice; the folder setting
            // is stored first.
            if (game == null) { Settings.GtaFolder = gtaFolder; if (gameTask == null || gameTask.IsCompleted) StartGameLoad(gtaFolder); }
            yield return Until(() => game != null || gameError != null, 400);
            yield return Until(() => world != null, 600);
            // Every later step needs the world, so without it the test records a failure carrying
            // gameError, leaves map mode and stops.
            if (world == null) { Expect(false, "map index " + gameError); SetMapMode(false); yield break; }

            // Later checks measure distance to this point in X and Y only, with limits of 80 and
            // 150; Z is not compared.
            var legion = new Vector3(195f, -934f, 30f);
            GoTo(legion);
            var cam = Viewports[ActiveViewport].Camera;
            cam.Distance = 70f; cam.Pitch = PlayStepDown;
            LoadAreaAt(legion, 15f);
            // Besides an empty queue, the wait needs more than 100 entities and more than 60
            // archetype slots in state 2, which is the state the game-model search further down
            // filters on.
            yield return Until(() => mapLoadQueue.Count == 0 && mapLoadTask == null && entOf.Count > 100 && archSlots.Values.Count(a => a.State == 2) > 60, 240);
            yield return Settle(() => archLoading == 0, 60);

            // 1. the map is editable: new objects go on the map, in the build folder
            AddPrimitive(CreateKind.Box);
            // Current is taken to be the box just added; the message uses ?. for a null box, but
            // the steps after it dereference box directly.
            var box = Current;
            Expect(box != null && MapEditable(box) && box.Folder == MapBuildFolder
                && (new Vector2(box.Position.X, box.Position.Y) - new Vector2(legion.X, legion.Y)).Length() < 80,
                $"box made on the map at {box?.Position.X:0.0}, {box?.Position.Y:0.0}, {box?.Position.Z:0.0} (in '{box?.Folder}')");
            SetLevel(SubObject.Vertex);
            Expect(Level == SubObject.Vertex, "edit mode works in MAP mode on what is modeled here");
            // Vector3 is a struct, so v0 keeps the vertex position from before the edit.
            var v0 = box.Mesh.Verts[0];
            Do("Pull a vertex", () => { box.Mesh.Verts[0] += new Vector3(0, 0, 1); box.Touch(); });
            DoUndo();
            // The object is looked up again by Id, so the check reads whatever instance the scene
            // holds after undo.
            box = Scene.Find(box.Id);
            Expect(Vector3.Distance(box.Mesh.Verts[0], v0) < 1e-5f, "undo restores the edited mesh in MAP mode");
            DoRedo();
            box = Scene.Find(box.Id);
            Expect(Vector3.Distance(box.Mesh.Verts[0], v0 + new Vector3(0, 0, 1)) < 1e-5f, "redo too");
            SetLevel(SubObject.Object);

            // 2. Plan on the map turns into MLO rooms around where the box is
            Scene.Plan = new RoomPlanData();
            OpenPlanOnMap();
            // The origin is read after OpenPlanOnMap, so it is the origin that call left in the
            // fresh plan.
            var org = new Vector3(Scene.Plan.OriginX, Scene.Plan.OriginY, Scene.Plan.OriginZ);
            // Room a spans x 0 to 5 and room b spans x 5 to 9, so they share the edge at x = 5,
            // where the opening at (5, 2) sits.
            Scene.Plan.Rooms.Add(new PlanRoom { Name = "a", X0 = 0, Y0 = 0, X1 = 5, Y1 = 4 });
            Scene.Plan.Rooms.Add(new PlanRoom { Name = "b", X0 = 5, Y0 = 0, X1 = 9, Y1 = 4 });
            Scene.Plan.Openings.Add(new PlanOpening { X = 5, Y = 2 });
            BuildPlan();
            planOpen = false;
            var rooms = Scene.Objects.Where(o => o.Folder == PlanFolder && o.GtaType == GtaObjectType.Room).ToList();
            // Each built room must lie within 12 of the plan origin, and the origin must lie
            // within 80 of the start point, so the rooms sit near the box.
            Expect(rooms.Count == 2 && rooms.All(r => Vector3.Distance(r.Position, org) < 12)
                && (new Vector2(org.X, org.Y) - new Vector2(legion.X, legion.Y)).Length() < 80,
                $"MLO rooms built on the ground of the map ({rooms.Count} rooms around {org.X:0}, {org.Y:0}, {org.Z:0.0})");

            // 3. editing a model that is already on the map
            var ent = Scene.Objects.Where(o => entOf.TryGetValue(o.Id, out var p) && p.Doc.FromGame && !p.Ent.IsMlo
                && archSlots.TryGetValue(p.Ent.ArchetypeHash, out var s) && s.State == 2 && o.Mesh.Faces.Count > 20)
                .OrderBy(o => Vector3.DistanceSquared(o.Position, legion)).FirstOrDefault();
            // ent is the object nearest the start point that came from a game .ymap, is not an
            // MLO, has a state-2 archetype and more than 20 faces.
            Expect(ent != null, "a game model near the square");
            if (ent != null)
            {
                var doc = entOf[ent.Id].Doc;
                // The entity count and mesh reference are kept to show that opening the model in
                // place takes one entity out of its document and gives the object a new mesh.
                var beforeEnts = doc.Entities.Count;
                var before = ent.Mesh;
                SelectOnly(ent);
                SetLevel(SubObject.Vertex);
                Expect(Level == SubObject.Vertex && MapEditable(ent) && !ReferenceEquals(ent.Mesh, before) && doc.Entities.Count == beforeEnts - 1,
                    $"game model {ent.Name} opened in place: own mesh copy, entity left its .ymap ({beforeEnts} -> {doc.Entities.Count})");
                Do("Edit", () => { ent.Mesh.Verts[0] += new Vector3(0, 0, 0.5f); ent.Touch(); });
                // The vertex is raised 0.5 and the threshold is 0.4, so the old mesh must still
                // hold the unraised vertex.
                Expect(!ReferenceEquals(before, ent.Mesh) && Vector3.Distance(before.Verts[0], ent.Mesh.Verts[0]) > 0.4f,
                    "the other places using that model keep the original");
                yield return Frames(3);

                // Delete four faces and undo them through the real keys: the view has to draw the restored mesh.
                var faces0 = ent.Mesh.Faces.Count;
                var s0 = SubSel(ent);
                // Faces 0 to 3 are selected; the search above only picks models with more than 20
                // faces, so these indices exist.
                s0.Clear(); for (var i = 0; i < 4; i++) s0.Faces.Add(i);
                yield return Frames(3);
                // Synthetic input is switched on for the posted keys, and switched off after the
                // box check and at the end of the paste checks.
                ImGuiBackend.SyntheticInput = true;
                // Each key press is posted as a down event, two frames, an up event and four more
                // frames.
                PostKey(Keys.Delete, true); yield return Frames(2); PostKey(Keys.Delete, false); yield return Frames(4);
                var faces1 = Scene.Find(ent.Id).Mesh.Faces.Count;
                // Version is recorded in the deleted state: after Ctrl+Z the object's version must
                // differ from it, and the renderer's DebugVersion must match the new one.
                var vDel = Scene.Find(ent.Id).Version;
                PostKey(Keys.ControlKey, true); PostKey(Keys.Z, true); yield return Frames(2);
                PostKey(Keys.Z, false); PostKey(Keys.ControlKey, false); yield return Frames(4);
                var faces2 = Scene.Find(ent.Id).Mesh.Faces.Count;
                var undone = Scene.Find(ent.Id);
                Expect(undone.Version != vDel && renderer.DebugVersion(undone) == undone.Version,
                    $"after Ctrl+Z the view draws the restored mesh (object v{undone.Version}, view v{renderer.DebugVersion(undone)}, deleted state v{vDel})");
                // If one Ctrl+Z did not bring back the count, a second undo runs, but the check
                // below still uses faces2; faces3 only adds the second count to the message.
                if (faces2 != faces0) { DoUndo(); yield return Frames(3); }
                var faces3 = Scene.Find(ent.Id).Mesh.Faces.Count;
                Expect(faces1 == faces0 - 4 && faces2 == faces0,
                    $"MAP mode: delete 4 faces then Ctrl+Z brings them back ({faces0} -> {faces1} -> undo {faces2}{(faces3 != faces2 ? $" -> 2nd undo {faces3}" : "")}) [{Undo.UndoName}]");
                // And the redo that takes them away again
                DoRedo(); yield return Frames(3);
                Expect(Scene.Find(ent.Id).Mesh.Faces.Count == faces0 - 4, "redo deletes them again");
                // Undoing the redo puts the model back at faces0 before the selection moves on.
                DoUndo(); yield return Frames(3);
                ent = Scene.Find(ent.Id);
                SetLevel(SubObject.Object);
                yield return Frames(2);

                // The same on the box made above: delete a face and undo it.
                var boxObj = Scene.Find(box.Id);
                SelectOnly(boxObj);
                SetLevel(SubObject.Vertex);
                yield return Frames(3);
                // faces2 and vDel are reused here for the box's face count before and after
                // deleting face 0.
                faces2 = boxObj.Mesh.Faces.Count;
                var s1 = SubSel(boxObj);
                s1.Clear(); s1.Faces.Add(0);
                yield return Frames(3);
                Note($"box selection before delete: {SubSel(boxObj).Faces.Count} face(s), level {Level}");
                PostKey(Keys.Delete, true); yield return Frames(2); PostKey(Keys.Delete, false); yield return Frames(4);
                vDel = Scene.Find(boxObj.Id).Mesh.Faces.Count;
                PostKey(Keys.ControlKey, true); PostKey(Keys.Z, true); yield return Frames(2);
                PostKey(Keys.Z, false); PostKey(Keys.ControlKey, false); yield return Frames(4);
                Expect(vDel == faces2 - 1 && Scene.Find(boxObj.Id).Mesh.Faces.Count == faces2,
                    $"MAP mode box: delete faces then Ctrl+Z ({faces2} -> {vDel} -> {Scene.Find(boxObj.Id).Mesh.Faces.Count})");

                SetLevel(SubObject.Object);
                // The game model is selected again so the screenshot is taken with it selected at
                // object level.
                SelectOnly(Scene.Find(ent.Id));
                ImGuiBackend.SyntheticInput = false;
                SetLevel(SubObject.Object);
                yield return Frames(5);
                yield return Shot("map_build");

                // 4. save: a folder you could drop into mods/. Everything that was modeled is written, not only what is on screen.
                var outFolder = StPath("map_build_out"); if (Directory.Exists(outFolder)) Directory.Delete(outFolder, true);
                // The output folder is deleted first, so the files listed below come only from
                // this save.
                var wrote = SaveMaps(outFolder);
                var build = Path.Combine(outFolder, "stream", "build");
                // Only file names are kept, including those in subfolders; a missing build folder
                // gives an empty list, so the check fails instead of throwing.
                var files = Directory.Exists(build) ? Directory.GetFiles(build, "*", SearchOption.AllDirectories).Select(Path.GetFileName).ToList() : new List<string>();
                Note("build files: " + string.Join(", ", files.Take(20)) + (mapBuildReport?.Warnings.Count > 0 ? "  warnings: " + string.Join(" | ", mapBuildReport.Warnings.Take(4)) : ""));
                // The build needs at least two .ydr files, a .ytyp, a .ymap with "_milo_" in its
                // name and an "_exterior.ymap".
                Expect(files.Count(f => f.EndsWith(".ydr")) >= 2 && files.Any(f => f.EndsWith(".ytyp")) && files.Any(f => f.Contains("_milo_") && f.EndsWith(".ymap")) && files.Any(f => f.EndsWith("_exterior.ymap")),
                    $"saved with the map: {files.Count(f => f.EndsWith(".ydr"))} models, ytyp, MLO placement, exterior entities in stream/build ({wrote} files)"
                    + (mapBuildReport?.Errors.Count > 0 ? " errors: " + string.Join(" | ", mapBuildReport.Errors) : ""));
                // the extracted entity is out of its .ymap
                var relDoc = MapDocument.Load(File.ReadAllBytes(Path.Combine(outFolder, "stream", doc.Name + ".ymap")), doc.Name + ".ymap");
                // The saved copy of the source .ymap must hold one entity fewer than before
                // editing, matching the count seen when the model was opened.
                Expect(relDoc.Entities.Count == beforeEnts - 1, $"the edited model's original entity is gone from {doc.Name}.ymap ({beforeEnts} -> {relDoc.Entities.Count})");
                // where it was made is where it ended up: the build is in the world, not at the origin
                var exterior = Directory.GetFiles(build, "*_exterior.ymap", SearchOption.AllDirectories).FirstOrDefault();
                if (exterior != null)
                {
                    var extDoc = MapDocument.Load(File.ReadAllBytes(exterior), Path.GetFileName(exterior));
                    // An empty exterior .ymap counts as a failure; otherwise every entity must be
                    // within 150 of the start point in X and Y.
                    bool near = extDoc.Entities.Count > 0 && extDoc.Entities.All(e => (new Vector2(e.Position.X, e.Position.Y) - new Vector2(legion.X, legion.Y)).Length() < 150);
                    Expect(near, $"the build is placed on the map where it was made ({extDoc.Entities.Count} exterior entities around Legion Square: {string.Join(", ", extDoc.Entities.Take(4).Select(e => $"{e.Archetype} at {e.Position.X:0}, {e.Position.Y:0}, {e.Position.Z:0}"))})");
                }

                // 5. the source map draws only what is near the camera
                var far = Scene.Add("far_box", Primitives.Box(4, 4, 4, 1, 1, 1, 0), Viewports[ActiveViewport].Camera.Eye + new Vector3(900, 0, 0));
                far.Folder = MapBuildFolder;
                // The radius settings are saved here and restored after both culling checks.
                var was = Settings.MapViewRadiusOn; var wasR = Settings.MapViewRadius;
                Settings.MapViewRadiusOn = false; UpdateMapCull();
                // Three states are sampled: radius off draws the far box, radius 300 culls it, and
                // selecting it brings it back into mapLive.
                bool drawnAll = mapLive.Contains(far);
                Settings.MapViewRadiusOn = true; Settings.MapViewRadius = 300; UpdateMapCull();
                bool hiddenNear = !mapLive.Contains(far) && mapCulled.Contains(far.Id);
                var liveNow = mapLive.Count; var total = Scene.Objects.Count;
                SelectOnly(far); UpdateMapCull();
                bool pickable = mapLive.Contains(far);
                Selected.Clear();
                Settings.MapViewRadiusOn = was; Settings.MapViewRadius = wasR;
                // The far box is removed directly from the list, not through Do, so it leaves no
                // undo entry.
                Scene.Objects.Remove(far);
                UpdateMapCull();
                Expect(drawnAll && hiddenNear && pickable,
                    $"view radius 300 m: an object 900 m away is not drawn nor picked ({liveNow} of {total} drawn), it is with the setting off, and when it is selected");

                // and the game models on the map, which here is most of what is on screen
                Settings.MapViewRadiusOn = false; yield return Frames(4);
                var drawnOff = MapVisible;
                // With the radius at 150, fewer game models must be visible than with it off.
                Settings.MapViewRadiusOn = true; Settings.MapViewRadius = 150; mapLiveCount = -1; yield return Frames(4);
                var drawnOn = MapVisible;
                Settings.MapViewRadiusOn = was; Settings.MapViewRadius = wasR; mapLiveCount = -1;
                Expect(drawnOn < drawnOff, $"with the view radius the far game models are not drawn either ({drawnOff} models drawn -> {drawnOn})");
                yield return Frames(2);

                // Save what is modeled on the map to a .mmx and open it back onto the map.
                var mmx = StPath("map_work.mmx"); if (File.Exists(mmx)) File.Delete(mmx);
                // built is taken before saving so the count and total face count can be compared
                // after the file is read back and after reopening.
                var built = Scene.Objects.Where(MapEditable).ToList();
                var builtFaces = built.Sum(o => o.Mesh.Faces.Count);
                var boxPos = Scene.Find(box.Id).Position;
                // The saved .mmx is read with SceneIO.Load, apart from the editor scene, and no
                // loaded object may carry a MapArchetype.
                bool saved = SaveMapWork(false, mmx, StPath("map_work_res"));
                var round = File.Exists(mmx) ? SceneIO.Load(mmx) : null;
                Expect(saved && round != null && round.Objects.Count == built.Count && round.Objects.Sum(o => o.Mesh.Faces.Count) == builtFaces
                    && round.Objects.All(o => o.Gta.MapArchetype == null),
                    $"MAP mode Save writes what is modeled on the map to a .mmx ({round?.Objects.Count} of {built.Count} objects, {round?.Objects.Sum(o => o.Mesh.Faces.Count)} of {builtFaces} faces, no game entity) and the title says {form.Text}");
                // Removal runs inside Do, so the editor records it like an edit.
                Do("clear build", () => Scene.Objects.RemoveAll(o => built.Any(b => b.Id == o.Id)));
                yield return Frames(3);
                OpenFile(mmx);
                yield return Frames(5);
                var backed = Scene.Objects.Where(MapEditable).ToList();
                // The reopened box is matched by position within 0.01 of where it was saved.
                var backedBox = backed.FirstOrDefault(o => Vector3.Distance(o.Position, boxPos) < 0.01f);
                Expect(MapMode && backed.Count == built.Count && backed.Sum(o => o.Mesh.Faces.Count) == builtFaces && backedBox != null && entOf.Count > 0,
                    $"MAP mode Open puts the .mmx back on the map, same place, editable ({backed.Count} objects, {backed.Sum(o => o.Mesh.Faces.Count)} faces), the map stays loaded ({entOf.Count} game entities)");
                if (backedBox != null)
                {
                    SelectOnly(backedBox); SetLevel(SubObject.Vertex);
                    yield return Frames(2);
                    Expect(Level == SubObject.Vertex, "the reopened box can be edited");
                    SetLevel(SubObject.Object);
                }
                // gProp is the game-entity object nearest the camera target with between 21 and
                // 4999 faces.
                var gProp = Scene.Objects.Where(o => entOf.ContainsKey(o.Id) && o.Mesh.Faces.Count > 20 && o.Mesh.Faces.Count < 5000)
                    .OrderBy(o => Vector3.DistanceSquared(o.Position, Viewports[ActiveViewport].Camera.Target)).FirstOrDefault();
                if (gProp == null) Note("no game prop near the square to copy");
                else
                {
                    var gPos = gProp.Position;
                    // vDel and mmx are reused for the prop's face count and name, which the paste
                    // check and its message compare against.
                    vDel = gProp.Mesh.Faces.Count;
                    mmx = gProp.Name;
                    SelectOnly(gProp);
                    SetLevel(SubObject.Object);
                    yield return Frames(2);
                    ImGuiBackend.SyntheticInput = true;
                    PostKey(Keys.ControlKey, true); PostKey(Keys.C, true); yield return Frames(2); PostKey(Keys.C, false); PostKey(Keys.ControlKey, false);
                    yield return Frames(2);
                    var copied = ClipboardCount;
                    // Leaving map mode before pasting checks that the clipboard survives the
                    // switch into model mode.
                    SetMapMode(false);
                    yield return Frames(6);
                    // The pasted object is taken as the first one added after this count.
                    var countBefore = Scene.Objects.Count;
                    PostKey(Keys.ControlKey, true); PostKey(Keys.V, true); yield return Frames(2); PostKey(Keys.V, false); PostKey(Keys.ControlKey, false);
                    yield return Frames(3);
                    var pasted = Scene.Objects.Skip(countBefore).FirstOrDefault();
                    Expect(!MapMode && copied == 1 && pasted != null && Vector3.Distance(pasted.Position, gPos) < 0.01f
                        && pasted.Mesh.Faces.Count == vDel && pasted.Gta.MapArchetype == null && pasted.InstanceKey == null,
                        $"Ctrl+C on the map ({mmx}, {vDel} faces), Ctrl+V in MODEL mode: pasted at the same place, own mesh, editable ({pasted?.Name}, {pasted?.Mesh.Faces.Count} faces)");
                    if (pasted != null)
                    {
                        SelectOnly(pasted); SetLevel(SubObject.Vertex);
                        yield return Frames(2);
                        Expect(Level == SubObject.Vertex, "the pasted prop can be edited");
                        SetLevel(SubObject.Object);
                    }
                    // paste at the 3D cursor
                    Cursor3D = new Vector3(5, 5, 0);
                    PostKey(Keys.ControlKey, true); PostKey(Keys.ShiftKey, true); PostKey(Keys.V, true); yield return Frames(2);
                    PostKey(Keys.V, false); PostKey(Keys.ShiftKey, false); PostKey(Keys.ControlKey, false);
                    yield return Frames(3);
                    // The object pasted at the 3D cursor is taken as the last one in the list and
                    // must differ from the first paste.
                    var placed = Scene.Objects.LastOrDefault();
                    Expect(placed != null && placed != pasted && Vector3.Distance(placed.Position, Cursor3D) < 0.01f,
                        $"Ctrl+Shift+V pastes it at the 3D cursor ({placed?.Position.X:0.0}, {placed?.Position.Y:0.0})");
                    // Two undos remove the two pastes, so the object count must return to
                    // countBefore.
                    DoUndo(); DoUndo(); yield return Frames(2);
                    Expect(Scene.Objects.Count == countBefore, $"Ctrl+Z takes the pastes back ({Scene.Objects.Count} objects, {countBefore} before)");
                    ImGuiBackend.SyntheticInput = false;
                    // The test ends here in model mode, since map mode was already left before
                    // pasting.
                    yield break;
                }
            }
            // Reached only when no game model was found; the test leaves map mode before ending.
            SetMapMode(false);
        }
    }
}
