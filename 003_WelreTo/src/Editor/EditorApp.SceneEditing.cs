using System.Numerics;
using WelreTo.Core.Addons;
using WelreTo.Core.Scenes;
using WelreTo.Core.Mesh;
using ImGuiNET;

namespace WelreTo.Editor;

public sealed partial class EditorApp : IDisposable, IAddonHost
{
    // --- selection ---

    private void DoMesh(string name, Action<SceneObject, PolyMesh, PolySelection> action)
    {
        // DoMesh needs exactly one active object; with none it reports and stacks no undo entry.
        var o = Current;
        if (o == null) { SetStatus("Select one object first."); return; }
        // Operations that should keep a closed solid closed are taken back
        // when they leave holes in it.
        bool guard = KeepsSolidsClosed.Contains(name) && o.Mesh.Faces.Count <= 200000
                     && o.Mesh.IsClosedManifold(out _);
        // Set inside the undo step and read after it, because the step can only be taken back once
        // it has been pushed onto the stack.
        var after_ = false;
        Do(name, () => { var sel = SubSel(o); action(o, o.Mesh, sel); o.Mesh.Validate(); sel.Sanitise(o.Mesh); o.Touch();
                         after_ = guard && !o.Mesh.IsClosedManifold(out _); });
        // PopLast drops the entry just pushed and hands back the scene before it, so a cancelled
        // edit leaves nothing to redo.
        if (after_) { var s = Undo.PopLast(Scene); if (s != null) { Scene = s; AfterSceneSwap();
                      SetStatus(name + " cancelled: on this shape it would have left holes in the mesh. Try it on fewer edges / faces at once.");} }
    }

    public void DoUndo()
    {
        // A pending selection-only change is undone first; scene history is touched only when
        // there is none.
        if (UndoSelection()) return;
        var which = Undo.UndoName;
        var t = Undo.Undo(Scene);
        if (t == null) { SetStatus("Nothing to undo"); return; }
        // The redo side of the selection history is cleared here but not in DoRedo; the swapped
        // scene then becomes the new selection baseline.
        Scene = t; AfterSceneSwap(); selRedo.Clear(); ResetSelectionBaseline(); SetStatus("Undo " + which);
    }
    public void DoRedo()
    {
        if (RedoSelection()) return;
        var which = Undo.RedoName;
        var t = Undo.Redo(Scene);
        if (t == null) { SetStatus("Nothing to redo"); return; }
        Scene = t; AfterSceneSwap(); ResetSelectionBaseline(); SetStatus("Redo " + which);
    }

    private void AfterSceneSwap()
    {
        // Ids that no longer exist in the swapped scene are dropped, so selection never points at
        // a missing object.
        Selected.RemoveWhere(id => Scene.Find(id) == null);
        foreach (var id in subSel.Keys.ToList())
        {
            var o = Scene.Find(id);
            // Sub-object selections are trimmed to the restored mesh, whose vertex, edge or face
            // counts may differ from the old ones.
            if (o == null) subSel.Remove(id); else subSel[id].Sanitise(o.Mesh);
        }
        SelectionChanged();
        Dirty = true;
        // In map mode the map's own state has to follow the swapped scene.
        if (MapMode) MapAfterSceneSwap();
    }

    // --- object ops ---

    public SceneObject AddObject(string baseName, PolyMesh mesh, Vector3 pos,
                                 GtaObjectType type = GtaObjectType.None, Quaternion? rot = null)
    {
        // Assigned inside the undo step so the object can be reached once Do returns; the null
        // checks below cover a step that never ran.
        SceneObject? created = null;
        Do("Create " + baseName, () =>
        {
            created = Scene.Add(baseName, mesh, pos, type);
            // A reused id may still have a stale sub-object selection from an earlier object.
            subSel.Remove(created.Id);
            ActiveId = created.Id;
            if (rot != null) created.Rotation = rot.Value;
            Selected.Clear(); Selected.Add(created.Id);
            Level = SubObject.Object;
        });
        // A map is still a scene underneath; a new object is added to its
        // document the same way an edit is.
        if (created != null) MapAdopt(created);
        if (created != null) SetStatus("Created " + created.Name);
        // The null-forgiving return assumes Do always runs its action.
        return created!;
    }

