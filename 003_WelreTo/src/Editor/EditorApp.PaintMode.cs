using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using WelreTo.Core.Addons;
using WelreTo.Core.Gta;
using WelreTo.Core.Gta.Export;
using WelreTo.Core.Mesh;
using WelreTo.Core.Paint;
using WelreTo.Core.Scenes;
using WelreTo.Rendering;
using static ImGuiNET.ImGui;
using ImVec2 = System.Numerics.Vector2;
using ImVec4 = System.Numerics.Vector4;

namespace WelreTo.Editor;

public sealed partial class EditorApp : IDisposable, IAddonHost
{
	/// <summary>
	/// Turn paint mode on or off. With it on the left mouse button paints instead of
	/// selecting, and the right tray switches to the Paint tab.
	/// </summary>
	public void TogglePaintMode()
	{
		if (paintMode)
		{
			paintMode = false;
			SetStatus("Paint mode off");
			return;
		}

		SceneObject o = Current;
		if (o is null || o.Mesh == null || o.Mesh.Faces.Count == 0)
		{
			SetStatus("Select one model to paint.");
			return;
		}

		if (SculptMode)
		{
			ToggleSculptMode();
		}

		if (Level != SubObject.Object)
		{
			Level = SubObject.Object;
		}

		if (o.Paint == null && TerrainMaterialOf(o) != null)
		{
			StartTerrainPaint(o);
			propTab = PropTab.Paint;
			ShowPanel = true;
			return;
		}

		if (o.Paint == null)
		{
			if (!TexelMap.HasUsableUvs(o.Mesh))
			{
				// Smart UV Project runs before StartPaint because StartPaint refuses to start on a
				// mesh without usable UVs.
				DoMesh("Smart UV Project", (oo, m, s) => UvUnwrap.SmartProject(m, 66));
			}

			StartPaint(o);
		}
		else
		{
			paintMode = true;
		}

		if (paintMode)
		{
			propTab = PropTab.Paint;
			ShowPanel = true;
			SetStatus("Paint mode: LMB paints, [ ] brush size, B brush, E eraser, F fill, I eyedropper. Esc or Paint to leave.");
		}
	}

	/// <summary>
	/// Start painting the current object: one texture set per material it uses, each
	/// with its own paint material that the material's faces are moved onto.
	/// </summary>
	private void StartPaint(SceneObject o)
	{
		if (!TexelMap.HasUsableUvs(o.Mesh))
		{
			SetStatus("This object has no UVs to paint on: use Smart UV Project first.");
			return;
		}

		Stopwatch sw = Stopwatch.StartNew();
		List<int> mats = o.Mesh.Faces.Select(f => f.MatId).Distinct().OrderBy(x => x).ToList();
		PaintDoc doc = new();
		// The material swap runs inside a single undoable step. Texture sets built here only carry
		// their size, name and MatId until they are rebuilt below.
		Do("Start painting", () =>
		{
			foreach (int mid in mats)
			{
				GtaMaterial srcMat = Scene.Materials.FirstOrDefault(m => m.Id == mid);
				TextureSet ts = new()
				{
					Size = paintRes,
					Name = mats.Count > 1 ? TextureBank.SafeName(srcMat?.Name ?? "mat" + mid) : ""
				};
				GtaMaterial mat = EnsurePaintMaterial(o, ts);
				foreach (Face f in o.Mesh.Faces)
				{
					if (f.MatId == mid)
					{
						f.MatId = mat.Id;
					}
				}

				ts.MatId = mats.Count > 1 ? mat.Id : -1;
				doc.Sets.Add(ts);
			}

			o.Touch();
		});

		// Each placeholder set is replaced by a full TextureSet built from the mesh after its
		// faces have been moved onto the paint materials.
		for (int i = 0; i < doc.Sets.Count; i++)
		{
			TextureSet n = TextureSet.Create(o.Mesh, paintRes, aoRays, doc.Sets[i].MatId, doc.Sets[i].Name);
			doc.Sets[i] = n;
		}

		o.Paint = doc;
		// The mesh version is recorded when the paint maps are built.
		paintMeshVersion[o.Id] = o.Version;
		foreach (TextureSet ts in doc.Sets)
		{
			UploadPaint(o, ts, true);
		}

		paintMode = true;
		SetStatus($"Solrotix Paint ready: {doc.Sets.Count} texture set(s), {doc.Sets.Sum(s => s.Map.Count):N0} texels at {paintRes}, " +
				  $"mesh maps in {sw.ElapsedMilliseconds} ms.");
	}

