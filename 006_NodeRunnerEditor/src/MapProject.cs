using System.Text.Json;
using System.Text.Json.Serialization;
using NodeRunner.Data.FileSystem;

namespace NodeRunner.Editor;

/// <summary>
/// Le projet d'une map, enregistré dans <c>projet.json</c> à la racine de son dossier.
/// </summary>
public sealed class MapProject
{
    /// <summary>Le nom du fichier de projet.</summary>
    public const string FileName = "projet.json";

    /// <summary>Le format actuel du fichier.</summary>
    public const int CurrentFormat = 1;

    /// <summary>Le format du fichier.</summary>
    public int Format { get; set; } = CurrentFormat;

    /// <summary>Le nom du projet.</summary>
    public string Name { get; set; } = "";

    /// <summary>La version de la map.</summary>
    public MapVersion MapVersion { get; set; } = MapVersion.Multiplayer;

    /// <summary>Le nom de la ressource.</summary>
    public string ResourceName { get; set; } = "noderunner_map";

    /// <summary>Le dernier pack DLC utilisé.</summary>
    public string LastDlcPack { get; set; }

    /// <summary>Le dossier d'export.</summary>
    public string ExportFolder { get; set; }

    /// <summary>Le dossier utilisé lors du dernier ajout.</summary>
    public string LastAddFolder { get; set; }

    /// <summary>Le dossier surveillé.</summary>
    public string WatchedFolder { get; set; }

    /// <summary>
    /// Le nom, sans extension, du .ymap que l'on embarque.
    /// </summary>
    public string AddedMapName { get; set; }

    /// <summary>
    /// Le nom de fichier du .ymap embarqué ; à défaut de nom choisi, il est dérivé de la ressource et retenu.
    /// </summary>
    public string AddedMapFile()
    {
        // The first call with no chosen name stores the derived one, so later calls keep returning
        // it even if ResourceName changes; for a resource named "shop" this gives
        // "shop_props.ymap".
        AddedMapName ??= ResourceName + "_props";
        return AddedMapName + ".ymap";
    }

    /// <summary>Le dossier du format &#233;tendu (<c>.ytyp</c> + <c>.ymap</c> + <c>.ymf</c>).</summary>
    [JsonIgnore]
    public string StreamFolder => Path.Combine(Folder, "stream");

    /// <summary>Le dossier du projet.</summary>
    [JsonIgnore]
    public string Folder { get; private set; } = "";

    /// <summary>Vrai si le dossier contient d&#233;j&#224; son projet.</summary>
    public static bool Exists(string folder)
        => File.Exists(Path.Combine(folder, FileName));

    /// <summary>Vrai si le dossier contient d&#233;j&#224; des travaux de map.</summary>
    public static bool HasMapFiles(string folder)
    {
        var stream = Path.Combine(folder, "stream");
        return (Directory.Exists(folder) && Directory.EnumerateFiles(folder, "*.ymap").Any())
            || (Directory.Exists(stream) && Directory.EnumerateFiles(stream, "*.ymap").Any());
    }

    /// <summary>Ouvre un projet existant.</summary>
    public static MapProject Load(string folder)
    {
        var project = JsonSerializer.Deserialize<MapProject>(
                          File.ReadAllText(Path.Combine(folder, FileName)), JsonOptions)
                      ?? throw new InvalidDataException("projet.json est vide.");

        // Folder is ignored by the serializer, so it must be set from the opened path; stored as a
        // full path so StreamFolder and Save do not depend on the current directory.
        project.Folder = Path.GetFullPath(folder);

        // Si le projet n'a rien indiqué, on dérive le nom et la ressource du dossier.
        if (string.IsNullOrWhiteSpace(project.Name))
            project.Name = Path.GetFileName(project.Folder);
        // A stored resource name that fails the check is replaced by one built from the project
        // name, so hand edits to the file cannot leave an unusable resource name.
        if (!FiveMResource.IsValidName(project.ResourceName))
            project.ResourceName = FiveMResource.ToValidName(project.Name);

        return project;
    }

    /// <summary>Crée un nouveau projet avec les informations nécessaires pour importer et construire la ressource.</summary>
    public static MapProject Create(string folder, string name, MapVersion mapVersion, string lastDlcPack)
    {
        folder = Path.GetFullPath(folder);
        Directory.CreateDirectory(folder);

        var project = new MapProject
        {
            Folder        = folder,
            Name          = string.IsNullOrWhiteSpace(name) ? Path.GetFileName(folder) : name.Trim(),
            MapVersion    = mapVersion,
            LastDlcPack   = lastDlcPack,
        };
        project.ResourceName = FiveMResource.ToValidName(project.Name);

        Directory.CreateDirectory(project.StreamFolder);

        // Les .ymap à la racine sont déplacés dans stream/ (format étendu), sauf s'ils y sont déjà.
        foreach (var ymap in Directory.EnumerateFiles(folder, "*.ymap").ToList())
        {
            var dest = Path.Combine(project.StreamFolder, Path.GetFileName(ymap));
            // A root file whose name already exists in stream/ is left in place rather than
            // overwriting the copy there.
            if (!File.Exists(dest)) File.Move(ymap, dest);
        }

        project.Save();
        return project;
    }

    /// <summary>Écrit le projet via un fichier temporaire.</summary>
    public void Save()
    {
        var path = Path.Combine(Folder, FileName);
        var tmp = path + ".tmp";
        // Writing to a side file and then replacing the target means a failed write leaves the
        // previous projet.json intact; null properties are omitted from the output.
        File.WriteAllText(tmp, JsonSerializer.Serialize(this, JsonOptions));
        File.Move(tmp, path, overwrite: true);
    }

    static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>Transforme un nom de projet en nom de dossier valide.</summary>
    public static string ToFolderName(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var chars = name.Trim().Select(c => invalid.Contains(c) ? '_' : c).ToArray();
        // Leading and trailing spaces and dots are removed after replacement; a name made only of
        // such characters or empty falls back to "Projet".
        var folder = new string(chars).Trim(' ', '.');

        return folder.Length > 0 ? folder : "Projet";
    }
}
