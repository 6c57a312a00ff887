using System;
using System.Numerics;
using System.Windows.Forms;
using ImGuiNET;
using WelreTo.Core.Mesh;
using WelreTo.Core.Modifiers;
using WelreTo.Core.Scenes;
using WelreTo.Rendering;
using WelreTo.UI;

namespace WelreTo.Editor;

/// <summary>
/// The modal tools (loop cut, knife, quick slice, target weld), their
/// confirm and cancel, their preview lines and overlays, and editing a
/// step of the modifier stack.
/// </summary>
public sealed partial class EditorApp
{
    // ---------------------------- Knife and Loop Cut ----------------------------

    /// <summary>Loop cut: hover an edge, LMB cuts a loop across its ring.
    /// Tab chooses the direction; wheel sets how many loops.</summary>
    private void LoopCutMouse(Viewport hv)
    {
        var ob = Current;
        if (ob == null) { CancelModal(); return; }

        // Over a panel the hover is left unchanged, so the preview stays put while the cursor
        // passes over the UI, and the click below is ignored.
        var overUi = ImGui.GetIO().WantCaptureMouse;   // the cursor is over a panel
        if (hv == null)
        {
            modal.Hover = null;
            modal.Preview.Clear();
            // Resetting the key forces a rebuild when the cursor comes back, even over the same
            // edge and count.
            loopPreviewKey = "";
        }
        else if (!overUi)
        {
            var pick = EdgeUnder(hv, ob, hv.Local(Input.Mouse), 14f, null, false);
            // Tab toggles which way the loop goes.
            if (pick is { } hit && loopCross)
            {
                var across = MeshOps.CrossEdge(ob.Mesh, hit);
                // CrossEdge may find no edge across, for example on a border; the hovered edge is
                // kept then, so Tab never leaves nothing under the cursor.
                if (across != null) pick = across;
            }
            modal.Hover = pick;
        }

        // The preview is rebuilt only when the edge, the count or the mesh changed.
        var key = modal.Hover is { } k ? $"{k.A}/{k.B}/{loopCuts}/{ob.Version}" : "";
        if (key != loopPreviewKey)
        {
            loopPreviewKey = key;
            modal.Preview.Clear();
            if (modal.Hover is { } e)
            {
                var xform = ob.World;
                // The preview comes in mesh space and is drawn in world space, so each end is
                // moved by the object's world matrix.
                foreach (var (a, b) in MeshOps.LoopCutPreview(ob.Mesh, e, loopCuts))
                    modal.Preview.Add((Vector3.Transform(a, xform),
                                       Vector3.Transform(b, xform)));   // yellow to match the cut
            }
        }

        modal.Header = modal.Hover == null
            ? "Loop Cut: hover an edge"
            : "Loop Cut: click to cut (" + loopCuts + " loop" + (loopCuts > 1 ? "s" : "") + ")";
        SetStatus(modal.Header + "    LMB cut · wheel / + - loops · Tab direction · RMB/Esc cancel");

        if (Input.Pressed(MouseButtons.Left) && modal.Hover is { } edge && !overUi)
        {
            // The lambda runs after this frame, when loopCuts may already have changed through the
            // wheel or keys; the local copy keeps the count the user saw in the preview.
            var cuts = loopCuts;           // DoMesh runs later: take the values now
            // Clearing the kind before DoMesh ends the modal at once, so the same click is not
            // handled again next frame and the tool cannot cut twice.
            modal.Kind = ModalKind.None;
            DoMesh("Loop Cut", (o, m, s) =>
            {
                var cut = MeshOps.LoopCut(m, edge, cuts);           // all the loops at once
                Level = SubObject.Edge;
                s.Edges = cut;
                SetStatus($"Loop cut: {cut.Count} new edges");
            });
            // The lambda sets the level too, but later; doing it here as well keeps the rest of
            // this frame from running at object level.
            if (Level == SubObject.Object) Level = SubObject.Edge;
        }
        else if (Input.Pressed(MouseButtons.Right))
        {
            CancelModal();
        }
    }

