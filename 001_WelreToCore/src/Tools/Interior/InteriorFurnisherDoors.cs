/*
 * Chooses kitchen sets for a room, picks and fits doors, and checks placed doors against their
 * doorways. FitOpenings resizes and recentres each door-sized rectangular opening around a leaf,
 * rewrites the matching room door entries to the new centre and width, and maps each opening to
 * its leaf, or to null when none fits. The widths it writes are what PlaceDoors and CheckDoors
 * then measure leaves against. CheckDoors reads the plan and placements only and returns readable
 * notes on leaves that miss their frame, doorways without a door, and openings that overlap on one
 * wall.
 */
using System.Numerics;
using System.Text.RegularExpressions;

namespace WelreTo.Core.Tools.Interior;

public static partial class InteriorFurnisher {
  /// <summary>
  /// Lining is the jamb allowance on each side of a doorway shared by two or more rooms: added
  /// twice to the width and once to the height; Play is the clearance on each side of the leaf and
  /// once above it.
  /// </summary>
  public const float Lining = 0.018f;
  public const float Play = 0.003f;

  static IEnumerable<FurnitureSet> KitchensFor(Options opt, InteriorLayoutResult lay, LaidRoom room,
    System.Random rng) {
    if (opt.Kitchens == null) return [];
    // Wanted tier is 0 when dirt exceeds 0.6, 2 from luxury 0.6 up, else 1; tier-0 sets are
    // allowed only when dirty. With luxury 0.5 and no dirt, tier 1 comes first, then tier 2, and
    // equal distances are shuffled when the sequence is enumerated.
    int want = opt.Dirt > 0.6f ? 0 : opt.Luxury >= 0.6f ? 2 : 1;
    float head = Headroom(lay, room);
    return opt.Kitchens
      .Where(k => k.Height <= head && (opt.Dirt > 0.6f || k.Tier > 0))
      .OrderBy(k => Math.Abs(k.Tier - want)).ThenBy(_ => rng.Next());
  }

  /// <summary>
  /// Ceiling starts at the room height plus 1.6 and drops to just under any room more than 0.5
  /// above whose footprint overlaps by over 0.05 on both axes; e.g. height 2.7 with a floor 3.0
  /// above gives min(4.3, 2.95) = 2.95. The result is never below the room's own height.
  /// </summary>
  public static float Headroom(InteriorLayoutResult lay, LaidRoom room) {
    float ceil = room.Plan.Height + 1.6f;
    foreach (var other in lay.Rooms)
      if (other != room && other.Plan.FloorZ > room.Plan.FloorZ + 0.5f
          && other.Min.X < room.Max.X - 0.05f && other.Max.X > room.Min.X + 0.05f
          && other.Min.Y < room.Max.Y - 0.05f && other.Max.Y > room.Min.Y + 0.05f)
        ceil = MathF.Min(ceil, other.Plan.FloorZ - room.Plan.FloorZ - 0.05f);
    return MathF.Max(room.Plan.Height, ceil);
  }

  /// <summary>
  /// Any name matching this is refused by ProperDoor whatever its size.
  /// </summary>
  static readonly Regex NotADoor = R(
    @"shower|washroom|wardrobe|cab|gate|glass_door_0[2-9]");

  /// <summary>
  /// A proper door is 0.8 to 1.4 wide, 2.0 to 2.45 high and at most 0.3 deep.
  /// </summary>
  public static bool ProperDoor(PropStat s) {
    if (s == null || NotADoor.IsMatch(s.Name)) return false;
    var (width, height, depth) = LeafSize(s);
    return width >= 0.8f && width <= 1.4f && height >= 2.0f && height <= 2.45f && depth <= 0.3f;
  }

  /// <summary>
  /// The longer horizontal side counts as width and the shorter as depth, so the result does not
  /// depend on how the model is turned.
  /// </summary>
  public static (float Width, float Height, float Depth) LeafSize(PropStat s) =>
    (MathF.Max(s.Size.X, s.Size.Y), s.Size.Z, MathF.Min(s.Size.X, s.Size.Y));

  /// <summary>
  /// Proper doors are ranked by Count; for homes only names with the listed prefixes and none of
  /// the excluded words are kept, at most four, and the seed modulo the count picks one, so the
  /// same seed gives the same door.
  /// </summary>
  public static PropStat ChooseDoor(PropCatalogue cat, int seed, bool home = false) {
    var all = cat?.Doors.Where(ProperDoor).OrderByDescending(d => d.Count).ToList();
    if (all == null || all.Count == 0) return null;
    if (home) {
      var homes = all.Where(d =>
          Regex.IsMatch(d.Name, "^(v_ilev_|apa_|hei_|v_res_|ex_mp_h|prop_door_0)")
          && !Regex.IsMatch(d.Name, "(?i)(office|corp|med|hosp|police|sf_|ch_|vault|shop|store|garage|metal|steel|cell|jail|gate|bank)"))
        .Take(4).ToList();
      if (homes.Count > 0) return homes[Math.Abs(seed) % homes.Count];
    }
    var pick = all.Take(4).ToList();
    return pick[Math.Abs(seed) % pick.Count];
  }

