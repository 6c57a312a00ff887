using System.Numerics;
using ImGuiNET;
using WelreTo.Core.Gta.Game;
using WelreTo.Core.Gta.Map;
using WelreTo.Core.Mesh;
using WelreTo.Core.Scenes;
using WelreTo.Rendering;
using WelreTo.UI;

namespace WelreTo.Editor;

public sealed partial class EditorApp : IDisposable, WelreTo.Core.Addons.IAddonHost
{
    // ---- UV editor ---------------------------------------------------------

    /// <summary>True while the cursor is over a UV canvas.</summary>
    private bool UvCanvasUnderMouse
    {
        get
        {
            var m = ImGui.GetIO().MousePos;
            return uvOpen && uvCanvasSize.X > 0
                && m.X >= uvC0.X && m.Y >= uvC0.Y
                && m.X < uvC0.X + uvCanvasSize.X && m.Y < uvC0.Y + uvCanvasSize.Y;
        }
    }

    private Vector2 UvToScreen(Vector2 uv) => uvC0 + uvPan + uv * uvZoom;

    /// <summary>UV islands of the mesh, as lists of face indices (cached).</summary>
    private List<List<int>> UvIslands(PolyMesh m)
    {
        // UV-only edits move no vertex, so the object version alone can't see islands
        // fuse or split: a sample of the UVs joins the cache key.
        int h = m.Faces.Count;
        // Samples about 256 faces spread across the mesh, so the key costs little on large meshes;
        // a UV edit on a face between samples can leave the cached islands stale.
        for (int i = 0; i < m.Faces.Count; i += Math.Max(1, m.Faces.Count / 256))
            h = HashCode.Combine(h, m.Faces[i].UV.Length > 0 ? m.Faces[i].UV[0] : default);
        int key = Current?.Version ?? 0;
        // The cache is rebuilt when the object version, the mesh instance or the UV sample
        // changes; any one alone can miss a change.
        if (uvIsl == null || uvIslKey.v != key || !ReferenceEquals(uvIslKey.m, m) || uvIslKey.h != h)
        {
            uvIsl = UvTools.Islands(m);
            uvIslKey = (key, m, h);
        }
        return uvIsl;
    }

    /// <summary>Switches the UV pick mode: 0 = corner, 1 = edge, 2 = face,
    /// 3 = whole island (sel = faces). The pick carries over: faces become their corners,
    /// corners become the faces whose corners are all picked.</summary>
    private void SetUvMode(int mode, PolyMesh m, HashSet<int> sel)
    {
        if (mode == uvMode) return;
        // Going from a face pick to a corner pick: every corner of each picked face becomes
        // picked, and face indices past the mesh end are skipped.
        if (mode < 2 && uvMode >= 2)
        {
            uvCorn.Clear();
            foreach (int f in sel)
                if (f < m.Faces.Count)
                    for (int c = 0; c < m.Faces[f].V.Length; c++) uvCorn.Add(CK(f, c));
        }
        else if (mode >= 2 && uvMode < 2)
        {
            // Face-based from here (2 = face, 3 = island): only faces whose corners are all picked.
            sel.Clear();
            for (int f = 0; f < m.Faces.Count; f++)
            {
                bool done = true;
                for (int c = 0; c < m.Faces[f].V.Length && done; c++) done = uvCorn.Contains(CK(f, c));
                // A face with no corners would count as fully picked by the loop above, so it is
                // kept out here.
                if (done && m.Faces[f].V.Length > 0) sel.Add(f);
            }
        }
        // Island mode runs even when the old mode was already face-based, so coming from plain
        // face mode also grows the pick to whole islands.
        if (mode == 3)
        {
            // Island mode grows the pick out to whole islands.
            var grown = new HashSet<int>();
            foreach (var isl in UvIslands(m))
                if (isl.Any(sel.Contains)) foreach (int f in isl) grown.Add(f);
            sel.UnionWith(grown);
        }
        uvMode = mode;
    }

