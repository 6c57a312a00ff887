/*
 * Draws the Material tab for the active object. It lists the material ids the object's faces use,
 * in the order the faces first use them, and keeps a chosen slot across frames through
 * materialSlot and slotMatId. From that slot the user can create, browse-swap, assign, select and
 * deselect materials by face. Each frame the slot index is worked out again: first from the
 * remembered material id, then from SyncMaterialToFaces, then clamped to the list. The resulting
 * material goes to MaterialSettings, which edits its name, shader, textures and the parameters its
 * shader preset enables.
 */
using System;
using ImGuiNET;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using WelreTo.Core.Gta;
using WelreTo.Core.Mesh;
using WelreTo.Core.Scenes;
using WelreTo.UI;

namespace WelreTo.Editor;

// Material slots of the active object, assignment to faces, and the
// material's shader, texture and parameter settings.
public sealed partial class EditorApp
{
    // Per-object material list in first-use order, cached by object id and
    // (version, mesh) so drawing it each frame stays cheap.
    private List<int> UsedMaterials(SceneObject o)
    {
        // A cache hit needs both the same Version and the very same Mesh instance, so swapping in
        // a new mesh rebuilds the list even if the version did not change. A hit returns the
        // cached list itself, which is why MaterialProps copies it before adding to it.
        if (usedMats.TryGetValue(o.Id, out var u) && u.Item1 == o.Version && ReferenceEquals(u.Item2, o.Mesh)) return u.Item3;
        var seen = new HashSet<int>(); var ids = new List<int>();
        // Faces with MatIds 3, 1, 3, 2 give [3, 1, 2]; the HashSet drops repeats while the list
        // keeps first-use order.
        foreach (var f in o.Mesh.Faces) if (seen.Add(f.MatId)) ids.Add(f.MatId);
        // Once more than 256 objects are cached, the whole cache is cleared rather than evicting
        // single entries, which keeps it bounded.
        if (usedMats.Count > 256) usedMats.Clear();
        usedMats[o.Id] = (o.Version, o.Mesh, ids);
        return ids;
    }

