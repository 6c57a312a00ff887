/*
 * Turns an in-memory model into XML text for three export targets: a drawable, a physics fragment
 * that embeds that drawable, and a standalone bounds file. Everything goes through an Xw writer
 * whose open and close calls must pair up. Setup resolves one shader per material and adds the
 * textures it uses to a shared list. Drawable then writes shaders, an optional skeleton, per-LOD
 * geometry, optional embedded collision and lights. Fragment calls Drawable, rewrites the
 * resulting text to fit inside the fragment, and appends physics data derived from the collision
 * mesh's box.
 */
using System.Globalization;
using System.Numerics;
using WelreTo.Core.Mesh;

namespace WelreTo.Core.Gta.Export;

public static class CwXml
{
	// Bucket flag lists matching CodeWalker's MetaXmlBase enums.
	private const string Flags1 = "MAP_WEAPON, MAP_DYNAMIC, MAP_ANIMAL, MAP_COVER, MAP_VEHICLE";
	private const string Flags2 = "VEHICLE_NOT_BVH, VEHICLE_BVH, PED, RAGDOLL, ANIMAL, ANIMAL_RAGDOLL, OBJECT, PLANT, PROJECTILE, EXPLOSION, FORKLIFT_FORKS, TEST_WEAPON, TEST_CAMERA, TEST_AI, TEST_SCRIPT, TEST_VEHICLE_WHEEL, GLASS";
	/// <summary>
	/// Formats index-buffer integers so output does not depend on the machine's locale.
	/// </summary>
	private static readonly CultureInfo ci = CultureInfo.InvariantCulture;
	private static string F(float v) => Xw.F(v);

	/// <summary>
	/// Per-material shader state built once by Setup and later read by Drawable (name, file name,
	/// bucket, parameters) and by Geometry (vertex layout).
	/// </summary>
	private sealed class ShaderSetup
	{
		public ShaderDef Def = default!;
		public string Preset = "";
		public int Bucket;
		// per param: definition, texture name (textures only), value
		public List<(ShaderParamDef P, string? TexName, Vector4 V)> Values = new();
	}

	// Build a shader from the material's actual params; textures referenced
	// by material slot, render-bucket from the shader preset.
	private static ShaderSetup Setup(GtaMaterial m, TextureBank bank, List<ExportTexture> used)
	{
		// Resolves a texture slot, falling back to a placeholder tinted with the viewport colour
		// when FromFile yields null, and appends it to the shared list only on first sight; the
		// list is later written as the texture dictionary, so duplicates would repeat entries.
		ExportTexture Tex(string? path, TexKind kind)
		{
			var t = bank.FromFile(path, kind) ?? bank.Placeholder(kind, m.ViewportColour);
			if (!used.Contains(t)) used.Add(t);
			return t;
		}
		// An unknown preset falls back to the "default" shader; Preset is then also "default", so
		// FileName names the shader that was actually used.
		var (def, bucket) = ShaderDb.FromPreset(m.Shader) ?? ShaderDb.FromPreset("default")!.Value;
		var s = new ShaderSetup { Def = def, Bucket = bucket, Preset = ShaderDb.FromPreset(m.Shader) != null ? Path.GetFileNameWithoutExtension(m.Shader) : "default" };
		foreach (var p in s.Def.Params)
		{
			if (p.IsTexture)
			{
				var t = p.Name switch
				{
					"DiffuseSampler" => Tex(m.DiffuseTexture, TexKind.Diffuse),
					"BumpSampler" => Tex(m.BumpTexture, TexKind.Normal),
					"SpecSampler" => Tex(m.SpecTexture, TexKind.Specular),
					"DetailSampler" => Tex(m.DetailTexture, TexKind.Detail),
					"EnvironmentSampler" => Tex(null, TexKind.Environment),
					"TextureSampler_layer0" or "TextureSampler_layer1" or "TextureSampler_layer2" or "TextureSampler_layer3" => Tex(m.Layer(p.Name[^1] - '0') ?? m.DiffuseTexture, TexKind.Diffuse),
					"BumpSampler_layer0" or "BumpSampler_layer1" or "BumpSampler_layer2" or "BumpSampler_layer3" => Tex(m.LayerBump(p.Name[^1] - '0') ?? m.BumpTexture, TexKind.Normal),
					"lookupSampler" when m.LookupTexture != null => Tex(m.LookupTexture, TexKind.Diffuse),
					"TintPaletteSampler" when m.TintTexture != null => Tex(m.TintTexture, TexKind.Diffuse),
					_ => Tex(null, p.Name.Contains("Bump") ? TexKind.Normal : p.Name.Contains("Spec") ? TexKind.Specular : TexKind.Diffuse),
				};
				s.Values.Add((p, t.Name, default));
			}
			else
			{
				// Starts from the definition's default so params not listed below keep it; scalar
				// material values go in X with the other components zero.
				var v = p.Default;
				switch (p.Name)
				{
					case "bumpiness": v = new Vector4(m.Bumpiness, 0, 0, 0); break;
					case "specularIntensityMult": v = new Vector4(m.SpecularIntensity, 0, 0, 0); break;
					case "specularFalloffMult": v = new Vector4(m.SpecularFalloff, 0, 0, 0); break;
					case "specularFresnel": v = new Vector4(m.SpecularFresnel, 0, 0, 0); break;
					// Takes the mask's three components with w set to 0.
					case "specMapIntMask": v = new Vector4(m.SpecMapIntMask, 0); break;
					case "emissiveMultiplier": v = new Vector4(m.EmissiveMultiplier, 0, 0, 0); break;
					case "detailSettings": v = m.DetailSettings; break;
				}
				s.Values.Add((p, null, v));
			}
		}
		return s;
	}

