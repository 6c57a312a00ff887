/*
 * Each routine here is an iterator that yields step objects such as frame waits, screenshots and
 * condition waits, and something outside advances it, so state set between yields shows on screen
 * frame by frame. Each one starts by calling Fresh. TutGtaPanel records a guided film of the GTA
 * hub. After each simulated click it checks whether the click landed and, if not, sets the page or
 * category directly, so the film still plays through. PhotoTest and SplatTest build a scene, drive
 * one feature end to end and record results through Expect and Note. TerrainScout loads game data
 * if needed, imports likely car park assets one by one and logs what each brings in.
 */
using ImGuiNET;
using WelreTo.Core;
using WelreTo.Core.Mesh;
using WelreTo.Core.Gta;
using WelreTo.Core.Gta.Game;
using WelreTo.Core.Scenes;
using WelreTo.Core.Splats;
using WelreTo.Rendering;
using System.Drawing.Imaging;
using System.Numerics;
using D3D = SharpDX.Direct3D;
namespace WelreTo.Editor;

public sealed partial class EditorApp : IDisposable, WelreTo.Core.Addons.IAddonHost
{
    /// <summary>The tour of the GTA panel: create, tools, checks, object
    /// properties, export and the test server.</summary>
    private IEnumerable<object> TutGtaPanel()
    {
        Fresh();
        // Paint, sculpt and the hub are switched off, and the hub history is cleared, so the film
        // starts on the Home page with nothing earlier to go back to.
        paintMode = false;
        SculptMode = false;
        HubOpen = false;
        hubPage = HubPage.Home;
        hubBack.Clear();
        var vp = Viewports[ActiveViewport];
        vp.Camera.Ortho = false;
        vp.Shading = ShadingMode.Realistic;
        vp.Camera.Yaw = -2.2f;
        vp.Camera.Pitch = 0.45f;
        // This named box is selected again after the Create pages, so the Tools page acts on it
        // rather than on the room made in between.
        var prop = Prim(CreateKind.Box, new Vector3(0, 0, 0));
        prop.Name = "my_prop";
        vp.Camera.Frame(new Vector3(-4, -4, -1), new Vector3(4, 4, 4));
        SelectOnly(prop);
        Tool = Tool.Select;
        // The foreach-and-yield pattern passes every step of a nested routine on to the driver, so
        // films, captions, taps and clicks play strictly in order.
        foreach (var _ in StartFilm("19_gta_panel", 7)) yield return _;
        foreach (var _ in Say("The GTA panel", "Everything for GTA V and FiveM in one place, laid out like GIMS", 70)) yield return _;
        foreach (var _ in Say("F10 opens it", "Or the GTA button in the toolbar", 45)) yield return _;
        foreach (var _ in Tap(Keys.F10, 6)) yield return _;
        // If the simulated F10 did not open the hub, it is opened directly so the rest of the tour
        // can still run; the page and category checks below follow the same idea.
        if (!HubOpen) HubOpen = true;
        yield return Frames(40);
        foreach (var _ in Say("Create object: pick a category", "Model, Collision, MLO, Light - like GIMS", 45)) yield return _;
        foreach (var _ in ClickAt(TutCentre("g:Create object"))) yield return _;
        // The category is cleared before going to the Create page, so the page shows its category
        // list instead of the last category picked.
        if (hubPage != HubPage.Create) { gCreateCat = null; HubGo(HubPage.Create); }
        yield return Frames(30);
        foreach (var _ in ClickAt(TutCentre("gc:MLO"))) yield return _;
        if (gCreateCat != "MLO") gCreateCat = "MLO";
        yield return Frames(20);
        foreach (var _ in Say("Double-click to create it", "Here an MLO room: closed, normals inside", 45)) yield return _;
        // The object count is taken before the double-click; if it has not changed afterwards, the
        // room is created through GimsCreateObject instead.
        int n0 = Scene.Objects.Count;
        foreach (var _ in DoubleClickAt(TutCentre("gc:Room"), 20)) yield return _;
        if (Scene.Objects.Count == n0) GimsCreateObject("Room");
        vp.Camera.Frame(new Vector3(-5, -5, -1), new Vector3(5, 5, 5));
        yield return Frames(40);
        // Clearing the category returns the Create page to its list before the Collision category
        // is shown.
        gCreateCat = null;
        yield return Frames(15);
        foreach (var _ in ClickAt(TutCentre("gc:Collision"))) yield return _;
        gCreateCat = "Collision";
        yield return Frames(15);
        foreach (var _ in Say("Collision lives here too", "Collision from selection, collision box, collision settings", 45)) yield return _;
        yield return Frames(30);
        foreach (var _ in ClickAt(TutCentre("g:back"))) yield return _;
        if (hubPage != HubPage.Home) { hubPage = HubPage.Home; hubBack.Clear(); }
        yield return Frames(15);
        SelectOnly(prop);
        yield return Frames(4);
        foreach (var _ in Say("Tools: what to do with the selection", "Clone, collision from selection, vertex colours, clean up", 45)) yield return _;
        foreach (var _ in ClickAt(TutCentre("g:Tools"))) yield return _;
        if (hubPage != HubPage.GTools) HubGo(HubPage.GTools);
        yield return Frames(15);
        foreach (var _ in ClickAt(TutCentre("g:tab_game"))) yield return _;
        // The tab is set whatever the click did, so the fix-vertex-colour button on that tab is on
        // screen for the next click.
        gToolsTab = 1;
        yield return Frames(20);
        foreach (var _ in ClickAt(TutCentre("g:fixvc"))) yield return _;
        yield return Frames(40);
        foreach (var _ in ClickAt(TutCentre("g:back"))) yield return _;
        if (hubPage != HubPage.Home) { hubPage = HubPage.Home; hubBack.Clear(); }
        yield return Frames(15);
        foreach (var _ in Say("Checks: every GTA rule in one click", "Limbo, collision, vertex colours, names - and Fix all", 45)) yield return _;
        foreach (var _ in ClickAt(TutCentre("g:Checks"))) yield return _;
        // When the click did not reach the Checks page, the checks are also run here by hand, so
        // the page has results to show.
        if (hubPage != HubPage.Checks) { HubGo(HubPage.Checks); RunGtaChecks(); }
        // the checks open their own window; close it so the tour stays on the page
        checkOpen = false;
        yield return Frames(110);
        foreach (var _ in ClickAt(TutCentre("g:back"))) yield return _;
        if (hubPage != HubPage.Home) { hubPage = HubPage.Home; hubBack.Clear(); }
        yield return Frames(15);
        foreach (var _ in Say("Object properties", "Shell, prop, door or exterior; name, LOD, flags", 45)) yield return _;
        foreach (var _ in ClickAt(TutCentre("g:Object properties"))) yield return _;
        if (hubPage != HubPage.Object) HubGo(HubPage.Object);
        yield return Frames(60);
        foreach (var _ in ClickAt(TutCentre("g:back"))) yield return _;
        if (hubPage != HubPage.Home) { hubPage = HubPage.Home; hubBack.Clear(); }
        yield return Frames(15);
        foreach (var _ in Say("Export: a FiveM resource, ready to ensure", "ydr, ybn, ytyp, ymap and fxmanifest - or just the selected models", 45)) yield return _;
        foreach (var _ in ClickAt(TutCentre("g:Export"))) yield return _;
        if (hubPage != HubPage.Export) HubGo(HubPage.Export);
        yield return Frames(30);
        foreach (var _ in MouseTo(TutCentre("g:Export") + new Vector2(0, 120), 30, 0)) yield return _;
        yield return Frames(90);
        foreach (var _ in ClickAt(TutCentre("g:back"))) yield return _;
        if (hubPage != HubPage.Home) { hubPage = HubPage.Home; hubBack.Clear(); }
        foreach (var _ in Say("Server sends it to your test server", "Exported, copied and restarted in one click", 70)) yield return _;
        foreach (var _ in MouseTo(TutCentre("g:Server"), 25, 0)) yield return _;
        yield return Frames(40);
        foreach (var _ in EndFilm()) yield return _;
        // Both windows are closed after the film, so the hub and the checks window are not left
        // open.
        HubOpen = false;
        checkOpen = false;
    }

