using System.Numerics;
using WelreTo.Core.Addons;
using WelreTo.Core.Gta;
using WelreTo.Core.Gta.Library;
using WelreTo.Core.Mesh;
using WelreTo.Core.Scenes;
using ImGuiNET;
using WelreTo.Rendering;
using static ImGuiNET.ImGui;

namespace WelreTo.Editor;

public sealed partial class EditorApp : IDisposable, IAddonHost
{
    // --- the tutorials ---
    //
    // Material work: make one, drop it on an object, then put UVs on another
    // object from the right click menu.

    IEnumerable<object> TutMaterials()
    {
        Fresh();
        Maximized = true;
        var v = Viewports[ActiveViewport];
        v.Camera.Ortho = false;
        v.Shading = ShadingMode.Realistic;
        var crate = Prim(CreateKind.Box, new Vector3(-2f, 0, 0));
        crate.Name = "crate";
        var barrel = Prim(CreateKind.Cylinder, new Vector3(2f, 0, 0));
        barrel.Name = "barrel";
        v.Camera.Frame(new Vector3(-4f, -3f, -1f), new Vector3(4f, 3f, 3f));
        foreach (var f in StartFilm("04_materials_uv", 4)) yield return f;

        foreach (var f in Say("Materials and UVs", null, 50)) yield return f;
        foreach (var f in Say("Material Editor (M): New makes a material",
                              "It goes on nothing until you drop it")) yield return f;
        materialEditorOpen = true;
        yield return Frames(20);
        foreach (var f in ClickAt(TutCentre("mat_new"))) yield return f;
        // This assumes that clicking New has added the new material at the end of the list.
        var mat = Scene.Materials.Last();
        mat.Name = "red_paint";
        mat.ViewportColour = new Vector3(0.75f, 0.12f, 0.10f);
        yield return Frames(30);

        foreach (var f in Say("Drag it onto an object",
                              "Polygon mode: onto one face")) yield return f;
        yield return Frames(5);
        var from = TutCentre("mat:" + mat.Id);
        var (mnv, mxv) = barrel.WorldBounds();
        // The drop point is the screen position of the barrel's bounding-box centre.
        foreach (var f in DragTo(from, ScreenOf(v, (mnv + mxv) * 0.5f), 50)) yield return f;
        yield return Frames(40);
        materialEditorOpen = false;
        yield return Frames(10);

        foreach (var f in Say("Right click > UV: unwrap and projections",
            "Unwrap, Smart UV, Lightmap, Cube, Cylinder, Sphere, From View...")) yield return f;
        // Open the UV menu: the crate becomes the current object, and a right
        // click on it raises the UV menu.
        SelectOnly(crate);
        yield return Frames(10);
        var (mnw, mxw) = crate.WorldBounds();
        var ct = ScreenOf(v, (mnw + mxw) * 0.5f);
        foreach (var f in ClickAt(ct, right: true)) yield return f;
        yield return Frames(15);
        // Hover "UV" (its centre on the menu), let the submenu open, then
        // pick an action from it; the last frames show the result.
        foreach (var f in MouseTo(TutCentre("uv_menu"), 25)) yield return f;
        yield return Frames(35);
        foreach (var f in ClickAt(TutCentre("uv_cube"), false, 25)) yield return f;
        yield return Frames(70);
        foreach (var f in EndFilm()) yield return f;
        Maximized = false;
    }


    IEnumerable<object> CamTo(Viewport vp, Vector3 target, float dist, float yaw, float pitch, int frames = 50)
    {
        var cam = vp.Camera;
        Vector3 t0 = cam.Target;
        float d0    = cam.Distance;
        float y0    = cam.Yaw;
        float p0    = cam.Pitch;
        // The short way round: without this, a jump of more than half a turn
        // would fly the long way round.
        float dy = yaw - y0;
        while (dy > MathF.PI)  dy -= 2f * MathF.PI;
        while (dy < -MathF.PI) dy += 2f * MathF.PI;
        // The loop starts at frame 1, so the first frame already moves. The last frame lands
        // exactly on the target values.
        for (int f = 1; f <= frames; f++)
        {
            float u = Ease((float)f / frames);
            cam.Target   = Vector3.Lerp(t0, target, u);
            cam.Distance = d0 + (dist - d0) * u;
            // The yaw uses the wrapped difference. A move from 170 to -170 degrees therefore turns
            // 20 degrees, not 340.
            cam.Yaw      = y0 + dy * u;
            cam.Pitch    = p0 + (pitch - p0) * u;
            yield return Frames(1);
        }
    }

