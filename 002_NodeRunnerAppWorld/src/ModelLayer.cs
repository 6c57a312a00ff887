/*
 * Streams the 3D models of a map's objects near the camera and draws them. A background task
 * builds a distance-sorted list of nearby entities, and several background workers read model
 * files, prepare geometry and upload textures, then hand results back through a queue. Update runs
 * once per frame: it swaps in a finished list, starts a new build when the camera or settings
 * change, issues read requests, applies up to 64 arrivals and evicts slots that sit unused or push
 * past the memory budget. Draw, DrawShadows and AddRayInstances draw loaded models, and draw a
 * parent's model while a child's is still missing. A generation counter, bumped by Clear, discards
 * work started before a reset, and textures shared between models are reference-counted.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Numerics;
using NodeRunner.App.Diagnostics;
using NodeRunner.Data.FileSystem;
using NodeRunner.Data.Maps;
using NodeRunner.Data.Models;
using NodeRunner.Data.Textures;
using NodeRunner.Editor.Localization;
using NodeRunner.Render;

namespace NodeRunner.App.World;

/// <summary>
/// Affiche les objets 3D d'une carte. Les modèles sont lus en arrière-plan
/// tandis que l'affichage reste fluide.
/// </summary>
internal sealed class ModelLayer : IDisposable
{
    public const string LayerName = "Models";
    /// <summary>
    /// Bounds meant for the distance multiplier given to Update; nothing in this class clamps the
    /// multiplier to them.
    /// </summary>
    public const float MinDistanceMultiplier = 0.25f;
    public const float MaxDistanceMultiplier = 4f;

    // Found objects are rebuilt only when the camera moves by this much,
    // or when the multiplier changes.
    private const float RebuildDistance = 15f;

    // Arrivals handled per frame — enough to keep up with fast flight while
    // staying smooth, since each one uploads geometry to the GPU.
    private const int MaxUploadsPerFrame = 64;

    // Modèles lus simultanément. Assez pour suivre un vol rapide, assez peu
    // pour ne pas monopoliser la machine.
    private const int MaxPendingReads = 32;

    // Un modèle quitte la mémoire graphique s'il n'a pas été vu depuis si
    // longtemps : on sort de la zone, le modèle doit cesser de prendre
    // de la place. Assez long pour ne pas relire un objet qui revient aussitôt.
    private const double UnusedModelLifetime = 15;

    // Sous pression mémoire, le délai est beaucoup plus court.
    private const double UnusedModelLifetimeLowMemory = 2;

    // Fichiers de modèles lus récemment, gardés pour ne pas relire une archive
    // à chaque objet.
    private const int RecentFileCacheSize = 24;

    /// <summary>
    /// Multiplies the colour of selected entities in Draw. Red and green go further above 1 than
    /// blue, so a selected object looks brighter and warmer.
    /// </summary>
    private static readonly Vector3 SelectedTint = new(1.7f, 1.35f, 0.6f);

    /// <summary>
    /// Modèle de remplacement quand les octets d'un objet sont protégés :
    /// un simple cadre translucide aux bornes de l'archétype.
    /// </summary>
    private static ModelData ProtectedBox(uint nameHash, Vector3 min, Vector3 max)
    {
        // The negated comparisons also catch NaN. A flat or empty box, such as the zero bounds
        // Request sends when no archetype is found, becomes a unit cube around the origin.
        if (!(max.X > min.X) || !(max.Y > min.Y) || !(max.Z > min.Z))
        {
            min = new Vector3(-0.5f);
            max = new Vector3(0.5f);
        }

        var positions = new List<Vector3>();
        var normals = new List<Vector3>();
        var indices = new List<ushort>();

        // Appends four corners and two triangles, (a,b,c) and (a,c,d), that share them. Each face
        // gets its own vertices so its normal stays flat. With 24 vertices in all, the ushort
        // indices never overflow.
        void Face(Vector3 normal, Vector3 a, Vector3 b, Vector3 c, Vector3 d)
        {
            ushort start = (ushort)positions.Count;
            positions.AddRange([a, b, c, d]);
            normals.AddRange([normal, normal, normal, normal]);
            indices.AddRange([start, (ushort)(start + 1), (ushort)(start + 2), start, (ushort)(start + 2), (ushort)(start + 3)]);
        }

        // Picks min or max on each axis from a 0/1 flag, so Point(1, 0, 1) is (max.X, min.Y,
        // max.Z).
        Vector3 Point(float x, float y, float z) =>
            new(x == 0 ? min.X : max.X, y == 0 ? min.Y : max.Y, z == 0 ? min.Z : max.Z);
        // Six faces with outward normals: 24 vertices and 36 indices in total.
        Face(-Vector3.UnitX, Point(0, 0, 0), Point(0, 0, 1), Point(0, 1, 1), Point(0, 1, 0));
        Face(Vector3.UnitX, Point(1, 0, 0), Point(1, 1, 0), Point(1, 1, 1), Point(1, 0, 1));
        Face(-Vector3.UnitY, Point(0, 0, 0), Point(1, 0, 0), Point(1, 0, 1), Point(0, 0, 1));
        Face(Vector3.UnitY, Point(0, 1, 0), Point(0, 1, 1), Point(1, 1, 1), Point(1, 1, 0));
        Face(-Vector3.UnitZ, Point(0, 0, 0), Point(0, 1, 0), Point(1, 1, 0), Point(1, 0, 0));
        Face(Vector3.UnitZ, Point(0, 0, 1), Point(1, 0, 1), Point(1, 1, 1), Point(0, 1, 1));

        return new ModelData
        {
            NameHash = nameHash,
            BoundsMin = min,
            BoundsMax = max,
            Meshes =
            [
                new ModelMesh
                {
                    // Texture coordinates are left at zero. The box gets its look from
                    // VertexColored and the translucent ProtectedColor, with no texture.
                    Positions = positions.ToArray(),
                    Normals = normals.ToArray(),
                    TexCoords = new Vector2[positions.Count],
                    Colors = [.. Enumerable.Repeat(ProtectedColor, positions.Count)],
                    Indices = indices.ToArray(),
                    BlendMode = MeshBlendMode.Translucent,
                    VertexColored = true,
                }
            ],
        };
    }

    /// <summary>
    /// Orange at alpha 0.45, used as the colour of every vertex of the placeholder box.
    /// </summary>
    private static readonly Vector4 ProtectedColor = new(1f, 0.55f, 0.12f, .45f);

    /// <summary>
    /// State for one model location, shared by every entity that uses it. Pending means a request
    /// was queued and no result has been applied yet. Loaded means a result was applied, even when
    /// Model stayed null after a failed read. Released marks a slot removed from _slots, so SlotOf
    /// replaces any cached reference to it.
    /// </summary>
    private sealed class ModelSlot
    {
        public ModelSlot(ModelLocation location)
        {
            Location = location;
            Textures = [];
        }

        public ModelLocation Location { get; }
        public bool Loaded;
        public GpuModel? Model;
        /// <summary>
        /// The distinct texture keys this slot added a user to. Release removes one user per key.
        /// </summary>
        public TextureKey[] Textures;
        public bool Pending;
        public bool Released;
        /// <summary>
        /// Seconds on _clock when the slot was last needed; eviction compares it with the two
        /// lifetimes.
        /// </summary>
        public double LastUsed;
    }

    // An entity to draw, described once, with its parent as fallback
    // until its own model is loaded.
    private sealed record VisibleEntity(
        MapEntity Entity,
        int Revision,
        Matrix4x4 Transform,
        ModelLocation Location,
        Vector3 SphereCenter,
        float SphereRadius)
    {
        /// <summary>
        /// The parent entity's description. It is drawn, at most once per pass, in place of
        /// children whose own model is not loaded.
        /// </summary>
        public VisibleEntity? Fallback { get; init; }
        /// <summary>
        /// Cached by SlotOf to avoid a dictionary lookup. The with-expressions in Refresh and
        /// FindVisible copy it along.
        /// </summary>
        public ModelSlot? Slot { get; set; }

        /// <summary>
        /// Becomes false once the entity, or its fallback, has a newer revision than when it was
        /// described. The loops then call Refresh on it.
        /// </summary>
        public bool IsCurrent => Revision == Entity.Revision && (Fallback?.IsCurrent ?? true);
    }

    /// <summary>
    /// One entry per model drawn by the last Draw. Its list index plus one is the id written to the
    /// pick buffer.
    /// </summary>
    private readonly record struct DrawnEntity(MapEntity Entity, GpuModel Model, Matrix4x4 Transform, Vector3 Tint);

    /// <summary>
    /// A result passed from a worker to the main thread through _results. Textures gives, for each
    /// mesh and layer, the key to bind or null. Created holds only the textures this worker
    /// uploaded itself; the main thread adopts them or disposes them.
    /// </summary>
    private sealed record LoadedModel(
        ModelLocation Location,
        int Generation,
        PreparedModel? Model,
        TextureKey?[][] Textures,
        Dictionary<TextureKey, GpuTexture> Created,
        List<string> Errors)
    {
        /// <summary>
        /// Frees the worker's GPU objects when the main thread discards the result.
        /// </summary>
        public void Dispose()
        {
            Model?.Dispose();
            foreach (var texture in Created.Values) texture?.Dispose();
        }
    }

    /// <summary>
    /// A GPU texture and the number of slots that use it. Release disposes it when Users drops to
    /// zero.
    /// </summary>
    private sealed class SharedTexture(GpuTexture? texture)
    {
        public GpuTexture? Texture { get; } = texture;
        public int Users { get; set; }
    }

    /// <summary>
    /// Keyed by model location, so entities that share a model share one slot and one upload.
    /// </summary>
    private readonly Dictionary<ModelLocation, ModelSlot> _slots = [];
    /// <summary>
    /// Scratch list reused by EvictUnusedModels, so _slots is not changed while it is being
    /// enumerated.
    /// </summary>
    private readonly List<ModelSlot> _toRelease = [];
    private readonly Dictionary<TextureKey, SharedTexture> _textures = [];
    /// <summary>
    /// Concurrent copy of the keys of _textures. Workers read it through ContainsKey; the byte
    /// values are unused.
    /// </summary>
    private readonly ConcurrentDictionary<TextureKey, byte> _texturesOnGpu = new();

    /// <summary>
    /// Unbounded queue of read requests. Each carries the generation at request time and the
    /// archetype bounds used for the placeholder box.
    /// </summary>
    private readonly System.Threading.Channels.Channel<(ModelLocation Location, int Generation, Vector3 BoundsMin, Vector3 BoundsMax)> _requests = System.Threading.Channels.Channel.CreateUnbounded<(ModelLocation, int, Vector3, Vector3)>();
    private readonly ConcurrentQueue<LoadedModel> _results = new();
    /// <summary>
    /// Cancelled by Dispose to end the workers' ReadAllAsync loops.
    /// </summary>
    private readonly CancellationTokenSource _stop = new();
    private readonly Stopwatch _clock = Stopwatch.StartNew();

    /// <summary>
    /// _pendingCount counts slots with Pending set, and RequestModels caps it at MaxPendingReads.
    /// _loadedCount counts applied results that produced a GpuModel.
    /// </summary>
    private int _pendingCount, _loadedCount;
    /// <summary>
    /// Bumped by Clear. Workers skip requests stamped with an older value, and UploadArrivedModels
    /// disposes results stamped with one.
    /// </summary>
    private volatile int _generation;
    /// <summary>
    /// Volatile because workers read these on each request, while Update replaces them.
    /// </summary>
    private volatile IModelReader? _reader;
    private volatile TextureResolver? _resolver;
    private volatile ModelRenderer? _renderer;
    /// <summary>
    /// Approximate bytes of adopted textures and finished models. Compared with MemoryLimit during
    /// eviction.
    /// </summary>
    private long _gpuBytes;
    private MapLibrary? _library;
    private ModelCatalog? _catalog;
    /// <summary>
    /// The FindVisible task in progress; only one runs at a time.
    /// </summary>
    private Task<List<VisibleEntity>>? _building;
    /// <summary>
    /// These record the settings the last build started with; Update compares them to decide on a
    /// rebuild.
    /// </summary>
    private float _builtMultiplier;
    private float _builtAltitude;
    private double _lastEviction;

    // Dernière vue dessinée : les modèles à l'écran sont demandés en premier.
    private Frustum? _lastFrustum;

    /// <summary>
    /// Read by workers when they prepare geometry and resolve textures, so they are volatile.
    /// </summary>
    private volatile bool _surfaces;
    private volatile bool _rayGeometry;
    /// <summary>
    /// Bumped whenever the set of drawable models may have changed. It is the first element of
    /// ChangeStamp.
    /// </summary>
    private int _castersVersion;

    /// <summary>
    /// Starts one worker per three processors, clamped to 2 to 4: 6 cores give 2 and 12 or more
    /// give 4. They run until Dispose cancels _stop.
    /// </summary>
    public ModelLayer()
    {
        for (int i = 0, count = Math.Clamp(Environment.ProcessorCount / 3, 2, 4); i < count; i++)
            Task.Run(() => ReadModelsInBackground());
    }

    public bool SurfaceDetail
    {
        get => _surfaces;
        // Workers pass this flag to the texture resolver, so changing it drops everything through
        // Clear and every model is read again with the new setting.
        set
        {
            if (value == _surfaces) return;
            _surfaces = value;
            Clear();
        }
    }

    public bool RayGeometry
    {
        get => _rayGeometry;
        // Turning it on needs models prepared with ray geometry, so everything is reloaded.
        // Turning it off only drops that data from models already loaded.
        set
        {
            if (value == _rayGeometry) return;
            _rayGeometry = value;
            if (value) Clear();
            else foreach (var slot in _slots.Values) slot.Model?.DropRayGeometry();
        }
    }

    public int NearbyObjectCount => _visible.Count;
    public int DrawnObjectCount { get; private set; }
    public long DrawnTriangleCount { get; private set; }
    public int LoadedModelCount => _loadedCount; // distinct models in GPU memory
    public int LoadedTextureCount => _textures.Count;
    public int PendingModelCount => _pendingCount;
    public long GpuBytes => _gpuBytes; // approx. unique texture + model data
    /// <summary>
    /// Refreshed from MemoryBudget during eviction. long.MaxValue means no limit.
    /// </summary>
    public long MemoryLimit { get; private set; } = long.MaxValue;
    public Func<long>? MemoryBudget { get; set; }
    /// <summary>
    /// Read and texture messages, each kept once thanks to _errorSet.
    /// </summary>
    public List<string> Errors { get; } = [];
    private readonly HashSet<string> _errorSet = [];

    /// <summary>
    /// Nearest first, as FindVisible sorts it. The loops replace stale entries in place with
    /// Refresh.
    /// </summary>
    private List<VisibleEntity> _visible = [];
    /// <summary>
    /// NaN means no build has been made yet, or the last one failed. Either way it forces a rebuild
    /// in Update.
    /// </summary>
    private Vector2 _builtCenter = new(float.NaN);
    private int _builtStructure = -1, _builtHour = -1;

    /// <summary>
    /// Maps a file path to all the models read from it, keyed by hash. Volatile because Clear
    /// replaces it while workers are reading it.
    /// </summary>
    private volatile RecentFileCache<IReadOnlyDictionary<uint, ModelData>> _recentFiles = new(RecentFileCacheSize);
    private readonly List<DrawnEntity> _drawn = [];
    /// <summary>
    /// Scratch sets that let each parent fallback be drawn only once per pass.
    /// </summary>
    private readonly HashSet<MapEntity> _fallbacksDrawn = [];
    private readonly HashSet<MapEntity> _rayFallbacks = [];

    /// <summary>
    /// The last ray instance list that was built: its target, camera position, time and change
    /// stamp. AddRayInstances compares against it.
    /// </summary>
    private (RayTracedReflections? Rays, Vector3 Camera, double When, (int visible, int loaded, int pending, IReadOnlySet<MapEntity>? protections, int hidden) Casters)
        _rayList = (null, default, double.NegativeInfinity, default);

    private readonly HashSet<MapEntity> _selectedSet = [];

    // Dernière signature vue par CastersChanged.
    private (int visible, int loaded, int pending, IReadOnlySet<MapEntity>? protections, int hidden) _castersSeen
        = (-1, -1, -1, null, 0);

    /// <summary>
    /// Returns true once for each change of the stamp. The first call always returns true, because
    /// _castersSeen starts at -1 and the version starts at 0.
    /// </summary>
    public bool CastersChanged()
    {
        var stamp = ChangeStamp();
        if (stamp == _castersSeen) return false;
        _castersSeen = stamp;
        return true;
    }

    private (
            int visible,
            int loaded,
            int pending,
            IReadOnlySet<MapEntity>? protections,
            int hidden) ChangeStamp()
    {
        // Refreshing stale entries here bumps the version, so edits to entities register as a
        // change.
        for (int i = 0; i < _visible.Count; i++)
            if (!_visible[i].IsCurrent) { _visible[i] = Refresh(_visible[i]); _castersVersion++; }

        // Combines the version, the map's structure version, the door animator's version, the
        // Hidden set compared by reference, and its count. Swapping the set and adding to the same
        // set both register.
        return (_castersVersion, _library?.StructureVersion ?? 0, Doors?.Version ?? 0, Hidden, Hidden?.Count ?? 0);
    }

    public DoorAnimator? Doors { get; set; }

    /// <summary>Entités à ne pas dessiner.</summary>
    public IReadOnlySet<MapEntity>? Hidden { get; set; }

    public void Draw(
        ModelRenderer renderer,
        Matrix4x4 viewProjection,
        IReadOnlyList<MapEntity> selected,
        Vector3 camera,
        float maxDistance,
        Action? beforeTranslucent = null,
        OcclusionCuller? occlusion = null)
    {
        var frustum = new Frustum(viewProjection);
        _lastFrustum = frustum;

        var now = _clock.Elapsed.TotalSeconds;
        long triangles = 0;
        // Cleared each frame, so a parent stands in for at most one of its unloaded children.
        var fallbacksDrawn = _fallbacksDrawn;
        fallbacksDrawn.Clear();
        _drawn.Clear();
        _selectedSet.Clear();
        _selectedSet.UnionWith(selected);

        // Solid pass. The same list is redrawn below in the translucent pass.
        renderer.Begin(ModelPass.Solid);
        for (int i = 0; i < _visible.Count; i++)
        {
            if (!_visible[i].IsCurrent) _visible[i] = Refresh(_visible[i]);
            var found = _visible[i];
            if (found.Entity.IsDeleted || Hidden is { Count: > 0 } h && h.Contains(found.Entity)) continue;
            // SlotOf may create the slot. Setting LastUsed keeps anything in the visible list from
            // being evicted as unused.
            var slot = SlotOf(found, now);
            slot.LastUsed = now;
            GpuModel? model;
            if (!slot.Loaded)
            {
                // The parent is tried only when the child's model is missing. If the parent is not
                // loaded either, nothing is drawn for this entry.
                var fallback = found.Fallback;
                if (fallback is null || fallback.Entity.IsDeleted || !fallbacksDrawn.Add(fallback.Entity)) continue;
                slot = SlotOf(fallback, now);
                slot.LastUsed = now;
                if (!slot.Loaded) continue;
                found = fallback;
            }
            model = slot.Model;

            var transform = found.Transform;
            var radius = found.SphereRadius;
            // The door pose is applied in the entity's local space. The radius is doubled so the
            // culling sphere still covers the moved geometry.
            if (Doors is { Count: > 0 } doors && doors.TryGetPose(found.Entity, out var animation))
            {
                transform = animation * transform;
                radius *= 2f;
            }

            // A null model means the read failed or found nothing. The distance test uses the
            // sphere's near surface: centre 120 away, radius 30 and maxDistance 100 gives 90, so
            // the model is drawn.
            if (model is null
                || !frustum.Intersects(found.SphereCenter, radius)
                || Vector3.Distance(camera, found.SphereCenter) - radius > maxDistance)
                continue;

            var isSelected = _selectedSet.Count > 0 && _selectedSet.Contains(found.Entity);
            // Selected objects skip the occlusion test, so they are drawn even when the culler
            // reports them hidden.
            if (occlusion is not null && !isSelected
                && occlusion.IsHidden(found.SphereCenter, radius)) continue;
            var tint = isSelected ? SelectedTint : Vector3.One;
            renderer.Draw(model, transform, viewProjection, tint);
            _drawn.Add(new DrawnEntity(found.Entity, model, transform, tint));
            triangles += model.TriangleCount;
        }

        beforeTranslucent?.Invoke();
        renderer.Begin(ModelPass.Translucent);
        var drawn = System.Runtime.InteropServices.CollectionsMarshal.AsSpan(_drawn);
        // Walks the drawn list backwards. Since _visible is sorted nearest first, this draws
        // roughly from far to near, the order that translucent blending depends on.
        for (int i = drawn.Length - 1; i >= 0; i--)
            renderer.Draw(drawn[i].Model, drawn[i].Transform, viewProjection, drawn[i].Tint);

        DrawnObjectCount = _drawn.Count;
        DrawnTriangleCount = triangles;
    }
    /// <summary>
    /// Modèles déjà en mémoire à portée de <paramref name="center"/>, sans les lire.
    /// </summary>
    public List<(GpuModel Model, Matrix4x4 Transform)> LoadedAround(Vector3 center, float radius, MapEntity? except)
    {
        // Reads the cached Slot rather than calling SlotOf, so it creates no slot, requests
        // nothing and does not touch LastUsed. Released slots have Loaded false and are skipped.
        var all = new List<(GpuModel, Matrix4x4)>();
        foreach (var found in _visible)
        {
            if (except is not null && ReferenceEquals(found.Entity, except) || found.Entity.IsDeleted) continue;
            if (found.Slot is { Loaded: true, Model: { } model }
                && Vector3.Distance(found.SphereCenter, center) - found.SphereRadius <= radius)
                all.Add((model, found.Transform));
        }

        return all;
    }

    /// <summary>Ombre des modèles chargés, cascade par cascade.</summary>
    public void DrawShadows(
        ModelRenderer renderer,
        ShadowMaps shadows,
        Action<Matrix4x4>? alsoCasting = null)
    {
        // Unlike Draw, this does not refresh LastUsed, and it skips selection, occlusion and
        // distance limits.
        renderer.BeginShadow();
        var now = _clock.Elapsed.TotalSeconds;
        var drawnFallbacks = _fallbacksDrawn;
        drawnFallbacks.Clear();

        for (int cascade = 0; cascade < 3; cascade++)
        {
            if (!shadows.MustDraw(cascade)) continue;
            shadows.BeginCascade(cascade);
            var matrix = shadows.Cascades[cascade];
            var frustum = new Frustum(matrix);
            // Example: with a texel size of 0.5, objects whose radius is under 1 are skipped in
            // that cascade.
            var minimum = shadows.TexelSizes[cascade] * 2f;
            // The fallback set restarts for each cascade, since each cascade draws into its own
            // target.
            drawnFallbacks.Clear();

            for (int i = 0; i < _visible.Count; i++)
            {
                if (!_visible[i].IsCurrent) _visible[i] = Refresh(_visible[i]);
                var found = _visible[i];
                if (found.Entity.IsDeleted || Hidden is { Count: > 0 } h && h.Contains(found.Entity)) continue;
                var slot = SlotOf(found, now);
                if (!slot.Loaded)
                {
                    var fallback = found.Fallback;
                    if (fallback is null || fallback.Entity.IsDeleted || !drawnFallbacks.Add(fallback.Entity)) continue;
                    slot = SlotOf(fallback, now);
                    if (!slot.Loaded) continue;
                    found = fallback;
                }

                if (slot.Model is not { } model
                    // Un objet plus petit que deux texels ne projette rien de visible.
                    || found.SphereRadius < minimum
                    || !frustum.Intersects(found.SphereCenter, found.SphereRadius)) continue;

                var transform = Doors is { Count: > 0 } doors && doors.TryGetPose(found.Entity, out var pose)
                    ? pose * found.Transform
                    : found.Transform;
                renderer.DrawShadow(model, transform, matrix);
            }

            // Lets the caller draw other casters with the same cascade matrix.
            alsoCasting?.Invoke(matrix);
        }
    }

    /// <summary>Ajoute les modèles proches aux reflets par lancer de rayons.</summary>
    public void AddRayInstances(RayTracedReflections rays, Vector3 camera, float radius)
    {
        var now = _clock.Elapsed.TotalSeconds;
        var casters = ChangeStamp();
        // Rien n'a changé et la caméra a peu bougé : la liste précédente sert encore.
        if (ReferenceEquals(rays, _rayList.Rays) && casters == _rayList.Casters
            && Vector3.Distance(camera, _rayList.Camera) < 10 && now - _rayList.When < 0.5)
            return;

        _rayList = (rays, camera, now, casters);
        // The list is rebuilt from scratch after this call.
        rays.BeginObjects();
        var fallbacks = _rayFallbacks;
        fallbacks.Clear();

        for (int i = 0; i < _visible.Count; i++)
        {
            if (!_visible[i].IsCurrent) _visible[i] = Refresh(_visible[i]);
            var found = _visible[i];
            if (found.Entity.IsDeleted || Hidden is { Count: > 0 } h && h.Contains(found.Entity)) continue;
            var slot = SlotOf(found, now);
            if (!slot.Loaded)
            {
                var fallback = found.Fallback;
                if (fallback is null || fallback.Entity.IsDeleted || !fallbacks.Add(fallback.Entity)) continue;
                slot = SlotOf(fallback, now);
                if (!slot.Loaded) continue;
                found = fallback;
            }

            // Uses the near surface of the sphere against the radius, as Draw does with
            // maxDistance.
            if (slot.Model is not { } model
                || Vector3.Distance(camera, found.SphereCenter) - found.SphereRadius > radius) continue;

            var transform = Doors is { Count: > 0 } doors && doors.TryGetPose(found.Entity, out var pose)
                ? pose * found.Transform
                : found.Transform;
            rays.Add(model, transform);
        }
    }

    /// <summary>Surfaces d'eau des modèles dessinés — appelé après le dessin principal.</summary>
    public void DrawWater(WaterRenderer water)
    {
        // Uses the list from the last Draw, so it must run after Draw in the same frame. Culled
        // and hidden objects get no water.
        foreach (var (_, model, transform, _) in _drawn)
        {
            if (!model.HasWaterParts) continue;
            water.DrawMesh(model, transform, waveAmplitude: 0.2f);
        }
    }

    private VisibleEntity Refresh(VisibleEntity visible)
    {
        // Needs the library and catalog; before the first Update, entries stay as they are.
        if (_library is null || _catalog is null) return visible;

        // Only the stale parts are described again. If the parent's archetype has vanished,
        // Describe returns null and the fallback is dropped.
        var fallback = visible.Fallback is { IsCurrent: false } stale
            ? Describe(_library, _catalog, stale.Entity)
            : visible.Fallback;
        var current = visible.Revision != visible.Entity.Revision
            ? Describe(_library, _catalog, visible.Entity)
            : visible;
        // If the entity can no longer be described, the old description is kept with the new
        // fallback. A new description carries no Slot, so SlotOf looks it up again.
        return (current ?? visible) with { Fallback = fallback };
    }

    public MapEntity? Pick(ModelRenderer renderer, PickBuffer buffer, Matrix4x4 viewProjection,
        int width, int height, int x, int y) =>
        PickHit(renderer, buffer, viewProjection, width, height, x, y, null)?.Entity;

    public (MapEntity Entity, Vector3 Point, bool Overlay)? PickHit(ModelRenderer renderer, PickBuffer buffer,
        Matrix4x4 viewProjection, int width, int height, int x, int y, IReadOnlySet<MapEntity>? exclude)
    {
        // Each drawn entity is rendered with id index + 1, so 0 in the buffer means nothing was
        // hit.
        buffer.Begin(width, height);
        renderer.BeginPick();
        for (int i = 0; i < _drawn.Count; i++)
        {
            if (exclude is not null && exclude.Contains(_drawn[i].Entity)) continue;
            renderer.DrawPick(_drawn[i].Model, _drawn[i].Transform, viewProjection, (uint)(i + 1));
        }

        uint id = buffer.Read(x, y);
        if (id < 1 || id > _drawn.Count) return null;

        var hit = _drawn[(int)id - 1];
        float depth = buffer.ReadDepth(x, y);
        var point = Vector3.Zero;
        // Unprojects the pixel centre from NDC. Example: x = 0 and width = 800 give NDC x = -1 +
        // 1/800. Y is flipped because screen rows grow downward. The point stays zero when depth
        // is 0 or the matrix cannot be inverted.
        if (depth > 0 && Matrix4x4.Invert(viewProjection, out var inverse))
        {
            var world = Vector4.Transform(
                new Vector4((x + 0.5f) / width * 2f - 1f, 1f - (y + 0.5f) / height * 2f, depth, 1f), inverse);
            if (MathF.Abs(world.W) > 1e-12f) point = new Vector3(world.X, world.Y, world.Z) / world.W;
        }

        return (hit.Entity, point, hit.Model.IsOverlay);
    }

    /// <summary>Point touché sous le curseur et normale de la surface, tournée vers <paramref name="viewer"/>.</summary>
    public (MapEntity Entity, Vector3 Point, Vector3 Normal)? PickSurface(ModelRenderer renderer, PickBuffer buffer,
        Matrix4x4 viewProjection, int width, int height, int x, int y, Vector3 viewer)
    {
        // Un carré de 16×16 pixels autour du curseur, agrandi pour remplir le tampon.
        float scaleX = width / 16f, scaleY = height / 16f;
        // Scales and shifts NDC so that a 16×16 pixel window around the cursor fills the small
        // buffer. Example: width 1600 gives a scale of 100, and the cursor's NDC x times 100 plus
        // M41 comes to 0, the buffer's centre.
        var zoom = Matrix4x4.Identity;
        zoom.M11 = scaleX;
        zoom.M22 = scaleY;
        zoom.M41 = -((float)x / width * 2f - 1f) * scaleX;
        zoom.M42 = -(1f - (float)y / height * 2f) * scaleY;
        // With System.Numerics' row-vector order, the zoom applies after the projection.
        var zoomed = viewProjection * zoom;

        buffer.Begin(16, 16);
        renderer.BeginPick();
        for (int i = 0; i < _drawn.Count; i++)
            renderer.DrawPick(_drawn[i].Model, _drawn[i].Transform, zoomed, (uint)(i + 1));

        // The centre pixel of the 16×16 buffer sits under the cursor.
        uint number = buffer.Read(8, 8);
        if (number < 1 || number > _drawn.Count || !Matrix4x4.Invert(viewProjection, out var inverse)) return null;

        // Gives the world point of a buffer pixel, only when that pixel shows the same entity. It
        // is mapped back to full-screen pixel x − 8 + px before unprojecting with the unzoomed
        // matrix.
        Vector3? At(int px, int py)
        {
            if (buffer.Read(px, py) != number) return null;
            float depth = buffer.ReadDepth(px, py);
            if (depth <= 0) return null;
            var world = Vector4.Transform(
                new Vector4((x - 8 + px + 0.5f) / width * 2f - 1f, 1f - (y - 8 + py + 0.5f) / height * 2f, depth, 1f),
                inverse);
            return MathF.Abs(world.W) < 1e-12f ? null : new Vector3(world.X, world.Y, world.Z) / world.W;
        }

        if (At(8, 8) is not { } point) return null;

        // Central differences over 6 pixels. A missing sample falls back to the centre point,
        // which leaves a one-sided difference.
        var across = At(11, 8).GetValueOrDefault(point) - At(5, 8).GetValueOrDefault(point);
        var down = At(8, 11).GetValueOrDefault(point) - At(8, 5).GetValueOrDefault(point);
        var normal = Vector3.Cross(across, down);
        // A degenerate cross product, when all samples coincide, falls back to straight up.
        normal = normal.LengthSquared() < 1e-12f ? Vector3.UnitZ : Vector3.Normalize(normal);
        // Flipped when needed so the normal faces the viewer.
        if (Vector3.Dot(normal, viewer - point) < 0) normal = -normal;

        return (_drawn[(int)number - 1].Entity, point, normal);
    }

    /// <summary>
    /// Compares entity origins (the transform's translation), not bounding spheres, against the
    /// last drawn list.
    /// </summary>
    public IEnumerable<MapEntity> DrawnNear(Vector3 point, float distance)
    {
        float squared = distance * distance;
        foreach (var drawn in _drawn)
            if (Vector3.DistanceSquared(drawn.Transform.Translation, point) <= squared)
                yield return drawn.Entity;
    }

    public Vector3? PickPoint(ModelRenderer renderer, PickBuffer buffer, Matrix4x4 viewProjection,
        int width, int height, int x, int y)
    {
        // Pick fills the full-size buffer, so the depth read at the same pixel belongs to that
        // hit.
        if (Pick(renderer, buffer, viewProjection, width, height, x, y) is null) return null;

        float depth = buffer.ReadDepth(x, y);
        if (depth <= 0 || !Matrix4x4.Invert(viewProjection, out var inverse)) return null;

        var world = Vector4.Transform(
            new Vector4((x + 0.5f) / width * 2f - 1f, 1f - (y + 0.5f) / height * 2f, depth, 1f), inverse);
        return MathF.Abs(world.W) < 1e-12f ? null : new Vector3(world.X, world.Y, world.Z) / world.W;
    }

    /// <summary>
    /// The resolver factory runs only when the library or catalog changes. It yields null when
    /// either texture source is missing.
    /// </summary>
    public void Update(WorldLoader loader, ModelRenderer renderer, Vector3 cameraPosition,
        float distanceMultiplier, int hour, bool enabled)
    {
        var (maps, models, reader, textures, textureReader) = loader.ModelSources();
        Update(maps, models, reader,
            () => textures is null || textureReader is null ? null : new TextureResolver(textures, textureReader),
            renderer, cameraPosition, distanceMultiplier, hour, enabled);
    }

    public void Update(MapLibrary maps, ModelCatalog models, IModelReader reader, Func<TextureResolver?> textures,
        ModelRenderer renderer, Vector3 cameraPosition, float distanceMultiplier, int hour, bool enabled)
    {
        // A different library or catalog instance wipes everything. The reader and resolver are
        // only replaced here.
        if (!ReferenceEquals(maps, _library) || !ReferenceEquals(models, _catalog))
        {
            Clear();
            _library = maps;
            _catalog = models;
            _reader = reader;
            _resolver = textures();
        }

        // Replaced every call, since workers take the current renderer for each request.
        _renderer = renderer;
        if (_library is null || _catalog is null) return;

        // Harvests a finished build. A failure is logged and sets the centre to NaN, so the next
        // call tries again.
        if (_building is { IsCompleted: true } building)
        {
            _building = null;
            if (building.IsCompletedSuccessfully)
            {
                _visible = building.Result;
                _castersVersion++;
            }
            else
            {
                ErrorLog.Add(Loc.L("Objets à afficher"), building.Exception!.GetBaseException());
                _builtCenter = new Vector2(float.NaN);
            }
        }

        var center = new Vector2(cameraPosition.X, cameraPosition.Y);
        // Example: built at (0, 0) at altitude 50. The camera at (10, 10, 50) is 14.1 away, so no
        // rebuild; at (12, 10, 50) it is 15.6 away, so a rebuild starts.
        bool moved = float.IsNaN(_builtCenter.X)
            || Vector2.Distance(center, _builtCenter) > RebuildDistance
            || MathF.Abs(cameraPosition.Z - _builtAltitude) > RebuildDistance;

        // The _built fields are recorded when the build starts. If the camera keeps moving during
        // a build, the next check after harvesting starts another.
        if (enabled && _building is null
            && (moved
                || MathF.Abs(distanceMultiplier - _builtMultiplier) > 0.01f
                || _library.StructureVersion != _builtStructure
                || hour != _builtHour))
        {
            var library = _library;
            var catalog = _catalog;
            var position = cameraPosition;
            _builtStructure = library.StructureVersion;
            _builtCenter = center;
            _builtAltitude = cameraPosition.Z;
            _builtMultiplier = distanceMultiplier;
            _builtHour = hour;
            _building = Task.Run(() => FindVisible(library, catalog, position, distanceMultiplier, hour));
        }

        // Requests come first, then arrivals, then eviction. When disabled, nothing is requested
        // and eviction releases every slot that is not pending.
        if (enabled) RequestModels();
        UploadArrivedModels(renderer);
        EvictUnusedModels(enabled);
    }

    public float PreloadProgress()
    {
        // Share of the found area's models already loaded (loading screen).
        if (_library is null || _building is not null || float.IsNaN(_builtCenter.X)) return 0f;
        if (_visible.Count == 0) return 1f;
        var now = _clock.Elapsed.TotalSeconds;
        int loaded = 0;
        foreach (var visible in _visible)
        {
            var slot = SlotOf(visible, now);
            // Marking slots used keeps models preloaded behind a loading screen from being evicted
            // before they are first drawn.
            slot.LastUsed = now;
            if (slot.Loaded) loaded++;
        }

        return (float)loaded / _visible.Count;
    }

    /// <summary>
    /// Reuses the cached slot unless it was released. A released location then gets a fresh slot
    /// that loads again from scratch.
    /// </summary>
    private ModelSlot SlotOf(VisibleEntity entity, double now) =>
        entity.Slot is { Released: false } cached ? cached : entity.Slot = SlotAt(entity.Location, now);

    private ModelSlot SlotAt(ModelLocation location, double now)
    {
        if (!_slots.TryGetValue(location, out var slot)) _slots[location] = slot = new ModelSlot(location) { LastUsed = now };
        return slot;
    }

    /// <summary>
    /// Trouve les objets à dessiner à portée de la caméra, du plus proche au plus
    /// lointain. Tourne en arrière-plan et ne fait que lire la carte.
    /// </summary>
    private static List<VisibleEntity> FindVisible(MapLibrary library, ModelCatalog catalog,
        Vector3 camera, float multiplier, int hour)
    {
        // Each parent is described once and shared by all of its children.
        var parents = new Dictionary<MapEntity, VisibleEntity>();

        var ordered = new List<(VisibleEntity Entity, float Distance)>();
        foreach (var entity in LodSelector.Select(library, camera, multiplier, hour))
        {
            var found = Describe(library, catalog, entity);
            if (found is null) continue;

            if (entity.Parent is { } parent)
            {
                if (!parents.TryGetValue(parent, out var fallback))
                    parents[parent] = fallback = Describe(library, catalog, parent)!;
                found = found with { Fallback = fallback };
            }

            ordered.Add((found, Vector3.Distance(camera, found.SphereCenter)));
        }

        // Sorted by distance to each sphere centre. This order sets request priority and the
        // back-to-front order of translucent drawing.
        return [.. ordered.OrderBy(r => r.Distance).Select(r => r.Item1)];
    }

    private static VisibleEntity? Describe(MapLibrary library, ModelCatalog catalog, MapEntity entity)
    {
        var archetype = library.GetArchetype(entity.ArchetypeHash);
        // Entities whose archetype is unknown or has no model location in the catalog are left
        // out.
        if (archetype is null || catalog.Locate(archetype) is not { } location) return null;

        var transform = entity.Transform;
        return new VisibleEntity(entity, entity.Revision, transform,
            location,
            Vector3.Transform(archetype.SphereCenter, transform),
            archetype.SphereRadius * MathF.Max(entity.Scale.X, entity.Scale.Z));
    }

    /// <summary>
    /// Makes two passes: first entities inside the last drawn frustum, then all of them by
    /// distance. Each pass stops at MaxPendingReads. Entities that share a slot send only one
    /// request, because Request checks Pending.
    /// </summary>
    private void RequestModels()
    {
        // Les modèles à l'écran en premier.
        if (_lastFrustum is { } frustum)
        {
            foreach (var found in _visible)
            {
                if (_pendingCount >= MaxPendingReads) return;
                if (found.Slot is { Released: false, Loaded: true }) continue;
                if (frustum.Intersects(found.SphereCenter, found.SphereRadius)) Request(found);
            }
        }

        foreach (var found in _visible)
        {
            if (_pendingCount >= MaxPendingReads) return;
            Request(found);
        }
    }

    private void Request(VisibleEntity entity)
    {
        var slot = SlotOf(entity, _clock.Elapsed.TotalSeconds);
        // Returns at once for loaded or pending slots, so calling it for every entity each frame
        // costs little.
        if (slot.Loaded || slot.Pending) return;

        slot.Pending = true;
        _pendingCount++;
        var location = slot.Location;
        var archetype = _library?.GetArchetype(entity.Entity.ArchetypeHash);
        // On an unbounded channel, TryWrite only fails once the writer is completed by Dispose.
        _requests.Writer.TryWrite((location, _generation, archetype?.BoundsMin ?? Vector3.Zero, archetype?.BoundsMax ?? Vector3.Zero));
    }

    private void UploadArrivedModels(ModelRenderer renderer)
    {
        int uploaded = 0;
        // The count covers every dequeued result, discarded ones included, so a frame handles at
        // most 64.
        while (uploaded++ < MaxUploadsPerFrame && _results.TryDequeue(out var result))
        {
            // Results from before a Clear belong to wiped state, and their GPU objects are freed.
            if (result.Generation != _generation) { result.Dispose(); continue; }

            // SlotAt may create a new slot if the old one was released while the read was in
            // flight.
            var slot = SlotAt(result.Location, _clock.Elapsed.TotalSeconds);
            if (slot.Pending) { slot.Pending = false; _pendingCount--; }
            // A second result for an already loaded location is thrown away.
            if (slot.Loaded) { result.Dispose(); continue; }

            // Une texture que le lecteur croyait déjà en mémoire graphique a pu être
            // libérée entre-temps : on ne téléverse pas, on relira au prochain passage.
            if (result.Textures.Any(mesh => mesh.Any(k => k is { } key
                    && !result.Created.ContainsKey(key) && !_textures.ContainsKey(key))))
            {
                result.Dispose();
                continue;
            }

            foreach (var message in result.Errors)
                if (_errorSet.Add(message)) Errors.Add(message);

            // A texture another model brought meanwhile is disposed instead.
            foreach (var (key, texture) in result.Created)
            {
                if (_textures.ContainsKey(key)) { texture?.Dispose(); continue; }
                _textures[key] = new SharedTexture(texture);
                _texturesOnGpu[key] = 0;
                _gpuBytes += texture?.ByteSize ?? 0;
            }

            GpuModel? gpuModel = null;
            slot.Textures = [];
            if (result.Model is not null)
            {
                var textures = new GpuTexture[result.Textures.Length][];
                var used = new List<TextureKey>();
                // Binds each mesh layer from the shared table. A slot adds only one user per
                // distinct key, however many layers use it.
                for (int mesh = 0; mesh < textures.Length; mesh++)
                {
                    textures[mesh] = new GpuTexture[result.Textures[mesh].Length];
                    for (int layer = 0; layer < textures[mesh].Length; layer++)
                        if (result.Textures[mesh][layer] is { } key)
                        {
                            var shared = _textures[key];
                            textures[mesh][layer] = shared.Texture!;
                            if (!used.Contains(key)) { shared.Users++; used.Add(key); }
                        }
                }
                slot.Textures = [.. used];
                // The prepared data becomes a GpuModel bound to the shared textures.
                gpuModel = renderer.Finish(result.Model, textures);
                _gpuBytes += gpuModel.ByteSize;
                _loadedCount++;
            }

            // Loaded is set even when Model is null, so a failed or empty read is not retried
            // until the slot is evicted.
            slot.Model = gpuModel;
            slot.Loaded = true;
            // Une arrivée fraîche n'est pas évincée aussitôt.
            slot.LastUsed = _clock.Elapsed.TotalSeconds;

            _castersVersion++;
        }
    }

    private void EvictUnusedModels(bool enabled)
    {
        double now = _clock.Elapsed.TotalSeconds;
        // Runs at most once per second.
        if (now - _lastEviction < 1) return;
        _lastEviction = now;

        _toRelease.Clear();
        // Pending slots are never released here, so their results still find a slot. Example: a
        // slot last used 16 s ago goes; one used 14 s ago stays.
        foreach (var slot in _slots.Values)
            if (!slot.Pending && (!enabled || now - slot.LastUsed > UnusedModelLifetime))
                _toRelease.Add(slot);

        bool released = false;
        foreach (var slot in _toRelease) released |= Release(slot);

        if (MemoryBudget is not null) MemoryLimit = MemoryBudget();
        if (enabled)
        {
            long limit = MemoryLimit;
            if (_gpuBytes > limit)
            {
                // Over budget, loaded slots unused for more than 2 s are released, oldest first,
                // until usage is back under the limit.
                var oldest = _slots.Values
                    .Where(s => s.Loaded && now - s.LastUsed > UnusedModelLifetimeLowMemory)
                    .OrderBy(s => s.LastUsed)
                    .ToList();
                foreach (var slot in oldest)
                {
                    if (_gpuBytes <= limit) break;
                    released |= Release(slot);
                }
            }
        }

        // Les objets dessinés peuvent pointer sur des modèles libérés.
        if (released) _drawn.Clear();
    }

    private bool Release(ModelSlot slot)
    {
        // Removes the slot and marks it released even when it was not loaded. Returns true only
        // when GPU objects were freed.
        _slots.Remove(slot.Location);
        slot.Released = true;
        if (!slot.Loaded) return false;

        slot.Loaded = false;
        _castersVersion++;
        if (slot.Model is { } model)
        {
            _gpuBytes -= model.ByteSize;
            model.Dispose();
            _loadedCount--;
        }
        slot.Model = null;

        var textures = slot.Textures;
        slot.Textures = [];
        // Drops one user per key. The texture is disposed and forgotten when no slot uses it
        // anymore.
        foreach (var key in textures)
        {
            if (!_textures.TryGetValue(key, out var shared)) continue;
            if (--shared.Users > 0) continue;
            _texturesOnGpu.TryRemove(key, out _);
            _gpuBytes -= shared.Texture?.ByteSize ?? 0;
            shared.Texture?.Dispose();
            _textures.Remove(key);
        }

        return true;
    }

    private async Task ReadModelsInBackground()
    {
        try
        {
            await foreach (var (location, generation, boundsMin, boundsMax) in _requests.Reader.ReadAllAsync(_stop.Token))
            {
                // Takes the volatile fields once per request, so one read uses a single consistent
                // reader, resolver and renderer.
                var reader = _reader;
                var resolver = _resolver;
                var renderer = _renderer;
                if (generation != _generation || reader is null || renderer is null) continue;

                var errors = new List<string>();
                PreparedModel? prepared = null;
                var created = new Dictionary<TextureKey, GpuTexture>();
                try
                {
                    ModelData? data;
                    try
                    {
                        // A file is read in full once through reader.ReadModels and kept among
                        // recent files. A hash missing from it gives null data, and the result
                        // then has no model.
                        data = _recentFiles.Get(location.Path, reader.ReadModels).GetValueOrDefault(location.ModelHash);
                    }
                    catch (InvalidDataException e) when (ProtectedFile.IsError(e))
                    {
                        // A file flagged by ProtectedFile gets the translucent box built from the
                        // archetype bounds instead of its model.
                        data = ProtectedBox(location.ModelHash, boundsMin, boundsMax);
                    }

                    TextureKey?[][] keys = [];
                    if (data is not null && (prepared = renderer.Prepare(data, _rayGeometry)) is not null && resolver is not null)
                    {
                        // _texturesOnGpu.ContainsKey is passed to the resolver. Results without
                        // Data are not uploaded here and are bound later from the shared table.
                        var resolved = resolver.Resolve(location, data, errors, null, _texturesOnGpu.ContainsKey, null, _surfaces);
                        keys = new TextureKey?[resolved.Length][];
                        for (int mesh = 0; mesh < resolved.Length; mesh++)
                        {
                            keys[mesh] = new TextureKey?[resolved[mesh].Length];
                            for (int layer = 0; layer < resolved[mesh].Length; layer++)
                            {
                                if (resolved[mesh][layer] is not { } texture) continue;
                                keys[mesh][layer] = texture.Key;
                                if (texture.Data is not null && !created.ContainsKey(texture.Key))
                                    created[texture.Key] = renderer.UploadTexture(texture.Data);
                            }
                        }
                    }

                    // Empty keys and a null model still produce a result, so the slot leaves
                    // Pending.
                    _results.Enqueue(new LoadedModel(location, generation, prepared, keys, created, errors));
                }
                catch (Exception e) when (e is not OperationCanceledException)
                {
                    // Partial work is disposed, and an empty result is queued so the slot leaves
                    // Pending and is marked loaded with no model. Types other than data or IO
                    // errors also go to ErrorLog.
                    prepared?.Dispose();
                    foreach (var texture in created.Values) texture?.Dispose();
                    errors.Add($"{Path.GetFileName(location.Path)} : {e.Message}");
                    if (e is not (InvalidDataException or IOException))
                        ErrorLog.Add(Loc.L($"Modèle {Path.GetFileName(location.Path)}"), e);
                    _results.Enqueue(new LoadedModel(location, generation, null, [], new Dictionary<TextureKey, GpuTexture>(), errors));
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Bumping the generation makes in-flight reads and queued results stale. Every model and
    /// texture is disposed, counters are reset, the queue is drained, and the NaN centre forces a
    /// new build.
    /// </summary>
    private void Clear()
    {
        _generation++;
        _castersVersion++;
        _recentFiles = new(RecentFileCacheSize);
        _drawn.Clear();
        foreach (var slot in _slots.Values)
        {
            slot.Released = true;
            slot.Model?.Dispose();
            slot.Model = null;
            slot.Loaded = false;
        }
        foreach (var shared in _textures.Values) shared.Texture?.Dispose();

        _slots.Clear();
        _pendingCount = 0;
        _loadedCount = 0;
        _textures.Clear();
        _texturesOnGpu.Clear();
        _gpuBytes = 0;
        while (_results.TryDequeue(out var result)) result.Dispose();

        _visible = [];
        _building = null;
        _builtCenter = new Vector2(float.NaN);
        Errors.Clear();
        _errorSet.Clear();
    }

    /// <summary>
    /// Cancelling first lets the workers leave their loop; Clear then frees everything on the GPU.
    /// </summary>
    public void Dispose()
    {
        _stop.Cancel();
        _requests.Writer.TryComplete();
        Clear();
    }
}
