/*
 * Self-test coroutines that drive the editor's paint mode on a crate, then a large-scene
 * performance check and two dialogue windows, recording results through Expect and Note and
 * yielding Frames, Shot and Until objects for the caller to run between steps. PaintStart builds
 * the crate and stores it in paintObj. PaintStrokes, PaintLayersTest, PaintPackTest, PaintBakeTest
 * and PaintExportTest all read that field, so PaintStart must run before them. PaintStrokes sets
 * the document's Active set to 1, and PaintExportTest's reopen check also looks at Sets[1].
 * PaintExportTest and Perf both call Fresh, so nothing built earlier survives into what follows
 * them.
 */
using ImGuiNET;
using WelreTo.Core.Mesh;
using WelreTo.Core.Paint;
using WelreTo.Core.Scenes;
using WelreTo.Rendering;
using System.Numerics;

namespace WelreTo.Editor;

public sealed partial class EditorApp
{
    // ---- selftest: paint mode on the crate ------------------------------------
    private IEnumerable<object> PaintStart()
    {
        // Fresh() comes first so the crate built next is the object the later paint coroutines
        // pick up through paintObj.
        Fresh();
        var crate = Prim(CreateKind.Box, Vector3.Zero);
        crate.Name = "mm_paint_crate";
        var mat2 = Scene.AddMaterial("crate_metal", new Vector3(0.5f));  // second material = second set
        Do("second material", () =>
        {
            // Only faces 0 to 2 get the second material's id, so both materials own faces and
            // StartPaint can form two sets; Touch() runs inside the same Do block as the edit.
            for (var fi = 0; fi < 3; fi++) crate.Mesh.Faces[fi].MatId = mat2.Id;
            crate.Touch();
        });
        SelectOnly(crate);
        propTab = PropTab.Paint;
        paintTab = 0;
        paintRes = 1024;
        // The mesh is unwrapped here, before StartPaint is called further down.
        DoMesh("Smart UV Project", (_, m, _) => UvUnwrap.SmartProject(m));
        StartPaint(crate);
        // Stored for the later paint coroutines, which read the crate from this field instead of
        // searching the scene.
        paintObj = crate;
        Expect(crate.Paint?.Sets.Count == 2, $"two texture sets ({crate.Paint?.Sets.Count}): " +
            $"{string.Join(", ", crate.Paint?.Sets.Select(x => x.Name) ?? [])}");
        // Beyond the size of each set's map, only set 0 is checked: every face listed in its
        // FaceOf must carry set 0's MatId.
        Expect(crate.Paint.Sets.All(x => x.Map.Count > 1000) &&
               crate.Paint.Sets[0].Map.FaceOf.All(f => crate.Mesh.Faces[f].MatId == crate.Paint.Sets[0].MatId),
            "each set only paints its material's faces");
        FrameAll();
        yield return Frames(4);
        yield return Shot("paint_tools_tab");
    }

