using System.Text.RegularExpressions;

namespace NodeRunner.Data.Installation.Sources;

/// <summary>
/// Parses Steam's <c>libraryfolders.vdf</c> (whose paths live under a
/// <c>"path"</c> key) for every library root path.
/// </summary>
public static partial class SteamLibraryParser
{
    /// <summary>
    /// The value may contain escaped characters (backslash plus any char) but stops at the first
    /// unescaped quote.
    /// </summary>
    [GeneratedRegex( "\"path\"\\s+\"(?<p>(?:[^\"\\\\]|\\\\.)*)\"", RegexOptions.IgnoreCase )]
    private static partial Regex PathEntry();

    /// <summary>Returns every library root, with VDF <c>\\</c> unescaped.</summary>
    public static IReadOnlyList<string> ParseLibraryPaths( string vdfText )
    {
        var paths = new List<string>();
        foreach ( Match match in PathEntry().Matches( vdfText ) )
        {
            // Only doubled backslashes are unescaped; other escapes such as \" are kept as
            // written.
            var path = match.Groups["p"].Value.Replace( @"\\", @"\" );
            if ( !string.IsNullOrWhiteSpace( path ) )
            {
                paths.Add( path );
            }
        }

        return paths;
    }
}
