using System.Numerics;
using System.Runtime.InteropServices;
using ImGuiNET;
using WelreTo.Core.Addons;
using WelreTo.Core.Gta;
using WelreTo.Core.Gta.Export;
using WelreTo.Core.Gta.Game;
using WelreTo.Core.Mesh;
using WelreTo.Core.Scenes;
using WelreTo.Core.Tools;
using WelreTo.Core.Tools.Interior;
using WelreTo.UI;


namespace WelreTo.Editor;

public sealed partial class EditorApp : System.IDisposable, IAddonHost
{
    /// <summary>the automatic finishing options: skirting, dirt, edge wear, cornice,
    /// door and window frames and the width of the dirt strips.</summary>
    void RoomFinishOptions()
    {
        Ui.Text("Finishing (automatic)");
        ImGui.Checkbox("Smart skirting boards", ref FinishSkirting);
        Theme.Tip("Along every floor / wall joint, mitred in the corners, stopping at the doors.");
        if (FinishSkirting)
        {
            ImGui.SetNextItemWidth(-90);
            ImGui.DragFloat("Skirting h.", ref FinishSkirtingHeight, 0.005f, 0.04f, 0.4f, "%.3f m");
            ImGui.SetNextItemWidth(-90);
            ImGui.Combo("Skirting style", ref FinishSkirtingStyle, SkirtingStyleNames, SkirtingStyleNames.Length);
            Theme.Tip("Varied: each room its own profile (rounded, square, modern, chamfered, classic, stepped, cove).");
            ImGui.SetNextItemWidth(-90);
            ImGui.Combo("Trim texture", ref FinishTrimTexture, InteriorTrim.TextureNames, InteriorTrim.TextureNames.Length);
            Theme.Tip("The game's own skirting textures on the skirting and the door frames: fresh paint, old paint (scuffs, grime at the floor), peeling paint, derelict, or wood. The colour tints the paint. Plain colour: no texture.");
            if (RoomMat[3] < 0)
            {
                var col = FinishSkirtingColour;
                ImGui.SetNextItemWidth(-90);
                if (ImGui.ColorEdit3("Skirting colour", ref col, ImGuiColorEditFlags.NoInputs))
                    FinishSkirtingColour = col;
            }
            else Ui.TextDisabled("Skirting colour: from its material (Materials > Skirting).");
        }
        ImGui.Checkbox("Dirt along the floor", ref FinishFloorDirt);
        Theme.Tip("decal.sps strip at the bottom of the walls and on the floor next to them.");
        ImGui.Checkbox("Dirt under the ceiling", ref FinishCeilingDirt);
        ImGui.Checkbox("Edge wear on corners", ref FinishCornerWear);
        Theme.Tip("decal_normal_only.sps on the wall corners: chipped, worn edges without changing the colour.");
        ImGui.Checkbox("Cornice", ref FinishCornice);
        ImGui.Checkbox("Door & window frames", ref FinishFrames);
        Theme.Tip("A casing around every door and window, on each room side (no casing across the floor of a doorway).");
        if (FinishFrames)
        {
            var col = FinishFrameColour;
            ImGui.SetNextItemWidth(-90);
            if (ImGui.ColorEdit3("Frame colour", ref col, ImGuiColorEditFlags.NoInputs))
                FinishFrameColour = col;
            ImGui.SetNextItemWidth(-90);
            ImGui.Combo("Frame style", ref FinishFrameStyle, FrameStyleNames, FrameStyleNames.Length);
            Theme.Tip("Varied: each opening gets its own profile (flat, moulded, modern, classic, rounded).");
            ImGui.Checkbox("Connect the rooms (joined door frames)", ref FinishJoinDoors);
            Theme.Tip("At a door between two rooms, a lining runs through the gap and meets the casing of each side: one real door frame, same profile on both sides.");
        }
        if (FinishFloorDirt || FinishCeilingDirt || FinishCornerWear)
        {
            ImGui.SetNextItemWidth(-90);
            ImGui.DragFloat("Dirt width", ref FinishDirtWidth, 0.005f, 0.03f, 1f, "%.2f m");
        }
    }

