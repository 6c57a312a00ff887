/*
 * Brings a scene's objects into the open map project and keeps the car-generator parking symbols
 * in step with their map documents. ImportSceneOnMap copies mesh objects and their materials into
 * the current Scene inside one undoable Do step, remapping material and parent ids as it goes.
 * Each MapCarGen gets a marker SceneObject, and two dictionaries link them: genOf maps an object
 * id to its (document, generator) and genObj maps a generator to its object id. SpawnCarSpot,
 * UnloadCarSpots, CarSpotsAfterSceneSwap and SyncCarSpots must keep both in agreement;
 * SyncCarSpots writes moved symbols back into the generators. CarSpotLayerLines draws line frames
 * for nearby game generators and for the project's own.
 */
using WelreTo.Core.Gta;
using WelreTo.Core.Gta.Map;
using WelreTo.Core.Mesh;
using WelreTo.Core.Scenes;
using WelreTo.Rendering;
using WelreTo.UI;
using ImGuiNET;

namespace WelreTo.Editor;

public sealed partial class EditorApp
{
    /// <summary>Put every object of a scene into the open map project, in place where its placement
    /// matrix (a .ymap's) says, otherwise just above the ground.  Materials and terrain paint follow;
    /// the objects belong to the project's Layout and are saved and exported with it.</summary>
    public List<SceneObject> ImportSceneOnMap(Scene src, string label, System.Numerics.Matrix4x4? place = null)
    {
        var added = new List<SceneObject>();
        // Keeps objects that have a mesh, dropping only markers whose name starts with
        // "ped_scale"; a non-marker with that name is still imported.
        var items = src.Objects.Where(o => o.Mesh != null && (o.Gta.Role != GtaRole.Marker || !o.Name.StartsWith("ped_scale"))).ToList();
        if (items.Count == 0) { SetStatus("That scene is empty."); return added; }
        // Bounds come only from objects with faces; if none have any, DefaultIfEmpty yields a
        // single Vector3.Zero, so smin and smax are both zero.
        var smin = items.Where(o => o.Mesh!.Faces.Count > 0).Select(o => o.WorldBounds().Item1).DefaultIfEmpty().Aggregate(System.Numerics.Vector3.Min);
        var smax = items.Where(o => o.Mesh!.Faces.Count > 0).Select(o => o.WorldBounds().Item2).DefaultIfEmpty().Aggregate(System.Numerics.Vector3.Max);
        // Puts the footprint's XY centre and its lowest Z on the ground point, e.g. bounds
        // (0,0,2)-(4,6,5) with ground (100,200,10) give centre (2,3,2) and shift (98,197,8).
        var shift = MapGround() - new System.Numerics.Vector3((smin.X + smax.X) / 2, (smin.Y + smax.Y) / 2, smin.Z);
        Do("Import " + label + " on the map", () =>
        {
            // Maps each source material id to a scene id: an existing material with the same name
            // and shader is reused, otherwise a clone with a fresh id is added.
            var madj = new System.Collections.Generic.Dictionary<int, int>();
            foreach (var m in src.Materials)
            {
                var hit = Scene.Materials.FirstOrDefault(x => x.Name == m.Name && x.Shader == m.Shader);
                if (hit != null) { madj[m.Id] = hit.Id; continue; }
                var clone = m.Clone(); clone.Id = Scene.NextMaterialId++; Scene.Materials.Add(clone); madj[m.Id] = clone.Id;
            }
            // Old object id to new id; parents are relinked only after the loop, because a parent
            // may come after its child in items.
            var idmap = new System.Collections.Generic.Dictionary<int, int>();
            foreach (var o in items)
            {
                var c = o.Clone();
                c.Id = Scene.NextObjectId++;
                idmap[o.Id] = c.Id;
                // Face material ids with no entry in madj are left unchanged.
                foreach (var f in c.Mesh!.Faces) if (madj.TryGetValue(f.MatId, out var nm)) f.MatId = nm;
                // Every object is moved, children too: positions are stored in world space.
                if (place is { } pm)
                {
                    // With row-vector System.Numerics matrices this applies the object's own world
                    // transform first and then the placement, and the result replaces the copy's
                    // position, rotation and scale.
                    System.Numerics.Matrix4x4.Decompose(o.World * pm, out var s, out var q, out var t);
                    c.Position = t; c.Rotation = System.Numerics.Quaternion.Normalize(q); c.Scale = s;
                }
                else c.Position += shift;
                c.Folder = ""; c.Gta.MapArchetype = null;
                Scene.Objects.Add(c);
                MapAdopt(c);
                added.Add(c);
            }
            // A parent outside the imported set, including one filtered out above, becomes -1, so
            // that copy becomes top level.
            foreach (var c in added) c.ParentId = c.ParentId >= 0 && idmap.TryGetValue(c.ParentId, out var np) ? np : -1;
            foreach (var c in added) c.Touch();
            Selected.Clear();
            // Only top-level copies are selected, so their children follow them when moved.
            foreach (var c in added.Where(c => c.ParentId < 0)) Selected.Add(c.Id);
            SelectionChanged();
        });
        // Runs after Do so the renderer gathers the new meshes from the updated scene.
        renderer.Collect(Scene);
        // With a placement matrix, the reported X and Y are that matrix's translation, not each
        // object's position.
        SetStatus($"{label}: {added.Count} object(s) on the map at {((place ?? System.Numerics.Matrix4x4.CreateTranslation(shift)).Translation).X:0}, {((place ?? System.Numerics.Matrix4x4.CreateTranslation(shift)).Translation).Y:0}{(place != null ? ", where its .ymap / GTA position puts it" : "")}. Saved with the map.");
        return added;
    }

