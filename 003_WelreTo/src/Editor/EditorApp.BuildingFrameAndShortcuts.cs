/*
 * Places an analysed building in the scene and lets the user pick doors and windows on its facade.
 * It builds export patches for the game's map files. It also routes keyboard shortcuts through the
 * chosen keymap. The building helper reads the analysis in iaBld and moves between its world space
 * and the scene's space through IaWorldToScene and IaSceneToWorld. It turns mouse rays into new
 * openings and draws the footprint and openings over every visible viewport. The export code
 * produces (file name, bytes, description) tuples: occluder ymaps are only re-cut where their
 * cached bounds overlap the cut region. HandleShortcuts checks capture, typing, play, modal and
 * transform states first, then tries the global bindings, then passes the keys to one
 * keymap-specific handler.
 */
using System.Numerics;
using ImGuiNET;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using WelreTo.Core.Gta.Map;
using WelreTo.Core.Mesh;
using WelreTo.Core.Scenes;
using WelreTo.UI;

namespace WelreTo.Editor;

public sealed partial class EditorApp : IDisposable, WelreTo.Core.Addons.IAddonHost
{
    // -- interior helper: building frame, facade picking, overlay ------------

    private void ApplyBuildingFrame()
    {
        // Does nothing without an analysis, and never runs in map mode, so map editing keeps its
        // own origin and heading.
        if (iaBld?.An == null || MapMode) return;
        var an = iaBld.An;
        // Creates the GTA settings on demand so the origin and heading below always have somewhere
        // to be stored.
        Scene.Gta ??= new GtaProjectSettings();
        Scene.GtaOrigin = an.Corner;
        // The analysis angle is in radians and the heading is kept in degrees, so an angle of π/2
        // becomes 90.
        Scene.Gta.Heading = an.Angle * 180f / MathF.PI;
        var obj = Scene.Find(iaBld.ObjectId);
        if (obj != null)
        {
            // With System.Numerics row vectors this applies left to right: it subtracts the
            // building corner first, then undoes the building's rotation, so the corner lands on
            // the scene origin with the building's axes along the scene axes.
            var toLocal = Matrix4x4.CreateTranslation(-Scene.GtaOrigin) * Matrix4x4.CreateRotationZ(-an.Angle);
            // Splits the building's world matrix, as seen from the corner frame, into the scale,
            // rotation and position stored on the scene object.
            Matrix4x4.Decompose(iaBld.World * toLocal, out var scale, out var rot, out var pos);
            obj.Position = pos;
            obj.Rotation = rot;
            obj.Scale = scale;
            obj.Touch();
        }
    }

    private void FrameBuilding()
    {
        if (iaBld?.An == null) return;
        var vp = Viewports[ActiveViewport];
        // Takes the middle of the footprint rectangle at height 1 in building-local coordinates
        // and maps it to world and then scene space; RectMin (0,0) and RectMax (10,6) give local
        // (5,3,1).
        var centre = IaWorldToScene(iaBld.An.ToWorld(new Vector3((iaBld.An.RectMin + iaBld.An.RectMax) / 2f, 1f)));
        vp.Camera.Target = centre;
        // Distance is 1.6 times the size's length with a floor of 20, so a length of 10 gives 20
        // and a length of 30 gives 48.
        vp.Camera.Distance = MathF.Max(20f, iaBld.An.Size.Length() * 1.6f);
    }

