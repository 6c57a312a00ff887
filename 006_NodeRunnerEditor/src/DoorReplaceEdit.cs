using System.Numerics;
using NodeRunner.Data.Maps;

namespace NodeRunner.Editor;

/// <summary>Changes what a set of doors are, and where.</summary>
/// <remarks>One edit, so one undo takes the whole group back rather than the doors one at a time.</remarks>
public sealed class DoorReplaceEdit : IEdit
{
    private readonly MapEntity[] _entities;
    private readonly uint[] _beforeTypes;
    /// <summary>
    /// Placements captured before Redo runs, in the same order as _entities and _beforeTypes.
    /// </summary>
    private readonly Placement[] _before;

    private DoorReplaceEdit(MapEntity[] entities, uint[] beforeTypes, Placement[] before, uint archetype, Placement[] after, string description)
    {
        _entities = entities;
        _beforeTypes = beforeTypes;
        _before = before;
        Archetype = archetype;
        After = after;
        Description = description;
    }

    public string Description { get; }
    /// <summary>
    /// Last() needs a non-empty array, which Apply guarantees.
    /// </summary>
    public MapEntity Subject => _entities.Last();
    public IEnumerable<MapEntity> Entities => _entities;
    public IReadOnlyList<MapEntity> Selection => _entities;

    /// <summary>The model the doors are changed to.</summary>
    public uint Archetype { get; }

    /// <summary>Where each of the doors goes.</summary>
    public IReadOnlyList<Placement> After { get; }

    /// <summary>Where a door of this archetype must stand for the opening to match the one it replaces.</summary>
    /// <remarks>The height is the difference of the models' lowest points; across, a rotating door keeps the edge on its hinge side and any other door
    /// its centre.</remarks>
    public static Placement Fit(MapEntity door, Archetype from, Archetype to, string toName)
    {
        var shape = DoorShape.Of(to, toName);
        // The hinge side is read from the new door's shape, and the edge on that side is lined up
        // with the old model's.
        var across = shape.Kind == DoorKind.Hinged
            ? shape.Side > 0 ? from.BoundsMin.X - to.BoundsMin.X : from.BoundsMax.X - to.BoundsMax.X
            : (from.BoundsMin.X + from.BoundsMax.X) / 2 - (to.BoundsMin.X + to.BoundsMax.X) / 2;
        var height = from.BoundsMin.Z - to.BoundsMin.Z;
        // The offset is in the door's local space, so it follows the door's rotation and scale.
        return new(Vector3.Transform(new(across, 0, height), door.Transform), door.Orientation, door.Scale);
    }

    /// <summary>Changes the doors to the archetype at the given placements, as one edit.</summary>
    public static DoorReplaceEdit Apply(IReadOnlyList<MapEntity> doors, uint archetypeHash, IReadOnlyList<Placement> after, string description)
    {
        // Every door needs exactly one placement, in the same order as the doors.
        if(doors.Count == 0 || doors.Count != after.Count || doors.Any(e => !ArchetypeEdit.CanChange(e)))
            throw new ArgumentException("Doors whose model cannot be changed.", nameof(doors));
        var edit = new DoorReplaceEdit(doors.ToArray(), doors.Select(e => e.ArchetypeHash).ToArray(), doors.Select(Placement.Of).ToArray(),
            archetypeHash, after.ToArray(), description);
        // The edit is already applied when it is returned, so callers must not run Redo again.
        edit.Redo();
        return edit;
    }

    public void Undo()
    {
        // Each door is undone on its own, setting the archetype before the placement, the same
        // order Redo uses.
        for(var i = 0; i < _entities.Length; i++)
        {
            _entities[i].SetArchetype(_beforeTypes[i]);
            _before[i].ApplyTo(_entities[i]);
        }
    }

    public void Redo()
    {
        for(var i = 0; i < _entities.Length; i++)
        {
            _entities[i].SetArchetype(Archetype);
            After[i].ApplyTo(_entities[i]);
        }
    }
}
