using System;
using System.Collections.Generic;
using System.Numerics;
using System.Text.Json;
using System.Windows.Forms;
using System.Linq;
using System.Runtime.InteropServices;
using SharpDX.Direct3D;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using WelreTo.Core.Mesh;
using WelreTo.Core.Modifiers;
using WelreTo.Core.Scenes;
using WelreTo.Core.Gta.Map;
using WelreTo.Core.Addons;

namespace WelreTo.Editor;

/// Application state and editing operations.
/// public members live on as script and plugin verbs; keep their names stable.
public sealed partial class EditorApp : IDisposable, IAddonHost
{
    /// Start a viewport navigation drag with the given mode and mouse button.
    private void StartNav(Viewport vp, NavMode mode, MouseButtons button)
    {
        // Any mode but Fly ends walk navigation on this camera before the new drag starts.
        if (mode != NavMode.Fly) EndWalk(vp.Camera);
        nav = mode;
        navViewport = vp;
        navButton = button;
        // Travel and the double-click flag are reset so a previous drag's state can't carry into
        // this one.
        navTravel = 0;
        navDouble = false;
        ActiveViewport = Array.IndexOf(Viewports, vp);
    }

    /// <summary>Frame the current selection/level in the given or active viewport.</summary>
    public void FrameSelection(Viewport vp = null)
    {
        vp ??= Viewports[ActiveViewport];
        // frame the selection if there is one, else every visible object
        IEnumerable<SceneObject> sel = Selected.Count > 0
            ? Selected.Select(Scene.Find).Where(o => o != null)
            : Scene.Objects.Where(o => !o.Hidden);
        // a map placement brings its whole subtree along
        sel = sel.SelectMany(o => o.GtaType == GtaObjectType.MapPlacement
                ? Scene.Descendants(o).Prepend(o) : new[] { o })
            .Distinct().ToList();
        // objects with real geometry frame their actual mesh
        var meshSel = sel.Where(o => o.Mesh != null && o.Mesh.Verts.Count > 0).ToList();
        var min = new Vector3(float.MaxValue); var max = new Vector3(float.MinValue);
        bool any = false;
        // at object level, an object without geometry frames a guess box: its archetype's
        // bounds when those are resident, else a small default box, through its world transform
        if (Selected.Count > 0 && Level == SubObject.Object)
            foreach (var o in sel.Where(o => o.Mesh == null || o.Mesh.Verts.Count == 0))
            {
                var lo = new Vector3(-2f, -2f, 0f); var hi = new Vector3(2f, 2f, 3f);
                // Archetype bounds are used only when the slot's State is 2; otherwise the default
                // box of 4 by 4 by 3 units stands in.
                if (entOf.TryGetValue(o.Id, out var pm) && archSlots.TryGetValue(pm.Ent.ArchetypeHash, out var slot)
                    && slot.State == 2) { lo = slot.Min; hi = slot.Max; }
                var m = o.World;
                // Bit 0, 1 and 2 of i choose X, Y and Z from lo or hi, enumerating all 8 box
                // corners before transforming them.
                for (int i = 0; i < 8; i++)
                {
                    var p = Vector3.Transform(new Vector3((i & 1) != 0 ? hi.X : lo.X,
                        (i & 2) != 0 ? hi.Y : lo.Y, (i & 4) != 0 ? hi.Z : lo.Z), m);
                    min = Vector3.Min(min, p); max = Vector3.Max(max, p); any = true;
                }
            }
        // A poly sub-object selection frames the selected vertices, not the whole mesh
        var sum = Current;
        if (sum != null && Level != SubObject.Object)
        {
            var ids = SubSel(sum).VerticesOf(sum.Mesh, Level);
            var w = sum.World;
            foreach (var vi in ids)
            {
                var p = Vector3.Transform(sum.Mesh.Verts[vi], w);
                min = Vector3.Min(min, p); max = Vector3.Max(max, p); any = true;
            }
        }
        // Mesh bounds are used only when neither the guess boxes nor sub-object vertices gave a
        // point, so a sub-object selection is not widened to the whole mesh.
        if (!any)
            foreach (var o in meshSel)
            {
                var (a, b) = o.WorldBounds();
                min = Vector3.Min(min, a); max = Vector3.Max(max, b); any = true;
            }
        // An empty result falls back to a 10 by 10 by 3 box at the origin so Frame never gets the
        // inverted float.MaxValue/MinValue bounds.
        if (!any) { min = new Vector3(-5, -5, 0); max = new Vector3(5, 5, 3); }
        vp.Camera.Frame(min, max);
    }

