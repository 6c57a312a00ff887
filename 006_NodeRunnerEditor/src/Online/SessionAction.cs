namespace NodeRunner.Editor.Online;

/// <summary>Kind of a session action applied to the document.</summary>
public enum SessionAction
{
    /// <summary>
    /// Edit, Undo or Redo, the action a session author applied to the document.
    /// </summary>
    Edit,
    Undo,
    Redo
}
