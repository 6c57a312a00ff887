/*
 * Sorts furniture props into named roles by testing each prop's name against a role's pattern and
 * its bounding size against that role's size band, then picks one prop per role by weighted
 * chance. Build fills the role lists in three passes: catalogue stats by descending count, then
 * set items, then an optional outside search for roles that still have few candidates. One shared
 * seen-set means a name lands in at most one role list. RoleOf is the classifier: the first role
 * in table order whose pattern and size both match wins. Pick ranks a role's list by how often
 * each prop occurs, plus noise and luxury and Home shifts, and Home must be set before Pick for it
 * to count.
 */
using System.Numerics;
using System.Text.RegularExpressions;

namespace WelreTo.Core.Tools.Interior;

/// Role matcher for furniture props. A role here is a name pattern AND a size band, so nothing
/// can win a role it cannot look like.
public sealed class RoleBook
{
    /// <summary>
    /// When true, Pick takes 4 off names that NotHome matches and adds 1.6 to household-prefixed
    /// ones; Build leaves it false, so the caller sets it on the built book.
    /// </summary>
    public bool Home;

    /// <summary>
    /// Role name to candidate list, filled only by Build; a role with no candidates has no key at
    /// all, which makes Pick return null for it.
    /// </summary>
    public readonly Dictionary<string, List<PropStat>> ByRole = [];

    // Prefixes that read as luxury sets, and those that read as plain kit furniture.
    static readonly string[] LuxPrefix = [ "apa_", "ex_", "sf_", "h4_", "sum_", "imp_", "tr_", "hei_", "xm3_", "m24_", "m25_", "vw_" ];
    /// <summary>
    /// Both prefix lists are tested with a case-sensitive StartsWith, so a name in another case
    /// gets no luxury shift; no prefix appears in both lists.
    /// </summary>
    static readonly string[] PoorPrefix = [ "v_res_", "prop_", "v_ind", "v_ret_", "v_16_", "v_24_" ];

    /// <summary>
    /// First throws when the role name is not in the table, so callers should pass a name from
    /// RoleNames.
    /// </summary>
    public static Regex RoleRegex(string role) => Roles.First(r => r.Name == role).Rx;

