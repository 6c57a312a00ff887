/*
 * Pairs a name hash with its archetypes; both are required at creation.
 */
namespace NodeRunner.Data.Maps;

public sealed class MapTypes
{
    public required uint NameHash { get; init; }
    public required IReadOnlyList<Archetype> Archetypes { get; init; }
}
