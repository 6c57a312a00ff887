using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using ImGuiNET;
using WelreTo.Core.Addons;
using WelreTo.Core.Mesh;
using WelreTo.Core.Scenes;
using WelreTo.Core.Splats;
using WelreTo.UI;
using static WelreTo.UI.Ui;

namespace WelreTo.Editor;

public sealed partial class EditorApp : IDisposable, IAddonHost
{
	/// <summary>
	/// 3D snapping, the target half: remember the dot the next move drag would snap to (snapHover), so the
	/// dot is WHERE THE DRAG WILL LAND, shown while hovering before the grab. In the Object level (off the
	/// gizmo handles) it is the nearest enabled vertex / edge / face point under the cursor; in a component
	/// level it is the selected point nearest the cursor.
	/// </summary>
	private void UpdateSnapHover(Viewport? hv)
	{
		// Both are cleared first, so every early return below leaves no hover preview behind.
		snapHover = null;
		snapHoverPts = null;
		if (hv is null || transforming || ModalActive || Tool != Tool.Move || Selected.Count == 0 || SnapActive == false || AnyElementSnap == false)
			return;
		if (Level == SubObject.Object)
		{
			if (gizmo.Hover != Gizmo.Handle.None)
				return;                           // the cursor is on a gizmo handle — nothing to preview
			if (SnapPoint(hv, out Vector3 sp, true, 12f))
			{
				snapHover = sp;
				// The kind and element points come from fields SnapPoint just set, so they are
				// copied here before the next SnapPoint call replaces them.
				snapHoverKind = snapMarkerKind;
				snapHoverPts = snapElPts;
			}
			snapMarker = null;                // no stale dot from a drag that hasn't happened
			return;
		}
		var o = Current;
		if (o is null || hv.Camera is null) return;
		var m = o.Mesh;
		var w = o.World;
		var mp = hv.Local(Input.Mouse);
		// The radius doubles as the running best distance: each closer point shrinks it, so the
		// pick ends on the nearest selected point inside the starting radius.
		float r = gizmo.Hover != Gizmo.Handle.None ? 9f : 12f;   // a tighter pick while the gizmo is under the cursor
		int best = -1;
		var scr = ScreenVerts(hv, o);
		foreach (int id in SelectedPoints(o))
			if (id < scr.P.Length && scr.Ok[id])
			{
				float d = Vector2.Distance(scr.P[id], mp);
				if (d < r) { r = d; best = id; }
			}
		if (best >= 0)
		{
			// In a component level the hover marks the selected point's own world position, not a
			// target, so snapHoverPts stays null and no element is traced.
			snapHover = Vector3.Transform(m.Verts[best], w);     // the moved point's CURRENT world position — press here to glue it onto your target
			snapHoverKind = "vertex";
		}
		snapMarker = null;
	}