    /// <summary>Knife and QuickSlice: the first click starts the line, the second cuts along the
    /// plane the line makes with the view (world axes: the nearest axis plane through the line).
    /// The knife cuts the faces the line crosses on screen (V: only those facing the view),
    /// QuickSlice the whole object or its selected faces. The tool stays on for the next cut.</summary>
    private void KnifeMouse(Viewport? hv)
    {
        var ob = Current;
        if (ob?.Mesh == null) { CancelModal(); return; }
        if (hv == null || ImGui.GetIO().WantCaptureMouse) return;
        if (Input.Pressed(MouseButtons.Right)) { CancelModal(); return; }
        if (!Input.Pressed(MouseButtons.Left)) return;
        if (!knifeA.HasValue) { knifeA = Input.Mouse; return; }
        Vector2 a = knifeA.Value, b = KnifeEnd();
        knifeA = null;
        if (Vector2.Distance(a, b) < 2f) return;
        var vp = modal.Vp;
        Ray ra = RayAt(vp, a), rb = RayAt(vp, b), rm = RayAt(vp, (a + b) / 2f);
        Vector3 da = Vector3.Normalize(ra.Direction), db = Vector3.Normalize(rb.Direction);
        var n = Vector3.Cross(rb.Origin + db - ra.Origin - da, da);
        if (n.LengthSquared() < 1e-12f) return;
        var p = ra.Origin;
        if (modal.Kind == ModalKind.Knife && knifeWorld)
        {
            var an = Vector3.Abs(n);
            n = an.X >= an.Y && an.X >= an.Z ? Vector3.UnitX : an.Y >= an.Z ? Vector3.UnitY : Vector3.UnitZ;
            // Through the surface under the middle of the line, else the point of that ray nearest
            // the object.
            var md = Vector3.Normalize(rm.Direction);
            var (lo, hi) = ob.FastWorldBounds();
            p = Picking.PickFace(ob, ref rm, false, false) is { } hit ? hit.Point
                : rm.Origin + md * Vector3.Dot((lo + hi) / 2f - rm.Origin, md);
        }
        Matrix4x4.Invert(ob.World, out var inv);
        var pl = Vector3.Transform(p, inv);
        var nl = Vector3.TransformNormal(n, Matrix4x4.Transpose(ob.World));
        ISet<int>? faces = null;
        if (modal.Kind == ModalKind.QuickSlice)
        {
            if (Level is SubObject.Polygon or SubObject.Element && SubSel(ob).Faces.Count > 0) faces = new HashSet<int>(SubSel(ob).Faces);
        }
        else
        {
            var sp = ScreenVerts(vp, ob);
            Vector2 la = vp.Local(a), lb = vp.Local(b);
            var fwd = vp.Camera.Forward;
            faces = new HashSet<int>();
            for (int fi = 0; fi < ob.Mesh.Faces.Count; fi++)
            {
                var fv = ob.Mesh.Faces[fi].V;
                if (fv.Any(v => !sp.Ok[v])) continue;
                if (knifeVisibleOnly)
                {
                    var c = Vector3.Transform(ob.Mesh.FaceCenter(fi), ob.World);
                    var view = vp.Camera.Ortho ? -fwd : vp.Camera.Eye - c;
                    if (Vector3.Dot(Vector3.TransformNormal(ob.Mesh.FaceNormal(fi), Matrix4x4.Transpose(inv)), view) <= 0f) continue;
                }
                if (SegmentCrossesPolygon(la, lb, fv.Select(v => sp.P[v]).ToArray())) faces.Add(fi);
            }
            if (faces.Count == 0) { SetStatus("Knife: the line crosses no face."); return; }
        }
        var name = modal.Kind == ModalKind.Knife ? "Knife" : "QuickSlice";
        DoMesh(name, (o, m, s) =>
        {
            var cut = MeshOps.Slice(m, pl, nl, faces);
            SetStatus($"{name}: {cut.Count} new edges");
        });
    }

    /// <summary>Whether the segment a-b touches the screen polygon: an end inside it, or a
    /// crossing with one of its sides.</summary>
    private static bool SegmentCrossesPolygon(Vector2 a, Vector2 b, Vector2[] poly)
    {
        static float Cross(Vector2 o, Vector2 p, Vector2 q) => (p.X - o.X) * (q.Y - o.Y) - (p.Y - o.Y) * (q.X - o.X);
        bool inside = false;
        for (int i = 0, j = poly.Length - 1; i < poly.Length; j = i++)
        {
            Vector2 p = poly[j], q = poly[i];
            if ((q.Y > a.Y) != (p.Y > a.Y) && a.X < (p.X - q.X) * (a.Y - q.Y) / (p.Y - q.Y) + q.X) inside = !inside;
            float d1 = Cross(a, b, p), d2 = Cross(a, b, q), d3 = Cross(p, q, a), d4 = Cross(p, q, b);
            if ((d1 > 0) != (d2 > 0) && (d3 > 0) != (d4 > 0)) return true;
        }
        return inside;
    }

