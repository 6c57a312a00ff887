using System.Numerics;
using System.Text;
using WelreTo.Core.Gta;
using WelreTo.Core.Gta.Check;
using WelreTo.Core.Gta.Map;
using WelreTo.Core.Mesh;
using WelreTo.Core.Scenes;
using WelreTo.Rendering;

namespace WelreTo.Editor;

// Self-test bodies and a helper the EditorApp files call and no file held (gap list 04).
public sealed partial class EditorApp
{
    /// <summary>The Light tab: a light added under the selected Drawable shows in the scene lights,
    /// its temperature gives a warm or a cold colour, the sun shadows and the face orientation view
    /// switch on and off, a material click selects its faces, and the hub opens.</summary>
    private IEnumerable<object> LightsNormalsTest()
    {
        Fresh();
        var box = Prim(CreateKind.Box, Vector3.Zero);
        box.GtaType = GtaObjectType.Drawable;
        SelectOnly(box);
        propTab = PropTab.Light;
        ShowPanel = true;
        yield return Frames(3);

        // Scene lights: the Point button's job, under the selected Drawable.
        int before = Scene.Objects.Count(o => o.GtaType == GtaObjectType.Light);
        AddLight(GtaLightKind.Point);
        var light = Current;
        yield return Frames(3);
        Expect(Scene.Objects.Count(o => o.GtaType == GtaObjectType.Light) == before + 1 && light?.Gta.Light != null
               && Scene.Parent(light) == box, $"a point light is added under the selected Drawable ({light?.Name})");
        if (light?.Gta.Light is not { } li) yield break;

        // Temperature: a candle is warm (more red than blue), a cold light the other way.
        li.UseTemperature = true;
        li.Temperature = 1900;
        var warm = GtaLight.Kelvin(li.Temperature);
        li.Temperature = 9000;
        var cold = GtaLight.Kelvin(li.Temperature);
        Expect(warm.X > warm.Z && cold.Z > cold.X, $"temperature: 1900 K {warm}, 9000 K {cold}");
        yield return Frames(3);
        yield return Shot("light_tab");

        // Sun shadows on and off.
        bool shadows0 = Settings.SunShadows;
        Settings.SunShadows = !shadows0;
        yield return Frames(5);
        Settings.SunShadows = shadows0;
        yield return Frames(3);
        Note($"sun shadows switched {(!shadows0 ? "on" : "off")} and back");

        // Face orientation: back faces are drawn too, in their own colour.
        FaceOrientation = true;
        yield return Frames(3);
        Expect(renderer.NoCull, "face orientation draws back faces (no culling)");
        yield return Shot("face_orientation");
        FaceOrientation = false;
        yield return Frames(3);

        // Material click: the faces using the material become the polygon selection.
        var mat = Scene.AddMaterial("lights_test", new Vector3(0.2f, 0.6f, 0.9f));
        box.Mesh.Faces[0].MatId = mat.Id;
        box.Touch();
        SelectOnly(box);
        SelectByMaterial(mat.Id);
        yield return Frames(3);
        Expect(Level == SubObject.Polygon && SubSel(box).Faces.SetEquals(new[] { 0 }),
            "a material click selects the faces that use it");
        SetLevel(SubObject.Object);

        // The hub.
        OpenHub(0);
        yield return Frames(5);
        Expect(HubOpen, "the hub opens");
        yield return Shot("light_hub");
        HubOpen = false;
    }

