/*
 * Builds a room-and-portal layout for an interior from a scene. Room boxes become rooms after a
 * synthetic "limbo" room at index 0 that spans them all. Portals come from user-placed portal
 * objects, from pairing flat holes in room meshes across rooms, and from unpaired holes that face
 * outside. RoomAt drives portal side detection throughout. Problems such as adjacent rooms without
 * portals, no exit, rooms unreachable from limbo or too many rooms become text warnings, not
 * failures. Finally each portal is counted on both rooms and its corners are wound.
 */
using System.Numerics;
using WelreTo.Core.Mesh;
using WelreTo.Core.Scenes;

namespace WelreTo.Core.Gta.Export;

/// <summary>Layout verified from the scene: rooms = user boxes, interior
/// portals weld rooms, the exterior portal the outside (limbo).</summary>
public sealed class MloLayout
{
    /// <summary>
    /// Portals store indices into this list, so limbo must stay at index 0 with scene rooms after
    /// it in scene order.
    /// </summary>
    public List<MloRoom> Rooms = new();
    public List<MloPortal> Portals = new();
    public List<string> Warnings = new();

    /// <summary>
    /// A portal counts as an exit when either end is limbo (index 0).
    /// </summary>
    public int ExitPortals => Portals.Count(p => p.RoomTo == 0 || p.RoomFrom == 0);

