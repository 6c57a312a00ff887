namespace NodeRunner.Editor;

using System.Xml;
using System.Xml.Linq;
using NodeRunner.Editor.Localization;

/// <summary>Lecture du format d'échange des mods OpenIV, un dossier par mod avec son assembly.xml : le paquet ne sert qu'à montrer ce qu'il ajoute dans le dossier mods courant.</summary>
public sealed class OivPackage
{
    public const string AssemblyFileName = "assembly.xml";
    public const string ContentFolderName = "content";

    public string? Name { get; private init; }
    public string? Author { get; private init; }
    public string? Version { get; private init; }
    public List<Entry> Entries { get; } = [];
    /// <summary>Pourquoi certaines entrées ne sont pas installées : elles écraseraient un fichier du jeu intégré à un RPF ou enverraient le chemin hors du jeu.</summary>
    public List<string> Ignored { get; } = [];

    public static bool IsPackageFolder(string folder)
    {
        return File.Exists(Path.Combine(folder, AssemblyFileName));
    }

    public static OivPackage Parse(string xml, Func<string, bool> isStreamed)
    {
        XDocument document;
        try
        {
            document = XDocument.Parse(xml);
        }
        catch (XmlException e)
        {
            throw new InvalidDataException(Loc.L($"{AssemblyFileName} illisible : {e.Message}"), e);
        }
        // XDocument.Parse rejects a document with no root, so this throw is a guard for the
        // nullable type.
        XElement root = document.Root ?? throw new InvalidDataException(Loc.L($"{AssemblyFileName} est vide."));
        XElement? metadata = root.Element("metadata");
        XElement? version = metadata?.Element("version");
        var package = new OivPackage
        {
            Name = Text(metadata?.Element("name")),
            Author = Text(metadata?.Element("author")?.Element("displayName")),
            Version = version is null ? null : string.Join(".", new[] { Text(version.Element("major")), Text(version.Element("minor")) }.OfType<string>()),
        };
        XElement? content = root.Element(ContentFolderName);
        if (content is not null)
        {
            package.Read(content, isStreamed);
        }
        return package;
    }

    private void Read(XElement container, Func<string, bool> isStreamed)
    {
        foreach (XElement element in container.Elements())
        {
            string kind = element.Name.LocalName;
            if (kind == "archive")
            {
                // Archive elements only nest further entries, so they are walked recursively and
                // produce no entry of their own.
                Read(element, isStreamed);
                continue;
            }

            // The element text is the target path. Its last segment is taken after separators are
            // unified and a trailing one is removed, so "a/b/" gives "b".
            string fileName = Path.GetFileName(element.Value.Trim().Replace('\\', '/').TrimEnd('/'));
            // An add with no source or no file name falls through to the generic ignored line
            // below.
            if (kind == "add" && element.Attribute("source")?.Value is { Length: > 0 } source && fileName.Length > 0)
            {
                // The source is checked in backslash form so that IsInsideContent splits it the
                // same way it is stored.
                string relative = source.Replace('/', '\\').TrimStart('\\');
                if (!IsInsideContent(relative))
                {
                    Ignored.Add(Loc.L($"{fileName} (chemin refusé : {source})"));
                    continue;
                }
                // Only files the caller says are streamed are installed. Every other add is only
                // listed as ignored.
                if (isStreamed(fileName))
                {
                    Entries.Add(new(fileName, relative));
                    continue;
                }
                // Un .rpf hors dossier streamé est un pack DLC.
                Ignored.Add(fileName.EndsWith(".rpf", StringComparison.OrdinalIgnoreCase) ? Loc.L($"archive {fileName} (pack DLC)") : fileName);
                continue;
            }

            // Modifications d'une archive du jeu : le livré remplacerait le fichier de base.
            string file = element.Attribute("path")?.Value is { Length: > 0 } path ? Path.GetFileName(path.TrimEnd('\\', '/')) : fileName;
            Ignored.Add(kind switch
            {
                "xml" or "text" => Loc.L($"modification de {file}"),
                "delete" => Loc.L($"suppression de {fileName}"),
                _ => $"<{kind}> {file}",
            });
        }
    }

    /// <summary>Refuse un chemin vide, absolu, avec lecteur ou qui remonte par « .. ».</summary>
    public static bool IsInsideContent(string relative)
    {
        // Checking for a colon also rejects drive-relative forms such as "C:x", which IsPathRooted
        // alone lets through on Windows.
        return relative.Length > 0 && !Path.IsPathRooted(relative) && !relative.Contains(':') && !relative.Split('\\', '/').Any(part => part == "..");
    }

    private static string? Text(XElement? element)
    {
        string? value = element?.Value.Trim();
        return value is { Length: > 0 } ? value : null;
    }

    public static string NormalizePath(string path)
    {
        // This converts to forward slashes without a leading one, the reverse of the backslash
        // form used while reading.
        return path.Replace('\\', '/').TrimStart('/');
    }

    public sealed record Entry(string Name, string Source);
}