	/// <summary>
	/// 3D snapping, feedback: the vertices (dots) / edges (lines) of the target objects, and the exact
	/// point the snap would land on — its edge or face traced, named while only hovering. Cyan while the
	/// move is dragged, amber for the hover preview. Drawn on the given draw list.
	/// </summary>
	private void SnapDotsOverlay(ImDrawListPtr dl, Viewport vp)
	{
		if (SnapActive == false || AnyElementSnap == false || Tool != Tool.Move) return;
		bool moving = transforming || ModalActive;   // the in-drag (grab/vertex-grab) target, marker = snapMarker
		// In a component level nothing is drawn unless a drag is live or a hover point exists; in
		// the Object level the selected objects' dots show even without a hover point.
		if (Level != SubObject.Object && moving == false && snapHover is null) return;   // no target (and no hover preview) → no standing dots
		if (moving == false && Selected.Count == 0) return;
		if (moving == false && Hovered() != vp) return;   // the hover preview is drawn only for the viewport under the cursor
		// While dragging, only the snap target object is drawn (none if snapTargetObj is negative
		// or not found); during the hover preview, only the selected objects and only in the
		// Object level.
		IEnumerable<SceneObject> target = moving
			? (snapTargetObj >= 0 && Scene.Find(snapTargetObj) is { } t ? new[] { t } : Array.Empty<SceneObject>())
			: Level == SubObject.Object ? Selected.Select(id => Scene.Find(id)).Where(o => o is not null)! : Array.Empty<SceneObject>();
		var origin = new Vector2(vp.X, vp.Y);
		Vector3 tint = moving
			? new Vector3(0.2f, 0.95f, 1f)
			: new Vector3(1f, 0.85f, 0.3f);   // cyan = dragging, amber = preview
		// The budget is shared across targets: a mesh larger than what remains is skipped whole,
		// and each drawn mesh spends its vertex count, so with 20000 a 15000-vertex mesh leaves
		// 5000 for the rest.
		int cap = 20000;                     // vertex budget across all targets
		foreach (SceneObject o in target)
			if (o.Hidden == false)
			{
				var w = o.World;
				var verts = o.Mesh.Verts;
				if (verts.Count > cap) continue;
				var q = new Vector2[verts.Count];
				var ok = new bool[verts.Count];
				for (int i = 0; i < verts.Count; i++)
					ok[i] = LocalToScreen(Vector3.Transform(verts[i], w), out q[i]);
				if (SnapEdge || SnapNearest)
					foreach (var f in o.Mesh.Faces)
						for (int i = 0; i < f.V.Length; i++)
						{
							int a = f.V[i], b = f.V[(i + 1) % f.V.Length];
							// Requiring a < b draws each shared edge once instead of once per
							// adjacent face; as a side effect a boundary edge stored only as b→a
							// with a > b is not drawn.
							if (a < b && ok[a] && ok[b])
								dl.AddLine(q[a], q[b], Col(0.35f), 1f);
						}
				// vertex dots for vertex / nearest snapping
				if (SnapVertexT || SnapNearest)
					for (int i = 0; i < verts.Count; i++)
						if (ok[i])
							dl.AddRectFilled(q[i] - new Vector2(2f), q[i] + new Vector2(2f), Col(0.85f));
				cap -= verts.Count;
			}
		// ...and the exact point this snap would land the grabbed object on (the hover preview or the live
		// drag target): a bright dot, its element traced where it is edge/face, named by what it binds to.
		string kind = moving ? snapMarkerKind : snapHoverKind;
		var marker = moving ? snapMarker : snapHover;
		Vector3[]? elPts = moving ? snapElPts : snapHoverPts;
		// Nothing is drawn if there is no marker or it projects off-screen, even if its traced
		// element would be visible.
		if (marker is not { } sm || LocalToScreen(sm, out Vector2 mp) == false) return;
		if (kind == "edge" && elPts is { Length: 2 } && LocalToScreen(elPts[0], out Vector2 ea) && LocalToScreen(elPts[1], out Vector2 eb))
			dl.AddLine(ea, eb, Col(1f), 3f);
		else if (kind == "face" && elPts is { Length: >= 3 })
		{
			// the drop face — filled (fan) + outlined, in screen space
			var pts = new List<Vector2>();
			foreach (var p in elPts)
				if (LocalToScreen(p, out var sp)) pts.Add(sp);
			// The face is drawn only when every corner projects, so a partly clipped face is not
			// drawn as a wrong polygon.
			if (pts.Count == elPts.Length)
			{
				// A triangle fan from the first corner fills only convex faces correctly.
				for (int i = 1; i + 1 < pts.Count; i++)
					dl.AddTriangleFilled(pts[0], pts[i], pts[i + 1], Col(0.28f));
				for (int i = 0; i < pts.Count; i++)
					dl.AddLine(pts[i], pts[(i + 1) % pts.Count], Col(1f), 2f);
			}
		}
		// Any kind other than "vertex", including edge and face, gets the round dot.
		if (kind == "vertex") dl.AddRect(mp - new Vector2(6), mp + new Vector2(6), Col(1f), 0f, ImDrawFlags.None, 2f);
		else dl.AddCircleFilled(mp, 4f, Col(1f));
		if (moving == false)
		{
			string what = kind == "edge" ? "this edge point" : kind == "face" ? "this face point" : "this corner";
			dl.AddText(mp + new Vector2(9, -18), Col(1f), "drag to snap " + what);
		}

		// Project gives viewport-local coordinates; the draw list needs screen coordinates, so the
		// viewport origin is added.
		bool LocalToScreen(Vector3 world, out Vector2 s)
		{
			bool visible = vp.Project(world, out Vector2 local);
			s = origin + local;
			return visible;
		}

		uint Col(float alpha) => ImGui.ColorConvertFloat4ToU32(new Vector4(tint, alpha));
	}