    /// <summary>Target Weld: the first click takes the vertex under the mouse, the second welds it
    /// onto the vertex clicked then, which stays put. The tool stays on for the next weld.</summary>
    private void TargetWeldMouse(Viewport? hv)
    {
        var ob = Current;
        if (ob?.Mesh == null) { CancelModal(); return; }
        if (hv == null || ImGui.GetIO().WantCaptureMouse) return;
        // The nearest point within 12 px whose own spot on screen shows it (not behind the surface);
        // of points on the same pixel (a straight view through the mesh) the last one counts.
        var sp = ScreenVerts(hv, ob);
        var mp = hv.Local(Input.Mouse);
        float best = 12f;
        twHover = -1;
        for (int v = 0; v < sp.P.Length; v++)
        {
            float d = Vector2.Distance(sp.P[v], mp);
            if (sp.Ok[v] && d < best + 0.01f && (XRay || NotBehind(hv, Vector3.Transform(ob.Mesh.Verts[v], ob.World), FrontDepth(hv, ob, sp.P[v]))))
            { best = d; twHover = v; }
        }
        if (Input.Pressed(MouseButtons.Right)) { CancelModal(); return; }
        if (!Input.Pressed(MouseButtons.Left) || twHover < 0) return;
        if (twSrc < 0 || twSrc == twHover) { twSrc = twHover; return; }
        int src = twSrc, dst = twHover;
        twSrc = twHover = -1;
        DoMesh("Target Weld", (o, m, s) => MeshOps.TargetWeld(m, src, dst));
    }

    /// <summary>LMB or Enter confirms the active modal.</summary>
    private void ConfirmModal()
    {
        if (modal.Kind == ModalKind.Wall) { FinishWall(false); return; }
        if (modal.Kind == ModalKind.Line) { FinishLine(false); return; }
        if (modal.Kind == ModalKind.Opening) { ConfirmOpening(); return; }
        // A loop cut is made by the click itself, so there is nothing left to confirm here; Enter
        // only leaves the tool.
        if (modal.Kind == ModalKind.LoopCut) { CancelModal(); return; }
        if (modal.Kind is ModalKind.Knife or ModalKind.Cut or ModalKind.QuickSlice
                       or ModalKind.TargetWeld or ModalKind.FfdLattice)
        {
            // These tools commit each click as it happens, so confirming only clears their
            // transient state and sets no Dirty flag, status or remembered op.
            modal.Kind = ModalKind.None;     // every step was committed as it happened
            twSrc = -1;
            ffdDragging = false;
            wpStroke = false;
            return;
        }
        if (modal.Kind is ModalKind.Extrude or ModalKind.Inset or ModalKind.Chamfer)
            RememberMeshOp();
        modal.Kind = ModalKind.None;
        FinishPointsOnly();
        Dirty = true;
        lastAdd = null;
        SetStatus(modal.Header);
    }

    /// <summary>Esc or RMB puts everything back.</summary>
    private void CancelModal()
    {
        var kind = modal.Kind;
        modal.Kind = ModalKind.None;
        twSrc = -1;
        ffdDragging = false;
        ffdBox = null;
        switch (kind)
        {
            case ModalKind.Translate:
            case ModalKind.Rotate:
            case ModalKind.Scale:
                RestoreOriginals();
                FinishPointsOnly();
                // Translate, rotate and scale push an Undo step when they begin, so a cancelled
                // move must also drop that step, or undo would replay a change that was reverted.
                Undo.DropLast();          // the move never happened
                break;
            case ModalKind.Extrude:
            case ModalKind.Inset:
            case ModalKind.Chamfer:
                // The op already changed the mesh: put the old one and its
                // selection back by hand, then the Undo step goes too.
                modal.Obj.Mesh = modal.BaseMesh;
                // The selection indices refer to the old mesh, so the saved selection goes back
                // with it; keeping the current one would point at faces and edges that no longer
                // exist.
                subSel[modal.Obj.Id] = modal.BaseSel;
                modal.Obj.Touch();
                Undo.DropLast();
                break;
            case ModalKind.Wall:                     // nothing was made
                wallPts.Clear();
                break;
            case ModalKind.Line:
                linePts.Clear();                  // nothing was made
                snapMarker = null;
                break;
            case ModalKind.Opening:
                CancelOpening();                  // nothing was cut
                break;
        }
        SetStatus("Cancelled");
    }

