/*
 * Provides the Skin modifier's panel, an interactive weight-paint mode, and geometry snapping for
 * moves. SkinFields binds the skin or enters painting through BeginWeightPaint. While the modal is
 * WeightPaint, WeightPaintKeys, WeightPaintMouse and WeightPaintOverlay share the wp* fields, and
 * WeightPoints supplies vertices whose count matches the bind. For snapping, CaptureSnapFrom must
 * run before ApplySnaps so that snapFrom and snapMovingPts describe the moving geometry.
 * ApplySnaps asks ApplyElementSnap, which asks SnapPoint; SnapPoint leaves snapMarker,
 * snapMarkerKind and snapFaceNormal for ApplyElementSnap and SnapMarkerLines to read.
 */
using System.Numerics;
using System.Runtime.CompilerServices;
using ImGuiNET;
using WelreTo.Core.Addons;
using WelreTo.Core.Mesh;
using WelreTo.Core.Modifiers;
using WelreTo.Core.Scenes;
using Key = System.Windows.Forms.Keys;
using MouseButtons = System.Windows.Forms.MouseButtons;
using static WelreTo.UI.Theme;
using static WelreTo.UI.Ui;

namespace WelreTo.Editor;

public sealed partial class EditorApp : IAddonHost
{
    /// <summary>
    /// Returns true only when a bind button was clicked while a current object exists, so the
    /// caller learns that the modifier's data changed. The label callback draws each row's caption.
    /// </summary>
    bool SkinFields(SkinModifier m, Action<string> label)
    {
        var done = false;
        var o = Current;
        TextDisabled(m.BoneIds.Count == 0 ? "Not bound yet." : $"{m.BoneIds.Count} bone(s), {m.VertexCount:N0} points weighted");
        if (o is not null && m.BoneIds.Count > 0)
        {
            // Evaluates the stack up to, but not including, this Skin modifier. If that vertex
            // count differs from the one recorded at bind time, the stored weights no longer line
            // up with the points. For example, 1,200 points bound and then a subdivision added
            // before the skin give more points and the warning.
            var at = o.Modifiers.IndexOf(m);
            if (at >= 0 && ModifierStack.Evaluate(o.Mesh, o.Modifiers.Take(at).ToList(), false).Verts.Count != m.VertexCount)
                TextDisabled("The mesh changed since: bind again.");
        }
        // Two buttons share the row, so the width left after the 4-pixel SameLine gap is halved.
        var half = (ImGui.GetContentRegionAvail().X - 4) / 2;
        if (ImGui.Button("Bind (all bones)##sk", new Vector2(half, 0)) && o is not null)
        {
            BindSkin(o, m, false);
            done = true;
        }
        Tip("Binds the mesh to every bone of the scene in the pose they are in now, with automatic weights (nearest bones).");
        ImGui.SameLine(0, 4);
        if (ImGui.Button("Bind (selected)##sk", new Vector2(half, 0)) && o is not null)
        {
            BindSkin(o, m, true);
            done = true;
        }
        Tip("Same with the bones selected in the scene only.");
        if (m.BoneIds.Count > 0)
        {
            // Shows as active only when the weight-paint modal targets this very modifier;
            // painting another skin still shows the plain button here.
            var painting = modal.Kind == ModalKind.WeightPaint && wpMod == m;
            if (Toggle(painting ? "Painting weights (Esc)##skp" : "Paint weights##skp", painting, new Vector2(-1, 0)))
            {
                if (painting) modal.Kind = ModalKind.None;
                else BeginWeightPaint(o!, m);
            }
            Tip("Shows the weights of the chosen bone (blue 0 ... red 1) and paints them: left adds, Ctrl removes, Shift smooths.");
            label("Bone");
            // A bone missing from the scene shows as "#id", so the combo keeps one entry per
            // BoneIds slot and the combo index stays equal to the weight channel index.
            var names = m.BoneIds.Select(id => Scene.Find(id)?.Name ?? $"#{id}").ToArray();
            // wpBone is shared by every skin panel, so it is clamped to this skin's bone count.
            // With 3 bones the range is 0..2, and it stays 0 when the list is empty.
            wpBone = Math.Clamp(wpBone, 0, Math.Max(0, names.Length - 1));
            ImGui.Combo("##skbone", ref wpBone, names, names.Length);
            label("Radius");
            ImGui.DragFloat("##skr", ref wpRadius, 0.005f, 0.01f, 10f, "%.3f m");
            label("Strength");
            ImGui.SliderFloat("##sks", ref wpStrength, 0.01f, 1f);
            label("Brush");
            var third = (ImGui.GetContentRegionAvail().X - 4) / 3;
            string[] brushes = ["Add", "Remove", "Smooth"];
            // Index 0 is add, 1 is remove and 2 is smooth, the same numbering WeightPaintMouse
            // passes to Paint.
            for (var i = 0; i < 3; i++)
            {
                if (i > 0) ImGui.SameLine(0, 2);
                if (Toggle(brushes[i] + "##skm", wpMode == i, new Vector2(third, 0))) wpMode = i;
            }
        }
        TextDisabled("GTA export: skinned model with its bones; keyed bones play in game.");
        Tip("The export takes the mesh as it was when bound, with a skeleton (a root + these bones) and the weights. Bones keyed on the timeline become a clip named like the model in <resource>_anims.ycd: the archetype plays it by itself (flags 1024 + 512). Keep Skin as the last modifier. Child meshes of this object are not exported with it.");
        return done;
    }

