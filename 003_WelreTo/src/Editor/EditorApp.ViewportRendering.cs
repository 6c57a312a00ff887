using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Numerics;
using WelreTo.Core.Mesh;
using WelreTo.Core.Scenes;
using WelreTo.Rendering;
using SharpDX.Direct3D11;
using SharpDX.Mathematics.Interop;

namespace WelreTo.Editor;

public sealed partial class EditorApp : IDisposable, Core.Addons.IAddonHost
{
    #region Viewport rendering

    /// <summary>
    /// Draws one viewport end to end. Order matters: background or sky, grid, opaque pass, late
    /// lamps, see-through pass, map lights, HDR resolve, splats, then outlines, brackets and
    /// overlay lines, each later stage compositing over the earlier ones.
    /// </summary>
    private void RenderViewport(Viewport vp, bool active)
    {
        // Rec. 709 luma weights; a pure white (1,1,1) gives 1.0.
        float Lum(Vector3 hh) => 0.2126f * hh.X + 0.7152f * hh.Y + 0.0722f * hh.Z;
        var ctx = gpu.Context;
        ctx.Rasterizer.SetViewport(vp.X, vp.Y, vp.W, vp.H, 0f, 1f);
        ctx.Rasterizer.SetScissorRectangle((int)vp.X, (int)vp.Y, (int)(vp.X + vp.W), (int)(vp.Y + vp.H));
        Camera cam = vp.Camera;
        // Depth mode is chosen per camera, so the depth clear below must use DepthMode.Far after
        // it is set, or a reverse-Z camera would clear to the wrong end.
        DepthMode.Set(ctx, cam.ReverseZ);
        ctx.ClearDepthStencilView(gpu.DepthView, DepthStencilClearFlags.Depth, DepthMode.Far, 0);
        // Later helpers read drawCam and drawViewport instead of taking them as parameters, so
        // these must be set before any of them run.
        drawCam = cam;
        drawViewport = vp;
        var viewProj = cam.ViewProj(vp.Aspect);
        lines.SetView(cam.Ortho, cam.Near, cam.Far, cam.OrthoHeight, cam.ReverseZ);
        var blendCol = new RawColor4(0f, 0f, 0f, 0f);
        ctx.OutputMerger.SetDepthStencilState(renderer.DepthOff, 0);
        ctx.OutputMerger.SetBlendState(renderer.Opaque, blendCol, -1);
        ctx.Rasterizer.State = renderer.CullNone;
        bool skyView = MapSkyOn(vp);
        // HDR + post effects apply in the map look only - solid fills / flat mode keep the plain path.
        bool hdrView = skyView && MapNrLookOn && Settings.MapHdr;
        if (hdrView)
        {
            // Created once and reused across frames and viewports.
            hdrImage ??= new HdrImage(gpu.Device);
            hdrImage.Begin(gpu);
        }
        // In the HDR map look the sky goes in late (drawn by the engine pass below); otherwise it goes first.
        bool skyLate = hdrView && MapMode && !wireOnly(vp);
        if (skyView && !skyLate) DrawMapSky(viewProj, false);
        // What the map draws after its solid models: the late sky behind them, then the lamp glow.
        void MapLateLamps()
        {
            if (skyLate) DrawMapSky(viewProj, true);
            DrawMapLamps(vp, viewProj);
            if (MapMode && !wireOnly(vp)) DrawMapWater(vp, viewProj);
        }
        if (!skyView)
        {
            // gradient viewport background: a fullscreen quad at depth 0.5 with the theme's two
            // colours. Drawn before the grid so the grid composites on top of it.
            var (bgTop, bgBottom) = WelreTo.UI.Theme.ViewportBackground(cam.Ortho);
            lines.Tris.Add(new LineVertex(new Vector3(-1f, 1f, 0.5f), bgTop));
            lines.Tris.Add(new LineVertex(new Vector3(1f, 1f, 0.5f), bgTop));
            lines.Tris.Add(new LineVertex(new Vector3(1f, -1f, 0.5f), bgBottom));
            lines.Tris.Add(new LineVertex(new Vector3(-1f, 1f, 0.5f), bgTop));
            lines.Tris.Add(new LineVertex(new Vector3(1f, -1f, 0.5f), bgBottom));
            lines.Tris.Add(new LineVertex(new Vector3(-1f, -1f, 0.5f), bgBottom));
            lines.Flush(Matrix4x4.Identity, 0f);
        }
        if (ShowGrid && !skyView)
        {
            ctx.OutputMerger.SetDepthStencilState(renderer.DepthRead, 0);
            ctx.Rasterizer.State = renderer.LinesState;
            DrawGrid(vp);
            lines.Flush(viewProj, 0f);
        }
        var lights = ScaledLights(Lights);
        SceneObject current = Current;
        // -1 means no object is being edited; an Id is passed only while in a subobject level with
        // a current object.
        renderer.EditObjectId = Level != SubObject.None && current != null ? current.Id : -1;
        if (skyView && (Settings.MapFog || MapNrLookOn)) SetMapFog(cam);
        else renderer.FogOff();
        renderer.BeginScene(viewProj, cam.Eye, in lights, vp.Shading, Exposure, AmbientBoost);
        ctx.OutputMerger.SetDepthStencilState(renderer.DepthDefault, 0);
        ctx.OutputMerger.SetBlendState(renderer.Opaque, blendCol, -1);
        vpSw.Restart();
        // The CPU gather is timed as its own line.
        if (MapMode && !wireOnly(vp))
        {
            // Timestamp difference avoids allocating a Stopwatch per viewport.
            long gg = Stopwatch.GetTimestamp();
            MapGatherDraws(vp, viewProj);
            profGatherMs += Stopwatch.GetElapsedTime(gg).TotalMilliseconds;
        }
        VpProf("choose what to draw");
        // In MAP mode the LOD passes (MapDraw) do their own culled gathering, so this list is only for the
        // non-map branches - skip it there rather than walk the whole scene per viewport for nothing.
        drawList.Clear();
        if (!MapMode || wireOnly(vp))
        {
            if (!wireOnly(vp))
            {
                // Frustum-cull BEFORE building the draw list so off-screen objects cost nothing.
                var planes = FrustumPlanes(viewProj);
                Vector3 sEye = vp.Camera.Eye;
                foreach (SceneObject o in Scene.Objects)
                {
                    if (o.Hidden || IsVolumeOnly(o)) continue;
                    if (OutOfViewRadius(o, sEye)) continue;
                    if (o.SplatFile is not null)
                    {
                        // Splat objects never enter drawList; they are collected for DrawSplats
                        // and skipped whether or not their cloud is loaded.
                        if (o.SplatCloud is not null) splatDraws.Add(o);
                        continue;
                    }
                    // No culling for objects with modifiers - their deformation can put real geometry
                    // outside the base mesh's bounds.
                    var sMods = o.Modifiers;
                    if (sMods == null || sMods.Count <= 0)
                    {
                        // Objects without a mesh or with no vertices are not culled and still
                        // reach drawList.
                        if (o.Mesh != null && o.Mesh.Verts.Count > 0)
                        {
                            var (fmin, fmax) = o.FastWorldBounds();
                            // The 0.01 pad keeps flat boxes (zero thickness on one axis) from
                            // being rejected by a plane they lie on.
                            if (!BoxVisible(planes, fmin - new Vector3(0.01f), fmax + new Vector3(0.01f)))
                                continue;
                        }
                    }
                    drawList.Add(o);
                }
            }
        }
        if (MapMode && !wireOnly(vp)) MapDraw(false);
        else
            foreach (SceneObject o in drawList)
            {   // frozen objects draw greyed
                // A zero tint means no tint; frozen objects get a grey with 0.6 alpha.
                Vector4 frzTint = o.Frozen ? new Vector4(0.55f, 0.55f, 0.6f, 0.6f) : Vector4.Zero;
                renderer.DrawObject(Scene, o, false, frzTint, BackfaceCull);
            }
        VpProf("opaque models");
        // Short-circuit: MapEngineDraw only runs in the sky-late case, and when it returns false
        // the lamps still draw here. When it succeeds it has rebound its own state, so the scene
        // and pipeline state are restored in the else branch.
        if (!skyLate || !MapEngineDraw(vp, viewProj, MapLateLamps)) MapLateLamps();
        else
        {
            renderer.RebindScene();
            ctx.Rasterizer.SetViewport(vp.X, vp.Y, vp.W, vp.H, 0f, 1f);
            ctx.OutputMerger.SetBlendState(renderer.Alpha, blendCol, -1);
            ctx.OutputMerger.SetDepthStencilState(renderer.DepthRead, 0);
            ctx.Rasterizer.State = renderer.CullNone;
        }
        VpProf("lamps + water");
        // Second pass with the see-through flag set; opaque geometry is already in depth by now.
        if (MapMode && !wireOnly(vp)) MapDraw(true);
        else foreach (SceneObject o in drawList) renderer.DrawObject(Scene, o, true, Vector4.Zero, BackfaceCull);   // see-through pass
        VpProf("see-through models");
        if (skyView)
        {
            ctx.Rasterizer.State = renderer.CullNone;
            DrawMapLights(vp, viewProj);
            ctx.OutputMerger.SetBlendState(renderer.Alpha, blendCol, -1);
        }
        if (hdrView)
        {
            // Everything above drew into the capture; now the chain (bloom -> sun shafts) writes the final
            // polish over it, and tone mapping resolves once onto the viewport-clipped quad.
            ctx.OutputMerger.SetDepthStencilState(renderer.DepthOff, 0);
            ctx.OutputMerger.SetBlendState(renderer.Opaque, blendCol, -1);
            ctx.Rasterizer.State = renderer.CullNone;
            // sky occlusion: ambient brightness / (ambient brightness + sun brightness * 0.5)
            float skyLv = Lum(mapLight.SkyAmbient);
            // Sun elevation below 0.1 is held at 0.1 so a set sun still weighs a little.
            float sunLv = Lum(mapLight.SunColor) * MathF.Max(mapLight.SunDirection.Z, 0.1f);
            float occ = Settings.MapOcclusion ? skyLv / MathF.Max(skyLv + sunLv * 0.5f, 1e-4f) : 0f;
            hdrImage.Sharpen = Settings.MapSharpen;
            hdrImage.SunRays = Vector3.Zero;
            // Rays are reset to zero each frame and only filled when the sun is not far below the
            // horizon and it is not fully night.
            if (Settings.MapSunRays && mapLight.SunDirection.Z > -0.02f
                && mapLight.NightLights < 1f)
            {
                Vector3 sd = Vector3.Normalize(mapLight.SunDirection);
                // The sun is treated as a point 10000 units out from the eye along its direction,
                // projected to clip space.
                var clip = Vector4.Transform(new Vector4(cam.Eye + sd * 10_000f, 1f), viewProj);
                float facing = Vector3.Dot(Vector3.Normalize(cam.Forward), sd);
                // W <= 0 means the point is behind the camera; its projection would be mirrored.
                if (clip.W > 0f && facing > 0f)
                {
                    // Clip to 0..1 screen UV with Y flipped, so (0,0) is the top-left.
                    var sun01 = new Vector2(clip.X / clip.W * 0.5f + 0.5f, 0.5f - clip.Y / clip.W * 0.5f);
                    // How far outside the screen the sun is; negative when it is on screen.
                    float off = MathF.Max(MathF.Max(-sun01.X, sun01.X - 1f), MathF.Max(-sun01.Y, sun01.Y - 1f));
                    // Rays fade out as the sun leaves the screen: off 0.25 halves them, off 0.5
                    // kills them. They also fade when facing drops below 0.5.
                    float strength = Math.Clamp(Settings.MapSunRayStrength, 0f, 1f)
                                     * Math.Clamp(1f - off * 2f, 0f, 1f)
                                     * Math.Clamp(facing * 2f, 0f, 1f);
                    hdrImage.SunRays = new Vector3(sun01, strength);
                    Vector3 sc2 = mapLight.SunColor * (1f - mapLight.NightLights);
                    float scm = MathF.Max(sc2.X, MathF.Max(sc2.Y, sc2.Z));
                    // Normalised so the largest channel is 1; a black sun falls back to white.
                    hdrImage.SunRayColor = scm > 1e-4f ? sc2 / scm : Vector3.One;
                }
            }
            // Adaptation below 1 never darkens the exposure.
            hdrImage.End(gpu, Settings.MapExposure * MathF.Max(mapLight.Adaptation, 1f),
                vp.X, vp.Y, vp.W, vp.H, cam.Projection(vp.Aspect), cam.Near, cam.Far, occ,
                Settings.MapBloom ? 1f / 60f : 0f, 1.12f);
            ctx.OutputMerger.SetBlendState(renderer.Alpha, blendCol, -1);
        }
        VpProf("image (HDR, occlusion, glow)");
        DrawSplats(vp);   // after the image pass so occlusion/bloom leave them untouched
        ctx.Rasterizer.State = renderer.LinesState;
        ctx.OutputMerger.SetDepthStencilState(renderer.DepthRead, 0);
        // Selected drawables (actors/vehicles): every object under them counts as selected for the
        // outline and the wires.
        HashSet<int>? drawableBody = null;
        // Every descendant of a selected drawable counts as selected for the outline and wire
        // colouring below.
        foreach (int id in Selected)
        {
            SceneObject dr = Scene.Find(id);
            if (dr is not null && dr.GtaType == GtaObjectType.Drawable)
            {
                drawableBody ??= new HashSet<int>();
                foreach (SceneObject d in Scene.Descendants(dr)) drawableBody.Add(d.Id);
            }
        }
        long selVerts = 0;      // skip the outline for heavy selections: the coloured wire + selection bracket still mark what is selected
        foreach (int id in Selected) { SceneObject o2 = Scene.Find(id); selVerts += o2?.Mesh?.Verts.Count ?? 0; }
        if (drawableBody != null) foreach (int did in drawableBody) { SceneObject d = Scene.Find(did); selVerts += d?.Mesh?.Verts.Count ?? 0; }
        // Vertex total of the selection plus drawable bodies; descendants can be counted twice if
        // also selected.
        bool allowOutline = selVerts <= 1_500_000;
        foreach (SceneObject o in MapMode ? MapLive() : Scene.Objects)
        {
            if (o.Hidden) continue;
            // MAP mode's live list is already distance-limited, so the radius test only applies
            // outside it.
            if (!MapMode && OutOfViewRadius(o, vp.Camera.Eye)) continue;
            bool sel = Selected.Contains(o.Id) || (drawableBody != null && drawableBody.Contains(o.Id));
            bool hideInWire = CleanView && o.GtaType is GtaObjectType.Drawable or GtaObjectType.Light;
            if (hideInWire) continue;
            // Drawables and lights draw only as markers and never reach the outline or wire code.
            if (o.GtaType == GtaObjectType.Drawable) { DrawableMarker(o, Selected.Contains(o.Id)); continue; }
            if (o.GtaType == GtaObjectType.Light) { LightGizmo(o, Selected.Contains(o.Id) || (drawableBody != null && drawableBody.Contains(o.Id))); continue; }
            // Nothing draws for unselected objects in MAP - skip.
            if (MapMode && !sel) continue;
            bool editing = Level != SubObject.None && o == current;
            Vector4 wireCol = o.Id == ActiveId ? WelreTo.UI.Theme.ActiveWire : WelreTo.UI.Theme.SelectWire;
            // silhouette outline: queue for the ONE combined post-pass below
            if (sel && allowOutline && !editing && !wireOnly(vp) && !vp.EdgedFaces && o.Mesh != null && o.SplatFile is null)
            {
                var obj = o;
                // The mesh is evaluated lazily through the closure, keyed by Id and Version, so
                // the outline renderer can skip rebuilding unchanged objects.
                outlineItems.Add(new OutlineRenderer.Item(o.Id, o.Version, o.World, () => obj.Evaluated(false, false), wireCol));
            }
            // Wireframe lines: in wire-only mode, with edged faces, on the object being edited and on
            // collider-only objects.
            if (wireOnly(vp) || vp.EdgedFaces || editing || IsVolumeOnly(o))
            {
                // Colour priority: editing grey, then selection colour, then full wire colour in
                // wire-only or for colliders, else a dimmed 55% wire colour.
                Vector4 col = editing ? new Vector4(0.8f, 0.8f, 0.8f, 1f) : sel ? wireCol : wireOnly(vp) || IsVolumeOnly(o) ? V4(o.WireColour, 1f) : V4(o.WireColour * 0.55f, 1f);
                var obj = o;
                // The cache key includes editing and Version, so switching between cage and
                // evaluated mesh, or changing the mesh, gives a fresh buffer.
                var (buf, edgeCount) = wires.Get(lines.Device, o.Id, editing, o.Version, () =>
                    editing ? (obj.Mesh!.Verts, obj.Mesh.DrawEdges())   // edited: control cage
                            : (obj.Evaluated(false, false).Verts, obj.Evaluated(false, false).DrawEdges()));
                lines.DrawStatic(buf, edgeCount, o.World * viewProj, col, 0.0004f);   // shared per-object buffer; bias keeps wires off the faces they sit almost flush with
            }
            // selection brackets: only while a whole object is selected (not in subobject modes)
            if (Level == SubObject.None && o.Mesh != null && Selected.Contains(o.Id)) { var (mn, mx) = o.LocalBounds(); bracketBoxes.Add((o.World, mn, mx)); }
        }
        // selected drawables (actors/cars): one bracket each around their drawable subtree
        if (Level == SubObject.None)
            foreach (int did in Selected)
            {
                SceneObject dr = Scene.Find(did);
                if (dr is null || dr.GtaType != GtaObjectType.Drawable) continue;
                // Starts inverted; if no descendant has a visible mesh, mn.X stays above mx.X and
                // no bracket is added.
                Vector3 mn = new(float.MaxValue), mx = new(float.MinValue);
                foreach (SceneObject d in Scene.Descendants(dr))
                    if (d.Mesh != null && !d.Hidden && d.Mesh.Verts.Count > 0)
                    {
                        var (lmn, lmx) = d.LocalBounds();
                        for (int c = 0; c < 8; c++)
                        {
                            // Bits 0, 1 and 2 of c pick min or max on X, Y and Z, giving all 8 box
                            // corners.
                            Vector3 corner = new((c & 1) != 0 ? lmx.X : lmn.X, (c & 2) != 0 ? lmx.Y : lmn.Y, (c & 4) != 0 ? lmx.Z : lmn.Z);
                            Vector3 w = Vector3.Transform(corner, d.World);
                            mn = Vector3.Min(mn, w); mx = Vector3.Max(mx, w);
                        }
                    }
                if (mn.X <= mx.X) bracketBoxes.Add((Matrix4x4.Identity, mn, mx));   // mn/mx already world-space
            }
        // active subobject mode highlights
        if (current != null && !current.Hidden && Level != SubObject.None) { SubObjectHighlightsGpu(current, viewProj); DrawModifierSeams(current); }
        if (outlineItems.Count > 0)
        {
            // Flushed with the same bias as the wires so they land before the outline pass
            // overwrites state.
            lines.Flush(viewProj, 0.0004f);   // the wire lines just above, so the outline draws OVER them
            outline.Draw(gpu.DepthView, outlineItems, viewProj, vp.W, vp.H, SelectionOutlinePx);
            outlineItems.Clear();
            // The outline pass changes pipeline state; it is restored here for the line drawing
            // that follows.
            ctx.Rasterizer.State = renderer.LinesState;
            ctx.OutputMerger.SetDepthStencilState(renderer.DepthRead, 0);
            ctx.OutputMerger.SetBlendState(renderer.Alpha, blendCol, -1);
        }
        // selection brackets LAST, over the wire lines and the outlines. Depth is off while they draw
        // so nothing just drawn occludes them.
        if (bracketBoxes.Count > 0)
        {
            // Pending lines are flushed with depth on first, so only the brackets draw with depth
            // off.
            lines.Flush(viewProj, 0.0004f);
            foreach (var (m, mn, mx) in bracketBoxes)
                Brackets(m, mn, mx);
            bracketsDrawn = bracketBoxes.Count;
            bracketBoxes.Clear();
            ctx.OutputMerger.SetDepthStencilState(renderer.DepthOff, 0);
            lines.Flush(viewProj, 0f);
            ctx.OutputMerger.SetDepthStencilState(renderer.DepthRead, 0);
        }
        ShapeLines();
        ModalPreviewLines();
        PaintCursorLines();      // Paint mode: where clicks/brushes will land (no-op otherwise)
        SculptCursorLines();     // same, for Sculpt mode
        SnapMarkerLines();
        ShelfDropPreviewLines();
        // level-cull layers ride the SELECTED viewport's pass: their planes belong to ITS camera
        if (vp == Viewports[ActiveViewport])
        {
            CarSpotLayerLines();
            OccluderLayerLines();
            NavMeshLayerLines();
        }
        lines.Flush(viewProj, 0.0004f);
        // Reverse-Z set for this camera is reset so other passes start from the normal depth mode.
        DepthMode.Set(ctx, false);   // leave the shared pipeline in its normal state
    }

