using NodeRunner.Data.Installation.Sources;

namespace NodeRunner.Data.Installation;

/// <summary>
/// Finds a Grand Theft Auto IV installation on this machine. GTA IV ships two
/// executables — GTAIV.exe and EFLC.exe (Episodes from Liberty City) — so both
/// are accepted wherever a GTA IV install folder is needed.
/// </summary>
public static class Gta4InstallLocator
{
    /// <summary>Executables that identify a GTA IV install.</summary>
    public static readonly string[] Executables = ["GTAIV.exe", "EFLC.exe"];

    public static bool IsGameFolder(string folder)
    {
        try
        {
            // A matching executable alone is not enough; the pc subfolder must also exist.
            return !string.IsNullOrWhiteSpace(folder) && Directory.Exists(folder) &&
                   Executables.Any(e => File.Exists(Path.Combine(folder, e))) &&
                   Directory.Exists(Path.Combine(folder, "pc"));
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException) { return false; }
    }

    /// <summary>The game folder itself, or a subfolder containing it.</summary>
    public static string? Resolve(string folder)
    {
        if (string.IsNullOrWhiteSpace(folder)) return null;
        try
        {
            // Unlike the classic locator, IO errors are not caught here; IsGameFolder catches its
            // own.
            folder = Path.GetFullPath(folder.Trim().Trim('"'));
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException) { return null; }
        if (IsGameFolder(folder)) return folder;
        // Also accepts a parent folder whose GTAIV or EFLC subfolder holds the game.
        foreach (string sub in new[] { "GTAIV", "EFLC" })
            if (IsGameFolder(Path.Combine(folder, sub))) return Path.Combine(folder, sub);
        return null;
    }

    /// <summary>Find an install: Steam libraries, then registry entries, then well-known folders under Program Files.</summary>
    public static string? Find()
    {
        foreach (string candidate in Candidates())
        {
            string? found = Resolve(candidate);
            if (found is not null) return found;
        }
        return null;
    }

    private static IEnumerable<string> Candidates()
    {
        List<string> steamLibraries;
        try { steamLibraries = SteamSource.Libraries(); }
        catch (Exception) { steamLibraries = []; }
        foreach (var library in steamLibraries)
        {
            yield return Path.Combine(library, "steamapps", "common", "Grand Theft Auto IV");
            yield return Path.Combine(library, "steamapps", "common", "Grand Theft Auto IV The Complete Edition");
        }
        // The WOW6432Node keys hold entries that 32-bit installers write on 64-bit Windows.
        foreach (string key in new[] { @"SOFTWARE\WOW6432Node\Rockstar Games\Grand Theft Auto IV", @"SOFTWARE\WOW6432Node\Rockstar Games\GTAIV" })
            foreach (string value in new[] { "InstallFolder", "InstallFolderSteam", "InstallFolderEpic" })
            {
                string? folder = null;
                // Registry read failures are swallowed so one missing or unreadable key does not
                // end the enumeration.
                try { folder = RegistryHelper.ReadMachineString(key, value); }
                catch (Exception) { }
                if (!string.IsNullOrWhiteSpace(folder))
                    yield return folder;
            }
        foreach (var programFiles in new[] { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) }
                 .Where(r => !string.IsNullOrEmpty(r)).Distinct())
        {
            yield return Path.Combine(programFiles, "Rockstar Games", "Grand Theft Auto IV");
            yield return Path.Combine(programFiles, "Rockstar Games", "Grand Theft Auto IV The Complete Edition");
            yield return Path.Combine(programFiles, "Steam", "steamapps", "common", "Grand Theft Auto IV");
        }
    }
}
