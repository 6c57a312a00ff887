/*
 * Builds the paint properties panel with ImGui, rebuilding it every frame from the selected object
 * and the editor's shared paint state: the paint mode flag, the tool, the brush, the terrain layer
 * and the active tab. PaintProps picks one of several screens. Map game models can only start
 * terrain painting, once EditInPlace succeeds, and are then passed to MapOwnCopyGate. Objects
 * without a texture set get either the terrain brush panel or the start screen. Objects with a set
 * get the tabbed tools, layers, bake and export views. Terrain painting works on vertex colours
 * and never creates a texture set, which is why it can run on an object whose Paint is still null.
 */
using System;
using System.Linq;
using System.Numerics;
using ImGuiNET;
using WelreTo.Core.Gta;
using WelreTo.Core.Mesh;
using WelreTo.Core.Paint;
using WelreTo.Core.Scenes;
using WelreTo.UI;

namespace WelreTo.Editor;

public sealed partial class EditorApp
{
	private void PaintProps()
	{
		var o = Current;
		if (o == null)
		{
			Ui.TextDisabled("Select the object to paint.");
			return;
		}
		// Map game models take this branch and always return from it. EditInPlace is called only
		// after the toggle is clicked, because the && short-circuits, so a plain frame never
		// starts making the copy.
		if (MapGameModel(o))
		{
			if (TerrainMaterialOf(o) != null)
			{
				Ui.TextWrapped("This model uses a terrain material: paint where each of its 4 ground textures shows.");
				bool clicked = Theme.Toggle("PAINT TERRAIN LAYERS", true, new(-1, 40));
				TutRect("terrain_start");
				// StartTerrainPaint runs only when EditInPlace reports success. Otherwise the
				// frame falls through to the copy gate below.
				if (clicked && EditInPlace(o))
				{
					StartTerrainPaint(o);
					return;
				}
				Ui.TextDisabled("Landenor makes your own copy of the model first: it is saved as a new model with the map.");
				ImGui.Separator();
			}
			MapOwnCopyGate(o, "paint it");
			return;
		}
		var set = o.Paint;
		// Terrain: if no texture set exists, only the 4-layer blend painting leads
		// in, next to the usual "Paint this object".
		if (set == null && paintMode && paintTool == PaintTool.VertexColour
			&& terrainPaintLayer >= 0 && TerrainMaterialOf(o) is { } tm)
		{
			if (Theme.Toggle("PAINTING TERRAIN  -  Esc to stop", true, new Vector2(-1, 32)))
			{
				paintMode = false;
				terrainPaintLayer = -1;
			}
			TerrainLayerOptions(o, tm);
			float rad = brush.Radius;
			ImGui.SetNextItemWidth(-90);
			// The logarithmic slider gives fine control at small sizes across the wide 0.05 to 20
			// m range. The value is written back only on a change, so the brush keeps its radius
			// on idle frames.
			if (ImGui.SliderFloat("Size (m)", ref rad, 0.05f, 20f, "%.2f", ImGuiSliderFlags.Logarithmic)) brush.Radius = rad;
			float str = brush.Strength;
			ImGui.SetNextItemWidth(-90);
			if (ImGui.SliderFloat("Strength", ref str, 0.05f, 1f, "%.2f")) brush.Strength = str;
			float hrd = brush.Hardness;
			ImGui.SetNextItemWidth(-90);
			if (ImGui.SliderFloat("Hardness", ref hrd, 0f, 0.99f, "%.2f")) brush.Hardness = hrd;
			Ui.TextDisabled("[ and ] change the size. Ctrl+Z undoes a stroke.");
			return;
		}
		// No texture set yet: offer terrain painting when a terrain material is used, then the
		// setup for layered painting.
		if (set == null)
		{
			if (TerrainMaterialOf(o) != null)
			{
				Ui.TextWrapped("This model uses a terrain material: paint where each of its 4 ground textures shows.");
				bool clicked = Theme.Toggle("PAINT TERRAIN LAYERS", true, new(-1, 40));
				TutRect("terrain_start");
				if (clicked) StartTerrainPaint(o);
				ImGui.Separator();
			}
			Ui.TextWrapped("Paint the model in layers, then Landenor makes the GTA textures (diffuse, normal, spec).");
			ImGui.Spacing();
			ImGui.SetNextItemWidth(-90);
			// IndexOf returns -1 when paintRes is not one of PaintSizes. Math.Max turns that into
			// 0, so the combo then shows the first size instead of an invalid index.
			int ri = Math.Max(0, Array.IndexOf(PaintSizes, paintRes));
			if (ImGui.Combo("Resolution", ref ri, PaintSizes.Select(s => s + " px").ToArray(), PaintSizes.Length))
				paintRes = PaintSizes[ri];
			Theme.Tip("Working resolution. The GTA export is reduced to 1024 by default (Export tab).");
			if (Theme.Toggle("PAINT THIS OBJECT", true, new(-1, 40)))
			{
				// Needs usable UVs: make them if the model has none.
				if (!TexelMap.HasUsableUvs(o.Mesh))
					DoMesh("Smart UV Project", (oo, m, s) => UvUnwrap.SmartProject(m, 66f, 0.004f, null));
				StartPaint(o);
			}
			Ui.TextDisabled("UVs are made automatically if the model has none. One texture set per material.");
			return;
		}
		var ts = set.Cur;
		// The object changed since the set was made: offer a rebuild (that
		// restarts the layers) rather than leaving it on stale data.
		if (paintMeshVersion.TryGetValue(o.Id, out int v) && v != o.Version && Level == SubObject.Object
			&& paintTool != PaintTool.VertexColour)
		{
			Ui.TextColored(new(1f, 0.65f, 0.3f, 1), "The model changed.");
			ImGui.SameLine();
			if (ImGui.SmallButton("Update"))
			{
				// Every texture set is rebuilt and uploaded, not only the active one. Storing the
				// new Version afterwards clears the warning on the next frame.
				foreach (var t in set.Sets)
				{
					t.Rebuild(o.Mesh, aoRays);
					UploadPaint(o, t, true);
				}
				paintMeshVersion[o.Id] = o.Version;
			}
		}
		// The toggle shows paintMode and flips it on click. Esc is named in the label, but it is
		// handled elsewhere.
		if (Theme.Toggle(paintMode ? "PAINTING  -  Esc to stop" : "START PAINTING", paintMode, new(-1, 32))) paintMode = !paintMode;
		if (Level != SubObject.Object)
			Ui.TextColored(new(1, 0.65f, 0.3f, 1), "Go back to Object Mode (Tab) to paint.");

		// One texture set per material of the model.
		if (set.Sets.Count > 1)
		{
			ImGui.SetNextItemWidth(-90);
			int si = set.Active;
			if (ImGui.Combo("Texture set", ref si, set.Sets.Select(s => s.Name).ToArray(), set.Sets.Count))
			{
				set.Active = si;
				// Strokes on the undo stack belong to the previous set, so they are dropped when
				// the active set changes.
				paintUndo.Clear();
			}
			Theme.Tip("One texture set per material of the model, each with its own layers and textures.");
		}
		// Paint has the rack on the right for the layer list: here only what
		// paints with it, in tabs, so the panel stays readable.
		ImGui.Spacing();
		string[] pt = { "Tools", "Layers", "Bake", "Export" };
		// Three 2 px gaps take 6 px. With 406 px free, each of the four tabs is 100 px wide.
		float ptw = (ImGui.GetContentRegionAvail().X - 6) / pt.Length;
		for (int i = 0; i < pt.Length; i++)
		{
			if (i > 0) ImGui.SameLine(0, 2);
			if (Theme.Toggle(pt[i], paintTab == i, new(ptw, 26))) paintTab = i;
		}
		ImGui.Separator();
		switch (paintTab)
		{
			case 0: PaintToolsTab(o, ts); break;
			case 1: PaintLayersTab(o, ts); break;
			case 2: PaintBakeTab(o, ts); break;
			// default also catches any paintTab value outside 0 to 3, which then shows Export.
			default: PaintExportTab(o, ts); break;
		}
		return;
	}