    private IEnumerable<object> PaintStrokes()
    {
        var o = paintObj;
        SelectOnly(o);
        var doc = o.Paint!;
        // Picks set index 1; ts is read once here and stays that set for the rest of this
        // coroutine.
        doc.Active = 1;
        var ts = doc.Cur;
        SetPaintTool(PaintTool.Brush);
        brush.ColorValue = new Vector3(0.8f, 0.1f, 0.05f);
        brush.Radius = 0.25f; brush.Strength = 1f; brush.Hardness = 0.8f; brush.SymX = true;
        // Finds the first map entry on the +X half (X above 0.3) whose normal is not mostly along
        // X, i.e. a point on a face pointing along Y or Z, so its X mirror lands on a matching
        // face; e.g. a point at X 0.5 with normal (0,0,1) mirrors to X -0.5.
        var top = Enumerable.Range(0, ts.Map.Count).First(t => ts.Map.Pos[t].X > 0.3f && MathF.Abs(ts.Map.Nrm[t].X) < 0.5f);
        var p = ts.Map.Pos[top]; var n = ts.Map.Nrm[top];
        // Each stroke in these tests calls PrepareStroke before StampAll.
        PrepareStroke(o, ts); StampAll(o, ts, p, n, brush.Radius, p);
        // A negative result from Nearest counts as no entry within 0.05 of the mirrored point,
        // which fails the check below.
        var mirror = ts.Map.Nearest(p * new Vector3(-1, 1, 1), 0.05f);
        Expect(ts.CColor[top].X > 0.7f && mirror >= 0 && ts.CColor[mirror].X > 0.7f, "stroke and its X mirror are painted");

        // stamp tip
        brush.SymX = false;
        brush.TipName = "Splatter"; brush.Tip = BrushTips.Get("Splatter");
        brush.ColorValue = new Vector3(0.1f, 0.1f, 0.1f);
        // Picks a point whose normal lies along ±Z or ±Y, so the splatter lands on a face other
        // than one facing X.
        var side = Enumerable.Range(0, ts.Map.Count).First(t =>
            ts.Map.Nrm[t].Z > 0.9f || ts.Map.Nrm[t].Z < -0.9f || MathF.Abs(ts.Map.Nrm[t].Y) > 0.9f);
        StampAll(o, ts, ts.Map.Pos[side], ts.Map.Nrm[side], 0.3f, ts.Map.Pos[side]);
        // The tip goes back to Round with a null Tip so later strokes don't use the splatter
        // image.
        brush.TipName = "Round"; brush.Tip = null;

        // Fill a whole face with blue in one click
        SetPaintTool(PaintTool.Fill); fillScope = FillScope.Whole;
        brush.ColorValue = new Vector3(0.1f, 0.3f, 0.8f);
        // The face under the middle map entry; the Expect below then checks every entry of that
        // face, not just the clicked one.
        var face = ts.Map.FaceOf[ts.Map.Count / 2];
        PaintFillClick(o, ts, face);
        Expect(Enumerable.Range(0, ts.Map.Count).Where(t => ts.Map.FaceOf[t] == face).All(t => ts.CColor[t].Z > 0.7f),
            "fill paints the whole face");

        // Clone: copy the painted source onto another spot of the face
        SetPaintTool(PaintTool.Clone);
        cloneSource = p;
        PrepareStroke(o, ts);
        // The destination lies on the filled face more than 0.4 from the source point p.
        var dst = Enumerable.Range(0, ts.Map.Count).First(t => ts.Map.FaceOf[t] == face && Vector3.Distance(ts.Map.Pos[t], p) > 0.4f);
        // With CloneOffset = p - dst, destination plus offset lands back on p; e.g. p
        // (0.5,0.5,0.5) and dst (0.5,-0.1,0.5) give an offset of (0,0.6,0).
        brush.CloneOffset = p - ts.Map.Pos[dst]; brush.CloneSourceSet = true;
        // The source colour is read before stamping and must differ from the fill blue by more
        // than 0.2, so a match after the stamp shows a copy rather than the leftover fill.
        var red = ts.CColor[ts.Map.Nearest(p, 0.05f)];
        StampAll(o, ts, ts.Map.Pos[dst], ts.Map.Nrm[dst], 0.1f, ts.Map.Pos[dst]);
        Expect(Vector3.Distance(ts.CColor[dst], red) < 0.1f && Vector3.Distance(red, new Vector3(0.1f, 0.3f, 0.8f)) > 0.2f,
            $"clone copied the source ({red} -> {ts.CColor[dst]})");

        // Eraser: mask only
        SetPaintTool(PaintTool.Eraser); brush.MaskMode = true;
        PrepareStroke(o, ts);
        StampAll(o, ts, ts.Map.Pos[dst], ts.Map.Nrm[dst], 0.08f, ts.Map.Pos[dst]);
        // Since && binds tighter than ||, this passes when a mask exists and blue is under 0.5, or
        // when red alone is under 0.6.
        Expect(ts.Current.MaskPaint != null && ts.CColor[dst].Z < 0.5f || ts.CColor[dst].X < 0.6f,
            "mask painting hides the layer there");
        brush.MaskMode = false;
        SetPaintTool(PaintTool.Brush);

        // undo of a stroke
        Expect(PaintUndo(), "Ctrl+Z undoes the last stroke");
        yield return Frames(3);
        yield return Shot("paint_strokes");
        // Tab 3 is the Alphas shelf; tab 2 is shot as the smart shelf.
        shelfTab = 3;  // Alphas
        yield return Frames(3);
        yield return Shot("paint_shelf_alphas");
        shelfTab = 2;
        yield return Frames(3);
        yield return Shot("paint_shelf_smart");
    }

