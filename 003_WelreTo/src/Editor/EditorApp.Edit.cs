using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using WelreTo.Core.Mesh;
using WelreTo.Core.Scenes;

namespace WelreTo.Editor;

public sealed partial class EditorApp
{
    /// <summary>JOIN: combine two or more visible meshes into the active one. With a Mesh active, the other meshes are appended to it. With an Interior active, its first visible mesh descendant receives them, or a new collision is made when it has none. Hidden objects are left out.</summary>
    public void JoinSelected() {
        // Falls back to the first selected object when nothing is active, so a plain
        // multi-selection still has a receiver.
        var active = Current ?? SelObjects().FirstOrDefault();
        if (active is null)
        {
            SetStatus("Select two or more objects to join (the active one receives them).");
            return;
        }
        var objs = new List<SceneObject>();
        foreach (var o in SelObjects())
            foreach (var m in JoinMeshes(o)) if (!objs.Contains(m)) objs.Add(m);
        // Counted only for the status message; JoinMeshes decides what is actually gathered.
        int hidden = SelObjects().Count(o => o.Hidden && IsMeshObj(o)); // skipped-because-hidden ones
        SceneObject? target = IsMeshObj(active) && !active.Hidden ? active
            : active.GtaType == GtaObjectType.Interior ? Scene.Descendants(active).FirstOrDefault(d => IsMeshObj(d) && !d.Hidden) : null;
        bool newTarget = target is null && active.GtaType == GtaObjectType.Interior; // empty interior: a fresh collision mesh becomes the target
        // With no receiver and no interior, the first gathered mesh becomes the target and the
        // rest join it.
        target ??= newTarget ? null : objs.FirstOrDefault();
        // Reference comparison keeps the target out of its own append list, so it is never merged
        // into itself.
        var others = objs.Where(o => !ReferenceEquals(o, target)).ToList();
        if (target is null && !newTarget || others.Count == 0 || (newTarget && others.Count < 1))
        {
            SetStatus("Select two or more visible meshes to join (the active one receives them).");
            return;
        }
        var touchedNodes = new HashSet<int>(); // prints the new collisions touch (their old parents too)
        Do("Join", () =>
        {
            if (target is null) // Empty / Interior active: adopt the left-out mesh as a collision
            {
                // Inside the undo step so that creating the collision is undone together with the
                // join.
                target = Scene.NewCollision(active, others[0].Name);
                others.RemoveAt(0);
                touchedNodes.Add(target.Id);
                touchedNodes.Add(active.Id);
            }
            foreach (var o in others)
            {
                // vOff is the target's vertex count before appending; e.g. a target with 120
                // vertices maps the other mesh's vertex 0 to 120.
                var m = o.Mesh; int start = target.Mesh.Verts.Count, vOff = start; var w = o.World;
                // Positions are baked by the other object's world matrix only, so they stay
                // correct only while the target sits at identity.
                foreach (var v in m.Verts) target.Mesh.Verts.Add(new Vert { Position = Vector3.Transform(v.Position, w), UvBase = v.UvBase, Uv2Base = v.Uv2Base, Weights = v.Weights });
                foreach (var f in m.Faces)
                {
                    target.Mesh.Faces.Add(new Face
                    {
                        Indices = f.Indices.Select(i => i + vOff).ToArray(), UvRefs = [.. f.UvRefs], Uv2Refs = [.. f.Uv2Refs], VertexColor = [.. f.VertexColor],
                        Material = f.Material, SmoothVertex = [.. f.SmoothVertex], Double = f.Double, SelfIllum = f.SelfIllum, TwoSided = f.TwoSided, NoCollision = f.NoCollision, FaceLit = f.FaceLit,
                    });
                }
                if (o.GtaType == GtaObjectType.Collision)
                {
                    Convert(target, GtaObjectType.Collision); target.Period = Math.Max(target.Period, o.Period);
                    target.Collision ??= new Coll(); var d = o.Collision ?? new Coll();
                    // Every vertex-indexed record is shifted by vOff so it still points at the
                    // same vertex after the append.
                    d.Surfaces = d.Surfaces.Select(s => s with { V1 = s.V1 + vOff, V2 = s.V2 + vOff, V3 = s.V3 + vOff, SurfId = s.SurfId + vOff }).ToList();
                    d.Lights = d.Lights.Select(l => l with { Head = l.Head with { VertPA = l.Head.VertPA + vOff } }).ToList();
                    d.Lines = [.. d.Lines.Select(l => (l.A + vOff, l.B + vOff))];
                    d.Flags = new Dictionary<(int, int), int>(d.Flags.ToDictionary(kv => (kv.Key.A + vOff, kv.Key.B + vOff), kv => kv.Value));
                    // Cached vertices would hold the old numbering, so they are dropped and
                    // rebuilt when saving.
                    d.Vertices = null; // indices changed: regenerate on save (doors' double-sided flags carry the rest)
                    target.Collision.Surfaces.AddRange(d.Surfaces); target.Collision.Lines.AddRange(d.Lines);
                    foreach (var (k, v) in d.Flags) target.Collision.Flags[k] = v; target.Collision.Lights.AddRange(d.Lights);
                    // Pads the light's subset list with empty entries until SubgroupId is a valid
                    // index into it.
                    foreach (var l in d.Lights) while (FlagStore.LightSubsets(target.Collision, l.LightId).Count <= l.SubgroupId) FlagStore.LightSubsets(target.Collision, l.LightId).Add("");
                }
                else
                {
                    Convert(target, GtaObjectType.Mesh); target.Period = Math.Max(target.Period, o.Period);
                    target.Entity ??= new Ent(); var e = o.Entity ?? new Ent();
                    foreach (var k in e.Colors) target.Entity.Colors.Add((k.V1 + vOff, k.V2 + vOff, k.Rgba));
                }
                // Root objects hand their children to the target before removal, so those children
                // are not deleted along with it.
                if (IsGtaRoot(o.GtaType))
                {
                    var kr = Scene.Children(o);
                    foreach (var k in kr) k.Parent = target; // grandchildren keep their parent
                    DetachBoneChildren(kr, target); // rig-typed parties of a joined high-lod re-base instead of following
                    touchedNodes.UnionWith(kr.Select(k => k.Id));
                    o.Entity = null; o.Light = null; o.Collision = null; // the empty part turns into a plain bone
                }
                else Detach(o); // deleting the object unlinks it from its parent
                Scene.Remove(o);
            }
            // Removing an empty set still runs the vertex cleanup pass before normals and caches
            // are recalculated.
            target.Mesh.RemoveVertices([], out _); target.Mesh.Recalculate(); target.Touch();
            selection.Clear(); selection.Add(target.Id); Selected.Clear(); Touch();
        });
        SelectionChanged();
        // others.Count reflects the list after a new collision took the first entry, so that mesh
        // is not counted.
        SetStatus($"Joined {others.Count} mesh(es) into {target.Name}" + (hidden > 0 ? $" ({hidden} hidden left out)" : ""));
    }

