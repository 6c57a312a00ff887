/*
 * Locates a classic-game install folder by probing candidate paths in a fixed order and returning
 * the first that passes. Find walks Candidates lazily and hands each to Resolve, so later
 * candidates, including the drive scans, are only produced if earlier ones fail. Resolve accepts
 * the folder itself or its first matching direct subfolder. IsGameFolder requires the game's map
 * list and models\gta3.img, and uses gta_int.img to tell SanAndreas from the other two. Filesystem
 * and path errors are caught and treated as not found.
 */
using NodeRunner.Data.Installation.Sources;

namespace NodeRunner.Data.Installation;

/// <summary>
/// Finds a GTA III / Vice City / San Andreas installation: detected by the map list
/// (gta3.dat / gta_vc.dat / gta.dat) and the models\gta3.img archive.
/// </summary>
public static class ClassicInstallLocator
{
    public static readonly ClassicGame[] Games = [ClassicGame.Gta3, ClassicGame.ViceCity, ClassicGame.SanAndreas];

    /// <summary>
    /// The path is relative to the install folder; any value other than Gta3 or ViceCity, including
    /// an undefined enum value, maps to data\gta.dat.
    /// </summary>
    public static string MapList(ClassicGame game) => game switch
    {
        ClassicGame.Gta3 => Path.Combine("data", "gta3.dat"),
        ClassicGame.ViceCity => Path.Combine("data", "gta_vc.dat"),
        _ => Path.Combine("data", "gta.dat"),
    };

    /// <summary>
    /// As in MapList, every value that is not Gta3 or ViceCity falls to the San Andreas label.
    /// </summary>
    public static string DisplayName(ClassicGame game) => game switch
    {
        ClassicGame.Gta3 => "GTA III",
        ClassicGame.ViceCity => "Vice City",
        _ => "San Andreas",
    };

    /// <summary>Only San Andreas has models\gta_int.img; its presence must match the game asked for.</summary>
    public static bool IsGameFolder(string folder, ClassicGame game)
    {
        try
        {
            // All three games are checked for models\gta3.img, so it cannot tell them apart; the
            // map list check does part of that work.
            if (string.IsNullOrWhiteSpace(folder) || !File.Exists(Path.Combine(folder, MapList(game))) ||
                !File.Exists(Path.Combine(folder, "models", "gta3.img"))) return false;
            // For example, a folder holding data\gta.dat, gta3.img and gta_int.img passes for
            // SanAndreas. The same folder fails for ViceCity even if gta_vc.dat is also present,
            // because gta_int.img is there.
            return File.Exists(Path.Combine(folder, "models", "gta_int.img")) == (game == ClassicGame.SanAndreas);
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException) { return false; }
    }

    /// <summary>The game folder itself, or a subfolder containing it.</summary>
    public static string? Resolve(string folder, ClassicGame game)
    {
        if (string.IsNullOrWhiteSpace(folder)) return null;
        try
        {
            // Surrounding spaces and quotes are stripped first, so a pasted quoted path still
            // resolves.
            folder = Path.GetFullPath(folder.Trim().Trim('"'));
            if (IsGameFolder(folder, game)) return folder;
            if (!Directory.Exists(folder)) return null;
            // Only one level of subfolders is searched. Sorting by name, ignoring case, makes the
            // pick repeatable when several subfolders match.
            return Directory.EnumerateDirectories(folder)
                .Order(StringComparer.OrdinalIgnoreCase)
                .FirstOrDefault(sub => IsGameFolder(sub, game));
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException or IOException or UnauthorizedAccessException) { return null; }
    }

    public static string? Find(ClassicGame game)
    {
        foreach (string candidate in Candidates(game))
        {
            string? found = Resolve(candidate, game);
            if (found is not null) return found;
        }
        return null;
    }

    private static string[] FolderNames(ClassicGame game) => game switch
    {
        ClassicGame.Gta3 => ["Grand Theft Auto 3", "Grand Theft Auto III", "GTA III", "GTA3"],
        ClassicGame.ViceCity => ["Grand Theft Auto Vice City", "GTA Vice City", "GTAVC"],
        _ => ["Grand Theft Auto San Andreas", "GTA San Andreas", "GTASA"],
    };

    /// <summary>
    /// Candidates come in this order: each Steam library crossed with each folder name, then the
    /// Program Files roots, then hand-installed folders on fixed drives.
    /// </summary>
    private static IEnumerable<string> Candidates(ClassicGame game)
    {
        List<string> steamLibraries;
        // If reading the Steam libraries throws, that source is skipped and the other candidates
        // are still produced.
        try { steamLibraries = SteamSource.Libraries(); }
        catch (Exception) { steamLibraries = []; }

        foreach (var library in steamLibraries)
            foreach (string name in FolderNames(game))
                yield return Path.Combine(library, "steamapps", "common", name);

        // Empty paths are dropped, and Distinct removes the duplicate when both special folders
        // resolve to the same path.
        foreach (var library in new[] { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) }
                 .Where(r => !string.IsNullOrEmpty(r)).Distinct())
            foreach (string name in FolderNames(game))
            {
                yield return Path.Combine(library, "Rockstar Games", name);
                yield return Path.Combine(library, name);
            }

        // Every non-system folder found is yielded, and Resolve also looks one level inside each,
        // which reaches drive\Games\X\Y.
        foreach (string hand in HandInstalledFolders())
            yield return hand;
    }

    /// <summary>
    /// These folder names are skipped when scanning drive roots, with matching that ignores case.
    /// </summary>
    private static readonly HashSet<string> SystemFolders = new(StringComparer.OrdinalIgnoreCase)
    {
        "Windows", "ProgramData", "System Volume Information", "Recovery", "PerfLogs", "Users",
        "Program Files", "Program Files (x86)", "Intel", "AMD", "NVIDIA", "OneDriveTemp", "Config.Msi",
    };

    /// <summary>Root folders and their Games/Jeux subfolders on fixed drives.</summary>
    private static IEnumerable<string> HandInstalledFolders()
    {
        DriveInfo[] drives;
        // If the drives cannot be listed, no hand-installed candidates are produced.
        try { drives = DriveInfo.GetDrives(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { yield break; }
        foreach (var drive in drives)
        {
            bool fixedReady;
            // Drives that are not fixed or not ready, or whose status throws, are skipped.
            try { fixedReady = drive.DriveType == DriveType.Fixed && drive.IsReady; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { fixedReady = false; }
            if (!fixedReady) continue;
            // Each drive is scanned at its root and in its Games and Jeux folders. Only their
            // immediate children are yielded; a missing or unreadable folder contributes nothing.
            foreach (string root in new[] { drive.RootDirectory.FullName, Path.Combine(drive.RootDirectory.FullName, "Games"), Path.Combine(drive.RootDirectory.FullName, "Jeux") })
            {
                string[] dirs;
                try { dirs = Directory.Exists(root) ? Directory.GetDirectories(root) : []; }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { dirs = []; }
                foreach (string dir in dirs)
                {
                    string name = Path.GetFileName(dir);
                    // Names starting with '$', such as the recycle bin folder, are skipped along
                    // with the listed system folders.
                    if (name.StartsWith('$') || SystemFolders.Contains(name)) continue;
                    yield return dir;
                }
            }
        }
    }
}