    /// <summary>tool: finish the given rooms. Each gets its room materials; then, as
    /// their own meshes, the skirting along the floor / wall joints, the cornice along
    /// the ceiling / wall joints, the door and window frames, the dirt and fake-AO
    /// strips and the wear on the corners, and with joined doors a lining through
    /// each connecting gap. Returns the number of pieces added.</summary>
    private int FinishRooms(List<SceneObject> rooms, string? folder, bool live = false)
    {
        if (rooms.Count == 0) return 0;
        bool remesh = FinishSkirting || FinishFloorDirt || FinishCeilingDirt || FinishCornerWear
                   || FinishCornice || FinishFrames || FinishAo > 0.01f;
        // With every finishing option off, the rooms still get their materials but no pieces, so
        // the count is 0.
        if (!remesh) { foreach (var room in rooms) ApplyRoomMaterials(room); return 0; }
        // One dirt material serves both the floor and the ceiling strips; it is null when neither
        // is on, and the matching dirt! uses below are guarded by the same flags.
        var dirt = FinishFloorDirt || FinishCeilingDirt ? StripMaterial("edge_dirt") : null;
        var wear = FinishCornerWear ? StripMaterial("edge_wear") : null;
        GtaMaterial? ao = null;
        if (FinishAo > 0.01f)
        {                                       // the shadow bands' own material
            float cy = toolAoCenter, ou = toolAoOuter;
            // The strip material reads toolAoCenter and toolAoOuter, so they are set to the finish
            // strength (clamped to 0..1) with no outer fade for this one call and restored right
            // after, leaving the tool's own settings untouched.
            toolAoCenter = Math.Clamp(FinishAo, 0f, 1f); toolAoOuter = 0f;
            ao = StripMaterial("fake_ao");
            toolAoCenter = cy; toolAoOuter = ou;
        }
        // A live preview keeps the seed, so repeated previews show the same pick; only a real run
        // moves it on.
        if (!live) toolSeed++;
        // A material chosen under Materials > Skirting wins only while it still exists in the
        // scene; a stale id falls back to the tinted trim material.
        var skirt = FinishSkirting
            ? (RoomMat[3] >= 0 && Scene.Materials.Any(m => m.Id == RoomMat[3])
                ? Scene.Material(RoomMat[3])
                : TrimMaterial("solrotix_baseboard", FinishSkirtingColour))
            : null;
        // TrimMaterial sets trimTex as a side effect, so the value after each call is kept: tex0
        // belongs to the skirting, tex2 to the frames.
        var tex0 = trimTex;                     // the skirting's trim texture
        var crown = FinishCornice ? ToolMaterial("solrotix_cornice", "normal_spec",
            new Vector3(0.85f, 0.83f, 0.8f)) : null;
        var paint = FinishFrames ? TrimMaterial("solrotix_casing", FinishFrameColour) : null;
        var tex2 = trimTex;                     // and restored just after
        int made = 0;
        foreach (var room in rooms)
        {
            ApplyRoomMaterials(room);           // wall + ceiling (+ floor) materials
            var ed = RoomFinish.Classify(room.Mesh, 30f);
            if (FinishSkirting && ed.FloorWall.Count > 0)
            {
                var prof = SkirtingProfile(SkirtingStyleAt(room.World.Translation), FinishSkirtingHeight);
                // trimTex is put back to the skirting's texture before Fit, because the casing's
                // TrimMaterial call above left it set to the frame texture.
                trimTex = tex0;
                prof = Fit(prof);
                var m = TrimSweep.Build(room.Mesh, ed.FloorWall, prof, skirt!.Id);
                Add("skirting", m, room, skirt, false);
            }
            if (FinishCornice && ed.CeilingWall.Count > 0)
            {
                var prof = new TrimSettings { Kind = TrimKind.Cornice, Height = 0.08f,
                                              Depth = 0.05f, Outer = TrimEdge.Inside };
                var m = TrimSweep.Build(room.Mesh, ed.CeilingWall, prof, crown!.Id);
                Add("cornice", m, room, crown, false);
            }
            // The frame texture is restored before AddFrames, since the skirting step above
            // switched it.
            trimTex = tex2;
            if (FinishFrames) made += AddFrames(room, paint!, folder);
            var strip = new StripSettings { Width = FinishDirtWidth, Offset = 0.002f };
            if (FinishFloorDirt && ed.FloorWall.Count > 0)
                Add("floor_dirt", EdgeStrips.Build(room.Mesh, ed.FloorWall, strip, dirt!.Id),
                    room, dirt, merge: true);
            if (FinishCeilingDirt && ed.CeilingWall.Count > 0)
                Add("ceiling_dirt", EdgeStrips.Build(room.Mesh, ed.CeilingWall, strip, dirt!.Id),
                    room, dirt, merge: true);
            if (ao is not null)
            {                                   // the shadow bands, as their own mesh
                if (ed.FloorWall.Count > 0)
                    Add("floor_ao", EdgeStrips.Build(room.Mesh, ed.FloorWall,
                        new StripSettings { Width = 0.35f, Offset = 0.001f }, ao.Id),
                        room, ao, merge: true);
                if (ed.CeilingWall.Count > 0)
                    Add("ceiling_ao", EdgeStrips.Build(room.Mesh, ed.CeilingWall,
                        new StripSettings { Width = 0.28f, Offset = 0.001f }, ao.Id),
                        room, ao, merge: true);
                if (ed.Corners.Count > 0)       // and along the wall corners
                    Add("corner_ao", EdgeStrips.Build(room.Mesh, ed.Corners,
                        new StripSettings { Width = 0.22f, Offset = 0.001f }, ao.Id),
                        room, ao, merge: true);
            }
            if (FinishCornerWear && ed.Corners.Count > 0)
                Add("corner_wear", EdgeStrips.Build(room.Mesh, ed.Corners,
                    new StripSettings { Width = MathF.Min(FinishDirtWidth, 0.08f), Offset = 0.002f },
                    wear!.Id), room, wear, merge: true);
        }
        // The linings run once after all rooms, so each connecting gap gets one lining, whichever
        // room is finished first, and not one per side.
        if (FinishFrames && FinishJoinDoors)          // the linings of the connecting
            foreach (var link in finishLinks)         // gaps: after the pass, whatever
            {                                         // room order was chosen
                var lm = DoorLining(link, CasingProfile(FrameStyleAt(link.Position), true), paint!.Id);
                if (lm is null) continue;
                // The lining is parented to the link object, matching DoorLining, which builds it
                // in the link mesh's own coordinates.
                var item = AddToolObject(NextName(link.Name + "_lining"), lm, link,
                                         paint, false);
                item.Folder = folder ?? link.Folder;
                item.Gta.NoAutoCollision = true;
                made++;
            }
        return made;

        void Add(string suffix, WelreTo.Core.Mesh.PolyMesh m, SceneObject host,
                 GtaMaterial mat, bool merge)
        {
            var item = AddToolObject(NextName(host.Name + "_" + suffix), m, host, mat, false);
            item.Folder = folder ?? host.Folder;
            item.Gta.NoAutoCollision = true;
            made++;
        }
    }