    // --- the MLO room builder ---
    //

    IEnumerable<object> TutRoomBuilder()
    {
        Fresh();
        Maximized = true;
        var vp = Viewports[ActiveViewport];
        vp.Camera.Ortho = false;
        vp.Shading = ShadingMode.Realistic;
        // A fresh plan, built live, with skirting, dirt and finishing on.
        Scene.Plan        = new WelreTo.Core.Tools.RoomPlanData();
        PlanLive          = true;
        FinishFrames      = true;
        FinishFrameStyle  = 0;
        FinishJoinDoors   = true;
        FinishSkirting = FinishFloorDirt = FinishCeilingDirt = FinishCornerWear = true;
        vp.Camera.Frame(new Vector3(-2f, -2f, 0), new Vector3(12f, 10f, 4f));
        foreach (var f in StartFilm("05_mlo_room_builder", 9)) yield return f;

        foreach (var f in Say("MLO Room Builder",
            "Draw the plan, the rooms build themselves in 3D", 60)) yield return f;
        planOpen = true;
        planTool = 0;
        planZoom = 26f;
        planPan  = new Vector2(40f, 40f);
        yield return Frames(20);
        foreach (var f in Say("Room tool: drag to draw a room",
            "Live: the 3D follows every change")) yield return f;

        // The three drags make a 6 by 5 room, a 5 by 5 room beside it, and a 6 by 4 room above.
        // They share the walls at x 6 and y 5.
        foreach (var f in DragTo(PlanToScreen(new Vector2(0f, 0f)), PlanToScreen(new Vector2(6f, 5f)), 45)) yield return f;
        yield return Frames(20);
        foreach (var f in DragTo(PlanToScreen(new Vector2(6f, 0f)), PlanToScreen(new Vector2(11f, 5f)), 45)) yield return f;
        yield return Frames(20);
        foreach (var f in DragTo(PlanToScreen(new Vector2(0f, 5f)), PlanToScreen(new Vector2(6f, 9f)), 45)) yield return f;
        yield return Frames(25);

        foreach (var f in Say("Door and Window tools: click on a wall",
            "Between two rooms the door goes through both walls")) yield return f;
        planTool = 1; // door
        yield return Frames(10);
        // This point lies on the shared wall at x 6, so this door joins two rooms.
        foreach (var f in ClickAt(PlanToScreen(new Vector2(6f, 2.5f)))) yield return f;
        foreach (var f in ClickAt(PlanToScreen(new Vector2(3f, 5f)))) yield return f;
        foreach (var f in ClickAt(PlanToScreen(new Vector2(3f, 0f)))) yield return f;
        planTool = 2; // window
        yield return Frames(10);
        foreach (var f in ClickAt(PlanToScreen(new Vector2(0f, 2.5f)))) yield return f;
        foreach (var f in ClickAt(PlanToScreen(new Vector2(11f, 2.5f)))) yield return f;
        foreach (var f in ClickAt(PlanToScreen(new Vector2(3f, 9f)))) yield return f;
        yield return Frames(30);

        foreach (var f in Say("Select tool: drag a side to resize",
            "Skirting, dirt and frames rebuild live")) yield return f;
        planTool = 3;
        yield return Frames(10);
        // The east side at x 11 is dragged out to x 13, which widens the second room.
        foreach (var f in DragTo(PlanToScreen(new Vector2(11f, 3.5f)), PlanToScreen(new Vector2(13f, 3.5f)), 45)) yield return f;
        yield return Frames(40);
        planOpen = false;
        yield return Frames(10);

        foreach (var f in Say("The result: closed rooms, portals, finishing",
            "Skirting boards, dirt, worn corners, door and window frames", 20)) yield return f;
        // Frame the three rooms and turn round them, so the plan's 3D result
        // is seen from every side.
        var made  = Scene.Objects.Where(o => o.Folder == PlanFolder).ToList();
        // If the plan folder is empty, a fixed box is used instead, so the camera framing never
        // runs on an empty list.
        var (mn, mx) = made.Count > 0
            ? (made.Select(o => o.WorldBounds().Min).Aggregate(Vector3.Min),
               made.Select(o => o.WorldBounds().Max).Aggregate(Vector3.Max))
            : (new Vector3(0, 0, 0), new Vector3(13, 9, 3));
        vp.Camera.Frame(mn, mx);
        for (int f = 0; f < 100; f++) { vp.Camera.Orbit(1.8f, 0f); yield return Frames(1); }

        // Two rooms joined through a wall: the door is framed on both sides of
        // the wall, the liner and the casing meeting, so the gap is closed.
        foreach (var f in Say("Connected rooms: one door frame through the gap",
            "The lining meets the casing of each room, same profile on both sides", 20)) yield return f;
        var door = new Vector3(6f, 2.5f, 1.2f);
        // The camera views the door at yaw three quarters of pi, then at minus a quarter of pi.
        // These are opposite sides of the shared wall.
        foreach (var f in CamTo(vp, door, 4.2f, 2.3561945f, 0.12f, 70)) yield return f;
        yield return Frames(40);
        foreach (var f in CamTo(vp, door, 4.2f, -0.7853982f, 0.12f, 110)) yield return f;
        yield return Frames(40);
        // The switch off: each room frames its own wall, the gap stays open.
        foreach (var f in Say("Option: Connect the rooms (joined door frames)",
            "Off: each room keeps its own casing, the gap stays bare", 20)) yield return f;
        foreach (var f in CamTo(vp, door + new Vector3(0f, 0f, 0.3f), 2.4f, 0.31415927f, 0.35f, 50)) yield return f;
        FinishJoinDoors = false;
        // The plan is rebuilt after each flag change, so the viewport shows the new setting.
        BuildPlan(true);
        yield return Frames(50);
        FinishJoinDoors = true;
        BuildPlan(true);
        yield return Frames(60);

        // Frame styles: Varied, or one style end to end — and the door frame
        // changing with it, its trim matching its own casing.
        foreach (var f in Say("Frame style: Varied, or one style everywhere",
            "Flat, Moulded, Modern thin, Classic wide, Rounded", 10)) yield return f;
        foreach (var f in CamTo(vp, door, 4.5f, 2.5132742f, 0.15f, 40)) yield return f;
        // Styles 1 to 5 are shown in turn, and style 0 is restored afterwards.
        for (int i = 1; i <= 5; i++)
        {
            FinishFrameStyle = i;
            BuildPlan(true);
            yield return Frames(32);
        }
        FinishFrameStyle = 0;           // back to varied
        BuildPlan(true);
        yield return Frames(20);

        foreach (var f in Say("Walk in: every room is closed, ready for the portals",
            "Then the GTA check and the FiveM export (F10)", 10)) yield return f;
        foreach (var f in CamTo(vp, new Vector3(3f, 2.5f, 1.4f), 3.2f, 1.5707964f, 0.05f, 60)) yield return f;
        for (int f = 0; f < 90; f++) { vp.Camera.Orbit(CarSpotHeight, 0f); yield return Frames(1); }
        foreach (var f in CamTo(vp, (mn + mx) * 0.5f, (mx - mn).Length() * 1.1f, 0.9424779f, PlayStepDown, 60)) yield return f;
        yield return Frames(30);
        foreach (var f in EndFilm()) yield return f;
        Maximized = false;
    }