	/// <summary>
	/// One material per texture set, its shader and its texture paths
	/// taken straight from what the set paints into.
	/// </summary>
	private GtaMaterial EnsurePaintMaterial(SceneObject o, TextureSet ts)
	{
		string name = PaintMaterialName(o, ts);
		GtaMaterial mat = Scene.Materials.FirstOrDefault(x => x.Name == name) ?? Scene.AddMaterial(name, new Vector3(0.7f));
		mat.Shader = ts.HasAlpha ? ts.AlphaShader : "normal_spec";
		mat.DiffuseTexture = PaintTexPath(o, ts, "d");
		mat.BumpTexture = PaintTexPath(o, ts, "n");
		mat.SpecTexture = PaintTexPath(o, ts, "s");
		mat.SpecMapIntMask = new Vector3(1, 0, 0);
		mat.Bumpiness = 1;
		mat.SpecularIntensity = 1;
		mat.SpecularFalloff = 100;
		// emissive belongs to faces, not to the material: see ApplyEmissiveFaces
		return mat;
	}

	private void UploadPaint(SceneObject o, TextureSet ts, bool full = false)
	{
		if (ts == null)
		{
			return;
		}

		if (!full && !ts.Dirty.HasValue)
		{
			return;
		}

		// The set's dirty rectangle is corner and size; the upload takes both corners, inclusive.
		(int, int, int, int)? rect = full || ts.Dirty is not { } d ? null : (d.X, d.Y, d.X + d.W - 1, d.Y + d.H - 1);
		renderer.Textures.SetDynamic(PaintTexPath(o, ts, "d"), ts.ColorImage, rect);
		renderer.Textures.SetDynamic(PaintTexPath(o, ts, "n"), ts.NormalImage, rect);
		renderer.Textures.SetDynamic(PaintTexPath(o, ts, "s"), ts.SpecImage, rect);
		renderer.Textures.SetDynamic(PaintTexPath(o, ts, "e"), ts.EmissiveImage, rect);
		ts.Dirty = null;
	}

	private void PaintFrame()
	{
		renderer.Textures.BeginFrameThumbs();
		foreach (SceneObject o in Scene.Objects)
		{
			if (o.Paint == null)
			{
				continue;
			}

			foreach (TextureSet ts in o.Paint.Sets)
			{
				if (ts.Dirty.HasValue)
				{
					UploadPaint(o, ts);
				}
			}
		}

		PumpBake();
		// vertex colour only shows in vertex colour shading: forced on the active view while
		// painting it, put back afterwards. Terrain with its own material shows it anyway
		SceneObject cur = Current;
		bool swatch = paintMode && paintTool == PaintTool.VertexColour &&
					  (terrainPaintLayer < 0 || cur == null || TerrainMaterialOf(cur) == null);
		Viewport hv = Viewports[ActiveViewport];
		// Only the shading mode from before painting is saved, and it is restored once when
		// vertex-colour painting stops. A null value means nothing is currently forced.
		if (swatch && shadingBeforeVertex == null)
		{
			shadingBeforeVertex = hv.Shading;
			hv.Shading = WelreTo.Rendering.ShadingMode.VertexColour;
		}
		else if (!swatch && shadingBeforeVertex != null)
		{
			hv.Shading = shadingBeforeVertex.Value;
			shadingBeforeVertex = null;
		}
	}

