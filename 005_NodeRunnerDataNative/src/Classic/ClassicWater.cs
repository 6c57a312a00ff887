/*
 * Loads classic-game water surfaces into a WaterMap. The grid games use a binary grid of level
 * indices, which is merged row by row into rectangular quads, and the ocean height is taken from
 * the most used level. ClassicGame.SanAndreas instead uses a text file: its triangle lines become
 * quads with one corner cut, and its four-corner lines are handed to Gta4Water.Parse. Missing
 * files and InvalidDataException messages are collected in map.Errors instead of being thrown.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Numerics;
using System.Text;
using NodeRunner.Data.Installation;
using NodeRunner.Data.Native.Gta4;
using NodeRunner.Data.Water;

namespace NodeRunner.Data.Native.Classic;

/// <summary>Lecteur des grilles d'eau de GTA III, VC et SanAndreas.</summary>
public static class ClassicWater
{
    public const string GridFile = "data\\waterpro.dat";

    public const string SanAndreasFile = "data\\water.dat";

    private const int Levels = 48;

    private const int Coarse = 64;

    private const int Fine = 128;

    private const float Cell = 32f;

    private const int CornerValues = 7;

    public static WaterMap Load(ClassicFileSystem files, ClassicGame game)
    {
        var map = new WaterMap();
        var name = game == ClassicGame.SanAndreas ? SanAndreasFile : GridFile;
        var bytes = files.ReadFile(name);
        // A missing file is recorded as an error and the map is returned empty.
        if (bytes is null)
        {
            map.Errors.Add($"{name} : fichier introuvable");
            return map;
        }

        try
        {
            // ClassicGame.ViceCity uses a grid origin 400 units lower on X than the other grid
            // games.
            if (game == ClassicGame.SanAndreas)
                ReadSanAndreas(map, Encoding.ASCII.GetString(bytes));
            else
                ReadGrid(
                    map,
                    bytes,
                    game == ClassicGame.ViceCity
                        ? new Vector2(-2448f, -2048f)
                        : new Vector2(-2048f, -2048f));
        }
        catch (InvalidDataException exception)
        {
            map.Errors.Add($"{name} : {exception.Message}");
        }

        return map;
    }

    public static void ReadGrid(WaterMap map, ReadOnlySpan<byte> data, Vector2 origin)
    {
        // The cell table starts at offset 5060 and holds 128 by 128 bytes, so 5060 + 16384 = 21444
        // bytes are required.
        if (data.Length < 21444)
            throw new InvalidDataException("grille d'eau tronquée");

        // The level count is clamped to the range 0 to 48; levels past the count stay 0.
        var levelCount = Math.Clamp(BinaryPrimitives.ReadInt32LittleEndian(data), 0, Levels);
        var levels = new float[Levels];
        for (var i = 0; i < levelCount; i++)
            levels[i] = BinaryPrimitives.ReadSingleLittleEndian(data[(4 + i * 4)..]);

        var cells = data.Slice(5060, Fine * Fine);
        var counts = new int[Levels];
        for (var z = 0; z < Fine; z++)
        {
            for (var x = 0; x < Fine;)
            {
                // Cells are indexed as x * 128 + z, so stepping along x moves 128 bytes at a time
                // through the table.
                var cell = cells[x * Fine + z];
                // A cell with the high bit set, or whose low seven bits name a level past the
                // count, holds no water and is skipped.
                if ((cell & 128) != 0 || (cell & 127) >= levelCount)
                {
                    x++;
                    continue;
                }

                var level = cell & 127;
                var start = x;
                // Adjacent cells holding the same byte merge into one quad; for example, equal
                // cells at x 10 to 12 in row z 3 give X from origin.X + 320 to origin.X + 416 and
                // Y from origin.Y + 96 to origin.Y + 128.
                while (x < Fine && cells[x * Fine + z] == cell)
                    x++;
                counts[level] += x - start;
                map.Quads.Add(new WaterQuad(
                    origin.X + start * Cell,
                    origin.X + x * Cell,
                    origin.Y + z * Cell,
                    origin.Y + (z + 1) * Cell,
                    levels[level], WaterQuadShape.Rectangle));
            }
        }

        map.OceanBounds = new Vector4(
            origin.X,
            origin.Y,
            origin.X + Fine * Cell,
            origin.Y + Fine * Cell);
        // The ocean height is the level covering the most cells, with the lowest index winning
        // ties; with no water cells every count is 0 and levels[0] is used.
        map.OceanHeight = levels[Array.IndexOf(counts, counts.Max())];
    }

    public static void ReadSanAndreas(WaterMap map, string text)
    {
        var complex = new StringBuilder();
        foreach (var line in text.Split('\n'))
        {
            // Splitting on whitespace also drops the carriage return left by the newline split.
            var values = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            // Lines with at least four corners of seven values go to the four-corner parser, lines
            // with three corners become triangles, and shorter lines are ignored.
            if (values.Length >= CornerValues * 4)
            {
                complex.AppendLine(line);
                continue;
            }

            if (values.Length >= CornerValues * 3 && Triangle(values) is { } quad)
                map.Quads.Add(quad);
        }

        map.Quads.AddRange(Gta4Water.Parse(complex.ToString()));
        // Bounds are set only when at least one quad was read, and OceanHeight is not set for this
        // format.
        if (map.Quads.Count > 0)
        {
            map.OceanBounds = new Vector4(
                map.Quads.Min(q => q.MinX),
                map.Quads.Min(q => q.MinY),
                map.Quads.Max(q => q.MaxX),
                map.Quads.Max(q => q.MaxY));
        }
    }

    private static WaterQuad? Triangle(string[] values)
    {
        var points = new Vector3[3];
        for (var i = 0; i < 3; i++)
        {
            // Each corner's x, y and z are the first three of its seven values, starting at
            // positions 0, 7 and 14; any unparsable coordinate drops the triangle.
            if (!TryFloat(values[i * CornerValues], out var x) ||
                !TryFloat(values[i * CornerValues + 1], out var y) ||
                !TryFloat(values[i * CornerValues + 2], out var z))
                return null;
            // x and y are rounded to two decimals so that the corner matching below tolerates
            // small drift.
            points[i] = new Vector3(MathF.Round(x, 2), MathF.Round(y, 2), z);
        }

        var left = points.Min(p => p.X);
        var right = points.Max(p => p.X);
        var bottom = points.Min(p => p.Y);
        var top = points.Max(p => p.Y);
        bool Has(float x, float y) => points.Any(p =>
            MathF.Abs(p.X - x) < .05f && MathF.Abs(p.Y - y) < .05f);
        // A triangle whose bounding box is flat along x or y gives no quad.
        if (right - left < .01f || top - bottom < .01f)
            return null;
        // The shape names the bounding-box corner that no point lies within 0.05 of, checked in
        // the order north-east, south-east, south-west, north-west, so the first missing corner
        // wins.
        WaterQuadShape? shape = !Has(right, top)
                ? WaterQuadShape.WithoutNorthEast
                : !Has(right, bottom)
                    ? WaterQuadShape.WithoutSouthEast
                    : !Has(left, bottom)
                        ? WaterQuadShape.WithoutSouthWest
                        : !Has(left, top)
                            ? WaterQuadShape.WithoutNorthWest
                            : null;
        // The height comes from the third corner only.
        return shape.HasValue
            ? new WaterQuad(left, right, bottom, top, points[2].Z, shape.Value)
            : null;
    }

    private static bool TryFloat(string text, out float value) =>
        float.TryParse(
            text,
            NumberStyles.Float,
            CultureInfo.InvariantCulture,
            out value);
}
