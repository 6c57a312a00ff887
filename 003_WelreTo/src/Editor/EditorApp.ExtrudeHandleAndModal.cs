/// The editor window: viewport, gizmo, inspector, toolbar, camera and input.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Windows.Forms;
using igNET = ImGuiNET.ImGui;
using MouseButtons = System.Windows.Forms.MouseButtons;
using WelreTo.Core.Mesh;
using WelreTo.Core.Scenes;
using WelreTo.Core.Addons;
using WelreTo.Core.Gta.Import;
using WelreTo.Core.Gta.Export;

using ImGuiNET;
using Vector2 = System.Numerics.Vector2;
using Vector3 = System.Numerics.Vector3;
using Vector4 = System.Numerics.Vector4;

namespace WelreTo.Editor;

public sealed partial class EditorApp : IDisposable, IAddonHost
{
    /// <summary>
    /// Left-button drag tracking flag; StartModalCommon sets it to false together with the
    /// box-select and right-button flags.
    /// </summary>
    private bool lmbTracking;

    #region Extrude handle

    // An arrow on a face selection that starts the extrude when dragged.
    // Drawn in the active viewport from the area-weighted centre of the
    // selected faces along their average normal.
    private bool ExtrudeHandle(Viewport vp, out Vector2 a, out Vector2 b,
                               out Vector3 pivot, out Vector3 normal)
    {
        // All outputs get defaults first, so every early return leaves them valid; false means
        // there is no arrow to draw or hit-test.
        a = b = default; pivot = normal = default;
        var obj = Current;
        // The arrow appears only at polygon or element level, and only while no modal, gizmo
        // transform, sculpt or paint mode is running.
        if (!Settings.ExtrudeArrow || obj == null || Level is not (SubObject.Polygon or SubObject.Element)
            || ModalActive || transforming || SculptMode || paintMode)
            return false;
        var sel = SubSel(obj).Faces;
        if (sel.Count == 0 || sel.Count > 20000) return false; // projecting a huge selection every frame is what sticks otherwise
        var mesh = obj.Mesh;
        var world = obj.World;
        var n = Vector3.Zero; var c = Vector3.Zero; float w = 0;
        foreach (var fi in sel)
        {
            // Face indices past the current face count are skipped rather than read.
            if (fi >= mesh.Faces.Count) continue;
            // Areas are clamped to 1e-6 so degenerate faces still count a little. For example,
            // faces of area 1 and 3 with centres at x=0 and x=4 give c.x = (0·1 + 4·3) / 4 = 3.
            float area = MathF.Max(mesh.FaceArea(mesh.Faces[fi]), 1e-6f);
            n += mesh.FaceNormal(fi) * area;
            c += mesh.FaceCenter(fi) * area;
            w += area;
        }
        // w stays zero only when every selected index was out of range.
        if (w <= 0) return false;
        c /= w;
        // Normals go through the transposed inverse of the world matrix so that they stay
        // perpendicular to the faces under non-uniform scale.
        Matrix4x4.Invert(world, out var inv);
        var localN = Vector3.TransformNormal(n, Matrix4x4.Transpose(inv));
        // Opposite faces of equal area cancel. For example, a slab's top and bottom faces sum to a
        // zero normal, so there is no direction to draw.
        if (localN.LengthSquared() < 1e-12f) return false;
        normal = Vector3.Normalize(localN);
        // The pivot is the area-weighted centre, moved from object space into world space.
        pivot = Vector3.Transform(c, world);
        // If the pivot can't be projected into this viewport, there is no arrow.
        if (!vp.Camera.Project(pivot, vp.W, vp.H, out var p0, out float d0)) return false;
        // PixelSize gives the world size of one pixel at the pivot's depth (depth 1 in ortho), so
        // the arrow is about 115 pixels long at any zoom.
        float px = vp.Camera.PixelSize(vp.H, vp.Camera.Ortho ? 1f : Vector3.Distance(vp.Camera.Eye, pivot));
        if (!vp.Camera.Project(pivot + normal * px * 115f, vp.W, vp.H, out var p1, out float d1)) return false;
        a = vp.ToScreen(p0); b = vp.ToScreen(p1);
        // When the normal points almost at the camera, the projected arrow is shorter than 12
        // pixels. It is hidden then because it would be too small to click.
        if (Vector2.Distance(a, b) < 12) return false;
        return true;
    }

