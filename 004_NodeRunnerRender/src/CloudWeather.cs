namespace NodeRunner.Render;

/// <summary>Cloud and surface settings for one weather kind.</summary>
public readonly record struct CloudWeather(
    float Coverage,   // how much of the sky is covered, 0..1
    float Density,    // turbulence/contrast of the cloud shapes
    float Base,       // cloud layer floor (m)
    float Thickness,  // vertical extent of the cloud layer (m)
    float Heaps,      // how strongly formations form as clumped heaps
    float Dark,       // blend toward a storm tone, 0..1
    float Sun,        // sunlight reaching / tinting the clouds
    float Fog,        // distance haze in the cloud deck
    float Grey,       // desaturate toward grey
    float Wind,       // drift speed (m/s)
    // Surface character: how wet or snow-covered the ground reads.
    float Wet = 0f,   // rain streaks on the ground, 0..1
    float Snow = 0f)  // snowfall blanket, 0..1
{
    /// <summary>The cloud configuration for a weather kind. Unknown kinds get the
    /// Clear configuration.</summary>
    public static CloudWeather For(Weather weather) => weather switch
    {
        //                         cov  den  base  thick heaps dark  sun  fog  grey  wind   wet  snow
        Weather.ExtraSunny  => new(0.22f, 0.80f, 1600, 900,  0.8f,  0f,   1.00f, 1.00f, 0f,   6f,  0f,   0f),
        Weather.Clear       => new(0.38f, 1.00f, 1500, 1300, 0.9f,  0f,   1.00f, 1.00f, 0f,   8f,  0f,   0f),
        Weather.Clouds      => new(0.48f, 1.00f, 1400, 1800, 1.0f,  0.05f, 0.85f, 0.90f, 0.15f, 10f,  0f,   0f),
        Weather.Clearing    => new(0.56f, 1.10f, 1200, 1700, 0.8f,  0.2f,  0.75f, 0.85f, 0.25f, 14f,  0.35f, 0f),
        Weather.Overcast    => new(0.86f, 1.10f, 1100, 1400, 0.35f, 0.3f,  0.45f, 0.7f,  0.6f,  9f,  0f,   0f),
        Weather.Smog        => new(0.42f, 0.80f, 1700, 1000, 0.6f,  0.10f, 0.80f, 0.45f, 0.35f, 4f,  0f,   0f),
        Weather.Foggy       => new(0.50f, 0.90f, 1300, 1100, 0.4f,  0.15f, 0.65f, 0.18f, 0.70f, 3f,  0f,   0f),
        // Thick, low and grey: the storm sky.
        Weather.Rain        => new(0.93f, 1.30f, 900,  1800, 0.5f,  0.6f,  0.30f, 0.50f, 0.8f, 14f,    1f,   0f),
        Weather.Thunder     => new(0.98f, 1.60f, 800,  2500, 0.7f,  0.8f,  0.18f, 0.45f, 0.9f, 18f,    1f,   0f),
        // A flat grey deck that lets only a little light through. Snow covers
        // the ground itself.
        Weather.Snow        => new(0.90f, 1.10f, 900,  1500, 0.35f, 0.25f, 0.40f, 0.50f, 0.8f,  6f,    0f,   1f),
        _                   => new(0.38f, 1.00f, 1500, 1300, 0.9f,  0f,   1.00f, 1.00f, 0f,    8f,   0f,   0f),
    };
}
