/*
 * Builds audio settings for an interior archetype and its rooms from existing audio game data.
 * Build takes the interior's settings from its own entry if the data has one, otherwise from the
 * interior it was copied from, otherwise from defaults. Each distinctly named room either copies a
 * matching room entry under an item name or gets Limbo settings (first room) or Default settings.
 * IsCovered reports whether the data already holds the interior and every one of its rooms.
 */
using NodeRunner.Data.Hashing;
using NodeRunner.Data.Maps;

namespace NodeRunner.Data.Audio;

public static class InteriorAudioBuilder
{
    public static readonly uint NullSound = Joaat.Hash("null_sound");

    public const uint DefaultWallaSoundSet = 3565506855;
    public const uint DefaultInteriorFlags = 2863308868;
    public const uint UnsetFlags = 2863311530;

    public static bool IsCovered(Archetype interior, AudioGameData data)
        => data.Interior(interior.NameHash) is not null
           && interior.InteriorRooms.All(room => data.RoomOf(interior.NameHash, room.Name) is not null);

    public static (InteriorAudioSettings Interior, List<RoomAudioSettings> Rooms) Build(Archetype interior, AudioGameData data)
    {
        // When neither the interior nor its copy source has an entry, or data is null, source ends
        // as 0, so the room lookup below never reads data and every room gets Limbo or Default.
        var source = data?.Interior(interior.NameHash) is not null ? interior.NameHash : interior.CopiedFromHash;
        var inherited = source == 0 ? null : data?.Interior(source);
        if (inherited is null) source = 0;

        var rooms = new List<RoomAudioSettings>();
        var seen = new HashSet<uint>();
        for (var i = 0; i < interior.InteriorRooms.Count; i++)
        {
            var name = interior.InteriorRooms[i].Name;
            var hash = Joaat.Hash(name);
            if (!seen.Add(hash))
                continue; // duplicate room names make the second instance unreachable; only the first reads audio

            var existing = source != 0 ? data.RoomOf(source, name) : null;
            // Rooms found under the interior's own entry keep their item hash; rooms taken from
            // the copy source are renamed with RoomItemName built from this interior's hash.
            var item = existing is not null && source == interior.NameHash ? existing.NameHash : RoomItemName(interior.NameHash, name);
            rooms.Add(existing is null
                ? i == 0 ? Limbo(item, hash) : Default(item, hash)
                : existing with { NameHash = item, File = "" });
        }

        // The interior's room list follows the rooms list: first-seen order, with duplicate names
        // dropped.
        var interiorSettings = new InteriorAudioSettings(
            interior.NameHash,
            inherited?.Flags ?? DefaultInteriorFlags,
            inherited?.WallaSoundSet ?? DefaultWallaSoundSet,
            inherited?.Reflections ?? 0,
            rooms.Select(r => r.NameHash).ToList());
        return (interiorSettings, rooms);
    }

    /// <summary>The 32-bit game object name of a room item, hashed in its source case.</summary>
    public static uint RoomItemName(uint interior, string room) => Joaat.Hash($"nrs_{interior:x8}_{room}");

    public static RoomAudioSettings Limbo(uint item, uint roomName) => new(
        item, UnsetFlags, roomName,
        0, 0, 0f, 0f, 0f, NullSound, 0,
        1f, 0f, 0f, 0f, 0f, 0, DefaultWallaSoundSet);

    public static RoomAudioSettings Default(uint item, uint roomName) => new(
        item, UnsetFlags, roomName,
        0, 0, 0.1f, 0.15f, 0.05f, NullSound, 0,
        0f, 0f, 1f, 5f, 15f, 0, DefaultWallaSoundSet);
}