	// ---- Paint panel tabs ----

	private void PaintToolsTab(SceneObject o, TextureSet ts)
	{
		// The tools, four a row, smaller than the viewport ones.
		float pw = (ImGui.GetContentRegionAvail().X - 6) / 4;
		for (int i = 0; i < ToolButtons.Length; i++)
		{
			if (i % 4 != 0) ImGui.SameLine(0, 2);
			var (t, n, tip) = ToolButtons[i];
			if (Theme.Toggle(n, paintTool == t, new(pw, 28))) SetPaintTool(t);
			Theme.Tip(tip);
		}
		ImGui.Spacing();

		// The vertex colour tool gets its own options and a brush without tip or jitter controls,
		// then returns before the texture paint settings.
		if (paintTool == PaintTool.VertexColour) { VertexColourOptions(o); BrushShape(false); return; }

		switch (paintTool)
		{
			case PaintTool.Decal:
				Ui.TextDisabled(brush.Stamp != null ? "Decal: " + brush.StampName : "Pick a decal in the shelf (right).");
				ImGui.SetNextItemWidth(-90);
				ImGui.SliderFloat("Angle", ref brush.StampAngle, -180f, 180f, "%.0f°");
				ImGui.Checkbox("One print per click", ref brush.StampOnce);
				break;
			case PaintTool.Fill:
				ImGui.SetNextItemWidth(-90);
				{
					// The combo edits an int, so the enum is cast to int and back. The order of
					// ScopeNames must match the FillScope values.
					int si = (int)fillScope;
					if (ImGui.Combo("Fill", ref si, ScopeNames, ScopeNames.Length)) fillScope = (FillScope)si;
				}
				Ui.TextDisabled("Click the model: the brush colour / channels fill that part.");
				break;
			case PaintTool.Clone:
				Ui.TextDisabled(cloneSource == null ? "Ctrl+click the source first." : "Source set (green cross). Ctrl+click again to change it.");
				break;
			case PaintTool.Smudge:
				Ui.TextDisabled("Drags the colours under the brush along the stroke.");
				break;
		}
		// Colour and channel values only matter to tools that lay down material: the brush and
		// fill.
		if ((paintTool == PaintTool.Brush || paintTool == PaintTool.Fill) && Ui.Header("Colour and channels", ImGuiTreeNodeFlags.DefaultOpen))
			PaintChannels();
		if (paintTool != PaintTool.Fill)
		{
			if (Ui.Header("Brush", ImGuiTreeNodeFlags.DefaultOpen)) BrushShape(true);
			if (Ui.Header("Stroke")) StrokeOptions();
		}
		ImGui.Spacing();
		bool mask = brush.MaskMode;
		if (ImGui.Checkbox("Paint the mask of the selected layer", ref mask)) brush.MaskMode = mask;
		Theme.Tip("White shows the layer, the eraser hides it. Works on fills, paint layers and folders.");
		if (paintTool == PaintTool.Eraser && !brush.MaskMode) Ui.TextDisabled("Erases the selected paint layer.");
	}

