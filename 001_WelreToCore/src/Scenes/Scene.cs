using System.Numerics;

namespace WelreTo.Core.Scenes;

/// <summary>
/// GTA-style UV animation settings carried on an object: scrolling or sprite-sheet frames.
/// </summary>
public sealed class GtaAnim
{
    public UvAnimKind Kind;
    public float ScrollU = 1f, ScrollV;      // tiles per second
    public float Duration = 2f;              // seconds per loop
    public int Cols = 4, Rows = 1;           // sprite sheet frame grid
    /// <summary>
    /// Cols * Rows cells; with the defaults, 4 cells held 4 frames each.
    /// </summary>
    public int HoldFrames = 4;               // frames held per cell
    public int MaterialId = -1;              // material slot to preview; -1 = whole object
    public GtaAnim Clone() => (GtaAnim)MemberwiseClone();
}

/// <summary>
/// GTA V light attributes attached to a light helper gizmo.
/// </summary>
public sealed class GtaLight
{
    public GtaLightKind Kind;
    public Vector3 Colour = new(1f, 0.86f, 0.7f);
    public float Intensity = 8f;              // brightness multiplier
    public float Range = 6f;                  // falloff distance, metres
    public float FalloffExponent = 8f;        // falloff exponent
    public float ConeInner = 20f, ConeOuter = 50f;     // spot cone angles, degrees
    public float CapsuleLength = 1f;
    /// <summary>Sets the "Cast shadows" and "Cast static shadows" flag bits (64 | 128).</summary>
    public bool CastShadows = true;
    /// <summary>Further light flag bits, merged into <see cref="Flags"/> outside the bits
    /// this class sets from its own fields.</summary>
    public uint ExtraFlags;
    public bool InteriorOnly, ExteriorOnly;
    public float VolumeIntensity = 0.3f, VolumeSize = 1f;
    public bool DrawVolume;                   // flag 4096
    /// <summary>
    /// One bit per hour: the low 24 bits set means lit at every hour.
    /// </summary>
    public uint TimeFlags = 0xffffff;         // time flags, all 24 hours
    public float Temperature = 4000f;         // colour temperature, Kelvin
    public bool UseTemperature;               // ON = colour from Kelvin; OFF = plain RGB
    public float Radius = 0.1f;               // volumetric source radius (m)
    public float DiffuseFactor = 1f;          // surface diffuse shading scale
    public float SpecularFactor = 1f;         // specular highlight scale
    public float ShadowNearClip = 0.01f;
    public float CoronaZBias = 0.1f;
    public float CoronaSize, CoronaIntensity;
    public byte Flashiness;
    public byte GroupId;                      // light group id
    public byte LightHash;
    public byte ShadowBlur;                   // softness of the projected shadow edge, 0-255
    public byte LightFadeDistance, ShadowFadeDistance,
                SpecularFadeDistance, VolumetricFadeDistance;
    public Vector3 VolumeOuterColour = Vector3.One;
    public float VolumeOuterExponent = 1f;    // falloff exponent of the outer volume
    public float VolumeOuterIntensity;        // > 0 sets the "Use volume outer colour" flag
    public Vector3 CullingPlaneNormal = new(0f, 0f, -1f);
    public float CullingPlaneOffset = 1f;
    public string ProjectedTexture = "";      // projected texture name
    public bool NoSpecular;                   // FLAG_NO_SPECULAR, bit 13
    public static readonly (uint Flag, string Name)[] FlagNames =   // names of the light flag bits
    {
        (1u, "Interior only"), (2u, "Exterior only"), (4u, "Don't use in cutscene"),
        (8u, "Vehicle"), (16u, "FX"), (32u, "Texture projection"),
        (64u, "Cast shadows"), (128u, "Cast static shadows"), (256u, "Cast dynamic shadows"),
        (512u, "Calc from sun"), (1024u, "Enable buzzing"), (2048u, "Force buzzing"),
        (4096u, "Draw volume"), (8192u, "No specular"), (16384u, "Both interior and exterior"),
        (32768u, "Corona only"), (65536u, "Not in reflection"), (131072u, "Only in reflection"),
        (262144u, "Use cull plane"), (524288u, "Use volume outer colour"),
        (1048576u, "Cast higher res shadows"), (2097152u, "Cast only low res shadows"),
        (4194304u, "Far LOD light"), (8388608u, "Don't light alpha"),
        (16777216u, "Cast shadows if possible"), (33554432u, "Cutscene"),
        (67108864u, "Moving light source"), (134217728u, "Use vehicle twin"),
        (268435456u, "Force medium LOD light"), (536870912u, "Corona only LOD light"),
        (1073741824u, "Delay render"), (2147483648u, "Already tested for occlusion"),
    };
    /// <summary>Flag bits driven by this light's own fields; <see cref="ExtraFlags"/> cannot
    /// set them.</summary>
    public const uint MainFlagBits = 12483u;   // Interior only | Exterior only | Cast shadows | Cast static shadows | Draw volume | No specular
    public uint Flags => (InteriorOnly ? 1u : 0) | (ExteriorOnly ? 2u : 0)
        | (CastShadows ? 192u : 0) | (DrawVolume ? 4096u : 0)
        | (NoSpecular ? 8192u : 0) | (ExtraFlags & ~MainFlagBits) | (VolumeOuterIntensity > 0 ? 524288u : 0);
    /// <summary>
    /// !(ConeOuter &gt; 0) also catches NaN. Example: inner 20, outer 50 gives 1 - 0.4 = 0.6.
    /// </summary>
    public float SpotBlend
    {
        get => !(ConeOuter > 0) ? 0 : Math.Clamp(1 - ConeInner / ConeOuter, 0f, 1f);
        // The inner cone follows: blend 0.6 on an outer cone of 50 gives an inner cone of 20.
        set => ConeInner = ConeOuter * (1 - Math.Clamp(value, 0f, 1f));
    }

