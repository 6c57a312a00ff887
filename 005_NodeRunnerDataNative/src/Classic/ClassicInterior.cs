using System.Numerics;
using NodeRunner.Data.Maps;

namespace NodeRunner.Data.Native.Classic;

/// <summary>▌1┌ Intérieur (IPL interior)</summary>
public sealed record ClassicInterior(int Number, string Name, Vector3 Center, float Radius,
    MapEntity? Main, IReadOnlyList<MapEntity> Entities)
{
    /// <summary>▌1┌ Au-dessus de la ville
    /// Centre de l'intérieur à plus de 200 m d'altitude.</summary>
    public bool AboveCity => Center.Z > 200;

    /// <summary>▌1┌ Boîtes de l'intérieur (minimum, maximum)</summary>
    public IReadOnlyList<(Vector3 Min, Vector3 Max)> Boxes { get; init; } = [];

    /// <summary>
    /// A point lies inside when clamping it to a box leaves it unchanged; edges count as inside,
    /// and with no boxes the result is always false.
    /// </summary>
    public bool Contains(Vector3 point)
    {
        foreach (var (min, max) in Boxes)
            if (Vector3.Clamp(point, min, max) == point) return true;
        return false;
    }
}