    /// <summary>The tool's own lines, in world space.</summary>
    private void ModalPreviewLines()
    {
        if (modal.Kind == ModalKind.LoopCut)
        {
            var yellow = new Vector4(1f, 0.85f, 0.1f, 1f);
            foreach (var (p, q) in modal.Preview) lines.Line(p, q, yellow);
        }
        if (modal.Kind is ModalKind.Translate or ModalKind.Rotate or ModalKind.Scale
            && modal.Axis >= 0)
        {
            var col = modal.Axis == 0 ? new Vector4(0.95f, 0.25f, 0.3f, 1f)     // X red
                    : modal.Axis == 1 ? new Vector4(0.45f, 0.85f, 0.2f, 1f)     // Y green
                    :                   new Vector4(0.3f, 0.55f, 1f, 1f);       // Z blue
            var d = modal.Axes[modal.Axis];
            if (modal.Plane)
            {
                // The free plane: its two in-plane axes, both ways.
                var u = modal.Axes[(modal.Axis + 1) % 3] * 2000f;
                var v = modal.Axes[(modal.Axis + 2) % 3] * 2000f;
                lines.Line(modal.Pivot - u, modal.Pivot + u, col * 0.8f);
                lines.Line(modal.Pivot - v, modal.Pivot + v, col * 0.8f);
            }
            else
                lines.Line(modal.Pivot - d * 2000f, modal.Pivot + d * 2000f, col);
        }
        if (modal.Kind == ModalKind.Extrude)
        {
            // The extrusion direction through the pivot.
            lines.Line(modal.Pivot - modal.Normal * 2000f, modal.Pivot + modal.Normal * 2000f,
                new Vector4(0.3f, 0.75f, 1f, 1f));
        }
        WallPreviewLines();
        LinePreviewLines();
        OpeningLines();
    }

    /// <summary>The modal's screen-space extras in one viewport: the tool
    /// panels, the header, the pivot line, the knife and slice lines and the
    /// target weld markers.</summary>
    private void ModalOverlay(ImDrawListPtr dl, Viewport vp)
    {
        ExtrudeHandleOverlay(dl, vp);
        OpeningOverlay(dl, vp);
        var isActive = ReferenceEquals(vp, Viewports[ActiveViewport]);
        if (modal.Kind == ModalKind.Opening && isActive) OpeningPanel();
        if (isActive)
        {
            LoopCutPanel();
            KnifePanel();
        }
        // The panels above draw even with no modal active, since their tools have settings of
        // their own; the header and markers that follow belong to an active modal, in the active
        // viewport only.
        if (modal.Kind == ModalKind.None || !isActive) return;

        var header = modal.Header;
        if (string.IsNullOrEmpty(header)) return;
        var size = ImGui.CalcTextSize(header);
        var at = new Vector2(vp.X + (vp.W - size.X) / 2f, vp.Y + 6f);
        dl.AddRectFilled(at - new Vector2(8f, 3f), at + size + new Vector2(8f, 3f), 0xD0202020u, 2f);
        dl.AddText(at, ImGui.ColorConvertFloat4ToU32(Theme.Gold), header);

        if (modal.Kind is ModalKind.Rotate or ModalKind.Scale or ModalKind.Inset or ModalKind.Chamfer)
            dl.AddLine(modal.PivotScreen, Input.Mouse, 0x80FFFFFFu, 1f);

        if (modal.Kind == ModalKind.Knife && knifeA.HasValue)
            dl.AddLine(knifeA.Value, KnifeEnd(), 0xFF40E0FFu, 2f);

        if (modal.Kind == ModalKind.QuickSlice && knifeA.HasValue)
        {
            var start = knifeA.Value;
            var end = KnifeEnd();
            var dir = end - start;
            // Below one pixel the direction cannot be normalised safely, so only the two end dots
            // are drawn.
            if (dir.LengthSquared() > 1f)
            {
                // The slice runs across the whole viewport.
                dir = Vector2.Normalize(dir) * (vp.W + vp.H) * 2f;
                dl.PushClipRect(new Vector2(vp.X, vp.Y), new Vector2(vp.X + vp.W, vp.Y + vp.H), true);
                dl.AddLine(start - dir, end + dir, 0xC040E0FFu, 1.5f);
                dl.PopClipRect();
            }
            dl.AddCircleFilled(start, 4f, 0xFF40E0FFu);
            dl.AddCircleFilled(end, 4f, 0xFF40E0FFu);
        }

        if (modal.Kind == ModalKind.TargetWeld)
        {
            var ob = Current;
            if (ob != null && ob.Mesh != null)
            {
                var sc = ScreenVerts(vp, ob);
                Vector2 S(int n) => new Vector2(vp.X + sc.P[n].X, vp.Y + sc.P[n].Y);
                // Indices are checked against the projected points and their Ok flags, because a
                // vertex behind the camera or a stale index after a weld has no valid screen
                // point.
                if (twSrc >= 0 && twSrc < sc.P.Length && sc.Ok[twSrc])
                {
                    var from = S(twSrc);
                    // With no vertex under the cursor, the line follows the mouse instead.
                    var to = twHover >= 0 && twHover < sc.P.Length ? S(twHover) : Input.Mouse;
                    dl.AddLine(from, to, 0xFF40E0FFu, 2f);
                    dl.AddCircleFilled(from, 5f, 0xFF40E0FFu);
                }
                if (twHover >= 0 && twHover < sc.P.Length && sc.Ok[twHover])
                    dl.AddCircle(S(twHover), 8f, ImGui.ColorConvertFloat4ToU32(Theme.Gold), 16, 2f);
            }
        }

        FfdOverlay(dl, vp);
        WeightPaintOverlay(dl, vp);
        WallOverlay(dl, vp);
        LineOverlay(dl, vp);
    }

