using NodeRunner.Data.Paths;

namespace NodeRunner.Editor.Online;

/// <summary>The wire shape of the path-node codecs: the editable part of a node, and the node lookup they share.
/// A node is addressed by its area and index alone.</summary>
internal static class PathNodeCodecs
{
    public static void Write(EditWriter w, PathNodeValues v)
    {
        // LinkCountExtra is cast to a byte, so only its low eight bits travel.
        foreach (byte flag in new[] { v.Flags0, v.Flags1, v.Flags2, v.Flags3, v.Flags4, v.LinkCountExtra })
            w.Write(flag);
    }

    /// <summary>
    /// The six bytes are read back in the same order Write sends them.
    /// </summary>
    public static PathNodeValues ReadValues(EditReader r)
        => new(r.ReadByte(), r.ReadByte(), r.ReadByte(), r.ReadByte(), r.ReadByte(), r.ReadByte());

    /// <summary>The node the payload names, or a fault, like every lookup the codecs make here.</summary>
    public static PathNode Node(PathNetwork network, EditReader r)
    {
        // Area then node index, each as a ushort, the same order every path codec writes.
        var id = new PathNodeId(r.ReadUShort(), r.ReadUShort());
        return network.GetNode(id) ?? throw new InvalidDataException($"Path node {id.AreaId}:{id.NodeId} not found here.");
    }
}
