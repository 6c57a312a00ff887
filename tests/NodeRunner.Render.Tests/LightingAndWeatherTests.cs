using NodeRunner.Render;

namespace NodeRunner.Render.Tests;

public class LightingAndWeatherTests
{
    [Fact]
    public void UnknownWeatherGetsTheClearSky()
    {
        // Any value outside the enum, such as 99, falls back to the clear sky.
        Assert.Equal(CloudWeather.For(Weather.Clear), CloudWeather.For((Weather)99));
        Assert.Equal(1f, CloudWeather.For(Weather.Rain).Wet);
        Assert.Equal(1f, CloudWeather.For(Weather.Snow).Snow);
    }

    [Fact]
    public void TheHourPicksDayOrNight()
    {
        var noon = SceneLighting.ForHour(12, 800);
        var midnight = SceneLighting.ForHour(0, 800);

        Assert.Equal(0f, noon.NightLights);
        // At noon the sun is nearly overhead.
        Assert.True(noon.Sun.Z > 0.8f);
        Assert.Equal(800f, noon.FogDistance);

        Assert.Equal(1f, midnight.NightLights);
        // The sun is below the horizon, yet the shading light still comes from above.
        Assert.True(midnight.Sun.Z < 0);
        Assert.True(midnight.SunDirection.Z > 0);
    }

    [Fact]
    public void WeatherDimsTheSunAndShortensTheFog()
    {
        var day = SceneLighting.ForHour(12, 1000);

        Assert.Equal(day, day.WithWeather(CloudWeather.For(Weather.Clear)));

        var rain = CloudWeather.For(Weather.Rain);
        var wet = day.WithWeather(rain);
        Assert.Equal(day.SunColor * rain.Sun, wet.SunColor);
        // Fog distance scales with the weather's Fog factor: 1000 × rain.Fog, compared within
        // 0.001.
        Assert.Equal(1000f * rain.Fog, wet.FogDistance, 1e-3f);
        Assert.Equal(1f, wet.Wetness);
        Assert.Equal(rain.Grey, wet.Grey);
    }
}
