using System.Numerics;
using NodeRunner.Data.Maps;

namespace NodeRunner.Editor;

/// <summary>
/// What a map drags into the world game-side. The streaming box is the union
/// of its objects' boxes, each padded by its LOD distance, because that's how
/// far a map extends the zone streaming works from; the entity box is the
/// union of the objects' boxes alone, without that padding.
///
/// The entities included are those the map edits or creates, with their
/// interiors' contents; timecycle modifiers, car generators and distant
/// lights count too.
/// </summary>
public static class MapExtentsCalculator
{
  /// <summary>How far a distant light reaches around its position.</summary>
  public const float LightReach = 450f;

  /// <summary>How far around a car generator the map itself added the streaming box reaches.</summary>
  public const float AddedSpotReach = 150f;

  // What counts as a real position: bounds beyond this are not.
  private const float WorldLimit = 20000f;

  /// <summary>
  /// parentLights is used only when the map has no distant lights of its own but does have LOD
  /// lights.
  /// </summary>
  public static MapExtents Compute(MapData map, Func<uint, Archetype?> archetypes,
    IReadOnlyList<DistantLodLight>? parentLights = null)
  {
    // the map's own distant lights when it has them, the parent's when it only carries LOD lights
    IReadOnlyList<DistantLodLight>? lights = map.DistantLights.Count > 0
      ? map.KeptDistantLights
      : map.LodLights.Count > 0 ? parentLights : null;

    // a custom map with no saved content, or one holding interiors, is computed
    // exactly from every entity it keeps rather than from the file's extents
    if (map.IsCustom && (map.SavedContent == null
      || map.KeptEntities.Any(e => e.IsInterior)))
      return ComputeExact(map, archetypes, lights);

    MapExtents extents = MapExtents.Of(map);

    // Only entities edited since load (Revision > 0) or created in the map (SourceIndex < 0)
    // extend the file's extents; untouched ones are assumed to be covered already.
    foreach (MapEntity entity in map.KeptEntities.Where(e => e.Revision > 0 || e.SourceIndex < 0))
    {
      Include(ref extents, entity, archetypes);
      foreach (MapEntity child in entity.InteriorEntities)
        Include(ref extents, child, archetypes);
    }
    IncludeSpots(ref extents, map);
    IncludeLights(ref extents, lights);
    return extents;
  }

  /// <summary>
  /// Extends both boxes to the distant lights — the streaming one by their reach.
  /// </summary>
  private static void IncludeLights(ref MapExtents extents, IReadOnlyList<DistantLodLight>? lights)
  {
    if (lights == null || lights.Count == 0)
      return;

    // Starts inverted so that the first light sets both corners.
    Vector3 lo = new(float.MaxValue), hi = new(float.MinValue);
    foreach (DistantLodLight light in lights)
    {
      lo = Vector3.Min(lo, light.Position);
      hi = Vector3.Max(hi, light.Position);
    }

    Vector3 reach = new(LightReach);
    extents = new MapExtents(
      Vector3.Min(extents.StreamingMin, lo - reach),
      Vector3.Max(extents.StreamingMax, hi + reach),
      Vector3.Min(extents.EntitiesMin, lo),
      Vector3.Max(extents.EntitiesMax, hi));
  }

  private static MapExtents ComputeExact(MapData map, Func<uint, Archetype?> archetypes,
    IReadOnlyList<DistantLodLight>? lights)
  {
    // An inverted box that any Min/Max replaces; if nothing widens it, the result is default
    // instead.
    MapExtents none = new(new Vector3(float.MaxValue), new Vector3(float.MinValue),
      new Vector3(float.MaxValue), new Vector3(float.MinValue));
    MapExtents extents = none;

    foreach (MapEntity entity in map.KeptEntities)
    {
      Include(ref extents, entity, archetypes);
      if (entity.IsInterior)
      {
        foreach (MapEntity child in entity.InteriorEntities.Where(e => !e.IsDeleted))
          Include(ref extents, child, archetypes);

        // An archetype that isn't found gives no rooms, so only the entity box itself counts.
        IReadOnlyList<InteriorRoom> rooms = archetypes(entity.ArchetypeHash)?.InteriorRooms
          ?? Array.Empty<InteriorRoom>();
        // room 0 is left out
        for (int r = 1; r < rooms.Count; r++)
        {
          (Vector3 lo, Vector3 hi) = WorldBox(rooms[r].BoundsMin, rooms[r].BoundsMax, entity.Transform);
          // Rooms are padded by the interior entity's own LodDistance, with no fallback to the
          // archetype's as Include has.
          Vector3 pad = new(entity.LodDistance);
          extents = new MapExtents(
            Vector3.Min(extents.StreamingMin, lo - pad),
            Vector3.Max(extents.StreamingMax, hi + pad),
            Vector3.Min(extents.EntitiesMin, lo),
            Vector3.Max(extents.EntitiesMax, hi));
        }
      }
    }

    IncludeSpots(ref extents, map);

    // with no entity box of its own, the car generators' positions make one
    if (extents.EntitiesMin.X > extents.EntitiesMax.X && map.KeptCarGenerators.Any())
      extents = extents with { EntitiesMin = map.KeptCarGenerators.Select(s => s.Position).Aggregate(Vector3.Min),
        EntitiesMax = map.KeptCarGenerators.Select(s => s.Position).Aggregate(Vector3.Max) };
    IncludeLights(ref extents, lights);
    return extents == none ? default : extents;
  }

