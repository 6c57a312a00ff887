namespace NodeRunner.Editor;

using NodeRunner.Data.Maps;
using NodeRunner.Data.Models;
using System.Numerics;

/// <summary>Turns one detected model opening into candidate interior authoring.</summary>
public static class BuildingOpening
{
    public const uint DoorPortalFlags = 8256;       // 0x2040
    public const uint DoorFlags = 0x180000;         // 0x100000 | 0x80000
    public const uint OpeningDoorTypeFlags = 67239936; // 0x4020000
    /// <summary>
    /// Width across the opening, depth behind it, height; Make takes the size as an argument, so
    /// this is only a default.
    /// </summary>
    public static readonly Vector3 DefaultRoomSize = new(6, 6, 3.5f);
    private const float RoomBelowFloor = 0.5f;

    /// <summary>
    /// The transform, portal and room a host has to turn into an
    /// interior. <see cref="Door"/> is an unattached preview model when one was
    /// chosen, otherwise null.
    /// </summary>
    public sealed record Plan(Vector3 Position, Quaternion Orientation, InteriorRoom Room, InteriorPortal Portal,
        MapEntity? Door);

    public static Plan Make(Opening opening, Vector3 roomSize,
        uint doorHash = 0, Archetype? door = null, string? doorName = null)
    {
        // The normal is negated so the room extends behind the opening, into the building.
        Quaternion orientation = InteriorCreation.FacingAway(-opening.Normal);
        float half = opening.Width * 0.5f;
        // Portal corners run from Z 0 at the opening's bottom up to its height, in the plan's
        // local space.
        float top = opening.Height;
        // BoundsMin.Z stays -0.5 whatever the size: the room's floor comes out at
        // opening.Bottom - 0.5.
        InteriorRoom room = new(new Vector3(-roomSize.X * 0.5f, 0, -RoomBelowFloor),
            new Vector3(roomSize.X * 0.5f, roomSize.Y, roomSize.Z))
        { Name = "room1", Flags = 96 };
        InteriorPortal portal = InteriorCreation.FacingAsTheGame(
            new InteriorPortal(1, 0, door == null ? 0 : DoorPortalFlags)
            {
                Corners = [new(half, 0, top), new(-half, 0, top), new(-half, 0, 0), new(half, 0, 0)],
            }, [room, room]);
        // The preview door is always put in portal 0.
        return new Plan(opening.Bottom, orientation, room, portal, door == null ? null : DoorIn(doorHash, door, doorName, 0));
    }

    /// <summary>The unattached object <see cref="Make"/> previews: the chosen
    /// door placed in <paramref name="portalIndex"/>.</summary>
    public static MapEntity DoorIn(uint doorHash, Archetype door, string? doorName, int portalIndex)
    {
        DoorShape shape = DoorShape.Of(door, doorName);
        // A swinging door is shifted half its width along its hinge side; others are centred on
        // their box in X.
        float x = shape.Kind == DoorKind.Hinged
            ? -shape.Side * shape.Width * 0.5f
            : -(door.BoundsMin.X + door.BoundsMax.X) * 0.5f;
        // Y centres the door's box in depth on the portal plane, and Z lifts its box bottom onto
        // the floor.
        float y = -(door.BoundsMin.Y + door.BoundsMax.Y) * 0.5f;
        return new MapEntity
        {
            ArchetypeHash = doorHash,
            Position = new(x, y, -door.BoundsMin.Z),
            StoredRotation = Quaternion.Identity,
            Flags = DoorFlags,
            Guid = (uint)Random.Shared.Next(1, int.MaxValue),
            LodDistance = door.LodDistance > 0 ? MathF.Min(door.LodDistance, 500) : 100,
            LodLevel = LodLevel.Lod,
            InteriorRoom = -1,
            InteriorPortal = portalIndex,
        };
    }

    /// <summary>The door's opening width, for manual previews.</summary>
    public static float WidthOf(Archetype door, string? doorName) =>
        DoorShape.Of(door, doorName).Width;

    /// <summary>The swinging door type whose width is closest to
    /// <paramref name="width"/>; ties go by name.</summary>
    public static (uint Hash, string Name)? ChooseDoor(
        IEnumerable<(uint Hash, string? Name, Archetype Archetype)> types, float width) =>
        types
            .Where(t => t.Name != null && t.Archetype.Kind == ArchetypeKind.Base
                && Doors.IsDoor(t.Name) && (t.Archetype.Flags & OpeningDoorTypeFlags) == OpeningDoorTypeFlags
                && DoorShape.Of(t.Archetype, t.Name).Kind == DoorKind.Hinged
                // Between 1.9 and 2.8 m tall.
                && t.Archetype.BoundsMax.Z - t.Archetype.BoundsMin.Z is > 1.9f and < 2.8f)
            .OrderBy(t => MathF.Abs(DoorShape.Of(t.Archetype, t.Name).Width - width))
            .ThenBy(t => t.Name, StringComparer.Ordinal)
            .Select(t => ((uint Hash, string Name)?)(t.Hash, t.Name!))
            .FirstOrDefault();

    /// <summary>The opening rebuilt in a placed model's own axes.</summary>
    public static Opening ToModel(Opening opening, Matrix4x4 toModel)
    {
        Vector3 normal = Vector3.TransformNormal(opening.Normal, toModel);
        // The normal is flattened onto the horizontal plane; only its facing around Z counts.
        normal = new Vector3(normal.X, normal.Y, 0);
        return opening with
        {
            Bottom = Vector3.Transform(opening.Bottom, toModel),
            // A normal with no horizontal part keeps the original.
            Normal = normal.LengthSquared() > 1e-8f ? Vector3.Normalize(normal) : opening.Normal,
        };
    }

    /// <summary>The transform into a plan's room space, and the room's bounds.</summary>
    public static (Matrix4x4 ToModel, Vector3 Min, Vector3 Max) RoomVolume(Plan plan)
    {
        Matrix4x4 model = Matrix4x4.CreateFromQuaternion(plan.Orientation)
            * Matrix4x4.CreateTranslation(plan.Position);
        // The Invert result is ignored; a matrix that cannot be inverted leaves toModel in its
        // failure state.
        Matrix4x4.Invert(model, out Matrix4x4 toModel);
        return (toModel, plan.Room.BoundsMin, plan.Room.BoundsMax);
    }
}