    public static MloLayout Build(Scene scene, GtaProjectSettings settings)
    {
        var L = new MloLayout();
        var rooms = scene.Objects.Where(o => o.GtaType == GtaObjectType.MloRoom && o.Gta.Role != GtaRole.Ignore).ToList();
        var portalNames = scene.Objects.Where(o => o.GtaType == GtaObjectType.Portal && o.Gta.Role != GtaRole.Ignore).ToList();

        // Inverted bounds let the first union replace them, so limbo ends up as the union of all
        // room boxes.
        var limbo = new MloRoom { Name = "limbo", Min = new(float.MaxValue), Max = new(float.MinValue) };
        L.Rooms.Add(limbo);
        foreach (var o in rooms)
        {
            var (mn, mx) = o.WorldBounds();
            // The name is made unique against names already added, "limbo" included.
            L.Rooms.Add(new MloRoom
            {
                Name = SafeRoomName(o.Name, L.Rooms.Select(r => r.Name)),
                Source = o, Min = mn, Max = mx,
                Timecycle = o.Gta.RoomTimecycle ?? "",
                Flags = o.Gta.RoomFlags,
            });
            limbo.Min = Vector3.Min(limbo.Min, mn);
            limbo.Max = Vector3.Max(limbo.Max, mx);
        }
        // With no room objects only limbo remains; its still-inverted bounds are reset to zero and
        // the layout returns with no portals or warnings.
        if (L.Rooms.Count == 1)
        {
            limbo.Min = limbo.Max = Vector3.Zero;
            return L;
        }

        // 1) portals the user drew
        foreach (var o in portalNames)
        {
            var (mn, mx) = o.WorldBounds();
            // The portal plane is perpendicular to the object's thinnest extent, placed at its
            // middle.
            int ax = ThinAxis(mn, mx);
            float coord = (mn[ax] + mx[ax]) * 0.5f;
            var p = MakePortal(ax, coord, mn, mx);
            // the rooms: detected by probing a hair beyond the gap, the two sides of the wall
            var inside = (mn + mx) * 0.5f;
            var off = new Vector3();
            // Probes sit half the max gap plus 0.25 from the centre. With a gap of 0.5, each probe
            // lands 0.5 to either side, clearing the wall gap and landing inside the rooms beyond.
            off[ax] = settings.PortalMaxGap * 0.5f + 0.25f;
            // Equal results cover both probes outside, or both in the same room.
            int r1 = L.RoomAt(inside - off), r2 = L.RoomAt(inside + off);
            if (r1 == r2)
            {
                L.Warnings.Add($"Portal '{o.Name}' does not stand between two rooms (or a room and the outside).");
                continue;
            }
            // When one side is outside, the room side becomes RoomFrom and RoomTo is 0; otherwise
            // r1 is from and r2 is to.
            p.RoomFrom = r1 == 0 ? r2 : r1;
            p.RoomTo = r1 == 0 ? 0 : r2;
            p.Flags = o.Gta.PortalFlags;
            p.Origin = "manual: " + o.Name;
            L.Portals.Add(p);
        }

        // 2) interior openings of the cut rooms
        var openings = new List<Opening>();
        // Starts at 1 because limbo has no Source.
        for (int ri = 1; ri < L.Rooms.Count; ri++)
        {
            var src = L.Rooms[ri].Source!;
            var evaled = src.Evaluated() ?? src.Mesh;
            var loops = BorderLoops(evaled);
            foreach (var loop in loops)
            {
                var Mt = src.World;
                var mn = new Vector3(float.MaxValue);
                var mx = new Vector3(float.MinValue);
                // Loop vertices are taken to world space with the object's matrix before bounding.
                foreach (int vi in loop) { var v = Vector3.Transform(evaled.Verts[vi], Mt); mn = Vector3.Min(mn, v); mx = Vector3.Max(mx, v); }
                int ax = ThinAxis(mn, mx);
                var ext = mx - mn;
                float a = ext[(ax + 1) % 3], b = ext[(ax + 2) % 3];
                if (a < 0.30f || b < 0.30f) continue; // too small
                // Thickness beyond a quarter of the smaller side rejects the hole. A 1 x 2 m hole
                // 0.3 thick fails, since 0.3 > 0.25.
                if (ext[ax] > 0.25f * Math.Min(a, b)) { L.Warnings.Add($"Room '{src.Name}' has an opening that is not flat; add a Portal object there."); continue; }
                openings.Add(new Opening { Room = ri, Axis = ax, Coord = (mn[ax] + mx[ax]) * 0.5f, Min = mn, Max = mx });
            }
        }
        // pair them between rooms
        foreach (var o in openings)
        {
            // Pairing is greedy: each unused opening takes its best-scoring unused partner, so
            // earlier openings choose first.
            if (o.Used) continue;
            Opening? best = null;
            float bestScore = 0;
            foreach (var p in openings)
            {
                // A partner must belong to another room and lie on the same axis.
                if (p == o || p.Used || p.Room == o.Room || p.Axis != o.Axis) continue;
                if (MathF.Abs(o.Coord - p.Coord) > settings.PortalMaxGap) continue;
                float ov = Overlap2D(o, p);
                if (ov > bestScore) { bestScore = ov; best = p; }
            }
            // An opening already covered by a portal, such as a manual one, is consumed without
            // creating a new portal.
            if (L.PortalExists(o)) { o.Used = true; continue; }
            if (best == null) continue;
            best.Used = o.Used = true;
            var mn = Vector3.Min(o.Min, best.Min);
            var mx = Vector3.Max(o.Max, best.Max);
            // The portal spans both openings' combined bounds, on the plane midway between them.
            var p2 = MakePortal(o.Axis, (o.Coord + best.Coord) * 0.5f, mn, mx);
            p2.RoomFrom = o.Room; p2.RoomTo = best.Room; p2.Origin = "auto";
            L.Portals.Add(p2);
        }
        // small openings facing outside = exterior portals (the entrances)
        foreach (var o in openings.Where(o => !o.Used))
        {
            // Remaining openings already covered by a portal are skipped.
            if (L.PortalExists(o)) continue;
            var c = (o.Min + o.Max) * 0.5f;
            var outDir = new Vector3();
            outDir[o.Axis] = 1;
            var srcName = L.Rooms[o.Room].Name;
            // probe the doorway in the other direction too: its sign is not always the outward one
            var room = L.Rooms[o.Room];
            // If a point 0.3 along +axis is inside the room (shrunk by 0.01), outside lies the
            // other way, so the direction flips.
            if (room.Contains(c + outDir * 0.3f, -0.01f)) outDir = -outDir;
            int other = 0; float dist = 0;
            // look where the doorway leads: just past the opening, outside
            for (float d = 0.1f; d <= 3.0f; d += 0.1f)
            {
                // Steps 0.1 m out to 3.0 m and stops at the first room that is not the opening's
                // own.
                int r = L.RoomAt(c + outDir * d);
                if (r != 0 && r != o.Room) { other = r; dist = d; break; }
            }
            // Any room found within 3 m means this is not an entrance: a warning is added and no
            // portal is made.
            if (other != 0)
            {
                if (dist > settings.PortalMaxGap)
                    L.Warnings.Add($"The doorway of '{srcName}' faces '{L.Rooms[other].Name}' {dist:0.0} m away: more than the portal max gap ({settings.PortalMaxGap:0.0} m). Bring the rooms closer or raise the max gap.");
                else
                    L.Warnings.Add($"The doorway of '{srcName}' faces '{L.Rooms[other].Name}' but that room has no opening there: cut the doorway in both boxes.");
                continue;
            }
            var p2 = MakePortal(o.Axis, o.Coord, o.Min, o.Max);
            p2.RoomFrom = o.Room; p2.RoomTo = 0; p2.Origin = "auto (exterior)";
            L.Portals.Add(p2);
        }

        // diagnostics
        for (int i = 1; i < L.Rooms.Count; i++)
            for (int j = i + 1; j < L.Rooms.Count; j++)
            {
                // Only box pairs that face each other within the max gap are checked.
                if (!Adjacent(L.Rooms[i], L.Rooms[j], settings.PortalMaxGap)) continue;
                // A portal in either direction satisfies the pair.
                if (L.Portals.Any(p => (p.RoomFrom == i && p.RoomTo == j) || (p.RoomFrom == j && p.RoomTo == i))) continue;
                L.Warnings.Add($"Rooms '{L.Rooms[i].Name}' and '{L.Rooms[j].Name}' are next to each other but have no opening between them: cut a doorway in both boxes or add a Portal object.");
            }
        if (L.ExitPortals == 0)
            L.Warnings.Add("The MLO has no portal to the outside: the interior will not show from the street. Cut the entrance in a room box or add a Portal object.");
        // every room must be reachable from outside: a room not linked to limbo is simply never rendered
        var reach = new HashSet<int> { 0 };
        // Flood fill from limbo: a portal with exactly one reached end adds the other. Passes
        // repeat until one adds nothing, so chains like 0-1, 1-2 settle in any order.
        bool grew = true;
        while (grew)
        {
            grew = false;
            foreach (var p in L.Portals)
                if (reach.Contains(p.RoomFrom) != reach.Contains(p.RoomTo))
                {
                    reach.Add(p.RoomFrom); reach.Add(p.RoomTo); grew = true;
                }
        }
        for (int i = 1; i < L.Rooms.Count; i++)
            if (!reach.Contains(i))
                L.Warnings.Add($"Room '{L.Rooms[i].Name}' is not linked to the outside by any portal: it will be invisible in game. Add a Portal object to the outside (limbo).");
        // Limbo takes index 0, so more than 32 entries means more than 31 real rooms.
        if (L.Rooms.Count > 32) L.Warnings.Add($"{L.Rooms.Count - 1} rooms: collision RoomID only goes up to 31.");

        // portal counts + orientation (corners wound so the normal points away from the from-room)
        foreach (var p in L.Portals)
        {
            // Both ends are counted, limbo included.
            L.Rooms[p.RoomFrom].PortalCount++;
            L.Rooms[p.RoomTo].PortalCount++;
            L.OrientPortal(p);
        }
        return L;
    }

