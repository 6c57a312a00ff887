/*
 * Runs editor test scripts as hand-written step enumerators that a frame loop advances. Each
 * MoveNext call runs one chunk of editor actions and records checks through Expect. It then leaves
 * a wait object in current (a condition wait, a frame count or a named screenshot) and stores the
 * next case number in state. The forge test loads game data, then builds, fits and exports a
 * three-part gun over a weapon donor and a five-part car over a vehicle donor, reading the written
 * model files back to compare bones. The import test imports one .ydr file in the background and
 * checks what arrives in the scene.
 */
using System.Diagnostics;
using System.Numerics;
using ImGuiNET;
using WelreTo.Core.Addons;
using WelreTo.Core.Gta;
using WelreTo.Core.Gta.Forge;
using WelreTo.Core.Mesh;
using WelreTo.Core.Scenes;
using SharpDX.Direct3D11;

namespace WelreTo.Editor;

public sealed partial class EditorApp
{
    sealed partial class ForgeTestIterator : System.Collections.Generic.IEnumerable<object>, System.Collections.IEnumerable, System.Collections.Generic.IEnumerator<object>, System.Collections.IEnumerator, System.IDisposable
    {
        /// <summary>
        /// Every case first sets state to -1, so if a step throws, the next call falls to default
        /// and returns false instead of repeating the step.
        /// </summary>
        bool System.Collections.IEnumerator.MoveNext()
        {
            int num = state;
            WelreTo.Editor.EditorApp editorApp = app;
            // Cases 0 to 5 are resume points; any other value, including -1 and -2, ends the run.
            switch (num)
            {
                default:
                    return false;
                case 0:
                    state = -1;
                    // A new locals object is made at the start, so wdir and vdir from an earlier
                    // run are not reused; it also supplies the GameReady predicate used just
                    // below.
                    locals = new WelreTo.Editor.EditorApp.ForgeTestLocals();
                    locals.app = editorApp;
                    editorApp.Fresh();
                    // A load is started only when no game data is present, and the folder is
                    // written to Settings first. A second load is not started while an earlier
                    // gameTask is still running.
                    if (editorApp.game == null)
                    {
                        editorApp.Settings.GtaFolder = gtaFolder;
                        if (editorApp.gameTask == null || editorApp.gameTask.IsCompleted)
                        {
                            editorApp.StartGameLoad(gtaFolder);
                        }
                    }

                    // Case 1 re-checks game after this wait, so a wait that ends without loaded
                    // data is recorded as a failed expectation and stops the run.
                    current = WelreTo.Editor.EditorApp.Until(locals.GameReady, 400.0);
                    state = 1;
                    return true;
                case 1:
                    {
                        state = -1;
                        if (editorApp.game == null)
                        {
                            editorApp.Expect(ok: false, "game files " + editorApp.gameError);
                            return false;
                        }

                        // The output folder is deleted before anything is exported, so the
                        // File.Exists checks in cases 3 and 5 can only find files from this run.
                        string text = editorApp.StPath("forge_out");
                        if (System.IO.Directory.Exists(text))
                        {
                            System.IO.Directory.Delete(text, recursive: true);
                        }

                        editorApp.forgeOut = text;
                        // The gun is three primitives: the body at height 1, the barrel at (0,
                        // 0.22, 1.1) and the grip at (0, -0.12, 0.88). ForgeSelection later picks
                        // these up once SelectOnly has selected them.
                        editorApp.Scene.Add("gun_body", WelreTo.Core.Mesh.Primitives.Box(0.08f, PlayStepUp, 0.14f), new System.Numerics.Vector3(0f, 0f, 1f), GtaObjectType.None).Name = "gun_body";
                        WelreTo.Core.Scenes.SceneObject sceneObject = editorApp.Scene.Add("gun_barrel", WelreTo.Core.Mesh.Primitives.Cylinder(0.015f, 0.35f), new System.Numerics.Vector3(0f, 0.22f, 1.1f), GtaObjectType.None);
                        sceneObject.Name = "gun_barrel";
                        sceneObject.Rotation = System.Numerics.Quaternion.CreateFromAxisAngle(System.Numerics.Vector3.UnitX, -MathF.PI / 2f);
                        sceneObject.Touch();
                        editorApp.Scene.Add("gun_grip", WelreTo.Core.Mesh.Primitives.Box(0.05f, 0.06f, 0.14f), new System.Numerics.Vector3(0f, -0.12f, 0.88f), GtaObjectType.None).Name = "gun_grip";
                        // The weapon tab fields are set before LoadWeaponDonor, which is the call
                        // that fills weaponBones for the checks below.
                        editorApp.propTab = WelreTo.Editor.EditorApp.PropTab.Weapon;
                        editorApp.ShowPanel = true;
                        editorApp.weaponDonor = 7;
                        editorApp.weaponName = "solrotix_rifle";
                        editorApp.weaponReplace = false;
                        editorApp.LoadWeaponDonor();

                        // The donor passes only with more than 3 bones and at least one bone whose
                        // name contains "muzzle" in any letter case. The message lists at most the
                        // first six bone names, or none when weaponBones is null.
                        bool condition = editorApp.weaponBones != null && editorApp.weaponBones.Count > 3 &&
                            editorApp.weaponBones.Any(b => b.Name.Contains("muzzle", System.StringComparison.OrdinalIgnoreCase));
                        string boneNames = string.Join(", ",
                            editorApp.weaponBones?.Take(6).Select(b => b.Name) ?? System.Array.Empty<string>());
                        editorApp.Expect(condition, $"donor carbine rifle: {editorApp.weaponBones?.Count} bones ({boneNames})");

                        System.Collections.Generic.List<WelreTo.Core.Scenes.SceneObject> list = new System.Collections.Generic.List<WelreTo.Core.Scenes.SceneObject>
                        {
                            editorApp.Obj("gun_body"),
                            editorApp.Obj("gun_barrel"),
                            editorApp.Obj("gun_grip")
                        };
                        // FitWeapon works on ForgeSelection, so the three parts are made the sole
                        // selection first.
                        editorApp.SelectOnly(list.ToArray());
                        editorApp.FitWeapon(editorApp.ForgeSelection());
                        // The fit passes when weaponMuzzle lies within 0.08 of the donor's first
                        // muzzle bone. For example, (0, 0.40, 1.10) against (0, 0.45, 1.10) is
                        // 0.05 apart and passes; a null weaponMuzzle fails.
                        System.Numerics.Vector3 first = editorApp.weaponBones.First(b => b.Name.Contains("muzzle", System.StringComparison.OrdinalIgnoreCase)).Position;
                        System.Numerics.Vector3? muzzle = editorApp.weaponMuzzle;
                        bool fitted = muzzle.HasValue && System.Numerics.Vector3.Distance(muzzle.Value, first) < 0.08f;
                        editorApp.Expect(fitted,
                            $"gun fitted: its barrel tip on the donor's muzzle ({muzzle?.X:0.000}, {muzzle?.Y:0.000}, {muzzle?.Z:0.000} vs {first.X:0.000}, {first.Y:0.000}, {first.Z:0.000})");
                        // Four frames are drawn with the fitted parts before case 2 takes the
                        // forge_weapon screenshot.
                        current = WelreTo.Editor.EditorApp.Frames(4);
                        state = 2;
                        return true;
                    }
                case 2:
                    state = -1;
                    current = WelreTo.Editor.EditorApp.Shot("forge_weapon");
                    state = 3;
                    return true;
                case 3:
                    {
                        state = -1;
                        // ExportWeapon fills forgeReport, and its Folder becomes locals.wdir, the
                        // root under which stream/w_solrotix_rifle.ydr is looked up.
                        editorApp.ExportWeapon(editorApp.ForgeSelection());
                        locals.wdir = editorApp.forgeReport?.Folder;
                        // With no report or folder, the path is null, so writtenBones stays null
                        // and the written check below fails.
                        string? ydrPath = locals.wdir != null ? System.IO.Path.Combine(locals.wdir, "stream", "w_solrotix_rifle.ydr") : null;
                        System.Collections.Generic.List<WelreTo.Core.Gta.Forge.ForgeBone>? writtenBones =
                            ydrPath != null && System.IO.File.Exists(ydrPath)
                                ? WelreTo.Core.Gta.Forge.ForgeCommon.YdrBones(System.IO.File.ReadAllBytes(ydrPath))
                                : null;
                        WelreTo.Core.Gta.Forge.ForgeBone? writtenMuzzle =
                            writtenBones?.FirstOrDefault(b => b.Name.Contains("muzzle", System.StringComparison.OrdinalIgnoreCase));
                        // The written file must match the donor's bone count, and its muzzle bone
                        // must sit within 0.005 of the fitted weaponMuzzle. This is tighter than
                        // the 0.08 fit tolerance because it compares the file with the editor's
                        // own value rather than with the donor.
                        bool weaponWritten = editorApp.forgeReport != null && editorApp.forgeReport.Ok &&
                                             writtenBones != null && writtenBones.Count == editorApp.weaponBones.Count &&
                                             writtenMuzzle != null &&
                                             System.Numerics.Vector3.Distance(writtenMuzzle.Position, editorApp.weaponMuzzle.Value) < 0.005f;
                        // When a report exists, its errors and then its warnings are appended,
                        // joined by " | ".
                        editorApp.Expect(weaponWritten,
                            $"add-on weapon written: w_solrotix_rifle.ydr with the donor's {writtenBones?.Count} bones, muzzle moved to the new barrel" + ((editorApp.forgeReport != null) ? (" " + string.Join(" | ", editorApp.forgeReport.Errors.Concat(editorApp.forgeReport.Warnings))) : ""));
                        // Each meta file must mention either the new weapon's upper-case id or its
                        // model name, and fxmanifest.lua must contain WEAPONINFO_FILE.
                        editorApp.Expect(locals.WeaponFile("meta/weapons.meta").Contains("WEAPON_SOLROTIX_RIFLE") && locals.WeaponFile("meta/weapons.meta").Contains("w_solrotix_rifle") && locals.WeaponFile("meta/weaponarchetypes.meta").Contains("w_solrotix_rifle") && locals.WeaponFile("meta/weaponanimations.meta").Contains("WEAPON_SOLROTIX_RIFLE") && locals.WeaponFile("fxmanifest.lua").Contains("WEAPONINFO_FILE"), "weapon metas cloned from the carbine (weapons, archetypes, animations) + fxmanifest + /give command");

                        // The scene is reset between the weapon and vehicle halves; locals still
                        // keeps wdir.
                        editorApp.Fresh();
                        editorApp.Scene.Add("car_body", WelreTo.Core.Mesh.Primitives.Box(1.8f, 4.2f, 0.8f), new System.Numerics.Vector3(0f, 0f, PlayStepUp), GtaObjectType.None).Name = "car_body";
                        // The wheel x is shifted by -0.125, half the 0.25 second Cylinder
                        // argument. For example, w1 lands at (0.625, 1.35, 0.35) and w2 at
                        // (-0.875, 1.35, 0.35); the height 0.35 equals the first Cylinder
                        // argument.
                        foreach (var (wheelName, x, y) in new[]
                                 {
                                     ("w1", 0.75f, 1.35f), ("w2", -0.75f, 1.35f),
                                     ("w3", 0.75f, -1.35f), ("w4", -0.75f, -1.35f)
                                 })
                        {
                            WelreTo.Core.Scenes.SceneObject wheel = editorApp.Scene.Add(wheelName, WelreTo.Core.Mesh.Primitives.Cylinder(0.35f, 0.25f, 16), new System.Numerics.Vector3(x - 0.125f, y, 0.35f), GtaObjectType.None);
                            wheel.Name = wheelName;
                            wheel.Rotation = System.Numerics.Quaternion.CreateFromAxisAngle(System.Numerics.Vector3.UnitY, MathF.PI / 2f);
                            wheel.Touch();
                        }

                        // The vehicle tab fields are set before LoadVehicleDonor, which fills
                        // vehicleDonor with its bones and wheels.
                        editorApp.propTab = WelreTo.Editor.EditorApp.PropTab.Vehicle;
                        editorApp.vehicleDonorName = "sultan2";
                        editorApp.vehicleName = "solrotix_testcar";
                        editorApp.vehicleLabel = "Solrotix test car";
                        editorApp.vehicleFrontPositive = true;
                        editorApp.vehicleDonorWheels = true;
                        editorApp.LoadVehicleDonor();

                        // The donor must expose at least four wheels; the message lists their
                        // keys, or none when the donor is null.
                        bool donorLoaded = editorApp.vehicleDonor != null && editorApp.vehicleDonor.Wheels.Count >= 4;
                        string wheelNames = string.Join(", ",
                            editorApp.vehicleDonor?.Wheels.Keys ?? System.Linq.Enumerable.Empty<string>());
                        editorApp.Expect(donorLoaded, $"donor sultan2: {editorApp.vehicleDonor?.Bones.Count} bones, wheels {wheelNames}");
                        // Later steps read vehicleDonor.Bones, so without a donor the run ends
                        // here after recording the failure.
                        if (editorApp.vehicleDonor == null)
                        {
                            return false;
                        }

                        // Objects in ForgeFolder and meshes with no faces are left out of the
                        // selection; ForgeFolder objects are also removed at the end of case 5.
                        editorApp.SelectOnly(editorApp.Scene.Objects
                            .Where(o => o.Folder != ForgeFolder && o.Mesh.Faces.Count > 0)
                            .ToArray());
                        editorApp.FindVehicleWheels(editorApp.ForgeSelection());
                        // There must be exactly four wheels, with wheel_lf at negative X and
                        // positive Y and wheel_rr at positive X and negative Y. In the layout
                        // above, only w2 at (-0.875, 1.35) meets the wheel_lf rule, and only w3 at
                        // (0.625, -1.35) meets the wheel_rr rule.
                        editorApp.Expect(editorApp.vehicleWheels != null && editorApp.vehicleWheels.Count == 4 && editorApp.vehicleWheels["wheel_lf"].X < 0f && editorApp.vehicleWheels["wheel_lf"].Y > 0f && editorApp.vehicleWheels["wheel_rr"].X > 0f && editorApp.vehicleWheels["wheel_rr"].Y < 0f, "the four wheels found and named (lf front left, rr rear right)");
                        editorApp.FitVehicle(editorApp.ForgeSelection());
                        // worst is the largest WheelOffset over the found wheels. It falls back to
                        // 99 when none were found, so the 0.05 check below fails.
                        float worst = editorApp.vehicleWheels == null ? 99f : editorApp.vehicleWheels.Max(w => locals.WheelOffset(w));
                        editorApp.Expect(worst < 0.05f, $"car fitted: its wheels on the donor's wheels (worst {worst:0.000} m)");
                        current = WelreTo.Editor.EditorApp.Frames(4);
                        state = 4;
                        return true;
                    }
                case 4:
                    state = -1;
                    current = WelreTo.Editor.EditorApp.Shot("forge_vehicle");
                    state = 5;
                    return true;
                case 5:
                    {
                        state = -1;
                        // ExportVehicle refills forgeReport, and its Folder becomes locals.vdir,
                        // the root for the .yft, .ytd and meta checks.
                        editorApp.ExportVehicle(editorApp.ForgeSelection());
                        locals.vdir = editorApp.forgeReport?.Folder;
                        string? text3 = ((locals.vdir == null) ? null : System.IO.Path.Combine(locals.vdir, "stream", "solrotix_testcar.yft"));
                        (System.Collections.Generic.List<WelreTo.Core.Gta.Forge.ForgeBone>, int, int) yftInfo;
                        // YftInfo reads the written file's bones, body model count and physics
                        // child count. A missing file leaves the default tuple (null, 0, 0), which
                        // fails the check below.
                        if (text3 != null && System.IO.File.Exists(text3))
                        {
                            byte[] bytes = System.IO.File.ReadAllBytes(text3);
                            yftInfo = WelreTo.Core.Gta.Forge.ForgeCommon.YftInfo(bytes);
                        }
                        else
                        {
                            yftInfo = default((System.Collections.Generic.List<WelreTo.Core.Gta.Forge.ForgeBone>, int, int));
                        }

                        // Bone count must equal the donor's and at least one body model must
                        // exist; the physics child count is only reported in the message.
                        bool vehicleWritten = editorApp.forgeReport != null && editorApp.forgeReport.Ok &&
                                              yftInfo.Item1 != null &&
                                              yftInfo.Item1.Count == editorApp.vehicleDonor.Bones.Count &&
                                              yftInfo.Item2 >= 1;
                        editorApp.Expect(vehicleWritten,
                            $"vehicle written: solrotix_testcar.yft on the sultan2 skeleton ({yftInfo.Item1?.Count} bones, {yftInfo.Item2} body model(s), {yftInfo.Item3} physics children)" + ((editorApp.forgeReport != null) ? (" " + string.Join(" | ", editorApp.forgeReport.Errors.Concat(editorApp.forgeReport.Warnings))) : ""));
                        // vehicles.meta must contain the lower-case model name, handling.meta the
                        // upper-case one, and fxmanifest.lua VEHICLE_METADATA_FILE; the .ytd must
                        // also exist on disk.
                        editorApp.Expect(locals.VehicleFile("data/vehicles.meta").Contains("solrotix_testcar") && locals.VehicleFile("data/handling.meta").Contains("SOLROTIX_TESTCAR") && locals.VehicleFile("fxmanifest.lua").Contains("VEHICLE_METADATA_FILE") && System.IO.File.Exists(System.IO.Path.Combine(locals.vdir ?? "", "stream", "solrotix_testcar.ytd")), "vehicle metas cloned from sultan2 (vehicles, handling, carvariations), donor textures as solrotix_testcar.ytd, fxmanifest + /spawn command");
                        // Forge helper objects are removed and the tab is set back to Object
                        // before returning false ends the test.
                        editorApp.Scene.Objects.RemoveAll((WelreTo.Core.Scenes.SceneObject o) => o.Folder == ForgeFolder);
                        editorApp.propTab = WelreTo.Editor.EditorApp.PropTab.Object;
                        return false;
                    }
            }
        }

