/*
 * Reads texture dictionary resources into TextureData keyed by name hash, and can rewrite a
 * dictionary with one texture replaced. Every reading path walks the same layout: a count at
 * offset 56 and a pointer at 48 to an array of 8-byte texture pointers. Each pointer resolves to a
 * fixed-size texture struct, read at Legacy or Enhanced offsets depending on
 * ResourceData.Enhanced. LocateDictionary only finds where pixels lie. ReadDictionary copies them.
 * ReadWithSettings also keeps the per-texture fields YtdBuilder writes, and Rebuild passes such
 * entries back to YtdBuilder.Build.
 */
using NodeRunner.Data.FileSystem;
using NodeRunner.Data.Native.Archives;
using NodeRunner.Data.Native.Resources;
using NodeRunner.Data.Textures;

namespace NodeRunner.Data.Native.Textures;

// Dictionnaire de textures de GTA V. Chaque texture pointe sur son nom et
// sur ses données brutes regroupées dans la ressource.
// La version Enhanced (5) range les champs de chaque texture autrement.
public sealed class YtdReader : ITextureReader
{
    private readonly IGameFileSystem _files;

    /// <summary>
    /// Read and StoredTextures compare the resource header version with this value to switch res
    /// into the Enhanced field layout.
    /// </summary>
    public const int EnhancedVersion = 5;

    /// <summary>
    /// Offsets relative to the start of the dictionary struct.
    /// </summary>
    private const int TexturesPointer = 48, TexturesCount = 56;
    /// <summary>
    /// Legacy texture struct offsets, 144 bytes in all. They match the offsets YtdBuilder writes.
    /// </summary>
    private const int NamePointer = 40, Unknown32Offset = 50, UsageOffset = 64, ExtraFlagsOffset = 72;
    private const int WidthOffset = 80, HeightOffset = 82, StrideOffset = 86;
    private const int FormatOffset = 88, LevelsOffset = 93, DataPointer = 112;
    private const int TextureLength = 144;

    // Version Enhanced : autres positions, et tous les niveaux se suivent
    // dans une seule zone de pixels.
    private const int EnhancedWidth = 24, EnhancedHeight = 26, EnhancedFormat = 31;
    /// <summary>
    /// The name pointer is not duplicated here: Enhanced structs also keep it at NamePointer (40).
    /// </summary>
    private const int EnhancedLevels = 34, EnhancedData = 56, EnhancedUsage = 64;
    private const int EnhancedLength = 0x80;

    public YtdReader(IGameFileSystem files)
    {
        _files = files;
    }

    /// <summary>
    /// A missing file (null data) yields an empty dictionary. A file that exists but has no
    /// resource header throws InvalidDataException, which WaterLookReader.Load catches.
    /// </summary>
    public IReadOnlyDictionary<uint, TextureData> ReadTextures(string path)
    {
        var data = _files.ReadFile(path);
        if (data is null) return new Dictionary<uint, TextureData>();
        var header = _files.GetResourceHeader(path)
            ?? throw new InvalidDataException(path + " n'est pas une ressource.");
        return Read(data, header);
    }

    public static Dictionary<uint, TextureData> Read(ReadOnlySpan<byte> data, ResourceHeader header)
    {
        // Page sizes come from the header's SystemFlags, and the dictionary struct is expected at
        // offset 0.
        var res = new ResourceData(data, ResourcePages.Size(header.SystemFlags)) { Enhanced = header.Version == EnhancedVersion };
        return ReadDictionary(res, 0);
    }

    internal static Dictionary<uint, TextureData> ReadDictionary(ResourceData res, int offset)
    {
        var result = new Dictionary<uint, TextureData>();
        foreach (var texture in LocateDictionary(res, offset))
        {
            // Textures sharing a name hash overwrite each other, so the last one in the pointer
            // array wins. ToArray copies the pixels, so the result does not refer to the input
            // span.
            result[texture.NameHash] = new TextureData
            {
                NameHash = texture.NameHash,
                Name = texture.Name,
                Width = texture.Width,
                Height = texture.Height,
                MipLevels = texture.MipLevels,
                Format = texture.Format,
                Data = res.Bytes(texture.DataAt, texture.Length).ToArray(),
            };
        }
        return result;
    }

    // Position de chaque texture stockée, vers les données compressées non
    // recopiées.
    public static List<StoredTexture> StoredTextures(ReadOnlySpan<byte> data, ResourceHeader header)
    {
        // The returned locations are offsets into this same data, so they must be read back
        // against it, as Rebuild does with location.Read(data).
        var res = new ResourceData(data, ResourcePages.Size(header.SystemFlags)) { Enhanced = header.Version == EnhancedVersion };
        return LocateDictionary(res, 0);
    }