    // --- the Light tab ---
    //
    // Add one of each GTA light and set it up. What you see in the viewports
    // is the game: the scene is flipped to night, and the colour, intensity,
    // falloff and glow shown are the ones written to the ydr and the Sollumz XML.

    IEnumerable<object> TutLights()
    {
        Fresh();
        Maximized = true;
        var vp = Viewports[ActiveViewport];
        vp.Camera.Ortho = false;
        vp.Shading = ShadingMode.Realistic;
        // A small room to light, and a crate.
        var floor = Prim(CreateKind.Box, new Vector3(0f, 0, -0.2f));
        floor.Scale = new Vector3(6f, 6f, 0.1f); floor.Touch(); floor.Name = "floor";
        var wall  = Prim(CreateKind.Box, new Vector3(0f, 3, 0f));
        wall.Scale = new Vector3(6f, 0.2f, 1.6f); wall.Touch(); wall.Name = "wall";
        Prim(CreateKind.Box, new Vector3(-1.5f, 0, 0)).Name = "crate";
        // The hour is set to night so the lights show. It is put back to 13 at the end.
        Hour = 23;                      // night is when lights show
        InteriorLight = false;
        vp.Camera.Frame(new Vector3(-6f, -6f, -1f), new Vector3(6f, 4f, 4f));
        foreach (var f in StartFilm("06_gta_lights", 4)) yield return f;

        foreach (var f in Say("GTA lights",
            "Point, Spot and Capsule: the three game / Sollumz types", 60)) yield return f;
        foreach (var f in Say("Add a Point light", "Light tab > Add light")) yield return f;
        Cursor3D = new Vector3(1f, 0, CarSpotHeight);

        AddLight(GtaLightKind.Point);
        var point = Current;
        yield return Frames(40);
        foreach (var f in Say("Spot: aim it with its rotation",
            "Spot size and blend in the light panel")) yield return f;
        Cursor3D = new Vector3(-2f, 2f, 2.5f);
        AddLight(GtaLightKind.Spot);
        var spot = Current;
        // Current may be null if AddLight made nothing, so the settings are only applied when a
        // light exists.
        if (spot?.Gta.Light != null)
        {
            spot.Gta.Light.Colour = new Vector3(0.4f, 0.6f, 1f);
            spot.Gta.Light.Intensity = 20;
        }
        yield return Frames(40);
        foreach (var f in Say("Capsule: a tube of light (neon)")) yield return f;
        Cursor3D = new Vector3(2f, 2.6f, 1.2f);
        AddLight(GtaLightKind.Capsule);
        var tube = Current;
        if (tube?.Gta.Light != null)
        {
            tube.Gta.Light.Colour = new Vector3(1f, 0.3f, 0.7f);
            tube.Gta.Light.CapsuleLength = 2.0f;
            tube.Gta.Light.Intensity = 12;
        }
        yield return Frames(40);

        // Colour from a kelvin, and the light numbers to taste.
        foreach (var f in Say("Colour by temperature, intensity, falloff",
            "What you see is what the game does")) yield return f;
        if (point?.Gta.Light != null)
        {
            // the point sweeps its colour temperature, then brightens
            point.Gta.Light.UseTemperature = true;
            // The temperature sweeps from 1900 to 6620 over 60 frames. Then the intensity rises
            // from 8 to 23.6 over 40 frames.
            for (int f = 0; f < 60; f++) { point.Gta.Light.Temperature = 1900 + f * 80; yield return Frames(1); }
            for (int f = 0; f < 40; f++) { point.Gta.Light.Intensity = 8f + f * 0.4f; yield return Frames(1); }
        }

        foreach (var f in Say("Exported as they are (.ydr and Sollumz XML)",
            "Flags, fade distances, corona, volume: all the game fields")) yield return f;
        for (int f = 0; f < 90; f++) { vp.Camera.Orbit(2f, 0f); yield return Frames(1); }
        foreach (var f in EndFilm()) yield return f;
        Maximized = false;
        Hour = 13;
    }