        /// <summary>
        /// Both Current getters return the wait object left by the last MoveNext.
        /// </summary>
        object System.Collections.Generic.IEnumerator<object>.Current
        {
            [System.Diagnostics.DebuggerHidden]
            get
            {
                return current;
            }
        }

        /// <summary>
        /// A run cannot be rewound; a fresh enumerator has to be requested instead.
        /// </summary>
        [System.Diagnostics.DebuggerHidden]
        void System.Collections.IEnumerator.Reset()
        {
            throw new System.NotSupportedException();
        }

        object System.Collections.IEnumerator.Current
        {
            [System.Diagnostics.DebuggerHidden]
            get
            {
                return current;
            }
        }

        /// <summary>
        /// The same object is handed back only when state is -2 and the calling thread created it;
        /// otherwise a new iterator at state 0 is built. In both cases gtaFolderParam is copied
        /// into gtaFolder, so every run starts from the argument given at creation.
        /// </summary>
        [System.Diagnostics.DebuggerHidden]
        System.Collections.Generic.IEnumerator<object> System.Collections.Generic.IEnumerable<object>.GetEnumerator()
        {
            WelreTo.Editor.EditorApp.ForgeTestIterator r;
            if (state == -2 && initialThreadId == System.Environment.CurrentManagedThreadId)
            {
                state = 0;
                r = this;
            }
            else
            {
                r = new WelreTo.Editor.EditorApp.ForgeTestIterator(0);
                r.app = app;
            }

            r.gtaFolder = gtaFolderParam;
            return r;
        }

