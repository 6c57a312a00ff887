/*
 * Runs a first-person walk through the map viewport. StartPlay places the player at the surface
 * under the viewport centre. Each frame PlayFrame turns keys and mouse into a wished velocity, and
 * PlayPhysics moves the player with ray casts against candidates gathered by PlayColliders.
 * Collision shapes are triangle lists built on background tasks by MakeShape and cached per
 * archetype hash or per scene mesh. While shapes are still loading, the candidate list is rebuilt
 * more often and early falling is held back. PlayOverlay draws the key hint and a crosshair.
 */
using System.Diagnostics;
using System.Numerics;
using ImGuiNET;
using WelreTo.Core.Gta;
using WelreTo.Core.Gta.Map;
using WelreTo.Core.Gta.WaterLook;
using WelreTo.Core.Mesh;
using WelreTo.Core.Scenes;

namespace WelreTo.Editor;

/// <summary>
/// Play mode: walks around the map with collisions against water and the models loaded nearby.
/// Decals, glass and foliage are not solid.</summary>
public sealed partial class EditorApp
{
	/// <summary>Starts the play mode from the map viewport, at the point under the viewport centre.</summary>
	public void StartPlay()
	{
		// Does nothing outside map mode or when already playing, so a second call keeps the
		// running state.
		if (!MapMode || PlayOn) return;
		var vp = Viewports[ActiveViewport];
		var cam = vp.Camera;
		var point = cam.Target;
		// The surface hit by the GPU pick at the viewport centre wins; without a hit the camera
		// target is used.
		if (GpuPickMap(vp, new Vector2(vp.X + vp.W / 2f, vp.Y + vp.H / 2f), null) is { } hit)
			point = hit.Point;
		playStart = point;
		// Keeps the names of up to five calling methods, joined by " < ".
		playStartedBy = string.Join(" < ", new StackTrace().GetFrames().Skip(1).Take(5)
			.Select(f => f.GetMethod()?.Name));
		// A point at float.MaxValue is never within 3 units of the player, so the first
		// PlayColliders call rebuilds the candidates.
		playCandAt = new Vector3(float.MaxValue);
		playStartTime = ImGui.GetTime();
		// Lifted 5 cm so the landing ray, which starts above the feet, begins above the picked
		// surface.
		playPos = point + new Vector3(0, 0, 0.05f);
		playVel = Vector3.Zero;
		playGrounded = playSwimming = false;
		var fwd = cam.Forward;
		// Heading in the XY plane: a forward of (1,0,z) gives 0 and (0,1,z) gives π/2.
		playYaw = MathF.Atan2(fwd.Y, fwd.X);
		playPitch = 0f;
		PlayOn = true;
		SculptMode = false;
		paintMode = false;
		nav = NavMode.None;
		cam.Ortho = false;
		cam.Kind = ViewKind.Perspective;
		SetStatus("Play: ZQSD / WASD walk, Shift run, Ctrl slow, Space jump, right button look around, Esc leaves.");
	}

	/// <summary>
	/// Puts the orbit target 6 units ahead of the current eye, so the editor camera keeps the view
	/// the player had.
	/// </summary>
	public void StopPlay()
	{
		if (!PlayOn) return;
		PlayOn = false;
		var cam = Viewports[ActiveViewport].Camera;
		cam.Distance = 6f;
		cam.Target = cam.Eye + cam.Forward * 6f;
		SetStatus("Play stopped.");
	}

