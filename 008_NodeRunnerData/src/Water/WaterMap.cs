using System.Globalization;
using System.IO;
using System.Numerics;
using System.Xml;
using NodeRunner.Data.FileSystem;

namespace NodeRunner.Data.Water;

/// <summary>
/// The water map consulted by the sea test: flat quads at a fixed height, calming rectangles and sloped
/// waves, read from the game's water files. A point beyond the box the base map's quads span lies on the
/// open sea and takes the ocean level.
/// </summary>
public sealed class WaterMap
{
    /// <summary>Both files the game reads, base map then the Cayo Perico update of it.</summary>
    public static readonly string[] WaterFiles =
    [
        @"common.rpf\data\levels\gta5\water.xml",
        @"update\update.rpf\common\data\levels\gta5\water_heistisland.xml",
    ];

    public List<WaterQuad> Quads { get; } = new();
    public List<WaterCalming> Calming { get; } = new();
    public List<WaterWave> Waves { get; } = new();

    /// <summary>The <c>&lt;ColorMaps&gt;</c> rows (the foam palette).</summary>
    public List<WaterColorMap> ColorMaps { get; } = new();

    /// <summary>Errors recorded while loading.</summary>
    public List<string> Errors { get; } = new();

    /// <summary>The XY box the base map's quads span; beyond it lies the open sea.</summary>
    public Vector4 OceanBounds { get; set; }

    /// <summary>Height of the open sea.</summary>
    public float OceanHeight { get; set; }

    /// <summary>Caustics pattern drawn on the sea surface.</summary>
    public WaterPattern? Caustics { get; set; }

    /// <summary>The ocean swell drawn on the open sea.</summary>
    public WaterPattern? OceanWaves { get; set; }

    /// <summary>The shore-band swell.</summary>
    public WaterPattern? ShoreWaves { get; set; }

    /// <summary>Authored ripple field sampled by the water shader.</summary>
    public WaterPattern? Ripples { get; set; }

    /// <summary>Procedural-foam tuning.</summary>
    public WaterPattern? Foam { get; set; }

    /// <summary>
    /// Height of the water surface at a point. The highest quad under the point wins; with no quad, a point
    /// outside the ocean box takes the ocean height. Anything else returns null : nothing is sampled.
    /// </summary>
    public float? HeightAt(float x, float y)
    {
        // Stays null when no quad covers the point and the point lies inside the ocean box.
        float? height = null;

        foreach (var quad in Quads)
        {
            if (!quad.Contains(x, y))
                continue;

            // A later quad replaces the height only when strictly higher, so among equal heights
            // the first one listed is kept.
            if (height.HasValue && !(quad.Z > height.Value))
                continue;

            height = quad.Z;
        }

        // A zero box means the base map had no quads or never loaded, and then no point counts as
        // open sea.
        if (!height.HasValue && OceanBounds != Vector4.Zero)
        {
            // Beyond the box the base map's quads span : the open sea.
            if (x < OceanBounds.X || y < OceanBounds.Y || x > OceanBounds.Z || y > OceanBounds.W)
                height = OceanHeight;
        }

        return height;
    }

    /// <summary>
    /// Loads the base map and the update's file, adding the rows of both. Only the base map measures the
    /// ocean box.
    /// </summary>
    public static WaterMap Load(IGameFileSystem files)
    {
        var map = new WaterMap();

        // The file index decides the roles: index 0 is the base map, which alone sets the box and
        // alone reports a missing file.
        for (var file = 0; file < WaterFiles.Length; file++)
        {
            var path = WaterFiles[file];
            var data = files.ReadFile(path);
            if (data is null)
            {
                // Only the base map is mandatory.
                if (file == 0)
                    map.Errors.Add($"{path} : fichier introuvable");
                continue;
            }

            try
            {
                // Everything is parsed before anything is added, so a file that throws partway
                // adds none of its rows.
                var (quads, calming, waves) = Read(new MemoryStream(data));
                if (file == 0)
                {
                    // The bounds of the base map's quads measure the sea. The update holds only the Cayo
                    // lot and would shrink the box to that island alone.
                    map.OceanBounds = BoundsOf(quads);
                }

                // Rows from the update are appended after the base map's, so on equal heights the
                // base map's quad wins in HeightAt.
                map.Quads.AddRange(quads);
                map.Calming.AddRange(calming);
                map.Waves.AddRange(waves);
            }
            catch (XmlException ex)
            {
                // A bad file loses its water, it does not lose the map.
                map.Errors.Add($"{path} : {ex.Message}");
            }
        }

        return map;
    }

