/*
 * This part of the editor does two jobs: it applies live gizmo transforms, and it draws the
 * prompt-to-interior window. During a drag, ApplyLive rewrites the captured vertices or objects
 * from their stored originals. EndTransform then commits the drag, while CancelTransform puts the
 * originals back and discards the last undo entry. DrawInteriorAiWindow runs every frame and pumps
 * the background jobs before it checks whether the window is open. The public InteriorAi
 * properties clamp each index into its name table, and one busy flag gates both Generate and
 * variant picking.
 */
using System.Numerics;
using System.Text.Json;
using ImGuiNET;
using WelreTo.Core.Addons;
using WelreTo.Core.Gta.Game;
using WelreTo.Core.Gta.Map;
using WelreTo.Core.Scenes;
using WelreTo.Rendering;
using WelreTo.UI;
using Tools = WelreTo.Core.Tools;

namespace WelreTo.Editor;

public sealed partial class EditorApp : IDisposable, IAddonHost
{
    /// <summary>
    /// When vertices are captured and an object is current, each stored point goes through vertexFn
    /// and is mapped back into mesh space; otherwise each captured object's original position,
    /// rotation and scale go through objectFn. Every call starts from the stored originals, so
    /// calling it every frame does not pile up changes.
    /// </summary>
    void ApplyLive(Func<Vector3, Vector3> vertexFn, Func<Vector3, Quaternion, Vector3, (Vector3, Quaternion, Vector3)> objectFn)
    {
        var cur = Current;
        if (xfVerts.Count > 0 && cur != null)
        {
            var o = cur;
            // The stored points are in world space, so the inverse world matrix turns the results
            // back into the mesh's local space.
            Matrix4x4.Invert(o.World, out var inv);
            foreach (var (i, lp) in xfVerts)
                if (i < o.Mesh.Verts.Count) o.Mesh.Verts[i] = Vector3.Transform(vertexFn(lp), inv);
            ApplyUvMaps(o);
            // The version from before Touch is kept so that both hints can name the old and new
            // versions of the moved points.
            int oldV = o.Version;
            o.Touch();
            // With baked UV maps the embedded UVs change too, so both wire sets must rebuild fully.
            if (uvMaps.Count == 0)
            {
                // Without UV maps, only the moved indices are passed on, and xfPointsOnly records
                // that a later full Touch is still owed.
                int[] idx = xfVerts.Keys.ToArray();
                renderer.HintPointsMoved(o.Id, oldV, o.Version, idx);
                wires.HintPointsMoved(o.Id, oldV, o.Version, idx, o.Mesh.Verts);
                xfPointsOnly = true;
            }
        }
        else
            foreach (var (id, orig) in xfObjects)
            {
                // Objects deleted since the capture are skipped.
                var o = Scene.Find(id); if (o == null) continue;
                (o.Position, o.Rotation, o.Scale) = objectFn(orig.Item1, orig.Item2, orig.Item3);
            }
    }
    /// <summary>
    /// Identity functions put every captured vertex or object back to its stored original.
    /// </summary>
    void RestoreOriginals() => ApplyLive(p => p, (pos, rot, sc) => (pos, rot, sc));
    /// <summary>
    /// The flag is cleared before Touch, so a second call does nothing, and the version is bumped
    /// once more after partial point updates.
    /// </summary>
    void FinishPointsOnly()
    {
        if (!xfPointsOnly) return;
        xfPointsOnly = false;
        Current?.Touch();
    }

    /// <summary>
    /// Commits the drag: unlike CancelTransform it keeps the undo entry and marks the scene dirty.
    /// </summary>
    void EndTransform()
    {
        transforming = false;
        gizmo.Active = GizmoHandle.None;
        Dirty = true;
        EndCage();
        FinishPointsOnly();
        AutoKeyAfterTransform();
        if (shiftClone)
        {
            // Dropping a shift-modifier drag leaves a menu of copy / instance at the new position.
            shiftClone = false;
            // Only a Move drag gives the clone an offset, for example a pivot going from (0,0,0)
            // to (2,0,1) gives (2,0,1); other tools start the clone at zero offset.
            shiftCloneDelta = Tool == Tool.Move ? xfPivotLive - xfPivot : Vector3.Zero;
            shiftCloneCount = 1;
            // The popup opens on the last clone choice: 1 when the last clone was an instance, 0
            // otherwise.
            shiftCloneMode = lastCloneInstance ? 1 : 0;
            OpenPopup("Clone Options##shift");
        }
    }
    void CancelTransform()
    {
        // The originals are restored first, while the captured data still exists, and only then is
        // the last undo entry dropped.
        RestoreOriginals();
        FinishPointsOnly();
        Undo.DropLast();
        transforming = false;
        gizmo.Active = GizmoHandle.None;
        EndCage();
        SetStatus("Transform cancelled");
    }

