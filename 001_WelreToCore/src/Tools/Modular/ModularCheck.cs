namespace WelreTo.Core.Tools.Modular;

using System;
using System.Collections.Generic;
using System.Numerics;
using System.Linq;

/// <summary>A placed prop, as far as modular checks are concerned: its name, its set (""=shell),
/// its placement matrix and its own bounding box (model space's).</summary>
public sealed record PlacedItem(int Id, string Name, Matrix4x4 World, Vector3 BoxMin, Vector3 BoxMax, string Set = "");

/// <summary>The checkable side of the modular entity-set mechanism: a prop belongs to an
/// interior when it sits in one of the interior's rooms, and it breaks the shell when it
/// pokes outside them, goes across a wall, or blocks a door's space. All plain flags are computed
/// here; the Blender operators just describe the result.</summary>
public static class ModularCheck
{
    //the zone on either side of a door that must stay clear for a character to use it.
    public const float DoorClear = 0.9f;

    /// <summary>The eight corners of an item's box moved into world space: the same 8 points whatever
    /// the placement is like (translation, 90* steps, small offsets, tilts), which is all the checks
    /// compare them against.</summary>
    public static Vector3[] Corners(PlacedItem it)
    {
        // Corner i takes X from bit 0, Y from bit 1 and Z from bit 2 of i, so indices 0..7 cover
        // all eight min/max combinations exactly once.
        var mn = it.BoxMin; var mx = it.BoxMax;
        var p = new Vector3[8];
        for (int i = 0; i < 8; i++)
            p[i] = Vector3.Transform(new Vector3((i & 1) == 0 ? mn.X : mx.X, (i & 2) == 0 ? mn.Y : mx.Y, (i & 4) == 0 ? mn.Z : mx.Z), it.World);
        return p;
    }
    public static (Vector3 Min, Vector3 Max) WorldBox(PlacedItem it)
    {
        // Min/max over the moved corners gives a world-aligned box; for a rotated prop it is
        // larger than the model box, e.g. a 2x1 box turned 45° spans about 2.12 on both X and Y.
        var c = Corners(it); return (c.Aggregate(Vector3.Min), c.Aggregate(Vector3.Max));
    }

    /// <summary>The room an item belongs to; null when it is outside the shell (or there is none yet).
    /// The smallest room holding every corner (with a small margin for the walls) wins: a prop
    /// edge-aligned with a wall counts as inside. A prop sitting over a wall falls back to the smallest
    /// room holding the centre of its box.</summary>
    public static ShellRoom? RoomOf(PlacedItem it, IReadOnlyList<ShellRoom> rooms)
    {
        var c = Corners(it);
        // The 0.03 margin lets corners lying on a wall face count as inside; ordering by volume
        // picks the inner room when rooms nest.
        var hit = rooms.Where(r => c.All(p => r.Holds(p, 0.03f))).OrderBy(Vol).FirstOrDefault();
        if (hit != null) return hit;
        //over a wall: no room holds every corner then; the centre of the box decides.
        var (min, max) = WorldBox(it);
        var centre = (min + max) / 2f;
        // Zero margin here, so a centre exactly on a wall plane still counts for the room it
        // touches.
        return rooms.Where(r => r.Holds(centre, 0f)).OrderBy(Vol).FirstOrDefault(); //null: nowhere near a room at all
    }
    /// <summary>
    /// A flat or inverted room box gives zero or negative volume and sorts first.
    /// </summary>
    static float Vol(ShellRoom r) { var d = r.Max - r.Min; return d.X * d.Y * d.Z; }

    /// <summary>What is wrong with one item (None = fine for the shell). Every corner in one room is fine;
    /// otherwise the centre of the box decides between "going through a wall" and "outside the shell";
    /// doors are checked with the clearance zone.</summary>
    public static PlaceProblem Check(PlacedItem it, IReadOnlyList<ShellRoom> rooms, IReadOnlyList<ShellDoor> doors)
    {
        var p = PlaceProblem.None;
        var corners = Corners(it);
        var (min, max) = WorldBox(it);
        var centre = (min + max) / 2f;
        // Same 0.03 corner margin as RoomOf, so the two agree on which props fit a room.
        if (!rooms.Any(r => corners.All(c => r.Holds(c, 0.03f))))
            p |= rooms.Any(r => r.Holds(centre, 0f)) ? PlaceProblem.CrossesWall : PlaceProblem.OutsideShell;
        // Anything thinner than 6 cm in Z never blocks a door, whatever its footprint.
        var flat = max.Z - min.Z < 0.06f; //pictures, flat rugs: no door to block
        foreach (var d in doors)
        {
            // Props whose bottom starts within 10 cm below the top of the opening or higher are
            // treated as overhead.
            if (flat || min.Z > d.Centre.Z + d.Height - 0.1f) continue; //above the door opening
            var (zmin, zmax) = Clearance(d);
            // The 2 cm inset on X and Y lets a prop merely touching the clearance edge pass; Z
            // uses no inset.
            if (min.X < zmax.X - 0.02f && max.X > zmin.X + 0.02f && min.Y < zmax.Y - 0.02f
                && max.Y > zmin.Y + 0.02f && min.Z < zmax.Z && max.Z > zmin.Z)
            { p |= PlaceProblem.BlocksDoor; break; }
        }
        return p;
    }

    /// <summary>The space around the door, a box in world space: <see cref="DoorClear"/> to either side,
    /// the door's width plus a bit either way, and the door's height.</summary>
    public static (Vector3 Min, Vector3 Max) Clearance(ShellDoor d)
    {
        // Only the horizontal part of the normal counts; a near-vertical or zero normal falls back
        // to +X so the box is still defined.
        var n = new Vector3(d.Normal.X, d.Normal.Y, 0f); n = n.LengthSquared() > 1e-6f ? Vector3.Normalize(n) : Vector3.UnitX;
        var side = new Vector3(-n.Y, n.X, 0f);
        // Four corners at ±DoorClear along the normal and ±(half width + 0.1) sideways; a 1 m door
        // gives 1.8 m deep by 1.2 m wide before axis alignment.
        var pts = new float[] { -1f, 1f }.SelectMany(s => new float[] { -1f, 1f }.Select(t =>
            d.Centre + n * (s * DoorClear) + side * (t * (d.Width / 2f + 0.1f)))).ToList();
        var mn = pts.Aggregate(Vector3.Min); var mx = pts.Aggregate(Vector3.Max);
        // The vertical range is taken from the door centre up by its height, so Centre.Z acts as
        // the floor of the opening.
        return (new Vector3(mn.X, mn.Y, d.Centre.Z), new Vector3(mx.X, mx.Y, d.Centre.Z + d.Height));
    }
    public static string Describe(PlaceProblem p)
        => p == PlaceProblem.None ? "ok"
           : string.Join(", ", new[] { (p & PlaceProblem.CrossesWall) != 0 ? "goes through a wall" : null,
                                        (p & PlaceProblem.OutsideShell) != 0 ? "outside the shell" : null,
                                        (p & PlaceProblem.BlocksDoor) != 0 ? "blocks a door" : null }.Where(x => x != null));
}
