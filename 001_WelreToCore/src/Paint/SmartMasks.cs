/*
 * Holds a fixed table of one-click mask presets. Each preset's Apply delegate writes a generator
 * and four tuning values onto the given layer through Set, which clears the invert flag before
 * calling MaskChanged.
 */
namespace WelreTo.Core.Paint;

/// <summary>One-click masks: each one configures the layer's mask the way
/// Material Painter does (Wear, Dirt, Dust, Scratches, Edge damage...). The user
/// can edit any of it afterwards.</summary>
public static class SmartMasks
{
    public sealed record Preset(string Name, string Tip, System.Action<PaintLayer> Apply);

    /// <summary>
    /// Assigns every mask field and then calls MaskChanged once. MaskInvert is reset to false so
    /// that a preset applied to a previously inverted layer starts non-inverted.
    /// </summary>
    static void Set(PaintLayer l, MaskGen g, float th, float contrast, float breakup, float scale)
    {
        l.Mask = g; l.MaskThreshold = th;
        l.MaskContrast = contrast; l.MaskBreakup = breakup; l.MaskNoiseScale = scale;
        l.MaskInvert = false; l.MaskChanged();
    }

    /// <summary>
    /// "Ground dirt" is the only entry that sets MaskInvert after Set; setting it before Set would
    /// be undone by Set's reset. For "Tile grout" and "Brick joints", the last argument (4 and 13)
    /// is the scale that their Tip text reads as tiles or rows per metre.
    /// </summary>
    public static readonly Preset[] All =
    {
        new("Edge wear", "Worn, chipped edges",
            l => Set(l, MaskGen.Edges, 0.35f, 7, 0.6f, 14)),
        new("Dirt in corners", "Dirt where light does not reach",
            l => Set(l, MaskGen.AmbientOcclusion, 0.35f, 3, 0.4f, 12)),
        new("Dust on top", "Dust on the upward faces",
            l => Set(l, MaskGen.Top, 0.75f, 5, 0.4f, 12)),
        new("Ground dirt", "Dirt rising from the ground",
            l => { Set(l, MaskGen.GradientZ, 0.2f, 5, 0.5f, 10); l.MaskInvert = true; }),
        new("Leaks", "Vertical streaks (rust, water)",
            l => Set(l, MaskGen.Streaks, 0.6f, 5, 0.15f, 6)),
        new("Cavity grime", "Grime deep in the cavities",
            l => Set(l, MaskGen.Cavity, 0.25f, 6, 0.3f, 16)),
        new("Patches", "Random patches",
            l => Set(l, MaskGen.Noise, 0.55f, 5, 0.2f, 8)),
        new("Tile grout", "Grout lines (4 tiles per metre)",
            l => Set(l, MaskGen.Tiles, 0.5f, 6, 0, 4)),
        new("Cracks", "Cracked paint or ground (cell borders)",
            l => Set(l, MaskGen.Cracks, 0.5f, 6, 0.2f, 5)),
        new("Brick joints", "Mortar between bricks (13 rows per metre)",
            l => Set(l, MaskGen.Brick, 0.5f, 6, 0, 13)),
        new("Clouds", "Soft cloudy noise (Perlin)",
            l => Set(l, MaskGen.Perlin, 0.5f, 3, 0, 4)),
        new("Spots", "Random cells, half of them shown",
            l => Set(l, MaskGen.Voronoi, 0.5f, 20, 0, 6)),
    };
}