    private bool FacadePickInput(Viewport hv, bool uiMouse)
    {
        // Returning false leaves the input to other handlers; every true return below means this
        // pick mode took the key or click.
        if (iaPick == 0 || iaBld?.An == null || hv == null) return false;
        // Escape leaves pick mode and counts as handled.
        if (ImGui.IsKeyPressed(ImGuiKey.Escape)) { iaPick = 0; return true; }
        if (uiMouse || !Input.Pressed(System.Windows.Forms.MouseButtons.Left)) return false;

        var local = hv.Local(Input.Mouse);
        var ray = hv.Camera.ScreenRay(local.X, local.Y, hv.W, hv.H);
        // The building triangles are in world space, so the camera ray is moved back out of scene
        // space; the direction comes from mapping two points and normalising the difference.
        var origin = IaSceneToWorld(ray.Origin);
        var dir = Vector3.Normalize(IaSceneToWorld(ray.Origin + ray.Direction) - origin);

        float best = float.MaxValue;
        // Tris is a flat list, three vertices per triangle; i + 2 < Count ignores a trailing
        // incomplete group, and the smallest hit distance wins.
        for (int i = 0; i + 2 < iaBld.Tris.Count; i += 3)
            if (RayTri(origin, dir, iaBld.Tris[i], iaBld.Tris[i + 1], iaBld.Tris[i + 2], out float t) && t < best)
                best = t;
        // A miss still returns true, so the click counts as handled while the status line explains
        // it.
        if (best == float.MaxValue) { SetStatus("Click on the building itself."); return true; }

        var hit = origin + dir * best;
        // The second argument is true only when iaPick is 1; a null result means the hit point is
        // not a usable facade spot.
        var opening = iaBld.An.OpeningAt(hit, iaPick == 1);
        if (opening == null) { SetStatus("That is not on a wall of the ground floor's facade."); return true; }

        iaBld.An.Openings.Add(opening);
        // A door becomes the entrance when there is none yet (index below zero) or when the
        // current entrance is a window; an existing door entrance is never replaced.
        if (opening.Door && (iaBld.Entrance < 0 || !iaBld.An.Openings[iaBld.Entrance].Door))
            SetEntrance(iaBld.An.Openings.Count - 1);
        SetStatus((opening.Door ? "Door" : "Window") + " added on the facade.");
        return true;
    }

    private void DrawBuildingOverlay()
    {
        // Drawn only while the interior panel is open.
        if (iaBld?.An == null || !interiorAiOpen) return;
        var an = iaBld.An;
        var dl = ImGui.GetBackgroundDrawList();
        for (int vi = 0; vi < Viewports.Length; vi++)
        {
            // When one view is maximised, only the active viewport gets the overlay.
            if (Maximized && vi != ActiveViewport) continue;
            var vp = Viewports[vi];
            var vpm = vp.Camera.ViewProj(vp.Aspect);

            // Projects a world point to screen pixels: world to scene, then clip space, then a
            // divide by W and a map from −1..1 to the viewport rectangle with Y flipped; points at
            // or behind the camera give null, so any line touching them is skipped.
            Vector2? P(Vector3 x)
            {
                var c = Vector4.Transform(new Vector4(IaWorldToScene(x), 1f), vpm);
                if (c.W <= 0.0001f) return null;
                return new Vector2(vp.X + (c.X / c.W * 0.5f + 0.5f) * vp.W, vp.Y + (0.5f - c.Y / c.W * 0.5f) * vp.H);
            }

            // Clipping keeps lines from spilling into neighbouring viewports; it is popped at the
            // end of each pass.
            dl.PushClipRect(new Vector2(vp.X, vp.Y), new Vector2(vp.X + vp.W, vp.Y + vp.H), true);

            // The footprint corners are taken 0.05 above local ground and converted to world
            // space.
            var rect = new[]
            {
                new Vector3(an.RectMin.X, an.RectMin.Y, 0.05f),
                new Vector3(an.RectMax.X, an.RectMin.Y, 0.05f),
                new Vector3(an.RectMax.X, an.RectMax.Y, 0.05f),
                new Vector3(an.RectMin.X, an.RectMax.Y, 0.05f),
            }.Select(p => an.ToWorld(p)).ToArray();
            // (e + 1) % 4 joins the last corner back to the first, closing the outline.
            for (int e = 0; e < 4; e++)
                if (P(rect[e]) is Vector2 p0 && P(rect[(e + 1) % 4]) is Vector2 p1)
                    dl.AddLine(p0, p1, 0xFF28A0FFu, 2.5f);

            for (int j = 0; j < an.Openings.Count; j++)
            {
                var op = an.Openings[j];
                bool entrance = j == iaBld.Entrance;
                // Colour priority: an opening that is not in use is grey whatever else it is, then
                // the entrance colour, then door versus window.
                uint col = !op.Use ? 0x80808080u : entrance ? 0xFF40E040u : op.Door ? 0xFFFFA040u : 0xFF70E0FFu;
                // (−Inward.Y, Inward.X) turns the inward direction 90° in the ground plane, so the
                // opening spans along the wall; Inward (1,0,0) with Width 2 gives half (0,1,0).
                var half = new Vector3(-op.Inward.Y, op.Inward.X, 0f) * op.Width / 2f;
                var bl = op.At - half;
                var br = op.At + half;
                var up = new Vector3(0f, 0f, op.Top - op.Sill);
                if (P(bl) is Vector2 s0 && P(br) is Vector2 s1 && P(br + up) is Vector2 s2 && P(bl + up) is Vector2 s3)
                {
                    // Line width is 4 for the hovered opening, 3 for the entrance and 2 for the
                    // rest.
                    dl.AddQuad(s0, s1, s2, s3, col, j == iaHover ? 4 : entrance ? 3 : 2);
                    if (entrance) dl.AddText((s0 + s2) / 2f - new Vector2(28f, 8f), col, "ENTRANCE");
                }
            }

            dl.PopClipRect();
        }
    }

