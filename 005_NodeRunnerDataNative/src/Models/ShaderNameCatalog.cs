/*
 * Builds a lookup from 32-bit Joaat hashes to names by hashing the file names of shader files and
 * the identifier strings found inside compiled shaders. DrawableXml uses the indexer to turn
 * shader and parameter hashes back into text.
 */
using System.Text;
using NodeRunner.Data.FileSystem;
using NodeRunner.Data.Hashing;

namespace NodeRunner.Data.Native.Models;

/// <summary>Recovers shader/parameter names from shader databases and compiled shader strings.</summary>
public sealed class ShaderNameCatalog
{
    private readonly Dictionary<uint, string> _names = new();

    public int Count => _names.Count;

    /// <summary>
    /// Returns null for a hash with no known name.
    /// </summary>
    public string this[uint hash] => _names.GetValueOrDefault(hash);

    /// <summary>
    /// .sps names are added lowercased, both with and without extension; .fxc files count only
    /// under a win32_40_final folder, where they add their stem and their embedded strings.
    /// </summary>
    public static ShaderNameCatalog Read(IGameFileSystem files)
    {
        var names = new ShaderNameCatalog();
        foreach (string file in files.EnumerateFiles(".sps"))
        {
            string name = Path.GetFileName(file).ToLowerInvariant();
            names.Add(name);
            names.Add(Path.GetFileNameWithoutExtension(name));
        }

        foreach (string file in files.EnumerateFiles(".fxc"))
        {
            if (file.Contains("\\win32_40_final\\", StringComparison.OrdinalIgnoreCase))
            {
                names.Add(Path.GetFileNameWithoutExtension(file).ToLowerInvariant());
                byte[] data = files.ReadFile(file);
                if (data != null)
                {
                    names.AddStrings(data);
                }
            }
        }

        return names;
    }

    /// <summary>
    /// TryAdd keeps the first name stored for a hash.
    /// </summary>
    public void Add(string name)
    {
        _names.TryAdd(Joaat.Hash(name), name);
    }

    private void AddStrings(ReadOnlySpan<byte> data)
    {
        // Finds length-prefixed strings: a byte L of 3 to 64, then L-1 identifier bytes and a zero
        // at i+L; for L = 5, that is four characters and a terminator. A match moves i onto the
        // terminator, skipping its text.
        for (int i = 0; i + 2 < data.Length; i++)
        {
            int length = data[i];
            if (length is >= 3 and <= 64 && i + length < data.Length && data[i + length] == 0)
            {
                ReadOnlySpan<byte> text = data.Slice(i + 1, length - 1);
                if (IsIdentifier(text))
                {
                    Add(Encoding.ASCII.GetString(text));
                    i += length;
                }
            }
        }
    }

    private static bool IsIdentifier(ReadOnlySpan<byte> text)
    {
        if (text.Length == 0 || (!char.IsAsciiLetter((char)text[0]) && text[0] != '_'))
        {
            return false;
        }

        foreach (byte b in text)
        {
            if (!char.IsAsciiLetterOrDigit((char)b) && b != '_')
            {
                return false;
            }
        }

        return true;
    }
}