    // LMB-down on the arrow starts the extrude modal; the mouse then drags it
    // and typing a number still overrides.
    private bool ExtrudeHandleInput(Viewport? hv, bool uiMouse)
    {
        // Hover is reset on every call, so it is false whenever the handle is unavailable or the
        // mouse is over the UI.
        extrudeHandleHover = false;
        if (hv == null || uiMouse) return false;
        // This recomputes the same geometry the overlay draws, so the hit test matches what is on
        // screen.
        if (!ExtrudeHandle(hv, out var a, out var b, out var _, out var __)) return false;
        var m = Input.Mouse;
        var d = b - a;
        // t is the mouse position projected onto segment a→b and clamped to 0..1. ExtrudeHandle
        // guarantees the segment is at least 12 pixels long, so the division is safe.
        float t = Math.Clamp(Vector2.Dot(m - a, d) / d.LengthSquared(), 0f, 1f);
        float perp = Vector2.Distance(m, a + d * t);
        // The hit area is the outer quarter of the shaft within 7 pixels, or anywhere within 10
        // pixels of the tip. For example, on a 115-pixel arrow, a mouse 100 pixels along and 5
        // pixels off gives t ≈ 0.87 and perp = 5, which counts as a hover.
        extrudeHandleHover = (t > 0.75f && perp < 7f) || Vector2.Distance(m, b) < 10f;
        // A left press with Alt held does not start the extrude.
        if (extrudeHandleHover && Input.Pressed(MouseButtons.Left) && !Input.Alt)
        {
            BeginModal(ModalKind.Extrude);
            extrudeDragging = true;
            // Returning true tells the caller this click was used to start the extrude.
            return true;
        }
        return false;
    }

    // While extruding, the arrow shows the current offset with its value;
    // otherwise the handle is drawn in the active viewport.
    private void ExtrudeHandleOverlay(ImDrawListPtr dl, Viewport vp)
    {
        // The live offset arrow is drawn only in the viewport where the modal started.
        if (modal.Kind == ModalKind.Extrude && ReferenceEquals(vp, modal.Vp))
        {
            // A NaN LastValue means no offset has been applied yet; it is shown as 0.
            float d = float.IsNaN(modal.LastValue) ? 0f : modal.LastValue;
            // Pivot and Normal are the values fixed when the modal began. They are not recomputed
            // from the mesh as it changes.
            if (vp.Camera.Project(modal.Pivot, vp.W, vp.H, out var a, out var _)
                && vp.Camera.Project(modal.Pivot + modal.Normal * d, vp.W, vp.H, out var b, out var _))
            {
                var p0 = vp.ToScreen(a); var p1 = vp.ToScreen(b);
                Arrow(dl, p0, p1, 0xff30d0ff, 2.5f);
                // The label shows the offset in metres with three decimals.
                string lab = $"{d:0.000} m";
                var lsz = igNET.CalcTextSize(lab);
                // The label sits 12 pixels right of the arrow tip and is centred vertically on it.
                var lp = p1 + new Vector2(12, -lsz.Y * 0.5f);
                dl.AddRectFilled(lp - new Vector2(4, 2), lp + lsz + new Vector2(4, 2), 0xd0202020, 3f);
                dl.AddText(lp, 0xff30d0ff, lab);
            }
            // While extruding, the idle handle is not drawn in any viewport.
            return;
        }
        // When idle, the handle is drawn only in the active viewport, matching the viewport
        // ExtrudeHandleInput hit-tests.
        if (ReferenceEquals(vp, Viewports[ActiveViewport])
            && ExtrudeHandle(vp, out var p, out var q, out var _, out var __))
        {
            uint col = extrudeHandleHover ? 0xff60ffff : 0xff20c8f0;
            Arrow(dl, p, q, col, extrudeHandleHover ? 3f : 2f);
            dl.AddCircleFilled(q, extrudeHandleHover ? 7f : 5.5f, col, 16);
            dl.AddText(q + new Vector2(8, -18), col, "+");
            if (extrudeHandleHover)
                igNET.SetTooltip("Drag to extrude the selected polygons (E). Ctrl = snap, type a value.");
        }
    }