    /// <summary>
    /// Approximate blackbody RGB for a colour temperature in Kelvin (1000-40000),
    /// returned normalised so the dominant channel is 1.0 - the stored colour
    /// is then pure hue and Intensity remains the overall brightness.
    /// A curve fit of the Planckian locus.
    /// </summary>
    public static Vector3 Kelvin(float k)
    {
        // Works in hundreds of Kelvin: 6600 K gives t = 66, where the red and green formulas
        // switch over.
        float t = Math.Clamp(k, 1000f, 40000f) / 100f;
        float r = t <= 66 ? 255 : 329.698727446f * MathF.Pow(t - 60, -0.1332047592f);
        float g = t <= 66 ? 99.4708025861f * MathF.Log(t) - 161.1195681661f
                          : 288.1221695283f * MathF.Pow(t - 60, -0.0755148492f);
        float b = t >= 66 ? 255
            : t <= 19 ? 0 : 138.5177312231f * MathF.Log(t - 10) - 305.0447927307f;
        var c = new Vector3(Math.Clamp(r, 0, 255), Math.Clamp(g, 0, 255), Math.Clamp(b, 0, 255)) / 255f;
        float m = MathF.Max(c.X, MathF.Max(c.Y, c.Z));
        // A result of all zeros cannot be scaled, so white is returned instead.
        return m > 0 ? c / m : Vector3.One;
    }

    /// <summary>The colour actually used for rendering/export: pure Kelvin when
    /// colour temperature is on, else the RGB colour.</summary>
    public Vector3 EffectiveColour => UseTemperature ? Kelvin(Temperature) : Colour;
    /// <summary>
    /// Shallow copy: the Vector3 fields are value types and strings do not change, so nothing is
    /// shared that can be altered.
    /// </summary>
    public GtaLight Clone() => (GtaLight)MemberwiseClone();
}

/// <summary>
/// GTA V extras on an object: light, LOD, collision and animation attributes used when
/// exporting map data.
/// </summary>
public sealed partial class GtaInfo
{
    public GtaLight? Light;
    public string MapArchetype;
    public string GameArchetype;
    public int LodLevel;                                // 0 = LOD_HIGH, 1 = MED, 2 = LOW
    public GtaRole Role;
    /// <summary>Level distances - one per level.</summary>
    public float[] LodDistances = new float[4];
    public float LodDist;
    public bool AutoLod = true;
    public float[] LodRatios = { 0.5f, 0.25f, 0.1f };   // Med/Low/VLow render ratios
    public uint ArchetypeFlags;
    public uint EntityFlags, RoomFlags, CollisionFlags, PortalFlags;
    public string EntitySet = "";
    public bool NoAutoCollision;
    public string ModelName = "";
    public float FragMass = 10f;
    public int CollisionMaterial = 1;
    public GtaPropCollision PropCollision = GtaPropCollision.Box;
    public string RoomTimecycle = "";
    public int RoomIdOverride = -1;                // -1 = none
    public bool CollisionFlagsAuto = true;
    public bool BoundsOnly;
    public bool Fragment;                          // export as a fragment
    public GtaAnim Anim = new();
    public GtaInfo Clone()
    {
        var c = (GtaInfo)MemberwiseClone();
        // A shallow copy would share Anim, Light and both arrays with the source, so each is
        // copied. A null member is replaced by its default.
        c.Anim = (Anim ?? new GtaAnim()).Clone();
        c.Light = Light?.Clone();
        c.LodRatios = (float[])(LodRatios ?? new float[] { 0.5f, 0.25f, 0.1f }).Clone();
        c.LodDistances = (float[])(LodDistances ?? new float[4]).Clone();
        return c;
    }
}
