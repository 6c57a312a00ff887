/*
 * Runs seeded rounds of random input against the live editor window and collects every problem it
 * sees. The input is menu commands, keys, clicks, drags, popup picks and wheel turns. RunChaos is
 * an iterator: after posting input it yields the value of Frames or MouseTo, so whoever steps
 * through it sets the pace before the next check runs. After each action it checks frame errors,
 * mesh problems and error status text. For menu commands that change the scene, it also checks
 * that an undo brings back the scene signature taken beforehand. Problems pile up in a local list,
 * are printed at the end and fail a single Expect.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows.Forms;
using ImGuiNET;
using SharpDX;
using SharpDX.D3DCompiler;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using Device = SharpDX.Direct3D11.Device;
using Buffer = SharpDX.Direct3D11.Buffer;
using DXResource = SharpDX.Direct3D11.Resource;
using MemoryStream = System.IO.MemoryStream;
using WelreTo.Core;
using WelreTo.Core.Addons;
using WelreTo.Core.Mesh;
using WelreTo.Core.Scenes;
using WelreTo.UI;
using Vector2 = System.Numerics.Vector2;
using Vector3 = System.Numerics.Vector3;
using Vector4 = System.Numerics.Vector4;

namespace WelreTo.Editor;

public sealed partial class EditorApp : IDisposable, IAddonHost
{
    // --- chaos loop ---
    //
    // Drives the real editor with random clicks, keys, drags, wheel turns and
    // menu commands, and reports every problem it runs into.
    private IEnumerable<object> RunChaos()
    {
        // Ten seeds of 400 actions each by default; environment variables can raise either count,
        // and a value that is missing, not a number, or zero or less keeps the default.
        var seeds = 10;
        var actions = 400;

        if (int.TryParse(Environment.GetEnvironmentVariable("LANDENOR_CHAOS_ACTIONS"), out var ca) && ca > 0)
        {
            actions = ca;
        }
        if (int.TryParse(Environment.GetEnvironmentVariable("LANDENOR_CHAOS_SEEDS"), out var cs) && cs > 0)
        {
            seeds = cs;
        }

        var cmds = Commands().Where(c => c.Available == null || SafeBool(c.Available)).ToList();
        Note($"{cmds.Count} commands, {seeds} x {actions} random actions");

        var problems = new List<string>();
        void Problem(string text) => problems.Add(text);
        // frameErrsBefore lets the summary report only the frame errors raised during this run,
        // not ones counted earlier.
        int undos = 0, undoBad = 0, frameErrsBefore = FrameErrorCount, acts = 0;
        var perCmd = new Dictionary<string, int>();

        int first = 1;
        // Seeds run from first up to first + seeds - 1, for example first 5 and seeds 10 give
        // seeds 5 to 14, so a failing seed reported in a problem line can be started on its own.
        if (int.TryParse(Environment.GetEnvironmentVariable("LANDENOR_CHAOS_FIRST"), out var cf) && cf > 0) first = cf;
        for (var seed = first; seed < first + seeds; seed++)
        {
            // The same seed always gives the same Random sequence, for example seed 1 gives 7919
            // and seed 2 gives 15838.
            var rnd = new Random(seed * 7919);
            // Each round starts from a fresh scene with paint and sculpt off and synthetic input
            // on, and every viewport framed on the same box from (-5,-5,-1) to (5,5,4).
            Fresh();
            paintMode = false; SculptMode = false;
            WelreTo.UI.ImGuiBackend.SyntheticInput = true;
            Setup(rnd);
            foreach (var vp in Viewports)
            {
                vp.Camera.Frame(new Vector3(-5, -5, -1), new Vector3(5, 5, 4));
            }

            yield return Frames(4);

            for (var step = 0; step < actions; step++)
            {
                var what = "";
                int errBefore = FrameErrorCount;
                var vp = Viewports[ActiveViewport];
                // One roll picks the action by range: below 0.3 a command (30%), 0.3 to 0.5 a key
                // (20%), 0.5 to 0.7 a click (20%), 0.7 to 0.85 a drag (15%), 0.85 to 0.95 a popup
                // pick (10%), and the rest a wheel turn (5%).
                var roll = rnd.NextDouble();

                // Actions can delete meshes, so the scene is set up again once fewer than two mesh
                // objects remain.
                if (Scene.Objects.Count(o => IsMeshObj(o)) < 2)
                {
                    Setup(rnd);
                }
                // chaosLast holds the label of the step now running.
                chaosLast = $"seed {seed} #{step}";
                if (roll < 0.3)
                {
                    // A menu command, run straight through the real code.
                    var cmd = cmds[rnd.Next(cmds.Count)];
                    // The popup pick here only opens the menu; the chosen command is still run
                    // directly below either way.
                    if (rnd.NextDouble() < 0.5)
                    {
                        // Sometimes go through the real popup, so the menu
                        // buttons and their own enabled checks run too.
                        RandomPick(rnd);
                        yield return Frames(2);
                    }
                    what = "command " + cmd.Label;
                    ChaosMark(what);

                    if (cmd.Available != null && !SafeBool(cmd.Available))
                    {
                        what += " (disabled)";
                    }
                    else
                    {
                        // Undo and Redo themselves are not checked by undoing
                        // them, and neither are selection, view, toggle, frame
                        // and snap commands.
                        bool undoRedo = cmd.Label is "Undo" or "Redo";

                        // Only commands outside these label groups get a scene signature and an
                        // undo check; before stays null for the rest.
                        bool check = !undoRedo && !cmd.Label.StartsWith("Select") && !cmd.Label.Contains("View") && !cmd.Label.StartsWith("Toggle") && !cmd.Label.StartsWith("Frame") && !cmd.Label.StartsWith("Snap");
                        // State a command may read but must not change,
                        // logged next to any problem it reports.
                        var state = $"level {Level}, active {Current?.Name}, {Selected.Count} selected, sub {(Current == null ? "-" : $"{SubSel(Current).Faces.Count}f/{SubSel(Current).Edges.Count}e/{SubSel(Current).Verts.Count}v")}";
                        var before = check ? SceneSig() : null;
                        // The undo stamp taken here tells whether the command pushed an undo step,
                        // by comparing it after the command has run.
                        var stamp = Undo.LastStamp;
                        Exception? threw = null;
                        try
                        {
                            cmd.Run();
                        }
                        catch (Exception ex)
                        {
                            threw = ex;
                        }
                        // An exception is logged as a problem but does not stop the step, so the
                        // frame, mesh and status checks below still run.
                        if (threw != null)
                        {
                            Problem($"seed {seed} #{step} {cmd.Label}: threw {threw.GetType().Name}: {threw.Message}");
                        }

                        yield return Frames(3);

                        checkOpen = false;
                        if (ModalActive)
                        {
                            // A dialog the command left open is cancelled; if
                            // nothing was pushed onto the undo log, the scene
                            // has to be what it was before.
                            CancelModal();
                            yield return Frames(2);
                            // The scene must match the earlier signature only when no undo step
                            // was pushed; if the cancelled tool did push one, no check is made
                            // here.
                            if (check && Undo.LastStamp == stamp && SceneSig() != before)
                            {
                                Problem($"seed {seed} #{step} {cmd.Label}: cancelling the tool did not restore the mesh");
                            }
                        }
                        else if (check && Undo.LastStamp != stamp && SceneSig() != before)
                        {
                            // An undo step checks itself: undo it straight
                            // back, and the scene has to be what it was before
                            // that command ran.
                            undos++;
                            // Only a command that both pushed an undo step and changed the
                            // signature gets undone here.
                            DoUndo();
                            yield return Frames(2);
                            if (SceneSig() != before)
                            {
                                undoBad++;
                                Problem($"seed {seed} #{step} {cmd.Label}: undo did not bring the scene back ({state}; undo step '{Undo.UndoName}')");
                                Note("  before: " + before);
                                Note("  after:  " + SceneSig()!);
                            }
                            // Redo follows 60% of the time, so later steps run on both undone and
                            // redone scenes.
                            if (rnd.NextDouble() < 0.6)
                            {
                                DoRedo();
                                yield return Frames(2);
                            }
                        }
                    }
                }
                else if (roll < 0.5)
                {
                    // A key, sometimes with a modifier. Escape and Return are
                    // what end a transform, so the chaos needs them too or
                    // those paths never get run.
                    bool ctrl = rnd.NextDouble() < 0.15;
                    // The modifiers exclude each other: Ctrl 15%, otherwise Shift 20%, otherwise
                    // Alt 15%; with Ctrl the key comes from the separate Ctrl key list.
                    bool shift = !ctrl && rnd.NextDouble() < 0.2;
                    bool alt = !ctrl && !shift && rnd.NextDouble() < 0.15;
                    var key = ctrl
                        ? ChaosCtrlKeys[rnd.Next(ChaosCtrlKeys.Length)]
                        : ChaosKeys[rnd.Next(ChaosKeys.Length)];
                    // Leave the F keys with an Alt alone, since that is not
                    // something anyone does on purpose.
                    if (alt && key >= Keys.F1 && key <= Keys.F24)
                    {
                        alt = false;
                    }
                    what = $"key {(ctrl ? "Ctrl+" : "")}{(shift ? "Shift+" : "")}{(alt ? "Alt+" : "")}{key}";
                    ChaosMark(what);
                    var mods = new List<Keys>();
                    if (ctrl)
                    {
                        mods.Add(Keys.ControlKey);
                    }
                    if (shift)
                    {
                        mods.Add(Keys.ShiftKey);
                    }
                    if (alt)
                    {
                        mods.Add(Keys.Menu);
                    }
                    // Modifiers go down a frame before the key and come up only after it is
                    // released, so the key is seen while they are held.
                    foreach (var k in mods)
                    {
                        PostKey(k, true);
                    }
                    yield return Frames(1);
                    PostKey(key, true);
                    yield return Frames(2);
                    PostKey(key, false);
                    yield return Frames(1);
                    foreach (var k in mods)
                    {
                        PostKey(k, false);
                    }
                    yield return Frames(2);
                    // The mouse is moved before Return or Escape, so a transform gets some motion
                    // to apply or throw away.
                    if (transforming || ModalActive)
                    {
                        // Finish or cancel whatever the key started, with
                        // Return or Escape.
                        foreach (var f in MouseTo(RandomPointIn(vp, rnd), 6))
                        {
                            yield return f;
                        }
                        var finish = rnd.NextDouble() < 0.5 ? Keys.Escape : Keys.Return;
                        PostKey(finish, true);
                        yield return Frames(1);
                        PostKey(finish, false);
                        yield return Frames(3);
                    }
                }
                else if (roll < 0.7)
                {
                    // A click, sometimes with a modifier or the right button.
                    var at = RandomPointIn(vp, rnd);
                    foreach (var f in MouseTo(at, 4))
                    {
                        yield return f;
                    }
                    yield return Frames(1);
                    var io = ImGui.GetIO();
                    // The cursor has already been moved; if ImGui reports that it wants the mouse,
                    // only the press is skipped, because the point is over one of its windows.
                    if (io.WantCaptureMouse)
                    {
                        what = "click skipped (over a window)";
                    }
                    else
                    {
                    bool right = rnd.NextDouble() < 0.12;
                    // Ctrl is picked 20% of the time and otherwise Shift 20%, so Shift comes out
                    // at 16%; the same flag value is ORed into the button flags of the down
                    // message.
                    var mod = rnd.NextDouble() < 0.2 ? 8 : rnd.NextDouble() < 0.2 ? 4 : 0; // ctrl, shift
                    what = $"{(right ? "right " : "")}click {(mod == 8 ? "Ctrl " : mod == 4 ? "Shift " : "")}at {at.X:0},{at.Y:0}";
                    ChaosMark(what);
                    if (mod == 8) PostKey(Keys.ControlKey, true);
                    if (mod == 4) PostKey(Keys.ShiftKey, true);
                    PostMouse(right ? 0x204 : 0x201, at, (right ? 2 : 1) | mod);
                    yield return Frames(2);
                    PostMouse(right ? 0x205 : 0x202, at, mod);
                    yield return Frames(2);
                    if (mod == 8) PostKey(Keys.ControlKey, false);
                    if (mod == 4) PostKey(Keys.ShiftKey, false);
                    yield return Frames(1);
                    if (right)
                    {
                        // Close whatever context menu the right-click above
                        // opened, so it does not sit over everything else.
                        PostKey(Keys.Escape, true);
                        yield return Frames(1);
                        PostKey(Keys.Escape, false);
                        yield return Frames(2);
                    }
                    }
                }
                else if (roll < 0.85)
                {
                    // A drag with the left or middle button, the middle one
                    // sometimes with Alt, which is how a gizmo gets exercised
                    // and how a view gets panned.
                    var start = RandomPointIn(vp, rnd);
                    var end = RandomPointIn(vp, rnd);
                    foreach (var f in MouseTo(start, 4))
                    {
                        yield return f;
                    }
                    yield return Frames(1);
                    var io2 = ImGui.GetIO();
                    if (io2.WantCaptureMouse)
                    {
                        what = "drag skipped (over a window)";
                    }
                    else
                    {
                    var button = rnd.Next(3);
                    bool alt = button == 1 && rnd.NextDouble() < 0.5;
                    // Button 0 is a left drag and button 1 a middle drag with button flag 16;
                    // button 2 goes back to the left messages but starts on the gizmo.
                    var down = button != 0 ? 0x207 : 0x201;
                    var up = button != 0 ? 0x208 : 0x202;
                    var buttons = button != 0 ? 16 : 1;
                    if (button == 2)
                    {
                        // Left button again, but starting on the gizmo.
                        down = 0x201;
                        up = 0x202;
                        buttons = 1;
                    }
                    what = $"drag {(button == 0 ? "left" : button == 1 ? "middle" : "left (after gizmo pick)")}{(alt ? " Alt" : "")} {start.X:0},{start.Y:0}" + $" -> {end.X:0},{end.Y:0}";
                    ChaosMark(what);
                    // Start next to the active object's origin, where its
                    // gizmo is.
                    if (button == 2 && Selected.Count > 0)
                    {
                        var ot = Scene.Find(ActiveId);
                        if (ot != null)
                        {
                            // The start point is moved to 30 pixels right of the active object's
                            // origin on screen, if that object is found.
                            start = ScreenOf(vp, Vector3.Transform(Vector3.Zero, ot.World)) + new Vector2(30, 0);
                        }
                    }
                    if (alt) PostKey(Keys.Menu, true);
                    PostMouse(down, start, buttons);
                    yield return Frames(2);
                    // The pointer moves in 8 to 17 steps with the button flags held, then is
                    // released with no buttons at the end point.
                    foreach (var f in MouseTo(end, 8 + rnd.Next(10), buttons))
                    {
                        yield return f;
                    }
                    PostMouse(up, end, 0);
                    yield return Frames(2);
                    if (alt) PostKey(Keys.Menu, false);
                    yield return Frames(1);
                    }
                }
                else if (roll < 0.95)
                {
                    what = RandomPick(rnd);
                    ChaosMark(what);
                    yield return Frames(3);
                }
                else
                {
                    // The wheel, over one of the 3D views so it lands on
                    // one.
                    var end = RandomPointIn(vp, rnd);
                    foreach (var f in MouseTo(end, 3))
                    {
                        yield return f;
                    }
                    // A multiple of 120 from 1 to 3 notches in either direction, for example -240.
                    var wheel = (rnd.NextDouble() < 0.5 ? 120 : -120) * (1 + rnd.Next(3));
                    what = $"wheel {wheel}";
                    ChaosMark(what);
                    // The delta goes in the upper 16 bits of wParam; lParam packs Y above X, each
                    // offset by the form's location, with X masked to its low 16 bits.
                    PostMessage(((Control)form).Handle, 0x20A, (IntPtr)(wheel << 16), (IntPtr)((int)(end.Y + form.Location.Y) << 16 | (int)(end.X + form.Location.X) & 0xFFFF));
                    yield return Frames(2);
                }
                // A transform still running after any action is cancelled with Escape, so the next
                // step does not start inside one.
                if (transforming)
                {
                    PostKey(Keys.Escape, true);
                    yield return Frames(1);
                    PostKey(Keys.Escape, false);
                    yield return Frames(2);
                }

                // Anything any of the rolls above caused is checked here -
                // every action taken, not only a menu command or an undo.

                perCmd[what.Split(' ')[0]] = perCmd.GetValueOrDefault(what.Split(' ')[0]) + 1;

                // Only frame errors raised during this step count, by comparing against the count
                // taken when the step began.
                if (FrameErrorCount != errBefore)
                {
                    Problem($"seed {seed} #{step} {what}: frame error: {LastFrameError?.Split('\n')[0]}");
                }
                foreach (var o in Scene.Objects)
                {
                    if (o.Mesh != null)
                    {
                        var meshErr = MeshProblem(o.Mesh);
                        if (meshErr != null)
                        {
                            Problem($"seed {seed} #{step} {what}: {o.Name}: {meshErr}");
                            // Only the first bad mesh in a step is reported, to keep one broken
                            // step from filling the list.
                            break;
                        }
                    }
                }
                if (status != null && status.StartsWith("Error"))
                {
                    Problem($"seed {seed} #{step} {what}: status \"{status}\"");
                    // Clearing the status keeps one error message from being reported again on
                    // every following step.
                    status = "";
                }

                // A screenshot is taken after every 200th step, for example step 199 of seed 1
                // gives chaos_s1_200.
                if (step % 200 == 199)
                {
                    yield return Shot($"chaos_s{seed}_{step + 1}");
                }

                acts++;
            }
            // A dialog left open at the end of a round is cancelled before the next seed starts a
            // fresh scene.
            if (ModalActive) CancelModal();
            if (Level != 0) SetLevel(Level);
        }
        // Synthetic input is switched off only once all seeds are done.
        WelreTo.UI.ImGuiBackend.SyntheticInput = false;
        Note($"{acts} actions: " + string.Join(", ", perCmd.OrderByDescending(k => k.Value).Select(k => $"{k.Key}={k.Value}")));
        Note($"undo checked {undos} times, {undoBad} failed; frame errors {FrameErrorCount - frameErrsBefore}");
        foreach (var p in problems)
        {
            Note("PROBLEM " + p);
        }
        // The run passes only if no problem at all was collected, whatever kind it was.
        Expect(problems.Count == 0, $"{acts} random actions in the real window: {problems.Count} problem(s)");
    }
}
