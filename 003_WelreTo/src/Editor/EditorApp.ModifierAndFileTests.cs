/*
 * Scripted self-tests for the editor, each written as an iterator that a driver steps through.
 * Between yields a test builds a scene, sets editor state and UI flags directly, and records
 * results through Expect and Note. The yielded Frames, Until and Shot values let the editor draw,
 * wait for background work, or capture screenshots before the test goes on. The scenarios cover
 * the modifier stack, GTA checking, room building, export, save and open, GLB round trips, MLO and
 * game-file imports, and rendering, and all of them share the editor's Scene and selection. The
 * small helpers post Windows mouse and key messages to the form and map world points to form
 * pixels.
 */
using System.Diagnostics;
using System.Numerics;
using System.Windows.Forms;
using WelreTo.Core.Gta.Check;
using WelreTo.Core.IO;
using WelreTo.Core.Mesh;
using WelreTo.Core.Modifiers;
using WelreTo.Core.Paint;
using WelreTo.Core.Scenes;
using WelreTo.Core.Tools;
using WelreTo.UI;

namespace WelreTo.Editor;

public sealed partial class EditorApp
{
	// ---- tests for the modifier stack and Edit Poly on top of it --------------------------
	private IEnumerable<object> ModifierEditTest()
	{
		Fresh();
		var box = Prim(CreateKind.Box, Vector3.Zero);
		box.Name = "mm_crate";
		SelectOnly(box);
		var editPoly = new EditPolyModifier();
		var unwrap = new UnwrapUvwModifier();
		// Order matters: Edit Poly sits at index 0, Smooth By Angle at 1 and Unwrap UVW at 2, and
		// the later EditModifier calls use these indices.
		Do("add", () => { box.Modifiers.Add(editPoly); box.Modifiers.Add(new SmoothByAngleModifier()); box.Modifiers.Add(unwrap); box.Touch(); });
		propTab = PropTab.Modifiers;
		// Stack entry 0 is marked active, so the next ToggleEditMode opens the Edit Poly step and
		// not the whole object.
		activeModifier[box.Id] = 0;
		ToggleEditMode();
		// Three modifiers were added, but this check expects Modifiers.Count to read 2 while the
		// step is open; the reopened copy at the end expects 3.
		Expect(box.ModEdit != null && box.ModEdit.Index == 0 && Level != SubObject.Object && box.Modifiers.Count == 2, "Tab on a picked Edit Poly: its step is being edited, the stack after it stays live");
		// Extrude a face on the workbench — committing writes straight into the modifier.
		SetLevelDirect(SubObject.Polygon);
		// This picks the first face whose normal points mostly up (Z above 0.9), which is the
		// box's top.
		int top = Enumerable.Range(0, box.Mesh.Faces.Count).First(f => box.Mesh.FaceNormal(f).Z > 0.9f);
		SubSel(box).Faces.Clear(); SubSel(box).Faces.Add(top);
		ExtrudeFaces(0.4f, false);
		yield return Frames(3);
		yield return Shot("edit_poly_modifier");
		// Toggling a second time leaves edit mode and writes the extrusion into the modifier.
		ToggleEditMode();
		yield return Frames(2);
		var evaluated = box.Evaluated(false, false);
		// The base mesh keeps its 6 faces while the evaluated result has 10, because extruding one
		// quad adds 4 side faces (6 + 4).
		Expect(box.ModEdit == null && box.Mesh.Faces.Count == 6 && evaluated.Faces.Count == 10 && editPoly.HasEdit,
			$"edit kept in the modifier (base 6 polys, result {evaluated.Faces.Count})");
		// Unwrap UVW on top of the Edit Poly result.
		EditModifier(box, 2, SubObject.Polygon);
		OpenUvEditor();
		// The lambda runs on the mesh as it enters modifier 2. It auto-unwraps within the angle
		// limit, stores the seams on the modifier so they survive re-evaluation, sets texel
		// density, then packs the islands.
		UnwrapOp(box, 2, unwrap, "Auto Unwrap", (m, faces, mod) =>
		{
			var (_, seams) = UvUnfold.AutoUnwrap(m, mod.AngleLimit, faces);
			mod.SetSeams(seams);
			UvTools.SetDensity(m, faces, mod.Density, mod.TextureSize);
			UvTools.Pack(m, faces);
		});
		SetLevelDirect(SubObject.Face);
		yield return Frames(4);
		yield return Shot("unwrap_uvw_modifier");
		EndModifierEdit(box, true);
		uvOpen = false;
		yield return Frames(2);
		var uvResult = box.Evaluated(false, false);
		int uvIslands = UvTools.Islands(uvResult).Count;
		// Every UV must lie in the unit square within a 1e-3 tolerance, and at least 6 islands
		// must exist after the unwrap.
		Expect(unwrap.HasUv && unwrap.SeamSet().Count > 0 && uvIslands >= 6
			&& uvResult.Faces.All(f => f.UV.All(u => u.X >= -1e-3f && u.Y >= -1e-3f && u.X <= 1.001f && u.Y <= 1.001f)),
			$"Unwrap UVW kept the UVs ({uvIslands} islands, {unwrap.SeamSet().Count} seams) on top of the Edit Poly result");

		// This goes back to the Edit Poly step in vertex mode and raises every base vertex above Z
		// 1.2 by 0.3. The unwrap above it must then accept the changed input with no warning.
		EditModifier(box, 0, SubObject.Vertex);
		Do("move", () => { for (int v = 0; v < box.Mesh.Verts.Count; v++) if (box.Mesh.Verts[v].Z > 1.2f) box.Mesh.Verts[v] += new Vector3(0, 0, 0.3f); box.Touch(); });
		EndModifierEdit(box, true);
		yield return Frames(1);
		Expect(unwrap.Warning == null && box.Evaluated(false, false).Bounds().Max.Z > 1.6f,
			"moving vertices in the Edit Poly keeps the unwrap above it valid");
		// The save and reopen happen in memory through JSON, with no file written.
		var back = WelreTo.Core.Scenes.SceneIO.FromJson(WelreTo.Core.Scenes.SceneIO.ToJson(Scene)).Objects.First(x => x.Name == "mm_crate");
		Expect(back.Modifiers.Count == 3 && back.Evaluated(false, false).Faces.Count == 10, "save / reopen keeps both modifiers and their data");
	}

