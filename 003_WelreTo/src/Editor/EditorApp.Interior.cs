using System.Linq;
using System.Numerics;
using System.Text.Json;
using WelreTo.Core.Gta;
using WelreTo.Core.Gta.Export;
using WelreTo.Core.Gta.Game;
using WelreTo.Core.Gta.Library;
using WelreTo.Core.Mesh;
using WelreTo.Core.Scenes;
using WelreTo.Core.Tools;
using WelreTo.Core.Tools.Interior;

namespace WelreTo.Editor;

/// <summary>Interior AI stage. Split from EditorApp.cs; fields stay in the partial.</summary>
public sealed partial class EditorApp
{
	// Stairs reach the upper floor only. Why: the brief lists every room on the plan, so asking a house
	// for "a lounge with a toilet" generated bedrooms and a bathroom on a floor you cannot enter unless
	// the star asked for more than one storey.
	private static (InteriorBrief Lower, InteriorBrief? Upper) SplitFloors(InteriorBrief b)
	{
		bool upstairs(RoomRequest r) => r.Type is "bedroom" or "bathroom" or "closet";
		// The first room is never moved upstairs, even when it is a bedroom, so the lower floor
		// always keeps at least one room.
		var up = b.Rooms.Skip(1).Where(upstairs).ToList();
		if (up.Count == 0) return (b, null);
		var lower = new InteriorBrief { Prompt = b.Prompt, Kind = b.Kind, Style = b.Style,
			Notes = new(), Wanted = b.Wanted,
			Rooms = b.Rooms.Where(r => !up.Contains(r)).ToList() };
		var upper = new InteriorBrief { Prompt = b.Prompt, Kind = b.Kind, Style = b.Style,
			Notes = new(), Wanted = new(),
			Rooms = up.OrderByDescending(r => r.Type == "bedroom" ? 1 : 0)
				.ThenByDescending(r => r.EffectiveArea).ToList() };
		return (lower, upper);
	}

	// Fold an upper storey into the same plan so the openings and props already made follow it.
	private static void MergeFloor(InteriorLayoutResult lay, InteriorLayoutResult up)
	{
		foreach (var lr in up.Rooms)
		{
			// A hall on the upper storey is renamed landing, and any name already on the plan gets
			// a suffix such as kitchen_2, so room names stay unique keys for iaRoomMaterials.
			lr.Plan.Name = UniqueRoomName(lay, lr.Type == "hall" ? "landing" : lr.Plan.Name);
			lay.Rooms.Add(lr);
			lay.Plan.Rooms.Add(lr.Plan);
		}
		lay.Plan.Openings.AddRange(up.Plan.Openings);
		lay.Notes.AddRange(up.Notes);
	}
	private static string UniqueRoomName(InteriorLayoutResult lay, string name)
	{
		if (!lay.Plan.Rooms.Any(r => r.Name == name)) return name;
		// The numbering starts at 2 and leaves the first copy without a suffix; the loop ends once
		// a free name is found.
		for (int i = 2; ; i++) if (!lay.Plan.Rooms.Any(r => r.Name == name + "_" + i)) return name + "_" + i;
	}

