using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Http;
using System.Numerics;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows.Forms;
using ImGuiNET;
using WelreTo.Core.Gta.Library;
using WelreTo.Core.Mesh;
using WelreTo.Core.Modifiers;
using WelreTo.Core.Scenes;
using WelreTo.Core.Tools.Interior;

namespace WelreTo.Editor;

// The small types that the EditorApp methods share with their lambdas, local functions and
// iterators: each holds the locals those bodies capture and the lambda bodies their uses call.
public sealed partial class EditorApp
{
    // ---- lambdas' captured locals (classes: shared by reference) ----

    /// <summary>The snapping self-test's shared locals: two boxes A and B in one viewport.</summary>
    private sealed partial class SnapTestLocals
    {
        public EditorApp app;
        public Viewport vps;
        public SceneObject ba, bb;

        /// <summary>Orders A's corners: the one farthest along +X+Y+Z comes first.</summary>
        internal float CornerOrderA(int i) { var p = Vector3.Transform(ba.Mesh.Verts[i], ba.World); return p.X + p.Y + p.Z; }

        /// <summary>Orders B's corners: the one nearest along -X-Y-Z comes first.</summary>
        internal float CornerOrderB(int i) { var p = Vector3.Transform(bb.Mesh.Verts[i], bb.World); return p.X + p.Y + p.Z; }

        /// <summary>Drags A from <paramref name="from"/> to <paramref name="to"/>, noting what the
        /// hover offered to grab (<see cref="dragScript"/>).</summary>
        internal IEnumerable<object> Drag(Vector3 from, Vector3 to, string shot) => app.dragScript(vps, from, to, shot);

        /// <summary>The centre of the side face of <paramref name="o"/> that faces the camera most,
        /// and that face's outward direction (an X or Y axis).</summary>
        internal Vector3 SideFaceCentre(SceneObject o, out Vector3 dir)
        {
            var (mn, mx) = o.WorldBounds();
            Vector3 c = (mn + mx) * 0.5f, eye = vps.Camera.Eye;
            Vector3 d = eye - c;
            dir = MathF.Abs(d.X) > MathF.Abs(d.Y) ? new Vector3(MathF.Sign(d.X), 0, 0) : new Vector3(0, MathF.Sign(d.Y), 0);
            return new Vector3(dir.X > 0 ? mx.X : dir.X < 0 ? mn.X : c.X, dir.Y > 0 ? mx.Y : dir.Y < 0 ? mn.Y : c.Y, c.Z);
        }
    }

    /// <summary>The splat-room self-test's shared locals: the synthetic scan bytes, the measuring
    /// box and the last measure reply.</summary>
    private sealed partial class SplatRoomLocals
    {
        public List<byte> bytes;
        public SceneObject box;
        public JsonElement m2;

        /// <summary>Appends one point to the .splat bytes: position, a small scale, an opaque
        /// colour and the identity rotation (32 bytes). A .splat file is Y-up (the import turns it
        /// -90° about X), so the point x, y, z of the room goes in as x, -z, y.</summary>
        internal void AddPoint(float x, float y, float z, int r, int g, int b)
        {
            foreach (float f in new[] { x, -z, y, 0.02f, 0.02f, 0.02f }) bytes.AddRange(BitConverter.GetBytes(f));
            bytes.Add((byte)r); bytes.Add((byte)g); bytes.Add((byte)b); bytes.Add(255);
            bytes.Add(255); bytes.Add(128); bytes.Add(128); bytes.Add(128);
        }

        /// <summary>Picks the measuring box for removal.</summary>
        internal bool IsMeasureBox(SceneObject o) => o == box;

        /// <summary>A number of the last measure reply.</summary>
        internal float MeasureValue(string key) => m2.GetProperty(key).GetSingle();
    }

    /// <summary>The arch-door tutorial's shared locals: the editor, its view and the wall.</summary>
    private sealed partial class ArchDoorLocals
    {
        public EditorApp app;
        public Viewport vp;
        public SceneObject wall;

        /// <summary>The screen point of the wall's front face at <paramref name="x"/> along it and
        /// <paramref name="z"/> up from its foot.</summary>
        internal Vector2 WallPoint(float x, float z)
        {
            var (mn, mx) = app.Scene.Find(wall.Id).WorldBounds();
            var c = (mn + mx) * 0.5f;
            return app.ScreenOf(vp, new Vector3(c.X + x, mn.Y, mn.Z + z));
        }

