/*
 * Turns vehicle paint metadata into a colour catalogue and per-model variations. Each public
 * reader calls Parse, which hands PSO data to PsoDocument with the two static name tables and
 * decodes anything else as UTF-8 XML. It then walks the tree with Child, which matches names
 * case-insensitively and returns null for a null parent, so a missing section yields an empty list
 * instead of an exception. Numbers pass through Value and ParseUInt, which fall back to 0 on
 * unreadable text.
 */
using System.Globalization;
using System.Numerics;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using NodeRunner.Data.Hashing;
using NodeRunner.Data.Models;
using NodeRunner.Data.Native.Resources;

namespace NodeRunner.Data.Native.Models;

// Reads the vehicle paint metadata: the catalogue of paint finishes under <Colors>, and under
// <variationData> each model's colour sets, kits, plate probabilities, light settings and siren
// settings. The file is accepted both as PSO binary and as XML text.
public sealed partial class VehiclePaintReader : IVehiclePaintReader
{
    public IReadOnlyList<VehicleColor> ReadColors(byte[] data)
    {
        var list = new List<VehicleColor>();
        var colors = Child(Parse(data), "Colors");
        // Each child element of the Colors section is one catalogue entry, whatever its own name.
        foreach (var related in colors?.Elements() ?? [])
        {
            var name = CleanName(Child(related, "colorName")?.Value ?? "");
            var ramp = Child(related, "rampTextureName")?.Value.Trim();
            // A missing, empty or whitespace-only ramp name becomes null.
            string? rampSource = string.IsNullOrEmpty(ramp) ? null : ramp;
            // 0x00RRGGBB display swatch.
            uint value = ParseUInt(Value(Child(related, "color")));
            // Example: 0x00FF8000 gives (1, 128/255 ≈ 0.502, 0).
            var swatch = new Vector3(
                ((value >> 16) & 0xFF) / 255f,
                ((value >> 8) & 0xFF) / 255f,
                (value & 0xFF) / 255f);
            // The id is list.Count, so each colour's id is its position in the catalogue: the
            // first entry gets 0.
            list.Add(new VehicleColor(list.Count, name, swatch, VehicleColor.FinishOf(name, rampSource), rampSource));
        }
        return list;
    }

    public IReadOnlyList<(uint Model, VehicleVariation Variation)> ReadVariations(byte[] data)
    {
        var list = new List<(uint, VehicleVariation)>();
        var root = Child(Parse(data), "variationData");
        foreach (var variation in root?.Elements() ?? [])
        {
            var modelName = Child(variation, "modelName")?.Value.Trim();
            // A variation without a model name is skipped, since it has nothing to key on.
            if (string.IsNullOrEmpty(modelName)) continue;
            var (hash, modelLabel) = HashOf(modelName);

            var colorSets = new List<VehicleColorSet>();
            var colorsElement = Child(variation, "colors");
            foreach (var set in colorsElement?.Elements() ?? [])
            {
                // Example: "0 12 x 5" gives [0, 12, -1, 5]. An unreadable token becomes -1 rather
                // than being dropped, so later indices keep their positions.
                var indices = (Child(set, "indices")?.Value ?? "").Split((char[]?)[' ', '\t', '\r', '\n'],
                    StringSplitOptions.RemoveEmptyEntries)
                    .Select(t => int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : -1)
                    .ToList();
                // A set with no tokens at all is not added.
                if (indices.Count > 0) colorSets.Add(new VehicleColorSet(indices));
            }

            var kitsElement = Child(variation, "kits");
            var kits = kitsElement?.Elements().Select(k => k.Value.Trim()).Where(k => k.Length > 0).ToList()
                       ?? [];

            var plates = new List<(string, int)>();
            // The nested Child calls still work when plateProbabilities is absent, because the
            // inner null passes through to an empty loop.
            var plateElement = Child(Child(variation, "plateProbabilities"), "Probabilities");
            foreach (var probability in plateElement?.Elements() ?? [])
            {
                var plateName = Child(probability, "Name")?.Value.Trim() ?? "";
                // Example: "hash_1A2B3C4D" becomes "0x1A2B3C4D".
                if (plateName.StartsWith("hash_", StringComparison.Ordinal)) plateName = "0x" + plateName[5..];
                plates.Add((plateName, (int)ParseUInt(Value(Child(probability, "Value")))));
            }

            list.Add((hash, new VehicleVariation(modelLabel, colorSets, kits, plates,
                (int)ParseUInt(Value(Child(variation, "lightSettings"))),
                (int)ParseUInt(Value(Child(variation, "sirenSettings"))),
                null)));
        }
        return list;
    }