    /// <summary>
    /// For an empty plan, anchors the origin at the ground point rounded to whole metres in X and Y
    /// and to tenths in Z (a Z of 12.37 becomes 12.4), and resets zoom and footprint.
    /// </summary>
    void OpenPlanOnMap()
    {
        Scene.Plan ??= new WelreTo.Core.Tools.RoomPlanData();
        if (Scene.Plan.Rooms.Count == 0)
        {
            var g = MapGround();
            Scene.Plan.OriginX = System.MathF.Round(g.X); Scene.Plan.OriginY = System.MathF.Round(g.Y); Scene.Plan.OriginZ = System.MathF.Round(g.Z * 10) / 10;
            planZoom = 7; planCenterNext = true; planFoot = null;
        }
        planOpen = true;
    }

    // The floating banner over the selected model on the map (a map's own model, or your model).
    void MapModelBanner()
    {
        // The banner stays hidden during play, painting, sculpting, an active transform or a modal
        // dialog.
        if (!MapMode || PlayOn || paintMode || SculptMode || transforming || ModalActive) return;
        var cur = Current;
        if (cur == null) return;
        // game marks a read-only model from a map file; yours needs an editable object with at
        // least one face. If neither holds, nothing is drawn.
        bool game = MapGameModel(cur), yours = MapEditable(cur) && cur.Mesh is { Faces.Count: >0 };
        if (!game && !yours) return;
        var v = Viewports[ActiveViewport];
        var orange = new System.Numerics.Vector4(0.95f, 0.42f, 0.11f, 1f);
        var green = new System.Numerics.Vector4(0.36f, 0.78f, 0.36f, 1f);
        const string btn = "+  ADD THIS MODEL TO MY PROJECT";
        float bw = ImGui.CalcTextSize(btn).X + 44;
        // Pivot (0.5, 0) centres the window horizontally on the viewport, 34 pixels below its top
        // edge.
        ImGui.SetNextWindowPos(new System.Numerics.Vector2(v.X + v.W * 0.5f, v.Y + 34), ImGuiCond.Always, new System.Numerics.Vector2(0.5f, 0));
        ImGui.SetNextWindowBgAlpha(0.82f);
        ImGui.PushStyleVar(ImGuiStyleVar.WindowRounding, 8f);
        ImGui.PushStyleVar(ImGuiStyleVar.WindowPadding, new System.Numerics.Vector2(10, 8));
        ImGui.Begin("##mapmodelbanner", ImGuiWindowFlags.NoDecoration | ImGuiWindowFlags.NoMove | ImGuiWindowFlags.NoSavedSettings | ImGuiWindowFlags.AlwaysAutoResize | ImGuiWindowFlags.NoFocusOnAppearing | ImGuiWindowFlags.NoNav);
        if (game)
        {
            Ui.TextColored(new System.Numerics.Vector4(0.75f, 0.78f, 0.82f, 1), cur.Name + "  ·  model of a map file (read only)");
            // These four colours and the FrameRounding below are popped right after the button;
            // the two style vars pushed before Begin are popped after End.
            ImGui.PushStyleColor(ImGuiCol.Button, orange); ImGui.PushStyleColor(ImGuiCol.ButtonHovered, new System.Numerics.Vector4(1f, 0.52f, 0.2f, 1)); ImGui.PushStyleColor(ImGuiCol.ButtonActive, new System.Numerics.Vector4(0.85f, 0.36f, 0.08f, 1)); ImGui.PushStyleColor(ImGuiCol.Text, new System.Numerics.Vector4(0.06f, 0.06f, 0.07f, 1));
            ImGui.PushStyleVar(ImGuiStyleVar.FrameRounding, 6f);
            bool e = ImGui.Button(btn, new System.Numerics.Vector2(bw, 34)); TutRect("map_add_model");
            ImGui.PopStyleVar(); ImGui.PopStyleColor(4);
            // Called only after the pops, so the style stacks are balanced whatever EditInPlace
            // does.
            if (e) EditInPlace(cur);
            Ui.TextDisabled("Your own copy: every modeling tool, saved and exported with the map.");
        }
        else
        {
            Ui.TextColored(green, cur.Name + "  ·  MY MODEL");
            ImGui.SameLine();
            Ui.TextDisabled("every tool works on it  ·  saved and exported with the map (Ctrl+S)");
        }
        ImGui.End();
        ImGui.PopStyleVar(2);
    }

