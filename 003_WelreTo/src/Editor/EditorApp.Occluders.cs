/*
 * Keeps the occluder boxes and occluder models of open map documents in step with editable scene
 * objects, and draws and picks the occluders of unopened occluder maps. Two dictionaries link the
 * two sides: occOf maps a scene object id to its document plus either a box or a model, and occObj
 * maps that box or model back to the id; every step that adds or drops an entry keeps both in
 * line. SyncOccluders carries edits from the scene objects into the document, and
 * OccludersAfterSceneSwap rebuilds the objects after the scene is replaced. Occluders of maps that
 * are not open are indexed once in the background and only drawn as lines; clicking one queues its
 * map for loading and PumpPendingOccluder selects it once the document appears.
 */
using System.Numerics;
using ImGuiNET;
using WelreTo.Core.Gta.Game;
using WelreTo.Core.Gta.Map;
using WelreTo.Core.Mesh;
using WelreTo.Core.Scenes;
using WelreTo.Rendering;
using WelreTo.UI;

namespace WelreTo.Editor;

/// <summary>The whole editor, frame by frame.</summary>
public sealed partial class EditorApp : IDisposable, WelreTo.Core.Addons.IAddonHost
{
    /// <summary>
    /// Drops every scene object that stands for an occluder of d, together with its entries in
    /// occOf and occObj and any selection of it; the document's own boxes and models are left as
    /// they are.
    /// </summary>
    void UnloadOccluders(MapDocument d)
    {
        // The ids are collected first because occOf is changed inside the loop below.
        var ids = occOf.Where(kv => kv.Value.Doc == d).Select(kv => kv.Key).ToHashSet();
        Scene.Objects.RemoveAll(o => ids.Contains(o.Id));
        foreach (var id in ids)
        {
            var (_, box, model) = occOf[id];
            // An entry holds a box or a model, never both, so whichever is non-null is the occObj
            // key.
            occObj.Remove((object?)box ?? model!);
            occOf.Remove(id);
            Selected.Remove(id);
        }
    }

    /// <summary>After an undo/redo rebuilt the scene: bring the occluder objects back, put back the
    /// ones whose object is missing, and drop the ones whose map is no longer open.</summary>
    void OccludersAfterSceneSwap()
    {
        // Ids of the objects that survived the swap; an occluder whose id is missing is respawned
        // unless it was deleted on purpose (mapDeleted).
        var present = new HashSet<int>(Scene.Objects.Select(o => o.Id));
        foreach (var d in mapDocs.Values)
        {
            foreach (var box in d.OccluderBoxes)
            {
                // A box with no occObj entry has never had an object, so it gets one now.
                if (!occObj.TryGetValue(box, out int id)) SpawnOccluder(d, box, null);
                else if (!present.Contains(id) && !mapDeleted.Contains(id))
                { // the scene no longer has it: put it back
                    occOf.Remove(id); occObj.Remove(box); SpawnOccluder(d, box, null);
                }
            }
            foreach (var model in d.OccludeModels)
            {
                if (!occObj.TryGetValue(model, out int id)) SpawnOccluder(d, null, model);
                else if (!present.Contains(id) && !mapDeleted.Contains(id))
                { occOf.Remove(id); occObj.Remove(model); SpawnOccluder(d, null, model); }
            }
        }
        // Entries whose document is no longer among the open maps lose their scene objects and
        // their occOf entries.
        var stale = occOf.Where(kv => !mapDocs.ContainsKey(kv.Value.Doc.Name)).Select(kv => kv.Key).ToHashSet();
        if (stale.Count > 0)
        {
            Scene.Objects.RemoveAll(o => stale.Contains(o.Id));
            foreach (var id in stale) occOf.Remove(id);
        }
    }