    private static XElement? Parse(byte[] data)
    {
        if (PsoDocument.IsPso(data)) return PsoDocument.Parse(data, Names, PsoNames);
        // A leading byte-order mark is removed before parsing.
        var text = System.Text.Encoding.UTF8.GetString(data).TrimStart('\uFEFF');
        // A parse failure is rethrown as InvalidDataException with the XmlException as its inner
        // exception.
        try { return System.Xml.Linq.XDocument.Parse(text).Root ?? throw new InvalidDataException("XML vide."); }
        catch (System.Xml.XmlException e) { throw new InvalidDataException("XML invalide : " + e.Message, e); }
    }

    private static XElement? Child(XElement? parent, string name) =>
        parent?.Elements().FirstOrDefault(e => e.Name.LocalName.Equals(name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// A "value" attribute wins over the element's text. For example, &lt;lightSettings
    /// value="3"/&gt; reads as "3".
    /// </summary>
    private static string Value(XElement? element) =>
        element?.Attribute("value")?.Value ?? element?.Value ?? "";

    private static uint ParseUInt(string text)
    {
        text = text.Trim();
        // Examples: "0x1F" gives 31, "12" gives 12, and "abc" gives 0.
        if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            return uint.TryParse(text.AsSpan(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var hex) ? hex : 0;
        return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? (uint)value : 0;
    }

    // A "hash_XXXXXXXX" model name already is its hash and has no label; any other name gets its
    // joaat and its lower-case label.
    private static (uint Hash, string ModelName) HashOf(string text)
    {
        // Example: "hash_0000001F" gives hash 31. If the part after "hash_" is not hex, the whole
        // text is joaat-hashed as a plain name.
        if (!text.StartsWith("hash_", StringComparison.Ordinal) || !uint.TryParse(
            text.AsSpan(5), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var hash))
            return (Joaat.Hash(text), text.ToLowerInvariant());
        return (hash, null!);
    }

    /// <summary>
    /// This only matches digits followed by whitespace, so a name such as "12Black" keeps its
    /// digits.
    /// </summary>
    [GeneratedRegex(@"^\d+\s+")]
    private static partial Regex LeadingNumber();

    [GeneratedRegex(@"\s+")]
    private static partial Regex Spaces();

    // Strips a leading number from the name and collapses runs of whitespace to single spaces.
    private static string CleanName(string name) =>
        Spaces().Replace(LeadingNumber().Replace(name.Trim(), ""), " ").Trim();

    /// <summary>
    /// These are the plain names passed to PsoDocument.Parse along with the hash table below.
    /// </summary>
    private static readonly string[] Names =
    [
        "Colors", "color", "colorName", "rampTextureName", "variationData", "modelName", "indices",
        "liveries", "kits", "plateProbabilities", "Probabilities", "Name", "Value", "lightSettings",
        "sirenSettings", "Standard White", "White Plate 2", "Blue Plate", "Yellow Plate", "Blue Plate 2",
        "Yellow Plate 2", "Yankton Plate", "eCola Plate", "Las Venturas Plate", "Liberty City Plate",
        "Los Santos Plate",
    ];

    /// <summary>
    /// This table maps PSO element hashes to the element names that Child looks up.
    /// </summary>
    private static readonly Dictionary<uint, string> PsoNames = new()
    {
        [721554909u] = "Colors",
        [3636206675u] = "colorName",
        [3467549031u] = "variationData",
        [194221603u] = "modelName",
        [759151167u] = "plateProbabilities",
        [4251991726u] = "Probabilities",
        [2901156542u] = "Name",
        [4108660753u] = "Value",
        [2377329928u] = "lightSettings",
        [2230033165u] = "sirenSettings",
    };
}
