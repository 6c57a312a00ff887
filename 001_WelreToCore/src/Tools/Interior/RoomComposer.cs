/*
 * Furnishes one rectangular room according to its type. Compose dispatches to a routine per room
 * type, and each routine picks props by role through P, then places them with OnWall, At,
 * OnSurface, Ceiling and Curtains. OnWall and At test each floor piece against Busy, a list of
 * axis-aligned rectangles shared with the caller, and record the piece in Placed and its family in
 * Families. Wall stretches taken are logged in wallUse, so FreeSpans can report the free lengths
 * of each wall. Front clearances wait in keep until SealClearances moves them into Busy, and
 * flat-topped pieces log surfaces that Decor later dresses.
 */
using System.Numerics;

namespace WelreTo.Core.Tools.Interior;

/// <summary>The greedy, role-based interior arranger: picks props per role and places them against
/// walls, in corners, in rows and on surfaces, recording what it placed and the floor it occupies.</summary>
public sealed class RoomComposer
{
    public readonly LaidRoom Room;
    /// <summary>
    /// Room bounds as min and max corners. Every wall offset ("along") is measured from mn, along X
    /// for walls 0 and 2 and along Y for walls 1 and 3.
    /// </summary>
    private readonly Vector2 mn, mx;
    private readonly RoleBook book;
    private readonly Random rng;
    /// <summary>
    /// Luxury level, only passed on to book.Pick.
    /// </summary>
    private readonly float lux;
    /// <summary>
    /// Axis-aligned (min, max) rectangles that FreeRect rejects overlaps with. Commit appends each
    /// floor piece grown by 2 cm, and SealClearances appends the withheld front clearances. The
    /// leading entries matter separately because flat checks test only the first Room.Doors.Count
    /// of them.
    /// </summary>
    public readonly List<(Vector2, Vector2)> Busy;     // shared with the caller
    public readonly List<PropPlacement> Placed = [];
    /// <summary>
    /// Families already used in this room. P refuses any candidate whose family is here, so
    /// removing a family after placing it lets the same kind of piece be picked again, as the
    /// kitchen line and bar counters do.
    /// </summary>
    public readonly HashSet<string> Families = [];
    /// <summary>
    /// Tops of pieces placed with surface: true, as footprint centre, top height above the floor,
    /// footprint size and yaw. Decor consumes and clears them.
    /// </summary>
    private readonly List<(Vector2 pos, float top, Vector2 span, float yaw)> surfaces = [];
    private readonly List<(int wall, float a, float b, float top)> wallUse = []; // spans taken; a negative top marks a window sill
    public string Look = "";                                  // "jewelry store" → showcases
    /// <summary>
    /// Wall of the first door, or 0 when the room has no doors. Routines use it to keep beds off
    /// the door wall and to push wardrobes to the far end of it.
    /// </summary>
    private readonly int doorWall;
    /// <summary>Front clearances recorded while placing, withheld from Busy until SealClearances().</summary>
    private readonly List<(Vector2, Vector2)> keep = [];
    /// <summary>Per-archetype profiles (front axis, clearance); when unset the learnt catalogue data is used.</summary>
    public PropProfiles Profiles;
    /// <summary>
    /// Index into keep of the first clearance not yet copied into Busy, so each clearance is copied
    /// only once.
    /// </summary>
    private int sealedCount;

    public RoomComposer(LaidRoom room, Vector2 mn, Vector2 mx, RoleBook book, Random rng,
                        float luxury, List<(Vector2, Vector2)> busy)
    {
        Room = room;
        this.mn = mn;
        this.mx = mx;
        this.book = book;
        this.rng = rng;
        lux = luxury;
        Busy = busy;
        // WallOf snaps a door position to its nearest edge, so a door slightly off the boundary
        // still maps to a wall.
        doorWall = room.Doors.Count > 0 ? WallOf(room.Doors[0].pos) : 0;
        foreach (var d in room.Doors)
        {
            int w = WallOf(d.pos);
            float a = Along(w, d.pos);
            // Each door reserves its width plus 0.35 m either side. For a 0.9 m door centred 2 m
            // along, that is 1.2 to 2.8. A top of 9 exceeds every maxTop FreeSpans is given, so
            // door spans always block.
            wallUse.Add((w, a - d.width / 2 - 0.35f, a + d.width / 2 + 0.35f, 9f));   // a door takes the wall full height
        }
        foreach (var win in room.Windows)
        {
            int w = WallOf(win.pos);
            float a = Along(w, win.pos);
            // Windows pad 0.1 m either side and store the negated sill as their top. FreeSpans,
            // BlocksWindow and the hung check in OnWall recognise window entries by a top of zero
            // or below.
            wallUse.Add((w, a - win.width / 2 - 0.1f, a + win.width / 2 + 0.1f, -win.sill));
        }
    }

    /// <summary>
    /// Length of wall w. Even walls (0 at min Y, 2 at max Y) run along X, and odd walls (1 at max
    /// X, 3 at min X) run along Y.
    /// </summary>
    private float Len(int w) => w % 2 != 0 ? mx.Y - mn.Y : mx.X - mn.X;

    private float Depth(int w) => w % 2 != 0 ? mx.X - mn.X : mx.Y - mn.Y;

    private int WallOf(Vector2 p)
    {
        // Distances to the min-Y, max-X, max-Y and min-X edges, in the wall order used throughout.
        // The nearest edge wins, and ties go to the lower index. For room (0,0)-(4,3), the point
        // (4,1.2) gives [1.2, 0, 1.8, 4], so wall 1.
        float[] d = [MathF.Abs(p.Y - mn.Y), MathF.Abs(p.X - mx.X), MathF.Abs(p.Y - mx.Y), MathF.Abs(p.X - mn.X)];
        return Array.IndexOf(d, d.Min());
    }

    private float Along(int w, Vector2 p) => w % 2 != 0 ? p.Y - mn.Y : p.X - mn.X;

    /// <summary>
    /// Point on wall w at distance along from the mn end of that wall, the inverse of Along.
    /// </summary>
    private Vector2 WallPoint(int w, float along) => w switch
    {
        0 => new Vector2(mn.X + along, mn.Y),
        1 => new Vector2(mx.X, mn.Y + along),
        2 => new Vector2(mn.X + along, mx.Y),
        _ => new Vector2(mn.X, mn.Y + along),
    };

    private static int Opposite(int w) => (w + 2) % 4;

    /// <summary>Yaw that turns the prop's front toward dir. A trusted profile decides unless it breaks
    /// the requested orientation of the long side; otherwise the learnt catalogue yaw is used.</summary>
    private float YawFacing(PropStat s, Vector2 dir, bool? longAcross = default)
    {
        var p = Profiles?.Get(s.Name);
        // A profile is used only if it has a front axis and is either validated or has a front
        // confidence of at least 0.45.
        if (p?.FrontAxis != null && (p.Validation == "validated" || p.FrontConfidence >= 0.45f))
        {
            float yaw = p.YawToFace(dir);
            // The profile yaw stands as is when it is validated, when no long-side orientation is
            // asked for, or when the piece is nearly square (sides within 0.15 m).
            if (p.Validation == "validated" || !longAcross.HasValue || MathF.Abs(s.Size.X - s.Size.Y) < 0.15f)
                return yaw;
            var front = PropProfile.AxisVector(p.FrontAxis);
            // The long side lies across the wall (pointing into the room) exactly when the long
            // axis and the front axis are the same local axis. If that matches longAcross, the
            // profile yaw stands; otherwise the learnt yaw decides.
            if ((s.Size.X > s.Size.Y == MathF.Abs(front.X) > 0.5f) == longAcross.Value)
                return yaw;
        }
        return YawFacingLearnt(s, dir, longAcross);
    }

    private static float YawFacingLearnt(PropStat s, Vector2 dir, bool? longAcross)
    {
        // The learnt quarter turn counts only for catalogue items seen against a wall (Wall > 0).
        // Otherwise the piece's local +Y is taken as its front.
        int q = s.Wall > 0 ? s.YawQuarter : 0;
        if (longAcross is bool across && MathF.Abs(s.Size.X - s.Size.Y) > 0.15f)
        {
            bool longIsX = s.Size.X > s.Size.Y;
            bool Ok(int qq)
            {
                bool even = qq % 2 == 0;
                // With the long side on local X, an even quarter keeps it along the wall and an
                // odd quarter turns it across. With the long side on Y, the reverse holds.
                return (longIsX ? !even : even) == across;
            }
            if (!Ok(q))
            {
                int[] turns = [(q + 1) % 4, (q + 3) % 4];
                // If the learnt quarter gives the wrong long-side orientation, it turns a quarter
                // either way and keeps the turn the Yaw histogram rates higher, taking q+1 on a
                // tie. For example, q=0 with a long X and across requested compares Yaw[1] with
                // Yaw[3].
                q = s.Yaw[turns[0]] >= s.Yaw[turns[1]] ? turns[0] : turns[1];
            }
        }
        // At q=0 the result rotates local +Y onto dir. Each extra quarter turns the piece a
        // further 90°.
        return MathF.Atan2(dir.Y, dir.X) + q * MathF.PI / 2 - MathF.PI / 2;
    }