	private bool BakePaint(SceneObject o, bool quiet = false)
	{
		PaintDoc p = o.Paint;
		if (p == null)
		{
			return false;
		}

		try
		{
			Directory.CreateDirectory(PaintDir);
			List<string> report = new();
			foreach (TextureSet ts in p.Sets)
			{
				PaintExportFormat saved = ts.ExportFormat;
				// The export format is turned off so the first write produces the classic set,
				// then it is restored. A second write adds the chosen format's files, skipping any
				// that are already listed.
				ts.ExportFormat = PaintExportFormat.None;
				// the classic set is always written as DDS, whatever the bank is saved in
				PaintExport.Written w = PaintExport.Write(ts, PaintDir, PaintBase(o, ts), null);
				ts.ExportFormat = saved;
				if (saved != PaintExportFormat.None)
				{
					w.Files.AddRange(PaintExport.Write(ts, PaintDir, PaintBase(o, ts), PngBytes).Files
						.Where(f => !w.Files.Contains(f)));
				}

				GtaMaterial m = EnsurePaintMaterial(o, ts);
				report.Add($"{PaintBase(o, ts)}: {w.Files.Count} files" +
						   (w.Alpha ? ", alpha (" + m.Shader + ")" : "") +
						   (w.Emissive ? ", emissive" : ""));
			}

			string doc = Path.Combine(PaintDir, TextureBank.SafeName(o.Name) + ".mpaint");
			p.Save(doc);
			o.PaintFile = doc;
			if (!quiet)
			{
				SetStatus("Saved " + string.Join("; ", report) + " in " + PaintDir);
			}

			return true;
		}
		catch (Exception ex)
		{
			SetStatus("Saving the textures failed: " + ex.Message);
			return false;
		}
	}

	private static byte[] PngBytes(RgbaImage img)
	{
		using Bitmap bmp = new(img.Width, img.Height, PixelFormat.Format32bppArgb);
		BitmapData d = bmp.LockBits(new Rectangle(0, 0, img.Width, img.Height), ImageLockMode.WriteOnly, bmp.PixelFormat);
		byte[] bgra = new byte[img.Pixels.Length];
		// The pixels are stored RGBA, and a 32bpp ARGB bitmap expects BGRA bytes in memory, so red
		// and blue are swapped.
		for (int i = 0; i < bgra.Length; i += 4)
		{
			bgra[i] = img.Pixels[i + 2];
			bgra[i + 1] = img.Pixels[i + 1];
			bgra[i + 2] = img.Pixels[i];
			bgra[i + 3] = img.Pixels[i + 3];
		}

		// The copy assumes the bitmap stride equals width * 4, which holds for 32bpp rows.
		System.Runtime.InteropServices.Marshal.Copy(bgra, 0, d.Scan0, bgra.Length);
		bmp.UnlockBits(d);
		using MemoryStream ms = new();
		bmp.Save(ms, ImageFormat.Png);
		return ms.ToArray();
	}

	private void BakeAllPaint()
	{
		foreach (SceneObject o in Scene.Objects.Where(x => x.Paint != null))
		{
			BakePaint(o, true);
		}
	}

	private void LoadPaintSets()
	{
		foreach (SceneObject o in Scene.Objects)
		{
			if (string.IsNullOrEmpty(o.PaintFile) || !File.Exists(o.PaintFile))
			{
				continue;
			}

			try
			{
				o.Paint = PaintDoc.Load(o.PaintFile, o.Mesh, aoRays, f => Scene.Materials.FirstOrDefault(m => m.Name == f)?.Id ?? -1,
					stillThere => Scene.Materials.FirstOrDefault(m => m.Name == stillThere)?.Id ?? -1);
				paintMeshVersion[o.Id] = o.Version;
				foreach (TextureSet ts in o.Paint.Sets)
				{
					UploadPaint(o, ts, true);
				}
			}
			catch (Exception ex)
			{
				SetStatus(o.Name + ": paint layers not loaded (" + ex.Message + ")");
			}
		}
	}

