/*
 * Immutable descriptions of a DLC pack: DlcSetup names the device, ordering and content file,
 * while DlcContent lists data files and maps keys to DlcChangeSet entries, each listing files to
 * invalidate, disable and enable.
 */
namespace NodeRunner.Data.Dlc;

public sealed class DlcSetup
{
    /// <summary>
    /// The required modifier makes the compiler reject any initializer that omits DeviceName.
    /// </summary>
    public required string DeviceName { get; init; }
    public string? Name { get; init; }
    public int Order { get; init; }
    public int SubPackCount { get; init; }
    public string ContentFile { get; init; } = "content.xml";

    /// <summary>
    /// Empty by default, so an unset dictionary is never null.
    /// </summary>
    public IReadOnlyDictionary<string, IReadOnlyList<string>> ChangeSetGroups { get; init; }
        = new Dictionary<string, IReadOnlyList<string>>();
}

public sealed class DlcContent
{
    public IReadOnlyList<DlcDataFile> DataFiles { get; init; } = Array.Empty<DlcDataFile>();
    public IReadOnlyDictionary<string, DlcChangeSet> ChangeSets { get; init; }
        = new Dictionary<string, DlcChangeSet>();
}

public sealed record DlcDataFile(string FileName, string FileType, bool Disabled);

public sealed class DlcChangeSet
{
    public required string Name { get; init; }
    public IReadOnlyList<string> FilesToInvalidate { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> FilesToDisable { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> FilesToEnable { get; init; } = Array.Empty<string>();
}
