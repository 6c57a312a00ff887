/*
 * Reads English and French phrases from a free-text prompt into numeric trim settings and picks
 * seeded defaults for skirting, frame style and trim texture. It also reshapes the doorways of a
 * laid-out interior into arches. Each Name array's index is the number that setting uses, so an
 * index in the Wish lines up with a label. Randomness always comes from a Random built from the
 * caller's seed, so the same seed and inputs give the same picks. ShapeOpenings and Straighten
 * share the BaseHeight table, which remembers each opening's first height, so running the shaping
 * again does not stack raises.
 */
using WelreTo.Core.Modifiers;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;

namespace WelreTo.Core.Tools.Interior;

/// <summary>
/// The trim a place modifier can ask for: arch shapes on its doorways, the
/// style and colour of skirting boards and door frames, and the texture of
/// that trim.
/// </summary>
public static class InteriorTrim {
    /// <summary>
    /// Index 0 is the auto choice and the rest are the head numbers ReadPrompt returns and
    /// ShapeOpenings switches on.
    /// </summary>
    public static readonly string[] HeadNames = ["Auto (from the place)", "Straight (doors)", "Round arches", "Flat arches", "Pointed arches", "Mixed arches"];
    public static readonly string[] AmountNames = ["Auto", "A few", "Half", "Every shared room", "Every doorway (no doors)"];
    public static readonly string[] SkirtingNames = ["Auto (from the place)", "Rounded", "Square", "Modern thin", "Chamfered", "Classic ogee", "Stepped", "Tall cove", "Varied per room", "None"];
    public static readonly string[] FrameNames = ["Auto (from the place)", "Flat", "Moulded", "Modern thin", "Classic wide", "Rounded", "Varied per opening", "None"];
    /// <summary>
    /// Indexes 2 to 8 are the texture kinds that Texture reads from TextureSets; kinds 0 and 1 pick
    /// no texture.
    /// </summary>
    public static readonly string[] TextureNames = ["Auto (from the condition)", "Plain colour", "Fresh paint", "Old paint", "Peeling paint", "Derelict", "Dark wood", "Old wood", "Classic wood"];

    /// <summary>Texture kind -> the textures it may pick from, and whether
    /// each of them is wood.</summary>
    public static readonly (string Name, bool Wood)[][] TextureSets = [
        [], [],
        [("xj_vdlcex1_skirtingwhite01", false), ("dlc_h3_ak_skirting_01_ab", false)],
        [("ss_v_skirting2", false), ("mh_v_skirting_d", false)],
        [("mh_v_lest_doorframe_d", true)],
        [("jd_dlc_h3_arcade_derelict_office_skirting_d", false), ("mh_v_lest_doorframe_d", true)],
        [("xj_vdlcex1_skirtingwood_off01", false), ("gz_dlc_sm_skirtingwood", false)],
        [("mh_v_jan_doorframe_d", false), ("gz_dlc_sm_skirtingwood", false)],
        [("mh_v_trev_skirting_d", false), ("xj_vdlcex1_skirtingwood_off01", false)],
    ];
    public static readonly Vector3 DefaultColour = new(0.85f, 0.83f, 0.8f);

    /// <summary>
    /// ColourNear tries groups by their longest word first, so "dark grey", "walnut" and "navy" win
    /// over the shorter "grey", "wood" and colour words they contain.
    /// </summary>
    private static readonly (string[] Words, Vector3 Colour)[] Colours = [
        (["white", "blanc", "blanche", "blanches", "blancs"], new Vector3(0.93f, 0.92f, 0.9f)),
        (["cream", "ivory", "crème", "ivoire"], new Vector3(0.9f, 0.86f, 0.76f)),
        (["black", "noir", "noire", "noires", "noirs"], new Vector3(0.07f, 0.07f, 0.07f)),
        (["grey", "gray", "gris", "grise", "grises"], new Vector3(0.45f, 0.45f, 0.46f)),
        (["dark grey", "anthracite", "gris foncé"], new Vector3(0.2f, 0.2f, 0.21f)),
        (["oak", "wood", "wooden", "chêne", "bois"], new Vector3(0.55f, 0.38f, 0.22f)),
        (["walnut", "dark wood", "noyer", "bois foncé"], new Vector3(0.3f, 0.19f, 0.11f)),
        (["gold", "golden", "doré", "dorée", "dorées", "dorés"], new Vector3(0.75f, 0.6f, 0.3f)),
        (["navy", "bleu marine"], new Vector3(0.1f, 0.14f, 0.28f)),
        (["green", "vert", "verte", "vertes", "verts"], new Vector3(0.2f, 0.33f, 0.24f)),
    ];
    /// <summary>
    /// Room types whose doorways are left uncut unless the amount is 4.
    /// </summary>
    private static readonly HashSet<string> Private = ["bedroom", "bathroom", "toilet", "closet", "storage", "laundry", "fitting", "vip", "garage"];