	/// <summary>
	/// Returns the drawable XML and, through textures, every texture the shaders reference in
	/// first-use order. This holds whether or not they were embedded, so the caller can write them
	/// separately.
	/// </summary>
	public static string Drawable(GtaModel model, TextureBank bank, bool embedTextures, out List<ExportTexture> textures)
	{
		textures = new List<ExportTexture>();

		// One shader item per unique material; geometry references by index.
		var setups = new Dictionary<int, (int Idx, ShaderSetup S)>();
		var setupList = new List<ShaderSetup>();
		// Covers the high-detail parts and every LOD's parts, so a material seen only in a lower
		// LOD still gets a shader.
		foreach (var part in model.Parts.Concat(model.Lods.SelectMany(l => l.Parts)))
			if (!setups.ContainsKey(part.Material.Id))
			{
				var s = Setup(part.Material, bank, textures);
				setups[part.Material.Id] = (setupList.Count, s);
				setupList.Add(s);
			}

		var x = new Xw();
		x.Open("Drawable");
		x.Text("Name", model.Name);
		var c = model.Center;
		x.Vec("BoundingSphereCenter", c);
		x.Value("BoundingSphereRadius", model.Radius);
		x.Vec("BoundingBoxMin", model.Min);
		x.Vec("BoundingBoxMax", model.Max);

		// Stored LOD distances are used only when the model has LODs, and must then hold at least
		// four values; otherwise all four are 9998.
		var lodD = model.Lods.Count > 0 && model.LodDists != null ? model.LodDists : [9998f, 9998f, 9998f, 9998f];
		x.Value("LodDistHigh", lodD[0]); x.Value("LodDistMed", lodD[1]); x.Value("LodDistLow", lodD[2]); x.Value("LodDistVlow", lodD[3]);
		x.Value("FlagsHigh", 1);
		// A level's flag is 1 only if a matching LOD exists; e.g. two LODs give Med 1, Low 1, Vlow
		// 0.
		x.Value("FlagsMed", model.Lods.Count > 0 ? 1 : 0);
		x.Value("FlagsLow", model.Lods.Count > 1 ? 1 : 0);
		x.Value("FlagsVlow", model.Lods.Count > 2 ? 1 : 0);

		x.Open("ShaderGroup");
		// Textures are embedded only when asked and when any were collected; otherwise no
		// TextureDictionary element is written.
		if (embedTextures && textures.Count > 0)
		{
			x.Open("TextureDictionary");
			foreach (var t in textures) TextureItem(x, t);
			x.Close("TextureDictionary");
		}

		x.Open("Shaders");
		foreach (var s in setupList)
		{
			x.Open("Item");
			x.Text("Name", s.Def.Name);
			x.Text("FileName", s.Preset + ".sps");
			x.Value("RenderBucket", s.Bucket);
			x.Open("Parameters");
			foreach (var (p, texName, v) in s.Values)
			{
				if (p.IsTexture)
				{
					x.Open("Item", $"name=\"{p.Name}\" type=\"Texture\"");
					x.Text("Name", texName);
					x.Close("Item");
				}
				else if (p.Count > 1)
				{
					x.Open("Item", $"name=\"{p.Name}\" type=\"Array\"");
					// Array params get Count vectors; only the first carries the value and the
					// rest are zero.
					for (int i = 0; i < p.Count; i++) x.Vec("Value", i == 0 ? v : Vector4.Zero);
					x.Close("Item");
				}
				else
					x.Empty("Item", $"name=\"{p.Name}\" type=\"Vector\" x=\"{F(v.X)}\" y=\"{F(v.Y)}\" z=\"{F(v.Z)}\" w=\"{F(v.W)}\"");
			}
			x.Close("Parameters");
			x.Close("Item");
		}
		x.Close("Shaders");
		x.Close("ShaderGroup");

		// The skeleton is written before the model levels and is only present for skinned models.
		if (model.Skin != null) Skeleton(x, model.Skin, model.Name);

		int boneCount = model.Skin?.Bones.Count ?? 0;
		// Writes one LOD level as a single model item holding one geometry per part; skinned
		// output is chosen by the model's bone count, not by each part.
		void Level(string tag, List<ModelPart> parts)
		{
			x.Open(tag);
			x.Open("Item");
			if (boneCount > 0)
			{
				x.Value("RenderMask", 255);
				x.Value("Flags", 1);

				x.Value("HasSkin", 1);
				x.Value("BoneIndex", 0);
				// Number of bones referenced by the skinned model.
				x.Value("Unknown1", boneCount);
			}
			else
			{
				x.Value("RenderMask", 255);
				x.Value("Flags", 0);
				x.Value("HasSkin", 0);
				x.Value("BoneIndex", 0);
				x.Value("Unknown1", 0);
			}
			x.Open("Geometries");
			foreach (var p in parts)
			{
				var (idx, setup) = setups[p.Material.Id];
				Geometry(x, p, idx, setup.Def.Layout, boneCount);
			}
			x.Close("Geometries");
			x.Close("Item");
			x.Close(tag);
		}
		Level("DrawableModelsHigh", model.Parts);
		string[] tags = ["DrawableModelsMedium", "DrawableModelsLow", "DrawableModelsVeryLow"];
		// At most three LODs map to Medium, Low and VeryLow by position; a LOD with no parts is
		// skipped, so its tag is left out rather than moved up.
		for (int i = 0; i < model.Lods.Count && i < 3; i++)
			if (model.Lods[i].Parts.Count > 0) Level(tags[i], model.Lods[i].Parts);

		if (model.EmbeddedCollision is { IsEmpty: false })
			BoundsComposite(x, model.EmbeddedCollision, "Bounds");

		// Lights is always called, so an empty Lights element appears even without lights.
		Lights(x, model.Lights);
		x.Close("Drawable");
		return x.ToString();
	}

