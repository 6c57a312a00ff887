/*
 * Reads water.dat into a WaterMap of axis-aligned rectangles. A line with at least 28
 * whitespace-separated values is read as four corners of seven values each, of which the x, y and
 * height are used. The corners are reduced to their bounding rectangle at the height of the last
 * corner. Parse cuts each new rectangle against earlier ones at the same height (within 0.01), so
 * rectangles at one height do not overlap by more than that. Load reports a missing file in Errors
 * and sets OceanBounds to the extent of all quads.
 */
using System.Text;
using NodeRunner.Data.Water;

namespace NodeRunner.Data.Native.Gta4
{
    public static class Gta4Water
    {
        public const string WaterFile = @"common\data\water.dat";
        /// <summary>
        /// Values per corner on a line; only the first three of each group are read.
        /// </summary>
        private const int CornerValues = 7;
        private const int Corners = 4;

        public static WaterMap Load(Gta4FileSystem files)
        {
            var map = new WaterMap();
            byte[]? bytes = files.ReadFile(WaterFile);
            if (bytes == null)
            {
                map.Errors.Add(@"common\data\water.dat : fichier introuvable");
                return map;
            }
            map.Quads.AddRange(Parse(Encoding.ASCII.GetString(bytes)));
            // OceanBounds is stored as (minX, minY, maxX, maxY) and is left unset when no quad was
            // parsed.
            if (map.Quads.Count > 0)
                map.OceanBounds = new System.Numerics.Vector4(
                    map.Quads.Min(q => q.MinX),
                    map.Quads.Min(q => q.MinY),
                    map.Quads.Max(q => q.MaxX),
                    map.Quads.Max(q => q.MaxY));
            return map;
        }

        public static List<WaterQuad> Parse(string text)
        {
            var quads = new List<WaterQuad>();
            foreach (string raw in text.Split('\n'))
            {
                string[] fields = raw.Split(
                    (char[]?)null, StringSplitOptions.RemoveEmptyEntries);
                if (fields.Length < CornerValues * Corners)
                    continue;
                float minX = float.MaxValue, maxX = float.MinValue;
                float minY = float.MaxValue, maxY = float.MinValue;
                float z = 0;
                bool ok = true;
                for (int i = 0; i < Corners && ok; i++)
                {
                    ok &= TryFloat(fields[i * CornerValues], out float x);
                    ok &= TryFloat(fields[i * CornerValues + 1], out float y);
                    ok &= TryFloat(fields[i * CornerValues + 2], out float h);
                    minX = MathF.Min(minX, x); maxX = MathF.Max(maxX, x);
                    minY = MathF.Min(minY, y); maxY = MathF.Max(maxY, y);
                    // The height is taken from the last corner read, not averaged over the
                    // corners.
                    z = h;
                }
                // Rounding to two decimals lets edges shared by neighbouring lines compare equal
                // in the 0.01-tolerance tests.
                minX = MathF.Round(minX, 2); maxX = MathF.Round(maxX, 2);
                minY = MathF.Round(minY, 2); maxY = MathF.Round(maxY, 2);
                // Lines with an unparsable number, or that collapse to a strip thinner than 0.01,
                // are dropped.
                if (!ok || maxX - minX < 0.01f || maxY - minY < 0.01f)
                    continue;
                var pieces = new List<WaterQuad> { new(minX, maxX, minY, maxY, z, WaterQuadShape.Rectangle) };
                foreach (WaterQuad other in quads)
                {
                    if (MathF.Abs(other.Z - z) > 0.01f)
                        continue;
                    // Each remaining piece is cut against every earlier quad at the same height;
                    // the loop stops once nothing is left.
                    pieces = pieces.SelectMany(p => Subtract(p, other)).ToList();
                    if (pieces.Count == 0)
                        break;
                }
                quads.AddRange(pieces);
            }
            return quads;
        }

        /// <summary>
        /// Yields the parts of a outside b: full-width strips below and above the overlap, then
        /// left and right strips limited to its y range, so the pieces never overlap. For a = x
        /// 0..10, y 0..10 and b = x 4..6, y 2..20, it yields y 0..2 full width, then x 0..4 and x
        /// 6..10 over y 2..10.
        /// </summary>
        private static IEnumerable<WaterQuad> Subtract(WaterQuad a, WaterQuad b)
        {
            float ix0 = MathF.Max(a.MinX, b.MinX), ix1 = MathF.Min(a.MaxX, b.MaxX);
            float iy0 = MathF.Max(a.MinY, b.MinY), iy1 = MathF.Min(a.MaxY, b.MaxY);
            // With no overlap, or only one thinner than 0.01, a is returned whole.
            if (ix1 - ix0 < 0.01f || iy1 - iy0 < 0.01f)
            {
                yield return a;
                yield break;
            }
            if (a.MinY < iy0)
                yield return a with { MaxY = iy0 };
            if (iy1 < a.MaxY)
                yield return a with { MinY = iy1 };
            if (a.MinX < ix0)
                yield return a with { MaxX = ix0, MinY = iy0, MaxY = iy1 };
            if (ix1 < a.MaxX)
                yield return a with { MinX = ix1, MinY = iy0, MaxY = iy1 };
        }

        private static bool TryFloat(string text, out float value)
            => float.TryParse(text, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out value);
    }
}
