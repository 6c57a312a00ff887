using System.Buffers.Binary;
using System.Net.Sockets;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.CodeAnalysis.CSharp.Scripting;
using Microsoft.CodeAnalysis.Scripting;
using ImGuiNET;
using WelreTo.Rendering;
using WelreTo.Core;
using WelreTo.Core.Addons;
using WelreTo.Core.Mesh;
using WelreTo.Core.Scenes;
using WelreTo.UI;
using SharpDX.Direct3D;
using SharpDX.Direct3D11;
using Buffer = SharpDX.Direct3D11.Buffer;
using MouseButtons = System.Windows.Forms.MouseButtons;

namespace WelreTo.Editor;

public sealed partial class EditorApp : IDisposable, IAddonHost
{
    /// <summary>Sub-object selection highlight in local space; World bakes the transform. Face and element
    /// levels draw the selected faces filled (front and back faces tinted separately) plus their outlines,
    /// the other levels draw the selected edges. The vertex buffers are rebuilt, in parallel for faces,
    /// only when the object, its version, the selection or the level change.</summary>
    private void SubObjectHighlightsGpu(SceneObject o, Matrix4x4 viewProj)
    {
        PolySelection sel = SubSel(o);
        PolyMesh m = o.Mesh;
        bool tris = Level is SubObject.Face or SubObject.Element;
        long sig = tris ? SetSig(sel.Faces) : SetSig(sel.Edges);
        // Rebuild only when the object, its version, the selection signature or the level differs
        // from the cached buffers. Otherwise the existing GPU buffers are reused unchanged.
        if (hiCache.ObjId != o.Id || hiCache.Version != o.Version || hiCache.Sig != sig || hiCache.Level != Level)
        {
            // Release the old buffers before the key is overwritten, so a rebuild never leaks the
            // previous pair.
            hiCache.Dispose();
            hiCache.ObjId = o.Id; hiCache.Version = o.Version; hiCache.Sig = sig; hiCache.Level = Level;
            Vector4 white = Vector4.One;
            if (tris)
            {
                // Per-face triangle counts -> offsets, then a parallel fill: every block writes only
                // its own range, so blocks share no state.
                int[] faces = sel.Faces.Where(f => f < m.Faces.Count && m.Faces[f].V.Length >= 3).ToArray();
                // The offset arrays have one more slot than faces. Entry i is where face i starts,
                // and the last entry is the total vertex count.
                int[] tOff = new int[faces.Length + 1], eOff = new int[faces.Length + 1];
                for (int i = 0; i < faces.Length; i++)
                {
                    int k = m.Faces[faces[i]].V.Length;
                    // A k-gon fans into k-2 triangles of three vertices each. A quad gives (4-2)*3
                    // = 6 vertices.
                    tOff[i + 1] = tOff[i] + (k - 2) * 3;
                    // Each of the k outline edges takes two vertices, so a quad gives 8.
                    eOff[i + 1] = eOff[i] + k * 2;
                }
                LineVertex[] tv = new LineVertex[tOff[^1]];
                LineVertex[] ev = new LineVertex[eOff[^1]];
                // Faces are split into blocks of 2048, rounding up. For example, 5000 faces give
                // (5000+2047)/2048 = 3 blocks, the last one partial.
                Parallel.For(0, (faces.Length + 2047) / 2048, block =>
                {
                    for (int fi = block * 2048; fi < Math.Min(faces.Length, (block + 1) * 2048); fi++)
                    {
                        Face f = m.Faces[faces[fi]];
                        int k = f.V.Length, ti = tOff[fi], eo = eOff[fi];
                        // Triangles and quads are fanned from vertex 0. Larger polygons go through
                        // the triangulator, which can handle non-convex shapes.
                        if (k <= 4)
                        {
                            for (int i = 1; i + 1 < k; i++)
                            {
                                tv[ti++] = new LineVertex(m.Verts[f.V[0]], white);
                                tv[ti++] = new LineVertex(m.Verts[f.V[i]], white);
                                tv[ti++] = new LineVertex(m.Verts[f.V[i + 1]], white);
                            }
                        }
                        else
                        {
                            // Indices returned here are positions within f.V, not mesh vertex ids.
                            List<(int, int, int)> tr = Triangulator.Triangulate(m, f);
                            for (int i = 0; i < k - 2; i++)
                            {
                                // Exactly k-2 triangles are written whatever the triangulator
                                // returns, so this face's range is always filled completely.
                                // Missing entries become a degenerate triangle at the face's first
                                // vertex, which draws nothing.
                                var (t0, t1, t2) = i < tr.Count ? tr[i] : (0, 0, 0);
                                tv[ti++] = new LineVertex(m.Verts[f.V[t0]], white);
                                tv[ti++] = new LineVertex(m.Verts[f.V[t1]], white);
                                tv[ti++] = new LineVertex(m.Verts[f.V[t2]], white);
                            }
                        }
                        for (int j = 0; j < k; j++)
                        {
                            ev[eo++] = new LineVertex(m.Verts[f.V[j]], white);
                            // The modulo closes the loop back to the first vertex.
                            ev[eo++] = new LineVertex(m.Verts[f.V[(j + 1) % k]], white);
                        }
                    }
                });
                // An empty array creates no buffer, and the count stays zero, so the draw below is
                // skipped.
                if (tv.Length > 0) { hiCache.Tris = Buffer.Create(lines.Device, BindFlags.VertexBuffer, tv); hiCache.TriCount = tv.Length; }
                if (ev.Length > 0) { hiCache.Lines = Buffer.Create(lines.Device, BindFlags.VertexBuffer, ev); hiCache.LineCount = ev.Length; }
            }
            else
            {
                // Edges whose endpoints fall outside the vertex list are dropped. The capacity is
                // only an upper bound.
                List<LineVertex> ev = new(sel.Edges.Count * 2);
                foreach (EdgeKey e in sel.Edges)
                    if (e.A < m.Verts.Count && e.B < m.Verts.Count)
                    {
                        ev.Add(new LineVertex(m.Verts[e.A], white));
                        ev.Add(new LineVertex(m.Verts[e.B], white));
                    }
                if (ev.Count > 0)
                { hiCache.Lines = Buffer.Create(lines.Device, BindFlags.VertexBuffer, ev.ToArray()); hiCache.LineCount = ev.Count; }
            }
        }
        // Vertices stay in local space, so the world transform is folded into the matrix here
        // rather than into the buffers.
        Matrix4x4 worldViewProj = o.World * viewProj;
        Vector4 edgeCol = new(1f, 0.1f, 0.1f, 1f);
        if (hiCache.TriCount > 0)
        {
            Vector4 negF = new(SettingColour(Settings.SelFrontColour, new(1f, 0.05f, 0.05f)), PlayStepUp);
            Vector4 negB = new(SettingColour(Settings.SelBackColour, new(PlayRadius, 0.02f, 0.02f)), PlayStepDown);
            // A negative determinant mirrors the object, which flips winding. Swapping the colours
            // keeps the front tint on the visible front side.
            if (o.World.GetDeterminant() < 0f) (negF, negB) = (negB, negF);
            // Pending immediate lines are flushed first, so they are drawn before the rasterizer
            // state is switched.
            lines.Flush(viewProj, 0.0004f);
            // The fill is drawn twice: back-culled shows front faces in negF, then front-culled
            // shows back faces in negB.
            gpu.Context.Rasterizer.State = renderer.CullBack;
            lines.DrawStaticTris(hiCache.Tris!, hiCache.TriCount, worldViewProj, negF, 0.0004f);
            gpu.Context.Rasterizer.State = renderer.CullFront;
            lines.DrawStaticTris(hiCache.Tris!, hiCache.TriCount, worldViewProj, negB, 0.0004f);
            // The line rasterizer state is restored for everything drawn after the fills.
            gpu.Context.Rasterizer.State = renderer.LinesState;
        }
        if (hiCache.LineCount > 0) lines.DrawStatic(hiCache.Lines!, hiCache.LineCount, worldViewProj, edgeCol, 0.0004f);
    }

