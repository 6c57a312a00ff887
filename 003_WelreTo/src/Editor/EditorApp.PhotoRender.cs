/*
 * Renders a path-traced still of the scene through an external render engine and shows the result
 * in its own window. StartPhotoRender exports the renderable meshes to a .glb in a temp folder. It
 * then works out picture size, sample preset, sun, sky, map lamps and studio lights from Settings
 * and the active viewport camera, writes them to job.json and launches the engine with the script
 * and that path. The engine's output lines reach PhotoLine on reader threads, which update the
 * progress fields and a bounded log. DrawPhotoRender calls PumpPhotoRender first, which detects
 * process exit, judges success and hands the PNG to LoadPhoto for display. photoProc, photoLog and
 * the photo status fields are the state these methods share.
 */
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Numerics;
using ImGuiNET;
using WelreTo.Core.Gta;
using WelreTo.Core.IO;
using WelreTo.Core.Scenes;
using WelreTo.UI;
using SharpDX.Direct3D11;

namespace WelreTo.Editor;

public sealed partial class EditorApp : IDisposable, WelreTo.Core.Addons.IAddonHost
{
    /// <summary>Starts the render. The scene is exported as a .glb and handed to the installed engine.</summary>
    public bool StartPhotoRender()
    {
        // The window opens before the busy check, so the key or button always shows it; every
        // early return below leaves its reason in photoError, which the panel prints.
        photoOpen = true;
        // Only one render runs at a time: a second call while the process lives returns false and
        // leaves the running job's progress fields untouched.
        if (PhotoRendering) return false;
        photoError = null;
        if (FindRenderEngine() is not { } engine)
        {
            photoError = "The free render engine is not installed yet (see below).";
            return false;
        }
        if (!File.Exists(PhotoScript))
        {
            photoError = "photo_render.py is missing next to Landenor: reinstall Landenor.";
            return false;
        }

        var vp = Viewports[ActiveViewport];
        var cam = vp.Camera;
        // Hidden, splat, volume-only, meshless and faceless objects are dropped, as are the listed
        // helper types; light objects are not exported as geometry but become lamps further down.
        var objects = Scene.Objects.Where(o => !o.Hidden && o.SplatFile == null && !IsVolumeOnly(o) && o.Mesh is { Faces.Count: > 0 } && o.GtaType is not (GtaObjectType.CarGenerator or GtaObjectType.Lights or GtaObjectType.TimeCycleBox or GtaObjectType.ReflectionBox or GtaObjectType.InstancedCollection)).ToList();
        // The check also guarantees objects[0] exists for the studio fallback below.
        if (objects.Count == 0) { photoError = "Nothing to render: the scene has no visible model."; return false; }

        // The folder name is fixed, so each render overwrites the previous scene.glb and job.json.
        var work = Path.Combine(Path.GetTempPath(), "landenor_photo");
        Directory.CreateDirectory(work);
        var glb = Path.Combine(work, "scene.glb");
        try
        {
            // An export failure is reported in photoError and no process is started.
            GlbExporter.Export(Scene, objects, glb, TexturePng);
        }
        catch (Exception ex) { photoError = "Could not prepare the scene: " + ex.Message; return false; }

        // The picture keeps the viewport's proportions, at the size the settings ask for.
        var (width, height) = Settings.PhotoSize switch
        {
            1 => (1920, 1080),
            2 => (3840, 2160),
            3 => (2048, 2048),
            _ => (1920, Math.Max(2, (int)MathF.Round(1920f * vp.H / MathF.Max(vp.W, 1) / 2f) * 2)),
        };
        // Faster preset for lighting design: cleaner than the viewport, nothing like the final picture.
        var (ls, cap, bounces) = Math.Clamp(Settings.PhotoQuality, 0, 2) switch
        {
            0 => (32, 0.05f, 4),
            2 => (512, 0.008f, 12),
            _ => (128, 0.02f, 8),
        };
        // The light preset index is clamped into the names array. 0 follows the editor's hour and
        // interior flag, 1 and 2 force a fixed hour, 3 is night and 4 is the studio setup.
        int light = Math.Clamp(Settings.PhotoLight, 0, PhotoLightNames.Length - 1);
        // Presets other than 1 and 2 keep the editor's Hour, which still drives DaySky and the
        // lamp time filter.
        float hour = light switch { 1 => 13f, 2 => 18.6f, _ => Hour };
        // Night and studio (3 and 4) get no sun; preset 0 gets one only outdoors.
        bool withSun = light switch { 0 => !InteriorLight, 1 or 2 => true, _ => false };
        // Despite the name, this scales only the map lamps: 0.4 dims them for the noon preset, and
        // 0 for studio skips the lamp loop entirely.
        float sunStrength = light switch { 1 => 0.4f, 4 => 0f, _ => 1f };
        // The sun the sky actually paints (so shadows and the sky agree), only while it is up.
        object? sun = null;
        if (withSun)
        {
            var g = GtaLighting.TimeOfDay(hour, 0.38f);
            var d = Vector3.Normalize(g.LightDir);
            // Elevation is the upward component of the unit direction; a sun below the horizon
            // clamps to 0.
            float elevation = MathF.Max(0f, d.Z);
            var c = new Vector3(g.LightDirColour.X, g.LightDirColour.Y, g.LightDirColour.Z);
            float cm = MathF.Max(c.X, MathF.Max(c.Y, c.Z));
            // The colour is scaled so its largest channel is 1, e.g. (2, 1, 0.5) becomes (1, 0.5,
            // 0.25), leaving brightness to the intensity; an all-black colour falls back to white
            // rather than dividing by zero.
            c = cm > 0 ? c / cm : Vector3.One;
            // Below 0.02 elevation the sun stays null. Intensity grows with the square root:
            // elevation 0.25 gives 4.5 × 0.5 = 2.25, straight overhead gives 4.5.
            if (elevation > 0.02f) sun = new
            {
                dir = A3(d), colour = A3(c), intensity = 4.5f * MathF.Sqrt(elevation),
            };
        }
        // Ambient and sky colour by time of day, and a full night for the lamps.
        var (ambient, sky) = light switch
        {
            0 => InteriorLight ? (new Vector3(0.62f, 0.66f, 0.75f), 0.12f) : DaySky(hour),
            1 => DaySky(13f),
            2 => (new Vector3(1.0f, 0.62f, 0.42f), 0.35f),   // sunset
            3 => (new Vector3(0.05f, 0.07f, 0.13f), 0.25f),  // night
            _ => (new Vector3(0.8f, 0.8f, 0.82f), 0.7f),     // overcast
        };

        // Interior and night: the map's own lamps, as ray-traced lights with real falloff.
        var lights = new List<object>();
        // Skipped for the studio preset, whose sunStrength is 0.
        if (sunStrength > 0f)
        {
            // The hour is truncated to a bit index, e.g. 18.6 becomes 18.
            int hh = Math.Clamp((int)hour, 0, 23);
            foreach (var o in Scene.Objects)
            {
                if (o.GtaType != GtaObjectType.Lights || o.Hidden) continue;
                // A light object without light data is still rendered, with a default GtaLight.
                var l = o.Gta.Light ?? new GtaLight();
                // Only preset 0 outdoors filters by the lamp's TimeFlags: at hour 21 bit 21 must
                // be set. Interior and the forced presets keep every lamp.
                if (light == 0 && !InteriorLight && (l.TimeFlags & (1 << hh)) == 0) continue;
                var w = o.World;
                // The lamp points along its local -Z; TransformNormal ignores translation. A
                // zero-scaled matrix would give a zero vector, so it falls back to straight down.
                var dir = Vector3.TransformNormal(-Vector3.UnitZ, w);
                dir = dir.LengthSquared() > 1e-12f ? Vector3.Normalize(dir) : -Vector3.UnitZ;
                // The anonymous object's property names become the JSON keys. The position is the
                // world matrix's translation, and the cone takes the wider of the two angles.
                lights.Add(new
                {
                    type = l.Kind == GtaLightKind.Spot ? "spot" : l.Kind == GtaLightKind.Capsule ? "capsule" : "point",
                    pos = A3(Vector3.Transform(Vector3.Zero, w)),
                    dir = A3(dir),
                    colour = A3(l.EffectiveColour),
                    intensity = l.Intensity * 6f * sunStrength,
                    range = l.Radius,
                    cone = MathF.Max(l.ConeInner, l.ConeOuter),
                    blend = l.SpotBlend,
                });
            }
        }

        // Three-point lighting for the prop preset: key, fill and rim around the subject.
        var studio = new List<object>();
        if (light == 4)
        {
            // Bounds start inverted so the first object's box replaces them outright.
            var (mn, mx) = (new Vector3(float.MaxValue), new Vector3(float.MinValue));
            // The subject is the selected renderable objects, or all of them when nothing is
            // selected. A selection holding none of them falls back to the first renderable
            // object.
            foreach (var o in objects.Where(o => Selected.Count == 0 || Selected.Contains(o.Id)).DefaultIfEmpty(objects[0]))
            {
                var (a, b) = o.WorldBounds(); mn = Vector3.Min(mn, a); mx = Vector3.Max(mx, b);
            }
            var c = (mn + mx) / 2;
            var size = mx - mn;
            // r is the bounding box diagonal, at least 0.5, so lights around a tiny prop are not
            // placed inside it.
            float r = MathF.Max(size.Length(), 0.5f);
            var fwd = Vector3.Normalize(cam.Target - cam.Eye);
            // This cross product is zero when the camera looks straight up or down, so the
            // camera's own up vector then gives the right direction instead.
            var right = Vector3.Cross(fwd, Vector3.UnitZ);
            right = Vector3.Normalize(right.LengthSquared() > 1e-8f ? right : Vector3.Cross(fwd, cam.CamUp));
            // At places a light relative to the subject centre in the camera's frame: side along
            // right, back toward the camera, up along world Z, each times r. With r = 2 the key
            // light sits 2.2 toward the camera, 1.8 to the left and 1.8 up.
            Vector3 At(float side, float back, float up) => c - fwd * r * back + right * r * side + Vector3.UnitZ * r * up;
            // Key light, strongest. Power grows with r² because the light's distance grows with r,
            // which keeps the lighting on the subject similar across prop sizes.
            studio.Add(new
            {
                pos = A3(At(-0.9f, 1.1f, 0.9f)), target = A3(c), power = 300f * r * r, size = r * 0.8f
            });
            // Fill light: on the other side, lower and about a third of the key's power.
            studio.Add(new
            {
                pos = A3(At(1.1f, 0.8f, 0.3f)), target = A3(c), power = 90f * r * r, size = r * 1.0f
            });
            // Rim light: a negative back places it beyond the subject, high up, to edge the
            // silhouette.
            studio.Add(new
            {
                pos = A3(At(0.2f, -1.2f, 1.0f)), target = A3(c), power = 200f * r * r, size = r * 0.5f
            });
        }

        Directory.CreateDirectory(PicturesFolder);
        // The file name is the scene's name, or "scene" when unsaved, with a timestamp appended,
        // so successive renders do not overwrite each other.
        photoOutput = Path.Combine(PicturesFolder, $"{SafeFile(Path.GetFileNameWithoutExtension(CurrentFile ?? "scene"))}_{DateTime.Now:yyyyMMdd_HHmmss}.png");
        // samples and noise come from the quality preset. sun_intensity stays 1 because the sun
        // object already carries its own strength.
        var job = new
        {
            glb,
            output = photoOutput,
            width,
            height,
            samples = ls,
            noise = cap,
            bounces,
            denoise = Settings.PhotoDenoise,
            soft = Settings.PhotoSoft,
            transparent = Settings.PhotoTransparent,
            dof = Settings.PhotoDof,
            exposure = Settings.PhotoExposure,
            lamps = Settings.PhotoLamps,
            sun_intensity = 1f,
            cull = BackfaceCull,
            camera = new
            {
                from = A3(cam.Eye), at = A3(cam.Target), up = A3(cam.CamUp),
                lens = cam.Fov, ortho = cam.Ortho, orthoWidth = cam.OrthoHeight, near = cam.Near,
            },
            sun,
            ambient = new { colour = A3(ambient), intensity = sky * Settings.PhotoSky },
            lights,
            studio,
        };
        var jsonPath = Path.Combine(work, "job.json");
        // The job file must exist before launch, since only its path is passed to the engine.
        File.WriteAllText(jsonPath, System.Text.Json.JsonSerializer.Serialize(job, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));

        // Both paths are quoted so spaces in the temp or install folders survive. Output is
        // redirected so PhotoLine can parse progress, and the working folder is the temp folder.
        var psi = new ProcessStartInfo(engine, $"-b --factory-startup -P \"{PhotoScript}\" -- \"{jsonPath}\"")
        {
            UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = work,
        };
        // photoSamples starts at the requested count, giving the progress bar a denominator before
        // the first report.
        photoSample = 0; photoSamples = ls; photoRemaining = ""; photoDevice = ""; photoDone = false;
        // PhotoLine appends from reader threads, so the log is cleared under the same lock.
        lock (photoLog) photoLog.Clear();
        photoStatus = "Starting the render engine...";
        try
        {
            photoProc = Process.Start(psi)!;
            // Both streams feed the same parser, so progress and errors are caught whichever
            // stream the engine writes to.
            photoProc.OutputDataReceived += (_, e) => PhotoLine(e.Data);
            photoProc.ErrorDataReceived += (_, e) => PhotoLine(e.Data);
            photoProc.BeginOutputReadLine();
            photoProc.BeginErrorReadLine();
            // The clock runs from launch until PumpPhotoRender sees the exit.
            photoClock.Restart();
        }
        catch (Exception ex) { photoError = "Could not start the render engine: " + ex.Message; photoProc = null; return false; }
        return true;
    }