    /// <summary>
    /// The normal comes from the corner edges, and pc is the diagonal midpoint. If the normal
    /// points toward the from-room's box centre, swapping corners 1 and 3 reverses the winding
    /// while keeping corner 0.
    /// </summary>
    void OrientPortal(MloPortal p)
    {
        var c = p.Corners;
        var n = Vector3.Cross(c[1] - c[0], c[2] - c[0]);
        var pc = (c[0] + c[2]) * 0.5f;
        var inside = (Rooms[p.RoomFrom].Min + Rooms[p.RoomFrom].Max) * 0.5f;
        if (Vector3.Dot(n, pc - inside) < 0)
            p.Corners = new[] { c[0], c[3], c[2], c[1] };
    }

    /// <summary>
    /// An opening matches a portal touching its room when the opening's centre lies inside the
    /// portal's corner box padded by 0.6 m on every axis.
    /// </summary>
    private bool PortalExists(Opening o) =>
        Portals.Any(p =>
        {
            if (p.RoomFrom != o.Room && p.RoomTo != o.Room) return false;
            var pmn = Vector3.Min(Vector3.Min(p.Corners[0], p.Corners[1]), Vector3.Min(p.Corners[2], p.Corners[3]));
            var pmx = Vector3.Max(Vector3.Max(p.Corners[0], p.Corners[1]), Vector3.Max(p.Corners[2], p.Corners[3]));
            var c = (o.Min + o.Max) * 0.5f;
            return c.X >= pmn.X - 0.6f && c.Y >= pmn.Y - 0.6f && c.Z >= pmn.Z - 0.6f
                && c.X <= pmx.X + 0.6f && c.Y <= pmx.Y + 0.6f && c.Z <= pmx.Z + 0.6f;
        });

