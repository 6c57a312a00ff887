using System.Numerics;
using WelreTo.Core.Tools.Modular;

namespace WelreTo.Core.Tools.Interior;

/// <summary>One appliance / fitting in a fitted unit: the archetype it places with, its offset inside the
/// unit, its Z rotation once the unit is turned to run along its wall, and its local extent.</summary>
public sealed record KitchenPiece(string Archetype, Vector3 Position, float Yaw, Vector3 BoxMin, Vector3 BoxMax);

/// <summary>
/// A fitted unit carved out of a GTA V interior, abstracted from its anchor: re-anchor every
/// piece in <see cref="Items"/> and you have the same cabinet run, hob and appliances standing anywhere.
/// </summary>
public sealed class FurnitureSet
{
    public int Tier;

    public string Name = "";
    public string Interior = "";   // the vanilla MLO it came from, for the report
    public string Anchor = "";   // the archetype the set was extracted around, for the report

    public List<KitchenPiece> Items = [];

    public float Width;   // along the wall it is applied to
    public float Depth;   // out from the wall
    public float Height;  // top of the tallest piece above the room's floor

    public override string ToString() =>
        $"{Name} {Width:0.0} x {Depth:0.0} m ({Items.Count} pieces)";
}

/// <summary>
/// Extraction and placement of <see cref="FurnitureSet"/>s. Entity-set members, detail/overlay meshes
/// and shell parts wider than 5 m are left out of a set.
/// </summary>
public static class FurnitureSets
{
    /// <summary>Detail, decal, overlay and proxy meshes that are not pieces of the unit.</summary>
    private static readonly System.Text.RegularExpressions.Regex Skip = new(
        "blend|_art|detail|decal|ovrly|overlay|proxy|reflect|shadow|dirt|cable|firegls|_plant|deca$|_deta$|_dtl|mesh_unit",
        System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);

    /// <summary>Which vanilla interior each kitchen set comes from, for the report: archetype -> (interior, tier, style).</summary>
    public static readonly (string Arch, string Interior, int Tier, string Style)[] Kitchens =
    [
        ("apa_v_mp_h_01", "apa_mp_h_01_kitchen_dining", 2, "executive apartment, modern"),
        ("apa_v_mp_h_02", "apa_mpa2_dining_kitchen", 2, "executive apartment, moody"),
        ("apa_v_mp_h_03", "apa_mpa3_dining_kitchen", 2, "executive apartment, vibrant"),
        ("apa_v_mp_h_04", "apa_mp_h_04_kitchen_dining", 2, "executive apartment, sharp"),
        ("apa_v_mp_h_05", "apa_mp_h_05_kitchen_dining", 2, "executive apartment, monochrome"),
        ("apa_v_mp_h_06", "apa_mpa6_dining_kitchen", 2, "executive apartment, seductive"),
        ("apa_v_mp_h_07", "apa_mpa7__dining_kitchen", 2, "executive apartment, regal"),
        ("int_mp_apt_h_01", "v_16_main_kitchen", 2, "high-end apartment"),
        ("hei_dlc_apart_high2_new", "hei_int_high2_kitchen", 2, "high-end apartment, heists"),
        ("apa_int_mp_stilts_b", "apa_mp_stilts_b_kitchen_dtl", 2, "hillside house"),
        ("apa_int_mp_stilts_a", "apa_mp_stilts_a_kitchen_dtl", 2, "hillside house, warm"),
        ("v_michael", "v_44_kitche_units", 1, "Rockford Hills house"),
        ("v_studio_lo", "v_16_low_ktn_mesh_units", 1, "studio apartment"),
    ];

