namespace NodeRunner.Data.Hashing;

/// <summary>
/// Jenkins one-at-a-time hash, the scheme GTA uses for archetype names.
/// Input is lower-cased before hashing.
/// </summary>
public static class Joaat
{
    public static uint Hash( string text )
    {
        const uint initialValue = 0;
        var hash = initialValue;

        foreach ( var raw in text )
        {
            // Lower-casing per character makes hashes case-insensitive; the byte cast keeps only
            // the low eight bits of each char.
            var character = char.ToLowerInvariant( raw );
            hash += (byte)character;
            hash += hash << 10;
            hash ^= hash >> 6;
        }

        // Final avalanche mixing; empty input hashes to 0.
        hash += hash << 3;
        hash ^= hash >> 11;
        hash += hash << 15;
        return hash;
    }
}
