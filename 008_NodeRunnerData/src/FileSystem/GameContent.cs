using NodeRunner.Data.Dlc;

namespace NodeRunner.Data.FileSystem;

/// <summary>
/// The game's content as the selected map sees it: the base game and update files, then the
/// DLC packs of the pack list in load order (up to <see cref="MapSelection.LastPack"/>), each
/// with the data files its content manifest and the map version's change sets turn on, then the
/// loose files an overlay lays on top (named under <see cref="LoosePrefix"/>).
/// </summary>
public sealed class GameContent
{
    /// <summary>The pack list of the game's update archive.</summary>
    public const string PackListPath = @"update\update.rpf\common\data\dlclist.xml";

    /// <summary>Loose files laid over the archives are named under this prefix.</summary>
    public const string LoosePrefix = @"loose\";

    /// <summary>Files of the prop library, a kind of loose file, are named under this prefix.</summary>
    public const string LibraryPrefix = @"loose\library\";

    private readonly IGameFileSystem _files;
    private readonly List<string> _packRoots;
    private readonly List<(string Name, string Root, HashSet<string> Off)> _loaded;

    private GameContent(IGameFileSystem files, List<string> packRoots, List<(string, string, HashSet<string>)> loaded)
    {
        _files = files;
        _packRoots = packRoots;
        _loaded = loaded;
    }

    /// <summary>The names of the packs loaded, in load order.</summary>
    public IReadOnlyList<string> Packs => _loaded.Select(p => p.Name).ToList();

    /// <summary>Whether a path names a loose file laid over the archives.</summary>
    public static bool IsLooseFile(string path) => path.StartsWith(LoosePrefix, StringComparison.OrdinalIgnoreCase);

    /// <summary>Whether a path names a file of the prop library.</summary>
    public static bool IsLibraryFile(string path) => path.StartsWith(LibraryPrefix, StringComparison.OrdinalIgnoreCase);

