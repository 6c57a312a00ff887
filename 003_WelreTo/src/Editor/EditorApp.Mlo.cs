/*
 * Imports every `.ydr` in one folder, frames the scene, then posts synthetic mouse messages to
 * drive the editor. It checks two behaviours: that a middle drag moves the selection only when it
 * starts over it, keeps the selection and stays under 60 ms per frame, and that clicking one eye
 * among three selected rows hides all three and a second click shows them. Each yielded value is a
 * wait (frames, a condition or a screenshot) before the next step.
 */
using System.Diagnostics;
using System.Numerics;
using WelreTo.Core.Scenes;
using WelreTo.UI;

namespace WelreTo.Editor;

public sealed partial class EditorApp
{
    /// <summary>
    /// A real GTA map: every `.ydr` of its folder goes through the same
    /// import a file dropped into the viewport gets, then middle drags and
    /// eye clicks are checked on it. The folder only exists on the user's
    /// machine, so the test is skipped without it.
    /// </summary>
    private IEnumerable<object?> MloLoad()
    {
        const string gtaFolder = @"C:\Users\solrotix3\Desktop\base_para_testes\resources\[map]\solrotix_mrpd_ydr\stream\mlo";
        if (!Directory.Exists(gtaFolder))
        {
            Note("folder not here: skipped");
            yield break;
        }

        Fresh();
        paintMode = false;
        SculptMode = false;

        // The current keymap is kept here and put back at the end; the drags below run under the
        // Industry keymap.
        Keymap industry = Settings.Keymap;
        Settings.Keymap = Keymap.Industry;

        var ydrs = Directory.GetFiles(gtaFolder, "*.ydr").ToList();
        Note($"{ydrs.Count} ydr");
        ImportFilesAsync(ydrs);
        // The import runs in the background, so this waits until `importTask` is cleared, with 120
        // as the limit passed to `Until`.
        yield return Until(() => importTask == null, 120);
        yield return Frames(10);

        Note($"objects {Scene.Objects.Count}, faces {Scene.Objects.Sum(o => o.Mesh.Faces.Count)}");
        Viewport vp = Viewports[ActiveViewport];
        vp.Camera.Ortho = false;
        vp.Shading = WelreTo.Rendering.ShadingMode.Shaded;
        FrameAll(vp);
        yield return Frames(10);

        // Lets the posted mouse messages drive ImGui; it is switched off again at the end.
        ImGuiBackend.SyntheticInput = true;

        // Picks the interior shell with the most faces; `First` throws if the scene has no shell.
        SceneObject first = Scene.Objects.Where(o => o.GtaType == GtaObjectType.InteriorShell).OrderByDescending(
            o => o.Mesh.Faces.Count).First();
        SelectOnly(first);
        Tool = Tool.Move;
        yield return Frames(10);

        // Idle frame time is the elapsed time over 30 frames divided by 30, so 450 ms reads as
        // 15.0 ms per frame.
        Stopwatch idle = Stopwatch.StartNew();
        yield return Frames(30);
        Note($"idle: {idle.ElapsedMilliseconds / 30.0:0.0} ms per frame");

        Vector2[] spots =
        [
            new Vector2(vp.X + vp.W * 0.5f, vp.Y + 30f),
            new Vector2(vp.X + vp.W * 0.5f, vp.Y + vp.H * 0.5f),
            new Vector2(vp.X + 40f, vp.Y + vp.H - 40f)
        ];
        foreach (Vector2 p in spots)
        {
            string shotBefore = PositionsSnapshot();
            string idsBefore = string.Join(",", Selected);
            _ = vp.Camera.Yaw;
            _ = vp.Camera.Target;

            // A middle drag moves the selection only when it starts over it.
            foreach (object? push in MouseTo(p, 6, 0)) yield return push;
            // Read after hovering but before pressing, this decides which of the two outcomes the
            // first check below expects.
            bool moving = MiddleOnSelection(vp);
            Note($"at {p}: over the selection {moving}");
            PostMouse(WM_MBUTTONDOWN, p, MK_MBUTTON);
            yield return Frames(2);
            idle.Restart();
            foreach (object? push in MouseTo(p + new Vector2(100, 40), 30, MK_MBUTTON)) yield return push;
            // The drag is 30 move steps covering 100 px right and 40 px down, so the elapsed time
            // is divided by 30.
            double perFrame = idle.ElapsedMilliseconds / 30.0;
            PostMouse(WM_MBUTTONUP, p + new Vector2(100, 40), 0);
            yield return Frames(6);

            Note($"  {perFrame:0.0} ms per frame, transforming {transforming}, nav {nav}, status '{status}'");
            Expect(moving ? PositionsSnapshot() != shotBefore : PositionsSnapshot() == shotBefore, $"middle drag at {p}: moves only when on the selection (on it: {moving}, moved: {PositionsSnapshot() != shotBefore})");
            Expect(string.Join(",", Selected) == idsBefore, $"middle drag at {p}: the selection did not change ({Selected.Count})");
            Expect(perFrame < 60, $"middle drag at {p}: stays fluid ({perFrame:0.0} ms per frame)");

            // Undoing the move means the next spot starts from the same positions, so its snapshot
            // comparison stays valid.
            if (PositionsSnapshot() != shotBefore) DoUndo();
            yield return Frames(4);
        }

        yield return Shot("middle_mlo");
        Tool = Tool.Select;

        List<SceneObject> walls = Scene.Objects.Where(o => o.GtaType == GtaObjectType.InteriorShell).Take(3).ToList();
        // The first child of each of the first three shells forms a second set of rows, and the
        // loop tests it before the shells.
        List<SceneObject> stuff = walls.Select(FirstChild).ToList();

        Note($"nodes {string.Join(", ", walls.Select(s => s.Name))}");

        foreach (List<SceneObject> set in new[] { stuff, walls })
        {
            // `break` ends both passes when either set has fewer than three rows.
            if (set.Count < 3) { Note("not enough rows"); break; }

            SelectOnly(set.ToArray());
            yield return Frames(20);

            // All three rows are selected, but only the middle row's eye is clicked.
            foreach (object? push in ClickAt(TutCentre("eye:" + set[1].Id), right: false)) yield return push;
            yield return Frames(30);

            Note($"{set[0].GtaType}: 1st click {Ids(set)} selected {Selected.Count}");
            Expect(set.All(o => Scene.Find(o.Id)?.Hidden == true), $"{set[0].GtaType} rows: 1st eye click hides the 3 ({Ids(set)})");

            foreach (object? push in ClickAt(TutCentre("eye:" + set[1].Id), right: false)) yield return push;
            yield return Frames(30);

            Note($"{set[0].GtaType}: 2nd click {Ids(set)} selected {Selected.Count}");
            Expect(set.All(o => Scene.Find(o.Id)?.Hidden == false), $"{set[0].GtaType} rows: 2nd click on the same eye shows the 3 ({Ids(set)})");

            yield return Shot("mlo_eye_" + set[0].GtaType);
        }

        Settings.Keymap = industry;
        Tool = Tool.Select;
        ImGuiBackend.SyntheticInput = false;
    }
}
