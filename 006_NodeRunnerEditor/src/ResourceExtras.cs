using System.Text;
using System.Text.RegularExpressions;
using NodeRunner.Editor.Localization;

namespace NodeRunner.Editor;

/// <summary>
/// Extras d'une ressource : le contenu du dossier <code>resource/</code> sous la racine du
/// projet (<c>.pmm</c>, <c>collisions.json</c>, <c>.ytyp</c>…), à déclarer dans le manifeste.
/// </summary>
public static partial class ResourceExtras
{
    /// <summary>Dossier portant les extras à côté du projet.</summary>
    public const string FolderName = "resource";

    /// <summary>Fragment géré à la main, rangé dans le dossier des extras.</summary>
    public const string LinesFileName = "fxmanifest-extra.lua";

    /// <summary>Directive ne disant qu'une requête : sans fichier physique associé.</summary>
    private const string TypeRequest = "DLC_ITYP_REQUEST";

    private static readonly string[] ManifestNames = ["fxmanifest.lua", "__resource.lua"];

    private static readonly string[] ScriptKeys =
    [
        "client_script", "client_scripts", "server_script", "server_scripts",
        "shared_script", "shared_scripts", "ui_page", "loadscreen",
    ];

    /// <summary>Extensions de code : ces fichiers n'entrent pas dans une directive <c>files</c>.</summary>
    private static readonly string[] CodeExtensions = [".lua", ".js", ".dll", ".net.dll", ".html", ".css"];

    /// <summary>Le fichier est le manifeste lui-même. Pas un extra.</summary>
    public static bool IsManifest(string name)
        => ManifestNames.Contains(name, StringComparer.OrdinalIgnoreCase);

    /// <summary>Résumé d'un manifeste : le minimum des directives nécessaires ici.</summary>
    /// <param name="DataFiles">Chaque directive <c>data_file</c>, sa catégorie et son chemin, dans l'ordre.</param>
    /// <param name="Files">Chaque pattern d'une ou plusieurs directives <c>file</c> ou <c>files</c>.</param>
    /// <param name="Scripts">Les noms de scripts déclarés via <c>client_script</c>, <c>server_script</c>, <c>ui_page</c>, etc. (jamais inclus dans la sortie).</param>
    public sealed record Manifest(
        List<(string Category, string Path)> DataFiles,
        List<string> Files,
        List<string> Scripts);

    /// <summary>
    /// Analyse de texte lua de déclaration. Les commentaires retirés, chaque ligne égale à
    /// <c>directive('argument(s)')</c> est prise en compte. Pattern et bloc accolé,
    /// simple ou plusieurs arguments, doublons conservés.
    /// </summary>
    public static Manifest Parse(string lua)
    {
        Manifest manifest = new([], [], []);
        // Long comments must go first: the line-comment pattern would otherwise strip only the
        // opening "--[[" line and leave the block body to be parsed as directives.
        string cleaned = LineComment().Replace(LongComment().Replace(lua, ""), "");

        foreach (Match statement in Statement().Matches(cleaned))
        {
            string directive = statement.Groups[1].Value;
            // Backslashes become forward slashes so that manifest paths compare with the
            // normalized file list and with the glob patterns.
            List<string> arguments = Quoted().Matches(statement.Groups[2].Value)
                .Select(m => m.Groups[2].Value.Replace('\\', '/').Trim())
                .ToList();

            // The first argument is the category; every later one is a path. data_file 'X' 'a' 'b'
            // yields (X, a) and (X, b).
            if (directive == "data_file" && arguments.Count >= 2)
            {
                foreach (string path in arguments.Skip(1))
                    manifest.DataFiles.Add((arguments[0], path));
            }
            else if (directive is "file" or "files")
            {
                manifest.Files.AddRange(arguments);
            }
            else if (ScriptKeys.Contains(directive))
            {
                manifest.Scripts.AddRange(arguments);
            }
        }

        return manifest;
    }

