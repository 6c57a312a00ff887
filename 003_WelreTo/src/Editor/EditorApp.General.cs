/*
 * Draws the editor's side-panel rollouts for smoothing groups, GTA vertex colour and box UV
 * mapping, the Utilities tab and the floating Material Editor window. Each method is
 * immediate-mode ImGui code that runs every frame: it reads and writes editor fields in place and
 * hands real edits to operations such as ToggleSmoothing, PaintVertexColour, BoxMap and
 * AssignMaterial. MaterialsOfSelection caches the material ids used by the current selection.
 * DrawMaterialEditor uses that set to filter its list and to pick a material when the selection
 * changes. Dragging a list entry sets matDragId, which MaterialDropCheck consumes once the left
 * button is released.
 */
using ImGuiNET;
using WelreTo.Core.Gta;
using WelreTo.Core.Gta.Check;
using WelreTo.Core.Gta.Export;
using WelreTo.Core.Mesh;
using WelreTo.Core.Scenes;
using WelreTo.UI;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace WelreTo.Editor;

// Utilities tab, lighting, preferences, snapping, grid, angle snap
public sealed partial class EditorApp
{
    private void SmoothingRollout(SceneObject o)
    {
        if (!Ui.Header("Polygon: Smoothing Groups")) return;
        var faces = FacesInScope(o).ToList();
        // Eight buttons share a row, with seven 2 px gaps (14 px) between them; for example, 230
        // px available gives (230 - 14) / 8 = 27 px per button.
        float bw = (ImGui.GetContentRegionAvail().X - 14) / 8;
        ImGui.PushStyleVar(ImGuiStyleVar.ItemSpacing, new Vector2(2, 2));
        for (int g = 0; g < 32; g++)
        {
            // Starts a new row every eighth group, so the 32 groups fill four rows of eight.
            if (g % 8 != 0) ImGui.SameLine();
            uint bit = 1u << g;
            // The Count guard is needed because All is true on an empty sequence; without it every
            // group would look fully set when no faces are in scope.
            bool all = faces.Count > 0 && faces.All(f => (o.Mesh.Faces[f].Smooth & bit) != 0u);
            bool any = faces.Any(f => (o.Mesh.Faces[f].Smooth & bit) != 0u);
            ImGui.PushID(g);
            // A group set on some faces but not all shows its number in parentheses, e.g. group 3
            // becomes "(3)". The toggle is drawn on only when every face in scope has the bit.
            if (Theme.Toggle(any && !all ? $"({g + 1})" : (g + 1).ToString(), all, new Vector2(bw, 20))) ToggleSmoothing(g);
            ImGui.PopID();
        }
        ImGui.PopStyleVar();
        float w = (ImGui.GetContentRegionAvail().X - 4) / 2;
        ImGui.SetNextItemWidth(w);
        // Angle threshold in degrees, limited to 0–180, that Auto Smooth passes on.
        ImGui.DragFloat("##asa", ref autoSmoothA, 0.5f, 0, 180, "%.0f°");
        ImGui.SameLine();
        if (ImGui.Button("Auto Smooth", new Vector2(w, 0))) AutoSmooth(autoSmoothA);
        if (ImGui.Button("Clear All", new Vector2(-1, 0))) ClearSmoothing();
    }

