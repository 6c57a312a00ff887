/*
 * A scripted editor check written as an iterator: each yielded value hands control back to
 * whatever drives the enumeration, so scene changes and synthetic input can settle over several
 * frames before the next assertion. It builds three heavy boxes and selects the middle one with
 * the Move tool. With snapping off and then on, it checks that a middle drag over empty sky or
 * over another box leaves the selected box in place and the selection unchanged. It then switches
 * to edge sub-object level and checks that a middle drag on the selected edge, or 8 px outside it,
 * moves that edge, undoing each change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using WelreTo.Core.Addons;
using WelreTo.Core.Mesh;
using WelreTo.Core.Scenes;
using WelreTo.Rendering;
using WelreTo.UI;
using Microsoft.CodeAnalysis.CSharp.Scripting;
using Microsoft.CodeAnalysis.Scripting;

namespace WelreTo.Editor { public sealed partial class EditorApp : IDisposable, IAddonHost
{
    /// <summary>
    /// Runs top to bottom once per enumeration; later steps assume the viewport, tool and selection
    /// set in the first block.
    /// </summary>
    private IEnumerable<object> MiddleDragHeavy()
    {
        Fresh(); paintMode = false; SculptMode = false;
        Viewport view = Viewports[ActiveViewport];
        view.Camera.Ortho = false; view.Shading = ShadingMode.Shaded;
        // Stays on until the final line, so an exception thrown mid-run leaves synthetic input
        // switched on.
        ImGuiBackend.SyntheticInput = true;
        var heavies = new List<SceneObject>();
        for (int i = 0; i < 3; i++)
        {
            // Boxes sit at x = -4, 0 and 4 for i = 0, 1 and 2, so heavies[1] is the centre one.
            SceneObject heavy = Prim(CreateKind.Box, new Vector3(i * 4 - 4, 0, 0)); heavy.Name = "heavy_" + i;
            Do("heavy", () => MakeHeavy(heavy));
            heavies.Add(heavy);
        }
        Note($"faces: {heavies.Sum(q => q.Mesh.Faces.Count)}");
        view.Camera.Frame(new Vector3(-7, -3, -1), new Vector3(7, 3, 4));
        view.Camera.Yaw = -1.9f; view.Camera.Pitch = 0.3f;
        // The target is looked up again by Id, so the selection holds the object the scene has for
        // that Id.
        SceneObject target = Scene.Find(heavies[1].Id); SelectOnly(target); Tool = WelreTo.Editor.Tool.Move;
        yield return Frames(10);

        // A point 40 px below the viewport's top edge and centred across it.
        Vector2 sky = new(view.X + view.W * 0.5f, view.Y + 40);   // empty sky, no geometry under it
        Vector2 overOther = ScreenOf(view, Scene.Find(heavies[0].Id).Position + new Vector3(0, 0, CarSpotHeight)); // over the first box
        var frameTimes = new List<double>();
        // Two passes, so both drags are checked with Snap and SnapVertexT off and then on.
        foreach (bool snap in new[] { false, true })
        {
            Snap = snap; SnapVertexT = snap;
            yield return Frames(4);

            // Middle dragging on empty sky turns the view and leaves the selected mesh alone.
            var before = Scene.Find(target.Id).Position; float yawBefore = view.Camera.Yaw;
            foreach (var step in MiddleDrag(sky, new Vector2(120, 0), 30, frameTimes)) yield return step;
            var afterSky = Scene.Find(target.Id);
            // Passes only if the target moved less than 0.0001 and is still the single selected
            // object.
            Expect(Vector3.Distance(before, afterSky.Position) < 0.0001f && Selected.Count == 1 && Selected.Contains(target.Id),
                $"snap {snap}: middle drag on empty sky does not move or change the selection (moved {Vector3.Distance(before, afterSky.Position):0.000}, selected {Selected.Count})");
            // frameTimes[^1] needs at least one entry, which this method never adds itself.
            Note($"snap {snap}: view turned {view.Camera.Yaw - yawBefore:0.00} rad, {frameTimes[^1]:0.0} ms per frame while dragging");

            // Middle dragging another mesh that happens to be under the cursor.
            before = Scene.Find(target.Id).Position;
            foreach (var step in MiddleDrag(overOther, new Vector2(0, 80), 30, frameTimes)) yield return step;
            var afterOther = Scene.Find(target.Id);
            Expect(Vector3.Distance(before, afterOther.Position) < 0.0001f && Selected.Count == 1 && Selected.Contains(target.Id),
                $"snap {snap}: middle drag on another (unselected) mesh does not move or change the selection (moved {Vector3.Distance(before, afterOther.Position):0.000})");
            Note($"snap {snap}: {frameTimes[^1]:0.0} ms per frame over the other mesh");
        }
        // Both snap flags are cleared so the edge checks below always run without snapping.
        Snap = false; SnapVertexT = false;
        yield return Shot("middle_heavy");

        // Edge mode: a middle drag on the selected edge moves it.
        SceneObject box = Prim(CreateKind.Box, new Vector3(0, -6, 0)); box.Name = "edgebox";
        // Edge level is set before the mesh is read, and the box is fetched again after the wait.
        SelectOnly(box); SetLevel(SubObject.Edge);
        yield return Frames(4);
        box = Scene.Find(box.Id);
        // Picks the longest edge; among equal lengths, the lowest X of the two endpoints' summed
        // positions wins, so an edge with sum X of -2 comes before one with 2. First() throws if
        // the mesh has no edges.
        EdgeKey edge = box.Mesh.AllEdges().OrderByDescending(k => (box.Mesh.Verts[k.A] - box.Mesh.Verts[k.B]).Length())
            .ThenBy(k => (box.Mesh.Verts[k.A] + box.Mesh.Verts[k.B]).X).First();
        SubSel(box).Edges.Clear(); SubSel(box).Edges.Add(edge);
        yield return Frames(4);
        // Endpoints go through box.World so the drag starts on screen 30% of the way from A to B.
        Vector3 edgeStart = Vector3.Transform(box.Mesh.Verts[edge.A], box.World), edgeEnd = Vector3.Transform(box.Mesh.Verts[edge.B], box.World);
        Vector2 onEdge = ScreenOf(view, Vector3.Lerp(edgeStart, edgeEnd, 0.3f));
        // This is the local-space vertex, and a move counts only if it shifts more than 0.05.
        Vector3 vertBefore = box.Mesh.Verts[edge.A];
        foreach (var step in MiddleDrag(onEdge, new Vector2(0, -60), 15, frameTimes)) yield return step;
        box = Scene.Find(box.Id);
        Expect(Vector3.Distance(box.Mesh.Verts[edge.A], vertBefore) > 0.05f, $"edge mode: middle drag on the selected edge moves it ({vertBefore} -> {box.Mesh.Verts[edge.A]})");
        DoUndo(); yield return Frames(4);

        // 8 px off the edge, outside the shape, the drag still moves it.
        box = Scene.Find(box.Id);
        Vector2 centre = ScreenOf(view, box.Position + new Vector3(0, 0, 1));
        // Points from the projected box centre (1 unit above its position) through onEdge, then
        // steps 8 px further out, away from the box.
        Vector2 offEdge = onEdge + Vector2.Normalize(onEdge - centre) * 8;
        // The pick result is only logged, so the check below does not depend on whether a face
        // lies under the cursor.
        var hit = PickVisibleFace(RayAt(view, offEdge));
        Note("off the outline: face under the mouse " + (hit.HasValue ? hit.Value.Object.Name : "none"));
        vertBefore = box.Mesh.Verts[edge.A];
        foreach (var step in MiddleDrag(offEdge, new Vector2(0, -60), 15, frameTimes)) yield return step;
        box = Scene.Find(box.Id);
        Expect(Vector3.Distance(box.Mesh.Verts[edge.A], vertBefore) > 0.05f, "edge mode: middle drag 8 px off the selected edge (outside the shape) moves it");
        DoUndo(); yield return Frames(2);

        // Restores the sub-object level, the Select tool and real input for whatever runs next.
        SetLevel(SubObject.None); Tool = WelreTo.Editor.Tool.Select; ImGuiBackend.SyntheticInput = false;
    }
}
}