	/// <summary>
	/// Closes the recovery dialog so later shots are not covered by it.
	/// </summary>
	private IEnumerable<object> SkipRecovery() { recoveryOpen = false; yield return Frames(5); }

	private void PostMouse(int msg, Vector2 p, int buttons = 0)
	{
		// The backend gets the position directly as well as through the posted message. lParam
		// packs y into the high 16 bits and x into the low 16, so (100, 50) becomes 0x00320064.
		ImGuiBackend.PostedMouse((int)p.X, (int)p.Y);
		PostMessage(form.Handle, msg, buttons, ((int)p.Y << 16) | ((int)p.X & 0xFFFF));
	}
	private void PostKey(System.Windows.Forms.Keys k, bool down)
	{
		// Virtual keys 33–40 (page, end, home, arrows), 45 (Insert) and 46 (Delete) get bit 24
		// set. 0x100 and 0x101 are WM_KEYDOWN and WM_KEYUP.
		int vk = (int)k, extended = (vk is >= 33 and <= 40 or 45 or 46) ? 0x1000000 : 0; // extended keys carry the bit
		// Key-down posts a repeat count of 1. Key-up posts 0xC0000001, which also sets the
		// previous-state and transition bits.
		PostMessage(form.Handle, down ? 0x100 : 0x101, vk, (down ? 1 : unchecked((int)0xC0000001)) | extended);
	}
	private Vector2 ScreenOf(Viewport vp, Vector3 world)
	{
		// Project gives coordinates local to the viewport, so the viewport's origin is added to
		// place the point on the form.
		vp.Camera.Project(world, vp.W, vp.H, out var loc, out _);
		return new Vector2(vp.X + loc.X, vp.Y + loc.Y);
	}