	/// <summary>
	/// Returns true when play handled this frame; leaving map mode turns play off without a status
	/// message.
	/// </summary>
	bool PlayFrame(float dt)
	{
		if (!PlayOn)
			return false;
		if (!MapMode)
		{
			PlayOn = false;
			return false;
		}
		var io = ImGui.GetIO();
		// Keys count as up while a text field wants input.
		bool K(ImGuiKey key) => !io.WantTextInput && ImGui.IsKeyDown(key);
		// Caps the step at 50 ms, so a stalled frame cannot move the player far enough to pass
		// through geometry.
		dt = Math.Clamp(dt, 0f, 0.05f);
		if (ImGui.IsKeyPressed(ImGuiKey.Escape))
		{
			StopPlay();
			return true;
		}
		if (Input.Down(System.Windows.Forms.MouseButtons.Right))
		{
			var d = Input.MouseDelta;
			// The mouse turns 0.0035 rad per pixel; pitch is held within ±1.4 rad, so the view
			// never points straight up or down.
			playYaw -= d.X * 0.0035f;
			playPitch = Math.Clamp(playPitch - d.Y * 0.0035f, -1.4f, 1.4f);
		}
		var fwd = new Vector3(MathF.Cos(playYaw), MathF.Sin(playYaw), 0);
		// Right is forward turned -90° about Z: yaw 0 gives forward (1,0,0) and right (0,-1,0).
		var right = new Vector3(MathF.Sin(playYaw), -MathF.Cos(playYaw), 0);
		var wish = Vector3.Zero;
		// Z and Q sit beside W and A so both ZQSD and WASD layouts work.
		if (K(ImGuiKey.W) || K(ImGuiKey.UpArrow) || K(ImGuiKey.Z))
			wish += fwd;
		if (K(ImGuiKey.S) || K(ImGuiKey.DownArrow))
			wish -= fwd;
		if (K(ImGuiKey.D) || K(ImGuiKey.RightArrow))
			wish += right;
		if (K(ImGuiKey.A) || K(ImGuiKey.Q) || K(ImGuiKey.LeftArrow))
			wish -= right;
		// When set, the test value replaces all keyboard input.
		if (playTestWish is {} tw)   // test autopilot: forward / right amounts
			wish = fwd * tw.X + right * tw.Y;
		// Swimming speed wins over everything; otherwise Shift or the test flag sprints, Ctrl
		// walks, and the default is run.
		float speed = playSwimming ? PlaySwim : io.KeyShift || playTestSprint ? PlaySprint : io.KeyCtrl ? PlayWalk : PlayRun;
		// Normalised so two keys held together do not exceed the chosen speed.
		var wishVel = wish.LengthSquared() > 1e-6f ? Vector3.Normalize(wish) * speed : Vector3.Zero;
		float accel = playGrounded || playSwimming ? 14f : CarSpotHeight;  // quick on the ground and in water, little control in the air
		// A frame-rate independent blend toward the wished velocity: with accel 14 and dt 1/60 it
		// closes about 21% of the gap each frame. Vertical velocity is kept as is.
		var hv = Vector3.Lerp(new Vector3(playVel.X, playVel.Y, 0), wishVel, 1f - MathF.Exp(-accel * dt));
		playVel = new Vector3(hv.X, hv.Y, playVel.Z);
		// A jump needs ground contact out of water; the test jump flag is used up here.
		if ((K(ImGuiKey.Space) || playTestJump) && playGrounded && !playSwimming)
		{
			playVel.Z = PlayJump;
			playGrounded = false;
			playTestJump = false;
		}
		PlayPhysics(dt);
		var cam = Viewports[ActiveViewport].Camera;
		// The camera angles come from the negated look direction, then the target is put 0.5 ahead
		// of the eye along cam.Forward.
		var lookDir = new Vector3(MathF.Cos(playPitch) * MathF.Cos(playYaw), MathF.Cos(playPitch) * MathF.Sin(playYaw), MathF.Sin(playPitch));
		// In water the feet float PlaySwimDepth below the surface, so the eye ends 0.15 above the
		// water line.
		var eye = playPos + new Vector3(0, 0, playSwimming ? PlaySwimDepth + 0.15f : PlayEye);
		cam.Yaw = MathF.Atan2(-lookDir.Y, -lookDir.X);
		cam.Pitch = MathF.Asin(-lookDir.Z);
		cam.Distance = 0.5f;
		cam.Target = eye + cam.Forward * 0.5f;
		return true;
	}

