using System.Numerics;
using System.Text.Json.Serialization;

namespace WelreTo.Core.Paint;

/// <summary>
/// One paint filter on a layer. <see cref="OnMask"/> picks whether it runs on the mask or on
/// the colour.
/// </summary>
public sealed class PaintFilter {
    /// <summary>
    /// Kind selects which of the parameter fields below are used. The others are ignored but still
    /// copied and saved.
    /// </summary>
    public FilterKind Kind;
    public bool Enabled = true;
    /// <summary>
    /// Filters default to the mask, not the colour.
    /// </summary>
    public bool OnMask = true;
    // Blur/sharpen radius in pixels.
    public float Radius = 2f, Amount = 1f;
    // Levels.
    public float Black, White = 1f, Gamma = 1f;
    // HSB.
    public float Hue, Saturation = 1f, Brightness;
    // Brightness/contrast.
    public float Contrast;
    // Posterize.
    public int Steps = 4;
    // Colour ramp endpoints.
    public Vector3 RampA = new(0.1f, 0.06f, 0.03f), RampB = new(0.9f, 0.8f, 0.6f);
    // Directional blur direction.
    public float Angle;
    /// <summary>
    /// A shallow copy is a full copy here, because every field is a value type.
    /// </summary>
    public PaintFilter Copy() => (PaintFilter)MemberwiseClone();
    /// <summary>
    /// Label is derived from the other fields, so it is left out of JSON and never round-trips.
    /// </summary>
    [JsonIgnore]
    public string Label => (Kind switch {
        FilterKind.Blur => $"Blur {Radius:0} px",
        FilterKind.Sharpen => $"Sharpen {Amount:0.0}",
        FilterKind.Levels => "Levels",
        FilterKind.HueSaturation => "Hue / saturation",
        FilterKind.BrightnessContrast => "Brightness / contrast",
        FilterKind.Gamma => $"Gamma {Gamma:0.00}",
        FilterKind.Posterize => $"Posterize {Steps}",
        FilterKind.ColorRamp => "Colour ramp",
        FilterKind.DirectionalBlur => $"Directional blur {Radius:0} px",
        FilterKind.Highpass => $"Highpass {Radius:0} px",
        FilterKind.Threshold => $"Threshold {Black:0.00}",
        FilterKind.Clamp => "Clamp",
        FilterKind.Outline => $"Outline {Radius:0} px",
        _ => "Invert",
    }) + (OnMask ? " (mask)" : " (colour)");
}
