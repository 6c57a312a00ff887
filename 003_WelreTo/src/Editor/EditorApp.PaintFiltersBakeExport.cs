/*
 * Draws three sections of the editor's ImGui paint panel for one object and its texture set: the
 * filter stack of a paint layer, the high-to-low bake tab and the export tab. The methods run each
 * frame and edit fields in place through ref widgets. They only call into the texture set,
 * renderer or bake code when a widget reports a change or a button is pressed. Filter edits end in
 * one MaskChanged and Refresh, bake options wait in editor fields until StartBake, and the export
 * tab sets sizes and formats on the TextureSet before BakePaint writes the files.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Numerics;
using ImGuiNET;
using WelreTo.Core.Mesh;
using WelreTo.Core.Paint;
using WelreTo.Core.Scenes;
using WelreTo.UI;
using SharpDX.Direct3D11;

namespace WelreTo.Editor;

public sealed partial class EditorApp
{
    // ---------------- PAINT: FILTERS OF A LAYER -------------------------------------
    private void LayerFilters(TextureSet ts, PaintLayer l)
    {
        // Collects every widget change in the frame so the layer is recomputed once at the end,
        // not once per slider.
        bool chg = false;
        for (int fi = 0; fi < l.Filters.Count; fi++)
        {
            // PushID(fi) scopes the IDs by list index, so two filters with identical labels such
            // as "##fe" or "Radius" do not clash.
            var f = l.Filters[fi]; ImGui.PushID(fi);
            chg |= ImGui.Checkbox("##fe", ref f.Enabled); ImGui.SameLine(); Ui.Text(f.Label);
            // RemoveAt shifts the later filters down, so the loop breaks at once rather than skip
            // one or run past the end. PopID must still match the PushID above. The remaining
            // filters are drawn again on the next frame.
            ImGui.SameLine(ImGui.GetContentRegionAvail().X - 10f); if (ImGui.SmallButton("x")) { l.Filters.RemoveAt(fi); chg = true; ImGui.PopID(); break; }
            // Several kinds reuse the same fields. Black is the Threshold level and the Clamp
            // minimum, White is the Clamp maximum, and Radius is the DirBlur length and the
            // Outline width. Invert has no case, so it shows only its checkbox and label.
            switch (f.Kind)
            {
                // A width of -90 stretches the slider to 90 px short of the right edge, which
                // leaves room for the label.
                case FilterKind.Blur:      ImGui.SetNextItemWidth(-90f); chg |= ImGui.SliderFloat("Radius", ref f.Radius, 1f, 24f, "%.0f px"); break;
                // The text after "##" is not shown and only changes the widget ID.
                case FilterKind.Sharpen:   ImGui.SetNextItemWidth(-90f); chg |= ImGui.SliderFloat("Radius##2", ref f.Radius, 1f, 12f, "%.0f px"); ImGui.SetNextItemWidth(-90f); chg |= ImGui.SliderFloat("Amount##2", ref f.Amount, 0f, 4f); break;
                case FilterKind.Levels:    ImGui.SetNextItemWidth(-90f); chg |= ImGui.SliderFloat("Black", ref f.Black, 0f, 1f); ImGui.SetNextItemWidth(-90f); chg |= ImGui.SliderFloat("White", ref f.White, 0f, 1f); ImGui.SetNextItemWidth(-90f); chg |= ImGui.SliderFloat("Gamma", ref f.Gamma, 0.2f, 4f); break;
                case FilterKind.HueSat:    ImGui.SetNextItemWidth(-90f); chg |= ImGui.SliderFloat("Hue", ref f.Hue, -180f, 180f, "%.0f°"); ImGui.SetNextItemWidth(-90f); chg |= ImGui.SliderFloat("Saturation", ref f.Saturation, 0f, 2f); ImGui.SetNextItemWidth(-90f); chg |= ImGui.SliderFloat("Brightness", ref f.Brightness, -1f, 1f); break;
                case FilterKind.BrightnessContrast: ImGui.SetNextItemWidth(-90f); chg |= ImGui.SliderFloat("Brightness##bc", ref f.Brightness, -1f, 1f); ImGui.SetNextItemWidth(-90f); chg |= ImGui.SliderFloat("Contrast##bc", ref f.Contrast, -1f, 3f); break;
                case FilterKind.Gamma:     ImGui.SetNextItemWidth(-90f); chg |= ImGui.SliderFloat("Gamma##g", ref f.Gamma, 0.1f, 5f); break;
                case FilterKind.Posterize: ImGui.SetNextItemWidth(-90f); chg |= ImGui.SliderInt("Steps##ps", ref f.Steps, 2, 16); break;
                case FilterKind.DirBlur:   ImGui.SetNextItemWidth(-90f); chg |= ImGui.SliderFloat("Length##db", ref f.Radius, 1f, 48f, "%.0f px"); ImGui.SetNextItemWidth(-90f); chg |= ImGui.SliderFloat("Angle##db", ref f.Angle, -180f, 180f, "%.0f°"); break;
                case FilterKind.Highpass:  ImGui.SetNextItemWidth(-90f); chg |= ImGui.SliderFloat("Radius##hp", ref f.Radius, 1f, 24f, "%.0f px"); ImGui.SetNextItemWidth(-90f); chg |= ImGui.SliderFloat("Amount##hp", ref f.Amount, 0f, 8f); break;
                case FilterKind.Threshold: ImGui.SetNextItemWidth(-90f); chg |= ImGui.SliderFloat("Level##th", ref f.Black, 0f, 1f); break;
                case FilterKind.Clamp:     ImGui.SetNextItemWidth(-90f); chg |= ImGui.SliderFloat("Min##cl", ref f.Black, 0f, 1f); ImGui.SetNextItemWidth(-90f); chg |= ImGui.SliderFloat("Max##cl", ref f.White, 0f, 1f); break;
                case FilterKind.Outline:   ImGui.SetNextItemWidth(-90f); chg |= ImGui.SliderFloat("Width##ol", ref f.Radius, 1f, 24f, "%.0f px"); break;
                // NoInputs shows just the two swatches, so both fit on one row with SameLine.
                case FilterKind.ColorRamp: chg |= ImGui.ColorEdit3("Dark##ra", ref f.RampA, ImGuiColorEditFlags.NoInputs); ImGui.SameLine(); chg |= ImGui.ColorEdit3("Bright##rb", ref f.RampB, ImGuiColorEditFlags.NoInputs); break;
            }
            ImGui.PopID();
        }
        Ui.TextDisabled("Add a filter on the mask:");
        // Four buttons share the row with three 2 px gaps. For example, 406 px available gives
        // (406 - 6) / 4 = 100 px per button.
        float cw = (ImGui.GetContentRegionAvail().X - 6f) / 4f;
        // The mask flag picks what the filter runs on: true the mask, false the colour.
        void bi(string lab, FilterKind k, bool mask) { if (ImGui.Button(lab, new Vector2(cw, 0f))) { var nf = new PaintFilter { Kind = k, OnMask = mask }; l.Filters.Add(nf); chg = true; } }
        // SameLine follows the first three buttons of each row and not the fourth, so every fourth
        // button starts a new row.
        bi("Blur", FilterKind.Blur, true); ImGui.SameLine(0f, 2f);
        bi("Sharpen", FilterKind.Sharpen, true); ImGui.SameLine(0f, 2f);
        bi("Levels", FilterKind.Levels, true); ImGui.SameLine(0f, 2f);
        bi("Invert", FilterKind.Invert, true);
        bi("Bright./cont.", FilterKind.BrightnessContrast, true); ImGui.SameLine(0f, 2f);
        bi("Gamma", FilterKind.Gamma, true); ImGui.SameLine(0f, 2f);
        bi("Posterize", FilterKind.Posterize, true); ImGui.SameLine(0f, 2f);
        bi("Dir. blur", FilterKind.DirBlur, true);
        bi("Highpass", FilterKind.Highpass, true); ImGui.SameLine(0f, 2f);
        bi("Threshold", FilterKind.Threshold, true); ImGui.SameLine(0f, 2f);
        bi("Clamp", FilterKind.Clamp, true); ImGui.SameLine(0f, 2f);
        bi("Outline", FilterKind.Outline, true);
        Ui.TextDisabled("on the colour:");
        // The "##c" suffixes give these colour buttons IDs different from the mask buttons with
        // the same visible text. Without them, both "Levels" buttons would share one ID.
        bi("Levels##c", FilterKind.Levels, false); ImGui.SameLine(0f, 2f);
        bi("Hue / sat.", FilterKind.HueSat, false); ImGui.SameLine(0f, 2f);
        bi("Invert##c", FilterKind.Invert, false); ImGui.SameLine(0f, 2f);
        bi("Bright./cont.##c", FilterKind.BrightnessContrast, false);
        bi("Gamma##c", FilterKind.Gamma, false); ImGui.SameLine(0f, 2f);
        bi("Posterize##c", FilterKind.Posterize, false); ImGui.SameLine(0f, 2f);
        bi("Colour ramp##c", FilterKind.ColorRamp, false); ImGui.SameLine(0f, 2f);
        // Clamp has no SameLine before it, so it starts its own row.
        bi("Threshold##c", FilterKind.Threshold, false); bi("Clamp##c", FilterKind.Clamp, false);
        // MaskChanged runs before Refresh, so the set is rebuilt from the updated layer.
        if (chg) { l.MaskChanged(); ts.Refresh(false); }
    }

    private void PaintBakeTab(SceneObject o, TextureSet ts)
    {
        Ui.TextWrapped("High to low: the details of a high-poly model (sculpt, Tripo model) go into the normal map, AO, curvature and colour of this model.");
        ImGui.Spacing();
        // Candidates leave out the target itself, objects with no faces and any object whose
        // GtaType is not Static.
        var cands = Scene.Objects.Where(x => x != o && x.Mesh.Faces.Count > 0 && x.GtaType == GtaObjectType.Static).ToList();
        // hi stays null until a high-poly id is chosen that Find resolves to an object. The bake
        // button stays disabled while hi is null.
        var hi = Scene.Find(bakeHighId);
        ImGui.SetNextItemWidth(-90f);
        if (ImGui.BeginCombo("High-poly", hi?.Name ?? "pick a model"))
        {
            // Densest models are listed first, because the high-poly is usually the one with the
            // most triangles.
            foreach (var c in cands.OrderByDescending(c => c.TriangleCount))
                if (ImGui.Selectable($"{c.Name}  ({c.TriangleCount:N0} tris)", c.Id == bakeHighId)) bakeHighId = c.Id;
            ImGui.EndCombo();
        }
        // This shortcut appears only when no high-poly is set and exactly two objects are
        // selected. It takes whichever selected object is not the target.
        if (hi is null && Selected.Count == 2)
        {
            var other = SelObjects().FirstOrDefault(x => x != o);
            if (other is not null && ImGui.SmallButton("Use the other selected object")) bakeHighId = other.Id;
        }
        ImGui.SetNextItemWidth(-90f);
        // Drags in steps of 0.002 m and is kept between 0.001 m and 5 m.
        ImGui.DragFloat("Distance", ref bakeSettings.MaxDistance, 0.002f, 0.001f, 5f, "%.3f m");
        Theme.Tip("How far the high-poly may be in front of or behind this surface (the cage). Raise it if parts stay flat.");
        ImGui.Checkbox("Normal", ref bakeSettings.Normal); ImGui.SameLine();
        ImGui.Checkbox("AO", ref bakeSettings.Ao); ImGui.SameLine();
        ImGui.Checkbox("Curvature", ref bakeSettings.Curvature); ImGui.SameLine();
        ImGui.Checkbox("Colour##3", ref bakeSettings.Colour);
        if (bakeSettings.Ao) { ImGui.SetNextItemWidth(-90f); ImGui.SliderInt("AO rays", ref bakeSettings.AoRays, 8, 64); }
        if (bakeSettings.Colour) ImGui.Checkbox("Colour as a new layer", ref bakeColourLayer);
        ImGui.Checkbox("Hide the high-poly after the bake", ref bakeHideHigh);
        // Counts as baking while a task exists and has not completed. During that time the button
        // is disabled, so a second bake cannot start.
        bool baking = bakeTask is not null && !bakeTask.IsCompleted;
        if (baking || hi is null) ImGui.BeginDisabled();
        // During a bake the label shows the progress: a bakeProgress of 0.42 reads "BAKING  42%".
        if (Theme.Toggle(baking ? $"BAKING  {bakeProgress * 100f:0}%" : "BAKE", true, new Vector2(-1f, 32f))) StartBake(o, ts);
        if (baking || hi is null) ImGui.EndDisabled();
        if (bakeInfo is not null) Ui.TextWrapped(bakeInfo);
        if (ts.HasBakedMaps)
        {
            Ui.TextColored(new Vector4(0.5f, 0.9f, 0.5f, 1f), "This set uses baked maps.");
            // Clears only the baked normal and refreshes; the HasBakedMaps flag stays set.
            if (ImGui.SmallButton("Remove the baked normal")) { ts.BakedNormal = null; ts.Refresh(false); }
        }
        ImGui.Separator();
        Ui.TextDisabled("Mesh maps of this model (edges, dirt) without a high-poly");
        ImGui.SetNextItemWidth(-90f); ImGui.SliderInt("AO quality", ref aoRays, 8, 128);
        if (ImGui.Button("Recompute edges / dirt maps", new Vector2(-1f, 0f)))
        { ts.Rebuild(o.Mesh, aoRays); ts.HasBakedMaps = false; ts.BakedNormal = null; paintMeshVersion[o.Id] = o.Version; UploadPaint(o, ts, true); }
        // The set is refreshed only on frames where the slider changed.
        ImGui.SetNextItemWidth(-90f); if (ImGui.SliderFloat("Normal str.", ref ts.NormalStrength, 0f, 16f)) ts.Refresh(false);
        Theme.Tip("Strength of the painted relief in the normal map.");
    }

    // ---------------- PAINT, TAB "EXPORT": PREVIEW, GTA SAVING -------------------
    private void PaintExportTab(SceneObject o, TextureSet ts)
    {
        // ---- look 3D: lighting and time of day, including the paint atlases -----------
        Ui.TextDisabled("Preview");
        // The view enum is cast to its integer so it can serve as the combo index, with ViewNames
        // in enum order.
        int vw = (int)ts.View; ImGui.SetNextItemWidth(-90f); if (ImGui.Combo("Show", ref vw, ViewNames, ViewNames.Length)) ts.SetView((PaintView)vw);
        float tab = (ImGui.GetContentRegionAvail().X - 2 * 2f) / 3f;
        // Day lights up only between 7 and 19 exclusive and sets the hour to 13. Night covers the
        // rest and sets 23. For example, Hour = 7 highlights Night.
        if (Theme.Toggle("Day", !InteriorLight && Hour > 7f && Hour < 19f, new Vector2(tab, 0f))) { InteriorLight = false; Hour = 13f; }
        ImGui.SameLine(0f, 2f); if (Theme.Toggle("Night", !InteriorLight && (Hour <= 7f || Hour >= 19f), new Vector2(tab, 0f))) { InteriorLight = false; Hour = 23f; }
        ImGui.SameLine(0f, 2f); if (Theme.Toggle("Interior", InteriorLight, new Vector2(tab, 0f))) InteriorLight = true;
        Theme.Tip("GTA lighting in the viewport (time of day / interior)");

        // the receiving object: show its textured paint atlases as preview images
        float ap = (ImGui.GetContentRegionAvail().X - 3 * 3f) / 4f;
        // The two arrays are parallel: entry k pairs a caption with the file suffix used to build
        // its texture path.
        string[] atlNames = { "diffuse", "normal", "spec", "emissive" }; string[] atlSfx = { "d", "n", "s", "e" };
        for (int k = 0; k < 4; k++)
        {
            if (k > 0) ImGui.SameLine(0f, 3f);
            ImGui.BeginGroup();
            // A missing texture is drawn as an empty Dummy of the same size, so the row keeps its
            // layout.
            var srv = renderer.Textures.Get(PaintTexPath(o, ts, atlSfx[k]));
            if (srv is not null) ImGui.Image(imgui.IdOf(srv), new Vector2(ap, ap));
            else ImGui.Dummy(new Vector2(ap, ap));
            // IsItemHovered tests the last item, the image or the dummy. The srv check keeps the
            // enlarged tooltip to real textures.
            if (ImGui.IsItemHovered() && srv is not null)
            { ImGui.BeginTooltip(); ImGui.Image(imgui.IdOf(srv), new Vector2(360f, 360f)); ImGui.EndTooltip(); }
            Ui.TextDisabled(atlNames[k]);
            ImGui.EndGroup();
        }

        ImGui.Separator();

        // ---- image textures: size and result -------------------------------------------
        Ui.TextDisabled("Textures");
        // IndexOf returns -1 when ts.Size is not in PaintSizes. Math.Max then falls back to the
        // first entry instead of passing -1 to the combo.
        int curIdx = Math.Max(0, Array.IndexOf(PaintSizes, ts.Size));
        ImGui.SetNextItemWidth(-90f);
        // Resizing only happens when the picked size differs from the current one. The undo
        // history is cleared along with it and the textures are uploaded again.
        if (ImGui.Combo("Working res.", ref curIdx, PaintSizes.Select(s => s + " px").ToArray(), PaintSizes.Length))
            if (PaintSizes[curIdx] != ts.Size) { ts.Resize(o.Mesh, PaintSizes[curIdx], aoRays); paintUndo.Clear(); UploadPaint(o, ts, true); SetStatus($"Painting at {ts.Size} px (the export size stays {ts.ExportSize})."); }
        Theme.Tip("Paint finer at 2048 / 4096: the export is reduced cleanly to the export size.");
        int[] exSizes = { 512, 1024, 2048 };
        // Uses the same -1 fallback, so an unlisted export size shows as 512 until another one is
        // picked.
        int exIdx = Math.Max(0, Array.IndexOf(exSizes, ts.ExportSize));
        ImGui.SetNextItemWidth(-90f);
        if (ImGui.Combo("Export size", ref exIdx, exSizes.Select(s => s + (s == 1024 ? " (GTA)" : "") + " px").ToArray(), exSizes.Length))
            ts.ExportSize = exSizes[exIdx];
        int fmt = (int)ts.ExportFormat;
        ImGui.SetNextItemWidth(-90f); if (ImGui.Combo("Files", ref fmt, FormatNames, FormatNames.Length)) ts.ExportFormat = (PaintExportFormat)fmt;
        Theme.Tip("The DDS files are always written (the scene and the GTA export use them). Sollumz: PNG in one folder per model.");
        if (ts.HasAlpha)
        {
            Ui.TextColored(new Vector4(0.6f, 0.8f, 1f, 1f), "Transparency painted: DXT5 diffuse.");
            // shs and the display labels are parallel. An unknown AlphaShader shows as the blended
            // entry.
            string[] shs = { "normal_spec_decal", "cutout_hard" }; int shIdx = Math.Max(0, Array.IndexOf(shs, ts.AlphaShader));
            ImGui.SetNextItemWidth(-90f); if (ImGui.Combo("Alpha shader", ref shIdx, new[] { "Blended (normal_spec_decal)", "Cut out (cutout_hard)" }, 2)) ts.AlphaShader = shs[shIdx];
        }
        if (ts.HasEmissive)
        {
            Ui.TextColored(new Vector4(1f, 0.85f, 0.4f, 1f), "Emissive painted: _e texture written.");
            if (ImGui.Button("Emissive faces -> GTA emissive shader + white vertex colours", new Vector2(-1f, 0f))) ApplyEmissiveFaces(o, ts);
        }
        ImGui.Spacing();
        // Saves the textures with false as the second argument, whereas stopping the paint mode
        // below passes true.
        if (Theme.Toggle("SAVE GTA TEXTURES", true, new Vector2(-1f, 32f))) BakePaint(o, false);
        Ui.TextDisabled("Also done when you save the scene or export to GTA."); Ui.TextDisabled(PaintDir);
        // The folder is opened only if it exists, and any failure to start explorer is ignored.
        if (ImGui.SmallButton("Open the folder") && Directory.Exists(PaintDir)) { try { Process.Start("explorer.exe", PaintDir); } catch { } }

        ImGui.Separator();
        if (ImGui.Button("Stop painting this object (keeps the textures)", new Vector2(-1f, 0f)))
        { BakePaint(o, true); foreach (var q in o.Paint!.Sets) foreach (string s in new[] { "d", "n", "s", "e" }) { renderer.Textures.RemoveDynamic(PaintTexPath(o, q, s)); renderer.Textures.Reload(PaintTexPath(o, q, s)); } o.Paint = null; o.PaintFile = null; paintMode = false; }
    }

    /// <summary>
    /// The shelf shows only in paint mode with a current set while editing at object level.
    /// </summary>
    private bool PaintShelfVisible => paintMode && CurSet is not null && Level == SubObject.Object;
}