    // Remplace une texture sans recopier les autres : leurs pixels restent
    // compressés. Rends des données Legacy avec un en-tête de version 13.
    public static byte[] Rebuild(byte[] data, ResourceHeader header, TextureData replacement)
    {
        // Enhanced input is rejected before any parsing; the ResourceData below stays in Legacy
        // mode, and every struct is resolved at 144 bytes.
        if (header.Version == EnhancedVersion)
            throw new InvalidDataException("Les dictionnaires de textures de GTA V Enhanced ne peuvent pas encore être réécrits.");
        var res = new ResourceData(data, ResourcePages.Size(header.SystemFlags));
        var count = res.UInt16(TexturesCount);
        var slice = res.ResolveArray(res.UInt64(TexturesPointer), count, sizeof(ulong), "liste des textures");

        var textures = new List<XmlTexture>();
        var found = false;
        for (var i = 0; i < count; i++)
        {
            var address = res.UInt64(slice + i * sizeof(ulong));
            if (address == 0) continue;
            var item = res.ResolveArray(address, 1, TextureLength, "texture");
            var location = LocateTexture(res, item);
            string name;
            // The name is only read once the texture is known to be packed. Any unlocatable,
            // unpacked or unnamed texture aborts the whole rebuild, unlike the readers, which skip
            // such entries.
            if (location is not { Packed: true } || (name = res.Text(res.UInt64(item + NamePointer), "nom de texture")!) is null)
            {
                // Pas compact ou sans nom : la texture ne peut pas être
                // réécrite à l'identique.
                throw new InvalidDataException("Ce dictionnaire contient une texture que NodeRunner ne sait pas réécrire.");
            }
            // Every entry with the replacement's hash is replaced. found records whether at least
            // one matched, and the untouched entries keep their stored bytes.
            var changed = location.NameHash == replacement.NameHash;
            found |= changed;
            textures.Add(new XmlTexture
            {
                Data = Named(changed ? replacement : location.Read(data), name),
                Unknown32 = res.UInt16(item + Unknown32Offset),
                UsageData = res.UInt32(item + UsageOffset),
                ExtraFlags = res.UInt32(item + ExtraFlagsOffset),
            });
        }

        // A hash absent from the dictionary throws before anything is built. YtdBuilder then
        // re-sorts the entries by hash and writes a version 13 header.
        if (!found) throw new InvalidDataException("Texture " + replacement.Name + " absente du dictionnaire.");
        return YtdBuilder.Build(textures);
    }

    /// <summary>
    /// Unlike Rebuild, textures that cannot be located or named are skipped, and packing is not
    /// required. For Enhanced input, Unknown32 is fixed at 0x80, usage keeps its low five bits
    /// (0x123 becomes 0x03) and ExtraFlags is 0.
    /// </summary>
    internal static List<XmlTexture> ReadWithSettings(ResourceData res, int offset)
    {
        var result = new List<XmlTexture>();
        var count = res.UInt16(offset + TexturesCount);
        var slice = res.ResolveArray(res.UInt64(offset + TexturesPointer), count, sizeof(ulong), "liste des textures");
        for (var i = 0; i < count; i++)
        {
            var address = res.UInt64(slice + i * sizeof(ulong));
            if (address == 0) continue;
            var t = res.ResolveArray(address, 1, res.Enhanced ? EnhancedLength : TextureLength, "texture");
            var texture = res.Enhanced ? LocateEnhancedTexture(res, t) : LocateTexture(res, t);
            // Reads the name again to keep its stored case, since the located texture's name is
            // lowercased.
            var name = res.Text(res.UInt64(t + NamePointer), "nom de texture");
            if (texture is null || name is null) continue;
            var data = res.Bytes(texture.DataAt, texture.Length).ToArray();
            result.Add(new XmlTexture
            {
                Data = new TextureData
                {
                    NameHash = texture.NameHash,
                    Name = name,
                    Width = texture.Width,
                    Height = texture.Height,
                    MipLevels = texture.MipLevels,
                    Format = texture.Format,
                    Data = data,
                },
                Unknown32 = res.Enhanced ? (ushort)0x80 : res.UInt16(t + Unknown32Offset),
                UsageData = res.Enhanced ? res.UInt32(t + UsageOffset) & 0x1F : res.UInt32(t + UsageOffset),
                ExtraFlags = res.Enhanced ? 0 : res.UInt32(t + ExtraFlagsOffset),
            });
        }
        return result;
    }

    /// <summary>
    /// Copies every field but Name. The pixel array is shared by reference, not duplicated.
    /// </summary>
    private static TextureData Named(TextureData texture, string name) => new()
    {
        NameHash = texture.NameHash,
        Name = name,
        Width = texture.Width,
        Height = texture.Height,
        MipLevels = texture.MipLevels,
        Format = texture.Format,
        Data = texture.Data,
    };

    /// <summary>
    /// Null pointer entries are skipped. Textures with no name, no pixel pointer, an unknown format
    /// or a zero dimension are dropped silently, so the result can be shorter than the count.
    /// </summary>
    internal static List<StoredTexture> LocateDictionary(ResourceData res, int offset)
    {
        var result = new List<StoredTexture>();
        var count = res.UInt16(offset + TexturesCount);
        var slice = res.ResolveArray(res.UInt64(offset + TexturesPointer), count, sizeof(ulong), "liste des textures");
        for (var i = 0; i < count; i++)
        {
            var address = res.UInt64(slice + i * sizeof(ulong));
            if (address == 0) continue;
            var item = res.Enhanced
                ? res.ResolveArray(address, 1, EnhancedLength, "texture")
                : res.ResolveArray(address, 1, TextureLength, "texture");
            var texture = res.Enhanced ? LocateEnhancedTexture(res, item) : LocateTexture(res, item);
            if (texture is not null) result.Add(texture);
        }
        return result;
    }

