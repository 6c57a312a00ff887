using System.Numerics;
using ImGuiNET;
using WelreTo.Core.Addons;
using WelreTo.Editor;
using WelreTo.Core;
using WelreTo.Core.Gta;
using WelreTo.Core.Gta.Game;
using WelreTo.Core.Gta.Library;
using WelreTo.Core.Gta.Map;
using WelreTo.Core.Mesh;
using WelreTo.Core.Scenes;
using WelreTo.Core.Tools;
using WelreTo.Core.Tools.Modular;
using WelreTo.Rendering;
using WelreTo.UI;
using SharpDX.Direct3D11;
using Buffer = SharpDX.Direct3D11.Buffer;
using MapDoc = WelreTo.Core.Gta.Map.MapDocument;
using Modular = WelreTo.Core.Tools.Modular;

namespace WelreTo.Editor;

public sealed partial class EditorApp : IDisposable, IAddonHost
{
    /// <summary>Rebuild a detected vanilla room as a reusable editable room (§6): every
    /// authored prop inside it, with its position and height rebased to the room, the
    /// room's shell footprint as the rectangle, captured under the room's name.</summary>
    private void CopyVanillaRoom(Modular.VanillaInterior vi, int roomIndex, SceneObject target)
    {
        var (rname, rmin, rmax) = vi.Rooms[roomIndex];
        var entities = vi.Entities.Where(e => e.Room == rname).ToList();
        var reusable = entities.Where(e => Modular.PropCategories.Reusable(e.Archetype, e.Size, null)).ToList();
        float floor = rmin.Z;
        // Only items taller than 0.3 m count as floor candidates. Their bottoms are grouped to 0.1
        // m, and the level with the largest combined footprint wins. For example, bottoms at 0.02
        // and 0.04 both round to 0.0.
        var floorZs = reusable
            .Where(e => e.Size.Z > 0.3f)
            .GroupBy(e => MathF.Round((e.Position.Z + e.BoxMin.Z) * 10f) / 10f)
            .Select(g => (z: g.Key, area: g.Sum(e => e.Size.X * e.Size.Y)))
            .OrderByDescending(g => g.area).ToList();
        // pick the structural floor (not a rug or mattress) for the z=0 baseline, falling
        // back to the lowest item in the room if nothing qualifies as a floor
        if (floorZs.Count > 0)
            floor = floorZs[0].z;
        else if (entities.Count > 0)
            floor = entities.Min(e => e.Position.Z + e.BoxMin.Z);
        var kept = new List<Modular.VanillaEntity>();
        var builtin = new List<string>();
        // Items go from lowest to highest so that a support is already in kept before anything
        // resting on it is tested.
        foreach (var e in reusable.OrderBy(e => bic(e).Item1.Z))
        {
            var (emin, emax) = bic(e);
            // A bottom within 0.15 m of the floor counts as standing on it.
            bool onFloor = MathF.Abs(emin.Z - floor) < 0.15f;
            // A wall piece is thinner than 0.15 m on one axis and has its bottom between 0.8 and
            // 2.6 m above the floor.
            bool wallMounted = (emax.X - emin.X < 0.15f || emax.Y - emin.Y < 0.15f)
                && emin.Z - floor > 0.8f && emin.Z - floor < 2.6f;
            // An item rests on a kept one when its bottom is within 0.12 m of that item's top and
            // the two footprints overlap in X and Y.
            bool onTop = kept.Any(k =>
            {
                var (kmin, kmax) = bic(k);
                return MathF.Abs(kmax.Z - emin.Z) < 0.12f
                    && emin.X < kmax.X && emax.X > kmin.X && emin.Y < kmax.Y && emax.Y > kmin.Y;
            });
            if (onFloor || wallMounted || onTop) kept.Add(e);
            // anything else stood on the donor interior's built-in furniture; left out with a note.
            else builtin.Add(e.Archetype);
        }
        reusable = kept;
        // X and Y are taken from the room's min corner, while Z is taken from the chosen floor
        // rather than rmin.Z.
        var tpl = Modular.RoomTemplate.Capture(rname, new Vector2(rmax.X - rmin.X, rmax.Y - rmin.Y),
            reusable.Select(e => (e.Archetype, new Vector3(e.Position.X - rmin.X, e.Position.Y - rmin.Y, e.Position.Z - floor),
                YawOf(e.Rotation), e.BoxMin, e.BoxMax, e.Set)), 0.5f);
        ApplyTemplate(tpl, target);
        if (builtin.Count > 0)
        {
            // modTplNotes was just replaced by ApplyTemplate, so these notes are added to that
            // run's notes.
            modTplNotes!.AddRange(builtin.Distinct().Select(d => d + ": stood on that interior's built-in furniture"));
            modStatus += $" {builtin.Count} left out: they stood on built-in furniture of {vi.Name}.";
        }
    }

