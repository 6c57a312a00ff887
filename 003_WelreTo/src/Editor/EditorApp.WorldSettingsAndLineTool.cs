using System.Diagnostics;
using System.Numerics;
using ImGuiNET;
using WelreTo.Core;
using WelreTo.Core.Gta;
using WelreTo.Core.Mesh;
using WelreTo.Core.Scenes;
using WelreTo.Rendering;
using WelreTo.UI;

namespace WelreTo.Editor;

/// <summary>
/// World and lighting settings, the near and far map shadows, and the line tool.
/// </summary>
public sealed partial class EditorApp
{
    // ─── World & rendering ──────────────────────────────────────

    private void WorldSettings()
    {
        if (!Ui.Header("World & rendering", ImGuiTreeNodeFlags.DefaultOpen)) return;

        const float lw = 118f;
        void Row(string s)
        {
            ImGui.AlignTextToFramePadding();
            Ui.Text(s);
            ImGui.SameLine(lw);
            ImGui.SetNextItemWidth(-1);
        }

        float bw = (ImGui.GetContentRegionAvail().X - 12f) / 4f;
        if (ImGui.Button("Noon", new Vector2(bw, 0))) { InteriorLight = false; Hour = 13f; }
        ImGui.SameLine(0, 4); if (ImGui.Button("Sunset", new Vector2(bw, 0))) { InteriorLight = false; Hour = 19.2f; }
        ImGui.SameLine(0, 4); if (ImGui.Button("Night##2", new Vector2(bw, 0))) { InteriorLight = false; Hour = 23f; }
        ImGui.SameLine(0, 4); if (ImGui.Button("Interior", new Vector2(bw, 0))) InteriorLight = true;

        ImGui.Checkbox("Interior lighting (no sun)", ref InteriorLight);
        if (!InteriorLight)
        {
            Row("Sun hour"); ImGui.SliderFloat("##whour", ref Hour, 0, 24, "%.1f h");
            Row("Sun strength"); ImGui.SliderFloat("##wsun", ref SunStrength, 0, 3, "%.2f");
            Row("Sky strength"); ImGui.SliderFloat("##wsky", ref SkyStrength, 0, 3, "%.2f");
        }
        // The ambient slider's upper end is CarSpotHeight.
        Row("Interior ambient"); ImGui.SliderFloat("##wint", ref InteriorLevel, 0, CarSpotHeight, "%.2f");
        Theme.Tip("Artificial ambient: what the green vertex colour receives.");
        Row("Exposure"); ImGui.SliderFloat("##wexp", ref Exposure, 0.1f, 4f, "%.2f");
        Row("Fill light"); ImGui.SliderFloat("##wfill", ref AmbientBoost, 0, PlayStepDown, "%.2f");
        Theme.Tip("Keeps the dark areas readable while modelling. 0 = what the game shows.");

        bool sh = Settings.SunShadows;
        // Resetting shadowHash forces a re-cut as soon as shadows are turned back on.
        if (ImGui.Checkbox("Sun shadows", ref sh)) { Settings.SunShadows = sh; shadowHash = 0; Settings.Save(); }
        if (Settings.SunShadows) { ImGui.SameLine(); ImGui.SetNextItemWidth(-1); ImGui.SliderFloat("##wsh", ref ShadowStrength, 0, 1, "strength %.2f"); }

        bool vl = Settings.ViewportLights;
        if (ImGui.Checkbox($"Scene lights in the view ({viewLights.Count} lit)", ref vl))
        { Settings.ViewportLights = vl; Settings.Save(); }
        Theme.Tip($"Up to {32} lights at once (the nearest to the camera). Interior / exterior only and hours are respected.");

        bool fc = Settings.Filmic;
        if (ImGui.Checkbox("Filmic tone curve", ref fc)) { Settings.Filmic = fc; Settings.Save(); }
        Theme.Tip("Soft highlights instead of a hard white clip, like a camera.");

        Ui.TextDisabled("These settings shape the Realistic view (the game uses its own timecycle).");
    }

