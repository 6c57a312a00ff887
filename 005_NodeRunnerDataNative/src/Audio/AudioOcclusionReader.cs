/*
 * Turns a PSO-encoded audio occlusion file into an AudioOcclusion model. The bytes are parsed into
 * an XML tree whose element names come from PsoNames. Portal links, each with its entity list, and
 * path nodes, each with its children, are then read from that tree. Small helpers fetch child
 * lists and typed scalar fields. PsoNames is shared with AudioOcclusionWriter, which inverts it to
 * write the same names back as hashes.
 */
using System.Globalization;
using System.Xml.Linq;
using NodeRunner.Data.Audio;
using NodeRunner.Data.Native.Resources;

namespace NodeRunner.Data.Native.Audio;

/// <summary>Occlusion audio et chemins de réflexions complets.</summary>
public sealed class AudioOcclusionReader : IAudioOcclusionReader
{
    public AudioOcclusion Read(byte[] data)
    {
        // The PSO check comes first so that non-PSO bytes fail with a clear message before any
        // parsing.
        if (!PsoDocument.IsPso(data))
            throw new InvalidDataException("Ce n'est pas un fichier d'occlusion audio (PSO).");

        var root = PsoDocument.Parse(data, ["Item"], PsoNames);
        var links = new List<AudioPortalLink>();
        foreach (var information in Items(root, "PortalInfoList"))
        {
            // Each entity is read in the field order the AudioPortalEntity constructor expects; a
            // missing scalar field throws through Text.
            var entities = Items(information, "PortalEntityList")
                .Select(entity => new AudioPortalEntity(
                    UInt(entity, "LinkType"),
                    Float(entity, "MaxOcclusion"),
                    UInt(entity, "EntityModelHashkey"),
                    Bool(entity, "IsDoor"),
                    Bool(entity, "IsGlass")))
                .ToList();
            links.Add(new AudioPortalLink(
                UInt(information, "InteriorProxyHash"),
                (int)UInt(information, "PortalIdx"),
                (int)UInt(information, "RoomIdx"),
                UInt(information, "DestInteriorHash"),
                (int)UInt(information, "DestRoomIdx"),
                entities));
        }

        // Path nodes are read separately from the links, and a node with no PathNodeChildList
        // element gets an empty child list.
        var paths = Items(root, "PathNodeList")
            .Select(node => new AudioPathNode(
                UInt(node, "Key"),
                Items(node, "PathNodeChildList")
                    .Select(child => new AudioPathChild(
                        UInt(child, "PathParentKey"),
                        (int)UInt(child, "PortalInfoIdx")))
                    .ToList()))
            .ToList();
        return new AudioOcclusion(links, paths);
    }

    /// <summary>
    /// An absent list element yields an empty sequence rather than an error, so optional lists read
    /// as empty.
    /// </summary>
    private static IEnumerable<XElement> Items(XElement parent, string name) =>
        parent.Element(name)?.Elements() ?? [];

    /// <summary>
    /// Trims the text and throws InvalidDataException when the field element is absent, so every
    /// scalar field is mandatory.
    /// </summary>
    private static string Text(XElement parent, string name) =>
        parent.Element(name)?.Value.Trim()
        ?? throw new InvalidDataException($"Champ {name} manquant.");

    /// <summary>
    /// Accepts three spellings: 0x-prefixed hex, negative decimal reinterpreted bit for bit, and
    /// plain unsigned decimal; for example "0x1A" gives 26 and "-1" gives 4294967295.
    /// </summary>
    private static uint UInt(XElement parent, string name)
    {
        var text = Text(parent, name);
        return text.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
            ? uint.Parse(text.AsSpan(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture)
            : text.StartsWith('-') ? unchecked((uint)int.Parse(text, CultureInfo.InvariantCulture))
            : uint.Parse(text, CultureInfo.InvariantCulture);
    }

    private static float Float(XElement parent, string name) =>
        float.Parse(Text(parent, name), CultureInfo.InvariantCulture);

    /// <summary>
    /// Only the text "true" in any letter case gives true; any other value, including "1", gives
    /// false.
    /// </summary>
    private static bool Bool(XElement parent, string name) =>
        Text(parent, name).Equals("true", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Maps the hash keys found in the file to the element names used by the reader and the writer;
    /// every name must be unique because the writer builds its reverse lookup from this table.
    /// </summary>
    internal static readonly Dictionary<uint, string> PsoNames = new()
    {
        [0xDE5DB4C2] = "naOcclusionInteriorMetadata",
        [0xB7E5D57C] = "PortalInfoList",
        [0x44159989] = "PathNodeList",
        [0xDF6B30EF] = "InteriorProxyHash",
        [0x3F480757] = "PortalIdx",
        [0xBAF48C55] = "RoomIdx",
        [0x036D7020] = "DestInteriorHash",
        [0x3D535EDA] = "DestRoomIdx",
        [0xBEF8BC2C] = "PortalEntityList",
        [0x6C0EB7BF] = "LinkType",
        [0xB4E6530E] = "MaxOcclusion",
        [0xE3674005] = "EntityModelHashkey",
        [0x1C4929EB] = "IsDoor",
        [0x3F33CAAD] = "IsGlass",
        [0x6098A50E] = "Key",
        [0xD27114DC] = "PathNodeChildList",
        [0xA23CDE7B] = "PathParentKey",
        [0x40A50F77] = "PortalInfoIdx",
    };
}