    private static float[] A3(Vector3 v) => new[] { v.X, v.Y, v.Z };

    /// <summary>
    /// Each invalid file-name character and each space becomes '_', e.g. "my scene:1" gives
    /// "my_scene_1"; null becomes "scene".
    /// </summary>
    private static string SafeFile(string s) => new string((s ?? "scene").Select(ch => Path.GetInvalidFileNameChars().Contains(ch) || ch == ' ' ? '_' : ch).ToArray());

    /// <summary>A simple sun sky over the real hour: warm at dawn and dusk, deep blue at noon.</summary>
    private static (Vector3 Ambient, float Sky) DaySky(float hour)
    {
        // Daylight follows a sine from 6 to 18 h: 6 h gives 0, 9 h gives 0.707, 12 h gives 1.
        // Night hours come out negative and clamp to 0.
        float day = Math.Clamp(MathF.Sin((hour - 6f) / 12f * MathF.PI), 0f, 1f);
        // The square root moves the colour away from the warm tint quickly: at 9 h it is 0.84 of
        // the way to blue.
        var ambient = Vector3.Lerp(new Vector3(1.0f, 0.65f, 0.45f), new Vector3(0.55f, 0.7f, 1.0f), MathF.Sqrt(day));
        // Sky strength is 0.25 + 0.9 × day, so 1.15 at noon and about 0.89 at 9 h. day = 0,
        // including exactly 6 h or 18 h, gives the night colour.
        return day > 0 ? (ambient, 0.25f + 0.9f * day) : (new Vector3(0.05f, 0.07f, 0.13f), 0.15f);
    }

