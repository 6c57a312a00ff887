using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Windows.Forms;
using ImGuiNET;
using WelreTo.Core.Addons;
using WelreTo.Core.Gta.Map;
using WelreTo.Core.Scenes;

namespace WelreTo.Editor;

/// <summary>
/// The whole editor: viewports (any layout), scene, selection and the panels drawn over them.
/// </summary>
public sealed partial class EditorApp : IDisposable, IAddonHost {
    /// <summary>
    /// Writes all YMAP documents as .ymap files. In a resource folder the original file is rewritten
    /// (editing an external map touches the original), otherwise everything goes to the build folder.
    /// </summary>
    public int SaveMaps(string dirOverride = null) {
        string dir = dirOverride ?? (stream != null ? StreamResourceDir() : MapOutputDir());
        // With no override and an open resource, new maps go into that resource's own folder
        // instead of a stream subfolder.
        string streamDir = dirOverride == null && stream != null ? stream.Folder : Path.Combine(dir, "stream");
        int saved = 0;
        List<string> errors = [];
        foreach (var d in mapDocs.Values.ToList()) {
            SyncMapDoc(d, true);
            if (!d.Modified) continue;
            // FromGame documents are still written even when empty, since their emptiness is
            // itself a change.
            if (d.Entities.Count == 0 && d.CarGens.Count == 0 && d.OccluderBoxes.Count == 0
                && d.OccludeModels.Count == 0 && !d.FromGame) {
                d.Modified = false;    // everything was deleted: nothing to declare for it
                continue;
            }
            try {
                byte[] data = d.Save(h => archSlots.TryGetValue(h, out var s) ? (s.Min, s.Max) : null);
                // An existing file is overwritten in place only on a normal save; an override
                // always writes a new copy under the stream folder.
                string path = dirOverride == null && d.FilePath != null && File.Exists(d.FilePath)
                    ? d.FilePath
                    : Path.Combine(streamDir, d.Name + ".ymap");
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllBytes(path, data);
                d.FilePath = path;
                saved++;
            } catch (Exception ex) { errors.Add(d.Name + ": " + ex.Message); }
        }
        saved += SaveInteriors(streamDir, errors, dirOverride == null && stream != null);
        saved += SaveMapBuild(dir, errors);
        // The manifest is written only when something was saved and neither manifest name exists,
        // so an existing resource keeps its own.
        if (saved > 0 && !File.Exists(Path.Combine(dir, "fxmanifest.lua")) && !File.Exists(Path.Combine(dir, "__resource.lua")))
            File.WriteAllText(Path.Combine(dir, "fxmanifest.lua"),
                "fx_version 'cerulean'\ngame 'gta5'\nthis_is_a_map 'yes'\n\nauthor 'Example Studio'\ndescription 'Map made with Landenor'\n");
        mapDeleted.Clear();
        SetStatus(errors.Count > 0 ? "Map save: " + string.Join(" | ", errors) : saved > 0 ? $"{saved} .ymap saved in {dir}" : "No map change to save.");
        return saved;
    }

    /// <summary>Opens a .ymap the studio did not produce itself and makes it available and active.</summary>
    public void OpenYmapFile(string path) {
        try {
            var d = MapDocument.Load(File.ReadAllBytes(path), Path.GetFileName(path), StreamName);
            d.FilePath = path;
            mapPinned.Add(d.Name);    // an external file stays good entire even without its entities
            AddMapDoc(d);
            mapActive = d.Name;
            FrameMapDoc(d);
            SetStatus($"{d.Name}: {d.Entities.Count} entities.");
        } catch (Exception ex) { SetStatus("Could not open " + Path.GetFileName(path) + ": " + ex.Message); }
    }

    void FrameMapDoc(MapDocument d) {
        if (d.Entities.Count == 0) return;
        var min = d.Entities.Select(e => e.Position).Aggregate(Vector3.Min);
        var max = d.Entities.Select(e => e.Position).Aggregate(Vector3.Max);
        var c = Viewports[ActiveViewport].Camera;
        c.Target = (min + max) * 0.5f;
        // The distance is 0.8 of the bounds diagonal clamped to 20..1500, e.g. a 100 m spread
        // gives 80; a single entity gives 20.
        c.Distance = Math.Clamp((max - min).Length() * 0.8f, 20, 1500);
    }