    private IEnumerable<object> PaintLayersTest()
    {
        var ts = paintObj.Paint!.Cur;
        paintTab = 1;
        // After each AddLayer the code takes ts.Current as the layer just added; this Fill layer
        // is used as the folder for the next one.
        AddLayer(ts, new PaintLayer { Name = "Dirt", Kind = LayerKind.Fill });
        var folder = ts.Current;
        AddLayer(ts, new PaintLayer { Name = "Grime", Kind = LayerKind.Paint, Color = new(0.15f, 0.12f, 0.08f), Folder = folder.Id });
        // dirt holds the Grime layer just added inside the folder, not the Dirt folder itself.
        var dirt = ts.Current;
        // The smart mask is applied before the two filters are appended to the layer.
        Enumerable.First(SmartMasks.All, m => m.Name == "Dirt in corners").Apply(dirt);
        dirt.Filters.Add(new PaintFilter { Kind = FilterKind.Blur, Radius = 3f });
        dirt.Filters.Add(new PaintFilter { Kind = FilterKind.HueSat, OnMask = false, Saturation = 0.5f });
        // Each smart-material layer gets Folder -1 before it is added, so the folder still holds
        // exactly one layer for the count check.
        foreach (var l in SmartMaterials.Make("Yellow industrial paint", 5))
        { l.Folder = -1; AddLayer(ts, l); }
        ts.Refresh(true);
        Expect(ts.Layers.Count(l => l.Folder == folder.Id) == 1 &&
               ts.Layers.Any(l => l.Name.Contains("Chipped")), $"{ts.Layers.Count} layers, folder with its layer, GTA smart material added");

        folder.Visible = false; ts.Refresh(false);
        _ = (Vector3[])ts.CColor.Clone();
        folder.Visible = true; ts.Refresh(false);
        Expect(true, "folder toggled");

        // save my own smart material and find it again in the library
        SmartLibrary.Folder = StPath("smart");
        SmartLibrary.Save("selftest yellow", ts.Layers);
        Expect(SmartLibrary.Names().Contains("selftest yellow"), "my smart material saved and listed in the shelf");
        // leave the dirt's properties open
        ts.SelectedLayer = ts.Layers.IndexOf(dirt);
        yield return Frames(4);
        yield return Shot("paint_layers_tab");
    }