	private void PaintChannels()
	{
		// Sized so that twelve square swatches with eleven 5 px gaps (55 px) fill one row.
		float sw = (ImGui.GetContentRegionAvail().X - 55) / 12;
		for (int i = 0; i < Swatches.Length; i++)
		{
			if (i > 0) ImGui.SameLine(0, 5);
			ImGui.PushID(i);
			var c = Swatches[i].c;
			// A swatch is marked with "o" when it is within 0.01 of the brush colour, so a colour
			// edited by hand to a near value still counts as current.
			bool cur = Vector3.Distance(c, brush.ColorValue) < 0.01f;
			ImGui.PushStyleColor(ImGuiCol.Button, new Vector4(c, 1));
			ImGui.PushStyleColor(ImGuiCol.ButtonHovered, new Vector4(c * 1.2f, 1));
			if (ImGui.Button(cur ? "o" : "", new Vector2(sw, sw)))
			{
				brush.ColorValue = c;
				brush.Color = true;
			}
			// Pops the two colours pushed above. PushID and PopID keep the buttons with empty
			// labels distinct.
			ImGui.PopStyleColor(2);
			Theme.Tip(Swatches[i].n);
			ImGui.PopID();
		}
		ImGui.Checkbox("##pc", ref brush.Color);
		ImGui.SameLine();
		ImGui.ColorEdit3("Colour", ref brush.ColorValue, ImGuiColorEditFlags.NoInputs);
		ImGui.SameLine();
		if (Theme.Toggle("Pick##eyed", paintPick, new(46, 0))) paintPick = !paintPick;
		Theme.Tip("Eyedropper (I): click the model, the brush takes its colour, roughness, metal and relief.");
		ImGui.SameLine();
		ImGui.SetNextItemWidth(-1);
		// The finish is read back from the channels. It is Metal when the metal channel is on with
		// a value above 0.5, Glossy when roughness is below 0.35, and Matte otherwise. For
		// example, roughness 0.2 with metal off shows Glossy.
		int fin = brush.Metal && brush.MetalValue > 0.5f ? 2 : brush.RoughValue < 0.35f ? 1 : 0;
		if (ImGui.Combo("##finish", ref fin, ["Matte", "Glossy", "Metal"], 3))
		{
			// Picking a finish switches both channels on and sets the pair. Matte is (0.8, 0),
			// Glossy is (0.2, 0) and Metal is (0.3, 1), which read back as the same choice on the
			// next frame.
			brush.Roughness = brush.Metal = true;
			(brush.RoughValue, brush.MetalValue) = fin switch { 1 => (0.2f, 0f), 2 => (0.3f, 1f), _ => (0.8f, 0f) };
		}
		biu("Relief", ref brush.Height, ref brush.HeightValue, "Height: becomes the normal map (0.5 = flat).");
		biu("Roughness", ref brush.Roughness, ref brush.RoughValue, "0 glossy, 1 matte (GTA specular map).");
		biu("Metal", ref brush.Metal, ref brush.MetalValue, "Metal shines more in GTA.");
		biu("Emissive", ref brush.Emissive, ref brush.EmissiveValue, "Glowing parts: screens, signs. Export tab turns them into the GTA emissive shader.");
		biu("Opacity", ref brush.Alpha, ref brush.AlphaValue, "0 = transparent (holes, glass). The diffuse becomes DXT5 and the material an alpha shader.");
	}

