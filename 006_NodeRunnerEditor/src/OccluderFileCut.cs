/*
 * Holds a cut from one occluder file: selected box indices, sets of triangle indices per integer
 * key, and preview points, plus its file name and total triangle count.
 */
namespace NodeRunner.Editor;

public sealed record OccluderFileCut(
    string GamePath,
    System.Collections.Generic.IReadOnlySet<int> Boxes,
    System.Collections.Generic.IReadOnlyDictionary<int, System.Collections.Generic.IReadOnlySet<int>> Triangles,
    System.Collections.Generic.IReadOnlyList<System.Numerics.Vector3> Preview)
{
    public string FileName => System.IO.Path.GetFileName(GamePath);
    public int TriangleCount => System.Linq.Enumerable.Sum(Triangles.Values, t => t.Count);
}
