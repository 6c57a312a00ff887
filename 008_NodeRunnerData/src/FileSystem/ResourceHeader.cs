namespace NodeRunner.Data.FileSystem;

/// <summary>
/// The header of a resource file: its version and the page flags of its system and graphics parts.
/// </summary>
public readonly record struct ResourceHeader(int Version, uint SystemFlags, uint GraphicsFlags);