    // ---- weight paint -------------------------------------------------

    public void BeginWeightPaint(SceneObject o, SkinModifier m)
    {
        // An unbound skin has no bone channels to paint, so nothing starts. Only one modal kind
        // exists at a time, so a running one is cancelled first, and painting works at Object
        // level.
        if (o is null || m is null || m.BoneIds.Count == 0) return;
        if (ModalActive) CancelModal();
        if (Level != SubObject.Object) SetLevel(SubObject.Object);
        wpObj = o;
        wpMod = m;
        // Clearing the stroke flag keeps a drag from an earlier session from continuing.
        wpStroke = false;
        StartModalCommon(ModalKind.WeightPaint, Viewports[ActiveViewport], Vector3.Zero);
        WeightPaintHeader();
        SetStatus("Paint weights: left adds the bone, Ctrl removes, Shift smooths. [ ] radius. Esc to leave.");
    }

    void WeightPaintHeader()
    {
        // Falls back to "?" when no modifier is set or the bone index is out of range.
        var name = wpMod is not null && wpBone < wpMod.BoneIds.Count ? Scene.Find(wpMod.BoneIds[wpBone])?.Name : "?";
        // Ctrl takes precedence over Shift, matching the mode chosen in WeightPaintMouse, so the
        // header shows the brush that will actually paint.
        modal.Header = $"Paint weights: {name}   radius {wpRadius:0.00} m   " +
                       $"{(Input.Ctrl ? "remove" : Input.Shift ? "smooth" : new[] { "add", "remove", "smooth" }[wpMode])}   [ ] radius   Esc leave";
    }

    /// <summary>
    /// Returns object-space points indexed like the weights. The full stack is tried first; if its
    /// count differs from the bound VertexCount, the stack is re-evaluated through the Skin
    /// modifier inclusive. The out mesh supplies the faces used for neighbour lists.
    /// </summary>
    List<Vector3> WeightPoints(out PolyMesh shown)
    {
        shown = wpObj!.Evaluated(false, false);
        if (shown.Verts.Count != wpMod!.VertexCount)
        {
            var at = wpObj.Modifiers.IndexOf(wpMod);
            shown = ModifierStack.Evaluate(wpObj.Mesh, wpObj.Modifiers.Take(at + 1).ToList(), false);
        }
        return shown.Verts;
    }

    void WeightPaintKeys()
    {
        // Each press scales the radius by 1.15: shrinking is floored at 0.01 (0.5 becomes about
        // 0.435), while growing has no cap here.
        if (ImGui.IsKeyPressed(ImGuiKey.LeftBracket)) wpRadius = MathF.Max(0.01f, wpRadius / 1.15f);
        if (ImGui.IsKeyPressed(ImGuiKey.RightBracket)) wpRadius *= 1.15f;
        WeightPaintHeader();
    }

