using System.Numerics;
using System.Windows.Forms;
using WelreTo.Core.Addons;
using WelreTo.Core.Mesh;
using WelreTo.Core.Modifiers;
using WelreTo.Core.Scenes;
using Mesh = WelreTo.Core.Mesh;

namespace WelreTo.Editor;

public sealed partial class EditorApp : IDisposable, IAddonHost
{
    /// <summary>Loop/Ring: at vertex, edge and border level the edge under the cursor widens
    /// to its loop or ring; at polygon and element level the clicked face's edge nearest the
    /// cursor yields a face loop.</summary>
    private void LoopSelect(Viewport vp, Vector2 screen, bool ring)
    {
        if (Current is not { } o) return;
        Vector2 lp = vp.Local(screen);
        var m = o.Mesh;
        var s = SubSel(o);
        switch (Level)
        {
            case Mesh.SubObject.Polygon or Mesh.SubObject.Element:
                {
                    var pk = Picking.PickFace(o, RayAt(vp, screen), false, CulledFor(o));
                    if (pk == null) return;
                    // The nearest edge is taken only from the clicked face's own edges, so the
                    // distance limit is set wide enough never to reject one.
                    EdgeKey? e = EdgeUnder(vp, o, lp, 10000f, m.FaceEdges(m.Faces[pk.Value.Face]));
                    if (e == null) return;
                    EdgeKey key = MeshOps.EdgeRing(m, e.Value).Count > 1 ? e.Value : e.Value;
                    List<int> fr = MeshOps.FaceLoop(m, key).ToList();
                    ApplySelection(s.Faces, fr, false);
                    break;
                }
            default:
                {
                    // At edge-like levels the cursor must be within 12 pixels of an edge.
                    EdgeKey? e = EdgeUnder(vp, o, lp, 12f);
                    if (e == null) return;
                    HashSet<EdgeKey> keys = ring ? MeshOps.EdgeRing(m, e.Value) : MeshOps.EdgeLoop(m, e.Value);
                    if (Level == Mesh.SubObject.Vertex)
                        ApplySelection(s.Verts, keys.SelectMany(x => new[] { x.A, x.B }).Distinct().ToList(), false);
                    else ApplySelection(s.Edges, keys.ToList(), false);
                    break;
                }
        }
    }

    /// <summary>Max's "Select Linked": widen the clicked polygon to every polygon of its
    /// element and add that to the current sub-object selection.</summary>
    public void SelectLinkedUnderMouse()
    {
        SceneObject? o = Current;
        Viewport? vp = Hovered();
        if (o is null || vp is null || Level == Mesh.SubObject.Object) return;
        var pk = Picking.PickFace(o, RayAt(vp, Input.Mouse), false, false);
        if (pk == null) return;
        var m = o.Mesh;
        // The flood tolerance of 1e-4 matches SelectLinked and the Element marquee.
        HashSet<int> face = MeshSelect.Elements(m, [pk.Value.Face], 1e-4f);
        var s = SubSel(o);
        var sel = new PolySelection { Faces = face };
        if (Level == Mesh.SubObject.Vertex)
            s.Verts.UnionWith(sel.VerticesOf(o.Mesh, Mesh.SubObject.Polygon));
        else if (Level is Mesh.SubObject.Edge or Mesh.SubObject.Border)
        {
            sel.Convert(o.Mesh, Mesh.SubObject.Polygon, Mesh.SubObject.Edge);
            s.Edges.UnionWith(sel.Edges);
        }
        else s.Faces.UnionWith(face); // Polygon and Element
    }

    /// <summary>Max's Extend: widen the selection to every element that touches the
    /// current selection through shared vertices. Same flood as
    /// <see cref="SelectLinkedUnderMouse"/>, seeded from the selection instead of one
    /// clicked face.</summary>
    public void SelectLinked()
    {
        if (Current is not { } o || Level == Mesh.SubObject.Object) return;
        var s = SubSel(o);
        var m = o.Mesh;
        HashSet<int> verts = s.VerticesOf(m, Level);
        // Seeds are every face that touches any selected vertex. An empty selection gives no
        // seeds.
        IEnumerable<int> seeds = Enumerable.Range(0, m.Faces.Count).Where(f => m.Faces[f].V.Any(verts.Contains));
        HashSet<int> face = MeshSelect.Elements(m, seeds, 1e-4f);
        var sel = new PolySelection { Faces = face };
        // Unlike SelectLinkedUnderMouse, this replaces the level's selection instead of adding to
        // it.
        if (Level == Mesh.SubObject.Vertex) s.Verts = sel.VerticesOf(m, Mesh.SubObject.Polygon);
        else if (Level is Mesh.SubObject.Edge or Mesh.SubObject.Border)
        {
            sel.Convert(m, Mesh.SubObject.Polygon, Mesh.SubObject.Edge);
            s.Edges = sel.Edges;
        }
        else s.Faces = face;
    }