    // -- interior helper: map patches for export ------------------------------

    private IEnumerable<(string, byte[], string)> OccluderPatches(float[] cut)
    {
        var gf = game;
        // With no game data loaded, the sequence is empty.
        if (gf == null) yield break;

        // Uses the live map index if there is one; otherwise it builds an export index once and
        // keeps it in occIndexForExport for later exports.
        var w = world ?? occIndexForExport ?? (occIndexForExport = MapWorldIndex.Build(gf, Path.Combine(MapCacheDir, "ymap_index.json"), null));
        var (mn, mx) = OccluderCut.Bounds(cut);

        // Only ymaps whose name contains "occl" in any case are considered, each name once.
        foreach (var name in w.Ymaps.Where(y => y.Name.Contains("occl", StringComparison.OrdinalIgnoreCase)).Select(y => y.Name).Distinct().ToList())
        {
            var info = w.Find(name);
            if (info == null) continue;

            // Bounds are worked out once per ymap name and cached; a file that fails to open is
            // cached as a zero box, so it is not retried.
            if (!occBoundsCache.TryGetValue(name, out var box))
            {
                MapDocument doc = null;
                try { doc = w.Open(info); } catch { }
                if (doc == null) { occBoundsCache[name] = (Vector3.Zero, Vector3.Zero); continue; }

                // A file with no boxes or models keeps lo at MaxValue and hi at MinValue, so the
                // overlap test below always skips it.
                var lo = new Vector3(float.MaxValue);
                var hi = new Vector3(float.MinValue);
                foreach (var ob in doc.OccluderBoxes)
                {
                    // Each box reaches 0.75 × Size out from its centre, 1.5 times its half-size,
                    // so its bounds err on the wide side.
                    var ext = ob.Size * 0.75f;
                    lo = Vector3.Min(lo, ob.Center - ext);
                    hi = Vector3.Max(hi, ob.Center + ext);
                }
                foreach (var om in doc.OccludeModels)
                    foreach (var v in om.Vertices)
                    {
                        lo = Vector3.Min(lo, v);
                        hi = Vector3.Max(hi, v);
                    }
                occBoundsCache[name] = box = (lo, hi);
            }

            // Separating-axis test on the two boxes: the ymap is skipped as soon as they are apart
            // on any one axis.
            if (box.Item2.X < mn.X || box.Item1.X > mx.X || box.Item2.Y < mn.Y || box.Item1.Y > mx.Y || box.Item2.Z < mn.Z || box.Item1.Z > mx.Z)
                continue;

            MapDocument map;
            // The document used for bounds is not kept, so the map is opened again to cut it.
            try { map = w.Open(info); } catch { continue; }

            var (boxes, tris) = OccluderCut.Apply(map, cut);
            // A map with nothing removed yields no patch.
            if (boxes + tris == 0) continue;
            yield return (info.Name + ".ymap", map.Save(null),
                $"{info.Name}.ymap: {boxes} occluder box(es) and {tris} occluder triangle(s) over the interior taken out (this copy replaces the game's).");
        }
    }