    /// <summary>the frame style of a casing at <c>at</c>: the setting when one is
    /// forced, else a stable pick of its place, so each frame keeps its own style
    /// run to run while "Varied" still gives every room a mix of all five profiles.</summary>
    private int FrameStyleAt(Vector3 at)
    {
        // A style above 0 is forced; 0 means "Varied".
        if (FinishFrameStyle > 0) return FinishFrameStyle;
        // Rounding to half a metre in X and Y and to a metre in Z makes the pick stable against
        // small moves; for example X 3.1 and 3.2 both give 6.
        int h = System.HashCode.Combine(
            MathF.Round(at.X * 2f), MathF.Round(at.Y * 2f), MathF.Round(at.Z));
        // The uint cast keeps a negative hash from giving a negative remainder, so the result is
        // always 1 to 5.
        return 1 + (int)((uint)h % 5u);
    }

    /// <summary>
    /// The lining filling a door gap: each upright face of the connecting mesh as a
    /// thin slab, pushed out through the wall to the casing's depth on both sides,
    /// so it meets each room's casing and the pair joins into one frame. Built in
    /// the link mesh's own coordinates.
    /// </summary>
    private static WelreTo.Core.Mesh.PolyMesh? DoorLining(SceneObject link, TrimSettings casing, int matId)
    {
        var lm = link.Mesh;
        if (lm.Faces.Count == 0) return null;
        var lmin = new Vector3(float.MaxValue); var lmax = new Vector3(float.MinValue);
        foreach (var v in lm.Verts) { lmin = Vector3.Min(lmin, v); lmax = Vector3.Max(lmax, v); }
        var ext = lmax - lmin;
        var centre = (lmin + lmax) * 0.5f;
        // The thinner horizontal extent of the gap is taken as the wall thickness, so the lining
        // pushes out along that axis.
        var across = ext.X < ext.Y ? Vector3.UnitX : Vector3.UnitY;   // through the wall
        // The extra 2 mm takes the lining slightly past the casing depth, so the two meet without
        // a visible seam.
        float ext2 = casing.Depth + 0.002f;                           // out to the casing
        const float t = 0.018f;
        var mo = new WelreTo.Core.Mesh.PolyMesh();
        foreach (var f in lm.Faces)
        {
            var n = lm.FaceNormal(f);
            // Faces pointing mostly up (normal Z above 0.7) are the gap's floor, which gets no
            // lining.
            if (n.Z > 0.7f) continue;                           // not the floor of the gap
            var p = f.V.Select(v => lm.Verts[v])
                       .Select(v => v + across * (MathF.Sign(Vector3.Dot(v - centre, across)) * ext2))
                       .ToArray();
            // Only quad faces become slabs; the cap and side construction below assumes four
            // corners.
            if (p.Length != 4) continue;
            var outer = p.Select(x => x + n * t).ToArray();     // the slab's other side
            var a = p.Select(v => mo.AddVertex(v)).ToArray();
            var b = outer.Select(v => mo.AddVertex(v)).ToArray();
            // The centre of all eight corners lets Quad turn every face outward, whatever winding
            // the source face had.
            var cen = (p.Aggregate(Vector3.Zero, (x, y) => x + y)
                      + outer.Aggregate(Vector3.Zero, (x, y) => x + y)) / 8f;
            Quad(b[0], b[1], b[2], b[3]);       // both caps
            Quad(a[3], a[2], a[1], a[0]);
            for (int i = 0; i < 4; i++)         // and the four sides between them
            {
                int j = (i + 1) % 4;
                Quad(a[i], a[j], b[j], b[i]);
            }

            void Quad(params int[] q)           // facing away from the slab's centre
            {
                var nq = Vector3.Cross(mo.Verts[q[1]] - mo.Verts[q[0]], mo.Verts[q[2]] - mo.Verts[q[0]]);
                var mid = (mo.Verts[q[0]] + mo.Verts[q[1]] + mo.Verts[q[2]] + mo.Verts[q[3]]) * 0.25f;
                // A face whose normal points towards the slab's centre is reversed, so every slab
                // is closed with outward faces.
                if (Vector3.Dot(nq, mid - cen) < 0f) Array.Reverse(q);
                mo.AddFace(q);
            }
        }
        // A link mesh with only floor or non-quad faces gives no lining and is skipped by the
        // caller.
        if (mo.Faces.Count == 0) return null;
        foreach (var f in mo.Faces) f.MatId = matId;
        WelreTo.Core.Mesh.MeshOps.BoxMap(mo, System.Linq.Enumerable.Range(0, mo.Faces.Count).ToHashSet(),
                                      1f);
        return mo;
    }

