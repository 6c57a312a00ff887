using System.Globalization;
using System.Numerics;
using System.Text;
using NodeRunner.Data.Installation;

namespace NodeRunner.Data.Native.Classic;

/// <summary>
/// A timecyc color/sky/distance keyframe.
/// </summary>
/// <param name="Hour">Clock hour of the keyframe.</param>
/// <param name="Ambient">Ambient light.</param>
/// <param name="AmbientObjects">Ambient light for objects.</param>
/// <param name="Directional">Directional light color.</param>
/// <param name="SkyTop">Top sky color.</param>
/// <param name="SkyBottom">Horizon sky color.</param>
/// <param name="SunCore">Color of the rendered sun sprite.</param>
/// <param name="FarClip">Far clipping distance.</param>
/// <param name="FogStart">Distance at which fog starts.</param>
/// <param name="Shadow">Shadow strength.</param>
public readonly record struct ClassicTimeKey(float Hour, Vector3 Ambient, Vector3 AmbientObjects, Vector3 Directional,
    Vector3 SkyTop, Vector3 SkyBottom, Vector3 SunCore, float FarClip, float FogStart, float Shadow = 0);

/// <summary>
/// "timecyc.dat" : the colour/sky/distance keyframes, by weather.
/// </summary>
public sealed class ClassicTimeCycle
{
    // Keyframes by weather name, case-insensitive.
    private readonly Dictionary<string, ClassicTimeKey[]> _weathers;

    /// <summary>Game the file belongs to.</summary>
    public ClassicGame Game { get; }

    /// <summary>Weathers in the file's order.</summary>
    public IReadOnlyList<string> Weathers { get; }

    private ClassicTimeCycle(ClassicGame game, List<(string Name, ClassicTimeKey[] Keys)> weathers)
    {
        Game = game;
        _weathers = new(StringComparer.OrdinalIgnoreCase);
        // A repeated weather name keeps its first keys, while Weathers still lists every
        // occurrence.
        foreach (var (name, keys) in weathers) _weathers.TryAdd(name, keys);
        Weathers = weathers.Select(w => w.Name).ToList();
    }

    /// <summary>Whether the file has the weather.</summary>
    public bool Has(string weather) => _weathers.ContainsKey(weather);

    /// <summary>Charge <c>data\timecyc.dat</c>.</summary>
    public static ClassicTimeCycle? Load(ClassicFileSystem files, ClassicGame game)
    {
        var raw = files.ReadFile(@"data\timecyc.dat");
        return raw is null ? null : Parse(Encoding.ASCII.GetString(raw), game);
    }

