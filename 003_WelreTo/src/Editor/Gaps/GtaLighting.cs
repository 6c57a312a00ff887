using System.Numerics;

namespace WelreTo.Core.Gta;

/// <summary>The scene's global light as the game's shaders take it: the sun's direction (towards
/// the sun) and colour, and the sky's ambient from above and below.</summary>
public struct GtaGlobalLights
{
    public Vector3 LightDir;
    public Vector4 LightDirColour;
    public Vector4 LightDirAmbColour;
    public Vector4 NaturalAmbUp;
    public Vector4 NaturalAmbDown;
    public Vector4 ArtificialAmbUp;
    public Vector4 ArtificialAmbDown;
}

/// <summary>The editor's lighting presets: daylight by the hour, and a lit interior.</summary>
public static class GtaLighting
{
    /// <summary>The sun at a time of day: it rises in the east at 6, stands highest at 13 and sets
    /// in the west at 20. Returns the zenith and horizon sky colours, the direction towards the sun
    /// and how much of its disc is above the horizon (0 to 1).</summary>
    public static (Vector3 Zenith, Vector3 Horizon, Vector3 Sun, float Disc) SkyOf(float hour)
    {
        float day = (hour - 6f) / 14f;                       // 0 at sunrise, 1 at sunset
        float a = day * MathF.PI;
        var sun = Vector3.Normalize(new Vector3(MathF.Cos(a), -0.35f, MathF.Sin(a) * 0.9f));
        float disc = Math.Clamp(sun.Z * 8f + 0.5f, 0f, 1f);
        float light = Math.Clamp(sun.Z * 3f, 0f, 1f);
        var nightZenith = new Vector3(0.01f, 0.015f, 0.04f);
        var dayZenith = new Vector3(0.18f, 0.36f, 0.75f);
        var zenith = Vector3.Lerp(nightZenith, dayZenith, light);
        var warm = new Vector3(0.95f, 0.55f, 0.3f);
        var horizon = Vector3.Lerp(Vector3.Lerp(nightZenith * 2f, warm, disc), new Vector3(0.7f, 0.8f, 0.9f), light);
        return (zenith, horizon, sun, disc);
    }

    /// <summary>Daylight at <paramref name="hour"/>; <paramref name="fill"/> lifts the ambient so
    /// unlit sides stay readable.</summary>
    public static GtaGlobalLights TimeOfDay(float hour, float fill = 0f)
    {
        var (zenith, horizon, sun, disc) = SkyOf(hour);
        float light = Math.Clamp(sun.Z * 3f, 0f, 1f);
        var sunColour = Vector3.Lerp(new Vector3(1f, 0.55f, 0.3f), new Vector3(1f, 0.96f, 0.9f), light) * (disc * 2.5f);
        var up = zenith * (0.6f + fill) + new Vector3(fill * 0.2f);
        var down = horizon * 0.25f + new Vector3(fill * 0.1f);
        return new GtaGlobalLights
        {
            LightDir = sun.Z > 0 ? sun : Vector3.Normalize(new Vector3(sun.X, sun.Y, 0.2f)),
            LightDirColour = new Vector4(sunColour, 1f),
            LightDirAmbColour = new Vector4(horizon * 0.3f, 1f),
            NaturalAmbUp = new Vector4(up, 1f),
            NaturalAmbDown = new Vector4(down, 1f),
        };
    }

    /// <summary>A room lit from inside: a soft light from above and an even ambient of the given level.</summary>
    public static GtaGlobalLights Interior(float level)
    {
        var warm = new Vector3(1f, 0.93f, 0.82f);
        return new GtaGlobalLights
        {
            LightDir = Vector3.Normalize(new Vector3(0.3f, -0.4f, 1f)),
            LightDirColour = new Vector4(warm * 0.6f, 1f),
            LightDirAmbColour = new Vector4(warm * level * 0.3f, 1f),
            NaturalAmbUp = new Vector4(warm * level, 1f),
            NaturalAmbDown = new Vector4(warm * level * 0.55f, 1f),
            ArtificialAmbUp = new Vector4(warm * level * 0.5f, 1f),
            ArtificialAmbDown = new Vector4(warm * level * 0.3f, 1f),
        };
    }
}