    private IEnumerable<(string, byte[], string)> BuildingPatches(GtaProjectSettings st)
    {
        // The occluder cut needs at least 10 values and the entrance and window cuts at least 7;
        // shorter or null arrays are ignored.
        if (st.OccluderCut is { Length: >= 10 })
            foreach (var p in OccluderPatches(st.OccluderCut))
                yield return p;

        // Entrance patches are produced when either the entrance or the window cut has enough
        // values.
        if (st.EntranceCut is not { Length: >= 7 } && st.WindowCut is not { Length: >= 7 }) yield break;
        foreach (var p in EntrancePatches(st))
            yield return p;
    }

    private IEnumerable<(string, byte[], string)> EntrancePatches(GtaProjectSettings st)
        => game != null ? EntranceCut.Patches(game, st) : Enumerable.Empty<(string, byte[], string)>();

    private void OpenPopup(string id)
    {
        pendingPopup = id;
        // Only the "context" popup is counted, in contextMenuOpens.
        if (id == "context") contextMenuOpens++;
    }

    // shortcut label for the current keymap
    private string K(string blender, string industry, string max = null) => Settings.Keymap switch
    {
        Keymap.Blender => blender,
        Keymap.Max => max ?? industry,
        _ => industry,
    };

    private bool BlenderKeymap => Settings.Keymap == Keymap.Blender;
    private bool MaxKeymap => Settings.Keymap == Keymap.Max;

    // -- global settings / keymap switch / mode + theme switch --------------
    public void SetKeymap(Keymap k)
    {
        // The choice is saved at once and the tool goes back to Select.
        Settings.Keymap = k; Settings.KeymapChosen = true; Settings.Save();
        Tool = Tool.Select;
        SetStatus(k == Keymap.Blender ? "Keymap: Standard (MMB orbit, Shift+MMB pan, Ctrl+MMB zoom, G R S, Tab, Shift+A)"
                : k == Keymap.Max ? "Keymap: Classic (Alt+MMB orbit, MMB pan, Q W E R, 1-5 sub-objects, right-click quad menu)"
                : "Keymap: Industry Compatible (Alt+LMB orbit, Alt+MMB pan, Alt+RMB zoom, Q W E R, 1 2 3 / 4)");
    }

    // SolrotixLook: black + orange + green, soft animations. Same keys.
    public void SetSolrotixLook(bool on)
    {
        Settings.SolrotixLook = on;
        Settings.Save();
        // The theme is rebuilt from the current mode plus the look flag, so switching the look
        // keeps the mode.
        Theme.Apply(Settings.Mode, on);
        SetStatus(on ? "Solrotix look on: black, orange and green, soft animations." : "Solrotix look off.");
    }

    public void SetMode(UiMode mode)
    {
        Settings.Mode = mode; Settings.ModeChosen = true; Settings.Save();
        Theme.Apply(mode, Settings.SolrotixLook);
        // Standard look = one big viewport; Classic = 4 views.
        Maximized = mode == UiMode.Blender;
        SetStatus(mode == UiMode.Blender ? "Standard look: one big view."
                                         : "Classic look: classic colours and 4 views. Your keys stay the same.");
    }