    /// <summary>Flat corner list to move: the picked corners, or in face mode every corner of
    /// the selected faces.</summary>
    private List<long> SelCorners(PolyMesh m, HashSet<int> sel)
    {
        // In corner and edge mode the corner set is copied, so callers may change the list without
        // touching the pick.
        if (uvMode < 2) return [.. uvCorn];
        var l = new List<long>();
        foreach (int f in sel)
            if (f < m.Faces.Count)
                for (int c = 0; c < m.Faces[f].V.Length; c++)
                    l.Add(CK(f, c));
        return l;
    }

    private static List<long> AllCorners(PolyMesh m)
    {
        var l = new List<long>();
        for (int f = 0; f < m.Faces.Count; f++)
            for (int c = 0; c < m.Faces[f].V.Length; c++) l.Add(CK(f, c));
        return l;
    }

    private static void CornerTransform(PolyMesh m, IEnumerable<long> corners, Matrix3x2 t)
    {
        foreach (long k in corners)
        {
            // Corner keys pack the face index above bit 8 and the corner index in the low 8 bits,
            // e.g. face 5 corner 3 is 5*256+3 = 1283; corners past 255 on one face would collide
            // with the next face.
            int f = (int)(k >> 8), c = (int)(k & 255);
            // Keys for faces or corners that no longer exist are skipped rather than thrown on.
            if (f < m.Faces.Count && c < m.Faces[f].UV.Length)
                m.Faces[f].UV[c] = Vector2.Transform(m.Faces[f].UV[c], t);
        }
    }

    /// <summary>Bounding box of the picked corners' UVs (unit box when nothing is picked).</summary>
    private static (Vector2 min, Vector2 max) CornerBounds(PolyMesh m, IEnumerable<long> corners)
    {
        var lo = new Vector2(float.MaxValue);
        var hi = new Vector2(float.MinValue);
        bool any = false;
        foreach (long k in corners)
        {
            int f = (int)(k >> 8), c = (int)(k & 255);
            if (f >= m.Faces.Count || c >= m.Faces[f].UV.Length) continue;
            var uv = m.Faces[f].UV[c];
            lo = Vector2.Min(lo, uv);
            hi = Vector2.Max(hi, uv);
            any = true;
        }
        // The unit box keeps later scale or centre maths away from the float.MaxValue / MinValue
        // start values.
        return any ? (lo, hi) : (Vector2.Zero, Vector2.One);
    }

    /// <summary>Faces touching each vertex, cached per object version: used to move every
    /// face corner on a picked vertex together.</summary>
    private List<int>[] UvVertexFaces(SceneObject o, PolyMesh m)
    {
        // Keyed on object id, version and mesh instance; UV-only edits do not change which faces
        // share a vertex, so they need no rebuild.
        if (uvVf == null || uvVfKey.o != o.Id || uvVfKey.v != o.Version || !ReferenceEquals(uvVfKey.m, m))
        {
            uvVf = m.BuildVertexFaces();
            uvVfKey = (o.Id, o.Version, m);
        }
        return uvVf;
    }

