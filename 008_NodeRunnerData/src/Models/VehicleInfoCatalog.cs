namespace NodeRunner.Data.Models;

/// <summary>
/// A vehicle's own description: its entry in the game's vehicle metadata, and
/// the handling profile that entry names — every field of both.
///
/// The handling files are keyed by profile name and a vehicle points at one by
/// name, which need not be the vehicle's own.
/// </summary>
public sealed class VehicleInfoCatalog
{
    private readonly System.Collections.Generic.Dictionary<uint, IReadOnlyList<VehicleField>>
        _vehicles = [];
    private readonly System.Collections.Generic.Dictionary<uint, IReadOnlyList<VehicleField>>
        _handlings = [];

    public int Count => _vehicles.Count;

    public IReadOnlyList<VehicleField> VehicleOf(uint modelHash) =>
        _vehicles.GetValueOrDefault(modelHash) ?? [];

    public IReadOnlyList<VehicleField> HandlingOf(uint modelHash)
    {
        // The link is by handling name hashed the same way as the keys, so case and spelling must
        // match exactly.
        string? name = Value(VehicleOf(modelHash), "handlingId");
        return name is { Length: > 0 } && _handlings.TryGetValue(Hashing.Joaat.Hash(name), out var fields)
            ? fields : [];
    }

    /// <summary>
    /// When there are several matches the first wins. When there is none the default struct gives a
    /// null Value.
    /// </summary>
    public static string? Value(IReadOnlyList<VehicleField> fields, string name) =>
        fields.FirstOrDefault(f => f.Name.Equals(name, StringComparison.OrdinalIgnoreCase)).Value;

    /// <summary>
    /// Read every version of the game's vehicle metadata out of a content
    /// root. A version whose file does not parse costs that file and keeps the
    /// rest — one bad patch should not read as no vehicle data at all.
    /// </summary>
    public static VehicleInfoCatalog Load(FileSystem.GameContent content)
    {
        var catalog = new VehicleInfoCatalog();
        // Later files overwrite earlier ones key by key, so the last version read wins for each
        // vehicle or profile.
        foreach (string path in content.EnumerateAllVersions(".meta"))
        {
            string name = Path.GetFileName(path);
            // EndsWith, so files with any prefix before vehicles.meta are read too.
            bool isVehicles = name.EndsWith("vehicles.meta", StringComparison.OrdinalIgnoreCase);
            bool isHandling = name.Equals("handling.meta", StringComparison.OrdinalIgnoreCase);
            if (!isVehicles && !isHandling) continue;

            try
            {
                byte[]? bytes = content.ReadFile(path);
                if (bytes is null) continue;
                // A byte order mark is cut off before parsing, because XDocument.Parse rejects
                // leading text before the root.
                var xml = System.Xml.Linq.XDocument.Parse(
                    System.Text.Encoding.UTF8.GetString(bytes).TrimStart('\uFEFF')).Root;
                if (isVehicles)
                    catalog.Add(xml?.Element("InitDatas"), "modelName", catalog._vehicles);
                else
                    catalog.Add(xml?.Element("HandlingData"), "handlingName", catalog._handlings);
            }
            catch (Exception ex) when (ex is System.Xml.XmlException or IOException or InvalidDataException)
            {
                // Only XML, IO and data errors are caught; any other exception still stops the
                // whole load.
                catalog.Errors.Add($"{name} : {ex.Message}");
            }
        }
        return catalog;
    }

    private void Add(System.Xml.Linq.XElement? list, string keyField,
        Dictionary<uint, IReadOnlyList<VehicleField>> into)
    {
        foreach (var item in list?.Elements("Item") ?? [])
        {
            // Items with no key are skipped. An item keyed again replaces the earlier one as a
            // whole, without merging fields.
            string? key = item.Element(keyField)?.Value.Trim();
            if (string.IsNullOrEmpty(key)) continue;
            var fields = new List<VehicleField>();
            foreach (var field in item.Elements())
            {
                string? text = Text(field);
                // Empty or unreadable fields are left out, so a missing field and an empty one
                // look the same.
                if (text is { Length: > 0 })
                    fields.Add(new VehicleField(field.Name.LocalName, text));
            }
            into[Hashing.Joaat.Hash(key)] = fields;
        }
    }

    /// <summary>
    /// A field's value set out readably: an attribute value="..." as itself, an
    /// x/y/z/w vector as one number after another, and an element of
    /// value-bearing children as those.
    /// </summary>
    private static string? Text(System.Xml.Linq.XElement field)
    {
        var value = field.Attribute("value");
        if (value is not null) return Number(value.Value.Trim());

        var xyz = field.Attribute("x");
        if (xyz is not null)
            return string.Join(", ", new[] { xyz, field.Attribute("y"), field.Attribute("z"), field.Attribute("w") }
                .Where(a => a is not null).Select(a => Number(a!.Value)));

        if (!field.HasElements)
        {
            string inline = string.Join(" ", field.Value.Split(
                [' ', '\t', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries));
            // A literal "null" counts as no value at all.
            return inline.Length > 0 && !inline.Equals("null", StringComparison.OrdinalIgnoreCase) ? inline : null;
        }

        var children = field.Elements().ToList();
        // A plain list: children holding only text are read as their values.
        if (children.All(c => !c.HasElements && !c.HasAttributes))
            return string.Join(", ", children.Select(c => c.Value.Trim()).Where(t => t.Length > 0));

        // Children with attributes or their own children are too nested to render, so the field is
        // dropped.
        return null;
    }

    /// <summary>A number to at most three decimals in the invariant culture; text
    /// that does not parse as one stays as written.</summary>
    private static string Number(string text) =>
        double.TryParse(text, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out double d)
            ? d.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)
            : text;

    public static readonly VehicleInfoCatalog Empty = new();

    public List<string> Errors { get; } = [];
}
