/*
 * Turns a smart-material name into a fresh list of PaintLayers. Built-in names are matched in a
 * switch that builds layers with the Fill helper, direct initializers and the small modifiers Inv,
 * Tiles and Streak. Any other name is handed to SmartLibrary.Load, and a missing or unreadable
 * file gives an empty list. Every result then passes one shared pass that drops null entries,
 * hands out consecutive seeds and prefixes each layer name with the material name. That prefix is
 * the one SmartLibrary.Save strips when a selection is saved back.
 */
using System.Linq;
using System.Numerics;

namespace WelreTo.Core.Paint;

/// <summary>
/// Pre-built smart materials (Substance Painter style): groups of layers that imitate
/// ONE real material with the masks already wired. Picking one creates the whole
/// set of layers; the user only tweaks colours.
/// </summary>
public static class SmartMaterials
{
    /// <summary>Names of the general smart materials.</summary>
    public static readonly string[] Names =
    {
        "Painted metal, worn", "Rust", "Dirty concrete", "Varnished wood", "Plastic",
        "GTA wall paint", "Gold / brass", "Dust layer", "Grime layer", "Chrome",
    };

    /// <summary>Smart materials made for GTA scenes.</summary>
    public static readonly string[] GtaNames =
    {
        "Asphalt", "Dirty tiles", "Yellow industrial paint", "Wet concrete",
        "Pallet wood", "Street furniture plastic", "Galvanised metal", "Interior plaster",
        "Red brick wall", "Cracked mud", "Wood grain", "Stone paving",
    };

    /// <summary>Every smart material name.</summary>
    public static System.Collections.Generic.IEnumerable<string> All => Names.Concat(GtaNames);

    /// <summary>
    /// Builds a Fill-kind layer with the metal and roughness channels switched on. Unless
    /// overridden, it has metal 0, no mask, threshold 0.5, contrast 4, no breakup, and height off
    /// at 0.5. MaskNoiseScale is never set here, so it keeps PaintLayer's default unless Tiles or
    /// Streak changes it afterwards. Layers written as direct initializers in Make get only the
    /// flags they set themselves.
    /// </summary>
    static PaintLayer Fill(string name, System.Numerics.Vector3 c, float rough, float metal = 0,
                           MaskGen mask = MaskGen.None, float th = 0.5f, float contrast = 4,
                           float breakup = 0, bool height = false, float h = 0.5f)
    {
        return new PaintLayer
        {
            Name = name, Kind = LayerKind.Fill, Color = c, Rough = rough, Metal = metal,
            UseMetal = true, UseRough = true, Mask = mask, MaskThreshold = th, MaskContrast = contrast,
            MaskBreakup = breakup, UseHeight = height, Height = h,
        };
    }

