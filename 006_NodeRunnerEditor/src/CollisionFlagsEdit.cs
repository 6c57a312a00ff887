/*
 * Makes undoable changes to the flags of collision polygons, where a null flags value is passed to
 * SetFlags as it is. The constructor reads each polygon's present flags from CollisionEdits into
 * _before. Redo writes After and Undo writes _before, one polygon at a time. ToStates applies the
 * change at once, and Switch leaves the first Redo to its caller.
 */
using System.Collections.Generic;
using System.Linq;
using NodeRunner.Data.Collisions;
using NodeRunner.Data.Maps;
using NodeRunner.Editor.Localization;

namespace NodeRunner.Editor;

/// <summary>Flags of collision polygons.</summary>
public sealed class CollisionFlagsEdit : IEdit
{
    private readonly CollisionEdits _edits;
    /// <summary>
    /// Read in the constructor, before any Redo, so Undo restores what each polygon had when the
    /// edit was made.
    /// </summary>
    private readonly List<(CollisionPolygon, ushort? Flags)> _before = [];

    private CollisionFlagsEdit(CollisionEdits edits, string description,
        IReadOnlyList<(CollisionPolygon Polygon, ushort? Flags)> after)
    {
        _edits = edits;
        Description = description;
        After = after;
        foreach ((CollisionPolygon polygon, _) in after)
        {
            _before.Add((polygon, edits.FlagsOf(polygon.Path, polygon.Polygon)));
        }
    }

    /// <summary>Turning one on or off on each polygon, from what it is now.</summary>
    public static CollisionFlagsEdit Switch(CollisionEdits edits,
        IReadOnlyList<(CollisionPolygon Polygon, ushort Flags, ushort Original)> polygons, ushort flag, bool on,
        string name)
    {
        List<(CollisionPolygon, ushort?)> after = [.. polygons.Select(p =>
        {
            // The new value starts from the caller's p.Flags, not from CollisionEdits. For
            // example, flags 0x0005 with flag 0x0002 on give 0x0007, and flags 0x0005 with flag
            // 0x0004 off give 0x0001.
            ushort flags = on ? (ushort)(p.Flags | flag) : (ushort)(p.Flags & ~flag);
            // A result equal to Original is stored as null. For example, Original 0x0005 with
            // flags 0x0007 and flag 0x0002 turned off gives 0x0005, so the stored value is null.
            return (p.Polygon, flags == p.Original ? (ushort?)null : flags);
        })];
        return new CollisionFlagsEdit(edits,
            on ? Loc.L($"collision : {name} activé") : Loc.L($"collision : {name} désactivé"),
            after);
    }

    /// <summary>The states themselves, applied at once.</summary>
    public static CollisionFlagsEdit ToStates(CollisionEdits edits, string description,
        IReadOnlyList<(CollisionPolygon Polygon, ushort? Flags)> after)
    {
        CollisionFlagsEdit edit = new(edits, description, after);
        // Redo runs after the constructor has read _before, so the snapshot holds the old flags.
        edit.Redo();
        return edit;
    }

    public string Description { get; }
    public MapEntity? Subject => null;

    public IReadOnlyList<(CollisionPolygon Polygon, ushort? Flags)> After { get; }

    public void Redo()
    {
        foreach ((CollisionPolygon polygon, ushort? flags) in After)
        {
            _edits.SetFlags(polygon.Path, polygon.Polygon, flags);
        }
    }

    public void Undo()
    {
        foreach ((CollisionPolygon polygon, ushort? flags) in _before)
        {
            _edits.SetFlags(polygon.Path, polygon.Polygon, flags);
        }
    }
}
