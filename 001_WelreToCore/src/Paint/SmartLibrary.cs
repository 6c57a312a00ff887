using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WelreTo.Core.Paint;

/// <summary>Your own smart materials: groups of layers saved as JSON, one file per
/// material in Documents\WelreTo\smart_materials, so they keep across restarts and can
/// be copied to another install.</summary>
public static class SmartLibrary
{
    public static string Folder = System.IO.Path.Combine(
        System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments),
        "WelreTo", "smart_materials");

    sealed class File
    {
        public string Name { get; set; }
        public System.Collections.Generic.List<string> Layers { get; set; } = new();
    }

    /// <summary>Names of the saved materials, in file name order.</summary>
    public static System.Collections.Generic.IEnumerable<string> Names()
    {
        if (!System.IO.Directory.Exists(Folder)) yield break;
        foreach (var f in System.IO.Directory.GetFiles(Folder, "*.json").OrderBy(f => f))
        {
            string name = null;
            // Files that cannot be read or parsed are skipped rather than stopping the listing.
            try { name = JsonSerializer.Deserialize<File>(System.IO.File.ReadAllText(f))?.Name; }
            catch { }
            if (!string.IsNullOrWhiteSpace(name)) yield return name;
        }
    }

    static string PathOf(string name)
    {
        // Every character other than a letter, digit, dash or underscore becomes an underscore, so
        // "Rust / old" is stored as Rust___old.json; two names that differ only in such characters
        // share one file and overwrite each other.
        string safe = string.Concat(name.Select(c => char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '_'));
        return System.IO.Path.Combine(Folder, safe + ".json");
    }

    /// <summary>Saves a selection of layers (folders are flattened) as a material.</summary>
    public static string Save(string name, System.Collections.Generic.IEnumerable<PaintLayer> layers)
    {
        System.IO.Directory.CreateDirectory(Folder);
        var file = new File { Name = name };
        // Folder layers are left out and each copied layer is detached from its folder, so a load
        // rebuilds a flat list.
        foreach (var l in layers.Where(l => !l.IsFolder))
        {
            var c = l.CloneLayer();
            c.Folder = -1;
            // strip the material prefix if any
            c.Name = c.Name.Contains(": ") ? c.Name.Substring(c.Name.IndexOf(": ") + 2) : c.Name;
            // Hand-painted layers are not stored; only layers that can be rebuilt from their
            // settings are saved.
            if (c.Kind != LayerKind.Paint) file.Layers.Add(c.SettingsJson());
        }
        string path = PathOf(name);
        // An existing file for the same name is overwritten.
        System.IO.File.WriteAllText(path, JsonSerializer.Serialize(file, new JsonSerializerOptions { WriteIndented = true }));
        return path;
    }

    public static System.Collections.Generic.List<PaintLayer> Load(string name)
    {
        string path = PathOf(name);
        if (!System.IO.File.Exists(path)) return null;
        try
        {
            var file = JsonSerializer.Deserialize<File>(System.IO.File.ReadAllText(path));
            // Returns null when the file holds JSON null, so Make falls back to an empty list.
            return file?.Layers.Select(PaintLayer.FromSettingsJson).ToList();
        }
        catch { return null; }
    }

    public static void Delete(string name)
    {
        string path = PathOf(name);
        if (System.IO.File.Exists(path)) System.IO.File.Delete(path);
    }
}