    /// <summary>
    /// A line of the engine's output: progress is reported as <c>POLY:STEP n</c> and
    /// <c>POLY:DONE path</c>, plus the sample count and the time left parsed from the log.
    /// </summary>
    private void PhotoLine(string? line)
    {
        // A null line marks the end of a redirected stream.
        if (line == null) return;
        // Only the last 400 lines are kept. The lock is needed because the stdout and stderr
        // handlers can run at the same time.
        lock (photoLog) { photoLog.Add(line); if (photoLog.Count > 400) photoLog.RemoveAt(0); }
        if (line.StartsWith("POLY:"))
        {
            var msg = line[5..].Trim();
            // The step text gets a capital and an ellipsis, e.g. "POLY:STEP loading scene" shows
            // as "Loading scene...".
            if (msg.StartsWith("STEP ")) photoStatus = char.ToUpper(msg[5]) + msg[6..] + "...";
            else if (msg.StartsWith("DEVICE ")) photoDevice = msg[7..];
            else if (msg.StartsWith("DONE ")) photoDone = true;
            // Of the tagged lines only STATS goes on to sample parsing, with its prefix cut;
            // untagged engine lines always fall through to the patterns below.
            if (!msg.StartsWith("STATS ")) return;
            line = msg[6..];
        }
        var m = SampleRx.Match(line);
        if (m.Success)
        {
            // SampleRx has two alternative pairs of groups; whichever pair matched supplies the
            // current and total sample.
            int n = int.Parse(m.Groups[1].Success ? m.Groups[1].Value : m.Groups[3].Value);
            int tot = int.Parse(m.Groups[2].Success ? m.Groups[2].Value : m.Groups[4].Value);
            // A total of 0 is ignored, so the progress bar never divides by zero.
            if (tot > 0) { photoSample = n; photoSamples = tot; }
        }
        var rm = RemainRx.Match(line);
        if (rm.Success) photoRemaining = rm.Groups[1].Value;
        // The denoise phase is detected from the engine's own wording, not from a tagged line.
        if (line.Contains("Denoising")) photoStatus = "Removing the grain...";
    }

