namespace WelreTo.Core.Tools;

using System.Numerics;
using WelreTo.Core.Mesh;

/// <summary>
/// Turns a drawn plan (<see cref="RoomPlanData"/>) into MLO rooms: one shell per room (floor,
/// ceiling and four walls facing in, each room drawn half the plan's gap inside its outline so
/// neighbours do not touch), the plan's openings cut through the walls they stand on, and a
/// passage for each opening: between the two rooms it joins, or from a room to the outside
/// (room -1). Everything is in plan space (metres, X right, Y up the plan, Z up); the plan's
/// origin and heading place it in the world afterwards.
/// </summary>
public static class RoomPlanBuilder
{
    public sealed class BuiltRoom
    {
        public PlanRoom Plan = null!;
        /// <summary>The shell around its own origin: the middle of its floor.</summary>
        public PolyMesh Shell = new();
        /// <summary>Where the shell's origin stands in plan space.</summary>
        public Vector3 Position;
    }

    public sealed class BuiltLink
    {
        /// <summary>The rooms joined (indices into <see cref="Result.Rooms"/>); B is -1 for the outside.</summary>
        public int A, B;
        public PlanOpening Opening = null!;
        /// <summary>The portal's four corners in plan space, bottom left, bottom right, top right, top left.</summary>
        public Vector3[] Portal = new Vector3[4];
    }

    public sealed class Result
    {
        public List<BuiltRoom> Rooms = new();
        public List<BuiltLink> Links = new();
        public List<string> Warnings = new();
    }

    /// <summary>How far from a wall (beyond half the gap) an opening may stand and still be on it.</summary>
    const float Reach = 0.2f;

    public static Result Build(RoomPlanData plan)
    {
        var r = new Result();
        float half = MathF.Max(0, plan.Gap) * 0.5f;
        var rooms = plan.Rooms;
        for (int i = 0; i < rooms.Count; i++)
        {
            var a = rooms[i];
            var size = a.Max - a.Min;
            if (size.X < 2 * half + 0.3f || size.Y < 2 * half + 0.3f || a.Height < 1f)
                r.Warnings.Add($"{a.Name} is too small to build.");
            for (int j = 0; j < i; j++)
            {
                var b = rooms[j];
                if (MathF.Abs(a.FloorZ - b.FloorZ) > 0.05f) continue;
                var lo = Vector2.Max(a.Min, b.Min); var hi = Vector2.Min(a.Max, b.Max);
                if (hi.X - lo.X > 0.05f && hi.Y - lo.Y > 0.05f) r.Warnings.Add($"{a.Name} overlaps {b.Name}.");
            }
        }

        // Which walls each opening stands on: wall 0..3 = -Y, +X, +Y, -X side of the room.
        var holes = new List<(int room, int wall, float along, PlanOpening op)>();
        foreach (var op in plan.Openings)
        {
            var on = new List<(int room, int wall, float along)>();
            for (int i = 0; i < rooms.Count; i++)
            {
                var ro = rooms[i];
                if (!op.OnFloorOf(ro)) continue;
                var mn = ro.Min; var mx = ro.Max;
                for (int w = 0; w < 4; w++)
                {
                    var (s, e) = WallLine(mn, mx, w);
                    var dir = Vector2.Normalize(e - s);
                    var rel = new Vector2(op.X, op.Y) - s;
                    float along = Vector2.Dot(rel, dir), off = MathF.Abs(rel.X * dir.Y - rel.Y * dir.X);
                    float len = Vector2.Distance(s, e);
                    if (off <= half + Reach && along >= -0.05f && along <= len + 0.05f) on.Add((i, w, along));
                }
            }
            if (on.Count == 0) { r.Warnings.Add($"An opening at ({op.X:0.0}, {op.Y:0.0}) is on no wall."); continue; }
            foreach (var (room, wall, along) in on) holes.Add((room, wall, along, op));
            var first = on[0];
            int otherAt = on.FindIndex(x => x.room != first.room);
            var (ws, we) = WallLine(rooms[first.room].Min, rooms[first.room].Max, first.wall);
            var d = Vector2.Normalize(we - ws);
            float z0 = rooms[first.room].FloorZ + op.Sill, z1 = z0 + op.Height;
            var c = new Vector2(op.X, op.Y); var hw = d * op.Width * 0.5f;
            r.Links.Add(new BuiltLink
            {
                A = first.room, B = otherAt < 0 ? -1 : on[otherAt].room, Opening = op,
                Portal = new[] { new Vector3(c - hw, z0), new Vector3(c + hw, z0), new Vector3(c + hw, z1), new Vector3(c - hw, z1) },
            });
        }

        for (int i = 0; i < rooms.Count; i++)
        {
            var ro = rooms[i];
            var mn = ro.Min + new Vector2(half); var mx = ro.Max - new Vector2(half);
            if (mx.X <= mn.X || mx.Y <= mn.Y) { mn = ro.Min; mx = ro.Max; }
            var centre = (mn + mx) * 0.5f;
            var m = new PolyMesh();
            float h = MathF.Max(ro.Height, 0.1f);
            // Floor facing up, ceiling facing down, UVs in metres.
            Quad(m, new(mn - centre, 0), new(mx.X - centre.X, mn.Y - centre.Y, 0), new(mx - centre, 0), new(mn.X - centre.X, mx.Y - centre.Y, 0));
            Quad(m, new(mn - centre, h), new(mn.X - centre.X, mx.Y - centre.Y, h), new(mx - centre, h), new(mx.X - centre.X, mn.Y - centre.Y, h));
            for (int w = 0; w < 4; w++)
            {
                var (s, e) = WallLine(mn, mx, w);
                float len = Vector2.Distance(s, e);
                var cut = holes.Where(x => x.room == i && x.wall == w).Select(x =>
                {
                    // The along-wall position was measured on the drawn outline; the shell wall
                    // starts half a gap further in.
                    float along = x.along - half;
                    float a0 = Math.Clamp(along - x.op.Width / 2, 0, len), a1 = Math.Clamp(along + x.op.Width / 2, 0, len);
                    float b0 = Math.Clamp(x.op.Sill, 0, h), b1 = Math.Clamp(x.op.Sill + x.op.Height, 0, h);
                    return (a0, a1, b0, b1);
                }).Where(x => x.a1 - x.a0 > 0.01f && x.b1 - x.b0 > 0.01f).ToList();
                Wall(m, new Vector3(s - centre, 0), new Vector3(e - centre, 0), len, h, cut);
            }
            MeshOps.WeldByDistance(m, 1e-5f);
            r.Rooms.Add(new BuiltRoom { Plan = ro, Shell = m, Position = new Vector3(centre, ro.FloorZ) });
        }
        return r;
    }