    private Viewport? Hovered()
    {
        for (int i = 0; i < Viewports.Length; i++)
            if (!Maximized || i == ActiveViewport)
            {
                var vp = Viewports[i];
                if (vp.Contains(Input.Mouse))
                    return vp;
            }
        return null;
    }

    /// <summary>Structural signature of a mesh for the selected-points cache.
    /// Hashes the mesh reference, vertex/face counts and the first/last eight faces – full detail (which
    /// sub-ids are selected) lives in SetSig; this only tells structurally different meshes apart.</summary>
    private static long TopoSig(PolyMesh m)
    {
        // RuntimeHelpers.GetHashCode gives the identity hash, so two distinct mesh instances with
        // equal counts still usually differ.
        long s = RuntimeHelpers.GetHashCode(m) * 1000003L + (long)m.Faces.Count * 7919 + m.Verts.Count;
        int n = m.Faces.Count;
        for (int i = 0; i < Math.Min(n, 8); i++)
        {
            int[] v = m.Faces[i].V;
            s = s * 31 + v.Length + (v.Length > 0 ? v[0] * 17L : 0);
        }
        // The start is at least 8, so a mesh with fewer than 16 faces never hashes a face twice.
        // With n = 10 this loop covers faces 8 and 9 only.
        for (int i = Math.Max(8, n - 8); i < n; i++)
        {
            int[] v = m.Faces[i].V;
            s = s * 31 + v.Length + (v.Length > 0 ? v[0] * 17L : 0);
        }
        return s;
    }

