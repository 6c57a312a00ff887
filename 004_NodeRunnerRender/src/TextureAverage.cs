using System.Buffers.Binary;
using System.Numerics;
using NodeRunner.Data.Textures;

namespace NodeRunner.Render;

/// <summary>
/// The average colour of a texture (red, green, blue, alpha in 0 to 1), read from its smallest mip
/// level: the uncompressed formats and the colour block formats BC1 to BC3. The others (BC4, BC5,
/// BC7, alpha or luminance only) give none.
/// </summary>
internal static class TextureAverage
{
    public static Vector4? Of(TextureData texture, IReadOnlyList<MipLevel> levels)
    {
        if (levels.Count == 0)
            return null;

        var level = levels[^1];
        var data = texture.Data.AsSpan(level.Offset, level.SlicePitch);
        var sum = Vector4.Zero;
        int count = 0;

        switch (texture.Format)
        {
            case TextureFormat.B8G8R8A8 or TextureFormat.B8G8R8X8 or TextureFormat.R8G8B8A8:
                for (int i = 0; i + 4 <= data.Length; i += 4, count++)
                {
                    var pixel = new Vector4(data[i], data[i + 1], data[i + 2], data[i + 3]) / 255f;
                    if (texture.Format != TextureFormat.R8G8B8A8)
                        pixel = new Vector4(pixel.Z, pixel.Y, pixel.X, texture.Format == TextureFormat.B8G8R8X8 ? 1f : pixel.W);
                    sum += pixel;
                }
                break;

            case TextureFormat.B5G5R5A1:
                for (int i = 0; i + 2 <= data.Length; i += 2, count++)
                {
                    int value = BinaryPrimitives.ReadUInt16LittleEndian(data[i..]);
                    sum += new Vector4((value >> 10) & 31, (value >> 5) & 31, value & 31, (value >> 15) * 31f) / 31f;
                }
                break;

            case TextureFormat.Bc1 or TextureFormat.Bc2 or TextureFormat.Bc3:
                int blockSize = texture.Format == TextureFormat.Bc1 ? 8 : 16;
                int blocksWide = (level.Width + 3) / 4;
                Span<Vector4> texels = stackalloc Vector4[16];
                for (int block = 0; (block + 1) * blockSize <= data.Length; block++)
                {
                    DecodeBlock(texture.Format, data.Slice(block * blockSize, blockSize), texels);
                    // A level smaller than a block uses only its top-left texels.
                    int x0 = block % blocksWide * 4, y0 = block / blocksWide * 4;
                    for (int t = 0; t < 16; t++)
                        if (x0 + t % 4 < level.Width && y0 + t / 4 < level.Height)
                        {
                            sum += texels[t];
                            count++;
                        }
                }
                break;

            default:
                return null;
        }

        return count == 0 ? null : sum / count;
    }

    /// <summary>The 16 texels of one block, row by row.</summary>
    private static void DecodeBlock(TextureFormat format, ReadOnlySpan<byte> block, Span<Vector4> texels)
    {
        var colors = block[^8..];
        int c0 = BinaryPrimitives.ReadUInt16LittleEndian(colors);
        int c1 = BinaryPrimitives.ReadUInt16LittleEndian(colors[2..]);
        uint indices = BinaryPrimitives.ReadUInt32LittleEndian(colors[4..]);
        Vector4 a = From565(c0), b = From565(c1);
        // BC1 with the first colour not above the second has three colours and transparent black.
        bool threeColors = format == TextureFormat.Bc1 && c0 <= c1;
        Span<Vector4> palette =
        [
            a, b,
            threeColors ? (a + b) / 2 : (2 * a + b) / 3,
            threeColors ? Vector4.Zero : (a + 2 * b) / 3,
        ];

        Span<float> alphas = stackalloc float[8];
        ulong alphaBits = format == TextureFormat.Bc1 ? 0 : BinaryPrimitives.ReadUInt64LittleEndian(block);
        if (format == TextureFormat.Bc3)
        {
            float a0 = block[0] / 255f, a1 = block[1] / 255f;
            alphas[0] = a0;
            alphas[1] = a1;
            // Eight steps when the first alpha is above the second, else six and then 0 and 1.
            int steps = block[0] > block[1] ? 7 : 5;
            for (int i = 1; i < steps; i++)
                alphas[i + 1] = ((steps - i) * a0 + i * a1) / steps;
            if (steps == 5)
            {
                alphas[6] = 0f;
                alphas[7] = 1f;
            }
        }

        for (int t = 0; t < 16; t++)
        {
            var texel = palette[(int)(indices >> (2 * t)) & 3];
            texel.W = format switch
            {
                TextureFormat.Bc2 => ((alphaBits >> (4 * t)) & 15) / 15f,
                TextureFormat.Bc3 => alphas[(int)(alphaBits >> (16 + 3 * t)) & 7],
                _ => texel.W,
            };
            texels[t] = texel;
        }
    }

    private static Vector4 From565(int color) =>
        new(((color >> 11) & 31) / 31f, ((color >> 5) & 63) / 63f, (color & 31) / 31f, 1f);
}
