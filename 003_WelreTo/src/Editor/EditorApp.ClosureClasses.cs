/*
 * Small state holders for editor operations, each with fields set by the caller that its methods
 * read. The shop-front band methods reshape a PolyMesh through MeshOps insets and extrusions, each
 * scaled by a factor t. The probe and filter classes test scene objects by world bounds and
 * downward ray picks. The scope classes yield frame waits between simulated key and mouse input
 * sent through the owning EditorApp. McpRun runs a Python script as a child process and exchanges
 * line-based requests and replies over its standard streams.
 */
using System.Net.Sockets;
using System.Windows.Forms;
using WelreTo.Core.Gta;
using WelreTo.Core.Mesh;
using WelreTo.Core.Scenes;
using WelreTo.Core.Addons;

namespace WelreTo.Editor;

public sealed partial class EditorApp : IDisposable, IAddonHost
{

    private sealed partial class ShopFrontBands
    {
        /// <summary>
        /// For each face in upper, finds the lowest snapshot Z among its vertices and lifts only
        /// the vertices at that base by 0.75*t. For example, a base vertex at Z 3.0 with t = 0.5
        /// moves to 3.375, while the face's higher vertices are left alone.
        /// </summary>
        internal void RaiseCap(PolyMesh m, float t)
        {
            foreach (int b in upper)
            {
                int[] h = m.Faces[b].V;
                // The lowest Z among the face's original vertices is its base; the delegate is
                // cached in capBaseZDelegate so it is built only once per instance.
                float c = h.Min(capBaseZDelegate ?? (capBaseZDelegate = new Func<int, float>(CapBaseZ)));
                foreach (int g in h)
                {
                    // The 0.01 tolerance also counts vertices lying just above the base as base
                    // vertices.
                    if (capV0[g].Z < c + 0.01f)
                    {
                        // The offset is added to the capV0 snapshot rather than the current
                        // position, so the result depends only on t and repeated calls do not
                        // accumulate.
                        m.Verts[g] = capV0[g] + new System.Numerics.Vector3(0f, 0f, 0.75f * t);
                    }
                }
            }
        }

        internal float CapBaseZ(int v)
        {
            return capV0[v].Z;
        }

        internal void RecessUpper(PolyMesh m, float t)
        {
            // The negative amount runs opposite to the positive cornice extrusion; at t = 1 the
            // full 0.22 is applied.
            MeshOps.ExtrudeFaces(m, upper, -0.22f * t, byPolygon: true);
        }

        internal void InsetShop(PolyMesh m, float t)
        {
            MeshOps.InsetFaces(m, shop, 0.14f * t, byPolygon: true);
        }

        internal void RecessShop(PolyMesh m, float t)
        {
            MeshOps.ExtrudeFaces(m, shop, -0.3f * t, byPolygon: true);
        }

        internal void InsetRoof(PolyMesh m, float t)
        {
            MeshOps.InsetFaces(m, roofF, 0.3f * t, byPolygon: false);
        }

        internal void RecessRoof(PolyMesh m, float t)
        {
            MeshOps.ExtrudeFaces(m, roofF, -0.7f * t, byPolygon: false);
        }

        internal void ExtrudeCornice(PolyMesh m, float t)
        {
            MeshOps.ExtrudeFaces(m, cornice, 0.35f * t, byPolygon: false);
        }
    }

    private sealed class SpotProbe
    {
        public System.Numerics.Vector3 centre;

        public float reach;

        public List<SceneObject> objs;

        public Func<System.Numerics.Vector3, float> byDistance;

        internal bool InReach(SceneObject o)
        {
            // Hidden objects, objects with no mesh and objects with empty meshes are never in
            // reach.
            if (o.Hidden || o.Mesh == null || o.Mesh.Faces.Count == 0)
            {
                return false;
            }
            var (mn, mx) = o.FastWorldBounds();
            // Overlap is tested in X and Y only, against a square of half-width reach around
            // centre; height is ignored.
            return mx.X > centre.X - reach && mn.X < centre.X + reach && mx.Y > centre.Y - reach && mn.Y < centre.Y + reach;
        }

