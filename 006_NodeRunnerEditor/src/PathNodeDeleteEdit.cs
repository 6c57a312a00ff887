/*
 * Records undoable edits to an AI path network: deleting a node or a link, adding a node
 * (optionally linked at once), adding a link and changing a link's lane counts. Each edit is built
 * only through its static Apply, which makes the change on the PathNetwork first and keeps the
 * before and after PathAreasState the network hands back. The constructors are private, so an edit
 * object exists only for a change that was actually made. Undo and Redo then just pass one of
 * those stored states to Restore.
 */
using System.Numerics;
using NodeRunner.Data.Maps;
using NodeRunner.Data.Paths;

namespace NodeRunner.Editor;

/// <summary>
///     Delete one AI path position and every link it has, as one edit.
///     Undo and redo re-apply the recorded before and after states.
/// </summary>
public sealed class PathNodeDeleteEdit : IPathNodeEdit
{
  private readonly PathAreasState _after;
  private readonly PathAreasState _before;
  private readonly PathNetwork _network;

  private PathNodeDeleteEdit(PathNetwork network, PathNode node, PathNodeId id,
                             PathAreasState before, PathAreasState after, string description)
  {
    _network = network;
    Node = node;
    Id = id;
    (_before, _after) = (before, after);
    Description = description;
  }

  public string Description { get; }

  /// <summary>
  /// Path edits touch no map entity, so there is nothing for the inspector to follow.
  /// </summary>
  public MapEntity? Subject => null;

  public PathNode Node { get; }

  public PathNodeId Id { get; }

  public static PathNodeDeleteEdit? Apply(PathNetwork network, PathNode node, string description)
  {
    // The id is read before the delete, so the edit keeps the value the node had while it was
    // still in the network.
    PathNodeId id = node.Id;
    // If DeleteNode's result does not deconstruct into a before and after pair, no edit is created
    // and the caller gets null.
    if (network.DeleteNode(node) is not var (before, after)) return null;

    return new PathNodeDeleteEdit(network, node, id, before, after, description);
  }

  public void Undo() => _network.Restore(_before);
  public void Redo() => _network.Restore(_after);
}

/// <summary>
/// Removes the link between two path nodes as one reversible step, keeping both ends for callers to
/// inspect.
/// </summary>
public sealed class PathLinkDeleteEdit : IPathNodeEdit
{
  private readonly PathAreasState _after;
  private readonly PathAreasState _before;
  private readonly PathNetwork _network;

  private PathLinkDeleteEdit(PathNetwork network, PathNode node, PathNode other,
                             PathAreasState before, PathAreasState after, string description)
  {
    _network = network;
    Node = node;
    Other = other;
    (_before, _after) = (before, after);
    Description = description;
  }

  public string Description { get; }

  public MapEntity? Subject => null;

  public PathNode Node { get; }

  public PathNode Other { get; }

  public static PathLinkDeleteEdit? Apply(PathNetwork network, PathNode node, PathNode other, string description)
  {
    // As with node deletion, a result that is not a before and after pair yields null and no edit.
    if (network.DeleteLink(node, other) is not var (before, after)) return null;

    return new PathLinkDeleteEdit(network, node, other, before, after, description);
  }

  public void Undo() => _network.Restore(_before);
  public void Redo() => _network.Restore(_after);
}

/// <summary>
/// Adds a path node and, when asked, links it to an existing node, all as one undo step.
/// </summary>
public sealed class PathNodeAddEdit : IPathNodeEdit
{
  private readonly PathNetwork _network;
  /// <summary>
  /// Holds one before and after pair per network call, in call order: the node add first, then the
  /// link if there was one.
  /// </summary>
  private readonly List<(PathAreasState Before, PathAreasState After)> _steps;

  private PathNodeAddEdit(PathNetwork network, PathNode node,
                          List<(PathAreasState, PathAreasState)> steps, string description)
  {
    _network = network;
    Node = node;
    _steps = steps;
    Description = description;
  }

  public string Description { get; }

  public MapEntity? Subject => null;

  public PathNode Node { get; }

  /// <summary>
  /// Read live from the node, unlike Values and Position, which keep the arguments given to Apply.
  /// </summary>
  public bool Pedestrian => Node.IsPedestrian;

  public PathNodeValues Values { get; private init; }

  public uint StreetName => Node.StreetNameHash;

  public Vector3 Position { get; private init; }

  public PathNodeId? LinkedTo { get; private init; }

  public int LanesForward { get; private init; }

  public int LanesBackward { get; private init; }