    // ─── Cascaded shadows around the camera ─────────────────────

    /// <summary>Switch far cascades off (and their bias with them).</summary>
    private void CascadesOff()
    {
        if (cascCount == 0) return;
        cascCount = 0;
        Array.Clear(cascHash);
        // Identity matrices and zero texel sizes go to the renderer along with a count of 0, so no
        // stale matrices stay bound.
        renderer.SetCascades(Matrix4x4.Identity, 0f, Matrix4x4.Identity, 0f, 0);
    }

    /// <summary>
    /// Far shadow tiles 1‑2: shadow maps on a fixed grid around the map focus, built from world casters
    /// only. At most one tile is re-rendered per refresh, so a frame never pays for both.
    /// </summary>
    private void MapCascades(GtaGlobalLights gl)
    {
        if (!LodTreeOn) { CascadesOff(); return; }
        Vector3 centre = MapFocus();
        double now = ImGui.GetTime();
        // Far tiles are checked at most every 0.4 s once both exist; until cascCount reaches 2
        // every frame runs the check.
        if (now - cascCheck < 0.4 && cascCount == 2) return;
        cascCheck = now;
        for (int t = 1; t <= 2; t++)
        {
            // The anchor is snapped to the tile's grid step, so small camera moves keep the same
            // matrix and hash and cause no re-render.
            float full = CascRadius[t], snap = CascSnap[t];
            Vector3 anchor = new(MathF.Round(centre.X / snap) * snap, MathF.Round(centre.Y / snap) * snap,
                                 MathF.Round(centre.Z / snap) * snap);
            long tarBytes = 0;
            // The last argument skips world casters smaller than the tile radius over 400, the
            // same scaling the near slices use.
            var tar = WorldShadowCasters(anchor, full, ref tarBytes, full / 400f);
            // The hash covers light direction, anchor and how much caster data was found, so
            // streamed-in map data re-cuts the tile even when the anchor stays put.
            int hash = HashCode.Combine(gl.LightDir, anchor, tar.Count, tarBytes);
            if (hash != cascHash[t])
            {
                // The up vector must not be parallel to the view direction; with the sun nearly
                // overhead, UnitZ would make the look-at matrix degenerate.
                Vector3 sunUp = MathF.Abs(gl.LightDir.Z) > 0.98f ? Vector3.UnitY : Vector3.UnitZ;
                // The eye sits two radii up along the light, and the far plane at four radii keeps
                // casters up to two radii beyond the anchor inside the depth range.
                Matrix4x4 caView = Matrix4x4.CreateLookAt(anchor + gl.LightDir * full * 2f, anchor, sunUp);
                Matrix4x4 caProj = Matrix4x4.CreateOrthographicOffCenter(-full, full, -full, full, 0.05f, full * 4f);
                cascVP[t] = caView * caProj;
                // One texel covers the tile's full width spread over a 4096 map; for a radius of
                // 1024 that is 0.5 m.
                cascTexel[t] = 2f * full / 4096f;
                bool cascDone = renderer.RenderShadows(Scene, Array.Empty<SceneObject>(), cascVP[t], in gl, 6.0, tar, t);
                // An unfinished render stores 0, so the hash mismatches next refresh and the tile
                // is tried again.
                cascHash[t] = cascDone ? hash : 0;
                break;                                  // one tile per refresh
            }
        }
        cascCount = 2;
        // The count passed is the highest tile whose matrix has been set, so a tile never rendered
        // is not sampled.
        renderer.SetCascades(cascVP[1], cascTexel[1], cascVP[2], cascTexel[2],
                             cascVP[2] != default ? 2 : cascVP[1] != default ? 1 : 0);
    }

    // ─── Frame profiler ──────────────────────────────────────────