    /// <summary>
    /// Extract the fitted unit anchored by <paramref name="anchor"/>. The anchor is turned by a
    /// multiple of 90 deg chosen from the room wall it stands nearest, and every piece whose centre
    /// lies within the anchor's box (plus 0.4 m) and between 0.3 m below and 3.2 m above its floor is
    /// carried with its offset and rotation, rebased so the unit starts at the origin along +X.
    /// </summary>
    public static FurnitureSet? Extract(VanillaInterior? vi, string anchor, int tier, string name)
    {
        var a = vi?.Entities.FirstOrDefault(e => string.Equals(e.Archetype, anchor, StringComparison.OrdinalIgnoreCase));
        if (a is null) return null;

        var (lo, hi) = WorldBox(a);

        // Floor height: the bottom of the anchor's box.
        var floorZ = lo.Z;

        // Gap from the anchor to each of the room's walls; the nearest wall sets the turn.
        var (roomOf, roomMin, roomMax) = vi!.Rooms.FirstOrDefault(r => r.Item1 == a.Room);
        // With gaps [1, 0, 1, 1], index 1 wins and the anchor is turned by -90 deg.
        float[] wallGap = roomOf is null
            ? [1, 0, 1, 1]   // no room item: fall back to the archetype's own orientation
            : [lo.Y - roomMin.Y, roomMax.X - hi.X, roomMax.Y - hi.Y, lo.X - roomMin.X];
        // A wall counts only if the anchor's box does not cross it by more than 0.5 m; if every
        // gap is below that, the smallest gap is used instead. Ties go to the lowest index.
        int wall = Array.IndexOf(wallGap, wallGap.Where(x => x > -0.5f).DefaultIfEmpty(wallGap.Min()).Min());
        // Each turn brings the nearest wall onto -Y, so the unit runs along +X with its back
        // toward negative Y. Index 0 is the -Y wall, 1 the +X, 2 the +Y and 3 the -X wall.
        float quantYaw = wall switch { 0 => 0f, 1 => -MathF.PI / 2, 2 => MathF.PI, _ => MathF.PI / 2 };
        var qd = Matrix3x2.CreateRotation(quantYaw);

        var anchorC = new Vector2((lo.X + hi.X) / 2, (lo.Y + hi.Y) / 2);
        var picked = new List<(VanillaEntity E, Vector2 P, float Y)>();
        foreach (var e in vi.Entities)
        {
            // Only entities outside every entity set are kept, so swappable variants never enter
            // the unit.
            if (e.Set != "") continue;                // entity-set variants
            // The anchor is always kept, even when its name matches the skip pattern or it is
            // wider than 5 m; First() further down depends on it being in the list.
            if (e != a && (Skip.IsMatch(e.Archetype) || MathF.Max(e.Size.X, e.Size.Y) > 5f)) continue;
            var (el, eh) = WorldBox(e);
            var ec = new Vector2((el.X + eh.X) / 2, (el.Y + eh.Y) / 2);
            // The test uses the centre of each piece against the anchor's box, so a piece may
            // reach past that box as long as its centre lies within 0.4 m of it.
            if (e != a && (ec.X < lo.X - 0.4f || ec.X > hi.X + 0.4f
                        || ec.Y < lo.Y - 0.4f || ec.Y > hi.Y + 0.4f)) continue;   // another room's clutter
            // Only the bottom of a piece is tested, which lets a tall cabinet stand on the floor
            // and still reach above 3.2 m.
            if (el.Z < floorZ - 0.3f || el.Z > floorZ + 3.2f) continue;          // below the floor / ceiling pieces
            float wy = YawOf(e.Rotation) + quantYaw;
            // Offsets are taken from the anchor's XY centre and then turned by the same
            // quarter-turn, so the anchor sits near the origin in unit space.
            picked.Add((e, Vector2.Transform(new Vector2(e.Position.X, e.Position.Y) - anchorC, qd), wy));
        }

        // Footprints of the picked pieces, turned by their yaw.
        var foot = picked.Select(i => RoomTemplate.Foot(i.E.BoxMin, i.E.BoxMax, i.Y)).ToList();
        // x0 and x1 take in every picked piece, so Width covers the whole run even where it
        // reaches well past the anchor.
        float x0 = float.MaxValue, x1 = float.MinValue, y1 = float.MinValue;
        // Depth is measured from the back face of the anchor and not from the back of the rearmost
        // piece, so a piece set behind the anchor ends up with negative Y.
        var anchorFoot = picked.First(i => i.E == a).P.Y + RoomTemplate.Foot(a.BoxMin, a.BoxMax, YawOf(a.Rotation) + quantYaw).Min.Y;
        for (int i = 0; i < picked.Count; i++)
        {
            x0 = MathF.Min(x0, picked[i].P.X + foot[i].Min.X);
            x1 = MathF.Max(x1, picked[i].P.X + foot[i].Max.X);
            y1 = MathF.Max(y1, picked[i].P.Y + foot[i].Max.Y);
        }
        var fs = new FurnitureSet { Name = name, Interior = vi.Name, Anchor = anchor, Tier = tier,
            Width = x1 - x0, Depth = y1 - anchorFoot };

        foreach (var (e, p, y) in picked)
        {
            // Example: when x0 = -1.2, a piece at unit X = 0.3 is stored at 1.5, so the left end
            // of the run lands on X = 0.
            var pos = new Vector3(p.X - x0, p.Y - anchorFoot, e.Position.Z - floorZ);
            fs.Items.Add(new KitchenPiece(e.Archetype, pos, y, e.BoxMin, e.BoxMax));
            // Height starts at 0, so a unit that lies wholly below the floor still reports 0.
            fs.Height = MathF.Max(fs.Height, pos.Z + e.BoxMax.Z);
        }
        return fs;
    }

