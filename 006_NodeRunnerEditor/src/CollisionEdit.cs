/*
 * Makes undoable changes to whether collision polygons are removed and to their material, possibly
 * across several mesh paths. The constructor copies each polygon's current state from the shared
 * CollisionEdits into _before, and a factory then fills _after. Undo and Redo each replay one of
 * these lists through Apply. ToStates applies the change at once, while Remove and SetMaterial
 * only build the lists and leave the first Redo to the caller.
 */
using System.Collections.Generic;
using System.Linq;
using NodeRunner.Data.Collisions;
using NodeRunner.Data.Maps;
using NodeRunner.Editor.Localization;

namespace NodeRunner.Editor;

/// <summary>
/// Removal and material of collision polygons.
/// </summary>
public sealed class CollisionEdit : IEdit
{
    private readonly CollisionEdits _edits;
    /// <summary>
    /// Filled in the constructor, before anything is applied, so Undo writes back the removed flag
    /// and material each polygon had then, a null material included.
    /// </summary>
    private readonly List<(CollisionPolygon, bool Removed, byte? Material)> _before = [];
    private readonly List<(CollisionPolygon, bool Removed, byte? Material)> _after = [];

    private CollisionEdit(CollisionEdits edits, string description, IReadOnlyList<CollisionPolygon> polygons)
    {
        _edits = edits;
        Description = description;
        Polygons = polygons;
        foreach (CollisionPolygon polygon in polygons)
        {
            _before.Add((polygon, edits.IsRemoved(polygon.Path, polygon.Polygon),
                edits.MaterialOf(polygon.Path, polygon.Polygon)));
        }
    }

    /// <summary>The states themselves, applied at once.</summary>
    public static CollisionEdit ToStates(CollisionEdits edits, string description,
        IReadOnlyList<(CollisionPolygon Polygon, bool Removed, byte? Material)> after)
    {
        // The constructor takes the snapshot here, before Redo below changes anything, so the
        // order of these two steps matters.
        CollisionEdit edit = new(edits, description, [.. after.Select(a => a.Polygon)]);
        edit._after.AddRange(after);
        edit.Redo();
        return edit;
    }

    /// <summary>Removing is undone by putting them back.</summary>
    public static CollisionEdit Remove(CollisionEdits edits, IReadOnlyList<CollisionPolygon> polygons)
    {
        // A list of exactly one polygon gets the singular text; any other count, zero included,
        // gets the plural text with the count in it.
        CollisionEdit edit = new(edits,
            polygons.Count == 1
                ? Loc.L("supprimer une surface de collision")
                : Loc.L($"supprimer {polygons.Count} surfaces de collision"), polygons);
        // Each after-state keeps the material read into _before and only sets Removed, so Redo
        // leaves materials as they were.
        foreach ((CollisionPolygon polygon, _, byte? material) in edit._before)
        {
            edit._after.Add((polygon, true, material));
        }

        return edit;
    }

    public static CollisionEdit SetMaterial(CollisionEdits edits, IReadOnlyList<CollisionPolygon> polygons,
        byte material, string name)
    {
        CollisionEdit edit = new(edits, Loc.L($"matériau de collision : {name}"), polygons);
        // Keeps each polygon's removed flag from _before, so SetMaterial does not bring back a
        // removed polygon.
        foreach ((CollisionPolygon polygon, bool removed, _) in edit._before)
        {
            edit._after.Add((polygon, removed, material));
        }

        return edit;
    }

    public string Description { get; }
    public MapEntity? Subject => null;

    public IReadOnlyList<CollisionPolygon> Polygons { get; }

    public IReadOnlyList<(CollisionPolygon Polygon, bool Removed, byte? Material)> After => _after;

    public void Undo() => Apply(_before);

    public void Redo() => Apply(_after);

    /// <summary>
    /// Groups by path, so each path gets one SetRemoved call for the polygons to remove and one for
    /// those to keep, then a SetMaterial call per polygon. For example, A#1 removed, A#2 kept and
    /// B#5 removed give SetRemoved(A,[1],true), SetRemoved(A,[2],false), SetRemoved(B,[5],true) and
    /// SetRemoved(B,[],false).
    /// </summary>
    private void Apply(List<(CollisionPolygon Polygon, bool Removed, byte? Material)> states)
    {
        foreach (IGrouping<string, (CollisionPolygon Polygon, bool Removed, byte? Material)> group in
                 states.GroupBy(s => s.Polygon.Path))
        {
            // This call is made even when the group has no polygons of that kind, and then gets an
            // empty sequence.
            _edits.SetRemoved(group.Key, group.Where(s => s.Removed).Select(s => s.Polygon.Polygon), true);
            _edits.SetRemoved(group.Key, group.Where(s => !s.Removed).Select(s => s.Polygon.Polygon), false);
            foreach ((CollisionPolygon polygon, _, byte? material) in group)
            {
                _edits.SetMaterial(group.Key, polygon.Polygon, material);
            }
        }
    }
}
