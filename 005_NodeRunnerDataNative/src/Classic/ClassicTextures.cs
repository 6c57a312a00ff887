/*
 * Decodes a RenderWare texture dictionary into TextureData entries keyed by the Joaat hash of each
 * texture name. ReadDictionary walks the root's Texture Native children and hands each Struct body
 * to ReadTexture, which reads the header, an optional palette, then each mip level in turn.
 * Block-compressed levels are kept as stored; other rasters go through ToBgra, which widens every
 * texel to 32-bit BGRA using Bits. A later texture with the same name hash replaces an earlier
 * one.
 */
using System.Buffers.Binary;
using System.IO;
using System.Text;
using NodeRunner.Data.Hashing;
using NodeRunner.Data.Textures;

namespace NodeRunner.Data.Native.Classic;
/// <summary>Textures RenderWare anciennes, chandelles DXT + mips comprises.</summary>
public static class ClassicTextures
{
    // Masque de format dans le « raster format » RenderWare des textures natives.
    private const int FormatMask = 0x0F00;
    /// <summary>
    /// Values of raster &amp; FormatMask; ToBgra reads 8888 and 888 as 4 bytes per texel, Lum8 as
    /// 1, and any other value, 1555 included, as 2 through the default 1555 arm.
    /// </summary>
    private const int Format1555 = 0x100;
    private const int Format565 = 0x200;
    private const int Format4444 = 0x300;
    private const int FormatLum8 = 0x400;
    private const int Format8888 = 0x500;
    private const int Format888 = 0x600;
    private const int Format555 = 0xA00;
    /// <summary>
    /// Palette flags lie outside FormatMask; when both are set, the 256-entry palette wins.
    /// </summary>
    private const int Palette8 = 0x2000;
    private const int Palette4 = 0x4000;

    // FourCC des formats compressés.
    private const uint Dxt1 = 0x31545844; // DXT1
    private const uint Dxt3 = 0x33545844; // DXT3
    private const uint Dxt5 = 0x35545844; // DXT5

    /// <summary>
    /// Throws when the buffer does not start with a 0x16 chunk; natives without a Struct child, or
    /// rejected by ReadTexture, are skipped without error.
    /// </summary>
    public static Dictionary<uint, TextureData> ReadDictionary(byte[] data)
    {
        var root = RwChunk.At(data, 0, data.Length)
                   ?? throw new InvalidDataException("pas un dictionnaire de textures RenderWare");
        // 0x16 : Texture Dictionary.
        if (root.Type != 0x16) throw new InvalidDataException("pas un dictionnaire de textures RenderWare");

        var textures = new Dictionary<uint, TextureData>();

        // Chaque Texture Native (0x15) range ses données dans un enfant Struct (1).
        foreach (var native in root.Children(data).Where(c => c.Type == 0x15))
        {
            if (native.Child(data, 1) is not { } body) continue;
            var texture = ReadTexture(data.AsSpan(body.Offset, body.Size));
            if (texture is not null) textures[texture.NameHash] = texture;
        }

        return textures;
    }

    /// <summary>
    /// Header: platform at 0, name at 8 to 40, raster at 72, FourCC at 76, 16-bit width and height
    /// at 80 and 82, level count at 85, DXT number at 87. Returns null on a short header, another
    /// platform, empty name, zero size or levels, or no decodable level.
    /// </summary>
    private static TextureData? ReadTexture(ReadOnlySpan<byte> d)
    {
        // « Platform ID + filtre/adressage + noms + alpha » occupent les 72 premiers octets.
        if (d.Length < 88) return null;
        uint platform = BinaryPrimitives.ReadUInt32LittleEndian(d);
        if (platform is not (8u or 9u)) return null; // Direct3D 8 / Direct3D 9

        string name = Text(d.Slice(8, 32));
        int raster = BinaryPrimitives.ReadInt32LittleEndian(d[72..]);
        uint fourCc = BinaryPrimitives.ReadUInt32LittleEndian(d[76..]);
        int width = BinaryPrimitives.ReadUInt16LittleEndian(d[80..]);
        int height = BinaryPrimitives.ReadUInt16LittleEndian(d[82..]);
        int levels = d[85];
        int depth = d[87]; // Direct3D 8 : compression DXT (1, 3 ou 5)
        if (name.Length == 0 || width == 0 || height == 0 || levels == 0) return null;

        int at = 88;
        byte[]? palette = null;
        // Each entry takes 4 bytes, so a Palette4 texture starts its first level at 88 + 16 * 4 =
        // 152.
        if ((raster & (Palette8 | Palette4)) != 0)
        {
            int entries = (raster & Palette8) != 0 ? 256 : 16;
            if (at + entries * 4 > d.Length) return null;
            palette = d.Slice(at, entries * 4).ToArray();
            at += entries * 4;
        }

        // Direct3D 9 donne la compression par FourCC, Direct3D 8 par numéro DXT ;
        // le reste est converti en BGRA.
        var format = platform == 9 && fourCc is Dxt1 or Dxt3 or Dxt5
            ? fourCc == Dxt1 ? TextureFormat.Bc1 : fourCc == Dxt3 ? TextureFormat.Bc2 : TextureFormat.Bc3
            : platform == 8 && depth is 1 or 3 or 5
            ? depth == 1 ? TextureFormat.Bc1 : depth == 3 ? TextureFormat.Bc2 : TextureFormat.Bc3
            : TextureFormat.B8G8R8A8;

        using var data = new MemoryStream();
        int kept = 0;
        // Each level is a 4-byte size followed by its bytes; the loop stops at the first truncated
        // or undecodable level but keeps earlier ones, so MipLevels can be lower than the header
        // count.
        for (int level = 0; level < levels; level++)
        {
            if (at + 4 > d.Length) break;
            int size = BinaryPrimitives.ReadInt32LittleEndian(d[at..]);
            at += 4;
            if (size < 0 || at + size > d.Length) break;
            var raw = d.Slice(at, size);
            at += size;

            // Sizes halve per level and clamp at 1: a 256x64 texture at level 7 is 2x1.
            int levelW = Math.Max(1, width >> level);
            int levelH = Math.Max(1, height >> level);
            // Compressed data longer than the expected size is trimmed to it, and shorter data
            // ends the loop; the uncompressed path does not use this size.
            int expected = TextureLayout.Pitch(format, levelW, levelH).Item2;
            byte[]? bgra = TextureLayout.IsBlockCompressed(format)
                ? raw.Length >= expected ? raw[..expected].ToArray() : null
                : ToBgra(raw, raster, palette, levelW, levelH);
            if (bgra is null) break;
            data.Write(bgra);
            kept++;
        }
        if (kept == 0) return null;

        return new TextureData
        {
            NameHash = Joaat.Hash(name),
            Name = name,
            Width = width,
            Height = height,
            MipLevels = kept,
            Format = format,
            Data = data.ToArray()
        };
    }