    public int InteriorAiCondition
    {
        get => iaCondition;
        // Out-of-range values are clamped rather than rejected: with a table of five names, 9
        // becomes 4 and -1 becomes 0.
        set => iaCondition = Math.Clamp(value, 0, Tools.Interior.InteriorCondition.Names.Length - 1);
    }

    public int InteriorAiHead
    {
        get => iaHead;
        set => iaHead = Math.Clamp(value, 0, Tools.Interior.InteriorTrim.HeadNames.Length - 1);
    }

    public int InteriorAiArchAmount
    {
        get => iaArchAmount;
        set => iaArchAmount = Math.Clamp(value, 0, Tools.Interior.InteriorTrim.AmountNames.Length - 1);
    }

    public int InteriorAiSkirting
    {
        get => iaSkirting;
        set => iaSkirting = Math.Clamp(value, 0, Tools.Interior.InteriorTrim.SkirtingNames.Length - 1);
    }

    public int InteriorAiFrame
    {
        get => iaFrame;
        set => iaFrame = Math.Clamp(value, 0, Tools.Interior.InteriorTrim.FrameNames.Length - 1);
    }
    /// <summary>
    /// Null means no custom colour; setting null clears only the flag, so the last colour comes
    /// back when a colour is set again.
    /// </summary>
    public Vector3? InteriorAiSkirtingColour
    {
        get => iaSkirtingCustom ? iaSkirtingColour : null;
        set { iaSkirtingCustom = value.HasValue; if (value.HasValue) iaSkirtingColour = value.Value; }
    }

    public Vector3? InteriorAiFrameColour
    {
        get => iaFrameCustom ? iaFrameColour : null;
        set { iaFrameCustom = value.HasValue; if (value.HasValue) iaFrameColour = value.Value; }
    }

    public int InteriorAiTrimTexture
    {
        get => iaTrimTexture;
        set => iaTrimTexture = Math.Clamp(value, 0, Tools.Interior.InteriorTrim.TextureNames.Length - 1);
    }

    /// <summary>
    /// Rotates a local point about Z by iaHeading (radians) and then offsets it by iaOrigin.
    /// </summary>
    Vector3 IaW(Vector3 local) => iaOrigin + Vector3.Transform(local, Quaternion.CreateFromAxisAngle(Vector3.UnitZ, iaHeading));

    public bool InteriorAiShowFronts { get => iaShowFronts; set => iaShowFronts = value; }

    /// <summary>
    /// A null learn task counts as idle, but any load task object or pending result counts as busy.
    /// </summary>
    public bool InteriorAiBusy => (iaLearnTask is { IsCompleted: false }) || iaLoadTask != null || iaPending != null;
    public string InteriorAiStatus => iaStatus;

