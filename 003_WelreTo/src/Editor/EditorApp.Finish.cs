/*
 * Turns the drawn room plan into scene objects and runs the side panels around it: reference
 * boxes, a map underlay of nearby building footprints, reading rooms from a picture, and per-slot
 * room materials. A live edit is found by comparing the plan serialized to JSON, plus one options
 * string, with the snapshot taken at the last build; a difference triggers a rebuild at most every
 * 0.05 s, and one undo step covers a whole drag. The trim helpers pick casing and skirting
 * profiles by style number. TrimMaterial resolves a library material or a plain coloured one and
 * sets trimTex, which Fit then reads, so TrimMaterial has to run before Fit. ApplyRoomMaterials
 * sorts faces into slots by normal direction and box-maps each slot.
 */
using System.Numerics;
using System.Text.Json;
using ImGuiNET;
using WelreTo.Core.Gta;
using WelreTo.Core.Gta.Export;
using WelreTo.Core.Gta.Library;
using WelreTo.Core.Mesh;
using WelreTo.Core.Scenes;
using WelreTo.Core.Tools;
using WelreTo.Core.Tools.Interior;
using WelreTo.UI;

namespace WelreTo.Editor;

public sealed partial class EditorApp
{
    /// <summary>
    /// Live builds run straight away and report errors in the status bar; non-live builds go
    /// through Do so they become one undo step.
    /// </summary>
    void BuildPlan(bool live)
    {
        var plan = Scene.Plan;
        // A missing plan always stops here, but a live build runs even with zero rooms, so
        // deleting the last room during an edit still clears the built result.
        if (plan is null || (plan.Rooms.Count == 0 && !live)) { SetStatus("Draw at least one room first."); return; }
        // This result is used only for the room, passage and warning counts in the messages below;
        // the scene objects themselves come from RoomPlanBuild.
        var built = RoomPlanBuilder.Build(plan);
        if (live)
        {
            try { RoomPlanBuild(); }
            catch (Exception e) { SetStatus("Live build failed: " + e.Message); }
            Dirty = true;
            // The rebuild can leave fewer objects than before, so selected indices past the new
            // count are dropped.
            Selected.RemoveWhere(i => i >= Scene.Objects.Count);
        }
        else
        {
            Do("Build MLO plan", RoomPlanBuild);
        }
        hubLayout = null;
        // Storing the snapshot of what was just built means PlanLiveUpdate sees no difference
        // until the plan or an option changes again.
        planBuiltJson = PlanJson(plan); planBuiltOpts = PlanOptions(); planSceneRef = Scene;
        // A live build only reports its warnings, so the status line stays quiet during a drag,
        // and the view is not reframed.
        if (live) { if (built.Warnings.Count > 0) SetStatus(string.Join(" ", built.Warnings)); return; }

        SetStatus($"Built {built.Rooms.Count} room(s) and {built.Links.Count} passage(s)" +
                  (finishMade > 0 ? $", {finishMade} finishing piece(s)." : ".") +
                  (built.Warnings.Count > 0 ? " " + string.Join(" ", built.Warnings) : ""));

        // In map mode the camera is left where it is.
        if (!MapMode) FrameAll();
    }

    static string PlanJson(RoomPlanData p) => JsonSerializer.Serialize(p);
    /// <summary>
    /// Every finish setting is packed into one string, so any option change shows up as a string
    /// difference. The fixed formats round floats, so a tile size of 1.23456 becomes "1.235" and
    /// changes below that precision do not count.
    /// </summary>
    string PlanOptions() => string.Join(",", RoomMat) + "|" +
        string.Join(",", RoomMatTile.Select(t => t.ToString("0.###"))) + "|" +
        $"{FinishSkirting}{FinishFloorDirt}{FinishCeilingDirt}{FinishCornerWear}{FinishCornice}{FinishFrames}{FinishFrameStyle}{FinishSkirtingStyle}{FinishJoinDoors}" +
        $"|{FinishSkirtingHeight:0.####}|{FinishDirtWidth:0.####}|{FinishAo:0.##}|{FinishSkirtingColour}{FinishFrameColour}{FinishTrimTexture}.{FinishTrimSeed}";

