/*
 * Turns a free-text English or French description of a place into an InteriorBrief: the kind of
 * place, named and sized rooms, wanted fixtures and style values. Parse first reduces the sentence
 * to a lowercase, space-padded string with punctuation replaced by " , ". Every later lookup runs
 * on that string through Has, which matches only whole words or phrases. Room aliases with
 * optional counts are merged with the default rooms for the place kind, then ordered and sized.
 * Style values come from keyword flags, and a matched place look overrides some of them; Phrase
 * pulls out the wall, floor and ceiling descriptions.
 */
namespace WelreTo.Core.Tools.Interior;

/// <summary>
/// Turns a sentence into a <see cref="InteriorBrief"/>. “A nightclub with a red piano, two toilets, a toilet, storage, and a backroom VIP room.”
/// </summary>
public static class PromptParser
{
    /// <summary>
    /// Count words read just before a room alias. The keys are joined into the room regex
    /// alternation, so "deux chambres" counts 2 and "a bedroom" counts 1; digit counts are parsed
    /// separately.
    /// </summary>
    private static readonly Dictionary<string, int> Numbers = new()
    {
        ["one"] = 1, ["a"] = 1, ["an"] = 1, ["single"] = 1, ["two"] = 2, ["double"] = 2,
        ["three"] = 3, ["four"] = 4, ["five"] = 5, ["six"] = 6,
        ["un"] = 1, ["une"] = 1, ["deux"] = 2, ["trois"] = 3, ["quatre"] = 4, ["cinq"] = 5, ["six"] = 6
    };

    // Longest alias wins, so "fitting room" is not read as "room".
    private static readonly (string Type, string[] Aliases)[] RoomWords =
    [
        ("bedroom",  ["bedroom", "bedrooms", "chambre", "chambres", "master suite"]),
        ("bathroom", ["bathroom", "bathrooms", "salle de bain", "salles de bain", "shower room", "en-suite", "ensuite"]),
        ("toilet",   ["toilet", "toilets", "toilettes", "restroom", "restrooms", "wc"]),
        ("kitchen",  ["kitchen", "kitchens", "cuisine"]),
        ("dining",   ["dining room", "dining", "salle à manger", "salle a manger"]),
        ("living",   ["living room", "living", "lounge area", "salon", "séjour", "sejour"]),
        ("office",   ["office", "offices", "study", "bureau", "bureaux"]),
        // A meeting room is not an office — stacking two desks into a council
        // chamber is not what was asked for.
        ("meeting",  ["meeting room", "conference room", "boardroom", "salle de réunion", "salle de reunion",
                      "council chamber", "salle du conseil"]),
        ("fitting",  ["fitting room", "fitting rooms", "changing room", "changing rooms", "cabine d'essayage",
                      "cabines d'essayage", "cabine", "cabines"]),
        ("shop",     ["sales floor", "shop floor", "showroom", "surface de vente"]),
        ("closet",   ["walk-in closet", "walk in closet", "closet", "dressing", "wardrobe"]),
        ("bar",      ["bar counter", "home bar", "bar"]),
        ("club",     ["dance floor", "dancefloor", "piste de danse"]),
        ("vip",      ["vip room", "vip area", "vip", "carré vip", "carre vip"]),
        ("storage",  ["storage", "storeroom", "stock room", "réserve", "reserve", "cellar", "cave"]),
        ("laundry",  ["laundry", "buanderie"]),
        ("garage",   ["garage"]),
        ("gym",      ["gym", "fitness", "salle de sport"]),
        ("reception",["reception", "lobby", "accueil"])
    ];

