/*
 * Draws the editor's collision and per-object export panels with immediate-mode ImGui, rebuilt
 * every frame. Widgets show the values of one representative object (Current, else the first
 * selected) and, when changed, write the new value to every object in the list they were given.
 * HubObject picks sections by the object's GtaType and reuses CollisionProps and
 * CollisionMaterialCombo, which HubCollision also calls. MakeCollision adds new Collision objects
 * inside a named Do action. SetSig turns a selection set into an order-independent number.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Text.Json;
using ImGuiNET;
using WelreTo.Core.Addons;
using WelreTo.Core.Gta;
using WelreTo.Core.Gta.Export;
using WelreTo.Core.Gta.Game;
using WelreTo.Core.Mesh;
using WelreTo.Core.Scenes;
using WelreTo.UI;

namespace WelreTo.Editor;

public sealed partial class EditorApp : IAddonHost
{
    /// <summary>Collision settings of the given objects: presets, material, RoomID and flags.</summary>
    void CollisionProps(List<SceneObject> objs, SceneObject o)
    {
        var lw = 110f;
        Ui.TextDisabled("Quick setup");
        // Four preset buttons share a row with three 2-pixel gaps, hence the 6 subtracted: with
        // 406 px available each button is 100 px wide.
        var pw = (ImGui.GetContentRegionAvail().X - 6) / 4;
        for (var p = 0; p < CollisionFlags.Presets.Length; p++)
        {
            var (label, mat, flags, tip) = CollisionFlags.Presets[p];
            // Every preset except the first of each group of four stays on the previous row,
            // giving rows of four.
            if (p % 4 != 0) ImGui.SameLine(0, 2);
            if (ImGui.Button(label, new Vector2(pw, 0))) Do("Collision: " + label, () =>
            {
                foreach (var m in objs)
                {
                    m.Gta.CollisionMaterial = CollisionMaterials.IndexOf(mat);
                    m.Gta.CollisionFlags = flags;
                    // A preset writes explicit flags, so auto mode is switched off; otherwise the
                    // resolved automatic set would replace the preset's flags.
                    m.Gta.CollisionFlagsAuto = false;
                }
            });
            Theme.Tip(tip);
        }
        ImGui.Spacing();

        // Local helper that puts a label at the left and starts the next widget at lw, filling the
        // rest of the row.
        void L(string n) { ImGui.AlignTextToFramePadding(); Ui.Text(n); ImGui.SameLine(lw); ImGui.SetNextItemWidth(-1); }

        L("Material"); CollisionMaterialCombo(objs, o);

        L("RoomID");
        // A negative RoomIdOverride means automatic; any value from zero up is a forced RoomID.
        var rauto = o.Gta.RoomIdOverride < 0;
        if (ImGui.Checkbox("Auto##rida", ref rauto))
            foreach (var m in objs) m.Gta.RoomIdOverride = rauto ? -1 : 1;
        Theme.Tip("Auto: the room the triangle is in (MLO), 0 outside. Off: forced value (the shell collision uses RoomID 1).");
        if (!rauto)
        {
            ImGui.SameLine(); ImGui.SetNextItemWidth(-1);
            // Max hides the -1 auto marker while manual, and the clamp on write keeps stored
            // values in 0 to 31 whatever the drag widget returns.
            var rid = Math.Max(0, o.Gta.RoomIdOverride);
            if (ImGui.DragInt("##rid", ref rid, 0.1f, 0, 31))
                foreach (var m in objs) m.Gta.RoomIdOverride = Math.Clamp(rid, 0, 31);
        }

        L("Flags");
        var fauto = o.Gta.CollisionFlagsAuto;
        // The new mode comes from o's state, so a mixed selection ends up all in the same mode,
        // the opposite of o's.
        if (Theme.Toggle(fauto ? "AUTO" : "Manual", fauto, new Vector2(-1, 0)))
            foreach (var m in objs)
            {
                // going manual starts from the resolved set, so you edit what you see
                if (m.Gta.CollisionFlagsAuto) m.Gta.CollisionFlags = CollisionFlags.Auto(m);
                m.Gta.CollisionFlagsAuto = !fauto;
            }
        Theme.Tip("Auto: from the name, the material and the shape (stairs, glass, water, foliage...). Click to set them by hand.");

        // Only o's effective flags are listed; other selected objects may resolve differently.
        var cur = CollisionFlags.Resolve(o);
        Ui.TextWrapped(cur == 0 ? "No flag (normal surface)"
            : string.Join(", ", CollisionFlags.All.Where(f => (cur & f.Item1) != 0).Select(f => f.Item3)));

        // Per-flag editing is offered only in manual mode, since auto mode ignores the stored
        // bits.
        if (!fauto && ImGui.TreeNode("Edit the flags"))
        {
            foreach (var (bit, _, lab) in CollisionFlags.All)
            {
                var on = (o.Gta.CollisionFlags & bit) != 0;
                if (ImGui.Checkbox(lab + "##cf" + bit, ref on))
                    foreach (var m in objs)
                        m.Gta.CollisionFlags = on ? m.Gta.CollisionFlags | bit : m.Gta.CollisionFlags & ~bit;
            }
            ImGui.TreePop();
        }
    }

    /// <summary>Material combo: the common materials, then the full list.</summary>
    void CollisionMaterialCombo(List<SceneObject> objs, SceneObject o)
    {
        // The preview text is o's material name; Common entries are matched against it by key.
        var name = CollisionMaterials.NameOf(o.Gta.CollisionMaterial);
        if (ImGui.BeginCombo("##cmat", name, ImGuiComboFlags.HeightLarge))
        {
            Ui.TextDisabled("Common");
            foreach (var (gn, gk) in CollisionMaterials.Common)
                if (ImGui.Selectable(gn + "  (" + gk + ")", gk == name))
                    foreach (var m in objs) m.Gta.CollisionMaterial = CollisionMaterials.IndexOf(gk);
            ImGui.Separator();
            Ui.TextDisabled("All");
            // The full list is addressed by index, so the highlighted row is the one whose index
            // equals o's stored material.
            for (var k = 0; k < CollisionMaterials.Names.Length; k++)
                if (ImGui.Selectable($"{k}  {CollisionMaterials.Names[k]}", k == o.Gta.CollisionMaterial))
                    foreach (var m in objs) m.Gta.CollisionMaterial = k;
            ImGui.EndCombo();
        }
    }

    /// <summary>Everything about the interior's collision, in one place.</summary>
    void HubCollision()
    {
        var gp = Scene.Gta;
        Ui.TextWrapped("Automatic: the export builds collision from the shell (MLO, RoomID = the room of each triangle) and the exterior, with each object's material. Collision objects are added on top.");
        // Only the flag on Scene.Gta is toggled here; the collision itself is built at export.
        ImGui.Checkbox("Automatic collision", ref gp.AutoCollision);
        ImGui.Separator();

        Ui.TextDisabled("Manual");
        // Half-width buttons for the two type switches on one row, with a 4-pixel gap.
        var pw = (ImGui.GetContentRegionAvail().X - 4) / 2;
        // false copies mesh shapes; the box variant below passes true.
        if (ImGui.Button("Copy selection as collision", new Vector2(-1, 0))) MakeCollision(false);
        Theme.Tip("Duplicates the selected meshes as Collision objects (same place, same shape).");
        if (ImGui.Button("Box collision from selection", new Vector2(-1, 0))) MakeCollision(true);
        if (ImGui.Button("Selected -> Collision", new Vector2(pw, 0))) SetGtaType(GtaObjectType.Collision);
        ImGui.SameLine();
        if (ImGui.Button("Selected -> Drawable", new Vector2(-1, 0))) SetGtaType(GtaObjectType.Mesh);

        var selList = SelObjects().ToList();
        if (selList.Count > 0)
        {
            ImGui.Spacing();
            Ui.Text("Material of the selection");
            ImGui.SetNextItemWidth(-1);
            // The combo shows the material of Current, or of the first selected object when
            // nothing is current, and writes to the whole selection.
            CollisionMaterialCombo(selList, Current ?? selList[0]);
            var pw3 = (ImGui.GetContentRegionAvail().X - 8) / 3;
            var n2 = 0;
            // The first nine common materials as buttons in rows of three; n2 counts the buttons
            // so every third one starts a new row.
            foreach (var (gn, gk) in CollisionMaterials.Common.Take(9))
            {
                if (n2++ % 3 != 0) ImGui.SameLine();
                if (ImGui.Button(gn, new Vector2(pw3, 0)))
                    foreach (var m in selList) m.Gta.CollisionMaterial = CollisionMaterials.IndexOf(gk);
            }
        }

        // Counted over the whole scene, not the selection.
        var ncol = Scene.Objects.Count(o => o.GtaType == GtaObjectType.Collision);
        ImGui.Spacing();
        Ui.TextDisabled(ncol == 0 ? "No Collision object: the automatic collision is used alone."
            : $"{ncol} Collision object(s), added to the automatic collision. Mark shell parts 'No auto collision' to replace them.");
    }

    void MakeCollision(bool box)
    {
        // Objects already of Collision type are skipped so collision is never made from collision.
        var from = SelObjects().Where(o => o.GtaType != GtaObjectType.Collision).ToList();
        // With nothing usable selected only a status message is set and Do is not called.
        if (from.Count == 0) { SetStatus("Select the objects to make collision from."); return; }
        Do(box ? "Box Collision" : "Copy as Collision", () =>
        {
            foreach (var o in from)
            {
                PolyMesh m;
                Vector3 pos;
                if (box)
                {
                    // The box takes the world-space bounds: bounds (0,0,0) to (2,4,3) give a 2 by
                    // 4 by 3 box placed at (1,2,0), centred in X and Y and sitting on the bounds'
                    // bottom in Z.
                    var (lo, hi) = o.WorldBounds();
                    m = Primitives.Box(hi.X - lo.X, hi.Y - lo.Y, hi.Z - lo.Z, 1, 1, 1, 0);
                    pos = new Vector3((lo.X + hi.X) / 2, (lo.Y + hi.Y) / 2, lo.Z);
                }
                else { m = o.Mesh.Clone(); m.Transform(o.World); pos = Vector3.Zero; }
                var c = Scene.Add(o.Name + "_col", m, pos, GtaObjectType.Collision);
                // The new object inherits the source's collision material, and the orange wire
                // colour sets it apart in the viewport.
                c.Gta.CollisionMaterial = o.Gta.CollisionMaterial;
                c.WireColour = new Vector3(1f, 0.55f, 0.15f);
            }
        });
        SetStatus($"{from.Count} collision object(s) created.");
    }
    private void HubObject()
    {
        var sel = SelObjects().ToList();
        // With an empty selection only a hint is shown and no widget is drawn.
        if (sel.Count == 0) { Ui.TextWrapped("Select one or more objects. Changes apply to every selected object."); return; }
        // Values are read from p, while every edit below is applied to all of sel.
        var p = Current ?? sel[0];
        Ui.Text(sel.Count == 1 ? p.Name : $"{sel.Count} objects (showing {p.Name})");

        // The button only appears for Collision and collision group objects and switches the hub
        // to the collision page.
        if ((p.GtaType == GtaObjectType.Collision || p.GtaType == GtaObjectType.Colgroup) && ImGui.Button("Collision settings (material, RoomID, flags)", new Vector2(-1, 0)))
            hubPage = EditorApp.HubPage.Collision;

        var layout = HubLayout();
        if (p.GtaType == GtaObjectType.Mesh)
            Ui.TextDisabled("Exports as: " + GtaExporter.ResolveRole(p, layout, Scene.Gta.PortalMaxGap, Scene));

        var lw = 120f;
        void L(string n) { ImGui.AlignTextToFramePadding(); Ui.Text(n); ImGui.SameLine(lw); ImGui.SetNextItemWidth(-1); }

        L("GTA type");
        var t = (int)p.GtaType;
        // The selected index is cast straight to GtaObjectType, so the seven labels follow the
        // enum's numeric order.
        if (ImGui.Combo("##gtatype", ref t, new[] { "Game mesh", "Collision", "MLO Room", "Portal", "Drawable (GIMS node)", "Light", "Collision group (Drawable Col)" }, 7))
        {
            foreach (var o in sel)
            {
                o.GtaType = (GtaObjectType)t;
                // A light needs a GtaLight, created only when none exists so earlier settings
                // survive a type round trip.
                if (o.GtaType == GtaObjectType.Light) o.Gta.Light ??= new GtaLight();
            }
            // A type change marks the scene dirty and clears hubLayout, as room and portal flag
            // edits also do.
            Dirty = true; hubLayout = null;
        }

        // Lights get only their own section; nothing below is drawn for them.
        if (p.GtaType == GtaObjectType.Light) { LightProps(sel); return; }
        if (p.GtaType == GtaObjectType.Colgroup)
        {
            // all the collision meshes nested in the selection
            var cols = sel.SelectMany(Scene.Descendants).Where(c => c.GtaType == GtaObjectType.Collision).Distinct().ToList();
            Ui.TextDisabled($"Holds {cols.Count} collision mesh(es). Settings below apply to all of them.");
            // With no nested collision meshes nothing is editable; otherwise the first one
            // supplies the displayed values.
            if (cols.Count > 0) CollisionProps(cols, cols[0]);
            return;
        }
        if (p.GtaType == GtaObjectType.Drawable)
        {
            // a GIMS Drawable: one .ydr, its meshes with LOD levels, the collision meshes as the collider
            L("Role");
            var r0 = (int)p.Gta.Role;
            // The index is cast to GtaRole, so the six labels must follow that enum's order.
            if (ImGui.Combo("##rolem", ref r0, new[] { "Auto (own model)", "Shell (joined)", "Prop", "Door", "Exterior (joined)", "Do not export" }, 6))
            { foreach (var o in sel) o.Gta.Role = (GtaRole)r0; Dirty = true; }
            var fg = p.Gta.Fragment;
            if (ImGui.Checkbox("Fragment (.yft): physical, can be pushed", ref fg))
            { foreach (var o in sel) o.Gta.Fragment = fg; Dirty = true; }
            Ui.TextDisabled("One Drawable = one model: its game meshes are joined, its collision and lights go inside.");
            LodProps(sel, p);
        }
        if (p.GtaType == GtaObjectType.Mesh)
        {
            L("Role");
            var r = (int)p.Gta.Role;
            if (ImGui.Combo("##role", ref r, new[] { "Auto", "Shell (joined)", "Prop", "Door", "Exterior (joined)", "Do not export" }, 6))
            {
                foreach (var o in sel) o.Gta.Role = (GtaRole)r;
                Dirty = true;
            }
            Theme.Tip("Auto: inside a room = prop (or shell for floors and ceilings), between rooms = shell, outside = exterior.");
            L("Model name"); var mn = p.Gta.ModelName ?? "";
            // The hint shows the lowercase object name used when the field is empty; input is
            // capped at 63 characters.
            if (ImGui.InputTextWithHint("##model", p.Name.ToLowerInvariant(), ref mn, 63))
            { foreach (var o in sel) o.Gta.ModelName = mn; Dirty = true; }
            Theme.Tip("Props sharing a model name become one .ydr placed several times.");
            L("LOD distance"); var ld = p.Gta.LodDist;
            // Values of zero or less display as auto; dragging stays between 0 and 3000.
            if (ImGui.DragFloat("##lod", ref ld, 1, 0, 3000, ld <= 0 ? "auto" : "%.0f m"))
                foreach (var o in sel) o.Gta.LodDist = ld;
            L("Entity flags"); var ef = (int)p.Gta.EntityFlags;
            // Step 0 removes the +/- buttons, and negative input is stored as 0 before the cast to
            // uint.
            if (ImGui.InputInt("##eflags", ref ef, 0))
                foreach (var o in sel) o.Gta.EntityFlags = (uint)Math.Max(0, ef);
            Theme.Tip("0 = automatic (props 1572872, shell 0). Animated props (YCD) use 1572872.");

            L("Prop collision"); var pc = (int)p.Gta.PropCollision;
            if (ImGui.Combo("##pcol", ref pc, new[] { "None", "Box", "Mesh" }, 3))
                foreach (var o in sel) o.Gta.PropCollision = (GtaPropCollision)pc;
            var fr = p.Gta.Fragment;
            if (ImGui.Checkbox("Fragment (.yft): physical, can be pushed##2", ref fr))
            {
                foreach (var o in sel)
                {
                    o.Gta.Fragment = fr;
                    // Turning fragment on promotes an Auto role to Prop; explicit roles are kept,
                    // and turning it off does not undo the promotion.
                    if (fr && o.Gta.Role == GtaRole.Auto) o.Gta.Role = GtaRole.Prop;
                }
                Dirty = true;
            }
            Theme.Tip("Exports a .yft like Sollumz: one bone, physics with the prop collision (a box when none) and the mass. Set Role to Prop.");
            // Mass is shown only while p is a fragment, but edits reach every selected object.
            if (p.Gta.Fragment)
            {
                L("Mass"); var fm = p.Gta.FragMass;
                if (ImGui.DragFloat("##fragmass", ref fm, 0.5f, 0.1f, 20000f, "%.1f kg"))
                    foreach (var o in sel) o.Gta.FragMass = fm;
            }
            var par = Scene.Parent(p);
            // A mesh directly under a Drawable picks its LOD level within that Drawable; any other
            // mesh gets the general LOD settings.
            if (par?.GtaType == GtaObjectType.Drawable)
            {
                L("LOD level"); var ll = p.Gta.LodLevel;
                if (ImGui.Combo("##lodlv", ref ll, new[] { "High", "Medium", "Low", "Very low" }, 4))
                { foreach (var o in sel) o.Gta.LodLevel = ll; Dirty = true; }
                Theme.Tip("GIMS: meshes under a Drawable tagged Medium / Low / Very low become its LODs.");
            }
            else
                LodProps(sel, p);
            L("Animation");
            // The button label names the current UV animation kind, with None also shown when no
            // animation object exists.
            if (ImGui.Button((p.Gta.Anim == null || p.Gta.Anim.Kind == UvAnimKind.None ? "None" :
                    p.Gta.Anim.Kind == UvAnimKind.Scroll ? "UV scroll" : "Spritesheet") + "  (edit...)##goanim",
                new Vector2(-1, 0)))
                hubPage = EditorApp.HubPage.Anim;
        }
        if (p.GtaType == GtaObjectType.Room)
        {
            L("Timecycle");
            var tc0 = p.Gta.RoomTimecycle ?? "";
            if (ImGui.InputText("##rtc", ref tc0, 64))
                foreach (var o in sel) o.Gta.RoomTimecycle = tc0;
            if (ImGui.BeginCombo("##rtcpick", "pick a timecycle...", ImGuiComboFlags.None))
            {
                foreach (var tc in Timecycles)
                    if (ImGui.Selectable(tc.Length == 0 ? "(none)" : tc))
                        foreach (var o in sel) o.Gta.RoomTimecycle = tc;
                ImGui.EndCombo();
            }
            if (ImGui.TreeNode("Room flags"))
            {
                var v = p.Gta.RoomFlags;
                // FlagBoxes returns true only when a box changed, so the selection is written and
                // the layout cleared just on edits.
                if (FlagBoxes(ref v, RoomFlagNames))
                { foreach (var o in sel) o.Gta.RoomFlags = v; Dirty = true; hubLayout = null; }
                ImGui.TreePop();
            }
        }
        if (p.GtaType == GtaObjectType.Portal && ImGui.TreeNode("Portal flags"))
        {
            var v = p.Gta.PortalFlags;
            if (FlagBoxes(ref v, PortalFlagNames))
            { foreach (var o in sel) o.Gta.PortalFlags = v; Dirty = true; hubLayout = null; }
            ImGui.TreePop();
        }

        var exported = (p.GtaType == GtaObjectType.Mesh || p.GtaType == GtaObjectType.Drawable)
            && p.Gta.Role is GtaRole.Auto or GtaRole.Prop or GtaRole.Door;
        if (exported)
        {
            L("Entity set"); var es = p.Gta.EntitySet ?? "";
            if (ImGui.InputTextWithHint("##eset", "none (always there)", ref es, 63))
            { foreach (var o in sel) o.Gta.EntitySet = es; Dirty = true; }
            Theme.Tip("MLO entity set: props in a set can be switched on / off by scripts (ActivateInteriorEntitySet). Default sets are in Export options.");
        }
        // Collision objects show the full collision panel and stop here.
        if (p.GtaType == GtaObjectType.Collision) { CollisionProps(sel, p); return; }

        if (p.GtaType is GtaObjectType.Mesh or GtaObjectType.Room)
        {
        L("Collision mat."); CollisionMaterialCombo(sel, p);
        }
        if (p.GtaType is GtaObjectType.Mesh or GtaObjectType.Room)
        {
        // Marking a mesh or room with this removes it from the automatic collision, as the
        // HubCollision text suggests for shell parts replaced by Collision objects.
        var ac = p.Gta.NoAutoCollision;
        if (ImGui.Checkbox("No auto collision (decor, glass, curtains)", ref ac))
            foreach (var o in sel) o.Gta.NoAutoCollision = ac;
        }
    }

    void HubChecks()
    {
        // The list shows checkResults from the last RunGtaChecks call; it is refreshed only on
        // that click.
        if (ImGui.Button("Run checks again", new Vector2(-1, 0))) RunGtaChecks();
        foreach (var c in checkResults)
        {
            ImGui.PushTextWrapPos();
            Ui.Text(c);
            ImGui.PopTextWrapPos();
        }
    }

    // cheap signatures for detecting selection changes without per-frame allocation
    static long SetSig(HashSet<int> s) { long h = s.Count * -7046029254386353131L; ulong x = 0; foreach (var v in s) x += ((ulong)v * 2654435761UL) ^ ((ulong)v * 2246822519UL << 17); return h ^ (long)x; }
    /// <summary>
    /// Same scheme for edges: both endpoints A and B are mixed per edge, the mixes are summed so
    /// set iteration order does not matter, and the count-scaled seed makes sets of different size
    /// differ.
    /// </summary>
    static long SetSig(HashSet<EdgeKey> s) { long h = s.Count * -7046029254386353131L; ulong x = 0; foreach (var v in s) x += ((ulong)v.A * 2654435761UL) ^ ((ulong)v.B * 2246822519UL << 13); return h ^ (long)x; }
}