	// The checker against a deliberately bad scene, and the Fix-all path against the same one.
	private IEnumerable<object> Checker()
	{
		Fresh();
		var o = Prim(CreateKind.Box, Vector3.Zero);
		o.Mesh = Primitives.Plane(10, 10, 300, 300);   // 90k verts: over the 65535 GTA limit, huge
		o.Touch();
		var issues = GtaChecker.Run(Scene);
		// Only the first six issues are logged, to keep the note short.
		Note(string.Join(" | ", issues.Select(i => $"{i.Level}: {i.Message}").Take(6)));
		Expect(issues.Count > 0, $"{issues.Count} issue(s) found on a raw 90k-vertex plane");
		RunGtaChecks();
		yield return Frames(3);
		yield return Shot("gta_check");
		Do("Fix all", () => GtaChecker.FixAll(Scene));
		var after = GtaChecker.Run(Scene);
		Note(string.Join(" | ", after.Select(i => $"{i.Level}: {i.Message}").Take(6)));
		// After Fix all only errors must be gone; warnings and notes may remain.
		Expect(after.Count(i => i.Level == CheckLevel.Error) == 0, $"no errors left after Fix all ({after.Count} notes)");
		RunGtaChecks();
		yield return Frames(3);
		yield return Shot("gta_check_fixed");
		checkOpen = false;
	}

	// MLO rooms from a floor plan.
	private IEnumerable<object> RoomBuilderTest()
	{
		Fresh();
		Scene.Plan = new RoomPlanData();
		// The two rooms share the wall at x = 6. The opening at (6, 2) sits on that wall, and the
		// one at (0, 2) on the hall's outer wall.
		Scene.Plan.Rooms.Add(new PlanRoom { Name = "hall", X0 = 0, Y0 = 0, X1 = 6, Y1 = 4 });
		Scene.Plan.Rooms.Add(new PlanRoom { Name = "office", X0 = 6, Y0 = 0, X1 = 10, Y1 = 4 });
		Scene.Plan.Openings.Add(new PlanOpening { X = 6, Y = 2 });
		Scene.Plan.Openings.Add(new PlanOpening { X = 0, Y = 2 });
		// This opening on the office's y = 4 edge has a raised sill of 0.9 and a height of 1.2.
		Scene.Plan.Openings.Add(new PlanOpening { X = 8, Y = 4, Sill = 0.9f, Height = 1.2f });
		planOpen = true;
		yield return Frames(4);
		yield return Shot("room_builder");
		BuildPlan();
		var rooms2 = Scene.Objects.Count(o => o.GtaType == GtaObjectType.MloRoom);
		Expect(rooms2 == 2, $"2 MLO rooms built ({rooms2}), {Scene.Objects.Count} objects");
		planOpen = false;
		yield return Frames(3);
		yield return Shot("room_builder_built");
	}

	// Create a small collidable box, choose collision, build, and look at the real report.
	private IEnumerable<object> ExportTest()
	{
		Fresh();
		var crate = Prim(CreateKind.Box, Vector3.Zero);
		crate.Name = "mm_test_crate";
		SelectOnly(crate);
		// The crate gets collision before export so the build has a collidable object to write.
		CollisionFromSelection();
		Scene.Gta.OutputFolder = StPath("export");
		Scene.Gta.ResourceName = "welreto_selftest";
		OpenHub(1);
		StartExport();
		// This waits until the export task is gone or finished, with a limit of 120.
		yield return Until(() => exportTask == null || exportTask.IsCompleted, 120);
		yield return Frames(3);
		// The stored report is used first, and the task's own result only if no report was stored.
		var report = lastReport ?? exportTask?.Result;
		Expect(report is { Ok: true }, "export ok " + (report == null ? "(no report)" : string.Join(" ", report.Errors)));
		if (report != null)
		{
			Note(report.ToString().Replace("\n", " | "));
			// The build must list a .ydr file and place fxmanifest.lua in the resource folder.
			Expect(report.Files.Any(f => f.EndsWith(".ydr")) && File.Exists(Path.Combine(report.ResourceFolder, "fxmanifest.lua")), "ydr + fxmanifest written");
		}
		yield return Shot("export_report");
		HubOpen = false;
	}