    void WeightPaintMouse(Viewport hv)
    {
        // Leaves the mode if the object or modifier has gone from the scene, for example through
        // an undo.
        if (wpObj is null || wpMod is null || !Scene.Objects.Contains(wpObj) || !wpObj.Modifiers.Contains(wpMod))
        {
            modal.Kind = ModalKind.None;
            return;
        }
        if (Input.Pressed(MouseButtons.Right))
        {
            modal.Kind = ModalKind.None;
            return;
        }
        // Reset every frame so the overlay only draws the brush circle while the pointer currently
        // hits the mesh.
        wpHitOk = false;
        var overUi = hv is null || ImGui.GetIO().WantCaptureMouse;
        // Over the UI nothing is painted, but releasing the left button there still ends the
        // stroke, so it does not resume when the pointer returns.
        if (overUi)
        {
            if (!Input.Down(MouseButtons.Left)) wpStroke = false;
            return;
        }
        var pts = WeightPoints(out var shown);
        var ray = RayAt(hv, Input.Mouse);
        // The inverse world matrix brings the world-space hit into object space, the space that
        // pts and the radius test use.
        Matrix4x4.Invert(wpObj.World, out var inv);
        if (Picking.PickFace(wpObj, ref ray, true, false) is { } hit)
        {
            wpHit = Vector3.Transform(hit.Point, inv);
            wpHitOk = true;
        }
        // Undo is recorded once per stroke, on the press, not on every painted frame.
        if (Input.Pressed(MouseButtons.Left) && wpHitOk)
        {
            Undo.Record("Paint weights", Scene);
            wpStroke = true;
        }
        if (!Input.Down(MouseButtons.Left)) wpStroke = false;
        if (wpStroke && wpHitOk)
        {
            // Rebuilt when missing, when the object's Version differs from the one it was built
            // for, or when the point count changed. A vertex's neighbours are all other vertices
            // of every face using it, so on a quad the diagonal corner counts too. The table is
            // handed to Paint.
            if (wpNeighbours is null || wpNbVersion != wpObj.Version || wpNeighbours.Length != pts.Count)
            {
                var vf = shown.BuildVertexFaces();
                wpNeighbours = new List<int>[pts.Count];
                for (var v = 0; v < pts.Count; v++)
                {
                    var ns = new HashSet<int>();
                    // A vertex with no face list entry gets an empty neighbour list.
                    if (v < vf.Length)
                        foreach (var f in vf[v])
                            foreach (var n in shown.Faces[f].V)
                                if (n != v) ns.Add(n);
                    wpNeighbours[v] = ns.ToList();
                }
                wpNbVersion = wpObj.Version;
            }
            // Ctrl forces remove (1), Shift forces smooth (2); otherwise the panel's brush is
            // used.
            int mode = Input.Ctrl ? 1 : Input.Shift ? 2 : wpMode;
            // The radius is in world metres, but painting happens in object space, so it is
            // divided by the mean scale. Radius 0.2 on scale (2,2,2) becomes 0.1. Non-uniform
            // scale is only approximated, and the 1e-6 floor prevents division by zero.
            var objScale = MathF.Max(1e-6f, (wpObj.Scale.X + wpObj.Scale.Y + wpObj.Scale.Z) / 3);
            // The panel strength is halved before it is applied each frame.
            if (wpMod.Paint(pts.ToList(), wpHit, wpRadius / objScale, wpBone, wpStrength * 0.5f, mode, wpNeighbours) > 0)
            {
                // Version is read again after Touch so that a change made only by painting does
                // not force a neighbour rebuild on the next frame.
                wpObj.Touch();
                wpNbVersion = wpObj.Version;
                Dirty = true;
            }
        }
        WeightPaintHeader();
    }