    void PlanLiveUpdate(RoomPlanData plan)
    {
        string json = PlanJson(plan), opts = PlanOptions();
        // On a new scene, or with no snapshot yet, this call only takes a snapshot and builds
        // nothing.
        if (!ReferenceEquals(planSceneRef, Scene) || planBuiltJson is null)
        { planSceneRef = Scene; planBuiltJson = json; planBuiltOpts = opts; return; }
        // A held left button counts as an edit in progress, which keeps later rebuilds in the same
        // undo step.
        bool edited = ImGui.IsMouseDown(ImGuiMouseButton.Left);
        // With live building off there is no rebuild, and the edit state only closes once the
        // button is released.
        if (!PlanLive) { if (!edited) planEditing = false; return; }
        // An options change with an empty plan does not rebuild; only a change to the plan itself
        // does. Rebuilds are also spaced at least 0.05 s apart.
        if ((json != planBuiltJson || opts != planBuiltOpts) && (plan.Rooms.Count > 0 || json != planBuiltJson)
            && ImGui.GetTime() - planLastBuild > 0.05)
        {
            // First change of an edit records one undo step (Scene holds the
            // drag-edited plan), the rest rebuild without undo.
            if (!planEditing)
            {
                var live = Scene.Plan;
                // The last built plan is swapped in so the undo step holds the state from before
                // the edit. If deserializing throws, the assignment does not happen, and the
                // current plan is recorded instead.
                try { Scene.Plan = JsonSerializer.Deserialize<RoomPlanData>(planBuiltJson); } catch { }
                Undo.Record("Edit MLO plan", Scene);
                // The plan being edited is put back before building.
                Scene.Plan = live;
                planEditing = true;
            }
            BuildPlan(true); planLastBuild = ImGui.GetTime();
        }
        // An edit ends once the button is up and 0.3 s have passed since the last rebuild, so the
        // next change opens a new undo step.
        if (!edited && ImGui.GetTime() - planLastBuild > 0.3) planEditing = false;
    }

    // The reference-boxes panel: the kind of box to place, and the selected
    // one's angle and floor.
    void PlanSizesPanel(RoomPlanData plan)
    {
        foreach (var r in PlanReferences.All)
            if (ImGui.Selectable($"{r.Label}   {r.W:0.##} x {r.D:0.##} x {r.H:0.##} m", planPropKind == r.Kind))
                planPropKind = r.Kind;
        UI.Ui.TextDisabled("Built as frozen reference boxes (not exported).");
        var cur = planSelProp >= 0 && planSelProp < plan.Props.Count ? plan.Props[planSelProp] : null;
        if (cur is not null)
        {
            float r = cur.Rotation;
            ImGui.SetNextItemWidth(-90);
            if (ImGui.DragFloat("Rotation", ref r, 1f, -360f, 360f, "%.0f°")) cur.Rotation = r;
            float f = cur.FloorZ;
            ImGui.SetNextItemWidth(-90);
            if (ImGui.DragFloat("Floor Z##pz", ref f, 0.05f, -50f, 50f, "%.2f m")) cur.FloorZ = f;
        }
        if (plan.Props.Count > 0 && ImGui.Button("Remove all references", new Vector2(-1, 0)))
        { plan.Props.Clear(); planSelProp = -1; }
        ImGui.Separator();
    }