    /// <summary>The render end to end: start it, wait for the picture to be shown,
    /// and render the same room again at night.</summary>
    private IEnumerable<object> PhotoTest()
    {
        Fresh();
        // The window is maximised and viewport 3 is made active, so the screenshots show the view
        // the camera settings below apply to.
        Maximized = true;
        ActiveViewport = 3;
        const string bureau = @"C:\Users\demo\Desktop\WelreTo\out\bureau\bureau.mmx";
        var vp = Viewports[ActiveViewport];
        vp.Camera.Ortho = false;
        vp.Shading = ShadingMode.Realistic;
        // A saved scene is opened if it exists. Otherwise a small room is built with a crate and a
        // lamp object that carries a GtaLight, so the render still has walls, an object and a
        // light.
        if (File.Exists(bureau)) OpenFile(bureau);
        else
        {
            Scene.Add("room", Primitives.Room(5, 4, 2.6f), Vector3.Zero, GtaObjectType.PropCollision);
            Scene.Add("crate", Primitives.Box(1, 1, 1), new Vector3(0.5f, 0.3f, 0));
            Scene.Add("lamp", new PolyMesh(), new Vector3(0, 0, 2.3f), GtaObjectType.CollisionBox).Gta.Light = new GtaLight();
        }
        vp.Camera.Target = new Vector3(2.9f, 3.0f, 0.4f);   // looking into the room
        vp.Camera.Distance = 4.6f;
        vp.Camera.Yaw = -2.05f;
        vp.Camera.Pitch = 0.75f;
        InteriorLight = true;     // an interior MLO has no sky
        Selected.Clear();
        ActiveId = -1;
        yield return Frames(10);
        yield return Shot("photo_view");
        // FindRenderEngine returns null when no engine is found; the test logs that and stops,
        // because every later step needs it.
        string engine = FindRenderEngine();
        Note("engine: " + (engine ?? "none"));
        Expect(engine != null, "the free render engine is found on this PC");
        if (engine == null) yield break;
        photoFolder = StPath("photos");
        Directory.CreateDirectory(photoFolder);
        // These photo settings fix the first render. PhotoLight is later set to 3 for night, and
        // PhotoLight and PhotoQuality are set back at the end.
        Settings.PhotoQuality = 0;
        Settings.PhotoSize = 0;
        Settings.PhotoLight = 1;
        Settings.PhotoDenoise = true;
        Settings.PhotoExposure = 0f;
        Settings.PhotoSky = 1f;
        Settings.PhotoLamps = 1f;
        // StartPhotoRender returns whether the render started; any photoError text is appended to
        // the message.
        Expect(StartPhotoRender(), "render started" + (photoError != null ? ": " + photoError : ""));
        yield return Frames(30);
        yield return Shot("photo_progress");
        // This waits until PhotoRendering turns false, with a limit of 400, then four more frames
        // before checking the result.
        yield return Until(() => !PhotoRendering, 400);
        yield return Frames(4);
        Note($"{photoStatus} on {photoDevice}");
        // A pass needs both photoSrv set and the output file present on disk.
        Expect(photoSrv != null && File.Exists(photoOutput), "the picture is ready and shown" + (photoError != null ? ": " + photoError : ""));
        yield return Shot("photo_result");
        // night: the same room, sun down
        Settings.PhotoLight = 3;
        // Only PhotoLight changes, so this second render is the same room and view with the sun
        // down.
        Expect(StartPhotoRender(), "night render started");
        yield return Until(() => !PhotoRendering, 400);
        yield return Frames(4);
        Expect(photoSrv != null && File.Exists(photoOutput), "night picture ready");
        yield return Shot("photo_night");
        string log;
        // The log is read under the lock on photoLog, and its last six lines are noted.
        lock (photoLog) log = string.Join('\n', photoLog.TakeLast(6));
        Note(log);
        // PhotoLight is set to 0 and PhotoQuality to 1, photoOpen is set to false and photoFolder
        // is cleared after the test.
        Settings.PhotoLight = 0;
        Settings.PhotoQuality = 1;
        photoOpen = false;
        photoFolder = null;
    }

