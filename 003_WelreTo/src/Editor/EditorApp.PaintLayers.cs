/*
 * Draws the paint-layer panel of an object's texture set with ImGui, rebuilt each frame: the add,
 * copy and delete buttons, the layer list, then property, mask and filter sections for the
 * selected layer. Layers live in the index-ordered list ts.Layers, with ts.SelectedLayer holding
 * an index. A layer belongs to a folder through its Folder field holding that folder's Id, where
 * -1 means none. Edits end in ts.Refresh(recompose: false). Moving, duplicating and deleting also
 * clear paintUndo.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ImGuiNET;
using WelreTo.Core.Addons;
using WelreTo.Core.Paint;
using WelreTo.Core.Scenes;
using WelreTo.UI;

namespace WelreTo.Editor;

public sealed partial class EditorApp : IDisposable, IAddonHost
{
	private void PaintLayersTab(SceneObject o, TextureSet ts)
	{
		// Five buttons share the row; 8 pixels are taken off for the four 2-pixel gaps, so 408
		// pixels available gives 80 per button.
		float bw = (ImGui.GetContentRegionAvail().X - 8) / 5f;
		PaintLayer cur = ts.Current;
		// With no selection this is -1 (no folder). A selected folder gives its own Id. A selected
		// layer gives the folder it already sits in, which may itself be -1.
		int newFolder = cur == null ? -1 : (cur.IsFolder ? cur.Id : cur.Folder); // new layers go into the selected folder
		if (ImGui.Button("+ Paint", new System.Numerics.Vector2(bw, 0)))
			AddLayer(ts, new PaintLayer { Name = "Paint " + ts.Layers.Count, Kind = LayerKind.Paint, Folder = newFolder });
		Theme.Tip("New layer to paint on");
		ImGui.SameLine(0, 2);
		if (ImGui.Button("+ Fill", new System.Numerics.Vector2(bw, 0)))
			AddLayer(ts, new PaintLayer { Name = "Fill " + ts.Layers.Count, Kind = LayerKind.Fill, Color = brush.ColorValue, Folder = newFolder, Mask = MaskGen.All });
		Theme.Tip("Material layer (colour, roughness...) shown where you paint its mask, or by a smart mask");
		ImGui.SameLine(0, 2);
		if (ImGui.Button("+ Folder", new System.Numerics.Vector2(bw, 0)))
			AddLayer(ts, new PaintLayer { Name = "Folder " + ts.Layers.Where(l => l.IsFolder).Count(), Kind = LayerKind.Folder });
		Theme.Tip("Group layers: one switch, one opacity and one mask for all of them");
		ImGui.SameLine(0, 2);
		// The null check is on ts.Current, but the index passed on is ts.SelectedLayer.
		if (ImGui.Button("Copy", new System.Numerics.Vector2(bw, 0)) && cur != null) DuplicateLayer(ts, ts.SelectedLayer);
		Theme.Tip("Duplicate the selected layer");
		ImGui.SameLine(0, 2);
		// The last non-folder layer can never be deleted; folders always can. For example, with
		// [Folder, Paint] and Paint selected the count is 1, so the button is disabled.
		bool canDel = ts.Layers.Count(l => !l.IsFolder) > 1 || (cur?.IsFolder ?? false);
		if (!canDel) ImGui.BeginDisabled();
		if (ImGui.Button("Delete", new System.Numerics.Vector2(bw, 0)))
			DeleteLayer(ts, ts.SelectedLayer);
		if (!canDel) ImGui.EndDisabled();

		LayerList(ts);
		// Re-read after LayerList, since clicks in the list may have changed the selection or the
		// layer count.
		PaintLayer l = ts.Current;
		if (l == null) return;

		ImGui.Spacing();
		if (Ui.Header(l.IsFolder ? "Folder" : "Layer", ImGuiNET.ImGuiTreeNodeFlags.DefaultOpen))
			LayerProperties(ts, l);
		if (Ui.Header("Mask", ImGuiNET.ImGuiTreeNodeFlags.DefaultOpen))
			LayerMask(ts, l);
		if (!l.IsFolder && Ui.Header("Filters", ImGuiNET.ImGuiTreeNodeFlags.None))
			LayerFilters(ts, l);

		if (Ui.Header("My smart materials", ImGuiNET.ImGuiTreeNodeFlags.None))
		{
			// save the non-paint layers of this material as a reusable material
			Ui.TextDisabled("Save the fill layers of this set to reuse them on other props (shelf, Smart tab).");
			ImGui.SetNextItemWidth(-80);
			ImGui.InputTextWithHint("##smname", "name", ref smartSaveName, 60u);
			ImGui.SameLine();
			if (ImGui.Button("Save", new System.Numerics.Vector2(-1, 0)) && smartSaveName.Trim().Length > 0)
			{
				string path = SmartLibrary.Save(smartSaveName.Trim(), ts.Layers);
				SetStatus($"Smart material '{smartSaveName.Trim()}' saved ({Path.GetFileName(path)}).");
				smartSaveName = "";
			}
		}
	}

	/// <summary>The layer list: folders with their layers inside (visibility, opacity), everything
	/// in rows that can be dragged to reorder.</summary>
	private void LayerList(TextureSet ts)
	{
		// Height is 24 pixels per row for 3 to 10 rows plus 8; 15 layers clamp to 10 rows, giving
		// 248 pixels, and the child window scrolls beyond that.
		int rows = Math.Clamp(ts.Layers.Count, 3, 10);
		ImGui.BeginChild("##layers", new System.Numerics.Vector2(0, rows * 24 + 8), ImGuiChildFlags.Borders);

		// order: folders keep their own order, the layers inside sit right below them
		var order = new List<int>();
		// Walks from the last index down, so the end of ts.Layers is drawn at the top. A layer
		// whose Folder points at no layer, or at a non-folder, stays at top level. Example: [P0
		// (Folder 5), F (Id 5), P2] gives order [2, 1, 0], with P0 drawn under its expanded
		// folder.
		for (int i = ts.Layers.Count - 1; i >= 0; i--)
		{
			PaintLayer l = ts.Layers[i];
			if (!l.IsFolder && ts.ById(l.Folder)?.IsFolder == true) continue;
			order.Add(i);
			if (l.IsFolder && !l.Collapsed)
				for (int j = ts.Layers.Count - 1; j >= 0; j--)
					if (ts.Layers[j].Folder == l.Id && !ts.Layers[j].IsFolder) order.Add(j);
		}

		// Adding or deleting from a row's menu shifts indices, so the remaining entries of order
		// would be stale; the loop breaks when the count changes.
		int count0 = ts.Layers.Count;
		foreach (int i in order)
		{
			PaintLayer l = ts.Layers[i];
			PaintLayer folder = ts.ById(l.Folder);
			// Treats a Folder value that points at a non-folder as no folder, matching the filter
			// used to build order.
			if (folder != null && !folder.IsFolder) folder = null;
			// Scoping by Id keeps the "##vis", "##fold" and "##ren" widget IDs unique per layer
			// and stable when layers are reordered.
			ImGui.PushID(l.Id);

			bool vis = l.Visible;
			if (ImGui.Checkbox("##vis", ref vis)) { l.Visible = vis; ts.Refresh(false); }
			Theme.Tip("Show / hide");
			ImGui.SameLine();
			if (folder != null)
			{ // layers inside a folder: a little indent and their colour is enough
				ImGui.Dummy(new System.Numerics.Vector2(12, 0)); ImGui.SameLine();
			}

			// the row: a folder gets an arrow, a layer a colour swatch
			System.Numerics.Vector2 t0 = ImGui.GetCursorScreenPos();
			ImDrawListPtr dl = ImGui.GetWindowDrawList();
			if (l.IsFolder)
			{
				if (ImGui.ArrowButton("##fold", l.Collapsed ? ImGuiDir.Right : ImGuiDir.Down)) l.Collapsed = !l.Collapsed;
				ImGui.SameLine();
			}
			else
			{
				// The swatch is a fixed brownish tone for a textured fill, the flat Color for
				// other fills, and light grey for paint layers.
				System.Numerics.Vector3 swSrgb = l.Kind == LayerKind.Fill
					? ((l.HasTextures) ? new System.Numerics.Vector3(0.6f, 0.55f, 0.45f) : l.Color)
					: new System.Numerics.Vector3(0.85f);
				dl.AddRectFilled(t0 + new System.Numerics.Vector2(0, 3), t0 + new System.Numerics.Vector2(14, 17),
					ImGui.ColorConvertFloat4ToU32(new System.Numerics.Vector4(swSrgb, 1)), 2f);
				if (l.Kind == LayerKind.Paint) // a paint layer shows a little brush mark
					dl.AddLine(t0 + new System.Numerics.Vector2(3, 14), t0 + new System.Numerics.Vector2(11, 6),
						0xFF303030u, 2f);
				// Draw-list shapes do not move the cursor, so this 16-pixel dummy reserves room
				// for the 14-pixel swatch.
				ImGui.Dummy(new System.Numerics.Vector2(16, 0)); ImGui.SameLine();
			}

			string tag = (l.Mask != MaskGen.None || l.MaskPaint != null ? "  [mask]" : "")
				+ (l.Filters.Count > 0 ? "  [fx]" : "");
			// layerRename holds the Id, as a string, of the layer being renamed, or null when no
			// rename is in progress.
			if (layerRename == l.Id.ToString())
			{
				ImGui.SetNextItemWidth(-1);
				// Focus is requested every frame while renaming, so the field keeps the keyboard
				// until the edit ends.
				ImGui.SetKeyboardFocusHere();
				// With EnterReturnsTrue this is true only when Enter is pressed, so the name is
				// committed then and not while typing.
				if (ImGui.InputText("##ren", ref layerRenameBuf, 63u,
					ImGuiInputTextFlags.EnterReturnsTrue | ImGuiInputTextFlags.AutoSelectAll))
				{
					l.Name = layerRenameBuf;
					layerRename = null;
				}
				// A click outside the field ends the rename without copying the buffer into the
				// name.
				if (!ImGui.IsItemActive() && ImGui.IsMouseClicked(ImGuiMouseButton.Left)) layerRename = null;
			}
			else
			{
				// Selection is tracked by index, so it is compared with i, not with the Id.
				if (ImGui.Selectable(l.Name + tag, ts.SelectedLayer == i, ImGuiSelectableFlags.AllowDoubleClick))
				{
					ts.SelectedLayer = i;
					if (ImGui.IsMouseDoubleClicked(ImGuiMouseButton.Left))
					{
						layerRename = l.Id.ToString(); layerRenameBuf = l.Name;
					}
					if (ts.View == PaintView.MaskEdit) ts.SetView(PaintView.MaskEdit); // keep the mask in view
				}
				LayerDragDrop(ts, i);
				if (ImGui.BeginPopupContextItem())
				{
					if (ImGui.MenuItem("Rename"))
					{ layerRename = l.Id.ToString(); layerRenameBuf = l.Name; }
					// "Up" is a higher index because the list draws the highest index first.
					// MoveLayer swaps neighbours without looking at folder membership.
					if (ImGui.MenuItem("Move up", null, false, i < ts.Layers.Count - 1)) MoveLayer(ts, i, i + 1);
					if (ImGui.MenuItem("Move down", null, false, i > 0)) MoveLayer(ts, i, i - 1);
					if (ImGui.MenuItem("Duplicate")) DuplicateLayer(ts, i);
					if (!l.IsFolder && l.Folder >= 0 && ImGui.MenuItem("Take out of the folder"))
					{ l.Folder = -1; ts.Refresh(false); }
					if (!l.IsFolder && ImGui.BeginMenu("Put in folder", ts.Layers.Any(x => x.IsFolder)))
					{
						foreach (PaintLayer f in ts.Layers.Where(x => x.IsFolder))
							if (ImGui.MenuItem(f.Name)) { l.Folder = f.Id; ts.Refresh(false); }
						ImGui.EndMenu();
					}
					// Same rule as the Delete button's canDel, but applied to this row's layer.
					if (ImGui.MenuItem("Delete", null, false, l.IsFolder || ts.Layers.Count(x => !x.IsFolder) > 1)) DeleteLayer(ts, i);
					ImGui.EndPopup();
				}
			}
			ImGui.PopID();
			if (ts.Layers.Count != count0) break;
		}
		ImGui.EndChild();
		Ui.TextDisabled("drag to reorder, drop on a folder to put it inside, double-click to rename");
	}

	/// <summary>
	/// Swaps the two entries instead of shifting the list, so only these two layers change
	/// position. Selection follows the moved layer.
	/// </summary>
	private void MoveLayer(TextureSet ts, int from, int to)
	{
		(ts.Layers[to], ts.Layers[from]) = (ts.Layers[from], ts.Layers[to]);
		ts.SelectedLayer = to;
		ts.Refresh(recompose: false);
		paintUndo.Clear(); // indices changed
	}

	/// <summary>
	/// The clone gets a fresh Id from NextId and goes directly after the original.
	/// </summary>
	private void DuplicateLayer(TextureSet ts, int i)
	{
		PaintLayer c = ts.Layers[i].CloneLayer();
		c.Id = ts.NextId++;
		c.Name += " copy";
		ts.Layers.Insert(i + 1, c);
		ts.SelectedLayer = i + 1;
		if (ts.Layers[i].IsFolder) // the children follow the folder
		{
			// Copies are inserted at c's index, which pushes c after them. Duplicating index 0 of
			// [F(Id 3), P(Folder 3)] with c's Id 7 gives [F, copy of P (Folder 7), c, P].
			var kids = ts.Layers.Where(l => l.Folder == ts.Layers[i].Id).ToList();
			int at = ts.Layers.IndexOf(c);
			foreach (PaintLayer k in kids)
			{
				PaintLayer copy = k.CloneLayer();
				copy.Id = ts.NextId++;
				copy.Folder = c.Id;
				ts.Layers.Insert(at++, copy);
			}
		}
		ts.Refresh(recompose: false);
		paintUndo.Clear();
	}

	/// <summary>
	/// Children of a deleted folder are kept and become top-level layers.
	/// </summary>
	private void DeleteLayer(TextureSet ts, int i)
	{
		PaintLayer l = ts.Layers[i];
		if (l.IsFolder) // free the children first
			foreach (PaintLayer k in ts.Layers.Where(x => x.Folder == l.Id)) k.Folder = -1;
		ts.Layers.RemoveAt(i);
		// Selection moves to the previous index, clamped to the list. Deleting index 0 selects 0,
		// and deleting index 4 of 5 selects 3.
		ts.SelectedLayer = Math.Max(0, Math.Min(i - 1, ts.Layers.Count - 1));
		ts.Refresh(recompose: false);
		paintUndo.Clear(); // indices changed
	}

	private void AddLayer(TextureSet ts, PaintLayer l)
	{
		l.Id = ts.NextId++;
		// Inserts just above the selection in draw order. Selected index 2 gives position 3, and a
		// selection of -1 gives 0. Unlike the move, duplicate and delete methods, this does not
		// clear paintUndo.
		int at = Math.Clamp(ts.SelectedLayer + 1, 0, ts.Layers.Count);
		ts.Layers.Insert(at, l);
		ts.SelectedLayer = ts.Layers.IndexOf(l);
		ts.Refresh(recompose: false); // a fresh layer shows nothing on the model
	}

	private void LayerProperties(TextureSet ts, PaintLayer l)
	{
		// Changes are collected across all widgets, so the set is refreshed once at the end.
		bool changed = false;
		ImGui.SetNextItemWidth(-90);
		changed |= ImGui.SliderFloat("Opacity", ref l.Opacity, 0f, 1f);
		// A folder only has an opacity here, so it returns before the blend, channel and fill
		// controls.
		if (l.IsFolder)
		{
			Ui.TextDisabled("Opacity, visibility and mask apply to every layer inside.");
			if (changed) ts.Refresh(recompose: false);
			return;
		}
		// The Combo works on an int, so the order of BlendNames must follow the values of
		// PaintBlend.
		int blend = (int)l.Blend;
		ImGui.SetNextItemWidth(-90);
		if (ImGui.Combo("Blend", ref blend, BlendNames, BlendNames.Length)) { l.Blend = (PaintBlend)blend; changed = true; }
		changed |= ImGui.Checkbox("Colour##lc", ref l.UseColor); ImGui.SameLine();
		changed |= ImGui.Checkbox("Relief##lh", ref l.UseHeight); ImGui.SameLine();
		changed |= ImGui.Checkbox("Rough##lr", ref l.UseRough); ImGui.SameLine();
		changed |= ImGui.Checkbox("Metal##lm", ref l.UseMetal);
		changed |= ImGui.Checkbox("Emissive##le", ref l.UseEmissive); ImGui.SameLine();
		changed |= ImGui.Checkbox("Opacity##la", ref l.UseAlpha);
		if (l.Kind == LayerKind.Fill)
		{
			if (ImGui.Button(l.Graph != null ? $"Edit the node material ({l.Graph.Nodes.Count} nodes)##ng" : "Node material...##ng", new System.Numerics.Vector2(-1, 0)))
				OpenNodeEditor(l);
			Theme.Tip("Build the layer from nodes (noise, cells, bricks, mesh masks, colour ramp, mix, math...), like ArmorPaint. The layer's colour, roughness, relief and metal then come from the graph.");
			if (l.Graph != null) Ui.TextDisabled("Colour / roughness / relief / metal come from the node material.");
			// A textured fill replaces the flat colour picker; Color is then edited as a tint over
			// the texture.
			if (!l.HasTextures)
				changed |= ImGui.ColorEdit3("Colour##2", ref l.Color, ImGuiColorEditFlags.Float);
			else
			{ // a picture texture instead of the flat colour ("Add a texture" in the shelf)
				// Falls back to the height texture's name, then to an empty name.
				Ui.TextDisabled("Texture: " + Path.GetFileNameWithoutExtension(l.TexDiffuse ?? l.TexHeight ?? ""));
				ImGui.SetNextItemWidth(-90);
				// Texture-related edits call TexturesChanged on top of the final Refresh.
				if (ImGui.DragFloat("Tile size", ref l.TileMetres, 0.01f, 0.05f, 50f, "%.2f m")) { l.TexturesChanged(); changed = true; }
				if (l.TexHeight != null)
				{
					ImGui.SetNextItemWidth(-90);
					if (ImGui.SliderFloat("Relief strength", ref l.TexHeightAmount, 0f, 1f)) { l.TexturesChanged(); changed = true; }
				}
				changed |= ImGui.ColorEdit3("Tint", ref l.Color, ImGuiColorEditFlags.Float);
			}
			ImGui.SetNextItemWidth(-90);
			changed |= ImGui.SliderFloat("Roughness", ref l.Rough, 0f, 1f);
			ImGui.SetNextItemWidth(-90);
			changed |= ImGui.SliderFloat("Metal", ref l.Metal, 0f, 1f);
			if (l.UseHeight)
			{
				ImGui.SetNextItemWidth(-90);
				changed |= ImGui.SliderFloat("Relief", ref l.Height, 0f, 1f);
			}
			if (l.UseEmissive)
			{
				ImGui.SetNextItemWidth(-90);
				changed |= ImGui.SliderFloat("Emissive", ref l.Emissive, 0f, 1f);
			}
			if (l.UseAlpha)
			{
				ImGui.SetNextItemWidth(-90);
				changed |= ImGui.SliderFloat("Opacity value", ref l.Alpha, 0f, 1f);
			}
			ImGui.SetNextItemWidth(-90);
			changed |= ImGui.SliderFloat("Variation", ref l.ColorNoise, 0f, 1f);
			ImGui.SetNextItemWidth(-90);
			changed |= ImGui.SliderFloat("Relief noise", ref l.HeightNoise, 0f, 1f);
			// a procedural pattern in the fill (bricks, planks ...)
			int fp = (int)l.Pattern;
			ImGui.SetNextItemWidth(-90);
			if (ImGui.Combo("Pattern", ref fp, PatternNames, PatternNames.Length)) { l.Pattern = (FillPattern)fp; changed = true; }
			Theme.Tip("A procedural texture in the fill: the colour above where the pattern is dark, the second colour where it is bright (bricks: the mortar).");
			if (l.Pattern != FillPattern.None)
			{
				changed |= ImGui.ColorEdit3(l.Pattern == FillPattern.Bricks ? "Mortar##pc" : "Colour 2##pc", ref l.PatternColor, ImGuiColorEditFlags.Float);
				ImGui.SetNextItemWidth(-90);
				changed |= ImGui.SliderFloat(l.Pattern == FillPattern.Bricks ? "Rows / m" : "Pattern scale", ref l.PatternScale, 0.2f, 60f, "%.1f",
					ImGuiSliderFlags.Logarithmic);
				ImGui.SetNextItemWidth(-90);
				changed |= ImGui.SliderFloat("Pattern relief", ref l.PatternRelief, -1f, 1f);
				// the second colour's own roughness (bricks: mortar that is not as glossy as the brick)
				bool own = l.PatternRough >= 0;
				if (ImGui.Checkbox("Own roughness##pr", ref own)) { l.PatternRough = own ? 0.9f : -1f; changed = true; }
				if (own)
				{
					ImGui.SameLine();
					ImGui.SetNextItemWidth(-90);
					changed |= ImGui.SliderFloat("##prv", ref l.PatternRough, 0f, 1f);
				}
				// bend the whole pattern (and the mask) with noise, like a scratches image
				ImGui.SetNextItemWidth(-90);
				changed |= ImGui.SliderFloat("Warp##pw", ref l.Warp, 0f, 0.5f, "%.2f m");
				Theme.Tip("Bends the pattern (and the mask) with noise.");
				// Warp size is only offered once warp is above a tiny epsilon.
				if (l.Warp > 0.0001f)
				{
					ImGui.SetNextItemWidth(-90);
					changed |= ImGui.SliderFloat("Warp size##pws", ref l.WarpScale, 0.2f, 30f);
				}
				// The seed is the tick count masked to its low 16 bits, so it falls in 0..65535.
				if (ImGui.SmallButton("New seed##pat")) { l.Seed = Environment.TickCount & 0xFFFF; changed = true; }
				// changed also includes edits made higher up in this method, so any fill edit
				// while a pattern is active marks the mask as changed.
				if (changed) l.MaskChanged();
			}
		}
		else if (ImGui.SmallButton("Clear this layer"))
		{
			// Drops every painted channel of a paint layer at once.
			l.PColor = null; l.Cover = l.PHeight = l.PRough = l.PMetal = l.PEmis = l.PAlpha = null;
			changed = true;
		}
		if (changed) ts.Refresh(recompose: false);
	}

	private void LayerMask(TextureSet ts, PaintLayer l)
	{
		bool changed = false;
		// the wheres (all or an edge) as one dropdown
		int wi = Array.FindIndex(WhereChoices, w => w.gen == l.Mask && w.invert == l.MaskInvert);
		if (wi < 0) wi = Array.FindIndex(WhereChoices, w => w.gen == l.Mask);
		if (wi < 0) wi = 0;
		ImGui.SetNextItemWidth(-90);
		if (ImGui.Combo("Where", ref wi, WhereChoices.Select(w => w.name).ToArray(), WhereChoices.Length))
		{ l.Mask = WhereChoices[wi].gen; l.MaskInvert = WhereChoices[wi].invert; changed = true; }
		if (l.Mask == MaskGen.MaskParts) // pick the parts a mask covers (like an ID map, but on the model)
		{
			FillScope sc = l.MaskPartScope;
			// Maps the scope to the combo order Face 0, Connected piece 1, UV island 2; any other
			// scope shows as 1. Changing the scope empties the picked parts.
			int sci = sc == FillScope.Face ? 0 : sc == FillScope.Uv ? 2 : 1;
			ImGui.SetNextItemWidth(-90);
			if (ImGui.Combo("Part##mps", ref sci, "Face\0Connected piece\0UV island\0")) { l.MaskPartScope = sci == 0 ? FillScope.Face : sci == 2 ? FillScope.Uv : FillScope.Connected; l.MaskParts.Clear(); changed = true; }
			// Turning picking on also switches paintMode on.
			if (Theme.Toggle(partPick ? "Picking: click the parts (click here to stop)" : "Pick the parts on the model", partPick, new System.Numerics.Vector2(-1, 0)))
			{ partPick = !partPick; if (partPick) paintMode = true; }
			Theme.Tip("Each click on the model adds the part under the mouse to this layer's mask (again: takes it out). Like a colour-ID mask, without making an ID map.");
			Ui.TextDisabled($"{l.MaskParts?.Count ?? 0} part(s) picked");
			ImGui.SameLine();
			if (ImGui.SmallButton("Clear##mp")) { l.MaskParts.Clear(); changed = true; }
			changed |= ImGui.Checkbox("Invert##mpi", ref l.MaskInvert);
		}
		else partPick = false;

		// Amount, sharpness and the other generator sliders apply only to generated masks, not
		// None, All or picked parts.
		if (l.Mask != MaskGen.None && l.Mask != MaskGen.All && l.Mask != MaskGen.MaskParts)
		{
			// the slider reads "Amount": raise it for more spread, lower for it to tighten up
			float amount = 1f - l.MaskThreshold;
			ImGui.SetNextItemWidth(-90);
			if (ImGui.SliderFloat("Amount", ref amount, 0f, 1f)) { l.MaskThreshold = 1f - amount; changed = true; }
			ImGui.SetNextItemWidth(-90);
			changed |= ImGui.SliderFloat("Sharpness", ref l.MaskContrast, 0.5f, 20f);
			ImGui.SetNextItemWidth(-90);
			changed |= ImGui.SliderFloat("Breakup", ref l.MaskBreakup, 0f, 1f);
			// These range checks rely on the declared order of MaskGen. The scale slider is also
			// shown for any mask once breakup is above zero.
			if (l.Mask is >= MaskGen.Noise and <= MaskGen.Cracks or >= MaskGen.MaskStains and <= MaskGen.Stitches
				|| l.MaskBreakup > 0f)
			{
				ImGui.SetNextItemWidth(-90);
				changed |= ImGui.SliderFloat(l.Mask == MaskGen.Cells ? "Tiles / m" : l.Mask == MaskGen.Planks ? "Rows / m" : "Scale",
					ref l.MaskNoiseScale, 0.5f, 60f);
			}
			ImGui.SetNextItemWidth(-90);
			changed |= ImGui.SliderFloat("Warp##mw", ref l.Warp, 0f, 0.5f, "%.2f m");
			Theme.Tip("Bends the mask with noise (straight lines become wobbly).");
			changed |= ImGui.Checkbox("Invert", ref l.MaskInvert); ImGui.SameLine();
			if (ImGui.SmallButton("New seed"))
			{ l.Seed = Environment.TickCount & 0xFFFF; changed = true; }
		}

		Ui.TextDisabled("Smart masks");
		float half = (ImGui.GetContentRegionAvail().X - 4) / 2f;
		// Smart masks are laid out two per row: odd indices join the previous button's line, with
		// a 4-pixel gap taken from the width.
		for (int s = 0; s < SmartMasks.All.Length; s++)
		{
			if (s % 2 == 1) ImGui.SameLine(0, 4);
			if (ImGui.Button(SmartMasks.All[s].Name, new System.Numerics.Vector2(half, 0)))
			{ SmartMasks.All[s].Apply(l); changed = true; }
			Theme.Tip(SmartMasks.All[s].Tip);
		}

		ImGui.Spacing();
		// The state is captured before the toggle, so the label and the flip both use the value
		// from before the click.
		bool maskEdit = brush.MaskMode;
		if (Theme.Toggle(maskEdit ? "Painting the mask (click to stop)" : "Paint on this mask", maskEdit, new System.Numerics.Vector2(-1, 0)))
		{
			brush.MaskMode = !maskEdit;
			// Painting a mask only allows Brush, Eraser or Fill; any other tool is switched to
			// Brush.
			if (brush.MaskMode && paintTool is not (PaintTool.Brush or PaintTool.Eraser or PaintTool.Fill)) SetPaintTool(PaintTool.Brush);
		}
		Theme.Tip("Brush shows the layer, eraser hides it, on top of the mask above.");
		if (l.MaskPaint != null || l.PaintedMask != null)
		{
			if (ImGui.SmallButton("Clear the painted mask")) { l.MaskPaint = null; l.PaintedMask = null; changed = true; }
		}
		ImGui.SameLine();
		// Switches between the mask view and the shaded result.
		if (ImGui.SmallButton(ts.View == PaintView.MaskEdit ? "Show the result" : "Show the mask"))
			ts.SetView(ts.View == PaintView.MaskEdit ? PaintView.Shaded : PaintView.MaskEdit);
		// Any mask edit marks the mask as changed before the single refresh.
		if (changed) { l.MaskChanged(); ts.Refresh(recompose: false); }
	}
}
