/*
 * Two integration tests for the editor, each written as an iterator that yields wait and
 * screenshot objects between steps, so a driver can advance the editor frame by frame.
 * PythonScriptingTest sends scripts through several routes: RunPython, the script.run local API
 * call, the Python add-on menu and the editor panel's Run button. It checks object counts, results
 * and errors with Expect and logs timings with Note. RealInputTest turns on
 * ImGuiBackend.SyntheticInput, posts mouse and key events with PostMouse and PostKey, and checks
 * selection, Edit Poly entry, sculpt strokes and undo. In both tests, later steps reuse the
 * objects and state that earlier steps leave behind, so the order of steps matters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Numerics;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using WelreTo.Core.Addons;
using System.Text.Json;
using System.Text.Json.Nodes;
using ImGuiNET;
using static ImGuiNET.ImGui;
using WelreTo.Core.Gta;
using WelreTo.Core.Mesh;
using WelreTo.Core.Modifiers;
using WelreTo.Core.Scenes;
using WelreTo.UI;

namespace WelreTo.Editor;

public sealed partial class EditorApp : IDisposable, IAddonHost
{
    /// <summary>Python builds objects and a material, reports syntax and runtime errors,
    /// is undone in one step, runs through the script tool and from the Add-ons menu,
    /// and runs from the Python Script Editor panel.</summary>
    private IEnumerable<object> PythonScriptingTest()
    {
        Fresh();
        int before = Scene.Objects.Count;
        // The script adds a box, a room and a spot light, and makes a material for the room. Its
        // last expression, the room's face count, comes back as Result, so the check below expects
        // the string "6".
        var run = RunPython("import poly\nbox = poly.create('box', (0, 0, 0), 'room_floor')\nroom = poly.add('room_01', poly.Primitives.Box(6, 4, 3), (10, 0, 0))\npoly.MeshOps.FlipAll(room.Mesh); room.Touch()\nmat = poly.new_material('wall_paint', 'solrotix_wall_01')\npoly.set_material(room, mat)\nlight = poly.add_light('spot', (10, 0, 2.5))\npoly.select(room, box)\nprint('objects', len(poly.objects()), 'selected', len(poly.context.selected))\nroom.Mesh.Faces.Count");
        Note($"run: ok {run.Ok}, {run.Ms} ms, out '{run.Output?.Trim()}', result {run.Result}, error {run.Error}");
        // Only the box, the room and the light count as scene objects, so the count must grow by
        // exactly 3.
        Expect(run.Ok && run.Result == "6" && Scene.Objects.Count == before + 3,
            $"Python builds a box, a room, a material and a spot light ({Scene.Objects.Count - before} new)");
        var room = Scene.Objects.FirstOrDefault(o => o.Name == "room_01");
        Expect(room != null && Scene.Material(room.Mesh.Faces[0].MatId)?.Name == "wall_paint", "the room got its material");
        Expect(run.Output.Contains("selected 2"), "print() output and poly.context.selected come back");

        // poly.invoke calls SetStatus by name and poly.get reads status back, so Result must equal
        // the text that was passed in.
        var invoke = RunPython("poly.invoke('SetStatus', 'hi from python')\npoly.get('status')");
        Expect(invoke.Ok && invoke.Result == "hi from python",
            $"poly.invoke / poly.get reach private editor members ({invoke.Result} {invoke.Error})");

        // The count is taken after the builds, so the two failing scripts below can be shown to
        // add nothing.
        int count = Scene.Objects.Count;
        var syntax = RunPython("x = = 1");
        Expect(!syntax.Ok && syntax.Error.Contains("Syntax"), "a syntax error is reported (" + syntax.Error?.Split('\n')[0] + ")");
        var runtime = RunPython("poly.find('nothing_here').Name");
        Expect(!runtime.Ok && runtime.Error.Contains("Error"), "a runtime error comes back as a traceback (" + runtime.Error?.Trim().Split('\n').Last() + ")");
        Expect(Scene.Objects.Count == count, "errors leave the scene as it was");

        // The check compares against before, which was taken ahead of the first script. After
        // these two undo steps, the scene must hold exactly that many objects again.
        DoUndo();
        DoUndo();
        yield return Frames(2);
        Expect(Scene.Objects.Count == before, $"Ctrl+Z removes what the script made in one step ({Scene.Objects.Count} vs {before})");

        // The same Python path is reached through the local API call script.run, with the code
        // passed as a JSON field. The as-cast gives null if the call returns something other than
        // a ScriptRun. The ball made here is reused by the add-on step below.
        var tool = Api.CallLocal("script.run", new JsonObject { ["code"] = "poly.create('sphere', (0, 5, 0), 'ball')\nlen(poly.objects())" }) as ScriptRun;
        Expect(tool != null && tool.Ok && Scene.Objects.Any(o => o.Name == "ball"),
            $"script.run (the MCP tool) runs Python ({tool?.Result} {tool?.Error})");

        // Timing check: 200 boxes are laid out in a 20 by 10 grid with x = i % 20 and y = i // 20,
        // so crate_47 lands at (7, 2, 0). The run must finish in under 5000 ms.
        var crates = RunPython("for i in range(200):\n    poly.add('crate_%d' % i, poly.Primitives.Box(0.5, 0.5, 0.5), (i % 20, i // 20, 0))\nlen(poly.objects())");
        Note($"200 boxes from Python: {crates.Ms} ms, ok {crates.Ok} {crates.Error}");
        Expect(crates.Ok && crates.Ms < 5000d, $"200 boxes in {crates.Ms} ms");

        // LoadPyAddons returns a text report, which is logged on one line. RefreshPyMenu then
        // rebuilds pyMenu, and the Drop to Ground entry is searched for in that list.
        string addons = LoadPyAddons();
        Note("add-ons: " + addons.Trim().Replace("\n", " / "));
        RefreshPyMenu();
        Expect(pyMenu.Any(m => m.Contains("Drop to Ground")), "the example add-on is in the Add-ons menu (" + string.Join(" | ", pyMenu) + ")");

        var target = Scene.Objects.First(o => o.Name == "ball");
        // Raising the ball to z = 5 gives Drop to Ground something to move. Afterwards, the lowest
        // point of its world bounds (Item1.Z) must be within 0.001 of zero.
        target.Position = new Vector3(target.Position.X, target.Position.Y, 5f);
        SelectOnly(new[] { target });
        yield return Frames(2);

        var menuRun = RunAddonMenu(pyMenu.FindIndex(m => m.Contains("Drop to Ground")));
        // The object is looked up again by Id, so the check reads the object the scene holds after
        // the add-on has run.
        target = Scene.Find(target.Id);
        Expect(menuRun.Ok && MathF.Abs(target.WorldBounds().Item1.Z) < 0.001f,
            $"the add-on menu entry runs (lowest point at {target.WorldBounds().Item1.Z:0.000}) {menuRun.Error}");

        pyEditorOpen = true;
        FrameAll(null);
        yield return Frames(4);
        yield return Shot("python_editor");

        // With synthetic input on, the click on the py_run point goes through the injected queue
        // rather than the real mouse.
        ImGuiBackend.SyntheticInput = true;
        int beforeRun = Scene.Objects.Count;
        foreach (object step in ClickAt(TutCentre("py_run"), false, 8))
            yield return step;
        yield return Frames(6);
        Expect(Scene.Objects.Count > beforeRun && pyEditorOut.Contains("objects"),
            $"Run in the Python Script Editor runs the code ({Scene.Objects.Count - beforeRun} new, output '{pyEditorOut.Trim().Split('\n')[0]}')");
        yield return Shot("python_editor_run");

        pyEditorOpen = false;
        ImGuiBackend.SyntheticInput = false;
    }

    /// <summary>Drive the editor through the real WinForms window: a click selects a box,
    /// Tab enters and leaves its Edit Poly, a mouse stroke sculpts a ball, Shift + stroke
    /// smooths it and Ctrl+Z twice restores it. <see cref="ImGuiBackend.SyntheticInput"/>
    /// makes ImGui read the injected queue.</summary>
    private IEnumerable<object> RealInputTest()
    {
        // The farthest lambda captures centre by reference, so it measures from whatever centre
        // holds at the moment it is called. Centre is only set after the Draw stroke, so both
        // farthest calls measure from that post-draw centroid.
        Vector3 centre = default;
        Func<Vector3[], float> farthest = verts => verts.Max(v => (v - centre).Length());

        Fresh();
        ImGuiBackend.SyntheticInput = true;
        var vp = Viewports[ActiveViewport];
        var box = Prim(CreateKind.Box, new Vector3(-2.5f, 0f, 0f));
        box.Name = "click_box";
        // Radius and segments are set before the sphere's Prim call, while the box above was made
        // with the earlier Params.
        Params.Radius = 1f;
        Params.Segments = 32;
        var ball = Prim(CreateKind.Sphere, new Vector3(CarSpotHeight, 0f, 0f));
        ball.Name = "sculpt_ball";
        Selected.Clear();
        SelectionChanged();
        // Every viewport is framed on the same region, so the ScreenOf projections below fall on
        // the box and the ball.
        foreach (var view in Viewports)
            view.Camera.Frame(new Vector3(-4f, -2f, 0f), new Vector3(3f, 2f, 2f));
        yield return Frames(3);

        // The box is clicked at a point one unit up its centre column, projected into the active
        // viewport. The three messages posted there, with frame waits between them, make up the
        // click that the selection check relies on.
        var boxPoint = ScreenOf(vp, new Vector3(-2.5f, 0f, 1f));
        PostMouse(512, boxPoint, 0);
        yield return Frames(2);
        PostMouse(513, boxPoint, 1);
        yield return Frames(2);
        PostMouse(514, boxPoint, 0);
        yield return Frames(3);
        Expect(Selected.Count == 1 && Selected.Contains(box.Id),
            "click on the box selects it (selected: " + string.Join(",", Selected.Select(id => Scene.Find(id)?.Name)) + ")");

        // Do wraps adding the modifier and re-evaluating the stack, run on a clone of the mesh,
        // into one named step.
        Do("add edit poly", () =>
        {
            box.Modifiers.Add(new EditPolyModifier());
            box.Mesh = ModifierStack.Evaluate(box.Mesh.Clone(), box.Modifiers);
        });
        // This sets the box's active modifier to index 0, the first in its list, which is the
        // entry the Tab press enters.
        activeModifier[box.Id] = 0;
        PostKey(Keys.Tab, true);
        yield return Frames(2);
        PostKey(Keys.Tab, false);
        yield return Frames(2);
        yield return Frames(2);

        // The state is read before the second Tab, because that second press is expected to clear
        // both ModEdit and Level. tabState keeps the details for the failure message.
        bool enteredOnTab = box.ModEdit != null && Level != SubObject.None;
        string tabState = $"after Tab: modedit={box.ModEdit != null} level={Level} focus={ImGui.GetIO().WantCaptureKeyboard} sel={Selected.Count}";
        PostKey(Keys.Tab, true);
        yield return Frames(2);
        PostKey(Keys.Tab, false);
        yield return Frames(4);
        Expect(enteredOnTab && box.ModEdit == null && Level == SubObject.None,
            $"Tab enters the picked Edit Poly, Tab again leaves it (edit kept in the modifier)  [{tabState}; after 2nd: modedit={box.ModEdit != null} level={Level}]");

        SelectOnly(new[] { ball });
        ToggleSculptMode();
        Sculpt.Brush = SculptBrush.Draw;
        Sculpt.Strength = 1f;
        Sculpt.SymX = false;
        Sculpt.Radius = PlayStepUp;
        var vertsBefore = ball.Mesh.Verts.ToArray();
        // The ball's vertex centroid is moved to world space and then stepped 0.98 back along the
        // camera's forward vector, toward the viewer. For the radius-1 ball, this puts the point
        // just inside its visible front.
        var surface = Vector3.Transform(ball.Mesh.Verts.Aggregate(Vector3.Zero, (a, b) => a + b) / ball.Mesh.Verts.Count, ball.World)
                      - vp.Camera.Forward * 0.98f;
        // The stroke runs from 0.35 above that point to 0.35 below it in z, with both ends
        // projected to screen space.
        var strokeStart = ScreenOf(vp, surface + new Vector3(0f, 0f, 0.35f));
        var strokeEnd = ScreenOf(vp, surface - new Vector3(0f, 0f, 0.35f));
        PostMouse(512, strokeStart, 0);
        yield return Frames(2);
        Expect(sculptHover.Item4, "the brush circle follows the mouse on the ball");

        PostMouse(513, strokeStart, 1);
        yield return Frames(2);
        // Twelve interpolated moves are sent, one frame each. Step 6, for example, is the midpoint
        // of the stroke.
        for (int step = 1; step <= 12; step++)
        {
            PostMouse(512, Vector2.Lerp(strokeStart, strokeEnd, step / 12f), 1);
            yield return Frames(1);
        }
        PostMouse(514, strokeEnd, 0);
        yield return Frames(3);

        int raised = 0;
        // Vertices are compared by index, up to the shorter list. A vertex counts as raised if its
        // distance from the new centroid grew by more than 0.005.
        centre = ball.Mesh.Verts.Aggregate(Vector3.Zero, (q, w) => q + w) / ball.Mesh.Verts.Count;
        for (int i = 0; i < vertsBefore.Length && i < ball.Mesh.Verts.Count; i++)
        {
            if ((ball.Mesh.Verts[i] - centre).Length() > (vertsBefore[i] - centre).Length() + 0.005f)
                raised++;
        }
        Note($"{raised} vertices raised by the stroke");
        yield return Shot("real_input_sculpt");
        Expect(raised > 10, "a real mouse stroke with Draw raises the surface");

        var vertsAfterDraw = ball.Mesh.Verts.ToArray();
        // The undo name is captured so the note after the press can show whether the Shift stroke
        // opened a new undo step.
        string undoName = Undo.UndoName;
        PostKey(Keys.ShiftKey, true);
        yield return Frames(1);
        Note($"after Shift down: Input.Shift={Input.Shift} sculpting={sculpting} hover={sculptHover.Item4}");
        PostMouse(512, strokeStart, 4);
        yield return Frames(1);
        PostMouse(513, strokeStart, 5);
        yield return Frames(2);
        Note($"after press: sculpting={sculpting} hover={sculptHover.Item4} undo '{undoName}' -> '{Undo.UndoName}' brush={CurrentSculptSettings(ball).Brush}");
        for (int step = 1; step <= 12; step++)
        {
            PostMouse(512, Vector2.Lerp(strokeStart, strokeEnd, step / 12f), 5);
            yield return Frames(1);
        }
        PostMouse(514, strokeEnd, 4);
        yield return Frames(2);
        PostKey(Keys.ShiftKey, false);
        yield return Frames(2);
        Note($"highest point {farthest(vertsAfterDraw):0.000} -> {farthest(ball.Mesh.Verts.ToArray()):0.000} m from the centre");
        // Smoothing must pull the farthest vertex in by more than 0.001 compared with the mesh
        // right after the Draw stroke.
        Expect(farthest(ball.Mesh.Verts.ToArray()) < farthest(vertsAfterDraw) - 0.001f, "Shift + stroke smooths the bump");

        // Each pass holds Control before pressing Z and releases both afterwards, giving two
        // Ctrl+Z presses in total.
        for (int n = 0; n < 2; n++)
        {
            PostKey(Keys.ControlKey, true);
            yield return Frames(1);
            PostKey(Keys.Z, true);
            yield return Frames(2);
            PostKey(Keys.Z, false);
            PostKey(Keys.ControlKey, false);
            yield return Frames(2);
        }

        var restored = Scene.Find(ball.Id);
        // If the ball is gone, 99 stands in and fails the check. Otherwise, Zip pairs the original
        // and restored vertices, and the largest distance between any pair is taken.
        float change = restored == null
            ? 99f
            : vertsBefore.Zip(restored.Mesh.Verts).Max(p => Vector3.Distance(p.First, p.Second));
        Expect(change < 0.0001f, $"Ctrl+Z twice restores the ball (max change {change:0.00000} m)");
        // Sculpt mode is left if it is still on, and synthetic input is switched off, so that
        // later tests start in normal mode.
        if (SculptMode)
            ToggleSculptMode();
        ImGuiBackend.SyntheticInput = false;
    }
}