    /// <summary>Log anything slower than <paramref name="over"/> ms (for stalls running into a level load).</summary>
    internal void Slow(string what, long t0, double over = 60.0)
    {
        double ms = Stopwatch.GetElapsedTime(t0).TotalMilliseconds;
        // The log is capped at 400 entries so a long stall streak cannot grow it without bound.
        if (ms > over && SlowLog.Count < 400) SlowLog.Add($"{ImGui.GetTime():0.0} s: {what} {ms:0} ms");
    }

    /// <summary>
    /// Refresh the near shadow slices around the camera. Caster changes are checked less often while
    /// archetypes load, and re-cuts caused by them are throttled to one every two seconds.
    /// </summary>
    private void NrShadows(GtaGlobalLights gl)
    {
        long ms0 = Stopwatch.GetTimestamp();
        nrSlices ??= new MapShadowSlices(4096);

        Viewport av = Viewports[ActiveViewport];
        Camera cam = av.Camera;

        bool casters = false;
        // Caster hashing walks every live map object, so while archetypes load it runs every 0.6 s
        // instead of every 0.25 s.
        if (ImGui.GetTime() - nrCasterCheck > (archLoading > 0 ? 0.6 : 0.25))
        {
            nrCasterCheck = ImGui.GetTime();
            HashCode nrc = new();
            nrc.Add(worldSel.Count);
            nrc.Add(worldSelGen);
            nrc.Add(archReady);
            // Version and position go into the hash, so an edited or moved object counts as a
            // caster change even when the count is unchanged.
            foreach (SceneObject o in MapLive()) { nrc.Add(o.Version); nrc.Add(o.Position); }
            int h = nrc.ToHashCode();
            casters = h != nrCasterHash;
            nrCasterHash = h;
        }
        // A caster change re-cuts at most once every two seconds; one that falls inside that window is
        // remembered and replayed once it has passed, so new ground still gets its shadow.
        bool nrSettle = casters && ImGui.GetTime() - nrFarTime > 2.0;
        if (nrSettle) nrFarTime = ImGui.GetTime();
        // A change blocked by the two-second window sets the pending flag; later blocked changes
        // only keep it set.
        nrFarPending |= casters && !nrSettle;
        // Only a quiet frame replays the pending change, so it cannot be absorbed by a fresh
        // change that resets the window.
        if (!casters && nrFarPending && ImGui.GetTime() - nrFarTime > 2.0)
        { casters = nrSettle = true; nrFarPending = false; nrFarTime = ImGui.GetTime(); }
        // A slice that did not finish is marked unfinished again once its retry time has passed,
        // so Update schedules it to be redrawn.
        for (int s = 0; s < 3; s++)
            if (nrRetryAt[s] > 0 && ImGui.GetTime() >= nrRetryAt[s]) { nrRetryAt[s] = 0; nrSlices.Unfinished(s); }
        Slow("shadows: what changed", ms0, 20);
        ms0 = Stopwatch.GetTimestamp();
        nrSlices.Update(cam.Eye, cam.Forward, cam.Right, cam.Fov, cam.Near, av.Aspect,
                        gl.LightDir, MathF.Max(50f, Settings.MapShadowDistance), casters, nrSettle);
        Slow("shadows: slices update", ms0, 20);

        for (int s = 0; s < 3; s++)
        {
            if (!nrSlices.MustDraw(s)) continue;
            Vector3 ac = nrSlices.Centres[s];
            float rad = nrSlices.Radii[s];
            // Slices after the first drop casters whose half-diagonal is below radius/90; slice 0
            // keeps them all and uses radius/300 only for world casters. A 90 m slice drops
            // objects under about 1 m across.
            float scatter = s == 0 ? rad / 300f : rad / 90f;   // cut-price detail far from the camera
            ms0 = Stopwatch.GetTimestamp();
            List<SceneObject> casterObjs = [];
            foreach (SceneObject o in MapLive())
            {
                if (!CastsShadow(o) || WorldHidesEditable(o)) continue;
                (Vector3 bmin, Vector3 bmax) = o.FastWorldBounds();
                // Only the XY footprint is tested; height is ignored, since the sun projects tall
                // objects onto the ground anyway.
                if (bmax.X < ac.X - rad || bmin.X > ac.X + rad ||
                    bmax.Y < ac.Y - rad || bmin.Y > ac.Y + rad) continue;
                if (s > 0 && (bmax - bmin).Length() * 0.5f < scatter) continue;
                casterObjs.Add(o);
            }
            Slow($"shadows: slice {s} editable casters ({casterObjs.Count})", ms0, 20);
            ms0 = Stopwatch.GetTimestamp();
            long nrTarBytes = 0;
            var nrTar = WorldShadowCasters(ac, rad, ref nrTarBytes, scatter);
            Slow($"shadows: slice {s} world casters ({nrTar.Count})", ms0, 20);
            ms0 = Stopwatch.GetTimestamp();
            bool nrDone = renderer.RenderShadows(Scene, casterObjs, nrSlices.Cascades[s], in gl, 8.0, nrTar, s, recutOnly: true);
            Slow($"shadows: slice {s} drawn (radius {rad:0} m, {casterObjs.Count} + {nrTar.Count} casters, complete {nrDone})", ms0, 20);
            // The nearest slice retries after 0.3 s and farther ones after 0.8 s, so the slice in
            // view refills first.
            if (!nrDone) nrRetryAt[s] = ImGui.GetTime() + (s == 0 ? 0.3 : 0.8);
        }
        renderer.SetMapShadows(nrSlices, draw: true);
    }