    /// <summary>
    /// Draws a line from a to b with a filled triangle head at b, pointing away from a.
    /// </summary>
    private static void Arrow(ImDrawListPtr dl, Vector2 a, Vector2 b, uint col, float th)
    {
        dl.AddLine(a, b, col, th);
        var d = b - a;
        float len = d.Length();
        // Below one pixel the direction is undefined, so only the line is drawn.
        if (len < 1) return;
        d /= len;
        var n = new Vector2(-d.Y, d.X);
        // The head's tip is 8 pixels past b, and its base is 6 pixels behind b with a half-width
        // of 6 pixels.
        dl.AddTriangleFilled(b + d * 8, b - d * 6 + n * 6, b - d * 6 - n * 6, col);
    }

    #endregion
    #region Import MLO

    // The input state is cleared after the dialog in case the click that
    // picked the file is still sitting in it.
    public void ImportMloDialog()
    {
        using var d = new OpenFileDialog
        {
            Filter = "MLO archetypes (*.ytyp)|*.ytyp",
            Title = "Import an MLO (.ytyp with its .ydr / .ybn next to it)",
        };
        // The result is read before the input state is reset, and the import runs only on OK.
        bool ok = ShowFileDialog(d) == DialogResult.OK;
        Input.ReleaseAllKeys();
        if (ok) ImportMlo(d.FileName);
    }

