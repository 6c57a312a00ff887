using System.Globalization;

namespace NodeRunner.Data.Hashing;

/// <summary>
/// Parses user input that may be a name or a hash: <c>1937506054</c>,
/// <c>-1596419712</c> (signed int32 form), or <c>0x7366A046</c>.  Anything
/// else is treated as a name.
/// </summary>
public static class HashText
{
    public static uint? TryParse( string text )
    {
        text = text.Trim();

        if ( text.StartsWith( "0x", StringComparison.OrdinalIgnoreCase ) )
        {
            // "0x" plus one to eight hex digits; longer text would overflow a uint and is rejected
            // instead of falling through to name parsing.
            return text.Length is > 2 and <= 10
                   && uint.TryParse( text.AsSpan( 2 ), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var hex )
                ? hex
                : null;
        }

        // NumberStyles.None rejects signs and whitespace, so negative input reaches the int32 path
        // below.
        if ( uint.TryParse( text, NumberStyles.None, CultureInfo.InvariantCulture, out var unsigned ) )
        {
            return unsigned;
        }

        // Values above int.MaxValue were already taken by the uint path, so only negatives land
        // here.
        if ( int.TryParse( text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var signed ) )
        {
            // The signed form reinterprets bits, e.g. -1 becomes 0xFFFFFFFF.
            return unchecked( (uint)signed );
        }

        return null;
    }

    /// <summary>
    /// True when the text is at least two characters of ASCII letters,
    /// digits, <c>-</c>, <c>.</c> or <c>_</c>.
    /// </summary>
    public static bool IsName( string text )
    {
        return text.Length >= 2 && text.All( c => char.IsAsciiLetterOrDigit( c ) || c is '-' or '.' or '_' );
    }
}
