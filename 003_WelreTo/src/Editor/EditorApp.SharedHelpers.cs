/*
 * Shared helpers for the editor. They convert points between world, screen, plan, anchor and face
 * frames, build small ImGui widgets, write memory and map-texture state to the log, and provide
 * timed waits that yield Frames(1) until a wall-clock span has passed. Most helpers are static and
 * get their context through a ref parameter that bundles a viewport, draw list, transform or
 * origin. The instance helpers read editor state such as renderer, archSlots, placeholderOf and
 * Scene. The ImGui helpers only work while an ImGui frame is being built.
 */
namespace WelreTo.Editor;

using System.Collections.Concurrent;
using System.Diagnostics;
using ImGuiNET;
using WelreTo.Core.Gta;
using WelreTo.Core.Gta.Export;
using WelreTo.Core.Gta.Game;
using WelreTo.Core.Mesh;
using WelreTo.Core.Paint;
using WelreTo.Core.Scenes;
using WelreTo.Core.Tools;
using WelreTo.Core.Tools.Interior;
using WelreTo.Core.Tools.Modular;
using WelreTo.Rendering;
using WelreTo.UI;

/// <summary>The editor itself: the main menu and the viewport.</summary>
public sealed partial class EditorApp : IDisposable, WelreTo.Core.Addons.IAddonHost
{
    /// <summary>A prop the editor can show as real geometry: it has a mesh and it is not a plain mesh, a group, a ped or a vehicle.</summary>
    internal static bool ShowsAsGeometry(SceneObject o)
    {
        bool show = o.Mesh != null;
        if (show)
        {
            GtaObjectType type = o.GtaType;
            // Meshes, groups, peds and vehicles are left out even when they carry a mesh, so only
            // props with a mesh pass.
            bool excluded = type == GtaObjectType.Mesh || type == GtaObjectType.Group || type == GtaObjectType.Ped || type == GtaObjectType.Vehicle;
            show = !excluded;
        }
        return show;
    }

    /// <summary>
    /// plane 0 takes a and b as Y and Z, plane 1 as X and Z, and any other value as X and Y; the
    /// missing axis is always 0.
    /// </summary>
    private static System.Numerics.Vector3 PlanePoint(float a, float b, ref PlaneAxis c) => c.plane switch
    {
        0 => new System.Numerics.Vector3(0f, a, b),
        1 => new System.Numerics.Vector3(a, 0f, b),
        _ => new System.Numerics.Vector3(a, b, 0f),
    };

    // point on the plane through the grab point
    private System.Numerics.Vector3 GrabPlaneHit(System.Numerics.Vector2 m, ref RayView a, ref GrabNormal b)
    {
        Ray r = RayAt(a.vp, m);
        // This is a ray-plane intersection against the plane through ffdGrab with normal b.n. For
        // example, origin (0,0,10), direction (0,0,-1), normal (0,0,1) and grab point (3,4,0) give
        // den -1 and t = -10 / -1 = 10, so the hit is (0,0,0).
        float den = System.Numerics.Vector3.Dot(r.Direction, b.n);
        // A ray almost parallel to the plane has no usable hit, so the grab point itself is
        // returned.
        if (System.MathF.Abs(den) < 1e-6f) return ffdGrab;
        float t = System.Numerics.Vector3.Dot(ffdGrab - r.Origin, b.n) / den;
        return r.Origin + (r.Direction * t);
    }

    /// <summary>How much memory is held per system, written into the log.</summary>
    private void LogMemory(string what)
    {
        // Byte counts are divided by 1048576 to give MB. The count of models with a mesh walks
        // every archSlots value each time this is called.
        Note($"{what}: graphics card {GpuUsedMb():N0} MB, process {Process.GetCurrentProcess().PrivateMemorySize64 / 1048576L:N0} MB, managed {System.GC.GetTotalMemory(false) / 1048576L:N0} MB, map engine {MapEngineGpuBytes / 1048576L:N0} MB (on {MapEngineOn}), own textures {renderer.Textures.GpuBytes / 1048576L:N0} MB, own meshes {renderer.MeshCount}, models known {archSlots.Count:N0} (with mesh {System.Linq.Enumerable.Count<ArchSlot>(archSlots.Values, (ArchSlot x) => x.Mesh != null):N0}), reads running {archLoading}");
    }

