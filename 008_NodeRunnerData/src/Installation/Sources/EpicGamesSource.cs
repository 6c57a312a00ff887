/*
 * Reads each *.item manifest in the manifests folder and yields the install location
 * EpicManifestParser extracts, one per matching manifest.
 */
namespace NodeRunner.Data.Installation.Sources;

/// <summary>GTA V install location from Epic Games Launcher manifests.</summary>
public sealed class EpicGamesSource : IInstallCandidateSource
{
    private readonly string _manifestsFolder;

    /// <summary>
    /// Any folder can be supplied; the parameterless constructor uses the launcher's default
    /// location.
    /// </summary>
    public EpicGamesSource(string manifestsFolder) => _manifestsFolder = manifestsFolder;

    /// <summary>The launcher's own manifests folder, under the machine's program data.</summary>
    public EpicGamesSource() : this(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Epic", "EpicGamesLauncher", "Data", "Manifests"))
    {
    }

    public string Name => "Epic Games";

    public IEnumerable<string> GetCandidateFolders()
    {
        // The folder is checked when enumeration starts, not at construction, because this method
        // is an iterator.
        if (!Directory.Exists(_manifestsFolder))
            yield break;

        // An error from listing the folder is not caught here, so it reaches the caller, and
        // GameInstallLocator then skips this source.
        foreach (string itemFile in Directory.EnumerateFiles(_manifestsFolder, "*.item"))
        {
            string? location = null;
            // A manifest that cannot be read or parsed is skipped without affecting the other
            // files.
            try { location = EpicManifestParser.TryGetGameInstallLocation(File.ReadAllText(itemFile)); }
            catch (Exception) { }
            // The location is yielded as written in the manifest; checking that it is a real
            // installation is left to the caller.
            if (location is not null)
                yield return location;
        }
    }
}