    /// <summary>What the hover highlights: the element that a click would pick (corner / edge /
    /// face per the active mode), so exact positioning onto a seam or a vertex is possible.</summary>
    private (int kind, int face, int c) UvHit(PolyMesh m, Vector2 mouse, Func<Vector2, Vector2> toS)
    {
        // Corner mode allows a 12 px radius and edge mode 10 px; each nearer hit shrinks the
        // threshold, so the closest element wins.
        float thr = uvMode == 0 ? 12f : 10f;
        var best = (-1, -1, -1);
        float faceBest = 10f;
        int faceAt = -1;
        for (int f = 0; f < m.Faces.Count; f++)
        {
            var uv = m.Faces[f].UV;
            int n = uv.Length;
            for (int c = 0; c < n; c++)
            {
                var a = toS(uv[c]);
                if (uvMode == 0)
                {
                    float d = Vector2.Distance(a, mouse);
                    if (d < thr) { thr = d; best = (0, f, c); }
                }
                else
                {
                    var b = toS(uv[(c + 1) % n]);
                    var ab = b - a;
                    // A zero-length edge (both corners at one screen point) projects to its start
                    // corner instead of dividing by zero.
                    float t = ab.LengthSquared() < 1e-6f ? 0f : Math.Clamp(Vector2.Dot(mouse - a, ab) / ab.LengthSquared(), 0, 1);
                    float d = Vector2.Distance(mouse, a + ab * t);
                    if (uvMode == 1 && d < thr) { thr = d; best = (1, f, c); }
                    // Distance to any edge within 10 px is only a fallback for when the cursor
                    // lies inside no face.
                    if (uvMode >= 2 && d < faceBest) { faceBest = d; faceAt = f; }   // faces: any edge counts
                }
            }
        }
        if (uvMode >= 2)
        {
            // smallest face under the cursor, not the last drawn
            var p = (mouse - toS(Vector2.Zero)) / MathF.Max(1e-6f, (toS(Vector2.One) - toS(Vector2.Zero)).X);
            int at = FaceAtUvSmallest(m, p);
            // Inside a face wins over near an edge; with overlapping islands the smallest face is
            // the one the user can see and aim at.
            int f = at >= 0 ? at : faceAt;   // overlapping island UVs: the smallest one under the cursor
            if (f < 0) return (-1, -1, -1);
            return (2, f, -1);
        }
        return best;
    }

    /// <summary>What a click picks for a hit: the corners (every face corner on the hit
    /// vertices), or the faces in face and island mode.</summary>
    private (List<long> corners, List<int> faces) PickOf(PolyMesh m, (int kind, int face, int c) hit)
    {
        var o = Current;
        var corners = new List<long>();
        var faces = new List<int>();
        if (hit.kind == 2)
        {
            // face mode: the face, or with island the whole island (one click selects the island)
            if (uvMode == 3) faces.AddRange(UvIslands(m).First(i => i.Contains(hit.face)));
            else faces.Add(hit.face);
            return (corners, faces);
        }
        // An edge or corner hit picks every face corner on the same vertex and at the same UV
        // point, so shared corners move together and the UVs stay welded; a corner of the vertex
        // in another island stays.
        var vf = UvVertexFaces(o, m);
        // The corner of face g that sits on the vertex of corner c of face f, where it has the same UV.
        void add(int f, int c)
        {
            foreach (int g in vf[m.Faces[f].V[c]])
            {
                int k = Array.IndexOf(m.Faces[g].V, m.Faces[f].V[c]);
                if (Vector2.DistanceSquared(m.Faces[g].UV[k], m.Faces[f].UV[c]) < 1e-10f) corners.Add(CK(g, k));
            }
        }
        add(hit.face, hit.c);
        if (hit.kind == 1) add(hit.face, (hit.c + 1) % m.Faces[hit.face].V.Length);
        // Distinct drops corners reached twice, for example the shared vertex of two corners on
        // one edge.
        return (corners.Distinct().ToList(), faces);
    }

    /// <summary>Hover highlight: the UV element that the next click would pick.</summary>
    private void DrawUvHot(ImDrawListPtr dl, PolyMesh m, (int kind, int face, int c) h,
                           Func<Vector2, Vector2> toS, uint col)
    {
        var f = m.Faces[h.face];
        int fn = f.V.Length;
        if (h.kind == 0)
        {
            var p = toS(f.UV[h.c]);
            dl.AddCircle(p, 7f, col, 16, 2f); dl.AddCircleFilled(p, 3f, col);
        }
        else if (h.kind == 1)
            dl.AddLine(toS(f.UV[h.c]), toS(f.UV[(h.c + 1) % fn]), col, 3.5f);
        else
        {
            var faces = uvMode == 3 ? UvIslands(m).First(i => i.Contains(h.face)) : [h.face];
            foreach (int fi in faces)
            {
                var g = m.Faces[fi];
                for (int c = 0; c < g.V.Length; c++)
                    dl.AddLine(toS(g.UV[c]), toS(g.UV[(c + 1) % g.V.Length]), col, 2f);
            }
        }
    }

