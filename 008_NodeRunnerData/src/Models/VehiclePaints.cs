using System.Numerics;
using NodeRunner.Data.FileSystem;

namespace NodeRunner.Data.Models;

/// <summary>
///     Every stock paint and every vehicle's paint variations, loaded from the game content.
/// </summary>
public sealed class VehiclePaints
{
    /// <summary>
    /// Shared instance with no paints, no variations and no errors.
    /// </summary>
    public static readonly VehiclePaints Empty = new([], new Dictionary<uint, VehicleVariation>(), []);

    private readonly Dictionary<uint, VehicleVariation> _variations;

    private VehiclePaints(IReadOnlyList<VehicleColor> colors,
                          Dictionary<uint, VehicleVariation> variations,
                          List<string> errors)
    {
        Colors = colors;
        _variations = variations;
        Errors = errors;
    }

    /// <summary>Creates an index from already-decoded paints and variations (for example, from tests).</summary>
    public static VehiclePaints Create(IReadOnlyList<VehicleColor> colors,
                                       IReadOnlyDictionary<uint, VehicleVariation> variations) =>
        new(colors, new Dictionary<uint, VehicleVariation>(variations), []);

    /// <summary>Every paint in `carcols.meta`, in index order. The slot numbers in the material are these indices.</summary>
    public IReadOnlyList<VehicleColor> Colors { get; }

    public int VariationCount => _variations.Count;

    /// <summary>Files that could not be read or decoded (skipped, each with the reason).</summary>
    public IReadOnlyList<string> Errors { get; }

    /// <summary>The paint at an index, or <see langword="null" /> when it is not one the set knows about.</summary>
    public VehicleColor? Color(int index) => index < 0 || index >= Colors.Count ? null : Colors[index];

    /// <summary>The decoded variation for a vehicle, or <see langword="null" /> when the model has none.</summary>
    public VehicleVariation? VariationOf(uint modelHash) => _variations.GetValueOrDefault(modelHash);

    /// <summary>
    ///     Which paint slot a polygon is painted in, from its diffuse colour. A slotted surface has a red
    ///     channel of `2` and the slot number, a whole number from 1 to 7, in both green and blue; any
    ///     other colour is not a paint slot.
    /// </summary>
    public static VehiclePaintSlot SlotOf(Vector4? diffuseColor)
    {
        // Rejects null, a red other than 2, a fractional or out-of-range green, and blue differing
        // from green; (2, 3, 3, a) gives slot 3.
        if (diffuseColor is not { X: 2, Y: var index } || index != float.Floor(index) ||
            index is < 1 or > 7 ||
            diffuseColor.Value.Y != diffuseColor.Value.Z)
        {
            return VehiclePaintSlot.None;
        }

        return (VehiclePaintSlot)(int)diffuseColor.Value.Y;
    }

    /// <summary>
    ///     Scans the game content for the paint files and decodes them. Unreadable or unexpected files are
    ///     skipped and reported rather than failing the whole load: a missing paint table just means there
    ///     is no variation to show.
    /// </summary>
    public static VehiclePaints Load(GameContent content, IVehiclePaintReader reader)
    {
        // Errors are collected per file so one bad file never aborts the load.
        List<string> errors = [];
        List<VehicleColor> colors = [];
        Dictionary<uint, VehicleVariation> variations = [];

        // The `carcols` YMT files sort first, so the `.meta` files read after them extend their paints.
        var files = content.EnumerateAllVersions(".ymt")
                           .Concat(content.EnumerateAllVersions(".meta"))
                           .Where(path => IsFile(path, "carcols") || IsFile(path, "carvariations"))
                           .OrderBy(path => IsFile(path, "carcols") && path.EndsWith(".ymt", StringComparison.OrdinalIgnoreCase) ? 0 : 1)
                           .ToList();

        foreach (var path in files)
        {
            try
            {
                // A null read means the file is absent in this version and is skipped silently,
                // without an error.
                var document                                       = content.ReadFile(path);
                if (document is null)
                {
                    continue;
                }

                if (IsFile(path, "carcols"))
                {
                    // A `.meta` without a `<Colors` block has no paints to contribute.
                    if (path.EndsWith(".meta", StringComparison.OrdinalIgnoreCase) &&
                        document.AsSpan().IndexOf("<Colors"u8) < 0)
                    {
                        continue;
                    }

                    // A YMT replaces the list; a `.meta` *extends* it.
                    if (path.EndsWith(".ymt", StringComparison.OrdinalIgnoreCase))
                    {
                        // A later YMT discards the paints read so far, including those from an
                        // earlier YMT.
                        colors.Clear();
                    }

                    // Incoming indices are ignored; renumbering keeps each Index equal to its
                    // position in Colors, which Color(int) relies on.
                    foreach (var color in reader.ReadColors(document))
                    {
                        // Each paint is numbered by its position in the merged list.
                        colors.Add(color with { Index = colors.Count });
                    }
                }
                else
                {
                    // Keyed by model hash, so a later file's entry for the same model overwrites
                    // the earlier one.
                    foreach (var (modelHash, variation) in reader.ReadVariations(document))
                    {
                        // The last file wins.
                        variations[modelHash] = variation with { Source = path };
                    }
                }
            }
            catch (Exception exception) when (exception is InvalidDataException or IOException)
            {
                // Only data and IO failures are caught; any other exception still escapes Load.
                errors.Add(Path.GetFileName(path) + " : " + exception.Message);
            }
        }

        return new VehiclePaints(colors, variations, errors);
    }

    /// <summary>
    /// Prefix match, so names such as "carcols_extra" also count as carcols files.
    /// </summary>
    private static bool IsFile(string path, string name) =>
        Path.GetFileNameWithoutExtension(path).StartsWith(name, StringComparison.OrdinalIgnoreCase);
}
