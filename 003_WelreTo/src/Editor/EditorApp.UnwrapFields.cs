/*
 * Draws the stack-list panel for a UV-unwrap modifier, runs its UV operations, draws its seams in
 * the viewport, and prepares the model-export dialog. UnwrapFields either works inside the
 * modifier's Face/Edge sub-object level or offers to enter it, and every UV button goes through
 * UnwrapOp, which wraps the work in an undoable Do step and picks the mesh and faces it acts on.
 * Inside editing an op changes the live mesh; otherwise the stack below the modifier is evaluated,
 * passed to BeginEdit, and the result is kept with StoreUv. ModelRoots and ModelFileName serve the
 * export side, and OpenModelExport resets the mx* dialog state and pre-checks the roots of the
 * selection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using SharpDX.Direct3D;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using ImGuiNET;
using WelreTo.Core;
using WelreTo.Core.Addons;
using WelreTo.Core.Gta.Export;
using WelreTo.Core.Mesh;
using WelreTo.Core.Modifiers;
using WelreTo.Core.Scenes;
using WelreTo.Rendering;
using WelreTo.UI;
using static WelreTo.UI.Theme;
using static WelreTo.UI.Ui;

namespace WelreTo.Editor;

public sealed partial class EditorApp : IDisposable, IAddonHost
{
    /// <summary>The UV-unwrap modifier's own UI, drawn in the stack list. While editing it the object is in the
    /// modifier's *Face* (or *Edge*) level.</summary>
    private void UnwrapFields(SceneObject o, int index, UnwrapUvwModifier uw)
    {
        // Editing is true only when this exact stack entry is open for edit on the current object
        // at a sub-object level; editing another entry of the same stack counts as not editing.
        var editing = o.ModEdit != null && o.ModEdit.Index == index && Current == o && Level != SubObject.Object;
        // Two buttons share a row with a 4 px gap, so each gets half of what remains; 300 px
        // available gives 148 px each.
        var halfW = (ImGui.GetContentRegionAvail().X - 4) / 2;

        if (editing)
        {
            if (Toggle("Faces##uwl", Level == SubObject.Face, new Vector2(halfW, 0))) SetLevelDirect(SubObject.Face);
            ImGui.SameLine(0, 4);
            if (Toggle("Edges (seams)##uwl", Level == SubObject.Edge, new Vector2(halfW, 0))) SetLevelDirect(SubObject.Edge);
            if (ImGui.Button("UV Editor##uw2", new Vector2(halfW, 0))) OpenUvEditor();
            ImGui.SameLine(0, 4);
            if (ImGui.Button("Done##uw", new Vector2(halfW, 0)))
            {
                EndModifierEdit(o);
                // Leaving edit also drops the UV editor's open flag, so it does not stay open on a
                // modifier that is no longer being edited.
                uvOpen = false;
            }
        }
        else
        {
            if (ImGui.Button("Open UV Editor##uw", new Vector2(-1, 0)))
            {
                // Edit mode is entered in Face level before the editor opens, so the editor starts
                // with face selection available.
                EditModifier(o, index, SubObject.Face);
                OpenUvEditor();
            }
            Theme.Tip("Edit the UVs of this step: select faces, move / scale islands, Peel, Relax, Stitch.");
        }

        Label("Unwrap", TextDim);
        ImGui.SetNextItemWidth(-1);
        // Changing the angle only marks the document dirty; it is read later by Auto Unwrap, Peel
        // and Smart Project.
        if (ImGui.SliderFloat("##uwang", ref uw.AngleLimit, 10f, 89f, "Seam angle %.0f°")) Dirty = true;

        if (ImGui.Button("Auto Unwrap##uw", new Vector2(-1, 26)))
        {
            UnwrapOp(o, index, uw, "Auto Unwrap", (m, faces, mod) =>
            {
                var (charts, geo) = UvUnfold.AutoUnwrap(m, mod.AngleLimit, faces);
                // Old seams are dropped when both end vertices belong to one of the faces being
                // unwrapped; seams elsewhere survive, the new ones are added and Distinct removes
                // duplicates.
                var keep = mod.SeamSet().Where(e => !faces.Any(f =>
                    m.Faces[f].V.Contains(e.A) && m.Faces[f].V.Contains(e.B))).ToList();
                mod.SetSeams(keep.Concat(geo).Distinct());
                // Islands are scaled to the modifier's density before Pack arranges them.
                UvTools.SetDensity(m, faces, mod.Density, mod.TextureSize);
                UvTools.Pack(m, faces);
                SetStatus($"Auto Unwrap: {charts} charts, {geo.Count} seams.");
            });
        }
        Theme.Tip("Solrotix Auto UV chain: automatic seams (sharp edges, materials, tubes and closed shapes " +
                  "cut), unfold, same texel density, pack.");
        if (ImGui.Button("Peel##uw", new Vector2(halfW, 0)))
        {
            UnwrapOp(o, index, uw, "Peel", (m, faces, mod) =>
            {
                var cuts = mod.SeamSet();
                // With no marked seams, Peel cuts along automatic seams for this run only; they
                // are not written back to the modifier.
                if (cuts.Count == 0) cuts = UvUnfold.AutoSeams(m, mod.AngleLimit, faces);
                int charts = UvUnfold.Unwrap(m, cuts, faces);
                SetStatus($"Peel: {charts} chart(s) unfolded along the seams.");
            });
        }
        Theme.Tip("Unfolds the faces along the seams (least squares conformal), then packs.");
        ImGui.SameLine(0, 4);
        if (ImGui.Button("Smart Project##uw", new Vector2(halfW, 0)))
        {
            UnwrapOp(o, index, uw, "Smart Project", (m, faces, mod) =>
                UvUnwrap.SmartProject(m, mod.AngleLimit, onlyFaces: faces));
        }
        if (ImGui.Button("Relax##uw", new Vector2(halfW, 0)))
        {
            UnwrapOp(o, index, uw, "Relax", (m, faces, mod) => UvUnfold.Relax(m, faces));
        }
        Theme.Tip("Evens out stretched UVs (edge lengths pulled toward the 3D lengths).");
        ImGui.SameLine(0, 4);
        // Stitch is enabled only while editing because it works from selected faces, and outside
        // editing UnwrapOp passes every face.
        ImGui.BeginDisabled(!editing);
        if (ImGui.Button("Stitch##uw", new Vector2(halfW, 0)))
        {
            UnwrapOp(o, index, uw, "Stitch", (m, faces, mod) =>
            {
                int n = UvUnfold.Stitch(m, faces);
                // A count of zero means nothing was stitched, and the status explains which
                // selection is needed.
                SetStatus(n > 0 ? $"Stitched {n} island(s) onto the biggest one."
                                : "Stitch: select faces in two islands that share an edge.");
            });
        }
        ImGui.EndDisabled();
        Theme.Tip("Select faces of two islands that touch in 3D: the smaller island moves onto " +
                  "the bigger one and their edge is welded.");
        if (ImGui.Button("Pack##uw", new Vector2(-1, 0)))
        {
            UnwrapOp(o, index, uw, "Pack", (m, faces, mod) => UvTools.Pack(m, faces));
        }

        Label("Texel density", TextDim);
        ImGui.SetNextItemWidth(halfW);
        if (ImGui.DragFloat("##uwden", ref uw.Density, 2f, 16f, 4096f, "%.0f px/m")) Dirty = true;
        ImGui.SameLine(0, 4);
        ImGui.SetNextItemWidth(-1);
        // The combo index is looked up from TextureSize: 2048 gives 3, while an unlisted size such
        // as 300 gives -1 and is shown as 1024 without changing TextureSize until a choice is
        // made.
        var ts = Array.IndexOf(new[] { 256, 512, 1024, 2048, 4096 }, uw.TextureSize);
        if (ts < 0) ts = 2;
        if (ImGui.Combo("##uwts", ref ts, ["256", "512", "1024", "2048", "4096"], 5))
        {
            uw.TextureSize = new[] { 256, 512, 1024, 2048, 4096 }[ts];
            Dirty = true;
        }
        if (ImGui.Button("Set density##uw", new Vector2(halfW, 0)))
        {
            UnwrapOp(o, index, uw, "Set Texel Density",
                (m, faces, mod) => UvTools.SetDensity(m, faces, mod.Density, mod.TextureSize));
        }
        ImGui.SameLine(0, 4);
        if (ImGui.Button("Measure##uw", new Vector2(halfW, 0)))
        {
            // Measure reads the live mesh while editing; otherwise it evaluates the stack below
            // this modifier, from the edit base when one exists, and passes it through BeginEdit.
            // It bypasses Do, so it is not undoable and leaves Dirty unset.
            PolyMesh mes = editing ? o.Mesh
                : uw.BeginEdit(ModifierStack.Evaluate(o.ModEdit?.Base ?? o.Mesh,
                    o.FullStack.Take(index).ToList(), false, false));
            // The measured density over all faces is rounded to whole px/m before it replaces the
            // stored value.
            uw.Density = MathF.Round(UvTools.TexelDensity(mes, Enumerable.Range(0, mes.Faces.Count),
                uw.TextureSize));
        }

        var seamData = uw.Seams;
        // Two array entries make one seam, so a length of 6 shows as 3 seams; null shows 0.
        Label($"Seams ({(seamData == null ? 0 : seamData.Length / 2)})", TextDim);
        // Marking and clearing use the edge selection, so they work only in this modifier's Edge
        // level.
        ImGui.BeginDisabled(!editing || Level != SubObject.Edge);
        if (ImGui.Button("Mark selected##uws", new Vector2(halfW, 0)))
            Do("Mark Seams", () => uw.SetSeams(uw.SeamSet().Union(SubSel(o).Edges)));
        ImGui.SameLine(0, 4);
        if (ImGui.Button("Clear selected##uws", new Vector2(halfW, 0)))
            Do("Clear Seams", () =>
            {
                var keep = uw.SeamSet();
                keep.ExceptWith(SubSel(o).Edges);
                uw.SetSeams(keep);
            });
        ImGui.EndDisabled();
        if (ImGui.Button("Seams from islands##uws", new Vector2(halfW, 0)))
        {
            UnwrapOp(o, index, uw, "Seams from UV Islands",
                (m, faces, mod) => mod.SetSeams(UvUnfold.SeamsFromUv(m)));
        }
        ImGui.SameLine(0, 4);
        if (ImGui.Button("Clear all##uws", new Vector2(halfW, 0)))
            Do("Clear Seams", () => uw.Seams = null);

        // Warning text is shown in orange under the controls.
        if (uw.Warning != null) TextColored(new Vector4(1f, .6f, .25f, 1f), uw.Warning);
    }

    /// <summary>Applies a UV op to the selected faces while the modifier is being edited in Face level (else to
    /// the whole mesh); outside editing the result is stored as the modifier's baked UVs.</summary>
    private void UnwrapOp(SceneObject o, int index, UnwrapUvwModifier uw, string name,
        Action<PolyMesh, ISet<int>, UnwrapUvwModifier> op)
    {
        Do(name, () =>
        {
            // Inside this modifier's edit, selected faces are used only in Face level with a
            // non-empty selection; any other case, including Edge level, takes every face.
            if (o.ModEdit != null && o.ModEdit.Index == index)
            {
                var sel = SubSel(o).Faces;
                ISet<int> faces = Level == SubObject.Face && sel.Count > 0
                    ? sel.ToHashSet() : Enumerable.Range(0, o.Mesh.Faces.Count).ToHashSet();
                op(o.Mesh, faces, uw);
                // The mesh was changed in place, so the object is touched before returning.
                o.Touch();
                return;
            }
            // An edit on another modifier is ended first, before o.Mesh is read as the base of the
            // stack.
            if (o.ModEdit != null) EndModifierEdit(o, false);
            // Only modifiers below index are evaluated; for index 0 the list is empty and the
            // plain mesh is the input.
            var baked = ModifierStack.Evaluate(o.Mesh, o.Modifiers.Take(index).ToList(), false, false);
            var m = uw.BeginEdit(baked);
            op(m, Enumerable.Range(0, m.Faces.Count).ToHashSet(), uw);
            // The result becomes the modifier's baked UVs.
            uw.StoreUv(m);
            o.Touch();
        });
    }

    /// <summary>Seams of the unwrap modifier being edited, drawn as red edges over the viewport.</summary>
    private void DrawModifierSeams(SceneObject o)
    {
        // Nothing is drawn without an object, without an edited unwrap modifier, or without seams.
        var um = o?.EditedModifier as UnwrapUvwModifier;
        if (um?.Seams == null) return;
        var W = o.World;
        var col = new Vector4(1f, .25f, .2f, 1f);
        foreach (var e in um.SeamSet())
        {
            // Seam vertices past the current vertex count are skipped: seam 98–120 on a 100-vertex
            // mesh is not drawn.
            if (e.A >= o.Mesh.Verts.Count || e.B >= o.Mesh.Verts.Count) continue;
            // Endpoints are moved into world space with the object's World matrix.
            lines.Line(Vector3.Transform(o.Mesh.Verts[e.A], W), Vector3.Transform(o.Mesh.Verts[e.B], W), col);
        }
    }

    /// <summary>The exportable models: scene roots with geometry of their own, or model roots whose
    /// descendants hold geometry.</summary>
    private List<SceneObject> ModelRoots()
        => Scene.Objects.Where(o => Scene.Parent(o) == null
                && o.GtaType is GtaObjectType.None or GtaObjectType.Model)
            .Where(o => o.GtaType == GtaObjectType.Model ? Scene.Descendants(o).Any(d => d.Mesh?.Faces.Count > 0)
                                                         : o.Mesh?.Faces.Count > 0)
            .ToList();

    /// <summary>
    /// The on-disk file name of an exported model: no LOD suffix, so the LODs of one model share a name.
    /// </summary>
    private static string ModelFileName(SceneObject o)
    {
        var name = o.Name;
        // A pasted LOD ("Building_high_0") exports as the same building: the tier is not part of the name.
        var lod = System.Text.RegularExpressions.Regex.Match(name, @"^(.+)_(high|med|low|vlow)_\d+$",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        // Only plain objects lose the tier: "Building_high_0" becomes "Building", while
        // "Building_high" without digits, or a Model-type object, keeps its full name.
        if (lod.Success && o.GtaType == GtaObjectType.None)
            name = lod.Groups[1].Value;
        return TextureBank.SafeName(name);
    }

    /// <summary>Opens the export-models dialog with the models of the selection checked.</summary>
    public void OpenModelExport()
    {
        mxOpen = true;
        mxPage = 0;
        mxResult = null;
        // Page, last result and checks are reset on each open, while the folder is kept.
        mxChecked.Clear();
        var roots = ModelRoots();
        // Start with the selection checked (else everything).
        var selRoots = SelObjects().Select(o =>
        {
            // The parent chain is walked to the top, so selecting a child checks its model root.
            var r = o; SceneObject c;
            while ((c = Scene.Parent(r)) != null) r = c;
            return r;
        }).Select(o => o.Id).ToHashSet();
        foreach (var o in roots)
            if (selRoots.Count == 0 || selRoots.Contains(o.Id)) mxChecked.Add(o.Id);
        // The folder from a previous open wins, then the scene's output folder, then the default.
        mxFolder ??= Scene.Gta.OutputFolder;
        if (string.IsNullOrEmpty(mxFolder)) mxFolder = DefaultExportFolder();
    }
}
