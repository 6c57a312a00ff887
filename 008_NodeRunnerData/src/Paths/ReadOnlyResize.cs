namespace NodeRunner.Data.Paths;

/// <summary>A read-only list over a snapshot's own copy of an area's nodes or links.</summary>
internal sealed class ReadOnlyResize<T>(T[] items) : System.Collections.ObjectModel.ReadOnlyCollection<T>(items);
