/*
 * Draws the animation dope sheet, handles its mouse and key input, runs the key operations (move,
 * interpolation, delete, jump to key), and lays out the tools hub with its door and window cutting
 * controls. DopeSheet builds its rows from DopeRows and stores selected keys in keySel as (row
 * index, frame) pairs. MoveKeys, SetKeyInterp and DeleteSelectedKeys turn those pairs back into
 * tracks through SelectedKeyRefs, so they must get the same rows list that produced the selection.
 * Each key edit records an undo step before changing curves, then sets Dirty and resets
 * animShownFrame. The tool helpers write generated DDS textures to a per-user folder and add
 * meshes as scene objects that copy a source object's transform.
 */
using System.IO;
using System.Numerics;
using ImGuiNET;
using WelreTo.Core;
using WelreTo.Core.Scenes;
using WelreTo.Core.Gta;
using WelreTo.Core.Gta.Export;
using WelreTo.Core.Anim;
using WelreTo.Core.Mesh;
using WelreTo.Rendering;
using WelreTo.UI;
using Ui = WelreTo.UI.Ui;

namespace WelreTo.Editor;

public sealed partial class EditorApp : System.IDisposable, WelreTo.Core.Addons.IAddonHost
{
    /// <summary>
    /// Offset in metres passed to CutOpening by both the doorway and the window buttons.
    /// </summary>
    float   toolDoorOffset;