    /// <summary>Convertit un niveau RenderWare non compressé en BGRA 32 bits.</summary>
    private static byte[]? ToBgra(ReadOnlySpan<byte> src, int raster, byte[]? palette, int w, int h)
    {
        int pixels = w * h;
        var output = new byte[pixels * 4];

        // Textures à palette 8/4 bits.
        if (palette is not null)
        {
            // A Palette4 level with fewer bytes than pixels holds two indices per byte; otherwise
            // each byte is one index. An 8x8 level with 32 bytes is packed and needs (64 + 1) / 2
            // = 32.
            bool packed = (raster & Palette4) != 0 && src.Length < pixels;
            if (src.Length < (packed ? (pixels + 1) / 2 : pixels)) return null;
            for (int i = 0; i < pixels; i++)
            {
                // « PixelFormat::PAL4 » range le texel pair dans le nibble bas.
                int raw = packed
                    ? ((src[i / 2] >> (i % 2 == 0 ? 0 : 4)) & 0xF)
                    : src[i];
                // Out-of-range indices clamp to the last entry: raw 200 in a 16-entry palette
                // reads offset 60.
                int index = Math.Min(raw, palette.Length / 4 - 1) * 4;
                // Les entrées de palette restent RVBA; NodeRunner attend du BGRA.
                output[i * 4] = palette[index + 2];
                output[i * 4 + 1] = palette[index + 1];
                output[i * 4 + 2] = palette[index];
                output[i * 4 + 3] = palette[index + 3];
            }
            return output;
        }

        int format = raster & FormatMask;
        int bytes = format is Format8888 or Format888 ? 4 : format == FormatLum8 ? 1 : 2;
        if (src.Length < pixels * bytes) return null;

        for (int i = 0; i < pixels; i++)
        {
            int o = i * 4;
            switch (format)
            {
                // 8888 est écrit en B,G,R,A mot par mot.
                case Format8888:
                    src.Slice(i * 4, 4).CopyTo(output.AsSpan(o));
                    continue;
                case Format888:
                    // 888 texels still take 4 bytes each; the fourth is replaced by opaque alpha.
                    src.Slice(i * 4, 3).CopyTo(output.AsSpan(o));
                    output[o + 3] = 255;
                    continue;
                case FormatLum8:
                    output[o] = output[o + 1] = output[o + 2] = src[i];
                    output[o + 3] = 255;
                    continue;
            }

            int mid = BinaryPrimitives.ReadUInt16LittleEndian(src[(i * 2)..]);
            (int R, int G, int B, int A) value = format switch
            {
                Format565 => (Bits(mid >> 11, 5), Bits(mid >> 5, 6), Bits(mid, 5), 255),
                Format4444 => (Bits(mid >> 8, 4), Bits(mid >> 4, 4), Bits(mid, 4), Bits(mid >> 12, 4)),
                Format555 => (Bits(mid >> 10, 5), Bits(mid >> 5, 5), Bits(mid, 5), 255),
                _ => (Bits(mid >> 10, 5), Bits(mid >> 5, 5), Bits(mid, 5), (mid & 0x8000) != 0 ? 255 : 0)
            };
            output[o] = (byte)value.B;
            output[o + 1] = (byte)value.G;
            output[o + 2] = (byte)value.R;
            output[o + 3] = (byte)value.A;
        }
        return output;
    }

    // Les composantes 16 bits sont recadrées à 8 bits par expansion de leur pleine valeur.
    private static int Bits(int value, int bits)
    {
        int mask = (1 << bits) - 1;
        // Scales so the maximum maps to 255: a 5-bit 16 gives 16 * 255 / 31 = 131, a 4-bit 8 gives
        // 136.
        return (value & mask) * 255 / mask;
    }

    private static string Text(ReadOnlySpan<byte> field)
    {
        // Names stop at the first NUL, or fill the whole field if there is none.
        int end = field.IndexOf((byte)0);
        return Encoding.ASCII.GetString(end >= 0 ? field[..end] : field).Trim();
    }
}
