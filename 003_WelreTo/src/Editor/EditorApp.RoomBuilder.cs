/*
 * Draws the room-plan editor window each frame. A left panel edits the shared opening sizes, the
 * room gap, the room list and the build options. A right canvas draws the plan in metres and turns
 * mouse and keyboard input into new rooms, doors, windows and size references, and into moves and
 * resizes. Multi-frame gestures live in fields (planDragStart, planResize, planMoveRoom,
 * planMoveOpening, planPropDrag): a click sets one, later frames apply it while the left button is
 * held, and release clears it. All edits go straight into Scene.Plan, then PlanLiveUpdate runs
 * after the window closes; NearestWallPoint snaps door and window positions onto room edges.
 */
using System.Numerics;
using ImGuiNET;
using WelreTo.Core.Addons;
using WelreTo.Core.Modifiers;
using WelreTo.Core.Scenes;
using WelreTo.Rendering;
using WelreTo.UI;
using Tools = WelreTo.Core.Tools;

namespace WelreTo.Editor;

public sealed partial class EditorApp : IDisposable, IAddonHost
{
    /// <summary>
    /// Must run every frame while the window should exist; the early return when planOpen is false,
    /// or when the window is collapsed, also skips PlanLiveUpdate at the end.
    /// </summary>
    private void DrawRoomBuilder()
    {
        // Rounds each coordinate to the nearest 0.5 m by doubling, rounding and halving: (1.3,
        // -0.8) becomes (2.6 → 3 → 1.5, -1.6 → -2 → -1.0).
        static Vector2 Snap05(Vector2 s) => new(System.MathF.Round(s.X * 2) / 2, System.MathF.Round(s.Y * 2) / 2);
        if (!planOpen) return;
        // Creates an empty plan on first use, so the rest of the method never handles a null plan.
        var plan = Scene.Plan ??= new Tools.RoomPlanData();
        ImGui.SetNextWindowSize(new Vector2(820, 600), ImGuiCond.FirstUseEver);
        ImGui.SetNextWindowPos(new Vector2(80, menuH + toolbarH + 40), ImGuiCond.FirstUseEver);
        // The part after ### is the stable window ID, so the visible title can change; End must
        // still be called when Begin returns false.
        if (!ImGui.Begin("MLO Room Builder###planner", ref planOpen, ImGuiWindowFlags.NoScrollbar | ImGuiWindowFlags.NoScrollWithMouse | ImGuiWindowFlags.NoSavedSettings))
        { ImGui.End(); return; }

        ImGui.BeginChild("##plantools", new Vector2(220, 0), ImGuiChildFlags.Borders);
        string[] tools = { "Room", "Door", "Window", "Select", "Sizes", "Photo" };
        for (int i = 0; i < tools.Length; i++)
        {
            // Odd indices join the previous button's line, giving three rows of two buttons.
            if (i % 2 == 1) ImGui.SameLine(0, 4);
            // The array index is the tool number that planTool holds, so the later checks (0 room,
            // 1 door, 2 window, 3 select, 4 sizes, 5 photo) depend on this order.
            if (Theme.Toggle(tools[i], planTool == i, new Vector2(98, 26))) planTool = i;
        }
        Ui.TextDisabled(planTool switch
        {
            0 => "Drag to draw a room (0.5 m grid).",
            1 => "Click on a wall: door (between two rooms or to the street).",
            2 => "Click on a wall: window.",
            4 => "Click to drop the size reference, drag to move, R rotates, Del removes.",
            5 => "Floor plan picture under the plan: trace it, or read the rooms from it.",
            _ => "Drag a room to move it, drag its sides to resize, drag a door / window along the walls (Shift+click removes it). Del removes the room.",
        });
        if (planTool == 4) PlanSizesPanel(plan);
        if (planTool == 5) PlanPhotoPanel(plan);
        ImGui.Separator();
        // These drag fields set the defaults for the next room, door or window drawn; existing
        // items keep their own values.
        ImGui.SetNextItemWidth(-90); ImGui.DragFloat("Room height", ref planRoomH, 0.05f, 2f, 20f, "%.2f m");
        ImGui.SetNextItemWidth(-90); ImGui.DragFloat("Door width", ref planDoorW, 0.05f, 0.5f, 6f, "%.2f m");
        ImGui.SetNextItemWidth(-90); ImGui.DragFloat("Door height", ref planDoorH, 0.05f, CarSpotHeight, 6f, "%.2f m");
        ImGui.SetNextItemWidth(-90); ImGui.Combo("Door head", ref planDoorShape, PlanShapeNames, PlanShapeNames.Length);
        Theme.Tip("Shape of the next doorways: straight (a door fits), round arch, flat arch or pointed arch.");
        ImGui.SetNextItemWidth(-90); ImGui.DragFloat("Window width", ref planWinW, 0.05f, 0.3f, 6f, "%.2f m");
        ImGui.SetNextItemWidth(-90); ImGui.DragFloat("Window height", ref planWinH, 0.05f, 0.3f, 4f, "%.2f m");
        ImGui.SetNextItemWidth(-90); ImGui.DragFloat("Window sill", ref planWinSill, 0.05f, 0.1f, 3f, "%.2f m");
        // Copied to a local because DragFloat needs a ref, and written back only on the frame the
        // value changes.
        float gap = plan.Gap;
        ImGui.SetNextItemWidth(-90);
        if (ImGui.DragFloat("Room gap", ref gap, 0.005f, 0.02f, 0.5f, "%.3f m")) plan.Gap = gap;
        Theme.Tip("Solrotix rule: a small gap between two rooms, joined by a floor at the doors.");
        ImGui.Separator();
        Ui.Text($"Rooms ({plan.Rooms.Count})");
        for (int i = 0; i < plan.Rooms.Count; i++)
        {
            var r = plan.Rooms[i];
            ImGui.PushID(i);
            // PushID keeps each row's ID unique when two rooms share a name; the label shows width
            // x depth taken from Min and Max.
            if (ImGui.Selectable($"{r.Name}  {r.Max.X - r.Min.X:0.#} x {r.Max.Y - r.Min.Y:0.#} m", planSelRoom == i)) planSelRoom = i;
            ImGui.PopID();
        }
        // The bounds check guards against a stale index after a delete or clear, where -1 means no
        // selection.
        if (planSelRoom >= 0 && planSelRoom < plan.Rooms.Count)
        {
            var r = plan.Rooms[planSelRoom];
            string nm = r.Name; ImGui.SetNextItemWidth(-1); if (ImGui.InputText("##rn", ref nm, 40)) r.Name = nm;
            float h = r.Height; ImGui.SetNextItemWidth(-90); if (ImGui.DragFloat("Height", ref h, 0.05f, 2f, 20f, "%.2f m")) r.Height = h;
            float fz = r.FloorZ; ImGui.SetNextItemWidth(-90); if (ImGui.DragFloat("Floor Z", ref fz, 0.05f, -50f, 50f, "%.2f m")) r.FloorZ = fz;
            // Only the room is removed; openings stored in plan.Openings are left as they are.
            if (ImGui.Button("Delete room", new Vector2(-1, 0))) { plan.Rooms.RemoveAt(planSelRoom); planSelRoom = -1; }
        }
        ImGui.Separator();
        RoomMaterialOptions();
        ImGui.Separator();
        RoomFinishOptions();
        ImGui.Separator();
        ImGui.Checkbox("Live in the viewport", ref PlanLive);
        Theme.Tip("Every change (rooms, doors, heights, materials, skirting, dirt...) rebuilds the rooms in 3D at once. One undo per drag.");
        // With live mode on the button only forces a rebuild, since edits already trigger one;
        // with it off the large button is the only way to build.
        if (PlanLive) { if (ImGui.Button("Rebuild now", new Vector2(-1, 0))) BuildPlan(); }
        else if (ImGui.Button("BUILD IN THE SCENE", new Vector2(-1, 34))) BuildPlan();
        Theme.Tip("Makes the room boxes, cuts the openings, adds the passages. Building again replaces the previous result.");
        // Clears rooms, openings and size references and resets both selections; the photo
        // settings and the gap are kept.
        if (ImGui.Button("Clear plan", new Vector2(-1, 0)))

        { plan.Rooms.Clear(); plan.Openings.Clear(); plan.Props.Clear(); planSelRoom = -1; planSelProp = -1; }
        ImGui.EndChild();
 
        ImGui.SameLine();
        var c0 = ImGui.GetCursorScreenPos();
        var size = ImGui.GetContentRegionAvail();
        planCanvasC0 = c0;
        planCanvasSize = size;
        // Puts the world origin in the canvas centre once, waiting for a frame where the canvas
        // has a real width.
        if (planCenterNext && size.X > 10)
        { planCenterNext = false; planPan = new Vector2(size.X * 0.5f, size.Y * 0.5f); }
        // Accepting all three mouse buttons keeps the item active during right or middle drags,
        // which the pan check below needs.
        ImGui.InvisibleButton("##plancanvas", size, ImGuiButtonFlags.MouseButtonLeft | ImGuiButtonFlags.MouseButtonRight | ImGuiButtonFlags.MouseButtonMiddle);
        bool hover = ImGui.IsItemHovered();
        bool active = ImGui.IsItemActive();
        var dl = ImGui.GetWindowDrawList();
        var io = ImGui.GetIO();
        // Clipping keeps grid lines and labels from spilling onto the tool panel.
        dl.PushClipRect(c0, c0 + size, true);
        dl.AddRectFilled(c0, c0 + size, 0xFF262626u);

        // m world to screen (world X right, Y up)
        Vector2 W(Vector2 w) => new(c0.X + planPan.X + w.X * planZoom, c0.Y + size.Y - planPan.Y - w.Y * planZoom);
        // Inverse of W: W maps metres to pixels with Y flipped about the canvas bottom. With c0
        // (0,0), height 600, pan (400,300) and zoom 40, world (1,2) gives screen (440, 220), and
        // Wi(440,220) gives back (1,2).
        Vector2 Wi(Vector2 s) => new((s.X - c0.X - planPan.X) / planZoom, (c0.Y + size.Y - s.Y - planPan.Y) / planZoom);
        if (hover && io.MouseWheel != 0)
        {
            // Zooms about the cursor: the world point under the mouse is taken first, then pan is
            // solved so that point stays under the mouse. Each wheel notch scales by 1.15, kept
            // between 4 and 400 pixels per metre.
            var w0 = Wi(io.MousePos);
            planZoom = System.Math.Clamp(planZoom * (io.MouseWheel > 0 ? 1.15f : 1f / 1.15f), 4f, 400f);
            planPan = new Vector2(io.MousePos.X - c0.X - w0.X * planZoom, c0.Y + size.Y - io.MousePos.Y - w0.Y * planZoom);
        }
        // Y is negated because screen Y grows downward while plan Y grows upward.
        if (active && (ImGui.IsMouseDragging(ImGuiMouseButton.Middle) || ImGui.IsMouseDragging(ImGuiMouseButton.Right)))
            planPan += new Vector2(io.MouseDelta.X, -io.MouseDelta.Y);
        // the traced photo, under the grid and the rooms
        if (!string.IsNullOrEmpty(plan.Photo))
        {
            // Drawn only when the texture loads and the photo pixel width is known, which also
            // avoids dividing by zero below.
            var tex = renderer.Textures.Get(plan.Photo);
            if (tex != null && planPhotoSize.X > 0)
            {
                float pw = plan.PhotoWidth;
                // Height follows the image aspect ratio: a 2000 x 1000 pixel photo set to 10 m
                // wide is 5 m tall. PhotoX and PhotoY are its lower-left corner, so a is the
                // top-left and b the bottom-right on screen.
                float ph = pw * planPhotoSize.Y / planPhotoSize.X;
                var a = W(new Vector2(plan.PhotoX, plan.PhotoY + ph));
                var b = W(new Vector2(plan.PhotoX + pw, plan.PhotoY));
                dl.AddImage(imgui.IdOf(tex), a, b, Vector2.Zero, Vector2.One,
                            ImGui.ColorConvertFloat4ToU32(new Vector4(1f, 1f, 1f, plan.PhotoOpacity)));
            }
        }
        // map underlay behind the plan
        if (MapMode) DrawPlanMapUnderlay(plan, dl, W, hover ? Wi(io.MousePos) : null);
        // grid, 1 m fine lines, 5 m stronger
        var lo = Wi(c0 + new Vector2(0, size.Y));
        var hi = Wi(c0 + new Vector2(size.X, 0));
        // lo and hi are the world corners of the visible canvas, so only visible whole-metre lines
        // are drawn; the axis line at 0 is brightest and every fifth metre is stronger.
        for (int gx = (int)System.MathF.Floor(lo.X); gx <= hi.X; gx++)
            dl.AddLine(W(new Vector2(gx, lo.Y)), W(new Vector2(gx, hi.Y)),
                       gx == 0 ? 0xFF606060u : gx % 5 == 0 ? 0xFF404040u : 0xFF303030u);
        for (int gy = (int)System.MathF.Floor(lo.Y); gy <= hi.Y; gy++)
            dl.AddLine(W(new Vector2(lo.X, gy)), W(new Vector2(hi.X, gy)),
                       gy == 0 ? 0xFF606060u : gy % 5 == 0 ? 0xFF404040u : 0xFF303030u);
        // rooms
        for (int i = 0; i < plan.Rooms.Count; i++)
        {
            var r = plan.Rooms[i];
            // The top-left on screen is (Min.X, Max.Y) because the Y axis is flipped.
            var p0 = W(new Vector2(r.Min.X, r.Max.Y));
            var p1 = W(new Vector2(r.Max.X, r.Min.Y));
            dl.AddRectFilled(p0, p1, i == planSelRoom ? 0x50D0A040u : 0x40A07040u);
            dl.AddRect(p0, p1, i == planSelRoom ? 0xFF40C0FFu : 0xFFD0D0D0u, 0, 0, 2f);
            dl.AddText(p0 + new Vector2(6, 4), 0xFFFFFFFF, r.Name);
            dl.AddText(p0 + new Vector2(6, 20), 0xFFB0B0B0u, $"{r.Max.X - r.Min.X:0.#} x {r.Max.Y - r.Min.Y:0.#} x {r.Height:0.#} m");
        }
        // doors / windows: a mark on the wall line
        foreach (var op in plan.Openings)
        {
            var p = W(new Vector2(op.X, op.Y));
            // Half the opening width, in pixels.
            float half = op.Width * 0.5f * planZoom;
            // Openings store only a centre point, so their orientation is inferred: within 0.3 m
            // of any room's left or right X gives a vertical mark, otherwise it is drawn
            // horizontal. Every room is checked, not only the one the opening sits on.
            bool onX = plan.Rooms.Any(r => System.MathF.Abs(op.X - r.Min.X) < 0.3f || System.MathF.Abs(op.X - r.Max.X) < 0.3f);
            Vector2 half1 = onX ? new Vector2(0, half) : new Vector2(half, 0);
            dl.AddLine(p - half1, p + half1, op.Window ? 0xFFFFC040u : 0xFF40FF80u, 5f);
        }
        // placed size references: outline in its colour
        for (int i = 0; i < plan.Props.Count; i++)
        {
            var pr = plan.Props[i];
            var rf = Tools.PlanReferences.Of(pr.Kind);
            // Rotation is in degrees; fwd runs along the reference width W and side along its
            // depth D. At 90° fwd is (0,1), so the width lies along Y, and the corners are the
            // centre plus or minus both half extents.
            float a = pr.Rotation * System.MathF.PI / 180f;
            var fwd = new Vector2(System.MathF.Cos(a), System.MathF.Sin(a));
            var side = new Vector2(-fwd.Y, fwd.X);
            var ctr = new Vector2(pr.X, pr.Y);
            var hf = fwd * (rf.W * 0.5f);
            var hs = side * (rf.D * 0.5f);
            var q0 = W(ctr - hf - hs);
            var q1 = W(ctr + hf - hs);
            var q2 = W(ctr + hf + hs);
            var q3 = W(ctr - hf + hs);
            uint uc = rf.Colour;
            // Keeps the low 24 colour bits and replaces the top byte, which is alpha in ImGui's
            // packed colour, with 0x50 for a translucent fill.
            dl.AddQuadFilled(q0, q1, q2, q3, (uc & 0xFFFFFFu) | 0x50000000u);
            dl.AddQuad(q0, q1, q2, q3, i == planSelProp ? 0xFFFFFFFFu : uc, i == planSelProp ? 2.5f : 1.5f);
            if (pr.Kind == "ped") dl.AddCircle(W(ctr), rf.W * 0.5f * planZoom, uc, 16, 1.5f);
            // Labels are shown only above 25 pixels per metre, where they fit inside the outline.
            if (planZoom > 25) dl.AddText(W(ctr) + new Vector2(-20, -6), 0xFFFFFFFF, rf.Kind);
        }
        // mouse in plan metres, snapped to the 0.5 m grid
        var mw = Wi(io.MousePos);
        // sel is the grid-snapped point used for room corners and moves; the raw mw is kept for
        // hit tests and wall snapping.
        var sel = Snap05(mw);
        if (planTool == 4 && hover)
        {
            // size reference tool: click in empty space to drop one,
            // click on one to drag it, R rotates, Del deletes it.
            if (ImGui.IsMouseClicked(ImGuiMouseButton.Left))
            {
                // FindLastIndex picks the last-drawn, topmost reference under the cursor. A click
                // on empty space adds one rounded to 0.1 m and selects it; either way the clicked
                // one starts dragging.
                planSelProp = plan.Props.FindLastIndex(pr => WelreTo.Core.Tools.PlanReferences.Contains(pr, mw));
                if (planSelProp < 0)
                {
                    plan.Props.Add(new Tools.PlanProp { Kind = planPropKind,
                                                        X = System.MathF.Round(mw.X * 10) / 10,
                                                        Y = System.MathF.Round(mw.Y * 10) / 10 });
                    planSelProp = plan.Props.Count - 1;
                }
                planPropDrag = planSelProp;
            }
            // The drag branch also runs on the click frame, so a new reference is at once
            // re-rounded with NodeRow instead of 0.1.
            if (planPropDrag >= 0 && planPropDrag < plan.Props.Count && ImGui.IsMouseDown(ImGuiMouseButton.Left))
            {
                plan.Props[planPropDrag].X = System.MathF.Round(mw.X * NodeRow) / NodeRow;
                plan.Props[planPropDrag].Y = System.MathF.Round(mw.Y * NodeRow) / NodeRow;
            }
            else planPropDrag = -1;
            if (planSelProp >= 0 && planSelProp < plan.Props.Count)
            {
                if (ImGui.IsKeyPressed(ImGuiKey.R, false))
                    plan.Props[planSelProp].Rotation = (plan.Props[planSelProp].Rotation + (io.KeyShift ? -45 : 90)) % 360;
                if (ImGui.IsKeyPressed(ImGuiKey.Delete, false)) { plan.Props.RemoveAt(planSelProp); planSelProp = -1; }
            }
        }
        // Tool 4 is handled above and tool 5 has no canvas action, so only tools 0 to 3 react to
        // clicks here.
        if (hover && planTool <= 3 && ImGui.IsMouseClicked(ImGuiMouseButton.Left))
        {
            switch (planTool)
            {
                // Only the start is stored; the rectangle is previewed and committed on release
                // further down.
                case 0: planDragStart = sel; break;
                case 1:
                case 2:
                    // A door or window is added only when the click is within 0.6 m of a wall;
                    // doors take the current shape from PlanShapes, windows take a sill.
                    var np = NearestWallPoint(plan, mw);
                    if (np.HasValue)
                        plan.Openings.Add(planTool == 1
                            ? new Tools.PlanOpening { X = np.Value.X, Y = np.Value.Y, Width = planDoorW, Height = planDoorH, Shape = PlanShapes[planDoorShape] }
                            : new Tools.PlanOpening { X = np.Value.X, Y = np.Value.Y, Width = planWinW, Height = planWinH, Sill = planWinSill });
                    break;
                case 3:
                    // drag a door / window bump along its wall, Shift+click removes it
                    var ho = plan.Openings.FirstOrDefault(o =>
                    {
                        var sp = W(new Vector2(o.X, o.Y));
                        return System.Numerics.Vector2.Distance(io.MousePos, sp) < o.Width * 0.5f * planZoom + 4f;
                    });
                    if (ho != null) { if (io.KeyShift) plan.Openings.Remove(ho); else planMoveOpening = ho; }
                    else
                    {
                        // room handles: drag an edge of a room to resize it, click its
                        // face to select it, drag the face to move it.
                        float grab = 6f / planZoom;
                        planResize = (-1, 0);
                        // Rooms are tested from last to first and the loop stops at the first hit,
                        // so the topmost room wins. Edges are 1 left, 2 right, 3 bottom, 4 top,
                        // and the ranges are widened by grab so corners count. Left and right are
                        // tested first, so a corner grabs a vertical edge.
                        for (int i = plan.Rooms.Count - 1; i >= 0 && planResize.Item1 < 0; i--)
                        {
                            var r = plan.Rooms[i];
                            var mn = r.Min;
                            var mx = r.Max;
                            bool rx = mw.Y > mn.Y - grab && mw.Y < mx.Y + grab;
                            bool ry = mw.X > mn.X - grab && mw.X < mx.X + grab;
                            int edge = System.MathF.Abs(mw.X - mn.X) < grab && rx ? 1
                                     : System.MathF.Abs(mw.X - mx.X) < grab && rx ? 2
                                     : System.MathF.Abs(mw.Y - mn.Y) < grab && ry ? 3
                                     : System.MathF.Abs(mw.Y - mx.Y) < grab && ry ? 4 : 0;
                            if (edge > 0) { planResize = (i, edge); planSelRoom = i; }
                        }
                        if (planResize.Item1 < 0)
                        {
                            // With no edge hit, the topmost room containing the point is selected;
                            // a click on empty canvas sets the selection to -1.
                            planSelRoom = plan.Rooms.FindLastIndex(r => r.Contains(mw));
                            if (planSelRoom >= 0)
                            {
                                planMoveRoom = planSelRoom;
                                // The offset from the snapped mouse to the room's min corner keeps
                                // the grip point fixed while moving. A room already on the 0.5 m
                                // grid therefore stays on it.
                                planMoveOff = new System.Numerics.Vector2(plan.Rooms[planSelRoom].Min.X, plan.Rooms[planSelRoom].Min.Y) - sel;
                                var rr = plan.Rooms[planSelRoom];
                                // Openings within 0.3 m of any of the room's four edge lines are
                                // gathered to travel with it. The test uses whole lines, not
                                // bounded segments.
                                planMoveOpenings = plan.Openings.Where(o =>
                                    System.Math.Abs(o.X - rr.Min.X) < 0.3f || System.Math.Abs(o.X - rr.Max.X) < 0.3f ||
                                    System.Math.Abs(o.Y - rr.Min.Y) < 0.3f || System.Math.Abs(o.Y - rr.Max.Y) < 0.3f).ToList();
                            }
                        }
                    }
                    break;
            }
        }
        // Shows the rubber-band rectangle and its size while held. On release a room is added only
        // if both sides reach 1 m: a drag from (0,0) to (3.5,0.5) is dropped.
        if (planDragStart is { } ds)
        {
            var p0 = W(new Vector2(System.MathF.Min(ds.X, sel.X), System.MathF.Max(ds.Y, sel.Y)));
            var p1 = W(new Vector2(System.MathF.Max(ds.X, sel.X), System.MathF.Min(ds.Y, sel.Y)));
            dl.AddRect(p0, p1, 0xFF40C0FFu, 0, 0, 2f);
            dl.AddText(io.MousePos + new Vector2(14, 0), 0xFFFFFFFF, $"{System.MathF.Abs(sel.X - ds.X):0.0} x {System.MathF.Abs(sel.Y - ds.Y):0.0} m");
            if (!ImGui.IsMouseDown(ImGuiMouseButton.Left))
            {
                if (System.MathF.Abs(sel.X - ds.X) >= 1f && System.MathF.Abs(sel.Y - ds.Y) >= 1f)
                {
                    plan.Rooms.Add(new Tools.PlanRoom
                    {
                        Name = "room_" + (plan.Rooms.Count + 1),
                        X0 = System.MathF.Min(ds.X, sel.X), Y0 = System.MathF.Min(ds.Y, sel.Y),
                        X1 = System.MathF.Max(ds.X, sel.X), Y1 = System.MathF.Max(ds.Y, sel.Y),
                        Height = planRoomH,
                    });
                    planSelRoom = plan.Rooms.Count - 1;
                }
                planDragStart = null;
            }
        }
        // Clamping keeps every room at least 1 m wide and deep: with Max.X at 4, dragging the left
        // edge to 4.5 gives min(4.5, 3) = 3.
        if (planResize.Item1 >= 0)
        {
            if (ImGui.IsMouseDown(ImGuiMouseButton.Left) && planResize.Item1 < plan.Rooms.Count)
            {
                var r = plan.Rooms[planResize.Item1];
                var mn = r.Min;
                var mx = r.Max;
                switch (planResize.Item2)
                {
                    case 1: mn.X = System.MathF.Min(sel.X, mx.X - 1f); break;
                    case 2: mx.X = System.MathF.Max(sel.X, mn.X + 1f); break;
                    case 3: mn.Y = System.MathF.Min(sel.Y, mx.Y - 1f); break;
                    case 4: mx.Y = System.MathF.Max(sel.Y, mn.Y + 1f); break;
                }
                r.X0 = mn.X; r.Y0 = mn.Y; r.X1 = mx.X; r.Y1 = mx.Y;
                dl.AddText(io.MousePos + new Vector2(14, 0), 0xFFFFFFFF, $"{mx.X - mn.X:0.0} x {mx.Y - mn.Y:0.0} m");
            }
            else planResize = (-1, 0);
        }
        // door / window drag along the walls
        if (planMoveOpening != null)
        {
            // The Contains check ends the drag if the opening was removed meanwhile. The point is
            // re-snapped to the nearest wall each frame and stays put when the mouse is more than
            // 0.6 m from every wall.
            if (ImGui.IsMouseDown(ImGuiMouseButton.Left) && plan.Openings.Contains(planMoveOpening))
            {
                var pt = NearestWallPoint(plan, mw);
                if (pt.HasValue) { planMoveOpening.X = pt.Value.X; planMoveOpening.Y = pt.Value.Y; }
            }
            else planMoveOpening = null;
        }
        // resize cursors on room edges
        if (hover && planTool == 3 && planResize.Item1 < 0 && planMoveRoom < 0)
        {
            float grab = 6f / planZoom;
            foreach (var r in plan.Rooms)
            {
                var mn = r.Min;
                var mx = r.Max;
                bool rx = mw.Y > mn.Y && mw.Y < mx.Y;
                bool ry = mw.X > mn.X && mw.X < mx.X;
                bool ex = (System.MathF.Abs(mw.X - mn.X) < grab || System.MathF.Abs(mw.X - mx.X) < grab) && rx;
                bool ey = (System.MathF.Abs(mw.Y - mn.Y) < grab || System.MathF.Abs(mw.Y - mx.Y) < grab) && ry;
                if (ex) { ImGui.SetMouseCursor(ImGuiMouseCursor.ResizeEW); break; }
                if (ey) { ImGui.SetMouseCursor(ImGuiMouseCursor.ResizeNS); break; }
            }
        }
        // Keeps the room size and moves the gathered openings by the same delta. Example: offset
        // (2,2) - (3,3) = (-1,-1); with the mouse snapped at (5,3) the room goes to (4,2), and a
        // delta of (2,0) shifts the openings 2 m along X.
        if (planMoveRoom >= 0)
        {
            if (ImGui.IsMouseDown(ImGuiMouseButton.Left) && planMoveRoom < plan.Rooms.Count)
            {
                var r = plan.Rooms[planMoveRoom];
                var roomSize = r.Max - r.Min;
                var to = sel + planMoveOff;
                var delta = to - r.Min;
                r.X0 = to.X; r.Y0 = to.Y; r.X1 = to.X + roomSize.X; r.Y1 = to.Y + roomSize.Y;
                if (delta != Vector2.Zero)
                    foreach (var op in planMoveOpenings)
                    {
                        op.X += delta.X;
                        op.Y += delta.Y;
                    }
            }
            else planMoveRoom = -1;
        }
        // Del removes the selected room
        if (hover && planTool != 4 && planSelRoom >= 0 && ImGui.IsKeyPressed(ImGuiKey.Delete, false))
        { plan.Rooms.RemoveAt(planSelRoom); planSelRoom = -1; }
        dl.AddText(c0 + new Vector2(8, 6), 0xFFB0B0B0u,
            (hover ? $"{sel.X:0.0}, {sel.Y:0.0} m   " : "") + "wheel zoom, right / middle drag pan   (top view, X right, Y up)");
        dl.PopClipRect();
        ImGui.End();
        // Runs after End, every frame the window is open and not collapsed.
        PlanLiveUpdate(plan);
    }