    // --- Dope sheet: keyframes of every animated object against time ------------
    void DopeSheet()
    {
        var a = Anim;
        var dl = ImGui.GetWindowDrawList();
        Vector2 p0 = ImGui.GetCursorScreenPos();
        Vector2 sz = ImGui.GetContentRegionAvail();
        // The ruler and each row share the NodeRow height, and names take a 150 px column on the
        // left.
        float nameW = 150f, rulerH = NodeRow, rowH = NodeRow;
        float fx0 = p0.X + nameW, fx1 = p0.X + sz.X - 10f;
        // Clamped to at least 1 so FrameToX never divides by zero when End equals Start.
        float span = MathF.Max(1f, a.End - a.Start);
        // Publishes the frame area's left x, right x and the ruler's middle y.
        dopeRuler = (fx0, fx1, p0.Y + rulerH / 2f);

        // ruler band
        dl.AddRectFilled(new Vector2(fx0, p0.Y), new Vector2(fx1, p0.Y + rulerH), 0xFF2A2A2Eu);
        // frame ticks: labels every 'step'
        int step = span > 400 ? 50 : span > 200 ? 20 : span > 80 ? 10 : 5;
        // Starts at Start rounded down to a multiple of step; with Start 13 and step 10 the loop
        // begins at 10, which the next line skips, so the first label is 20.
        for (int f = a.Start / step * step; f <= a.End; f += step)
        {
            if (f < a.Start) continue;
            float x = FrameToX(f);
            dl.AddLine(new Vector2(x, p0.Y + rulerH - 6), new Vector2(x, p0.Y + sz.Y), 0x30FFFFFFu);
            dl.AddText(new Vector2(x + 2, p0.Y + 2), 0xFFA0A0A0u, f.ToString());
        }

        // rows: Root + animated objects, in scene order
        List<(string name, int id)> rows = DopeRows();
        for (int r = 0; r < rows.Count; r++)
        {
            // Rows begin 4 px below the ruler; HitKey inverts this same formula to find the row
            // under the mouse.
            float ry = p0.Y + rulerH + 4f + r * rowH;
            if (r % 2 == 0) dl.AddRectFilled(new Vector2(p0.X, ry), new Vector2(fx1, ry + rowH), 0x14FFFFFFu);
            string nm = rows[r].name;
            // Names longer than 22 characters are cut to 21 plus an ellipsis.
            if (nm.Length > 22) nm = nm[..21] + "…";
            // Id -1 marks the Root row, which gets a different colour.
            dl.AddText(new Vector2(p0.X + 4, ry + 3), rows[r].id == -1 ? 0xFF80C0FFu : 0xFFE0E0E0u, nm);
            var trk = a.Track(rows[r].id, false);
            // A row with no track shows only its name.
            if (trk == null) continue;
            // all key frames of the track (any curve), merged
            foreach (float f in trk.Curves.SelectMany(c => c.Keys).Select(k => k.Frame).Distinct())
            {
                // While dragging, selected keys are drawn at their frame plus the rounded delta as
                // a preview; the keys themselves only move on release.
                float kx = FrameToX(keySel.Contains((r, f)) && keyDragging
                    ? f + MathF.Round(keyDragDelta) : f);
                float cy = ry + rowH / 2;
                uint col = keySel.Contains((r, f)) ? 0xFF30B0FFu : 0xFFD0D0D0u;
                // The diamond has a 6 px half-size, filled first and then outlined in black.
                dl.AddQuadFilled(new Vector2(kx, cy - 6), new Vector2(kx + 6, cy), new Vector2(kx, cy + 6), new Vector2(kx - 6, cy), col);
                dl.AddQuad(new Vector2(kx, cy - 6), new Vector2(kx + 6, cy), new Vector2(kx, cy + 6), new Vector2(kx - 6, cy), 0xFF000000u);
            }
        }
        if (rows.Count == 0)
            dl.AddText(new Vector2(p0.X + 4, p0.Y + rulerH + 6), 0xFF808080u,
                "1. Select an object   2. Key   3. click another frame   4. move the object   5. Key   6. Play");

        // current-frame line
        float cf = FrameToX(AnimPlaying ? animFrame : CurrentFrame);
        dl.AddLine(new Vector2(cf, p0.Y), new Vector2(cf, p0.Y + sz.Y), 0xFF30A0FFu, 2.0f);
        dl.AddRectFilled(new Vector2(cf - 14, p0.Y), new Vector2(cf + 14, p0.Y + rulerH - 2), 0xFF30A0FFu, 3);
        string lab = CurrentFrame.ToString(); var ts = ImGui.CalcTextSize(lab);
        dl.AddText(new Vector2(cf - ts.X / 2, p0.Y + 2), 0xFFFFFFFFu, lab);

        // interaction
        ImGui.InvisibleButton("##dopearea", new Vector2(MathF.Max(10, sz.X), MathF.Max(10, sz.Y)));
        bool hov = ImGui.IsItemHovered();
        var m = ImGui.GetMousePos();
        if (hov && ImGui.IsMouseClicked(0))
        {
            var hit = HitKey();
            // A click in the ruler, or one that misses every key, starts scrubbing; Shift keeps
            // the current key selection.
            if (m.Y < p0.Y + rulerH || hit == null)
            {   // ruler / empty row: playhead scrub
                if (!ImGui.GetIO().KeyShift) keySel.Clear();
                scrubbing = true; AnimPlaying = false;
            }
            else
            {   // toggle click-selection, then drag whatever is selected
                // Clicking a key that is already selected keeps the rest of the selection, so
                // several keys drag together.
                if (!ImGui.GetIO().KeyShift && !keySel.Contains(hit.Value)) keySel.Clear();
                keySel.Add(hit.Value);
                keyDragging = true; keyDragStart = m.X; keyDragDelta = 0;
            }
        }
        if (scrubbing)
        {
            // The playhead follows the mouse each frame, rounded to whole frames, until the button
            // is released.
            if (ImGui.IsMouseDown(0)) SetFrame(MathF.Round(XToFrame(m.X)));
            else scrubbing = false;
        }
        if (keyDragging)
        {
            // Pixels become frames in proportion to the span: a 25 px drag over a 500 px area
            // showing 100 frames gives 5 frames.
            keyDragDelta = (m.X - keyDragStart) / MathF.Max(1, fx1 - fx0) * span;
            if (!ImGui.IsMouseDown(0))
            {
                keyDragging = false;
                // The move is committed on release only; a rounded delta of 0 changes nothing and
                // records no undo.
                int d = (int)MathF.Round(keyDragDelta);
                if (d != 0) MoveKeys(rows, d);
            }
        }
        // right-click a key: interpolation + operations
        if (hov && ImGui.IsMouseClicked(1))
        {
            var hit = HitKey();
            if (hit != null)
            {
                // Right-clicking an unselected key makes it the only selection before the menu
                // opens.
                if (!keySel.Contains(hit.Value)) { keySel.Clear(); keySel.Add(hit.Value); }
                ImGui.OpenPopup("##keyctx");
            }
        }
        if (ImGui.BeginPopup("##keyctx"))
        {
            if (ImGui.MenuItem("Smooth (Bezier)")) SetKeyInterp(rows, KeyInterp.Bezier);
            if (ImGui.MenuItem("Linear")) SetKeyInterp(rows, KeyInterp.Linear);
            if (ImGui.MenuItem("Constant (step)")) SetKeyInterp(rows, KeyInterp.Constant);
            ImGui.Separator();
            if (ImGui.MenuItem("Delete keys", "Del")) DeleteSelectedKeys(rows);
            ImGui.EndPopup();
        }
        // Delete or X removes the selected keys while the window is hovered or focused.
        if ((ImGui.IsWindowHovered() || ImGui.IsWindowFocused()) && keySel.Count > 0
            && (ImGui.IsKeyPressed(ImGuiKey.Delete) || ImGui.IsKeyPressed(ImGuiKey.X)))
            DeleteSelectedKeys(rows);
        // zoom: ctrl+wheel = zoom around the mouse
        if (hov && ImGui.GetIO().MouseWheel != 0)
        {
            if (ImGui.GetIO().KeyCtrl)
            {
                // Zooms around the frame under the mouse: at frame 50 with range 0–100, wheel up
                // (z 0.8) gives 10–90, and the range is kept at least 2 frames wide.
                float f = XToFrame(m.X);
                float z = ImGui.GetIO().MouseWheel > 0 ? 0.8f : 1.25f;
                a.Start = (int)MathF.Round(f - (f - a.Start) * z);
                a.End = Math.Max(a.Start + 2, (int)MathF.Round(f + (a.End - f) * z));
            }
        }

        // These local functions capture fx0, fx1, span and the rows, so they see this frame's
        // layout.
        float FrameToX(float frame) => fx0 + (frame - a.Start) / span * (fx1 - fx0);
        float XToFrame(float x) => a.Start + (x - fx0) / MathF.Max(1, fx1 - fx0) * span;
        (int, float)? HitKey()
        {
            // A hit needs the mouse within 6 px of a key horizontally; the first matching frame
            // found wins.
            int row = (int)MathF.Floor((m.Y - (p0.Y + rulerH + 4f)) / rowH);
            if (row < 0 || row >= rows.Count) return null;
            var track = a.Track(rows[row].id, false);
            if (track == null) return null;
            foreach (float frame in track.Curves.SelectMany(c => c.Keys).Select(k => k.Frame).Distinct())
                if (MathF.Abs(FrameToX(frame) - m.X) <= 6f) return (row, frame);
            return null;
        }
    }