    /// <summary>RECALCULATE NORMALS: point every face outward (selected faces only in face mode, inside flips that).</summary>
    public void RecalcNormals(bool inside)
    {
        if (Current is null) return;
        // Face or material mode with a face selection limits the pass to those faces; otherwise
        // null means the whole mesh.
        var only = Level is SubObject.Face or SubObject.Material && SubSel(Current).Faces.Count > 0 ? new HashSet<int>(SubSel(Current).Faces) : null;
        DoMesh(inside ? "Recalculate Inside" : "Recalculate Outside", (_, m, _) => SetStatus($"Normals recalculated ({MeshOps.RecalcNormals(m, only, inside)} face(s) flipped)"));
    }

    /// <summary>MAKE FACE: a face from the selected vertices; if the selected edges form a border hole it's capped instead</summary>
    public void MakeFace()
    {
        if (Current is null || Level == SubObject.Object) return;
        DoMesh("Make Face", (_, m, s) =>
        {
            var vs = s.VerticesOf(m, Level);
            // Capping is tried only when every selected edge lies on an open border; otherwise a
            // single face is made.
            if (Level is SubObject.Edge or SubObject.Border && vs.Count > 3 && s.Edges.All(e => MeshOps.BorderEdges(m).Contains(e)))
            {
                var faces = MeshOps.CapBorders(m, vs);
                // The hole fill has no fallback once it succeeds, so no extra face is created on
                // top of the cap.
                if (faces.Count > 0) { SetStatus($"Filled {faces.Count} hole(s)"); return; }
            }
            // A negative index means the vertices were too few or collinear.
            int f = MeshOps.MakeFace(m, vs);
            if (f < 0) { SetStatus("Select 3 or more vertices that are not in a line."); return; }
            // The new face becomes the face selection so it can be edited straight away.
            if (Level is SubObject.Face or SubObject.Material) s.Faces = [f];
            SetStatus("Face created");
        });
    }

