using NodeRunner.Data.Maps;

namespace NodeRunner.Editor;

/// <summary>
/// Spatial edit of a light of the shared light pool of a map section
/// (distant and lod), by its index in the pool.
/// </summary>
public interface ILodLightEdit : IEdit
{
    /// <summary>
    /// Distant and lod sections share one light pool, indexed together by Index.
    /// </summary>
    MapData Distant { get; }
    MapData Lod { get; }
    int Index { get; }
}
