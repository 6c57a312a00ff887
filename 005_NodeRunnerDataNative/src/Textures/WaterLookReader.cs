/*
 * Builds the water look of a WaterMap from the game files. Load first reads each graphics texture
 * dictionary that exists, in GraphicsFiles order, and records read failures in map.Errors instead
 * of stopping. It then adds one colour map per settings file whose fog area parses and whose
 * colour texture decodes. Finally it cuts five pattern textures down to the channels it needs. The
 * local functions share the dictionaries list, so its order decides which copy of a same-named
 * texture is used. FogArea is a separate XML parser that Load calls once per settings file.
 */
using System.Globalization;
using System.Numerics;
using System.Xml;
using NodeRunner.Data.FileSystem;
using NodeRunner.Data.Hashing;
using NodeRunner.Data.Textures;
using NodeRunner.Data.Water;

namespace NodeRunner.Data.Native.Textures;

public static class WaterLookReader
{
    // Dictionnaires de textures contenant les motifs de l'eau ; l'update passe
    // en premier.
    private static readonly string[] GraphicsFiles =
    {
        @"update\update.rpf\x64\textures\graphics.ytd",
        @"x64a.rpf\textures\graphics.ytd",
    };

    // Fichier de réglages d'eau et nom de la texture de couleur associée.
    private static readonly (string SettingsFile, string ColorTexture)[] ColorFiles =
    {
        (@"common.rpf\data\watertune.xml", "waterfog"),
        (@"update\update.rpf\common\data\watertune_heistisland.xml", "waterfog_h4"),
    };

    /// <summary>
    /// Mutates map: it appends to Errors and ColorMaps and overwrites the five pattern properties,
    /// which become null when their texture is absent or cannot be decoded.
    /// </summary>
    public static void Load(IGameFileSystem files, WaterMap map)
    {
        var ytd = new YtdReader(files);
        var dictionaries = new List<IReadOnlyDictionary<uint, TextureData>>();
        foreach (var file in GraphicsFiles)
        {
            try
            {
                // A missing file is skipped silently; only the three caught exception types are
                // turned into errors, and any other exception propagates out of Load.
                if (files.FileExists(file)) dictionaries.Add(ytd.ReadTextures(file));
            }
            catch (Exception e) when (e is InvalidDataException or IOException or ArgumentException)
            {
                // Un graphics.ytd illisible ne masque pas l'autre.
                map.Errors.Add(file + " : " + e.Message);
            }
        }

        foreach (var (settingsFile, textureName) in ColorFiles)
        {
            // A null settings file, or one with no valid FogMin/FogMax pair, yields null here, and
            // that colour map is skipped.
            var fog = FogArea(files.ReadFile(settingsFile));
            if (fog is null) continue;
            var color = DecodeTexture(textureName, out var texture);
            if (color is not null && texture is not null)
            {
                map.ColorMaps.Add(new WaterColorMap(texture.Width, texture.Height, color, fog.Value));
            }
        }

        // Each array lists source byte indices within a 4-byte decoded texel, in output order.
        // Ripples keeps bytes 3 then 1, so each output texel is two bytes.
        map.Caustics = ReadPattern("caustic", new[] { 0 });
        map.OceanWaves = ReadPattern("oceanwaves", new[] { 0 });
        map.ShoreWaves = ReadPattern("shorewaves", new[] { 0 });
        map.Ripples = ReadPattern("waterbump", new[] { 3, 1 });
        map.Foam = ReadPattern("waterfoam", new[] { 1 });

        // Décompresse la première texture portant ce nom, dans l'ordre des
        // archives : l'update prime sur les archives de base.
        byte[]? DecodeTexture(string name, out TextureData? found)
        {
            found = null;
            foreach (var dictionary in dictionaries)
            {
                // A texture whose format TextureCodec cannot decode is passed over, so an
                // undecodable copy in the update dictionary falls back to the base one.
                if (!dictionary.TryGetValue(Joaat.Hash(name), out var texture)) continue;
                if (!TextureCodec.CanDecode(texture.Format)) continue;
                found = texture;
                return TextureCodec.Decode(texture);
            }
            return null;
        }

        // Les pixels décodés occupent quatre octets par texel ; seuls les
        // canaux demandés sont gardés, dans l'ordre donné.
        WaterPattern? ReadPattern(string name, int[] channels)
        {
            var bytes = DecodeTexture(name, out var texture);
            if (bytes is null || texture is null) return null;
            // Example: a 256×256 texture with channels {3, 1} gives 65536 texels and a 131072-byte
            // buffer, where selected[2i] = bytes[4i+3] and selected[2i+1] = bytes[4i+1].
            var pixels = texture.Width * texture.Height;
            var selected = new byte[pixels * channels.Length];
            for (var i = 0; i < pixels; i++)
                for (var channel = 0; channel < channels.Length; channel++)
                    selected[i * channels.Length + channel] = bytes[i * 4 + channels[channel]];
            return new WaterPattern(texture.Width, texture.Height, channels.Length, selected);
        }
    }

    // Zone couverte par la couleur de l'eau : FogMin et FogMax des réglages.
    public static Vector4? FogArea(byte[]? xml)
    {
        if (xml is null) return null;
        Vector2? low = null;
        Vector2? high = null;
        try
        {
            using var stream = new MemoryStream(xml);
            // DTDs are ignored; a malformed document raises XmlException, and the catch below
            // turns it into null.
            using var reader = XmlReader.Create(stream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore });
            while (reader.Read())
            {
                // Element names are matched exactly and case-sensitively. A later FogMin or FogMax
                // overwrites an earlier one.
                if (reader.NodeType != XmlNodeType.Element
                    || reader.Name is not ("FogMin" or "FogMax")) continue;
                // An element with a missing or non-numeric x or y is ignored, not treated as an
                // error; numbers are parsed with the invariant culture.
                if (!float.TryParse(reader.GetAttribute("x"), NumberStyles.Float, CultureInfo.InvariantCulture, out var x) ||
                    !float.TryParse(reader.GetAttribute("y"), NumberStyles.Float, CultureInfo.InvariantCulture, out var y))
                {
                    continue;
                }
                if (reader.Name == "FogMin") low = new Vector2(x, y);
                else high = new Vector2(x, y);
            }
        }
        catch (XmlException)
        {
            return null;
        }
        // Both corners must be present and max must exceed min strictly on each axis. FogMin
        // (-4000, -4000) with FogMax (4500, 8000) gives (-4000, -4000, 4500, 8000); an equal X
        // gives null.
        if (low is not { } a || high is not { } b || b.X <= a.X || b.Y <= a.Y) return null;
        return new Vector4(a.X, a.Y, b.X, b.Y);
    }
}