    private void ColourRollout()
    {
        if (!Ui.Header("GTA Vertex Colour", ImGuiTreeNodeFlags.DefaultOpen)) return;
        Ui.TextDisabled("R = natural (sky) light, G = artificial (interior) light");
        float w = (ImGui.GetContentRegionAvail().X - 4) / 2;
        // Each preset paints its RGB with alpha fixed at 1 through PaintVertexColour; the preset
        // buttons are laid out two per row.
        if (ColourButton("Green", new Vector4(0, 1, 0, 1), w)) PaintVertexColour(new Vector4(0, 1, 0, 1));
        Theme.Tip("Everything that is not emissive (interiors)");
        ImGui.SameLine();
        if (ColourButton("Dark Green", new Vector4(0, 0.5f, 0, 1), w)) PaintVertexColour(new Vector4(0, 0.5f, 0, 1));
        Theme.Tip("Darker interior corners");
        if (ColourButton("White", new Vector4(1, 1, 1, 1), w)) PaintVertexColour(new Vector4(1, 1, 1, 1));
        Theme.Tip("Emissive: signs, adverts, screens");
        ImGui.SameLine();
        if (ColourButton("Red", new Vector4(1, 0, 0, 1), w)) PaintVertexColour(new Vector4(1, 0, 0, 1));
        Theme.Tip("Exterior props such as trees (otherwise they render black)");
        ImGui.ColorEdit3("##custom", ref customColour, ImGuiColorEditFlags.NoInputs);
        ImGui.SameLine();
        // The custom picker edits only RGB, so alpha 1 is added before painting.
        if (ImGui.Button("Paint custom", new Vector2(-1, 0))) PaintVertexColour(new Vector4(customColour, 1));
    }

    /// <summary>
    /// Pads the label with spaces so the swatch drawn afterward does not cover the text. The cursor
    /// position is read before the button is drawn, so the 12×12 swatch and its dark outline sit 5
    /// px inside the button's top-left corner.
    /// </summary>
    private static bool ColourButton(string label, Vector4 colour, float w)
    {
        var dl = ImGui.GetWindowDrawList();
        var at = ImGui.GetCursorScreenPos();
        bool pressed = ImGui.Button("     " + label, new Vector2(w, 0));
        dl.AddRectFilled(at + new Vector2(5, 5), at + new Vector2(17, 17), ImGui.ColorConvertFloat4ToU32(colour));
        dl.AddRect(at + new Vector2(5, 5), at + new Vector2(17, 17), 0xFF202020);
        return pressed;
    }

    private void UvRollout()
    {
        if (!Ui.Header("UVW Map")) return;
        float w = (ImGui.GetContentRegionAvail().X - 4) / 2;
        ImGui.SetNextItemWidth(w);
        // Sets the world size of one texture tile, from 0.05 to 100 metres; Box Map uses this
        // value together with the world-space checkbox below it.
        ImGui.DragFloat("##tile", ref boxTile, 0.05f, 0.05f, 100, "%.2f m / tile");
        ImGui.SameLine();
        if (ImGui.Button("Box Map", new Vector2(w, 0))) BoxMap(boxTile, boxMapWorld);
        ImGui.Checkbox("World space (textures line up across objects)", ref boxMapWorld);
    }

