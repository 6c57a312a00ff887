/*
 * Holds the working state and small helpers behind the editor's interior generator, its light
 * tools and two self-tests. The interior helpers remove generated objects, copy per-room material
 * choices onto the matching plan objects, filter furniture sets by tier, spot room requests that
 * were not laid out, and search room walls for the longest span or a neighbour that meets them.
 * Lights are ranked by a brightness-over-distance score, and the inspector pushes one edited value
 * at a time into every selected light. The two test iterators are step machines: each MoveNext
 * runs one step, leaves a wait object in current and sets the next state, so the runner must let
 * each wait pass before calling again.
 */
using System.Diagnostics;
using System.Numerics;
using System.Text;
using WelreTo.Core;
using WelreTo.Core.Scenes;
using WelreTo.Rendering;

namespace WelreTo.Editor;

public sealed partial class EditorApp : IDisposable, WelreTo.Core.Addons.IAddonHost
{
    private sealed partial class InteriorPassLocals
    {
        /// <summary>
        /// Removes every scene object whose Folder is InteriorFolder, whichever room or pass
        /// created it.
        /// </summary>
        internal void ClearInterior()
        {
            app.Scene.RemoveObjects((WelreTo.Core.Scenes.SceneObject o) =>
				{
					return o.Folder == EditorApp.InteriorFolder;
				});
        }

        /// <summary>
        /// For each laid room that has an entry in mats under its plan name, finds the plan object
        /// with the same name and restyles it. Rooms with no entry, or with no matching object, are
        /// skipped without notice.
        /// </summary>
        internal void ApplyMaterials()
        {
            using (var rooms = lay.Rooms.GetEnumerator())
            {
                while (rooms.MoveNext())
                {
                    WelreTo.Core.Tools.Interior.LaidRoom r = rooms.Current;
                    int[] mat;
                    if (mats.TryGetValue(r.Plan.Name, out mat))
                    {
                        // The match is by name inside PlanFolder and limited to Interior objects.
                        // If two objects share a name, only the first one found is restyled.
                        WelreTo.Core.Scenes.SceneObject room = System.Linq.Enumerable.FirstOrDefault(app.Scene.Objects, (WelreTo.Core.Scenes.SceneObject o) =>
						{
							return o.Folder == EditorApp.PlanFolder && o.GtaType == WelreTo.Core.Scenes.GtaObjectType.Interior && o.Name == r.Plan.Name;
						});
                        if (room != null)
                        {
                            // The first three entries of mat are loaded into the shared
                            // app.RoomMat before ApplyRoomMaterials is called. Because of this,
                            // mat must hold at least three values.
                            for (int i = 0; i < 3; i++)
                            {
                                app.RoomMat[i] = mat[i];
                            }
                            app.ApplyRoomMaterials(room);
                            // The room timecycle is cleared when the brief's dirt is above
                            // PlayStepDown. At or below that value, the current timecycle is kept.
                            room.Gta.RoomTimecycle = brief.Style.Dirt > EditorApp.PlayStepDown ? "" : room.Gta.RoomTimecycle;
                        }
                    }
                }
            }
            // Lights are added once for the whole layout, after every room has been restyled.
            if (app.iaLights)
            {
                app.AddInteriorLights(lay, brief);
            }
        }
    }

    /// <summary>
    /// Holds the laid room that the predicate below compares scene objects against.
    /// </summary>
    private sealed class RoomObjectMatch
    {
        public WelreTo.Core.Tools.Interior.LaidRoom r;

        public RoomObjectMatch()
        {
        }

        /// <summary>
        /// Uses the same test as the search in ApplyMaterials: the object must be in PlanFolder, be
        /// an Interior, and have the room plan's name.
        /// </summary>
        internal bool IsRoomObject(WelreTo.Core.Scenes.SceneObject o)
        {
            return o.Folder == EditorApp.PlanFolder && o.GtaType == WelreTo.Core.Scenes.GtaObjectType.Interior && o.Name == r.Plan.Name;
        }
    }

    /// <summary>
    /// Holds the dirt level and the wanted tier that the two furniture-set tests read. The two
    /// delegate fields can hold those tests as reusable delegates.
    /// </summary>
    private sealed class FurnitureTierFilter
    {
        public float dirt;

        public int want;

        public System.Func<WelreTo.Core.Tools.Interior.FurnitureSet, bool> keepSetDelegate;

        public System.Func<WelreTo.Core.Tools.Interior.FurnitureSet, int> tierDistanceDelegate;

        /// <summary>
        /// When dirt is above PlayStepDown, every set is kept. Otherwise sets with Tier 0 or below
        /// are dropped.
        /// </summary>
        internal bool KeepSet(WelreTo.Core.Tools.Interior.FurnitureSet k)
        {
            return dirt > EditorApp.PlayStepDown || k.Tier > 0;
        }

        /// <summary>
        /// Gives the distance from the wanted tier, so a lower value is a closer match. For
        /// example, Tier 1 with want 3 gives 2, and Tier 5 with want 3 also gives 2.
        /// </summary>
        internal int TierDistance(WelreTo.Core.Tools.Interior.FurnitureSet k)
        {
            return System.Math.Abs(k.Tier - want);
        }
    }

