/*
 * Records triangles added to one collision mesh path as an undoable edit. Redo hands the whole
 * list to the shared CollisionEdits, and Undo takes back as many triangles as the list holds.
 * Polygons gives the keys those triangles are known by.
 */
using System.Collections.Generic;
using System.Linq;
using NodeRunner.Data.Collisions;
using NodeRunner.Data.Maps;

namespace NodeRunner.Editor;

/// <summary>
/// New collision triangles, added to one <c>.msh</c> file.
/// </summary>
public sealed class CollisionAddEdit : IEdit
{
    private readonly CollisionEdits _edits;

    public CollisionAddEdit(CollisionEdits edits, string description, string path,
        IReadOnlyList<CollisionTriangle> triangles)
    {
        _edits = edits;
        Description = description;
        Path = path;
        Triangles = triangles;
    }

    public string Description { get; }
    public MapEntity? Subject => null;

    public string Path { get; }
    /// <summary>
    /// Its Count sets how many keys Polygons yields, counting up from firstIndex with 0x40000000
    /// added to each: firstIndex 2 with three triangles gives 0x40000002, 0x40000003 and
    /// 0x40000004.
    /// </summary>
    public IReadOnlyList<CollisionTriangle> Triangles { get; }

    /// <summary>The polygons they get, counted from the given first index.</summary>
    public IEnumerable<CollisionPolygon> Polygons(int firstIndex)
        => Enumerable.Range(firstIndex, Triangles.Count).Select(i => new CollisionPolygon(Path, 0x40000000 + i));

    public void Redo() => _edits.AddTriangles(Path, Triangles);

    /// <summary>
    /// Only the path and the count reach CollisionEdits here, not the triangles themselves.
    /// </summary>
    public void Undo() => _edits.RemoveLastTriangles(Path, Triangles.Count);
}