    /// <summary>The ground footprint of a prop at a position and yaw.</summary>
    private static (Vector2 min, Vector2 max, float radius, float halfMax) Foot(PropStat s, Vector2 pos, float yaw)
    {
        // The footprint is the axis-aligned ground box of the rotated catalogue box, so after a
        // rotation min and max can sit off-centre from pos. Callers subtract the centre measured
        // at the origin to put the box where they want it.
        var f = PropCatalogue.Footprint(new Vector3(pos, 0), Quaternion.CreateFromAxisAngle(Vector3.UnitZ, yaw),
                                        s.BoxMin, s.BoxMax);
        return f;
    }

    /// <summary>The rectangle must lie inside the room and clear of Busy; with flat, only the first
    /// entries of Busy (as many as the room has doors) are checked.</summary>
    private bool FreeRect(Vector2 a, Vector2 b, bool flat = false)
    {
        // The rectangle must lie within the room, with 1 mm of tolerance.
        if (a.X < mn.X - 0.001f || a.Y < mn.Y - 0.001f || b.X > mx.X + 0.001f || b.Y > mx.Y + 0.001f) return false;
        // With flat, only the leading Room.Doors.Count entries of Busy are tested, so rugs and
        // raised items may overlap furniture but not those first entries.
        int n = flat ? Room.Doors.Count : Busy.Count;
        for (int i = 0; i < n; i++)
        {
            var (ba, bb) = Busy[i];
            // Strict overlap shrunk by 2 cm on each side, so touching boxes, or boxes overlapping
            // by less than 2 cm on an axis, still count as free.
            if (a.X < bb.X - 0.02f && b.X > ba.X + 0.02f && a.Y < bb.Y - 0.02f && b.Y > ba.Y + 0.02f) return false;
        }
        return true;
    }

    /// <summary>Moves the withheld front clearances into Busy.</summary>
    public void SealClearances()
    {
        while (sealedCount < keep.Count) Busy.Add(keep[sealedCount++]);
    }

    private void AddClearance(PropStat s, Vector2 pos, float yaw)
    {
        var p = Profiles?.Get(s.Name);
        // Only profiled pieces with a front axis and more than 5 cm of front clearance get one.
        if (p?.FrontAxis == null || p.ClearanceFront <= 0.05f) return;
        var f = Foot(s, pos, yaw);
        var outward = Vector2.Transform(PropProfile.AxisVector(p.FrontAxis), Matrix3x2.CreateRotation(yaw));
        // The rotated front vector is snapped to its dominant axis, so the clearance is always an
        // axis-aligned strip on one face of the footprint.
        outward = MathF.Abs(outward.X) > MathF.Abs(outward.Y)
            ? new Vector2(MathF.Sign(outward.X), 0) : new Vector2(0, MathF.Sign(outward.Y));
        Vector2 cp = f.min, cq = f.max;
        // Grows a strip of ClearanceFront from the front face. For a footprint (1,1)-(2,1.5)
        // facing +Y with 0.6 m of clearance, the strip is (1,1.5)-(2,2.1).
        if (outward.X > 0) { cp.X = f.max.X; cq.X = f.max.X + p.ClearanceFront; }
        else if (outward.X < 0) { cq.X = f.min.X; cp.X = f.min.X - p.ClearanceFront; }
        else if (outward.Y > 0) { cp.Y = f.max.Y; cq.Y = f.max.Y + p.ClearanceFront; }
        else { cq.Y = f.min.Y; cp.Y = f.min.Y - p.ClearanceFront; }
        // The strip is clipped to the room, so clearances at a wall stay inside the room rather
        // than being dropped.
        keep.Add((Vector2.Max(cp, mn), Vector2.Min(cq, mx)));
    }

    private PropPlacement Commit(PropStat s, Vector2 pos, float yaw, float z = 0f, bool hung = false,
                                 bool flat = false, bool surface = false)
    {
        var f = Foot(s, pos, yaw);
        // Only floor-standing, non-flat, non-hung pieces get a front clearance. It goes to keep,
        // not Busy, so pieces placed before the next SealClearances may still occupy it.
        if (!flat && !hung && z < 0.05f) AddClearance(s, pos, yaw);   // withheld until sealed
        // Flat pieces (rugs, raised items) and hung pieces never enter Busy, so later pieces can
        // overlap them.
        if (!flat && !hung)
            Busy.Add((f.min - new Vector2(0.02f), f.max + new Vector2(0.02f)));
        // The height is raised by -Min[2] so the bottom of the catalogue box, not its origin,
        // rests at floor level plus z.
        var pl = new PropPlacement(s.Name, new Vector3(pos, Room.Plan.FloorZ - s.Min[2] + z), yaw, Room.Plan.Name, false, hung);
        Placed.Add(pl);
        Families.Add(s.Family);
        // The surface top is the piece's base offset plus its height, ready for OnSurface-like
        // stacking by Decor.
        if (surface) surfaces.Add(((f.min + f.max) / 2, z + s.Size.Z, f.max - f.min, yaw));
        return pl;
    }

    /// <summary>Place against a wall at an offset along it, facing into the room. longAcross, when set,
    /// asks for the long side across (true) or along (false) the wall.</summary>
    public PropPlacement OnWall(PropStat s, int w, float along, float gap = 0.02f, bool surface = false,
                                float z = 0, bool hung = false, bool? longAcross = false)
    {
        if (s == null) return null;
        // The piece faces Inward[w], away from its wall. The footprint is first measured at the
        // origin to learn its extent along and perpendicular to the wall at that yaw.
        var yaw = YawFacing(s, Inward[w], longAcross);
        var f0 = Foot(s, Vector2.Zero, yaw);
        var fs = f0.max - f0.min;
        float half = (w % 2 == 0 ? fs.X : fs.Y) / 2;                 // extent along this wall
        float depth = w % 2 == 0 ? fs.Y : fs.X;
        // Keeps the whole extent on the wall with 2 cm spare at each end. Math.Clamp throws when
        // its minimum exceeds its maximum, so the piece's extent along the wall must fit within
        // the wall length.
        along = Math.Clamp(along, half + 0.02f, Len(w) - half - 0.02f);
        // Puts the footprint's centre gap + depth/2 into the room from the wall point. Subtracting
        // the origin footprint's centre corrects for catalogue origins that are not at the box
        // centre.
        var p = WallPoint(w, along) + Inward[w] * (gap + depth / 2) - (f0.min + f0.max) / 2;
        var f = Foot(s, p, yaw);
        // Hung pieces skip the Busy test and rely only on the wallUse check below.
        if (!hung && !FreeRect(f.min, f.max)) return null;
        float top = z + s.Size.Z;
        // Standing pieces within 0.5 m of the wall may not rise above a window sill. Pieces set
        // further out, such as till counters at 0.9 m and bar counters at 0.6 m, skip this test.
        if (!hung && gap < 0.5f && BlocksWindow(w, along - half, along + half, top)) return null;
        // A hung piece is refused where it overlaps, on the same wall, anything whose top reaches
        // above its own bottom z, or any window at all.
        if (hung && wallUse.Any(u => u.wall == w && along + half > u.a && along - half < u.b
                                     && (u.top > z || u.top <= 0)))
            return null;
        // The span is recorded only after every check passes, so a failed try leaves wallUse
        // unchanged.
        wallUse.Add((w, along - half, along + half, top));
        return Commit(s, p, yaw, z, hung, surface: surface);
    }

    private bool BlocksWindow(int w, float from, float to, float top)
        => wallUse.Any(u => u.wall == w && u.top <= 0 && to > u.a && from < u.b && top > -u.top + 0.02f);

    /// <summary>Place centred on a point, facing dir; null if it does not fit.</summary>
    public PropPlacement At(PropStat s, Vector2 centre, Vector2 dir, bool flat = false, bool surface = false, float z = 0,
                            bool? longAcross = default)
    {
        if (s == null) return null;
        var yaw = YawFacing(s, dir, longAcross);
        // The footprint's centre, not the piece's origin, is placed on the given point.
        var fp = Foot(s, Vector2.Zero, yaw);
        var p = centre - (fp.min + fp.max) / 2;
        var f = Foot(s, p, yaw);
        // Anything raised more than 5 cm is treated like a flat piece. It is checked only against
        // the leading Busy entries and is not added to Busy.
        if (!FreeRect(f.min, f.max, flat || z > 0.05f)) return null;
        return Commit(s, p, yaw, z, flat: flat || z > 0.05f, surface: surface);
    }