    /// <summary>
    /// Draws one element uniformly, so repeating a value in the array raises its odds.
    /// </summary>
    private static int Pick(int[] xs, ref Random rng) => xs[rng.Next(xs.Length)];

    /// <summary>
    /// Each opening's height as first seen, before any arch raised it.
    /// </summary>
    private static readonly ConditionalWeakTable<PlanOpening, object> BaseHeight = new();

    /// <summary>Gives an opening back its straight head and the height it had before any arch.</summary>
    private static void Straighten(PlanOpening op) {
        op.Shape = OpeningShape.Rectangle;
        // GetValue stores the opening's current height only the first time it is seen and returns
        // that stored value afterwards. An opening first seen at 2.1 and raised to 2.4 goes back
        // to 2.1, even if its height was changed elsewhere in between.
        op.Height = (float)BaseHeight.GetValue(op, o => o.Height);
    }

    /// <summary>What a prompt asks for. 0 = nothing asked (the building keeps
    /// its auto-picked trim); colours are null when the prompt names none.</summary>
    public sealed record Wish(int Head, int Amount, int Skirting, int Frame,
        Vector3? SkirtingColour = null, Vector3? FrameColour = null, int Texture = 0);

    /// <summary>
    /// Turns a prompt into the trim it asks for. Heads: 0 whatever the place
    /// picks, 1 straight, 2 round, 3 flat, 4 pointed, 5 mixed. Amount: 0 auto,
    /// 1 a few, 2 half, 3 all, 4 every doorway, private rooms too.
    /// </summary>
    public static Wish ReadPrompt(string text) {
        // Lowercases the prompt so the lowercase phrases match, and turns null into a blank
        // string.
        string t = " " + (text ?? "").ToLowerInvariant() + " ";
        Wish r = new(0, 0, 0, 0);
        // Each setting takes the first test that matches, so the specific phrases come before the
        // general ones. For example, "no arches" must be caught before the generic "arches" turns
        // it into round heads. "white skirting and round arches everywhere" gives Head 2, Amount 4
        // and a white SkirtingColour, and leaves the other settings at 0.
        return r with {
            Head = Has("no arches", "no arch", "sans arc", "sans arcs", "pas d'arc", "pas d'arcs", "square doorways") ? 1
                : Has("pointed arch", "pointed arches", "gothic arch", "gothic arches", "ogive", "ogives", "arc brisé", "arcs brisés", "arc gothique", "arcs gothiques", "en ogive") ? 4
                    : Has("flat arch", "flat arches", "segmental arch", "segmental arches", "arc surbaissé", "arcs surbaissés", "arc plat", "arcs plats") ? 3
                    : Has("mixed arches", "arcs variés", "arcs mélangés") ? 5
                    : Has("arch", "arches", "arched", "arched doorways", "archways", "archway", "round arch", "round arches", "arc", "arcs", "en arc", "arc rond", "arcs ronds", "voûte", "voûtes", "voutes") ? 2
                        : r.Head,
            Amount = Has("every doorway", "all doorways", "everywhere", "toutes les portes", "tous les passages", "partout") ? 4
                : Has("a few arches", "quelques arcs") ? 1 : r.Amount,
            Skirting = Has("no skirting", "no baseboards", "sans plinthe", "sans plinthes") ? 9
                : Has("tall skirting", "high skirting", "plinthes hautes", "plinthe haute", "grandes plinthes") ? 7
                : Has("moulded skirting", "molded skirting", "classic skirting", "plinthes moulurées", "plinthe moulurée", "plinthes classiques") ? 5
                : Has("thin skirting", "modern skirting", "plinthes fines", "plinthe fine", "plinthes modernes") ? 3
                : Has("square skirting", "plinthes carrées", "plinthes droites") ? 2
                : Has("varied skirting", "plinthes variées") ? 8 : r.Skirting,
            Frame = Has("no door frames", "no frames", "sans encadrement", "sans encadrements", "sans chambranle", "sans chambranles") ? 7
                : Has("classic frames", "classic door frames", "wide frames", "encadrements classiques", "chambranles classiques", "encadrements larges") ? 4
                : Has("moulded frames", "molded frames", "moulded door frames", "encadrements moulurés", "chambranles moulurés") ? 2
                : Has("thin frames", "modern frames", "modern door frames", "encadrements fins", "encadrements modernes") ? 3
                : Has("varied frames", "encadrements variés") ? 6 : r.Frame,
            SkirtingColour = ColourNear(t, "skirting", "skirting boards", "baseboards", "baseboard", "plinthes", "plinthe"),
            FrameColour = ColourNear(t, "door frames", "frames", "door frame", "casings", "trim",
                    "encadrements", "encadrement", "chambranles", "chambranle"),
            Texture = Has("peeling paint", "peeling skirting", "peinture écaillée", "peinture qui s'écaille", "écaillée", "écaillées") ? 4
                : Has("derelict", "abandoned", "abandonné", "abandonnée", "délabré", "délabrée") ? 5
                : Has("old skirting", "old skirting boards", "vieilles plinthes", "vieille plinthe", "plinthes anciennes", "plinthes usées", "worn skirting") ? 3
                : Has("new skirting", "fresh paint", "plinthes neuves", "peinture neuve") ? 2
                : Has("wooden skirting", "wood skirting", "plinthes en bois", "plinthe en bois", "wooden frames", "encadrements en bois") ? 6 : r.Texture,
        };

        // Names the static two-argument Has through the class because this local function shadows
        // it.
        bool Has(params string[] ws) => ws.Any(w => InteriorTrim.Has(t, w));
    }