    /// <summary>Fit everything in the scene in the viewport.</summary>
    public void FrameAll(Viewport vp = null)
    {
        vp ??= Viewports[ActiveViewport];
        var min = new Vector3(float.MaxValue); var max = new Vector3(float.MinValue);
        bool any = false;
        foreach (var o in Scene.Objects.Where(o => !o.Hidden))
        {
            var (a, b) = o.WorldBounds();
            min = Vector3.Min(min, a); max = Vector3.Max(max, b); any = true;
        }
        // An empty or fully hidden scene frames the same default box as FrameSelection.
        if (!any) { min = new Vector3(-5, -5, 0); max = new Vector3(5, 5, 3); }
        vp.Camera.Frame(min, max);
    }

    /// <summary>Move the 3D cursor to the clicked point.</summary>
    private void PlaceCursor(Viewport vp, Vector2 screen)
    {
        var ray = RayAt(vp, screen);
        var hit = MapMode
            ? GpuPickMap(vp, screen, null)
            : Picking.PickObject(Scene, ref ray, o => !OutOfViewRadius(o, vp.Camera.Eye));
        Vector3 p = default;
        // Fallback order is scene hit, then the ground plane at z 0, then a plane through the
        // camera target facing the eye; if none is hit the cursor stays put.
        if (hit.HasValue) p = hit.Value.Point;
        else if (!Picking.RayGround(ref ray, 0f, out p) &&
                 !Picking.RayPlane(ref ray, vp.Camera.Target, -vp.Camera.Forward, out p))
            return;
        if (Snap)
            p = new Vector3(SnapValue(p.X, GridStep), SnapValue(p.Y, GridStep), SnapValue(p.Z, GridStep));
        Cursor3D = p;
        SetStatus($"3D cursor at {p.X:0.00}, {p.Y:0.00}, {p.Z:0.00}");
    }

    /// <summary>Move the 3D cursor to the selection.</summary>
    public void CursorToSelected()
    {
        if (SelectionPivot(out var p, out _)) Cursor3D = p;
    }

    /// <summary>Move the selection to the 3D cursor.</summary>
    public void SelectionToCursor()
    {
        if (!SelectionPivot(out var pivot, out _)) return;
        var delta = Cursor3D - pivot;
        var sum = Current;
        if (Level != SubObject.Object && sum != null)
        {
            DoMesh("Selection to Cursor", (o, m, sel) =>
            {
                // Vertices are moved in world space and brought back through the inverse, so
                // delta, a world offset, works under any object rotation or scale.
                Matrix4x4.Invert(o.World, out var inv);
                var mat = o.World;
                foreach (var vi in sel.VerticesOf(m, Level))
                    m.Verts[vi] = Vector3.Transform(Vector3.Transform(m.Verts[vi], mat) + delta, inv);
            });
        }
        else Do("Selection to Cursor", () => { foreach (var o in SelObjects()) o.Position += delta; });
    }

    /// <summary>Apply a click/drag selection to a collection: add, subtract, toggle or replace depending on modifiers.</summary>
    private void ApplySelection<T>(HashSet<T> target, ICollection<T> hits, bool isClick)
    {
        var max = Settings.Keymap == Keymap.Max;
        bool add = max ? Input.Ctrl && !Input.Alt : Input.Shift;       // Max: Ctrl adds, Alt subtracts
        // Outside the Max keymap Ctrl subtracts only on a drag, so a plain Ctrl-click falls
        // through to replace.
        bool sub = max ? Input.Alt && !Input.Ctrl : Input.Ctrl && !Input.Alt && !isClick; // otherwise Shift adds, Ctrl subtracts on a drag
        if (sub)
        {
            foreach (var h in hits) target.Remove(h);
        }
        else if (add)
        {
            // a plain click on already-selected things deselects them instead (Pick toggle);
            // an empty hit area is untouched, so an accidental click can't clear a selection.
            // A rubber band is "select more", so a band over selected things adds the rest
            if (isClick && hits.Count > 0 && hits.All(target.Contains))
                foreach (var h in hits) target.Remove(h);
            else
                foreach (var h in hits) target.Add(h);
        }
        else
        {
            // With no modifier the hits replace the selection, and an empty hit list clears it.
            target.Clear();
            foreach (var h in hits) target.Add(h);
        }
    }

