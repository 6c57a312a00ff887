using System.Numerics;
using WelreTo.Core.Anim;
using WelreTo.Core.Mesh;
using WelreTo.Core.Modifiers;
using WelreTo.Core.Scenes;

namespace WelreTo.Core.Tests;

public class SceneTests
{
    /// <summary>
    /// A fresh directory per call, so tests never share files.
    /// </summary>
    static string Temp(string name)
    {
        var dir = Path.Combine(Path.GetTempPath(), "welreto_tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return Path.Combine(dir, name);
    }

    [Fact]
    public void ModifierStackRunsOverACopyAndHonoursItsSwitches()
    {
        var scene = new Scene();
        // The last three arguments raise the vertex count, giving Cast more points to move.
        var o = scene.Add("ball", Primitives.Box(2, 2, 2, 4, 4, 4), Vector3.Zero);
        var cast = new CastModifier { Factor = 1f, Radius = 1.5f };
        o.Modifiers.Add(cast);
        o.Modifiers.Add(new SmoothByAngleModifier());
        // Touch after changing the stack, or Evaluated keeps its earlier result.
        o.Touch();
        var shown = o.Evaluated();
        // Every vertex is pulled onto the sphere round the bounds centre (0, 0, 1).
        Assert.All(shown.Verts, v => Assert.Equal(1.5f, Vector3.Distance(v, new Vector3(0, 0, 1)), 3));
        Assert.Equal(1f, o.Mesh.Bounds().Max.X, 4);                       // the base is untouched
        cast.ShowViewport = false; o.Touch();
        // Cast is off in the viewport, so the evaluated box is its plain 2 wide.
        Assert.Equal(2f, o.Evaluated().Bounds().Max.X - o.Evaluated().Bounds().Min.X, 3);
        // A render evaluation ignores ShowViewport: radius 1.5 gives 1.5 * 2 = 3.
        Assert.Equal(3f, o.Evaluated(render: true).Bounds().Max.X * 2, 2);  // still on for the export
        // "Cast" is taken, so the next name gets a number.
        Assert.Equal("Cast 2", ModifierStack.UniqueName(o.Modifiers, "Cast"));
        // Baking writes the stack's result into the base mesh and empties the stack.
        o.BakeModifiers();
        Assert.Empty(o.Modifiers);
        Assert.Equal(1.5f, o.Mesh.Bounds().Max.X, 3);
    }

    [Fact]
    public void ProOptimizerRunsAgainWhenTheMeshBelowChangesItsMaterial()
    {
        var scene = new Scene();
        var o = scene.Add("crate", Primitives.Box(1, 1, 1), Vector3.Zero);
        o.Modifiers.Add(new ProOptimizerModifier());
        o.Touch();
        Assert.All(o.Evaluated().Faces, f => Assert.Equal(0, f.MatId));
        // Only material ids change below; no vertex moves, yet the evaluated faces must follow.
        foreach (var f in o.Mesh.Faces) f.MatId = 1;
        o.Touch();
        Assert.All(o.Evaluated().Faces, f => Assert.Equal(1, f.MatId));
    }

    [Fact]
    public void SceneSavesAndOpensAgainWithModifiersAndAnimation()
    {
        var scene = new Scene();
        var box = scene.Add("crate", Primitives.Box(1, 1, 1), new Vector3(1, 2, 3));
        var edit = new EditPolyModifier();
        box.Modifiers.Add(edit);
        var held = edit.BeginEdit(box.Mesh);
        MeshOps.ExtrudeFaces(held, new HashSet<int> { 1 }, 0.5f);
        // The edit is stored against the mesh it was made on.
        edit.Store(held, box.Mesh);
        box.Modifiers.Add(new CastModifier { Shape = 2, Factor = 0.25f });
        box.Touch();
        scene.Anim.KeyObject(box, 0);
        box.Position = new Vector3(5, 2, 3);
        // Frame 30 keys location only, X going from 1 to 5.
        scene.Anim.KeyObject(box, 30, Ch.Loc);
        string path = Temp("scene.json");
        SceneIO.Save(scene, path);

        var back = SceneIO.Load(path);
        var b = back.Find(box.Id)!;
        Assert.Equal(box.Name, b.Name);
        Assert.Collection(b.Modifiers, m => Assert.IsType<EditPolyModifier>(m), m => Assert.Equal(0.25f, Assert.IsType<CastModifier>(m).Factor));
        Assert.Equal(box.Evaluated().Faces.Count, b.Evaluated().Faces.Count);
        // The stored edit must replay identically after loading.
        Assert.Equal(box.Evaluated().Verts, b.Evaluated().Verts);
        back.Anim.Apply(back, 15);
        Assert.Equal(3f, b.Position.X, 3);                                 // halfway, eased
        // Both a null document and another format must raise InvalidDataException.
        Assert.Throws<InvalidDataException>(() => SceneIO.FromJson("null"));
        Assert.Throws<InvalidDataException>(() => SceneIO.FromJson("{\"Format\":\"Other\"}"));
    }

    [Fact]
    public void PickObjectOnlyTakesWhatItsFilterKeeps()
    {
        var scene = new Scene();
        var low = scene.Add("low", Primitives.Box(2, 2, 2), Vector3.Zero);
        var high = scene.Add("high", Primitives.Box(2, 2, 2), new Vector3(0, 0, 5));
        var down = new Ray(new Vector3(0, 0, 20), -Vector3.UnitZ);
        // The ray comes down from z = 20, so the higher box is hit first.
        Assert.Same(high, Picking.PickObject(scene, down)!.Value.Object);
        Assert.Same(low, Picking.PickObject(scene, down, o => o != high)!.Value.Object);
        Assert.Null(Picking.PickObject(scene, down, o => false));
    }

    [Fact]
    public void CloneObjectBringsItsChildrenUnderTheCopy()
    {
        var scene = new Scene();
        var node = scene.Add("node", new PolyMesh(), Vector3.Zero, GtaObjectType.Drawable);
        var mesh = scene.Add("mesh", Primitives.Box(1, 1, 1), Vector3.Zero, GtaObjectType.Mesh);
        scene.SetParent(mesh, node);
        // True shares the child's mesh with the original; false copies it.
        var inst = scene.CloneObject(node, true);
        var kid = Assert.Single(scene.Children(inst));
        Assert.Same(mesh.Mesh, kid.Mesh);
        // Cloning leaves the original with its one child.
        Assert.Single(scene.Children(node));
        var copy = Assert.Single(scene.Children(scene.CloneObject(node, false)));
        Assert.NotSame(mesh.Mesh, copy.Mesh);
    }

    [Fact]
    public void UndoAndRedoSwapWholeScenes()
    {
        var undo = new UndoStack();
        var scene = new Scene();
        scene.Add("a", Primitives.Box(1, 1, 1), Vector3.Zero);
        // Record takes the scene as it stands before the change it names.
        undo.Record("add b", scene);
        var b = scene.Add("b", Primitives.Box(1, 1, 1), Vector3.UnitX);
        undo.Record("move b", scene);
        b.Position = new Vector3(9, 0, 0);

        var s1 = undo.Undo(scene)!;
        Assert.Equal(1f, s1.Find(b.Id)!.Position.X);
        var s0 = undo.Undo(s1)!;
        Assert.Single(s0.Objects);
        Assert.Null(undo.Undo(s0));
        var r1 = undo.Redo(s0)!;
        Assert.Equal(2, r1.Objects.Count);
        var r2 = undo.Redo(r1)!;
        Assert.Equal(9f, r2.Find(b.Id)!.Position.X);
        Assert.Null(undo.Redo(r2));
        // A new edit after an undo drops what could be redone.
        var u = undo.Undo(r2)!;
        // Recording after an undo drops what could be redone.
        undo.Record("other", u);
        Assert.Null(undo.Redo(u));
    }

    [Fact]
    public void EditPolyWarnsWhenTheMeshBelowChangesTopology()
    {
        var edit = new EditPolyModifier();
        var input = Primitives.Box(1, 1, 1);
        var held = edit.BeginEdit(input);
        // Only vertex 0 is edited.
        held.Verts[0] += new Vector3(0, 0, 0.25f);
        edit.Store(held, input);
        var moved = input.Clone();
        for (int i = 0; i < moved.Verts.Count; i++) moved.Verts[i] += Vector3.UnitX;
        // Same topology, only shifted along X, so the edit applies without a warning.
        var res = ModifierStack.Evaluate(moved, new List<Modifier> { edit });
        Assert.Null(edit.Warning);
        Assert.Equal(held.Verts[0], res.Verts[0]);                           // the edited point stays where it was put
        Assert.Equal(held.Verts[1] + Vector3.UnitX, res.Verts[1]);          // the others follow the mesh below
        // More segments change the topology, so the edit sets a warning.
        ModifierStack.Evaluate(Primitives.Box(1, 1, 1, 2, 1, 1), new List<Modifier> { edit });
        Assert.NotNull(edit.Warning);
    }
}
