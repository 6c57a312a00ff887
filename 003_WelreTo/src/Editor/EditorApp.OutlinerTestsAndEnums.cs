/*
 * Two editor self-tests are written as coroutines that yield frame waits, clicks and screenshots
 * to a runner. Private enums and a row struct used by the outliner, hub, navigation and property
 * panels follow them. The outliner test builds four boxes and turns each into a drawable. It then
 * drives synthetic mouse and key input to Shift-select a range and toggle visibility through a
 * row's eye icon. The radius test places a near and a far box, switches the map view radius
 * setting, and inspects drawList and picking. Both tests put the settings they change back when
 * done.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using WelreTo.Core.Mesh;
using WelreTo.Core.Scenes;
using WelreTo.UI;
using WF = System.Windows.Forms;

namespace WelreTo.Editor;

/// <summary>The multi-viewport WelreTo editor window.</summary>
public sealed partial class EditorApp : IDisposable, WelreTo.Core.Addons.IAddonHost
{
    /// <summary>Outliner test: a Shift+click selects a row range, and the eye on one selected
    /// row hides every selected row (and shows them again), for each keymap, with and without
    /// Shift held on the eye.</summary>
    private IEnumerable<object> TestOutlinerShiftEye()
    {
        // Posted clicks and keys only reach ImGui with synthetic input on. The finally block turns
        // it off and restores the keymap even if the runner disposes the iterator early.
        ImGuiBackend.SyntheticInput = true;
        Keymap savedKeymap = Settings.Keymap;
        try
        {
            // Three keymaps times two eye modes gives six runs. Each run starts from Fresh(), so
            // hidden flags and selection from the previous run do not carry over.
            foreach (Keymap keymap in new[] { Keymap.Max, Keymap.Industry, default(Keymap) })
            {
                foreach (bool shiftEye in new[] { false, true })
                {
                    Fresh();
                    Settings.Keymap = keymap;
                    paintMode = false;
                    SculptMode = false;
                    Tool = Tool.Select;
                    var meshes = new List<SceneObject>();
                    // Reads each box's Hidden flag from the scene by id at call time, giving text
                    // such as "hidden hidden hidden shown" for the messages.
                    string State() => string.Join(" ", meshes.Select(o => Scene.Find(o.Id).Hidden ? "hidden" : "shown"));

                    for (int i = 0; i < 4; i++)
                    {
                        // Boxes sit 3 units apart on X (0, 3, 6, 9) and are named with a two-digit
                        // index, e.g. ext_02_high_0. Each is re-fetched by id after CreateDrawable
                        // and two frames.
                        SceneObject box = Prim(CreateKind.Box, new Vector3(i * 3, 0f, 0f));
                        box.Name = $"ext_{i:00}_high_0";
                        SelectOnly(new[] { box });
                        CreateDrawable();
                        yield return Frames(2);
                        meshes.Add(Scene.Find(box.Id));
                    }
                    SelectNone();
                    yield return Frames(10);

                    string tag = $"[{keymap}{(shiftEye ? ", Shift held on the eye" : "")}]";
                    // A plain click on row 0 and then a click on row 2 with modifier 4 should
                    // select rows 0 through 2. The eye click below uses the same 4 when Shift is
                    // held.
                    foreach (object step in UClick(TutCentre("row:" + meshes[0].Id), 0)) yield return step;
                    yield return Frames(20);
                    foreach (object step in UClick(TutCentre("row:" + meshes[2].Id), 4)) yield return step;
                    yield return Frames(20);

                    List<int> selected = Selected.ToList();
                    Note(tag + " selected: " + string.Join(", ", selected.Select(id => Scene.Find(id).Name)));
                    // Requiring at least three selected ids accepts the row between the two
                    // clicked ones without naming it.
                    Expect(selected.Contains(meshes[0].Id) && selected.Contains(meshes[2].Id) && selected.Count >= 3,
                        $"{tag} Shift+click selects the range ({selected.Count})");

                    // Row 1's eye is inside the selection but was never clicked directly, so the
                    // toggle has to spread to the whole selection. Shift is pressed and released
                    // as key events, with frames around each so the state registers.
                    Vector2 eye = TutCentre("eye:" + meshes[1].Id);
                    if (shiftEye)
                    {
                        PostKey(WF.Keys.ShiftKey, true);
                        yield return Frames(2);
                    }
                    foreach (object step in UClick(eye, shiftEye ? 4 : 0)) yield return step;
                    if (shiftEye)
                    {
                        PostKey(WF.Keys.ShiftKey, false);
                        yield return Frames(2);
                    }
                    yield return Frames(6);

                    Note($"{tag} after the eye: {State()}, selected {Selected.Count}");
                    // Checks the selection captured before the click, and also that row 3, outside
                    // it, stays shown.
                    Expect(selected.All(id => Scene.Find(id).Hidden) && !Scene.Find(meshes[3].Id).Hidden,
                        tag + " the eye hides every selected row, not the 4th (" + State() + ")");
                    // Only one of the six runs takes the screenshot.
                    if (keymap == Keymap.Max && !shiftEye)
                        yield return Shot("user_shift_eye");

                    // A second click on the same eye should show all four boxes again.
                    foreach (object step in UClick(eye, shiftEye ? 4 : 0)) yield return step;
                    yield return Frames(6);
                    Expect(meshes.All(o => !Scene.Find(o.Id).Hidden),
                        tag + " the eye again shows them (" + State() + ")");
                }
            }
        }
        finally
        {
            Settings.Keymap = savedKeymap;
            ImGuiBackend.SyntheticInput = false;
        }
    }

    /// <summary>Map view radius test: with the radius on, a box near the camera is drawn and a
    /// far one is neither drawn nor pickable; with it off both draw; a selected far box shows.</summary>
    private IEnumerable<object> TestMapViewRadius()
    {
        Fresh();
        Camera cam = Viewports[ActiveViewport].Camera;
        SceneObject near = Scene.Add("near_box", Primitives.Box(2f, 2f, 2f, 1, 1, 1, 0), cam.Target, default);
        SceneObject far = Scene.Add("far_box", Primitives.Box(30f, 30f, 30f, 1, 1, 1, 0), cam.Target + cam.Forward * MaxFlySpeed, default);
        Selected.Clear();
        bool radiusWasOn = Settings.MapViewRadiusOn;
        float radiusWas = Settings.MapViewRadius;
        // With the radius off, both boxes must appear in drawList first. This rules out the far
        // box being missing for another reason.
        Settings.MapViewRadiusOn = false;
        yield return Frames(3);

        bool bothDrawnOff = drawList.Contains(near) && drawList.Contains(far);
        Settings.MapViewRadiusOn = true;
        // The radius is the eye-to-target distance plus 100, so the near box, placed at the
        // target, falls 100 units inside it.
        Settings.MapViewRadius = Vector3.Distance(cam.Eye, cam.Target) + 100f;
        yield return Frames(3);

        bool nearDrawn = drawList.Contains(near);
        bool farCulled = !drawList.Contains(far);
        // The ray starts 50 units above the far box and points down through it. The filter keeps
        // only objects within the radius of the eye, so a null hit, or a hit on any other object,
        // counts as unpickable.
        var ray = new Ray(far.Position + new Vector3(0f, 0f, 50f), -Vector3.UnitZ);
        PickHit? hit = Picking.PickObject(Scene, ref ray, o => Vector3.Distance(o.Position, cam.Eye) <= Settings.MapViewRadius);
        bool farUnpickable = hit is not PickHit h || h.Object != far;
        // Selection should make the far box draw even though it lies outside the radius.
        SelectOnly(new[] { far });
        yield return Frames(2);

        bool selectedShown = drawList.Contains(far);
        // The settings are restored before Expect so that a failed check does not leave them
        // changed.
        Settings.MapViewRadiusOn = radiusWasOn;
        Settings.MapViewRadius = radiusWas;
        Expect(bothDrawnOff && nearDrawn && farCulled && farUnpickable && selectedShown,
            $"MODEL mode view radius {Vector3.Distance(cam.Eye, cam.Target) + 100f:0} m: the box near the camera is drawn ({nearDrawn}), the one 600 m away is not ({farCulled}) and cannot be picked ({farUnpickable}); setting off both drawn ({bothDrawnOff}); selected, it shows ({selectedShown})");
    }

    private enum GimsIcon
    {
        None,
        Import,
        Export,
        Materials,
        Tools,
        Settings,
        Info,
        Cache,
        Check,
        Send,
        Mlo,
        Collision,
        Play,
        Cube,
    }

    private enum HubPage
    {
        Home,
        Export,
        Mlo,
        Object,
        Collision,
        Checks,
        Coming,
        Tripo,
        Tools,
        Anim,
        GTools,
        Create,
        Settings,
        Info,
        Results,
    }

    private enum NavMode
    {
        None,
        Pan,
        Orbit,
        Zoom,
        Fly,
    }

    /// <summary>One outliner row: an object with its children, or a folder with its objects.</summary>
    private struct ORow
    {
        public SceneObject Obj;
        public List<SceneObject> Kids;
        public string Folder;
        public List<SceneObject> FolderObjs;
        public int Depth;
    }

    /// <summary>
    /// Power-of-two values let filters combine with bitwise OR, e.g. Meshes | Lights is 9. None (0)
    /// sets no bits.
    /// </summary>
    [Flags]
    private enum OutFilter
    {
        None = 0,
        Meshes = 1,
        Drawables = 2,
        Collisions = 4,
        Lights = 8,
        Rooms = 16,
        Instances = 32,
        Hidden = 64,
        Selected = 128,
    }

    private enum PropTab
    {
        Map,
        Tool,
        Scene,
        Object,
        Modifiers,
        Data,
        Material,
        Light,
        Paint,
        Gta,
        Weapon,
        Vehicle,
        Ped,
        Tripo,
        Addons,
        // The first tab as map mode names it (the map's props) and as model mode names it.
        Props = Map,
        /// <summary>
        /// Props and Models share values with Map and Object, so ToString on those values may
        /// return either name.
        /// </summary>
        Models = Object,
    }
}
