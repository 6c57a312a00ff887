using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using SharpDX;
using SharpDX.D3DCompiler;
using SharpDX.Direct3D;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using Buffer = SharpDX.Direct3D11.Buffer;
using Device = SharpDX.Direct3D11.Device;
using ImGuiNET;
using WelreTo.Core;
using WelreTo.Core.Scenes;
using WelreTo.Core.Tools;
using WelreTo.Core.Tools.Interior;
using WelreTo.Core.Gta.Export;
using WelreTo.Core.Gta.Library;
using WelreTo.Core.Gta;
using WelreTo.Core.Gta.Map;
using WelreTo.Core.Addons;
using Py = Python.Runtime.PythonEngine;

namespace WelreTo.Editor;

public sealed partial class EditorApp : IDisposable, WelreTo.Core.Addons.IAddonHost
{
        public string InteriorAiGenerate(string prompt, int seed = 1)
    {
        if (string.IsNullOrWhiteSpace(prompt)) return iaStatus = "Write what the place is first.";
        EnsureLibrary();
        var brief = PromptParser.Parse(prompt);
        iaCond = InteriorCondition.Resolve(iaCondition, brief.Style);
        iaCond.ApplyTo(brief.Style);
        iaBrief = brief;
        var rng = new Random(seed);
        // The plan sits where the camera looks at it - standing mid-map it would be lost - or under the
        // chosen building (In-map mode), raised and rotated to follow the facade.
        var origin = MapMode ? Cursor3D : System.Numerics.Vector3.Zero;
        float heading = 0;
        System.Numerics.Vector2? footprint = null;
        // What the walls enclose: `bsize` is the building's bounding box; against it we map the walls,
        // the openings and the rooms.
        System.Numerics.Vector2 bsize = default;
        int side = 0;                       // which wall the door sits in
        float entranceX = -1;               // along that wall, metres
        var an0 = iaBld?.An != null && iaBld.An.Size.X > 2.5f && iaBld.An.Size.Y > 2.5f ? iaBld : null;
        var an = an0?.An;
        // The building the rooms fit - its ideal footprint, from its archetype.
        if (an0 != null)
        {
            bsize = an.Size;
            if (an0.Entrance >= 0 && an0.Entrance < an.Openings.Count)
            {
                // the entrance is on the wall it lies closest to
                var at = Entrance3D(an.Openings[an0.Entrance].At, in an);
                float[] sd = [MathF.Abs(at.X), MathF.Abs(bsize.X - at.X),
                              MathF.Abs(at.Y), MathF.Abs(bsize.Y - at.Y)];
                side = Array.IndexOf(sd, sd.Min());
                entranceX = side < 2 ? at.Y : at.X;
            }
            else side = bsize.X >= bsize.Y ? 2 : 0;
            footprint = side < 2 ? bsize : new System.Numerics.Vector2(bsize.Y, bsize.X);
            // the building is part of the plan: its map placement defines where the rooms go
            origin = MapMode ? an.Corner : System.Numerics.Vector3.Zero;
            heading = MapMode ? an.Angle * 180f / MathF.PI : 0;
            if (!MapMode) ApplyBuildingFrame();       // World mode: the plan sits on the chosen building

            Scene.Gta ??= new WelreTo.Core.Scenes.GtaProjectSettings();
            // the top floor under the roof: ground + storey + ceilings
            float top = (iaUseFloors && an.Levels.Count > 1 ? an.Levels[1] : 0) + brief.Style.CeilingHeight;

            // Occluders inside the building's volume are cut away, so its rooms are not hidden behind them.
            var (omin, omax) = an.HasAnnex ? (System.Numerics.Vector2.Min(an.RectMin, an.AnnexMin),
                                              System.Numerics.Vector2.Max(an.RectMax, an.AnnexMax))
                                           : (an.RectMin, an.RectMax);
            Scene.Gta.OccluderCut = iaCutOccluders
                ? WelreTo.Core.Gta.Map.OccluderCut.Make(omin, omax, an.Angle, an.GroundZ - 1f,
                    an.GroundZ + top + CarSpotHeight, 0.5f) : null;

            // the building's own entrance open all the way down - a door is not a window: its floor is
            // the ground, not `sill` above it.
            var door = an0.Entrance >= 0 && an0.Entrance < an.Openings.Count ? an.Openings[an0.Entrance] : null;
            if (iaOpenEntrance && door != null && door.Source != "gap in the wall")
            {
                // depth 0.9: the building's own lintel and doorposts bound the gap
                Scene.Gta.EntranceCut = new WelreTo.Core.Gta.Map.DoorBox(door.At, door.Inward,
                    MathF.Min(door.Width, 8f), MathF.Min(door.Top, 3.5f), 0.9f).ToArray();
                Scene.Gta.EntranceModel = an0.Name;
                var w = an0.World;
                Scene.Gta.EntranceModelWorld = new float[]
                {
                    w.M11, w.M12, w.M13, w.M14, w.M21, w.M22, w.M23, w.M24,
                    w.M31, w.M32, w.M33, w.M34, w.M41, w.M42, w.M43, w.M44,
                };
            }
            else
            {
                Scene.Gta.EntranceCut = null;
                Scene.Gta.EntranceModel = null;
                Scene.Gta.EntranceModelWorld = null;
            }
        }
        if (footprint != null) brief.Style.Windows = 0;

        // A building with more than one level splits the brief into a ground floor and the floor above.
        var groundIn = brief;
        WelreTo.Core.Tools.Interior.InteriorBrief upIn = null;
        if (an != null && iaUseFloors && an.Levels.Count > 1)
        {
            (groundIn, upIn) = SplitFloors(brief);
            if (upIn == null) groundIn = brief;
        }
        var mirror = false;
        WelreTo.Core.Tools.Interior.RoomRequest endRoom = null;
        float endLength = 0;

        // Only the house-like looks put a kitchen at the floor's far end, when a kitchen set fits across it.
        bool scripted = an != null && footprint != null && game != null
            && (brief.Style.Look ?? "") is "house" or "mansion" or "apartment" or "penthouse" or "";

        if (scripted)
        {
            iaKitchens ??= KitchenSets(game);
            var room = groundIn.Rooms.Skip(1).FirstOrDefault(r => r.Type == "kitchen");
            float lux = brief.Style.Luxury;
            float dirt = iaCond?.Dirt ?? 0;
            int want = dirt > PlayStepDown ? 0 : lux >= PlayStepDown ? 2 : 1;
            float baySize = 0;
            foreach (var set in iaKitchens.Where(k => dirt > PlayStepDown || k.Tier > 0)
                .OrderBy(k => Math.Abs(k.Tier - want)))
            {
                float across = footprint.Value.Y >= set.Depth + 0.9f ? set.Width + 0.4f : float.MaxValue;
                float along = footprint.Value.Y >= set.Width + 0.4f ? set.Depth + 1f : float.MaxValue;
                float n = MathF.Max(3.2f, MathF.Min(across, along));
                if (n <= footprint.Value.X * 0.5f) { baySize = MathF.Min(n + 1f, footprint.Value.X * 0.5f); break; }
            }
            if (room != null && baySize > 0) { endRoom = room; endLength = baySize; groundIn.Rooms.Remove(room); }
        }

        var frames = new Dictionary<int, RoomRequest>();
        WelreTo.Core.Tools.Interior.InteriorLayoutResult lay = null;
        if (upIn != null)
        {
            var h = an.Levels[1];
            brief.Style.CeilingHeight = MathF.Min(brief.Style.CeilingHeight, h - 0.35f);
            float roomH = MathF.Max(2.4f, brief.Style.CeilingHeight);
            if (an.HasAnnex) frames[0] = FrameRequest(groundIn, false);
            if (an.HasAnnex && an.CoverOf(1, an.AnnexMin, an.AnnexMax) >= 0.9f)
                frames[1] = FrameRequest(upIn, true);

            // Try the stair at either end, in either row, mirrored or not; take the first that lays and
            // that the floor above covers.
            string why = "";
            foreach (var climb in new (bool AtStart, int Row, bool Mirror)[]
                        { (false, 1, false), (false, 0, false), (false, 1, true),
                          (true,  1, false), (true,  0, false), (true,  1, true) })
            {
                var g = Copy(groundIn);
                var u = Copy(upIn);
                string route = $"{(climb.AtStart ? "start" : "end")} row {climb.Row}{(climb.Mirror ? " mirrored" : "")}";

                float gin = 0;                          // the ground floor's extent under the floor above
                for (; gin + 0.2f <= footprint.Value.X + 0.01f
                       && Cover(1, new System.Numerics.Vector2(gin, 0), new System.Numerics.Vector2(gin + 0.2f, footprint.Value.Y), climb.Mirror) >= 0.9f; gin += 0.2f) { }
                if (gin > footprint.Value.X - 0.2f) gin = footprint.Value.X;
                if (!climb.AtStart && gin < footprint.Value.X - endLength - 0.01f) { why += $" [{route}: the floor above stops at {gin:0.0} m]"; continue; }
                // With a room at the far end, the floor above stops where that room begins.
                if (endRoom != null) gin = MathF.Min(gin, footprint.Value.X - endLength);
                var climbPlan = new WelreTo.Core.Tools.Interior.FloorSpec
                {
                    Rise = h, StairHeight = h + roomH, StairAtStart = climb.AtStart, StairRow = climb.Row,
                    MaxMainW = climb.AtStart ? gin - 2.4f : null,
                    EndRoom = endRoom, EndLength = endLength };
                var down2 = WelreTo.Core.Tools.Interior.InteriorLayout.BuildFitted(g,
                    footprint, seed, true, climbPlan);
                if (down2.Stair == null) { why += $" [{route}: no slot]"; continue; }
                var st = down2.Rooms.First(r => r.Type == "stairs");
                float covered = Cover(1, st.Min, st.Max, climb.Mirror);
                if (covered < 0.95f) { why += $" [{route}: floor above over {covered * 100:0} % of the stair]"; continue; }
                if (gin < st.Max.X - 0.01f) { why += $" [{route}: floor above reaches {gin:0.0} m, stair to {st.Max.X:0.0}]"; continue; }
                var wanted = u.Rooms.ToList();
                var br = new System.Numerics.Vector2(gin, footprint.Value.Y);
                var up2 = WelreTo.Core.Tools.Interior.InteriorLayout.BuildFitted(u, br, seed + 1, true,
                    // Single/MainW carried over: the upper build decides what to place, not where the walls go
                    new WelreTo.Core.Tools.Interior.FloorSpec
                    {
                        FloorZ = h, Rise = h, Street = false, MakeStairRoom = false,
                        StairAtStart = climb.AtStart, StairRow = down2.StairRow, Single = down2.Single,
                        MainW = climb.AtStart ? down2.MainW : null });
                if (MathF.Abs(up2.StairX - down2.StairX) > 0.01f
                    || !up2.Rooms.Any(r => r.Type == "hall"))
                { why += $" [{route}: upstairs does not meet the stair ({string.Join(" ", up2.Notes)})]"; continue; }
                // Rooms the floor above could not hold are tried downstairs, on the same stair.
                var dropped = wanted.Where(r => !up2.Rooms.Any(x => x.Request == r)).ToList();
                if (dropped.Count > 0)
                {
                    var g2 = Copy(g);
                    g2.Rooms.AddRange(dropped);
                    var down3 = WelreTo.Core.Tools.Interior.InteriorLayout.BuildFitted(g2, footprint, seed, true,
                        new WelreTo.Core.Tools.Interior.FloorSpec
                        {
                            Rise = h, StairHeight = h + roomH, StairAtStart = climb.AtStart, StairRow = climb.Row,
                            MainW = down2.MainW, Single = down2.Single, EndRoom = endRoom, EndLength = endLength,
                        });
                    if (down3.Stair != null && MathF.Abs(down3.StairX - down2.StairX) < 0.01f
                        && down3.Single == down2.Single && down3.StairRow == down2.StairRow)
                    {
                        down2 = down3;
                        g = g2;
                        u.Notes.RemoveAll(n => dropped.Any(r => n.StartsWith(r.Name)));
                        foreach (var b in dropped) u.Notes.Add($"{b.Name} downstairs: no room for it up there");
                    }
                }
                MergeFloor(down2, up2);
                lay = down2; groundIn = g; upIn = u; mirror = climb.Mirror;
                if (gin < footprint.Value.X - 0.3f) brief.Notes.Add(
                    $"the floor above stands over {gin:0.0} m of the {footprint.Value.X:0.0} m: its rooms stop there");
                break;
            }
            if (lay == null)
            {
                brief.Notes.Add($"no place for a stair under the floor above: one floor only{why}");
                frames.Remove(1);
                // Upstairs rooms the deck cannot carry go down instead.
                foreach (var r in upIn.Rooms)
                    if (!groundIn.Rooms.Contains(r)) groundIn.Rooms.Add(r);
                upIn = null;
            }
            else foreach (var n in upIn.Notes) if (!brief.Notes.Contains(n))
                brief.Notes.Add(n + " (upstairs)");
        }
        else if (an != null && an.HasAnnex) frames[0] = FrameRequest(groundIn, false);
        if (lay == null) lay = WelreTo.Core.Tools.Interior.InteriorLayout.BuildFitted(groundIn, footprint, seed,
            footprint != null, endRoom == null ? null : new WelreTo.Core.Tools.Interior.FloorSpec { EndRoom = endRoom, EndLength = endLength });
        bool hasStair = lay.Stair != null;
        // The ground floor's own notes join the report.
        if (groundIn != brief)
            foreach (var n in groundIn.Notes) if (!brief.Notes.Contains(n)) brief.Notes.Add(n);
        var doors = new List<DoorBox>();
        var winCuts = new List<DoorBox>();
        if (footprint != null)
        foreach (var r in lay.Plan.Rooms)
        {
            var aa = MapPoint(new System.Numerics.Vector2(r.X0, r.Y0), in an);
            var bb = MapPoint(new System.Numerics.Vector2(r.X1, r.Y1), in an);
            r.X0 = MathF.Min(aa.X, bb.X); r.Y0 = MathF.Min(aa.Y, bb.Y);
            r.X1 = MathF.Max(aa.X, bb.X); r.Y1 = MathF.Max(aa.Y, bb.Y);
        }
        // The openings move with the rooms.
        if (footprint != null) foreach (var o in lay.Plan.Openings)
        {
            var mapped = MapPoint(new System.Numerics.Vector2(o.X, o.Y), in an);
            o.X = mapped.X; o.Y = mapped.Y;
        }
        // The per-room wall doors carry a normal, not only a centre: both are mapped.
        if (footprint != null) foreach (var r in lay.Rooms)
            for (int i = 0; i < r.Doors.Count; i++)
            {
                var (c, dir, wid) = r.Doors[i];
                r.Doors[i] = (MapPoint(c, in an), MapDir(dir, in an), wid);
            }
        // Each room's window sockets carry a normal too (like its doors): mapped for the building,
        // so a window frame, its pane and its glass all face the facade's own way.
        if (footprint != null) foreach (var r in lay.Rooms)
            for (int i = 0; i < r.Windows.Count; i++)
            {
                var (c, dir, wid, hi, sill) = r.Windows[i];
                r.Windows[i] = (MapPoint(c, in an), MapDir(dir, in an), wid, hi, sill);
            }
        if (footprint != null && lay.Stair is { } plannedStair)
        {
            var plannedStart = MapPoint(new System.Numerics.Vector2(plannedStair.X, plannedStair.Y), in an);
            var plannedAdvance = MapDir(new System.Numerics.Vector2(plannedStair.UX, plannedStair.UY), in an);
            var plannedLength = MapDir(new System.Numerics.Vector2(plannedStair.VX, plannedStair.VY), in an);
            plannedStair.X = plannedStart.X;
            plannedStair.Y = plannedStart.Y;
            plannedStair.UX = plannedAdvance.X;
            plannedStair.UY = plannedAdvance.Y;
            plannedStair.VX = plannedLength.X;
            plannedStair.VY = plannedLength.Y;
            lay.Plan.Stairs.Add(plannedStair);
        }
        if (footprint != null)
        {
            var stair = lay.Rooms[0];
            var entrance = an0.Entrance >= 0 && an0.Entrance < an.Openings.Count ? an.Openings[an0.Entrance] : null;
            // The first room's door slides along its wall towards the building's own entrance.
            if (entranceX >= 0 && lay.Plan.Openings.Count > 0 && stair.Doors.Count > 0)
            {
                var door = lay.Plan.Openings[0]; var dw = stair.Doors[0];
                bool alongX = side < 2;
                float lo = (alongX ? stair.Min.Y : stair.Min.X) + door.Width / 2 + 0.5f;
                float hi = (alongX ? stair.Max.Y : stair.Max.X) - door.Width / 2 - 0.5f;
                if (hi > lo)
                {
                    float v = Math.Clamp(entranceX, lo, hi);
                    if (alongX) door.Y = v; else door.X = v;
                    stair.Doors[0] = (new System.Numerics.Vector2(door.X, door.Y), dw.Item2, dw.Item3);
                }
                // A door set back from the building's entrance gets a reveal that bridges the gap.
                if (entrance != null)
                {
                    var seat = Entrance3D(entrance.At, in an);
                    float clearance = alongX ? MathF.Abs(seat.X - door.X) : MathF.Abs(seat.Y - door.Y);
                    if (clearance > 0.05f && clearance < CarSpotHeight)
                        door.Reveal = clearance + 0.1f;
                }
            }
            // Each wing room joins the main rooms through a door in a wall it shares with one of them.
            foreach (var (j, fr) in frames)
            {
                float fzA = j == 0 || !hasStair ? 0 : an.Levels[1];
                var a0 = an.AnnexMin - an.RectMin; var a1 = an.AnnexMax - an.RectMin;
                float roomH = lay.Plan.Rooms[0].Height;
                var annexPlan = new WelreTo.Core.Tools.PlanRoom { Name = UniqueRoomName(lay, fr.Name),
                    X0 = a0.X, Y0 = a0.Y, X1 = a1.X, Y1 = a1.Y, Height = roomH, FloorZ = fzA };
                var laidA = new LaidRoom { Request = fr, Plan = annexPlan };
                LaidRoom best = null; float bestLen = 1.2f; System.Numerics.Vector2 at = default, inward = default;
                foreach (var r in lay.Rooms.Where(r => !r.Request.Type.StartsWith("stair")))
                {
                    float lo = MathF.Max(r.Min.Y, a0.Y) + 0.2f, hi = MathF.Min(r.Max.Y, a1.Y) - 0.2f;
                    float lo2 = MathF.Max(r.Min.X, a0.X) + 0.2f, hi2 = MathF.Min(r.Max.X, a1.X) - 0.2f;
                    if (a0.X >= r.Max.X - 0.05f && a0.X - r.Max.X < 2f)
                        Land(true, (a0.X + r.Max.X) / 2f, lo, hi, System.Numerics.Vector2.UnitX, r, ref best, ref bestLen, ref at, ref inward);
                    if (a1.X <= r.Min.X + 0.05f && r.Min.X - a1.X < 2f)
                        Land(true, (a1.X + r.Min.X) / 2f, lo, hi, -System.Numerics.Vector2.UnitX, r, ref best, ref bestLen, ref at, ref inward);
                    if (a0.Y >= r.Max.Y - 0.05f && a0.Y - r.Max.Y < 2f)
                        Land(false, (a0.Y + r.Max.Y) / 2f, lo2, hi2, System.Numerics.Vector2.UnitY, r, ref best, ref bestLen, ref at, ref inward);
                    if (a1.Y <= r.Min.Y + 0.05f && r.Min.Y - a1.Y < 2f)
                        Land(false, (a1.Y + r.Min.Y) / 2f, lo2, hi2, -System.Numerics.Vector2.UnitY, r, ref best, ref bestLen, ref at, ref inward);
                }
                if (best != null)
                {
                    lay.Plan.Rooms.Add(annexPlan);
                    lay.Rooms.Add(laidA);
                    float w = MathF.Min(0.95f, bestLen - 0.3f);
                    lay.Plan.Openings.Add(new WelreTo.Core.Tools.PlanOpening { X = at.X, Y = at.Y,
                        Width = w, Height = MathF.Min(2.3f, roomH - 0.3f), FloorZ = hasStair ? fzA : null });
                    laidA.Doors.Add((at, inward, w));
                    best.Doors.Add((at, -inward, w));
                    float gap = inward.X != 0 ? MathF.Abs(inward.X > 0 ? a0.X - best.Max.X : best.Min.X - a1.X)
                                              : MathF.Abs(inward.Y > 0 ? a0.Y - best.Max.Y : best.Min.Y - a1.Y);
                    Scene.Gta ??= new WelreTo.Core.Scenes.GtaProjectSettings();
                    Scene.Gta.PortalMaxGap = MathF.Max(Scene.Gta.PortalMaxGap, gap + 0.3f);
                }
                else brief.Notes.Add($"the wing beside the rooms (floor {j}) has no wall in common with them: left empty");
            }
            // A facade opening with no room behind it is noted and left closed; the rest are cut,
            // doors from the ground, windows above their sill.
            for (int oi = 0; oi < an.Openings.Count; oi++)
            {
                var op = an.Openings[oi];
                if (!op.Use || oi == an0.Entrance) continue;
                if (MapFacadeOpening(lay, an, op, Entrance3D(op.At, in an), hasStair) == null)
                {
                    brief.Notes.Add($"{(op.Door ? "door" : "window")} {oi} of the facade has no room behind it");
                    continue;
                }
                if (op.Door) doors.Add(new WelreTo.Core.Gta.Map.DoorBox(op.At, op.Inward, MathF.Min(op.Width, 8f), MathF.Min(op.Top, 3.5f), 0.9f));
                else winCuts.Add(new WelreTo.Core.Gta.Map.DoorBox(op.At, op.Inward, MathF.Min(op.Width, 8f), MathF.Max(0.3f, op.Top - op.Sill), 0.9f));
            }
        }
        if (Scene.Gta != null) Scene.Gta.WindowCut = null;
        // The building's other doors and windows are cut the same way as its entrance.
        if (Scene.Gta != null && an0 != null && iaOpenEntrance && doors.Count + winCuts.Count > 0)
        {
            Scene.Gta.EntranceCut = (Scene.Gta.EntranceCut ?? Array.Empty<float>()).Concat(doors.SelectMany(d => d.ToArray())).ToArray();
            Scene.Gta.WindowCut = winCuts.Count > 0 ? winCuts.SelectMany(d => d.ToArray()).ToArray() : null;
            if (Scene.Gta.EntranceModel == null)
            {
                Scene.Gta.EntranceModel = an0.Name;
                var w = an0.World;
                Scene.Gta.EntranceModelWorld = new float[] { w.M11, w.M12, w.M13, w.M14, w.M21, w.M22, w.M23, w.M24,
                    w.M31, w.M32, w.M33, w.M34, w.M41, w.M42, w.M43, w.M44 };
            }
        }
        var pr = InteriorTrim.ReadPrompt(prompt);
        int head = iaHead != 0 ? iaHead : pr.Head, amount = iaArchAmount != 0 ? iaArchAmount : pr.Amount;
        InteriorTrim.ShapeOpenings(lay, _ => false, brief.Style.Look ?? "", brief.Style.Luxury, seed, head, amount);

        iaDoor = null;
        if (iaDoors)
        {
            EnsureCatalogue();
            var cat = iaCatalogue;
            int s = seed; iaDoor = InteriorFurnisher.ChooseDoor(cat, s, (brief.Style.Look ?? "") is "house" or "mansion" or ""
                && brief.Rooms.Any(r => r.Type == "bedroom"));
            iaDoorFor = iaDoor != null ? InteriorFurnisher.FitOpenings(lay, iaDoor, InteriorFurnisher.NarrowDoor(iaCatalogue)) : null;
        }

        var (skirtStyle, frameStyle) = InteriorTrim.Styles(brief.Style.Look ?? "", brief.Style.Luxury, seed);
        (iaSkirtingOn, FinishSkirtingStyle) = InteriorTrim.SkirtingSetting(
            iaSkirting != 0 ? iaSkirting : pr.Skirting, skirtStyle);
        (iaFramesOn, FinishFrameStyle) = InteriorTrim.FrameSetting(
            iaFrame != 0 ? iaFrame : pr.Frame, frameStyle);
        FinishSkirtingColour = iaSkirtingCustom ? iaSkirtingColour : pr.SkirtingColour ?? InteriorTrim.DefaultColour;
        FinishFrameColour = iaFrameCustom ? iaFrameColour : pr.FrameColour ?? InteriorTrim.DefaultColour;
        FinishTrimTexture = InteriorTrim.TextureKind(iaTrimTexture != 0 ? iaTrimTexture : pr.Texture,
            iaCond.Dirt, iaSkirtingCustom ? iaSkirtingColour : pr.SkirtingColour, seed);
        FinishTrimSeed = seed;
        FinishSkirtingHeight = brief.Style.Luxury > 0.7f ? 0.12f : 0.1f;

        lay.Plan.Heading = heading;
        lay.Plan.OriginX = origin.X; lay.Plan.OriginY = origin.Y; lay.Plan.OriginZ = origin.Z;

        iaLayout = lay;
        iaOrigin = origin;
        iaHeading = heading * MathF.PI / 180f;

        var mats = new Dictionary<string, int[]>();
        iaRoomMaterials.Clear();
        if (library != null)
            foreach (var r in lay.Rooms)
                mats[r.Plan.Name] = RoomMaterials(r, brief, rng, lay.Rooms[0] == r);

        Scene.Plan = lay.Plan;
        Scene.Plan.Gap = 0.1f;
        var saved = (int[])RoomMat.Clone();
        if (mats.TryGetValue(lay.Rooms[0].Plan.Name, out var m))
            for (int i = 0; i < 3; i++) RoomMat[i] = m[i];
        if (iaSkirtingCustom || pr.SkirtingColour != null) RoomMat[3] = -1;
        FinishSkirting = iaSkirtingOn;
        FinishFrames = iaFramesOn;
        FinishJoinDoors = true;
        FinishCornice = brief.Style.Luxury > PlayStepDown;
        FinishFloorDirt = iaCond.FloorDirt;
        FinishCeilingDirt = iaCond.CeilingDirt;
        FinishCornerWear = iaCond.Wear;
        FinishDirtWidth = iaCond.DirtWidth;
        FinishAo = iaCond.Ao;
        toolWearDamage = iaCond.WearDamage;
        StairTreadMaterial = -1;
        // The stair treads take a wooden library material.
        if (lay.Plan.Stairs.Count > 0 && library != null)
        {
            var mat = WelreTo.Core.Tools.Interior.InteriorMaterials.Pick(library.Materials, 0,
                "wood", null, iaCond?.Dirt ?? 0, new Random(seed * 31 + 5), MeanColour, null);
            if (mat != null) StairTreadMaterial = LibraryMaterial(mat).Id;
        }
        // The earlier result goes first: every object in the interior folder.
        Do("Interior AI: " + Short(prompt), new InteriorPassLocals { app = this }.ClearInterior);
        BuildPlan(false);
        Do("Interior AI materials", () =>
        {
            if (mats.TryGetValue(lay.Rooms[0].Plan.Name, out var m))
                for (int i = 0; i < 3; i++) RoomMat[i] = m[i];
            new InteriorPassLocals { app = this, lay = lay, brief = brief, mats = mats }.ApplyMaterials();
        });
        for (int i = 0; i < 4; i++) RoomMat[i] = saved[i];
        if (iaProps || iaDoors)
        {
            EnsureCatalogue();
            iaPending = new();
            iaPendingSeed = seed;
        }
        InteriorAiReport = $"{brief.Kind}: {lay.Rooms.Count} rooms ({lay.Width:0.0} x {lay.Depth:0.0} m), "
            + string.Join(", ", lay.Rooms.Select(r => r.Plan.Name));
        iaStatus = InteriorAiReport + (iaPending != null ? ". Furnishing with game props…" : ".");
        if (!MapMode) FrameAll(null);
        return iaStatus;

        static WelreTo.Core.Tools.Interior.InteriorBrief Copy(WelreTo.Core.Tools.Interior.InteriorBrief from) =>
            new WelreTo.Core.Tools.Interior.InteriorBrief
            {
                Prompt = from.Prompt, Kind = from.Kind, Style = from.Style,
                Notes = new List<string>(from.Notes), Wanted = from.Wanted, Rooms = from.Rooms.ToList(),
            };

        // The plan is laid with its street at x = 0 and its far end at x = footprint.X; these put
        // a point or a direction of it on the building: turned to the wall of the entrance (side),
        // flipped across its width when the stair search chose the mirrored plan.
        System.Numerics.Vector2 MapPoint(System.Numerics.Vector2 p, in BuildingAnalysis b)
        {
            if (mirror) p.Y = footprint!.Value.Y - p.Y;
            return side switch
            {
                0 => p,
                1 => new System.Numerics.Vector2(bsize.X - p.X, p.Y),
                2 => new System.Numerics.Vector2(p.Y, p.X),
                _ => new System.Numerics.Vector2(p.Y, bsize.Y - p.X),
            };
        }

        System.Numerics.Vector2 MapDir(System.Numerics.Vector2 d, in BuildingAnalysis b)
        {
            if (mirror) d.Y = -d.Y;
            return side switch
            {
                0 => d,
                1 => new System.Numerics.Vector2(-d.X, d.Y),
                2 => new System.Numerics.Vector2(d.Y, d.X),
                _ => new System.Numerics.Vector2(d.Y, -d.X),
            };
        }

        // A point of the map (an opening of the facade) in the plan's frame on the building: its
        // local coordinates from the corner of the building's rectangle, height above the ground.
        System.Numerics.Vector3 Entrance3D(System.Numerics.Vector3 w, in BuildingAnalysis b) =>
            b.ToLocal(w) - new System.Numerics.Vector3(b.RectMin, 0);

        // The share (0..1) of the laid rectangle a..b that the building's level covers, with the
        // rectangle turned onto the building like MapPoint, flipped when mir.
        float Cover(int level, System.Numerics.Vector2 a, System.Numerics.Vector2 b, bool mir)
        {
            System.Numerics.Vector2 Turn(System.Numerics.Vector2 p) => side switch
            {
                0 => p,
                1 => new System.Numerics.Vector2(bsize.X - p.X, p.Y),
                2 => new System.Numerics.Vector2(p.Y, p.X),
                _ => new System.Numerics.Vector2(p.Y, bsize.Y - p.X),
            };
            if (mir) { a.Y = footprint!.Value.Y - a.Y; b.Y = footprint!.Value.Y - b.Y; }
            var pa = Turn(a) + an!.RectMin;
            var pb = Turn(b) + an.RectMin;
            return an.CoverOf(level, System.Numerics.Vector2.Min(pa, pb), System.Numerics.Vector2.Max(pa, pb));
        }

        // The room of the wing beside the main rectangle on a floor: the asked room nearest the
        // wing's size (not the first one, not a stair) leaves the floor's list for it; a new plain
        // room when the floor has too few to spare.
        RoomRequest FrameRequest(WelreTo.Core.Tools.Interior.InteriorBrief b, bool upstairs)
        {
            var size = an!.AnnexMax - an.AnnexMin;
            float area = size.X * size.Y;
            var pick = b.Rooms.Skip(1).Where(r => !r.Type.StartsWith("stair"))
                .OrderBy(r => MathF.Abs(r.EffectiveArea - area)).FirstOrDefault();
            if (pick != null && b.Rooms.Count > 2) { b.Rooms.Remove(pick); return pick; }
            return new RoomRequest { Name = upstairs ? "upstairs wing" : "wing", Type = "room", Area = area };
        }

        // A wall the wing shares with room r, at `wall` across x (alongX) or across y, open from lo
        // to hi: the longest one so far takes the door, at its middle.
        static void Land(bool alongX, float wall, float lo, float hi, System.Numerics.Vector2 dir, LaidRoom r,
            ref LaidRoom best, ref float bestLen, ref System.Numerics.Vector2 at, ref System.Numerics.Vector2 inward)
        {
            if (hi - lo <= bestLen) return;
            best = r; bestLen = hi - lo;
            at = alongX ? new System.Numerics.Vector2(wall, (lo + hi) / 2f) : new System.Numerics.Vector2((lo + hi) / 2f, wall);
            inward = dir;
        }
    }
}
