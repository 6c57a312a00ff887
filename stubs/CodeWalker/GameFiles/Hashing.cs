// Stand-in for CodeWalker's name hashing (CodeWalker.GameFiles): the game's Jenkins
// one-at-a-time hash over the lower-cased name, and a table of the names seen so far so a hash
// can be turned back into its text. This piece does its real work.
using System.Collections.Concurrent;

namespace CodeWalker.GameFiles;

public static class JenkHash
{
    /// <summary>Jenkins one-at-a-time over the lower-cased text, one byte per character.</summary>
    public static uint GenHash(string text)
    {
        uint h = 0;
        foreach (char ch in (text ?? "").ToLowerInvariant())
        {
            h += (byte)ch; h += h << 10; h ^= h >> 6;
        }
        h += h << 3; h ^= h >> 11; h += h << 15;
        return h;
    }
}

/// <summary>The names whose hashes are known, so a hash can be shown as its name again.</summary>
public static class JenkIndex
{
    static readonly ConcurrentDictionary<uint, string> names = new();

    /// <summary>Registers a name and returns its hash.</summary>
    public static uint Ensure(string text)
    {
        var h = JenkHash.GenHash(text);
        names.TryAdd(h, text ?? "");
        return h;
    }

    /// <summary>The name of a hash, or "" when no registered name has it.</summary>
    public static string TryGetString(uint hash) => names.TryGetValue(hash, out var s) ? s : "";
}

/// <summary>A 32-bit name hash as the game's metadata stores it.</summary>
public struct MetaHash
{
    public uint Hash;
    public MetaHash(uint h) { Hash = h; }
    public static implicit operator uint(MetaHash h) => h.Hash;
    public static implicit operator MetaHash(uint v) => new(v);
    /// <summary>The hash as "hash_" and eight hex digits.</summary>
    public string Hex => "hash_" + Hash.ToString("X8");
    public override string ToString()
    {
        var s = JenkIndex.TryGetString(Hash);
        return string.IsNullOrEmpty(s) ? "hash_" + Hash.ToString("X8") : s;
    }
}

/// <summary>A 32-bit text hash (the .sps and shader names of a drawable).</summary>
public struct TextHash
{
    public uint Hash;
    public TextHash(uint h) { Hash = h; }
    public static implicit operator uint(TextHash h) => h.Hash;
    public static implicit operator TextHash(uint v) => new(v);
    public override string ToString() => new MetaHash(Hash).ToString();
}
