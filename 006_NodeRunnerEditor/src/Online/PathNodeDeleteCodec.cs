/*
 * Encodes deleting a path node or a path link by the ids of the nodes involved, and replays the
 * deletion on the receiving network. Each node is found through PathNodeCodecs.Node, and a null
 * from the edit's Apply becomes a data fault.
 */
using NodeRunner.Data.Paths;

namespace NodeRunner.Editor.Online;

/// <summary>Codec for deleting a path node. Only the node travels; the rest is left to
/// <see cref="PathNodeDeleteEdit"/>.</summary>
internal sealed class PathNodeDeleteCodec : EditCodec<PathNodeDeleteEdit>
{
    public override string Tag => "path-node-delete";

    protected override void Write(PathNodeDeleteEdit edit, EditWriter w)
    {
        // Only the id travels; the node's values and links are not on the wire.
        w.Write(edit.Id.AreaId);
        w.Write(edit.Id.NodeId);
    }

    public override IEdit Apply(EditReader r, string description)
    {
        var network = r.Context.Paths ?? throw new InvalidOperationException("No road network here.");
        var node = PathNodeCodecs.Node(network, r);
        // What the deletion removes is decided by PathNodeDeleteEdit from this network's own
        // state.
        return PathNodeDeleteEdit.Apply(network, node, description) ?? throw new InvalidDataException("Path node not deleted here.");
    }
}

/// <summary>Codec for deleting a path link, between the two nodes it joined.</summary>
internal sealed class PathLinkDeleteCodec : EditCodec<PathLinkDeleteEdit>
{
    public override string Tag => "path-link-delete";

    protected override void Write(PathLinkDeleteEdit edit, EditWriter w)
    {
        // Both ends travel, area id first, in the order Apply reads them into a and b.
        w.Write(edit.Node.Id.AreaId);
        w.Write(edit.Node.Id.NodeId);
        w.Write(edit.Other.Id.AreaId);
        w.Write(edit.Other.Id.NodeId);
    }

    public override IEdit Apply(EditReader r, string description)
    {
        var network = r.Context.Paths ?? throw new InvalidOperationException("No road network here.");
        var a = PathNodeCodecs.Node(network, r);
        var b = PathNodeCodecs.Node(network, r);
        return PathLinkDeleteEdit.Apply(network, a, b, description) ?? throw new InvalidDataException("Path link not deleted here.");
    }
}
