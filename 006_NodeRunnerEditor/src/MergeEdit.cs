using NodeRunner.Data.Maps;

namespace NodeRunner.Editor;

/// <summary>
/// Bringing another map into ours in one step, where ctrl+Z puts it all back:
/// the placements that version moved, the objects it deleted, the objects only
/// it has —
/// the same thing the drag and delete commands do, just gathered, so it isn't
/// dozens of separate undos.
/// </summary>
public sealed class MergeEdit : IEdit
{
  private readonly MapLibrary _library;
  private readonly List<(MapEntity Entity, Placement Before, Placement After)> _moves;
  private readonly MapEntity[] _deleted;
  private readonly MapEntity[] _added;

  /// <summary>
  /// The lists are kept as given, not copied; Apply passes arrays and a list built for this edit
  /// alone.
  /// </summary>
  private MergeEdit(MapLibrary library, List<(MapEntity, Placement, Placement)> moves, MapEntity[] deleted, MapEntity[] added, string description)
  {
    _library = library;
    _moves = moves;
    _deleted = deleted;
    _added = added;
    Description = description;
  }

  public string Description { get; }
  public MapEntity? Subject => null;

  public IEnumerable<MapEntity> Entities
    => _moves.Select(m => m.Entity).Concat(_deleted).Concat(_added);

  /// <summary>
  /// Empty so that undoing or redoing a merge leaves nothing selected.
  /// </summary>
  public IReadOnlyList<MapEntity> Selection => Array.Empty<MapEntity>();
  public IReadOnlyList<(MapEntity Entity, Placement Before, Placement After)> Moves => _moves;
  public IReadOnlyList<MapEntity> Deleted => _deleted;
  public IReadOnlyList<MapEntity> Added => _added;

  /// <summary>Adds the other version's objects to <paramref name="addTo"/>, then applies the moves and deletions to ours.</summary>
  public static MergeEdit Apply(MapLibrary library, MergePlan plan, MapData? addTo,
    IReadOnlyList<MapEntity> added, string description)
  {
    // Before placements are captured here, ahead of any ApplyTo, so Undo restores what ours had.
    var moves = plan.Moves.Select(m => (m.Ours, Placement.Of(m.Ours), m.To)).ToList();
    // Without a target map the added objects are neither inserted nor recorded, so Undo and Redo
    // never touch them.
    if (addTo != null)
      foreach (MapEntity e in added)
        library.AddEntity(addTo, e);
    var edit = new MergeEdit(library, moves, plan.Deletions.ToArray(), addTo == null ? [] : added.ToArray(), description);
    foreach ((MapEntity entity, _, Placement to) in moves)
      to.ApplyTo(entity);
    // Deletions are marked deleted rather than removed, so Undo can bring back the same instances.
    library.SetDeleted(edit._deleted, true);
    return edit;
  }

  public void Undo()
  {
    foreach ((MapEntity entity, Placement before, _) in _moves)
      before.ApplyTo(entity);
    _library.SetDeleted(_deleted, false);
    // Added objects are hidden by the deleted flag, not removed from the map, so Redo can show the
    // same instances again.
    _library.SetDeleted(_added, true);
  }

  public void Redo()
  {
    foreach ((MapEntity entity, _, Placement after) in _moves)
      after.ApplyTo(entity);
    _library.SetDeleted(_deleted, true);
    _library.SetDeleted(_added, false);
  }
}
