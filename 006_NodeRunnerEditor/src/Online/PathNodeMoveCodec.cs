/*
 * Sends a path node's new position and, on receipt, moves the node on this network while keeping
 * its old position for the edit.
 */
using System.Numerics;
using NodeRunner.Data.Paths;

namespace NodeRunner.Editor.Online;

/// <summary>Codec for <see cref="PathNodeMoveEdit"/>. The node is addressed by its (area, index).</summary>
internal sealed class PathNodeMoveCodec : EditCodec<PathNodeMoveEdit>
{
    public override string Tag => "path-node-move";

    protected override void Write(PathNodeMoveEdit edit, EditWriter w)
    {
        w.Write(edit.Node.Id.AreaId);
        w.Write(edit.Node.Id.NodeId);
        w.Write(edit.After);
    }

    public override IEdit Apply(EditReader r, string description)
    {
        // The whole payload is read before the network and node are looked up.
        var id = new PathNodeId(r.ReadUShort(), r.ReadUShort());
        var after = r.ReadVector3();
        var network = r.Context.Paths ?? throw new InvalidOperationException("No road network here.");
        var node = network.GetNode(id) ?? throw new InvalidDataException($"Path node {id.AreaId}:{id.NodeId} not found here.");

        // Captured before MoveNode so the edit holds the position as it was.
        var before = node.Position;
        network.MoveNode(node, after);
        return new PathNodeMoveEdit(network, node, before, after, description);
    }
}