    /// <summary>Mirror the occluder editor state back into the document (the ymap is only written on save).</summary>
    bool SyncOccluders(MapDocument d, bool apply)
    {
        // True when at least one occluder of d differs from its scene object; with apply false
        // nothing is written, so the call only reports whether a save would change anything.
        bool any = false;
        // Iterates a copy because deleted occluders are removed from occOf during the loop.
        foreach (var (id, (doc, box, model)) in occOf.ToList())
        {
            if (doc != d) continue;
            var so = Scene.Find(id);
            if (so == null)
            {
                // A missing object that is not in mapDeleted is skipped, not treated as a
                // deletion.
                if (!mapDeleted.Contains(id)) continue;
                any = true;
                if (apply)
                {
                    if (box != null) d.RemoveOccluderBox(box); else d.RemoveOccludeModel(model!);
                    occObj.Remove((object?)box ?? model!);
                    occOf.Remove(id);
                }
                continue;
            }
            if (box != null)
            {
                // The box size is the mesh's own bounds times the object scale, so a scaled or
                // resized box mesh gives its true metres.
                var (lmin, lmax) = MeshBounds(so.Mesh);
                var size = (lmax - lmin) * so.Scale;
                // Only the heading survives: the object's X axis is projected onto the ground,
                // e.g. a forward of (0,1,0.3) gives Atan2(1,0) = π/2, and any tilt is dropped
                // because a box only turns about the vertical.
                var fwd = Vector3.Transform(Vector3.UnitX, so.Rotation);
                float ang = MathF.Atan2(fwd.Y, fwd.X);
                var qRo = Quaternion.CreateFromAxisAngle(Vector3.UnitZ, ang);
                // The mesh's bounds centre may be off its origin, so it is scaled, turned by the
                // heading alone and added to the position.
                var center = so.Position + Vector3.Transform((lmin + lmax) * 0.5f * so.Scale, qRo);
                // IEEERemainder wraps the angle difference into ±π, so 2π - 0.00005 counts as
                // about -0.00005 and is no change; position and size allow 1 cm.
                if (Vector3.Distance(center, box.Center) > 0.01f || Vector3.Distance(size, box.Size) > 0.01f || MathF.Abs(MathF.IEEERemainder(ang - box.Angle, MathF.Tau)) > 1e-4f)
                {
                    any = true;
                    if (apply) { box.Center = center; box.Size = size; box.Angle = ang; d.Modified = true; }
                }
            }
            else if (so.Version != occVersion.GetValueOrDefault(id, -1))
            {
                // The computation is only a match if the triangles AND their order are unchanged.
                var world = so.World;
                // Model vertices are stored in world space, so each mesh vertex goes through the
                // object's full world matrix.
                var cur = so.Mesh.Verts.Select(v => Vector3.Transform(v, world)).ToArray();
                var tris = new List<int>();
                // Each face is fanned from its first vertex: a quad [0,1,2,3] becomes (0,1,2) and
                // (0,2,3).
                foreach (var f in so.Mesh.Faces)
                    for (int i = 1; i + 1 < f.V.Length; i++) { tris.Add(f.V[0]); tris.Add(f.V[i]); tris.Add(f.V[i + 1]); }
                // Same only if counts match, every vertex lies within 1 mm (squared distance below
                // 1e-6) and the index list is identical in order.
                bool same = cur.Length == model!.Vertices.Length && tris.Count == model.Triangles.Length
                    && cur.Zip(model.Vertices).All(p => Vector3.DistanceSquared(p.First, p.Second) < 1e-6f)
                    && tris.SequenceEqual(model.Triangles);
                if (!same)
                {
                    any = true;
                    if (apply) { model.Vertices = cur; model.Triangles = tris.ToArray(); d.Modified = true; }
                }
                // The version is recorded only once the model is known to match or has been
                // written, so a pending difference is checked again on the next call.
                if (apply || same) occVersion[id] = so.Version;
            }
        }
        return any;
    }