    /// <summary>Smallest-area face containing the normalized point (overlapping island UVs).</summary>
    private static int FaceAtUvSmallest(PolyMesh m, Vector2 p)
    {
        int best = -1;
        float area = float.MaxValue;
        for (int f = 0; f < m.Faces.Count; f++)
        {
            var uv = m.Faces[f].UV;
            bool inside = false;
            // Even-odd ray test: each polygon edge crossing a horizontal ray from p flips inside.
            // The 1e-12 term avoids dividing by zero on a flat edge; that edge never passes the Y
            // test anyway.
            for (int c = 0, j = uv.Length - 1; c < uv.Length; j = c++)
                if (uv[c].Y > p.Y != uv[j].Y > p.Y &&
                    p.X < (uv[j].X - uv[c].X) * (p.Y - uv[c].Y) / (uv[j].Y - uv[c].Y + 1e-12f) + uv[c].X)
                    inside = !inside;
            if (!inside) continue;
            float s = 0f;
            // Shoelace sum; its absolute value is twice the area, which is enough for comparing
            // faces.
            for (int c = 0, j = uv.Length - 1; c < uv.Length; j = c++) s += uv[j].X * uv[c].Y - uv[c].X * uv[j].Y;
            s = MathF.Abs(s);
            if (s < area) { area = s; best = f; }
        }
        return best;
    }

    /// <summary>Face whose UV contains the normalized point (no tolerance).</summary>
    private static int FaceAtUv(PolyMesh m, Vector2 p)
    {
        // Walks backwards so the face drawn last, the one on top, wins where faces overlap.
        for (int f = m.Faces.Count - 1; f >= 0; f--)
        {
            var uv = m.Faces[f].UV;
            bool inside = false;
            for (int c = 0, j = uv.Length - 1; c < uv.Length; j = c++)
            {
                if (uv[c].Y > p.Y != uv[j].Y > p.Y &&
                    p.X < (uv[j].X - uv[c].X) * (p.Y - uv[c].Y) / (uv[j].Y - uv[c].Y + 1e-12f) + uv[c].X)
                    inside = !inside;
            }
            if (inside) return f;
        }
        return -1;
    }

    // ---- First person camera --------------------------------------------

    private bool FlyKeysActive => nav == NavMode.Fly || rmbTracking;

    /// <summary>Walk speed, 30 m/s in map mode, scaled by the fly speed factor.</summary>
    private float BaseFlySpeed => (MapMode ? 30f : WalkSpeed) * FlySpeedFactor;

    /// <summary>Per-frame walk/fly camera from held keys: arrows and PageUp/PageDown always,
    /// WASD/ZQSD with E/Space and C only in fly mode or while the right button looks around.</summary>
    private void WalkCamera(float dt)
    {
        var io = ImGui.GetIO();
        // A key counts only if ImGui and the OS both see it down, so a lost key-up event cannot
        // leave the camera drifting.
        bool K(ImGuiKey k) => ImGui.IsKeyDown(k) && PhysicallyDown(k);
        // Typing, a modal, an active gizmo drag or a zero or negative frame time stop the camera
        // at once, with no glide.
        if (io.WantTextInput || ModalActive || transforming || dt <= 0f)
            { flyVel = Vector3.Zero; return; }
        bool held = FlyKeysActive;
        bool magnify = io.KeyCtrl || io.KeyAlt;   // Ctrl/Alt + up/down arrows are left to other shortcuts
        bool up = (K(ImGuiKey.UpArrow) && !magnify) || (held && (K(ImGuiKey.Z) || K(ImGuiKey.W)));
        bool down = (K(ImGuiKey.DownArrow) && !magnify) || (held && K(ImGuiKey.S));
        bool left = K(ImGuiKey.LeftArrow) || (held && (K(ImGuiKey.Q) || K(ImGuiKey.A)));
        bool right = K(ImGuiKey.RightArrow) || (held && K(ImGuiKey.D));
        bool rise = K(ImGuiKey.PageUp) || (held && (K(ImGuiKey.E) || K(ImGuiKey.Space)));
        bool sink = K(ImGuiKey.PageDown) || (held && K(ImGuiKey.C));
        bool any = up || down || left || right || rise || sink;
        // Arrow and page keys over a panel belong to the UI; in fly mode or right-button look the
        // camera keeps them.
        if (any && !held && io.WantCaptureMouse && ImGui.IsWindowHovered(ImGuiHoveredFlags.AnyWindow))
            any = false;   // over a panel: the UI owns the keys
        // With no key and a small remaining velocity the glide ends exactly at zero, so the eye
        // does not creep.
        if (!any && flyVel.LengthSquared() < 0.0001f) { flyVel = Vector3.Zero; return; }
        WalkMove(any & up, any & down, any & left, any & right, any & rise, any & sink,
                 false, io.KeyShift, dt, fly: held);
    }

