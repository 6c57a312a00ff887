using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Runtime;
using System.Threading;
using System.Threading.Tasks;
using SharpDX;
using SharpDX.DXGI;
using SharpDX.Direct3D11;
using ImGuiNET;
using WelreTo.Core.Gta;
using WelreTo.Core.Gta.Game;
using WelreTo.Core.Gta.Look;
using WelreTo.Core.Gta.Map;
using WelreTo.Core.Mesh;
using WelreTo.Core.Scenes;
using WelreTo.Rendering;
using WelreTo.UI;
using WelreTo.Core;
using Vector2 = System.Numerics.Vector2;
using Vector3 = System.Numerics.Vector3;
using Vector4 = System.Numerics.Vector4;
using Weather = NodeRunner.Render.Weather;
using CloudWeather = NodeRunner.Render.CloudWeather;

namespace WelreTo.Editor;

/// <summary>
/// The editor in one window. Model mode and Map mode each keep their own
/// scene, undo history and cameras, so switching between them loses nothing.
/// </summary>
public sealed partial class EditorApp : IDisposable, WelreTo.Core.Addons.IAddonHost
{
    // ===================== map mode =============

    /// <summary>Find the prop of the map with that item number and select it
    /// (from Map Details).</summary>
    void SelectMapEntity(MapDocument doc, int index)
    {
        var ent = doc.Entities.FirstOrDefault(x => x.Index == index);
        if (ent is null || !objOf.TryGetValue(ent, out int o)) return;
        mapPinned.Add(doc.Name);         // keep loaded while you keep it selected
        Selected.Clear();
        Selected.Add(o); ActiveId = o;   // the node tree reveals it
        SelectionChanged();              // Scene Stats rebuild their selection cache
        SetStatus(Scene.Find(o)?.Name + " (" + doc.Name + ")");
    }

    /// <summary>Highlight the prop selected in the world, once its map has
    /// loaded (the load takes a moment, keep the selection pending until it
    /// is in).</summary>
    void WorldSelectAfterLoad()
    {
        if (pendingWorldSelect is not { } sel) return;
        if (!mapDocs.TryGetValue(sel.Item1, out var doc)) return;   // still loading
        pendingWorldSelect = null;
        SelectMapEntity(doc, sel.Item2);
    }

    /// <summary>Whether the new lighting is on, while map mode is on.</summary>
    bool MapNrLookOn => MapMode && Settings.MapNrLook;

    /// <summary>Water quads of the loaded water map (0 before it loads).</summary>
    internal int WaterQuads => waterMap?.Quads.Count ?? 0;

    /// <summary>How many distant lights are loaded (0 until they have
    /// loaded).</summary>
    internal int DistantLightCount => lightsR?.Count ?? 0;

    /// <summary>How dark the sky is at this hour, 0 (day) to 1 (night): the
    /// distant street lights show from dusk to dawn.</summary>
    static float NightOf(float hour)
    {
        Vector3 sun = GtaLighting.SkyOf(hour).Item3;
        // The sun's height (Z of its direction) drives it: with the sun above 0.12 the result is
        // 0, and it reaches 1 once the sun is 0.08 below the horizon, e.g. Z = 0.02 gives 0.1 * 5
        // = 0.5.
        float n = 0.12f - sun.Z;                 // how low the sun stands at that hour
        return Math.Clamp(n * 5f, 0f, 1f);       // 0 by day .. 1 through the night
    }