    /// <summary>
    /// Compares room requests with the rooms that a layout result actually placed.
    /// </summary>
    private sealed class DroppedRequests
    {
        public WelreTo.Core.Tools.Interior.InteriorLayoutResult ul;

        public System.Collections.Generic.List<WelreTo.Core.Tools.Interior.RoomRequest> dropped;

        /// <summary>
        /// True when no laid room carries this exact request object. The test uses reference
        /// identity, so a different request with the same values still counts as not laid.
        /// </summary>
        internal bool NotLaid(WelreTo.Core.Tools.Interior.RoomRequest r)
        {
            return !System.Linq.Enumerable.Any(ul.Rooms, (WelreTo.Core.Tools.Interior.LaidRoom x) =>
			{
				return object.ReferenceEquals(x.Request, r);
			});
        }

        /// <summary>
        /// True when the name begins with the name of any dropped request. Both "bath" and
        /// "bathroom_2" match a dropped request named "bath". An empty dropped list gives false.
        /// </summary>
        internal bool IsDroppedName(string n)
        {
            return System.Linq.Enumerable.Any(dropped, (WelreTo.Core.Tools.Interior.RoomRequest r) =>
			{
				return n.StartsWith(r.Name);
			});
        }
    }

    /// <summary>
    /// Tracks the longest wall span found so far on the floor at height fzA. It keeps the span's
    /// room, the inward direction and the span's midpoint.
    /// </summary>
    private sealed class LongestWallSpan
    {
        public float fzA;

        public float bestLen;

        public WelreTo.Core.Tools.Interior.LaidRoom best;

        public System.Numerics.Vector2 inward;

        public System.Numerics.Vector2 at;

        public System.Func<WelreTo.Core.Tools.Interior.LaidRoom, bool> onFloorDelegate;

        /// <summary>
        /// Accepts a room whose floor is within 0.05 of fzA and whose type is not "stairs". Halls
        /// pass through the second clause and every other type through the first.
        /// </summary>
        internal bool OnFloor(WelreTo.Core.Tools.Interior.LaidRoom r)
        {
            return (System.MathF.Abs(r.Plan.FloorZ - fzA) < 0.05f && r.Type != "stairs" && r.Type != "hall") || (System.MathF.Abs(r.Plan.FloorZ - fzA) < 0.05f && r.Type == "hall");
        }

        internal void ConsiderSpan(bool vertical, float line, float a0, float a1, System.Numerics.Vector2 inw, ref EditorApp.LaidRoomRef a)
        {
            float length = a1 - a0;
            if (length <= bestLen)
            {
                return;
            }
            bestLen = length;
            best = a.r;
            inward = inw;
            float m = (a0 + a1) / 2f;
            at = vertical ? new System.Numerics.Vector2(line, m) : new System.Numerics.Vector2(m, line);
        }
    }

    /// <summary>
    /// Names one wall of a laid room. The wall index w is read by WallNeighbour.Meets.
    /// </summary>
    private sealed class RoomWall
    {
        public WelreTo.Core.Tools.Interior.LaidRoom r;

        public int w;
    }

    /// <summary>
    /// Checks whether another room touches a given wall near the position a along that wall.
    /// </summary>
    private sealed class WallNeighbour
    {
        public float a;

        public EditorApp.RoomWall roomWall;

        /// <summary>
        /// A room never meets itself, and a room on a different floor (floor heights 0.05 or more
        /// apart) never meets either.
        /// </summary>
        internal bool Meets(WelreTo.Core.Tools.Interior.LaidRoom o2)
        {
            bool b = o2 != this.roomWall.r && System.MathF.Abs(o2.Plan.FloorZ - this.roomWall.r.Plan.FloorZ) < 0.05f;
            if (b)
            {
                bool c = false;
                // w picks the wall of roomWall.r: 0 is its Min.Y side, 1 its Max.X side, 2 its Max.Y
                // side, anything else its Min.X side. A neighbour counts when its facing edge sits
                // at most 0.05 inside that wall and less than 0.7 beyond it, so rooms split by a
                // gap under 0.7 still meet.
                switch (this.roomWall.w)
                {
                    case 0:
                        {
                            c = o2.Max.Y <= this.roomWall.r.Min.Y + 0.05f && o2.Max.Y > this.roomWall.r.Min.Y - 0.7f;
                        }
                        break;

                    case 1:
                        {
                            c = o2.Min.X >= this.roomWall.r.Max.X - 0.05f && o2.Min.X < this.roomWall.r.Max.X + 0.7f;
                        }
                        break;

                    case 2:
                        {
                            c = o2.Min.Y >= this.roomWall.r.Max.Y - 0.05f && o2.Min.Y < this.roomWall.r.Max.Y + 0.7f;
                        }
                        break;

                    default:
                        {
                            c = o2.Max.X <= this.roomWall.r.Min.X + 0.05f && o2.Max.X > this.roomWall.r.Min.X - 0.7f;
                        }
                        break;
                }
                b = c;
            }
            // After the wall test, the other room must also overlap a within 0.3 along the wall.
            // Walls 1 and 3 are X sides, so Y is checked there. For example, with w 1 and r.Max.X
            // 10, an o2.Min.X of 10.4 passes; then with a 3, a Y range of 2 to 6 overlaps 2.7 to
            // 3.3 and the rooms meet.
            if (b)
            {
                if (this.roomWall.w % 2 != 0)
                {
                    return o2.Min.Y < this.a + 0.3f && o2.Max.Y > this.a - 0.3f;
                }
                return o2.Min.X < this.a + 0.3f && o2.Max.X > this.a - 0.3f;
            }
            return false;
        }
    }

