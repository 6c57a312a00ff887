using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using WelreTo.Core.Gta.Library;

namespace WelreTo.Core.Tools.Interior;

// The room finish vocabulary, and reading one out of a phrase. "marble floor" finds
// a marble material for the floor, used whole rather than as a bare texture.
//
// Words that merely MENTION a finish are not finishes. Texture libraries are named the
// way warehouses are, so asking for the word "floor" does not get a floor. What a room
// surface is NOT: glass, emissive, alpha, cloth, water, tree, decal or cutout shaders;
// prop textures; or anything thematic or decorative at all.

public static class InteriorMaterials
{
    public const int Floor = 0, Wall = 1, Ceiling = 2;

    // Colour words, for things like "red front door". `light`/`dark` modify; they are
    // not colours themselves, which is why `dark` is also here but `light` isn't.
    public static readonly Dictionary<string, Vector3> Colours = new()
    {
        ["white"] = new(0.92f, 0.92f, 0.90f),
        ["cream"] = new(0.90f, 0.85f, 0.72f),
        ["beige"] = new(0.80f, 0.72f, 0.60f),
        ["grey"] = new(0.50f, 0.50f, 0.50f),
        ["gray"] = new(0.50f, 0.50f, 0.50f),
        ["black"] = new(0.08f, 0.08f, 0.08f),
        ["dark"] = new(0.15f, 0.14f, 0.13f),
        ["green"] = new(0.20f, 0.42f, 0.25f),
        ["red"] = new(0.60f, 0.12f, 0.10f),
        ["blue"] = new(0.15f, 0.25f, 0.55f),
        ["yellow"] = new(0.85f, 0.75f, 0.25f),
        ["gold"] = new(0.75f, 0.60f, 0.25f),
        ["brown"] = new(0.40f, 0.27f, 0.16f),
        ["pink"] = new(0.85f, 0.55f, 0.60f),
        ["purple"] = new(0.40f, 0.20f, 0.50f),
        ["orange"] = new(0.85f, 0.45f, 0.15f),
        ["teal"] = new(0.15f, 0.45f, 0.45f),
        // French.
        ["blanc"] = new(0.92f, 0.92f, 0.90f),
        ["noir"] = new(0.08f, 0.08f, 0.08f),
        ["vert"] = new(0.20f, 0.42f, 0.25f),
        ["rouge"] = new(0.60f, 0.12f, 0.10f),
        ["bleu"] = new(0.15f, 0.25f, 0.55f),
        ["gris"] = new(0.50f, 0.50f, 0.50f),
        ["marron"] = new(0.40f, 0.27f, 0.16f),
        ["or"] = new(0.75f, 0.60f, 0.25f),
    };

    public static readonly Dictionary<string, string[]> Finishes = new()
    {
        ["marble"] = new[] { "marble", "marbre" },
        // "carrel" is the French for a tiled floor (a "carrelage"); "tiles" is the plural.
        ["wood"] = new[] { "wood", "parquet", "timber", "floorboard", "plank", "oak", "bois" },
        ["carpet"] = new[] { "carpet", "rug", "moquette" },
        ["tile"] = new[] { "tile", "tiles", "carrel" },
        ["concrete"] = new[] { "concrete", "cement", "beton" },
        // "white_wall" rather than bare "white": bare it would also match a white window frame.
        ["plaster"] = new[] { "plaster", "paint", "plain", "render", "wallwhite", "wall_white", "white_wall", "drywall" },
        ["brick"] = new[] { "brick", "brique" },
        ["metal"] = new[] { "metal", "steel", "alu", "iron" },
        ["stone"] = new[] { "stone", "granite", "slate", "pierre" },
        ["wallpaper"] = new[] { "wallpaper", "paper", "papier" },
        ["lino"] = new[] { "lino", "vinyl" },
        ["panel"] = new[] { "panel", "ceiling", "ceil" },
    };