    /// <summary>Builds the material by NAME (built-in or saved in the library), giving
    /// each layer its own seed starting at <paramref name="seed"/>.</summary>
    public static System.Collections.Generic.List<PaintLayer> Make(string name, int seed)
    {
        // Left unassigned here, because every case and the default assign it before the switch
        // ends.
        System.Collections.Generic.List<PaintLayer> list;
        // Matching is exact and case-sensitive, so a case label must equal its Names or GtaNames
        // entry character for character. For example, "rust" misses the "Rust" case and goes to
        // the library, which looks for a file named rust.json.
        switch (name)
        {
            // In each built-in list, the first entry is the unmasked base, and the later entries
            // carry a mask generator with threshold, contrast and breakup.
            case "Painted metal, worn":
                list = new()
                {
                    Fill("Paint", new System.Numerics.Vector3(0.28f, 0.36f, 0.42f), 0.5f),
                    Fill("Bare metal edges", new System.Numerics.Vector3(0.62f, 0.62f, 0.64f), 0.3f, 1, MaskGen.Edges, 0.35f, 6f, 0.5f),
                    Fill("Dirt", new System.Numerics.Vector3(0.16f, 0.13f, 0.1f), 0.9f, 0, MaskGen.AmbientOcclusion, 0.35f, 3f, 0.4f),
                };
                break;
            // The base uses colour and height noise at scale 14. "Metal showing" sets metal to 1
            // behind an Edges mask, so the metallic value is confined to the masked areas.
            case "Rust":
                list = new()
                {
                    new PaintLayer { Name = "Rust", Kind = LayerKind.Fill, Color = new(0.42f, 0.2f, 0.08f),
                        Rough = 0.85f, ColorNoise = 0.35f, HeightNoise = 0.15f, UseHeight = true, NoiseScale = 14 },
                    Fill("Dark rust", new(0.2f, 0.09f, 0.04f), 0.95f, 0, MaskGen.Noise, 0.55f, 5, 0.2f),
                    Fill("Metal showing", new(0.5f, 0.48f, 0.46f), 0.4f, 1, MaskGen.Edges, 0.5f, 6, 0.6f),
                };
                break;
            // The "Ground stains" layer is wrapped in Inv, just as the "Ground dirt" mask preset
            // inverts its GradientZ mask.
            case "Dirty concrete":
                list = new()
                {
                    new PaintLayer { Name = "Concrete", Kind = LayerKind.Fill, Color = new(0.55f, 0.54f, 0.5f),
                        Rough = 0.92f, ColorNoise = 0.15f, HeightNoise = 0.1f, UseHeight = true, NoiseScale = 20 },
                    Fill("Cavity dirt", new(0.22f, 0.2f, 0.17f), 0.95f, 0, MaskGen.AmbientOcclusion, 0.3f, 3f, 0.3f),
                    Inv(Fill("Ground stains", new(0.3f, 0.27f, 0.22f), 0.95f, 0, MaskGen.GradientZ, 0.25f, 4f, 0.4f)),
                };
                break;
            case "Varnished wood":
                list = new()
                {
                    new PaintLayer { Name = "Wood", Kind = LayerKind.Fill, Color = new(0.45f, 0.27f, 0.13f),
                        Rough = 0.35f, ColorNoise = 0.25f, NoiseScale = 6 },
                    Fill("Worn varnish", new(0.55f, 0.38f, 0.22f), 0.8f, 0, MaskGen.Edges, 0.4f, 5f, 0.5f),
                    Fill("Grime", new(0.15f, 0.1f, 0.06f), 0.85f, 0, MaskGen.AmbientOcclusion, 0.4f, 3f, 0.3f),
                };
                break;
            case "Plastic":
                list = new()
                {
                    Fill("Plastic", new(0.82f, 0.82f, 0.8f), 0.4f),
                    Fill("Dirt", new(0.3f, 0.28f, 0.25f), 0.8f, 0, MaskGen.AmbientOcclusion, 0.4f, 3f, 0.3f),
                };
                break;
            case "GTA wall paint":
                list = new()
                {
                    new PaintLayer { Name = "Wall paint", Kind = LayerKind.Fill, Color = new(0.78f, 0.74f, 0.66f),
                        Rough = 0.85f, ColorNoise = 0.06f, HeightNoise = 0.05f, UseHeight = true, NoiseScale = 30 },
                    Fill("Dust on top", new(0.62f, 0.58f, 0.5f), 0.95f, 0, MaskGen.Top, 0.8f, 6f, 0.3f),
                    Inv(Fill("Dirt at the bottom", new(0.35f, 0.31f, 0.26f), 0.95f, 0, MaskGen.GradientZ, 0.15f, 5f, 0.4f)),
                };
                break;
            // The base is fully metallic at 1. "Tarnish" uses metal 0.5, so masked areas sit
            // between the brass and a non-metal.
            case "Gold / brass":
                list = new()
                {
                    Fill("Brass", new(0.78f, 0.6f, 0.25f), 0.25f, 1f),
                    Fill("Tarnish", new(0.25f, 0.22f, 0.12f), 0.7f, 0.5f, MaskGen.AmbientOcclusion, 0.35f, 3f, 0.4f),
                };
                break;
            // These single-layer entries consist of one masked Fill with no base, unlike the other
            // materials.
            case "Dust layer":
                list = new() { Fill("Dust", new(0.6f, 0.56f, 0.48f), 0.95f, 0, MaskGen.Top, 0.7f, 5f, 0.5f) };
                break;
            case "Grime layer":
                list = new() { Fill("Grime", new(0.12f, 0.1f, 0.08f), 0.9f, 0, MaskGen.AmbientOcclusion, 0.3f, 4f, 0.5f) };
                break;
            case "Chrome":
                list = new() { Fill("Chrome", new(0.9f, 0.9f, 0.92f), 0.05f, 1f) };
                break;

            // ------- materials for GTA scenes -------
            case "Asphalt":
                list = new()
                {
                    new PaintLayer { Name = "Asphalt", Kind = LayerKind.Fill, Color = new(0.16f, 0.16f, 0.17f),
                        Rough = 0.93f, ColorNoise = 0.25f, HeightNoise = 0.25f, UseHeight = true, NoiseScale = 60 },
                    Fill("Worn patches", new(0.27f, 0.26f, 0.25f), 0.9f, 0, MaskGen.Noise, 0.58f, 4f, 0.3f),
                    Fill("Oil stains", new(0.06f, 0.06f, 0.06f), 0.45f, 0, MaskGen.Noise, 0.68f, 6f, 0.2f),
                };
                break;
            // Tiles runs after Fill and sets the grout mask scale to 4, matching the four tiles
            // per metre of the "Tile grout" preset. This layer also turns height on at 0.3.
            case "Dirty tiles":
                list = new()
                {
                    new PaintLayer { Name = "Tiles", Kind = LayerKind.Fill, Color = new(0.82f, 0.82f, 0.78f),
                        Rough = 0.25f, ColorNoise = 0.04f, NoiseScale = 4 },
                    Tiles(Fill("Grout", new(0.32f, 0.3f, 0.27f), 0.9f, 0, MaskGen.Tiles, 0.5f, 6f, 0, true, 0.3f), 4),
                    Fill("Grime in corners", new(0.25f, 0.22f, 0.17f), 0.8f, 0, MaskGen.AmbientOcclusion, 0.35f, 3f, 0.4f),
                };
                break;
            // Streak sets the rust-leak mask scale to 6, the same scale the "Leaks" mask preset
            // gives its Streaks generator.
            case "Yellow industrial paint":
                list = new()
                {
                    Fill("Safety yellow", new(0.85f, 0.65f, 0.08f), 0.55f),
                    Fill("Chipped edges", new(0.35f, 0.34f, 0.33f), 0.45f, 1, MaskGen.Edges, 0.3f, 7f, 0.6f),
                    Streak(Fill("Rust leaks", new(0.36f, 0.18f, 0.07f), 0.9f, 0, MaskGen.Streaks, 0.62f, 5f, 0.2f)),
                };
                break;
            case "Wet concrete":
                list = new()
                {
                    new PaintLayer { Name = "Concrete", Kind = LayerKind.Fill, Color = new(0.42f, 0.41f, 0.39f),
                        Rough = 0.88f, ColorNoise = 0.15f, HeightNoise = 0.1f, UseHeight = true, NoiseScale = 20 },
                    Fill("Wet areas", new(0.28f, 0.28f, 0.27f), 0.15f, 0, MaskGen.Noise, 0.5f, 3f, 0.3f),
                    Streak(Fill("Water streaks", new(0.3f, 0.3f, 0.29f), 0.3f, 0, MaskGen.Streaks, 0.55f, 4f, 0.1f)),
                };
                break;
            case "Pallet wood":
                list = new()
                {
                    new PaintLayer { Name = "Raw wood", Kind = LayerKind.Fill, Color = new(0.62f, 0.48f, 0.32f),
                        Rough = 0.85f, ColorNoise = 0.3f, HeightNoise = 0.15f, UseHeight = true, NoiseScale = 9 },
                    Fill("Grey weathering", new(0.45f, 0.42f, 0.38f), 0.9f, 0, MaskGen.Top, 0.6f, 4f, 0.5f),
                    Fill("Dirty corners", new(0.2f, 0.15f, 0.1f), 0.9f, 0, MaskGen.AmbientOcclusion, 0.35f, 3f, 0.3f),
                };
                break;
            case "Street furniture plastic":
                list = new()
                {
                    Fill("Green plastic", new(0.12f, 0.32f, 0.16f), 0.5f),
                    Fill("Sun faded top", new(0.3f, 0.45f, 0.3f), 0.7f, 0, MaskGen.Top, 0.7f, 4f, 0.4f),
                    Inv(Fill("Dirty base", new(0.18f, 0.16f, 0.12f), 0.9f, 0, MaskGen.GradientZ, 0.2f, 5f, 0.4f)),
                };
                break;
            // "Zinc" is the only direct initializer that sets Metal and UseMetal itself, since it
            // does not go through Fill.
            case "Galvanised metal":
                list = new()
                {
                    new PaintLayer { Name = "Zinc", Kind = LayerKind.Fill, Color = new(0.66f, 0.68f, 0.7f),
                        Rough = 0.45f, Metal = 1, UseMetal = true, ColorNoise = 0.18f, NoiseScale = 25 },
                    Fill("White oxide", new(0.8f, 0.8f, 0.78f), 0.85f, 0, MaskGen.Noise, 0.62f, 4f, 0.3f),
                    Fill("Dark cavities", new(0.22f, 0.22f, 0.22f), 0.8f, 0.3f, MaskGen.AmbientOcclusion, 0.35f, 3f, 0.3f),
                };
                break;
            case "Interior plaster":
                list = new()
                {
                    new PaintLayer { Name = "Plaster", Kind = LayerKind.Fill, Color = new(0.86f, 0.84f, 0.79f),
                        Rough = 0.9f, ColorNoise = 0.04f, HeightNoise = 0.06f, UseHeight = true, NoiseScale = 40 },
                    Inv(Fill("Scuffs at the bottom", new(0.55f, 0.52f, 0.47f), 0.9f, 0, MaskGen.GradientZ, 0.1f, 6f, 0.5f)),
                    Fill("Corner shadow dirt", new(0.6f, 0.57f, 0.52f), 0.9f, 0, MaskGen.AmbientOcclusion, 0.4f, 3f, 0.3f),
                };
                break;

            // Fill patterns (for bricks, a pattern scale of 13 means 13 rows per metre).
            case "Red brick wall":
                // The bricks come from the base layer's own Pattern fields rather than a mask.
                // PatternScale 13 gives 13 rows per metre, and the mortar uses PatternColor and
                // PatternRough.
                list = new()
                {
                    new PaintLayer { Name = "Bricks", Kind = LayerKind.Fill, Color = new(0.48f, 0.18f, 0.11f),
                        Rough = 0.9f, UseHeight = true, Height = 0.6f, ColorNoise = 0.15f, NoiseScale = 20,
                        Pattern = FillPattern.Brick, PatternColor = new(0.62f, 0.6f, 0.55f), PatternScale = 13,
                        PatternRelief = 0.5f, PatternRough = 0.95f },
                    Fill("Soot in the joints", new(0.15f, 0.13f, 0.11f), 0.95f, 0, MaskGen.AmbientOcclusion, 0.35f, 3f, 0.4f),
                    Inv(Fill("Damp at the bottom", new(0.25f, 0.22f, 0.18f), 0.8f, 0, MaskGen.GradientZ, 0.15f, 5f, 0.5f)),
                };
                break;
            // The cracks pattern on the base is also warped (Warp 0.04 at WarpScale 6). The crust
            // layer uses a Perlin mask with no breakup.
            case "Cracked mud":
                list = new()
                {
                    new PaintLayer { Name = "Dry mud", Kind = LayerKind.Fill, Color = new(0.5f, 0.4f, 0.28f),
                        Rough = 0.95f, UseHeight = true, Height = 0.6f, ColorNoise = 0.2f, NoiseScale = 12,
                        Pattern = FillPattern.Cracks, PatternColor = new(0.18f, 0.13f, 0.09f), PatternScale = 6,
                        PatternRelief = 0.7f, Warp = 0.04f, WarpScale = 6 },
                    Fill("Lighter crust", new(0.62f, 0.52f, 0.38f), 0.95f, 0, MaskGen.Perlin, 0.55f, 4f, 0),
                };
                break;
            case "Wood grain":
                list = new()
                {
                    new PaintLayer { Name = "Wood", Kind = LayerKind.Fill, Color = new(0.55f, 0.35f, 0.18f),
                        Rough = 0.5f, UseHeight = true, Height = 0.5f, Pattern = FillPattern.Rings,
                        PatternColor = new(0.32f, 0.18f, 0.08f), PatternScale = 4, PatternRelief = 0.1f,
                        Warp = 0.03f, WarpScale = 3 },
                    Fill("Worn edges", new(0.68f, 0.5f, 0.32f), 0.7f, 0, MaskGen.Edges, 0.4f, 5f, 0.5f),
                };
                break;
            case "Stone paving":
                list = new()
                {
                    new PaintLayer { Name = "Stones", Kind = LayerKind.Fill, Color = new(0.5f, 0.49f, 0.46f),
                        Rough = 0.85f, UseHeight = true, Height = 0.6f, ColorNoise = 0.15f, NoiseScale = 15,
                        Pattern = FillPattern.Cracks, PatternColor = new(0.2f, 0.19f, 0.17f), PatternScale = 3,
                        PatternRelief = 0.8f, PatternRough = 1f },
                    Fill("Moss between", new(0.18f, 0.25f, 0.1f), 0.95f, 0, MaskGen.Cavity, 0.3f, 4f, 0.5f),
                };
                break;
            // This is reached by every name that is not built in, including names from
            // SmartLibrary.Names. Load returns null when the file is absent or fails to parse, and
            // ?? turns that into an empty list so callers never receive null.
            default:
                list = SmartLibrary.Load(name) ?? new();
                break;
        }
        // Built-in cases never add null, so this only affects whatever the library path returns.
        // It keeps the loop below from dereferencing a null layer.
        list.RemoveAll(x => x == null);

        // Unique seeds + a readable prefix.
        foreach (var l in list)
        {
            // Post-increment gives consecutive seeds per layer. With seed 100 and three layers,
            // the layers get 100, 101 and 102. The caller's variable is unchanged because the int
            // is passed by value.
            l.Seed = seed++;
            // For material "Rust", the layer "Dark rust" becomes "Rust: Dark rust". A name already
            // starting with "Rust:" is kept, so the prefix is not doubled.
            l.Name = l.Name.StartsWith(name + ":") ? l.Name : name + ": " + l.Name;
        }
        // Built-in cases create new layer objects on each call, so editing the result does not
        // touch later calls.
        return list;
    }

    // Fluent bits for the lists above.
    static PaintLayer Inv(PaintLayer l) { l.MaskInvert = true; return l; }
    /// <summary>
    /// Overwrites whatever mask scale the layer had with the per-metre count, for example 4 for the
    /// "Dirty tiles" grout.
    /// </summary>
    static PaintLayer Tiles(PaintLayer l, float perMetre) { l.MaskNoiseScale = perMetre; return l; }
    /// <summary>
    /// Always sets the scale to 6, whatever value the layer had before.
    /// </summary>
    static PaintLayer Streak(PaintLayer l) { l.MaskNoiseScale = 6; return l; }
}
