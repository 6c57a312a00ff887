using NodeRunner.Data.FileSystem;
using NodeRunner.Data.Hashing;

namespace NodeRunner.Data.Audio;

/// <summary>
/// The combined audio model across every loaded game data file — interiors, rooms, ambient
/// zones, static emitters and ambient rules.
/// </summary>
public sealed class AudioGameData
{
    /// <summary>
    /// All maps are keyed by each item's name hash.
    /// </summary>
    private readonly Dictionary<uint, InteriorAudioSettings> _interiors;
    private readonly Dictionary<uint, RoomAudioSettings> _rooms;
    private readonly Dictionary<uint, string> _names;
    private readonly Dictionary<uint, AmbientRule> _ambientRules;

    /// <summary>
    /// Built once in the constructor and never updated, so it reflects only the dictionaries passed
    /// in at construction.
    /// </summary>
    private readonly Dictionary<(uint Archetype, uint RoomName), RoomAudioSettings> _byRoomName = new();

    private AudioGameData(Dictionary<uint, InteriorAudioSettings> interiors, Dictionary<uint, RoomAudioSettings> rooms,
        Dictionary<uint, string> names, IReadOnlyList<string> errors,
        IReadOnlyList<AmbientZone> zones, IReadOnlyList<StaticEmitter> emitters, Dictionary<uint, AmbientRule> rules)
    {
        _interiors = interiors;
        _rooms = rooms;
        _names = names;
        Errors = errors;
        AmbientZones = zones;
        StaticEmitters = emitters;
        _ambientRules = rules;

        // Each (archetype, room name) maps to the first matching room in the interior's list.
        foreach (InteriorAudioSettings interior in interiors.Values)
            foreach (uint roomHash in interior.Rooms)
                if (rooms.TryGetValue(roomHash, out RoomAudioSettings? room))
                    _byRoomName.TryAdd((interior.NameHash, room.RoomName), room);
    }

    /// <summary>
    /// One entry per failed file, as the file name followed by the exception message.
    /// </summary>
    public IReadOnlyList<string> Errors { get; }

    /// <summary>Every ambient zone declared across the loaded files.</summary>
    public IReadOnlyList<AmbientZone> AmbientZones { get; }

    /// <summary>Every static emitter declared across the loaded files.</summary>
    public IReadOnlyList<StaticEmitter> StaticEmitters { get; }

    /// <summary>The ambient rule with the given hash, or null.</summary>
    public AmbientRule? AmbientRule(uint hash) => _ambientRules.GetValueOrDefault(hash);

    public int InteriorCount => _interiors.Count;

    /// <summary>Looks up an interior by the hash its archetype's name evaluates to.</summary>
    public InteriorAudioSettings? Interior(uint archetypeHash) => _interiors.GetValueOrDefault(archetypeHash);

    /// <summary>Looks up a room by its name hash.</summary>
    public RoomAudioSettings? Room(uint itemHash) => _rooms.GetValueOrDefault(itemHash);

    /// <summary>
    /// The room name is hashed here, so callers pass the plain string; the result is null when the
    /// interior or that room name is unknown.
    /// </summary>
    public RoomAudioSettings? RoomOf(uint archetypeHash, string roomName) =>
        _byRoomName.GetValueOrDefault((archetypeHash, Joaat.Hash(roomName)));

    public string? Name(uint hash) => _names.GetValueOrDefault(hash);

    public static AudioGameData Load(GameContent content, IAudioGameDataReader reader)
    {
        Dictionary<uint, InteriorAudioSettings> interiors = new();
        Dictionary<uint, RoomAudioSettings> rooms = new();
        Dictionary<uint, string> names = new();
        Dictionary<uint, AmbientZone> zones = new();
        Dictionary<uint, StaticEmitter> emitters = new();
        Dictionary<uint, AmbientRule> rules = new();
        List<string> errors = new();

        // Files are visited in the order the content yields them, and a later file's item replaces
        // an earlier one with the same hash, so the last version loaded wins.
        foreach (string file in content.EnumerateAllVersions(".dat151.rel"))
        {
            try
            {
                byte[]? data = content.ReadFile(file);
                // A file that reads as null is skipped without recording an error.
                if (data is null)
                    continue;

                GameDataContent parsed = reader.Read(data, file);
                foreach (InteriorAudioSettings interior in parsed.Interiors)
                    interiors[interior.NameHash] = interior;
                foreach (RoomAudioSettings room in parsed.Rooms)
                    rooms[room.NameHash] = room;
                foreach (AmbientZone zone in parsed.AmbientZones)
                    zones[zone.NameHash] = zone;
                foreach (StaticEmitter emitter in parsed.StaticEmitters)
                    emitters[emitter.NameHash] = emitter;
                foreach (AmbientRule rule in parsed.AmbientRules)
                    rules[rule.NameHash] = rule;

                // The .nametable beside it holds the strings behind the hashes.
                byte[]? nameTable = content.ReadFile(file[..^".rel".Length] + ".nametable");
                // A missing name table is not an error: the file's items stay loaded and their
                // hashes simply have no names.
                if (nameTable is not null)
                    foreach (string name in System.Text.Encoding.ASCII.GetString(nameTable)
                                 .Split('\0', StringSplitOptions.RemoveEmptyEntries))
                        names.TryAdd(Joaat.Hash(name), name);
            }
            catch (Exception ex) when (ex is InvalidDataException or IOException or ArgumentException)
            {
                // Items added from this file before the failure stay in the model, since the
                // dictionaries are updated as it is read.
                errors.Add($"{Path.GetFileName(file)} : {ex.Message}");
            }
        }

        return new AudioGameData(interiors, rooms, names, errors,
            zones.Values.ToList(), emitters.Values.ToList(), rules);
    }
}
