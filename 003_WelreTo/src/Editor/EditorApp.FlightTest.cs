/*
 * Drives a scripted camera flight over the loaded map as an iterator, yielding the results of
 * Until, Frames and Shot to whatever steps it. It waits for game data, the map index and
 * outstanding model reads, then fixes the camera, hour and weather and turns features off as
 * environment variables ask. For each timed stretch of the route it snapshots the frame-time list
 * and the renderer's counters, moves the camera every frame, and notes statistics as differences
 * from those snapshots. At the end it notes leftover loading and the map engine's state, then
 * restores the saved settings and the camera's field of view.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using WelreTo.Core.Addons;

namespace WelreTo.Editor;

public sealed partial class EditorApp : IDisposable, IAddonHost
{
    /// <summary>Flies the camera over a fixed route across the map and notes, stretch by
    /// stretch, how smoothly the frames were drawn and what was still loading.</summary>
    private IEnumerable<object> FlightTest(string gtaFolder)
    {
        Fresh();
        SetMapMode(true);
        ClearMapBuild();
        // Game loading starts only when no game exists yet and no load is already running.
        if (game == null)
        {
            Settings.GtaFolder = gtaFolder;
            if (gameTask == null || gameTask.IsCompleted)
            {
                StartGameLoad(gtaFolder);
            }
        }
        yield return Until(() => game != null, 400d);
        yield return Until(() => world != null, 600d);
        // The earlier waits can end without a world, so the flight stops here and leaves map mode.
        if (world == null)
        {
            Expect(false, "map index");
            SetMapMode(false);
            yield break;
        }
        yield return Until(() => archLoading == 0, 300d);

        var cam = Viewports[ActiveViewport].Camera;
        Maximized = true;
        cam.Ortho = false;
        var fov = cam.Fov;
        cam.Fov = 1.0471976f;
        Hour = 13f;
        Settings.MapWeather = "Clear";
        // A missing or unparsable value falls back to 50; invariant culture makes "7.5" parse the
        // same on every locale.
        var speed = float.TryParse(Environment.GetEnvironmentVariable("LANDENOR_FLIGHT_SPEED"), NumberStyles.Float, CultureInfo.InvariantCulture, out var parsedSpeed) ? parsedSpeed : 50f;
        var shore = Environment.GetEnvironmentVariable("LANDENOR_FLIGHT_ROUTE") == "shore";
        Note(shore ? "route: along Vespucci beach" : "route: over Legion Square");

        // Places the camera where the route has it after t seconds: still, forward, a quarter
        // turn, forward again, still.
        void Fly(float t)
        {
            var start = shore ? new Vector3(-1500f, -1100f, 40f) : new Vector3(180f, -950f, 60f);
            var heading = shore ? 0f : MathF.PI / 2f;
            // Each leg's distance grows only inside its own time window and is clamped outside it,
            // e.g. speed 50 at t = 14 gives 50 × 4 = 200 along the heading, and any t past 18
            // holds it at 400.
            var first = speed * (Math.Clamp(t, 10f, 18f) - 10f);
            var second = speed * (Math.Clamp(t, NodeRow, 26f) - NodeRow);
            // The look direction eases from the heading to a quarter turn left between 18 s and
            // NodeRow, while the position stays still in that window.
            var turn = heading + Math.Clamp((t - 18f) / (NodeRow - 18f), 0f, 1f) * MathF.PI / 2f;
            var firstDir = new Vector3(MathF.Cos(heading), MathF.Sin(heading), 0f);
            var secondDir = new Vector3(MathF.Cos(heading + MathF.PI / 2f), MathF.Sin(heading + MathF.PI / 2f), 0f);
            var position = start + firstDir * first + secondDir * second;
            cam.Position = position;
            cam.Target = position + new Vector3(MathF.Cos(turn), MathF.Sin(turn), 0f);
        }

        var variant = (Environment.GetEnvironmentVariable("LANDENOR_FLIGHT_VARIANT") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries);
        // Captured before any variant switch so the same tuple can be assigned back once the
        // flight ends.
        var saved = (Settings.SunShadows, Settings.MapHdr, Settings.MapClouds, Settings.MapOcclusion, Settings.MapBloom, Settings.MapWater, Settings.MapSunRays, MapStream, Settings.MapViewDistance);
        if (variant.Contains("noshadow"))
        {
            Settings.SunShadows = false;
        }
        if (variant.Contains("nohdr"))
        {
            Settings.MapHdr = false;
        }
        if (variant.Contains("noclouds"))
        {
            Settings.MapClouds = false;
        }
        if (variant.Contains("noao"))
        {
            Settings.MapOcclusion = false;
        }
        if (variant.Contains("nobloom"))
        {
            Settings.MapBloom = false;
        }
        if (variant.Contains("nowater"))
        {
            Settings.MapWater = false;
        }
        if (variant.Contains("norays"))
        {
            Settings.MapSunRays = false;
        }
        if (variant.Contains("nostream"))
        {
            MapStream = false;
        }
        if (variant.Contains("view1"))
        {
            Settings.MapViewDistance = 1f;
        }
        var engineWas = Settings.MapEngine;
        // The engine is switched on for every run unless "noengine" is listed, whatever its
        // earlier setting was.
        Settings.MapEngine = !variant.Contains("noengine");
        Note("variant: " + (variant.Length == 0 ? "everything on" : string.Join(", ", variant)));
        Fly(0f);
        // A few frames at the start position before any timing begins.
        yield return Frames(3);

        // Cleared so the "slow" notes at the end cover only this flight.
        SlowLog.Clear();
        var marker = Environment.GetEnvironmentVariable("LANDENOR_FLIGHT_MARKER");
        if (!string.IsNullOrEmpty(marker))
        {
            File.WriteAllText(marker, DateTime.Now.ToString("O"));
        }
        var started = DateTime.Now;
        var stretches = new (string Name, float From, float To)[]
        {
            ("still at the start", 0f, 10f),
            ("forward", 10f, 18f),
            ("turn", 18f, NodeRow),
            ("forward again", NodeRow, 26f),
            ("still at the end", 26f, 30f),
        };
        foreach (var (name, from, to) in stretches)
        {
            // Frames before this index belong to earlier stretches and are skipped when the
            // stretch is summarised.
            var firstDt = stDts.Count;
            var mostLoading = 0;
            var mostPending = 0;
            var uploads = renderer.Uploads;
            var uploadMs = renderer.UploadMs;
            // The slowest upload is reset per stretch, while upload and draw totals are kept as
            // running counts and differenced.
            renderer.SlowestUploadMs = 0d;
            renderer.SlowestUpload = null;
            var draws = renderer.StatDraws;
            while (true)
            {
                // Time comes from the wall clock, so slow frames skip positions along the route
                // instead of slowing the flight.
                var t = (float)(DateTime.Now - started).TotalSeconds;
                if (t >= to)
                {
                    break;
                }
                Fly(t);
                mostLoading = Math.Max(mostLoading, archLoading);
                mostPending = Math.Max(mostPending, renderer.Textures.Pending);
                yield return Frames(1);
            }
            // Non-positive frame times are dropped, the rest turned into milliseconds and sorted
            // so quantiles are plain indexes: with 100 frames the median is element 50 and the 95%
            // figure element 95.
            var ms = stDts.Skip(firstDt).Where(x => x > 0f).Select(x => x * 1000f).OrderBy(x => x).ToList();
            if (ms.Count != 0)
            {
                // Frames a second divides by the stretch's planned length, not by the time
                // actually measured.
                Note($"{name} ({from:0}-{to:0} s): {ms.Count / (to - from):0} frames a second; frame median {ms[ms.Count / 2]:0.0} ms, 95% under {ms[(int)(ms.Count * 0.95)]:0.0}, worst {ms[ms.Count - 1]:0.0}; frames over 33 ms: {ms.Count(x => x > 33f)}, over 50 ms: {ms.Count(x => x > 50f)}, over 100 ms: {ms.Count(x => x > 100f)}; models loading up to {mostLoading}, textures waiting up to {mostPending}, drawn {MapVisible:N0}, editable objects {MapLive().Count:N0}; meshes sent to the graphics card {renderer.Uploads - uploads} in {renderer.UploadMs - uploadMs:0} ms (slowest: {renderer.SlowestUpload}); draws a frame {(renderer.StatDraws - draws) / Math.Max(1, ms.Count):N0}; profile {ProfileText(7)}");
            }
        }
        // Counts slots in state 0 whose priority is below float.MaxValue, alongside the reads
        // still in progress.
        Note($"end: models waiting {archSlots.Values.Count(s => s.State == 0 && s.Priority < float.MaxValue)}, reading {archLoading}; {LoadTimesText()}");
        foreach (var slow in SlowLog)
        {
            Note("slow: " + slow);
        }
        yield return Shot("flight_end");

        // Bytes are shown as whole megabytes by dividing by 1048576, and an error text is cut to
        // 600 characters.
        Note($"map engine: on {MapEngineOn}, ready {MapEngineReady}, status '{MapEngineStatus}', on the graphics card {MapEngineGpuBytes / 1048576L:N0} MB" + (MapEngineError != null ? ", ERROR " + MapEngineError.Substring(0, Math.Min(600, MapEngineError.Length)) : ""));
        // Restoring happens only when the iterator runs to its end.
        Settings.MapEngine = engineWas;
        cam.Fov = fov;
        (Settings.SunShadows, Settings.MapHdr, Settings.MapClouds, Settings.MapOcclusion, Settings.MapBloom, Settings.MapWater, Settings.MapSunRays, MapStream, Settings.MapViewDistance) = saved;
        SetMapMode(false);
    }
}