    /// <summary>A room side as a line walked counter-clockwise seen from above, so the room lies
    /// on its left: 0 the -Y side, 1 +X, 2 +Y, 3 -X.</summary>
    static (Vector2, Vector2) WallLine(Vector2 mn, Vector2 mx, int w) => w switch
    {
        0 => (mn, new Vector2(mx.X, mn.Y)),
        1 => (new Vector2(mx.X, mn.Y), mx),
        2 => (mx, new Vector2(mn.X, mx.Y)),
        _ => (new Vector2(mn.X, mx.Y), mn),
    };

    /// <summary>A wall from <paramref name="s"/> to <paramref name="e"/> (floor level), facing
    /// into the room (its left), with the rectangular holes (along-wall and height ranges) left
    /// open: the wall is split into a grid at the holes' edges and the cells outside every hole
    /// become quads.</summary>
    static void Wall(PolyMesh m, Vector3 s, Vector3 e, float len, float h, List<(float a0, float a1, float b0, float b1)> holes)
    {
        var us = new SortedSet<float> { 0, len }; var vs = new SortedSet<float> { 0, h };
        foreach (var x in holes) { us.Add(x.a0); us.Add(x.a1); vs.Add(x.b0); vs.Add(x.b1); }
        var ua = us.ToArray(); var va = vs.ToArray();
        var dir = (e - s) / MathF.Max(len, 1e-6f);
        Vector3 P(float u, float v) => s + dir * u + new Vector3(0, 0, v);
        for (int i = 0; i + 1 < ua.Length; i++)
            for (int j = 0; j + 1 < va.Length; j++)
            {
                float cu = (ua[i] + ua[i + 1]) / 2, cv = (va[j] + va[j + 1]) / 2;
                if (holes.Any(x => cu > x.a0 && cu < x.a1 && cv > x.b0 && cv < x.b1)) continue;
                // With the room on the wall's left, (up, along) winds counter-clockwise seen from
                // inside the room, so the face looks in.
                var f = Quad(m, P(ua[i], va[j]), P(ua[i], va[j + 1]), P(ua[i + 1], va[j + 1]), P(ua[i + 1], va[j]));
                f.UV[0] = new(ua[i], va[j]); f.UV[1] = new(ua[i], va[j + 1]); f.UV[2] = new(ua[i + 1], va[j + 1]); f.UV[3] = new(ua[i + 1], va[j]);
            }
    }

    static Face Quad(PolyMesh m, Vector3 a, Vector3 b, Vector3 c, Vector3 d)
    {
        int i = m.AddVertex(a), j = m.AddVertex(b), k = m.AddVertex(c), l = m.AddVertex(d);
        var f = m.AddFace(new[] { i, j, k, l });
        f.UV[0] = new(a.X, a.Y); f.UV[1] = new(b.X, b.Y); f.UV[2] = new(c.X, c.Y); f.UV[3] = new(d.X, d.Y);
        return f;
    }
}