	// <Lights> per CodeWalker LightAttribute.
	public static void Lights(Xw x, List<ModelLight>? lights)
	{
		// Null or empty writes a self-closing Lights element, keeping the tag present.
		if (lights == null || lights.Count == 0) { x.Empty("Lights"); return; }
		x.Open("Lights");
		foreach (var ml in lights)
		{
			var l = ml.L;
			x.Open("Item");
			x.Vec("Position", ml.Position);
			var col = l.EffectiveColour;
			// Each channel is clamped to 0..1, scaled and truncated; e.g. 0.5 gives 127 and 1.3
			// gives 255.
			x.Empty("Colour", $"r=\"{(int)(Math.Clamp(col.X, 0f, 1f) * 255)}\" g=\"{(int)(Math.Clamp(col.Y, 0f, 1f) * 255)}\" b=\"{(int)(Math.Clamp(col.Z, 0f, 1f) * 255)}\"");
			x.Value("Flashiness", (int)l.Flashiness);
			x.Value("Intensity", l.Intensity);
			x.Value("Flags", l.Flags);
			x.Value("BoneId", 0);
			x.Text("Type", l.Kind.ToString());
			x.Value("GroupId", (int)l.GroupId);
			x.Value("TimeFlags", l.TimeFlags);
			x.Value("Falloff", l.Range);
			x.Value("FalloffExponent", l.FalloffExponent);
			x.Vec("CullingPlaneNormal", l.CullingPlaneNormal);
			x.Value("CullingPlaneOffset", l.CullingPlaneOffset);
			x.Value("Unknown45", 0);
			x.Value("Unknown46", 0);
			// Writes 0 when the light doesn't draw a volume, whatever VolumeIntensity holds.
			x.Value("VolumeIntensity", l.DrawVolume ? l.VolumeIntensity : 0f);  // 0 = no volume
			x.Value("VolumeSizeScale", l.VolumeSize);
			var vo = l.VolumeOuterColour;
			x.Empty("VolumeOuterColour", $"r=\"{(int)(Math.Clamp(vo.X, 0f, 1f) * 255)}\" g=\"{(int)(Math.Clamp(vo.Y, 0f, 1f) * 255)}\" b=\"{(int)(Math.Clamp(vo.Z, 0f, 1f) * 255)}\"");
			x.Value("LightHash", (int)l.LightHash);
			x.Value("VolumeOuterIntensity", l.VolumeOuterIntensity);
			x.Value("CoronaSize", l.CoronaSize);
			x.Value("VolumeOuterExponent", l.VolumeOuterExponent);
			x.Value("LightFadeDistance", (int)l.LightFadeDistance);
			x.Value("ShadowBlur", (int)l.ShadowBlur);
			x.Value("ShadowFadeDistance", (int)l.ShadowFadeDistance);
			x.Value("SpecularFadeDistance", (int)l.SpecularFadeDistance);
			x.Value("VolumetricFadeDistance", (int)l.VolumetricFadeDistance);
			x.Value("ShadowNearClip", l.ShadowNearClip);
			x.Value("CoronaIntensity", l.CoronaIntensity);
			x.Value("CoronaZBias", l.CoronaZBias);
			x.Vec("Direction", ml.Direction);
			x.Vec("Tangent", ml.Tangent);
			x.Value("ConeInnerAngle", l.ConeInner);
			x.Value("ConeOuterAngle", l.ConeOuter);
			// The capsule length is repeated on all three axes.
			x.Vec("Extent", new Vector3(l.CapsuleLength, l.CapsuleLength, l.CapsuleLength));
			if (string.IsNullOrWhiteSpace(l.ProjectedTexture)) x.Empty("ProjectedTextureHash");
			else x.Text("ProjectedTextureHash", l.ProjectedTexture.Trim().ToLowerInvariant());
			x.Close("Item");
		}
		x.Close("Lights");
	}

