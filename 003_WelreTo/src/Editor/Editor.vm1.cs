using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;
using ImGuiNET;
using WelreTo.Core;
using WelreTo.Core.Addons;
using WelreTo.Core.Gta.Game;
using WelreTo.Core.Gta.Map;
using WelreTo.Core.Scenes;
using WelreTo.UI;

namespace WelreTo.Editor
{
    public sealed partial class EditorApp : IDisposable, IAddonHost
    {
        private void MapDraw(bool alphaPass)
        {
			if (!alphaPass)
				MapDrawCalls = 0; // a frame's cost

            // Instanced rendering: per template the world matrix of every visible copy goes up once,
            // and the single objects below are drawn one by one.
            foreach (var g in instGroups.Values)
            {
                if (g.Count == 0)
                    continue;
                renderer.SetClip(g.Template.Id < 0 ? hiddenClip : null);
                if (g.Count == 1 && g.Ents[0] < 0) // delta template: its single copy comes with the world transform
                {
                    renderer.DrawObject(Scene, g.Template, alphaPass, Vector4.Zero, BackfaceCull);
                    MapDrawCalls++;
                }
                else
                {
                    renderer.DrawInstanced(Scene, g.Template, g.Worlds, g.Count, alphaPass, BackfaceCull, false);
                    if (!alphaPass)
                        MapDrawCalls++; // the instanced template counts as one call
                }
            }
            foreach (var single in mapSingles)
            {
                renderer.SetClip(single.Id < 0 ? hiddenClip : null);
                Vector4 tint = single.Frozen ? new Vector4(0.55f, 0.55f, PlayStepDown, PlayStepDown) : Vector4.Zero;
                renderer.DrawObject(Scene, single, alphaPass, alphaPass ? Vector4.Zero : tint, BackfaceCull);
                MapDrawCalls++;
            }
            renderer.SetClip(null);
        }
        // The boxes of the hidden HD instances whose level is shown, nearest first, for the shader clip cap.
        private void UpdateHiddenClip(Vector3 eye)
        {
            hiddenClip.Clear();
            foreach (var o in MapLive())
                if (o.Hidden && o.Id >= 0 && entOf.TryGetValue(o.Id, out var e) && e.Item2.IsHd && MapLevelOn[e.Item2.LodLevel])
                {
                    var (bmn, bmx) = o.FastWorldBounds(); // cheap occluder box for the per-pixel clip cap
                    hiddenClip.Add((bmn - new Vector3(0.05f, 0.05f, CarSpotHeight), bmx + new Vector3(0.05f, 0.05f, 0.5f)));
                    if (hiddenClip.Count >= 16)
                        break;
                }
            hiddenClip.Sort((a, b) => Vector3.DistanceSquared((a.Item1 + a.Item2) * 0.5f, eye).CompareTo(Vector3.DistanceSquared((b.Item1 + b.Item2) * 0.5f, eye)));
        }
		#region Stream folder (CodeWalker's world folder)
		private string StreamName(uint h)
		{
			if (stream == null || !stream.Names.TryGetValue(h, out string n))
				return game?.FindModel(h)?.Name;
			return n;
		}
		// A FiveM map RESOURCE is what the user points at (it has fxmanifest.lua); the stream folder inside it is what gets read/written.
		private string StreamResourceDir()
		{
			string f = stream.Folder.TrimEnd('\\', '/');
			// A path ending in "stream" (any case) is taken as a resource's stream folder and its
			// parent is returned; any other path is itself the resource folder.
			return string.Equals(Path.GetFileName(f), "stream", StringComparison.OrdinalIgnoreCase) ? Path.GetDirectoryName(f) : f;
		}
		private void OpenStreamFolderDialog()
		{
			string dir = PickFolder("Map folder: a FiveM map resource or its stream folder (.ymap, .ytyp, .ydr...)");
			Input.ReleaseAllKeys();
			if (dir != null)
				OpenStreamFolder(dir);
		}
		/// <summary>Opens a folder of map content: every .ymap loads where it stands, the folder's models replace the global
		/// ones of the same hash, and the MLOs whose interior the folder holds open at once. The path may point at a FiveM
		/// resource or at its "stream" folder.</summary>
		public void OpenStreamFolder(string dir)
		{
			if (!Directory.Exists(dir))
			{
				SetStatus("Folder not found: " + dir);
				return;
			}
			// Only steps down into "stream" when the picked folder is not already one, so choosing
			// the stream folder directly does not look for stream\stream.
			if (Directory.Exists(Path.Combine(dir, "stream")) && !string.Equals(Path.GetFileName(dir.TrimEnd('\\', '/')), "stream", StringComparison.OrdinalIgnoreCase))
				dir = Path.Combine(dir, "stream"); // the resource folder was picked: its .ymap/.ytyp live in its stream folder
			if (!MapMode)
				SetMapMode(true);
			StreamFolder sf;
			try
			{
				// Reading happens before the old folder is closed, so a folder that fails to read
				// leaves the current one open and untouched.
				sf = StreamFolder.Read(dir);
			}
			catch (Exception ex)
			{
				SetStatus("Could not read the folder: " + ex.Message);
				return;
			}
			if (stream != null)
				CloseStreamFolder();
			stream = sf;
			// Removing the global archetype slot and its "map:XXXXXXXX" key (hash in 8 upper-case
			// hex digits) makes the folder's model load in its place on the next lookup.
			foreach (uint h in sf.Models.Keys.Concat(sf.DictionaryOf.Keys)) // the folder's own archetypes replace any global ones of the same hash
				if (archSlots.Remove(h))
					mapSlotOf.Remove("map:" + h.ToString("X8"));
			foreach (string f in sf.Ymaps)
				OpenYmapFile(f);
			// An MLO placed by a .ymap of the folder whose interior the folder holds opens at once,
			// instead of waiting for the camera to come near.
			foreach (var kv in entOf.ToList())
			{
				if (kv.Value.Item2.IsMlo && sf.Interiors.ContainsKey(kv.Value.Item2.ArchetypeHash) && sf.Contains(kv.Value.Item1.FilePath))
				{
					var host = Scene.Find(kv.Key);
					if (host != null && EditInterior(host))
						if (interiors.Values.FirstOrDefault(i => i.InstanceId == kv.Key) is { } oi)
							oi.Auto = false;
				}
			}
			// The folder's docs and the interiors loaded from files start closed in the list.
			var ours = mapDocs.Values.Where(d => sf.Contains(d.FilePath)).ToList();
			foreach (var d in ours)
				closedFolders.Add(d.Name);
			foreach (var i in interiors.Values.Where(i => i.FilePath != null))
				closedFolders.Add(i.Folder);
			if (ours.Count > 0)
			{
				mapActive = ours[0].Name;
				// Frame the camera on the folder: on its MLOs if it has any, else on its HD entities within the world's limits.
				var innerPts = ours.SelectMany(d => d.Entities).Where(x => x.IsMlo && sf.Interiors.ContainsKey(x.ArchetypeHash))
					.Select(x => x.Position).ToList();
				// Positions beyond 20000 horizontally or 5000 vertically are dropped from the
				// framing so a stray far entity cannot pull the camera off.
				var all = innerPts.Count > 0 ? innerPts : ours.SelectMany(d => d.Entities).Where(x => x.IsHd)
					.Select(x => x.Position).Where(p => MathF.Abs(p.X) < 20000 && MathF.Abs(p.Y) < 20000 && MathF.Abs(p.Z) < 5000).ToList();
				float Med(Func<Vector3, float> a) { var v = all.Select(a).OrderBy(x => x).ToList(); return v[v.Count / 2]; }
				// Taking the 10th to 90th percentile range ignores outliers; with 10 points it is
				// v[9] - v[1]. Med and Spread index into the list, so they are only called once
				// all is known to be non-empty.
				float Spread(Func<Vector3, float> a) { var v = all.Select(a).OrderBy(x => x).ToList(); return v[(int)(v.Count * 0.9f)] - v[(int)(v.Count * 0.1f)]; }
				if (all.Count > 0)
				{
					var vp = Viewports[ActiveViewport].Camera;
					// An orthographic view is switched to perspective first, because Distance and
					// Pitch frame the target in a perspective view.
					if (vp.Ortho)
					{
						vp.Kind = ViewKind.Perspective;
						vp.Ortho = false;
					}
					vp.Target = new Vector3(Med(p => p.X), Med(p => p.Y), Med(p => p.Z));
					// The view distance is 1.2 times the wider spread and clamped to
					// 120..MaxFlySpeed; a spread of 500 gives 600.
					vp.Distance = Math.Clamp(MathF.Max(Spread(p => p.X), Spread(p => p.Y)) * 1.2f, 120f, MaxFlySpeed);
					vp.Pitch = PlayStepDown;
				}
			}
			SetStatus($"{Path.GetFileName(dir.TrimEnd('\\', '/'))}: {sf.Ymaps.Count} .ymap, {sf.Ytyps.Count} .ytyp ({sf.Interiors.Count} interior(s)), {sf.Models.Count + sf.Dictionaries.Count} model file(s)"
				+ (sf.Errors.Count > 0 ? " | " + string.Join(" | ", sf.Errors.Take(3)) : "")
				+ (game == null ? " | load the game to see its own models around" : ""));
		}
		/// <summary>Forgets the stream folder: its docs, its models and its interiors unload (the project's own content stays).</summary>
		private void CloseStreamFolder()
		{
			if (stream == null)
				return;
			var closing = stream;
			// Every interior loaded from a file closes, not only those of this folder.
			foreach (var i in interiors.Values.Where(i => i.FilePath != null).ToList())
				CloseInterior(i);
			foreach (var d in mapDocs.Values.Where(d => closing.Contains(d.FilePath)).ToList())
				UnloadMapDoc(d);
			// Dropping the folder's archetype slots here lets the global models of those hashes
			// load again.
			foreach (uint h in closing.Models.Keys.Concat(closing.DictionaryOf.Keys))
				if (archSlots.Remove(h))
					mapSlotOf.Remove("map:" + h.ToString("X8"));
			stream = null;
			SetStatus("Stream folder closed.");
		}
		/// <summary>The doc that owns the selection, so SAVE writes into its file: the doc of a selected entity, else the doc
		/// named by a selected object's folder. Null when nothing from a loaded .ymap is selected.</summary>
		private MapDocument SelectedMapDoc()
		{
			// An entity of a loaded doc wins over a folder match, whatever the order of the
			// selection.
			foreach (int id in Selected)
				if (entOf.TryGetValue(id, out var ent))
					return ent.Item1;
			foreach (int id in Selected)
			{
				var o = Scene.Find(id);
				if (o?.Folder != null && mapDocs.TryGetValue(o.Folder, out var fd))
					return fd;
			}
			return null;
		}
		/// <summary>Writes one .ymap (SAVE). A doc whose file exists keeps saving into it (silent, no dialog);
		/// otherwise, and with Save As, the path is asked for.</summary>
		public bool SaveMapDoc(MapDocument d, bool saveAs = false, string path = null)
		{
			// The live scene edits go into the doc before the path is chosen, so even a cancelled
			// dialog leaves the doc synced.
			SyncMapDoc(d, true); // pull the live edits in first
			if (path == null)
				path = (!saveAs && d.FilePath != null && File.Exists(d.FilePath)) ? d.FilePath : null;
			if (path == null)
			{
				using (var dlg = new System.Windows.Forms.SaveFileDialog() { Filter = "GTA map (*.ymap)|*.ymap", Title = "Save " + d.Name + ".ymap", FileName = d.Name + ".ymap",
					InitialDirectory = d.FilePath != null ? Path.GetDirectoryName(d.FilePath) : (stream?.Folder ?? Path.Combine(MapOutputDir(), "stream")) })
				{
					// The initial directory is created up front so the dialog can open in it on a
					// first save.
					if (dlg.InitialDirectory != null)
						Directory.CreateDirectory(dlg.InitialDirectory);
					bool ok = ShowFileDialog(dlg) == System.Windows.Forms.DialogResult.OK;
					Input.ReleaseAllKeys();
					if (!ok)
						return false;
					path = dlg.FileName;
				}
			}
			try
			{
				// Archetype extents come from the loaded archetypes; an archetype with none keeps the extents it had.
				var bytes = d.Save(h => archSlots.TryGetValue(h, out var a) ? (a.Min, a.Max) : null);
				Directory.CreateDirectory(Path.GetDirectoryName(path));
				File.WriteAllBytes(path, bytes);
				// FilePath and Modified change only after the write succeeds; a failed write
				// leaves the doc as it was.
				d.FilePath = path;
				d.Modified = false;
				// Deleted entities that no doc holds any more stop being tracked for the next save.
				foreach (int id in mapDeleted.Where(id => !entOf.ContainsKey(id)).ToList())
					mapDeleted.Remove(id);
				mapChanged.Remove(d.Name);
				SetStatus($"{Path.GetFileName(path)} saved ({d.Entities.Count} entities) in {Path.GetDirectoryName(path)}");
				return true;
			}
			catch (Exception ex)
			{
				SetStatus("Could not save " + d.Name + ".ymap: " + ex.Message);
				return false;
			}
		}
		private void MapQuickSave()
		{
			SaveMaps(null);
		}
		/// <summary>The Files panel of an open stream folder: its path, its counts, and the reload / close buttons.</summary>
		private void StreamFolderPanel(float w2)
		{
			if (stream == null)
			{
				if (ImGui.Button("Open stream folder...", new Vector2(-1, 26)))
					OpenStreamFolderDialog();
				Theme.Tip("Like a CodeWalker project: every .ymap of the folder loads where it stands, its .ydr / .yft / .ydd are drawn, its interiors open from its .ytyp. SAVE writes the changed files back into the folder.");
				return;
			}
			Ui.Heading("Stream folder: " + Path.GetFileName(stream.Folder.TrimEnd('\\', '/')));
			if (ImGui.IsItemHovered())
				ImGui.SetTooltip(stream.Folder);
			Ui.TextDisabled($"{stream.Ymaps.Count} .ymap · {stream.Ytyps.Count} .ytyp · {stream.Interiors.Count} interior(s) · {stream.Models.Count + stream.Dictionaries.Count} models");
			if (ImGui.Button("Reload##sf", new Vector2(w2, 0)))
			{
				string dir = stream.Folder;
				// Reload closes before reopening, so the reopened folder's archetypes are removed
				// from a state without the old ones.
				CloseStreamFolder();
				OpenStreamFolder(dir);
			}
			Theme.Tip("Reads the folder again (unsaved changes in it are lost).");
			ImGui.SameLine(0, 4);
			if (ImGui.Button("Close##sf", new Vector2(w2, 0)))
				CloseStreamFolder();
		}
		#endregion
        /// <summary>The selected map props that carry their original archetype name.</summary>
        private List<SceneObject> SelectedMapModels()
        {
            if (!MapMode)
                return new List<SceneObject>();
            return SelObjects().Where(o => !string.IsNullOrEmpty(o.Gta.MapArchetype)).ToList();
        }
        private void SendToModelMenuItem()
        {
            var sel = SelectedMapModels();
            if (MapMode && ImGui.MenuItem(sel.Count > 1 ? $"Send {sel.Count} models to MODEL" : "Send to MODEL (edit this model)", null, false, sel.Count > 0 && game != null))
                SendSelectedToModel();
        }
        /// <summary>Pulls the selected map props out of the map into the MODEL editor: each asset comes from the game files,
        /// with the map props' composed position, rotation and SCALE, placed relative to the first of them.</summary>
        public void SendSelectedToModel()
        {
            var sel = SelectedMapModels();
            if (sel.Count == 0 || game == null)
            {
                SetStatus("Select one or more models of the map first.");
                return;
            }
            var items = new List<(GameAsset asset, Vector3 wp, Quaternion wr, Vector3 mscale)>();
            var missing = new List<string>();
            foreach (var o in sel)
            {
                var asset = game.FindModel(MapDocument.Hash(o.Gta.MapArchetype))
                    ?? game.Search(o.Gta.MapArchetype, true, true, false, false).FirstOrDefault(a => a.Name == o.Gta.MapArchetype);
                if (asset == null)
                {
                    missing.Add(o.Gta.MapArchetype);
                    continue;
                }
                // The composed world matrix is split so scale goes into the import along with
                // position and rotation.
                Matrix4x4.Decompose(o.World, out var ms, out var mr, out var mp);
                items.Add((asset, mp, mr, ms));
            }
            if (items.Count == 0)
            {
                SetStatus("Their models were not found in the game files: " + string.Join(", ", missing));
                return;
            }
            // Positions are imported relative to the first found item, so the group keeps the
            // distances it had in the map.
            Vector3 origin = items[0].wp; // the whole group comes at once: its members keep their map distances
            SetMapMode(false); // into the MODEL editor
            // Checked after leaving map mode, so it reads the MODEL editor's scene.
            bool freshOrigin = Scene.Objects.Count == 0;
            if (freshOrigin)
                Do("Set GTA origin", () => Scene.GtaOrigin = origin); // an empty MODEL editor: it adopts their map place
            Vector3 relOrigin = origin;
            foreach (var (asset, wp, wr, mscale) in items)
            {
                string dir = Path.Combine(GameExtractDir, asset.Name);
                // gf and ga are locals captured by the extract callback, so the asynchronous
                // import holds this loop's values.
                GameFiles gf = game;
                GameAsset ga = asset;
                ImportFilesAsync(new[] { Path.Combine(dir, asset.Name + asset.Ext) }, wp - relOrigin, wr, mscale, _ => gf.Extract(ga, dir));
            }
            SetStatus($"{items.Count} model(s) from the map coming into MODEL"
                + (missing.Count > 0 ? $" ({missing.Count} not found: {string.Join(", ", missing.Take(3))})" : "")
                + (freshOrigin ? "; GTA origin set to their map position." : "."));
        }
        // === LOD levels of the backdrop =====================================
		/// <summary>The first LOD level shown from 1 to 4, for the backdrop (5 = none shown).</summary>
		private int BackdropLodLevel
		{
			get
			{
				// Level 0 is never the backdrop level; only levels 1 to 4 count.
				for (int l = 1; l <= 4; l++)
					if (MapLevelOn[l])
						return l;
				return 5;
			}
		}
		/// <summary>Shows / hides one LOD level (0 to 5): levels 0 and 5 show / hide their own entities directly,
		/// the others act through the backdrop.</summary>
        public void SetMapLevel(int level, bool on)
        {
            // Out-of-range levels and unchanged states return early so the far count is not reset
            // for nothing.
            if (level < 0 || level > 5 || MapLevelOn[level] == on)
                return;
            MapLevelOn[level] = on;
            if (level is 0 or 5) // its own entities carry this level: show / hide them directly
                foreach (var o in Scene.Objects)
                    if (entOf.TryGetValue(o.Id, out var e) && e.Item2.LodLevel == level)
                        o.Hidden = !on;
            // A time far in the past makes the far count refresh on the next check.
            farCountTime = -10;
        }
        /// <summary>Bit mask of the levels shown from the backdrop level up to 4 (0 when there is no backdrop level).</summary>
        private int LiveFarMask
        {
			get
			{
				int mask = 0;
				// Starting at 1 keeps level 0 out of the mask even when backdropLevel is below 1.
				for (int l = Math.Max(backdropLevel, 1); l <= 4; l++)
					if (MapLevelOn[l])
						mask |= 1 << l;
				// A negative backdropLevel means no backdrop is running, and the mask is then 0.
				return backdropLevel >= 0 ? mask : 0;
			}
        }
        /// <summary>Show one backdrop item? Hidden when its level is off, when a child of a shown level is within its child
        /// LOD distance, or past its own LOD distance while its parent's level is shown.</summary>
        private bool FarLodVisible(SceneObject o, Vector3 eye)
        {
			// Objects without far info are not backdrop items and are always shown.
			if (!farInfo.TryGetValue(o.Id, out var f))
				return true;
			if (!MapLevelOn[f.Level])
				return false;
			float d2 = Vector3.DistanceSquared(o.Position, eye);
			// KidMask holds one bit per child level, so this test holds only when a child's level
			// lies in the live backdrop levels.
			if ((f.KidMask & LiveFarMask) != 0 && d2 < f.ChildLodDist2)
				return false; // a child is loaded in range
			if (f.ParentLevel >= 0 && MapLevelOn[f.ParentLevel] && d2 > f.LodDist2)
				return false; // the parent already draws here
			return true;
        }
        /// <summary>Resolves the pending child links whose parent is known: the parent learns its child's level, the child its parent's.</summary>
        private void ResolveFarLinks()
        {
            // The loop walks backwards so RemoveAt does not skip the next link.
            for (int i = farLinks.Count - 1; i >= 0; i--)
            {
                var (kid, u, idx) = farLinks[i];
                if (farByIndex.TryGetValue((u, idx), out int parent))
                {
                    if (farInfo.TryGetValue(parent, out var pf) && farInfo.TryGetValue(kid, out var kf))
                    {
                        pf.KidMask |= 1 << kf.Level;
                        kf.ParentLevel = pf.Level;
                    }
                    // A link is dropped once its parent is known, even when one side has no far
                    // info; links whose parent has not loaded stay for a later call.
                    farLinks.RemoveAt(i);
                }
            }
        }
		#region Far-world backdrop
		/// <summary>Restarts the backdrop: the world's ymaps with content at the backdrop level or above open on a background
		/// task, nearest to the focus first.</summary>
		private void StartBackdrop()
		{
			// The previous task is cancelled before clearing so it stops adding to the queue that
			// is being emptied.
			backdropCancel?.Cancel();
			ClearBackdrop();
			if (world == null || !ShowFarWorld)
				return;
			backdropLevel = BackdropLodLevel;
			int lvl = backdropLevel;
			// World and level are copied to locals so the background task keeps its own values if
			// the fields change.
			var w = world;
			var focus = MapFocus();
			// Source ymaps with entities at a level from the backdrop level up to 4, nearest ones first; the others never load.
			var ours = w.Ymaps.Where(y => y.Levels != null && Enumerable.Range(lvl, 4 - lvl + 1).Any(l => y.Levels[l] > 0))
				.OrderBy(y => Vector3.DistanceSquared(Vector3.Clamp(focus, y.Min, y.Max), focus)).ToList();
			backdropTotal = ours.Count;
			backdropMaps = 0;
			// Each task checks its own token, so a later restart stops only the tasks before it.
			var cts = backdropCancel = new CancellationTokenSource();
			backdropTask = Task.Run(() =>
			{
				foreach (var y in ours)
				{
					if (cts.IsCancellationRequested)
						break;
					try
					{
						// Opened ymaps go through a queue; the task does not touch the scene
						// itself.
						backdropIn.Enqueue(w.Open(y));
					}
					catch
					{
						// Unreadable ymap: skipped.
					}
				}
			});
		}
		#endregion
    }
}