    /// <summary>
    /// Axis-aligned bounds of a mesh in its local space; an empty mesh gives a zero box at the
    /// origin instead of the inverted extremes.
    /// </summary>
    static (Vector3 Min, Vector3 Max) MeshBounds(WelreTo.Core.Mesh.PolyMesh m)
    {
        var lo = new Vector3(float.MaxValue); var hi = new Vector3(float.MinValue);
        foreach (var v in m.Verts) { lo = Vector3.Min(lo, v); hi = Vector3.Max(hi, v); }
        if (m.Verts.Count == 0) lo = hi = Vector3.Zero;
        return (lo, hi);
    }

    /// <summary>
    /// Build an occluder box from the bounds of the selected objects, turned like the first of
    /// them around the vertical and cut a little in.
    /// </summary>
    void OccluderFromSelection()
    {
        MapDocument? d = ActiveDoc();
        if (d == null) { SetStatus("Open or create a map first (Maps panel): the occluder goes into it."); return; }
        // Objects that are occluders themselves or are in genOf are left out of the bounds.
        var objs = SelObjects().Where(o => !occOf.ContainsKey(o.Id) && !genOf.ContainsKey(o.Id)).ToList();
        if (objs.Count == 0) { SetStatus("Select the building(s) to cover first."); return; }
        // Axis = the heading of the first selected object; a box only turns around the vertical.
        var f0 = Vector3.Transform(Vector3.UnitX, objs[0].Rotation);
        float ang = MathF.Atan2(f0.Y, f0.X);
        var qRo = Quaternion.CreateFromAxisAngle(Vector3.UnitZ, ang);
        var inv = Quaternion.Conjugate(qRo);
        Vector3 lo = new(float.MaxValue), hi = new(float.MinValue);
        foreach (var o in objs)
        {
            var m = o.World;
            foreach (var v in o.Mesh.Verts)
            {
                // Each vertex goes to world space and then through the inverse heading, so the
                // bounds are taken in the box's own turned frame.
                var p = Vector3.Transform(Vector3.Transform(v, m), inv);
                lo = Vector3.Min(lo, p); hi = Vector3.Max(hi, p);
            }
        }
        // Still inverted bounds mean no selected object had any vertex.
        if (lo.X > hi.X) return;
        // Shrinking to 90% keeps the box inside the walls, e.g. bounds from (-10,-5,0) to
        // (10,5,20) give a size of (18,9,18) and a local centre of (0,0,10).
        var size = (hi - lo) * 0.9f;
        // The centre is found in the turned frame and turned back by the heading to land in world
        // space.
        var center = Vector3.Transform((lo + hi) * 0.5f, qRo);
        Do("Occluder from selection", () =>
        {
            // No axis is smaller than 0.5 m, even for flat selections.
            var box = new MapOccluderBox { Center = center, Size = Vector3.Max(size, new Vector3(0.5f)), Angle = ang };
            d.OccluderBoxes.Add(box); d.Modified = true;
            mapPinned.Add(d.Name);
            ShowOccluders = true;
            var o = SpawnOccluder(d, box, null);
            Selected.Clear(); Selected.Add(o.Id); ActiveId = o.Id;
        });
    }

    /// <summary>Panel with the active occluder of the map: size or flags.</summary>
    void OccluderProps(SceneObject? cur)
    {
        // Shows nothing unless the object is an occluder and the header is open.
        if (cur == null || !occOf.TryGetValue(cur.Id, out var ent) || !UI.Ui.Header("Occluder", Open)) return;
        var (d, box, model) = ent;
        if (box != null)
        {
            UI.Ui.TextWrapped("Box occluder: the game does not draw what is fully behind it. Keep it inside the walls of the building, never in front of what must show.");
            var (lmin, lmax) = MeshBounds(cur.Mesh);
            // Same size rule as SyncOccluders, so the field shows what would be saved.
            var size = (lmax - lmin) * cur.Scale;
            ImGui.SetNextItemWidth(-90);
            if (ImGui.DragFloat3("Size", ref size, 0.25f, 0.25f, 500f, "%.2f m"))
            {
                size = Vector3.Max(size, new Vector3(0.25f));
                // The mesh is rebuilt at the new size and the scale reset to one, so size lives in
                // the mesh alone and SyncOccluders reads it back unchanged.
                cur.Mesh = WelreTo.Core.Mesh.Primitives.Box(size.X, size.Y, size.Z, 1, 1, 1, OccluderMaterial());
                cur.Scale = Vector3.One; cur.Touch(); d.Modified = true;
            }
            UI.Ui.TextDisabled("stored in quarters of a metre; turned around the vertical only");
        }
        else
        {
            UI.Ui.TextWrapped($"Occluder model: {model!.Triangles.Length / 3} triangles. Edit it like any mesh (Edit Poly): its triangles are saved as they are.");
            // The flags are edited through an int because InputInt takes one; the cast back keeps
            // the same bits.
            int flags = (int)model.Flags;
            ImGui.SetNextItemWidth(-90);
            if (ImGui.InputInt("Flags", ref flags, 0)) { model.Flags = (uint)flags; d.Modified = true; }
        }
        UI.Ui.TextDisabled("in " + d.Name);
    }

