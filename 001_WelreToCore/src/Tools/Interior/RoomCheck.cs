using System.Numerics;

namespace WelreTo.Core.Tools.Interior;

/// <summary>
/// How livable a furnished room is: on a 10 cm floor grid, the floor pieces block their
/// footprint, a person (25 cm round) walks in from the doors, and each piece counts as usable
/// when a walkable cell lies in front of it (or beside it, when its front is unknown).
/// </summary>
public sealed class RoomCheck
{
    const float Cell = 0.1f, Body = 0.25f, Reach = 0.5f;

    /// <summary>Pieces that must be walked up to, and how many of them can be.</summary>
    public int Needing, Usable;
    /// <summary>Share of the free floor reachable from the first door, 0..1.</summary>
    public float Reachable;
    /// <summary>Every door of the room reaches every other.</summary>
    public bool DoorsLinked = true;
    public List<string> Problems = new();

    /// <summary>Higher is better: reachable floor, usable pieces and linked doors.</summary>
    public float Score => Reachable + (Needing == 0 ? 1f : (float)Usable / Needing) + (DoorsLinked ? 1f : 0f);

    public static RoomCheck Run(LaidRoom room, Vector2 mn, Vector2 mx, IEnumerable<PropPlacement> placed,
        Func<string, PropStat?> statOf, PropProfiles? profiles)
    {
        var res = new RoomCheck();
        int nx = Math.Max(1, (int)MathF.Ceiling((mx.X - mn.X) / Cell)), ny = Math.Max(1, (int)MathF.Ceiling((mx.Y - mn.Y) / Cell));
        var blocked = new bool[nx, ny];
        Vector2 Centre(int x, int y) => mn + new Vector2((x + 0.5f) * Cell, (y + 0.5f) * Cell);
        var pieces = new List<(PropPlacement P, Vector2 Lo, Vector2 Hi, Vector2? Front)>();
        foreach (var p in placed)
        {
            if (p.Hung || p.Door) continue;
            var s = statOf(p.Archetype);
            if (s == null) continue;
            var fp = PropCatalogue.Footprint(p.Position, Quaternion.CreateFromAxisAngle(Vector3.UnitZ, p.Yaw), s.BoxMin, s.BoxMax);
            Vector2? front = profiles?.Get(p.Archetype)?.FrontAxis is { } axis
                ? Vector2.Transform(PropProfile.AxisVector(axis), Matrix3x2.CreateRotation(p.Yaw)) : null;
            pieces.Add((p, fp.mn, fp.mx, front));
            // A walker's body keeps clear of every piece.
            for (int x = 0; x < nx; x++)
                for (int y = 0; y < ny; y++)
                {
                    var c = Centre(x, y);
                    if (c.X > fp.mn.X - Body && c.X < fp.mx.X + Body && c.Y > fp.mn.Y - Body && c.Y < fp.mx.Y + Body) blocked[x, y] = true;
                }
        }
        // The walk starts a step inside each door.
        var starts = room.Doors.Select(d =>
        {
            var at = d.pos + (d.dir.LengthSquared() > 1e-6f ? Vector2.Normalize(d.dir) : Vector2.Zero) * (Body + Cell);
            return (X: Math.Clamp((int)((at.X - mn.X) / Cell), 0, nx - 1), Y: Math.Clamp((int)((at.Y - mn.Y) / Cell), 0, ny - 1));
        }).ToList();
        var reach = new bool[nx, ny];
        if (starts.Count == 0)
        {
            // No door: walk from the freest cell, the middle if it is free.
            var mid = (X: nx / 2, Y: ny / 2);
            if (!blocked[mid.X, mid.Y]) starts.Add(mid);
        }
        var queue = new Queue<(int X, int Y)>();
        if (starts.Count > 0 && !blocked[starts[0].X, starts[0].Y]) { reach[starts[0].X, starts[0].Y] = true; queue.Enqueue(starts[0]); }
        while (queue.Count > 0)
        {
            var (x, y) = queue.Dequeue();
            foreach (var (dx, dy) in new[] { (1, 0), (-1, 0), (0, 1), (0, -1) })
            {
                int xx = x + dx, yy = y + dy;
                if (xx < 0 || yy < 0 || xx >= nx || yy >= ny || blocked[xx, yy] || reach[xx, yy]) continue;
                reach[xx, yy] = true; queue.Enqueue((xx, yy));
            }
        }
        int free = 0, got = 0;
        for (int x = 0; x < nx; x++) for (int y = 0; y < ny; y++) if (!blocked[x, y]) { free++; if (reach[x, y]) got++; }
        res.Reachable = free == 0 ? 0f : (float)got / free;
        if (starts.Count > 0 && starts.Any(s => !reach[s.X, s.Y]))
        {
            res.DoorsLinked = false;
            res.Problems.Add("a door is cut off");
        }
        foreach (var (p, lo, hi, front) in pieces)
        {
            res.Needing++;
            bool ok = false;
            for (int x = 0; x < nx && !ok; x++)
                for (int y = 0; y < ny && !ok; y++)
                {
                    if (!reach[x, y]) continue;
                    var c = Centre(x, y);
                    var near = Vector2.Clamp(c, lo, hi);
                    if (Vector2.Distance(c, near) > Body + Reach) continue;
                    var mid = (lo + hi) / 2;
                    ok = front is not { } f || Vector2.Dot(c - mid, f) > 0;
                }
            if (ok) res.Usable++;
            else res.Problems.Add(p.Archetype + " cannot be walked up to");
        }
        return res;
    }
}