    /// <summary>World bounds of an entity: the full 8-corner AABB of its rotated box.</summary>
    static (Vector3 Min, Vector3 Max) WorldBox(VanillaEntity e)
    {
        var lo = new Vector3(float.MaxValue);
        var hi = new Vector3(float.MinValue);
        for (int i = 0; i < 8; i++)
        {
            // Bits 0, 1 and 2 of i choose min or max on X, Y and Z, which together give all eight
            // box corners.
            var c = e.Position + Vector3.Transform(new Vector3(
                (i & 1) == 0 ? e.BoxMin.X : e.BoxMax.X,
                (i & 2) == 0 ? e.BoxMin.Y : e.BoxMax.Y,
                (i & 4) == 0 ? e.BoxMin.Z : e.BoxMax.Z), e.Rotation);
            lo = Vector3.Min(lo, c);
            hi = Vector3.Max(hi, c);
        }
        return (lo, hi);
    }

    /// <summary>Yaw of a quaternion that turns about Z only.</summary>
    static float YawOf(Quaternion q) => 2 * MathF.Atan2(q.Z, q.W);

    /// <summary>
    /// Place a set along one of the room's four walls and return the archetype placements. Every
    /// wall with room for the unit and a walkway in front of it is tried in 0.1 m steps; a spot whose
    /// floor-standing pieces overlap a busy area is skipped, and the rest are scored against covered
    /// windows, distance from the wall's middle and clearance left. Returns null when nothing fits;
    /// otherwise the chosen footprint is added to <paramref name="busy"/>.
    /// </summary>
    public static List<PropPlacement>? Place(FurnitureSet s, LaidRoom room,
        System.Numerics.Vector2 mn, System.Numerics.Vector2 mx,
        List<(System.Numerics.Vector2 Lo, System.Numerics.Vector2 Hi)> busy, float walk = 0.6f)
    {
        var inward = RoomTemplate.Inward;

        // Floor-standing pieces larger than 0.3 m: the ones that can collide with what is already placed.
        var solid = s.Items.Where(it =>
            it.Position.Z + it.BoxMin.Z < 0.3f && MathF.Max(it.BoxMax.X - it.BoxMin.X, it.BoxMax.Y - it.BoxMin.Y) > 0.3f)
            .Select(it => { var (lo, hi) = RoomTemplate.Foot(it.BoxMin, it.BoxMax, it.Yaw);
                            var p = new System.Numerics.Vector2(it.Position.X, it.Position.Y); return (lo: p + lo, hi: p + hi); })
            .ToList();

        (int W, float A, float Score)? best = null;
        for (int w = 0; w < 4; w++)
        {
            float span = w % 2 == 0 ? mx.X - mn.X : mx.Y - mn.Y;
            float off = w % 2 == 0 ? mx.Y - mn.Y : mx.X - mn.X;
            // The unit needs 0.02 m of margin at each end and a walkway of depth walk in front of
            // it.
            if (s.Width > span - 0.04f || s.Depth + walk > off) continue;
            // The added 0.001 lets the last 0.10 m step still fit despite float rounding error.
            for (float a = 0.02f; a + s.Width <= span - 0.02f + 0.001f; a += 0.10f)
            {
                // The rotation turns unit +Y to point along the wall's inward normal.
                var qd = System.Numerics.Matrix3x2.CreateRotation(MathF.Atan2(inward[w].Y, inward[w].X) - MathF.PI / 2);

                bool fits = true;
                foreach (var b in solid)
                {
                    var org = WallStart(w, mn, mx) + Along(w) * a;
                    var c = new[] {
                        org + System.Numerics.Vector2.Transform(b.lo, qd), org + System.Numerics.Vector2.Transform(b.hi, qd),
                        org + System.Numerics.Vector2.Transform(new System.Numerics.Vector2(b.lo.X, b.hi.Y), qd),
                        org + System.Numerics.Vector2.Transform(new System.Numerics.Vector2(b.hi.X, b.lo.Y), qd) };
                    var lo = System.Numerics.Vector2.Min(System.Numerics.Vector2.Min(c[0], c[1]), System.Numerics.Vector2.Min(c[2], c[3]));
                    var hi = System.Numerics.Vector2.Max(System.Numerics.Vector2.Max(c[0], c[1]), System.Numerics.Vector2.Max(c[2], c[3]));
                    if (busy.Any(k => lo.X < k.Hi.X && hi.X > k.Lo.X && lo.Y < k.Hi.Y && hi.Y > k.Lo.Y)) { fits = false; break; }
                }
                if (!fits) continue;

                float lit = 0;
                foreach (var (winPos, winInward, winWidth, winSill, _) in room.Windows)
                {
                    float wx = w switch { 0 => winPos.X - mn.X, 1 => winPos.Y - mn.Y, 2 => mx.X - winPos.X, _ => mx.Y - winPos.Y };
                    // A window counts when its inward normal faces the same way as this wall's inward
                    // normal, its span overlaps the unit, and the unit rises more than 0.3 m above
                    // its sill.
                    if (System.Numerics.Vector2.Dot(winInward, inward[w]) > 0.9f && wx + winWidth / 2 > a && wx - winWidth / 2 < a + s.Width && s.Height > winSill + 0.3f)
                        lit++;
                }
                float drift = MathF.Abs(a + s.Width / 2 - span / 2);
                // Covering one window costs 10, so no amount of centring or clearance makes up for
                // it. Example: a drift of 1 m costs 0.2, and 1 m of extra room in front adds 0.05.
                float score = -lit * 10 - drift * 0.2f + (off - s.Depth) * 0.05f;
                // Since the test is strict, the first spot found keeps a tied score.
                if (best == null || score > best.Value.Score) best = (w, a, score);
            }
        }
        if (best == null) return null;

        var list = new List<PropPlacement>();
        float atan = MathF.Atan2(inward[best.Value.W].Y, inward[best.Value.W].X) - MathF.PI / 2;
        var m = System.Numerics.Matrix3x2.CreateRotation(atan);
        var origin = WallStart(best.Value.W, mn, mx) + Along(best.Value.W) * best.Value.A;
        foreach (var it in s.Items)
        {
            var pos = origin + System.Numerics.Vector2.Transform(new System.Numerics.Vector2(it.Position.X, it.Position.Y), m);
            // The 0.3 m threshold here matches the one solid uses, so no piece counts both as a
            // floor collider and as on-counter.
            bool onCounter = it.Position.Z + it.BoxMin.Z > 0.3f;   // sinks and hobs sit ON the worktop, not on the floor
            list.Add(new PropPlacement(it.Archetype,
                new System.Numerics.Vector3(pos, room.Plan.FloorZ + it.Position.Z), it.Yaw + atan, room.Plan.Name,
                false, onCounter));
        }

        // Only the unit's own rectangle is marked busy, not the walkway in front of it.
        var (lo2, hi2) = Footprint(s, best.Value.W, best.Value.A, mn, mx);
        busy.Add((lo2, hi2));
        return list;
    }

