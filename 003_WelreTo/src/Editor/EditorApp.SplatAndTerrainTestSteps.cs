/*
 * Runs scripted editor self-test steps as hand-built iterator state machines that the caller
 * advances one step at a time. Each MoveNext call does one stretch of work on the shared EditorApp
 * and then either stops or stores a wait object (Frames or Shot) in current and records in state
 * where to resume. State -1 means a step is running or the sequence is over, and -2 means the
 * instance is disposed or still only an enumerable that has not been handed out. One test writes a
 * synthetic splat room to disk, imports it, and checks the splat API's measure, ray, plane, level,
 * square and real-size commands against the room's known dimensions. Another builds a four-layer
 * terrain material, paints it, checks the layer weights, saves and reloads the scene, converts a
 * plain ground and exports a model.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using WelreTo.Core.Gta;
using WelreTo.Core.Gta.Export;
using WelreTo.Core.Gta.Library;
using WelreTo.Core.Paint;
using WelreTo.Core.Scenes;
using WelreTo.Rendering;
using WelreTo.Core.Mesh;
using Color = System.Drawing.Color;
using SD = System.Drawing;
using System.IO;
using System.Text.Json;
using WelreTo.Core.Addons;

namespace WelreTo.Editor;

public sealed partial class EditorApp : IDisposable, IAddonHost
{
    private sealed partial class SnapsCloneIsolateIterator : IEnumerable<object>, IEnumerable, IEnumerator<object>, IEnumerator, IDisposable
    {
        /// <summary>
        /// The current value is whatever the last MoveNext stored: a frame-wait or screenshot
        /// object for the caller to process before it resumes.
        /// </summary>
        object IEnumerator<object>.Current
        {
            [DebuggerHidden]
            get
            {
                return current;
            }
        }

        object IEnumerator.Current
        {
            [DebuggerHidden]
            get
            {
                return current;
            }
        }

        /// <summary>
        /// These sequences can't be rewound; a caller that wants to start again asks for a new
        /// enumerator instead.
        /// </summary>
        [DebuggerHidden]
        void IEnumerator.Reset()
        {
            throw new NotSupportedException();
        }

        [DebuggerHidden]
        IEnumerator IEnumerable.GetEnumerator()
        {
            return ((IEnumerable<object>)this).GetEnumerator();
        }

        [DebuggerHidden]
        IEnumerator<object> IEnumerable<object>.GetEnumerator()
        {
            SnapsCloneIsolateIterator r;
            // The instance hands itself out only once, and only on the thread that created it,
            // while it is still unstarted (-2). A second or cross-thread request gets a fresh copy
            // at state 0 that shares the same app, so two loops never share one cursor.
            if (state == -2 && initialThreadId == Environment.CurrentManagedThreadId)
            {
                state = 0;
                r = this;
            }
            else
            {
                r = new SnapsCloneIsolateIterator(0);
                r.app = app;
            }
            return r;
        }
        /// <summary>
        /// Marks the sequence finished (-1) and disposes nested when set. The two helpers below do the
        /// same.
        /// </summary>
        private void EndEdgeDrag()
        {
            state = -1;
            if (nested != null)
            {
                nested.Dispose();
            }
        }

        private void EndFaceDrag()
        {
            state = -1;
            if (nested != null)
            {
                nested.Dispose();
            }
        }

        private void EndSideDrag()
        {
            state = -1;
            if (nested != null)
            {
                nested.Dispose();
            }
        }
    }

    /// <summary>
    /// Splat test sequence with two steps: step 0 builds and imports a synthetic room and waits 3
    /// frames, and step 1 runs every check and ends the sequence.
    /// </summary>
    private sealed class SplatToolsIterator : IEnumerable<object>, IEnumerable, IEnumerator<object>, IEnumerator, IDisposable
    {
        /// <summary>
        /// 0 = not started, 1 = waiting after the import, -1 = running or finished, -2 = disposed
        /// or not yet enumerated.
        /// </summary>
        private int state;

        private object current;

        /// <summary>
        /// Lets GetEnumerator reuse this instance only on the thread that created it.
        /// </summary>
        private int initialThreadId;

        public EditorApp app;

        /// <summary>
        /// Holds the point bytes, the temporary measuring box and the second measure result across
        /// the two steps.
        /// </summary>
        private SplatRoomLocals room;
        object IEnumerator<object>.Current
        {
            [DebuggerHidden]
            get
            {
                return current;
            }
        }

        object IEnumerator.Current
        {
            [DebuggerHidden]
            get
            {
                return current;
            }
        }

        /// <summary>
        /// A state of -2 makes an enumerable that GetEnumerator turns into a running enumerator,
        /// and a state of 0 makes one that is ready to run.
        /// </summary>
        [DebuggerHidden]
        public SplatToolsIterator(int state)
        {
            this.state = state;
            initialThreadId = Environment.CurrentManagedThreadId;
        }

        /// <summary>
        /// Drops the room data so a finished or abandoned test doesn't keep the point buffer alive.
        /// </summary>
        [DebuggerHidden]
        void IDisposable.Dispose()
        {
            room = null;
            state = -2;
        }

        /// <summary>
        /// The app is read into a local once per call; each case sets state to -1 first, so an
        /// exception part-way through leaves the sequence ended and not resumable.
        /// </summary>
        bool IEnumerator.MoveNext()
        {
            int num = state;
            EditorApp editorApp = app;
            switch (num)
            {
                case 0:
                    state = -1;
                    // A new locals object per run, so the point list from an earlier run is not
                    // appended to.
                    room = new SplatRoomLocals();
                    editorApp.Fresh();
                    {
                        string synthPath = Path.Combine(SelfTestDir, "room_test.splat");
                        // The fixed seed gives the same 60,000-point cloud on every run, so the
                        // tolerances below are checked against a repeatable layout.
                        Random random = new Random(5);
                        room.bytes = new List<byte>();
                        // Room bounds are x -3..3, y -2..2 and z 0..2.5. Each of the six cases
                        // gets about one sixth of the points (about 10,000): floor, ceiling, west,
                        // east and south walls, then the north wall.
                        for (int i = 0; i < 60_000; i++)
                        {
                            float u = (float)random.NextDouble();
                            float v = (float)random.NextDouble();
                            switch (random.Next(6))
                            {
                                case 0:
                                    room.AddPoint(-3f + 6f * u, -2f + 4f * v, 0f, 120, 90, 60);
                                    // continue skips the north-wall code after the switch, so only
                                    // a roll of 5 reaches it.
                                    continue;
                                case 1:
                                    room.AddPoint(-3f + 6f * u, -2f + 4f * v, 2.5f, 230, 230, 230);
                                    continue;
                                case 2:
                                    room.AddPoint(-3f, -2f + 4f * u, 2.5f * v, 200, 200, 180);
                                    continue;
                                case 3:
                                    room.AddPoint(3f, -2f + 4f * u, 2.5f * v, 200, 200, 180);
                                    continue;
                                case 4:
                                    room.AddPoint(-3f + 6f * u, -2f, 2.5f * v, 200, 180, 180);
                                    continue;
                            }
                            float x = -3f + 6f * u;
                            float z = 2.5f * v;
                            // Leaves a 1 m wide, 2.1 m high door gap in the north wall around x =
                            // 0. The north ray check below depends on this gap.
                            if (!(x > -0.5f && x < 0.5f && z < 2.1f))
                            {
                                room.AddPoint(x, 2f, z, 180, 200, 180);
                            }
                        }
                        // The file is the raw byte buffer built up by AddPoint and is imported
                        // from disk, so the real import path is exercised.
                        File.WriteAllBytes(synthPath, room.bytes.ToArray());

                        editorApp.TryImportSplat(synthPath, System.Numerics.Vector3.Zero, true);
                        // Waits three frames so the import can settle before the checks in step 1
                        // read the scene.
                        current = Frames(3);
                        state = 1;
                        return true;
                    }

                case 1:
                    {
                        state = -1;
                        // The first splat object in the scene is taken to be the import; a missing
                        // import is reported and then ends the sequence.
                        SceneObject synthetic = editorApp.Scene.Objects.FirstOrDefault(IsSplat)!;
                        editorApp.Expect(synthetic?.SplatCloud != null, "the synthetic capture is imported");
                        if (synthetic is null)
                        {
                            return false;
                        }
                        // Resets any placement from the import, so the measurements below are in
                        // room coordinates.
                        synthetic.Position = System.Numerics.Vector3.Zero;
                        synthetic.Touch();

                        string info = Payload(editorApp.Api.CallLocal("splat.info", P("{}")));
                        editorApp.Note("info " + info);

                        // A 2×2 m column through the middle of the room from z -0.5 to 3, which
                        // takes in both the floor (z = 0) and the ceiling (z = 2.5).
                        JsonElement m = JsonDocument.Parse(Payload(editorApp.Api.CallLocal("splat.measure", P("{\"min\":[-1,-1,-0.5],\"max\":[1,1,3]}")))).RootElement;
                        float floor = m.GetProperty("floor").GetSingle(), ceiling = m.GetProperty("ceiling").GetSingle();
                        editorApp.Expect(MathF.Abs(floor) < 0.1f && MathF.Abs(ceiling - 2.5f) < 0.12f, $"measure: floor {floor:0.00}, ceiling {ceiling:0.00} (0 and 2.5)");

                        // From the room centre at z = 1.2 heading +X, the east wall at x = 3
                        // should be hit at a distance of 3 m.
                        JsonElement ray = JsonDocument.Parse(Payload(editorApp.Api.CallLocal("splat.ray", P("{\"origin\":[0,0,1.2],\"dir\":[1,0,0]}")))).RootElement;
                        float dist = ray.GetProperty("hit").GetBoolean() ? ray.GetProperty("distance").GetSingle() : -1f;
                        editorApp.Expect(MathF.Abs(dist - 3f) < 0.12f, $"ray east hits the wall at {dist:0.00} m (3)");
                        // Heading +Y at z = 1.0 from x = 0 passes through the door gap (x within
                        // ±0.5, z below 2.1), and past y = 2 there are no points within the 4 m
                        // limit, so no hit is expected.
                        JsonElement rayOut = JsonDocument.Parse(Payload(editorApp.Api.CallLocal("splat.ray", P("{\"origin\":[0,0,1.0],\"dir\":[0,1,0],\"max\":4}")))).RootElement;
                        editorApp.Expect(!rayOut.GetProperty("hit").GetBoolean(), "ray north through the door gap finds nothing");

                        // Planes: the synthetic room gives the floor, the ceiling and
                        // the walls.
                        string planes = Payload(editorApp.Api.CallLocal("splat.planes", P("{\"count\":6}")));
                        // Counts the kind words in the reply text: Split gives one more piece than
                        // there are matches, so at least 2 horizontal planes (floor, ceiling) and
                        // at least 3 vertical ones are required.
                        editorApp.Expect(planes.Split("horizontal").Length - 1 >= 2 && planes.Split("vertical").Length - 1 >= 3, "planes: floor, ceiling and walls found");

                        // A 6×4×2.5 box matching the room's size, added so its vertex heights can
                        // be logged next to the cloud. It is removed again straight after.
                        room.box = editorApp.Scene.Add("blockout_room", Primitives.Box(6f, 4f, 2.5f, 1, 1, 1, 0), new System.Numerics.Vector3(0f, 0f, 0f), GtaObjectType.Drawable);

                        JsonElement view = JsonDocument.Parse(Payload(editorApp.Api.CallLocal("splat.view", P("{\"eye\":[0,0,1.6],\"target\":[3,1,1.2],\"fov\":80,\"path\":\"" + Path.Combine(SelfTestDir, "splat_view.png").Replace("\\", "/") + "\"}")))).RootElement;
                        JsonElement plan = JsonDocument.Parse(Payload(editorApp.Api.CallLocal("splat.section", P("{\"z\":1.2,\"path\":\"" + Path.Combine(SelfTestDir, "splat_section.png").Replace("\\", "/") + "\"}")))).RootElement;
                        editorApp.Expect(File.Exists(view.GetProperty("png").GetString()) && File.Exists(plan.GetProperty("png").GetString()), "view and plan cut pictures written");

                        editorApp.Note("box bounds " + String.Join(",", room.box.Mesh.Verts.Select(v => v.Z).Distinct()));
                        editorApp.Scene.RemoveObjects(room.IsMeasureBox);

                        // The user's scan: sideways and 3 m off the ground
                        synthetic.Rotation = System.Numerics.Quaternion.CreateFromYawPitchRoll(0.08f, 0.06f, 0f)
                            * System.Numerics.Quaternion.CreateFromAxisAngle(System.Numerics.Vector3.UnitZ, 0.15f) * synthetic.Rotation;
                        // Half scale, raised 3 m and tilted on every axis, so Level, Square and
                        // Real size each have something to undo.
                        synthetic.Scale = new System.Numerics.Vector3(0.5f);
                        synthetic.Position = new System.Numerics.Vector3(1f, 2f, 3f);
                        synthetic.Touch();

                        // Level: its own floor normal turns horizontal and goes to
                        // the centre. Square: the rotation steps to the nearest 90°
                        editorApp.Api.CallLocal("splat.level", P("{}"));
                        editorApp.Api.CallLocal("splat.square", P("{}"));
                        // Real size is given the known 2.5 m ceiling, so it should undo the 0.5
                        // scale.
                        editorApp.Api.CallLocal("splat.real_size", P("{\"ceiling\":2.5}"));
                        synthetic.Touch();
                        JsonElement aligned = JsonDocument.Parse(Payload(editorApp.Api.CallLocal("splat.planes", P("{\"count\":6}")))).RootElement;
                        float tilt = 0f, wallOff = 0f;
                        // Tilt is the largest angle between a horizontal plane's normal and Z;
                        // acos(|nz|) is in radians, and 57.3 converts it to degrees.
                        foreach (JsonElement p in aligned.EnumerateArray())
                        {
                            JsonElement n = p.GetProperty("normal");
                            float nx = n[0].GetSingle(), ny = n[1].GetSingle(), nz = n[2].GetSingle();
                            if (p.GetProperty("kind").GetString() == "horizontal")
                            {
                                tilt = MathF.Max(tilt, MathF.Acos(Math.Clamp(MathF.Abs(nz), 0f, 1f)) * 57.3f);
                            }
                            else if (p.GetProperty("kind").GetString() == "vertical")
                            {
                                // For a wall, the smaller of |nx| and |ny| is about the sine of
                                // its angle off the nearest axis. For example, a normal of (0.999,
                                // 0.035, 0) gives 0.035 × 57.3 ≈ 2.0°.
                                wallOff = MathF.Max(wallOff, MathF.Min(MathF.Abs(nx), MathF.Abs(ny)) * 57.3f);
                            }
                        }
                        editorApp.Expect(tilt < CarSpotHeight && wallOff < 2f, $"Level + Square: floor tilt {tilt:0.0}°, walls off X/Y {wallOff:0.0}°");

                        // Its actual size: floor and ceiling measured around the
                        // middle of the scan
                        editorApp.Note("after real size: " + editorApp.status + " · " + Payload(editorApp.Api.CallLocal("splat.info", P("{}"))));
                        JsonElement bnd = JsonDocument.Parse(Payload(editorApp.Api.CallLocal("splat.info", P("{}")))).RootElement;
                        // The centre of the realigned cloud's bounds in X and Y. The measure
                        // column is placed there because leveling can move the room away from the
                        // origin.
                        float cx = (bnd.GetProperty("min")[0].GetSingle() + bnd.GetProperty("max")[0].GetSingle()) / 2f;
                        float cy = (bnd.GetProperty("min")[1].GetSingle() + bnd.GetProperty("max")[1].GetSingle()) / 2f;
                        // Invariant formatting keeps a decimal point in the JSON numbers under any
                        // culture. The doubled braces are literal JSON braces.
                        room.m2 = JsonDocument.Parse(Payload(editorApp.Api.CallLocal("splat.measure", P(FormattableString.Invariant(
                            $"{{\"min\":[{cx - 1f},{cy - 1f},-1],\"max\":[{cx + 1f},{cy + 1f},4]}}"))))).RootElement;
                        float floor2 = room.MeasureValue("floor"), ceiling2 = room.MeasureValue("ceiling");
                        editorApp.Expect(MathF.Abs(floor2) < 0.1f && MathF.Abs(ceiling2 - 2.5f) < 0.08f, $"Real size: floor {floor2:0.00}, ceiling {ceiling2:0.00} (0 and 2.5)");
                        // Every path of step 1 returns false, so the sequence ends after these
                        // checks.
                        return false;
                    }
            }
            return false;
        }

        [DebuggerHidden]
        void IEnumerator.Reset()
        {
            throw new NotSupportedException();
        }

        [DebuggerHidden]
        IEnumerator IEnumerable.GetEnumerator()
        {
            return ((IEnumerable<object>)this).GetEnumerator();
        }

        [DebuggerHidden]
        IEnumerator<object> IEnumerable<object>.GetEnumerator()
        {
            SplatToolsIterator _;
            if (state == -2 && initialThreadId == Environment.CurrentManagedThreadId)
            {
                state = 0;
                _ = this;
            }
            else
            {
                _ = new SplatToolsIterator(0);
                _.app = app;
            }
            return _;
        }
    }

    /// <summary>
    /// Terrain test sequence: step 0 builds the painted plane and waits 20 frames, step 1 takes a
    /// screenshot, step 2 runs the checks and the export and waits 3 frames, and step 3 ends.
    /// </summary>
    private sealed class TerrainPaintIterator : IEnumerable<object>, IEnumerable, IEnumerator<object>, IEnumerator, IDisposable
    {
        private int state;

        private object current;

        private int initialThreadId;

        public EditorApp app;

        /// <summary>
        /// A struct, passed by ref into TerrainWeights, that holds the painted plane across steps.
        /// </summary>
        private TerrainPlane terrain;

        /// <summary>
        /// The four written texture paths, compared with the reloaded material and reused as the
        /// plain ground's texture.
        /// </summary>
        private string[] layerPaths;
        object IEnumerator<object>.Current
        {
            [DebuggerHidden]
            get
            {
                return current;
            }
        }

        object IEnumerator.Current
        {
            [DebuggerHidden]
            get
            {
                return current;
            }
        }

        [DebuggerHidden]
        public TerrainPaintIterator(int state)
        {
            this.state = state;
            initialThreadId = Environment.CurrentManagedThreadId;
        }

        [DebuggerHidden]
        void IDisposable.Dispose()
        {
            terrain = default(TerrainPlane);
            layerPaths = null;
            state = -2;
        }

        bool IEnumerator.MoveNext()
        {
            int num = state;
            EditorApp editorApp = app;
            switch (num)
            {
                // Any state without a case (-1 running or finished, -2 disposed) just reports the
                // end.
                default:
                    return false;
                case 0:
                    state = -1;
                    // The test starts from a fresh scene in a maximised perspective viewport with
                    // realistic shading, so the screenshot shows the blended textures.
                    editorApp.Fresh();
                    if (editorApp.MapMode)
                    {
                        editorApp.SetMapMode(false);
                    }
                    editorApp.Maximized = true;
                    Viewport viewport = editorApp.Viewports[editorApp.ActiveViewport];
                    viewport.Camera.Ortho = false;
                    viewport.Shading = ShadingMode.Realistic;

                    // Four checkered layer textures on disk, and a plane painted with
                    // them: layer 1 everywhere, the other three stamped in spots.
                    string terrainDir = editorApp.StPath("terrain_tex");
                    Directory.CreateDirectory(terrainDir);
                    Color[] hues = new Color[]
                    {
                        Color.FromArgb(200, 60, 50), Color.FromArgb(60, 170, 70),
                        Color.FromArgb(50, 90, 200), Color.FromArgb(230, 200, 60)
                    };
                    layerPaths = new string[4];
                    for (int layer = 0; layer < 4; layer++)
                    {
                        layerPaths[layer] = Path.Combine(terrainDir, $"layer{layer}.png");
                        using SD.Bitmap square = new SD.Bitmap(64, 64);
                        for (int y = 0; y < 64; y++)
                        {
                            for (int x = 0; x < 64; x++)
                            {
                                // 8-pixel checker squares: a square is the full hue when (x/8 +
                                // y/8) is even and three quarters of it otherwise, e.g.
                                // (200,60,50) becomes (150,45,37) through integer division.
                                square.SetPixel(x, y, (x / 8 + y / 8) % 2 == 0 ? hues[layer] : Color.FromArgb(hues[layer].R * 3 / 4, hues[layer].G * 3 / 4, hues[layer].B * 3 / 4));
                            }
                        }
                        square.Save(layerPaths[layer]);
                    }
                    GtaMaterial material = editorApp.Scene.AddMaterial("terrain_test", new System.Numerics.Vector3(0.7f));
                    material.Shader = "terrain_cb_w_4lyr";
                    // Called before the four layer slots are written.
                    material.EnsureLayers();
                    for (int i = 0; i < 4; i++)
                    {
                        material.Layers[i] = layerPaths[i];
                    }
                    terrain.pl = editorApp.Prim(CreateKind.Plane, System.Numerics.Vector3.Zero);
                    terrain.pl.Name = "ground";
                    // Replaces the default plane mesh with a NodeRow by NodeRow plane of 40×40
                    // cells, so the brushes have enough vertices to blend across.
                    terrain.pl.Mesh = Primitives.Plane(NodeRow, NodeRow, 40, 40, 0);
                    foreach (Face face in terrain.pl.Mesh.Faces)
                    {
                        face.MatId = material.Id;
                        for (int i = 0; i < face.V.Length; i++)
                        {
                            // UVs come from the vertex's world X and Y divided by 4, so each layer
                            // texture repeats every 4 units.
                            face.UV[i] = new System.Numerics.Vector2(terrain.pl.Mesh.Verts[face.V[i]].X, terrain.pl.Mesh.Verts[face.V[i]].Y) / 4f;
                        }
                    }
                    terrain.pl.Touch();
                    // The base layer (index 0) is filled first; each stamp then blends its own
                    // layer 1, 2 or 3 in around its centre, using radius 4, 4 and 3.
                    VertexPaint.FillLayer(terrain.pl.Mesh, Enumerable.Range(0, terrain.pl.Mesh.Faces.Count), 0);
                    VertexPaint.StampLayer(terrain.pl.Mesh, new System.Numerics.Vector3(-5f, 0f, 0f), System.Numerics.Vector3.UnitZ, 4f, 1, 1f, 0.5f, true, null);
                    VertexPaint.StampLayer(terrain.pl.Mesh, new System.Numerics.Vector3(5f, 0f, 0f), System.Numerics.Vector3.UnitZ, 4f, 2, 1f, 0.5f, true, null);
                    VertexPaint.StampLayer(terrain.pl.Mesh, new System.Numerics.Vector3(0f, 6f, 0f), System.Numerics.Vector3.UnitZ, 3f, 3, 1f, 0.2f, true, null);
                    terrain.pl.Touch();
                    // Frames the 20×20 area, which holds all three brush spots.
                    viewport.Camera.Frame(new System.Numerics.Vector3(-10f, -10f, 0f), new System.Numerics.Vector3(10f, 10f, 2f));
                    // Twenty frames let textures load and the view settle before the screenshot in
                    // step 1.
                    current = Frames(20);
                    state = 1;
                    return true;
                case 1:
                    state = -1;
                    current = Shot("terrain_painted");
                    state = 2;
                    return true;
                case 2:
                    state = -1;

                    // Each brush centre is all its own layer, the untouched corner
                    // all layer 1.
                    System.Numerics.Vector4 aroad = TerrainWeights(new System.Numerics.Vector3(-5f, 0f, 0f), ref terrain), agrass = TerrainWeights(new System.Numerics.Vector3(5f, 0f, 0f), ref terrain), awater = TerrainWeights(new System.Numerics.Vector3(0f, 6f, 0f), ref terrain), amix = TerrainWeights(new System.Numerics.Vector3(-9f, -9f, 0f), ref terrain);
                    // The weight vector's X, Y, Z and W follow layers 0 to 3. The corner (-9,-9)
                    // is about 9.8 from the nearest brush centre at (-5,0), outside its radius of
                    // 4, so only the base layer should be there.
                    editorApp.Expect(amix.X > 0.99f && aroad.Y > 0.99f && agrass.Z > 0.99f && awater.W > 0.99f, $"layer weights: corner {amix}, brush 1 {aroad}, brush 2 {agrass}, brush 3 {awater}");

                    // The file opened again is the same scene: the terrain shader, the
                    // four layer textures, and a colour on each face of the mesh.
                    string saved = editorApp.StPath("terrain.mmx");
                    // A full write to JSON and read back through SceneIO. The checks look at the
                    // reloaded scene, not the live one.
                    File.WriteAllText(saved, SceneIO.ToJson(editorApp.Scene));
                    Scene reread = SceneIO.Load(saved);
                    GtaMaterial back = reread.Materials.First(m => m.Name == "terrain_test");
                    SceneObject ground = reread.Objects.First(o => o.Name == "ground");
                    editorApp.Expect(back.IsTerrain && back.Layer(3) == layerPaths[3] && ground.Mesh.Faces.Count(f => f.Col1 is not null) == terrain.pl.Mesh.Faces.Count, "saved and opened: terrain shader, 4 layers, colour 1 on every face");

                    // A plain ground, then "Make terrain": the shader, four layer
                    // textures (its own first), every face set to texture 1 - black
                    SceneObject road = editorApp.Prim(CreateKind.Plane, new System.Numerics.Vector3(30f, 0f, 0f));
                    // Taking the largest existing id plus one keeps the new id from clashing.
                    // Materials is not empty here because terrain_test was added in step 0.
                    GtaMaterial plain = GtaMaterial.CreateDefault(editorApp.Scene.Materials.Max(m => m.Id) + 1, "plain_ground", new System.Numerics.Vector3(PlayStepDown));
                    plain.DiffuseTexture = layerPaths[0];
                    editorApp.Scene.Materials.Add(plain);
                    foreach (Face face in road.Mesh.Faces)
                    {
                        face.MatId = plain.Id;
                    }
                    // Before the conversion the plain material must not count as terrain, so the
                    // later check shows that MakeTerrainMaterial made the change.
                    editorApp.Expect(editorApp.TerrainMaterialOf(road) is null, "a plain ground: not terrain yet");
                    editorApp.MakeTerrainMaterial(road);
                    // Conversion keeps the existing diffuse texture as layer 0 and sets every
                    // corner colour of every face to the first swatch colour.
                    editorApp.Expect(plain.IsTerrain && plain.Layer(0) == layerPaths[0] && road.Mesh.Faces.All(f => f.Col1 is not null && f.Col1.All(c => c == TerrainSwatches[0].Item2)), "Make terrain: shader terrain_cb_w_4lyr, its texture is texture 1, everything starts black (texture 1)");

                    // Texture 2 paints blue
                    VertexPaint.FillLayer(road.Mesh, Enumerable.Range(0, road.Mesh.Faces.Count), 1);
                    editorApp.Expect(road.Mesh.Faces.All(f => f.Col1.All(c => c == TerrainSwatches[1].Item2)), "Texture 2 paints blue (0, 0, 255) as Sollumz");
                    string ydr = editorApp.StPath("terrain_ground.ydr");
                    // why receives the exporter's result text and threw receives an exception
                    // message. Only one of them is set, and the message shows whichever one is
                    // there.
                    string why = null!, threw = null!;
                    try
                    {
                        // The exported object is the painted terrain plane from step 0, not the
                        // converted road.
                        why = GtaExporter.ExportModelFile(editorApp.Scene, new System.Collections.Generic.List<SceneObject> { terrain.pl }, ydr, EditorApp.LoadImageRgba, editorApp.renderer.Textures.SearchFolders.ToList(), true);
                    }
                    catch (Exception ex)
                    {
                        threw = ex.Message;
                    }
                    editorApp.Expect(threw is null && File.Exists(ydr), "exported as terrain_cb_w_4lyr: " + (why ?? threw));
                    editorApp.SelectOnly(terrain.pl);
                    // Selects the exported plane and waits three frames before the final step ends
                    // the sequence.
                    current = Frames(3);
                    state = 3;
                    return true;
                case 3:
                    state = -1;
                    return false;
            }
        }

        [DebuggerHidden]
        void IEnumerator.Reset()
        {
            throw new NotSupportedException();
        }

        [DebuggerHidden]
        IEnumerator IEnumerable.GetEnumerator()
        {
            return ((IEnumerable<object>)this).GetEnumerator();
        }

        [DebuggerHidden]
        IEnumerator<object> IEnumerable<object>.GetEnumerator()
        {
            TerrainPaintIterator _;
            if (state == -2 && initialThreadId == Environment.CurrentManagedThreadId)
            {
                state = 0;
                _ = this;
            }
            else
            {
                _ = new TerrainPaintIterator(0);
                _.app = app;
            }
            return _;
        }
    }

    private sealed partial class MaterialTestIterator : IEnumerable<object>, IEnumerable, IEnumerator<object>, IEnumerator, IDisposable
    {
        /// <summary>
        /// Resume point: positive values are suspension points, -1 means running, -2 means disposed
        /// or unstarted, and -3 to -8 pair with suspension points 2, 3, 4, 5, 7 and 10 in Dispose.
        /// </summary>
        private int state;

        private object current;

        /// <summary>
        /// Lets GetEnumerator reuse this instance only on the thread that created it.
        /// </summary>
        private int initialThreadId;

        public EditorApp app;

        private Viewport vp;

        public Viewport vpParam;

        private MaterialTestLocals locals;

        private (LibMaterial Entry, string Sheet, string Name) material;

        private List<(System.Numerics.Vector3 A, System.Numerics.Vector3 B, System.Numerics.Vector3 N)> kca;

        private float kcb;

        private System.Numerics.Vector3 kcc;

        /// <summary>
        /// Holds an inner enumerator while a step delegates to another sequence; Dispose clears it.
        /// </summary>
        private IEnumerator<object> nested;

        private int kce;

        /// <summary>
        /// List enumerators held as fields so a loop over the list can continue across yields.
        /// Dispose resets them to default.
        /// </summary>
        private List<(System.Numerics.Vector3 A, System.Numerics.Vector3 B, System.Numerics.Vector3 N)>.Enumerator kcf;

        private System.Numerics.Vector3 kcg;

        private System.Numerics.Vector3 kch;

        private System.Numerics.Vector3 kci;

        private int kcj;

        private List<(System.Numerics.Vector3 A, System.Numerics.Vector3 B, float Height)>.Enumerator kck;

        private float kcl;

        /// <summary>
        /// Records the creating thread along with the starting state.
        /// </summary>
        [DebuggerHidden]
        public MaterialTestIterator(int state)
        {
            this.state = state;
            initialThreadId = Environment.CurrentManagedThreadId;
        }

        [DebuggerHidden]
        void IDisposable.Dispose()
        {
            // For each suspension point that is inside a protected block, and for its matching
            // negative running value, the matching EndStep cleanup runs. The empty try with a
            // finally makes that cleanup run even if the thread is aborting.
            switch (state)
            {
                case -3:
                case 2:
                    try
                    {
                    }
                    finally
                    {
                        EndStep2();
                    }

                    break;
                case -4:
                case 3:
                    try
                    {
                    }
                    finally
                    {
                        EndStep3();
                    }

                    break;
                case -5:
                case 4:
                    try
                    {
                    }
                    finally
                    {
                        EndStep4();
                    }

                    break;
                case -6:
                case 5:
                    try
                    {
                    }
                    finally
                    {
                        EndStep5();
                    }

                    break;
                case -7:
                case 7:
                    try
                    {
                    }
                    finally
                    {
                        EndStep7();
                    }

                    break;
                case -8:
                case 10:
                    try
                    {
                    }
                    finally
                    {
                        EndStep10();
                    }

                    break;
            }
            // After any cleanup, references are dropped so a disposed test doesn't keep scene data
            // alive, and state -2 marks the instance as disposed.
            locals = null;
            material = default((LibMaterial, string, string));
            kca = null;
            nested = null;
            kcf = default(List<(System.Numerics.Vector3 A, System.Numerics.Vector3 B, System.Numerics.Vector3 N)>.Enumerator);
            kck = default(List<(System.Numerics.Vector3 A, System.Numerics.Vector3 B, float Height)>.Enumerator);
            state = -2;
        }
    }
}