	/// <summary>
	/// Runs in this order: water check, gravity, horizontal sub-steps with wall sliding and ground
	/// snapping, then one vertical move with landing or head bump, then the fall-back check.
	/// </summary>
	void PlayPhysics(float dt)
	{
		float? waterTop = gameWaterData?.HeightAt(playPos.X, playPos.Y);
		// Swimming starts once the feet are deeper than PlaySwimDepth minus 0.05 under the water
		// top.
		playSwimming = waterTop is { } t && playPos.Z < t - PlaySwimDepth + 0.05f;
		if (playSwimming)
		{
			playVel.Z = 0f;
			// Eases the feet toward PlaySwimDepth under the surface, closing 4·dt of the gap each
			// frame, never more than the whole gap.
			playPos.Z += (waterTop!.Value - PlaySwimDepth - playPos.Z) * MathF.Min(1f, 4f * dt);
		}
		else if (!playGrounded)
			playVel.Z -= PlayGravity * dt;
		var mv = new Vector3(playVel.X, playVel.Y, 0) * dt;
		// Sub-steps of at most 0.12 units: a move of 0.3 gives 3 steps of 0.1.
		int steps = Math.Max(1, (int)MathF.Ceiling(mv.Length() / 0.12f));
		var step = mv / steps;
		// The reach grows with the move, so the candidates cover the whole path.
		var cand = PlayColliders(playPos, 6f + mv.Length());
		// For the first 6 s, while shapes are missing and the player is in the air, the player is
		// frozen and the candidates are polled again. This avoids falling through ground that has
		// not loaded yet.
		if (playCandMissing > 0 && !playGrounded && !playSwimming &&
			ImGui.GetTime() - playStartTime < 6.0) { playVel = Vector3.Zero; PlayColliders(playPos + new Vector3(0,0,0.001f), 6f); return; }
		for (int s = 0; s < steps; s++)
		{
			var dir = step.LengthSquared() > 1e-10f ? Vector3.Normalize(step) : Vector3.Zero;
			if (dir == Vector3.Zero) break;
			float flyT = step.Length();
			Vector3? n = null;
			// Rays at three heights above the feet; the first hit gives the wall normal. The
			// length includes PlayRadius, so the body stops a radius short of the wall.
			foreach (float h in (float[])[0.5f, 1.0f, 1.6f])
			{
				var a = playPos + new Vector3(0, 0, h);
				if (PlayRay(cand, a, dir, flyT + PlayRadius, out _, out var nn)) { n = nn; break; }
			}
			if (n is {} wn)   // wall hit: slide along it unless the slide is blocked too
			{
				// Only the horizontal part of the normal counts; a flat floor normal has none, so
				// there is no slide, but the velocity is still halved.
				var hn = new Vector3(wn.X, wn.Y, 0);
				if (hn.LengthSquared() > 1e-6f)
				{
					hn = Vector3.Normalize(hn);
					// Removes the part of the step going into the wall: step (1,1,0) against
					// normal (-1,0,0) leaves slide (0,1,0).
					var slide = step - hn * Vector3.Dot(step, hn);
					var slideDir = slide.LengthSquared() > 1e-10f ? Vector3.Normalize(slide) : Vector3.Zero;
					bool wedged = slideDir == Vector3.Zero;
					if (!wedged) foreach (float h in (float[])[0.5f, 1.0f, 1.6f])
						if (PlayRay(cand, playPos + new Vector3(0, 0, h), slideDir, slide.Length() + PlayRadius, out _, out _)) { wedged = true; break; }
					if (!wedged) playPos += slide;
				}
				// Halves the horizontal speed on every wall hit, whether the player slid or was
				// wedged.
				playVel.X *= 0.5f;
				playVel.Y *= 0.5f;
			}
			else
				playPos += step;
			if (playGrounded && !playSwimming)
			{
				// The ray runs from 0.5 above the feet to 0.6 below them, so the player follows
				// steps up to 0.5 and drops down to 0.6 while staying grounded.
				var feet = playPos + new Vector3(0, 0, 0.5f);
				if (PlayRay(cand, feet, -Vector3.UnitZ, 1.1f, out float gt, out _))
					playPos.Z = feet.Z - gt;
				else playGrounded = false;   // walked off a ledge: falling
			}
		}
		if (!playGrounded && !playSwimming)
		{
			// Vertical motion is applied once per frame, after all horizontal sub-steps.
			float dz = playVel.Z * dt;
			if (dz < 0)
			{
				var feet = playPos + new Vector3(0, 0, 0.5f);
				// The length 0.5 - dz reaches from 0.5 above the feet to where the feet would land
				// this frame; a hit places the feet on that surface.
				if (PlayRay(cand, feet, -Vector3.UnitZ, 0.5f - dz, out float gt, out _))
				{
					playPos.Z = feet.Z - gt;
					playVel.Z = 0;
					playGrounded = true;
				}
				else playPos.Z += dz;
			}
			else
			{
				// A ceiling hit above the 1.72 head height stops the upward motion without moving
				// the player.
				var head = playPos + new Vector3(0, 0, 1.72f);
				if (PlayRay(cand, head, Vector3.UnitZ, dz, out _, out _))
					playVel.Z = 0;
				else playPos.Z += dz;
			}
			// Falling more than PlayFallBack below the start puts the player back 1 unit above the
			// start.
			if (playStart.Z - playPos.Z > PlayFallBack)
			{
				playPos = playStart + new Vector3(0, 0, 1f);
				playVel = Vector3.Zero;
				SetStatus("Play: fell through the map, back to the start.");
			}
		}
		else if (playSwimming) playGrounded = false;
	}
	/// <summary>Materials the player walks through: decals, glass, foliage, grass and water.</summary>
	static bool WalkThrough(GtaMaterial? m)
	{
		// A face without a material stays solid.
		if (m is null) return false;
		string sh = m.Shader ?? "";
		return sh.Contains("decal", StringComparison.OrdinalIgnoreCase) ||
			sh.Contains("glass", StringComparison.OrdinalIgnoreCase) ||
			sh.StartsWith("trees", StringComparison.OrdinalIgnoreCase) ||
			sh.Contains("grass", StringComparison.OrdinalIgnoreCase) ||
			sh.Contains("water", StringComparison.OrdinalIgnoreCase) ||
			sh.Contains("cutout", StringComparison.OrdinalIgnoreCase) && sh.Contains("tree", StringComparison.OrdinalIgnoreCase);
	}