    /// <summary>Whether a walk key is physically held (read from the OS), so a key ImGui
    /// still reports down can't keep moving the camera. Synthetic input always counts as
    /// held; keys outside the walk set are not checked.</summary>
    private static bool PhysicallyDown(ImGuiKey k)
    {
        if (WelreTo.UI.ImGuiBackend.SyntheticInput) return true;
        // Maps ImGui keys to Windows virtual-key codes: letters follow A = 0x41 in order, and the
        // rest are the standard arrow, page and space codes.
        int vk = k switch
        {
            (>= ImGuiKey.A and <= ImGuiKey.Z) => 0x41 + (k - ImGuiKey.A),
            ImGuiKey.UpArrow => 0x26, ImGuiKey.DownArrow => 0x28,
            ImGuiKey.LeftArrow => 0x25, ImGuiKey.RightArrow => 0x27,
            ImGuiKey.PageUp => 0x21, ImGuiKey.PageDown => 0x22,
            ImGuiKey.Space => 0x20,
            _ => 0
        };
        // Keys outside this set return true, so only ImGui's state decides them.
        if (vk == 0) return true;   // not one of our held keys
        bool extended = vk is 0x21 or 0x22 or >= 0x25 and <= 0x28;
        if (extended)
        {
            // Numpad aliases: PageUp = NUMPAD 9, PageDown = NUMPAD 3,
            // arrows = NUMPAD 8/2/4/6.
            int alias = vk switch
            {
                0x26 => 0x68, 0x28 => 0x62, 0x25 => 0x64, 0x27 => 0x66,
                0x21 => 0x69, 0x22 => 0x63, _ => 0
            };
            // Bit 0x8000 of GetAsyncKeyState is set while the key is down. Arrows and paging also
            // accept their numpad keys, which Windows reports as separate codes.
            return (GetAsyncKeyState(vk) & 0x8000) != 0
                || alias != 0 && (GetAsyncKeyState(alias) & 0x8000) != 0;
        }
        return (GetAsyncKeyState(vk) & 0x8000) != 0;
    }