    /// <summary>The night world: the cities and the roads strung with lights,
    /// seen from far away (the game's distant lights). The lamp glow near
    /// the camera joins once the lights have loaded.</summary>
    void DrawMapLights(Viewport vp, Matrix4x4 viewProj)
    {
        if (!Settings.MapNightLights || world is null) return;
        // The distant street lights are switched on in the dark.
        float night = MapNrLookOn ? mapLight.NightLights : NightOf(Hour);
        if (night <= 0.01f) return;
        if (lightsR is null)
        {
            // Load the whole loaded world's lights once, as a background task:
            // the first night after a load the city is dark for a moment.
            var w = world!;
            // The task is kept across frames so the load starts only once; each frame polls it and
            // draws nothing until it completes.
            lightsTask ??= Task.Run(() => DistantLights.Load(w));
            if (!lightsTask.IsCompleted) return;
            // The renderer is made even when the load failed, so lightsR is no longer null and the
            // load is not retried; it then simply holds no lights.
            lightsR = new DistantLightsRenderer(gpu.Device);
            if (!lightsTask.IsFaulted) lightsR.SetLights(gpu.Device, lightsTask.Result.Positions, lightsTask.Result.Colours);
        }
        // The near lamps join in once the distant lights have loaded.
        if (lampsR is null && !lampsFailed && gpu.FeatureLevel11 &&
            lightsTask is { IsCompletedSuccessfully: true } done)
        {
            try { lampsR = new LampLightRenderer(gpu.Device); lampsR.SetLamps(done.Result.Positions, done.Result.Colours, done.Result.Lamps); }
            catch (Exception e)
            {
                lampsFailed = true; lampsR?.Dispose(); lampsR = null;
                SetStatus("Night lamps off: " + e.Message);
            }
        }
        var cam = vp.Camera;
        var v = new DistantLightsRenderer.Vars
        {
            ViewProj = viewProj,
            Eye = new Vector4(cam.Eye, 1.15f / MathF.Max(vp.H, 1f)),
            Right = new Vector4(cam.Right, MapNrLookOn && mapLight.IsHdr ? 1f : 0f),
            Up = new Vector4(Vector3.Normalize(Vector3.Cross(cam.Right, cam.Forward)), night)
        };
        lightsR.Draw(in v);
        // The light pass leaves its own blend, depth and shader state bound; the scene passes that
        // follow expect the renderer's own.
        renderer.RebindScene();                  // other passes rebind their own states
    }

    /// <summary>The lamp glow around the camera at night: street lamps, shop
    /// signs, window spill onto the ground and walls (new lighting). Drawn
    /// after the opaque scene, over the HDR image; HDR only.</summary>
    void DrawMapLamps(Viewport vp, Matrix4x4 viewProj)
    {
        if (lampsR is null || !Settings.MapNightLights || !MapNrLookOn || !mapLight.IsHdr || hdrImage is null) return;
        float night = mapLight.NightLights;
        if (night <= 0.01f) return;
        // The lamps read the scene colour and depth copies; without either there is nothing to
        // light, so the pass is skipped.
        var (scene, depth) = hdrImage.Snapshot(gpu);
        if (depth is null || scene is null) return;
        // Lit by the scene's own ambient light, so the spill matches the walls
        // and the hour. The gain is the knob the user turns
        // (Settings.MapLampLight).
        Vector3 ambient = (mapLight.SkyAmbient + mapLight.GroundAmbient) * 0.5f;
        // Rec. 709 luminance of the ambient, floored at 0.03 so a black night ambient still gives
        // the lamps some level.
        float ambLum = MathF.Max(0.03f, Vector3.Dot(ambient, new Vector3(0.2126f, 0.7152f, 0.0722f)));
        float gain = night * Settings.MapLampLight * 0.12f * LampGain;
        var cam = vp.Camera;
        hdrImage.BindColorOnly();
        lampsR.Draw(viewProj, cam.Eye, cam.Right,
            Vector3.Normalize(Vector3.Cross(cam.Right, cam.Forward)), (int)MathF.Floor(Hour) % 24, gain,
            ambient * (ambLum / MathF.Max(0.0001f, Vector3.Dot(ambient, new Vector3(0.2126f, 0.7152f, 0.0722f)))), scene, depth,
            vp.X, vp.Y, vp.W, vp.H);
        // Drawing bound the colour target alone; the HDR colour and depth targets are put back for
        // the passes after it.
        hdrImage.Rebind(gpu);
        renderer.RebindScene();
    }

