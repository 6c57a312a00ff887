using System.Numerics;
using System.Text.Json;

namespace WelreTo.Core.Tools.Interior;

/// <summary>
/// Fichas semanticas de modelos (un modelo = una silla, = una cama): role,
/// category, front, placement y clearance. El front validado por una persona
/// (front manual = validated) no se pisa: el merge nunca rebaja 'validated'.
/// </summary>
public sealed class PropProfiles
{
    public int Version { get; set; } = 1;
    public Dictionary<string, PropProfile> Items { get; set; } = new();

    public PropProfile? Get(string name)
        => name != null && Items.TryGetValue(name, out var p) ? p : null;

    public string ToJson() => JsonSerializer.Serialize(this,
        new JsonSerializerOptions { WriteIndented = false });

    public static PropProfiles FromJson(string json)
    {
        var p = JsonSerializer.Deserialize<PropProfiles>(json) ?? new PropProfiles();
        // Reading JSON that has a null "Items" still gives a usable empty map.
        p.Items ??= new Dictionary<string, PropProfile>();
        return p;
    }

    /// <summary>Fusiona el catalogo y el libro de roles en las fichas; los fronts validados se conservan.</summary>
    public void Update(PropCatalogue cat, RoleBook? book)
    {
        foreach (var (room, stats) in cat.ByType)
            foreach (var s in stats) MergeCat(s, room);
        if (book != null)
            foreach (var (_, stats) in book.ByRole)
                foreach (var s in stats) MergeCat(s, s.Type);
    }

    /// <summary>
    /// Fuente Rockstar: counts planos por yaw MUNDO. Gana el extremo mas habitado;
    /// la confianza es su proporcion escalada por el numero total de planos. Un
    /// front geometrico con confianza igual o mayor no se pisa.
    /// </summary>
    public static void FrontFromRockstar(PropProfile p)
    {
        var total = p.WallYaw.Sum();
        if (total == 0) return;
        var best = 0;
        // When counts tie, the lower index wins, so +y is favoured over +x, then -y, then -x.
        for (var i = 1; i < 4; i++) if (p.WallYaw[i] > p.WallYaw[best]) best = i;
        // dominio en escala absoluta: pocos planos rebajan la confianza aunque
        // esten todos en un extremo.
        var cf = (float)p.WallYaw[best] / total * System.Math.Min(1f, 0.35f + 0.13f * total);
        // A geometric front is replaced only by a strictly more confident Rockstar front.
        if (p.FrontSource == "geometry" && p.FrontConfidence >= cf) return;
        var axis = best switch { 0 => "+y", 1 => "+x", 2 => "-y", _ => "-x" };
        // una CAMA cuyo front Rockstar cae en un lado corto esta mal orientada:
        // se descarta un front Rockstar previo y no se propone ninguno.
        if (p.Role == "bed" && System.Math.Abs(p.Size.X - p.Size.Y) > 0.2f
            && (axis[1] == 'x') != (p.Size.X > p.Size.Y))
        {
            // Only a Rockstar front is cleared here, so a geometry or manual front survives a
            // rejected proposal.
            if (p.FrontSource == "rockstar") { p.FrontAxis = null; p.FrontSource = null; p.FrontConfidence = 0; } // nada que validar ni caer
            return;
        }
        p.FrontAxis = axis;
        p.FrontSource = "rockstar";
        p.FrontConfidence = cf;
    }

