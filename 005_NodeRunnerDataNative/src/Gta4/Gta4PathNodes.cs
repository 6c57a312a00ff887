using System.Buffers.Binary;
using System.Numerics;

namespace NodeRunner.Data.Native.Gta4;

/// <summary>
/// Nœud des pathnodes de GTA IV: point de navigation, avec sa cellule, son identifiant et sa position en mètres,
/// porteur des liens qu'il émet (<c>FirstLink</c>, <c>LinkCount</c>). <c>IsVehicle</c> le désigne comme nœud de
/// route desservant les véhicules.
/// </summary>
public readonly record struct Gta4PathNode(ushort Area, ushort Id, Vector3 Position, bool IsVehicle, bool IsBoat, int FirstLink, int LinkCount);

/// <summary>
/// Lien des pathnodes de GTA IV: arête émise vers le nœud du même <c>Area</c> d'indice <c>Node</c>, roulable
/// dans un sens si <c>LanesBackward</c> vaut 0.
/// </summary>
public readonly record struct Gta4PathLink(ushort Area, ushort Node, int LanesForward, int LanesBackward);

/// <summary>
/// Contenu d'un <c>nodes&lt;i&gt;.nod</c>: cellule du maillage de navigation avec ses nœuds et le tableau à
/// plat des liens (<c>Node.FirstLink</c>/<c>LinkCount</c> la segmentent par nœud, voir <see cref="LinksOf"/>).
/// </summary>
public sealed record Gta4PathArea(int Index, Gta4PathNode[] Nodes, Gta4PathLink[] Links)
{
    /// <summary>
    /// Liens émis par <paramref name="node"/>: cette tranche de <see cref="Links"/>.
    /// </summary>
    public ReadOnlySpan<Gta4PathLink> LinksOf(in Gta4PathNode node) => Links.AsSpan(node.FirstLink, node.LinkCount);
}

/// <summary>
/// Lit <c>pc\data\cdimages\paths.img</c>, l'archive des pathnodes de GTA IV.
/// </summary>
public static class Gta4PathNodes
{
    /// <summary>Archive des pathnodes, relative à la racine du jeu (pour l'épisode de base).</summary>
    public const string Archive = @"pc\data\cdimages\paths.img";

    /// <summary>Nombre de cellules lues dans l'archive (<c>nodes0.nod</c> à <c>nodes63.nod</c>).</summary>
    public const int AreaCount = 64;

    private const int HeaderSize = 16;
    private const int NodeSize = 32;
    private const int LinkSize = 8;

    /// <summary>
    /// Décode un <c>nodes&lt;i&gt;.nod</c>.
    /// </summary>
    /// <exception cref="InvalidDataException">le fichier n'est pas un pathnodes valide.</exception>
    public static Gta4PathArea Read(ReadOnlySpan<byte> data, int index)
    {
        if (data.Length < HeaderSize) throw new InvalidDataException("fichier de pathnodes trop court");

        var nodeCount    = BinaryPrimitives.ReadInt32LittleEndian(data);
        var vehicleNodes = BinaryPrimitives.ReadInt32LittleEndian(data[4..]);
        var linkCount    = BinaryPrimitives.ReadInt32LittleEndian(data[12..]);

        // The sizes are computed in long so that a large count in the header cannot overflow
        // before it is checked against the buffer length.
        var linksOffset = HeaderSize + (long)nodeCount * NodeSize;
        // This one check bounds every later slice: the nodes sit right after the header and the
        // links right after the nodes.
        if (nodeCount < 0 || linkCount < 0 || linksOffset + (long)linkCount * LinkSize > data.Length)
            throw new InvalidDataException("fichier de pathnodes invalide");

        var links = new Gta4PathLink[linkCount];
        for (var l = 0; l < linkCount; ++l)
        {
            var entry = data.Slice((int)linksOffset + l * LinkSize, LinkSize);
            links[l] = new Gta4PathLink(
                BinaryPrimitives.ReadUInt16LittleEndian(entry),
                BinaryPrimitives.ReadUInt16LittleEndian(entry[2..]),
                entry[5] & 0x7,
                (entry[5] >> 3) & 0x7);
        }

        var nodes = new Gta4PathNode[nodeCount];
        for (var i = 0; i < nodeCount; ++i)
        {
            var entry = data.Slice(HeaderSize + i * NodeSize, NodeSize);
            int firstLink = BinaryPrimitives.ReadUInt16LittleEndian(entry[18..]);
            // The link range of a node ends where the next node's range starts; the last node runs
            // to the end of the link table, so ranges are assumed to be stored in ascending order.
            var nextLink = i + 1 < nodeCount
                ? BinaryPrimitives.ReadUInt16LittleEndian(data[(HeaderSize + (i + 1) * NodeSize + 18)..])
                : linkCount;
            // A first-link offset past the table is pulled back to linkCount, which gives an empty
            // slice instead of an out-of-range span in LinksOf.
            firstLink = Math.Min(firstLink, linkCount);
            // X and Y are stored as fixed point in eighths of a metre and Z in sixty-fourths, for
            // example a raw X of 800 is 100 m and a raw Z of 640 is 10 m.
            var positions = new Vector3(
                BinaryPrimitives.ReadInt16LittleEndian(entry[20..]) / 8f,
                BinaryPrimitives.ReadInt16LittleEndian(entry[22..]) / 8f,
                BinaryPrimitives.ReadInt16LittleEndian(entry[24..]) / 64f);
            nodes[i] = new Gta4PathNode(
                BinaryPrimitives.ReadUInt16LittleEndian(entry[8..]),
                BinaryPrimitives.ReadUInt16LittleEndian(entry[10..]),
                positions,
                i < vehicleNodes,
                (entry[31] & 0x2) != 0,
                firstLink,
                Math.Clamp(nextLink - firstLink, 0, linkCount - firstLink));
        }

        return new Gta4PathArea(index, nodes, links);
    }

    /// <summary>
    /// Décode toutes les cellules de navigation, <c>nodes&lt;i&gt;.nod</c> de <see cref="Archive"/> pour
    /// l'épisode de base, ceux de <c>&lt;dossier de l'épisode&gt;\pc\data\cdimages\paths.img</c> pour une
    /// extension qui en a une. Une cellule manquante ou corrompue est absente du résultat, sans faire échouer
    /// l'ensemble.
    /// </summary>
    public static List<Gta4PathArea> ReadAll(Gta4FileSystem files, Gta4Episode episode = Gta4Episode.Base)
    {
        var folder = Gta4Map.EpisodeFolder(episode);
        // An episode uses its own archive only when the file system lists it, otherwise it falls
        // back to the base archive.
        var archive = folder is not "" && files.EnumerateArchives().Contains(folder + @"\" + Archive, StringComparer.OrdinalIgnoreCase)
            ? folder + @"\" + Archive
            : Archive;
        var areas = new List<Gta4PathArea>();
        for (var i = 0; i < AreaCount; ++i)
        {
            try
            {
                var data = files.ReadFile($@"{archive}\nodes{i}.nod");
                // A file holding only a header, or nothing at all, is skipped, so the index of an
                // area can differ from its position in the list.
                if (data is not null && data.Length > HeaderSize) areas.Add(Read(data, i));
            }
            catch (InvalidDataException) { }
        }

        return areas;
    }
}
