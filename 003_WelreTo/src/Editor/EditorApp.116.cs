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
        private sealed partial class anh : IEnumerable<object>, IEnumerable, IEnumerator<object>, IEnumerator, IDisposable
        {
            /// <summary>
            /// Each case runs one step, sets the next state, stores what to wait on, and returns
            /// true; the caller resumes here once that wait is done. Returning false ends the run.
            /// </summary>
            bool global::System.Collections.IEnumerator.MoveNext()
            {
                try
                {
                    while (true)
                    {
                        switch (jvt)
                        {
                            case 0:
                                // The state is set to -1 before any work, so an exception thrown
                                // mid-step never leaves a resumable state behind.
                                jvt = -1;
                                jvx = new SnapTestLocals();
                                jvx.app = jvw;
                                // The scene is reset before the three primitives go in, so object
                                // counts and positions later in the run start from a known scene.
                                jvw.Fresh();
                                jvy = jvw.Prim(CreateKind.Box, new Vector3(0, 0, 0));
                                jvz = jvw.Prim(CreateKind.Sphere, new Vector3(5, 0, 0));
                                jwa = jvw.Prim(CreateKind.Cylinder, new Vector3(-5, 0, 0));
                                // The primitives need a couple of frames to appear before
                                // viewports and snapping are queried.
                                jvu = Frames(2); jvt = 1; return true;

                            case 1:
                            {
                                jvt = -1;
                                jvx.vps = jvw.Viewports[jvw.ActiveViewport];
                                jvw.SnapGrid = true; jvw.Snap = true; jvw.GridStep = 0.5f;
                                // The stored snap origin is cleared so this direct snap call
                                // cannot pick up a point left from earlier interaction.
                                jvw.snapFrom = null;
                                // Only grid snapping is left on, so the two checks below measure
                                // rounding to the 0.5 grid alone.
                                jvw.SnapVertexT = jvw.SnapEdge = jvw.SnapFace = jvw.SnapNearest = false;
                                var d = new[] { Vector3.UnitX, Vector3.UnitY, Vector3.UnitZ };
                                var e = jvw.ApplySnaps(jvx.vps, new Vector3(0.6f, 0.2f, 0), new Vector3(0.3f, 0.1f, 0), d, 0, false);
                                jvw.Expect(Vector3.Distance(e, new Vector3(0.5f + 0.2f, 0, 0)) < 1e-4f,
                                    $"grid snap: pivot at x 0.3 dragged on X lands on the grid point 1.0, Y untouched (delta {e})");
                                // A free move with a -1 axis index and no origin rounds each
                                // component to the 0.5 grid: 0.7 goes to 0.5, 1.2 to 1.0 and -0.2
                                // to 0.
                                e = jvw.ApplySnaps(jvx.vps, new Vector3(0.7f, 1.2f, -0.2f), Vector3.Zero, d, -1, false);
                                jvw.Expect(Vector3.Distance(e, new Vector3(0.5f, 1f, 0)) < 1e-4f, $"grid snap rounds a free move to grid points ({e})");
                                // Synthetic input is turned on from here, because the mouse and
                                // key events below are posted by the script, not a user.
                                ImGuiBackend.SyntheticInput = true;
                                jvx.ba = jvw.Prim(CreateKind.Box, new Vector3(-1f, -6f, 0)); jvx.ba.Name = "snap_a";
                                jvx.bb = jvw.Prim(CreateKind.Box, new Vector3(3f, -4f, 0)); jvx.bb.Name = "snap_b";
                                // Every camera frames the same box around both test boxes, so A's
                                // and B's corners project inside whichever viewport is active.
                                foreach (var v in jvw.Viewports) v.Camera.Frame(new Vector3(-3f, -8f, 0), new Vector3(5f, -2f, 2f));
                                // Viewport 3 is maximized and made active, and all screen
                                // positions below are computed from it.
                                jvw.Maximized = true; jvw.ActiveViewport = 3; jvx.vps = jvw.Viewports[3];
                                jvu = Frames(3); jvt = 2; return true;
                            }

                            case 2:
                            {
                                jvt = -1;
                                // Snap to vertex: drag a corner of A onto a corner of B.
                                jwb = Enumerable.Range(0, jvx.ba.Mesh.Verts.Count).OrderByDescending(jvx.CornerOrderA).First();
                                // One ordering picks a corner of A and the other picks a corner of
                                // B. Only the index is kept, so the corner's world position can be
                                // read again after A moves.
                                var cornerB = Enumerable.Range(0, jvx.bb.Mesh.Verts.Count).OrderBy(jvx.CornerOrderB).First();
                                jwc = bpk(jvx.ba, jwb);
                                jwd = bpk(jvx.bb, cornerB);
                                // A's start position is saved, and each snap check below puts A
                                // back here, so every check starts from the same place.
                                jwe = jvx.ba.Position;
                                jvw.SnapGrid = false; jvw.SnapVertexT = true; jvw.SnapEdge = false; jvw.SnapFace = false; jvw.SnapNearest = false;
                                jvw.SelectOnly(jvx.ba);
                                // The mouse is parked on A's corner first. The translate modal
                                // started in the next step then takes its snap origin from the
                                // point under the cursor.
                                jvw.PostMouse(WM.MOUSEMOVE, jvw.ScreenOf(jvx.vps, jwc), 0);
                                jvu = Frames(3); jvt = 3; return true;
                            }

                            case 3:
                                jvt = -1;
                                jvw.BeginModal(ModalKind.Translate);
                                // The check that the modal picked up the grabbed corner as its
                                // snap origin is taken now, before any motion can change it.
                                jwf = jvw.snapFrom != null && Vector3.Distance(jvw.snapFrom.Value, jwc) < 1e-3f;
                                jxb = 1;
                                // The drag goes from A's corner to B's corner in ten steps of a
                                // tenth each, one frame apart, so the editor sees a gradual move
                                // and not a jump.
                                jvw.PostMouse(WM.MOUSEMOVE, Vector2.Lerp(jvw.ScreenOf(jvx.vps, jwc), jvw.ScreenOf(jvx.vps, jwd), jxb / 10f), 0);
                                jvu = Frames(1); jvt = 4; return true;

                            case 4:
                                jvt = -1;
                                jxb++;
                                // Steps 2 to 10 repeat this state. After the last one, two more
                                // frames let the final position settle before the screenshot.
                                if (jxb <= 10)
                                {
                                    jvw.PostMouse(WM.MOUSEMOVE, Vector2.Lerp(jvw.ScreenOf(jvx.vps, jwc), jvw.ScreenOf(jvx.vps, jwd), jxb / 10f), 0);
                                    jvu = Frames(1); jvt = 4; return true;
                                }
                                jvu = Frames(2); jvt = 5; return true;

                            case 5:
                                jvt = -1;
                                jvu = Shot("snap_vertex_drag"); jvt = 6; return true;

                            case 6:
                            {
                                jvt = -1;
                                jvw.ConfirmModal();
                                var g = bpk(jvx.ba, jwb);
                                // The gap is measured between the same vertex index of A, read
                                // after the confirm, and B's corner, so it reflects where A really
                                // ended up.
                                jvw.Expect(jwf && Vector3.Distance(g, jwd) < 1e-3f, $"vertex snap: the grabbed corner of A lands exactly on B's corner (from corner {jwf}, gap {Vector3.Distance(g, jwd):0.0000} m)");
                                // The object is touched after its position is set back, so state
                                // that depends on its position is brought up to date before the
                                // next check.
                                jvx.ba.Position = jwe; jvx.ba.Touch();
                                jvu = Frames(2); jvt = 7; return true;
                            }

                            case 7:
                                jvt = -1;
                                // Axis constraint: an axis arrow keeps its line under snaps.
                                jwg = jvx.ba.Position;
                                jvw.PostMouse(WM.MOUSEMOVE, jvw.ScreenOf(jvx.vps, jwc), 0);
                                jvu = Frames(3); jvt = 8; return true;

                            case 8:
                                jvt = -1;
                                // Axis constraint is turned on before the modal starts. Axis 0
                                // with plane off locks the move to X.
                                jvw.SnapAxisConstraint = true;
                                jvw.BeginModal(ModalKind.Translate);
                                jvw.modal.Axis = 0; jvw.modal.Plane = false;
                                jxb = 1;
                                jvw.PostMouse(WM.MOUSEMOVE, Vector2.Lerp(jvw.ScreenOf(jvx.vps, jwc), jvw.ScreenOf(jvx.vps, jwd), jxb / 10f), 0);
                                jvu = Frames(1); jvt = 9; return true;

                            case 9:
                                jvt = -1;
                                jxb++;
                                if (jxb <= 10)
                                {
                                    jvw.PostMouse(WM.MOUSEMOVE, Vector2.Lerp(jvw.ScreenOf(jvx.vps, jwc), jvw.ScreenOf(jvx.vps, jwd), jxb / 10f), 0);
                                    jvu = Frames(1); jvt = 9; return true;
                                }
                                jvu = Frames(2); jvt = 10; return true;

                            case 10:
                            {
                                jvt = -1;
                                jvw.ConfirmModal();
                                var differ = jvx.ba.Position - jwg;
                                // A passes only if Y and Z did not move at all while its corner's
                                // X matches B's corner's X. The snap may move A only along the
                                // arrow.
                                jvw.Expect(MathF.Abs(differ.Y) < 1e-4f && MathF.Abs(differ.Z) < 1e-4f && MathF.Abs(bpk(jvx.ba, jwb).X - jwd.X) < 1e-3f,
                                    $"X constraint (axis constraints on): snapped to B's corner on X only (moved {differ.X:0.000}, {differ.Y:0.000}, {differ.Z:0.000})");
                                jvx.ba.Position = jwe; jvx.ba.Touch();
                                // Edge and face snapping are turned on, and the Move tool is
                                // selected for the press-and-drag checks that follow.
                                jvw.SnapEdge = true; jvw.SnapFace = true; jvw.Tool = Tool.Move;
                                jvu = Frames(2); jvt = 11; return true;
                            }

                            case 11:
                                jvt = -1;
                                jvw.PostMouse(WM.MOUSEMOVE, jvw.ScreenOf(jvx.vps, jwc), 0);
                                jvu = Frames(3); jvt = 12; return true;

                            case 12:
                                jvt = -1;
                                // This records whether hovering over A's corner shows the snap
                                // point there before any button is pressed.
                                jwh = jvw.snapHover != null && Vector3.Distance(jvw.snapHover.Value, jwc) < 1e-3f;
                                jvu = Shot("snap_hover_point"); jvt = 13; return true;

                            case 13:
                                jvt = -1;
                                // Press on the corner with the gizmo not grabbed.
                                jvw.PostMouse(WM.LBUTTONDOWN, jvw.ScreenOf(jvx.vps, jwc), 1);
                                jvu = Frames(2); jvt = 14; return true;

                            case 14:
                                jvt = -1;
                                // After a press with no movement, nothing may be transforming yet.
                                jwi = !jvw.transforming;
                                jwj = false;
                                jxb = 1;
                                jvw.PostMouse(WM.MOUSEMOVE, Vector2.Lerp(jvw.ScreenOf(jvx.vps, jwc), jvw.ScreenOf(jvx.vps, jwd), jxb / 10f), 1);
                                jvu = Frames(1); jvt = 15; return true;

                            case 15:
                                jvt = -1;
                                // This is OR-ed over all ten steps, so being in a transform at any
                                // frame during the drag counts as grabbed.
                                jwj |= jvw.transforming;
                                jxb++;
                                if (jxb <= 10)
                                {
                                    jvw.PostMouse(WM.MOUSEMOVE, Vector2.Lerp(jvw.ScreenOf(jvx.vps, jwc), jvw.ScreenOf(jvx.vps, jwd), jxb / 10f), 1);
                                    jvu = Frames(1); jvt = 15; return true;
                                }
                                jvu = Frames(2); jvt = 16; return true;

                            case 16:
                                jvt = -1;
                                jvu = Shot("snap_drag_target_dots"); jvt = 17; return true;

                            case 17:
                                jvt = -1;
                                // Release over the target corner.
                                jvw.PostMouse(WM.LBUTTONUP, jvw.ScreenOf(jvx.vps, jwd), 0);
                                jvu = Frames(2); jvt = 18; return true;

                            case 18:
                            {
                                jvt = -1;
                                var k = bpk(jvx.ba, jwb);
                                // All four conditions must hold together: point shown on hover, no
                                // grab on press, grab once dragging, and the corner landing on B's
                                // corner.
                                jvw.Expect(jwh && jwi && jwj && Vector3.Distance(k, jwd) < 1e-3f,
                                    $"drag a corner without the gizmo: point shown {jwh}, press alone does not grab {jwi}, grabbed on drag {jwj}, lands on B's corner (gap {Vector3.Distance(k, jwd):0.0000} m)");
                                jvx.ba.Position = jwe; jvx.ba.Touch();
                                jvu = Frames(2); jvt = 19; return true;
                            }

                            case 19:
                            {
                                jvt = -1;
                                // Snap to edge: drag A by the middle of one of its edges onto B's corner.
                                var edB = bpl(jvx.ba);
                                var target = (bpk(jvx.ba, edB[0]) + bpk(jvx.ba, edB[1])) * 0.5f;
                                jwk = jvx.ba.Position;
                                // The drag runs as a nested sequence. Its steps are handed out one
                                // by one from the next state.
                                jxc = jvx.Drag(target, jwd, "snap_edge").GetEnumerator();
                                jvt = 20;
                                continue;
                            }

                            case 20:
                            {
                                // While the nested sequence runs, the state stays negative, so
                                // disposing this iterator partway through also cleans up the
                                // nested one.
                                jvt = -3;
                                if (jxc.MoveNext()) { jvu = jxc.Current; jvt = 20; return true; }
                                // The cleanup for the nested sequence runs here, once it is used
                                // up, and its reference is dropped.
                                jxd(); jxc = null;
                                // The grabbed point moves with A, so its end position is its start
                                // plus A's displacement. If nothing was grabbed, Vector3.Zero is
                                // used and the distance check fails.
                                var np = jvw.grabPoint != null ? jvw.grabPoint.Value + (jvx.ba.Position - jwk) : Vector3.Zero;
                                jvw.Expect(jvw.grabKind == "edge" && Vector3.Distance(np, jwd) < 1e-3f,
                                    $"drag by an edge: {jvw.grabKind} under the mouse, the grabbed edge point lands on B's corner (gap {Vector3.Distance(np, jwd):0.0000} m)");
                                jvx.ba.Position = jwe; jvx.ba.Touch();
                                jvu = Frames(2); jvt = 21; return true;
                            }

                            case 21:
                            {
                                jvt = -1;
                                // Snap to face: a face of A onto B's top.
                                var faceA = bpm(jvx.ba);
                                // The target is pulled 0.3 below the point for B, so the release
                                // lands on B's face and not on its edge.
                                var faceTargetTop = bpm(jvx.bb) + new Vector3(0, -0.3f, 0);
                                jxc = jvx.Drag(faceA, faceTargetTop, "snap_face").GetEnumerator();
                                jvt = 22;
                                continue;
                            }

                            case 22:
                            {
                                jvt = -4;
                                if (jxc.MoveNext()) { jvu = jxc.Current; jvt = 22; return true; }
                                jxe(); jxc = null;
                                var (ap, ak) = jvx.ba.WorldBounds();
                                (jwl, jwm) = jvx.bb.WorldBounds();
                                // Face snap must leave A resting on B with no gap: A's lowest Z
                                // equals B's highest Z within 2 mm.
                                jvw.Expect(jvw.grabKind == "face" && MathF.Abs(ap.Z - jwm.Z) < 2e-3f,
                                    $"drag by a face onto B's top: {jvw.grabKind} under the mouse, A sits on B's top, touching, not inside (A bottom {ap.Z:0.000}, B top {jwm.Z:0.000})");
                                jvx.ba.Position = jwe; jvx.ba.Touch();
                                jvu = Frames(2); jvt = 23; return true;
                            }

                            case 23:
                            {
                                jvt = -1;
                                // Face onto B's side.
                                var targetSide = jvx.SideFaceCentre(jvx.bb, out _) + new Vector3(0, 0, -0.2f);
                                jxc = jvx.Drag(bpm(jvx.ba), targetSide, "snap_side").GetEnumerator();
                                jvt = 24;
                                continue;
                            }

                            case 24:
                            {
                                jvt = -5;
                                if (jxc.MoveNext()) { jvu = jxc.Current; jvt = 24; return true; }
                                jxf(); jxc = null;
                                var (rp, rk2) = jvx.ba.WorldBounds();
                                // These are the overlaps of the two boxes on each axis. Their
                                // minimum is positive only if the boxes intersect, and negative
                                // when there is a gap, so near zero means touching.
                                float pen = MathF.Min(rk2.X, jwm.X) - MathF.Max(rp.X, jwl.X);
                                float peny = MathF.Min(rk2.Y, jwm.Y) - MathF.Max(rp.Y, jwl.Y);
                                float penz = MathF.Min(rk2.Z, jwm.Z) - MathF.Max(rp.Z, jwl.Z);
                                float ovr = MathF.Min(pen, MathF.Min(peny, penz));                        // > 0 means inside
                                // A's Z must also stay unchanged: sliding onto a side face must
                                // not lift or drop it.
                                jvw.Expect(jvw.grabKind == "face" && MathF.Abs(ovr) < 2e-3f && MathF.Abs(jvx.ba.Position.Z - jwe.Z) < 1e-3f,
                                    $"drag onto B's side face: A ends against it, touching, not inside (overlap {ovr:0.0000} m), at its height (z {jvx.ba.Position.Z:0.000})");
                                jwn = jvx.SideFaceCentre(jvx.bb, out jwo);
                                // The arrow axis is the larger horizontal component of the side's
                                // direction, 0 for X and 1 for Y.
                                jwp = MathF.Abs(jwo.X) > MathF.Abs(jwo.Y) ? 0 : 1;     // axis perpendicular to the hit side
                                var centre = (jwl + jwm) * 0.5f;
                                jwq = new Vector3(centre.X, centre.Y, 0);
                                // A is placed 4 units out from B's centre, on the hit side, at z
                                // 0. Its arrow then points straight at that face.
                                if (jwp == 0) jwq.X += MathF.Sign(jwo.X) * 4;
                                else jwq.Y += MathF.Sign(jwo.Y) * 4;
                                jvx.ba.Position = jwq; jvx.ba.Touch();
                                jvu = Frames(2); jvt = 25; return true;
                            }

                            case 25:
                                jvt = -1;
                                jvw.SelectOnly(jvx.ba);
                                // The cursor is placed 1 above A's origin, and the drag starts
                                // from the same point, so the modal's start lines up with the
                                // cursor.
                                jvw.PostMouse(WM.MOUSEMOVE, jvw.ScreenOf(jvx.vps, jvx.ba.Position + new Vector3(0, 0, 1f)), 0);
                                jvu = Frames(2); jvt = 26; return true;

                            case 26:
                                jvt = -1;
                                jvw.BeginModal(ModalKind.Translate);
                                jvw.modal.Axis = jwp;
                                jvw.modal.Plane = false;
                                // The drag aims 0.3 below the side point on B, so it crosses the
                                // face and the snap has to stop A against it.
                                jwr = jwn + new Vector3(0, 0, -0.3f);
                                jxb = 1;
                                jvw.PostMouse(WM.MOUSEMOVE, Vector2.Lerp(jvw.ScreenOf(jvx.vps, jvx.ba.Position + new Vector3(0, 0, 1f)), jvw.ScreenOf(jvx.vps, jwr), jxb / 10f), 0);
                                jvu = Frames(1); jvt = 27; return true;

                            case 27:
                                jvt = -1;
                                jxb++;
                                if (jxb <= 10)
                                {
                                    jvw.PostMouse(WM.MOUSEMOVE, Vector2.Lerp(jvw.ScreenOf(jvx.vps, jvx.ba.Position + new Vector3(0, 0, 1f)), jvw.ScreenOf(jvx.vps, jwr), jxb / 10f), 0);
                                    jvu = Frames(1); jvt = 27; return true;
                                }
                                jvu = Frames(2); jvt = 28; return true;

                            case 28:
                                jvt = -1;
                                jvu = Shot("snap_axis_against_face"); jvt = 29; return true;

                            case 29:
                            {
                                jvt = -1;
                                jvw.ConfirmModal();
                                var (ab2, ae2) = jvx.ba.WorldBounds();
                                var differ = jvx.ba.Position - jwq;
                                // Gap between the facing sides of A and B along the arrow.
                                float stop = jwp == 0
                                    ? (jwo.X > 0 ? ab2.X - jwm.X : jwl.X - ae2.X)
                                    : (jwo.Y > 0 ? ab2.Y - jwm.Y : jwl.Y - ae2.Y);
                                // Motion off the arrow.
                                float off = jwp == 0
                                    ? MathF.Abs(differ.Y) + MathF.Abs(differ.Z)
                                    : MathF.Abs(differ.X) + MathF.Abs(differ.Z);
                                jvw.Expect(MathF.Abs(stop) < 2e-3f && off < 1e-3f,
                                    $"{(jwp == 0 ? "X" : "Y")} arrow onto a face: stays on the arrow (off-axis {off:0.000} m) and stops against the face (gap {stop:0.0000} m)");
                                jvw.Tool = Tool.Select;
                                // Synthetic input is turned off, and the snap flags are reset,
                                // before the clone and hide checks, which call editor methods
                                // directly.
                                ImGuiBackend.SyntheticInput = false;
                                jvw.Maximized = false;
                                jvw.SnapVertexT = jvw.SnapEdge = jvw.SnapFace = true;
                                jvw.SnapNearest = false;
                                jvw.SnapGrid = true; jvw.Snap = false;
                                jvw.SelectOnly(jvy);
                                int before = jvw.Scene.Objects.Count;
                                jvw.CloneSelection(false);
                                // The first copy is moved 3 in Y by hand, and the same offset is
                                // set as the clone delta for the shift-clone finish.
                                foreach (var c in jvw.SelObjects()) c.Position += new Vector3(0, 3, 0);
                                jvw.shiftCloneDelta = new Vector3(0, 3, 0);
                                jvw.shiftCloneCount = 3;
                                jvw.shiftCloneMode = 0;                                  // Spacing
                                jvw.FinishShiftClone();
                                jvw.Expect(jvw.Scene.Objects.Count == before + 3, $"Shift clone x3 makes 3 copies ({jvw.Scene.Objects.Count - before})");
                                var cur = jvw.Current;
                                // With spacing 3 and three copies, the last one sits at 0 + 3 × 3
                                // = 9 in Y.
                                jvw.Expect(cur != null && MathF.Abs(cur.Position.Y - 9f) < 1e-3f, $"copies follow the move offset (last at y={cur?.Position.Y})");
                                // Cancel puts the scene back exactly where it was before the clone.
                                jvw.SelectOnly(jvy);
                                jvw.CloneSelection(true);
                                jvw.CancelShiftClone();
                                // The count must still be before + 3 after the cancel, which shows
                                // that only the cancelled clone was removed.
                                jvw.Expect(jvw.Scene.Objects.Count == before + 3 && jvw.Selected.Contains(jvy.Id),
                                    "cancelled clone removed, original selected again");
                                jvu = Frames(2); jvt = 30; return true;
                            }

                            case 30:
                                jvt = -1;
                                // The cylinder is hidden before isolating, to check that ending
                                // the isolate restores each object's own state and does not simply
                                // show everything.
                                jwa.Hidden = true;                                      // hidden from the start
                                jvw.SelectOnly(jvz);
                                jvw.IsolateSelection(true);
                                jvw.Expect(!jvz.Hidden && jvy.Hidden, "isolate: only the selection stays visible");
                                jvu = Frames(2); jvt = 31; return true;

                            case 31:
                                jvt = -1;
                                jvu = Shot("isolate"); jvt = 32; return true;

                            case 32:
                            {
                                jvt = -1;
                                jvw.EndIsolate();
                                jvw.Expect(!jvy.Hidden && !jvz.Hidden && jwa.Hidden, "end isolate: every eye back as it was (hidden one stays hidden)");
                                jwa.Hidden = false;
                                jvw.SelectOnly(jvy, jvz, jwa);
                                // Clicking the eye on a selected row sets every selected object to
                                // the opposite of the clicked row's current state.
                                bool at = !jvy.Hidden;                                   // clicked row is visible -> hide all
                                foreach (var o in jvw.RowTargets(jvy)) o.Hidden = at;
                                jvw.Expect(jvy.Hidden && jvz.Hidden && jwa.Hidden, "eye on a selected row hides every selected object");
                                // Everything is shown again, so the camera checks below run with
                                // all three objects visible.
                                foreach (var o in jvw.RowTargets(jvy)) o.Hidden = false;
                                jvu = Frames(2); jvt = 33; return true;
                            }

                            case 33:
                                jvt = -1;
                                // Arrow keys: Up moves forward along the ground.
                                jvw.Maximized = true;
                                jws = jvw.Viewports[jvw.ActiveViewport];
                                // A perspective view with a small pitch is used, so the forward
                                // move must be flattened onto the ground to keep the height the
                                // same.
                                jws.Camera.Ortho = false; jws.Camera.Pitch = 0.30f;
                                ImGuiBackend.SyntheticInput = true;
                                // The cursor is put at the centre of the viewport, which keeps the
                                // viewport focused for key input and gives the right-button
                                // looking a fixed starting point.
                                jwt = new Vector2(jws.X + jws.W * 0.5f, jws.Y + jws.H * 0.5f);
                                jvw.PostMouse(WM.MOUSEMOVE, jwt, 0);
                                jvu = Frames(2); jvt = 34; return true;

                            case 34:
                                jvt = -1;
                                jwu = jws.Camera.Eye; jwv = jws.Camera.Yaw;
                                jvw.PostKey(Keys.Up, true);
                                jvu = Frames(3); jvt = 35; return true;

                            case 35:
                                jvt = -1;
                                // Up is held for 3 + 27 = 30 frames in all. The 20 frames after
                                // release let any coasting finish before the eye is read.
                                jvu = Frames(27); jvt = 36; return true;

                            case 36:
                                jvt = -1;
                                jvw.PostKey(Keys.Up, false);
                                jvu = Frames(20); jvt = 37; return true;

                            case 37:
                                jvt = -1;
                                jww = jws.Camera.Eye;
                                jvw.Expect(Vector3.Distance(jwu, jww) > 0.5f && MathF.Abs(jww.Z - jwu.Z) < 1e-3f,
                                    $"Up arrow moves forward on the ground ({Vector3.Distance(jwu, jww):0.00} m, height {jww.Z - jwu.Z:0.000})");
                                jvw.PostKey(Keys.Left, true);
                                jvu = Frames(30); jvt = 38; return true;

                            case 38:
                                jvt = -1;
                                jvw.PostKey(Keys.Left, false);
                                jvu = Frames(20); jvt = 39; return true;

                            case 39:
                            {
                                jvt = -1;
                                jwx = jws.Camera.Eye;
                                // The right direction is taken from the ground-projected forward
                                // crossed with Z. The Left arrow must move along its negative, and
                                // the yaw must not change.
                                var right = Vector3.Normalize(Vector3.Cross(Vector3.Normalize(new Vector3(jws.Camera.Forward.X, jws.Camera.Forward.Y, 0)), Vector3.UnitZ));
                                jvw.Expect(MathF.Abs(jws.Camera.Yaw - jwv) < 1e-4f && Vector3.Dot(jwx - jww, -right) > 0.5f,
                                    $"Left arrow side-steps left, the view does not turn ({Vector3.Dot(jwx - jww, -right):0.00} m)");
                                // This wait lets the side-step settle before the eye is read again
                                // as the base for the mouse-look check.
                                jvu = Frames(30); jvt = 40; return true;
                            }

                            case 40:
                                jvt = -1;
                                jwx = jws.Camera.Eye;
                                jvw.PostMouse(WM.RBUTTONDOWN, jwt, 2);
                                jvu = Frames(2); jvt = 41; return true;

                            case 41:
                                jvt = -1;
                                // Right button held, mouse to the right.
                                jxb = 1;
                                // Ten steps of (12, -3) pixels end 120 right and 30 up from the
                                // centre, the same point the button is released at below.
                                jvw.PostMouse(WM.MOUSEMOVE, jwt + new Vector2(jxb * 12, -jxb * 3), 2);
                                jvu = Frames(1); jvt = 42; return true;

                            case 42:
                            {
                                jvt = -1;
                                jxb++;
                                if (jxb <= 10)
                                {
                                    jvw.PostMouse(WM.MOUSEMOVE, jwt + new Vector2(jxb * 12, -jxb * 3), 2);
                                    jvu = Frames(1); jvt = 42; return true;
                                }
                                jwy = jws.Camera.Eye;
                                bool fly = jvw.nav == NavMode.Fly;
                                var toRight = new Vector2(MathF.Cos(jwv), MathF.Sin(jwv));
                                var camRight = new Vector2(MathF.Cos(jws.Camera.Yaw), MathF.Sin(jws.Camera.Yaw));
                                // The 2D cross product of the old and new yaw directions is
                                // negative when the yaw turned clockwise seen from +Z, which is a
                                // turn to the right.
                                jvw.Expect(toRight.X * camRight.Y - toRight.Y * camRight.X < 0,
                                    $"mouse to the right turns the view to the right (yaw {jwv:0.00} -> {jws.Camera.Yaw:0.00})");
                                // Looking must rotate by more than 0.2 rad while the eye stays
                                // within 5 cm, which tells looking apart from orbiting around a
                                // point.
                                jvw.Expect(fly && MathF.Abs(jws.Camera.Yaw - jwv) > 0.2f && Vector3.Distance(jwy, jwx) < 0.05f,
                                    $"right button + mouse looks around from the same place (fly {fly}, turned {(jws.Camera.Yaw - jwv) * 180 / MathF.PI:0} deg, eye moved {Vector3.Distance(jwy, jwx):0.000} m)");
                                // The tool is recorded, because W would change it if a shortcut
                                // ran instead of flying.
                                jwz = jvw.Tool;
                                jvw.PostKey(Keys.W, true);
                                jvu = Frames(30); jvt = 43; return true;
                            }

                            case 43:
                                jvt = -1;
                                jvw.PostKey(Keys.W, false);
                                // W is released and Z is pressed in the same frame, so the fly
                                // keys overlap and W/Z are checked together as the forward move.
                                jvw.PostKey(Keys.Z, true);
                                jvu = Frames(20); jvt = 44; return true;

                            case 44:
                                jvt = -1;
                                jvw.PostKey(Keys.Z, false);
                                jvu = Frames(20); jvt = 45; return true;

                            case 45:
                            {
                                jvt = -1;
                                var ew = jws.Camera.Eye;
                                // The forward motion is measured from the eye recorded after
                                // looking, so it does not include the side-step.
                                jvw.Expect(Vector3.Dot(ew - jwy, jws.Camera.Forward) > 0.5f && jvw.Tool == jwz,
                                    $"W / Z with the right button held fly forward ({Vector3.Dot(ew - jwy, jws.Camera.Forward):0.00} m), no shortcut ran (tool {jvw.Tool})");
                                jvu = Shot("fly_camera"); jvt = 46; return true;
                            }

                            case 46:
                                jvt = -1;
                                // Releasing the right button after looking opens no context menu.
                                jxa = jvw.contextMenuOpens;
                                jvw.PostMouse(WM.RBUTTONUP, jwt + new Vector2(120f, -30f), 0);
                                jvu = Frames(3); jvt = 47; return true;

                            case 47:
                                jvt = -1;
                                jvw.Expect(jvw.nav == NavMode.None && jvw.contextMenuOpens == jxa, "releasing the right button after looking: no context menu");
                                jvw.PostMouse(WM.MOUSEMOVE, jwt, 0);
                                jvu = Frames(2); jvt = 48; return true;

                            case 48:
                                jvt = -1;
                                // A click without moving still opens the context menu, on release.
                                jvw.PostMouse(WM.RBUTTONDOWN, jwt, 2);
                                jvu = Frames(2); jvt = 49; return true;

                            case 49:
                                jvt = -1;
                                jvw.PostMouse(WM.RBUTTONUP, jwt, 0);
                                jvu = Frames(3); jvt = 50; return true;

                            case 50:
                            {
                                jvt = -1;
                                bool fired = jvw.contextMenuOpens > jxa;
                                jvw.Expect(fired, "a right click without moving still opens the context menu");
                                // If the menu opened, Escape closes it before the reset. Otherwise
                                // the run skips to the reset step without waiting a frame.
                                if (fired) { jvw.PostKey(Keys.Escape, true); jvu = Frames(1); jvt = 51; return true; }
                                jvt = 52;                                              // nothing open: straight to the reset
                                continue;
                            }

                            case 51:
                                jvt = -1;
                                jvw.PostKey(Keys.Escape, false);
                                jvu = Frames(2); jvt = 52; return true;

                            case 52:
                                jvt = -1;
                                // Synthetic input is switched off before the last frames, so later
                                // steps get real input again.
                                ImGuiBackend.SyntheticInput = false;
                                jvu = Frames(2); jvt = 53; return true;

                            case 53:
                                jvt = -1;
                                jvw.FrameAll();                        // reset for the next step
                                jvw.Maximized = false;
                                return false;

                            default:
                                return false;
                        }
                    }
                }
                catch
                {
                    ((global::System.IDisposable)this).Dispose();
                    // Disposing before rethrowing runs any nested-sequence cleanup, so a failing
                    // step cannot leave it open.
                    throw;
                }
            }
        }
    }
}
