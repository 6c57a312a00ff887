/*
 * Plays a scripted demonstration of the mesh modifiers as an iterator. It pauses on the values
 * produced by Frames, Say, StartFilm and EndFilm, so whoever drives it can advance the script one
 * frame at a time. The local functions share the captured cube and camera. Fit replaces the cube
 * and frames it. Add stacks a modifier on whatever cube Fit made last. Check compares ModSummary
 * text taken before and after a step and reports the result through Note and Expect. Each numbered
 * step follows the same order: Fit, record before, Say, Add, tune the modifier and call Touch,
 * then verify.
 */
using System.Numerics;
using ImGuiNET;
using WelreTo.Core.Addons;
using WelreTo.Core.Mesh;
using WelreTo.Core.Modifiers;
using WelreTo.Rendering;

namespace WelreTo.Editor;

public sealed partial class EditorApp : IDisposable, IAddonHost
{
            /// <summary>
            /// The modifiers film: each modifier in turn on a fresh cube, the
            /// caption first, then the modifier added and tuned, then checked.
            /// </summary>
            private IEnumerable<object> RunModifiers()
            {
                    Fresh();
                    // SetMapMode(false) is only called when map mode is on, so the editor always
                    // ends up out of map mode.
                    if (MapMode) SetMapMode(false);
                    Maximized = true; ShowPanel = true;
                    propTab = PropTab.Modifiers;
                    // ToggleTimeline flips the timeline, so the guard makes sure it ends closed
                    // instead of being reopened.
                    if (TimelineOpen) ToggleTimeline();
                    var v = Viewports[ActiveViewport];
                    var cam = v.Camera;            // the active viewport's camera
                    // These settings give a perspective, shaded view with edges drawn, so changes
                    // in the face layout show on screen.
                    cam.Ortho = false; v.Shading = ShadingMode.Shaded; v.EdgedFaces = true;
                    WelreTo.Core.Scenes.SceneObject? cube = null;
                    // A (min, max) box that most steps pass to Fit as Item1 and Item2. Steps that
                    // grow the mesh sideways pass wider boxes instead.
                    var bottom = (new Vector3(-2.2f, -2.2f, -0.5f), new Vector3(2.2f, 2.2f, 2.0f));

                    // a fresh cube for each step, framed in the view
                    void Fit(Vector3 min, Vector3 max)
                    {
                        // Reassigns the captured cube, so every later Add, Check and cube!
                        // reference targets this new cube. The counts in each check are therefore
                        // relative to an unmodified cube.
                        cube = NewCube();
                        cam.Frame(min, max);
                    }

                    // Requires Fit to have run first, because cube is dereferenced with the
                    // null-forgiving operator. It returns the modifier with its own type so the
                    // caller can set its properties. Touch follows here and after every later
                    // property change.
                    T Add<T>(T modifier) where T : Modifier
                    {
                        cube!.Modifiers.Add(modifier);
                        cube.Touch();
                        return modifier;
                    }

                    // The before argument must be captured with ModSummary ahead of the step. When
                    // detail is null, the Expect message repeats the name with both summaries.
                    void Check(string name, string before, bool ok, string? detail = null)
                    {
                        string after = ModSummary(cube!);
                        Note($"{name}: {before} -> {after}");
                        Expect(ok, detail ?? $"{name} ({before} -> {after})");
                    }

                    Fit(bottom.Item1, bottom.Item2);
                    // The cube exists and is framed before StartFilm runs.
                    yield return Frames(10);

                    foreach (var f in StartFilm("15_modifiers", 14)) yield return f;
                    foreach (var f in Say("All the modifiers, on a cube", "Properties > Modifiers > Add Modifier. The cube is never touched until you Apply.", 80)) yield return f;
                    // Taken before Edit Poly is added, so the Check at the end of this step shows
                    // the extrusion's effect.
                    string before = ModSummary(cube!);
                    foreach (var f in Say("1. Edit Poly", "Edit inside the stack: here the top face is pulled up (extrude)", 30)) yield return f;
                    Add(new EditPolyModifier());
                    yield return Frames(20);

                    // Index 0 is the Edit Poly just added, since it is the only modifier on the
                    // fresh cube. Face mode lets the next lines select a face.
                    EditModifier(cube!, 0, SubObject.Face);
                    yield return Frames(10);
                    int top = FaceToward(cube!, Vector3.UnitZ);
                    // Clearing first leaves the top face as the only selection, so only that face
                    // is extruded.
                    SubSel(cube!).Clear(); SubSel(cube!).Faces.Add(top);
                    yield return Frames(20);
                    ExtrudeFaces(0.7f, false);
                    yield return Frames(30);
                    EndModifierEdit(cube!, true);
                    yield return Frames(40);
                    // A plain cube has 6 faces. More than 6 after the edit means the extrusion
                    // reached the evaluated mesh.
                    Check("Edit Poly", before, cube!.Evaluated().Faces.Count > 6);

                    Fit(bottom.Item1, bottom.Item2);
                    before = ModSummary(cube!);
                    foreach (var f in Say("2. Unwrap UVW", "Auto unwrap: the cube is cut and laid flat for the texture", 30)) yield return f;
                    var unwrap = Add(new UnwrapUvwModifier());
                    yield return Frames(15);
                    int charts = 0;
                    // The callback ignores its three arguments and counts how many times it is
                    // called. That count is reported as the number of UV islands.
                    UnwrapOp(cube!, 0, unwrap, "Auto Unwrap", (_, _, _) => charts++);
                    // The UV view and checker stay on for the 80-frame pause, then are switched
                    // off again.
                    uvOpen = true; uvChecker = true;
                    yield return Frames(80);
                    uvOpen = false; uvChecker = false;
                    Note($"Unwrap UVW: {charts} UV island(s)");
                    // Verified with Expect directly rather than Check, because success depends on
                    // the island count and on unwrap.UV being set.
                    Expect(charts > 0 && unwrap.UV != null, $"Unwrap UVW makes UV islands ({charts})");

                    // The box reaches to 5 on X so the arrayed copy fits in view.
                    Fit(new Vector3(-2, -3, -0.5f), new Vector3(5, 3, 2.5f));
                    before = ModSummary(cube!);
                    foreach (var f in Say("3. Weld", "Two cubes stuck together (Array) have double points where they touch...", 30)) yield return f;
                    // The property is set after Add has already touched the cube, so Touch is
                    // called again.
                    Add(new ArrayModifier()).RelativeOffset = new Vector3(1, 0, 0);
                    cube!.Touch();
                    yield return Frames(40);
                    // Captured after Array, so the Weld note shows only Weld's change.
                    string doubled = ModSummary(cube!);
                    foreach (var f in Say("3. Weld", "...Weld joins them into one: 16 points become 12", 20)) yield return f;
                    Add(new WeldModifier());
                    yield return Frames(50);
                    Note($"Weld: {doubled} -> {ModSummary(cube!)}");
                    // Worked numbers: two 8-point cubes give 16 points. The 4 shared points merge,
                    // leaving 12.
                    Expect(cube!.Evaluated().Verts.Count == 12, $"Weld joins the double points ({doubled} -> {ModSummary(cube!)})");

                    Fit(new Vector3(-2, -4, -0.5f), new Vector3(10, 4, 2.5f));
                    before = ModSummary(cube!);
                    foreach (var f in Say("4. Array", "Copies in a row: 4 cubes, spaced 1.3 x their size", 30)) yield return f;
                    var array = Add(new ArrayModifier());
                    yield return Frames(25);
                    // Count 4 with an offset of 1.3 leaves gaps between the copies. No points are
                    // shared, so 4 × 8 = 32.
                    array.Count = 4; array.RelativeOffset = new Vector3(1.3f, 0, 0);
                    cube!.Touch();
                    yield return Frames(50);
                    Check("Array", before, cube!.Evaluated().Verts.Count == 32);

                    Fit(new Vector3(-3.5f, -3, -0.5f), new Vector3(3.5f, 3, 2));
                    // Moves the cube's own points along +X, away from the object's centre, before
                    // Mirror is added. The mirrored copy adds 8 points, so 8 + 8 = 16.
                    for (int i = 0; i < cube!.Mesh.Verts.Count; i++) cube.Mesh.Verts[i] += new Vector3(1.2f, 0, 0);
                    cube.Touch();
                    before = ModSummary(cube!);
                    foreach (var f in Say("5. Mirror", "A copy on the other side of the object's centre (X)", 30)) yield return f;
                    Add(new MirrorModifier());
                    yield return Frames(50);
                    Check("Mirror", before, cube!.Evaluated().Verts.Count == 16);

                    Fit(new Vector3(-3, -3, -0.5f), new Vector3(3, 3, 2));
                    // Shifts the source points along X by PlayStepDown, so the cube lies off the
                    // centre where Symmetry cuts.
                    for (int i = 0; i < cube!.Mesh.Verts.Count; i++) cube.Mesh.Verts[i] += new Vector3(PlayStepDown, 0, 0);
                    cube.Touch();
                    before = ModSummary(cube!);
                    foreach (var f in Say("6. Symmetry", "Cuts at the centre and copies one half over the other", 30)) yield return f;
                    var sym = Add(new SymmetryModifier());
                    yield return Frames(30);
                    sym.Flip = true;
                    cube!.Touch();
                    yield return Frames(30);
                    // Only a change in the summary is checked after Flip is turned on.
                    Check("Symmetry", before, ModSummary(cube!) != before);

                    Fit(bottom.Item1, bottom.Item2);
                    int top2 = FaceToward(cube!, Vector3.UnitZ);
                    // Removing the top face leaves 5 faces. The Solidify check therefore expects
                    // more than 5.
                    cube!.Mesh.Faces.RemoveAt(top2);
                    cube.Touch();
                    before = ModSummary(cube!);
                    cam.Pitch = 0.9f;                  // look into the opening
                    foreach (var f in Say("7. Solidify", "Gives walls a thickness (here the cube is open on top)", 30)) yield return f;
                    var solid = Add(new SolidifyModifier());
                    yield return Frames(20);
                    solid.Thickness = 0.15f;
                    cube!.Touch();
                    yield return Frames(50);
                    Check("Solidify", before, cube!.Evaluated().Faces.Count > 5);

                    Fit(bottom.Item1, bottom.Item2);
                    before = ModSummary(cube!);
                    foreach (var f in Say("8. Subdivision Surface", "Simple (default): cuts every face, the shape stays the same", 30)) yield return f;
                    var sub = Add(new SubdivisionModifier());
                    yield return Frames(20);
                    // Two levels split each quad twice: 6 × 4 × 4 = 96 faces, the count expected
                    // once Catmull-Clark is on.
                    sub.LevelsViewport = 2;
                    cube!.Touch();
                    yield return Frames(50);
                    {
                        var verts = cube!.Evaluated().Verts;
                        var src = cube!.Mesh.Verts;
                        // Compares the X extents of the evaluated mesh with those of the source
                        // mesh, within 0.01. Simple subdivision should not move the outer faces.
                        bool same = MathF.Abs(verts.Max(p => p.X) - src.Max(p => p.X)) < 0.01f && MathF.Abs(verts.Min(p => p.X) - src.Min(p => p.X)) < 0.01f;
                        // Also asserts that CatmullClark is off by default.
                        Expect(!sub.CatmullClark && same, $"Subdivision Simple by default keeps the cube shape (simple {!sub.CatmullClark}, same shape {same})");
                    }
                    foreach (var f in Say("8. Subdivision Surface", "Option Catmull-Clark: rounds the shape", 20)) yield return f;
                    sub.CatmullClark = true;
                    cube!.Touch();
                    yield return Frames(45);
                    Check("Subdivision Surface", before, cube!.Evaluated().Faces.Count == 96);

                    Fit(bottom.Item1, bottom.Item2);
                    before = ModSummary(cube!);
                    foreach (var f in Say("9. Triangulate", "Every square becomes 2 triangles (what the game uses)", 30)) yield return f;
                    Add(new TriangulateModifier());
                    yield return Frames(50);
                    // Worked numbers: 6 quads × 2 triangles = 12 faces.
                    Check("Triangulate", before, cube!.Evaluated().Faces.Count == 12);

                    Fit(bottom.Item1, bottom.Item2);
                    before = ModSummary(cube!);
                    foreach (var f in Say("10. Cast", "Pushes the points toward a sphere (cube cut first so it can round)", 30)) yield return f;
                    var sub2 = Add(new SubdivisionModifier());
                    // Three simple levels give Cast 6 × 64 = 384 faces to push toward a sphere.
                    sub2.CatmullClark = false; sub2.LevelsViewport = 3;
                    cube!.Touch();
                    yield return Frames(25);
                    var cast = Add(new CastModifier());
                    yield return Frames(25);
                    cast.Factor = 1f;
                    cube!.Touch();
                    yield return Frames(50);
                    Check("Cast", before, ModSummary(cube!) != before);

                    Fit(bottom.Item1, bottom.Item2);
                    before = ModSummary(cube!);
                    foreach (var f in Say("11. Displace", "Bumps the surface with noise (rocks, ground)", 30)) yield return f;
                    var sub3 = Add(new SubdivisionModifier());
                    // The same three-level split gives Displace enough points to bump.
                    sub3.CatmullClark = false; sub3.LevelsViewport = 3;
                    cube!.Touch();
                    yield return Frames(20);
                    var dis = Add(new DisplaceNoiseModifier());
                    yield return Frames(20);
                    dis.Strength = 0.35f; dis.Size = 0.5f;
                    cube!.Touch();
                    yield return Frames(50);
                    Check("Displace", before, ModSummary(cube!) != before);

                    Fit(bottom.Item1, bottom.Item2);
                    before = ModSummary(cube!);
                    foreach (var f in Say("12. Smooth", "Softens the shape by averaging the points", 30)) yield return f;
                    var sub4 = Add(new SubdivisionModifier());
                    sub4.CatmullClark = false; sub4.LevelsViewport = 2;
                    cube!.Touch();
                    yield return Frames(20);
                    var sm = Add(new SmoothModifier());
                    yield return Frames(20);
                    // Full factor with six repeats makes the averaging clearly visible.
                    sm.Factor = 1f; sm.Repeat = 6;
                    cube!.Touch();
                    yield return Frames(50);
                    Check("Smooth", before, ModSummary(cube!) != before);

                    Fit(bottom.Item1, bottom.Item2);
                    before = ModSummary(cube!);
                    // Edges are hidden so the shading change is visible. They are turned back on
                    // after this step.
                    v.EdgedFaces = false;
                    foreach (var f in Say("13. Smooth by Angle", "Shading only: soft between faces under 30 degrees, hard edges stay hard", 30)) yield return f;
                    var sub5 = Add(new SubdivisionModifier());
                    sub5.CatmullClark = true; sub5.LevelsViewport = 2;
                    cube!.Touch();
                    yield return Frames(30);
                    Add(new SmoothByAngleModifier());
                    yield return Frames(50);
                    Note($"Smooth by Angle: {before} -> {ModSummary(cube!)} (shading only, same points)");
                    // The points do not change here, so only the stack size is checked: the
                    // subdivision plus Smooth by Angle makes 2.
                    Expect(cube!.Modifiers.Count == 2, "Smooth by Angle added (it changes the shading, not the points)");
                    v.EdgedFaces = true;

                    foreach (var f in Say("13 modifiers, all on the cube", "Stack them, switch them off with the eye, Apply when happy", 70)) yield return f;
                    foreach (var f in EndFilm()) yield return f;
            }
}
