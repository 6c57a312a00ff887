/*
 * Draws the UV Editor window each frame: the current object's face UVs on a pannable, zoomable
 * canvas over its texture or a checker, with buttons, tool toggles and a texel-density readout
 * above it. Selection lives in two sets: face indices for the face and island modes, and corner
 * keys in uvCorn (face index above bit eight, corner index in the low byte) for the vertex and
 * edge modes. Within a frame, a transform already running takes the mouse first, then gizmo clicks
 * and keys, then canvas clicks, which select or start a drag, then the live drag and box select.
 * Transforms keep the UVs they started from and re-apply from them every frame, so cancelling can
 * put them back.
 */
using System.Numerics;
using System.Runtime.InteropServices;
using WelreTo.Core;
using WelreTo.Core.Addons;
using WelreTo.Core.Gta;
using WelreTo.Core.Mesh;
using WelreTo.UI;
using ImGui = ImGuiNET.ImGui;
using ImGuiCond = ImGuiNET.ImGuiCond;
using ImGuiKey = ImGuiNET.ImGuiKey;
using ImGuiWinFlags = ImGuiNET.ImGuiWindowFlags;
using ImGuiSelFlags = ImGuiNET.ImGuiSelectableFlags;
using ImGuiMouseButton = ImGuiNET.ImGuiMouseButton;
using ImGuiChildFlags = ImGuiNET.ImGuiChildFlags;
using ImGuiCol = ImGuiNET.ImGuiCol;
using ImGuiStyleVar = ImGuiNET.ImGuiStyleVar;
using ImGuiButtonFlags = ImGuiNET.ImGuiButtonFlags;

namespace WelreTo.Editor;