	// Put a facade cut on the wall it sits in, on the right storey. Why: the prompt can say where a door
	// or a window goes, and the AI analysis already finds them; without this they were told to the model
	// and then discarded rather than carved into the shell.
	private static PlanOpening? MapFacadeOpening(InteriorLayoutResult lay, BuildingAnalysis an,
		FacadeOpening o, Vector3 local, bool floors)
	{
		var p2 = new Vector2(local.X, local.Y);
		// Windows and doors above the ground storey are only mapped when the plan has floors; the
		// level index is clamped, so a level past the last one takes the top floor's height.
		float floorZ = an.Levels[Math.Clamp(o.Level, 0, an.Levels.Count - 1)];
		if (!floors && o.Level > 0) return null;              // an upper storey is nothing you enter
		LaidRoom? best = null;
		int bestSide = -1;
		float bestD = float.MaxValue, bestOff = 0f;
		foreach (var r in lay.Rooms)
		{
			if (Math.Abs(r.Plan.FloorZ - (floors ? floorZ : 0f)) > 0.05f || r.Type == "stairs") continue;
			for (int side = 0; side < 4; side++)
			{
				// Offset is how far the point lies outside the wall on that side, with side 0 the
				// min-Y wall, then max-X, max-Y and min-X. It is positive when the point is
				// outside and negative when it is inside.
				float offset = side switch { 0 => r.Min.Y - p2.Y, 1 => p2.X - r.Max.X,
					2 => p2.Y - r.Max.Y, _ => r.Min.X - p2.X };
				if (offset < -0.5f || offset > 3f) continue;   // the wall has to be near, on the outside
				float pos = side % 2 == 0 ? p2.X : p2.Y;
				float lo = side % 2 == 0 ? r.Min.X : r.Min.Y, hi = side % 2 == 0 ? r.Max.X : r.Max.Y;
				// Walls shorter than 1 m are skipped, and the point may sit up to 1.4 m past
				// either end of the wall.
				if (hi - lo < 1f || pos < lo - 1.4f || pos > hi + 1.4f) continue;
				// A cut has to reach a wall that exists, or it opens onto thin air and the room leaks.
				if (lay.Rooms.Any(o2 => o2 != r && Math.Abs(o2.Plan.FloorZ - r.Plan.FloorZ) < 0.05f
					&& (side switch { 0 => o2.Max.Y <= r.Min.Y + 0.05f && o2.Max.Y > r.Min.Y - 0.7f,
						1 => o2.Min.X >= r.Max.X - 0.05f && o2.Min.X < r.Max.X + 0.7f,
						2 => o2.Min.Y >= r.Max.Y - 0.05f && o2.Min.Y < r.Max.Y + 0.7f,
						_ => o2.Max.X <= r.Min.X + 0.05f && o2.Max.X > r.Min.X - 0.7f })
					&& (side % 2 == 0 ? o2.Min.X < pos + 0.3f && o2.Max.X > pos - 0.3f
					   : o2.Min.Y < pos + 0.3f && o2.Max.Y > pos - 0.3f))) continue;
				// Sep is zero when the point falls within the wall's span. Beyond the span it
				// counts double, so a wall 0.5 m away that the point runs past by 1 m scores 2.5
				// and loses to a wall 2 m away that it faces square.
				float sep = pos < lo ? lo - pos : pos > hi ? pos - hi : 0f;
				float track = Math.Abs(offset) + sep * 2f;     // nearest wall first, nearest spot in it if beside
				if (track < bestD) { bestD = track; best = r; bestSide = side; bestOff = offset; }
			}
		}
		if (best == null) return null;
		var r2 = best;
		float lo2 = bestSide % 2 == 0 ? r2.Min.X : r2.Min.Y, hi2 = bestSide % 2 == 0 ? r2.Max.X : r2.Max.Y;
		// The cut is kept at least 0.5 m narrower than the wall. A 4 m window on a 3 m wall
		// becomes 2.5 m, and one left under 0.5 m is dropped.
		float width = Math.Min(o.Width, hi2 - lo2 - 0.5f);
		if (width < 0.5f) return null;
		// Each jamb keeps 0.25 m of wall beside it. When the wall is too short for that, the cut
		// is centred instead of clamped.
		float lo3 = lo2 + width / 2 + 0.25f, hi3 = hi2 - width / 2 - 0.25f;
		float along = lo3 >= hi3 ? (lo2 + hi2) / 2 : Math.Clamp(bestSide % 2 == 0 ? p2.X : p2.Y, lo3, hi3);
		var pos2 = bestSide switch { 0 => new Vector2(along, r2.Min.Y), 1 => new Vector2(r2.Max.X, along),
			2 => new Vector2(along, r2.Max.Y), _ => new Vector2(r2.Min.X, along) };
		var outward = bestSide switch { 0 => -Vector2.UnitY, 1 => Vector2.UnitX,
			2 => Vector2.UnitY, _ => -Vector2.UnitX };
		float rh = r2.Plan.Height;
		// A window sill stays between 0.3 m and 0.8 m under the ceiling. A door top is held
		// between 2.1 m and 2.3 m and always at least 0.3 m under the ceiling. Anything left with
		// less than 0.4 m of height is dropped.
		float sill = o.Door ? 0f : Math.Clamp(o.Sill, 0.3f, rh - 0.8f);
		float top = o.Door ? Math.Min(Math.Max(o.Top, 2.1f), Math.Min(2.3f, rh - 0.3f))
			: Math.Min(o.Top, rh - 0.3f);
		if (top - sill < 0.4f) return null;
		var op = new PlanOpening { X = pos2.X, Y = pos2.Y, Width = width, Height = top - sill,
			Sill = sill, FloorZ = floors ? r2.Plan.FloorZ : null,
			Reveal = bestOff > 0.05f ? Math.Min(bestOff + 0.1f, PlaySwim) : 0f };
		lay.Plan.Openings.Add(op);
		if (o.Door) r2.Doors.Add((pos2, outward, width));
		else r2.Windows.Add((pos2, outward, width, sill, top));
		return op;
	}