  /// <summary>Extends the streaming box to the timecycle modifiers and the car generators.</summary>
  private static void IncludeSpots(ref MapExtents extents, MapData map)
  {
    // a modifier's box counts only while it stays within real world positions
    foreach (TimecycleModifier modifier in map.TimecycleModifiers.Where(z => !z.IsDeleted))
    {
      // Largest absolute coordinate; for example (-25000, 3, 0) gives 25000, past WorldLimit, so
      // that modifier is skipped.
      static float Largest(Vector3 v) => MathF.Max(MathF.Max(MathF.Abs(v.X), MathF.Abs(v.Y)), MathF.Abs(v.Z));
      // Modifiers extend only the streaming box, never the entity box.
      if (Largest(modifier.BoundsMin) < WorldLimit && Largest(modifier.BoundsMax) < WorldLimit)
        extents = extents with
        {
          StreamingMin = Vector3.Min(extents.StreamingMin, modifier.BoundsMin),
          StreamingMax = Vector3.Max(extents.StreamingMax, modifier.BoundsMax)
        };
    }

    // a generator counts at its position; one the map added reaches AddedSpotReach around it
    foreach (CarGenerator spot in map.KeptCarGenerators)
    {
      // A generator from the source file (SourceIndex >= 0) adds only its position, with zero
      // reach.
      Vector3 reach = new(spot.SourceIndex < 0 ? AddedSpotReach : 0f);
      extents = extents with
      {
        StreamingMin = Vector3.Min(extents.StreamingMin, spot.Position - reach),
        StreamingMax = Vector3.Max(extents.StreamingMax, spot.Position + reach)
      };
    }
  }

  private static void Include(ref MapExtents extents, MapEntity entity, Func<uint, Archetype?> archetypes)
  {
    // An archetype that isn't found makes the entity a point at its position, still padded by its
    // own LodDistance.
    Archetype? archetype = archetypes(entity.ArchetypeHash);
    (Vector3 lo, Vector3 hi) = archetype is null
      ? (entity.Position, entity.Position)
      : WorldBox(archetype.BoundsMin, archetype.BoundsMax, entity.Transform);

    // The entity's LodDistance wins when positive; otherwise the archetype's, or 0 with no
    // archetype. LOD 100 around a box from (0,0,0) to (2,2,2) gives streaming (-100) to (102).
    float radius = entity.LodDistance > 0f ? entity.LodDistance : archetype?.LodDistance ?? 0f;
    Vector3 pad = new(radius);

    extents = new MapExtents(
      Vector3.Min(extents.StreamingMin, lo - pad),
      Vector3.Max(extents.StreamingMax, hi + pad),
      Vector3.Min(extents.EntitiesMin, lo),
      Vector3.Max(extents.EntitiesMax, hi));
  }

  /// <summary>
  /// The bounding box of a local box pushed through a world transform —
  /// all eight corners, so rotation and scale are taken in.
  /// </summary>
  private static (Vector3 Min, Vector3 Max) WorldBox(Vector3 boxMin, Vector3 boxMax, Matrix4x4 transform)
  {
    Vector3 lo = new(float.MaxValue), hi = new(float.MinValue);
    for (int i = 0; i < 8; i++)
    {
      // Bits 0, 1 and 2 of i choose min or max on X, Y and Z, so i from 0 to 7 visits every corner
      // once.
      Vector3 corner = new((i & 1) == 0 ? boxMin.X : boxMax.X,
        (i & 2) == 0 ? boxMin.Y : boxMax.Y,
        (i & 4) == 0 ? boxMin.Z : boxMax.Z);
      Vector3 world = Vector3.Transform(corner, transform);
      lo = Vector3.Min(lo, world);
      hi = Vector3.Max(hi, world);
    }
    return (lo, hi);
  }
}
