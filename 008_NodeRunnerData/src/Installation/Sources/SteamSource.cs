/*
 * Builds candidate game folders by joining each Steam library root with steamapps\common and each
 * game folder name. Libraries() finds the Steam root and adds the roots listed in
 * libraryfolders.vdf.
 */
namespace NodeRunner.Data.Installation.Sources;

/// <summary>
/// Steam libraries.  Each known game folder name is tried in every library.
/// </summary>
public sealed class SteamSource : IInstallCandidateSource
{
    internal static readonly string[] GameFolderNames = ["Grand Theft Auto V", "Grand Theft Auto V Enhanced"];

    public string Name => "Steam";

    public IEnumerable<string> GetCandidateFolders()
    {
        foreach (var library in Libraries())
        {
            foreach (var game in GameFolderNames)
            {
                yield return Path.Combine( library, "steamapps", "common", game );
            }
        }
    }

    /// <summary>
    /// Steam install root plus every library listed in
    /// <c>steamapps/libraryfolders.vdf</c>.
    /// </summary>
    internal static List<string> Libraries()
    {
        // The machine InstallPath is tried first; the user SteamPath is read only when that
        // returns null.
        var root =
            RegistryHelper.ReadMachineString( @"SOFTWARE\WOW6432Node\Valve\Steam", "InstallPath" )
            ?? RegistryHelper.ReadUserString( @"Software\Valve\Steam", "SteamPath" );

        if ( string.IsNullOrWhiteSpace( root ) )
        {
            // With no root there are no libraries, so GetCandidateFolders yields nothing.
            return [];
        }

        var libraries = new List<string> { root };
        var vdf = Path.Combine( root, "steamapps", "libraryfolders.vdf" );
        if ( File.Exists( vdf ) )
        {
            libraries.AddRange( SteamLibraryParser.ParseLibraryPaths( File.ReadAllText( vdf ) ) );
        }

        // The root may also appear in the vdf list, so duplicates are dropped case-insensitively,
        // keeping the first occurrence.
        return libraries.Distinct( StringComparer.OrdinalIgnoreCase ).ToList();
    }
}
