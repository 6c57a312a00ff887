using NodeRunner.Data.Maps;

namespace NodeRunner.Editor;

/// <summary>One undoable change. <see cref="Undo"/> must restore exactly what <see cref="Redo"/> did.</summary>
public interface IEdit
{
    string Description { get; }

    /// <summary>
    /// For history entries that correspond to map entities: the entity the selection follows. Edits that change
    /// model/shell state instead implement their own <see cref="Selection"/> override.
    /// </summary>
    MapEntity? Subject { get; }

    /// <summary>
    /// Entities this edit changed; used for the status bar count. Defaults to the subject.
    /// </summary>
    IEnumerable<MapEntity> Entities => Subject is { } s ? [s] : [];

    /// <summary>
    /// Entities that should follow this edit when it is undone or redone. Defaults to the subject, so an
    /// edit that changes selection/model state can override this instead of matching on its own type.
    /// </summary>
    IReadOnlyList<MapEntity> Selection => Subject is { } s ? [s] : [];

    void Undo();
    void Redo();
}

/// <summary>
/// Linear undo/redo history.
/// </summary>
/// <remarks>
/// <para>
/// Adding a new edit after an undo discards the "future" (the standard linear-history model – there is no
/// branching/undo tree here, and <see cref="ClearRedo"/> lets callers drop the redo stack on their own when a
/// later change makes the previously-undone edits invalid).
/// </para>
/// <para>
/// This also serves as a standard save/dirty tracker: <see cref="MarkSaved"/> records the current tip, and
/// <see cref="HasUnsavedChanges"/> compares the next-undo entry (or null when empty) against it, so undoing back
/// past a save point – or saving, undoing, then making a fresh edit on top of the same entry – is correctly
/// reported as unsaved.
/// </para>
/// </remarks>
public sealed class EditHistory
{
    /// <summary>
    /// Both lists are stacks with the top at the end; Add clears _undone, so redo is lost after any
    /// new edit.
    /// </summary>
    private readonly List<IEdit> _done = [];
    private readonly List<IEdit> _undone = [];
    /// <summary>
    /// Compared by reference; null means "saved with nothing applied", which is also the state
    /// after Clear.
    /// </summary>
    private IEdit? _savedTop;

    public bool CanUndo => _done.Count > 0;
    public bool CanRedo => _undone.Count > 0;
    public IEdit? NextUndo => _done.Count > 0 ? _done[^1] : null;
    public IEdit? NextRedo => _undone.Count > 0 ? _undone[^1] : null;
    public int Count => _done.Count;

    /// <summary>Applied edits, oldest first.</summary>
    public IReadOnlyList<IEdit> Done => _done;

    /// <summary>The edit that was next to undo when the history was last marked saved.</summary>
    public IEdit? SavedTop => _savedTop;

    /// <summary>Undone edits still recoverable with Redo, oldest first.</summary>
    public IReadOnlyList<IEdit> UndoneEdits => _undone;

    /// <summary>Every retained edit, applied ones then undone ones, oldest first.</summary>
    public IEnumerable<IEdit> All => _done.Concat(_undone);

    /// <summary>
    /// True when the history is not at the last-saved state. Undoing up to (but not past) the save point, or
    /// redoing back up to it, clears this – a stricter notion than "anything applied at all".
    /// </summary>
    public bool HasUnsavedChanges => !ReferenceEquals(NextUndo, _savedTop);

    public event Action<IEdit>? Added;
    public event Action<IEdit>? Undone;
    public event Action<IEdit>? Redone;

    /// <summary>
    /// Saving with an empty history stores null, so HasUnsavedChanges is false until the first Add.
    /// </summary>
    public void MarkSaved() => _savedTop = NextUndo;

    public void Add(IEdit edit)
    {
        // The edit is recorded as already applied; Add never calls Redo.
        _done.Add(edit);
        // Once cleared, a saved tip that was in the redo stack can never be reached again, so the
        // history stays unsaved until the next MarkSaved.
        _undone.Clear();
        Added?.Invoke(edit);
    }

    /// <summary>Drops the redo stack without recording anything.</summary>
    public void ClearRedo() => _undone.Clear();

    public IEdit? Undo()
    {
        if (_done.Count == 0) return null;
        var edit = _done[^1];
        // Removed before edit.Undo runs, so if it throws the edit is lost from both lists rather
        // than re-entered.
        _done.RemoveAt(_done.Count - 1);
        edit.Undo();
        _undone.Add(edit);
        Undone?.Invoke(edit);
        return edit;
    }

    public IEdit? Redo()
    {
        if (_undone.Count == 0) return null;
        var edit = _undone[^1];
        _undone.RemoveAt(_undone.Count - 1);
        // Redo follows the same order as Undo; a throw here drops the edit too.
        edit.Redo();
        _done.Add(edit);
        Redone?.Invoke(edit);
        return edit;
    }

    public void Clear()
    {
        _done.Clear();
        _undone.Clear();
        // Resetting the marker makes a cleared history report as saved.
        _savedTop = null;
    }
}
