using System;
using System.Linq;
using System.Collections.Generic;
using System.IO;
using System.Numerics;
using WelreTo.Core.Mesh;
using WelreTo.Core.Scenes;
using WelreTo.Rendering;
using WelreTo.Core.Gta;
using WelreTo.Core.Gta.Map;
using WelreTo.Core.Addons;
using OneClick = WelreTo.Core.Mesh.SolrotixOneClick;

namespace WelreTo.Editor
{
    public sealed partial class EditorApp : IDisposable, IAddonHost
    {
        // -- sub-object API (Detach / Connect / Material / Extrude / Bevel / Inset)

        public void DetachFaces(bool asClone = false)
        {
            var o = Current; if (o == null) return;
            var detach = DetachSet(o);
            if (detach.Count == 0)
            {
                SetStatus(Level == SubObject.Polygon || Level == SubObject.Element
                    ? "Select polygons to detach."
                    : "Separate takes the faces whose points are all selected: none here.");
                return;
            }
            Do("Detach", () =>
            {
                // With asClone the faces are taken from a copy, so the source mesh keeps them;
                // otherwise they are removed from it.
                PolyMesh sub = asClone ? MeshOps.Detach(o.Mesh.Clone(), detach) : MeshOps.Detach(o.Mesh, detach);
                var part = Scene.Add(o.Name + "_detached", sub, o.Position, o.GtaType);
                // Position goes in through Scene.Add, while rotation and scale are copied here so
                // the part sits where it was.
                part.Rotation = o.Rotation; part.Scale = o.Scale;
                // The old face indices no longer match the mesh after the detach, so the selection
                // is cleared.
                SubSel(o).Clear();
                o.Touch();
            });
        }
        public void ExtrudeFaces(float h, bool byPoly) => DoMesh("Extrude", (o, m, s) =>
            MeshOps.ExtrudeFaces(m, s.Faces, h, byPoly));
        public void InsetFaces(float a, bool byPoly) => DoMesh("Inset", (o, m, s) =>
            MeshOps.InsetFaces(m, s.Faces, a, byPoly));
        public void BevelFaces(float h, float outline, bool byPoly) => DoMesh("Bevel", (o, m, s) =>
            MeshOps.BevelFaces(m, s.Faces, h, outline, byPoly));
        public void FlipFaces() => DoMesh("Flip", (o, m, s) =>
        {  // with nothing selected it flips the lot
            if (s.Faces.Count == 0) MeshOps.FlipAll(m); else MeshOps.FlipFaces(m, s.Faces);
        });

        public void Tessellate() => DoMesh("Tessellate", (o, m, s) =>
        {
            var added = MeshOps.Tessellate(m, s.Faces.Count > 0 ? s.Faces : null);
            // The selection is only replaced when there was one; tessellating the whole mesh
            // leaves it empty.
            if (s.Faces.Count > 0) s.Faces = added;    // the new faces carry the selection on
        });

        public void Cap() => DoMesh("Cap", (o, m, s) =>
        {
            var subset = Level == SubObject.Border || Level == SubObject.Edge
                ? s.VerticesOf(m, Level) : null;       // other modes cap the whole mesh
            // An empty border or edge selection falls back to capping every open border rather
            // than capping nothing.
            var caps = MeshOps.CapBorders(m, subset is { Count: > 0 } ? subset : null);
            SetStatus(caps.Count > 0 ? $"Capped {caps.Count} hole(s)" : "No open border to cap");
        });

        // Runs the one-click conversion on every selected model as one undo step and writes a
        // summary per model. With no model selected it only says so on the status line.
        public void SolrotixOneClick(float angle = 42f)
        {
            var objs = SelObjects().Where(o => o.Mesh != null && o.Mesh.Faces.Count > 0).ToList();
            if (objs.Count == 0) { SetStatus("Select one or more models."); return; }
            // The totals are filled inside the undo action and read after Do returns for the
            // status line.
            int merged = 0, quads = 0;
            Do("Solrotix One Click", () =>
            {
                foreach (var o in objs)
                {
                    var s = OneClick.Convert(o.Mesh, angle);
                    merged += s.VerticesMerged; quads += s.QuadsCreated;
                    // The summary goes to the project folder, else the scene's folder, else an
                    // empty path.
                    string matDir = (Scene.Gta.OutputFolder is { Length: > 0 } pd ? pd : null) ?? (Path.GetDirectoryName(Scene.Path) ?? "");
                    OneClick.WriteSummary(matDir, o.Name, angle, s);
                    o.Touch();
                }
            });
            SetStatus($"Solrotix One Click: {objs.Count} model(s), {merged} vertices merged, " +
                      $"{quads} quads, auto smooth {angle:0}°");
        }

