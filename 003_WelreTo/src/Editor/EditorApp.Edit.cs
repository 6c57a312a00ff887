using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using WelreTo.Core.Mesh;
using WelreTo.Core.Scenes;

namespace WelreTo.Editor;

public sealed partial class EditorApp
{
    /// <summary>JOIN: combine two or more visible meshes into the active one. With a Mesh active, the other meshes are appended to it. With an Interior or a Drawable active, its first visible mesh descendant receives them, or a new collision (for a Drawable a new mesh) is made when it has none; a Drawable the join empties is removed. Hidden objects are left out.</summary>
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
        // A Drawable node is joined into like an interior, but an empty one gets a new mesh.
        bool node = active.GtaType is GtaObjectType.Interior or GtaObjectType.Drawable;
        SceneObject? target = IsMeshObj(active) && !active.Hidden ? active
            : node ? Scene.Descendants(active).FirstOrDefault(d => IsMeshObj(d) && !d.Hidden) : null;
        bool newTarget = target is null && node; // empty interior: a fresh collision mesh becomes the target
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
                bool drawable = active.GtaType == GtaObjectType.Drawable;
                target = Scene.Add(others[0].Name, new PolyMesh(), active.Position, drawable ? GtaObjectType.Mesh : GtaObjectType.Collision); Scene.SetParent(target, active);
                if (!drawable) others.RemoveAt(0);
                touchedNodes.Add(target.Id);
                touchedNodes.Add(active.Id);
            }
            foreach (var o in others)
            {
                // The other mesh is brought into the target's space and appended; its faces keep
                // their material, UVs, colours and flags.
                Matrix4x4.Invert(target.World, out var inv);
                var m = o.Mesh.Clone(); m.Transform(o.World * inv);
                target.Mesh.Append(m);
                if (o.GtaType == GtaObjectType.Collision) target.GtaType = GtaObjectType.Collision;
                // Root objects hand their children to the target before removal, so those children
                // are not deleted along with it.
                if (IsGtaRoot(o.GtaType))
                {
                    var kr = Scene.Children(o).ToList();
                    foreach (var k in kr) Scene.SetParent(k, target); // grandchildren keep their parent
                    touchedNodes.UnionWith(kr.Select(k => k.Id));
                }
                var from = Scene.Parent(o);
                Scene.RemoveObjects(x => x == o); // deleting the object unlinks it from its parent
                // A Drawable whose last part joined away goes too.
                if (from is { GtaType: GtaObjectType.Drawable } && from != active && !Scene.Children(from).Any()) Scene.RemoveObjects(x => x == from);
            }
            target.Mesh.RemoveUnusedVertices(); target.Touch();
            Selected.Clear(); Selected.Add(target.Id); ActiveId = target.Id;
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