    /// <summary>Cancels a running photo render.</summary>
    public void StopPhotoRender()
    {
        // The whole process tree is killed. Any exception, such as the process ending between the
        // check and the kill, is swallowed.
        try { if (PhotoRendering) photoProc!.Kill(entireProcessTree: true); } catch { }
        // This exact text tells PumpPhotoRender that the exit was requested, so no failure is
        // reported.
        photoStatus = "Stopped.";
    }

    private void PumpPhotoRender()
    {
        // This polls for exit. Clearing photoProc first makes each finished process handled once.
        if (photoProc == null || !photoProc.HasExited) return;
        var p = photoProc; photoProc = null;
        photoClock.Stop();
        // Success needs the picture file plus either the DONE marker or exit code 0.
        if (File.Exists(photoOutput) && (photoDone || p.ExitCode == 0))
        {
            photoStatus = $"Done in {photoClock.Elapsed.TotalSeconds:0} s.";
            LoadPhoto(photoOutput);
            SetStatus("Photo saved: " + photoOutput);
        }
        else if (photoStatus != "Stopped.")
        {
            // A stopped render reaches neither branch, so it shows no error.
            string tail;
            // Up to the last four error-looking lines are shown; if there are none, the exit code
            // is reported instead.
            lock (photoLog) tail = string.Join("\n", photoLog.Where(l => l.Contains("Error") || l.Contains("error") || l.Contains("Traceback")).TakeLast(4));
            photoError = "The render failed" + (string.IsNullOrWhiteSpace(tail) ? $" (code {p.ExitCode})." : ":\n" + tail);
            photoStatus = "";
        }
    }

