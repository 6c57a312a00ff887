using System.Numerics;
using NodeRunner.Data.Maps;

namespace NodeRunner.Editor;

/// <summary>
///     An entity's placement at one instant. It covers position,
///     orientation and scale together, because a move, rotate and scale tool
///     all reshape it and undo should treat the whole as one step.
/// </summary>
public readonly record struct Placement(Vector3 Position, Quaternion Orientation, Vector3 Scale)
{
  /// <summary>The entity's current placement.</summary>
  public static Placement Of(MapEntity entity) => new(entity.Position, entity.Orientation, entity.Scale);

  /// <summary>Write this placement back onto the entity.</summary>
  public void ApplyTo(MapEntity entity) => entity.SetPlacement(Position, Orientation, Scale);

  /// <summary>
  ///     The transform this placement produces for a model - what the
  ///     renderer draws it with.
  /// </summary>
  public Matrix4x4 Transform =>
    Matrix4x4.CreateScale(Scale) *
    Matrix4x4.CreateFromQuaternion(Orientation) *
    Matrix4x4.CreateTranslation(Position);
}

/// <summary>
///     One change to a map entity's placement, reversible. Recording both ends
///     keeps history exact.
/// </summary>
public sealed class PlacementEdit(MapEntity entity, Placement before, Placement after, string description) : IEdit
{
  public string Description { get; } = description;

  public MapEntity? Subject => entity;

  /// <summary>The entity the placement belongs to.</summary>
  public MapEntity Entity => entity;

  public Placement Before { get; } = before;
  public Placement After { get; } = after;

  /// <summary>
  ///     A physics step the gesture also took, in the same undo step. The
  ///     history applies and reverts it with the placement, so a whole move or
  ///     rotate still reads as one entry.
  /// </summary>
  public CollisionMoveEdit? Collision { get; set; }

  public void Undo()
  {
    // Undo reverts the physics step before the placement, the reverse of Redo, so each step is
    // undone against the state it was applied to.
    Collision?.Undo();
    Before.ApplyTo(entity);
  }

  public void Redo()
  {
    // The placement goes first, then the physics step, matching the order the gesture took them.
    After.ApplyTo(entity);
    Collision?.Redo();
  }
}

/// <summary>
///     Several entities' placements changed as one gesture, which undo treats
///     as one step: box-moving a whole cluster of props is one undo, not one
///     per prop.
/// </summary>
public sealed class GroupPlacementEdit(IReadOnlyList<MapEntity> entities, IReadOnlyList<Placement> before,
                                       IReadOnlyList<Placement> after, string description) : IEdit
{
  public string Description { get; } = description;

  /// <summary>The entity the inspector follows: the last one in the group.</summary>
  public MapEntity? Subject => entities[^1];

  /// <summary>Every entity moved.</summary>
  public IEnumerable<MapEntity> Entities => entities;

  /// <summary>The moved entities, so the rest of its selection can be kept.</summary>
  public IReadOnlyList<MapEntity> Selection => entities;

  /// <summary>Each entity's placement before, in the same order as the entities.</summary>
  public IReadOnlyList<Placement> Before { get; } = before;

  /// <summary>Each entity's placement after, in the same order as the entities.</summary>
  public IReadOnlyList<Placement> After { get; } = after;

  /// <summary>A physics step the group move also took, in the same undo step.</summary>
  public CollisionMoveEdit? Collision { get; set; }

  public void Undo()
  {
    // Undo reverts the physics step before the placements, mirroring Redo.
    Collision?.Undo();
    Apply(Before);
  }

  public void Redo()
  {
    Apply(After);
    Collision?.Redo();
  }

  private void Apply(IReadOnlyList<Placement> placements)
  {
    // Before and After must have at least as many entries as the entity list and be in the same
    // order, or the wrong entity receives a placement or the index runs out of range.
    for (int i = 0; i < entities.Count; i++) placements[i].ApplyTo(entities[i]);
  }
}

/// <summary>
///     Move, rotate and scale a selection about its own pivot, so the group
///     keeps its shape: the line behind a rotation is through the middle of
///     the selection, not through each prop's own anchor.
/// </summary>
public static class GroupTransform
{
  /// <summary>
  ///     The middle of the selection's positions: the centre of its total
  ///     extent rather than its average, so a tight cluster at one end of a
  ///     line does not drag the centre toward it.
  /// </summary>
  public static Vector3 Pivot(IEnumerable<Vector3> positions)
  {
    // The bounds start inverted, so the first position replaces both of them.
    Vector3 low = new(float.MaxValue);
    Vector3 high = new(float.MinValue);
    foreach (Vector3 position in positions)
    {
      low = Vector3.Min(low, position);
      high = Vector3.Max(high, position);
    }

    // With no positions, low stays above high and the pivot falls back to the origin. Example:
    // positions at x 0, 1 and 10 give a pivot at x 5, where their average would be about 3.7.
    return low.X <= high.X ? (low + high) * 0.5f : Vector3.Zero;
  }

  /// <summary>One entity's placement moved by <paramref name="delta" />.</summary>
  public static Placement Move(Placement start, Vector3 delta) => start with { Position = start.Position + delta };

  /// <summary>
  ///     One entity's placement turned about the pivot: its position travels
  ///     around it, and its own orientation turns by the same amount, so each
  ///     prop keeps its facing within the group.
  /// </summary>
  public static Placement Rotate(Placement start, Vector3 pivot, Quaternion turn) => new(
    pivot + Vector3.Transform(start.Position - pivot, turn),
    Quaternion.Normalize(Quaternion.Concatenate(start.Orientation, turn)), start.Scale);

