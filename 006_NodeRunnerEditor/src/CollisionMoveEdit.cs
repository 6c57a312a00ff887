/*
 * Holds moves of collision chunks, each with its mesh path, as one undoable edit. Redo adds every
 * move to the shared CollisionEdits in list order. Undo removes them in reverse order, so the last
 * move added is the first taken back. Polygons pairs each polygon number of a move with that
 * move's path.
 */
using System.Collections.Generic;
using System.Linq;
using NodeRunner.Data.Collisions;
using NodeRunner.Data.Maps;

namespace NodeRunner.Editor;

/// <summary>
/// Moved chunks of <c>.msh</c> collision.
/// </summary>
public sealed class CollisionMoveEdit(
    CollisionEdits edits,
    string description,
    IReadOnlyList<(string Path, CollisionMove Move)> moves) : IEdit
{
    private readonly CollisionEdits _edits = edits;

    public string Description { get; } = description;
    public MapEntity? Subject => null;

    /// <summary>
    /// Redo, Undo and Polygons all read this list, which is kept as passed in, not copied.
    /// </summary>
    public IReadOnlyList<(string Path, CollisionMove Move)> Moves { get; } = moves;

    /// <summary>Every polygon of the moved chunks, with its own <c>.msh</c> file.</summary>
    public IEnumerable<CollisionPolygon> Polygons =>
        Moves.SelectMany(m => m.Move.Polygons.Select(p => new CollisionPolygon(m.Path, p)));

    public void Redo()
    {
        foreach ((string path, CollisionMove move) in Moves)
        {
            _edits.AddMove(path, move);
        }
    }

    public void Undo()
    {
        foreach ((string path, CollisionMove move) in Moves.Reverse())
        {
            _edits.RemoveMove(path, move);
        }
    }
}
