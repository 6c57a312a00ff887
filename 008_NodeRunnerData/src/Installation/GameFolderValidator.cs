/*
 * Turns a folder path into a GameInstallation when the folder holds one of the two executables.
 * TryCreate normalizes the path by trimming it, stripping quotes and making it absolute, then asks
 * DetectEdition.
 */
namespace NodeRunner.Data.Installation;

/// <summary>
/// A folder is a valid GTA V installation if it contains either GTA5.exe (Legacy)
/// or GTA5_Enhanced.exe (Enhanced).
/// </summary>
public static class GameFolderValidator
{
    public const string LegacyExecutable = "GTA5.exe";
    public const string EnhancedExecutable = "GTA5_Enhanced.exe";

    public static GameEdition? DetectEdition(string folderPath)
    {
        if (string.IsNullOrWhiteSpace(folderPath) || !Directory.Exists(folderPath))
            return null;

        // The Enhanced executable is checked first, so a folder containing both files is reported
        // as Enhanced.
        if (File.Exists(Path.Combine(folderPath, EnhancedExecutable)))
            return GameEdition.Enhanced;

        if (File.Exists(Path.Combine(folderPath, LegacyExecutable)))
            return GameEdition.Legacy;

        return null;
    }

    public static GameInstallation? TryCreate(string folderPath, string source)
    {
        if (string.IsNullOrWhiteSpace(folderPath))
            return null;

        string fullPath;
        try
        {
            // Any exception from normalizing the path means no installation rather than an error.
            fullPath = Path.GetFullPath(folderPath.Trim().Trim('"'));
        }
        catch (Exception)
        {
            return null;
        }

        GameEdition? edition = DetectEdition(fullPath);
        return edition is null ? null : new GameInstallation(fullPath, edition.Value, source);
    }
}
