using System.Collections.Generic;
using System.Numerics;
using System.Text.RegularExpressions;

namespace WelreTo.Core.Tools.Modular;

/// <summary>
/// A reusable vanilla prop: found in a set, remembered for every set.
/// Carries its own box so any drop of it can build a collider.
/// </summary>
public sealed class LibraryProp
{
    public uint Hash;
    public string Archetype = "";
    public Vector3 BoxMin;
    public Vector3 BoxMax;
    public string Interior = "";
    public string Room = "";
    public string Set = "";
    /// <summary>whether the prop collides, if known</summary>
    public bool? Collision;
    /// <summary>category, see PropCategories</summary>
    public string Category = "decor";
    /// <summary>worth placing in ANY assembly, see PropCategories.Reusable</summary>
    public bool Reusable = true;
    /// <summary>occurrences seen across sets</summary>
    public int Count = 1;

    public Vector3 Size => BoxMax - BoxMin;
}

/// <summary>
/// How a prop is classified. One regex table, first match wins, "decor"
/// last as the catch-all. The category is decided by the name alone.
/// </summary>
public static class PropCategories
{
    public const string Furniture = "furniture";
    public const string Kitchen = "kitchen";
    public const string Bathroom = "bathroom";
    public const string Electronics = "electronics";
    public const string Gang = "gang / drugs";
    public const string Lab = "lab";
    public const string Security = "security / stash";
    public const string Junk = "junk";
    public const string Decor = "decor";

    private static Regex R(string p) => new(p, RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Display order for categories, with Decor last as in the rule table.
    /// </summary>
    public static readonly string[] All = [Furniture, Kitchen, Bathroom, Electronics, Gang, Lab, Security, Junk, Decor];

    static readonly (string Category, Regex Match)[] Rules =
    [
        (Lab, R(@"meth|_lab|lab_|chem|beaker|flask|burner|vat|_still|press_|drying|dryer_rack|heat_?lamp|hydro|grow_?light|weed_?(plant|pot|tray|dry)|coke_?(press|table|cut)|cutting|tub_|barrel_chem|gas_?mask|lab_table|scale_lab")),
        (Gang, R(@"weed|coke|cocaine|crack|drug|baggy|bag_?drug|cash|money|stack|gun|rifle|pistol|ammo|weapon|bong|pipe_crack|syringe|needle|joint|scale|brick_|pills|gang|bandana|tag_|graffiti|spray_?can")),
        (Security, R(@"cctv|camera_sec|security|safe_|_safe|vault|(?<!c)lock|alarm|sandbag|barricade|board_?up|boarded|plank|bars|grille|keypad|panic|monitor_sec|stash|hidden|hatch")),
        (Bathroom, R(@"toilet|loo(?![nr])|bath|shower|basin|towel|tap_|sink_b|bidet|toothbrush|shampoo|soap|bathmat|urinal")),
        (Kitchen, R(@"fridge|oven|cooker|hob|micro|kettle|toaster|kitch|_kit_|kit_|counter|worktop|plate|_cup|mug|pan_|pot_k|cereal|food|pizza|takeaway|bottle_?(milk|ketchup)|dishwash|extractor|hood|sink")),
        (Electronics, R(@"tv|_pc|pc_|laptop|monitor|console|radio|speaker|phone|stereo|keyboard|printer|hifi|amp_|dvd|vcr|game_?console|router|fan_|lamp_?desk")),
        (Junk, R(@"rub_|rubbish|trash|bin_|_bin|junk|binbag|bag_|box_|_box|crate|debris|bottle|can_|newspaper|paper_|cardboard|dirty|pile|mess|litter|tyre|clothes_?(pile|heap)|laundry|cig|ashtray|pallet")),
        (Furniture, R(@"sofa|couch|chair|stool|table|bed|desk|shelf|shelv|cabinet|cupboard|wardrobe|dresser|drawer|bench|armchair|ottoman|bookcase|sideboard|nightstand|mattress|futon|recliner")),
        (Decor, R(@"art|frame|plant|vase|lamp|rug|curtain|blind|picture|poster|clock|candle|statue|book|mirror|cushion|ornament|photo|flower|sculpt|tapestry|light")),
    ];

    public static string Classify(string? name)
    {
        // A null name classifies as an empty string, which no rule matches, so it falls to Decor.
        var n = name ?? "";
        // Order matters: Lab is tested before Gang so "weed_plant" or "coke_press" land in Lab,
        // and Kitchen before Junk so "sink" or "plate" are not taken as junk.
        foreach (var (cat, rx) in Rules) if (rx.IsMatch(n)) return cat;
        return Decor;
    }

    /// <summary>
    /// Not a question of category, a question of MODEL: which vanilla models
    /// make sense dropped in ANY assembly at all.
    /// </summary>
    public static bool Reusable(string name, Vector3 size, bool? collision)
    {
        var n = name ?? "";

        // Over 5m on both horizontal axes is a wall section or a floor tile.
        if (size.X > 5f && size.Y > 5f) return false;

        // Decals, shadows, reflections, proxies and LODs are render helpers, never placed alone.
        if (Regex.IsMatch(n, @"_(decal|shadow|reflect|proxy|lod)", RegexOptions.IgnoreCase)) return false;
        // Structural pieces belong to the building shell, not to furnishing.
        if (Regex.IsMatch(n, @"stair|_struct|ramp|partition|_beam|column|pillar|railing|balust|_ivy|ivy_|_glass\d|glazing|_window|_ceiling|_floor\b|skylight",
                RegexOptions.IgnoreCase)) return false;

        // A melted model is kept only when known to collide and not named as a shell, wall, floor,
        // ceiling, skirt or trim piece; unknown collision counts as no.
        return !Melted.IsMatch(n) || (collision == true
            && !Regex.IsMatch(n, @"_(shell|wall|floor|ceil|skirt|trim)", RegexOptions.IgnoreCase));
    }

    /// <summary>
    /// Matches the name patterns of baked room geometry such as "v_12_" prefixes and detail or
    /// shell suffixes.
    /// </summary>
    static readonly Regex Melted = R(@"^v_\d+_|_shell|_mesh_|_details?$|_dtl|_decal|_shadow|_ref$|_proxy|_emis|_glow|_reflect|_ceil|_floor|_wall|_skirt|_trim|_win\d|_lod");
}

/// <summary>
/// The themes and overlay layers a set can be assembled with, and their labels.
/// </summary>
public static class SetThemes
{
    public static readonly string[] Themes = ["empty", "furnished", "stash", "lab"];
    public static readonly string[] Layers = ["dirt", "trash", "tags", "boarded_windows", "bullet_holes"];
    /// <summary>
    /// Themes first, then layers; a name in both would appear twice.
    /// </summary>
    public static readonly string[] All = [.. Themes, .. Layers];
    public static readonly Dictionary<string, string> Labels = new()
    {
        ["empty"] = "Empty (vide)", ["furnished"] = "Furnished (meublé)",
        ["stash"] = "Stash (planque)", ["lab"] = "Lab (labo)",
        ["dirt"] = "Dirt (saleté)", ["trash"] = "Trash (déchets)",
        ["tags"] = "Tags", ["boarded_windows"] = "Boarded windows (fenêtres barricadées)",
        ["bullet_holes"] = "Bullet holes (impacts)",
    };
}