	private void BrushShape(bool withTip)
	{
		ImGui.SetNextItemWidth(-90);
		// The drag range is 0.002 m to 20 m, matching the terrain slider's upper limit.
		ImGui.DragFloat("Size", ref brush.Radius, 0.002f, 0.002f, 20f, "%.2f m");
		Theme.Tip("Also [ and ] while painting.");
		ImGui.SetNextItemWidth(-90);
		ImGui.SliderFloat("Strength##2", ref brush.Strength, 0.02f, 1f);
		ImGui.SetNextItemWidth(-90);
		ImGui.SliderFloat("Hardness##2", ref brush.Hardness, 0f, 1f);
		if (withTip)
		{
			if (paintTool != PaintTool.Decal)
			{
				ImGui.SetNextItemWidth(-90);
				if (ImGui.BeginCombo("Tip", BrushTips.LabelOf(brush.TipName)))
				{
					foreach (string n in BrushTips.Names)
						if (ImGui.Selectable(n, (brush.TipName ?? "Round") == n)) PickTip(n);
					Ui.TextDisabled("+ 80 alphas in the shelf (Alphas tab)");
					ImGui.EndCombo();
				}
				Theme.Tip("Shape of the brush. The shelf's Alphas tab has 80 more and your own.");
			}
			// Jitter and tip angle only change something when there is a tip shape or a decal
			// stamp. Decals use the Angle slider on the Tools tab instead.
			if (brush.Tip != null || brush.Stamp != null)
			{
				ImGui.SetNextItemWidth(-90); ImGui.SliderFloat("Size jitter", ref brush.SizeJitter, 0f, 1f);
				ImGui.SetNextItemWidth(-90); ImGui.SliderFloat("Angle jitter", ref brush.AngleJitter, 0f, 180f, "%.0f°");
				if (paintTool != PaintTool.Decal)
				{
					ImGui.SetNextItemWidth(-90);
					ImGui.SliderFloat("Angle##2", ref brush.StampAngle, -180f, 180f, "%.0f°");
				}
			}
		}
	}