    /// <summary>Loops until the given time is up.</summary>
    internal static System.Collections.Generic.IEnumerable<object> WaitSeconds(double sec)
    {
        // Time is measured from the first enumeration, not from the call, and uses the wall clock.
        // A span of zero or less yields nothing.
        DateTime t = DateTime.Now;
        while ((DateTime.Now - t).TotalSeconds < sec) yield return Frames(1);
    }

    /// <summary>Loops until the given time is up.</summary>
    internal static System.Collections.Generic.IEnumerable<object> PauseSeconds(double sec)
    {
        DateTime t = DateTime.Now;
        while ((DateTime.Now - t).TotalSeconds < sec) yield return Frames(1);
    }

    /// <summary>What is on the map right now, what the engine holds and what is still shown as a box.</summary>
    private void LogMapState(string what)
    {
        // Only objects whose mesh has faces are counted. The materials are the distinct MatIds
        // across those faces, and ids the scene cannot find are dropped.
        System.Collections.Generic.List<SceneObject> withMesh = System.Linq.Enumerable.ToList<SceneObject>(System.Linq.Enumerable.Where<SceneObject>(this.MapLive(), (SceneObject o) => o.Mesh != null && o.Mesh.Faces.Count > 0));
        System.Collections.Generic.List<GtaMaterial> mats = System.Linq.Enumerable.ToList<GtaMaterial>(System.Linq.Enumerable.Where<GtaMaterial>(System.Linq.Enumerable.Select<int, GtaMaterial>(System.Linq.Enumerable.Distinct<int>(System.Linq.Enumerable.SelectMany<SceneObject, int>(withMesh, (SceneObject o) => System.Linq.Enumerable.Select<Face, int>(o.Mesh.Faces, (Face f) => f.MatId))), (int id) => this.Scene.Material(id)), (GtaMaterial m) => m != null));
        int withTex = 0;
        int resolved = 0;
        System.Collections.Generic.List<string> samples = new System.Collections.Generic.List<string>();
        foreach (GtaMaterial m in mats)
        {
            if (string.IsNullOrEmpty(m.DiffuseTexture)) continue;
            withTex++;
            // path is only used for the sample text; whether a texture counts as shown is decided
            // by Get returning something.
            string? path = this.renderer.Textures.Resolve(m.DiffuseTexture);
            if (this.renderer.Textures.Get(m.DiffuseTexture) != null) resolved++;
            else if (samples.Count < 14) samples.Add($"{m.Name}: {m.DiffuseTexture} -> {(path != null ? Path.GetFileName(path) + (File.Exists(path) ? $" (file there, {new FileInfo(path).Length} bytes)" : " (no file)") : "NOT FOUND")}");
        }
        Note($"{what}: map engine on {MapEngineOn}; {withMesh.Count} objects with a mesh ({System.Linq.Enumerable.Count<SceneObject>(this.MapLive())} in all, {placeholderOf.Count} boxes made), {mats.Count} materials, {withTex} with a diffuse texture, {resolved} shown, {withTex - resolved} NOT shown; textures waiting {renderer.Textures.Pending}, let go {renderer.Textures.Trimmed}, on the card {renderer.Textures.GpuBytes / 1048576L:N0} MB (budget {MapTextureBudget() / 1048576L:N0} MB); errors: {string.Join(" | ", System.Linq.Enumerable.TakeLast<string>(renderer.Textures.Errors, 6))}");
        foreach (string s in samples) Note("   " + s);

        // An object counts as still boxed while its mesh is a key in placeholderOf, which maps it
        // to the ArchSlot it stands in for.
        IReadOnlyList<SceneObject> boxed = System.Linq.Enumerable.ToList<SceneObject>(System.Linq.Enumerable.Where<SceneObject>(this.MapLive(), (SceneObject o) => o.Mesh != null && placeholderOf.ContainsKey(o.Mesh)));
        System.Collections.Generic.IEnumerable<string> states = System.Linq.Enumerable.Select(System.Linq.Enumerable.GroupBy<SceneObject, int>(boxed, (SceneObject o) => placeholderOf[o.Mesh!].State), (System.Linq.IGrouping<int, SceneObject> g) => $"state {g.Key}: {System.Linq.Enumerable.Count<SceneObject>(g)}");
        // The 12 biggest boxes are listed, ranked by bounds diagonal times Scale.X. Scale.X is
        // floored at 0.01 so a zero or negative scale cannot reorder everything.
        Note($"   still shown as a box: {boxed.Count} ({string.Join(", ", states)}); biggest: {string.Join(" | ", System.Linq.Enumerable.Select(System.Linq.Enumerable.Take(System.Linq.Enumerable.OrderByDescending<SceneObject, float>(boxed, (SceneObject o) => { System.ValueTuple<System.Numerics.Vector3, System.Numerics.Vector3> ab = o.Mesh!.Bounds(); return (ab.Item2 - ab.Item1).Length() * System.MathF.Max(o.Scale.X, 0.01f); }), 12), (SceneObject o) => { ArchSlot ap = placeholderOf[o.Mesh!]; System.ValueTuple<System.Numerics.Vector3, System.Numerics.Vector3> tuple = o.Mesh!.Bounds(); System.Numerics.Vector3 item = tuple.Item1; System.Numerics.Vector3 item2 = tuple.Item2; return $"{o.Name} {(item2 - item).Length():0} m state {ap.State} {ap.Error}"; }))}");
    }

