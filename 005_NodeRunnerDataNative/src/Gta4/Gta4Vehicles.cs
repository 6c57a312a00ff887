/*
 * Loads vehicle colours, per-model colour sets and vehicle definitions from carcols.dat and
 * vehicles.ide, first under the base data folder and then under the episode folder when there is
 * one. Both files are decoded as ASCII and parsed line by line into collections shared across both
 * roots. As a result, later entries with the same model hash replace earlier ones, while colours
 * are appended and numbered in order. A missing file is skipped without a message, and an
 * IOException is recorded in Errors instead of being thrown. Find then looks up definitions by the
 * Joaat hash of the lowercased model name.
 */
using NodeRunner.Data.Models;

namespace NodeRunner.Data.Native.Gta4
{
    public sealed class Gta4Vehicles
    {
        /// <summary>
        /// Holds the messages of IOExceptions caught by Load; it has no init, so Load fills it
        /// after construction.
        /// </summary>
        public List<string> Errors { get; } = new();

        public required VehiclePaints Paints { get; init; }

        /// <summary>hash → definition véhicule (vehicles.ide).</summary>
        public required IReadOnlyDictionary<uint, Gta4VehicleDef> Definitions { get; init; }

        /// <summary>
        /// Keys are Joaat hashes of lowercased model names, as built by ReadDefinitions; an unknown
        /// hash gives null.
        /// </summary>
        public Gta4VehicleDef? Find(uint modelHash)
            => Definitions.GetValueOrDefault(modelHash);

        /// <summary>
        /// Instance with empty paints and definitions, built without reading any file.
        /// </summary>
        public static readonly Gta4Vehicles Empty = new()
        {
            Paints      = VehiclePaints.Empty,
            Definitions = new Dictionary<uint, Gta4VehicleDef>(),
        };