	private void StrokeOptions()
	{
		ImGui.SetNextItemWidth(-90);
		ImGui.SliderFloat("Spacing", ref brush.Spacing, 0.02f, 1f);
		ImGui.SetNextItemWidth(-90);
		// A value of 0 or less turns lazy mouse off, and the format string says so.
		ImGui.DragFloat("Lazy mouse", ref brush.Lazy, 0.002f, 0f, 2f, brush.Lazy <= 0 ? "off" : "%.2f m");
		Theme.Tip("The brush trails behind the cursor: clean lines and curves.");
		ImGui.SetNextItemWidth(-90);
		ImGui.SliderFloat("Scatter", ref brush.Scatter, 0f, 1f, brush.Scatter <= 0 ? "off" : "%.2f");
		Theme.Tip("Each print lands at a random spot inside the brush (dirt, leaves, bullet holes...).");
		ImGui.SetNextItemWidth(-90);
		ImGui.SliderFloat("Drips", ref brush.Drips, 0f, 1f, brush.Drips <= 0 ? "off" : "%.2f");
		Theme.Tip("Particle brush: drops run down the surface from the strokes (paint, rust, water). Their length below.");
		// Drip length is shown only while drips are on.
		if (brush.Drips > 0f)
		{
			ImGui.SetNextItemWidth(-90);
			ImGui.SliderFloat("Drip length", ref brush.DripLength, 0.02f, 2f, "%.2f m");
		}
		Ui.TextDisabled("Symmetry");
		ImGui.SameLine(); ImGui.Checkbox("X##sx", ref brush.SymX);
		ImGui.SameLine(); ImGui.Checkbox("Y##sy", ref brush.SymY);
		ImGui.SameLine(); ImGui.Checkbox("Z##sz", ref brush.SymZ);
		Theme.Tip("Mirrors the strokes across the object's axes (through its pivot).");
		ImGui.SetNextItemWidth(-90);
		// A count of 1 means no radial copies, so it is shown as "off".
		ImGui.SliderInt("Radial", ref brush.Radial, 1, 16, brush.Radial <= 1 ? "off" : "%d copies");
		Theme.Tip("Radial symmetry: the stroke is repeated around the object's vertical axis (wheels, lamps, columns).");
		ImGui.Checkbox("Only surfaces facing the brush", ref brush.BackfaceCull);
		Ui.TextDisabled("Shift+click: straight line from the last print.");
	}

	private void VertexColourOptions(SceneObject o)
	{
		// Changing the object resets the selection (TerrainMaterialOf decides).
		if (o.Id != terrainLayerObj)
		{
			terrainLayerObj = o.Id;
			if (TerrainMaterialOf(o) == null) terrainPaintLayer = -1;
		}
		TerrainLayerOptions(o, TerrainMaterialOf(o));
		Ui.Label("GTA VERTEX COLOURS", Theme.TextDim);
		float pw = (ImGui.GetContentRegionAvail().X - 4) / 2;
		for (int i = 0; i < VertexPaint.Presets.Length; i++)
		{
			var (n, c, tip) = VertexPaint.Presets[i];
			if (i % 2 == 1) ImGui.SameLine(0, 4);
			// A preset counts as current only while no terrain layer is picked. The two modes
			// share the vertex colour tool.
			bool cur = vertexColour == c && terrainPaintLayer < 0;
			ImGui.PushStyleColor(ImGuiCol.Button, new Vector4(c.X * 0.7f, c.Y * 0.7f, c.Z * 0.7f, 1));
			// Bright colours, with components summing above 1.5, get black text. Others get white.
			ImGui.PushStyleColor(ImGuiCol.Text, c.X + c.Y + c.Z > 1.5f ? new Vector4(0, 0, 0, 1) : new Vector4(1));
			if (ImGui.Button((cur ? "> " : "") + n, new Vector2(pw, 26)))
			{
				vertexColour = c;
				terrainPaintLayer = -1; // a vertex colour preset replaces the terrain layer
			}
			ImGui.PopStyleColor(2);
			Theme.Tip(tip);
		}
		if (ImGui.ColorEdit4("Custom", ref vertexColour, ImGuiColorEditFlags.NoInputs))
			terrainPaintLayer = -1;
		// The whole-object fill is offered only for plain vertex colours. Terrain layers have
		// their own fill in TerrainLayerOptions.
		if (terrainPaintLayer < 0 && ImGui.Button("Fill the whole object", new Vector2(-1, 0)))
		{
			Do("Vertex colour fill", () =>
			{
				// Every face index from 0 to Count-1 is filled. Touch is called afterwards to mark
				// the object as changed.
				VertexPaint.Fill(o.Mesh, Enumerable.Range(0, o.Mesh.Faces.Count), vertexColour);
				o.Touch();
			});
		}
		Ui.TextDisabled("Paint with the left button. Ctrl+Z undoes a stroke.");
	}