    void DrawPlanMapUnderlay(RoomPlanData plan, ImDrawListPtr dl,
                                     Func<Vector2, Vector2> toS, Vector2? mouse)
    {
        // A point counts as inside a convex quad when all four edge cross products share one sign,
        // which works for either winding; points on an edge count as inside.
        bool Inside(Vector2 p, Vector2 a, Vector2 b, Vector2 c, Vector2 d)
        { float S(Vector2 a, Vector2 b) => (b.X - a.X) * (p.Y - a.Y) - (b.Y - a.Y) * (p.X - a.X);
          float s1 = S(a, b), s2 = S(b, c), s3 = S(c, d), s4 = S(d, a);
          return (s1 >= 0 && s2 >= 0 && s3 >= 0 && s4 >= 0) || (s1 <= 0 && s2 <= 0 && s3 <= 0 && s4 <= 0); }
        var org = new Vector2(plan.OriginX, plan.OriginY);
        // The footprint list is cached and rebuilt only when the plan origin moves more than 1
        // unit or 3 seconds have passed.
        if (planFoot is null || Vector2.Distance(org, planFootOrigin) > 1f || ImGui.GetTime() - planFootTime > 3)
        {
            planFootOrigin = org; planFootTime = ImGui.GetTime();
            planFoot = new();
            foreach (var o in Scene.Objects)
            {
                if (o.Hidden || o.Mesh is null || o.Mesh.Faces.Count == 0) continue;
                // Only non-editable map objects are kept; objects without a map archetype, or with
                // MapEditable true, are skipped.
                if (o.Gta.MapArchetype is null || MapEditable(o)) continue;   // rooms & groups are mapped already
                // The nearness test is a square of 200 units on each axis around the origin, not a
                // circle.
                if (MathF.Abs(o.Position.X - org.X) > 200f || MathF.Abs(o.Position.Y - org.Y) > 200f) continue;
                if (!planMeshBounds.TryGetValue(o.Mesh, out var b)) planMeshBounds[o.Mesh] = b = o.Mesh.Bounds();
                var ext = b.max - b.min;
                // The footprint must measure between 1.2 and 160 on its longer horizontal side and
                // be at least PlayStepDown tall.
                if (MathF.Max(ext.X, ext.Y) < 1.2f || MathF.Max(ext.X, ext.Y) > 160f || ext.Z < PlayStepDown) continue;
                // z is the top of the world-space bounds, measured from the plan's floor height.
                var w = o.World; float z = Vector3.Transform(b.max, w).Z - plan.OriginZ;
                // Each local bounds corner is taken at the bottom of the box, moved into world
                // space and made relative to the origin, so a rotated object gives a rotated quad.
                Vector2 pk(float x, float y) { var v = Vector3.Transform(new Vector3(x, y, b.min.Z), w); return new Vector2(v.X, v.Y) - org; }
                planFoot.Add((pk(b.min.X, b.min.Y), pk(b.max.X, b.min.Y), pk(b.max.X, b.max.Y), pk(b.min.X, b.max.Y), z, o.Gta.MapArchetype));
            }
            // With the LOD tree on, selected world entities are added too, except MLO entities and
            // those whose ymap is already open.
            if (LodTreeOn)
                foreach (int i in worldSel)
                {
                    var e = worldEnts.E[i];
                    if (e.Mlo || worldOpenMaps.Contains(e.Ymap)) continue;
                    if (MathF.Abs(e.Pos.X - org.X) > 200f || MathF.Abs(e.Pos.Y - org.Y) > 200f) continue;
                    // An archetype must have a loaded slot, meaning state 2 with a mesh, or be
                    // GPU-only; otherwise it has no bounds to use.
                    if (!archSlots.TryGetValue(e.Arch, out var s) || (s.State != 2 || s.Mesh == null) && !s.GpuOnly) continue;
                    var ext = s.Max - s.Min;
                    if (MathF.Max(ext.X, ext.Y) < 1.2f || MathF.Max(ext.X, ext.Y) > 160f || ext.Z < PlayStepDown) continue;
                    var w = e.World; var z = Vector3.Transform(s.Max, w).Z - plan.OriginZ;
                    Vector2 pk(float x, float y) { var v = Vector3.Transform(new Vector3(x, y, s.Min.Z), w); return new Vector2(v.X, v.Y) - org; }
                    // Without a name, the archetype hash is shown in hexadecimal.
                    planFoot.Add((pk(s.Min.X, s.Min.Y), pk(s.Max.X, s.Min.Y), pk(s.Max.X, s.Max.Y), pk(s.Min.X, s.Max.Y), z, s.Name ?? e.Arch.ToString("X8")));
                }
            // Sorting by height draws the lowest footprints first, so taller ones paint over them.
            planFoot.Sort((a, b) => a.z.CompareTo(b.z));
        }
        string? tip = null;
        foreach (var (a, b, c, d, z, name) in planFoot)
        {
            // Footprints more than 3 m above the plan floor get the stronger colours, a thicker
            // outline and a tooltip; lower ones are only faint shading.
            bool car = z > 3f;
            uint fog = car ? 0xD610FFE0u : 0x90FF30C0u, brd = car ? 0xC000FFFFu : 0xA00080FFu;
            dl.AddQuadFilled(toS(a), toS(b), toS(c), toS(d), fog);
            dl.AddQuad(toS(a), toS(b), toS(c), toS(d), brd, car ? 1.5f : 1f);
            // The mouse has to be in the same origin-relative space as the corners. When quads
            // overlap, the last match wins, which is the highest one because of the sort.
            if (mouse is Vector2 m && car && Inside(m, a, b, c, d)) tip = $"{name}  ({z:0.#} m high)";
        }
        if (tip != null) ImGui.SetTooltip(tip);
    }