    /// <summary>The MCP server (python/landenor_mcp.py) is started with the found Python, as an AI
    /// client starts it, and answers the MCP handshake and its tool list over the editor's API.
    /// Without Python or the server script there is nothing to drive, and the test says so.</summary>
    private IEnumerable<object> McpHouseTest()
    {
        Fresh();
        Expect(Api.Running && Api.Port > 0, $"API server running on 127.0.0.1:{Api.Port}");
        var py = FindPython();
        if (py == null) { Note("no Python on this PC: MCP part skipped"); yield break; }
        if (!File.Exists(McpScript)) { Note("no MCP server script at " + McpScript + ": MCP part skipped"); yield break; }
        var run = new McpRun
        {
            py = py, mcp = McpScript, owner = this, replies = new List<string>(),
            reqs = new List<string>
            {
                "{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"initialize\",\"params\":{\"protocolVersion\":\"2024-11-05\",\"capabilities\":{},\"clientInfo\":{\"name\":\"landenor-selftest\",\"version\":\"1\"}}}",
                "{\"jsonrpc\":\"2.0\",\"method\":\"notifications/initialized\"}",
                "{\"jsonrpc\":\"2.0\",\"id\":2,\"method\":\"tools/list\"}",
            },
        };
        run.run = Task.Run(run.Run);
        yield return Until(run.IsDone, 60);
        if (!string.IsNullOrWhiteSpace(run.err)) Note("server: " + run.err.Trim());
        string init = run.ReplyAt(0), tools = run.ReplyAt(1);
        Expect(init.Contains("\"result\"") && init.Contains("\"id\":1"), "MCP initialize answered: " + init[..Math.Min(init.Length, 120)]);
        Expect(tools.Contains("\"tools\""), "MCP tools/list answered: " + tools[..Math.Min(tools.Length, 200)]);
        Expect(run.exit == 0, $"the MCP server ends when its input closes (exit code {run.exit})");

        // What the scripted session leaves in the scene is checked as an export would check it.
        var issues = GtaChecker.Run(Scene);
        Note($"GTA check: {issues.Count(i => i.Level == CheckLevel.Error)} errors, {issues.Count(i => i.Level == CheckLevel.Warning)} warnings");
    }

    /// <summary>A stream folder (LANDENOR_STREAM_DIR, copied aside) opens in MAP mode with its
    /// .ymap, .ytyp and models, a model placed by one of its maps is moved, SAVE writes the .ymap back
    /// in place, and the folder read again has the model where it was moved to.</summary>
    private IEnumerable<object> MapStreamTest()
    {
        string? src = Environment.GetEnvironmentVariable("LANDENOR_STREAM_DIR");
        if (string.IsNullOrEmpty(src) || !Directory.Exists(src)) { Note("LANDENOR_STREAM_DIR names no folder: not checked"); yield break; }
        string? gtaFolder = SelfTestArgs.ElementAtOrDefault(0);
        // A copy, so that the folder itself is not rewritten by the test.
        string dir = StPath("stream_copy");
        if (Directory.Exists(dir)) Directory.Delete(dir, true);
        foreach (string f in Directory.EnumerateFiles(src, "*.*", SearchOption.AllDirectories))
        {
            string to = Path.Combine(dir, Path.GetRelativePath(src, f));
            Directory.CreateDirectory(Path.GetDirectoryName(to)!);
            File.Copy(f, to);
        }

        Fresh();
        SetMapMode(true);
        ClearMapBuild();
        if (game == null && !string.IsNullOrEmpty(gtaFolder))
        {
            Settings.GtaFolder = gtaFolder;
            if (gameTask == null || gameTask.IsCompleted) StartGameLoad(gtaFolder);
        }
        yield return Until(() => game != null || gameError != null, 400);
        OpenStreamFolder(dir);
        Note("opened " + src + ": " + status);
        Expect(stream != null && stream.Ymaps.Count > 0, $"the stream folder opens: {stream?.Ymaps.Count} .ymap, {stream?.Ytyps.Count} .ytyp, {(stream?.Models.Count ?? 0) + (stream?.Dictionaries.Count ?? 0)} models");
        if (stream == null) yield break;
        yield return Settle(() => archLoading == 0, 180);
        yield return Frames(20);
        yield return Shot("map_stream_open");

        var pick = MapLive().Where(o => entOf.TryGetValue(o.Id, out var e) && stream.Contains(e.Doc.FilePath))
            .OrderByDescending(o => o.Mesh?.Faces.Count ?? 0).FirstOrDefault();
        Expect(pick != null, "a model placed by a .ymap of the folder is on the map");
        if (pick == null) yield break;
        string? arch = pick.Gta.MapArchetype;
        string file = entOf[pick.Id].Doc.FilePath ?? "";
        var moved = pick.Position + new Vector3(1, 0, 0);
        SelectOnly(pick);
        PinPickedMaps();
        Do("Move", () => { pick.Position = moved; pick.Touch(); });
        yield return Frames(10);

        var t0 = File.GetLastWriteTimeUtc(file);
        int saved = SaveMaps();
        Expect(saved > 0 && File.GetLastWriteTimeUtc(file) >= t0 && Path.GetFullPath(file).StartsWith(Path.GetFullPath(dir)),
            $"SAVE writes {saved} .ymap back into the folder ({Path.GetFileName(file)}); {status}");

        // Read again from disk: the moved model stands where it was moved to.
        CloseStreamFolder();
        yield return Frames(5);
        OpenStreamFolder(dir);
        yield return Settle(() => archLoading == 0, 180);
        yield return Frames(10);
        Expect(entOf.Values.Any(v => string.Equals(v.Doc.FilePath, file, StringComparison.OrdinalIgnoreCase) && string.Equals(v.Ent.Archetype ?? v.Ent.ArchetypeHash.ToString("X8"), arch, StringComparison.OrdinalIgnoreCase)
                                    && Vector3.Distance(v.Ent.Position, moved) < 0.01f),
            $"after reopening, {arch} stands at {moved}");
        yield return Shot("map_stream_saved");
    }

