using System.Numerics;
using System.Windows.Forms;
using ImGuiNET;
using WelreTo.Core.Addons;
using WelreTo.Core.Mesh;
using WelreTo.Core.Modifiers;
using WelreTo.Core.Scenes;
using WelreTo.UI;

namespace WelreTo.Editor;

public sealed partial class EditorApp : IDisposable, IAddonHost
{
    #region || ---- Scale cage (the box with handles around the selection) ---- ||
    /// <summary>The box itself, world space: <see cref="Axes"/> are the object's own rotated frame when one object (or a sub-object selection) is
    /// boxed, world axes otherwise.</summary>
    private readonly record struct CageBox(Vector3 Centre, Vector3[] Axes, Vector3 Half)
    {
        public Vector3 Point(Vector3 local) => Centre + Axes[0] * local.X * Half.X + Axes[1] * local.Y * Half.Y + Axes[2] * local.Z * Half.Z;
    }

    /// <summary>Cached mesh-local-space bounds of a scene object (invalidated on its <see cref="SceneObject.Version"/>).</summary>
    private (Vector3 Min, Vector3 Max) CageMeshBounds(SceneObject o)
    {
        // The cache is keyed by object id. A changed Version recomputes the bounds.
        if (cageBoundsCache.TryGetValue(o.Id, out var e) && e.Item1 == o.Version) return (e.Item2, e.Item3);
        // An empty mesh gets a zero box at the local origin.
        var b = o.Mesh.Verts.Count > 0 ? o.Mesh.Bounds() : (Vector3.Zero, Vector3.Zero);
        cageBoundsCache[o.Id] = (o.Version, b.Item1, b.Item2);
        return b;
    }

    /// <summary>The box around the current selection (world space, <see cref="CageBox.Axes"/> the object's own when one is selected); false when
    /// there is nothing to box (no visible selected object, or fewer than two selected sub-object vertices).</summary>
    private bool SelectionCage(out CageBox box)
    {
        box = default;
        var pts = new List<Vector3>();
        var ax = new[] { Vector3.UnitX, Vector3.UnitY, Vector3.UnitZ };
        if (Level != SubObject.Object)
        {
            // A sub-object selection: the cage hugs the selected vertices/edges/faces themselves, world space,
            // anchored on the object's own rotated frame.
            var o = Current;
            if (o?.Mesh == null) return false;
            var w = o.World;
            foreach (var i in SubSel(o).VerticesOf(o.Mesh, Level))
                if (i < o.Mesh.Verts.Count) pts.Add(Vector3.Transform(o.Mesh.Verts[i], w));
            // One point has no extent on any axis, so at least two are needed.
            if (pts.Count < 2) return false;       // nothing selected / a single point: nothing to box
            ax = RotAxes(o.Rotation);
        }
        else
        {
            // Find may return null for an id no longer in the scene; such ids and hidden objects
            // are skipped.
            var sel = Selected.Select(Scene.Find).Where(o => o != null && !o.Hidden).ToList();
            if (sel.Count == 0) return false;
            // Only a single object uses its own rotated frame. Several objects are boxed on world
            // axes.
            if (sel.Count == 1) ax = RotAxes(sel[0].Rotation);
            foreach (var o in sel)
            {
                // An object without vertices still counts, as a single point at its position.
                if (o.Mesh == null || o.Mesh.Verts.Count == 0) { pts.Add(o.Position); continue; }
                var (mn, mx) = CageMeshBounds(o);
                var w = o.World;
                for (var i = 0; i < 8; i++)
                    pts.Add(Vector3.Transform(new Vector3((i & 1) == 0 ? mn.X : mx.X, (i & 2) == 0 ? mn.Y : mx.Y, (i & 4) == 0 ? mn.Z : mx.Z), w));
            }
        }
        var lo = new Vector3(float.MaxValue);
        var hi = new Vector3(float.MinValue);
        foreach (var p in pts)
        {
            // Each point is projected onto the box axes, so lo and hi are extents in the box's own
            // frame rather than world axis-aligned ones.
            var v = new Vector3(Vector3.Dot(p, ax[0]), Vector3.Dot(p, ax[1]), Vector3.Dot(p, ax[2]));
            lo = Vector3.Min(lo, v);
            hi = Vector3.Max(hi, v);
        }
        var c = (lo + hi) / 2;
        // The centre is found in box coordinates and carried back to world space through the axes.
        // The half-extents stay in box units.
        box = new CageBox(ax[0] * c.X + ax[1] * c.Y + ax[2] * c.Z, ax, (hi - lo) / 2);
        return true;
    }

