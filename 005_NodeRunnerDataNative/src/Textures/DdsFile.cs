/*
 * Parses a DDS byte buffer into a TextureData and builds a DDS buffer back from one. Read checks
 * the magic and size and rejects cube and volume textures, then picks the pixel format from the
 * DX10 extension header, from the FourCC code, or from the bit count and channel masks. It then
 * caps the mip count, sizes the pixel data through TextureLayout, and copies it out. Write sums
 * the same per-level sizes to allocate the buffer, fills the header and pixel-format fields, adds
 * the DX10 extension only for Bc7, and copies the pixels after it. Both directions share the
 * FourCc packing helper and the flag constants.
 */
using System.Buffers.Binary;
using NodeRunner.Data.Textures;

namespace NodeRunner.Data.Native.Textures;

/// <summary>
/// Lecteur / écrivain minimal de conteneurs <c>.dds</c> pour images de jeu. Gère les
/// formats que le jeu charge réellement en autonome — BC1 à BC5 (<c>DXT1/3/5</c>,
/// <c>ATI1/2</c>), BC7 via <c>DX10</c>, et les formats non compressés 8, 16 et 32 bits —
/// et préserve la mip-chain.
/// </summary>
public static class DdsFile
{
    private const uint Magic         = 0x20534444; // "DDS "
    private const int  HeaderSize    = 128;
    /// <summary>
    /// The DX10 extension header follows the 128-byte header, so when it is present the pixel data
    /// starts at 148.
    /// </summary>
    private const int  Dx10HeaderSize = 20;

    private const uint MipCountFlag   = 0x0002_0000;
    private const uint FourCcFlag     = 0x0000_0004;
    private const uint RgbFlag        = 0x0000_0040;
    private const uint AlphaOnlyFlag  = 0x0000_0002;
    /// <summary>
    /// No clash arises: LuminanceFlag is tested against the pixel-format flags at offset 80, while
    /// MipCountFlag is tested against the header flags at offset 8.
    /// </summary>
    private const uint LuminanceFlag  = 0x0002_0000; // partage la valeur de MipCountFlag dans l'en-tête
    private const uint CubeMapFlag    = 0x0000_0200;
    private const uint VolumeFlag     = 0x0020_0000;

    public static TextureData Read(ReadOnlySpan<byte> dds, string name)
    {
        if (dds.Length < HeaderSize || BinaryPrimitives.ReadUInt32LittleEndian(dds) != Magic)
            throw new InvalidDataException($"{name} : ce n'est pas une image .dds.");

        var header = dds[..HeaderSize].ToArray();
        uint U32(int offset) => BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(offset));

        var flags = U32(8);
        var height = (int)U32(12);
        var width  = (int)U32(16);
        // The count at offset 28 is used only when the header flag says it is valid, and a stored
        // 0 still counts as one level.
        var mips   = (flags & MipCountFlag) != 0 ? Math.Max(1, (int)U32(28)) : 1;

        // Offset 112 holds the second caps word, where the cube-map and volume bits live.
        if ((U32(112) & (CubeMapFlag | VolumeFlag)) != 0)
            throw new InvalidDataException($"{name} : les textures cube ou 3D ne sont pas prises en charge.");
        // The cast from uint means values above int.MaxValue turn negative, so they fail the <= 0
        // test as well.
        if (width is <= 0 or > 16384 || height is <= 0 or > 16384)
            throw new InvalidDataException($"{name} : taille d'image invalide ({width} x {height}).");

        var pfFlags   = U32(80);
        var fourCc    = U32(84);
        var dataOffset = HeaderSize;
        TextureFormat format;