    /// <summary>Hiding an interior (its eye in the outliner hides the instance) hides every object
    /// of it, the map keeps it open while it is hidden, and it stays hidden after the camera has
    /// gone away and come back.</summary>
    private IEnumerable<object> MapMloHideTestOwnPath()
    {
        string? root = SelfTestArgs.ElementAtOrDefault(0);
        Fresh();
        Maximized = true;
        var vp = Viewports[ActiveViewport];
        vp.Camera.Ortho = false;
        vp.Shading = ShadingMode.Realistic;
        SetMapMode(true);
        ClearMapBuild();
        if (game == null && !string.IsNullOrEmpty(root))
        {
            Settings.GtaFolder = root;
            if (gameTask == null || gameTask.IsCompleted) StartGameLoad(root);
        }
        yield return Until(() => game != null || gameError != null, 400);
        yield return Until(() => world != null, 600);
        var cam = vp.Camera;
        MapStream = true;
        var spot = new Vector3(445, -1000, 30);
        GoTo(spot);
        cam.Distance = 35;
        cam.Pitch = 0.5f;
        yield return Settle(() => MapSettled(), 120);
        yield return Settle(() => mapStreamQueue.Count == 0 && mapLoadTask == null, 60);
        yield return Settle(() => interiors.Values.Any(i => i.ObjOf.Count > 0), 30);
        yield return Frames(20);

        var oi = interiors.Values.Where(i => i.ObjOf.Count > 0 && Scene.Find(i.InstanceId) != null)
            .OrderByDescending(i => i.ObjOf.Count).FirstOrDefault();
        Expect(oi != null, $"an interior is open near {spot} ({interiors.Count} open)");
        if (oi == null) yield break;
        var inst = Scene.Find(oi.InstanceId)!;
        yield return Shot("mlo_before_hide");

        // The eye of the interior's row hides its targets.
        foreach (var o in RowTargets(inst)) o.Hidden = true;
        yield return Frames(30);
        int shown = oi.ObjOf.Values.Count(id => Scene.Find(id) is { Hidden: false });
        Expect(oi.Hidden && shown == 0, $"hiding {oi.Doc.ArchetypeName} hides what is inside ({shown} of {oi.ObjOf.Count} still shown)");
        yield return Shot("mlo_hidden");

        // Away past the close radius and back: the hidden interior is kept, and stays hidden.
        GoTo(spot + new Vector3(MapInteriorRadius * 3, 0, 0));
        yield return Frames(150);
        GoTo(spot);
        yield return Frames(150);
        var again = interiors.Values.FirstOrDefault(i => i.InstanceId == oi.InstanceId);
        int shownAgain = again?.ObjOf.Values.Count(id => Scene.Find(id) is { Hidden: false }) ?? -1;
        Expect(again != null && again.Hidden && shownAgain == 0,
            $"it stays hidden after the camera went away and back (open {again != null}, {shownAgain} shown)");
        yield return Shot("mlo_still_hidden");

        if (Scene.Find(oi.InstanceId) is { } back)
            foreach (var o in RowTargets(back)) o.Hidden = false;
        yield return Frames(10);
    }

    /// <summary>The late edit of clip d in the UV test: every value of the section's float tracks,
    /// with the quantum and offset of a quantized one, times two, so d's texture slides twice as far
    /// as c's.</summary>
    private static string ScaleUvV(string sec)
    {
        const float k = 2f;
        string Times(string v) => (float.Parse(v, System.Globalization.CultureInfo.InvariantCulture) * k)
            .ToString(System.Globalization.CultureInfo.InvariantCulture);
        sec = System.Text.RegularExpressions.Regex.Replace(sec, @"<(Quantum|Offset) value=""([^""]+)"" />",
            m => $"<{m.Groups[1].Value} value=\"{Times(m.Groups[2].Value)}\" />");
        return System.Text.RegularExpressions.Regex.Replace(sec, @"<Values>([^<]*)</Values>",
            m => "<Values>" + string.Join(" ", m.Groups[1].Value.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Select(Times)) + "</Values>");
    }
}
