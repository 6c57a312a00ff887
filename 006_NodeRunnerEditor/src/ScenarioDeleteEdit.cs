#nullable enable

using NodeRunner.Data.Maps;
using NodeRunner.Data.Scenarios;

namespace NodeRunner.Editor;

/// <summary>
/// Deleting a point records where it stood and what it held, so undoing puts the same point back
/// at the same index and in the same group.
/// </summary>
public sealed class ScenarioDeleteEdit : IEdit
{
    private readonly ScenarioSet _set;
    private readonly ScenarioRegion _region;
    private readonly int _group;

    private ScenarioDeleteEdit(ScenarioSet set, ScenarioRegion region, ScenarioPoint point, int index, int group, string description)
    {
        _set = set;
        _region = region;
        Point = point;
        Index = index;
        _group = group;
        Values = point.Values;
        Description = description;
    }

    public string Description { get; }
    public MapEntity? Subject => null;
    public ScenarioPoint Point { get; }
    public string RegionName => _region.Name;
    public int Index { get; }
    public ScenarioValues Values { get; }

    /// <summary>Deletes the point and records the step; null when the point no longer belongs to the set.</summary>
    public static ScenarioDeleteEdit? Apply(ScenarioSet set, ScenarioPoint point, string description)
    {
        if (point.Region is not { } region) return null;
        if (set.DeletePoint(point) is not var (index, group)) return null;
        return new ScenarioDeleteEdit(set, region, point, index, group, description);
    }

    public void Undo() => _set.InsertPoint(_region, Index, _group, Point, Values);
    public void Redo() => _set.DeletePoint(Point);
}
