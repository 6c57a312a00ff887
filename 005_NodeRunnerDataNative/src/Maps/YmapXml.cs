/*
 * Converts between .ymap resources and their XML form. Convert parses the text, requires a
 * CMapData root, builds and writes a meta document with the given schema, checks the written body
 * with YmapReader, then wraps it in a version 2 resource header. Export reads the meta document
 * with a page size taken from the header's system flags and writes it as XML.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Xml;
using System.Xml.Linq;
using NodeRunner.Data.FileSystem;
using NodeRunner.Data.Native.Resources;

namespace NodeRunner.Data.Native.Maps;

/// <summary>The XML representation of a .ymap data file.</summary>
public static class YmapXml
{
    /// <summary><c>CMapData</c> resource version.</summary>
    public const int Version = 2;

    public static byte[] Convert(XmlExport export, MetaSchema schema)
    {
        XDocument document;
        try
        {
            document = XDocument.Parse(export.Text);
        }
        catch (XmlException error)
        {
            throw new InvalidDataException($"XML invalide : {error.Message}");
        }

        var root = document.Root ?? throw new InvalidDataException("XML vide.");
        if (root.Name.LocalName != "CMapData")
        {
            throw new InvalidDataException("Balise <CMapData> introuvable : ce n'est pas un fichier de carte .ymap.");
        }

        var meta = MetaXml.Build(root, schema);
        // A missing or empty name attribute leaves Name null.
        meta.Name = root.Attribute("name")?.Value is {Length: > 0} name ? name : null;
        var (body, referenced) = meta.Write();

        try
        {
            // Reading the body back makes output that the reader would reject fail here instead of
            // being returned.
            new YmapReader().Read(body);
        }
        catch (InvalidDataException error)
        {
            throw new InvalidDataException($"fichier écrit illisible : {error.Message}");
        }

        // The flags value returned by Write is carried into the header.
        var flags = 0u | referenced;
        var header = new ResourceHeader(Version, flags, 0x20000000u);
        return ResourceFile.Write(header, body);
    }

    public static XmlConversion Export(string fileName, byte[] data, ResourceHeader header, Func<uint, string> values)
        => new(fileName + ".xml",
            MetaXml.Write(MetaDocument.Read(data, Archives.ResourcePages.Size(header.SystemFlags)), MapMetaNames.Find, values), []);
}