    /// <summary>Skirting setting (0 auto, 8 varied) -> choice; the bool is
    /// whether skirting is wanted at all.</summary>
    public static (bool Yes, int Kind) SkirtingSetting(int choice, int auto) => choice switch {
        0 => (true, auto),
        8 => (true, 0),
        9 => (false, auto),
        _ => (true, choice),
    };

    /// <summary>Frame setting (0 auto, 6 varied, 7 none) -> choice.</summary>
    public static (bool Yes, int Kind) FrameSetting(int choice, int auto) => choice switch {
        0 => (true, auto),
        6 => (true, 0),
        7 => (false, auto),
        _ => (true, choice),
    };

    /// <summary>
    /// The skirting and frame styles a place gets when nothing is asked:
    /// picked from its look and luxury, varied by the seed.
    /// </summary>
    public static (int Skirting, int Frame) Styles(string? look, float luxury, int seed) {
        // Skirting is always drawn before the frame, so both come from one seed-fixed sequence.
        // Every pick is a concrete style: skirting from 1 to 7 and frame from 1 to 5, never auto,
        // varied or none.
        Random rng = new(seed * 7919 + 13);
        return (look ?? "") switch {
            "mansion" or "city hall" => (Pick([5, 6, 7], ref rng), Pick([4, 2], ref rng)),
            "hotel" => (Pick([5, 7, 1], ref rng), Pick([4, 2, 5], ref rng)),
            "house" => luxury > 0.6f ? (Pick([5, 7, 6], ref rng), Pick([2, 4, 5], ref rng))
                                     : (Pick([1, 2, 4, 7], ref rng), Pick([1, 5, 2, 3], ref rng)),
            "office" or "clinic" or "bank" or "police station" => (Pick([3, 2, 4], ref rng), Pick([3, 1], ref rng)),
            "clothing store" or "jewelry store" => (Pick([3, 2, 5], ref rng), Pick([3, 2, 1], ref rng)),
            "convenience store" => (Pick([2, 3], ref rng), Pick([1, 3], ref rng)),
            _ => luxury > 0.7f ? (Pick([5, 6, 7], ref rng), Pick([2, 4], ref rng))
                : luxury < 0.35f ? (Pick([2, 3, 4], ref rng), Pick([1, 3], ref rng))
                : (Pick([1, 2, 4, 6, 7], ref rng), Pick([1, 2, 3, 5], ref rng)),
        };
    }