    private static float SegDist(Vector2 p, Vector2 a, Vector2 b)
    {
        Vector2 ab = b - a;
        float len2 = ab.LengthSquared();
        // A degenerate segment measures the distance to a instead of dividing by a near-zero
        // length.
        float t = len2 > 1e-6f ? Math.Clamp(Vector2.Dot(p - a, ab) / len2, 0f, 1f) : 0f;
        return Vector2.Distance(p, a + ab * t);
    }

    // ------------------------------------------------------------------ marquee

    private void BoxSelect(Viewport vp, Vector2 s0, Vector2 s1)
    {
        Vector2 a = vp.Local(Vector2.Min(s0, s1)), b = vp.Local(Vector2.Max(s0, s1));
        // A world point that shows inside the marquee, in front of the camera.
        bool InRect(Vector3 p) => vp.Project(p, out var l) && l.X >= a.X && l.X <= b.X && l.Y >= a.Y && l.Y <= b.Y;

        if (Level != Mesh.SubObject.Object && Current is { } o)
        {
            var m = o.Mesh;
            var s = SubSel(o);
            var inside = new bool[m.Verts.Count];
            Matrix4x4 w = o.World;
            // XRay or a wireframe viewport turns occlusion off, so components on the
            // far side of the hull can be marqueed too.
            Occluder? oc = XRay || vp.WireframeOnly ? null : new Occluder(o);
            for (int i = 0; i < inside.Length; i++)
                inside[i] = InRect(Vector3.Transform(m.Verts[i], w)) && (oc == null || PointVisible(vp, oc, oc.Wv[i]));
            // The footprint test, like the edges': every corner of the face is inside the rect.
            bool FaceHit(int fi) => m.Faces[fi].V.All(v => inside[v]);
            switch (Level)
            {
                case Mesh.SubObject.Vertex:
                    ApplySelection(s.Verts, Enumerable.Range(0, inside.Length).Where(i => inside[i]).ToList(), false);
                    break;
                case Mesh.SubObject.Edge:
                    ApplySelection(s.Edges, Edges(o).Where(k => inside[k.A] && inside[k.B]).ToList(), false);
                    break;
                case Mesh.SubObject.Border:
                    // Only border edges with both endpoints inside the rect.
                    ApplySelection(s.Edges, MeshOps.BorderEdges(m).Where(k => inside[k.A] && inside[k.B]).ToList(), false);
                    break;
                // Polygon/Element: faces passing the footprint test, united with the
                // faces hit by a grid of rays through the rect.
                case Mesh.SubObject.Polygon:
                    ApplySelection(s.Faces, Enumerable.Range(0, m.Faces.Count).Where(fi => FaceHit(fi))
                        .Union(BoxRayFaces(vp, o, s0, s1)).ToList(), false);
                    break;
                default: // Element
                    ApplySelection(s.Faces, [.. MeshSelect.Elements(m,
                        Enumerable.Range(0, m.Faces.Count).Where(fi => FaceHit(fi))
                        .Union(BoxRayFaces(vp, o, s0, s1)), 1e-4f)], false);
                    break;
            }
        }
        else
        {
            var hits = new List<int>();
            foreach (SceneObject so in Scene.Objects)
            {
                if (so.Hidden || so.Frozen) continue;
                Matrix4x4 w = so.World;
                if (so.Mesh.Verts.Any(v => InRect(Vector3.Transform(v, w))))
                    hits.Add(so.Id);
                // GTA helpers have no geometry to intersect — test the anchor position
                // itself, or marquee can never reach a zone or IPL empty.
                else if (so.GtaType is GtaObjectType.Zone or GtaObjectType.IplGroup && InRect(so.Position))
                    hits.Add(so.Id);
            }
            // Also ray-cast a coarse grid across the rect, so objects whose surface covers
            // it without any vertex inside are caught.
            foreach (Vector2 s in BoxSamples(s0, s1))
            {
                Vector2 l = vp.Local(s);
                if (Picking.PickObject(Scene, vp.Camera.ScreenRay(l.X, l.Y, vp.W, vp.H)) is { } pk
                    && !pk.Object.Hidden && !pk.Object.Frozen && !hits.Contains(pk.Object.Id))
                    hits.Add(pk.Object.Id);
            }
            ApplySelection(Selected, hits, false);
            // The first hit becomes active only when the previous active object dropped out of the
            // selection.
            if (hits.Count > 0 && Selected.Contains(hits[0]) && !Selected.Contains(ActiveId))
                ActiveId = hits[0];
            // Recomputes the active id and falls back to object level if no current object
            // remains.
            SelectionChanged();
        }
    }

