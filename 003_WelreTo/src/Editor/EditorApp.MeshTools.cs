/*
 * Draws the Data tab for the active object. It shows the mesh counts, and also the
 * modifier-evaluated counts when evaluation yields a different mesh. In edit mode it adds the
 * sub-object level toggles and the mesh tool buttons, and in every mode it shows the normals, UV
 * and colour sections. The buttons only call editor operations or start modals defined elsewhere
 * in the class. This file supplies the layout and the tuning fields those calls read (autoSmoothA,
 * boxTile, boxMapWorld, weldT, extrudeH, insetA, byPolygon).
 */
using System.Numerics;
using ImGuiNET;
using WelreTo.Core.Gta;
using WelreTo.Core.Gta.Library;
using WelreTo.Core.Mesh;
using WelreTo.Core.Scenes;
using WelreTo.UI;

// Per-object Object Properties tabs. Mesh editing, UVs, normals and faces
// live under Data; the surface a mesh is drawn with lives under Material.

namespace WelreTo.Editor;

public sealed partial class EditorApp
{
    private void DataProps()
    {
        var o = Current;
        if (o == null) { Ui.TextDisabled("No active object."); return; }
        if (MapOwnCopyGate(o, "edit its mesh data")) return;

        ObjectHeader(o, "Data");
        // If Evaluated returns the base mesh instance itself, there are no modifier results and
        // the second count line is skipped.
        var ev = o.Evaluated();
        Ui.TextDisabled($"Mesh: {o.Mesh.Verts.Count:N0} verts, {o.Mesh.Faces.Count:N0} faces, {o.TriangleCount:N0} tris");
        if (!ReferenceEquals(ev, o.Mesh))
        {
            // Triangle counting of the evaluated mesh is cached under (id, version, evaluated
            // instance), so it reruns only when one of these changes, not every frame.
            if (evTriKey != (o.Id, o.Version, ev)) { evTris = ev.TriangleCount; evTriKey = (o.Id, o.Version, ev); }
            Ui.TextDisabled($"With modifiers: {ev.Verts.Count:N0} verts, {evTris:N0} tris");
        }

        if (Level != SubObject.Object)
        {
            if (Ui.Header("Select Mode", ImGuiTreeNodeFlags.DefaultOpen))
            {
                // Four toggles share the width after three 2 px gaps, matching the SameLine
                // spacing below.
                var bw = (ImGui.GetContentRegionAvail().X - 6) / 4;
                (string L, SubObject Lv, string K)[] lv = [("Vertex", SubObject.Vertex, "1"), ("Edge", SubObject.Edge, "2"), ("Poly", SubObject.Polygon, "3"), ("Element", SubObject.Element, "4")];
                for (var i = 0; i < lv.Length; i++)
                {
                    if (i > 0) ImGui.SameLine(0, 2);
                    var (L, Lv, K) = lv[i];
                    if (Theme.Toggle(L, Level == Lv, new Vector2(bw, 0))) SetLevelDirect(Lv);
                    // The number-key hint is appended only when the Blender keymap is on.
                    Theme.Tip((Lv == SubObject.Polygon ? "Poly: faces one by one" : Lv == SubObject.Element ? "Element: click a face, the whole connected piece is selected" : L) + (BlenderKeymap ? $"  ({K})" : ""));
                }
                Ui.TextDisabled($"{SubSel(o).Count(Level)} selected");
            }
            EditMeshTools(o);
        }
        else Ui.TextDisabled("Tab: Edit Mode for the mesh tools.");

        if (Ui.Header("Normals", ImGuiTreeNodeFlags.DefaultOpen))
        {
            // The two-column layout used by the normals and UV sections leaves a 4 px gap.
            var bw = (ImGui.GetContentRegionAvail().X - 4) / 2;
            ImGui.SetNextItemWidth(bw);
            // The angle is limited to 0 to 180 degrees and passed as is to AutoSmooth.
            ImGui.DragFloat("##asa", ref autoSmoothA, 0.5f, 0f, 180f, "%.0f°");
            ImGui.SameLine();
            if (ImGui.Button("Smooth by Angle", new Vector2(bw, 0))) AutoSmooth(autoSmoothA);
            if (ImGui.Button("Shade Flat", new Vector2(bw, 0))) ClearSmoothing();
            ImGui.SameLine();
            if (ImGui.Button("Recalculate Outside", new Vector2(bw, 0))) RecalcNormals(false);
        }

        if (Ui.Header("UV Maps", ImGuiTreeNodeFlags.DefaultOpen))
        {
            var bw = (ImGui.GetContentRegionAvail().X - 4) / 2;
            if (ImGui.Button("Smart UV Project", new Vector2(bw, 0))) SmartUv();
            ImGui.SameLine();
            if (ImGui.Button("UV Editor##meshtools", new Vector2(bw, 0))) OpenUvEditor();
            Theme.Tip("Unwrap: cuts the mesh into flat islands (66° angle limit) packed in 0..1. Use it before painting or baking. Works on the selected faces in Poly mode, else the whole object.");
            ImGui.SetNextItemWidth(bw);
            // Tile size in metres per texture repeat, limited to 0.05 to 100 and passed to BoxMap
            // with the world-space flag.
            ImGui.DragFloat("##tile", ref boxTile, 0.05f, 0.05f, 100f, "%.2f m / tile");
            ImGui.SameLine();
            if (ImGui.Button("Cube Projection", new Vector2(bw, 0))) BoxMap(boxTile, boxMapWorld);
            ImGui.Checkbox("World space (textures line up across objects)", ref boxMapWorld);
        }

        ColourRollout();
    }