    /// <summary>Selected sub-objects as a vertex index set (Level != Object).
    /// Cached: the set is rebuilt only when the object, the topology signature, the level or the
    /// selection signature changes; within a frame an unchanged selection count skips hashing.</summary>
    private HashSet<int> SelectedPoints(SceneObject cur)
    {
        int frame = ImGui.GetFrameCount();
        // Topology signature: structural guard, first/last-eight faces only (TopoSig, hot path).
        long topoSig = TopoSig(cur.Mesh);
        PolySelection sel = SubSel(cur);
        int selCount = Level switch { SubObject.Vertex => sel.Verts.Count, SubObject.Edge or SubObject.Border => sel.Edges.Count, _ => sel.Faces.Count };
        // Fast path: every signal matches this frame - return without hashing the set (zero work).
        if (ptsKey.O == cur.Id && ptsKey.Frame == frame && ptsKey.L == Level && ptsKey.T == topoSig && ptsKey.Cnt == selCount)
            return ptsCache;
        // The level goes into the top byte, so the same id set at two levels yields different
        // signatures.
        long selSig = (Level switch
        {
            SubObject.Vertex => SetSig(sel.Verts),
            SubObject.Edge or SubObject.Border => SetSig(sel.Edges),
            _ => SetSig(sel.Faces),
        }) ^ ((long)Level << 56);
        // Across frames, an equal full signature still reuses the set. Only the frame and count
        // are refreshed.
        if (ptsKey.O == cur.Id && ptsKey.T == topoSig && ptsKey.L == Level && ptsKey.Sig == selSig)
        { ptsKey.Frame = frame; ptsKey.Cnt = selCount; return ptsCache; }
        ptsCache = sel.VerticesOf(cur.Mesh, Level);
        ptsKey = (cur.Id, topoSig, Level, selSig, frame, selCount);
        // The signature is kept separately because the pivot cache keys on it.
        ptsSig = selSig;
        return ptsCache;
    }

    /// <summary>True when <paramref name="o"/> lies wholly outside the view radius sphere
    /// (measured to the camera eye) AND is not selected or current - those stay alive regardless. Disabled =
    /// everything alive; the radius never drops below <see cref="NodeRow"/>.</summary>
    public bool OutOfViewRadius(SceneObject o, Vector3 eye)
    {
        // Disabled filtering, meshless or empty objects, the selection and the current object are
        // never culled.
        if (!Settings.MapViewRadiusOn || o.Mesh == null || o.Mesh.Verts.Count == 0 || Selected.Contains(o.Id) || o == Current)
            return false;
        float r = MathF.Max(NodeRow, Settings.MapViewRadius);
        var (bmin, bmax) = o.FastWorldBounds();
        // Clamping the eye into the box gives the box's closest point. An eye inside the box
        // yields distance 0, so the object is kept. Squared distances avoid a square root.
        return Vector3.DistanceSquared(Vector3.Clamp(eye, bmin, bmax), eye) > r * r;
    }