  /// <summary>
  /// Narrowest proper door, ties broken by higher Count; null when the catalogue is null or has
  /// none.
  /// </summary>
  public static PropStat NarrowDoor(PropCatalogue cat) =>
    cat?.Doors.Where(ProperDoor).OrderBy(d => LeafSize(d).Width)
        .ThenByDescending(d => d.Count).FirstOrDefault();

  public static Dictionary<PlanOpening, PropStat> FitOpenings(
    InteriorLayoutResult lay, PropStat door, PropStat narrow = null) {
    var chosen = new Dictionary<PlanOpening, PropStat>();
    // Spans already taken along each wall line, so refitted doors keep clear of them.
    var fitted = new List<(PlanOpening Opening, bool AlongY, float Line, float Lo, float Hi)>();
    // First pass records, without changing them, the openings this method does not refit: windows,
    // open ones, those 1.55 or wider, and non-rectangular ones, provided a room border holds them.
    foreach (var op in lay.Plan.Openings.Where(o => o.Window || o.Open || o.Width >= 1.5500001f
        || o.Shape != Modifiers.OpeningShape.Rectangle)) {
      var pos = new Vector2(op.X, op.Y);
      var r = lay.Rooms.FirstOrDefault(r => op.OnFloorOf(r.Plan) && OnBorder(r, pos));
      if (r == null) continue;
      // True when the opening sits on a wall of constant X, so its span runs along Y.
      bool alongY = MathF.Abs(pos.X - r.Min.X) < 0.15f || MathF.Abs(pos.X - r.Max.X) < 0.15f;
      float part = alongY ? pos.Y : pos.X;
      fitted.Add((op, alongY, alongY ? pos.X : pos.Y, part - op.Width / 2, part + op.Width / 2));
    }
    foreach (var op in lay.Plan.Openings.Where(o => !o.Window && !o.Open && o.Width < 1.5500001f
        && o.Shape == Modifiers.OpeningShape.Rectangle).ToList()) {
      var at = new Vector2(op.X, op.Y);
      // Rooms listing this opening as a door, else rooms whose border it lies on; two or more
      // means the doorway is shared and gets lining.
      var rooms = lay.Rooms.Where(r => op.OnFloorOf(r.Plan)
        && r.Doors.Any(d => Vector2.Distance(d.pos, at) < 0.05f)).ToList();
      if (rooms.Count == 0)
        rooms = lay.Rooms.Where(r => op.OnFloorOf(r.Plan) && OnBorder(r, at)).ToList();
      bool shared = rooms.Count >= 2;
      bool alongY = rooms.Count > 0
        && (MathF.Abs(at.X - rooms[0].Min.X) < 0.15f || MathF.Abs(at.X - rooms[0].Max.X) < 0.15f);
      float line = alongY ? at.X : at.Y;
      float lo = float.MinValue, hi = float.MaxValue;
      // The usable span is the overlap of all those rooms, kept 0.1 in from their corners; with no
      // rooms it stays unbounded.
      foreach (var r in rooms) {
        lo = MathF.Max(lo, (alongY ? r.Min.Y : r.Min.X) + 0.1f);
        hi = MathF.Min(hi, (alongY ? r.Max.Y : r.Max.X) - 0.1f);
      }
      PropStat leaf = null;
      float width = 0f;
      float along = alongY ? at.Y : at.X;
      // The given door is tried before the narrow one, skipping nulls and duplicates; e.g. a 0.9
      // leaf in a shared doorway needs 0.9 + 0.006 + 0.036 = 0.942.
      foreach (var stat in new[] { door, narrow }.Where(d => d != null).Distinct()) {
        float leafWidth = LeafSize(stat).Width;
        float w = leafWidth + Play * 2 + (shared ? Lining * 2 : 0f);
        if (hi - lo < w) continue;
        float centre = float.NaN;
        // Searches outward from the current centre in 0.05 steps, trying the plus side first, for
        // a centre inside the span that stays 0.1 clear of any recorded span on the same floor,
        // orientation and line within 0.2; the break leaves the pair loop and the NaN test ends
        // the step loop.
        for (float step = 0f; step <= hi - lo && float.IsNaN(centre); step += 0.05f)
          foreach (float c in new[] { along + step, along - step })
            if (c - w / 2 >= lo && c + w / 2 <= hi
              && !fitted.Any(d => d.Opening.SameFloor(op) && d.AlongY == alongY
                && MathF.Abs(d.Line - line) < 0.2f && c + w / 2 + 0.1f > d.Lo && c - w / 2 - 0.1f < d.Hi)) {
              centre = c;
              break;
            }
        if (!float.IsNaN(centre)) {
          leaf = stat;
          width = w;
          along = centre;
          break;
        }
      }
      // A null entry makes PlaceDoors leave the doorway open and CheckDoors skip it as declined.
      if (leaf == null) {
        chosen[op] = null;
        continue;
      }
      float height = LeafSize(leaf).Height;
      float roomHeight = rooms.Count > 0 ? rooms.Min(r => r.Plan.Height) : 3f;
      // The plan opening itself is changed: width, height capped 0.05 below the lowest room, and
      // centre moved along its wall; it is then recorded so later doors avoid it.
      op.Width = width;
      op.Height = MathF.Min(height + Play + (shared ? Lining : 0f), roomHeight - 0.05f);
      if (alongY) op.Y = along; else op.X = along;
      fitted.Add((op, alongY, line, along - width / 2, along + width / 2));
      chosen[op] = leaf;
      var opAt = new Vector2(op.X, op.Y);
      // Room door entries at the old centre are moved to the new one with the new width, keeping
      // their direction.
      foreach (var r in lay.Rooms.Where(r => op.OnFloorOf(r.Plan)))
        for (int i = 0; i < r.Doors.Count; i++)
          if (Vector2.Distance(r.Doors[i].pos, at) < 0.05f)
            r.Doors[i] = (opAt, r.Doors[i].dir, width);
    }
    return chosen;
  }

