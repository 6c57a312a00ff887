/*
 * Lets the user choose a game building for the interior generator, reads its triangles on a worker
 * task, and shows the analysis (ground height, doors, windows, entrance) for editing. A building
 * can come from a selected map object, a searched catalog model, or a heavy scene object. Each of
 * these paths stores a Task in iaBldTask, and a later frame's PumpBuilding collects it into iaBld.
 * While that task runs, the pick controls do nothing. Analyse runs the facade analysis and picks
 * the best-scoring door as the entrance. ReadBuildingAgain redoes that at a hand-set ground
 * height. Coordinate helpers and a contact-shadow pass for interior props close the file.
 */
using ImGuiNET;
using WelreTo.Core;
using WelreTo.Core.Addons;
using WelreTo.Core.Gta.Game;
using WelreTo.Core.Gta.Map;
using WelreTo.Core.Scenes;
using WelreTo.Core.Tools;
using WelreTo.UI;
using System.Numerics;

namespace WelreTo.Editor;

public sealed partial class EditorApp // ---------------- Interior AI
{
    void DrawBuildingSection()
    {
        // Runs before the collapsing-header check, so a finished read is collected even while the
        // section is closed.
        PumpBuilding();
        if (!ImGui.CollapsingHeader("Building (optional): the interior inside a game building", Open)) return;
        if (MapMode)
        {
            var sel = Current;
            // A map object counts as a building only when it carries a map archetype name.
            bool hasModel = sel != null && !string.IsNullOrEmpty(sel.Gta.MapArchetype);
            ImGui.BeginDisabled(!hasModel || iaBldTask != null);
            if (ImGui.Button("Use the selected building", new Vector2(220, 0))) PickBuildingFromMap(sel!);
            ImGui.EndDisabled();
            Theme.Tip("Click a building of the map, then this: it is read (walls, ground floor, doors, windows) and the interior goes inside it.");
            if (!hasModel) { ImGui.SameLine(); Ui.TextDisabled("select a building of the map first"); }
        }
        else
        {
            ImGui.SetNextItemWidth(260);
            ImGui.InputTextWithHint("##bldsearch", "search a game building (ss1_05, bh1_16_bld...)", ref iaBldSearch, 120);
            // When the game files are not loaded, a load of the configured folder is started, but
            // only if none is running and GameFiles.LooksLikeGta accepts the folder.
            if (game == null) { ImGui.SameLine(); Ui.TextDisabled("(game files not open yet)"); if (gameTask == null && GameFiles.LooksLikeGta(Settings.GtaFolder, out _)) StartGameLoad(Settings.GtaFolder); }
            // iaBldSearchDone remembers the last query, so each distinct text of three or more
            // characters is searched once rather than every frame.
            if (game != null && iaBldSearch.Length >= 3 && iaBldSearch != iaBldSearchDone)
            {
                iaBldSearchDone = iaBldSearch;
                // Drawable and fragment models only, names containing lod dropped, shortest names
                // first, at most 40 hits.
                iaBldHits = game.Search(iaBldSearch, ydr: true, yft: true, ydd: false, ybn: false)
                    .Where(a => !a.Name.Contains("lod", StringComparison.OrdinalIgnoreCase))
                    .OrderBy(a => a.Name.Length).Take(40).ToList();
            }
            if (iaBldHits.Count > 0 && iaBldSearch.Length >= 3 && ImGui.BeginListBox("##bldhits", new Vector2(-1, 110)))
            {
                foreach (var a in iaBldHits)
                {
                    // Each hit is labelled by how many placements the map index has for it: one,
                    // none, or a count.
                    int n = game.PlacementsOf(a).Count;
                    if (ImGui.Selectable($"{a.Name}   ({(n == 1 ? "on the map" : n == 0 ? "not placed on the map" : $"{n} times on the map")})",
                        iaBld?.Name == a.Name) && iaBldTask == null) PickBuildingModel(a);
                }
                ImGui.EndListBox();
            }
            var so = Current;
            // An object qualifies when its mesh has more than 50 faces and it is not in the
            // building, interior or plan folders. A null mesh fails the comparison.
            if (so != null && so.Mesh?.Faces.Count > 50 && so.Folder != BuildingFolder && so.Folder != InteriorFolder && so.Folder != PlanFolder
                && ImGui.SmallButton("Use the selected object (" + so.Name + ")") && iaBldTask == null)
                PickBuildingObject(so);
        }
        if (iaBldTask != null)
        {
            Ui.TextDisabled("Reading the building…");
            return;
        }
        if (iaBld?.An == null)
        {
            Ui.TextDisabled("No building: the interior is built on its own.");
            return;
        }
        var an = iaBld.An;
        Ui.Text($"{iaBld.Name}: ground floor at {an.GroundZ:0.0} m, {an.InsideArea:0} m² inside the facade, rooms in {an.Size.X:0.0} x {an.Size.Y:0.0} m");
        foreach (var n in an.Notes) Ui.TextDisabled(n);
        // Shown when a usable entrance exists but lies outside the rectangle the rooms were fitted
        // into.
        if (!an.EntranceInRect && iaBld.Entrance >= 0)
            Ui.TextColored(new Vector4(1f, 0.7f, 0.3f, 1), "The entrance opens on a small part of the building: the rooms take the largest part, their street door on its nearest side.");
        ImGui.SameLine();
        if (ImGui.SmallButton("Forget it")) { ClearBuilding(); return; }
        // iaGroundEdit holds the dragged height while the drag lasts. The drag range runs from 20
        // m below to 40 m above the analysed ground.
        float ground = iaGroundEdit ?? an.GroundZ;
        ImGui.SetNextItemWidth(160);
        if (ImGui.DragFloat("Ground floor height", ref ground, 0.05f, an.GroundZ - 20f, an.GroundZ + 40f, "%.2f m"))
            iaGroundEdit = ground;
        // The building is read again only after the drag is released, which starts one worker task
        // instead of one per frame. The pending value is cleared first.
        if (iaGroundEdit is { } v && !ImGui.IsItemActive()) { iaGroundEdit = null; ReadBuildingAgain(v); }
        Theme.Tip("Where the floor of the interior is (world height). Read from the facade; set it by hand when the building stands on a slope or a pedestal: its floor, doors and windows are read again at that height.");
        // The table grows 22 px per opening from a 26 px header and stops at 170 px, after which
        // it scrolls.
        if (ImGui.BeginTable("##opens", 4, ImGuiTableFlags.RowBg | ImGuiTableFlags.SizingFixedFit | ImGuiTableFlags.ScrollY,
            new Vector2(-1, MathF.Min(170, 26 + an.Openings.Count * 22))))
        {
            ImGui.TableSetupColumn("Entrance");
            ImGui.TableSetupColumn("Use");
            ImGui.TableSetupColumn("What", ImGuiTableColumnFlags.WidthStretch);
            ImGui.TableSetupColumn("");
            ImGui.TableHeadersRow();
            for (int i = 0; i < an.Openings.Count; i++)
            {
                var o = an.Openings[i];
                ImGui.PushID(i);
                ImGui.TableNextRow();
                ImGui.TableNextColumn();
                // Only doors can be chosen as the entrance; windows show a dash.
                if (o.Door) { if (ImGui.RadioButton("##ent", iaBld.Entrance == i)) SetEntrance(i); }
                else ImGui.TextDisabled("-");
                ImGui.TableNextColumn();
                ImGui.Checkbox("##use", ref o.Use);
                ImGui.TableNextColumn();
                Ui.Text($"{(o.Door ? "Door" : "Window")} {o.Width:0.0} m{(o.Door ? "" : $", sill {o.Sill:0.0} m")}  ({o.Source})");
                // iaHover records the opening whose row text is under the mouse.
                if (ImGui.IsItemHovered()) iaHover = i;
                ImGui.TableNextColumn();
                // Removing a row shifts the later indices, so the entrance index is cleared if it
                // was this row or decremented if it came after. For example, entrance 3 becomes 2
                // when row 1 is removed. The loop stops at once because the list changed, and the
                // ID is popped first to keep the stack balanced.
                if (ImGui.SmallButton("x")) { an.Openings.RemoveAt(i); if (iaBld.Entrance == i) iaBld.Entrance = -1; else if (iaBld.Entrance > i) iaBld.Entrance--; ImGui.PopID(); break; }
                ImGui.PopID();
            }
            ImGui.EndTable();
        }
        // Both toggles share iaPick (0 none, 1 door, 2 window). Clicking the active one switches
        // picking off.
        if (Theme.Toggle("Click a face: door", iaPick == 1, new Vector2(150, 0))) iaPick = iaPick == 1 ? 0 : 1;
        ImGui.SameLine();
        if (Theme.Toggle("Click a face: window", iaPick == 2, new Vector2(150, 0))) iaPick = iaPick == 2 ? 0 : 2;
        Theme.Tip("Then click on the building in the view, where the door (or window) is: it is added on that wall. Esc stops.");
        if (iaPick != 0) Ui.TextColored(new Vector4(0.4f, 0.8f, 1f, 1), iaPick == 1 ? "Click on the building where the door is…" : "Click on the building where the window is…");
        ImGui.Checkbox("Open the doors and windows in the building", ref iaOpenEntrance);
        Theme.Tip("The building's door and window faces are taken out of a copy of its model, and the game's collision across its doorways is cut round them: you walk in from the street and see in through the windows. The copies replace the game's files (same names).");
        if (iaBld.An.Levels.Count > 1)
        {
            ImGui.Checkbox($"Use the floors above ({iaBld.An.Levels.Count - 1}): a stair, the bedrooms up there", ref iaUseFloors);
            Theme.Tip("The floors are read from the facade's windows. On: the bedrooms, bathrooms and closets go up a stair at the end of the corridor, behind the upper windows.");
        }
        ImGui.Checkbox("Take the game's occluders out over the interior", ref iaCutOccluders);
        Theme.Tip("Occluders are boxes and shapes that tell the game what it need not draw behind a building. Over an interior they would hide the inside: the export writes a copy of their maps without them (same name, it replaces the game's).");
    }

