/*
 * Runs an editor self-test as a resumable enumerator. Each MoveNext call runs one step, picked by
 * state, then stores the next step and hands the caller a Frames or Shot item, so the steps are
 * spread across separate calls with a yielded item between them. The steps build a scene and check
 * grid, vertex, edge and face snapping through synthetic mouse drags. They then check
 * shift-cloning and its cancel, isolate and the visibility eye, and arrow-key walking,
 * right-button look and W/Z flight, including when the context menu opens. Every result goes
 * through app.Expect. The snap drags share locals, box A as the dragged object and box B as the
 * target, and B's bounds read partway through.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using WelreTo.Core;
using WelreTo.Core.Addons;
using WelreTo.Core.Scenes;
using WelreTo.UI;
using Keys = System.Windows.Forms.Keys;

namespace WelreTo.Editor
{
    /// <summary>The whole editor: viewports, object model, tools, save/load, errors.</summary>
    public sealed partial class EditorApp : IDisposable, IAddonHost
    {
        private sealed partial class SnapsCloneIsolateIterator : IEnumerable<object>, IEnumerable, IEnumerator<object>, IEnumerator, IDisposable
        {
            /// <summary>
            /// Each call sets state to a negative value before doing a step's work, so a step that
            /// throws, or a later call after the last step, falls to the default branch and returns
            /// false. The case that handles a negative state is the default branch.
            /// </summary>
            bool global::System.Collections.IEnumerator.MoveNext()
            {
                // Any exception thrown by a step disposes this enumerator and is then rethrown to
                // the caller.
                try
                {
                    // The loop only repeats through continue, which moves straight to the next
                    // state in the same call without yielding anything.
                    while (true)
                    {
                        switch (state)
                        {
                            case 0:
                                state = -1;
                                // The locals object carries the app, the active viewport, boxes A
                                // and B and the helper members (CornerOrderA, CornerOrderB, Drag,
                                // SideFaceCentre) that later steps use.
                                locals = new SnapTestLocals();
                                locals.app = app;
                                // Fresh runs first so that the three primitives created next are
                                // the only objects the later clone and isolate checks count and
                                // hide.
                                app.Fresh();
                                box = app.Prim(CreateKind.Box, new Vector3(0, 0, 0));
                                sphere = app.Prim(CreateKind.Sphere, new Vector3(5, 0, 0));
                                cylinder = app.Prim(CreateKind.Cylinder, new Vector3(-5, 0, 0));
                                // Yields Frames(2) and resumes at state 1 on the next call.
                                current = Frames(2); state = 1; return true;

                            case 1:
                            {
                                state = -1;
                                locals.vps = app.Viewports[app.ActiveViewport];
                                // Grid snapping is on with a 0.5 step and every other snap kind is
                                // off, so ApplySnaps below can only round to the grid.
                                app.SnapGrid = true; app.Snap = true; app.GridStep = 0.5f;
                                app.snapFrom = null;
                                app.SnapVertexT = app.SnapEdge = app.SnapFace = app.SnapNearest = false;
                                var d = new[] { Vector3.UnitX, Vector3.UnitY, Vector3.UnitZ };
                                // The pivot is (0.3, 0.1, 0), the raw delta is (0.6, 0.2, 0) and
                                // axis 0 is X. The pivot would reach x 0.9, which rounds to the
                                // grid point 1.0, so the delta must become 0.7 on X, and the Y
                                // part must be dropped because the move is locked to X.
                                var e = app.ApplySnaps(locals.vps, new Vector3(0.6f, 0.2f, 0), new Vector3(0.3f, 0.1f, 0), d, 0, false);
                                app.Expect(Vector3.Distance(e, new Vector3(0.5f + 0.2f, 0, 0)) < 1e-4f,
                                    $"grid snap: pivot at x 0.3 dragged on X lands on the grid point 1.0, Y untouched (delta {e})");
                                // With axis -1 and a zero pivot the move is free, so every
                                // component rounds to the nearest multiple of 0.5: 0.7 becomes
                                // 0.5, 1.2 becomes 1.0 and -0.2 becomes 0, which the check expects
                                // as (0.5, 1, 0).
                                e = app.ApplySnaps(locals.vps, new Vector3(0.7f, 1.2f, -0.2f), Vector3.Zero, d, -1, false);
                                app.Expect(Vector3.Distance(e, new Vector3(0.5f, 1f, 0)) < 1e-4f, $"grid snap rounds a free move to grid points ({e})");
                                // Synthetic input stays on through the mouse-driven snap checks
                                // and is turned off again when the clone checks start.
                                ImGuiBackend.SyntheticInput = true;
                                locals.ba = app.Prim(CreateKind.Box, new Vector3(-1f, -6f, 0)); locals.ba.Name = "snap_a";
                                locals.bb = app.Prim(CreateKind.Box, new Vector3(3f, -4f, 0)); locals.bb.Name = "snap_b";
                                // Every viewport camera is framed on the region that holds both
                                // boxes, from (-3, -8, 0) to (5, -2, 2), so their corners fall on
                                // screen when ScreenOf projects them.
                                foreach (var v in app.Viewports) v.Camera.Frame(new Vector3(-3f, -8f, 0), new Vector3(5f, -2f, 2f));
                                // Viewport 3 is maximised and made active, and every later
                                // ScreenOf and PostMouse call uses it through locals.vps.
                                app.Maximized = true; app.ActiveViewport = 3; locals.vps = app.Viewports[3];
                                current = Frames(3); state = 2; return true;
                            }

                            case 2:
                            {
                                state = -1;
                                // Snap to vertex: drag a corner of A onto a corner of B.
                                cornerIndexA = Enumerable.Range(0, locals.ba.Mesh.Verts.Count).OrderByDescending(locals.CornerOrderA).First();
                                var cornerB = Enumerable.Range(0, locals.bb.Mesh.Verts.Count).OrderBy(locals.CornerOrderB).First();
                                cornerPosA = VertexWorld(locals.ba, cornerIndexA);
                                cornerPosB = VertexWorld(locals.bb, cornerB);
                                // startA is the position that A is put back to after each snap
                                // sub-test, so every drag begins from the same place.
                                startA = locals.ba.Position;
                                app.SnapGrid = false; app.SnapVertexT = true; app.SnapEdge = false; app.SnapFace = false; app.SnapNearest = false;
                                app.SelectOnly(locals.ba);
                                // Hovering A's corner before the modal starts gives the app a
                                // chance to pick that corner as the snap origin.
                                app.PostMouse(WM.MOUSEMOVE, app.ScreenOf(locals.vps, cornerPosA), 0);
                                current = Frames(3); state = 3; return true;
                            }

                            case 3:
                                state = -1;
                                app.BeginModal(ModalKind.Translate);
                                // fromCorner is true only if the snap origin that the app picked
                                // lies within 1 mm of A's grabbed corner. It is read right after
                                // the translate starts, so it records where the grab began.
                                fromCorner = app.snapFrom != null && Vector3.Distance(app.snapFrom.Value, cornerPosA) < 1e-3f;
                                step = 1;
                                // The drag moves in ten screen-space steps from A's corner to B's
                                // corner. step / 10f runs 0.1, 0.2, up to 1.0, so the last move
                                // lands exactly on B's projected corner.
                                app.PostMouse(WM.MOUSEMOVE, Vector2.Lerp(app.ScreenOf(locals.vps, cornerPosA), app.ScreenOf(locals.vps, cornerPosB), step / 10f), 0);
                                current = Frames(1); state = 4; return true;

                            case 4:
                                state = -1;
                                // States 4, 9, 15, 27 and 42 each repeat themselves once per move
                                // until step passes 10, and then go on to the next state.
                                step++;
                                if (step <= 10)
                                {
                                    app.PostMouse(WM.MOUSEMOVE, Vector2.Lerp(app.ScreenOf(locals.vps, cornerPosA), app.ScreenOf(locals.vps, cornerPosB), step / 10f), 0);
                                    current = Frames(1); state = 4; return true;
                                }
                                current = Frames(2); state = 5; return true;

                            case 5:
                                state = -1;
                                current = Shot("snap_vertex_drag"); state = 6; return true;

                            case 6:
                            {
                                state = -1;
                                // The modal is confirmed before A's corner is measured, so the
                                // check reads the committed position, not a preview.
                                app.ConfirmModal();
                                var g = VertexWorld(locals.ba, cornerIndexA);
                                // The grab must have started on the corner, and after the drag
                                // that corner must be within 1 mm of B's corner.
                                app.Expect(fromCorner && Vector3.Distance(g, cornerPosB) < 1e-3f, $"vertex snap: the grabbed corner of A lands exactly on B's corner (from corner {fromCorner}, gap {Vector3.Distance(g, cornerPosB):0.0000} m)");
                                // A is put back and Touch follows, as after every direct write to
                                // Position in this test.
                                locals.ba.Position = startA; locals.ba.Touch();
                                current = Frames(2); state = 7; return true;
                            }

                            case 7:
                                state = -1;
                                // Axis constraint: an axis arrow keeps its line under snaps.
                                axisStartA = locals.ba.Position;
                                app.PostMouse(WM.MOUSEMOVE, app.ScreenOf(locals.vps, cornerPosA), 0);
                                current = Frames(3); state = 8; return true;

                            case 8:
                                state = -1;
                                // With axis constraints on and the modal locked to X (Axis 0,
                                // Plane false), the snap may only move A along X.
                                app.SnapAxisConstraint = true;
                                app.BeginModal(ModalKind.Translate);
                                app.modal.Axis = 0; app.modal.Plane = false;
                                step = 1;
                                app.PostMouse(WM.MOUSEMOVE, Vector2.Lerp(app.ScreenOf(locals.vps, cornerPosA), app.ScreenOf(locals.vps, cornerPosB), step / 10f), 0);
                                current = Frames(1); state = 9; return true;

                            case 9:
                                state = -1;
                                step++;
                                if (step <= 10)
                                {
                                    app.PostMouse(WM.MOUSEMOVE, Vector2.Lerp(app.ScreenOf(locals.vps, cornerPosA), app.ScreenOf(locals.vps, cornerPosB), step / 10f), 0);
                                    current = Frames(1); state = 9; return true;
                                }
                                current = Frames(2); state = 10; return true;

                            case 10:
                            {
                                state = -1;
                                app.ConfirmModal();
                                var differ = locals.ba.Position - axisStartA;
                                // Y and Z must stay within 0.1 mm of the start, while the grabbed
                                // corner's X must match B's corner X within 1 mm: the corner is
                                // snapped, but only along the arrow.
                                app.Expect(MathF.Abs(differ.Y) < 1e-4f && MathF.Abs(differ.Z) < 1e-4f && MathF.Abs(VertexWorld(locals.ba, cornerIndexA).X - cornerPosB.X) < 1e-3f,
                                    $"X constraint (axis constraints on): snapped to B's corner on X only (moved {differ.X:0.000}, {differ.Y:0.000}, {differ.Z:0.000})");
                                locals.ba.Position = startA; locals.ba.Touch();
                                // Edge and face snaps are added, and the Move tool is set for the
                                // drag that follows, which does not use the gizmo.
                                app.SnapEdge = true; app.SnapFace = true; app.Tool = Tool.Move;
                                current = Frames(2); state = 11; return true;
                            }

                            case 11:
                                state = -1;
                                app.PostMouse(WM.MOUSEMOVE, app.ScreenOf(locals.vps, cornerPosA), 0);
                                current = Frames(3); state = 12; return true;

                            case 12:
                                state = -1;
                                // pointShown records whether plain hovering (no button held) put
                                // the snap hover marker on A's corner.
                                pointShown = app.snapHover != null && Vector3.Distance(app.snapHover.Value, cornerPosA) < 1e-3f;
                                current = Shot("snap_hover_point"); state = 13; return true;

                            case 13:
                                state = -1;
                                // Press on the corner with the gizmo not grabbed.
                                app.PostMouse(WM.LBUTTONDOWN, app.ScreenOf(locals.vps, cornerPosA), 1);
                                current = Frames(2); state = 14; return true;

                            case 14:
                                state = -1;
                                // A press with no movement must not start a transform yet.
                                pressNoGrab = !app.transforming;
                                grabbedOnDrag = false;
                                step = 1;
                                app.PostMouse(WM.MOUSEMOVE, Vector2.Lerp(app.ScreenOf(locals.vps, cornerPosA), app.ScreenOf(locals.vps, cornerPosB), step / 10f), 1);
                                current = Frames(1); state = 15; return true;

                            case 15:
                                state = -1;
                                // grabbedOnDrag is ORed across all ten moves, so a transform that
                                // starts on any one of them counts.
                                grabbedOnDrag |= app.transforming;
                                step++;
                                if (step <= 10)
                                {
                                    app.PostMouse(WM.MOUSEMOVE, Vector2.Lerp(app.ScreenOf(locals.vps, cornerPosA), app.ScreenOf(locals.vps, cornerPosB), step / 10f), 1);
                                    current = Frames(1); state = 15; return true;
                                }
                                current = Frames(2); state = 16; return true;

                            case 16:
                                state = -1;
                                current = Shot("snap_drag_target_dots"); state = 17; return true;

                            case 17:
                                state = -1;
                                // Release over the target corner.
                                app.PostMouse(WM.LBUTTONUP, app.ScreenOf(locals.vps, cornerPosB), 0);
                                current = Frames(2); state = 18; return true;

                            case 18:
                            {
                                state = -1;
                                var k = VertexWorld(locals.ba, cornerIndexA);
                                // The four results must all hold: marker shown, no grab on press,
                                // grab on drag, and A's corner within 1 mm of B's corner after the
                                // release.
                                app.Expect(pointShown && pressNoGrab && grabbedOnDrag && Vector3.Distance(k, cornerPosB) < 1e-3f,
                                    $"drag a corner without the gizmo: point shown {pointShown}, press alone does not grab {pressNoGrab}, grabbed on drag {grabbedOnDrag}, lands on B's corner (gap {Vector3.Distance(k, cornerPosB):0.0000} m)");
                                locals.ba.Position = startA; locals.ba.Touch();
                                current = Frames(2); state = 19; return true;
                            }

                            case 19:
                            {
                                state = -1;
                                // Snap to edge: drag A by the middle of one of its edges onto B's corner.
                                var edB = TopEdge(locals.ba);
                                // The grab point is the midpoint of A's top edge, found by
                                // averaging the two vertices that TopEdge returns.
                                var target = (VertexWorld(locals.ba, edB[0]) + VertexWorld(locals.ba, edB[1])) * 0.5f;
                                edgeStartA = locals.ba.Position;
                                // The Drag enumerator from locals is run item by item through
                                // state 20, and each item is handed to the caller as this
                                // enumerator's own current item.
                                nested = locals.Drag(target, cornerPosB, "snap_edge").GetEnumerator();
                                state = 20;
                                // continue enters state 20 right away, so the first nested item is
                                // yielded in this same call.
                                continue;
                            }

                            case 20:
                            {
                                // While the nested drag runs, state holds a negative value: -3 for
                                // the edge drag, -4 for the face drag and -5 for the side drag.
                                state = -3;
                                if (nested.MoveNext()) { current = nested.Current; state = 20; return true; }
                                EndEdgeDrag(); nested = null;
                                // The grabbed edge point's final place is the grab point plus A's
                                // total move. If no grab point was recorded, Vector3.Zero stands
                                // in and is measured against B's corner.
                                var np = app.grabPoint != null ? app.grabPoint.Value + (locals.ba.Position - edgeStartA) : Vector3.Zero;
                                // The app must have classed the grab as an edge, and that edge
                                // point must end within 1 mm of B's corner.
                                app.Expect(app.grabKind == "edge" && Vector3.Distance(np, cornerPosB) < 1e-3f,
                                    $"drag by an edge: {app.grabKind} under the mouse, the grabbed edge point lands on B's corner (gap {Vector3.Distance(np, cornerPosB):0.0000} m)");
                                locals.ba.Position = startA; locals.ba.Touch();
                                current = Frames(2); state = 21; return true;
                            }

                            case 21:
                            {
                                state = -1;
                                // Snap to face: a face of A onto B's top.
                                var faceA = TopFaceCentre(locals.ba);
                                // The target is B's top-face centre shifted 0.3 m along -Y, a
                                // point on the face but away from its centre.
                                var faceTargetTop = TopFaceCentre(locals.bb) + new Vector3(0, -0.3f, 0);
                                nested = locals.Drag(faceA, faceTargetTop, "snap_face").GetEnumerator();
                                state = 22;
                                continue;
                            }

                            case 22:
                            {
                                state = -4;
                                if (nested.MoveNext()) { current = nested.Current; state = 22; return true; }
                                EndFaceDrag(); nested = null;
                                var (ap, ak) = locals.ba.WorldBounds();
                                (minB, maxB) = locals.bb.WorldBounds();
                                // A's lower Z must equal B's top within 2 mm: A rests on B,
                                // neither floating above it nor sunk into it.
                                app.Expect(app.grabKind == "face" && MathF.Abs(ap.Z - maxB.Z) < 2e-3f,
                                    $"drag by a face onto B's top: {app.grabKind} under the mouse, A sits on B's top, touching, not inside (A bottom {ap.Z:0.000}, B top {maxB.Z:0.000})");
                                locals.ba.Position = startA; locals.ba.Touch();
                                current = Frames(2); state = 23; return true;
                            }

                            case 23:
                            {
                                state = -1;
                                // Face onto B's side.
                                var targetSide = locals.SideFaceCentre(locals.bb, out _) + new Vector3(0, 0, -0.2f);
                                nested = locals.Drag(TopFaceCentre(locals.ba), targetSide, "snap_side").GetEnumerator();
                                state = 24;
                                continue;
                            }

                            case 24:
                            {
                                state = -5;
                                if (nested.MoveNext()) { current = nested.Current; state = 24; return true; }
                                EndSideDrag(); nested = null;
                                var (rp, rk2) = locals.ba.WorldBounds();
                                // Per axis, min of the two maxima minus max of the two minima is
                                // how far the boxes overlap, and it is negative if they are apart.
                                // For example, A on X from 2 to 3 and B from 2.5 to 4 gives 3 -
                                // 2.5 = 0.5.
                                float pen = MathF.Min(rk2.X, maxB.X) - MathF.Max(rp.X, minB.X);
                                float peny = MathF.Min(rk2.Y, maxB.Y) - MathF.Max(rp.Y, minB.Y);
                                float penz = MathF.Min(rk2.Z, maxB.Z) - MathF.Max(rp.Z, minB.Z);
                                // The smallest of the three overlaps is the depth of contact. A
                                // value near 0 means the faces touch, and a positive value on all
                                // axes means A is inside B.
                                float ovr = MathF.Min(pen, MathF.Min(peny, penz));                        // > 0 means inside
                                app.Expect(app.grabKind == "face" && MathF.Abs(ovr) < 2e-3f && MathF.Abs(locals.ba.Position.Z - startA.Z) < 1e-3f,
                                    $"drag onto B's side face: A ends against it, touching, not inside (overlap {ovr:0.0000} m), at its height (z {locals.ba.Position.Z:0.000})");
                                sidePoint = locals.SideFaceCentre(locals.bb, out sideDir);
                                // The arrow axis is X when the side normal is mostly along X,
                                // otherwise Y. For example, sideDir (-1, 0, 0) picks axis 0.
                                arrowAxis = MathF.Abs(sideDir.X) > MathF.Abs(sideDir.Y) ? 0 : 1;     // axis perpendicular to the hit side
                                var centre = (minB + maxB) * 0.5f;
                                arrowStart = new Vector3(centre.X, centre.Y, 0);
                                // A is placed 4 m from B's centre, at z 0, on the same side as the
                                // face normal, so moving along the arrow leads straight into that
                                // face.
                                if (arrowAxis == 0) arrowStart.X += MathF.Sign(sideDir.X) * 4;
                                else arrowStart.Y += MathF.Sign(sideDir.Y) * 4;
                                locals.ba.Position = arrowStart; locals.ba.Touch();
                                current = Frames(2); state = 25; return true;
                            }

                            case 25:
                                state = -1;
                                app.SelectOnly(locals.ba);
                                // The mouse is placed 1 m above A's position on Z, and every later
                                // move in this drag is measured from that point.
                                app.PostMouse(WM.MOUSEMOVE, app.ScreenOf(locals.vps, locals.ba.Position + new Vector3(0, 0, 1f)), 0);
                                current = Frames(2); state = 26; return true;

                            case 26:
                                state = -1;
                                app.BeginModal(ModalKind.Translate);
                                app.modal.Axis = arrowAxis;
                                app.modal.Plane = false;
                                // The target lies 0.3 m below the side-face centre, which pulls
                                // the mouse off the arrow line. The constraint must drop that
                                // off-axis part.
                                arrowTarget = sidePoint + new Vector3(0, 0, -0.3f);
                                step = 1;
                                app.PostMouse(WM.MOUSEMOVE, Vector2.Lerp(app.ScreenOf(locals.vps, locals.ba.Position + new Vector3(0, 0, 1f)), app.ScreenOf(locals.vps, arrowTarget), step / 10f), 0);
                                current = Frames(1); state = 27; return true;

                            case 27:
                                state = -1;
                                step++;
                                if (step <= 10)
                                {
                                    app.PostMouse(WM.MOUSEMOVE, Vector2.Lerp(app.ScreenOf(locals.vps, locals.ba.Position + new Vector3(0, 0, 1f)), app.ScreenOf(locals.vps, arrowTarget), step / 10f), 0);
                                    current = Frames(1); state = 27; return true;
                                }
                                current = Frames(2); state = 28; return true;

                            case 28:
                                state = -1;
                                current = Shot("snap_axis_against_face"); state = 29; return true;

                            case 29:
                            {
                                state = -1;
                                app.ConfirmModal();
                                var (ab2, ae2) = locals.ba.WorldBounds();
                                var differ = locals.ba.Position - arrowStart;
                                // Gap between the facing sides of A and B along the arrow.
                                float stop = arrowAxis == 0
                                    ? (sideDir.X > 0 ? ab2.X - maxB.X : minB.X - ae2.X)
                                    : (sideDir.Y > 0 ? ab2.Y - maxB.Y : minB.Y - ae2.Y);
                                // Motion off the arrow.
                                float off = arrowAxis == 0
                                    ? MathF.Abs(differ.Y) + MathF.Abs(differ.Z)
                                    : MathF.Abs(differ.X) + MathF.Abs(differ.Z);
                                app.Expect(MathF.Abs(stop) < 2e-3f && off < 1e-3f,
                                    $"{(arrowAxis == 0 ? "X" : "Y")} arrow onto a face: stays on the arrow (off-axis {off:0.000} m) and stops against the face (gap {stop:0.0000} m)");
                                // The snap and viewport setup is undone here before the clone
                                // checks, which work on the three primitives from the start.
                                app.Tool = Tool.Select;
                                ImGuiBackend.SyntheticInput = false;
                                app.Maximized = false;
                                app.SnapVertexT = app.SnapEdge = app.SnapFace = true;
                                app.SnapNearest = false;
                                app.SnapGrid = true; app.Snap = false;
                                app.SelectOnly(box);
                                int before = app.Scene.Objects.Count;
                                // The copy made here is moved 3 m on Y by hand, and
                                // shiftCloneDelta is set to the same offset, so FinishShiftClone
                                // has a move to repeat.
                                app.CloneSelection(false);
                                foreach (var c in app.SelObjects()) c.Position += new Vector3(0, 3, 0);
                                app.shiftCloneDelta = new Vector3(0, 3, 0);
                                app.shiftCloneCount = 3;
                                // With 3 copies spaced 3 m apart from the box at y 0, the copies
                                // sit at y 3, 6 and 9, and the current object is expected to be
                                // the last one, at 9.
                                app.shiftCloneMode = 0;                                  // Spacing
                                app.FinishShiftClone();
                                app.Expect(app.Scene.Objects.Count == before + 3, $"Shift clone x3 makes 3 copies ({app.Scene.Objects.Count - before})");
                                var cur = app.Current;
                                app.Expect(cur != null && MathF.Abs(cur.Position.Y - 9f) < 1e-3f, $"copies follow the move offset (last at y={cur?.Position.Y})");
                                // Cancel puts the scene back exactly where it was before the clone.
                                app.SelectOnly(box);
                                // This clone is cancelled right away: the object count must stay
                                // at before + 3, and the box must be selected again.
                                app.CloneSelection(true);
                                app.CancelShiftClone();
                                app.Expect(app.Scene.Objects.Count == before + 3 && app.Selected.Contains(box.Id),
                                    "cancelled clone removed, original selected again");
                                current = Frames(2); state = 30; return true;
                            }

                            case 30:
                                state = -1;
                                // The cylinder is hidden before isolating, so ending the isolate
                                // must restore it as hidden, not as visible.
                                cylinder.Hidden = true;                                      // hidden from the start
                                app.SelectOnly(sphere);
                                app.IsolateSelection(true);
                                app.Expect(!sphere.Hidden && box.Hidden, "isolate: only the selection stays visible");
                                current = Frames(2); state = 31; return true;

                            case 31:
                                state = -1;
                                current = Shot("isolate"); state = 32; return true;

                            case 32:
                            {
                                state = -1;
                                app.EndIsolate();
                                app.Expect(!box.Hidden && !sphere.Hidden && cylinder.Hidden, "end isolate: every eye back as it was (hidden one stays hidden)");
                                cylinder.Hidden = false;
                                app.SelectOnly(box, sphere, cylinder);
                                // The new state for every row is the opposite of the clicked
                                // row's: the box is visible, so all three selected objects are
                                // hidden.
                                bool at = !box.Hidden;                                   // clicked row is visible -> hide all
                                foreach (var o in app.RowTargets(box)) o.Hidden = at;
                                app.Expect(box.Hidden && sphere.Hidden && cylinder.Hidden, "eye on a selected row hides every selected object");
                                // All three are made visible again so the later camera checks see
                                // the whole scene.
                                foreach (var o in app.RowTargets(box)) o.Hidden = false;
                                current = Frames(2); state = 33; return true;
                            }

                            case 33:
                                state = -1;
                                // Arrow keys: Up moves forward along the ground.
                                app.Maximized = true;
                                view = app.Viewports[app.ActiveViewport];
                                // A perspective camera tilted by a pitch of 0.30 tests that Up
                                // moves along the ground rather than along the view direction.
                                view.Camera.Ortho = false; view.Camera.Pitch = 0.30f;
                                ImGuiBackend.SyntheticInput = true;
                                // viewCentre is the centre of the active viewport in screen
                                // coordinates. Every later mouse event is posted there or offset
                                // from it.
                                viewCentre = new Vector2(view.X + view.W * 0.5f, view.Y + view.H * 0.5f);
                                app.PostMouse(WM.MOUSEMOVE, viewCentre, 0);
                                current = Frames(2); state = 34; return true;

                            case 34:
                                state = -1;
                                // The eye and yaw are read after the mouse settles, as the start
                                // for the Up and Left checks.
                                eyeStart = view.Camera.Eye; yawStart = view.Camera.Yaw;
                                app.PostKey(Keys.Up, true);
                                current = Frames(3); state = 35; return true;

                            case 35:
                                state = -1;
                                // The Up key is held across Frames(3) and Frames(27) before it is
                                // released.
                                current = Frames(27); state = 36; return true;

                            case 36:
                                state = -1;
                                app.PostKey(Keys.Up, false);
                                current = Frames(20); state = 37; return true;

                            case 37:
                                state = -1;
                                eyeAfterUp = view.Camera.Eye;
                                // The eye must move more than 0.5 m while its Z changes by less
                                // than 1 mm.
                                app.Expect(Vector3.Distance(eyeStart, eyeAfterUp) > 0.5f && MathF.Abs(eyeAfterUp.Z - eyeStart.Z) < 1e-3f,
                                    $"Up arrow moves forward on the ground ({Vector3.Distance(eyeStart, eyeAfterUp):0.00} m, height {eyeAfterUp.Z - eyeStart.Z:0.000})");
                                app.PostKey(Keys.Left, true);
                                current = Frames(30); state = 38; return true;

                            case 38:
                                state = -1;
                                app.PostKey(Keys.Left, false);
                                current = Frames(20); state = 39; return true;

                            case 39:
                            {
                                state = -1;
                                eyeAfterSide = view.Camera.Eye;
                                // right is the camera's forward flattened onto the ground and
                                // crossed with +Z. For forward +X this gives (0, -1, 0), so a move
                                // along -right is a step to the left.
                                var right = Vector3.Normalize(Vector3.Cross(Vector3.Normalize(new Vector3(view.Camera.Forward.X, view.Camera.Forward.Y, 0)), Vector3.UnitZ));
                                // The yaw must not change, and the eye must move more than 0.5 m
                                // to the left of where the Up step left it.
                                app.Expect(MathF.Abs(view.Camera.Yaw - yawStart) < 1e-4f && Vector3.Dot(eyeAfterSide - eyeAfterUp, -right) > 0.5f,
                                    $"Left arrow side-steps left, the view does not turn ({Vector3.Dot(eyeAfterSide - eyeAfterUp, -right):0.00} m)");
                                current = Frames(30); state = 40; return true;
                            }

                            case 40:
                                state = -1;
                                // The eye is read again after the extra wait, so the look check
                                // compares against the settled position.
                                eyeAfterSide = view.Camera.Eye;
                                app.PostMouse(WM.RBUTTONDOWN, viewCentre, 2);
                                current = Frames(2); state = 41; return true;

                            case 41:
                                state = -1;
                                // Right button held, mouse to the right.
                                step = 1;
                                // Each step adds 12 px to the right and 3 px upward. At step 10
                                // the offset is (120, -30), the same point where the right button
                                // is released later.
                                app.PostMouse(WM.MOUSEMOVE, viewCentre + new Vector2(step * 12, -step * 3), 2);
                                current = Frames(1); state = 42; return true;

                            case 42:
                            {
                                state = -1;
                                step++;
                                if (step <= 10)
                                {
                                    app.PostMouse(WM.MOUSEMOVE, viewCentre + new Vector2(step * 12, -step * 3), 2);
                                    current = Frames(1); state = 42; return true;
                                }
                                eyeAfterLook = view.Camera.Eye;
                                bool fly = app.nav == NavMode.Fly;
                                // The z part of the 2D cross product of the two yaw directions
                                // equals sin(new yaw - start yaw), so a negative value means the
                                // yaw decreased. For example, a start of 0 and an end of -0.5 give
                                // about -0.48.
                                var toRight = new Vector2(MathF.Cos(yawStart), MathF.Sin(yawStart));
                                var camRight = new Vector2(MathF.Cos(view.Camera.Yaw), MathF.Sin(view.Camera.Yaw));
                                app.Expect(toRight.X * camRight.Y - toRight.Y * camRight.X < 0,
                                    $"mouse to the right turns the view to the right (yaw {yawStart:0.00} -> {view.Camera.Yaw:0.00})");
                                // Looking must put the app in fly mode, turn the view by more than
                                // 0.2 rad and move the eye by less than 5 cm.
                                app.Expect(fly && MathF.Abs(view.Camera.Yaw - yawStart) > 0.2f && Vector3.Distance(eyeAfterLook, eyeAfterSide) < 0.05f,
                                    $"right button + mouse looks around from the same place (fly {fly}, turned {(view.Camera.Yaw - yawStart) * 180 / MathF.PI:0} deg, eye moved {Vector3.Distance(eyeAfterLook, eyeAfterSide):0.000} m)");
                                // The tool is recorded so the check can tell whether W or Z ran
                                // its normal shortcut while the right button was held.
                                toolBefore = app.Tool;
                                app.PostKey(Keys.W, true);
                                current = Frames(30); state = 43; return true;
                            }

                            case 43:
                                state = -1;
                                app.PostKey(Keys.W, false);
                                app.PostKey(Keys.Z, true);
                                current = Frames(20); state = 44; return true;

                            case 44:
                                state = -1;
                                app.PostKey(Keys.Z, false);
                                current = Frames(20); state = 45; return true;

                            case 45:
                            {
                                state = -1;
                                var ew = view.Camera.Eye;
                                // The eye must move more than 0.5 m along the camera's current
                                // forward since the look, and the tool must be unchanged.
                                app.Expect(Vector3.Dot(ew - eyeAfterLook, view.Camera.Forward) > 0.5f && app.Tool == toolBefore,
                                    $"W / Z with the right button held fly forward ({Vector3.Dot(ew - eyeAfterLook, view.Camera.Forward):0.00} m), no shortcut ran (tool {app.Tool})");
                                current = Shot("fly_camera"); state = 46; return true;
                            }

                            case 46:
                                state = -1;
                                // Releasing the right button after looking opens no context menu.
                                menuOpensBefore = app.contextMenuOpens;
                                app.PostMouse(WM.RBUTTONUP, viewCentre + new Vector2(120f, -30f), 0);
                                current = Frames(3); state = 47; return true;

                            case 47:
                                state = -1;
                                // After a release that follows looking, navigation must end and
                                // the counter must stay the same.
                                app.Expect(app.nav == NavMode.None && app.contextMenuOpens == menuOpensBefore, "releasing the right button after looking: no context menu");
                                app.PostMouse(WM.MOUSEMOVE, viewCentre, 0);
                                current = Frames(2); state = 48; return true;

                            case 48:
                                state = -1;
                                // A click without moving still opens the context menu, on release.
                                app.PostMouse(WM.RBUTTONDOWN, viewCentre, 2);
                                current = Frames(2); state = 49; return true;

                            case 49:
                                state = -1;
                                app.PostMouse(WM.RBUTTONUP, viewCentre, 0);
                                current = Frames(3); state = 50; return true;

                            case 50:
                            {
                                state = -1;
                                // The counter is compared with the value stored before the first
                                // release. The look release added nothing, so any increase comes
                                // from this click.
                                bool fired = app.contextMenuOpens > menuOpensBefore;
                                app.Expect(fired, "a right click without moving still opens the context menu");
                                // Escape is pressed only when a menu opened, then released in
                                // state 51.
                                if (fired) { app.PostKey(Keys.Escape, true); current = Frames(1); state = 51; return true; }
                                state = 52;                                              // nothing open: straight to the reset
                                continue;
                            }

                            case 51:
                                state = -1;
                                app.PostKey(Keys.Escape, false);
                                current = Frames(2); state = 52; return true;

                            case 52:
                                state = -1;
                                ImGuiBackend.SyntheticInput = false;
                                current = Frames(2); state = 53; return true;

                            case 53:
                                state = -1;
                                // The view is framed and restored, and returning false ends this
                                // enumerator.
                                app.FrameAll();                        // reset for the next step
                                app.Maximized = false;
                                return false;

                            default:
                                return false;
                        }
                    }
                }
                catch
                {
                    ((global::System.IDisposable)this).Dispose();
                    throw;
                }
            }
        }
    }
}