    public void ImportMlo(string path)
    {
        List<MloImport> mlos;
        // Reader errors are reported through ImportFailed, and the method returns before the scene
        // is touched.
        try { mlos = YtypImporter.Read(path); }
        catch (Exception ex) { ImportFailed(path, ex); return; }
        // Only the first MLO archetype in the file is imported.
        if (mlos.Count == 0) { SetStatus("No interior (MLO archetype) in " + Path.GetFileName(path)); return; }
        var mlo = mlos[0];

        string folder = mlo.Name;
        // Timecycle names are keyed by their Jenkins hash so room timecycle hashes can be turned
        // back into names. Empty names are skipped. ToDictionary throws if two names share a hash,
        // and a repeated name does too.
        var tcByHash = Timecycles.Where(t => t.Length > 0).ToDictionary(MetaXml.Jenkins, t => t);
        var made = new List<SceneObject>();
        Do("Import MLO " + mlo.Name, () =>
        {
            // Rooms and portals go into one folder named after the MLO, which is added only once.
            if (!Scene.Folders.Contains(folder)) Scene.Folders.Add(folder);
            // Rooms: one room box each, sized to the room bounds.
            for (int i = 1; i < mlo.Rooms.Count; i++)
            {
                // The loop starts at 1, so room 0 gets no box. The report below counts Rooms.Count
                // - 1 to match.
                var rm = mlo.Rooms[i];
                var size = rm.Max - rm.Min;
                // The box is centred in X and Y with its base at Min.Z. For example, Min (-2,-3,0)
                // and Max (4,3,3) give size (6,6,3) at position (1,0,0).
                var o = Scene.Add(rm.Name,
                    Primitives.Room(size.X, size.Y, size.Z), new((rm.Min.X + rm.Max.X) / 2, (rm.Min.Y + rm.Max.Y) / 2, rm.Min.Z),
                    GtaObjectType.Room);
                o.Name = rm.Name;
                o.Folder = folder; o.Gta.RoomFlags = rm.Flags; o.Gta.BoundsOnly = true;
                o.WireColour = new(0.75f, 0.45f, 1f);
                // An unknown or unmatched hash leaves the room timecycle empty.
                o.Gta.RoomTimecycle = tcByHash.TryGetValue(rm.TimecycleHash, out var tc) ? tc : "";
                made.Add(o);
            }
            // Portals: one polygon from the corners.
            int pn = 0;
            foreach (var pt in mlo.Portals)
            {
                // Portals with fewer than three corners are skipped and use up no number, so
                // portal names stay consecutive.
                if (pt.Corners.Length < 3) continue;
                var pm = new PolyMesh();
                foreach (var c in pt.Corners) pm.AddVertex(c);
                // The portal becomes a single face with the corners in their stored order. Its
                // object sits at the origin, so the corner coordinates are used as they are.
                pm.AddFace([..Enumerable.Range(0, pt.Corners.Length)]);
                var o = Scene.Add($"portal_{pn++}", pm, Vector3.Zero, GtaObjectType.Portal);
                o.Folder = folder; o.Gta.PortalFlags = pt.Flags;
                made.Add(o);
            }
        });

        // Entities: each model file is imported at its placement. Models not
        // found next to the .ytyp are extracted from the game files when those
        // are loaded; otherwise a placeholder box stands in.
        int fromGame = 0;
        var unresolved = new List<string>();
        foreach (var e in mlo.Entities)
        {
            var file = e.File;
            // A missing file is looked up by hash in the game files, but only when game files are
            // loaded.
            if (file == null && game?.FindModel(e.Hash) is { } hit)
            {
                // A failed extraction is ignored; file stays null, and the entity falls through to
                // the placeholder.
                try { file = game.Extract(hit, Path.Combine(GameExtractDir, hit.Name)); fromGame++; }
                catch { }
            }
            List<SceneObject> part;
            if (file != null)
                part = ImportFile(file, e.Position, e.Rotation, e.Scale);
            else
            {
                unresolved.Add(e.Archetype);
                SceneObject? box = null;
                // Each placeholder is added in its own Do call, separate from the rooms and
                // portals above.
                Do("Placeholder", () =>
                {
                    // The placeholder is a 0.5 m box at the entity position, and the entity
                    // rotation is applied after it is added.
                    box = Scene.Add(e.Archetype, Primitives.Box(0.5f, 0.5f, 0.5f, 1, 1, 1), e.Position);
                    box.Rotation = e.Rotation;
                    box.Name = e.Archetype;
                });
                part = [box!];
            }
            // The object typed as an MLO entity is preferred as the top part. Otherwise the first
            // imported object is used.
            var top = part.FirstOrDefault(o => o.GtaType == GtaObjectType.MloEntity) ?? part.FirstOrDefault();
            if (top != null)
            {
                // The top-level parts of the model get the role (shell or LOD,
                // going by the archetype name) and the entity set.
                bool shell = e.Archetype.Contains("_shell", StringComparison.OrdinalIgnoreCase);
                // Only parentless parts, plus the chosen top, get the role and entity set. A null
                // entity set is stored as an empty string.
                foreach (var o in part.Where(o => Scene.Parent(o) == null || o == top))
                {
                    o.Folder = folder; o.Gta.Role = shell ? GtaRole.Shell : GtaRole.Lod;
                    o.Gta.EntitySet = e.EntitySet ?? "";
                }
                // Every imported part, children included, goes into the MLO folder.
                foreach (var o in part) o.Folder = folder;
                made.AddRange(part);
            }
        }
        // Collision files of the MLO.
        foreach (var ybn in mlo.Collisions)
        {
            // Collision files are placed at the origin with no rotation or scale.
            var part = ImportFile(ybn, Vector3.Zero, null, null);
            foreach (var o in part) o.Folder = folder;
            made.AddRange(part);
        }
        // Frame the imported top-level objects, then leave nothing selected.
        Selected.Clear();
        // Only parentless objects are selected for framing; SelectionChanged runs after each
        // change so dependent state follows it.
        foreach (var o in made.Where(o => Scene.Parent(o) == null)) Selected.Add(o.Id);
        SelectionChanged();
        FrameSelection();
        Selected.Clear();
        SelectionChanged();
        importReportTitle = "Imported MLO " + mlo.Name;
        importReport.Clear();
        // The counts come from the parsed MLO rather than from what was created in the scene.
        importReport.Add($"{mlo.Rooms.Count - 1} room(s), {mlo.Portals.Count} portal(s), {mlo.Entities.Count} entities ({mlo.Entities.Count(x => x.EntitySet != null)} in entity sets), {mlo.Collisions.Count} collision file(s).");
        // The tip appears only when nothing came from the game files, the reader gave warnings,
        // and no game files are loaded.
        if (fromGame > 0) importReport.Add($"{fromGame} model(s) taken from the game files.");
        else if (mlo.Warnings.Count > 0 && game == null)
            importReport.Add("Tip: load the game files (GTA > Game files) first, missing models are then taken from the game.");
        // Warnings starting with "Model " are left out. The rest are de-duplicated and capped at
        // ten.
        importReport.AddRange(mlo.Warnings.Where(w => !w.StartsWith("Model ")).Distinct().Take(10));
        if (unresolved.Count > 0)
            importReport.Add($"{unresolved.Count} model(s) not found (placeholder boxes): {string.Join(", ", unresolved.Distinct().Take(15))}{(unresolved.Distinct().Count() > 15 ? "..." : "")}");
        importReportOpen = true;
    }

