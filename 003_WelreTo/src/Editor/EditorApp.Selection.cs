using WelreTo.Core.Mesh;
using WelreTo.Core.Scenes;

namespace WelreTo.Editor;

// Selection history: a change of selection alone is an undo step of its own, undone before the
// scene step it follows (Ctrl+Z first puts the previous selection back).
public sealed partial class EditorApp
{
    private SelState? selBase;

    private SelState CaptureSelection()
    {
        var cur = Scene.Find(ActiveId);
        return new SelState
        {
            Sel = new HashSet<int>(Selected), Active = ActiveId, Level = Level,
            Sub = cur != null && subSel.TryGetValue(cur.Id, out var s) ? s.Clone() : null,
            Stamp = Undo.LastStamp,
        };
    }

    private static bool SameSelection(SelState a, SelState b) =>
        a.Active == b.Active && a.Level == b.Level && a.Sel.SetEquals(b.Sel) && SameSub(a.Sub, b.Sub);

    // No sub-object selection and an empty one are the same, either way round.
    private static bool SameSub(PolySelection? a, PolySelection? b)
    {
        a ??= new PolySelection(); b ??= new PolySelection();
        return a.Verts.SetEquals(b.Verts) && a.Edges.SetEquals(b.Edges) && a.Faces.SetEquals(b.Faces);
    }

    private void RestoreSelection(SelState s)
    {
        Selected.Clear();
        foreach (int id in s.Sel) if (Scene.Find(id) != null) Selected.Add(id);
        ActiveId = Scene.Find(s.Active) != null ? s.Active : -1;
        Level = s.Level;
        if (s.Sub != null && ActiveId >= 0) subSel[ActiveId] = s.Sub.Clone();
        SelectionChanged();
        selBase = CaptureSelection();
    }

    /// <summary>Once a frame: a selection that differs from the last one seen becomes a step of
    /// the selection history.</summary>
    private void TrackSelection()
    {
        var now = CaptureSelection();
        if (selBase == null) { selBase = now; return; }
        if (SameSelection(now, selBase)) return;
        selUndo.Add(selBase);
        if (selUndo.Count > 200) selUndo.RemoveAt(0);
        selRedo.Clear();
        selBase = now;
    }

    /// <summary>Puts the previous selection back when it changed after the last scene step;
    /// false when there is none, so the scene step is undone instead.</summary>
    private bool UndoSelection()
    {
        TrackSelection();
        if (selUndo.Count == 0 || selUndo[^1].Stamp != Undo.LastStamp) return false;
        selRedo.Add(CaptureSelection());
        var s = selUndo[^1]; selUndo.RemoveAt(selUndo.Count - 1);
        RestoreSelection(s);
        SetStatus("Undo selection");
        return true;
    }

    private bool RedoSelection()
    {
        if (selRedo.Count == 0 || selRedo[^1].Stamp != Undo.LastStamp) return false;
        selUndo.Add(CaptureSelection());
        var s = selRedo[^1]; selRedo.RemoveAt(selRedo.Count - 1);
        RestoreSelection(s);
        SetStatus("Redo selection");
        return true;
    }

    /// <summary>After the scene itself changed (undo, redo, open): the selection now is the new
    /// starting point, and the selection steps of the scene before are dropped.</summary>
    private void ResetSelectionBaseline()
    {
        selUndo.Clear();
        selBase = CaptureSelection();
    }

    /// <summary>Whether an object is selected.</summary>
    private bool IsSelected(SceneObject o) => o != null && Selected.Contains(o.Id);

    /// <summary>The selected faces of the current object in edit mode; every face otherwise.</summary>
    private IEnumerable<int> SelFaces()
    {
        var o = Current;
        if (o?.Mesh == null) return Enumerable.Empty<int>();
        if (subSel.TryGetValue(o.Id, out var s) && s.Faces.Count > 0) return s.Faces;
        return Enumerable.Range(0, o.Mesh.Faces.Count);
    }

    /// <summary>True for the GTA types that stand at the top of an exported model (not its parts).</summary>
    private static bool IsGtaRoot(GtaObjectType t) =>
        t is GtaObjectType.Drawable or GtaObjectType.Model or GtaObjectType.MapObject or GtaObjectType.Prop or GtaObjectType.Mlo or GtaObjectType.Interior;
}
