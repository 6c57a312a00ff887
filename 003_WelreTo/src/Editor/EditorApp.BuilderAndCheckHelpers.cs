/*
 * Holds the small helpers behind the editor's solid builders, scaling along three arbitrary axes
 * with grid snapping, scripted mouse and keyboard sequences, and text readouts of streamed world
 * entities. The scripted sequences are iterators that yield Frames and Shot values, so whatever
 * steps them lets frames run between the posted inputs. The scaling helpers share an anchor, three
 * axes and a per-axis factor. Points are re-expressed along the axes and each component is
 * multiplied, while transforms keep their rotation and multiply their scale by the stretched
 * length of their own axes. The world readouts that index worldEnts need it loaded.
 */
using System.Numerics;
using System.Windows.Forms;
using WelreTo.Core.Addons;
using WelreTo.Core.Gta;
using WelreTo.Core.Mesh;
using WelreTo.Core.Scenes;

namespace WelreTo.Editor;

/// <summary>Helpers behind the solid builders, grid-snapped scaling, scripted input checks and the world-entity readouts.</summary>
public sealed partial class EditorApp : IDisposable, IAddonHost
{
    static int addVert(PolyMesh m, Vector3 v) => m.AddVertex(v);

    static Vector3 offsetVert(Vector3 v, Vector3 n, float t) => v + n * t;

    /// <summary>Adds a face over <paramref name="ids"/> and flips it when it points back towards <paramref name="bodyCenter"/>.</summary>
    static void addOutwardFace(PolyMesh m, Vector3 bodyCenter, params int[] ids)
    {
        var face = m.AddFace(ids, 0, 0u);
        // The face centre is the plain average of its vertex positions and is used as the
        // direction test against the body centre.
        var center = ids.Aggregate(Vector3.Zero, (x, i) => x + m.Verts[i]) / ids.Length;
        // A negative dot means the normal points from the centre back into the body, so the face
        // is flipped to face outward.
        if (Vector3.Dot(m.FaceNormal(face), center - bodyCenter) < 0f)
        {
            face.Flip();
        }
    }

    /// <summary>A scale factor that makes a size of <paramref name="half"/> * 2 land on the grid.</summary>
    float snapScaleFactor(float k, float half)
    {
        var size = half * 2f;
        // A factor of exactly 1, or a size below 1e-6, returns k unchanged, which avoids dividing
        // by a near-zero size.
        if (k != 1f && !(size < 1e-06f))
        {
            // The snapped size is floored at one GridStep so a shrink never collapses to zero. For
            // example, a size of 2 whose scaled size snaps to 3 gives a factor of 1.5.
            return MathF.Max(GridStep, SnapValue(size * k, GridStep)) / size;
        }
        return k;
    }

    static Vector3 scalePoint(Vector3 anchor, Vector3[] axes, Vector3 factor, Vector3 p)
    {
        var d = p - anchor;
        // Each axis component of the offset is scaled on its own. With orthonormal axes and a
        // factor of (1,1,1), this rebuilds p exactly.
        return anchor + axes[0] * (Vector3.Dot(d, axes[0]) * factor.X) + axes[1] * (Vector3.Dot(d, axes[1]) * factor.Y) + axes[2] * (Vector3.Dot(d, axes[2]) * factor.Z);
    }

    static (Vector3 pos, Quaternion rot, Vector3 scale) scaleTransform(Vector3 anchor, Vector3[] axes, Vector3 factor, Vector3 pos, Quaternion rot, Vector3 sc)
    {
        var own = RotAxes(rot);
        // Each own axis gets the length it has after the scaling. For example, an own axis at 45°
        // between axes[0] and axes[1], with factors 2 and 1, has components 1.414 and 0.707,
        // giving a stretch of about 1.58.
        var stretch = new Vector3(scaledAxisLength(axes, factor, own[0]), scaledAxisLength(axes, factor, own[1]), scaledAxisLength(axes, factor, own[2]));
        return (scalePoint(anchor, axes, factor, pos), rot, sc * stretch);
    }

    static float scaledAxisLength(Vector3[] axes, Vector3 factor, Vector3 a)
    {
        return (axes[0] * (Vector3.Dot(a, axes[0]) * factor.X) + axes[1] * (Vector3.Dot(a, axes[1]) * factor.Y) + axes[2] * (Vector3.Dot(a, axes[2]) * factor.Z)).Length();
    }

