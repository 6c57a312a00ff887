/*
 * Sends a path node's new editable values, the six bytes PathNodeCodecs writes, and on receipt
 * sets them on the matching node here.
 */
using NodeRunner.Data.Paths;

namespace NodeRunner.Editor.Online;

/// <summary>Codec for <see cref="PathNodeValuesEdit"/>. Only the editable part of the node travels.</summary>
internal sealed class PathNodeValuesCodec : EditCodec<PathNodeValuesEdit>
{
    public override string Tag => "path-node-values";

    protected override void Write(PathNodeValuesEdit edit, EditWriter w)
    {
        w.Write(edit.Node.Id.AreaId);
        w.Write(edit.Node.Id.NodeId);
        PathNodeCodecs.Write(w, edit.After);
    }

    public override IEdit Apply(EditReader r, string description)
    {
        // The id is two ushorts, area first, the same order Write uses.
        var id = new PathNodeId(r.ReadUShort(), r.ReadUShort());
        var after = PathNodeCodecs.ReadValues(r);
        var network = r.Context.Paths ?? throw new InvalidOperationException("No road network here.");
        var node = network.GetNode(id) ?? throw new InvalidDataException($"Path node {id.AreaId}:{id.NodeId} not found here.");

        // Read before SetValues so the edit keeps the node's values as they were before this
        // change.
        var before = node.Values;
        network.SetValues(node, after);
        return new PathNodeValuesEdit(network, node, before, after, description);
    }
}
