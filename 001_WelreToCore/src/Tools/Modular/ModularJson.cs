namespace WelreTo.Core.Tools.Modular;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

/// <summary>The per-house json contract both scripts read from one place (the Blender side
/// duplicated the filename and the entity-set schema). Pure string/parse functions:
/// no Blender, no game.</summary>
public static class ModularJson
{
    /// <summary>One entity set for YMAP_V1 (slot <c>Default</c> + <c>Tint</c> for the random-style
    /// interiors, the slot convention and options.json<c>.modular_defaults</c>).</summary>
    public sealed record SetInfo(string Name, int Entities, bool Default, int Tint);

    public static string House(string interior, string ytyp, IEnumerable<SetInfo> sets)
        => JsonSerializer.Serialize(new {
            interior, ytyp,
            entity_sets = sets.Select(s => new { name = s.Name, entities = s.Entities, @default = s.Default, tint = s.Tint }).ToList(),
            defaults = sets.Where(s => s.Default).Select(s => s.Name).ToList(),
        }, new JsonSerializerOptions { WriteIndented = true });

    /// <summary>Parse the <c>Name=Tint;Name=Tint</c> form (Blender storage string) into a dict,
    /// skipping empty/broken pairs. Tints are 0 = no override.</summary>
    public static Dictionary<string, int> ParseTints(string? s)
    {
        var d = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // The count 44 caps the pieces; pairs past that stay joined in the last piece, which then
        // fails the two-part check.
        foreach (var pair in (s ?? "").Split(';', 44, StringSplitOptions.RemoveEmptyEntries))
        {
            // An extra '=' in a pair makes it broken and it is dropped.
            var kv = pair.Split('='); if (kv.Length != 2) continue;
            // A later duplicate key overwrites an earlier one.
            if (int.TryParse(kv[1].Trim(), out var v)) d[kv[0].Trim()] = v;
        }
        return d;
    }
    public static string FormatTints(Dictionary<string, int> d)
        => string.Join(";", d.Where(kv => kv.Value != 0).Select(kv => $"{kv.Key}={kv.Value}"));
}