	// The terrain material of an object, if its faces use one.
	private GtaMaterial TerrainMaterialOf(SceneObject o)
	{
		if (o?.Mesh == null) return null;
		foreach (int m in UsedMaterials(o))
		{
			var mm = Scene.Material(m);
			if (mm != null && mm.IsTerrain) return mm;
		}
		return null;
	}

	// PAINT PROPERTIES of a terrain-material selection: 4 swatches that say
	// what each channel paints (which TXD texture) and, with "Fill", paint the
	// whole object with that layer.
	private void TerrainLayerOptions(SceneObject o, GtaMaterial tm)
	{
		Ui.Label("TERRAIN (4 TEXTURES)", Theme.TextDim);
		float tw = (ImGui.GetContentRegionAvail().X - 4) / 2;
		// Four layer buttons, two per row, each about half the free width.
		for (int t = 0; t < 4; t++)
		{
			if (t % 2 == 1) ImGui.SameLine(0, 4);
			var (n, c) = TerrainSwatches[t];
			// tm can be null (no terrain material yet). The buttons still work, and the tooltip
			// then leaves out the texture file name.
			string tex = tm?.Layer(t);
			bool cur = terrainPaintLayer == t;
			ImGui.PushStyleColor(ImGuiCol.Button, new Vector4(c.X * 0.8f + .08f, c.Y * 0.8f + .08f, c.Z * 0.8f + .08f, 1));
			ImGui.PushStyleColor(ImGuiCol.ButtonHovered, new Vector4(c.X * 0.9f + .15f, c.Y * 0.9f + .15f, c.Z * 0.9f + .15f, 1));
			ImGui.PushStyleColor(ImGuiCol.Text, c.Y > 0.5f ? new Vector4(0, 0, 0, 1) : new Vector4(1, 1, 1, 1));
			// The border style is pushed only for the current layer and popped below under the
			// same condition, keeping the ImGui push and pop stacks balanced.
			if (cur) ImGui.PushStyleVar(ImGuiStyleVar.FrameBorderSize, 2.5f);
			if (cur) ImGui.PushStyleColor(ImGuiCol.Border, new Vector4(1, 0.75f, 0.2f, 1));
			string label = (cur ? "> " : "") + n;
			// The "##tl" suffix gives the button a stable ID even when the "> " mark changes its
			// visible label.
			if (ImGui.Button(label + "##tl" + t, new Vector2(tw, 30))) terrainPaintLayer = t;
			TutRect("tl" + t);
			if (cur) ImGui.PopStyleColor();
			if (cur) ImGui.PopStyleVar();
			ImGui.PopStyleColor(3);
			// The colour is shown in the 0 to 255 range, truncated: a component of 0.5 shows as
			// 127.
			Theme.Tip($"Paints {n.ToLower()} (vertex colour 1 = {(int)(c.X * 255)}, {(int)(c.Y * 255)}, {(int)(c.Z * 255)})" + (tex != null ? ": " + System.IO.Path.GetFileNameWithoutExtension(tex) : ""));
		}
		if (tm == null)
		{
			Ui.TextWrapped("Its material is not a 4-layer terrain yet: the view will not show the blend.");
			if (ImGui.Button("Make its material a terrain (4 textures)", new Vector2(-1, 26)))
				MakeTerrainMaterial(o);
			Theme.Tip("Shader terrain_cb_w_4lyr. Its texture becomes texture 1; pick textures 2-4 in the Material panel.");
		}
		// Layers are stored from 0 but shown from 1, so layer 2 reads as texture 3.
		if (terrainPaintLayer >= 0 && ImGui.Button($"Fill the whole object with texture {terrainPaintLayer + 1}", new Vector2(-1, 0)))
		{
			Do("Terrain layer fill", () =>
			{
				VertexPaint.FillLayer(o.Mesh, Enumerable.Range(0, o.Mesh.Faces.Count), terrainPaintLayer);
				o.Touch();
			});
		}
		ImGui.Separator();
	}

