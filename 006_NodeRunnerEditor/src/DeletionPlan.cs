using NodeRunner.Data.Maps;

namespace NodeRunner.Editor;

/// <summary>
/// What removing an entity entails. Deleting an entity means taking its whole subtree with it, and
/// the edit has to know all of that to undo it - but the prompt needs the same list, so it is
/// computed once and shared between the two.
/// </summary>
public sealed class DeletionPlan
{
    /// <summary>
    /// Everything that leaves the level, including the entity itself.
    /// </summary>
    public required IReadOnlyList<MapEntity> Entities { get; init; }

    /// <summary>
    /// Placements of a removed definition. They are separate from <see cref="Targets"/> because they
    /// are not on that list's tree - they belong to a definition and are removed with it.
    /// </summary>
    public IReadOnlyList<MapEntity> Copies { get; init; } = [];

    /// <summary>The entities that were in the selection (minus duplicates).</summary>
    public required IReadOnlyList<MapEntity> Targets { get; init; }

    /// <summary>The subtree each target dragged along, not counting the target itself.</summary>
    public required IReadOnlyList<MapEntity> Children { get; init; }

    /// <summary>Parents left empty by the removal and removed with it. Empty containers are pointless.</summary>
    public required IReadOnlyList<MapEntity> Parents { get; init; }

    /// <summary>
    /// Parents the removal crosses but does not empty. They stay, and so would be left holding
    /// entities whose placement, physics and streaming the removed entity used to supply. The prompt
    /// asks about these.
    /// </summary>
    public required IReadOnlyList<MapEntity> KeptParents { get; init; }

    /// <summary>
    /// Entities with an Interior are left out, so only maps holding entities placed directly on
    /// them are reported.
    /// </summary>
    public IEnumerable<MapData> Maps => Entities.Where(e => e.Interior == null).Select(e => e.Map).OfType<MapData>().Distinct();

    /// <summary>The one entity the prompt talks about - the last of <see cref="Targets"/>.</summary>
    public MapEntity Target => Targets[^1];

    public static DeletionPlan For(MapEntity target) => For([target]);

    /// <summary>
    /// Plans the removal of several entities at once - a rubber band rarely selects one. An entity
    /// that is both a target and in another target's subtree is listed once, so undo does not
    /// restore an entity twice.
    /// </summary>
    public static DeletionPlan For(IReadOnlyList<MapEntity> targets)
    {
        if (targets.Count == 0) throw new ArgumentException("Nothing to delete.", nameof(targets));
        if (targets.Any(t => !t.CanDelete)) throw new InvalidOperationException("These objects cannot be deleted.");

        var going = new HashSet<MapEntity>();
        // HashSet.Add returns false for a repeat, so this keeps the first occurrence of each
        // target in selection order; Target is the last of these.
        var targetList = targets.Where(going.Add).ToList();

        var children = new List<MapEntity>();
        var copies = new List<MapEntity>();
        foreach (var target in targetList)
        {
            // A definition takes its placements with it.
            if (target.Definition is { } definition)
                copies.AddRange(definition.Copies.Where(c => !c.IsDeleted && going.Add(c)));
            else
                AddChildren(target, children, going);
        }

        // A parent that those removals empty goes too - it was a container, and an empty container
        // is not worth keeping. But a parent the removal merely crosses the middle of is wrong to
        // delete: it still has siblings, and the container is not thrown away because you got rid
        // of one of its children. What those siblings lose is the placement, physics and streaming
        // the removed entity used to supply, so the plan reports them and the prompt asks.
        var parents = new List<MapEntity>();
        var keptParents = new List<MapEntity>();
        foreach (var target in targetList)
        {
            var newlyEmpty = target.Parent;
            // Stops at a parent already deleted or already going, so a shared ancestor is added to
            // Parents only once.
            while (newlyEmpty is { IsDeleted: false } && !going.Contains(newlyEmpty))
            {
                // A parent counts as emptied only when every child is either deleted already or in
                // this plan; one live sibling keeps it.
                if (newlyEmpty.Children.All(c => c.IsDeleted || going.Contains(c)))
                {
                    parents.Add(newlyEmpty);
                    going.Add(newlyEmpty);
                    // Emptying a parent can empty its own parent, so the walk climbs until it
                    // finds a parent that still has a live child.
                    newlyEmpty = newlyEmpty.Parent;
                    continue;
                }
                if (!keptParents.Contains(newlyEmpty))
                    keptParents.Add(newlyEmpty);
                break;
            }
        }

        // A target's parent can be kept by one target's walk and then emptied by a later target's
        // walk; this drops it from the kept list so it is not both removed and asked about.
        keptParents.RemoveAll(going.Contains);

        return new DeletionPlan
        {
            Targets = targetList,
            Children = children,
            Copies = copies,
            Parents = parents,
            KeptParents = keptParents,
            Entities = targetList.Concat(children).Concat(copies).Concat(parents).ToList(),
        };
    }

    private static void AddChildren(MapEntity entity, List<MapEntity> into, HashSet<MapEntity> going)
    {
        foreach (var child in entity.Children)
        {
            // Already-deleted children stay out of the plan, so undo never restores what an
            // earlier edit removed; going.Add also stops a child from being listed twice.
            if (child.IsDeleted || !going.Add(child)) continue;
            into.Add(child);
            AddChildren(child, into, going);
        }
    }
}


public sealed class DeleteEdit(MapLibrary library, DeletionPlan plan, string description) : IEdit
{
    public string Description { get; } = description;

    /// <summary>The entity the user pointed at.</summary>
    public MapEntity Subject => plan.Target;
    public IEnumerable<MapEntity> Entities => plan.Entities;
    public IReadOnlyList<MapEntity> Selection => plan.Targets;
    public DeletionPlan Plan => plan;

    public static DeleteEdit Apply(MapLibrary library, DeletionPlan plan, string description)
    {
        var edit = new DeleteEdit(library, plan, description);
        // The edit is applied as it is built, so a returned edit is always in the redone state.
        edit.Redo();
        return edit;
    }

    /// <summary>
    /// Undo and redo act on the same list, so redo after undo removes exactly what undo restored.
    /// </summary>
    public void Undo() => library.SetDeleted(plan.Entities, false, countAsDeleted: true);
    public void Redo() => library.SetDeleted(plan.Entities, true, countAsDeleted: true);
}
