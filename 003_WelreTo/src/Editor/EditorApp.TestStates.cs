/*
 * Small holder classes for EditorApp's scripted checks and demos. Each one keeps the scene
 * objects, meshes, viewport or counters that one routine works with, and exposes the predicates,
 * projections and steps that routine calls. Many of them reach back into the owning EditorApp
 * through an app field, which must be set before their members are used; through it they read the
 * scene, selection, draw list and loading state. Members returning IEnumerable<object> are step
 * sequences of frame waits and clicks that the caller advances. The two Tripo classes run jobs as
 * tasks and record any exception on the job instead of letting it propagate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using ImGuiNET;
using WelreTo.Core.Addons;
using WelreTo.Core.Anim;
using WelreTo.Core.Gta;
using WelreTo.Core.Gta.Export;
using WelreTo.Core.Mesh;
using WelreTo.Core.Modifiers;
using WelreTo.Core.Scenes;
using WelreTo.Core.Tools;
using WelreTo.Core.Tripo;

namespace WelreTo.Editor;

public sealed partial class EditorApp : IDisposable, IAddonHost
{
    /// <summary>
    /// Polled wait condition: the caller checks ImportsDone until no imports are pending, and
    /// frames ends up as the number of checks made.
    /// </summary>
    private sealed class ImportWaitState
    {
        public int frames;

        public EditorApp app;

        public ImportWaitState()
        {
        }

        internal bool ImportsDone()
        {
            // The counter goes up before the check, so a call that finds the queue already empty
            // still leaves frames at 1.
            int a = frames;
            frames = a + 1;
            return app.pendingImports.Count == 0;
        }
    }

    private sealed class PointCloudState
    {
        /// <summary>
        /// Packed point records appended by AddPoint; the list must exist before the first call.
        /// </summary>
        public List<byte> bytes;

        public SceneObject box;

        public JsonElement m2;

        public PointCloudState()
        {
        }

        /// <summary>
        /// Each point is 32 bytes. The first 24 are six floats in the machine's byte order via
        /// BitConverter: the position, then a fixed 0.03 on each axis. The last 8 are r, g, b, two
        /// 255 bytes and three 128 bytes.
        /// </summary>
        internal void AddPoint(float x, float y, float z, byte r, byte g, byte b)
        {
            foreach (float item in new float[6] { x, y, z, 0.03f, 0.03f, 0.03f })
            {
                bytes.AddRange(BitConverter.GetBytes(item));
            }
            bytes.AddRange(new byte[8] { r, g, b, byte.MaxValue, byte.MaxValue, 128, 128, 128 });
        }

        /// <summary>
        /// Converts a Z-up position to the axes AddPoint is given: (x, y, z) is stored as (x, -z,
        /// y), so (1, 2, 3) becomes (1, -3, 2).
        /// </summary>
        internal void AddPointZUp(float x, float y, float z, byte r, byte g, byte b)
        {
            AddPoint(x, 0f - z, y, r, g, b);
        }

        internal bool IsBox(SceneObject d)
        {
            // Reference comparison, so a different object carrying the same Id does not count as
            // the box.
            return (object)d == box;
        }

        /// <summary>
        /// Gives NaN when the property exists but is not a number; GetProperty throws when the key
        /// is absent.
        /// </summary>
        internal float Number(string k)
        {
            if (m2.GetProperty(k).ValueKind != JsonValueKind.Number)
            {
                return float.NaN;
            }
            return m2.GetProperty(k).GetSingle();
        }
    }

    private sealed class FaceGridState
    {
        public Vector3 mn;

        public float sx;

        public float sz;

        public Matrix4x4 w;

        public SceneObject o;

        public List<Vector3> pts;

        public FaceGridState()
        {
        }

        /// <summary>
        /// Maps fractions fx and fz across an sx by sz extent that starts at corner mn, at the
        /// fixed height mn.Y, then applies the stored matrix w. For example, fx = 0.5 and fz = 0
        /// gives the middle of the mn.Z edge before w is applied.
        /// </summary>
        internal Vector3 GridPoint(float fx, float fz)
        {
            return Vector3.Transform(new Vector3(mn.X + sx * fx, mn.Y, mn.Z + sz * fz), w);
        }

        /// <summary>
        /// Reads o.World at each call, unlike GridPoint, which uses the stored w.
        /// </summary>
        internal float WorldX(Vector3 v)
        {
            return Vector3.Transform(v, o.World).X;
        }

        internal Vector3 ToWorld(Vector3 v)
        {
            return Vector3.Transform(v, o.World);
        }

        /// <summary>
        /// Range (max minus min) of f over pts. An empty list returns 99 instead of letting Max and
        /// Min throw on an empty sequence.
        /// </summary>
        internal float Spread(Func<Vector3, float> f)
        {
            if (pts.Count == 0)
            {
                return 99f;
            }
            return pts.Max(f) - pts.Min(f);
        }
    }

    private sealed class EyeToggleState
    {
        public SceneObject m;

        public SceneObject part;

        public SceneObject node;

        public EditorApp app;

        public EyeToggleState()
        {
        }

        internal void ResetPlane()
        {
            // Swaps in a 10 by 10 plane with 30 by 30 segments, then calls Touch on the object.
            m.Mesh = Primitives.Plane(10f, 10f, 30, 30, 0);
            m.Touch();
        }

        internal string Describe()
        {
            // Looks part and node up again by Id instead of using the held references. Selected
            // ids missing from the scene show as empty names, because string.Join writes nulls as
            // empty.
            return $"mesh hidden {app.Scene.Find(part.Id).Hidden}, node hidden {app.Scene.Find(node.Id).Hidden}, drawn {app.drawList.Any((SceneObject o) => o.Id == part.Id)}, level {app.Level}, selected [{string.Join(",", from i in app.Selected select app.Scene.Find(i)?.Name)}]";
        }

        /// <summary>
        /// Step sequence: wait six frames, click the centre of the target named eye:&lt;part
        /// id&gt;, wait six more, then expect the part to be hidden and absent from the draw list.
        /// </summary>
        internal IEnumerable<object> ClickEye(string what)
        {
            yield return EditorApp.Frames(6);
            Vector2 at = app.TutCentre($"eye:{part.Id}");
            app.Note($"{what}: eye of the mesh row at {at.X:0},{at.Y:0}; before: {Describe()}");
            // Passes each step of the click sequence through, so the caller advances it frame by
            // frame.
            foreach (object step in app.ClickAt(at, false, 6))
            {
                yield return step;
            }
            yield return EditorApp.Frames(6);
            app.Note(what + ": after: " + Describe());
            app.Expect(app.Scene.Find(part.Id).Hidden && !app.drawList.Any(IsPart), what + ": the eye of the mesh row hides it (" + Describe() + ")");
            // Unhides every scene object afterwards, whether or not the expectation passed.
            foreach (SceneObject @object in app.Scene.Objects)
            {
                @object.Hidden = false;
            }
        }

        internal bool IsPart(SceneObject o)
        {
            return o.Id == part.Id;
        }
    }

    private sealed class UndoMoveState
    {
        public List<SceneObject> meshes;

        public EditorApp app;

        public Action moveAction;

        public Action secondAction;

        public UndoMoveState()
        {
        }

        internal void MoveAndUndo()
        {
            // The move delegate is created on first use and cached in moveAction, so repeated
            // calls hand Do the same Action instance.
            app.Do("move", moveAction ?? (moveAction = MoveThird));
            app.DoUndo();
        }

        internal void MoveThird()
        {
            // meshes needs at least three entries. The third is found again by Id and shifted one
            // unit along Z.
            app.Scene.Find(meshes[2].Id).Position += Vector3.UnitZ;
        }
    }

    private sealed class LiveMatch
    {
        public SceneObject live;

        public LiveMatch()
        {
        }

        internal bool IsLive(SceneObject o)
        {
            // Matches by Id, not by reference.
            return o.Id == live.Id;
        }
    }

    private sealed class SkinBindState
    {
        public SkinModifier sk;

        public SceneObject o;

        public PolyMesh input;

        public List<SceneObject> bones;

        public SkinBindState()
        {
        }

        internal void Rebind()
        {
            // The owner is set before binding. The bind then captures o's current world matrix and
            // each bone's Id, world matrix and BoneLength as they are at this call, and Touch
            // follows.
            sk.OwnerId = o.Id;
            sk.Bind(input, o.World, bones.Select((SceneObject b) => (b.Id, b.World, b.BoneLength)).ToList());
            o.Touch();
        }
    }

    private sealed class MeshWorld
    {
        public PolyMesh m;

        public Matrix4x4 w;

        public MeshWorld()
        {
        }

        internal Vector3 WorldVert(int i)
        {
            // Vertex i of m transformed by w; an index outside the vertex list throws.
            return Vector3.Transform(m.Verts[i], w);
        }
    }

    private sealed class OverlayState
    {
        public EditorApp app;

        public Vector3 tint;

        public Viewport vp;

        public Vector2 origin;

        public OverlayState()
        {
        }

        internal SceneObject Find(int id)
        {
            return app.Scene.Find(id);
        }

        internal uint Colour(float a)
        {
            // Packs tint with alpha a into ImGui's 32-bit colour.
            return ImGui.ColorConvertFloat4ToU32(new Vector4(tint, a));
        }

        internal bool TryProject(Vector3 w, out Vector2 s)
        {
            // depth is discarded.
            Vector2 px;
            float depth;
            bool result = vp.Camera.Project(w, vp.W, vp.H, out px, out depth);
            // s is filled even when Project returns false; only the return value tells whether the
            // point projected.
            s = origin + px;
            return result;
        }
    }

    private sealed class AnimSampleState
    {
        public SceneAnim a;

        public AnimTrack ct;

        public float f;

        public AnimSampleState()
        {
        }

        internal float Sample(string ch, float cur)
        {
            // When the channel has no curve or no keys, cur is returned unchanged, so unanimated
            // channels keep their present value.
            AnimCurve animCurve = ct.Curve(ch);
            if (animCurve != null && animCurve.Keys.Count > 0)
            {
                return animCurve.Evaluate(f);
            }
            return cur;
        }
    }

    private sealed class AnimChannelState
    {
        public SceneObject o;

        public AnimSampleState sample;

        public AnimChannelState()
        {
        }

        internal bool HasChannel(string c)
        {
            // The track is found by the object's Id on the sampled animation; an object with no
            // track has no channels.
            AnimTrack animTrack = sample.a.Track(o.Id);
            if (animTrack == null)
            {
                return false;
            }
            return animTrack.Has(c);
        }
    }

    private sealed class AutoCollisionState
    {
        public EditorApp app;

        public List<SceneObject> objs;

        public int n;

        public AutoCollisionState()
        {
        }

        internal void MakeCollision()
        {
            foreach (SceneObject obj in objs)
            {
                // num numbers boxes per object from 1, while n keeps counting across all objects
                // and across calls, since it is never reset here.
                int num = 1;
                // Mode and orientation come from the app's tool settings as they are at the moment
                // of the call.
                foreach (OBox item in AutoCollision.Boxes(obj.Mesh, obj.World, app.toolColPerPart ? AutoCollision.Mode.PerPart : AutoCollision.Mode.Single, app.toolColOriented))
                {
                    PolyMesh mesh = Primitives.Box(item.Half.X * 2f, item.Half.Y * 2f, item.Half.Z * 2f);
                    mesh.Transform(Matrix4x4.CreateTranslation(0f, 0f, 0f - item.Half.Z));
                    SceneObject sceneObject = app.Scene.Add(obj.Name + "_col", mesh, item.Center, GtaObjectType.Collision);
                    // Scene.Add is given obj.Name + "_col", then the name is replaced with the
                    // numbered form, e.g. wall_col_01 and wall_col_02.
                    sceneObject.Name = $"{obj.Name}_col_{num++:00}";
                    sceneObject.Rotation = item.Rotation;
                    sceneObject.Gta.CollisionMaterial = obj.Gta.CollisionMaterial;
                    sceneObject.WireColour = new(1f, 0.55f, 0.15f);
                    int num2 = n;
                    n = num2 + 1;
                }
            }
        }
    }

    private sealed class DdsConvertState
    {
        public List<GtaMaterial> mats;

        public int fail;

        public int ok;

        public DdsConvertState()
        {
        }

        internal void ConvertAll()
        {
            // Each material's diffuse, bump and specular paths are replaced by whatever
            // ConvertTexture returns; ok and fail accumulate over all three slots.
            foreach (GtaMaterial material in mats)
            {
                material.DiffuseTexture = ConvertTexture(material.DiffuseTexture, TexKind.Diffuse, "d", material);
                material.BumpTexture = ConvertTexture(material.BumpTexture, TexKind.Bump, "n", material);
                material.SpecTexture = ConvertTexture(material.SpecTexture, TexKind.Specular, "s", material);
            }
        }

        internal string ConvertTexture(string path, TexKind kind, string suffix, GtaMaterial material)
        {
            // Empty paths and files already ending in .dds, in any letter case, come back
            // unchanged and count as neither ok nor fail.
            if (string.IsNullOrEmpty(path) || path.EndsWith(".dds", StringComparison.OrdinalIgnoreCase))
            {
                return path;
            }
            try
            {
                // A missing file counts as a failure but keeps its original path in the material.
                if (!File.Exists(path))
                {
                    int num = fail;
                    fail = num + 1;
                    return path;
                }
                RgbaImage src = EditorApp.LoadImageRgba(path);
                // Bump maps are forced to DXT5; other kinds let the encoder pick a format from the
                // image.
                DdsFormat fmt = ((kind == TexKind.Bump) ? DdsFormat.Dxt5 : DdsEncoder.AutoFormat(src));
                // Output goes into a dds folder beside the source. GetDirectoryName returns null
                // for a root path, and in that case GeneratedFolder is used.
                string path2 = Path.Combine(Path.GetDirectoryName(path) ?? EditorApp.GeneratedFolder, "dds");
                Directory.CreateDirectory(path2);
                // Strips every "solrotix_" from the name before re-adding the prefix, so "solrotix_wall"
                // diffuse becomes solrotix_wall_d.dds rather than a doubled prefix. Materials with the
                // same safe name and suffix write the same file.
                string text = TextureBank.SafeName(material.Name).Replace("solrotix_", "");
                string text2 = Path.Combine(path2, $"solrotix_{text}_{suffix}.dds");
                File.WriteAllBytes(text2, DdsEncoder.Encode(src, fmt));
                int num2 = ok;
                ok = num2 + 1;
                return text2;
            }
            catch
            {
                // Any exception while loading, encoding or writing counts as a failure and leaves
                // the material on its original path.
                int num3 = fail;
                fail = num3 + 1;
                return path;
            }
        }
    }

    private sealed class TripoGenerateState
    {
        public TripoJob job;

        public EditorApp app;

        public TripoOptions options;

        public TripoGenerateState()
        {
        }

        internal bool IsOtherPending(TripoJob j)
        {
            // True for jobs not yet imported other than this state's own job, compared by
            // reference.
            if (!j.Imported)
            {
                return j != job;
            }
            return false;
        }

        internal async Task Run()
        {
            try
            {
                using (TripoClient client = app.NewTripoClient())
                {
                    // The client is disposed once the pipeline call completes or throws.
                    await TripoPipeline.Generate(client, job, options, EditorApp.TripoFolder);
                }
            }
            catch (Exception ex)
            {
                // Prefers the Friendly text of a TripoException; the ?? also falls back to
                // ex.Message when Friendly is null. Done is set here only on failure.
                job.Error = (ex as TripoException)?.Friendly ?? ex.Message;
                job.Done = true;
            }
        }
    }

    private sealed class TripoPostState
    {
        public EditorApp app;

        public TripoJob job;

        public string route;

        public JsonObject body;

        public TripoPostState()
        {
        }

        internal async Task Run()
        {
            try
            {
                using (TripoClient client = app.NewTripoClient())
                {
                    // Same failure handling as the generate state, but it sends route and body to
                    // the post-processing step for the existing job.
                    await TripoPipeline.PostProcess(client, job, route, body, EditorApp.TripoFolder);
                }
            }
            catch (Exception ex)
            {
                job.Error = (ex as TripoException)?.Friendly ?? ex.Message;
                job.Done = true;
            }
        }
    }

    private sealed class MirrorCheckState
    {
        public SceneObject joined;

        public float midX;

        public MirrorCheckState()
        {
        }

        internal Vector3 FaceWorld(int i)
        {
            return Vector3.Transform(joined.Mesh.FaceCenter(i), joined.World);
        }

        internal float FaceNormalX(int i)
        {
            // The normal is transformed by World and renormalised, so scale in World does not
            // change its length; only X is returned.
            return Vector3.Normalize(Vector3.TransformNormal(joined.Mesh.FaceNormal(i), joined.World)).X;
        }

        internal float FaceX(int i)
        {
            return FaceWorld(i).X;
        }

        /// <summary>
        /// A face centred exactly on midX is neither left nor right of it.
        /// </summary>
        internal bool LeftOfMid(int i)
        {
            return FaceWorld(i).X < midX;
        }

        internal bool RightOfMid(int i)
        {
            return FaceWorld(i).X > midX;
        }
    }

    private sealed class TutorialCheckState
    {
        public SceneObject box;

        public SceneObject box2;

        public EditorApp app;

        public Viewport vp;

        public Vector2 c2;

        public Vector2 cA;

        public SceneObject joined;

        public float midX;

        public TutorialCheckState()
        {
        }

        internal bool IsBoxTop(int i)
        {
            // A vertex counts as top when its world Z is within 0.01 of the maximum Z of the box's
            // world bounds, which are recomputed on each call.
            return worldVertex(box, i).Z > box.WorldBounds().Item2.Z - 0.01f;
        }

        internal bool IsBox2Top(int i)
        {
            return worldVertex(box2, i).Z > box2.WorldBounds().Item2.Z - 0.01f;
        }

        internal float DistanceToC2(int i)
        {
            // Screen distance, through the app's ScreenOf for vp, from vertex i of box to the
            // point c2.
            return Vector2.Distance(app.ScreenOf(vp, worldVertex(box, i)), c2);
        }

        internal float DistanceToCA(int i)
        {
            return Vector2.Distance(app.ScreenOf(vp, worldVertex(box2, i)), cA);
        }

        internal Vector3 FaceWorld(int i)
        {
            return Vector3.Transform(joined.Mesh.FaceCenter(i), joined.World);
        }

        internal float FaceNormalX(int i)
        {
            return Vector3.Normalize(Vector3.TransformNormal(joined.Mesh.FaceNormal(i), joined.World)).X;
        }

        internal float FaceX(int i)
        {
            return FaceWorld(i).X;
        }

        internal bool LeftOfMid(int i)
        {
            return FaceWorld(i).X < midX;
        }

        internal bool RightOfMid(int i)
        {
            return FaceWorld(i).X > midX;
        }

        internal bool GameReady()
        {
            // Counts as ready once the game is loaded or a load error has been recorded, so a wait
            // on it also ends on failure.
            if (app.game == null)
            {
                return app.gameError != null;
            }
            return true;
        }

        internal bool WorldReady()
        {
            return app.world != null;
        }

        internal bool MapIdle()
        {
            // Needs both MapSettled and archLoading at zero.
            if (app.MapSettled())
            {
                return app.archLoading == 0;
            }
            return false;
        }

        internal bool StreamIdle()
        {
            // Checks for null, so a finished task still held in mapLoadTask keeps this false.
            if (app.mapStreamQueue.Count == 0)
            {
                return app.mapLoadTask == null;
            }
            return false;
        }
    }

    private sealed partial class BuildingDemoState
    {
        public EditorApp app;

        public Camera cam;

        public Vector3 aim;

        public float orbit;

        public SceneObject k;

        public Viewport vp;

        /// <summary>
        /// Vertex positions that MoveRows blends from; it needs at least as many entries as the
        /// mesh has vertices.
        /// </summary>
        public Vector3[] start;

        /// <summary>
        /// Target heights, indexed by EditorApp.brt of a vertex's starting Z.
        /// </summary>
        public float[] rowsTo;

        public HashSet<int> upper;

        public Dictionary<int, Vector3> capV0;

        public HashSet<int> shop;

        public HashSet<int> roofF;

        public HashSet<int> cornice;

        public Action<PolyMesh, float> rowsOp;

        public Action<PolyMesh, float> insetOp;

        public Func<int, float> faceHeight;

        public Action<PolyMesh, float> shopOp;

        public Action<PolyMesh, float> upperOp;

        public Action<PolyMesh, float> roofOp;

        public Action<PolyMesh, float> corniceOp;

        public Action<PolyMesh, float> capOp;

        public Action<PolyMesh, float> trimOp;

        public Action<PolyMesh, float> finishOp;

        public BuildingDemoState()
        {
        }

        internal IEnumerable<object> OrbitFrames(int n)
        {
            for (int i = 0; i < n; i++)
            {
                // s is +1 with the library window open, -1 with the UV window open, and 0 with
                // both or neither, so the two offsets cancel.
                float s = (app.libraryOpen && app.libWinAt.HasValue ? 1 : 0) - (app.uvOpen && app.uvWinAt.HasValue ? 1 : 0);
                // Eases the target 7% of the way per frame toward aim plus a sideways shift of 0.2
                // of the camera distance; at distance 20 with only the library open, the shift is
                // 4 units to the camera's right.
                cam.Target = Vector3.Lerp(cam.Target, aim + cam.Right * (s * 0.2f * cam.Distance), 0.07f);
                cam.Orbit(orbit, 0f);
                yield return EditorApp.Frames(1);
            }
        }

        internal IEnumerable<object> Animate(Action<PolyMesh, float> op, int n)
        {
            return app.AnimMesh(k, op, n, vp, orbit);
        }

        internal PolyMesh CurrentMesh()
        {
            return k.Mesh;
        }

        internal void SelectFaces(IEnumerable<int> fs)
        {
            // Clears the sub-selection first, so afterwards it holds only the faces in fs.
            app.SubSel(k).Clear();
            foreach (int item in fs)
            {
                app.SubSel(k).Faces.Add(item);
            }
        }

        /// <summary>
        /// Blends Z from start toward the row height for that start Z, leaving X and Y at start.
        /// Because it works from start and not the current mesh, calls with rising t don't
        /// compound: start Z 3 with a target of 4 gives 3.5 at t = 0.5.
        /// </summary>
        internal void MoveRows(PolyMesh m, float t)
        {
            for (int i = 0; i < m.Verts.Count; i++)
            {
                Vector3 vector2 = start[i];
                m.Verts[i] = new Vector3(vector2.X, vector2.Y, vector2.Z + (rowsTo[EditorApp.brt(vector2.Z)] - vector2.Z) * t
                );
            }
        }

        internal bool IsWall(int i)
        {
            // A wall has a normal whose Z is under 0.1 in magnitude. These predicates read k's
            // mesh at call time, so they follow any edits already made.
            return MathF.Abs(CurrentMesh().FaceNormal(i).Z) < 0.1f;
        }

        internal bool IsUpperWall(int i)
        {
            // Bounds are strict. With shop walls below 4 and cornice walls above 12.7, wall
            // centres from 4 to 4.1 or from 12.6 to 12.7 fall into none of the three bands.
            if (IsWall(i) && CurrentMesh().FaceCenter(i).Z is > 4.1f and < 12.6f)
            {
                return true;
            }
            return false;
        }

        internal bool IsShopWall(int i)
        {
            if (IsWall(i))
            {
                return CurrentMesh().FaceCenter(i).Z < 4f;
            }
            return false;
        }

        internal bool IsCorniceWall(int i)
        {
            if (IsWall(i))
            {
                return CurrentMesh().FaceCenter(i).Z > 12.7f;
            }
            return false;
        }

        internal bool IsRoof(int i)
        {
            // Roof faces have a normal Z above 0.9, so sloped faces below that are neither roof
            // nor wall.
            return CurrentMesh().FaceNormal(i).Z > 0.9f;
        }

        internal void InsetUpper(PolyMesh m, float t)
        {
            // The inset grows linearly to 0.3 as t goes from 0 to 1, on the face set held in
            // upper.
            MeshOps.InsetFaces(m, upper, 0.3f * t, true);
        }

        internal IEnumerable<int> FaceVerts(int f)
        {
            return CurrentMesh().Faces[f].V;
        }

        internal Vector3 Vert(int v)
        {
            return CurrentMesh().Verts[v];
        }
    }
}
