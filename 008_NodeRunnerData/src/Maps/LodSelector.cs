using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace NodeRunner.Data.Maps;

// A CPU walk over the parent/child LOD graph: an entity hands over to its children
// once the camera is inside its childLodDist or some child is in draw range, and the
// selection is recomputed from scratch on every call.
//
// DistanceCulled roots are skipped: a root past its draw distance makes no verdict at
// all, and its children carry their own draw distances.
public static class LodSelector
{
    private readonly record struct Pass(
        MapLibrary Library, Vector3 Camera, float Multiplier, int? Hour, List<MapEntity> Selected);

    public static List<MapEntity> Select(
        MapLibrary library, Vector3 camera, float distanceMultiplier,
        int? hour = null)
    {
        // The result list is fresh on every call; nothing carries over between calls.
        var pass = new Pass(library, camera, distanceMultiplier, hour, new List<MapEntity>());
        foreach (var root in library.FarRoots)
            Visit(pass, root, isRoot: true);

        // Near roots are gathered within 1000 m scaled by the multiplier; only those with draw
        // distance up to 1000 m are visited here, so longer-range roots must come through
        // FarRoots.
        float radius = 1000f * distanceMultiplier;
        foreach (var entity in library.EntitiesAround(new Vector2(camera.X, camera.Y), radius))
        {
            if (entity.Parent is null && library.DrawDistance(entity) <= 1000f)
                Visit(pass, entity, isRoot: true);
        }

        return pass.Selected;
    }

    private static void Visit(Pass pass, MapEntity entity, bool isRoot)
    {
        if (entity.IsDeleted) return;

        // An entity with a parent index but no linked parent, in a map that names a
        // parent map, is waiting on a parent from another file: skip it.
        if (entity.ParentIndex >= 0 && entity.Parent is null && entity.Map is { } map && map.ParentHash != 0) return;

        // An interior isn't drawn itself: its own entities are.
        if (entity.IsInterior)
        {
            // Window-view entities are skipped here and also ignored when deciding whether a
            // parent hands over to an interior.
            foreach (var inside in entity.InteriorEntities)
                if (!inside.IsDeleted && !inside.IsWindowView && IsDrawn(pass, inside) && InRange(pass, inside)
                    && !IsChildlessStandIn(pass, inside,
                                           Vector3.Distance(pass.Camera, inside.Position)))
                    pass.Selected.Add(inside);

            // Active entity sets add their own entities.
            foreach (var set in entity.EntitySets)
            {
                if (!set.IsActive) continue;
                foreach (var inside in set.Entities)
                    if (!inside.IsDeleted && IsDrawn(pass, inside) && InRange(pass, inside))
                        pass.Selected.Add(inside);
            }
            return;
        }

        // Distance culling applies to roots only.
        float distance = Vector3.Distance(pass.Camera, entity.Position);
        float drawDistance = pass.Library.DrawDistance(entity) * pass.Multiplier;
        // Only roots are culled by their own distance; children are reached through HandsOver and
        // checked there.
        if (isRoot && drawDistance > 0 && distance > drawDistance) return;

        // <= 0 is "no limit", not "zero metres away".
        if (entity.Children.Count > 0 && HandsOver(pass, entity, distance))
        {
            foreach (var child in entity.Children)
                Visit(pass, child, isRoot: false);
            return;
        }

        // Checked after handing over, so it only ever removes an entity that has no children to
        // visit.
        if (IsChildlessStandIn(pass, entity, distance)) return;

        if (IsDrawn(pass, entity))
            pass.Selected.Add(entity);
    }

    /// <summary>
    /// A non-HD entity with no children whose child LOD distance the camera is inside:
    /// it would hand over, but has nothing to hand over to, so it isn't drawn.
    /// </summary>
    private static bool IsChildlessStandIn(Pass pass, MapEntity entity, float distance) =>
        entity.LodLevel is not (LodLevel.Hd or LodLevel.OrphanHd)
        && entity.ChildCount == 0 && entity.Children.Count == 0
        && entity.ChildLodDistance > 0 && distance < entity.ChildLodDistance * pass.Multiplier;

    private static bool IsDrawn(Pass pass, MapEntity entity)
    {
        if (!entity.IsDrawnInMainView) return false;
        var archetype = pass.Library.GetArchetype(entity.ArchetypeHash);
        // Proxies used for shadows or reflections never enter the main-view selection.
        if (archetype is { IsShadowOrReflectionProxy: true }) return false;
        // With no hour given, time of day is ignored; an entity with no known archetype counts as
        // visible.
        return pass.Hour is not { } hour || (archetype?.IsVisibleAt(hour) ?? true);
    }

    private static bool HandsOver(Pass pass, MapEntity entity, float distance)
    {
        // Same distance test as IsChildlessStandIn, scaled by the multiplier, so the two agree on
        // the handover boundary.
        if (entity.ChildLodDistance > 0 && distance < entity.ChildLodDistance * pass.Multiplier)
            return true;
        foreach (var child in entity.Children)
            if (!child.IsDeleted && (child.IsInterior
                ? child.InteriorEntities.Any(inside => !inside.IsWindowView && InRange(pass, inside))
                : InRange(pass, child)))
                return true;
        return false;
    }

    private static bool InRange(Pass pass, MapEntity entity)
    {
        // A draw distance of zero or below counts as always in range.
        float max = pass.Library.DrawDistance(entity) * pass.Multiplier;
        return max <= 0 || Vector3.Distance(pass.Camera, entity.Position) <= max;
    }
}