    /// <summary>Moves the active camera: forward/back, strafe, rise/sink (run = 4x faster).
    /// The shared move behind the walk keys and the fly keys.</summary>
    public void WalkMove(bool up, bool down, bool left, bool right, bool rise, bool sink,
                         bool ctrl, bool run, float dt, bool fly = false)
    {
        var cam = Viewports[ActiveViewport].Camera;
        float speed = BaseFlySpeed * (run ? 4f : 1f);
        if (cam.Ortho)
        {
            // Ortho: pan by a share of the view height per second.
            float step = cam.OrthoHeight * dt * (run ? 1.5f : 0.5f);
            if (left) cam.Target -= cam.Right * step;
            if (right) cam.Target += cam.Right * step;
            if (up) cam.Target += cam.CamUp * step;
            if (down) cam.Target -= cam.CamUp * step;
            return;
        }
        // Fly camera: the eye moves and the target follows. In fly mode forward/back follow
        // the view direction, otherwise they stay on the ground plane; strafing is flat,
        // rise/sink go straight up/down. The velocity eases in and glides out.
        if (cam.Kind != ViewKind.User) cam.Kind = ViewKind.User;
        var eye = cam.Eye;
        var fwd = cam.Forward;
        var flatF = new Vector3(fwd.X, fwd.Y, 0f);
        // Looking straight up or down leaves no flat forward, so +Y is used to keep the strafe
        // axis defined.
        flatF = flatF.LengthSquared() > 1e-6f ? Vector3.Normalize(flatF) : Vector3.UnitY;
        var f = fly ? fwd : flatF;
        var r = Vector3.Normalize(Vector3.Cross(flatF, Vector3.UnitZ));
        var dir = Vector3.Zero;
        if (up) dir += f;
        if (down) dir -= f;
        if (right) dir += r;
        if (left) dir -= r;
        if (rise) dir += Vector3.UnitZ;
        if (sink) dir -= Vector3.UnitZ;
        var target = dir.LengthSquared() > 1e-6f ? Vector3.Normalize(dir) * speed : Vector3.Zero;
        // Exponential smoothing that does not depend on frame rate: at 60 fps 1 - e^(-0.2) is
        // about 18% of the gap closed per frame, at 30 fps about 33%.
        flyVel = Vector3.Lerp(flyVel, target, 1f - MathF.Exp(-12f * dt));   // ease in, glide out
        eye += flyVel * dt;
        RememberWalkDistance(cam);
        // The orbit distance is clamped while walking, 0.5 to 12 m on the map and 0.5 to 6 m
        // otherwise, so the target stays just in front of the eye.
        cam.Distance = Math.Clamp(cam.Distance, 0.5f, MapMode ? 12f : 6f);
        cam.Target = eye + cam.Forward * cam.Distance;
        // Stores the clamped distance as the actual value, so RememberWalkDistance can tell a
        // later change from outside.
        walkDistance[cam] = (walkDistance[cam].remembered, cam.Distance);
    }

    /// <summary>Mouse look for the walk camera: yaw around the up axis, pitch clamped short
    /// of straight up/down; the eye stays in place.</summary>
    private void FlyLook(Camera cam, Vector2 d)
    {
        var eye = cam.Eye;
        if (cam.Ortho) cam.Ortho = false;   // drag look implies the perspective kind
        cam.Kind = ViewKind.Perspective;
        cam.Yaw -= d.X * 0.0035f;
        // Pitch stops at ±1.55 rad, just short of π/2, which keeps the forward vector from lining
        // up with the up axis.
        cam.Pitch = Math.Clamp(cam.Pitch + d.Y * 0.0035f, -1.55f, 1.55f);   // ~90, full vertical freedom
        RememberWalkDistance(cam);
        cam.Distance = Math.Clamp(cam.Distance, 0.5f, MapMode ? 12f : 6f);
        cam.Target = eye + cam.Forward * cam.Distance;
        walkDistance[cam] = (walkDistance[cam].remembered, cam.Distance);
    }

    /// <summary>Records the camera's orbit distance when walking starts, or when something
    /// else changed the distance since the last walk step, so EndWalk can restore it.</summary>
    private void RememberWalkDistance(Camera cam)
    {
        // A new entry is taken when none exists or when the distance moved by more than 0.001
        // since the last walk step, because then the new value belongs to whatever changed it.
        if (!walkDistance.TryGetValue(cam, out var remembered)
            || MathF.Abs(remembered.actual - cam.Distance) > 0.001f)
            walkDistance[cam] = (cam.Distance, cam.Distance);
    }

