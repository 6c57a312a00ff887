/*
 * Builds a scene of 20,000 tiles plus one large terrain plane, times object and face deletion with
 * undo and redo, and measures how much memory the edit history adds. Between steps it yields
 * Frames(...) to hand control back to the caller. Every step works on the shared Scene, the
 * selection, the sub-object Level and the Undo history.
 */
using System;

using System.Collections.Generic;

using System.Diagnostics;

using System.Linq;

using System.Numerics;

using WelreTo.Core.Addons;

using WelreTo.Core.Mesh;

using WelreTo.Core.Scenes;

namespace WelreTo.Editor;

public sealed partial class EditorApp : IDisposable, IAddonHost
{
	/// <summary>Builds a very large scene and checks that delete and Ctrl+Z stay quick and the history keeps to its memory budget.</summary>
	private IEnumerable<object> BigSceneCheck()
	{
		Fresh();
		Stopwatch clock = Stopwatch.StartNew();
		PolyMesh posts = Primitives.Plane(NodeRow, NodeRow, 20, 20);
		for (int i = 0; i < 20000; i++)
		{
			// Tiles are laid out 150 to a row, 22 units apart. For example, i = 151 lands at (22,
			// 22, 0).
			Scene.Add("tile", posts.Clone(), new Vector3(i % 150 * 22, i / 150 * 22, 0f), GtaObjectType.BaseObject);
		}
		// With 707 by 707 segments the plane has 707 * 707 = 499849 faces, which is the count
		// checked at the end.
		SceneObject big = Scene.Add("terrain", Primitives.Plane(3000f, 3000f, 707, 707), new Vector3(1500f, 1500f, -1f), GtaObjectType.BaseObject);
		// Clearing the history keeps the build itself out of it, so the first Ctrl+Z only reverts
		// the timed delete.
		Undo.Clear();
		long faceTotal = Scene.Objects.Sum((SceneObject o) => (long)o.Mesh.Faces.Count);
		Note($"scene built in {clock.ElapsedMilliseconds} ms: {Scene.Objects.Count} objects, {faceTotal / 1000} k faces");
		yield return Frames(5);

		GC.Collect();
		// The baseline is taken after a full collection, so the later difference mostly reflects
		// what the history keeps.
		long memoryBefore = GC.GetTotalMemory(forceFullCollection: true);
		SceneObject sceneObject = Scene.Objects[100];
		SelectOnly(sceneObject);
		Level = SubObject.Object;
		clock.Restart();
		DeleteSelection();
		long deleteObjectMs = clock.ElapsedMilliseconds;
		yield return Frames(2);

		clock.Restart();
		DoUndo();
		long undoObjectMs = clock.ElapsedMilliseconds;
		yield return Frames(2);

		clock.Restart();
		DoRedo();
		long redoObjectMs = clock.ElapsedMilliseconds;
		yield return Frames(2);

		// This undo reverts the redone delete, putting tile 100 back before the terrain steps.
		DoUndo();
		yield return Frames(2);

		// The terrain is looked up by Id here and later, rather than reusing big.
		SceneObject bigNow = Scene.Find(big.Id);
		SelectOnly(bigNow);
		SetLevel(SubObject.Face);
		yield return Frames(2);

		PolySelection polySelection = SubSel(bigNow);
		polySelection.Clear();
		for (int j = 0; j < 50; j++)
		{
			polySelection.Faces.Add(j);
		}
		clock.Restart();
		MaxDelete();
		long deleteFacesMs = clock.ElapsedMilliseconds;
		yield return Frames(2);

		clock.Restart();
		DoUndo();
		long undoFacesMs = clock.ElapsedMilliseconds;
		yield return Frames(2);

		SetLevel(SubObject.Object);
		// Ten moves of 0.5 on x and five single-face deletes make the 15 edits that are undone
		// below.
		for (int k = 0; k < 10; k++)
		{
			SelectOnly(Scene.Find(big.Id));
			Do("move " + k, delegate
			{
				Scene.Find(big.Id).Position += new Vector3(0.5f, 0f, 0f);
			});
		}
		for (int l = 0; l < 5; l++)
		{
			SceneObject sceneObject2 = Scene.Find(big.Id);
			SelectOnly(sceneObject2);
			SetLevel(SubObject.Face);
			PolySelection polySelection2 = SubSel(sceneObject2);
			polySelection2.Clear();
			polySelection2.Faces.Add(l);
			MaxDelete();
			SetLevel(SubObject.Object);
		}
		yield return Frames(2);

		GC.Collect();
		long totalMemory = GC.GetTotalMemory(forceFullCollection: true);
		Note($"times: delete object {deleteObjectMs} ms, Ctrl+Z {undoObjectMs} ms, redo {redoObjectMs} ms; delete 50 faces of the 1M-face mesh {deleteFacesMs} ms, Ctrl+Z {undoFacesMs} ms; history after 15 edits: +{(totalMemory - memoryBefore) / 1048576} MB");
		Expect(deleteObjectMs < 400 && undoObjectMs < 800 && deleteFacesMs < 1500 && undoFacesMs < 1500, $"big scene: delete / Ctrl+Z stay quick (object {deleteObjectMs} / {undoObjectMs} ms, faces {deleteFacesMs} / {undoFacesMs} ms)");
		// The process may grow by the history budget plus 314572800 bytes (300 MB) of slack.
		bool withinBudget = Undo.CopyOnWrite && Undo.HistoryBytes <= Undo.BudgetBytes && totalMemory - memoryBefore < Undo.BudgetBytes + 314572800;
		Expect(withinBudget, $"big scene: copy-on-write history ({Undo.CopyOnWrite}), within its memory budget (history {Undo.HistoryBytes / 1048576} MB of {Undo.BudgetBytes / 1048576}, process +{(totalMemory - memoryBefore) / 1048576} MB after 15 edits)");
		for (int m = 0; m < 15; m++)
		{
			DoUndo();
		}
		yield return Frames(2);

		SceneObject sceneObject3 = Scene.Find(big.Id);
		int faces = sceneObject3 != null ? sceneObject3.Mesh.Faces.Count : -1;
		// If all 15 undos worked, the face count is back to 499849 and z is back to -1.
		Expect(sceneObject3 != null && faces == 499849 && MathF.Abs(sceneObject3.Position.Z - -1f) < 0.001f, $"15 x Ctrl+Z gives the big mesh back as it was ({faces} faces, z {sceneObject3?.Position.Z:0.000})");
		Undo.Clear();
	}
}