    private List<(int wall, float from, float to)> FreeSpans(float need, float maxTop = 0.01f, bool underWindows = false)
    {
        var spans = new List<(int wall, float from, float to)>();
        for (int w = 0; w < 4; w++)
        {
            // Entries block when taller than maxTop, or when they are windows. With underWindows,
            // only windows with a sill at exactly 0 still block, so low pieces can run beneath
            // raised windows.
            var used = wallUse.Where(u => u.wall == w && (u.top > maxTop || u.top <= 0 && (!underWindows || u.top >= 0))).OrderBy(u => u.a).ToList();
            float c = 0.05f;
            // Walks the blocked spans in order from a 5 cm inset, keeping each gap of at least
            // need. On a 4 m wall with the door span 1.2-2.8 and need 0.9, it yields 0.05-1.2 and
            // 2.8-3.95.
            foreach (var u in used) { if (u.a - c >= need) spans.Add((w, c, u.a)); c = Math.Max(c, u.b); }
            if (Len(w) - 0.05f - c >= need) spans.Add((w, c, Len(w) - 0.05f));
        }
        // Longest spans come first, so callers that take the first span, or Take(n), favour the
        // roomiest walls across all four sides.
        return spans.OrderByDescending(r => r.to - r.from).ToList();
    }

    private PropStat P(string role, Func<PropStat, bool> ok = null)
        => book.Pick(role, rng, lux, s => !Families.Contains(s.Family) && (ok == null || ok(s)));

    public void Bedroom()
    {
        // Back wall first, then the two side walls. The bed never goes on the door wall.
        var walls = new[] { Opposite(doorWall), (doorWall + 1) % 4, (doorWall + 3) % 4 };   // back first
        PropPlacement bedP = null; int bw = 0; float along = 0;
        PropStat bed = null;
        var tried = new HashSet<string>();
        for (int attempt = 0; attempt < 4 && bedP == null; attempt++)
        {
            // Each attempt wants a bed not tried yet, whose longest side is 0.8 m shorter than the
            // room's longer side and, from the second try on, 0.15 m shorter per attempt than the
            // shorter side plus 0.2. In a 4 × 3.2 room the limit is 3.2, then 3.25, 3.1 and 2.95.
            bed = P("bed", s => !tried.Contains(s.Name) &&
                   Math.Max(s.Size.X, s.Size.Y) < Math.Max(Len(0), Len(1)) - 0.8f &&
                   Math.Max(s.Size.X, s.Size.Y) < Math.Min(Len(0), Len(1)) + 0.2f - attempt * 0.15f);
            if (bed == null) break;
            tried.Add(bed.Name);
            foreach (int w in walls)
            {
                // Takes the longest free span on this wall. With none, FirstOrDefault yields a
                // zero-length span that fails the 1.2 m test.
                var span = FreeSpans(0.9f).Where(x => x.wall == w).FirstOrDefault();
                if (span.to - span.from < 1.2f) continue;     // needs ≥1.2m span
                along = (span.from + span.to) / 2;
                bedP = OnWall(bed, w, along, 0.03f, longAcross: true);
                if (bedP != null) { bw = w; break; }
            }
        }
        if (bedP != null)
        {
            // The footprint is rebuilt from the committed position, so everything below works from
            // the bed as actually placed, after OnWall clamped it along the wall.
            var f = Foot(bed, new Vector2(bedP.Position.X, bedP.Position.Y), bedP.Yaw);
            float half = bw % 2 == 0 ? (f.max.X - f.min.X) / 2 : (f.max.Y - f.min.Y) / 2;
            float depth = bw % 2 == 0 ? f.max.Y - f.min.Y : f.max.X - f.min.X;
            float alongBed = Along(bw, (f.min + f.max) / 2);
            var nt = P("nightstand");
            if (nt != null)
            {
                float rsz = Math.Max(nt.Size.X, nt.Size.Y) / 2;
                var lamp = P("tablelamp");
                foreach (int side in new[] { -1, 1 })
                {
                    // Nightstands go either side of the bed with 6 cm between. Both sides use the
                    // same nightstand and lamp picks, and a side that does not fit is skipped.
                    var tp = OnWall(nt, bw, alongBed + side * (half + rsz + 0.06f), 0.03f, surface: true, longAcross: false);
                    if (tp != null && lamp != null) OnSurface(lamp, nt, tp);
                }
            }
            // The rug is centred a quarter of the bed's depth into the room from the bed centre.
            // As a flat piece it only has to clear the leading Busy entries.
            var rug = P("rug"); if (rug != null) At(rug, (f.min + f.max) / 2 + Inward[bw] * depth * 0.25f, Inward[bw], flat: true);
            // Art centre sits at 1.55 m, or 0.45 m above the bed's height when that is higher.
            Picture(bw, alongBed, Math.Max(1.55f, bed.Size.Z + 0.45f));
            // The opposite wall first gets a TV stand with a TV. Only if no stand fits is a TV
            // hung there at 1.15 m.
            var tv = P("tv"); if (tv != null && !OnTvStand(Opposite(bw), alongBed)) OnWall(tv, Opposite(bw), alongBed, z: 1.15f, hung: true, longAcross: false); // centred on the bed
        }
        // Sealing here makes the bed's and nightstands' front clearances block the wardrobe and
        // dresser.
        SealClearances();
        foreach (var role in new[] { "wardrobe", "dresser" })
        {
            var cab = P(role);
            if (cab == null) continue;
            foreach (var span in FreeSpans(Math.Max(cab.Size.X, cab.Size.Y) + 0.1f))     // on the door wall, pushed to the span's far end
            {
                // On the door wall the cabinet's centre is set half its long side before the
                // span's far end, so it sits hard against that end. On other walls it is centred.
                float a = span.wall == doorWall ? span.to - Math.Max(cab.Size.X, cab.Size.Y) / 2 : (span.from + span.to) / 2;
                if (OnWall(cab, span.wall, a, 0.03f, surface: role == "dresser", longAcross: false) != null) break;
            }
        }
        // Only rooms over 15 m² get a desk.
        if (Area > 15) DeskCorner();
        Corners("plant", 1);
    }

    private float Area => (mx.X - mn.X) * (mx.Y - mn.Y);

    private bool OnTvStand(int w, float along)
    {
        // The stand and the TV are picked together. The method reports success once the stand is
        // placed, with or without a TV.
        var st = P("tvstand");
        var tv = P("tv");
        if (st == null) return false;
        var p = OnWall(st, w, along, 0.03f, longAcross: false);   // against the wall, not mid-room
        if (p == null) return false;
        // The TV is turned to face into the room from wall w.
        if (tv != null) OnSurface(tv, st, p, Inward[w]);
        return true;
    }

    /// <summary>Puts an item on top of a placed one. `facing` turns the item toward a direction;
    /// it defaults to the underlying placement's own yaw.</summary>
    private PropPlacement OnSurface(PropStat s, PropStat underStat, PropPlacement under, Vector2? facing = null)
    {
        if (s == null || under == null || underStat == null) return null;
        // The item is centred on the base's footprint. There is no fit or Busy check, and the item
        // stays out of Busy.
        var uf = Foot(underStat, new Vector2(under.Position.X, under.Position.Y), under.Yaw);
        var c = (uf.min + uf.max) / 2;
        float yaw = facing.HasValue ? YawFacing(s, facing.Value, false) : under.Yaw;
        var onFloor = Foot(s, Vector2.Zero, yaw);
        var p = c - (onFloor.min + onFloor.max) / 2;
        // Rests on the base's height measured from the floor, which matches a floor-standing base.
        // Passing true as the last argument marks the item hung, like other placements that do not
        // stand on the floor.
        var f = new PropPlacement(s.Name, new Vector3(p, Room.Plan.FloorZ - s.Min[2] + underStat.Size.Z), yaw, Room.Plan.Name, false, true);
        Placed.Add(f);
        Families.Add(s.Family);
        return f;
    }

    private void Picture(int w, float along, float centreZ)
    {
        var art = P("wallart"); if (art == null) return;
        // z is the bottom edge, so the art's centre lands at centreZ. Being hung, it is refused
        // only by taller wallUse entries or windows on the same span.
        OnWall(art, w, along, 0.01f, z: centreZ - art.Size.Z / 2, hung: true, longAcross: false);   // against the wall
    }

