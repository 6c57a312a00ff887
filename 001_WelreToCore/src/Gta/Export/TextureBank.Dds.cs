using System;
using System.IO;

namespace WelreTo.Core.Gta.Export;

public sealed partial class TextureBank
{
    /// <summary>True for a path that is already a .dds file.</summary>
    public static bool IsDds(string path) => path.EndsWith(".dds", StringComparison.OrdinalIgnoreCase);

    /// <summary>Where the texture <paramref name="path"/> is found (as written, else in the search
    /// folders, in any of the usual formats), or null with <paramref name="why"/> saying so.</summary>
    public string Resolve(string path, out string why)
    {
        var full = Resolve(path);
        why = full == null ? "Texture not found: " + path : null;
        return full;
    }

    /// <summary>Encodes the texture of a material's slot (d diffuse, n normal, s specular) as a
    /// DDS into a "dds" folder beside the source, named solrotix_&lt;material&gt;_&lt;slot&gt;.dds,
    /// and returns its path. <paramref name="spec"/> says the material's shader reads a specular
    /// map; without it the specular slot is not converted. NewPath is null on failure, with the
    /// reason in Error.</summary>
    public (string NewPath, string Error) ConvertToDds(string src, string materialName, string slot, bool spec)
    {
        if (string.IsNullOrEmpty(src)) return (null, "No texture.");
        if (IsDds(src)) return (null, "Already a DDS: " + src);
        if (slot == "s" && !spec) return (null, "The shader of " + materialName + " has no specular map.");
        var full = Resolve(src, out var why);
        if (full == null) { Warnings.Add(why); return (null, why); }
        if (ImageLoader == null) return (null, "Cannot read " + full + " (no image loader).");
        try
        {
            var img = ImageLoader(full);
            if (img == null) return (null, "Cannot read image " + full);
            var kind = slot == "n" ? TexKind.Normal : slot == "s" ? TexKind.Specular : TexKind.Diffuse;
            var name = "solrotix_" + SafeName(materialName) + "_" + slot;
            var tex = Encode(name, img, kind);
            var dir = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(full)) ?? "", "dds");
            Directory.CreateDirectory(dir);
            var path = Path.Combine(dir, tex.FileName);
            File.WriteAllBytes(path, tex.Dds);
            return (path, null);
        }
        catch (Exception ex) { Warnings.Add("Texture " + full + ": " + ex.Message); return (null, ex.Message); }
    }
}
