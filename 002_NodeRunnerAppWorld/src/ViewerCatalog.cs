/*
 * Builds the sorted lists of vehicles, objects and project-library archetypes that a model viewer
 * offers, and makes ped entries on request. Build reads a WorldLoader: vehicles come from fragment
 * files whose path matches the vehicle-archive pattern, objects from map archetypes the model
 * catalog can locate, and library items from archetypes defined in project library files, tagged
 * with their pack. BuildGta4 and BuildClassic fill the same two lists from their own scene types
 * and leave Library empty. Objects are ordered so that names starting with "0x" come last.
 */
using System.Text.RegularExpressions;
using NodeRunner.Data.Hashing;
using NodeRunner.Data.Maps;
using NodeRunner.Data.Models;

namespace NodeRunner.App.World;

internal sealed partial class ViewerCatalog
{
    public required IReadOnlyList<ViewerItem> Vehicles { get; init; }
    public required IReadOnlyList<ViewerItem> Objects { get; init; }

    /// <summary>
    /// Matches a folder named vehicles, vehicles.rpf or vehicles.img, or any archive whose name
    /// ends in vehicles.rpf, but only with a separator on both sides, with either slash and any
    /// case. So "a/vehicles.rpf/adder.yft" and "a/dlcvehicles.rpf/x.yft" match, while
    /// "a/vehicles.yft" does not.
    /// </summary>
    [GeneratedRegex(@"[\\/]vehicles(\.rpf|\.img)?[\\/]|[\\/][^\\/]*vehicles\.rpf[\\/]", RegexOptions.IgnoreCase)]
    private static partial Regex VehicleArchive();

    public static bool IsVehicleFile(string path) => VehicleArchive().IsMatch(path);

    public static ViewerItem Ped(ModelCatalog models, string name, int? outfit) =>
        Ped(models, Joaat.Hash(name), name, outfit);

    /// <summary>
    /// The location prefers the dictionary path, then the first drawable, then an empty string, and
    /// uses the name hash for both hash fields. The outfit is kept only when a dictionary exists,
    /// the same test HasOutfits uses.
    /// </summary>
    public static ViewerItem Ped(ModelCatalog models, uint hash, string name, int? outfit)
    {
        var dictionary = models.DictionaryPath(hash);
        var (drawables, props) = models.PedParts(hash);
        var fragment = models.FragmentPath(hash);
        var files = new PedFiles(dictionary, fragment, drawables, props, dictionary is null ? null : outfit);
        return new ViewerItem(name, ViewerKind.Ped, new ModelLocation(dictionary ?? drawables.FirstOrDefault() ?? "", hash, hash)) { Ped = files };
    }

    public static bool HasOutfits(ModelCatalog models, string name) => models.DictionaryPath(Joaat.Hash(name)) is not null;

    public static ViewerCatalog Build(WorldLoader world)
    {
        var vehicles = new List<ViewerItem>();
        var objects = new List<ViewerItem>();
        var library = new List<ViewerItem>();

        var models = world.Models;
        // With no model catalog, the result has empty lists and Library keeps its empty default.
        if (models is null) return new() { Vehicles = vehicles, Objects = objects };

        foreach (var file in models.FragmentFiles)
        {
            // Backslashes become slashes so the file name is cut out on any platform, e.g.
            // "x\vehicles.rpf\Adder.yft" gives "adder".
            var name = Path.GetFileNameWithoutExtension(file.Replace('\\', '/')).ToLowerInvariant();
            if (!VehicleArchive().IsMatch(file)) continue;
            // Drops "_hi" entries, so "adder_hi" is skipped while "adder" is listed.
            if (name.EndsWith("_hi", StringComparison.Ordinal)) continue;
            var hash = Joaat.Hash(name);
            vehicles.Add(new ViewerItem(name, ViewerKind.Vehicle, new ModelLocation(file, hash, hash)));
        }

        // Objects are gathered only when both map data and names are loaded.
        if (world.Maps is { } maps && world.Names is { } names)
        {
            foreach (var archetypeHash in maps.GetArchetypeHashes())
            {
                var archetype = maps.GetArchetype(archetypeHash);
                if (archetype is null || archetype.IsShadowOrReflectionProxy) continue;
                // Archetypes whose model the catalog cannot locate are left out.
                if (models.Locate(archetype) is not { } location) continue;
                objects.Add(new ViewerItem(names.Describe(archetypeHash), ViewerKind.Object, location));
            }
        }

        // Objects has no library filter, so an archetype from a library file can appear in both
        // Objects and Library.
        library = LibraryItems(world);

        vehicles.Sort(static (a, b) => string.CompareOrdinal(a.Name, b.Name));
        objects.Sort(ByName);
        return new ViewerCatalog { Vehicles = vehicles, Objects = objects, Library = library };
    }

    // Objects: named-first alphabetical, then 0x… by hash text.
    private static int ByName(ViewerItem a, ViewerItem b)
    {
        int ax = a.Name.StartsWith("0x", StringComparison.Ordinal) ? 1 : 0;
        int bx = b.Name.StartsWith("0x", StringComparison.Ordinal) ? 1 : 0;
        // Hex names sort after named ones: for "0x1A2B" against "barrier", ax is 1 and bx is 0, so
        // "barrier" comes first.
        var c = ax.CompareTo(bx);
        return c != 0 ? c : string.CompareOrdinal(a.Name, b.Name);
    }