    /// <summary>Loops until the given time is up.</summary>
    internal static System.Collections.Generic.IEnumerable<object> HoldSeconds(double sec)
    {
        // Each pass yields Frames(1), so the caller resumes once per frame until sec seconds have
        // passed.
        DateTime t = DateTime.Now;
        while ((DateTime.Now - t).TotalSeconds < sec) yield return Frames(1);
    }

    /// <summary>Loops until the given time is up.</summary>
    internal static System.Collections.Generic.IEnumerable<object> IdleSeconds(double sec)
    {
        DateTime t = DateTime.Now;
        while ((DateTime.Now - t).TotalSeconds < sec) yield return Frames(1);
    }

    /// <summary>Loops until the given time is up.</summary>
    internal static System.Collections.Generic.IEnumerable<object> DelaySeconds(double sec)
    {
        DateTime t = DateTime.Now;
        while ((DateTime.Now - t).TotalSeconds < sec) yield return Frames(1);
    }

    /// <summary>Loops until the given time is up.</summary>
    internal static System.Collections.Generic.IEnumerable<object> SettleSeconds(double sec)
    {
        DateTime t = DateTime.Now;
        while ((DateTime.Now - t).TotalSeconds < sec) yield return Frames(1);
    }

    /// <summary>Loops until the given time is up.</summary>
    internal static System.Collections.Generic.IEnumerable<object> LingerSeconds(double sec)
    {
        DateTime t = DateTime.Now;
        while ((DateTime.Now - t).TotalSeconds < sec) yield return Frames(1);
    }

    /// <summary>Loops until the given time is up.</summary>
    internal static System.Collections.Generic.IEnumerable<object> StallSeconds(double sec)
    {
        DateTime t = DateTime.Now;
        while ((DateTime.Now - t).TotalSeconds < sec) yield return Frames(1);
    }

    private static bool ProjectToScreen(System.Numerics.Vector3 p, out System.Numerics.Vector2 s, ref MarkerDraw a)
    {
        // Project gives viewport-relative pixels, which are shifted by the viewport origin to
        // become screen pixels. s is set even when the point is not visible, so callers must check
        // the result.
        bool visible = a.vp.Camera.Project(p, a.vp.W, a.vp.H, out System.Numerics.Vector2 screen, out float _);
        s = new System.Numerics.Vector2(a.vp.X + screen.X, a.vp.Y + screen.Y);
        return visible;
    }

    // a filled dot with a dark ring and an optional label beside it
    private static void DrawMarker(System.Numerics.Vector3 p, uint col, string? label, ref MarkerDraw a)
    {
        if (!ProjectToScreen(p, out System.Numerics.Vector2 s, ref a)) return;
        // Filled dot of radius 4 in the given colour, then an opaque black ring of radius 6 around
        // it. The label sits 8 px to the right and 8 px above the point.
        a.dl.AddCircleFilled(s, 4f, col);
        a.dl.AddCircle(s, 6f, 0xFF000000u);
        if (label != null) a.dl.AddText(s + new System.Numerics.Vector2(8f, -8f), col, label);
    }