        /// <summary>Presses and releases one key.</summary>
        internal IEnumerable<object> PressKey(Keys k)
        {
            app.KeyDownT(k);
            yield return Frames(3);
            app.KeyUpT(k);
            yield return Frames(6);
        }

        /// <summary>The wall's opening modifier, if it has one.</summary>
        internal WallOpeningModifier OpeningModifier() =>
            app.Scene.Find(wall.Id)?.Modifiers?.OfType<WallOpeningModifier>().FirstOrDefault();

        /// <summary>The wall's openings, for the test's messages.</summary>
        internal string OpeningsText() => OpeningModifier() is { } m
            ? string.Join("; ", m.Openings.Select(o => $"{o.Shape} {o.Width:0.00} x {o.Height:0.00}, {o.Segments} segments"))
            : "no openings";
    }

    /// <summary>The modifier panel's row layout: a label column <see cref="lw"/> wide.</summary>
    private sealed partial class ModifierRowLayout
    {
        public int lw;

        /// <summary>A label in the left column, the field after it on the same line.</summary>
        internal void Label(string label)
        {
            ImGui.AlignTextToFramePadding();
            ImGui.TextUnformatted(label);
            ImGui.SameLine(lw);
            ImGui.SetNextItemWidth(-1);
        }

        /// <summary>A labelled row of X, Y and Z check boxes; true when one changed.</summary>
        internal bool AxisChecks(string label, ref bool x, ref bool y, ref bool z)
        {
            Label(label);
            bool c = ImGui.Checkbox("X##" + label, ref x);
            ImGui.SameLine(); c |= ImGui.Checkbox("Y##" + label, ref y);
            ImGui.SameLine(); c |= ImGui.Checkbox("Z##" + label, ref z);
            return c;
        }
    }

    /// <summary>The forge self-test's shared locals: the editor and the weapon and vehicle
    /// resource folders it reads back.</summary>
    private sealed partial class ForgeTestLocals
    {
        public EditorApp app;
        public string wdir, vdir;

        /// <summary>True once the game files are loaded or failed to load.</summary>
        internal bool GameReady() => app.game != null || app.gameError != null;

        /// <summary>A file of the weapon resource, "" when missing.</summary>
        internal string WeaponFile(string rel) => wdir != null && File.Exists(Path.Combine(wdir, rel)) ? File.ReadAllText(Path.Combine(wdir, rel)) : "";

        /// <summary>How far a fitted wheel is from the donor's wheel of the same name.</summary>
        internal float WheelOffset(KeyValuePair<string, Vector3> w) =>
            app.vehicleDonor != null && app.vehicleDonor.Wheels.TryGetValue(w.Key, out var d) ? Vector3.Distance(w.Value, d) : 99f;

        /// <summary>A file of the vehicle resource, "" when missing.</summary>
        internal string VehicleFile(string rel) => vdir != null && File.Exists(Path.Combine(vdir, rel)) ? File.ReadAllText(Path.Combine(vdir, rel)) : "";
    }

    /// <summary>The background-import self-test's shared locals.</summary>
    private sealed partial class ImportTestLocals
    {
        public EditorApp app;
        public int frames;

        /// <summary>Counts a drawn frame and is true once the import has finished.</summary>
        internal bool FrameDone() { frames++; return app.importTask == null; }
    }

    /// <summary>The API self-test's shared locals: the HTTP replies and the Python run.</summary>
    private sealed partial class ApiTestLocals
    {
        public EditorApp app;
        public string a, b, c;
        public Task t, run;
        public string py, script;
        public StringBuilder output;
        public int exit;

        /// <summary>Calls the API over HTTP as an outside program would: once without the token,
        /// then creating a box and adding a Mirror modifier to it.</summary>
        internal void CallApi()
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
            string url = $"http://127.0.0.1:{app.Api.Port}/rpc";
            string Post(string body, bool token)
            {
                var req = new HttpRequestMessage(HttpMethod.Post, url) { Content = new StringContent(body, Encoding.UTF8, "application/json") };
                if (token) req.Headers.Add("X-Landenor-Token", app.Api.Token);
                var r = http.Send(req);
                return (int)r.StatusCode + " " + r.Content.ReadAsStringAsync().Result;
            }
            a = Post("{\"method\":\"scene.list\"}", false);
            b = Post("{\"method\":\"object.create\",\"params\":{\"kind\":\"box\",\"name\":\"api_box\",\"position\":[1,2,0],\"params\":{\"Width\":3}}}", true);
            c = Post("{\"method\":\"modifier.add\",\"params\":{\"name\":\"api_box\",\"type\":\"Mirror\"}}", true);
        }