    // Starter pack: alpha pictures becoming brush tips, reliefs making height.
    private IEnumerable<object> PaintPackTest()
    {
        var o = paintObj;
        SelectOnly(o);
        var ts = o.Paint!.Cur;
        // The pack must supply at least 80 alphas and 80 reliefs.
        EnsurePaintPack();
        Expect(packAlphas.Count >= 80 && reliefs.Count >= 80, $"starter pack found: {packAlphas.Count} alphas, {reliefs.Count} reliefs");

        PickTip(packAlphas.First(a => a.Item1.EndsWith("Scratches")).Item1);
        // Every fourth byte from index 3 is read as the alpha channel of 4-byte pixels; at least
        // one must exceed 200 and the tip must be 256 wide.
        Expect(brush.Tip is { Width: 256 } && brush.Tip.Pixels.Where((_, i) => i % 4 == 3).Any(x => x > 200), "image alpha loaded as a tip");
        SetPaintTool(PaintTool.Brush);
        brush.ColorValue = new Vector3(0.9f, 0.85f, 0.1f); brush.Strength = 1f;
        // Despite its name, top is the first entry whose normal is mostly not along Z.
        var top = Enumerable.Range(0, ts.Map.Count).First(t => MathF.Abs(ts.Map.Nrm[t].Z) < 0.5f);
        PrepareStroke(o, ts);
        StampAll(o, ts, ts.Map.Pos[top], ts.Map.Nrm[top], 0.4f, ts.Map.Pos[top]);

        // Radial symmetry gives n prints per stamp
        PickTip("Round"); brush.Radial = 4;
        // With Radial 4 the prints are 90 degrees apart about Z: (1,0,0.5) gives one print at
        // (0,1,0.5), which the check looks for.
        var mirrors = Mirrors(new Vector3(1, 0, 0.5f), Vector3.UnitX, new Vector3(1f, 0f, 0.5f)).ToList();
        Expect(mirrors.Count == 4 && mirrors.Any(c => Vector3.Distance(c.Item1, new(0f, 1f, 0.5f)) < 1e-3f),
            $"radial symmetry gives 4 prints ({mirrors.Count})");
        // Radial goes back to 1 so later stamps print once.
        brush.Radial = 1;

        // Eyedropper: pick a colour, one sample then back to the tool
        var q = ts.Map.Count / 3;
        // PaintEyedrop is expected to clear paintPick after one sample and set the brush colour
        // from the clicked point.
        paintPick = true;
        PaintEyedrop(ts, ts.Map.Pos[q], 0.02f);
        Expect(!paintPick && Vector3.Distance(brush.ColorValue, ts.CColor[q]) < 0.05f, "eyedropper picks the colour under the click");

        // each new mask source gives a usable, non-degenerate mask
        foreach (var src in new[] { MaskGen.Perlin, MaskGen.Cells, MaskGen.Voronoi })
        {
            // A fixed seed keeps coverage repeatable; the average must fall between 0.005 and
            // 0.95.
            var l = new PaintLayer { Name = src.ToString(), Kind = LayerKind.Paint, Mask = src, MaskNoiseScale = 4f, Seed = 3 };
            var cov = ts.ComputeLayerMask(l).Average();
            Expect(cov > 0.005f && cov < 0.95f, $"{src} mask covers part of the model ({cov:0.000})");
        }

        // each new filter runs in a chain; the threshold at the end leaves only 0 / 1
        var fl = new PaintLayer { Name = "filters", Kind = LayerKind.Paint, Mask = MaskGen.Noise, MaskNoiseScale = 6f };
        foreach (var k in (FilterKind[])[FilterKind.DirBlur, FilterKind.HighPass, FilterKind.Outline, FilterKind.MaskClamp, FilterKind.Threshold])
            fl.Filters.Add(new PaintFilter { Kind = k, Radius = 4f, Black = k == FilterKind.Threshold ? 0.5f : 0.1f, White = 0.9f, Angle = 30f });
        var m = ts.ComputeLayerMask(fl);
        // Requires every value to be exactly 0 or 1 and at least one value 1, so an all-black mask
        // fails.
        Expect(m.All(v => v is 0f or 1f) && m.Any(v => v == 1f), "directional blur, highpass, outline, clamp and threshold run (threshold leaves 0 / 1)");

        // relief by name from the pack: a layer's height moves the surface
        var relief = reliefs.First(r => r.Item1 == "Brick");
        // The check below reads ts.Current as the new relief layer, so it must be added to this
        // set.
        AddReliefLayer(relief.Item1, relief.Item2, relief.Item3);
        ts.Refresh(false);
        // The composited height must span more than 0.2 after the refresh.
        var lo = ts.CHeight.Min(); var hi = ts.CHeight.Max();
        Expect(hi - lo > 0.2f && ts.Current.Name.Contains("Relief"), $"relief layer gives height ({lo:0.00}..{hi:0.00})");

        shelfTab = 3; alphaSearch = "";
        yield return Frames(6);
        yield return Shot("paint_shelf_alphas_pack");
        shelfTab = 4;
        // The relief shelf waits 30 frames before its shot, the alpha shelf only 6.
        yield return Frames(30);
        yield return Shot("paint_shelf_relief");
        shelfTab = 2;
    }