    /// <summary>One shadow map over a fixed square around the map focus, re-cut when casters or light change.</summary>
    private void MapShadows(GtaGlobalLights gl)
    {
        Vector3 centre = MapFocus();
        // quantised so the matrix only changes in whole grid steps
        Vector3 anchor = new(MathF.Round(centre.X / NodeRow) * NodeRow,
                             MathF.Round(centre.Y / NodeRow) * NodeRow,
                             MathF.Round(centre.Z / NodeRow) * NodeRow);

        List<SceneObject> casterObjs = [];
        long casterBytes = 0;
        foreach (SceneObject o in MapLive())
        {
            if (!CastsShadow(o)) continue;
            (Vector3 bmin, Vector3 bmax) = o.FastWorldBounds();
            if (bmax.X < anchor.X - 120f || bmin.X > anchor.X + 120f ||
                bmax.Y < anchor.Y - 120f || bmin.Y > anchor.Y + 120f) continue;
            casterObjs.Add(o);
            // This folds version and a weighted position into the byte total, so a moved or edited
            // caster changes the hash.
            casterBytes += o.Version + (long)(o.Position.X * 7 + o.Position.Y * 13 + o.Position.Z * 17);
        }

        var tar = WorldShadowCasters(anchor, 120f, ref casterBytes);
        int hash = HashCode.Combine(gl.LightDir, casterObjs.Count, casterBytes, anchor, tar.Count);
        bool busy = mapStreamQueue.Count > 0 || mapLoadTask != null || mapLoadQueue.Count > 0 || archLoading > 0;
        // Re-cuts are throttled to every 3 s while anything streams or loads and every 0.75 s
        // otherwise, even if the hash already differs.
        if (hash == shadowHash || ImGui.GetTime() - mapShadowTime < (busy ? 3.0 : 0.75)) return;

        Vector3 up = MathF.Abs(gl.LightDir.Z) > 0.98f ? Vector3.UnitY : Vector3.UnitZ;
        Matrix4x4 view = Matrix4x4.CreateLookAt(anchor + gl.LightDir * 120f * 2, anchor, up);
        Matrix4x4 proj = Matrix4x4.CreateOrthographicOffCenter(-120f, 120f, -120f, 120f, 0.05f, 120f * 4);
        shadowVP = view * proj;
        shadowTexel = 120f * 2f / 4096f;
        bool shadowDone = renderer.RenderShadows(Scene, casterObjs, shadowVP, in gl, 10.0, tar);
        shadowHash = shadowDone ? hash : 0;
        // an unfinished cut is retried on the next frame
        mapShadowTime = shadowDone ? ImGui.GetTime() : ImGui.GetTime() - 10.0;
    }

