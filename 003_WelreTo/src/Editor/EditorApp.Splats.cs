/*
 * Gives the editor its Gaussian splat scan captures: API commands that describe, picture, cut,
 * measure and ray-cast a capture through its SplatScan, and that level, square and scale it; a
 * Scan button that imports a scan or copies the block-out prompt; and background loading of the
 * splat data. TryImportSplat starts a load task and queues it in pendingSplats, and PumpSplats
 * later turns finished tasks into scene objects. PumpSplats also starts one load per file for
 * objects that name a SplatFile but have no cloud yet, shares each result among every object using
 * that file, and keeps failures in splatErrors. The level, square and real-size steps work out
 * their transform first and change the object only inside a named Do step.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Numerics;
using ImGuiNET;
using WelreTo.UI;
using WelreTo.Core.Mesh;
using WelreTo.Core.Scenes;
using WelreTo.Core.Splats;
using WelreTo.Core.Addons;

namespace WelreTo.Editor;

public sealed partial class EditorApp : IDisposable, IAddonHost
{
    /// <summary>
    /// Each handler finds its capture with SplatObj(p) and reads it through ScanOf, then returns an
    /// anonymous object that the ApiServer sends back as the reply.
    /// </summary>
    private void RegisterSplatApi()
    {
        ApiServer api = Api;

        // The box is measured as a whole here, so floor and ceiling come from the entire capture;
        // box_min and box_max repeat min and max under a second name, and band heights are rounded
        // to millimetres.
        api.Add("splat.info", "The splat capture to model over: its box in world space (98% of the blobs), blob count, transform, and the floor / ceiling heights of the whole box. Stand it upright and to scale first (object.set rotation / scale) using splat.planes and a known size (a door is about 2.1 m, GTA doors 2.3 m).",
            [new ApiServer.Param("id", "int", "capture object id (default: the first capture)", false), new ApiServer.Param("name", "string", "or its name", false)],
            p => { SceneObject o = SplatObj(p); SplatScan s = ScanOf(o); SplatScan.Measure m = s.MeasureBox(s.Min, s.Max); return new { id = o.Id, name = o.Name, file = o.SplatFile, blobs = s.Count, box_min = V3(s.Min), box_max = V3(s.Max), min = V3(s.Min), max = V3(s.Max), size = V3(s.Max - s.Min), position = V3(o.Position), rotation_deg = V3(EulerDeg(o.Rotation)), scale = V3(o.Scale),
                floor = m.Floor, ceiling = m.Ceiling, dense_bands = m.Layers.Select(l => new { z = MathF.Round(l.Item1, 3), count = l.Item2 }) }; });

        // eye and target are required, because their Value is read directly. Width and height are
        // clamped to 64..3000 pixels, so asking for 5000 gives 3000.
        api.Add("splat.view", "Picture (PNG, returned as an image through MCP) of the capture from a camera, with the block-out objects drawn over it (nearest surface only, shaded, the scan kept in front where it is nearer; walls light, doors orange, windows blue, stairs green, furniture in colours; face_alpha 1 = solid clay). Use clip_min / clip_max to cut away a ceiling or a wall (cut-away view). ortho=true with ortho_height for straight elevations or plans.",
            [new ApiServer.Param("eye", "vec3", "camera position", true), new ApiServer.Param("target", "vec3", "point looked at", true), new ApiServer.Param("fov", "float", "vertical field of view, degrees (default 70)", false), new ApiServer.Param("width", "int", "pixels (default 1280)", false), new ApiServer.Param("height", "int", "pixels (default 800)", false), new ApiServer.Param("ortho", "bool", "orthographic", false), new ApiServer.Param("ortho_height", "float", "metres seen top to bottom (ortho)", false), new ApiServer.Param("clip_min", "vec3", "only blobs inside this box (min corner)", false), new ApiServer.Param("clip_max", "vec3", "max corner", false), new ApiServer.Param("overlay", "bool", "draw the block-out (default true)", false), new ApiServer.Param("only", "string", "draw only objects whose name contains this", false), new ApiServer.Param("face_alpha", "float", "block-out faces opacity 0..1 (default 0.35)", false), new ApiServer.Param("path", "string", "PNG path (default: temp)", false), new ApiServer.Param("id", "int", "capture object id", false), new ApiServer.Param("name", "string", "capture name", false)],
            p => { SceneObject o = SplatObj(p); var img = ScanOf(o).View(Vec(p, "eye")!.Value, Vec(p, "target")!.Value, Num(p, "fov", 70f), Math.Clamp(Int(p, "width", 1280), 64, 3000), Math.Clamp(Int(p, "height", 800), 64, 3000), SplatOverlay(p), Num(p, "face_alpha", 0.35f), Bool(p, "ortho", false), Num(p, "ortho_height", 10f), 0.05f, Vec(p, "clip_min"), Vec(p, "clip_max"));
                string path = ShotPath(p, "view"); SplatScan.SavePng(img, path); return new { path, png = path, width = img.Width, height = img.Height }; });

        // With no px_per_m given, the scale fits the longer side of the area into 1000 px, with
        // that side floored at 0.1 m. A 20 m by 8 m area gives 1000 / 20 = 50 px per metre.
        api.Add("splat.section", "Plan cut seen from above (PNG, returned as an image): the capture between z-thick/2 and z+thick/2 drawn dark where dense (walls, furniture), a grid every metre (darker every 5 m, the X axis green and the Y axis red lines through 0), and the block-out cut at the same height in colour. Read wall positions from the grid.",
            [new ApiServer.Param("z", "float", "height of the cut", true), new ApiServer.Param("thick", "float", "slice thickness (default 0.3)", false), new ApiServer.Param("min", "vec3", "x,y of the lower-left corner (default: capture box)", false), new ApiServer.Param("max", "vec3", "x,y of the upper-right corner", false), new ApiServer.Param("px_per_m", "float", "pixels per metre (default: fits 1000 px)", false), new ApiServer.Param("overlay", "bool", "draw the block-out (default true)", false), new ApiServer.Param("only", "string", "only objects whose name contains this", false), new ApiServer.Param("path", "string", "PNG path", false), new ApiServer.Param("id", "int", "capture object id", false), new ApiServer.Param("name", "string", "capture name", false)],
            p => { SceneObject o = SplatObj(p); SplatScan s = ScanOf(o); var mn = Vec(p, "min") ?? s.Min; var mx = Vec(p, "max") ?? s.Max; float ppm = Num(p, "px_per_m", 0); if (ppm <= 0) ppm = 1000 / MathF.Max(0.1f, MathF.Max(mx.X - mn.X, mx.Y - mn.Y));
                // Section also returns the world corners the image actually covers, and those are
                // reported, not the requested ones.
                var (img, wmin, wmax) = s.Section(Num(p, "z", 0), Num(p, "thick", 0.3f), new(mn.X, mn.Y), new(mx.X, mx.Y), ppm, SplatOverlay(p));
                string path = ShotPath(p, "section"); SplatScan.SavePng(img, path);
                return new { path, png = path, width = img.Width, height = img.Height, min = new[] { wmin.X, wmin.Y }, max = new[] { wmax.X, wmax.Y }, px_per_m = ppm, orientation = "pixel (0,0) is the top-left = (min.x, max.y)" }; });

        // min and max come back null when the box holds no blobs, since their bounds mean nothing
        // then.
        api.Add("splat.measure", "What the capture has inside a box: blob count, their real bounds, the floor and ceiling heights (densest bands at the bottom / top) and every dense horizontal layer (floors, table tops, shelves). Use thin boxes to read a wall or the top of a piece of furniture.",
            [new ApiServer.Param("min", "vec3", "box min corner", true), new ApiServer.Param("max", "vec3", "box max corner", true), new ApiServer.Param("id", "int", "capture object id", false), new ApiServer.Param("name", "string", "capture name", false)],
            p => { SceneObject o = SplatObj(p); SplatScan.Measure m = ScanOf(o).MeasureBox(Vec(p, "min")!.Value, Vec(p, "max")!.Value); return new { points = m.Points, min = m.Points > 0 ? V3(m.Min) : null, max = m.Points > 0 ? V3(m.Max) : null, floor = m.Floor, ceiling = m.Ceiling, layers = m.Layers.Select(l => new { z = MathF.Round(l.Item1, 3), count = l.Item2 }) }; });

        // The hit colour is split into its low byte, next byte and third byte. For example,
        // 0x336699 gives [153, 102, 51].
        api.Add("splat.ray", "Distance from a point to the first dense surface of the capture along a direction (a wall, the floor, furniture). Cast several to read a room's width, a door's height, a step.",
            [new ApiServer.Param("origin", "vec3", "start point", true), new ApiServer.Param("dir", "vec3", "direction", true), new ApiServer.Param("max", "float", "max distance (default 30)", false), new ApiServer.Param("radius", "float", "probe radius (default 0.06)", false), new ApiServer.Param("id", "int", "capture object id", false), new ApiServer.Param("name", "string", "capture name", false)],
            p => { SceneObject o = SplatObj(p); var hit = ScanOf(o).Ray(Vec(p, "origin")!.Value, Vec(p, "dir")!.Value, Num(p, "max", 30), Num(p, "radius", 0.06f), 6); return hit == null ? new { hit = false } : (object)new { hit = true, distance = MathF.Round(hit.Value.Item1, 3), point = V3(hit.Value.Item2), colour = new[] { (int)hit.Value.Item3 & 255, (int)hit.Value.Item3 >> 8 & 255, (int)hit.Value.Item3 >> 16 & 255 } }; });

        api.Add("splat.level", "Stands the capture on its floor: finds the lowest big flat plane, makes it level and puts it at z = 0. Turn the capture roughly upright first if it lies on its side.",
            [new ApiServer.Param("id", "int", "capture object id", false), new ApiServer.Param("name", "string", "capture name", false)],
            p => { SceneObject o = SplatObj(p); SplatLevel(o); return new { status, rotation_deg = V3(EulerDeg(o.Rotation)), position = V3(o.Position) }; });

        api.Add("splat.square", "Turns the capture around Z so its biggest wall runs along X or Y.",
            [new ApiServer.Param("id", "int", "capture object id", false), new ApiServer.Param("name", "string", "capture name", false)],
            p => { SceneObject o = SplatObj(p); SplatSquare(o); return new { status, rotation_deg = V3(EulerDeg(o.Rotation)) }; });

        api.Add("splat.real_size", "Scales the capture around its floor so the ceiling in the middle of the room is at the given height (metres).",
            [new ApiServer.Param("ceiling", "float", "real floor-to-ceiling height, e.g. 2.6", true), new ApiServer.Param("id", "int", "capture object id", false), new ApiServer.Param("name", "string", "capture name", false)],
            p => { SceneObject o = SplatObj(p); SplatRealSize(o, Num(p, "ceiling", 2.6f)); return new { status, scale = V3(o.Scale), position = V3(o.Position) }; });

        // The plane count is clamped to 1..20, so 0 asks for one plane and 50 asks for twenty.
        api.Add("splat.planes", "The biggest flat planes of the capture (floors, ceilings, walls) with their normal, offset, size and kind. Use them to stand the capture upright (floor normal straight up) and square (walls along X / Y) before modelling.",
            [new ApiServer.Param("count", "int", "how many planes (default 8)", false), new ApiServer.Param("id", "int", "capture object id", false), new ApiServer.Param("name", "string", "capture name", false)],
            p => { SceneObject o = SplatObj(p); return ScanOf(o).Planes(Math.Clamp(Int(p, "count", 8), 1, 20), 1).Select(pl => new { kind = pl.Kind, normal = V3(pl.Normal), d = MathF.Round(pl.D, 4), points = pl.Points, min = V3(pl.Min), max = V3(pl.Max) }).ToList(); });
    }

    /// <summary>
    /// Works in two clicks when no capture exists: the first imports a scan, and the next one,
    /// after the load finishes, copies the prompt. A selected capture is preferred, otherwise the
    /// first capture in the scene is used.
    /// </summary>
    private void ScanButton()
    {
        SceneObject? splat = Scene.Objects.FirstOrDefault(x => IsSplat(x) && Selected.Contains(x.Id)) ?? Scene.Objects.FirstOrDefault(IsSplat);
        if (splat == null)
        {
            using OpenFileDialog dlg = new()
            {
                Filter = "Gaussian splat scans (*.ply;*.spz;*.splat)|*.ply;*.spz;*.splat",
                Title = "Import a scan",
                InitialDirectory = Settings.LastFolder != null && Directory.Exists(Settings.LastFolder) ? Settings.LastFolder : ""
            };
            bool ok = ShowFileDialog(dlg) == DialogResult.OK;
            // The dialog is modal and takes the keyboard while open, so all keys are released to
            // keep none marked as held afterwards.
            Input.ReleaseAllKeys();
            if (!ok) return;
            Settings.LastFolder = Path.GetDirectoryName(dlg.FileName);
            Settings.Save();
            // Loads without waiting, so the object only appears in a later PumpSplats call.
            TryImportSplat(dlg.FileName, null, false);
            SetStatus("Scan loading... then click Scan again to copy the block-out prompt for your AI.");
            return;
        }
        // Makes the capture the only selection and the active object before copying, so the Object
        // tab shows this capture.
        Selected.Clear();
        Selected.Add(splat.Id);
        ActiveId = splat.Id;
        SelectionChanged();
        propTab = PropTab.Object;
        CopySplatBlockoutPrompt();
    }

    private void CopySplatBlockoutPrompt()
    {
        ImGui.SetClipboardText(SplatBlockoutPrompt);
        SetStatus("Block-out prompt copied: paste it to your AI assistant connected to Landenor (Preferences > Python & MCP).");
    }

    private void SplatBlockoutPanel(SceneObject o, float w2)
    {
        ImGui.Spacing();
        if (ImGui.Button("Copy the block-out prompt for AI (MCP)", new Vector2(-1f, 0f))) CopySplatBlockoutPrompt();
        Theme.Tip("Paste it to your AI assistant connected to Landenor: it stands the scan up, gives it its real size and models the walls, doors, stairs and furniture over it.");
    }

    private void SplatLevel(SceneObject o)
    {
        // Keeps only near-horizontal planes, those with a normal within about 45° of vertical.
        // Planes facing down are flipped, and D is negated with the normal so the plane stays
        // where it is.
        List<SplatScan.Plane> floors = ScanOf(o).Planes(8, 1).Where(p => MathF.Abs(p.Normal.Z) > 0.7f)
            .Select(p => p.Normal.Z < 0f ? new SplatScan.Plane { Normal = -p.Normal, D = -p.D, Points = p.Points, Min = p.Min, Max = p.Max, Kind = p.Kind } : p).ToList();
        int most = floors.Count == 0 ? 0 : floors.Max(p => p.Points);
        // Among planes with at least 30% of the largest plane's points, the one with the lowest D
        // / Normal.Z wins. That value is the plane's height at x = y = 0 for n·p = d, so a plane
        // with normal (0,0,1) and D 0.5 sits at 0.5.
        SplatScan.Plane? floor = floors.Where(p => p.Points >= most * 0.3f).OrderBy(p => p.D / p.Normal.Z).FirstOrDefault();
        if (floor == null)
        {
            SetStatus("No floor found: turn the scan upright first (Turn upright).");
            return;
        }
        Vector3 up = floor.Normal;
        float dist = floor.D;
        if (up.Z < 0f) { up = -up; dist = -dist; }
        Vector3 mid = (floor.Min + floor.Max) * 0.5f;
        // Projects the centre of the plane's bounds onto the plane by removing its signed distance
        // along the normal, giving a point that really lies on the floor.
        Vector3 onFloor = mid - up * (Vector3.Dot(up, mid) - dist);
        // The rotation that turns the floor normal onto +Z.
        Quaternion q = RotationBetween(up, Vector3.UnitZ);
        Do("Level scan", () =>
        {
            // The object turns about its own position. Only Z is then shifted, by the height where
            // the floor point lands, so the floor reaches z = 0 without sliding sideways.
            Vector3 pivot = o.Position;
            o.Rotation = Quaternion.Normalize(q * o.Rotation);
            Vector3 landed = pivot + Vector3.Transform(onFloor - pivot, q);
            o.Position -= new Vector3(0f, 0f, landed.Z);
        });
        // The corrected angle is acos of the normal's Z. The clamp keeps rounding from pushing
        // acos out of its domain.
        SetStatus($"Scan levelled ({MathF.Acos(Math.Clamp(up.Z, -1f, 1f)) * 180f / MathF.PI:0.0}° corrected), floor at 0.");
    }

    private void SplatSquare(SceneObject o)
    {
        // Walls are planes whose normal is within about 17° of horizontal, and the one with the
        // most points is taken.
        SplatScan.Plane? wall = ScanOf(o).Planes(8, 1).Where(p => MathF.Abs(p.Normal.Z) < 0.3f).OrderByDescending(p => p.Points).FirstOrDefault();
        if (wall == null)
        {
            SetStatus("No wall found in the scan.");
            return;
        }
        float angle = MathF.Atan2(wall.Normal.Y, wall.Normal.X);
        // Snaps the wall normal's heading to the nearest multiple of 90° and turns by the
        // difference. A normal at 100° snaps to 90°, so the capture turns by -10°.
        float snapped = MathF.Round(angle / (MathF.PI / 2)) * (MathF.PI / 2);
        Quaternion q = Quaternion.CreateFromAxisAngle(Vector3.UnitZ, snapped - angle);
        // The bounds centre is taken before the change, so the capture spins in place about that
        // centre and not about its origin.
        var (lo, hi) = o.WorldBounds();
        Vector3 centre = (lo + hi) * 0.5f;
        Do("Square scan", () =>
        {
            o.Rotation = Quaternion.Normalize(q * o.Rotation);
            o.Position = centre + Vector3.Transform(o.Position - centre, q);
        });
        SetStatus($"Scan turned {(snapped - angle) * 180f / MathF.PI:0.0}° so its walls run along X / Y.");
    }

    private void SplatRealSize(SceneObject o, float ceiling)
    {
        SplatScan s = ScanOf(o);
        // The middle box spans 40% of the capture's X and Y extent (half of it is 20%) over the
        // full height, to keep outer walls and clutter at the edges out of the reading.
        Vector3 size = s.Max - s.Min, mid = (s.Min + s.Max) * 0.5f, half = new(size.X * 0.2f, size.Y * 0.2f, 0f);
        SplatScan.Measure m = s.MeasureBox(new Vector3(mid.X - half.X, mid.Y - half.Y, s.Min.Z), new Vector3(mid.X + half.X, mid.Y + half.Y, s.Max.Z));
        // Both heights are nudged 2.5 cm inward. Nullable arithmetic keeps either one null when
        // MeasureBox found no floor or ceiling.
        float? floor = m.Floor + 0.025f, top = m.Ceiling - 0.025f;
        if (floor.HasValue)
        {
            // When a floor exists, the highest dense layer in the upper half above it is preferred
            // as the ceiling. With a floor at 0 and the box top at 3, only layers above 1.5 count.
            float above = floor.Value + (s.Max.Z - floor.Value) * 0.5f;
            SplatScan.Measure upper = s.MeasureBox(new Vector3(mid.X - half.X, mid.Y - half.Y, above), new Vector3(mid.X + half.X, mid.Y + half.Y, s.Max.Z));
            if (upper.Layers.Count > 0) top = upper.Layers[^1].Item1 + 0.025f;
        }
        // Gaps under 10 cm are refused, since the scale factor would blow up.
        if (floor == null || top == null || top.Value - floor.Value < 0.1f)
        {
            SetStatus("No ceiling found in the middle of the scan: set the size by hand (Scale).");
            return;
        }
        // A measured gap of 2.0 with a requested ceiling of 2.6 gives f = 1.3. Scaling the
        // position about the floor point under the middle keeps the floor at the same height.
        float f = ceiling / (top.Value - floor.Value);
        Vector3 anchor = new(mid.X, mid.Y, floor.Value);
        Do("Scan real size", () =>
        {
            o.Scale *= f;
            o.Position = anchor + (o.Position - anchor) * f;
        });
        SetStatus($"Scan scaled x{f:0.###}: ceiling {ceiling:0.00} m.");
    }

    /// <summary>
    /// Returns the shortest-arc rotation between two directions. Nearly equal directions give
    /// identity, and nearly opposite ones a half turn about X, where the cross product would be too
    /// short to normalise.
    /// </summary>
    private static Quaternion RotationBetween(Vector3 from, Vector3 to)
    {
        from = Vector3.Normalize(from);
        to = Vector3.Normalize(to);
        float dot = Vector3.Dot(from, to);
        if (dot > 0.99999f) return Quaternion.Identity;
        if (dot < -0.99999f) return Quaternion.CreateFromAxisAngle(Vector3.UnitX, MathF.PI);
        return Quaternion.CreateFromAxisAngle(Vector3.Normalize(Vector3.Cross(from, to)), MathF.Acos(dot));
    }

    /// <summary>
    /// Null-safe: a null object counts as not a splat.
    /// </summary>
    public static bool IsSplat(SceneObject o) => o?.SplatFile != null;

    /// <summary>
    /// Returns false, without starting anything, for paths SplatCloud does not recognise. The load
    /// runs on the thread pool.
    /// </summary>
    private bool TryImportSplat(string path, Vector3? at, bool wait = false)
    {
        if (!SplatCloud.IsSplatFile(path)) return false;
        Task<SplatCloud> load = Task.Run(() => SplatCloud.Load(path));
        if (wait)
        {
            // A failed load is ignored here, because PumpSplats reads the fault from the task and
            // reports it through ImportFailed.
            try { load.Wait(); } catch { }
        }
        pendingSplats.Add(new PendingSplat { Path = path, At = at, Task = load });
        // When waiting, pumping at once means the object exists by the time this returns.
        if (wait) PumpSplats();
        return true;
    }

    /// <summary>
    /// Meant to be called repeatedly. First it finishes queued imports, then it drives loads for
    /// scene objects that already name a splat file.
    /// </summary>
    private void PumpSplats()
    {
        for (int i = 0; i < pendingSplats.Count; i++)
        {
            PendingSplat pending = pendingSplats[i];
            if (!pending.Task.IsCompleted) continue;
            // Decrementing i after RemoveAt keeps the next entry, which has moved into this slot,
            // from being skipped.
            pendingSplats.RemoveAt(i--);
            // Prefers the inner exception, because a faulted task wraps the real error.
            if (pending.Task.IsFaulted) ImportFailed(pending.Path, pending.Task.Exception?.InnerException ?? pending.Task.Exception);
            else AddSplatObject(pending.Path, pending.Task.Result, pending.At);
        }
        foreach (SceneObject o in Scene.Objects)
        {
            // Skips objects that are already loaded or whose file already failed, so a broken file
            // is not retried on every pump.
            if (o.SplatFile == null || o.SplatCloud != null || splatErrors.ContainsKey(o.SplatFile)) continue;
            // A file missing from its stored path is looked for by name beside the current scene
            // file, and the stored path is updated if it is found there.
            if (!File.Exists(o.SplatFile) && CurrentFile != null)
            {
                string beside = Path.Combine(Path.GetDirectoryName(CurrentFile) ?? "", Path.GetFileName(o.SplatFile));
                if (File.Exists(beside)) o.SplatFile = beside;
            }
            // splatLoads holds at most one task per file. The first pump starts it, and a later
            // pump collects it once it is done.
            if (!splatLoads.TryGetValue(o.SplatFile, out Task<SplatCloud>? load))
            {
                string file = o.SplatFile;
                splatLoads[file] = Task.Run(() => SplatCloud.Load(file));
            }
            else if (load.IsCompleted)
            {
                if (load.IsFaulted)
                {
                    splatErrors[o.SplatFile] = (load.Exception?.InnerException ?? load.Exception)?.Message;
                }
                else
                {
                    // Hands the same cloud to every object using this file, compared without
                    // regard to case, so duplicates share one load.
                    foreach (SceneObject twin in Scene.Objects.Where(x => string.Equals(x.SplatFile, o.SplatFile, StringComparison.OrdinalIgnoreCase)))
                    {
                        twin.SplatCloud = load.Result;
                        // An empty mesh gets a box of the cloud's bounds, and a missing look gets
                        // a crop covering the whole cloud. Existing ones are left as they are.
                        if (twin.Mesh == null || twin.Mesh.Verts.Count == 0)
                        {
                            twin.Mesh = SplatBoxMesh(load.Result);
                            twin.Touch();
                        }
                        twin.Splat ??= new SplatLook { CropMin = load.Result.Min, CropMax = load.Result.Max };
                    }
                }
                // The finished task is dropped. An object that still has no cloud afterwards is
                // held back by splatErrors.
                splatLoads.Remove(o.SplatFile);
            }
        }
    }

    /// <summary>
    /// Adds the eight corners of the cloud's bounds, with bits 0, 1 and 2 of i choosing max or min
    /// for X, Y and Z. For example, i = 5 (binary 101) gives (Max.X, Min.Y, Max.Z). Only vertices
    /// are added.
    /// </summary>
    private static PolyMesh SplatBoxMesh(SplatCloud c)
    {
        PolyMesh mesh = new();
        for (int i = 0; i < 8; i++)
            mesh.AddVertex(new Vector3((i & 1) != 0 ? c.Max.X : c.Min.X, (i & 2) != 0 ? c.Max.Y : c.Min.Y, (i & 4) != 0 ? c.Max.Z : c.Min.Z));
        return mesh;
    }
}
