using System.Text;

namespace NodeRunner.Data.Native.Gta4;

/// <summary>
/// One placement file and its instances. LodFile links it to the file whose instances its LodParent
/// indexes refer to.
/// </summary>
public sealed class Gta4MapFile
{
    public Gta4MapFile(string path, Gta4Instance[] instances)
    {
        Path = path;
        Instances = instances;
    }

    public string Path
    {
        get;
    }
    public Gta4Instance[] Instances
    {
        get;
    }

    /// <summary>Le fichier LOD de ce fichier d'objets — lui-même s'il est son propre LOD.</summary>
    public Gta4MapFile LodFile
    {
        get;
        internal set;
    }

    /// <summary>L'objet parent d'un objet LOD, si ce fichier en a un.</summary>
    public Gta4Instance? LodParentOf(in Gta4Instance instance)
    {
        Gta4MapFile lod = LodFile;
        // A negative or out-of-range LodParent, or no LOD file, gives null rather than throwing.
        return lod is null || instance.LodParent < 0 || instance.LodParent >= lod.Instances.Length
            ? null
            : lod.Instances[instance.LodParent];
    }
}

public sealed class Gta4Map
{
    /// <summary>
    /// Liste de chargement de l'extension de base — à la racine de l'installation.
    /// </summary>
    public const string LoadList = @"common\data\gta.dat";

    public const string EpisodeLoadList = "content.dat";

    /// <summary>Le dossier d'un épisode GTA IV — TLAD / TBoGT, à la racine du jeu.</summary>
    public static string EpisodeFolder(Gta4Episode episode) => episode switch
    {
        Gta4Episode.LostAndDamned => "TLAD",
        Gta4Episode.BalladOfGayTony => "TBoGT",
        _ => "",
    };

    /// <summary>Cet épisode a-t-il des données dans cette installation ?</summary>
    public static bool IsInstalled(Gta4FileSystem files, Gta4Episode episode)
        => episode == Gta4Episode.Base
            ? files.FileExists(LoadList)
            : files.FileExists(EpisodeFolder(episode) + @"\content.dat");

    public List<Gta4MapFile> Files
    {
        get;
    } = [];
    public Gta4Definitions Definitions
    {
        get;
    } = new();
    public List<string> Errors
    {
        get;
    } = [];
    public int InstanceCount => Files.Sum(f => f.Instances.Length);

    /// <summary>
    /// Le « level » d'une installation : les pools et les listes de chargement
    /// de l'extension de base. <paramref name="episode"/> y applique la liste de
    /// l'épisode.
    /// </summary>
    public static Gta4Map Load(Gta4FileSystem files, Gta4Episode episode = Gta4Episode.Base)
    {
        Gta4Map map = new();
        // Without gta.dat nothing can be loaded, not even an episode, so the map is returned
        // holding only this error.
        if (files.ReadFile(LoadList) is not { } list)
        {
            map.Errors.Add(@"common\data\gta.dat introuvable");
            return map;
        }
        List<(string Type, string Path)> entries = [.. ReadLoadList(Encoding.ASCII.GetString(list))];
        // l'épisode applique sa propre liste à celle de base
        if (episode != Gta4Episode.Base)
        {
            string folder = EpisodeFolder(episode);
            if (files.ReadFile(folder + @"\content.dat") is { } content)
            {
                // A missing content.dat records an error but still loads the base list.
                entries = ApplyEpisode(entries, folder, Encoding.ASCII.GetString(content));
            }
            else
            {
                map.Errors.Add(folder + @"\content.dat introuvable");
            }
        }
        // fichiers .wpl de streaming, regroupés par archive
        Dictionary<string, List<string>> streamed = files.EnumerateFiles(".wpl")
            .ToLookup(p => Path.GetDirectoryName(p) ?? "", StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Order(StringComparer.OrdinalIgnoreCase).ToList(), StringComparer.OrdinalIgnoreCase);
        // Definitions and placements are read in list order, so IDE files listed earlier are read
        // before later IPLs.
        foreach ((string type, string path) in entries)
        {
            if (type == "IDE")
            {
                map.ReadDefinitions(files, path);
            }
            else if (type == "IPL")
            {
                map.ReadPlacements(files, path, streamed);
            }
        }
        return map;
    }

