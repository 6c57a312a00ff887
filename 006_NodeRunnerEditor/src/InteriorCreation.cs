namespace NodeRunner.Editor;

using System.Numerics;
using NodeRunner.Data.Hashing;
using NodeRunner.Data.Maps;

/// <summary>A <c>.ytyp</c> interior archetype created from scratch, and the placement of one. A
/// brand-new one is referenced by nothing until something places it, so this is a menu action rather
/// than a viewport one.</summary>
public static class InteriorCreation
{
    /// <summary>The drawing distance a new interior's instance is given.</summary>
    public const float DefaultLodDistance = 150f;

    /// <summary><c>0x00180000</c> — the flags an interior instance is placed with.</summary>
    public const uint InstanceFlags = 0x00180000u;

    /// <summary>The flags both rooms of a new interior carry.</summary>
    public const uint DefaultRoomFlags = 0x60u;

    /// <summary>The bounds of the new interior's room: a 6 m square around the origin, from half a
    /// metre below it to 3.5 m above.</summary>
    public static readonly Vector3 RoomMin = new(-3f, -3f, -0.5f);
    public static readonly Vector3 RoomMax = new(3f, 3f, 3.5f);

    /// <summary>A lower-case identifier — <c>^[a-z][a-z0-9_]*$</c>, at most 48 characters.</summary>
    public static bool IsValidName(string name) => name.Length is > 0 and <= 48
        && char.IsAsciiLetterLower(name[0])
        && name.All(c => char.IsAsciiLetterLower(c) || char.IsAsciiDigit(c) || c == '_');

    /// <summary>Where its <c>YTYP</c> is written — the project's own archive.</summary>
    public static string ArchetypeFile(string name) => $@"noderunner_project.rpf\{name}.ytyp";

    /// <summary>A valid name built from <paramref name="prefix"/>: lower-cased, stripped to the allowed
    /// characters, ending in <paramref name="suffix"/>, and numbered until <paramref name="isFree"/>
    /// accepts it.</summary>
    public static string SuggestName(string prefix, Func<string, bool> isFree, string suffix = "_int")
    {
        // Non-ASCII letters and every other character are dropped after lower-casing, not
        // replaced.
        var cleaned = string.Concat(prefix.ToLowerInvariant().Where(c => char.IsAsciiLetterLower(c) || char.IsAsciiDigit(c) || c == '_'));
        // A prefix that cleans to nothing or starts with a digit or underscore would fail
        // IsValidName, so it is given a letter-led "mlo_" start; "3rd" becomes "mlo_3rd_int".
        if (cleaned.Length == 0 || !char.IsAsciiLetterLower(cleaned[0]))
            cleaned = "mlo_" + cleaned;
        // Cuts the base to 48 minus the suffix minus 2, leaving room for a numeral up to two
        // digits; "_int" leaves 42 characters. Trailing underscores are trimmed so the suffix
        // doesn't follow a doubled underscore.
        cleaned = cleaned[..Math.Min(cleaned.Length, 48 - suffix.Length - 2)].TrimEnd('_') + suffix;
        // Never ends unless isFree accepts some name: the first try is unnumbered, then 2, 3 and
        // so on, giving "shop_int", "shop_int2", "shop_int3".
        for (var i = 1; ; i++)
        {
            var name = i == 1 ? cleaned : $"{cleaned}{i}";
            if (isFree(name)) return name;
        }
    }

    /// <summary>Whether a portal's face, by the cross product of its first three corners, points away
    /// from the room it leads from (or towards the room it leads to). <see langword="null"/> when that
    /// cannot be told: fewer than three corners, a degenerate face, or no room other than room 0.</summary>
    public static bool? FacesAsTheGame(InteriorPortal portal, IReadOnlyList<InteriorRoom> rooms)
    {
        if (portal.Corners.Count < 3) return null;
        var c = portal.Corners;
        var normal = Vector3.Cross(c[1] - c[0], c[2] - c[0]);
        // A near-zero cross product means the first three corners are collinear or repeated, so no
        // facing can be read from them.
        if (normal.LengthSquared() < 1e-10f) return null;
        // The centroid averages every corner, not just the three that give the normal.
        var centroid = c.Aggregate(Vector3.Zero, (sum, p) => sum + p) / c.Count;
        static Vector3 Center(InteriorRoom r) => (r.BoundsMin + r.BoundsMax) * 0.5f;
        // Room 0 is the limbo, whose bounds are inverted, so its centre says nothing; the room led
        // from is checked first, and the room led to is used only if that index is out of range.
        if (portal.RoomFrom > 0 && portal.RoomFrom < rooms.Count)
            return Vector3.Dot(normal, centroid - Center(rooms[portal.RoomFrom])) > 0f;
        if (portal.RoomTo > 0 && portal.RoomTo < rooms.Count)
            return Vector3.Dot(normal, Center(rooms[portal.RoomTo]) - centroid) > 0f;
        return null;
    }

