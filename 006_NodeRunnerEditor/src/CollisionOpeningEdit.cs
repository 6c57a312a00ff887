/*
 * Holds openings in collision meshes, each with its mesh path, as one undoable edit. Redo adds
 * each opening to the shared CollisionEdits in list order, and Undo removes them in reverse order.
 */
using System.Collections.Generic;
using System.Linq;
using NodeRunner.Data.Collisions;
using NodeRunner.Data.Maps;

namespace NodeRunner.Editor;

/// <summary>
/// New openings in <c>.msh</c> collision files.
/// </summary>
public sealed class CollisionOpeningEdit(
    CollisionEdits edits,
    string description,
    IReadOnlyList<(string Path, CollisionOpening Opening)> openings) : IEdit
{
    private readonly CollisionEdits _edits = edits;

    public string Description { get; } = description;
    public MapEntity? Subject => null;

    public IReadOnlyList<(string Path, CollisionOpening Opening)> Openings { get; } = openings;

    public void Redo()
    {
        foreach ((string path, CollisionOpening opening) in Openings)
        {
            _edits.AddOpening(path, opening);
        }
    }

    public void Undo()
    {
        // Reverse order takes the openings back last added first.
        foreach ((string path, CollisionOpening opening) in Openings.Reverse())
        {
            _edits.RemoveOpening(path, opening);
        }
    }
}