    /// <summary>Loads the finished picture onto the GPU so the window can show it.</summary>
    private void LoadPhoto(string path)
    {
        try
        {
            // The old view is released first. If loading fails, photoSrv stays null and the panel
            // shows its placeholder.
            photoSrv?.Dispose();
            photoSrv = null;
            using var src = new Bitmap(path);
            // Cloning to 32bpp ARGB gives a BGRA byte layout in memory that matches
            // B8G8R8A8_UNorm, whatever format the PNG was stored in.
            using var bmp = src.Clone(new Rectangle(0, 0, src.Width, src.Height), PixelFormat.Format32bppArgb);
            var data = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            try
            {
                // The immutable texture copies the locked pixels at creation, so the bits can be
                // unlocked right after. Disposing the local texture is fine because the view keeps
                // its own reference.
                using var tex = new Texture2D(gpu.Device, new Texture2DDescription
                {
                    Width = bmp.Width, Height = bmp.Height, MipLevels = 1, ArraySize = 1,
                    Format = SharpDX.DXGI.Format.B8G8R8A8_UNorm, SampleDescription = new SharpDX.DXGI.SampleDescription(1, 0),
                    Usage = ResourceUsage.Immutable, BindFlags = BindFlags.ShaderResource,
                }, new[] { new SharpDX.DataRectangle(data.Scan0, data.Stride) });
                photoSrv = new ShaderResourceView(gpu.Device, tex);
            }
            finally { bmp.UnlockBits(data); }
            photoImgSize = new Vector2(src.Width, src.Height);
            photoSrvPath = path;
        }
        catch (Exception ex) { photoError = "Could not show the picture: " + ex.Message; }
    }

    private void PhotoRenderMenuItems()
    {
        // The menu item only opens the window; F12 there is a shortcut label.
        if (ImGui.MenuItem("Photo render...", "F12")) photoOpen = true;
    }