    public void DeleteSelection()
    {
        var cur = Current;
        if (Level != SubObject.Object && cur != null)
        {
            // Deleting the last polygons leaves an empty object; that goes too.
            long before_ = Undo.LastStamp;
            switch (Level)
            {
                case SubObject.Vertex: DoMesh("Delete Vertices", (o,m,s) => { MeshOps.DeleteVertices(m, s.Verts); s.Clear(); }); break;
                case SubObject.Edge:
                case SubObject.Border: RemoveEdges(false); break;
                default: DoMesh("Delete Polygons", (o, m, s) => { MeshOps.DeleteFaces(m, s.Faces, true); s.Clear(); }); break;
            }
            // cur is kept from before the switch, so this checks the object the delete ran on even
            // if Current has changed.
            if (cur.Mesh.Faces.Count == 0)
            {
                // The delete already stacked an entry, so the emptied object is
                // removed under it: one Ctrl + Z brings back both.
                if (Undo.LastStamp != before_) { Scene.RemoveObjects(o => o == cur); Selected.Remove(cur.Id); SelectionChanged(); Dirty = true; }
                else Do("Delete empty object", () => { Scene.RemoveObjects(o => o == cur); Selected.Remove(cur.Id); SelectionChanged(); });
            }
        }
        else if (Selected.Count > 0)
        {
            // The ids are recorded for the map before the undo step removes the objects.
            if (MapMode) mapDeleted.UnionWith(Selected);
            Do("Delete", () => { int n = Scene.Objects.Count; Scene.RemoveObjects(o => Selected.Contains(o.Id)); n -= Scene.Objects.Count; Selected.Clear(); Level = SubObject.Object; ActiveId = 0;
                                 // Level and ActiveId are reset because the deleted objects may
                                 // include the active one.
                                 SetStatus(n > 0 ? $"Deleted {n} object(s)" : "Nothing selected to delete"); AfterSceneSwap(); });
        }
    }

    // --- clone without copying geometry ---

    // What shift + move does below the Object level:
    //   Vertex: the polygons whose corners all sit in the selection are copied
    //           in place and the selection moves to the copy's corners. If no
    //           polygon is held whole, nothing is copied.
    //   Edge or Border: the selected edges are pulled out as a strip and the
    //           selection moves to the new edges.
    //   Polygon / Element: the selected faces are copied in place and the copy
    //           becomes the selection.
    public bool SubShiftClone()
    {
        var o = Current;
        if (o == null || Level == SubObject.Object) return false;
        var s = SubSel(o);
        // Set inside the step; a case that copies nothing leaves ok false.
        bool ok = false; string what = "";
        Do("Shift clone", () =>
        {
            var m = o.Mesh;
            switch (Level)
            {
                case SubObject.Poly: case SubObject.Element:
                    if (s.Faces.Count > 0)
                    {
                        // Copied in the same place: the copy becomes the selection.
                        var made = MeshOps.CloneFaces(m, s.Faces);
                        // The copies replace the selection, so a following move drags the copy and
                        // leaves the original where it was.
                        s.Faces = made.ToHashSet(); ok = made.Count > 0; what = $"{made.Count} face(s) copied";
                    }
                    break;

                case SubObject.Edge: case SubObject.Border:
                    if (s.Edges.Count > 0)
                    {
                        var kept = MeshOps.CloneEdgesAsStrip(m, s.Edges);
                        s.Edges = kept; ok = kept.Count > 0; what = $"{kept.Count} edge(s) pulled out";
                    }
                    break;

                case SubObject.Vertex:
                    // The polygons whose corners are all in the selection are
                    // copied, and the selection moves to the new corners.
                    if (s.Verts.Count > 0)
                    {
                        var faces = MeshOps.FacesInside(m, s.Verts);
                        if (faces.Count > 0)
                        {
                            var made = MeshOps.CloneFaces(m, faces);
                            // Every corner of the new faces is selected, including corners shared
                            // with other copied faces.
                            s.Verts = made.SelectMany(fi => m.Faces[fi].V).ToHashSet();
                            ok = true; what = $"{made.Count} face(s) copied";
                        }
                    }
                    break;
            }
            // When nothing was copied the mesh is not validated or touched; the empty entry is
            // dropped below.
            if (!ok) return;
            m.Validate(); s.Sanitise(m); o.Touch();
        });
        // Do has already pushed an entry even when nothing was copied, so DropLast removes it to
        // keep a no-op out of history.
        if (!ok) { Undo.DropLast(); SetStatus(Level == SubObject.Vertex
            ? "Shift + move on vertices copies the faces they fully hold: none here, the vertices just move."
            : "Nothing selected to copy."); return false; }
        SetStatus("Shift clone: " + what + ", move the copy.");
        return true;
    }

