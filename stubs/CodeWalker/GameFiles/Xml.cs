// Stand-in for CodeWalker's XML converters (CodeWalker.GameFiles). Texture dictionaries, maps,
// types and pack manifests are built from their XML by NodeRunner.Data.Native (see Native;
// models and bounds read from XML are in XmlModels.cs). A model read from a file gives back the
// XML it was read as. Clip dictionaries are not here: those calls say so.
using System.Text;
using System.Xml;
using NodeRunner.Data.Native.Maps;
using NodeRunner.Data.Native.Resources;

namespace CodeWalker.GameFiles;

public enum MetaFormat { XML = 0, RSC = 1, PSO = 2, RBF = 3, CacheFile = 4, AudioRel = 5 }

static class XmlStandIn
{
    public static Exception No(string what) => new NotSupportedException(StandIn.NoResources + " (" + what + " from XML)");

    /// <summary>The XML a resource file was read as; the textures its export wrote are put in <paramref name="folder"/> when one is given.</summary>
    public static XmlDocument Read(GameFile file, string folder, string what)
    {
        var s = file?.Source ?? throw new NotSupportedException(StandIn.NoResources + " (" + what + " to XML: not read from a file)");
        var doc = new XmlDocument();
        doc.LoadXml(s.Text);
        if (!string.IsNullOrEmpty(folder))
            foreach (var f in doc.SelectNodes("//TextureDictionary/Item/FileName")!.Cast<XmlNode>().Select(n => n.InnerText))
                if ((s.ReadFile(s.BaseName + "/" + f) ?? s.ReadFile(f)) is { } dds) File.WriteAllBytes(Path.Combine(folder, f), dds);
        return doc;
    }
}

public static class XmlYtd
{
    /// <summary>A texture dictionary to build from its XML, the .dds files in the folder given.</summary>
    public static YtdFile GetYtd(XmlDocument doc, string inputFolder = "") => new() { Source = Native.Source(doc, ".ytd", inputFolder), Loaded = true };
}
public static class XmlYcd { public static YcdFile GetYcd(XmlDocument doc) => throw XmlStandIn.No(".ycd"); }

public static class XmlMeta
{
    /// <summary>The file bytes for a metadata XML document: a map (CMapData) or types (CMapTypes) as a resource, a pack manifest (CPackFileMetaData) as PSO, anything else null (not buildable here).</summary>
    public static byte[]? GetData(XmlDocument doc, MetaFormat format, string? inputFolder)
    {
        // The names the file stores as hashes are known again when it is read back.
        foreach (XmlNode n in doc?.SelectNodes("//*[not(*)]/text()")!) JenkIndex.Ensure(n.Value!.Trim().ToLowerInvariant());
        return (format, doc?.DocumentElement?.Name) switch
        {
            (MetaFormat.RSC, "CMapData") => YmapXml.Convert(Native.Source(doc!, ".ymap", inputFolder), Native.Maps.Value),
            (MetaFormat.RSC, "CMapTypes") => YtypXml.Convert(Native.Source(doc!, ".ytyp", inputFolder), Native.Maps.Value),
            (MetaFormat.PSO, "CPackFileMetaData") => PsoXml.Build(System.Xml.Linq.XElement.Parse(doc!.OuterXml), Native.Manifest.Value),
            _ => null,
        };
    }
}

public static class YcdXml
{
    public static string GetXml(YcdFile ycd)
    {
        if (ycd?.ClipDictionary == null) throw new InvalidDataException(ycd?.LoadException ?? StandIn.NoResources);
        throw XmlStandIn.No(".ycd");
    }
}

public static class MetaXml
{
    /// <summary>A metadata file as XML text: a map the stand-in keeps as XML comes back as is; binary metadata cannot be read here and gives "".</summary>
    public static string GetXml(RpfFileEntry entry, byte[] data, out string filename, string outputFolder = "")
    {
        filename = (entry?.Name ?? "") + ".xml";
        if (data == null) return "";
        int i = 0;
        while (i < data.Length && (data[i] <= 32 || data[i] >= 0xEF)) i++;
        return i < data.Length && data[i] == (byte)'<' ? Encoding.UTF8.GetString(data, i, data.Length - i) : "";
    }

    public static string GetXml(YmtFile ymt, out string filename)
    {
        filename = (ymt?.Name ?? "") + ".xml";
        return "";
    }
}

public static class YdrXml
{
    /// <summary>The XML the drawable was read as, each bone where the drawable holds it now; its textures (.dds) go into the folder given.</summary>
    public static string GetXml(YdrFile ydr, string outputFolder = "")
    {
        var doc = XmlStandIn.Read(ydr, outputFolder, ".ydr");
        foreach (var (e, b) in doc.SelectNodes("/Drawable/Skeleton/Bones/Item/Translation")!.Cast<XmlElement>().Zip(ydr.Drawable?.Skeleton?.Bones?.Items ?? []))
        {
            e.SetAttribute("x", MetaText.S(b.Translation.X));
            e.SetAttribute("y", MetaText.S(b.Translation.Y));
            e.SetAttribute("z", MetaText.S(b.Translation.Z));
        }
        return doc.OuterXml;
    }
}
public static class YddXml { public static string GetXml(YddFile ydd, string outputFolder = "") => XmlStandIn.Read(ydd, outputFolder, ".ydd").OuterXml; }
public static class YftXml { public static string GetXml(YftFile yft, string outputFolder = "") => XmlStandIn.Read(yft, outputFolder, ".yft").OuterXml; }
