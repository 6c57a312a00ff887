using NodeRunner.Data.Maps;

namespace NodeRunner.Editor;

/// <summary>An edit on the interior a tool object belongs to.</summary>
public interface IInteriorEdit
{
    /// <summary>
    /// The interior entity the tool object of this edit belongs to.
    /// </summary>
    MapEntity Interior { get; }
}