    private void DeskCorner()
    {
        var d = P("desk"); if (d == null) return;
        // Tries spans longest first, each with room for the desk's long side plus 0.2 m, and stops
        // after the first desk that fits.
        foreach (var span in FreeSpans(Math.Max(d.Size.X, d.Size.Y) + 0.2f))
        {
            float c = Math.Max(d.Size.X, d.Size.Y);
            // The desk sits at the start of the span, 5 cm in, rather than centred.
            var p = OnWall(d, span.wall, span.from + c / 2 + 0.05f, 0.03f, surface: true, longAcross: false);
            if (p != null)
            {
                var chair = P("ochair") ?? P("dchair");
                var f = Foot(d, new Vector2(p.Position.X, p.Position.Y), p.Yaw);
                var cc = (f.min + f.max) / 2;
                // The chair stands half the desk's short side plus 0.35 m out from the desk
                // centre, facing the desk.
                if (chair != null) At(chair, cc + Inward[span.wall] * (Math.Min(d.Size.X, d.Size.Y) / 2 + 0.35f), -Inward[span.wall]);
                var lamp = P("tablelamp");
                if (lamp != null) OnSurface(lamp, d, p);   // desk lamp on the desk
                return;
            }
        }
    }

    private void Corners(string role, int n)
    {
        // Sealing first means corner pieces must keep clear of every front clearance recorded so
        // far.
        SealClearances();
        // Each corner lists the two walls meeting there, as wall indices into Inward. For example,
        // mn touches walls 0 (min Y) and 3 (min X).
        var cs = new[] {
            (mn, 0, 3),
            (new Vector2(mx.X, mn.Y), 0, 1),
            (mx, 2, 1),
            (new Vector2(mn.X, mx.Y), 2, 3) };
        foreach (var (c, a, b) in cs.OrderBy(_ => rng.Next()))   // corners in random order
        {
            // n counts pieces still wanted and drops only on a successful placement, so a failed
            // corner does not use up the quota.
            if (n <= 0) break;
            var it = P(role);
            if (it == null) break;
            float half = Math.Max(it.Size.X, it.Size.Y) / 2 + 0.05f;   // snug: half the width out + 5cm
            // Sets the piece diagonally out from the corner by half its long side plus 5 cm on
            // each axis. A 0.5 m plant in the mn corner lands at mn + (0.3, 0.3).
            var p = c + (Inward[a] + Inward[b]) * half;
            if (At(it, p, Inward[a]) != null) n--;
        }
    }

    public void Lounge(Vector2 zMin, Vector2 zMax)
    {
        // the TV goes on the longest wall the zone touches (not the door wall); the sofa faces it
        int tvw = -1;
        float lenb = 0;
        for (int i = 0; i < 4; i++)
            if (i != doorWall)
            {
                // Length is measured along the zone's own edge. A zone side counts as touching a
                // wall when it lies within 1 cm of the room bound.
                float l = i % 2 == 0 ? zMax.X - zMin.X : zMax.Y - zMin.Y;
                bool onW = i switch { 0 => zMin.Y <= mn.Y + 0.01f, 1 => zMax.X >= mx.X - 0.01f,
                                      2 => zMax.Y >= mx.Y - 0.01f, _ => zMin.X <= mn.X + 0.01f };
                // For zone (0,0)-(4,3) in room (0,0)-(8,3) with the door on wall 0, wall 2 (length
                // 4) beats wall 3 (length 3), and wall 1 is not touched.
                if (onW && l > lenb) { lenb = l; tvw = i; }
            }
        if (tvw < 0) return;
        var cc = (zMin + zMax) / 2;
        float along = Along(tvw, cc);
        if (!OnTvStand(tvw, along))
        {
            var tv = P("tv");
            if (tv != null) OnWall(tv, tvw, along, z: 1.1f, hung: true, longAcross: false);
        }
        var sofa = P("sofa");
        if (sofa == null) return;
        // Depth of the zone perpendicular to the TV wall, so the sofa's distance from the TV is
        // judged within the zone.
        float roomLen = tvw % 2 == 0 ? zMax.Y - zMin.Y : zMax.X - zMin.X;
        // Points from the room toward the TV wall. The sofa, coffee table and rug all face along
        // it.
        var inward = -Inward[tvw];
        PropPlacement sofaP;
        if (roomLen < 5.2f)
            // a short room: the sofa goes against the opposite wall
            sofaP = OnWall(sofa, Opposite(tvw), along, 0.05f, longAcross: false);
        else
        {
            // In a deeper zone the sofa stands 3.2 m out from the TV wall, or 1.2 m short of the
            // zone's far side when that is nearer.
            var wp = WallPoint(tvw, along) + Inward[tvw] * Math.Min(3.2f, roomLen - 1.2f);
            sofaP = At(sofa, wp, inward, longAcross: false);
        }
        if (sofaP == null) return;
        var sf = Foot(sofa, new Vector2(sofaP.Position.X, sofaP.Position.Y), sofaP.Yaw);
        var sc = (sf.min + sf.max) / 2;
        float ss = Math.Min(sofa.Size.X, sofa.Size.Y), sl = Math.Max(sofa.Size.X, sofa.Size.Y);
        var coffee = P("coffee");
        // The coffee table sits toward the TV, 0.62 m beyond the sofa's half depth plus the
        // table's half depth. Without a coffee pick, 0.3 m stands in for the table half depth.
        var ta = sc + inward * (ss / 2 + 0.62f + (coffee != null ? Math.Min(coffee.Size.X, coffee.Size.Y) / 2 : 0.3f));
        var ct = coffee != null ? At(coffee, ta, inward, surface: true, longAcross: false) : null;
        var rug = P("rug"); if (rug != null) At(rug, (sc + ta) / 2 + inward * 0.2f, inward, flat: true);
        var perp = new Vector2(-inward.Y, inward.X);
        var ar = P("armchair");
        // The armchair stands to one side of the table, just past the sofa's end, pulled 0.1 m
        // back toward the sofa and facing across the table.
        if (ar != null) At(ar, ta + perp * (sl / 2 + 0.25f) - inward * 0.1f, -perp);
        var fl = P("floorlamp"); if (fl != null) At(fl, sc - perp * (sl / 2 + 0.3f), inward);
        // Decor takes the oldest recorded surface first, which need not be this coffee table.
        if (ct != null) Decor(1);
    }