    /// <summary>
    /// Parses the text of "timecyc.dat". A line is a keyframe; in San Andreas a comment
    /// of four slashes names the weather of the following block.
    /// </summary>
    public static ClassicTimeCycle Parse(string text, ClassicGame game)
    {
        bool sanAndreas = game == ClassicGame.SanAndreas;

        // Minimum number of values on a keyframe line.
        int fields = game switch { ClassicGame.Gta3 => 26, ClassicGame.ViceCity => 35, _ => 29 };

        var weathers = new List<(string, ClassicTimeKey[])>();
        var keys = new List<ClassicTimeKey>();
        var name = "";

        // Adds the keys gathered so far as one weather, named by the last four-slash comment or
        // else by its position in the game's weather order, then resets both; an empty block is
        // skipped.
        void Close()
        {
            if (keys.Count > 0)
                weathers.Add(((name.Length > 0 ? name : OrderName(game, weathers.Count)), keys.ToArray()));
            keys.Clear();
            name = "";
        }

        foreach (var raw in text.Split('\n'))
        {
            var line = raw.Trim();
            if (line.StartsWith("//", StringComparison.Ordinal))
            {
                // San Andreas writes its weather above each block with four slashes.
                if (sanAndreas && line.StartsWith("////", StringComparison.Ordinal))
                {
                    var candidate = line.TrimStart('/').Trim();
                    // Only a comment of letters, digits and underscores names a weather, so
                    // ordinary comment text after four slashes does not start a block.
                    if (candidate is { Length: > 0 } && candidate.All(c => char.IsAsciiLetterOrDigit(c) || c == '_'))
                    {
                        Close();
                        name = candidate;
                    }
                }
                continue;
            }

            var fields_ = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            // Lines with too few values are skipped, as are lines with any non-numeric field, so
            // headers and blank lines never count as keyframes.
            if (fields_.Length < fields) continue;

            var values = new float[fields_.Length];
            var numeric = true;
            for (var f = 0; f < fields_.Length && numeric; f++)
                numeric = float.TryParse(fields_[f], NumberStyles.Float, CultureInfo.InvariantCulture, out values[f]);
            if (!numeric) continue;

            var at = keys.Count;
            // San Andreas keys take their hours from SanAndreasHours by position, and any extra
            // key is placed at 23; other games use one key per hour.
            keys.Add(ToKey(values, game, sanAndreas ? (at < SanAndreasHours.Length ? SanAndreasHours[at] : 23) : at));
            // A weather closes once it has its full count of keys, 8 for San Andreas and 24
            // otherwise, so unnamed blocks split by count.
            if (keys.Count == (sanAndreas ? SanAndreasHours.Length : 24)) Close();
        }
        Close();

        return new(game, weathers);
    }

    private static string OrderName(ClassicGame game, int index)
    {
        var order = game == ClassicGame.ViceCity ? ViceCityWeathers
            : game == ClassicGame.Gta3 ? Gta3Weathers : [];
        return index < order.Length ? order[index] : $"{index}";
    }

    private static ClassicTimeKey ToKey(float[] v, ClassicGame game, float hour)
    {
        Vector3 C(int at) => new Vector3(v[at], v[at + 1], v[at + 2]) / 255f;

        return game switch
        {
            // Ambient, directional, sky top and bottom, sun core; far clip, fog start, shadow.
            ClassicGame.Gta3 => new(hour, C(0), C(0), C(3), C(6), C(9), C(12), v[24], v[25], v[21] / 255f),
            // Ambient, object ambient, directional after the blurred ambients, sky top and bottom, sun core;
            // far clip, fog start, shadow.
            ClassicGame.ViceCity => new(hour, C(0), C(3), C(12), C(15), C(18), C(21), v[33], v[34], v[30] / 255f),
            // Ambient, object ambient, directional, sky top and bottom, sun core; far clip, fog start, shadow.
            _ => new(hour, C(0), C(3), C(6), C(9), C(12), C(15), v[27], v[28], v[24] / 255f),
        };
    }

    /// <summary>Color/sky/distance state of a weather at an hour of the clock.</summary>
    public ClassicTimeKey Sample(string weather, float hour)
    {
        // An unknown weather falls back to the first weather in the file; with no weathers, a
        // default key is returned.
        if (!_weathers.TryGetValue(weather, out var keys)) _ = _weathers.TryGetValue(_weathers.Count > 0 ? Weathers[0] : "", out keys);
        if (keys is not { Length: > 0 }) return default;

        // Wrap the hour into [0, 24).
        hour = (hour % 24 + 24) % 24;

        // b is the last key at or before the hour and a the next one, wrapping past midnight; in
        // San Andreas at hour 21, b is 20 and a is 22, so the weight is 0.5.
        var next = Array.FindIndex(keys, k => k.Hour > hour);
        var a = next < 0 ? keys[0] : keys[next];
        var b = next >= 0 ? (next == 0 ? keys[^1] : keys[next - 1]) : keys[^1];
        var span = (a.Hour - b.Hour + 24) % 24;
        // A zero span, as with a single key, gives weight 0 and just the earlier key.
        var weight = span <= 0 ? 0 : ((hour - b.Hour + 24) % 24) / span;

        var blended = Blend(b, a, weight);
        // The reported hour is the wrapped one asked for, not a blend of the two key hours.
        blended = blended with { Hour = hour };
        return blended;
    }

