using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using NodeRunner.Data.Native.Resources;
using NodeRunner.Data.Textures;

namespace NodeRunner.Data.Native.Textures;

/// <summary>
/// Lecteur du conteneur de liens <c>gtxd.ymt</c> (ou son XML) des
/// dictionnaires de textures de jeu.
/// </summary>
public sealed class GtxdReader : ITextureParentReader
{
    // ---- liens entre textures (gtxd.ymt) ----------------------------------

    /// <summary>Lit la table de liens entre dictionnaires d'un texture parent container de jeu.</summary>
    public IReadOnlyList<TextureParentLink> ReadParents(byte[] data)
    {
        var links = new List<TextureParentLink>();
        // Format binaire RBF : les liens sont la table du document racine.
        if (RbfDocument.IsRbf(data))
        {
            // A missing relationships table gives an empty list rather than an error.
            foreach (var node in RbfDocument.Parse(data).Child("txdRelationships")?.Children ?? [])
                Add(links, node.Child("child")?.Text, node.Child("parent")?.Text);
            return links;
        }

        XDocument document;
        try
        {
            // A leading byte-order mark is removed, since the XML parser would otherwise fail on
            // it.
            document = XDocument.Parse(Encoding.UTF8.GetString(data).TrimStart('\uFEFF'));
        }
        catch (XmlException e)
        {
            // Parse errors are rethrown as invalid data, the same exception type the binary path
            // uses for bad files.
            throw new InvalidDataException("XML invalide : " + e.Message, e);
        }

        foreach (var node in document.Root?.Element("txdRelationships")?.Elements() ?? [])
            Add(links, node.Element("child")?.Value, node.Element("parent")?.Value);

        return links;
    }

    private static void Add(List<TextureParentLink> links, string child, string parent)
    {
        // Entries with a missing or blank child or parent are skipped, so no link has an empty
        // name.
        child = child?.Trim();
        parent = parent?.Trim();
        if (string.IsNullOrEmpty(child) || string.IsNullOrEmpty(parent)) return;
        links.Add(new TextureParentLink(child, parent));
    }
}