	private void ApplyEmissiveFaces(SceneObject o, TextureSet ts)
	{
		if (!ts.HasEmissive)
		{
			SetStatus("Nothing is painted emissive in this texture set.");
			return;
		}

		// a face is made emissive when most of its area is painted emissive
		Dictionary<int, (float Sum, int N)> over = new();
		for (int i = 0; i < ts.Map.Count; i++)
		{
			int f = ts.Map.FaceOf[i];
			over.TryGetValue(f, out (float Sum, int N) a);
			over[f] = (a.Sum + ts.CEmis[i], a.N + 1);
		}

		// A face counts as emissive when its texels average above 0.5.
		List<int> faces = over.Where(kv => kv.Value.Sum / kv.Value.N > 0.5f).Select(kv => kv.Key).ToList();
		if (faces.Count == 0)
		{
			SetStatus("No face is mostly emissive (paint more of the face, or use a separate mesh part).");
			return;
		}

		// The bake runs before the faces move, so the exported files match the paint that decided
		// which faces are emissive.
		BakePaint(o, true);   // bake and export first, then hand the faces to the emissive material
		Do("Emissive faces", () =>
		{
			string name = PaintBase(o, ts) + "_emissive";
			GtaMaterial mat = Scene.Materials.FirstOrDefault(x => x.Name == name) ?? Scene.AddMaterial(name, Vector3.One);
			mat.Shader = "emissive";
			mat.DiffuseTexture = PaintTexPath(o, ts, "d");
			foreach (int f in faces)
			{
				o.Mesh.Faces[f].MatId = mat.Id;
			}

			// the set keeps the emissive material as its alternate one
			if (ts.MatId >= 0)
			{
				ts.AltMatId = mat.Id;
			}

			// let the texture drive the emission and light: white vertices, no multiply
			VertexPaint.Fill(o.Mesh, faces, VertexPaint.Presets[2].Col);
			o.Touch();
		});
		// The mesh version is taken again after Touch, so the change made here is already
		// recorded.
		paintMeshVersion[o.Id] = o.Version;
		SetStatus(faces.Count + " face(s) now use the GTA emissive shader, with white vertex colours.");
	}