    /// <summary>View menu: "Only show what is near the camera" plus its radius slider.
    /// Toggle and slider both bump <see cref="mapLiveCount"/> to force re-derivation.</summary>
    private void ViewRadiusMenu()
    {
        bool en = Settings.MapViewRadiusOn;
        if (ImGui.MenuItem("Only show what is near the camera", null, en))
        { Settings.MapViewRadiusOn = !en; Settings.Save(); mapLiveCount = -1; }
        if (Settings.MapViewRadiusOn)
        {
            float rd = Settings.MapViewRadius;
            ImGui.SetNextItemWidth(220);
            if (ImGui.SliderFloat("View radius", ref rd, 50f, 3000f, "%.0f m", ImGuiSliderFlags.Logarithmic))
            { Settings.MapViewRadius = rd; mapLiveCount = -1; }
            // Settings are written once when the drag ends, not on every slider tick.
            if (ImGui.IsItemDeactivatedAfterEdit()) Settings.Save();
        }
    }

    /// <summary>Where a gizmo sits for an object: its position, unless that lies far outside the object's
    /// world bounds, in which case the bounds' midpoint is the better pivot.</summary>
    public static Vector3 GizmoPoint(SceneObject o)
    {
        if (o.Mesh == null || o.Mesh.Verts.Count == 0) return o.Position;
        var (bmin, bmax) = o.FastWorldBounds();
        float diag = (bmax - bmin).Length();
        // This is the distance from the position to the box, zero on any axis where the position
        // lies inside.
        float outside = Vector3.Max(Vector3.Max(bmin - o.Position, o.Position - bmax), Vector3.Zero).Length();
        // The threshold is never below 5 units, so small objects keep their own position unless it
        // is clearly away from the geometry.
        return outside > MathF.Max(5f, diag * CarSpotHeight) ? (bmin + bmax) * 0.5f : o.Position;
    }

    /// <summary>The shared selection pivot (world) and, in Local mode, its frame:
    /// element centroid (sub-object mode), the single object's GizmoPoint, or the averaged object GizmoPoint.</summary>
    private bool SelectionPivot(out Vector3 pivot, out Matrix4x4 orient)
    {
        pivot = default;
        orient = Matrix4x4.Identity;
        SceneObject? c = Current;
        if (Level != SubObject.Object && c != null)
        {
            HashSet<int> pts = SelectedPoints(c);
            if (pts.Count == 0) return false;
            // The centroid is cached in local space, so moving or rotating the object only
            // re-transforms it. A version or selection change recomputes it.
            if (pivotKey == (c.Id, c.Version, ptsSig)) pivot = Vector3.Transform(pivotLocal, c.World);
            else
            {
                Vector3 sum = Vector3.Zero; int n = 0;
                List<Vector3> cv = c.Mesh.Verts;
                foreach (int p in pts)
                    if (p < cv.Count) { sum += cv[p]; n++; }
                // All point ids are out of range for the vertex list, so there is no pivot.
                if (n == 0) return false;
                pivotLocal = sum / n; pivotKey = (c.Id, c.Version, ptsSig);
                pivot = Vector3.Transform(pivotLocal, c.World);
            }
            if (LocalCoords) orient = Matrix4x4.CreateFromQuaternion(c.Rotation);
            return true;
        }
        // Ids that no longer resolve, and hidden objects, are excluded from the pivot.
        List<SceneObject> sel = Selected.Select(Scene.Find).Where(o => o is { Hidden: false }).ToList();
        if (sel.Count == 0) return false;
        if (sel.Count == 1) { pivot = GizmoPoint(sel[0]); if (LocalCoords) orient = Matrix4x4.CreateFromQuaternion(sel[0].Rotation); return true; }
        Vector3 sum2 = Vector3.Zero;
        foreach (SceneObject o in sel) sum2 += GizmoPoint(o);
        pivot = sum2 / sel.Count;
        // With several objects, the local frame comes from the current object only.
        if (LocalCoords && c != null) orient = Matrix4x4.CreateFromQuaternion(c.Rotation);
        return true;
    }