    void WeightPaintOverlay(ImDrawListPtr dl, Viewport vp)
    {
        // Maps a weight to blue, then green, then red, packed as ImGui colours with alpha in the
        // top byte, then B, G, R. t=0 gives r=0, b=1; t=0.5 gives r=0.5, g=1, b=0; t=1 gives r=1,
        // b=0. Green never drops below 0.15.
        static uint Heat(float t)
        {
            t = Math.Clamp(t, 0f, 1f);
            float r = Math.Clamp(t * 2f - 0.5f, 0f, 1f), g = t < 0.5f ? t * 2f : 2f - t * 2f, b = Math.Clamp(1f - t * 2f, 0f, 1f);
            return 0xFF000000u | ((uint)(b * 255) << 16) | ((uint)(MathF.Max(g, 0.15f) * 255) << 8) | (uint)(r * 255);
        }
        if (modal.Kind != ModalKind.WeightPaint || wpObj is null || wpMod is null) return;
        var pts = WeightPoints(out _);
        var w2 = wpObj.World;
        var vpm = w2 * vp.Camera.ViewProj(vp.W / MathF.Max(vp.H, 1));
        // Thins drawing to roughly 40,000 markers: 100,000 points give step 2 and 50,000 squares.
        var step = Math.Max(1, pts.Count / 40000);
        // The VertexCount bound keeps the weight lookup inside the bound data.
        for (var v = 0; v < pts.Count && v < wpMod.VertexCount; v += step)
            if (Camera.Project(in vpm, pts[v], vp.W, vp.H, out var s))
            {
                var p = new Vector2(vp.X + s.X, vp.Y + s.Y);
                dl.AddRectFilled(p - new Vector2(2.5f), p + new Vector2(2.5f), Heat(wpMod.Weight(v, wpBone)));
            }
        if (wpHitOk)
        {
            var wc = Vector3.Transform(wpHit, w2);
            var cam = vp.Camera;
            // The brush ring's screen radius comes from projecting the centre and a point wpRadius
            // away on a horizontal axis across the view. When looking straight along Z the cross
            // product is zero and normalising gives NaN, so X is used.
            var ax = Vector3.Normalize(Vector3.Cross(cam.Forward, Vector3.UnitZ));
            if (float.IsNaN(ax.X)) ax = Vector3.UnitX;
            // The ring is at least 3 pixels wide so a tiny radius stays visible.
            if (cam.Project(wc, vp.W, vp.H, out var cp, out _) && cam.Project(wc + ax * wpRadius, vp.W, vp.H, out var cp2, out _))
                dl.AddCircle(new Vector2(vp.X + cp.X, vp.Y + cp.Y), MathF.Max(3, Vector2.Distance(cp, cp2)), 0xFFFFFFFFu, 48, CarSpotHeight);
        }
    }

    // ---- element snapping --------------------------------------------

    // True when snapping to the design's own geometry (vertices, edges or faces).
    bool AnyElementSnap => SnapNearest || SnapVertexT || SnapEdge || SnapFace;

    // Called right before a transform/move starts: remembers the nearest
    // geometry point of the moving selection at grab time, and the world
    // points of the moving geometry.
    void CaptureSnapFrom(Viewport vp, Vector3 pivot)
    {
        // Both outputs are cleared first so a capture from an earlier move is never reused.
        snapFrom = null;
        snapMovingPts.Clear();
        if (!SnapActive || !AnyElementSnap) return;
        // At sub-object level the grabbed vertex positions are used, capped at 60,000. At object
        // level each moving object's vertices are added in world space. The cap is checked before
        // each object, so the last object added may push the count past it.
        if (Level != SubObject.Object && xfVerts.Count > 0)
            snapMovingPts.AddRange(xfVerts.Values.Take(60000));
        else
            foreach (var id in xfObjects.Keys)
            {
                var o = Scene.Find(id);
                if (o is null || o.Mesh is null || snapMovingPts.Count >= 60000) continue;
                var w = o.World;
                foreach (var v in o.Mesh.Verts) snapMovingPts.Add(Vector3.Transform(v, w));
            }
        // Face snapping is turned off during capture so the grab point is a vertex or edge of the
        // selection. The finally block restores the setting even if SnapPoint throws.
        var wasFace = SnapFace;
        SnapFace = false;
        try
        {
            if (SnapPoint(vp, out var from, true, 14f))
                snapFrom = from;
        }
        finally { SnapFace = wasFace; }
        // Clearing the marker keeps it hidden until the first actual snap.
        snapMarker = null;
    }