    /// <summary>The same portal facing the other way: its corners in reverse order.</summary>
    public static InteriorPortal Turned(InteriorPortal portal) => portal with
    {
        Corners = [.. portal.Corners.Reverse()],
    };

    /// <summary>Orients a portal the way the game does. A portal that already faces correctly (or
    /// cannot be determined) is returned unchanged.</summary>
    public static InteriorPortal FacingAsTheGame(InteriorPortal portal, IReadOnlyList<InteriorRoom> rooms) =>
        FacesAsTheGame(portal, rooms) is false ? Turned(portal) : portal;

    /// <summary>A new interior archetype. Two rooms: room 0 is the limbo, with an empty box, and room 1
    /// is the box between <see cref="RoomMin"/> and <see cref="RoomMax"/>; one portal joins them.</summary>
    public static Archetype NewArchetype(string name)
    {
        // One hash serves as both the archetype name hash and the asset name hash, so the name and
        // asset share it.
        var hash = Joaat.Hash(name);
        // Min at float.MaxValue and max at float.MinValue make an empty, inverted box, so the
        // limbo encloses nothing.
        var limbo = new InteriorRoom(new Vector3(float.MaxValue), new Vector3(float.MinValue))
        { Name = "limbo", Flags = DefaultRoomFlags, SourceIndex = 0 };
        var room = new InteriorRoom(RoomMin, RoomMax) { Name = "room1", Flags = DefaultRoomFlags };
        // The doorway: 1.2 m wide and 2.2 m high, in the room's wall at RoomMin.Y, from room 1 out to
        // the limbo.
        var north = new[]
        {
            new Vector3(0.6f, RoomMin.Y, 2.2f), new Vector3(-0.6f, RoomMin.Y, 2.2f),
            new Vector3(-0.6f, RoomMin.Y, 0.0f), new Vector3(0.6f, RoomMin.Y, 0.0f),
        };
        // Portal from room 1 to room 0; the corner order fixes which way its face points, so
        // reversing it turns the doorway round (see Turned).
        var portal = new InteriorPortal(1, 0, 0) { Corners = north };

        return new Archetype
        {
            NameHash = hash, Kind = ArchetypeKind.Interior,
            LodDistance = DefaultLodDistance,
            AssetType = ArchetypeAssetType.Drawable,
            // The asset defaults to this archetype's own name.
            AssetNameHash = hash, IsCreated = true,
            InteriorRooms = [limbo, room],
            InteriorPortals = [portal],
        };
    }

    /// <summary>A placement of it, with <see cref="InstanceFlags"/>.</summary>
    public static MapEntity NewInstance(uint archetypeHash, Vector3 position, Quaternion orientation, float lodDistance = DefaultLodDistance) => new()
    {
        ArchetypeHash = archetypeHash,
        Position = position,
        StoredRotation = orientation,
        Flags = InstanceFlags,
        // Nonzero and random: it is what a placed entity is found by afterwards.
        Guid = (uint)System.Random.Shared.Next(1, int.MaxValue),
        LodDistance = lodDistance,
        LodLevel = LodLevel.OrphanHd,
        IsInterior = true,
    };

    /// <summary>The drawing distance an instance places an archetype at: its own, where it carries
    /// one, clamped to 10000; otherwise <see cref="DefaultLodDistance"/>.</summary>
    public static float InstanceLodDistance(Archetype archetype) =>
        archetype.LodDistance > 0f ? System.Math.Min(archetype.LodDistance, 10000f) : DefaultLodDistance;

    /// <summary>A level rotation about the vertical axis whose forward axis is <paramref name="forward"/>;
    /// the identity when <paramref name="forward"/> has no horizontal part.</summary>
    public static Quaternion FacingAway(Vector3 forward) =>
        forward.X == 0f && forward.Y == 0f ? Quaternion.Identity
        : Quaternion.CreateFromAxisAngle(Vector3.UnitZ, MathF.Atan2(-forward.X, forward.Y));
}
