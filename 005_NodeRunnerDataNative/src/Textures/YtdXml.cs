/*
 * Converts texture dictionaries to and from an editable XML form. Export reads the textures with
 * their settings, writes one Item per texture with usage and flags given as names, and collects
 * one .dds per texture under a folder named after the dictionary. Convert parses the XML back,
 * loads each Item's .dds through the export, checks that names are unique and values fit their
 * fields, then passes the list to YtdBuilder. UsageData packs the usage into its low 5 bits and
 * the usage flags above them, so WriteTextures splits it and ReadTextures rebuilds it with the
 * same shift.
 */
using System.Globalization;
using System.Xml;
using System.Xml.Linq;
using NodeRunner.Data.FileSystem;
using NodeRunner.Data.Native.Archives;
using NodeRunner.Data.Native.Resources;
using NodeRunner.Data.Textures;
using XmlText = NodeRunner.Data.Native.Resources.XmlText;

namespace NodeRunner.Data.Native.Textures;

/// <summary>XML editing of a dictionary: one .dds per texture. The usage is given by its name there
/// (DIFFUSE…) rather than by its packed value, and the usage flags and the unknown 32 keep theirs.
/// Converting back takes an .xml to which nothing has been added.</summary>
public static class YtdXml
{
    public static byte[] Convert(XmlExport export)
    {
        XDocument document;

        // A parse error becomes an InvalidDataException that carries the parser's message.
        try { document = XDocument.Parse(export.Text); }
        catch (XmlException exception) { throw new InvalidDataException("XML invalide : " + exception.Message); }

        if (document.Root is not { } root) throw new InvalidDataException("XML vide.");
        if (root.Name.LocalName != "TextureDictionary")
            throw new InvalidDataException("Balise <TextureDictionary> introuvable : ce n'est pas un dictionnaire de textures.");

        var textures = ReadTextures(root, export);

        // An XML with no Item elements is rejected, including one produced by Export from an empty
        // dictionary.
        if (textures.Count == 0) throw new InvalidDataException("Le dictionnaire ne contient aucune texture.");

        return YtdBuilder.Build(textures);
    }

    public static XmlConversion Export(string fileName, ReadOnlySpan<byte> data, ResourceHeader header)
    {
        // The page size comes from the header's system flags, and Enhanced is set when the header
        // version is 5.
        var resource = new ResourceData(data, ResourcePages.Size(header.SystemFlags)) { Enhanced = header.Version == 5 };
        var xml = new XmlText();
        var files = new List<(string Path, byte[] Data)>();
        var textures = YtdReader.ReadWithSettings(resource, 0);
        if (textures.Count == 0) xml.Empty("TextureDictionary");
        else
        {
            xml.Open("TextureDictionary");
            WriteTextures(xml, textures, XmlBaseName(fileName), files);
            xml.Close("TextureDictionary");
        }

        return new XmlConversion(fileName + ".xml", xml.ToString(), files);
    }

    /// <summary>The folder the textures' .dds live in next to the editing file.</summary>
    internal static string XmlBaseName(string fileName)
        => Path.GetFileNameWithoutExtension(Path.GetFileName(fileName));

    internal static void WriteTextures(XmlText xml, List<XmlTexture> textures, string folder,
        List<(string Path, byte[] Data)> files)
    {
        foreach (var texture in textures)
        {
            var data = texture.Data;

            xml.Open("Item");
            xml.Text("Name", data.Name);
            xml.Value("Unk32", texture.Unknown32);
            // For example, UsageData 84: 84 & 31 = 20 gives DIFFUSE, and 84 >> 5 = 2 sets bit 1,
            // which gives HD_SPLIT.
            uint usage = texture.UsageData & 0x1F;
            // A usage beyond the name table is written as a number, which Enum parses back
            // unchanged.
            xml.Text("Usage", usage < (uint)UsageNames.Length ? UsageNames[usage] : usage.ToString(CultureInfo.InvariantCulture));
            xml.Text("UsageFlags", FlagNames(texture.UsageData >> 5));
            xml.Value("ExtraFlags", texture.ExtraFlags);
            xml.Value("Width", data.Width);
            xml.Value("Height", data.Height);
            xml.Value("MipLevels", data.MipLevels);
            xml.Text("Format", FormatName(data.Format));
            // Always name + ".dds", matching the path added to files below.
            xml.Text("FileName", data.Name + ".dds");
            xml.Close("Item");

            files.Add((folder + "/" + data.Name + ".dds", DdsFile.Write(data)));
        }
    }