        public void Weld(float threshold) => DoMesh("Weld", (o, m, s) =>
        {
            // With no vertices selected the weld covers the whole mesh; the selection is cleared
            // afterwards because welding changes vertex indices.
            int n = MeshOps.WeldByDistance(m, threshold, s.Verts.Count > 0 ? s.Verts : null);
            s.Clear(); SetStatus($"Welded {n} vertices");
        });
        public void Collapse() => DoMesh("Collapse", (o, m, s) => { MeshOps.Collapse(m, s.VerticesOf(m, Level)); s.Clear(); });

        // Keeps the mesh and selection from before the Connect, so the segment count can be
        // changed afterwards in the Adjust Last Operation panel.
        public void ConnectEdges()
        {
            var o = Current; if (o == null) return;
            // The clone and selection copy are taken before DoMesh edits the mesh, so the panel
            // can replay Connect from this state with another segment count.
            var baseMesh = o.Mesh.Clone();
            var baseSel = SubSel(o).Clone();
            DoMesh("Connect", (oo, m, s) =>
            {
                // In Polygon mode an empty edge set is passed, so MeshOps decides what to connect
                // from the mesh alone.
                var edges = Level == SubObject.Polygon ? new HashSet<EdgeKey>() : s.Edges;
                var added = MeshOps.ConnectEdges(m, edges, connectSegments);
                s.Edges = added;
                SetStatus($"Connected {added.Count} edge(s) - Segments in the Adjust Last Operation panel (F9)");
            });
            // Only an edge-based connect with a non-empty starting selection is kept for
            // adjustment; the polygon-level call passes an empty edge set.
            if (Level != SubObject.Polygon && baseSel.Edges.Count > 0)
                lastMeshOp = new LastMeshOp { Kind = ModalKind.Connect, Obj = o, BaseMesh = baseMesh, BaseSel = baseSel, Segments = connectSegments, Version = o.Version };
        }
        public void RemoveEdges(bool withVerts) => DoMesh("Remove Edges", (o, m, s) =>
        {
            MeshOps.RemoveEdges(m, s.Edges, withVerts); s.Edges.Clear();
        });
        /// <summary>
        /// Each selected edge grows to its full loop; the set removes edges reached from more than
        /// one start.
        /// </summary>
        public void Loop() { var o = Current; if (o == null) return; var s = SubSel(o);
            s.Edges = s.Edges.SelectMany(e => MeshOps.EdgeLoop(o.Mesh, e)).ToHashSet(); }
        /// <summary>
        /// As with Loop, the rings of all selected edges are merged into one set.
        /// </summary>
        public void Ring() { var o = Current; if (o == null) return; var s = SubSel(o);
            s.Edges = s.Edges.SelectMany(e => MeshOps.EdgeRing(o.Mesh, e)).ToHashSet(); }

        // Two selections are the same if they hold the same sub objects.
        static bool SameSel(PolySelection a, PolySelection b) =>
            a.Faces.SetEquals(b.Faces) && a.Edges.SetEquals(b.Edges) && a.Verts.SetEquals(b.Verts);
        public void Grow()
        {
            var o = Current; if (o == null) return;
            var s = SubSel(o);
            var before = s.Clone();
            switch (Level)
            {
                case SubObject.Vertex:  s.Verts = MeshSelect.GrowVerts(o.Mesh, s.Verts); break;
                case SubObject.Edge:
                case SubObject.Border:  s.Edges = MeshSelect.GrowEdges(o.Mesh, s.Edges); break;
                default:                s.Faces = MeshSelect.GrowFaces(o.Mesh, s.Faces); break;
            }
            // Keep the pre-grow selection so Shrink can return exactly. A fresh selection
            // (new object or version, or one Grow never made) starts new steps.
            if (growSteps.Count > 0)
            {
                var top = growSteps[^1];
                // A step only continues the chain when it is the same object, mesh version and
                // level and this grow started from exactly what the last grow produced; anything
                // else means the selection was changed elsewhere, so older steps could restore a
                // stale selection.
                if (top.objId != o.Id || top.version != o.Version
                    || top.level != Level || !SameSel(top.after, before)) growSteps.Clear();
            }
            growSteps.Add((o.Id, o.Version, Level, before, s.Clone()));
        }