    /// <summary>
    /// No gizmo is shown with the Select tool, during a modal, or without a pivot. While
    /// transforming, the layout follows the live pivot instead of the recomputed one.
    /// </summary>
    private Gizmo.Layout GizmoLayout(Viewport vp)
    { if (Tool == Tool.Select || modal.Kind != ModalKind.None || !SelectionPivot(out Vector3 pivot, out Matrix4x4 orient)) return default; if (transforming) pivot = xfPivotLive; return gizmo.Compute(vp, pivot, orient); }

    private void HandleViewportInput()
    {
        var io = ImGui.GetIO();
        bool modalActive = modal.Kind != ModalKind.None;
        bool busy = nav != NavMode.None || transforming || lmbTracking || rmbTracking | modalActive;
        // Any UI focused (e.g. an inspector drag) freezes viewport input until the mouse is released.
        bool uiFocused = io.WantCaptureMouse && !busy;

        // Middle-button press with a transform tool and a selection starts a transform in the
        // viewport the mouse is over.
        var hov = Hovered();
        bool maxZ = Settings.Keymap == Keymap.Max;
        bool blZ = Settings.Keymap == Keymap.Blender;
        // The latch is cleared as soon as Ctrl is up, so it only lasts while the key is held.
        if (!Input.Ctrl) ctrlLatch = false;
        if (nav == NavMode.None && !transforming && !modalActive && hov != null && !uiFocused
            && Input.Pressed(MouseButtons.Middle) && !Input.Alt && !Input.Ctrl && Tool != Tool.Select
            && Selected.Count > 0 && !SculptMode && !paintMode)
        {
            var gh = gizmo.HitTest(hov, GizmoLayout(hov), Tool, Input.Mouse);
            // Over a hovered surface point the move drags from that point.
            if ((gh == GizmoHandle.None || Level != SubObject.Object) && snapHover is Vector3 gpt && Tool == Tool.Move)
            {
                // The viewport that receives the press becomes active, so the transform runs in
                // it.
                ActiveViewport = Array.IndexOf(Viewports, hov);
                shiftClone = false;
                BeginTransform(hov, GizmoHandle.View);
                snapFrom = gpt; xfButton = MouseButtons.Middle;
            }
            // Scale tool off any handle: a radial uniform scale around the pivot.
            else if (gh == GizmoHandle.None && Tool == Tool.Scale)
            {
                ActiveViewport = Array.IndexOf(Viewports, hov);
                shiftClone = false;
                BeginTransform(hov, GizmoHandle.View);
                xfButton = MouseButtons.Middle; xfRadialScale = true;
                if (SelectionPivot(out Vector3 pp, out Matrix4x4 _)) xfPivotScreen = ScreenOf(hov, pp);
            }
            // Off any handle, a Move press on the selection drags it; over a handle, the handle wins.
            // Shift clones first.
            else if (gh == GizmoHandle.None && Tool == Tool.Move && MiddleOnSelection(hov))
            {
                ActiveViewport = Array.IndexOf(Viewports, hov); shiftClone = false;
                // The shift clone is only marked when cloning actually produced objects, so
                // cancelling removes nothing otherwise.
                if (Input.Shift && Level == SubObject.Object) { CloneSelection(); shiftClone = lastCloneMap.Count > 0; }
                else if (Input.Shift && Level != SubObject.Object) SubShiftClone();
                BeginTransform(hov, GizmoHandle.View); xfButton = MouseButtons.Middle;
            }
            else if (gh != GizmoHandle.None)
            {
                ActiveViewport = Array.IndexOf(Viewports, hov);
                shiftClone = false;
                if (Input.Shift && Level == SubObject.Object) { CloneSelection(); shiftClone = lastCloneMap.Count > 0; }
                else if (Input.Shift && Level != SubObject.Object) SubShiftClone();
                gizmo.Hover = gh;
                BeginTransform(hov, gh);
                xfButton = MouseButtons.Middle;
            }
        }
        // Middle-button navigation follows the keymap. Blender orbits by default, with Shift to
        // pan and Ctrl to zoom. Max pans by default, with Alt to orbit and Alt+Ctrl to zoom. The
        // remaining style uses Alt with a mouse button.
        if (Settings.Keymap == Keymap.Blender) { if (nav == NavMode.None && !transforming && hov != null && !uiFocused && Input.Pressed(MouseButtons.Middle)) StartNav(hov, Input.Shift ? NavMode.Pan : Input.Ctrl ? NavMode.Zoom : NavMode.Orbit, MouseButtons.Middle); }
        else if (Settings.Keymap == Keymap.Max) { if (nav == NavMode.None && !transforming && hov != null && !uiFocused && Input.Pressed(MouseButtons.Middle)) StartNav(hov, Input.Alt ? (Input.Ctrl ? NavMode.Zoom : NavMode.Orbit) : NavMode.Pan, MouseButtons.Middle); }
        else if (nav == NavMode.None && !transforming && hov != null && !uiFocused)
        {
            if (Input.Alt && Input.Pressed(MouseButtons.Left) && !modalActive) { StartNav(hov, NavMode.Orbit, MouseButtons.Left); navDouble = Input.DoubleClick; }
            else if (Input.Alt && Input.Pressed(MouseButtons.Middle)) StartNav(hov, NavMode.Pan, MouseButtons.Middle);
            else if (Input.Alt && Input.Pressed(MouseButtons.Right) && !modalActive) StartNav(hov, NavMode.Zoom, MouseButtons.Right);
        }

        // Active navigation consumes the drag.
        if (nav != NavMode.None)
        {
            var d = Input.MouseDelta; var cam = navViewport.Camera;
            if (nav == NavMode.Pan) cam.Pan(d.X, d.Y, navViewport.H);
            else if (nav == NavMode.Fly) { FlyLook(cam, d); if (MathF.Abs(Input.Wheel) > 0) { FlySpeedFactor = Math.Clamp(FlySpeedFactor * MathF.Pow(1.25f, Math.Sign(Input.Wheel)), 0.1f, MaxFlySpeed / (MapMode ? 30f : WalkSpeed)); flySpeedShownAt = ImGui.GetTime(); } }
            else if (nav == NavMode.Orbit) cam.Orbit(d.X, d.Y);
            else cam.Zoom((d.X - d.Y) * 0.03f);
            // Total travel tells a drag from a click when the button is released.
            navTravel += d.Length();
            if (!Input.Down(navButton))
            {
                // An Alt double-click that barely moved (under 4 px) is treated as a loop select
                // in sub-object levels instead of an orbit.
                if (navButton == MouseButtons.Left && navDouble && navTravel < 4f && Level != SubObject.Object)
                    LoopSelect(navViewport, Input.Mouse, true);
                nav = NavMode.None;
            }
            // Navigation swallows the frame's input. Nothing below runs while a nav drag is live.
            return;
        }

        // Map placement input outranks the rest in map mode.
        if (MapMode && MapPlacementInput(hov, uiFocused))
            return;

        // The wheel zooms in any view except during loop cut and chamfer, which use the wheel
        // themselves.
        if (hov != null && !uiFocused && MathF.Abs(Input.Wheel) > 0 && !(modal.Kind is ModalKind.LoopCut or ModalKind.Chamfer))
        { EndWalk(hov.Camera); hov.Camera.Zoom(Input.Wheel); }

        // A modal owns the mouse and the later handlers never see it.
        if (modalActive) { ModalMouse(hov); return; }

        if (EyedropperInput(hov, uiFocused)) return; // UV eyedropper: the pick click consumes the press

        if (FacadePickInput(hov, uiFocused)) return;

        if (DecalPlaceInput(hov, uiFocused)) return;
        if (SculptInput(hov, uiFocused)) return; // sculpt brush owns plain LMB drags while active
        if (PaintInput(hov, uiFocused)) return; // paint owns hovered mouse input while that tool is live

        // Map mode: a left click that misses the transform gizmo and the view cube goes to the map.
        if (MapMode && !busy && hov != null && !uiFocused && Input.Pressed(MouseButtons.Left)
            && !Input.Alt)
        {
            bool onGizmo = Tool != Tool.Select && gizmo.HitTest(hov, GizmoLayout(hov), Tool, Input.Mouse) != GizmoHandle.None;
            if (!onGizmo && !ViewCube.HitTest(hov, Input.Mouse, out _) && MapClick(hov)) return;
        }

        if (!busy && ExtrudeHandleInput(hov, uiFocused)) return;

        gizmo.Hover = !busy && hov != null && !uiFocused && Tool != Tool.Select
            ? gizmo.HitTest(hov, GizmoLayout(hov), Tool, Input.Mouse)
            : transforming ? gizmo.Hover : GizmoHandle.None;

        // Cage (Free Form) handles hit-test only with no other handle under the cursor; a live cage
        // drag keeps its hover regardless, so dragging across a gizmo dot keeps displacing cages.
        cageHover = !busy && hov != null && !uiFocused && gizmo.Hover == GizmoHandle.None ? CageHit(hov, Input.Mouse) : cageDrag ? cageHover : -1;

        UpdateSnapHover(!busy && !uiFocused ? hov : null);
        if (cubeDrag)
        {
            Vector2 d = Input.MouseDelta;
            cubeMoved += d.Length();
            var vc = cubeViewport.Camera;
            // Rotation waits for 3 px of travel, so a click on the cube does not nudge the view.
            if (cubeMoved > 3f) { if (cubeOnFace) vc.Orbit(d.X, d.Y); else vc.Orbit(d.X, 0); } // edge/corner drags spin in one axis only
            if (!Input.Down(MouseButtons.Left))
            {
                cubeDrag = false;
                // Only a short click on a face snaps to that view. Edges and corners only orbit.
                if (cubeMoved <= 3f && cubeOnFace)
                {
                    vc.SetView(cubeKind);
                    if (cubeKind == ViewKind.Perspective) FrameSelection(cubeViewport);
                }
            }
            return;
        }

        if (Input.Pressed(MouseButtons.Left) && hov != null && !uiFocused)
        {
            ActiveViewport = Array.IndexOf(Viewports, hov);
            if (ViewCube.InArea(hov, Input.Mouse))
            { cubeDrag = true; cubeMoved = 0; cubeViewport = hov; cubeOnFace = ViewCube.HitTest(hov, Input.Mouse, out cubeKind); }
            else if (snapHover is Vector3 sp && Tool == Tool.Move && Level != SubObject.Object && Selected.Count > 0)
            { pendingGrab = sp; pendingGrabVp = hov; pendingGrabStart = Input.Mouse; lmbDouble = Input.DoubleClick; }
            else if (cageHover >= 0 && Tool == Tool.Scale)
            { shiftClone = false; BeginCage(hov, cageHover); xfButton = MouseButtons.Left; }
            else if (Tool != Tool.Select && gizmo.Hover != GizmoHandle.None)
            {
                shiftClone = false;
                if (Input.Shift && Level == SubObject.Object && Selected.Count > 0)
                { CloneSelection(); shiftClone = lastCloneMap.Count > 0; } // grab the fresh clones; Esc removes only an effective clone
                else if (Input.Shift && Level != SubObject.Object) SubShiftClone();
                BeginTransform(hov, gizmo.Hover);
                xfButton = MouseButtons.Left;
            }
            // A press on a hovered surface point arms a drag start; until the drag passes its threshold
            // nothing moves, and a release without dragging is a plain click-select.
            else if (Tool == Tool.Move && Selected.Count > 0 && snapHover is Vector3 transformFace)
            { pendingGrab = transformFace; pendingGrabVp = hov; pendingGrabStart = Input.Mouse; lmbDouble = Input.DoubleClick; }
            else
            { lmbTracking = true; lmbDouble = Input.DoubleClick; boxStart = Input.Mouse; boxViewport = hov; boxSelecting = false; }
        }
        if (pendingGrab is Vector3 pg)
        {
            // A release without dragging falls back to a click-select at the press point.
            if (!Input.Down(MouseButtons.Left)) { pendingGrab = null; ClickSelect(pendingGrabVp, pendingGrabStart); } // released without dragging: click-select as if pressed here
            else if (Vector2.Distance(Input.Mouse, pendingGrabStart) > 5f)
            {
                pendingGrab = null;
                shiftClone = false;
                if (Input.Shift && Level == SubObject.Object) { CloneSelection(); shiftClone = lastCloneMap.Count > 0; } // grab the fresh clones; Esc removes only an effective clone
                else if (Input.Shift && Level != SubObject.Object) SubShiftClone();
                BeginTransform(pendingGrabVp, GizmoHandle.View);
                snapFrom = pg;                                   // drag from the point under the press
                xfButton = MouseButtons.Left;
            }
        }
        bool wasXf = transforming;
        if (transforming)
        {
            UpdateTransform();
            // Checking "not down" as well as "released" ends the transform even if the release
            // event was missed.
            if (Input.Released(xfButton) || !Input.Down(xfButton)) EndTransform();
            // A right press during a transform cancels it. wasXf then stops the same press from
            // opening the context menu.
            if (Input.Pressed(MouseButtons.Right)) CancelTransform();
        }

        // Rubber-band: a drag past the threshold box-selects; otherwise a loop select or a click select.
        if (lmbTracking)
        {
            if (!boxSelecting && Vector2.Distance(Input.Mouse, boxStart) > 6f) boxSelecting = true;
            if (Input.Released(MouseButtons.Left) || !Input.Down(MouseButtons.Left))
            {
                var sm = Input.Mouse - boxStart;
                // Both the threshold flag and the final extent must clear 6 px, so a drag that
                // returns near its start becomes a click.
                if (boxSelecting && (MathF.Abs(sm.X) >= 6f || MathF.Abs(sm.Y) >= 6f))
                    BoxSelect(boxViewport, boxStart, Input.Mouse);
                else if ((blZ ? Input.Alt : lmbDouble && !(Level is SubObject.Face or SubObject.Element) && !Input.Ctrl && !Input.Shift)
                    && Level != SubObject.Object) LoopSelect(boxViewport, boxStart, blZ && Input.Ctrl);
                else ClickSelect(boxViewport, boxStart);
                lmbTracking = false;
                boxSelecting = false;
            }
        }

        // RMB: Shift places the cursor (not in the Max keymap); otherwise a drag enters fly and a
        // click opens the context menu.
        if (Input.Pressed(MouseButtons.Right) && hov != null && !uiFocused && !wasXf)
        {
            ActiveViewport = Array.IndexOf(Viewports, hov);
            if (Input.Shift && !maxZ) PlaceCursor(hov, Input.Mouse);
            else { rmbTracking = true; rmbStart = Input.Mouse; }
        }
        // A right drag in a perspective view enters fly navigation.
        if (rmbTracking && Input.Down(MouseButtons.Right) && Vector2.Distance(rmbStart, Input.Mouse) >= 10f && hov != null && !hov.Camera.Ortho)
        {
            rmbTracking = false;
            StartNav(hov, NavMode.Fly, MouseButtons.Right);
            return;
        }
        // A release that did not reach the 10 px fly threshold ends up here.
        if (rmbTracking && (Input.Released(MouseButtons.Right) || !Input.Down(MouseButtons.Right)))
        {
            rmbTracking = false;
            // A short click, or any release over an ortho view, opens the context menu.
            bool t = Vector2.Distance(rmbStart, Input.Mouse) < 10f || hov?.Camera?.Ortho == true;
            if (t) { quadCenter = Input.Mouse; OpenPopup("context"); }
        }
    }
}