    // Names that mark a texture as themed, decorative or not a room surface at all.
    // None of them is ever what you want as a floor, a wall or a ceiling.
    private static readonly string[] Themed =
    {
        "prop_", "p_h_", "painting", "picture", "photo", "scifi", "arena", "art", "mech", "sign",
        "logo", "poster", "graffiti", "xmas", "neon", "ufo", "alien", "sticker", "flag", "map_",
        "_text", "screen", "bunker", "facility", "iaa", "heist", "casino", "nightclub", "yacht",
        "sub_", "hangar", "stripe", "number", "arrow", "blood", "sew_", "sewer", "osb", "plywood",
        "crate", "pallet", "rotten", "derelict", "graff", "rug", "zigzag", "chevron", "tree",
        "fiber", "foliage", "plant", "palm", "birch", "hedge", "bush", "leaf", "leaves", "grass",
        "wasteland", "window", "windw", "glass", "blind", "frame", "skylight", "mural", "outside",
        "view", "backdrop", "_sky", "sky_", "shadowglow", "glow", "emissive", "vehicle",
        "fakeleather", "chiller", "planter", "plantpot", "decal", "overlay", "ovly", "dirtmap",
        "grime_",
    };

    private static readonly string[] DirtyWords =
        { "dirt", "dirty", "grime", "old", "worn", "damage", "stain", "rust", "broken", "trash", "crack", "peel" };

    public static (string Finish, Vector3? Colour) Read(string phrase)
    {
        // Null reads as an empty phrase, which gives a null finish and no colour rather than
        // throwing.
        string p = (phrase ?? "").ToLowerInvariant();
        // Matching is by substring and the first entry wins, so "rug" in "drug" or "or" in "floor"
        // can hit; "panel" reading "ceiling" makes any ceiling phrase a panel finish unless an
        // earlier finish matched.
        string finish = Finishes.FirstOrDefault(kv =>
            kv.Value.Any(p.Contains) || p.Contains(kv.Key)).Key;

        Vector3? c = null;
        // The last colour word wins: "red and blue" gives blue. The separator list lacks '.', so
        // "red." is not found.
        foreach (string w in p.Split(new[] { ' ', ',', '-', '/' }, StringSplitOptions.RemoveEmptyEntries))
            if (Colours.TryGetValue(w, out var rgb) && w is not ("dark" or "or")) c = rgb;   // "dark" handled separately
        // "dark" darkens a named colour to 62%, e.g. red (0.60,0.12,0.10) becomes
        // (0.372,0.074,0.062); alone it means the dark brown-grey entry.
        if (c.HasValue && p.Contains("dark")) c = c.Value * 0.62f;
        else if (!c.HasValue && p.Contains("dark")) c = Colours["dark"];
        // "light" moves 40% towards white after any darkening, e.g. grey 0.5 becomes 0.7; "dark"
        // and "light" together apply both.
        if (c.HasValue && p.Contains("light")) c = Vector3.Lerp(c.Value, Vector3.One, 0.40f);
        return (finish, c);
    }

    // The finish a room type gets when the building did not say what it is made of.
    public static string DefaultFinish(string roomType, int slot, float luxury, float dirt)
    {
        // Slots other than Floor, Wall or Ceiling fall through to the floor rules below.
        if (slot == Ceiling) return roomType is "garage" or "storage" ? "concrete" : "plaster";
        if (slot == Wall) return roomType switch
        {
            "bathroom" or "toilet" => "tile",
            "kitchen" => luxury > 0.6f ? "tile" : "plaster",
            "garage" or "storage" => dirt > 0.5f ? "brick" : "concrete",
            _ => dirt > 0.6f ? "plaster" : "plaster",
        };
        // Unknown or null room types take the last arm, so this always returns a finish name.
        return roomType switch
        {
            "bathroom" or "toilet" or "kitchen" or "laundry" => "tile",
            "closet" or "bedroom" => dirt > 0.6f ? "carpet" : luxury > 0.6f ? "wood" : "carpet",
            "garage" or "storage" or "gym" => "concrete",
            "bar" or "vip" or "club" => luxury > 0.6f ? "marble" : "tile",
            "hall" => luxury > 0.6f ? "marble" : "wood",
            "dining" or "office" or "reception" => luxury > 0.6f ? "marble" : "wood",
            _ => dirt > 0.6f ? "lino" : luxury > 0.6f ? "wood" : "wood",
        };
    }

