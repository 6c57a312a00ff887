using NodeRunner.Data.Hashing;
using NodeRunner.Data.Textures;

namespace NodeRunner.Data.Native.Gta4;

/// <summary>
/// The GTA IV texture dictionary layout:
///
///   base+16  u32         m_Hashes (item hashes)
///   base+24  PgArray     m_Items  {pointer-to-array of pointer to grcTexture}
///
/// The texture header: name pointer at 20, width/height at 28/30, format at 32,
/// mip count at 39, pixel data pointer at 72.
/// </summary>
public static class Gta4Textures
{
    private const int DictionaryHashes = 0x10;
    private const int DictionaryItems = 0x18;
    private const int TextureName = 0x14;
    private const int TextureWidth = 0x1C;
    private const int TextureHeight = 0x1E;
    private const int TextureFormatAt = 0x20;
    private const int TextureLevels = 0x27;
    private const int TextureData = 0x48;

    /// <summary>Hash -> texture for one dictionary resource, keyed by the stored
    /// hash, or by the texture's name hash when none is stored.</summary>
    public static Dictionary<uint, TextureData> ReadDictionary(Gta4Drawables.Resource res, int dictionary)
    {
        Dictionary<uint, TextureData> result = new();
        if (dictionary < 0)
        {
            return result;
        }

        // Stored hashes are read in step with the items, the nth hash belonging to the nth texture
        // pointer.
        int hashes = res.Pointer(dictionary + DictionaryHashes);
        int index = 0;
        foreach (int texture in res.Pointers(dictionary + DictionaryItems))
        {
            uint stored = res.UInt(hashes + index++ * 4);
            TextureData? tex = ReadTexture(res, texture);
            if (tex is not null)
            {
                // A zero stored hash falls back to the name hash; a duplicate key keeps the last
                // texture.
                result[stored != 0 ? stored : tex.NameHash] = tex;
            }
        }

        return result;
    }

    /// <summary>The bare name of a texture: "platform:/textures/stadturn.dds" -> "stadturn".</summary>
    public static string BareName(string name)
    {
        // Everything up to the last slash, backslash or colon is dropped, then a ".dds" suffix in
        // any case.
        int slash = name.LastIndexOfAny(['/', '\\', ':']);
        if (slash >= 0)
        {
            name = name[(slash + 1)..];
        }

        return name.EndsWith(".dds", StringComparison.OrdinalIgnoreCase) ? name[..^4] : name;
    }

    private static TextureData? ReadTexture(Gta4Drawables.Resource res, int texture)
    {
        if (texture < 0)
        {
            return null;
        }

        TextureFormat format = Format(res.UInt(texture + TextureFormatAt));
        int width = res.UShort(texture + TextureWidth);
        int height = res.UShort(texture + TextureHeight);
        // The index is clamped to the buffer end and the count raised to at least one, so a
        // truncated header still reads one level.
        int mipCount = Math.Max(1, (int)res.Data[Math.Min(texture + TextureLevels, res.Data.Length - 1)]);
        int data = res.Pointer(texture + TextureData);
        if (format == TextureFormat.Unknown || width == 0 || height == 0 || data < 0)
        {
            return null;
        }

        int length = 0;
        int mips;
        // Mips are counted only while they fit in the buffer, so a truncated resource keeps its
        // leading whole levels.
        for (mips = 0; mips < mipCount; mips++)
        {
            int mipLength = TextureLayout.Pitch(format, width >> mips, height >> mips).SlicePitch;
            // The sum is done in long so a large data offset cannot overflow past the check.
            if ((long)data + length + mipLength > res.Data.Length)
            {
                break;
            }

            length += mipLength;
        }

        // Not even the first level fits, so the texture is dropped.
        if (mips == 0)
        {
            return null;
        }

        // A missing name becomes empty, which still hashes to a key.
        string name = BareName(res.String(res.Pointer(texture + TextureName)) ?? "");
        return new TextureData
        {
            NameHash = Joaat.Hash(name), Name = name,
            Width = width, Height = height, MipLevels = mips, Format = format,
            Data = res.Data.AsSpan(data, length).ToArray()
        };
    }

    /// <summary>The texture's D3DFORMAT: the DXT FourCC codes and the numbered
    /// formats below; any other value is unknown.</summary>
    private static TextureFormat Format(uint d3d) => d3d switch
    {
        0x31545844 => TextureFormat.Bc1,
        0x33545844 => TextureFormat.Bc2,
        0x35545844 => TextureFormat.Bc3,
        0x15 => TextureFormat.B8G8R8A8,        // A8R8G8B8
        0x16 => TextureFormat.B8G8R8X8,        // X8R8G8B8
        0x19 => TextureFormat.B5G5R5A1,       // A1R5G5B5
        0x1C => TextureFormat.A8,           // A8
        0x32 => TextureFormat.L8,        // L8
        _ => TextureFormat.Unknown
    };
}