    /// <summary>CLEAR LOCATION / ROTATION / SCALE in object mode: resets the transform of each selected object.</summary>
    public void ClearTransform(int what)
    {
        if (Level != SubObject.Object) return;
        var objs = SelObjects().ToList();
        if (objs.Count == 0) return;
        // 0 clears location, 1 rotation, and any other value clears scale.
        Do(what == 0 ? "Clear Location" : what == 1 ? "Clear Rotation" : "Clear Scale", () =>
        {
            foreach (var o in objs)
            {
                if (what == 0) o.Position = Vector3.Zero;
                else if (what == 1) o.Rotation = Quaternion.Identity;
                else o.Scale = Vector3.One;
            }
        });
    }

    /// <summary>SHIFT+D: duplicate the selection and drag the copies with the mouse</summary>
    public void DuplicateAndGrab(bool linked = false)
    {
        if (Level != SubObject.Object) { SetStatus("Duplicate works in object mode (Tab)."); return; }
        if (Selected.Count == 0) return;
        CloneSelection(linked);
        // The Select tool is set first so the translate modal is not combined with another tool's
        // drag.
        Tool = Tool.Select;
        BeginModal(ModalKind.Translate);
    }

    /// <summary>APPLY ALL TRANSFORMS: bake every object's world transform into its mesh and reset the transforms to identity. Shared meshes are unshared first.</summary>
    public void ApplyAllTransforms()
    {
        var objs = SelObjects().ToList();
        if (objs.Count == 0) return;
        Do("Apply All Transforms", () =>
        {
            // Must run before baking; otherwise a mesh shared by two objects would be transformed
            // twice.
            UniqueBeforeBake(objs);
            foreach (var o in objs)
            {
                o.Mesh.Transform(o.World);
                o.Position = Vector3.Zero; o.Rotation = Quaternion.Identity; o.Scale = Vector3.One;
                o.Touch();
            }
        });
    }

    /// <summary>ORIGIN TO 3D CURSOR: move each selected object's pivot to the cursor; a mesh shared by several objects is moved once.</summary>
    public void OriginToCursor()
    {
        var objs = SelObjects().ToList();
        if (objs.Count == 0) return;
        Do("Origin to 3D Cursor", () =>
        {
            // Reference equality counts a mesh once even when several objects share it, so its
            // pivot is not moved twice.
            var seen = new HashSet<PolyMesh>(ReferenceEqualityComparer.Instance);
            foreach (var o in objs)
                if (seen.Add(o.Mesh))
                {
                    // The cursor is mapped into this object's local space, the frame
                    // MovePivotLocal takes.
                    Matrix4x4.Invert(o.World, out var inv);
                    Scene.MovePivotLocal(o, Vector3.Transform(Cursor3D, inv));
                }
        });
    }
}