    /// <summary>
    /// Finds the shared blue material by name, or creates it the first time, so every spot uses the
    /// same material.
    /// </summary>
    int CarSpotMaterial() =>
        (Scene.Materials.FirstOrDefault(x => x.Name == "landenor_car_spot") ?? Scene.AddMaterial("landenor_car_spot", new System.Numerics.Vector3(0.25f, 0.55f, 1f))).Id;

    /// <summary>
    /// A flat box 0.12 m thick, with length and width never below 0.5 m.
    /// </summary>
    static PolyMesh CarSpotMesh(MapCarGen g, int mat) =>
        Primitives.Box(System.MathF.Max(0.5f, g.Length), System.MathF.Max(0.5f, g.Width), 0.12f, 1, 1, 1, mat);

    // ---------- car generators ----------

    static string CarSpotName(MapCarGen g) => "Car spot " + (g.Model.Length > 0 ? g.Model : g.PopGroup.Length > 0 ? g.PopGroup : "(any car)");

    /// <summary>
    /// Registers the symbol in both genOf and genObj; the Marker role sets it apart from ordinary
    /// models.
    /// </summary>
    SceneObject SpawnCarSpot(MapDocument doc, MapCarGen g)
    {
        var cur = new SceneObject { Id = Scene.NextObjectId++, Name = CarSpotName(g), Mesh = CarSpotMesh(g, CarSpotMaterial()),
            Position = g.Position, Rotation = System.Numerics.Quaternion.CreateFromAxisAngle(System.Numerics.Vector3.UnitZ, g.Yaw),
            Folder = doc.Name, WireColour = new System.Numerics.Vector3(0.3f, 0.6f, 1f) };
        cur.Gta.Role = GtaRole.Marker;
        Scene.Objects.Add(cur);
        genOf[cur.Id] = (doc, g); genObj[g] = cur.Id;
        return cur;
    }

    void SpawnCarSpots(MapDocument doc)
    {
        foreach (var g in doc.CarGens) SpawnCarSpot(doc, g);
    }