        public static Gta4Vehicles Load(Gta4FileSystem files, Gta4Episode episode)
        {
            // The empty root means base paths such as common\data\carcols.dat; it comes first so
            // that episode files read later overwrite base entries with the same hash.
            var roots = new List<string>
            {
                "",
            };
            string? episodeFolder = Gta4Map.EpisodeFolder(episode);
            // The pattern skips both null and empty folder names, so the base root is never read
            // twice.
            if (episodeFolder is { Length: > 0 })
                roots.Add(episodeFolder + @"\");

            var colors = new List<VehicleColor>();
            var variations = new Dictionary<uint, VehicleVariation>();
            var definitions = new Dictionary<uint, Gta4VehicleDef>();
            var errors = new List<string>();
            // An IOException while reading carcols.dat also skips vehicles.ide for that root, but
            // the next root is still tried.
            foreach (string root in roots)
            {
                string carcolsPath = root + @"common\data\carcols.dat";
                string idePath = root + @"common\data\vehicles.ide";
                try
                {
                    byte[]? bytes = files.ReadFile(carcolsPath);
                    if (bytes != null)
                        ReadCarcols(
                            System.Text.Encoding.ASCII.GetString(bytes), carcolsPath,
                            colors, variations);
                    bytes = files.ReadFile(idePath);
                    if (bytes != null)
                        ReadDefinitions(
                            System.Text.Encoding.ASCII.GetString(bytes), idePath, definitions);
                }
                catch (IOException e)
                {
                    errors.Add(e.Message);
                }
            }
            var result = new Gta4Vehicles
            {
                Paints = VehiclePaints.Create(colors, variations),
                Definitions = definitions,
            };
            result.Errors.AddRange(errors);
            return result;
        }

        private static void ReadCarcols(
            string text, string source,
            List<VehicleColor> colors,
            Dictionary<uint, VehicleVariation> variations)
        {
            // Null means outside any block; only col, car3 and car4 headers open one, so rows of
            // any other block are treated as header candidates and ignored until a known header
            // appears.
            string? section = null;
            foreach (string raw in text.Split('\n'))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line[0] == '#')
                    continue;
                if (section == null)
                {
                    if (line.Equals("col", StringComparison.OrdinalIgnoreCase)
                        || line.Equals("car3", StringComparison.OrdinalIgnoreCase)
                        || line.Equals("car4", StringComparison.OrdinalIgnoreCase))
                        section = line.ToLowerInvariant();
                    continue;
                }
                if (line.Equals("end", StringComparison.OrdinalIgnoreCase))
                {
                    section = null;
                    continue;
                }
                // Text after an inline '#' is kept apart because a col row takes its colour name
                // from it.
                int hash = line.IndexOf('#');
                string comment = hash >= 0 ? line.Substring(hash + 1).Trim() : "";
                // Splitting on commas, spaces and tabs makes "255,0,0" and "255 0 0" parse alike.
                string[] fields = (hash >= 0 ? line.Substring(0, hash) : line).Split(
                    new[] { ',', ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (section == "col")
                {
                    // Couleur RVB 0–255 ; le nom est le commentaire (ou les libellés).
                    if (fields.Length < 3
                        || !Byte(fields[0], out int r)
                        || !Byte(fields[1], out int g)
                        || !Byte(fields[2], out int b))
                        continue;
                    // The colour id is colors.Count, so it equals the colour's position across
                    // both roots; for example 255,128,0 becomes (1, 0.502, 0), and names
                    // containing "poly" are marked metallic.
                    string name = ColorName(comment, fields);
                    colors.Add(new VehicleColor(
                        colors.Count,
                        name,
                        new System.Numerics.Vector3(r, g, b) / 255f,
                        name.Contains("poly", StringComparison.OrdinalIgnoreCase)
                            ? VehicleFinish.Metallic : VehicleFinish.Other, null));
                    continue;
                }
                // car3 = 3 couleurs, car4 = 4 ; le premier champ est le modèle.
                if (fields.Length < 2)
                    continue;
                // Values after the model name are cut into sets of three or four colour ids; text
                // that is not an integer becomes -1.
                int stride = section == "car4" ? 4 : 3;
                var numbers = fields.Skip(1)
                    .Select(f => int.TryParse(f, System.Globalization.NumberStyles.Integer,
                        System.Globalization.CultureInfo.InvariantCulture, out int v) ? v : -1)
                    .ToList();
                var sets = new List<VehicleColorSet>();
                // A trailing partial set is dropped; for example, a car3 row with seven numbers
                // yields two sets and ignores the last number.
                for (int i = 0; i + stride <= numbers.Count; i += stride)
                    sets.Add(new VehicleColorSet(numbers.GetRange(i, stride)));
                // Rows without a complete set add nothing; otherwise they replace any earlier
                // variation with the same model hash.
                if (sets.Count > 0)
                    variations[Hashing.Joaat.Hash(fields[0].ToLowerInvariant())] =
                        new VehicleVariation(fields[0], sets, Array.Empty<string>(),
                            Array.Empty<(string, int)>(), 0, 0, source);
            }
        }

        private static string ColorName(string comment, string[] fields)
        {
            // Commentaire « 13 Bright Red » ; sinon les libellés des champs.
            int space = comment.IndexOf(' ');
            // A leading digit marks a colour number; with no space after it, the whole comment is
            // discarded, so "13" alone falls through to the field labels.
            if (comment.Length > 0 && char.IsDigit(comment[0]))
                comment = space > 0 ? comment.Substring(space + 1).Trim() : "";
            if (comment.Length > 0)
                return comment;
            // The fallback joins the fields after r, g and b, leaving out "-"; for example, "0 0 0
            // black -" gives "black", and a row with no labels gives an empty name.
            return string.Join(' ', fields.Skip(3).Where(f => f != "-"));
        }

        /// <summary>
        /// Accepts only integers from 0 to 255, so a col row with an out-of-range channel is
        /// skipped entirely.
        /// </summary>
        private static bool Byte(string text, out int value)
            => int.TryParse(text, System.Globalization.NumberStyles.Integer,
                   System.Globalization.CultureInfo.InvariantCulture, out value)
               && value is >= 0 and <= 255;

        private static void ReadDefinitions(
            string text, string source, Dictionary<uint, Gta4VehicleDef> definitions)
        {
            // Lines before the cars header are skipped, and the first end after it stops reading,
            // so only the first cars block is used.
            bool inCars = false;
            foreach (string raw in text.Split('\n'))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line[0] == '#')
                    continue;
                if (!inCars)
                {
                    inCars = line.Equals("cars", StringComparison.OrdinalIgnoreCase);
                    continue;
                }
                if (line.Equals("end", StringComparison.OrdinalIgnoreCase))
                    break;
                string[] f = line.Split(
                    new[] { ',', ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                // A missing index reads as "", which makes Int and Float return 0 for short rows.
                string At(int i) => i < f.Length ? f[i] : "";
                int Int(int i) => int.TryParse(At(i),
                    System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out int v) ? v : 0;
                float Float(int i) => float.TryParse(At(i),
                    System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out float v) ? v : 0f;
                // modèle, TXD, type, handling, nom du jeu, anims, fréquence,
                // max en circulation, échelle roues ×2, saleté, swankness, LOD, flags.
                if (f.Length < 9)
                    continue;
                // A later row with the same lowercased model name replaces the earlier one; flags
                // come from index 15 when present, otherwise they are empty.
                definitions[Hashing.Joaat.Hash(f[0].ToLowerInvariant())] = new Gta4VehicleDef(
                    f[0], At(1), At(2), At(3), At(4), At(5),
                    Int(7), Int(8), Float(9), Float(10), Float(11),
                    Int(12), Float(13), f.Length > 15 ? f[15] : "", source);
            }
        }
    }
}