    /// <summary>
    /// Fichiers à reprendre sous <code>files { }</code> avec, en sus, les lignes <c>data_file</c>
    /// dont le chemin désigne au moins un fichier présent.
    /// </summary>
    public static (List<string> FilesToAdd, List<string> FileLines, List<string> Warnings) Select(
        Manifest manifest, IReadOnlyCollection<string> resourceFiles)
    {
        // Streamed assets, the manifest itself and code files are never candidates, even when a
        // pattern or data_file path would match them.
        var candidates = resourceFiles
            .Select(f => f.Replace('\\', '/'))
            .Where(f => !f.StartsWith("stream/", StringComparison.OrdinalIgnoreCase)
                        && !IsManifest(f)
                        && !CodeExtensions.Any(e => f.EndsWith(e, StringComparison.OrdinalIgnoreCase)))
            .ToList();

        // Case-insensitive and sorted, so duplicates from several data_file entries and patterns
        // collapse to one entry in a stable order.
        var matched = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        List<string> fileLines = [];
        List<string> warnings = [];

        // Request entries name no physical file, so they never warn as missing and never produce a
        // line.
        foreach (var (type, path) in manifest.DataFiles.Where(d => !d.Item1.Equals(TypeRequest, StringComparison.OrdinalIgnoreCase)).ToList())
        {
            // The prefix test lets a data_file path that names a folder pull in every file beneath
            // it. For example, "maps" matches "maps/a.ymap". The test has no separator check, so
            // "maps" also matches "mapsx.bin".
            var hits = candidates.Where(f => Matches(path, f) || f.StartsWith(path, StringComparison.OrdinalIgnoreCase)).ToList();
            if (hits.Count == 0)
            {
                // A data_file whose path matches no candidate emits no line. It is reported here
                // instead.
                warnings.Add(Loc.L($"{path} ({type}, fichier absent)"));
                continue;
            }

            matched.UnionWith(hits);
            fileLines.Add($"data_file '{type}' '{path}'");
        }

        // files/file patterns only add to the block once at least one data_file line survived. A
        // manifest that has patterns but no matching data_file contributes no files.
        if (fileLines.Count > 0)
        {
            foreach (var pattern in manifest.Files)
                matched.UnionWith(candidates.Where(f => Matches(pattern, f)));
        }

        // Un script cité par le manifeste n'est jamais repris, mais le signaler reste utile.
        foreach (string script in manifest.Scripts.Distinct(StringComparer.OrdinalIgnoreCase))
            warnings.Add(Loc.L($"{script} (script non repris)"));

        if (matched.Count > 0)
        {
            List<string> block = ["files {"];
            block.AddRange(matched.Select(f => $"    '{f}',"));
            block.Add("}");
            // The files block goes before the data_file lines, matching the layout AddLines
            // rebuilds.
            fileLines.InsertRange(0, block);
        }

        return (matched.ToList(), fileLines, warnings);
    }

