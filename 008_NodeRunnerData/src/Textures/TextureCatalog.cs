using System.IO;
using NodeRunner.Data.FileSystem;
using NodeRunner.Data.Hashing;

namespace NodeRunner.Data.Textures;

/// <summary>
/// One child-to-parent texture dictionary name pair.
/// </summary>
public readonly record struct TextureParentLink(string Child, string Parent);

/// <summary>
/// Maps texture dictionary hashes to .ytd paths and to their parent dictionaries, for walking a
/// texture's search chain.
/// </summary>
public sealed class TextureCatalog
{
    /// <summary>
    /// Caps how many dictionaries a single search chain visits.
    /// </summary>
    private const int MaxChainLength = 16;

    private readonly Dictionary<uint, string> _dictionaries;
    private readonly Dictionary<uint, uint> _parents;

    public List<string> Errors { get; } = new();

    /// <summary>Internal hash to .ytd path, and child to parent.</summary>
    public TextureCatalog(Dictionary<uint, string> dictionaries, Dictionary<uint, uint> parents)
    {
        _dictionaries = dictionaries;
        _parents = parents;
    }

    public int FileCount => _dictionaries.Count;
    public int ParentLinkCount => _parents.Count;

    public static TextureCatalog Create(GameContent content, ITextureParentReader parentReader)
    {
        var parents = new Dictionary<uint, uint>();
        var errors = new List<string>();

        // Parent links come from every version of the gtxd files and vehicles.meta; when the same
        // child appears again, the later file's parent overwrites the earlier one.
        foreach (var path in content.EnumerateAllVersions(".ymt")
                     .Concat(content.EnumerateAllVersions(".meta"))
                     .Where(p => Path.GetFileNameWithoutExtension(p).EndsWith("gtxd", StringComparison.OrdinalIgnoreCase)
                                 || Path.GetFileName(p).Equals("vehicles.meta", StringComparison.OrdinalIgnoreCase)))
        {
            try
            {
                var data = content.ReadFile(path);
                if (data is null)
                    continue;

                foreach (var (child, parent) in parentReader.ReadParents(data))
                    parents[Joaat.Hash(child)] = Joaat.Hash(parent);
            }
            catch (Exception ex) when (ex is InvalidDataException or IOException)
            {
                errors.Add($"{Path.GetFileName(path)} : {ex.Message}");
            }
        }

        var catalog = new TextureCatalog(GameFileIndex.Build(content, ".ytd"), parents);
        catalog.Errors.AddRange(errors);

        return catalog;
    }

    /// <summary>Path of the .ytd whose filename hashes to the given value, or null.</summary>
    public string? Locate(uint dictionaryHash) => _dictionaries.GetValueOrDefault(dictionaryHash);

    /// <summary>
    /// Returns 0 when there is no parent, and 0 ends the walk in GetSearchChain.
    /// </summary>
    public uint GetParent(uint dictionaryHash) => _parents.GetValueOrDefault(dictionaryHash);

    /// <summary>
    /// The dictionaries to search for a texture, nearest first. Parent references form a graph rather than
    /// necessarily a path, and content may invent a loop.
    /// </summary>
    public List<string> GetSearchChain(uint dictionaryHash)
    {
        var chain = new List<string>();
        var visited = new HashSet<uint>();
        var dictionary = dictionaryHash;

        // Stops at a zero hash, after 16 dictionaries, or when a hash repeats, so a loop A to B to
        // A gives at most two entries.
        while (dictionary != 0 && visited.Count < MaxChainLength && visited.Add(dictionary))
        {
            var path = Locate(dictionary);
            // A dictionary with no file is left out of the chain, but its parent is still
            // followed.
            if (path is not null)
                chain.Add(path);

            dictionary = GetParent(dictionary);
        }

        return chain;
    }
}

public sealed class TextureData
{
    public required uint NameHash { get; init; }
    public required string Name { get; init; }
    public required int Width { get; init; }
    public required int Height { get; init; }
    public required int MipLevels { get; init; }
    public required TextureFormat Format { get; init; }
    public required byte[] Data { get; init; }
}

public static class TextureLayout
{
    public static bool IsBlockCompressed(TextureFormat format) =>
        format is TextureFormat.Bc1 or TextureFormat.Bc2 or TextureFormat.Bc3 or TextureFormat.Bc4 or TextureFormat.Bc5 or TextureFormat.Bc7;

    public static (int Pitch, int SlicePitch) Pitch(TextureFormat format, int width, int height)
    {
        // A compressed mip's edges round up to the 4x4 block.
        width = Math.Max(1, width);
        height = Math.Max(1, height);

        if (IsBlockCompressed(format))
        {
            // Bc1 and Bc4 take 8 bytes per 4x4 block and the rest take 16, so a 10x6 Bc1 mip is 3
            // blocks wide with a 24-byte pitch and a 48-byte slice.
            var blockSize = format is TextureFormat.Bc1 or TextureFormat.Bc4 ? 8 : 16;
            var pitch = (width + 3) / 4 * blockSize;
            return (pitch, pitch * ((height + 3) / 4));
        }

        var bytesPerPixel = format switch
        {
            TextureFormat.B8G8R8A8 or TextureFormat.B8G8R8X8 or TextureFormat.R8G8B8A8 => 4,
            TextureFormat.B5G5R5A1 => 2,
            TextureFormat.A8 or TextureFormat.L8 => 1,
            _ => 0, // Anything else has no size here.
        };

        return (width * bytesPerPixel, width * bytesPerPixel * height);
    }

    /// <summary>
    /// The mip levels actually present in the data. The header's count can claim more than the stream holds,
    /// so a level that would overrun the buffer ends the list rather than the read.
    /// </summary>
    public static List<MipLevel> GetMipLevels(TextureData texture)
    {
        var levels = new List<MipLevel>();
        var offset = 0;

        for (var mip = 0; mip < texture.MipLevels; mip++)
        {
            // Each level halves its edges down to 1, so a 256x64 texture at mip 7 is 2x1.
            var width = Math.Max(1, texture.Width >> mip);
            var height = Math.Max(1, texture.Height >> mip);
            var (rowPitch, slicePitch) = Pitch(texture.Format, width, height);

            // A level that is unsized or overruns the data ends the list, and every level after it
            // is dropped as well.
            if (slicePitch == 0 || offset + slicePitch > texture.Data.Length)
                break;

            levels.Add(new MipLevel(width, height, offset, rowPitch, slicePitch));
            // Levels are packed back to back, largest first, with no padding between them.
            offset += slicePitch;
        }

        return levels;
    }
}

public readonly record struct MipLevel(int Width, int Height, int Offset, int RowPitch, int SlicePitch);
