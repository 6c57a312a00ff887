using System.Numerics;
using System.Text.RegularExpressions;

namespace WelreTo.Core.Tools.Interior;

/// <summary>
/// Furnishes a laid-out interior with game archetypes: chooses props per room type from
/// learnt statistics for that type, then places them along walls / on free floor within
/// each room's bounds, avoiding overlaps and doorways.
/// </summary>
public static partial class InteriorFurnisher {
  public sealed class Options {
    public RoleBook Book;

    /// <summary>Proportions per room type learnt from the base game; makes rooms look
    /// lived-in instead of padded to the floor.</summary>
    public PropProfiles Profiles;

    public int Seed = 1;

    /// <summary>0 = empty shell, 1 = fully equipped.</summary>
    public float Luxury = 0.5f;

    /// <summary>Reuse one door in every doorway; null = the proper door closest to each doorway's width.</summary>
    public PropStat Door;

    /// <summary>Per opening: the chosen door, or null to leave the doorway open.</summary>
    public Dictionary<PlanOpening, PropStat> DoorFor;

    public bool Doors = true;
    public float Margin = 0.06f;
    public List<PropStat> Wanted = [];
    public float CeilingStep = 2.7f;
    public int Attempts = 4;
    public float Dirt;
    public List<FurnitureSet> Kitchens;
    public string Look = "";
  }

  static Regex R(string p) => new(p, RegexOptions.Compiled);

  // Fallback: when a room type has no entry in the learnt categories, use another.
  static readonly Dictionary<string, string[]> Fallback = new() {
    ["lounge"] = new[] { "living" },
    ["club"] = new[] { "bar", "living" },
    ["vip"] = new[] { "living", "bar" },
    ["toilet"] = new[] { "bathroom" },
    ["dining"] = new[] { "kitchen", "living" },
    ["reception"] = new[] { "office", "living" },
    ["closet"] = new[] { "bedroom" },
    ["laundry"] = new[] {"storage", "bathroom" },
    ["gym"] = new[] { "storage" },
    ["room"] = new[] { "living" },
  };

  // What each room type minimally needs — overrides whatever is most common in the
  // category (a bedroom without a bed is not a bedroom, however many towels it has).
  static readonly Dictionary<string, Regex[]> Essentials = new() {
    ["bedroom"] = [R(@"^(?!.*(chest|drawer|table|light|lamp|rug|art|side|cover|pillow|sheet|throw)).*(bed(_|\d|$)|_bed_|bed_double|double_bed|single_bed|bedframe)"),
                   R("wardrobe|drawer|dresser|chest"), R("")],
    ["living"] = [R("sofa|couch|settee"), R("coffee|table"), R("armchair|chair")],
    ["lounge"] = [R("sofa|couch|settee"), R("table")],
    ["kitchen"] = [R("fridge"), R("cooker|oven|stove|hob"), R("kitchen|kit_|counter|unit|cupboard"), R("sink")],
    ["bathroom"] = [R("toilet|loo(?![nr])|wc"), R("bath|shower|tub"), R("sink|basin")],
    ["toilet"] = [R("toilet|loo(?![nr])|wc|urinal"), R("sink|basin")],
    ["dining"] = [R("din.*table|table"), R("din.*chair|chair")],
    ["office"] = [R("desk"), R("chair"), R("filing|cabinet|shelf")],
    ["reception"] = [R("desk|counter|reception"), R("sofa|chair")],
    ["bar"] = [R("bar|counter"), R("stool"), R("table")],
    ["club"] = [R("speaker|dj|booth"), R("sofa|seat|booth"), R("table")],
    ["vip"] = [R("sofa|seat|booth"), R("table")],
    ["closet"] = [R("wardrobe|rail|rack|drawer|dresser")],
    ["storage"] = [R("shelf|shelving|rack|crate|box")],
    ["laundry"] = [R("wash|dryer"), R("sink")],
    ["gym"] = [R("bench|weight|treadmill|bike")],
    ["garage"] = [R("bench|tool|shelf")],
  };

