/*
 * Records pairing an XML file name and text with byte data: XmlConversion holds named byte arrays,
 * and XmlExport reads them on demand through ReadFile.
 */
namespace NodeRunner.Data.FileSystem;

public sealed record XmlConversion(
    string FileName,
    string Text,
    IReadOnlyList<(string FileName, byte[] Data)> Files);

public sealed record XmlExport(
    string FileName,
    string Text,
    Func<string, byte[]> ReadFile)
{
    public string BaseName
    {
        get
        {
            // Drops .xml, then one more extension: model.ydr.xml gives model.
            var name = Path.GetFileName(FileName);
            if (name.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
                name = name[..^4];
            return Path.GetFileNameWithoutExtension(name);
        }
    }

    public static XmlExport FromText(string fileName, string text)
    {
        // This ReadFile returns null for any name.
        return new XmlExport(fileName, text, _ => null!);
    }
}
