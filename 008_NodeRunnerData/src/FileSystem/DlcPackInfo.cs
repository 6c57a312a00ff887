namespace NodeRunner.Data.FileSystem;

/// <summary>
/// A dlc.rpf pack: its name and display name.
/// </summary>
public sealed record DlcPackInfo( string Name, string DisplayName );