    /// <summary>Select through the mesh; the inverse of SelectVisibleOnly.</summary>
    public bool XRay { get => !SelectVisibleOnly; set => SelectVisibleOnly = !value; }

    /// <summary>View depth of the object's surface under a screen point, or null where there is none.</summary>
    private float? FrontDepth(Viewport vp, SceneObject o, Vector2 local)
    {
        var ray = vp.Camera.ScreenRay(local.X, local.Y, vp.W, vp.H);
        // The face is picked without culling, using the approximate mesh when the object is
        // culled, matching what the click tests use.
        if (Picking.PickFace(o, ref ray, false, CulledFor(o)) is not { } h) return null;
        return ViewDepth(vp, h.Point);
    }

    private static float ViewDepth(Viewport vp, Vector3 wp)
    {
        var ray = vp.Camera.ScreenRay(vp.W * 0.5f, vp.H * 0.5f, vp.W, vp.H);
        // Depth is measured along the view's forward axis from the centre ray's origin, not as
        // distance from the eye, so all points of a view compare on the same axis.
        return Vector3.Dot(wp - ray.Origin, Vector3.Normalize(vp.Camera.Forward));
    }

    /// <summary>Whether a point is not deeper than the front surface depth, with a small tolerance; true when there is no front surface.</summary>
    private static bool NotBehind(Viewport vp, Vector3 wp, float? front)
    {
        if (front is not { } f) return true;
        // Tolerance is the larger of 2 cm-style 0.02 units or 1% of the front depth, so at depth
        // 50 a point up to 50.5 still counts as in front; this keeps vertices and edges lying on
        // the surface itself from being rejected by float error.
        return ViewDepth(vp, wp) <= f + MathF.Max(0.02f, MathF.Abs(f) * 0.01f);
    }

    /// <summary>Whether a world-space point counts as visible in this viewport.</summary>
    private bool PointVisible(Viewport vp, Occluder oc, Vector3 wp)
    {
        if (XRay || vp.WireframeOnly) return true;
        // A point that does not project into the viewport counts as not visible.
        if (!vp.Camera.Project(wp, vp.W, vp.H, out var s, out _)) return false;
        var ray = vp.Camera.ScreenRay(s.X, s.Y, vp.W, vp.H);
        var dir = Vector3.Normalize(ray.Direction);
        var r = new Ray(ray.Origin, dir);
        var d = Vector3.Dot(wp - r.Origin, dir);
        // Relative epsilon of 0.2% of the distance (floor 0.0001) so the triangle the point itself
        // lies on is not counted as hiding it; at d = 10 an occluder must be nearer than 9.98.
        float eps = MathF.Max(0.0001f, d * 0.002f);
        foreach (var (a, b, c) in oc.Tris)
        {
            float t = Picking.RayTriangle(ref r, oc.Wv[a], oc.Wv[b], oc.Wv[c], twoSided: false);
            // Only triangles strictly between the eye and the point block it; t <= 0 means behind
            // the ray origin, and back faces are ignored because cull is on.
            if (t > 0 && t < d - eps) return false;
        }
        return true;
    }