    /// <summary>
    /// Scores viewport lights as seen from eye so that the most important ones sort first.
    /// </summary>
    private sealed class LightRanking
    {
        public System.Numerics.Vector3 eye;

        internal float Score(WelreTo.Rendering.ViewLight l)
        {
            // The score is (colour length + 0.05) × Range ÷ max(distance − Range, 1). The 0.05
            // keeps a black light above zero. For a white light (length about 1.732) with Range
            // 10: at distance 25 the score is about 1.782 × 10 ÷ 15 ≈ 1.19, and at distance 5 the
            // divisor is clamped to 1, giving about 17.8.
            return (l.Colour.Length() + 0.05f) * l.Range / System.MathF.Max(System.Numerics.Vector3.Distance(l.Position, this.eye) - l.Range, 1f);
        }

        /// <summary>
        /// Arguments are swapped (b then a), so sorting with this comparison puts the highest score
        /// first.
        /// </summary>
        internal int CompareByScore(WelreTo.Rendering.ViewLight a, WelreTo.Rendering.ViewLight b)
        {
            return this.Score(b).CompareTo(this.Score(a));
        }
    }

    // The light inspector: one control per GtaLight field.
    private sealed class LightInspector
    {
        /// <summary>
        /// The selected objects whose lights are edited together.
        /// </summary>
        public System.Collections.Generic.List<WelreTo.Core.Scenes.SceneObject> lights;

        public EditorApp app;

        /// <summary>
        /// The label column width; Label moves the next control to this X position.
        /// </summary>
        public float lw;

        /// <summary>
        /// The values the setters below copy into each light. The caller sets the matching field
        /// before passing a setter to ApplyToLights.
        /// </summary>
        public bool temp;

        public float v;

        public bool b;

        public int fl;

        /// <summary>
        /// Runs the setter on each selected object's light. Any object with no GtaLight gets a new
        /// one first, so editing a plain object gives it a light. Dirty is set once after all
        /// lights are done.
        /// </summary>
        internal void ApplyToLights(System.Action<WelreTo.Core.Scenes.GtaLight> f)
        {
            foreach (WelreTo.Core.Scenes.SceneObject o in lights)
            {
                System.Action<WelreTo.Core.Scenes.GtaLight> g = f;
                WelreTo.Core.Scenes.GtaInfo gta = o.Gta;
                g(gta.Light ??= new WelreTo.Core.Scenes.GtaLight());
            }
            app.Dirty = true;
        }

        /// <summary>
        /// Draws the label on the frame's text baseline and moves to column lw. The next widget
        /// then gets width -1, which in ImGui fills the rest of the row.
        /// </summary>
        internal void Label(string s)
        {
            ImGuiNET.ImGui.AlignTextToFramePadding();
            WelreTo.UI.Ui.Text(s);
            ImGuiNET.ImGui.SameLine(this.lw);
            ImGuiNET.ImGui.SetNextItemWidth(-1f);
        }

        internal void SetUseTemperature(WelreTo.Core.Scenes.GtaLight l)
        {
            l.UseTemperature = temp;
        }

        internal void SetIntensity(WelreTo.Core.Scenes.GtaLight l)
        {
            l.Intensity = v;
        }

        internal void SetRadius(WelreTo.Core.Scenes.GtaLight l)
        {
            l.Radius = v;
        }

        internal void SetRange(WelreTo.Core.Scenes.GtaLight l)
        {
            l.Range = v;
        }

        internal void SetFalloffExponent(WelreTo.Core.Scenes.GtaLight l)
        {
            l.FalloffExponent = v;
        }

        /// <summary>
        /// v is the full cone angle, stored as a half angle in ConeOuter. The blend is read first
        /// and reapplied, so ConeInner stays at ConeOuter × (1 − blend). For example, v 60 with
        /// blend 0.25 gives an outer of 30 and an inner of 22.5.
        /// </summary>
        internal void SetConeAngle(WelreTo.Core.Scenes.GtaLight l)
        {
            float blend = l.SpotBlend;
            l.ConeOuter = v / 2f;
            l.ConeInner = l.ConeOuter * (1f - blend);
        }

        internal void SetConeBlend(WelreTo.Core.Scenes.GtaLight l)
        {
            // Here v is the blend. It is kept as the inner-to-outer ratio: with ConeOuter 30 and v
            // 0.5, ConeInner becomes 15.
            l.ConeInner = l.ConeOuter * (1f - v);
        }

