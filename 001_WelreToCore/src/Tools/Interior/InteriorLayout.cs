using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace WelreTo.Core.Tools.Interior;

public sealed class LaidRoom
{
    public string Type => Request?.Type ?? "hall";

    public RoomRequest Request;
    public PlanRoom Plan;
    public System.Numerics.Vector2 Min => Plan.Min;
    public System.Numerics.Vector2 Max => Plan.Max;

    public readonly List<(Vector2 pos, Vector2 dir, float width)> Doors = new();
    public readonly List<(Vector2 pos, Vector2 dir, float width, float sill, float top)> Windows = new();
}

public sealed class FloorSpec
{
    public float FloorZ;
    public float Rise;
    public float StairHeight;
    public bool StairAtStart;
    public float? MainW;
    public float? MaxMainW;
    public bool Street = true;
    public bool MakeStairRoom = true;
    public bool? Single;
    public int StairRow = 1;
    public RoomRequest EndRoom;
    public float EndLength;

    public const float StairWidth = 2.4f;
    public const float StairDoor = 0.7f;
    public const float StairDoorOffset = 0.38f;

    public FloorSpec Clone() => (FloorSpec)MemberwiseClone();
}

public sealed class InteriorLayoutResult
{
    public RoomPlanData Plan = new();
    public readonly List<LaidRoom> Rooms = new();
    public readonly List<string> Notes = new();

    public PlanStair Stair;
    public float MainW;
    public float StairX;
    public bool Single;
    public int StairRow;
    public float Width;
    public float Depth;
}

public static class InteriorLayout
{
    public const float CorridorWidth = 1.6f;
    public const float DoorWidth = 0.95f;
    public const float WideDoor = 1.6f;
    public const float DoorHeight = 2.3f;

    public const float MinRoomWidth = 2.0f;