	private bool PaintInput(Viewport hv, bool uiMouse)
	{
		SceneObject o = Current;
		paintHover.Visible = false;
		// vertex colour also paints terrain, which has no paint layers
		bool vertexTty = o != null && o.Paint == null && paintTool == PaintTool.VertexColour && terrainPaintLayer >= 0;
		// Painting needs paint mode, an object, paint layers or terrain vertex colour, and object
		// level. Anything else ends the stroke.
		if (!paintMode || o == null || (o.Paint == null && !vertexTty) || Level != SubObject.Object)
		{
			painting = false;
			return false;
		}

		// with nowhere under the cursor (over a menu, past the model, some other
		// viewport) there is nothing to paint, but a held stroke must STILL be let
		// go when the button comes up: button-up checks are never conditional on the
		// button being down *right now*, only on what happens if it is
		if (hv == null || uiMouse)
		{
			if (!Input.Down(MouseButtons.Left))
			{
				painting = false;
			}

			return painting;
		}

		bool hit = HitLocal(o, hv, Input.Mouse, out Vector3 pl, out Vector3 nl, out int face);
		// Dividing by the average absolute scale turns the world-space radius into model space.
		// For example, a radius of 0.5 on an object scaled (2,2,2) becomes 0.25.
		float r = brush.Radius / ObjScale(o);       // the brush is in world units, the stamps in model space
		if (hit)
		{
			paintHover = (Vector3.Transform(pl, o.World), Vector3.Normalize(Vector3.TransformNormal(nl, o.World)), brush.Radius, true);
		}

		bool alt = Input.Alt;
		TextureSet ts = o.Paint?.Cur;
		bool down = Input.Pressed(MouseButtons.Left) && !alt;
		// A press that misses the model is still reported as handled, which keeps selection from
		// acting on it.
		if (down && !hit)
		{
			return true;                                        // a stray click must not deselect
		}

		if (down)
		{
			if (paintPick)
			{
				PaintEyedrop(ts, pl, r);
				return true;
			}

			if (paintTool == PaintTool.Clone && Input.Ctrl)
			{
				cloneSource = pl;
				brush.CloneSourceSet = false;
				SetStatus("Clone source set. Paint where the copy goes.");
				return true;
			}

			if (partPick)
			{
				PaintLayer ml = ts?.Current;
				if (ml != null)
				{
					if (ts.TogglePart(ml, face))
					{
						ts.Refresh();
						Dirty = true;
						SetStatus($"{ml.MaskParts.Count} part(s) picked for '{ml.Name}'. Click again to take one out.");
					}
					else
					{
						SetStatus("That face belongs to another texture set.");
					}

					return true;
				}
			}

			if (paintTool == PaintTool.Fill)
			{
				PaintFillClick(o, ts, face);
				return true;
			}

			if (paintTool == PaintTool.VertexColour)
			{
				if (o.Id != terrainLayerObj)
				{
					terrainLayerObj = o.Id;
					if (TerrainMaterialOf(o) == null)
					{
						// Switching to an object without a terrain material resets the terrain
						// layer.
						terrainPaintLayer = -1;
					}
				}

				// The empty Do records the state before the stroke, so the whole stroke can be
				// undone as one step.
				Do("Vertex colour stroke", () => { });      // a fresh undo baseline for the stroke to commit
				VertexStamp(o, pl, nl, r);
				lastStamp = pl;
				painting = true;
				return true;
			}

			if (ts == null || !PrepareStroke(o, ts))
			{
				return true;
			}

			// lock in a clone source as soon as the stroke begins: the offset to where the
			// copy lands is kept constant across the whole stroke
			if (paintTool == PaintTool.Clone)
			{
				if (cloneSource == null)
				{
					SetStatus("Ctrl+click on the model first to pick what to copy.");
					return true;
				}

				// The clone offset is fixed when the stroke starts and kept for the whole stroke,
				// so the copy moves along with the brush.
				brush.CloneOffset = cloneSource.Value - pl;
				brush.CloneSourceSet = true;
			}

			// Shift-click with a previous stamp draws a straight line from that earlier stamp's
			// screen position.
			if (Input.Shift && lastStampValid)
			{
				StrokeLine(o, hv, lastStampScreen, Input.Mouse, r);
			}
			else
			{
				StampAll(o, ts, pl, nl, r, pl);
			}

			lastStamp = pl;
			lazyPos = pl;
			lastStampScreen = Input.Mouse;
			lastStampValid = true;
			painting = true;
			Dirty = true;
			return true;
		}

		if (painting)
		{
			if (!Input.Down(MouseButtons.Left))
			{
				painting = false;
				return true;
			}

			if (!hit)
			{
				return true;
			}

			// vertex colour stamps again once the cursor has moved far enough from the last stamp
			if (paintTool == PaintTool.VertexColour)
			{
				// While dragging, a new vertex-colour stamp is only made after the cursor has
				// moved more than 0.3 of the radius.
				if (Vector3.Distance(lastStamp, pl) > r * 0.3f)
				{
					VertexStamp(o, pl, nl, r);
					lastStamp = pl;
				}

				return true;
			}

			if (ts == null)
			{
				return true;
			}

			if (brush.Stamp != null && brush.StampOnce)
			{
				return true;            // a one-shot stamp paints once, on the press
			}

			Vector3 target = pl;
			if (brush.Lazy > 0)
			{
				float lag = brush.Lazy / ObjScale(o);
				float d = Vector3.Distance(lazyPos, pl);
				if (d <= lag)
				{
					return true;
				}

				// The lazy point moves toward the cursor only by however far it exceeds the lag.
				// For example, with a lag of 0.2 and a distance of 0.5, it moves 0.3 along the
				// line and stays 0.2 behind.
				target = lazyPos + (pl - lazyPos) * ((d - lag) / d);
				lazyPos = target;
			}

			// stamp spacing in model units, as a share of the radius
			float space = MathF.Max(r * MathF.Max(brush.Spacing, 0.02f), 1e-5f);
			float gap = Vector3.Distance(lastStamp, target);
			// A jump of more than three radii between frames is bridged by a single stamp at the
			// target rather than a dense run of stamps. A lazy brush is excluded because it
			// already moves in smaller, trailing steps.
			if (gap > r * 3 && brush.Lazy <= 0)
			{
				StampAll(o, ts, target, nl, r, lastStamp); // a fast stroke skips, it does not streak
				lastStamp = target;
			}
			else
			{
				// Stamps land every 'space' along the path. For example, with r = 0.1 and Spacing
				// 0.25, space is 0.025, so a gap of 0.1 gives n = 4 stamps. When n is 0, lastStamp
				// stays put, so short moves add up until a full spacing has been covered.
				int n = (int)(gap / space);
				for (int i = 1; i <= n; i++)
				{
					Vector3 p = Vector3.Lerp(lastStamp, target, i / (float)n);
					// Each stamp also receives the previous interpolated point, so a stamp can be
					// shaped by the direction the stroke is moving.
					StampAll(o, ts, p, nl, r, Vector3.Lerp(lastStamp, target, (i - 1) / (float)n));
				}

				if (n > 0)
				{
					lastStamp = target;
				}
			}

			lastStampScreen = Input.Mouse;
			return true;
		}

		return false;
	}