    /// <summary>
    /// Ranks vertices along the X+Z diagonal, with Y weighted at a tenth so it only separates near
    /// ties.
    /// </summary>
    static float rightKey(SceneObject o, int i) => worldVertex(o, i).X + worldVertex(o, i).Z - worldVertex(o, i).Y * 0.1f;

    static float leftKey(SceneObject o, int i) => worldVertex(o, i).X - worldVertex(o, i).Z + worldVertex(o, i).Y * 0.1f;

    /// <summary>Hovers <paramref name="from"/>, drags there with the left button to <paramref name="to"/> in ten steps and releases, shooting the hover and the drop.</summary>
    IEnumerable<object> dragScript(Viewport vp, Vector3 from, Vector3 to, string shot)
    {
        // 0x0200, 0x0201 and 0x0202 are the Win32 mouse-move, left-button-down and left-button-up
        // messages. The last argument 1 matches the MK_LBUTTON held flag.
        PostMouse(0x0200, ScreenOf(vp, from), 0);
        yield return Frames(3);
        // After three frames the hover snap has had time to update, and it is copied into the grab
        // state before the button goes down.
        grabKind = snapHoverKind;
        grabPoint = snapHover;
        yield return Shot(shot + "_hover");
        PostMouse(0x0201, ScreenOf(vp, from), 1);
        yield return Frames(2);
        for (var i = 1; i <= 10; i++)
        {
            // i/10 runs from 0.1 to 1.0, so the tenth move lands exactly on the target point.
            PostMouse(0x0200, Vector2.Lerp(ScreenOf(vp, from), ScreenOf(vp, to), i / 10f), 1);
            yield return Frames(1);
        }
        yield return Frames(2);
        yield return Shot(shot + "_drop");
        PostMouse(0x0202, ScreenOf(vp, to), 0);
        yield return Frames(2);
    }

    /// <summary>The centre of the upright face of <paramref name="o"/> that looks most directly at the camera.</summary>
    static Vector3 facingWallCenter(Viewport vp, SceneObject o, out Vector3 nrm)
    {
        var eye = vp.Camera.Eye;
        var best = default(Vector3);
        nrm = default;
        var bestDot = -1f;
        foreach (var f in o.Mesh!.Faces)
        {
            var pts = f.V.Select(i => worldVertex(o, i)).ToArray();
            var c = pts.Aggregate(Vector3.Zero, (q, v) => q + v) / pts.Length;
            // The normal comes from the first three points, so the face's vertex order decides its
            // sign.
            var n = Vector3.Normalize(Vector3.Cross(pts[1] - pts[0], pts[2] - pts[0]));
            // Faces whose normal has |Z| above 0.1 are skipped, which keeps only near-vertical
            // walls. If no wall qualifies, both the centre and nrm stay zero.
            if (!(MathF.Abs(n.Z) > 0.1f))
            {
                var d = Vector3.Dot(n, Vector3.Normalize(eye - c));
                if (d > bestDot)
                {
                    bestDot = d;
                    best = c;
                    nrm = n;
                }
            }
        }
        return best;
    }

    /// <summary>
    /// Compares mesh-local vertex Z values, not world positions, within 0.0001.
    /// </summary>
    static bool isTopFace(SceneObject b, float topZ, int i) => b.Mesh!.Faces[i].V.All(v => MathF.Abs(b.Mesh.Verts[v].Z - topZ) < 0.0001f);

    static bool isTopVert(PolyMesh m, float topZ, int v) => MathF.Abs(m.Verts[v].Z - topZ) < 0.0001f;

    static float vertZ(PolyMesh m, int v) => m.Verts[v].Z;

    static Vector3 placedVertex(SceneObject pl, int v) => Vector3.Transform(pl.Mesh!.Verts[v], pl.World);

    static bool usesMat(Face f, GtaMaterial mat) => f.MatId == mat.Id;

    static bool lacksMat(SceneObject o, GtaMaterial mat) => o.Mesh!.Faces.All(f => f.MatId != mat.Id);

    static bool isNeither(SceneObject o, SceneObject a, SceneObject b) => !ReferenceEquals(o, a) && !ReferenceEquals(o, b);

