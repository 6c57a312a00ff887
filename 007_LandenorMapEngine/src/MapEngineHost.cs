using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Numerics;
using NodeRunner.App.World;
using NodeRunner.Data.Installation;
using NodeRunner.Data.FileSystem;
using NodeRunner.Data.Maps;
using NodeRunner.Render;
using NodeRunner.Data.NavMeshes;
using Vortice.Direct3D11;

namespace Landenor.MapEngine;

/// <summary>
/// One map view: a Direct3D 11 device plus everything the renderer draws
/// into it. The host owns the device and the swap chain; the engine owns the draw.
/// </summary>
public sealed class MapEngineHost : IDisposable
{
    private readonly ID3D11Device _device;
    private readonly ID3D11DeviceContext _context;
    private readonly ModelRenderer _renderer;
    private readonly ModelLayer _layer = new();
    private readonly WorldLoader _loader = new();
    private readonly Camera _camera = new();
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private ShadowMaps? _shadows;
    private PickBuffer? _pick;
    private SceneLighting _lighting = SceneLighting.Neutral;
    private HashSet<uint> _hiddenMaps = new();
    private static readonly IReadOnlyList<MapEntity> NoSelection = Array.Empty<MapEntity>();
    // Nav-mesh tiles read so far, for the editor's overlay.
    private readonly Dictionary<NavMeshTileKey, NavMeshTile?> _navTiles = new();

    /// <summary>Wraps an existing device the host owns -- the host keeps it alive.</summary>
    public MapEngineHost(nint device, nint context)
    {
        // The wrappers below release their references on dispose; these AddRefs balance that so
        // the host's own references survive.
        Marshal.AddRef(device);
        Marshal.AddRef(context);
        _device = new ID3D11Device(device);
        _context = new ID3D11DeviceContext(context);
        // Static and process-wide: set before the renderer is built, and affects every
        // ModelRenderer.
        ModelRenderer.StandardDepth = false;
        _renderer = new ModelRenderer(_device, _context);
    }

    internal ID3D11Device Device => _device;
    internal ID3D11DeviceContext Context => _context;
    internal ModelRenderer Renderer => _renderer;
    internal WorldLoader Loader => _loader;

    /// <summary>Creates the model and animation viewer the host embeds.</summary>
    public CharacterViewer CreateCharacterViewer() => new(this);

    /// <summary>
    /// The renderer's decal depth offset. It is host-wide: every embedded view reads
    /// the one value.
    /// </summary>
    public static bool DecalOffset
    {
        get => ModelRenderer.DecalOffset;
        set => ModelRenderer.DecalOffset = value;
    }

    /// <summary>Progress and problems for the host UI.</summary>
    public string? Status => _loader.Status;
    public string? Error => _loader.Error;
    public bool IsBusy => _loader.IsBusy;
    public bool HasMap => _loader.Maps is not null && _loader.Models is not null;

    public long GpuBytes => _layer.GpuBytes;
    public float PreloadProgress => _layer.PreloadProgress();
    /// <summary>Failures caught this session, for the editor's Errors tab.</summary>
    public IReadOnlyList<string> Errors => NodeRunner.App.Diagnostics.ErrorLog.Snapshot()
        .Select(e => e.ToString() ?? "").ToList();

    /// <summary>Opens one installation's archives; the world loads as the view asks for cells.</summary>
    public void LoadGame(string folder, bool enhanced = false, bool multiplayerMap = true)
    {
        var game = new GameInstallation(folder,
            enhanced ? GameEdition.Enhanced : GameEdition.Legacy, "host");
        _loader.Load(game, new MapSelection(
            multiplayerMap ? MapVersion.Multiplayer : MapVersion.SinglePlayer));
    }

    /// <summary>The lighting the last <see cref="Update"/> put in the scene.</summary>
    public SceneLighting Lighting => _lighting;

