/*
 * Scripted editor walkthrough, run as an iterator whose yielded values are frame waits, key
 * presses and screenshots, with Expect checking each result. Two 2-unit boxes are made by
 * temporarily changing the shared creation sizes: one gets a modal chamfer and the other an edge
 * connect. Each operation is then rerun from the stored base mesh and selection in lastMeshOp, as
 * the Adjust Last Operation panel would. A wall then gets a gothic arch opening modifier, and the
 * material editor is opened with its selection-only filter.
 */
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Windows.Forms;
using WelreTo.Core.Gta;
using WelreTo.Core.Mesh;
using WelreTo.Core.Modifiers;
using WelreTo.Core.Scenes;
using WelreTo.Rendering;

namespace WelreTo.Editor;

public sealed partial class EditorApp : IDisposable, WelreTo.Core.Addons.IAddonHost
{
    // Bevel and connect with Adjust Last Operation, a gothic arch cut into a wall, and the material editor limited to the selection.
    private IEnumerable<object> MeshToolsWalkthrough()
    {
        // Forwards each step of PressKey, then waits two frames before the next scripted step.
        IEnumerable<object> Press(Keys key)
        {
            foreach (var s in PressKey(key)) yield return s;
            yield return Frames(2);
        }

        Fresh();
        if (MapMode) SetMapMode(false);
        Maximized = true;
        ShowPanel = true;
        Viewport viewport = Viewports[ActiveViewport];
        Camera camera = viewport.Camera;
        camera.Ortho = false;
        viewport.Shading = ShadingMode.Shaded;
        viewport.EdgedFaces = true;

        CreateParams create = Params;
        // The creation sizes are saved here and written back once the boxes exist, so later
        // primitives keep the user's sizes.
        float width = create.Width, length = create.Length, height = create.Height;
        create.Width = 2f; create.Length = 2f; create.Height = 2f;
        SceneObject bevel = Prim(CreateKind.Box, Vector3.Zero);
        bevel.Name = "bevel";
        SceneObject connect = Prim(CreateKind.Box, new Vector3(3.5f, 0f, 0f));
        connect.Name = "connect";
        create.Width = width; create.Length = length; create.Height = height;

        camera.Frame(new Vector3(-1.5f, -1.5f, -0.2f), new Vector3(5f, CarSpotHeight, 2.4f));
        camera.Yaw = -1.1f;
        camera.Pitch = 0.35f;
        SelectOnly(new[] { bevel });
        SetLevel(SubObject.Edge);
        // This keeps only edges with both ends above Z 0.5 and below Y -0.5. On this box that is
        // the single top edge of the -Y side, so a 5-segment bevel turns 6 faces into the 11
        // checked below.
        foreach (EdgeKey edge in bevel.Mesh.AllEdges().Where(edge => bevel.Mesh.Verts[edge.A].Z > 0.5f && bevel.Mesh.Verts[edge.B].Z > 0.5f && bevel.Mesh.Verts[edge.A].Y < -0.5f && bevel.Mesh.Verts[edge.B].Y < -0.5f))
            SubSel(bevel).Edges.Add(edge);
        yield return Frames(4);

        chamferSegments = 1;
        BeginModal(ModalKind.Chamfer);
        yield return Frames(3);
        // Sets the chamfer amount to 0.35. The four Page Up presses then raise chamferSegments
        // from 1 to 5 while the modal is still open.
        ApplyParametric(0.35f);
        for (int press = 0; press < 4; press++)
            foreach (object step in Press(Keys.PageUp)) yield return step;
        // The count is read before Enter commits the chamfer.
        int segments = chamferSegments;
        foreach (object step in Press(Keys.Enter)) yield return step;
        yield return Frames(6);

        // Reruns the chamfer from the saved base mesh and selection with the same amount and the
        // stored segment count. It then records the bevel's resulting version on the operation.
        if (lastMeshOp != null)
        {
            lastMeshOp.Value = 0.35f;
            RunMeshOp(lastMeshOp.Kind, lastMeshOp.Obj, lastMeshOp.BaseMesh, lastMeshOp.BaseSel, 0.35f, 1, lastMeshOp.Segments);
            lastMeshOp.Version = bevel.Version;
        }
        yield return Frames(4);
        Expect(segments == 5 && bevel.Mesh.IsClosedManifold(out _) && bevel.Mesh.Faces.Count == 11,
            $"bevel with 5 sides from Page Up in the tool: {bevel.Mesh.Faces.Count} faces, closed {bevel.Mesh.IsClosedManifold(out _)}");
        Expect(lastMeshOp != null && lastMeshOp.Segments == 5, "Adjust Last Operation keeps the segments");

        SetLevel(SubObject.Object);
        SelectOnly(new[] { connect });
        SetLevel(SubObject.Edge);
        // Keeps edges whose ends differ in X by more than 1, which are the four edges running
        // along X. With 3 segments each of the four side faces splits into 4, giving 4·4 + 2 = 18
        // faces.
        foreach (EdgeKey edge in connect.Mesh.AllEdges().Where(edge => MathF.Abs(connect.Mesh.Verts[edge.A].X - connect.Mesh.Verts[edge.B].X) > 1f))
            SubSel(connect).Edges.Add(edge);
        connectSegments = 1;
        ConnectEdges();
        yield return Frames(4);

        Expect(lastMeshOp?.Kind == ModalKind.Connect, "connect opens the Adjust Last Operation panel");
        lastMeshOp.Segments = 3;
        connectSegments = 3;
        // Connect takes no amount, so 0 is passed. The segment count is set both on the operation
        // and in connectSegments.
        RunMeshOp(ModalKind.Connect, lastMeshOp.Obj, lastMeshOp.BaseMesh, lastMeshOp.BaseSel, 0f, 1, 3);
        lastMeshOp.Version = connect.Version;
        yield return Frames(6);
        Expect(connect.Mesh.Faces.Count == 18 && connect.Mesh.IsClosedManifold(out _), $"connect 3 segments: {connect.Mesh.Faces.Count} faces");
        yield return Shot("bevel_connect");

        SetLevel(SubObject.Object);
        create.Width = 4f; create.Length = 0.4f; create.Height = 4f;
        SceneObject wall = Prim(CreateKind.Box, new Vector3(0f, 6f, 0f));
        wall.Name = "church wall";
        create.Width = width; create.Length = length; create.Height = height;
        var opening = new WallOpeningModifier();
        // The origin at -0.2 on Y is half of the 0.4 wall length, with the normal facing -Y. The
        // 1.4-wide, 3.2-tall arch fits inside the 4 by 4 wall.
        opening.Openings.Add(new OpeningRect
        {
            Origin = new Vector3(0f, -0.2f, 0f),
            Normal = -Vector3.UnitY,
            Left = -0.7f,
            Right = 0.7f,
            Bottom = 0f,
            Top = 3.2f,
            Shape = OpeningShape.GothicArch,
            Segments = 16,
        });
        wall.Modifiers.Add(opening);
        wall.Touch();
        camera.Frame(new Vector3(-2.5f, 3.5f, -0.2f), new Vector3(2.5f, 6.5f, 4.2f));
        camera.Yaw = -1.35f;
        camera.Pitch = 0.12f;
        SelectOnly(new[] { wall });
        yield return Frames(8);
        // The check uses the evaluated mesh because the arch exists only once the modifier has
        // run.
        Expect(Scene.Find(wall.Id).Evaluated(false, false).IsClosedManifold(out _), "gothic arch cut, closed");
        yield return Shot("gothic_arch");

        // Two materials are added but only the brick is put on the wall's faces, so a
        // selection-limited editor must show exactly one.
        GtaMaterial brick = GtaMaterial.CreateDefault(Scene.NextMaterialId++, "brick_red", new Vector3(0.7f, 0.25f, 0.2f));
        Scene.Materials.Add(brick);
        GtaMaterial unused = GtaMaterial.CreateDefault(Scene.NextMaterialId++, "unused_metal", new Vector3(PlayStepDown));
        Scene.Materials.Add(unused);
        foreach (Face face in wall.Mesh.Faces) face.MatId = brick.Id;
        wall.Touch();
        materialEditorOpen = true;
        matSelOnly = true;
        matSelKey = null;
        yield return Frames(8);

        HashSet<int> shown = MaterialsOfSelection();
        // The editor is expected to pick the brick material by itself, since matSelKey was cleared
        // before opening.
        Expect(selectedMaterial == brick.Id && shown.Count == 1,
            "material editor shows the wall's material only and picks it (" + Scene.Materials.FirstOrDefault(m => m.Id == selectedMaterial)?.Name + ")");
        yield return Shot("material_editor_selection");
        materialEditorOpen = false;
    }
}
