using System;
using System.Collections.Generic;
using System.IO;

namespace WelreTo.Core.Gta.Export;

/// <summary>A texture already in the DDS format the game reads, ready to leave inside the .ydr.</summary>
public sealed class ExportTexture
{
    public string Name;          // no extension, no uppercase: what the TextureName strings hold
    public byte[] Dds;
    public TexKind Kind;
    public int Width, Height, Mips;
    public string Format;
    public string FileName => Name + ".dds";
}

/// <summary>Collects the scene's textures as DDS (copying the .dds as they are, OR loading
/// anything else through the image loader and encoding it).</summary>
public sealed partial class TextureBank
{
    public List<string> SearchFolders = new();

    /// <summary>Reads a bitmap from disk (PNG/JPG/TGA/TIFF/BMP) as RGBA.</summary>
    public Func<string, RgbaImage> ImageLoader;

    private readonly Dictionary<string, ExportTexture> byPath = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, ExportTexture> byName = new(StringComparer.OrdinalIgnoreCase);

    public int MaxSize = 1024;
    public readonly List<string> Warnings = new();

    /// <summary>Texture name → GTA's file name: 7-bit ASCII, no uppercase.</summary>
    public static string SafeName(string s)
    {
        if (string.IsNullOrWhiteSpace(s)) return "tex";
        var sb = new System.Text.StringBuilder();
        foreach (char c in s.Trim().ToLowerInvariant())
            sb.Append(char.IsLetterOrDigit(c) && c < 128 ? c : '_');
        var r = sb.ToString().Trim('_');
        return r.Length == 0 ? "tex" : r;
    }

    string Resolve(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        // The path as written wins; search folders are only tried when it does not exist.
        if (File.Exists(path)) return path;
        var file = Path.GetFileName(path);
        foreach (var dir in SearchFolders)
        {
            if (string.IsNullOrEmpty(dir)) continue;
            var p = Path.Combine(dir, file);
            if (File.Exists(p)) return p;
            // Same texture, another format (a PNG next to the .dds)
            foreach (var ext in new[] { ".dds", ".png", ".jpg", ".jpeg", ".tga" })
            {
                var q = Path.Combine(dir, Path.GetFileNameWithoutExtension(file) + ext);
                if (File.Exists(q)) return q;
            }
        }
        return null;
    }

    /// <summary>Turns a texture file into a DDS ready to export (a .dds as is, anything else encoded).</summary>
    public ExportTexture FromFile(string path, TexKind kind)
    {
        var full = Resolve(path);
        if (full == null)
        {
            if (!string.IsNullOrWhiteSpace(path)) Warnings.Add("Texture not found: " + path);
            return null;
        }
        // Results are cached per resolved path, so a file used by several materials is encoded
        // once.
        if (byPath.TryGetValue(full, out var done)) return done;

        // The name is made unique before encoding, so two files with the same base name get name
        // and name_1.
        string safe = UniqueName(SafeName(Path.GetFileNameWithoutExtension(full)));
        try
        {
            if (full.EndsWith(".dds", StringComparison.OrdinalIgnoreCase))
            {
                byte[] dds = File.ReadAllBytes(full);
                if (!DdsInfo(dds, out int w, out int h, out int mips, out string fmt))
                {
                    Warnings.Add("Unsupported DDS (use DXT1/DXT5/A8R8G8B8 without DX10 header): " + full);
                    return null;
                }
                done = new ExportTexture { Name = safe, Dds = dds, Kind = kind, Width = w, Height = h, Mips = mips, Format = fmt };
            }
            else
            {
                if (ImageLoader == null) { Warnings.Add("Cannot read " + full + " (no image loader)."); return null; }
                var img = ImageLoader(full);
                if (img == null) { Warnings.Add("Cannot read image " + full); return null; }
                done = Encode(safe, img, kind);
            }
        }
        catch (Exception ex) { Warnings.Add("Texture " + full + ": " + ex.Message); return null; }

        byPath[full] = done;
        byName[done.Name] = done;
        return done;
    }