    public void GoTo(Vector3 p) {
        var c = Viewports[ActiveViewport].Camera;
        if (c.Ortho) { c.Kind = ViewKind.Perspective; c.Ortho = false; }    // the target is only seen from a free camera
        c.Target = p;
        c.Distance = 70;
    }

    public void StartPlacement(string archetype) {
        if (!MapMode) SetMapMode(true);
        if (placeGhost >= 0) EndPlacement();
        placeArchetype = archetype.ToLowerInvariant();
        // New props go into the active interior when one is open and known, otherwise into the
        // active map document.
        string folder = interiorActive != null && interiors.ContainsKey(interiorActive) ? interiorActive : ActiveDoc().Name;
        Undo.Record("Place " + placeArchetype, Scene, false);
        uint h = MapDocument.Hash(placeArchetype);
        var slot = Slot(h, placeArchetype);
        var obj = new SceneObject {
            Id = Scene.NextObjectId++, Name = placeArchetype,
            Mesh = slot.Mesh ?? Placeholder(slot),
            Position = MapFocus(), Folder = folder,
            InstanceKey = "map:" + h.ToString("X8"), WireColour = new Vector3(1, 0.8f, 0.3f)
        };
        obj.Gta.MapArchetype = placeArchetype;
        obj.Gta.Role = GtaRole.MapProp;
        if (PlaceRandomYaw) placeYaw = Random.Shared.NextSingle() * 360f;
        Scene.Objects.Add(obj);
        placeGhost = obj.Id;
        Selected.Clear();
        Selected.Add(obj.Id);
        ActiveId = obj.Id;
        SelectionChanged();
        SetStatus("Placing " + placeArchetype + ": click to drop (again and again), wheel or R turns, Esc / right click stops.");
    }

    void EndPlacement() {
        if (placeGhost < 0) return;
        int id = placeGhost;
        placeGhost = -1;
        Scene.Objects.RemoveAll(o => o.Id == id);
        Selected.Remove(id);
        // The ghost's undo step, recorded in StartPlacement, is dropped so a cancelled placement
        // leaves no history entry.
        Undo.DropLast();
        SelectionChanged();
        SetStatus("Placement finished.");
    }

    bool MapPick(Viewport vp, Vector2 mouse, int skip, out Vector3 point, out Vector3 normal) {
        point = default; normal = Vector3.UnitZ;
        var ray = RayAt(vp, mouse);
        var hit = GpuPickMap(vp, mouse, o => o.Id == skip);
        // A negative face means only bounds were hit, so there is no face normal and the default
        // up normal is kept.
        if (hit is { Face: < 0 }) { point = hit.Value.Point; return true; }     // bounds fallback: floor
        if (hit != null) {
            var h = hit.Value;
            point = h.Point;
            var local = h.Object.Mesh.FaceNormal(h.Face);
            Matrix4x4.Invert(h.Object.World, out var inv);
            // Normals go through the inverse transpose so non-uniform scale does not skew them.
            var nn = Vector3.TransformNormal(local, Matrix4x4.Transpose(inv));
            // A degenerate normal (near zero length) falls back to straight up.
            normal = nn.LengthSquared() > 1e-12f ? Vector3.Normalize(nn) : Vector3.UnitZ;
            if (Vector3.Dot(normal, ray.Direction) > 0) normal = -normal;    // always facing the camera
            return true;
        }
        // Nothing hit: the ray is cut at the height of the map focus.
        return Picking.RayGround(ref ray, MapFocus().Z, out point);
    }