    void ReadBuildingAgain(float ground)
    {
        var bld = iaBld;
        if (bld == null || iaBldTask != null) return;
        // Openings the user clicked in (Source "picked") are copied out before the worker replaces
        // An, then appended to the new analysis.
        var picked = bld.An?.Openings.Where(o => o.Source == "picked").ToList() ?? new List<Core.Tools.Interior.FacadeOpening>();
        bld.Ground = ground;
        // The same IaBuilding object is returned, so PumpBuilding sees no new building and keeps
        // its scene object.
        iaBldTask = Task.Run(() =>
        {
            Analyse(bld);
            foreach (var o in picked) bld.An!.Openings.Add(o);  // the clicked ones survive the new reading
            return bld;
        });
    }

    void ClearBuilding()
    {
        // Only a catalog building that was loaded from game files and added as a scene object,
        // outside map mode, has that object removed, through Do under the name Remove building.
        if (iaBld != null && !iaBld.Map && iaBld.Load != null && iaBld.ObjectId >= 0)
        {
            int id = iaBld.ObjectId;
            Do("Remove building", () => Scene.RemoveObjects(o => o.Id == id));
        }
        iaBld = null; iaPick = 0;
        // Any occluder cut set for the old building is dropped along with it.
        if (Scene.Gta != null) Scene.Gta.OccluderCut = null;
    }