    private static string FlagNames(uint flags)
    {
        // Zero is written as "0", which Flags reads back as numeric 0.
        if (flags == 0) return "0";

        var names = new List<string>();

        // Bits past the name table are written as their numeric value; for bit 25 that is
        // "33554432". Flags ORs such numbers back in.
        for (int bit = 0; bit < 32; bit++)
            if ((flags & (1 << bit)) != 0) names.Add(bit < UsageFlagNames.Length ? UsageFlagNames[bit] : (1u << bit).ToString(CultureInfo.InvariantCulture));

        return string.Join(", ", names);
    }

    /// <summary>
    /// Formats that are not listed give an empty string.
    /// </summary>
    private static string FormatName(TextureFormat format) => format switch
    {
        TextureFormat.Bc1 => "D3DFMT_DXT1", TextureFormat.Bc2 => "D3DFMT_DXT3", TextureFormat.Bc3 => "D3DFMT_DXT5",
        TextureFormat.Bc4 => "D3DFMT_ATI1", TextureFormat.Bc5 => "D3DFMT_ATI2", TextureFormat.Bc7 => "D3DFMT_BC7",
        TextureFormat.B8G8R8A8 => "D3DFMT_A8R8G8B8", TextureFormat.B8G8R8X8 => "D3DFMT_X8R8G8B8", TextureFormat.R8G8B8A8 => "D3DFMT_A8B8G8R8",
        TextureFormat.B5G5R5A1 => "D3DFMT_A1R5G5B5", TextureFormat.A8 => "D3DFMT_A8", TextureFormat.L8 => "D3DFMT_L8",
        _ => ""
    };

    internal static List<XmlTexture> ReadTextures(XElement dictionary, XmlExport export)
    {
        var textures = new List<XmlTexture>();
        var names = new HashSet<uint>();

        foreach (var item in dictionary.Elements("Item"))
        {
            string name = item.Element("Name")?.Value.Trim() ?? "";

            if (name.Length == 0) throw new InvalidDataException("Texture sans nom.");

            // FileName is optional and defaults to the texture name + ".dds".
            string file = item.Element("FileName")?.Value.Trim() is { Length: > 0 } given ? given : name + ".dds";
            var dds = ReadDds(export, file) ?? throw new InvalidDataException($"Texture {name} : image {export.BaseName}/{file} introuvable à côté du XML.");
            var texture = DdsFile.Read(dds, name);

            // Duplicates are detected by NameHash, so two different names with the same hash are
            // also rejected.
            if (!names.Add(texture.NameHash)) throw new InvalidDataException("Texture " + name + " présente deux fois.");

            // Empty text gives 0 (UNKNOWN). Numeric text is taken as-is, so this check keeps it
            // within the 5-bit field.
            uint usage = Enum(item.Element("Usage")?.Value, UsageNames, "Usage");
            if (usage > 31) throw new InvalidDataException($"Texture {name} : Usage {usage} invalide.");

            // Unk32 falls back to 128 and ExtraFlags to 0 when the element or its value attribute
            // is missing or unparsable. The cast truncates Unk32 to 16 bits.
            textures.Add(new()
            {
                Data = texture,
                Unknown32 = (ushort)Value(item, "Unk32", 128),
                UsageData = usage | (Flags(item.Element("UsageFlags")?.Value, name) << 5),
                ExtraFlags = (uint)Value(item, "ExtraFlags", 0)
            });
        }

        return textures;
    }