    public void Dining(Vector2 zMin, Vector2 zMax)
    {
        // the roomiest table that leaves a walkway, then progressively tighter fits
        var centre = (zMin + zMax) / 2;
        float zw = zMax.X - zMin.X, zd = zMax.Y - zMin.Y;
        // Three tiers from roomy to tight. In a 4 × 3 zone they allow tables up to 2.4 × 1.1, then
        // 2.4 × 1.6, then 2.8 × 1.8.
        var table = P("dtable", s => Math.Max(s.Size.X, s.Size.Y) < Math.Max(zw, zd) - 1.6f &&
                                     Math.Min(s.Size.X, s.Size.Y) < Math.Min(zw, zd) + 0.4f - 2 * 1.15f)
                 ?? P("dtable", s => Math.Max(s.Size.X, s.Size.Y) < Math.Max(zw, zd) - 1.6f &&
                                     Math.Min(s.Size.X, s.Size.Y) < Math.Min(zw, zd) - 2 * 0.7f)
                 ?? P("dtable", s => Math.Max(s.Size.X, s.Size.Y) < Math.Max(zw, zd) - 1.2f &&
                                     Math.Min(s.Size.X, s.Size.Y) < Math.Min(zw, zd) - 2 * 0.6f);
        if (table == null) return;
        // long along the room; a door near the middle shifts the whole table clear along that axis
        var ax = zw >= zd ? Vector2.UnitX : Vector2.UnitY;
        float tlenEarly = Math.Max(table.Size.X, table.Size.Y);
        float runEarly = ax == Vector2.UnitX ? zw : zd;
        // Half the spare length left along the table axis after keeping 0.65 m at each end. This
        // caps how far a door can push the table.
        float slackEarly = Math.Max(0, (runEarly - tlenEarly - 2 * 0.65f) / 2);
        foreach (var d in Room.Doors)
        {
            float beyond = Vector2.Dot(d.pos - centre, ax);
            float reach = tlenEarly / 2 + 0.3f + d.width / 2;
            // Only doors whose direction is not along the table axis, and which lie within half
            // the table plus 0.3 m plus half the door width of the centre, push the table.
            if (Math.Abs(Vector2.Dot(d.dir, ax)) > 0.5f || Math.Abs(beyond) >= reach) continue;
            float push = Math.Min(slackEarly, reach - Math.Abs(beyond));
            // The table moves away from the door. With a 5 m run and a 2 m table, the slack is
            // 0.85. A 0.9 m door 0.5 m past centre has reach 1.75, so the table shifts 0.85 the
            // other way. A door exactly at centre pushes toward the negative end.
            centre -= ax * MathF.Sign(beyond == 0 ? 1 : beyond) * push;
        }
        // Facing perpendicular to the axis with the long side along the facing wall lays the
        // table's length along ax.
        var dtP = At(table, centre, new Vector2(-ax.Y, ax.X), surface: true, longAcross: false);
        if (dtP == null) return;
        var tf = Foot(table, new Vector2(dtP.Position.X, dtP.Position.Y), dtP.Yaw);
        float tlen = ax == Vector2.UnitX ? tf.max.X - tf.min.X : tf.max.Y - tf.min.Y, tw = ax == Vector2.UnitX ? tf.max.Y - tf.min.Y : tf.max.X - tf.min.X;
        var dch = P("dchair");
        if (dch != null)
        {
            float pitch = Math.Max(0.6f, Math.Max(dch.Size.X, dch.Size.Y) + 0.1f);
            // Chairs per side. A 2.0 m table with a 0.6 m pitch gives 3, at offsets -0.6, 0 and
            // +0.6 from the centre.
            int n = Math.Max(1, (int)((tlen - 0.2f) / pitch));
            var perp = new Vector2(-ax.Y, ax.X);
            foreach (int side in new[] { -1, 1 })
            {
                for (int i = 0; i < n; i++)
                {
                    float off = (i - (n - 1) / 2.0f) * pitch;
                    float ins = Math.Min(dch.Size.X, dch.Size.Y);
                    // The requested centre is used because At centres the table's footprint on it.
                    // Chairs sit at least 0.28 m beyond the long edge.
                    var cp = centre + ax * off + perp * side * (tw / 2 + Math.Max(0.28f, ins / 2 + 0.05f));
                    // Chairs that do not fit are skipped without affecting the rest of the row.
                    At(dch, cp, -perp * side);         // chairs face the table
                }
            }
            if (tlen > 1.6f)                          // ends, on longer tables
                foreach (int side in new[] { -1, 1 })
                {
                    float ins = Math.Min(dch.Size.X, dch.Size.Y);
                    var cp = centre + ax * side * (tlen / 2 + Math.Max(0.28f, ins / 2 + 0.05f));
                    At(dch, cp, -ax * side);
                }
        }
        // Only pendants or chandeliers hang over the table, by name.
        var light = P("ceiling", s => s.Name.Contains("pendant") || s.Name.Contains("chandelier"));
        if (light != null) Ceiling(light, centre);
        Decor(1);
    }

    public void Kitchen()
    {
        var fridge = P("fridge");
        if (fridge != null)
        {
            float fs = Math.Max(fridge.Size.X, fridge.Size.Y);
            foreach (var span in FreeSpans(fs + 0.05f))
                if (OnWall(fridge, span.wall, span.from + fs / 2, 0.02f, longAcross: null) != null) { Families.Remove(fridge.Family); break; }
        }
        // Order of the run of units along the walls. A role that cannot be picked is dropped; a
        // role that does not fit waits for the next span.
        var line = new Queue<string>(["counter", "ksink", "counter", "oven", "counter", "counter"]);
        // Units may run under raised windows. OnWall still refuses any unit taller than a sill it
        // overlaps.
        foreach (var span in FreeSpans(0.6f, underWindows: true).Take(3))
        {
            float a = span.from;
            while (line.Count > 0)
            {
                string role = line.Peek();
                // A counter with no pick left after the family filter falls back to an unfiltered
                // pick, so the run can repeat one counter model.
                var it = P(role) ?? (role == "counter" ? book.Pick("counter", rng, lux) : null);
                if (it == null) { line.Dequeue(); continue; }
                float d = Math.Max(it.Size.X, it.Size.Y);
                // Stops this span but keeps the role queued for the next one.
                if (a + d > span.to) break;
                line.Dequeue();
                // The role is dequeued before placing, so a unit refused by OnWall is given up and
                // its length is not consumed.
                if (OnWall(it, span.wall, a + d / 2, 0.02f, surface: role == "counter",
                           longAcross: role == "counter" || role == "ksink" ? (bool?)false : null) != null)
                {
                    a += d + 0.01f;
                    if (role == "oven")                                    // hood over the oven
                    {
                        var hood = P("hood");
                        // a has already moved past the oven plus 1 cm, so a - d/2 puts the hood 1
                        // cm off the oven's centre.
                        if (hood != null) OnWall(hood, span.wall, a - d / 2, z: 1.55f, hung: true, longAcross: false);
                    }
                    Families.Remove(it.Family);
                }
            }
            if (line.Count == 0) break;
        }

        // Larger kitchens also get a dining set, kept 0.9 m inside the walls.
        if (Area > 14) Dining(mn + new Vector2(0.9f), mx - new Vector2(0.9f));
    }

    public void Bathroom(bool full)
    {
        var far = Opposite(doorWall);
        if (full)
        {
            var bath = P("bath") ?? P("shower");
            if (bath != null)
            {
                // The longest free span on the far wall. A default zero span fails the next test.
                var span = FreeSpans(Math.Max(bath.Size.X, bath.Size.Y)).Where(x => x.wall == far).FirstOrDefault();
                if (span.to > span.from)
                    OnWall(bath, far, span.from + Math.Max(bath.Size.X, bath.Size.Y) / 2, 0.02f, longAcross: false);
            }
        }
        var toilet = P("toilet");
        if (toilet != null)
            foreach (var span in FreeSpans(0.9f))
                if (OnWall(toilet, span.wall, span.to - 0.45f, 0.03f, longAcross: null) != null) break;
        var basin = P("basin");
        if (basin != null)
            foreach (var span in FreeSpans(Math.Max(basin.Size.X, basin.Size.Y) + 0.1f))
            {
                float a = (span.from + span.to) / 2;
                if (OnWall(basin, span.wall, a, 0.02f, longAcross: false) == null) continue;
                var mir = P("mirror");
                if (mir == null) break;
                // The mirror is hung at 1.25 m on the same span as the placed basin.
                OnWall(mir, span.wall, a, 0.01f, z: 1.25f, hung: true, longAcross: false);      // mirror above the basin
                break;
            }
    }

    public void Office()
    {
        DeskCorner();
        // Filing cabinets are preferred to bookshelves. The storage piece goes centred on the
        // first span of at least 1 m that takes it.
        var storage = P("filing") ?? P("bookshelf");
        if (storage != null)
            foreach (var span in FreeSpans(1.0f))
                if (OnWall(storage, span.wall, (span.from + span.to) / 2, 0.02f, longAcross: false) != null) break;
        Corners("plant", 1);
    }

    public void Shop()
    {
        var door = Room.Doors.Count > 0 ? Room.Doors[0] : default;
        // Counter candidates in order of preference. The reception desk must be under 3.6 m, and
        // the sideboard must stand between 0.75 and 1.1 m tall.
        var counter = P("shopcounter") ?? P("barcounter") ?? P("counter") ??
                      P("recdesk", s => Math.Max(s.Size.X, s.Size.Y) < 3.6f) ?? P("desk")
            ?? P("sideboard", s => s.Size.Z > 0.75f && s.Size.Z < 1.1f);
        if (CounterFacingDoor(counter, "till") == null && counter != null)
        {
            Families.Remove(counter.Family);
            // Widest free span less 0.4 m. With no spans this is -0.4, so no fallback piece
            // qualifies.
            float fit = FreeSpans(1, underWindows: true).Select(sp => sp.to - sp.from).DefaultIfEmpty(0).Max() - 0.4f;
            var fb = P("desk", s => Math.Max(s.Size.X, s.Size.Y) < fit)
                     ?? P("sideboard", s => s.Size.Z > 0.75f && s.Size.Z < 1.1f && s.Name != counter.Name && Math.Max(s.Size.X, s.Size.Y) < fit);
            if (fb != null) CounterFacingDoor(fb, "till");          // a smaller piece sized to the widest free span
        }
        var shelf = P("shopshelf") ?? P("bookshelf");
        if (shelf != null)                                     // shelving along the free walls
            foreach (var span in FreeSpans(Math.Max(shelf.Size.X, shelf.Size.Y) + 0.1f).Take(3))
            {
                float d = Math.Max(shelf.Size.X, shelf.Size.Y);
                // Shelves repeat along each of the three longest spans, 5 cm apart, while a whole
                // shelf still fits before the span's end.
                for (float a = span.from + d / 2 + 0.05f; a + d / 2 < span.to; a += d + 0.05f)
                    OnWall(shelf, span.wall, a, 0.02f, longAcross: false);
            }
        bool conv = Look == "convenience store", jew = Look == "jewelry store";
        // A convenience store prefers gondolas, then shop shelves, and a jewelry store prefers
        // showcases. Every look falls back to a rail.
        var row = (conv ? P("gondola") ?? P("shopshelf") : null)
                  ?? (jew ? P("showcase") : null) ?? (conv || jew ? null : P("rail")) ?? P("rail");
        // Convenience rows get wider 1.2 m aisles. Jewelry stores stop at 6 pieces, others at 10.
        if (row != null) MiddleRows(row, door, conv ? 1.2f : 1.1f, jew ? 6 : 10);
        if (jew)                                               // showcase strip on a free wall
        {
            var wc = P("showcase");
            if (wc != null)
                foreach (var span in FreeSpans(Math.Max(wc.Size.X, wc.Size.Y) + 0.2f).Take(2))
                {
                    float d = Math.Max(wc.Size.X, wc.Size.Y);
                    // Wall showcases are spaced 0.3 m apart and stand 5 cm off the wall, over at
                    // most two spans.
                    for (float a = span.from + d / 2 + 0.1f; a + d / 2 < span.to; a += d + 0.3f)
                        OnWall(wc, span.wall, a, 0.05f, longAcross: false);
                }
        }
    }