    /// Household furniture kits; <see cref="NotHome"/> names what never belongs in a home.
    static readonly string[] HomePrefix = [ "v_res_", "apa_mp_h_", "apa_p_h_", "hei_heist_", "ex_mp_h_", "ex_p_h_", "v_ilev_", "v_49_", "v_57_", "v_54_", "hei_v_", "apa_v_" ];
    /// <summary>
    /// The caret anchors only the first alternative group, so those prefixes must start the name,
    /// while the trailing words such as office or casino match anywhere in it; m2\d_ covers m20_
    /// through m29_.
    /// </summary>
    static readonly Regex NotHome = new("^(v_corp_|ch_|prop_venice|v_med_|sf_|ex_prop_offchair|ex_prop_exec_bed|v_ret_|prop_ff_|v_ind_|gr_|bkr_|xm_|ba_|vw_|tr_|prop_bar_|imp_|prop_off|v_club|prop_yacht|h4_|prop_ld_farm|m2\\d_|prop_chint|prop_ch_|ex_prop_|v_serv_|prop_cs_|prop_tool|prop_box)" +
        "|offchair|office|chair_?office|_off_|swivel|steel|industrial|hospital|_med_|casino|yacht", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// Never decor: drug props and the drug-store nick-nacks (<c>ret_ml_menthol</c> is not a candle).
    static readonly Regex Never = new("ret_ml_|_ml_table|meth|cocaine|coke_|weed_|apecrate", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Length and width are the larger and smaller of the X and Y extents, so a prop turned ninety
    /// degrees in plan still fits its band; for (0.5, 2.0, 0.9) L is 2.0, W is 0.5 and the height Z
    /// is 0.9.
    /// </summary>
    static float L(Vector3 s) => MathF.Max(s.X, s.Y);
    static float W(Vector3 s) => MathF.Min(s.X, s.Y);

    /// <summary>
    /// Order matters because RoleOf returns the first match. A sink with height 0.9 and length 0.8
    /// becomes ksink, and only a sink outside that band, such as height 0.5, falls through to
    /// basin. Patterns that open with a lookahead reject a name when an excluded word appears
    /// anywhere in it, so pillow keeps a name out of bed.
    /// </summary>
    static readonly Role[] Roles =
    [
        new("bed",       X("^(?!.*(chest|drawer|table|light|lamp|rug|art|side|cover|pillow|sheet|throw|bunk)).*(bed(_|\\d|$)|_bed_|bed_double|double_bed|single_bed|bedframe)"), s => L(s) is > 1.8f and < 3.3f && W(s) > 1.2f && s.Z is > .3f and < 1.8f),
        new("nightstand",X("bedside|nightstand|night_stand|bed_?table|bedsidetable"),                                                                                s => L(s) is > .3f and < .8f && s.Z is > .35f and < .8f),
        new("wardrobe",  X("^(?!.*(art|rail|door)).*(wardrobe|armoire)"),                                                                                              s => s.Z > 1.5f && L(s) is > .6f and < 2.6f),
        new("dresser",   X("^(?!.*(art|bed_chest|tool|ice|medic|tea|treasure)).*(dresser|drawer|chest)"),                                                              s => s.Z is > .5f and < 1.4f && L(s) is > .6f and < 2.2f),
        new("sofa",      X("sofa|couch|settee"),                                                                                                                       s => L(s) is > 1.5f and < 3.4f && W(s) is > .6f and < 1.3f && s.Z is > .5f and < 1.2f),
        new("armchair",  X("armchair|chairarm|easychair|easy_chair|lounge_?chair|club_?chair"),                                                                        s => L(s) is > .55f and < 1.2f && s.Z is > .6f and < 1.3f),
        new("coffee",    X("coffee|ctable|coftable|tab_?coffee|table_?low|lowtable"),                                                                                  s => s.Z is > .2f and < .6f && L(s) is > .5f and < 1.8f),
        new("tvstand",   X("^(?!.*(cctv|studio|control|desk)).*(media|tv_?stand|tvunit|tv_?cab|tv_?table|console)"),                                                                        s => s.Z is > .3f and < .9f && L(s) is > .9f and < 2.6f),
        // CCTV is a camera, not a screen.
        new("tv",        X("^(?!.*(bracket|studio|scr_|screen|cctv|stand|table|cab)).*(tv_?flat|television|_tv(_|\\d|$)|flat_?tv)"),                                  s => L(s) is > .7f and < 2.2f && W(s) < .45f && s.Z is > .4f and < 1.4f),
        new("dtable",    X("din.*table|dining|table_?din|table(_|\\d|$)"),                                                                                             s => s.Z is > .65f and < .85f && L(s) is > 1.1f and < 2.8f && W(s) > .7f),
        new("dchair",    X("din.*chair|dinechair|dining_?chair|chair(_|\\d|$)"),                                                                                       s => s.Z is > .75f and < 1.15f && L(s) is > .38f and < .7f),
        new("desk",      X("^(?!.*(lamp|chair|draw|tidy|decal|detail|sign)).*desk"),                                                                                  s => s.Z is > .65f and < 1.45f && L(s) is > .9f and < 3.1f && W(s) < 1.3f),
        new("ochair",    X("offchair|off_?chair|office.*chair|chair_?off|deskchair|desk_?chair|swivel"),                                                              s => L(s) is > .45f and < .9f && s.Z > .75f),
        new("floorlamp", X("lampstand|floor_?lamp|lamp_?floor|standlamp|stand_?lamp|lamp_?stand"),                                                                    s => s.Z > 1.1f && L(s) < .9f),
        new("tablelamp", X("lamptable|table_?lamp|lamp_?table|lit_lamp|desk_?lamp"),                                                                                    s => s.Z is > .2f and < .85f && L(s) < .6f),
        new("rug",       X("rug|carpet|mat_"),                                                                                                                         s => s.Z < .06f && L(s) is > 1.2f and < 4.5f),
        new("plant",     X("plant|palm|planter|tree_?pot|fern|ficus"),                                                                                                 s => s.Z is > .6f and < 2.4f && L(s) < 1.2f),
        new("sideboard", X("sideboard|side_?board|credenza|buffet|cabinet|commode"),                                                                                   s => s.Z is > .5f and < 1.2f && L(s) is > .8f and < 2.6f && W(s) < .65f),
        new("bookshelf", X("bookcase|book_?shelf|shelf_?book|shelving|shelves"),                                                                                       s => s.Z > 1.3f && L(s) is > .6f and < 2.6f && W(s) < .6f),
        new("fridge",    X("^(?!.*(door|shelf|magnet|_lod)).*(fridge|refrig)"),                                                                                          s => s.Z > 1.4f && L(s) < 1.3f),
        new("oven",      X("oven|cooker|stove|hob"),                                                                                                                   s => s.Z is > .6f and < 1.1f && L(s) < 1.3f),
        new("counter",   X("counter|kit_?unit|kitchen_?unit|worktop|kitch_?cab|cupboard|kitchen"),                                                                                    s => s.Z is > .75f and < 1.05f && L(s) is > .5f and < 3.2f && W(s) < .8f),
        new("ksink",     X("sink"),                                                                                                                                    s => s.Z is > .7f and < 1.1f && L(s) is > .5f and < 2.2f),
        new("hood",      X("hood|extractor"),                                                                                                                          s => L(s) < 1.4f),
        new("toilet",    X("toilet|_loo|wc_|lavatory"),                                                                                                                s => s.Z is > .35f and < 1.2f && L(s) < 1f),
        new("basin",     X("basin|sink|vanity"),                                                                                                                       s => s.Z is > .15f and < 1.1f && L(s) < 1.6f),
        new("shower",    X("shower"),                                                                                                                                  s => L(s) is > .7f and < 2.2f && s.Z > 1.4f),
        new("bath",      X("bath(?!room)|bathtub|tub(_|\\d|$)"),                                                                                                       s => L(s) is > 1.3f and < 2.2f && s.Z is > .4f and < 1f),
        new("mirror",    X("mirror"),                                                                                                                                  s => W(s) < .15f && L(s) is > .3f and < 1.8f),
        new("wallart",   X("art|painting|picture|frame|canvas|poster"),                                                                                                s => W(s) < .12f && L(s) is > .4f and < 2.2f && s.Z is > .3f and < 1.6f),
        new("decor",     X("candle|vase|book_?stack|bowl|sculpt|trinket|ornament|statue|fig|flower|dec_"),                                                             s => L(s) is > .08f and < .6f && s.Z is > .05f and < .7f),
        new("ceiling",   X("light_?ceiling|ceiling_?light|ceil_?lamp|ceilinglamp|ceiling_?lamp|pendant|chandelier|lightpendant"),                                                s => L(s) is > .2f and < .9f && s.Z < .9f),
        new("stool",     X("stool"),                                                                                                                                   s => L(s) < .6f && s.Z is > .4f and < 1.1f),
        new("barcounter",X("^(?!.*(fridge|cooler|stool|chair|light|sign|sink|shelf|glass)).*(bar_?counter|barcounter|bar_?top|bar(_|\\d|$))"),                                                     s => s.Z is > .9f and < 1.3f && L(s) > 1.2f),
        new("speaker",   X("speaker"),                                                                                                                                 s => s.Z is > .5f and < 2.2f && L(s) < 1.2f),
        new("booth",     X("booth|banquette|seat_?bench"),                                                                                                             s => L(s) is > 1.2f and < 4f && s.Z is > .6f and < 1.5f),
        new("filing",    X("filing|file_?cab"),                                                                                                                        s => s.Z is > .5f and < 1.6f && L(s) < 1.1f),
        new("curtain",   X("curtain|drape"),                                                                                                                           s => W(s) < .35f && L(s) is > .3f and < 2.6f && s.Z is > 1.4f and < 3.3f),
        new("sidetable", X("side_?table|sidetable|tab_?side|end_?table|tablesml|table_?sml|small_?table"),                                                            s => s.Z is > .35f and < .75f && L(s) is > .3f and < .9f),
        new("washer",    X("washing|washer|dryer|mlaundry"),                                                                                                           s => s.Z is > .7f and < 1.1f && L(s) < .9f),
        new("recdesk",   X("^(?!.*(decal|detail|sign|proxy|elevator|light|lamp|chair|plant|shad|edge|mirr|screen|dam)).*(reception_?desk|receptiondesk|frontdesk|front_?desk|pay_counter|bank_?counter|bankcounter|desk_?rec|info_?desk|lobby_?desk)"),
            s => s.Z is > .8f and < 1.35f && L(s) is > 1.2f and < 6.2f),
        new("bench",     X("^(?!.*(work|press|weight|gym|tool|muscle|park|lights)).*(bench|waiting|seat_?row|row_?seat|airport_?seat|chairs_?row)"),         s => L(s) is > 1.2f and < 3.4f && s.Z is > .4f and < 1.2f),
        new("rail",      X("clothes_?rail|clothesrail|clothes_?rack|garment_?rail"),                                                                                  s => L(s) is > .7f and < 2.6f && s.Z is > 1f and < 2.3f),
        // Retail gondolas. Lengths only, no depth.
        new("gondola",   X("^(?!.*(proxy|shadow|door|frame|lod)).*(247_?shelves|247_?shelf|gondola|liq_?shelf|snack_?rack|grocery_?shelf|shelves_?ret)"),
            s => L(s) is > .9f and < 3.4f && s.Z is > .9f and < 2.4f),
        // Lengths only, not depth.
        new("showcase",  X("^(?!.*(proxy|shadow|door|frame|lod|dam|broken|smash)).*(jewel_?cab|jewel_?case|jewel_?counter|display_?case|display_?unit|displayc|showcase|vitrine|glass_?case|watch_?case)"),
            s => L(s) is > .6f and < 3f && s.Z is > .8f and < 2.4f),
        new("till",      X("^(?!.*(dam|still|truck)).*(till_0|_till$|shop_till|cashreg|cash_?reg)"),                                                                  s => L(s) < .7f && s.Z < .6f),
        new("shopcounter",X("pay_counter|shop_?counter|new_j_counter|counter_0\\d_glass|ff_counter|_counter_0"),                                                        s => s.Z is > .8f and < 1.3f && L(s) is > .9f and < 3.6f),
        new("shopshelf", X("^(?!.*(proxy|shadow|door|frame|glass|dining)).*(shelfrk|shelffloor|shelf_?unit|shelving|shelves|metalshelf)"),                                                                            s => s.Z > 1.3f && L(s) is > .8f and < 3f && W(s) < .9f),
    ];

    /// <summary>
    /// Listed in table order, and this field must stay below Roles because static initializers run
    /// top to bottom; above it, Roles would still be null and Select would throw.
    /// </summary>
    public static readonly string[] RoleNames = Roles.Select(r => r.Name).ToArray();

    /// <summary>
    /// Every pattern is compiled case-insensitive, so name case never affects role matching, unlike
    /// the prefix checks in Pick.
    /// </summary>
    static Regex X(string p) => new(p, RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Size receives the prop's full extent vector and decides the size band on its own, apart from
    /// the name pattern.
    /// </summary>
    sealed record Role(string Name, Regex Rx, Func<Vector3, bool> Size);

    /// <summary>
    /// Resolution order per role: builtin stats, then prop sets, then (optionally) a live
    /// game-archive name search for names stats never saw.
    /// </summary>
    public static RoleBook Build(PropCatalogue cat, Func<Regex, IEnumerable<PropStat>>? gameSearch = null)
    {
        RoleBook b = new();
        // Shared by all three passes so a name claimed by an earlier pass is never added again.
        HashSet<string> seen = [];
        // Every type list is flattened and sorted by Count, highest first, so when a name occurs
        // under several types, the most frequent copy is the one kept.
        foreach (PropStat s in cat.ByType.Values.SelectMany(l => l).OrderByDescending(s => s.Count))
        {
            // The name is marked before it is classified, so a name that fits no role here is also
            // shut out of the set and search passes.
            if (!seen.Add(s.Name)) continue;
            // RoleOf also drops names that the Never pattern matches.
            string? r = RoleOf(s.Name, s.Size);
            if (r is null) continue;
            // A role's list is only created once its first candidate appears.
            if (!b.ByRole.TryGetValue(r, out List<PropStat>? l)) b.ByRole[r] = l = [];
            l.Add(s);
        }
        foreach (SetItem s in cat.Sets.Values.SelectMany(l => l).SelectMany(st => st.Items))
        {
            // Set items carry no usage count; Count 1 scores them in Pick like a prop seen once,
            // ln 3 ≈ 1.10.
            PropStat ps = new() { Name = s.Name, Type = "set", Count = 1, Min = s.Min, Max = s.Max };
            // Unlike the first pass, a set item is marked seen only after it gets a role, so an
            // item that fits no role leaves its name free for another set item or the search.
            if (seen.Contains(ps.Name)) continue;
            string? r = RoleOf(ps.Name, ps.Size);
            if (r is null) continue;
            seen.Add(ps.Name);
            if (!b.ByRole.TryGetValue(r, out List<PropStat>? l)) b.ByRole[r] = l = [];
            l.Add(ps);
        }
        if (gameSearch is not null)
        {
            foreach (Role role in Roles)
            {
                b.ByRole.TryGetValue(role.Name, out List<PropStat>? have);
                // A role that already has 6 or more candidates skips the search, except six small
                // or wall-mounted roles that always search; sofa with 6 is skipped, while wallart
                // with 20 still searches.
                if (have is not null && have.Count >= 6 && role.Name is not ("ceiling" or "decor" or "tablelamp" or "wallart" or "mirror" or "hood")) continue;
                // The search gets the role's own regex, and a null result counts as no hits.
                foreach (PropStat s in gameSearch(role.Rx) ?? [])
                {
                    // Only the size band, Never and seen are checked here, not the regex or the
                    // earlier roles. seen.Add runs last, so a rejected name stays unmarked.
                    if (!role.Size(s.Size) || Never.IsMatch(s.Name) || !seen.Add(s.Name)) continue;
                    // Creates and stores the list in ByRole the first time this role gains a
                    // search hit.
                    have ??= b.ByRole[role.Name] = [];
                    have.Add(s);
                    // The cap is checked after each add, so a list that starts empty stops at 41,
                    // and a list already over 40 still gains one hit.
                    if (have.Count > 40) break;
                }
            }
        }
        return b;
    }

    public static string? RoleOf(string name, Vector3 size)
    {
        // Null or empty names and Never matches get no role.
        if (string.IsNullOrEmpty(name) || Never.IsMatch(name)) return null;
        // First role in table order whose pattern and size both hold; no match returns null.
        foreach (Role r in Roles) if (r.Rx.IsMatch(name) && r.Size(size)) return r.Name;
        return null;
    }

    public PropStat? Pick(string role, Random rng, float luxury, Func<PropStat, bool>? ok = null)
    {
        // Unknown role or empty list gives null before any random draw.
        if (!ByRole.TryGetValue(role, out List<PropStat>? list) || list.Count == 0) return null;
        // If ok rejects every candidate, FirstOrDefault yields the default tuple, whose S is null,
        // so Pick returns null.
        return list.Where(s => ok is null || ok(s))
            .Select(s =>
            {
                // Frequency dominates: Count 100 gives ln 102 ≈ 4.62 and Count 1 gives ln 3 ≈
                // 1.10, while the noise adds only up to 1.2.
                float v = MathF.Log(2 + s.Count) + (float)rng.NextDouble() * 1.2f;
                bool lux = LuxPrefix.Any(p => s.Name.StartsWith(p));
                bool poor = PoorPrefix.Any(p => s.Name.StartsWith(p));
                // Above 0.6 luxury lifts luxury prefixes by 1.2 and lowers plain ones by 0.6;
                // below 0.35 it favours plain by 1 and lowers luxury by 0.8. Between the two there
                // is no shift, so at 0.8 an apa_ item seen once scores 2.30 plus noise.
                if (luxury > .6f) v += lux ? 1.2f : poor ? -.6f : 0;
                else if (luxury < .35f) v += poor ? 1f : lux ? -.8f : 0;
                // At home, office and shop kit loses outright and household sets win.
                if (Home)
                {
                    // v_res_ is both a plain and a household prefix, so at home with luxury under
                    // 0.35 it gains 1 + 1.6 = 2.6.
                    if (NotHome.IsMatch(s.Name)) v -= 4f;
                    else if (HomePrefix.Any(p => s.Name.StartsWith(p))) v += 1.6f;
                }
                // The highest score wins; OrderByDescending is stable, so equal scores keep list
                // order.
                return (S: s, V: v);
            }).OrderByDescending(t => t.V).FirstOrDefault().S;
    }
}