    // -- global shortcuts (scene/session) ------------------------------------
    private void HandleShortcuts()
    {
        // Repeat is off, so a held key fires once.
        bool P(ImGuiKey k) => ImGui.IsKeyPressed(k, false);
        var io = ImGui.GetIO();

        // Each earlier check returns before any shortcut runs: key capture, text fields, play mode
        // and fly keys all take priority.
        if (keyCapture != null) { KeyCaptureFrame(); return; }                 // changing a shortcut
        if (io.WantTextInput) return;                                          // typing in a field
        if (PlayOn) return;
        if (FlyKeysActive) return;

        if (ModalActive) { ModalKeys(); return; }
        // During an interactive transform, only Escape is acted on.
        if (transforming) { if (ImGui.IsKeyPressed(ImGuiKey.Escape, false)) CancelTransform(); return; }

        bool ctrl = io.KeyCtrl, shift = io.KeyShift, alt = io.KeyAlt;

        // Over the UV canvas, keys without Ctrl are left to it.
        if ((uvHover || UvCanvasUnderMouse) && !ctrl) return;

        // Custom bindings, then paint keys, then animation keys are tried before the built-ins;
        // each returns true when it took the key.
        if (CustomKeyPressed(ctrl, shift, alt)) return;
        if (PaintKeys(ctrl)) return;
        if (!SculptMode && !paintMode && AnimKeys(ctrl, io.KeyShift, io.KeyAlt)) return;

        if (!ctrl && !shift && !alt)
        {
            // Blender's search (F3): in Standard look F3 finds and RUNS a command.
            if (BlenderKeymap ? P(ImGuiKey.F3) : P(ImGuiKey.X) || (Settings.Keymap == Keymap.Industry && P(ImGuiKey.Space)))
            { OpenSearch(); return; }
        }

        if (ctrl && P(ImGuiKey.Comma)) { prefsOpen = true; return; }
        bool edit = Level != SubObject.Object && Current != null;

        // Ctrl+Z undoes; Ctrl+Shift+Z redoes, except in the Max keymap, where it frames all.
        if (ctrl && P(ImGuiKey.Z)) { if (shift) { if (MaxKeymap) FrameAll(); else DoRedo(); } else DoUndo(); return; }   // Classic: Ctrl+Shift+Z frames all
        if (ctrl && P(ImGuiKey.Y)) { DoRedo(); return; }
        if (ctrl && !alt && !shift && P(ImGuiKey.C) && Level == SubObject.Object) { CopySelection(); return; }           // copy objects
        if (ctrl && !alt && !shift && P(ImGuiKey.X) && Level == SubObject.Object && !MaxKeymap) { CutSelection(); return; }
        if (ctrl && !alt && P(ImGuiKey.V))
        {
            // In the Max keymap, Ctrl+V with an empty clipboard is not taken here and falls
            // through to the keymap handler.
            if (ClipboardCount > 0 || !MaxKeymap) { PasteClipboard(shift); return; }
        }
        // In map mode, Ctrl+S calls Save(false); Ctrl+Shift+S saves the selected map document, or
        // calls Save(true) when there is none; outside map mode Shift picks Save(true).
        if (ctrl && P(ImGuiKey.S)) { if (MapMode && !shift) Save(false); else if (MapMode) { var smdoc = SelectedMapDoc(); if (smdoc != null) SaveMapDoc(smdoc, true); else Save(shift); } else Save(shift); return; }
        // Checked before plain Ctrl+O, so Ctrl+Shift+O imports instead of opening.
        if (ctrl && shift && P(ImGuiKey.O)) { ImportDialog(); return; }
        if (ctrl && P(ImGuiKey.O)) { OpenDialog(); return; }
        if (ctrl && P(ImGuiKey.N) && !shift) { NewScene(); return; }

        if (P(ImGuiKey.F10)) { HubOpen = !HubOpen; return; }

        // Exactly one keymap handler runs, Industry being the fallback.
        if (MaxKeymap) { MaxKeys(ctrl, shift, alt, edit); return; }
        if (BlenderKeymap) { BlenderKeys(ctrl, shift, alt, edit); return; }
        IndustryKeys(ctrl, shift, alt, edit);
    }