    // --- Timeline / dope sheet: key operations ---------------------------------
    /// <summary>Selected keys → (track, frame), for each selected key whose row has a track.</summary>
    IEnumerable<(AnimTrack t, float f)> SelectedKeyRefs(List<(string name, int id)> rows)
    {
        // Entries whose row index is past the current row count are skipped, as are rows with no
        // track.
        foreach (var (row, f) in keySel)
        {
            if (row >= rows.Count) continue;
            var t = Anim.Track(rows[row].id, false);
            if (t != null) yield return (t, f);
        }
    }
    void MoveKeys(List<(string name, int id)> rows, int d)
    {
        Undo.Record("Move keys", Scene!, false);
        // The lazy query is materialised before grouping; each track is edited once with all of
        // its selected frames.
        foreach (var grp in SelectedKeyRefs(rows).ToList().GroupBy(x => x.t))   // per track, op in place
            foreach (var c in grp.Key.Curves)
            {
                var frames = grp.Select(x => x.f).ToHashSet();
                // Frames match within 0.01, which absorbs float rounding.
                var hit = c.Keys.Where(k => frames.Any(f => MathF.Abs(k.Frame - f) < 0.01f)).ToList();
                foreach (var k in hit) c.Keys.Remove(k);
                // All hit keys are removed first so a moved key cannot delete one still waiting to
                // move: keys at 10 and 11 moved by +1 would otherwise lose key 11 when 10 lands on
                // it. Any other key already at the target frame is replaced.
                foreach (var k in hit) { k.Frame += d; c.Keys.RemoveAll(x => MathF.Abs(x.Frame - k.Frame) < 0.01f); c.Keys.Add(k); }
                // Add appends at the end, so the curve is re-sorted by frame.
                c.Sort();
            }
        // selection follows the keys
        var moved = keySel.Select(x => (x.Item1, x.Item2 + d)).ToList();
        keySel.Clear(); foreach (var x in moved) keySel.Add(x);
        // NaN compares unequal to every frame, so no frame can match animShownFrame.
        Dirty = true; animShownFrame = float.NaN;
    }
    void SetKeyInterp(List<(string name, int id)> rows, KeyInterp ip)
    {
        Undo.Record("Key interpolation", Scene!, false);
        foreach (var (t, f) in SelectedKeyRefs(rows).ToList())
            foreach (var c in t.Curves) { var k = c.KeyAt(f); if (k != null) k.Interp = ip; }
        Dirty = true; animShownFrame = float.NaN;
    }
    void DeleteSelectedKeys(List<(string name, int id)> rows)
    {
        var all = SelectedKeyRefs(rows).ToList();
        // Returns before recording undo when nothing selected resolves to a track.
        if (all.Count == 0) return;
        Undo.Record("Delete keys", Scene!, false);
        int n = 0;
        // The status count is the sum of the values returned by DeleteKeys for each selected
        // frame.
        foreach (var (t, f) in all) n += Anim.DeleteKeys(t.ObjectId, f);
        keySel.Clear(); Dirty = true; animShownFrame = float.NaN;
        SetStatus($"{n} key(s) deleted");
    }
    /// <summary>Step the playhead to the next/previous animation key (any animated object, or the selection).</summary>
    void JumpKey(int dir)
    {
        // With objects selected, only their keys count; with none selected, a null filter is
        // passed.
        var keys = Anim.KeyFrames(Selected.Count > 0 ? Selected : null);
        if (keys.Count == 0) return;
        float cur = CurrentFrame;
        // Takes the first listed frame more than 0.01 past the playhead (the last one before it
        // for a negative dir); NaN when there is none, which leaves the playhead where it is.
        float target = dir > 0 ? keys.Where(f => f > cur + 0.01f).DefaultIfEmpty(float.NaN).First()
                               : keys.Where(f => f < cur - 0.01f).DefaultIfEmpty(float.NaN).Last();
        if (!float.IsNaN(target)) { AnimPlaying = false; SetFrame(target); }
    }

