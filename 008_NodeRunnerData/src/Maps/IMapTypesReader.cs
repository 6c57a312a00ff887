namespace NodeRunner.Data.Maps;

/// <summary>Decodes a map types file.</summary>
public interface IMapTypesReader
{
    /// <summary>
    /// Decodes archetypes, interiors included.
    /// </summary>
    MapTypes Read(ReadOnlySpan<byte> data);
}
