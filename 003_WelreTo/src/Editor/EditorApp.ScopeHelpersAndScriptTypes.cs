/*
 * Small editor helpers, most of which take a ref scope struct whose fields a calling panel or
 * viewport routine has already filled in. They cover hidden-flag strings, a ray occlusion test, UV
 * keyframe widgets, timeline frame-to-x mapping with key picking, mesh colour statistics, and text
 * rewrites of animation XML. Nested types hold asset entries, session records, silhouette edge
 * arrays and script run results, plus ScriptGlobals. ScriptGlobals is the surface a console
 * snippet sees: it forwards to the owning EditorApp's Scene, selection, cursor and tool ops, and
 * print collects output in its Out buffer.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;
using ImGuiNET;
using WelreTo.Core.Anim;
using WelreTo.Core.Gta;
using WelreTo.Core.Mesh;
using WelreTo.Core.Paint;
using WelreTo.Core.Scenes;
using WelreTo.UI;

namespace WelreTo.Editor
{
	/// <summary>The editor: viewport, sub-object levels, modifier stack and the panels.</summary>
	public sealed partial class EditorApp : IDisposable, Core.Addons.IAddonHost
	{
		private string HiddenFlags(ref WelreTo.Editor.EditorApp.MeshSetScope scope)
		{
			// Looks up each mesh's current scene object by Id and writes "H" if it is hidden or
			// "v" if it is visible, separated by spaces; for example, three meshes with only the
			// middle one hidden give "v H v".
			return string.Join(" ", Enumerable.Select(scope.meshes, (SceneObject m) => { return ((Scene.Find(m.Id)).Hidden) ? ((string)"H") : ((string)"v"); }));
		}

		private bool IsHiddenById(int i)
		{
			// Returns false when no object has the id, because the null-conditional access falls
			// through to the ?? default.
			return (((Scene.Find(i))?.Hidden ?? false));
		}

		private bool IsVisible(SceneObject m)
		{
			return (!((Scene.Find(m.Id)).Hidden));
		}
		private static bool InFrontOfOccluder(Vector3 p, ref WelreTo.Editor.EditorApp.OcclusionScope scope)
		{
			// An occl of float.MaxValue means no occluder depth was recorded, so every point
			// passes. Otherwise the point's projection onto the ray direction must not exceed the
			// occluder depth plus the tolerance: with occl 10 and tol 0.01, a projection of 10.005
			// passes.
			return (scope.occl == float.MaxValue || System.Numerics.Vector3.Dot((p - scope.ray.Origin), scope.ray.Direction) <= scope.occl + scope.tol);
		}
		private float UvValue(string ch, float d, ref WelreTo.Editor.EditorApp.UvKeyScope scope)
		{
			// The default d is used when there is no track, no curve for the channel, or a curve
			// with no keys; otherwise the curve is evaluated at CurrentFrame.
			WelreTo.Core.Anim.AnimCurve c = ((scope.t)?.Curve(ch, false));
			return ((c is not null && c.Keys.Count > 0) ? ((float)(c.Evaluate(CurrentFrame))) : ((float)(d)));
		}
		private void UvKeyField(string label, string ch, ref float v, float speed, ref WelreTo.Editor.EditorApp.UvKeyScope scope)
		{
			// The channel name scopes the "##key" and "##v" IDs, so several of these fields can
			// sit in one window without ID clashes.
			ImGui.PushID(ch);
			// s is true when a key sits exactly on the current frame; k is true when the track
			// animates this channel at all.
			bool s = ((((scope.t)?.Curve(ch, false))?.KeyAt(CurrentFrame)) != null), k = ((scope.t)?.Has(ch) ?? false);
			Vector2 cp = ImGui.GetCursorScreenPos();
			float fs = ImGui.GetFrameHeight();
			// The undo step is recorded before KeyUv so that the new key can be undone.
			if (ImGui.InvisibleButton("##key", new Vector2(fs, fs))) { Undo.Record("Key UV", Scene); KeyUv(scope.o, ch, (float)(v)); }
			Vector2 o = cp + new System.Numerics.Vector2(fs / 2, fs / 2);
			float rr = fs * 0.3f;
			// The diamond takes one colour when keyed on this frame, another when the channel is
			// animated but has no key here, and a third when the channel is not animated.
			uint c = ((s || k) ? ((uint)(s ? -13580033 : -10436512)) : unchecked((uint)(-7303024)));
			ImDrawListPtr dup = ImGui.GetWindowDrawList();
			// The diamond is filled only for animated channels; the outline is always drawn.
			if ((s | k)) dup.AddQuadFilled(o + new System.Numerics.Vector2(0, -rr), o + new System.Numerics.Vector2(rr, 0), o + new System.Numerics.Vector2(0, rr), o + new System.Numerics.Vector2(-rr, 0), c);
			// IsItemHovered refers to the InvisibleButton, the last item submitted, so the outline
			// turns white while the diamond is hovered.
			dup.AddQuad(o + new System.Numerics.Vector2(0, -rr), o + new System.Numerics.Vector2(rr, 0), o + new System.Numerics.Vector2(0, rr), o + new System.Numerics.Vector2(-rr, 0), ImGui.IsItemHovered() ? 4294967295u : c, 1.5f);
			WelreTo.UI.Theme.Tip("Key this value at the current frame");
			ImGui.SameLine();
			ImGui.SetNextItemWidth(110);
			if (ImGui.DragFloat("##v", ref v, speed, -1000, 1000, "%.3f"))
			{
				// The edit writes a key only when auto-key is on or the channel is already
				// animated; otherwise it changes only the live UV rows below.
				if ((AutoKey || k))
				{
					// IsItemActivated is true only on the first frame of a drag, so a whole drag
					// becomes one undo step instead of one per frame.
					if (ImGui.IsItemActivated()) Undo.Record("Key UV", Scene);
					KeyUv(scope.o, ch, (float)(v));
				}
				(System.Numerics.Vector3 r0, System.Numerics.Vector3 r1) = WelreTo.Core.Anim.SceneAnim.UvRows(uvEditU, uvEditV, uvEditSU, uvEditSV, uvEditRot);
				scope.o.UvRow0 = new Vector4(r0, 1); scope.o.UvRow1 = new Vector4(r1, 1);
			}
			ImGui.SameLine(); WelreTo.UI.Ui.Text(label);
			ImGui.PopID();
		}
		/// <summary>Timeline rows: frame ↔ x mapping and row hit-test.</summary>
		private static float FrameToX(float f, ref WelreTo.Editor.EditorApp.TimelineScope scope) { return scope.fx0 + (f - scope.a.Start) / scope.span * (scope.fx1 - scope.fx0); }
		/// <summary>
		/// This is the inverse of FrameToX. The pixel width is floored at 1 so a collapsed timeline
		/// does not divide by zero. With Start 0, span 100, fx0 200 and fx1 600, x = 300 maps to
		/// frame 25.
		/// </summary>
		private static float XToFrame(float x, ref WelreTo.Editor.EditorApp.TimelineScope scope) { return scope.a.Start + (x - scope.fx0) / MathF.Max(1, scope.fx1 - scope.fx0) * scope.span; }
		/// <summary>
		/// Finds the row under the mouse by its y band, which starts rulerH + 4 px below p0 and is
		/// rowH tall. It then picks the distinct key frame nearest the mouse in x within 8 px,
		/// across all curves of that row's track. The result is (row index, frame), or null.
		/// </summary>
		private static System.ValueTuple<int, float>? KeyAtMouse(ref WelreTo.Editor.EditorApp.TimelineScope scope)
		{
			for (int i = 0; i < scope.rows.Count; i++)
			{
				float y = scope.p0.Y + scope.rulerH + 4 + i * scope.rowH;
				if (scope.m.Y < y || scope.m.Y > y + scope.rowH) continue;
				AnimTrack t = scope.a.Track(scope.rows[i].Item2, false);
				// The first row whose band contains the mouse decides the result; a row without a
				// track ends the search with null.
				if (t is null) return null;
				// A strict < against the 8 px radius means a key exactly 8 px away is not picked.
				float bestD = 8f;
				float? bestF = null;
				foreach (float f in Enumerable.Distinct(Enumerable.Select(Enumerable.SelectMany(t.Curves, (AnimCurve c) => c.Keys), (AnimKey k) => k.Frame)))
				{
					float dd = MathF.Abs(FrameToX(f, ref scope) - scope.m.X);
					if (dd < bestD) { bestD = dd; bestF = f; }
				}
				return bestF.HasValue ? (i, bestF.GetValueOrDefault()) : null;
			}
			return null;
		}
		private IEnumerable<int> MaterialsOf(SceneObject o)
		{
			return UsedMaterials(o);
		}
		private async Task<System.ValueTuple<decimal, decimal>> TripoBalance()
		{
			using WelreTo.Core.Tripo.TripoClient c = NewTripoClient();
			// The client is disposed when the method finishes, after the awaited balance call has
			// completed.
			return await c.GetBalance();
		}
		private bool IsSelectedTripoModel(System.ValueTuple<string, string, int, bool> m)
		{
			return (m.Item1 == tripo.Model);
		}
		/// <summary>
		/// Transforms object-space vertex i by the object's World matrix into world space.
		/// </summary>
		internal static System.Numerics.Vector3 WorldVertexOf(WelreTo.Core.Scenes.SceneObject o, int i) { return Vector3.Transform(o.Mesh.Verts[i], o.World); }
		/// <summary>
		/// Divides z by 2.64, rounds and clamps to 0..5. For example, z = 6 gives 2.27, which
		/// becomes 2; z = 20 gives 7.58, which rounds to 8 and clamps to 5.
		/// </summary>
		internal static int GradeStep(float z) { return System.Math.Clamp((int)MathF.Round(z / 2.6399999f), 0, 5); }
		/// <summary>
		/// The substring tests are case-sensitive, and a null name returns false.
		/// </summary>
		internal static bool IsRoadName(string n) { return n is not null && (n.Contains("_rd") || n.Contains("road") || n.Contains("hw") || n.Contains("junc")); }
		private WelreTo.Core.Gta.GtaMaterial AddUvTestMaterial(string shader, ref WelreTo.Editor.EditorApp.UvTestScope scope)
		{
			// The new id is one above the highest existing id; Scene.Materials must hold at least
			// one material, because Max over an empty sequence throws.
			WelreTo.Core.Gta.GtaMaterial m = WelreTo.Core.Gta.GtaMaterial.CreateDefault(((Enumerable.Max(Scene.Materials, (WelreTo.Core.Gta.GtaMaterial x) => { return x.Id; })) + 1), ("uvtest_" + shader), new System.Numerics.Vector3(1f));
			m.Shader = shader;
			m.DiffuseTexture = scope.tex;
			Scene.Materials.Add(m);
			return m;
		}
		internal static string EditAnimation(string x, string anim, System.Func<string, string> edit)
		{
			// The edited section runs from the animation's <Hash> tag, searched after
			// <Animations>, to the next </Sequences>. Only that slice goes through edit, and the
			// text is returned unchanged when the hash is not found.
			int an = x.IndexOf("<Hash>" + anim + "</Hash>", x.IndexOf("<Animations>"));
			if (an < 0) return x;
			int e = x.IndexOf("</Sequences>", an);
			return x.Substring(0, an) + edit(x.Substring(an, e - an)) + x.Substring(e);
		}
		/// <summary>
		/// Every Unknown10 value in the section is set to 0, whatever its digits.
		/// </summary>
		internal static string ZeroUnknown10(string sec) { return System.Text.RegularExpressions.Regex.Replace(sec, @"<Unknown10 value=""\d+"" />", @"<Unknown10 value=""0"" />"); }
		internal static string QuantizeRawFloats(string sec)
		{
			// Each RawFloat channel is rewritten as QuantizeFloat, with offset = min and quantum =
			// (max − min) / (count − 1), floored at 1e-6. The Values text is kept as written. For
			// "1 2 4": offset 1, quantum 1.5; a single value gets quantum 1e-6.
			return System.Text.RegularExpressions.Regex.Replace(sec, @"<Type value=""RawFloat"" />\s*<Values>([^<]*)</Values>", (System.Text.RegularExpressions.Match m) =>
			{
				List<float> v = m.Groups[1].Value.Split((char[])null, StringSplitOptions.RemoveEmptyEntries).Select((string t) => float.Parse(t, System.Globalization.CultureInfo.InvariantCulture)).ToList<float>();
				float lo = v.Min();
				float step = MathF.Max((v.Max() - lo) / System.Math.Max(1, v.Count - 1), 1e-06f);
				return (string)($"<Type value=\"QuantizeFloat\" />\n<Quantum value=\"{step.ToString(System.Globalization.CultureInfo.InvariantCulture)}\" />\n<Offset value=\"{lo.ToString(System.Globalization.CultureInfo.InvariantCulture)}\" />\n<Values>{m.Groups[1].Value}</Values>");
			});
		}
		/// <summary>
		/// Maps (x, y, z) to (x, −z, y), a quarter turn about the X axis.
		/// </summary>
		internal static System.Numerics.Vector3 SwapYZ(System.Numerics.Vector3 z) { return new System.Numerics.Vector3(z.X, -z.Z, z.Y); }
		/// <summary>
		/// Integer division, and n of zero or less counts as 1, so 250 ms over 0 items reports 250.
		/// </summary>
		internal static long MsPerItem(Stopwatch w, int n) { return (w.ElapsedMilliseconds / System.Math.Max(1, n)); }
		private bool NoPendingImports()
		{
			return (pendingImports.Count == 0);
		}
		private string PositionsSnapshot()
		{
			// Joins every object's position text with ";", giving one string that can be compared
			// before and after an operation.
			return string.Join(";", Enumerable.Select(Scene.Objects, (SceneObject o) => { return o.Position.ToString(); }));
		}
		private bool IsArchetypeWithChildren(SceneObject o)
		{
			return (((o.GtaType == GtaObjectType.Archetype)) && Enumerable.Any(Scene.Children(o)));
		}
		private SceneObject FirstChild(SceneObject n)
		{
			// Enumerable.First throws when the node has no children, so the caller must already
			// know that one exists.
			return Enumerable.First(Scene.Children(n));
		}
		private string HiddenFlagsOf(ref WelreTo.Editor.EditorApp.HideSetScope scope)
		{
			// Produces the same "H"/"v" string as HiddenFlags, but over scope.set.
			return string.Join(" ", Enumerable.Select(scope.set, (SceneObject m) => { return ((Scene.Find(m.Id)).Hidden) ? ((string)"H") : ((string)"v"); }));
		}
		private bool IsHidden(SceneObject m)
		{
			return ((Scene.Find(m.Id)).Hidden);
		}
		private bool IsShown(SceneObject m)
		{
			return (!((Scene.Find(m.Id)).Hidden));
		}
		/// <summary>Vertex / face counts of the object's evaluated mesh.</summary>
		internal static string CageStats(WelreTo.Core.Scenes.SceneObject o)
		{
			// The counts come from Evaluated(), not from o.Mesh directly.
			WelreTo.Core.Mesh.PolyMesh m = o.Evaluated();
			return $"{m.Verts.Count} verts, {m.Faces.Count} faces";
		}
		private System.Numerics.Vector2 DirectionOnScreen(float u, float v, ref WelreTo.Editor.EditorApp.SkyDirScope scope)
		{
			// Builds a camera right vector from Forward × UnitZ and an up vector from right ×
			// Forward. The direction faces back toward the camera, offset by u and v, and is
			// normalised. The screen point is taken one unit from ctr along it.
			Vector3 d = Vector3.Normalize(Vector3.Cross(scope.cam.Forward, Vector3.UnitZ)), up = Vector3.Cross(d, scope.cam.Forward);
			Vector3 dir = Vector3.Normalize(-scope.cam.Forward + d * u + up * v);
			return ScreenOf(scope.vp, scope.ctr + dir * 1f);
		}
		internal static int GreenCornerCount(WelreTo.Core.Scenes.SceneObject o)
		{
			return (Enumerable.Sum(o.Mesh.Faces, (WelreTo.Core.Mesh.Face f) =>
			{
				// A corner counts as green when G > 0.6 and B < 0.3; faces without Col1 add 0.
				return ((!((f.Col1 is not null))) ? (0) : (Enumerable.Count(f.Col1, (Vector4 cc) => { return cc.Y > (float)0.6 && cc.Z < (float)0.3; })));
			}));
		}
		internal static string ColorSums(WelreTo.Core.Scenes.SceneObject o)
		{
			double g = 0, b = 0;
			int n = 0;
			foreach (Face f in o.Mesh.Faces)
				if (f.Col1 is not null) foreach (Vector4 c in f.Col1) { g += c.Y; b += c.Z; n++; }
			return $"{n} corners, sum G {g:0.0}, sum B {b:0.0}";
		}
		/// <summary>The layer weights at the plane-mesh vertex nearest the given point.</summary>
		private static System.Numerics.Vector4 GroundWeights(System.Numerics.Vector3 p, ref WelreTo.Editor.EditorApp.PlaneScope scope)
		{
			// Checks every face corner, so a shared vertex is visited once per face. The strict <
			// keeps the first nearest corner, and its own Col1 gives the weights. An empty mesh
			// returns Vector4.Zero.
			System.Numerics.Vector4 c = System.Numerics.Vector4.Zero;
			float bd = float.MaxValue;
			foreach (Face f in scope.pl.Mesh.Faces)
				for (int i = 0; i < f.V.Length; i++)
				{
					float d = Vector3.Distance(scope.pl.Mesh.Verts[f.V[i]], p);
					if (d < bd) { bd = d; c = VertexPaint.LayerWeights(f.Col1At(i)); }
				}
			return c;
		}
		private System.Numerics.Vector2 FrontToScreen(float x, float z, ref WelreTo.Editor.EditorApp.FrontViewScope scope)
		{
			// Places the point on the plane at y = scope.front, with x and z taken as world
			// coordinates.
			return ScreenOf(scope.vp, new System.Numerics.Vector3(x, scope.front, z));
		}
		/// <summary>
		/// Uses the same transform as WorldVertexOf.
		/// </summary>
		internal static Vector3 VertexToWorld(WelreTo.Core.Scenes.SceneObject o, int i) { return Vector3.Transform(o.Mesh.Verts[i], o.World); }
		private static void AddProblem(string s, ref WelreTo.Editor.EditorApp.ProblemListScope scope)
		{
			// The list is capped at 60 entries; later problems are dropped without notice.
			if ((scope.problems.Count < 60)) scope.problems.Add(s);
		}
		/// <summary>A random point in the viewport at least 20px from all four edges.</summary>
		private static System.Numerics.Vector2 RandomViewportPoint(ref WelreTo.Editor.EditorApp.RandomScope rng, ref WelreTo.Editor.EditorApp.ViewportScope view)
		{
			// The 20 px inset on each side shrinks the usable width and height by 40.
			return new Vector2(view.vp.X + 20 + (float)rng.rnd.NextDouble() * (view.vp.W - 40), view.vp.Y + 20 + (float)rng.rnd.NextDouble() * (view.vp.H - 40));
		}
		// ------------------------------------------------------------------ assets
		private sealed class AssetItem
		{
			public string Name, File;
			public WelreTo.Core.Gta.Game.GameAsset Game;
			/// <summary>
			/// Game assets are keyed by name plus extension. File assets are keyed by the hex hash
			/// of the path plus the file name; string hashes differ between .NET processes, so file
			/// keys stay stable only within one run.
			/// </summary>
			public string Key => Game is null ? "file_" + File.GetHashCode().ToString("X8") + "_" + Path.GetFileName(File) : "game_" + Game.Name + Game.Ext;
		}

		private sealed class SessionInfo
		{
			public string Autosave { get; set; }
			public string Original { get; set; }
			public DateTime Time { get; set; }
		}

		private sealed class SilEdges
		{
			public int Version;
			public System.Numerics.Vector3[] A, B, N1, N2; public bool[] Border;
		}

		public sealed class ScriptRun
		{
			public bool Ok { get; set; }
			public string Output { get; set; }
			public string Result { get; set; }
			public string Error { get; set; }
			public double Ms { get; set; }
			public int Objects { get; set; }
		}

		/// <summary>The globals a console snippet sees — deliberately ergonomic and small: a Blender-ish
		/// `scene` / `sel` / `print` surface, with the tool ops reachable through
		/// `Call("name", new { ... })` for everything this list does not wrap.</summary>
		public sealed partial class ScriptGlobals
		{
			private readonly EditorApp editor;
			internal readonly StringBuilder Out = new StringBuilder();
			internal bool Touched = true;
			public ScriptGlobals(EditorApp app) { editor = app; }
			public EditorApp app => editor;
			public Scene scene => editor.Scene;
			/// <summary>
			/// Built fresh on every access: selected ids are mapped to objects and ids no longer in
			/// the scene are dropped, so changing the returned list does not change the selection.
			/// </summary>
			public List<SceneObject> sel => editor.Selected.Select(editor.Scene.Find).Where(o => o is not null).ToList();
			public SceneObject active => editor.Current;
			public Vector3 cursor
			{
				get => editor.Cursor3D;
				set => editor.Cursor3D = value;
			}
			public void print(params object[] values)
			{
				// Null prints as "null", strings as they are, and other values through
				// FormatValue; each call writes one space-separated line.
				Out.AppendLine(string.Join(" ", values.Select(v => v is null ? "null" : v as string ?? EditorApp.FormatValue(v))));
			}
			public SceneObject Find(string name)
			{
				// An exact name match wins; otherwise the first case-insensitive match is used, or
				// null if there is none.
				return editor.Scene.Objects.FirstOrDefault(o => o.Name == name)
					?? editor.Scene.Objects.FirstOrDefault(o => string.Equals(o.Name, name, StringComparison.OrdinalIgnoreCase));
			}
			public SceneObject Find(int id) => editor.Scene.Find(id);
			public List<SceneObject> FindAll(string contains)
			{
				return editor.Scene.Objects.Where(o => o.Name.Contains(contains, StringComparison.OrdinalIgnoreCase)).ToList();
			}
			public List<SceneObject> Objects => editor.Scene.Objects.ToList();
			public SceneObject Create(string kind, Vector3 at = default, string name = null)
			{
				// The kind is matched case-insensitively after removing underscores. A failed
				// match yields the enum default, and so does the zero member, which is why both
				// throw and the message skips the first name.
				CreateKind c = Enum.GetValues<CreateKind>().FirstOrDefault(x => string.Equals(x.ToString(), kind.Replace("_", ""), StringComparison.OrdinalIgnoreCase));
				if (c == default)
					throw new ArgumentException("Unknown kind: " + kind + " (" + string.Join(", ", Enum.GetNames<CreateKind>().Skip(1)) + ")");
				SceneObject o = editor.Prim(c, at);
				if (name is not null)
					o.Name = editor.Scene.Objects.Any(x => !ReferenceEquals(x, o) && x.Name == name) ? o.Name : name;
				return o;
			}
			public SceneObject Add(string name, PolyMesh mesh, Vector3 at = default, GtaObjectType type = default)
			{
				SceneObject o = editor.Scene.Add(name, mesh, at, type);
				// Scene.Add may return a different name; the requested name is applied when no
				// other object holds it.
				if (o.Name != name && !editor.Scene.Objects.Any(x => !ReferenceEquals(x, o) && x.Name == name))
					o.Name = name;
				return o;
			}
			public void Delete(SceneObject o)
			{
				if (o is null) return;
				// The object and all its descendants are removed from both the scene and the
				// selection.
				HashSet<int> ids = editor.Scene.Descendants(o).Select(d => d.Id).Append(o.Id).ToHashSet();
				editor.Scene.RemoveObjects(x => ids.Contains(x.Id));
				editor.Selected.RemoveWhere(ids.Contains);
			}
			public void Select(params SceneObject[] objs)
			{
				// Calling with no arguments clears the selection.
				if (objs.Length == 0) { editor.SelectNone(); return; }
				editor.SelectOnly(objs);
			}
			public void SelectNone() { editor.SelectNone(); }
			/// <summary>
			/// The level name is parsed case-insensitively; an unknown name makes Enum.Parse throw.
			/// </summary>
			public void Level(string level) { editor.SetLevel(Enum.Parse<WelreTo.Core.Mesh.SubObject>(level, true)); }
			public PolySelection Sub(SceneObject o) => editor.SubSel(o);
			public List<SceneObject> Import(string path, Vector3? at = null) => editor.ImportFile(path, at, null, null);
			public void Open(string path) { editor.OpenFile(path); }
			public void SaveAs(string path)
			{
				// CurrentFile is set first so that Save(false) writes to the given path.
				editor.CurrentFile = path;
				editor.Save(false);
			}
			public GtaMaterial Material(string name)
			{
				return editor.Scene.Materials.FirstOrDefault(m => string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase));
			}
			public GtaMaterial NewMaterial(string name, string diffuseTexture = null, string shader = "normal_spec")
			{
				GtaMaterial m = editor.Scene.AddMaterial(name, new Vector3(0.8f));
				m.Shader = shader;
				if (diffuseTexture is not null) m.DiffuseTexture = diffuseTexture;
				return m;
			}
			public void SetMaterial(SceneObject o, GtaMaterial m, IEnumerable<int> faces = null)
			{
				// A null faces argument means every face; Touch runs after the material ids
				// change.
				MeshOps.SetMaterial(o.Mesh, faces ?? Enumerable.Range(0, o.Mesh.Faces.Count), m.Id);
				o.Touch();
			}
			public SceneObject AddLight(string kind = "point", Vector3? at = null)
			{
				// The light is created at Cursor3D, so the cursor is moved temporarily and
				// restored afterwards. The new light is read back from editor.Current.
				Vector3 keep = editor.Cursor3D;
				if (at.HasValue) editor.Cursor3D = at.Value;
				editor.AddLight(Enum.Parse<GtaLightKind>(kind, true));
				SceneObject o = editor.Current;
				if (at.HasValue && o is not null) o.Position = at.Value;
				editor.Cursor3D = keep;
				return o;
			}
			public void Frame() { editor.FrameSelection(null); }
			public void FrameAll() { editor.FrameAll(null); }
			public void Status(string text) { editor.SetStatus(text); }
			/// <summary>Invoke a tool op by command name: `Call("array", new { count = 5 })`.
			/// args may be an anonymous object or an existing System.Text.Json JsonObject tree.</summary>
			public object Call(string method, object args = null)
			{
				// Any args value is serialised to JSON and parsed back, so anonymous objects and
				// JsonObject trees arrive in the same form. JSON that is not an object becomes
				// null through the as cast.
				var o = args is null ? new System.Text.Json.Nodes.JsonObject() :
					System.Text.Json.Nodes.JsonNode.Parse(System.Text.Json.JsonSerializer.Serialize(args)) as System.Text.Json.Nodes.JsonObject;
				return editor.Api.CallLocal(method, o);
			}
		}
	}
}