    private static IEnumerable<Vector2> BoxSamples(Vector2 s0, Vector2 s1)
    {
        Vector2 a = Vector2.Min(s0, s1), b = Vector2.Max(s0, s1);
        // One sample every 6 pixels, clamped to 2 to 32 per side. For example, a 100 pixel wide
        // box gives 100/6 + 1 = 17 columns, and any box gets at least its corners.
        int nx = Math.Clamp((int)((b.X - a.X) / 6f) + 1, 2, 32);
        int ny = Math.Clamp((int)((b.Y - a.Y) / 6f) + 1, 2, 32);
        for (int j = 0; j < ny; j++)
            for (int i = 0; i < nx; i++)
                yield return new(a.X + (b.X - a.X) * i / (nx - 1),
                                 a.Y + (b.Y - a.Y) * j / (ny - 1));
    }

    /// <summary>Faces hit by a grid of rays through the marquee rect.</summary>
    private IEnumerable<int> BoxRayFaces(Viewport vp, SceneObject o, Vector2 s0, Vector2 s1)
    {
        HashSet<int> f = [];
        foreach (Vector2 s in BoxSamples(s0, s1))
        {
            Vector2 l = vp.Local(s);
            if (Picking.PickFace(o, vp.Camera.ScreenRay(l.X, l.Y, vp.W, vp.H), false, CulledFor(o)) is { } pk) f.Add(pk.Face);
        }
        return f;
    }

    /// <summary>
    /// Nearest face hit among visible, unfrozen objects with geometry.
    /// </summary>
    private PickHit? PickVisibleFace(in Ray ray)
    {
        PickHit? best = null;
        foreach (SceneObject o in Scene.Objects)
        {
            // Objects hidden, frozen, without faces or bounds-only are skipped. Objects with
            // modifiers are picked against their evaluated result.
            if (o.Hidden || o.Frozen || o.Mesh is null || o.Mesh.Faces.Count == 0 || o.Gta is { BoundsOnly: true }) continue;
            if (Picking.PickFace(o, ray, o.Modifiers is { Count: > 0 }, CulledFor(o)) is { } h && (best is null || h.Distance < best.Value.Distance)) best = h;
        }
        return best;
    }

    /// <summary>
    /// "Middle button acts on the selection": true when the nearest visible face belongs to
    /// a selected object or a descendant of one, or at sub-object level to the current object.
    /// Vertex, edge and border levels first accept the cursor near a selected component.
    /// </summary>
    private bool MiddleOnSelection(Viewport hv)
    {
        if (Level is Mesh.SubObject.Vertex or Mesh.SubObject.Edge or Mesh.SubObject.Border
            && Current is { Mesh: { } } sel && MiddleNearSelected(hv, sel, 14f)) return true;
        if (PickVisibleFace(RayAt(hv, Input.Mouse)) is not { Object: { } hitObj }) return false;
        // At sub-object level only the current object counts, and parents are ignored.
        if (Level != Mesh.SubObject.Object) return ReferenceEquals(hitObj, Current);
        if (Selected.Contains(hitObj.Id)) return true;
        // Walks up through parents, so grabbing a child of a selected object acts on the
        // selection.
        for (SceneObject? p = Scene.Parent(hitObj); p is not null; p = Scene.Parent(p))
            if (Selected.Contains(p.Id)) return true;
        return false;
    }