    private static StoredTexture? LocateTexture(ResourceData res, int t)
    {
        var name = res.Text(res.UInt64(t + NamePointer), "nom de texture");
        var width = res.UInt16(t + WidthOffset);
        var height = res.UInt16(t + HeightOffset);
        var stride = res.UInt16(t + StrideOffset);
        var format = Format(res.UInt32(t + FormatOffset));
        // A stored mip count of 0 is treated as a single level.
        var levels = Math.Max(1, (int)res.Byte(t + LevelsOffset));
        var pixels = res.UInt64(t + DataPointer);
        if (name is null || pixels == 0 || format == TextureFormat.Unknown || width == 0 || height == 0) return null;

        // Compacte seulement si le pas annoncé est exactement celui que
        // YtdBuilder écrirait.
        var packed = stride == YtdBuilder.Stride(format, width);
        // The Legacy pixel length comes from the declared stride, not from the format. packed is
        // false when that stride differs from what YtdBuilder would write, and Rebuild then
        // refuses the dictionary.
        return Locate(res, name, width, height, levels, format, pixels, PixelsLength(stride, height, levels), packed);
    }

    private static StoredTexture? LocateEnhancedTexture(ResourceData res, int t)
    {
        var name = res.Text(res.UInt64(t + NamePointer), "nom de texture");
        var width = res.UInt16(t + EnhancedWidth);
        var height = res.UInt16(t + EnhancedHeight);
        var format = EnhancedFormatOf(res.Byte(t + EnhancedFormat));
        var levels = Math.Max(1, (int)res.Byte(t + EnhancedLevels));
        var pixels = res.UInt64(t + EnhancedData);
        if (name is null || pixels == 0 || format == TextureFormat.Unknown || width == 0 || height == 0) return null;
        // Sums each level's slice size, halving both dimensions by shifting. With 3 levels of
        // 256×128 this adds 256×128, 128×64 and 64×32. These textures are always reported as
        // packed.
        var length = 0;
        for (var level = 0; level < levels; level++)
            length += TextureLayout.Pitch(format, width >> level, height >> level).SlicePitch;
        return Locate(res, name, width, height, levels, format, pixels, length, true);
    }

    private static StoredTexture Locate(ResourceData res, string name, int width, int height, int levels,
        TextureFormat format, ulong pixels, int length, bool packed)
    {
        // Resolves length bytes at the pixel address with an element size of 1; the name is
        // lowercased for the StoredTexture.
        var data = res.ResolveArray(pixels, length, 1, "pixels de " + name);
        return new StoredTexture(name.ToLowerInvariant(), width, height, levels, format, data, length, packed);
    }

    /// <summary>
    /// Each level is a quarter of the one before, using integer division. Stride 1024, height 256,
    /// 3 levels: 262144 + 65536 + 16384 = 344064. The sum is kept in a long and narrowed to int
    /// only at the end.
    /// </summary>
    private static int PixelsLength(int stride, int height, int levels)
    {
        var levelBytes = (long)stride * height;
        var total = 0L;
        for (var level = 0; level < levels; level++)
        {
            total += levelBytes;
            levelBytes /= 4;
        }

        return (int)total;
    }

    // Codes de format Legacy : FourCC ou numéros Direct3D 9.
    private static TextureFormat Format(uint code) => code switch
    {
        0x31545844 => TextureFormat.Bc1,
        0x33545844 => TextureFormat.Bc2,
        0x35545844 => TextureFormat.Bc3,
        0x31495441 => TextureFormat.Bc4,
        0x32495441 => TextureFormat.Bc5,
        0x20374342 => TextureFormat.Bc7,
        21 => TextureFormat.B8G8R8A8,
        22 => TextureFormat.B8G8R8X8,
        25 => TextureFormat.B5G5R5A1,
        28 => TextureFormat.A8,
        32 => TextureFormat.R8G8B8A8,
        50 => TextureFormat.L8,
        _ => TextureFormat.Unknown,
    };

    /// <summary>
    /// Several codes map to the same format. Any unlisted code gives Unknown, which makes
    /// LocateDictionary drop the texture.
    /// </summary>
    internal static TextureFormat EnhancedFormatOf(byte code) => code switch
    {
        71 or 72 => TextureFormat.Bc1,
        74 or 75 => TextureFormat.Bc2,
        77 or 78 => TextureFormat.Bc3,
        80 => TextureFormat.Bc4,
        83 => TextureFormat.Bc5,
        98 or 99 => TextureFormat.Bc7,
        87 or 91 => TextureFormat.B8G8R8A8,
        28 or 29 => TextureFormat.R8G8B8A8,
        86 => TextureFormat.B5G5R5A1,
        65 => TextureFormat.A8,
        61 => TextureFormat.L8,
        _ => TextureFormat.Unknown,
    };
}