    /// <summary>
    /// Animates a model's mesh: each frame applies the operation to a fresh copy
    /// of its rest shape at the eased progress, orbiting the camera if asked.
    /// </summary>
    IEnumerable<object> AnimMesh(SceneObject o, Action<PolyMesh,float> op, int frames, Viewport vp, float orbit)
    {
        // The rest shape is copied once. Each frame works on a fresh copy of it, so the operation
        // is never applied twice.
        var rest = o.Mesh.Clone();
        for (int f = 1; f <= frames; f++)
        {
            var m = rest.Clone();
            // Progress runs from 1/frames up to exactly 1, eased, so the last frame shows the full
            // operation.
            op(m, Ease((float)f / frames));
            o.Mesh = m; o.Touch();
            if (orbit != 0f) vp.Camera.Orbit(orbit, 0f);
            yield return Frames(1);
        }
    }

    /// <summary>The match the library would place for these words, as a start value for a step.</summary>
    (LibMaterial?, string, string) LibPick(params (string cat, string q)[] tries)
    {
        EnsureLibrary();
        // If the library cannot be loaded, or no try matches, the result is default, with a null
        // material. LibShow then does nothing.
        if (library == null) return default;
        foreach (var (cat, q) in tries)
        {
            // Only materials that are not decals and whose diffuse texture resolves to a path are
            // accepted. The tries are checked in order, and the first hit wins.
            var m = library.Search(cat, q).FirstOrDefault(x => !x.IsDecal && x.Diffuse != null
                     && library.TexturePath(x.Diffuse) != null);
            if (m != null) return (m, cat, q);
        }
        return default;
    }