    public void OpenSpace()
    {
        var desk = P("desk");
        // Without any desk the room is furnished as a small office instead.
        if (desk == null) { Office(); return; }
        var door = Room.Doors.Count > 0 ? Room.Doors[0] : default;
        var chair = P("ochair") ?? P("dchair");                // workstation rows, chairs pulled in
        float dt = Math.Min(desk.Size.X, desk.Size.Y);
        foreach (var (p, dir) in MiddleRows(desk, door, 1.5f, 12))
        {
            // Each desk faces dir, so its chair goes behind it on the -dir side, 0.4 m beyond half
            // the desk's depth, facing the same way.
            if (chair != null) At(chair, p - dir * (dt / 2 + 0.4f), dir);
        }
        var storage = P("filing") ?? P("bookshelf");
        if (storage != null)
            foreach (var span in FreeSpans(1.0f).Take(2))
                OnWall(storage, span.wall, (span.from + span.to) / 2, 0.02f, longAcross: false);
    }

    /// <summary>Parallel rows across the middle with aisles between, centre slots first; slots near
    /// the door are skipped and each slot may shift along its row to fit. Returns the placed slots.</summary>
    private List<(Vector2 pos, Vector2 dir)> MiddleRows(PropStat item, (Vector2 pos, Vector2 dir, float width) door, float aisle, int max)
    {
        var slots = new List<(Vector2, Vector2)>();
        // il is the item's long side and it is its short side. Rows run along the room's long axis
        // and the items face across it.
        float il = Math.Max(item.Size.X, item.Size.Y), it = Math.Min(item.Size.X, item.Size.Y);
        var sz = mx - mn;
        bool alongX = sz.X >= sz.Y;                            // rows run along the long axis
        float run = alongX ? mn.Y : mn.X, across = alongX ? sz.Y : sz.X;          // room depth for the rows
        float end = alongX ? mn.X : mn.Y, span = alongX ? sz.X : sz.Y;          // room length for ends
        float inset = 0.75f;                       // walkway kept along the walls
        // Rows that fit across after a 0.75 m walkway at each wall. In an 8 × 6 room with a 1.2 ×
        // 0.6 item and 1.1 m aisles, (6 - 1.5 + 1.1) / 1.7 gives 3 rows.
        int rowsN = Math.Max(1, (int)((across - 2 * inset + aisle) / (it + aisle)));
        float span2 = rowsN * it + (rowsN - 1) * aisle;
        // Centres the block of rows across the room. In that example the rows total 4.0 m, so the
        // first row's centre is 1.3 m from mn.Y.
        float r0 = run + (across - span2) / 2 + it / 2;

        var dir = alongX ? Vector2.UnitY : Vector2.UnitX;
        var cands = new List<Vector2>();
        for (int row = 0; row < rowsN; row++)
        {
            float o = r0 + row * (it + aisle);
            // Items per row, 0.6 m apart. Along 8 m this gives 3, centred at 2.2, 4.0 and 5.8 from
            // the room's end.
            int per = Math.Max(1, (int)((span - 2 * inset + 0.6f) / (il + 0.6f)));
            float r1 = end + (span - (per * il + (per - 1) * 0.6f)) / 2 + il / 2;
            for (int i = 0; i < per; i++)
            {
                float c = r1 + i * (il + 0.6f);
                cands.Add(alongX ? new Vector2(c, o) : new Vector2(o, c));
            }
        }

        var mid2 = (mn + mx) / 2;
        // Candidates nearest the room centre are filled first, so a capped max leaves the outer
        // slots empty.
        foreach (var p in cands.OrderBy(p => Vector2.Distance(p, mid2)))
        {
            var off = p;                                       // shift along its own row to fit
            var alongV = alongX ? Vector2.UnitX : Vector2.UnitY;
            Vector2? chosen = null;
            foreach (var s in new[] { 0f, 0.4f, -0.4f, 0.8f, -0.8f, 1.2f, -1.2f })
            {
                var cc = off + alongV * s;
                // A shifted position is refused when it comes within the item length plus 0.5 m
                // along the row, and the item depth plus 0.1 m across, of a slot already taken.
                if (slots.Any(r => { float d = Vector2.Dot(r.Item1 - cc, alongV);
                    return Math.Abs(d) < il + 0.5f && Math.Abs(Vector2.Dot(r.Item1 - cc, dir)) < it + 0.1f; })) continue;
                // A default door has zero width, so without a door this distance test is skipped.
                if (door.width > 0 && Vector2.Distance(cc, door.pos) < 1.8f) continue;
                if (At(item, cc, dir) != null) { chosen = cc; break; }
            }
            if (chosen is Vector2 oc) { off = oc; } else continue;
            slots.Add((off, dir));
            if (slots.Count >= max) break;
        }
        return slots;
    }

    /// <summary>Places a counter on a free wall, preferring the wall that faces the door, with an
    /// optional item on top.</summary>
    private PropPlacement CounterFacingDoor(PropStat counter, string onTop)
    {
        if (counter == null) return null;
        var door = Room.Doors.Count > 0 ? Room.Doors[0] : default;
        float cw = Math.Max(counter.Size.X, counter.Size.Y);
        // Index of the wall whose inward direction is opposite door.dir, or -1 when the room has
        // no door.
        int facing = door.width > 0 ? Array.FindIndex(Inward, v => Vector2.Dot(v, door.dir) < -0.9f) : -1;
        // OrderBy is stable, so that wall's spans come first while each group keeps FreeSpans'
        // longest-first order.
        foreach (var span in FreeSpans(cw + 0.4f, underWindows: true).OrderBy(sp => sp.wall == facing ? 0 : 1))
        {
            // Standing 0.9 m off the wall leaves room behind the counter, and puts the counter
            // outside OnWall's window-sill test.
            var p = OnWall(counter, span.wall, (span.from + span.to) / 2, 0.9f, longAcross: false, surface: true);   // room left behind the counter
            if (p != null)
            {
                Families.Remove(counter.Family);
                // The item on top is centred on the counter with the counter's yaw.
                var till = onTop != null ? P(onTop) : null; if (till != null) OnSurface(till, counter, p);
                return p;
            }
        }
        return null;
    }

