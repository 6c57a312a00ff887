using NodeRunner.Data.Paths;

namespace NodeRunner.Editor;

/// <summary>Edit of a path node.</summary>
public interface IPathNodeEdit : IEdit
{
    /// <summary>
    /// The path node this edit acts on.
    /// </summary>
    PathNode Node { get; }
}
