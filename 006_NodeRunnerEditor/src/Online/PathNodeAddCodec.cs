/*
 * Encodes three road-network edits (adding a node, adding a link between two nodes, and changing a
 * link's lane counts) and replays each on the receiving network. Nodes travel as an area id and
 * node id pair, resolved by PathNodeCodecs.Node, which throws when the pair is absent. Each Apply
 * hands the decoded parts to the edit's own Apply and turns a null result into a data fault.
 */
using System.Numerics;
using NodeRunner.Data.Paths;

namespace NodeRunner.Editor.Online;

/// <summary>Codec for adding a path node. The optional new link travels only as the node it joins plus its lane
/// counts.</summary>
internal sealed class PathNodeAddCodec : EditCodec<PathNodeAddEdit>
{
    public override string Tag => "path-node-add";

    protected override void Write(PathNodeAddEdit edit, EditWriter w)
    {
        w.Write(edit.Position);
        w.Write(edit.Pedestrian);
        PathNodeCodecs.Write(w, edit.Values);
        w.Write(edit.StreetName);
        // A bool says whether the link fields follow, and Apply reads them only when it is true,
        // so both sides stay aligned.
        w.Write(edit.LinkedTo is not null);
        if (edit.LinkedTo is not { } link) return;
        w.Write(link.AreaId);
        w.Write(link.NodeId);
        // Each lane count takes one byte on the wire and is read back with ReadByte.
        w.Write((byte)edit.LanesForward);
        w.Write((byte)edit.LanesBackward);
    }

    public override IEdit Apply(EditReader r, string description)
    {
        var network = r.Context.Paths ?? throw new InvalidOperationException("No road network here.");
        Vector3 position = r.ReadVector3();
        bool intersection = r.ReadBool();
        PathNodeValues values = PathNodeCodecs.ReadValues(r);
        uint scriptId = r.ReadUInt();

        // Without a link, the node goes in unlinked with zero lanes each way.
        PathNode? link = null;
        int lanesForward = 0, lanesBackward = 0;
        if (r.ReadBool())
        {
            link = PathNodeCodecs.Node(network, r);
            lanesForward = r.ReadByte();
            lanesBackward = r.ReadByte();
        }

        // A null result means the add did not happen here, which is reported as a data fault.
        return PathNodeAddEdit.Apply(network, position, intersection, values, scriptId, link, lanesForward, lanesBackward, description)
            ?? throw new InvalidDataException("Path node not added here.");
    }
}

/// <summary>Codec for adding a path link between two nodes, with its lane counts.</summary>
internal sealed class PathLinkAddCodec : EditCodec<PathLinkAddEdit>
{
    public override string Tag => "path-link-add";

    protected override void Write(PathLinkAddEdit edit, EditWriter w)
    {
        w.Write(edit.Node.Id.AreaId);
        w.Write(edit.Node.Id.NodeId);
        w.Write(edit.Other.Id.AreaId);
        w.Write(edit.Other.Id.NodeId);
        w.Write((byte)edit.LanesForward);
        w.Write((byte)edit.LanesBackward);
    }

    public override IEdit Apply(EditReader r, string description)
    {
        // Without a road network loaded, the edit cannot be replayed at all, so this is an
        // operation fault rather than a data fault.
        var network = r.Context.Paths ?? throw new InvalidOperationException("No road network here.");
        var a = PathNodeCodecs.Node(network, r);
        // Both ends must exist here; a missing one throws before the lane counts are read.
        var b = PathNodeCodecs.Node(network, r);
        // Forward is read before backward, matching the order Write uses.
        int forward = r.ReadByte(), backward = r.ReadByte();
        return PathLinkAddEdit.Apply(network, a, b, forward, backward, description) ?? throw new InvalidDataException("Path link not added here.");
    }
}

/// <summary>Codec for changing a path link's lane counts, asked of a node at either end of it.</summary>
internal sealed class PathLinkLanesCodec : EditCodec<PathLinkLanesEdit>
{
    public override string Tag => "path-link-lanes";

    protected override void Write(PathLinkLanesEdit edit, EditWriter w)
    {
        w.Write(edit.Node.Id.AreaId);
        w.Write(edit.Node.Id.NodeId);
        w.Write(edit.Other.Id.AreaId);
        w.Write(edit.Other.Id.NodeId);
        w.Write((byte)edit.LanesForward);
        w.Write((byte)edit.LanesBackward);
    }

    public override IEdit Apply(EditReader r, string description)
    {
        var network = r.Context.Paths ?? throw new InvalidOperationException("No road network here.");
        var a = PathNodeCodecs.Node(network, r);
        var b = PathNodeCodecs.Node(network, r);
        int forward = r.ReadByte(), backward = r.ReadByte();
        return PathLinkLanesEdit.Apply(network, a, b, forward, backward, description) ?? throw new InvalidDataException("Path link lanes not changed here.");
    }
}
