using System.IO.Compression;
using NodeRunner.Data.FileSystem;
using NodeRunner.Editor.Localization;

namespace NodeRunner.Editor;

/// <summary>
/// Importe des fichiers de carte (xml ou terminé par ".xml") depuis un dossier ou un
/// mod OpenIV (.oiv, .zip) en créant un projet.
/// </summary>
public static class MappingImport
{
    /// <summary>
    /// Extensions de carte (.ymap...), reconnues en clair ou ".xml" en plus.
    /// </summary>
    public static readonly string[] StreamedExtensions =
    [
        ".ymap", ".ytyp", ".ybn", ".ydr", ".ydd", ".yft",
        ".ytd", ".ynd", ".ynv", ".ymf", ".ycd", ".ymt"
    ];

    public static readonly string[] ArchiveExtensions = [".oiv", ".zip"];

    public static bool IsStreamed(string name)
        => StreamedExtensions.Contains(Path.GetExtension(name), StringComparer.OrdinalIgnoreCase);

    /// <summary>XML (balisé ou terminé par ".xml") d'un fichier de carte : Name.ymap.xml</summary>
    public static bool IsXmlExport(string name)
        => name.EndsWith(".xml", StringComparison.OrdinalIgnoreCase) && IsStreamed(name[..^4]);

    public static bool IsImported(string name) => IsStreamed(name) || IsXmlExport(name);

    /// <summary>Nom que prendrait le fichier après import : XML balisé ".ymap.xml" → ".ymap".</summary>
    private static string TargetName(string name) => IsXmlExport(name) ? name[..^4] : name;