  public static List<PropPlacement> Furnish(InteriorLayoutResult layout,
      PropCatalogue cat, Options opt, List<string> notes = null) {
    var result = new List<PropPlacement>();
    if (opt.Book != null)
      opt.Book.Home = (opt.Look ?? "") switch { "house" or "mansion" or "" => true, _ => false }
        && layout.Rooms.Any(r => r.Type == "bedroom");
    var rng = new System.Random(opt.Seed);
    float wall = MathF.Max(0.02f, layout.Plan.Gap) * 0.5f + opt.Margin;
    foreach (var room in layout.Rooms) {
      if (room.Type == "stairs") continue;
      var mn = room.Min + new Vector2(wall);
      var mx = room.Max - new Vector2(wall);
      if (mx.X - mn.X < 1f || mx.Y - mn.Y < 1f) continue;
      var busy = new List<(Vector2, Vector2)>();
      foreach (var (point, along, width) in room.Doors) {
        var side = new Vector2(-along.Y, along.X);
        var a = point - side * (width / 2 + 0.25f);
        var b = point + side * (width / 2 + 0.25f) + along * 1.15f;
        busy.Add((Vector2.Min(a, b), Vector2.Max(a, b)));
      }
      if (room.Type == "kitchen" && opt.Kitchens != null) {
        List<PropPlacement> set = null;
        FurnitureSet chosen = null;
        var doorBusy = new List<(Vector2, Vector2)>();
        foreach (var (point, along, width) in room.Doors) {
          var side = new Vector2(-along.Y, along.X);
          var a = point - side * (width / 2 + 0.1f);
          var b = point + side * (width / 2 + 0.1f) + along * 0.85f;
          doorBusy.Add((Vector2.Min(a, b), Vector2.Max(a, b)));
        }
        foreach (var k in KitchensFor(opt, layout, room, rng)) {
          set = FurnitureSets.Place(k, room, mn, mx, doorBusy.ToList(), 0.6f);
          if (set != null) { chosen = k; break; }
        }
        if (set != null) {
          result.AddRange(set);
          notes?.Add($"{room.Plan.Name}: the {chosen.Name} kitchen ({chosen.Width:0.0} x {chosen.Depth:0.0} m)");
          if (opt.Book != null && opt.CeilingStep > 0f) {
            var fit = new RoomComposer(room, mn, mx, opt.Book, rng, opt.Luxury, busy) {
              Profiles = opt.Profiles, Look = opt.Look ?? ""
            };
            fit.CeilingGrid(opt.CeilingStep);
            result.AddRange(fit.Placed);
          }
          continue;
        }
        notes?.Add($"{room.Plan.Name}: no game kitchen fits"
          + $" ({room.Max.X - room.Min.X:0.0} x {room.Max.Y - room.Min.Y:0.0} m), composed");
      }
      var composer = opt.Book == null ? null : new RoomComposer(room, mn, mx, opt.Book, rng, opt.Luxury, busy) {
        Profiles = opt.Profiles, Look = opt.Look ?? ""
      };
      if (room.Type == "hall") {
        FurnishFew(room, cat, rng, mn, mx, busy, result, 1);
        if (composer != null && opt.CeilingStep > 0f) {
          composer.CeilingGrid(opt.CeilingStep);
          result.AddRange(composer.Placed);
        }
        continue;
      }
      var families = new HashSet<string>();
      bool composed = false;
      int resStart = result.Count;
      if (composer != null) {
        var doorBusy = busy.ToList();
        RoomComposer best = null;
        RoomCheck bestRoom = null;
        List<(Vector2, Vector2)> bestBusy = null;
        for (int attempt = 0; attempt < Math.Max(1, opt.Attempts); attempt++) {
          var tried = doorBusy.ToList();
          var c = new RoomComposer(room, mn, mx, opt.Book,
              attempt == 0 ? rng : new System.Random(opt.Seed * 7919 + attempt * 104729 + room.Plan.Name.Aggregate(0, (h, ch) => h * 31 + ch)),
              opt.Luxury, tried) {
            Profiles = opt.Profiles, Look = opt.Look ?? ""
          };
          // The first room holds everything the player asked for; the rest are furnished around it.
          if (!c.Compose(ReferenceEquals(room, layout.Rooms[0]) ? opt.Wanted : [])) {
            composed = false;
            best = c; bestBusy = tried;
            break;              // the whole room doesn't fit anyway
          }
          composed = true;
          var check = RoomCheck.Run(room, mn, mx, c.Placed, n => StatOf(n, cat, opt), opt.Profiles);
          float score = check.Score + 0.03f * c.Placed.Count(x => !x.Hung);
          if (bestRoom == null || score > bestRoom.Score + 0.03f * best.Placed.Count(x => !x.Hung)) {
            best = c; bestRoom = check; bestBusy = tried;
          }
          if (check.DoorsLinked && check.Usable == check.Needing && check.Reachable > 0.9f) break;
        }
        composer = best;
        busy.Clear(); busy.AddRange(bestBusy);
        if (composed) FixUnusable(room, mn, mx, composer, cat, opt);
        if (opt.CeilingStep > 0f) composer.CeilingGrid(opt.CeilingStep);
        result.AddRange(composer.Placed);
        foreach (var f in composer.Families) families.Add(f);
      }
      if (ReferenceEquals(room, layout.Rooms[0]) && !composed) {
        // Nothing composed carried the asked-for pieces to their spots, so place the ones
        // the player picked the old way.
        foreach (var s in opt.Wanted) {
          var p = TryFree(s, room, mn, mx, busy, rng) ?? TryWall(s, room, mn, mx, busy, rng);
          if (p != null) { result.Add(p); families.Add(s.Family); }
          else notes?.Add($"No room for {s.Name} in {room.Plan.Name}.");
        }
      }
      var list = cat.For(room.Type);
      if (list == null && Fallback.TryGetValue(room.Type, out var fb))
        list = fb.Select(cat.For).FirstOrDefault(l => l != null);
      list ??= cat.For("living");   // anything goes in an unknown room
      if (list == null) { notes?.Add($"No game props learnt for '{room.Type}'."); continue; }
      float area = (mx.X - mn.X) * (mx.Y - mn.Y);
      float budget = area * (0.22f + 0.16f * opt.Luxury);
      int maxCount = composed ? (int)(1 + 3 * opt.Luxury + area / 20) : (int)(4 + 6 * opt.Luxury + area / 8);
      if (composed) budget *= 0.5f;
      float used = 0f;
      int added = 0;
      var table = list.Where(s => !s.IsHung && Suits(s, opt))
        .Select(s => (s, score: MathF.Log(1 + s.Count) * (0.75f + 0.5f * (float)rng.NextDouble())))
        .OrderByDescending(t => t.score).Select(t => t.s).ToList();
      // The room needs a big surface somewhere, or what it has has nothing to go on.
      var hero = table.Take(10).Where(s => s.Size.X * s.Size.Y < area * 0.4f)
        .OrderByDescending(s => s.Size.X * s.Size.Y).FirstOrDefault();
      if (hero != null) { table.Remove(hero); table.Insert(0, hero); }
      if (!composed && Essentials.TryGetValue(room.Type, out var need)) {
        int at = 0;
        foreach (var rx in need) {
          bool isBed = rx.ToString().Contains("bedframe");
          bool Fits(PropStat x) => !x.IsHung && rx.IsMatch(x.Name)
            && (!isBed || (MathF.Max(x.Size.X, x.Size.Y) > 1.8f && MathF.Max(x.Size.X, x.Size.Y) < 3.3f
              && MathF.Min(x.Size.X, x.Size.Y) > 0.85f))
            && x.Size.X * x.Size.Y < area * 0.3f
            && MathF.Max(x.Size.X, x.Size.Y) < MathF.Min(mx.X - mn.X, mx.Y - mn.Y) * 0.8f + 1f
            && !families.Contains(x.Family) && Suits(x, opt);
          var pieces = list.Where(Fits).ToList();
          if (pieces.Count == 0)   // the category's pool has none — take it from anywhere in the catalogue
            pieces = cat.ByType.Values.SelectMany(l => l)
              .Where(Fits).ToList();
          var pick = pieces.OrderByDescending(x => MathF.Log(1 + x.Count) + (float)rng.NextDouble() * 0.8f).FirstOrDefault();
          if (pick != null && !list.Contains(pick)) table.Insert(Math.Min(at++, table.Count), pick);
          else if (pick != null) { table.Remove(pick); table.Insert(Math.Min(at++, table.Count), pick); }
        }
      }
      foreach (var s in table) {
        if (added >= maxCount) break;
        if (used >= budget) break;
        if (composed && RoleBook.RoleOf(s.Name, s.Size) is { } role
            && role is not ("plant" or "decor" or "sidetable" or "dchair")) continue;
        if (composed && new[] { "tv", "bed", "wardrobe", "sofa", "tvstand", "toilet", "fridge", "oven", "dresser" }
              .Any(r => RoleBook.RoleRegex(r).IsMatch(s.Name))) continue;
        if (!families.Add(s.Family)) continue;
        float area_ = s.Size.X * s.Size.Y;
        if (area_ > area * 0.45f) { families.Remove(s.Family); continue; }
        var p = s.AgainstWall ? TryWall(s, room, mn, mx, busy, rng) : TryFree(s, room, mn, mx, busy, rng);
        if (p == null) { families.Remove(s.Family); continue; }
        result.Add(p); used += area_; added++;
        // A prop comes with the things that belong on it — a bin with bags, a desk with
        // its lamp or paper, a plant with a mat under it — but never a packed pile
        // of the same item.
        if (cat.Sets.TryGetValue(s.Name, out var sets) && sets.Count > 0)
          foreach (var it in sets[rng.Next(Math.Min(2, sets.Count))].Items) {
            if (NotFurniture.IsMatch(it.Name)) continue;
            if (Junk.IsMatch(it.Name) && opt.Luxury >= 0.35f) continue;
            string fam = PropStat.FamilyOf(it.Name);
            if (families.Contains(fam) && !it.Flat) continue;
            var prop = PlaceSetItem(it, p, room, mn, mx, busy);
            if (prop == null) continue;
            result.Add(prop);
            families.Add(fam);
            if (!it.Flat) { used += (it.Max[0] - it.Min[0]) * (it.Max[1] - it.Min[1]); added++; }
          }
      }
      if (composed) {
        var set = result.Skip(resStart).ToList();
        int composedCount = composer.Placed.Count;   // the kit is always first
        var before = RoomCheck.Run(room, mn, mx, set.Take(composedCount), n => StatOf(n, cat, opt), opt.Profiles);
        // If furnishing made the room worse than the kit, give the furnishing back.
        for (int round = 0; round < 8; round++) {
          var after = RoomCheck.Run(room, mn, mx, result.Skip(resStart), n => StatOf(n, cat, opt), opt.Profiles);
          if (after.Usable >= before.Usable && after.Reachable >= before.Reachable - 0.05f
              && (after.DoorsLinked || !before.DoorsLinked)) {
            notes?.Add($"{room.Plan.Name}: {after.Usable}/{after.Needing} usable, {after.Reachable * 100:0}% of the floor reachable"
              + (after.Problems.Count > 0 ? $" [{string.Join("; ", after.Problems)}]" : ""));
            break;
          }
          int last = result.FindLastIndex(x => result.IndexOf(x) >= resStart + composedCount && !x.Hung && !x.Door);
          if (last < 0) break;
          result.RemoveAt(last);
        }
      }
      // A few hung pieces on the walls.
      int hung = 0;
      int decor = composed ? 1 : 1 + (int)(area / 14);
      foreach (var s in list.Where(s => s.IsHung && Suits(s, opt)
            && (!composed || !RoleBook.RoleRegex("tv").IsMatch(s.Name)))
          .OrderByDescending(s => s.Count * (0.7 + 0.6 * rng.NextDouble()))) {
        if (hung >= decor) break;
        if (!families.Add(s.Family)) continue;
        var p = TryWall(s, room, mn, mx, busy, rng, s.Bottom);
        if (p != null) { result.Add(p); hung++; }
      }
    }
    if (opt.Doors && cat.Doors.Count > 0) PlaceDoors(layout, cat, result, opt.Door, opt.DoorFor);
    return result;
  }