    /// <summary>
    /// Heuristica geometrica: Z media por franja lateral de la caja (22% de cada
    /// lado), contando solo vertices por encima del 15% inferior de la altura.
    /// Para asientos, inodoros, camas y booths la franja mas alta es el respaldo /
    /// cabecera, y el front es el lado opuesto. Sin diferencia clara -> sin propuesta.
    /// </summary>
    public static bool FrontFromGeometry(PropProfile p, IReadOnlyList<Vector3> verts)
    {
        // Fewer than 12 vertices is too little mesh to judge.
        if (p == null || verts == null || verts.Count < 12 || p.Validation == "validated") return false;
        var role = p.Role;
        if (role is not ("sofa" or "armchair" or "dchair" or "ochair" or "toilet"
            or "bed" or "booth")) return false;
        var gmin = new Vector3(float.MaxValue); var gmax = new Vector3(float.MinValue);
        foreach (var v in verts) { gmin = Vector3.Min(gmin, v); gmax = Vector3.Max(gmax, v); }
        var dim = gmax - gmin;
        // A bounding box thinner than 0.05 on any axis leaves no usable side strips.
        if (dim.X < .05f || dim.Y < .05f || dim.Z < .05f) return false;
        const float Qf = 0.22f;
        var sum = new float[4]; var cnt = new int[4];
        // Vertices in the bottom 15% of the height are skipped, so legs and bases do not pull the
        // side averages down.
        var cz = gmin.Z + dim.Z * .15f;
        foreach (var v in verts)
        {
            if (v.Z < cz) continue;
            if (v.X > gmax.X - dim.X * Qf) { sum[0] += v.Z; cnt[0]++; }
            if (v.X < gmin.X + dim.X * Qf) { sum[1] += v.Z; cnt[1]++; }
            if (v.Y > gmax.Y - dim.Y * Qf) { sum[2] += v.Z; cnt[2]++; }
            if (v.Y < gmin.Y + dim.Y * Qf) { sum[3] += v.Z; cnt[3]++; }
        }
        var top = new float[4];
        // A side with no vertices counts as floor height, so it can never be the tallest side.
        for (var i = 0; i < 4; i++) top[i] = cnt[i] > 0 ? sum[i] / cnt[i] : gmin.Z;
        var longX = dim.X > dim.Y;
        int[] cand;
        if (role is "bed" or "toilet")
            // la cabecera esta en un lado corto
            cand = longX ? new[] { 0, 1 } : new[] { 2, 3 };
        else if (role is "sofa" or "booth")
            cand = longX ? new[] { 2, 3 } : new[] { 0, 1 };
        else cand = new[] { 0, 1, 2, 3 };
        // The candidates always hold at least two sides, so ord[1] exists.
        int[] ord = [.. cand.OrderByDescending(i => top[i])];
        var h1 = top[ord[0]] - gmin.Z;
        var h2 = top[ord[1]] - gmin.Z;
        if (h1 <= 0f) return false;
        // Example: with rises of 0.8 and 0.6 above the floor, (0.2 / 0.8) * 3 = 0.75; any gap of a
        // third or more of the tallest rise reaches the 0.9 cap.
        var cfg = System.Math.Clamp((h1 - h2) / h1 * 3f, 0f, 0.9f);
        if (cfg < 0.2f) return false;
        // The tallest side is the back, so the front is the opposite axis; slot 0 (high X) maps to
        // "-x".
        var axis = ord[0] switch { 0 => "-x", 1 => "+x", 2 => "-y", _ => "+y" };
        // A front from any other source that is at least as confident is kept, so a manual front
        // with confidence 1 is never replaced.
        if (p.FrontAxis != null && p.FrontSource != "geometry" && p.FrontConfidence >= cfg)
            return false; // rockstar confiable manda
        p.FrontAxis = axis;
        p.FrontSource = "geometry";
        p.FrontConfidence = cfg;
        return true;
    }

    /// <summary>Veredicto humano desde la sonda: front validado (anula toda fuente).</summary>
    public void SetFront(string name, string axis, Vector3 min, Vector3 max)
    {
        // A profile that does not exist yet is created from the probe bounds, with its role
        // derived from their size.
        if (!Items.TryGetValue(name, out var p)) Items[name] = p = new PropProfile
        {
            Name = name,
            BoundsMin = [min.X, min.Y, min.Z],
            BoundsMax = [max.X, max.Y, max.Z],
            Role = RoleBook.RoleOf(name, max - min),
        };
        p.FrontAxis = axis;
        p.FrontSource = "manual";
        p.FrontConfidence = 1f;
        p.Validation = "validated"; // decision humana: manda sobre toda fuente
    }