    /// <summary>A scanned room as a splat cloud: a floor, a wall, a sphere, a cube
    /// and some haze written as a .ply and as an upside-down .spz copy, both
    /// imported, then a save and a reopen that must keep the scan's look.</summary>
    private IEnumerable<object> SplatTest()
    {
        Fresh();
        Maximized = true;
        ActiveViewport = 3;
        // The fixed seed makes the cloud the same on every run, so screenshots can be compared.
        var rnd = new Random(3);
        // The tuple fields, as the code fills them, are position, size, rotation, colour and
        // opacity.
        var dots = new List<(Vector3, Vector3, Quaternion, Vector3, float)>();
        // a checkered floor
        for (int i = 0; i < 40000; i++)
        {
            float x = rnd.NextSingle() * 6f - 3f, y = rnd.NextSingle() * 6f - 3f;
            // The tile colour comes from the parity of the floored coordinates; for example x=1.2,
            // y=0.5 gives 1+0=1, so that dot gets the dark colour.
            bool light = ((int)MathF.Floor(x) + (int)MathF.Floor(y)) % 2 == 0;
            // Points are built with Z up and passed through SwapYZ before writing; the bounds
            // check after import expects the floor back at Z near 0.
            dots.Add((SwapYZ(new Vector3(x, y, 0)), new Vector3(0.04f, 0.04f, 0.004f),
                Quaternion.CreateFromAxisAngle(Vector3.UnitX, MathF.PI / 2),
                light ? new Vector3(0.85f, 0.8f, 0.7f) : new Vector3(0.35f, 0.3f, 0.28f), 0.95f));
        }
        // a wall
        for (int i = 0; i < 20000; i++)
            dots.Add((SwapYZ(new Vector3(rnd.NextSingle() * 6f - 3f, 3f, rnd.NextSingle() * 2.6f)), new Vector3(0.04f, 0.04f, 0.004f),
                Quaternion.Identity, new Vector3(0.9f, 0.88f, 0.82f), 0.95f));
        // a red sphere
        for (int i = 0; i < 15000; i++)
        {
            // Normalising a random vector puts the point on a unit sphere, which is then scaled to
            // radius 0.6 around the centre.
            var p = Vector3.Normalize(new Vector3(rnd.NextSingle() - 0.5f, rnd.NextSingle() - 0.5f, rnd.NextSingle() - 0.5f));
            dots.Add((SwapYZ(new Vector3(-0.8f, 0.5f, 0.6f) + p * 0.6f), new Vector3(0.03f),
                Quaternion.Identity, new Vector3(0.85f, 0.15f, 0.1f), 0.9f));
        }
        // a blue cube
        for (int i = 0; i < 15000; i++)
        {
            var r = new Vector3(rnd.NextSingle() - 0.5f, rnd.NextSingle() - 0.5f, rnd.NextSingle() - 0.5f);
            // One random axis is pushed to plus or minus 0.5, so the point lands on a face of a
            // unit cube rather than inside it.
            switch (rnd.Next(3))
            {
                case 0: r.X = MathF.Sign(r.X) * 0.5f; break;
                case 1: r.Y = MathF.Sign(r.Y) * 0.5f; break;
                default: r.Z = MathF.Sign(r.Z) * 0.5f; break;
            }
            dots.Add((SwapYZ(new Vector3(1.2f, 0.2f, 0.5f) + r), new Vector3(0.03f),
                Quaternion.Identity, new Vector3(0.15f, 0.3f, 0.85f), 0.9f));
        }
        // faint haze around it all
        for (int i = 0; i < 3000; i++)
            dots.Add((SwapYZ(new Vector3(rnd.NextSingle() * 10f - 5f, rnd.NextSingle() * 10f - 5f, rnd.NextSingle() * 5f)), new Vector3(0.15f),
                Quaternion.Identity, new Vector3(0.7f, 0.75f, 0.8f), 0.04f));
        Directory.CreateDirectory(StPath("scene"));
        string ply = StPath("scene", "scan_room.ply");
        string spz = StPath("scene", "scan_room.spz");
        SplatCloud.WritePly(ply, dots);
        // The SPZ copy negates Y and Z and turns each rotation 180° about X, so it is stored
        // upside down; its upright check shows whether import turns it back.
        SplatCloud.WriteSpzV2(spz, dots.Select(t => (new Vector3(t.Item1.X, -t.Item1.Y, -t.Item1.Z), t.Item2,
            Quaternion.CreateFromAxisAngle(Vector3.UnitX, MathF.PI) * t.Item3, t.Item4, t.Item5)).ToList(), 12);
        Cursor3D = Vector3.Zero;
        var scan = ImportFile(ply, null, null, null).FirstOrDefault();
        // The total is 40000+20000+15000+15000+3000 = 93000 dots, and all of them must arrive in a
        // single object's cloud.
        bool one = scan?.SplatCloud != null && scan.SplatCloud.Count == dots.Count;
        Expect(one, $"the .ply scan imports as one object ({scan?.SplatCloud?.Count} splats)");
        if (scan == null) yield break;
        var (lo, hi) = scan.WorldBounds();
        Note($"scan box {lo} .. {hi}");
        // The floor must sit within 0.05 of Z=0 and the top must be above 2.2, for the 2.6 m wall,
        // but below 4; the width must be above 5 for the 6 m floor.
        Expect(MathF.Abs(lo.Z) < 0.05f && hi.Z > 2.2f && hi.Z < 4f && hi.X - lo.X > 5f, "upright: floor on the ground, wall 2.6 m up");
        Expect(scan.Gta.Role == GtaRole.Reference && scan.Mesh.Faces.Count == 0, "never exported, nothing to click by mistake");
        var vp = Viewports[ActiveViewport];
        vp.Camera.Ortho = false;
        vp.Shading = ShadingMode.Realistic;
        InteriorLight = false;
        Hour = 13f;
        vp.Camera.Target = new Vector3(0, 0.5f, 0.8f);
        vp.Camera.Distance = 6.5f;
        vp.Camera.Yaw = -1.9f;
        vp.Camera.Pitch = 0.45f;
        Selected.Clear();
        ActiveId = -1;
        yield return Frames(20);
        // Drawn must reach the full dot count, so every splat was sent to the card in the last
        // frame.
        bool drawn = splats != null && splats.Drawn >= dots.Count;
        Expect(drawn, $"drawn on the graphics card ({splats?.Drawn} splats last frame)");
        yield return Shot("scan_view");
        scan.Splat.MinOpacity = 0.1f;
        yield return Frames(6);
        yield return Shot("scan_clean_haze");
        // A plain mesh box is added next to the scan, so the shot shows mesh and splats drawn
        // together.
        Scene.Add("blockout_box", Primitives.Box(1, 1, 1), new Vector3(0.2f, -1.2f, 0));
        yield return Frames(8);
        yield return Shot("scan_with_mesh");
        for (int i = 0; i < 20; i++)
        {
            vp.Camera.Yaw += 0.15f;
            yield return Frames(2);
        }
        yield return Shot("scan_orbit");
        // The copy is imported at X=8, off to the side of the first scan.
        var copy = ImportFile(spz, new Vector3(8, 0, 0), null, null).FirstOrDefault();
        Expect(copy?.SplatCloud != null && copy.SplatCloud.Format.StartsWith("SPZ"), "the .spz copy imports too (" + copy?.SplatCloud?.Format + ")");
        if (copy != null)
        {
            var (clo, chi) = copy.WorldBounds();
            Note($"spz box {clo} .. {chi}");
            Expect(MathF.Abs(clo.Z) < 0.05f && chi.Z > 2.2f && chi.Z < 4f, "the SPZ copy is upright too");
        }
        // The look is changed before saving, so the reopen can show it was stored; Size and Crop
        // are checked after the reopen.
        scan.Splat.Size = 0.7f;
        scan.Splat.Opacity = 0.6f;
        scan.Splat.Crop = true;
        string file = StPath("scene", "scan_scene.mmx");
        CurrentFile = file;
        Save(false);
        OpenFile(file);
        // This waits, with a limit of 60, until every object that names a splat file has its cloud
        // again.
        yield return Until(() => Scene.Objects.Where(x => x.SplatFile != null).All(x => x.SplatCloud != null), 60);
        // The reloaded scan is found by its .ply path, so the .spz copy cannot be picked by
        // mistake.
        var back = Scene.Objects.FirstOrDefault(x => x.SplatFile == ply);
        Expect(back?.SplatCloud != null && Math.Abs(back.Splat.Size - 0.7f) < 0.0001f && back.Splat.Crop, "saved and opened again: scan reloaded with its look");
        Selected.Clear();
        if (back != null)
        {
            Selected.Add(back.Id);
            ActiveId = back.Id;
            vp.Camera.Target = new Vector3(0, 0.5f, 0.8f);
            vp.Camera.Distance = 6.5f;
            vp.Camera.Yaw = -1.9f;
            vp.Camera.Pitch = 0.45f;
        }
        yield return Frames(10);
        yield return Shot("scan_panel");
    }