    /// <summary>
    /// The game's sea, lakes and rivers (water.xml).
    /// Drawn before the scene, so the pier and the hulls float over it.
    /// </summary>
    void DrawMapWater(Viewport vp, Matrix4x4 viewProj)
    {
        // HDR colours are linear; this takes them to gamma 2.2 for the plain water shader, with
        // negatives clamped to 0 before the power.
        static Vector3 D(Vector3 t, bool hdr) => hdr
            ? new Vector3(MathF.Pow(MathF.Max(t.X, 0), 1 / 2.2f), MathF.Pow(MathF.Max(t.Y, 0), 1 / 2.2f), MathF.Pow(MathF.Max(t.Z, 0), 1 / 2.2f))
            : t;

        if (!Settings.MapWater || game is null) return;
        if (waterMap is null)
        {
            // The water map loads as a background task; a failed load leaves
            // an empty one.
            var g = game;
            waterTask ??= Task.Run(() => WelreTo.Core.Gta.Water.WaterMap.Load(g.ReadPath));
            if (!waterTask.IsCompleted) return;
            // A faulted load leaves an empty map, so waterMap is set and the load is not tried
            // again.
            waterMap = waterTask.IsFaulted ? new WelreTo.Core.Gta.Water.WaterMap() : waterTask.Result;
            waterR ??= new WaterRenderer(gpu.Device);
            waterR.SetSurfaces(gpu.Device, waterMap.Triangles(30000f));
        }
        // With no surfaces there is nothing to draw, for instance after a failed or empty load.
        if (waterR is null || !waterR.HasSurfaces) return;

        // The water the game draws: swell, flow, foam, the game's colour,
        // from the viewport's opaque-colour copy when there is one; without
        // it (8-bit, no HDR) the plain look below stands in.
        if (MapNrLookOn && mapLight.IsHdr && hdrImage is not null && gpu.FeatureLevel11 && !gameWaterFailed)
        {
            // The game's water, loaded as a background task so the first switch
            // back from the model does not stall.
            if (gameWaterData is null)
            {
                var g = game;
                gameWaterTask ??= Task.Run(() => WelreTo.Core.Gta.WaterLook.GameWater.Load(g));
                if (gameWaterTask.IsCompleted)
                {
                    // A failed load switches the game's water off for the session and falls back
                    // to the plain water below.
                    if (gameWaterTask.IsFaulted) { gameWaterFailed = true; SetStatus("Water: " + gameWaterTask.Exception?.GetBaseException().Message); }
                    else gameWaterData = gameWaterTask.Result;
                }
            }
            if (gameWaterData is not null)
            {
                try
                {
                    if (gameWater is null)
                    {
                        gameWater = new GameWaterRenderer(gpu.Device);
                        gameWater.SetSurfaces(gameWaterData);
                    }
                }
                catch (Exception e)
                {
                    gameWaterFailed = true; gameWater?.Dispose(); gameWater = null;
                    SetStatus("Water: " + e.Message);
                }
                if (gameWater is not null)
                {
                    var (scene, depth) = hdrImage.Snapshot(gpu);
                    var lit = mapLight;
                    var cam = vp.Camera;
                    double phase = ImGui.GetTime();
                    gameWater.Draw(viewProj, cam.Eye, cam.Near, cam.Far,
                        (float)(phase % 3600),
                        new GameWaterRenderer.Light
                        {
                            SunDirection = lit.SunDirection, SunColor = lit.SunColor,
                            SkyAmbient = lit.SkyAmbient, Zenith = lit.Zenith,
                            Horizon = lit.Horizon, SunDisc = lit.SunDisc, FogDistance = lit.FogDistance,
                            Hdr = true, Fog = Settings.MapFog
                        }, depth, scene,
                        new Vector4(vp.X, vp.Y, vp.W, vp.H),
                        Settings.MapWaterWaves, renderer.WaterMeshes);
                    // The game's water changes the blend state; alpha blending is restored before
                    // the scene.
                    gpu.Context.OutputMerger.SetBlendState(renderer.Alpha, new SharpDX.Mathematics.Interop.RawColor4(0f, 0f, 0f, 0f), -1);
                    renderer.RebindScene();
                    // The game's water replaces the plain water, so the plain pass below is
                    // skipped.
                    return;
                }
            }
        }

        var (zen, hor, sun, disc) = GtaLighting.SkyOf(Hour);
        if (MapNrLookOn)
        {
            zen = D(mapLight.Zenith, mapLight.IsHdr);
            hor = D(mapLight.Horizon, mapLight.IsHdr);
            sun = mapLight.Sun;
            disc = mapLight.SunDisc;
        }
        // Sky brightness from the zenith colour, e.g. a zenith of (0.4, 0.5, 0.6) gives 1.5 / 1.4,
        // held at 1; at night it stays no lower than 0.08 so the deep water never goes fully
        // black.
        float bright = MathF.Max(0.08f, MathF.Min(1f, (zen.X + zen.Y + zen.Z) / 1.4f));
        var deep = new Vector3(0.05f, 0.16f, 0.19f) * bright;

        // Fog: the water matches the ground (the renderer's own fog state).
        var (fogColour, fogRange) = renderer.Fog;
        if (MapNrLookOn)
        {
            Vector3 fh = mapLight.IsHdr ? new Vector3(MathF.Pow(mapLight.Horizon.X, 1f/2.2f), MathF.Pow(mapLight.Horizon.Y, 1f/2.2f), MathF.Pow(mapLight.Horizon.Z, 1f/2.2f)) : mapLight.Horizon;
            // The w of the fog colour switches fog on or off in the shader.
            fogColour = new Vector4(fh, Settings.MapFog ? 1 : 0);
            // Fog starts at a quarter of the fog distance, e.g. 2000 m gives 500 m to 2000 m; z
            // flags HDR.
            fogRange = new Vector4(mapLight.FogDistance * 0.25f, mapLight.FogDistance, mapLight.IsHdr ? 1 : 0, 0);
        }
        var v = new WaterRenderer.Vars
        {
            ViewProj = viewProj,
            // w of eye carries the water clock
            Eye = new Vector4(vp.Camera.Eye, (float)(ImGui.GetTime() % 10000.0)),
            SunDir = new Vector4(sun, disc * MathF.Max(0, MathF.Min(1, sun.Z * 4))),
            Zenith = new Vector4(zen, 1f),
            Horizon = new Vector4(hor, 1f),
            Deep = new Vector4(deep, 0.82f),
            FogColour = fogColour, FogRange = fogRange
        };
        waterR.Draw(in v);
        renderer.RebindScene();
    }