  /// <summary>
  ///     One entity's placement scaled about the pivot: its distance from it
  ///     and its own scale grow along the ground by the horizontal factor and
  ///     upward by the vertical one.
  /// </summary>
  public static Placement Scale(Placement start, Vector3 pivot, float horizontal, float vertical)
  {
    // Z is treated as up, so the vertical factor applies to Z alone. Example: horizontal 2 and
    // vertical 1 double the X and Y offsets from the pivot and leave heights unchanged.
    Vector3 factor = new(horizontal, horizontal, vertical);
    return new Placement(pivot + (start.Position - pivot) * factor, start.Orientation, start.Scale * factor);
  }
}

/// <summary>
///     An entity's orientation as 3-axis Euler angles, the way a level
///     designer reads a prop, where the quaternion is what the map stores.
/// </summary>
public static class EulerAngles
{
  private const float ToDegrees = 180f / MathF.PI;

  /// <summary>A quaternion as degrees about the X, Y and Z axes.</summary>
  public static Vector3 FromQuaternion(Quaternion q)
  {
    float yaw = MathF.Atan2(2 * (q.W * q.X + q.Y * q.Z), 1 - 2 * (q.X * q.X + q.Y * q.Y));
    // The clamp keeps Asin within its domain when rounding pushes the argument just past 1, near
    // straight up or down.
    float pitch = MathF.Asin(Math.Clamp(2 * (q.W * q.Y - q.Z * q.X), -1, 1));
    float roll = MathF.Atan2(2 * (q.W * q.Z + q.X * q.Y), 1 - 2 * (q.Y * q.Y + q.Z * q.Z));
    // Adding zero turns a negative zero into positive zero, so a reading shows 0 rather than -0.
    return new Vector3(yaw, pitch, roll) * ToDegrees + Vector3.Zero;
  }

  /// <summary>
  ///     Degrees as a quaternion: the three turns composed in the order a
  ///     rotation applies, about the body's own axes.
  /// </summary>
  public static Quaternion ToQuaternion(Vector3 degrees)
  {
    // Dividing by the degree factor converts degrees back to radians.
    Vector3 r = degrees / ToDegrees;
    return Quaternion.Normalize(
      Quaternion.CreateFromAxisAngle(Vector3.UnitZ, r.Z) *
      Quaternion.CreateFromAxisAngle(Vector3.UnitY, r.Y) *
      Quaternion.CreateFromAxisAngle(Vector3.UnitX, r.X));
  }
}

/// <summary>
///     How a placement's ground height stacks up against the collision loaded
///     with the map - the check behind the placement warning.
/// </summary>
public static class PlacementCheck
{
  /// <summary>
  ///     Up to this gap above the nearest surface below a point the placement
  ///     rests on it rather than floating.
  /// </summary>
  public const float MaxGap = 1f;

  /// <summary>
  ///     The same test for an entity whose base spans a bounding box rather
  ///     than a point.
  /// </summary>
  public const float MaxSeatGap = 1.5f;

  /// <summary>
  ///     How far above a point the check reaches for collision it is buried
  ///     beneath.
  /// </summary>
  public const float BuriedDepth = 3f;

  /// <summary>
  ///     How far above a point the check reaches when it has to find the
  ///     ground under a bounding box.
  /// </summary>
  public const float SearchHeight = 6f;

  /// <summary>
  ///     How far above a column's ground a surface must stand before a prop
  ///     there reads as sitting on something rather than on the ground.
  /// </summary>
  public const float OnObjectHeight = 0.4f;

  /// <summary>
  ///     The straight drop from a point down to the surface under it: how far
  ///     above the first collision below that the point stands. Zero or
  ///     negative means the point is inside the collision. Null when nothing
  ///     stands under the point.
  /// </summary>
  /// <param name="collisions">The map's loaded collision, already oriented world-space.</param>
  /// <param name="point">The point to measure from, world-space.</param>
  public static float? GroundGap(IReadOnlyList<PlacedCollision> collisions, Vector3 point)
  {
    // Searching from half a unit above the point counts a surface up to that far overhead as
    // ground, so a point sunk slightly into it returns a small negative gap.
    if (GroundSnap.HighestBelow(collisions, new Vector2(point.X, point.Y), point.Z + 0.5f) is not { } ground)
      return null;

    return point.Z - ground;
  }

  /// <summary>How the check reads an object that fails it.</summary>
  public enum Kind
  {
    /// <summary>Up in the air: no surface within reach holds it up.</summary>
    Floating,

    /// <summary>Inside geometry: some collision stands overhead.</summary>
    Buried
  }

  /// <summary>
  ///     The verdict on a placement's height: null when it rests on the
  ///     ground, otherwise which way it is off - floating above the nearest
  ///     surface below it, or buried inside collision overhead.
  /// </summary>
  /// <param name="collisions">The map's loaded collision, already oriented world-space.</param>
  /// <param name="point">The point to check, world-space.</param>
  /// <param name="maxGap">
  ///     How far up the nearest surface below may stand before the placement
  ///     reads as floating; <see cref="MaxGap" /> by default.
  /// </param>
  public static Kind? Classify(IReadOnlyList<PlacedCollision> collisions, Vector3 point, float maxGap = MaxGap)
  {
    // With no collision loaded there is nothing to measure against, so no warning is raised.
    if (collisions.Count == 0)
      return null;

    // A gap of zero or less, meaning the point is inside the collision, also passes this test.
    if (GroundGap(collisions, point) is { } gap && gap <= maxGap)
      return null;

    // Buried needs a surface more than half a unit and at most BuriedDepth above the point;
    // anything that fails the gap test and is not buried is reported as Floating, including when
    // nothing lies below it.
    if (GroundSnap.HighestBelow(collisions, new Vector2(point.X, point.Y), point.Z + BuriedDepth) is { } above &&
        above > point.Z + 0.5f)
      return Kind.Buried;

    return Kind.Floating;
  }
}