    #endregion
    #region Modal transformation (grab/rotate/scale, keyboard confirmed)

    public bool ModalActive => modal.Kind != ModalKind.None;

    public void BeginModal(ModalKind kind)
    {
        // Only one modal runs at a time, and none starts during a gizmo transform.
        if (modal.Kind != ModalKind.None || transforming) return;
        // The viewport under the cursor if there is one, else the last active one (from the menu).
        var vp = Hovered() ?? Viewports[ActiveViewport];
        var obj = Current;
        switch (kind)
        {
            case ModalKind.Translate:
            case ModalKind.Rotate:
            case ModalKind.Scale:
                // For the three transforms, a failed pivot means an empty selection. The undo
                // snapshot is recorded before anything moves.
                if (!SelectionPivot(out var p, out _)) { SetStatus("Nothing selected."); return; }
                Undo.Record(kind == ModalKind.Rotate ? "Rotate" : kind == ModalKind.Translate ? "Move" : "Scale", Scene);
                StartModalCommon(kind, vp, p);
                // Originals are captured after the shared state is reset, and snapping is set up
                // only for Translate.
                CaptureOriginals();
                if (kind == ModalKind.Translate) CaptureSnapFrom(vp, p);
                var q0 = obj?.Rotation ?? Quaternion.Identity;
                // Local axes come from the current object's rotation, or identity without one, for
                // the second-press local constraint.
                modal.LocalAxes = [Vector3.Transform(Vector3.UnitX, q0), Vector3.Transform(Vector3.UnitY, q0), Vector3.Transform(Vector3.UnitZ, q0)];
                break;
            case ModalKind.Extrude:
            case ModalKind.Inset:
                if (obj == null || Level is not (SubObject.Polygon or SubObject.Element) || SubSel(obj).Faces.Count == 0)
                { SetStatus(kind == ModalKind.Extrude ? "Extrude works on faces: press 3 (face mode) and select faces." : "Inset works on faces: press 3 (face mode) and select faces."); return; }
                // This returns without a message if no pivot can be found.
                if (!SelectionPivot(out var c, out _)) return;
                Undo.Record(kind == ModalKind.Extrude ? "Extrude" : "Inset", Scene);
                StartModalCommon(kind, vp, c);
                modal.Obj = obj;
                // The mesh and selection are cloned at the start and kept as the fixed state the
                // operation begins from.
                modal.BaseMesh = obj.Mesh.Clone();
                modal.BaseSel = SubSel(obj).Clone();
                // Area-weighted average normal of the selected faces, in world space.
                var sn = Vector3.Zero;
                foreach (var fi in modal.BaseSel.Faces)
                {
                    if (fi >= obj.Mesh.Faces.Count) continue;
                    sn += obj.Mesh.FaceNormal(fi) * MathF.Max(obj.Mesh.FaceArea(obj.Mesh.Faces[fi]), 1e-6f);
                }
                Matrix4x4.Invert(obj.World, out var wInv);
                var normalLocal = Vector3.TransformNormal(sn, Matrix4x4.Transpose(wInv));
                // If the normals cancel, this falls back to +Z, whereas ExtrudeHandle hides the
                // arrow in that case.
                modal.Normal = normalLocal.LengthSquared() > 1e-12f ? Vector3.Normalize(normalLocal) : Vector3.UnitZ;
                // D0 is the starting mouse-to-pivot distance in pixels, stored as the reference
                // for the drag.
                modal.D0 = Vector2.Distance(Input.Mouse, modal.PivotScreen);
                // The operation is applied once at zero so the preview exists from the first
                // frame.
                ApplyParametric(0f);
                break;
            case ModalKind.LoopCut:
                if (obj == null) { SetStatus("Select one object for Loop Cut."); return; }
                StartModalCommon(kind, vp, Vector3.Zero);
                loopPreviewKey = "";
                break;
            case ModalKind.Chamfer:
                if (obj == null || Level is not (SubObject.Edge or SubObject.Border) || SubSel(obj).Edges.Count == 0)
                { SetStatus("Chamfer works on edges: press 2 (edge mode) and select edges."); return; }
                if (!SelectionPivot(out var pb, out _)) return;
                Undo.Record("Chamfer", Scene);
                StartModalCommon(kind, vp, pb);
                modal.Obj = obj;
                modal.BaseMesh = obj.Mesh.Clone();
                modal.BaseSel = SubSel(obj).Clone();
                // The closed-manifold check runs only on meshes with at most 200,000 faces; larger
                // meshes count as not closed.
                modal.BaseClosed = obj.Mesh.Faces.Count <= 200_000 && obj.Mesh.IsClosedManifold(out _);
                modal.Broke = false;
                modal.D0 = Vector2.Distance(Input.Mouse, modal.PivotScreen);
                break;
            case ModalKind.Knife:
                if (obj == null) { SetStatus("Select one object to cut."); return; }
                StartModalCommon(kind, vp, Vector3.Zero);
                // With knifeA null, no first cut point has been placed yet.
                knifeA = null; KnifeHeader();
                SetStatus("Knife: click two points to cut along the line. Shift = straight (45° steps), options in the panel. Esc to cancel.");
                break;
            case ModalKind.QuickSlice:
                if (obj == null) { SetStatus("Select one object to slice."); return; }
                StartModalCommon(kind, vp, Vector3.Zero);
                knifeA = null;
                modal.Header = "QuickSlice: click two points (Shift = 45°)";
                SetStatus("QuickSlice: click two points, the whole object (or the selected polygons) is sliced along the line. Right click / Esc to stop.");
                break;
            case ModalKind.TargetWeld:
                if (obj?.Mesh == null) { SetStatus("Select one object to weld."); return; }
                // Target Weld always works on vertices, so the level is switched to vertex first
                // if needed.
                if (Level != SubObject.Vertex) SetLevel(SubObject.Vertex);
                StartModalCommon(kind, vp, Vector3.Zero);
                twSrc = -1;
                modal.Header = "Target Weld: click a vertex, then the vertex to weld it onto";
                SetStatus("Target Weld: click a vertex, then the one it goes onto (that one stays put). Right click / Esc to stop.");
                break;
            case ModalKind.Wall:
                StartModalCommon(kind, vp, Vector3.Zero);
                // Wall points from a previous wall are cleared.
                wallPts.Clear();
                break;
        }
    }