    private static bool WorldToScreen(System.Numerics.Vector3 w, out System.Numerics.Vector2 s, ref ScreenView a)
    {
        // This computes the same result as ProjectToScreen but takes a ScreenView context.
        bool visible = a.vp.Camera.Project(w, a.vp.W, a.vp.H, out System.Numerics.Vector2 screen, out float _);
        s = screen + new System.Numerics.Vector2(a.vp.X, a.vp.Y);
        return visible;
    }

    private static void FieldLabel(string s, ref RowLayout a)
    {
        // The label is placed in column a.lw, and the next widget fills the rest of the row. It
        // must be called right before that widget.
        ImGui.AlignTextToFramePadding();
        Ui.Text(s);
        ImGui.SameLine(a.lw);
        ImGui.SetNextItemWidth(-1f);
    }

    /// <summary>The object, and for a group everything below it too.</summary>
    private System.Collections.Generic.IEnumerable<SceneObject> WithChildren(SceneObject o)
    {
        if (o.GtaType != GtaObjectType.Group) return new SceneObject[] { o };
        // Prepend places the group itself first, ahead of its descendants.
        return System.Linq.Enumerable.Prepend<SceneObject>(Scene.Descendants(o), o);
    }

    /// <summary>The point of an edge nearest to the mouse ray, in world space.</summary>
    private static System.Numerics.Vector3 NearestOnEdge(EdgeKey e, System.Numerics.Vector2 from, System.Numerics.Vector2 to, ref EdgeHit c)
    {
        System.Numerics.Vector3 start = System.Numerics.Vector3.Transform(c.m.Verts[e.A], c.w);
        // Both edge ends are moved into world space with c.w before the closest point to c.mray is
        // sought.
        System.Numerics.Vector3 dir = System.Numerics.Vector3.Transform(c.m.Verts[e.B], c.w) - start;
        float len = dir.Length();
        // A zero-length edge has no direction, so its start point stands for the whole edge.
        if (len < 1e-6f) return start;
        float t = Picking.RayLineParam(ref c.mray, start, dir / len);
        // t is clamped to the segment. On an edge 2 m long, t = 3 gives the far end and t = -1
        // gives the start.
        return start + dir / len * System.Math.Clamp(t, 0f, len);
    }

    private static System.Numerics.Vector3 ToAnchorLocal(System.Numerics.Vector3 w, ref AnchorFrame a)
    {
        System.Numerics.Vector3 l = a.an.ToLocal(w);
        // The result is measured from the anchor's RectMin corner, and Z is left as it is. Local
        // (5,3,1) with RectMin (2,1) gives (3,2,1).
        return new System.Numerics.Vector3(l.X - a.an.RectMin.X, l.Y - a.an.RectMin.Y, l.Z);
    }

    /// <summary>
    /// Notes and Rooms get new lists, so adding or removing entries on the copy leaves the original
    /// brief's lists unchanged.
    /// </summary>
    internal static InteriorBrief CopyBrief(InteriorBrief b) => new InteriorBrief
    {
        Prompt = b.Prompt,
        Kind = b.Kind,
        Style = b.Style,
        Notes = new System.Collections.Generic.List<string>(b.Notes),
        Wanted = b.Wanted,
        Rooms = System.Linq.Enumerable.ToList<RoomRequest>(b.Rooms),
    };

    private static System.Numerics.Vector3 ToRectLocal(System.Numerics.Vector3 w, ref RectFrame a)
    {
        System.Numerics.Vector3 l = a.an.ToLocal(w);
        return new System.Numerics.Vector3(l.X - a.an.RectMin.X, l.Y - a.an.RectMin.Y, l.Z);
    }

