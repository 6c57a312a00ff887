#nullable enable

using NodeRunner.Data.Maps;
using NodeRunner.Data.Scenarios;

namespace NodeRunner.Editor;

/// <summary>
/// A change to one scenario point's values, kept as the values before and after.
/// </summary>
public sealed class ScenarioEdit : IEdit
{
    private ScenarioSet _set;
    private ScenarioPoint _point;

    public ScenarioEdit(ScenarioSet set, ScenarioPoint point, ScenarioValues before, ScenarioValues after, string description)
    {
        _set = set;
        _point = point;
        Description = description;
        Before = before;
        After = after;
    }

    public string Description { get; }
    public MapEntity? Subject => null;
    public ScenarioPoint Point => _point;
    public ScenarioValues Before { get; }
    public ScenarioValues After { get; }

    public void Undo() => _set.SetValues(_point, Before);
    public void Redo() => _set.SetValues(_point, After);
}

/// <summary>
/// Adding a point records the point and where it was put, so undoing it removes
/// it again and redoing it puts the same point back at the same index.
/// </summary>
public sealed class ScenarioAddEdit : IEdit
{
    private readonly ScenarioSet _set;
    private readonly ScenarioRegion _region;
    private readonly int _index;

    private ScenarioAddEdit(ScenarioSet set, ScenarioRegion region, ScenarioPoint point, int templateIndex, string description)
    {
        _set = set;
        _region = region;
        Point = point;
        // The index is read as the point stands right after being added, so redo puts it back
        // where it first went.
        _index = point.Index;
        TemplateIndex = templateIndex;
        // Values are kept from the moment of adding, so redo restores these values even if a later
        // ScenarioEdit was undone in between.
        Values = point.Values;
        Description = description;
    }

    public string Description { get; }
    public MapEntity? Subject => null;
    public ScenarioPoint Point { get; }
    public string RegionName => _region.Name;
    public int Index => _index;
    public int TemplateIndex { get; }
    public ScenarioValues Values { get; }

    /// <summary>
    /// Adds a point to the region, at the given index when there is one, and
    /// records the step.
    /// </summary>
    public static ScenarioAddEdit Apply(ScenarioSet set, ScenarioRegion region, ScenarioValues values,
                                        ScenarioPoint? template, string description, int? index = null)
    {
        // With no template, -1 is recorded as the template index.
        int templateIndex = template?.Index ?? -1;
        ScenarioPoint point = set.AddPoint(region, values, template, index);
        return new ScenarioAddEdit(set, region, point, templateIndex, description);
    }

    public void Undo() => _set.DeletePoint(Point);
    /// <summary>
    /// Redo puts back the same point object rather than a new one, so other edits that hold this
    /// point still refer to it; -1 is passed where Apply had a template.
    /// </summary>
    public void Redo() => _set.InsertPoint(_region, _index, -1, Point, Values);
}