	/// <summary>The 3D snapping button (toolbar): a magnet that toggles snapping for the move, and an arrow
	/// (or a right-click) that opens the menu of snap targets: grid points / nearest / vertex / edge / face,
	/// the axis-constraint switch and Clear All.</summary>
	private void SnapButton(float h)
	{
		// The draw list and cursor position are read before the button, because the magnet is
		// drawn over the button's own rectangle afterwards.
		var dl = ImGui.GetWindowDrawList();                         // the toolbar window's OWN draw list
		Vector2 p0 = ImGui.GetCursorScreenPos();
		var bsz = new Vector2(30, h);
		ImGui.PushStyleColor(ImGuiCol.Button, Snap ? Theme.ToggleOn : Theme.Button);          // lit while snapping is on
		ImGui.PushStyleColor(ImGuiCol.ButtonHovered, Snap ? Theme.ToggleOnHover : Theme.ButtonHover);
		if (ImGui.Button("##snaptoggle", bsz))
			Snap = !Snap;
		TutRect("snap_btn");
		// The two colours are popped only after TutRect, which reads the button as the last item.
		ImGui.PopStyleColor(2);
		// IsItemClicked refers to the last item, which is still the toggle button here, since
		// TutRect and the colour pops add no item.
		if (ImGui.IsItemClicked(ImGuiMouseButton.Right))
			ImGui.OpenPopup("##snapmenu");
		Theme.Tip("3D Snaps Toggle (Shift+Tab)  ·  right-click or the arrow: snap targets");
		// the drawn magnet is the icon
		DrawMagnet(dl, p0 + new Vector2(4, 3), h - 6, Snap);
		ImGui.SameLine(0, 1f);
		ImGui.PushStyleColor(ImGuiCol.Button, Theme.Button);
		if (ImGui.ArrowButton("##snaparrow", ImGuiDir.Down))
			ImGui.OpenPopup("##snapmenu");
		ImGui.PopStyleColor();
		Theme.Tip("Snap targets");
		if (ImGui.BeginPopup("##snapmenu"))
		{
			Label("Snaps", Theme.TextDim);
			ImGui.Separator();
			ImGui.MenuItem("Grid Points", null, ref SnapGrid);
			Theme.Tip($"Moves in steps of the grid ({GridStep:0.###} m), rotations in steps of {AngleSnap:0.#}°");
			ImGui.MenuItem("Nearest", null, ref SnapNearest);
			Theme.Tip("The closest vertex or edge point to the cursor");
			ImGui.MenuItem("Vertex", null, ref SnapVertexT);
			ImGui.MenuItem("Edge/Segment", null, ref SnapEdge);
			ImGui.MenuItem("Face", null, ref SnapFace);
			Theme.Tip("The point of the surface under the cursor");
			ImGui.Separator();
			ImGui.MenuItem("Use axis constraints", null, ref SnapAxisConstraint);
			Theme.Tip("On (default): dragging a gizmo arrow / plane keeps the move on it (against a face it stops touching it). Off: the snap lands on the target whatever handle you drag. Grabbing a point of the object (no gizmo) is always free.");
			ImGui.Separator();
			if (ImGui.MenuItem("Clear All"))
				SnapGrid = SnapNearest = SnapVertexT = SnapEdge = SnapFace = false;
			ImGui.EndPopup();
		}
	}