  public static PathNodeAddEdit? Apply(PathNetwork network, Vector3 position, bool pedestrian,
                                       PathNodeValues values, uint streetName, PathNode? linkTo,
                                       int lanesForward, int lanesBackward, string description)
  {
    // Captured before AddNode, so the link target's id is recorded as it stood at the time of the
    // call.
    PathNodeId? linkedTo = linkTo?.Id;
    if (network.AddNode(position, pedestrian, values, streetName) is not var (node, beforeAdd, afterAdd))
      return null;

    // The node add is always the first step, so Undo ends by restoring the state from before the
    // node existed.
    List<(PathAreasState, PathAreasState)> steps = [(beforeAdd, afterAdd)];
    if (linkTo != null)
    {
      if (network.AddLink(node, linkTo, lanesForward, lanesBackward) is { } step)
        steps.Add(step);
      else
      {
        // Roll back the node too, so a failed link leaves no stranded
        // position behind
        network.Restore(beforeAdd);
        return null;
      }
    }

    // The init properties record the inputs Apply was given, so callers can read what the edit was
    // made with.
    return new PathNodeAddEdit(network, node, steps, description)
           {
             Values = values,
             Position = position,
             LinkedTo = linkedTo,
             LanesForward = lanesForward,
             LanesBackward = lanesBackward
           };
  }

  public void Undo()
  {
    // Walks the steps backwards so the link is undone before the node. For a linked add this
    // restores the link's before state, then the node's before state.
    for (int i = _steps.Count - 1; i >= 0; i--)
      _network.Restore(_steps[i].Before);
  }

  public void Redo()
  {
    // Replays the steps forward, the node's after state first and the link's last.
    foreach ((PathAreasState _, PathAreasState after) in _steps)
      _network.Restore(after);
  }
}

/// <summary>
/// Adds a link between two existing nodes with the given lane counts, kept for callers.
/// </summary>
public sealed class PathLinkAddEdit : IPathNodeEdit
{
  private readonly PathAreasState _after;
  private readonly PathAreasState _before;
  private readonly PathNetwork _network;

  private PathLinkAddEdit(PathNetwork network, PathNode node, PathNode other, int forward,
                          int backward, PathAreasState before, PathAreasState after, string description)
  {
    _network = network;
    Node = node;
    Other = other;
    LanesForward = forward;
    LanesBackward = backward;
    (_before, _after) = (before, after);
    Description = description;
  }

  public string Description { get; }

  public MapEntity? Subject => null;

  public PathNode Node { get; }

  public PathNode Other { get; }

  public int LanesForward { get; }

  public int LanesBackward { get; }

  public static PathLinkAddEdit? Apply(PathNetwork network, PathNode node, PathNode other,
                                       int lanesForward, int lanesBackward, string description)
  {
    // The same lane counts are passed to the network and stored on the edit.
    if (network.AddLink(node, other, lanesForward, lanesBackward) is not var (before, after)) return null;

    return new PathLinkAddEdit(network, node, other, lanesForward, lanesBackward, before, after, description);
  }

  public void Undo() => _network.Restore(_before);
  public void Redo() => _network.Restore(_after);
}

/// <summary>
/// Changes the lane counts of an existing link. The counts stored are the new ones; the old ones
/// live only in the before state.
/// </summary>
public sealed class PathLinkLanesEdit : IPathNodeEdit
{
  private readonly PathAreasState _after;
  private readonly PathAreasState _before;
  private readonly PathNetwork _network;

  private PathLinkLanesEdit(PathNetwork network, PathNode node, PathNode other, int forward,
                            int backward, PathAreasState before, PathAreasState after, string description)
  {
    _network = network;
    Node = node;
    Other = other;
    LanesForward = forward;
    LanesBackward = backward;
    (_before, _after) = (before, after);
    Description = description;
  }

  public string Description { get; }

  public MapEntity? Subject => null;

  public PathNode Node { get; }

  public PathNode Other { get; }

  public int LanesForward { get; }

  public int LanesBackward { get; }

  public static PathLinkLanesEdit? Apply(PathNetwork network, PathNode node, PathNode other,
                                         int lanesForward, int lanesBackward, string description)
  {
    if (network.SetLinkLanes(node, other, lanesForward, lanesBackward) is not var (before, after)) return null;

    return new PathLinkLanesEdit(network, node, other, lanesForward, lanesBackward, before, after, description);
  }

  public void Undo() => _network.Restore(_before);
  public void Redo() => _network.Restore(_after);
}
