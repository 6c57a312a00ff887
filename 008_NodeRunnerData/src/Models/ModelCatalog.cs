using System.IO;
using NodeRunner.Data.FileSystem;
using NodeRunner.Data.Hashing;
using NodeRunner.Data.Maps;

namespace NodeRunner.Data.Models;

/// <summary>
/// Wires the archetypes of a map to their assets: a final drawable
/// (.ydr, keyed by its own name), a drawable dictionary (.ydd, keyed by the
/// container name) or a fragment (.yft).
/// </summary>
public sealed class ModelCatalog
{
    private Dictionary<uint, string> _drawables = [];
    private Dictionary<uint, string> _dictionaries = [];
    private Dictionary<uint, string> _fragments = [];
    private Lazy<Dictionary<uint, (Dictionary<string, string> Drawables, Dictionary<string, string> Textures)>>
        _pedParts = new(() => []);

    public int FileCount => _drawables.Count + _dictionaries.Count + _fragments.Count;

    /// <summary>Paths of the indexed fragments (.yft).</summary>
    public IEnumerable<string> FragmentFiles => _fragments.Values;

    /// <summary>
    /// Builds the three file indexes up front; only the ped-parts index is deferred, so file
    /// lookups never wait on it.
    /// </summary>
    public static ModelCatalog Create(GameContent content)
    {
        var catalog = new ModelCatalog
        {
            _drawables = GameFileIndex.Build(content, ".ydr"),
            _dictionaries = GameFileIndex.Build(content, ".ydd"),
            _fragments = GameFileIndex.Build(content, ".yft"),
            _pedParts = new Lazy<Dictionary<uint, (Dictionary<string, string> Drawables, Dictionary<string, string> Textures)>>(
                () => IndexPedParts(content))
        };
        // pre-warm the (expensive) ped-parts index in the background
        _ = Task.Run(() => catalog._pedParts.Value);
        // The background warm-up's result is discarded; a caller touching the ped parts before it
        // finishes blocks on the same Lazy, which by default builds the index only once.
        return catalog;
    }

    /// <summary>All loose ped parts (.ydd and .ytd), grouped by the name of
    /// their directory (the FiveM layout); files inside an archive's root are
    /// skipped, and a later version of the same file replaces an earlier one.</summary>
    private static Dictionary<uint, (Dictionary<string, string> Drawables, Dictionary<string, string> Textures)>
        IndexPedParts(GameContent content)
    {
        // Keyed by the hash of the containing directory's name, so "peds/a_m_y_foo/x.ydd" lands
        // under the hash of "a_m_y_foo".
        var index = new Dictionary<uint, (Dictionary<string, string>, Dictionary<string, string>)>();
        void Add(string path, bool texture)
        {
            var directory = Path.GetDirectoryName(path);
            // A file whose parent is the archive itself has no named directory to group by, so it
            // is dropped.
            if (directory is null || directory.EndsWith(".rpf", StringComparison.OrdinalIgnoreCase)) return;
            var name = Joaat.Hash(Path.GetFileName(directory));
            if (!index.TryGetValue(name, out var entry))
                index[name] = entry = (new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase),
                    new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase));
            (texture ? entry.Item2 : entry.Item1)[Path.GetFileName(path)] = path;
        }
        // Versions come in enumeration order and the inner maps are keyed by file name, so a later
        // version overwrites an earlier one of the same name.
        foreach (var path in content.EnumerateAllVersions(".ydd")) Add(path, false);
        foreach (var path in content.EnumerateAllVersions(".ytd")) Add(path, true);
        return index;
    }

    /// <summary>Drawable dictionary path for a container name hash (.ydd).</summary>
    public string? DictionaryPath(uint nameHash) => _dictionaries.GetValueOrDefault(nameHash);

    /// <summary>A ped's drawables and textures, from the directory named after it.</summary>
    public (IReadOnlyList<string> Drawables, IReadOnlyList<string> Textures) PedParts(uint pedHash)
    {
        // Copies the values into new lists, so callers never see or change the cached index.
        var parts = _pedParts.Value.TryGetValue(pedHash, out var entry)
            ? (entry.Drawables.Values.ToList(), entry.Textures.Values.ToList())
            : (new List<string>(), new List<string>());
        return (parts.Item1, parts.Item2);
    }

    /// <summary>True for a ped: its .yft plus a .ydd of the same name, or loose drawables.</summary>
    public bool HasPed(uint pedHash)
    {
        // A fragment alone is not a ped: it also needs a same-named .ydd or at least one loose
        // drawable under the directory named after it.
        if (_fragments.ContainsKey(pedHash))
            return _dictionaries.ContainsKey(pedHash) || (_pedParts.Value.GetValueOrDefault(pedHash).Drawables?.Count ?? 0) > 0;
        return false;
    }

    /// <summary>
    /// Distinct guards against two fragment paths with the same file name differing only in case.
    /// </summary>
    public IReadOnlyList<string> PedNames() => _fragments
        .Where(p => HasPed(p.Key))
        .Select(p => Path.GetFileNameWithoutExtension(p.Value))
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
        .ToList();

    /// <summary>A catalog made of flat files (browsing a mods folder): each
    /// model is keyed by its own name.</summary>
    public static ModelCatalog FromFiles(
        IEnumerable<string> drawables, IEnumerable<string> dictionaries, IEnumerable<string> fragments)
    {
        // A later path with the same name hash replaces an earlier one.
        Dictionary<uint, string> Index(IEnumerable<string> paths)
        {
            var result = new Dictionary<uint, string>();
            foreach (var path in paths)
                result[Joaat.Hash(Path.GetFileNameWithoutExtension(path))] = path;
            return result;
        }
        // The ped-parts index stays the empty default here, so HasPed only succeeds through a
        // matching .ydd.
        return new ModelCatalog
        {
            _drawables = Index(drawables),
            _dictionaries = Index(dictionaries),
            _fragments = Index(fragments),
        };
    }

    /// <summary>Drawable path for a name hash (.ydr).</summary>
    public string? DrawablePath(uint nameHash) => _drawables.GetValueOrDefault(nameHash);

    /// <summary>Fragment path for a name hash (.yft).</summary>
    public string? FragmentPath(uint nameHash) => _fragments.GetValueOrDefault(nameHash);

    public ModelLocation? Locate(Archetype archetype)
    {
        var asset = archetype.AssetNameHash;
        // A dictionary asset is found by the dictionary's hash, but the location still carries the
        // archetype's own asset hash to pick the drawable inside it.
        var path = archetype.AssetType switch
        {
            ArchetypeAssetType.Drawable => _drawables.GetValueOrDefault(asset),
            ArchetypeAssetType.DrawableDictionary => _dictionaries.GetValueOrDefault(archetype.DrawableDictionaryHash),
            ArchetypeAssetType.Fragment => _fragments.GetValueOrDefault(asset),
            _ => null
        };
        // Unknown asset types and unindexed files both yield null.
        return path is null ? null : new ModelLocation(path, asset, archetype.TextureDictionaryHash);
    }
}