    // Standard keymap: modal G/R/S, numpad views, number keys for sub-objects,
    // A/Alt+A select all, H hide, E extrude, I inset, Tab object/edit, M merge,
    // Ctrl+B bevel.
    private void BlenderKeys(bool ctrl, bool shift, bool alt, bool edit)
    {
        bool P(ImGuiKey k) => ImGui.IsKeyPressed(k, false);
        // bare means no modifier is held, which many bindings need to avoid clashing with their
        // Ctrl, Shift or Alt forms.
        bool bare = !ctrl && !shift && !alt;
        var bv = Viewports[ActiveViewport];

        if (P(ImGuiKey.F9) && bare) { adjustOpen = !adjustOpen; return; }
        if (P(ImGuiKey.F2) && bare && Current != null) { renameId = Current.Id; renameBuf = Current.Name; renameFocus = true; return; } // F2 rename
        if (ctrl && alt && P(ImGuiKey.Q)) { Maximized = !Maximized; return; }
        // Ctrl+Space hides both side panels if either is showing, and shows both only when both
        // are hidden.
        if (ctrl && P(ImGuiKey.Space)) { bool b = !ShowPanel && !ShowExplorer; ShowPanel = ShowExplorer = b; return; }
        if (P(ImGuiKey.Tab) && bare) { ToggleEditMode(); return; }
        if (P(ImGuiKey.N) && bare) { ShowPanel = !ShowPanel; return; }
        if (P(ImGuiKey.T) && bare) { ShowExplorer = !ShowExplorer; return; }
        if (NumpadViews(ctrl)) return;                                                  // shared: numpad region
        if (P(ImGuiKey.Home) && !shift) { FrameAll(); return; }
        if (P(ImGuiKey.KeypadDecimal)) { FrameSelection(); return; }
        // Shift+C puts the 3D cursor back at the origin and frames everything.
        if (shift && !ctrl && P(ImGuiKey.C)) { Cursor3D = Vector3.Zero; FrameAll(); return; }
        if (P(ImGuiKey.GraveAccent) && bare) { OpenPopup("view"); return; }
        if (P(ImGuiKey.V) && bare) { OpenPopup("quickio"); return; }

        if (P(ImGuiKey.KeypadDivide) || P(ImGuiKey.Slash))
        { if (!ctrl && !shift) { IsolateSelection(false); return; } }
        if (shift && !ctrl && P(ImGuiKey.Tab)) { Snap = !Snap; SetStatus(Snap ? $"Snapping on ({GridStep} m, {AngleSnap}°)" : "Snapping off"); return; }
        if (shift && !ctrl && P(ImGuiKey.S)) { OpenPopup("snap"); return; }
        if (P(ImGuiKey.Z) && bare) { OpenPopup("shading"); return; }
        if (P(ImGuiKey.Z) && alt && !ctrl && !shift) { SelectVisibleOnly = !SelectVisibleOnly; SetStatus(SelectVisibleOnly ? "Visible only: edit-mode selection takes only what you can see" : "Selection goes through the mesh (hidden vertices / faces too)"); return; } // Blender: Alt+Z toggles xray selection
        if (P(ImGuiKey.Z) && shift && !ctrl && !alt) { bv.WireframeOnly = !bv.WireframeOnly; return; }
        if (P(ImGuiKey.W) && alt && !ctrl && !shift) { bv.WireframeOnly = !bv.WireframeOnly; SetStatus(bv.WireframeOnly ? "Wireframe" : "Shaded"); return; }

        // A selects all; Alt+A clears the selection.
        if (P(ImGuiKey.A) && !ctrl && !shift) { if (alt) SelectNone(); else SelectAll(); return; }
        if (ctrl && !shift && P(ImGuiKey.I)) { SelectInvert(); return; }
        if (ctrl && !shift && P(ImGuiKey.KeypadAdd)) { Grow(); return; }
        if (ctrl && !shift && !alt && edit && P(ImGuiKey.UpArrow)) { Grow(); return; }
        if (ctrl && !shift && !alt && edit && P(ImGuiKey.DownArrow)) { Shrink(); return; }
        if (ctrl && !shift && P(ImGuiKey.KeypadSubtract)) { Shrink(); return; }

        // Plain G, R and S start modal move, rotate and scale; with Alt they clear location,
        // rotation or scale (0, 1, 2) in object mode only, and in edit mode Alt still takes the
        // key but does nothing.
        if (!ctrl && !shift && P(ImGuiKey.G)) { if (alt) { if (!edit) ClearTransform(0); } else BeginModal(ModalKind.Translate); return; }
        if (!ctrl && !shift && P(ImGuiKey.R)) { if (alt) { if (!edit) ClearTransform(1); } else BeginModal(ModalKind.Rotate); return; }
        if (!ctrl && !shift && P(ImGuiKey.S)) { if (alt) { if (!edit) ClearTransform(2); } else BeginModal(ModalKind.Scale); return; }

        // H hides the selection, Shift+H hides the rest, Alt+H shows everything.
        if (P(ImGuiKey.H) && !ctrl)
        { if (alt) UnhideAll(); else if (shift) HideUnselected(); else HideSelection(); return; }

        // object mode only: Add / duplicate / delete (edit mode deletes geometry and duplicates with Shift+D)
        if (!edit)
        {
            if (shift && !ctrl && !alt && P(ImGuiKey.A)) { OpenPopup("add"); return; }
            if (ctrl && !shift && P(ImGuiKey.A)) { OpenPopup("apply"); return; } // Blender: Apply menu
            if (shift && !alt && !ctrl && P(ImGuiKey.D)) { DuplicateAndGrab(false); return; }
            if (alt && !shift && !ctrl && P(ImGuiKey.D)) { DuplicateAndGrab(true); return; }   // linked duplicate
            if (P(ImGuiKey.X) && !ctrl && !alt) { DeleteSelection(); return; }
            if (P(ImGuiKey.Delete) && !ctrl) { DeleteSelection(); return; } // Blender: plain X and Delete both delete
            if (ctrl && !shift && P(ImGuiKey.J)) { JoinSelected(); return; }                   // combine objects
            // Object mode stops here, so the edit-mode bindings below never act on whole objects.
            return;
        }

        // edit mode
        if (bare && P(ImGuiKey._1)) { SetLevelDirect(SubObject.Vertex); return; }
        if (bare && P(ImGuiKey._2)) { SetLevelDirect(SubObject.Edge); return; }
        if (bare && P(ImGuiKey._3)) { SetLevelDirect(SubObject.Face); return; }
        if (bare && P(ImGuiKey._4)) { SetLevelDirect(SubObject.Element); return; }
        // Extrude and inset start interactive operations, just as G, R and S do.
        if (bare && P(ImGuiKey.E)) { BeginModal(ModalKind.Extrude); return; }
        if (bare && P(ImGuiKey.I)) { BeginModal(ModalKind.Inset); return; }
        if (bare && P(ImGuiKey.F)) { MakeFace(); return; }
        if (bare && P(ImGuiKey.L)) { SelectLinkedUnderMouse(); return; }      // Blender: L selects what is under the cursor
        if (bare && P(ImGuiKey.M)) { OpenPopup("merge"); return; }
        if (bare && P(ImGuiKey.P)) { DetachFaces(false); return; }
        if (bare && P(ImGuiKey.U)) { OpenPopup("uv"); return; }
        // Bare X or Delete runs MaxDelete; the Ctrl variant further down runs MaxRemove instead.
        if (bare && (P(ImGuiKey.X) || P(ImGuiKey.Delete))) { MaxDelete(); return; }
        if (shift && !ctrl && !alt && P(ImGuiKey.A)) { OpenPopup("add"); return; }
        if (shift && !ctrl && !alt && P(ImGuiKey.D)) { DuplicateAndGrab(false); return; }
        if (ctrl && !shift && (P(ImGuiKey.X) || P(ImGuiKey.Delete))) { MaxRemove(); return; }
        if (ctrl && !shift && !alt && P(ImGuiKey.B)) { BeginModal(ModalKind.Chamfer); return; }
        if (bare && P(ImGuiKey.K)) { BeginModal(ModalKind.Knife); return; }
        if (ctrl && !shift && P(ImGuiKey.R)) { BeginModal(ModalKind.LoopCut); return; }
        if (ctrl && !shift && P(ImGuiKey.L)) { SelectLinked(); return; }      // select linked
        if (alt && !ctrl && P(ImGuiKey.N)) { OpenPopup("normals"); return; }
        // Shift+N recalculates normals and Ctrl+Shift+N passes true; Alt+N is matched first and
        // opens the normals menu.
        if (shift && !alt && P(ImGuiKey.N)) { RecalcNormals(ctrl); return; }
    }
}