    /// <summary>
    /// Lays out a floor fitted to a measured building. An end room given by the floor takes
    /// the far end of the footprint and opens onto the hall beside it; rooms that end up too
    /// narrow for their use are dropped from the brief, from the last, until the rest fit.
    /// </summary>
    public static InteriorLayoutResult BuildFitted(InteriorBrief brief, Vector2? footprint,
        int seed = 1, bool keepAxis = false, FloorSpec floor = null)
    {
        var endRoom = floor?.EndRoom;
        if (endRoom != null && floor.EndLength > InteriorLayout.MinRoomWidth && footprint is { } fp)
        {
            var length = fp.X - floor.EndLength;
            // A wing is added only when it is more than 2 m long and leaves more than 6 m for the
            // rest. Otherwise the whole footprint is laid out as normal.
            if (length > 6f)
            {
                var f0 = floor.Clone();
                f0.EndRoom = null;
                // The recursive call clears EndRoom so it lays out only the part before the wing
                // and cannot recurse again.
                var result = BuildFitted(brief, new Vector2(length, fp.Y), seed, true, f0);

                var x0 = length;
                var y1 = fp.Y;
                // Matches the wing's height to the first laid room, or to 3 m when nothing was
                // laid.
                var h = result.Plan.Rooms.Count > 0 ? result.Plan.Rooms[0].Height : 3f;
                var wingPlan = new PlanRoom
                {
                    Name = InteriorLayout.Safe(endRoom.Name), X0 = x0, Y0 = 0, X1 = fp.X, Y1 = y1,
                    Height = h, FloorZ = floor.FloorZ,
                };
                var wing = new LaidRoom { Request = endRoom, Plan = wingPlan };

                // The door to the wing opens from the hall that ends at its wall, centred on it.
                var hall = result.Rooms.FirstOrDefault(r => r.Type == "hall" && MathF.Abs(r.Max.X - x0) < 0.05f);
                // Without a hall ending at the wing wall, the door hangs off the door room,
                // centred on the footprint depth.
                var owner = hall ?? result.Rooms[0];
                var at0 = new Vector2(x0, hall != null ? (hall.Min.Y + hall.Max.Y) / 2f : y1 / 2f);
                // Keeps 0.45 m of wall beside the door. A 1.6 m corridor gives min(0.95, 1.15) =
                // 0.95.
                var w = MathF.Min(InteriorLayout.DoorWidth, (hall != null ? hall.Max.Y - hall.Min.Y : y1) - 0.45f);

                result.Plan.Rooms.Add(wingPlan);
                result.Rooms.Add(wing);
                result.Plan.Openings.Add(new PlanOpening { X = at0.X, Y = at0.Y, Width = w,
                    Height = MathF.Min(InteriorLayout.DoorHeight, h - 0.3f), FloorZ = floor.FloorZ });
                owner.Doors.Add((at0, -Vector2.UnitX, w));
                wing.Doors.Add((at0, Vector2.UnitX, w));
                // Windows laid on the wall shared with the wing would open into it, so they are
                // taken off; the wing gets windows of its own.
                foreach (var lr in result.Rooms) lr.Windows.RemoveAll(wd => MathF.Abs(wd.pos.X - x0) < 0.01f);
                result.Plan.Openings.RemoveAll(o => Math.Abs(o.X - x0) < 0.01 && o.Sill > 0);
                var wingRes = new InteriorLayoutResult();
                wingRes.Rooms.Add(wing);
                AddWindows(wingRes, brief, fp.X, y1, h, floor.FloorZ);
                result.Plan.Openings.AddRange(wingRes.Plan.Openings);
                // The reported width covers the wing as well.
                result.Width = fp.X;
                return result;
            }
        }

        var built = Build(brief, footprint, seed, keepAxis, floor);
        if (footprint == null) return built;

        // Drop rooms from the end of the brief until every laid room is wide enough for its use.
        while (brief.Rooms.Count > 1 && built.Rooms.Any(r => r.Type != "hall"
            && MathF.Min(r.Max.X - r.Min.X, r.Max.Y - r.Min.Y) < MinWidthFor(r.Type) - 0.05f))
        {
            // Only rooms the user did not ask for are dropped, and never the door room. If every
            // other room was asked for, the last one goes. This call removes from the caller's
            // brief itself.
            var i = brief.Rooms.FindLastIndex(r => r != null && !r.Asked && !ReferenceEquals(r, brief.Rooms[0]));
            // The loop condition keeps Count at 2 or more, so this fallback index is at least 1
            // and the door room survives.
            if (i < 1) i = brief.Rooms.Count - 1;
            var left = brief.Rooms[i];
            brief.Rooms.RemoveAt(i);
            brief.Notes.Add(left?.Name + " left out: not enough room in the building");
            // Each pass rebuilds from scratch with the same seed. Widths are shared again across
            // the shorter list, so the check above is made against a fresh layout.
            built = Build(brief, footprint, seed, keepAxis, floor);
        }
        return built;
    }

    /// <summary>
    /// The narrowest a room can be and still work as what it is named: a living room
    /// keeps its sofa, a bathroom the basin and the shower. Below this width the space
    /// breaks and the room is left off rather than shipped as corridor-wide nothing.
    /// </summary>
    public static float MinWidthFor(string type) => type switch
    {
        "living" or "lounge" => 3.0f,
        "dining" or "bedroom" => 2.7f,
        "office" or "kitchen" => 2.4f,
        "bathroom" => 1.8f,
        "toilet" or "closet" or "storage" or "laundry" => 1.1f,
        _ => 2.0f,
    };