    private int AddFrames(SceneObject room, GtaMaterial mat, string? folder)
    {
        var m = room.Mesh;
        int made = 0;
        if (m.Verts.Count == 0) return 0;
        float floor = m.Verts.Min(v => v.Z);
        foreach (var loop in MloLayout.BorderLoops(m))
        {
            if (loop.Count < 3) continue;
            // A border loop reaching the lowest vertex of the room (within 1 cm) is treated as a
            // door; any other loop is a window.
            bool doorish = loop.Min(v => m.Verts[v].Z) <= floor + 0.01f;
            var hole = new HashSet<WelreTo.Core.Mesh.EdgeKey>();
            for (int i = 0; i < loop.Count; i++)
            {
                int a = loop[i], b = loop[(i + 1) % loop.Count];
                // For a door, edges lying along the floor are left out, so no casing runs across
                // the doorway floor.
                if (doorish && m.Verts[a].Z <= floor + 0.01f
                    && m.Verts[b].Z <= floor + 0.01f) continue;
                hole.Add(WelreTo.Core.Mesh.EdgeKey.Make(a, b));
            }
            if (hole.Count == 0) continue;
            // The loop centre is taken in world space so it can be compared with the link
            // positions.
            var centre = Vector3.Transform(loop.Select(v => m.Verts[v]).Aggregate(Vector3.Zero, (a, b) => a + b)
                                           / loop.Count, room.World);
            var link = doorish
                ? finishLinks.FirstOrDefault(l =>
                    new Vector2(l.Position.X - centre.X, l.Position.Y - centre.Y).Length() < PlayStepDown)
                : null;                          // the gaps the connect pass found
            int frameStyle = FrameStyleAt(link?.Position ?? centre);
            var pm = WelreTo.Core.Tools.TrimSweep.Build(m, hole,
                Fit(CasingProfile(frameStyle, doorish)), mat.Id);
            if (pm.Faces.Count == 0) continue;
            var item = AddToolObject(NextName(room.Name + "_" + (doorish ? "doorframe" : "windowframe")),
                                     pm, room, mat, false);
            item.Folder = folder ?? room.Folder;
            item.Gta.NoAutoCollision = true;
            made++;
        }
        return made;
    }

