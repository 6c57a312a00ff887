using System;
using System.Collections.Generic;
using System.Linq;

namespace NodeRunner.Data.Collisions
{
    /// <summary>
    /// Table des materiaux physiques du jeu (indices = octets MaterialIndex
    /// du fichier .ycd). Lue depuis materials.dat : les noms y sont dans
    /// l'ordre des indices.
    /// </summary>
    public sealed class CollisionMaterials
    {
        private readonly string[] _names;
        private readonly CollisionSurface[] _surfaces;

        private CollisionMaterials(string[] names)
        {
            _names = names;
            // Surface types are computed once per name at load, so Surface() only needs an array
            // lookup.
            _surfaces = names.Select(SurfaceOf).ToArray();
        }

        public const string FileName = "materials.dat";

        /// <summary>
        /// With the empty table, Name gives "#n" and Surface gives Building for every index.
        /// </summary>
        public static CollisionMaterials Empty { get; } = new([]);

        public int Count => _names.Length;

        /// <summary>
        /// Analyse materials.dat. La premiere colonne de chaque ligne qui
        /// commence par une lettre est le nom, dans l'ordre des indices; les
        /// colonnes suivantes ne servent pas ici.
        /// </summary>
        public static CollisionMaterials Parse(string text)
        {
            var names = new List<string>();
            foreach (var line in text.Split('\n'))
            {
                // Comment lines, indented lines and blank lines are skipped; each line that counts
                // takes the next index, so skipping a line shifts every later index.
                if (line.Length == 0 || !char.IsLetter(line[0])) continue;
                // Splitting on '\n' leaves a trailing '\r' on Windows line endings; it ends the
                // name here along with space and tab.
                var tab = line.IndexOfAny([' ', '\t', '\r']);
                names.Add(tab < 0 ? line : line[..tab]);
            }

            return new CollisionMaterials(names.ToArray());
        }

        /// <summary>Nom du materiau; "#n" hors de la table.</summary>
        public string Name(byte index) => index < _names.Length ? _names[index] : $"#{index}";

        /// <summary>
        /// Indices past the end of the table fall back to Building, the same default SurfaceOf uses
        /// for unknown names.
        /// </summary>
        public CollisionSurface Surface(byte index) =>
            index < _surfaces.Length ? _surfaces[index] : CollisionSurface.Building;

        // Regroupement des materiaux par type de surface, d'apres le debut du nom.

        public static CollisionSurface SurfaceOf(string name)
        {
            // The order of the checks matters: "ICE_TARMAC" and "SNOW_TARMAC" must be tested as
            // Road before the shorter "ICE" and "SNOW" prefixes below send them to Terrain.
            if (StartsWithAny(name, "TARMAC", "CONCRETE", "PAVING", "COBBLESTONE", "BRICK_PAVEMENT", "RUMBLE_STRIP",
                    "METAL_SOLID_ROAD", "ICE_TARMAC", "SNOW_TARMAC"))
                return CollisionSurface.Road;
            if (StartsWithAny(name, "GRASS", "HAY", "BUSHES", "TWIGS", "LEAVES", "WOODCHIPS", "TREE_BARK"))
                return CollisionSurface.Vegetation;
            if (StartsWithAny(name, "SAND", "SNOW", "ICE", "GRAVEL", "DIRT", "MUD", "MARSH", "SOIL", "CLAY", "ROCK", "STONE"))
                return CollisionSurface.Terrain;
            if (StartsWithAny(name, "WATER", "PUDDLE"))
                return CollisionSurface.Water;
            // "CAR_GLASS" and "EMISSIVE_GLASS" do not start with "GLASS", so they are listed
            // separately.
            if (StartsWithAny(name, "GLASS", "PERSPEX", "CAR_GLASS", "EMISSIVE_GLASS"))
                return CollisionSurface.Glass;
            return CollisionSurface.Building;
        }

        internal static bool StartsWithAny(string name, params string[] prefixes) =>
            prefixes.Any(p => name.StartsWith(p, StringComparison.OrdinalIgnoreCase));
    }
}