    // Snap `raw` (the free movement of the transform pivot) to geometry:
    // vertices, nearest point on edges, or face intersections of the pointed
    // object. Falls back to the plain grid when Grid is also on.
    Vector3 ApplySnaps(Viewport vp, Vector3 raw, Vector3 pivot, Vector3[]? axes,
                       int axis, bool plane)
    {
        // The result is a movement offset, not a position: element snaps return target minus from,
        // and the grid branch returns snapped components of raw.
        snapMarker = null;
        if (!SnapActive) return raw;
        axes ??= new[] { Vector3.UnitX, Vector3.UnitY, Vector3.UnitZ };
        // Without a captured grab point, the pivot is used as the point that moves onto the
        // target.
        var from = snapFrom ?? pivot;
        Vector3? elem = ApplyElementSnap(vp, from, axes, axis, plane);
        if (elem is { } el0)
        {
            // Remembers the pointer position, the result and the marker for the sticky fallback
            // below.
            lastSnap = (Input.Mouse, el0, snapMarker ?? from, snapMarkerKind);
            return el0;
        }
        // Slightly "sticky": if the pointer hasn't left the target, re-apply the
        // movement to the same place so it does not drift by pixels.
        if (lastSnap is var ls && ls.HasValue && Vector2.Distance(ls.Value.mouse, Input.Mouse) < 3f && AnyElementSnap)
        {
            snapMarker = ls.Value.marker;
            snapMarkerKind = ls.Value.kind;
            return ls.Value.snapped;
        }
        // Past 3 pixels, or with no element snaps enabled, the sticky result is dropped.
        lastSnap = null;
        if (!SnapGrid || GridStep <= 0) return raw;
        // With world-aligned axes the resulting position is snapped, not the offset.
        bool singleAxis = MathF.Abs(axes[0].X) > 0.9999f && MathF.Abs(axes[1].Y) > 0.9999f && MathF.Abs(axes[2].Z) > 0.9999f;
        var snapped = Vector3.Zero;
        for (var i = 0; i < 3; i++)
        {
            var comp = Vector3.Dot(raw, axes[i]);
            // For a plane drag, axis names the plane's normal and that component is dropped; for
            // an axis drag only that component is kept. Axis 2 with plane keeps X and Y.
            if (axis >= 0 && (plane ? i == axis : i != axis))
                continue;                       // constrained: keep only the allowed components
            if (singleAxis)
            {
                float o = Vector3.Dot(pivot, axes[i]);
                comp = SnapValue(o + comp, GridStep) - o;   // snap the total, keep the base
            }
            else comp = SnapValue(comp, GridStep);
            snapped += axes[i] * comp;
        }
        return snapped;
    }

    // The element-snapped movement for one pointer move: from `from`
    // (the pivot position the snap capture remembered) to the nearest suitable
    // geometry point, constrained to the drag axis/plane. Face snaps move
    // along the face normal until the moving geometry reaches the face.
    Vector3? ApplyElementSnap(Viewport vp, Vector3 from, Vector3[] axes, int axis, bool plane)
    {
        // No target means null, and ApplySnaps falls through to the sticky or grid result.
        if (!SnapPoint(vp, out var target, false, 18f)) return null;
        // The drag constraint is honoured only when SnapAxisConstraint is on; otherwise element
        // snaps move freely.
        bool useAxis = SnapAxisConstraint && axis >= 0 && !plane;   // constrained drag
        bool usePlane = SnapAxisConstraint && axis >= 0 && plane;   // plane drag
        // minD is the moving geometry's lowest extent along the face normal, and need is how far
        // to move along n so that point reaches the face plane. With the plane at 5 and the
        // geometry spanning 2..4, need is 3 and the geometry ends resting on the normal's side.
        if (snapMarkerKind == "face" && snapFaceNormal is { } n && snapMovingPts.Count > 0)
        {
            float minD = float.MaxValue;
            foreach (var m in snapMovingPts) minD = MathF.Min(minD, Vector3.Dot(m, n));
            float need = Vector3.Dot(target, n) - minD;             // signed: nearest point reaches the plane
            if (useAxis)
            {
                var d = axes[axis];
                float dn = Vector3.Dot(d, n);
                // Moving t along d changes the normal distance by t*dn, so t = need/dn; need 3 and
                // dn 0.5 give 6. Below 0.2 the axis nearly lies in the face and the quotient would
                // overshoot, so the target offset projected on the axis is used instead.
                return MathF.Abs(dn) > 0.2f ? d * (need / dn) : d * Vector3.Dot(target - from, d);
            }
            // Keeps only the part of the move that lies in the face, so the geometry slides across
            // the face under the pointer.
            var tdir = target - from;
            tdir -= n * Vector3.Dot(tdir, n);
            if (MathF.Abs(n.Z) < 0.3f)
            {
                // On walls keep the drag off the vertical, so the geometry
                // stays on its level.
                var up = Vector3.UnitZ - n * n.Z;
                if (up.LengthSquared() > 1e-6f)
                {
                    up = Vector3.Normalize(up);
                    tdir -= up * Vector3.Dot(tdir, up);
                }
            }
            // Tangential slide plus the normal push that brings the geometry flush with the face.
            var fsnap = tdir + n * need;
            if (usePlane) fsnap -= axes[axis] * Vector3.Dot(fsnap, axes[axis]);
            return fsnap;
        }
        // Vertex, edge or normal-less face snaps move the grab point straight onto the target,
        // then apply the constraint.
        var dir = target - from;
        if (useAxis) dir = axes[axis] * Vector3.Dot(dir, axes[axis]);
        else if (usePlane) dir -= axes[axis] * Vector3.Dot(dir, axes[axis]);
        return dir;
    }

