using System.Collections.Generic;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using ImGuiNET;
using WelreTo.Core.Anim;
using WelreTo.Core.Gta;
using WelreTo.Core.Mesh;
using WelreTo.Core.Scenes;

namespace WelreTo.Editor;

// Small helpers that the EditorApp files call: waits for the scripted runs, world positions of
// vertices, signatures of the scene, the timeline's frame and keys, and the Win32 calls the
// scripted input needs.
public sealed partial class EditorApp
{
    // ---- Win32 (scripted input) ----

    [DllImport("user32.dll")]
    private static extern bool PostMessage(nint hWnd, int msg, nint wParam, nint lParam);

    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int vKey);

    // ---- waits for the scripted runs ----

    /// <summary>Yields frames until the given seconds have passed.</summary>
    private static IEnumerable<object> Seconds(double s) => WaitSeconds(s);
    private static IEnumerable<object> Wait(int s) => WaitSeconds(s);
    private static IEnumerable<object> Pause(int s) => WaitSeconds(s);

    /// <summary>Lets map streaming settle for the given seconds, then waits for the models and
    /// textures still loading.</summary>
    private IEnumerable<object> StreamSettle(int s)
    {
        foreach (var f in WaitSeconds(s)) yield return f;
        for (int i = 0; i < 600 && (archLoading > 0 || renderer.Textures.Pending > 0); i++) yield return Frames(1);
    }

    /// <summary>Holds the view for a number of frames, turning the camera slowly when asked.</summary>
    private IEnumerable<object> Linger(bool orbit, int frames, float degreesPerFrame)
    {
        var cam = Viewports[ActiveViewport].Camera;
        for (int i = 0; i < frames; i++)
        {
            if (orbit) cam.Yaw += degreesPerFrame * MathF.PI / 180f;
            yield return Frames(1);
        }
    }

    /// <summary>Presses one key and releases it a few frames later, as the scripted runs do.</summary>
    private IEnumerable<object> PressKey(Keys k)
    {
        KeyDownT(k);
        yield return Frames(3);
        KeyUpT(k);
        yield return Frames(3);
    }

    /// <summary>Clicks one of the Boolean buttons (its tutorial key: bool_union, bool_sub or
    /// bool_int), the way the film shows it.</summary>
    private IEnumerable<object> Boolean(string button)
    {
        foreach (var f in ClickAt(TutCentre(button), false, 22)) yield return f;
        yield return Frames(6);
    }

    /// <summary>Moves the mouse round a small circle about <paramref name="center"/>, one step a frame.</summary>
    private void WiggleMouse(Vector2 center, int i)
    {
        float a = i * 0.35f;
        PostMouse(WM_MOUSEMOVE, center + new Vector2(MathF.Cos(a), MathF.Sin(a)) * 40f, 0);
    }

    /// <summary>The median frame time, milliseconds, of the frames recorded from <paramref name="from"/> on.</summary>
    private double bjt(int from) => MedianFrameMs(from);

    /// <summary>A map-test log line with the frame time and what is loaded.</summary>
    private void MapLog(string what) =>
        Note($"{what}: frame {MedianFrameMs(Math.Max(0, stDts.Count - 60)):0.0} ms, engine {MapEngineStatus}, on the graphics card {MapEngineGpuBytes / 1048576L:N0} MB, models loading {archLoading}");

    // ---- vertices in the world ----

    internal static Vector3 worldVertex(SceneObject o, int i) => Vector3.Transform(o.Mesh!.Verts[i], o.World);
    private static Vector3 Q3(SceneObject o, int i) => worldVertex(o, i);
    private static Vector3 bud(SceneObject o, int i) => worldVertex(o, i);
    private static Vector3 WorldVert(SceneObject o, int i) => worldVertex(o, i);

    /// <summary>An object's height in the world.</summary>
    private static float bpw(SceneObject o) { var (mn, mx) = o.WorldBounds(); return mx.Z - mn.Z; }

    /// <summary>The centre of a face, mesh space.</summary>
    private static Vector3 CenterOf(PolyMesh m, int f)
    {
        var v = m.Faces[f].V;
        Vector3 s = Vector3.Zero;
        foreach (int i in v) s += m.Verts[i];
        return s / v.Length;
    }

    /// <summary>The key of one face corner in the UV corner selection: face index above the low 8 bits.</summary>
    private static long CK(int face, int corner) => ((long)face << 8) | (uint)(corner & 255);

    /// <summary>A short line about a mesh, for the test messages.</summary>
    private static string MeshInfo(SceneObject o) =>
        o?.Mesh == null ? "no mesh" : $"{o.Mesh.Verts.Count} verts, {o.Mesh.Faces.Count} faces";

    /// <summary>The ids of a set of objects, for the test messages.</summary>
    private static string Ids(List<SceneObject> set) => string.Join(",", set.Select(o => o.Id));

    /// <summary>True for an object with a mesh that can be edited as a mesh.</summary>
    private static bool IsMeshObj(SceneObject o) => o?.Mesh != null && o.Mesh.Faces.Count > 0;

    /// <summary>Runs an enabled check, counting a throw as disabled.</summary>
    private static bool SafeBool(Func<bool> f) { try { return f(); } catch { return false; } }

    /// <summary>Compares two version strings part by part ("v1.10.0" > "1.9.3"; "1.1.0" equals "1.1").</summary>
    private static int CompareVersions(string a, string b)
    {
        static int[] Parts(string v) => v.Trim().TrimStart('v', 'V').Split('.', '-', '+')
            .Select(p => int.TryParse(p, out int n) ? n : 0).ToArray();
        var x = Parts(a); var y = Parts(b);
        for (int i = 0; i < Math.Max(x.Length, y.Length); i++)
        {
            int c = (i < x.Length ? x[i] : 0).CompareTo(i < y.Length ? y[i] : 0);
            if (c != 0) return c;
        }
        return 0;
    }

    /// <summary>Everything that an undo must bring back, as text: each object's id, name,
    /// placement, mesh size and version.</summary>
    private string SceneSig()
    {
        var sb = new StringBuilder();
        foreach (var o in Scene.Objects.OrderBy(o => o.Id))
            sb.Append(o.Id).Append(' ').Append(o.Name).Append(' ').Append(o.Position).Append(o.Rotation).Append(o.Scale)
              .Append(' ').Append(o.Mesh?.Verts.Count ?? -1).Append('/').Append(o.Mesh?.Faces.Count ?? -1)
              .Append(' ').Append(o.Hidden).Append('\n');
        return sb.ToString();
    }

    /// <summary>What a script may change, as text, so a failed script that changed nothing leaves no undo step.</summary>
    private string ScriptSceneSig() => SceneSig() + "|" + string.Join(",", Selected.OrderBy(i => i));

    /// <summary>Notes the last chaos action, so a frame error can be traced to it.</summary>
    private void ChaosMark(string what) => chaosLast += " " + what;

    /// <summary>A random point inside a viewport, 20 pixels from its edges.</summary>
    private static Vector2 RandomPointIn(Viewport vp, Random rnd) =>
        new(vp.X + 20 + (float)rnd.NextDouble() * MathF.Max(1, vp.W - 40), vp.Y + 20 + (float)rnd.NextDouble() * MathF.Max(1, vp.H - 40));

    /// <summary>A random scene for the chaos run: a few primitives, one of them selected.</summary>
    private void Setup(Random rnd)
    {
        var kinds = new[] { CreateKind.Box, CreateKind.Sphere, CreateKind.Cylinder, CreateKind.Plane, CreateKind.Cone };
        int n = 2 + rnd.Next(4);
        SceneObject last = null;
        for (int i = 0; i < n; i++)
            last = Prim(kinds[rnd.Next(kinds.Length)], new Vector3(rnd.Next(-4, 5), rnd.Next(-4, 5), 0));
        if (last != null) SelectOnly(last);
    }

    /// <summary>Picks a random kind of action for the chaos run: a tool key, an edit level or a view key.</summary>
    private string RandomPick(Random rnd)
    {
        var keys = new[] { Keys.Q, Keys.W, Keys.E, Keys.R, Keys.D1, Keys.D2, Keys.D3, Keys.D4, Keys.Tab, Keys.NumPad5, Keys.Home };
        var k = keys[rnd.Next(keys.Length)];
        PostKey(k, true); PostKey(k, false);
        return "key " + k;
    }

    /// <summary>A random value from -1 to 1.</summary>
    private static float Noise(Random rnd) => (float)(rnd.NextDouble() * 2 - 1);

    /// <summary>A point of the active viewport from -1..1 across and up (0, 0 is its centre).</summary>
    private Vector2 bst(float x, float y)
    {
        var vp = Viewports[ActiveViewport];
        return new Vector2(vp.X + vp.W * (0.5f + x * 0.5f), vp.Y + vp.H * (0.5f - y * 0.5f));
    }

    // ---- small property rows ----

    /// <summary>A labelled drag field with a lower limit; true when it changed.</summary>
    private static bool bhd(string label, ref float v, float speed, float min) =>
        ImGui.DragFloat(label, ref v, speed, min, float.MaxValue, "%.3f");

    /// <summary>A paint channel row: its check box and, when on, its value.</summary>
    private static void biu(string label, ref bool on, ref float value, string tip)
    {
        ImGui.Checkbox(label + "##ch_" + label, ref on);
        if (ImGui.IsItemHovered()) ImGui.SetTooltip(tip);
        if (!on) return;
        ImGui.SameLine(110);
        ImGui.SetNextItemWidth(-1);
        ImGui.SliderFloat("##v_" + label, ref value, 0f, 1f, "%.2f");
    }

    // ---- timeline ----

    /// <summary>Moves the timeline to a frame and poses the scene (and the keyed camera) there.</summary>
    private void SetFrame(float frame)
    {
        CurrentFrame = frame;
        Anim.Apply(Scene, frame);
        ApplyCameraKeys(frame);
    }

    /// <summary>Plays the timeline: advances the frame by the time passed, looping from the end to the start.</summary>
    private void AnimFrameUpdate(float dt)
    {
        if (!AnimPlaying) return;
        float f = CurrentFrame + dt * Anim.Fps;
        if (f > Anim.End) f = Anim.Start + (f - Anim.End) % Math.Max(1, Anim.End - Anim.Start);
        SetFrame(f);
    }

    /// <summary>Opens or closes the timeline strip.</summary>
    private void ToggleTimeline() => TimelineOpen = !TimelineOpen;

    // The keyed camera lives on a track of its own, id -1.
    const int CameraTrack = -1;
    static readonly string[] CameraChannels = { "cam.x", "cam.y", "cam.z", "cam.yaw", "cam.pitch", "cam.dist" };

    /// <summary>Keys the active view's camera at the current frame.</summary>
    private void KeyCamera()
    {
        var cam = Viewports[ActiveViewport].Camera;
        var track = Anim.Track(CameraTrack, true)!;
        float[] v = { cam.Target.X, cam.Target.Y, cam.Target.Z, cam.Yaw, cam.Pitch, cam.Distance };
        for (int i = 0; i < CameraChannels.Length; i++) track.Curve(CameraChannels[i], true)!.SetKey(CurrentFrame, v[i]);
        Dirty = true;
        SetStatus($"Camera keyed at frame {CurrentFrame:0}.");
    }

    private void ApplyCameraKeys(float frame)
    {
        if (Anim.Track(CameraTrack) is not { } track || !track.Has(CameraChannels[0])) return;
        var cam = Viewports[ActiveViewport].Camera;
        float C(int i) => track.Curve(CameraChannels[i])!.Evaluate(frame);
        cam.Target = new Vector3(C(0), C(1), C(2));
        cam.Yaw = C(3); cam.Pitch = C(4); cam.Distance = C(5);
    }

    /// <summary>Opens the UV editor; from object level it goes into face mode, where it picks faces.</summary>
    private void OpenUvEditor() { uvOpen = true; if (Level == SubObject.Object && Current != null) SetLevel(SubObject.Face); }

    /// <summary>A value as a script's print and result show it: numbers without the culture's
    /// separators, vectors as (x, y, z), objects by name, lists by their items.</summary>
    internal static string FormatValue(object v) => v switch
    {
        null => "null",
        string s => s,
        float f => f.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture),
        double d => d.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture),
        Vector2 a => $"({FormatValue(a.X)}, {FormatValue(a.Y)})",
        Vector3 a => $"({FormatValue(a.X)}, {FormatValue(a.Y)}, {FormatValue(a.Z)})",
        SceneObject o => o.Name,
        System.Collections.IEnumerable e => "[" + string.Join(", ", e.Cast<object>().Select(FormatValue)) + "]",
        IFormattable f => f.ToString(null, System.Globalization.CultureInfo.InvariantCulture),
        _ => v.ToString() ?? "",
    };
}
