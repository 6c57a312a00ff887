/*
 * Holds one paint brush's settings as public, mutable fields with default values and no methods,
 * so the code that reads these fields decides how each one shapes a stroke.
 */
using System.Numerics;
using WelreTo.Core.Gta.Export;
namespace WelreTo.Core.Paint;

public sealed class PaintBrush {
    public float Radius = 0.08f, Strength = 0.6f, Hardness = 0.5f, Spacing = 0.15f;
    public bool Erase;
    public bool Color = true, Roughness = true;
    public Vector3 ColorValue = new(0.8f, 0.15f, 0.1f);
    public float Drips = 0, DripLength = 0.3f;
    public BrushMode Mode;
    public float HeightValue = 0.65f, RoughValue = 0.5f;
    public bool Height, Metal, Emissive, Alpha;
    public float MetalValue, EmissiveValue = 1f, AlphaValue = 1f;
    /// <summary>
    /// Stamp and Tip are nullable images, each with a name string beside it. All four start null,
    /// so any reader must handle an unset image.
    /// </summary>
    public RgbaImage? Stamp;
    public string? StampName;
    public float StampAngle;
    public RgbaImage? Tip;
    public string? TipName;
    public bool BackfaceCull = true;
    public bool StampOnce = true;
    public float SizeJitter, AngleJitter;
    public bool MaskMode;
    public Vector3 CloneOffset;
    public bool CloneSourceSet;
    public bool SymX, SymY, SymZ;
    public float Lazy, Scatter;
    public int Radial = 1;
}
