/*
 * Records a path node move as two stored positions. Undo passes the Before position to the
 * network's MoveNode and Redo passes the After one. The edit itself never computes an offset and
 * never reads the node's current position.
 */
using System.Numerics;
using NodeRunner.Data.Maps;
using NodeRunner.Data.Paths;

namespace NodeRunner.Editor;

/// <summary>Undoable reposition of a path node.</summary>
public sealed class PathNodeMoveEdit : IPathNodeEdit
{
    private readonly PathNetwork network;

    public PathNodeMoveEdit(PathNetwork network, PathNode node, Vector3 before, Vector3 after, string description)
    {
        this.network = network;
        Node = node;
        Description = description;
        Before = before;
        After = after;
    }

    public string Description { get; }

    /// <summary>
    /// Always null. The edit has no map entity; it acts only on Node, through the network.
    /// </summary>
    public MapEntity Subject => null;

    public PathNode Node { get; }
    public Vector3 Before { get; }
    public Vector3 After { get; }

    public void Undo() => network.MoveNode(Node, Before);
    public void Redo() => network.MoveNode(Node, After);
}