    /// <summary>A screen point that hits <paramref name="want"/> on the gizmo, searched in rings around the pivot; the pivot itself when none does.</summary>
    Vector2 gizmoHandlePoint(Viewport vp, GizmoHandle want)
    {
        var layout = GizmoLayout(vp);
        SelectionPivot(out var pivot, out _);
        var center = ScreenOf(vp, pivot);
        // Radii run from 8 to 158 pixels in steps of 2, with 16 angles each, so up to 1216 hit
        // tests are made before falling back to the pivot.
        for (var r = 8; r < 160; r += 2)
        {
            for (var k = 0; k < 16; k++)
            {
                var p = center + new Vector2(MathF.Cos(k * 6.2831855f / 16f), MathF.Sin(k * 6.2831855f / 16f)) * r;
                if (gizmo.HitTest(vp, in layout, Tool, p) == want)
                {
                    return p;
                }
            }
        }
        return center;
    }

    /// <summary>
    /// Loading counts as finished once either a game or an error has appeared.
    /// </summary>
    bool gameSettled() => game != null || gameError != null;

    static string readIn(string? dir, string f)
    {
        // A null directory or a missing file yields an empty string rather than an exception.
        if (dir == null || !File.Exists(Path.Combine(dir, f)))
        {
            return "";
        }
        return File.ReadAllText(Path.Combine(dir, f));
    }

    /// <summary>How far a wheel sits from the donor vehicle's wheel of the same name, in plan view; 99 when the donor has none.</summary>
    float wheelDrift(KeyValuePair<string, Vector3> w)
    {
        // Only X and Y are compared, so height differences are ignored.
        return vehicleDonor.Wheels.TryGetValue(w.Key, out var d) ? Vector2.Distance(new Vector2(w.Value.X, w.Value.Y), new Vector2(d.X, d.Y)) : 99f;
    }

    /// <summary>Presses <paramref name="keys"/> together, then lets them go in reverse order.</summary>
    IEnumerable<object> keyChord(params Keys[] keys)
    {
        foreach (var k in keys)
        {
            PostKey(k, true);
        }
        yield return Frames(2);
        // Keys are released in reverse order, so a modifier pressed first is let go last.
        foreach (var k in Enumerable.Reverse(keys))
        {
            PostKey(k, false);
        }
        yield return Frames(2);
    }

    static bool notNamed(SceneObject o, string name) => o.Name != name;

    bool outOfView(SceneObject o, Camera cam) => OutOfViewRadius(o, cam.Eye);

    /// <summary>
    /// The object is looked up again by Id and the scene's instance is raised by 0.01 along Z.
    /// </summary>
    void nudgeUp(SceneObject big) => Scene.Find(big.Id).Position += Vector3.UnitZ * 0.01f;

    static Vector3 bodyToWorld(SceneObject body, Vector3 v) => Vector3.Transform(v, body.World);

    static string pathIn(string? dir, string f)
    {
        // A null directory gives an empty path, for which File.Exists returns false.
        if (dir != null)
        {
            return Path.Combine(dir, f);
        }
        return "";
    }

    static bool existsIn(string? dir, string f) => File.Exists(pathIn(dir, f));

    bool worldReady() => world != null;

    bool lodTreeSettled()
    {
        // With the LOD tree setting on and entities not yet built, loading is settled only once
        // the build task has completed.
        if (Settings.MapLodTree && worldEnts == null)
        {
            var task = worldEntsTask;
            return task != null && task.IsCompleted;
        }
        return true;
    }

    int pendingArchCount()
    {
        if (!LodTreeOn)
        {
            return archLoading;
        }
        // Counts wanted archetypes whose value is below 640000 and whose slot exists with State
        // below 2.
        return worldWanted.Count(wantedPending);
    }

    bool wantedPending(KeyValuePair<uint, float> kv) => kv.Value < 640000f && archSlots.TryGetValue(kv.Key, out var s) && s.State < 2;

    /// <summary>
    /// Counts the valid group entries (index &gt;= 0) across all instance groups whose entity has
    /// level l, producing text such as "L2 15".
    /// </summary>
    string levelCount(int l) => $"L{l} {instGroups.Values.Sum(g => Enumerable.Range(0, g.Count).Count(k => g.Ents[k] >= 0 && worldEnts!.E[g.Ents[k]].Level == l))}";

    static float camDistance(SceneObject o, Camera cam) => Vector3.Distance(o.Position, cam.Eye);