	/// <summary>
	/// Writes one dictionary entry; only name, usage, size, mips, format and file name vary per
	/// texture, and the remaining fields are fixed.
	/// </summary>
	private static void TextureItem(Xw x, ExportTexture t)
	{
		x.Open("Item");
		x.Text("Name", t.Name);
		x.Value("Unk32", 128);
		x.Text("Usage", t.Kind switch { TexKind.Normal => "NORMAL", TexKind.Specular => "SPECULAR", TexKind.Detail => "DETAIL", _ => "DIFFUSE" });
		x.Text("UsageFlags", "UNK24");   // flag mask, not integer
		x.Value("ExtraFlags", 0);
		x.Value("Width", t.Width);
		x.Value("Height", t.Height);
		x.Value("MipLevels", t.Mips);
		x.Text("Format", t.Format);
		x.Text("FileName", t.FileName);
		x.Close("Item");
	}

	/// <summary>
	/// Builds a standalone texture dictionary from the same per-texture items used when Drawable
	/// embeds them.
	/// </summary>
	public static string TextureDictionary(IEnumerable<ExportTexture> textures)
	{
		var x = new Xw();
		x.Open("TextureDictionary");
		foreach (var t in textures) TextureItem(x, t);
		x.Close("TextureDictionary");
		return x.ToString();
	}

	// CodeWalker-style Skeleton so the model's bones apply.
	private static void Skeleton(Xw x, ModelSkin skin, string name)
	{
		// Bone list position is used as Index, so ParentIndex values must refer to positions in
		// this list.
		var bones = skin.Bones;
		x.Open("Skeleton");
		x.Value("Unknown1C", 1 << 24);
		// The three hashes come from the model name with fixed suffixes, so the same name always
		// gives the same values.
		x.Value("Unknown50", MetaXml.Jenkins($"{name}_skel"));
		x.Value("Unknown54", MetaXml.Jenkins($"{name}_bones"));
		x.Value("Unknown58", MetaXml.Jenkins($"{name}_tags"));
		x.Open("Bones");
		for (int i = 0; i < bones.Count; i++)
		{
			var b = bones[i];
			// SiblingIndex = next bone sharing this parent (-1 if last).
			int sib = -1;
			// Scans forward for the next bone with the same parent; this is quadratic in bone
			// count. E.g. parents [-1,0,0,1] give bone 1 sibling 2 and bone 2 sibling -1.
			for (int j = i + 1; j < bones.Count; j++) if (bones[j].Parent == b.Parent) { sib = j; break; }
			// Bones that some other bone names as parent get the extra Unk0 flag.
			bool hasChild = bones.Any(o => o.Parent == i);
			x.Open("Item");
			x.Text("Name", b.Name);
			x.Value("Tag", b.Tag);
			x.Value("Index", i);
			x.Value("ParentIndex", b.Parent);
			// Root bones always write -1, even if another root follows.
			x.Value("SiblingIndex", b.Parent < 0 ? -1 : sib);
			x.Text("Flags", "RotX, RotY, RotZ, TransX, TransY, TransZ" + (hasChild ? ", Unk0" : ""));
			x.Vec("Translation", b.Translation);
			x.Empty("Rotation", $"x=\"{F(b.Rotation.X)}\" y=\"{F(b.Rotation.Y)}\" z=\"{F(b.Rotation.Z)}\" w=\"{F(b.Rotation.W)}\"");
			x.Vec("Scale", Vector3.One);
			x.Empty("TransformUnk", "x=\"0\" y=\"4\" z=\"-3\" w=\"0\"");
			x.Close("Item");
		}
		x.Close("Bones");
		x.Close("Skeleton");
	}

