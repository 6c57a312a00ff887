using System.Numerics;
using NodeRunner.Data.FileSystem;
using NodeRunner.Data.Maps;

namespace NodeRunner.Editor;

/// <summary>Finding the changes a saved map would make to its doors.</summary>
public static class DoorCheck
{
    /// <summary>The archetype flag that marks a dynamic model.</summary>
    public const uint DynamicFlag = 0x20000;

    /// <summary>The archetype flag that marks a door.</summary>
    public const uint DoorFlag = 0x4000000;

    /// <summary>How close, in units, two doors stand to count as standing in the same place.</summary>
    const float SamePlace = 0.2f;

    /// <summary>How far, in units, a door may be off its original position before it counts as moved.</summary>
    const float Moved = 0.05f;

    /// <summary>The doors this save removes, and the doors it moves.</summary>
    public static (List<MapEntity> Removed, List<MovedDoor> Moved) Changed(IReadOnlyList<MapEntity> original, IEnumerable<MapEntity> current,
        Func<uint, string> names)
    {
        // Keyed on both guid and archetype, so a door whose model changed counts as removed rather
        // than moved. The first entity with a key wins; later duplicates are ignored.
        var living = new Dictionary<(uint Guid, uint Archetype), MapEntity>();
        foreach(var entity in current)
            _ = living.TryAdd((entity.Guid, entity.ArchetypeHash), entity);
        var removed = new List<MapEntity>();
        var moved = new List<MovedDoor>();
        // Only the original's doors are checked, so doors added by this save never show up here.
        foreach(var door in original.Where(e => Doors.IsDoor(names(e.ArchetypeHash))))
        {
            if(!living.TryGetValue((door.Guid, door.ArchetypeHash), out var now))
                removed.Add(door);
            else if(Vector3.Distance(door.Position, now.Position) > Moved)
                moved.Add(new(door, now));
        }
        return (removed, moved);
    }

    /// <summary>Doors standing in the same place as another door, each pair once.</summary>
    public static List<(MapEntity, MapEntity)> Duplicates(IEnumerable<MapEntity> doors, Func<Vector2, float, IEnumerable<MapEntity>> around, Func<uint, string> names)
    {
        var found = new List<(MapEntity, MapEntity)>();
        var seen = new HashSet<(MapEntity, MapEntity)>();
        foreach(var door in doors)
            foreach(var other in around(new(door.Position.X, door.Position.Y), SamePlace))
            {
                // Only entities at Hd or OrphanHd LOD are compared, so lower LOD copies of the
                // same door are not reported.
                if(ReferenceEquals(other, door) || other.IsDeleted || other.LodLevel is not (LodLevel.Hd or LodLevel.OrphanHd))
                    continue;
                // The reverse pair is checked first, so a pair met from both doors is reported
                // once. Distance is measured in 3D even though the search around is 2D.
                if(!Doors.IsDoor(names(other.ArchetypeHash)) || Vector3.Distance(door.Position, other.Position) > SamePlace
                    || seen.Contains((other, door)) || !seen.Add((door, other)))
                    continue;
                found.Add((door, other));
            }
        return found;
    }

    /// <summary>Whether a door's model comes from a loose file and is not dynamic.</summary>
    public static bool IsFrozen(Archetype archetype, string? file) =>
        file is not null && GameContent.IsLooseFile(file) && (archetype.Flags & DynamicFlag) == 0;

    /// <summary>A door as it stood in the original map and as it stands now.</summary>
    public readonly record struct MovedDoor(MapEntity Original, MapEntity Current);
}
