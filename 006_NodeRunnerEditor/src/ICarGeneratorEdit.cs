using NodeRunner.Data.Maps;

namespace NodeRunner.Editor;

/// <summary>
/// Spatial edit of a car generator of a map section, by its index in the map.
/// </summary>
public interface ICarGeneratorEdit : IEdit
{
    /// <summary>
    /// The map section the car generator belongs to, its index counted within it.
    /// </summary>
    MapData Map { get; }
    int Index { get; }
}