    // ─── Line tool ───────────────────────────────────────────────

    /// <summary>
    /// A polyline you pick in the viewport and then reuse – road edges, walls, doorways, partitions. Each
    /// segment snaps like every other point here; Shift straightens it onto an axis and Backspace takes the
    /// last point back off, because a line is built a point at a time and undoing one should not cost the
    /// lot.
    /// </summary>
    public void BeginLine()
    {
        if (modal.Kind != ModalKind.None || transforming) return;
        if (Level != SubObject.Object) Level = SubObject.Object;      // a line is always whole
        Viewport vp = Hovered() ?? Viewports[ActiveViewport];
        StartModalCommon(ModalKind.Line, vp, Vector3.Zero);
        linePts.Clear();
        linePlaneP = null; linePlaneN = null; lineCursorOk = false;
        xfObjects.Clear(); xfVerts.Clear();
        modal.Header = "Line: click the first point (snaps to vertices, edges, faces)";
        SetStatus("Line: click points (snap to vertex / edge / face, Alt = free) · Shift = straight · click the first point to close · RMB / Enter finish · Backspace removes the last point · Esc cancels");
    }

    /// <summary>
    /// The point under the cursor for the line tool: placed points first, then scene geometry and shapes
    /// (unless Alt is held), then the line's plane or the grid. <c>lineSnapKind</c> names what it hit so
    /// the readout can say so.
    /// </summary>
    /// <returns>
    /// <c>false</c> when none of these gives a point, so nothing is previewed and a click is ignored.
    /// </returns>
    private bool LinePoint(Viewport vp, out Vector3 p)
    {
        p = default;
        lineSnapKind = null;
        Vector2 local = vp.Local(Input.Mouse);
        bool hit = false;
        float bestPx = 10f;

        // Points already placed – closing the loop, or laying a straight run end to end.
        foreach (Vector3 q in linePts)
        {
            // bestPx starts at 10 and shrinks with each closer point, so the nearest placed point
            // within 10 px wins.
            if (vp.Camera.Project(q, vp.W, vp.H, out Vector2 sp, out _) && Vector2.Distance(sp, local) < bestPx)
            { bestPx = Vector2.Distance(sp, local); p = q; hit = true; lineSnapKind = "vertex"; snapMarker = q; snapMarkerKind = "vertex"; }
        }

        // Object geometry beneath the cursor; with every snap mode off, vertices, edges and faces are used.
        if (!hit && !Input.Alt)
        {
            bool sv = SnapVertexT, se = SnapEdge, sf = SnapFace, sn = SnapNearest;
            // With every snap mode off, vertex, edge and face snapping are turned on just for this
            // query; finally restores the user's flags even when SnapPoint throws.
            if (!(sv || se || sf || sn)) { SnapVertexT = SnapEdge = SnapFace = true; }
            try { hit = SnapPoint(vp, out p, selectionOnly: false); }
            finally { SnapVertexT = sv; SnapEdge = se; SnapFace = sf; SnapNearest = sn; }
            if (hit) lineSnapKind = snapMarkerKind;

            // Points of shapes (lines, curves) – they win over a face hit.
            if (ShapeSnap(vp, local, ref bestPx, out Vector3 shp, out string? shKind))
            { if (!hit || lineSnapKind == "face") { p = shp; hit = true; lineSnapKind = shKind; snapMarker = shp; snapMarkerKind = shKind; } }

            // First point on a face – the rest of the line lies in that same plane, so a wall can be traced
            // along a 45° roof without every later point snapping onto whatever the ray lands on next.
            if (hit && lineSnapKind == "face" && linePts.Count == 0 && snapFaceNormal.HasValue)
            { linePlaneP = p; linePlaneN = snapFaceNormal.Value; }
        }

        if (!hit)
        {
            // The plane picked by the first point, otherwise the grid.
            snapMarker = null;
            Ray ray = RayAt(vp, Input.Mouse);
            Vector3 lhit = default;
            if (linePlaneP is { } lp && linePlaneN is { } ln && Picking.RayPlane(ref ray, lp, ln, out lhit)) { p = lhit; hit = true; }
            else if (GridPoint(vp, Input.Mouse, out Vector3 gp)) { p = gp; hit = true; }
        }

        // Shift straightens the segment onto its dominant axis.
        if (hit && Input.Shift && linePts.Count > 0)
        { Vector3 prev = linePts[^1]; Vector3 dv = p - prev; Vector3 ad = Vector3.Abs(dv);
            // Ties go to X, then Y. The point keeps only the largest delta component, so dragging
            // (3, 2, 0) from prev lands at prev + (3, 0, 0).
            p = ad.X >= ad.Y && ad.X >= ad.Z ? prev + new Vector3(dv.X, 0, 0)
              : ad.Y >= ad.Z ? prev + new Vector3(0, dv.Y, 0) : prev + new Vector3(0, 0, dv.Z); }
        return hit;
    }