	// Kitchen sets are real interiors in the base archives. Why: they have a sink, hob and cabinet line
	// that single modded appliances cannot give, which is why the player asked for them.
	private static List<FurnitureSet> KitchenSets(GameFiles? g)
	{
		var all = new List<FurnitureSet>();
		if (g == null) return all;
		var names = g.InteriorNames();
		foreach (var (inter, fallback, max, name) in FurnitureSets.Kitchens)
		{
			try
			{
				// The container is the exact interior name or one that starts with it followed by
				// a space. When neither is in the list, the bare name is read anyway.
				var container = names.FirstOrDefault(n => n == inter || n.StartsWith(inter + " ")) ?? inter;
				var set = FurnitureSets.Extract(g.ReadInterior(container), fallback, max, name);
				// A kitchen that fails to read or yields no items is skipped, so the list can come
				// back shorter than FurnitureSets.Kitchens, or empty.
				if (set != null && set.Items.Count > 0) all.Add(set);
			}
			catch { }
		}
		return all;
	}

	// Collision the generator did not write. Why: only three props carried it, so the player could walk
	// through the synthetic living-room furniture. Floors are counted too, or they end up flush with the
	// slab and the player's capsule catches on the seam.
	private int PropCollisions()
	{
		if (game == null) return 0;
		int made = 0;
		var props = Scene.Objects.Where(o => o.Folder == InteriorFolder
			&& o.Gta.GameArchetype != null && o.Gta.Role == GtaRole.Prop
			&& o.GtaType != GtaObjectType.Collision).ToList();
		Do("Interior AI collisions", () =>
		{
			foreach (var o in props)
			{
				if (o.Mesh == null || o.Mesh.Verts.Count == 0) continue;
				var (mn, mx) = o.Mesh.Bounds();
				var size = (mx - mn) * o.Scale;
				var (wlo, _) = o.WorldBounds();
				// Top of whatever room floor sits at or below this piece. Why: a chair belongs to the
				// floor it stands on, which is not always level 0 (the kitchen is raised).
				float floorZ = iaOrigin.Z + (iaLayout == null ? 0f :
					iaLayout.Rooms.Where(r => true).Select(r => r.Plan.FloorZ)
						.Where(z => z <= wlo.Z - iaOrigin.Z + 0.3f).DefaultIfEmpty(0).Max());
				// Only pieces standing within 0.4 m of their floor, at least 0.3 m tall and 0.35 m
				// across are given collision.
				if (wlo.Z > floorZ + 0.4f || size.Z < 0.3f || Math.Max(size.X, size.Y) < 0.35f) continue;
				if (OwnCollision(o) != false) continue;           // the model brings its own part, or it is unknown
				SceneObject col;
				// Past 2 m across, a bounding box would block the gaps in an L-shaped or open run,
				// so the mesh itself is copied.
				if (Math.Max(size.X, size.Y) > 2f)
				{
					// a long run of cabinets: the whole model is the barrier
					col = Scene.Add(o.Name + "_col", o.Mesh.Clone(), o.Position, GtaObjectType.Collision);
					col.Rotation = o.Rotation; col.Scale = o.Scale;
				}
				else
				{
					// a box the size of the model, standing on the middle of its base
					var at = Vector3.Transform(new((mn.X + mx.X) / 2, (mn.Y + mx.Y) / 2, mn.Z), o.World);
					col = Scene.Add(o.Name + "_col", Primitives.Box(size.X, size.Y, size.Z), at, GtaObjectType.Collision);
					col.Rotation = o.Rotation;
				}
				col.Name = o.Name + "_col"; col.Folder = InteriorFolder; col.Touch(); made++;
			}
		});
		return made;
	}