    // The picture a rooms-from-image read comes from. A scan or a screenshot of a
    // floor plan: dark walls, light paper, door gaps between them.
    void PlanPhotoPanel(RoomPlanData plan)
    {
        if (ImGui.Button(string.IsNullOrEmpty(plan.Photo) ? "Open a plan picture..." : "Change picture...",
            new Vector2(-1, 0)))
        {
            string? p = PickTexture();
            // Clearing the size makes the new picture's dimensions load on the next frame.
            if (p != null) { plan.Photo = p; planPhotoSize = Vector2.Zero; }
        }
        if (string.IsNullOrEmpty(plan.Photo)) { UI.Ui.TextDisabled("A scan, a photo of a plan or a screenshot: dark walls on a light background."); ImGui.Separator(); return; }

        // The size is read once per picture. A failed read stores 1 x 1, so the file is not opened
        // again on every frame.
        if (planPhotoSize.X <= 0)
            try { using var img = new System.Drawing.Bitmap(plan.Photo); planPhotoSize = new(img.Width, img.Height); }
            catch { planPhotoSize = new(1, 1); }
        UI.Ui.TextDisabled($"{Path.GetFileName(plan.Photo)}  ({planPhotoSize.X:0} x {planPhotoSize.Y:0} px)");

        float w = plan.PhotoWidth;
        ImGui.SetNextItemWidth(-90);
        if (ImGui.DragFloat("Real width", ref w, 0.05f, 1f, 500f, "%.2f m")) plan.PhotoWidth = w;
        Theme.Tip("The real width of the whole picture: sets the scale. Read a known wall length on the plan and adjust until it matches the grid.");
        float ox = plan.PhotoX, oy = plan.PhotoY;
        ImGui.SetNextItemWidth(-90); if (ImGui.DragFloat("Offset X", ref ox, 0.05f)) plan.PhotoX = ox;
        ImGui.SetNextItemWidth(-90); if (ImGui.DragFloat("Offset Y", ref oy, 0.05f)) plan.PhotoY = oy;
        float op = plan.PhotoOpacity;
        ImGui.SetNextItemWidth(-90);
        if (ImGui.SliderFloat("Opacity", ref op, 0f, 1f)) plan.PhotoOpacity = op;
        ImGui.SetNextItemWidth(-90);
        // A threshold of 0 is shown as "auto" and passed on unchanged to the reader.
        ImGui.SliderFloat("Threshold", ref planPhotoThreshold, 0f, 0.9f, planPhotoThreshold <= 0 ? "auto" : "%.2f");
        Theme.Tip("What counts as a wall (darker than this). Auto works on clean plans.");

        if (ImGui.Button("READ ROOMS FROM THE PICTURE", new Vector2(-1, 28))) ReadPlanPhoto(plan);
        Theme.Tip("Finds the closed rooms and the doors between them. Replaces the rooms and doors of the plan.");
        if (planPhotoNote != null) UI.Ui.TextWrapped(planPhotoNote);
        if (ImGui.Button("Remove picture", new Vector2(-1, 0))) { plan.Photo = null; planPhotoNote = null; }
        ImGui.Separator();
    }