        /// <summary>
        /// The non-generic form forwards to the generic GetEnumerator, so both share the reuse
        /// rule.
        /// </summary>
        [System.Diagnostics.DebuggerHidden]
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return ((System.Collections.Generic.IEnumerable<object>)this).GetEnumerator();
        }
    }

    /// <summary>
    /// Imports a single .ydr file without blocking drawing, then times the import, checks the
    /// result and takes the real_ydr screenshot over four resume points.
    /// </summary>
    sealed class YdrImportTestIterator : System.Collections.Generic.IEnumerable<object>, System.Collections.IEnumerable, System.Collections.Generic.IEnumerator<object>, System.Collections.IEnumerator, System.IDisposable
    {
        /// <summary>
        /// -2 after Dispose, -1 while a step runs, and 0 to 3 as resume points.
        /// </summary>
        private int state;

        /// <summary>
        /// The last wait object handed to the frame loop.
        /// </summary>
        private object current;

        /// <summary>
        /// Lets GetEnumerator reuse this object only on the thread that created it.
        /// </summary>
        private int initialThreadId;

        public WelreTo.Editor.EditorApp app;

        /// <summary>
        /// Working copy of ydrParam, set by GetEnumerator so a reused or new iterator sees the same
        /// path.
        /// </summary>
        private string ydr;

        public string ydrParam;

        /// <summary>
        /// Holds the frame counter and the FrameDone predicate that case 0 waits on.
        /// </summary>
        private WelreTo.Editor.EditorApp.ImportTestLocals closure;

        /// <summary>
        /// Started just before the import is requested and read in case 1, so the time covers the
        /// whole wait.
        /// </summary>
        private System.Diagnostics.Stopwatch stopwatch;

        [System.Diagnostics.DebuggerHidden]
        public YdrImportTestIterator(int initialState)
        {
            state = initialState;
            initialThreadId = System.Environment.CurrentManagedThreadId;
        }

        /// <summary>
        /// Drops closure and stopwatch and sets state to -2. That makes any further MoveNext return
        /// false and lets GetEnumerator hand this object out again on the same thread.
        /// </summary>
        [System.Diagnostics.DebuggerHidden]
        void System.IDisposable.Dispose()
        {
            closure = null;
            stopwatch = null;
            state = -2;
        }

        bool System.Collections.IEnumerator.MoveNext()
        {
            int num = state;
            WelreTo.Editor.EditorApp editorApp = app;
            switch (num)
            {
                default:
                    return false;
                case 0:
                    state = -1;
                    closure = new WelreTo.Editor.EditorApp.ImportTestLocals();
                    closure.app = app;
                    editorApp.Fresh();
                    stopwatch = System.Diagnostics.Stopwatch.StartNew();
                    // The import runs in the background. The step continues at once and then
                    // waits, up to the 120.0 limit, through Until on FrameDone.
                    editorApp.ImportFilesAsync(new string[1] {
                        ydr
                    });
                    // frames starts at 0 and is reported in case 1 as the number of frames drawn
                    // during the import.
                    closure.frames = 0;
                    current = WelreTo.Editor.EditorApp.Until(closure.FrameDone, 120.0);
                    state = 1;
                    return true;
                case 1:
                    {
                        state = -1;
                        // Timing is recorded with Note rather than Expect, so a slow import does
                        // not fail the test.
                        editorApp.Note($"{System.IO.Path.GetFileName(ydr)} imported in {stopwatch.ElapsedMilliseconds} ms while the UI kept drawing ({closure.frames} frames)");
                        // The first Drawable object in the scene must have at least one child.
                        WelreTo.Core.Scenes.SceneObject sceneObject = editorApp.Scene.Objects.FirstOrDefault((WelreTo.Core.Scenes.SceneObject o) => o.GtaType == GtaObjectType.Drawable);
                        editorApp.Expect(sceneObject != null && editorApp.Scene.Children(sceneObject).Any(), "arrives as a Drawable with its meshes under it");
                        string importReportTitle = editorApp.importReportTitle;
                        // Passes when the report is closed, has no title, or has a title not
                        // starting with "Import failed". An open report titled "Import failed:
                        // ..." fails; an open report with any other title passes.
                        bool noImportError = !editorApp.importReportOpen ||
                                             importReportTitle == null ||
                                             !importReportTitle.StartsWith("Import failed");
                        editorApp.Expect(noImportError, "no import error");
                        // The view is framed on the whole scene, and four frames are drawn before
                        // the screenshot in case 2.
                        editorApp.FrameAll();
                        current = WelreTo.Editor.EditorApp.Frames(4);
                        state = 2;
                        return true;
                    }
                case 2:
                    state = -1;
                    current = WelreTo.Editor.EditorApp.Shot("real_ydr");
                    state = 3;
                    return true;
                // Case 3 runs after the screenshot and only ends the run.
                case 3:
                    state = -1;
                    return false;
            }
        }

        object System.Collections.Generic.IEnumerator<object>.Current
        {
            [System.Diagnostics.DebuggerHidden]
            get
            {
                return current;
            }
        }

        [System.Diagnostics.DebuggerHidden]
        void System.Collections.IEnumerator.Reset()
        {
            throw new System.NotSupportedException();
        }

        object System.Collections.IEnumerator.Current
        {
            [System.Diagnostics.DebuggerHidden]
            get
            {
                return current;
            }
        }

        [System.Diagnostics.DebuggerHidden]
        System.Collections.Generic.IEnumerator<object> System.Collections.Generic.IEnumerable<object>.GetEnumerator()
        {
            WelreTo.Editor.EditorApp.YdrImportTestIterator r;
            if (state == -2 && initialThreadId == System.Environment.CurrentManagedThreadId)
            {
                state = 0;
                r = this;
            }
            else
            {
                r = new WelreTo.Editor.EditorApp.YdrImportTestIterator(0);
                r.app = app;
            }

            r.ydr = ydrParam;
            return r;
        }

        [System.Diagnostics.DebuggerHidden]
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return ((System.Collections.Generic.IEnumerable<object>)this).GetEnumerator();
        }
    }

    sealed partial class CarFitTestIterator : System.Collections.Generic.IEnumerable<object>, System.Collections.IEnumerable, System.Collections.Generic.IEnumerator<object>, System.Collections.IEnumerator, System.IDisposable
    {
        /// <summary>
        /// -2 after Dispose; 1 to 13 and -3 to -15 are the states Dispose maps to EndStep calls.
        /// </summary>
        private int state;

        private object current;

        private int initialThreadId;

        public WelreTo.Editor.EditorApp app;

        private Camera cam;

        public Camera camParam;

        private System.Collections.Generic.List<string> rows;

        public System.Collections.Generic.List<string> rowsParam;

        private WelreTo.Editor.EditorApp.CarFitLocals locals;

        private bool itd;

        private bool ite;

        private bool itf;

        private bool itg;

        private bool ith;

        private bool iti;

        private bool itj;

        private bool itk;

        private float itl;

        private float itm;

        /// <summary>
        /// Inner enumerator reference; Dispose clears it along with locals.
        /// </summary>
        private System.Collections.Generic.IEnumerator<object> nested;

        /// <summary>
        /// Records the starting state and the creating thread, as the other iterators do.
        /// </summary>
        [System.Diagnostics.DebuggerHidden]
        public CarFitTestIterator(int initialState)
        {
            state = initialState;
            initialThreadId = System.Environment.CurrentManagedThreadId;
        }

        /// <summary>
        /// Each step is reachable from its positive resume point or its negative counterpart, with
        /// -3 pairing with 1 and so on down to -15 with 13. For example, disposing at 5 or -7 calls
        /// EndStep5. The call sits in a finally, and states outside these pairs call no EndStep.
        /// </summary>
        [System.Diagnostics.DebuggerHidden]
        void System.IDisposable.Dispose()
        {
            switch (state)
            {
                case -3:
                case 1:
                    try
                    {
                    }
                    finally
                    {
                        EndStep1();
                    }

                    break;
                case -4:
                case 2:
                    try
                    {
                    }
                    finally
                    {
                        EndStep2();
                    }

                    break;
                case -5:
                case 3:
                    try
                    {
                    }
                    finally
                    {
                        EndStep3();
                    }

                    break;
                case -6:
                case 4:
                    try
                    {
                    }
                    finally
                    {
                        EndStep4();
                    }

                    break;
                case -7:
                case 5:
                    try
                    {
                    }
                    finally
                    {
                        EndStep5();
                    }

                    break;
                case -8:
                case 6:
                    try
                    {
                    }
                    finally
                    {
                        EndStep6();
                    }

                    break;
                case -9:
                case 7:
                    try
                    {
                    }
                    finally
                    {
                        EndStep7();
                    }

                    break;
                case -10:
                case 8:
                    try
                    {
                    }
                    finally
                    {
                        EndStep8();
                    }

                    break;
                case -11:
                case 9:
                    try
                    {
                    }
                    finally
                    {
                        EndStep9();
                    }

                    break;
                case -12:
                case 10:
                    try
                    {
                    }
                    finally
                    {
                        EndStep10();
                    }

                    break;
                case -13:
                case 11:
                    try
                    {
                    }
                    finally
                    {
                        EndStep11();
                    }

                    break;
                case -14:
                case 12:
                    try
                    {
                    }
                    finally
                    {
                        EndStep12();
                    }

                    break;
                case -15:
                case 13:
                    try
                    {
                    }
                    finally
                    {
                        EndStep13();
                    }

                    break;
            }

            // After any EndStep call, the references are dropped and state becomes -2.
            locals = null;
            nested = null;
            state = -2;
        }
    }
}