    // What to assume when the sentence names no room.
    private static readonly (string Kind, string[] Words, string[] Rooms)[] Kinds =
    [
        ("gym",       ["fitness club"], ["gym", "reception", "toilet", "toilet", "storage"]),
        ("nightclub", ["nightclub", "night club", "club", "discothèque", "discotheque", "boîte de nuit", "boite de nuit"],
            ["club", "bar", "vip", "toilet", "toilet", "storage"]),
        ("restaurant",["restaurant", "diner", "café", "cafe", "bistro"], ["dining", "kitchen", "bar", "toilet", "storage"]),
        ("trap house",["trap house", "trap", "squat", "crack house", "drug"], ["living", "kitchen", "bedroom", "bathroom", "storage"]),
        ("penthouse", ["penthouse"], ["living", "kitchen", "dining", "bedroom", "bedroom", "bathroom", "bathroom", "closet"]),
        ("office",    ["office building", "offices", "agency", "agence", "company", "entreprise"], ["reception", "office", "office", "office", "toilet", "storage"]),
        ("house",     ["house", "maison", "villa", "mansion", "manoir"], ["living", "kitchen", "dining", "bedroom", "bedroom", "bathroom", "toilet"]),
        ("apartment", ["apartment", "apartement", "appartement", "flat", "studio", "loft", "condo"], ["living", "kitchen", "bedroom", "bathroom"]),
        ("shop",      ["clothing store", "clothes store", "clothing shop", "clothes shop", "boutique", "shop",
                       "store", "magasin", "supermarket", "superette", "convenience", "épicerie", "epicerie", "liquor", "pharmacy", "pharmacie"],
            ["shop", "storage", "office", "toilet"]),
        ("gym",       ["gym", "salle de sport", "fitness club"], ["gym", "reception", "toilet", "toilet", "storage"]),
        ("garage",    ["workshop", "garage", "atelier", "mechanic"], ["garage", "office", "toilet", "storage"])
    ];

    /// <summary>
    /// Colour words that Phrase keeps from the text around a wall, floor or ceiling noun; each
    /// single word is tested for membership.
    /// </summary>
    private static readonly string[] Colours =
    [
        "black", "white", "grey", "gray", "beige", "cream", "brown", "red", "dark red", "burgundy", "blue", "navy",
        "dark blue", "green", "dark green", "emerald", "olive", "yellow", "gold", "orange", "pink", "purple", "violet",
        "teal", "noir", "blanc", "gris", "beige", "marron", "rouge", "bleu", "vert", "vert foncé", "jaune", "doré", "rose", "violet"
    ];

    /// <summary>
    /// Floor materials Phrase keeps. When no floor noun carries a kept word, the first entry in
    /// this order found anywhere in the sentence is used, so order decides ties: "concrete floor"
    /// is absent but "marble bar, wood" gives "marble".
    /// </summary>
    private static readonly string[] FloorWords =
    [
        "marble", "wood", "wooden", "parquet", "tile", "tiles", "tiled", "carpet", "concrete", "linoleum", "vinyl", "stone", "laminate",
        "marbre", "bois", "carrelage", "moquette", "béton", "beton"
    ];
    /// <summary>
    /// Wall materials, used the same way as the floor list; the ceiling gets an empty list and so
    /// has no material fallback.
    /// </summary>
    private static readonly string[] WallWords =
    [
        "plaster", "wallpaper", "brick", "concrete", "wood", "panel", "panelling", "paneling", "marble", "tile", "stone",
        "papier peint", "brique", "béton", "beton", "lambris"
    ];

    // Things that are not floors or walls, and are named but have no room.
    private static readonly (string[] Words, string[] Tags)[] WantedWords =
    [
        (["pool table", "billiard", "billard", "snooker"], ["pooltable", "pool_table", "snooker"]),
        (["piano"], ["piano"]),
        (["jacuzzi", "hot tub", "spa bath"], ["jacuzzi", "hottub", "hot_tub"]),
        (["aquarium", "fish tank"], ["aquarium", "fishtank", "fish_tank"]),
        (["dj booth", "dj desk", "dj"], ["dj_deck", "djdeck", "dj_booth", "_dj_"]),
        (["arcade", "arcade machine", "borne"], ["arcade"]),
        (["fireplace", "cheminée", "cheminee"], ["fireplace"]),
        (["safe", "coffre-fort", "coffre fort"], ["safe_"]),
        (["punching bag", "sac de frappe"], ["punchbag", "punching"]),
        (["bunk bed", "lits superposés"], ["bunkbed", "bunk_bed"])
    ];

    /// <summary>
    /// Filler words dropped from a phrase segment before the keep filter in Phrase.
    /// </summary>
    private static readonly HashSet<string> Stop = new() { "and", "with", "the", "a", "an", "et", "avec", "le", "la", "les", "des", "du", "de" };