    /// <summary>
    /// Gives the shared-room doorways their arches: a doorway between two
    /// rooms with no door of its own may become an arch, often a taller one.
    /// Returns how many were cut.
    /// </summary>
    public static int ShapeOpenings(InteriorLayoutResult lay, Func<PlanOpening, bool> hasDoor,
        string? look, float luxury, int seed, int head = 0, int amount = 0) {
        // Share is the chance that an eligible doorway gets cut, and pool holds the shapes it may
        // get.
        Random rng = new(seed * 104729 + 7);
        (float share, OpeningShape[] pool) = (look ?? "") switch {
            "mansion" => (0.8f, new[] { OpeningShape.Arch, OpeningShape.Arch, OpeningShape.Segmental }),
            "city hall" => (0.7f, new[] { OpeningShape.Arch, OpeningShape.Segmental }),
            "hotel" => (0.6f, new[] { OpeningShape.Arch, OpeningShape.Segmental }),
            "house" => (0.5f, luxury > 0.6f ? new[] { OpeningShape.Arch, OpeningShape.Segmental } : new[] { OpeningShape.Segmental, OpeningShape.Arch, OpeningShape.Rectangle }),
            "office" or "clinic" or "bank" or "police station" or "convenience store" => (0.2f, new[] { OpeningShape.Segmental }),
            _ => (0.25f + 0.4f * Math.Clamp(luxury, 0, 1), new[] { OpeningShape.Arch, OpeningShape.Segmental, OpeningShape.Arch, OpeningShape.Gothic }),
        };
        // Both draws happen whatever head is asked, so the per-opening draws that follow see the
        // same sequence for a given seed.
        OpeningShape one = pool[rng.Next(pool.Length)];
        bool mix = rng.NextDouble() < 0.3;

        // The prompt picks the head outright.
        switch (head) {
            // Straight heads reset every opening, windows too, and nothing gets cut.
            case 1:
                foreach (var op in lay.Plan.Openings) Straighten(op);
                return 0;
            case 2: one = OpeningShape.Arch; mix = false; break;
            case 3: one = OpeningShape.Segmental; mix = false; break;
            case 4: one = OpeningShape.Gothic; mix = false; break;
            case 5: pool = [OpeningShape.Arch, OpeningShape.Segmental, OpeningShape.Gothic]; mix = true; break;
        }
        // An explicit head with auto amount cuts at least three quarters of the eligible doorways.
        if (head >= 2 && amount == 0) share = MathF.Max(share, 0.75f);
        // Amounts 3 and 4 set the share to 2, which NextDouble never reaches, so every eligible
        // doorway gets cut.
        share = amount switch { 1 => 0.3f, 2 => 0.5f, 3 or 4 => 2f, _ => share };
        // Amount 4 drops only the private-room check; doorways that have a door are still skipped.
        bool keepDoors = amount != 4;
        // Only the round, flat and pointed heads asked by the prompt raise arches further; mixed
        // and auto do not.
        bool tall = head >= 2 && head <= 4;

        int cut = 0;
        foreach (var op in lay.Plan.Openings) {
            // Every opening is reset first, so an opening that is skipped below ends up straight,
            // never keeping an earlier shape or height.
            Straighten(op);
            // Skips windows, doored openings and openings not shared by two rooms, and any opening
            // narrower than 0.8 or lower than 1.9.
            if (op.Window || hasDoor(op) || !InteriorTrim.Inner(lay, op)
                || op.Width < 0.8f || op.Height < 1.9f) continue;
            var rooms = RoomsAt(lay, op);
            if (keepDoors && rooms.Any(r => Private.Contains(r.Type))) continue;
            // Only doorways that pass every earlier check consume a draw here.
            if (rng.NextDouble() >= share) continue;

            OpeningShape s = mix ? pool[rng.Next(pool.Length)] : one;
            // Uses the lowest ceiling of the rooms the doorway joins, so the arch clears both.
            float ceiling = rooms.Select(r => r.Plan.Height).DefaultIfEmpty(3).Min();
            // A segmental head keeps its height. Other heads rise by up to 0.3 but stay 0.3 below
            // the ceiling and are never lowered: height 2.1, sill 0 and ceiling 2.6 give max(2.1,
            // min(2.4, 2.3)) = 2.3.
            float height = s == OpeningShape.Segmental
                ? op.Height
                : MathF.Max(op.Height, MathF.Min(op.Height + 0.3f, ceiling - 0.3f - op.Sill));
            // With the same numbers, a tall arch becomes max(2.3, min(2.4, 2.7)) = 2.4. This
            // branch skips the clearance checks below. Otherwise a round arch needs height less
            // half the width to be at least 1.7, and a pointed one uses 0.866 of the width: width
            // 1.4 at height 2.3 leaves 1.6, so it falls back to segmental at the unraised height.
            if (tall && s != OpeningShape.Segmental) height = MathF.Max(height, MathF.Min(ceiling - 0.2f - op.Sill, op.Height + 0.6f));  // "tall arches"
            else if (s == OpeningShape.Arch && height - op.Width * 0.5f < 1.7f) { s = OpeningShape.Segmental; height = op.Height; }
            else if (s == OpeningShape.Gothic && height - op.Width * 0.866f < 1.7f) { s = OpeningShape.Segmental; height = op.Height; }
            op.Shape = s;
            op.Height = height;
            // Segmental fallbacks count as cut; only rectangles, which come from one house pool,
            // do not.
            if (s != OpeningShape.Rectangle) cut++;
        }
        return cut;
    }

