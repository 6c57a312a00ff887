using System.Collections.Generic;
using System.Numerics;
using WelreTo.Core.Mesh;
using WelreTo.Core.Scenes;

namespace WelreTo.Editor;

public sealed partial class EditorApp
{
    /// <summary>The undo stack, wired to snapshot the objects that are being edited.</summary>
    public UndoStack Undo
    {
        // Created lazily and wired to EditableNow, so snapshots cover only what can be edited at
        // the moment.
        get => undoStack ??= new UndoStack { Editable = EditableNow };
        // A replacement stack keeps its own Editable callback if it has one.
        set { undoStack = value; if (value is not null) value.Editable ??= EditableNow; }
    }
    /// <summary>What an undo may replace right now: the selected objects, the active object and those with a subobject selection, each with all of its descendants.</summary>
    private IEnumerable<SceneObject> EditableNow(Scene s)
    {
        var roots = new HashSet<int>(Selected);
        // A negative ActiveId means no active object.
        if (ActiveId >= 0) roots.Add(ActiveId); // the sole selection is not always in the HashSet
        // Objects with subobject selections are included even when they are not selected.
        foreach (var id in subSel.Keys) roots.Add(id);
        var list = new List<SceneObject>();
        foreach (int id in roots)
        {
            var o = s.Find(id); if (o is null) continue;
            list.Add(o);
            // Descendants go in as well because joins and root removals reparent children.
            list.AddRange(s.Descendants(o));
        }
        return list;
    }

}
