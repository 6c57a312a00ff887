using ImGuiNET;
using WelreTo.Core.Gta;
using WelreTo.Core.Gta.Map;
using WelreTo.Core.Scenes;
using WelreTo.Rendering;
using WelreTo.UI;
using System.Numerics;
using System.Text.RegularExpressions;
using WF = System.Windows.Forms;

namespace WelreTo.Editor;

public sealed partial class EditorApp
{
    /// <summary>
    /// Picks the map object under the cursor on the GPU: ids and depth are drawn for that one pixel.
    /// The depth gives the world point; for a plain scene object the CPU face test along the same
    /// ray refines it, as long as its answer lies where the pixel's depth says.
    /// </summary>
    private PickHit? GpuPickMap(Viewport vp, Vector2 screen, Func<SceneObject, bool>? skip)
    {
        long t0 = System.Diagnostics.Stopwatch.GetTimestamp();
        Vector2 local = vp.Local(screen);
        // Only a pixel inside the viewport can be picked; anything to its left, above, right or
        // below returns no hit before any GPU work.
        if (local.X < 0 || local.Y < 0 || local.X >= vp.W || local.Y >= vp.H) return null;

        Camera cam = vp.Camera;
        Matrix4x4 viewProj = cam.ViewProj(vp.Aspect);
        // The gathered draw lists are reused only when they were built for this viewport, this
        // exact view-projection and the current or previous frame; otherwise they are gathered
        // again so the pick sees what is on screen.
        if (gatherVp != vp || gatherViewProj != viewProj || ImGui.GetFrameCount() - gatherFrame > 1)
            MapGatherDraws(vp, viewProj);
        pickIds.Clear();
        pickEnts.Clear();
        lastPickEnt = -1;
        int before = renderer.StatDraws;
        DepthMode.Set(gpu.Context, cam.ReverseZ); // the pick pass uses the camera's depth convention
        renderer.BeginPick((int)vp.W, (int)vp.H, (int)local.X, (int)local.Y);
        renderer.BeginScene(viewProj, cam.Eye, Lights, ShadingMode.Realistic, 1f, 0f);
        foreach (InstGroup g in instGroups.Values)
        {
            if (g.Count == 0) continue;
            int n = 0;
            // The scratch array grows to twice the group size so the next slightly larger group
            // does not reallocate.
            if (pickWorlds.Length < g.Count) pickWorlds = new Matrix4x4[g.Count * 2];
            // Pick ids are global across groups: each group's instances get ids starting at the
            // running count, so the id read back maps straight to an index in pickIds.
            int baseIndex = pickIds.Count; // two groups passing the test must not write over each other
            for (int i = 0; i < g.Count; i++)
            {
                if (skip != null && skip(g.Objs[i])) continue;
                pickWorlds[n++] = g.Worlds[i];
                pickIds.Add(g.Objs[i]);
                pickEnts.Add(g.Ents[i]);
            }
            if (n == 0) continue;
            // Objects with a negative id get the hidden clip.
            renderer.SetClip(g.Template.Id < 0 ? hiddenClip : null);
            renderer.SetPickBase((uint)baseIndex);
            // A lone instance without an entity index is drawn as a plain object, the same way the
            // single draws are.
            if (n == 1 && pickEnts[baseIndex] < 0) renderer.DrawObject(Scene, pickIds[baseIndex], false, Vector4.Zero, BackfaceCull);
            else renderer.DrawInstanced(Scene, g.Template, pickWorlds, n, false, BackfaceCull, false);
        }
        foreach (SceneObject o in mapSingles)
        {
            if (skip != null && skip(o)) continue;
            renderer.SetClip(o.Id < 0 ? hiddenClip : null);
            // Each single takes the next free pick index; pickEnts gets -1 to keep both lists the
            // same length as the ids.
            renderer.SetPickBase((uint)pickIds.Count);
            pickIds.Add(o);
            pickEnts.Add(-1);
            renderer.DrawObject(Scene, o, false, Vector4.Zero, BackfaceCull);
        }
        renderer.SetClip(null);
        (uint id, float depth) = renderer.EndPick();
        // The depth convention is reset to forward once the pick pass is done.
        DepthMode.Set(gpu.Context, false);
        gpu.BindBackBuffer();
        LastGpuPickMs = System.Diagnostics.Stopwatch.GetElapsedTime(t0).TotalMilliseconds;
        LastGpuPickInfo = $"id {id} depth {depth:0.0000}, {pickIds.Count} objects, {renderer.StatDraws - before} draws, groups {instGroups.Values.Count(g => g.Count > 0)}, singles {mapSingles.Count}, pixel {local.X:0},{local.Y:0} of {vp.W:0}x{vp.H:0}";

        if (id == 0 || id > pickIds.Count || (cam.ReverseZ ? depth <= 0f : depth >= 1f)) return null; // id 0 is background; the cleared depth (reverse-Z 0, forward 1) means nothing was drawn there

        // The renderer's ids start at 1, because 0 is the background, so the list index is the id
        // minus 1.
        SceneObject hit = pickIds[(int)id - 1];
        lastPickEnt = pickEnts[(int)id - 1];
        Matrix4x4.Invert(viewProj, out Matrix4x4 inv);
        // The pixel centre is turned into NDC: x runs -1 to 1 left to right, y is flipped so the
        // top row is +1. For a 100-pixel-wide view, pixel 0 gives x = 0.01 - 1 = -0.99.
        float ndcX = (local.X + 0.5f) / vp.W * 2f - 1f, ndcY = 1f - (local.Y + 0.5f) / vp.H * 2f;
        Vector4 w = System.Numerics.Vector4.Transform(new Vector4(ndcX, ndcY, depth, 1), inv);
        // Dividing by w finishes the unprojection, giving the world point at the pixel's depth.
        System.Numerics.Vector3 point = new System.Numerics.Vector3(w.X, w.Y, w.Z) / w.W;
        Ray ray = vp.Camera.ScreenRay(local.X, local.Y, vp.W, vp.H);
        // The face test is run only for an editable object (id 0 or more), not an instanced
        // entity, and only when it has faces; in every other case the depth point is the answer.
        if (hit.Id >= 0 && lastPickEnt < 0 && hit.Mesh is { Faces.Count: > 0 })
        {
            PickHit? cpu = Picking.PickFace(hit, ref ray, hit.Modifiers is { Count: > 0 }, false);
            if (cpu.HasValue)
            {
                PickHit pick = cpu.Value;
                // the face hit only counts where the pixel's depth puts the surface
                float tol = MathF.Max(0.5f, Vector3.Distance(point, cam.Eye) * 0.01f);
                if (Vector3.Distance(pick.Point, point) < tol) return pick;
            }
        }
        // The distance reported with this hit is from the eye to the depth point, and the face
        // index -1 means no face was found.
        return new PickHit(hit, -1, Vector3.Distance(cam.Eye, point), point);
    }
    /// <summary>Asks where an imported scene goes on the map. The .ymap files next to the scene
    /// place its entities; the one that names the most scene models is offered first, else the
    /// scene's own GTA position or the middle of the view.</summary>
    private void AskPlaceOnMap(Scene src, string label, string folder)
    {
        PendingPlace p = new() { Src = src, Label = label, Folder = folder };
        // .ymap files in the scene's folder and its output folder, including subfolders.
        foreach (string root in new[] { folder, src.Gta?.OutputFolder }
            .Where(d => !string.IsNullOrEmpty(d) && Directory.Exists(d)).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            try
            {
                // The "*.ymap*" pattern also matches other names, so only .ymap and .ymap.xml are
                // kept; the list stops at 60 files and up to 4 levels deep.
                foreach (string path in Directory.EnumerateFiles(root, "*.ymap*", new EnumerationOptions { RecurseSubdirectories = true, MaxRecursionDepth = 4, IgnoreInaccessible = true }))
                    if ((path.EndsWith(".ymap", StringComparison.OrdinalIgnoreCase) || path.EndsWith(".ymap.xml", StringComparison.OrdinalIgnoreCase))
                        && !p.Ymaps.Contains(path) && p.Ymaps.Count < 60) p.Ymaps.Add(path);
            }
            catch { }
        }
        // pick the .ymap that places the most models of this scene.
        int best = -1, bestMatched = 0;
        for (int i = 0; i < p.Ymaps.Count; i++)
        {
            (Matrix4x4? placed, int matched, _) = PlacementFromYmap(src, p.Ymaps[i]);
            // Ties keep the earlier file, and a file with no placement is never chosen, whatever
            // its match count.
            if (placed.HasValue && matched > bestMatched) { bestMatched = matched; best = i; }
        }
        // A heading counts as set only outside ±0.01 degrees, so a heading alone is enough to
        // offer the GTA position.
        bool hasOrigin = src.GtaOrigin != Vector3.Zero || (src.Gta?.Heading is { } h && h is > 0.01f or < -0.01f);
        if (best >= 0) SetPlaceYmap(p, p.Ymaps[best]);
        // Mode 0 is the .ymap, 1 the GTA position, 2 the middle of the view; the first one that is
        // available is chosen.
        p.Mode = p.FromYmap != null ? 0 : hasOrigin ? 1 : 2;
        pendingPlace = p;
    }