	/// <summary>
	/// Flattens the solid faces into vertex triples, fan-splitting polygons: a quad a,b,c,d gives
	/// a,b,c and a,c,d.
	/// </summary>
	static PlayShape MakeShape(PolyMesh m, Func<int, GtaMaterial?> mat)
	{
		var tris = new List<Vector3>(m.Faces.Count * 3);
		foreach (var f in m.Faces)
		{
			if (WalkThrough(mat(f.MatId)))   // not solid
				continue;
			var v = f.V;
			for (int k = 1; k + 1 < v.Length; k++) { tris.Add(m.Verts[v[0]]); tris.Add(m.Verts[v[k]]); tris.Add(m.Verts[v[k + 1]]); }
		}
		var sh = new PlayShape { Tris = tris.ToArray() };
		// Callers skip shapes with no triangles, so the zero bounds are never used for ray tests.
		if (sh.Tris.Length == 0) { sh.Min = sh.Max = Vector3.Zero; return sh; }
		sh.Min = new Vector3(float.MaxValue);
		sh.Max = new Vector3(float.MinValue);
		foreach (var p in sh.Tris) { sh.Min = Vector3.Min(sh.Min, p); sh.Max = Vector3.Max(sh.Max, p); }
		// Chunks of 256 triangles, which is 768 entries: 1000 triangles give (1000+255)/256 = 4
		// chunks.
		int nc = (sh.Tris.Length / 3 + 255) / 256;
		sh.ChunkMin = new Vector3[nc];
		sh.ChunkMax = new Vector3[nc];
		for (int c = 0; c < nc; c++)
		{
			var lo = new Vector3(float.MaxValue);
			var hi = new Vector3(float.MinValue);
			for (int t = c * 768; t < Math.Min(sh.Tris.Length, (c + 1) * 768); t++)
			{
				lo = Vector3.Min(lo, sh.Tris[t]);
				hi = Vector3.Max(hi, sh.Tris[t]);
			}
			// Padded by 0.01 so that a flat chunk still has volume for the box test.
			sh.ChunkMin[c] = lo - new Vector3(0.01f);
			sh.ChunkMax[c] = hi + new Vector3(0.01f);
		}
		return sh;
	}