    void LibShow((LibMaterial? m, string cat, string q) pick, LibraryAction act, Viewport vp)
    {
        if (pick.m == null) return;
        libraryOpen   = true;
        libraryAction = act;
        libCategory   = pick.cat;
        libSearch     = pick.q;
        libSelected   = pick.m;
        // Clearing the results key makes the library window redo its search for the new category
        // and query.
        libResultsKey = null;
        // The window is anchored 735 pixels in from the right edge of the display and 50 pixels
        // below the top of the viewport.
        libWinAt      = new Vector2(ImGui.GetIO().DisplaySize.X - 735f, vp.Y + 50f);
    }

    /// <summary>Puts a matched library set on faces, UVs fitted to their world size.</summary>
    void LibOnFaces(SceneObject o, IEnumerable<int> faces, LibMaterial lm,
                    float? tile = null, bool walls = false)
    {
        if (lm == null) return;
        var m   = LibraryMaterial(lm);
        // Face indices outside the mesh are dropped, and duplicates are applied only once.
        var set = faces.Where(f => f >= 0 && f < o.Mesh.Faces.Count).ToHashSet();
        // When no tile size is given, the library value is used, but never below 1.25m.
        float tileM = tile ?? Math.Max(lm.TileMetres, 1.25f);
        foreach (var fi in set)
        {
            var f   = o.Mesh.Faces[fi];
            f.MatId = m.Id;
            // The normal is taken to world space, so the choice of projection follows the placed
            // object, not its local axes.
            var n = Vector3.Normalize(Vector3.TransformNormal(o.Mesh.FaceNormal(fi), o.World));
            for (int i = 0; i < f.V.Length; i++)
            {
                var w = Vector3.Transform(o.Mesh.Verts[f.V[i]], o.World);
                // The horizontal coordinate flips with the sign of the normal, so opposite walls
                // read the same way round. It uses Y for faces facing along X, and -X otherwise.
                float across = MathF.Abs(n.X) > MathF.Abs(n.Y) ? w.Y * MathF.Sign(n.X)
                                                              : -w.X * MathF.Sign(n.Y);
                // Faces whose normal is more than about 0.7 in Z count as floors or ceilings and
                // take a top-down projection. All other faces use the vertical mapping.
                var uv = MathF.Abs(n.Z) > .7f ? new Vector2(w.X, -w.Y)
                    : walls ? new Vector2(-w.Z, across)
                    : new Vector2(across, -w.Z);
                // Dividing by the tile size makes one UV unit equal one tile. With a 2m tile, a 4m
                // wall spans 2 repeats.
                f.UV[i] = uv / tileM;
            }
        }
        o.Touch();
    }

    static int FaceWhere(PolyMesh m, Vector3 n, Func<Vector3,bool> where)
        => Enumerable.Range(0, m.Faces.Count)
            .Where(i => Vector3.Dot(m.FaceNormal(i), n) > 0.95f && where(m.FaceCenter(i)))
            .DefaultIfEmpty(-1).First();