    private void DrawPhotoRender()
    {
        // Pumping first lets a render that just finished appear in this same pass.
        PumpPhotoRender();
        var io = ImGui.GetIO();
        // F12 is ignored while a text field has focus. It both opens the window and starts a
        // render, and the start is refused if one is already running.
        if (ImGui.IsKeyPressed(ImGuiKey.F12, false) && !io.WantTextInput) { photoOpen = true; StartPhotoRender(); }
        if (!photoOpen) return;
        ImGui.SetNextWindowSize(new Vector2(1180f, 700f), ImGuiCond.FirstUseEver);
        // The ### part fixes the window ID independently of the visible title.
        if (!ImGui.Begin("Photo render###photo", ref photoOpen)) { ImGui.End(); return; }

        float shelf = ShelfW;
        ImGui.BeginChild("##photoset", new Vector2(shelf, 0f));
        bool running = PhotoRendering;
        if (Theme.Toggle(running ? "STOP" : "RENDER PHOTO  (F12)", true, new Vector2(-1f, 40f)))
        {
            if (running) StopPhotoRender(); else StartPhotoRender();
        }
        TutRect("photo_go");
        if (running)
        {
            // The label reads "preparing" until the first sample count arrives.
            ImGui.ProgressBar(photoSamples > 0 ? (float)photoSample / photoSamples : 0f, new Vector2(-1f, 0f), photoSample > 0 ? $"{photoSample} / {photoSamples}" : "preparing");
            Ui.TextDisabled($"{photoStatus}  {photoClock.Elapsed.TotalSeconds:0} s" + (photoRemaining != "" ? ", about " + photoRemaining + " left" : ""));
            if (photoDevice != "") Ui.TextDisabled("On: " + photoDevice);
        }
        else if (photoStatus != "") Ui.TextDisabled(photoStatus);
        if (photoError != null) Ui.TextColored(new Vector4(1f, 0.5f, 0.35f, 1f), photoError);

        ImGui.Separator();
        Ui.Label("Quality", Theme.TextDim);
        for (int q = 0; q < 3; q++)
        {
            if (q > 0) ImGui.SameLine();
            if (Theme.Toggle(PhotoQualityNames[q], Settings.PhotoQuality == q, new Vector2((shelf - 16f) / 3f, 0f)))
            {
                Settings.PhotoQuality = q;
                Settings.Save();
            }
        }
        Ui.TextDisabled(PhotoQualityHints[Math.Clamp(Settings.PhotoQuality, 0, 2)]);
        ImGui.Spacing();

        Ui.Label("Picture size", Theme.TextDim);
        int size = Settings.PhotoSize;
        ImGui.SetNextItemWidth(-1f);
        if (ImGui.Combo("##psize", ref size, PhotoSizeNames, PhotoSizeNames.Length)) { Settings.PhotoSize = size; Settings.Save(); }
        ImGui.Spacing();

        Ui.Label("Light", Theme.TextDim);
        int lightPick = Settings.PhotoLight;
        ImGui.SetNextItemWidth(-1f);
        if (ImGui.Combo("##plight", ref lightPick, PhotoLightNames, PhotoLightNames.Length)) { Settings.PhotoLight = lightPick; Settings.Save(); }
        Ui.TextWrapped(PhotoLightHints[Math.Clamp(Settings.PhotoLight, 0, PhotoLightNames.Length - 1)]);
        ImGui.Spacing();

        float exposure = Settings.PhotoExposure;
        // Sky and lamp factors are stored as multipliers and shown as percent, e.g. 1.5 shows as
        // 150 %.
        float skyPct = Settings.PhotoSky * 100f;
        float lampPct = Settings.PhotoLamps * 100f;
        ImGui.SetNextItemWidth(-110f);
        if (ImGui.SliderFloat("Brightness", ref exposure, -3f, 3f, exposure >= 0f ? "+%.1f" : "%.1f")) Settings.PhotoExposure = exposure;
        Theme.Tip("Like a camera exposure: + brighter, - darker. 0 = normal.");
        ImGui.SetNextItemWidth(-110f);
        if (ImGui.SliderFloat("Sky light", ref skyPct, 0f, 300f, "%.0f %%")) Settings.PhotoSky = skyPct / 100f;
        Theme.Tip("Light coming from the sky through windows and openings.");
        ImGui.SetNextItemWidth(-110f);
        if (ImGui.SliderFloat("Lamp power", ref lampPct, 0f, 400f, "%.0f %%")) Settings.PhotoLamps = lampPct / 100f;
        Theme.Tip("All the scene's lights together.");
        if (ImGui.IsItemDeactivatedAfterEdit()) Settings.Save();
        ImGui.Spacing();

        bool denoise = Settings.PhotoDenoise;
        bool soft = Settings.PhotoSoft;
        bool transparent = Settings.PhotoTransparent;
        bool dof = Settings.PhotoDof;
        if (ImGui.Checkbox("Remove grain", ref denoise)) { Settings.PhotoDenoise = denoise; Settings.Save(); }
        Theme.Tip("Cleans the noise at the end (recommended).");
        if (ImGui.Checkbox("Soft shadows", ref soft)) { Settings.PhotoSoft = soft; Settings.Save(); }
        if (ImGui.Checkbox("Transparent background", ref transparent)) { Settings.PhotoTransparent = transparent; Settings.Save(); }
        Theme.Tip("For props: the picture keeps only the model (PNG with alpha).");
        if (ImGui.Checkbox("Blur far and near (focus on the view centre)", ref dof)) { Settings.PhotoDof = dof; Settings.Save(); }

        ImGui.Separator();
        // The engine is looked up on every draw, so an install is noticed without a restart.
        var engine = FindRenderEngine();
        if (engine == null)
        {
            Ui.TextWrapped("The photo render uses a free path-tracing engine. Install it once (free, open source), then click Find again.");
            if (ImGui.Button("Download the free engine", new Vector2(-1f, 0f))) OpenUrl("https://www.blender.org/download/");
            // Clearing the stored engine path is how Find again triggers a fresh lookup.
            if (ImGui.Button("Find again", new Vector2((shelf - 12f) / 2f, 0f))) Settings.RenderEngine = "";
            ImGui.SameLine();
        }
        else Ui.TextDisabled("Engine ready.");
        // The button takes half the width when it shares its row with Find again, otherwise the
        // full width.
        if (ImGui.Button("Choose the engine...", new Vector2(engine == null ? (shelf - 12f) / 2f : -1f, 0f)))
        {
            using (var dlg = new System.Windows.Forms.OpenFileDialog { Filter = "Engine (*.exe)|*.exe", Title = "Choose the render engine (.exe)" })
            {
                if (ShowFileDialog(dlg) == System.Windows.Forms.DialogResult.OK)
                {
                    Settings.RenderEngine = dlg.FileName;
                    Settings.Save();
                }
                Input.ReleaseAllKeys();
            }
        }
        ImGui.EndChild();

        ImGui.SameLine();
        ImGui.BeginChild("##photoimg", Vector2.Zero, ImGuiChildFlags.Border);
        var avail = ImGui.GetContentRegionAvail();
        if (photoSrv != null)
        {
            // The picture fits the pane, with 34 px kept for the button row; the scale never drops
            // below 0.05.
            float fit = MathF.Min(avail.X / photoImgSize.X, (avail.Y - 34f) / photoImgSize.Y);
            var shown = photoImgSize * MathF.Max(fit, 0.05f);
            // Centres the picture horizontally in the pane.
            ImGui.SetCursorPosX(ImGui.GetCursorPosX() + (avail.X - shown.X) / 2f);
            ImGui.Image(imgui.IdOf(photoSrv), shown);
            if (ImGui.Button("Open the picture", new Vector2(160f, 0f))) OpenUrl(photoSrvPath);
            ImGui.SameLine();
            if (ImGui.Button("Open the folder", new Vector2(160f, 0f))) OpenUrl(PicturesFolder);
            ImGui.SameLine();
            Ui.TextDisabled(Path.GetFileName(photoSrvPath));
        }
        else
        {
            ImGui.SetCursorPos(new Vector2(avail.X / 2f - 170f, avail.Y / 2f - 20f));
            Ui.TextDisabled(running ? "The picture appears here when it is ready." : "Frame your shot in the view, then RENDER PHOTO.\nThe camera is the active view.");
        }
        ImGui.EndChild();
        ImGui.End();
    }

    /// <summary>
    /// PlayOn can only be set from inside EditorApp; the three properties below expose play-mode
    /// fields read-only within the assembly.
    /// </summary>
    public bool PlayOn { get; private set; }
    internal Vector3 PlayPos => playPos;
    internal bool PlayGrounded => playGrounded;
    internal bool PlaySwimming => playSwimming;
}