    /// <summary>Rotation of the prop: resting on its surface (face) or standing up (global), then the yaw.</summary>
    Quaternion SurfaceRotation(Vector3 n, float yawDeg) {
        var yaw = Quaternion.CreateFromAxisAngle(Vector3.UnitZ, yawDeg * MathF.PI / 180f);
        if (!PlaceAlign) return yaw;
        bool vertical = MathF.Abs(n.Z) < 0.5f;
        // Any hit face that is not a wall (|n.Z| >= 0.5) takes this branch even in global mode;
        // mode 1 applies it to walls too.
        if (PlaceAlignMode == 1 || !vertical) {    // lie flat on the hit face (local +Z onto the normal)
            var axis = Vector3.Cross(Vector3.UnitZ, n);
            float len = axis.Length();
            float c = Vector3.Dot(Vector3.UnitZ, n);
            // A normal parallel to Z leaves no rotation axis: +Z needs none, -Z is turned half a
            // turn about X. Otherwise the angle comes from atan2(|Z×n|, Z·n), e.g. n=(0,0.6,0.8)
            // gives about 36.9°.
            var q = len < 1e-5f
                ? (c > 0 ? Quaternion.Identity : Quaternion.CreateFromAxisAngle(Vector3.UnitX, MathF.PI))
                : Quaternion.CreateFromAxisAngle(axis / len, MathF.Atan2(len, c));
            // In global mode a face with n.Z above 0.9 counts as floor and keeps only the yaw; the
            // yaw is applied first, in the prop's own frame, before the tilt.
            return PlaceAlignMode == 1 || n.Z <= 0.9f ? Quaternion.Normalize(q * yaw) : yaw;
        }
        // global: stand up along the horizontal of the hit face
        float a = MathF.Atan2(-n.X, n.Y);
        return Quaternion.CreateFromAxisAngle(Vector3.UnitZ, a + yawDeg * MathF.PI / 180f);
    }

    bool MapPlacementInput(Viewport hv, bool uiMouse) {
        if (placeGhost < 0) return false;
        // The ghost may vanish outside this code, so the stale id is cleared instead of acting on
        // it.
        if (Scene.Find(placeGhost) == null) { placeGhost = -1; return false; }   // an undo ended it
        if (ImGui.IsKeyPressed(ImGuiKey.Escape) || Input.Pressed(MouseButtons.Right)) { EndPlacement(); return true; }
        if (hv == null || uiMouse) return false;
        if (MathF.Abs(Input.Wheel) > 0 && !Input.Ctrl) placeYaw += Input.Wheel * 15f;
        if (ImGui.IsKeyPressed(ImGuiKey.R, false)) placeYaw += 90f;
        if (MapPick(hv, Input.Mouse, placeGhost, out var p, out var n)) PlaceGhostAt(p, n);
        if (Input.Pressed(MouseButtons.Left) && !Input.Alt) { ConfirmPlacement(); return true; }
        return true;    // while placing, the viewport stays dedicated to the placement
    }

    void PlaceGhostAt(Vector3 p, Vector3 n) {
        var g = Scene.Find(placeGhost);
        if (g == null) return;
        g.Rotation = SurfaceRotation(n, placeYaw);
        var (bmin, _) = g.LocalBounds();
        // This condition matches the global wall case of SurfaceRotation, where local +Y faces out
        // of the wall.
        if (PlaceAlign && MathF.Abs(n.Z) < 0.5f && PlaceAlignMode == 0) {
            // Pushed out along the normal by the depth behind the origin (-bmin.Y), never pulled
            // into the wall.
            g.Position = p + n * MathF.Max(0, -bmin.Y);   // standing on top of the wall
        } else {
            // The bottom offset is turned with the prop so a tilted prop still rests its base on
            // the surface.
            g.Position = p + Vector3.Transform(new Vector3(0, 0, -bmin.Z), g.Rotation);  // resting on its bottom
        }
    }

    /// <summary>Validates the ghost in place and starts the next one the same way.</summary>
    int ConfirmPlacement() {
        if (placeGhost < 0) return -1;
        // The ghost is kept as the placed object; clearing placeGhost first stops StartPlacement
        // from removing it through EndPlacement.
        int placed = placeGhost;
        placeGhost = -1;
        Dirty = true;
        string ar = placeArchetype;
        float yw = placeYaw;
        StartPlacement(ar);
        // StartPlacement draws a new random yaw when that option is on; otherwise the previous yaw
        // carries over to the next ghost.
        if (!PlaceRandomYaw) placeYaw = yw;
        SetStatus(ar + " placed. Click again for another, Esc to stop.");
        return placed;
    }

    /// <summary>Drops the other selected props onto what is below them (the GPU mesh via
    /// the raycast), or the map's ground if the ray reaches nothing.</summary>
    void DropToGround() {
        var objs = SelObjects().ToList();
        if (objs.Count == 0) return;
        Do("Drop to ground", () => { foreach (var o in objs) o.Position = GroundBelow(o); });
    }
}