    private void UtilitiesTab()
    {
        // Only sets prefsOpen; the preferences window itself is drawn elsewhere from that flag.
        if (ImGui.Button("Preferences (keymap, import, library, add-ons)...", new Vector2(-1, 24))) prefsOpen = true;
        if (Ui.Header("GTA Lighting", ImGuiTreeNodeFlags.DefaultOpen))
        {
            ImGui.Checkbox("Interior (no sun)", ref InteriorLight);
            // A width of -90 stretches the slider and leaves 90 px on the right for its label; the
            // lighting and grid rows below use the same layout.
            ImGui.SetNextItemWidth(-90); ImGui.SliderFloat("Time of day", ref Hour, 0, 24, "%.1f h");
            ImGui.SetNextItemWidth(-90); ImGui.SliderFloat("Interior amb.", ref InteriorLevel, 0, 1.5f);
            ImGui.SetNextItemWidth(-90); ImGui.SliderFloat("Exposure", ref Exposure, 0.3f, 3);
            ImGui.SetNextItemWidth(-90); ImGui.SliderFloat("Modelling light", ref AmbientBoost, 0, 0.6f);
            Ui.TextWrapped("Realistic shading uses the GTA basic shader: vertex colour R/G pick sky or interior ambient, emissive adds its colour on top.");
        }
        if (Ui.Header("Grid & Snaps", ImGuiTreeNodeFlags.DefaultOpen))
        {
            ImGui.SetNextItemWidth(-90); ImGui.DragFloat("Grid step", ref GridStep, 0.005f, 0.001f, 100, "%.3f m");
            ImGui.SetNextItemWidth(-90); ImGui.DragFloat("Angle snap", ref AngleSnap, 0.5f, 0.5f, 90, "%.1f°");
            ImGui.Checkbox("Snaps on (S)", ref Snap);
        }
        if (Ui.Header("Scene", ImGuiTreeNodeFlags.DefaultOpen))
        {
            var (nObj, nPoly, nTri, nVert) = Scene.Stats();
            Ui.TextDisabled($"{nObj} objects   {nPoly:N0} polys   {nTri:N0} tris   {nVert:N0} verts");
            if (ImGui.Button("Check Scene for GTA", new Vector2(-1, 26))) RunGtaChecks();
            // checkResults holds the lines from the last RunGtaChecks call, so they stay on screen
            // until the next check.
            foreach (var line in checkResults) Ui.TextWrapped(line);
        }
        if (Ui.Header("Export", ImGuiTreeNodeFlags.DefaultOpen))
        {
            float w = (ImGui.GetContentRegionAvail().X - 4) / 2;
            if (ImGui.Button("OBJ (all)", new Vector2(w, 0))) ExportObj(false);
            ImGui.SameLine();
            if (ImGui.Button("OBJ (selected)", new Vector2(w, 0))) ExportObj(true);
            Ui.TextWrapped("Y-up, vertex colours kept, shader names written in the .mtl for Sollumz.");
        }
        if (Ui.Header("Textures"))
        {
            if (ImGui.Button("Add texture folder...", new Vector2(-1, 0)))
            {
                // The dialog is modal to the main form. The new folder is added and the resolve
                // cache is cleared only when the user confirms.
                using var dialog = new System.Windows.Forms.FolderBrowserDialog { Description = "Folder searched for texture names" };
                if (dialog.ShowDialog(form) == System.Windows.Forms.DialogResult.OK)
                {
                    renderer.Textures.SearchFolders.Add(dialog.SelectedPath);
                    // Clearing the cache makes texture names that were looked up before be
                    // searched again, now including the new folder.
                    renderer.Textures.ClearResolveCache();
                }
                // Resets key state after the modal dialog returns, so no key stays marked as held.
                Input.ReleaseAllKeys();
            }
            TextureFolderList("##paneltexfolders");
            // Shows at most the six most recent texture errors.
            foreach (var error in renderer.Textures.Errors.TakeLast(6)) Ui.TextColored(new Vector4(1, 0.5f, 0.4f, 1), error);
        }
    }

    /// <summary>
    /// Replaces the previous results, turns each issue into a bulleted line and sets checkOpen.
    /// Only Error and Warning levels are counted for the status text, so issues of other levels are
    /// still listed but still allow "ready for GTA".
    /// </summary>
    private void RunGtaChecks()
    {
        checkIssues = GtaChecker.Run(Scene);
        checkResults.Clear();
        foreach (var i in checkIssues) checkResults.Add("• " + i.Message);
        checkOpen = true;
        int errors = checkIssues.Count(i => i.Level == CheckLevel.Error);
        int warnings = checkIssues.Count(i => i.Level == CheckLevel.Warning);
        SetStatus(errors + warnings == 0 ? "GTA check: ready for GTA." : $"GTA check: {errors} error(s), {warnings} warning(s).");
    }