    /// <summary>Looks through the game for car parks and notes each one's size
    /// and terrain layers.</summary>
    private IEnumerable<object> TerrainScout()
    {
        Fresh();
        // Without a saved game folder, a default install path is used.
        string folder = Settings.GtaFolder ?? @"C:\Program Files\Rockstar Games\Grand Theft Auto V Legacy";
        if (game == null)
        {
            StartGameLoad(folder);
            // This waits until the game loads or reports an error, with a limit of 600; a failure
            // is noted below and the routine stops.
            yield return Until(() => game != null || gameError != null, 600);
        }
        if (game == null) { Note("no game: " + gameError); yield break; }
        var cands = new List<GameAsset>();
        foreach (string key in new[] { "carpark", "car_park", "parking", "_park", "pkng", "lot" })
            cands.AddRange(game.Search(key).Where(a => !cands.Contains(a)));
        Note($"{cands.Count} candidates: {string.Join(", ", cands.Take(60).Select(a => a.Name))}");
        int tried = 0;
        // Names starting with prop_ or containing _lod are skipped, and at most 30 are tried.
        foreach (var a in cands.Where(a => !a.Name.StartsWith("prop_") && !a.Name.Contains("_lod")).Take(30))
        {
            // The scene is reset for each candidate, so counts and bounds cover that one asset
            // only.
            Fresh();
            tried++;
            GameImport(a, null);
            yield return Until(() => pendingImports.Count == 0, 60);
            var tm = Scene.Materials.Where(m => m.IsTerrain).ToList();
            int faces = Scene.Objects.Sum(o => o.Mesh?.Faces.Count ?? 0);
            // When no object has faces, DefaultIfEmpty gives one default pair of zero vectors, so
            // the size logs as zero instead of Aggregate failing on an empty sequence.
            var (lo, hi) = Scene.Objects.Where(o => o.Mesh is { Faces.Count: > 0 })
                .Select(o => o.WorldBounds()).DefaultIfEmpty()
                .Aggregate((x, y) => (Vector3.Min(x.Item1, y.Item1), Vector3.Max(x.Item2, y.Item2)));
            // Each terrain material lists four layers by file name, with "-" where a layer is
            // null.
            Note($"{a.Name}: {faces} faces, size {hi - lo}, terrain {tm.Count}: {string.Join(" | ", tm.Select(m => m.Name + " [" + string.Join(", ", Enumerable.Range(0, 4).Select(i => Path.GetFileNameWithoutExtension(m.Layer(i) ?? "-"))) + "]"))}");
        }
        Note($"tried {tried}");
    }
}
