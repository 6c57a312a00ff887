/*
 * Adds three editor features: a window that previews the game's peds and animals and plays their
 * animations, a window that lists scene check issues and applies their fixes, and copy, cut and
 * paste of scene objects. The character window creates its viewer from the map engine only once a
 * map is loaded. Each frame the viewer renders into a texture, which is wrapped in a cached view
 * and drawn as an ImGui image. Mouse input on that image changes the viewer's yaw, pitch and
 * distance, and the internal script calls drive the same viewer through the shared fields
 * charViewer, charAnimFile and animSearch. Check fixes and pastes run inside Do, so each becomes
 * one undo step and marks the scene dirty. Copy fills clipObjects and clipMaterials, and paste
 * remaps their object and material ids into the current scene.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using ImGuiNET;
using SharpDX.Direct3D11;
using WelreTo.Core.Addons;
using WelreTo.Core.Gta;
using WelreTo.Core.Gta.Check;
using WelreTo.Core.Mesh;
using WelreTo.Core.Scenes;
using WelreTo.Rendering;
using WelreTo.UI;
using Landenor.MapEngine;

namespace WelreTo.Editor
{
    public sealed partial class EditorApp : IDisposable, IAddonHost
    {
        // ----- Character viewer window (Task 8) -----

        private void DrawCharacters()
        {
            if (!charOpen) return;
            ImGui.SetNextWindowSize(new Vector2(1180, 700), ImGuiCond.FirstUseEver);
            ImGui.SetNextWindowPos(new Vector2(gpu.Width / 2f - 590, menuH + toolbarH + 40), ImGuiCond.FirstUseEver);
            // ImGui requires End even when Begin returns false, which happens when the window is
            // collapsed, so the early return still closes it.
            if (!ImGui.Begin("Characters (peds and animals)###characters", ref charOpen, ImGuiWindowFlags.NoSavedSettings))
            {
                ImGui.End();
                return;
            }
            // The close button inside Begin can clear charOpen during this same call, so the
            // window is closed here before anything else is drawn.
            if (!charOpen)
            {
                ImGui.End();
                return;
            }

            // Without a loaded map there is no engine to read peds from, so only a hint is shown,
            // plus a button that switches to map mode.
            if (mapEngine is null || !mapEngine.HasMap)
            {
                Ui.TextWrapped("The characters come from the game: open MAP mode once so the game is read, then come back here.");
                if (!MapMode)
                {
                    if (ImGui.Button("Go to MAP mode", new Vector2(220, 28))) SetMapMode(true);
                }
                else Ui.TextDisabled(MapEngineStatus);
                ImGui.End();
                return;
            }
            // The viewer is created lazily and kept across frames, so its loading state, current
            // ped and camera survive while the window is hidden.
            charViewer ??= mapEngine.CreateCharacterViewer();
            var v = charViewer;

            // Gauche: peds et animaux
            float listW = 300;
            ImGui.BeginChild("##peds", new Vector2(listW, 0), ImGuiChildFlags.Borders);
            ImGui.SetNextItemWidth(-1);
            ImGui.InputTextWithHint("##pedsearch", "Search a ped (e.g. cop, a_m_y, a_c_)...", ref charSearch, 64);
            ImGui.RadioButton("All", ref charFilter, 0);
            ImGui.SameLine();
            ImGui.RadioButton("Humans", ref charFilter, 1);
            ImGui.SameLine();
            ImGui.RadioButton("Animals", ref charFilter, 2);
            var names = v.PedNames();
            if (names is null)
                Ui.TextDisabled("listing the game's peds...");
            else
            {
                // With filter 0 every name passes. With filter 1 only names not starting with
                // "a_c_" pass, and with filter 2 only names starting with it. For example
                // "a_c_deer" passes the Animals filter and fails the Humans filter. The search
                // text is then matched anywhere in the name, ignoring case.
                var filt = names.Where(n => (charFilter == 0 || (charFilter == 2) == n.StartsWith("a_c_", StringComparison.OrdinalIgnoreCase)) &&
                    (charSearch.Length == 0 || n.Contains(charSearch, StringComparison.OrdinalIgnoreCase))).ToList();
                Ui.TextDisabled($"{filt.Count:N0} of {names.Count:N0}");
                ImGui.BeginChild("##pedlist");
                foreach (var n in filt)
                    if (ImGui.Selectable(n, v.Shown == n))
                    {
                        // Picking from the list always restarts at outfit 0, and the name is
                        // mirrored into CharacterShown.
                        v.Show(n, 0);      // outfit 0
                        CharacterShown = n;
                    }
                ImGui.EndChild();
            }
            ImGui.EndChild();
            ImGui.SameLine();

            // Middle: the model, turning, zooming, the current animation above it
            float rightW = 320;
            var area = ImGui.GetContentRegionAvail();
            // The viewport takes the width left after the 320 px animation panel and an 8 px gap,
            // and leaves 64 px of height for the button row. Each side is kept at least 64 px.
            var vp = new Vector2(MathF.Max(64, area.X - rightW - 8), MathF.Max(64, area.Y - 64));
            ImGui.BeginGroup();
            int px = (int)vp.X, py = (int)vp.Y;
            nint srv = nint.Zero;
            // A render failure is shown as red text and leaves srv at zero, so the grey
            // placeholder rectangle is drawn instead of an image.
            try { srv = v.Shown is null ? nint.Zero : v.Render(px, py); }
            catch (Exception ex) { Ui.TextColored(new Vector4(1, .4f, .3f, 1), ex.Message); }
            gpu.BindBackBuffer();   // The viewer's own render left the back buffer: ImGui draws in it
            var origin = ImGui.GetCursorScreenPos();
            // The invisible button covers the viewport, so IsItemActive and IsItemHovered below
            // refer to the image area for both mouse buttons.
            ImGui.InvisibleButton("##charview", vp, ImGuiButtonFlags.MouseButtonLeft | ImGuiButtonFlags.MouseButtonRight);
            var draw = ImGui.GetWindowDrawList();
            if (srv != 0)
            {
                // SrvOf reuses one wrapper per native pointer, so the same texture does not get a
                // new view object every frame.
                draw.AddImage(imgui.IdOf(SrvOf(srv)), origin, origin + vp, new Vector2(0, 0), new Vector2(1, 1));
                CharacterImageShown = true;
            }
            else draw.AddRectFilled(origin, origin + vp, ImGui.GetColorU32(new Vector4(.12f, .13f, .15f, 1)));
            // Drag (left button) turns around, the mouse wheel zooms
            if (ImGui.IsItemActive() && ImGui.IsMouseDragging(ImGuiMouseButton.Left))
            {
                var d = ImGui.GetIO().MouseDelta;
                // Each pixel of horizontal drag subtracts 0.008 from Yaw, so a 100 px drag turns
                // by 0.8. Vertical drag changes Pitch by 0.006 per pixel, clamped to the range
                // -1.4 to 1.4.
                v.Yaw -= d.X * 0.008f;
                v.Pitch = Math.Clamp(v.Pitch - d.Y * 0.006f, -1.4f, 1.4f);
            }
            if (ImGui.IsItemHovered() && ImGui.GetIO().MouseWheel != 0)
                v.Distance *= MathF.Pow(0.88f, ImGui.GetIO().MouseWheel);
            var tl = origin + new Vector2(12, 10);
            if (v.Shown is null)
                draw.AddText(tl, 0xFFC8C8C8, "Pick a ped or an animal in the list.");
            else
            {
                draw.AddText(tl, 0xFFFFFFFF, v.Shown + (v.Outfit > 0 ? $"   outfit {v.Outfit}" : ""));
                var sub = tl + new Vector2(0, 18);
                // Loading text wins over an error, and the error wins over the stats line. Size.Z
                // is reported as the height in metres.
                draw.AddText(sub, 0xFFB0B0B0, v.IsLoading ? "reading..." : v.Error ?? $"{v.Size.Z:0.00} m tall  ·  {v.TriangleCount:N0} triangles");
                if (v.PlayingClip is not null)
                    draw.AddText(tl + new Vector2(0, 36), 0xFF80D0FF, $"{v.PlayingFile} / {v.PlayingClip}   " +
                        $"{v.ClipTime:0.00} / {v.ClipDuration:0.00} s");
            }
            draw.AddText(origin + new Vector2(12, vp.Y - NodeHead), 0xFF909090, "drag: turn around  ·  wheel: closer / further");
            if (v.Shown is not null)
            {
                if (ImGui.Button("Other outfit"))
                    v.Show(v.Shown, v.Outfit + 1);
                Theme.Tip("Another mix of the ped's clothes and heads (peds with several).");
                ImGui.SameLine();
                if (ImGui.Button("First outfit"))
                    v.Show(v.Shown, 0);
                ImGui.SameLine();
                if (ImGui.Button("Front view"))
                    v.ResetView();
                ImGui.SameLine();
                bool turn = v.AutoRotate;
                if (ImGui.Checkbox("Turn", ref turn))
                    v.AutoRotate = turn;
                ImGui.SameLine();
                int bg = v.Background;
                ImGui.SetNextItemWidth(130);
                // The combo index is stored as is in Background, so the order of the items defines
                // the values 0 to 4.
                if (ImGui.Combo("Background", ref bg, "Dark\0Grey\0Light\0Black\0Green (keying)\0"))
                    v.Background = bg;
                ImGui.SameLine();
                if (ImGui.Button("Copy name"))
                    ImGui.SetClipboardText(v.Shown);
            }
            ImGui.EndGroup();
            ImGui.SameLine();

            // Right: animations: the dictionary (a word search), then the clips, clicking one plays it on the ped
            ImGui.BeginChild("##anims", new Vector2(0, 0), ImGuiChildFlags.Borders);
            Ui.Label("Animation", Theme.TextDim);
            if (v.PlayingClip is not null)
            {
                if (ImGui.Button("Base pose (stop)", new Vector2(-1, 0)))
                {
                    v.Stop();
                    CharacterClip = null;
                }
                if (ImGui.Button("Copy for a script", new Vector2(-1, 0)))
                    ImGui.SetClipboardText($"TaskPlayAnim(ped, \"{v.PlayingFile}\", \"{v.PlayingClip}\", 8.0, -8.0, -1, 1, 0, false, false, false)");
                Theme.Tip("Copies the FiveM / GTA native call that plays this animation on a ped (dictionary + clip names).");
            }
            ImGui.SetNextItemWidth(-1);
            ImGui.InputTextWithHint("##animsearch", "Search a dictionary (e.g. amb@world_human_smoking)...", ref animSearch, 96);
            var files = v.AnimationFiles();
            if (files is null)
                Ui.TextDisabled("listing the game's animations...");
            else
            {
                // Fewer than two typed letters gives an empty list, so the full dictionary list is
                // never drawn. Otherwise the matches are capped at 300 per frame.
                var dicts = animSearch.Length < 2 ? files.Take(0).ToList()
                    : files.Where(f => f.Contains(animSearch, StringComparison.OrdinalIgnoreCase)).Take(300).ToList();
                if (animSearch.Length < 2)
                    Ui.TextDisabled($"{files.Count:N0} dictionaries: type 2 letters or more.");
                ImGui.BeginChild("##animfiles", new Vector2(-1, 220), ImGuiChildFlags.Borders);
                foreach (var f in dicts)
                    if (ImGui.Selectable(f, charAnimFile == f)) charAnimFile = f;
                ImGui.EndChild();
                if (charAnimFile is not null)
                {
                    Ui.Label(charAnimFile, Theme.TextDim);
                    // Clips returns null while the dictionary is still being read, which shows the
                    // waiting text until a later frame.
                    var clips = v.Clips(charAnimFile);
                    if (clips is null)
                        Ui.TextDisabled("reading its clips...");
                    else
                    {
                        if (clips.Count == 0)
                            Ui.TextDisabled("no clip in it.");
                        ImGui.BeginChild("##clips");
                        foreach (var c in clips)
                            if (ImGui.Selectable(c, v.PlayingFile == charAnimFile && v.PlayingClip == c))
                            {
                                v.Play(charAnimFile, c);
                                CharacterClip = c;
                            }
                        ImGui.EndChild();
                    }
                }
            }
            ImGui.EndChild();
            ImGui.End();
        }

        private ShaderResourceView SrvOf(nint p)
        {
            // The cache is keyed by the raw texture pointer and is only added to here, never
            // removed.
            if (!charSrvs.TryGetValue(p, out var s)) charSrvs[p] = s = new ShaderResourceView(p);
            return s;
        }

        // Public calls for scripts: show a ped and list / start the animations (Task 8).
        internal bool CharacterShow(string name)
        {
            // Mirrors the window: fails without a loaded map, otherwise creates the viewer if
            // needed and shows outfit 0.
            if (mapEngine is null || !mapEngine.HasMap) return false;
            charViewer ??= mapEngine.CreateCharacterViewer();
            charViewer.Show(name, 0);
            CharacterShown = name;
            return true;
        }
        /// <summary>
        /// These three return null until the viewer exists, and also while the viewer is still
        /// listing. Callers must handle null.
        /// </summary>
        internal IReadOnlyList<string> CharacterNames() => charViewer?.PedNames();
        internal IReadOnlyList<string> CharacterAnimFiles() => charViewer?.AnimationFiles();
        internal IReadOnlyList<string> CharacterClips(string file) => charViewer?.Clips(file);
        internal bool CharacterPlay(string file, string clip)
        {
            // Setting animSearch to the dictionary name makes the window's search list that
            // dictionary, because a name contains itself.
            charAnimFile = file;
            animSearch = file;
            // Returns false when no viewer has been created, since the comparison with true fails
            // on null.
            bool ok = charViewer?.Play(file, clip) == true;
            if (ok) CharacterClip = clip;
            return ok;
        }
        /// <summary>
        /// Reports loading when there is no viewer yet, so a script waiting on this keeps waiting
        /// until CharacterShow has run.
        /// </summary>
        internal bool CharacterLoading => charViewer?.IsLoading ?? true;
        internal string CharacterError => charViewer?.Error;

        // ----- GTA check window -----

        private void DrawChecker()
        {
            if (!checkOpen) return;
            ImGui.SetNextWindowSize(new Vector2(640, 440), ImGuiCond.FirstUseEver);
            ImGui.SetNextWindowPos(new Vector2(gpu.Width / 2f - 320, menuH + toolbarH + 60), ImGuiCond.FirstUseEver);
            if (!ImGui.Begin("GTA Check###gtacheck", ref checkOpen, ImGuiWindowFlags.NoSavedSettings))
            {
                ImGui.End();
                return;
            }
            // The counts come from the last RunGtaChecks result. The header reads ready when there
            // are no errors or warnings, even if info items remain.
            int errs = checkIssues.Count(i => i.Level == CheckLevel.Error);
            int warns = checkIssues.Count(i => i.Level == CheckLevel.Warning);
            int fixable = checkIssues.Count(i => i.Fix is not null);
            Ui.TextColored(errs > 0 ? new Vector4(1, .4f, .35f, 1) : warns > 0 ? Theme.Gold : new Vector4(.45f, .9f, .5f, 1),
                errs + warns == 0 ? "Ready for GTA" : $"{errs} error(s), {warns} warning(s)");
            // The two buttons take about 230 px, so offsetting by that amount from the free width
            // right-aligns them.
            ImGui.SameLine(ImGui.GetContentRegionAvail().X - 230);
            if (ImGui.Button("Check again", new Vector2(100, 0)))
                RunGtaChecks();
            ImGui.SameLine();
            // BeginDisabled and EndDisabled both test the same fixable value taken before the
            // click, so the pair stays balanced in this frame.
            if (fixable == 0) ImGui.BeginDisabled();
            bool fa = ImGui.Button($"Fix all ({fixable})", new Vector2(120, 0));
            TutRect("chk:fixall");
            if (fa)
            {
                List<string> done = null;
                // FixAll runs as one undo step, and every object is touched afterwards. If FixAll
                // throws, Do reports the error, done stays null and the count reads 0.
                Do("GTA fix all", () =>
                {
                    done = GtaChecker.FixAll(Scene);
                    foreach (var o in Scene.Objects)
                        o.Touch();
                });
                RunGtaChecks();
                SetStatus($"{done?.Count ?? 0} fix(es) applied.");
            }
            if (fixable == 0) ImGui.EndDisabled();
            Ui.TextDisabled("Rules: shell in limbo, collision on the shell, DDS 1024 + mipmaps, shared pivot, vertex colours green / white / red.");
            ImGui.Separator();

            ImGui.BeginChild("##issues");
            // Issues without a group are shown under General.
            foreach (var group in checkIssues.GroupBy(i => i.Group ?? "General"))
            {
                ImGui.SetNextItemOpen(true, ImGuiCond.Once);
                if (Ui.Header($"{group.Key}  ({group.Count()})"))
                {
                    int n = 0;
                    foreach (var iss in group)
                    {
                        // Group key plus a running index gives each issue row its own ID, so
                        // identical fix labels in one group do not clash.
                        ImGui.PushID(group.Key + n++);
                        var col = iss.Level switch { CheckLevel.Error => new Vector4(1, .35f, .3f, 1), CheckLevel.Warning => Theme.Gold, _ => new Vector4(.55f, .75f, 1, 1) };
                        var dl = ImGui.GetCursorScreenPos();
                        ImGui.GetWindowDrawList().AddCircleFilled(dl + new Vector2(6, ImGui.GetTextLineHeight() * .55f), 4, ImGui.ColorConvertFloat4ToU32(col));
                        ImGui.Dummy(new Vector2(14, 0));
                        ImGui.SameLine();
                        // Reserve a button column on the right if there's something to fix
                        float btnW = iss.Fix is null ? 0 : 170;
                        float right = ImGui.GetCursorPosX() + ImGui.GetContentRegionAvail().X;
                        ImGui.PushTextWrapPos(ImGui.GetCursorPosX() + ImGui.GetContentRegionAvail().X - btnW - 8f);
                        ImGui.TextUnformatted(iss.Message);
                        ImGui.PopTextWrapPos();
                        // Clicking the message of an issue tied to an object makes that object the
                        // only selection and the active one, then frames it.
                        if (iss.ObjectId >= 0 && ImGui.IsItemClicked())
                        {
                            Selected.Clear();
                            Selected.Add(iss.ObjectId);
                            ActiveId = iss.ObjectId;
                            SelectionChanged();
                            FrameSelection();
                        }
                        if (iss.ObjectId >= 0 && ImGui.IsItemHovered()) ImGui.SetTooltip("Click to select and frame it");
                        if (iss.Fix is not null)
                        {
                            // Right-align the fix button on the issue's line
                            ImGui.SameLine(right - btnW);
                            if (ImGui.Button(iss.FixLabel, new Vector2(btnW, 0)))
                            {
                                string r = null;
                                // The issue is copied to a local, which the lambda passed to Do
                                // captures.
                                var issue = iss;
                                Do(iss.FixLabel, () =>
                                {
                                    r = issue.Fix();
                                    foreach (var o in Scene.Objects)
                                        o.Touch();
                                });
                                SetStatus(r);
                                RunGtaChecks(); // rerun to refresh the list
                                // The break below skips the PopID at the end of the loop, so the
                                // ID is popped here to keep the ID stack balanced.
                                ImGui.PopID();
                                break;  // the list has changed, leave this group
                            }
                        }
                        ImGui.PopID();
                    }
                }
            }
            ImGui.EndChild();
            ImGui.End();
        }

        // ----- copy / paste between scenes -----

        /// <summary>Number of objects in the copy buffer.</summary>
        public int ClipboardCount => clipObjects?.Count ?? 0;

        /// <summary>Copies the selection (and its children) into the copy buffer.</summary>
        public void CopySelection()
        {
            if (Selected.Count == 0)
            {
                SetStatus("Select the objects to copy first.");
                return;
            }
            // Selected ids that no longer resolve to an object are dropped.
            var roots = Selected.Select(Scene.Find).Where(o => o is not null).ToList();
            var all = new List<SceneObject>();
            var seen = new HashSet<int>();
            // Each root is followed by all its descendants. The seen set keeps an object once, for
            // example a child that was also selected along with its parent.
            foreach (var root in roots)
                foreach (var o in Scene.Descendants(root).Prepend(root))
                    if (seen.Add(o.Id))
                        all.Add(o);
            clipObjects = all.Select(o =>
            {
                var c = o.Clone();
                // A clone whose parent was not copied becomes a root, so the buffer never points
                // at objects outside it.
                if (c.ParentId >= 0 && !seen.Contains(c.ParentId)) c.ParentId = -1;
                return c;
            }).ToList();

            // The materials the copied meshes use
            var used = new HashSet<int>(all.SelectMany(o => o.Mesh.Faces.Select(f => (int)f.MatId)));
            clipMaterials = Scene.Materials.Where(m => used.Contains(m.Id)).Select(m => m.Clone()).ToList();
            SetStatus($"Copied {clipObjects.Count} object(s) - Ctrl+V pastes them (also in the other mode), Ctrl+Shift+V around the 3D cursor");
        }

        /// <summary>Copies the selection, then removes it from the scene.</summary>
        public void CutSelection()
        {
            if (Selected.Count == 0)
            {
                SetStatus("Select the objects to cut first.");
                return;
            }
            CopySelection();
            // The count is read before DeleteSelection, because deleting changes the selection.
            int n = ClipboardCount;
            DeleteSelection();
            SetStatus($"Cut {n} object(s) - Ctrl+V pastes them (also in the other mode), Ctrl+Shift+V around the 3D cursor");
        }

        /// <summary>Pastes the copy buffer: at the place of the copy, or around the 3D cursor.</summary>
        public void PasteClipboard(bool atCursor = false)
        {
            if (clipObjects is not { Count: > 0 })
            {
                SetStatus("Nothing copied yet (Ctrl+C on selected objects).");
                return;
            }
            var pasted = new List<SceneObject>();
            Do("Paste", () =>
            {
                // Materials: reuse an equal one in the scene (name, shader, texture), otherwise add it
                var matMap = new Dictionary<int, int>();
                foreach (var m in clipMaterials)
                {
                    // A material counts as equal when name, shader and diffuse texture all match.
                    // Otherwise a clone is added under the next free material id.
                    var existing = Scene.Materials.FirstOrDefault(x =>
                        x.Name == m.Name && x.Shader == m.Shader && x.DiffuseTexture == m.DiffuseTexture);
                    if (existing is not null) matMap[m.Id] = existing.Id;
                    else
                    {
                        var added = m.Clone();
                        added.Id = Scene.NextMaterialId++;
                        Scene.Materials.Add(added);
                        matMap[m.Id] = added.Id;
                    }
                }
                // The ids of the pasted copies, given before adding them (the child links use them)
                var idMap = new Dictionary<int, int>();
                // New ids are reserved for every copy before any is added, so a child can map its
                // parent's new id whatever the order of the buffer.
                foreach (var o in clipObjects) idMap[o.Id] = Scene.NextObjectId++;

                // Where the pasted copies go: centred on the cursor, keeping the same spacing
                var offset = Vector3.Zero;
                if (atCursor)
                {
                    var lo = new Vector3(float.MaxValue);
                    var hi = new Vector3(float.MinValue);
                    foreach (var o in clipObjects)
                    {
                        lo = Vector3.Min(lo, o.Position);
                        hi = Vector3.Max(hi, o.Position);
                    }
                    // The offset moves the centre of the positions' bounding box onto the 3D
                    // cursor. For example, positions (0,0,0) and (4,0,2) give a centre of (2,0,1),
                    // so with the cursor at (10,0,0) every object moves by (8,0,-1).
                    offset = Cursor3D - (lo + hi) * 0.5f;
                }

                // The pasted roots end up selected
                Selected.Clear();
                foreach (var src in clipObjects)
                {
                    var o = src.Clone();
                    o.Id = idMap[src.Id];
                    // The parent link follows the new id when the parent was pasted too, and is
                    // cleared otherwise.
                    o.ParentId = src.ParentId >= 0 && idMap.TryGetValue(src.ParentId, out var p) ? p : -1;
                    foreach (var f in o.Mesh.Faces)
                        f.MatId = matMap.TryGetValue(f.MatId, out var m) ? m : 0;
                    // A pasted copy is a new object: no map archetype, no placement key
                    o.Gta.MapArchetype = null;
                    o.InstanceKey = null;
                    o.Position += offset;
                    // In map mode, an object without a folder goes into MapBuildFolder, and any
                    // folder not yet listed in the scene is added.
                    if (MapMode && string.IsNullOrEmpty(o.Folder))
                        o.Folder = MapBuildFolder;
                    if (!string.IsNullOrEmpty(o.Folder) && !Scene.Folders.Contains(o.Folder))
                        Scene.Folders.Add(o.Folder);
                    if (Scene.Objects.Any(x => string.Equals(x.Name, o.Name, StringComparison.OrdinalIgnoreCase)))
                        o.Name = Scene.UniqueName(System.Text.RegularExpressions.Regex.Replace(o.Name, @"\d{3}$", ""));
                    o.Touch();
                    Scene.Objects.Add(o);
                    pasted.Add(o);
                    if (o.ParentId < 0) Selected.Add(o.Id);   // only the roots, the children follow them
                }
                // The selection level is forced back to whole objects, and the first pasted object
                // becomes the active one.
                Level = SubObject.Object;
                if (pasted.Count > 0) ActiveId = pasted[0].Id;
            });
            // MapAdopt runs after Do, once the paste is already recorded as an undo step.
            foreach (var o in pasted)
                MapAdopt(o);
            SetStatus($"Pasted {pasted.Count} object(s)" + (atCursor ? " around the 3D cursor" : " at their place"));
        }

        /// <summary>Records an undo point, runs the edit, then validates it.</summary>
        private void Do(string name, Action action)
            {
                // The undo point is recorded before the edit, so undo restores the scene as it was
                // before the action.
                Undo.Record(name, Scene);
                // lastAdd is cleared on every edit.
                lastAdd = null;
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    // A failing action is reported in the status bar instead of being thrown.
                    // EditDone and the dirty flag still run after it, whatever the action changed
                    // before failing.
                    SetStatus(name + " failed: " + ex.Message);
                }
                Undo.EditDone(Scene);
                Dirty = true;
            }
    }
}