    /// <summary>The nearest edge to a screen point, or null. Pass the tested edge list for a poly object.</summary>
    private EdgeKey? EdgeUnder(Viewport vp, SceneObject o, Vector2 local, float maxPx = 9f,
        IEnumerable<EdgeKey> candidates = null, bool visibleOnly = false)
    {
        var mesh = o.Mesh;
        var world = o.World;
        var best = new List<(float d, EdgeKey k, Vector2 a, Vector2 b)>();
        var pts = ScreenVerts(vp, o);
        var s2 = pts.P;
        var ok = pts.Ok;
        int n = s2.Length;
        var cam = vp.Camera;
        var eye = cam.Eye;
        var fwd = Vector3.Normalize(cam.Forward);
        foreach (var k in candidates ?? Edges(o))
        {
            // Edge indices beyond the projected vertex array are skipped rather than read out of
            // range.
            if (k.A >= n || k.B >= n) continue;
            Vector2 a, b;
            if (ok[k.A] && ok[k.B]) { a = s2[k.A]; b = s2[k.B]; }
            else
            {
                // An edge with one end behind the camera is cut just in front of the near plane
                // and projected from there; ortho views and edges with no visible end are skipped
                if (!ok[k.A] && !ok[k.B]) continue;
                if (cam.Ortho) continue;
                var wa = Vector3.Transform(mesh.Verts[k.A], world);
                var wb = Vector3.Transform(mesh.Verts[k.B], world);
                float za = Vector3.Dot(wa - eye, fwd), zb = Vector3.Dot(wb - eye, fwd);
                // Cutting at twice the near distance rather than exactly at it keeps the cut point
                // inside the frustum so Project succeeds; e.g. Near 0.1 cuts where view depth is
                // 0.2.
                float t = vp.Camera.Near * 2f;            // just in front of the near plane, so it projects cleanly
                // Both ends at the same depth means the cut fraction would divide by zero; such an
                // edge cannot cross the near plane anyway.
                if (MathF.Abs(zb - za) < 1e-6f) continue;
                // Fraction (t - za) / (zb - za) finds where view depth equals t along the edge,
                // clamped so the cut never leaves the segment.
                var cut = Vector3.Lerp(wa, wb, Math.Clamp((t - za) / (zb - za), 0f, 1f));
                if (!cam.Project(cut, vp.W, vp.H, out var pc, out _)) continue;
                if (ok[k.A]) { a = s2[k.A]; b = pc; } else { a = pc; b = s2[k.B]; }
            }
            // quick reject: the segment's box must overlap the click's reach
            if (local.X < MathF.Min(a.X, b.X) - maxPx || local.X > MathF.Max(a.X, b.X) + maxPx ||
                local.Y < MathF.Min(a.Y, b.Y) - maxPx || local.Y > MathF.Max(a.Y, b.Y) + maxPx)
                continue;
            float dist = SegDist(local, a, b);
            if (dist < maxPx) best.Add((dist, k, a, b));
        }
        if (best.Count == 0) return null;
        best.Sort((x, y) => x.d.CompareTo(y.d));
        if (!visibleOnly || vp.WireframeOnly) return best[0].k;

        // Accept the nearest edge whose near point is not behind the surface under the cursor
        var mray = cam.ScreenRay(local.X, local.Y, vp.W, vp.H);
        var front = FrontDepth(vp, o, local);
        // The point of edge k nearest the mouse ray, in world space (a and b are its ends on screen).
        Vector3 NearPoint(EdgeKey k, Vector2 a, Vector2 b)
        {
            var wa = Vector3.Transform(mesh.Verts[k.A], world);
            var u = Vector3.Transform(mesh.Verts[k.B], world) - wa;
            var w0 = wa - mray.Origin;
            float uu = Vector3.Dot(u, u), ud = Vector3.Dot(u, mray.Direction), dd = Vector3.Dot(mray.Direction, mray.Direction);
            float den = uu * dd - ud * ud;
            float s = den > 1e-9f ? Math.Clamp((ud * Vector3.Dot(mray.Direction, w0) - dd * Vector3.Dot(u, w0)) / den, 0f, 1f) : 0f;
            return wa + u * s;
        }
        if (XRay)
        {
            foreach (var (d, k, a, b) in best)
            {
                // In X-ray only edges within 3 px of the nearest are weighed against the front
                // surface; farther candidates are not worth preferring over the nearest.
                if (d > best[0].d + 3f) break;
                if (NotBehind(vp, NearPoint(k, a, b), front)) return k;
            }
            // X-ray must always select something under the cursor, so the nearest edge wins even
            // when all candidates lie behind the surface.
            return best[0].k;                    // nothing was even slightly in front - fall back
        }
        foreach (var (d, k, a, b) in best)
            if (NotBehind(vp, NearPoint(k, a, b), front)) return k;
        // Without X-ray, an edge hidden behind the surface under the cursor is never selected, so
        // a click there selects nothing.
        return null;
    }