	/// <summary>Collision shape of a map archetype, built in the background; null while it is not ready.</summary>
	PlayShape? ShapeOfArch(uint hash, ArchSlot s)
	{
		if (playShapes.TryGetValue(hash, out var sh))
			return sh;
		if (playShapeTasks.TryGetValue(hash, out var task))
		{
			if (!task.IsCompleted) return null;
			playShapeTasks.Remove(hash);
			sh = task.IsCompletedSuccessfully ? task.Result : null;
			return playShapes[hash] = sh;
		}
		if (playShapeTasks.Count >= 3) return null;
		if (s.Mesh is { } me && s.State == GpuReq.Ready)
		{
			var thr = new Dictionary<int, bool>();   // materials looked up here, not inside the task
			foreach (var f in me.Faces)
				if (!thr.ContainsKey(f.MatId)) thr[f.MatId] = WalkThrough(Scene.Material(f.MatId));
			// Each material id maps to WalkThroughMarker when it was found walk-through, and to
			// null, which is solid, otherwise.
			playShapeTasks[hash] = Task.Run(() => MakeShape(me, id => thr.TryGetValue(id, out var w) && w ? WalkThroughMarker : null));
			return null;
		}
		uint asset = game?.AssetOf(hash) ?? hash;
		playShapeTasks[hash] = Task.Run(() =>
		{
			var ld = FromCache(hash) ?? (asset != hash ? FromCache(asset) : null);  // falls back to the asset of the hash
			var mesh = ld?.Mesh;
			if (mesh == null) return null;
			var mats = ld!.R.Materials;
			return MakeShape(mesh, id => id >= 0 && id < mats.Count ? mats[id] : null);
		});
		return null;
	}