	// The kitchens, placed in a row so the sizes can be judged against the doorway scale.
	public string InteriorAiShowKitchens()
	{
		if (game == null) return "game files not open";
		iaKitchens ??= KitchenSets(game);
		// Why one item list and not one per kitchen: backing onto a wall is a single translation, so the
		// cabinet line stays intact (which separate per-item placement cannot give - the old build scattered
		// them into ceilings, walls and floors).
		float x = 0f;
		var pl = new List<PropPlacement>();
		foreach (var k in iaKitchens)
		{
			foreach (var p in k.Items) pl.Add(new PropPlacement(p.Archetype,
				new(x + p.Position.X, p.Position.Y, p.Position.Z), p.Yaw, k.Name));
			// Kitchens are spaced in X by their width plus a 2 m gap.
			x += k.Width + 2f;
		}
		var loads = new Dictionary<string, ArchLoad>();
		foreach (var a in pl.Select(p => p.Archetype).Distinct())
		{
			try
			{
				uint h = WelreTo.Core.Gta.Map.MapDocument.Hash(a);
				var ld = LoadArchetype(game, h, game.FindModel(h), null);
				if (ld?.Mesh != null) loads[a] = ld;
			}
			catch { }
		}
		Do("Game kitchens", () =>
		{
			foreach (var piece in pl)
			{
				if (!loads.TryGetValue(piece.Archetype, out var ld)) continue;
				var pm = ld!.Mesh!.Clone();
				// Imap maps the archetype's material slots to scene ids. An existing scene
				// material with the same name and shader is reused, so placing the same kitchen
				// twice adds no duplicates.
				var imap = new int[ld!.R!.Materials.Count];
				for (int i = 0; i < imap.Length; i++)
				{
					var src = ld!.R!.Materials[i];
					var mt = Scene.Materials.FirstOrDefault(m => m.Name == src.Name && m.Shader == src.Shader);
					if (mt == null) { mt = src.Clone(); mt.Id = Scene.NextMaterialId++; Scene.Materials.Add(mt); }
					imap[i] = mt.Id;
				}
				// A face whose material index is out of range takes the first slot, or 0 when the
				// model has no materials.
				foreach (var face in pm.Faces) face.MatId = face.MatId >= 0 && face.MatId < imap.Length
						? imap[face.MatId] : imap.Length > 0 ? imap[0] : 0;
				var o = Scene.Add(piece.Archetype, pm, piece.Position, GtaObjectType.Static);
				o.Name = NextName(piece.Archetype);
				o.Rotation = Quaternion.CreateFromAxisAngle(Vector3.UnitZ, piece.Yaw);
			}
		});
		return string.Join("; ", iaKitchens.Select(k => $"{k.Name}: {k.Width:0.0} x {k.Depth:0.0} x {k.Height:0.0} m, {k.Items.Count} pieces ({string.Join(" ", k.Items.Select(i => i.Archetype).Distinct().Take(6))})"));
	}
	private static string Short(string s) => s.Length <= 40 ? s : s[..40] + "…";

	// A palette by the room rather than one for the whole building. Why: a single finish across every
	// room was what made the library floor so monotonous; each type has a look of its own.
	// Pick the three library finishes for one room; blank slots fall back to the per-type palette.
	private int[] RoomMaterials(LaidRoom r, InteriorBrief b, Random rng, bool main)
	{
		var ids = new int[] { -1, -1, -1 };
		bool wet = r.Type is "bathroom" or "toilet" or "kitchen" or "laundry";
		bool barn = r.Type is "garage" or "storage";
		// Slots are 0 floor, 1 walls, 2 ceiling, which matches the key suffix written below.
		var picked = new[] { b.Style.For(r.Type, 0), b.Style.For(r.Type, 1), b.Style.For(r.Type, 2) };
		var taken = new HashSet<string>();
		for (int i = 0; i < 3; i++)
		{
			var (word, hint) = InteriorMaterials.Read(picked[i]);
			// A picked finish a room type cannot take (any floor in a wet room, a wet-room wall that is not tile) is dropped.
			if (barn || (wet && i == 0) || (wet && i == 1 && word is not ("tile" or "marble"))) word = null;
			// Garages and storage rooms take no requested colour.
			if (barn) hint = null;
			word ??= InteriorMaterials.DefaultFinish(r.Type, i, b.Style.Luxury, b.Style.Dirt);
			// Taken stops two slots of one room from getting the same library material.
			var m = InteriorMaterials.Pick(library.Materials, i, word, hint, b.Style.Dirt, rng,
				m2 => MeanColour(m2), taken);
			if (m == null) continue;                            // fall back to the palette swatch
			taken.Add(m.Id);
			var mt = LibraryMaterial(m);
			// A coloured finish keeps its grain but takes the requested shade. Why: "white floor boards"
			// should be white boards, not a pale pine that was never asked for.
			if (hint is Vector3 want && MeanColour(m) is Vector3 have
				&& Vector3.Distance(have, want) > 0.08f)
				mt = TintedMaterial(mt, have, want) ?? mt;
			ids[i] = mt.Id;
			iaRoomMaterials[r.Plan.Name + " " + (i == 0 ? "floor" : i == 1 ? "walls" : "ceiling")] = m.Name;
		}
		return ids;
	}