	private IEnumerable<object> SaveOpen()
	{
		Fresh();
		Prim(CreateKind.Box, Vector3.Zero);
		Prim(CreateKind.Sphere, new Vector3(3, 0, 0));
		var path = StPath("scene", "test.mmx");
		Directory.CreateDirectory(Path.GetDirectoryName(path)!);
		CurrentFile = path;
		Expect(Save(false) && File.Exists(path), "saved");
		Expect(Save(false) && File.Exists(path + ".bak") || Directory.GetFiles(Path.GetDirectoryName(path)!, "*.bak").Length > 0, "second save keeps a .bak");
		int count = Scene.Objects.Count;
		// The scene is cleared before reopening so the object count comes only from the file.
		Fresh();
		OpenFile(path);
		Expect(Scene.Objects.Count == count, $"reopened {Scene.Objects.Count}/{count} objects");
		Expect(Settings.RecentFiles?.Contains(path) ?? false, "in recent files");
		yield return Frames(2);
	}

	private IEnumerable<object> GlbRoundTrip()
	{
		Fresh();
		var sphere = Prim(CreateKind.Sphere, Vector3.Zero);
		var path = StPath("scene", "sphere.glb");
		// Only the sphere is exported, so the import should add exactly one mesh back.
		GlbExporter.Export(Scene, new[] { sphere }, path, TexturePng);
		Expect(File.Exists(path), "glb written");
		int faces = sphere.Mesh.Faces.Count;
		// The import lands at x = 4 so it does not overlap the original sphere.
		ImportFilesAsync(new[] { path }, new Vector3(4, 0, 0), null, null, null);
		yield return Until(() => pendingImports.Count == 0, 60);
		// The re-imported object is found as the last non-empty mesh whose id differs from the
		// sphere's.
		var back = Scene.Objects.LastOrDefault(o => o.Id != sphere.Id && o.Mesh.Faces.Count > 0);
		Expect(back != null && back.Mesh.Verts.Count > 0, $"re-imported ({back?.Mesh.Faces.Count} faces, original {faces})");
		yield return Frames(2);
	}

	private IEnumerable<object> MloReal(string ytyp)
	{
		Fresh();
		ImportMlo(ytyp);
		yield return Until(() => pendingImports.Count == 0, 180);
		var rooms = Scene.Objects.Count(o => o.GtaType == GtaObjectType.MloRoom);
		var portals = Scene.Objects.Count(o => o.GtaType == GtaObjectType.MloPortal);
		Expect(rooms > 0, $"{Path.GetFileName(ytyp)}: {rooms} rooms, {portals} portals, {Scene.Objects.Count} objects");
		Note(string.Join(" | ", importReport.Take(3)));
		Note("rooms " + DescribeBounds(Scene.Objects.Where(o => o.GtaType == GtaObjectType.MloRoom))
			+ "  portals " + DescribeBounds(Scene.Objects.Where(o => o.GtaType == GtaObjectType.MloPortal)));
		Note("meshes " + DescribeBounds(Scene.Objects.Where(o => o.GtaType == GtaObjectType.Drawable))
			+ "  collision " + DescribeBounds(Scene.Objects.Where(o => o.GtaType == GtaObjectType.Collision)));
		// The check that models came from the game runs only when game files are loaded.
		if (game != null) Expect(importReport.Any(l => l.Contains("taken from the game files")), "models extracted from the game");
		FrameAll();
		yield return Frames(4);
		yield return Shot("real_mlo");
	}

