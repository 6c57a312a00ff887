/*
 * Opens a game installation's archives and reads its world data on background tasks, then exposes
 * the results as properties that a viewer polls. Load compares the requested game, map selection,
 * hidden scripted maps and project folders with the previous request and returns early when
 * nothing changed. Otherwise it bumps a generation counter under the lock, clears what must be
 * read again, and starts either a full pass (LoadInBackground, which opens the archives and reads
 * path nodes, scenarios, water and navmeshes before LoadMaps) or, when the same game's archives
 * are still open, only LoadMaps. Every background step publishes through a generation check, so
 * work started by an older Load is dropped. Vehicles, door tunings and audio data are read lazily
 * on the first property read for the current Content, and each property returns null until that
 * read has succeeded.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using NodeRunner.App.Diagnostics;
using NodeRunner.Data.Audio;
using NodeRunner.Data.Collisions;
using NodeRunner.Data.Dlc;
using NodeRunner.Data.FileSystem;
using NodeRunner.Data.Hashing;
using NodeRunner.Data.Installation;
using NodeRunner.Data.Maps;
using NodeRunner.Data.Models;
using NodeRunner.Data.Native.Archives;
using NodeRunner.Data.Native.Audio;
using NodeRunner.Data.Native.Collisions;
using NodeRunner.Data.Native.Dlc;
using NodeRunner.Data.Native.Maps;
using NodeRunner.Data.Native.Models;
using NodeRunner.Data.Native.NavMeshes;
using NodeRunner.Data.Native.Paths;
using NodeRunner.Data.Native.Resources;
using NodeRunner.Data.Native.Scenarios;
using NodeRunner.Data.Native.Textures;
using NodeRunner.Data.NavMeshes;
using NodeRunner.Data.Paths;
using NodeRunner.Data.Scenarios;
using NodeRunner.Data.Textures;
using NodeRunner.Data.Water;
using NodeRunner.Editor.Localization;
using static NodeRunner.Editor.Localization.Loc;

namespace NodeRunner.App.World;

/// <summary>
/// Owns the loaded RPF archives and the catalog built from them.
/// </summary>
sealed class WorldLoader : IDisposable
{
    /// <summary>
    /// Each Load and each Dispose increments it. Background work keeps the value it started with
    /// and publishes only while it still matches: a pass that started at 3 discards its results
    /// once a later Load has made it 4.
    /// </summary>
    int _generation;                // incremented by Load, so stale work bails out.
    readonly object _lock = new();  // guards all mutable fields below.
    /// <summary>
    /// The open archive set. It is kept across a version switch of the same game, and disposed when
    /// another game is loaded or on Dispose.
    /// </summary>
    RpfFileSystem? _files;
    /// <summary>
    /// Volatile because it is written through LibraryFolder and read by LoadMaps on a background
    /// task.
    /// </summary>
    volatile string? _libraryFolder;
    /// <summary>
    /// Each Content field holds the Content its paired task was started for. The lazy property
    /// compares that field by reference with the current Content to decide whether a new read must
    /// start.
    /// </summary>
    GameContent? _vehicleDataContent;
    Task<VehicleData>? _vehicleData;
    GameContent? _doorTuningContent;
    Task<DoorTunings>? _doorTunings;
    GameContent? _audioOcclusionContent;
    Task<AudioOcclusionCatalog>? _audioOcclusion;
    GameContent? _audioGameDataContent;
    Task<AudioGameData>? _audioGameData;
    GameContent? _soundTreeContent;
    Task<SoundTree>? _soundTree;
    /// <summary>
    /// A copy of the hidden scripted map names last passed to Load, compared by membership on the
    /// next call. It is null when the caller gave none.
    /// </summary>
    HashSet<string>? _hiddenScriptedMaps;
    /// <summary>
    /// Volatile because Load writes it and LoadMaps reads it on a background task.
    /// </summary>
    volatile string? _saveFolder;
    /// <summary>
    /// Set by RequestMapReload. It lets the next Load get past the early return even when every
    /// argument matches, and Load clears it as soon as the load starts.
    /// </summary>
    bool _reloadRequested;
    /// <summary>The game being loaded, or the one ready to be shown, if any.</summary>
    public GameInstallation? Game { get; private set; }
    /// <summary>
    /// True from the moment Load starts background work until LoadMaps publishes its results or
    /// Fail records an error.
    /// </summary>
    public bool IsBusy { get; private set; }
    /// <summary>
    /// Progress reports replace this text, but only those coming from the current generation.
    /// </summary>
    public string Status { get; private set; } = Loc.L("Aucune donnée chargée.");
    public string? Error { get; private set; }
    /// <summary>
    /// Set at the start of each full pass, before the archives are opened with these keys.
    /// </summary>
    public GameArchiveKeys? Keys { get; private set; }
    public PathNetwork? PathNetwork { get; private set; }
    public ScenarioSet? Scenarios { get; private set; }
    public NavMeshCatalog? NavMeshes { get; private set; }
    public WaterMap? Water { get; private set; }
    public MapLibrary? Maps { get; private set; }
    public CollisionCatalog? Collisions { get; private set; }
    public LooseFileOverlay? ProjectFiles { get; private set; }
    public string? LibraryFolder
    {
        get => _libraryFolder;
        set => _libraryFolder = value;
    }
    /// <summary>
    /// Starts as Empty rather than null and is replaced together with the maps at the end of
    /// LoadMaps.
    /// </summary>
    public ModelSets VehicleSets { get; private set; } = ModelSets.Empty;
    public ModelSets PedSets { get; private set; } = ModelSets.Empty;
    public ModelCatalog? Models { get; private set; }
    public IModelReader? ModelReader { get; private set; }
    public IGameFileSystem? ModelFiles { get; private set; }
    public TextureCatalog? Textures { get; private set; }
    public ITextureReader? TextureReader { get; private set; }
    /// <summary>Everything that should be shown under a hash with no name of its own.</summary>
    public HashNames? Names { get; private set; }
    /// <summary>A text file with one name per line.</summary>
    public string? UserNamesFile { get; init; }
    /// <summary>
    /// The number of names ReadUserNames added and its I/O error message, if any. Both are
    /// published with the rest of the map data.
    /// </summary>
    public (int Added, string? Error) UserNames { get; private set; }

    /// <summary>The content of the selected version, once it is loaded.</summary>
    public GameContent? Content { get; private set; }

    /// <summary>Runs a read in the background, logging it if it fails.</summary>
    static Task<T> ReadWhenAsked<T>(string what, Func<T> read)
    {
        // The exception is logged and then rethrown, so the task ends faulted. ErrorOf can then
        // report the message, and the lazy property keeps returning null.
        return Task.Run(() =>
        {
            try { return read(); }
            catch (Exception ex) { ErrorLog.Add(what, ex); throw; }
        });
    }

    /// <summary>
    /// Why a data file could not be read, once its task has failed.
    /// </summary>
    static string? ErrorOf(Task? reading)
    {
        // GetBaseException unwraps the AggregateException around the fault, so the message is the
        // one thrown by the read itself. The result is null while the task runs, after it
        // succeeds, or when no task was started.
        return reading is { IsFaulted: true } ? reading.Exception!.GetBaseException().Message : null;
    }
    public VehicleData? Vehicles
    {
        get
        {
            // Content is read once into a local, so the reference check and the read lambda both
            // use the same instance even if a Load clears Content meanwhile.
            GameContent? content = Content;
            if (content == null)
            {
                return null;
            }

            // A read starts only when Content is a different object from the one the last read was
            // for. Reading the property again while the task is still running returns null and
            // starts nothing.
            if (!ReferenceEquals(_vehicleDataContent, content))
            {
                _vehicleDataContent = content;
                _vehicleData = ReadWhenAsked(L("Véhicules"), () => VehicleData.Load(content));
            }

            // Never blocks: the result is null while the read is pending or after it has faulted.
            return _vehicleData is { IsCompletedSuccessfully: true } reading ? reading.Result : null;
        }
    }
    /// <summary>
    /// The door tunings the selected version carries, once they have been read.
    /// </summary>
    public DoorTunings? DoorTunings
    {
        get
        {
            GameContent? content = Content;
            if (content == null)
            {
                return null;
            }

            if (!ReferenceEquals(_doorTuningContent, content))
            {
                _doorTuningContent = content;
                // Unlike the other lazy reads, failures are caught here and turned into
                // DoorTunings.Empty. The task therefore always succeeds, and after an error the
                // property returns Empty rather than null. Errors listed per entry are logged, but
                // the tunings are still returned.
                _doorTunings = Task.Run(() =>
                {
                    try
                    {
                        DoorTunings tunings = DoorTunings.Load(content, new DoorTuningReader());
                        foreach (string error in tunings.Errors)
                        {
                            ErrorLog.Add(L("Réglages des portes"), error);
                        }

                        return tunings;
                    }
                    catch (Exception ex)
                    {
                        ErrorLog.Add(L("Réglages des portes"), ex);
                        return DoorTunings.Empty;
                    }
                });
            }

            return _doorTunings is { IsCompletedSuccessfully: true } reading ? reading.Result : null;
        }
    }
    /// <summary>
    /// The audio occlusion data the selected version carries, once it has been read.
    /// </summary>
    public AudioOcclusionCatalog? AudioOcclusion
    {
        get
        {
            GameContent? content = Content;
            if (content == null)
            {
                return null;
            }

            if (!ReferenceEquals(_audioOcclusionContent, content))
            {
                _audioOcclusionContent = content;
                _audioOcclusion = ReadWhenAsked(L("Occlusion audio"),
                    () => AudioOcclusionCatalog.Load(content, new AudioOcclusionReader()));
            }

            return _audioOcclusion is { IsCompletedSuccessfully: true } reading ? reading.Result : null;
        }
    }
    public string? AudioOcclusionError => ErrorOf(_audioOcclusion);
    /// <summary>
    /// Reading the property first starts the read if it has not started yet. The call then blocks
    /// until the task ends. It returns null when there is no Content or when the read failed;
    /// ReadWhenAsked has already logged that failure.
    /// </summary>
    public AudioOcclusionCatalog? WaitAudioOcclusion()
    {
        _ = AudioOcclusion;
        try
        {
            return _audioOcclusion is null ? null : _audioOcclusion.GetAwaiter().GetResult();
        }
        catch (Exception)
        {
            return null;
        }
    }
    /// <summary>The recorded audio data, once it has been read.</summary>
    public AudioGameData? AudioGameData
    {
        get
        {
            GameContent? content = Content;
            if (content == null)
            {
                return null;
            }

            if (!ReferenceEquals(_audioGameDataContent, content))
            {
                _audioGameDataContent = content;
                _audioGameData = ReadWhenAsked(L("Données audio"), () =>
                {
                    // Errors listed per entry are logged one by one while the data is still
                    // returned, so partly read data counts as a successful read.
                    AudioGameData data = AudioGameData.Load(content, new GameDataReader());
                    foreach (string e in data.Errors)
                    {
                        ErrorLog.Add(L("Données audio"), e);
                    }

                    return data;
                });
            }

            return _audioGameData is { IsCompletedSuccessfully: true } reading ? reading.Result : null;
        }
    }
    public string? AudioGameDataError => ErrorOf(_audioGameData);
    /// <summary>
    /// Starts the read if needed and then blocks until it ends. It returns null if there is no
    /// Content or the read failed.
    /// </summary>
    public AudioGameData? WaitAudioGameData()
    {
        _ = AudioGameData;
        try
        {
            return _audioGameData is null ? null : _audioGameData.GetAwaiter().GetResult();
        }
        catch (Exception)
        {
            return null;
        }
    }
    /// <summary>The game's tree of the sounds it plays, once it has been read.</summary>
    public SoundTree? SoundTree
    {
        get
        {
            GameContent? content = Content;
            if (content == null)
            {
                return null;
            }

            if (!ReferenceEquals(_soundTreeContent, content))
            {
                _soundTreeContent = content;
                _soundTree = ReadWhenAsked(L("Sons du jeu"), () =>
                {
                    // The bank reader is built with the archives' audio key. _files is read when
                    // the task runs, not when the read was requested.
                    var bankReader = new SoundBankReader(_files?.AudioKey);
                    // The callback reads one bank file through the content and yields its track
                    // ids. A file that cannot be found yields no ids instead of failing the whole
                    // tree.
                    SoundTree tree = SoundTree.Load(content, new SoundTreeReader(), path =>
                    {
                        byte[]? bytes = content.ReadFile(path);
                        return bytes is null
                            ? Array.Empty<uint>()
                            : bankReader.Read(bytes).Tracks.Select(static t => t.Id);
                    });
                    foreach (string e in tree.Errors)
                    {
                        ErrorLog.Add(L("Sons du jeu"), e);
                    }

                    return tree;
                });
            }

            return _soundTree is { IsCompletedSuccessfully: true } reading ? reading.Result : null;
        }
    }
    public string? SoundTreeError => ErrorOf(_soundTree);

    /// <summary>The archives currently open, while the viewer has any.</summary>
    public RpfFileSystem? Files => _files;

    /// <summary>The sources of models and textures, read together.</summary>
    public (MapLibrary? Maps, ModelCatalog? Models, IModelReader? Reader,
        TextureCatalog? Textures, ITextureReader? TextureReader) ModelSources()
    {
        // Read under the lock because LoadMaps publishes these five values in one locked block. A
        // caller therefore never sees the maps of one generation paired with the models of
        // another.
        lock (_lock)
        {
            return (Maps, Models, ModelReader, Textures, TextureReader);
        }
    }
    public MapSelection? Selection { get; private set; }
    public TimeSpan LoadDuration { get; private set; }

    /// <summary>
    /// Returns at once, and the work continues on a background task; callers follow it through
    /// Status, IsBusy and Error.
    /// </summary>
    public void Load(GameInstallation? game, MapSelection? selection,
        IReadOnlySet<string>? hiddenScriptedMaps = null, string? saveFolder = null,
        IReadOnlyList<string>? extraFolders = null)
    {
        // The save folder is compared ordinally. Extra folders are compared by content and order,
        // with null treated as an empty list, so ["a","b"] against ["b","a"] counts as a change.
        bool sameFolders = string.Equals(_saveFolder, saveFolder)
            && _extraFolders.SequenceEqual(extraFolders ?? Array.Empty<string>());
        _saveFolder = saveFolder;
        _extraFolders = extraFolders ?? Array.Empty<string>();
        bool sameGame = SameGame(game, Game);
        // A null set matches only a null stored set. Non-null sets match when they hold the same
        // names in any order.
        bool sameHidden = hiddenScriptedMaps == null ? _hiddenScriptedMaps == null
            : _hiddenScriptedMaps is not null && _hiddenScriptedMaps.SetEquals(hiddenScriptedMaps);
        if (sameGame && selection == Selection && sameHidden && sameFolders && !_reloadRequested)
        {
            return;
        }

        _reloadRequested = false;

        // Copied so the stored set and the set handed to the background pass are independent of
        // the caller's set.
        HashSet<string>? hidden = hiddenScriptedMaps?.ToHashSet();
        RpfFileSystem? openFiles;
        int generation;
        lock (_lock)
        {
            // The increment happens in the same locked block that clears the outputs. Any older
            // step that checks afterwards sees the mismatch and drops its result.
            generation = ++_generation;
            Selection = selection;
            _hiddenScriptedMaps = hidden;
            // Map-level outputs are always cleared. Path nodes, scenarios, navmeshes and water are
            // cleared only when the archives are reopened.
            Content = null;
            Maps = null;
            Collisions = null;
            Models = null;
            ModelReader = null;
            ModelFiles = null;
            Textures = null;
            TextureReader = null;
            Names = null;
            Error = null;
            // A version switch keeps the archives: only the maps change, so reopening
            // every archive again is almost all of the wait.
            openFiles = sameGame && NavMeshes != null ? _files : null;

            if (openFiles == null)
            {
                // Game is assigned only on this branch, so a version switch keeps the existing
                // instance.
                Game = game;
                PathNetwork = null;
                Scenarios = null;
                NavMeshes = null;
                Water = null;
                _files?.Dispose();
                _files = null;
            }
        }

        // With no game, nothing is started. The generation increment above already makes any
        // running pass stale.
        if (game == null)
        {
            IsBusy = false;
            Status = Loc.L("Aucune donnée chargée.");
            return;
        }

        IsBusy = true;
        // The stopwatch travels with the work, so LoadDuration covers the whole load, including
        // archive opening on a full pass.
        Stopwatch clock = Stopwatch.StartNew();

        if (openFiles != null)
        {
            Status = Loc.L("Changement de version de la carte...");
            // Started without being awaited. LoadMaps catches its own failures and reports them
            // through Fail.
            Task.Run(() => LoadMaps(openFiles, selection, hidden, generation, clock));
            return;
        }

        Status = Loc.L("Ouverture des archives du jeu...");
        Task.Run(() => LoadInBackground(game, selection, hidden, generation, clock));
    }

    /// <summary>Folders of the other open projects, whose maps are read too.</summary>
    volatile IReadOnlyList<string> _extraFolders = Array.Empty<string>();
    /// <summary>The folder each map read from an extra folder came from, by name.</summary>
    public IReadOnlyDictionary<string, string> ExtraMapFolders { get; private set; }
        = new Dictionary<string, string>();

    /// <summary>
    /// Adds the names of <see cref="UserNamesFile"/>, one per line.
    /// </summary>
    (int Added, string? Error) ReadUserNames(HashNames names)
    {
        // A missing or unset file is not an error and gives (0, null).
        string? file = UserNamesFile;
        if (file is null || !File.Exists(file))
        {
            return (0, null);
        }

        try
        {
            // The count is whatever AddLines reports. I/O and access errors give (0, message). Any
            // other exception reaches the catch in LoadMaps and ends in Fail.
            return (names.AddLines(File.ReadLines(file)), null);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return (0, ex.Message);
        }
    }

    void LoadInBackground(GameInstallation game, MapSelection? selection, HashSet<string>? hiddenScriptedMaps, int generation,
        Stopwatch clock)
    {
        // The progress reporter is bound to this generation, so a superseded pass stops changing
        // Status.
        var progress = new Progress(this, generation);
        var keys = new GameArchiveKeys();
        Keys = keys;
        // No loose-file overlay here: an override only counts while a project is
        // open, which is when a map is being edited anyway.
        var files = new RpfFileSystem(keys);
        try
        {
            files.Open(game, progress);
            // If a newer Load superseded this pass while the archives were opening, they are never
            // published. They are disposed here because nothing else holds them.
            if (!Publish(generation, () => _files = files))
            {
                files.Dispose();
                return;
            }

            progress.Report(L("Lecture des pathnodes..."));
            // Each step publishes on its own, so the viewer can show path nodes before the rest is
            // ready. A Publish that returns false ends the pass.
            PathNetwork network = PathNetwork.Load(files, new YndReader(), progress);
            if (!Publish(generation, () => PathNetwork = network))
            {
                return;
            }
            progress.Report(L("Lecture des scénarios..."));
            ScenarioSet scenarios = ScenarioSet.Load(files, new ScenarioRegionReader(), progress);
            if (!Publish(generation, () => Scenarios = scenarios))
            {
                return;
            }

            progress.Report(L("Lecture de l'eau..."));
            WaterMap water = WaterMap.Load(files);
            // The water look data is read into the same map before it is published.
            WaterLookReader.Load(files, water);
            if (!Publish(generation, () => Water = water))
            {
                return;
            }

            progress.Report(L("Index des navmesh..."));
            // This index covers only the base archives. LoadMaps replaces it with one built over
            // the overlay and the content's .ynv files.
            NavMeshCatalog navMeshes = NavMeshCatalog.Create(files, new YnvReader());
            if (!Publish(generation, () => NavMeshes = navMeshes))
            {
                return;
            }
        }
        catch (Exception ex)
        {
            // Any failure ends the pass before the maps are read. Fail records the failure only if
            // this pass is still current.
            Fail(generation, ex);
            return;
        }

        // Called outside the try because LoadMaps has its own catch that ends in Fail.
        LoadMaps(files, selection, hiddenScriptedMaps, generation, clock);
    }

    /// <summary>Where the selected project's loose files live, or null.</summary>
    public string? SaveFolder => _saveFolder;

    /// <summary>
    /// Call after editing the project in place: reloads it even though the
    /// folder is unchanged; everything else stays as it was.
    /// </summary>
    public void RequestMapReload()
    {
        // Not taken under the lock. The next Load reads the flag and clears it.
        _reloadRequested = true;
    }

    /// <summary>
    /// Bytes of each .ymap found in a folder, by name, minus the ones to skip.
    /// </summary>
    static Dictionary<string, byte[]> ReadSavedMaps(string? folder, IReadOnlySet<string> skipped,
        List<string> errors)
    {
        // Names are compared ignoring case. A later project folder that repeats a name is handled
        // by the caller's TryAdd.
        var maps = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        if (folder == null || !Directory.Exists(folder))
        {
            return maps;
        }

        // Only the folder's top level is listed; subfolders are not searched.
        foreach (string file in Directory.EnumerateFiles(folder, "*.ymap"))
        {
            if (skipped.Contains(Path.GetFileName(file)))
            {
                continue;
            }

            try
            {
                // The resource wrapper is unwrapped and only its content is kept. A file that
                // fails to read adds "name : message" to errors and is skipped, while the
                // remaining files are still read.
                maps[Path.GetFileName(file)] = ResourceFile.Read(File.ReadAllBytes(file)).Content;
            }
            catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException)
            {
                errors.Add($"{Path.GetFileName(file)} : {ex.Message}");
            }
        }

        return maps;
    }

    /// <summary>
    /// The files to skip in another project's folder: none.
    /// </summary>
    static IReadOnlySet<string> ExtraOccluderFileNames(string streamFolder)
    {
        // Both branches return an empty set, so ReadSavedMaps skips no file of an extra folder.
        try
        {
            Path.GetFullPath(streamFolder);
            return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or System.Text.Json.JsonException)
        {
            return new HashSet<string>();
        }
    }

    /// <summary>
    /// The project's folder name, or "" when there is no folder.
    /// </summary>
    static string ProjectName(string? streamFolder)
    {
        // Takes the name of the stream folder's parent: a path ending in Docks\stream gives
        // "Docks".
        return streamFolder == null ? "" : Path.GetFileName(Path.GetDirectoryName(Path.GetFullPath(streamFolder))) ?? "";
    }

    /// <summary>
    /// The base file name of every collision bound the project has changed already,
    /// outside the project's own archive.
    /// </summary>
    static HashSet<string> GameCollisionFiles(string? streamFolder)
    {
        var files = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The pack is the stream folder's parent, which is where collisions.json is looked for.
        if (streamFolder is null || Path.GetDirectoryName(Path.GetFullPath(streamFolder)) is not { } pack)
        {
            return files;
        }

        string file = Path.Combine(pack, "collisions.json");
        try
        {
            if (File.Exists(file))
            {
                foreach (string name in CollisionEdits.FromJson(File.ReadAllText(file)).Files.Keys)
                {
                    // Entries inside the project's own archive are left out. The others are
                    // reduced to a file name, so "a\\b\\c.ybn" becomes "c.ybn".
                    if (!name.StartsWith("noderunner_project.rpf\\", StringComparison.OrdinalIgnoreCase))
                    {
                        files.Add(Path.GetFileName(name.Replace('\\', '/')));
                    }
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or System.Text.Json.JsonException)
        {
        }

        // A read or parse error is swallowed, and the names gathered so far are returned.
        return files;
    }

    /// <summary>
    /// The step shared by a full pass and a version switch. It reads the content, maps, models,
    /// textures, names and collisions, and publishes the map-level results together at the end.
    /// </summary>
    void LoadMaps(RpfFileSystem files, MapSelection? selection, HashSet<string>? hiddenScriptedMaps, int generation,
        Stopwatch clock)
    {
        var progress = new Progress(this, generation);
        try
        {
            progress.Report(L("Lecture des packs DLC..."));
            // Snapshot of the list, so the overlay and the saved-map pass use the same folders
            // even if a Load replaces it meanwhile.
            IReadOnlyList<string> extraFolders = _extraFolders;
            // Every reader below goes through this overlay, except the vehicle, ped and timecycle
            // reads, which use the bare archives.
            IGameFileSystem overlay = LooseFileOverlay.Over(files, _saveFolder, GameCollisionFiles(_saveFolder), _libraryFolder, extraFolders);
            GameContent content = GameContent.Load(overlay, new DlcManifestReader(), selection);
            // Content is published early, so the lazy properties can start their reads while the
            // maps are still being read.
            if (!Publish(generation, () => Content = content))
            {
                return;
            }
            // Rebuilt over the overlay from the content's .ynv files, replacing the base-archive
            // index published by the full pass.
            NavMeshCatalog navMeshes = NavMeshCatalog.Create(overlay, new YnvReader(),
                content.EnumerateFiles(".ynv"));
            if (!Publish(generation, () => NavMeshes = navMeshes))
            {
                return;
            }
            progress.Report(L("Lecture des objets de la carte..."));
            // The project's saved .ymaps first, then those of the other open
            // folders; the first map read under a name wins.
            var errors = new List<string>();
            // The project's maps go in first, so they win. If the project and folder B both hold
            // x.ymap, the project's copy is kept and the error names the project. If folders A and
            // B both hold it, A's copy is kept and the error names A.
            Dictionary<string, byte[]> savedMaps = ReadSavedMaps(_saveFolder, OccluderFileNames, errors);
            var contributors = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string folder in extraFolders)
            {
                foreach ((string name, byte[] bytes) in ReadSavedMaps(folder, ExtraOccluderFileNames(folder), errors))
                {
                    if (savedMaps.TryAdd(name, bytes))
                    {
                        contributors[name] = folder;
                    }
                    else
                    {
                        // No contributor entry means the kept copy came from the project itself,
                        // so the project's folder name is shown.
                        errors.Add(L($"{name} : présent dans plusieurs projets ouverts, version de « {ProjectName(contributors.GetValueOrDefault(name) ?? _saveFolder)} » affichée"));
                    }
                }
            }
            MapLibrary maps = MapLibrary.Load(content, new YtypReader(), new YmapReader(), progress,
                hiddenScriptedMaps, savedMaps);
            maps.SavedMapErrors.AddRange(errors);
            progress.Report(L("Index des modèles 3D..."));
            ModelCatalog modelCatalog = ModelCatalog.Create(content);
            progress.Report(L("Index des textures..."));
            TextureCatalog textureCatalog = TextureCatalog.Create(content, new GtxdReader());
            // The name table starts from the content's file names and the maps' archetype hashes;
            // vehicle, ped, timecycle and user names are added to it below.
            var names = HashNames.FromFileNames(content, maps.GetArchetypeHashes());
            // Vehicle and ped model names, which no map file gives.
            ModelSets vehicleSets = ModelSets.Empty;
            ModelSets pedSets = ModelSets.Empty;
            // Each set is read on its own. A bad file leaves only that set Empty and is logged,
            // while other exceptions go to the outer catch.
            try
            {
                vehicleSets = ModelSets.LoadVehicles(files);
            }
            catch (InvalidDataException ex)
            {
                ErrorLog.Add(L("Véhicules garés"), ex);
            }
            try
            {
                pedSets = ModelSets.LoadPeds(files);
            }
            catch (InvalidDataException ex)
            {
                ErrorLog.Add(L("Scénarios"), ex);
            }
            foreach (string name in vehicleSets.AllNames.Concat(pedSets.AllNames))
            {
                names.Add(name);
            }

            // Timecycle names, read off the game's own files.
            try
            {
                // An I/O or data error here is logged and leaves the names read so far in the
                // table.
                foreach (string name in TimecycleNames.Read(files))
                {
                    names.Add(name);
                }
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException)
            {
                ErrorLog.Add(L("Zones de timecycle"), ex);
            }

            (int Added, string? Error) user = ReadUserNames(names);
            progress.Report(L("Index des collisions..."));
            // The collision reader also reads through the overlay, and interior archetypes from
            // the maps are passed to the index.
            CollisionCatalog collisionCatalog = CollisionCatalog.Create(content, new YbnReader(overlay),
                new MapCacheReader(), maps.GetInteriorArchetypeHashes());
            var missing = new List<string>();
            PathNetwork? pathNetwork = PathNetwork;
            maps.SavedMapErrors.AddRange(missing);
            var missingScenarios = new List<string>();
            ScenarioSet? scenarioSet = Scenarios;
            maps.SavedMapErrors.AddRange(missingScenarios);
            // Nothing published until the whole reading is done, so another
            // call cannot mix its map with this one's collisions.
            lock (_lock)
            {
                // A last generation check inside the lock. If a newer Load has started, none of
                // this pass's map results are published.
                if (generation != _generation)
                {
                    return;
                }

                Maps = maps;
                ExtraMapFolders = contributors;
                if (pathNetwork != null)
                {
                    PathNetwork = pathNetwork;
                }
                if (scenarioSet != null)
                {
                    Scenarios = scenarioSet;
                }
                Collisions = collisionCatalog;
                // Null when the overlay built above is not a LooseFileOverlay.
                ProjectFiles = overlay as LooseFileOverlay;
                Models = modelCatalog;
                // Model and texture readers are built over the same overlay as the maps, so both
                // read the same files.
                ModelReader = new DrawableReader(overlay);
                ModelFiles = overlay;
                Textures = textureCatalog;
                TextureReader = new YtdReader(overlay);
                Names = names;
                VehicleSets = vehicleSets;
                PedSets = pedSets;
                UserNames = user;
                LoadDuration = clock.Elapsed;
                // Cleared in the same locked block as the results, so a caller that sees IsBusy
                // false also sees the finished maps.
                IsBusy = false;
                Status = Loc.L($"Chargé en {clock.Elapsed.TotalSeconds:0.0} s.");
            }
        }
        catch (Exception ex)
        {
            Fail(generation, ex);
        }
    }
    /// <summary>
    /// Records a failure only for the current generation, so an error from a superseded pass
    /// neither clears IsBusy nor replaces Status.
    /// </summary>
    void Fail(int generation, Exception ex)
    {
        lock (_lock)
        {
            if (generation != _generation)
            {
                return;
            }

            Error = ex.Message;
            IsBusy = false;
            ErrorLog.Add(L("Chargement de la carte"), ex);
            Status = Loc.L($"Échec du chargement : {ex.Message}");
        }
    }

    /// <summary>
    /// Applies a result under the lock. Returns false when a newer Load superseded this work.
    /// </summary>
    bool Publish(int generation, Action apply)
    {
        lock (_lock)
        {
            if (generation != _generation)
            {
                return false;
            }

            apply();
            return true;
        }
    }

    /// <summary>
    /// Two nulls count as the same game. Otherwise both must be set, with folder paths equal
    /// ignoring case.
    /// </summary>
    static bool SameGame(GameInstallation? a, GameInstallation? b)
    {
        return a is not null
            ? b is not null && string.Equals(a.FolderPath, b.FolderPath, StringComparison.OrdinalIgnoreCase)
            : b is null;
    }

    /// <summary>
    /// Writes Status for one generation only; reports from a superseded pass are dropped.
    /// </summary>
    sealed class Progress : IProgress<string>
    {
        WorldLoader _owner;
        int _generation;

        public Progress(WorldLoader owner, int generation)
        {
            _owner = owner;
            _generation = generation;
        }

        public void Report(string value)
        {
            if (_generation == _owner._generation)
            {
                _owner.Status = value;
            }
        }
    }

    /// <summary>
    /// The increment makes every running pass stale, so nothing publishes after disposal. The
    /// archives are then closed under the lock.
    /// </summary>
    public void Dispose()
    {
        lock (_lock)
        {
            _generation++;
            _files?.Dispose();
            _files = null;
        }
    }
    /// <summary>
    /// File names in the save folder that are not read as saved maps.
    /// </summary>
    public IReadOnlySet<string> OccluderFileNames { get; set; } = new HashSet<string>();
}