    public void CloneSelection(bool? instance = null)
    {
        if (Selected.Count == 0 || Level != SubObject.Object) return;
        bool inst = instance ?? CloneAsInstance;
        var news = new List<int>();
        // The map from original to copy is rebuilt on every call; FinishShiftClone and
        // CancelShiftClone read only the latest batch.
        lastCloneMap.Clear();
        lastCloneInstance = inst;
        Do(inst ? "Instance" : "Clone", () =>
        {
            // Taken from Scene.Objects in scene order, and listed before the loop because cloning
            // adds objects to that collection.
            var originals = Scene.Objects.Where(o => Selected.Contains(o.Id)).ToList();
            foreach (var orig in originals)
            {
                var obj = Scene.CloneObject(orig, inst);
                news.Add(obj.Id);
                lastCloneMap.Add((orig.Id, obj.Id));
            }
            Selected.Clear();
            foreach (var id in news) Selected.Add(id);
        });
        // Run after the undo step, so instance sharing is refreshed on the scene that is live now.
        Scene.SyncInstances();
        SelectionChanged();
        if (Tool == Tool.Select) Tool = Tool.Move; // A clone is for moving, in the common flow
        SetStatus(inst ? $"{news.Count} instance(s): they share the mesh with the original. Move them with the gizmo."
                       : "Cloned. Move the copy with the gizmo.");
    }

    private void FinishShiftClone()
    {
        // The button came back up. If the user toggled clone vs instance during
        // the drag, make the first copy match. Every copy after that is made
        // the chosen way.
        bool wantInst = shiftCloneMode == 1; // 1=instance
        CloneAsInstance = wantInst;
        // Copied first, because the CloneSelection calls below clear and refill lastCloneMap.
        var mapped = lastCloneMap.ToList();
        if (wantInst != lastCloneInstance)
        {
            Do(wantInst ? "Clones to instances" : "Clones to copies", () =>
            {
                foreach (var (origId, dupeId) in mapped)
                {
                    var origin = Scene.Find(origId); var dupe = Scene.Find(dupeId);
                    if (origin == null || dupe == null) continue;
                    if (wantInst)
                    {
                        // An original not yet in a group is given a new key, so it and the copy
                        // form one group.
                        origin.InstanceKey ??= Scene.NewInstanceKey();
                        dupe.InstanceKey = origin.InstanceKey;
                        // The mesh, modifiers and paint are shared by reference, which is what
                        // makes the copy an instance.
                        dupe.Mesh = origin.Mesh;
                        dupe.Modifiers = origin.Modifiers;
                        dupe.Paint = origin.Paint;
                        dupe.Touch();
                    }
                    else
                        Scene.MakeUnique(dupe);
                }
            });
        }
        // The first copy already exists from the drag, so the count starts at 2. A count of 1 or
        // less makes no more copies.
        for (int i = 2; i <= shiftCloneCount; i++)
        {
            CloneSelection(wantInst);
            foreach (var o in SelObjects().ToList())
            {
                // Each batch is the selection that CloneSelection just made, so copy i sits one
                // more delta past copy i-1. These moves are outside any undo step.
                o.Position += shiftCloneDelta;
                // Descendants are shifted by hand along with their parent.
                foreach (var d in Scene.Descendants(o)) d.Position += shiftCloneDelta;
            }
        }
        SetStatus($"{shiftCloneCount} {(wantInst ? "instance(s)" : "copy(ies)")} made.");
    }

    private void CancelShiftClone()
    {
        // Delete the first copy. The rest were never made.
        var origIds = lastCloneMap.Select(m => m.orig).ToHashSet();
        var dstIds = lastCloneMap.Select(m => m.dupe).ToHashSet();
        Do("Cancel clone", () => Scene.RemoveObjects(o => dstIds.Contains(o.Id)));
        // The originals are selected again, except those whose parent is one too.
        Selected.Clear();
        foreach (var id in origIds)
        {
            var o = Scene.Find(id);
            // A child whose parent is also an original is left out, because selecting the parent
            // already carries it.
            if (o != null && !origIds.Contains(o.ParentId)) Selected.Add(o.Id);
        }
        SelectionChanged();
        SetStatus("Clone cancelled.");
    }

