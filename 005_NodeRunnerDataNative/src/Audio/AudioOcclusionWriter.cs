/*
 * Serializes an AudioOcclusion model back to PSO bytes. The model is rebuilt as an XML tree whose
 * elements are named hash_ plus eight hex digits taken from the reader's name table, and
 * PsoXml.Build encodes that tree against a PsoSchema. Schema must be called first to gather, from
 * game files, a schema that knows the root structure and every structure it embeds.
 */
using System.Globalization;
using System.Xml.Linq;
using NodeRunner.Data.Audio;
using NodeRunner.Data.Native.Resources;

namespace NodeRunner.Data.Native.Audio;

/// <summary>Ecrit les XML d'occlusion au format hash accepté par CodeWalker.</summary>
public static class AudioOcclusionWriter
{
    private const byte StructureType = 12;

    private const byte ArrayType = 13;

    /// <summary>
    /// Reverse of the reader's table, so each field name maps back to its hash.
    /// </summary>
    private static readonly Dictionary<string, uint> Hashes =
        AudioOcclusionReader.PsoNames.ToDictionary(pair => pair.Value, pair => pair.Key);

    /// <summary>Assemble les schémas connus dans un ordre déterministe.</summary>
    public static PsoSchema? Schema(IEnumerable<byte[]> gameFiles)
    {
        // Files are added one at a time and the loop stops at the first file after which the
        // schema is complete, so later files are not added; null means the supplied files never
        // completed it.
        var schema = new PsoSchema();
        foreach (var file in gameFiles)
        {
            schema.Add(file);
            if (IsComplete(schema, Hashes["naOcclusionInteriorMetadata"], []))
                return schema;
        }
        return null;
    }

    private static bool IsComplete(PsoSchema schema, uint structure, HashSet<uint> seen)
    {
        // A structure already visited counts as complete, which stops the recursion on cycles and
        // repeated references.
        if (!seen.Add(structure))
            return true;
        var information = schema.Structure(structure);
        if (information is null)
            return false;
        foreach (var field in information.Fields)
        {
            // Only fields of the structure type with a non-zero reference are followed.
            if (field.Type == StructureType && field.Reference != 0 && !IsComplete(schema, field.Reference, seen))
                return false;
        }
        return true;
    }

    public static byte[] Write(AudioOcclusion occlusion, PsoSchema schema)
    {
        IEnumerable<XElement> links = occlusion.Links.Select(Link);
        // Indices are cast to uint, so a negative value such as -1 is written as 4294967295.
        IEnumerable<XElement> paths = occlusion.Paths.Select(node => Item(
            V("Key", node.Key),
            E("PathNodeChildList", node.Children.Select(child => Item(
                V("PathParentKey", child.ParentKey),
                V("PortalInfoIdx", (uint)child.PortalLinkIndex))))));
        return PsoXml.Build(
            E("naOcclusionInteriorMetadata", E("PortalInfoList", links), E("PathNodeList", paths)),
            schema);
    }

    private static XElement Link(AudioPortalLink link)
    {
        var entities = link.Entities.Select(entity => Item(
            V("LinkType", entity.LinkType),
            T("MaxOcclusion", entity.MaxOcclusion.ToString("R", CultureInfo.InvariantCulture)),
            V("EntityModelHashkey", entity.ModelHash),
            T("IsDoor", entity.IsDoor ? "true" : "false"),
            T("IsGlass", entity.IsGlass ? "true" : "false")));
        return Item(
            V("InteriorProxyHash", link.InteriorProxyHash),
            V("PortalIdx", (uint)link.PortalIndex),
            V("RoomIdx", (uint)link.RoomIndex),
            V("DestInteriorHash", link.DestInteriorProxyHash),
            V("DestRoomIdx", (uint)link.DestRoomIndex),
            E("PortalEntityList", entities));
    }

    /// <summary>
    /// Builds the element name from the field's hash; for example "Key" becomes hash_6098A50E, and
    /// a field missing from the table throws KeyNotFoundException.
    /// </summary>
    private static string Name(string field) => $"hash_{Hashes[field]:X8}";

    private static XElement E(string field, params object[] content) =>
        new(Name(field), content);

    private static XElement Item(params object[] content) => new("Item", content);

    private static XElement V(string field, uint value) =>
        T(field, value.ToString(CultureInfo.InvariantCulture));

    /// <summary>
    /// Scalars go in a value attribute rather than in element text.
    /// </summary>
    private static XElement T(string field, string value) =>
        new(Name(field), new XAttribute("value", value));
}