    private static Vector3[] RotAxes(Quaternion q) =>
        new[] { Vector3.Normalize(Vector3.Transform(Vector3.UnitX, q)), Vector3.Normalize(Vector3.Transform(Vector3.UnitY, q)), Vector3.Normalize(Vector3.Transform(Vector3.UnitZ, q)) };

    /// <summary>Whether a handle is usable: a flat box (zero thickness along one of the handle's axes) gives that handle nothing to drag.</summary>
    private static bool CageUsable(CageBox b, Vector3 d) =>
        (d.X == 0 || b.Half.X > 1e-5f) && (d.Y == 0 || b.Half.Y > 1e-5f) && (d.Z == 0 || b.Half.Z > 1e-5f);

    /// <summary>Screen position of a cage point; false when it lands behind the viewport camera.</summary>
    private bool CageScreen(Viewport vp, Vector3 world, out Vector2 s)
    {
        var ok = vp.Camera.Project(world, vp.W, vp.H, out var l, out var depth);
        s = new Vector2(vp.X + l.X, vp.Y + l.Y);
        return ok && depth > 0;
    }

    private int CageHit(Viewport vp, Vector2 mouse)
    {
        if (!CageOn || !SelectionCage(out var box)) return -1;
        var best = -1;
        var bestD = 9f;     // pixels
        for (var i = 0; i < CageDirs.Length; i++)
        {
            if (!CageUsable(box, CageDirs[i]) || !CageScreen(vp, box.Point(CageDirs[i]), out var s)) continue;
            var d = Vector2.Distance(s, mouse);
            // The 0.5 px margin means a later handle must be clearly closer to take over, so on
            // near ties the earlier handle in CageDirs wins. Only handles within 9 px can be
            // picked.
            if (d < bestD - 0.5f) { bestD = d; best = i; }
        }
        return best;
    }

    /// <summary>Grab a cage handle: starts a transform and remembers the box, the handle direction and the opposite side as the fixed scale
    /// pivot.</summary>
    private void BeginCage(Viewport vp, int handle)
    {
        if (!SelectionCage(out var box)) return;
        BeginTransform(vp, GizmoHandle.View);
        // BeginTransform may refuse to start, and then no cage drag state is set.
        if (!transforming) return;
        cageDrag = true;
        cageDir = CageDirs[handle];
        cageAxes = box.Axes;
        cageHalf0 = box.Half;
        cageAnchor = box.Point(-cageDir);           // the opposite side: the fixed scale pivot
        var handlePt = box.Point(cageDir);
        cageLen = Vector3.Distance(handlePt, cageAnchor);
        // A zero-length box has no handle direction, so the first box axis is used to keep the
        // line parameter defined.
        cageN = cageLen > 1e-6f ? (handlePt - cageAnchor) / cageLen : box.Axes[0];
        var ray = RayAt(vp, Input.Mouse);
        // Where the mouse ray first meets the handle line. UpdateCage measures the drag as the
        // change from this value, so grabbing slightly off the handle does not jump the scale.
        cageT0 = ray.RayLineParam(cageAnchor, cageN);
        // The anchor is both the transform pivot and its live copy, so the fixed side stays put on
        // screen.
        xfPivot = xfPivotLive = cageAnchor;
    }