    /// <summary>Nearest shape vertex or edge point to the cursor, for shape objects without faces.</summary>
    private bool ShapeSnap(Viewport vp, Vector2 local, ref float best, out Vector3 pos, out string? kind)
    {
        pos = default; kind = null; bool hit = false;
        // edges pull from at most 8 px
        float edgeBest = MathF.Min(best, 8f);
        foreach (SceneObject o in Scene.Objects)
        {
            if (o.Hidden || o.Shape == null || o.Mesh.Faces.Count > 0) continue;
            List<Vector3> wp = ShapeWorldPoints(o);
            int n = wp.Count;
            if (n == 0) continue;
            var sp = new Vector2[n]; var vis = new bool[n];
            for (int i = 0; i < n; i++) vis[i] = vp.Camera.Project(wp[i], vp.W, vp.H, out sp[i], out _);
            for (int i = 0; i < n; i++)
                if (vis[i] && Vector2.Distance(sp[i], local) < best)
                { best = Vector2.Distance(sp[i], local); pos = wp[i]; kind = "vertex"; hit = true; }
            if (hit) continue;                      // a vertex hit beats any edge
            // A closed shape with three or more points gets a wrap-around segment from the last
            // point to the first.
            int segs = o.Shape.Closed && n > 2 ? n : n - 1;
            for (int i = 0; i < segs; i++)
            {
                int j = (i + 1) % n;
                if (!(vis[i] && vis[j])) continue;
                Vector2 d = sp[j] - sp[i]; float len = d.LengthSquared();
                // Segments that collapse to a point on screen are skipped to avoid dividing by
                // zero.
                if (len < 1e-6f) continue;
                float u = Math.Clamp(Vector2.Dot(local - sp[i], d) / len, 0f, 1f);
                float pd = Vector2.Distance(sp[i] + d * u, local);
                if (pd < edgeBest) { edgeBest = pd; pos = Vector3.Lerp(wp[i], wp[j], u); kind = "edge"; hit = true; }
            }
        }
        return hit;
    }

    /// <summary>A shape's control points in world space, recovering handles a gizmo modal moved off them.</summary>
    private List<Vector3> ShapeWorldPoints(SceneObject o)
    {
        ShapeData sh = o.Shape!;
        Matrix4x4 w = o.World;
        // A gizmo moves the mesh vertices of an unrendered, faceless shape, so they are copied
        // back into Points. This only works while the vertex count still matches one-to-one.
        if (sh.Render == ShapeRender.None && o.Mesh.Faces.Count == 0 && o.Mesh.Verts.Count == sh.Points.Count)
            for (int i = 0; i < sh.Points.Count; i++) sh.Points[i] = o.Mesh.Verts[i];
        return [.. sh.Points.Select(q => Vector3.Transform(q, w))];
    }