    /// <summary>
    /// Resets all per-modal state so nothing carries over from an earlier modal.
    /// </summary>
    private void StartModalCommon(ModalKind kind, Viewport vp, Vector3 pivot)
    {
        modal.Kind = kind;
        modal.Vp = vp;
        modal.MouseStart = Input.Mouse;
        modal.Pivot = pivot;
        modal.Axis = -1; modal.Local = false; modal.Plane = false;
        modal.Num = "";
        modal.AngleAcc = 0f;
        // NaN marks that no value has been applied yet in this modal.
        modal.LastValue = float.NaN;
        modal.XMesh = null;
        modal.Hover = null;
        modal.Preview.Clear();
        modal.Header = "";
        // ctrlLatch records whether Ctrl was already held when the modal started.
        ctrlLatch = Input.Ctrl;
        vp.Camera.Project(pivot, vp.W, vp.H, out var ps, out var _);
        modal.PivotScreen = vp.ToScreen(ps);
        // LastAngle is the starting screen angle from the pivot to the mouse; AngleAcc was reset
        // to zero above.
        modal.LastAngle = MathF.Atan2(Input.Mouse.Y - modal.PivotScreen.Y, Input.Mouse.X - modal.PivotScreen.X);
        // The press that started the modal must not turn into a rubber band or
        // a camera drag when the modal ends.
        ActiveViewport = Array.IndexOf(Viewports, vp);
        lmbTracking = boxSelecting = rmbTracking = false;
    }