	/// <summary>Collision candidates around a point; the list is reused while the point stays close and nothing is still loading.</summary>
	List<(PlayShape s, Matrix4x4 w, Matrix4x4 inv)> PlayColliders(Vector3 p, float reach)
	{
		double now = ImGui.GetTime();
		if (Vector3.Distance(p, playCandAt) < 3f && (playCandMissing == 0 || now - playCandTime < 0.25))
			return playCand;
		playCandAt = p; playCandTime = now; playCandMissing = 0;
		// At least 6, plus a margin of 3 that covers the 3-unit reuse radius.
		reach = MathF.Max(reach, 6f) + 3f;
		playCand.Clear();
		playLoadsThisFrame = 0;
		// The shape caches are cleared every 60 s and rebuilt on demand.
		if (ImGui.GetTime() - playStepTime > 60)  // free the cached shapes from time to time
		{
			playShapes.Clear();
			playSceneShapes.Clear();
			playStepTime = ImGui.GetTime();
		}
		if (worldEnts is { } we)
			foreach (int o in worldSel)
			{
				ref var e = ref we.E[o];
				// Skips interiors, entities at level 2 or more, entities of open maps (the live
				// scene loop below covers those) and archetypes without a slot.
				if (e.Mlo || e.Level >= 2 || worldOpenMaps.Contains(e.Ymap) || !archSlots.TryGetValue(e.Arch, out var slot))
					continue;
				// A rough radius: half the slot diagonal times the larger scale, never below
				// PlayFallBack.
				float r = MathF.Max(PlayFallBack, (slot.Max - slot.Min).Length() * 0.5f *
					MathF.Max(e.ScaleXY, e.ScaleZ));
				var wc = e.Pos + Vector3.Transform((slot.Min + slot.Max) * 0.5f * new Vector3(e.ScaleXY, e.ScaleXY, e.ScaleZ), e.Rot);
				if (MathF.Abs(wc.X - p.X) > reach + r || MathF.Abs(wc.Y - p.Y) > reach + r)
					continue;
				var sh = ShapeOfArch(e.Arch, slot);
				if (sh == null)
				{
					// A null result with no cached entry means still loading; a cached null is a
					// failed build and is not counted.
					if (!playShapes.ContainsKey(e.Arch)) playCandMissing++;   // still loading
					continue;
				}
				if (sh.Tris.Length == 0) continue;
				if (!Matrix4x4.Invert(e.World, out var inv)) continue;
				var pl = Vector3.Transform(p, inv);
				// The reach is converted to local units by the smallest scale: at scale 0.5, a
				// reach of 9 becomes 18.
				float rr = reach / MathF.Max(0.01f, MathF.Min(e.ScaleXY, e.ScaleZ));
				if (pl.X < sh.Min.X - rr || pl.Y < sh.Min.Y - rr || pl.Z < sh.Min.Z - rr ||
					pl.X > sh.Max.X + rr || pl.Y > sh.Max.Y + rr || pl.Z > sh.Max.Z + rr)
					continue;
				playCand.Add((sh, e.World, inv));
			}
		// scene objects of the live map
		foreach (var so in MapLive())
		{
			if (so.Hidden || so.Mesh == null || so.Mesh.Faces.Count == 0 || so.Mesh == GpuOnlyStub)
				continue;
			var (lo, hi) = so.FastWorldBounds();
			if (p.X < lo.X - reach || p.Y < lo.Y - reach || p.Z < lo.Z - reach ||
				p.X > hi.X + reach || p.Y > hi.Y + reach || p.Z > hi.Z + reach)
				continue;
			if (!playSceneShapes.TryGetValue(so.Mesh, out var sh))  // shapes are built lazily in the background
			{
				if (!playSceneTasks.TryGetValue(so.Mesh, out var task))
				{
					// At most 4 scene builds run at once; any extra mesh counts as missing and is
					// tried again later.
					if (playSceneTasks.Count >= 4) { playCandMissing++; continue; }
					var mesh = so.Mesh;
					var thr = new Dictionary<int, bool>();  // materials looked up here, not inside the task
					foreach (var f in mesh.Faces)
						if (!thr.ContainsKey(f.MatId)) thr[f.MatId] = WalkThrough(Scene.Material(f.MatId));
					playSceneTasks[mesh] = Task.Run(() => MakeShape(mesh, id => thr.TryGetValue(id, out var w) && w ? WalkThroughMarker : null));
					playCandMissing++;   // in the process – try again next frame
					continue;
				}
				if (!task.IsCompleted) { playCandMissing++; continue; }
				playSceneTasks.Remove(so.Mesh);
				// a failed build is cached as empty so it is not retried
				playSceneShapes[so.Mesh] = sh = task.IsCompletedSuccessfully ? task.Result : new PlayShape { Tris = [] };
			}
			if (sh.Tris.Length == 0) continue;
			var w = so.World;
			if (!Matrix4x4.Invert(w, out var inv)) continue;
			var loc = Vector3.Transform(p, inv);
			if (loc.X < sh.Min.X - reach || loc.Y < sh.Min.Y - reach || loc.Z < sh.Min.Z - reach ||
				loc.X > sh.Max.X + reach || loc.Y > sh.Max.Y + reach || loc.Z > sh.Max.Z + reach)
				continue;
			playCand.Add((sh, w, inv));
		}
		return playCand;
	}