    private static float YawOf(Quaternion q)
    {
        // Yaw is the heading of the rotated +X axis in the XY plane. Any pitch or roll is dropped.
        Vector3 f = Vector3.Transform(Vector3.UnitX, q);
        return MathF.Atan2(f.Y, f.X);
    }

    private void ApplyTemplate(Modular.RoomTemplate tpl, SceneObject room)
    {
        // Applying = build at the room, measured in metres inside its bounds. The
        // doorway clearances must be in the same frame: those overlapping the room,
        // relative to its corner.
        var (mn, mx) = room.WorldBounds();
        var rm = new Vector2(mx.X - mn.X, mx.Y - mn.Y);
        // A door clearance is kept only if it overlaps the room's bounds strictly. Gaps that
        // merely touch an edge are ignored.
        var gaps = ShellDoors()
            .Select(d => ModularCheck.Clearance(d))
            .Where(c => c.Item2.X > mn.X && c.Item1.X < mx.X && c.Item2.Y > mn.Y && c.Item1.Y < mx.Y)
            .Select(c => (new Vector2(c.Item1.X - mn.X, c.Item1.Y - mn.Y), new Vector2(c.Item2.X - mn.X, c.Item2.Y - mn.Y)))
            .ToList();
        modTplNotes = [];
        var placed = tpl.Apply(rm, modTplNotes, gaps);
        // Template positions are in the room's frame, so they are shifted back by the room's world
        // min corner, Z included.
        var items = placed.Select(p => (p.Archetype, new Vector3(mn.X + p.Position.X, mn.Y + p.Position.Y, mn.Z + p.Position.Z),
            Quaternion.CreateFromAxisAngle(Vector3.UnitZ, p.Yaw), p.Set, ModularFolder + "/" + room.Name, false)).ToList();
        QueueModularProps(items);
        modStatus = $"{tpl.Name} into {room.Name}: {placed.Count} placed" +
            (modTplNotes.Count > 0 ? $", {modTplNotes.Count} left out: " + string.Join("; ", modTplNotes.Take(6)) : ".");
    }

    /// <summary>One library prop at the given point, or at the 3D cursor when there is
    /// none; it is snapped to the placement settings when it arrives.</summary>
    private void PlaceLibraryProp(Modular.LibraryProp p, Vector3? at = null)
    {
        var pos = at ?? Cursor3D;
        QueueModularProps([(p.Archetype, pos, Quaternion.Identity, "", ModularFolder, true)]);
    }

    /// <summary>Queue named archetypes for placement and load their game geometry off
    /// the UI thread; <see cref="PumpModularLoad"/> places them once loaded.</summary>
    private void QueueModularProps(List<(string arch, Vector3 pos, Quaternion rot, string eset, string folder, bool snap)> items)
    {
        if (items.Count == 0 || game == null) return;
        if (modPending != null) modPending.AddRange(items);
        else modPending = [.. items];
        // Only one load runs at a time. Items queued while it runs wait in modPending, and any
        // archetype outside modLoadNames is requeued when the batch is pumped.
        if (modLoad != null) return;
        var g = game;
        var names = modPending.Select(x => x.arch).Distinct().ToList();
        // This records which archetypes this batch actually asked for. PumpModularLoad uses it to
        // tell "failed to load" apart from "queued after the batch started".
        modLoadNames = names.ToHashSet();
        modLoad = Task.Run(() =>
        {
            var res = new Dictionary<string, ArchLoad>();
            g.BuildTypeIndex();
            // Names load on up to four threads at once. Each result is written under a lock on
            // res, because a plain Dictionary can't take concurrent writes.
            System.Threading.Tasks.Parallel.ForEach(names, new System.Threading.Tasks.ParallelOptions { MaxDegreeOfParallelism = 4 }, n =>
            {
                try
                {
                    uint h = MapDoc.Hash(n);
                    var l = LoadArchetype(g, h, g.FindModel(h), null, null);
                    if (l?.Mesh != null && l.Mesh.Faces.Count > 0) lock (res) res[n] = l;
                }
                catch { }
            });
            return res;
        });
    }