    /// <summary>Animation keys: K on the Max keymap, I otherwise = insert a key; / on the Max keymap, Space otherwise = play/stop;
    /// Shift+Left / Right = start/end of range; Left / Right = step a frame; Up / Down = next/previous key.</summary>
    /// <returns>true if a key was pressed.</returns>
    bool AnimKeys(bool ctrl, bool shift, bool alt)
    {
        // P ignores key repeat, unlike the arrow stepping below, which repeats while held.
        bool P(ImGuiKey k) => ImGui.IsKeyPressed(k, false);
        // Keys only act at object level and while no modal is open.
        if (Level != SubObject.Object || ModalActive) return false;
        bool max = Settings!.Keymap == Keymap.Max;
        // Inserting a key works even with the timeline closed; every key after this needs it open.
        if (!ctrl && !alt && !shift && P(max ? ImGuiKey.K : ImGuiKey.I) && Selected.Count > 0)
        { InsertKeyframe("LocRotScale"); return true; }
        if (!TimelineOpen) return false;
        // play/stop: / on the Max keymap, Space on the others except the industry keymap
        if (!ctrl && !alt && !shift &&
            (max ? P(ImGuiKey.Slash) : Settings!.Keymap != Keymap.Industry && P(ImGuiKey.Space))) { AnimPlaying = !AnimPlaying; return true; }
        // play range start / end: Shift+Left / Shift+Right
        if (shift && !ctrl && P(ImGuiKey.LeftArrow)) { SetFrame(Anim.Start); return true; }
        if (shift && !ctrl && P(ImGuiKey.RightArrow)) { SetFrame(Anim.End); return true; }
        // frames: Left/Right step the playhead (with key repeat), Up/Down jump between keys
        if (!ctrl && !shift && !alt && ImGui.IsKeyPressed(ImGuiKey.LeftArrow))
        { AnimPlaying = false; SetFrame(CurrentFrame - 1); return true; }
        if (!ctrl && !shift && !alt && ImGui.IsKeyPressed(ImGuiKey.RightArrow))
        { AnimPlaying = false; SetFrame(CurrentFrame + 1); return true; }
        if (!ctrl && !shift && !alt && P(ImGuiKey.UpArrow)) { JumpKey(1); return true; }
        if (!ctrl && !shift && !alt && P(ImGuiKey.DownArrow)) { JumpKey(-1); return true; }
        return false;
    }
    // --- Tools hub: editor operations on meshes -------------------------------
    /// <summary>Generated textures (horizontal fade, dirt…) live here; the renderer's texture manager looks in this folder at preview.</summary>
    static string GeneratedFolder
    {
        // The folder sits under the local application data folder and is created on every access
        // if it is missing.
        get { var d = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
            "Landenor", "generated"); Directory.CreateDirectory(d); return d; }
    }
    /// <summary>Save a generated RGBA image as DDS in the generated folder, register the search folder, refresh previews.</summary>
    string SaveGenerated(string name, RgbaImage img, bool normal = false)
    {
        // The name is passed through SafeName, and an existing file with the same name is
        // overwritten.
        string path = Path.Combine(GeneratedFolder, WelreTo.Core.Gta.Export.TextureBank.SafeName(name) + ".dds");
        // Normal maps are saved as BC5; other images use the format AutoFormat picks.
        File.WriteAllBytes(path, DdsEncoder.Encode(img, normal ? DdsFormat.Bc5 : DdsEncoder.AutoFormat(img), 1024));
        // The folder is registered once, and the resolve cache is cleared so previews can find the
        // new file.
        if (!renderer.Textures.SearchFolders.Contains(GeneratedFolder)) renderer.Textures.SearchFolders.Add(GeneratedFolder);
        renderer.Textures.ClearResolveCache();
        return path;
    }
    GtaMaterial ToolMaterial(string name, string shader, Vector3 colour)
    {
        // Reuses a material with exactly this name or creates one with the colour; the shader is
        // set in both cases.
        var m = Scene!.Materials.FirstOrDefault(x => x.Name == name) ?? Scene.AddMaterial(name, colour);
        m.Shader = shader;
        return m;
    }
    string NextName(string prefix)
    {
        // Returns the first free three-digit suffix: if Trim_001 exists, Trim_002.
        for (int i = 1; ; i++) { string n = $"{prefix}_{i:000}"; if (!Scene!.Objects.Any(o => o.Name == n)) return n; }
    }
    /// <summary>Add a mesh as its own scene object, placed at the source's transform; a door source makes it a door leaf.</summary>
    SceneObject AddToolObject(string name, PolyMesh mesh, SceneObject? like, GtaMaterial mat, bool decal = false)
    {
        // Every face of the mesh gets this material's id.
        mesh.SetAllMaterial(mat.Id);
        // Placed at the source's position, or at the origin when there is no source.
        var o = Scene!.Add(name, mesh, like?.Position ?? Vector3.Zero);
        o.Name = name;
        if (like != null) { o.Rotation = like.Rotation; o.Scale = like.Scale; }
        o.Gta.NoAutoCollision = decal;                                                  // strips/trims are not walkable shells
        // A door source turns the new object into a door leaf; any other source passes on its own
        // role.
        if (like != null) o.Gta.Role = like.GtaType == GtaObjectType.Door ? GtaRole.DoorLeaf : like.Gta.Role;
        // Decals get an amber wire colour; other objects keep the default.
        o.WireColour = decal ? new Vector3(0.9f, 0.75f, 0.3f) : o.WireColour;
        return o;
    }
    /// <summary>The edges a mouldings / contact-shadow tool works on: the selection of edges in Edge mode, the
    /// boundary edges of the polygon selection in Polygon mode (a floor's outline), or the whole shell in Object mode.</summary>
    HashSet<EdgeKey> SelectedEdgesForTool(SceneObject o)
    {
        var sel = SubSel(o);
        // Edge and Border modes use a copy of the edge selection; every other level goes through
        // EdgesInScope.
        if (Level is SubObject.Edge or SubObject.Border) return new(sel.Edges);
        return EdgesInScope(o, sel);
    }
    /// <summary>Put everything that needs a wall, floor or room into one page: doors & windows, room
    /// finishing, mouldings, decals, shadow & glow, vertex colours, collisions, textures, everything procedural.</summary>
    void HubTools()
    {
        var cur = Current;
        // Any level other than Object counts as sub-object editing for the status line.
        bool sub = cur != null && Level != SubObject.Object;
        Ui.TextDisabled(cur == null ? "Select an object." : sub ? $"{cur.Name}  -  {Level} mode" : $"{Selected.Count} object(s) selected");
        if (Ui.Header("Doors & windows", ImGuiTreeNodeFlags.DefaultOpen)) ToolsDoors(cur);
        if (Ui.Header("Room finishing (skirting, dirt, wear)", ImGuiTreeNodeFlags.None))
        {
            RoomMaterialOptions();
            RoomFinishOptions();
            if (ImGui.Button("Finish the selected rooms", new Vector2(-1, 28))) FinishSelectedRooms();
        }
        if (Ui.Header("Mouldings (baseboard, cornice, casings)", ImGuiTreeNodeFlags.None)) ToolsTrims(cur);
        if (Ui.Header("Decals: fake AO, dirt, wear, smooth edge", ImGuiTreeNodeFlags.None)) ToolsStrips(cur);
        if (Ui.Header("Contact shadow & sign glow", ImGuiTreeNodeFlags.None)) ToolsShadowGlow();
        if (Ui.Header("Vertex colours", ImGuiTreeNodeFlags.None)) ToolsVertexColours(cur);
        if (Ui.Header("Collision boxes", ImGuiTreeNodeFlags.None)) ToolsCollision();
        if (Ui.Header("Textures: DDS & maps", ImGuiTreeNodeFlags.None)) ToolsTextures(cur);
        // This section only shows text.
        if (Ui.Header("Procedural", ImGuiTreeNodeFlags.None))
            Ui.TextWrapped("Stair cage, trash scatter, procedural rooms and buildings are next. Animations (YCD) get their own page.");
    }
    void ToolsDoors(SceneObject? cur)
    {
        Ui.TextWrapped("Select a wall face (Polygon mode) of a room or wall, then cut. Between two rooms, the facing room is cut too and the door goes in the gap: the MLO portal is found by itself.");
        // Paired fields each take half the row width, less a 4 px gap.
        float half = (ImGui.GetContentRegionAvail().X - 4f) / 2f;
        ImGui.SetNextItemWidth(half);
        ImGui.DragFloat("##dw", ref toolDoorW, 0.01f, 0.4f, 6f, "W %.2f m");
        ImGui.SameLine();
        ImGui.SetNextItemWidth(-1);
        ImGui.DragFloat("##dh", ref toolDoorH, 0.01f, 0.5f, 6f, "H %.2f m");
        ImGui.SetNextItemWidth(half);
        ImGui.DragFloat("##doff", ref toolDoorOffset, 0.01f, -20f, 20f, "Offset %.2f m");
        ImGui.SameLine();
        // A preset that sets the door size to 1.20 by 2.30 m.
        if (ImGui.Button("GTA door 1.20 x 2.30", new Vector2(-1, 0))) { toolDoorW = 1.2f; toolDoorH = 2.3f; }
        ImGui.Checkbox("Door leaf", ref toolDoorLeaf);
        ImGui.SameLine();
        ImGui.Checkbox("Casing", ref toolDoorCasing);
        ImGui.SameLine();
        ImGui.Checkbox("Facing room", ref toolDoorFacing);
        // A doorway uses a sill of 0 and passes true; the window below passes its sill and false.
        if (ImGui.Button("CUT DOORWAY", new Vector2(-1, 28))) CutOpening(cur, toolDoorW, toolDoorH, toolDoorOffset, 0f, true);
        ImGui.Separator();
        ImGui.SetNextItemWidth(half);
        ImGui.DragFloat("##ww", ref toolWinW, 0.01f, 0.2f, 6f, "W %.2f m");
        ImGui.SameLine();
        ImGui.SetNextItemWidth(-1);
        ImGui.DragFloat("##wh", ref toolWinH, 0.01f, 0.2f, 6f, "H %.2f m");
        ImGui.SetNextItemWidth(half);
        ImGui.DragFloat("##ws", ref toolWinSill, 0.01f, 0f, 5f, "Sill %.2f m");
        ImGui.SameLine();
        // The window reuses toolDoorOffset, so one offset field drives both openings.
        if (ImGui.Button("CUT WINDOW", new Vector2(-1, 0))) CutOpening(cur, toolWinW, toolWinH, toolDoorOffset, toolWinSill, false);
    }
}