    /// <summary>Décide si un chemin à plat répond à un motif de la CitizenFX : <code>*</code>, <code>**</code> et <code>?</code>.</summary>
    public static bool Matches(string pattern, string path)
    {
        StringBuilder regex = new("^");
        string input = pattern.Replace('\\', '/');
        for (int i = 0; i < input.Length; i++)
        {
            // "**" crosses folder separators, while a single "*" or "?" stays within one path
            // segment.
            if (input[i] == '*' && i + 1 < input.Length && input[i + 1] == '*')
            {
                regex.Append(".*");
                i++;
                if (i + 1 < input.Length && input[i + 1] == '/') i++;
            }
            else if (input[i] == '*') regex.Append("[^/]*");
            else if (input[i] == '?') regex.Append("[^/]");
            else regex.Append(Regex.Escape(input[i].ToString()));
        }

        // The whole path must match, because the expression is anchored at both ends with ^ and $.
        return Regex.IsMatch(path, regex.Append('$').ToString(), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }

    /// <summary>
    /// Les lignes sont ajoutées au fragment <see cref="LinesFileName"/> sans effacer les
    /// siennes. Le bloc <code>files</code> vient d'abord, trié, puis les lignes
    /// <code>data_file</code> existantes et enfin les nouvelles.
    /// </summary>
    public static void AddLines(string projectFolder, IEnumerable<string> lines)
    {
        string path = Path.Combine(projectFolder, FolderName, LinesFileName);
        List<string> all = File.Exists(path) ? [.. File.ReadAllLines(path)] : [];
        // Only lines starting exactly with "data_file" or with four spaces and a quote survive a
        // rewrite. Any other hand-written line in the fragment is dropped.
        HashSet<string> dataLines = all.Where(l => l.StartsWith("data_file", StringComparison.Ordinal)).ToHashSet(StringComparer.Ordinal);
        // Entries of the files block are deduplicated case-insensitively and re-sorted on every
        // write.
        SortedSet<string> fileLines = new(all.Where(l => l.StartsWith("    '", StringComparison.Ordinal)), StringComparer.OrdinalIgnoreCase);

        foreach (string line in lines)
        {
            if (line.StartsWith("data_file", StringComparison.Ordinal)) dataLines.Add(line);
            else if (line.StartsWith("    '", StringComparison.Ordinal)) fileLines.Add(line);
        }

        List<string> merged = [];
        if (fileLines.Count > 0)
        {
            merged.Add("files {");
            merged.AddRange(fileLines);
            merged.Add("}");
        }

        // Existing data_file lines keep their order and duplicates. Only new ones are appended,
        // once each, in the order given.
        merged.AddRange(all.Where(l => l.StartsWith("data_file", StringComparison.Ordinal)));
        merged.AddRange(dataLines.Where(l => !all.Contains(l)));

        // The resource folder may not exist yet on the first write.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllLines(path, merged);
    }

    /// <summary>Les lignes du fragment géré à la main. Vide s'il n'existe pas.</summary>
    public static List<string> ReadLines(string projectFolder)
    {
        string path = Path.Combine(projectFolder, FolderName, LinesFileName);
        return File.Exists(path) ? [.. File.ReadAllLines(path)] : [];
    }

    /// <summary>Les fichiers du dossier <see cref="FolderName"/>, chemins relatifs triés, hormis le fragment géré à la main.</summary>
    public static List<string> ReadFiles(string projectFolder)
    {
        string folder = Path.Combine(projectFolder, FolderName);
        if (!Directory.Exists(folder)) return [];

        // Paths are relative to the resource folder with forward slashes, matching the form that
        // Select and Matches expect.
        return Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories)
            .Select(f => Path.GetRelativePath(folder, f).Replace('\\', '/'))
            .Where(f => !f.Equals(LinesFileName, StringComparison.OrdinalIgnoreCase))
            .Order(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    [GeneratedRegex(@"--\[(=*)\[.*?\]\1\]", RegexOptions.Singleline)]
    private static partial Regex LongComment();

    [GeneratedRegex(@"--[^\n]*")]
    private static partial Regex LineComment();

    /// <summary>
    /// Captures a directive name, then one or more quoted strings or brace blocks, optionally after
    /// "(" and separated by commas. Both call forms, name 'x' and name({ 'a', 'b' }), land in group
    /// 2.
    /// </summary>
    [GeneratedRegex(@"\b([A-Za-z_]+)\s*\(?((?:\s*,?\s*(?:'[^'\n]*'|""[^""\n]*""|\{[^}]*\}))+)")]
    private static partial Regex Statement();

    /// <summary>
    /// The back-reference closes on the same quote kind that opened, so 'a"b' stays a single
    /// argument.
    /// </summary>
    [GeneratedRegex(@"(['""])(.*?)\1")]
    private static partial Regex Quoted();
}
