/*
 * Converts an RgbaImage into the bytes of a DDS file. Encode resizes the image to power-of-two
 * sides, capped at maxSize. It then builds a mip chain with Half and writes a 124-byte header
 * followed by every level. Compressed levels go through CompressBlocks, which copies each 4x4 tile
 * and packs it into 8-byte (Dxt1) or 16-byte (Dxt5) blocks, one row of blocks per parallel task;
 * the uncompressed format writes 4 bytes per pixel.
 */
using System.Buffers.Binary;

namespace WelreTo.Core.Gta.Export;

/// <summary>RGBA image with OpenGL-style origin (row 0 at bottom), 4 bytes/pixel.</summary>
public sealed class RgbaImage
{
    public int Width, Height;
    /// <summary>
    /// Each pixel takes 4 consecutive bytes, row by row, so pixel (x, y) starts at (y * Width + x)
    /// * 4.
    /// </summary>
    public byte[] Pixels; // BGRA order to match DDS pixel format directly

    public RgbaImage(int w, int h) { Width = w; Height = h; Pixels = new byte[w * h * 4]; }

    public static RgbaImage Solid(int w, int h, byte r, byte g, byte b, byte a = 255)
    {
        var img = new RgbaImage(w, h);
        for (int i = 0; i < w * h; i++)
        {
            img.Pixels[i * 4] = r; img.Pixels[i * 4 + 1] = g; img.Pixels[i * 4 + 2] = b; img.Pixels[i * 4 + 3] = a;
        }
        return img;
    }

    /// <summary>
    /// Checks only the fourth byte of each pixel, so a fully opaque image with one value of 249
    /// still counts as having alpha.
    /// </summary>
    public bool HasAlpha(byte threshold = 250)
    {
        for (int i = 3; i < Pixels.Length; i += 4)
            if (Pixels[i] < threshold) return true;
        return false;
    }

    /// <summary>
    /// Each output value is the rounded mean of a 2x2 source block; for 5x3 the result is 2x1. On a
    /// side of 1 the clamp reads the same column or row twice, and the size never drops below 1.
    /// </summary>
    public RgbaImage Half()
    {
        int nw = Math.Max(1, Width / 2), nh = Math.Max(1, Height / 2);
        var o = new RgbaImage(nw, nh);
        for (int y = 0; y < nh; y++)
            for (int x = 0; x < nw; x++)
                for (int c = 0; c < 4; c++)
                {
                    int sum = 0, n = 0;
                    for (int dy = 0; dy < 2; dy++)
                        for (int dx = 0; dx < 2; dx++)
                        {
                            int sx = Math.Min(Width - 1, x * 2 + dx), sy = Math.Min(Height - 1, y * 2 + dy);
                            sum += Pixels[(sy * Width + sx) * 4 + c]; n++;
                        }
                    o.Pixels[(y * nw + x) * 4 + c] = (byte)((sum + n / 2) / n);
                }
        return o;
    }

    public RgbaImage Resize(int nw, int nh)
    {
        // Returns the same instance, not a copy, so writing to the result then changes the source
        // image.
        if (nw == Width && nh == Height) return this;
        var o = new RgbaImage(nw, nh);
        for (int y = 0; y < nh; y++)
        {
            // Maps pixel centres onto the source; going from width 2 to 4, x=0 gives sx=-0.25,
            // clamped to pixel 0 with weight 0, and x=1 gives sx=0.25, blending 75% of pixel 0
            // with 25% of pixel 1.
            float sy = (y + 0.5f) * Height / nh - 0.5f;
            int y0 = (int)MathF.Floor(sy);
            int y0c = Math.Clamp(y0, 0, Height - 1), y1c = Math.Min(y0c + 1, Height - 1);
            float wy = Math.Clamp(sy - y0c, 0f, 1f);
            for (int x = 0; x < nw; x++)
            {
                float sx = (x + 0.5f) * Width / nw - 0.5f;
                int x0 = (int)MathF.Floor(sx);
                int x0c = Math.Clamp(x0, 0, Width - 1), x1c = Math.Min(x0c + 1, Width - 1);
                float wx = Math.Clamp(sx - x0c, 0f, 1f);
                for (int c = 0; c < 4; c++)
                {
                    float a = Pixels[(y0c * Width + x0c) * 4 + c] * (1 - wx) + Pixels[(y0c * Width + x1c) * 4 + c] * wx;
                    float b = Pixels[(y1c * Width + x0c) * 4 + c] * (1 - wx) + Pixels[(y1c * Width + x1c) * 4 + c] * wx;
                    o.Pixels[(y * nw + x) * 4 + c] = (byte)Math.Clamp(a * (1 - wy) + b * wy + 0.5f, 0f, 255f);
                }
            }
        }
        return o;
    }
}

