/*
 * Scripted self-test routines for the editor, each an iterator that changes editor state directly
 * and then yields wait and screenshot steps, so the app keeps drawing frames between one step and
 * the next. Most begin with Fresh() and, when no game data is loaded yet and a folder was passed
 * as the first self-test argument, store it as the game folder and start loading it. The map tests
 * then switch on map mode and streaming, move the camera, and wait for the stream queue, the load
 * task and archLoading to settle before looking at what was built. Checks go through Expect with a
 * message, diagnostics through Note, and named pictures through Shot. All of them work on fields
 * shared with the rest of the partial class (game, world, the map queues, selection, viewports,
 * panel flags), so each test switches back off what it needs to leave behind, such as map mode or
 * the asset browser.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ImGuiNET;
using WelreTo.Core.Addons;
using WelreTo.Core.Gta;
using WelreTo.Core.Gta.Game;
using WelreTo.Core.Gta.Import;
using WelreTo.Core.Gta.Map;
using WelreTo.Core.IO;
using WelreTo.Core.Mesh;
using WelreTo.Core.Scenes;
using WelreTo.Rendering;
using WelreTo.UI;

#nullable enable

namespace WelreTo.Editor
{
public sealed partial class EditorApp : IDisposable, IAddonHost
        {
            private System.Collections.Generic.IEnumerable<object> TutLotTest()
            {
                // The folder is the first self-test argument; ElementAtOrDefault gives null when
                // none was passed, and then no load is started here.
                string? root = SelfTestArgs.ElementAtOrDefault(0);
                Fresh();
                Maximized = true;
                Viewport vp = Viewports[ActiveViewport];
                vp.Camera.Ortho = false;
                vp.Shading = ShadingMode.Realistic;
                SetMapMode(true);
                ClearMapBuild();
                // A load starts only when no game is loaded and no load task is running; a
                // completed task, whether it succeeded or failed, allows a new one, while a
                // running one is left alone so the same folder is not loaded twice.
                if (game == null && !string.IsNullOrEmpty(root))
                {
                    Settings.GtaFolder = root;
                    if (gameTask == null || gameTask.IsCompleted) StartGameLoad(root);
                }
                // The first wait ends on either success or an error, so a failed load does not
                // keep the test waiting for game alone.
                yield return Until(() => game != null || gameError != null, 400);
                yield return Until(() => world != null, 600);
                // An area of the map, streamed the way the user sees it in map mode:
                Camera cam = vp.Camera;
                // Streaming is on before the camera moves, so the waits below that watch
                // mapStreamQueue and mapLoadTask follow the loading around the new view.
                MapStream = true;
                System.Numerics.Vector3 area = new(-250, -1950, 25);
                GoTo(area);
                cam.Distance = 260;
                cam.Pitch = PlayStepDown;
                // The waits run one after another: the stream queue and running load must be empty
                // first, and only then is archLoading waited on.
                yield return Settle(() => mapStreamQueue.Count == 0 && mapLoadTask == null, 25);
                yield return Settle(() => archLoading == 0, 20);
                // The explicit area load comes after streaming has settled, and the next wait also
                // needs more than 100 entries in entOf, so the test does not go on while the area
                // is still nearly empty.
                LoadAreaAt(area, 220);
                yield return Settle(() => mapLoadQueue.Count == 0 && mapLoadTask == null
                    && entOf.Count > 100, 120);
                yield return Settle(() => archLoading == 0, 60);
                // Look at the map without the tools over it.
                ShowExplorer = false; ShowPanel = false; ShowStats = false;
                // The camera is placed twice at the second point: first at distance 200 and pitch
                // 0.5 to stream around it, then, after loading, with PlayFallBack and
                // CarSpotHeight before the ground is sampled.
                System.Numerics.Vector3 spot = new(-800, -1300, NodeRow);
                GoTo(spot);
                cam.Distance = 200;
                cam.Pitch = 0.5f;
                yield return Settle(() => mapStreamQueue.Count == 0 && mapLoadTask == null, 25);
                LoadAreaAt(spot, PlayFallBack);
                yield return Settle(() => mapLoadQueue.Count == 0 && mapLoadTask == null, 90);
                yield return Settle(() => archLoading == 0, 40);
                GoTo(spot);
                cam.Distance = PlayFallBack;
                cam.Pitch = CarSpotHeight;
                yield return Frames(3);
                // MapGround is read only after three frames with the final camera in place; the
                // Expect is passed true, so it only reports the point found in its message.
                System.Numerics.Vector3 lot = MapGround();
                Expect(true, $"ground {lot}");
                // A place near enough for the map to be really there.
                GoTo(lot + new System.Numerics.Vector3(0, 0, 6));
                // The view is set six units above the ground point, close enough that the map
                // there is streamed in before the tower is built.
                cam.Distance = 44;
                cam.Pitch = 0.16f;
                cam.Yaw = -2.36f;
                yield return Settle(() => mapStreamQueue.Count == 0 && mapLoadTask == null, 25);
                yield return Settle(() => archLoading == 0, 30);
                // BuildTower is run to its end at once by an empty loop, so any wait steps it
                // yields are skipped rather than waited on; only the 20 frames after it give the
                // tower time to be drawn.
                foreach (object _ in BuildTower(lot, vp)) { }
                yield return Frames(20);
                yield return Shot("tower_on_map");
                // The second picture is of the same tower with the camera yaw turned by 1.2.
                cam.Yaw += 1.2f;
                yield return Frames(10);
                yield return Shot("tower_on_map2");
                // Map mode is switched off at the end so the editor is left in MODEL mode.
                SetMapMode(false);
            }

            // Every model sits in a family. Right-clicking a model in the Asset Browser offers the
            // families, picking one puts it in that family's column, and the choice is kept in the
            // settings; going back to automatic takes it out of that column again.
            private System.Collections.Generic.IEnumerable<object> FamilyTest()
            {
                string? root = SelfTestArgs.ElementAtOrDefault(0);
                Fresh();
                if (game == null && !string.IsNullOrEmpty(root))
                {
                    Settings.GtaFolder = root;
                    if (gameTask == null || gameTask.IsCompleted) StartGameLoad(root);
                }
                yield return Until(() => game != null || gameError != null, 400);
                // Unlike the map tests, this one stops with a failed check when the game did not
                // load, since everything below reads game.Models.
                if (game == null) { Expect(false, "game files loaded: " + gameError); yield break; }
                StartClassify();
                // The Expect after the wait reports when the wait ran out before classification
                // finished.
                yield return Until(() => gameClassified, 1200);
                Expect(gameClassified, "the models are sorted into families");
                // a known model if it is there, otherwise any drawable
                GameAsset? any = game.Models.FirstOrDefault(m => m.Name == "apa_prop_yacht_float_1a")
                    ?? game.Models.First(m => m.Ext == ".ydr");
                GameAsset buoy = any;

                // veg is the Vegetation entry's index in GameCategories.All and is used as a bit
                // number in the Categories mask, so 1L << veg is that family's bit; an index of 3,
                // for example, gives the bit value 8.
                int veg = System.Array.FindIndex(GameCategories.All, c => c.Name == "Vegetation");
                // Any override kept from an earlier run is removed and Categories recomputed from
                // the name, so the precondition check sees the automatic families; SetFamilies
                // then ORs the Vegetation bit into those, adding the family without dropping the
                // others.
                Settings.FamilyOverrides.Remove(FamilyKey(buoy));
                buoy.Categories = GameCategories.Classify(buoy.Name);        // back to what the name says
                Expect((buoy.Categories & (1L << veg)) == 0, buoy.Name + " is not vegetation by its name");

                // Through the code a right click runs.
                SetFamilies(buoy, buoy.Categories | (1L << veg));
                // The browser filters are set directly (source 1, the Vegetation column, the
                // model's name as search) and assetKey cleared; three frames pass before
                // assetItems is read, so the list checked is the one built under these filters.
                OpenAssetBrowser();
                assetSource = 1; assetFamily = veg; assetSearch = buoy.Name; assetKey = null;
                yield return Frames(3);
                Expect(assetItems.Any(i => i.Game == buoy),
                    $"after right-click > Vegetation it is in the Asset Browser's Vegetation ({assetItems.Count})");
                // The choice must be stored under FamilyKey of the model with the Vegetation bit
                // set, which is what lets it outlive this run.
                Expect(Settings.FamilyOverrides.TryGetValue(FamilyKey(buoy), out long savedBits)
                    && (savedBits & (1L << veg)) != 0,
                    "the choice is kept in the settings (next launch too)");

                // back to automatic, and it is gone from that column.
                Settings.FamilyOverrides.Remove(FamilyKey(buoy));
                // Going back to automatic is done by hand here: override removed, Categories
                // recomputed from the name, familyRev bumped and assetKey cleared, then two frames
                // before checking the model is gone from the list.
                buoy.Categories = GameCategories.Classify(buoy.Name);
                familyRev++; assetKey = null;
                yield return Frames(2);
                Expect(!assetItems.Any(i => i.Game == buoy), "back to automatic: out of Vegetation");
                // The browser is closed and the search emptied so the filter does not stay on that
                // one model.
                assetsOpen = false; assetSearch = "";
            }

            // Every window of the UI, on one project with something in it, and a picture of each.
            private System.Collections.Generic.IEnumerable<object> UxTour()
            {
                Fresh();
                // the map covers the screen without maximising, and would go on shooting the map.
                if (MapMode) SetMapMode(false);
                // Maximized is turned off so the windows are shot at their normal layout.
                Maximized = false;
                ShowPanel = true;
                Viewport vp = Viewports[ActiveViewport];
                vp.Shading = ShadingMode.Realistic;
                // a little to work on, so that every window has several things in it
                SceneObject crate = Prim(CreateKind.Box, System.Numerics.Vector3.Zero);
                crate.Name = "crate";
                // Two boxes are made, the crate at the origin and the counter four units along X,
                // so the windows list more than one object.
                SceneObject drawable = Prim(CreateKind.Box, new System.Numerics.Vector3(4, 0, 0));
                drawable.Name = "shop_counter";
                // The framing box from (-2,-2,-1) to (6,2,3) covers both boxes in every viewport.
                foreach (Viewport one in Viewports)
                    one.Camera.Frame(new System.Numerics.Vector3(-2, -2, -1), new System.Numerics.Vector3(6, 2, 3));
                SelectOnly(crate);
                yield return Frames(10);
                yield return Shot("ux_01_object");

                // sub-objects
                SetLevel(SubObject.Vertex);
                // Vertices 0 and 1 of the crate are added straight to its sub-selection, then the
                // property panel is shot under three tabs, with six frames each so the tab is
                // drawn before its picture.
                SubSel(crate).Verts.Add(0); SubSel(crate).Verts.Add(1);
                foreach (PropTab tab in new[] { PropTab.Modifiers, PropTab.Object, PropTab.Tool })
                {
                    propTab = tab;
                    yield return Frames(6);
                    yield return Shot("ux_02_vertex_" + tab);
                }
                SetLevel(SubObject.Polygon);
                SubSel(crate).Faces.Add(0);
                yield return Frames(4);
                propTab = PropTab.Material;
                yield return Frames(6);
                yield return Shot("ux_03_polygon_material");

                // the same window for GTA terrain
                GtaMaterial terrain = Scene.AddMaterial("ground_terrain", new System.Numerics.Vector3(PlayStepDown));
                // The material is made with all three colour components set to PlayStepDown, given
                // a terrain shader and its layers, and put on every face of the crate; Touch
                // follows the face edits.
                terrain.Shader = "terrain_cb_w_4lyr";
                terrain.EnsureLayers();
                foreach (Face f in crate.Mesh.Faces) f.MatId = terrain.Id;
                crate.Touch();
                SetLevel(SubObject.Object);
                SelectOnly(crate);
                propTab = PropTab.Material;
                yield return Frames(6);
                yield return Shot("ux_04_terrain_material");

                // Paint mode and tool are set only for this picture and put back to off and Brush
                // right after it.
                propTab = PropTab.Paint; paintMode = true;
                paintTool = PaintTool.VertexColour;
                yield return Frames(8);
                yield return Shot("ux_05_paint_vertex_terrain");
                paintMode = false; paintTool = PaintTool.Brush;

                // export
                SelectOnly(crate, drawable);
                // The export hub is shot twice, with exportSelectedOnly on and then off, both
                // boxes selected, and then closed.
                OpenHub(1);
                exportSelectedOnly = true;
                yield return Frames(8);
                yield return Shot("ux_06_export_selected");
                exportSelectedOnly = false;
                yield return Frames(4);
                yield return Shot("ux_07_export_resource");
                HubOpen = false;

                // the asset browser
                OpenAssetBrowser();
                // The asset browser is opened for ten frames, shot and closed again.
                yield return Frames(10);
                yield return Shot("ux_08_assets");
                assetsOpen = false;

                // the context menu
                quadCenter = new System.Numerics.Vector2(vp.X + vp.W / 2f, vp.Y + vp.H / 2f);
                // The context menu is anchored at the middle of the active viewport: with X at 0
                // and W at 800, for example, quadCenter.X is 400.
                OpenPopup("context");
                yield return Frames(6);
                yield return Shot("ux_09_context_menu");
                ImGui.CloseCurrentPopup();
                yield return Frames(3);
            }

            // Hiding one model of a map file, and sending it to MODEL mode.
            private System.Collections.Generic.IEnumerable<object> MapHideSendTest() => OwnMapPath(MapHideSendTestOwnPath());
            private System.Collections.Generic.IEnumerable<object> MapHideSendTestOwnPath()
            {
                string? root = SelfTestArgs.ElementAtOrDefault(0);
                Fresh();
                Maximized = true;
                Viewport vp = Viewports[ActiveViewport];
                vp.Camera.Ortho = false;
                vp.Shading = ShadingMode.Realistic;
                SetMapMode(true);
                ClearMapBuild();
                if (game == null && !string.IsNullOrEmpty(root))
                {
                    Settings.GtaFolder = root;
                    if (gameTask == null || gameTask.IsCompleted) StartGameLoad(root);
                }
                yield return Until(() => game != null || gameError != null, 400);
                yield return Until(() => world != null, 600);
                Camera cam = vp.Camera;
                MapStream = true;
                System.Numerics.Vector3 spot = new(445, -1000, 30);
                GoTo(spot);
                cam.Distance = 45;
                cam.Pitch = 0.5f;
                // MapSettled is waited on first, then the stream queue and load task, then
                // archLoading, and after them 20 more frames.
                yield return Settle(() => MapSettled(), 120);
                yield return Settle(() => mapStreamQueue.Count == 0 && mapLoadTask == null, 60);
                yield return Settle(() => archLoading == 0, 60);
                yield return Frames(20);

                // the biggest thing from a .ymap near the spot that has polygons to hide.
                SceneObject? pick = MapLive().Where(o => o.Id >= 0 && !o.Hidden && o.Mesh is not null
                        && o.Mesh.Faces.Count > 0 && !string.IsNullOrEmpty(o.Gta.MapArchetype)
                        && System.Numerics.Vector3.Distance(o.Position, spot) < 80)
                    .OrderByDescending(o => { var ib = o.FastWorldBounds(); return (ib.Max.X - ib.Min.X) * (ib.Max.Y - ib.Min.Y); })
                    .FirstOrDefault();
                // pick is the map model within 80 units of the spot that is visible, has a
                // non-negative Id, a mesh with faces and a map archetype, ranked by the X by Y
                // area of its bounds: a 10 by 4 footprint (40) outranks 6 by 6 (36).
                bool picked = pick is not null;
                Expect(picked, $"picked {pick?.Name} ({pick?.Gta.MapArchetype}) in {pick?.Folder}");
                // Without a candidate the failed Expect above is the result and the test stops.
                if (pick is null) { yield break; }
                SelectOnly(pick);
                PinPickedMaps();
                yield return Frames(10);
                yield return Shot("map_before_hide");

                // Every object from RowTargets is hidden, not only pick, and the selection is then
                // emptied.
                foreach (SceneObject o in RowTargets(pick)) o.Hidden = true;   // as the button does it
                Selected.Clear();                                              // what one click leaves it as
                SelectionChanged();
                // 150 frames pass before the draw lists are read, so the map has drawn several
                // times with the model hidden.
                yield return Frames(150);

                // What the map draws with it hidden.
                MapGatherDraws(vp, vp.Camera.View * vp.Camera.Projection(vp.Aspect));
                // The draw lists are gathered here with the active camera's view times projection,
                // so mapSingles, instGroups and hiddenClip below are read as they are for this
                // camera.
                var bounds = pick.FastWorldBounds();
                System.Numerics.Vector3 c = (bounds.Min + bounds.Max) * 0.5f;
                bool single = mapSingles.Contains(pick);
                // A hidden model counts as instanced if its instance group still holds a world
                // matrix whose translation lies within 0.01 of its position; otherSame collects
                // visible objects of the same archetype within 0.05 of it, over lists up to six
                // visible far models whose XY bounds hold its middle, and cut says whether a
                // hiddenClip box (Item1 to Item2) holds that middle.
                bool instanced = pick.InstanceKey != null && instGroups.TryGetValue(pick.InstanceKey, out InstGroup? gi)
                    && Enumerable.Range(0, gi.Count).Any(k =>
                        System.Numerics.Vector3.Distance(gi.Worlds[k].Translation, pick.Position) < 0.01f);
                // another model of the same archetype in that very place
                var otherSame = Scene.Objects.Where(o => o != pick && !o.Hidden
                        && o.Gta.MapArchetype == pick.Gta.MapArchetype
                        && System.Numerics.Vector3.Distance(o.Position, pick.Position) < 0.05f)
                    .Select(o => o.Name + "@" + o.Folder).ToList();
                // the far models that are visible over its middle
                List<string> over = backdrop.Where(o => !o.Hidden && o.Mesh is not null
                        && !FarSteppedAside(o, vp.Camera.Eye) && FarLodVisible(o, vp.Camera.Eye))
                    .Where(o => { var ib = o.FastWorldBounds(); return c.X >= ib.Min.X && c.X <= ib.Max.X && c.Y >= ib.Min.Y && c.Y <= ib.Max.Y; })
                    .Select(o => o.Name).Take(6).ToList();
                // whether the far models are cut away over it
                bool cut = hiddenClip.Any(b => c.X >= b.Item1.X && c.X <= b.Item2.X && c.Y >= b.Item1.Y && c.Y <= b.Item2.Y);
                // The check passes only when the model is neither drawn alone nor instanced, no
                // other copy sits in its place, and the far models are cut away over it; over is
                // only reported in the message.
                Expect((!single && !instanced && otherSame.Count == 0) & cut,
                    $"hidden: far models cut away over it {cut},  drawn alone {single}, drawn instanced {instanced}, same model same place {otherSame.Count}" +
                    $" ({string.Join(", ", otherSame.Take(4))}); far models over it: {string.Join(", ", over)}");
                yield return Shot("map_after_hide");
                // Visibility is put back on all row targets and the model reselected, since
                // sending works on the selection.
                foreach (SceneObject o in RowTargets(pick)) o.Hidden = false;
                SelectOnly(pick);
                yield return Frames(3);

                // And sent to MODEL mode: it is imported there.
                SendSelectedToModel();
                // The wait ends once map mode is off and an object whose name contains the
                // archetype, ignoring case, is in the scene.
                yield return Until(() => !MapMode && Scene.Objects.Any(o => o.Name.Contains(
                    pick.Gta.MapArchetype, System.StringComparison.OrdinalIgnoreCase)), 120);
                SceneObject? got = Scene.Objects.FirstOrDefault(o =>
                    o.Name.Contains(pick.Gta.MapArchetype, System.StringComparison.OrdinalIgnoreCase));
                Expect(!MapMode && got is not null,
                    $"send to MODEL: now in {(MapMode ? "MAP" : "MODEL")}, imported {got?.Name} at {got?.Position}");
                // The camera is framed on the imported object only when one was found.
                if (got is not null) { SelectOnly(got); FrameSelection(vp); }
                yield return Frames(20);
                yield return Shot("sent_to_model");
            }

            // What the game has for two cable models, and what the importer and the raw reader make of them.
            private System.Collections.Generic.IEnumerable<object> CableDiag()
            {
                // No Fresh here, so the current scene is left as it is.
                string? root = SelfTestArgs.ElementAtOrDefault(0);
                if (game == null && !string.IsNullOrEmpty(root))
                {
                    Settings.GtaFolder = root;
                    if (gameTask == null || gameTask.IsCompleted) StartGameLoad(root);
                }
                yield return Until(() => game != null || gameError != null, 400);
                // Without a game the diagnosis stops without a check.
                if (game == null) yield break;
                foreach (string name in new[] { "cs5_rd_props_prsncbls06", "cs5_rd_props_cbl85" })
                {
                    // Each name is hashed and looked up as a model; the dictionary holding that
                    // hash is looked up only when no model was found, and the model is preferred
                    // when both could be used.
                    uint hash = MapDocument.Hash(name);
                    GameAsset? model = game.FindModel(hash);
                    GameAsset? dictionary = model == null ? game.FindDictionaryOf(hash) : null;
                    Note($"{name}: model {model?.Path ?? "-"}  dictionary {dictionary?.Path ?? "-"}  why {game.WhyNoModel(hash)}");
                    GameAsset? asset = model ?? dictionary;
                    if (asset != null)
                    {
                        // The asset is extracted under the test folder and the returned file is
                        // what the importer and the raw reader read.
                        string file = game.Extract(asset, StPath("cable_diag"), hash);
                        ImportResult result = ModelImporter.Import(file, new ImportOptions { Scale = 1f, AutoSmoothAngle = 0f });
                        // Meshes are capped at 12 and materials and warnings at 6 each, so the
                        // notes stay short.
                        foreach (ImportedMesh mesh in result.Meshes.Take(12))
                            Note($"   mesh {mesh.Name} type {mesh.GtaType} hash {mesh.DrawableHash:X8} verts {mesh.Mesh.Verts.Count} faces {mesh.Mesh.Faces.Count}");
                        foreach (GtaMaterial material in result.Materials.Take(6))
                            Note("   material " + material.Name + " shader " + material.Shader);
                        foreach (string warning in result.Warnings.Take(6))
                            Note("   warning " + warning);
                        try
                        {
                            // The raw reader is passed 0 when the model itself was found, and the
                            // name's hash when the file is the dictionary it sits in.
                            foreach (string line in GtaInspect.Geometries(file, model == null ? hash : 0u))
                                Note("   raw: " + line);
                        }
                        catch (System.Exception ex)
                        {
                            // A failing raw read is noted with its message, so the loop goes on
                            // with the next name.
                            Note("   raw read: " + ex.Message);
                        }
                    }
                }
                // Passing true only marks that the diagnosis ran to its end.
                Expect(true, "diag done");
            }

            // A resource folder dropped on the program opens in MAP mode, and one of its models can be
            // made the user's with one click.
            private System.Collections.Generic.IEnumerable<object> MapFolderImportTest()
            {
                string? root = SelfTestArgs.ElementAtOrDefault(0);
                // one of the test maps, whichever is there.
                string? ixsalix = null;
                // The first of the three map folders that has a stream subfolder is used; when
                // none has one, the test stops with a note and no check.
                foreach (string m in new[] { "solrotix_ile_keys", "solrotix_ile_cartel", "solrotix_narcos_island" })
                {
                    string dir = System.IO.Path.Combine(@"C:\Users\solrotix3\Desktop\base_para_testes\resources\[map]", m);
                    if (System.IO.Directory.Exists(System.IO.Path.Combine(dir, "stream"))) { ixsalix = dir; break; }
                }
                if (ixsalix == null) { Note("no map of Ixsalix found: not checked"); yield break; }
                // a copy, so that what the user has there is not rewritten by the test of it.
                string copy = StPath("import_copy");
                // Any earlier copy is deleted first, because File.Copy without overwrite throws
                // when the target file already exists; the relative path keeps the folder layout
                // of the source.
                if (System.IO.Directory.Exists(copy)) System.IO.Directory.Delete(copy, true);
                foreach (string f in System.IO.Directory.EnumerateFiles(ixsalix, "*.*", System.IO.SearchOption.AllDirectories))
                {
                    string to = System.IO.Path.Combine(copy, System.IO.Path.GetRelativePath(ixsalix, f));
                    System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(to)!);
                    System.IO.File.Copy(f, to);
                }
                Fresh();
                SetMapMode(false);
                if (game == null && !string.IsNullOrEmpty(root))
                {
                    Settings.GtaFolder = root;
                    if (gameTask == null || gameTask.IsCompleted) StartGameLoad(root);
                }
                yield return Until(() => game != null || gameError != null, 400);
                // dropped on the program the way a user drops a folder.
                DropFile(copy);
                // After ten frames the drop must have opened the stream folder in MAP mode.
                yield return Frames(10);
                Note($"after dropping the resource folder: MAP {MapMode}, stream folder {stream?.Folder}, maps open {mapDocs.Count}; {status}");
                // The folder is compared after trimming a trailing backslash, so a folder ending
                // in "stream\" passes as well.
                Expect(MapMode && stream is not null && stream.Folder.TrimEnd('\\').EndsWith("stream", System.StringComparison.OrdinalIgnoreCase),
                    "dropping a resource folder opens its stream folder in MAP mode");
                // At least one open map must have its file inside the opened stream folder.
                Expect(mapDocs.Values.Any(d => stream is not null && stream.Contains(d.FilePath)),
                    "its .ymap files are open");
                yield return Settle(() => archLoading == 0, 120);
                yield return Frames(20);
                yield return Shot("map_folder_imported");

                // the model with the most polygons on a map of this folder.
                SceneObject? scenery = MapLive()
                    .Where(o => MapGameModel(o) && entOf.TryGetValue(o.Id, out var e) && stream.Contains(e.Doc.FilePath))
                    .OrderByDescending(o => o.Mesh.Faces.Count).FirstOrDefault();
                // scenery is the map game model whose map entry comes from a file of this stream
                // folder and that has the most faces.
                Expect(scenery != null, "a model of the folder is on the map");
                if (scenery != null)
                {
                    // Synthetic input is on for the click below and put back off only inside this
                    // branch.
                    ImGuiBackend.SyntheticInput = true;
                    Maximized = true;
                    Viewport vp = Viewports[ActiveViewport];
                    SelectOnly(scenery);
                    FrameSelection(null);
                    // The recorded rectangles are removed first, so TutHas after the frames only
                    // finds buttons and tabs drawn again since this point.
                    tutRects.Remove("map_add_model");
                    foreach (string t in new[] { "tab_Modifiers", "tab_Data", "tab_Tool", "tab_Material", "tab_Paint" }) tutRects.Remove(t);
                    ShowPanel = true;
                    yield return Frames(15);
                    Expect(TutHas("map_add_model"), "the big ADD THIS MODEL TO MY PROJECT button shows over the view for a model of a map file");
                    Expect(TutHas("tab_Tool"), "the Create / Tool tab shows in MAP mode");
                    yield return Shot("map_add_model_button");
                    // One click makes it the user's.
                    if (TutHas("map_add_model"))
                        foreach (object step in ClickAt(TutCentre("map_add_model"))) yield return step;
                    // The click's own steps are passed on one by one with yield return, so its
                    // waits are kept, unlike the tower build in the first test.
                    yield return Frames(10);
                    // The model counts as the user's when the current object is one MapEditable
                    // accepts after the click.
                    bool mineAfter = Current is not null && MapEditable(Current);
                    Expect(mineAfter, $"one click: the model is mine ({Current?.Name}, folder '{Current?.Folder}')");
                    // Every tab but Tool is removed again before the second check, so Tool is
                    // found from its earlier record unless it is drawn again.
                    foreach (string t in new[] { "tab_Modifiers", "tab_Data", "tab_Material", "tab_Paint" }) tutRects.Remove(t);
                    yield return Frames(10);
                    Expect(new[] { "tab_Modifiers", "tab_Data", "tab_Tool", "tab_Material", "tab_Paint" }.All(TutHas),
                        "every modeling tab is there for my model in MAP mode (Tool, Modifiers, Data, Material, Paint)");
                    // and it can be edited
                    SetLevel(SubObject.Polygon);
                    // Polygon level must be taken on the model, and the level goes back to Object
                    // before the last picture.
                    yield return Frames(5);
                    Expect(Level == SubObject.Polygon, "polygon editing works on it");
                    SetLevel(SubObject.Object);
                    yield return Shot("map_my_model");
                    ImGuiBackend.SyntheticInput = false;
                }
                // The test ends with map mode switched off.
                SetMapMode(false);
            }
        }
}
