using System.IO;
using System.Numerics;
using System.Xml;
using NodeRunner.Data.FileSystem;
using NodeRunner.Data.Hashing;

namespace NodeRunner.Data.Scenarios;

/// <summary>
/// Ensemble des points de scénario du jeu : les fichiers .ymt du dossier
/// <c>levels\gta5\scenario\</c>, avec le catalogue des types lu dans scenarios.meta.
/// </summary>
public sealed class ScenarioSet
{
    private const string RegionFolder = @"\levels\gta5\scenario\";

    /// <summary>
    /// Fichiers de définition des types dans l'ordre de lecture : le premier qui déclare un type
    /// a priorité.
    /// </summary>
    private static readonly string[] ScenarioInfoFiles =
    [
        @"update\update.rpf\common\data\ai\scenarios.meta",
        @"common.rpf\data\ai\scenarios.meta",
    ];

    /// <summary>
    /// These dictionaries are not readonly because WithSavedRegions shares them between copies.
    /// </summary>
    private Dictionary<uint, string> _typeNames = [];
    private Dictionary<uint, (uint Ped, uint Vehicle)> _typeModelSets = [];
    private Dictionary<uint, float> _typeProbabilities = [];

    /// <summary>
    /// An unknown hash gives null, which classifies as Other.
    /// </summary>
    public string TypeName(uint hash) => _typeNames.GetValueOrDefault(hash);

    /// <summary>Sets de modèles piétons et véhicules déclarés par le type, 0 si aucun.</summary>
    public uint TypePedModelSet(uint typeHash) => _typeModelSets.GetValueOrDefault(typeHash).Ped;
    public uint TypeVehicleModelSet(uint typeHash) => _typeModelSets.GetValueOrDefault(typeHash).Vehicle;

    /// <summary>
    /// Probabilité déclarée pour le type, 1 par défaut.
    /// </summary>
    public float TypeSpawnProbability(uint typeHash) => _typeProbabilities.GetValueOrDefault(typeHash, 1f);

    /// <summary>
    /// Remplace les valeurs éditables d'un point et synchronise le nom de
    /// catalogue et la catégorie, comme à la lecture. Le point reste rattaché à sa région.
    /// </summary>
    public void SetValues(ScenarioPoint point, ScenarioValues values)
    {
        point.Values = values;
        point.TypeName = TypeName(values.TypeHash);
        point.Category = ScenarioCategories.FromTypeName(point.TypeName);
        var region = point.Region;
        // A point with no region changes only Revision, and no region is marked for saving.
        if (region is not null) _changed.Add(region);
        Revision++;
    }

    /// <summary>
    /// Marque une région comme enregistrée par l'éditeur.
    /// </summary>
    public void MarkSaved(ScenarioRegion region) => _saved.Add(region);

    public List<ScenarioRegion> Regions { get; } = [];
    private readonly HashSet<ScenarioRegion> _changed = [];
    private readonly HashSet<ScenarioRegion> _saved = [];

    /// <summary>Régions modifiées ou enregistrées.</summary>
    public IEnumerable<ScenarioRegion> RegionsToSave
        => Regions.Where(r => _changed.Contains(r) || _saved.Contains(r));

    /// <summary>Types connus du catalogue, triés par nom.</summary>
    public IEnumerable<(uint Hash, string Name)> Types
        => _typeNames.Select(p => (p.Key, p.Value)).OrderBy(t => t.Value, StringComparer.Ordinal);

    /// <summary>
    /// Ajoute un point hors groupe à la région, à l'index donné borné aux points hors groupe (par
    /// défaut à la suite de ceux-ci). La source et les hashes du point sont repris du modèle, qui
    /// doit être un point de la même région.
    /// </summary>
    public ScenarioPoint AddPoint(ScenarioRegion region, ScenarioValues values, ScenarioPoint? template,
                                  int? index = null)
    {
        // The template must come from this region, because the hashes it passes on (group,
        // interior, required map) are copied as they are.
        if (template is not null && !ReferenceEquals(template.Region, region))
            throw new ArgumentException("The template must be a point of the same region.", nameof(template));
        var point = new ScenarioPoint
        {
            Position = values.Position,
            Source = template?.Source?.ToArray(),
            PedModelSetHash = template?.PedModelSetHash ?? 0,
            VehicleModelSetHash = template?.VehicleModelSetHash ?? 0,
            GroupHash = template?.GroupHash ?? 0,
            InteriorHash = template?.InteriorHash ?? 0,
            RequiredMapHash = template?.RequiredMapHash ?? 0,
        };
        // The index is clamped to the block of points outside any group. Any larger value would
        // land inside a group while still counting as outside, which would skew GroupOf.
        InsertPoint(region, Math.Clamp(index ?? region.OwnPointCount, 0, region.OwnPointCount),
                    group: -1, point, values);
        return point;
    }

