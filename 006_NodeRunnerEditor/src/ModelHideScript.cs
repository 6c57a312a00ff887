/*
 * Writes a client script with one CreateModelHide call per model, in C# when the format is CSharp
 * and in Lua for any other format. A model with a name is referenced through GetHashKey or a
 * backtick literal, otherwise by its hex hash. Coordinates are printed with two decimals in the
 * invariant culture.
 */
using System.Globalization;
using System.Numerics;
using System.Text;

namespace NodeRunner.Editor;

/// <summary>An object that can be suppressed without removing it from the IPL.</summary>
public readonly record struct HiddenModel(uint Hash, string? Name, Vector3 Position);

/// <summary>
/// Skeleton for <c>CreateModelHide</c> calls over the game's own scenery.
/// </summary>
public static class ModelHideScript
{
    /// <summary>
    /// Radius written into every call, printed as 0.5.
    /// </summary>
    public const float Radius = 0.5f;

    public static string Hide(IReadOnlyList<HiddenModel> models, CopyFormat format)
    {
        var csharp = format == CopyFormat.CSharp;
        var sb = new StringBuilder();
        sb.Append(csharp ? "// client\n" : "-- client.lua\n");
        foreach (var model in models)
        {
            var p = model.Position;
            var hash = csharp
                ? (model.Name is null ? $"0x{model.Hash:X8}u" : $"(uint)API.GetHashKey(\"{model.Name}\")")
                : (model.Name is null ? $"0x{model.Hash:X8}" : $"`{model.Name}`");
            sb.Append(csharp
                ? Invariant($"API.CreateModelHide({p.X:0.00}f, {p.Y:0.00}f, {p.Z:0.00}f, {Radius:0.0}f, {hash}, true);\n")
                : Invariant($"CreateModelHide({p.X:0.00}, {p.Y:0.00}, {p.Z:0.00}, {Radius:0.0}, {hash}, true)\n"));
        }

        // Drops the trailing newline; with no models the result is only the header line.
        return sb.ToString().TrimEnd('\n');
    }

    private static string Invariant(FormattableString text) => text.ToString(CultureInfo.InvariantCulture);
}
