/*
 * Turns an asset name into a bitmask of content categories by testing its lower-cased form against
 * the fixed table All. Classify walks All in order, and bit i of the result stands for All[i], so
 * the table order is the flag layout. Word categories match against name tokens, and pattern
 * categories match against the whole name. A name can collect several bits, or none and yield 0.
 */
using System.Text.RegularExpressions;

namespace WelreTo.Core.Gta.Game;

/// <summary>
/// Rough content categories for the whole asset collection, inferred from an asset name.
/// Name-based only (no geometry analysis): words are matched against the underscore/dash/dot-separated
/// tokens of the lower-cased name; the very common map-piece codes (e.g. cs2_05)
/// are matched with a pattern.
/// </summary>
public static class GameCategories
{
    /// <summary>
    /// Entries with words leave Pattern null, and pattern entries pass an empty Words array, so
    /// each category uses exactly one of the two.
    /// </summary>
    public sealed record Category(string Name, string[] Words, Regex? Pattern = null);

    /// <summary>
    /// The 23 entries fit in a long. C# masks a long shift count to 6 bits, so a 65th entry would
    /// reuse bit 0.
    /// </summary>
    public static readonly Category[] All =
    {
        new("Chairs & seats", new[] { "chair", "seat", "stool", "bench", "sofa", "couch", "armchair", "bean" }),
        new("Tables & desks", new[] { "table", "desk", "counter", "bar" }),
        new("Beds", new[] { "bed", "mattress", "cot", "bunk" }),
        new("Lights & lamps", new[] { "light", "lamp", "lantern", "neon", "spotlight", "chandelier", "bulb", "flood" }),
        new("Doors & gates", new[] { "door", "gate", "shutter", "garagedoor", "doorframe" }),
        new("Fences & barriers", new[] { "fence", "barrier", "rail", "bollard", "cone", "barricade", "wall", "railing", "mesh" }),
        new("Vegetation", new[] { "tree", "bush", "plant", "veg", "flower", "grass", "palm", "hedge", "shrub", "weed", "ivy", "cactus" }),
        new("Rocks & ground", new[] { "rock", "boulder", "stone", "cliff", "dirt", "sand", "rubble" }),
        new("Signs & posters", new[] { "sign", "billboard", "poster", "banner", "flag", "board" }),
        new("Bins & trash", new[] { "bin", "trash", "dumpster", "rubbish", "garbage", "skip", "litter", "junk" }),
        new("Boxes & crates", new[] { "box", "crate", "pallet", "barrel", "container", "cardboard", "case", "drum" }),
        new("Electronics", new[] { "tv", "screen", "monitor", "computer", "laptop", "phone", "speaker", "radio", "cctv", "cam", "keyboard", "console", "tablet", "printer" }),
        new("Kitchen & food", new[] { "kitchen", "fridge", "oven", "cooker", "microwave", "cup", "mug", "plate", "bottle", "food", "burger", "pizza", "drink", "can", "glass", "kettle", "toaster" }),
        new("Bathroom", new[] { "toilet", "shower", "bath", "sink", "basin", "towel", "urinal", "loo" }),
        new("Shelves & storage", new[] { "shelf", "rack", "cabinet", "locker", "drawer", "wardrobe", "cupboard", "bookcase", "safe" }),
        new("Vehicles & parts", new[] { "wheel", "tyre", "tire", "car", "veh", "bike", "engine", "trailer", "boat", "plane", "heli" }),
        new("Industrial", new[] { "pipe", "tank", "generator", "crane", "scaffold", "ladder", "beam", "girder", "vent", "duct", "cable", "pylon", "valve", "drill", "tool" }),
        new("Sports & leisure", new[] { "gym", "weight", "ball", "pool", "arcade", "bowl", "golf", "basket", "dart", "slot", "casino" }),
        new("Decoration", new[] { "vase", "frame", "painting", "rug", "carpet", "curtain", "plant_pot", "statue", "clock", "mirror", "pillow", "cushion", "blind" }),
        new("Weapons & police", new[] { "gun", "rifle", "pistol", "ammo", "weapon", "cop", "police", "taser", "cuff" }),
        new("Map pieces (exterior)", Array.Empty<string>(), new Regex(@"^[a-z]{2,3}\d{0,2}_\d", RegexOptions.Compiled)),
        new("Interiors", Array.Empty<string>(), new Regex(@"^(v_|int_|mp_.*int|.*_int_)", RegexOptions.Compiled)),
        new("LOD / far models", Array.Empty<string>(), new Regex(@"(_lod|lod_|_slod|_hd$)", RegexOptions.Compiled)),
    };

    public static long Classify(string name)
    {
        var n = name.ToLowerInvariant();
        // Splitting on '_', '-' and '.' gives "prop_bin_01" the tokens prop, bin and 01.
        var tokens = n.Split('_', '-', '.');
        long flags = 0;
        for (int i = 0; i < All.Length; i++)
        {
            var c = All[i];
            // Patterns see the full name rather than tokens. For example, "cs2_05_shop" matches
            // the map-piece pattern through "cs", "2", "_0".
            if (c.Pattern != null) { if (c.Pattern.IsMatch(n)) flags |= 1L << i; continue; }
            foreach (var w in c.Words)
            {
                // Words containing '_' (plant_pot) can never equal a token, so they are checked as
                // substrings of the whole name. Otherwise "bed" matches "beds" (prefix, length 4 ≤
                // 6) but not "bedroom" (length 7). "chair" (length ≥ 4) matches inside
                // "armchair01", and two-letter words like "tv" need an exact token.
                if (w.Contains('_') ? n.Contains(w) : tokens.Any(t => t == w ||        // exact token / substring / short prefix
                    ((w.Length >= 4 && t.Contains(w)) || (w.Length >= 3 && t.StartsWith(w) && t.Length <= w.Length + 3))))
                { flags |= 1L << i; break; }
            }
        }
        // Bits are only ever OR-ed in, so one name may land in several categories.
        return flags;
    }
}
