/*
 * Holds a path node's values from before and after a change. Undo passes the whole Before set to
 * the network's SetValues and Redo passes the whole After set. Neither step reads or merges the
 * node's current values.
 */
using NodeRunner.Data.Maps;
using NodeRunner.Data.Paths;

namespace NodeRunner.Editor;

/// <summary>Undoable change to a path node's values.</summary>
public sealed class PathNodeValuesEdit : IPathNodeEdit
{
    private readonly PathNetwork network;

    public PathNodeValuesEdit(PathNetwork network, PathNode node, PathNodeValues before, PathNodeValues after, string description)
    {
        this.network = network;
        Node = node;
        Description = description;
        Before = before;
        After = after;
    }

    public string Description { get; }

    /// <summary>
    /// Always null. The edit has no map entity; its target is Node.
    /// </summary>
    public MapEntity Subject => null;

    public PathNode Node { get; }
    public PathNodeValues Before { get; }
    public PathNodeValues After { get; }

    public void Undo() => network.SetValues(Node, Before);
    public void Redo() => network.SetValues(Node, After);
}