    /// <param name="footprint">
    /// The measured outline to fit, axis-aligned. Unless keepAxis is set, the plan is turned
    /// to run along the longer side and that is reported in the notes. Null sizes the plan
    /// from the requested areas.
    /// </param>
    public static InteriorLayoutResult Build(InteriorBrief brief, Vector2? footprint = null, int seed = 1, bool keepAxis = false, FloorSpec floor = null)
    {
        var stairHere = floor != null && floor.Rise > 0f;
        var stairLen = stairHere ? PlanStair.LengthFor(floor.Rise, InteriorLayout.CorridorWidth) : 0f;
        var stairHall = stairHere ? PlanStair.LengthFor(floor.Rise, 1f) : 0f;
        var stairReserve = stairLen;
        var stairDesk = false;

        var res = new InteriorLayoutResult();
        // Null requests are skipped. An empty brief still yields a single living room, so rooms[0]
        // below always exists.
        var rooms = brief.Rooms.Where(r => r != null).ToList();
        if (rooms.Count == 0) rooms.Add(new RoomRequest { Type = "living", Name = "living" });

        // A missing style gives 3 m, and any value is held between 2.6 and 8 m.
        var h = Math.Clamp(brief.Style?.CeilingHeight ?? 3.0f, 2.6f, 8f);
        var door = rooms[0];
        var rest = rooms.Skip(1).ToList();
        var mainArea = door.EffectiveArea;

        // Everyone else in two rows, one either side of the corridor.
        var rowArea = rest.Sum(r => r.EffectiveArea);
        // Row depth comes from the average room area. For an average of 16 m², sqrt(16) * 1.05 =
        // 4.2 m, within 2.6 to 6.5.
        var rowDepth = rest.Count == 0 ? 0f
            : Math.Clamp(MathF.Sqrt(rest.Average(r => r.EffectiveArea)) * 1.05f, 2.6f, 6.5f);
        // With rows, the depth is both rows plus the corridor, for example 2 * 4.2 + 1.6 = 10 m.
        var depthAxis = rest.Count == 0 ? MathF.Max(4f, MathF.Sqrt(mainArea / 1.4f))
            : 2f * rowDepth + InteriorLayout.CorridorWidth;
        var mainLen = mainArea / depthAxis;
        var sideLen = rest.Count == 0 ? 0f : rowArea / (2f * rowDepth);
        var single = false;

        // A wider street door for rooms that take crowds or cars.
        var wide = door.Type == "club" || door.Type == "garage" || door.Type == "gym" || door.Type == "dining" || door.Type == "reception";

        if (footprint is { X: > 3, Y: > 3 } fp)
        {
            // The plan's X is always the longer side unless keepAxis is set.
            var turned = fp.X >= fp.Y || keepAxis ? fp : new Vector2(fp.Y, fp.X);
            if (fp.X < fp.Y && !keepAxis)
                res.Notes.Add("The building is longer along Y: the plan is turned to follow it.");
            depthAxis = turned.Y;
            rowDepth = rest.Count == 0 ? 0f : (depthAxis - InteriorLayout.CorridorWidth) / 2f;
            // One row is used when some room needs more than half the depth left over by the
            // corridor. This only happens if one row would still be at least 2.4 m deep.
            if (rest.Count > 0 && rest.Any(r => InteriorLayout.MinWidthFor(r.Type) > rowDepth + 0.05f)
                && depthAxis - InteriorLayout.CorridorWidth >= 2.4f)
            {
                single = true;
                rowDepth = depthAxis - InteriorLayout.CorridorWidth;
                res.Notes.Add("The building is narrow: one row of rooms along the corridor.");
            }

            // The caller may decide between one row and two.
            var twoSided = floor?.Single;
            if (twoSided != null && rest.Count > 0)
            {
                single = twoSided.Value;
                rowDepth = single ? depthAxis - InteriorLayout.CorridorWidth : (depthAxis - InteriorLayout.CorridorWidth) / 2f;
            }

            mainLen = mainArea / depthAxis;
            // The floor of 1 m keeps the division finite when the footprint leaves almost no depth
            // for rows.
            sideLen = rest.Count == 0 ? 0f : rowArea / ((single ? 1 : 2) * MathF.Max(rowDepth, 1f));
            if (stairHere && rest.Count > 0 && rowDepth >= stairHall + 0.05f)
            {
                // A row at least as deep as the cross flight takes the stair across it, which
                // needs only a 2.4 m strip of row length.
                stairDesk = true;
                stairReserve = FloorSpec.StairWidth;
            }
            // In two rows the stair takes length from only one of them, so half its length is held
            // back from the shared total.
            var reserve = stairReserve > 0 && rest.Count > 0 ? (single ? stairReserve : stairReserve / 2f) : 0f;
            // Fits the estimated lengths to the footprint. With 20 m, a reserve of 1.2 and 10 m of
            // estimate, both are scaled by 1.88.
            var scale = (turned.X - reserve) / MathF.Max(0.1f, mainLen + sideLen);
            mainLen = scale * mainLen;
            sideLen = scale * sideLen;
        }
        if (footprint == null) mainLen = MathF.Max(mainLen, MathF.Min(depthAxis * 0.6f, 7f));
        mainLen = MathF.Max(mainLen, 3f);
        // With a footprint, the side rows take whatever length the door room leaves, never less
        // than 2 m.
        if (footprint is { X: > 3, Y: > 3 } fl && rest.Count > 0)
        {
            var along = fl.X >= fl.Y || keepAxis ? fl.X : fl.Y;
            sideLen = MathF.Max(2f, along - mainLen);
            if (mainLen + sideLen > along) mainLen = MathF.Max(2.5f, along - sideLen);
        }

        // A stair either runs along its row beside the corridor, or, where the row is deep
        // enough, across it.
        var stairW = FloorSpec.StairWidth;
        var len = footprint is { X: > 3, Y: > 3 } fs ? (fs.X >= fs.Y || keepAxis ? fs.X : fs.Y) : mainLen + sideLen;
        // A floor with only a door room and a stair still gets one row, which holds nothing but
        // the stair.
        if (stairReserve > 0 && rest.Count == 0)
        {
            single = true;
            rowDepth = depthAxis - InteriorLayout.CorridorWidth;
            if (rowDepth >= stairHall + 0.05f) { stairDesk = true; stairReserve = FloorSpec.StairWidth; }
            mainLen = MathF.Max(3f, len - stairReserve - 0.2f);
            sideLen = len - mainLen;
        }
        // A fixed MainW wins over MaxMainW, because it is applied after it.
        if (stairReserve > 0 && floor.MaxMainW is { } mmw && mainLen > mmw) { mainLen = MathF.Max(3f, mmw); sideLen = MathF.Max(0f, len - mainLen); }
        if (stairReserve > 0 && floor.MainW is { } mw) { mainLen = mw; sideLen = MathF.Max(0f, len - mainLen); }
        // Row 0 lies below the corridor, row 1 above it; a single row is always row 1.
        var stairRow = single ? 1 : Math.Clamp(floor?.StairRow ?? 1, 0, 1);
        // The stair is given up if its row is too shallow or too short. All stair code below then
        // falls away.
        if (stairReserve > 0 && (rowDepth < (stairDesk ? stairHall : stairW) - 0.01f || sideLen < stairReserve - 0.01f))
        {
            res.Notes.Add("No room for a stair: the floor above is not reached.");
            stairReserve = 0f;
        }
        res.MainW = mainLen;
        res.Single = single;
        res.StairRow = stairRow;
        var width = mainLen + sideLen;
        res.Width = width;
        res.Depth = depthAxis;
        // The door room: from the street front to the corridor wall.
        Add(door, 0f, 0f, mainLen, depthAxis);
        // The door room is always the first laid room, and the corridor is always the second.
        var main = res.Rooms[0];

        // Where the building meets the world.
        if (floor == null || floor.Street)
            OrphanOpening(new Vector2(0f, depthAxis / 2), wide ? InteriorLayout.WideDoor : 1.2f, main, Vector2.UnitX);

        if (rest.Count == 0 && stairReserve <= 0f)
        {
            AddWindows(res, brief, width, depthAxis, h, floor?.FloorZ);
            return res;
        }

        // The corridor runs from the door room to the far wall.
        var corridor = new RoomRequest { Name = "hall", Type = "hall" };
        var corridorY0 = single ? 0f : rowDepth;
        var corridorY1 = corridorY0 + InteriorLayout.CorridorWidth;
        Add(corridor, mainLen, corridorY0, width, corridorY1);
        var corridorLaid = res.Rooms[1];
        // 1.15 m is the corridor width less 0.45 m of wall.
        OrphanOpening(new Vector2(mainLen, (corridorY0 + corridorY1) / 2f), MathF.Min(wide ? InteriorLayout.WideDoor : 1.2f, 1.1500001f), main, -Vector2.UnitX, corridorLaid);

        // Bedrooms first, then kitchen, dining, bar and vip rooms; larger before smaller.
        var ordered = rest.OrderByDescending(r => r.Type == "bedroom" ? 2
            : r.Type is "kitchen" or "dining" or "bar" or "vip" ? 1 : 0)
            .ThenByDescending(r => r.EffectiveArea)
            .ToList();

        var rows = new[] { new List<RoomRequest>(), new List<RoomRequest>() };
        var rowArea2 = new[] { 0f, 0f };
        // The stair's area is counted into its row first, so the rooms lean towards the other row.
        if (stairReserve > 0f && !single) rowArea2[stairRow] = stairReserve * rowDepth;
        foreach (var r in ordered)
        {
            // Each room goes to the row with less area so far; ties go to row 0. A single row
            // always takes row 1.
            var side = !single && rowArea2[0] <= rowArea2[1] ? 0 : 1;
            rows[side].Add(r);
            rowArea2[side] += r.EffectiveArea;
        }
        var rng = new Random(seed);
        // Seed 1 gives a fixed order with no shuffling. The rng also places doors only when the
        // seed is not 1.
        if (seed != 1)
        {
            for (var s = 0; s < 2; s++) rows[s] = rows[s].OrderBy(a => rng.Next()).ToList();
            if (!single && rng.Next(2) == 1) (rows[0], rows[1]) = (rows[1], rows[0]);
        }

        for (var side = 0; side < 2; side++)
        {
            var list = rows[side];
            if (list.Count == 0) continue;
            var inRow = stairReserve > 0f && side == stairRow;
            var space = inRow ? sideLen - stairReserve : sideLen;

            // Widths share the row by area, each at least 2 m where the row allows.
            var widths = list.Select(r => r.EffectiveArea / rowDepth).ToArray();
            // A stair longer than the row would give a negative space. It is held at zero, which
            // makes every width zero.
            space = MathF.Max(0f, space);
            // Scaling and the minimum of 2 m work against each other, so a few passes bring them
            // close. For 6 m and widths 1 and 5, the clamp gives 2 and 5; the passes and the final
            // scale then settle at about 2 and 4.
            for (var it = 0; it < 4; it++)
            {
                var wsum = widths.Sum();
                if (wsum > 0.0001f) for (var i = 0; i < widths.Length; i++) widths[i] *= space / wsum;
                for (var i = 0; i < widths.Length; i++)
                    widths[i] = MathF.Max(widths[i], MathF.Min(2f, space / list.Count));
            }
            {
                // Scale once more so the row is filled exactly.
                var wsum = widths.Sum();
                // The final scale makes the row exactly fill the space. A width can end a little
                // under 2 m.
                for (var i = 0; i < widths.Length; i++) widths[i] = wsum > 0.0001f ? widths[i] * space / wsum : 0f;
            }

            // When the stair sits at the start of its row, the row's rooms begin past it.
            var x = inRow && floor.StairAtStart ? mainLen + stairReserve : mainLen;
            for (var i = 0; i < list.Count; i++)
            {
                var y0 = side == 0 ? 0f : corridorY1;
                var y1 = side == 0 ? corridorY0 : depthAxis;
                Add(list[i], x, y0, x + widths[i], y1);
                var laid = res.Rooms[^1];

                // One door to the corridor, near the room's start; wide rooms get a wide door.
                var wide2 = list[i].Type is "club" or "bar" or "dining" or "vip";
                var doorW = wide2 ? InteriorLayout.WideDoor : InteriorLayout.DoorWidth;
                doorW = MathF.Min(doorW, widths[i] - 0.6f);
                var dx = seed != 1 && rng.Next(3) == 0
                    ? x + widths[i] / 2f // with a varied seed some doors sit centred
                    : x + MathF.Min(widths[i] / 2f, doorW / 2f + 0.45f);
                var inward = side == 0 ? -Vector2.UnitY : Vector2.UnitY;
                OrphanOpening(new Vector2(dx, side == 0 ? corridorY0 : corridorY1),
                    doorW, laid, inward, corridorLaid);
                x += widths[i];
            }
        }

        // The stair sits at the start or the end of its row, with an open doorway to the corridor.
        if (stairReserve > 0f)
        {
            // sx must match the gap left at the start or end of the row at line 319.
            var sx = floor.StairAtStart ? mainLen : width - stairReserve;
            var front = stairRow == 1;
            var sy0 = front ? corridorY1 : corridorY0 - stairW;
            var sy1 = front ? corridorY1 + stairW : corridorY0;
            LaidRoom stairHallRoom = null;
            if (stairDesk)
            {
                // The flight runs across the row, away from the corridor wall.
                var wallY = front ? corridorY1 : corridorY0;
                var farY = front ? corridorY1 + stairHall : corridorY0 - stairHall;
                LaidRoom shaft = null;
                if (floor.MakeStairRoom)
                {
                    var stair = Add(new RoomRequest { Name = "stairs", Type = "stairs" }, sx,
                        MathF.Min(wallY, farY), sx + stairW, MathF.Max(wallY, farY));
                    stair.Height = floor.StairHeight > 0f ? floor.StairHeight : floor.Rise + h;
                    shaft = res.Rooms[^1];
                    // The flight rises away from the corridor, with U across the row and V along
                    // it.
                    res.Stair = new PlanStair { X = sx + stairW / 2f, Y = wallY, UX = 0f, UY = front ? 1f : -1f, VX = 1f, VY = 0f, Width = stairW, Rise = floor.Rise, FloorZ = floor.FloorZ, Landing = 1.0f };
                }
                // The doorway is shifted off the flight's centre to one side or the other,
                // depending on whether a stair room is made.
                var hx = sx + stairW / 2f + (floor.MakeStairRoom ? -0.6f : 0.6f);
                OrphanOpening(new Vector2(hx, wallY), 0.65f, corridorLaid,
                    front ? -Vector2.UnitY : Vector2.UnitY, shaft);
                // The stair doorway is marked open, unlike room doors.
                res.Plan.Openings[^1].Open = true;
                res.StairX = sx;
            }
            else
            {
            // The flight runs along the row beside the corridor.
            if (floor.MakeStairRoom)
            {
                var stair = Add(new RoomRequest { Name = "stairs", Type = "stairs" }, sx, sy0, sx + stairReserve, sy1);
                stair.Height = floor.StairHeight > 0f ? floor.StairHeight : floor.Rise + h;
                stairHallRoom = res.Rooms[^1];
                // The flight runs along X, beside the corridor, with a longer landing than the
                // cross flight.
                res.Stair = new PlanStair { X = sx, Y = (sy0 + sy1) / 2f, UX = 1f, UY = 0f, VX = 0f, VY = front ? -1f : 1f, Width = stairW, Rise = floor.Rise, FloorZ = floor.FloorZ, Landing = 1.6f };
            }
            var hallX = sx + (floor.MakeStairRoom ? 1.175f : 0.425f);
            OrphanOpening(new Vector2(hallX, front ? corridorY1 : corridorY0), 0.65f,
                corridorLaid, front ? -Vector2.UnitY : Vector2.UnitY, stairHallRoom);
            res.Plan.Openings[^1].Open = true;
            res.StairX = sx;
            }
        }

        AddWindows(res, brief, width, depthAxis, h, floor?.FloorZ);
        return res;

        PlanRoom Add(RoomRequest request, float x0, float y0, float x1, float y1)
        {
            // Add returns only the plan room. Callers read the matching LaidRoom from
            // res.Rooms[^1], so nothing may be added to res.Rooms in between.
            var plan = new PlanRoom
            {
                Name = InteriorLayout.Safe(request?.Name ?? "hall"), X0 = x0, Y0 = y0, X1 = x1, Y1 = y1,
                Height = h, FloorZ = floor?.FloorZ ?? 0f,
            };
            res.Plan.Rooms.Add(plan);
            res.Rooms.Add(new LaidRoom { Request = request, Plan = plan });
            return plan;
        }

        void OrphanOpening(Vector2 at, float w, LaidRoom inside, Vector2 inwardA, LaidRoom other = null)
        {
            // A door is always at least 0.3 m below the ceiling.
            res.Plan.Openings.Add(new PlanOpening { X = at.X, Y = at.Y, Width = w, Height = MathF.Min(InteriorLayout.DoorHeight, h - 0.3f), FloorZ = floor?.FloorZ });
            inside?.Doors.Add((at, inwardA, w));
            // Each room on either side of an opening records it, facing opposite ways.
            other?.Doors.Add((at, -inwardA, w));
        }
    }