	/// <summary>
	/// This is the mean of the absolute axis scales, clamped to at least 0.0001 so that divisions
	/// by it stay finite on a zero or collapsed scale.
	/// </summary>
	private static float ObjScale(SceneObject o) => MathF.Max(0.0001f, (MathF.Abs(o.Scale.X) + MathF.Abs(o.Scale.Y) + MathF.Abs(o.Scale.Z)) / 3f);

	private bool HitLocal(SceneObject o, Viewport vp, Vector2 mouse, out Vector3 pl, out Vector3 nl, out int face)
	{
		pl = nl = default;
		face = -1;
		PickHit? h = Picking.PickFace(o, RayAt(vp, mouse));
		if (h == null)
		{
			return false;
		}

		// The pick point is returned in model space, because stamps work in the object's own
		// coordinates.
		Matrix4x4.Invert(o.World, out Matrix4x4 inv);
		pl = Vector3.Transform(h.Value.Point, inv);
		nl = Vector3.Normalize(o.Mesh.FaceNormal(h.Value.Face));
		face = h.Value.Face;
		return true;
	}

	/// <summary>
	/// Start a new stroke on the current layer: a snapshot of it for undo, and over
	/// an adjustment layer a new paint layer for the stroke to go into.
	/// </summary>
	private bool PrepareStroke(SceneObject o, TextureSet ts)
	{
		PaintLayer L = ts.Current;
		if (L == null)
		{
			SetStatus("Add a layer first.");
			return false;
		}

		// Mask mode, a folder, or an adjustment layer with a painted mask all paint into the
		// layer's mask, so no new layer is created for them.
		bool mask = brush.MaskMode || L.IsFolder || (L.Kind == LayerKind.Adjust && L.Mask == MaskGen.Painted);
		if (L.Kind == LayerKind.Adjust && !mask)
		{
			// a new layer for the paint, above the adjustment and inside its folder
			AddLayer(ts, new PaintLayer
			{
				Name = "Paint " + ts.Layers.Count,
				Kind = LayerKind.Paint,
				Folder = L.Folder
			});
		}

		// Each stroke snapshots the selected layer before painting. The list keeps at most 30
		// snapshots and drops the oldest first, so older strokes cannot be undone through this
		// list.
		paintUndo.Add((o, ts, ts.SelectedLayer, ts.Snapshot(ts.SelectedLayer)));
		// The snapshot is tagged with the undo tick it was taken at, so it can be ordered against
		// the main undo history.
		paintUndoStamp.AddOrUpdate(paintUndo[^1].Snap, new StrongBox<long>(Undo.Tick()));
		if (paintUndo.Count > 30)
		{
			paintUndo.RemoveAt(0);
		}

		return true;
	}

	private void StampAll(SceneObject o, TextureSet ts, Vector3 p, Vector3 n, float r, Vector3 prev)
	{
		float rr = r;
		float aa = brush.StampAngle;
		if (brush.Tip != null || brush.Stamp != null)
		{
			if (brush.SizeJitter > 0)
			{
				// The jittered size factor falls in the range 1 ± SizeJitter and is clamped to at
				// least 0.1, so a large jitter can never shrink the stamp to nothing or flip it
				// negative.
				rr = r * Math.Max(0.1f, 1 + ((float)paintRnd.NextDouble() - 0.5f) * 2 * brush.SizeJitter);
			}

			if (brush.AngleJitter > 0)
			{
				aa += ((float)paintRnd.NextDouble() - 0.5f) * 2 * brush.AngleJitter;
			}
		}

		Vector3 t1 = default, t2 = default;
		if (brush.Scatter > 0)
		{
			WelreTo.Core.Mesh.Triangulator.Basis(Vector3.Normalize(n), out t1, out t2);
			float ang = (float)paintRnd.NextDouble() * MathF.PI * 2;
			// uniform over the disc: sqrt of the radius, so nothing piles up at the middle
			float off = MathF.Sqrt((float)paintRnd.NextDouble()) * brush.Scatter * r;
			Vector3 shift = (t1 * MathF.Cos(ang) + t2 * MathF.Sin(ang)) * off;
			p += shift;
			prev += shift;
		}

		// every mirror copy stamps as its own: the real hit and its reflections
		foreach ((Vector3 p, Vector3 n, Vector3 prev) step in Mirrors(p, n, prev))
		{
			Vector3 p_ = step.p, n_ = step.n, prev_ = step.prev;
			ts.Stamp(brush, p_, n_, rr, aa, prev_);

			// now and then a drip runs from the stamp, more often the higher Drips is;
			// 0 keeps them off
			if (brush.Drips > 0 && !brush.Erase && paintTool == PaintTool.Paint && paintRnd.NextDouble() < brush.Drips * 0.25)
			{
				Drip(o, ts, p_, n_, rr);
			}
		}
	}