/// <summary>Minimal DDS writer/compressor (BC1/BC3/A8R8G8B8, full mip chain).</summary>
public static partial class DdsEncoder
{
    /// <summary>
    /// Smallest power of two that is at least v, e.g. 300 gives 512; values of 1 or less give 1.
    /// </summary>
    public static int NextPow2(int v) { int p = 1; while (p < v) p <<= 1; return p; }

    public static DdsFormat AutoFormat(RgbaImage img) => img.HasAlpha() ? DdsFormat.Dxt5 : DdsFormat.Dxt1;

    public static byte[] Encode(RgbaImage img, DdsFormat format, int maxSize = 1024, bool mips = true)
    {
        // A 300x100 source becomes 512x128; block formats keep each side at least 4 so the top
        // level fills a whole 4x4 block.
        int w = Math.Min(NextPow2(img.Width), maxSize), h = Math.Min(NextPow2(img.Height), maxSize);
        if (format != DdsFormat.A8R8G8B8) { w = Math.Max(4, w); h = Math.Max(4, h); }
        var level0 = img.Resize(w, h);
        var levels = new List<RgbaImage> { level0 };
        if (mips)
        {
            var cur = level0;
            // For block formats the chain stops at the first level no larger than 4x4 on both
            // sides, so 512x128 gives eight levels ending at 4x1. A8R8G8B8 continues down to 1x1.
            while (cur.Width > 1 || cur.Height > 1)
            {
                cur = cur.Half();
                levels.Add(cur);
                if (format != DdsFormat.A8R8G8B8 && cur.Width <= 4 && cur.Height <= 4) break;
            }
        }

        using var ms = new MemoryStream();
        using var bw = new BinaryWriter(ms);
        // The header's mip count comes from the finished list, so it always matches the number of
        // levels written after it.
        WriteHeader(bw, w, h, levels.Count, format);
        foreach (var lvl in levels)
        {
            switch (format)
            {
                case DdsFormat.Dxt1: bw.Write(CompressBlocks(lvl, false)); break;
                case DdsFormat.Dxt5: bw.Write(CompressBlocks(lvl, true)); break;
                case DdsFormat.Bc5: bw.Write(CompressTwoChannels(lvl)); break;
                default:
                    // Writes the third, second, first and fourth bytes of each pixel, swapping the
                    // first and third bytes on output.
                    for (int i = 0; i < lvl.Width * lvl.Height; i++)
                    { bw.Write(lvl.Pixels[i * 4 + 2]); bw.Write(lvl.Pixels[i * 4 + 1]); bw.Write(lvl.Pixels[i * 4]); bw.Write(lvl.Pixels[i * 4 + 3]); }
                    break;
            }
        }
        return ms.ToArray();
    }