    /// <summary>
    /// True when the cursor lies within <paramref name="px"/> of a selected vertex (Vertex
    /// level) or a selected edge, even when the surface ray hits other geometry first.
    /// </summary>
    private bool MiddleNearSelected(Viewport hv, SceneObject o, float px)
    {
        bool Scr(int v, out Vector2 s)
        {
            s = default;
            if (v < 0 || v >= o.Mesh.Verts.Count) return false;
            if (!hv.Camera.Project(Vector3.Transform(o.Mesh.Verts[v], o.World), hv.W, hv.H,
                    out Vector2 p, out _)) return false;
            s = new(hv.X + p.X, hv.Y + p.Y);
            return true;
        }
        var sel = SubSel(o);
        Vector2 m = Input.Mouse;
        if (Level == Mesh.SubObject.Vertex)
        {
            int n = 0;
            foreach (int v in sel.Verts)
            {
                // Scans at most 20000 selected components per call, since this runs while
                // hovering.
                if (++n > 20000) break;
                if (Scr(v, out Vector2 q) && Vector2.Distance(q, m) <= px) return true;
            }
            return false;
        }
        int e = 0;
        foreach (EdgeKey k in sel.Edges) // Edge + Border
        {
            if (++e > 20000) break;
            if (!Scr(k.A, out Vector2 a) || !Scr(k.B, out Vector2 b)) continue;
            Vector2 ab = b - a;
            // Edges that collapse to a point on screen (squared length under 1e-6) measure to
            // their first endpoint, which avoids dividing by zero.
            float t = ab.LengthSquared() < 1e-6f ? 0f : Math.Clamp(Vector2.Dot(m - a, ab) / ab.LengthSquared(), 0f, 1f);
            if (Vector2.Distance(a + ab * t, m) <= px) return true;
        }
        return false;
    }

    /// <summary>
    /// Back-faceness decides picking and marquee, never drawing. Nothing is culled in Face
    /// Orientation mode, collision meshes never are; buildings always are, everything else
    /// follows the backface-cull toggle.
    /// </summary>
    private bool CulledFor(SceneObject o)
        => !FaceOrientation && o.GtaType != GtaObjectType.CollisionMesh
           && (BackfaceCull || o.GtaType == GtaObjectType.Building);

    private void SelectionChanged()
    {
        if (!Selected.Contains(ActiveId))
            ActiveId = Selected.Count > 0 ? Selected.First() : -1;
        // Sub-object levels need a current object, so losing it forces Object level.
        if (Level != Mesh.SubObject.Object && Current is null) Level = Mesh.SubObject.Object;
    }

    // ------------------------------------------------------------------ transform

    private void BeginTransform(Viewport vp, GizmoHandle h)
    {
        xfButton = MouseButtons.Left;
        xfRadialScale = false;
        // When no pivot can be found nothing is recorded or captured, so there is no empty undo
        // step. The button and radial flag are still reset.
        if (!SelectionPivot(out Vector3 pivot, out Matrix4x4 frame)) return;
        // The undo snapshot is taken before anything moves, so one drag becomes one undo step.
        Undo.Record(Tool == Tool.Move ? "Move" : Tool == Tool.Rotate ? "Rotate" : "Scale", Scene, false);
        lastAdd = null;
        ctrlLatch = false;
        transforming = true;
        xfViewport = vp;
        gizmo.Active = h;
        xfMouseStart = Input.Mouse;
        xfPivot = pivot;
        xfPivotLive = pivot;
        xfAxes = [Vector3.Normalize(Vector3.TransformNormal(Vector3.UnitX, frame)),
                  Vector3.Normalize(Vector3.TransformNormal(Vector3.UnitY, frame)),
                  Vector3.Normalize(Vector3.TransformNormal(Vector3.UnitZ, frame))];
        // Capture everything movable, with per-object transforms honored,
        // so drags are absolute (no accumulating float error per move event).
        CaptureOriginals();
        if (Tool == Tool.Move) CaptureSnapFrom(vp, pivot);
        Ray r = RayAt(vp, Input.Mouse);
        int ax = AxisIndex(h);
        // An axis drag stores the starting line parameter, while every other handle stores the
        // starting plane hit. UpdateTransform subtracts the matching one.
        if (Tool == Tool.Move && ax >= 0) xfParamStart = Picking.RayLineParam(r, pivot, xfAxes[ax]);
        else Picking.RayPlane(r, pivot, PlaneNormal(vp, h), out xfPlaneStart);
    }