    /// <summary>
    /// Les fichiers d'un épisode, mêlés à ceux de la liste de base.
    /// Une ligne de DISABLE_FILE retire une entrée déjà présente ; un IPL de
    /// l'épisode remplace celui de même chemin.
    /// </summary>
    public static List<(string Type, string Path)> ApplyEpisode(List<(string Type, string Path)> entries, string folder, string content)
    {
        // A copy: the caller's list is never modified.
        List<(string Type, string Path)> result = [.. entries];
        // les entrées de l'épisode suivent celles de base, dans l'ordre de leurs lignes
        foreach (string line in content.Split('\n'))
        {
            string text = line.Trim();
            if (text.Length == 0 || text.StartsWith('#'))
            {
                continue;
            }
            int space = text.IndexOfAny([' ', '\t']);
            if (space < 0)
            {
                continue;
            }
            string kind = text[..space].ToUpperInvariant();
            // Device paths are taken without GamePath for IDE/IPL lines and prefixed with the
            // episode folder. DISABLE_FILE goes through GamePath so that it matches base entries.
            string device = text[space..].Trim();
            if (kind == "DISABLE_FILE")
            {
                if (GamePath(device) is { } disabled)
                {
                    // Removes every base or earlier episode entry with that path, whatever its
                    // type. Entries are only removed, never added.
                    result.RemoveAll(e => e.Path.Equals(disabled, StringComparison.OrdinalIgnoreCase));
                }
                continue;
            }
            kind = kind switch
            {
                "DELAYED_IDE" => "IDE",
                "DELAYED_IPL" => "IPL",
                _ => kind,
            };
            if (kind is not ("IDE" or "IPL"))
            {
                continue;
            }
            string relative = device.Replace('/', '\\').Trim('\\').ToLowerInvariant();
            // Empty, parent-relative or drive-qualified paths are skipped so that the result stays
            // under the episode folder.
            if (relative.Length == 0 || relative.Contains("..") || relative.Contains(':'))
            {
                continue;
            }
            (string Type, string Path) added = (kind, folder.ToLowerInvariant() + "\\" + relative);
            // réécrire un IPL, c'est en reprendre la place — un IDE s'ajoute
            int existing = kind == "IPL"
                ? result.FindIndex(e => e.Type == kind && e.Path.Equals(relative, StringComparison.OrdinalIgnoreCase))
                : -1;
            if (existing >= 0)
            {
                result[existing] = added;
            }
            else
            {
                result.Add(added);
            }
        }
        return result;
    }

    /// <summary>Entrées de gta.dat : type (IDE ou IPL) et chemin.</summary>
    public static IEnumerable<(string Type, string Path)> ReadLoadList(string text)
    {
        foreach (string line in text.Split('\n'))
        {
            string trimmed = line.Trim();
            if (trimmed.Length == 0 || trimmed.StartsWith('#'))
            {
                continue;
            }
            int space = trimmed.IndexOfAny([' ', '\t']);
            if (space < 0)
            {
                continue;
            }
            string type = trimmed[..space].ToUpperInvariant();
            if (type is not ("IDE" or "IPL"))
            {
                continue;
            }
            if (GamePath(trimmed[space..].Trim()) is { } path)
            {
                yield return (type, path);
            }
        }
    }

    /// <summary>
    /// Chemin d'archive tel qu'écrit dans gta.dat — `platform:/textures/x.img` — ramené
    /// à un chemin relatif à la racine du jeu. Toute autre forme de périphérique renvoie null.
    /// </summary>
    public static string GamePath(string device)
    {
        int slash = device.IndexOf(":/", StringComparison.Ordinal);
        if (slash < 0)
        {
            return null;
        }
        // Only "platform" (mapped to "pc") and "common" are recognised. Any other device, such as
        // a user folder, gives null.
        string root = device[..slash].ToLowerInvariant() switch
        {
            "platform" => "pc",
            "common" => "common",
            _ => "",
        };
        if (root.Length == 0)
        {
            return null;
        }
        string rest = device[(slash + 2)..].Replace('/', '\\').Trim('\\');
        // Lower-cased so that equal paths compare the same across lists. "platform:/data/x.img"
        // becomes "pc\data\x.img".
        return rest.Length == 0 || rest.Contains("..") ? null : (root + "\\" + rest).ToLowerInvariant();
    }

    private void ReadDefinitions(Gta4FileSystem files, string path)
    {
        if (files.ReadFile(path) is not { } bytes)
        {
            Errors.Add(path + " : introuvable");
            return;
        }
        // Definitions accumulate across files. Only a count of unreadable lines comes back, and it
        // is reported once per file.
        int failures = Definitions.Read(Encoding.ASCII.GetString(bytes));
        if (failures > 0)
        {
            Errors.Add($"{path} : {failures} ligne(s) illisible(s)");
        }
    }

    private void ReadPlacements(Gta4FileSystem files, string path,
        Dictionary<string, List<string>> streamed)
    {
        // Placements are read from the .wpl next to the listed IPL path. If that file is missing,
        // its streamed children are still read, with a null LodFile.
        string wpl = Path.ChangeExtension(path, ".wpl");
        Gta4MapFile file = ReadFile(files, wpl);
        if (streamed.TryGetValue(Path.ChangeExtension(path, ".img"), out List<string> children))
        {
            foreach (string child in children)
            {
                if (ReadFile(files, child) is { } childFile)
                {
                    // Streamed children point at the listed file, whose instances hold their LOD
                    // parents.
                    childFile.LodFile = file;
                }
            }
        }
        if (file is not null)
        {
            // Set after the children so that the parent file is its own LOD, as LodFile documents.
            file.LodFile = file;
        }
    }

    private Gta4MapFile ReadFile(Gta4FileSystem files, string path)
    {
        if (files.ReadFile(path) is not { } bytes)
        {
            return null;
        }
        try
        {
            // Only files that parse are added to Files. A missing file is silent here, and a parse
            // failure goes to Errors.
            Gta4MapFile file = new(path, Gta4Placements.Read(bytes));
            Files.Add(file);
            return file;
        }
        catch (InvalidDataException ex)
        {
            Errors.Add($"{path} : {ex.Message}");
            return null;
        }
    }
}