    /// <summary>Picks one .ymap and reads what it says about this scene.</summary>
    private void SetPlaceYmap(PendingPlace p, string path)
    {
        // A browsed file outside the found list goes to the front of it so the combo box can show
        // it as picked.
        if (!p.Ymaps.Contains(path)) p.Ymaps.Insert(0, path);
        p.Pick = p.Ymaps.IndexOf(path);
        (Matrix4x4? m, int matched, string info) = PlacementFromYmap(p.Src, path);
        p.FromYmap = m;
        p.Matched = matched;
        p.Roots = PlaceRoots(p.Src).Count;
        p.Info = info;
        // the .ytyp next to the .ymap, if there is one
        string? folder = Path.GetDirectoryName(path);
        p.Ytyp = folder != null && Directory.Exists(folder)
            ? Directory.EnumerateFiles(folder, "*.ytyp*").FirstOrDefault(f => f.EndsWith(".ytyp", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".ytyp.xml", StringComparison.OrdinalIgnoreCase))
            : null;
        // A usable placement switches the choice back to the .ymap; one that fails leaves the
        // user's mode as it was.
        if (m != null) p.Mode = 0;
    }
    private static List<SceneObject> PlaceRoots(Scene src) =>
        src.Objects.Where(o => src.Parent(o) == null && (o.GtaType == GtaObjectType.Group || o.Mesh?.Faces.Count > 0)).ToList();
    /// <summary>every name a scene object may carry in a map archetype list: its model file
    /// name, its own name, that name without an lod suffix, and its map archetype.</summary>
    private static IEnumerable<string> ArchetypeNamesOf(Scene src, SceneObject o)
    {
        yield return ModelFileName(o).ToLowerInvariant();
        yield return o.Name.ToLowerInvariant();
        // An lod name such as "rock_high_2" also matches the archetype "rock"; the match ignores
        // case.
        System.Text.RegularExpressions.Match m = Regex.Match(o.Name, @"^(.+)_(high|med|low|vlow)_\d+$", RegexOptions.IgnoreCase);
        if (m.Success) yield return m.Groups[1].Value.ToLowerInvariant();
        if (!string.IsNullOrEmpty(o.Gta?.MapArchetype)) yield return o.Gta.MapArchetype!.ToLowerInvariant();
    }
    /// <summary>Where the scene's root sits per a .ymap: the first matched entity's transform,
    /// taken off the matched object's own rigid transform. Archetype names are matched
    /// case-insensitively against the scene's root objects.</summary>
    private static System.ValueTuple<Matrix4x4?, int, string> PlacementFromYmap(Scene src, string path)
    {
        try
        {
            List<SceneObject> roots = PlaceRoots(src);
            // The first root to claim a name keeps it; later roots with the same name are never
            // matched by it.
            Dictionary<string, SceneObject> named = new(StringComparer.Ordinal);
            foreach (SceneObject o in roots)
                foreach (string n in ArchetypeNamesOf(src, o)) named.TryAdd(n, o);
            // archetype hashes of the scene's names, so the map can resolve them
            Dictionary<uint, string> hashes = named.Keys.ToDictionary(n => MapDocument.Hash(n), n => n);
            MapDocument? d = MapDocument.LoadFile(path, h => hashes.GetValueOrDefault(h));
            if (d == null || d.Entities.Count == 0) return (null, 0, "empty or unreadable .ymap");
            Matrix4x4? first = null;
            int matched = 0;
            HashSet<SceneObject> seen = new();
            foreach (MapEntity e in d.Entities)
            {
                string? an = e.Archetype?.ToLowerInvariant();
                // each scene object counts once; the first match gives the placement
                if (an != null && named.TryGetValue(an, out SceneObject? o) && seen.Add(o))
                {
                    matched++;
                    if (first == null)
                    {
                        Matrix4x4 ew = Matrix4x4.CreateFromQuaternion(e.Rotation) * Matrix4x4.CreateTranslation(e.Position);
                        // The entity transform is taken off the object's rigid transform, so
                        // placing the scene root with it puts that object exactly on the entity.
                        // When the inverse fails, this entity is counted but gives no placement.
                        if (Matrix4x4.Invert(RigidOf(o.World), out Matrix4x4 inv)) first = inv * ew;
                    }
                }
            }
            if (first == null)
            {
                // no model matched: a single interior, or a single entity, is taken as the
                // place the scene origin goes to.
                List<MapEntity> interiors = d.Entities.Where(e => e.IsMlo).ToList();
                // An anchor is used only when it is clear: exactly one interior, or else a map
                // with a single entity.
                MapEntity? anchor = interiors.Count == 1 ? interiors[0] : d.Entities.Count == 1 ? d.Entities[0] : null;
                if (anchor != null)
                {
                    Matrix4x4 m = Matrix4x4.CreateFromQuaternion(anchor.Rotation) * Matrix4x4.CreateTranslation(anchor.Position);
                    // With an anchor, every root is reported as matched.
                    return (m, roots.Count,
                        $"{(anchor.IsMlo ? "interior" : "entity")} {anchor.DisplayName} at {anchor.Position.X:0.0}, {anchor.Position.Y:0.0}, {anchor.Position.Z:0.0}: the scene origin goes there");
                }
                return (null, 0, $"{d.Entities.Count} entities, none is a model of this scene");
            }
            Vector3 pos = first.Value.Translation;
            return (first, matched, $"{matched} of {roots.Count} model(s) found in it; the scene goes to {pos.X:0.0}, {pos.Y:0.0}, {pos.Z:0.0}");
        }
        catch (Exception ex) { return (null, 0, "could not read it: " + ex.Message); }
    }
    /// <summary>Keeps only the rotation and the translation of a transform, dropping its scale.</summary>
    private static Matrix4x4 RigidOf(Matrix4x4 m)
    {
        // Decompose's success flag is ignored.
        Matrix4x4.Decompose(m, out _, out Quaternion q, out Vector3 t);
        return Matrix4x4.CreateFromQuaternion(q) * Matrix4x4.CreateTranslation(t);
    }
    private void DrawMapPlacementDialog()
    {
        if (pendingPlace == null) return;
        PendingPlace p = pendingPlace;
        if (!ImGui.IsPopupOpen("Put on the map###mapplace")) ImGui.OpenPopup("Put on the map###mapplace");
        ImGui.SetNextWindowSize(new Vector2(560, 0), ImGuiCond.Appearing);
        ImGui.SetNextWindowPos(ImGui.GetIO().DisplaySize * 0.5f, ImGuiCond.Appearing, new Vector2(.5f, .5f));
        bool open = true;
        // Closing the window with its X drops the pending placement.
        if (!ImGui.BeginPopupModal("Put on the map###mapplace", ref open, ImGuiWindowFlags.NoSavedSettings)) { if (!open) pendingPlace = null; return; }

        Ui.TextColored(Theme.Gold, p.Label);
        Ui.TextWrapped("Where does it go on the map?");
        ImGui.Spacing();
        ImGui.RadioButton("Where its .ymap places it##pl0", ref p.Mode, 0);
        ImGui.Indent(24);
        string? mapLabel = p.Pick >= 0 && p.Pick < p.Ymaps.Count ? p.Ymaps[p.Pick] : null;
        ImGui.SetNextItemWidth(-90);
        if (ImGui.BeginCombo("##plymap", mapLabel != null ? Path.GetFileName(mapLabel) : p.Ymaps.Count == 0 ? "no .ymap found next to the scene" : "pick a .ymap"))
        {
            for (int i = 0; i < p.Ymaps.Count; i++)
                if (ImGui.Selectable(MakeRelative(p.Ymaps[i], p.Folder) + "##y" + i, i == p.Pick)) SetPlaceYmap(p, p.Ymaps[i]);
            ImGui.EndCombo();
        }
        ImGui.SameLine();
        if (ImGui.Button("Browse...##plb", new Vector2(-1, 0)))
        {
            using WF.OpenFileDialog dlg = new() { Filter = "Map (*.ymap, *.ymap.xml)|*.ymap;*.ymap.xml", Title = "The .ymap that places this scene", InitialDirectory = Directory.Exists(p.Folder) ? p.Folder : "" };
            if (ShowFileDialog(dlg) == WF.DialogResult.OK) SetPlaceYmap(p, dlg.FileName);
        }
        if (mapLabel != null)
        {
            // The text colour is green-tinted when the .ymap gave a placement and warm when it did
            // not.
            Ui.TextColored(p.FromYmap != null ? new Vector4(.55f, .9f, PlayStepDown, 1) : new Vector4(1, PlayStepDown, PlayStepUp, 1), p.Info);
            Ui.TextDisabled(p.Ytyp != null ? ".ytyp: " + Path.GetFileName(p.Ytyp) : "no .ytyp next to it (the positions come from the .ymap)");
        }
        ImGui.Unindent(24);
        // Unlike the check when the dialog opens, this one looks at the origin only, so a scene
        // with just a heading cannot pick this option here.
        bool hasOrigin = p.Src.GtaOrigin != Vector3.Zero;
        ImGui.BeginDisabled(!hasOrigin);
        ImGui.RadioButton($"Its GTA position ({p.Src.GtaOrigin.X:0.0}, {p.Src.GtaOrigin.Y:0.0}, {p.Src.GtaOrigin.Z:0.0})##pl1", ref p.Mode, 1);
        ImGui.EndDisabled();
        if (!hasOrigin) { ImGui.SameLine(); Ui.TextDisabled("(not set in this scene)"); }
        ImGui.RadioButton("On the ground at the middle of the view##pl2", ref p.Mode, 2);

        ImGui.Spacing(); ImGui.Separator();
        // Mode 0 can only be confirmed when the .ymap gave a transform.
        ImGui.BeginDisabled(p.Mode == 0 && p.FromYmap == null);
        if (ImGui.Button("Put it there", new Vector2(140, 0)))
        {
            // The heading is in degrees and turns about Z; a null target leaves the placement to
            // ImportSceneOnMap.
            Matrix4x4? at = p.Mode switch { 0 => p.FromYmap, 1 => Matrix4x4.CreateRotationZ((p.Src.Gta?.Heading ?? 0f) * MathF.PI / 180f) * Matrix4x4.CreateTranslation(p.Src.GtaOrigin), _ => null };
            // The popup is ended here because the code returns early, before the EndPopup at the
            // bottom.
            pendingPlace = null; ImGui.EndDisabled(); ImGui.CloseCurrentPopup(); ImGui.EndPopup();
            List<SceneObject> added = ImportSceneOnMap(p.Src, p.Label, at);
            if (at.HasValue && added.Count > 0)
            {
                // frame what landed there
                Vector3 lo = added.Where(o => o.Mesh?.Faces.Count > 0).Select(o => o.WorldBounds().Min).DefaultIfEmpty(at.Value.Translation).Aggregate(Vector3.Min);
                Vector3 hi = added.Where(o => o.Mesh?.Faces.Count > 0).Select(o => o.WorldBounds().Max).DefaultIfEmpty(at.Value.Translation).Aggregate(Vector3.Max);
                Camera c = Viewports[ActiveViewport].Camera;
                c.Target = (lo + hi) * 0.5f; c.Distance = MathF.Max(NodeRow, Vector3.Distance(lo, hi) * 1.2f);
            }
            return;
        }
        ImGui.EndDisabled(); ImGui.SameLine();
        if (ImGui.Button("Cancel", new Vector2(100, 0)) || placeCancel) { pendingPlace = null; placeCancel = false; ImGui.CloseCurrentPopup(); }
        ImGui.EndPopup();
    }
    private static string MakeRelative(string path, string folder)
    {
        // Paths outside the folder, or paths that fail to relativize, are shown in full.
        try { if (!string.IsNullOrEmpty(folder)) { string rel = Path.GetRelativePath(folder, path); if (!rel.StartsWith("..")) return rel; } } catch { }
        return path;
    }
    /// <summary>
    /// The six planes of a world-to-clip matrix, normalized so the xyz part is unit-length: the
    /// distance to a point is then the dot product, and its sign says on which side the point lies.
    /// </summary>
    private static Vector4[] FrustumPlanes(Matrix4x4 m)
    {
        Vector4 x = new(m.M11, m.M21, m.M31, m.M41), y = new(m.M12, m.M22, m.M32, m.M42), z = new(m.M13, m.M23, m.M33, m.M43), w = new(m.M14, m.M24, m.M34, m.M44);
        // The planes are left, right, bottom, top, near and far; near is z ≥ 0, as in a 0..1 depth
        // range.
        Vector4[] p = new[] { w + x, w - x, w + y, w - y, z, w - z };
        for (int i = 0; i < 6; i++)
        {
            float len = new Vector3(p[i].X, p[i].Y, p[i].Z).Length();
            // A degenerate plane with zero normal is left as it is, without dividing.
            if (len > 0) p[i] /= len;
        }
        return p;
    }
    /// <summary>Axis-aligned box against the frustum, the p-vertex test: only the box corner
    /// furthest along each plane's normal is checked, so a box is culled only when it lies
    /// wholly outside one plane.</summary>
    private static bool BoxVisible(Vector4[] planes, Vector3 mn, Vector3 mx)
    {
        foreach (Vector4 p in planes)
        {
            Vector3 q = new(p.X >= 0 ? mx.X : mn.X, p.Y >= 0 ? mx.Y : mn.Y, p.Z >= 0 ? mx.Z : mn.Z);
            if (p.X * q.X + p.Y * q.Y + p.Z * q.Z + p.W < 0) return false;
        }
        return true;
    }
    /// <summary>
    /// One pass over the map that collects what this view draws: objects sharing an instance key
    /// go into instance groups, everything else into the single draws. The result is reused by the
    /// clicks instead of walking the map again.
    /// </summary>
    private void MapGatherDraws(Viewport vp, Matrix4x4 viewProj)
    {
        gatherVp = vp;
        gatherViewProj = viewProj;
        gatherFrame = ImGui.GetFrameCount();
        // Templates are reset so each gather picks a new one.
        foreach (InstGroup g in instGroups.Values) { g.Count = 0; g.Template = null; } // clear only, so the arrays stay

        mapSingles.Clear();
        Vector4[] planes = FrustumPlanes(viewProj);
        Vector3 eye = vp.Camera.Eye;
        // size over distance below this threshold is skipped; ortho views skip nothing by size.
        float pxFade = vp.Camera.Ortho ? 0f : PlaySwim / MathF.Max(vp.H, 1f);
        MapVisible = 0;
        renderer.HideWaterShaders = Settings.MapWater;
        renderer.WaterMeshes.Clear();
        renderer.HideNightGlows = MapNrLookOn && mapLight.NightLights < 0.05f;
        SyncInteriorHidden();
        UpdateHiddenClip(eye);
        List<SceneObject> live = MapLive();
        float viewR2 = Settings.MapViewRadiusOn ? MathF.Max(NodeRow, Settings.MapViewRadius) * MathF.Max(NodeRow, Settings.MapViewRadius) : 0f;
        GatherWorld(planes, eye, pxFade, viewR2);
        int n = live.Count + (LodTreeOn ? 0 : backdrop.Count);
        for (int k = 0; k < n; k++)
        {
            SceneObject so = k < live.Count ? live[k] : backdrop[k - live.Count];
            if (so.Hidden || so.Mesh == null || so.Mesh.Faces.Count == 0) continue;
            if (StillLoadingBox(so.Mesh) && !Selected.Contains(so.Id)) continue;
            // Negative ids are far or backdrop objects, which have their own visibility rules.
            if (so.Id < 0 && (FarSteppedAside(so, eye) || !FarLodVisible(so, eye))) continue;
            if (k < live.Count && WorldHidesEditable(so)) continue;
            // map entities that are not shown at this hour stay out, unless selected
            if (so.Id >= 0 && entOf.TryGetValue(so.Id, out (MapDocument Doc, MapEntity Ent) sk) && !Selected.Contains(so.Id) && !ShownAtThisHour(sk.Ent.ArchetypeHash)) continue;
            (System.Numerics.Vector3 mn, System.Numerics.Vector3 mx) = so.FastWorldBounds();
            // outside the view radius; work objects stay in always.
            if ((viewR2 > 0 && k >= live.Count && Vector3.DistanceSquared(Vector3.Clamp(eye, mn, mx), eye) > viewR2)) continue;
            if (!BoxVisible(planes, mn, mx)) continue;
            if (pxFade > 0)
            {
                // half the box diagonal is the size
                float r = (mx - mn).Length() * 0.5f;
                float d = Vector3.Distance((mn + mx) * 0.5f, eye);
                // An eye inside the bounding sphere never culls by size.
                if (d > r && r / d < pxFade * CarSpotHeight) continue;
            }
            MapVisible++;
            // Objects with no key, frozen editable objects and selected objects are drawn on their
            // own.
            if (so.InstanceKey == null || (so.Frozen && so.Id >= 0) || Selected.Contains(so.Id)) { mapSingles.Add(so); continue; }
            if (!instGroups.TryGetValue(so.InstanceKey, out InstGroup? g)) instGroups[so.InstanceKey] = g = new();
            if (g.Template == null) g.Template = so;
            else if (g.Template.Mesh != so.Mesh) { mapSingles.Add(so); continue; } // a different mesh under the same key gets a draw of its own
            if (g.Count == g.Worlds.Length)
            {
                // The arrays double together, so all three always keep the same length.
                Array.Resize(ref g.Worlds, g.Worlds.Length * 2);
                Array.Resize(ref g.Objs, g.Worlds.Length); // object and ent are known at gather time; keeps the click path free of map lookups
                Array.Resize(ref g.Ents, g.Worlds.Length);
            }
            g.Objs[g.Count] = so; g.Ents[g.Count] = -1; g.Worlds[g.Count++] = so.World;
        }
    }
}