    private void MaterialProps()
    {
        var o = Current;
        if (o == null) { Ui.TextDisabled("No active object."); return; }
        if (MapOwnCopyGate(o, "change its materials")) return;
        ObjectHeader(o, "Material");
        // Copied so the placeholder added next never lands in the cached list.
        var ids = new List<int>(UsedMaterials(o));
        // A mesh with no faces still shows one slot, material id 0, so ids[materialSlot] further
        // down always has an element.
        if (ids.Count == 0) ids.Add(0);

        // Stay on the material last picked, if this object still uses it.
        if (slotMatId >= 0)
        {
            // The slot is found again by material id, because the index of a material shifts
            // whenever the faces' first-use order changes.
            var hi = ids.IndexOf(slotMatId);
            if (hi >= 0) materialSlot = hi;
        }
        // Saved so the code can tell whether face sync or the restore step moved the slot this
        // frame.
        var reqBefore = materialSlot;
        // When SyncMaterialToFaces yields an id that is in this object's list, that slot overrides
        // the remembered one.
        if (SyncMaterialToFaces(o) is { } cur)
        {
            var i2 = ids.IndexOf(cur); if (i2 >= 0) materialSlot = i2;
        }
        // Keeps the index inside the list after it shrinks; for example, slot 4 with two ids
        // becomes 1. The range is never empty because ids has at least one entry.
        materialSlot = Math.Clamp(materialSlot, 0, ids.Count - 1);
        // slotListObj tells "another object" from "slot clicked": the list
        // only scrolls when the selection changed.
        var scrollSlot = materialSlot != reqBefore || o.Id != slotListObj;
        // Stored only after the comparison above, so next frame's check sees this object as the
        // previous one.
        slotListObj = o.Id;

        // Slot list: scrolls, so an object with many slots never hides the
        // controls below it.
        ImGui.BeginChild("##slots", new Vector2(-NodeHead - 6, Math.Min(6, ids.Count)
            * ImGui.GetTextLineHeightWithSpacing() + 10), ImGuiChildFlags.Borders);
        for (var i = 0; i < ids.Count; i++)
        {
            var m = Scene.Material(ids[i]);
            var p = ImGui.GetCursorScreenPos();
            // The colour dot is drawn at the cursor position, and the 14 px dummy then reserves
            // that space so the label starts after the dot.
            ImGui.GetWindowDrawList().AddCircleFilled(p + new Vector2(6, 8), 5,
                ImGui.ColorConvertFloat4ToU32(new Vector4(m.ViewportColour, 1)));
            ImGui.Dummy(new Vector2(14, 0)); ImGui.SameLine();
            // The index suffix keeps ImGui ids unique when two materials share a name.
            if (ImGui.Selectable($"{m.Name}##slot{i}", materialSlot == i, ImGuiSelectableFlags.AllowDoubleClick))
            {
                materialSlot = i;
                slotMatId = m.Id;
                selectedMaterial = m.Id;
                // Double-click does nothing in Object level. With Ctrl it switches to Polygon and
                // adds this material's faces to the current selection; otherwise SelectByMaterial
                // handles it.
                if (Level != SubObject.Object && ImGui.IsMouseDoubleClicked(ImGuiMouseButton.Left))
                {
                    if (Input.Ctrl)
                    {
                        Level = SubObject.Polygon;
                        SubSel(o).Faces.UnionWith(MeshSelect.FacesByMaterial(o.Mesh, m.Id));
                    }
                    else SelectByMaterial(m.Id);
                }
            }
            if (ImGui.IsItemHovered() && Level != SubObject.Object)
                ImGui.SetTooltip("Click: pick it (Assign puts it on the selected faces) · Double-click: select its faces · Ctrl+double-click: add them");
            // Follow the selected slot only when the selection or the object
            // changed, so the list never scrolls under the cursor.
            if (scrollSlot && i == materialSlot && !ImGui.IsItemVisible())
                ImGui.SetScrollHereY(0.5f);
        }
        ImGui.EndChild();
        ImGui.SameLine();
        ImGui.BeginGroup();   // one column so the tools can't run off the panel
        if (ImGui.Button("+", new Vector2(NodeHead, NodeHead)))
        {
            // Recorded before AddMaterial, so undoing removes the new material again.
            Undo.Record("New Material", Scene);
            var create = Scene.AddMaterial("material_" + Scene.NextMaterialId, new Vector3(0.7f));
            selectedMaterial = create.Id;
            // The new material goes onto the selected faces only in edit mode; in Object level it
            // is only picked.
            if (Level != SubObject.Object) AssignMaterial(create.Id);
            SetStatus(create.Name + " created" + (Level != SubObject.Object ? " and assigned to the selected faces." : ". Assign it in Edit Mode, or pick it for the slot below."));
        }
        Theme.Tip("New material");
        if (ImGui.Button("L", new Vector2(NodeHead, NodeHead)))
            OpenLibrary(LibraryAction.Assign);
        Theme.Tip("Solrotix Materials: pick a GTA material from your texture library");
        EyedropperButton("eyedrop_tab", NodeHead);
        PasteMaterialButton("paste_tab", NodeHead);
        ImGui.EndGroup();

        // Browser: any material in the scene, not just the slot list.
        var slotMat = Scene.Material(ids[materialSlot]);
        // Written every frame, so the restore step at the top finds this material next frame.
        slotMatId = slotMat.Id;
        var items = Scene.Materials.Select(m2 => m2.Name).ToArray();
        // FindIndex returns -1 when the id is missing, and Max turns that into the first entry.
        var cur2 = Math.Max(0, Scene.Materials.FindIndex(m => m.Id == slotMat.Id));
        ImGui.SetNextItemWidth(-1);
        // Picking the slot's own material again does nothing. A different pick rewrites every face
        // carrying the slot's material to the new id, inside a DoMesh edit labelled Change
        // Material.
        if (ImGui.Combo("##browse", ref cur2, items, items.Length) && Scene.Materials[cur2].Id != slotMat.Id)
        {
            var from = slotMat.Id;
            var to = Scene.Materials[cur2].Id;
            DoMesh("Change Material", (_, mm, _) =>
            {
                foreach (var f in mm.Faces) if (f.MatId == from) f.MatId = to;
            });
        }

        if (Level != SubObject.Object)
        {
            // The three buttons split the width left after 8 px of gaps.
            var hw = (ImGui.GetContentRegionAvail().X - 8) / 3;
            if (ImGui.Button("Assign", new Vector2(hw, 0)))
            {
                var sel = SubSel(o);
                var count = sel.Faces.Count;
                // Assign needs Polygon or Element level and at least one selected face; Vertex and
                // Edge selections are refused with a hint.
                if ((Level != SubObject.Polygon && Level != SubObject.Element) || count == 0)
                    SetStatus("Select faces first (Polygon mode), then Assign.");
                else { AssignMaterial(slotMat.Id); SetStatus($"{slotMat.Name} put on {count} face(s)"); }
            }
            Theme.Tip("Puts this material on the selected faces");
            ImGui.SameLine();
            if (ImGui.Button("Select", new Vector2(hw, 0)))
            { SelectByMaterial(slotMat.Id); SetStatus($"{SubSel(o).Faces.Count} face(s) with {slotMat.Name} selected"); }
            Theme.Tip("Selects every face that has this material");
            ImGui.SameLine();
            if (ImGui.Button("Deselect", new Vector2(hw, 0)))
            {
                var sel = SubSel(o);
                var before = sel.Faces.Count;
                // The bound check skips selected indices past the end of the face list, so stale
                // indices do not throw.
                sel.Faces.RemoveWhere(f => f < o.Mesh.Faces.Count && o.Mesh.Faces[f].MatId == slotMat.Id);
                // The drop in selection size gives the number of faces removed.
                SetStatus($"{before - sel.Faces.Count} face(s) with {slotMat.Name} deselected");
            }
            Theme.Tip("Removes the faces with this material from the selection");
        }
        ImGui.Separator();
        MaterialSettings(slotMat);
    }

