using NodeRunner.Data.Hashing;

namespace NodeRunner.Data.FileSystem;

/// <summary>
/// Which map dump(s) to use.
/// </summary>
public readonly record struct MapSelection( MapVersion Version, string? LastPack = null );