	/// <summary>
	/// Writes one geometry item: bounding box, vertex buffer whose layout comes from the shader,
	/// and index buffer; shaderIndex must match the Shaders order written by Drawable.
	/// </summary>
	private static void Geometry(Xw x, ModelPart part, int shaderIndex, List<string> layout, int boneCount = 0)
	{
		// An empty or null shader layout falls back to position, normal, one colour and one UV
		// set.
		if (layout is not { Count: > 0 }) layout = ["Position", "Normal", "Colour0", "TexCoord0"];

		// A part is written skinned only if the model has bones and the part has blend data.
		bool skinned = boneCount > 0 && part.Blend != null;
		// Skinned vertices need the influence channels.
		if (skinned && !layout.Contains("BlendWeights"))
		{
			// Copies the list first so inserting channels doesn't change the layout held by the
			// shared shader definition.
			layout = [.. layout];
			// Both inserts use the same slot, so the result reads Position, BlendWeights,
			// BlendIndices; without Position they go after the first channel.
			int at = Math.Max(0, layout.IndexOf("Position")) + 1;
			layout.Insert(at, "BlendIndices");
			layout.Insert(at, "BlendWeights");
		}

		// Starts inverted so the first vertex sets both; a part with no vertices keeps these
		// extremes.
		var mn = new Vector3(float.MaxValue);
		var mx = new Vector3(float.MinValue);
		foreach (var v in part.Verts) { mn = Vector3.Min(mn, v.Position); mx = Vector3.Max(mx, v.Position); }

		x.Open("Item");
		x.Value("ShaderIndex", shaderIndex);
		// The fourth component repeats X.
		x.Vec("BoundingBoxMin", new Vector4(mn, mn.X));
		x.Vec("BoundingBoxMax", new Vector4(mx, mx.X));
		// Skinned parts list every bone index from 0 to boneCount-1.
		if (skinned) x.Text("BoneIDs", string.Join(", ", Enumerable.Range(0, boneCount)));

		x.Open("VertexBuffer");
		x.Value("Flags", 0);
		x.Open("Layout", "type=\"GTAV1\"");
		foreach (var ch in layout) x.Empty(ch);
		x.Close("Layout");
		// Each vertex becomes one line in layout order; blend data is passed only for skinned
		// parts and is indexed by vertex position.
		x.Lines("Data", part.Verts.Select((v, i) => VertexLine(v, layout, skinned ? part.Blend : null, i)));
		x.Close("VertexBuffer");

		x.Open("IndexBuffer");
		
		var lines = new List<string>();
		var sb = new System.Text.StringBuilder();
		for (int i = 0; i < part.Indices.Count; i++)
		{
			if (sb.Length > 0) sb.Append(' ');
			sb.Append(part.Indices[i].ToString(ci));
			// Wraps every 24 indices; e.g. 50 indices give lines of 24, 24 and 2.
			if ((i + 1) % 24 == 0) { lines.Add(sb.ToString()); sb.Clear(); }
		}
		if (sb.Length > 0) lines.Add(sb.ToString());
		
		x.Lines("Data", lines);
		x.Close("IndexBuffer");
		x.Close("Item");
	}

	/// <summary>
	/// Maps a 0..1 channel to a rounded byte, e.g. 0.5 gives 128; values outside the range clamp to
	/// 0 or 255.
	/// </summary>
	private static string B(float f) => ((int)Math.Clamp(f * 255f + 0.5f, 0, 255)).ToString(ci);

	/// <summary>
	/// Must emit channels in exactly the order of layout, since the Layout element written before
	/// the data declares that order.
	/// </summary>
	private static string VertexLine(RenderVertex v, List<string> layout, byte[]? blend = null, int vi = 0)
	{
		var sb = new System.Text.StringBuilder();
		foreach (var ch in layout)
		{
			// Channels are separated by three spaces and components within a channel by one.
			if (sb.Length > 0) sb.Append("   ");
			switch (ch)
			{
				case "Position": sb.Append(F(v.Position.X)).Append(' ').Append(F(v.Position.Y)).Append(' ').Append(F(v.Position.Z)); break;
				case "Normal": sb.Append(F(v.Normal.X)).Append(' ').Append(F(v.Normal.Y)).Append(' ').Append(F(v.Normal.Z)); break;
				case "Colour0": sb.Append(B(v.Colour.X)).Append(' ').Append(B(v.Colour.Y)).Append(' ').Append(B(v.Colour.Z)).Append(' ').Append(B(v.Colour.W)); break;
				// Unpacks the packed colour from the lowest byte upward.
				case "Colour1": sb.Append(v.Colour1 & 0xFF).Append(' ').Append((v.Colour1 >> 8) & 0xFF).Append(' ').Append((v.Colour1 >> 16) & 0xFF).Append(' ').Append(v.Colour1 >> 24); break;
				case "BlendWeights":
					// Blend data is eight bytes per vertex: four weights followed by four bone
					// indices. Without it the vertex is fully bound to bone 0.
					if (blend != null) sb.Append(blend[vi * 8 + 0]).Append(' ').Append(blend[vi * 8 + 1]).Append(' ').Append(blend[vi * 8 + 2]).Append(' ').Append(blend[vi * 8 + 3]);
					else sb.Append("255 0 0 0");
					break;
				case "BlendIndices":
					if (blend != null) sb.Append(blend[vi * 8 + 4]).Append(' ').Append(blend[vi * 8 + 5]).Append(' ').Append(blend[vi * 8 + 6]).Append(' ').Append(blend[vi * 8 + 7]);
					else sb.Append("0 0 0 0");
					break;
				case "Tangent": sb.Append(F(v.Tangent.X)).Append(' ').Append(F(v.Tangent.Y)).Append(' ').Append(F(v.Tangent.Z)).Append(' ').Append(F(v.Tangent.W)); break;
				default:
					// Every TexCoord channel gets the same single UV; any other unknown channel
					// writes three zeros.
					if (ch.StartsWith("TexCoord")) sb.Append(F(v.UV.X)).Append(' ').Append(F(v.UV.Y));
					else sb.Append("0 0 0");
					break;
			}
		}
		return sb.ToString();
	}