    private void UpdateCage()
    {
        var ray = RayAt(xfViewport!, Input.Mouse);
        var t = ray.RayLineParam(cageAnchor, cageN);
        // The scale factor is the new handle-to-anchor length over the old one. Example: cageLen 2
        // and the mouse 1 further along the line than at the grab gives s = 3/2 = 1.5. The 0.001
        // floor stops the box collapsing to zero or turning inside out, and the 1e-6 floor avoids
        // dividing by zero on a flat box.
        var s = MathF.Max(0.001f, (cageLen + (t - cageT0)) / MathF.Max(cageLen, 1e-6f));
        var u = Input.Shift;
        // Shift scales all three axes together. Otherwise only the axes the handle points along
        // change, so a face handle scales one axis and a corner handle scales three.
        var fv = new Vector3(u || cageDir.X != 0 ? s : 1f, u || cageDir.Y != 0 ? s : 1f, u || cageDir.Z != 0 ? s : 1f);
        if (SnapActive && GridStep > 0f)    // grid snap: the box's new half-extent along each axis lands on the grid step
        {
            // v * h is the new half-extent. It is rounded to whole grid steps and turned back into
            // a factor. Example: h 0.5, v 1.3, GridStep 0.25 gives 0.65, which rounds to 3 steps
            // (0.75), so the factor is 1.5. A zero-thickness axis keeps factor 1.
            float Snap(float v, float h) => h > 1e-5f ? (MathF.Round(v * h / GridStep) is var n && n > 0 ? n * GridStep / h : v) : 1f;
            fv = new Vector3(Snap(fv.X, cageHalf0.X), Snap(fv.Y, cageHalf0.Y), Snap(fv.Z, cageHalf0.Z));
        }
        var anchor = cageAnchor;
        var axes = cageAxes;
        var toLocal = new Matrix4x4(axes[0].X, axes[1].X, axes[2].X, 0, axes[0].Y, axes[1].Y, axes[2].Y, 0,
            axes[0].Z, axes[1].Z, axes[2].Z, 0, 0, 0, 0, 1);
        // Composed left to right for row vectors. It moves the anchor to the origin, turns world
        // coordinates into box-frame coordinates (the columns of toLocal are the box axes), scales
        // per box axis, turns back with the transpose and moves back. For orthonormal axes the
        // transpose is the inverse. Example: anchor at the origin, axes the world axes, fv =
        // (2,1,1): a point at x = 1 goes to x = 2 and the anchor stays put.
        var cage = Matrix4x4.CreateTranslation(-anchor) * toLocal * Matrix4x4.CreateScale(fv) * Matrix4x4.Transpose(toLocal)
            * Matrix4x4.CreateTranslation(anchor);
        ApplyLive(p => Vector3.Transform(p, cage), (pos, rot, scl) =>
        {
            // Each local axis of the object is pushed through the cage and its new length becomes
            // that axis's scale multiplier. Rotation is kept as it is, so only the length change
            // along each axis carries over into the object's own scale.
            var k = new Vector3(Vector3.TransformNormal(Vector3.Transform(Vector3.UnitX, rot), cage).Length(),
                Vector3.TransformNormal(Vector3.Transform(Vector3.UnitY, rot), cage).Length(),
                Vector3.TransformNormal(Vector3.Transform(Vector3.UnitZ, rot), cage).Length());
            return (Vector3.Transform(pos, cage), rot, scl * k);
        });
        var size = cageHalf0 * 2 * fv;
        SetStatus($"Scale box  {Fmt(size.X)} x {Fmt(size.Y)} x {Fmt(size.Z)} m  ({Pct(fv)})   Shift: keep proportions");
    }

    /// <summary>Distance in metres, as the cage readout shows it (up to 3 decimals, no trailing zeros, no thousands separators).</summary>
    private static string Fmt(float v) => v.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>The drag's scale as percentages per axis ("X 50%, Z 200%"), only the axes that changed: "100%" when none did.</summary>
    private static string Pct(Vector3 fv)
    {
        var parts = new List<string>();
        if (fv.X != 1) parts.Add("X " + (fv.X * 100).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + "%");
        if (fv.Y != 1) parts.Add("Y " + (fv.Y * 100).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + "%");
        if (fv.Z != 1) parts.Add("Z " + (fv.Z * 100).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + "%");
        return parts.Count == 0 ? "100%" : string.Join(", ", parts);
    }

    private void EndCage() => cageDrag = false;

