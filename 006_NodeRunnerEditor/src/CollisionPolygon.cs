namespace NodeRunner.Editor;

/// <summary>
/// A collision polygon of one <c>.msh</c> file, by path.
/// </summary>
public readonly record struct CollisionPolygon(string Path, int Polygon);