        // Undoing a grow is the matching shrink: pop the step Grow recorded and restore it.
        // Without a step (a selection coming from Select By Material, Invert, ...) the ring
        // is dropped instead.
        public void Shrink()
        {
            var o = Current; if (o == null) return;
            var s = SubSel(o);
            if (growSteps.Count > 0)
            {
                var top = growSteps[^1];
                // Every field must match, including the mesh version, otherwise popping would
                // restore indices from a mesh that has since been edited.
                if (top.objId == o.Id && top.version == o.Version
                    && top.level == Level && SameSel(top.after, s))
                {
                    // Copies are taken so later edits to the live selection cannot reach into the
                    // recorded step.
                    growSteps.RemoveAt(growSteps.Count - 1);
                    s.Faces = new HashSet<int>(top.before.Faces);
                    s.Edges = new HashSet<EdgeKey>(top.before.Edges);
                    s.Verts = new HashSet<int>(top.before.Verts);
                    return;
                }
            }
            // Once a plain shrink runs, the recorded grow chain no longer describes the selection,
            // so it is dropped whole.
            growSteps.Clear();
            switch (Level)
            {
                case SubObject.Vertex: s.Verts = MeshSelect.ShrinkVerts(o.Mesh, s.Verts); break;
                case SubObject.Edge:
                case SubObject.Border: s.Edges = MeshSelect.ShrinkEdges(o.Mesh, s.Edges); break;
                default:               s.Faces = MeshSelect.ShrinkFaces(o.Mesh, s.Faces); break;
            }
        }
        public void AssignMaterial(int matId)
        {
            var o = Current;
            if ((Level == SubObject.Polygon || Level == SubObject.Element) && o != null)
                DoMesh("Set Material", (oo, m, s) =>
                    MeshOps.SetMaterial(m, s.Faces.Count > 0 ? s.Faces : Enumerable.Range(0, m.Faces.Count), matId));
            else
            { var objs = SelObjects().ToList(); if (objs.Count == 0) { SetStatus("Select objects or polygons to assign the material."); return; }
              Do("Assign Material", () => { foreach (var oo in objs) { oo.Mesh.SetAllMaterial(matId); oo.Touch(); } });
              SetStatus($"Assigned {Scene.Material(matId).Name} to {objs.Count} object(s)"); }
        }

        // Material Editor drop on the viewport: 3ds-max-style. Dropped onto a face -> on that face only
        // (or its selected polygons when Polygon mode has some); onto an object -> on every face of it.
        public bool DropMaterial(Viewport vp, Vector2 screen, int matId)
        {
            if (vp == null || !Scene.Materials.Any(x => x.Id == matId)) return false;
            var ray = RayAt(vp, screen);
            var cur = Current;
            string name = Scene.Material(matId).Name;
            if ((Level == SubObject.Polygon || Level == SubObject.Element) && cur != null)
            {
                var hit = Picking.PickFace(cur, ref ray);
                if (hit.HasValue && hit.Value.Face >= 0)
                {
                    var s = SubSel(cur);
                    // A drop on a face inside the selection colours the whole selection; on any
                    // other face, only that face.
                    var faces = s.Faces.Contains(hit.Value.Face) ? new HashSet<int>(s.Faces) : new HashSet<int> { hit.Value.Face };
                    Do("Drop Material", () => { MeshOps.SetMaterial(cur.Mesh, faces, matId); cur.Touch(); });
                    SetStatus($"{name} on {faces.Count} face(s) of {cur.Name}");
                    return true;
                }
            }
            // Hidden and frozen objects are skipped, and in map mode so is any object found in
            // entOf.
            var p = Picking.PickNearest(Scene.Objects, ref ray, o => o.Hidden || o.Frozen || (MapMode && entOf.ContainsKey(o.Id)));
            if (p == null || p.Value.Object == null) { SetStatus("Drop the material on an object (or on a face in Polygon mode)."); return false; }
            var obj = p.Value.Object;
            Do("Drop Material", () => { obj.Mesh.SetAllMaterial(matId); obj.Touch(); });
            SetStatus($"{name} on {obj.Name}");
            return true;
        }