    /// <summary>
    /// Captures the originals a live transform works from: at sub-object level the selected
    /// vertices of the current object in world space, otherwise the transforms of the
    /// selected objects and their descendants.
    /// </summary>
    private void CaptureOriginals()
    {
        xfObjects.Clear();
        xfVerts.Clear();
        lastSnap = null;
        if (Level != Mesh.SubObject.Object && Current is { } o)
        {
            // Captured in world space so rotate/scale act on the shape itself rather
            // than swinging it around the object origin.
            Matrix4x4 w = o.World;
            foreach (int v in SubSel(o).VerticesOf(o.Mesh, Level))
                xfVerts[v] = Vector3.Transform(o.Mesh.Verts[v], w);
            CaptureUvMaps(o);
        }
        else
        {
            // Selected is copied before enumerating. TryAdd keeps the first capture when a
            // descendant is also selected, so an object is never captured twice.
            foreach (int id in Selected.ToList())
            {
                SceneObject? so = Scene.Find(id);
                if (so == null) continue;
                xfObjects[id] = (so.Position, so.Rotation, so.Scale);
                foreach (SceneObject d in Scene.Descendants(so))
                    xfObjects.TryAdd(d.Id, (d.Position, d.Rotation, d.Scale));
            }
        }
    }

    private static int AxisIndex(GizmoHandle h) => h switch { GizmoHandle.X => 0, GizmoHandle.Y => 1, GizmoHandle.Z => 2, _ => -1 };

    private Vector3 PlaneNormal(Viewport vp, GizmoHandle h) => h switch
    {
        GizmoHandle.XY => xfAxes[2],
        GizmoHandle.YZ => xfAxes[0],
        GizmoHandle.ZX => xfAxes[1],
        _ => -vp.Camera.Forward,
    };

    private static Ray RayAt(Viewport vp, Vector2 screen)
    {
        Vector2 l = vp.Local(screen);
        return vp.Camera.ScreenRay(l.X, l.Y, vp.W, vp.H);
    }

    /// <summary>
    /// A step of zero or less turns snapping off rather than dividing by zero.
    /// </summary>
    private float SnapValue(float v, float step) => step <= 0 ? v : MathF.Round(v / step) * step;

    /// <summary>
    /// Snap when the Snap toggle is on, inverted while Ctrl is held — but only during a
    /// modal operation, and not with the Max keymap.
    /// Free of side effects: called every frame, including the mouse-up frame.
    /// </summary>
    private bool SnapActive => Snap
                               ^ (ModalActive && Input.Ctrl && !ctrlLatch && !(Settings.Keymap == Keymap.Max));