    private void MaterialSettings(GtaMaterial mat)
    {
        var name = mat.Name;
        ImGui.SetNextItemWidth(-1);
        if (ImGui.InputText("##mname_2", ref name, 64)) mat.Name = name;

        var presets = GtaShaders.All;
        // A shader name not found among the presets shows as the first entry.
        var si = Math.Max(0, presets.ToList().FindIndex(s => s.Name == mat.Shader));
        Ui.TextDisabled("Shader");
        ImGui.SetNextItemWidth(-1);
        // An undo step and the dirty flag only come when a different shader is chosen.
        if (ImGui.Combo("##shader", ref si, presets.Select(s => $"{s.Name}.sps  -  {s.Label}").ToArray(), presets.Count) && presets[si].Name != mat.Shader)
        {
            Undo.Record("Shader", Scene);
            mat.Shader = presets[si].Name;
            Dirty = true;
        }

        // The preset flags decide which texture slots and sliders appear; Diffuse is always shown.
        var p = mat.Preset;
        Ui.TextWrapped(p.Notes);
        if (Ui.Header("Textures", ImGuiTreeNodeFlags.DefaultOpen))
        {
            // Terrain materials show their layer slots instead of the four single texture slots.
            if (mat.IsTerrain) TerrainLayerSlots(mat);
            else
            {
                TexSlot("Diffuse", ref mat.DiffuseTexture, true);
                TexSlot("Normal", ref mat.BumpTexture, p.Bump);
                TexSlot("Specular", ref mat.SpecTexture, p.Spec);
                TexSlot("Detail", ref mat.DetailTexture, p.Detail);
            }
        }
        if (Ui.Header("Parameters", ImGuiTreeNodeFlags.DefaultOpen))
        {
            var col = mat.ViewportColour;
            // The colour is edited on a local copy and written back only when the picker reports a
            // change; the detail vector below works the same way.
            if (ImGui.ColorEdit3("Viewport colour", ref col, ImGuiColorEditFlags.NoInputs))
                mat.ViewportColour = col;
            if (p.Bump)
            { ImGui.SetNextItemWidth(-120); ImGui.SliderFloat("bumpiness", ref mat.Bumpiness, 0f, 4f); }
            if (p.Spec || p.Glass)
            {
                ImGui.SetNextItemWidth(-120); ImGui.SliderFloat("spec intensity", ref mat.SpecularIntensity, 0f, 2f);
                ImGui.SetNextItemWidth(-120); ImGui.SliderFloat("spec falloff", ref mat.SpecularFalloff, 1f, 512f);
                ImGui.SetNextItemWidth(-120); ImGui.SliderFloat("spec fresnel", ref mat.SpecularFresnel, 0f, 1f);
            }
            if (p.Emissive)
            { ImGui.SetNextItemWidth(-120); ImGui.SliderFloat("emissive mult", ref mat.EmissiveMultiplier, 0f, 16f); }
            if (p.Detail)
            {
                var dv = mat.DetailSettings;
                ImGui.SetNextItemWidth(-120);
                if (ImGui.DragFloat4("detail", ref dv, 0.01f)) mat.DetailSettings = dv;
            }
            // A read-only summary of the preset's render bucket and its blend and emissive flags.
            Ui.TextDisabled($"Render bucket {p.RenderBucket}{(p.AlphaBlended ? ", alpha blended" : "")}{(p.Emissive ? ", emissive" : "")}");
        }
    }
}