        // 3ds max "Select By Material": the faces using the id become the polygon selection.
        public void SelectByMaterial(int matId)
        {
            var o = Current; if (o == null) return;
            // The level is switched first so the faces written below are the selection that shows
            // and acts.
            Level = SubObject.Polygon;
            SubSel(o).Faces = MeshSelect.FacesByMaterial(o.Mesh, matId);
        }

        // Faces a smoothing command acts on: the selected polygons, else every face of the object.
        IEnumerable<int> FacesInScope(SceneObject o) =>
            Level is SubObject.Polygon or SubObject.Element && SubSel(o).Faces.Count > 0 ? SubSel(o).Faces
            : Enumerable.Range(0, o.Mesh.Faces.Count);
        public void ToggleSmoothing(int bit)
        {
            var o = Current; if (o == null) return;
            var faces = FacesInScope(o).ToList();
            // The bit is switched on for the scope unless every face already has it, in which case
            // it is switched off. The faces are gathered before DoMesh, so the scope reflects the
            // selection at call time.
            bool allOn = faces.All(f => (o.Mesh.Faces[f].Smooth & (1u << bit)) != 0);
            DoMesh("Smoothing Group", (oo, m, s) => MeshOps.SetSmoothing(m, faces, 1u << bit, !allOn));
        }
        public void AutoSmooth(float angle)
        {
            var o = Current; if (o == null) return;
            var faces = FacesInScope(o).ToHashSet();
            DoMesh("Auto Smooth", (oo, m, s) => MeshOps.AutoSmooth(m, faces, angle));
        }
        public void ClearSmoothing()
        {
            var o = Current; if (o == null) return;
            var faces = FacesInScope(o).ToList();
            DoMesh("Clear Smoothing", (oo, m, s) => MeshOps.ClearSmoothing(m, faces));
        }

        // Paints the sub-object selection, or every selected object whole in Object mode.
        public void PaintVertexColour(Vector4 c)
        {
            if (Current != null && Level != SubObject.Object)
                DoMesh("Vertex Paint", (o, m, s) =>
                {
                    if (Level == SubObject.Vertex) MeshOps.SetVertexColour(m, s.Verts, c);
                    else if (Level is SubObject.Edge or SubObject.Border)
                        MeshOps.SetVertexColour(m, s.VerticesOf(m, Level), c);
                    else MeshOps.SetFaceColour(m, s.Faces, c);
                });
            else
            { var objs = SelObjects().ToList(); if (objs.Count == 0) { SetStatus("Select something to paint."); return; }
              Do("Vertex Paint", () => { foreach (var o in objs) { o.Mesh.SetAllColour(c); o.Touch(); } }); }
        }
        // Box map: the selected polygons if there are any, else every selected object.
        // worldSpace projects along the world axes (object placement baked in) instead of the object's own.
        public void BoxMap(float tile, bool worldSpace)
        {
            var o = Current;
            // Selected polygons take precedence; without any, each selected object is mapped
            // whole, and with none selected nothing changes.
            if (o != null && (Level == SubObject.Polygon || Level == SubObject.Element) && SubSel(o).Faces.Count > 0)
                DoMesh("UVW Box Map", (oo, m, s) => MeshOps.BoxMap(m, s.Faces, tile, worldSpace ? oo.World : (Matrix4x4?)null));
            else { var objs = SelObjects().ToList();
                // In world space each object's own World matrix is used, so objects that share a
                // placement share the projection.
                Do("UVW Box Map", () => { foreach (var o2 in objs) { MeshOps.BoxMap(o2.Mesh, null, tile, worldSpace ? o2.World : null); o2.Touch(); } }); }
        }

        // 3ds Max Tools > Hide Unselected: flag everything outside the current selection as hidden.
        // The selected objects' descendants and ancestors stay visible with them.
        public void HideUnselected()
        {
            var keep = new HashSet<int>();
            void addTree(SceneObject o)
            {
                keep.Add(o.Id);
                foreach (var d in Scene.Descendants(o)) keep.Add(d.Id);
                // The walk stops at the first ancestor already kept, since its own ancestors were
                // added when it was.
                for (var p = Scene.Parent(o); p != null && keep.Add(p.Id); p = Scene.Parent(p)) { }
            }
            foreach (var o in SelObjects()) addTree(o);
            // Hide only sets flags; kept objects that were already hidden stay hidden.
            foreach (var o in Scene.Objects) if (!keep.Contains(o.Id)) o.Hidden = true;
        }
    }
}