    /// <summary>
    /// Signed volume by summing the tetrahedra formed by the origin and each triangle: dot(a, b ×
    /// c) / 6. For example, the triangle (1,0,0), (0,1,0), (0,0,1) adds (1,0,0)·(1,0,0) / 6 = 1/6.
    /// The sign follows face winding, and a triangle through the origin adds nothing.
    /// </summary>
    private static float Volume(PolyMesh m)
    {
        float v = 0;
        foreach (var f in m.Faces)
            foreach (var (a, b, c) in Triangulator.Triangulate(m, f))
                v += Vector3.Dot(m.Verts[f.V[a]], Vector3.Cross(m.Verts[f.V[b]], m.Verts[f.V[c]])) / 6;
        return v;
    }

    private void MaterialDropCheck()
    {
        // A matDragId of -1 means no material is being dragged. The drop waits until the left
        // button is released.
        if (matDragId < 0) return;
        if (ImGui.IsMouseDown(ImGuiMouseButton.Left)) return;
        int id = matDragId;
        // The drag is cleared before the hover test, so a release over any ImGui window cancels it
        // and a drop is applied at most once.
        matDragId = -1;
        if (ImGui.IsWindowHovered(ImGuiHoveredFlags.AnyWindow | ImGuiHoveredFlags.AllowWhenBlockedByActiveItem)) return;
        // Applies the material to whatever is under the mouse in the viewport.
        DropMaterial(Hovered(), Input.Mouse, id);
    }

    /// <summary>Materials used by the current editing surface: the whole object normally, the picked sub-selection in polygon modes.</summary>
    private HashSet<int> MaterialsOfSelection()
    {
        // Returns null when no selected object has a mesh, and callers treat that like an empty
        // set.
        var objs = SelObjects().Where(o => o.Mesh != null).ToList();
        if (objs.Count == 0) return null;
        // The cache key mixes the sub-object level, the object count, each object's id and
        // version, and, for the current object only, a signature of its selected faces. Any edit
        // that bumps Version or changes the face pick therefore causes a rebuild.
        long key = Level.GetHashCode() * 31L + objs.Count;
        foreach (var o in objs)
            key = key * 1000003L + o.Id * 7919L + o.Version + (ReferenceEquals(o, Current) ? SetSig(SubSel(o).Faces) : 0L);
        // On a cache hit the same set instance is returned, so callers must treat it as read-only.
        if (key == matUsedKey && matUsed != null) return matUsed;
        var used = new HashSet<int>();
        foreach (var o in objs)
        {
            // Uses the evaluated mesh when one is returned, otherwise the base mesh.
            var mesh = o.Evaluated(false, false) ?? o.Mesh;
            // In Face or Element level with faces picked on the current object, only those faces
            // count. Their indices refer to the base mesh, and indices beyond its face count are
            // skipped.
            if ((Level is SubObject.Face or SubObject.Element) && ReferenceEquals(o, Current) && SubSel(o).Faces.Count > 0)
            {
                foreach (int fi in SubSel(o).Faces)
                    if (fi < o.Mesh.Faces.Count) used.Add(o.Mesh.Faces[fi].MatId);
                continue;
            }
            foreach (var f in mesh.Faces) used.Add(f.MatId);
        }
        matUsedKey = key;
        matUsed = used;
        return used;
    }

