/*
 * Writes a script, in C# syntax when the format is CSharp and Lua-style syntax otherwise, that
 * looks up the interior at a point, activates the named entity sets and refreshes it.
 */
using System.Globalization;
using System.Numerics;
using System.Text;

namespace NodeRunner.Editor;

/// <summary>
/// Name is null when the set's hash has no known name, and Activate then writes a comment carrying
/// the hash instead of an activation call.
/// </summary>
public readonly record struct EntitySetItem(uint Hash, string? Name);

/// <summary>
/// Builds a client script that activates the given entity sets in the interior found at a
/// point inside it, then refreshes the interior.
/// </summary>
public static class EntitySetScript
{
    public static string Activate(string interiorName, Vector3 inside, IReadOnlyList<EntitySetItem> sets, CopyFormat format)
    {
        var cSharp = format == CopyFormat.CSharp;
        var comment = cSharp ? "//" : "--";

        var sb = new StringBuilder();
        // The invariant culture keeps the decimal separator a dot, so 1.5 prints as 1.50 rather
        // than 1,50 under a comma locale.
        sb.Append(Invariant($"{comment} {interiorName}\n"));
        sb.Append(cSharp
            ? Invariant($"int interior = API.GetInteriorAtCoords({inside.X:0.00}f, {inside.Y:0.00}f, {inside.Z:0.00}f);\n")
            : Invariant($"local interior = GetInteriorAtCoords({inside.X:0.00}, {inside.Y:0.00}, {inside.Z:0.00})\n"));

        foreach (var (hash, name) in sets)
        {
            if (name is not null)
            {
                sb.Append(cSharp
                    ? $"API.ActivateInteriorEntitySet(interior, \"{name}\");\n"
                    : $"ActivateInteriorEntitySet(interior, '{name}')\n");
            }
            else
            {
                // An unnamed set becomes a comment with its hash as eight uppercase hex digits,
                // such as 0x0000ABCD, so the script still runs.
                sb.Append($"{comment} nom inconnu (0x{hash:X8}) : à ajouter dans data/strings.txt\n");
            }
        }

        // The refresh comes after every activation and has no trailing newline.
        sb.Append(cSharp ? "API.RefreshInterior(interior);" : "RefreshInterior(interior)");
        return sb.ToString();
    }

    private static string Invariant(FormattableString text) => text.ToString(CultureInfo.InvariantCulture);
}