    /// <summary>tool: finish the selected rooms (or shell meshes) with the current
    /// finishing options.</summary>
    private void FinishSelectedRooms()
    {
        // Only props and rooms with faces can be finished; other object types are ignored.
        var rooms = SelObjects().Where(o => o.Mesh.Faces.Count > 0
            && o.GtaType is GtaObjectType.Prop or GtaObjectType.Room).ToList();
        if (rooms.Count == 0) { SetStatus("Select the rooms (or the shell meshes) to finish."); return; }
        int n = 0;
        // Run inside Do, so the whole finishing pass is one undo step.
        Do("Finish rooms", () => n = FinishRooms(rooms, null));
        SetStatus(n > 0 ? $"{n} finishing piece(s) added to {rooms.Count} room(s)."
                        : "Nothing to add: no floor / wall or ceiling joint found.");
    }

    // --- GTA scale ---------------------------------------------------------------

    /// <summary>the ped reference: a GTA ped (Tools.GtaScale) placed beside the
    /// selection on its floor, else on the map ground or at the cursor. Tagged
    /// PedReference, so it never exports; it shows what size the environment has
    /// to be built at. Returns the new object.</summary>
    public SceneObject? AddPedReference()
    {
        Vector3 at = MapMode ? MapGround() : Cursor3D;
        var objs = SelObjects().Where(o => o.Mesh.Faces.Count > 0).ToList();
        if (objs.Count > 0)
        {
            // beside the selection, on its floor, clear of it
            Vector3 lo = objs.Select(o => o.WorldBounds().Item1)
                .Aggregate(Vector3.Min);
            Vector3 hi = objs.Select(o => o.WorldBounds().Item2)
                .Aggregate(Vector3.Max);
            // The ped is placed PlayStepDown beyond the selection's +X side, centred in Y and
            // standing on its lowest point.
            at = new Vector3(hi.X + PlayStepDown, (lo.Y + hi.Y) * 0.5f, lo.Z);
        }
        SceneObject? ped = null;
        Do("Add ped (scale)", () =>
        {
            ped = Scene.Add("ped_scale", WelreTo.Core.Tools.GtaScale.Ped(1.818f), at, GtaObjectType.Prop);
            ped.Name = Scene.UniqueName("ped_scale");
            // The PedReference role keeps it out of export and out of AutoScale.
            ped.Gta.Role = GtaRole.PedReference;            // never exports
            ped.Gta.NoAutoCollision = true;
            ped.WireColour = new Vector3(0.95f, 0.55f, 0.2f);
            MapAdopt(ped);
            Selected.Clear(); Selected.Add(ped.Id); ActiveId = ped.Id;
        });
        SetStatus($"Ped for scale: {1.818f:0.000} m, never exported.");
        return ped;
    }

    /// <summary>tool: bring the selected props (and only those: the peds never are)
    /// up to real GTA size. The kind comes from the name (chair, stool, sofa,
    /// door...), or from the one forced in the panel; each is scaled about its own
    /// bottom centre, so it keeps standing where it stood.</summary>
    /// <returns>the number of objects scaled.</returns>
    public int AutoScale(WelreTo.Core.Tools.GtaScale.Kind? force = null)
    {
        // Objects without faces and ped references are never scaled.
        var objs = SelObjects().Where(o => o.Mesh.Faces.Count > 0
                                           && o.Gta.Role != GtaRole.PedReference).ToList();
        var done = new List<string>();
        var unknown = new List<string>();
        Do("Auto scale", () =>
        {
            foreach (var o in objs)
            {
                var kind = force ?? WelreTo.Core.Tools.GtaScale.Guess(o.Name);
                // Names with no known kind are only listed in the status, not scaled.
                if (kind is null) { unknown.Add(o.Name); continue; }
                var (lo, hi) = o.WorldBounds();
                float f = WelreTo.Core.Tools.GtaScale.FactorFor(kind, hi.Z - lo.Z);
                // A factor within 0.0001 of 1 counts as already the right size and is not touched.
                if (MathF.Abs(f - 1f) < 0.0001f) { done.Add(o.Name + ": already " + kind.Label.ToLowerInvariant() + " size"); continue; }
                // The pivot is the bottom centre of the world bounds, so scaling keeps the object
                // on its floor.
                var c = new Vector3((lo.X + hi.X) * 0.5f, (lo.Y + hi.Y) * 0.5f, lo.Z);
                // Position is scaled about the pivot as well as Scale, otherwise the object would
                // grow about its own origin and leave its place.
                o.Scale *= f; o.Position = c + (o.Position - c) * f; o.Touch();
                done.Add($"{o.Name}: {kind.Label.ToLowerInvariant()} {kind.Height:0.###} m (x{f:0.###})");
            }
        });
        SetStatus(done.Count == 0
            ? (unknown.Count > 0
                ? "Auto scale: no known kind in the names (" + string.Join(", ", unknown.Take(3)) + "); pick the kind by hand."
                : "Select the props to scale.")
            : "Auto scale: " + string.Join("; ", done.Take(4))
              + (unknown.Count > 0 ? $"  ({unknown.Count} unknown)" : ""));
        return done.Count;
    }

