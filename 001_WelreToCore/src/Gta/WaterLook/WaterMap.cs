/*
 * Holds water geometry parsed from the level water XML files, plus textures that other code
 * attaches. Load reads each file through a callback. Only the first file sets the ocean bounds and
 * reports itself when missing. Read streams the XML, tracking the current list section and
 * gathering each Item's child value attributes into calming, wave or drawable quad records.
 * HeightAt answers point queries from the quads, falling back to the ocean height outside the
 * bounds.
 */
using System.Numerics;
using System.Xml;

namespace WelreTo.Core.Gta.WaterLook;

public sealed class WaterMap
{
    public List<WaterQuad> Quads { get; } = new();
    public List<WaterCalming> Calming { get; } = new();
    public List<WaterWave> Waves { get; } = new();
    public List<WaterColorMap> ColorMaps { get; } = new();
    public Vector4 OceanBounds { get; set; }
    public float OceanHeight { get; set; }
    public WaterPattern? Caustics { get; set; }
    public WaterPattern? OceanWaves { get; set; }
    public WaterPattern? ShoreWaves { get; set; }
    public WaterPattern? Ripples { get; set; }
    public WaterPattern? Foam { get; set; }
    public List<string> Errors { get; } = new();

    /// <summary>
    /// Returns the highest Z among the quads containing the point. With no such quad, it returns
    /// OceanHeight only if the point lies outside non-zero OceanBounds, and null otherwise.
    /// Example: bounds (-4000,-4000,4500,8000) and x = 5000 give OceanHeight.
    /// </summary>
    public float? HeightAt(float x, float y)
    {
        float? best = null;
        foreach (var quad in Quads)
        {
            if (!quad.Contains(x, y)) continue;
            if (best is null || quad.Z > best) best = quad.Z;
        }
        if (best is null && OceanBounds != Vector4.Zero &&
            (x < OceanBounds.X || y < OceanBounds.Y || x > OceanBounds.Z || y > OceanBounds.W))
            return OceanHeight;
        return best;
    }

    /// <summary>
    /// Only the first file's quads define OceanBounds, and only its absence is reported as an
    /// error.
    /// </summary>
    public static readonly string[] WaterFiles =
    {
        @"common.rpf\data\levels\gta5\water.xml",
        @"update\update.rpf\common\data\levels\gta5\water_heistisland.xml",
    };

    public static WaterMap Load(Func<string, byte[]?> read)
    {
        var map = new WaterMap();
        for (int i = 0; i < WaterFiles.Length; i++)
        {
            var file = WaterFiles[i];
            byte[]? data;
            // Any exception from the read callback counts as a missing file.
            try { data = read(file); } catch { data = null; }
            if (data == null) { if (i == 0) map.Errors.Add(file + " : file not found"); continue; }
            try
            {
                var (quads, calming, waves) = Read(new MemoryStream(data));
                if (i == 0) map.OceanBounds = BoundsOf(quads);
                map.Quads.AddRange(quads);
                map.Calming.AddRange(calming);
                map.Waves.AddRange(waves);
            }
            catch (XmlException e) { map.Errors.Add(file + " : " + e.Message); }
        }
        return map;
    }

    /// <summary>The quads only, in file order.</summary>
    public static List<WaterQuad> Parse(Stream xml) => Read(xml).Quads;

    public static (List<WaterQuad> Quads, List<WaterCalming> Calming, List<WaterWave> Waves) Read(Stream xml)
    {
        var quads = new List<WaterQuad>();
        var calming = new List<WaterCalming>();
        var waves = new List<WaterWave>();

        using var reader = XmlReader.Create(xml, new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, IgnoreWhitespace = true });

        // Holds the last section element seen and is never reset: Items before any section are
        // ignored, and later Items count under the latest section.
        string list = "";
        while (reader.Read())
        {
            if (reader.NodeType != XmlNodeType.Element) continue;

            if (reader.Name is "WaterQuads" or "CalmingQuads" or "WaveQuads") { list = reader.Name; continue; }
            if (reader.Name != "Item" || list.Length == 0) continue;

            var values = new Dictionary<string, string>();
            // The first sub.Read lands on the Item itself, which is skipped. Each descendant
            // element with a value attribute is stored under its element name, and duplicates
            // overwrite. Disposing the subtree leaves the outer reader at the Item's end, so the
            // descendants are not revisited.
            using (var sub = reader.ReadSubtree())
            {
                sub.Read();
                while (sub.Read())
                {
                    if (sub.NodeType != XmlNodeType.Element) continue;
                    var v = sub.GetAttribute("value");
                    if (v != null) values[sub.Name] = v;
                }
            }
            // A missing or unparseable value reads as 0.
            float Get(string name) => values.TryGetValue(name, out var s) && float.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float f) ? f : 0;

            if (list == "CalmingQuads")
            {
                calming.Add(new WaterCalming(
                    Get("minX"), Get("maxX"), Get("minY"), Get("maxY"),
                    Math.Clamp(Get("fDampening"), 0f, 1f)));
                continue;
            }

            if (list == "WaveQuads")
            {
                var d = new Vector2(Get("XDirection"), Get("YDirection"));
                // A zero direction falls back to unit X, and a negative amplitude becomes 0.
                var dir = d.LengthSquared() > 1e-6f ? Vector2.Normalize(d) : Vector2.UnitX;
                waves.Add(new WaterWave(
                    Get("minX"), Get("maxX"), Get("minY"), Get("maxY"),
                    MathF.Max(Get("Amplitude"), 0f), dir));
                continue;
            }

            // Drawable quads only.
            if (values.TryGetValue("IsInvisible", out var inv) && inv.Equals("true", StringComparison.OrdinalIgnoreCase)) continue;
            // The float truncates, so 2.9 becomes 2; a value outside the enum becomes the default
            // shape.
            int type = (int)Get("Type");
            quads.Add(new WaterQuad(
                Get("minX"), Get("maxX"), Get("minY"), Get("maxY"), Get("z"),
                Enum.IsDefined((WaterQuadShape)type) ? (WaterQuadShape)type
                                                     : default));
        }
        return (quads, calming, waves);
    }

    /// <summary>
    /// No quads gives Vector4.Zero, which HeightAt treats as having no ocean bounds.
    /// </summary>
    static Vector4 BoundsOf(List<WaterQuad> quads) => quads.Count == 0 ? Vector4.Zero
        : new(quads.Min(q => q.MinX), quads.Min(q => q.MinY), quads.Max(q => q.MaxX), quads.Max(q => q.MaxY));
}
