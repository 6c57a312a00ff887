/*
 * Draws the GTA panels of the editor: the export report, the MLO hub with its room and portal
 * lists, the room overlay in the viewport, the LOD settings and the light helpers. HubLayout
 * builds the room/portal layout from Scene and caches it in hubLayout for half a second. HubMlo
 * and HubOverlay both read that cache. Edits that change rooms, such as SetGtaType or a timecycle
 * pick, set hubLayout to null so the next frame rebuilds it. In the layout, room index 0 is the
 * outside ("limbo") entry and real rooms start at index 1.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using ImGuiNET;
using WelreTo.Core.Mesh;
using WelreTo.Core.Scenes;
using WelreTo.UI;
using Export = WelreTo.Core.Gta.Export;

namespace WelreTo.Editor;

sealed partial class EditorApp
{
    /// <summary>
    /// Shows one export result: a green summary or a red failure line, then errors, wrapped
    /// warnings, wrapped info lines, a collapsible file list and a button that opens the resource
    /// folder.
    /// </summary>
    void ReportView(Export.ExportReport r)
    {
        ImGui.Spacing();
        Ui.TextColored(r.Ok ? new Vector4(0.45f, 0.85f, 0.45f, 1f) : new Vector4(1f, 0.4f, 0.35f, 1f),
            r.Ok ? $"Done: {r.Models} model(s), {r.Entities} entities, {r.CollisionTriangles:N0} collision triangles." : "Export failed.");
        foreach (string e in r.Errors)
            Ui.TextColored(new Vector4(1f, 0.45f, 0.4f, 1f), "x " + e);
        foreach (string w in r.Warnings)
        {
            // With no argument, the wrap position is the right edge of the window, so long
            // warnings break instead of running off the panel.
            ImGui.PushTextWrapPos();
            Ui.TextColored(new Vector4(1f, 0.8f, 0.35f, 1f), "! " + w);
            ImGui.PopTextWrapPos();
        }
        foreach (string f in r.Info)
        {
            ImGui.PushTextWrapPos();
            Ui.TextDisabled(f);
            ImGui.PopTextWrapPos();
        }
        // The "###files" suffix makes the tree node's ID ignore the visible count, so the node
        // keeps its open state when the number of files changes.
        if (r.Files.Count > 0 && ImGui.TreeNode($"{r.Files.Count} files###files"))
        {
            foreach (string f in r.Files) Ui.TextDisabled(f);
            ImGui.TreePop();
        }
        // The button only appears when the folder exists on disk. Any failure to start explorer is
        // swallowed, so the panel keeps drawing.
        if (r.ResourceFolder != null && System.IO.Directory.Exists(r.ResourceFolder) && ImGui.Button("Open the resource folder", new Vector2(-1, 0)))
            try { System.Diagnostics.Process.Start("explorer.exe", r.ResourceFolder); }
            catch { }
    }

    /// <summary>
    /// Returns the cached layout and rebuilds it when it was cleared or is older than 0.5 seconds
    /// of ImGui time. This limits rebuilds to about two per second rather than one per frame.
    /// </summary>
    Export.MloLayout? HubLayout()
    {
        if (hubLayout == null || ImGui.GetTime() - hubLayoutTime > 0.5)
        {
            // If Build throws, the cache becomes null, and callers treat null the same as a scene
            // with no rooms.
            try { hubLayout = Export.MloLayout.Build(Scene, Scene.Gta); }
            catch { hubLayout = null; }
            // The timestamp is updated even after a failed build, so a broken scene is retried no
            // sooner than half a second later.
            hubLayoutTime = ImGui.GetTime();
        }
        return hubLayout;
    }

    void HubMlo()
    {
        var layout = HubLayout();
        // Each of the two buttons on a row gets half the free width, minus a 4 px gap.
        float half = (ImGui.GetContentRegionAvail().X - 4) / 2;
        if (ImGui.Button("Add room at cursor", new Vector2(half, 0))) AddPrimitive(CreateKind.Room);
        ImGui.SameLine();
        if (ImGui.Button("Selected -> Room", new Vector2(-1, 0))) SetGtaType(GtaObjectType.MloRoom);
        if (ImGui.Button("Cut an opening in a room wall (door, window, arch, gothic, round)", new Vector2(-1, 0))) StartOpeningTool();
        Theme.Tip("Select the room, click, drag on its wall, pick Rect / Arch / Gothic / Round in the panel, Enter. The portal is found from the opening.");
        Theme.Tip("Rooms are closed boxes with normals facing inward. Cut the doorways in the walls: portals are found from those openings.");
        if (ImGui.Button("Selected -> Portal", new Vector2(half, 0))) SetGtaType(GtaObjectType.MloPortal);
        Theme.Tip("A flat object standing in a doorway (between two rooms, or a room and the outside).");
        ImGui.SameLine();
        ImGui.Checkbox("Show in viewport", ref showRoomsInViewport);
        // A count of 1 or less means only the outside entry exists, so there is no real room to
        // list.
        if (layout == null || layout.Rooms.Count <= 1)
        {
            ImGui.Spacing();
            Ui.TextWrapped("No room yet. Add a room box (or turn your room meshes into rooms), leave a small gap between rooms and cut a doorway in both walls: Landenor finds the portals by itself.");
            return;
        }
        ImGui.Spacing();
        // Subtracts one so the outside entry is not counted as a room.
        Ui.TextColored(HubAccent, $"{layout.Rooms.Count - 1} room(s), {layout.Portals.Count} portal(s), {layout.ExitPortals} to the outside");
        foreach (string w in layout.Warnings)
        {
            ImGui.PushTextWrapPos();
            Ui.TextColored(new Vector4(1f, 0.8f, 0.35f, 1f), "! " + w);
            ImGui.PopTextWrapPos();
        }
        if (Ui.Header("Rooms", ImGuiTreeNodeFlags.DefaultOpen) && ImGui.BeginTable("rooms", 3, ImGuiTableFlags.RowBg | ImGuiTableFlags.BordersInnerV))
        {
            ImGui.TableSetupColumn("#", ImGuiTableColumnFlags.WidthFixed, 22);
            ImGui.TableSetupColumn("Room");
            ImGui.TableSetupColumn("Timecycle", ImGuiTableColumnFlags.WidthFixed, 150);
            ImGui.TableHeadersRow();
            for (int i = 0; i < layout.Rooms.Count; i++)
            {
                Export.MloRoom r = layout.Rooms[i];
                // Pushing the row index keeps the repeated "##tc" combo ID unique on each row.
                ImGui.PushID(i);
                ImGui.TableNextRow();
                ImGui.TableNextColumn();
                Ui.TextDisabled(i.ToString());
                ImGui.TableNextColumn();
                // A room without a Source object is the outside entry. It cannot be selected and
                // has no timecycle combo.
                if (r.Source != null)
                {
                    // Clicking a room name replaces the whole selection with that room's object
                    // and makes it the active one.
                    if (ImGui.Selectable(r.Name, Selected.Contains(r.Source.Id)))
                    {
                        Selected.Clear();
                        Selected.Add(r.Source.Id);
                        ActiveId = r.Source.Id;
                        SelectionChanged();
                    }
                }
                else
                {
                    Ui.TextDisabled("limbo (outside)");
                }

                ImGui.TableNextColumn();
                if (r.Source != null)
                {
                    ImGui.SetNextItemWidth(-1);
                    // A null timecycle is treated as the empty string, which is listed as
                    // "(none)".
                    string cur = r.Source.Gta.RoomTimecycle ?? "";
                    if (ImGui.BeginCombo("##tc", cur.Length == 0 ? "(none)" : cur))
                    {
                        foreach (string tc in Timecycles)
                            if (ImGui.Selectable(tc.Length == 0 ? "(none)" : tc, tc == cur))
                            {
                                r.Source.Gta.RoomTimecycle = tc;
                                Dirty = true;
                                // Clearing the cache makes the next HubLayout call rebuild the
                                // layout with the new timecycle.
                                hubLayout = null;
                            }
                        ImGui.EndCombo();
                    }
                }

                ImGui.PopID();
            }
            ImGui.EndTable();
        }
        if (Ui.Header("Portals", ImGuiTreeNodeFlags.DefaultOpen))
        {
            foreach (Export.MloPortal p in layout.Portals)
            {
                string a = layout.Rooms[p.RoomFrom].Name;
                // RoomTo 0 points at the outside entry, so it is labelled "outside" instead of by
                // name.
                string b = p.RoomTo == 0 ? "outside" : layout.Rooms[p.RoomTo].Name;
                // Width is the distance from corner 0 to corner 3, and height is the distance from
                // corner 0 to corner 1. For example, corners (0,0,0), (0,0,2.5), (1.2,0,2.5) and
                // (1.2,0,0) display as "1.20 x 2.50 m".
                float w = (p.Corners[0] - p.Corners[3]).Length(), h = (p.Corners[1] - p.Corners[0]).Length();
                Ui.Text(a + " -> " + b);
                ImGui.SameLine();
                Ui.TextDisabled($"{w:0.00} x {h:0.00} m  {p.Origin}");
            }
            if (layout.Portals.Count == 0) Ui.TextDisabled("No portal found.");
        }
        Ui.TextDisabled(Scene.Gta.ShellInLimbo ? "Shell attached to limbo (Export > Options)." : "Shell attached to its room.");
    }

    void SetGtaType(GtaObjectType t)
    {
        // The selection is copied into a list before Do runs, so the action works on a fixed set
        // of objects.
        var objs = SelObjects().ToList();
        if (objs.Count == 0)
        {
            SetStatus("Select objects first.");
            return;
        }
        Do("Set GTA Type", () =>
        {
            foreach (SceneObject o in objs)
            {
                o.GtaType = t;
                o.Touch();
            }
        });
        // The change of type can add or remove rooms and portals, so the cached layout is dropped.
        hubLayout = null;
    }

    /// <summary>outlines each room and draws its portals (exits to the outside in their own colour)</summary>
    void HubOverlay(ImDrawListPtr dl, Viewport vp)
    {
        // Draws only while the hub is open, the "Show in viewport" box is ticked and the Mlo or
        // Export page is showing.
        if (!HubOpen || !showRoomsInViewport || (hubPage != HubPage.Mlo && hubPage != HubPage.Export)) return;
        var layout = HubLayout();
        if (layout == null || layout.Rooms.Count <= 1) return;
        // The colours are packed ImGui uints with alpha in the high byte.
        uint col = 0x9900D8FF;
        uint port = 0xFF40D2FF;
        uint exit = 0xFF40A0FF;
        // Starts at 1 so the outside entry gets no box.
        for (int ri = 1; ri < layout.Rooms.Count; ri++)
        {
            Export.MloRoom r = layout.Rooms[ri];
            var c = new Vector3[8];
            for (int i = 0; i < 8; i++)
                c[i] = new(((i & 1) != 0 ? r.Max.X : r.Min.X), ((i & 2) != 0 ? r.Max.Y : r.Min.Y), ((i & 4) != 0 ? r.Max.Z : r.Min.Z));
            // Each pair joins two corners that differ in exactly one bit. The first four edges
            // form the Min.Z face, the next four the Max.Z face and the last four the vertical
            // edges.
            int[,] edges = { { 0, 1 }, { 1, 3 }, { 3, 2 }, { 2, 0 }, { 4, 5 }, { 5, 7 }, { 7, 6 }, { 6, 4 }, { 0, 4 }, { 1, 5 }, { 2, 6 }, { 3, 7 } };
            for (int e = 0; e < 12; e++)
                if (Proj(c[edges[e, 0]], out Vector2 a, vp) && Proj(c[edges[e, 1]], out Vector2 b, vp)) dl.AddLine(a, b, col);
            // Adding half the height to the box centre places the label at the middle of the top
            // face.
            if (Proj((r.Min + r.Max) * 0.5f + new Vector3(0, 0, (r.Max.Z - r.Min.Z) * 0.5f), out Vector2 lb, vp))
                dl.AddText(lb, col, $"{ri} {r.Name}");
        }
        foreach (Export.MloPortal p in layout.Portals)
        {
            var q = new Vector2[4];
            bool ok = true;
            // If any corner fails to project, the whole portal is skipped, which avoids drawing a
            // broken quad.
            for (int i = 0; i < 4; i++) ok &= Proj(p.Corners[i], out q[i], vp);
            if (!ok) continue;
            uint u = p.RoomTo == 0 ? exit : port;
            // The fill keeps the outline's RGB but replaces its alpha with 0x40, so a faint fill
            // sits under the opaque 2 px outline.
            dl.AddQuadFilled(q[0], q[1], q[2], q[3], (u & 0x00FFFFFF) | 0x40000000);
            dl.AddQuad(q[0], q[1], q[2], q[3], u, 2f);
        }
    }

    // ============================================================ lights

    void LightProps(List<SceneObject> objs)
    {
        // Only objects of Light type are passed to the light editor, even when the selection is
        // mixed.
        LightEditor(objs.Where(x => x.GtaType == GtaObjectType.Light).ToList());
        Ui.TextDisabled("Lights under a Drawable go inside its model. Free lights go on the MLO shell (inside) or the exterior model.");
    }

    void LodProps(List<SceneObject> objs, SceneObject o)
    {
        if (!Ui.Header("LODs (Medium / Low / Very low)")) return;
        // The checkbox shows the active object's value, but a change is written to every selected
        // object.
        bool auto = o.Gta.AutoLod;
        if (ImGui.Checkbox("Generate LODs at export", ref auto))
        {
            foreach (SceneObject x in objs) x.Gta.AutoLod = auto;
            Dirty = true;
        }
        Theme.Tip("Used when you did not make LOD meshes yourself. Models under 300 triangles keep one level.");
        // If the active object has no ratios yet, the defaults 50 %, 25 % and 10 % are stored on
        // it.
        float[] r = o.Gta.LodRatios ??= new[] { 0.5f, 0.25f, 0.10f };
        string[] rn = { "Medium", "Low", "Very low" };
        for (int i = 0; i < 3; i++)
        {
            // Ratios are stored as fractions and edited as percentages from 1 to 99. For example,
            // 0.25 shows as 25 %.
            float v = r[i] * 100;
            ImGui.SetNextItemWidth(-90);
            if (ImGui.SliderFloat(rn[i] + " %##lr" + i, ref v, 1, 99, "%.0f %%"))
            {
                foreach (SceneObject x in objs)
                {
                    // An object without ratios first gets its own copy of the active object's
                    // array. This way it shares no array, and its untouched levels match the
                    // active object.
                    x.Gta.LodRatios ??= (float[])r.Clone();
                    x.Gta.LodRatios[i] = v / 100;
                }
                Dirty = true;
            }
        }
        // There are four distances, one per level from High to Very low. A value of 0 or less is
        // shown as "auto".
        float[] d = o.Gta.LodDistances ??= new float[4];
        string[] dn = { "High until", "Medium until", "Low until", "Very low until" };
        for (int i = 0; i < 4; i++)
        {
            float v = d[i];
            ImGui.SetNextItemWidth(-90);
            if (ImGui.DragFloat(dn[i] + "##ld" + i, ref v, 1, 0, 5000, v <= 0 ? "auto" : "%.0f m"))
            {
                foreach (SceneObject x in objs)
                {
                    x.Gta.LodDistances ??= new float[4];
                    // Negative drag values are clamped to 0, which means "auto".
                    x.Gta.LodDistances[i] = MathF.Max(0, v);
                }
                Dirty = true;
            }
        }
        if (ImGui.Button("Make LOD meshes to edit (GIMS style)", new Vector2(-1, 0))) MakeLodMeshes(o);
        Theme.Tip("Creates hidden _med, _low and _vlow meshes under the Drawable from the current settings. Edit them freely: export uses them instead of generating.");
    }

    /// <summary>
    /// Turns each high-detail mesh into three decimated LOD children: _med, _low and _vlow.
    /// </summary>
    void MakeLodMeshes(SceneObject o)
    {
        // The target is o itself if it is a Drawable, otherwise its Drawable parent, otherwise
        // none.
        SceneObject? node = o.GtaType == GtaObjectType.Drawable ? o
            : Scene.Parent(o) is { GtaType: GtaObjectType.Drawable } p ? p : null;
        // Under a Drawable, the sources are its Mesh children at LOD level 0 that have faces.
        // Without a Drawable, o alone is the source.
        var highs = node == null
            ? new List<SceneObject> { o }
            : Scene.Children(node).Where(c => c.GtaType == GtaObjectType.Mesh && c.Gta.LodLevel == 0 && c.Mesh.Faces.Count > 0).ToList();
        if (highs.Count == 0) { SetStatus("No game mesh to make LODs from."); return; }
        // The ratios are read from the Drawable when there is one, otherwise from o.
        var info = (node ?? o).Gta;
        int made = 0;
        Do("Make LOD meshes", () =>
        {
            // With no Drawable, a new empty one is created at o's position with o's rotation,
            // folder and copied LOD arrays, and o is moved under it.
            if (node == null)
            {
                node = Scene.Add(o.Name, new PolyMesh(), o.Position, GtaObjectType.Drawable);
                node.Rotation = o.Rotation; node.Folder = o.Folder;
                node.Gta.LodRatios = (float[])info.LodRatios.Clone();
                node.Gta.LodDistances = (float[])info.LodDistances.Clone();
                Scene.SetParent(o, node);
            }
            string[] tag = { "med", "low", "vlow" };
            foreach (SceneObject h in highs)
                for (int i = 0; i < 3; i++)
                {
                    // Missing ratios fall back to the same defaults the panel uses.
                    float ratio = (info.LodRatios ?? new[] { 0.5f, 0.25f, 0.10f })[i];
                    PolyMesh low = MeshSimplify.Decimate(h.Mesh, ratio);
                    // Each LOD copies the source's transform and colour, is tagged with LodLevel 1
                    // to 3 and starts hidden.
                    SceneObject c = Scene.Add(h.Name + "_" + tag[i], low, h.Position, GtaObjectType.Model);
                    c.Rotation = h.Rotation; c.Scale = h.Scale;
                    c.Gta.LodLevel = i + 1;
                    c.Hidden = true;
                    c.WireColour = h.WireColour;
                    Scene.SetParent(c, node);
                    // Three meshes are made per source. For example, two high meshes give 6.
                    made++;
                }
        });
        SetStatus($"{made} LOD mesh(es) made (hidden). Show them in the Outliner to edit.");
    }

    /// <summary>
    /// Draws one checkbox per named bit and updates flags in place. It returns true if any box
    /// changed. For example, with flags 5, unticking bit 4 leaves 1.
    /// </summary>
    static bool FlagBoxes(ref uint flags, (uint Bit, string Label)[] names)
    {
        bool changed = false;
        foreach ((uint bit, string label) in names)
        {
            bool on = (flags & bit) != 0;
            // Adding the bit value to the ID keeps the checkboxes apart even when two labels are
            // the same.
            if (ImGui.Checkbox(label + "##f" + bit, ref on)) { flags = on ? flags | bit : flags & ~bit; changed = true; }
        }
        Ui.TextDisabled($"value {flags}");
        return changed;
    }

    /// <summary>
    /// Builds a 24-bit hour mask with bits 20 to 23 and 0 to 5 set, which is 10 hours. That is
    /// 0xF0003F, or 15728703.
    /// </summary>
    static uint NightHours()
    {
        uint m = 0;
        for (int h = 0; h < 24; h++)
            if (h >= 20 || h < 6) m |= 1u << h;
        return m;
    }

    /// <summary>places a light at the 3D cursor, under the selected Drawable (or the selection's Drawable parent) if there is one</summary>
    public void AddLight(GtaLightKind kind)
    {
        SceneObject? made = null;
        // The parent is chosen the same way as in MakeLodMeshes: the current object if it is a
        // Drawable, else its Drawable parent, else none.
        SceneObject? parent = Current?.GtaType == GtaObjectType.Drawable ? Current
            : Current is { } c && Scene.Parent(c) is { GtaType: GtaObjectType.Drawable } p ? p : null;
        Do("Add light", () =>
        {
            // A spot light is placed 2.5 units above the cursor and other kinds 2 units above it.
            made = Scene.Add(kind == GtaLightKind.Spot ? "spot_light" : "light", new PolyMesh(),
                Cursor3D + new Vector3(0, 0, kind == GtaLightKind.Spot ? 2.5f : 2f), GtaObjectType.Light);
            made.Gta.Light = new GtaLight { Kind = kind };
            made.WireColour = new Vector3(1f, 0.85f, 0.4f);
            if (parent != null) Scene.SetParent(made, parent);
        });
        Selected.Clear();
        // made is assigned inside the action passed to Do, and these lines read it after Do has
        // returned.
        Selected.Add(made!.Id);
        ActiveId = made.Id;
        SelectionChanged();
        SetStatus(parent != null ? "Light added under " + parent.Name + "." : "Light added at the 3D cursor.");
    }
}