    /// <summary>the GTA scale tools: a ped to model at, and the selected props
    /// brought to real size.</summary>
    void ScalePanel()
    {
        if (!Ui.Header("GTA scale", ImGuiTreeNodeFlags.DefaultOpen)) return;
        float w = (ImGui.GetContentRegionAvail().X - 4f) / 2f;
        if (ImGui.Button("Ped (scale)", new System.Numerics.Vector2(w, 0))) AddPedReference();
        Theme.Tip($"A GTA ped ({1.818f:0.000} m) beside the selection, to model at the right size. Never exported.");
        ImGui.SameLine(0, 4);
        var kinds = new[] { "Kind from the name" }
            .Concat(WelreTo.Core.Tools.GtaScale.Kinds.Select(k =>
                $"{k.Label}  {k.Height:0.###} m")).ToArray();
        // Combo index 0 is "Kind from the name", so the list index is scaleKindPick + 1, and -1
        // means guess from the name.
        int kind = scaleKindPick + 1;
        if (ImGui.Button("Auto scale", new System.Numerics.Vector2(w, 0)))
            AutoScale(scaleKindPick >= 0 ? WelreTo.Core.Tools.GtaScale.Kinds[scaleKindPick] : null);
        Theme.Tip("Brings the selected props to real GTA size: the kind comes from the name (chair, stool, door, counter, desk...) or from the list below.");
        ImGui.SetNextItemWidth(-1);
        if (ImGui.Combo("##scalekind", ref kind, kinds, kinds.Length)) scaleKindPick = kind - 1;
        if (Current is { } c && scaleKindPick < 0)
        {
            var g = WelreTo.Core.Tools.GtaScale.Guess(c.Name);
            var (lo, hi) = c.WorldBounds();
            Ui.TextDisabled(g is not null
                ? $"{c.Name}: {g.Label.ToLowerInvariant()}, {hi.Z - lo.Z:0.00} m -> {g.Height:0.###} m"
                : $"{c.Name}: {hi.Z - lo.Z:0.00} m tall, kind unknown");
        }
    }
    
    // --- scaling cage (Tools.ScaleTransform) --------------------------------------

    /// <summary>the 26 unit directions of a scaling cage: the six faces, the twelve
    /// edges and the eight corners, ordered faces -> edges -> corners.</summary>
    static Vector3[] BuildCageDirs()
    {
        var dirs = new List<Vector3>();
        for (int x = -1; x <= 1; x++) for (int y = -1; y <= 1; y++) for (int z = -1; z <= 1; z++)
            if (x != 0 || y != 0 || z != 0) dirs.Add(new Vector3(x, y, z));
        // Sorting by the count of non-zero axes (1, 2 or 3) gives faces, then edges, then corners;
        // OrderBy is stable, so each group keeps the x, y, z loop order.
        return dirs.OrderBy(d => MathF.Abs(d.X) + MathF.Abs(d.Y) + MathF.Abs(d.Z)).ToArray();
    }

    /// <summary>the cage is live: the toggle on, the Scale tool, no modal open, not
    /// sculpting or painting, and something selected.</summary>
    bool CageOn => ScaleCage && Tool == Tool.Scale
                 && !ModalActive && !SculptMode && !paintMode && Selected.Count > 0;
}