	/// <summary>The closest hit (distance along the ray, normal of the surface) of all candidates.</summary>
	static bool PlayRay(List<(PlayShape s, Matrix4x4 w, Matrix4x4 inv)> cand, Vector3 o, Vector3 d, float maxT, out float bestT, out Vector3 n)
	{
		bestT = maxT;
		n = Vector3.UnitZ;
		bool hit = false;
		float tb = 0f, tc = 0f;
		foreach (var (sh, w, inv) in cand)
		{
			var lo = Vector3.Transform(o, inv);
			var ld = Vector3.TransformNormal(d, inv);
			if (ld.Length() < 1e-8f) continue;
			var ray = new Ray(lo, ld);
			if (!Picking.RayBox(ref ray, sh.Min - new Vector3(0.05f), sh.Max + new Vector3(0.05f), out tb)
				|| tb > bestT) continue;
			for (int c = 0; c < sh.ChunkMin.Length; c++)  // chunks: inexpensive rejection for the big/merged models
			{
				if (!Picking.RayBox(ref ray, sh.ChunkMin[c], sh.ChunkMax[c], out tc) || tc > bestT) continue;
				int until = Math.Min(sh.Tris.Length, (c + 1) * 768);
				for (int t = c * 768; t < until; t += 3)
				{
					float ht = Picking.RayTriangle(ref ray, sh.Tris[t], sh.Tris[t + 1], sh.Tris[t + 2]);
					// Hits at or behind the origin are ignored.
					if (ht <= 0 || ht >= bestT) continue;
					bestT = ht;
					hit = true;
					var pn = Vector3.TransformNormal(Vector3.Cross(sh.Tris[t + 1] - sh.Tris[t], sh.Tris[t + 2] - sh.Tris[t]), w);
					n = pn.LengthSquared() > 1e-12f ? Vector3.Normalize(pn) : Vector3.UnitZ;
					if (Vector3.Dot(n, d) > 0f) n = -n;   // normal faces against the ray
				}
			}
		}
		return hit;
	}

	/// <summary>
	/// Draws the hint centred 24 px above the viewport bottom, and a 12 px crosshair at the centre,
	/// which is where the camera looks.
	/// </summary>
	void PlayOverlay(ImDrawListPtr dl, Viewport vp)
	{
		if (!PlayOn) return;
		const string hint = "PLAY  ·  ZQSD / WASD walk, Shift run, Ctrl slow, Space jump, right button look, Esc leaves";
		string text = hint + (playSwimming ? "  ·  swimming" : "");
		var ts = ImGui.CalcTextSize(text);
		var pos = new Vector2(vp.X + (vp.W - ts.X) / 2, vp.Y + vp.H - ts.Y - 24);
		// Colours are ImGui packed 0xAABBGGRR: a translucent dark box behind white text.
		dl.AddRectFilled(pos - new Vector2(10, 6), pos + ts + new Vector2(10, 6), 0xB0101010, 6f);
		dl.AddText(pos, 0xFFFFFFFF, text);
		var mid = new Vector2(vp.X + vp.W / 2f, vp.Y + vp.H / 2f);
		dl.AddLine(mid - new Vector2(6, 0), mid + new Vector2(6, 0), 0xC0FFFFFF, 1.5f);
		dl.AddLine(mid - new Vector2(0, 6), mid + new Vector2(0, 6), 0xC0FFFFFF, 1.5f);
	}
}