	/// <summary>The snapping magnet icon: a U-shaped magnet, its bend at the bottom and its two poles up
	/// with orange tips, and a small "3" beside it; white while snapping is on, grey-blue while off.</summary>
	private static void DrawMagnet(ImDrawListPtr dl, Vector2 p, float h, bool on)
	{
		uint ink = ImGui.ColorConvertFloat4ToU32(on ? new Vector4(1, 1, 1, 1) : new Vector4(0.80f, 0.84f, 0.90f, 1f));   // the body: white while on, grey-blue while off
		uint bright = ImGui.ColorConvertFloat4ToU32(new Vector4(0.95f, 0.42f, 0.11f, 1f));                 // the poles' orange tips
		float s = h * 0.72f;
		float cx = p.X + s / 2f;                              // the centre of the U
		float topY = p.Y + h * 0.18f;                         // the top of the poles
		float rad = s * 0.36f;
		float th = MathF.Max(2.2f, h * 0.17f);
		float cy = p.Y + h - rad - 1f;                        // the bar's centre line: the U's arc bulges DOWN
		dl.PathArcTo(new Vector2(cx, cy), rad, 0, MathF.PI, 16);  // 0..180°: through the bottom — the U bulge
		dl.PathStroke(ink, ImDrawFlags.None, th);
		dl.AddLine(new Vector2(cx - rad, cy), new Vector2(cx - rad, topY + th), ink, th);   // the left leg up to its nose
		dl.AddLine(new Vector2(cx + rad, cy), new Vector2(cx + rad, topY + th), ink, th);   // the right leg up to its nose
		dl.AddLine(new Vector2(cx - rad, topY + th), new Vector2(cx - rad, topY), bright, th);  // the left nose's marked tip
		dl.AddLine(new Vector2(cx + rad, topY + th), new Vector2(cx + rad, topY), bright, th);  // the right nose's marked tip
		dl.AddText(new Vector2(p.X + s + 1f, p.Y - 2f), ink, "3");
	}

	// -----------------------------------------------------------------------
	// Gaussian-splat captures in the scene
	// -----------------------------------------------------------------------

	private SceneObject SplatObj(System.Text.Json.Nodes.JsonObject p)
	{
		// An explicit id or name is resolved first. If neither is given, the fallback is a
		// selected splat, then any splat.
		SceneObject? o = (Arg(p, "id") is not null || Str(p, "name") is not null) ? Obj(p, true) : null;
		o ??= Scene.Objects.FirstOrDefault(x => IsSplat(x) && Selected.Contains(x.Id))
			  ?? Scene.Objects.FirstOrDefault(IsSplat);
		// The IsSplat check matters for the explicit lookup, which can return a non-splat object.
		if (o is null || IsSplat(o) == false)
			throw new InvalidOperationException("No splat capture in the scene (import a .ply / .spz / .splat first).");
		if (o.SplatCloud is null)
			throw new InvalidOperationException("The capture '" + o.Name + "' is still loading: try again in a moment.");
		return o;
	}

	private SplatScan ScanOf(SceneObject o)
	{
		var w = o.World;
		// A cached scan is reused only while it belongs to the same cloud instance and the same
		// world matrix. Reloading the cloud or moving the object rebuilds it.
		if (splatScans.TryGetValue(o.Id, out var e) && ReferenceEquals(e.c, o.SplatCloud) && e.w == w)
			return e.s;
		// The opacity floor is at least 0.25; a capture's lower MinOpacity is raised to 0.25.
		var s = new SplatScan(o.SplatCloud!, w, Math.Max(0.25f, o.Splat?.MinOpacity ?? 0.25f));
		splatScans[o.Id] = (o.SplatCloud!, w, s);
		return s;
	}