    /// <summary>Reads the <c>&lt;WaterQuads&gt;</c> rows out of a water xml.</summary>
    public static List<WaterQuad> Parse(Stream xml)
    {
        return Read(xml).Quads;
    }

    /// <summary>Reads one water xml into its three lists : quads at a height, calming rectangles, sloped waves.</summary>
    public static (List<WaterQuad> Quads, List<WaterCalming> Calming, List<WaterWave> Waves) Read(Stream xml)
    {
        var quads = new List<WaterQuad>();
        var calming = new List<WaterCalming>();
        var waves = new List<WaterWave>();

        using var reader = XmlReader.Create(xml, new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Ignore,
            IgnoreWhitespace = true,
        });

        // Which list the current <Item> rows belong to.
        string? list = null;

        while (reader.Read())
        {
            if (reader.NodeType != XmlNodeType.Element)
                continue;

            if (reader.Name is "WaterQuads" or "CalmingQuads" or "WaveQuads")
                list = reader.Name;
            else if (reader.Name == "Item" && list is not null)
            {
                // Every field is an element of its own with a value attribute, in no fixed order. Each
                // entry lives in a subtree of its own : a flat GetAttribute("value") at the Item level
                // would find none of them, since every attribute belongs to a child element.
                var values = new Dictionary<string, string>();
                using (var fields = reader.ReadSubtree())
                {
                    // Moves the subtree reader onto the Item itself, so the loop that follows sees
                    // only its children.
                    fields.Read();
                    while (fields.Read())
                    {
                        if (fields.NodeType != XmlNodeType.Element)
                            continue;

                        // A child with no value attribute is skipped, and a repeated field name
                        // keeps its last value.
                        var field = fields.GetAttribute("value");
                        if (field is not null)
                            values[fields.Name] = field;
                    }
                }

                // A missing or unparsable field reads as 0, so a row with no minX and maxX becomes
                // a zero-width quad at 0.
                float Get(string name)
                {
                    return values.TryGetValue(name, out var value)
                        && float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) ? number : 0f;
                }

                // Only the three list names ever set list, so the default branch handles
                // WaveQuads.
                switch (list)
                {
                    case "WaterQuads":
                        // Invisible rows are skipped.
                        if (values.TryGetValue("IsInvisible", out var invisible) && invisible.Equals("true", StringComparison.OrdinalIgnoreCase))
                            break;

                        // An unknown Type is not an error, it is a quad that still stands up as water.
                        var kind = (int)Get("Type");
                        quads.Add(new WaterQuad(Get("minX"), Get("maxX"), Get("minY"), Get("maxY"), Get("z"),
                            Enum.IsDefined((WaterQuadShape)kind) ? (WaterQuadShape)kind : default));
                        break;

                    case "CalmingQuads":
                        // Dampening is held to 0..1, so 1.5 reads as 1 and -0.2 as 0.
                        calming.Add(new WaterCalming(Get("minX"), Get("maxX"), Get("minY"), Get("maxY"), Math.Clamp(Get("fDampening"), 0f, 1f)));
                        break;

                    default:
                        // A zero direction is read as pitched forward rather than as a wave that goes nowhere.
                        var direction = new Vector2(Get("XDirection"), Get("YDirection"));
                        // Lengths whose square is 1e-6 or less, or NaN, take the X axis; for
                        // example (3, 4) normalizes to (0.6, 0.8).
                        if (!(direction.LengthSquared() > 1e-6f))
                            direction = Vector2.UnitX;
                        else
                            direction = Vector2.Normalize(direction);

                        // A negative amplitude is not a wave, it would slope the quad the wrong way.
                        waves.Add(new WaterWave(Get("minX"), Get("maxX"), Get("minY"), Get("maxY"),
                            MathF.Max(Get("Amplitude"), 0f), direction));
                        break;
                }
            }
        }

        return (quads, calming, waves);
    }

    /// <summary>The XY box the quads span, or zero when there are none.</summary>
    private static Vector4 BoundsOf(List<WaterQuad> quads)
    {
        if (quads.Count == 0)
            return Vector4.Zero;

        return new Vector4(
            quads.Min(q => q.MinX),
            quads.Min(q => q.MinY),
            quads.Max(q => q.MaxX),
            quads.Max(q => q.MaxY));
    }
}
