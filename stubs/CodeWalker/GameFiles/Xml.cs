// Stand-in for CodeWalker's XML converters (CodeWalker.GameFiles). Turning XML into the game's
// binary resources, and binary resources into XML, is CodeWalker's own work and is not here:
// those calls say so (models, bounds and fragments read from XML are in XmlModels.cs; their
// Save still says so). Maps (CMapData) and type files (CMapTypes) are the exception: the stand-in
// keeps them as their XML text (see YmapFile, YtypFile), so that XML is passed through for real.
using System.Text;
using System.Xml;

namespace CodeWalker.GameFiles;

public enum MetaFormat { XML = 0, RSC = 1, PSO = 2, RBF = 3, CacheFile = 4, AudioRel = 5 }

static class XmlStandIn
{
    public static Exception No(string what) => new NotSupportedException(StandIn.NoResources + " (" + what + " from XML)");
}

public static class XmlYtd { public static YtdFile GetYtd(XmlDocument doc, string inputFolder = "") => throw XmlStandIn.No(".ytd"); }
public static class XmlYcd { public static YcdFile GetYcd(XmlDocument doc) => throw XmlStandIn.No(".ycd"); }

public static class XmlMeta
{
    /// <summary>The file bytes for a metadata XML document: a map's CMapData or a type file's CMapTypes XML as its text, anything else null (not buildable here).</summary>
    public static byte[]? GetData(XmlDocument doc, MetaFormat format, string? inputFolder)
    {
        if (doc?.DocumentElement?.Name is not ("CMapData" or "CMapTypes")) return null;
        return Encoding.UTF8.GetBytes(doc.OuterXml);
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