    // placement / clearance frontal / clearance lateral por role.
    private static readonly Dictionary<string, (string plc, float ff, float fs)> RoleRules = new()
    {
        ["bed"] = ("floor", .7f, .5f), ["sofa"] = ("floor", .9f, .2f), ["armchair"] = ("floor", .6f, .1f),
        ["dchair"] = ("floor", .5f, 0), ["ochair"] = ("floor", .6f, 0), ["wardrobe"] = ("floor", .8f, .05f),
        ["dresser"] = ("floor", .6f, .05f), ["desk"] = ("floor", .8f, .1f), ["fridge"] = ("floor", .8f, 0),
        ["oven"] = ("floor", .8f, 0), ["counter"] = ("floor", .9f, 0), ["ksink"] = ("floor", .9f, 0),
        ["toilet"] = ("floor", .6f, .2f), ["basin"] = ("floor", .6f, .1f), ["bath"] = ("floor", .6f, 0),
        ["shower"] = ("floor", .6f, 0), ["tvstand"] = ("floor", 1.5f, 0), ["sideboard"] = ("floor", .5f, 0),
        ["bookshelf"] = ("floor", .7f, 0), ["nightstand"] = ("floor", .2f, 0), ["tv"] = ("wall", 1.5f, 0),
        ["wallart"] = ("wall", .5f, 0), ["mirror"] = ("wall", .6f, 0), ["curtain"] = ("wall", 0, 0),
        ["hood"] = ("wall", 0, 0), ["ceiling"] = ("ceiling", 0, 0), ["decor"] = ("surface", 0, 0),
        ["tablelamp"] = ("surface", 0, 0), ["rug"] = ("floor", 0, 0), ["barcounter"] = ("floor", 1.2f, 0),
        ["stool"] = ("floor", .3f, 0), ["booth"] = ("floor", .8f, 0),
    };

    private static string? Category(string? role) => role switch
    {
        null => null,
        "bed" or "nightstand" or "wardrobe" or "dresser" => "bedroom",
        "armchair" or "tvstand" or "sofa" or "coffee" or "tv" or "sidetable" => "living",
        "dtable" or "dchair" => "dining",
        "counter" or "oven" or "hood" or "fridge" or "washer" or "ksink" => "kitchen",
        "bath" or "toilet" or "shower" or "mirror" or "basin" => "bathroom",
        "desk" or "ochair" or "filing" => "office",
        "ceiling" or "floorlamp" or "tablelamp" => "lighting",
        "rug" or "wallart" or "curtain" or "plant" or "decor" => "decor",
        "barcounter" or "speaker" or "stool" or "booth" => "bar",
        "sideboard" or "bookshelf" => "storage",
        _ => "other",
    };

    private void MergeCat(PropStat s, string room)
    {
        if (s?.Name == null) return;
        if (!Items.TryGetValue(s.Name, out var p))
            Items[s.Name] = p = new PropProfile
            {
                Name = s.Name,
                BoundsMin = (float[])s.Min.Clone(),
                BoundsMax = (float[])s.Max.Clone(),
            };
        // Role and category are set only once, so later merges and manual edits keep them.
        p.Role ??= RoleBook.RoleOf(s.Name, s.Size);
        p.Category ??= Category(p.Role);
        // "game" and "wanted" are not kept as rooms; each room is listed once.
        if (room != null && room is not ("game" or "wanted") && !p.Rooms.Contains(room)) p.Rooms.Add(room);
        // Taking the maximum rather than a sum keeps repeated merges of the same stats from
        // inflating the counts.
        if (s.Wall > 0) // en pared: se conserva el maximo count por yaw
            for (var i = 0; i < 4; i++) p.WallYaw[i] = System.Math.Max(p.WallYaw[i], s.Yaw[i]);
        // Rule values overwrite placement and clearances on every merge; hung props with no rule
        // fall back to wall placement.
        if (p.Role != null && RoleRules.TryGetValue(p.Role, out var rule))
        {
            p.Placement = rule.plc;
            p.ClearanceFront = rule.ff;
            p.ClearanceSides = rule.fs;
        }
        else if (s.IsHung)
            p.Placement = "wall";

        // Validated profiles are skipped so the statistics never overwrite a person's confirmed
        // front.
        if (p.Validation != "validated") FrontFromRockstar(p);
    }
}
