/*
 * Holds a fixed table of public-place presets and picks one for a piece of text. Each preset gives
 * a room list, a main room, materials by room type, luxury, ceiling height, light temperature and
 * windows. Find walks All in listed order and returns the first look for which the caller's has
 * predicate accepts any of its words. Order therefore decides ties: "villa house" yields mansion,
 * not house, because mansion comes first. The generic words "shop" and "store" sit in the last
 * entry, so they only win when nothing earlier matched; "jewelry store" and "watch store" go to
 * jewelry store. R turns rows of (type, floor, walls, ceiling) into the same [floor, walls,
 * ceiling] layout that InteriorStyle.ByRoom uses. ToDictionary throws on a repeated type, so each
 * look may name a type only once.
 */
namespace WelreTo.Core.Tools.Interior;

/// <summary>
/// Per-type look for rooms that aren't one room among many but THE place:
/// a bank is marble and dark wood, a station is lino and cold light.
/// InteriorStyle.ByRoom carries per-room materials; this maps "a city hall"
/// to "reception = marble, the rooms off it = cream plaster, light is warm".
///
/// Each look is (matching words, rooms, main room, materials by room type,
/// luxury, ceiling height, light temperature, windows).
/// </summary>
public static class PlaceLooks
{
    /// <summary>The public-place looks.</summary>
    public static readonly Look[] All =
    [
        new("city hall", new[]{"city hall","town hall","mairie","hôtel de ville","hotel de ville","courthouse","court house","tribunal","government","administration"},
            new[]{"reception","office","office","meeting","lounge","toilet","toilet","storage"}, "reception",
            R(("reception","beige marble","cream stone","white plaster"), ("meeting","dark wood","wood panel","white plaster"),
              ("office","grey carpet","cream plaster","panel"), ("lounge","beige marble","cream plaster","white plaster"),
              ("*","","","")),
            0.75f, 4.2f, 3300, 1),
        new("bank", new[]{"bank","banque"},
            new[]{"reception","office","office","meeting","toilet","storage"}, "reception",
            R(("reception","white marble","beige stone","white plaster"), ("office","dark carpet","wood panel","panel"),
              ("meeting","dark wood","wood panel","white plaster"), ("*","","","")),
            0.85f, 4.0f, 3500, 1),
        new("police station", new[]{"police station","commissariat","police department","sheriff","precinct","lspd","mrpd"},
            new[]{"reception","office","office","office","meeting","toilet","storage","lounge"}, "reception",
            R(("reception","grey tile","light grey plaster","panel"), ("office","grey lino","light grey plaster","panel"),
              ("*","grey lino","light grey plaster","panel")),
            0.35f, 3.0f, 5000, 1),
        new("clinic", new[]{"hospital","clinic","clinique","hôpital","hopital","medical","doctor","dentist","pharmacy","pharmacie"},
            new[]{"reception","office","office","toilet","storage","lounge"}, "reception",
            R(("*","white lino","white plaster","panel")),
            0.45f, 3.0f, 5500, 1),
        new("hotel", new[]{"hotel lobby","hotel","hôtel","motel lobby"},
            new[]{"reception","lounge","bar","toilet","toilet","office"}, "reception",
            R(("reception","white marble","beige plaster","white plaster"), ("lounge","dark wood","beige plaster","white plaster"),
              ("bar","dark wood","dark wood panel","dark plaster"), ("*","","","")),
            0.8f, 4.0f, 2900, 1),
        new("office", new[]{"office building","offices","open space","open-space","agency","agence","company","entreprise","start-up","startup","headquarters"},
            new[]{"reception","office","office","office","meeting","kitchen","toilet","storage"}, "reception",
            R(("reception","light wood","white plaster","panel"), ("*","grey carpet","white plaster","panel")),
            0.55f, 3.0f, 4500, 2),
        new("jewelry store", new[]{"jewelry","jewellery","jeweler","bijouterie","joaillerie","watch store"},
            new[]{"shop","office","storage","toilet"}, "shop",
            R(("shop","white marble","cream plaster","white plaster"), ("*","","","")), 0.9f, 3.4f, 3200, 1),
        new("convenience store", new[]{"convenience","supermarket","superette","supérette","épicerie","epicerie","grocery","24/7","liquor","gas station","station service"},
            new[]{"shop","storage","office","toilet"}, "shop",
            R(("shop","white tile","white plaster","panel"), ("*","concrete","white plaster","panel")),
            0.3f, 3.0f, 5000, 1),
        new("mansion", new[]{"mansion","manor","manoir","villa","château","chateau","estate","vinewood hills house"},
            new[]{"living","dining","kitchen","lounge","office","bedroom","bedroom","bedroom","bathroom","bathroom","closet"}, "living",
            R(("living","white marble","cream plaster","white plaster"), ("dining","white marble","cream plaster","white plaster"),
              ("lounge","dark wood","wood panel","white plaster"), ("office","dark wood","wood panel","white plaster"),
              ("bedroom","light wood","beige plaster","white plaster"), ("bathroom","marble","marble","white plaster"),
              ("kitchen","stone tile","white plaster","white plaster"), ("*","","","")),
            0.95f, 3.6f, 3000, 2),
        new("house", new[]{"house","maison","family home","bungalow","suburban house","pavillon"},
            new[]{"living","kitchen","dining","bedroom","bedroom","bathroom","toilet"}, "living",
            R(("living","wood","beige plaster","white plaster"), ("bedroom","carpet","plaster","white plaster"),
              ("kitchen","tile","white plaster","white plaster"), ("bathroom","tile","tile","white plaster"),
              ("*","","","")),
            0.5f, 2.8f, 3200, 1),
        new("clothing store", new[]{"clothing","clothes","fashion","boutique","vêtements","vetements","sneaker","shoe store","magasin","shop","store"},
            new[]{"shop","fitting","storage","office","toilet"}, "shop",
            R(("shop","light wood","white plaster","white plaster"), ("fitting","light wood","white plaster","white plaster"),
              ("*","","","")),
            0.6f, 3.4f, 3800, 1),
    ];

    /// <summary>The first look, in listed order, with a word that matches the text; null if none does.</summary>
    public static Look? Find(string text, Func<string, string, bool> has)
        => All.FirstOrDefault(l => l.Words.Any(w => has(text, w)));

    // rows of (room type, floor, walls, ceiling)
    private static Dictionary<string, string[]> R(params (string type, string floor, string walls, string ceiling)[] rows)
        => rows.ToDictionary(r => r.type, r => new[] { r.floor, r.walls, r.ceiling });

    /// <summary>
    /// Rooms may repeat a type to ask for several rooms of it. City hall, for example, lists
    /// "office" twice and "toilet" twice, giving eight rooms in all. In every listed look, MainRoom
    /// is one of the entries in Rooms. ByRoom rows are indexed like the slots of InteriorStyle.For:
    /// 0 is floor, 1 is walls, 2 is ceiling. A "*" row covers types not listed by name; where its
    /// strings are empty, those types get "". Across the table, Luxury runs from 0.3 to 0.95,
    /// Ceiling from 2.8 to 4.2, Kelvin from 2900 to 5500, and Windows is 1 or 2. Record equality
    /// compares ByRoom, Words and Rooms by reference, not by content.
    /// </summary>
    public sealed record Look(string Name, string[] Words, string[] Rooms, string MainRoom,
                              Dictionary<string, string[]> ByRoom,
                              float Luxury, float Ceiling, float Kelvin, int Windows);
}