    /// <summary>Insère un point à l'index du groupe (-1 pour hors groupe), valeurs comprises.</summary>
    public void InsertPoint(ScenarioRegion region, int index, int group, ScenarioPoint point, ScenarioValues values)
    {
        // The insertion happens before SetValues, so the point already has its region when
        // SetValues marks it changed.
        region.Insert(index, point, group);
        _changed.Add(region);
        SetValues(point, values);
    }

    /// <summary>
    /// Supprime un point. Renvoie son index et son groupe d'avant suppression (-1 s'il était hors
    /// groupe), ou rien si le point n'appartient plus à ce jeu.
    /// </summary>
    public (int Index, int Group)? DeletePoint(ScenarioPoint point)
    {
        // A stale point returns null instead of deleting whatever now sits at its old index. Such
        // a point was removed, or its region was reloaded into another set.
        if (point.Region is not { } region || point.Index >= region.Points.Count
            || !ReferenceEquals(region.Points[point.Index], point))
            return null;
        int index = point.Index, group = region.RemoveAt(index);
        _changed.Add(region);
        Revision++;
        return (index, group);
    }

    /// <summary>Point le plus proche (tous types confondus), null si aucun dans la portée.</summary>
    public ScenarioPoint? Nearest(Vector3 position, float maxDistance = float.MaxValue)
    {
        ScenarioPoint? best = null;
        // The distance is compared squared, so no square root is taken. With the default
        // float.MaxValue the square overflows to infinity, so every point is within range.
        float bestDistance = maxDistance * maxDistance;
        foreach (var p in AllPoints)
        {
            float d = Vector3.DistanceSquared(p.Position, position);
            if (d < bestDistance) { bestDistance = d; best = p; }
        }
        return best;
    }

    /// <summary>Nombre total de points.</summary>
    public int PointCount => Regions.Sum(r => r.Points.Count);

    public IEnumerable<ScenarioPoint> AllPoints => Regions.SelectMany(r => r.Points);

    /// <summary>
    /// Copie de cet ensemble dont les régions modifiées ou enregistrées ont été relues, depuis le
    /// contenu enregistré s'il est fourni, sinon depuis le disque. Les autres régions sont partagées
    /// avec l'ensemble d'origine.
    /// </summary>
    public ScenarioSet WithSavedRegions(IGameFileSystem files, IScenarioRegionReader reader,
                                        IReadOnlyDictionary<string, byte[]> saved, List<string> errors)
    {
        // The type catalogue is shared by reference with the original, not copied.
        var copy = new ScenarioSet
        {
            _typeNames = _typeNames,
            _typeModelSets = _typeModelSets,
            _typeProbabilities = _typeProbabilities,
        };
        // Errors from the first load carry over. New reload errors go to the caller's list, not to
        // copy.Errors.
        copy.Errors.AddRange(Errors);
        foreach (var region in Regions)
        {
            // A region is reused as-is only when it was not changed, not marked saved, and has no
            // saved content supplied.
            if (!_changed.Contains(region) && !_saved.Contains(region) && !saved.ContainsKey(region.Name))
            {
                copy.Regions.Add(region);
                continue;
            }
            try
            {
                if (!saved.TryGetValue(region.Name, out var content))
                    content = region.Path is { } p ? files.ReadFile(p) : null;
                // A region with no content anywhere is dropped from the copy altogether.
                if (content is null) continue;
                var read = reader.Read(content, region.Name);
                // Prepare assigns a fresh Region and Index to every point that was read, so the
                // new points belong to the copy.
                var model = copy.Prepare(read, region.Path!);
                if (saved.ContainsKey(region.Name))
                {
                    // Only regions with supplied content keep SavedContent and stay marked as
                    // saved in the copy.
                    model.SavedContent = content;
                    copy._saved.Add(model);
                }
                copy.Regions.Add(model);
            }
            catch (Exception error) when (error is InvalidDataException or IOException)
            {
                errors.Add(region.Name + ".ymt : " + error.Message);
                // On a read failure the old region is kept, so the copy never loses a region
                // through a bad file.
                copy.Regions.Add(region);
            }
        }
        return copy;
    }

    private ScenarioRegion Prepare(ScenarioRegion region, string path)
    {
        region.Path = path;
        foreach (var (point, i) in region.Points.Select((p, i) => (p, i)))
        {
            point.Region = region;
            point.Index = i;
            point.TypeName = _typeNames.GetValueOrDefault(point.TypeHash);
            point.Category = ScenarioCategories.FromTypeName(point.TypeName);
        }
        return region;
    }