    void SetEntrance(int i)
    {
        // Out-of-range indices or a missing analysis leave the entrance as it was.
        if (iaBld?.An == null || i < 0 || i >= iaBld.An.Openings.Count) return;
        iaBld.Entrance = i;
        iaBld.An.Openings[i].Use = true;
        // FitRect receives the new entrance with the same 0.35f argument Analyse passes, then the
        // frame is applied again.
        iaBld.An.FitRect(iaBld.An.Openings[i], 0.35f);
        ApplyBuildingFrame();
    }

    /// <summary>The points of the map's doors (every object of the map whose name says door, near the
    /// building): what ties the clicked facade to the game building under it.</summary>
    void PickBuildingFromMap(SceneObject o)
    {
        if (game == null) { SetStatus("Open the game files first."); return; }
        string name = o.Gta.MapArchetype!;
        uint h = MapDocument.Hash(name);
        var world = o.World;
        // Positions of other map objects within 90 m whose archetype name matches DoorWords are
        // passed to the analysis as door hints.
        var doors = Scene.Objects.Where(x => x != o && x.Gta.MapArchetype != null && Core.Tools.Interior.BuildingAnalysis.DoorWords.IsMatch(x.Gta.MapArchetype)
            && Vector3.Distance(x.Position, o.Position) < 90).Select(x => x.Position).ToList();
        // The game files and object id are copied into locals, so the worker reads no editor
        // fields.
        var g = game; int id = o.Id;
        iaBldTask = Task.Run(() => ReadBuilding(g, name, h, g.FindModel(h), world, doors, map: true, objId: id));
    }