    public void Lobby()
    {
        // on a wide entrance wall the reception desk is set to one side of the door; benches fill the walls
        float lenAcross = Room.Doors.Count > 0 ? Math.Abs(Vector2.Dot(mx - mn, new Vector2(-Room.Doors[0].dir.Y, Room.Doors[0].dir.X))) : 0;
        // The desk must leave 1.2 m at each end across the room. The last fallback, a plain desk,
        // has no size limit.
        var rec = P("recdesk", s => Math.Max(s.Size.X, s.Size.Y) < lenAcross - 2.4f) ?? P("shopcounter", s => Math.Max(s.Size.X, s.Size.Y) < lenAcross - 2.4f) ?? P("barcounter", s => Math.Max(s.Size.X, s.Size.Y) < lenAcross - 2.4f) ?? P("desk");
        PropPlacement recP = null;
        if (rec != null && Room.Doors.Count > 0)
        {
            var door = Room.Doors[0];
            float wlen = Math.Abs(Vector2.Dot(mx - mn, door.dir)), rl = Math.Min(rec.Size.X, rec.Size.Y);
            // Only deep lobbies (over 5.5 m along the door direction) set the desk out into the
            // room. It is tried at 62%, 55% and 70% of that depth from the door, facing back
            // toward it.
            if (wlen > 5.5f)
                foreach (float f in new[] { 0.62f, 0.55f, 0.7f })
                {
                    var c = door.pos + door.dir * (wlen * f);
                    recP = At(rec, c, -door.dir, surface: true, longAcross: false);
                    if (recP == null) continue;
                    // chair behind the desk
                    Families.Remove(rec.Family);
                    var chair = P("ochair") ?? P("dchair"); if (chair == null) break;
                    // The chair stands behind the desk, on the side away from the door, facing the
                    // door.
                    At(chair, c + door.dir * (rl / 2 + 0.45f), -door.dir);
                    break;
                }
        }
        // With no door, a shallow lobby, or no spot that fits, a counter is placed on a free wall
        // instead. A null desk leaves this as a no-op.
        if (recP == null) CounterFacingDoor(rec, null);
        // waiting benches/sofas along the walls
        var bench = P("bench") ?? P("sofa");
        if (bench != null)
        {
            float bl = Math.Max(bench.Size.X, bench.Size.Y); int wn = 0;
            foreach (var span in FreeSpans(bl + 0.6f).Take(3))
                for (float a = span.from + bl / 2 + 0.3f; a + bl / 2 < span.to - 0.3f && wn < 6; a += bl + 0.6f)
                    if (OnWall(bench, span.wall, a, 0.05f, longAcross: false) != null) wn++;
        }
        Corners("plant", 4);
        Walls(3);
    }

    public void Bar(bool club)
    {
        var counter = P("barcounter") ?? P("counter");            // long counter along one wall
        // The longest free span. With none, the default zero span fails the length test.
        var span = FreeSpans(2.5f).FirstOrDefault();
        if (counter != null && span.to - span.from > 2.5f)
        {
            float cl = Math.Max(counter.Size.X, counter.Size.Y);
            float a = span.from + 0.4f;
            // Up to three counters are laid end to end from 0.4 m into the span, 0.6 m off the
            // wall, while each still leaves 0.3 m at the end.
            for (int i = 0; a + cl < span.to - 0.3f && i < 3; i++)
            {
                if (OnWall(counter, span.wall, a + cl / 2, 0.6f, surface: true, longAcross: false) == null) break; // gap from the back wall
                // Removing the family lets the same counter be accepted again by any later pick in
                // the routine.
                Families.Remove(counter.Family);
                a += cl;
            }
            var stool = P("stool");                            // stools along the front
            if (stool != null)
                for (float x = span.from + 0.7f; x < a - 0.3f; x += 0.65f)
                    At(stool, WallPoint(span.wall, x) + Inward[span.wall] * (0.6f + Math.Min(counter.Size.X, counter.Size.Y) + 0.35f), -Inward[span.wall]);
        }
        foreach (var span2 in FreeSpans(2.0f).Take(club ? 3 : 2))
        {
            // A booth is picked for each span. Because the family is removed after each placement,
            // the same booth can recur.
            var booth = P("booth") ?? P("sofa");
            if (booth == null) break;
            var bp = OnWall(booth, span2.wall, (span2.from + span2.to) / 2, 0.05f, longAcross: false);
            if (bp != null)
            {
                Families.Remove(booth.Family);
                // a table in front of the booth
                var table = P("coffee");
                var bf = Foot(booth, new Vector2(bp.Position.X, bp.Position.Y), bp.Yaw); var bc = (bf.min + bf.max) / 2;
                // The table stands in front of the booth, 0.5 m beyond the booth's half depth,
                // facing into the room.
                if (table != null) { At(table, bc + Inward[span2.wall] * (Math.Min(booth.Size.X, booth.Size.Y) / 2 + 0.5f), Inward[span2.wall]); Families.Remove(table.Family); }
            }
        }
        if (club) Corners("speaker", 2);
        Corners("plant", 1);
    }

    public void Decor(int max)
    {
        // Works on a copy because the list is cleared afterwards. max counts surfaces, and the
        // oldest surfaces are decorated first.
        foreach (var s in surfaces.ToList())
        {
            if (max-- <= 0) break;
            // Decor is picked without the family filter. When no decor is found, the method
            // returns before clearing, so the surfaces stay for a later call.
            var it = book.Pick("decor", rng, lux); if (it == null) return;
            var fp = Foot(it, Vector2.Zero, s.yaw);
            var loc = s.pos - (fp.min + fp.max) / 2 +
                      new Vector2(((float)rng.NextDouble() - 0.5f) * s.span.X * 0.4f, ((float)rng.NextDouble() - 0.5f) * s.span.Y * 0.4f);
            // Decor is placed without any fit check and is not added to Busy or Families.
            Placed.Add(new PropPlacement(it.Name, new Vector3(loc, Room.Plan.FloorZ - it.Min[2] + s.top), s.yaw, Room.Plan.Name, false, true));
        }
        surfaces.Clear();
    }

    public void Walls(int pictures)
    {
        SealClearances();
        // Sideboard or bookshelf with even odds, falling back to a sideboard.
        var s = P(rng.Next(2) == 0 ? "sideboard" : "bookshelf") ?? P("sideboard");
        if (s != null)
        {
            var wall = FreeSpans(Math.Max(s.Size.X, s.Size.Y) + 0.4f).FirstOrDefault();
            if (wall.to > wall.from && OnWall(s, wall.wall, (wall.from + wall.to) / 2, 0.02f, surface: s.Size.Z < 1.2f, longAcross: false) != null && s.Size.Z < 1.2f)
                Decor(2);                        // tall storage is not a surface — it stays bare
        }
        // With maxTop 1.15, furniture up to 1.15 m tall leaves the wall free for pictures centred
        // at 1.55 m. OnWall's hung check still refuses a piece that rises above a picture's bottom
        // edge.
        foreach (var span in FreeSpans(1.2f, 1.15f).Take(pictures))
            Picture(span.wall, (span.from + span.to) / 2, 1.55f);
    }

    public PropPlacement Ceiling(PropStat s, Vector2 at)
    {
        float z = Room.Plan.Height - s.Size.Z - 0.01f;                  // just under the ceiling
        var f = Foot(s, Vector2.Zero, 0);
        var p = at - (f.min + f.max) / 2;
        // Ceiling pieces use yaw 0, are marked hung, and are not checked against Busy.
        var pl = new PropPlacement(s.Name, new Vector3(p, Room.Plan.FloorZ - s.Min[2] + z), 0, Room.Plan.Name, false, true);
        Placed.Add(pl); return pl;
    }

    /// <summary>Evenly spaced ceiling lights, skipping spots near a hung pendant.</summary>
    public void CeilingGrid(float step)
    {
        var it = book.Pick("ceiling", rng, lux, s => !s.Name.Contains("pendant") && !s.Name.Contains("chandelier"))   // flush lights preferred
              ?? book.Pick("ceiling", rng, lux);
        if (it == null) return;
        var span = mx - mn;
        // Cells per axis, at least one. A 7 m side with step 2.5 rounds to 3 lights, at 1.17, 3.5
        // and 5.83 m.
        int nx = Math.Max(1, (int)MathF.Round(span.X / step)), ny = Math.Max(1, (int)MathF.Round(span.Y / step));
        for (int i = 0; i < nx; i++)
            for (int j = 0; j < ny; j++)
            {
                var at = mn + new Vector2(span.X * (i + 0.5f) / nx, span.Y * (j + 0.5f) / ny);
                // Cells within 1.2 m of a placed hung piece whose archetype name contains
                // "pendant" are skipped.
                if (Placed.Any(p => p.Hung && p.Archetype.Contains("pendant") && Vector2.Distance(new Vector2(p.Position.X, p.Position.Y), at) < 1.2f)) continue;
                Ceiling(it, at);
            }
    }

    /// <summary>A reading corner: armchairs in the corner farthest from the door, a small table
    /// and a floor lamp beside them.</summary>
    public void ReadingCorner()
    {
        var chair = P("armchair"); if (chair == null) return;
        foreach (var (c, a, b) in new[] { (mn, 0, 3), (new Vector2(mx.X, mn.Y), 0, 1), (mx, 2, 1), (new Vector2(mn.X, mx.Y), 2, 3) }
            .OrderByDescending(c => Room.Doors.Count == 0 ? 0 : Vector2.Distance(c.Item1, Room.Doors[0].Item1)))  // corner away from the door
        {
            // 0.75m off each wall
            var p = c + (Inward[a] + Inward[b]) * 0.75f;
            var side = P("sidetable") ?? P("coffee", s => Math.Max(s.Size.X, s.Size.Y) < 0.8f);
            // The first chair stands 0.85 m out from the corner point p, away from wall b, and
            // faces back toward p. The second does the same off wall a, so the pair faces the
            // table at p.
            var head = p + Inward[b] * 0.85f - Inward[a] * 0.05f;
            if (At(chair, head, -Inward[b]) == null) continue;
            Families.Remove(chair.Family);
            At(chair, p + Inward[a] * 0.85f, -Inward[a]);
            if (side != null) At(side, p, Inward[a], surface: true);
            // The lamp goes 0.3 m out from each wall, right in the corner behind the table.
            var lamp = P("floorlamp"); if (lamp != null) At(lamp, c + (Inward[a] + Inward[b]) * 0.3f, Inward[a] + Inward[b]);
            Decor(1);
            break;
        }
    }