	/// <summary>The scene's meshes — excluding the splat captures, bones, hidden objects and empty meshes —
	/// as overlay boxes for a splat scan, each coloured by its Blockout name where it has one, else by a
	/// cycling tint; "only" keeps the meshes whose name contains it.</summary>
	private List<SplatScan.Overlay> SplatOverlay(System.Text.Json.Nodes.JsonObject p)
	{
		var boxes = new List<SplatScan.Overlay>();
		if (Bool(p, "overlay", true) == false) return boxes;                 // "overlay":false = scan without boxes (e.g. a verification screenshot)
		string? only = Str(p, "only");
		var tints = new[] { new Vector3(0.7f, 0.5f, 0.95f), new Vector3(0.95f, 0.35f, 0.6f), new Vector3(0.95f, 0.8f, 0.3f), new Vector3(0.45f, 0.55f, 0.95f) };
		int mi = 0;
		foreach (var o in Scene.Objects)
			if (IsSplat(o) == false && o.IsBone == false && o.Hidden == false && o.Mesh is not null && o.Mesh.Faces.Count > 0
			    && (only is null || o.Name.Contains(only, StringComparison.OrdinalIgnoreCase)))
			{
				// a Blockout name picks its colour; anything else keeps the cyclic tints
				Vector3? bw = BlockoutColour(o.Name);
				// mi advances only for meshes without a Blockout colour, so the cyclic tints stay
				// consecutive among uncoloured meshes.
				boxes.Add(new SplatScan.Overlay { Mesh = o.Mesh!, World = o.World, Colour = bw ?? tints[mi++ % tints.Length], Label = o.Name });
			}
		return boxes;
	}

	/// <summary>The Blockout's colour per wireframe name: doors orange, windows and glass sky blue, voids
	/// near-black, trim cream white, walls light grey, ceilings near-white, floors grey, stairs and rails
	/// green; any other name has none.</summary>
	private static Vector3? BlockoutColour(string name)
	{
		string n = name.ToLowerInvariant();
		// The order of the checks decides names that match several words: "door" wins over
		// everything, so "wall_door" is orange and "floor_trim" is cream white.
		if (n.Contains("door")) return new Vector3(0.95f, 0.45f, 0.12f);                // doors: orange
		if (n.Contains("window") || n.Contains("glass")) return new Vector3(0.35f, 0.75f, 0.95f);   // windows and glass: sky blue
		if (n.Contains("void")) return new Vector3(0.12f, 0.12f, 0.14f);               // walk-through portals — matte black, like an opening into a dark room
		if (n.Contains("trim") || n.Contains("casing") || n.Contains("baseboard") || n.Contains("skirting")) return new Vector3(0.98f, 0.96f, 0.9f);   // trim: cream white
		if (n.Contains("wall")) return new Vector3(0.72f, 0.76f, 0.84f);                // standing walls: light grey
		if (n.Contains("ceiling")) return new Vector3(0.86f, 0.86f, 0.88f);             // ceilings: near-white
		if (n.Contains("floor")) return new Vector3(0.62f, 0.6f, 0.58f);                 // floors: grey
		if (n.Contains("stair") || n.Contains("banister") || n.Contains("rail")) return new Vector3(0.35f, 0.85f, 0.45f);   // stairs and their rails: green
		return null;
	}

	private static string ShotPath(System.Text.Json.Nodes.JsonObject p, string kind)
	{
		string? path = Str(p, "path");
		// With no path given, a file in a temp subfolder is named by kind and the local time down
		// to milliseconds; two shots of the same kind within one millisecond, or on different days
		// at the same time, get the same name.
		if (path is null or "")
		{
			string dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "landenor_splat");
			System.IO.Directory.CreateDirectory(dir);
			path = System.IO.Path.Combine(dir, $"{kind}_{DateTime.Now:HHmmss_fff}.png");
		}
		return path;
	}
}
