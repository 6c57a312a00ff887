using System.Numerics;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using CodeWalker.GameFiles;

namespace WelreTo.Core.Tools.Interior;

/// <summary>
/// What furniture the game itself uses for each <i>kind</i> of room, learned from
/// the entities CodeWalker found inside the rooms.
///
/// This is the same principle as everything else here: nothing is guessed and
/// nothing is invented. These are the assets the game designers placed, and the
/// sizes are read from the assets themselves.
/// </summary>
public sealed class PropStat
{
    public string Name { get; set; }
    public string Type { get; set; }
    public int Count { get; set; }
    public int[] Yaw { get; set; } = new int[4];
    public float[] Min { get; set; } = new float[3];
    public float[] Max { get; set; } = new float[3];
    /// <summary>Times the prop sat against a wall; half or more means it really is
    /// wall furniture.</summary>
    public int Wall { get; set; }
    /// <summary>Times it was mounted on a wall: off the floor, against a wall and
    /// thin.</summary>
    public int Hung { get; set; }
    /// <summary>How far above the room's floor it is mounted, when hung.</summary>
    public float Bottom { get; set; }

    public Vector3 BoxMin => new(Min[0], Min[1], Min[2]);
    public Vector3 BoxMax => new(Max[0], Max[1], Max[2]);
    public Vector3 Size => BoxMax - BoxMin;
    /// <summary>
    /// Wall furniture means the prop sat against a wall in at least half of its sightings. Example:
    /// 3 of 6 qualifies.
    /// </summary>
    public bool AgainstWall => Wall * 2 >= Count;
    /// <summary>True when the asset is usually mounted above the floor.</summary>
    public bool IsHung => Hung * 2 >= Count;

    /// <summary>Which of the four quarter-turn yaws this asset occurs in most.</summary>
    public int YawQuarter
    {
        get
        {
            int best = 0;
            // On a tie the lower quarter wins, so an asset with no yaw data reports 0.
            for (int q = 1; q < 4; q++) if (Yaw[q] > Yaw[best]) best = q;
            return best;
        }
    }

    /// <summary>The model group this asset belongs to, with its colour/variant
    /// suffix removed: <c>v_res_m_lampy</c>, <c>v_res_m_lampb</c> and
    /// <c>v_res_m_lampa</c> are one prop, not three.</summary>
    public string Family => FamilyOf(Name);

    /// <summary>The same model group, with a colour/variant suffix removed.</summary>
    public static string FamilyOf(string n) =>
        // Colour/variant letter (_a/_b/_0/1a) and numbering.
        Regex.Replace(Regex.Replace(n ?? "", @"(_?\d+[a-z]?|_[a-z])$", ""), @"\d+", "");
}

/// <summary>
/// A group of props the game places together, with where each one sits relative
/// to the rest of the group and how it faces. These come straight out of the
/// rooms: a bed with its lamps either side, a sofa in front of a table, a desk
/// with its chair. Applying one gives whole pieces of furniture, not random bits.
/// </summary>
public sealed class PropSet
{
    public string Room { get; set; }
    public List<SetItem> Items { get; set; } = new();
}

/// <summary>One prop of a <see cref="PropSet"/>, located relative to the piece the
/// set is built around and turned relative to it.</summary>
public sealed class SetItem
{
    public string Name { get; set; }
    public float Dx { get; set; }
    public float Dy { get; set; }
    public float Yaw { get; set; }
    public float[] Min { get; set; } = new float[3];
    public float[] Max { get; set; } = new float[3];

    public Vector3 BoxMin => new(Min[0], Min[1], Min[2]);
    public Vector3 BoxMax => new(Max[0], Max[1], Max[2]);
    /// <summary>A rug, mat or runner — lies on its side and must be kept flat.</summary>
    public bool Flat => (Max[2] - Min[2]) < 0.06f;
}