    public void SelectInstances(SceneObject? o = null)
    {
        // Everything sharing this mesh becomes the selection, so they can all
        // be moved at once or made unique together.
        o ??= Current;
        if (o == null) return;
        Selected.Clear();
        foreach (var other in Scene.InstancesOf(o)) Selected.Add(other.Id);
        ActiveId = o.Id;
        SelectionChanged();
        SetStatus($"{Selected.Count} instance(s) selected.");
    }

    public void MakeUniqueSelection()
    {
        // Only objects with an InstanceKey are split; plain objects are left as they are.
        var objs = SelObjects().Where(o => o.InstanceKey != null).ToList();
        if (objs.Count == 0) { SetStatus("Nothing to make unique: the selection has no instances."); return; }
        Do("Make Unique", () => { foreach (var o in objs) Scene.MakeUnique(o); });
        SetStatus($"{objs.Count} object(s) now have their own mesh.");
    }

    // A bake must not edit every instance: any selected member of a group with
    // others is split off first. Returns how many were split.
    private int UniqueBeforeBake(IEnumerable<SceneObject> objs)
    {
        int n = 0;
        foreach (var o in objs)
            if (o.InstanceKey != null && Scene.InstanceCount(o) > 1)
            { Scene.MakeUnique(o); n++; }
        return n;
    }

    // --- Edit tools & level commands ---

    public void SelectAll()
    {
        // Sub-objects: everything of that type on the active object.
        var o = Current;
        if (Level != SubObject.Object && o != null)
        {
            var s = SubSel(o);
            switch (Level)
            {
                case SubObject.Vertex:
                    // Every vertex index is taken, including vertices that no face uses.
                    s.Verts = new HashSet<int>(Enumerable.Range(0, o.Mesh.Verts.Count)); break;
                case SubObject.Edge:
                    s.Edges = Edges(o).ToHashSet(); break;
                case SubObject.Border:
                    s.Edges = MeshOps.BorderEdges(o.Mesh); break;
                // Polygon and Element: every face.
                default:
                    s.Faces = new HashSet<int>(Enumerable.Range(0, o.Mesh.Faces.Count));
                    break;
            }
            return;
        }
        Selected.Clear();
        foreach (var obj in Scene.Objects)
            if (!obj.Hidden && !obj.Frozen) Selected.Add(obj.Id);
        SelectionChanged();
    }

    public void SelectNone()
    {
        var o = Current;
        if (Level != SubObject.Object && o != null)
        {
            // Clears the SUB-OBJECT selection only, it does not jump back to
            // the Object level.
            SubSel(o).Clear();
            return;
        }
        Selected.Clear();
        SelectionChanged();
    }

    public void SelectInvert()
    {
        var o = Current;
        if (Level != SubObject.Object && o != null)
        {
            // Flips the active sub-object selection in place.
            var s = SubSel(o);
            switch (Level)
            {
                case SubObject.Vertex:
                    // For Border this flips against all edges, not only the border edges.
                    s.Verts = Enumerable.Range(0, o.Mesh.Verts.Count).Where(i => !s.Verts.Contains(i)).ToHashSet(); break;
                case SubObject.Edge: case SubObject.Border:
                    s.Edges = Edges(o).Where(e => !s.Edges.Contains(e)).ToHashSet(); break;
                default:
                    s.Faces = Enumerable.Range(0, o.Mesh.Faces.Count).Where(i => !s.Faces.Contains(i)).ToHashSet(); break;
            }
            return;
        }
        var ids = Scene.Objects.Where(o => !o.Hidden && !o.Frozen).Select(o => o.Id).ToHashSet();
        ids.ExceptWith(Selected);
        Selected.Clear();
        Selected.UnionWith(ids);
        SelectionChanged();
    }