    /// <summary>
    /// Finds the screen-nearest snap target under the pointer in two passes: first the nearest face
    /// along the ray as an occluder, then vertices, edges and faces per object. With selectionOnly
    /// it searches only the moving selection or edited mesh; otherwise the moving geometry is
    /// excluded so it cannot snap to itself.
    /// </summary>
    bool SnapPoint(Viewport vp, out Vector3 pos, bool selectionOnly = false, float pxRadius = 18f)
    {
        pos = default;
        snapMarker = null;
        snapTargetObj = -1;
        snapElPts = null;
        snapFaceNormal = null;
        if (!AnyElementSnap) return false;
        int hitVertObj = -1, hitEdgeObj = -1, hitFaceObj = -1;
        Vector3[]? hitEdgePts = null, hitFacePts = null;
        var ray = RayAt(vp, Input.Mouse);
        var mouse = vp.Local(Input.Mouse);
        bool allowVerts = SnapVertexT || SnapNearest, allowEdges = SnapEdge || SnapNearest;
        bool oCom = transforming || ModalActive;
        var objG = Current;
        var pxV = pxRadius;
        // With the default 18-pixel radius, an edge must be within about 12 pixels.
        var pxE = pxRadius * 0.67f;   // vertex priority; the edge must be a bit closer to win
        var vHit = default(Vector3); bool vOk = false;
        var eHit = default(Vector3); bool eOk = false;
        var bestFace = float.MaxValue; var fHit = default(Vector3); bool fOk = false;
        var hitD = float.MaxValue;
        float boxT = 0;
        bool canSnapFace = SnapFace;
        bool wantFace = canSnapFace;
        // Nearest opaque surface along the ray: geometry behind it must not
        // steal the snap from whatever is in front.
        var occl = float.MaxValue;
        foreach (var o in Scene.Objects)
        {
            if (o.Hidden || o.Mesh.Faces.Count == 0) continue;
            // Moving objects are left out of the occluder pass so they cannot hide the surface
            // they are being moved onto.
            if (oCom && xfObjects.ContainsKey(o.Id) && !selectionOnly) continue;
            if (Level != SubObject.Object && o == objG && oCom && !selectionOnly) continue;
            var b2 = o.FastWorldBounds();
            // The cheap box test skips ray-face picking for objects the ray misses.
            if (!Picking.RayBox(ref ray, b2.Min, b2.Max, out boxT)) continue;
            if (Picking.PickFace(o, ref ray, false, false) is { } oh && oh.Distance < occl) occl = oh.Distance;
        }
        // The tolerance lets points on the occluding surface itself count as visible: 1% of its
        // distance, at least 0.02, so a hit at 10 allows 0.1.
        var tol = occl == float.MaxValue ? 0f : MathF.Max(0.02f, occl * 0.01f);
        bool Visible(Vector3 p) => occl == float.MaxValue || Vector3.Dot(p - ray.Origin, ray.Direction) <= occl + tol;
        foreach (var o in Scene.Objects)
        {
            if (o.Hidden || o.Mesh.Verts.Count == 0) continue;
            bool isEdit = Level != SubObject.Object && o == objG;
            bool isSel = transforming || ModalActive ? xfObjects.ContainsKey(o.Id) : Selected.Contains(o.Id);
            // At sub-object level a selection-only search is limited to the edited mesh; otherwise
            // selected objects are skipped, except the edited mesh.
            if (selectionOnly) { if (!isEdit && !isSel) continue; if (Level is not SubObject.Object && o != objG) continue; }
            else if (!isEdit && isSel) continue;
            var b = o.FastWorldBounds();
            // The box is padded by 0.5 so vertices near a silhouette, still within the pixel
            // radius, get tested.
            if (!Picking.RayBox(ref ray, b.Min - new Vector3(0.5f), b.Max + new Vector3(0.5f), out boxT)) continue;
            var w = o.World;
            var m = o.Mesh;
            Vector2[]? scr = null; bool[]? ok = null;
            if (allowVerts || allowEdges)
            {
                scr = new Vector2[m.Verts.Count];
                ok = new bool[m.Verts.Count];
                for (var i = 0; i < m.Verts.Count; i++)
                {
                    // A vertex qualifies if it projects on screen and, on the edited mesh, is
                    // grabbed during a selection-only search and not grabbed otherwise. Capture
                    // thus finds moving vertices, and moves find the rest.
                    bool editedV = isEdit && xfVerts.ContainsKey(i);
                    ok[i] = vp.Camera.Project(Vector3.Transform(m.Verts[i], w), vp.W, vp.H, out scr[i], out _)
                            && (selectionOnly && isEdit ? editedV : !editedV);
                }
            }
            if (allowVerts)
                for (var i = 0; i < m.Verts.Count; i++)
                {
                    if (!ok![i]) continue;
                    var d = Vector2.Distance(scr![i], mouse);
                    // Generous outer circle; inside it the point nearer the
                    // camera wins unless the pointer is clearly closer.
                    if (d >= pxV + CarSpotHeight) continue;
                    var p = Vector3.Transform(m.Verts[i], w);
                    if (!Visible(p)) continue;
                    var td = Vector3.Dot(p - ray.Origin, ray.Direction);
                    if (d < pxV - CarSpotHeight || td < hitD - 1e-4f)
                    { pxV = MathF.Min(d, pxV); vHit = p; vOk = true; hitVertObj = o.Id; hitD = td; }
                }
            if (allowEdges)
                foreach (var f in m.Faces)
                    for (var k = 0; k < f.V.Length; k++)
                    {
                        var a = f.V[k];
                        var c = f.V[(k + 1) % f.V.Length];
                        // Each shared edge appears in two faces and is tested from both, which finds the same point;
                        // the ok flags skip points behind the camera or being edited.
                        if (!ok![a] || !ok[c]) continue;
                        var sa = scr![c] - scr[a];
                        var l2 = sa.LengthSquared();
                        if (l2 < 1e-6f) continue;
                        // t is the clamped parameter of the closest point on the screen segment.
                        // The world point takes the same fraction along the 3D edge, which only
                        // approximates the pointer's spot under perspective.
                        float t = Math.Clamp(Vector2.Dot(mouse - scr[a], sa) / l2, 0, 1);
                        var d = Vector2.Distance(scr[a] + sa * t, mouse);
                        if (d >= pxE) continue;
                        var world = Vector3.Lerp(Vector3.Transform(m.Verts[a], w), Vector3.Transform(m.Verts[c], w), t);
                        if (!Visible(world)) continue;
                        // Shrinking pxE makes each later edge need to be closer to win.
                        pxE = d;
                        eHit = world;
                        eOk = true; hitEdgeObj = o.Id; hitEdgePts = new[] { Vector3.Transform(m.Verts[a], w), Vector3.Transform(m.Verts[c], w) };
                    }
            if (wantFace && !isEdit)       // the edited mesh itself is too deformed mid-edit
            {
                if (Picking.PickFace(o, ref ray, false, false) is { } hh && hh.Distance < bestFace)
                {
                    bestFace = hh.Distance; fHit = hh.Point; fOk = true;
                    hitFaceObj = o.Id;
                    // World-space corners of the hit face, or null when the face index is out of
                    // range.
                    hitFacePts = hh.Face >= 0 && hh.Face < m.Faces.Count
                        ? m.Faces[hh.Face].V.Select(i => Vector3.Transform(m.Verts[i], w)).ToArray() : null;
                }
            }
        }
        // The vertex wins ties and even up to 2 pixels behind: vertex at 7 px against an edge at 5
        // px still picks the vertex.
        if (SnapNearest && vOk && eOk)
        {
            // Plain NEAREST snap: which point is closer to the pointer, vertex or edge.
            if (pxV <= pxE + 2f) { pos = vHit; snapMarkerKind = "vertex"; snapTargetObj = hitVertObj; }
            else { pos = eHit; snapMarkerKind = "edge"; snapTargetObj = hitEdgeObj; snapElPts = hitEdgePts; }
        }
        else if (vOk && (SnapVertexT || SnapNearest)) { pos = vHit; snapMarkerKind = "vertex"; snapTargetObj = hitVertObj; }
        else if (eOk && (SnapEdge || SnapNearest)) { pos = eHit; snapMarkerKind = "edge"; snapTargetObj = hitEdgeObj; snapElPts = hitEdgePts; }
        else if (fOk)
        {
            pos = fHit; snapMarkerKind = "face"; snapTargetObj = hitFaceObj; snapElPts = hitFacePts;
            // Keep the hit face's normal: moving a whole object snaps the face
            // flush instead of pulling its far vertices under the surface.
            if (hitFacePts is { Length: >= 3 })
            {
                var acc = Vector3.Zero;
                for (var k = 0; k < hitFacePts.Length; k++)
                {
                    var p = hitFacePts[k];
                    var r = hitFacePts[(k + 1) % hitFacePts.Length];
                    // Newell's method sums these terms over the polygon's edges, giving an
                    // area-weighted normal that also works for non-planar faces.
                    acc += new Vector3((p.Y - r.Y) * (p.Z + r.Z), (p.Z - r.Z) * (p.X + r.X), (p.X - r.X) * (p.Y + r.Y));
                }
                // A degenerate face leaves snapFaceNormal null, so ApplyElementSnap treats the hit
                // as a plain point snap.
                if (acc.LengthSquared() > 1e-12f)
                {
                    acc = Vector3.Normalize(acc);
                    if (Vector3.Dot(acc, ray.Direction) > 0) acc = -acc;   // point at the ray
                    snapFaceNormal = acc;
                }
            }
        }
        else return false;
        snapMarker = pos;
        return true;
    }