  /// <summary>
  /// Pieces that cannot be walked up to are turned round on the spot, or dropped when
  /// they are seats, dressers or of no known role; a turn is kept only if more of the
  /// room became usable.
  /// </summary>
  static void FixUnusable(LaidRoom room, Vector2 mn, Vector2 mx, RoomComposer c, PropCatalogue cat, Options opt) {
    for (int round = 0; round < 6; round++) {
      var check = RoomCheck.Run(room, mn, mx, c.Placed, n => StatOf(n, cat, opt), opt.Profiles);
      string bad = check.Problems
        .Where(p => p.EndsWith(" cannot be walked up to"))
        .Select(p => p[..^" cannot be walked up to".Length])
        .FirstOrDefault();
      if (bad == null) return;
      int i = c.Placed.FindIndex(x => x.Archetype == bad && !x.Hung);
      if (i < 0) return;
      var pl = c.Placed[i];
      var stat = StatOf(bad, cat, opt);
      string role = stat == null ? null : RoleBook.RoleOf(stat.Name, stat.Size);
      if (role is "armchair" or "dchair" or "ochair" or "booth" or "dresser" or "stool" or null) { c.Placed.RemoveAt(i); continue; }
      var fp = PropCatalogue.Footprint(pl.Position, Quaternion.CreateFromAxisAngle(Vector3.UnitZ, pl.Yaw), stat.BoxMin, stat.BoxMax);
      // Turn it round, keeping its footprint where it was.
      float yaw = pl.Yaw + MathF.PI;
      var flipped = PropCatalogue.Footprint(pl.Position, Quaternion.CreateFromAxisAngle(Vector3.UnitZ, yaw), stat.BoxMin, stat.BoxMax);
      var move = (fp.mn + fp.mx) / 2 - (flipped.mn + flipped.mx) / 2;
      c.Placed[i] = pl with { Position = pl.Position + new Vector3(move, 0), Yaw = yaw };
      // No better for it — put it back.
      if (RoomCheck.Run(room, mn, mx, c.Placed, n => StatOf(n, cat, opt), opt.Profiles).Usable <= check.Usable) {
        c.Placed[i] = pl;
        return;
      }
    }
  }