    /// <summary>Blend between <c>a</c> and <c>b</c> by <c>t</c>, each value.</summary>
    public static ClassicTimeKey Blend(ClassicTimeKey a, ClassicTimeKey b, float t) => new(
        float.Lerp(a.Hour, b.Hour, t), Vector3.Lerp(a.Ambient, b.Ambient, t),
        Vector3.Lerp(a.AmbientObjects, b.AmbientObjects, t), Vector3.Lerp(a.Directional, b.Directional, t),
        Vector3.Lerp(a.SkyTop, b.SkyTop, t), Vector3.Lerp(a.SkyBottom, b.SkyBottom, t), Vector3.Lerp(a.SunCore, b.SunCore, t),
        float.Lerp(a.FarClip, b.FarClip, t), float.Lerp(a.FogStart, b.FogStart, t), float.Lerp(a.Shadow, b.Shadow, t));

    /// <summary>The clear weather at a position.</summary>
    public string SunnyWeatherAt(Vector3 position) => WeatherAt(position, ClassicSky.Sunny);

    /// <summary>The file's weather for a sky at a position, falling back to clear weather, then to the first weather.</summary>
    public string WeatherAt(Vector3 position, ClassicSky sky)
    {
        string[] order;
        if (Game != ClassicGame.SanAndreas)
        {
            order = sky switch
            {
                ClassicSky.ExtraSunny => ["EXTRASUNNY", "SUNNY"],
                ClassicSky.Cloudy => ["CLOUDY", "SUNNY"],
                ClassicSky.Rainy => ["RAINY", "SUNNY"],
                ClassicSky.Foggy => ["FOGGY", "SUNNY"],
                ClassicSky.Storm => ["HURRICANE", "RAINY", "SUNNY"],
                _ => ["SUNNY"],
            };
        }
        else
        {
            var area = SanAndreasArea(position);
            var clear = "SUNNY_" + area;
            order = sky switch
            {
                ClassicSky.ExtraSunny => ["EXTRASUNNY_" + area, clear],
                ClassicSky.Smog => [area == "LA" ? "SUNNY_SMOG_LA" : clear, clear],
                ClassicSky.Cloudy => ["CLOUDY_" + area, "CLOUDY_COUNTRYSIDE", clear],
                ClassicSky.Rainy or ClassicSky.Storm => ["RAINY_" + area, "RAINY_COUNTRYSIDE", "RAINY_SF", clear],
                ClassicSky.Foggy => [area == "DESERT" ? "SANDSTORM_DESERT" : "FOGGY_" + area, "FOGGY_SF", clear],
                _ => [clear],
            };
        }

        // Returns the first candidate the file has, then the first weather of the file, then an
        // empty string.
        return order.FirstOrDefault(Has) ?? (Weathers.Count > 0 ? Weathers[0] : "");
    }

    // Weather zone of a San Andreas position: boxes for the cities, the desert to the north,
    // the countryside elsewhere.
    private static string SanAndreasArea(Vector3 position)
    {
        var x = position.X;
        var y = position.Y;
        // Boxes are tested in order, so a point in two boxes takes the first.
        return x > 44 && y < -768 ? "LA"
            : x < -1213 && y > -1115 && y < 1659 ? "SF"
            : x > 869 && y > 596 ? "VEGAS"
            : y > 596 ? "DESERT" : "COUNTRYSIDE";
    }

    // Start hours of San Andreas' keyframes.
    private static readonly float[] SanAndreasHours = [0, 5, 6, 7, 12, 19, 20, 22];
    private static readonly string[] Gta3Weathers = ["SUNNY", "CLOUDY", "RAINY", "FOGGY"];
    private static readonly string[] ViceCityWeathers =
        ["SUNNY", "CLOUDY", "RAINY", "FOGGY", "EXTRASUNNY", "HURRICANE", "EXTRACOLOURS"];
}