    /// <summary>
    /// The sky is only drawn in a shaded perspective view of the map, not in ortho, wireframe,
    /// other shading modes or interior light.
    /// </summary>
    bool MapSkyOn(Viewport vp) => MapMode && Settings.MapSky
        && !vp.Camera.Ortho && vp.Shading == 0 && !wireOnly(vp) && !InteriorLight;

    /// <summary>The sky of the hour behind the whole map (evening orange, day
    /// blue, night dark), with the sun. Needs no depth buffer, so it runs in
    /// the very first phase.</summary>
    void DrawMapSky(Matrix4x4 viewProj, bool behind = false)
    {
        sky ??= new SkyRenderer(gpu.Device);
        // with the new lighting the sky comes from the map's own light
        if (MapNrLookOn)
        {
            var L = mapLight;
            if (L.PhysicalSky) sky.PrepareTable(L.Sun.Z, MapLighting.SkyBalance);
            // Volumetric clouds on top, when HDR is on (the cloud pass stores
            // into the HDR scene target). The weather is editable
            // (Settings.MapWeather).
            ShaderResourceView? clouds2 = null;
            if (L.IsHdr && Settings.MapClouds && gpu.FeatureLevel11 && !cloudsFailed)
            {
                var vp2 = drawViewport;
                if (vp2 is not null)
                {
                    try
                    {
                        clouds ??= new CloudRenderer(gpu.Device);
                        var weather = CloudWeather.For(System.Enum.TryParse<Weather>(Settings.MapWeather, out var w2) ? w2 : Weather.Clear);
                        // With MSAA and the sky drawn behind the scene, the clouds read the
                        // resolved depth so they stay behind the geometry.
                        clouds2 = clouds.Render(viewProj, vp2.Camera.Eye, L, weather, (int)vp2.W, (int)vp2.H, 1,
                            behind && gpu.SampleCount > 1 ? gpu.DepthRead : null, vp2.X, vp2.Y);
                    }
                    catch { cloudsFailed = true; }
                    // the cloud pass re-targets the rasterizer and the HDR target
                    gpu.Context.Rasterizer.SetViewport(vp2.X, vp2.Y, vp2.W, vp2.H);
                    gpu.Context.Rasterizer.SetScissorRectangle((int)vp2.X, (int)vp2.Y, (int)(vp2.X + vp2.W), (int)(vp2.Y + vp2.H));
                    hdrImage?.Rebind(gpu);
                    gpu.Context.OutputMerger.SetDepthStencilState(behind ? renderer.DepthRead : renderer.DepthOff, 0);
                    gpu.Context.Rasterizer.State = renderer.CullNone;
                }
            }
            sky.Draw(viewProj, L.Zenith, L.Horizon, L.SunDirection, L.SunDisc, L.IsHdr, L.PhysicalSky, L.NightLights, L.SunTint, L.Sun, 0f, clouds2);
            return;
        }
        var (zenith, horizon, sunDir, sunDisc) = GtaLighting.SkyOf(Hour);
        sky.Draw(viewProj, zenith, horizon, sunDir, sunDisc,
            horizon * 0.55f + new Vector3(0.02f));
    }