    public static bool IsArchive(string path)
        => ArchiveExtensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);

    /// <summary>Quelque chose d'importable : un dossier, une archive, ou le fichier lui-même.</summary>
    public static bool CanImport(string path)
        => Directory.Exists(path)
           || File.Exists(path) && (IsArchive(path) || IsImported(Path.GetFileName(path)));

    /// <summary>
    /// Fichiers de carte d'un dossier et de ses sous-dossiers, dédupliqués par nom : le premier
    /// chemin dans l'ordre alphabétique l'emporte.
    /// <paramref name="withXmlExports"/> : aussi les exports XML.
    /// </summary>
    public static (List<string> Files, List<string> Duplicates) FindFiles(
        string folder, bool withXmlExports = false)
    {
        List<string> files = [];
        List<string> duplicates = [];
        HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);

        foreach (var file in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories)
                                      .Order(StringComparer.OrdinalIgnoreCase))
        {
            if (!IsStreamed(file) && !(withXmlExports && IsXmlExport(file))) continue;

            // Deduplication is by the imported name, so "A.ymap" and "A.ymap.xml" collide; because
            // paths are sorted first, the alphabetically earlier full path wins, for example
            // "a/A.ymap" over "b/A.ymap.xml".
            if (seen.Add(TargetName(Path.GetFileName(file))))
                files.Add(file);
            else
                duplicates.Add(Path.GetRelativePath(folder, file));
        }

        return (files, duplicates);
    }

    /// <summary>
    /// Fichiers à aller rechercher quand ils changent : eux-mêmes si ce sont des cartes,
    /// sinon les exports XML de leur dossier et du dossier au-dessus, sans sortir du dossier surveillé.
    /// </summary>
    public static List<string> WatchedSources(IEnumerable<string> changed, string folder)
    {
        // Trailing separators are removed so the folder equals its own full path and the prefix
        // test in below adds exactly one separator; "C:\dlc\" and "C:\dlc" compare the same.
        var folderPath = Path.GetFullPath(folder).TrimEnd('\\', '/');
        List<string> sources = [];
        HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);

        bool again(string path) => seen.Add(path);
        bool below(string path) => path.StartsWith(folderPath + Path.DirectorySeparatorChar,
                                                   StringComparison.OrdinalIgnoreCase);

        // Inputs are normalized the same way as folderPath so that equality and prefix tests work
        // whatever the caller passed.
        foreach (var path in changed.Select(p => Path.GetFullPath(p).TrimEnd('\\', '/')))
        {
            // Le DLC lui-même a changé : allez savoir ce qu'il contient.
            if (string.Equals(path, folderPath, StringComparison.OrdinalIgnoreCase))
                return Directory.Exists(folderPath) ? [folderPath] : [];

            // Hors du DLC, ou pas un fichier : rien à reprendre.
            if (!below(path) || !File.Exists(path)) continue;

            if (IsImported(Path.GetFileName(path)))
            {
                if (again(path)) sources.Add(path);
                continue;
            }

            // Fichier quelconque : on regarde dans son dossier (et peut-être le dossier du mod).
            var dir = Path.GetDirectoryName(path);
            // At most two levels are scanned, the file's own folder and its parent, and only while
            // still inside or equal to the watched folder, so a change never pulls in XML from
            // above it.
            for (var depth = 0; depth < 2 && dir is not null
                    && (below(dir) || string.Equals(dir, folderPath, StringComparison.OrdinalIgnoreCase));
                 dir = Path.GetDirectoryName(dir), depth++)
            {
                // XML de cartes du mod ?
                foreach (var xml in Directory.EnumerateFiles(dir, "*.xml")
                                             .Order(StringComparer.OrdinalIgnoreCase))
                    if (IsXmlExport(Path.GetFileName(xml)) && again(xml))
                        sources.Add(xml);

                // Arrivé au DLC : on ne va pas plus haut.
                if (string.Equals(dir, folderPath, StringComparison.OrdinalIgnoreCase)) break;
            }
        }

        return sources;
    }

    /// <summary>
    /// Premier dossier sous le nom du projet qui soit encore libre,
    /// dans l'esprit de NomDuMod 2, NomDuMod 3...
    /// </summary>
    public static string FreeFolder(string projectsFolder, string name)
    {
        var baseName = MapProject.ToFolderName(name);
        var folder = Path.Combine(projectsFolder, baseName);

        // Counting starts at 2 because the bare name is the first choice; a file with the same
        // name also blocks a candidate, so "Mod", "Mod 2", "Mod 3" are tried in that order.
        for (var number = 2; Directory.Exists(folder) || File.Exists(folder); number++)
            folder = Path.Combine(projectsFolder, $"{baseName} {number}");

        return folder;
    }

    /// <summary>
    /// <paramref name="xmlConverters"/> : exports reconnaissables (.ymap, .ytyp...) à
    /// convertir à la volée, par extension en minuscules. Une extension absente de la table
    /// est signalée comme ignorée — c'est ainsi que l'utilisateur voit où en est la prise
    /// en charge.
    /// </summary>
    public static ImportResult Import(
        string source,
        string projectsFolder,
        MapVersion mapVersion,
        string lastDlcPack,
        IReadOnlyDictionary<string, Func<XmlExport, byte[]>>? xmlConverters = null)
        => Import([source], projectsFolder, mapVersion, lastDlcPack, xmlConverters);

    /// <summary>
    /// Importe dans un nouveau projet des fichiers de carte ou leurs exports XML, contenus
    /// dans un dossier, un mod ou une archive. Plusieurs sources à la fois sont possibles.
    /// </summary>
    public static ImportResult Import(
        IReadOnlyList<string> sources,
        string projectsFolder,
        MapVersion mapVersion,
        string lastDlcPack,
        IReadOnlyDictionary<string, Func<XmlExport, byte[]>>? xmlConverters = null)
    {
        // The plan owns every archive opened during collection, and the using disposes them only
        // after Copy has read all entries through their Open delegates.
        using var plan = Collect(sources, out var givenName);
        // A name from an assembly.xml wins over the folder or file name found during collection.
        var name = plan.Name ?? givenName;

        var folder = FreeFolder(projectsFolder, name);

        // Plus le dossier porte le nom du projet.
        if (!string.Equals(Path.GetFileName(folder), MapProject.ToFolderName(name), StringComparison.Ordinal))
            name = Path.GetFileName(folder);

        var project = MapProject.Create(folder, name, mapVersion, lastDlcPack);

        // The project folder was just created, so on any failure it is deleted entirely; already
        // copied files go with it, which is why the converter catch below lets only memory, read
        // and access errors escape.
        try
        {
            return Copy(plan, project, xmlConverters);
        }
        catch
        {
            // La fiche n'aurait plus rien derrière elle.
            try { Directory.Delete(project.Folder, recursive: true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            throw;
        }
    }

    /// <summary>
    /// Ajoute à un projet déjà ouvert des cartes venues d'un dossier, d'un mod ou d'une
    /// archive.
    /// </summary>
    public static ImportResult AddToProject(
        IReadOnlyList<string> sources,
        MapProject project,
        IReadOnlyDictionary<string, Func<XmlExport, byte[]>>? xmlConverters = null)
    {
        using var plan = Collect(sources, out _);
        // An existing project may not have its stream folder yet; Copy writes into it without
        // creating it.
        Directory.CreateDirectory(project.StreamFolder);
        return Copy(plan, project, xmlConverters);
    }

    /// <summary>Collecte de plusieurs sources ; le nom du dossier sert de repli en tête.</summary>
    private static Plan Collect(IReadOnlyList<string> sources, out string name)
    {
        var plan = new Plan();
        name = "";

        try
        {
            foreach (var raw in sources)
            {
                // Trailing separators are trimmed before GetFileName, otherwise a folder given as
                // "Mod\" would give an empty name.
                var source = Path.GetFullPath(raw.TrimEnd('\\', '/'));

                string explicitName;
                if (File.Exists(source) && IsArchive(source))
                {
                    AddArchive(plan, source);
                    explicitName = Path.GetFileNameWithoutExtension(source);
                }
                else if (File.Exists(source))
                {
                    var fileName = Path.GetFileName(source);
                    if (!IsImported(fileName))
                        throw new InvalidDataException(
                            Loc.L($"{fileName} n'est ni un fichier de carte ni un export XML."));

                    var directory = Path.GetDirectoryName(source)!;
                    // Siblings are read from the file's own folder, so a converter can reach files
                    // next to the export.
                    plan.Add(fileName, fileName, () => File.OpenRead(source), Sibling(directory));
                    explicitName = Path.GetFileName(directory);
                }
                else if (Directory.Exists(source))
                {
                    explicitName = Path.GetFileName(source);

                    // Dossier stream directement sélectionné : le mod est le dossier au-dessus.
                    if (string.Equals(explicitName, "stream", StringComparison.OrdinalIgnoreCase))
                    {
                        var parent = Path.GetDirectoryName(source);
                        if (parent is not null) explicitName = Path.GetFileName(parent);
                    }

                    if (OivPackage.IsPackageFolder(source))
                        AddPackageFolder(plan, source);
                    else
                        AddFolder(plan, source);
                }
                else
                    throw new InvalidDataException(
                        Loc.L("Choisis un dossier, un mod OpenIV (.oiv) ou une archive .zip."));

                // Only the first source supplies the fallback name; later sources never replace
                // it.
                if (name.Length == 0) name = explicitName;
            }

            // Throwing here also goes through the catch below, so archives opened for an empty
            // plan are closed.
            if (plan.Files.Count == 0)
                throw new InvalidDataException(
                    Loc.L("Aucun fichier de carte (.ymap, .ybn, .ytyp, .ydr..., ou leur export XML) ni mod OpenIV (.oiv) à importer ici."));

            return plan;
        }
        catch
        {
            plan.Dispose();
            throw;
        }
    }

    /// <summary>Recopie le plan dans le projet (plus rien ne refuse de s'ouvrir plus tard).</summary>
    private static ImportResult Copy(
        Plan plan,
        MapProject project,
        IReadOnlyDictionary<string, Func<XmlExport, byte[]>>? xmlConverters)
    {
        List<string> protectedFiles = [];
        int converted = 0, copied = 0, replaced = 0;

        foreach (var (targetName, sourceName, open, readSibling) in plan.Files)
        {
            var destination = Path.Combine(project.StreamFolder, targetName);

            // Écrire au côté puis déplacer : une copie interrompue laisse la version
            // déjà en place intacte au lieu d'un fichier tronqué.
            var staging = destination + ".tmp";
            // Checked before the move, so Replaced counts only files that already existed in the
            // project, not duplicates within this import.
            var existed = File.Exists(destination);

            try
            {
                if (IsXmlExport(sourceName))
                {
                    // Le convertisseur se choisit par l'extension du nom final.
                    var converter = xmlConverters?.GetValueOrDefault(Path.GetExtension(targetName).ToLowerInvariant());

                    if (converter is null)
                    {
                        plan.Ignored.Add(Loc.L($"{sourceName} (XML pas encore pris en charge)"));
                        continue;
                    }

                    byte[] binary;
                    try
                    {
                        // Seules les erreurs de mémoire, de lecture ou d'accès remontent :
                        // le repli effacerait les fichiers déjà recopiés, pas seulement celui-ci.
                        string xml;
                        using (var reader = new StreamReader(open()))
                            xml = reader.ReadToEnd();
                        binary = converter(new XmlExport(sourceName, xml, readSibling));
                    }
                    catch (Exception ex) when (ex is not OutOfMemoryException
                                                 and not IOException and not UnauthorizedAccessException)
                    {
                        // Un export que l'outil croit reconnaître mais qu'il n'arrive pas à
                        // lire ne doit pas écarter les autres.
                        plan.Ignored.Add(Loc.L($"{sourceName} (conversion impossible : {ex.Message})"));
                        continue;
                    }

                    // Converted output also goes through staging and the move below, like a plain
                    // copy.
                    File.WriteAllBytes(staging, binary);
                    converted++;
                }
                else
                {
                    using (var input = open())
                    using (var output = new FileStream(staging, FileMode.Create, FileAccess.Write))
                        input.CopyTo(output);
                }

                File.Move(staging, destination, overwrite: true);
            }
            catch
            {
                // A leftover ".tmp" from a failed write is removed before the error goes on; a
                // failure to delete it is ignored so the first error is the one reported.
                try { File.Delete(staging); } catch (IOException) { } catch (UnauthorizedAccessException) { }
                throw;
            }

            copied++;
            // Protection is tested on the destination name, so an XML export that turns into a
            // protected binary is reported too.
            if (existed) replaced++;

            // Classement par le nom final : un export XML balisé peut désigner un fichier protégé.
            if (ProtectedFile.IsProtected(destination))
                protectedFiles.Add(targetName);
        }

        var resourceFiles = CopyExtras(plan, project);

        return new ImportResult(
            project, copied, plan.Duplicates, plan.Ignored, plan.Author)
        {
            Protected = protectedFiles,
            Converted = converted,
            Replaced = replaced,
            ResourceFiles = resourceFiles
        };
    }

    /// <summary>
    /// Recopie les fichiers de ressource sous resource/ et ajoute leurs lignes au projet.
    /// </summary>
    private static int CopyExtras(Plan plan, MapProject project)
    {
        // With no useful manifest lines, extras are not copied either, since AddResource only adds
        // extras when lines exist.
        if (plan.ExtraLines.Count == 0)
            return 0;

        var resourceFolder = Path.Combine(project.Folder, "resource");

        foreach (var (path, open) in plan.Extras)
        {
            var destination = Path.Combine(resourceFolder, path);
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);

            var staging = destination + ".tmp";
            using (var input = open())
            using (var output = new FileStream(staging, FileMode.Create, FileAccess.Write))
                input.CopyTo(output);

            // Overwrite lets a re-import replace an existing resource file in one step.
            File.Move(staging, destination, overwrite: true);
        }

        ResourceExtras.AddLines(project.Folder, plan.ExtraLines);

        // The count is of extras copied, which can be smaller than the extras the manifest listed,
        // because unsafe paths were dropped earlier.
        return plan.Extras.Count;
    }

    private sealed class Plan : IDisposable
    {
        private readonly HashSet<string> _names = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>Fichiers à recopier : nom du projet, nom d'origine, lecture, voisins.</summary>
        public readonly List<(string Target, string Source, Func<Stream> Open, Func<string, byte[]?> ReadSibling)> Files = [];
        public readonly List<string> Duplicates = [];
        public readonly List<string> Ignored = [];
        public readonly List<IDisposable> Archives = [];

        /// <summary>Fichiers de ressource (types, textes) à recopier dans le projet.</summary>
        public readonly List<(string Path, Func<Stream> Open)> Extras = [];

        /// <summary>Lignes de type/texte à fusionner à côté, une fois les fichiers recopiés.</summary>
        public readonly List<string> ExtraLines = [];

        public string? Name;
        public string? Author;

        public void Add(string name, string shown, Func<Stream> open, Func<string, byte[]?>? readSibling = null)
        {
            // Same rule as FindFiles: "A.ymap.xml" and "A.ymap" map to one target, and whichever
            // source is added first is kept across all sources and archives.
            if (_names.Add(TargetName(name)))
                Files.Add((TargetName(name), name, open, readSibling ?? (_ => null)));
            else
                Duplicates.Add(shown);
        }

        public void Dispose()
        {
            // The plan keeps the archives open until disposal because Files and Extras hold
            // delegates that read from them.
            foreach (var archive in Archives) archive.Dispose();
        }
    }

    /// <summary>Retient les fichiers et les lignes utiles d'un manifeste de ressource.</summary>
    private static void AddResource(
        Plan plan,
        string manifestText,
        IReadOnlyCollection<string> files,
        Func<string, Func<Stream>> open)
    {
        var manifest = ResourceExtras.Parse(manifestText);
        var (extras, lines, usefulless) = ResourceExtras.Select(manifest, files);

        // Son affichage dit d'où vient la ligne perdue.
        plan.Ignored.AddRange(usefulless);

        if (lines.Count == 0)
            return;

        // Paths that are rooted or contain ".." are skipped so nothing is read or written outside
        // the source or resource folder.
        foreach (var path in extras.Where(IsSafeRelative))
            plan.Extras.Add((path, open(path)));

        plan.ExtraLines.AddRange(lines);
    }

    /// <summary>Le manifeste DLCPack posé à côté (ou retrouvé dans un stream rangé à part).</summary>
    private static void AddResourceFolder(Plan plan, string folder)
    {
        // Dossier sélectionné : le stream, ou le dossier contenant le rangement ?
        var root = folder;
        // If no manifest sits in the selected folder and that folder is "stream", the manifest is
        // looked for one level up, and file paths are then taken relative to that parent.
        if (!ManifestIn(root, out var manifest)
            && string.Equals(Path.GetFileName(folder), "stream", StringComparison.OrdinalIgnoreCase))
        {
            var parent = Path.GetDirectoryName(folder);
            if (parent is not null)
            {
                root = parent;
                ManifestIn(root, out manifest);
            }
        }

        if (manifest is null) return;

        // Paths are made relative and use '/' so they compare with the manifest's entries the same
        // way as archive keys.
        List<string> files =
            [.. Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories)
                         .Select(f => Path.GetRelativePath(root, f).Replace('\\', '/'))];

        AddResource(plan, File.ReadAllText(manifest), files,
            relative => () => File.OpenRead(Path.Combine(root, relative)));
    }

    private static bool ManifestIn(string folder, out string? manifest)
    {
        manifest = Directory.EnumerateFiles(folder)
                            .FirstOrDefault(f => ResourceExtras.IsManifest(Path.GetFileName(f)));
        return manifest is not null;
    }

    /// <summary>Lit un fichier à côté d'un autre.</summary>
    private static Func<string, byte[]?> Sibling(string directory) =>
        relative =>
        {
            if (!IsSafeRelative(relative)) return null;
            var path = Path.Combine(directory, relative);
            return File.Exists(path) ? File.ReadAllBytes(path) : null;
        };

    private static void AddFolder(Plan plan, string folder)
    {
        var (files, duplicates) = FindFiles(folder, withXmlExports: true);

        foreach (var file in files)
            plan.Add(Path.GetFileName(file), Path.GetRelativePath(folder, file),
                     () => File.OpenRead(file), Sibling(Path.GetDirectoryName(file)!));

        plan.Duplicates.AddRange(duplicates);

        // Un manifeste de ressource éventuel à côté des cartes.
        if (files.Count > 0)
            AddResourceFolder(plan, folder);

        if (files.Count == 0)
        {
            // Aucune carte en clair : on cherche dans les archives du dossier.
            foreach (var archive in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories)
                                             .Where(IsArchive)
                                             .Order(StringComparer.OrdinalIgnoreCase))
                AddArchive(plan, archive);
        }
    }

    /// <summary>
    /// Mod OpenIV dépaqueté : assembly.xml liste les fichiers, rangés sous content/.
    /// </summary>
    private static void AddPackageFolder(Plan plan, string folder)
    {
        var package = ReadPackage(plan, File.ReadAllText(Path.Combine(folder, "assembly.xml")));
        // The trailing separator keeps "content2" from passing the prefix test for "content".
        var content = Path.GetFullPath(Path.Combine(folder, "content")) + Path.DirectorySeparatorChar;

        foreach (var entry in package.Entries)
        {
            var file = Path.GetFullPath(Path.Combine(content, entry.Source));
            if (!file.StartsWith(content, StringComparison.OrdinalIgnoreCase))
                plan.Ignored.Add(Loc.L($"{entry.Name} (chemin refusé : {entry.Source})"));
            else if (File.Exists(file))
                plan.Add(entry.Name, entry.Source, () => File.OpenRead(file));
            else
                plan.Ignored.Add(Loc.L($"{entry.Name} (absent du paquet)"));
        }
    }

    private static void AddArchive(Plan plan, string path)
    {
        ZipArchive archive;
        try
        {
            archive = ZipFile.OpenRead(path);
        }
        catch (InvalidDataException ex)
        {
            // Rethrown with the archive's file name so the user sees which archive failed, with
            // the original error kept as the inner exception.
            throw new InvalidDataException(
                Loc.L($"{Path.GetFileName(path)} n'est pas une archive lisible : {ex.Message}"), ex);
        }

        plan.Archives.Add(archive);

        // Insensible à la casse : un .zip peut venir de Windows ou de Unix.
        var entries = new Dictionary<string, ZipArchiveEntry>(StringComparer.OrdinalIgnoreCase);
        // Keys are normalized and compared without case; when two entries collapse to the same
        // key, TryAdd keeps the first one listed in the archive and silently drops the rest.
        foreach (var e in archive.Entries) entries.TryAdd(OivPackage.NormalizePath(e.FullName), e);

        var shown = Path.GetFileName(path);

        // Mod OpenIV empaqueté : assembly.xml décrit tout, y compris les dossiers non standard.
        if (entries.TryGetValue("assembly.xml", out var assembly))
        {
            string xml;
            using (var reader = new StreamReader(assembly.Open()))
                xml = reader.ReadToEnd();

            var package = ReadPackage(plan, xml);

            foreach (var entry in package.Entries)
            {
                // Package sources are relative to content/ and are looked up with the same
                // normalization as the entry keys.
                if (entries.TryGetValue(OivPackage.NormalizePath("content/" + entry.Source), out var content))
                    plan.Add(entry.Name, $"{shown} : {entry.Source}", () => content.Open());
                else
                    plan.Ignored.Add(Loc.L($"{entry.Name} (absent du paquet)"));
            }

            // A packed mod is described completely by assembly.xml, so loose map files and any
            // resource manifest in the archive are not read.
            return;
        }

        // Sinon : le manifeste de ressource le moins profond, où qu'il soit.
        var manifest = entries.Keys
                              .Where(k => ResourceExtras.IsManifest(Path.GetFileName(k)))
                              .OrderBy(k => k.Count(c => c == '/'))
                              .FirstOrDefault();

        if (manifest is not null)
        {
            string xml;
            using (var reader = new StreamReader(entries[manifest].Open()))
                xml = reader.ReadToEnd();

            // The root is the manifest's folder with its trailing '/', or empty at the archive
            // root, so "dlc/content.xml" gives "dlc/".
            var root = manifest[..^Path.GetFileName(manifest).Length];

            List<string> files = [.. entries.Keys
                                            .Where(k => k.StartsWith(root, StringComparison.OrdinalIgnoreCase)
                                                        && !k.EndsWith('/'))
                                            .Select(k => k[root.Length..])];

            // The lambda returns the entry's Open method rather than opening it now, so each extra
            // is read only when CopyExtras copies it, while the archive is still held open by the
            // plan.
            AddResource(plan, xml, files, relative => entries[OivPackage.NormalizePath(root + relative)].Open);
        }

        foreach (var entry in archive.Entries
                                     .Where(e => e.Name.Length > 0 && IsImported(e.Name))
                                     .OrderBy(e => e.FullName, StringComparer.OrdinalIgnoreCase))
        {
            var entryPath = OivPackage.NormalizePath(entry.FullName);
            var directory = entryPath[..^entry.Name.Length];

            // Siblings are resolved against the entry's own folder inside the archive and read
            // into memory whole.
            plan.Add(entry.Name, $"{shown} : {entry.FullName}", entry.Open, relative =>
            {
                if (!IsSafeRelative(relative)
                    || !entries.TryGetValue(OivPackage.NormalizePath(directory + relative), out var sibling))
                    return null;

                using var input = sibling.Open();
                using var data = new MemoryStream();
                input.CopyTo(data);
                return data.ToArray();
            });
        }
    }

    /// <summary>
    /// Le chemin ne sort pas du dossier ou de l'archive lus.
    /// </summary>
    private static bool IsSafeRelative(string path)
        => path.Length > 0
           && !Path.IsPathRooted(path)
           && !path.Split('/', '\\').Contains("..");

    private static OivPackage ReadPackage(Plan plan, string xml)
    {
        var package = OivPackage.Parse(xml, IsStreamed);
        // With several packages, the first name and the first author found are the ones kept.
        plan.Name ??= package.Name;
        plan.Author ??= package.Author;
        plan.Ignored.AddRange(package.Ignored);
        return package;
    }
}