    private System.Numerics.Vector2? InteriorToScreen(System.Numerics.Vector3 w, ref InteriorProjection a)
    {
        // The point is moved into interior scene space, then into clip space with a.vpm.
        System.Numerics.Vector4 c = System.Numerics.Vector4.Transform(new System.Numerics.Vector4(IaWorldToScene(w), 1f), a.vpm);
        // W at or below 0.0001 means the point is at or behind the camera, and null tells the
        // caller not to draw it.
        if (c.W <= 0.0001f) return null;
        // NDC -1..1 is mapped onto the viewport with Y flipped, so NDC (0,0) lands at the viewport
        // centre and NDC (1,1) at its top-right corner.
        return new System.Numerics.Vector2(a.vp.X + (c.X / c.W * 0.5f + 0.5f) * a.vp.W, a.vp.Y + (0.5f - c.Y / c.W * 0.5f) * a.vp.H);
    }

    internal static bool DragMetres(string label, ref float v, float speed = 0.002f, float min = 0.001f)
    {
        ImGui.SetNextItemWidth(-1);
        // The value is held between min and 50 m. A label starting with "##" is hidden by ImGui,
        // so the format then shows only the number.
        return ImGui.DragFloat(label, ref v, speed, min, 50f, label.StartsWith("##") ? "%.3f m" : label + " %.3f m");
    }

    internal static int MapLevel(string map)
    {
        // A name containing "dlc" in any case scores 2.
        int block = map.Contains("dlc", System.StringComparison.OrdinalIgnoreCase) ? 2 : 0;
        // An underscore at index 3 (names longer than 4) or at index 2 (names longer than 3) adds
        // 1, so results run 0 to 3. For example "ab_cd" gives 1 and "dlc_a" gives 3.
        int sub = map.Length > 4 && map[3] == '_' || map.Length > 3 && map[2] == '_' ? 1 : 0;
        return block + sub;
    }

    /// <summary>The world box around a vanilla entity: its model box turned by its rotation and moved to its position.</summary>
    internal static (System.Numerics.Vector3 Min, System.Numerics.Vector3 Max) EntityWorldBox(VanillaEntity e)
    {
        // Bits 0, 1 and 2 of k pick min or max on X, Y and Z, giving all 8 box corners. Each
        // corner is rotated about the model origin and then offset by Position.
        var corners = Enumerable.Range(0, 8).Select(k =>
            e.Position + System.Numerics.Vector3.Transform(
                new System.Numerics.Vector3((k & 1) == 0 ? e.BoxMin.X : e.BoxMax.X, (k & 2) == 0 ? e.BoxMin.Y : e.BoxMax.Y, (k & 4) == 0 ? e.BoxMin.Z : e.BoxMax.Z), e.Rotation)).ToList();
        // The componentwise min and max of the turned corners give an axis-aligned box that
        // encloses the rotated one.
        return (corners.Aggregate(System.Numerics.Vector3.Min), corners.Aggregate(System.Numerics.Vector3.Max));
    }

    /// <summary>Loops until the given time is up.</summary>
    internal static System.Collections.Generic.IEnumerable<object> RestSeconds(double sec)
    {
        // This is the same wall-clock wait as the other second-based waits, one Frames(1) per
        // pass.
        DateTime t = DateTime.Now;
        while ((DateTime.Now - t).TotalSeconds < sec) yield return Frames(1);
    }

    internal static void ToggleSlider(string label, ref bool on, ref float v, string tip)
    {
        // The checkbox uses a hidden "##" label so it shares the slider's label text without an ID
        // clash.
        ImGui.Checkbox("##" + label, ref on);
        ImGui.SameLine();
        // The slider is greyed out while off, but v keeps its value. on is read after the checkbox
        // in both checks, so Begin and End stay paired.
        if (!on) ImGui.BeginDisabled();
        // A width of -90 leaves room on the right for the slider's label.
        ImGui.SetNextItemWidth(-90); ImGui.SliderFloat(label, ref v, 0, 1);
        if (!on) ImGui.EndDisabled();
        Theme.Tip(tip);
    }

    private static void FilterButton(string label, FilterKind k, bool onMask, ref FilterRow a)
    {
        // Channel filters start with Black 0.5 and others with 0; blur starts with radius 8 and
        // others with 2. a.c is set to report that the filter list changed.
        if (ImGui.Button(label, new System.Numerics.Vector2(a.w3, 0))) { a.l.Filters.Add(new PaintFilter { Kind = k, OnMask = onMask, Black = k == FilterKind.Channel ? 0.5f : 0f, Radius = k == FilterKind.Blur ? 8 : 2 }); a.c = true; }
    }

