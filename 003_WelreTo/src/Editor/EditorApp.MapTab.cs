/*
 * Draws the MAP mode side panel with ImGui each frame, and adds helpers for new map names, the
 * navmesh overlay and occluder objects. The panel branches on load state: game files first, then
 * the world index, then the full world view with places, map documents, prop placement, layers and
 * the selected entity. Open maps live in mapDocs, keyed by name. mapPinned keeps some of them
 * loaded, mapActive receives new props, and each map doubles as a Scene Explorer folder of the
 * same name. The navmesh is fetched near the camera by a background task and drawn as lines.
 * Occluders become pink scene objects, linked back to their map shapes through occOf and occObj.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;
using System.Windows.Forms;
using ImGuiNET;
using WelreTo.Core.Gta;
using WelreTo.Core.Gta.Game;
using WelreTo.Core.Gta.Map;
using WelreTo.Core.Mesh;
using WelreTo.Core.Scenes;
using WelreTo.UI;

namespace WelreTo.Editor;

public sealed partial class EditorApp
{
    /// <summary>The Map tab: real GTA V world, prop placement, .ymap authoring.</summary>
    private void MapProps()
    {
        // Outside MAP mode only a prompt and a switch button are drawn, and the method returns
        // before any other section.
        if (!MapMode)
        {
            Ui.TextWrapped("Switch to MAP (tab at the top) to open GTA maps and place props.");
            if (ImGui.Button("Go to MAP mode", new Vector2(-1, 28)))
            {
                SetMapMode(true);
            }
            return;
        }

        // Width for two buttons on one row with a 4 pixel gap, e.g. 300 pixels available gives 148
        // each.
        float half = (ImGui.GetContentRegionAvail().X - 4) / 2;
        if (Ui.Header("World"))
        {
            if (game is null)
            {
                // True only while a load task exists and has not completed; while it runs, its
                // status text replaces the button.
                bool loading = gameTask is { IsCompleted: false };
                Ui.TextWrapped(loading ? gameStatus
                    : "Load the GTA V files to see the world (folder set in Game Files).");
                if (!loading && ImGui.Button("Load the game", new Vector2(-1, 26)))
                {
                    // A folder that passes the GTA check is loaded directly; otherwise the game
                    // browser opens to pick one.
                    if (GameFiles.LooksLikeGta(Settings.GtaFolder, out _))
                    {
                        StartGameLoad(Settings.GtaFolder);
                    }
                    else
                    {
                        OpenGameBrowser();
                    }
                }
                if (gameError is not null)
                {
                    Ui.TextColored(new Vector4(1.0f, 0.4f, 0.3f, 1), gameError);
                }
            }
            else if (world is null)
            {
                Ui.TextDisabled(worldStatus == "" ? "Indexing the maps..." : worldStatus);
                ImGui.ProgressBar(worldProgress, new Vector2(-1, 0));
            }
            else
            {
                FarWorldPanel();

                // Slot counts are recomputed at most every half second, not every frame. State 1
                // counts as loading, 2 as ready, and 0 as waiting only when its priority is
                // finite; any other state is not counted.
                if (ImGui.GetTime() - slotCountTime > 0.5)
                {
                    slotCountTime = ImGui.GetTime();
                    // Reset before the recount so totals do not accumulate across passes.
                    slotReady = slotLoading = slotWaiting = 0;
                    foreach (ArchSlot s in archSlots.Values)
                    {
                        if (s.State == 1)
                        {
                            slotLoading++;
                        }
                        else if (s.State == 2)
                        {
                            slotReady++;
                        }
                        else if (s.State == 0 && s.Priority < float.MaxValue)
                        {
                            slotWaiting++;
                        }
                    }
                }
                // The loading figure shown is loading plus waiting slots; the map-reading note
                // appears while mapLoadTask is set.
                Ui.TextDisabled($"{mapDocs.Count} map(s), {entOf.Count:N0} entities, {slotReady} models" +
                                (slotLoading + slotWaiting > 0 ? $"  ·  loading {slotLoading + slotWaiting}" : "") +
                                (mapLoadTask is not null ? "  ·  reading a map" : ""));
            }
            // Jump to a place.
            Ui.Label("Go to", Theme.TextDim);
            // Three buttons per row share the width minus two 4 pixel gaps.
            float pw = (ImGui.GetContentRegionAvail().X - 8) / 3;
            for (int i = 0; i < MapPlaces.Length; i++)
            {
                // Every button except the first of each row of three (i = 0, 3, 6...) stays on the
                // previous line.
                if (i % 3 != 0)
                {
                    ImGui.SameLine(0, 4);
                }
                if (ImGui.Button(MapPlaces[i].Name, new Vector2(pw, 0)))
                {
                    GoTo(MapPlaces[i].At);
                }
            }
            // the camera's point, copyable as a vector3
            var focus = MapFocus();
            // Shown with one decimal; the copy button puts two decimals into a vector3(...) text.
            Ui.TextDisabled($"camera on {focus.X:0.0}, {focus.Y:0.0}, {focus.Z:0.0}");
            ImGui.SameLine();
            if (ImGui.SmallButton("copy"))
            {
                ImGui.SetClipboardText($"vector3({focus.X:0.00}, {focus.Y:0.00}, {focus.Z:0.00})");
            }
        }

        if (Ui.Header("Maps (.ymap)"))
        {
            StreamFolderPanel(half);
            if (ImGui.Button("New map", new Vector2(half, 0)))
            {
                // The free name is checked by its safe form in NextMapName, so the safe name here
                // does not collide with an open map.
                MapDocument doc = MapDocument.New(MapSafeName(NextMapName()));
                // The new map is registered, pinned, given a Scene folder and made active, so new
                // props land in it at once.
                mapDocs[doc.Name] = doc;
                mapPinned.Add(doc.Name);  // a new map is authored, so it stays loaded
                Scene.Folders.Add(doc.Name);
                mapActive = doc.Name;
            }
            ImGui.SameLine(0, 4);
            if (ImGui.Button("Open file...", new Vector2(half, 0)))
            {
                using var fd = new OpenFileDialog { Filter = "GTA map (*.ymap)|*.ymap", Title = "Open a .ymap" };
                if (ShowFileDialog(fd) == DialogResult.OK)
                {
                    OpenYmapFile(fd.FileName);
                }
                // Runs after the modal dialog closes, whether or not a file was chosen.
                Input.ReleaseAllKeys();
            }
            // open a map of the game by name (the streamed world is where its entities come from)
            if (world is not null)
            {
                ImGui.SetNextItemWidth(-1);
                ImGui.InputTextWithHint("##ymsearch", "Open a game map by name (e.g. dt1_02)...", ref mapYmapSearch, 64);
                // Results appear only from two typed characters on, capped at the first 60
                // matches.
                if (mapYmapSearch.Length >= 2)
                {
                    ImGui.BeginChild("##ymres", new Vector2(-1, 110), ImGuiChildFlags.Borders);
                    foreach (YmapInfo y in world.Ymaps.Where(y =>
                                 y.Name.Contains(mapYmapSearch, StringComparison.OrdinalIgnoreCase)).Take(60))
                    {
                        if (ImGui.Selectable($"{y.Name}   {y.Entities} ent." + (y.LodOnly ? "  (LOD)" : "") + (y.Interior ? "  (interior)" : "")))
                        {
                            // A map already open is pinned and framed; otherwise loading starts
                            // and the camera goes to the centre of its bounds, e.g. Min (0,0,0)
                            // and Max (100,50,20) give (50,25,10).
                            if (mapDocs.TryGetValue(y.Name, out MapDocument? opened))
                            {
                                mapPinned.Add(y.Name);   // opened on purpose: keep it streamed in
                                FrameMapDoc(opened);
                            }
                            else
                            {
                                StartMapLoad(y, true);
                                GoTo((y.Min + y.Max) * 0.5f);
                            }
                            // The clicked map becomes the target of new props in both cases.
                            mapActive = y.Name;
                        }
                    }
                    ImGui.EndChild();
                }
            }
            // The set of changed maps is refreshed at most once a second; it feeds the "*" mark
            // below.
            if (ImGui.GetTime() - mapChangedTime > 1.0)
            {
                mapChangedTime = ImGui.GetTime();
                mapChanged.Clear();
                mapChanged.UnionWith(ChangedMapDocs());
            }
            // every opened map, game or new: each groups that map's props in the Scene Explorer
            Ui.Label("Open maps (folders of the Scene Explorer)", Theme.TextDim);
            // The list height is clamped between 2 and 8 text rows plus 8 pixels: no maps still
            // gives 2 rows, twelve give 8.
            ImGui.BeginChild("##ymopen", new Vector2(-1, MathF.Min(8, Math.Max(2, mapDocs.Count))
                * ImGui.GetTextLineHeightWithSpacing() + 8), ImGuiChildFlags.Borders);
            // Pinned maps come first, then by name. The loop runs over a list copy, so changes to
            // mapDocs from its menu actions do not disturb the enumeration.
            foreach (MapDocument d in mapDocs.Values.OrderByDescending(d => mapPinned.Contains(d.Name)).ThenBy(d => d.Name).ToList())
            {
                // A map is marked dirty by its own Modified flag or by the changed set.
                bool dirty = d.Modified || mapChanged.Contains(d.Name);
                // Scopes the "##act" and popup ids per map so rows do not share widget state.
                ImGui.PushID(d.Name);
                // On only when this map is active and no interior is; choosing it also clears the
                // active interior.
                if (ImGui.RadioButton("##act", mapActive == d.Name && interiorActive is null))
                {
                    mapActive = d.Name;
                    interiorActive = null;
                }
                Theme.Tip("New props go into this map");
                ImGui.SameLine();
                if (ImGui.Selectable($"{d.Name}{(dirty ? " *" : "")}   {d.Entities.Count} ent." +
                    (mapPinned.Contains(d.Name) ? "" : "  (streamed)"), false))
                {
                    FrameMapDoc(d);   // click the name: look at it
                }
                if (ImGui.BeginPopupContextItem())
                {
                    if (ImGui.MenuItem("New props go here"))
                    {
                        mapActive = d.Name;
                        interiorActive = null;
                    }
                    // A click toggles pinning: Remove succeeds for a pinned map, and when it fails
                    // the map was not pinned, so it is added.
                    if (ImGui.MenuItem("Keep loaded", null, mapPinned.Contains(d.Name)) && !mapPinned.Remove(d.Name))
                    {
                        mapPinned.Add(d.Name);
                    }
                    if (ImGui.MenuItem("Save this .ymap", "Ctrl+S"))
                    {
                        SaveMapDoc(d, saveAs: false);
                    }
                    if (ImGui.MenuItem("Save this .ymap as..."))
                    {
                        SaveMapDoc(d, saveAs: true);
                    }
                    ImGui.Separator();
                    if (ImGui.MenuItem("Select its entities"))
                    {
                        // Replaces the selection with every scene object filed in this map's
                        // folder.
                        Selected.Clear();
                        foreach (SceneObject so in Scene.Objects)
                        {
                            if (so.Folder == d.Name)
                            {
                                Selected.Add(so.Id);
                            }
                        }
                        SelectionChanged();
                    }
                    if (ImGui.MenuItem("Close (unsaved changes are lost)"))
                    {
                        UnloadMapDoc(d);
                    }
                    ImGui.EndPopup();
                }
                ImGui.PopID();
            }
            ImGui.EndChild();

            // the interiors of this resource, openable and editable in place
            InteriorsPanel();

            // the orange button: all maps plus the interiors' .ytyp, into stream + fxmanifest
            ImGui.PushStyleColor(ImGuiCol.Button, new Vector4(0.95f, 0.42f, 0.11f, 1));
            // Together with the button colour above, this is popped by PopStyleColor(2) after the
            // resource save button, so everything drawn between gets white text on orange.
            ImGui.PushStyleColor(ImGuiCol.Text, new Vector4(1, 1, 1, 1));
            MapBuildPanel();
            ImGui.Separator();
            if (SelectedMapDoc() is { } savedoc)
            {
                // The "..." suffix appears when the map has no existing file, since saving then
                // asks where to write.
                if (ImGui.Button("Save " + savedoc.Name + ".ymap" +
                    (savedoc.FilePath is not null && File.Exists(savedoc.FilePath) ? "" : "..."), new Vector2(-1, 26)))
                {
                    SaveMapDoc(savedoc, saveAs: false);
                }
                Theme.Tip(savedoc.FilePath is not null && File.Exists(savedoc.FilePath)
                    ? "Writes it where it was opened from: " + savedoc.FilePath
                    : "A game map: pick where to write it (keep its name so FiveM uses yours).");
            }
            // The label depends on whether a stream folder is set; the path under the tip shows
            // where output goes.
            if (ImGui.Button(stream is not null ? "SAVE (INTO THE STREAM FOLDER)" : "SAVE MAP RESOURCE", new Vector2(-1, 30)))
            {
                SaveMaps(null);
            }
            ImGui.PopStyleColor(2);
            Theme.Tip("Writes the changed / new .ymap files (and edited interiors' .ytyp) into a FiveM resource: " +
                      "stream folder + fxmanifest (this_is_a_map). A game file keeps its name, so FiveM uses yours instead.");
            Ui.TextDisabled(stream is not null ? stream.Folder : MapOutputDir());
        }

        if (Ui.Header("Place props"))
        {
            ImGui.SetNextItemWidth(-1);
            ImGui.InputTextWithHint("##plsearch", "Search a prop (game or your MODEL scene)...", ref placeSearch, 64);
            // Results are rebuilt only when this key changes: the search text or the game's model
            // count, e.g. "dt1|0" becomes "dt1|N" once the game loads.
            string key = placeSearch + "|" + (game?.Models.Count ?? 0);
            if (key != placeResultsKey)
            {
                placeResultsKey = key;
                placeResults.Clear();
                if (modelScene is { } ms)   // the models being made in MODEL mode
                {
                    // Because && binds tighter than ||, any Drawable is listed, while a Prop is
                    // listed only when it has no parent and at least one face.
                    foreach (SceneObject o in ms.Objects.Where(o => o.GtaType is GtaObjectType.Drawable ||
                             o.GtaType is GtaObjectType.Prop
                                 && ms.Parent(o) is null && o.Mesh.Faces.Count > 0))
                    {
                        // The archetype name is the GTA model name, or the object's name in lower
                        // case when that is empty.
                        string an = string.IsNullOrEmpty(o.Gta.ModelName) ? o.Name.ToLowerInvariant() : o.Gta.ModelName;
                        // An empty search lists all of the user's own models.
                        if (placeSearch.Length == 0 || an.Contains(placeSearch, StringComparison.OrdinalIgnoreCase))
                        {
                            placeResults.Add("[mine] " + an);
                        }
                    }
                }
                // Game models are added after the user's own, from two characters on and at most
                // 200 of them.
                if (game is not null && placeSearch.Length >= 2)
                {
                    placeResults.AddRange(game.Search(placeSearch, ydr: true, yft: true, ydd: false).Take(200).Select(a => a.Name));
                }
            }
            ImGui.BeginChild("##plres", new Vector2(-1, 150), ImGuiChildFlags.Borders);
            foreach (string name in placeResults)
            {
                // "[mine] " is seven characters, so name[7..] leaves the bare archetype name.
                bool mine = name.StartsWith("[mine] ");
                string an = mine ? name[7..] : name;
                // Highlighted while this archetype is being placed; placement starts only on a
                // double click, not a single one.
                if (ImGui.Selectable(name + "##pl", placeArchetype == an && placeGhost >= 0, ImGuiSelectableFlags.AllowDoubleClick) &&
                    ImGui.IsMouseDoubleClicked(ImGuiMouseButton.Left))
                {
                    StartPlacement(an);
                }
                if (ImGui.IsItemHovered())
                {
                    ImGui.SetTooltip(mine ? "Your model (MODEL scene). Double-click to place it." : "Double-click to place it, click the world to drop it.");
                }
            }
            ImGui.EndChild();
            Ui.TextDisabled("[mine] = your models (MODEL scene). Double-click to place, then click on the ground or a wall.");
            ImGui.Checkbox("Stick to the surface", ref PlaceAlign);
            Theme.Tip("Props follow the surface under the mouse: standing on the ground, back against walls.");
            if (PlaceAlign)
            {
                ImGui.SameLine();
                ImGui.SetNextItemWidth(-1);
                // Index 0 keeps props upright, 1 aligns them to the surface normal.
                ImGui.Combo("##alm", ref PlaceAlignMode, ["Stand (upright)", "Follow the normal"], 2);
            }
            ImGui.Checkbox("Random rotation", ref PlaceRandomYaw);
            if (placeGhost >= 0 && ImGui.Button("Stop placing (Esc)", new Vector2(-1, 0)))
            {
                EndPlacement();
            }
            if (ImGui.Button("Drop selection to the ground", new Vector2(-1, 0)))
            {
                DropToGround();
            }
        }

        // Parked cars and occluders: shown as blue frames and pink boxes at their real place.
        if (Ui.Header("Layers"))
        {
            ImGui.Checkbox("Car spots (parked cars)", ref ShowCarSpots);
            Theme.Tip("Blue frames: where the game parks cars (car generators). Click one to open its map and edit it.");
            ImGui.SameLine();
            if (ImGui.SmallButton("+ Add"))
            {
                AddCarSpot();
            }
            Theme.Tip("Adds a parking spot where you look, in the map that receives new things.");
            // Checkbox returns true only when toggled; the new visibility is then applied to the
            // occluder objects already spawned.
            if (ImGui.Checkbox("Occlusion", ref ShowOccluders))
            {
                ApplyOccluderVisibility();
            }
            Theme.Tip("Pink: occluders. The game does not draw what is hidden behind them. A building removed without its occluder leaves a hole in the city behind it. Click one to open its map and edit or delete it.");
            ImGui.SameLine();
            if (ImGui.SmallButton("Box from selection"))
            {
                OccluderFromSelection();
            }
            Theme.Tip("A box occluder a little inside the selected building(s), in the map that receives new things.");
            // Shown while the occluder maps are still being read in the background.
            if (ShowOccluders && occLayer is null && occLayerTask is not null)
            {
                Ui.TextDisabled("reading the occluder maps...");
            }
            ImGui.Checkbox("Navmesh (where peds walk)", ref ShowNavMesh);
            if (ImGui.SmallButton("Characters (peds, animals, animations)..."))
            {
                OpenCharacters();
            }
            Theme.Tip("The game's 1,100 peds and animals with every animation of the game, in a large view.");
            Theme.Tip("The game's navmesh around the camera, coloured by surface. Peds walk through what you add on it and walk in the air where you delete a building: check it after big changes.");
            NavMeshLegend();
        }
        // Current is read once and the same object is handed to both property panels.
        SceneObject? miniProps = Current;
        CarSpotProps(miniProps);
        OccluderProps(miniProps);

        // The map of the selected entity: archetype, transform, lod distance.
        if (Current is { Gta.MapArchetype: not null } cur && Ui.Header("Entity"))
        {
            // When the object is not a known map entity, where stays default and Ent is null,
            // which the status line shows as "new".
            entOf.TryGetValue(cur.Id, out (MapDocument Doc, MapEntity Ent) where);
            string arch = cur.Gta.MapArchetype!;
            ImGui.SetNextItemWidth(-90);
            if (ImGui.InputText("Archetype", ref arch, 64, ImGuiInputTextFlags.EnterReturnsTrue))
            {
                // The typed name is trimmed and lower-cased; the change applies to every selected
                // object, not only the current one.
                string na = arch.Trim().ToLowerInvariant();
                Do("Change archetype", () =>
                {
                    // The hash is computed once for all objects; InstanceKey gets it as eight hex
                    // digits, e.g. 0x1A2B gives "map:00001A2B", and the mesh falls back to a
                    // placeholder when the slot has none.
                    uint h = MapDocument.Hash(na);
                    ArchSlot s = Slot(h, na);
                    foreach (SceneObject o in SelObjects())
                    {
                        o.Gta.MapArchetype = na;
                        o.Name = na;
                        o.InstanceKey = "map:" + h.ToString("X8");
                        o.Mesh = s.Mesh ?? Placeholder(s);
                        o.Touch();
                    }
                });
            }
            Ui.TextDisabled($"in {cur.Folder}" + (where.Ent is null ? "  ·  new" :
                $"  ·  lod {where.Ent.LodDist:0} m  ·  flags {where.Ent.Flags}" + (where.Ent.IsMlo ? "  ·  interior" : "")));
            if (where.Ent is not null)
            {
                float lod = where.Ent.LodDist;
                ImGui.SetNextItemWidth(-90);
                // Dragged in 1 m steps between 5 and 3000 m; any change marks the owning map
                // modified.
                if (ImGui.DragFloat("Lod distance", ref lod, 1, 5, 3000, "%.0f m"))
                {
                    where.Ent.LodDist = lod;
                    where.Doc.Modified = true;
                }
            }
            // a prop whose model does not resolve: the placeholder is a lie, say so
            if (archSlots.TryGetValue(MapDocument.Hash(cur.Gta.MapArchetype), out ArchSlot? slot) && slot.State == 3)
            {
                // Slot state 3 carries an error message, or a default one when Error is null.
                Ui.TextColored(new Vector4(1.0f, PlayStepDown, 0.3f, 1), "Model not shown (" + (slot.Error ?? "not found in the game files") + "): the entity is kept as is.");
            }
            if (where.Ent is { IsMlo: true } &&
                ImGui.Button("Edit this interior (rooms)", new Vector2(-1, 0)))
            {
                // Only for entities flagged as interiors.
                EditInterior(cur);                  // open it: bring the rooms' props in
            }
            if (where.Ent is { IsMlo: true })
            {
                Theme.Tip("Brings the objects of this interior's rooms into the scene. Move, delete or add props, then SAVE MAP RESOURCE writes its .ytyp.");
            }
            // Room indexes from 1 to one less than the room count show that room's label; 0 or out
            // of range shows "limbo".
            if (intEntOf!.TryGetValue(cur.Id, out (OpenInterior Door, MloEntity Ent) io))
            {
                Ui.TextDisabled("interior object  ·  room " + (io.Ent.Room > 0 && io.Ent.Room < io.Door.Doc.Rooms.Count
                    ? io.Door.Doc.Rooms[io.Ent.Room].Label : "limbo"));
            }
            // straight from MAP to MODEL: the game model is brought in for you
            if (modelScene is not null)
            {
                // The label turns plural when more than one map model is selected.
                int picked = SelectedMapModels().Count;
                if (ImGui.Button(picked > 1 ? $"Send the {picked} selected models to MODEL" : "Send this model to MODEL", new Vector2(-1, 0)))
                {
                    SendSelectedToModel();
                }
            }
            Theme.Tip("Opens MODEL mode with the game model(s) imported, laid out as on the map. Also in the right-click menu.");
        }
    }

    /// <summary>A free name for a new map, after the resource's name.</summary>
    private string NextMapName()
    {
        // The stem comes from the MODEL scene's resource name, or a default, followed by "_map".
        string stem = (modelScene?.Gta.ResourceName ?? "solrotix") + "_map";
        // The first free name wins: the bare stem, then stem2, stem3... e.g. with "x_map" open,
        // "x_map2" is returned. The caller applies MapSafeName to the result.
        for (int n = 1; ; n++)
        {
            string name = n == 1 ? stem : $"{stem}{n}";
            if (!mapDocs.ContainsKey(MapSafeName(name)))
            {
                return name;
            }
        }
    }

    /// <summary>The game's navigation mesh around the camera, every polygon with its own colour.</summary>
    private void NavMeshLayerLines()
    {
        // Nothing is drawn outside MAP mode, with the layer off, or without a loaded map engine.
        if (!MapMode || !ShowNavMesh || mapEngine is not { HasMap: true })
        {
            return;
        }
        Viewport vp = Viewports[ActiveViewport];
        Vector3 centre = vp.Camera.Target;
        // The query radius grows with camera distance but stays between 80 and 260, e.g. a value
        // of 300 is cut to 260.
        float radius = Math.Clamp(PlayFallBack + vp.Camera.Distance * 0.8f, 80, 260);
        // A finished query replaces the layer; a faulted one leaves it empty, and clearing navTask
        // lets the next query start.
        if (navTask is { IsCompleted: true })
        {
            try
            {
                navLayer = navTask.Result;
            }
            catch
            {
                navLayer = [];
            }
            navTask = null;
        }
        // A new query starts only when none is running and the camera target has moved over 25
        // units or 5 seconds have passed.
        if (navTask is null && (Vector3.Distance(centre, navAt) > 25 || ImGui.GetTime() - navTime > 5))
        {
            navAt = centre;
            navTime = ImGui.GetTime();
            // The engine, centre and radius are captured in locals so the background task uses
            // this frame's values.
            Landenor.MapEngine.MapEngineHost eng = mapEngine;
            navTask = Task.Run(() => eng.NavMeshNear(centre, radius));
        }
        Vector3 lift = new(0, 0, 0.08f);   // a hair above the ground so nothing hides it
        foreach ((Vector3[] pts, int type) in navLayer)
        {
            // The surface type is clamped into the colour table, so an unknown type takes the
            // first or last colour.
            Vector4 c = NavColours[Math.Clamp(type, 0, NavColours.Length - 1)];
            for (int k = 0; k < pts.Length; k++)
            {
                // The modulo joins the last point back to the first, closing each polygon.
                lines.Line(pts[k] + lift, pts[(k + 1) % pts.Length] + lift, c);
            }
        }
    }

    /// <summary>Colour key of the navmesh overlay.</summary>
    private void NavMeshLegend()
    {
        if (!ShowNavMesh)
        {
            return;
        }
        // One coloured name per surface type, all on one line.
        for (int t = 0; t < NavNames.Length; t++)
        {
            if (t > 0)
            {
                ImGui.SameLine();
            }
            ImGui.TextColored(NavColours[t], NavNames[t]);
        }
        if (navLayer.Count > 0)
        {
            Ui.TextDisabled($"{navLayer.Count:N0} polygons around the camera");
        }
        Ui.TextDisabled("Baked by the game from the collision: an export does not rebuild it.");
    }

    /// <summary>
    /// Count of navmesh polygons currently held for the overlay.
    /// </summary>
    internal int NavMeshPolygonsShown => navLayer.Count;

    /// <summary>The occluder material: pink so it is never mistaken for a prop.</summary>
    private int OccluderMaterial() =>
        (Scene.Materials.FirstOrDefault(x => x.Name == "landenor_occluder")
         ?? Scene.AddMaterial("landenor_occluder", new Vector3(0.95f, 0.35f, 0.85f))).Id;

    /// <summary>
    /// Each side is at least 0.25, so a zero-size box still gives a box 0.25 across.
    /// </summary>
    private static PolyMesh OccluderBoxMesh(MapOccluderBox b, int mat)
    {
        return Primitives.Box(MathF.Max(0.25f, b.Size.X), MathF.Max(0.25f, b.Size.Y), MathF.Max(0.25f, b.Size.Z), 1, 1, 1, mat);
    }

    /// <summary>An occlude model (a triangle soup) as a mesh; some of them are open sheets.</summary>
    private static (PolyMesh Mesh, Vector3 At) OccludeModelMesh(MapOccludeModel m, int mat)
    {
        // The centre is the average of the vertices; with no vertices it stays at zero, avoiding a
        // division by zero.
        Vector3 centre = Vector3.Zero;
        foreach (Vector3 v in m.Vertices)
        {
            centre += v;
        }
        if (m.Vertices.Length > 0)
        {
            centre /= m.Vertices.Length;
        }
        // Vertices are stored relative to the centre, which becomes the object's position.
        var mesh = new PolyMesh();
        foreach (Vector3 v in m.Vertices)
        {
            mesh.AddVertex(v - centre);
        }
        // Indexes are read in groups of three; one or two trailing indexes are ignored.
        for (int k = 0; k + 2 < m.Triangles.Length; k += 3)
        {
            mesh.AddFace(new[] { m.Triangles[k], m.Triangles[k + 1], m.Triangles[k + 2] }, mat);
        }
        return (mesh, centre);
    }

    /// <summary>One occluder in the viewport. It keeps its two shapes, written as they were.</summary>
    private SceneObject SpawnOccluder(MapDocument doc, MapOccluderBox? b, MapOccludeModel? m)
    {
        // Each occluder takes the next scene id and is filed under its map's folder.
        var so = new SceneObject
        {
            Id = Scene.NextObjectId++,
            Folder = doc.Name,
            WireColour = new Vector3(0.95f, 0.35f, 0.85f)
        };
        if (b is not null)
        {
            so.Name = "Occluder box";
            so.Mesh = OccluderBoxMesh(b, OccluderMaterial());
            // The box turns around the vertical axis by its angle, in radians as
            // CreateFromAxisAngle expects.
            Quaternion off = Quaternion.CreateFromAxisAngle(Vector3.UnitZ, b.Angle);
            so.Rotation = off;
            // The position is the map centre lowered by half the clamped height, e.g. centre z 10
            // with size z 4 gives z 8.
            so.Position = b.Center - new Vector3(0, 0, MathF.Max(0.25f, b.Size.Z) / 2);
        }
        else
        {
            (PolyMesh mesh, Vector3 centre) = OccludeModelMesh(m!, OccluderMaterial());
            so.Name = $"Occluder model ({m!.Triangles.Length / 3} triangles)";
            so.Mesh = mesh;
            so.Position = centre;
        }
        // The role marks the object as an occluder for the rest of the editor.
        so.Gta.Role = GtaRole.Occluder;
        // New occluders follow the layer toggle and start hidden when it is off.
        if (!ShowOccluders)
        {
            so.Hidden = true;
        }
        Scene.Objects.Add(so);
        // Two-way link: object id to its map and shape, and the shape (whichever of box or model
        // is set) back to the object id.
        occOf[so.Id] = (doc, b, m);
        occObj[(object?)b ?? m!] = so.Id;
        return so;
    }

    /// <summary>All the occluders of a map, each its own object and its own shapes.</summary>
    private void SpawnOccluders(MapDocument doc)
    {
        // Boxes are spawned first, then occlude models, each as its own object.
        foreach (MapOccluderBox b in doc.OccluderBoxes)
        {
            SpawnOccluder(doc, b, null);
        }
        foreach (MapOccludeModel m in doc.OccludeModels)
        {
            SpawnOccluder(doc, null, m);
        }
    }
}
