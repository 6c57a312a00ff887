/*
 * Reads a material catalogue from a JSON file under a library folder into LibMaterial records,
 * gives each one a browsing category, and offers filtering, search, file lookup and conversion to
 * GtaMaterial. Load parses the file once; InCategory, Search and Shaders then work only on the
 * loaded Materials list, and the path helpers resolve names against the Folder that Load records.
 * TextureReader decodes texture files into RGBA buffers, caches them by path, and samples them
 * bilinearly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace WelreTo.Core.Gta.Library;

/// <summary>
/// A Solrotix material library. Materials are browsable and drop into a scene as a
/// GtaMaterial.
///
/// materials.json: per material — id, shader, texture slots, shader params,
/// dims and surface flags (floor/wall/ceil/other). The textures ship as DDS,
/// previews as jpg/png where present.
/// </summary>
public sealed class MaterialLibrary
{
    /// <summary>
    /// Every string Categorise can return is in this list, and "All" is the extra entry that
    /// InCategory accepts for any material.
    /// </summary>
    public static readonly string[] Categories =
    {
        "All", "Floors", "Walls", "Ceilings", "Decals", "Dirt & stains",
        "Metal", "Wood", "Concrete & stone", "Tiles", "Fabric & carpet",
        "Glass", "Emissive & signs", "Other"
    };
    /// <summary>
    /// Filled in file order by Load; Search and Shaders read from it.
    /// </summary>
    public readonly List<LibMaterial> Materials = new();
    /// <summary>
    /// Set only by Load; TexturePath and PreviewPath build their paths under it.
    /// </summary>
    public string Folder { get; private set; } = "";

    /// <summary>Where the library lives on this machine.</summary>
    public static string DefaultFolder
    {
        get
        {
            // Both candidates sit under the user's Documents folder, and the presence of
            // data\materials.json is the only test for an installed library.
            string docs = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            string landenor = Path.Combine(docs, "Landenor", "TextureLibrary");
            string legacy = Path.Combine(docs, "SolrotixTextureLibrary");
            // Prefer the Documents\Landenor install unless only the legacy one exists.
            if (!File.Exists(Path.Combine(landenor, "data", "materials.json")) &&
                File.Exists(Path.Combine(legacy, "data", "materials.json")))
                return legacy;
            // The Landenor folder is returned even when neither location holds a library, and
            // Load then reports the missing file.
            return landenor;
        }
    }

    /// <summary>
    /// Throws FileNotFoundException when data\materials.json is absent, and the JSON root must be
    /// an array. Each element becomes one LibMaterial, and fields it lacks keep their defaults.
    /// </summary>
    public static MaterialLibrary Load(string folder)
    {
        var lib = new MaterialLibrary { Folder = folder };
        string json = Path.Combine(folder, "data", "materials.json");
        if (!File.Exists(json))
            throw new FileNotFoundException(
                "materials.json not found (expected in <library>\\data).", json);

        using JsonDocument doc = JsonDocument.Parse(File.ReadAllBytes(json));
        foreach (JsonElement e in doc.RootElement.EnumerateArray())
        {
            // Id stays null when the entry has no string id; a missing shader becomes "default".
            var m = new LibMaterial
            {
                Id = Str(e, "id"),
                Shader = Str(e, "shader") ?? "default"
            };
            // "tex" is an object keyed by sampler name, each value holding the texture name in "n"
            // and optionally an "ok" flag.
            if (e.TryGetProperty("tex", out JsonElement tex))
                foreach (JsonProperty slot in tex.EnumerateObject())
                {
                    string name = Str(slot.Value, "n");
                    // Only an explicit false skips the slot; a missing "ok" counts as present.
                    if (slot.Value.TryGetProperty("ok", out JsonElement ok) &&
                        ok.ValueKind == JsonValueKind.False)
                        continue;                 // missing file
                    // Sampler names are matched case-insensitively, and unrecognised samplers are
                    // ignored.
                    switch (slot.Name.ToLowerInvariant())
                    {
                        case "diffusesampler": case "texturesampler":
                            // ??= keeps whichever of the two diffuse samplers comes first in the
                            // object, while the other slots simply take the value they are given.
                            m.Diffuse ??= name; break;
                        case "bumpsampler": m.Bump = name; break;
                        case "specsampler": m.Spec = name; break;
                        case "heightsampler": m.Height = name; break;
                        case "detailsampler": m.Detail = name; break;
                    }
                }
            // Only array-valued params are kept, keyed in lower case, so "Bumpiness":[1.5] is
            // stored as Params["bumpiness"] = {1.5f}.
            if (e.TryGetProperty("par", out JsonElement par))
                foreach (JsonProperty p in par.EnumerateObject())
                    if (p.Value.ValueKind == JsonValueKind.Array)
                        m.Params[p.Name.ToLowerInvariant()] =
                            p.Value.EnumerateArray().Select(x => x.GetSingle()).ToArray();
            // Surface weights stay 0 when absent; they drive the fallback in Categorise and the
            // near-category test in InCategory.
            if (e.TryGetProperty("surf", out JsonElement surf))
            {
                m.Floor = F(surf, "floor"); m.Wall = F(surf, "wall");
                m.Ceiling = F(surf, "ceil"); m.Other = F(surf, "other");
            }
            m.Texel = F(e, "texel");
            // A count that is absent or does not fit an Int32 becomes 0; Search orders results by
            // it.
            m.Uses = e.TryGetProperty("uses", out JsonElement uses) &&
                     uses.TryGetInt32(out int u) ? u : 0;
            if (e.TryGetProperty("mlos", out JsonElement mlos) &&
                mlos.ValueKind == JsonValueKind.Array)
                m.Mlos = mlos.EnumerateArray().Select(x => x.GetString()).ToArray();
            // Runs last because it reads Shader, Diffuse and the surface weights set above.
            m.Category = Categorise(m);
            lib.Materials.Add(m);
        }
        return lib;
    }

    /// <summary>
    /// Null when the property is missing or not a JSON string.
    /// </summary>
    static string Str(JsonElement e, string p) =>
        e.TryGetProperty(p, out JsonElement v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() : null;
    /// <summary>
    /// 0 when the property is missing or not a JSON number.
    /// </summary>
    static float F(JsonElement e, string p) =>
        e.TryGetProperty(p, out JsonElement v) && v.ValueKind == JsonValueKind.Number
            ? v.GetSingle() : 0f;

    /// <summary>Word-based categorisation: glass and emissive shaders and
    /// decals first; the rest a word tagger, then the surface flags.</summary>
    static string Categorise(LibMaterial m)
    {
        string shader = m.Shader;
        // Shader tests come before any name test and are case-sensitive against the stored shader
        // string.
        if (shader.StartsWith("glass") || shader.Contains("mirror")) return "Glass";
        if (shader.Contains("emissive")) return "Emissive & signs";
        // Name tests use the diffuse texture name, falling back to the id, lower-cased.
        string name = (m.Diffuse ?? m.Id ?? "").ToLowerInvariant();
        // Decals never reach the keyword table: a dirt-like word gives "Dirt & stains", anything
        // else "Decals".
        if (m.IsDecal)
        {
            foreach (string w in new[] { "dirt", "stain", "grime", "burnt", "shadow",
                "damage", "crack", "leak", "puddle", "rust" })
                if (name.Contains(w)) return "Dirt & stains";
            return "Decals";
        }
        // Groups and words are tried in table order and the first substring hit wins, so
        // "metal_tile" becomes Tiles because Tiles precedes Metal.
        foreach ((string cat, string[] words) in Keywords)
            foreach (string w in words)
                if (name.Contains(w)) return cat;
        // Surface flags decide the rest.
        float tot = m.Floor + m.Wall + m.Ceiling;
        // Floor wins ties. Floor 0.5, Wall 0.5 gives Floors; Wall 0.5, Ceiling 0.5 gives Walls
        // because Ceiling > Wall is false; Ceiling 0.5, Wall 0.3, Floor 0.2 gives Ceilings.
        if (tot > 0f)
        {
            if (m.Floor >= m.Wall && m.Floor >= m.Ceiling) return "Floors";
            if (m.Ceiling > m.Wall) return "Ceilings";
            return "Walls";
        }
        return "Other";
    }

    /// <summary>
    /// Order matters, because Categorise returns the first group with a matching word.
    /// </summary>
    static readonly (string, string[])[] Keywords =
    {
        ("Glass", new[] { "glass", "window", "mirror" }),
        ("Emissive & signs", new[] { "emissive", "neon", "sign", "light", "lamp", "screen",
            "poster", "advert" }),
        ("Dirt & stains", new[] { "dirt", "stain", "grime", "burnt", "shadow", "damage",
            "crack", "leak", "puddle", "rust" }),
        ("Tiles", new[] { "tile", "lino", "mosaic", "checker" }),
        ("Wood", new[] { "wood", "plank", "parquet", "timber", "oak", "pine", "board" }),
        ("Metal", new[] { "metal", "steel", "alum", "chrome", "iron", "grate", "grid",
            "duct", "pipe", "beam", "girder", "plate" }),
        ("Concrete & stone", new[] { "concrete", "cement", "stone", "brick", "marble",
            "rock", "plaster", "render", "asphalt" }),
        ("Fabric & carpet", new[] { "carpet", "fabric", "cloth", "rug", "curtain",
            "leather", "sofa", "velvet" }),
    };

    /// <summary>Category filter that also catches near-categories (a floor tile
    /// counts as a floor material; its full category is "Tiles").</summary>
    public static bool InCategory(LibMaterial m, string cat)
    {
        // A material always matches its own category and "All"; beyond that, a non-decal with
        // surface weights also matches Floors, Walls or Ceilings when that weight exceeds 60% of
        // the total. A tile with Floor 0.7, Wall 0.3 has 0.7 / 1.0 > 0.6, so it shows under Floors
        // as well as Tiles.
        if (cat == "All" || m.Category == cat) return true;
        float tot = m.Floor + m.Wall + m.Ceiling;
        if (tot <= 0f || m.IsDecal) return false;
        return cat switch
        {
            "Floors" => m.Floor / tot > 0.6f,
            "Walls" => m.Wall / tot > 0.6f,
            "Ceilings" => m.Ceiling / tot > 0.6f,
            _ => false
        };
    }

    /// <summary>
    /// Counts materials per shader among decals or non-decals only, most used first; shaders with
    /// equal counts keep the order in which they first appear.
    /// </summary>
    public IReadOnlyList<(string, int)> Shaders(bool decals) =>
        Materials.Where(m => m.IsDecal == decals)
                 .GroupBy(m => m.Shader)
                 .Select(g => (g.Key, g.Count()))
                 .OrderByDescending(x => x.Item2).ToList();

    /// <summary>
    /// The shader filter is an exact, case-sensitive match, and a null or empty shader disables it.
    /// </summary>
    public IEnumerable<LibMaterial> Search(string category, string text, string shader) =>
        Search(category, text).Where(m =>
            string.IsNullOrEmpty(shader) || m.Shader == shader);

    public IEnumerable<LibMaterial> Search(string category, string text)
    {
        // The text is lower-cased and split on spaces. Every word must appear in the id, the
        // shader or an mlos entry, and the shader and mlos strings are compared as stored without
        // lower-casing. An empty query matches everything in the category. Results are ordered
        // most-used first.
        string[] words = (text ?? "").ToLowerInvariant()
            .Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return Materials.Where(m => InCategory(m, category) &&
                (words.Length == 0 || words.All(w =>
                    (m.Id ?? "").ToLowerInvariant().Contains(w) ||
                    m.Shader.Contains(w) ||
                    m.Mlos.Any(x => x.Contains(w)))))
            .OrderByDescending(m => m.Uses);
    }

    /// <summary>A texture exactly as library name: folder\textures\name.dds</summary>
    public string TexturePath(string name) =>
        name == null ? null :
        FirstExisting(Path.Combine(Folder, "textures", name + ".dds"));

    /// <summary>
    /// Uses the diffuse name, else the bump name, and tries a jpg preview, then a png, then the DDS
    /// texture itself; returns null when none exists.
    /// </summary>
    public string PreviewPath(LibMaterial m)
    {
        string name = m.Diffuse ?? m.Bump;
        if (name == null) return null;
        return FirstExisting(
            Path.Combine(Folder, "previews", name + ".jpg"),
            Path.Combine(Folder, "previews", name + ".png"),
            Path.Combine(Folder, "textures", name + ".dds"));
    }

    /// <summary>
    /// Returns the first path that exists, or null.
    /// </summary>
    static string FirstExisting(params string[] p) =>
        p.FirstOrDefault(File.Exists);

    /// <summary>Turn a library material into a GtaMaterial clone carrying the
    /// material's shader, textures and shader params.</summary>
    public GtaMaterial ToGtaMaterial(LibMaterial m, int id)
    {
        // No known preset → a decal or a normal_spec material.
        string shader = Export.ShaderDb.FromPreset(m.Shader) != null
            ? m.Shader : m.IsDecal ? "decal" : "normal_spec";
        // The base colour is a uniform 0.7 grey, and the material name goes through SafeName.
        var gm = GtaMaterial.CreateDefault(id, Export.TextureBank.SafeName(m.Name),
                                           new System.Numerics.Vector3(0.7f));
        gm.Shader = shader;
        // Each path is null when the slot is empty or its DDS file is missing.
        gm.DiffuseTexture = TexturePath(m.Diffuse);
        gm.BumpTexture = TexturePath(m.Bump);
        gm.SpecTexture = TexturePath(m.Spec);
        gm.DetailTexture = TexturePath(m.Detail);
        // Each call passes the CreateDefault value as the second argument, used when the library
        // has no such param.
        gm.Bumpiness = m.Param("bumpiness", gm.Bumpiness);
        gm.SpecularIntensity = m.Param("specularintensitymult", gm.SpecularIntensity);
        gm.SpecularFalloff = m.Param("specularfalloffmult", gm.SpecularFalloff);
        gm.SpecularFresnel = m.Param("specularfresnel", gm.SpecularFresnel);
        gm.EmissiveMultiplier = m.Param("emissivemultiplier", gm.EmissiveMultiplier);
        // The mask needs at least three values; otherwise the default is kept.
        if (m.Params.TryGetValue("specmapintmask", out float[] mask) && mask.Length >= 3)
            gm.SpecMapIntMask = new System.Numerics.Vector3(mask[0], mask[1], mask[2]);
        return gm;
    }
}

/// <summary>Decodes DDS (via CodeWalker) and other bitmaps (via an injected
/// loader) into flat RGBA buffers the exporter consumes.</summary>
public static class TextureReader
{
    /// <summary>Platform bitmap decoding injected by the shell.</summary>
    public static System.Func<string, Export.RgbaImage> BitmapLoader;

    /// <summary>
    /// Keyed by path, ignoring case, with no maxSize in the key, so the first maxSize used for a
    /// file decides the size that later calls get. Access happens under the lock.
    /// </summary>
    static readonly System.Collections.Generic.Dictionary<string, Export.RgbaImage>
        cache = new(System.StringComparer.OrdinalIgnoreCase);

    /// <summary>Load + decode (cached).
    /// Empty/missing → null, and the exporter falls back to flat colours.</summary>
    public static Export.RgbaImage Load(string path, int maxSize = 1024)
    {
        // Missing files return null and are not cached.
        if (string.IsNullOrEmpty(path) || !System.IO.File.Exists(path)) return null;
        // The lock is released before decoding, so two threads can decode the same file; the later
        // store overwrites the earlier.
        lock (cache)
            if (cache.TryGetValue(path, out var hit)) return hit;

        Export.RgbaImage img;
        if (path.EndsWith(".dds", System.StringComparison.OrdinalIgnoreCase))
        {
            CodeWalker.GameFiles.Texture tex = CodeWalker.Utils.DDSIO.GetTexture(
                System.IO.File.ReadAllBytes(path));
            // Steps down mip levels until the larger side fits or the last level is reached. For
            // 4096x2048 with maxSize 1024, level 1 is 2048x1024 and level 2 is 1024x512, where it
            // stops.
            int level = 0, w = tex.Width, h = tex.Height;
            while (System.Math.Max(w, h) > maxSize && level + 1 < tex.Levels)
            { level++; w = System.Math.Max(1, w / 2); h = System.Math.Max(1, h / 2); }
            byte[] bgra = CodeWalker.Utils.DDSIO.GetPixels(tex, level);
            img = new Export.RgbaImage(w, h);
            // The pixels come back in BGRA order and are swapped to RGBA. The loop is bounded by
            // both the buffer and the image, so a short buffer leaves the remaining pixels unset.
            for (int i = 0; i < System.Math.Min(bgra.Length / 4, w * h); i++)
            {
                img.Pixels[i * 4] = bgra[i * 4 + 2];
                img.Pixels[i * 4 + 1] = bgra[i * 4 + 1];
                img.Pixels[i * 4 + 2] = bgra[i * 4];
                img.Pixels[i * 4 + 3] = bgra[i * 4 + 3];
            }
        }
        else
            img = BitmapLoader?.Invoke(path);

        if (img == null) return null;
        lock (cache)
        {
            // Past 64 entries the whole cache is dropped, rather than evicting a single entry.
            if (cache.Count > 64) cache.Clear();
            cache[path] = img;
        }
        return img;
    }

    /// <summary>Bilinear sample (wrap optional), 0..1 floats.</summary>
    public static System.Numerics.Vector4 Sample(Export.RgbaImage img, float u, float v,
                                                 bool wrap = true)
    {
        // A null image samples as opaque white.
        if (img == null) return System.Numerics.Vector4.One;
        // Texel centres sit at half-integer positions. With width 4 and u = 0.5, x = 1.5, x0 = 1
        // and fx = 0.5, which averages pixels 1 and 2.
        float x = u * img.Width - 0.5f, y = v * img.Height - 0.5f;
        int x0 = (int)System.MathF.Floor(x), y0 = (int)System.MathF.Floor(y);
        float fx = x - x0, fy = y - y0;
        System.Numerics.Vector4 P(int px, int py)
        {
            // The double modulo maps negatives into range: px = -1 with width 4 gives (-1 % 4 + 4)
            // % 4 = 3. Without wrap, out-of-range taps return transparent black.
            if (wrap) { px = (px % img.Width + img.Width) % img.Width;
                        py = (py % img.Height + img.Height) % img.Height; }
            else if (px < 0 || py < 0 || px >= img.Width || py >= img.Height)
                return System.Numerics.Vector4.Zero;
            // Pixels are stored row-major, four bytes each.
            int i = (px + py * img.Width) * 4;
            return new System.Numerics.Vector4(img.Pixels[i], img.Pixels[i + 1],
                img.Pixels[i + 2], img.Pixels[i + 3]) / 255f;
        }
        // Blends horizontally on both rows, then vertically between them.
        var top = System.Numerics.Vector4.Lerp(P(x0, y0), P(x0 + 1, y0), fx);
        var bot = System.Numerics.Vector4.Lerp(P(x0, y0 + 1), P(x0 + 1, y0 + 1), fx);
        return System.Numerics.Vector4.Lerp(top, bot, fy);
    }
}