        internal float? GroundHeight(float x, float y)
        {
            // Casts straight down from 400 above the centre's height, so surfaces far above the
            // probe are still hit, and takes the nearest hit among objs.
            PickHit? pickHit = Picking.PickNearest(objs, new Ray(new System.Numerics.Vector3(x, y, centre.Z + 400f), -System.Numerics.Vector3.UnitZ));
            // A miss, or a hit on an object whose lowercased name CarSpotRoughSurface accepts,
            // gives no height. A null name is passed on as null.
            if (!pickHit.HasValue || CarSpotRoughSurface(pickHit.Value.Object.Name?.ToLowerInvariant()))
            {
                return null;
            }
            return pickHit.Value.Point.Z;
        }

        internal float DistanceSq(System.Numerics.Vector3 c)
        {
            // Uses the horizontal distance squared, which keeps the ordering without a square
            // root; c = (3, 4, 10) with centre at the origin gives 25.
            return System.Numerics.Vector2.DistanceSquared(new System.Numerics.Vector2(c.X, c.Y), new System.Numerics.Vector2(centre.X, centre.Y));
        }
    }

    private sealed class BoxFilter
    {
        public System.Numerics.Vector3 mn;

        public System.Numerics.Vector3 mx;

        internal bool Excluded(SceneObject o)
        {
            var (mn, Mx) = o.FastWorldBounds();
            System.Numerics.Vector3 vector = Mx - mn;
            // A footprint wider than 150 on X or Y whose bottom lies below the box floor plus
            // CarSpotHeight is excluded.
            if (MathF.Max(vector.X, vector.Y) > 150f && mn.Z < this.mn.Z + CarSpotHeight)
            {
                return true;
            }
            // Small objects are excluded: a largest extent under 3.5, or a height under 1.2.
            if (MathF.Max(vector.X, MathF.Max(vector.Y, vector.Z)) < 3.5f || vector.Z < 1.2f)
            {
                return true;
            }
            // Otherwise an object is excluded only when its bounds miss the box on some axis;
            // bounds that just touch the box count as overlapping.
            return Mx.X < this.mn.X || mn.X > this.mx.X || Mx.Y < this.mn.Y || mn.Y > this.mx.Y || Mx.Z < this.mn.Z || mn.Z > this.mx.Z;
        }
    }

    private sealed class KeyTestScope
    {
        public EditorApp owner;

        public SceneObject b;

        public SceneObject c;

        public Func<EdgeKey, bool> cornerEdges;

        public Func<EdgeKey, bool> tallEdges;

        /// <summary>
        /// Holds the key down while three frames pass, then waits four more frames after the
        /// release.
        /// </summary>
        internal IEnumerable<object> PressKey(Keys k)
        {
            owner.KeyDownT(k);
            yield return Frames(3);
            owner.KeyUpT(k);
            yield return Frames(4);
        }

        internal bool IsCornerEdge(EdgeKey e)
        {
            System.Numerics.Vector3 vector = b.Mesh.Verts[e.A];
            System.Numerics.Vector3 vector2 = b.Mesh.Verts[e.B];
            // True only when both endpoints in b's mesh have X above 0.9 and Y below -0.9.
            return vector.X > 0.9f && vector2.X > 0.9f && vector.Y < -0.9f && vector2.Y < -0.9f;
        }

        internal bool IsTallEdge(EdgeKey e)
        {
            // An edge counts as tall when its endpoints in c's mesh differ in Z by more than 1.9.
            return MathF.Abs(c.Mesh.Verts[e.A].Z - c.Mesh.Verts[e.B].Z) > 1.9f;
        }

        internal bool IsSelectedMaterial(GtaMaterial x)
        {
            return x.Id == owner.selectedMaterial;
        }
    }

    private sealed class McpRun
    {
        public string py;

        public string mcp;

        public EditorApp owner;

        public List<string> reqs;

        public List<string> replies;

        public string err;

        public int exit;

        public Task run;