    private void PumpModularLoad()
    {
        if (modLoad == null || !modLoad.IsCompleted) return;
        // If the task faulted, every pending prop counts as missing rather than rethrowing on the
        // UI thread.
        var loads = modLoad.Exception == null ? modLoad.Result : [];
        var pl = modPending ?? [];
        // Both fields are cleared before the requeue at the end, so QueueModularProps can start a
        // fresh load for the leftovers.
        modPending = null; modLoad = null;
        // props added to the library since this batch was queued can't have loaded: they
        // go around again next frame instead of being reported as "not found in the game"
        var later = pl.Where(p => !modLoadNames!.Contains(p.arch)).ToList();
        pl = pl.Where(p => modLoadNames!.Contains(p.arch)).ToList();
        int made = 0, missing = 0;
        var made_ = new List<SceneObject>();
        Do("Place game props", () =>
        {
            var idx = new Dictionary<string, (PolyMesh mesh, string key)>();
            foreach (var (arch, pos, rot, eset, folder, snap) in pl)
            {
                if (!loads.TryGetValue(arch, out var l)) { missing++; continue; }
                // The mesh and instance key are built once per archetype per batch. Every copy of
                // the same prop shares them, e.g. five chairs give one mesh clone and one key.
                if (!idx.TryGetValue(arch, out var ix))
                {
                    // remap material ids onto the scene's material table (reuse an existing
                    // material by name+shader, otherwise adopt a copy of the GTA one), so each
                    // object keeps its own textures.
                    var mesh = l.Mesh!.Clone();
                    var map = new int[l.R.Materials.Count];
                    for (int k = 0; k < map.Length; k++)
                    {
                        var m = l.R.Materials[k];
                        var mat = Scene.Materials.FirstOrDefault(x => x.Name == m.Name && x.Shader == m.Shader);
                        if (mat == null)
                        {
                            mat = m.Clone();
                            mat.Id = Scene.NextMaterialId++;
                            Scene.Materials.Add(mat);
                        }
                        map[k] = mat.Id;
                    }
                    foreach (var f in mesh.Faces)
                        f.MatId = f.MatId >= 0 && f.MatId < map.Length ? map[f.MatId] : map.Length > 0 ? map[0] : 0;
                    idx[arch] = ix = (mesh, Scene.NewInstanceKey());
                }
                if (!Scene.Folders.Contains(folder)) Scene.Folders.Add(folder);
                var o = Scene.Add(arch, ix.mesh, pos);
                o.Name = NextName(arch);
                o.Folder = folder;
                o.Rotation = rot;
                o.InstanceKey = ix.key;
                o.Gta.GameArchetype = arch;
                o.Gta.Role = GtaRole.Prop;
                o.Gta.NoAutoCollision = true;           // props don't collide
                // placed props get no prop collision either
                o.Gta.PropCollision = GtaPropCollision.None;
                o.Gta.EntitySet = eset ?? "";
                // dropped props snap to the placement settings; template props keep their place
                if (snap) SnapProp(o);
                made++;
                made_.Add(o);
            }
            // Only a batch of 1 to 50 props becomes the selection. A large template apply leaves
            // the current selection alone.
            if (made_.Count > 0 && made_.Count <= 50)
            {
                Selected.Clear();
                foreach (var o in made_) Selected.Add(o.Id);
                SelectionChanged();
            }
        });
        renderer.Collect(Scene);
        modStatus = $"{made} game prop(s) placed" + (missing > 0 ? $", {missing} not found in the game files" : "") + ".";
        // The requeue runs after the status text is set, so the next batch's status replaces this
        // one.
        if (later.Count > 0) QueueModularProps(later);
    }