    private void EditMeshTools(SceneObject o)
    {
        // The half width is computed once and reused by every two-button row and by the
        // exact-value fields below.
        var bw = (ImGui.GetContentRegionAvail().X - 4) / 2;
        if (Ui.Header("Mesh Tools", ImGuiTreeNodeFlags.DefaultOpen))
        {
            if (ImGui.Button("Extrude (E)", new Vector2(bw, 0))) BeginModal(ModalKind.Extrude);
            ImGui.SameLine();
            if (ImGui.Button("Inset (I)", new Vector2(bw, 0))) BeginModal(ModalKind.Inset);
            if (ImGui.Button("Loop Cut (Ctrl+R)", new Vector2(bw, 0))) BeginModal(ModalKind.LoopCut);
            ImGui.SameLine();
            if (ImGui.Button("Fill (F)", new Vector2(bw, 0))) MakeFace();
            if (ImGui.Button("Subdivide", new Vector2(bw, 0))) Tessellate();
            ImGui.SameLine();
            if (ImGui.Button("Flip Normals##2", new Vector2(bw, 0))) FlipFaces();
            if (ImGui.Button("Separate (P)", new Vector2(bw, 0))) DetachFaces();
            ImGui.SameLine();
            if (ImGui.Button("Fill Holes", new Vector2(bw, 0))) Cap();
            if (ImGui.Button("Connect", new Vector2(bw, 0))) ConnectEdges();
            ImGui.SameLine();
            if (ImGui.Button("Dissolve", new Vector2(bw, 0))) MaxRemove();
            if (ImGui.Button("Chamfer (Ctrl+B)", new Vector2(bw, 0))) BeginModal(ModalKind.Chamfer);
            ImGui.SameLine();
            if (ImGui.Button("Knife (" + K("K", "Shift+K", null) + ")", new Vector2(bw, 0))) BeginModal(ModalKind.Knife);
            if (ImGui.Button("QuickSlice", new Vector2(-1, 0))) BeginModal(ModalKind.QuickSlice);
            Theme.Tip("QuickSlice: two clicks slice the whole object (or the selected polygons) along the line. Shift = 45°.");
            if (ImGui.Button("Bridge", new Vector2(bw, 0))) Bridge();
            ImGui.SameLine();
            if (ImGui.Button("UV Editor##uvmaps", new Vector2(bw, 0))) OpenUvEditor();
            ImGui.SetNextItemWidth(bw);
            // The merge threshold runs from 0.0001 to 10 metres and is shown with four decimals,
            // as Weld takes a distance this small.
            ImGui.DragFloat("##weldt", ref weldT, 0.001f, 0.0001f, 10f, "%.4f m");
            ImGui.SameLine();
            if (ImGui.Button("Merge by Distance", new Vector2(bw, 0))) Weld(weldT);
            if (ImGui.Button("Select More", new Vector2(bw, 0))) Grow();
            ImGui.SameLine();
            if (ImGui.Button("Select Less", new Vector2(bw, 0))) Shrink();
            // Loop and ring selection only make sense on edges, so these buttons appear only at
            // Edge level.
            if (Level == SubObject.Edge)
            {
                if (ImGui.Button("Edge Loops", new Vector2(bw, 0))) Loop();
                ImGui.SameLine();
                if (ImGui.Button("Edge Rings", new Vector2(bw, 0))) Ring();
            }
        }
        if (Ui.Header("Align / Make Planar", ImGuiTreeNodeFlags.DefaultOpen))
            MakePlanarUi();
        // Exact extrude and inset act on faces, so this section shows only at Polygon or Element
        // level.
        if (Level == SubObject.Polygon || Level == SubObject.Element)
        {
            if (Ui.Header("Faces (exact values)"))
            {
                // One flag serves both operations: each selected face is extruded or inset on its
                // own instead of as a connected group.
                ImGui.Checkbox("Individual faces", ref byPolygon);
                ImGui.SetNextItemWidth(bw);
                // Negative values are allowed, down to -100 metres, so extrusion can push faces
                // inward.
                ImGui.DragFloat("##exh", ref extrudeH, 0.01f, -100f, 100f, "%.3f m");
                ImGui.SameLine();
                if (ImGui.Button("Extrude##v", new Vector2(bw, 0))) ExtrudeFaces(extrudeH, byPolygon);
                ImGui.SetNextItemWidth(bw);
                ImGui.DragFloat("##ins", ref insetA, 0.005f, -100f, 100f, "%.3f m");
                ImGui.SameLine();
                if (ImGui.Button("Inset##v", new Vector2(bw, 0))) InsetFaces(insetA, byPolygon);
            }
        }
    }
}