    /// <summary>
    /// Sets this frame's shared state and streams the world. Call once per frame with
    /// the same matrix the draw uses. Shadows are drawn when asked for and the sun
    /// is up: <see cref="MapEngineFrame.ShadowSize"/> is the cascade resolution, 0 keeps
    /// the default; <paramref name="enabled"/> false pauses streaming and shadows.
    /// </summary>
    public void Update(in MapEngineFrame f, bool enabled = true)
    {
        var lighting = SceneLighting.ForHour(f.Hour, f.FogDistance);
        if (f.Hdr)
        {
            lighting = lighting.ForHdr();
            if (f.PhysicalSky)
                lighting = lighting.WithPhysicalSky();
        }
        // A known weather name changes the clouds.
        if (Enum.TryParse<Weather>(f.Weather, out var weather))
            lighting = lighting.WithWeather(CloudWeather.For(weather));
        _lighting = lighting;
        _camera.Position = f.Eye;
        _camera.Yaw = f.Yaw;
        _camera.Pitch = f.Pitch;
        _camera.FieldOfView = f.FieldOfView;
        _camera.NearPlane = f.NearPlane;
        _renderer.CameraPosition = f.Eye;
        // Wrapped each hour so the float stays small enough to keep sub-second precision in
        // shaders.
        _renderer.Time = (float)(_clock.Elapsed.TotalSeconds % 3600.0);
        // Anisotropy below 1 is raised to 1.
        _renderer.Anisotropy = Math.Max(1, f.Anisotropy);
        _renderer.Lighting = lighting;
        _layer.SurfaceDetail = f.SurfaceDetail;
        // View distance below 0.25 is raised to 0.25; the hour is truncated, e.g. 18.9 passes 18.
        _layer.Update(_loader, _renderer, f.Eye, MathF.Max(0.25f, f.ViewDistance),
            (int)f.Hour, enabled);
        // Shadows need the sun a little above the horizon (Z above 0.02), so dawn and dusk draw
        // none.
        var shadows = enabled && f.Shadows && lighting.SunDirection.Z > 0.02f;
        if (shadows)
        {
            int size = f.ShadowSize > 0 ? f.ShadowSize : 2048;
            // Shadow maps are sized at creation, so a new resolution disposes the old set before
            // building one.
            if (_shadows is not null && _shadows.Size != size)
            {
                _shadows.Dispose();
                _shadows = null; // resolution changes rebuild the target
            }
            _shadows ??= new ShadowMaps(_device, _context, size);
            _shadows.Update(_camera, f.AspectRatio, lighting.SunDirection, f.ShadowDistance,
                _layer.CastersChanged());
            _layer.DrawShadows(_renderer, _shadows);
        }
        // Cleared whenever shadows are off, so the draw never samples a stale map.
        _renderer.Shadows = shadows ? _shadows : null;
    }

    /// <summary>Draws the streamed world. Call inside the host's active frame.</summary>
    public void Draw(in MapEngineFrame f, Action? beforeTranslucent = null) =>
        _layer.Draw(_renderer, f.ViewProjection, NoSelection, f.Eye,
            f.FogDistance > 0 ? f.FogDistance : float.PositiveInfinity, beforeTranslucent);

    /// <summary>
    /// The placed entity under the given pixel: its map, its index there, its archetype
    /// and the hit point; null when nothing placed is hit.
    /// </summary>
    public (uint MapHash, int Index, uint Archetype, Vector3 Point)? Pick(
        Matrix4x4 viewProjection, int width, int height, int x, int y)
    {
        _pick ??= new PickBuffer(_device, _context);
        // Pick buffer is created lazily and kept for later picks.
        if (_layer.PickHit(_renderer, _pick!, viewProjection, width, height, x, y, null) is not (var hit, var point, _))
            return null;
        // A hit without a map can't be addressed by map and index, so it reports no pick.
        if (hit.Map is not { } map)
            return null;
        // The entity's position in its map, found by identity.
        int index = -1;
        for (var i = 0; i < map.Entities.Count; i++)
            if (ReferenceEquals(map.Entities[i], hit))
            {
                index = i;
                break;
            }
        // Index stays -1 if the entity is no longer in its map's list.
        return (map.NameHash, index, hit.ArchetypeHash, point);
    }

    /// <summary>The loaded world's car generators near the center, for the editor's
    /// overlay.</summary>
    public List<(uint MapHash, int Index, Vector3 Position, float Angle,
        float Length, float Width, uint CarModel)> CarGeneratorsNear(Vector3 center, float radius)
    {
        var result = new List<(uint, int, Vector3, float, float, float, uint)>();
        var all = _loader.Maps;
        if (all is null)
            return result;
        float radiusSq = radius * radius;
        foreach (var map in all.Maps)
        {
            var gens = map.CarGenerators;
            if (gens.Count == 0)
                continue;
            // One extents clamp for the whole map; then a 2-D check per generator.
            var nearest = Vector3.Clamp(center, map.StreamingExtentsMin - new Vector3(10),
                map.StreamingExtentsMax + new Vector3(10));
            if (Vector2.DistanceSquared(new Vector2(nearest.X, nearest.Y), new Vector2(center.X, center.Y)) > radiusSq)
                continue;
            for (var i = 0; i < gens.Count; i++)
            {
                var g = gens[i];
                // Deleted generators are skipped, but indices still count them, so Index matches
                // the map's list.
                if (g.IsDeleted)
                    continue;
                if (Vector2.DistanceSquared(new Vector2(g.Position.X, g.Position.Y), new Vector2(center.X, center.Y)) > radiusSq)
                    continue;
                result.Add((map.NameHash, i, g.Position, g.Angle,
                    g.Length, g.Width, g.CarModel));
            }
        }

        return result;
    }