  static PropStat StatOf(string name, PropCatalogue cat, Options opt) {
    foreach (var list in cat.ByType.Values)
      foreach (var s in list) if (s.Name == name) return s;
    if (opt.Book != null)
      foreach (var list in opt.Book.ByRole.Values)
        foreach (var s in list) if (s.Name == name) return s;
    foreach (var s in opt.Wanted) if (s.Name == name) return s;
    return null;
  }

  // Grime and clutter, allowed only in shabby rooms.
  static readonly Regex Junk = R(
    "telescope|wellie|meat|carcass|coo_quarter|_quarter|paproll|swag|counterfeit|weapon|gun|drug|coke|meth|weed|cash|_fig|statue|rub_|rubbish|trash|litter|skid|sleepbag|matress|mattress|cardboard|boxpile|box_pile|crate|pallet|cherenkov|oilbot|oil_|spray|bin_bag|binbag|debris|junk|broken|dirty|old_|tyre|tire|bucket|mop|paint_can|jerry|gascan");
  // Gaming props are never picked here.
  static readonly Regex Gaming = R(
    @"casino|chips_|casino_slot|slot_0|slotmachine|roulette|blackjack|poker|_arcade|arcade_|pole_dance|stripper|_dj_|dj_deck|vw_prop_vw_(?!.*(bin|chair))");
  static readonly Regex NotFurniture = R(
    "door|gate|window|frame|_col$|lod|proxy|balastrude|balustrade|railing|telescope|apecrate|ret_ml_|_ml_table|meth|cocaine|weed");

