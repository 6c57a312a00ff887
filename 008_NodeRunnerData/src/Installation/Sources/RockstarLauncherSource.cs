/*
 * Yields candidate install folders from the Rockstar registry keys under HKEY_LOCAL_MACHINE: for
 * each key and value pair that holds a non-blank path, the path comes first, then its parent.
 * Enumeration is lazy, so registry reads happen only as the caller iterates, and a missing key or
 * non-Windows host yields nothing.
 */
namespace NodeRunner.Data.Installation.Sources;

/// <summary>
/// The Rockstar Games Launcher install key.  Each known value is yielded as
/// a candidate folder, followed by its parent directory.
/// </summary>
public sealed class RockstarLauncherSource : IInstallCandidateSource
{
    private static readonly string[] Keys =
    [
        @"SOFTWARE\WOW6432Node\Rockstar Games\Grand Theft Auto V",
        @"SOFTWARE\WOW6432Node\Rockstar Games\GTA V Enhanced",
        @"SOFTWARE\WOW6432Node\Rockstar Games\Grand Theft Auto V Enhanced",
    ];

    private static readonly string[] Values = ["InstallFolder", "InstallFolderSteam", "InstallFolderEpic"];

    public string Name => "Rockstar Launcher";

    public IEnumerable<string> GetCandidateFolders()
    {
        foreach (var key in Keys)
        {
            foreach (var value in Values)
            {
                var path = RegistryHelper.ReadMachineString( key, value );
                if ( !string.IsNullOrWhiteSpace( path ) )
                {
                    yield return path;

                    // Trailing separators are trimmed first so that "C:\Games\GTAV\" gives the
                    // parent "C:\Games", not "C:\Games\GTAV".
                    var directory = Path.GetDirectoryName( path.TrimEnd( '\\', '/' ) );
                    if ( !string.IsNullOrEmpty( directory ) )
                    {
                        yield return directory;
                    }
                }
            }
        }
    }
}