/// <summary>
/// A room delivered to the builder with both the shape CodeWalker decoded and the
/// entities the game placed inside it, so its furniture can be learned.
/// </summary>
public sealed class GameRoomSample
{
    public string Interior;
    public string Room;
    public Vector3 Min, Max;
    /// <summary>Hash, archetype name, world position, world rotation and local box of
    /// each entity CodeWalker found inside the room.</summary>
    public List<(uint Hash, string Name, Vector3 Pos, Quaternion Rot, Vector3 BoxMin, Vector3 BoxMax)> Entities = new();
}

public sealed class PropCatalogue
{
    public const int CurrentVersion = 4;
    public int Version { get; set; } = CurrentVersion;

    public Dictionary<string, List<PropStat>> ByType { get; set; } = new();
    public List<PropStat> Doors { get; set; } = new();
    public Dictionary<string, List<PropSet>> Sets { get; set; } = new();
    public int Interiors { get; set; }
    public int RoomsRead { get; set; }

    static readonly Regex SetAnchor = new(@"sofa|couch|settee|bed(?!side)(_|\d|$)|_bed_|bed_double|double_bed|din.*table|dining|desk|pooltable|coffee_?table|table_?(din|coffee)", RegexOptions.Compiled);
    static readonly Regex Skip = new(@"coll_|_coll|dum_|_dum|dummy|occl|shell|proxy|dummy|_lod|slod|decal|dirt|stain|emissive|_refl|shadow|mirror|_ref$|occl|ladder|_glass|window|_frame|blind|curtain|_wall|_floor|_ceil|skirting|pipe|_stairs?$|stair_|cable|wire|vent_|_detail|_details|_overlay|_light_|lightbeam|_beam|_fx|reflect|probe|portal|_mlo|_milo|_int$|_shl", RegexOptions.Compiled);
    // The unnecessary fluff: glasses, bottles, tableware, stationery, electronics.
    static readonly Regex Clutter = new(
        @"bottle|champ|beer|drink|glass|flute|cup|mug|food|jar|socket|litter|cig|ashtray|" +
        @"plate|_can|tin_|cutlery|fork|knife|spoon|napkin|straw|shaker|fruit|plonk|wine|" +
        @"whisk|vodka|brandy|rum_|pill|syringe|phone|remote|magazine|book|paper|pen_|" +
        @"pencil|cash|money|chip|card|dice|tray|bowl|candle|figur|ornament|vase|trinket|" +
        @"towel|sponge|soap|tooth|brush|cosmetic|perfume|headphone|controller|laptop|" +
        @"keyboard|mouse|clipboard|folder|binder|envelope|tissue|toilet_roll|loo_roll",
        RegexOptions.Compiled);
    static readonly Regex OddDoor = new(@"garage|lift|elev|frame|lab|iaa|vault|cell|jail|prison|service|hangar|bunker|silo|sub_|heist|bank|gate|roller|shutter|freezer|morgue|fib|military|base_", RegexOptions.Compiled);

    public List<PropStat> For(string type) =>
        type != null && ByType.TryGetValue(type, out var l) && l.Count > 0 ? l : null;

