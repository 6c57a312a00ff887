/*
 * Maps room names to a fixed set of room-type strings: a list of the types, a default floor area
 * in square metres for each, and a keyword classifier that tests the lower-cased name against each
 * type in a fixed order and returns the first match.
 */
namespace WelreTo.Core.Tools.Interior;

public static class RoomTypes
{
    public const string Living = "living";
    public const string Bedroom = "bedroom";
    public const string Bathroom = "bathroom";
    public const string Kitchen = "kitchen";
    public const string Dining = "dining";
    public const string Office = "office";
    public const string Hall = "hall";
    public const string Closet = "closet";
    public const string Bar = "bar";
    public const string Club = "club";
    public const string Vip = "vip";
    public const string Storage = "storage";
    public const string Laundry = "laundry";
    public const string Garage = "garage";
    public const string Gym = "gym";
    public const string Reception = "reception";
    public const string Toilet = "toilet";
    public const string Lounge = "lounge";
    public const string Shop = "shop";
    public const string Fitting = "fitting";
    public const string Meeting = "meeting";
    /// <summary>Rooms nothing matched. Kept distinct from <see cref="Living"/>.</summary>
    public const string Generic = "room";

    /// <summary>Stair-well corridors.</summary>
    public const string Stairs = "stairs";

    /// <summary>
    /// Holds every type constant except Stairs, 22 entries in all.
    /// </summary>
    public static readonly string[] All =
    [
        Living, Bedroom, Bathroom, Kitchen, Dining, Office, Hall, Closet,
        Bar, Club, Vip, Storage, Laundry, Garage, Gym,
        Reception, Toilet, Lounge, Shop, Fitting, Meeting, Generic,
    ];

    /// <summary>Typical total floor area per type, for a room that declares none.</summary>
    public static float DefaultArea(string type) => type switch
    {
        Living   => 32,
        Shop     => 40,
        Fitting  => 4,
        Meeting  => 26,
        Bedroom  => 18,
        Bathroom => 8,
        Toilet   => 4,
        Kitchen  => 14,
        Dining   => 36,
        Office   => 14,
        Hall     => 10,
        Closet   => 6,
        Bar      => 30,
        Club     => 80,
        Vip      => 20,
        Storage  => 8,
        Laundry  => 6,
        Garage   => 36,
        Gym      => 30,
        Reception => 20,
        Lounge   => 30,
        _        => 14,
    };

    /// <summary>Substring keywords per type for name classification, checked in the
    /// order given. An empty or "limbo" name returns null; everything is matched after
    /// lower-casing the name once.</summary>
    public static string? Classify(string name)
    {
        string n = (name ?? "").ToLowerInvariant();
        // A null name is read as empty here, so both null and "limbo" return null.
        if (n.Length == 0 || n == "limbo") return null;

        // The match is a plain substring test, so short keys such as "bath" and "wc" also
        // match inside longer words.
        bool H(params string[] w) => w.Any(n.Contains);

        // The order of these tests decides ties: "vip_bedroom" returns Vip because that test runs
        // before the Bedroom one.
        if (H(Vip)) return Vip;
        if (H("dance", Club, "nightclub", "disco")) return Club;
        // The regex catches "bed" at the start or after an underscore, so "kids_bed2" is a Bedroom
        // but "flowerbed" is not.
        if (H(Bedroom, "bedrm", "bed_", "bedrom", "master", "chambre") || System.Text.RegularExpressions.Regex.IsMatch(n, "(^|_)bed")) return Bedroom;
        // Bedroom is tested first, so "bedroom_bath" returns Bedroom even though it contains
        // "bath".
        if (H(Bathroom, "bathrm", "bath", "shower", "salle_de_bain", "ensuite")) return Bathroom;
        // The regex needs "loo" at the start or after a non-letter: "loo_1" matches, while in
        // "balloon" the "loo" follows an "l" and does not.
        if (H(Toilet, "wc", "restroom", "lavatory") || System.Text.RegularExpressions.Regex.IsMatch(n, "(^|[^a-z])loo")) return Toilet;
        if (H(Kitchen, "kitch", "cuisine")) return Kitchen;
        if (H(Dining, "diner", "salle_a_manger")) return Dining;
        // The Lounge key returns Living here, so this method never returns Lounge, Shop, Fitting,
        // Meeting, Generic or Stairs.
        if (H(Living, "lvng", "livrm", Lounge, "salon", "sitting", "family")) return Living;
        if (H(Office, "study", "bureau", "desk")) return Office;
        if (H(Closet, "wardrobe", "dressing", "walkin", "walk_in")) return Closet;
        // Kitchen is tested first, so "kitchen_counter" returns Kitchen, not Bar.
        if (H(Bar, "pub", "counter")) return Bar;
        if (H(Garage, "carpark", "parking")) return Garage;
        if (H(Gym, "fitness")) return Gym;
        if (H(Reception, "lobby", "foyer", "entrance", "entry")) return Reception;
        if (H(Laundry, "utility")) return Laundry;
        if (H(Storage, "store", "stock", "cellar", "basement")) return Storage;
        // Stair names fall into Hall, not Stairs.
        if (H(Hall, "corridor", "hallway", "landing", "stair", "couloir", "passage")) return Hall;
        // An unmatched name returns null rather than Generic.
        return null;
    }
}
