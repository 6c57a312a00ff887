// Stand-in for CodeWalker's texture conversion (CodeWalker.Utils). A DDS file on disk is read
// for real: its header here, its block-compressed pixels by the served BCnEncoder.Net package.
// Textures of the game's own dictionaries only exist when one was read from the archives, which
// the stand-in cannot do: for those these calls say so.
using BCnEncoder.Decoder;
using BCnEncoder.Shared.ImageFiles;
using CodeWalker.GameFiles;

namespace CodeWalker.Utils;

public static class DDSIO
{
    const uint Magic = 0x20534444;   // "DDS "

    static bool IsDds(byte[]? d) => d != null && d.Length >= 128 && BitConverter.ToUInt32(d, 0) == Magic;

    /// <summary>A texture from a DDS file's bytes: size, mip count and format from its header.</summary>
    public static Texture GetTexture(byte[] ddsFile)
    {
        if (!IsDds(ddsFile)) throw new InvalidDataException("Not a DDS file.");
        int h = BitConverter.ToInt32(ddsFile, 12), w = BitConverter.ToInt32(ddsFile, 16);
        int mips = Math.Max(1, BitConverter.ToInt32(ddsFile, 28));
        uint fourCC = BitConverter.ToUInt32(ddsFile, 84);
        var format = fourCC switch
        {
            0 => TextureFormat.D3DFMT_A8R8G8B8,
            0x31545844 => TextureFormat.D3DFMT_DXT1,
            0x33545844 => TextureFormat.D3DFMT_DXT3,
            0x35545844 => TextureFormat.D3DFMT_DXT5,
            0x31495441 or 0x55344342 => TextureFormat.D3DFMT_ATI1,
            0x32495441 or 0x55354342 => TextureFormat.D3DFMT_ATI2,
            _ => TextureFormat.D3DFMT_BC7,
        };
        return new Texture { Width = w, Height = h, Levels = mips, Format = format, Data = ddsFile };
    }

    /// <summary>One mip level's pixels as BGRA bytes.</summary>
    public static byte[] GetPixels(Texture texture, int mip)
    {
        if (!IsDds(texture?.Data)) throw new NotSupportedException("CodeWalker stand-in: game textures cannot be decoded here (" + texture?.Name + ").");
        var data = texture!.Data!;
        mip = Math.Clamp(mip, 0, Math.Max(0, texture.Levels - 1));
        if (texture.Format == TextureFormat.D3DFMT_A8R8G8B8)
        {
            // Uncompressed: the levels follow the header one after another, B G R A per pixel.
            int at = 128, w = texture.Width, h = texture.Height;
            for (int i = 0; i < mip; i++) { at += w * h * 4; w = Math.Max(1, w / 2); h = Math.Max(1, h / 2); }
            var res = new byte[w * h * 4];
            Buffer.BlockCopy(data, at, res, 0, Math.Min(res.Length, Math.Max(0, data.Length - at)));
            return res;
        }
        using var ms = new MemoryStream(data);
        var levels = new BcDecoder().DecodeAllMipMaps(DdsFile.Load(ms));
        var px = levels[Math.Min(mip, levels.Length - 1)];
        var bgra = new byte[px.Length * 4];
        for (int i = 0; i < px.Length; i++)
        {
            bgra[i * 4] = px[i].b; bgra[i * 4 + 1] = px[i].g; bgra[i * 4 + 2] = px[i].r; bgra[i * 4 + 3] = px[i].a;
        }
        return bgra;
    }

    /// <summary>A texture as a DDS file: one read from a DDS file is given back as it was.</summary>
    public static byte[] GetDDSFile(Texture texture)
        => IsDds(texture?.Data) ? texture!.Data! : throw new NotSupportedException("CodeWalker stand-in: game textures cannot be converted here (" + texture?.Name + ").");
}