    /// <summary>Learns every interior, streaming room by room.</summary>
    public static PropCatalogue Learn(IEnumerable<GameRoomSample> rooms, Action<string> progress = null)
    {
        var cat = new PropCatalogue();
        var byType = new Dictionary<(string, string), PropStat>();
        var doors = new Dictionary<string, PropStat>();
        var interiors = new HashSet<string>();

        foreach (var room in rooms)
        {
            // The room is counted toward the interior before the empty check, so interiors whose
            // rooms have no entities still add to Interiors.
            string rt = RoomTypes.Classify(room.Room);
            interiors.Add(room.Interior);
            if (room.Entities.Count == 0) continue;

            // The floor is taken from the bottoms of the taller furniture rather
            // than from the room's box.
            float floor = room.Min.Z;
            var fz = room.Entities
                .Where(e => (e.BoxMax - e.BoxMin).Z > 0.4f)
                .Select(e => Footprint(e.Pos, e.Rot, e.BoxMin, e.BoxMax).minZ)
                .OrderBy(z => z).ToList();
            // Takes the value one fifth of the way up the sorted bottoms, so a few sunken or
            // misplaced pieces cannot drag the floor down. Example: ten bottoms give fz[2], the
            // third lowest. With fewer than three tall pieces, the room box's Min.Z is kept.
            if (fz.Count >= 3) floor = fz[fz.Count / 5];

            cat.RoomsRead++;

            // Props standing on the floor are collected here and turned into
            // *sets* after the loop.
            var settings = new List<(string Name, Vector3 Pos, Quaternion Rot, Vector3 Min, Vector3 Max, Vector2 FMin, Vector2 FMax)>();

            foreach (var e in room.Entities)
            {
                // Real props are always named, so unnamed hashes are dropped.
                string nm = (e.Name ?? "").ToLowerInvariant();
                if (string.IsNullOrEmpty(nm) || nm.StartsWith("0x")) continue;
                // Bare numeric names are treated like unnamed hashes.
                if (nm.All(char.IsDigit)) continue;

                Vector3 sz = e.BoxMax - e.BoxMin;
                float pick = MathF.Max(sz.X, MathF.Max(sz.Y, sz.Z));
                // A door-sized, door-shaped asset is recorded as a door; unusual
                // doors (garages, lifts, vaults...) are dropped altogether.
                bool isDoor = nm.Contains("door") && sz.Z > 1.8f && sz.Z < 2.8f &&
                    MathF.Max(sz.X, sz.Y) is var dw && dw > 0.6f && dw < 1.6f &&
                    MathF.Min(sz.X, sz.Y) < 0.25f;
                if (isDoor && OddDoor.IsMatch(nm)) continue;
                if (isDoor)
                {
                    if (!doors.TryGetValue(nm, out var ds)) doors[nm] = ds = New(nm, "door", e.BoxMin, e.BoxMax);
                    ds.Count++;
                    continue;
                }
                // Doors are recorded even in rooms that have no recognised type. Every other prop
                // needs one.
                if (rt == null) continue;

                // The longest side must be between 0.12 m and 7 m.
                if (pick > 7f || pick < 0.12f) continue;
                if (Skip.IsMatch(nm) || Clutter.IsMatch(nm)) continue;
                // Small, flat pieces are skipped.
                bool sheetOfGlass = sz.Z < 0.35f && sz.X * sz.Y < 0.12f;
                if (sheetOfGlass) continue;

                var fp = Footprint(e.Pos, e.Rot, e.BoxMin, e.BoxMax);
                float above = fp.minZ - floor;
                // The bottom must lie between 0.4 m below the estimated floor and 2.6 m above it.
                // Anything outside that range is dropped before it is classified.
                if (above < -0.4f || above > 2.6f) continue;
                // Anything under 0.3 m above the floor counts as standing on it.
                bool onFloor = above < 0.3f;
                // Which wall the prop is against, and the inward direction from it.
                float[] gap = { fp.mn.X - room.Min.X, room.Max.X - fp.mx.X,
                                fp.mn.Y - room.Min.Y, room.Max.Y - fp.mx.Y };
                float w = MathF.Min(MathF.Min(gap[0], gap[1]), MathF.Min(gap[2], gap[3]));
                // On ties the first wall checked wins, in the order -X, +X, -Y, +Y.
                Vector2 inward = w == gap[0] ? Vector2.UnitX : w == gap[1] ? -Vector2.UnitX :
                                 w == gap[2] ? Vector2.UnitY : -Vector2.UnitY;
                // A gap under 0.35 m to the nearest wall of the room box counts as against the
                // wall. A negative gap, where the prop pokes out of the box, counts too.
                bool against = w < 0.35f;

                // Hung on a wall: off the floor, against a wall, thin and raised.
                bool hung = !onFloor && against && MathF.Min(sz.X, sz.Y) < 0.25f && above > 0.6f;
                // Props that are raised but not mounted, such as shelf items, are dropped. Only
                // floor props go into sets.
                if (!onFloor && !hung) continue;

                if (onFloor)
                    settings.Add((nm, e.Pos, e.Rot, e.BoxMin, e.BoxMax, fp.mn, fp.mx));

                if (!byType.TryGetValue((rt, nm), out var s)) byType[(rt, nm)] = s = New(nm, rt, e.BoxMin, e.BoxMax);
                s.Count++;
                if (against) s.Wall++;
                if (hung)
                {
                    // Running mean of the mounting height, updated before Hung is raised. Example:
                    // Bottom 1.2 over 2 hangings, then a new 1.5, gives (1.2*2+1.5)/3 = 1.3.
                    s.Bottom = (s.Bottom * s.Hung + above) / (s.Hung + 1);
                    s.Hung++;
                }
                // Yaw relative to facing inward from the wall.
                if (against)
                {
                    Vector3 trans = Vector3.Transform(Vector3.UnitY, e.Rot);
                    // Measures the model's local +Y, once rotated into the world, against the
                    // inward normal of the nearest wall. Yaw[0] therefore means the prop's +Y
                    // points into the room.
                    float rel = MathF.Atan2(trans.Y, trans.X) - MathF.Atan2(inward.Y, inward.X);
                    // Rounds the angle to the nearest quarter turn and wraps it into 0..3. C# %
                    // keeps the sign, so the +4 and second % turn -1 into 3. Example: rel = -1.6
                    // rad rounds to -1 and gives quarter 3.
                    int q = ((int)MathF.Round(rel / (MathF.PI / 2f)) % 4 + 4) % 4;
                    s.Yaw[q]++;
                }
            }

            // Group this room's floor props into sets around their anchors.
            LearnSets(cat, rt, settings);

            progress?.Invoke(room.Interior);
        }

        // Keep the four largest sets of each anchor.
        foreach (var k in cat.Sets.Keys.ToList())
            cat.Sets[k] = cat.Sets[k].OrderByDescending(x => x.Items.Count).Take(4).ToList();

        cat.Interiors = interiors.Count;
        foreach (var g in byType.Values.GroupBy(s => s.Type))
            cat.ByType[g.Key] = g.OrderByDescending(s => s.Count).ThenBy(s => s.Name).Take(80).ToList();
        // Doors are pooled across all room types. The 20 most frequent are kept.
        cat.Doors = doors.Values.OrderByDescending(s => s.Count).Take(20).ToList();
        return cat;
    }

