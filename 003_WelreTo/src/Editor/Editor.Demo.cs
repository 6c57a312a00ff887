/*
 * Runs a scripted editor demo as an iterator that the caller advances one yielded value at a time,
 * where the values are frame waits, captions and film frames. It resets the editor, adds a box
 * named wall, UV-unwraps it and starts painting on it. It then replaces the paint layers with a
 * single node layer and starts recording. After that it edits the starter graph, adds nodes and
 * wires them with mouse drags, checks the link count, orbits the camera and ends the film.
 */
using System.Linq;
using System.Numerics;
using WelreTo.Core.Mesh;
using WelreTo.Core.Paint;
using WelreTo.Core.Scenes;
using WelreTo.Rendering;

namespace WelreTo.Editor;

public sealed partial class EditorApp : IDisposable, WelreTo.Core.Addons.IAddonHost
{
    // демо: материал кирпичной стены из узлов - связи тянутся мышью, затем облёт камерой
    public IEnumerable<object?> DemoPaintNodes()
    {
        Fresh();
        // Leave map mode so the normal 3D viewport shows the wall.
        if (MapMode) SetMapMode(false);
        Maximized = true;
        ShowPanel = true;
        var vp = Viewports[ActiveViewport];
        var cam = vp.Camera;
        vp.Shading = ShadingMode.Realistic;
        cam.Ortho = false;
        var wall = Prim(CreateKind.Box, Vector3.Zero);
        wall.Name = "wall";
        Do("wall", () => Scene.Add(wall));
        SelectOnly(new[] { wall });
        propTab = PropTab.Paint;
        paintTab = 1;
        paintRes = 1024;
        DoMesh("Smart UV Project", (o, m, sel) => UvUnwrap.SmartProject(m));
        // Re-fetch by Id so that later steps use the object the scene holds after the mesh edit.
        wall = Scene.Find(wall.Id);
        StartPaint(wall);
        cam.Target = new Vector3(-0.9f, 0f, 1.1f);
        cam.Distance = PlayRun;
        cam.Pitch = 0.1f;
        cam.Yaw = -1.75f;
        // Wait a few frames so the viewport renders the new setup before paint state is read.
        yield return Frames(10);

        var ts = wall.Paint?.Cur;
        // If painting never started, record the failure and end the sequence early instead of
        // failing on a null texture set.
        if (ts == null)
        {
            Expect(false, "paint did not start");
            yield break;
        }
        // Drop the existing layers so the demo layer is the only one shown.
        ts.Layers.Clear();
        var layer = new PaintLayer { Name = "Brick wall (nodes)", Kind = LayerKind.Paint, UseHeight = true };
        AddLayer(ts, layer);
        ts.Refresh(true);
        UploadPaint(wall, ts, true);
        foreach (var f in StartFilm("23_paint_nodes", 5)) yield return f;
        paintMode = true;
        foreach (var f in Say("Solrotix Paint: node material", "Like ArmorPaint: build a material from nodes", 60)) yield return f;

        foreach (var f in Say("1. Layer > Node material...", "A starter graph: noise into a colour ramp", 20)) yield return f;
        // The graph only exists after the node editor opens, so it is read on the next line rather
        // than earlier.
        OpenNodeEditor(layer);
        var g = layer.Graph;
        yield return Frames(30);
        // First throws if the starter graph has no Ramp node, so the demo relies on that graph's
        // shape.
        var ramp = g.Nodes.First(n => n.Type == "Ramp");
        ramp.C1 = new Vector3(PlayRadius, 0.11f, 0.07f);
        ramp.C2 = new Vector3(0.62f, 0.25f, 0.14f);
        g.Nodes.First(n => n.Type == "Noise").S = 9f;
        var output = g.Nodes.First(n => n.Type == "Output");
        output.Pos = new Vector2(720f, 40f);
        // Mark the graph changed, then refresh and upload so the wall shows the edited colours.
        g.Changed();
        ts.Refresh(false);
        UploadPaint(wall, ts, true);
        yield return Frames(30);

        foreach (var f in Say("2. Add nodes: Bricks, a mortar colour, Mix", "Right click in the canvas", 20)) yield return f;
        var bricks = g.Add("Bricks", new Vector2(NodeRow, 250f));
        bricks.S = 13f;
        var mortar = g.Add("Color", new Vector2(250f, 250f));
        mortar.C1 = new Vector3(0.66f, 0.64f, PlayStepDown);
        var mix = g.Add("Mix", new Vector2(480f, PlayFallBack));
        g.Changed();
        yield return Frames(40);

        foreach (var f in Say("3. Drag outputs onto inputs", "Ramp -> Mix A, mortar -> Mix B, bricks -> Mix Fac, Mix -> Output", 10)) yield return f;
        foreach (var f in DragLink(ramp, 0, mix, 0)) yield return f;
        foreach (var f in DragLink(mortar, 0, mix, 1)) yield return f;
        foreach (var f in DragLink(bricks, 0, mix, 2)) yield return f;
        foreach (var f in DragLink(mix, 0, output, 0)) yield return f;

        foreach (var f in Say("4. Relief from the same mortar", "Bricks -> Math (invert) -> Output Relief", 10)) yield return f;
        var math = g.Add("Math", new Vector2(480f, 300f));
        math.Mode = 6;
        g.Changed();
        yield return Frames(20);
        foreach (var f in DragLink(bricks, 0, math, 0)) yield return f;
        foreach (var f in DragLink(math, 0, output, 2)) yield return f;

        foreach (var f in Say("5. Dirt in the corners from the Mesh node", "Mesh (dirt) as the mix of a dark colour", 10)) yield return f;
        var mesh = g.Add("Mesh", new Vector2(250f, 420f));
        var dirt = g.Add("Mix", new Vector2(720f, 300f));
        dirt.C2 = new Vector3(0.08f, 0.07f, 0.06f);
        dirt.Mode = 1;
        g.Changed();
        yield return Frames(20);
        foreach (var f in DragLink(mix, 0, dirt, 0)) yield return f;
        foreach (var f in DragLink(mesh, 0, dirt, 2)) yield return f;
        foreach (var f in DragLink(dirt, 0, output, 0)) yield return f;

        // Close the node editor so the orbit shows the wall unobstructed.
        nodeOpen = false;
        yield return Frames(10);
        // Counts every link in the graph, including any from the starter graph, not only the
        // dragged ones.
        Expect(g.Links.Count >= 8, $"links made with the mouse ({g.Links.Count})");
        for (int i = 0; i < 90; i++)
        {
            // Moves 6% of the way toward the centred target each frame. After 90 frames, 0.94^90 ≈
            // 0.004 of the starting 0.9 x offset remains, which is about 0.003.
            cam.Target = Vector3.Lerp(cam.Target, new Vector3(0f, 0f, 1.1f), 0.06f);
            cam.Orbit(0.3f, 0f);
            yield return Frames(1);
        }
        foreach (var f in Say("Saved with the layer and in smart materials", "Then export to GTA textures (DDS)", 60)) yield return f;
        foreach (var f in EndFilm()) yield return f;
        // Hide the panel only after the film ends, so it stays visible in the recording.
        ShowPanel = false;
    }
}