	// ---- physics bounds ----

	private static void BoundHeader(Xw x, Vector3 mn, Vector3 mx, float margin, int unkType = 1)
	{
		mn -= new Vector3(margin); mx += new Vector3(margin);
		var centre = (mn + mx) * 0.5f;
		x.Vec("BoxMin", mn); x.Vec("BoxMax", mx); x.Vec("BoxCenter", centre);
		// Sphere radius is half the box diagonal; e.g. a 0..2 cube with zero margin gives about
		// 1.732.
		x.Vec("SphereCenter", centre); x.Value("SphereRadius", (mx - mn).Length() * 0.5f);
		x.Value("Margin", margin); x.Value("Volume", 1f); x.Vec("Inertia", Vector3.One);
		x.Value("MaterialIndex", 0); x.Value("MaterialColourIndex", 0); x.Value("ProceduralID", 0);
		x.Value("RoomID", 0); x.Value("PedDensity", 0); x.Value("UnkFlags", 0); x.Value("PolyFlags", 0);
		x.Value("UnkType", unkType);
	}

	// Fragments write UnkType 2, standalone bounds 1.
	private static void BoundsComposite(Xw x, CollisionMesh col, string tag, bool fragment = false)
	{
		int unkType = fragment ? 2 : 1;
		var mn = new Vector3(float.MaxValue); var mx = new Vector3(float.MinValue);
		foreach (var c in col.Children.Where(c => c.Tris.Count > 0)) { mn = Vector3.Min(mn, c.Min); mx = Vector3.Max(mx, c.Max); }
		x.Open(tag, "type=\"Composite\"");
		// The outer box is padded by 0.04 directly with zero margin, while each child gets a 0.04
		// margin, so both grow by the same amount.
		BoundHeader(x, mn - new Vector3(0.04f), mx + new Vector3(0.04f), 0f, unkType);
		x.Open("Children");
		// One GeometryBVH per collision child: each child's own materials
		// govern its surface.
		foreach (var child in col.Children)
		{
			if (child.Tris.Count == 0) continue;
			x.Open("Item", "type=\"GeometryBVH\"");
			// Geometry centre comes from the child's unpadded box; vertices below are written
			// relative to it.
			var gc = (child.Min + child.Max) * 0.5f;
			BoundHeader(x, child.Min, child.Max, 0.04f, unkType);
			x.Lines("CompositeTransform", ["1 0 0 0", "0 1 0 0", "0 0 1 0", "0 0 0 1"]);
			// Composite flags on non-fragment bounds only.
			if (!fragment)
			{
				x.Text("CompositeFlags1", Flags1);
				x.Text("CompositeFlags2", Flags2);
			}
			x.Vec("GeometryCenter", gc);
			x.Value("UnkFloat1", 0f); x.Value("UnkFloat2", 0f);
			x.Open("Materials");
			// Each child writes its own material list; triangles refer to entries in it through
			// their m attribute.
			foreach (var (type, room, matFlags) in child.Materials)
			{
				x.Open("Item");
				x.Value("Type", type);
				x.Value("ProceduralID", 0);
				x.Value("RoomID", room);
				x.Value("PedDensity", 0);
				x.Text("Flags", CollisionFlags.ToXml(matFlags));
				x.Value("MaterialColourIndex", 0);
				x.Value("Unk", 0);
				x.Close("Item");
			}
			x.Close("Materials");
			x.Lines("Vertices", child.Verts.Select(v => { var r = v - gc; return $"{F(r.X)}, {F(r.Y)}, {F(r.Z)}"; }));
			// Polygons are emitted as prebuilt Triangle elements, one per line, with the f1 to f3
			// values fixed at 0.
			x.Lines("Polygons", child.Tris.Select(t => $"<Triangle m=\"{t.mat}\" v1=\"{t.a}\" v2=\"{t.b}\" v3=\"{t.c}\" f1=\"0\" f2=\"0\" f3=\"0\" />"));
			x.Close("Item");
		}
		x.Close("Children");
		x.Close(tag);
	}

	// ---- physics fragment (.yft) ----

