using System.Xml.Linq;
using NodeRunner.Data.FileSystem;
using NodeRunner.Data.Hashing;

namespace NodeRunner.Data.Models;

/// <summary>The game's model sets (<c>vehiclemodelsets.meta</c>,
/// <c>ambientpedmodelsets.meta</c>): named groups of models.</summary>
public sealed class ModelSets
{
    private readonly Dictionary<uint, (string Name, IReadOnlyList<string> Models)> _sets = [];

    public int Count => _sets.Count;

    /// <summary>Every model name that belongs to some group (member lists and set names).</summary>
    public IEnumerable<string> AllNames => _sets.Values.SelectMany(s => s.Models.Prepend(s.Name));

    /// <summary>A group's members (empty when unknown).</summary>
    public IReadOnlyList<string> ModelsOf(uint setHash) =>
        _sets.TryGetValue(setHash, out var set) ? set.Models : [];

    public bool Contains(uint setHash) => _sets.ContainsKey(setHash);

    /// <summary>The vehicle model sets, from the first file found.</summary>
    public static ModelSets LoadVehicles(IGameFileSystem files) => Load(files, VehicleFiles);

    /// <summary>
    /// The update archive is tried first so its version overrides the base one.
    /// </summary>
    private static readonly string[] VehicleFiles =
    [
        "update\\update.rpf\\common\\data\\ai\\vehiclemodelsets.meta",
        "common.rpf\\data\\ai\\vehiclemodelsets.meta",
    ];

    /// <summary>The ambient ped model sets, from the first file found.</summary>
    public static ModelSets LoadPeds(IGameFileSystem files) => Load(files, PedFiles);

    private static readonly string[] PedFiles =
    [
        "update\\update.rpf\\common\\data\\ai\\ambientpedmodelsets.meta",
        "common.rpf\\data\\ai\\ambientpedmodelsets.meta",
    ];

    /// <summary>Parses the first of <paramref name="paths"/> that exists; when
    /// none does, there is no grouping.</summary>
    private static ModelSets Load(IGameFileSystem files, string[] paths)
    {
        // Only existence matters: a present file is parsed even when it is empty or invalid, and a
        // parse failure is not followed by the next path.
        foreach (var path in paths)
            if (files.ReadFile(path) is { } data) return Parse(data);
        return Empty;
    }

    /// <summary>
    /// Shared by every load that finds no file; its sets are never filled after construction.
    /// </summary>
    public static readonly ModelSets Empty = new();

    public static ModelSets Parse(byte[] data)
    {
        XDocument doc;
        try
        {
            // The byte-order mark is removed because XDocument.Parse rejects any character before
            // the root element.
            doc = XDocument.Parse(System.Text.Encoding.UTF8.GetString(data).TrimStart('\uFEFF'));
        }
        catch (System.Xml.XmlException ex)
        {
            // Rethrown as InvalidDataException, keeping the XML error as its inner exception.
            throw new InvalidDataException("XML invalide : " + ex.Message, ex);
        }

        var result = new ModelSets();
        foreach (var set in doc.Root?.Element("ModelSets")?.Elements("Item") ?? [])
        {
            var name = set.Element("Name")?.Value.Trim();
            if (string.IsNullOrEmpty(name)) continue;
            // Member names are trimmed, lower-cased and blank ones dropped; the set name keeps its
            // own case.
            var models = (set.Element("Models")?.Elements("Item") ?? [])
                .Select(i => i.Element("Name")?.Value.Trim().ToLowerInvariant())
                .OfType<string>()
                .Where(m => m.Length > 0)
                .ToList();
            // The first set with a given name hash wins; later duplicates are ignored.
            result._sets.TryAdd(Joaat.Hash(name), (name, models));
        }
        return result;
    }
}
