/*
 * Adds edit-mode modeling commands and vertex picking to the editor. Bridge and Boolean check the
 * selection first and set a status message in place of acting when it does not fit. Bridge edits
 * through DoMesh and drops that undo step when nothing was made. Boolean computes the whole result
 * before it records one undo step. VertexUnderMouse finds the nearest on-screen vertex for
 * snapping.
 */
using System.Numerics;
using ImGuiNET;
using WelreTo.Core.Mesh;
using WelreTo.Core.Scenes;

namespace WelreTo.Editor;

/// <summary>Vertex/Edge/Face sub-object editing, picking and commands.</summary>
public sealed partial class EditorApp
{
    /// <summary>Snap vertices to others (toolbar "Vert").</summary>
    public bool SnapToVertex { get => SnapVertexT; set => SnapVertexT = value; }

    /// <summary>Bridge the selected faces (two faces) or edge chains (two chains).</summary>
    public void Bridge()
    {
        var obj = Current;
        if (obj == null || Level == SubObject.Object) { SetStatus("Bridge works in edit mode: two faces (face mode) or two border loops (edge mode)."); return; }
        var sel = SubSel(obj);
        if (Level is SubObject.Face or SubObject.Polygon)
        {
            if (sel.Faces.Count < 2) { SetStatus("Bridge: select two faces (or two groups of faces) to join."); return; }
            int made = 0;
            DoMesh("Bridge", (o, m, s) =>
            {
                // Exactly two faces with the same side count go to BridgeFaces, which counts one
                // new face per side, so two quads give 4. Any other selection goes to
                // BridgeFaceGroups.
                var two = s.Faces.ToArray();
                if (two.Length == 2 && m.Faces[two[0]].V.Length == m.Faces[two[1]].V.Length)
                {
                    int sides = m.Faces[two[0]].V.Length;
                    made = MeshOps.BridgeFaces(m, two[0], two[1]) ? sides : 0;
                }
                else made = MeshOps.BridgeFaceGroups(m, s.Faces);
                if (made > 0) s.Faces.Clear();      // the sides are gone, the old selection would point at nothing
            });
            // When nothing was bridged, the undo entry recorded by DoMesh is removed so the
            // history holds no empty step.
            if (made == 0) Undo.DropLast();
            SetStatus(made > 0 ? $"Bridged: {made} new face(s)." : "Bridge: the selection must be two separate faces / groups of faces, each with one outline.");
        }
        else
        {
            int made = 0;
            DoMesh("Bridge", (o, m, s) =>
            {
                // The selected edges are grouped into chains, each with a closed flag, and a
                // bridge needs exactly two of them.
                var chains = MeshOps.EdgeChains(s.Edges);
                if (chains.Count == 2)
                    made = MeshOps.BridgeChains(m, chains[0].chain, chains[0].closed, chains[1].chain, chains[1].closed);
            });
            if (made == 0) Undo.DropLast();
            SetStatus(made > 0 ? $"Bridged: {made} new face(s)."
                               : "Bridge: select two edges, two edge chains or two edge loops (not touching).");
        }
    }

    /// <summary>CSG: selected objects other than the active cut the active, using the active's own
    /// transform. All inputs keep their own pivot. Cutters stay in the scene (hidden) so nothing is lost.</summary>
    public void Boolean(WelreTo.Core.Mesh.Csg.Op op)
    {
        var main = Current;
        // Cutters exclude the active object and any mesh without faces.
        var cutters = SelObjects().Where(o => o != main && o.Mesh.Faces.Count > 0).ToList();
        if (main == null || cutters.Count == 0)
        {
            SetStatus("Select the object to keep last (active), with the cutter(s) also selected.");
            return;
        }
        PolyMesh result;
        try
        {
            result = main.Mesh;
            // The cutters are applied one after another, each result feeding the next, so with two
            // cutters B and C the result is (A op B) op C, all in the active object's space.
            foreach (var c in cutters) result = Csg.Apply(result, main.World, c.Mesh, c.World, op);
        }
        catch (Exception ex) { SetStatus("Boolean " + op + " failed: " + ex.Message + " Nothing was changed."); return; }
        // An empty result is refused for every operation except Union.
        if (result.Faces.Count == 0 && op != Csg.Op.Union)
        {
            SetStatus("Boolean " + op + " gave an empty mesh. Nothing was changed.");
            return;
        }
        // Replacing the mesh and hiding the cutters form a single undo step.
        Do("Boolean " + op, () =>
        {
            main.Mesh = result;
            main.Touch();
            foreach (var c in cutters) c.Hidden = true;     // kept in the scene, just not drawn
        });
        Selected.Clear();
        Selected.Add(main.Id);
        ActiveId = main.Id;
        SelectionChanged();
        SetStatus("Boolean " + op + ": " + cutters.Count + " cutter(s) used and hidden. Ctrl+Z to undo.");
    }

    /// <summary>
    /// Returns the world position of the vertex whose screen projection is nearest the mouse,
    /// within an 18-pixel radius. Objects under transform are skipped, except the current object in
    /// sub-object mode, where only its dragged vertices are skipped, so a vertex never snaps to
    /// itself.
    /// </summary>
    private bool VertexUnderMouse(Viewport vp, out Vector3 pos)
    {
        pos = default;
        var ray = RayAt(vp, Input.Mouse);
        var mp = vp.Local(Input.Mouse);
        float best = 18f;
        bool found = false;
        var cur = Current;
        float hit = 0f;
        foreach (var o in Scene.Objects)
        {
            if (o.Hidden || o.Mesh.Verts.Count == 0) continue;
            bool draggingO = Level != SubObject.Object && o == cur;
            if (!draggingO && xfObjects.ContainsKey(o.Id)) continue;
            var (lo, hi) = o.WorldBounds();
            // The world bounds are grown by 0.5 on each side, and objects whose box the mouse ray
            // misses are skipped before any vertex is projected.
            if (!Picking.RayBox(ref ray, lo - new Vector3(0.5f), hi + new Vector3(0.5f), out hit)) continue;
            var m = o.World; var v = o.Mesh.Verts;
            for (int i = 0; i < v.Count; i++)
            {
                if (draggingO && xfVerts.ContainsKey(i)) continue;
                var w = Vector3.Transform(v[i], m);
                // A vertex whose projection fails is ignored.
                if (!vp.Camera.Project(w, vp.W, vp.H, out var s, out _)) continue;
                float d = Vector2.Distance(s, mp);
                if (d < best) { best = d; pos = w; found = true; }
            }
        }
        return found;
    }
}