    public static LibMaterial Pick(IEnumerable<LibMaterial> all, int slot, string finish,
        Vector3? colour, float dirt, Random rng, Func<LibMaterial, Vector3?> meanColour,
        ISet<string> avoid = null)
    {
        // An unknown or null finish adds no finish bonus or penalty.
        string[] want = finish != null && Finishes.TryGetValue(finish, out var w) ? w : Array.Empty<string>();
        var pool = new List<(LibMaterial m, float score)>();
        foreach (var m in all)
        {
            if (m == null || m.IsDecal || string.IsNullOrEmpty(m.Diffuse)) continue;
            if (m.Shader != null && (m.Shader.Contains("emissive") || m.Shader.Contains("glass")
                || m.Shader.Contains("alpha") || m.Shader.Contains("cloth") || m.Shader.Contains("water")
                || m.Shader.Contains("trees") || m.Shader.Contains("decal") || m.Shader.Contains("cutout")))
                continue;
            // Share of this material's recorded uses that were on this slot; under 30% it is
            // dropped. A material with no recorded uses scores 0 and is always dropped.
            float here = slot == Floor ? m.Floor : slot == Wall ? m.Wall : m.Ceiling;
            float total = m.Floor + m.Wall + m.Ceiling + m.Other;
            float own = total > 0 ? here / total : 0f;
            if (own < 0.3f) continue;
            string n = (m.Name ?? "").ToLowerInvariant();
            if (Themed.Any(n.Contains)) continue;
            // Use count adds on a log scale: 0 uses add 0, about 20 uses add about 0.46, so
            // popularity never outweighs a finish match of +3.
            float s = own * 2f + MathF.Log(1 + m.Uses) * 0.15f;
            if (want.Length > 0)
            {
                // Plaster names are too varied to demand, so a plaster request does not penalise
                // non-matching names.
                if (want.Any(n.Contains)) s += 3f;
                else if (finish != "plaster") s -= 1.5f;
            }
            // Scratched / dirty / graffiti stuff only makes sense somewhere that is that way.
            bool dirty = DirtyWords.Any(n.Contains);
            // With dirt above 0.5 dirty names gain 1.2, otherwise they lose 2; above 0.7 clean
            // names also lose 0.4.
            s += dirty ? (dirt > 0.5f ? 1.2f : -2f) : (dirt > 0.7f ? -0.4f : 0f);
            // Rotation: prefer something not already used where `avoid` says so.
            if (avoid != null && avoid.Contains(m.Id)) s -= 0.8f;
            // Up to 0.6 of noise per call, so equal candidates swap order between calls with the
            // same inputs but a different rng state.
            pool.Add((m, s + (float)rng.NextDouble() * 0.6f));
        }
        // Null when nothing survives the filters; callers must handle it.
        if (pool.Count == 0) return null;
        // A colour request looks wider (top 40) because colour distance can reorder strongly;
        // otherwise only the top 6 are kept.
        var ranked = pool.OrderByDescending(t => t.score).Take(colour.HasValue ? 40 : 6).ToList();
        if (colour.HasValue && meanColour != null)
        {
            var want2 = colour.Value;
            return ranked.OrderByDescending(t =>
            {
                // Unknown mean colour counts as distance 0.6. Each unit of distance costs 6
                // points, so a distance of 0.5 (3 points) cancels a finish match.
                float d = meanColour(t.m) is Vector3 c ? Vector3.Distance(c, want2) : 0.6f;
                return t.score - 6f * d;
            }).First().m;
        }
        // Picks at random among the best three, or fewer if fewer exist. This is also the path
        // when a colour is given but meanColour is null.
        return ranked[rng.Next(Math.Min(3, ranked.Count))].m;
    }
}