    /// <summary>Curtain pairs beside tall windows, 5cm proud of the wall. Both panels must land,
    /// else none.</summary>
    public void Curtains()
    {
        var placed = new List<Vector2>();
        foreach (var win in Room.Windows)
        {
            // Windows with a sill above 1.15 m, or shorter than 0.7 m, are skipped.
            if (win.sill > 1.15f || win.top - win.sill < 0.7f) continue;   // a high sill or short window gets no drapery
            float winH = win.top - win.sill;
            float top = win.top + 0.12f; if (top > Room.Plan.Height - 0.03f) top = Room.Plan.Height - 0.03f;
            // The panel must run at least 0.1 m past the window's height and fit under the rail
            // height, which is 0.12 m above the window top but at most 0.03 m below the ceiling.
            var cur = book.Pick("curtain", rng, lux, s => s.Size.Z >= winH + 0.1f && s.Size.Z <= top - 0.01f);
            if (cur == null) continue;
            int w = WallOf(win.pos); float along = Along(w, win.pos);
            float panelW = Math.Max(cur.Size.X, cur.Size.Y);
            if (Len(w) < panelW * 2 + 0.1f) continue;
            float yaw = YawFacing(cur, Inward[w], false);
            var fp0 = Foot(cur, Vector2.Zero, yaw);
            float depth = w % 2 == 0 ? fp0.max.Y - fp0.min.Y : fp0.max.X - fp0.min.X;
            var pair = new List<PropPlacement>();
            foreach (int side in new[] { -1, 1 })
            {
                // Each panel's centre sits half the window plus 0.3 of a panel width out from the
                // window's centre, clamped so the whole panel stays on the wall.
                float a = Math.Clamp(along + side * (win.width / 2 + panelW * 0.3f), panelW / 2, Len(w) - panelW / 2);
                var at = WallPoint(w, a) + Inward[w] * (0.05f + depth / 2);
                // A panel within 0.8 of a panel width of one already placed, from any window, is
                // skipped. This keeps neighbouring windows from stacking panels.
                if (placed.Any(b => Vector2.Distance(b, at) < panelW * 0.8f)) continue;
                var fp = (fp0.min + fp0.max) / 2; var p = at - fp;
                var c0 = p + fp0.min;
                var c1 = p + fp0.max;
                // The same 2 cm overlap test as FreeRect, but without the room-bounds test.
                if (Busy.Any(z => c0.X < z.Item2.X - 0.02f && c1.X > z.Item1.X + 0.02f && c0.Y < z.Item2.Y - 0.02f && c1.Y > z.Item1.Y + 0.02f)) continue;
                placed.Add(at);
                // The top of the catalogue box is set at the rail height, so panels hang down from
                // it.
                pair.Add(new PropPlacement(cur.Name, new Vector3(p, Room.Plan.FloorZ + top - cur.Max[2]), yaw, Room.Plan.Name, false, true));
            }
            if (pair.Count == 2) Placed.AddRange(pair);
            else for (int k = 0; k < pair.Count; k++) placed.RemoveAt(placed.Count - 1);
        }
    }

    /// <summary>Places a requested piece near the zone's centre, else at a random free spot.</summary>
    private void Wanted(PropStat w, Vector2 zMin, Vector2 zMax)
    {
        var c = (zMin + zMax) / 2;
        // Ten tries around the zone centre, facing Y then X, at the centre and 0.4 m off it in
        // four directions.
        foreach (var dir in new[] { Vector2.UnitY, Vector2.UnitX })
            foreach (var t in new[] { Vector2.Zero, new Vector2(0.4f, 0), new Vector2(-0.4f, 0), new Vector2(0, 0.4f), new Vector2(0, -0.4f) })
                if (At(w, c + t, dir) != null) return;
        for (int i = 0; i < 30; i++)                                      // then any free spot
        {
            // Then up to thirty random points in the whole room, not just the zone, alternating
            // the facing.
            var p = new Vector2(mn.X + (float)rng.NextDouble() * (mx.X - mn.X),
                                mn.Y + (float)rng.NextDouble() * (mx.Y - mn.Y));
            if (At(w, p, i % 2 == 0 ? Vector2.UnitY : Vector2.UnitX) != null) return;
        }
    }

    /// <summary>Furnishes the room by its type; false for an unknown type.</summary>
    public bool Compose(IList<PropStat> wantedHere)
    {
        string type = Room.Type;
        switch (type)
        {
            case "bedroom": Bedroom(); Walls(1); Curtains(); break;
            case "living" or "lounge" or "room":
                {
                    var ls = mx - mn;
                    bool along = ls.X >= ls.Y;
                    float len = along ? ls.X : ls.Y, dep = along ? ls.Y : ls.X;
                    // A room is split when it is over 6.5 m long and more than 1.45 times as long
                    // as it is deep. A 9 × 5 room splits at 4.5 m along X.
                    if (len > dep * 1.45f && len > 6.5f)
                    {
                        // a long room is split in two halves: the lounge in the door's half, the other
                        // half gets the requested pieces or a dining set
                        var c1 = along ? new Vector2(mn.X + len / 2, mx.Y) : new Vector2(mx.X, mn.Y + len / 2);
                        var c2 = along ? new Vector2(mn.X + len / 2, mn.Y) : new Vector2(mn.X, mn.Y + len / 2);
                        var d0 = Room.Doors.Count > 0 ? Room.Doors[0].pos : mn;
                        // The lounge takes the half holding the first door. With no doors, mn is
                        // used and the low half wins.
                        bool aDoor1 = along ? d0.X < mn.X + len / 2 : d0.Y < mn.Y + len / 2;
                        var eP1 = aDoor1 ? (mn, c1) : (c2, mx);
                        var eP2 = aDoor1 ? (c2, mx) : (mn, c1);
                        Lounge(eP1.Item1, eP1.Item2);
                        if (wantedHere.Count > 0)
                        {
                            // Each requested piece is placed at or near the other half's centre,
                            // or else at a random free spot.
                            foreach (var w in wantedHere) Wanted(w, eP2.Item1, eP2.Item2);
                        }
                        else Dining(eP2.Item1 + new Vector2(0.4f), eP2.Item2 - new Vector2(0.4f));
                    }
                    else
                    {
                        // In an unsplit room the requested pieces go first, so the lounge arranges
                        // around them.
                        foreach (var w in wantedHere) Wanted(w, mn, mx);
                        Lounge(mn, mx);
                    }
                    ReadingCorner(); Walls(3); Corners("plant", 2); Curtains(); break;
                }
            case "dining": Dining(mn + new Vector2(0.4f), mx - new Vector2(0.4f)); Walls(2); Corners("plant", 1); Curtains(); break;
            case "kitchen": Kitchen(); break;
            case "bathroom": Bathroom(true); break;
            case "toilet": Bathroom(false); break;
            // The size-guarded cases come before the plain reception/office case, so only small
            // rooms reach Office.
            case "reception" when (mx - mn).X * (mx - mn).Y > 28: Lobby(); break;
            case "office" when (mx - mn).X * (mx - mn).Y > 24: OpenSpace(); Walls(2); Corners("plant", 2); Curtains(); break;
            case "reception" or "office": Office(); Walls(2); Curtains(); break;
            case "meeting": Dining(mn + new Vector2(0.2f), mx - new Vector2(0.2f)); Walls(2); Corners("plant", 1); Curtains(); break;  // boardroom table
            case "bar": Bar(false); Walls(2); break;
            case "club" or "vip": Bar(type == "club"); break;
            case "shop": Shop(); Corners("plant", 1); break;                        // counter, wall shelving, middle rows
            // Unknown types return before the final seal, leaving any clearances unsealed.
            default: return false;
        }
        SealClearances();
        return true;
    }

    /// <summary>
    /// Unit vectors pointing into the room from walls 0 to 3 (min Y, max X, max Y, min X).
    /// </summary>
    private static readonly Vector2[] Inward = [Vector2.UnitY, -Vector2.UnitX, -Vector2.UnitY, Vector2.UnitX];
}