public sealed partial class EditorApp : IDisposable, IAddonHost
{
    // ---------------------------------------------------------------- UV editor
    void DrawUvEditor()
    {
        // Cleared before any early return, so a closed or collapsed window never claims the
        // viewport's wheel or mouse.
        uvHover = false;
        if (!uvOpen) return;
        // When uvWinAt holds a position, the window is pinned there every frame; otherwise size
        // and position are only first-use defaults.
        if (uvWinAt is Vector2 put) { ImGui.SetNextWindowSize(new(MaxFlySpeed, MaxFlySpeed), ImGuiCond.Always); ImGui.SetNextWindowPos(put, ImGuiCond.Always); }
        else
        {
            ImGui.SetNextWindowSize(new(720, 640), ImGuiCond.FirstUseEver);
            ImGui.SetNextWindowPos(new(PlayFallBack, menuH + toolbarH + 40), ImGuiCond.FirstUseEver);
        }
        // ImGui needs End even when Begin returns false, which happens when the window is
        // collapsed.
        if (!ImGui.Begin("UV Editor###uved", ref uvOpen, ImGuiWinFlags.NoScrollbar | ImGuiWinFlags.NoScrollWithMouse | ImGuiWinFlags.NoSavedSettings))
        {
            ImGui.End();
            return;
        }

        var o = Current;
        if (o == null || o.Mesh.Faces.Count == 0)
        {
            Ui.TextDisabled("Select one object with polygons.");
            ImGui.End();
            return;
        }
        var m = o.Mesh;
        var sel = SubSel(o).Faces;
        // Four sub-object modes: vertex, edge and face, plus island, a loose piece of cloth.
        var subNames = new[] { "Vertex", "Edge", "Face", "Island" };
        var subTips = new[] { "Vertex select (1): click near a UV point", "Edge select (2): click near a UV edge",
            "Face select (3): click a face", "Island select (4): click a piece, the whole island comes" };
        for (int i = 0; i < 4; i++)
        {
            if (i > 0) ImGui.SameLine(0, 2);
            if (Theme.Toggle($"{subNames[i]}##uvm", uvMode == i, new(i == 3 ? 58 : 54, 0)))
                SetUvMode(i, m, sel);
            Theme.Tip(subTips[i]);
        }
        ImGui.SameLine();
        // Drops corner keys whose face or corner index no longer exists after the mesh changed;
        // the drawing below indexes m.Faces straight from these keys.
        uvCorn.RemoveWhere(k => k >> 8 >= m.Faces.Count || (int)(k & 0xFF) >= m.Faces[(int)(k >> 8)].V.Length);
        var selCorners = SelCorners(m, sel);
        var (bmn, bmx) = CornerBounds(m, CornerPool());
        var pivot = (bmn + bmx) * 0.5f;
        if (ImGui.Button("Rot 90")) UvTransform("UV rotate", Matrix3x2.CreateRotation(MathF.PI / 2));
        ImGui.SameLine(); if (ImGui.Button("Flip U")) UvTransform("UV flip", Matrix3x2.CreateScale(-1, 1));
        ImGui.SameLine(); if (ImGui.Button("Flip V")) UvTransform("UV flip", Matrix3x2.CreateScale(1, -1));
        ImGui.SameLine(); if (ImGui.Button("x2")) UvTransform("UV scale", Matrix3x2.CreateScale(2f));
        ImGui.SameLine(); if (ImGui.Button("/2")) UvTransform("UV scale", Matrix3x2.CreateScale(0.5f));
        ImGui.SameLine(); if (ImGui.Button("Fit 0-1")) Hist("UV fit", UvFit);
        ImGui.SameLine(); if (ImGui.Button("Pack")) Hist("UV pack", () => { UvPack(CornerPool); });
        Theme.Tip("Packs the islands into 0..1 (selection, or everything).");
        ImGui.SameLine();
        if (ImGui.Button("Unwrap")) SmartUv();
        Theme.Tip("Smart UV Project on the selection (or the whole object).");
        // Three transform tools, aimed at the UVs instead of the vertices.
        if (Theme.Toggle("Move", uvTool == 0, new(52, 0))) uvTool = 0;
        Theme.Tip("Move tool (W): drag the arrows. G: move with the mouse");
        ImGui.SameLine(0, 2);
        if (Theme.Toggle("Rotate", uvTool == 1, new(58, 0))) uvTool = 1;
        Theme.Tip("Rotate tool (E): drag the circle. R: rotate with the mouse (Ctrl: 15° steps)");
        ImGui.SameLine(0, 2);
        if (Theme.Toggle("Scale", uvTool == 2, new(52, 0))) uvTool = 2;
        Theme.Tip("Scale tool: drag an arrow (one axis) or the centre (both). S: scale with the mouse");
        ImGui.SameLine();
        ImGui.SetNextItemWidth(70); ImGui.DragFloat("##uvang", ref uvAngle, 0.5f, -360, 360, "%.1f°");
        ImGui.SameLine(0, 2);
        // Degrees to radians: 90 in the field gives PI/2.
        if (ImGui.Button("Rotate by")) UvTransform("UV rotate", Matrix3x2.CreateRotation(uvAngle * MathF.PI / 180));
        Theme.Tip("Turns the selection by this angle around its centre");
        // Density of the selected faces, measured against the chosen texture size and the object's
        // world matrix.
        float td = UvTools.TexelDensity(m, SelFaces(), uvTexSize, o.World);
        ImGui.AlignTextToFramePadding(); Ui.Text($"Texel density: {td:0} px/m");
        ImGui.SameLine(); ImGui.SetNextItemWidth(70);
        // A size that is not one of the four choices shows as 1024 (index 2).
        int si = Array.IndexOf(new[] { 256, 512, 1024, 2048 }, uvTexSize); if (si < 0) si = 2;
        if (ImGui.Combo("##uvts", ref si, new[] { "256", "512", "1024", "2048" }, 4)) uvTexSize = new[] { 256, 512, 1024, 2048 }[si];
        Theme.Tip("Texture size used for the density (GTA: 1024).");
        ImGui.SameLine(); ImGui.SetNextItemWidth(80); ImGui.DragFloat("##uvtd", ref uvTargetDensity, 1f, 16, 4096, "%.0f px/m");
        ImGui.SameLine(); if (ImGui.Button("Set density")) Hist("UV texel density", () => UvTexelDensity(uvTargetDensity));
        Theme.Tip("Scales each island so every part of the model gets the same sharpness. 256 px/m is a good GTA interior value.");
        ImGui.SameLine(); ImGui.Checkbox("Checker", ref uvChecker);

        Vector2 c0 = ImGui.GetCursorScreenPos();
        Vector2 csz = ImGui.GetContentRegionAvail();
        // Stored before the size check below, so the values stay current even when the canvas is
        // too small to draw.
        uvC0 = c0; uvCanvasSize = csz;
        if (csz.X < 50 || csz.Y < 50) { ImGui.End(); return; }
        // One invisible item covers the canvas and takes all three buttons, so IsItemActive stays
        // true while any button is held, which the right and middle pan relies on.
        ImGui.InvisibleButton("##uvcanvas", csz, ImGuiButtonFlags.MouseButtonLeft | ImGuiButtonFlags.MouseButtonRight | ImGuiButtonFlags.MouseButtonMiddle);
        bool hovered = ImGui.IsItemHovered();
        bool canvasActive = ImGui.IsItemActive();
        // The transform modal and the live drag both keep moving once the cursor has left the window, so the
        // tool that owns the mouse also has to own the viewport's wheel and the moves made while it is off.
        uvHover = hovered || uvXfMode >= 0;
        var dl = ImGui.GetWindowDrawList();
        // Everything drawn until PopClipRect is clipped to the canvas; the status text is drawn
        // after the pop.
        dl.PushClipRect(c0, c0 + csz, true);
        dl.AddRectFilled(c0, c0 + csz, 0xFF2A2A2A);

        var io = ImGui.GetIO();
        if (hovered && io.MouseWheel != 0)
        {
            // Zoom around the pointer: keep the point under the mouse where it is.
            var uBefore = Screen2Uv(io.MousePos);
            // Each wheel notch multiplies or divides the zoom by 1.15, e.g. 100 becomes 115, kept
            // between NodeRow and 20000.
            uvZoom = Math.Clamp(uvZoom * (io.MouseWheel > 0 ? 1.15f : 1 / 1.15f), NodeRow, 20000);
            // After the zoom, the remembered UV point lands somewhere else on screen; the pan is
            // shifted back by that difference so it stays under the pointer.
            uvPan += (UvToScreen(uBefore) - io.MousePos) * -1;
        }
        if (canvasActive && (ImGui.IsMouseDragging(ImGuiMouseButton.Middle) || ImGui.IsMouseDragging(ImGuiMouseButton.Right)))
            uvPan += io.MouseDelta;
        // Shortcuts work only over the canvas and never while a text field, such as the drag
        // fields above, is taking typing.
        bool keys = (hovered || UvCanvasUnderMouse) && !io.WantTextInput;
        // F frames the corners the tools work on without touching them.
        if (keys && ImGui.IsKeyPressed(ImGuiKey.F, false))
        {
            var (umin, umax) = CornerBounds(m, CornerPool());
            float span = MathF.Max(umax.X - umin.X, umax.Y - umin.Y);
            // Fits the larger side into 85% of the smaller canvas side: a canvas 600 by 500 with a
            // span of 1 gives a zoom of 425, then the pan centres the bounds. A span of 1e-5 or
            // less leaves the view alone.
            if (span > 1e-5f) { uvZoom = MathF.Min(csz.X, csz.Y) * 0.85f / span; uvPan = csz * 0.5f - (umin + umax) * 0.5f * uvZoom; }
        }

        // The material the editor paints under: the faces' own, not always the viewport's current one.
        int matId = sel.Count > 0 ? m.Faces[sel.First()].MatId : m.Faces[0].MatId;
        var mat = Scene.Material(matId);
        // With Checker on or no diffuse texture, glTex stays null and the checker below is drawn
        // instead.
        var glTex = uvChecker || mat.DiffuseTexture == null ? null : renderer.Textures.Get(mat.DiffuseTexture);
        Vector2 i0 = UvToScreen(Vector2.Zero), i1 = UvToScreen(Vector2.One);
        if (glTex != null) dl.AddImage(imgui.IdOf(glTex), i0, i1);
        else
        {
            // No texture: a checker reads the density while there is something to judge it against.
            int n = 8; float cell = (i1.X - i0.X) / n;
            for (int yy = 0; yy < n; yy++) for (int xx = 0; xx < n; xx++)
                dl.AddRectFilled(i0 + new Vector2(xx, yy) * cell, i0 + new Vector2(xx + 1, yy + 1) * cell,
                    (xx + yy) % 2 == 0 ? 0xFF505050 : 0xFF3C3C3C);
        }
        dl.AddRect(i0, i1, 0xFFB0B0B0); // the 0..1 box the GTA engine samples from
        // The eight neighbouring tiles get a faint outline so wrapped UVs stay readable.
        for (int tx = -1; tx <= 1; tx++) for (int ty = -1; ty <= 1; ty++)
        {
            if (tx == 0 && ty == 0) continue;
            dl.AddRect(UvToScreen(new Vector2(tx, ty)), UvToScreen(new Vector2(tx + 1, ty + 1)), 0x30FFFFFF);
        }

        uint COL_UV = 0xFFE0E0E0, COLSEL = 0xFF4040FF, COLFILL = 0x553030FF, COLHOT = 0xFF30D0FF, COLVTX = 0xFF2090FF;
        // Selected faces are filled in the face and island modes.
        bool faceMode = uvMode >= 2;
        for (int i = 0; i < m.Faces.Count; i++)
        {
            // Faces count as selected only in face and island modes; in vertex and edge modes
            // every outline is drawn in the plain colour.
            var f = m.Faces[i]; bool inSel = faceMode && sel.Contains(i);
            // The fill goes through the triangulator because a face can have more than three
            // corners; each triple indexes the face's own UV array.
            if (inSel)
                foreach (var (a, b, cIdx) in Triangulator.Triangulate(m, f))
                    dl.AddTriangleFilled(UvToScreen(f.UV[a]), UvToScreen(f.UV[b]), UvToScreen(f.UV[cIdx]), COLFILL);
            // The modulo closes the outline: a four-corner face draws 0-1, 1-2, 2-3 and 3-0.
            for (int k = 0; k < f.V.Length; k++)
                dl.AddLine(UvToScreen(f.UV[k]), UvToScreen(f.UV[(k + 1) % f.V.Length]), inSel ? COLSEL : COL_UV, 1f);
        }
        // Selected corners in vertex mode, selected edges in edge mode.
        if (uvMode == 0)
            foreach (long k in uvCorn)
            {
                var f = m.Faces[(int)(k >> 8)]; var p = UvToScreen(f.UV[(int)(k & 0xFF)]);
                dl.AddRectFilled(p - new Vector2(3.5f), p + new Vector2(3.5f), COLVTX);
            }
        if (uvMode == 1)
            foreach (long k in uvCorn)
            {
                int fi = (int)(k >> 8), kk = (int)(k & 0xFF); var f = m.Faces[fi]; int n1 = (kk + 1) % f.V.Length;
                // An edge is stored as its two corner keys, so it is drawn only when the corner
                // and the next one around the face are both selected.
                if (uvCorn.Contains(CK(fi, n1))) dl.AddLine(UvToScreen(f.UV[kk]), UvToScreen(f.UV[n1]), COLVTX, 3f);
            }

        // Light up what a click would pick; a transform, box or drag already in flight owns the mouse.
        if (hovered && uvXfMode < 0 && !uvBoxing && !uvDragging)
        {
            // Recomputed only while nothing else owns the mouse; during a drag the last hot pick
            // is kept, and it is cleared otherwise.
            uvHot = UvHit(m, io.MousePos, UvToScreen);
            if (uvHot.fi >= 0) DrawUvHot(dl, m, uvHot, UvToScreen, COLHOT);
        }
        else if (!uvDragging) uvHot = (-1, -1, -1);

        bool handled = false;
        if (selCorners.Count > 0)
        {
            var (mn2, mx2) = CornerBounds(m, selCorners);
            // The gizmo sits at the centre of the selected corners' UV bounds, with arms 70 pixels
            // long on screen.
            Vector2 cpUv = (mn2 + mx2) * 0.5f, cp = UvToScreen(cpUv);
            const float GL = 70; Vector2 gizX = cp + new Vector2(GL, 0), gizY = cp + new Vector2(0, GL);
            int hot = -1; var mp = io.MousePos;
            if (uvXfMode < 0 && hovered)
            {
                // The rotate ring is hot within 7 pixels of its 70-pixel radius (63 to 77 from the
                // centre); for the other tools the centre square wins within 9 pixels, then an arm
                // within 6.
                if (uvTool == 1) { if (MathF.Abs((mp - cp).Length() - GL) < 7) hot = 3; }
                else if ((mp - cp).Length() < 9) hot = 2;
                else if (DistSeg(cp, gizX, mp) < 6) hot = 0;
                else if (DistSeg(cp, gizY, mp) < 6) hot = 1;
            }
            uint cx = (hot == 0 || uvXfAxis == 0) ? 0xFF40FFFFu : 0xFF4040FFu;
            uint cy = (hot == 1 || uvXfAxis == 1) ? 0xFF40FFFFu : 0xFF40D040u;
            if (uvTool == 1)
                dl.AddCircle(cp, GL, (hot == 3 || uvXfMode == 1) ? 0xFF40FFFFu : 0xFFE0A040u, 64, 2.5f);
            else
            {
                dl.AddLine(cp, gizX, cx, 2.5f); dl.AddLine(cp, gizY, cy, 2.5f);
                if (uvTool == 0)
                {
                    dl.AddTriangleFilled(gizX + new Vector2(10, 0), gizX + new Vector2(0, -5), gizX + new Vector2(0, 5), cx);
                    dl.AddTriangleFilled(gizY + new Vector2(0, 10), gizY + new Vector2(-5, 0), gizY + new Vector2(5, 0), cy);
                }
                else
                {
                    dl.AddRectFilled(gizX - new Vector2(5), gizX + new Vector2(5), cx);
                    dl.AddRectFilled(gizY - new Vector2(5), gizY + new Vector2(5), cy);
                }
                dl.AddText(gizX + new Vector2(12, -8), cx, "U"); dl.AddText(gizY + new Vector2(8, 4), cy, "V");
            }
            dl.AddRect(cp - new Vector2(7), cp + new Vector2(7), hot == 2 ? 0xFF40FFFFu : 0xFFFFFFFF, 0, 0, 2);
            if (uvXfMode < 0 && hovered && ImGui.IsMouseClicked(ImGuiMouseButton.Left) && hot >= 0)
            { startXform(uvTool, hot == 3 ? -1 : (hot == 2 ? -1 : hot), false); handled = true; }

            // Keyboard for the tool: the same nudge and the same G / R / S the viewport has.
            if (uvXfMode < 0 && keys)
            {
                if (ImGui.IsKeyPressed(ImGuiKey.G, false)) startXform(0, -1, true);
                else if (ImGui.IsKeyPressed(ImGuiKey.R, false)) startXform(1, -1, true);
                else if (ImGui.IsKeyPressed(ImGuiKey.S, false)) startXform(2, -1, true);
                else if (ImGui.IsKeyPressed(ImGuiKey.W, false)) uvTool = 0;
                else if (ImGui.IsKeyPressed(ImGuiKey.E, false)) uvTool = 1;
                var nudge = Vector2.Zero;
                // At 1024 one press moves 1/1024 in UV; with Shift, 10/1024.
                float step = (io.KeyShift ? 10f : 1f) / uvTexSize;   // a texel, ten with Shift held down
                if (ImGui.IsKeyPressed(ImGuiKey.LeftArrow)) nudge.X -= step;
                if (ImGui.IsKeyPressed(ImGuiKey.RightArrow)) nudge.X += step;
                // Up lowers V and Down raises it.
                if (ImGui.IsKeyPressed(ImGuiKey.UpArrow)) nudge.Y -= step;
                if (ImGui.IsKeyPressed(ImGuiKey.DownArrow)) nudge.Y += step;
                if (nudge != Vector2.Zero) Hist("UV nudge", () => UvNudge(nudge.X, nudge.Y));
            }

            // The transform runs until it is confirmed or cancelled; Cancel restores the start and takes the
            // history entry back so a cancelled transform did not happen.
            if (uvXfMode >= 0)
            {
                // Pressing X or Y in the modal transform locks that axis; pressing the same key
                // again frees it.
                if (uvXfModal && ImGui.IsKeyPressed(ImGuiKey.X, false)) uvXfAxis = uvXfAxis == 0 ? -1 : 0;
                if (uvXfModal && ImGui.IsKeyPressed(ImGuiKey.Y, false)) uvXfAxis = uvXfAxis == 1 ? -1 : 1;
                // Re-apply from the start every frame so the axis, the snap and the modal/drag switch can
                // change mid-transform, the way the 3D one does.
                foreach (var (fi2, oldUv) in uvXfStart)
                    if (fi2 < m.Faces.Count) Array.Copy(oldUv, m.Faces[fi2].UV, Math.Min(oldUv.Length, m.Faces[fi2].UV.Length));
                Vector2 pv = UvToScreen(uvXfPivot);
                Matrix3x2 xf;
                if (uvXfMode == 0)
                {
                    // Mouse travel since the start, turned from pixels into UV units by the zoom.
                    Vector2 d = (mp - uvXfMouse0) / uvZoom;
                    if (uvXfAxis == 0) d.Y = 0; else if (uvXfAxis == 1) d.X = 0;
                    // At 1024, a move of 0.0205 is about 21 px, which rounds to 3 steps of 8, or
                    // 24 px (0.0234).
                    if (io.KeyCtrl) d = new Vector2(MathF.Round(d.X * uvTexSize / 8f) * 8f / uvTexSize, MathF.Round(d.Y * uvTexSize / 8f) * 8f / uvTexSize);  // an 8-pixel grid
                    xf = Matrix3x2.CreateTranslation(d);
                    SetStatus($"UV move {d.X * uvTexSize:0} px, {d.Y * uvTexSize:0} px");
                }
                else if (uvXfMode == 1)
                {
                    Vector2 v0 = uvXfMouse0 - pv, v1 = mp - pv;
                    // Angle between the pointer's start and current directions as seen from the
                    // pivot on screen; Ctrl rounds to multiples of PI/12, so 40° becomes 45°.
                    float rot = MathF.Atan2(v1.Y, v1.X) - MathF.Atan2(v0.Y, v0.X);
                    if (io.KeyCtrl) rot = MathF.Round(rot / (MathF.PI / 12)) * (MathF.PI / 12);
                    xf = UvTools.Around(uvXfPivot, Matrix3x2.CreateRotation(rot)); SetStatus($"UV rotate {rot * 180 / MathF.PI:0.0}°");
                }
                else
                {
                    // The viewport's gizmo feel: screen displacement in pixels, an axis drag aimed with the
                    // mouse's own horizontal or vertical travel rather than whichever way it first moved.
                    float rad = Vector2.Distance(uvXfMouse0, pv);
                    // Ratio of current to starting pointer distance from the pivot, e.g. 50 px
                    // then 75 px gives 1.5; the starting distance counts as at least 4 px.
                    float s = Vector2.Distance(mp, pv) / MathF.Max(4, rad);
                    // An axis drag scales by its own travel instead: 70 px along the axis doubles,
                    // 35 px back halves, and the factor never drops below 0.01.
                    if (!uvXfModal && uvXfAxis >= 0) { var d = mp - uvXfMouse0; s = MathF.Max(0.01f, 1 + (uvXfAxis == 0 ? d.X : d.Y) / 70f); }
                    // Rounds to tenths with 0.1 as the least, so 1.23 becomes 1.2.
                    if (io.KeyCtrl) s = MathF.Max(0.1f, MathF.Round(s * 10) / 10);  // snaps the total factor, not the per-frame one
                    var v = uvXfAxis == 0 ? new Vector2(s, 1) : uvXfAxis == 1 ? new Vector2(1, s) : new Vector2(s);
                    xf = UvTools.Around(uvXfPivot, Matrix3x2.CreateScale(v)); SetStatus($"UV scale {s * 100:0}%");
                }
                // Applied to the corners captured when the transform started.
                CornerTransform(m, uvXfCorners, xf);
                o.Touch(); Dirty = true;
                // The modal form ends on a left click or Enter; the drag form ends as soon as the
                // left button is up.
                bool confirm = uvXfModal ? (ImGui.IsMouseClicked(ImGuiMouseButton.Left) || ImGui.IsKeyPressed(ImGuiKey.Enter)) : !ImGui.IsMouseDown(ImGuiMouseButton.Left);
                bool cancel = ImGui.IsKeyPressed(ImGuiKey.Escape) || (uvXfModal && ImGui.IsMouseClicked(ImGuiMouseButton.Right));
                if (cancel)
                {
                    foreach (var (fi2, oldUv) in uvXfStart)
                        if (fi2 < m.Faces.Count) Array.Copy(oldUv, m.Faces[fi2].UV, Math.Min(oldUv.Length, m.Faces[fi2].UV.Length));
                    Undo.DropLast(); o.Touch(); SetStatus("UV transform cancelled");
                }
                // Clearing uvXfStart as well leaves nothing from this transform for a later one to
                // re-apply.
                if (confirm || cancel) { uvXfMode = -1; uvXfAxis = -1; uvXfStart = null; handled = true; }
                else handled = true;   // the modal keeps the mouse until it is confirmed or cancelled
            }
        }

        // Mode switches and select-all.
        if (keys && uvXfMode < 0)
        {
            for (int k = 0; k < 4; k++)
                if (ImGui.IsKeyPressed(ImGuiKey._1 + k, false)) SetUvMode(k, m, sel);
            if (ImGui.IsKeyPressed(ImGuiKey.A, false))
            {
                // Alt+A clears both selections; plain A selects every corner in vertex and edge
                // modes, every face in face and island modes.
                if (io.KeyAlt) { sel.Clear(); uvCorn.Clear(); }
                else if (uvMode < 2) foreach (long k in AllCorners(m)) uvCorn.Add(k);
                else for (int i = 0; i < m.Faces.Count; i++) sel.Add(i);
            }
            // When nothing is hot, L hit-tests at the pointer first, so the island pick below
            // works even without a highlight.
            if (ImGui.IsKeyPressed(ImGuiKey.L, false) && uvHot.Item2 < 0) uvHot = UvHit(m, io.MousePos, UvToScreen);
            if (ImGui.IsKeyPressed(ImGuiKey.L, false) && uvHot.Item2 >= 0)
            {
                // Takes the island containing the hot face; Shift removes its corners or faces,
                // otherwise they are added.
                var isl = UvIslands(m).First(IL => IL.Contains(uvHot.fi));
                if (uvMode < 2)
                    foreach (int fi in isl) for (int k = 0; k < m.Faces[fi].V.Length; k++)
                        if (io.KeyShift) uvCorn.Remove(CK(fi, k)); else uvCorn.Add(CK(fi, k));
                else foreach (int fi in isl) { if (io.KeyShift) sel.Remove(fi); else sel.Add(fi); }
            }
        }

        // Click / drag on the canvas.
        if (!handled && hovered && ImGui.IsMouseClicked(ImGuiMouseButton.Left))
        {
            var hit = UvHit(m, io.MousePos, UvToScreen);
            // The last position feeds the per-frame drag deltas; the start is the box-select
            // anchor.
            uvLastMouse = io.MousePos; uvDragStart = io.MousePos;
            bool shift = io.KeyShift, ctrl = io.KeyCtrl;
            if (hit.face >= 0)
            {
                var (cidx, fids) = PickOf(m, hit);
                // A drag only keeps the selection when the thing it picked was already selected. Dragging on an
                // unselected corner selects it instead, the way the 3D viewport's Move does, so the Move gizmo
                // always has something to move.
                bool already = uvMode < 2 ? cidx.All(uvCorn.Contains) : fids.All(sel.Contains);
                if (!shift && !ctrl && already)
                {
                    // The undo entry is recorded before anything moves, and the corners to move
                    // are gathered once for the whole drag.
                    uvDragging = true; Undo.Record("UV move", Scene, false);
                    uvDragCorners = SelCorners(m, sel);
                }
                else
                {
                    if (!shift && !ctrl) { sel.Clear(); uvCorn.Clear(); }
                    // A plain click adds, Ctrl removes, and Shift adds unless the pick was already
                    // fully selected, in which case it removes.
                    bool on = !ctrl && !(shift && already);
                    if (uvMode < 2) foreach (long k in cidx) { if (on) uvCorn.Add(k); else uvCorn.Remove(k); }
                    else foreach (int fi in fids) { if (on) sel.Add(fi); else sel.Remove(fi); }
                    // Only a plain click goes on into a drag of what it just selected; Shift and
                    // Ctrl clicks just edit the selection.
                    uvDragging = !shift && !ctrl;
                    if (uvDragging) { Undo.Record("UV move", Scene, false); uvDragCorners = SelCorners(m, sel); }
                }
            }
            else uvBoxing = true; // empty canvas: box-select
        }
        if (uvDragging)
        {
            if (ImGui.IsMouseDown(ImGuiMouseButton.Left))
            {
                // Screen pixels to UV units at the current zoom.
                var duv = (io.MousePos - uvLastMouse)/ uvZoom;
                if (io.KeyCtrl) duv = Vector2.Zero;   // Ctrl holds the selection still
                if (duv != Vector2.Zero && uvDragCorners != null)
                {
                    CornerTransform(m, uvDragCorners, Matrix3x2.CreateTranslation(duv));
                    o.Touch(); Dirty = true;
                }
                uvLastMouse = io.MousePos;
            }
            else { uvDragging = false; uvDragCorners = null; }
        }
        if (uvBoxing)
        {
            dl.AddRectFilled(Vector2.Min(uvDragStart, io.MousePos), Vector2.Max(uvDragStart, io.MousePos), 0x18FFFFFF);
            dl.AddRect(Vector2.Min(uvDragStart, io.MousePos), Vector2.Max(uvDragStart, io.MousePos), 0xFFFFFFFF);
            if (!ImGui.IsMouseDown(ImGuiMouseButton.Left))
            {
                uvBoxing = false;
                var a = Screen2Uv(Vector2.Min(uvDragStart, io.MousePos)); var b = Screen2Uv(Vector2.Max(uvDragStart, io.MousePos));
                bool In(Vector2 p) => p.X >= a.X && p.X <= b.X && p.Y >= a.Y && p.Y <= b.Y;
                // A plain release clears the selection first, so a bare click on empty canvas
                // deselects everything.
                if (!io.KeyShift && !io.KeyCtrl) { sel.Clear(); uvCorn.Clear(); }
                // The UV diagonal times the zoom gives the box size back in pixels; 3 pixels or
                // less adds nothing.
                if ((b - a).Length() * uvZoom > 3) // a bare click never picks a whole box's worth
                {
                    for (int i = 0; i < m.Faces.Count; i++)
                    {
                        var f = m.Faces[i]; int n = f.V.Length;
                        if (uvMode == 0)
                        {
                            for (int k = 0; k < n; k++) if (In(f.UV[k])) { if (io.KeyCtrl) uvCorn.Remove(CK(i, k)); else uvCorn.Add(CK(i, k)); }
                        }
                        else if (uvMode == 1)
                        {
                            // An edge is taken when both its ends are inside the box, and then
                            // both corner keys are added or, with Ctrl, removed.
                            for (int k = 0; k < n; k++) if (In(f.UV[k]) && In(f.UV[(k + 1) % n]))
                                { foreach (long c2 in new[] { CK(i, k), CK(i, (k + 1) % n) }) { if (io.KeyCtrl) uvCorn.Remove(c2); else uvCorn.Add(c2); } }
                        }
                        else
                        {
                            // Face and island modes test the face's centroid, the average of its
                            // UV corners.
                            var cc = Vector2.Zero; foreach (var u in f.UV) cc += u; cc /= n;
                            if (In(cc)) { if (io.KeyCtrl) sel.Remove(i); else sel.Add(i); }
                        }
                    }
                }
                if (uvMode == 3)
                { var isl = new HashSet<int>(); foreach (var c in UvIslands(m)) if (c.Any(sel.Contains)) foreach (var f in c) isl.Add(f); if (!io.KeyCtrl) sel.UnionWith(isl); }
            }
        }

        dl.PopClipRect();
        var uvP = Screen2Uv(io.MousePos); // UV under the mouse
        // Hovered, it shows the UV under the pointer and the key help; otherwise the count for the
        // current mode.
        dl.AddText(c0 + new Vector2(8, csz.Y - NodeRow), 0xFFB0B0B0,
            hovered ? $"u {uvP.X:0.000}  v {uvP.Y:0.000}    1-4 vertex/edge/face/island, click the highlight (Shift add, Ctrl remove), L island, A all, F frame, G / R / S, wheel zoom, right / middle pan"
            : uvMode < 2 ? $"{uvCorn.Count} UV corner(s) selected" : $"{sel.Count} face(s) selected");
        ImGui.End();

        // Projects pt onto the segment with the parameter clamped to 0..1: from (0,0) to (70,0),
        // the point (30,5) projects to (30,0) at distance 5.
        static float DistSeg(Vector2 s0, Vector2 s1, Vector2 pt)
        {
            var seg = s1 - s0;
            float along = Math.Clamp(Vector2.Dot(pt - s0, seg) / seg.LengthSquared(), 0f, 1f);
            return Vector2.Distance(pt, s0 + seg * along);
        }
    }
}