    /// <summary>Wire-only rendering - no shaded faces, minimal clutter.</summary>
    private static bool wireOnly(Viewport vp) => vp.WireframeOnly;

    /// <summary>Collider-only object: its shaded faces must not render, it reads as wires.</summary>
    private bool IsVolumeOnly(SceneObject o) =>
        o.Gta is { BoundsOnly: true } && (Level == SubObject.None || o != Current);   // in subobject mode the object is LIVE again and draws
    /// <summary>
    /// Draws only silhouette and border edges of the evaluated mesh. Edge data is cached per object
    /// and rebuilt when Version changes.
    /// </summary>
    private void Silhouette(SceneObject o, Viewport vp, Vector4 col)
    {
        if (!silCache.TryGetValue(o.Id, out var e) || e.Version != o.Version)
        {
            var me = o.Evaluated(false, false);
            var norm = new Vector3[me.Faces.Count];
            for (int f = 0; f < norm.Length; f++) norm[f] = me.FaceNormal(f);
            var em = new Dictionary<EdgeKey, (int, int)>();
            for (int f = 0; f < me.Faces.Count; f++)
            {
                var fc = me.Faces[f];
                for (int q = 0; q < fc.V.Length; q++)
                {
                    var key = EdgeKey.Make(fc.V[q], fc.V[(q + 1) % fc.V.Length]);
                    // The first face to use an edge is stored with -1; a second face fills in slot
                    // two. A third face on the same edge replaces the second one.
                    em[key] = em.TryGetValue(key, out var d) ? (d.Item1, f) : (f, -1);
                }
            }
            int ec = em.Count, w = 0;
            e = new SilEdges { Version = o.Version, A = new Vector3[ec], B = new Vector3[ec], N1 = new Vector3[ec], N2 = new Vector3[ec], Border = new bool[ec] };
            foreach (var (k, (c1, c2)) in em)
            {
                e.A[w] = me.Verts[k.A]; e.B[w] = me.Verts[k.B];
                // A border edge has no second face; its first normal is copied so the arrays stay
                // aligned.
                e.N1[w] = norm[c1]; e.Border[w] = c2 < 0; e.N2[w] = c2 < 0 ? norm[c1] : norm[c2]; w++;
            }
            silCache[o.Id] = e;
            // Past 64 entries, everything except this object and the current selection is dropped
            // in one sweep.
            if (silCache.Count > 64)   // bound it: drop entries for objects no longer shown, never the selected ones
                foreach (int id in silCache.Keys.Where(id => id != o.Id && !Selected.Contains(id)).ToList()) silCache.Remove(id);
        }
        Matrix4x4 w2 = o.World;
        Matrix4x4.Invert(w2, out Matrix4x4 iw);
        var cam = vp.Camera;
        bool ortho = cam.Ortho;
        // The eye and view direction are moved into object space, so the cached object-space
        // normals can be tested without transforming each one.
        Vector3 eyeL = Vector3.Transform(cam.Eye, iw);
        Vector3 viewDirL = Vector3.Normalize(Vector3.TransformNormal(-cam.Forward, iw));
        for (int i = 0; i < e.A.Length; i++)
        {
            if (!e.Border[i])
            {
                // Orthographic views use one shared view direction; perspective uses the direction
                // from the edge to the eye.
                Vector3 toEye = ortho ? viewDirL : eyeL - e.A[i];
                // Both faces are front facing, or both back facing, so the edge is not on the
                // silhouette.
                if ((Vector3.Dot(e.N1[i], toEye) > 0) == (Vector3.Dot(e.N2[i], toEye) > 0)) continue;
            }
            lines.Line(Vector3.Transform(e.A[i], w2), Vector3.Transform(e.B[i], w2), col);
        }
    }

