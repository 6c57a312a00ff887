/*
 * Runs each source in the order given and validates every candidate through
 * GameFolderValidator.TryCreate. It keeps only the first installation found for each folder, so an
 * earlier source's Name is the one recorded.
 */
namespace NodeRunner.Data.Installation;

/// <summary>
/// Orchestrates install discovery: collects candidate folders from every source,
/// validates each one (a folder missing GTA5.exe/GTA5_Enhanced.exe is ignored)
/// and de-duplicates by normalized path.
/// </summary>
public sealed class GameInstallLocator
{
    private readonly IReadOnlyList<IInstallCandidateSource> _sources;

    public GameInstallLocator(IEnumerable<IInstallCandidateSource> sources)
    {
        // The sources are copied once, so FindAll does not re-enumerate the caller's sequence.
        _sources = sources.ToList();
    }

    /// <summary>
    /// This list order sets precedence for de-duplication and for FindPreferred's fallback.
    /// </summary>
    public static GameInstallLocator CreateDefault() => new(
    [
        new Sources.RockstarLauncherSource(),
        new Sources.SteamSource(),
        new Sources.EpicGamesSource(),
        new Sources.DefaultFoldersSource(),
    ]);

    public IReadOnlyList<GameInstallation> FindAll()
    {
        var results = new List<GameInstallation>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (IInstallCandidateSource source in _sources)
        {
            List<string> candidates;
            // Materializing inside the try means an exception raised partway through a lazy source
            // drops that whole source, including folders it yielded before failing.
            try { candidates = source.GetCandidateFolders().ToList(); }
            catch (Exception) { continue; }
            foreach (string folder in candidates)
            {
                GameInstallation? installation = GameFolderValidator.TryCreate(folder, source.Name);
                if (installation is null)
                    continue;

                // Trailing separators are trimmed and the set ignores case, so C:\Games\GTAV\ and
                // c:\games\gtav share one key.
                string key = installation.FolderPath.TrimEnd('\\', '/');
                if (!seen.Add(key))
                    continue;

                results.Add(installation);
            }
        }

        return results;
    }

    /// <summary>Preferred installation: Legacy first, then Enhanced.</summary>
    public GameInstallation? FindPreferred()
    {
        IReadOnlyList<GameInstallation> all = FindAll();
        // A Legacy install is chosen even if it was found after an Enhanced one. Otherwise the
        // first result in source order is used, or null when nothing was found.
        return all.FirstOrDefault(i => i.Edition == GameEdition.Legacy) ?? all.FirstOrDefault();
    }
}