    /// <summary>
    /// Reads the picture into rooms and doors and, only if at least one room is found, replaces the
    /// plan's rooms and doors with them.
    /// </summary>
    void ReadPlanPhoto(RoomPlanData plan)
    {
        var img = TextureReader.Load(plan.Photo!, 2048);
        if (img is null) { planPhotoNote = "Could not read the picture."; return; }
        var read = FloorPlanReader.Read(img, new FloorPlanReader.Settings
        {
            WidthMetres = plan.PhotoWidth,
            Threshold = planPhotoThreshold,
            RoomHeight = planRoomH,
        });
        // When nothing is found, only the reader's notes are shown and the plan is left untouched.
        if (read.Rooms.Count == 0) { planPhotoNote = string.Join(" ", read.Notes); return; }

        // The picture's own offset, applied while the rooms are still plan-local.
        foreach (var r in read.Rooms) { r.X0 += plan.PhotoX; r.X1 += plan.PhotoX; r.Y0 += plan.PhotoY; r.Y1 += plan.PhotoY; }
        // The reader's door heights are replaced by the panel's door height.
        foreach (var d in read.Doors) { d.X += plan.PhotoX; d.Y += plan.PhotoY; d.Height = planDoorH; }

        plan.Rooms.Clear(); plan.Rooms.AddRange(read.Rooms);
        // Doors come from the picture, but the windows the player drew stay.
        plan.Openings.RemoveAll(o => !o.Window);
        plan.Openings.AddRange(read.Doors);
        // The old room selection would point into the replaced list, so it is cleared.
        planSelRoom = -1;
        planPhotoNote = $"{read.Rooms.Count} room(s), {read.Doors.Count} door(s) found." +
                        (read.Notes.Count > 0 ? " " + string.Join(" ", read.Notes) : "") +
                        " Check them, add the street doors and windows, then build.";
        SetStatus(planPhotoNote);
    }

    // The door/window frame's own section, from the drawn house's finish settings.
    static TrimSettings CasingProfile(int style, bool door)
    {
        TrimKind kind = door ? TrimKind.DoorFrame : TrimKind.WindowFrame;
        TrimSettings t;
        switch (style)
        {
            case 1: // a lighter casing at this scale: the moulding's keep-out does not pay off
                t = new TrimSettings { Kind = kind, Height = 0.08f, Depth = 0.015f,
                    Inner = TrimEdge.Flat, Outer = TrimEdge.Moulding, OuterAmount = 0.35f, CapEnds = false }; break;
            case 2: t = TrimSettings.Frame(kind); break;
            case 3:
                t = new TrimSettings { Kind = kind, Height = 0.045f, Depth = 0.022f,
                    Inner = TrimEdge.Flat, Outer = TrimEdge.Flat, CapEnds = false }; break;
            case 4: // a deeper, richer casing
                t = new TrimSettings { Kind = kind, Height = 0.20f, Depth = 0.05f,
                    Inner = TrimEdge.Ogee, Outer = TrimEdge.Bolection, OuterAmount = PlayStepUp,
                    Segments = 4, CapEnds = false }; break;
            default: // classic (see SkirtingProfile's default)
                t = new TrimSettings { Kind = kind, Height = 0.11f, Depth = 0.03f,
                    Inner = TrimEdge.Bullnose, InnerAmount = 0.4f,
                    Outer = TrimEdge.Bolection, OuterAmount = 0.9f, Segments = 4, CapEnds = false }; break;
        }
        return t;
    }

