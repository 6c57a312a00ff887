using System;
using System.Numerics;

namespace NodeRunner.Render;

/// <summary>
/// The lighting the renderers share: a key (sun) light, sky and ground ambient, the sky's zenith
/// and horizon colours, fog, the classic models' terms, fill and rim lights, and the weather's
/// effect on all of them.
/// </summary>
public readonly record struct SceneLighting
{
    public Vector3 SunDirection { get; init; }
    public Vector3 SunColor { get; init; }
    public Vector3 SkyAmbient { get; init; }
    public Vector3 GroundAmbient { get; init; }
    public Vector3 Zenith { get; init; }
    public Vector3 Horizon { get; init; }
    public float SunDisc { get; init; }

    /// <summary>Strength of the night-time glow that fades in below the horizon.</summary>
    public float NightLights { get; init; }

    /// <summary>Distance used by the fog.</summary>
    public float FogDistance { get; init; }

    // ----- The classic models -----

    public Vector3 ClassicAmbient { get; init; }
    public float ClassicNight { get; init; }
    public float ClassicShadow { get; init; }

    // Directional fill and rim lights.

    public Vector3 FillDirection { get; init; }
    public Vector3 FillColor { get; init; }
    public Vector3 RimDirection { get; init; }
    public Vector3 RimColor { get; init; }

    /// <summary>The sun's real position on the day's arc.</summary>
    public Vector3 Sun { get; init; }

    /// <summary>Whether the sky colours come from the physical atmosphere.</summary>
    public bool PhysicalSky { get; init; }

    /// <summary>The scattered light over the sunward horizon, above the horizon colour itself.</summary>
    public Vector3 FogSun { get; init; }

    /// <summary>The fraction of the sun's light that reaches here.</summary>
    public Vector3 SunTint { get; init; }

    /// <summary>How grey the weather makes the scene (0..1).</summary>
    public float Grey { get; init; }

    /// <summary>How wet the ground is (0..1).</summary>
    public float Wetness { get; init; }

    /// <summary>How far the snow has taken over the ground (0..1).</summary>
    public float Snow { get; init; }

    /// <summary>
    /// This lighting seen through a sky's <see cref="CloudWeather"/>: grey weather desaturates the
    /// ambient and sky colours, a weaker sun dims the key light and the sunward glow, fog shortens
    /// the fog distance, and wetness and snow are carried along. Clear weather returns it unchanged.
    /// </summary>
    public SceneLighting WithWeather(CloudWeather weather)
    {
        float grey = System.Math.Clamp(weather.Grey, 0f, 1f);

        // Pulls a colour toward its grey of the given luminance.
        Vector3 Dull(Vector3 g, float luminance) => Vector3.Lerp(g, new Vector3(luminance), grey);

        // Clear weather leaves the lighting as it is.
        float sun = System.Math.Clamp(weather.Sun, 0f, 1f);
        // Returning this keeps an HDR lighting's Adaptation and FogSun untouched when nothing
        // would change.
        if (grey <= 0f && sun >= 1f && weather.Fog >= 1f && weather.Wet <= 0f && weather.Snow <= 0f)
            return this;

        // Zenith and horizon share one grey, weighted 70% toward the horizon, so an overcast sky
        // becomes an even tone instead of keeping its gradient.
        float luma = float.Lerp(Luminance(Zenith), Luminance(Horizon), 0.7f);
        var f = this with
        {
            SunColor = SunColor * sun,
            SkyAmbient = Dull(SkyAmbient, Luminance(SkyAmbient)) * (1f + (1f - sun) * 0.35f),
            GroundAmbient = Dull(GroundAmbient, Luminance(GroundAmbient)),
            Zenith = Dull(Zenith, luma),
            Horizon = Dull(Horizon, luma),
            FogSun = FogSun * sun * (1f - grey),
            FogDistance = FogDistance * System.Math.Clamp(weather.Fog, 0.05f, 1f),
            Grey = grey,
            Wetness = System.Math.Clamp(weather.Wet, 0f, 1f),
            Snow = System.Math.Clamp(weather.Snow, 0f, 1f),
        };

        if (IsHdr)
            f = f with { Adaptation = System.Math.Clamp(System.MathF.Pow(DayKey / System.MathF.Max(Key(f), 0.001f), 0.45f), 1f, 3.5f) };
        return f;
    }

    public SceneLighting WithFlash(float flash)
    {
        if (flash <= 0f)
            return this;
        // In HDR the flash is divided by the exposure (at least 1), so after the renderer
        // multiplies by Adaptation the flash looks about as bright whether the scene is dark or
        // bright.
        Vector3 add = new Vector3(0.8f, 0.85f, 1f) * (flash * (IsHdr ? 0.6f / System.MathF.Max(Adaptation, 1f) : 0.3f));
        return this with
        {
            SkyAmbient = SkyAmbient + add * 1.2f,
            GroundAmbient = GroundAmbient + add * 0.4f,
            Zenith = Zenith + add * 1.5f,
            Horizon = Horizon + add * 1.5f,
        };
    }

    // ----- Factories -----

    public static SceneLighting Neutral { get; } = new SceneLighting
    {
        SunDirection = Vector3.Normalize(new Vector3(0.35f, 0.25f, 0.9f)),
        SunColor = new Vector3(0.6f),
        SkyAmbient = new Vector3(0.55f),
        GroundAmbient = new Vector3(0.25f),
        Zenith = new Vector3(0.25f, 0.45f, 0.78f),
        Horizon = new Vector3(0.7f, 0.8f, 0.9f),
        SunDisc = 1.00f,
    };

    static readonly SceneLighting Day = Neutral with
    {
        SunColor = new Vector3(0.62f, 0.6f, 0.56f),
        SkyAmbient = new Vector3(0.52f, 0.55f, 0.6f),
        GroundAmbient = new Vector3(0.26f, 0.25f, 0.23f),
        Zenith = new Vector3(0.22f, 0.42f, 0.76f),
        Horizon = new Vector3(0.68f, 0.78f, 0.9f),
    };

    static readonly SceneLighting Golden = Neutral with
    {
        SunColor = new Vector3(0.75f, 0.48f, 0.28f),
        SkyAmbient = new Vector3(0.42f, 0.38f, 0.42f),
        GroundAmbient = new Vector3(0.2f, 0.16f, 0.14f),
        Zenith = new Vector3(0.26f, 0.32f, 0.55f),
        Horizon = new Vector3(0.95f, 0.6f, 0.36f),
    };

    static readonly SceneLighting Night = Neutral with
    {
        SunColor = new Vector3(0.2f, 0.25f, 0.38f),
        SkyAmbient = new Vector3(0.16f, 0.19f, 0.28f),
        GroundAmbient = new Vector3(0.07f, 0.07f, 0.1f),
        Zenith = new Vector3(0.015f, 0.025f, 0.06f),
        Horizon = new Vector3(0.06f, 0.08f, 0.14f),
        SunDisc = 0f,
        NightLights = 1f,
    };

    /// <summary>
    /// A studio setup: a key light, a wrap fill and a rim light, the fill and rim placed from the
    /// camera's own directions.
    /// </summary>
    public static SceneLighting Studio(Vector3 keyDirection, Vector3 cameraForward, Vector3 cameraRight)
    {
        var l = Neutral with
        {
            SunDirection = Vector3.Normalize(keyDirection),
            SunColor = new Vector3(0.78f, 0.76f, 0.72f),
            SkyAmbient = new Vector3(0.34f, 0.35f, 0.38f),
            GroundAmbient = new Vector3(0.16f, 0.15f, 0.15f),
            // Wrap fill from the side, a little above the surface.
            FillDirection = Vector3.Normalize(-cameraForward + cameraRight * 0.9f + Vector3.UnitZ * 0.2f),
            FillColor = new Vector3(0.2f, 0.22f, 0.26f),
            // Rim from behind and above.
            RimDirection = Vector3.Normalize(cameraForward + Vector3.UnitZ * 0.6f),
            RimColor = new Vector3(0.55f, 0.55f, 0.52f),
        };
        return l;
    }

    /// <summary>Lighting for a local clock hour (0..24), fixed along the day's arc.</summary>
    public static SceneLighting ForHour(float hour, float fogDistance)
    {
        // Maps 06:00 to t = 0, 12:00 to π/2 and 18:00 to π, so the sun is at the horizon at 6 and
        // 18, highest at noon, and below the horizon (negative Z) through the night hours.
        float t = (hour - 6f) / 12f * MathF.PI;           // 06:00 dawn, 12:00 zenith, 18:00 dusk
        Vector3 arc = Vector3.Normalize(new Vector3(MathF.Cos(t), -0.45f * MathF.Sin(t), 0.9f * MathF.Sin(t)));
        float height = arc.Z;
        // The 0.05 split keeps both blends continuous: at height 0.05 the night blend reaches
        // Golden (step = 1) and the day blend starts from Golden (step = 0).
        SceneLighting l = height < 0.05f
            ? Blend(Night, Golden, SmoothStep(-0.15f, 0.05f, height))
            : Blend(Golden, Day, SmoothStep(0.05f, 0.35f, height));

        // Below the horizon the shading light is mirrored and held at a shallow angle; above it,
        // it never drops below a grazing angle. The real position goes in Sun.
        Vector3 t2 = arc.Z < -0.05f
            ? -arc with { Z = MathF.Max(-arc.Z, 0.3f) }
            : arc with { Z = MathF.Max(arc.Z, 0.08f) };
        // Z is at least 0.08 or 0.3 here, so t2 is never zero and Normalize always has a length to
        // divide by.
        Vector3 shading = Vector3.Normalize(t2);

        // Only Sun keeps the true arc, so physical-sky lookups can still see the sun below the
        // horizon while shading uses the clamped direction.
        return l with { SunDirection = shading, FogDistance = fogDistance, Sun = arc };
    }

    /// <summary>
    /// The sun term uses at least 0.1 of its colour, so a low or set sun still counts toward the
    /// key. Example: SunDirection.Z = 0.05 is counted as 0.1.
    /// </summary>
    static float Key(SceneLighting l) => Luminance(l.SkyAmbient) + Luminance(l.SunColor) * MathF.Max(l.SunDirection.Z, 0.1f);

    static float Luminance(Vector3 c) => 0.2126f * c.X + 0.7152f * c.Y + 0.0722f * c.Z;

    /// <summary>The exposure the renderers apply (multiply the shader-lit colours by this).</summary>
    public float Adaptation { get; init; }

    // Linear-space copy of an sRGB colour.

    static Vector3 Linear(Vector3 c) => new(MathF.Pow(c.X, 2.2f), MathF.Pow(c.Y, 2.2f), MathF.Pow(c.Z, 2.2f));

    /// <summary>Whether the colours have been converted to linear HDR.</summary>
    public bool IsHdr { get; init; }

    /// <summary>
    /// The HDR lighting with its zenith, horizon and sunward glow taken from the physical
    /// atmosphere for the current sun, in the balance of the midday sky. At night the original
    /// colours take over again. Non-HDR lighting, or lighting without a sun, is returned unchanged.
    /// </summary>
    public SceneLighting WithPhysicalSky()
    {
        // Without HDR the atmosphere's radiance would be mixed with sRGB colours; a zero Sun means
        // the lighting was not made by ForHour.
        if (!IsHdr || Sun == Vector3.Zero)
            return this;
        Vector3 balance = SkyBalance;
        Vector3 zenith = Atmosphere.Radiance(Vector3.UnitZ, Sun) * balance;

        // The horizon colour is averaged around the whole horizon.
        Vector3 horizon = HorizonAround(Sun) * balance;

        // Scattered light over the sunward horizon.
        var toward = new Vector2(Sun.X, Sun.Y);
        // With the sun straight overhead there is no sunward azimuth, so +X is used in its place
        // to avoid normalizing a zero vector.
        toward = toward.LengthSquared() < 1e-6f ? Vector2.UnitX : Vector2.Normalize(toward);
        Vector3 fogSun = Atmosphere.Radiance(new Vector3(toward * MathF.Cos(HorizonHeight), MathF.Sin(HorizonHeight)), Sun) * balance;

        // Fades with the other night effects.
        float night = NightLights;
        return this with
        {
            PhysicalSky = true,
            Zenith = Vector3.Lerp(zenith, Zenith, night),
            Horizon = Vector3.Lerp(horizon, Horizon, night),
            FogSun = Vector3.Max(fogSun - horizon, Vector3.Zero) * (1f - night),
            SunTint = Atmosphere.Transmittance(Sun),
        };
    }

    // A horizon this far up the sky is counted as the horizon.
    const float HorizonHeight = 0.09f;

    static Vector3 HorizonAround(Vector3 sun)
    {
        Vector3 sum = Vector3.Zero;
        // Eight azimuths 45° apart at HorizonHeight give the mean horizon radiance, so no single
        // direction toward or away from the sun sets the colour.
        for (int i = 0; i < 8; i++)
        {
            float azimuth = MathF.Tau * i / 8f;
            sum += Atmosphere.Radiance(new Vector3(MathF.Cos(azimuth) * MathF.Cos(HorizonHeight), MathF.Sin(azimuth) * MathF.Cos(HorizonHeight), MathF.Sin(HorizonHeight)), sun);
        }
        return sum / 8f;
    }

    /// <summary>
    /// Cached after the first call; computing it calls ForHour and the atmosphere, not this
    /// property, so there is no recursion.
    /// </summary>
    internal static Vector3 SkyBalance => _skyBalance ??= MakeSkyBalance();

    // Computed on first use.
    static Vector3? _skyBalance;
    static Vector3 MakeSkyBalance()
    {
        var day = ForHour(13f, 0f);
        var hdr = day.HdrColours();

        // Matches the atmosphere's horizon chromaticity to the midday horizon, then scales it so
        // the zenith's luminance matches too.
        Vector3 horizon = HorizonAround(day.Sun);
        // Dividing each colour by its own luminance leaves only chromaticity; the 1e-9 floor
        // guards against a black sample.
        Vector3 ch = (hdr.Horizon / MathF.Max(Luminance(hdr.Horizon), 1e-9f))
                   / (horizon / MathF.Max(Luminance(horizon), 1e-9f));
        Vector3 zenith = Atmosphere.Radiance(Vector3.UnitZ, day.Sun) * ch;
        // Scaled so the balanced atmospheric zenith at 13:00 has the same luminance as the HDR
        // midday zenith.
        return ch * (Luminance(hdr.Zenith) / MathF.Max(Luminance(zenith), 1e-9f));
    }

    /// <summary>
    /// The HDR colours of this lighting, with the exposure set against the midday key.
    /// </summary>
    public SceneLighting ForHdr()
    {
        var hdr = HdrColours();
        // Same exposure rule as WithWeather. Example: a key one tenth of DayKey gives 10^0.45 ≈
        // 2.8; anything brighter than midday is held at 1.
        return hdr with { Adaptation = System.Math.Clamp(System.MathF.Pow(DayKey / System.MathF.Max(Key(hdr), 0.001f), 0.45f), 1f, 3.5f) };
    }

    /// <summary>
    /// Colours are treated as sRGB with gamma 2.2 and then scaled. Calling this on colours that are
    /// already HDR would apply the conversion twice.
    /// </summary>
    SceneLighting HdrColours() => this with
    {
        SunColor = Linear(SunColor) * HdrSun,
        SkyAmbient = Linear(SkyAmbient) * HdrAmbient,
        GroundAmbient = Linear(GroundAmbient) * HdrAmbient,
        Zenith = Linear(Zenith) * HdrSky,
        Horizon = Linear(Horizon) * HdrSky,
        FillColor = Linear(FillColor) * HdrAmbient,
        RimColor = Linear(RimColor) * HdrAmbient,
        IsHdr = true,
    };

    /// <summary>
    /// The sun is scaled most, so direct light stands out from ambient and sky light in HDR.
    /// </summary>
    const float HdrSun = 3f, HdrAmbient = 2f, HdrSky = 1.25f;

    public const float HdrEmission = 3f;

    /// <summary>The exposure key of the midday lighting in HDR.</summary>
    static readonly float DayKey = Key(ForHour(13f, 0f).HdrColours());

    static SceneLighting Blend(SceneLighting a, SceneLighting b, float t) => a with
    {
        SunColor = Vector3.Lerp(a.SunColor, b.SunColor, t),
        SkyAmbient = Vector3.Lerp(a.SkyAmbient, b.SkyAmbient, t),
        GroundAmbient = Vector3.Lerp(a.GroundAmbient, b.GroundAmbient, t),
        Zenith = Vector3.Lerp(a.Zenith, b.Zenith, t),
        Horizon = Vector3.Lerp(a.Horizon, b.Horizon, t),
        SunDisc = float.Lerp(a.SunDisc, b.SunDisc, t),
        NightLights = float.Lerp(a.NightLights, b.NightLights, t),
    };

    static float SmoothStep(float edge0, float edge1, float x)
    {
        // Requires edge0 != edge1. Inputs outside the edges give exactly 0 or 1.
        float t = System.Math.Clamp((x - edge0) / (edge1 - edge0), 0f, 1f);
        return t * t * (3f - 2f * t);
    }
}
