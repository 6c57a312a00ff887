namespace WelreTo.Core.Tools.Modular;

using System;
using System.Collections.Generic;
using System.Numerics;
using System.Linq;

/// <summary>The shell check: what the scene says about ONE modular interior, as lists.
/// Errors break the shell (or the game), warnings are for a human to glance at. Pure: the
/// Blender side shows it in an info block and a menu item, without parsing text.</summary>
public sealed class ModularReport
{
    public List<string> Errors = new();
    public List<string> Warnings = new();
    public List<string> Info = new();

    public bool Ok => Errors.Count == 0;

    /// <summary>Checks every prop item against the shell's rooms and doors, and settles the sets:
    /// a prop going through a wall, outside the shell or blocking a door is an error, a prop with no
    /// collision of its own (or none known yet) is a warning, and a declared set with nothing in it too.</summary>
    public static ModularReport Run(
        IReadOnlyList<(PlacedItem Item, bool? HasColl, bool WideCouldFit)> items, IReadOnlyList<ShellRoom> rooms,
        IReadOnlyList<ShellDoor> doors, IEnumerable<string> declaredSets)
    {
        var r = new ModularReport();
        // Without rooms every placement check is skipped below, so this error stands in for all of
        // them.
        if (rooms.Count == 0) r.Errors.Add("No room in the scene: build or import the shell first.");
        foreach (var (it, coll, could) in items)
        {
            var wall = rooms.Count > 0 ? ModularCheck.Check(it, rooms, doors) : PlaceProblem.None;
            if ((wall & (PlaceProblem.CrossesWall | PlaceProblem.OutsideShell)) != 0)
                r.Errors.Add(it.Name + ": " + ModularCheck.Describe(wall & ~PlaceProblem.BlocksDoor));
            if ((wall & PlaceProblem.BlocksDoor) != 0)
                r.Errors.Add(it.Name + ": blocks a door");
            // Items flagged WideCouldFit get neither collision warning.
            if (coll == false && !could) r.Warnings.Add(it.Name + ": no collision of its own (Collision tab: add a box)");
            if (coll == null && !could) r.Warnings.Add(it.Name + ": collision not known yet");
        }
        // Set names compare case-insensitively, so "Bed" and "bed" count as one set.
        var used = items.Select(x => x.Item.Set).Where(s => !string.IsNullOrWhiteSpace(s)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var s in declaredSets.Where(s => !string.IsNullOrWhiteSpace(s)))
            if (!used.Contains(s)) r.Warnings.Add($"Entity set '{s}' is empty");
        // Prop count includes shell items with an empty set.
        r.Info.Add($"{items.Count} prop(s), {used.Count} entity set(s) used, {rooms.Count} room(s), {doors.Count} door(s).");
        return r;
    }
}
