using NodeRunner.Data.FileSystem;

namespace NodeRunner.Data.Hashing;

/// <summary>
/// A table of JOAAT hash → readable name.  Anything not known is shown as a
/// hex hash.
/// </summary>
public sealed class HashNames
{
    private readonly Dictionary<uint, string> _names = new();
    private readonly Lock _lock = new();

    // group dictionary children are named <group>_NN_lod; candidates are
    // generated for NN in 00..99.
    private const int MaxGroupNumber = 99;

    private static readonly string[] NamedExtensions = [".ydr", ".yft", ".ydd", ".ytd", ".ymap", ".ytyp", ".ybn"];

    // group <group>_NN_lod lives in the <group>_slod_children or
    // <group>_dslod_children dictionaries.
    private static readonly string[] GroupDictionarySuffixes = ["_slod_children", "_dslod_children"];

    public int Count
    {
        get
        {
            using ( _lock.EnterScope() )
            {
                return _names.Count;
            }
        }
    }

    public void Add( string name )
    {
        using ( _lock.EnterScope() )
        {
            // TryAdd keeps the first name seen for a hash; a later colliding or re-cased name is
            // ignored.
            _names.TryAdd( Joaat.Hash( name ), name.ToLowerInvariant() );
        }
    }

    public int AddLines( IEnumerable<string> lines )
    {
        var added = 0;
        foreach ( var raw in lines )
        {
            var line = raw.Trim();
            // Blank lines and lines starting with // or # are comments and are skipped.
            if ( line.Length == 0 || line.StartsWith( "//" ) || line.StartsWith( '#' ) )
            {
                continue;
            }

            Add( line );
            // Counts lines passed to Add, including duplicates that TryAdd did not store.
            added++;
        }

        return added;
    }

    public string? TryGet( uint hash )
    {
        using ( _lock.EnterScope() )
        {
            return _names.GetValueOrDefault( hash );
        }
    }

    public string Describe( uint hash )
    {
        // Unknown hashes print as eight upper-case hex digits, e.g. 0x7366A046.
        return TryGet( hash ) ?? $"0x{hash:X8}";
    }

    /// <summary>
    /// Harvests names from a content store's file names.  Every file stem is
    /// added; derived LOD and group-child candidates are added only when
    /// their hash is in <paramref name="wanted"/>.
    /// </summary>
    public static HashNames FromFileNames( GameContent content, IReadOnlySet<uint> wanted )
    {
        var names = new HashNames();

        void AddIfWanted( string name )
        {
            if ( wanted.Contains( Joaat.Hash( name ) ) )
            {
                names.Add( name );
            }
        }

        foreach ( var extension in NamedExtensions )
        {
            foreach ( var path in content.EnumerateFiles( extension, true ) )
            {
                var stem = Path.GetFileNameWithoutExtension( path );
                // The stem itself is always added, wanted or not; only derived names are filtered
                // by the wanted set.
                names.Add( stem );
                AddIfWanted( stem + "_lod" );
                AddIfWanted( stem + "_loda" );
                AddIfWanted( stem + "_lodb" );

                foreach ( var suffix in GroupDictionarySuffixes )
                {
                    // Both suffixes are checked independently; a stem can only end with one of
                    // them, so at most one range is generated.
                    if ( !stem.EndsWith( suffix, StringComparison.OrdinalIgnoreCase ) )
                    {
                        continue;
                    }

                    // For "city_slod_children" the base is "city", giving candidates city_00_lod
                    // through city_99_lod.
                    var baseName = stem[..^suffix.Length];
                    for ( var number = 0; number <= MaxGroupNumber; number++ )
                    {
                        AddIfWanted( $"{baseName}_{number:00}_lod" );
                    }
                }
            }
        }

        return names;
    }
}