    /// <summary>
    /// Draw the occluders of the nearby .ymap files that are not open for editing as outlines.
    /// </summary>
    void OccluderLayerLines()
    {
        if (!MapMode || !ShowOccluders || world == null) return;
        if (occLayer == null && occLayerTask == null)
        {
            // Index in the background so the first frame with the occluders does not stall.
            var w = world;
            // The task captures world in w so that it works on the world current at start.
            occLayerTask = Task.Run(() =>
            {
                var result = new List<OccLayerMap>();
                foreach (var y in w.Ymaps.Where(y => y.Name.Contains("occl", StringComparison.OrdinalIgnoreCase)).ToList())
                {
                    try
                    {
                        // Each file is opened on the worker; one that fails is skipped by the
                        // empty catch, and maps with no occluders are not kept.
                        var d = w.Open(y); if (d == null || d.OccluderBoxes.Count + d.OccludeModels.Count == 0) continue;
                        var lo = new Vector3(float.MaxValue); var hi = new Vector3(float.MinValue);
                        foreach (var b in d.OccluderBoxes)
                        {
                            // Boxes add three quarters of their size around the centre, not half,
                            // to the map's rough bounds, which only serve the distance test below.
                            var he = b.Size * 0.75f;
                            lo = Vector3.Min(lo, b.Center - he); hi = Vector3.Max(hi, b.Center + he);
                        }
                        foreach (var md in d.OccludeModels)
                            foreach (var v in md.Vertices) { lo = Vector3.Min(lo, v); hi = Vector3.Max(hi, v); }
                        result.Add(new OccLayerMap
                        {
                            Name = y.Name, Boxes = d.OccluderBoxes.ToList(), Models = d.OccludeModels.ToList(),
                            Min = lo, Max = hi
                        });
                    }
                    catch { }
                }
                return result;
            });
        }
        // The result is taken once; a failed task leaves an empty list and keeps the message in
        // occLayerError, so indexing is not retried.
        if (occLayer == null && occLayerTask is { IsCompleted: true })
        {
            try { occLayer = occLayerTask.Result; }
            catch (Exception ex) { occLayer = new List<OccLayerMap>(); occLayerError = ex.Message; }
        }
        if (occLayer == null) return;
        var hv = Viewports[ActiveViewport];
        var target = hv.Camera.Target;
        // Maps are drawn within 200 m plus the camera distance, capped at MaxFlySpeed, e.g. a
        // distance of 50 gives 250 m when the cap is higher.
        float reach = MathF.Min(MaxFlySpeed, 200f + hv.Camera.Distance);
        var col = new Vector4(0.95f, 0.35f, 0.85f, 0.85f);
        foreach (var m in occLayer)
        {
            if (mapDocs.ContainsKey(m.Name)) continue; // this one is the editable layer above
            // The map's bounds point nearest the camera target is measured on the ground plane
            // only, so height does not cull.
            var near = Vector3.Clamp(target, m.Min, m.Max);
            if (new Vector2(near.X - target.X, near.Y - target.Y).Length() > reach) continue;
            foreach (var b in m.Boxes) OccluderBoxLines(b.Center, b.Size, b.Angle, col);
            foreach (var md in m.Models)
                for (int t = 0; t + 2 < md.Triangles.Length; t += 3)
                {
                    var a = md.Vertices[md.Triangles[t]]; var b = md.Vertices[md.Triangles[t + 1]]; var c = md.Vertices[md.Triangles[t + 2]];
                    lines.Line(a, b, col * new Vector4(1, 1, 1, 0.6f));
                    lines.Line(b, c, col * new Vector4(1, 1, 1, 0.6f));
                    lines.Line(c, a, col * new Vector4(1, 1, 1, 0.6f));
                }
        }
    }