    public void IsolateSelection(bool forceOn = false)
    {
        if (isolated && !forceOn) { EndIsolate(); return; }
        if (Selected.Count == 0) return;

        if (!isolated)
            isolateHidden = Scene.Objects.ToDictionary(o => o.Id, o => o.Hidden);

        var visible = new HashSet<int>();
        foreach (var o in SelObjects())
        {
            visible.Add(o.Id);
            foreach (var d in Scene.Descendants(o)) visible.Add(d.Id);
            var p = Scene.Parent(o);
            while (p != null)
            {
                // Stops when an ancestor is already visible, because its chain has been walked
                // before; this also ends a loop in the parent chain.
                if (!visible.Add(p.Id)) break;
                p = Scene.Parent(p);
            }
        }

        foreach (var o in Scene.Objects)
            o.Hidden = !visible.Contains(o.Id) || (isolateHidden!.TryGetValue(o.Id, out var wasHidden) && wasHidden && !Selected.Contains(o.Id));

        isolated = true;
        FrameSelection();
        SetStatus($"Isolated {Selected.Count} object(s). Right-click > End Isolate (or {K("/","Shift+I","Alt+Q")}) to see everything again.");
    }

    public void EndIsolate()
    {
        if (!isolated) return;
        foreach (var o in Scene.Objects)
        {
            // An object hidden before the isolation stays hidden after it.
            bool was;
            // Objects created while isolated are not in the snapshot and come back visible.
            o.Hidden = isolateHidden != null && isolateHidden.TryGetValue(o.Id, out was) && was;
        }
        isolated = false;
        isolateHidden = null;
        SetStatus("Isolation ended.");
    }

    // The operation deselects afterward.
    public void HideSelection()
    {
        foreach (var id in Selected)
        {
            var o = Scene.Find(id);
            // Hiding is not an undo step; descendants are hidden with their parent.
            if (o != null) { o.Hidden = true; foreach (var d in Scene.Descendants(o)) d.Hidden = true; }
        }
        Selected.Clear(); Level = SubObject.Object; SelectionChanged();
    }

    public void UnhideAll()
    {
        foreach (var o in Scene.Objects) o.Hidden = false;
        // Unhiding ends isolation too, so a later EndIsolate cannot restore the old hidden states
        // over it.
        isolated = false; isolateHidden = null;
    }

    // The same commands, in the hide menu.
    private void HideMenuItems()
    {
        bool any = Selected.Count > 0, hid = Scene.Objects.Any(o => o.Hidden);
        if (ImGui.MenuItem("Isolate Selection", K("/", "Shift+I", "Alt+Q"), false, any)) IsolateSelection(forceOn: true);
        if (isolated && ImGui.MenuItem("End Isolate", K("/", "Shift+I", "Alt+Q"))) EndIsolate();
        if (ImGui.MenuItem("Unhide All", K("Alt+H", "Alt+H", ""), false, hid)) UnhideAll();
    }

    public void SetLevel(SubObject level)
    {
        // In map mode, going from Object down to a sub-object level needs MapCanEdit.
        if (MapMode && level != SubObject.Object && Level == SubObject.Object && !MapCanEdit()) return;
        if (level != SubObject.Object && Current == null) { SetStatus("Select a single object to edit its vertices, edges or polygons."); return; }
        var cur = Current;
        if (cur != null && level != SubObject.Object && Level != SubObject.Object && Level != level)
        { if (ImGui.GetIO().KeyCtrl) SubSel(cur).Convert(cur.Mesh, Level, level); }
        bool entering = Level == SubObject.Object;
        // Picking the current sub-object level again toggles back to Object.
        Level = (Level == level && level != SubObject.Object) ? SubObject.Object : level;
        // A running modal tool is cancelled so it does not keep working at the old level.
        if (ModalActive) CancelModal();
        // Level-editing an instance is allowed - the mesh is shared, so the
        // geometry edit lands on every member. Say so.
        if (entering && Level != SubObject.Object && cur != null)
        {
            int n = Scene.InstanceCount(cur);
            if (n > 1) SetStatus($"Editing an instance: the {n} objects that share this mesh change together (Make Unique to edit only this one).");
        }
    }

    // --- Utilities ---

    public void ResetXForm()
    {
        var objs = SelObjects().ToList(); if (objs.Count == 0) return;
        int uniqued = 0;
        // Instances are split off first, so the reset stays on the selection.
        Do("Reset XForm", () => { uniqued = UniqueBeforeBake(objs); foreach (var o in objs) o.ResetXForm(); });
        if (uniqued > 0) SetStatus($"Reset XForm: {uniqued} instance(s) made unique first (their rotation / scale is their own).");
    }