    /// <summary>World footprint a placed set stands on: origin, extent along the wall, extent out of it.</summary>
    static (System.Numerics.Vector2 Lo, System.Numerics.Vector2 Hi) Footprint(
        FurnitureSet s, int w, float a, System.Numerics.Vector2 mn, System.Numerics.Vector2 mx)
    {
        var org = WallStart(w, mn, mx) + Along(w) * a;
        // Within a room, Along(w) and Inward[w] are assumed to be at right angles, so org and u
        // are opposite corners of the rectangle.
        var u = org + Along(w) * s.Width + RoomTemplate.Inward[w] * s.Depth;
        return (System.Numerics.Vector2.Min(org, u), System.Numerics.Vector2.Max(org, u));
    }

    static System.Numerics.Vector2 WallStart(int w, System.Numerics.Vector2 mn, System.Numerics.Vector2 mx) => w switch
    {
        0 => mn, 1 => new(mx.X, mn.Y), 2 => mx, _ => new(mn.X, mx.Y),
    };
    static System.Numerics.Vector2 Along(int w) => w switch
    {
        0 => System.Numerics.Vector2.UnitX, 1 => System.Numerics.Vector2.UnitY, 2 => -System.Numerics.Vector2.UnitX, _ => -System.Numerics.Vector2.UnitY,
    };
}