    /// <summary>Fog with the sky's colour (Settings.MapFog): a haze that hides
    /// the far city against the sky, never nearer than 300 m.</summary>
    void SetMapFog(Camera cam)
    {
        if (MapNrLookOn)        // new Light
        { float dist = MathF.Min(MathF.Max(MathF.Max(Settings.MapFogDistance, 300), cam.Eye.Z * 2.5f), cam.Far * 0.95f);
          mapLight = mapLight with { FogDistance = dist };
          // The new lighting applies fog through the map look, so the old fog state is turned off
          // to avoid fogging twice.
          renderer.SetMapLook(in mapLight, cam.Eye, Settings.MapFog); renderer.FogOff(); return; }
        else { var (_, horizon, sun, disc) = GtaLighting.SkyOf(Hour);
        float dist = MathF.Min(MathF.Max(MathF.Max(Settings.MapFogDistance, 300), cam.Eye.Z * 2.5f), cam.Far * 0.95f);
        // Night is 1 with the sun at the horizon and 0 once its height reaches a third, e.g. Z =
        // 0.1 gives 0.7; it tints the fog orange near the sun.
        float night = 1 - MathF.Min(MathF.Abs(sun.Z) * 3, 1);
        renderer.SetFog(horizon, 0.9f, dist * 0.35f, dist,
            new Vector3(0.35f, 0.2f, 0.08f) * night * disc, sun);
        }
    }