    /// <summary>The newest version of a model: MP maps place the "hei_" render versions (hei_23_...), the
    /// catalog keeps the base names.</summary>
    GameAsset? LatestVersion(GameAsset a)
    {
        // A name already starting with hei_ is returned unchanged, as is any model when no game
        // files are open. Otherwise the hei_ variant is looked up by hash, falling back to the
        // given model.
        if (game == null || a.Name.StartsWith("hei_", StringComparison.OrdinalIgnoreCase)) return a;
        return game.FindModel(MapDocument.Hash("hei_" + a.Name)) ?? a;
    }

    void PickBuildingModel(GameAsset a)
    {
        a = LatestVersion(a);
        var g = game!;
        iaBldTask = Task.Run(() =>
        {
            // The map index is built on the worker before placements are asked for.
            g.BuildMapIndex();
            var pl = g.PlacementsOf(a);
            // The first placement gives scale, rotation and translation. An unplaced model is read
            // at the world origin with the identity matrix.
            var world = pl.Count > 0 ? Matrix4x4.CreateScale(pl[0].Scale) * Matrix4x4.CreateFromQuaternion(pl[0].Rotation) * Matrix4x4.CreateTranslation(pl[0].Position) : Matrix4x4.Identity;
            return ReadBuilding(g, a.Name, a.Hash, a, world, null, map: false, objId: -1);
        });
    }

    void PickBuildingObject(SceneObject o)
    {
        // Outside map mode, the scene's heading rotation and GtaOrigin translation are appended to
        // the object's own matrix, so the triangles land in game-world coordinates as
        // IaSceneToWorld would map them.
        var bld = new IaBuilding { Name = o.Name, World = o.World * (MapMode ? Matrix4x4.Identity : Matrix4x4.CreateRotationZ((Scene.Gta?.Heading ?? 0) * MathF.PI / 180) * Matrix4x4.CreateTranslation(Scene.GtaOrigin)),
            ObjectId = o.Id, Map = MapMode };
        var mesh = o.Mesh!;
        // resolve the string of every triangle's material HERE, on the scene (the worker must not touch it)
        var mats = Scene.Materials.ToDictionary(m => m.Id, m => (m.Name, m.Shader));
        iaBldTask = Task.Run(() =>
        {
            var triMat = new List<int>();
            var matList = new List<(string, string)>();
            var index = new Dictionary<int, int>();
            foreach (var f in mesh.Faces)
                for (int i = 1; i + 1 < f.V.Length; i++)
                {
                    // Each polygon is fan-triangulated from its first vertex, so a quad gives the
                    // triangles (0,1,2) and (0,2,3).
                    foreach (int v in new[] { f.V[0], f.V[i], f.V[i + 1] })
                        bld.Tris.Add(Vector3.Transform(mesh.Verts[v], bld.World));
                    // Scene material ids are renumbered into compact indices of matList in
                    // first-seen order. An id missing from the scene gets an empty name and
                    // shader.
                    if (!index.TryGetValue(f.MatId, out int m)) { m = matList.Count; index[f.MatId] = m; matList.Add(mats.TryGetValue(f.MatId, out var n) ? n : ("", "")); }
                    triMat.Add(m);
                }
            bld.Mats = matList; bld.TriMat = triMat.ToArray();
            Analyse(bld);
            return bld;
        });
    }

    /// <summary>Reads the model's triangles (world-placed) and analyses them: walls, ground, openings.</summary>
    static IaBuilding? ReadBuilding(GameFiles g, string name, uint hash, GameAsset? a, Matrix4x4 world, List<Vector3>? doors, bool map, int objId)
    {
        var bld = new IaBuilding { Name = name, Hash = hash, World = world, Map = map, ObjectId = objId };
        var load = LoadArchetype(g, hash, a ?? g.FindModel(hash));
        // Throwing faults the task, and PumpBuilding then reports this message in iaStatus.
        if (load?.Mesh == null || load.Mesh.Faces.Count == 0) throw new Exception(load?.Why ?? "model not found in the game files");
        bld.Load = load;
        var triMat = new List<int>();
        // The same fan triangulation is used here, but TriMat keeps the model's own material index
        // into Mats.
        foreach (var f in load.Mesh.Faces)
            for (int i = 1; i + 1 < f.V.Length; i++)
            {
                bld.Tris.Add(Vector3.Transform(load.Mesh.Verts[f.V[0]], world));
                bld.Tris.Add(Vector3.Transform(load.Mesh.Verts[f.V[i]], world));
                bld.Tris.Add(Vector3.Transform(load.Mesh.Verts[f.V[i + 1]], world));
                triMat.Add(f.MatId);
            }
        bld.TriMat = triMat.ToArray();
        bld.Mats = load.R?.Materials.Select(m => (m.Name ?? "", m.Shader ?? "")).ToList() ?? new();
        bld.Doors = doors;
        Analyse(bld);
        return bld;
    }