    /// <summary>Encodes an image already in memory.</summary>
    public ExportTexture Encode(string name, RgbaImage img, TexKind kind)
    {
        // Normal maps are always DXT1; other kinds let the encoder choose from the image content.
        DdsFormat f = kind == TexKind.Normal ? DdsFormat.Dxt1 : DdsEncoder.AutoFormat(img);
        byte[] dds = DdsEncoder.Encode(img, f, MaxSize, true);
        // The result of DdsInfo is not checked here; the encoder's output is relied on to parse.
        DdsInfo(dds, out int w, out int h, out int mips, out string fmt);
        var t = new ExportTexture { Name = name, Dds = dds, Kind = kind, Width = w, Height = h, Mips = mips, Format = fmt };
        byName[name] = t;
        return t;
    }

    /// <summary>Flat texture when a material has no image (solid colour as its own name).</summary>
    public ExportTexture Placeholder(TexKind kind, System.Numerics.Vector3 colour)
    {
        string name;
        RgbaImage img;
        switch (kind)
        {
            case TexKind.Normal:
                name = "solrotix_flat_n";
                img = RgbaImage.Solid(4, 4, 128, 128, 255, 255);   // flat normal
                break;
            case TexKind.Specular:
                name = "solrotix_flat_s";
                img = RgbaImage.Solid(4, 4, 40, 40, 40, 255);      // ~16%: the usual dielectric
                break;
            case TexKind.Detail:
                name = "solrotix_flat_d";
                img = RgbaImage.Solid(4, 4, 128, 128, 128, 255);   // neutral detail = no modulation
                break;
            case TexKind.Environment:
                name = "solrotix_flat_env";
                img = RgbaImage.Solid(4, 4, 90, 100, 110, 255);    // dim grey
                break;
            default:
                // Colour components are clamped to 0..1 before scaling, e.g. 0.5 gives 127 (0x7f)
                // and 1.2 gives 255.
                byte r = (byte)Math.Clamp(colour.X * 255f, 0, 255);
                byte g = (byte)Math.Clamp(colour.Y * 255f, 0, 255);
                byte b = (byte)Math.Clamp(colour.Z * 255f, 0, 255);
                name = $"solrotix_col_{r:x2}{g:x2}{b:x2}";
                img = RgbaImage.Solid(4, 4, r, g, b, 255);
                break;
        }
        // Placeholders are shared by name, so one colour is encoded only once per bank.
        if (byName.TryGetValue(name, out var done)) return done;
        return Encode(name, img, kind);
    }

    string UniqueName(string n)
    {
        if (!byName.ContainsKey(n)) return n;
        for (int i = 1; ; i++)
        {
            var cand = $"{n}_{i}";
            if (!byName.ContainsKey(cand)) return cand;
        }
    }

    /// <summary>Reads the width/height/mips/format of a .dds (the same headers GTA uses, nothing else).</summary>
    public static bool DdsInfo(byte[] d, out int w, out int h, out int mips, out string fmt)
    {
        w = h = mips = 0;
        fmt = null;
        // 128 bytes is the magic plus the 124-byte header; a DX10 extended header is not read, and
        // its FourCC maps to no format.
        if (d == null || d.Length < 128) return false;
        var magic = BitConverter.ToUInt32(d, 0);
        if (magic != 0x20534444) return false; // "DDS "
        h = (int)BitConverter.ToUInt32(d, 12);
        w = (int)BitConverter.ToUInt32(d, 16);
        // A mip count of 0 in the header means a single level.
        mips = Math.Max(1, (int)BitConverter.ToUInt32(d, 28));
        uint flags = BitConverter.ToUInt32(d, 80);   // DDPF_FOURCC = 0x4
        uint fourCC = BitConverter.ToUInt32(d, 84);
        uint bits = BitConverter.ToUInt32(d, 88);
        if ((flags & 0x4) != 0)
            fmt = fourCC switch
            {
                0x31545844 => "D3DFMT_DXT1",
                0x33545844 => "D3DFMT_DXT3",
                0x35545844 => "D3DFMT_DXT5",
                0x31495441 => "D3DFMT_ATI1",
                0x32495441 => "D3DFMT_ATI2",
                _ => null
            };
        else if (bits == 32) fmt = "D3DFMT_A8R8G8B8";
        else if (bits == 8) fmt = "D3DFMT_L8";   // luminance
        return fmt != null;
    }
}