    /// <summary>Restores the remembered orbit distance around the current eye, unless the
    /// distance was changed by something else since the last walk step.</summary>
    private void EndWalk(Camera? cam)
    {
        if (cam == null || !walkDistance.Remove(cam, out var remembered)) return;
        flyVel = Vector3.Zero;
        float owner = remembered.remembered;
        // Nothing is restored in ortho, after an outside change, or when the remembered distance
        // is not larger than the current one, so ending a walk only pulls the target back out.
        if (cam.Ortho || MathF.Abs(remembered.actual - cam.Distance) > 0.001f
            || owner <= cam.Distance) return;
        var eye = cam.Eye;
        cam.Distance = owner;
        cam.Target = eye + cam.Forward * owner;
    }

    /// <summary>Shows the current walk speed while editing it, like UE's camera speed readout.</summary>
    private void FlyOverlay(ImDrawListPtr dl, Viewport vp)
    {
        if (!ReferenceEquals(vp, Viewports[ActiveViewport])) return;
        // Outside fly mode the readout stays for 1.5 s after the last speed change.
        if (nav != NavMode.Fly && ImGui.GetTime() - flySpeedShownAt >= 1.5) return;
        string txt = nav == NavMode.Fly
            ? $"Fly  ·  ZQSD / WASD move, E / C up / down, Shift faster, wheel speed  ·  {BaseFlySpeed:0.#} m/s"
            : $"Speed {BaseFlySpeed:0.#} m/s";
        var ts = ImGui.CalcTextSize(txt);
        var p = new Vector2(vp.X + (vp.W - ts.X) / 2f, vp.Y + vp.H - ts.Y - 14);
        dl.AddRectFilled(p - new Vector2(8, 4), p + ts + new Vector2(8, 4), 0xB0101010u, 4);
        dl.AddText(p, 0xFFE8E8E8u, txt);
    }