  static bool Suits(PropStat s, Options opt) {
    if (NotFurniture.IsMatch(s.Name)) return false;
    if (Gaming.IsMatch(s.Name)) return false;
    return !Junk.IsMatch(s.Name) || opt.Luxury < 0.35f;
  }

  static PropPlacement PlaceSetItem(SetItem it, PropPlacement main, LaidRoom room, Vector2 mn, Vector2 mx,
      List<(Vector2, Vector2)> busy) {
    float c = MathF.Cos(main.Yaw), s = MathF.Sin(main.Yaw);
    var rel = new Vector2(it.Dx * c - it.Dy * s, it.Dx * s + it.Dy * c);
    var pos = new Vector2(main.Position.X, main.Position.Y) + rel;
    float yaw = main.Yaw + it.Yaw;
    var fp = PropCatalogue.Footprint(new Vector3(pos, 0f), Quaternion.CreateFromAxisAngle(Vector3.UnitZ, yaw), it.BoxMin, it.BoxMax);
    if (it.Flat) {
      // A flat piece may lie over others; only the doorways must stay clear.
      if (!Free(fp.mn, fp.mx, mn, mx, busy.Take(room.Doors.Count).ToList())) return null;
    } else {
      if (!Free(fp.mn, fp.mx, mn, mx, busy)) return null;
      if (BlocksWindow(room, fp.mn, fp.mx, it.Max[2] - it.Min[2], false)) return null;
      busy.Add((fp.mn - new Vector2(0.03f), fp.mx + new Vector2(0.03f)));
    }
    return new PropPlacement(it.Name, new Vector3(pos, room.Plan.FloorZ - it.Min[2]), yaw, room.Plan.Name);
  }