    /// <summary>
    /// Applies the current drag live onto the captured originals: move along an axis or
    /// within a plane, rotate or scale about the pivot.
    /// </summary>
    private void UpdateTransform()
    {
        if (cageDrag) { UpdateCage(); return; }
        Viewport vp = xfViewport!;
        GizmoHandle h = gizmo.Active;
        Ray r = RayAt(vp, Input.Mouse);
        int ax = AxisIndex(h);
        if (Tool == Tool.Move)
        {
            // XY/YZ/ZX handles drag within that plane; anything else drags in the screen plane.
            int planeOf(GizmoHandle g) => g switch { GizmoHandle.XY => 2, GizmoHandle.YZ => 0, GizmoHandle.ZX => 1, _ => -1 };
            int plane = planeOf(h);
            Vector3 delta;
            Vector3 hit = default;
            if (ax >= 0)
                delta = xfAxes[ax] * (Picking.RayLineParam(r, xfPivot, xfAxes[ax]) - xfParamStart);
            else if (!Picking.RayPlane(r, xfPivot, PlaneNormal(vp, h), out hit)) return;
            else delta = hit - xfPlaneStart;
            // The snap sees the axis index for an axis drag, the plane index for a plane handle,
            // and -1 for a screen-plane drag. The last argument is true only for the planar
            // handles.
            delta = ApplySnaps(vp, delta, xfPivot, xfAxes, ax >= 0 ? ax : plane, ax < 0 && plane >= 0);
            xfPivotLive = xfPivot + delta;
            // Both lambdas start from the captured originals every frame, so delta is the total
            // offset since the drag began, not an increment.
            ApplyLive(p => p + delta,
                      (pos, rot, sc) => (pos + delta, rot, sc));
            SetStatus($"Move  X {delta.X:0.000}  Y {delta.Y:0.000}  Z {delta.Z:0.000} m");
        }
        else if (Tool == Tool.Rotate)
        {
            Vector2 d = Input.Mouse - xfMouseStart;
            // Half a degree per pixel of (dx - dy), so dragging right or up both turn the same
            // way. For example, 40 pixels right and 20 up gives (40 + 20) * 0.5 = 30 degrees.
            float deg = (d.X - d.Y) * 0.5f;
            if (SnapActive && SnapGrid) deg = SnapValue(deg, AngleSnap);
            Vector3 axis = ax >= 0 ? xfAxes[ax] : -vp.Camera.Forward;
            ApplyRotation(axis, deg * MathF.PI / 180f, xfPivot);
            SetStatus($"Rotate {deg:0.0}°");
        }
        else if (Tool == Tool.Scale)
        {
            Vector2 d = Input.Mouse - xfMouseStart;
            // The drag maps to a factor of 1 plus 0.008 per pixel of (dx - dy), so 125 pixels
            // right doubles the size, and the factor is floored at 0.001 so it never reaches zero
            // or flips sign.
            float f = MathF.Max(0.001f, 1f + (d.X - d.Y) * 0.008f);
            if (xfRadialScale)
                f = MathF.Max(0.001f, Vector2.Distance(Input.Mouse, xfPivotScreen)
                                      / MathF.Max(4f, Vector2.Distance(xfMouseStart, xfPivotScreen)));
            // Snapping rounds to tenths with a floor of 0.1, so a snapped factor is never below
            // 10%. For example, 1.34 becomes 1.3 and 0.04 becomes 0.1.
            if (SnapActive) f = MathF.Max(0.1f, MathF.Round(f * 10f) / 10f);
            Vector3 fv = ax switch { 0 => new(f, 1, 1), 1 => new(1, f, 1), 2 => new(1, 1, f), _ => new(f) };
            ApplyScale(fv, xfPivot, xfAxes);
            SetStatus($"Scale {f * 100f:0.0}%");
        }
    }

    private void ApplyRotation(Vector3 axis, float radians, Vector3 pivot)
    {
        Quaternion q = Quaternion.CreateFromAxisAngle(Vector3.Normalize(axis), radians);
        ApplyLive(p => pivot + Vector3.Transform(p - pivot, q),
                  (pos, rot, sc) => (pivot + Vector3.Transform(pos - pivot, q),
                                     Quaternion.Normalize(q * rot), sc));
    }

    private void ApplyScale(Vector3 fv, Vector3 pivot, Vector3[] axes)
    {
        ApplyLive(p =>
        {
            Vector3 d = p - pivot;
            // Points are expressed in the gizmo frame before scaling, so an axis handle scales
            // along the rotated axis rather than the world axis. This relies on xfAxes being
            // orthonormal.
            float lx = Vector3.Dot(d, axes[0]), ly = Vector3.Dot(d, axes[1]), lz = Vector3.Dot(d, axes[2]);
            Vector3 s = new Vector3(lx, ly, lz) * fv;
            return pivot + axes[0] * s.X + axes[1] * s.Y + axes[2] * s.Z;
        },
        (pos, rot, sc) =>
        {
            Vector3 d = pos - pivot;
            float lx = Vector3.Dot(d, axes[0]), ly = Vector3.Dot(d, axes[1]), lz = Vector3.Dot(d, axes[2]);
            Vector3 s = new Vector3(lx, ly, lz) * fv;
            // Several objects spread about the pivot; a lone object keeps its position.
            Vector3 np = Selected.Count > 1 ? pivot + axes[0] * s.X + axes[1] * s.Y + axes[2] * s.Z : pos;
            return (np, rot, sc * fv);
        });
    }
}