    /// <summary>
    /// Stays empty for BuildGta4, BuildClassic and the early return in Build, which never set it.
    /// </summary>
    public IReadOnlyList<ViewerItem> Library { get; init; } = Array.Empty<ViewerItem>();

    /// Every archetype in the project library, with the pack it comes from.
    public static List<ViewerItem> LibraryItems(WorldLoader world)
    {
        var result = new List<ViewerItem>();
        // Returns an empty list unless maps, names, models and project files are all loaded and at
        // least one library file exists.
        if (world.Maps is not { } maps || world.Names is not { } names ||
            world.Models is not { } models || world.ProjectFiles is not { } overlay ||
            overlay.LibraryFileCount == 0)
            return result;

        foreach (var hash in maps.GetArchetypeHashes())
        {
            var file = maps.GetArchetypeFile(hash);
            if (file is null || !NodeRunner.Data.FileSystem.GameContent.IsLibraryFile(file)) continue;
            var archetype = maps.GetArchetype(hash);
            if (archetype is null || archetype.IsShadowOrReflectionProxy) continue;
            if (models.Locate(archetype) is not { } location) continue;
            // Pack is the second element of the tuple that LibraryFileOf returns, or empty when
            // that call gives null.
            result.Add(new ViewerItem(names.Describe(hash), ViewerKind.Object, location)
                { Pack = overlay.LibraryFileOf(file)?.Item2 ?? "" });
        }
        result.Sort(static (a, b) =>
        {
            // Orders by pack ignoring case, then by exact name, so items with an empty pack come
            // first.
            var pack = string.Compare(a.Pack, b.Pack, StringComparison.OrdinalIgnoreCase);
            return pack != 0 ? pack : string.CompareOrdinal(a.Name, b.Name);
        });
        return result;
    }

    public static ViewerCatalog BuildGta4(NodeRunner.Data.Native.Gta4.Gta4Scene scene)
    {
        var vehicles = new List<ViewerItem>();
        foreach (var path in scene.Models.FragmentFiles)
        {
            // Only fragments inside a backslash-delimited vehicles.img are vehicles here, and
            // unlike Build no "_hi" entries are skipped.
            if (!path.Contains(@"\vehicles.img\", StringComparison.OrdinalIgnoreCase)) continue;
            var name = Path.GetFileNameWithoutExtension(path.Replace('\\', '/')).ToLowerInvariant();
            var hash = Joaat.Hash(name);
            vehicles.Add(new ViewerItem(name, ViewerKind.Vehicle, new ModelLocation(path, hash, hash)));
        }

        var objects = new List<ViewerItem>();
        foreach (var hash in scene.Library.GetArchetypeHashes())
        {
            var archetype = scene.Library.GetArchetype(hash);
            if (archetype is null) continue;
            if (scene.Models.Locate(archetype) is not { } location) continue;
            var label = scene.Names.Describe(hash);
            // Hex labels keep their form and other labels are lowercased before ByName sorts them.
            var shown = label.StartsWith("0x", StringComparison.Ordinal) ? label : label.ToLowerInvariant();
            objects.Add(new ViewerItem(shown, ViewerKind.Object, location));
        }

        vehicles.Sort(static (a, b) => string.CompareOrdinal(a.Name, b.Name));
        objects.Sort(ByName);
        return new ViewerCatalog { Vehicles = vehicles, Objects = objects };
    }

    public static ViewerCatalog BuildClassic(NodeRunner.Data.Native.Classic.ClassicScene scene)
    {
        var vehicles = new List<ViewerItem>();
        foreach (var definition in scene.Definitions.Vehicles)
        {
            var hash = Joaat.Hash(definition.Name);
            // Vehicles come from the scene's definitions rather than from fragment files, and a
            // definition with no drawable path is skipped.
            var path = scene.Models.DrawablePath(hash);
            if (path is null) continue;
            // The third location hash is the texture dictionary's hash rather than the name hash
            // used by the other builders.
            vehicles.Add(new ViewerItem(definition.Name.ToLowerInvariant(), ViewerKind.Vehicle,
                new ModelLocation(path, hash, Joaat.Hash(definition.TextureDictionary))));
        }

        var objects = new List<ViewerItem>();
        foreach (var hash in scene.Library.GetArchetypeHashes())
        {
            var archetype = scene.Library.GetArchetype(hash);
            if (archetype is null) continue;
            if (scene.Models.Locate(archetype) is not { } location) continue;
            var label = scene.Names.Describe(hash);
            // Same label rule as BuildGta4: hex labels unchanged and other labels lowercased.
            var shown = label.StartsWith("0x", StringComparison.Ordinal) ? label : label.ToLowerInvariant();
            objects.Add(new ViewerItem(shown, ViewerKind.Object, location));
        }

        vehicles.Sort(static (a, b) => string.CompareOrdinal(a.Name, b.Name));
        objects.Sort(ByName);
        return new ViewerCatalog { Vehicles = vehicles, Objects = objects };
    }
}