    /// <summary>The median of the recorded frame times from the given one on, in milliseconds.</summary>
    private double MedianFrameMs(int from)
    {
        // The first `from` samples are skipped and non-positive times are dropped before sorting.
        System.Collections.Generic.List<float> sorted = System.Linq.Enumerable.ToList<float>(System.Linq.Enumerable.OrderBy<float, float>(System.Linq.Enumerable.Where<float>(System.Linq.Enumerable.Skip<float>(stDts, from), (float x) => x > 0f), (float x) => x));
        // An even count takes the upper middle value, so 4 samples give index 2. The value is
        // multiplied by 1000 to give ms, and an empty list gives 0.
        return sorted.Count > 0 ? sorted[sorted.Count / 2] * 1000f : 0f;
    }

    internal static System.Numerics.Vector2 SnapHalf(System.Numerics.Vector2 w) =>
        new System.Numerics.Vector2(System.MathF.Round(w.X * 2f) / 2f, System.MathF.Round(w.Y * 2f) / 2f);

    /// <summary>Whether an opening lies on one of the walls of a room, within 0.3 m.</summary>
    internal static bool OpeningOnRoom(PlanRoom q, PlanOpening o)
    {
        System.Numerics.Vector2 mn = q.Min;
        System.Numerics.Vector2 mx = q.Max;
        // The opening sits on a side at min or max X when X is within 0.3 m of that line and Y
        // lies along the side, which is widened by 0.3 m at each end.
        bool onSideX = (System.MathF.Abs(o.X - mn.X) < 0.3f || System.MathF.Abs(o.X - mx.X) < 0.3f) && o.Y > mn.Y - 0.3f && o.Y < mx.Y + 0.3f;
        // The same test is done for the sides at min or max Y. A corner opening passes both tests.
        bool onSideY = (System.MathF.Abs(o.Y - mn.Y) < 0.3f || System.MathF.Abs(o.Y - mx.Y) < 0.3f) && o.X > mn.X - 0.3f && o.X < mx.X + 0.3f;
        return onSideX || onSideY;
    }

    private static System.Numerics.Vector2 PlanPoint(float x, float y, ref PlanOrigin a, ref PlanShell b)
    {
        // Plan coordinates are lifted to the bottom height lb.Item1.Z, moved into world space by
        // b.w, and then flattened back to XY relative to a.org.
        System.Numerics.Vector3 p = System.Numerics.Vector3.Transform(new System.Numerics.Vector3(x, y, b.lb.Item1.Z), b.w);
        return new System.Numerics.Vector2(p.X, p.Y) - a.org;
    }

    private static System.Numerics.Vector2 PlanCorner(float x, float y, ref PlanOrigin a, ref PlanSlab b)
    {
        // This uses the same lifting and flattening as PlanPoint, but takes a slab instead of a
        // shell.
        System.Numerics.Vector3 p = System.Numerics.Vector3.Transform(new System.Numerics.Vector3(x, y, b.lb.Item1.Z), b.w);
        return new System.Numerics.Vector2(p.X, p.Y) - a.org;
    }

    /// <summary>Whether a point lies inside a quad given by its four corners in order, either winding.</summary>
    internal static bool InQuad(System.Numerics.Vector2 p, System.Numerics.Vector2 a, System.Numerics.Vector2 b, System.Numerics.Vector2 c, System.Numerics.Vector2 d)
    {
        float s1 = Side(a, b);
        float s2 = Side(b, c);
        float s3 = Side(c, d);
        float s4 = Side(d, a);
        // Each Side value is the 2D cross product of an edge and the point. The point is inside
        // when all four signs agree, and zero counts on either side, so edge points count as
        // inside.
        return s1 >= 0f && s2 >= 0f && s3 >= 0f && s4 >= 0f || s1 <= 0f && s2 <= 0f && s3 <= 0f && s4 <= 0f;

        float Side(System.Numerics.Vector2 u, System.Numerics.Vector2 v) => (v.X - u.X) * (p.Y - u.Y) - (v.Y - u.Y) * (p.X - u.X);
    }