    // Markers for the last snap, drawn while a move runs.
    void SnapMarkerLines()
    {
        // Draws only while a move or modal runs, and clears the marker once neither is active so
        // an old one cannot reappear.
        if (snapMarker is not { } p || !(transforming || ModalActive))
        {
            if (!transforming && !ModalActive) snapMarker = null;
            return;
        }
        var vp = Viewports[ActiveViewport];
        // Keeps the marker about 6 pixels wide on screen at any distance; an orthographic view
        // measures at distance 1.
        float s = vp.Camera.PixelSize(vp.H, vp.Camera.Ortho ? 1 : Vector3.Distance(vp.Camera.Eye, p)) * 6;
        var col = new Vector4(0.2f, 0.95f, 1f, 1f);
        var r = vp.Camera.Right * s;
        var u = vp.Camera.CamUp * s;
        // A square for vertices, a cross for edges, a triangle for face snaps.
        if (snapMarkerKind == "vertex")
        {
            lines.Line(p - r - u, p + r - u, col);
            lines.Line(p + r - u, p + r + u, col);
            lines.Line(p + r + u, p - r + u, col);
            lines.Line(p - r + u, p - r - u, col);
        }
        else if (snapMarkerKind == "edge")
        {
            lines.Line(p - r - u, p + r + u, col);
            lines.Line(p - r + u, p + r - u, col);
        }
        else
        {
            // Any kind other than vertex or edge, which means face, gets the triangle.
            lines.Line(p - r - u, p + r - u, col);
            lines.Line(p + r - u, p + u, col);
            lines.Line(p + u, p - r - u, col);
        }
    }
}