    /// <summary>Reads the pack list, each pack's setup and content manifest, and works out which
    /// files the selected map loads. A pack whose setup cannot be read is left out; one whose content
    /// manifest cannot be read loads all its data files.</summary>
    public static GameContent Load(IGameFileSystem files, IDlcManifestReader reader, MapSelection? selection = null)
    {
        var version = selection?.Version ?? MapVersion.SinglePlayer;
        var archives = files.EnumerateArchives().ToList();

        var names = files.FileExists(PackListPath) && files.ReadFile(PackListPath) is { } list
            ? reader.ReadPackList(list) : [];
        var packs = new List<(string Name, string Root, DlcSetup Setup, int Index)>();
        foreach (var name in names)
        {
            // The update folder's copy of a pack wins over the base one.
            var root = archives.LastOrDefault(a => a.EndsWith(@"dlcpacks\" + name + @"\dlc.rpf", StringComparison.OrdinalIgnoreCase));
            if (root is null || !files.FileExists(root + @"\setup2.xml")) continue;
            try
            {
                packs.Add((name, root, reader.ReadSetup(files.ReadFile(root + @"\setup2.xml")), packs.Count));
            }
            catch (InvalidDataException)
            {
            }
        }
        // Packs load by their setup's order, the list's order between equals.
        packs = packs.OrderBy(p => p.Setup.Order).ThenBy(p => p.Index).ToList();
        if (selection?.LastPack is { } last && packs.FindIndex(p => p.Name.Equals(last, StringComparison.OrdinalIgnoreCase)) is var stop and >= 0)
            packs = packs.Take(stop + 1).ToList();

        var packRoots = archives.Where(a => a.EndsWith(@"\dlc.rpf", StringComparison.OrdinalIgnoreCase)
                                            && a.Contains(@"dlcpacks\", StringComparison.OrdinalIgnoreCase)).ToList();
        var loaded = packs.Select(p => (p.Name, p.Root, DisabledDataFiles(files, reader, p.Root, p.Setup, version))).ToList();
        return new GameContent(files, packRoots, loaded);
    }

    private static bool InArchive(string path, string root) => path.StartsWith(root + @"\", StringComparison.OrdinalIgnoreCase);

    /// <summary>Where a file comes in the load order: 0 for the base game, 1 for its update, 2 and
    /// up for the loaded packs, then loose files; -1 when the selected map does not load it.</summary>
    private int Rank(string path)
    {
        if (IsLooseFile(path)) return int.MaxValue;
        for (var i = 0; i < _loaded.Count; i++)
        {
            var (_, root, off) = _loaded[i];
            if (InArchive(path, root))
                return off.Any(d => path.Equals(d, StringComparison.OrdinalIgnoreCase) || InArchive(path, d)) ? -1 : 2 + i;
        }
        if (_packRoots.Any(r => InArchive(path, r))) return -1;
        return path.StartsWith(@"update\", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
    }

    /// <summary>The loaded files with this extension, in load order.</summary>
    private List<string> Loaded(string extension) =>
        _files.EnumerateFiles(extension).Select(p => (Path: p, Rank: Rank(p))).Where(p => p.Rank >= 0)
              .OrderBy(p => p.Rank).Select(p => p.Path).ToList();

    /// <summary>The archive paths of a pack's data files that the map version leaves off: those
    /// the manifest disables unless a change set of the version's group enables them, and those a
    /// change set disables.</summary>
    private static HashSet<string> DisabledDataFiles(IGameFileSystem files, IDlcManifestReader reader, string root,
        DlcSetup setup, MapVersion version)
    {
        var off = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var manifest = root + @"\" + Platform(setup.ContentFile).Replace('/', '\\').TrimStart('\\');
        if (!files.FileExists(manifest)) return off;
        DlcContent content;
        try { content = reader.ReadContent(files.ReadFile(manifest)); }
        catch (InvalidDataException) { return off; }

        string Resolve(string name)
        {
            var colon = name.IndexOf(':');
            var rest = colon < 0 ? name : name[(colon + 1)..];
            return root + @"\" + Platform(rest).Replace('/', '\\').Trim('\\');
        }

        foreach (var file in content.DataFiles.Where(f => f.Disabled)) off.Add(Resolve(file.FileName));
        var group = version == MapVersion.Multiplayer ? "GROUP_MAP" : "GROUP_MAP_SP";
        foreach (var setName in setup.ChangeSetGroups.GetValueOrDefault(group) ?? [])
        {
            if (!content.ChangeSets.TryGetValue(setName.ToUpperInvariant(), out var set)) continue;
            foreach (var name in set.FilesToEnable) off.Remove(Resolve(name));
            foreach (var name in set.FilesToDisable) off.Add(Resolve(name));
        }
        return off;
    }

    private static string Platform(string path) => path.Replace("%PLATFORM%", "x64", StringComparison.OrdinalIgnoreCase);

    /// <summary>Every loaded version of the files with this extension, in load order: a later
    /// one is meant to override an earlier one of the same name.</summary>
    public IEnumerable<string> EnumerateAllVersions(string extension) =>
        Loaded(extension).Where(p => !IsAearc(p)).ToList();

    /// <summary>
    /// The files with this extension, one per file name, the last loaded version winning. With
    /// <paramref name="recursive"/>, every file of the file system is looked at, whatever the map
    /// version and packs selected; files under an <c>aearc</c> folder or archive are only listed with
    /// <paramref name="includeAearc"/>.
    /// </summary>
    public IReadOnlyList<string> EnumerateFiles(string extension, bool recursive = false, bool includeAearc = false)
    {
        var source = recursive ? _files.EnumerateFiles(extension).ToList() : Loaded(extension);
        var winners = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var order = new List<string>();
        foreach (var path in source)
        {
            if (!includeAearc && IsAearc(path)) continue;
            var name = Path.GetFileName(path.Replace('\\', '/'));
            if (!winners.ContainsKey(name)) order.Add(name);
            winners[name] = path;
        }
        return order.Select(n => winners[n]).ToList();
    }

    /// <summary>Null when the path has no resource header.</summary>
    public ResourceHeader? GetResourceHeader(string path) => _files.GetResourceHeader(path);

    /// <summary>Null when the file cannot be found.</summary>
    public byte[]? ReadFile(string path) => _files.FileExists(path) ? _files.ReadFile(path) : null;

    private static bool IsAearc(string path) =>
        path.Split('\\', '/').Any(s => s.Contains("aearc", StringComparison.OrdinalIgnoreCase));
}