    /// <summary>
    /// Learns furniture *sets*: for each anchor prop of this room (a sofa, a bed,
    /// a desk), the other props the game places alongside it, as positions and
    /// yaws relative to the anchor. Grouping means a room gets a coffee table
    /// where a sofa sits, and nothing where it does not.
    /// </summary>
    static void LearnSets(PropCatalogue cat, string type, List<(string Name, Vector3 Pos, Quaternion Rot, Vector3 Min, Vector3 Max, Vector2 FMin, Vector2 FMax)> kept)
    {
        foreach (var anchor in kept.Where(k => SetAnchor.IsMatch(k.Name)))
        {
            var seed = anchor;
            var inv = Quaternion.Inverse(seed.Rot);
            Vector2 sc = (seed.FMin + seed.FMax) / 2f;
            // Half the seed's longer footprint side plus 1.8 m. Example: a 2 m by 1.6 m bed
            // reaches 1 + 1.8 = 2.8 m from its centre.
            float reach = MathF.Max(seed.FMax.X - seed.FMin.X, seed.FMax.Y - seed.FMin.Y) / 2f + 1.8f;
            var set = new PropSet { Room = type };
            foreach (var it in kept)
            {
                // Skips the seed itself. The name and position together identify the entry, so
                // other copies of the same model at other spots are still collected.
                if (ReferenceEquals(it.Name, seed.Name) && it.Pos == seed.Pos) continue;
                // Two anchors of the same family are never one another's attachments.
                if (SetAnchor.IsMatch(it.Name) && FamilyOfName(it.Name) == FamilyOfName(seed.Name)) continue;
                Vector2 ic = (it.FMin + it.FMax) / 2f;
                // Beyond the seed's reach it belongs to a neighbouring piece, not
                // to this one.
                if (Vector2.Distance(sc, ic) > reach) continue;
                // The offset is turned into the seed's own frame, so Dx/Dy stay valid wherever and
                // however the anchor is placed later.
                Vector3 rel = Vector3.Transform(it.Pos - seed.Pos, inv);
                Quaternion ryaw = inv * it.Rot;
                // Yaw about Z taken from the quaternion of the prop's rotation relative to the
                // seed, in radians in -π..π.
                float yaw = MathF.Atan2(2f * (ryaw.W * ryaw.Z + ryaw.X * ryaw.Y),
                                        1f - 2f * (ryaw.Y * ryaw.Y + ryaw.Z * ryaw.Z));
                set.Items.Add(new SetItem
                {
                    Name = it.Name, Dx = rel.X, Dy = rel.Y, Yaw = yaw,
                    Min = new[] { it.Min.X, it.Min.Y, it.Min.Z },
                    Max = new[] { it.Max.X, it.Max.Y, it.Max.Z },
                });
            }
            // Sets with no attachments, or with more than twelve, are not kept.
            if (set.Items.Count < 1 || set.Items.Count > 12) continue;
            if (!cat.Sets.TryGetValue(seed.Name, out var list)) cat.Sets[seed.Name] = list = new List<PropSet>();
            // The signature is the sorted item names. Two sets with the same props in different
            // positions count as duplicates, and the first one seen is kept.
            string sig = string.Join(",", set.Items.Select(i => i.Name).OrderBy(x => x));
            if (!list.Any(x => string.Join(",", x.Items.Select(i => i.Name).OrderBy(n => n)) == sig))
                list.Add(set);
        }
    }