    /// <summary>The box's edges and handles: the live handle grows and turns gold, dark outlines keep them readable on busy geometry, and the
    /// current box size is labelled next to the live handle.</summary>
    private void DrawCage(ImDrawListPtr dl, Viewport vp)
    {
        if (!CageOn || !SelectionCage(out var box)) return;
        uint blue = 0xFFF0B060, edge = 0xC0F0B060;
        uint gold = ImGui.ColorConvertFloat4ToU32(Theme.Gold);
        for (var i = 0; i < 8; i++)
        {
            var c = new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1);
            foreach (var bit in new[] { 1, 2, 4 })
            {
                if ((i & bit) != 0) continue;     // each edge once, from its min corner
                var d = c; if (bit == 1) d.X = 1; else if (bit == 2) d.Y = 1; else d.Z = 1;
                if (CageScreen(vp, box.Point(c), out var a) && CageScreen(vp, box.Point(d), out var b)) dl.AddLine(a, b, edge, 1.2f);
            }
        }
        var hot = cageDrag ? Array.IndexOf(CageDirs, cageDir) : cageHover;
        for (var i = 0; i < CageDirs.Length; i++)
        {
            var d = CageDirs[i];
            if (!CageUsable(box, d) || !CageScreen(vp, box.Point(d), out var s)) continue;
            var kind = (int)(MathF.Abs(d.X) + MathF.Abs(d.Y) + MathF.Abs(d.Z));   // 1 face, 2 edge, 3 corner
            var r = kind switch { 1 => 5f, 2 => 3.5f, _ => 4.5f };
            var col = i == hot ? gold : blue; if (i == hot) r += CarSpotHeight;
            if (kind == 1) dl.AddCircleFilled(s, r, col);
            else dl.AddRectFilled(s - new Vector2(r), s + new Vector2(r), col);
            dl.AddRect(s - new Vector2(r + 1), s + new Vector2(r + 1), 0xFF202020);
        }
        if (hot >= 0 && CageScreen(vp, box.Point(CageDirs[hot]), out var lbl))      // the current cage size next to the live handle
        {
            var sz = box.Half * 2;
            var txt = $"{Fmt(sz.X)} x {Fmt(sz.Y)} x {Fmt(sz.Z)} m";
            var p = lbl + new Vector2(12, -22);
            var ts = ImGui.CalcTextSize(txt);
            dl.AddRectFilled(p - new Vector2(4, 2), p + ts + new Vector2(4, 2), 0xD0101010, 3);
            dl.AddText(p, 0xffffffff, txt);
        }
    }

    /// <summary>Holds the mesh a <see cref="ScreenPts"/> entry was projected from, compared by reference.</summary>
    private sealed record class PolyMeshRef(PolyMesh M);

    /// <summary>An object's vertices projected to screen space for one viewport, kept until the object, the mesh, the viewport size or the
    /// projection changes.</summary>
    private sealed class ScreenPts
    {
        public int ObjId = -1, Version;
        public float W, H;
        public Matrix4x4 Wvp;      // the world-view-projection the positions were computed with
        public PolyMeshRef? Mesh;
        public Vector2[] P = Array.Empty<Vector2>();
        public bool[] Ok = Array.Empty<bool>();
    }

    /// <summary>The screen position of every vertex of <paramref name="o"/> for <paramref name="vp"/>'s camera/size, cached per viewport and
    /// only recomputed when the object, its mesh, the viewport size or the projection changes. Big meshes are projected in parallel chunks.</summary>
    private ScreenPts ScreenVerts(Viewport vp, SceneObject o)
    {
        if (!screenPts.TryGetValue(vp, out var sp)) screenPts[vp] = sp = new ScreenPts();
        var m = o.Mesh;
        // The full world-view-projection is compared, so any camera change (not only a move) reprojects.
        var wvp = o.World * vp.Camera.ViewProj(vp.W / MathF.Max(vp.H, 1));
        // A fresh entry has ObjId -1, so unless an object has that id the test is true before
        // sp.Mesh is read.
        if (sp.ObjId != o.Id || sp.Version != o.Version || sp.W != vp.W || sp.H != vp.H || sp.Wvp != wvp || sp.Mesh!.M != m || sp.P.Length != m.Verts.Count)
        {
            var n = m.Verts.Count;
            // The arrays are reused when the vertex count is unchanged, so a pure camera move does
            // not allocate.
            if (sp.P.Length != n) { sp.P = new Vector2[n]; sp.Ok = new bool[n]; }
            var p = sp.P;
            var ok = sp.Ok;
            var w = vp.W;
            var h = vp.H;
            var verts = m.Verts;
            // Under 20000 vertices a plain loop is used.
            if (n < 20000)
                for (var i = 0; i < n; i++) ok[i] = Camera.Project(in wvp, verts[i], w, h, out p[i]);
            else
            {
                // Rounded-up division. Example: 20000 vertices give 3 chunks of up to 8192. Each
                // chunk writes only its own indices, so no locking is needed.
                var chunks = (n + 8191) / 8192;
                Parallel.For(0, chunks, c =>
                {
                    var i0 = c * 8192;
                    var i1 = Math.Min(n, i0 + 8192);
                    for (var i = i0; i < i1; i++) ok[i] = Camera.Project(in wvp, verts[i], w, h, out p[i]);
                });
            }
            sp.ObjId = o.Id;
            sp.Version = o.Version;
            sp.W = w;
            sp.H = h;
            sp.Wvp = wvp;
            // A new wrapper is stored each time, but only its mesh reference is compared on later
            // calls.
            sp.Mesh = new PolyMeshRef(m);
        }
        return sp;
    }
    #endregion
