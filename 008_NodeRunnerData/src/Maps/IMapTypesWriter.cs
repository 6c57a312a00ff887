namespace NodeRunner.Data.Maps;

/// <summary>Rewrites a map types file with the given interior archetypes.</summary>
public interface IMapTypesWriter
{
    /// <summary>
    /// Interiors listed here replace those in the source.
    /// </summary>
    MapFileContent Write(ReadOnlySpan<byte> source, IReadOnlyList<Archetype> interiors);
}