    /// <summary>Cursor tick, polyline preview, and the mouse buttons for an active line.</summary>
    private void LineMouse(Viewport? hv)
    {
        // A frame where nothing is hit keeps the last valid cursor, so the preview does not
        // flicker off.
        if (hv != null && LinePoint(hv, out Vector3 lc)) { lineCursor = lc; lineCursorOk = true; }
        float len = LineLength();
        string snapNote = lineSnapKind != null ? "   snap: " + lineSnapKind : "";
        modal.Header = linePts.Count > 0
            ? $"Line: {linePts.Count} point(s), {len:0.000} m (segment {Vector3.Distance(linePts[^1], lineCursor):0.000} m){snapNote}" +
              "   Shift straight  Alt free  RMB finish"
            : "Line: click the first point" + snapNote;

        // Clicking the first point again closes the loop.
        if (Input.Pressed(MouseButtons.Left) && hv != null && !ImGui.GetIO().WantCaptureMouse && lineCursorOk)
        {
            // Closing needs at least three points; the snap to a placed point gives back exactly
            // the same vector, so only a tiny tolerance is used.
            if (linePts.Count > 2 && Vector3.Distance(linePts[0], lineCursor) < 0.0001f) { FinishLine(closed: true); return; }
            // tolerance, not equality: the two points can differ in the last bit of a float
            bool sameSpot = linePts.Count > 0 && Vector3.Distance(linePts[^1], lineCursor) < 1e-4f;
            // a double click lands as two single-click positions; the second one would add a useless
            // duplicate point, so it just finishes the line where the first press left it
            if (Input.DoubleClick && sameSpot && linePts.Count > 1) { FinishLine(closed: false); return; }
            if (!sameSpot) linePts.Add(lineCursor);
            return;
        }
        if (Input.Pressed(MouseButtons.Right) && hv != null && !ImGui.GetIO().WantCaptureMouse)
        {
            // A right-click with fewer than two points cancels the whole tool.
            if (linePts.Count > 1) FinishLine(closed: false); else CancelModal(); return;
        }
    }

    /// <summary>Length of the polyline so far, counting the current segment to the cursor.</summary>
    private float LineLength()
    {
        float d = 0;
        for (int i = 1; i < linePts.Count; i++) d += Vector3.Distance(linePts[i - 1], linePts[i]);
        return linePts.Count > 0 ? d + Vector3.Distance(linePts[^1], lineCursor) : d;
    }

    /// <summary>
    /// Builds a finished shape object from world-space points.
    /// The points are rebased so the node sits at the first one.
    /// </summary>
    public SceneObject? CreateLine(IReadOnlyList<Vector3> worldPts, bool closed = false, ShapeRender render = ShapeRender.None)
    {
        if (worldPts.Count < 2) { SetStatus("A line needs two points."); return null; }
        Vector3 origin = worldPts[0];
        // Two points can never close, so a request to close them gives an open line.
        var sh = new ShapeData { Closed = closed && worldPts.Count > 2, Render = render };
        foreach (Vector3 p in worldPts) sh.Points.Add(p - origin);

        Viewport vp = Viewports[ActiveViewport];
        // The facing comes from the first point's face plane when there is one. Otherwise it
        // points toward the camera, falling back to UnitZ when the camera sits on the origin.
        sh.Facing = linePlaneN
                 ?? (vp.Camera.Eye - origin is var eyeDir && eyeDir.LengthSquared() > 1e-8f
                        ? Vector3.Normalize(eyeDir) : Vector3.UnitZ);
        SceneObject? o = AddObject("Line", ShapeBuilder.Build(sh), origin);
        if (o != null) { o.Shape = sh; o.Touch(); }
        SetStatus($"Line: {worldPts.Count} points{(sh.Closed ? ", closed" : "")}. Its panel (Properties) turns it into a door frame, a beam or an extrusion.");
        return o;
    }