    // The trim material: the library material the theme names, tinted to the
    // chosen colour, otherwise a plain material in that colour.
    GtaMaterial TrimMaterial(string plainName, Vector3 colour)
    {
        trimTex = null;
        // A trim texture setting of 0 uses theme 3.
        int theme = FinishTrimTexture == 0 ? 3 : FinishTrimTexture;
        var pick = InteriorTrim.Texture(theme, FinishTrimSeed);
        if (pick != null)
        {
            var (name, _) = pick.Value;
            EnsureLibrary();
            // Among library materials with a matching name (case ignored), decals and shaders
            // containing "tnt" are skipped and the most used one is taken.
            var asset = library?.Materials.Where(m => m != null && string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase) && !m.IsDecal && !m.Shader.Contains("tnt"))
                .OrderByDescending(m => m.Uses).FirstOrDefault();
            if (asset != null)
            {
                var mat = LibraryMaterial(asset);
                bool wood = InteriorTrim.IsWood(theme);
                // A non-default colour tints the texture; wood is only tinted
                // when the colour is far from its own.
                if (Vector3.Distance(colour, InteriorTrim.DefaultColour) > 0.05f && MeanColour(asset) is Vector3 mean
                    && (!wood || Vector3.Distance(mean, colour) > 0.25f))
                {
                    var tinted = TintedMaterial(mat, mean, colour);   // tints what it got
                    if (tinted != null) mat = tinted;
                }
                // trimTex is set only when a library material is returned; the plain fallback
                // leaves it null, so Fit then changes nothing.
                trimTex = pick;
                return mat;
            }
        }
        var fallback = ToolMaterial(plainName, "normal_spec", colour);
        fallback.ViewportColour = colour;
        return fallback;
    }

    // Stamp the library texture's fitting onto a trim profile: fit over the
    // piece's own extent with the scale its height implies, turned for wood.
    TrimSettings Fit(TrimSettings t)
    {
        // The tile size is four times the piece height, clamped: a 0.11 m casing gives 0.44, 0.05
        // gives 0.2 and clamps to 0.35, and 0.5 gives 2 and clamps to 1.2.
        if (trimTex is { } tx) { t.UvFit = true; t.UvRotate = tx.Wood; t.UvTile = Math.Clamp(t.Height * 4f, 0.35f, 1.2f); }
        return t;
    }

    // The skirting profile at a given height and style.
    static TrimSettings SkirtingProfile(int style, float h)
    {
        // Depth is 15% of the height but at least 0.012: a height of 0.1 gives 0.015, and 0.06
        // gives 0.009, which is raised to 0.012. Styles 0 and 1, and any value not listed, use the
        // default.
        float D(float hh) => MathF.Max(0.012f, hh * 0.15f);
        TrimKind skirt = TrimKind.Skirting;
        TrimSettings t;
        switch (style)
        {
            case 2: t = new TrimSettings { Kind = skirt, Height = h * 0.9f, Depth = D(h) * 0.9f, Outer = TrimEdge.Flat }; break;
            case 3: t = new TrimSettings { Kind = skirt, Height = h * 0.55f, Depth = 0.012f,        Outer = TrimEdge.Flat }; break;
            case 4: t = new TrimSettings { Kind = skirt, Height = h,           Depth = D(h),                 Outer = TrimEdge.Moulding, OuterAmount = PlayStepDown }; break;
            case 5: t = new TrimSettings { Kind = skirt, Height = h * 1.7f,   Depth = D(h) * 1.4f, Outer = TrimEdge.Ogee, OuterAmount = 0.55f, Segments = 4 }; break;
            case 6: t = new TrimSettings { Kind = skirt, Height = h * 1.4f,   Depth = D(h) * 1.3f, Outer = TrimEdge.Ovolo,  OuterAmount = 0.5f, Steps = 2, StepDepth = PlayStepDown }; break;
            case 7: t = new TrimSettings { Kind = skirt, Height = h * 1.3f,   Depth = D(h) * 1.2f, Outer = TrimEdge.Bullnose,  OuterAmount = 0.5f, Segments = 4 }; break;
            default: t = new TrimSettings { Kind = skirt, Height = h,          Depth = D(h),                 Outer = TrimEdge.Bolection }; break;
        }
        return t;
    }

    // The skirting style one wall receives: the chosen one, else a pick from a
    // stable hash of its position (a rebuild keeps the same picks).
    int SkirtingStyleAt(Vector3 c) => FinishSkirtingStyle > 0
        ? FinishSkirtingStyle
        : 1 + (int)((uint)HashCode.Combine(MathF.Round(c.X), MathF.Round(c.Y), MathF.Round(c.Z), 7) % 7);

    // A row per shell slot: its own completed material and this build's tiling.
    void RoomMaterialOptions()
    {
        UI.Ui.Text("Materials");
        var entries = new List<string> { "(default)" };
        entries.AddRange(Scene.Materials.Select(m => m.Name));
        for (int i = 0; i < 4; i++)
        {
            ImGui.PushID("rm" + i);
            // Index 0 is "(default)". A material id that is no longer in the scene gives FindIndex
            // -1, so the combo also shows "(default)".
            int sel = RoomMat[i] < 0 ? 0 : Scene.Materials.FindIndex(m => m.Id == RoomMat[i]) + 1;
            ImGui.AlignTextToFramePadding(); UI.Ui.Text(RoomSlotNames[i]);
            ImGui.SameLine(64); ImGui.SetNextItemWidth(-30);
            if (ImGui.Combo("##m", ref sel, entries.ToArray(), entries.Count))
                RoomMat[i] = sel <= 0 ? -1 : Scene.Materials[sel - 1].Id;
            ImGui.SameLine(0, 4);
            // The L button remembers the slot so the library can fill it in.
            if (ImGui.Button("L", new Vector2(NodeHead, 0))) { libRoomSlot = i; OpenLibrary(LibraryAction.RoomSlot); }
            Theme.Tip("Pick a GTA material in Solrotix Materials (texture library)");
            // Only the first three slots get a tile size; ApplyRoomMaterials likewise uses only
            // those three.
            if (RoomMat[i] >= 0 && i < 3)
            {
                ImGui.SetNextItemWidth(-1);
                ImGui.DragFloat("##t", ref RoomMatTile[i], 0.05f, 0.1f, 20, "tile %.2f m");
            }
            ImGui.PopID();
        }
    }

    void ApplyRoomMaterials(SceneObject room)
    {
        // When all three slots are on default, faces keep their materials and no remapping
        // happens.
        if (RoomMat[0] < 0 && RoomMat[1] < 0 && RoomMat[2] < 0) return;
        var mesh = room.Mesh;
        var slots = new[] { new HashSet<int>(), new HashSet<int>(), new HashSet<int>() };
        for (int f = 0; f < mesh.Faces.Count; f++)
        {
            var n = mesh.FaceNormal(mesh.Faces[f]);
            // Faces whose normal points mostly up go to slot 0, mostly down to slot 2, and all the
            // rest to slot 1; a slot on default leaves its faces unchanged.
            int s = n.Z > 0.7f ? 0 : n.Z < -0.7f ? 2 : 1;
            if (RoomMat[s] < 0) continue;
            mesh.Faces[f].MatId = RoomMat[s];
            slots[s].Add(f);
        }
        for (int s = 0; s < 3; s++)
            if (slots[s].Count > 0)
                // Every face of the slot shares one material; box mapping gives
                // it a clean tiled unwrap regardless of polygon shape.
                MeshOps.BoxMap(mesh, slots[s], Math.Max(RoomMatTile[s], 0.05f));
        room.Touch();
    }
}