	// One composite bound from the baked collision, mass/inertia from its AABB,
	// and a single LOD1 physics setup; the main Drawable is embedded inline
	// with a single-bone "skel" skeleton.
	public static string Fragment(GtaModel model, TextureBank bank, bool embedTextures, CollisionMesh col, float mass, out List<ExportTexture> textures)
	{
		// The fragment's own bounds carry the collision, so the drawable is
		// written without its embedded copy.
		var drawCol = model.EmbeddedCollision;
		model.EmbeddedCollision = null;
		var drawXml = Drawable(model, bank, embedTextures, out textures);
		model.EmbeddedCollision = drawCol;
		// Drops everything up to the XML declaration's end so the text can be nested inside the
		// fragment.
		drawXml = drawXml[(drawXml.IndexOf("?>") + 2)..].Trim('\n', '\r', ' ');
		// Replaces every element whose text is exactly the model name, not only the drawable's own
		// Name.
		drawXml = drawXml.Replace($"<Name>{model.Name}</Name>", "<Name>skel</Name>");

		string skelX = $"\n <Matrix>\n  1 0 0\n  0 1 0\n  0 0 1\n  0 0 0\n </Matrix>\n <Skeleton>\n  <Unknown1C value=\"16777216\" />\n  <Unknown50 value=\"{MetaXml.Jenkins($"{model.Name}_skel")}\" />\n  <Unknown54 value=\"{MetaXml.Jenkins($"{model.Name}_bones")}\" />\n  <Unknown58 value=\"{MetaXml.Jenkins($"{model.Name}_tags")}\" />\n  <Bones>\n   <Item>\n    <Name>{model.Name}</Name>\n    <Tag value=\"0\" />\n    <Index value=\"0\" />\n    <ParentIndex value=\"-1\" />\n    <SiblingIndex value=\"-1\" />\n    <Flags>RotX, RotY, RotZ, TransX, TransY, TransZ, Unk0</Flags>\n    <Translation x=\"0\" y=\"0\" z=\"0\" />\n    <Rotation x=\"0\" y=\"0\" z=\"0\" w=\"1\" />\n    <Scale x=\"1\" y=\"1\" z=\"1\" />\n    <TransformUnk x=\"0\" y=\"4\" z=\"-3\" w=\"0\" />\n   </Item>\n  </Bones>\n </Skeleton>\n";
		// Matrix and Skeleton go at the end of the Drawable.
		int at = drawXml.LastIndexOf("</Drawable>", StringComparison.Ordinal);
		// The Matrix and single-bone skeleton go in just before the drawable's closing tag.
		drawXml = drawXml[..at] + skelX.TrimStart('\n') + drawXml[at..];

		// Mass is held to at least 0.01 so MassInv and the per-child split stay finite.
		mass = MathF.Max(0.01f, mass);
		var mn = new Vector3(float.MaxValue); var mx = new Vector3(float.MinValue);
		foreach (var c in col.Children.Where(c => c.Tris.Count > 0)) { mn = Vector3.Min(mn, c.Min); mx = Vector3.Max(mx, c.Max); }
		// If no child has triangles the box stays inverted, so the model's own bounds are used
		// instead.
		if (mn.X > mx.X) { mn = model.Min; mx = model.Max; }
		// Each side is at least 0.01 so no inertia component is zero when it is inverted below.
		var s = Vector3.Max(mx - mn, new Vector3(0.01f));
		var com = (mn + mx) * 0.5f;
		// Solid-box inertia, mass/12 times the sum of the other two squared sides; e.g. mass 12
		// with sides 1, 2, 3 gives (13, 10, 5).
		var inertia = new Vector3(s.Y * s.Y + s.Z * s.Z, s.X * s.X + s.Z * s.Z, s.X * s.X + s.Y * s.Y) * (mass / 12f);
		var invInertia = new Vector3(1f / inertia.X, 1f / inertia.Y, 1f / inertia.Z);
		// With the example above this is 13, so Unknown14 becomes 0.0013.
		float maxInertia = MathF.Max(inertia.X, MathF.Max(inertia.Y, inertia.Z));

		var x = new Xw();
		x.Open("Fragment");
		x.Text("Name", "pack:/" + model.Name);
		x.Vec("BoundingSphereCenter", model.Center);
		x.Value("BoundingSphereRadius", model.Radius);
		x.Value("UnknownB0", 0); x.Value("UnknownB8", 0); x.Value("UnknownBC", 0);
		x.Value("UnknownC0", 0xFF00);
		x.Value("UnknownC4", 1);
		x.Value("UnknownCC", 0f); x.Value("GravityFactor", 1f); x.Value("BuoyancyFactor", 1f);
		// Verbatim drawable, indented one level under the Fragment.
		var drawIndented = new System.Text.StringBuilder();
		// Each line of the drawable gets one leading space, and carriage returns are stripped.
		foreach (var l in drawXml.Split('\n')) drawIndented.Append(' ').Append(l.TrimEnd('\r')).Append('\n');
		x.Raw(drawIndented.ToString());
		x.Open("BoneTransforms", "unk=\"1\"");
		x.Lines("Item", ["1 0 0 0", "0 1 0 0", "0 0 1 0"]);
		x.Close("BoneTransforms");
		x.Open("Physics");
		x.Open("LOD1");
		x.Value("Unknown14", maxInertia * 0.0001f);
		x.Value("Unknown18", maxInertia);
		x.Value("Unknown1C", -1f);
		// Both offsets use the centre of the collision box as the centre of mass.
		x.Vec("PositionOffset", com);
		x.Vec("Unknown40", com);
		x.Vec("Unknown50", Vector3.Zero);
		x.Vec("DampingLinearC", new Vector3(0.02f));
		x.Vec("DampingLinearV", new Vector3(0.02f));
		x.Vec("DampingLinearV2", new Vector3(0.01f));
		x.Vec("DampingAngularC", new Vector3(0.02f));
		x.Vec("DampingAngularV", new Vector3(0.02f));
		x.Vec("DampingAngularV2", new Vector3(0.01f));
		x.Open("Archetype");
		x.Text("Name", model.Name);
		x.Value("Mass", mass); x.Value("MassInv", 1f / mass);
		x.Value("Unknown48", 1f); x.Value("Unknown4C", 150f); x.Value("Unknown50", MathF.PI * 2f); x.Value("Unknown54", 1f);
		x.Vec("InertiaTensor", inertia); x.Vec("InertiaTensorInv", invInertia);
		// Bounds last in the archetype.
		BoundsComposite(x, col, "Bounds", fragment: true);
		x.Close("Archetype");
		x.Open("Transforms");
		// One transform per collision child, offset by the negated centre of mass.
		int itemCount = Math.Max(1, col.Children.Count(c => c.Tris.Count > 0));
		for (int i = 0; i < itemCount; i++)
			x.Lines("Item", ["1 0 0 0", "0 1 0 0", "0 0 1 0", $"{F(-com.X)} {F(-com.Y)} {F(-com.Z)} 0"]);
		x.Close("Transforms");
		x.Open("Groups");
		x.Open("Item");
		x.Text("Name", model.Name);
		x.Value("ParentIndex", 255);
		x.Value("GlassWindowIndex", 0);
		x.Value("GlassFlags", 0);
		x.Value("Strength", -1f);
		x.Value("ForceTransmissionScaleUp", 0.25f);
		x.Value("ForceTransmissionScaleDown", 0.25f);
		x.Value("JointStiffness", 0f);
		x.Value("MinSoftAngle1", -1f); x.Value("MaxSoftAngle1", 1f); x.Value("MaxSoftAngle2", 1f); x.Value("MaxSoftAngle3", 1f);
		x.Value("RotationSpeed", 0f); x.Value("RotationStrength", 0f);
		x.Value("RestoringStrength", 0f); x.Value("RestoringMaxTorque", 0f); x.Value("LatchStrength", 0f);
		x.Value("Mass", mass);
		x.Value("MinDamageForce", 100f);
		x.Value("DamageHealth", 1000f);
		x.Value("UnkFloat5C", 0f);
		x.Value("UnkFloat60", 1f); x.Value("UnkFloat64", 0f); x.Value("UnkFloat68", 0f); x.Value("UnkFloat6C", 0f);
		x.Value("UnkFloat70", 1f); x.Value("UnkFloat74", 1f); x.Value("UnkFloat78", 1f);
		x.Value("UnkFloatA8", 1f);
		x.Close("Item");
		x.Close("Groups");
		x.Open("Children");
		for (int i = 0; i < itemCount; i++)
		{
			// Mass and inertia are split evenly; e.g. mass 10 over four children gives 2.5 each.
			float cm = mass / itemCount;
			x.Open("Item");
			x.Value("GroupIndex", 0);
			x.Value("BoneTag", 0);
			x.Value("PristineMass", cm);
			x.Value("DamagedMass", cm);
			x.Value("UnkFloat", 400f);
			x.Vec("UnkVec", Vector4.Zero);
			x.Vec("InertiaTensor", new Vector4(inertia / itemCount, 0f));
			x.Empty("EventSet");
			// Empty child drawable.
			x.Open("Drawable");
			x.Empty("Name");
			x.Lines("Matrix", ["1 0 0", "0 1 0", "0 0 1", "0 0 0"]);
			x.Vec("BoundingSphereCenter", Vector3.Zero);
			x.Value("BoundingSphereRadius", 0f);
			x.Vec("BoundingBoxMin", Vector3.Zero);
			x.Vec("BoundingBoxMax", Vector3.Zero);
			x.Value("LodDistHigh", 0f); x.Value("LodDistMed", 0f); x.Value("LodDistLow", 0f); x.Value("LodDistVlow", 0f);
			x.Value("FlagsHigh", 0); x.Value("FlagsMed", 0); x.Value("FlagsLow", 0); x.Value("FlagsVlow", 0);
			x.Close("Drawable");
			x.Close("Item");
		}
		x.Close("Children");
		x.Close("LOD1");
		x.Close("Physics");
		x.Empty("Lights");
		x.Close("Fragment");
		return x.ToString();
	}

	// Standalone .ybn bounds (CodeWalker BoundsFile XML).
	public static string BoundsFile(CollisionMesh col)
	{
		// Wraps one non-fragment composite bound in a BoundsFile root element.
		var x = new Xw();
		x.Open("BoundsFile");
		BoundsComposite(x, col, "Bounds");
		x.Close("BoundsFile");
		return x.ToString();
	}
}
