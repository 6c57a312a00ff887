/*
 * A fixed catalogue of graph node definitions, each pairing a type name and group with its input
 * and output socket names, starting values for two colours, three numbers and an integer mode, and
 * a tooltip. Get looks a definition up by type name. MathOps and PatternNames are separate name
 * lists. Read as indexes into them, the Math node's starting mode 2 names "Multiply" and the
 * Pattern node's mode 4 names "Checker".
 */
using System.Numerics;

namespace WelreTo.Core.Paint;

/// <summary>The nodes a layer's graph can use: name, group (colour/menu), its sockets and the values
/// its panel edits.</summary>
public static class NodeTypes
{
    /// <summary>
    /// C1 and C2 are starting colours and A, B, S and Mode are starting numbers for a new node of
    /// this type; nodes that don't use a field leave it at default or zero.
    /// </summary>
    public sealed record Def(string Type, string Group, string[] Inputs, string[] Outputs,
        Vector3 C1, Vector3 C2, float A, float B, float S, int Mode, string Tip);

    /// <summary>
    /// Entry order matters: Get falls back to All[1], so Color must stay second, and inserting an
    /// entry ahead of it changes which definition unknown types receive.
    /// </summary>
    public static readonly Def[] All =
    {
        new("Output", "Output", new[] { "Colour", "Roughness", "Relief", "Metal" }, Array.Empty<string>(),
            default, default, 0.6f, 0, 1, 0, "What the layer shows. Unplugged roughness / metal use the values below."),
        new("Color", "Input", Array.Empty<string>(), new[] { "Colour" },
            new Vector3(0.6f, 0.3f, 0.2f), default, 0, 0, 1, 0, "A colour."),
        new("Value", "Input", Array.Empty<string>(), new[] { "Value" },
            default, default, 0.5f, 0, 1, 0, "A number from 0 to 1."),
        new("Mesh", "Input", Array.Empty<string>(), new[] { "Dirt (AO)", "Edges", "Cavities", "Facing up", "Height" },
            default, default, 0, 0, 1, 0, "What the model's shape gives: dirt in corners, worn edges, cavities, top faces, height."),
        new("Noise", "Texture", Array.Empty<string>(), new[] { "Fac" },
            new Vector3(0, 0, 0), default, 4f, 0.5f, 4f, 0, "Perlin noise (scale, detail, roughness, distortion in the colour's red)."),
        new("Voronoi", "Texture", Array.Empty<string>(), new[] { "Cells", "Cracks", "Distance" },
            default, default, 0.08f, 0, 5f, 0, "Cells: a random value per cell; cracks: the borders (width A)."),
        new("Bricks", "Texture", Array.Empty<string>(), new[] { "Mortar", "Tint" },
            default, default, 0.02f, 0, 12f, 0, "Bricks (rows per metre), mortar width A."),
        new("Pattern", "Texture", Array.Empty<string>(), new[] { "Fac" },
            default, default, 0, 0, 4f, 4, "Checker, waves, wood rings, magic..."),
        new("Warp", "Texture", Array.Empty<string>(), new[] { "Noise", "Cells" },
            default, default, 0.05f, 4f, 2f, 0, "Noise / cells read through a wobbly position (amount A metres, size B)."),
        new("Color ramp", "Colour", new[] { "Fac" }, new[] { "Colour" },
            new Vector3(0.1f, 0.07f, 0.05f), new Vector3(0.85f, 0.75f, 0.6f), 0, 1, 1, 0,
            "Dark values become the first colour, bright ones the second (between A and B)."),
        new("Mix", "Colour", new[] { "A", "B", "Fac" }, new[] { "Result" },
            new Vector3(0.5f, 0.5f, 0.5f), new Vector3(0.2f, 0.2f, 0.2f), 0.5f, 0, 1, 0,
            "Blends B over A by Fac, with a blend mode."),
        new("Math", "Converter", new[] { "A", "B" }, new[] { "Result" },
            default, default, 0.5f, 0.5f, 1, 2, "Add, subtract, multiply, max, min, power, invert, contrast."),
        new("Levels", "Converter", new[] { "In" }, new[] { "Out" },
            default, default, 0, 1, 1, 0, "Black point A, white point B, gamma."),
    };

    public static readonly string[] MathOps =
        { "Add", "Subtract", "Multiply", "Max", "Min", "Power", "Invert", "Contrast" };

    /// <summary>
    /// Entry 0 is a placeholder dash, so a mode of 0 shows "-" rather than a real pattern.
    /// </summary>
    public static readonly string[] PatternNames =
        { "-", "Cells", "Cracks", "Bricks", "Checker", "Waves", "Wood rings", "Magic", "Noise" };

    /// <summary>
    /// Does a linear, case-sensitive exact match on Type. An unknown or null type returns the Color
    /// definition instead of null, so callers always get a usable Def.
    /// </summary>
    public static Def Get(string type) => All.FirstOrDefault(d => d.Type == type) ?? All[1];
}