    /// <summary>Commit the current polyline as one shape object.</summary>
    private void FinishLine(bool closed)
    {
        // The points are copied and the tool shut down first, so a throw inside CreateLine cannot
        // leave the modal active.
        var pts = new List<Vector3>(linePts);
        linePts.Clear();
        modal.Kind = ModalKind.None;
        snapMarker = null;
        if (pts.Count < 2) { SetStatus("A line needs two points."); return; }
        try { CreateLine(pts, closed, NextShapeRender); }
        catch (Exception ex) { SetStatus("Line failed: " + ex.Message); }
        // The face plane is cleared after the attempt, which CreateLine reads for the facing.
        linePlaneP = default; linePlaneN = default;
    }

    /// <summary>Keyboard side of the line tool: Backspace removes the last point, C closes the line.</summary>
    private void LineKeys()
    {
        if (ImGui.IsKeyPressed(ImGuiKey.Backspace, false) && linePts.Count > 0) linePts.RemoveAt(linePts.Count - 1);
        // The C key follows the same three-point minimum as clicking the first point.
        if (ImGui.IsKeyPressed(ImGuiKey.C, false) && linePts.Count > 2) FinishLine(closed: true);
    }

    private void LinePreviewLines()
    {
        if (modal.Kind != ModalKind.Line) return;
        var gold = new Vector4(1f, 0.85f, 0.3f, 1f);
        for (int i = 1; i < linePts.Count; i++) lines.Line(linePts[i - 1], linePts[i], gold);
        if (linePts.Count > 0 && lineCursorOk) lines.Line(linePts[^1], lineCursor, gold * 0.8f);
    }

    private void LineOverlay(ImDrawListPtr dl, Viewport vp)
    {
        if (modal.Kind != ModalKind.Line) return;
        uint gold = ImGui.ColorConvertFloat4ToU32(Theme.Gold);
        foreach (Vector3 p in linePts)
            if (vp.Camera.Project(p, vp.W, vp.H, out Vector2 sp, out _))
            { Vector2 s = vp.ToScreen(sp); dl.AddRect(s - new Vector2(3), s + new Vector2(3), gold); }
        // The cursor cross only marks it while nothing snapped – once the circle is on a vertex or an edge
        // it is the position readout, and a second marker on top says the same thing twice.
        if (lineCursorOk && snapMarker == null && vp.Camera.Project(lineCursor, vp.W, vp.H, out Vector2 cp, out _))
        { Vector2 s = vp.ToScreen(cp); dl.AddLine(s - new Vector2(8, 0), s + new Vector2(8, 0), gold, CarSpotHeight); dl.AddLine(s - new Vector2(0, 8), s + new Vector2(0, 8), gold, CarSpotHeight); }
    }

    /// <summary>Draw shape handles so a line can be re-edited after the tool returns.</summary>
    private void ShapeLines()
    {
        foreach (SceneObject o in Scene.Objects)
        {
            if (o.Hidden || o.Shape == null) continue;
            bool sel = Selected.Contains(o.Id);
            // Shapes already built are drawn here only while selected.
            if (o.Shape.Render != ShapeRender.None && !sel) continue;   // built already – no point-cloud overlay
            ShapeWorldPoints(o);                                        // pull gizmo-modified points back first
            Matrix4x4 w = o.World;
            List<Vector3> path = [.. ShapeBuilder.Path(o.Shape).Select(q => Vector3.Transform(q, w))];
            var col = sel ? new Vector4(1, 1, 1, 1) : new Vector4(0.35f, 0.75f, 1f, 1f);
            // Built shapes draw in the line tool's gold even when selected.
            if (o.Shape.Render != ShapeRender.None) col = new Vector4(1f, 0.85f, 0.3f, 1f);
            for (int i = 1; i < path.Count; i++) lines.Line(path[i - 1], path[i], col);
            if (o.Shape.Closed && path.Count > 2) lines.Line(path[^1], path[0], col);
        }
    }
}