    // ---------------------------- Modifier editing ----------------------------

    /// <summary>The modifier picked in the object's stack, or -1.</summary>
    private int ActiveModifierIndex(SceneObject o)
    {
        // A stored index can outlive its modifier when the stack shrinks, so one past the end
        // counts as no selection.
        if (o == null || !activeModifier.TryGetValue(o.Id, out var index) || index >= o.FullStack.Count)
            return -1;
        return index;
    }

    /// <summary>Opens a step of the stack for editing at the given level: the
    /// tools then work on that step.</summary>
    public void EditModifier(SceneObject o, int index, SubObject level)
    {
        if (o == null || index < 0 || index >= o.FullStack.Count
            || !(o.FullStack[index] is IEditableModifier))
            return;
        // A running modal holds a mesh and selection of the step being left, so it is cancelled
        // before another step is opened.
        if (ModalActive) CancelModal();

        // Opening is an undoable step only when a different step is opened; choosing another level
        // of the same edit just changes the level.
        if (o.ModEdit == null || o.ModEdit.Index != index)
        {
            var name = o.FullStack[index].Name;
            Do("Edit " + name, () =>
            {
                o.BeginModifierEdit(index);
                // The sub-object selection belongs to the mesh that was shown before, so it is
                // cleared when the edited step changes.
                subSel.Remove(o.Id);
            });
        }
        activeModifier[o.Id] = index;

        if (!Selected.Contains(o.Id) || ActiveId != o.Id)
        {
            Selected.Clear();
            Selected.Add(o.Id);
            ActiveId = o.Id;
            SelectionChanged();
        }
        // The level is stored in lastEditLevel as well, which is kept as the last editing level
        // used.
        if (Level == SubObject.Object || Level != level)
        {
            Level = level;
            lastEditLevel = level;
        }
        SetStatus("Editing " + o.FullStack[index].Name + ": the tools work on this step of the stack. Tab or Done when finished.");
    }

    /// <summary>Commits the open modifier edit; optionally back to object level.</summary>
    public void EndModifierEdit(SceneObject o, bool toObjectMode = true)
    {
        if (o?.ModEdit == null) return;
        // Cancelling first keeps a half-done modal from being committed into the modifier.
        if (ModalActive) CancelModal();
        o.CommitModifierEdit();
        subSel.Remove(o.Id);
        if (toObjectMode && Current == o) Level = SubObject.Object;
    }

    /// <summary>An edit stays open only on the current object in a sub-object
    /// level; every other one is committed.</summary>
    private void ModEditGuard()
    {
        foreach (var ob in Scene.Objects)
        {
            if (ob.ModEdit == null) continue;
            // An edit left open on an object that is not current, or at object level, is committed
            // here; the open edit is then closed only through this path.
            if (ob != Current || Level == SubObject.Object)
            {
                ob.CommitModifierEdit();
                subSel.Remove(ob.Id);
            }
        }
    }

