/*
 * Paint-mode helpers for the editor. They expand a brush hit into its symmetry and radial copies,
 * and stamp texture or vertex-colour strokes along a screen path. They also handle fills, paint
 * undo, hotkeys, tool switching and the brush cursor rings. A high-to-low bake runs on a
 * background task over copied data, and PumpBake must be polled each frame to apply its result.
 * The alpha and relief shelves load their file lists lazily through EnsurePaintPack; clicking a
 * tile sets the brush tip or adds a relief layer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using ImGuiNET;
using WelreTo.Core.Addons;
using WelreTo.Core.Gta;
using WelreTo.Core.Gta.Export;
using WelreTo.Core.Gta.Library;
using WelreTo.Core.Mesh;
using WelreTo.Core.Paint;
using WelreTo.Core.Scenes;
using WelreTo.Rendering;
using WelreTo.UI;
using SharpDX.Direct3D11;
using SharpDXDevice = SharpDX.Direct3D11.Device;

namespace WelreTo.Editor
{
    public sealed partial class EditorApp : IDisposable, IAddonHost
    {
        /// <summary>
        /// Recomputed on each access from the application base directory; ReliefFolder is its
        /// relief subfolder.
        /// </summary>
        static string PaintAssets => Path.Combine(AppContext.BaseDirectory, "Assets", "paint");
        static string ReliefFolder => Path.Combine(PaintAssets, "relief");

        /// <summary>
        /// Yields each axis mirror from AxisMirrors, followed by that mirror's radial copies
        /// rotated about local Z. The first tuple is always the unmodified stroke. Example: SymX
        /// with Radial 4 yields 2 × 4 = 8 tuples: the original and its 90°, 180° and 270° turns,
        /// then the X mirror and its three turns.
        /// </summary>
        IEnumerable<(Vector3, Vector3, Vector3)> Mirrors(Vector3 p, Vector3 n, Vector3 prev)
        {
            foreach (var m in AxisMirrors(p, n, prev))
            {
                yield return m;
                // Math.Max(1, ...) means Radial 0 or 1 adds no copies. k starts at 1 because k = 0
                // would repeat m itself.
                for (int k = 1; k < Math.Max(1, brush.Radial); k++)              // radial copies
                {
                    // Copy k is turned by k shares of a full turn. Points use Transform and the
                    // normal uses TransformNormal, so it stays a direction.
                    var r = Matrix4x4.CreateRotationZ(2 * MathF.PI * k / brush.Radial);
                    yield return (Vector3.Transform(m.Item1, r), Vector3.TransformNormal(m.Item2, r), Vector3.Transform(m.Item3, r));
                }
            }
        }

        /// <summary>
        /// Each enabled axis adds a sign-flip vector, and every non-empty subset of them (masks 1
        /// to 2^count − 1) is multiplied into one mirror. Example: SymX and SymZ give masks 1, 2
        /// and 3. These produce flips (-1,1,1), (1,1,-1) and (-1,1,-1), so four tuples counting the
        /// original.
        /// </summary>
        IEnumerable<(Vector3, Vector3, Vector3)> AxisMirrors(Vector3 p, Vector3 n, Vector3 prev)
        {
            // The real stroke always comes first, which is why PaintCursorLines can drop it with
            // Skip(1).
            yield return (p, n, prev);
            var axes = new List<Vector3>();
            if (brush.SymX) axes.Add(new Vector3(-1, 1, 1));
            if (brush.SymY) axes.Add(new Vector3(1, -1, 1));
            if (brush.SymZ) axes.Add(new Vector3(1, 1, -1));
            for (int mask = 1; mask < (1 << axes.Count); mask++)
            {
                var m = Vector3.One;
                for (int b = 0; b < axes.Count; b++) if ((mask & (1 << b)) != 0) m *= axes[b];
                // The component-wise product mirrors the point, the normal and the previous point
                // together, so the stroke direction mirrors consistently.
                yield return (p * m, n * m, prev * m);
            }
        }

        /// <summary>Stamp along a screen path, interpolating hits so fast strokes leave no gaps; the last-stamp memory
        /// makes repeated strokes keep spacing across mouse-up/down.</summary>
        void StrokeLine(SceneObject o, Viewport vp, Vector2 a, Vector2 b, float r)
        {
            var ts = o.Paint.Cur;
            // Samples the path every 3 pixels, with at least one sample. Example: a 10-pixel drag
            // gives n = 3, sampling at t = 1/3, 2/3 and 1. Point a itself is not resampled because
            // i starts at 1.
            int n = Math.Max(1, (int)(Vector2.Distance(a, b) / 3f));
            // startLast goes to StampAll as the previous stamp point and then trails one stamp
            // behind lastStamped.
            var startLast = lastStamp;
            var lastStamped = lastStamp;
            for (int i = 1; i <= n; i++)
            {
                // A sample whose ray misses the object is skipped and does not move the spacing
                // memory.
                if (!HitLocal(o, vp, Vector2.Lerp(a, b, i / (float)n), out var p, out var nrm, out _)) continue;
                // Drops stamps closer to the last one than radius × Spacing, with Spacing floored
                // at 0.02. The final sample always stamps if it hits. Example: r = 0.1 and Spacing
                // 0.25 need 0.025 units between stamps.
                if (Vector3.Distance(p, lastStamped) < r * MathF.Max(brush.Spacing, 0.02f) && i < n) continue;
                StampAll(o, ts, p, nrm, r, startLast);
                startLast = lastStamped;
                lastStamped = p;
            }
            // Keeping the last stamp point lets the next call continue the spacing from it.
            lastStamp = lastStamped;
        }

        /// <summary>Fill the clicked scope on the set; a face of another set undoes the prepared stroke.</summary>
        void PaintFillClick(SceneObject o, TextureSet ts, int face)
        {
            if (!PrepareStroke(o, ts)) return;
            // When Fill refuses the face, the newest undo entry, taken for this stroke, is dropped
            // so the history gains no empty step.
            if (!ts.Fill(brush, face, fillScope))
            {
                paintUndo.RemoveAt(paintUndo.Count - 1);
                SetStatus("That face belongs to another texture set: pick it in the set list.");
                return;
            }
            // Fill runs once on the clicked face, so mirror settings change nothing; the status
            // only reports that.
            if (brush.SymX || brush.SymY || brush.SymZ) SetStatus("Fill done (symmetry does not apply to fills).");
            Dirty = true;
        }

        /// <summary>Vertex colour stamp over the stroke and its mirror copies; with a terrain layer chosen it paints
        /// that layer on terrain materials instead of the colour.</summary>
        void VertexStamp(SceneObject o, Vector3 p, Vector3 n, float r)
        {
            // Sums the counts each stamp returns over all mirror copies; any non-zero total marks
            // the object changed.
            int moved = 0;
            // p is passed as the previous point and the third item is discarded. With
            // terrainPaintLayer >= 0, StampLayer paints that layer only where the material's
            // IsTerrain is true; otherwise the current vertexColour is stamped.
            foreach (var (mp, mn, _) in Mirrors(p, n, p))
                moved += terrainPaintLayer >= 0
                    ? VertexPaint.StampLayer(o.Mesh, mp, mn, r, terrainPaintLayer, brush.Strength, brush.Hardness, brush.BackfaceCull, id => Scene.Material(id)?.IsTerrain == true)
                    : VertexPaint.Stamp(o.Mesh, mp, mn, r, vertexColour, brush.Strength, brush.Hardness, brush.BackfaceCull);
            if (moved > 0)
            {
                o.Touch();
                paintMeshVersion[o.Id] = o.Version;    // keep the texturework rebuild out of the way of this edit
                Dirty = true;
            }
        }

        /// <summary>Restore the newest stroke.</summary>
        bool PaintUndo()
        {
            // False on an empty history lets the caller treat the key as unused.
            if (paintUndo.Count == 0) return false;
            var (o, ts, idx, snap) = paintUndo[^1];
            paintUndo.RemoveAt(paintUndo.Count - 1);
            // An entry whose object lost its paint, whose set was removed, or whose layer index is
            // now out of range is dropped silently. The method still returns true because the key
            // press was consumed.
            if (o.Paint == null || !o.Paint.Sets.Contains(ts) || idx >= ts.Layers.Count) return true;
            ts.Restore(idx, snap);
            SetStatus("Undo paint stroke");
            return true;
        }

        /// <summary>Paint hotkeys: size with [ ], B/E/F tool switch, I eyedropper, Ctrl+Z the last stroke, Esc exit.</summary>
        bool PaintKeys(bool ctrl)
        {
            // Key repeat is ignored, so holding a key acts once.
            bool P(ImGuiKey k) => ImGui.IsKeyPressed(k, false);
            if (!paintMode) return false;
            // Each bracket press divides or multiplies the radius by 1.15, clamped to [0.002, 20].
            // Example: 0.1 becomes 0.115 and then 0.13225 going up.
            if (P(ImGuiKey.LeftBracket)) { brush.Radius = MathF.Max(0.002f, brush.Radius / 1.15f); return true; }
            if (P(ImGuiKey.RightBracket)) { brush.Radius = MathF.Min(20f, brush.Radius * 1.15f); return true; }
            // Ctrl+Z goes to paint undo only when the newest paint entry's stamp is newer than
            // Undo.LastStamp; a missing stamp counts as 0. This lets paint and scene undo unwind
            // in time order. Ctrl+Shift+Z is left to other handlers.
            if (ctrl && P(ImGuiKey.Z) && !ImGui.GetIO().KeyShift && paintUndo.Count > 0 &&
                (paintUndoStamp.TryGetValue(paintUndo[^1].Item4, out var st) ? st.Value : 0L) > Undo.LastStamp)
                if (PaintUndo()) return true;
            if (!ctrl)
            {
                if (P(ImGuiKey.B)) { SetPaintTool(PaintTool.Brush); return true; }
                if (P(ImGuiKey.E)) { SetPaintTool(PaintTool.Eraser); return true; }
                if (P(ImGuiKey.F))
                {
                    // With a terrain layer chosen on the vertex-colour tool, F frames the
                    // selection instead of switching to Fill.
                    if (terrainPaintLayer >= 0 && paintTool == PaintTool.VertexColour) FrameSelection(null); else SetPaintTool(PaintTool.Fill);
                    return true;
                }
                if (P(ImGuiKey.I)) { paintPick = !paintPick; SetStatus(paintPick ? "Eyedropper: click the model to pick its colour." : "Eyedropper off"); return true; }
            }
            // Esc leaves paint mode whether or not Ctrl is held.
            if (P(ImGuiKey.Escape)) { paintMode = false; SetStatus("Paint mode off"); return true; }
            // False passes the key on to other handlers.
            return false;
        }

        /// <summary>
        /// Keeps the brush flags in step with the tool: Erase only for Eraser, and Mode Clone,
        /// Smudge or Paint. Any non-decal tool also clears the decal stamp.
        /// </summary>
        void SetPaintTool(PaintTool t)
        {
            paintTool = t;
            brush.Erase = t == PaintTool.Eraser;
            brush.Mode = t == PaintTool.Clone ? BrushMode.Clone : t == PaintTool.Smudge ? BrushMode.Smudge : BrushMode.Paint;
            if (t != PaintTool.Decal) { brush.Stamp = null; brush.StampName = null; }
            // Switches the shelf to tab 1 and only prompts when no decal is chosen yet.
            if (t == PaintTool.Decal) { shelfTab = 1; if (brush.Stamp == null) SetStatus("Pick a decal in the shelf on the right."); }
            if (t == PaintTool.Clone && cloneSource == null) SetStatus("Clone: Ctrl+click on the model to pick the source, then paint.");
            if (t == PaintTool.VertexColour) SetStatus("Vertex colours: green = not emissive, white = emissive, red = exterior props. The view shows the vertex colours.");
        }

        /// <summary>Lines around the live stroke: brush size, erase tint, and its symmetry mirrors, so the X/Y/Z
        /// settings are visible before painting.</summary>
        void PaintCursorLines()
        {
            // paintHover holds point, normal and radius; nothing is drawn without a hit.
            if (!paintMode || !paintHover.Hit) return;
            var (p, n, r, _) = paintHover;
            // Colour priority: eyedropper, then eraser, then mask mode, then the vertex colour,
            // then white.
            var col = paintPick ? new Vector4(0.3f, 1, PlayStepDown, 1) : brush.Erase ? new Vector4(1, 0.4f, 0.3f, 1) : brush.MaskMode ? new Vector4(0.5f, 0.8f, 1, 1) : paintTool == PaintTool.VertexColour ? new Vector4(vertexColour.X, vertexColour.Y, vertexColour.Z, 1) : new Vector4(1, 1, 1, 1);
            var o = Current;
            Circle(p, n, r, col);
            // Mirror rings are drawn only when a symmetry axis is on or Radial exceeds 1.
            if (o != null && (brush.SymX || brush.SymY || brush.SymZ || brush.Radial > 1))
            {
                // Mirrors work in object-local space. The hover point and normal go to local
                // space, are mirrored, then come back through World. Normals are renormalised
                // because TransformNormal keeps any scale in World.
                Matrix4x4.Invert(o.World, out var winv);
                var lp = Vector3.Transform(p, winv); var ln = Vector3.TransformNormal(n, winv);
                foreach (var (mp, mn, _) in Mirrors(lp, ln, lp).Skip(1))   // skip [0], the real stroke
                    Circle(Vector3.Transform(mp, o.World), Vector3.Normalize(Vector3.TransformNormal(mn, o.World)), r, col * PlayStepDown);
            }
            // cloneSource is stored in local space and mapped through World each frame.
            if (paintTool == PaintTool.Clone && cloneSource is Vector3 cs && o != null)
            {
                var wp = Vector3.Transform(cs, o.World);          // cross marking the clone source
                // Each arm of the cross reaches 0.4 of the brush radius either way.
                float s = r * 0.4f;
                lines.Line(wp - Vector3.UnitX * s, wp + Vector3.UnitX * s, new Vector4(0.3f, 1, 0.4f, 1));
                lines.Line(wp - Vector3.UnitY * s, wp + Vector3.UnitY * s, new Vector4(0.3f, 1, 0.4f, 1));
                lines.Line(wp - Vector3.UnitZ * s, wp + Vector3.UnitZ * s, new Vector4(0.3f, 1, 0.4f, 1));
            }
        }

        /// <summary>
        /// Draws a 40-segment ring in the plane perpendicular to n, using the two axes from Basis,
        /// plus a dashed hardness ring and a normal tick.
        /// </summary>
        void Circle(Vector3 p, Vector3 n, float r, Vector4 col)
        {
            Vector3 u = default, v = default;
            WelreTo.Core.Mesh.Triangulator.Basis(n, out u, out v);
            var off = n * r * 0.02f;                                   // lifted off the surface so the ring stays visible
            for (int i = 0; i < 40; i++)
            {
                float a = 2 * MathF.PI * i / 40, b = 2 * MathF.PI * (i + 1) / 40;
                lines.Line(p + off + (u * MathF.Cos(a) + v * MathF.Sin(a)) * r, p + off + (u * MathF.Cos(b) + v * MathF.Sin(b)) * r, col);
            }
            // The inner radius is r × Hardness clamped to 0..1, drawn dashed only above 5% of r.
            // Example: r = 1 and Hardness 0.5 give a ring of radius 0.5; Hardness 0.03 gives none.
            float inner = r * Math.Clamp(brush.Hardness, 0, 1);
            if (inner > r * 0.05f)
                for (int i = 0; i < 40; i += 2)
                {
                    float a = 2 * MathF.PI * i / 40, b = 2 * MathF.PI * (i + 1) / 40;
                    lines.Line(p + off + (u * MathF.Cos(a) + v * MathF.Sin(a)) * inner, p + off + (u * MathF.Cos(b) + v * MathF.Sin(b)) * inner, col * 0.7f);
                }
            // A tick along the normal, half the radius long, shows which way the brush faces.
            lines.Line(p, p + n * r * 0.5f, col);
        }

        void StartBake(SceneObject low, TextureSet ts)
        {
            var hi = Scene.Find(bakeHighId);
            // The high-poly source must be a different object from the target.
            if (hi == null || hi == low) { SetStatus("Pick the high-poly model first."); return; }
            // Only one bake runs at a time; a start while one is running is ignored.
            if (bakeTask is { IsCompleted: false }) return;
            Matrix4x4.Invert(low.World, out var invLow);
            // Maps high-poly local coordinates to world, then into low-poly local space through
            // the inverse low World.
            var xf = hi.World * invLow;                                // high-poly local space onto the low-poly's
            var mesh = hi.Evaluated().Clone();                         // the background thread uploads nothing: copies
            var map = ts.Map;
            var s = bakeSettings;
            var tex = new Dictionary<int, RgbaImage>();
            // Loads one diffuse image per material id used by the mesh. Unresolvable or unreadable
            // textures are left out, and the lookup passed to Bake returns null for them.
            foreach (var mid in mesh.Faces.Select(f => f.MatId).Distinct())
            {
                var m = Scene.Materials.FirstOrDefault(x => x.Id == mid);
                var path = m?.DiffuseTexture == null ? null : renderer.Textures.Resolve(m.DiffuseTexture);
                if (path == null) continue;
                // DDS files go through TextureReader with 1024 passed; other formats go through
                // LoadImageRgba.
                try { tex[mid] = path.EndsWith(".dds", StringComparison.OrdinalIgnoreCase) ? TextureReader.Load(path, 1024) : LoadImageRgba(path); }
                catch { }
            }
            // PumpBake reads this pair when the task finishes.
            bakeTarget = (low, ts);
            bakeProgress = 0;
            bakeInfo = null;
            // The lambda captures only the local copies. The worker writes bakeProgress as it
            // goes.
            bakeTask = Task.Run(() => PaintBaker.Bake(map, mesh, xf, s, id => tex.TryGetValue(id, out var t) ? t : null, p => bakeProgress = p));
            SetStatus($"Baking {hi.Name} onto {low.Name}...");
        }

        void PumpBake()
        {
            // Does nothing until the task completes. Clearing bakeTask at the end applies each
            // result once.
            if (bakeTask == null || !bakeTask.IsCompleted) return;
            var (low, ts) = bakeTarget;
            try
            {
                // Result rethrows a task failure wrapped in an AggregateException, hence the
                // InnerException message in the catch.
                var res = bakeTask.Result;
                if (low.Paint != null && low.Paint.Sets.Contains(ts))      // still there (set removed/scene replaced mid-bake)
                {
                    paintUndo.Clear();                             // undo snapshots other layers, not the bake
                    // The colour is written only when both bakeColourLayer and the colour bake
                    // setting are on.
                    ts.ApplyBake(res, bakeColourLayer && bakeSettings.Colour);
                    UploadPaint(low, ts, true);
                    if (bakeHideHigh) { var hi = Scene.Find(bakeHighId); if (hi != null) hi.Hidden = true; }
                }
                // Example: a hit ratio of 0.85 reads "85% of the texels found the high-poly -
                // raise the distance if parts are missing".
                bakeInfo = $"{res.HitRatio * 100:0}% of the texels found the high-poly" + (res.HitRatio < 0.9f ? " - raise the distance if parts are missing" : "");
                SetStatus("Bake done: " + bakeInfo);
            }
            catch (Exception ex) { bakeInfo = "Bake failed: " + (ex.InnerException?.Message ?? ex.Message); SetStatus(bakeInfo); }
            // Cleared after failure too, so a new bake can start.
            bakeTask = null;
        }

        /// <summary>On first use, load the pack and user alpha lists and the relief pack.</summary>
        void EnsurePaintPack()
        {
            // ??= loads each list once; setting userAlphas to null, as ImportAlphas does, forces a
            // rescan.
            BrushTips.PackFolder ??= Path.Combine(PaintAssets, "alphas");
            packAlphas ??= BrushTips.Images(false);
            userAlphas ??= BrushTips.Images(true);
            if (reliefs == null)
            {
                reliefs = new List<(string, string, string, string)>();
                // Full-size .jpg files sorted by path, with .thumb.jpg files excluded. Each entry
                // holds the name, a spaced label, the full path, and the thumbnail path or the
                // full path when no thumbnail exists.
                if (Directory.Exists(ReliefFolder))
                    foreach (var f in Directory.GetFiles(ReliefFolder, "*.jpg").Where(f => !f.EndsWith(".thumb.jpg", StringComparison.OrdinalIgnoreCase)).OrderBy(f => f))
                    {
                        var name = Path.GetFileNameWithoutExtension(f);
                        var thumb = Path.Combine(ReliefFolder, name + ".thumb.jpg");     // don't decode the full image just to draw a tile
                        reliefs.Add((name, BrushTips.Spaced(name), f, File.Exists(thumb) ? thumb : f));
                    }
            }
        }

        /// <summary>
        /// An empty or whitespace search matches everything; otherwise it is a trimmed,
        /// case-insensitive substring test.
        /// </summary>
        static bool Matches(string label, string search) =>
            string.IsNullOrWhiteSpace(search) || label.Contains(search.Trim(), StringComparison.OrdinalIgnoreCase);

        void PickTip(string key)
        {
            brush.TipName = key;
            brush.Tip = BrushTips.Get(key);
            // "Round" is accepted with a null Tip. Any other key that fails to load falls back to
            // the name "Round".
            if (key != "Round" && brush.Tip == null) { SetStatus("This alpha could not be read."); brush.TipName = "Round"; return; }
            // Tools that use a tip stay active; any other tool switches to Brush.
            if (paintTool is not (PaintTool.Brush or PaintTool.VertexColour or PaintTool.Clone or PaintTool.Smudge)) SetPaintTool(PaintTool.Brush);
            SetStatus("Brush tip: " + BrushTips.LabelOf(key));
        }

        /// <summary>The alpha shelf: drawn alphas, the pack, your own imports.</summary>
        void AlphaGrid(int cols, float cell, float gap)
        {
            EnsurePaintPack();
            var dl = ImGui.GetWindowDrawList();
            int n = 0;
            // Lays out one tile. n counts tiles in the current section, and every cols-th tile
            // starts a new row.
            void Cell(string key, string label, string thumbPath)
            {
                if (n % cols != 0) ImGui.SameLine(0, gap);
                ImGui.BeginGroup();
                var p = ImGui.GetCursorScreenPos();
                ImGui.PushID(key);
                bool click = ImGui.InvisibleButton("##tip", new Vector2(cell, cell));
                TutRect("alpha:" + key);
                bool hot = ImGui.IsItemHovered(); ImGui.PopID();
                dl.AddRectFilled(p, p + new Vector2(cell, cell), 0xFF1E1E1E, 4);
                if (thumbPath != null)
                {
                    var srv = renderer.Textures.Thumb(thumbPath);
                    if (srv != null) dl.AddImage(imgui.IdOf(srv), p + new Vector2(3), p + new Vector2(cell - 3));
                }
                else TipPreview(dl, key, p, cell);
                // A tile shows as selected only when no decal stamp is set; a null TipName counts
                // as "Round".
                bool sel = (brush.TipName ?? "Round") == key && brush.Stamp == null;
                dl.AddRect(p, p + new Vector2(cell, cell), sel ? 0xFF30B0FF : hot ? 0xFFFFFFFF : 0xFF202020, 4, ImDrawFlags.None, sel ? 3 : 1);
                Ui.TextDisabled(Clip(label, cell));
                if (hot) ImGui.SetTooltip(label);
                ImGui.EndGroup();
                n++;
                // PickTip runs after EndGroup so the group closes before the brush changes.
                if (click) PickTip(key);
            }
            // Ends any partial row and resets n, so each section starts on a fresh row.
            void Title(string t) { if (n % cols != 0) ImGui.NewLine(); n = 0; Ui.TextDisabled(t); }
            Title("Drawn");
            foreach (var name in BrushTips.Names)
                if (Matches(name, alphaSearch)) Cell(name, name, null);
            Title($"Starter pack ({packAlphas.Count}, CC0)");
            foreach (var (name, label, path) in packAlphas)
                if (Matches(label, alphaSearch)) Cell(name, label, path);
            Title($"Mine ({userAlphas.Count})");
            foreach (var (name, label, path) in userAlphas)
                if (Matches(label, alphaSearch)) Cell(name, label, path);
            if (n % cols != 0) ImGui.NewLine();
            if (userAlphas.Count == 0) Ui.TextDisabled("Import your own with the button above.");
        }

        /// <summary>
        /// Copies the chosen files into UserFolder, overwriting same-named files. Copies that throw
        /// are skipped and not counted in n.
        /// </summary>
        void ImportAlphas()
        {
            using var d = new System.Windows.Forms.OpenFileDialog { Title = "Brush alphas (white = paint)",
                Filter = "Images|*.png;*.jpg;*.jpeg;*.tga;*.bmp;*.dds", Multiselect = true };
            if (d.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
            Directory.CreateDirectory(BrushTips.UserFolder);
            int n = 0;
            foreach (var f in d.FileNames)
                try { File.Copy(f, Path.Combine(BrushTips.UserFolder, Path.GetFileName(f)), true); n++; } catch { }
            // Nulling the list makes EnsurePaintPack rescan the folder with the new files.
            userAlphas = null;
            EnsurePaintPack();
            SetStatus($"{n} alpha(s) added to Mine.");
        }

        /// <summary>
        /// n counts only tiles that pass the search, so "Nothing found" appears when the filter
        /// excludes every relief.
        /// </summary>
        void ReliefGrid(int cols, float cell, float gap)
        {
            EnsurePaintPack();
            if (reliefs.Count == 0) { Ui.TextDisabled("Relief pack not found next to Landenor.exe."); return; }
            var dl = ImGui.GetWindowDrawList();
            int n = 0;
            foreach (var (folder, label, full, thumb) in reliefs)
            {
                if (!Matches(label, reliefSearch)) continue;
                if (n % cols != 0) ImGui.SameLine(0, gap);
                ImGui.BeginGroup();
                var p = ImGui.GetCursorScreenPos();
                ImGui.PushID(folder);
                bool click = ImGui.InvisibleButton("##rl", new Vector2(cell, cell));
                TutRect("relief:" + folder);
                bool hot = ImGui.IsItemHovered(); ImGui.PopID();
                var srv = renderer.Textures.Thumb(thumb);
                // A grey tile stands in while no thumbnail is available.
                if (srv != null) dl.AddImage(imgui.IdOf(srv), p, p + new Vector2(cell, cell));
                else dl.AddRectFilled(p, p + new Vector2(cell, cell), 0xFF3A3A3A);
                dl.AddRect(p, p + new Vector2(cell, cell), hot ? 0xFFFFFFFF : 0xFF202020);
                Ui.TextDisabled(Clip(label, cell));
                if (hot) ImGui.SetTooltip(label + "\nclick: new relief layer on the selected texture set");
                ImGui.EndGroup();
                n++;
                if (click) AddReliefLayer(folder, label, full);
            }
            if (n == 0) Ui.TextDisabled("Nothing found.");
        }

        /// <summary>A new relief layer in the active layer's folder, height channel only, tiled at 1 m.</summary>
        void AddReliefLayer(string name, string label, string path)
        {
            var ts = CurSet;
            if (ts == null) return;
            // The new layer goes inside the current layer if it is a folder, else into that
            // layer's parent folder. It uses -1 when no layer is current.
            var at = ts.Current; int folder = at == null ? -1 : at.IsFolder ? at.Id : at.Folder;
            AddLayer(ts, new PaintLayer { Name = "Relief: " + label, Kind = LayerKind.Paint, Folder = folder,
                UseColor = false, UseRough = false, UseHeight = true, TexHeight = path,
                TileMetres = 1f, TexHeightAmount = 0.35f });
            // Undo entries refer to layers by index, so the history is cleared once the layer list
            // changes.
            paintUndo.Clear();
            SetStatus("Relief '" + label + "' added (Layers tab: tile size, strength, mask to limit it).");
        }

        /// <summary>Copy the colour, roughness, metal and height maps at the stroke point.</summary>
        void PaintEyedrop(TextureSet ts, Vector3 pl, float r)
        {
            // The eyedropper switches off after one pick, even when nothing is found.
            paintPick = false;
            if (ts?.Map == null) return;
            // Nearest texel within twice the brush radius.
            int id = ts.Map.Nearest(pl, MathF.Max(r, 0.001f) * 2f);
            // A negative id means no painted texel lies within twice the radius; the radius is
            // floored at 0.001.
            if (id < 0) { SetStatus("Nothing painted there."); return; }
            // Picking also enables the brush's colour channel.
            brush.ColorValue = ts.CColor[id]; brush.Color = true; brush.RoughValue = ts.CRough[id];
            brush.MetalValue = ts.CMetal[id]; brush.HeightValue = ts.CHeight[id];
            var col = brush.ColorValue;
            // Channels show as 0–255 by truncation; for example, 0.5 reads as 127.
            SetStatus($"Picked colour {(int)(col.X * 255)}, {(int)(col.Y * 255)}, {(int)(col.Z * 255)}, roughness {brush.RoughValue:0.00}, metal {brush.MetalValue:0.00}.");
        }
    }
}