    /// <summary>
    /// Draws the 12 edges of a box turned by angle about the vertical, with size as full edge
    /// lengths.
    /// </summary>
    void OccluderBoxLines(Vector3 center, Vector3 size, float angle, Vector4 col)
    {
        var fx = new Vector3(MathF.Cos(angle), MathF.Sin(angle), 0) * size.X * 0.5f;
        var fy = new Vector3(-MathF.Sin(angle), MathF.Cos(angle), 0) * size.Y * 0.5f;
        var fz = new Vector3(0, 0, size.Z * 0.5f);
        // Corner index bits pick the sign per axis: bit 0 for the turned X, bit 1 for the turned
        // Y, bit 2 for Z; corner 5 is +X, -Y, +Z.
        Vector3 P(int i) => center + ((i & 1) != 0 ? fx : -fx) + ((i & 2) != 0 ? fy : -fy) + ((i & 4) != 0 ? fz : -fz);
        // Pairs of corner indices: bottom loop 0-1-3-2, top loop 4-5-7-6, then the four uprights.
        int[] corners = { 0, 1, 1, 3, 3, 2, 2, 0, 4, 5, 5, 7, 7, 6, 6, 4, 0, 4, 1, 5, 2, 6, 3, 7 };
        for (int e = 0; e < corners.Length; e += 2) lines.Line(P(corners[e]), P(corners[e + 1]), col);
    }

    /// <summary>Clicking in the viewport: selects the occluder under the mouse, opening its map if needed.</summary>
    bool OccluderLayerClick(Viewport hv, Vector2 mouse)
    {
        if (!MapMode || !ShowOccluders || occLayer == null || world == null) return false;
        var l = hv.Local(mouse);
        var ray = hv.Camera.ScreenRay(l.X, l.Y, hv.W, hv.H);
        var target = hv.Camera.Target;
        float reach = MathF.Min(MaxFlySpeed, 200f + hv.Camera.Distance);
        float best = float.MaxValue; OccLayerMap? bestMap = null; int bestIdx = -1; bool bestBox = true;
        foreach (var m in occLayer)
        {
            if (mapDocs.ContainsKey(m.Name)) continue;
            var near = Vector3.Clamp(target, m.Min, m.Max);
            if (new Vector2(near.X - target.X, near.Y - target.Y).Length() > reach) continue;
            for (int i = 0; i < m.Boxes.Count; i++)
            {
                var b = m.Boxes[i];
                var inv = Quaternion.Conjugate(Quaternion.CreateFromAxisAngle(Vector3.UnitZ, b.Angle));
                // The ray is moved into the box's frame (centre at origin, heading undone) so the
                // test is against an axis-aligned box of half-size extents.
                var o = Vector3.Transform(ray.Origin - b.Center, inv);
                var d = Vector3.Transform(ray.Direction, inv);
                if (RayBox(o, d, -b.Size * 0.5f, b.Size * 0.5f, out float tb) && tb < best)
                    { best = tb; bestMap = m; bestIdx = i; bestBox = true; }
            }
            for (int i = 0; i < m.Models.Count; i++)
            {
                var md = m.Models[i];
                // Model triangles are already in world space, so the world ray is used as is; the
                // nearest hit over every map wins.
                for (int t = 0; t + 2 < md.Triangles.Length; t += 3)
                    if (RayTri(ray.Origin, ray.Direction,
                        md.Vertices[md.Triangles[t]], md.Vertices[md.Triangles[t + 1]], md.Vertices[md.Triangles[t + 2]], out float tt) && tt < best)
                        { best = tt; bestMap = m; bestIdx = i; bestBox = false; }
            }
        }
        if (bestMap == null) return false;
        var ymap = world.Find(bestMap.Name);
        if (ymap == null) return false;
        // Already open: select it. Not open: queue the map for loading and select the occluder once it is there.
        if (mapDocs.TryGetValue(ymap.Name, out var doc)) { SelectOccluder(doc, bestBox, bestIdx); return true; }
        // The click is remembered by map name, kind and index, because the scene object for it
        // exists only once the map is loaded.
        pendingOccluder = (ymap.Name, bestBox, bestIdx);
        mapPinned.Add(ymap.Name);
        if (!mapLoadQueue.Contains(ymap)) mapLoadQueue.Enqueue(ymap);
        SetStatus("Opening " + ymap.Name + " (occluders) for editing...");
        return true;
    }