    /// <summary>
    /// Escape and Enter are checked first for every modal kind. Kinds with their own key handlers
    /// then return before the axis and number input.
    /// </summary>
    private void ModalKeys()
    {
        // Key repeat is off, so a held key counts once.
        bool P(ImGuiKey k) => igNET.IsKeyPressed(k, false);
        bool shift = igNET.GetIO().KeyShift;
        if (P(ImGuiKey.Escape)) { CancelModal(); return; }
        if (P(ImGuiKey.Enter) || P(ImGuiKey.KeypadEnter)) { ConfirmModal(); return; }
        if (modal.Kind == ModalKind.Opening) { OpeningKeys(); return; }
        if (modal.Kind == ModalKind.FfdPoints) { FfdKeys(); return; }
        if (modal.Kind == ModalKind.WeightPaint) { WeightPaintKeys(); return; }
        if (modal.Kind == ModalKind.Line) { LineKeys(); return; }
        if (modal.Kind == ModalKind.Wall)
        {
            // Backspace removes the last wall point, if there is one.
            if (P(ImGuiKey.Backspace) && wallPts.Count > 0) wallPts.RemoveAt(wallPts.Count - 1);
            return;
        }
        if (modal.Kind == ModalKind.LoopCut)
        {
            int dir = 0;
            // The wheel changes loop cuts only when ImGui is not using the mouse.
            if (MathF.Abs(Input.Wheel) > 0 && !igNET.GetIO().WantCaptureMouse) dir = Math.Sign(Input.Wheel);
            if (P(ImGuiKey.PageUp) || P(ImGuiKey.KeypadAdd) || P(ImGuiKey.Equal)) dir = 1;
            if (P(ImGuiKey.PageDown) || P(ImGuiKey.KeypadSubtract) || P(ImGuiKey.Minus)) dir = -1;
            // The cut count stays within 1..32; at 32, another increase leaves it at 32.
            if (dir != 0) loopCuts = Math.Clamp(loopCuts + dir, 1, 32);
            if (P(ImGuiKey.Tab))
                loopCross = !loopCross;
            return;
        }
        if (modal.Kind == ModalKind.Knife)
        {
            if (P(ImGuiKey.A)) knifeWorld = !knifeWorld;
            if (P(ImGuiKey.V)) knifeVisibleOnly = !knifeVisibleOnly;
            // The snap values are angle steps in degrees, and 0 turns snapping off.
            if (P(ImGuiKey._1)) knifeSnap = 0;
            if (P(ImGuiKey._2)) knifeSnap = 15;
            if (P(ImGuiKey._3)) knifeSnap = 45;
            if (P(ImGuiKey._4)) knifeSnap = 90;
            KnifeHeader();
            return;
        }
        // Unlike the kinds above, Chamfer does not return here, so it also reaches the number
        // input below.
        if (modal.Kind == ModalKind.Chamfer)
        {
            int dir = 0;
            if (MathF.Abs(Input.Wheel) > 0) dir = Math.Sign(Input.Wheel);
            if (P(ImGuiKey.PageUp) || P(ImGuiKey.KeypadAdd) || P(ImGuiKey.Equal)) dir = 1;
            if (P(ImGuiKey.PageDown) || P(ImGuiKey.KeypadSubtract)) dir = -1;
            if (dir != 0)
            {
                chamferSegments = Math.Clamp(chamferSegments + dir, 1, 32);
                // When a value has been applied, that amount is applied again so the preview
                // follows the new segment count; LastValue is set to NaN first.
                if (!float.IsNaN(modal.LastValue)) { float a2 = modal.LastValue; modal.LastValue = float.NaN; ApplyParametric(a2); }
            }
        }
        // Axis constraint: X/Y/Z, a second press switches to local, a third clears; Shift constrains to the plane.
        if (modal.Kind is ModalKind.Translate or ModalKind.Rotate or ModalKind.Scale)
        {
            // Shift passed here switches the constraint to the plane instead of the axis.
            if (P(ImGuiKey.X)) CycleAxis(0, shift);
            if (P(ImGuiKey.Y)) CycleAxis(1, shift);
            if (P(ImGuiKey.Z)) CycleAxis(2, shift);
        }
        // Number input: typed characters first, the digit keys as a fallback
        // when no characters came in.
        if (modal.Kind is ModalKind.Translate or ModalKind.Rotate or ModalKind.Scale or ModalKind.Chamfer
            or ModalKind.Extrude or ModalKind.Inset)
        {
            bool typed = false;
            // Digits are appended, the first '.' or ',' becomes '.', and '-' toggles a leading
            // minus. For example, typing "1,5-" gives "-1.5".
            foreach (char c in Input.Chars)
            {
                if (char.IsDigit(c)) { modal.Num += c; typed = true; }
                else if ((c == '.' || c == ',') && !modal.Num.Contains('.')) modal.Num += ".";
                else if (c == '-') modal.Num = modal.Num.StartsWith('-') ? modal.Num[1..] : "-" + modal.Num;
            }
            // The digit keys are read only when no characters arrived at all, and never with Shift
            // held.
            if (!typed && Input.Chars.Count == 0)
            {
                for (int d = 0; d <= 9; d++)
                    if (P((ImGuiKey)((int)ImGuiKey._0 + d)) && !shift) modal.Num += (char)('0' + d);
            }
            // Backspace also removes a leading '-' once it is the last character left.
            if (P(ImGuiKey.Backspace) && modal.Num.Length > 0) modal.Num = modal.Num[..^1];
        }
    }
    /// <summary>
    /// Repeated presses on the same axis cycle global, then local, then none. For example, X, X, X
    /// gives global X, local X, then no constraint. Switching between axis and plane restarts at
    /// global.
    /// </summary>
    private void CycleAxis(int axis, bool plane)
    {
        if (modal.Axis != axis || modal.Plane != plane) { modal.Axis = axis; modal.Local = false; modal.Plane = plane; return; }
        if (!modal.Local) { modal.Local = true; return; }
        modal.Axis = -1; modal.Local = false; modal.Plane = false;
    }

    /// <summary>
    /// Returns false for an empty buffer, a lone "-" or ".", or text that doesn't parse. The
    /// invariant culture matches the '.' that commas are turned into, so "-1.5" gives -1.5.
    /// </summary>
    private bool NumValue(out float v)
    {
        v = 0;
        if (modal.Num.Length == 0 || modal.Num == "-" || modal.Num == ".") return false;
        return float.TryParse(modal.Num, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out v);
    }

    #endregion


}
