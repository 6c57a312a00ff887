/*
 * Undoable steps on a map's timecycle zones, each addressing a zone by its index in
 * map.TimecycleModifiers. A replacement sets whole values, while add and delete only flip
 * IsDeleted through SetTimecycleModifier. Because of this the list never shrinks and an index
 * stays valid across any sequence of undo and redo. TimecycleEdit holds both values and applies
 * neither when it is constructed.
 */
namespace NodeRunner.Editor;

using System.IO;
using NodeRunner.Data.Maps;

/// <summary>A reversible replacement of one timecycle zone's values.</summary>
public sealed class TimecycleEdit(MapData map, int index, TimecycleModifier before,
    TimecycleModifier after, string description) : ITimecycleEdit
{
    public string Description { get; } = description;
    public MapEntity? Subject => null;
    public MapData Map { get; } = map;
    public int Index { get; } = index;
    public TimecycleModifier Before => before;
    public TimecycleModifier After => after;

    public void Undo() => Map.SetTimecycleModifier(Index, before);
    public void Redo() => Map.SetTimecycleModifier(Index, after);
}

/// <summary>Add a timecycle zone; Undo hides it, and its slot stays so later indices keep their identity.</summary>
public sealed class TimecycleAddEdit : ITimecycleEdit
{
    TimecycleAddEdit(MapData map, int index, string description)
    {
        Map = map;
        Index = index;
        Description = description;
    }

    public string Description { get; }
    public MapEntity? Subject => null;
    public MapData Map { get; }
    public int Index { get; }

    /// <summary>
    /// Reads the stored zone with IsDeleted cleared, so it describes the added zone even while the
    /// add is undone.
    /// </summary>
    public TimecycleModifier Zone => Map.TimecycleModifiers[Index] with { IsDeleted = false };

    public static TimecycleAddEdit Apply(MapData map, TimecycleModifier zone, string description)
    {
        // Stores a copy with SourceIndex -1 and IsDeleted cleared, whatever the given zone held;
        // the returned index is the one Undo and Redo use.
        int index = map.AddTimecycleModifier(zone with { SourceIndex = -1, IsDeleted = false });
        return new(map, index, description);
    }

    /// <summary>
    /// Rebuilds from the zone as it is now stored, not from a saved copy, so only the flag changes.
    /// </summary>
    public void Undo() => Map.SetTimecycleModifier(Index, Map.TimecycleModifiers[Index] with { IsDeleted = true });
    public void Redo() => Map.SetTimecycleModifier(Index, Map.TimecycleModifiers[Index] with { IsDeleted = false });
}

/// <summary>Delete a timecycle zone; Undo restores it in place.</summary>
public sealed class TimecycleDeleteEdit : ITimecycleEdit
{
    TimecycleDeleteEdit(MapData map, int index, string description)
    {
        Map = map;
        Index = index;
        Description = description;
    }

    public string Description { get; }
    public MapEntity? Subject => null;
    public MapData Map { get; }
    public int Index { get; }

    public static TimecycleDeleteEdit Apply(MapData map, int index, string description)
    {
        // A zone already deleted counts as not found, so one zone is never deleted twice.
        if (index < 0 || index >= map.TimecycleModifiers.Count || map.TimecycleModifiers[index].IsDeleted)
            throw new InvalidDataException("Timecycle zone not found here.");
        TimecycleDeleteEdit edit = new(map, index, description);
        // The delete itself runs through Redo, so applying and redoing take the same path.
        edit.Redo();
        return edit;
    }

    /// <summary>
    /// Only clears the flag; the zone comes back with whatever values it currently holds.
    /// </summary>
    public void Undo() => Map.SetTimecycleModifier(Index, Map.TimecycleModifiers[Index] with { IsDeleted = false });
    public void Redo() => Map.SetTimecycleModifier(Index, Map.TimecycleModifiers[Index] with { IsDeleted = true });
}