    /// <summary>
    /// The learnt prop catalogue lives in the local application data folder; Relearn deletes this
    /// file.
    /// </summary>
    static string CataloguePath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Landenor",
                     "interior_props.json");

    public void OpenInteriorAi()
    {
        interiorAiOpen = true;
        EnsureLibrary();
    }

    // ==================================================================== interior AI window
    // The prompt-to-interior tool. Its own ImGui window; heavy jobs run as background tasks and the
    // window polls them.

    /// <summary>draw the working window and its overlays</summary>
    void DrawInteriorAiWindow()
    {
        // The pump and the overlays run before the open check, so background results still arrive
        // and the overlays still draw after the window is closed.
        PumpInteriorAi();
        DrawInteriorAiDiagnostics();
        DrawBuildingOverlay();
        if (!interiorAiOpen) return;
        ImGui.SetNextWindowSize(new Vector2(560, 470), ImGuiCond.FirstUseEver);
        ImGui.SetNextWindowPos(new Vector2(explorerW + 80, menuH + toolbarH + 40), ImGuiCond.FirstUseEver);
        // ImGui needs End even when Begin returns false, for example when the window is collapsed.
        if (!ImGui.Begin("Interior AI (prompt → furnished MLO)###interiorai", ref interiorAiOpen, ImGuiWindowFlags.NoSavedSettings))
        {
            ImGui.End();
            return;
        }

        Ui.TextWrapped("Describe the place: kind, rooms, walls, floors, light. English or French.");
        ImGui.InputTextMultiline("##prompt", ref iaPrompt, 2000, new Vector2(-1, 80));
        if (ImGui.BeginCombo("Examples", "pick one"))
        {
            foreach (var e in ExamplePrompts)
                if (ImGui.Selectable(e)) iaPrompt = e;
            ImGui.EndCombo();
        }

        ImGui.SetNextItemWidth(120);
        ImGui.InputInt("Variation", ref iaSeed);
        ImGui.SameLine();
        // Masking with 0xFFFF keeps the seed between 0 and 65535, even when the tick count is
        // negative.
        if (ImGui.SmallButton("New")) iaSeed = Environment.TickCount & 0xFFFF;
        Theme.Tip("Another number gives another layout, other props and other materials for the same prompt.");

        ImGui.SetNextItemWidth(200);
        ImGui.Combo("Condition", ref iaCondition, Tools.Interior.InteriorCondition.Names,
                    Tools.Interior.InteriorCondition.Names.Length);
        Theme.Tip(
            "How kept the place is: very classy, clean, slightly dirty or dirty. It sets the dirt along " +
            "the floor and under the ceiling, the worn corners, the soft dark corners (ambient occlusion), " +
            "the shadows under the furniture, worn or clean materials, junk and the light. 'From the prompt' " +
            "reads it from the words (\"dirty\", \"lived-in\", \"spotless\"...).");
        ImGui.SetNextItemWidth(200);
        ImGui.Combo("Doorways", ref iaHead, Tools.Interior.InteriorTrim.HeadNames,
                    Tools.Interior.InteriorTrim.HeadNames.Length);
        Theme.Tip("Shape of the doorways between the shared rooms: straight with doors, round, flat or pointed arches. Auto picks from the place (many arches in a mansion, a few flat ones in an office) or from the prompt (\"arched doorways\", \"arcs surbaissés\", \"no arches\"...). Bedrooms and bathrooms keep their door unless 'Every doorway' is chosen.");
        // The arch amount combo is hidden when the doorway choice is index 1.
        if (iaHead != 1)
        {
            ImGui.SetNextItemWidth(200);
            ImGui.Combo("Arches", ref iaArchAmount, Tools.Interior.InteriorTrim.AmountNames,
                        Tools.Interior.InteriorTrim.AmountNames.Length);
            Theme.Tip("How many doorways become arches.");
        }

        ImGui.SetNextItemWidth(200);
        ImGui.Combo("Skirting", ref iaSkirting, Tools.Interior.InteriorTrim.SkirtingNames,
                    Tools.Interior.InteriorTrim.SkirtingNames.Length);
        Theme.Tip("Skirting boards: one profile for the whole place, a different one in each room, or none. Auto picks from the place or the prompt (\"tall skirting\", \"plinthes fines\"...).");
        TrimColour("Skirting colour", ref iaSkirtingCustom, ref iaSkirtingColour);
        ImGui.SetNextItemWidth(200);
        ImGui.Combo("Door frames", ref iaFrame, Tools.Interior.InteriorTrim.FrameNames,
                    Tools.Interior.InteriorTrim.FrameNames.Length);
        Theme.Tip("Casing round the doors, arches and windows: one profile, a different one at each opening, or none. Auto picks from the place or the prompt (\"moulded door frames\", \"encadrements fins\"...).");
        TrimColour("Frame colour", ref iaFrameCustom, ref iaFrameColour);
        ImGui.SetNextItemWidth(200);
        ImGui.Combo("Trim texture", ref iaTrimTexture, Tools.Interior.InteriorTrim.TextureNames,
                    Tools.Interior.InteriorTrim.TextureNames.Length);
        Theme.Tip("Texture of the skirting and frames: the game's own skirting textures. Auto follows the condition: fresh paint in a very classy place, old paint (scuffs, grime at the floor) most of the time, peeling or derelict in a dirty one, wood when a wood colour is asked. Prompt: \"old skirting\", \"peeling paint\", \"plinthes en bois\"...");
        ImGui.Checkbox("Game props", ref iaProps);
        ImGui.SameLine();
        ImGui.Checkbox("Doors", ref iaDoors);
        ImGui.SameLine();
        ImGui.Checkbox("Lights", ref iaLights);

        DrawBuildingSection();
        if (iaBld?.An == null)
            Ui.TextDisabled(MapMode
                ? "Without a building the interior is built at the 3D cursor."
                : "Built at the scene origin (the export puts it at the GTA origin of the scene).");
        // Builds four layouts without furniture from consecutive seeds, parsing the prompt each
        // time: seed 10 gives 10, 11, 12 and 13.
        if (ImGui.Button("Show 4 layouts"))
            iaVariants = Enumerable.Range(0, 4).Select(i =>
                (iaSeed + i, Tools.Interior.InteriorLayout.Build(
                    Tools.Interior.PromptParser.Parse(iaPrompt), null, iaSeed + i))).ToList();
        Theme.Tip("Four floor plans for this prompt side by side: click the one you want, it is built with its furniture.");
        if (iaVariants != null)
            DrawInteriorVariants();

        ImGui.Separator();
        bool busy = InteriorAiBusy;
        // The same busy value is used to begin and to end the disabled block, so the pair always
        // matches.
        if (busy) ImGui.BeginDisabled();
        if (ImGui.Button("Generate", new Vector2(160, 32))) InteriorAiGenerate(iaPrompt, iaSeed);
        if (busy) ImGui.EndDisabled();
        ImGui.SameLine();
        if (ImGui.Button("Clear", new Vector2(80, 32)))
            Do("Clear interior", () => Scene.RemoveObjects(o => o.Folder == InteriorFolder || o.Folder == PlanFolder));
        ImGui.SameLine();
        // The button is drawn even when busy, but a click does nothing then; otherwise the
        // in-memory catalogue and the file are dropped, delete errors such as a missing file are
        // ignored, and learning starts again.
        if (ImGui.Button("Relearn props", new Vector2(120, 32)) && !busy)
        {
            iaCatalogue = null;
            try { File.Delete(CataloguePath); } catch { }
            EnsureCatalogue();
        }
        Theme.Tip("Reads every interior of your GTA V again (rooms and what stands in them).");
        ImGui.Checkbox("Show fronts and boxes", ref iaShowFronts);
        Theme.Tip("Each game prop's box and an arrow on its front: green = checked by you, yellow = estimated (game placements or shape), red = not known.");
        var selOne = Current;
        // The front buttons appear only for a selected object that has a game archetype.
        if (selOne != null && selOne.Gta.GameArchetype != null)
        {
            Ui.Text("Selected prop: " + selOne.Gta.GameArchetype);
            Ui.TextDisabled("Its real front faces (in the view's top directions):");
            foreach (var (lab, ax) in new[] { ("+X", Vector2.UnitX), ("-X", -Vector2.UnitX), ("+Y", Vector2.UnitY), ("-Y", -Vector2.UnitY) })
            {
                if (ImGui.SmallButton("Front " + lab)) SetStatus(InteriorAiSetFront(selOne, ax));
                ImGui.SameLine();
            }
            ImGui.NewLine();
            Theme.Tip("Correct a prop that was turned the wrong way: the correction is saved and every next interior uses it.");
        }
        if (iaCatalogue != null)
            Ui.TextDisabled($"Props learnt from {iaCatalogue.Interiors} game interiors, {iaCatalogue.RoomsRead} rooms ({iaCatalogue.ByType.Sum(k => k.Value.Count)} props, {iaCatalogue.Doors.Count} doors).");
        if (!string.IsNullOrEmpty(iaStatus)) Ui.TextWrapped(iaStatus);
        if (iaBrief != null && ImGui.CollapsingHeader("Brief"))
        {
            Ui.TextWrapped(iaBrief.Kind + ": " + string.Join(", ", iaBrief.Rooms.Select(r => $"{r.Name} {r.EffectiveArea:0} m²")));
            Ui.TextWrapped($"Walls '{iaBrief.Style.Walls}', floor '{iaBrief.Style.Floor}', light {iaBrief.Style.LightKelvin:0} K {iaBrief.Style.LightColour}, ceiling {iaBrief.Style.CeilingHeight:0.0} m");
            foreach (var m in iaRoomMaterials) Ui.TextDisabled(m.Key + ": " + m.Value);
        }
        ImGui.End();
    }

    /// <summary>the generator's proposals as floor plans: one card per variation, its footprint,
    /// rooms in their colours, windows and openings; clicking a card builds that one</summary>
    void DrawInteriorVariants()
    {
        // The four cards share the available width minus 18 pixels, and each is three quarters as
        // tall as it is wide: 418 pixels give 100 by 75 cards.
        float cardW = (ImGui.GetContentRegionAvail().X - 18) / 4;
        float cardH = cardW * 0.75f;
        // The pick is applied after the loop, because applying it clears iaVariants, which the
        // loop is still reading.
        int picked = -1;
        for (int i = 0; i < iaVariants.Count; i++)
        {
            var (seed, lay) = iaVariants[i];
            if (i > 0) ImGui.SameLine();
            var p0 = ImGui.GetCursorScreenPos();
            if (ImGui.InvisibleButton("##var" + i, new Vector2(cardW, cardH))) picked = i;
            bool hot = ImGui.IsItemHovered();
            var lst = ImGui.GetWindowDrawList();
            lst.AddRectFilled(p0, p0 + new Vector2(cardW, cardH), ImGui.GetColorU32(new Vector4(0.10f, 0.10f, 0.12f, 1)), 4);
            if (hot) lst.AddRect(p0, p0 + new Vector2(cardW, cardH), ImGui.GetColorU32(new Vector4(1f, 0.8f, 0.3f, 1)), 4, 0, 2f);
            // The scale fits the plan inside the card on both axes, and Max(1, …) guards against a
            // zero-size layout; on the width side a 100-pixel card and a 20 m layout give
            // (100-12)/20 = 4.4 pixels per metre.
            float sc = MathF.Min((cardW - 12) / MathF.Max(1, lay.Width), (cardH - NodeHead) / MathF.Max(1, lay.Depth));
            Vector2 org = p0 + new Vector2(6, 16);
            // Y is flipped so that plan +Y points up on screen.
            Vector2 S(Vector2 v) => org + new Vector2(v.X * sc, (lay.Depth - v.Y) * sc);
            foreach (var r in lay.Rooms)
            {
                var col = RoomColour(r.Type);
                // Taking min X with max Y, and max X with min Y, gives the top-left and
                // bottom-right corners after the flip.
                var a = S(new Vector2(r.Min.X, r.Max.Y));
                var b = S(new Vector2(r.Max.X, r.Min.Y));
                lst.AddRectFilled(a + new Vector2(1, 1), b - new Vector2(1, 1), ImGui.GetColorU32(new Vector4(col, 0.85f)));
                // A room's name is drawn only when the room is wider than 28 pixels, and is cut to
                // 9 characters.
                if (b.X - a.X > 28) lst.AddText(a + new Vector2(3, 2), 0xFFFFFFFF, r.Plan.Name.Length > 9 ? r.Plan.Name[..9] : r.Plan.Name);
                foreach (var w in r.Windows) lst.AddCircleFilled(S(w.Item1), 2.5f, 0xFFFFD27F);
            }
            // Openings that are not windows are drawn as door dots.
            foreach (var o in lay.Plan.Openings.Where(x => !x.Window))
                lst.AddCircleFilled(S(new Vector2(o.X, o.Y)), 3, 0xFF30A0FF);
            lst.AddText(p0 + new Vector2(6, 1), 0xFFDDDDDD,
                $"#{seed}  {lay.Width:0}x{lay.Depth:0} m");
        }
        // A click while busy is ignored and the cards stay open.
        if (picked >= 0 && !InteriorAiBusy)
        {
            iaSeed = iaVariants[picked].Item1;
            iaVariants = null;
            InteriorAiGenerate(iaPrompt, iaSeed);
        }
    }

    /// <summary>the box and visual front of every interior prop in the scene</summary>
    void DrawInteriorAiDiagnostics()
    {
        // Draws on the background list, in every viewport, or only the active one when maximized.
        if (!iaShowFronts || iaProfiles == null)
            return;
        var list = ImGui.GetBackgroundDrawList();
        for (int vi = 0; vi < Viewports.Length; vi++)
        {
            if (Maximized && vi != ActiveViewport) continue;
            var vp = Viewports[vi];
            var vpm = vp.Camera.ViewProj(vp.Aspect);
            Vector2? P(Vector3 w)
            {
                // Projects to clip space and then to viewport pixels; points with w at or below
                // 1e-4, at or behind the camera, return null, and edges or arrows touching them
                // are skipped.
                var c = Vector4.Transform(new Vector4(w, 1), vpm);
                return c.W <= 1e-4f ? null : new Vector2(vp.X + (c.X / c.W * 0.5f + 0.5f) * vp.W, vp.Y + (0.5f - c.Y / c.W * 0.5f) * vp.H);
            }
            foreach (var o in Scene.Objects)
            {
                if (o.Hidden || o.Gta.GameArchetype == null || o.Folder != InteriorFolder) continue;
                var prof = iaProfiles.Get(o.Gta.GameArchetype);
                // Objects whose archetype has no known box are skipped.
                var box2 = game?.ArchetypeBox(MapDocument.Hash(o.Gta.GameArchetype));
                if (box2 == null) continue;
                var (lo, hi) = box2.Value;
                // Colours are packed ABGR: green when validated, yellow when a front axis has
                // confidence of at least 0.45, red otherwise.
                uint bc = prof?.Validation == "validated" ? 0xFF40E040 : prof?.FrontAxis != null && prof.FrontConfidence >= 0.45f ? 0xFF30D0F0 : 0xFF4040F0;
                var corners = new Vector3[8];
                // Bits 0, 1 and 2 of the corner index pick lo or hi on X, Y and Z: corner 5
                // (binary 101) is hi.X, lo.Y, hi.Z.
                for (int i = 0; i < 8; i++)
                    corners[i] = o.Position + Vector3.Transform(new Vector3((i & 1) == 0 ? lo.X : hi.X, (i & 2) == 0 ? lo.Y : hi.Y, (i & 4) == 0 ? lo.Z : hi.Z), o.Rotation);
                // The twelve edges join corners whose indices differ in exactly one bit.
                int[,] ed = { { 0, 1 }, { 2, 3 }, { 4, 5 }, { 6, 7 }, { 0, 2 }, { 1, 3 }, { 4, 6 }, { 5, 7 }, { 0, 4 }, { 1, 5 }, { 2, 6 }, { 3, 7 } };
                for (int e = 0; e < 12; e++)
                {
                    var a = P(corners[ed[e, 0]]);
                    var b = P(corners[ed[e, 1]]);
                    // Masking the alpha byte from FF down to 90 makes the box lines fainter than
                    // the arrow.
                    if (a.HasValue && b.HasValue) list.AddLine(a.Value, b.Value, bc & 0x90FFFFFF, 1f);
                }
                if (prof?.FrontAxis != null)
                {
                    // The arrow starts at the rotated box centre and runs along the front axis for
                    // half of the larger horizontal extent plus 0.4 m.
                    var c = o.Position + Vector3.Transform((lo + hi) / 2, o.Rotation);
                    var fd = Vector3.Transform(new Vector3(Tools.Interior.PropProfile.AxisVector(prof.FrontAxis), 0), o.Rotation);
                    var tip = c + fd * (MathF.Max(hi.X - lo.X, hi.Y - lo.Y) / 2 + 0.4f);
                    if (P(c) is { } a && P(tip) is { } b)
                    {
                        list.AddLine(a, b, bc, 2.5f);
                        list.AddCircleFilled(b, 4, bc);
                    }
                }
            }
        }
    }

    /// <summary>plan colour of a room type</summary>
    static Vector3 RoomColour(string type) => type switch
    {
        "living" or "lounge" => new(0.35f, 0.55f, 0.35f),
        "bedroom" => new(0.35f, 0.4f, 0.65f),
        "toilet" or "bathroom" => new(0.30f, 0.60f, 0.65f),
        "dining" or "kitchen" => new(0.70f, 0.5f, 0.25f),
        "hall" => new(0.30f, 0.30f, 0.30f),
        "club" or "bar" or "vip" => new(0.60f, 0.30f, 0.60f),
        "office" or "reception" => new(0.5f, 0.5f, 0.3f),
        _ => new(0.45f, 0.42f, 0.40f)
    };
}
