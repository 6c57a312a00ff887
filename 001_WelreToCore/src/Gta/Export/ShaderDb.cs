using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Xml.Linq;

namespace WelreTo.Core.Gta.Export;

/// <summary>
/// Shader library taken from the embedded Shaders.xml: every preset file → shader, its bucket,
/// vertex layout and default parameter values.
/// </summary>
public static class ShaderDb
{
    /// <summary>
    /// Filled once on first use by Load; not guarded by a lock, so the first calls from several
    /// threads could each build the tables, but a table is only published once it is whole.
    /// </summary>
    static Dictionary<string, ShaderDef> byName;
    static Dictionary<string, (ShaderDef shader, int bucket)> byFile;

    static void Load()
    {
        // Lazy load: byName being set marks the library as read, so every public entry point can
        // call Load without cost.
        if (byName != null) return;
        var names = new Dictionary<string, ShaderDef>(StringComparer.OrdinalIgnoreCase);
        var files = new Dictionary<string, (ShaderDef, int)>(StringComparer.OrdinalIgnoreCase);
        var asm = typeof(ShaderDb).Assembly;
        using var stream = asm.GetManifestResourceStream("Shaders.xml")
                           ?? throw new InvalidOperationException("Shaders.xml is missing from WelreTo.Core.");
        var doc = XDocument.Load(stream);
        foreach (var item in doc.Root.Elements("Item"))
        {
            var def = new ShaderDef { Name = (string)item.Element("Name") };
            // A shader with no FileName list still gets a byName entry, only no preset file maps
            // to it.
            var fileNames = item.Element("FileName")?.Elements("Item") ?? Enumerable.Empty<XElement>();
            foreach (var f in fileNames)
                def.Files.Add((f.Value.Trim(),
                    int.Parse((string)f.Attribute("bucket") ?? "0", CultureInfo.InvariantCulture)));

            // With several layouts the first one free of Blend elements wins, so unskinned vertex
            // data is preferred; the first layout is the fallback.
            var layouts = item.Element("Layout")?.Elements("Item").ToList() ?? new List<XElement>();
            // prefer a layout without Blend elements
            var layout = layouts.FirstOrDefault(l =>
                             !l.Elements().Any(e => e.Name.LocalName.StartsWith("Blend"))) ??
                         layouts.FirstOrDefault();
            if (layout != null)
                def.Layout = layout.Elements().Select(e => e.Name.LocalName).ToList();

            var pars = item.Element("Parameters")?.Elements("Item") ?? Enumerable.Empty<XElement>();
            foreach (var p in pars)
            {
                // A missing or unparsable component reads as 0, so a parameter with only x set
                // becomes (x, 0, 0, 0).
                float F(string v) => float.TryParse((string)p.Attribute(v), NumberStyles.Float,
                    CultureInfo.InvariantCulture, out var r) ? r : 0f;
                var type = (string)p.Attribute("type");
                int count = int.TryParse((string)p.Attribute("count"), out var c) ? c : 1;
                // A float4x4 always spans 4 rows whatever the count attribute says.
                if (type == "float4x4") count = 4;
                var val = new Vector4(F("x"), F("y"), F("z"), F("w"));
                def.Params.Add(new ShaderParamDef((string)p.Attribute("name"), type, val,
                    int.TryParse((string)p.Attribute("uv"), out var uv) ? uv : 0) { Count = count });
            }

            // A later item with the same name replaces the earlier one in byName.
            names[def.Name] = def;
            foreach (var (fn, bucket) in def.Files)
            {
                var key = Path.GetFileNameWithoutExtension(fn);
                // TryAdd keeps the first shader listing a preset file name; later duplicates are
                // ignored.
                files.TryAdd(key, (def, bucket));
            }
        }
        // byName last: it is the mark that the library is read.
        byFile = files;
        byName = names;
    }

    public static ShaderDef Get(string shaderName)
    {
        Load();
        return byName.TryGetValue(shaderName, out var d) ? d : null;
    }

    /// <summary>Preset file name → shader and bucket.</summary>
    public static (ShaderDef shader, int bucket)? FromPreset(string preset)
    {
        Load();
        if (preset == null) return null;
        preset = Path.GetFileNameWithoutExtension(preset);
        if (byFile.TryGetValue(preset, out var v)) return v;
        // A bare shader name also works as a preset, taking the bucket of its first file or 0 when
        // it has none.
        if (byName.TryGetValue(preset, out var d)) return (d, d.Files.Count > 0 ? d.Files[0].Type : 0);
        return null;
    }

    public static IEnumerable<string> AllPresets()
    {
        Load();
        return byFile.Keys.OrderBy(k => k);
    }
}