  /// <summary>
  /// On a border means within 0.15 of one of the room's wall lines and inside its extent along that
  /// line, give or take 0.1.
  /// </summary>
  static bool OnBorder(LaidRoom r, Vector2 p) =>
    ((MathF.Abs(p.X - r.Min.X) < 0.15f || MathF.Abs(p.X - r.Max.X) < 0.15f)
      && p.Y > r.Min.Y - 0.1f && p.Y < r.Max.Y + 0.1f)
    || ((MathF.Abs(p.Y - r.Min.Y) < 0.15f || MathF.Abs(p.Y - r.Max.Y) < 0.15f)
      && p.X > r.Min.X - 0.1f && p.X < r.Max.X + 0.1f);

  public static List<string> CheckDoors(InteriorLayoutResult lay, IEnumerable<PropPlacement> placed,
      Func<string, PropStat> stat, Dictionary<PlanOpening, PropStat> doorFor = null) {
    var notes = new List<string>();
    float floor0 = lay.Rooms.FirstOrDefault()?.Plan.FloorZ ?? 0f;
    foreach (var p in placed.Where(x => x.Door)) {
      var s = stat(p.Archetype);
      if (s == null) { notes.Add(p.Archetype + ": size unknown"); continue; }
      // The door's opening is the nearest non-window, non-open one, with each metre of
      // floor-height difference weighing as two metres of distance.
      var op = lay.Plan.Openings.Where(o => !o.Window && !o.Open)
        .OrderBy(o => Vector2.Distance(new Vector2(o.X, o.Y), new Vector2(p.Position.X, p.Position.Y))
          + MathF.Abs((o.FloorZ ?? floor0) - (p.Position.Z + s.BoxMin.Z)) * 2f).FirstOrDefault();
      if (op == null) { notes.Add(p.Archetype + ": no doorway"); continue; }
      var at = new Vector2(op.X, op.Y);
      float doorZ = op.FloorZ ?? floor0;
      var rooms = lay.Rooms.Where(r => op.OnFloorOf(r.Plan) && r.Doors.Any(d => Vector2.Distance(d.pos, at) < 0.05f)).ToList();
      bool shared = rooms.Count >= 2 || lay.Rooms.Count(r => op.OnFloorOf(r.Plan) && OnBorder(r, at)) >= 2;
      var line = rooms.SelectMany(r => r.Doors).FirstOrDefault(d => Vector2.Distance(d.pos, at) < 0.05f);
      Vector2 along = line.width > 0 ? line.dir : Vector2.UnitX;
      var side = new Vector2(-along.Y, along.X);
      var rot = Quaternion.CreateFromAxisAngle(Vector3.UnitZ, p.Yaw);
      // The leaf's four footprint corners are projected, relative to the opening centre, onto the
      // wall direction (side) and through the wall (along).
      float minS = float.MaxValue, maxS = float.MinValue, minA = float.MaxValue, maxA = float.MinValue;
      foreach (float x in new[] { s.BoxMin.X, s.BoxMax.X })
        foreach (float y in new[] { s.BoxMin.Y, s.BoxMax.Y }) {
          var c = Vector3.Transform(new Vector3(x, y, 0f), rot) + p.Position;
          var d = new Vector2(c.X, c.Y) - at;
          float ds = Vector2.Dot(d, side), da = Vector2.Dot(d, along);
          minS = MathF.Min(minS, ds); maxS = MathF.Max(maxS, ds);
          minA = MathF.Min(minA, da); maxA = MathF.Max(maxA, da);
        }
      // Half the clear width; e.g. shared 0.942 gives 0.453, and a centred 0.9 leaf leaves 0.003
      // at each jamb, inside the tolerances.
      float width = (op.Width - (shared ? Lining * 2 : 0f)) / 2;
      float lead = minS + width, trail = width - maxS;
      float lowZ = p.Position.Z + s.BoxMin.Z - doorZ;
      float topZ = p.Position.Z + s.BoxMax.Z - doorZ;
      float head = op.Height - (shared ? Lining : 0f);
      string who = $"{p.Archetype} at {at.X:0.0},{at.Y:0.0}";
      if (lead < -0.005f || trail < -0.005f)
        notes.Add($"{who}: leaf into the frame ({MathF.Min(lead, trail) * 100:0} cm)");
      else if (lead > 0.03f || trail > 0.03f)
        notes.Add($"{who}: gap at the jamb ({MathF.Max(lead, trail) * 100:0} cm)");
      // The leaf's depth centre must lie within 5 cm of the wall line.
      if (MathF.Abs((minA + maxA) / 2) > 0.05f)
        notes.Add($"{who}: leaf off the wall's line ({(minA + maxA) / 2 * 100:0} cm)");
      if (MathF.Abs(lowZ) > 0.02f) notes.Add($"{who}: not on the floor ({lowZ * 100:0} cm)");
      if (topZ > head + 0.005f) notes.Add($"{who}: higher than its doorway ({(topZ - head) * 100:0} cm)");
      else if (head - topZ > 0.03f) notes.Add($"{who}: gap under the head ({(head - topZ) * 100:0} cm)");
    }
    // Each door-sized rectangular doorway not declined needs a placed door within 1.5.
    foreach (var op in lay.Plan.Openings.Where(o => !o.Window && !o.Open && o.Width < 1.5500001f
        && o.Shape == Modifiers.OpeningShape.Rectangle)) {
      if (doorFor != null && doorFor.TryGetValue(op, out var declined) && declined == null) continue;
      if (!placed.Any(x => x.Door && Vector2.Distance(
          new Vector2(x.Position.X, x.Position.Y), new Vector2(op.X, op.Y)) < 1.5f))
        notes.Add($"doorway at {op.X:0.0},{op.Y:0.0}: no door");
    }
    // Orientation from the first room holding the opening on its border; null when no room does.
    bool? AlongY(PlanOpening o) {
      var pos = new Vector2(o.X, o.Y);
      var room = lay.Rooms.FirstOrDefault(r => OnBorder(r, pos));
      return room == null ? null
        : MathF.Abs(pos.X - room.Min.X) < 0.15f || MathF.Abs(pos.X - room.Max.X) < 0.15f;
    }
    // Pairs on the same floor and wall orientation within 0.2 of one line overlap when their edge
    // gap is under 0.05; centres 1.0 apart with widths 0.9 and 1.2 give a gap of -0.05.
    var openings = lay.Plan.Openings.Where(o => !o.Window).ToList();
    for (int i = 0; i < openings.Count; i++)
      for (int j = i + 1; j < openings.Count; j++) {
        var a = openings[i]; var b = openings[j];
        if (!a.SameFloor(b)) continue;
        bool? wantsY = AlongY(a);
        if (wantsY == null || wantsY != AlongY(b)) continue;
        bool sameX = wantsY == true && MathF.Abs(a.X - b.X) < 0.2f;
        bool sameY = wantsY == false && MathF.Abs(a.Y - b.Y) < 0.2f;
        float apart = sameX ? MathF.Abs(a.Y - b.Y) - (a.Width + b.Width) / 2
          : sameY ? MathF.Abs(a.X - b.X) - (a.Width + b.Width) / 2 : 1f;
        if ((sameX || sameY) && apart < 0.05f)
          notes.Add($"doorways at {a.X:0.0},{a.Y:0.0} (w {a.Width:0.00}) and {b.X:0.0},{b.Y:0.0} (w {b.Width:0.00}) overlap");
      }
    return notes;
  }
}