    string describeMat(GtaMaterial m) => $"{m.Shader} d={Path.GetFileName(m.DiffuseTexture ?? "-")} tint={Path.GetFileName(m.TintTexture ?? "-")} loaded={renderer.Textures.IsLoaded(m.DiffuseTexture)}";

    bool isTerrainObject(SceneObject o) => o.Id >= 0 && o.Mesh != null && o.Mesh.Faces.Any(isTerrainFace);

    bool isTerrainFace(Face f) => Scene.Material(f.MatId).IsTerrain;

    string describeMatGroup(IGrouping<int, Face> g)
    {
        var m = Scene.Material(g.Key);
        return $"{m.Shader} mask={Path.GetFileName(m.LookupTexture ?? "-")} uv1={g.Count(f => f.UV1 != null)}/{g.Count()} layers={string.Join(",", Enumerable.Range(0, 4).Select(i => Path.GetFileName(m.Layer(i) ?? "-")))} {renderer.Textures.Describe(m.Layer(0))}";
    }

    /// <summary>Lets 20 frames settle, then adds the median frame time of the next 40 frames with their average GPU time to <paramref name="outp"/>.</summary>
    IEnumerable<object> measureFrames(string label, List<string> outp)
    {
        yield return Frames(20);
        // Marks where this run's frame deltas start in stDts, so earlier frames are left out.
        var start = stDts.Count;
        var gpu = 0d;
        var n = 0;
        for (var i = 0; i < 40; i++)
        {
            yield return Frames(1);
            // GpuViewMs is sampled once per frame, and the 40 samples are averaged at the end.
            gpu += GpuViewMs;
            n++;
        }
        // Zero deltas are dropped. The median takes index Count/2, which for 40 values is the
        // upper middle one (index 20). It is converted from seconds to milliseconds.
        var dts = stDts.Skip(start).Where(x => x > 0f).OrderBy(x => x).ToList();
        outp.Add($"{label}: {(dts.Count > 0 ? dts[dts.Count / 2] * 1000f : 0f):0.0} ms (GPU {gpu / Math.Max(n, 1):0.0}, {MapVisible:N0} drawn, {MapDrawCalls} calls)");
    }

    /// <summary>
    /// Needs the archetype slot at State 3 and the entity closer to the eye than MaxFlySpeed.
    /// </summary>
    bool readyNear(int i, Camera cam) => archSlots.TryGetValue(worldEnts!.E[i].Arch, out var s) && s.State == 3 && Vector3.Distance(worldEnts.E[i].Pos, cam.Eye) < MaxFlySpeed;

    /// <summary>One line on a world entity: archetype, level, source, distances, and how many of its children are chosen and ready.</summary>
    string describeEnt(int i, Camera cam)
    {
        // A negative index stands for no entity and prints "-".
        if (i < 0)
        {
            return "-";
        }
        var e = worldEnts!.E[i];
        // When no slot exists, slot stays null and the archetype hash is printed as eight hex
        // digits.
        archSlots.TryGetValue(e.Arch, out var slot);
        // The default parent value is only read when Parent is non-negative.
        var parent = e.Parent < 0 ? default : worldEnts.E[e.Parent];
        var chosen = 0;
        var ready = 0;
        for (var c = 0; c < e.ChildCount; c++)
        {
            // Children occupy a contiguous run of ChildList starting at FirstChild.
            var j = worldEnts.ChildList[e.FirstChild + c];
            if (worldSel.Contains(j))
            {
                chosen++;
            }
            // A child counts as ready when its slot has State 2 or is GpuOnly.
            if (archSlots.TryGetValue(worldEnts.E[j].Arch, out var cs) && (cs.State == 2 || cs.GpuOnly))
            {
                ready++;
            }
        }
        var parentText = e.Parent < 0
            ? "none"
            : $"{(archSlots.TryGetValue(parent.Arch, out var ps) ? ps.Name : "?")} L{parent.Level} chosen={worldSel.Contains(e.Parent)}";
        return $"{slot?.Name ?? e.Arch.ToString("X8")} L{e.Level} {worldEnts.Ymaps[e.Ymap]}#{e.Index} lod {e.LodDist:0} at {Vector3.Distance(e.Pos, cam.Eye):0} m, children {e.ChildCount} ({chosen} chosen, {ready} ready), parent {parentText}";
    }
}