    private static void WriteHeader(BinaryWriter bw, int w, int h, int mipCount, DdsFormat f)
    {
        bool compressed = f != DdsFormat.A8R8G8B8;
        bw.Write(0x20534444u); // "DDS "
        bw.Write(124u);
        // Sets the linear-size flag for block formats and the pitch flag otherwise, and marks the
        // mip count valid only when more than one level exists.
        uint flags = 0x1 | 0x2 | 0x4 | 0x1000 | (mipCount > 1 ? 0x20000u : 0) | (compressed ? 0x80000u : 0x8u);
        bw.Write(flags);
        bw.Write((uint)h); bw.Write((uint)w);
        // Block formats store the byte size of the top level, e.g. 512x128 Dxt1 is 128*32 blocks *
        // 8 = 32768; the uncompressed format stores the row pitch, w * 4.
        uint pitch = compressed ? (uint)(Math.Max(1, (w + 3) / 4) * Math.Max(1, (h + 3) / 4) * (f == DdsFormat.Dxt1 ? 8 : 16)) : (uint)(w * 4);
        bw.Write(pitch);
        bw.Write(0u); bw.Write((uint)mipCount);
        for (int i = 0; i < 11; i++) bw.Write(0u);
        bw.Write(32u); // pixel format size
        if (compressed)
        {
            // The FourCC is chosen from the format: DXT1, ATI2 (BC5) or DXT5.
            bw.Write(0x4u); bw.Write(f == DdsFormat.Dxt1 ? 0x31545844u : f == DdsFormat.Bc5 ? 0x32495441u : 0x35545844u);
            bw.Write(0u); bw.Write(0u); bw.Write(0u); bw.Write(0u); bw.Write(0u);
        }
        else
        {
            // Flags mark RGB data with alpha, 32 bits per pixel, followed by the four channel
            // masks.
            bw.Write(0x41u); bw.Write(0u); bw.Write(32u);
            bw.Write(0x00FF0000u); bw.Write(0x0000FF00u); bw.Write(0x000000FFu); bw.Write(0xFF000000u);
        }
        uint caps = 0x1000 | (mipCount > 1 ? 0x400008u : 0);
        bw.Write(caps); bw.Write(0u); bw.Write(0u); bw.Write(0u); bw.Write(0u);
    }

    // ---------- BC1/BC3 block compression ----------

    private static byte[] CompressBlocks(RgbaImage img, bool dxt5)
    {
        // Partial edge blocks are counted whole, and the sample coordinates below are clamped so
        // the last row or column repeats.
        int bw = Math.Max(1, (img.Width + 3) / 4), bh = Math.Max(1, (img.Height + 3) / 4);
        var output = new byte[bw * bh * (dxt5 ? 16 : 8)];
        // Each task owns one row of blocks and its own tile buffer, and every block writes only
        // its own output range, so the rows do not share mutable state.
        System.Threading.Tasks.Parallel.For(0, bh, by =>
        {
            var tile = new byte[64];
            for (int bx = 0; bx < bw; bx++)
            {
                for (int py = 0; py < 4; py++)
                    for (int px = 0; px < 4; px++)
                    {
                        int sx = Math.Min(img.Width - 1, bx * 4 + px), sy = Math.Min(img.Height - 1, by * 4 + py);
                        Buffer.BlockCopy(img.Pixels, (sy * img.Width + sx) * 4, tile, (py * 4 + px) * 4, 4);
                    }
                int blockOfs = (by * bw + bx) * (dxt5 ? 16 : 8);
                if (dxt5)
                {
                    EncodeAlpha(tile, output, blockOfs);
                    EncodeColour(tile, output, blockOfs + 8, false);
                }
                else
                    EncodeColour(tile, output, blockOfs, true);
            }
        });
        return output;
    }

    /// <summary>
    /// Rounds each channel to the nearest 5- or 6-bit step, e.g. red 128 gives (3968+127)/255 = 16.
    /// </summary>
    private static ushort To565(int r, int g, int b)
        => (ushort)(((r * 31 + 127) / 255) << 11 | ((g * 63 + 127) / 255) << 5 | ((b * 31 + 127) / 255));

    private static void From565(ushort c, out int r, out int g, out int b)
    {
        r = (c >> 11) & 31; g = (c >> 5) & 63; b = c & 31;
        // Repeats the top bits into the low bits, so 31 expands to 255 and 16 expands to 132.
        r = (r << 3) | (r >> 2); g = (g << 2) | (g >> 4); b = (b << 3) | (b >> 2);
    }

    /// <summary>
    /// Stores both endpoints and the 32-bit index word in little-endian byte order.
    /// </summary>
    private static void WriteColourBlock(byte[] o, int at, ushort c0, ushort c1, uint idx)
    {
        o[at + 0] = (byte)c0; o[at + 1] = (byte)(c0 >> 8);
        o[at + 2] = (byte)c1; o[at + 3] = (byte)(c1 >> 8);
        o[at + 4] = (byte)idx; o[at + 5] = (byte)(idx >> 8); o[at + 6] = (byte)(idx >> 16); o[at + 7] = (byte)(idx >> 24);
    }

    internal static int ClampToByte(float v) => Math.Clamp((int)MathF.Round(v), 0, 255);
}
