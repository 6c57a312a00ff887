using System.Numerics;

namespace NodeRunner.Data.Maps;

/// <summary>
/// Definition of archetype — prop template.
/// </summary>
public sealed class Archetype
{
    /// <summary>
    /// Each collection field is replaced by a new list on every edit and never mutated in place, so
    /// a list a caller already holds keeps its old contents.
    /// </summary>
    private IReadOnlyList<MapEntity> _interiorEntities = [];
    private IReadOnlyList<InteriorRoom> _rooms = [];
    private IReadOnlyList<InteriorPortal> _portals = [];
    private IReadOnlyList<InteriorEntitySet> _entitySets = [];

    /// <summary>
    /// Archetype name hash for CMapTypes.
    /// </summary>
    public required uint  NameHash { get; init; }

    /// <summary>
    /// IPL archetype entry type.
    /// </summary>
    public ArchetypeKind Kind { get; init; }

    /// <summary>
    /// Bounding box min.
    /// </summary>
    public Vector3 BoundsMin { get; init; }

    /// <summary>
    /// Bounding box max.
    /// </summary>
    public Vector3 BoundsMax { get; init; }

    /// <summary>
    /// Bounding sphere center.
    /// </summary>
    public Vector3 SphereCenter { get; init; }

    /// <summary>
    /// Bounding sphere radius.
    /// </summary>
    public float SphereRadius { get; init; }

    /// <summary>
    /// LOD distance for this archetype.
    /// </summary>
    public float LodDistance { get; init; }

    /// <summary>
    /// Flags controlling rendering behaviour (BIT_IS_FIXED, BIT_SEE_THROUGH, etc.).
    /// </summary>
    public uint Flags { get; init; }

    /// <summary>
    /// Whether this archetype is a shadow / reflection proxy.
    /// </summary>
    public bool IsShadowOrReflectionProxy => (Flags & 1u << 11) != 0;

    /// <summary>
    /// Hour bitmask for time-scheduled archetypes.
    /// </summary>
    public uint TimeFlags { get; init; }

    /// <summary>
    /// Whether a time-scheduled archetype is live at the given hour.
    /// </summary>
    public bool IsVisibleAt(int hour)
        => Kind != ArchetypeKind.Time
           || ((int)TimeFlags & 1 << Math.Clamp(hour, 0, 23)) != 0;

    /// <summary>
    /// Texture dictionary name hash.
    /// </summary>
    public uint TextureDictionaryHash { get; init; }

    /// <summary>
    /// Drawable dictionary name hash.
    /// </summary>
    public uint DrawableDictionaryHash { get; init; }

    /// <summary>
    /// Physics dictionary name hash.
    /// </summary>
    public uint PhysicsDictionaryHash { get; init; }

    /// <summary>
    /// Asset type of this archetype.
    /// </summary>
    public ArchetypeAssetType AssetType { get; init; }

    /// <summary>
    /// Asset name hash for the optional asset dictionary.
    /// </summary>
    public uint AssetNameHash { get; init; }

    /// <summary>
    /// Editor-created archetype vs project/RPF archetype.
    /// </summary>
    public bool IsCreated { get; init; }

    /// <summary>
    /// Editor source archetype hash for copied/created prototypes.
    /// </summary>
    public uint CopiedFromHash { get; init; }

    /// <summary>
    /// Resolved interior MLO entities.
    /// </summary>
    public IReadOnlyList<MapEntity> InteriorEntities
    {
        get => _interiorEntities;
        init => _interiorEntities = value;
    }

    /// <summary>
    /// Builds a new array with the entity appended; the previous list object is left unchanged.
    /// </summary>
    internal void AddInteriorEntity(MapEntity entity)
        => _interiorEntities = [.._interiorEntities, entity];

    /// <summary>
    /// Authored interior rooms; see <see cref="InteriorRoom" />.
    /// </summary>
    public IReadOnlyList<InteriorRoom> InteriorRooms
    {
        get => _rooms;
        init => _rooms = value;
    }

    /// <summary>
    /// An index outside the list changes nothing, since no element matches it; the count always
    /// stays the same.
    /// </summary>
    internal void SetRoom(int index, InteriorRoom room)
    {
        List<InteriorRoom> rooms = [];
        // Select yields the new room at the matching position and keeps every other room as it
        // was.
        rooms.AddRange(_rooms.Select((r, i) => i == index ? room : r));
        _rooms = rooms;
    }

    /// <summary>
    /// Authored interior portals; see <see cref="InteriorPortal" />.
    /// </summary>
    public IReadOnlyList<InteriorPortal> InteriorPortals
    {
        get => _portals;
        init => _portals = value;
    }

    /// <summary>
    /// Same rule as SetRoom: an out-of-range index leaves the portal list equal in content, in a
    /// new list.
    /// </summary>
    internal void SetPortal(int index, InteriorPortal portal)
    {
        List<InteriorPortal> portals = [];
        portals.AddRange(_portals.Select((p, i) => i == index ? portal : p));
        _portals = portals;
    }

    /// <summary>
    /// Stores the given lists as they are, without copying, so rooms and portals are swapped
    /// together and indices in portals match the new rooms.
    /// </summary>
    internal void SetLayout(IReadOnlyList<InteriorRoom> rooms, IReadOnlyList<InteriorPortal> portals)
    {
        _rooms   = rooms;
        _portals = portals;
    }

    /// <summary>
    /// Every placed entity of the room: own entities plus all entity sets.
    /// </summary>
    public IEnumerable<MapEntity> AllInteriorEntities
        => InteriorEntities.Concat(InteriorEntitySets.SelectMany(s => s.Entities));

    /// <summary>
    /// Group folders of the room; see <see cref="InteriorEntitySet" />.
    /// </summary>
    public IReadOnlyList<InteriorEntitySet> InteriorEntitySets
    {
        get => _entitySets;
        init => _entitySets = value;
    }

    /// <summary>
    /// Adding the same set twice yields two entries, and both contribute entities to
    /// AllInteriorEntities.
    /// </summary>
    internal void AddEntitySet(InteriorEntitySet set)
        => _entitySets = [.._entitySets, set];

    /// <summary>
    /// Removes every entry that is the same object reference, since InteriorEntitySet is a class
    /// without its own equality.
    /// </summary>
    internal void RemoveEntitySet(InteriorEntitySet set)
        => _entitySets = _entitySets.Where(s => s != set).ToList();
}