        internal void Run()
        {
            // The script runs with unbuffered output, and the environment passes it the owner's
            // API port and token and UTF-8 stream encoding.
            using var p = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(py, "-u \"" + mcp + "\"")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                Environment = { ["LANDENOR_PORT"] = owner.Api.Port.ToString(), ["LANDENOR_TOKEN"] = owner.Api.Token, ["PYTHONIOENCODING"] = "utf-8" }
            });
            // Standard error is drained asynchronously from the start, so a child writing a lot of
            // error output cannot stall while this thread blocks on standard output.
            var errTask = p.StandardError.ReadToEndAsync();
            foreach (var rq in reqs)
            {
                p.StandardInput.WriteLine(rq);
                p.StandardInput.Flush();
                // Only requests that contain an "id" field wait for a reply line; other requests
                // are written without reading anything back.
                if (rq.Contains("\"id\""))
                {
                    string? reply = p.StandardOutput.ReadLine();
                    // A null line means the child closed its output, so the remaining requests are
                    // not sent.
                    if (reply == null)
                    {
                        break;
                    }
                    lock (replies)
                    {
                        replies.Add(reply);
                    }
                }
            }
            // Closing input tells the child no more requests are coming. The Result call then
            // blocks until the child's error stream ends.
            p.StandardInput.Close();
            err = errTask.Result;
            p.WaitForExit(20000);
            // If the child is still running after 20 seconds, exit is set to -2 instead of the
            // exit code.
            exit = ((!p.HasExited) ? (-2) : p.ExitCode);
        }

        internal bool IsDone()
        {
            return run.IsCompleted;
        }

        internal string ReplyAt(int i)
        {
            // An index past the end gives an empty string rather than an exception.
            if (i >= replies.Count)
            {
                return "";
            }
            return replies[i];
        }
    }

    private sealed class NamePrefix
    {
        public string name;

        internal bool Matches(SceneObject o)
        {
            // Case-sensitive and culture-sensitive prefix match.
            return o.Name.StartsWith(name);
        }
    }

    private sealed class TerrainPaintScope
    {
        public EditorApp owner;

        public GtaMaterial tm;

        public System.Numerics.Vector3 mn;

        public System.Numerics.Vector3 mx;

        public SceneObject ground;

        public Viewport vp;

        internal bool GameReady()
        {
            // Waiting ends once the game is loaded or its load has failed with gameError set.
            if (owner.game == null)
            {
                return owner.gameError != null;
            }
            return true;
        }

        internal bool ImportsDone()
        {
            return owner.pendingImports.Count == 0;
        }

        internal bool IsTerrain(SceneObject o)
        {
            if (o.Mesh != null && o.Mesh.Faces.Count > 0)
            {
                return owner.TerrainMaterialOf(o) != null;
            }
            return false;
        }

        internal string LayerName(int i)
        {
            // A missing layer becomes "-", which passes through the file-name call unchanged.
            return Path.GetFileNameWithoutExtension(tm.Layer(i) ?? "-");
        }

        internal bool TexturesLoaded()
        {
            return owner.renderer.Textures.Pending == 0;
        }

        internal System.Numerics.Vector2? ScreenPoint(float fx, float fy)
        {
            // fx and fy are fractions across the box's X and Y range. The ray starts 5 above the
            // box top and is cast only against ground.
            System.Numerics.Vector3 origin = new System.Numerics.Vector3(mn.X + (mx.X - mn.X) * fx, mn.Y + (mx.Y - mn.Y) * fy, mx.Z + 5f);
            PickHit? pickHit = Picking.PickFace(ground, new Ray(origin, -System.Numerics.Vector3.UnitZ));
            if (!pickHit.HasValue)
            {
                return null;
            }
            System.Numerics.Vector2 vector = owner.ScreenOf(vp, pickHit.Value.Point);
            // Points within 40 pixels of any viewport edge are rejected.
            if (vector.X > vp.X + 40f && vector.X < vp.X + vp.W - 40f && vector.Y > vp.Y + 40f && vector.Y < vp.Y + vp.H - 40f)
            {
                return vector;
            }
            return null;
        }

        internal List<System.Numerics.Vector2> ScreenPoints(params (float fx, float fy)[] pts)
        {
            // Points that fail to resolve are dropped and the order is kept, so the list can be
            // shorter than pts.
            return (from t in pts
                    select ScreenPoint(t.fx, t.fy) into v
                    where v.HasValue
                    select v.Value).ToList();
        }

        internal IEnumerable<object> DragThrough(List<System.Numerics.Vector2> pts)
        {
            // A drag needs a start and at least one further point.
            if (pts.Count < 2)
            {
                yield break;
            }
            foreach (object item in owner.MouseTo(pts[0], 14))
            {
                yield return item;
            }
            yield return Frames(3);
            owner.PostMouse(513, pts[0], 1);
            owner.tutClick = 0.35f;
            yield return Frames(3);
            // The remaining points are visited in order, each reached in an 18-step move.
            for (int j = 1; j < pts.Count; j++)
            {
                foreach (object item2 in owner.MouseTo(pts[j], 18, 1))
                {
                    yield return item2;
                }
            }
            yield return Frames(3);
            // The closing message is posted at the last point.
            owner.PostMouse(514, pts[pts.Count - 1]);
            yield return Frames(10);
        }
    }

    private sealed class VisibilityScope
    {
        public EditorApp owner;

        public List<SceneObject> meshes;

        internal IEnumerable<object> ClickKey(string key, bool ctrl = false)
        {
            // When ctrl is set, Control stays held through the whole click.
            if (ctrl)
            {
                owner.KeyDownT(Keys.ControlKey);
            }
            yield return Frames(2);
            foreach (object item in owner.ClickAt(owner.TutCentre(key)))
            {
                yield return item;
            }
            if (ctrl)
            {
                owner.KeyUpT(Keys.ControlKey);
            }
            yield return Frames(30);
        }

        internal string NameOf(int i)
        {
            return owner.Scene.Find(i)?.Name;
        }

        internal string VisibilityString()
        {
            // Gives one "H" or "v" per mesh in list order, looked up again by Id so the current
            // state is shown.
            return string.Join(" ", meshes.Select((SceneObject m) => owner.Scene.Find(m.Id).Hidden ? "H" : "v"));
        }

        internal bool MeshHidden(int i)
        {
            return owner.Scene.Find(meshes[i].Id).Hidden;
        }

        internal bool MeshVisible(SceneObject m)
        {
            return !owner.Scene.Find(m.Id).Hidden;
        }

        internal string ParentVisibility(SceneObject m)
        {
            // An object without a parent reports "v".
            return (owner.Scene.Parent(owner.Scene.Find(m.Id))?.Hidden ?? false) ? "H" : "v";
        }

        internal bool MeshHiddenAfter(int i)
        {
            return owner.Scene.Find(meshes[i].Id).Hidden;
        }

        internal bool MeshVisibleAfter(SceneObject m)
        {
            return !owner.Scene.Find(m.Id).Hidden;
        }
    }

    private sealed partial class MiddleDragLocals
    {
        public EditorApp owner;

        public SceneObject e;

        internal int FaceCount(SceneObject h)
        {
            return owner.Scene.Find(h.Id).Mesh.Faces.Count;
        }

        internal IEnumerable<object> DragBy(System.Numerics.Vector2 at, System.Numerics.Vector2 by, int frames, List<double> times)
        {
            foreach (object item in owner.MouseTo(at, 6))
            {
                yield return item;
            }
            owner.PostMouse(519, at, 16);
            yield return Frames(2);
            // The stopwatch covers only the movement phase. times gets the average milliseconds
            // per frame; for example, 120 ms over 30 frames adds 4.
            var sw = System.Diagnostics.Stopwatch.StartNew();
            foreach (object item2 in owner.MouseTo(at + by, frames, 16))
            {
                yield return item2;
            }
            times.Add(sw.ElapsedMilliseconds / (double)frames);
            owner.PostMouse(520, at + by);
            yield return Frames(6);
        }

        internal float EdgeHeight(EdgeKey ed)
        {
            // The sum of both endpoint Z values is twice the edge's mid-height, so it can compare
            // edges directly. For example, endpoints at 1 and 3 give 4.
            return e.Mesh.Verts[ed.A].Z + e.Mesh.Verts[ed.B].Z;
        }

        internal float EdgeDepth(EdgeKey ed)
        {
            // Like EdgeHeight, but sums Y, giving twice the edge's mid-depth.
            return e.Mesh.Verts[ed.A].Y + e.Mesh.Verts[ed.B].Y;
        }
    }
}
