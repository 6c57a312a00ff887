namespace NodeRunner.Editor;

/// <summary>How a spatial edit changed an element.</summary>
public enum ChangeKind
{
    /// <summary>
    /// The three spatial changes an element can go through in an edit.
    /// </summary>
    Added,
    Moved,
    Deleted
}