    private void DrawMaterialEditor()
    {
        if (!materialEditorOpen) return;
        ImGui.SetNextWindowSize(new Vector2(640, 520), ImGuiCond.FirstUseEver);
        ImGui.SetNextWindowPos(new Vector2(explorerW + 40, menuH + toolbarH + 40), ImGuiCond.FirstUseEver);
        if (!ImGui.Begin("Material Editor - GTA Shaders", ref materialEditorOpen, ImGuiWindowFlags.NoSavedSettings))
        {
            ImGui.End();
            return;
        }
        var colSel = Current;
        // A Collision object lists itself. A TargetCollision lists its direct children of type
        // Collision, found by ParentId; if it has none, the block is skipped.
        if (colSel != null && colSel.GtaType is GtaObjectType.Collision or GtaObjectType.TargetCollision)
        {
            var owned = colSel.GtaType == GtaObjectType.Collision
                ? new List<SceneObject> { colSel }
                : Scene.Objects.Where(x => x.ParentId == colSel.Id && x.GtaType == GtaObjectType.Collision).ToList();
            if (owned.Count > 0)
            {
                Ui.Text(colSel.GtaType == GtaObjectType.Collision ? "Collision object" : $"Collision group, {owned.Count} part(s)");
                // Lists at most 12 parts; a negative RoomIdOverride is shown as "auto".
                foreach (var c in owned.Take(12))
                    Ui.TextDisabled($"{c.Name}:  material {CollisionMaterials.NameOf(c.Gta.CollisionMaterial)},  RoomID {(c.Gta.RoomIdOverride < 0 ? "auto" : c.Gta.RoomIdOverride.ToString())}");
                if (owned.Count > 12) Ui.TextDisabled($"... and {owned.Count - 12} more");
                if (ImGui.Button("Collision settings (material, RoomID, flags)")) { HubGo(HubPage.Collision); }
                ImGui.Separator();
            }
        }
        int usedGame = 0;
        foreach (var m in Scene.Materials) if (m.FromGame) usedGame++;
        var used = MaterialsOfSelection();
        // Signature of the selected ids plus the level. The active material is re-chosen only when
        // this signature changes, so the user can still pick any material while the selection
        // stays the same.
        long selKey = Selected.Count * 1000003L + (int)Level;
        foreach (int oid in Selected) selKey += oid * 2654435761L;
        string selSig = selKey.ToString();
        if (selSig != matSelKey)
        {
            matSelKey = selSig;
            // If the active material is not used by the new selection, the first scene material
            // that is used becomes active.
            if (used != null && used.Count > 0 && !used.Contains(selectedMaterial))
                selectedMaterial = Scene.Materials.First(m => used.Contains(m.Id)).Id;
        }
        // Filtering applies only when there is a non-empty used set; otherwise the full list is
        // shown with a note, even in Selection mode.
        bool onlySel = matSelOnly && used != null && used.Count > 0;
        ImGui.BeginGroup();
        const float hw = 98; // material list header row: [Selection | All]
        if (Theme.Toggle("Selection##matf", matSelOnly, new Vector2(hw, 0))) matSelOnly = true;
        Theme.Tip("Only the materials of the selected objects (or selected faces)");
        ImGui.SameLine(0, 4);
        if (Theme.Toggle("All##matf", !matSelOnly, new Vector2(hw, 0))) matSelOnly = false;
        
        if (usedGame > 0)
        {
            ImGui.Checkbox($"Game materials ({usedGame:N0})##gm", ref showGameMaterials);
            Theme.Tip("Materials of the game models shown in MAP mode (read from the game, not yours). Hidden unless you want to look at them.");
        }
        ImGui.BeginChild("##matlist", new Vector2(200, usedGame > 0 ? -56 : -30), ImGuiChildFlags.Borders);
        if (matSelOnly && (used == null || used.Count == 0)) Ui.TextDisabled("Nothing selected:\nall materials");
        // True on the frame the active material was changed from outside the list, such as by the
        // eyedropper or a selection change. In that case the list scrolls to centre the entry if
        // it is off screen; clicks inside the list update matListShown, so they cause no scroll.
        bool needReveal = selectedMaterial != matListShown;
        matListShown = selectedMaterial;
        foreach (var m in Scene.Materials)
        {
            if (onlySel && !used.Contains(m.Id)) continue;
            // Game materials stay hidden unless the checkbox is on, but the active one is always
            // listed so it never disappears from view.
            if (m.FromGame && !showGameMaterials && m.Id != selectedMaterial) continue;
            var at = ImGui.GetCursorScreenPos();
            var dl = ImGui.GetWindowDrawList();
            dl.AddRectFilled(at + new Vector2(0, 3), at + new Vector2(10, 13), ImGui.ColorConvertFloat4ToU32(new Vector4(m.ViewportColour, 1)));
            ImGui.Dummy(new Vector2(12, 0));
            ImGui.SameLine();
            if (ImGui.Selectable(m.Name + "##m" + m.Id, selectedMaterial == m.Id))
            {
                selectedMaterial = m.Id;
                matListShown = m.Id;
            }
            if (needReveal && m.Id == selectedMaterial && !ImGui.IsItemVisible()) ImGui.SetScrollHereY(0.5f);
            TutRect("mat:" + m.Id);
            if (ImGui.BeginDragDropSource())
            {
                // The payload carries no data; the dragged id is kept in matDragId and applied by
                // MaterialDropCheck.
                ImGui.SetDragDropPayload("SOLROTIX_MATERIAL", IntPtr.Zero, 0);
                matDragId = m.Id;
                ImGui.Text(m.Name);
                Ui.TextDisabled(Level is SubObject.Face or SubObject.Element ? "Drop on a face" : "Drop on an object");
                ImGui.EndDragDropSource();
            }
            Theme.Tip("Drag onto an object in the viewport (onto a face in Polygon mode) to apply it");
        }
        ImGui.EndChild();
        ImGui.EndGroup();
        ImGui.SameLine();
        // Falls back to the first material when the active id no longer exists, for example after
        // a delete, and writes that id back.
        var mat = Scene.Materials.FirstOrDefault(x => x.Id == selectedMaterial) ?? Scene.Materials[0];
        selectedMaterial = mat.Id;
        ImGui.BeginChild("##matprops", new Vector2(0, -30));
        string mname = mat.Name;
        ImGui.SetNextItemWidth(-1);
        if (ImGui.InputText("##mname", ref mname, 63)) mat.Name = mname;
        var shaders = GtaShaders.All;
        // FindIndex returns -1 for an unknown shader name; the combo then shows the first shader,
        // and nothing changes unless the user picks one.
        int si = Math.Max(0, shaders.ToList().FindIndex(s => s.Name == mat.Shader));
        ImGui.SetNextItemWidth(-1);
        if (ImGui.Combo("##shader", ref si, shaders.Select(s => s.Name + ".sps  -  " + s.Label).ToArray(), shaders.Count))
        {
            // The undo snapshot is recorded before the shader name changes, so undo restores the
            // old shader.
            Undo.Record("Shader", Scene);
            mat.Shader = shaders[si].Name;
            Dirty = true;
        }
        var preset = mat.Preset;
        Ui.TextDisabled(preset.Notes);
        Ui.TextDisabled($"Render bucket {preset.RenderBucket}{(preset.AlphaBlended ? ", alpha blended" : ", opaque with alpha test 0.33")}{(preset.Emissive ? ", emissive" : "")}");
        ImGui.Separator();
        TexSlot("Diffuse", ref mat.DiffuseTexture, true);
        TexSlot("Normal (bump)", ref mat.BumpTexture, preset.Bump);
        TexSlot("Specular", ref mat.SpecTexture, preset.Spec);
        TexSlot("Detail", ref mat.DetailTexture, preset.Detail);
        // Only terrain materials get the four extra layer slots.
        if (mat.IsTerrain) TerrainLayerSlots(mat);
        ImGui.Separator();
        var vc = mat.ViewportColour;
        if (ImGui.ColorEdit3("Viewport colour", ref vc)) mat.ViewportColour = vc;
        if (preset.Bump)
        {
            ImGui.SetNextItemWidth(160); ImGui.SliderFloat("bumpiness", ref mat.Bumpiness, 0, 4);
        }
        if (preset.Spec || preset.Glass)
        {
            ImGui.SetNextItemWidth(160); ImGui.SliderFloat("specularIntensityMult", ref mat.SpecularIntensity, 0, 2);
            ImGui.SetNextItemWidth(160); ImGui.SliderFloat("specularFalloffMult", ref mat.SpecularFalloff, 1, 512);
            ImGui.SetNextItemWidth(160); ImGui.SliderFloat("specularFresnel", ref mat.SpecularFresnel, 0, 1);
            var mask = mat.SpecMapIntMask;
            ImGui.SetNextItemWidth(160);
            if (ImGui.DragFloat3("specMapIntMask", ref mask, 0.01f, 0, 1)) mat.SpecMapIntMask = mask;
        }
        if (preset.Emissive)
        { ImGui.SetNextItemWidth(160); ImGui.SliderFloat("emissiveMultiplier", ref mat.EmissiveMultiplier, 0, 16); }
        if (preset.Detail)
        {
            var ds = mat.DetailSettings;
            ImGui.SetNextItemWidth(220);
            if (ImGui.DragFloat4("detailSettings", ref ds, 0.01f)) mat.DetailSettings = ds;
        }
        ImGui.EndChild();
        bool newPressed = ImGui.Button("New");
        TutRect("mat_new");
        // The new material's name uses NextMaterialId, and its id comes from AddMaterial; it
        // becomes the active material.
        if (newPressed) { Undo.Record("New Material", Scene); selectedMaterial = Scene.AddMaterial("material_" + Scene.NextMaterialId, new Vector3(0.7f)).Id; }
        ImGui.SameLine();
        // The clone takes NextMaterialId and then advances it, so it never reuses an existing id;
        // "_copy" is appended to its name.
        if (ImGui.Button("Duplicate")) { Undo.Record("Duplicate Material", Scene); var copy = mat.Clone(); copy.Id = Scene.NextMaterialId++; copy.Name += "_copy"; Scene.Materials.Add(copy); selectedMaterial = copy.Id; }
        ImGui.SameLine();
        // Material 0 can never be deleted, and neither can the last remaining material. Because
        // the button is tested first, it is still drawn when deleting is not allowed.
        bool canDelete = mat.Id != 0 && Scene.Materials.Count > 1;
        if (ImGui.Button("Delete") && canDelete)
        {
            Do("Delete Material", () =>
            {
                // Faces that used the deleted material are moved to material 0. Every mesh object
                // is touched, so cached data such as MaterialsOfSelection's key is rebuilt.
                foreach (var o in Scene.Objects) { if (o.Mesh == null) continue; foreach (var f in o.Mesh.Faces) if (f.MatId == mat.Id) f.MatId = 0; o.Touch(); }
                Scene.Materials.Remove(mat);
            });
            selectedMaterial = 0;
        }
        ImGui.SameLine();
        EyedropperButton("eyedrop_me", ImGui.GetFrameHeight());
        ImGui.SameLine();
        PasteMaterialButton("paste_me", ImGui.GetFrameHeight());
        ImGui.SameLine();
        // Always drawn in its on state, so it reads as an active action; each click assigns the
        // shown material.
        if (Theme.Toggle("Assign Material to Selection", true, new Vector2(-1, 0))) AssignMaterial(mat.Id);
        
        ImGui.End();
    }

    private void TerrainLayerSlots(GtaMaterial mat)
    {
        // Makes sure the layer arrays exist before indices 0–3 are read and written below.
        mat.EnsureLayers();
        Ui.TextDisabled("4 ground textures, blended by painting (Paint tab > Terrain layers)");
        for (int l = 0; l < 4; l++)
        {
            ImGui.PushID("tl" + l);
            if (ImGui.SmallButton($"Pick layer {l + 1} from Solrotix Materials"))
            {
                // Stores the target material and layer index so the library pick can fill this
                // slot when it completes.
                libLayerMat = mat;
                libLayerIndex = l;
                OpenLibrary(LibraryAction.TerrainLayer);
            }
            Theme.Tip("Choose a GTA material: its texture and normal map fill this layer.");
            TexSlot($"Layer {l + 1}", ref mat.Layers[l], true);
            TexSlot("  normal", ref mat.LayerBumps[l], true);
            ImGui.PopID();
        }
    }
}
