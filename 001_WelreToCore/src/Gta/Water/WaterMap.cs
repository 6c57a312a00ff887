using System.Numerics;
using System.Xml;

namespace WelreTo.Core.Gta.Water;

/// <summary>
/// One entry of the game's water lists. Shape: 0 full quad, 1-4 one of its
/// corner triangles.
/// </summary>
public readonly record struct WaterQuad(float MinX, float MaxX, float MinY, float MaxY, float Z, int Shape);

/// <summary>
/// Which places the game renders as water, by world position. Reads the game's
/// native water XML directly (the WaterQuads lists; CalmingQuads and WaveQuads
/// are skipped).
/// </summary>
public sealed class WaterMap
{
    /// <summary>Bounds of the main water list's quads (min X, min Y, max X, max Y).</summary>
    public Vector4 OceanBounds;

    /// <summary>
    /// Order matters: only the first file's quads set OceanBounds in Load.
    /// </summary>
    public static readonly string[] Files =
    {
        @"common.rpf\data\levels\gta5\water.xml",
        @"update\update.rpf\common\data\levels\gta5\water_heistisland.xml"
    };

    public readonly List<WaterQuad> Quads = new();

    /// <summary>Parses game water lists from uncombined file contents.</summary>
    public static WaterMap Load(Func<string, byte[]> read)
    {
        var m = new WaterMap();
        for (int f = 0; f < Files.Length; f++)
        {
            // A file that fails to read or comes back null is skipped, so the map may hold quads
            // from only one file, or none.
            byte[] bytes; try { bytes = read(Files[f]); } catch { bytes = null; }
            if (bytes == null) continue;
            try
            {
                var quads = Read(new MemoryStream(bytes));
                // OceanBounds is laid out as (minX, minY, maxX, maxY), so Z holds a max X and W a
                // max Y.
                if (f == 0 && quads.Count > 0)
                    m.OceanBounds = new Vector4(
                        quads.Min(x => x.MinX), quads.Min(x => x.MinY),
                        quads.Max(x => x.MaxX), quads.Max(x => x.MaxY));
                m.Quads.AddRange(quads);
            }
            catch { /* one bad file never empties the process */ }
        }
        return m;
    }

    public static List<WaterQuad> Read(Stream xml)
    {
        var quads = new List<WaterQuad>();
        using var r = XmlReader.Create(xml, new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, IgnoreWhitespace = true });
        bool inQuads = false;
        while (r.Read())
        {
            if (r.NodeType != XmlNodeType.Element) continue;
            // Only Item elements after a WaterQuads tag and before a CalmingQuads or WaveQuads tag
            // are read; any later WaterQuads tag turns reading back on.
            if (r.Name == "WaterQuads") { inQuads = true; continue; }
            if (r.Name is "CalmingQuads" or "WaveQuads")
            { inQuads = false; continue; }
            if (r.Name != "Item" || !inQuads) continue;
            using var item = r.ReadSubtree();
            var v = new Dictionary<string, string>();
            // A field that is missing or doesn't parse reads as 0. Invariant culture keeps "1.5"
            // from failing under comma-decimal locales.
            float G(string name) => v.TryGetValue(name, out var s) && float.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var f) ? f : 0f;
            // Moves onto the Item element itself, so the loop below sees only its children.
            item.Read();
            while (item.Read())
            {
                if (item.NodeType != XmlNodeType.Element) continue;
                var val = item.GetAttribute("value");
                // Only child elements with a value attribute count; when a name repeats, the last
                // one wins.
                if (val != null) v[item.Name] = val;
            }
            if (v.TryGetValue("IsInvisible", out var iv) && iv.Equals("true", StringComparison.OrdinalIgnoreCase))
                continue;   // the game draws nothing for it
            // The cast truncates, so 2.7 becomes 2; a value outside 0..4 falls back to 0, the full
            // quad.
            var type = (int)G("Type");
            quads.Add(new WaterQuad(G("minX"), G("maxX"), G("minY"), G("maxY"), G("z"),
                type is >= 0 and <= 4 ? type : 0));
        }
        return quads;
    }

    /// <summary>The water quads as triangles for the scene viewport, plus an
    /// ocean apron at height 0 around the main list's bounds out to
    /// <paramref name="reach"/>.</summary>
    public List<Vector3> Triangles(float reach = 30000f)
    {
        // Worst case is 6 vertices per full quad, plus 24 for the four apron strips.
        var t = new List<Vector3>(Quads.Count * 6 + 24);
        void Quad(float x0, float x1, float y0, float y1, float z, int shape)
        {
            var a = new Vector3(x0, y0, z); var b = new Vector3(x1, y0, z);
            var c = new Vector3(x0, y1, z); var d = new Vector3(x1, y1, z);
            switch (shape)
            {
                case 1: t.Add(a); t.Add(b); t.Add(c); break;
                case 2: t.Add(a); t.Add(d); t.Add(c); break;
                case 3: t.Add(b); t.Add(d); t.Add(c); break;
                case 4: t.Add(a); t.Add(b); t.Add(d); break;
                // A full quad is split into two triangles, (a,b,c) and (c,b,d), along the diagonal
                // from b to c.
                default: t.Add(a); t.Add(b); t.Add(c); t.Add(c); t.Add(b); t.Add(d); break;
            }
        }
        foreach (var q in Quads) Quad(q.MinX, q.MaxX, q.MinY, q.MaxY, q.Z, q.Shape);
        // Closing ocean apron around the main water bounds.
        if (OceanBounds != Vector4.Zero)
        {
            var o = OceanBounds; var R = reach;
            // The south and north strips span the full width; the west and east strips fill only
            // the band between them, so the strips do not overlap. If reach is smaller than the
            // bounds, strips flip and can overlap.
            Quad(-R, R, -R, o.Y, 0, 0);           // south strip
            Quad(-R, R, o.W, R, 0, 0);            // north strip
            Quad(-R, o.X, o.Y, o.W, 0, 0);        // west strip
            Quad(o.Z, R, o.Y, o.W, 0, 0);         // east strip
        }
        return t;
    }
}