#region || ---- Python + MCP (drive the editor from an AI agent or a script) ---- ||
    /// <summary>The bundled Python package and MCP server folder (sits next to the editor).</summary>
    public static string PythonFolder => Path.Combine(AppContext.BaseDirectory, "python");
    private static string McpScript => Path.Combine(PythonFolder, "landenor_mcp.py");

    /// <summary>Find a Python 3 interpreter on this machine ("py" launcher first).</summary>
    private static string? FindPython()
    {
        foreach (var exe in new[] { "py", "python", "python3" })
            try
            {
                // For the "py" launcher, -3 asks for a Python 3 interpreter.
                var psi = new System.Diagnostics.ProcessStartInfo(exe, exe == "py" ? "-3 --version" : "--version")
                {
                    UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true
                };
                using var p = System.Diagnostics.Process.Start(psi);
                // Each candidate gets up to 4 seconds. A timeout, a nonzero exit or a start
                // failure moves on to the next name.
                if (p != null && p.WaitForExit(4000) && p.ExitCode == 0) return exe;
            }
            catch { }
        return null;
    }

    /// <summary>claude_desktop_config.json entry that runs the MCP server with the matching interpreter.</summary>
    private string McpConfig()
    {
        var py = FindPython() ?? "python";
        // Backslashes become forward slashes so the path needs no escaping in the JSON config.
        var parts = py == "py"
            ? new[] { "-3", McpScript.Replace('\\', '/') }
            : new[] { McpScript.Replace('\\', '/') };
        return System.Text.Json.JsonSerializer.Serialize(new
        {
            mcpServers = new { landenor = new { command = py, args = parts } }
        }, new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
    }

    /// <summary>The Python API + MCP server section of the preferences window.</summary>
    private void PrefsScripting()
    {
        Ui.Heading("Python API");
        var on = Settings.ApiEnabled;
        if (ImGui.Checkbox("Scripting server on (127.0.0.1 only)", ref on))
        {
            Settings.ApiEnabled = on;
            Settings.Save();
            // If the saved port cannot be used, port 0 retries on a port the system picks.
            if (on) { if (!Api.Start(Settings.ApiPort, ApiInfoFile)) Api.Start(0, ApiInfoFile); }
            else Api.Stop();
        }
        Ui.TextDisabled(Api.Running
            ? $"Running on port {Api.Port} · {Api.Calls} call(s){(Api.LastMethod != null ? " · last: " + Api.LastMethod : "")}"
            : "Stopped" + (Api.Error != null ? ": " + Api.Error : ""));
        Ui.TextDisabled("Connection details (port + token) are in " + ApiInfoFile);

        ImGui.Spacing();
        Ui.Label("In Python:", Theme.TextDim);
        Ui.TextWrapped("import sys; sys.path.append(r\"" + PythonFolder + "\")\nimport landenor as pm\npm.connect()\nbox = pm.create(\"box\", name=\"crate\", Width=1)\npm.unwrap(box); pm.export(\"C:/FiveM/resources\")");
        if (ImGui.Button("Run a Python script...", new Vector2(200, 0))) RunScriptDialog();
        ImGui.SameLine();
        if (ImGui.Button("Open the python folder", new Vector2(200, 0)))
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", PythonFolder) { UseShellExecute = true }); } catch { }

        ImGui.Separator();
        Ui.Heading("MCP server (Claude)");
        Ui.TextWrapped("Lets Claude drive Landenor: every API call becomes a tool (create objects, modifiers, UVs, GTA check, export, screenshots). Add this to claude_desktop_config.json (Claude Desktop > Settings > Developer > Edit Config), then restart Claude:");
        var cfg = McpConfig();
        ImGui.InputTextMultiline("##mcpcfg", ref cfg, 2000, new Vector2(-1, 110), ImGuiInputTextFlags.ReadOnly);
        if (ImGui.Button("Copy config", new Vector2(140, 0))) { ImGui.SetClipboardText(cfg); SetStatus("MCP config copied."); }
        if (FindPythonCached() == null) Ui.TextColored(new Vector4(1f, PlayStepDown, 0.25f, 1f), "No Python 3 found on this PC: install it from python.org (tick \"Add to PATH\").");
    }

    /// <summary>FindPython is a few process spawns: look it up once, not per frame.</summary>
    private string? FindPythonCached()
    {
        if (!pyChecked) { pyCache = FindPython(); pyChecked = true; }
        return pyCache;
    }

    private void RunScriptDialog()
    {
        using var dlg = new OpenFileDialog { Filter = "Python script (*.py)|*.py", Title = "Run a Python script in Landenor",
            InitialDirectory = Path.Combine(PythonFolder, "examples") };
        // Keys are released on both paths, so nothing held when the modal dialog opened stays down
        // afterwards.
        if (ShowFileDialog(dlg) != DialogResult.OK) { Input.ReleaseAllKeys(); return; }
        Input.ReleaseAllKeys();
        RunScript(dlg.FileName);
    }

    /// <summary>Run a Python script with stdout/stderr captured into an in-editor console window.</summary>
    public void RunScript(string file)
    {
        var py = FindPythonCached();
        if (py == null) { SetStatus("No Python 3 found (install it from python.org)."); return; }
        // A script needs the server running. This uses the same saved-port-then-any-port fallback
        // as the checkbox.
        if (!Api.Running && !Api.Start(Settings.ApiPort, ApiInfoFile)) Api.Start(0, ApiInfoFile);
        // Only one script runs at a time. Killing an already finished process may throw, and that
        // is ignored.
        try { scriptProc?.Kill(); } catch { }
        lastScript = file; scriptOpen = true;
        // The output and exit handlers append from other threads, so every use of scriptLog takes
        // its lock.
        lock (scriptLog) { scriptLog.Clear(); scriptLog.AppendLine($"> {Path.GetFileName(file)}"); }
        var psi = new System.Diagnostics.ProcessStartInfo(py)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true,
            WorkingDirectory = Path.GetDirectoryName(file)
        };
        if (py == "py") psi.ArgumentList.Add("-3");
        // -u turns off Python's output buffering, so lines reach the console as they are printed
        // rather than at exit.
        psi.ArgumentList.Add("-u");
        psi.ArgumentList.Add(file ?? "");
        psi.Environment["PYTHONPATH"] = PythonFolder;
        // The script learns the server's port and token through its environment.
        psi.Environment["LANDENOR_PORT"] = Api.Port.ToString();
        psi.Environment["LANDENOR_TOKEN"] = Api.Token;
        // Output is forced to UTF-8 to match how the redirected streams are read.
        psi.Environment["PYTHONIOENCODING"] = "utf-8";
        try
        {
            scriptProc = System.Diagnostics.Process.Start(psi)!;
            scriptProc.OutputDataReceived += (_, e) => { if (e.Data != null) lock (scriptLog) scriptLog.AppendLine(e.Data); };
            scriptProc.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (scriptLog) scriptLog.AppendLine(e.Data); };
            scriptProc.EnableRaisingEvents = true;
            // The exit line is added from the Exited event, which needs EnableRaisingEvents set
            // just before.
            scriptProc.Exited += (sender, _) => { lock (scriptLog) scriptLog.AppendLine($"(finished, exit code {((System.Diagnostics.Process)sender!).ExitCode})"); };
            scriptProc.BeginOutputReadLine(); scriptProc.BeginErrorReadLine();
        }
        catch (Exception ex) { lock (scriptLog) scriptLog.AppendLine("Could not start Python: " + ex.Message); }
    }

    /// <summary>The Python script console: captured stdout/stderr of the last script run.</summary>
    private void DrawScriptConsole()
    {
        if (!scriptOpen) return;
        ImGui.SetNextWindowSize(new Vector2(560, 300), ImGuiCond.FirstUseEver);
        // The part after ### is the window id, so the title text can change without losing the
        // window.
        if (!ImGui.Begin("Python###pyconsole", ref scriptOpen, ImGuiWindowFlags.NoSavedSettings)) { ImGui.End(); return; }
        var running = scriptProc != null && !scriptProc.HasExited;
        if (ImGui.Button(running ? "Stop" : "Run again", new Vector2(90, 0)))
        {
            if (running) { try { scriptProc!.Kill(); } catch { } }
            else if (lastScript != null) RunScript(lastScript);
        }
        ImGui.SameLine(); Ui.TextDisabled(lastScript ?? "");
        ImGui.BeginChild("##pylog", Vector2.Zero, ImGuiChildFlags.Borders);
        if (Ui.HasLabelFont) ImGui.PushFont(Ui.LabelFont);
        // The text is copied under the lock and drawn outside it, so the reader threads are not
        // held up for the whole draw.
        string text; lock (scriptLog) text = scriptLog.ToString();
        ImGui.TextUnformatted(text);
        if (Ui.HasLabelFont) ImGui.PopFont();
        // While a script runs, the log keeps scrolled to the newest line.
        if (running) ImGui.SetScrollHereY(1f);
        ImGui.EndChild();
        ImGui.End();
    }
    #endregion
