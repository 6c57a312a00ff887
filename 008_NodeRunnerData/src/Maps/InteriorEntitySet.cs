namespace NodeRunner.Data.Maps;

/// <summary>
/// A named group folder inside an MLO room — maps to one of the archetype's
/// <c>mloEntitySet</c> entries. Holds the entities placed inside that set.
/// </summary>
public sealed class InteriorEntitySet(uint nameHash, IReadOnlyList<MapEntity> entities)
{
    /// <summary>
    /// Name hash of the entity set (<c>mloEntitySet::name</c>).
    /// </summary>
    public uint NameHash { get; internal set; } = nameHash;

    /// <summary>
    /// Entities placed inside this set.
    /// </summary>
    public IReadOnlyList<MapEntity> Entities { get; private set; } = entities;

    /// <summary>
    /// Builds a new list on each add, so a list read earlier from Entities is never changed
    /// afterwards.
    /// </summary>
    internal void AddEntity(MapEntity entity)
        => Entities = [..Entities, entity];
}