    /// <summary>
    /// A null prompt is handled as an empty one, which ends with the default apartment rooms.
    /// </summary>
    public static InteriorBrief Parse(string prompt)
    {
        var brief = new InteriorBrief { Prompt = prompt ?? "" };
        // Runs of punctuation become " , " and the string is padded with spaces so Has can find
        // words at either end; "Loft, two bedrooms." becomes " loft , two bedrooms , ".
        var t = $" {System.Text.RegularExpressions.Regex.Replace((prompt ?? "").ToLowerInvariant(), @"[,;.\n!?]+", " , ")} ";
        // Collapsing whitespace lets multi-word aliases such as "dining room" match with single
        // spaces.
        t = System.Text.RegularExpressions.Regex.Replace(t, @"\s+", " ");

        // A name in the places list beats a word in the kinds list.
        var look = PlaceLooks.Find(t, Has);
        // A house look is dropped when the sentence also says trap, squat or crack house, so "trap
        // house" falls through to the trap house kind instead.
        if (look?.Name == "house" && (Has(t, "trap") || Has(t, "squat") || Has(t, "crack house"))) look = null;
        // Kinds are searched in array order and the first entry with any matching word wins, so
        // "fitness club" is a gym, not a nightclub. With no match, FirstOrDefault yields a tuple
        // of nulls, leaving kind and rooms null.
        var (kind, words, rooms) = look != null
            ? (look.Name, look.Words, look.Rooms)
            : Kinds.FirstOrDefault(k => k.Words.Any(w => Has(t, w)));
        brief.Kind = kind ?? "apartment";

        // ---- rooms ----------------------------------------------------------
        var counts = new Dictionary<string, int>();
        // Character spans already counted as a room. A shorter alias inside a longer one, like
        // "vip" inside "vip room", overlaps a claimed span and is skipped, and so is any later
        // type whose alias hits the same text.
        var claimed = new List<(int From, int To)>();
        foreach (var (type, aliases) in RoomWords)
        {
            // Within one type the longest aliases run first so they claim their span before
            // shorter ones.
            foreach (var alias in aliases.OrderByDescending(w => w.Length))
            {
                // Optional count (digits or a Numbers key), then up to two other words, then the
                // alias between word boundaries; "two large marble bathrooms" gives the count
                // "two". The skipped words match only plain letters, é and hyphens.
                foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(t,
                    $@"(?:\b(\d+|{string.Join("|", Numbers.Keys)})\s+(?:[a-zé\-]+\s+){{0,2}})?\b{System.Text.RegularExpressions.Regex.Escape(alias)}\b"))
                {
                    // Start of the alias itself inside the match, so the overlap test uses the
                    // alias span, not the count prefix.
                    var s = m.Index + m.Value.LastIndexOf(alias, StringComparison.Ordinal);
                    if (claimed.Any(r => s < r.To && s + alias.Length > r.From)) continue;
                    claimed.Add((s, s + alias.Length));

                    var n = 1;
                    // Digits parse with the invariant culture; otherwise the group holds a count
                    // word and is looked up in Numbers.
                    if (m.Groups[1].Success)
                        n = int.TryParse(m.Groups[1].Value, System.Globalization.NumberStyles.Integer,
                                         System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : Numbers[m.Groups[1].Value];
                    // Each count is clamped to 1..12 and repeated mentions keep the largest, so
                    // "two toilets, a toilet" gives 2 toilets, not 3, and "0 bedrooms" gives 1.
                    counts[type] = Math.Max(counts.TryGetValue(type, out var existing) ? existing : 0, Math.Clamp(n, 1, 12));
                }
            }
        }

        // “A home bar” in an apartment is not a room of its own.
        if (brief.Kind == "apartment" && counts.ContainsKey("bar") && Has(t, "home bar"))
            counts.Remove("bar");

        // Named rooms are expanded one entry per room, then the kind's defaults top the list up: a
        // default is added only while the list holds fewer of that type than the default list
        // does, and never for a type the sentence named. A nightclub with "a bar" adds club, vip,
        // two toilets and storage but no second bar. With no kind, the apartment set is walked
        // against an empty array and adds nothing.
        var list = new List<string>();
        foreach (var (type, n) in counts)
            for (var i = 0; i < n; i++) list.Add(type);

        // If the sentence named none of them, use the usual set — but never add a
        // room a name implies that was already asked for.
        foreach (var r in rooms ?? Kinds.First(k => k.Kind == "apartment").Rooms)
            if (list.Count(x => x == r) < (rooms ?? Array.Empty<string>()).Count(x => x == r) && !counts.ContainsKey(r))
                list.Add(r);
        // Reached when no room was named and nothing was added from defaults, for example an empty
        // prompt.
        if (list.Count == 0) list.AddRange(["living", "kitchen", "bedroom", "bathroom"]);
        // A bedroom gets a bathroom unless the sentence itself mentioned bathrooms, in which case
        // its count stands.
        if (!counts.ContainsKey("bathroom") && list.Contains("bedroom") && !list.Contains("bathroom")) list.Add("bathroom");

        // Types that occur more than once get numbered names such as bedroom_1 and bedroom_2, and
        // single ones keep the bare type. Asked marks types the sentence named, as opposed to
        // defaults.
        foreach (var group in list.GroupBy(x => x))
        {
            var i = 0;
            var total = group.Count();
            foreach (var type in group)
            {
                brief.Rooms.Add(new RoomRequest { Type = type, Name = total <= 1 ? type : $"{type}_{++i}", Asked = counts.ContainsKey(type) });
            }
        }

        // "plateau" is read as the French word for an open floor.
        bool openSpace = Has(t, "open space") || Has(t, "open-space") || Has(t, "open plan") || Has(t, "open-plan")
                         || Has(t, "openspace") || Has(t, "plateau");
        // The first office, or a new one inserted at the front, becomes open_space and is marked
        // as asked; reception rooms are removed and other rooms stay.
        if (openSpace)
        {
            // One room — the whole footprint is the thing that was described.
            var only = brief.Rooms.FirstOrDefault(r => r.Type == "office");
            if (only == null)
            {
                only = new RoomRequest { Type = "office" };
                brief.Rooms.Insert(0, only);
            }
            only.Name = "open_space";
            only.Asked = true;
            brief.Rooms.RemoveAll(r => r.Type == "reception");
        }

        // Which room reads as the point of the place.
        var main = openSpace ? "office"
            : look != null ? look.MainRoom
            : brief.Kind switch { "shop"=>"shop","nightclub"=>"club","restaurant"=>"dining","office"=>"reception","gym"=>"gym","garage"=>"garage", _ => "living" };

        // The main room first, service rooms (toilet, bathroom, …) last, and
        // within each group the larger rooms first.
        brief.Rooms = brief.Rooms.OrderBy(r => r.Type == main ? 0 : 1).ThenBy(r => r.Type is "toilet" or "bathroom" or "storage" or "closet" or "laundry" ? 1 : 0)
            .ThenByDescending(r => r.EffectiveArea).ToList();

        // ---- things that are not rooms -------------------------------------
        foreach (var (aliases, tags) in WantedWords)
            if (aliases.Any(w => Has(t, w))) brief.Wanted.Add(tags);

        // ---- style ----------------------------------------------------------
        var style = brief.Style;
        // Each part takes the first noun in its list whose neighbouring words yield something
        // kept.
        style.Walls   = Phrase(t, WallWords, ["wall", "walls", "mur", "murs"]);
        style.Floor   = Phrase(t, FloorWords, ["floor", "floors", "flooring", "sol", "sols"]);
        // With no material list, the ceiling keeps only colour and finish words and is empty when
        // none are found.
        style.Ceiling = Phrase(t, [], ["ceiling", "ceilings", "plafond"]);

        // Penthouse and mansion count as luxury even without a luxury word.
        bool lux   = Has(t, "luxury") || Has(t, "luxurious") || Has(t, "luxe") || Has(t, "penthouse") || Has(t, "mansion")
                     || Has(t, "high-end") || Has(t, "haut de gamme");
        // "sale" (French for dirty) and "old" count as dirty here too.
        bool dirty = Has(t, "dirty") || Has(t, "trap") || Has(t, "squat") || Has(t, "abandoned") || Has(t, "sale")
                     || Has(t, "abandonné") || Has(t, "old") || Has(t, "run-down");
        bool worn  = Has(t, "slightly dirty") || Has(t, "a bit dirty") || Has(t, "lived-in") || Has(t, "lived in")
                     || Has(t, "worn") || Has(t, "un peu sale") || Has(t, "légèrement sale") || Has(t, "legerement sale") || Has(t, "usé");
        bool clean = Has(t, "spotless") || Has(t, "pristine") || Has(t, "immaculate") || Has(t, "impeccable")
                     || Has(t, "très classe") || Has(t, "tres classe") || Has(t, "very classy");
        // "Worn" overrides dirty, so "slightly dirty" does not get the trap house values.
        if (worn) dirty = false; // a little worn is neither a trap house nor a show flat
        // With nothing said, Luxury is 0.5 and Dirt 0.25; "luxury" gives 0.9 and 0.05; "dirty"
        // gives 0.1 and 0.9; a clean word forces Dirt to 0 and raises Luxury to at least 0.8.
        style.Luxury = lux ? 0.9f : dirty ? 0.1f : 0.5f;
        style.Dirt   = dirty ? 0.9f : lux ? 0.05f : 0.25f;
        if (worn) style.Dirt = 0.45f;
        if (clean) { style.Dirt = 0f; style.Luxury = Math.Max(style.Luxury, 0.8f); }
        // Luxury is tested first, so a luxury nightclub gets 3.4 here; a matched look can still
        // raise it below.
        style.CeilingHeight = lux ? 3.4f : brief.Kind == "nightclub" ? 4.5f : brief.Kind is "garage" or "gym" ? 4f : 3f;

        // A look supplies its name, copies of its per-room lists, a ceiling height that can only
        // raise the current one, and its light temperature. Its own luxury and dirt apply only
        // when the sentence had no luxury or dirty word.
        if (look != null)
        {
            style.Look        = look.Name;
            style.ByRoom      = look.ByRoom.ToDictionary(k => k.Key, k => k.Value.ToArray());
            if (!lux && !dirty)
            {
                style.Luxury = clean ? Math.Max(look.Luxury, 0.8f) : look.Luxury;
                style.Dirt   = clean ? 0f : worn ? 0.45f : look.Luxury > 0.7f ? 0.05f : 0.2f;
            }
            style.CeilingHeight = Math.Max(style.CeilingHeight, look.Ceiling);
            style.LightKelvin   = look.Kelvin;
        }
        // Light words override any look: warm or gold words give 2700 K and cold or clinical words
        // 6000 K. A dirty place with neither gets 4500 K; otherwise the look's value or the
        // default stays.
        if (Has(t, "warm") || Has(t, "gold") || Has(t, "chaud") || Has(t, "doré") || Has(t, "cosy") || Has(t, "cozy")) style.LightKelvin = 2700;
        else if (Has(t, "cold") || Has(t, "neon") || Has(t, "froid") || Has(t, "hospital") || Has(t, "clinical")) style.LightKelvin = 6000;
        else if (dirty) style.LightKelvin = 4500;

        // Big-window words give 2 and win even in a nightclub; no-window words or a nightclub or
        // garage give 0; otherwise the look's value, or 1 without a look.
        style.Windows = Has(t, "floor-to-ceiling") || Has(t, "floor to ceiling") || Has(t, "baie vitrée") || Has(t, "baies vitrées")
                        || Has(t, "panoramic") || Has(t, "large windows") || Has(t, "big windows")
                        ? 2 : Has(t, "no window") || Has(t, "no windows") || Has(t, "windowless") || Has(t, "sans fenêtre") || Has(t, "sans fenetre")
                              || brief.Kind is "nightclub" or "garage" ? 0 : look?.Windows ?? 1;
        // A nightclub defaults to red light if red is mentioned anywhere, else purple. An explicit
        // "<colour> lights" or "neon" phrase then overrides it, and when several appear the last
        // colour in this array wins.
        if (brief.Kind == "nightclub")
            style.LightColour = Has(t, "red") || Has(t, "rouge") ? "red" : "purple";
        foreach (var colour in new[] { "red", "blue", "purple", "pink", "green", "violet", "rouge", "bleu", "rose" })
            if (System.Text.RegularExpressions.Regex.IsMatch(t, $@"\b{colour}\s+(light|lights|lighting|neon|lumière|lumieres|lumières)\b"))
                style.LightColour = colour;

        // ---- scale ----------------------------------------------------------
        // The scale of the place, applied to every room.
        var scale = Has(t, "huge") || Has(t, "immense") || Has(t, "grand") ? 1.4f
                  : Has(t, "big") || Has(t, "large") || Has(t, "spacious") || Has(t, "spacieux") ? 1.2f
                  : Has(t, "small") || Has(t, "tiny") || Has(t, "petit") ? 0.75f : 1f;
        // Luxury also enlarges rooms: "huge luxury" gives 1.4 × 1.15 = 1.61.
        if (lux) scale *= 1.15f;
        // Every room starts at its type's default area times the place scale.
        foreach (var r in brief.Rooms) r.Area = RoomTypes.DefaultArea(r.Type) * scale;

        // The main room of a known place gets that place's own base size.
        if (openSpace)
        {
            // The open space takes the place's own scale.
            brief.Rooms[0].Area = scale * 70f;
        }
        else if (look != null && brief.Rooms.Count > 0 && brief.Rooms[0].Type == look.MainRoom)
            brief.Rooms[0].Area = scale * look.Name switch { "hotel" => 75f, "house" => 26f, "clinic" => 35f,
                                                      "office" => 30f, "city hall" => 90f, "bank" => 70f,
                                                      "police station" => 45f, "convenience store" => 55f,
                                                      "jewelry store" => 45f, "mansion" => 60f, _ => brief.Rooms[0].Area / scale };

        // Each stated area of 2 to 4 digits rescales all rooms so they sum to that figure. With
        // rooms totalling 80 and "120 m2", k is 1.5. Single-digit figures are ignored, and several
        // matches apply in turn.
        foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(t, @"(\d{2,4})\s*(m2|m²|sqm|square met)"))
        {
            var total = float.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
            var k = total / brief.TotalArea;
            foreach (var r in brief.Rooms) r.Area *= k;
        }

