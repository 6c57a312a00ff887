/*
 * Parses clip sets from PSO data or UTF-8 XML into a map from hashed set key to ClipSet. Both
 * formats are read the same way; only the element names differ. Every key and name goes through
 * Hash.
 */
using System.Globalization;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using NodeRunner.Data.Hashing;
using NodeRunner.Data.Native.Resources;
using NodeRunner.Data.Scenarios;

namespace NodeRunner.Data.Native.Models;  //Lit les clipsets en XML ou PSO.
public sealed class ClipSetReader : IClipSetReader
{
    private const string PsoClipSets = "_0x8D0E43EE";
    private const string PsoDictionary = "_0x25DE16DF";
    private const string PsoClipItems = "_0xC4622BBA";

    public IReadOnlyDictionary<uint, ClipSet> Read(byte[] data)
    {
        bool pso = PsoDocument.IsPso(data);
        XElement root;

        if (pso)
        {
            root = PsoDocument.Parse(data, Array.Empty<string>(), null);
        }
        else
        {
            try
            {
                // A leading byte-order mark is trimmed from the decoded text, and XML parse errors
                // are rethrown as InvalidDataException.
                root = XDocument.Parse(Encoding.UTF8.GetString(data).TrimStart('\uFEFF')).Root
                    ?? throw new InvalidDataException("XML vide.");
            }
            catch (XmlException ex) { throw new InvalidDataException($"XML invalide : {ex.Message}", ex); }
        }

        var result = new Dictionary<uint, ClipSet>();

        foreach (XElement item in root.Element(pso ? PsoClipSets : "clipSets")?.Elements("Item") ?? [])
        {
            uint key = Hash(item.Attribute("key")?.Value);
            uint dictionary = Hash((pso ? item.Element(PsoDictionary) : item.Element("clipDictionaryName"))?.Value);
            // Items with a missing or blank key hash to 0 and are skipped.
            if (key == 0)
                continue;

            // Clip entries whose key hashes to 0 are dropped rather than stored.
            var clips = ((pso ? item.Element(PsoClipItems) : item.Element("clipItems"))?.Elements("Item") ?? [])
                .Select(c => Hash(c.Attribute("key")?.Value))
                .Where(c => c != 0)
                .ToList();

            // A repeated set key overwrites the earlier entry.
            result[key] = new ClipSet(dictionary, clips);
        }

        return result;
    }

    private static uint Hash(string? text)
    {
        text = text?.Trim();
        if (string.IsNullOrEmpty(text))
            return 0;

        // For example, "hash_1A2B" returns 0x1A2B. If the hex parse fails, the whole text falls
        // through to Joaat.
        if (text.StartsWith("hash_", StringComparison.OrdinalIgnoreCase)
            && uint.TryParse(text.AsSpan(5), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint raw))
        {
            return raw;
        }

        return Joaat.Hash(text);
    }
}
