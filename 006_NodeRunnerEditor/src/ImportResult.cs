namespace NodeRunner.Editor;

/// <summary>
/// What an import brought into a project: the files copied, those left out and why, and the
/// resource files that came with them.
/// </summary>
public sealed record ImportResult(
    MapProject Project,
    int Copied,
    IReadOnlyList<string> Duplicates,
    IReadOnlyList<string> Ignored,
    string? Author)
{
    /// <summary>Files copied under a name the game protects.</summary>
    public IReadOnlyList<string> Protected { get; init; } = [];

    /// <summary>XML exports converted to their binary file.</summary>
    public int Converted { get; init; }

    /// <summary>Files that replaced one already in the project.</summary>
    public int Replaced { get; init; }

    /// <summary>Resource files copied under resource/.</summary>
    public int ResourceFiles { get; init; }
}