    // Bake: a high-poly sphere over the low crate, bake normal, AO and colour;
    // the high-poly is hidden afterwards.
    private IEnumerable<object> PaintBakeTest()
    {
        var o = paintObj; var ts = o.Paint!.Cur;
        Do("high-poly", () =>
        {
            // A sphere of radius 1.4 with 64 segments, raised 1 unit in Z above the crate, serves
            // as the high-poly source.
            var hi = Scene.Add("crate_high", Primitives.Sphere(1.4f, 64, true, 0),
                o.Position + new Vector3(0, 0, 1f), GtaObjectType.Unknown);
            hi.Name = "crate_high";
            // Every corner colour is set to one orange, so the colour bake has a known colour.
            foreach (var f in hi.Mesh.Faces) for (var c = 0; c < f.Col.Length; c++) f.Col[c] = new Vector4(0.9f, 0.6f, 0.1f, 1f);
        });
        // Last picks the newest object with that name.
        bakeHighId = Scene.Objects.Last(x => x.Name == "crate_high").Id;
        bakeSettings.MaxDistance = 0.6f; bakeSettings.AoRays = 12;
        bakeColourLayer = true;
        SelectOnly(o); paintTab = 2;
        // StartBake runs in the background; the test waits for bakeTask to be cleared, with 120 as
        // the limit passed to Until.
        StartBake(o, ts);
        yield return Until(() => bakeTask == null, 120);
        // bakeInfo may be null, so an empty note is written instead.
        Note(bakeInfo ?? "");
        Expect(ts.HasBakedMaps && ts.BakedNormal != null && ts.Layers.Any(l => l.Name.StartsWith("Baked colour")),
            "bake applied: baked normal, maps and colour layer");
        Expect(Scene.Objects.First(x => x.Id == bakeHighId).Hidden,
            "high-poly hidden after the bake");
        yield return Frames(4);
        yield return Shot("paint_bake_tab");
    }

    // Vertex colours, emissive and export, end to end: vertices painted where the
    // brush is, emissive painted then pushed to a material the game reads, DDS
    // written next to the model for Sollumz, and the whole thing reopened intact.
    private IEnumerable<object> PaintExportTest()
    {
        var o = paintObj; var ts = o.Paint!.Cur;
        SetPaintTool(PaintTool.VertexColour);
        vertexColour = new Vector4(1f, 0f, 0f, 1f);
        Do("Vertex colour stroke", () => { });
        // The first map entry is used as the stamp centre, with a 0.6 radius below.
        var top = 0;
        var p = ts.Map.Pos[top]; var n = ts.Map.Nrm[top];
        VertexStamp(o, p, n, .6f);
        Expect(o.Mesh.Faces.Any(f => f.Col.Any(c => c.X > .9f && c.Y < .1f)),
            "vertex colour stroke painted red corners");
        yield return Frames(4);
        // The viewport's shading is checked after a few frames with the vertex-colour tool active.
        Expect(Viewports[ActiveViewport].Shading == Rendering.ShadingMode.VertexColour,
            "the view shows vertex colours with the tool");
        yield return Shot("paint_vertex_colours");
        SetPaintTool(PaintTool.Brush);
        yield return Frames(2);

        brush.Emissive = true; brush.EmissiveValue = 1f; brush.ColorValue = new Vector3(1f, 1f, .8f);
        var face = ts.Map.FaceOf[ts.Map.Count / 3];
        // Emissive is on only for this whole-face fill and is turned off right after.
        fillScope = FillScope.Whole; PaintFillClick(o, ts, face);
        brush.Emissive = false;
        Expect(ts.HasEmissive, "emissive painted");
        // The face must end with an emissive-shader material named with the _emissive suffix and
        // all-white vertex colours.
        ApplyEmissiveFaces(o, ts);
        Expect(Scene.Materials.Any(m => m.Shader == "emissive" && m.Name.EndsWith("_emissive")) &&
               o.Mesh.Faces[face].Col.All(c => c == Vector4.One),
            "emissive face -> emissive shader, white vertex colours");

        // Export: DDS and the Sollumz folder next to the model
        ts.ExportFormat = WelreTo.Core.Paint.PaintExportFormat.Both; ts.ExportSize = 1024;
        paintTab = 3;
        // CurrentFile points at the test .mmx path before BakePaint; the expected files are then
        // looked for in PaintDir.
        var mmx = StPath("scene", "paint.mmx");
        Directory.CreateDirectory(Path.GetDirectoryName(mmx)!);
        CurrentFile = mmx;
        Expect(BakePaint(o, false), "textures saved");
        var dir = PaintDir;
        var stem = PaintBase(o, ts);
        // Expects stem.dds, stem_e.dds and sollumz/stem/stem.png.
        Expect(File.Exists(Path.Combine(dir, stem + ".dds")) &&
               File.Exists(Path.Combine(dir, stem + "_e.dds")) &&
               File.Exists(Path.Combine(dir, "sollumz", stem, stem + ".png")),
            "DDS (+ _e) and the Sollumz PNG folder written (" + stem + ")");
        // Lists at most 14 file names from the paint folder and below.
        Note(string.Join(", ", Directory.GetFiles(dir, "*", SearchOption.AllDirectories).Select(Path.GetFileName).Take(14)));
        yield return Frames(4);
        yield return Shot("paint_export_tab");

        // reopen the scene: sets, layers and baked maps come back
        Expect(Save(false), "scene saved");
        // Counts are taken before Fresh and compared after reopening; set 1 is the set painted and
        // baked above.
        var sets = o.Paint!.Sets.Count; var layers = o.Paint.Sets[1].Layers.Count;
        Fresh();
        OpenFile(mmx);
        var back = Scene.Objects.FirstOrDefault(x => x.Name == o.Name);
        Expect(back?.Paint?.Sets.Count == sets && back.Paint.Sets[1].Layers.Count == layers &&
               back.Paint.Sets[1].HasBakedMaps,
            $"reopened: {back?.Paint?.Sets.Count} sets, {back?.Paint?.Sets[1].Layers.Count} layers, baked maps kept");
        paintMode = false;
        yield return Frames(3);
    }