	// Terrain paint entry, shown next to "Paint this object".
	private void StartTerrainPaint(SceneObject o)
	{
		paintTool = PaintTool.VertexColour;
		// Starts on layer 1 because layer 0 is the base that the fill below lays down.
		terrainPaintLayer = 1; // layer 0 (grit) is already the base
		terrainLayerObj = o.Id;
		paintMode = true;
		// Untouched model: vertex colour 1 is the first texture, or the strokes
		// would show nothing.
		if (o.Mesh.Faces.All(f => f.Col1 == null))
			Do("Terrain start", () =>
			{
				VertexPaint.FillLayer(o.Mesh, Enumerable.Range(0, o.Mesh.Faces.Count), 0);
				o.Touch();
			});
		// Brush in metres, a few vertices across.
		float h = AverageEdgeLength(o);
		// The radius is raised to 1.5 times the average edge, capped at 20 m. With 2 m edges a
		// smaller brush becomes 3 m, and a brush already 3 m or wider stays as it is. Strength is
		// raised to at least 0.8.
		if (brush.Radius < h * 1.5f) brush.Radius = MathF.Min(20f, h * 1.5f);
		brush.Strength = MathF.Max(brush.Strength, 0.8f);
		SetStatus($"Terrain: pick texture 1-4, then paint. Brush {brush.Radius:0.##} m ([ and ] change it).");
	}

	// Average edge length in metres (x scale).
	private float AverageEdgeLength(SceneObject o)
	{
		var m = o.Mesh;
		// The largest scale component turns mesh units into world metres, so non-uniform scale
		// gives an upper estimate.
		double sum = 0; int n = 0; float sc = MathF.Max(o.Scale.X, Math.Max(o.Scale.Y, o.Scale.Z));
		// The step of Count/1000 samples about 1000 faces. For example, 50,000 faces are read
		// every 50th. Meshes under 1000 faces use every face. The 4000-edge limit is checked per
		// face, so the last face can push n past it.
		for (int i = 0; i < m.Faces.Count && n < 4000; i += Math.Max(1, m.Faces.Count / 1000))
		{
			var f = m.Faces[i];
			for (int k = 0; k < f.V.Length; k++)
			{
				sum += Vector3.Distance(m.Verts[f.V[k]], m.Verts[f.V[(k + 1) % f.V.Length]]);
				n++;
			}
		}
		// An empty mesh gives a fallback of 0.1 m instead of a division by zero.
		return n == 0 ? 0.1f : (float)(sum / n) * sc;
	}

	// The object's materials become the 4-channel terrain shader (its texture
	// stays texture 1) and uncoloured vertices get slot 0 (grit).
	private void MakeTerrainMaterial(SceneObject o)
	{
		// The scene state is recorded before the materials change.
		Undo.Record("Terrain material", Scene, false);
		// Each material is visited once, over a copied list of the IDs used by the faces.
		foreach (int m in o.Mesh.Faces.Select(f => f.MatId).Distinct().ToList())
		{
			var mm = Scene.Material(m);
			// Missing materials and ones that are already terrain are left unchanged, so running
			// this twice does nothing more to them.
			if (mm == null || mm.IsTerrain) continue;
			mm.EnsureLayers();
			// ??= keeps any layer 0 texture or bump already set, and fills it from the diffuse or
			// bump texture only when it is empty.
			mm.Layers[0] ??= mm.DiffuseTexture;
			mm.LayerBumps[0] ??= mm.BumpTexture;
			mm.Shader = "terrain_cb_w_4lyr";
		}
		// Same base fill as in StartTerrainPaint: only meshes with no Col1 on any face get layer
		// 0.
		if (o.Mesh.Faces.All(f => f.Col1 == null)) VertexPaint.FillLayer(o.Mesh, Enumerable.Range(0, o.Mesh.Faces.Count), 0);
		o.Touch();
		SetStatus(o.Name + ": terrain material (4 textures). Pick textures 2-4 in the Material panel, then paint.");
	}
}