	/// <summary>
	/// A drip: runs down the surface from this point, stamping as it goes, thinning
	/// out along the way and ending in a wider blob.
	/// </summary>
	private void Drip(SceneObject o, TextureSet ts, Vector3 p, Vector3 n, float r)
	{
		// "down" is straight down in the world, put into the object's own space
		Vector3 down = Vector3.TransformNormal(-Vector3.UnitZ, InverseOf(o.World));
		// A near-zero down vector, from a degenerate world matrix, means there is no usable
		// direction, so no drip is made.
		if (down.LengthSquared() < 1e-10f)
		{
			return;
		}

		down = Vector3.Normalize(down);
		float left = brush.DripLength / ObjScale(o) * (0.4f + (float)paintRnd.NextDouble() * PlayStepDown);
		float rr = r * (0.18f + (float)paintRnd.NextDouble() * 0.12f);
		float step = MathF.Max(rr * 0.5f, 1e-4f), done = 0;
		Vector3 prev = p;
		float held = brush.Strength;
		// The drip paints slightly stronger, capped at 1. The finally block always restores the
		// brush strength, even if a stamp throws.
		brush.Strength = MathF.Min(1, held * 1.2f);
		try
		{
			// A drip stops once it has covered its length or its radius has thinned to 3% of the
			// brush radius. Since it shrinks by 1.5% per step, that takes roughly 120 to 150
			// steps.
			while (done < left && rr > r * 0.03f)
			{
				Vector3 into = down - n * Vector3.Dot(down, n);
				// Below 0.04 squared length, the downhill component along the face is under 0.2,
				// which means the face is nearly level against gravity and the drip does not run
				// across it.
				if (into.LengthSquared() < 0.04f)
				{
					break;            // on this face the fall is all through it, nothing to step down to
				}

				into = Vector3.Normalize(into);
				Vector3 side = Vector3.Cross(n, into);
				Vector3 aim = p + Vector3.Normalize(into + side * (((float)paintRnd.NextDouble() - 0.5f) * 0.35f)) * step;
				// over the aim point and down it, until the surface is found again
				PickHit? h = Picking.PickFace(o, new Ray(Vector3.Transform(aim + n * step * 2, o.World),
					Vector3.Normalize(Vector3.TransformNormal(-n, o.World))));
				if (h == null)
				{
					break;            // over an edge, it has run off
				}

				Vector3 q = Vector3.Transform(h.Value.Point, InverseOf(o.World));
				if (Vector3.Distance(q, aim) > step * 4)
				{
					break;            // nothing near the aim point
				}

				Vector3 nq = Vector3.Normalize(o.Mesh.FaceNormal(h.Value.Face));
				// If the normal turns by more than about 78° from the current face, the drip stops
				// rather than wrapping over the edge.
				if (Vector3.Dot(nq, n) < 0.2f)
				{
					break;            // turned up into a step: stop rather than climb it
				}

				ts.Stamp(brush, q, nq, rr, brush.StampAngle, p);
				done += Vector3.Distance(p, q);
				prev = p;
				p = q;
				n = nq;
				rr *= 0.985f;
			}

			// a point at the end, wider than the trail behind it
			if (done > step * 3)
			{
				ts.Stamp(brush, p, n, rr * PlaySwim, brush.StampAngle, prev);
			}
		}
		finally
		{
			brush.Strength = held;
		}
	}

	private static Matrix4x4 InverseOf(Matrix4x4 m)
	{
		Matrix4x4.Invert(m, out Matrix4x4 inv);
		return inv;
	}
}