    /// <summary>The Edit Poly modifier's panel: level buttons, and while the
    /// edit is open the geometry and selection tools.</summary>
    private void EditPolyFields(SceneObject o, int index, EditPolyModifier ep)
    {
        // Panel buttons count as editing only for this exact step of the current object at a
        // sub-object level; otherwise a click opens it.
        var editing = o.ModEdit != null && o.ModEdit.Index == index && Current == o
                      && Level != SubObject.Object;
        // Eight pixels are left for the gaps between the five buttons; the width splits the rest
        // into five.
        var w = (ImGui.GetContentRegionAvail().X - 8f) / 5f;
        for (int i = 0; i < PolyLevels.Length; i++)
        {
            if (i > 0) ImGui.SameLine(0f, 2f);
            var lv = PolyLevels[i];
            var name = lv switch
            {
                SubObject.Vertex => "Vertex",
                SubObject.Edge => "Edge",
                SubObject.Border => "Border",
                SubObject.Poly => "Poly",
                _ => "Element",
            };
            if (Theme.Toggle(name + "##eplv", editing && Level == lv, new Vector2(w, 0f)))
            {
                // Clicking the level that is already lit ends the edit, so each level button works
                // as a toggle.
                if (editing && Level == lv) EndModifierEdit(o, true);
                else EditModifier(o, index, lv);
            }
        }

        if (editing)
        {
            var half = (ImGui.GetContentRegionAvail().X - 4f) / 2f;
            Ui.Label("Edit Geometry", Theme.TextDim);
            if (ImGui.Button("Extrude##ep", new Vector2(half, 0f))) BeginModal(ModalKind.Extrude);
            ImGui.SameLine(0f, 4f);
            if (ImGui.Button("Bevel##ep", new Vector2(half, 0f))) BevelFaces(0.1f, -0.05f, false);
            if (ImGui.Button("Inset##ep", new Vector2(half, 0f))) BeginModal(ModalKind.Inset);
            ImGui.SameLine(0f, 4f);
            if (ImGui.Button("Chamfer##ep", new Vector2(half, 0f))) BeginModal(ModalKind.Chamfer);
            if (ImGui.Button("Connect##ep", new Vector2(half, 0f))) ConnectEdges();
            ImGui.SameLine(0f, 4f);
            if (ImGui.Button("Cut##ep", new Vector2(half, 0f))) BeginModal(ModalKind.Knife);
            if (ImGui.Button("QuickSlice##ep", new Vector2(-1f, 0f))) BeginModal(ModalKind.QuickSlice);
            Theme.Tip("Two clicks: slices the whole object (or the selected polygons) along the line, like a quick slice.");
            if (ImGui.Button("Weld##ep", new Vector2(half, 0f))) Weld(0.01f);
            ImGui.SameLine(0f, 4f);
            if (ImGui.Button("Collapse##ep", new Vector2(half, 0f))) Collapse();
            if (ImGui.Button("Target Weld##ep", new Vector2(-1f, 0f))) BeginModal(ModalKind.TargetWeld);
            Theme.Tip("Click a vertex, then the vertex to weld it onto (that one stays put).");
            MakePlanarUi();

            Ui.Label("Selection", Theme.TextDim);
            if (ImGui.Button("Loop##ep", new Vector2(half, 0f))) Loop();
            ImGui.SameLine(0f, 4f);
            if (ImGui.Button("Ring##ep", new Vector2(half, 0f))) Ring();

            var sel = SubSel(o);
            Ui.TextDisabled($"{o.Mesh.Verts.Count:N0} verts · {o.Mesh.Faces.Count:N0} polys · {sel.Count(Level)} selected");
            if (ImGui.Button("Done##ep", new Vector2(-1f, 0f))) EndModifierEdit(o, true);
            Theme.Tip("Ends the edit (Tab does the same). The result stays in this modifier.");
        }
        else
        {
            Ui.TextDisabled(ep.HasEdit
                ? $"Holds an edit: {ep.Result.FN.Length:N0} polys. Pick a level to go on editing."
                : "No edit yet: pick a level (or select this modifier and press Tab).");
            if (ep.HasEdit && ImGui.Button("Reset edits##ep", new Vector2(-1f, 0f)))
            {
                // Result, Origin and BasePos are cleared together inside one Undo step, so undo
                // brings back the whole edit.
                Do("Reset Edit Poly", () =>
                {
                    ep.Result = null;
                    ep.Origin = null;
                    ep.BasePos = null;
                    o.Touch();
                });
            }
        }

        if (ep.Warning != null)
            Ui.TextColored(new Vector4(1f, 0.6f, 0.25f, 1f), ep.Warning);
    }
}
