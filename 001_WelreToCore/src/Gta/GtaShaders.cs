/*
 * Describes shader presets and holds the fixed table of them, which lookups by name resolve
 * against. Each preset pairs an internal name with a display label, capability flags, a render
 * bucket and a note. A materials's Preset property calls Get with its Shader string, so any
 * string, including null, yields a preset. AlphaBlended is worked out from the Decal and Glass
 * flags alone and does not read RenderBucket.
 */
namespace WelreTo.Core.Gta;

/// <summary>
/// What a GTA shader preset does: its name, label, the texture capabilities it
/// uses and the render bucket it is drawn in.
/// </summary>
public sealed record GtaShaderPreset(
    string Name,
    string Label,
    bool Bump,
    bool Spec,
    bool Detail,
    bool Emissive,
    bool Cutout,
    bool Decal,
    bool Glass,
    int RenderBucket,      // 0 opaque, 1 alpha-blend, 2 decal, 3 cutout
    string Notes)
{
    /// <summary>True if this preset should be drawn in the alpha-blended pass.</summary>
    public bool AlphaBlended => Decal || Glass;
}

/// <summary>
/// The GTA V shader presets we ship, and their properties.
/// </summary>
public static class GtaShaders
{
    /// <summary>
    /// Positional fields run Name, Label, then Bump, Spec, Detail, Emissive, Cutout, Decal, Glass,
    /// then RenderBucket and Notes. The first entry must stay "default", because Get returns All[0]
    /// as its final fallback. Names must stay unique even ignoring case, or the ToDictionary call
    /// below throws while the class is initialized.
    /// </summary>
    public static readonly IReadOnlyList<GtaShaderPreset> All = new List<GtaShaderPreset>
    {
        new("default",               "Default",                false,false,false,false,false,false,false, 0, "Diffuse only. Cheapest; good for far or simple props."),
        new("spec",                  "Spec",                   false,true ,false,false,false,false,false, 0, "Diffuse + specular map."),
        new("normal",                "Normal",                 true ,false,false,false,false,false,false, 0, "Diffuse + normal map."),
        new("normal_spec",           "Normal Spec",            true ,true ,false,false,false,false,false, 0, "The usual choice for walls, floors and props."),
        new("normal_spec_detail",    "Normal Spec Detail",     true ,true ,true ,false,false,false,false, 0, "Adds a tiling detail map for close-up surfaces."),
        new("normal_cutout",         "Normal Cutout",          true ,false,false,false,true ,false,false, 3, "Alpha tested (fences, leaves, grates)."),
        new("normal_spec_cutout",    "Normal Spec Cutout",     true ,true ,false,false,true ,false,false, 3, "Alpha tested with specular."),
        new("cutout_fence",          "Cutout Fence",           false,false,false,false,true ,false,false, 3, "Chain-link and wire fences."),
        new("decal",                 "Decal",                  false,false,false,false,false,true ,false, 2, "Alpha-blended overlay (dirt, posters, graffiti)."),
        new("normal_decal",          "Normal Decal",           true ,false,false,false,false,true ,false, 2, "Decal with its own normal map."),
        new("normal_spec_decal",     "Normal Spec Decal",      true ,true ,false,false,false,true ,false, 2, "Decal with normal and specular."),
        new("decal_dirt",            "Decal Dirt",             false,false,false,false,false,true ,false, 2, "Baked shadow / AO maps on an offset copy of the surface."),
        new("decal_normal_only",     "Decal Normal Only",      true ,false,false,false,false,true ,false, 2, "Normal-map-only decal: edge wear, smooth edges (needs specular > 0)."),
        new("emissive",              "Emissive",               false,false,false,true ,false,false,false, 0, "Self-lit: signs, screens, lamps. Use white vertex colour."),
        new("emissivestrong",        "Emissive Strong",        false,false,false,true ,false,false,false, 0, "Brighter emissive for neon and bright panels."),
        new("emissive_clip",         "Emissive Clip",          false,false,false,true ,true ,false,false, 0, "Emissive with alpha test (neon letters)."),
        new("emissive_additive_alpha","Emissive Additive Alpha",false,false,false,true ,false,true ,false, 1, "Additive glow cards (sign glow halos)."),
        new("parallax",              "Parallax",               true ,false,false,false,false,false,false, 0, "Fake-depth windows (normal in RGB, height in A of the bump map)."),
        new("glass",                 "Glass",                  false,true ,false,false,false,false,true , 1, "Transparent glass."),
        new("glass_pv",              "Glass PV",               false,true ,false,false,false,false,true , 1, "Breakable window glass (cracks when shot)."),
        new("glass_emissive",        "Glass Emissive",         true ,false,false,true ,false,false,false, 0, "Lit glass panels and light covers (opaque)."),
        new("glass_emissive_alpha",  "Glass Emissive Alpha",   true ,false,false,true ,false,false,true , 1, "Transparent lit glass."),

        // Ground: 4 layers blended by vertex colour 1.
        new("terrain_cb_w_4lyr",     "Terrain 4 layers",       true ,false,false,false,false,false,false, 0, "Ground: 4 textures blended by vertex colour 1 (paint them with the vertex colour brush)."),
        new("terrain_cb_w_4lyr_spec","Terrain 4 layers Spec",  true ,true ,false,false,false,false,false, 0, "Terrain 4 layers with specular."),
    };

    /// <summary>
    /// Static field initializers run in textual order, so this must stay below All; moved above it,
    /// All would still be null when ToDictionary runs.
    /// </summary>
    private static readonly Dictionary<string, GtaShaderPreset> byName =
        All.ToDictionary(s => s.Name, StringComparer.OrdinalIgnoreCase);

    /// <summary>Preset by name. Unknown names become "default".</summary>
    public static GtaShaderPreset Get(string name)
    {
        // The null check comes first because Dictionary.TryGetValue throws on a null key. With the
        // case-insensitive comparer, "NORMAL_SPEC" finds "normal_spec", and
        // "terrain_cb_w_4lyr_spec" matches its own entry here. An unlisted variant such as
        // "terrain_cb_w_4lyr_cm" misses here and falls to the prefix check, which returns the base
        // terrain preset.
        if (name != null && byName.TryGetValue(name, out var p)) return p;
        // any unlisted terrain shader variant gets the base terrain behaviour:
        if (name != null && name.StartsWith("terrain_cb_w_4lyr", StringComparison.OrdinalIgnoreCase)) return byName["terrain_cb_w_4lyr"];
        // Null, empty and unknown names such as "foo" all end here and get the "default" preset:
        // no texture capabilities beyond diffuse, and bucket 0.
        return All[0];
    }
}