        internal void SetCapsuleLength(WelreTo.Core.Scenes.GtaLight l)
        {
            l.CapsuleLength = v;
        }

        internal void SetDiffuseFactor(WelreTo.Core.Scenes.GtaLight l)
        {
            l.DiffuseFactor = v;
        }

        internal void SetSpecularFactor(WelreTo.Core.Scenes.GtaLight l)
        {
            l.SpecularFactor = v;
        }

        internal void SetNoSpecular(WelreTo.Core.Scenes.GtaLight l)
        {
            l.NoSpecular = b;
        }

        internal void SetCastShadows(WelreTo.Core.Scenes.GtaLight l)
        {
            l.CastShadows = b;
        }

        internal void SetDrawVolume(WelreTo.Core.Scenes.GtaLight l)
        {
            l.DrawVolume = b;
        }

        internal void SetVolumeIntensity(WelreTo.Core.Scenes.GtaLight l)
        {
            l.VolumeIntensity = v;
        }

        internal void SetVolumeSize(WelreTo.Core.Scenes.GtaLight l)
        {
            l.VolumeSize = v;
        }

        internal void SetCoronaSize(WelreTo.Core.Scenes.GtaLight l)
        {
            l.CoronaSize = v;
        }

        internal void SetCoronaIntensity(WelreTo.Core.Scenes.GtaLight l)
        {
            l.CoronaIntensity = v;
        }

        internal void SetFlashiness(WelreTo.Core.Scenes.GtaLight l)
        {
            // Flashiness is stored as a byte, so fl is meant to be in the range 0 to 255.
            l.Flashiness = (byte)fl;
        }

        /// <summary>
        /// Interior-only and exterior-only exclude each other: turning one on clears the other.
        /// Turning one off leaves the other as it was.
        /// </summary>
        internal void SetInteriorOnly(WelreTo.Core.Scenes.GtaLight l)
        {
            l.InteriorOnly = b;
            if (b)
            {
                l.ExteriorOnly = false;
            }
        }

        internal void SetExteriorOnly(WelreTo.Core.Scenes.GtaLight l)
        {
            l.ExteriorOnly = b;
            if (b)
            {
                l.InteriorOnly = false;
            }
        }

        internal void SetShadowNearClip(WelreTo.Core.Scenes.GtaLight l)
        {
            l.ShadowNearClip = v;
        }

        internal void SetCoronaZBias(WelreTo.Core.Scenes.GtaLight l)
        {
            l.CoronaZBias = v;
        }

        internal void SetVolumeOuterIntensity(WelreTo.Core.Scenes.GtaLight l)
        {
            l.VolumeOuterIntensity = v;
        }

        internal void SetVolumeOuterExponent(WelreTo.Core.Scenes.GtaLight l)
        {
            l.VolumeOuterExponent = v;
        }

        internal void SetCullingPlaneOffset(WelreTo.Core.Scenes.GtaLight l)
        {
            l.CullingPlaneOffset = v;
        }
    }

    /// <summary>
    /// Step machine for the API self-test. It checks the local API server with direct calls, runs
    /// the Python package test script when Python is found, then frames the objects the script made
    /// and takes a screenshot.
    /// </summary>
    private sealed class ApiTestIterator : System.Collections.Generic.IEnumerable<object>, System.Collections.IEnumerable, System.Collections.Generic.IEnumerator<object>, System.Collections.IEnumerator, System.IDisposable
    {
        /// <summary>
        /// Holds the next step to run: 0 to 4 are steps, -1 means a step is running or the test is
        /// over, and -2 means disposed.
        /// </summary>
        private int state;

        private object current;

        /// <summary>
        /// Lets GetEnumerator hand out this same instance only on the thread that created it.
        /// </summary>
        private int initialThreadId;

        public EditorApp app;

        private EditorApp.ApiTestLocals closure;

        /// <summary>
        /// The iterator starts in initialState, and GetEnumerator checks for -2 to decide whether
        /// this object can be reused.
        /// </summary>
        [System.Diagnostics.DebuggerHidden]
        public ApiTestIterator(int initialState)
        {
            state = initialState;
            initialThreadId = System.Environment.CurrentManagedThreadId;
        }

        /// <summary>
        /// Drops the shared test state and marks the iterator as disposed (-2). After that,
        /// MoveNext returns false.
        /// </summary>
        [System.Diagnostics.DebuggerHidden]
        void System.IDisposable.Dispose()
        {
            closure = null;
            state = -2;
        }