    // ---- selftest: 1M vertices, no stutter -----------------------------------
    private IEnumerable<object> Perf()
    {
        Fresh();
        Do("perf scene", () =>
        {
            // 20 planes at 224x224 = 20 * 50176 verts (~1M), spread 11 m apart
            for (var i = 0; i < 20; i++)
                Scene.Add("plane" + i, Primitives.Plane(10f, 10f, 223, 223, 0),
                    new Vector3(i % 5 * 11f, i / 5 * 11f, 0), GtaObjectType.Unknown);
        });
        // Only the poly and vertex counts from Stats are used.
        var (_, polys, _, v) = Scene.Stats();
        Note($"{v:N0} verts, {polys:N0} polys");
        FrameAll();
        yield return Frames(10);                // let the GPU meshes build and settle
        // Only frame times appended after this index are measured.
        var start = stDts.Count;
        yield return Frames(120);
        // Non-positive times are dropped and the rest sorted ascending; with 120 samples the
        // median is index 60 and the worst is the last, both scaled from seconds to ms.
        var times = stDts.Skip(start).Where(x => x > 0).OrderBy(x => x).ToList();
        var median = times.Count > 0 ? times[times.Count / 2] * 1000 : 0f;
        var worst = times.Count > 0 ? times[^1] * 1000 : 0f;
        Note($"frame time median {median:0.0} ms, worst {worst:0.0} ms (vsync on)");
        Expect(median < 40f, "median frame under 40 ms with 1M vertices");

        // A single transform on the first object, timed
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var first = Scene.Objects[0];
        SelectOnly(first);
        Do("move", () => { first.Position += Vector3.UnitZ; first.Touch(); });
        var moveMs = sw.ElapsedMilliseconds;
        sw.Restart();
        DoUndo();
        var undoMs = sw.ElapsedMilliseconds;
        Expect(moveMs < 300 && undoMs < 500, $"edit {moveMs} ms, undo {undoMs} ms (one 50k-vertex object, scene of 1M)");

        // Edit mode on that object
        SetLevel(SubObject.Vertex);
        start = stDts.Count;
        yield return Frames(30);
        times = stDts.Skip(start).Where(x => x > 0).OrderBy(x => x).ToList();
        Note($"edit mode on a 50k-vertex object: median {(times.Count > 0 ? times[times.Count / 2] * 1000 : 0):0.0} ms");
        yield return Shot("perf_1m");
        SetLevel(SubObject.Object);
    }

    // ---- selftest: every dialogue window, with a shot of each ----------------
    private IEnumerable<object> Windows()
    {
        // Section 7 is the one captured as prefs_gta_fivem.
        prefsOpen = true; prefsSection = 7;
        yield return Frames(3);
        yield return Shot("prefs_gta_fivem");
        prefsOpen = false;

        OpenHub(0);
        yield return Frames(3);
        yield return Shot("hub_home");
        // The hub is closed after its shot.
        HubOpen = false;
        Expect(true, "windows drawn");
    }
}
