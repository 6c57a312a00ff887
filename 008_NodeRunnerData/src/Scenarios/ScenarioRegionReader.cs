using System;

namespace NodeRunner.Data.Scenarios;

public interface IScenarioRegionReader
{
    /// <summary>
    /// The name is passed in with the bytes, so the region's name comes from the caller.
    /// </summary>
    ScenarioRegion Read(ReadOnlySpan<byte> data, string name);
}

/// <summary>
/// Kind tag on each <see cref="ScenarioRegionPoint"/>.
/// </summary>
public enum ScenarioCategory
{
    PedActivity = 0,
    PedSeated = 1,
    Vehicle = 2,
    Animal = 3,
    Other = 4,
}

/// <summary>
/// Where the (model, animSet) values of a record came from.
/// </summary>
public enum ScenarioModelSource
{
    Point = 0,
    Type = 1,
    Example = 2,
}