    /// <summary>Light gizmo: a small eyeball at the pivot and the light's shape - a spot cone, or a capsule;
    /// selected non-cone lights also show their range as three circles. Unselected spot cones are cut
    /// at <see cref="CarSpotHeight"/>, selected ones reach the full range.</summary>
    private void LightGizmo(SceneObject o, bool sel)
    {
        // A missing light record falls back to default GtaLight values.
        var lg = o.Gta.Light ?? new GtaLight();
        Matrix4x4 w = o.World;
        Vector3 ol = Vector3.Transform(Vector3.Zero, w);                  // origin in world space
        Vector4 col = sel ? WelreTo.UI.Theme.ActiveWire : new Vector4(lg.EffectiveColour, 1f);
        // eyeball: seven short strokes through the pivot
        float er = 0.15f;
        foreach (var ax in new[] { Vector3.UnitX, Vector3.UnitY, Vector3.UnitZ, Vector3.Normalize(new(1f, 1f, 1f)),
            Vector3.Normalize(new(1f, -1f, 1f)), Vector3.Normalize(new(-1f, 1f, 1f)), Vector3.Normalize(new(-1f, -1f, 1f)) })
            lines.Line(ol - ax * er, ol + ax * er, col);
        if (lg.Kind == GtaLightKind.Cone)
        {
            // look direction: the light's -Z
            var axis = Vector3.Normalize(Vector3.TransformNormal(-Vector3.UnitZ, w));
            Triangulator.Basis(axis, out Vector3 u, out Vector3 vv);
            float len = sel ? lg.Range : MathF.Min(lg.Range, CarSpotHeight);
            // The outer angle is in degrees; for example, a 45 degree cone at length 10 gives
            // radius 10.
            float rad = len * MathF.Tan(lg.ConeOuter * MathF.PI / 180f);
            Vector3 prev = default;
            // 25 points close the 24-segment ring, and every sixth point also gets a spoke back to
            // the apex.
            for (int i = 0; i <= 24; i++)
            {
                float t = i / 24f * MathF.PI * 2f;
                Vector3 p = ol + axis * len + (u * MathF.Cos(t) + vv * MathF.Sin(t)) * rad;
                if (i > 0) lines.Line(prev, p, col * new Vector4(1, 1, 1, 0.7f));
                if (i % 6 == 0) lines.Line(ol, p, col * new Vector4(1, 1, 1, 0.7f));
                prev = p;
            }
        }
        else if (lg.Kind == GtaLightKind.Capsule)
        {
            var axis = Vector3.Normalize(Vector3.TransformNormal(-Vector3.UnitZ, w));
            // The largest scale axis sizes the capsule, so uneven scale still covers its longest
            // extent.
            Vector3 half = axis * (lg.CapsuleLength * 0.5f * MathF.Max(o.Scale.X, MathF.Max(o.Scale.Y, o.Scale.Z)));
            lines.Line(ol - half, ol + half, col);
            Triangulator.Basis(axis, out Vector3 s1, out Vector3 s2);
            foreach (var end in new[] { ol - half, ol + half })
                for (int i = 0; i < 16; i++)
                {
                    float a0 = i / 16f * MathF.PI * 2f, a1 = (i + 1) / 16f * MathF.PI * 2f;
                    lines.Line(end + (s1 * MathF.Cos(a0) + s2 * MathF.Sin(a0)) * er, end + (s1 * MathF.Cos(a1) + s2 * MathF.Sin(a1)) * er, col);
                }
        }
        if (sel && lg.Kind != GtaLightKind.Cone)
            for (int ax = 0; ax < 3; ax++)
            {
                Vector3 prev = default;
                for (int i = 0; i <= 32; i++)
                {
                    float t = i / 32f * MathF.PI * 2f;
                    var p2 = new Vector2(MathF.Cos(t), MathF.Sin(t)) * lg.Range;
                    // Rings lie in the XY, XZ and YZ planes in world axes. The object's rotation
                    // and scale are not applied, and the radius is the raw Range.
                    Vector3 p = ol + (ax == 0 ? new Vector3(p2.X, p2.Y, 0) : ax == 1 ? new Vector3(p2.X, 0, p2.Y) : new Vector3(0, p2.X, p2.Y));
                    if (i > 0) lines.Line(prev, p, col * new Vector4(1, 1, 1, 0.45f));
                    prev = p;
                }
            }
    }

    /// <summary>Drawable reference marker: a small pyramid with its apex at the pivot and edges to
    /// the +X, +Z and +Y corners, so it turns with the reference's World.</summary>
    private void DrawableMarker(SceneObject o, bool sel)
    {
        Matrix4x4 w = o.World;
        float r = 0.25f;
        var col = sel ? WelreTo.UI.Theme.ActiveWire : new Vector4(0.93f, 0.76f, 0.32f, 1f);
        Vector3 pivot = Vector3.Transform(Vector3.Zero, w);              // apex - the pivot
        Vector3 right = Vector3.Transform(new Vector3(r, 0, 0), w);      // +X corner of the base
        Vector3 behind = Vector3.Transform(new Vector3(0, 0, r), w);     // +Z corner
        // The +Y edge is drawn at 60% alpha so it reads apart from the other edges.
        Vector3 front = Vector3.Transform(new Vector3(0, r, 0), w);      // +Y corner
        lines.Line(pivot, right, col);
        lines.Line(pivot, behind, col);
        lines.Line(right, behind, col);
        lines.Line(pivot, front, col * new Vector4(1, 1, 1, 0.6f));
    }
    #endregion
}