    private bool IsVertexLevel() => this.Level == SubObject.Vertex;

    /// <summary>One vertex in world space.</summary>
    internal static System.Numerics.Vector3 WorldVertex(SceneObject o, int i) => System.Numerics.Vector3.Transform(o.Mesh!.Verts[i], o.World);

    /// <summary>The first face edge whose two ends both sit at the highest height of the object, or null.</summary>
    internal static int[]? TopEdge(SceneObject o)
    {
        // The top height comes from world-space vertices. With no vertices, Max throws.
        float high = Enumerable.Range(0, o.Mesh!.Verts.Count).Max(i => WorldVertex(o, i).Z);
        foreach (var f in o.Mesh!.Faces)
        {
            for (int i = 0; i < f.V.Length; i++)
            {
                // The modulo wraps the last vertex back to the first, so a face's closing edge is
                // checked too.
                int a = f.V[i], b = f.V[(i + 1) % f.V.Length];
                // A 0.001 tolerance treats nearly equal heights as the top. The returned values
                // are vertex indices, not positions.
                if (WorldVertex(o, a).Z > high - 0.001f && WorldVertex(o, b).Z > high - 0.001f) return new[] { a, b };
            }
        }
        return null;
    }

    /// <summary>The centre of the vertices at the highest height of the object, in world space.</summary>
    internal static System.Numerics.Vector3 TopCentre(SceneObject o)
    {
        var all = Enumerable.Range(0, o.Mesh!.Verts.Count).Select(i => WorldVertex(o, i)).ToList();
        float mz = all.Max(v => v.Z);
        var cands = all.Where(v => v.Z > mz - 0.001f).ToList();
        // This is the plain average of every world vertex within 0.001 of the highest Z.
        return cands.Aggregate(System.Numerics.Vector3.Zero, (q, v) => q + v) / cands.Count;
    }

    /// <summary>
    /// This is true once a game has been loaded or its load has failed, and it stays false while
    /// neither has happened.
    /// </summary>
    private bool GameKnown() => this.game != null || this.gameError != null;

    /// <summary>
    /// This reads the mesh's own Bounds and does not apply o.World.
    /// </summary>
    internal static float TopZ(SceneObject o) => o.Mesh!.Bounds().Item2.Z;

    private bool NotSending() => this.sendTask == null;

    /// <summary>How many objects there are and the world box around them, as text.</summary>
    internal static string DescribeBounds(IEnumerable<SceneObject> objs)
    {
        // Objects with no mesh or no vertices are ignored, and when none remain the text is
        // "none".
        var list = objs.Where(o => o.Mesh != null && o.Mesh.Verts.Count > 0).ToList();
        if (list.Count == 0) return "none";
        var mn = new System.Numerics.Vector3(float.MaxValue); var mx = new System.Numerics.Vector3(float.MinValue);
        foreach (var o in list) { var (a, b) = o.WorldBounds(); mn = System.Numerics.Vector3.Min(mn, a); mx = System.Numerics.Vector3.Max(mx, b); }
        // The result looks like "3 [0.0 -2.5 0.0]..[10.0 4.0 3.2]": the count, then the min and
        // max corners to one decimal place.
        return $"{list.Count} [{mn.X:0.0} {mn.Y:0.0} {mn.Z:0.0}]..[{mx.X:0.0} {mx.Y:0.0} {mx.Z:0.0}]";
    }

    /// <summary>
    /// JSON that is not an object at the top level throws instead of returning null.
    /// </summary>
    internal static System.Text.Json.Nodes.JsonObject ParseObject(string json) => System.Text.Json.Nodes.JsonNode.Parse(json)!.AsObject();
    internal static string ToJson(object o) => System.Text.Json.JsonSerializer.Serialize(o);

    private void Redo() => DoRedo();

    private static System.Numerics.Vector3 FacePoint(float fx, float fz, ref FaceFrame a) =>
        System.Numerics.Vector3.Transform(new System.Numerics.Vector3(a.mn.X + a.sx * fx, a.mn.Y, a.mn.Z + a.sz * fz), a.w);

    /// <summary>
    /// This gives null when no object has that id.
    /// </summary>
    private string? ObjectName(int i) => Scene.Find(i)?.Name;
}