    /// <summary>A model's family: its name without a colour/variant suffix.</summary>
    static string FamilyOfName(string n) => PropStat.FamilyOf(n);

    static PropStat New(string name, string type, Vector3 mn, Vector3 mx) =>
        new()
        {
            Name = name, Type = type,
            Min = new[] { mn.X, mn.Y, mn.Z }, Max = new[] { mx.X, mx.Y, mx.Z },
        };

    /// <summary>The footprint an oriented box leaves on the floor, and the height
    /// its bottom sits at — for an axis-aligned entity this reproduces the box
    /// exactly, so only rotated props change.</summary>
    public static (Vector2 mn, Vector2 mx, float minZ, float maxZ) Footprint(
        Vector3 pos, Quaternion rot, Vector3 mn, Vector3 mx)
    {
        Vector2 f0 = new(float.MaxValue), f1 = new(float.MinValue);
        float minZ = float.MaxValue, maxZ = float.MinValue;
        for (int i = 0; i < 8; i++)
        {
            // Bits 0, 1 and 2 of i choose the min or max of X, Y and Z, which visits all eight
            // corners.
            Vector3 c = new((i & 1) == 0 ? mn.X : mx.X, (i & 2) == 0 ? mn.Y : mx.Y, (i & 4) == 0 ? mn.Z : mx.Z);
            // Corners are rotated about the entity origin, then offset by its position. This
            // matches the local box being given in model space.
            Vector3 w = pos + Vector3.Transform(c, rot);
            f0 = Vector2.Min(f0, new Vector2(w.X, w.Y));
            f1 = Vector2.Max(f1, new Vector2(w.X, w.Y));
            minZ = MathF.Min(minZ, w.Z); maxZ = MathF.Max(maxZ, w.Z);
        }
        return (f0, f1, minZ, maxZ);
    }

    public string ToJson() => JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = false });

    /// <summary>
    /// Null JSON gives an empty catalogue. Version is not checked against CurrentVersion here.
    /// </summary>
    public static PropCatalogue FromJson(string json) =>
        JsonSerializer.Deserialize<PropCatalogue>(json) ?? new PropCatalogue();
}

/// <summary>
/// The furniture profiles WelreTo actually places.
/// </summary>
public sealed class PropProfile
{
    public string Name { get; set; }
    public uint Hash { get; set; }
    public string Category { get; set; }
    public float[] BoundsMin { get; set; } = new float[3];
    public float[] BoundsMax { get; set; } = new float[3];

