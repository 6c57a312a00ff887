// Stand-in for CodeWalker's XML converters (CodeWalker.GameFiles). Texture dictionaries, maps,
// types and pack manifests are built from their XML by NodeRunner.Data.Native (see Native;
// models and bounds read from XML are in XmlModels.cs). Clip dictionaries, and models turned
// back into XML, are not here: those calls say so.
using System.Text;
using System.Xml;
using NodeRunner.Data.Native.Maps;
using NodeRunner.Data.Native.Resources;

namespace CodeWalker.GameFiles;

public enum MetaFormat { XML = 0, RSC = 1, PSO = 2, RBF = 3, CacheFile = 4, AudioRel = 5 }

static class XmlStandIn
{
    public static Exception No(string what) => new NotSupportedException(StandIn.NoResources + " (" + what + " from XML)");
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

public static class YdrXml { public static string GetXml(YdrFile ydr, string outputFolder = "") => throw new NotSupportedException(StandIn.NoResources + " (.ydr to XML)"); }
public static class YddXml { public static string GetXml(YddFile ydd, string outputFolder = "") => throw new NotSupportedException(StandIn.NoResources + " (.ydd to XML)"); }
public static class YftXml { public static string GetXml(YftFile yft, string outputFolder = "") => throw new NotSupportedException(StandIn.NoResources + " (.yft to XML)"); }
