namespace WelreTo.Core.Paint;

/// <summary>What a paint layer holds: painted strokes (a layer added to paint on), a procedural
/// fill, a folder of layers, and the other stack entries the editor adds.</summary>
public enum LayerKind { Paint, Add = Paint, Fill, Folder, Base, Adjust, Decals }

/// <summary>How a layer's colour mixes with the stack below it (see <see cref="TextureSet.BlendPublic"/>).</summary>
public enum PaintBlend { Normal, Multiply, SoftLight, HardLight, Difference, Hue, Color }

/// <summary>The procedural pattern of a fill layer (see <see cref="ProcTex.Pattern"/>). 0 is no pattern.</summary>
public enum FillPattern
{
    None, Voronoi, Cracks, Brick, Checker, Wave, Rings, Magic, Perlin,
    Bricks = Brick, RingsXY = Rings, FnMagic = Magic,
}

/// <summary>How far a fill click or a mask part reaches.</summary>
public enum FillScope { Element, Face, Uv, Connected, Whole }

/// <summary>The generator behind a layer's mask.</summary>
public enum MaskGen
{
    None, All, Painted, Edges, AmbientOcclusion, Cavity, Top, GradientZ, Streaks, Noise, Perlin,
    Voronoi, Cells, Clouds, Tiles, Brick, Planks, Cracks, MaskParts, MaskStains, Stitches,
}

/// <summary>What a <see cref="PaintFilter"/> does.</summary>
public enum FilterKind
{
    Invert, Blur, Sharpen, Levels, HueSaturation, BrightnessContrast, Gamma, Posterize, ColorRamp,
    DirectionalBlur, Highpass, Threshold, Clamp, Outline, Channel, MaskClamp,
    HueSat = HueSaturation, DirBlur = DirectionalBlur, HighPass = Highpass,
}

/// <summary>What a paint stroke does with the colour under it.</summary>
public enum BrushMode { Paint, Mix, Clone, Smudge }