    /// <summary>The sky, haze and view distance switches in the map toolbar.</summary>
    void MapLookControls()
    {
        bool sky = Settings.MapSky;
        bool fog = Settings.MapFog;
        bool tints = renderer.TintPalettes;
        if (ImGui.Checkbox("Sky##maplook", ref sky)) { Settings.MapSky = sky; Settings.Save(); }
        Theme.Tip("The sky of the hour behind the map (Sun slider in the toolbar), with the sun.");
        ImGui.SameLine();
        if (ImGui.Checkbox("Haze##maplook", ref fog)) { Settings.MapFog = fog; Settings.Save(); }
        Theme.Tip("Far away the map fades into the sky's colour, like in the game.");
        ImGui.SameLine();
        if (ImGui.Checkbox("Tints##maplook", ref tints)) renderer.TintPalettes = tints;
        Theme.Tip("Buildings with a tint shader take their real colours from the game's palette.");
        ImGui.SameLine();
        bool nr = Settings.MapNrLook;
        if (ImGui.Checkbox("New light##maplook", ref nr)) { Settings.MapNrLook = nr; Settings.Save(); }
        Theme.Tip("New lighting: sun or moon of the hour, light from the sky and the ground, sky on shiny surfaces.");
        ImGui.SameLine();
        bool water = Settings.MapWater;
        if (ImGui.Checkbox("Water##maplook", ref water)) { Settings.MapWater = water; Settings.Save(); }
        Theme.Tip("The game's sea, lakes and rivers (water.xml): swell, waves rolling in along the shore, foam, the colour of each place.");
        if (Settings.MapWater)
        {
            ImGui.SameLine();
            bool waves = Settings.MapWaterWaves;
            if (ImGui.Checkbox("Waves##maplook", ref waves)) { Settings.MapWaterWaves = waves; Settings.Save(); }
            Theme.Tip("The open sea moves up and down with the game's swell (3D waves).");
        }
        ImGui.SameLine();
        bool nightLights = Settings.MapNightLights;
        if (ImGui.Checkbox("Night lights##maplook", ref nightLights)) { Settings.MapNightLights = nightLights; Settings.Save(); }
        Theme.Tip("At night, the lights of the city and the roads seen from far away (the game's distant lights).");
        if (Settings.MapHdr)
        {
            // Clouds (volumetric, HDR-based)
            bool clouds = Settings.MapClouds;
            if (ImGui.Checkbox("Clouds##maplook", ref clouds)) { Settings.MapClouds = clouds; Settings.Save(); }
            Theme.Tip("Clouds in volume drifting with the wind, from the weather below.");
            ImGui.SameLine();
            string[] wxs = System.Enum.GetNames<Weather>();
            // An unknown saved weather gives index -1 and is held at 0, the first entry.
            int wi = Math.Max(0, Array.IndexOf(wxs, Settings.MapWeather));
            ImGui.SetNextItemWidth(130f);
            if (ImGui.Combo("Weather##maplook", ref wi, wxs, wxs.Length)) { Settings.MapWeather = wxs[wi]; Settings.Save(); }
            // HDR
            bool hdr = Settings.MapHdr;
            if (ImGui.Checkbox("HDR##maplook", ref hdr)) { Settings.MapHdr = hdr; Settings.Save(); }
            Theme.Tip("Light beyond white (sun, sky, lamps) brought to the screen by a filmic curve; glow and shade in the nooks.");
            ImGui.SameLine();
            float exp = Settings.MapExposure;
            ImGui.SetNextItemWidth(120f);
            if (ImGui.SliderFloat("Exposure##maplook", ref exp, 0.3f, 3f, "%.2f")) Settings.MapExposure = exp;
            // The exposure is saved once the drag ends, not on every frame it moves.
            if (ImGui.IsItemDeactivatedAfterEdit()) Settings.Save();
            // Sun rays
            bool rays = Settings.MapSunRays;
            if (ImGui.Checkbox("Sun rays##maplook", ref rays)) { Settings.MapSunRays = rays; Settings.Save(); }
            Theme.Tip("The sun's light spilling through the air, between buildings, trees and hills, when you look towards it.");
            ImGui.SameLine();
            // Sharpen (a touch of it, to bring out the detail of the textures)
            float shp = Settings.MapSharpen;
            ImGui.SetNextItemWidth(120F);
            if (ImGui.SliderFloat("Sharpness##maplook", ref shp, 0f, 1f, "%.2f")) Settings.MapSharpen = shp;
            if (ImGui.IsItemDeactivatedAfterEdit()) Settings.Save();
            Theme.Tip("Brings out the fine detail of the textures (0: the image as drawn).");
            if (Settings.MapNightLights)
            {
                // How much the lamps light up: ground, walls and the sign
                // glow around a street lamp, the shop windows at night, in
                // the HDR image (0: off)
                float ll = Settings.MapLampLight;
                ImGui.SetNextItemWidth(160f);
                if (ImGui.SliderFloat("Lamp light##maplook", ref ll, 0f, 3f, "%.2f")) Settings.MapLampLight = ll;
                if (ImGui.IsItemDeactivatedAfterEdit()) Settings.Save();
                Theme.Tip("At night, how much the street lamps, windows and signs light the ground and the walls around them.");
                if (lampsR is not null)
                {
                    ImGui.SameLine();
                    Ui.TextDisabled($"{lampsR.Count:N0} lamps");
                }
            }
        }
        else
        {
            // 8-bit: no HDR, the picture stays as drawn (the screen-space
            // effects need the float image)
            bool hdr = Settings.MapHdr;
            if (ImGui.Checkbox("HDR##maplook", ref hdr)) { Settings.MapHdr = hdr; Settings.Save(); }
        }
        bool parallax = renderer.Parallax;
        if (ImGui.Checkbox("Relief##maplook", ref parallax)) renderer.Parallax = parallax;
        Theme.Tip("Parallax (PXM): ground, stones and walls that have a height map look raised up close, like in the game.");
        if (MapEngineAvailable)
        {
            ImGui.SameLine();
            bool me = Settings.MapEngine;
            if (ImGui.Checkbox("Map engine##maplook", ref me)) { Settings.MapEngine = me; Settings.Save(); }
            Theme.Tip("Draws the game's map with the fast map engine: the city is sharp at once and stays smooth while you fly. Needs HDR and New light. Off: Landenor's own map drawing (always used in Play).");
        }
        if (Settings.MapFog)
        {
            float fd = Settings.MapFogDistance;
            ImGui.SetNextItemWidth(-1);
            if (ImGui.SliderFloat("##fogdist", ref fd, 500, 20000, "haze hides all at %.0f m")) Settings.MapFogDistance = fd;
            if (ImGui.IsItemDeactivatedAfterEdit()) Settings.Save();
        }
        float vd = Settings.MapViewDistance;
        ImGui.SetNextItemWidth(160F);
        if (ImGui.SliderFloat("View distance##maplook", ref vd, 0.25f, 4f, "x %.2f")) Settings.MapViewDistance = vd;
        if (ImGui.IsItemDeactivatedAfterEdit()) Settings.Save();
        Theme.Tip("How far the detailed models reach (x the game's distances). Higher: more detail far away, more to load.");
        float sd = Settings.MapShadowDistance;
        ImGui.SetNextItemWidth(160F);
        if (ImGui.SliderFloat("Shadow distance##maplook", ref sd, 100f, 2000f, "%.0f m")) Settings.MapShadowDistance = sd;
        if (ImGui.IsItemDeactivatedAfterEdit()) Settings.Save();
    }