    [JsonIgnore] public Vector3 Min => new(BoundsMin[0], BoundsMin[1], BoundsMin[2]);
    [JsonIgnore] public Vector3 Max => new(BoundsMax[0], BoundsMax[1], BoundsMax[2]);
    [JsonIgnore] public Vector3 Size => Max - Min;
    /// <summary>
    /// The offset that brings the box's bottom centre to the origin.
    /// </summary>
    [JsonIgnore] public Vector3 Pivot => -new Vector3((Min.X + Max.X) / 2f, (Min.Y + Max.Y) / 2f, Min.Z);

    /// <summary>estimated, partial or verified.</summary>
    public string Validation { get; set; } = "estimated";

    /// <summary>floor, wall, ceiling or any.</summary>
    public string Placement { get; set; } = "floor";
    public List<string> Rooms { get; set; } = new();
    public int[] WallYaw { get; set; } = new int[4];
    public string Role { get; set; }
    public string FrontAxis { get; set; }
    public string FrontSource { get; set; }
    /// <summary>0-1.</summary>
    public float FrontConfidence { get; set; }
    public Dictionary<string, Vector3> Anchors() => new()
    {
        ["floor_contact"] = new Vector3((Min.X + Max.X) / 2f, (Min.Y + Max.Y) / 2f, Min.Z),
        ["top_surface"] = new Vector3((Min.X + Max.X) / 2f, (Min.Y + Max.Y) / 2f, Max.Z),
        ["front_center"] = new Vector3((Min.X + Max.X) / 2f, (Min.Y + Max.Y) / 2f, Min.Z)
            + new Vector3(AxisVector(FrontAxis ?? "+y"), 0f) * (MathF.Abs(AxisVector(FrontAxis ?? "+y").X) > 0.5f ? Size.X / 2f : Size.Y / 2f),
        ["back_center"] = new Vector3((Min.X + Max.X) / 2f, (Min.Y + Max.Y) / 2f, Min.Z)
            - new Vector3(AxisVector(FrontAxis ?? "+y"), 0f) * (MathF.Abs(AxisVector(FrontAxis ?? "+y").X) > 0.5f ? Size.X / 2f : Size.Y / 2f),
        ["wall_attachment"] = new Vector3((Min.X + Max.X) / 2f, (Min.Y + Max.Y) / 2f, (Min.Z + Max.Z) / 2f)
            - new Vector3(AxisVector(FrontAxis ?? "+y"), 0f) * (MathF.Abs(AxisVector(FrontAxis ?? "+y").X) > 0.5f ? Size.X / 2f : Size.Y / 2f),
        ["ceiling_attachment"] = new Vector3((Min.X + Max.X) / 2f, (Min.Y + Max.Y) / 2f, Max.Z),
        ["interaction_point"] = new Vector3((Min.X + Max.X) / 2f, (Min.Y + Max.Y) / 2f, Min.Z)
            + new Vector3(AxisVector(FrontAxis ?? "+y"), 0f) * ((MathF.Abs(AxisVector(FrontAxis ?? "+y").X) > 0.5f ? Size.X / 2f : Size.Y / 2f) + 0.45f),
    };
    public float ClearanceFront { get; set; }
    public float ClearanceSides { get; set; }

    public static float AxisAngle(string axis) => axis switch
    {
        "+x" => 0f, "+y" => MathF.PI / 2, "-x" => MathF.PI, "-y" => -MathF.PI / 2, _ => MathF.PI / 2,
    };

    public static Vector2 AxisVector(string axis) => axis switch
    {
        "+x" => Vector2.UnitX, "-x" => -Vector2.UnitX, "+y" => Vector2.UnitY, "-y" => -Vector2.UnitY,
        _ => Vector2.UnitY,
    };

    /// <summary>
    /// The yaw to apply so that the front axis points along dir. Example: front +y and dir +x gives
    /// 0 - π/2 = -π/2.
    /// </summary>
    public float YawToFace(Vector2 dir) => MathF.Atan2(dir.Y, dir.X) - AxisAngle(FrontAxis ?? "+y");
}