    /// <summary>
    /// Finds the rooms on the opening's floor that have a door point within 0.3 of the opening.
    /// Inner uses the same test, so every opening past Inner has at least two rooms here.
    /// </summary>
    private static List<LaidRoom> RoomsAt(InteriorLayoutResult lay, PlanOpening op) {
        var p = new Vector2(op.X, op.Y);
        return [.. lay.Rooms.Where(r => op.OnFloorOf(r.Plan) && r.Doors.Any(d => Vector2.Distance(d.pos, p) < 0.3f))];
    }

    public static bool Inner(InteriorLayoutResult lay, PlanOpening op) {
        var p = new Vector2(op.X, op.Y);
        // An opening counts as inner when two or more rooms on its floor list a door within 0.3 of
        // it.
        return lay.Rooms.Count(r => op.OnFloorOf(r.Plan) && r.Doors.Any(d => Vector2.Distance(d.pos, p) < 0.3f)) >= 2;
    }

    /// <summary>
    /// Any asked kind above 0 is returned as given. Otherwise a wood-coloured trim gets dark wood,
    /// or old wood when dirt is above 0.6. Other trim goes by dirt: below 0.35 is fresh paint,
    /// below 0.7 is old paint, and higher dirt gets a seeded coin between peeling and derelict. For
    /// example, dirt 0.5 with no colour gives 3.
    /// </summary>
    public static int TextureKind(int asked, float dirt, Vector3? colour, int seed) {
        if (asked > 0) return asked;
        if (colour is { } c && IsWoodColour(c)) return dirt > 0.6f ? 7 : 6;
        return dirt < 0.35f ? 2 : dirt < 0.7f ? 3 : new Random(seed).NextDouble() < 0.5 ? 5 : 4;
    }

    /// <summary>
    /// Goes by the kind number only, not by the wood flag of each texture in TextureSets.
    /// </summary>
    public static bool IsWood(int kind) => kind >= 6;

    private static Vector3? ColourNear(string t, params string[] nouns) {
        // Returns the colour of the first group that matches. "plinthes en bois" matches noun
        // "plinthes" with word "bois" and gives the wood colour, and "dark grey skirting" gives
        // dark grey because that group is tried before grey.
        foreach (var (words, c) in Colours.OrderByDescending(x => x.Words.Max(w => w.Length))) {
            foreach (string w in words) {
                foreach (string n in nouns) {
                    if (Has(t, $"{w} {n}") || Has(t, $"{n} {w}") || Has(t, $"{n} en {w}") || Has(t, $"{n} de couleur {w}"))
                        return c;
                }
            }
        }
        // Null means the prompt names no colour for these nouns.
        return null;
    }

    /// <summary>
    /// Kinds 2 to 8 pick from their set, and anything else returns null. The product is formed as a
    /// long and its low 32 bits are taken as unsigned before the modulo, so a negative seed still
    /// gives a valid index.
    /// </summary>
    public static (string Name, bool Wood)? Texture(int kind, int seed)
        => kind is >= 2 and var k && k < TextureSets.Length
            ? TextureSets[k][(int)((uint)(seed * 2654435761L) % (uint)TextureSets[k].Length)]
            : null;

    /// <summary>
    /// Wood means red above green above blue with red under 0.7. Oak (0.55, 0.38, 0.22) passes,
    /// while gold fails because its red is 0.75.
    /// </summary>
    private static bool IsWoodColour(Vector3 c) => c.X > c.Y + 0.05f && c.Y > c.Z + 0.03f && c.X < 0.7f;

    /// <summary>
    /// The phrase must be bounded by whitespace, a comma, period or semicolon, or an end of the
    /// text. So "arc" does not match inside "arcade", and "arch!" does not match either.
    /// </summary>
    private static bool Has(string t, string w) => Regex.IsMatch(t, @"(^|[\s,.;])" + Regex.Escape(w) + @"([\s,.;]|$)");
}