  /// <summary>Hallways: a plant, a bench, a tray — just enough to read as lived-in.</summary>
  static void FurnishFew(LaidRoom room, PropCatalogue cat, System.Random rng, Vector2 mn, Vector2 mx,
    List<(Vector2, Vector2)> busy, List<PropPlacement> res, int n) {
    var list = cat.For("hall") ?? cat.For("reception");
    if (list == null) return;
    foreach (var s in list.Where(s => !s.IsHung && !NotFurniture.IsMatch(s.Name) && !Junk.IsMatch(s.Name) && s.AgainstWall && MathF.Min(s.Size.X, s.Size.Y) < 0.5f)
        .Take(6).OrderBy(_ => rng.Next())) {
      if (n <= 0) break;
      var p = TryWall(s, room, mn, mx, busy, rng);
      if (p != null) { res.Add(p); n--; }
    }
  }

  static (Vector2 Min, Vector2 Max) Rotated(PropStat s, float yaw) {
    var rot = Quaternion.CreateFromAxisAngle(Vector3.UnitZ, yaw);
    var fp = PropCatalogue.Footprint(Vector3.Zero, rot, s.BoxMin, s.BoxMax);
    return (fp.mn, fp.mx);
  }

  static bool Free(Vector2 a, Vector2 b, Vector2 mn, Vector2 mx, List<(Vector2, Vector2)> busy) {
    if (a.X < mn.X - 0.001f || a.Y < mn.Y - 0.001f || b.X > mx.X + 0.001f || b.Y > mx.Y + 0.001f) return false;
    foreach (var (c, d) in busy)
      if (a.X < d.X - 0.02f && b.X > c.X + 0.02f && a.Y < d.Y - 0.02f && b.Y > c.Y + 0.02f) return false;
    return true;
  }

  /// <summary>Backs an item against a wall, slides it along, and turns it to face the room.</summary>
  static PropPlacement TryWall(PropStat s, LaidRoom room, Vector2 mn, Vector2 mx,
      List<(Vector2, Vector2)> busy, System.Random rng, float? hungAt = null) {
    foreach (var (inward, _) in new[] { (Vector2.UnitX, 0), (-Vector2.UnitX, 1), (Vector2.UnitY, 2), (-Vector2.UnitY, 3) }
        .OrderBy(_ => rng.Next())) {
      // The prop's long side runs along the wall; its BACK (min Y in local space) goes to the wall.
      float facing = MathF.Atan2(inward.Y, inward.X) + s.YawQuarter * MathF.PI / 2 - MathF.PI / 2;
      var (rMin, rMax) = Rotated(s, facing);
      var size = rMax - rMin;
      bool horiz = MathF.Abs(inward.X) > 0.5f;
      float segMin = horiz ? mn.Y : mn.X, segMax = horiz ? mx.Y : mx.X;
      float along = horiz ? size.Y : size.X;
      if (segMax - segMin < along + 0.05f) continue;
      int steps = Math.Max(1, (int)((segMax - segMin - along) / 0.15f));
      int start = rng.Next(steps + 1);
      for (int k = 0; k <= steps; k++) {
        float t = segMin + ((start + k) % (steps + 1)) * (segMax - segMin - along) / Math.Max(1, steps);
        Vector2 lo, hi;
        if (horiz) {
          lo = new Vector2(inward.X > 0 ? mn.X + 0.02f : mx.X - 0.02f - size.X, t);
        } else {
          lo = new Vector2(t, inward.Y > 0 ? mn.Y + 0.02f : mx.Y - 0.02f - size.Y);
        }
        hi = lo + size;
        if (!Free(lo, hi, mn, mx, hungAt != null ? busy.Take(room.Doors.Count).ToList() : busy)) continue;
        if (BlocksWindow(room, lo, hi, hungAt != null ? s.Size.Z + hungAt.Value + 0.01f : s.Size.Z, hungAt != null)) continue;
        busy.Add((lo - new Vector2(0.03f), hi + new Vector2(0.03f)));
        var pos = lo - rMin;                       // place so the rotated box ends up at lo
        float floorZ = room.Plan.FloorZ - s.Min[2] + (hungAt ?? 0f);
        return new PropPlacement(s.Name, new Vector3(pos, floorZ), facing, room.Plan.Name, false, hungAt != null);
      }
    }
    return null;
  }

