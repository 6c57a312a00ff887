using WelreTo.Core.Gta.Export;

namespace WelreTo.Core.Paint;

public static class PaintExport {
    /// <summary>
    /// Result of Write: the paths written in order (diffuse, normal, specular, then emissive if
    /// present), plus the alpha and emissive flags.
    /// </summary>
    public sealed class Written {
        public List<string> Files = new();
        public bool Alpha, Emissive;
    }

    /// <summary>Step the baked maps down to the requested cap, half size each time.</summary>
    public static RgbaImage Fit(RgbaImage img, int max) {
        while (img.Width > max || img.Height > max) img = img.Half();
        // Returns the same image unchanged when it already fits.
        return img;
    }

    /// <summary>
    /// Bake then write. Maps are capped at <see cref="TextureSet.ExportSize"/>; a diffuse with
    /// alpha gets DXT5 instead of DXT1. Without a PNG encoder, PNG output falls back to TGA.
    /// PNG goes through <paramref name="png"/> so the core needs no GUI dependency.
    /// </summary>
    public static Written Write(TextureSet ts, string folder, string baseName, Func<RgbaImage, byte[]>? png = null) {
        // Sollumz output goes into its own sollumz/<baseName> subfolder.
        if (ts.ExportFormat == PaintExportFormat.Sollumz)
            folder = Path.Combine(folder, "sollumz", baseName);
        Directory.CreateDirectory(folder);
        var (d, n, s, e) = ts.BakeImages();
        // Alpha is decided from the full-size diffuse at a 250 threshold, and it picks DXT5 over
        // DXT1.
        var res = new Written { Alpha = d.HasAlpha(250), Emissive = ts.HasEmissive };
        // The size cap is floored at 4 so Fit always terminates.
        int size = Math.Max(4, ts.ExportSize);
        void Out(string suffix, RgbaImage img, DdsFormat fmt) {
            string stem = suffix.Length == 0 ? baseName : baseName + "_" + suffix;
            string path;
            if ((ts.ExportFormat == PaintExportFormat.Png || ts.ExportFormat == PaintExportFormat.Sollumz) && png != null) {
                path = Path.Combine(folder, stem + ".png"); File.WriteAllBytes(path, png(Fit(img, size)));
            } else if (ts.ExportFormat is PaintExportFormat.Tga or PaintExportFormat.Png or PaintExportFormat.Sollumz) {
                path = Path.Combine(folder, stem + ".tga"); File.WriteAllBytes(path, Tga(Fit(img, size)));
            } else {
                path = Path.Combine(folder, stem + ".dds");
                // DDS is handed the full image plus the size cap rather than a pre-fitted image.
                File.WriteAllBytes(path, DdsEncoder.Encode(img, fmt, size, true));
            }
            res.Files.Add(path);
        }
        // The diffuse takes the bare base name, and the other maps get _n, _s and _e suffixes.
        Out("", d, res.Alpha ? DdsFormat.Dxt5 : DdsFormat.Dxt1);
        Out("n", n, DdsFormat.Dxt1);
        Out("s", s, DdsFormat.Dxt5);
        if (res.Emissive) Out("e", e, DdsFormat.Dxt1);
        return res;
    }

    /// <summary>32-bit top-left TGA.</summary>
    public static byte[] Tga(RgbaImage img) {
        var b = new byte[18 + img.Width * img.Height * 4];
        // 18-byte header. Type 2 is uncompressed true-colour, and width and height are
        // little-endian 16-bit, so sizes above 65535 cannot be stored.
        b[2] = 2; b[12] = (byte)(img.Width & 255); b[13] = (byte)(img.Width >> 8);
        b[14] = (byte)(img.Height & 255); b[15] = (byte)(img.Height >> 8);
        // Descriptor 40 sets 8 alpha bits plus the top-left origin flag, so rows are written top
        // to bottom as stored.
        b[16] = 32; b[17] = 40; // 32bpp, top-left origin
        for (int i = 0; i < img.Width * img.Height; i++) {
            int o = 18 + i * 4, s = i * 4;
            // RGBA source pixels become BGRA, the byte order TGA expects.
            b[o] = img.Pixels[s + 2]; b[o + 1] = img.Pixels[s + 1]; b[o + 2] = img.Pixels[s]; b[o + 3] = img.Pixels[s + 3];
        }
        return b;
    }
}