        // The DX10 tag is honoured only when the FourCC flag is set, so a stray code in an RGB
        // header is ignored.
        if ((pfFlags & FourCcFlag) != 0 && fourCc == FourCc("DX10"))
        {
            if (dds.Length < HeaderSize + Dx10HeaderSize)
                throw new InvalidDataException($"{name} : image .dds tronquée.");
            var dx   = dds.Slice(HeaderSize, Dx10HeaderSize);
            format   = FromDxgi(BinaryPrimitives.ReadUInt32LittleEndian(dx));
            // In the extension, offset 4 is the resource dimension (3 means 2D) and offset 12 is
            // the array size; both 0 and 1 are accepted as a single texture.
            if (BinaryPrimitives.ReadUInt32LittleEndian(dx[4..]) != 3 /* 2D */ ||
                BinaryPrimitives.ReadUInt32LittleEndian(dx[12..]) > 1 /* pas de texture-tableau */)
                throw new InvalidDataException($"{name} : seules les textures 2D simples sont prises en charge.");
            dataOffset += Dx10HeaderSize;
        }
        else if ((pfFlags & FourCcFlag) != 0)
        {
            // The premultiplied codes DXT2 and DXT4 are read as Bc2 and Bc3, so Write later stores
            // them as DXT3 and DXT5.
            format = fourCc switch
            {
                var c when c == FourCc("DXT1")                          => TextureFormat.Bc1,
                var c when c == FourCc("DXT2") || c == FourCc("DXT3")   => TextureFormat.Bc2,
                var c when c == FourCc("DXT4") || c == FourCc("DXT5")   => TextureFormat.Bc3,
                var c when c == FourCc("ATI1") || c == FourCc("BC4U")   => TextureFormat.Bc4,
                var c when c == FourCc("ATI2") || c == FourCc("BC5U")   => TextureFormat.Bc5,
                _ => TextureFormat.Unknown,
            };
        }
        else
        {
            var bits = U32(88);
            var mask0 = U32(92);
            var mask3 = U32(104);
            // Offset 92 is the red mask and offset 104 is the alpha mask. A 32-bit RGB image with
            // red in the third byte is B8G8R8A8, or B8G8R8X8 when there is no alpha mask. Red in
            // the low byte gives R8G8B8A8, and any other combination, such as 24-bit, is Unknown.
            format = bits switch
            {
                16 when (pfFlags & RgbFlag) != 0 && mask0 == 0x7C00 && mask3 == 0x8000 => TextureFormat.B5G5R5A1,
                8 when (pfFlags & AlphaOnlyFlag) != 0 => TextureFormat.A8,
                8 when (pfFlags & LuminanceFlag) != 0 => TextureFormat.L8,
                32 when (pfFlags & RgbFlag) != 0 && mask0 == 0x00FF0000 => mask3 == 0
                    ? TextureFormat.B8G8R8X8
                    : TextureFormat.B8G8R8A8,
                32 when (pfFlags & RgbFlag) != 0 && mask0 == 0x000000FF => TextureFormat.R8G8B8A8,
                _ => TextureFormat.Unknown,
            };
        }

        if (format == TextureFormat.Unknown)
            throw new InvalidDataException(
                $"{name} : format d'image non pris en charge par le jeu (enregistre-la en DXT1, DXT5, BC7 ou A8R8G8B8).");

        // The count is capped at the length of a full chain. For example, a 256x192 image allows
        // at most 1 + log2(256) = 9 levels, even if the header claims 12.
        mips = Math.Min(mips, 1 + (int)Math.Log2(Math.Max(width, height)));
        long sizeOf(int w, int h) => (long)TextureLayout.Pitch(format, w, h).SlicePitch;
        var payload = 0L;
        var expected = 0L;
        // This is a separate estimate of the top level: the row pitch times the height, divided by
        // 4 for block-compressed formats.
        var levelSize = (long)TextureLayout.Pitch(format, width, 1).Pitch * height
                        / (TextureLayout.IsBlockCompressed(format) ? 4 : 1);
        // For 3 levels, payload adds the slice pitch of w x h, w/2 x h/2 and w/4 x h/4, while
        // expected adds L + L/4 + L/16.
        for (var lod = 0; lod < mips; lod++)
        {
            payload += sizeOf(width >> lod, height >> lod);
            expected += levelSize;
            levelSize /= 4;
        }
        // Only the estimate in expected decides whether the file is too short; the message reports
        // the summed payload.
        if (dataOffset + expected > dds.Length)
            throw new InvalidDataException(
                $"{name} : image .dds tronquée ({dds.Length - dataOffset} octets de pixels, {payload} attendus).");