    /// <summary>Re-reads the floor, doors and windows of <paramref name="bld"/> (the Ground override included).</summary>
    static void Analyse(IaBuilding bld)
    {
        // A triangle whose material index falls outside Mats is analysed with an empty name and
        // shader.
        bld.An = Core.Tools.Interior.BuildingAnalysis.Analyse(bld.Tris, i => bld.TriMat[i] >= 0 && bld.TriMat[i] < bld.Mats.Count ? bld.Mats[bld.TriMat[i]] : ("", ""),
            bld.Ground, bld.Doors, null);
        // The entrance is reset and then set to the door with the highest Score. On a tie the
        // first such door wins. With no door it stays -1 and FitRect is skipped.
        bld.Entrance = -1;
        float best = float.MinValue;
        for (int i = 0; i < bld.An.Openings.Count; i++)
        {
            var o = bld.An.Openings[i];
            if (o.Door && o.Score > best) { best = o.Score; bld.Entrance = i; }
        }
        if (bld.Entrance >= 0) bld.An.FitRect(bld.An.Openings[bld.Entrance], 0.35f);
    }

    void PumpBuilding()
    {
        // Nothing happens until the task has finished, whether it ran to completion or faulted.
        if (iaBldTask == null || !iaBldTask.IsCompleted) return;
        var t = iaBldTask;
        // The task is cleared before its result is checked, so a failed read does not keep the
        // pick controls blocked.
        iaBldTask = null;
        if (!t.IsCompletedSuccessfully) { iaStatus = "Building not read: " + (t.Exception?.InnerException?.Message ?? "?"); return; }
        // When a different building replaces the current one, the old building's scene object is
        // removed. A re-read returns the same ObjectId, so its object stays.
        if (iaBld != null && !iaBld.Map && iaBld.Load != null && iaBld.ObjectId >= 0 && iaBld.ObjectId != t.Result.ObjectId)
        {
            int old = iaBld.ObjectId;
            Scene.RemoveObjects(o => o.Id == old);
        }
        // first is false after ReadBuildingAgain, which hands back the same IaBuilding, so the
        // camera is framed only for a newly picked building.
        bool first = iaBld != t.Result;
        iaBld = t.Result;
        // A catalog model outside map mode that has no scene object yet is added as a frozen
        // building object with its own materials.
        if (!MapMode && iaBld.ObjectId < 0 && iaBld.Load != null)
        {
            var load = iaBld.Load;
            Do("Building " + iaBld.Name, () =>
            {
                // the model's own materials, as materials of the scene
                var mesh = load.Mesh!.Clone();
                // map translates each model material index into a scene material id. A scene
                // material with the same name and shader is reused, otherwise a clone is added
                // under the next id. For example, with model materials A and B and an existing A
                // of id 7, map becomes 7 and a new id for B.
                var map = new int[load.R?.Materials.Count ?? 0];
                for (int i = 0; i < map.Length; i++)
                {
                    var src = load.R!.Materials[i];
                    var m = Scene.Materials.FirstOrDefault(x => x.Name == src.Name && x.Shader == src.Shader);
                    if (m == null) { m = src.Clone(); m.Id = Scene.NextMaterialId++; Scene.Materials.Add(m); }
                    map[i] = m.Id;
                }
                // An out-of-range face material falls back to the first mapped id, or to 0 when
                // the model has no materials.
                foreach (var f in mesh.Faces) f.MatId = f.MatId >= 0 && f.MatId < map.Length ? map[f.MatId] : (map.Length > 0 ? map[0] : 0);
                if (!Scene.Folders.Contains(BuildingFolder)) Scene.Folders.Add(BuildingFolder);
                var o = Scene.Add(iaBld.Name, mesh, Vector3.Zero);
                o.Name = iaBld.Name; o.Folder = BuildingFolder; o.Frozen = true; o.Gta.Role = Core.Scenes.GtaRole.Building; o.Gta.NoAutoCollision = true;
                iaBld.ObjectId = o.Id;
            });
        }
        ApplyBuildingFrame();
        var an = iaBld.An!;
        iaStatus = $"{iaBld.Name}: {an.Openings.Count(o => o.Door)} door(s), {an.Openings.Count(o => !o.Door)} window(s) found; rooms {an.Size.X:0.0} x {an.Size.Y:0.0} m. Tick the entrance, then Generate.";
        if (!MapMode && first) FrameBuilding();
    }