    /// <summary>Smallest room containing p (nested rooms), 0 = outside.</summary>
    public int RoomAt(Vector3 p)
    {
        // Containment uses a 0.05 tolerance; with equal volumes the lower index wins, since the
        // comparison is strict.
        int best = 0; float vol = float.MaxValue;
        for (int i = 1; i < Rooms.Count; i++)
            if (Rooms[i].Contains(p, 0.05f) && Rooms[i].Volume < vol) { vol = Rooms[i].Volume; best = i; }
        return best;
    }

    /// <summary>The room that should own a collision polygon: contains its
    /// centroid, or nearest within a small distance (windows, floors...).</summary>
    public int RoomForCollision(Vector3 p)
    {
        // Falls back to the nearest room at distance under 1.0; beyond that the result is 0
        // (outside).
        int r = RoomAt(p);
        if (r != 0) return r;
        int best = 0; float bestd = 1.0f;
        for (int i = 1; i < Rooms.Count; i++)
        {
            float d = Rooms[i].Distance(p);
            if (d < bestd) { bestd = d; best = i; }
        }
        return best;
    }

    /// <summary>
    /// Per axis, gapA is the separation of the boxes (negative when they overlap). It must lie
    /// between -0.01 and gap, and the overlap on both other axes must exceed 0.5.
    /// </summary>
    private static bool Adjacent(MloRoom a, MloRoom b, float gap)
    {
        for (int ax = 0; ax < 3; ax++)
        {
            float gapA = Math.Max(b.Min[ax] - a.Max[ax], a.Min[ax] - b.Max[ax]);
            if (gapA < -0.01f || gapA > gap) continue;
            int t1 = (ax + 1) % 3, t2 = (ax + 2) % 3;
            float ox = Math.Min(a.Max[t1], b.Max[t1]) - Math.Max(a.Min[t1], b.Min[t1]);
            float oy = Math.Min(a.Max[t2], b.Max[t2]) - Math.Max(a.Min[t2], b.Min[t2]);
            if (ox > 0.5f && oy > 0.5f) return true;
        }
        return false;
    }

    private static float Overlap2D(Opening a, Opening b)
    {
        int t1 = (a.Axis + 1) % 3, t2 = (a.Axis + 2) % 3;
        float ox = Math.Min(a.Max[t1], b.Max[t1]) - Math.Max(a.Min[t1], b.Min[t1]);
        float oy = Math.Min(a.Max[t2], b.Max[t2]) - Math.Max(a.Min[t2], b.Min[t2]);
        if (ox <= 0 || oy <= 0) return 0;
        float inter = ox * oy;
        float aa = (a.Max[t1] - a.Min[t1]) * (a.Max[t2] - a.Min[t2]);
        float bb = (b.Max[t1] - b.Min[t1]) * (b.Max[t2] - b.Min[t2]);
        // Intersection over the smaller area, guarded against zero. A 1 x 2 door fully inside a 1
        // x 2.2 one gives 2 / 2 = 1; ratios of 0.25 or less return 0.
        float r = inter / Math.Max(1e-6f, Math.Min(aa, bb));
        return r > 0.25f ? r : 0;
    }