    /// <summary>Windows on each outside wall of the rooms that take them.</summary>
    private static void AddWindows(InteriorLayoutResult res, InteriorBrief brief, float width, float depth, float h, float? floorZ = null)
    {
        // Windows values: 0 none, 1 normal, 2 generous.
        var style = brief.Style?.Windows ?? 1; // 0 none, 1 normal, 2 generous
        if (style == 0) return;

        foreach (var r in res.Rooms)
        {
            if (r.Type is "hall" or "club" or "stairs" or "closet" or "garage" or "storage" or "vip") continue;
            var wet = r.Type is "bathroom" or "toilet" or "laundry";
            var sill = wet ? 1.5f : style == 2 ? 0.12f : 0.9f;
            var top = MathF.Min(h - 0.35f, wet ? 2.1f : style == 2 ? h - 0.35f : 2.2f);

            var sides = new List<(Vector2 A, Vector2 B, Vector2 Inward)>();
            // Only the walls at y = 0, y = depth and x = width are outside walls. The street front
            // at x = 0 gets no windows.
            if (r.Min.Y < 0.01f) sides.Add((new Vector2(r.Min.X, 0), new Vector2(r.Max.X, 0), Vector2.UnitY));
            if (r.Max.Y > depth - 0.01f) sides.Add((new Vector2(r.Min.X, depth), new Vector2(r.Max.X, depth), -Vector2.UnitY));
            if (r.Max.X > width - 0.01f) sides.Add((new Vector2(width, r.Min.Y), new Vector2(width, r.Max.Y), -Vector2.UnitX));

            foreach (var (a, b, inward) in sides)
            {
                var len = Vector2.Distance(a, b);
                // For a 7 m wall, count is 2 and a normal window is min(3.5 - 1, 1.5) = 1.5 m.
                // Walls under 2.2 m, or windows under 0.6 m, are skipped.
                if (len < 2.2f) continue;
                var count = wet ? 1 : Math.Max(1, (int)(len / 3.5f));
                var w = wet ? 0.7f : style == 2 ? MathF.Min(len / count - 0.8f, 2.6f) : MathF.Min(len / count - 1.0f, 1.5f);
                if (w < 0.6f) continue;
                for (var i = 0; i < count; i++)
                {
                    var at = Vector2.Lerp(a, b, (i + 0.5f) / count);
                    res.Plan.Openings.Add(new PlanOpening { X = at.X, Y = at.Y, Width = w, Height = top - sill, Sill = sill, FloorZ = floorZ });
                    r.Windows.Add((at, inward, w, sill, top));
                }
            }
        }
    }

    private static string Safe(string n)
    {
        // Names are lower-cased, with anything other than letters and digits turned to '_' and
        // trimmed from the ends. A null or empty result becomes "room".
        var s = new string((n ?? "room").ToLowerInvariant().Select(c => char.IsLetterOrDigit(c) ? c : '_').ToArray()).Trim('_');
        return s.Length > 0 ? s : "room";
    }
}