        return brief;
    }

    /// <summary>
    /// The phrase must be bounded by the start or end, whitespace or a comma. Because of the
    /// padding, "club" does not match inside "nightclub", and escaping keeps hyphens and accents
    /// literal.
    /// </summary>
    private static bool Has(string t, string w) =>
        System.Text.RegularExpressions.Regex.IsMatch(t, @"(^|[\s,])" + System.Text.RegularExpressions.Regex.Escape(w) + @"([\s,]|$)");

    /// <summary>
    /// “dark concrete walls” → “dark concrete”.
    /// Keeps the material, colour and finish words next to the covered thing; failing that,
    /// the first material named anywhere in the sentence.
    /// </summary>
    private static string Phrase(string t, string[] materials, string[] nouns)
    {
        // Nouns are tried in list order and the first one yielding any kept word decides the
        // result.
        foreach (var n in nouns)
        {
            // One to three words right before the noun, taken from its first occurrence. The
            // letter class excludes commas, so the segment cannot cross a clause break.
            var before = System.Text.RegularExpressions.Regex.Match(t, @"((?:[a-zéèêàç\-]+\s+){1,3})" + System.Text.RegularExpressions.Regex.Escape(n) + @"\b");
            // Up to three words after the noun, allowing French "en" or "de" so "murs en béton"
            // yields "béton".
            var after  = System.Text.RegularExpressions.Regex.Match(t, @"\b" + System.Text.RegularExpressions.Regex.Escape(n) + @"\s+((?:en\s+|de\s+)?(?:[a-zéèêàç\-]+\s*){1,3})");
            // The words before the noun are tried before the words after it.
            foreach (var seg in new[] { before.Success ? before.Groups[1].Value : null, after.Success ? after.Groups[1].Value : null })
            {
                if (seg == null) continue;
                // "dark concrete walls" gives the segment "dark concrete ", which splits to dark
                // and concrete; stop words drop out first.
                var words = seg.Split(' ', StringSplitOptions.RemoveEmptyEntries).Where(w => w != "," && !Stop.Contains(w)).ToList();
                // Only materials, colours and a fixed set of finish words survive, so "big
                // concrete" keeps only concrete.
                words = words.Where(w => materials.Contains(w) || Colours.Contains(w) || w is "dark" or "pale" or "worn" or "light" or "foncé" or "clair" or "dirty" or "polished" or "glossy" or "old").ToList();
                if (words.Count > 0) return string.Join(" ", words);
            }
        }
        // Fallback when no noun has a kept word: the first material in list order found anywhere,
        // or "" when none is.
        return materials.FirstOrDefault(w => Has(t, w)) ?? "";
    }
}