    /// <summary>What to select with a single click at a given screen position (none for empty space).</summary>
    private void ClickSelect(Viewport vp, Vector2 screen)
    {
        // the ray comes from the viewport-local position, like every other tool uses
        clickHit = null; // fresh per click, PickVisibleFace re-fills it during poly selection
        var local = vp.Local(screen);
        var ray = vp.Camera.ScreenRay(local.X, local.Y, vp.W, vp.H);

        // at a poly level, a visible face of another editable object in front of the current
        // one takes over the click, keeping the level
        var curPick = Current;
        if (Level != SubObject.Object && curPick != null && curPick.ModEdit is null
            && !Input.Shift && !Input.Ctrl && !Input.Alt)
        {
            var pv = PickVisibleFace(in ray);
            bool forceHere = pv.HasValue && pv.Value.Object == curPick
                && Level is SubObject.Polygon or SubObject.Element;
            // A visible face of the current object at Polygon or Element level is kept so the face
            // pick below need not be repeated.
            if (forceHere) clickHit = pv;
            if (pv is { } visHit && visHit.Object != curPick && visHit.Object.Mesh != null && !visHit.Object.Frozen)
            {
                var whole = Picking.PickFace(curPick, ref ray, evaluated: false, cullBack: CulledFor(curPick));
                // a visible vertex or edge of the current object that is not behind the other
                // object's face keeps the click on the current object
                bool ofTree = false;
                switch (Level)
                {
                    case SubObject.Vertex: case SubObject.Edge: case SubObject.Border:
                        float eps = MathF.Max(0.02f, visHit.Distance * 0.01f);
                        var W = curPick.World;
                        if (Level == SubObject.Vertex)
                        {
                            var vi = NearestVisibleVertex(vp, curPick, local);
                            // The vertex keeps the click only if it is no farther from the eye
                            // than the other object's face plus tolerance, so a vertex lying just
                            // at that face still wins.
                            ofTree = vi >= 0 && Vector3.Distance(ray.Origin, Vector3.Transform(curPick.Mesh.Verts[vi], W)) <= visHit.Distance + eps;
                        }
                        else
                        {
                            var e = EdgeUnder(vp, curPick, local, visibleOnly: true, candidates:
                                Level == SubObject.Border ? MeshOps.BorderEdges(curPick.Mesh) : null);
                            if (e is { } edge)
                            {
                                var pa = Vector3.Transform(curPick.Mesh.Verts[edge.A], W);
                                var pb = Vector3.Transform(curPick.Mesh.Verts[edge.B], W);
                                var dir = pb - pa; float len = dir.Length();
                                // Closest point on the edge to the mouse ray, clamped to the
                                // segment; a degenerate edge shorter than 1e-6 uses its first end.
                                var hit = len < 1e-6f ? pa : pa + dir / len * Math.Clamp(Picking.RayLineParam(ref ray, pa, dir / len), 0f, len);
                                // Depth is measured along the normalized ray so it compares
                                // like-for-like with the other object's hit distance.
                                ofTree = Vector3.Dot(hit - ray.Origin, Vector3.Normalize(ray.Direction)) <= visHit.Distance + eps;
                            }
                        }
                        break;
                }
                // The other object takes the click only when nothing of the current object is in
                // front and its face is nearer than the current object's own face by more than
                // 0.001; ties stay with the current object.
                if (!ofTree && (whole is not { } wholeHit || visHit.Distance < wholeHit.Distance - 0.001f))
                {
                    // Selected.Clear and the new active object can reset the sub-object level, so
                    // it is saved and restored here.
                    var keepLevel = Level;
                    Selected.Clear(); Selected.Add(visHit.Object.Id); ActiveId = visHit.Object.Id;
                    Level = keepLevel;                       // keep the sub-object level
                    curPick = visHit.Object;                 // and this same click now edits it, no second click
                    SetStatus($"Editing {curPick.Name}");
                }
            }
        }

        if (Level != SubObject.Object && curPick is { } so)
        {
            var sel = SubSel(so);
            var mesh = so.Mesh;
            var world = so.World;
            switch (Level)
            {
                case SubObject.Vertex:
                    var vert = NearestVisibleVertex(vp, so, local);
                    ApplySelection(sel.Verts, vert >= 0 ? new[] { vert } : Array.Empty<int>(), true);
                    break;
                case SubObject.Edge:
                case SubObject.Border:
                    // at Border level only border edges count, and a click selects the whole loop
                    var edge = EdgeUnder(vp, so, local, candidates: Level == SubObject.Border ? MeshOps.BorderEdges(mesh) : null, visibleOnly: true);
                    ICollection<EdgeKey> hits = Array.Empty<EdgeKey>();
                    if (edge is { } e) hits = Level == SubObject.Border ? MeshOps.BorderLoop(mesh, e) : new[] { e };
                    ApplySelection(sel.Edges, hits, true);
                    break;
                default:
                    // reuse the face found above when the object has no modifiers
                    var hit = clickHit is { } ch && ch.Object == so && so.Modifiers is not { Count: > 0 }
                        ? ch : Picking.PickFace(so, ref ray, evaluated: false, cullBack: CulledFor(so));
                    // clickHit is cleared here so a face cached for this object cannot be reused
                    // by a later click.
                    clickHit = null; // don't leak into the next click
                    if (CulledFor(so) && so.Modifiers is not { Count: > 0 })
                    {
                        // a nearer face of the base mesh outside the picked element is a flipped
                        // face: pick it and say so
                        var baseHit = Picking.PickFace(so, ref ray, evaluated: false, cullBack: false);
                        // The base-mesh hit replaces the approximate one only when it is nearer by
                        // more than 0.001 and lies in a different element, which is what a face
                        // hidden by the culled approximation looks like.
                        if (baseHit is { } bh && (hit is not { } acc || bh.Distance < acc.Distance - 0.001f
                            && !MeshSelect.Elements(mesh, new[] { acc.Face }, so.Version).Contains(bh.Face)))
                        { hit = bh; SetStatus("This face is turned inside out (flipped normals): Face Orientation shows it in red, Recalculate Outside fixes it"); }
                    }
                    ICollection<int> fs = Array.Empty<int>();
                    if (hit is { } h) fs = Level == SubObject.Element ? MeshSelect.Elements(mesh, new[] { h.Face }, so.Version) : new[] { h.Face };
                    ApplySelection(sel.Faces, fs, true);
                    break;
            }
            return;
        }

        var pick = MapMode ? GpuPickMap(vp, screen, o => o.Frozen || o.Id < 0)
            : Picking.PickObject(Scene, ref ray, o => !OutOfViewRadius(o, vp.Camera.Eye));
        // placements and zones are picked by their position on screen, nearest within 12 px;
        // failing that, a shape under the cursor
        SceneObject so2 = null;
        // Placements and zones have no pickable geometry, so their projected origin within 12 px
        // stands in; this beats any mesh hit found above.
        var bestS = 12f;
        foreach (var obj in Scene.Objects)
        {
            if (obj.Hidden || obj.Frozen || obj.GtaType is not (GtaObjectType.MapPlacement or GtaObjectType.ZoneEntry)) continue;
            if (!vp.Camera.Project(obj.Position, vp.W, vp.H, out var s, out float d2)) continue;
            float dd = Vector2.Distance(s, local);
            if (dd < bestS) { bestS = dd; so2 = obj; }
        }
        // Face index -1 marks a pick with no face; the distance 0 is not used for object
        // selection.
        if (so2 != null) pick = new PickHit(so2, -1, 0, so2.Position);
        else if (PickShape(vp, local) is { } ps)
            pick = new PickHit(ps, -1, 0, ps.Position);
        if (pick != null)
        {
            int id = pick.Value.Object.Id;
            bool wasSel = Selected.Contains(id);
            ApplySelection(Selected, new[] { id }, true);
            // Shift-click on a selected object that isn't the active one keeps it
            // selected and makes it active instead of deselecting it
            if (Settings.Keymap != Keymap.Max && Input.Shift && wasSel
                && ActiveId != id) { Selected.Add(id); ActiveId = id; }
            else if (Selected.Contains(id)) ActiveId = id;
        }
        else if (!Input.Shift && !Input.Ctrl && !Input.Alt)
            Selected.Clear();
        SelectionChanged();
    }

    /// <summary>The nearest vertex to a screen point that's actually in front, or -1.</summary>
    private int NearestVisibleVertex(Viewport vp, SceneObject o, Vector2 local)
    {
        // Gather the candidates within reach first, nearest first, then take the first one
        // that is not behind the surface under the cursor
        var cand = new List<(float d, int vi)>();
        var sp = ScreenVerts(vp, o);
        var pts = sp.P;
        var ok = sp.Ok;
        for (int i = 0; i < pts.Length; i++)
        {
            if (!ok[i]) continue;
            float d = Vector2.Distance(pts[i], local);
            // Only vertices within 12 px of the cursor are candidates; off-screen ones are
            // skipped.
            if (d <= 12f) cand.Add((d, i));
        }
        cand.Sort((x, y) => x.d.CompareTo(y.d));
        if (cand.Count == 0) return -1;
        if (XRay || vp.WireframeOnly) return cand[0].vi;
        var front = FrontDepth(vp, o, local);
        foreach (var (_, vi) in cand)
            if (NotBehind(vp, Vector3.Transform(o.Mesh.Verts[vi], o.World), front)) return vi;
        // Every candidate was behind the front surface, so nothing is selected.
        return -1;
    }
}