    /// <summary>Tutorial film, workflow 2: open the game's map, pick and move a model, show the
    /// car spot, occluder and navmesh layers, then save a map resource.</summary>
    private IEnumerable<object> TutW2EditTheMap()
    {
        string? folder = SelfTestArgs.ElementAtOrDefault(0);
        Fresh();
        bool exp0 = ShowExplorer;
        bool stats0 = ShowStats;
        bool panel0 = ShowPanel;
        Maximized = true;
        var vp = Viewports[ActiveViewport];
        vp.Camera.Ortho = false;
        vp.Shading = ShadingMode.Realistic;
        SetMapMode(true);
        ClearMapBuild();
        if (game == null && !string.IsNullOrEmpty(folder))
        {
            Settings.GtaFolder = folder;
            // Starts a load only when none is running, so a load already under way is not started
            // twice.
            if (gameTask == null || gameTask.IsCompleted) StartGameLoad(folder);
        }
        // The waits time out (400 and 600), so the film goes on and Expect reports a failure
        // instead of hanging.
        yield return Until(() => game != null || gameError != null, 400);
        yield return Until(() => world != null, 600);
        if (mapDocs.Count > 0)
        {
            mapPinned.Clear();
            // Documents already open are closed first, so the saved resource holds only this
            // film's edit.
            UnloadMapDocs(mapDocs.Values.ToList());
            yield return Frames(5);
        }
        var cam = vp.Camera;
        float hour0 = Hour;
        Hour = 14f;
        Settings.MapWeather = "Clear";
        ShowCarSpots = false;
        ShowOccluders = false;
        ShowNavMesh = false;
        ShowStats = false;
        cam.Yaw = 0.9f;
        cam.Pitch = 0.5f;
        cam.Distance = 55f;
        cam.Target = new Vector3(1155f, -640f, 57f);
        yield return Until(() => !MapEngineOn || MapEngineReady, 600);
        foreach (var s in Pause(12)) yield return s;
        foreach (var s in StartFilm("w2_edit_the_map", 6)) yield return s;
        foreach (var s in Say("Workflow 2  ·  Edit the game's map", "Move, delete and add things on the real map, save a FiveM resource", 80)) yield return s;
        foreach (var s in Say("1. Click any model of the map", "Its map (.ymap) opens for editing, the model is selected", 45)) yield return s;

        var centre = new Vector2(vp.X + vp.W / 2f, vp.Y + vp.H / 2f);
        foreach (var s in MouseTo(centre, 25, 0)) yield return s;
        tutClick = 0.35f;
        MapEngineClick(vp, centre);
        var t = DateTime.Now;
        while (Selected.Count == 0 && (DateTime.Now - t).TotalSeconds < 40) yield return Frames(1);
        yield return Frames(40);
        var picked = Current;
        Expect(picked != null, "a map model selected: " + picked?.Name + " in " + picked?.Folder);

        foreach (var s in Say("2. Move it, turn it, delete it", "The gizmo, like in any 3D program; Delete removes it from the map", 45)) yield return s;
        if (picked != null)
        {
            Tool = Tool.Move;
            yield return Frames(8);
            var grip = GizmoGrip(vp, GizmoHandle.X);
            SelectionPivot(out var pivot, out _);
            // The drag follows the X axis as seen on screen, so the grip moves along the handle
            // whatever the camera angle.
            var axis = Vector2.Normalize(ScreenOf(vp, pivot + Vector3.UnitX) - ScreenOf(vp, pivot));
            foreach (var s in DragTo(grip, grip + axis * 110f, 50, false)) yield return s;
            yield return Frames(30);
        }
        // The selection is cleared before the layer views, so the gizmo stays out of the shots.
        Selected.Clear();
        SelectionChanged();
        Tool = Tool.Select;

        foreach (var s in Say("3. Layers: parked cars", "Blue: where the game parks cars. Click one to edit it", 45)) yield return s;
        ShowCarSpots = true;
        for (int i = 0; i < 120; i++)
        {
            cam.Orbit(0.2f, 0f);
            yield return Frames(1);
        }

        foreach (var s in Say("Occlusion", "Pink: what hides the city behind it. Remove a building? Remove its occluder too", 45)) yield return s;
        ShowCarSpots = false;
        ShowOccluders = true;
        // Occluder visibility is applied explicitly after each change of ShowOccluders; setting
        // the flag alone is not enough here.
        ApplyOccluderVisibility();
        cam.Distance = 160f;
        t = DateTime.Now;
        while (occLayer == null && (DateTime.Now - t).TotalSeconds < 60) yield return Frames(1);
        for (int i = 0; i < 140; i++)
        {
            cam.Orbit(0.2f, 0f);
            yield return Frames(1);
        }

        foreach (var s in Say("Navmesh", "Where peds walk, by surface: pavement, road, ground...", 45)) yield return s;
        ShowOccluders = false;
        ApplyOccluderVisibility();
        ShowNavMesh = true;
        cam.Distance = 60f;
        foreach (var s in Pause(3)) yield return s;
        for (int i = 0; i < 140; i++)
        {
            cam.Orbit(0.2f, 0f);
            yield return Frames(1);
        }
        ShowNavMesh = false;

        foreach (var s in Say("4. SAVE MAP RESOURCE", "Every changed .ymap in one FiveM resource, ready to ensure", 40)) yield return s;
        string outDir = Path.Combine(Path.GetTempPath(), "pm_w2_out");
        // The output folder is emptied first, so the fxmanifest.lua check only passes on files
        // written by this run.
        if (Directory.Exists(outDir)) Directory.Delete(outDir, true);
        int saved = SaveMaps(outDir);
        Expect(saved > 0 && File.Exists(Path.Combine(outDir, "fxmanifest.lua")), $"map resource saved: {saved} file(s) in {outDir}");
        for (int i = 0; i < 120; i++)
        {
            cam.Orbit(0.2f, 0f);
            yield return Frames(1);
        }

        foreach (var s in Say("Free: editor-site.example/landenor", null, 80)) yield return s;
        foreach (var s in EndFilm()) yield return s;
        // Restores the hour, panels and window state read at the start; weather and camera are
        // left as the film set them.
        Hour = hour0;
        ShowExplorer = exp0;
        ShowStats = stats0;
        ShowPanel = panel0;
        Maximized = false;
        SetMapMode(false);
    }
}