    /// <summary>Polygons of the navmesh tiles around the center, with their surface,
    /// for the host's overlay.</summary>
    public List<(Vector3[] Vertices, int Surface)> NavMeshNear(Vector3 center, float radius)
    {
        var result = new List<(Vector3[] Vertices, int Surface)>();
        if (_loader.NavMeshes is not { } catalog)
            return result;
        float radiusSq = radius * radius;
        foreach (var key in catalog.TilesAround(new Vector2(center.X, center.Y), radius))
        {
            // Tiles, including ones that failed to read, are read once and served from the cache.
            if (!_navTiles.TryGetValue(key, out var tile))
            {
                try
                {
                    tile = catalog.ReadTile(key);
                }
                catch
                {
                    tile = null;
                }

                _navTiles[key] = tile; // a tile that failed to read is remembered too
                // Cache is cleared outright past 400 entries, so tiles are read again after.
                if (_navTiles.Count > 400)
                    _navTiles.Clear();
            }

            if (tile is null)
                continue;
            foreach (var poly in tile.Polygons)
            {
                var verts = tile.PolygonVertices(poly).ToArray();
                // Fewer than three vertices is no polygon.
                if (verts.Length < 3)
                    continue;
                var first = verts[0];
                // Only the first vertex is tested against the radius, so edge polygons may reach
                // past it.
                if (Vector2.DistanceSquared(new Vector2(first.X, first.Y), new Vector2(center.X, center.Y)) > radiusSq)
                    continue;
                result.Add((verts, (int)poly.Surface));
            }
        }

        return result;
    }

    /// <summary>Replaces the set of maps, by name hash, whose entities are hidden.</summary>
    public void SetHiddenMaps(IReadOnlyCollection<uint> maps)
    {
        // An unchanged set needs no rebuild once it is applied, or when it is empty.
        if (_hiddenMaps.SetEquals(maps) && (_layer.Hidden is not null || maps.Count == 0))
            return;
        // Copied so later changes to the caller's collection don't alter the stored set.
        var copy = new HashSet<uint>();
        foreach (var h in maps)
            copy.Add(h);
        _hiddenMaps = copy;
        var library = _loader.Maps;
        if (library is null || maps.Count == 0)
        {
            _layer.Hidden = null;
            if (maps.Count > 0)
                _hiddenMaps = new HashSet<uint>(); // nothing loaded, nothing to hide
            return;
        }

        var hidden = new HashSet<MapEntity>();
        // Hidden is per entity, built from maps loaded now; later maps aren't covered until the
        // next change.
        foreach (var map in library.Maps)
            if (_hiddenMaps.Contains(map.NameHash))
                foreach (var e in map.Entities)
                    hidden.Add(e);
        _layer.Hidden = hidden;
    }

    public void Dispose()
    {
        // Dependents are released before the renderer, loader and device they use.
        _pick?.Dispose();
        _layer.Dispose();
        _shadows?.Dispose();
        _renderer.Dispose();
        _loader.Dispose();
        _context.Dispose();
        _device.Dispose();
    }
}

/// <summary>One frame's shared state -- everything that changes per frame, in one struct.</summary>
public struct MapEngineFrame
{
    public Vector3 Eye;
    public float Yaw;
    public float Pitch;
    public float FieldOfView;
    public float NearPlane;
    public float AspectRatio;
    public Matrix4x4 ViewProjection;
    public float Hour;
    /// <summary>Fog distance in world units; 0 draws without a fog limit.</summary>
    public float FogDistance;
    public float ViewDistance;
    public float ShadowDistance;
    /// <summary>HDR scene output, for a host presenting into an HDR swap chain.</summary>
    public bool Hdr;
    /// <summary>The physically based sky; only used together with Hdr.</summary>
    public bool PhysicalSky;
    public bool Shadows;
    /// <summary>The detail textures tiling the streamed terrain.</summary>
    public bool SurfaceDetail;
    /// <summary>A weather name; one that is not known keeps the loaded clouds.</summary>
    public string Weather;
    public int Anisotropy;
    /// <summary>Cascade resolution; 0 keeps the default.</summary>
    public int ShadowSize;
}