        // This keeps the slice within the buffer whenever the summed payload is larger than the
        // bytes left after the header.
        payload = Math.Min(payload, dds.Length - dataOffset);
        var pixelData = dds.Slice(dataOffset, (int)payload).ToArray();
        // The name is lowercased once and used for both the stored name and its Joaat hash.
        var nameLower = name.ToLowerInvariant();

        return new TextureData
        {
            NameHash  = Hashing.Joaat.Hash(nameLower),
            Name      = nameLower,
            Width     = width,
            Height    = height,
            MipLevels = mips,
            Format    = format,
            Data      = pixelData,
        };
    }

    /// <summary>Écrit un conteneur <c>.dds</c> complet pour l'image décodée.</summary>
    public static byte[] Write(TextureData texture)
    {
        var format = texture.Format;
        // Bc7 has no legacy FourCC, so it is the only format written with the DX10 extension
        // header.
        var dx10   = format == TextureFormat.Bc7;
        var payload = 0;
        // Each level halves the width and height by shifting, and its slice pitch is added to the
        // buffer size.
        for (var lod = 0; lod < texture.MipLevels; lod++)
            payload += TextureLayout.Pitch(format, texture.Width >> lod, texture.Height >> lod).SlicePitch;

        var dataOffset = HeaderSize + (dx10 ? Dx10HeaderSize : 0);
        var dds        = new byte[dataOffset + payload];

        void U32(int offset, uint value)
        {
            BinaryPrimitives.WriteUInt32LittleEndian(dds.AsSpan(offset), value);
        }

        var compressed = TextureLayout.IsBlockCompressed(format);
        U32(0, Magic);
        // The size field excludes the 4-byte magic, which gives 124.
        U32(4, HeaderSize - 4);
        // Compressed formats set the linear-size flag, and the others set the pitch flag. This
        // matches the value written at offset 20.
        U32(8, 0x1 | 0x2 | 0x4 | 0x1000 | 0x2_0000 | (compressed ? 0x0008_0000u : 0x8u)); // CAPS|HEIGHT|WIDTH|PIXELFORMAT|MIPMAPCOUNT + LINEARSIZE|PITCH
        U32(12, (uint)texture.Height);
        U32(16, (uint)texture.Width);
        var pitch = TextureLayout.Pitch(format, texture.Width, texture.Height);
        U32(20, (uint)(compressed ? pitch.SlicePitch : pitch.Pitch));
        U32(24, 1); // profondeur
        // The mip count is always written, and the mip-count flag above is always set along with
        // it.
        U32(28, (uint)texture.MipLevels);
        U32(76, 32); // taille de DDS_PIXELFORMAT

        (uint flags, uint fourCc, uint bits, uint r, uint g, uint b, uint a) = format switch
        {
            TextureFormat.Bc1      => (FourCcFlag,                                          FourCc("DXT1"), 0u,  0u,          0u,          0u,         0u),
            TextureFormat.Bc2      => (FourCcFlag,                                          FourCc("DXT3"), 0u,  0u,          0u,          0u,         0u),
            TextureFormat.Bc3      => (FourCcFlag,                                          FourCc("DXT5"), 0u,  0u,          0u,          0u,         0u),
            TextureFormat.Bc4      => (FourCcFlag,                                          FourCc("BC4U"), 0u,  0u,          0u,          0u,         0u),
            TextureFormat.Bc5      => (FourCcFlag,                                          FourCc("BC5U"), 0u,  0u,          0u,          0u,         0u),
            TextureFormat.Bc7      => (FourCcFlag,                                          FourCc("DX10"), 0u,  0u,          0u,          0u,         0u),
            TextureFormat.B8G8R8A8 => (RgbFlag | 0x1,                                       0u,             32u, 0x00FF0000u, 0x0000FF00u, 0x000000FFu, 0xFF000000u),
            TextureFormat.B8G8R8X8 => (RgbFlag,                                             0u,             32u, 0x00FF0000u, 0x0000FF00u, 0x000000FFu, 0u),
            TextureFormat.R8G8B8A8 => (RgbFlag | 0x1,                                       0u,             32u, 0x000000FFu, 0x0000FF00u, 0x00FF0000u, 0xFF000000u),
            TextureFormat.B5G5R5A1 => (RgbFlag | 0x1,                                       0u,             16u, 0x7C00u,     0x03E0u,     0x001Fu,     0x8000u),
            TextureFormat.L8       => (LuminanceFlag,                                       0u,             8u,  0x000000FFu, 0u,          0u,         0u),
            TextureFormat.A8       => (AlphaOnlyFlag,                                       0u,             8u,  0u,          0u,          0u,         0x000000FFu),
            _                      => throw new InvalidDataException($"Format de texture {format} non pris en charge."),
        };
        // Offsets 80 to 104 hold the pixel-format flags, the FourCC, the bit count and the four
        // channel masks, in that order.
        U32(80, flags);
        U32(84, fourCc);
        U32(88, bits);
        U32(92, r);
        U32(96, g);
        U32(100, b);
        U32(104, a);

        // The complex and mipmap caps bits are set only when there is more than one level.
        U32(108, 0x1000 | (texture.MipLevels > 1 ? 0x0040_0008u : 0u)); // DDSCAPS_TEXTURE | COMPLEX|MIPMAP

        if (dx10)
        {
            // The format is written as 98 for every Bc7 texture, although Read accepts 97 to 99.
            // The misc fields at offsets 8 and 16 stay zero.
            U32(HeaderSize, 98 /* BC7_UNORM */);
            U32(HeaderSize + 4, 3 /* DIMENSION_TEXTURE2D */);
            U32(HeaderSize + 12, 1 /* arraySize */);
        }

        // At most payload bytes are copied; if Data is shorter, the tail of the buffer stays zero.
        texture.Data.AsSpan(0, Math.Min(payload, texture.Data.Length)).CopyTo(dds.AsSpan(dataOffset));
        return dds;
    }

    /// <summary>
    /// Packs four characters little-endian, so the first character becomes the lowest byte, as it
    /// appears in the file.
    /// </summary>
    private static uint FourCc(string code) =>
        (uint)(code[0] | (code[1] << 8) | (code[2] << 16) | (code[3] << 24));

    /// <summary>
    /// Several DXGI codes for one layout (such as UNORM and sRGB) map to the same format. Any code
    /// not listed returns Unknown, which Read rejects.
    /// </summary>
    private static TextureFormat FromDxgi(uint dxgi) => dxgi switch
    {
        28 or 29                 => TextureFormat.R8G8B8A8,
        70 or 71 or 72           => TextureFormat.Bc1,
        73 or 74 or 75           => TextureFormat.Bc2,
        76 or 77 or 78           => TextureFormat.Bc3,
        79 or 80                 => TextureFormat.Bc4,
        82 or 83                 => TextureFormat.Bc5,
        86                       => TextureFormat.B5G5R5A1,
        61                       => TextureFormat.L8,
        65                       => TextureFormat.A8,
        87 or 91                 => TextureFormat.B8G8R8A8,
        88 or 93                 => TextureFormat.B8G8R8X8,
        97 or 98 or 99           => TextureFormat.Bc7,
        _                        => TextureFormat.Unknown,
    };
}