    /// <summary>Drops a library prop onto the viewport it was let go over, at the surface
    /// under the mouse (ground fallback otherwise).</summary>
    private void ModularDropOnView()
    {
        // The drop happens on the first frame after the left button is released. modDrag is
        // cleared even if the drop is then refused.
        if (modDrag == null || ImGui.IsMouseDown(ImGuiMouseButton.Left)) return;
        var p = modDrag; modDrag = null;
        // Releasing over any ImGui window cancels the drop instead of placing the prop behind the
        // panel.
        if (ImGui.IsWindowHovered(ImGuiHoveredFlags.AnyWindow)) return;
        var mp = Input.Mouse;
        // Viewports with zero width are skipped, so a collapsed view can't catch the drop.
        var v = Viewports.FirstOrDefault(v => mp.X >= v.X && mp.X < v.X + v.W && mp.Y >= v.Y && mp.Y < v.Y + v.H && v.W > 0);
        if (v == null) return;
        var ray = RayAt(v, mp);
        Vector3 at = default;
        // Only game props are hit-tested, so a drop lands on furniture but not on shell geometry.
        var hit = Picking.PickObject(Scene, ref ray, o => o.Gta.GameArchetype != null); // drop onto game props
        if (hit != null) at = hit.Value.Point;
        else if (!Picking.RayGround(ref ray, 0, out at)) return;
        PlaceLibraryProp(p, at);
    }

    private void ModPlacement()
    {
        ImGui.Checkbox("Snap to the grid", ref modSnapGrid);
        ImGui.SameLine();
        ImGui.SetNextItemWidth(90);
        ImGui.DragFloat("##mgrid", ref modGrid, 0.05f, 0.05f, 5f, "%.2f m");
        ImGui.SameLine();
        ImGui.Checkbox("On the floor", ref modSnapFloor);
        ImGui.SameLine();
        ImGui.Checkbox("Back against the wall", ref modSnapWall);
        Theme.Tip("Applied to every prop dropped from the library, and to the selection with Snap now.");
        ImGui.Checkbox("Red flags in the views", ref modShowFlags);
        Theme.Tip("A prop through a wall, out of the shell or in the free space in front of a door gets a red box.");
        ImGui.Separator();
        var sel = SelObjects().Where(o => o.Mesh != null).ToList();
        Ui.TextDisabled(sel.Count == 0 ? "Select props in the view." : $"{sel.Count} selected");
        if (sel.Count == 0) return;
        if (ImGui.Button("Snap now")) Do("Snap props", () => { foreach (var o in sel) SnapProp(o); });
        ImGui.SameLine();
        Ui.TextDisabled("Turn");
        foreach (var (t, deg) in ((string[])["-90", "-15", "+15", "+90"])
            .Select(t => (t, v: float.Parse(t, System.Globalization.CultureInfo.InvariantCulture))))
        {
            ImGui.SameLine();
            if (ImGui.Button(t + "°##rot" + t)) Do("Turn props", () => { foreach (var o in sel) TurnAboutCentre(o, deg * MathF.PI / 180); });
        }
        if (ImGui.Button("Duplicate")) DuplicateProps(sel);
        Theme.Tip("A copy of each selected prop, one grid step aside, same set and folder");
        Ui.TextDisabled("Align");
        foreach (var (t, ax, mode) in new (string t, int ax, int mode)[]
            { ("Left", 0, -1), ("Centre X", 0, 0), ("Right", 0, 1), ("Front", 1, -1), ("Centre Y", 1, 0), ("Back", 1, 1) })
        {
            ImGui.SameLine();
            if (ImGui.Button(t + "##al")) Do("Align props", () => AlignProps(sel, ax, mode));
        }
        Ui.TextDisabled("Spread evenly");
        ImGui.SameLine();
        if (ImGui.Button("Along X")) Do("Spread props", () => SpreadProps(sel, 0));
        ImGui.SameLine();
        if (ImGui.Button("Along Y")) Do("Spread props", () => SpreadProps(sel, 1));

        // §6.1 feedback: what the current placement means, as text (the flags in
        // the views say it spatially).
        var rooms = ShellRooms();
        var doors = ShellDoors();
        // The text report stops at eight props to keep the panel short.
        foreach (var o in sel.Take(8))
        {
            var it = Placed(o);
            var r = rooms.Count > 0 ? ModularCheck.RoomOf(it, rooms) : null;
            // With no shell rooms there is nothing to check against, so the report says no
            // problem.
            var why = rooms.Count > 0 ? ModularCheck.Check(it, rooms, doors) : PlaceProblem.None;
            var tone = why == PlaceProblem.None ? Theme.TextDim : new Vector4(1f, 0.42f, 0.38f, 1f);
            Ui.TextColored(tone, $"{o.Name}: room {r?.Name ?? "none"}{(string.IsNullOrEmpty(o.Gta.EntitySet) ? "" : ", set " + o.Gta.EntitySet)} · {ModularCheck.Describe(why)}");
        }
    }
}
