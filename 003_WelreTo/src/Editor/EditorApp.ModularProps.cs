/*
 * Editor helpers for hand-placing modular props and for flagging props the modular checker
 * rejects. The snap, turn, align and spread helpers move SceneObjects in place and call Touch
 * after every change. DuplicateProps runs its cloning inside Do and then re-collects the renderer.
 * ShellRooms and ShellDoors build room boxes and door openings from the scene, or from plan
 * openings when there are no door objects. DrawModularOverlay feeds each prop's Placed item with
 * those rooms and doors to ModularCheck, then draws red wire boxes in every visible viewport.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Numerics;
using System.Text.Json;
using System.Windows.Forms;
using ImGuiNET;
using WelreTo.Core;
using WelreTo.Core.Scenes;
using WelreTo.Core.Tools;
using WelreTo.Rendering;
using Rectangle = System.Drawing.Rectangle;
using Scene = WelreTo.Core.Scenes.Scene;

namespace WelreTo.Editor;

public sealed partial class EditorApp : IDisposable, WelreTo.Core.Addons.IAddonHost
{
    /// <summary>Footprint + floor of one object for the modular-GTA checker.</summary>
    private static WelreTo.Core.Tools.Modular.PlacedItem Placed(SceneObject o)
    {
        Vector3 bMin, bMax;
        // An object with no mesh or no vertices gets a 0.2-unit cube about its origin, so the
        // checker still receives a box; a null entity set is passed as an empty string.
        if (o.Mesh != null && o.Mesh.Verts.Count > 0) (bMin, bMax) = o.Mesh.Bounds();
        else (bMin, bMax) = (new Vector3(-0.1f), new Vector3(0.1f));
        return new(o.Id, o.Name, o.World, bMin, bMax, o.Gta.EntitySet ?? "");
    }

    /// <summary>Turn an object about the middle of its box (Z spin).</summary>
    private void TurnAboutCentre(SceneObject o, float a)
    {
        // The pivot is the world-box centre, not the object origin, and Z is kept. For example,
        // position (2,0) with centre (1,0) turned 90° gives d=(1,0)→(0,1), so the new position is
        // (1,1).
        var (lo, hi) = o.WorldBounds();
        var c = (lo + hi) / 2;
        var q = Quaternion.CreateFromAxisAngle(Vector3.UnitZ, a);
        var d = o.Position - c;
        d = Vector3.Transform(d, q);
        o.Position = new(c.X + d.X, c.Y + d.Y, o.Position.Z);
        // Multiplying q on the left spins about world Z, and normalising stops float drift from
        // building up over repeated turns.
        o.Rotation = Quaternion.Normalize(q * o.Rotation);
        o.Touch();
    }
    /// <summary>Grid first, then bump onto floor/wall so a prop lands where you dropped it.</summary>
    private void SnapProp(SceneObject o)
    {
        // Only X and Y snap, and grids of 0.01 or less are skipped. With grid 0.5, X 1.3 gives
        // round(2.6)=3, so X becomes 1.5.
        if (modSnapGrid && modGrid > 0.01f)
            o.Position = new(MathF.Round(o.Position.X / modGrid) * modGrid, MathF.Round(o.Position.Y / modGrid) * modGrid, o.Position.Z);
        o.Touch();
        if (modSnapFloor)
        {
            var (lo, hi) = o.WorldBounds();
            var mid = (lo + hi) / 2;
            // The downward ray starts PlayStepDown above the box bottom at its centre and ignores
            // the object itself, so a prop sunk slightly into a floor can still find it.
            var hit = Picking.PickObject(Scene, new Ray(new Vector3(mid.X, mid.Y, lo.Z + PlayStepDown + 0.0f) + Vector3.Zero, -Vector3.UnitZ), x => x != o);
            // A hit is used only if it lies less than 4 units below the ray start; the prop then
            // moves so its bottom sits on the hit, which can raise it by up to PlayStepDown.
            if (hit != null && (lo.Z + PlayStepDown) - hit.Value.Point.Z < 4f) { o.Position += new Vector3(0, 0, hit.Value.Point.Z - lo.Z); o.Touch(); }
        }
        if (modSnapWall)
        {
            var (lo, hi) = o.WorldBounds();
            // The ray height is the smaller of PlayStepDown and half the box height above the
            // bottom, so short props still cast from inside themselves.
            var mid = (lo + hi) / 2; mid.Z = lo.Z + MathF.Min(PlayStepDown, (hi.Z - lo.Z) / 2);   // mid-height in player terms
            (float, Vector3, float)? best = null;
            // Each horizontal direction is paired with the half box extent on that axis; because
            // the ray starts at the centre, distance minus half approximates the face-to-wall gap.
            foreach (var (n, half) in new[] { (Vector3.UnitX, (hi.X - lo.X) / 2), (-Vector3.UnitX, (hi.X - lo.X) / 2), (Vector3.UnitY, (hi.Y - lo.Y) / 2), (-Vector3.UnitY, (hi.Y - lo.Y) / 2) })
            {
                var hit = Picking.PickObject(Scene, new Ray(mid, n), x => x != o);
                if (hit == null) continue;
                float gap = hit.Value.Distance - half;
                // A slight overlap of up to 0.05 is allowed, and walls further than 1.2 away are
                // ignored; the smallest gap wins.
                if (gap < -0.05f || gap > 1.2f) continue;
                if (best == null || gap < best.Value.Item1) best = (gap, n, half);
            }
            // Moving by gap minus 0.01 leaves a 1 cm clearance. A gap of 0.3 moves 0.29, and a
            // negative gap pushes the prop back out.
            if (best != null) { o.Position += best.Value.Item2 * (best.Value.Item1 - 0.01f); o.Touch(); }
        }
    }
    private void DuplicateProps(List<SceneObject> sel)
    {
        var made = new List<SceneObject>();
        Do("Duplicate props", () =>
        {
            foreach (var o in sel)
            {
                // Each copy gets a fresh id, a name based on the archetype (or the source name),
                // and an X offset of the grid size but at least 0.25.
                var c = o.Clone();
                c.Id = Scene.NextObjectId++;
                c.Name = NextName(o.Gta.GameArchetype ?? o.Name);
                c.Position += new Vector3(Math.Max(modGrid, 0.25f), 0, 0);
                Scene.Objects.Add(c);
                c.Touch();
                made.Add(c);
            }
            // The selection is replaced by the copies, so follow-up moves act on them.
            Selected.Clear(); foreach (var n in made) Selected.Add(n.Id);
            SelectionChanged();
        });
        renderer.Collect(Scene);
    }
    /// <summary>Line props up on a shared left/right/top/bottom (axis 0 = X, 1 = Y).</summary>
    private static void AlignProps(List<SceneObject> sel, int axis, int mode)
    {
        var boxes = sel.Select(o => (o, b: o.WorldBounds())).ToList();
        // mode below 0 uses the lowest min edge, above 0 the highest max edge, and 0 the average
        // centre. With min X of 1 and 3 and mode −1, the target is 1 and the second prop moves by
        // −2.
        float target = mode < 0 ? boxes.Min(x => axis == 0 ? x.b.Min.X : x.b.Min.Y)
                     : mode > 0 ? boxes.Max(x => axis == 0 ? x.b.Max.X : x.b.Max.Y)
                     : boxes.Average(x => axis == 0 ? (x.b.Min.X + x.b.Max.X) / 2 : (x.b.Min.Y + x.b.Max.Y) / 2);
        foreach (var (o, b) in boxes)
        {
            float cur = mode < 0 ? (axis == 0 ? b.Min.X : b.Min.Y) : mode > 0 ? (axis == 0 ? b.Max.X : b.Max.Y) : axis == 0 ? (b.Min.X + b.Max.X) / 2 : (b.Min.Y + b.Max.Y) / 2;
            o.Position += axis == 0 ? new Vector3(target - cur, 0, 0) : new Vector3(0, target - cur, 0);
            o.Touch();
        }
    }
    /// <summary>Even out the spacing along an axis (first and last stay put).</summary>
    private static void SpreadProps(List<SceneObject> sel, int axis)
    {
        // With fewer than three props there is nothing between the ends to move.
        if (sel.Count < 3) return;
        var order = sel.OrderBy(o => axis == 0 ? o.Position.X : o.Position.Y).ToList();
        float a = axis == 0 ? order[0].Position.X : order[0].Position.Y;
        float b = axis == 0 ? order[^1].Position.X : order[^1].Position.Y;
        for (int i = 1; i < order.Count - 1; i++)
        {
            // Sorting is by position, not box. Positions 0, 1 and 10 give a middle target of 5, so
            // that prop moves +4.
            float t = a + (b - a) * i / (order.Count - 1) - (axis == 0 ? order[i].Position.X : order[i].Position.Y);
            order[i].Position += axis == 0 ? new Vector3(t, 0, 0) : new Vector3(0, t, 0);
            order[i].Touch();
        }
    }
    /// <summary>
    /// Rooms are Room-type objects with vertices whose names lack "limbo", taken as world boxes.
    /// </summary>
    private List<WelreTo.Core.Tools.Modular.ShellRoom> ShellRooms() => Scene.Objects
        .Where(o => o.GtaType == GtaObjectType.Room && !o.Name.Contains("limbo", StringComparison.OrdinalIgnoreCase)
            && o.Mesh != null && o.Mesh.Verts.Count > 0)
        .Select(o => { var (lo, hi) = o.WorldBounds(); return new WelreTo.Core.Tools.Modular.ShellRoom(o.Name, lo, hi); }).ToList();

    private List<WelreTo.Core.Tools.Modular.ShellDoor> ShellDoors()
    {
        var list = new List<WelreTo.Core.Tools.Modular.ShellDoor>();
        foreach (var o in Scene.Objects.Where(o => o.GtaType == GtaObjectType.Door && o.Mesh != null && o.Mesh.Faces.Count > 0))
        {
            var (lo, hi) = o.WorldBounds();
            // The first face's normal, moved into world space, gives the door direction. The door
            // sits at the bottom centre, its width is the wider horizontal extent, and its height
            // is at least 0.5.
            var n = Vector3.TransformNormal(o.Mesh.FaceNormal(o.Mesh.Faces[0]), o.World);
            list.Add(new WelreTo.Core.Tools.Modular.ShellDoor(new Vector3((lo.X + hi.X) / 2, (lo.Y + hi.Y) / 2, lo.Z),
                n, MathF.Max(hi.X - lo.X, hi.Y - lo.Y), MathF.Max(0.5f, hi.Z - lo.Z)));
        }
        // no door objects? fall back to the plan's openings that aren't windows: an opening
        // on a room's X face faces along X, otherwise along Y.
        if (list.Count == 0 && Scene.Plan?.Openings is { } open)
        {
            var rooms = ShellRooms();
            // Plan doors sit on the lowest room floor, or at 0 when there are no rooms.
            float floor = rooms.Count > 0 ? rooms.Min(r => r.Min.Z) : 0;
            foreach (var op in open.Where(o => !o.Window))
            {
                // An opening counts as on an X face when it is within 0.15 of a room's X wall and
                // strictly inside that room's Y span.
                bool onX = rooms.Any(r => (MathF.Abs(r.Min.X - op.X) < 0.15f || MathF.Abs(r.Max.X - op.X) < 0.15f)
                                          && op.Y > r.Min.Y && op.Y < r.Max.Y);
                list.Add(new WelreTo.Core.Tools.Modular.ShellDoor(new Vector3(op.X, op.Y, floor), onX ? Vector3.UnitX : Vector3.UnitY, op.Width, op.Height));
            }
        }
        return list;
    }

    /// <summary>The modular checker as screen-space overlay lines, drawn while the Modular
    /// Building folder is open or the scene has such a folder: flagged props get a red box.</summary>
    private void DrawModularOverlay()
    {
        // Nothing draws when flags are off, or when neither the modular panel is open nor a
        // modular folder exists.
        if (!modShowFlags || (!modularOpen && !Scene.Folders.Any(f => f.StartsWith(ModularFolder)))) return;
        var rooms = ShellRooms();
        if (rooms.Count == 0) return;
        var doors = ShellDoors();
        var items = new List<Vector3[]>();
        foreach (var o in Scene.Objects)
        {
            if (o.Hidden || o.Gta.GameArchetype == null || o.Gta.Role == GtaRole.Light || o.Mesh == null) continue;
            var flags = WelreTo.Core.Tools.Modular.ModularCheck.Check(Placed(o), rooms, doors);
            if (flags != 0) items.Add(WelreTo.Core.Tools.Modular.ModularCheck.Corners(Placed(o)));
            // The loop stops once more than 300 boxes are queued, so at most 301 are drawn.
            if (items.Count > 300) break;   // worlds can be large; the draw list isn't infinite
        }
        if (items.Count == 0) return;
        var dl = ImGui.GetBackgroundDrawList();
        // The colour is packed in ImGui's ABGR order with full alpha.
        var red = 0xFF4A50F0u;
        // Each pair indexes the eight-point array from Corners, and the twelve pairs trace the box
        // edges.
        var edges = new[] { (0, 1), (1, 3), (3, 2), (2, 0), (4, 5), (5, 7), (7, 6), (6, 4), (0, 4), (1, 5), (2, 6), (3, 7) };
        for (int k = 0; k < Viewports.Length; k++)
        {
            // While maximised, only the active viewport is drawn.
            if (Maximized && k != ActiveViewport) continue;
            var vp = Viewports[k];
            System.Numerics.Matrix4x4 vpm;
            if (vp.W <= 0) continue;
            vpm = vp.Camera.ViewProj(vp.Aspect);
            System.Numerics.Vector2? P(System.Numerics.Vector3 w)
            {
                var c = System.Numerics.Vector4.Transform(new System.Numerics.Vector4(w, 1), vpm);
                // Points at or behind the camera return null, and any edge with such an end is
                // skipped. NDC −1..1 maps to pixels with Y flipped, so x=0 lands at vp.X + W/2.
                return c.W <= 0.0001f ? null : new System.Numerics.Vector2(vp.X + (c.X / c.W * 0.5f + 0.5f) * vp.W,
                    vp.Y + (0.5f - c.Y / c.W * 0.5f) * vp.H);
            }
            // Clipping keeps lines from spilling into neighbouring viewports.
            dl.PushClipRect(new System.Numerics.Vector2(vp.X, vp.Y), new System.Numerics.Vector2(vp.X + vp.W, vp.Y + vp.H), true);
            foreach (var corners in items)
                foreach (var (a, b) in edges)
                    if (P(corners[a]) is { } pa && P(corners[b]) is { } pb) dl.AddLine(pa, pb, red, 2f);
            dl.PopClipRect();
        }
    }

}