	// Game Files browser against a real install.
	private IEnumerable<object> GameBrowserTest(string folder)
	{
		Fresh();
		Settings.GtaFolder = folder;
		OpenGameBrowser();
		yield return Frames(3);
		yield return Shot("game_browser_start");

		// Loading runs off the UI thread.
		var sw = Stopwatch.StartNew();
		StartGameLoad(folder);
		// This waits for either a loaded game or an error, with a limit of 600.
		yield return Until(() => game != null || gameError != null, 600);
		Expect(game != null, $"game files loaded in {sw.Elapsed.TotalSeconds:0.0} s: {gameStatus} {gameError}");
		if (game == null) yield break;
		sw.Restart();
		StartGameLoad(folder);                 // the key was saved: this one is instant
		// The first result is kept and game is cleared, so the next Until waits for the new load.
		// If the reload fails, the first result is restored.
		var first = game; game = null;
		yield return Until(() => game != null || gameError != null, 600);
		Expect(game != null, $"reloaded with the saved key in {sw.Elapsed.TotalSeconds:0.0} s");
		if (game == null) game = first;
		gameSearch = "prop_bench_01a";
		yield return Frames(4);
		yield return Shot("game_browser_search");

		// Import from the game with one click.
		var bench = game.Search("prop_bench_01a", true, true, true, false).FirstOrDefault();
		Expect(bench != null, "prop_bench_01a found");
		if (bench == null) yield break;
		GameImport(bench);
		yield return Until(() => pendingImports.Count == 0, 120);
		// The object must be a MapEntity whose name starts with prop_bench.
		Expect(Scene.Objects.Any(o => o.GtaType == GtaObjectType.MapEntity && o.Name.StartsWith("prop_bench")), "imported from the game as a Drawable");
		gameOpen = false; FrameAll();
		yield return Frames(4);
		yield return Shot("game_import");
	}

	private IEnumerable<object> Render(string file)
	{
		recoveryOpen = false;
		Fresh();
		OpenFile(file);
		Expect(Scene.Objects.Count > 0, $"{Scene.Objects.Count} objects, {Scene.Objects.Sum(o => o.TriangleCount):N0} triangles, painted: {Scene.Objects.Count(o => o.Paint != null)}");
		Selected.Clear(); SelectionChanged();
		// Viewport 3 is maximized and the hour is fixed at 13, so every render has the same
		// lighting.
		Maximized = true; ActiveViewport = 3; InteriorLight = false; Hour = 13;
		var vp = Viewports[3];   // the perspective view, where lighting shows
		// Each yaw is −π/2 minus an offset (0.38, 0.85 and 0.2), and each dist scales the framed
		// camera distance.
		var views = new[] { (-1.9507964f, 0.36f, 0.75f, "front"), (-2.4207964f, 0.55f, 0.65f, "three_quarter"), (-1.7707964f, 0.3f, 0.4f, "close") };
		foreach (var (yaw, pitch, dist, name) in views)
		{
			FrameAll(vp);
			// FrameAll runs first each time, so the distance factor applies to a freshly framed
			// view and does not compound.
			vp.Camera.Yaw = yaw; vp.Camera.Pitch = pitch; vp.Camera.Distance *= dist;
			yield return Frames(6);
			yield return Shot("render_" + name);
		}
		// Flat: paint without the sun, so the source colours read at their true value.
		foreach (var o in Scene.Objects.Where(o => o.Paint != null))
			foreach (var t in o.Paint!.Sets) t.SetView(PaintView.Diffuse);
		var prop = Scene.Objects.FirstOrDefault(o => o.GtaType == GtaObjectType.Drawable && o.Mesh.Faces.Count > 0);
		// This reuses the three-quarter angles, then moves 0.7 times closer so the selection
		// outline on the first non-empty drawable is visible.
		if (prop != null) { FrameAll(vp); vp.Camera.Yaw = views[1].Item1; vp.Camera.Pitch = views[1].Item2; vp.Camera.Distance *= 0.7f; SelectOnly(prop); propTab = PropTab.Object; yield return Frames(4); yield return Shot("selected_outline"); }
		var col = Scene.Objects.FirstOrDefault(o => o.GtaType == GtaObjectType.Collision);
		// The collision object is shown with the Gta tab open so its panel appears in the shot.
		if (col != null) { SelectOnly(col); propTab = PropTab.Gta; yield return Frames(4); yield return Shot("collision_panel"); }
	}
}