        /// <summary>
        /// Each call runs one step and either returns true with a wait object in current, or
        /// returns false to end the test. Any state outside 0 to 4, including -1 and -2, ends it at
        /// once.
        /// </summary>
        bool System.Collections.IEnumerator.MoveNext()
        {
            int num = state;
            EditorApp eA = app;
            switch (num)
            {
                default:
                    return false;

                case 0:
                    {
                        state = -1;
                        // Every run gets a new ApiTestLocals shared with the worker tasks. Setting
                        // a, b and c to null means the checks in step 1 see only answers from this
                        // run, and a missing answer fails its check.
                        closure = new EditorApp.ApiTestLocals();
                        closure.app = eA;
                        eA.Fresh();

                        eA.Expect(eA.Api.Running && eA.Api.Port > 0, $"API server running on 127.0.0.1:{eA.Api.Port}");

                        closure.a = closure.b = closure.c = null;
                        // The HTTP calls run on a worker task. The step yields a wait built from
                        // CallsDone with a limit of 30, and resumes in state 1.
                        closure.t = System.Threading.Tasks.Task.Run(closure.CallApi);
                        current = EditorApp.Until(closure.CallsDone, 30);
                        state = 1;
                        return true;
                    }

                case 1:
                    {
                        state = -1;
                        // Logs at most the first 60 characters of the unauthenticated reply. The
                        // Min guard avoids a Substring error on short replies, and a null reply
                        // logs only the prefix.
                        eA.Note("no token: " + closure.a?.Substring(0, System.Math.Min(closure.a.Length, 60)));
                        eA.Expect(closure.a != null && closure.a.StartsWith("401"), "a call without the token is refused (a web page can't drive the app)");
                        WelreTo.Core.Scenes.SceneObject box = System.Linq.Enumerable.FirstOrDefault(eA.Scene.Objects, (WelreTo.Core.Scenes.SceneObject o) =>
						{
							return o.Name == "api_box";
						});
                        // Passes only if the created box is exactly 3 wide on X (within 0.001) and
                        // sits exactly at (1, 2, 0).
                        eA.Expect(closure.b != null && closure.b.StartsWith("200") && box != null && System.MathF.Abs(box.Mesh.Bounds().Max.X - box.Mesh.Bounds().Min.X - 3f) < 0.001f && box.Position == new System.Numerics.Vector3(1f, 2f, 0f), "object.create: 3 m box at (1, 2, 0)");
                        eA.Expect(closure.c != null && closure.c.StartsWith("200") && box != null && box.Modifiers.Count == 1, "modifier.add: Mirror on the box");

                        closure.py = EditorApp.FindPython();
                        // Without a Python interpreter the test ends here. The server checks above
                        // are still recorded.
                        if (closure.py == null)
                        {
                            eA.Note("no Python on this PC: Python / MCP part skipped");
                            return false;
                        }
                        closure.script = System.IO.Path.Combine(EditorApp.PythonFolder, "tests", "test_api.py");
                        closure.output = new System.Text.StringBuilder();
                        // exit starts at -1, so a script that never reports an exit code fails the
                        // exit-code check.
                        closure.exit = -1;
                        closure.run = System.Threading.Tasks.Task.Run(closure.RunPython);
                        current = EditorApp.Until(closure.PythonDone, 150.0);
                        state = 2;
                        return true;
                    }

                case 2:
                    {
                        state = -1;
                        // Logs each non-empty output line. TrimEnd removes trailing whitespace,
                        // including any carriage return left by the '\n' split.
                        foreach (string line in closure.output.ToString().Split('\n', System.StringSplitOptions.RemoveEmptyEntries))
                        {
                            eA.Note(line.TrimEnd());
                        }
                        eA.Expect(closure.exit == 0, $"Python package + MCP server end to end (exit code {closure.exit})");

                        // First throws if the script made no object whose name starts with
                        // "py_bollard", so a missing bollard stops the test here.
                        eA.SelectOnly(System.Linq.Enumerable.First(eA.Scene.Objects, (WelreTo.Core.Scenes.SceneObject o) =>
						{
							return o.Name.StartsWith("py_bollard");
						}));
                        foreach (Viewport viewport3 in eA.Viewports)
                        {
                            eA.FrameSelection(viewport3);
                        }
                        // Every viewport is framed on the bollard, and the test waits three frames
                        // before the screenshot in state 3.
                        current = EditorApp.Frames(3);
                        state = 3;
                        return true;
                    }

                case 3:
                    {
                        state = -1;
                        current = EditorApp.Shot("python_api_bollards");
                        state = 4;
                        return true;
                    }

                case 4:
                    state = -1;
                    return false;
            }
        }

        /// <summary>
        /// Both Current getters return the wait object from the last step.
        /// </summary>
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
            EditorApp.ApiTestIterator r;
            if (state == -2 && initialThreadId == System.Environment.CurrentManagedThreadId)
            {
                state = 0;
                r = this;
            }
            else
            {
                r = new EditorApp.ApiTestIterator(0);
                r.app = app;
            }
            return r;
        }

