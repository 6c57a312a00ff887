namespace NodeRunner.Data.Native.Classic;

/// <summary>Types de ciel des jeux classiques.</summary>
public enum ClassicSky
{
    /// <summary>
    /// Classic-game sky types, ordered from the sunniest to a storm.
    /// </summary>
    ExtraSunny,
    Sunny,
    Smog,
    Cloudy,
    Rainy,
    Foggy,
    Storm,
}
