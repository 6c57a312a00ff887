/*
 * Draws an on-screen overlay while a recording is running, and defines scripted demo sequences
 * that play as iterators. TutorialOverlay reads fields that the sequences set: tutCaption, tutSub,
 * tutStep/tutSteps, tutHeld, tutClick and tutHideCursor. From them it paints a caption box, badges
 * for held keys, a click ripple and a hand-drawn pointer over the active viewport. Tutorials hands
 * each sequence, with its label, to a caller-supplied callback. Sequences such as TutSnaps and
 * TutNavigation build a scene, change those fields, post synthetic mouse and key messages, and
 * yield control between steps. Whatever the overlay draws between two yields reflects the state
 * set just before them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Windows.Forms;
using ImGuiNET;
using WelreTo.Core.Scenes;
using WelreTo.Rendering;
using WelreTo.UI;

namespace WelreTo.Editor;

public sealed partial class EditorApp : IDisposable, WelreTo.Core.Addons.IAddonHost
{
    /// <summary>
    /// Paints on ImGui's foreground draw list, so it sits above every window. Every position comes
    /// from the active viewport's rectangle, so the overlay follows whichever view is active rather
    /// than the whole window.
    /// </summary>
    private void TutorialOverlay()
    {
    // Wrap width 0 means no wrapping, so each string is measured as one line at the requested
    // size.
    Vector2 Measure(ImFontPtr s, float size, string text) => s.CalcTextSizeA(size, float.MaxValue, 0f, text);
        if (recordDir == null) return;                      // only drawn while recording
        var fg = ImGui.GetForegroundDrawList();
        var vp = Viewports[ActiveViewport];                 // the viewport you act on
        var small = ImGui.GetFont();
        float fontSize = ImGui.GetFontSize();
        if (!string.IsNullOrEmpty(tutCaption))
        {
            // The dedicated caption fonts use fixed sizes of 40 and 27. Without them the current
            // font is scaled instead, e.g. fontSize 16 gives 38.4 and 27.2.
            var bigF = Ui.HasCaptionFont ? Ui.CaptionFont : small;
            var subF = Ui.HasCaptionFont ? Ui.CaptionSubFont : small;
            float bigSz = Ui.HasCaptionFont ? 40f : fontSize * 2.4f;
            float subSz = Ui.HasCaptionFont ? 27f : fontSize * 1.7f;
            var big = Measure(bigF, bigSz, tutCaption);
            // An empty subtitle measures as zero. The later sub.Y > 0 checks use that to drop the
            // second line and its 8-pixel gap.
            var sub = string.IsNullOrEmpty(tutSub) ? Vector2.Zero : Measure(subF, subSz, tutSub);
            // Width is the wider line plus 64 of padding, capped at the viewport width minus 40.
            // With lines of 500 and 300 in a 1200-wide view that gives 564; in a 400-wide view it
            // gives 360.
            float w = MathF.Min(MathF.Max(big.X, sub.X) + 64, vp.W - 40);
            float h = big.Y + (sub.Y > 0 ? sub.Y + 8 : 0) + 34;
            // Centred horizontally, with the box's bottom edge 30 pixels above the viewport's
            // bottom.
            var a = new Vector2(vp.X + (vp.W - w) / 2, vp.Y + vp.H - h - 30);
            fg.AddRectFilled(a, a + new Vector2(w, h), 0xEC121418, 12);
            // An 8-pixel strip in Theme.Gold on top of the panel's left edge, rounded only on its
            // left corners to follow the panel outline.
            fg.AddRectFilled(a, a + new Vector2(8, h), ImGui.ColorConvertFloat4ToU32(Theme.Gold), 12, ImDrawFlags.RoundCornersLeft);
            fg.AddText(bigF, bigSz, a + new Vector2(30, 14), 0xFFFFFFFF, tutCaption);
            // The subtitle starts one caption height plus NodeRow below the box top. The ! is
            // sound here because sub.Y > 0 only happens when tutSub was non-empty.
            if (sub.Y > 0) fg.AddText(subF, subSz, a + new Vector2(30, NodeRow + big.Y), 0xFFC8C8C8, tutSub!);
            // The step counter sits 54 pixels in from the right edge and appears only once a step
            // total has been set.
            if (tutSteps > 0) fg.AddText(small, fontSize * 1.2f, a + new Vector2(w - 54, 8), 0xFF909090, $"{tutStep}/{tutSteps}");
        }
        // Keys that are held down right now: a row of badges.
        if (tutHeld.Count > 0)
        {
            // Badges start NodeRow in from the viewport's left and 82 pixels above its bottom,
            // then run left to right.
            var pos = new Vector2(vp.X + NodeRow, vp.Y + vp.H - 82);
            foreach (var k in tutHeld)
            {
                var kf = Ui.HasCaptionFont ? Ui.CaptionSubFont : small;
                float kz = Ui.HasCaptionFont ? 27f : fontSize * 1.7f;
                // Badge size is the text size plus 15 pixels each side and 8 above and below,
                // matching the text offset used when drawing.
                var ks = kf.CalcTextSizeA(kz, float.MaxValue, 0f, k) + new Vector2(30, 16);
                fg.AddRectFilled(pos, pos + ks, 0xF0303030, 8);
                fg.AddRect(pos, pos + ks, 0xFFE0E0E0, 8, ImDrawFlags.None, 2);
                fg.AddText(kf, kz, pos + new Vector2(15, 8), 0xFFFFFFFF, k);
                // The next badge starts 10 pixels after this one; there is no wrap to a second
                // row.
                pos.X += ks.X + 10;
            }
        }
        if (tutHideCursor) return;                          // while rendering per view the OS hides it
        var mp = Input.Mouse;
        // tutClick is a countdown that SnapDrag sets to 0.35 on press and release. Each drawn
        // frame takes 1/30 off, so the ripple lasts about 11 frames. Because this code runs after
        // the hide-cursor return, the countdown pauses while tutHideCursor is set.
        if (tutClick > 0)
        {
            // The radius grows as the countdown falls. At 0.35 it is 12; five frames later, at
            // about 0.183, it is 12 + 0.167*90 = 27. Alpha falls in step with tutClick/0.35.
            float r = 12 + (0.35f - tutClick) * 90;
            fg.AddCircle(mp, r, ImGui.ColorConvertFloat4ToU32(new Vector4(1f, 0.85f, 0.3f, tutClick / 0.35f)), 32, 4);
            // The decrement counts drawn frames, not elapsed time.
            tutClick -= 1f / 30f;
        }
        // The mouse pointer, drawn by hand where the app's real one is.
        bool pressed = Input.Down(MouseButtons.Left) || Input.Down(MouseButtons.Right);
        // An arrow shape with its tip at the mouse position: one point 30 pixels straight down,
        // one 21 right and 22 down.
        var p0 = mp; var p1 = mp + new Vector2(0, 30); var p2 = mp + new Vector2(21, 22);
        // The fill changes colour while either button is held, so presses show even without the
        // ripple.
        fg.AddTriangleFilled(p0, p1, p2, pressed ? 0xFF40D0FF : 0xFFFFFFFF);
        fg.AddTriangle(p0, p1, p2, 0xFF000000, 2);
        // Only the right button gets a text label. The left button shows through the fill colour
        // and the ripple.
        if (Input.Down(MouseButtons.Right)) fg.AddText(small, fontSize, mp + new Vector2(18, NodeRow), 0xFF40D0FF, "right button");
    }
    /// <summary>
    /// Each call hands T a label and a method group that produces the sequence's steps; what T does
    /// with them happens in the caller. The numbers in the labels do not follow call order, and two
    /// labels carry the number 24, so the only ordering is the order of these calls.
    /// </summary>
    private void Tutorials(Action<string, Func<IEnumerable<object?>>> T)
    {
        T("TUTO 01 modeling: Shift copy, pull edges, bridge", FilmModeling);
        T("TUTO 02 snaps: corners, edges, faces", TutSnaps);
        T("TUTO 03 navigation: game camera, view cube", TutNavigation);
        T("TUTO 04 materials and UVs", TutMaterials);
        T("TUTO 05 MLO room builder", TutRoomBuilder);
        T("TUTO 06 GTA lights", TutLights);
        T("TUTO 07 MAP mode", TutMap);
        T("TUTO 08 best of all: 3ds Max, Blender, GTA tools", TutShowcase);
        T("TUTO 09 trailer", TutTrailer);
        T("TUTO 10 modeling on the map", TutMapBuild);
        T("TUTO 11 weapon forge", TutWeaponForge);
        T("TUTO 12 vehicle forge", TutVehicleForge);
        T("TUTO 24 ped forge", TutPedForge);
        T("TUTO 13 demo: sculpt and paint", TrailerFilm);
        T("TUTO 14 animation: keys, play, texture, camera, GTA .ycd", TutAnimation);
        T("TUTO 15 modifiers: every modifier on a cube", RunModifiers);
        T("TUTO 16 boolean: subtract (door + window in a wall), union, intersect, undo", FilmBoolean);
        // The GTA panel: category, one button per thing in it, the checks, the
        // properties, the export.
        T("TUTO 19 GTA panel: create by category, tools, checks, properties, export", TutGtaPanel);
        T("TUTO 18 edit mode tricks: vertex onto vertex, pipette, Alt+W", TutEditTricks);
        T("TUTO 17 wall opening: trace a door and a window on a wall, pull the sides, Enter, edit later", TutorialWallOpening);
        T("DENSE OPENING: door + window on a very dense wall (photos)", TutDenseOpening);
        T("BEVEL CONNECT: bevel sides with the wheel, connect segments, gothic arch, material editor of the selection (photos)", MeshToolsWalkthrough);
        T("PERF FULL: frame and action times on heavy scenes (490k-polygon mesh, 3000 objects)", PerfFull);
        T("PERF USER: frame and action times on the scene in LANDENOR_PERF_FILE", PerfUserTest);
        T("UPDATE E2E: check the feed, download, install over this copy and restart (LANDENOR_UPDATE_FEED only)", UpdateE2E);
        T("SPLATS: Gaussian splat scans (.ply / .spz) import upright, draw sorted, keep their look, save and reload", SplatTest);
        T("PHOTO: photo render of the office scene (path traced in the background, simple settings, picture shown)", PhotoTest);
        T("MCP HOUSE: Claude's MCP server builds a classic house interior with Python (rooms, doors, windows, lights, GTA check)", McpHouseTest);
    T("TUTO 20 terrain painting: a game parking lot with 4 textures", TerrainPaintFilm);
        T("TUTO 21 Solrotix Paint patterns, blend modes and filters (ArmorPaint)", TutPaintPatterns);
        T("TUTO 22 Solrotix Paint picked-parts mask and drips brush", TutPaintPartsDrips);
        T("TUTO 23 Solrotix Paint node material", DemoPaintNodes);
        T("TUTO 24 Solrotix Paint 1.6: the 80 alphas, scatter", FilmPaintAlphas);
        T("TUTO 25 Solrotix Paint 1.6: relief tab", FilmPaintRelief);
        T("TUTO 26 Solrotix Paint 1.6: radial symmetry and eyedropper", FilmPaintRadialPick);
        T("TERRAIN SCOUT: game parking lots that use the 4-layer terrain shader", TerrainScout);
        T("TERRAIN 4 LAYERS: terrain material, PAINT TERRAIN LAYERS, paint texture 3 with the real mouse", TerrainLayerTest);
        T("PYTHON: embedded Python like bpy (import poly, objects, mesh tools, materials, lights, errors, undo, API, add-ons, editor window)", PythonScriptingTest);
        T("SCRIPT: C# scripting like bpy (create, mesh tools, materials, lights, private members, errors, undo, API)", ScriptTest);
        T("UPDATE: version compare, the green Update button and its window", UpdateUiTest);
        T("EYE REAL: Ctrl+click rows of game meshes, click an eye twice, slide the eyes (real mouse, Drawables)", EyeRealTest);
        T("MIDDLE HEAVY: Move tool, middle drag on empty space / other mesh / selected edge, heavy scene", MiddleDragHeavy);
        T("MIDDLE MLO: Ava's MRPD ydr files, Industry keys, Move tool, middle drag in the view (only on her PC)", MloLoad);
        T("EYE: the outliner eye on the selected row of a Drawable hides it (object and edit mode), the whole selection, slide down the eyes", EyeRowTest);
        T("NEW TOOLS: selection undo, typed rotation, middle scale / move, flipped piece click, UV gizmo", NewToolsTest);
        T("SHIFT DRAG DRAW: Shift + drag a face, the original stays drawn", ShiftDragDraw);
        T("UI CHAOS: hundreds of random clicks, drags, keys and commands in the real window (no error, meshes valid, undo exact)", RunChaos);
        T("VERTEX SNAP: in vertex mode, grab a selected vertex and drop it on another (square shown)", TutVertexSnap);
        T("GIMS HUB: Solrotix GTA panel in the GIMS layout (photos)", TutGimsHub);
        T("UI OPEN THEME: open window with bookmarks, toolbar fits, look in preferences (photos)", TutOpenTheme);
        T("SHAPES CLEANUP: arch door, round window, segments, clean up (photos)", ArchOpeningsAndCleanUpTutorial);
        T("GAME UVTEST: a cube whose texture slides (timeline UV keys), exported as a FiveM resource", GameUvTest);
        T("TUTO 99 trailer preview", TutTrailerPreview);
        T("TUTO 31 what is new in 2.1", TutNew210);
        T("TUTO 40 overview: everything Landenor does", TutOverview);
        T("TUTO 41 overview: Interior AI part", TutOverviewIa);
        T("TUTO W1 workflow: a model in the game", TutW1ModelInGame);
        T("TUTO W2 workflow: edit the game's map", TutW2EditTheMap);
        T("TUTO 98 lot finder", TutLotTest);
        T("MAP diag: duplicates", MapDiag);
        T("MAP terrain: 4-layer ground", MapTerrainTest);
        T("TERRAIN: 4 layers painted with vertex colour", TerrainPaintTest);
        T("TRIPO diag: textures of the downloaded models", TripoDiag);
        T("MAP hide + send to MODEL", MapHideSendTest);
        T("MAP MLO hide: hiding an interior hides what is inside, and it stays hidden", MapMloHideTest);
        T("SOLROTIX LOOK: the optional look (black, orange, green, animations) on and off, same layout, no slower", SolrotixLookTest);
        T("CLASSIC: Classic is only a look (4 views, colours), keys and timeline unchanged, back to Standard", ClassicModeTest);
        T("UNDO: move then Ctrl+Z, in MODEL and on a MAP ground", UndoMoveTest);     // the undo system on an everyday move
        T("ANIM: timeline, I key, auto key, play, UV keys, camera, .ycd out and in, your .ycd files", AnimTest);
        T("DIAG cables: what the cable models hold", CableDiag);
        T("MAP STREAM: open a stream folder (ymap, ytyp, ydr), edit, save in place", MapStreamTest);
        T("USER: File > Import map folder: a whole FiveM resource (dropped or picked) opens in MAP mode", MapFolderImportTest);
        T("USER: MAP 4-layer paint: on a terrain model of my own map (stream folder), PAINT TERRAIN LAYERS and a real mouse stroke", MapTerrainPaintTest);
        T("UX tour: panels a 3D artist uses", UxTour);
        T("CHECKLIST: the points without their own test", ChecklistTest);
        T("ASSETS: browser thumbnails + placing", AssetTest);
        T("FAMILIES: right-click puts a game model in a family (kept), viewer drag turns the model", FamilyTest);
        T("PLANAR: level vertices", PlanarTest);
    }

    // Drag from a to b, with a caption for each stage: hover, drag, drop.
    private IEnumerable<object?> SnapDrag(Vector2 a, Vector2 b, string hover, string drag, string drop, string? dropSub)
    {
        // The text before the first '|' is the caption and the text after it is the subtitle. With
        // no bar the subtitle is null. A trailing bar, as in "1. Take the red arrow (X)|", gives
        // an empty subtitle, which the overlay treats the same as none.
        tutCaption = hover.Split('|')[0]; tutSub = hover.Contains('|') ? hover.Split('|')[1] : null;
        foreach (var f in MouseTo(a, 40, 0)) yield return f;            // drift onto the handle
        yield return Frames(55);                                        // hold still: the point lights up
        tutCaption = drag.Split('|')[0]; tutSub = drag.Contains('|') ? drag.Split('|')[1] : null;
        // The button goes down only after the hover pause, so the point grabbed is the one shown
        // during the hover stage. Setting tutClick starts the ripple for the press.
        PostMouse(513, a, 1);                                           // WM_LBUTTONDOWN: take the handle, it is held from here
        tutClick = 0.35f;
        yield return Frames(10);
        foreach (var f in MouseTo(b, 85, 1)) yield return f;            // carry it onto the target, dragging
        yield return Frames(50);                                        // the matched live target shows here
        // The drop caption is set before the release, so the release frames already show it.
        // dropSub is used as given, with no splitting.
        tutCaption = drop; tutSub = dropSub;
        PostMouse(514, b, 0);                                           // WM_LBUTTONUP: release, it lands
        tutClick = 0.35f;
        // The long pause keeps the result on screen before the next stage changes the scene.
        yield return Frames(70);
    }

    // Snaps on two boxes: corner on corner, face on face, and along an axis.
    private IEnumerable<object?> TutSnaps()
    {
        Fresh();
        Maximized = true;
        var vp = Viewports[ActiveViewport];
        vp.Camera.Ortho = false;
        vp.Shading = ShadingMode.Realistic;
        var a = Prim(CreateKind.Box, new Vector3(-1f, -6f, 0f)); a.Name = "a";
        var b = Prim(CreateKind.Box, new Vector3(3f, -4f, 0f)); b.Name = "b";
        // Every viewport is framed on the same region, from (-2.5,-7.5,0) to (4.5,-2.5,2), which
        // covers both boxes.
        foreach (var v in Viewports) v.Camera.Frame(new Vector3(-2.5f, -7.5f, 0f), new Vector3(4.5f, -2.5f, 2f));
        SnapGrid = true;
        SnapVertexT = SnapEdge = SnapFace = true;     // the whole snap set: any of these lights the point up
        SnapNearest = false;
        // Snap starts off so the scripted click on the magnet button is what visibly turns it on.
        Snap = false;
        SelectOnly(new SceneObject[] { a });
        Tool = Tool.Move;
        foreach (var d in StartFilm("02_snaps", 5)) yield return d;
        foreach (var d in Say("Snaps", "Put one object exactly against another: corner on corner, face on face", 75)) yield return d;
        foreach (var d in Say("Click the magnet to switch snapping on", "or Shift+Tab. Vertex, Edge and Face snaps are on by default", 30)) yield return d;
        foreach (var d in ClickAt(TutCentre("snap_btn"), false, 35)) yield return d;
        // If the click did not turn snapping on, it is forced on so the later drags still snap.
        if (!Snap) Snap = true;
        yield return Frames(40);
        // --- corner on corner: the first box's top corner onto the other's -------
        int ia = Enumerable.Range(0, a.Mesh.Verts.Count).OrderByDescending(i => Q3(a, i).X + Q3(a, i).Z - Q3(a, i).Y * 0.1f).First();
        // Mirror choice on b: the smallest X − Z + 0.1·Y selects a top corner on its −X side,
        // facing box a.
        int ib = Enumerable.Range(0, b.Mesh.Verts.Count).OrderBy(i => Q3(b, i).X - Q3(b, i).Z + Q3(b, i).Y * 0.1f).First();
        foreach (var d in Say("Corner on corner", "Move tool, the left box is selected", 50)) yield return d;
        var fromV = ScreenOf(vp, Q3(a, ia));
        var toV = ScreenOf(vp, Q3(b, ib));
        foreach (var d in SnapDrag(fromV, toV, "1. Hover a corner of the selected box|The yellow square is the point you grab",
                                   "2. Hold the button and bring it onto a corner of the other box|The target corner lights up when you are on it",
                                   "3. Release: the two corners touch exactly", null)) yield return d;
        // Undoing the corner snap returns box a to its start before the next scene.
        DoUndo();
        yield return Frames(10);
        // --- face on face, on a fresh pair so the picture is clean ---------------
        a = Obj("a"); b = Obj("b");
        SelectOnly(new SceneObject[] { a });
        foreach (var d in Say("Face on face", "Grab the box by the middle of a face", 50)) yield return d;
        var wa = a.Mesh.Verts.Select(v => Vector3.Transform(v, a.World)).ToList();
        float wmax = wa.Max(v => v.Z);
        // the centre of the top face
        var topW = wa.Where(v => v.Z > wmax - 1e-3f).Aggregate(Vector3.Zero, (q, v) => q + v) / 4f;
        // The face of b that FaceToward returns for the direction from b toward the camera. It is
        // reused as the fallback target in the axis scene.
        int side = FaceToward(b, Vector3.Normalize(vp.Camera.Eye - b.Position));
        // The drop point is nudged 15 pixels down from that face's screen position.
        var toF = FaceScreen(vp, b, side) + new Vector2(0, 15);
        foreach (var d in SnapDrag(ScreenOf(vp, topW), toF, "1. Hover the top face of the selected box|Its centre is the grab point",
            "2. Bring it onto a face of the other box|The face lights up",
            "3. Release: the box sits against the face", "Never inside: it slides along the wall")) yield return d;
        DoUndo();
        yield return Frames(10);
        // --- along an axis: the arrows hold the move and stop on the face ---------
        a = Obj("a"); b = Obj("b");
        var bc = b.Position;
        // Box a is placed 4 units along −X from b, at the same Y and on the ground, so the X-axis
        // drag runs straight at b.
        a.Position = new Vector3(bc.X - 4, bc.Y, 0); a.Touch();   // back off, clear of the wall
        SelectOnly(new SceneObject[] { a });
        yield return Frames(15);
        foreach (var d in Say("With the arrows", "The move stays on the axis and stops on the face", 50)) yield return d;
        // Starting the drag on the X arrow's grip keeps the move on that axis.
        var gx = GizmoGrip(vp, GizmoHandle.X);
        var farFace = FaceScreen(vp, b, FaceToward(b, -Vector3.UnitX));   // the side the box comes from
        // a face that is turned away from the camera is not the drop target: use the one facing it
        if (Vector3.Dot(Vector3.TransformNormal(b.Mesh.FaceNormal(FaceToward(b, -Vector3.UnitX)), b.World),
                        vp.Camera.Eye - b.Position) < 0) farFace = FaceScreen(vp, b, side);
        // The empty subtitles after each '|' mean only the captions show during this drag.
        foreach (var d in SnapDrag(gx, farFace, "1. Take the red arrow (X)|", "2. Pull it towards the other box|", "3. Release: it stops right against the face", null)) yield return d;
        foreach (var d in EndFilm()) yield return d;
        // These settings are restored only if the sequence is enumerated to its end.
        Maximized = false;
        Tool = Tool.Select;
        Snap = false;
    }

    // Navigation like in a game: hold the right button to look, fly with the keys,
    // walk with the arrow keys, and turn or jump with the view cube.
    private IEnumerable<object?> TutNavigation()
    {
        Fresh();
        Maximized = true;
        var vp = Viewports[ActiveViewport];
        vp.Camera.Ortho = false;
        vp.Shading = ShadingMode.Realistic;
        // Six objects, spheres at even i and boxes at odd i. x = (i%3)*4−4 gives −4, 0, 4 and y =
        // (i/3)*5 gives 0 or 5; for example i = 4 is a box at (0,5,0).
        for (int i = 0; i < 6; i++) Prim(i % 2 == 0 ? CreateKind.Sphere : CreateKind.Box, new Vector3((i % 3) * 4 - 4, i / 3 * 5, 0)).Name = $"thing{i}";
        vp.Camera.Frame(new Vector3(-6, -4, 0), new Vector3(6, 8, 3));
        foreach (var d in StartFilm("03_navigation", 4)) yield return d;
        foreach (var d in Say("Moving around like in a game", null, 50)) yield return d;
        // The aim point is the viewport's horizontal centre, 45% of the way down.
        var mid = new Vector2(vp.X + vp.W * 0.5f, vp.Y + vp.H * 0.45f);
        foreach (var d in Say("Hold the right button and move the mouse to look", "The camera stays in place", 45)) yield return d;
        foreach (var d in MouseTo(mid, 22, 0)) yield return d;
        // The right button is held from here on. The mouse moves that follow pass 2, matching the
        // button value given in this call.
        PostMouse(516, mid, 2);                                         // WM_RBUTTONDOWN
        yield return Frames(4);
        foreach (var d in MouseTo(mid + new Vector2(160, -30), 50, 2)) yield return d;
        foreach (var d in MouseTo(mid + new Vector2(-60, NodeRow), 50, 2)) yield return d;
        foreach (var d in Say("Still holding it: Z Q S D (or W A S D) to fly", "E up, C down, Shift faster, wheel = speed", 10)) yield return d;
        // Each key is pressed, held for a set number of frames, then released, so the camera moves
        // for that many frames.
        KeyDownT(Keys.Z); yield return Frames(45); KeyUpT(Keys.Z);
        KeyDownT(Keys.Q); yield return Frames(30); KeyUpT(Keys.Q);
        KeyDownT(Keys.E); yield return Frames(25); KeyUpT(Keys.E);
        // Shift goes down first and comes up last, so the whole S move happens with Shift held.
        KeyDownT(Keys.ShiftKey); KeyDownT(Keys.S); yield return Frames(30); KeyUpT(Keys.S); KeyUpT(Keys.ShiftKey);
        // The release is posted at the point where the last move ended, so the button comes up
        // where the pointer is.
        PostMouse(517, mid + new Vector2(-60, NodeRow), 0);             // WM_RBUTTONUP
        yield return Frames(20);
        foreach (var d in Say("Without the mouse: the arrow keys", "↑ ↓ forward / back, ← → side step", 45)) yield return d;
        KeyDownT(Keys.Up); yield return Frames(40); KeyUpT(Keys.Up);
        KeyDownT(Keys.Left); yield return Frames(30); KeyUpT(Keys.Left);
        yield return Frames(15);
        // The camera is reset to the opening frame, so the view-cube part starts from a known view
        // whatever the flying did.
        vp.Camera.Frame(new Vector3(-6, -4, 0), new Vector3(6, 8, 3));
        yield return Frames(5);
        foreach (var d in Say("View cube: drag it to turn, click a face to jump", null, 30)) yield return d;
        // The cube's centre is placed from the viewport's top-right corner with fixed offsets.
        var cube = new Vector2(vp.X + vp.W - 46.199997f - 8, vp.Y + 46.199997f + 8);
        // Drags from the cube's centre to the left and slightly down, turning the view.
        foreach (var d in DragTo(cube, cube + new Vector2(-120, 30), 50, false)) yield return d;
        yield return Frames(20);
        // A click at the cube's centre after the drag shows the jump to a face.
        foreach (var d in ClickAt(cube, false, 22)) yield return d;
        yield return Frames(30);
        // Reframes on everything to end with all six objects in view before the film closes.
        FrameAll(null);
        yield return Frames(30);
        foreach (var d in EndFilm()) yield return d;
        Maximized = false;
    }
}