        [System.Diagnostics.DebuggerHidden]
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return ((System.Collections.Generic.IEnumerable<object>)this).GetEnumerator();
        }
    }

    private sealed partial class AssetTestIterator : System.Collections.Generic.IEnumerable<object>, System.Collections.IEnumerable, System.Collections.Generic.IEnumerator<object>, System.Collections.IEnumerator, System.IDisposable
    {
        private int state;

        private object current;

        private int initialThreadId;

        public EditorApp app;

        private EditorApp.AssetTestLocals locals;

        private EditorApp.AssetFirstItems firstItems;

        private EditorApp.AssetRefreshCheck refreshCheck;

        /// <summary>
        /// Game folder from the first self-test argument. It stays null when no argument is given.
        /// </summary>
        private string gameFolder;

        /// <summary>
        /// Count of renderer search folders under GameExtractDir taken before any game thumbnail is
        /// made. Step 9 compares against it.
        /// </summary>
        private int gameFoldersBefore;

        private System.Collections.Generic.List<EditorApp.AssetItem> awayItems;

        private System.Collections.Generic.List<EditorApp.AssetItem> onScreenItems;

        private int hxm;

        private int startFrame;

        /// <summary>
        /// Counts one-frame waits in the scrolling check, which is capped at 900.
        /// </summary>
        private int waitFrames;

        private EditorApp.AssetItem firstItem;

        /// <summary>
        /// Write time of the first item's thumbnail before Refresh, or the default time when it did
        /// not exist. A remade picture must be newer than this.
        /// </summary>
        private System.DateTime thumbTimeBefore;

        private bool thumbRemoved;

        [System.Diagnostics.DebuggerHidden]
        public AssetTestIterator(int a)
        {
            state = a;
            initialThreadId = System.Environment.CurrentManagedThreadId;
        }

        [System.Diagnostics.DebuggerHidden]
        void System.IDisposable.Dispose()
        {
            locals = null;
            firstItems = null;
            refreshCheck = null;
            gameFolder = null;
            awayItems = null;
            onScreenItems = null;
            firstItem = null;
            state = -2;
        }

        /// <summary>
        /// Steps 6 and 7 break out of the switch instead of returning. The code after the switch
        /// then either keeps the scrolling wait going or moves to the Refresh check. Every other
        /// step returns on its own.
        /// </summary>
        bool System.Collections.IEnumerator.MoveNext()
        {
            int num = state;
            EditorApp eA = app;
            bool scrolling = false;
            switch (num)
            {
                default:
                    return false;

                case 0:
                    {
                        state = -1;
                        locals = new EditorApp.AssetTestLocals();
                        locals.app = app;
                        gameFolder = System.Linq.Enumerable.ElementAtOrDefault(EditorApp.SelfTestArgs, 0);

                        eA.Fresh();
                        string folder = eA.StPath("assets_lib");
                        // The folder is deleted and recreated so that it holds only the one saved
                        // scene, which the item count check in step 1 depends on.
                        if (System.IO.Directory.Exists(folder))
                        {
                            System.IO.Directory.Delete(folder, recursive: true);
                        }
                        System.IO.Directory.CreateDirectory(folder);
                        _ = EditorApp.AssetThumbDir;
                        WelreTo.Core.Scenes.Scene saved = new WelreTo.Core.Scenes.Scene();
                        // The saved scene has two objects, so placing it must add two objects to
                        // the open scene.
                        WelreTo.Core.Scenes.SceneObject crate = new WelreTo.Core.Scenes.SceneObject
                        {
                            Id = saved.NextObjectId++,
                            Name = "crate_a",
                            Mesh = WelreTo.Core.Mesh.Primitives.Box(1f, 1f, 1f, 1, 1, 1, 0)
                        };
                        saved.Objects.Add(crate);
                        WelreTo.Core.Scenes.SceneObject crateB = new WelreTo.Core.Scenes.SceneObject
                        {
                            Id = saved.NextObjectId++,
                            Name = "crate_b",
                            Mesh = WelreTo.Core.Mesh.Primitives.Cylinder(0.4f, 1.2f, 16, 1, true, 0),
                            Position = new System.Numerics.Vector3(EditorApp.CarSpotHeight, 0f, 0f)
                        };
                        saved.Objects.Add(crateB);
                        System.IO.File.WriteAllText(System.IO.Path.Combine(folder, "two_crates.mmx"), WelreTo.Core.Scenes.SceneIO.ToJson(saved));

                        eA.Settings.AssetFolders.Clear();
                        eA.Settings.AssetFolders.Add(folder);
                        eA.OpenAssetBrowser();
                        // Starts the browser on source 0 with no family key and an empty search,
                        // and waits five frames for the list to fill.
                        eA.assetSource = 0;
                        eA.assetFamily = 0;
                        eA.assetKey = null;
                        eA.assetSearch = "";
                        current = EditorApp.Frames(5);
                        state = 1;
                        return true;
                    }

                case 1:
                    {
                        state = -1;
                        // The saved file must show up as a single item named after the file
                        // without its extension.
                        eA.Expect(eA.assetItems.Count == 1 && eA.assetItems[0].Name == "two_crates", $"my assets: {eA.assetItems.Count} item(s) in the folder");

                        locals.tp = (eA.assetItems.Count > 0 ? eA.ThumbPath(eA.assetItems[0]) : null);
                        // The thumbnail is deleted and removed from thumbDone, so it must be
                        // rendered again before FirstThumbOnDisk is met.
                        if (locals.tp != null && System.IO.File.Exists(locals.tp))
                        {
                            System.IO.File.Delete(locals.tp);
                        }
                        if (eA.assetItems.Count > 0)
                        {
                            eA.thumbDone.Remove(eA.assetItems[0].Key);
                        }
                        current = EditorApp.Settle(locals.FirstThumbOnDisk, 20.0);
                        state = 2;
                        return true;
                    }

                case 2:
                    {
                        state = -1;
                        // A thumbnail counts as made only if the file exists and is larger than
                        // 2000 bytes.
                        bool made = locals.tp != null && System.IO.File.Exists(locals.tp) && new System.IO.FileInfo(locals.tp).Length > 2000;
                        eA.Expect(made, $"thumbnail rendered and saved ({((locals.tp != null && System.IO.File.Exists(locals.tp)) ? new System.IO.FileInfo(locals.tp).Length : 0)} bytes)");

                        // Drag it in at a point and check the drop landed there.
                        int before = eA.Scene.Objects.Count;
                        if (eA.assetItems.Count > 0)
                        {
                            eA.PlaceAsset(eA.assetItems[0], new System.Numerics.Vector3(5f, 5f, 0f));
                        }
                        eA.Expect(eA.Scene.Objects.Count == (before + 2) && System.Linq.Enumerable.Any(eA.Scene.Objects, (WelreTo.Core.Scenes.SceneObject o) =>
						{
							// The drop must add both objects, with crate_b's lower bounds corner
							// less than 2.5 from the drop point (5, 5, 0).
							return o.Name == "crate_b" && System.Numerics.Vector3.Distance(o.WorldBounds().Min, new System.Numerics.Vector3(5f, 5f, 0f)) < 2.5f;
						}), "a saved scene placed from the browser (2 objects at the drop point)");

                        // A game load starts only when no game is loaded, a folder was given, and
                        // no earlier load is still running.
                        if (eA.game == null && !string.IsNullOrEmpty(gameFolder))
                        {
                            eA.Settings.GtaFolder = gameFolder;
                            if (eA.gameTask == null || eA.gameTask.IsCompleted)
                            {
                                eA.StartGameLoad(gameFolder);
                            }
                        }
                        current = EditorApp.Until(locals.GameReady, 400.0);
                        state = 3;
                        return true;
                    }

                case 3:
                    {
                        state = -1;
                        // The comparison is case-insensitive, because folder paths may differ in
                        // case.
                        gameFoldersBefore = System.Linq.Enumerable.Count(eA.renderer.Textures.SearchFolders, (string d) => d.StartsWith(EditorApp.GameExtractDir, System.StringComparison.OrdinalIgnoreCase));
                        // Without a loaded game, the browser is closed and the test ends after the
                        // local checks.
                        if (eA.game != null)
                        {
                            firstItems = new EditorApp.AssetFirstItems();
                            firstItems.locals = locals;
                            current = EditorApp.Until(firstItems.locals.PropsListed, 4000.0);
                            state = 4;
                            return true;
                        }
                        eA.assetsOpen = false;
                        return false;
                    }

                case 4:
                    {
                        state = -1;
                        // Switches to source 1 (game props) with family 0, then waits three frames
                        // for the list to be rebuilt.
                        eA.assetSource = 1;
                        eA.assetFamily = 0;
                        eA.assetKey = null;
                        current = EditorApp.Frames(3);
                        state = 5;
                        return true;
                    }

                case 5:
                    {
                        state = -1;
                        // Deletes the thumbnails of the first six props and clears their done
                        // flags, so all six must be rendered again.
                        firstItems.first = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Take(eA.assetItems, 6));
                        foreach (EditorApp.AssetItem item in firstItems.first)
                        {
                            string path = eA.ThumbPath(item);
                            if (System.IO.File.Exists(path))
                            {
                                System.IO.File.Delete(path);
                            }
                            eA.thumbDone.Remove(item.Key);
                        }
                        eA.assetKey = null;
                        current = EditorApp.Settle(firstItems.FirstThumbsBack, 40.0);
                        state = 6;
                        return true;
                    }

                case 6:
                    {
                        state = -1;
                        // Passes with more than 20 props and at least 4 of the 6 thumbnails back
                        // on disk.
                        bool made = eA.assetItems.Count > 20 && System.Linq.Enumerable.Count(firstItems.first, firstItems.locals.ThumbOnDisk) >= 4;
                        eA.Expect(made, $"game props 'Chairs & seats': {eA.assetItems.Count} props, thumbnails for {System.Linq.Enumerable.Count(firstItems.first, firstItems.locals.ThumbOnDiskShown)}/6 ({string.Join(", ", System.Linq.Enumerable.Select(firstItems.first, (EditorApp.AssetItem x) => x.Name))})");

                        // The scrolling check needs more than 60 items, so the last twelve are
                        // well past the first six. With fewer items it is skipped and the test
                        // goes straight to Refresh.
                        if (eA.assetItems.Count > 60)
                        {
                            // awayItems is the six items before the last six, and onScreenItems is the last six.
                            // With 100 items, awayItems is items 88 to 93 and onScreenItems is 94 to 99.
                            awayItems = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Take(System.Linq.Enumerable.Skip(eA.assetItems, eA.assetItems.Count - 12), 6));
                            onScreenItems = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Skip(eA.assetItems, eA.assetItems.Count - 6));
                            foreach (EditorApp.AssetItem item2 in System.Linq.Enumerable.Concat(awayItems, onScreenItems))
                            {
                                string p = eA.ThumbPath(item2);
                                if (System.IO.File.Exists(p))
                                {
                                    System.IO.File.Delete(p);
                                }
                                eA.thumbDone.Remove(item2.Key);
                                eA.thumbWant.Remove(item2.Key);
                            }
                            // hxm is set to int.MaxValue.
                            hxm = int.MaxValue;
                            foreach (EditorApp.AssetItem item3 in awayItems)
                            {
                                // The first batch is entered as last wanted three frames ago and
                                // is never renewed, like rows that scrolled off screen. Only onScreenItems
                                // is requested again each frame below.
                                eA.thumbWant[item3.Key] = (item3, eA.thumbFrame - 3);
                            }
                            // startFrame records the thumbnail frame when the scrolling check
                            // begins.
                            startFrame = eA.thumbFrame;
                            waitFrames = 0;
                            scrolling = true;
                        }
                        break;
                    }

                case 7:
                    {
                        state = -1;
                        waitFrames++;
                        scrolling = true;
                        break;
                    }

                case 8:
                    {
                        state = -1;
                        // Right after Refresh, the first item's thumbnail must be gone from disk.
                        thumbRemoved = !System.IO.File.Exists(refreshCheck.p0);
                        current = EditorApp.Settle(refreshCheck.PictureBack, 40.0);
                        state = 9;
                        return true;
                    }

                case 9:
                    {
                        state = -1;
                        // Passes when the picture was removed, was written again, and is newer
                        // than before Refresh.
                        eA.Expect(thumbRemoved && System.IO.File.Exists(refreshCheck.p0) && System.IO.File.GetLastWriteTimeUtc(refreshCheck.p0) > thumbTimeBefore, $"Refresh: the list's pictures are made again ({firstItem.Name}: removed {thumbRemoved}, made again {System.IO.File.Exists(refreshCheck.p0)})");
                        refreshCheck = null;
                        firstItem = null;
                        int matsAfter = System.Linq.Enumerable.Count(eA.renderer.Textures.SearchFolders, (string d) => d.StartsWith(EditorApp.GameExtractDir, System.StringComparison.OrdinalIgnoreCase));
                        // Making the thumbnails must not have added search folders under
                        // GameExtractDir: the count must equal the one taken in step 3.
                        eA.Expect(matsAfter == gameFoldersBefore, $"no search folder added per thumbnail ({gameFoldersBefore} -> {matsAfter} game folders, {eA.renderer.Textures.SearchFolders.Count} in all)");

                        current = EditorApp.Frames(5);
                        state = 10;
                        return true;
                    }

                case 10:
                    state = -1;
                    current = EditorApp.Shot("asset_browser");
                    state = 11;
                    return true;

                case 11:
                    {
                        state = -1;
                        // Drops the game-prop state and closes the browser at the end of the test.
                        firstItems = null;
                        eA.assetsOpen = false;
                        return false;
                    }
            }

            if (scrolling)
            {
                // Each frame, the six on-screen items are requested again until all six are made
                // or 900 frames have passed. Each wait resumes in state 7, which counts one more
                // frame.
                if (waitFrames < 900 && !System.Linq.Enumerable.All(onScreenItems, firstItems.locals.ThumbMade))
                {
                    foreach (EditorApp.AssetItem item4 in onScreenItems)
                    {
                        eA.RequestThumb(item4);
                    }
                    current = EditorApp.Frames(1);
                    state = 7;
                    return true;
                }
                // The check passes when all six on-screen thumbnails were made while none of the
                // six scrolled-away ones were.
                int wantedDone = System.Linq.Enumerable.Count(awayItems, firstItems.locals.ThumbMadeAway);
                eA.Expect(System.Linq.Enumerable.All(onScreenItems, firstItems.locals.ThumbMadeOnScreen) && wantedDone == 0, $"scrolled: the 6 on screen made first ({System.Linq.Enumerable.Count(onScreenItems, firstItems.locals.ThumbMadeShown)}/6), the 6 that scrolled away wait ({wantedDone}/6 made)");
                awayItems = null;
                onScreenItems = null;
            }

            // Remembers the first item's thumbnail path and write time, calls RefreshAssetThumbs,
            // and waits two frames before step 8 looks at the file.
            refreshCheck = new EditorApp.AssetRefreshCheck();
            firstItem = eA.assetItems[0];
            refreshCheck.p0 = eA.ThumbPath(firstItem);
            thumbTimeBefore = System.IO.File.Exists(refreshCheck.p0) ? System.IO.File.GetLastWriteTimeUtc(refreshCheck.p0) : default(System.DateTime);
            eA.RefreshAssetThumbs();
            current = EditorApp.Frames(2);
            state = 8;
            return true;
        }

        /// <summary>
        /// Returns the wait object from the last step.
        /// </summary>
        object System.Collections.Generic.IEnumerator<object>.Current
        {
            [System.Diagnostics.DebuggerHidden]
            get
            {
                return current;
            }
        }
    }
}
