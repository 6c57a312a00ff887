namespace WelreTo.Core.Gta.Export;

public static partial class DdsEncoder
{
    /// <summary>
    /// One BC1 colour block from a 4x4 RGBA tile: the endpoints are the two pixels furthest
    /// apart, each pixel takes the nearest of the four colours on the line between them. Always
    /// the four-colour form (first endpoint above the second), which BC3 needs and which BC1
    /// reads as opaque.
    /// </summary>
    private static void EncodeColour(byte[] tile, byte[] o, int at, bool dxt1)
    {
        int ia = 0, ib = 0, far = -1;
        for (int i = 0; i < 16; i++)
            for (int j = i + 1; j < 16; j++)
            {
                int dr = tile[i * 4] - tile[j * 4], dg = tile[i * 4 + 1] - tile[j * 4 + 1], db = tile[i * 4 + 2] - tile[j * 4 + 2];
                int d = dr * dr + dg * dg + db * db;
                if (d > far) { far = d; ia = i; ib = j; }
            }
        ushort c0 = To565(tile[ia * 4], tile[ia * 4 + 1], tile[ia * 4 + 2]);
        ushort c1 = To565(tile[ib * 4], tile[ib * 4 + 1], tile[ib * 4 + 2]);
        if (c0 == c1) { WriteColourBlock(o, at, c0, c1, 0); return; }
        if (c0 < c1) (c0, c1) = (c1, c0);
        From565(c0, out int r0, out int g0, out int b0);
        From565(c1, out int r1, out int g1, out int b1);
        // Palette order of the four-colour form: c0, c1, 2/3 c0 + 1/3 c1, 1/3 c0 + 2/3 c1.
        var pal = new (int r, int g, int b)[]
        {
            (r0, g0, b0), (r1, g1, b1),
            ((2 * r0 + r1) / 3, (2 * g0 + g1) / 3, (2 * b0 + b1) / 3),
            ((r0 + 2 * r1) / 3, (g0 + 2 * g1) / 3, (b0 + 2 * b1) / 3),
        };
        uint idx = 0;
        for (int i = 0; i < 16; i++)
        {
            int r = tile[i * 4], g = tile[i * 4 + 1], b = tile[i * 4 + 2];
            int best = 0, bestD = int.MaxValue;
            for (int k = 0; k < 4; k++)
            {
                int dr = r - pal[k].r, dg = g - pal[k].g, db = b - pal[k].b;
                int d = dr * dr + dg * dg + db * db;
                if (d < bestD) { bestD = d; best = k; }
            }
            idx |= (uint)best << (i * 2);
        }
        WriteColourBlock(o, at, c0, c1, idx);
    }

    /// <summary>The 8-byte BC3 alpha block of a 4x4 RGBA tile.</summary>
    private static void EncodeAlpha(byte[] tile, byte[] o, int at) => EncodeChannel(tile, 3, o, at);

    /// <summary>
    /// One 8-byte single-channel block (BC4, the alpha half of BC3): the highest and lowest value
    /// of the channel as endpoints, six steps between them, three bits per pixel for the nearest.
    /// </summary>
    private static void EncodeChannel(byte[] tile, int ch, byte[] o, int at)
    {
        int a0 = 0, a1 = 255;
        for (int i = 0; i < 16; i++) { a0 = Math.Max(a0, tile[i * 4 + ch]); a1 = Math.Min(a1, tile[i * 4 + ch]); }
        o[at] = (byte)a0; o[at + 1] = (byte)a1;
        ulong bits = 0;
        if (a0 > a1)
        {
            var pal = new int[8];
            pal[0] = a0; pal[1] = a1;
            for (int k = 2; k < 8; k++) pal[k] = ((8 - k) * a0 + (k - 1) * a1) / 7;
            for (int i = 0; i < 16; i++)
            {
                int a = tile[i * 4 + ch], best = 0, bestD = int.MaxValue;
                for (int k = 0; k < 8; k++) { int d = Math.Abs(a - pal[k]); if (d < bestD) { bestD = d; best = k; } }
                bits |= (ulong)best << (i * 3);
            }
        }
        for (int k = 0; k < 6; k++) o[at + 2 + k] = (byte)(bits >> (k * 8));
    }

    /// <summary>
    /// BC5 blocks of an image: per 4x4 tile a block of red then a block of green, the two
    /// channels a normal map keeps (X and Y).
    /// </summary>
    private static byte[] CompressTwoChannels(RgbaImage img)
    {
        int bw = Math.Max(1, (img.Width + 3) / 4), bh = Math.Max(1, (img.Height + 3) / 4);
        var output = new byte[bw * bh * 16];
        var tile = new byte[64];
        for (int by = 0; by < bh; by++)
            for (int bx = 0; bx < bw; bx++)
            {
                for (int py = 0; py < 4; py++)
                    for (int px = 0; px < 4; px++)
                    {
                        int sx = Math.Min(img.Width - 1, bx * 4 + px), sy = Math.Min(img.Height - 1, by * 4 + py);
                        Buffer.BlockCopy(img.Pixels, (sy * img.Width + sx) * 4, tile, (py * 4 + px) * 4, 4);
                    }
                int at = (by * bw + bx) * 16;
                EncodeChannel(tile, 0, output, at);
                EncodeChannel(tile, 1, output, at + 8);
            }
        return output;
    }
}
