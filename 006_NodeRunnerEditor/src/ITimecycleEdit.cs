using NodeRunner.Data.Maps;

namespace NodeRunner.Editor;

/// <summary>
/// Spatial edit of a timecycle modifier of a map section, by its index in
/// the map.
/// </summary>
public interface ITimecycleEdit : IEdit
{
    /// <summary>
    /// The map section holding the timecycle modifier, its index counted within it.
    /// </summary>
    MapData Map { get; }
    int Index { get; }
}