    /// <summary>
    /// The lot for the new model: a spot with ground at every corner, flat
    /// enough, and nothing already built inside its footprint, from the spot on
    /// up. Null when no spot within the radius fits.
    /// </summary>
    Vector3? FindLot(Vector3 centre, float radius, float w, float l)
    {
        // Each failed spot adds to exactly one of these counters, so lotStats can say why the
        // search found nothing. A spot with missing ground stops at its first missing sample and
        // is counted only under ground.
        int ground = 0, slopes = 0, built = 0;
        // This is computed but not read anywhere in this method.
        float reach = radius + 30f;
        float radSq = radius * radius;          // per-candidate distance compared squared
        var objs = Scene.Objects.Where(o => !o.Hidden).ToList();
        var spots = new List<Vector3>();
        // Height of what a ray straight down at (x, y) meets first, null on a miss or a road.
        float? GroundAt(float x, float y) => new SpotProbe { centre = centre, reach = reach, objs = objs }.GroundHeight(x, y);
        // Spots 8m apart, within the radius.
        for (float dx = -radius; dx <= radius; dx += 8f)
            for (float dy = -radius; dy <= radius; dy += 8f)
                if (dx * dx + dy * dy <= radSq) spots.Add(new Vector3(centre.X + dx, centre.Y + dy, 0));
        // Spots are sorted by squared distance to the centre, so the lot returned is the nearest
        // one that fits. Ties keep the order of the grid.
        foreach (var s in spots.OrderBy(s => {        // try the nearest spot first
            float dx = s.X - centre.X, dy = s.Y - centre.Y;
            return dx * dx + dy * dy; }))
        {
            // The footprint is padded by 3m on each side. For a 10 by 6 model, xh is 8 and yh is
            // 6, so a 16 by 12 area is sampled.
            float xh = w / 2 + 3, yh = l / 2 + 3;
            var zs = new List<float>(); bool ok = true;
            // Nine ground samples are taken: the centre, the four corners and the four edge
            // midpoints. A null sample at any of them rejects the spot.
            foreach (var (dx, dy) in new[] { (0f,0f), (-xh,-yh), (xh,-yh), (-xh,yh), (xh,yh),
                                             (0f,-yh), (0f,yh), (-xh,0f), (xh,0f) })
            {
                float? g = GroundAt(s.X + dx, s.Y + dy);
                if (g == null) { ok = false; ground++; break; }
                zs.Add(g.Value);
            }
            if (!ok)              continue;
            // If the samples differ by more than half a metre, the spot counts as a slope. For
            // example, samples of 12.1 and 12.7 are rejected.
            if (zs.Max() - zs.Min() > .5f) { slopes++; continue; }
            // The lowest sample becomes the lot height, so the box below is measured from the
            // lowest ground point.
            float z = zs.Min();
            var mn = new Vector3(s.X - xh, s.Y - yh, z + PlayStepDown);
            var mx = new Vector3(s.X + xh, s.Y + yh, z + PlayFallBack);
            // anything over 150m across that starts low is ground, not a building
            bool clear = objs.All(o => { var (bmn, bmx) = o.FastWorldBounds(); var s2 = bmx - bmn;
                // A very wide object whose base sits low is treated as terrain and never blocks a
                // lot. Without this rule, a ground mesh would overlap every candidate box.
                if (MathF.Max(s2.X, s2.Y) > 150f && bmn.Z < mn.Z + CarSpotHeight) return true;
                // small or flat things do not count as built
                if (MathF.Max(s2.X, MathF.Max(s2.Y, s2.Z)) < 3.5f || s2.Z < 1.2f) return true;
                // This is an inclusive overlap test on all three axes, so a box that only touches
                // the lot still blocks it.
                return !(bmx.X >= mn.X && bmn.X <= mx.X && bmx.Y >= mn.Y && bmn.Y <= mx.Y && bmx.Z >= mn.Z && bmn.Z <= mx.Z); });
            // and nothing overhead: a hit below the top of the lot is a roof
            if (clear)
                foreach (var (dx, dy) in new[] { (0f,0f), (-xh,-yh), (xh,-yh), (-xh,yh), (xh,yh) })
                {
                    // Rays start above the lot floor and point straight up. Only five points are
                    // cast, not the nine ground samples.
                    var ray = new Ray(new Vector3(s.X + dx, s.Y + dy, z + CarSpotHeight), Vector3.UnitZ);
                    var hit = Picking.PickNearest(objs, ref ray, null);
                    // A hit counts only if it is below the top of the lot. Anything higher
                    // overhead is allowed.
                    if (hit != null && hit.Value.Point.Z < z + PlayFallBack) { clear = false; break; }
                }
            if (!clear) { built++; continue; }
            // The stats are written on success as well, so they always describe the latest search.
            lotStats = $"{spots.Count} spots: {ground} road/no ground, {slopes} slope, {built} built; {objs.Count} models";
            return new Vector3(s.X, s.Y, z);
        }
        lotStats = $"{spots.Count} spots: {ground} road/no ground, {slopes} slope, {built} built; {objs.Count} models";
        return null;
    }

    static PolyMesh SoftBox(float w, float l, float h, Vector3 at, float round)
    {
        var m = Primitives.Box(w, l, h, 1, 1, 1, 0);
        var n = new HashSet<EdgeKey>();
        foreach (var f in m.Faces)
            for (int i = 0; i < f.V.Length; i++) n.Add(EdgeKey.Make(f.V[i], f.V[(i + 1) % f.V.Length]));
        // A round of 0 or less leaves the sharp box. The offset is applied after chamfering, so
        // the chamfer works on the box at the origin.
        if (round > 0) MeshOps.ChamferEdges(m, n, round);
        for (int i = 0; i < m.Verts.Count; i++) m.Verts[i] += at;
        return m;
    }
}