    /// <summary>
    /// Charge toutes les régions du jeu, triées par nom, la version update l'emportant. Un fichier
    /// illisible est ignoré et noté dans Errors.
    /// </summary>
    public static ScenarioSet Load(IGameFileSystem files, IScenarioRegionReader reader,
                                   IProgress<string>? progress = null)
    {
        var set = new ScenarioSet();
        // The model-set and probability tables are filled by the same call that returns the names.
        set._typeNames = LoadTypeNames(files, set.Errors, set._typeModelSets, set._typeProbabilities);

        var byName = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var path in files.EnumerateFiles(".ymt"))
        {
            // Only files under the scenario folder count. Manifests are skipped, even though they
            // share the .ymt extension.
            if (!path.Contains(RegionFolder, StringComparison.OrdinalIgnoreCase)) continue;
            var name = Path.GetFileNameWithoutExtension(path);
            if (name.EndsWith("manifest", StringComparison.OrdinalIgnoreCase)) continue;
            // Names are compared case-insensitively. An update path replaces a base path, but
            // never the other way round, whatever the enumeration order.
            if (!byName.TryGetValue(name, out var current) || (IsUpdatePath(path) && !IsUpdatePath(current)))
                byName[name] = path;
        }

        int done = 0;
        // Regions are read in order of their names, so Regions is sorted by name.
        foreach (var (name, path) in byName.OrderBy(p => p.Key))
        {
            // Progress is reported every 20 files, not on every file.
            if (++done % 20 == 0)
                progress?.Report($"Lecture des scénarios : {done} / {byName.Count} fichiers");
            try
            {
                // A missing or empty file is skipped silently, without any entry in Errors.
                if (files.ReadFile(path) is not { Length: > 0 } bytes) continue;
                set.Regions.Add(set.Prepare(reader.Read(bytes, name), path));
            }
            catch (Exception error) when (error is InvalidDataException or IOException)
            {
                set.Errors.Add(path + " : " + error.Message);
            }
        }
        return set;
    }

    // Noms des types, sets de modèles et probabilités lus dans les fichiers scenarios.meta ;
    // la première déclaration d'un type l'emporte.
    private static Dictionary<uint, string> LoadTypeNames(IGameFileSystem files, List<string> errors,
                                                          Dictionary<uint, (uint Ped, uint Vehicle)> typeModelSets,
                                                          Dictionary<uint, float> typeProbabilities)
    {
        var names = new Dictionary<uint, string>();
        foreach (var path in ScenarioInfoFiles)
        {
            // A missing meta file is skipped. Because update comes first in ScenarioInfoFiles, its
            // declarations win in the TryAdd calls below.
            if (files.ReadFile(path) is not { } meta) continue;
            try
            {
                // DTDs are ignored, so a DOCTYPE in the file does not stop the read.
                using var reader = XmlReader.Create(new MemoryStream(meta), new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore });
                var nameDepth = new Dictionary<int, uint>();
                reader.Read();
                while (!reader.EOF)
                {
                    // Non-element nodes are stepped over one at a time. ReadElementContentAsString
                    // below already moves past the Name element, so that branch needs no Read.
                    if (reader.NodeType != XmlNodeType.Element) { reader.Read(); continue; }
                    if (reader.Name == "Name")
                    {
                        int depth = reader.Depth;
                        string value = reader.ReadElementContentAsString().Trim();
                        if (value.Length > 0)
                        {
                            names.TryAdd(Joaat.Hash(value), value);
                            // The depth of a Name element records which element owns it. A Models,
                            // VehicleModelSet or SpawnProbability sibling at the same depth is
                            // attached to that name.
                            nameDepth[depth] = Joaat.Hash(value);
                        }
                    }
                    else
                    {
                        if (reader.Name is "Models" or "VehicleModelSet")
                        {
                            var model = reader.GetAttribute("ref");
                            if (model is not null && !model.Equals("NULL", StringComparison.OrdinalIgnoreCase)
                                && nameDepth.TryGetValue(reader.Depth, out var owner))
                            {
                                var current = typeModelSets.GetValueOrDefault(owner);
                                // Within a file, the first non-NULL ref wins for each kind. Later
                                // refs only fill in a slot that is still 0.
                                typeModelSets[owner] = reader.Name == "Models"
                                    ? (current.Ped == 0 ? Joaat.Hash(model) : current.Ped, current.Vehicle)
                                    : (current.Ped, current.Vehicle == 0 ? Joaat.Hash(model) : current.Vehicle);
                            }
                        }
                        if (reader.Name == "SpawnProbability" && nameDepth.TryGetValue(reader.Depth, out var owner2)
                            && float.TryParse(reader.GetAttribute("value"), System.Globalization.NumberStyles.Float,
                                              System.Globalization.CultureInfo.InvariantCulture, out float rate))
                            typeProbabilities.TryAdd(owner2, Math.Clamp(rate, 0f, 1f));
                        reader.Read();
                    }
                }
            }
            catch (XmlException error)
            {
                errors.Add(path + " : " + error.Message);
            }
        }
        return names;
    }

    /// <summary>
    /// This test is on the path prefix only. A path whose first segment begins with "update" counts
    /// as the update version.
    /// </summary>
    private static bool IsUpdatePath(string path) =>
        path.StartsWith("update", StringComparison.OrdinalIgnoreCase);

    public List<string> Errors { get; } = [];

    /// <summary>Révision de l'ensemble, montée à chaque modification ou suppression de point.</summary>
    public int Revision { get; private set; }
}