    void UnloadCarSpots(MapDocument d)
    {
        // Only generators that currently have a symbol contribute ids.
        var ids = new HashSet<int>(d.CarGens.Where(genObj.ContainsKey).Select(g => genObj[g]));
        Scene.Objects.RemoveAll(o => ids.Contains(o.Id));
        foreach (var id in ids) { genOf.Remove(id); Selected.Remove(id); }
        foreach (var g in d.CarGens) genObj.Remove(g);
    }

    /// <summary>Undo replaces the scene object list wholesale, so after any document change the car
    /// spots are rebuilt: kept where the object survived, respawned where Undo brought it back.</summary>
    void CarSpotsAfterSceneSwap()
    {
        // Ids still present after the list swap; a registered id missing from here lost its
        // object.
        var live = new HashSet<int>(Scene.Objects.Select(o => o.Id));
        foreach (var d in mapDocs.Values)
            foreach (var g in d.CarGens)
            {
                // A generator with no symbol is spawned. One whose object vanished is respawned
                // unless its id is in mapDeleted, which keeps user deletions so SyncCarSpots can
                // later remove the generator.
                if (!genObj.TryGetValue(g, out var id)) SpawnCarSpot(d, g);
                else if (!live.Contains(id) && !mapDeleted.Contains(id))
                {
                    genOf.Remove(id); genObj.Remove(g);
                    SpawnCarSpot(d, g);
                }
            }
        // Entries whose document is no longer open are stale; their objects are taken out of the
        // scene.
        var stale = genOf.Where(kv => !mapDocs.ContainsKey(kv.Value.Doc.Name)).Select(kv => kv.Key).ToHashSet();
        if (stale.Count > 0)
        {
            Scene.Objects.RemoveAll(o => stale.Contains(o.Id));
            foreach (var id in stale) genOf.Remove(id);
        }
    }

    /// <summary>Write a moved or rotated car-spot symbol back into its car generator.  With apply true
    /// it copies the scene symbol into the document too and returns whether anything changed; with
    /// apply false it only reports the change (so nothing is recorded when none happened).</summary>
    bool SyncCarSpots(MapDocument d, bool apply)
    {
        bool changed = false;
        // Iterates over a copy because RemoveCarGen changes the list when apply is true.
        foreach (var g in d.CarGens.ToList())
        {
            if (!genObj.TryGetValue(g, out var id)) continue;
            var o = Scene.Find(id);
            // A vanished object that the user deleted counts as a change; with apply true its
            // generator and both links are removed.
            if (o == null) { if (mapDeleted.Contains(id)) { changed = true; if (apply) { d.RemoveCarGen(g); genObj.Remove(g); genOf.Remove(id); } } continue; }
            // Yaw is read from where the rotation sends the X axis; Atan2 gives a value in (-π,
            // π].
            var fwd = System.Numerics.Vector3.Transform(System.Numerics.Vector3.UnitX, o.Rotation);
            float yaw = System.MathF.Atan2(fwd.Y, fwd.X);
            // IEEERemainder wraps the difference into [-π, π], so π−0.001 against a stored
            // −π+0.001 gives 0.002 rather than nearly 2π.
            float dyaw = System.MathF.Abs(System.MathF.IEEERemainder(yaw - g.Yaw, System.MathF.Tau));
            // Movement under 1e-4 m (1e-8 squared) and turns under 1e-5 radians are ignored.
            if (System.Numerics.Vector3.DistanceSquared(o.Position, g.Position) <= 1e-8f && dyaw <= 1e-5f) continue;
            changed = true;
            if (apply) { g.Position = o.Position; g.Yaw = yaw; d.Modified = true; }
        }
        return changed;
    }

    /// <summary>New parking spot where the camera is looking, kept on the surface at that point.
    /// It is a flat blue box facing the way the camera looks.</summary>
    void AddCarSpot()
    {
        var doc = ActiveDoc();
        if (doc == null) { SetStatus("Open or create a map first (Maps panel): the spot goes into it."); return; }
        var v = Viewports[ActiveViewport];
        var p = MapFocus();
        // Picks at the viewport centre; on a miss the spot goes to MapFocus instead.
        if (MapPick(v, new System.Numerics.Vector2(v.X + v.W / 2, v.Y + v.H / 2), -1, out var hit, out _)) p = hit;
        // Only the XY part of this look direction sets the heading, through Atan2 below.
        var ahead = v.Camera.Target - v.Camera.Eye;
        Do("Add car spot", () =>
        {
            var g = doc.AddCarGen(p, System.MathF.Atan2(ahead.Y, ahead.X));
            mapPinned.Add(doc.Name);
            var cur = SpawnCarSpot(doc, g);
            Selected.Clear(); Selected.Add(cur.Id); ActiveId = cur.Id;
        });
    }