        internal bool CallsDone() => t.IsCompleted;

        /// <summary>Runs the Python package's API test with the found interpreter, the server's
        /// port and token in its environment as RunScript gives them, collecting its output and
        /// exit code.</summary>
        internal void RunPython()
        {
            var psi = new ProcessStartInfo(py, $"\"{script}\"")
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true,
                WorkingDirectory = Path.GetDirectoryName(script)!,
                Environment = { ["LANDENOR_PORT"] = app.Api.Port.ToString(), ["LANDENOR_TOKEN"] = app.Api.Token, ["PYTHONIOENCODING"] = "utf-8" },
            };
            using var p = Process.Start(psi)!;
            p.OutputDataReceived += (_, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
            p.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
            p.BeginOutputReadLine(); p.BeginErrorReadLine();
            if (!p.WaitForExit(140_000)) { try { p.Kill(true); } catch { } }
            p.WaitForExit();
            exit = p.HasExited ? p.ExitCode : -1;
        }

        internal bool PythonDone() => run.IsCompleted;
    }

    /// <summary>The asset-browser self-test's shared locals.</summary>
    private sealed partial class AssetTestLocals
    {
        public EditorApp app;
        public string tp;

        /// <summary>The first item's thumbnail is on disk again.</summary>
        internal bool FirstThumbOnDisk() => tp != null && File.Exists(tp);
        /// <summary>The game files are loaded or failed.</summary>
        internal bool GameReady() => app.game != null || app.gameError != null;
        /// <summary>The game's props are listed.</summary>
        internal bool PropsListed() => app.assetItems.Count > 0;
        /// <summary>An item's thumbnail is on disk.</summary>
        internal bool ThumbOnDisk(AssetItem it) => File.Exists(app.ThumbPath(it));
        internal bool ThumbOnDiskShown(AssetItem it) => File.Exists(app.ThumbPath(it));
        /// <summary>An item's thumbnail has been made this session.</summary>
        internal bool ThumbMade(AssetItem it) => app.thumbDone.Contains(it.Key);
        internal bool ThumbMadeAway(AssetItem it) => app.thumbDone.Contains(it.Key);
        internal bool ThumbMadeOnScreen(AssetItem it) => app.thumbDone.Contains(it.Key);
        internal bool ThumbMadeShown(AssetItem it) => app.thumbDone.Contains(it.Key);
    }

    private sealed partial class AssetFirstItems
    {
        public AssetTestLocals locals;
        public List<AssetItem> first;

        /// <summary>Every one of the first items has its thumbnail again.</summary>
        internal bool FirstThumbsBack() => first.All(locals.ThumbOnDisk);
    }

    private sealed partial class AssetRefreshCheck
    {
        public string p0;

        /// <summary>The first item's picture is made again.</summary>
        internal bool PictureBack() => File.Exists(p0);
    }

    /// <summary>The car-fitting self-test's shared locals (created by its iterator).</summary>
    private sealed partial class CarFitLocals
    {
        public EditorApp owner;
    }

    /// <summary>The material-library self-test's shared locals (created by its iterator).</summary>
    private sealed partial class MaterialTestLocals
    {
        public EditorApp owner;
        public Viewport vp;
    }

    // ---- local functions' captured locals (structs passed by ref) ----

    /// <summary>The terrain self-test's ground plane.</summary>
    private partial struct TerrainPlane { public SceneObject pl; }
    /// <summary>One laid-out room, for the room drawing helpers.</summary>
    private partial struct LaidRoomRef { public LaidRoom r; }
    /// <summary>Where a marker is drawn: the draw list and the viewport it projects through.</summary>
    private partial struct MarkerDraw { public ImDrawListPtr dl; public Viewport vp; }
    /// <summary>The plan canvas's origin in screen pixels.</summary>
    private partial struct PlanOrigin { public Vector2 org; }
    /// <summary>The plane a point is put on: 0 YZ, 1 XZ, 2 XY.</summary>
    private partial struct PlaneAxis { public int plane; }
    /// <summary>The normal of the plane a grab drags on.</summary>
    private partial struct GrabNormal { public Vector3 n; }
    /// <summary>The viewport a pick ray is cast through.</summary>
    private partial struct RayView { public Viewport vp; }
    /// <summary>A plan shell's world matrix and the local bounds it was laid out in.</summary>
    private partial struct PlanShell { public Matrix4x4 w; public (Vector3, Vector3) lb; }
    /// <summary>A plan slab's world matrix and the local bounds it was laid out in.</summary>
    private partial struct PlanSlab { public Matrix4x4 w; public (Vector3, Vector3) lb; }
    /// <summary>One row of the filter buttons: the layer, the button width and whether one was pressed.</summary>
    private partial struct FilterRow { public WelreTo.Core.Paint.PaintLayer l; public float w3; public bool c; }
    /// <summary>A property row's label width.</summary>
    private partial struct RowLayout { public float lw; }
    /// <summary>The anchor a rectangle is measured in.</summary>
    private partial struct RectFrame { public WelreTo.Core.Tools.Interior.BuildingAnalysis an; }
    /// <summary>The wall a point is measured on: its viewport and the depth of its front face.</summary>
    private partial struct WallFrame { public EditorApp App; public Viewport vp; public float front; }
    /// <summary>The viewport points are projected through.</summary>
    private partial struct ScreenView { public Viewport vp; }
    /// <summary>The anchor points are made local to.</summary>
    private partial struct AnchorFrame { public WelreTo.Core.Tools.Interior.BuildingAnalysis an; }
    /// <summary>A face's frame: its world matrix, its minimum corner and its size along X and Z.</summary>
    private partial struct FaceFrame { public Matrix4x4 w; public Vector3 mn; public float sx, sz; }
    /// <summary>The object an edge pick tests: its mesh, world matrix and the pick ray.</summary>
    private partial struct EdgeHit { public PolyMesh m; public Matrix4x4 w; public Ray mray; }
    /// <summary>The timeline strip's layout for one draw.</summary>
    private partial struct TimelineScope
    {
        public WelreTo.Core.Anim.SceneAnim a;
        public float fx0, fx1, rowH, rulerH, span;
        public Vector2 m, p0;
        public List<(string Label, int Id)> rows;
    }
    private partial struct UvKeyScope { public SceneObject o; public WelreTo.Core.Anim.AnimTrack t; }
    private partial struct ViewportScope { public Viewport vp; }
    private partial struct UvTestScope { public string tex; }
    private partial struct SkyDirScope { public Camera cam; public Vector3 ctr; public Viewport vp; }
    private partial struct RandomScope { public Random rnd; }
    private partial struct ProblemListScope { public List<string> problems; }
    private partial struct PlaneScope { public SceneObject pl; }
    private partial struct OcclusionScope { public Ray ray; public float occl, tol; }
    private partial struct MeshSetScope { public IEnumerable<SceneObject> meshes; }
    private partial struct HideSetScope { public IEnumerable<SceneObject> set; }
    private partial struct FrontViewScope { public Viewport vp; public float front; }
    /// <summary>The view an interior point is projected through: its viewport and view-projection.</summary>
    private partial struct InteriorProjection { public Viewport vp; public Matrix4x4 vpm; }

    /// <summary>The layer weights at the terrain plane's vertex nearest the given point.</summary>
    private static Vector4 TerrainWeights(Vector3 p, ref TerrainPlane terrain)
    {
        Vector4 c = Vector4.Zero;
        float bd = float.MaxValue;
        foreach (Face f in terrain.pl.Mesh.Faces)
            for (int i = 0; i < f.V.Length; i++)
            {
                float d = Vector3.Distance(terrain.pl.Mesh.Verts[f.V[i]], p);
                if (d < bd) { bd = d; c = WelreTo.Core.Paint.VertexPaint.LayerWeights(f.Col1At(i)); }
            }
        return c;
    }

    /// <summary>A JSON object from text, as an API call's parameters.</summary>
    private static JsonObject P(string json) => JsonNode.Parse(json)!.AsObject();

    /// <summary>An API call's result as the JSON text a client would receive.</summary>
    private static string Payload(object result) =>
        result as string ?? JsonSerializer.Serialize(result, new JsonSerializerOptions { IncludeFields = true });
}
