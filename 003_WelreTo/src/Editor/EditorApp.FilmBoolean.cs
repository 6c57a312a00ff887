/*
 * A scripted editor demo, written as an iterator that yields frame waits, which resets the layout
 * and active viewport, builds boxes and a sphere, and walks through boolean subtract, union and
 * intersect, checking each result with Expect. Each step selects the cutter first and the kept
 * object last, runs the Boolean routine's items, then reads results back through Scene.Find by id.
 * Width, length and height read from Params before boxes are built are written back after each
 * batch. Undo and redo are sent as key down/up pairs with frames between.
 */
using System.Numerics;
using System.Text.Json;
using System.Windows.Forms;
using ImGuiNET;
using WelreTo.Core.Addons;
using WelreTo.Core.Scenes;
using WelreTo.Rendering;

namespace WelreTo.Editor;

public sealed partial class EditorApp : IDisposable, IAddonHost
{
	private IEnumerable<object?> FilmBoolean()
	{
		this.Fresh();
		if (this.MapMode)
		{
			this.SetMapMode(on: false);
		}
		this.Maximized = true;
		this.ShowPanel = true;
		this.propTab = PropTab.Object;
		if (this.TimelineOpen)
		{
			this.ToggleTimeline();
		}
		Viewport viewport = this.Viewports[this.ActiveViewport];
		Camera cam = viewport.Camera;
		cam.Ortho = false;
		viewport.Shading = ShadingMode.Shaded;
		viewport.EdgedFaces = true;
		// Width, Length and Height are saved here because the Box helper and Prim go through the
		// same Params; they are written back once the boxes exist.
		CreateParams p = this.Params;
		float w = p.Width;
		float le = p.Length;
		float he = p.Height;
		// With BaseAtZero set, the wall is 4 m wide, 0.3 m deep and 3 m tall from the floor; the
		// door cutter is 1 m deep, so it passes fully through the 0.3 m wall.
		SceneObject wall = Box("wall", 4f, 0.3f, 3f, Vector3.Zero);
		SceneObject door = Box("door_cutter", 1f, 1f, 2.1f, new Vector3(-0.9f, 0f, -0.05f));
		SceneObject window = Box("window_cutter", 1.1f, 1f, 0.9f, new Vector3(1f, 0f, 1.1f));
		p.Width = w;
		p.Length = le;
		p.Height = he;
		cam.Frame(new Vector3(-3f, -3f, -0.5f), new Vector3(3f, 3f, 3.5f));
		cam.Pitch = 0.25f;
		cam.Yaw = -0.55f;
		this.Selected.Clear();
		this.SelectionChanged();
		yield return Frames(10);
		foreach (object item in this.StartFilm("16_boolean", 6))
		{
			yield return item;
		}
		foreach (object item2 in this.Say("Boolean in Landenor", "Select the cutter, then the object to keep (last = active). Object panel > Boolean.", 70))
		{
			yield return item2;
		}
		foreach (object item3 in this.Say("1. Subtract: a door in the wall", "Click the door box, Shift+click the wall, Subtract", 25))
		{
			yield return item3;
		}
		// Captured before the cut so the note can show the mesh before and after.
		string before = MeshInfo(wall);
		// Cutter first, wall last, so the wall is the active object that keeps its mesh.
		this.SelectOnly(door, wall);
		yield return Frames(25);
		foreach (object item4 in Boolean("bool_sub"))
		{
			yield return item4;
		}
		string doorCut = MeshInfo(wall);
		// Looked up by id after the operation instead of reading the local reference.
		bool doorHidden = this.Scene.Find(door.Id).Hidden;
		yield return Frames(30);
		this.Note("wall " + before + " -> door cut: " + doorCut);
		// The check counts more than 6 faces as proof the door was cut, and also needs a closed
		// manifold and a hidden cutter.
		this.Expect(this.Scene.Find(wall.Id).Mesh.Faces.Count > 6 && doorHidden && this.Scene.Find(wall.Id).Mesh.IsClosedManifold(out _), $"Subtract cuts the door ({doorCut}), cutter hidden {doorHidden}");
		foreach (object item5 in this.Say("2. Subtract again: a window", "Same thing with the window box", 25))
		{
			yield return item5;
		}
		this.SelectOnly(window, this.Scene.Find(wall.Id));
		yield return Frames(25);
		foreach (object item6 in Boolean("bool_sub"))
		{
			yield return item6;
		}
		string windowCut = MeshInfo(wall);
		yield return Frames(30);
		this.Note("window cut: " + windowCut);
		this.Expect(this.Scene.Find(wall.Id).Mesh.IsClosedManifold(out _) && this.Scene.Find(window.Id).Hidden, "second cut keeps the wall closed (" + windowCut + ")");
		foreach (object item7 in this.Say("3. Ctrl+Z", "Undo gives the window back, the cutter shows again", 20))
		{
			yield return item7;
		}
		// Face count before undo, so undo is detected by any change in it.
		int faces = this.Scene.Find(wall.Id).Mesh.Faces.Count;
		this.KeyDownT(Keys.ControlKey);
		this.KeyDownT(Keys.Z);
		yield return Frames(4);
		this.KeyUpT(Keys.Z);
		this.KeyUpT(Keys.ControlKey);
		yield return Frames(30);
		// Undo passes only if the window cutter is visible again and the face count changed.
		bool undone = !this.Scene.Find(window.Id).Hidden && this.Scene.Find(wall.Id).Mesh.Faces.Count != faces;
		this.Expect(undone, $"Ctrl+Z undoes the window cut ({MeshInfo(wall)}, cutter visible {!this.Scene.Find(window.Id).Hidden})");
		// Ctrl+Shift+Z is sent next; its result is not checked.
		this.KeyDownT(Keys.ControlKey);
		this.KeyDownT(Keys.ShiftKey);
		this.KeyDownT(Keys.Z);
		yield return Frames(4);
		this.KeyUpT(Keys.Z);
		this.KeyUpT(Keys.ShiftKey);
		this.KeyUpT(Keys.ControlKey);
		yield return Frames(30);
		// Hides every object so the union demo is seen alone; ToList takes a snapshot first.
		foreach (SceneObject item8 in this.Scene.Objects.ToList())
		{
			item8.Hidden = true;
		}
		SceneObject cubeA = Box("cube_a", 2f, 2f, 2f, new Vector3(5f, 0f, 0f));
		// Offset by 1 m on each axis from cube_a, so the two 2 m cubes overlap in a 1 m cube.
		SceneObject cubeB = Box("cube_b", 2f, 2f, 2f, new Vector3(6f, 1f, 1f));
		p.Width = w;
		p.Length = le;
		p.Height = he;
		cam.Frame(new Vector3(3.5f, -2f, -0.5f), new Vector3(8.5f, 3.5f, 3.5f));
		foreach (object item9 in this.Say("4. Union: two cubes become one", "Overlapping cubes, one mesh, the inside is removed", 25))
		{
			yield return item9;
		}
		this.SelectOnly(cubeB, cubeA);
		yield return Frames(25);
		foreach (object item10 in Boolean("bool_union"))
		{
			yield return item10;
		}
		string union = MeshInfo(cubeA);
		yield return Frames(30);
		this.Note("union: " + union);
		this.Expect(this.Scene.Find(cubeA.Id).Mesh.IsClosedManifold(out _) && this.Scene.Find(cubeA.Id).Mesh.Faces.Count > 6, "Union gives one closed mesh (" + union + ")");
		foreach (SceneObject item11 in this.Scene.Objects.ToList())
		{
			item11.Hidden = true;
		}
		SceneObject cubeC = Box("cube_c", 2f, 2f, 2f, new Vector3(11f, 0f, 0f));
		// Sphere radius 1.3 against a cube half-width of 1: faces lie inside the sphere but
		// corners, about 1.73 from the centre, lie outside, giving rounded corners.
		this.Params.Radius = 1.3f;
		this.Params.Segments = 32;
		SceneObject sphere = this.Prim(CreateKind.Sphere, new Vector3(11f, 0f, 1f));
		sphere.Name = "sphere";
		p.Width = w;
		p.Length = le;
		p.Height = he;
		cam.Frame(new Vector3(9f, -2.5f, -0.5f), new Vector3(13f, 2.5f, 2.8f));
		foreach (object item12 in this.Say("5. Intersect: keeps only what both share", "Cube + sphere = a cube with round corners", 25))
		{
			yield return item12;
		}
		this.SelectOnly(sphere, cubeC);
		yield return Frames(25);
		foreach (object item13 in Boolean("bool_int"))
		{
			yield return item13;
		}
		string intersect = MeshInfo(cubeC);
		yield return Frames(40);
		List<System.Numerics.Vector3> verts = this.Scene.Find(cubeC.Id).Mesh.Verts;
		// X extent of the result; the intersection must fit within the cube's 2 m, with 0.01
		// tolerance.
		float width = verts.Max((System.Numerics.Vector3 v) => v.X) - verts.Min((System.Numerics.Vector3 v) => v.X);
		this.Note($"intersect: {intersect}, width {width:0.00} m");
		this.Expect(this.Scene.Find(cubeC.Id).Mesh.IsClosedManifold(out _) && width <= 2.01f && this.Scene.Find(cubeC.Id).Mesh.Faces.Count > 6 && this.Scene.Find(sphere.Id).Hidden, $"Intersect keeps the common part ({intersect}, sphere hidden {this.Scene.Find(sphere.Id).Hidden})");
		foreach (object item14 in this.Say("Boolean: Subtract, Union, Intersect", "Cutters stay hidden in the scene: move one and cut again", 70))
		{
			yield return item14;
		}
		foreach (object item15 in this.EndFilm())
		{
			yield return item15;
		}
		// Sets Scale and zeroes the stick counts on Params before creating an Hpanel primitive at
		// the given point, then names it.
		SceneObject Box(string kind, float sx, float sy, float sz, Vector3 at)
		{
			CreateParams pp = this.Params;
			pp.Scale = new Vector3(sx, sy, sz);
			pp.NumSticks = 0;
			pp.BillyTopSticks = 0;
			pp.BillyBottomSticks = 0;
			pp.BaseAtZero = true;
			SceneObject sceneObject = this.Prim(CreateKind.Hpanel, at);
			sceneObject.Name = kind;
			return sceneObject;
		}
	}
}
