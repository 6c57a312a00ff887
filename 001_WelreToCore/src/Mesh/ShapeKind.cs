namespace WelreTo.Core.Mesh;

/// <summary>The values of <see cref="ShapeData.Kind"/>: a freehand line, or a shape generated from its settings.</summary>
public static class ShapeKind
{
    public const int Path = 0, Rectangle = 1, Circle = 2, Arc = 3;
}