  /// <summary>A window is not a floor — refuse anything standing at one.</summary>
  static bool BlocksWindow(LaidRoom room, Vector2 a, Vector2 b, float top, bool hung) {
    foreach (var (point, inward, width, low, high) in room.Windows) {
      if (!hung && top <= low + 0.02f) continue;       // low enough to fit beneath the sill
      var side = new Vector2(-inward.Y, inward.X);
      var p = point - side * (width / 2 + 0.1f);
      var q = point + side * (width / 2 + 0.1f) + inward * 0.6f;
      var lo = Vector2.Min(p, q); var hi = Vector2.Max(p, q);
      if (a.X < hi.X && b.X > lo.X && a.Y < hi.Y && b.Y > lo.Y) return true;
    }
    return false;
  }

  static PropPlacement TryFree(PropStat s, LaidRoom room, Vector2 mn, Vector2 mx,
      List<(Vector2, Vector2)> busy, System.Random rng) {
    var centre = (mn + mx) / 2;
    for (int attempts = 0; attempts < 40; attempts++) {
      float yaw = rng.Next(4) * MathF.PI / 2;
      var (lo, hi) = Rotated(s, yaw);
      var size = hi - lo;
      float rangeX = MathF.Max(0f, (mx.X - mn.X) - size.X - 1.2f);
      float rangeY = MathF.Max(0f, (mx.Y - mn.Y) - size.Y - 1.2f);
      var p = centre + new Vector2((float)(rng.NextDouble() - 0.5) * rangeX, (float)(rng.NextDouble() - 0.5) * rangeY) - size / 2;
      var q = p + size;
      if (Free(p - new Vector2(0.45f), q + new Vector2(0.45f), mn, mx, busy)) {   // keep walking room around
        busy.Add((p - new Vector2(0.3f), q + new Vector2(0.3f)));
        var pos = p - lo;
        return new PropPlacement(s.Name, new Vector3(pos, room.Plan.FloorZ - s.Min[2]), yaw, room.Plan.Name);
      }
    }
    return null;
  }

  /// <summary>
  /// A door in every rectangular doorway of the plan: the one chosen for that opening,
  /// else the passed door, else the proper door closest to the opening's width; doorways
  /// the leaf doesn't fit stay open.
  /// </summary>
  static void PlaceDoors(InteriorLayoutResult layout, PropCatalogue cat, List<PropPlacement> res, PropStat chosen,
    Dictionary<PlanOpening, PropStat> doorFor) {
    foreach (var op in layout.Plan.Openings.Where(o => !o.Window && !o.Open
        && o.Shape == Modifiers.OpeningShape.Rectangle)) {
      PropStat stat;
      if (doorFor != null && doorFor.TryGetValue(op, out var deliberate)) {
        if (deliberate == null) continue;                      // declined everywhere
        stat = deliberate;
      } else {
        stat = chosen ?? cat.Doors.Where(ProperDoor)
          .OrderBy(s => MathF.Abs(LeafSize(s).Width - op.Width)).ThenByDescending(s => s.Count).FirstOrDefault();
      }
      if (stat == null || LeafSize(stat).Width > op.Width - 0.004f || op.Width - LeafSize(stat).Width > 0.12f) continue;
      var doorway = layout.Rooms.SelectMany(r => r.Doors)
        .FirstOrDefault(x => Vector2.Distance(x.pos, new Vector2(op.X, op.Y)) < 0.01f);
      var along = doorway.width > 0f ? doorway.dir : Vector2.UnitX;
      bool wide = stat.Size.X >= stat.Size.Y;
      float yaw = MathF.Atan2(along.Y, along.X) - MathF.PI / 2 + (wide ? 0f : MathF.PI / 2);
      var (lo, hi) = Rotated(stat, yaw);
      var offset = new Vector2(op.X, op.Y) - (lo + hi) / 2;
      float floor = op.FloorZ ?? layout.Rooms.FirstOrDefault()?.Plan.FloorZ ?? 0f;
      res.Add(new PropPlacement(stat.Name, new Vector3(offset, floor - stat.Min[2]), yaw, null, true));
    }
  }
}