    public void CenterPivot()
    {
        // The pivot goes to the centre of the mesh bounds. For example, bounds (0,0,0) to (2,4,6)
        // give (1,2,3).
        PivotOp("Center Pivot", m => { var (lo, hi) = m.Bounds(); return (lo + hi) * 0.5f; });
    }

    public void PivotToBase()
    {
        // The centre in X and Y at the lowest Z. For example, bounds (0,0,0) to (2,4,6) give
        // (1,2,0).
        PivotOp("Pivot to Base", m => { var (lo, hi) = m.Bounds(); return new Vector3((lo.X + hi.X) * 0.5f, (lo.Y + hi.Y) * 0.5f, lo.Z); });
    }

    private void PivotOp(string name, Func<PolyMesh, Vector3> where)
    {
        var objs = SelObjects().Where(o => o.Mesh.Verts.Count > 0).ToList(); if (objs.Count == 0) return;
        Do(name, () =>
        {
            // Compared by reference, so a mesh shared by instances has its pivot moved once, not
            // once per member.
            var done = new HashSet<PolyMesh>(ReferenceEqualityComparer.Instance);
            foreach (var o in objs) if (done.Add(o.Mesh)) Scene.MovePivotLocal(o, where(o.Mesh));
        });
    }

    // Mirror in place, pivot untouched. axis: 0=X 1=Y 2=Z.
    public void MirrorObjects(int axis)
    {
        var objs = SelObjects().ToList(); if (objs.Count == 0) return;
        Do("Mirror", () =>
        {
            var done = new HashSet<PolyMesh>(ReferenceEqualityComparer.Instance);
            foreach (var o in objs)
            {
                var s = Vector3.One;
                // Any axis other than 0 or 1 mirrors Z.
                if (axis == 0) s.X = -1; else if (axis == 1) s.Y = -1; else s.Z = -1;
                // Scaled in the mesh's own space, so it mirrors about the pivot,
                // not the world origin.
                if (done.Add(o.Mesh)) o.Mesh.Transform(Matrix4x4.CreateScale(s));
                o.Touch();
            }
        });
    }

    public void SetGtaType(SceneObject o, GtaObjectType t)
    {
        if (o.GtaType == t) return;
        Do("GTA type", () =>
        {
            bool was = o.GtaType == GtaObjectType.Ped;
            bool now = t == GtaObjectType.Ped;
            // The flip runs only when the type moves into or out of Ped, never between two other
            // types.
            if (was != now) MeshOps.FlipAll(o.Mesh);
            o.GtaType = t;
            o.Touch();
        });
    }

    private IEnumerable<SceneObject> SelObjects() => Selected.Select(Scene.Find).Where(o => o != null)!;

    // --- Edit Menu Bindings ---

    public void AttachObject(SceneObject target, SceneObject other)
    {
        if (target == null || other == null || target == other) return;
        Do("Attach", () =>
        {
            // Bring 'other' into 'target's local space, append, delete 'other'.
            Matrix4x4.Invert(target.World, out var inv);
            // Cloned so the transform does not change a mesh that other's instances may share.
            var clone = other.Mesh.Clone();
            clone.Transform(other.World * inv);
            target.Mesh.Append(clone);
            Scene.RemoveObjects(x => x == other);
            Selected.Remove(other.Id);
            target.Touch();
        });
        SetStatus("Attached " + other.Name + " to " + target.Name);
    }

    // Detach: the faces to take off, from the vertex, edge or polygon selection.
    private HashSet<int> DetachSet(SceneObject o)
    {
        var s = SubSel(o); var m = o.Mesh;
        HashSet<int> verts;
        switch (Level)
        {
            case SubObject.Vertex: verts = s.Verts; break;
            case SubObject.Edge: case SubObject.Border:
                verts = new HashSet<int>(s.Edges.SelectMany(e => new[]{ e.A, e.B })); break;
            default:
                // Face indices past the end of the mesh are dropped, since the selection can
                // outlast an edit.
                return s.Faces.Where(f => f < m.Faces.Count).ToHashSet();
        }
        var set = new HashSet<int>();
        if (verts.Count == 0) return set;
        for (int f = 0; f < m.Faces.Count; f++)
            if (m.Faces[f].V.All(verts.Contains)) set.Add(f);
        return set;
    }
}
