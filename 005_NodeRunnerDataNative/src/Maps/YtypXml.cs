using System.IO;
using System.Xml;
using System.Xml.Linq;
using NodeRunner.Data.FileSystem;
using NodeRunner.Data.Native.Archives;
using NodeRunner.Data.Native.Resources;

namespace NodeRunner.Data.Native.Maps;

/// <summary>
/// Conversion des types de carte <c>.ytyp</c> au format XML de CodeWalker (<c>CMapTypes</c>).
/// </summary>
/// <remarks>
/// Un .ytyp est une ressource portant un Meta (structure <c>CMapTypes</c>). Le chemin export/écriture
/// réutilise donc MetaXml/MetaDocument.
/// </remarks>
public static class YtypXml
{
    /// <summary>Version de ressource standard des fichiers .ytyp du jeu.</summary>
    public const int Version = 2;

    /// <summary>Construit un fichier .ytyp binaire à partir d'un <c>CMapTypes</c> au format XML CodeWalker.</summary>
    public static byte[] Convert(XmlExport export, MetaSchema schema)
    {
        // Any malformed XML surfaces as InvalidDataException, so callers only need to catch one
        // exception type.
        XDocument document;
        try
        {
            document = XDocument.Parse(export.Text);
        }
        catch (XmlException exception)
        {
            throw new InvalidDataException($"XML invalide : {exception.Message}");
        }

        var root = document.Root ?? throw new InvalidDataException("XML vide.");
        // LocalName ignores any namespace, so a namespaced CMapTypes root is still accepted.
        if (root.Name.LocalName is not "CMapTypes")
        {
            throw new InvalidDataException("Balise <CMapTypes> introuvable : ce n'est pas un fichier de types .ytyp.");
        }

        var meta = MetaXml.Build(root, schema);
        // An empty or missing name attribute both leave the meta unnamed.
        meta.Name = root.Attribute("name")?.Value is { Length: > 0 } name ? name : null;

        var (bytes, size) = meta.Write();
        try
        {
            // The written bytes are read back before being wrapped, so output the reader cannot
            // parse is rejected here rather than written to disk.
            new YtypReader().Read(bytes);
        }
        catch (InvalidDataException exception)
        {
            throw new InvalidDataException($"fichier écrit illisible : {exception.Message}");
        }

        // The size returned by Write becomes the header's system flags; Export later derives the
        // page size from those flags.
        var systemFlags = size;
        const uint GraphicsFlags = 0x2000_0000u;
        return ResourceFile.Write(new ResourceHeader(Version, systemFlags, GraphicsFlags), bytes);
    }

    /// <summary>Sérialise un .ytyp vers le XML CodeWalker-like.</summary>
    /// <returns>Le fichier XML généré, sans ressource embarquée.</returns>
    public static XmlConversion Export(
        string fileName,
        byte[] data,
        ResourceHeader header,
        Func<uint, string> values)
    {
        // The page size comes from the header's system flags, so data must match the header it was
        // read with.
        var meta = MetaDocument.Read(data, ResourcePages.Size(header.SystemFlags), false);
        return new XmlConversion(fileName + ".xml", MetaXml.Write(meta, MapMetaNames.Find, values), []);
    }
}