    /// <summary>
    /// Scene to world rotates by the scene heading (degrees, about Z) and then adds GtaOrigin.
    /// IaWorldToScene undoes this in the reverse order. With heading 90, the scene point (1,0,0)
    /// becomes GtaOrigin plus (0,1,0). In map mode both are identity.
    /// </summary>
    Vector3 IaSceneToWorld(Vector3 s) => MapMode ? s : Scene.GtaOrigin + Vector3.Transform(s,
        Quaternion.CreateFromAxisAngle(Vector3.UnitZ, (Scene.Gta?.Heading ?? 0) * MathF.PI / 180f));

    Vector3 IaWorldToScene(Vector3 w) => MapMode ? w : Vector3.Transform(w - Scene.GtaOrigin,
        Quaternion.CreateFromAxisAngle(Vector3.UnitZ, -(Scene.Gta?.Heading ?? 0) * MathF.PI / 180f));

    /// <summary>A contact shadow under every prop of the layout (one decal per prop, on its floor).</summary>
    int ContactShadows(List<Core.Tools.Interior.PropPlacement> placed, float opacity)
    {
        var set = new Core.Tools.ShadowSettings { Opacity = opacity, Softness = 0.55f, Roundness = 3f, Margin = 0.08f };
        // The key encodes the settings, so equal settings reuse one texture name. Opacity 0.5
        // gives solrotix_shadow_50_55_30.
        string key = $"solrotix_shadow_{(int)(set.Opacity * 100)}_{(int)(set.Softness * 100)}_{(int)(set.Roundness * 10)}";
        string tex = SaveGenerated(key, ProcTextures.BlobShadow(set.Opacity, set.Softness, set.Roundness, 128), false);
        var mat = ToolMaterial(key, "decal", Vector3.Zero);
        mat.DiffuseTexture = tex;
        int n = 0;
        Do("Interior AI contact shadows", () =>
        {
            // The props are taken from the scene: interior-folder objects with a game archetype
            // and the Prop role.
            var props = Scene.Objects.Where(o => o.Folder == InteriorFolder && o.Gta.GameArchetype != null
                && o.Gta.Role == GtaRole.Prop).ToList();
            foreach (var o in props)
            {
                if (o.Mesh == null || o.Mesh.Faces.Count == 0) continue;
                var (lo, hi) = o.WorldBounds();
                // The floor is iaOrigin.Z plus the lowest room FloorZ, or plus 0 when there is no
                // layout or no room.
                float floor = iaOrigin.Z + (iaLayout?.Rooms.Select(r => r.Plan.FloorZ).DefaultIfEmpty(0).Min() ?? 0);
                // A prop is kept only when its bottom is within 0.12 m of that floor, its
                // footprint is at least 0.04 m², and it is at least 0.25 m tall.
                if (lo.Z > floor + 0.12f || (hi.X - lo.X) * (hi.Y - lo.Y) < 0.04f || hi.Z - lo.Z < 0.25f) continue; // a wall, a ceiling or a flat slab
                var shadow = Core.Tools.DecalTools.FakeShadow(lo, hi, set);
                shadow.Mesh.SetAllMaterial(mat.Id);
                // The decal is lifted 4 mm above the floor, so it sits on the floor surface rather
                // than in it.
                var s = Scene.Add("shadow", shadow.Mesh, new Vector3(shadow.Position.X, shadow.Position.Y, floor + 0.004f));
                s.Name = NextName("contact_shadow");
                s.Folder = InteriorFolder;
                s.Gta.NoAutoCollision = true;
                s.Gta.Role = GtaRole.Shadow;
                n++;
            }
        });
        return n;
    }
}