	// Bake a requested colour into a finish. Why: the library has no white tile or white wood, and inventing
	// one per request is what the player asked for. The texture is scaled by its own brightness, so stone
	// keeps its veining and only the colour moves.
	private GtaMaterial? TintedMaterial(GtaMaterial g, Vector3 have, Vector3 want)
	{
		try
		{
			if (string.IsNullOrEmpty(g.DiffuseTexture) || !File.Exists(g.DiffuseTexture)) return null;
			// The name carries the target colour as hex, so the same finish in the same shade is
			// built once and then reused from the scene.
			string name = g.Name + "_" + $"{(int)(want.X*255):x2}{(int)(want.Y*255):x2}{(int)(want.Z*255):x2}";
			var hit = Scene.Materials.FirstOrDefault(x => x.Name == name);
			if (hit != null) return hit;
			var img = WelreTo.Core.Gta.Library.TextureReader.Load(g.DiffuseTexture, 1024);
			if (img == null) return null;
			// The source luminance uses 0.3/0.59/0.11 weights and has a floor of 0.02, so a
			// near-black swatch does not blow every pixel up to full brightness.
			float src = MathF.Max(0.02f, 0.3f * have.X + 0.59f * have.Y + 0.11f * have.Z);
			for (int i = 0; i < img.Pixels.Length; i += 4)
			{
				// The pixels are read as four bytes per pixel, RGB and then a fourth channel that
				// is left as it is. Each pixel's brightness relative to the swatch mean scales the
				// target colour, so a texel twice as bright as the mean gets twice the requested
				// shade, clamped at 255.
				float l = (0.3f * img.Pixels[i] + 0.59f * img.Pixels[i + 1] + 0.11f * img.Pixels[i + 2]) / 255f / src;
				img.Pixels[i] = (byte)Math.Clamp(want.X * l * 255f, 0f, 255f);
				img.Pixels[i + 1] = (byte)Math.Clamp(want.Y * l * 255f, 0f, 255f);
				img.Pixels[i + 2] = (byte)Math.Clamp(want.Z * l * 255f, 0f, 255f);
			}
			var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Landenor", "InteriorAI");
			Directory.CreateDirectory(dir);
			var path = Path.Combine(dir, name + ".png");
			WelreTo.Core.Splats.SplatScan.SavePng(img, path);
			var mt = g.Clone();
			mt.Id = Scene.NextMaterialId++; mt.Name = name;
			mt.DiffuseTexture = path;
			Scene.Materials.Add(mt);
			return mt;
		}
		catch { return null; }
	}

	// Average colour of a finish preview, cached per material. Why: the cloth-vs-prop test needs the hue,
	// and decoding every texture for each candidate is what made the generator stall.
	private Vector3? MeanColour(WelreTo.Core.Gta.Library.LibMaterial m)
	{
		if (iaMeanColour.TryGetValue(m.Id, out var have)) return have;
		Vector3? mean = null;
		try
		{
			string? src = library.PreviewPath(m) ?? library.TexturePath(m.Diffuse);
			var img = src != null ? TextureReader.Load(src, 64) : null;
			if (img != null && img.Pixels.Length >= 4)
			{
				// The mean is taken from a 64-pixel load of the preview, or of the diffuse texture
				// when there is no preview.
				double r = 0, gg = 0, b = 0; int n = img.Pixels.Length / 4;
				for (int i = 0; i < n; i++) { r += img.Pixels[i*4]; gg += img.Pixels[i*4+1]; b += img.Pixels[i*4+2]; }
				mean = new((float)(r / n / 255), (float)(gg / n / 255), (float)(b / n / 255));
			}
		}
		catch { }
		// A null result is cached too, so a material whose texture fails to load is not decoded
		// again.
		return iaMeanColour[m.Id] = mean;
	}
}
