/*
 * Draws the modular-house panels: an entity-set table, collision boxes for game props, room
 * templates and a house check, plus public members that drive the same state from outside the UI.
 * Changes to scene data are passed to Do as labelled lambdas. View-only state lives in fields of
 * the partial class: hidden sets, cached collision answers, status text and the last report.
 * Entity sets are kept on the scene as comma-separated strings plus tint JSON. They are parsed
 * into sets on each call and written back only when a row changed. Collision, check and template
 * code all pick props the same way: a game archetype and the kit-asset role.
 */
using System;
using System.IO;
using WelreTo.Core.Tools;
using System.Linq;
using WelreTo.Core.Scenes;
using System.Collections.Generic;
using WelreTo.Core.Addons;
using ImGuiNET;
using WelreTo.Rendering;
using WelreTo.UI;
using WelreTo.Core.Paint;
using Vec2 = System.Numerics.Vector2;
using Vec3 = System.Numerics.Vector3;
using Vec4 = System.Numerics.Vector4;
using WelreTo.Core.Tools.Modular; // ModularJson.FormatTints

namespace WelreTo.Editor;

public sealed partial class EditorApp : IDisposable, IAddonHost
{
    private void ModSets()
    {
        var st = Scene.Gta;
        // Split on commas, trimmed, empties dropped and compared without case, so "Dirt, dirt,,"
        // gives one set.
        var declared = (st.DeclaredEntitySets ?? "").Split(',').Select(x => x.Trim()).Where(x => x != "").ToHashSet(StringComparer.OrdinalIgnoreCase);
        var defaults = (st.DefaultEntitySets ?? "").Split(',').Select(x => x.Trim()).Where(x => x != "").ToHashSet(StringComparer.OrdinalIgnoreCase);
        var tints = ModularJson.ParseTints(st.EntitySetTints);
        // Maps each trimmed set name to the objects that carry it, grouped without case so "Dirt"
        // and "dirt" share a row.
        var used = Scene.Objects.Where(o => !string.IsNullOrWhiteSpace(o.Gta.EntitySet))
            .GroupBy(o => o.Gta.EntitySet.Trim(), StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.ToList(), StringComparer.OrdinalIgnoreCase);
        // Rows list theme names first, then declared sets, then sets in use; Distinct keeps the
        // first spelling met.
        var all = WelreTo.Core.Tools.Modular.SetThemes.All.Concat(declared).Concat(used.Keys).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        Ui.TextWrapped("The same set names in every house, so one script drives them all. Themes: one is on at a time. Layers (dirt, trash, tags, boarded windows, bullet holes) go on top.");
        bool dirty = false;
        if (ImGui.BeginTable("##sets", 6, ImGuiTableFlags.SizingFixedFit | ImGuiTableFlags.RowBg | ImGuiTableFlags.BordersInnerH))
        {
            ImGui.TableSetupColumn("Set", ImGuiTableColumnFlags.WidthStretch); ImGui.TableSetupColumn("In this house"); ImGui.TableSetupColumn("Props"); ImGui.TableSetupColumn("Shown"); ImGui.TableSetupColumn("On at load"); ImGui.TableSetupColumn("Tint");
            ImGui.TableHeadersRow();
            foreach (var s in all)
            {
                ImGui.TableNextRow(); ImGui.PushID(s);
                ImGui.TableNextColumn(); Ui.Text(WelreTo.Core.Tools.Modular.SetThemes.Labels.TryGetValue(s, out var lab) ? lab : s);
                // A set that objects use shows as declared even when missing from the declared
                // string, so its box stays ticked while any object carries it.
                ImGui.TableNextColumn(); bool isDecl = declared.Contains(s) || used.ContainsKey(s);
                if (ImGui.Checkbox("##d", ref isDecl)) { if (isDecl) declared.Add(s); else declared.Remove(s); dirty = true; }
                ImGui.TableNextColumn(); Ui.TextDisabled((used.TryGetValue(s, out var lst) ? lst.Count : 0).ToString());
                ImGui.TableNextColumn(); bool shown = !modHiddenSets.Contains(s);
                // Visibility is view-only: it edits modHiddenSets directly, not through Do, and is
                // not written to the scene.
                if (ImGui.Checkbox("##v", ref shown)) { if (shown) modHiddenSets.Remove(s); else modHiddenSets.Add(s); ApplySetVisibility(); }
                ImGui.TableNextColumn(); bool isDef = defaults.Contains(s);
                if (ImGui.Checkbox("##on", ref isDef)) { if (isDef) defaults.Add(s); else defaults.Remove(s); dirty = true; }
                ImGui.TableNextColumn(); int tint = tints.TryGetValue(s, out var tv) ? tv : 0;
                // Tints are clamped to 0..31, so typing 40 stores 31; a set with no entry shows 0.
                ImGui.SetNextItemWidth(70); if (ImGui.InputInt("##t", ref tint)) { tints[s] = Math.Clamp(tint, 0, 31); dirty = true; }
                ImGui.PopID();
            }
            ImGui.EndTable();
        }
        ImGui.SetNextItemWidth(200); ImGui.InputTextWithHint("##newset", "another set name", ref modSetNew, 40);
        // New names are trimmed, lower-cased and spaces turned to underscores: "Bullet holes"
        // becomes "bullet_holes".
        ImGui.SameLine(); if (ImGui.Button("Add") && modSetNew.Trim() != "") { declared.Add(modSetNew.Trim().ToLowerInvariant().Replace(' ', '_')); modSetNew = ""; dirty = true; }
        // All edits from this call go into one Do step, which rewrites the three scene fields from
        // the working sets.
        if (dirty) Do("Entity sets", () => { st.DeclaredEntitySets = string.Join(",", declared); st.DefaultEntitySets = string.Join(",", defaults); st.EntitySetTints = ModularJson.FormatTints(tints); });
        ImGui.Separator();
        // Only objects with a game archetype, or lights, can be put in a set.
        var sel = SelObjects().Where(o => o.Gta.GameArchetype != null || o.GtaType == GtaObjectType.Light).ToList();
        Ui.TextDisabled(sel.Count == 0 ? "Select props to put them in a set." : $"{sel.Count} selected: put them in");
        if (sel.Count > 0)
        {
            // Only the first 12 set names get a button.
            foreach (var s in all.Take(12))
            {
                ImGui.SameLine(); if (ImGui.SmallButton(s + "##put")) Do("Entity set " + s, () => { foreach (var o in sel) o.Gta.EntitySet = s; });
            }
            // An empty set name puts the objects back outside any set.
            ImGui.SameLine(); if (ImGui.SmallButton("none (always)")) Do("No entity set", () => { foreach (var o in sel) o.Gta.EntitySet = ""; });
            var rms = ShellRooms();
            // Previews up to six selected objects with the room each lies in, or "no room".
            if (rms.Count > 0) Ui.TextDisabled("Attached at export to the room holding them: " + string.Join(", ", sel.Take(6).Select(o => o.Name + " → " + (ModularCheck.RoomOf(Placed(o), rms)?.Name ?? "no room"))));
        }
        Ui.TextDisabled("Tints are the palette index of SetInteriorEntitySetColor, written in the house's JSON with the sets on at load.");
    }
    private void ApplySetVisibility()
    {
        foreach (var o in Scene.Objects)
        {
            // An object is hidden when its trimmed set name is in the hidden sets; objects with no
            // set are never hidden here.
            bool hide = !string.IsNullOrWhiteSpace(o.Gta.EntitySet) && modHiddenSets.Contains(o.Gta.EntitySet.Trim());
            // HiddenBySet marks hides made here, so showing a set again reveals only those
            // objects. An object already hidden by hand is left unflagged and stays hidden.
            if (hide && !o.Hidden) { o.Hidden = true; o.HiddenBySet = true; }
            else if (!hide && o.HiddenBySet) { o.Hidden = false; o.HiddenBySet = false; }
        }
        // The renderer collects the scene again so the visibility change is drawn.
        renderer.Collect(Scene);
    }
    /// <summary>The object's own collision flag in its .ytyp; null when it cannot be told (no game, no archetype).</summary>
    private bool? OwnCollision(SceneObject o)
    {
        // Null means unknown: no game loaded or the object is not a game prop.
        if (game == null || o.Gta.GameArchetype is null) return null;
        uint hash = WelreTo.Core.Gta.Map.MapDocument.Hash(o.Gta.GameArchetype);
        // Answers are cached per archetype hash, so the game is asked once per archetype.
        if (modOwnCol.TryGetValue(hash, out var v)) return v;
        return modOwnCol[hash] = game.HasOwnCollision(hash);
    }
    /// <summary>
    /// A box collision is recognised by type and by the "&lt;name&gt;_col" name that
    /// AddBoxCollisions gives it.
    /// </summary>
    private bool HasBoxCollision(SceneObject o) => Scene.Objects.Any(c => c.GtaType == GtaObjectType.Collision && c.Name == o.Name + "_col");
    /// <summary>Game props without a collision of their own get a fitted box.</summary>
    private void ModCollision()
    {
        Ui.TextWrapped("Game props without a collision of their own get a fitted box. Props always there: the box goes in the MLO's one .ybn with the RoomID of their room. Props in an entity set: their boxes go in a small collision model placed in the same set, so they come and go with it.");
        var gameProps = Scene.Objects.Where(o => o.Gta.GameArchetype != null && o.Gta.Role == GtaRole.KitAsset).ToList();
        // Only props known to lack collision count; unknown (null) answers are left out.
        var missing = gameProps.Where(o => OwnCollision(o) == false && !HasBoxCollision(o)).ToList();
        int inSets = missing.Count(o => !string.IsNullOrWhiteSpace(o.Gta.EntitySet));
        Ui.Text($"{gameProps.Count} props, {missing.Count} without a collision of their own" + (inSets > 0 ? $" ({inSets} in an entity set)" : ""));
        // The disabled state is opened and closed on the same local count, which the button click
        // does not change, so the pair stays balanced.
        if (missing.Count == 0) ImGui.BeginDisabled();
        if (ImGui.Button($"Add {missing.Count} box collision(s)")) AddBoxCollisions(missing);
        if (missing.Count == 0) ImGui.EndDisabled();
        ImGui.BeginChild("##colist", Vec2.Zero, ImGuiChildFlags.Borders);
        // The list shows at most 400 names.
        foreach (var o in missing.Take(400)) Ui.TextDisabled(o.Name + (string.IsNullOrWhiteSpace(o.Gta.EntitySet) ? "" : "  · set " + o.Gta.EntitySet));
        ImGui.EndChild();
    }
    /// <summary>Boxes fitted on the props: one .ybn entry per room in the MLO, props of an entity set in a collision model of their own, tagged with the set, which streams with the set.</summary>
    private void AddBoxCollisions(List<SceneObject> list)
    {
        // Both counters are captured by the lambda and read for the status message after Do.
        int n = 0, inSet = 0;
        Do("Box collisions", () =>
        {
            foreach (var o in list)
            {
                // The box is fitted on the prop's own mesh and placed, turned and scaled like the
                // prop, whose entity set, room and LOD distance it takes.
                var (bmn, bmx) = o.LocalBounds();
                // Box sizes are the extents of the prop's local bounds, e.g. bounds (-1,-0.5,0) to
                // (1,0.5,2) give 2 × 1 × 2.
                var box = WelreTo.Core.Mesh.Primitives.Box(bmx.X - bmn.X, bmx.Y - bmn.Y, bmx.Z - bmn.Z);
                // Moved to the middle of the bounds in X and Y and to their lowest point in Z.
                box.Transform(System.Numerics.Matrix4x4.CreateTranslation((bmn.X + bmx.X) / 2, (bmn.Y + bmx.Y) / 2, bmn.Z));
                var col = Scene.Add(o.Name + "_col", box, o.Position, GtaObjectType.Collision);
                // The name is set explicitly so HasBoxCollision finds the box by "<name>_col".
                col.Name = o.Name + "_col"; col.Rotation = o.Rotation; col.Scale = o.Scale;
                col.Gta.LodDist = o.Gta.LodDist; col.Gta.RoomIdOverride = o.Gta.RoomIdOverride; col.Gta.EntitySet = o.Gta.EntitySet;
                n++; if (!string.IsNullOrWhiteSpace(o.Gta.EntitySet)) inSet++;
            }
        });
        renderer.Collect(Scene);
        // Boxes outside any set go in the MLO's .ybn; the rest follow their set.
        modStatus = $"{n} box collision(s) added: {n - inSet} in the MLO's .ybn, {inSet} in the collision models of their entity sets (they come and go with the set).";
    }
    private void ModTemplates()
    {
        Directory.CreateDirectory(TemplateDir);
        // Files are sorted by path so the combo order is stable between calls.
        var files = Directory.GetFiles(TemplateDir, "*.json").OrderBy(f => f).ToList();
        bool roomSel = Current?.GtaType == GtaObjectType.Room;
        Ui.TextWrapped("Save a furnished room as a template: each prop is kept against its wall (and corner) or at its share of the room. Applied to a room of another house, the pieces follow the walls; what does not fit is listed, never forced.");
        ImGui.SetNextItemWidth(200); ImGui.InputText("##tpln", ref modTplName, 40);
        ImGui.SameLine();
        if (!roomSel) ImGui.BeginDisabled();
        if (ImGui.Button("Save the selected room")) SaveRoomTemplate(Current!, modTplName);
        if (!roomSel) ImGui.EndDisabled();
        if (!roomSel) { ImGui.SameLine(); Ui.TextDisabled("select a room of the shell"); }
        ImGui.Separator();
        if (files.Count == 0) { Ui.TextDisabled("No template yet."); return; }
        var names = files.Select(f => Path.GetFileNameWithoutExtension(f)).ToArray();
        // The pick is clamped because files may have been removed since the last call.
        modTplPick = Math.Clamp(modTplPick, 0, names.Length - 1);
        ImGui.SetNextItemWidth(220); ImGui.Combo("##tplp", ref modTplPick, names, names.Length);
        ImGui.SameLine();
        if (!roomSel) ImGui.BeginDisabled();
        if (ImGui.Button("Apply to the selected room"))
        {
            // Read or parse failures are shown in the status line instead of thrown.
            try { ApplyTemplate(RoomTemplate.FromJson(File.ReadAllText(files[modTplPick])), Current!); }
            catch (Exception e) { modStatus = "Template not read: " + e.Message; }
        }
        if (!roomSel) ImGui.EndDisabled();
        // Notes left by the last apply, at most 20 shown.
        foreach (var note in modTplNotes.Take(20)) Ui.TextColored(new Vec4(1, .6f, .4f, 1), note);
    }
    private void SaveRoomTemplate(SceneObject room, string name)
    {
        var (mn, mx) = room.WorldBounds();
        var inside = Scene.Objects.Where(o => o.Gta.GameArchetype != null && o.Gta.Role == GtaRole.KitAsset && o.Mesh != null)
            .Where(o => { var (a, b) = o.WorldBounds(); var c = (a + b) / 2f; return c.X >= mn.X && c.X <= mx.X && c.Y >= mn.Y && c.Y <= mx.Y && c.Z >= mn.Z - .2f && c.Z <= mx.Z; }).ToList();
        var tpl = RoomTemplate.Capture(name, new Vec2(mx.X - mn.X, mx.Y - mn.Y), inside.Select(o =>
        {
            var (bMin, bMax) = o.Mesh!.Bounds();
            // Positions are kept relative to the room's minimum corner, and only the yaw of the
            // rotation is kept.
            return (o.Gta.GameArchetype!, new Vec3(o.Position.X - mn.X, o.Position.Y - mn.Y, o.Position.Z - mn.Z), YawOf(o.Rotation), bMin, bMax, o.Gta.EntitySet ?? "");
        }), .5f);
        // A blank name falls back to the room name; any character not a letter, digit, '-' or '_'
        // becomes '_', so "Living room!" gives "Living_room_".
        string file = string.Concat((name.Trim() == "" ? room.Name : name.Trim()).Select(ch => char.IsLetterOrDigit(ch) || ch is '-' or '_' ? ch : '_'));
        File.WriteAllText(Path.Combine(TemplateDir, file + ".json"), tpl.ToJson());
        // Items with Wall ≥ 0 are counted as against a wall, and those with Corner ≠ 0 as in a
        // corner.
        modStatus = $"Template '{file}' saved: {tpl.Items.Count} props ({tpl.Items.Count(i => i.Wall >= 0)} against a wall, {tpl.Items.Count(i => i.Corner != 0)} in a corner).";
    }
    private void ModCheck()
    {
        if (ImGui.Button("Check the house")) RunModularCheck();
        Theme.Tip("Props out of their room or through a wall, doors blocked, props without collision, entity sets declared but empty.");
        if (modReport is null) return;
        Ui.TextDisabled(string.Join(" ", modReport.Info));
        ImGui.BeginChild("##mrep", Vec2.Zero, ImGuiChildFlags.Borders);
        if (modReport.Errors.Count == 0 && modReport.Warnings.Count == 0) Ui.Text("Nothing to fix.");
        foreach (var e in modReport.Errors) Ui.TextColored(new Vec4(1, .42f, .38f, 1), e);
        foreach (var w in modReport.Warnings) Ui.TextColored(new Vec4(.95f, .75f, .35f, 1), w);
        ImGui.EndChild();
    }
    private void RunModularCheck()
    {
        var props = Scene.Objects.Where(o => o.Gta.GameArchetype != null && o.Gta.Role == GtaRole.KitAsset && o.Mesh != null).ToList();
        var declared = (Scene.Gta.DeclaredEntitySets ?? "").Split(',').Select(x => x.Trim()).Where(x => x != "");
        // Each prop goes in with its placement, its own-collision answer (possibly null) and
        // whether a box collision exists.
        modReport = ModularReport.Run(props.Select(o => (Placed(o), OwnCollision(o), HasBoxCollision(o))).ToList(), ShellRooms(), ShellDoors(), declared);
        // Added unless a room named with "limbo" exists or the ShellInLimbo flag is on.
        if (!Scene.Objects.Any(o => o.GtaType == GtaObjectType.Room && o.Name.Contains("limbo", StringComparison.OrdinalIgnoreCase)) && !Scene.Gta.ShellInLimbo)
            modReport.Errors.Add("The shell is not in the limbo room (GTA panel: Shell in limbo).");
        modStatus = modReport.Ok ? $"Check: no error, {modReport.Warnings.Count} warning(s)." : $"Check: {modReport.Errors.Count} error(s), {modReport.Warnings.Count} warning(s).";
    }
    public string ModularUseInterior(string name)
    {
        // Only sets the source and resets the items key and tab; the returned text is a message,
        // not a result.
        modSource = name ?? "";
        modItemsKey = null;
        modTab = 0;
        return "reading " + name;
    }
    /// <summary>
    /// Busy while the items or collision task is still running or a load is pending.
    /// </summary>
    public bool ModularBusy => modItemsTask is { IsCompleted: false } || modLoad != null || modColTask is { IsCompleted: false };
    public int ModularItemCount => modItems.Count;
    public string ModularImportLayout()
    {
        if (modInterior is null) return "no interior read";
        ImportVanillaLayout(modInterior);
        return modStatus;
    }
    public string ModularFitRoom(string vanillaRoom, string targetRoom)
    {
        if (modInterior is null) return "no interior read";
        int idx = modInterior.Rooms.FindIndex(r => r.Item1 == vanillaRoom);
        var target = Scene.Objects.FirstOrDefault(o => o.GtaType == GtaObjectType.Room && o.Name == targetRoom);
        // Index 0 is refused as well as a missing name, so the first room of the interior is never
        // copied.
        if (idx < 1 || target is null) return "room not found";
        CopyVanillaRoom(modInterior, idx, target);
        return modStatus;
    }
    public ModularReport ModularCheckNow()
    {
        RunModularCheck();
        // RunModularCheck has just assigned the report, so it is not null here.
        return modReport!;
    }
    public string ModularStatus => modStatus;
    private void OpenNodeEditor(PaintLayer l)
    {
        // A starter graph is created on first open; Changed is called and the node selection reset
        // before the layer is refreshed.
        l.Graph ??= NodeGraph.Starter();
        l.Graph.Changed();
        nodeLayerId = l.Id;
        nodeOpen = true;
        nodeSel = -1;
        Current?.Paint?.Cur?.Refresh(false);
    }
}