    /// <summary>The Properties panel for a selected car symbol: what the game spawns there.</summary>
    void CarSpotProps(SceneObject? cur)
    {
        // Returns for any object that is not a registered car-spot symbol.
        if (cur == null || !genOf.TryGetValue(cur.Id, out var info)) return;
        if (!Ui.Header("Car spot", ImGuiTreeNodeFlags.DefaultOpen)) return;
        var (doc, g) = info;
        bool edited = false, resize = false;
        ImGui.SetNextItemWidth(-90);
        string m = g.Model;
        // The field writes on each edit; the stored model is trimmed and lower-cased.
        if (ImGui.InputTextWithHint("Car model", "any car", ref m, 64)) { g.Model = m.Trim().ToLowerInvariant(); edited = true; }
        Theme.Tip("The vehicle the game parks here (e.g. sultan, blista). Empty: a car of the population group, or any car of the area.");
        ImGui.SetNextItemWidth(-90);
        string pg = g.PopGroup;
        if (ImGui.InputTextWithHint("Pop group", "none", ref pg, 64)) { g.PopGroup = pg.Trim().ToLowerInvariant(); edited = true; }
        float len = g.Length, wid = g.Width;
        // The drag limits length to 1–30 m and width to 0.5–15 m; only size changes set resize,
        // which rebuilds the mesh.
        ImGui.SetNextItemWidth(-90); if (ImGui.DragFloat("Length", ref len, 0.05f, 1, 30, "%.2f m")) { g.Length = len; edited = resize = true; }
        ImGui.SetNextItemWidth(-90); if (ImGui.DragFloat("Width", ref wid, 0.05f, 0.5f, 15, "%.2f m")) { g.Width = wid; edited = resize = true; }
        // InputInt4 takes the first element by reference and edits all four in place.
        int[] cols = { g.Color1, g.Color2, g.Color3, g.Color4 };
        ImGui.SetNextItemWidth(-90);
        if (ImGui.InputInt4("Colours", ref cols[0])) { g.Color1 = cols[0]; g.Color2 = cols[1]; g.Color3 = cols[2]; g.Color4 = cols[3]; edited = true; }
        Theme.Tip("Body colours (game colour numbers): primary, secondary, pearl, wheels. -1 = random.");
        int lv = g.Livery;
        ImGui.SetNextItemWidth(-90);
        // Livery is clamped to -1..127 whatever is typed.
        if (ImGui.InputInt("Livery", ref lv)) { g.Livery = System.Math.Clamp(lv, -1, 127); edited = true; }
        Ui.Label("Flags", WelreTo.UI.Theme.TextDim);
        foreach (var (bit, label) in CarSpotFlags)
        {
            bool on = (g.Flags & bit) != 0;
            // Sets or clears only this flag's bit, leaving the others alone.
            if (ImGui.Checkbox(label, ref on)) { g.Flags = on ? g.Flags | bit : g.Flags & ~bit; edited = true; }
        }
        int raw = (int)g.Flags;
        ImGui.SetNextItemWidth(-90);
        // A step of 0 hides the +/- buttons; the int and uint casts keep the same bits, so high
        // flags survive.
        if (ImGui.InputInt("All flags", ref raw, 0)) { g.Flags = (uint)raw; edited = true; }
        Ui.TextDisabled("in " + doc.Name);
        if (edited)
        {
            doc.Modified = true;
            cur.Name = CarSpotName(g);
            // The mesh is rebuilt only when size changed; Touch marks the object as changed.
            if (resize) { cur.Mesh = CarSpotMesh(g, CarSpotMaterial()); cur.Touch(); }
        }
    }