    /// <summary>True while the top bar shows the GTA map.</summary>
    public bool MapMode { get; private set; }

    // the scene the model properties and model-mode groups work on: the
    // model scene even while MapMode is on (tab groups and the viewports
    // follow `Scene` itself)
    Scene? modelScene => MapMode ? otherMode?.Scene : Scene;

    /// <summary>Where the converted map meshes live.</summary>
    static string MapMeshesDir => System.IO.Path.Combine(MapCacheDir, "meshes");

    /// <summary>Where the downloaded map drawables live (and their converted
    /// mesh parts): the LANDENOR_MAPCACHE folder, or the user's local
    /// application data.</summary>
    static string MapCacheDir
    {
        // An empty variable counts as unset.
        get { var o = System.Environment.GetEnvironmentVariable("LANDENOR_MAPCACHE"); return string.IsNullOrEmpty(o) ? Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "Landenor", "mapcache") : o; }
    }

    static string MapModelsDir => System.IO.Path.Combine(MapCacheDir, "models");

    /// <summary>Switch between the model editor and the GTA map.</summary>
    public void SetMapMode(bool on)
    {
        if (on == MapMode) return;
        // The steps below end all per-scene work before the scenes are swapped, as the state they
        // hold belongs to the scene being left.
        if (PlayOn) StopPlay();  // a drive in progress ends before the world changes
        if (ModalActive) CancelModal();   // extrude/bevel/outset don't cross modes
        if (placeGhost >= 0) EndPlacement();  // a prop being placed stops with the mode
        cubeProj = null; lastMeshOp = null; lastAdd = null;   // all were per scene
        SculptMode = false; paintMode = false;   // the brush is per model
        if (Level != SubObject.Object) Level = SubObject.Object;
        // This mode's state is stored before the swap so switching back restores it exactly.
        var mine = new ModeState
        {
            Scene = Scene, Undo = Undo,
            Selected = new HashSet<int>(Selected), ActiveId = ActiveId,
            SubSel = new Dictionary<int, PolySelection>(subSel),
            Cams = Viewports.Select(v => v.Camera).ToArray(),
            Dirty = Dirty,
            Maximized = Maximized, ActiveViewport = ActiveViewport
        };
        // The first switch builds the other mode; afterwards otherMode always holds the mode not
        // on screen.
        var theirs = otherMode ?? new ModeState   // map mode starts with its
        {                                          // own fresh scene + sky cam
            Scene = new Scene(),
            Undo = new UndoStack { ImmutableMeshes = true },   // meshes shared by value: snapshots stay exact
            Cams = Viewports.Select(v => new Camera { Kind = v.Camera.Kind, Ortho = v.Camera.Ortho }).ToArray(),
            Maximized = true, ActiveViewport = 3        // perspective
        };
        if (otherMode is null)
        {
            foreach (var c in theirs.Cams) c.Far = 6000f;   // the GTA world is km-scale
            theirs.Scene.Folders.Clear();    // an empty map scene has no folders
            // Camera 4 (perspective): a view over the city to start with.
            var sky = theirs.Cams[3];
            sky.Target = new Vector3(195f, -934f, 30f);
            sky.Distance = 80f;
        }
        // back to the model: the map's world models are let go
        if (!on) try { ReleaseWorldModels(true); } catch { }
        otherMode = mine;
        MapMode = on;
        // The map pages a lot: keep the garbage collector's pauses short while
        // it is on.
        GCSettings.LatencyMode = on ? GCLatencyMode.SustainedLowLatency : GCLatencyMode.Interactive;
        // The map mode's thread runs above normal priority.
        try { System.Threading.Thread.CurrentThread.Priority = on ? System.Threading.ThreadPriority.AboveNormal : System.Threading.ThreadPriority.Normal; } catch { }
        Scene = theirs.Scene;
        Undo = theirs.Undo;
        MapUndoSetup();   // map ops record into the prop attributes (undo of a move)
        // The selection sets are refilled rather than replaced, so every holder of them sees the
        // new mode's.
        Selected.Clear(); Selected.UnionWith(theirs.Selected);
        ActiveId = theirs.ActiveId;
        subSel.Clear(); foreach (var kv in theirs.SubSel) subSel[kv.Key] = kv.Value;
        // Only as many cameras as both arrays have are restored.
        for (int i = 0; i < Viewports.Length && i < theirs.Cams.Length; i++)
            Viewports[i].Camera = theirs.Cams[i];
        Dirty = theirs.Dirty;
        Maximized = theirs.Maximized; ActiveViewport = theirs.ActiveViewport;
        renderer.Invalidate();
        hubLayout = null;   // the layout rebuilds
        SelectionChanged();
        // the Props tab in map mode, the Models tab in model mode; the
        // sidebar opens either way
        propTab = on ? PropTab.Props : PropTab.Models;
        ShowPanel = true;
        SetStatus(on
            ? "MAP mode: the GTA world around the camera, place props, save the .ymap files (Map tab on the right)."
            : "MODEL mode.");
        // Map mode follows the game path the user already gave
        if (on && game is null && gameTask is null &&
            GameFiles.LooksLikeGta(Settings.GtaFolder, out _))
            StartGameLoad(Settings.GtaFolder);
    }

    /// <summary>The two mode switches, centred under the menus (pressing
    /// the other one switches the mode).</summary>
    void ModeTabs()
    {
        const float width = 74f;
        // Two buttons of 74 with a 6 gap, centred in the window; if the menus already reach past
        // that, they go after the menus.
        float x = (gpu.Width - width * 2 - 6f) * 0.5f;
        if (ImGui.GetCursorPosX() > x) x = ImGui.GetCursorPosX() + NodeRow;
        ImGui.SetCursorPosX(x);
        ImGui.PushStyleVar(ImGuiStyleVar.FramePadding, new Vector2(6, 1));
        if (Theme.Toggle("Model", !MapMode, new Vector2(width, 0)))
            SetMapMode(false);
        Theme.Tip("Model your props, MLO and buildings");
        ImGui.SameLine(0f, 6);
        if (Theme.Toggle("Map", MapMode, new Vector2(width, 0)))
            SetMapMode(true);
        Theme.Tip("Open GTA maps (.ymap), place props on the ground or walls, save for FiveM");
        ImGui.PopStyleVar();
    }
}
