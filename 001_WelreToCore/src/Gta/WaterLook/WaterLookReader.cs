/*
 * Fills a WaterMap's colour maps and tiling patterns from texture dictionaries. Load opens each
 * graphics dictionary through the supplied callback. It then pairs each tuning file's fog
 * rectangle with its named colour texture, and reduces further named textures to chosen channels.
 * LookUp decodes a texture into RGBA, and FogArea reads the fog rectangle. Read failures are
 * recorded in map.Errors or simply yield null.
 */
using System.Numerics;
using System.Xml;
using CodeWalker.GameFiles;
using CodeWalker.Utils;

namespace WelreTo.Core.Gta.WaterLook;

public static class WaterLookReader
{
    /// <summary>
    /// Dictionaries are kept in this order, and LookUp returns the first one that decodes the
    /// texture, so an entry earlier in the list wins over a later one.
    /// </summary>
    static readonly string[] GraphicsFiles =
    {
        @"update\update.rpf\x64\textures\graphics.ytd",
        @"x64a.rpf\textures\graphics.ytd",
    };

    /// <summary>
    /// Each tuning file is paired with the name of the texture that holds its colours.
    /// </summary>
    static readonly (string File, string Dict)[] ColorFiles =
    {
        (@"common.rpf\data\watertune.xml", "waterfog"),
        (@"update\update.rpf\common\data\watertune_heistisland.xml", "waterfog_h4"),
    };

    public static void Load(Func<string, CodeWalker.GameFiles.YtdFile?> ytd, Func<string, byte[]?> read, WaterMap map)
    {
        var dicts = new List<CodeWalker.GameFiles.YtdFile>();
        foreach (var path in GraphicsFiles)
        {
            try
            {
                var f = ytd(path);
                if (f != null) dicts.Add(f);
            }
            catch (Exception e) { map.Errors.Add(path + " : " + e.Message); }
        }

        foreach (var (file, xmlDict) in ColorFiles)
        {
            var xml = ReadOrNull(read, file);
            // A tuning file without a valid fog rectangle adds no colour map, even when its
            // texture exists.
            var area = FogArea(xml);
            if (area is null) continue;
            var tex = LookUp(dicts, xmlDict, out int w, out int h);
            if (tex != null) map.ColorMaps.Add(new WaterColorMap(w, h, tex, area.Value));
        }

        // Channel indices refer to LookUp's RGBA order: 0 is red, 1 green, 3 alpha. Ripples keep
        // alpha then green, in that order.
        map.Caustics = Pattern("caustic", 0);
        map.OceanWaves = Pattern("oceanwaves", 0);
        map.ShoreWaves = Pattern("shorewaves", 0);
        map.Ripples = Pattern("waterbump", 3, 1);
        map.Foam = Pattern("waterfoam", 1);

        // Interleaves the chosen channels per pixel. For Ripples (channels 3, 1), pixel px stores
        // alpha at planes[px*2] and green at planes[px*2+1].
        WaterPattern? Pattern(string name, params int[] channels)
        {
            var rgba = LookUp(dicts, name, out int width, out int height);
            if (rgba is null) return null;
            var planes = new byte[width * height * channels.Length];
            for (int px = 0; px < width * height; px++)
                for (int c = 0; c < channels.Length; c++)
                    planes[px * channels.Length + c] = rgba[px * 4 + channels[c]];
            return new WaterPattern(width, height, channels.Length, planes);
        }
    }

    static byte[]? ReadOrNull(Func<string, byte[]?> read, string file)
    {
        // Any exception from the callback is treated as a missing file.
        try { return read(file); } catch { return null; }
    }

    static byte[]? LookUp(List<CodeWalker.GameFiles.YtdFile> dicts, string name, out int w, out int h)
    {
        // Width and height stay 0 when no dictionary yields the texture; the name is hashed in
        // lowercase.
        w = h = 0;
        uint hash = JenkHash.GenHash(name.ToLowerInvariant());
        foreach (var d in dicts)
        {
            var tex = d.TextureDict?.Lookup(hash);
            if (tex == null) continue;
            try
            {
                var bgra = DDSIO.GetPixels(tex, 0);
                w = tex.Width;
                h = tex.Height;
                var rgba = new byte[w * h * 4];
                // Copies only as many pixels as both buffers hold, so if the decoded data is
                // short, the remaining RGBA bytes stay zero. Bytes 0 and 2 swap to turn BGRA into
                // RGBA.
                for (int i = Math.Min(bgra.Length / 4, w * h), px = 0; px < i; px++)
                {
                    rgba[px * 4 + 0] = bgra[px * 4 + 2];
                    rgba[px * 4 + 1] = bgra[px * 4 + 1];
                    rgba[px * 4 + 2] = bgra[px * 4 + 0];
                    rgba[px * 4 + 3] = bgra[px * 4 + 3];
                }
                return rgba;
            }
            catch { }
        }
        return null;
    }

    /// <summary>
    /// Returns (minX, minY, maxX, maxY) from the FogMin and FogMax elements. Elements without
    /// parseable x and y are skipped, and later ones overwrite earlier ones. Example: min (0,0) and
    /// max (100,50) give (0,0,100,50). Malformed XML, a missing element, or a max not strictly
    /// above the min on both axes gives null.
    /// </summary>
    public static Vector4? FogArea(byte[]? xml)
    {
        if (xml == null) return null;
        Vector2? min = null, max = null;
        try
        {
            using var reader = XmlReader.Create(new MemoryStream(xml), new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore });
            while (reader.Read())
            {
                if (reader.NodeType != XmlNodeType.Element || reader.Name is not ("FogMin" or "FogMax")) continue;
                if (!float.TryParse(reader.GetAttribute("x"), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float x)) continue;
                if (!float.TryParse(reader.GetAttribute("y"), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float y)) continue;
                if (reader.Name == "FogMin") min = new Vector2(x, y);
                else max = new Vector2(x, y);
            }
        }
        catch (XmlException) { return null; }
        return min is { } a && max is { } b && b.X > a.X && b.Y > a.Y ? new Vector4(a.X, a.Y, b.X, b.Y) : null;
    }
}
