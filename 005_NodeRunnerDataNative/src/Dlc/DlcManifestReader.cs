/*
 * Turns the raw bytes of DLC XML manifests into a pack list, a setup description or a content
 * description. Each public reader first calls Parse, which decodes UTF-8, drops a leading BOM
 * character and rethrows XML errors as InvalidDataException. It then walks the tree through Child,
 * Text and Items, which match element names case-insensitively and trim values. Missing elements
 * give empty collections, null text, zero or false rather than errors; only a missing deviceName
 * throws. Group and change-set names are upper-cased to serve as dictionary keys.
 */
using System.Text;
using System.Xml.Linq;
using NodeRunner.Data.Dlc;

namespace NodeRunner.Data.Native.Dlc;

/// <summary>Parsing XML des manifestes lus par <see cref="IDlcManifestReader"/>.</summary>
public sealed class DlcManifestReader : IDlcManifestReader
{
    /// <summary>
    /// Each child of Paths is reduced to its last segment, lower-cased: "dlc:/x\Dlc.rpf" becomes
    /// "dlc:/x/Dlc.rpf", which splits on '/' and ':' into ["dlc","","x","Dlc.rpf"] and yields
    /// "dlc.rpf". Empty names are dropped.
    /// </summary>
    public IReadOnlyList<string> ReadPackList(byte[] data) => Child(Parse(data), "Paths")?.Elements()
        .Select(item => PackName(item.Value))
        .Where(name => name.Length > 0)
        .ToList() ?? [];

    public DlcSetup ReadSetup(byte[] data)
    {
        var root = Parse(data);
        var groups = new Dictionary<string, IReadOnlyList<string>>();
        foreach (var group in Child(root, "contentChangeSetGroups")?.Elements() ?? [])
        {
            var name = Text(group, "NameHash")?.ToUpperInvariant();
            if (!string.IsNullOrEmpty(name))
            {
                var sets = Items(group, "ContentChangeSets").Select(s => s.ToUpperInvariant()).ToList();
                // A repeated group name appends rather than replaces, so A:[X] followed by A:[Y]
                // gives A:[X, Y].
                groups[name] = groups.TryGetValue(name, out var existing) ? [.. existing, .. sets] : sets;
            }
        }

        // Order and SubPackCount come from a value attribute and fall back to 0 when it is absent
        // or not numeric.
        return new DlcSetup
        {
            DeviceName = Text(root, "deviceName") ?? throw new InvalidDataException("setup2.xml sans deviceName."),
            Name = Text(root, "nameHash"),
            ContentFile = Text(root, "datFile") ?? "content.xml",
            Order = IntValue(root, "order"),
            SubPackCount = IntValue(root, "subPackCount"),
            ChangeSetGroups = groups
        };
    }

    public DlcContent ReadContent(byte[] data)
    {
        var root = Parse(data);
        // Entries without a filename are skipped. A missing fileType becomes "", and disabled is
        // true only when its attribute parses as true.
        var dataFiles = (Child(root, "dataFiles")?.Elements() ?? [])
            .Select(item => new DlcDataFile(Text(item, "filename") ?? "", Text(item, "fileType") ?? "", BoolValue(item, "disabled")))
            .Where(file => file.FileName.Length > 0)
            .ToList();

        var changeSets = new Dictionary<string, DlcChangeSet>();
        foreach (var change in Child(root, "contentChangeSets")?.Elements() ?? [])
        {
            var name = Text(change, "changeSetName")?.ToUpperInvariant();
            if (!string.IsNullOrEmpty(name))
            {
                var packData = Child(change, "packData")?.Elements().ToList() ?? [];
                // A later change set with the same name overwrites the earlier one. Each list
                // holds the change set's own items first, then those of each packData child in
                // document order.
                changeSets[name] = new DlcChangeSet
                {
                    Name = name,
                    FilesToInvalidate = [.. Items(change, "filesToInvalidate"), .. packData.SelectMany(m => Items(m, "filesToInvalidate"))],
                    FilesToDisable = [.. Items(change, "filesToDisable"), .. packData.SelectMany(m => Items(m, "filesToDisable"))],
                    FilesToEnable = [.. Items(change, "filesToEnable"), .. packData.SelectMany(m => Items(m, "filesToEnable"))]
                };
            }
        }

        return new DlcContent { DataFiles = dataFiles, ChangeSets = changeSets };
    }

    // Chaque chemin de la liste désigne une archive : seul son dernier segment compte.
    private static string PackName(string path) =>
        path.Trim().Replace('\\', '/').TrimEnd('/').Split('/', ':').LastOrDefault()?.ToLowerInvariant() ?? "";

    private static XElement Parse(byte[] data)
    {
        try
        {
            return XDocument.Parse(Encoding.UTF8.GetString(data).TrimStart('\uFEFF')).Root
                ?? throw new InvalidDataException("Fichier XML vide.");
        }
        catch (System.Xml.XmlException xml)
        {
            throw new InvalidDataException("XML invalide : " + xml.Message, xml);
        }
    }

    /// <summary>
    /// Only direct children are searched, and the first match wins. A null parent yields null, so
    /// calls can be chained without checks.
    /// </summary>
    private static XElement? Child(XElement? parent, string name) => parent?.Elements()
        .FirstOrDefault(e => e.Name.LocalName.Equals(name, StringComparison.OrdinalIgnoreCase));

    private static string? Text(XElement? parent, string name) => Child(parent, name)?.Value.Trim();

    private static IEnumerable<string> Items(XElement? parent, string name) => (Child(parent, name)?.Elements() ?? [])
        .Select(e => e.Value.Trim())
        .Where(v => v.Length > 0);

    private static int IntValue(XElement? parent, string name) =>
        int.TryParse((string?)Child(parent, name)?.Attribute("value"), out var value) ? value : 0;

    private static bool BoolValue(XElement? parent, string name) =>
        bool.TryParse((string?)Child(parent, name)?.Attribute("value"), out var value) && value;
}
