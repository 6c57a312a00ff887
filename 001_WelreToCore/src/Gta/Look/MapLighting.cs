using System.Numerics;

namespace WelreTo.Core.Gta.Look;

/// <summary>
/// The light a map is rendered with: sun, sky and ground ambient, sky colours and fog.
/// Vectors point towards the light.
/// </summary>
public readonly record struct MapLighting
{
    public static MapLighting Neutral { get; } = new()
    {
        SunDirection = Vector3.Normalize(new Vector3(0.35f, 0.25f, 0.9f)),
        SunColor = new Vector3(0.6f),
        SkyAmbient = new Vector3(0.55f),
        GroundAmbient = new Vector3(0.25f),
        Zenith = new Vector3(0.25f, 0.45f, 0.78f),
        Horizon = new Vector3(0.7f, 0.8f, 0.9f),
        SunDisc = 1f,
    };

    /// <summary>
    /// The palettes must be declared above DayKey. Static fields initialise in textual order, and
    /// DayKey calls ForHour, which reads these palettes.
    /// </summary>
    private static readonly MapLighting Day = Neutral with
    {
        SunColor = new Vector3(0.62f, 0.6f, 0.56f),
        SkyAmbient = new Vector3(0.52f, 0.55f, 0.6f),
        GroundAmbient = new Vector3(0.26f, 0.25f, 0.23f),
        Zenith = new Vector3(0.22f, 0.42f, 0.76f),
        Horizon = new Vector3(0.68f, 0.78f, 0.9f),
    };

    private static readonly MapLighting Golden = Neutral with
    {
        SunColor = new Vector3(0.75f, 0.48f, 0.28f),
        SkyAmbient = new Vector3(0.42f, 0.38f, 0.42f),
        GroundAmbient = new Vector3(0.2f, 0.16f, 0.14f),
        Zenith = new Vector3(0.26f, 0.32f, 0.55f),
        Horizon = new Vector3(0.95f, 0.6f, 0.36f),
    };

    private static readonly MapLighting Night = Neutral with
    {
        SunColor = new Vector3(0.2f, 0.25f, 0.38f),
        SkyAmbient = new Vector3(0.16f, 0.19f, 0.28f),
        GroundAmbient = new Vector3(0.07f, 0.07f, 0.1f),
        Zenith = new Vector3(0.015f, 0.025f, 0.06f),
        Horizon = new Vector3(0.06f, 0.08f, 0.14f),
        SunDisc = 0f,
        NightLights = 1f,
    };

    public const float HdrEmission = 3f;
    private const float HdrSun = 3f;
    private const float HdrAmbient = 2f;
    private const float HdrSky = 1.25f;

    /// <summary>Points towards the light.</summary>
    public Vector3 SunDirection { get; init; }

    /// <summary>Colour and strength of the sunlight.</summary>
    public Vector3 SunColor { get; init; }

    /// <summary>Ambient light reaching a surface facing straight up.</summary>
    public Vector3 SkyAmbient { get; init; }

    /// <summary>Ambient light reaching a surface facing straight down. The bounce off the ground.</summary>
    public Vector3 GroundAmbient { get; init; }

    /// <summary>The sky straight above.</summary>
    public Vector3 Zenith { get; init; }

    /// <summary>The sky at the horizon, also the fog colour.</summary>
    public Vector3 Horizon { get; init; }

    /// <summary>Strength of the sun's disc in the sky, 0 to 1. 0 means no disc at all, as at night.</summary>
    public float SunDisc { get; init; }

    /// <summary>How far the lighting is into night, 0 to 1.</summary>
    public float NightLights { get; init; }

    /// <summary>The distance the fog is set to.</summary>
    public float FogDistance { get; init; }

    /// <summary>The true direction of the sun, pointing towards it and not clamped, so it lies below
    /// the horizon at night. <see cref="SunDirection"/> is the clamped direction the scene is lit from.</summary>
    public Vector3 Sun { get; init; }

    /// <summary>
    /// The sun turns a half circle over twelve hours. At 12:00 the angle is π/2, giving the
    /// normalised vector (0, -0.45, 0.9), about (0, -0.447, 0.894), so midday elevation peaks near
    /// 0.89. Hours outside 6 to 18 put the sun below the horizon, and hours past 24 simply keep
    /// going round.
    /// </summary>
    public static MapLighting ForHour(float hour, float fogDistance)
    {
        // Sunrise at 6:00 and sunset at 18:00, where sin is zero. The 0.45 term tilts the sun's
        // path off the vertical plane, so the light falls at an angle.
        float angle = (hour - 6f) / 12f * MathF.PI;
        Vector3 sun = Vector3.Normalize(new Vector3(
            MathF.Cos(angle), -0.45f * MathF.Sin(angle), 0.9f * MathF.Sin(angle)));

        float elevation = sun.Z;
        // The two blends meet at elevation 0.05, where both give exactly Golden, so the colours
        // never jump at the switch. Elevation -0.15 and below is pure Night, and 0.35 and above is
        // pure Day.
        MapLighting colours = elevation < 0.05f
            ? Blend(Night, Golden, SmoothStep(-0.15f, 0.05f, elevation))
            : Blend(Golden, Day, SmoothStep(0.05f, 0.35f, elevation));

        // By day the light is the sun, kept just above the horizon. Once the sun is well below it,
        // the light comes from the opposite side, as a moon would, held higher in the sky.
        Vector3 direction;
        // Holding the sun at least 0.08 up keeps the lit side from going flat or being lit from
        // underneath at dawn and dusk.
        Vector3 above = sun with { Z = MathF.Max(sun.Z, 0.08f) };
        Vector3 below = -sun with { Z = MathF.Max(-sun.Z, 0.3f) };
        // Between elevation -0.05 and 0 the sun is already below the horizon but still lights the
        // scene, held up at 0.08. Only past -0.05 does the light move to the opposite side.
        direction = Vector3.Normalize(sun.Z < -0.05f ? below : above);

        return colours with { SunDirection = direction, FogDistance = fogDistance, Sun = sun };
    }

    /// <summary>True once the colours have been converted to linear HDR.</summary>
    public bool IsHdr { get; init; }
    /// <summary>Exposure multiplier that lifts darker hours towards the midday brightness, 1 to 3.5.</summary>
    public float Adaptation { get; init; }
    /// <summary>True once the sky colours come from the atmosphere.</summary>
    public bool PhysicalSky { get; init; }
    /// <summary>The sun's glow added to the fog, beyond the horizon colour.</summary>
    public Vector3 FogSun { get; init; }
    /// <summary>How the atmosphere tints the sunlight.</summary>
    public Vector3 SunTint { get; init; }

    public MapLighting ForHdr()
    {
        MapLighting linear = HdrColours();
        // Compared with the midday key, so darker hours are brightened and none is darkened.
        return linear with
        {
            Adaptation = Math.Clamp(MathF.Pow(DayKey / MathF.Max(Key(linear), 0.001f), 0.45f), 1f, 3.5f),
        };
    }

    private MapLighting HdrColours()
    {
        // Linearise the 8-bit palette colours and scale them into HDR, the sun most of all.
        MapLighting linear = this with
        {
            SunColor = Linear(SunColor) * HdrSun,
            SkyAmbient = Linear(SkyAmbient) * HdrAmbient,
            GroundAmbient = Linear(GroundAmbient) * HdrAmbient,
            Zenith = Linear(Zenith) * HdrSky,
            Horizon = Linear(Horizon) * HdrSky,
            IsHdr = true,
        };
        return linear;
    }

    /// <summary>Swaps the zenith and horizon colours for ones computed by <see cref="Atmosphere"/>,
    /// balanced with <see cref="SkyBalance"/>, and sets the sun's glow in the fog and its tint.
    ///
    /// Only applies to HDR lighting with a sun; otherwise the lighting is returned unchanged.</summary>
    public MapLighting WithPhysicalSky()
    {
        // Sun is zero for lighting not built by ForHour, such as Neutral. With no direction there
        // is nothing to build an atmosphere from.
        if (!IsHdr || Sun == Vector3.Zero)
            return this;

        Vector3 balance = SkyBalance;
        Vector3 zenith = Atmosphere.Radiance(Vector3.UnitZ, Sun) * balance;
        Vector3 horizon = HorizonAround(Sun) * balance;

        // The sky just above the horizon, in the direction of the sun.
        Vector2 flat = new(Sun.X, Sun.Y);
        // With the sun straight overhead there is no horizontal direction, so any fixed direction
        // serves.
        flat = flat.LengthSquared() < 1e-6f ? Vector2.UnitX : Vector2.Normalize(flat);
        Vector3 toTheSun = new(flat * MathF.Cos(HorizonHeight), MathF.Sin(HorizonHeight));
        Vector3 sunReach = Atmosphere.Radiance(toTheSun, Sun) * balance;

        // Towards night, the palette colours take over.
        float weight = NightLights;
        // At full night (NightLights 1) the palette sky is kept, and FogSun falls to zero.
        MapLighting sky = this with
        {
            PhysicalSky = true,
            Zenith = Vector3.Lerp(zenith, Zenith, weight),
            Horizon = Vector3.Lerp(horizon, Horizon, weight),

            // Only what is brighter than the surrounding horizon, so it never darkens anything.
            // Zero at night.
            FogSun = Vector3.Max(sunReach - horizon, Vector3.Zero) * (1f - weight),
            SunTint = Atmosphere.Transmittance(Sun),
        };
        return sky;
    }

    /// <summary>The sky just above the horizon, averaged all the way round.</summary>
    private static Vector3 HorizonAround(Vector3 sun)
    {
        Vector3 sum = Vector3.Zero;
        for (int i = 0; i < HorizonSamples; i++)
        {
            // With 8 samples the directions are 45° apart, starting along +X.
            float around = 2 * MathF.PI * i / HorizonSamples;
            sum += Atmosphere.Radiance(new Vector3(
                MathF.Cos(around) * MathF.Cos(HorizonHeight),
                MathF.Sin(around) * MathF.Cos(HorizonHeight),
                MathF.Sin(HorizonHeight)), sun);
        }
        return sum / HorizonSamples;
    }

    /// <summary>
    /// How much of the atmosphere's radiance to use, per channel, so that the physical sky matches
    /// the palette at 13:00. Computed once.
    /// </summary>
    public static Vector3 SkyBalance => skyBalance ??= MakeSkyBalance();

    private static Vector3 MakeSkyBalance()
    {
        // This uses HdrColours, not ForHdr, so the balance stays independent of the exposure
        // adaptation.
        MapLighting day = ForHour(13, 0);
        MapLighting sky = day.HdrColours();
        Vector3 sun = day.Sun;

        // The horizon WithPhysicalSky uses: the average all the way round.
        Vector3 horizon = HorizonAround(sun);

        // Colour: the balanced horizon gets the palette horizon's chromaticity.
        Vector3 balance = sky.Horizon / MathF.Max(Luminance(sky.Horizon), 1e-9f)
            / (horizon / MathF.Max(Luminance(horizon), 1e-9f));

        // Level: the balanced zenith gets the palette zenith's luminance.
        Vector3 zenith = Atmosphere.Radiance(Vector3.UnitZ, sun) * balance;
        // After the hue is matched, one scalar brings the balanced zenith to the palette zenith's
        // luminance. With balance applied at 13:00, the physical zenith matches the palette
        // exactly.
        return balance * (Luminance(sky.Zenith) / MathF.Max(Luminance(zenith), 1e-9f));
    }

    private static float Key(MapLighting lighting)
        => Luminance(lighting.SkyAmbient) + Luminance(lighting.SunColor) * MathF.Max(lighting.SunDirection.Z, 0.1f);

    private static float Luminance(Vector3 c) => 0.2126f * c.X + 0.7152f * c.Y + 0.0722f * c.Z;
    /// <summary>
    /// This is a 2.2 power curve, so 0.5 becomes about 0.218. Inputs are expected in 0 to 1.
    /// </summary>
    private static Vector3 Linear(Vector3 c) => new(MathF.Pow(c.X, 2.2f), MathF.Pow(c.Y, 2.2f), MathF.Pow(c.Z, 2.2f));

    /// <summary>The brightness key at 13:00, which every hour is adapted towards.</summary>
    private static readonly float DayKey = Key(ForHour(13, 0).HdrColours());

    /// <summary>Directions averaged round the horizon.</summary>
    private const int HorizonSamples = 8;
    /// <summary>Elevation, in radians, at which the horizon is sampled.</summary>
    private const float HorizonHeight = 0.09f;

    private static Vector3? skyBalance;

    private static MapLighting Blend(MapLighting a, MapLighting b, float t)
    {
        // SunDirection, FogDistance and Sun come from a unchanged. ForHour sets them afterwards.
        MapLighting mix = a with
        {
            SunColor = Vector3.Lerp(a.SunColor, b.SunColor, t),
            SkyAmbient = Vector3.Lerp(a.SkyAmbient, b.SkyAmbient, t),
            GroundAmbient = Vector3.Lerp(a.GroundAmbient, b.GroundAmbient, t),
            Zenith = Vector3.Lerp(a.Zenith, b.Zenith, t),
            Horizon = Vector3.Lerp(a.Horizon, b.Horizon, t),
            SunDisc = float.Lerp(a.SunDisc, b.SunDisc, t),
            NightLights = float.Lerp(a.NightLights, b.NightLights, t),
        };
        return mix;
    }

    private static float SmoothStep(float e0, float e1, float x)
    {
        // t is clamped, so values outside e0 to e1 give exactly 0 or 1. The curve has zero slope
        // at both ends, and at the midpoint it returns 0.5.
        float t = Math.Clamp((x - e0) / (e1 - e0), 0f, 1f);
        return t * t * (3f - 2f * t);
    }
}