    /// <summary>
    /// Projects p onto each of the four edges of every room, clamping t to the segment, and keeps
    /// the closest point found. The result is snapped to 0.25 m, or null when no edge lies closer
    /// than 0.6 m. Example: p (2.1, 0.2) near a room from (0,0) to (4,3) projects to (2.1, 0) at
    /// 0.2 m and is snapped to (2, 0).
    /// </summary>
    private static Vector2? NearestWallPoint(Tools.RoomPlanData plan, Vector2 p)
    {
        Vector2? best = null;
        // The starting best distance is the pick radius, so anything farther never replaces the
        // null result.
        float bestD = 0.6f;
        foreach (var r in plan.Rooms)
        {
            var mn = r.Min;
            var mx = r.Max;
            (Vector2 a, Vector2 b)[] edges =
            {
                (mn, new Vector2(mx.X, mn.Y)), (new Vector2(mx.X, mn.Y), mx),
                (mx, new Vector2(mn.X, mx.Y)), (new Vector2(mn.X, mx.Y), mn),
            };
            foreach (var (a, b) in edges)
            {
                var d = b - a;
                float t = System.Math.Clamp(Vector2.Dot(p - a, d) / d.LengthSquared(), 0, 1);
                var pt = a + d * t;
                float dist = Vector2.Distance(p, pt);
                if (dist < bestD) { bestD = dist; best = new Vector2(System.MathF.Round(pt.X * 4) / 4, System.MathF.Round(pt.Y * 4) / 4); }
            }
        }
        return best;
    }

    /// <summary>
    /// Shortcut used by the build buttons, calling the overload with false.
    /// </summary>
    private void BuildPlan() => BuildPlan(false);
}