    void CarSpotLayerLines()
    {
        if (!MapMode || !ShowCarSpots || mapEngine is not { HasMap: true }) return;
        var v = Viewports[ActiveViewport];
        var at = v.Camera.Target;
        // Queries nearby game generators at most every 0.5 s unless the camera target moves more
        // than 30 m; the radius is 120 plus camera distance, capped at 400 (distance 50 gives
        // 170). If the query throws, the layer is emptied.
        if (ImGui.GetTime() - carSpotLayerTime > 0.5 || System.Numerics.Vector3.Distance(at, carSpotLayerAt) > 30)
        {
            carSpotLayerTime = ImGui.GetTime(); carSpotLayerAt = at;
            try { carSpotLayer = mapEngine.CarGeneratorsNear(at, System.MathF.Min(400, 120 + v.Camera.Distance)); } catch { carSpotLayer.Clear(); }
        }
        // Game generators whose Club matches the hash of an open document are skipped, since those
        // are drawn from the project's own symbols below.
        var editedHashes = new System.Collections.Generic.HashSet<uint>(mapDocs.Keys.Select(MapDocument.Hash));
        var game = new System.Numerics.Vector4(0.35f, 0.75f, 1f, 1f);
        foreach (var g in carSpotLayer) if (!editedHashes.Contains(g.Club)) CarSpotFrame(g.Position, g.Angle, g.Length, g.Width, game);
        if (!MapMode || !ShowCarSpots) return;
        var mine = new System.Numerics.Vector4(0.45f, 0.8f, 1f, 1f);
        // Position and heading come from the scene object, so a symbol being dragged is drawn
        // where it is; size comes from the generator.
        foreach (var (id, (_, g)) in genOf)
        {
            var scene = Scene.Find(id);
            if (scene == null || scene.Hidden) continue;
            var fwd = System.Numerics.Vector3.Transform(System.Numerics.Vector3.UnitX, scene.Rotation);
            CarSpotFrame(scene.Position, System.MathF.Atan2(fwd.Y, fwd.X), g.Length, g.Width, mine);
        }
    }

    /// <summary>One parking symbol, seen from above: a rectangle the length and width of it, heading
    /// arrow along its facing, and posts with a raised frame so it is visible at ground level.</summary>
    void CarSpotFrame(System.Numerics.Vector3 p, float angle, float length, float width, System.Numerics.Vector4 col)
    {
        // f is the forward direction and r points to its right, e.g. angle 0 gives f = (1,0,0) and
        // r = (0,-1,0).
        var f = new System.Numerics.Vector3(System.MathF.Cos(angle), System.MathF.Sin(angle), 0);
        var r = new System.Numerics.Vector3(f.Y, -f.X, 0);
        // Lifts the frame 0.06 above the given point.
        p += new System.Numerics.Vector3(0, 0, 0.06f);
        var h = f * System.MathF.Max(0.5f, length) * 0.5f;
        var s = r * System.MathF.Max(0.5f, width) * 0.5f;
        var up = new System.Numerics.Vector3(0, 0, CarSpotHeight);
        // The corners go round the rectangle in order, so i to (i+1)%4 traces its four sides.
        var pts = new System.Numerics.Vector3[] { p - h + s, p + h + s, p + h - s, p - h - s };
        for (int i = 0; i < 4; i++)
        {
            // Each side draws a base edge, the same edge raised by CarSpotHeight and a vertical
            // post; the raised lines have alpha scaled to 75%.
            lines.Line(pts[i], pts[(i + 1) % 4], col); lines.Line(pts[i] + up, pts[(i + 1) % 4] + up, col * new System.Numerics.Vector4(1, 1, 1, 0.75f)); lines.Line(pts[i], pts[i] + up, col * new System.Numerics.Vector4(1, 1, 1, 0.75f));
        }
        // The arrow shaft runs to 90% of the half-length, and its two head strokes go back to the
        // half-length point, a quarter of the width to each side.
        lines.Line(p, p + h * 0.9f, col);
        lines.Line(p + h * 0.9f, p + h * 0.5f + s * 0.5f, col);
        lines.Line(p + h * 0.9f, p + h * 0.5f - s * 0.5f, col);
    }
}