    /// <summary>
    /// Selects the scene object of a document's box or model at index; an index past the list, or
    /// an occluder not yet spawned, leaves the selection as it was.
    /// </summary>
    void SelectOccluder(MapDocument doc, bool box, int index)
    {
        mapPinned.Add(doc.Name);
        // The index is used against the freshly opened document, so it matches only if the list
        // has the order the background index saw.
        object? list = box ? (index < doc.OccluderBoxes.Count ? doc.OccluderBoxes[index] : null)
                           : (index < doc.OccludeModels.Count ? doc.OccludeModels[index] : null);
        if (list == null || !occObj.TryGetValue(list, out int id)) return;
        var o = Scene.Find(id);
        if (o != null) o.Hidden = false;
        Selected.Clear(); Selected.Add(id); ActiveId = id;
        SelectionChanged();
        SetStatus("Occluder of " + doc.Name + " selected.");
    }

    /// <summary>
    /// Polled until the queued map is among the open documents, then selects the remembered
    /// occluder once and clears the request.
    /// </summary>
    void PumpPendingOccluder()
    {
        if (pendingOccluder is { } p && mapDocs.TryGetValue(p.Map, out var doc))
        {
            pendingOccluder = null;
            SelectOccluder(doc, p.Box, p.Index);
        }
    }

    /// <summary>
    /// Applies the ShowOccluders toggle to every occluder object.
    /// </summary>
    void ApplyOccluderVisibility()
    {
        foreach (var id in occOf.Keys)
        {
            var o = Scene.Find(id);
            // Selected occluders are skipped, so hiding the layer never hides what is being
            // edited.
            if (o != null && !Selected.Contains(id)) o.Hidden = !ShowOccluders;
        }
    }

    /// <summary>
    /// Ray against a triangle, Moeller-Trumbore.
    /// </summary>
    static bool RayTri(Vector3 o, Vector3 d, Vector3 a, Vector3 b, Vector3 c, out float t)
    {
        // t stays 0 on any miss.
        t = 0;
        var e1 = b - a;
        var e2 = c - a;
        var p = Vector3.Cross(d, e2);
        float det = Vector3.Dot(e1, p);
        // A near-zero determinant means the ray runs parallel to the triangle; the absolute value
        // lets hits count from either side.
        if (MathF.Abs(det) < 1e-9f) return false;
        float inv = 1f / det;
        var s = o - a;
        float u = Vector3.Dot(s, p) * inv;
        // u and v are barycentric weights; the hit is inside only when both are non-negative and
        // sum to at most 1.
        if (u < 0 || u > 1) return false;
        var q = Vector3.Cross(s, e1);
        float v = Vector3.Dot(d, q) * inv;
        if (v < 0 || u + v > 1) return false;
        t = Vector3.Dot(e2, q) * inv;
        // Only hits in front of the origin count; t is measured in lengths of d.
        return t > 0;
    }

}