#region || ---- Sculpt mode (sculpt brushes on the editable mesh) ---- ||
    /// <summary>
    /// Enter/leave the sculpt brushes on the current mesh. Entering turns the paint mode off, drops back to object level, builds a
    /// <see cref="SculptSession"/> and sizes the brush from the mesh's average edge length; leaving drops the session.
    /// </summary>
    public void ToggleSculptMode()
    {
        var o = Current;
        // Leaving is always allowed. Entering needs a current object with at least one face.
        if (!SculptMode && (o == null || o.Mesh.Faces.Count == 0)) { SetStatus("Select one mesh to sculpt."); return; }
        SculptMode = !SculptMode;
        if (SculptMode)
        {
            paintMode = false;
            if (Level != SubObject.Object) Level = SubObject.Object;
            EnsureSculptSession(o!);
            // The brush starts at five average edges in world size, never under 0.02. Example:
            // edge 0.01 and scale 2 give 0.1.
            Sculpt.Radius = MathF.Max(0.02f, sculptSession!.AverageEdge() * 5f * ObjScale(o!));
            SetStatus("Sculpt mode: LMB paints, Ctrl inverts, Shift smooths, [ ] brush size. Esc or the Sculpt button to leave.");
        }
        else { sculptSession = null; sculpting = false; SetStatus("Sculpt mode off."); }
    }

    /// <summary>(Re)build the sculpt session when the object, its mesh, its version or its vertex count no longer match.</summary>
    private void EnsureSculptSession(SceneObject o)
    {
        // Any of these changes means the session's copy of the mesh no longer matches, so it is
        // rebuilt from scratch.
        if (sculptSession == null || sculptObj != o.Id || !ReferenceEquals(sculptSession.Mesh, o.Mesh)
            || sculptVersion != o.Version || sculptSession.Mesh.Verts.Count != o.Mesh.Verts.Count)
            (sculptSession, sculptObj, sculptVersion) = (new SculptSession(o.Mesh), o.Id, o.Version);
    }

    /// <summary>
    /// One frame of sculpt mode: hover tracking, the LMB dab chain (dabs spaced a quarter of the brush radius apart), Grab dragging,
    /// [/] brush-size nudge and Esc to leave. Returns true while it owns the mouse.
    /// </summary>
    private bool SculptInput(Viewport? hv, bool uiMouse)
    {
        sculptHover.Item4 = false;
        if (!SculptMode) return false;
        var o = Current;
        if (o == null || Level != SubObject.Object) { sculpting = false; return false; }
        if (hv == null || uiMouse)
        {
            if (!Input.Down(MouseButtons.Left)) EndSculptStroke(o);     // a stroke released over the UI still counts as released
            return sculpting;
        }
        // The bracket keys resize by 15% per press. Shrinking stops at 0.005.
        if (ImGui.IsKeyPressed(ImGuiKey.LeftBracket)) Sculpt.Radius = MathF.Max(0.005f, Sculpt.Radius / 1.15f);
        if (ImGui.IsKeyPressed(ImGuiKey.RightBracket)) Sculpt.Radius *= 1.15f;
        if (ImGui.IsKeyPressed(ImGuiKey.Escape)) { ToggleSculptMode(); return true; }

        var set = CurrentSculptSettings(o);                 // Shift reads as "smooth while held": it doesn't change Sculpt.Brush itself
        var on = HitLocal(o, hv, Input.Mouse, out var hPos, out var hNrm, out _);
        if (on) sculptHover = (Vector3.Transform(hPos, o.World), Vector3.Normalize(Vector3.TransformNormal(hNrm, o.World)), Sculpt.Radius, true);
        if (Input.Pressed(MouseButtons.Left) && !Input.Alt)
        {
            if (!on) return true;       // starting a stroke on empty space is a no-op, but still belongs to sculpt mode
            Undo.Record("Sculpt stroke", Scene, false);
            Dirty = true;
            EnsureSculptSession(o);
            if (set.Brush == SculptBrush.Grab)
            {
                sculptSession!.BeginGrab(hPos, set);
                (grabPlanePoint, grabPlaneNormal) = (Vector3.Transform(hPos, o.World), -hv.Camera.Forward);    // drag plane through the start, facing the camera
            }
            else sculptSession!.Dab(hPos, hNrm, set, 1f);
            (lastDab, sculpting) = (hPos, true);
            AfterDab(o);
            return true;
        }
        if (!sculpting) return false;
        if (!Input.Down(MouseButtons.Left)) { EndSculptStroke(o); return true; }    // button released over the viewport
        var hit = default(Vector3);
        if (set.Brush == SculptBrush.Grab)
        {
            var ray = RayAt(hv, Input.Mouse);
            if (ray.RayPlane(grabPlanePoint, grabPlaneNormal, out hit))
            {
                Matrix4x4.Invert(o.World, out var inv);
                sculptSession!.DragGrab(Vector3.Transform(hit, inv), set);  // the grab plane lives in world space: back into the mesh's local space
                AfterDab(o);
            }
            return true;
        }
        if (!on) return true;
        // Example: radius 0.4 gives spacing 0.1. A 0.35 move gives 3 dabs, at thirds of the way to
        // the hit point.
        var spacing = MathF.Max(set.Radius * 0.25f, 0.0001f);   // about a quarter of the brush radius apart
        var dist = Vector3.Distance(lastDab, hPos);
        if (dist >= spacing)
        {
            // At most 32 dabs per frame, however far the mouse moved.
            var steps = Math.Min(32, (int)(dist / spacing));    // a fast drag stamps a chain of dabs rather than one distant one
            for (var i = 1; i <= steps; i++) sculptSession!.Dab(Vector3.Lerp(lastDab, hPos, i / (float)steps), hNrm, set, 1f);
            lastDab = hPos;
            AfterDab(o);
        }
        return true;
    }

    /// <summary>The active sculpt settings with the brush radius converted from world metres to this object's mesh-local units, and Shift/Ctrl
    /// applied.</summary>
    private SculptSettings CurrentSculptSettings(SceneObject o) => new()
    {
        Brush = Input.Shift && Sculpt.Brush != SculptBrush.Grab ? SculptBrush.Smooth : Sculpt.Brush,
        Radius = Sculpt.Radius / ObjScale(o),
        Strength = Sculpt.Strength,
        Falloff = Sculpt.Falloff,
        Invert = Sculpt.Invert ^ Input.Ctrl,
        SymX = Sculpt.SymX, SymY = Sculpt.SymY, SymZ = Sculpt.SymZ
    };

    /// <summary>Mark the object as edited and keep the sculpt session in step with its new version.</summary>
    private void AfterDab(SceneObject o)
    {
        o.Touch();
        // Recording the new version keeps EnsureSculptSession from rebuilding the session after
        // the object's own edit.
        sculptVersion = o.Version;
    }

    /// <summary>Release a stroke: ends a grab or recalculates the normals once, then validates the mesh.</summary>
    private void EndSculptStroke(SceneObject? o)
    {
        if (!sculpting) return;
        sculpting = false;
        // This reads Sculpt.Brush rather than the Shift-adjusted settings. Shift never turns Grab
        // into another brush, so a grab stroke always ends through EndGrab.
        if (Sculpt.Brush == SculptBrush.Grab) sculptSession?.EndGrab();
        else sculptSession?.RecalcNormals();
        // Validate runs before AfterDab, so the recorded version is the one after validation.
        if (o != null) { o.Mesh.Validate(); AfterDab(o); }
    }
    #endregion
}
