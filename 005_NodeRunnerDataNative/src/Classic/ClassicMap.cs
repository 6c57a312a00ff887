using NodeRunner.Data.Installation;

namespace NodeRunner.Data.Native.Classic;

/// <summary>
/// One placement file (text or binary). Instances keep their LOD indices as written on disk;
/// <see cref="ClassicMapFile.LodOf"/> resolves them against <see cref="LodFile"/>.
/// </summary>
public sealed class ClassicMapFile
{
    public ClassicMapFile(
        string path,
        ClassicInstance[] instances)
    {
        Path = path;
        Instances = instances;
    }

    public string Path { get; }

    public ClassicInstance[] Instances { get; }

    public ClassicMapFile? LodFile { get; internal set; }

    public ClassicInstance? LodOf(
        in ClassicInstance instance)
    {
        ClassicMapFile? lods = LodFile;
        // A negative index, one past the end, or no LOD file all give null rather than throwing.
        return lods is null || instance.Lod < 0 || instance.Lod >= lods.Instances.Length
            ? null
            : lods.Instances[instance.Lod];
    }
}

/// <summary>
/// The whole map of one classic installation: object definitions, collisions, placement files
/// and the image archives holding their models, all resolved from its load lists.
/// </summary>
public sealed class ClassicMap
{
    public const string DefaultList = @"data\default.dat";

    public ClassicGame Game { get; private init; }

    public ClassicDefinitions Definitions { get; } = new();

    public List<ClassicMapFile> Files { get; } = [];

    public List<string> CollisionFiles { get; } = [];

    /// <summary>Image archives named by IMG and CDIMAGE lines, in load order.</summary>
    public List<string> Archives { get; } = [];

    public List<string> Errors { get; } = [];

    /// <summary>
    /// Counts streamed parts as well as main files, since both are in Files.
    /// </summary>
    public int InstanceCount => Files.Sum(f => f.Instances.Length);

    /// <summary>
    /// Loads <c>data/default.dat</c> then the game's own load list, and reads every definition
    /// and placement file they name.
    /// </summary>
    public static ClassicMap Load(
        ClassicFileSystem files)
    {
        ClassicMap map = new() { Game = files.Game };
        List<(string Kind, string Path)> referenced = [];

        // The default list is read first, so its entries load before the game's own.
        foreach (string name in new[] { DefaultList, ClassicInstallLocator.MapList(files.Game) })
        {
            byte[]? text = files.ReadFile(name);

            if (text is null)
                map.Errors.Add(name + " introuvable");

            else
                referenced.AddRange(ReadLoadList(System.Text.Encoding.ASCII.GetString(text)));
        }

        //	Streamed placement files inside image archives, grouped by the placement file they extend.
        ILookup<string, string> streamOwners
            = files
            .EnumerateFiles(".ipl")
            .Where(p => p.Contains(".img" + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            .ToLookup(StreamOwner, StringComparer.OrdinalIgnoreCase);

        // Entries are handled in load-list order; unknown kinds are ignored, and a file named
        // twice is read twice.
        foreach ((string kind, string path) in referenced)
        {
            switch (kind)
            {
                case "IDE":

                    map.ReadDefinitions(files, path);
                    break;

                case "IPL":

                    map.ReadPlacements(files, path, streamOwners);
                    break;

                case "COLFILE":

                    map.CollisionFiles.Add(path);
                    break;

                case "IMG":
                case "CDIMAGE":

                    map.Archives.Add(path);
                    break;
            }
        }
        return map;
    }

    /// <summary>
    /// The IDE, IPL, COLFILE, IMG and CDIMAGE lines of a load list, in order; a COLFILE line
    /// names its file in its last token.
    /// </summary>
    public static IEnumerable<(string Kind, string Path)> ReadLoadList(
        string text)
    {
        foreach (string line in text.Split('\n'))
        {
            string code = line.Trim();
            int hash = code.IndexOf('#');

            // Text from '#' onward is a comment; a line that is only a comment leaves no tokens
            // and is skipped.
            if (hash >= 0)
                code = code[..hash].Trim();

            string[] tokens = code.Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries);

            // A keyword with no path token is ignored; keywords match in any case and are returned
            // upper-cased.
            if (tokens.Length >= 2 && tokens[0].ToUpperInvariant() is "IDE" or "IPL" or "COLFILE" or "IMG" or "CDIMAGE")
            {
                // Paths are normalised to lower case with backslashes and no leading or trailing
                // separator, so "DATA/Maps/x.ide" becomes "data\maps\x.ide".
                string path = (tokens[0].Equals("COLFILE", StringComparison.OrdinalIgnoreCase) ? tokens[^1] : tokens[1]).Replace('/', '\\').Trim('\\').ToLowerInvariant();

                // Empty paths and any containing ".." or a drive colon are dropped, keeping every
                // path under the installation root.
                if (path.Length > 0 && !path.Contains("..") && !path.Contains(':'))
                    yield return (tokens[0].ToUpperInvariant(), path);
            }
        }
    }

    /// <summary>
    /// The placement file a streamed one extends: the part of its name before <c>_stream</c>.
    /// </summary>
    private static string StreamOwner(
        string path)
    {
        string stem
            = System.IO.Path.GetFileNameWithoutExtension(path);
        int marker
            = stem.LastIndexOf("_stream", StringComparison.OrdinalIgnoreCase);

        // A marker at position 0 gives an empty owner, so such a part matches no placement file
        // name.
        return marker > 0 ? stem[..marker] : "";
    }

    private void ReadDefinitions(
        ClassicFileSystem files,
        string path)
    {
        byte[]? text
            = files.ReadFile(path);

        if (text is null)
        {
            Errors.Add(path + " : introuvable");
            return;
        }
        int bad
            = Definitions.Read(System.Text.Encoding.ASCII.GetString(text));

        if (bad > 0)
            Errors.Add($"{path} : {bad} ligne(s) illisible(s)");
    }

    private void ReadPlacements(
        ClassicFileSystem files,
        string path,
        ILookup<string,string> streamed)
    {
        ClassicMapFile? main
            = ReadFile(files, path);

        // A main placement file resolves LOD indices against its own instances.
        if (main is not null)
            main.LodFile = main;

        // Only GtaVc links streamed parts; for other games they are never read.
        if (Game != ClassicGame.ViceCity)
            return;

        //	Streamed parts take their LOD links from the main file.
        foreach (string archive in streamed[System.IO.Path.GetFileNameWithoutExtension(path)].Order(StringComparer.OrdinalIgnoreCase))
        {
            ClassicMapFile? file = ReadFile(files, archive);

            if (file is not null)
                file.LodFile = main;
        }
    }

    private ClassicMapFile? ReadFile(
        ClassicFileSystem files, string path)
    {
        byte[]? data = files.ReadFile(path);

        if (data is null)
        {
            Errors.Add(path + " : introuvable");
            return null;
        }
        try
        {
            ClassicInstance[] instances;

            // Binary placements report no bad lines; only text reading counts them.
            if (ClassicPlacements.IsBinary(data))
                instances = ClassicPlacements.ReadBinary(data);

            else
            {
                instances = ClassicPlacements.ReadText(System.Text.Encoding.ASCII.GetString(data), Game, out int bad);

                if (bad > 0)
                    Errors.Add($"{path} : {bad} ligne(s) illisible(s)");
            }
            ClassicMapFile file
                = new(path, instances);

            Files.Add(file);
            return file;
        }
        catch (InvalidDataException error)
        {
            Errors.Add(path + " : " + error.Message);
            return null;
        }
    }
}