    /// <summary>
    /// A hole in one room's mesh: room index, thin axis, plane coordinate and world bounds. Used
    /// marks it as paired or consumed.
    /// </summary>
    sealed class Opening
    {
        public int Room, Axis;
        public float Coord;
        public Vector3 Min, Max;
        public bool Used;
    }

    static int ThinAxis(Vector3 mn, Vector3 mx)
    {
        var e = mx - mn;
        // Ties favour X, then Y.
        if (e.X <= e.Y && e.X <= e.Z) return 0;
        return e.Y <= e.Z ? 1 : 2;
    }

    static MloPortal MakePortal(int axis, float coord, Vector3 mn, Vector3 mx)
    {
        // The in-plane axes are v = Y for a Z portal, else Z, and u is the remaining axis since
        // the axes sum to 3. Axis 0 gives u=1, v=2.
        int v = axis == 2 ? 1 : 2, u = 3 - axis - v;
        Vector3 P(float uu, float vv)
        {
            var q = new Vector3();
            q[axis] = coord; q[u] = uu; q[v] = vv;
            return q;
        }
        // Corners run (max u, min v), (max u, max v), (min u, max v), (min u, min v) on the plane
        // at coord.
        return new MloPortal
        {
            Corners = new[] { P(mx[u], mn[v]), P(mx[u], mx[v]), P(mn[u], mx[v]), P(mn[u], mn[v]) },
        };
    }

    // ---------- mesh borders ----------

    /// <summary>The open boundary loops of an open mesh: the rims of its holes.</summary>
    public static List<List<int>> BorderLoops(PolyMesh m)
    {
        // directed boundary edges keeping the face winding
        var next = new Dictionary<int, List<int>>();
        foreach (var (e, fs) in m.BuildEdgeMap())
        {
            // Only edges with exactly one face are boundary edges.
            if (fs.Count != 1) continue;
            var f = m.Faces[fs[0]];
            int i = Array.IndexOf(f.V, e.A);
            // Stores the edge in its face's direction, so every loop is traced with consistent
            // winding.
            bool forward = f.V[(i + 1) % f.V.Length] == e.B;
            int a = forward ? e.A : e.B, b = forward ? e.B : e.A;
            // A vertex can have several outgoing boundary edges where holes touch.
            if (!next.TryGetValue(a, out var l)) next[a] = l = new();
            l.Add(b);
        }
        var loops = new List<List<int>>();
        var used = new HashSet<(int, int)>();
        foreach (int s in next.Keys.ToList())
            foreach (int t in next[s])
            {
                // Each directed edge is used once, so each loop is found once.
                if (used.Contains((s, t))) continue;
                var loop = new List<int> { s };
                int cur = t;
                used.Add((s, t));
                int guard = 0;
                // Walks until back at the start, capped at 100,000 steps.
                while (cur != s && guard++ < 100_000)
                {
                    loop.Add(cur);
                    // A dead end stops the walk; the partial loop is still kept if it has 3 or
                    // more vertices.
                    if (!next.TryGetValue(cur, out var outs)) break;
                    int nx = -1;
                    foreach (int n in outs) if (!used.Contains((cur, n))) { nx = n; break; }
                    if (nx < 0) break;
                    used.Add((cur, nx));
                    cur = nx;
                }
                if (loop.Count >= 3) loops.Add(loop);
            }
        return loops;
    }

    static string SafeRoomName(string n, IEnumerable<string> existing)
    {
        // If the cleaned name is taken, suffixes _2, _3 and so on are tried until one is free.
        string baseName = TextureBank.SafeName(n);
        var set = new HashSet<string>(existing);
        if (!set.Contains(baseName)) return baseName;
        int i = 2;
        while (set.Contains($"{baseName}_{i}")) i++;
        return $"{baseName}_{i}";
    }
}