    /// <summary>The textures live in a subfolder named after the dictionary, or else next to the XML.
    /// A rooted or escaping name resolves to nothing — the caller's message does the rest.</summary>
    private static byte[]? ReadDds(XmlExport export, string file)
    {
        // Rooted paths and any ".." segment are refused. Otherwise the dictionary subfolder is
        // tried first, then the XML's own folder.
        if (Path.IsPathRooted(file) || file.Split('/', '\\').Contains("..")) return null;
        return export.ReadFile(export.BaseName + "/" + file) ?? export.ReadFile(file);
    }

    private static uint Enum(string? text, string[] names, string what)
    {
        text = text?.Trim();
        if (string.IsNullOrEmpty(text)) return 0;
        if (uint.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out uint number)) return number;

        // Matching ignores case because both name tables are upper-case.
        int index = Array.IndexOf(names, text.ToUpperInvariant());

        if (index < 0) throw new InvalidDataException(what + " inconnu : « " + text + " ».");

        return (uint)index;
    }

    private static uint Flags(string? text, string name)
    {
        uint flags = 0;

        // Parts may be separated by commas, spaces or pipes, so "X2, X4" and "X2|X4" give the same
        // bits.
        foreach (string part in (text ?? "").Split([',', ' ', '|'], StringSplitOptions.RemoveEmptyEntries))
        {
            if (uint.TryParse(part, NumberStyles.Integer, CultureInfo.InvariantCulture, out uint bits)) { flags |= bits; continue; }

            int index = Array.IndexOf(UsageFlagNames, part.ToUpperInvariant());

            if (index < 0) throw new InvalidDataException($"Texture {name} : UsageFlags inconnu « {part} ».");

            flags |= 1u << index;
        }

        // Below 2^27, so that shifting left by 5 still fits in 32 bits: 27 + 5 = 32.
        if (flags >= 1 << 27) throw new InvalidDataException("Texture " + name + " : UsageFlags invalides.");

        return flags;
    }

    private static long Value(XElement item, string element, long fallback)
        => item.Element(element)?.Attribute("value") is { } attr
            && long.TryParse(attr.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out long value) ? value : fallback;

    /// <summary>
    /// Each name's index is its usage value, from 0 to 28.
    /// </summary>
    internal static readonly string[] UsageNames =
    [
        "UNKNOWN", "DEFAULT", "TERRAIN", "CLOUDDENSITY", "CLOUDNORMAL", "CABLE", "FENCE", "ENVEFF", "SCRIPT", "WATERFLOW",
        "WATERFOAM", "WATERFOG", "WATEROCEAN", "WATER", "FOAMOPACITY", "FOAM", "DIFFUSEMIPSHARPEN", "DIFFUSEDETAIL",
        "DIFFUSEDARK", "DIFFUSEALPHAOPAQUE", "DIFFUSE", "DETAIL", "NORMAL", "SPECULAR", "EMISSIVE", "TINTPALETTE",
        "SKIPPROCESSING", "DONOTOPTIMIZE", "TEST"
    ];

    /// <summary>
    /// Each name's index is its bit number within the flags, before the shift by 5.
    /// </summary>
    internal static readonly string[] UsageFlagNames =
    [
        "NOT_HALF", "HD_SPLIT", "X2", "X4", "Y4", "X8", "X16", "X32", "X64", "Y64", "X128", "X256",
        "X512", "Y512", "X1024", "Y1024", "X2048", "Y2048", "EMBEDDEDSCRIPTRT", "UNK19", "UNK20", "UNK21",
        "FLAG_FULL", "MAPS_HALF", "UNK24"
    ];
}

/// <summary>
/// One dictionary entry: the image data plus the three header values that XML editing carries
/// through unchanged or by name.
/// </summary>
internal sealed class XmlTexture
{
    public required TextureData Data;
    public ushort Unknown32;
    public uint UsageData;
    public uint ExtraFlags;
}
