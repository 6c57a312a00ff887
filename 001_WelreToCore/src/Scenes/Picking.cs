using System.Numerics;
using WelreTo.Core.Mesh;
using WelreTo.Core.Modifiers;

namespace WelreTo.Core.Scenes;

/// <summary>A ray in world space.</summary>
public readonly record struct Ray(Vector3 Origin, Vector3 Direction);

/// <summary>The face of an object's editable mesh hit by a ray.</summary>
public readonly record struct PickHit(SceneObject Object, int Face, float Distance, Vector3 Point);

/// <summary>Ray casting against scene geometry. Pure math, usable off the viewport and from
/// scripts and tests.</summary>
public static class Picking
{
    /// <summary>
    /// Faces per chunk in the large-mesh path; PickFace's parallel test and ChunkBoxes must split
    /// faces with the same size, so chunk k always covers faces [k*1024, (k+1)*1024).
    /// </summary>
    const int ChunkSize = 1024;
    /// <summary>
    /// Keyed weakly on the mesh, so an entry goes away once its mesh is collected and never keeps a
    /// mesh alive.
    /// </summary>
    static readonly System.Runtime.CompilerServices.ConditionalWeakTable<WelreTo.Core.Mesh.PolyMesh, Chunks> chunkCache = new();
    /// <summary>
    /// Version, Faces and Verts together decide whether a cached entry still matches its mesh; Min
    /// and Max hold one box per chunk.
    /// </summary>
    sealed class Chunks { public int Version, Faces, Verts; public Vector3[] Min, Max; }

    /// <summary>Ray / triangle intersection (Moller-Trumbore). Returns the hit distance along
    /// the ray, or -1.</summary>
    public static float RayTriangle(in Ray r, Vector3 a, Vector3 b, Vector3 c, bool twoSided = true)
    {
        var e1 = b - a; var e2 = c - a;
        var h = Vector3.Cross(r.Direction, e2);
        float det = Vector3.Dot(e1, h);
        // A near-zero determinant means the ray runs parallel to the triangle's plane. When
        // one-sided, a negative determinant (the back face) is rejected as well.
        if (twoSided ? MathF.Abs(det) < 1e-10f : det < 1e-10f) return -1;
        float inv = 1f / det;
        var s = r.Origin - a;
        float u = Vector3.Dot(s, h) * inv;
        // u and v are barycentric coordinates; the hit lies inside the triangle only when u, v >=
        // 0 and u + v <= 1.
        if (u < 0 || u > 1) return -1;
        var q = Vector3.Cross(s, e1);
        float v = Vector3.Dot(r.Direction, q) * inv;
        if (v < 0 || u + v > 1) return -1;
        float t = Vector3.Dot(e2, q) * inv;
        // The small positive threshold drops hits at or behind the origin, so a ray starting on a
        // surface does not hit that surface again.
        return t > 1e-6f ? t : -1;
    }

    /// <summary>Ray / axis-aligned box (slab method). <paramref name="tmin"/> is the entry
    /// distance along the ray.</summary>
    public static bool RayBox(in Ray r, Vector3 mn, Vector3 mx, out float tmin)
    {
        // tmin starts at 0, so a box behind the origin fails and a box holding the origin enters
        // at 0.
        tmin = 0; float tmax = float.MaxValue;
        for (int i = 0; i < 3; i++)
        {
            float o = i == 0 ? r.Origin.X : i == 1 ? r.Origin.Y : r.Origin.Z;
            float d = i == 0 ? r.Direction.X : i == 1 ? r.Direction.Y : r.Direction.Z;
            float lo = i == 0 ? mn.X : i == 1 ? mn.Y : mn.Z;
            float hi = i == 0 ? mx.X : i == 1 ? mx.Y : mx.Z;
            // With a near-zero component the ray runs parallel to that slab: it misses unless the
            // origin already lies between the slab's planes. Skipping the division avoids
            // infinities.
            if (MathF.Abs(d) < 1e-12f) { if (o < lo || o > hi) return false; continue; }
            float t1 = (lo - o) / d, t2 = (hi - o) / d;
            // A negative direction component makes t1 the far plane, so the pair is swapped to
            // keep t1 as the entry.
            if (t1 > t2) (t1, t2) = (t2, t1);
            tmin = MathF.Max(tmin, t1);
            tmax = MathF.Min(tmax, t2);
            if (tmin > tmax) return false;
        }
        return true;
    }

    static Chunks ChunkBoxes(SceneObject o, WelreTo.Core.Mesh.PolyMesh m)
    {
        // Only the object's own mesh is versioned. An evaluated mesh gets -1, so it is never
        // looked up in or stored in the cache.
        int ver = ReferenceEquals(m, o.Mesh) ? o.Version : -1;
        if (ver >= 0 && chunkCache.TryGetValue(m, out var hit) && hit.Version == ver
            && hit.Faces == m.Faces.Count && hit.Verts == m.Verts.Count) return hit;
        int fc = m.Faces.Count;
        // Ceiling division: 2049 faces give 3 chunks, the last holding one face.
        int n = (fc + ChunkSize - 1) / ChunkSize;
        var c = new Chunks { Version = ver, Faces = fc, Verts = m.Verts.Count, Min = new Vector3[n], Max = new Vector3[n] };
        var V = m.Verts; var F = m.Faces;   // hoisted
        // Each chunk writes only its own slot k, so the parallel loop needs no locking.
        System.Threading.Tasks.Parallel.For(0, n, k =>
        {
            var mn = new Vector3(float.MaxValue); var mx = new Vector3(float.MinValue);
            for (int f = k * ChunkSize; f < Math.Min(fc, (k + 1) * ChunkSize); f++)
                foreach (int vi in F[f].V)
                {
                    var p = V[vi];
                    mn = Vector3.Min(mn, p); mx = Vector3.Max(mx, p);
                }
            // Slight inflate: a face lying exactly on a chunk boundary still counts as hit.
            var pad = (mx - mn) * 1e-4f + new Vector3(1e-4f);
            c.Min[k] = mn - pad; c.Max[k] = mx + pad;
        });
        if (ver >= 0) chunkCache.AddOrUpdate(m, c);  // refresh an older version's entry
        return c;
    }

    /// <summary>The closest face of the object's mesh (its evaluated mesh when
    /// <paramref name="evaluated"/> is set) hit by a world-space ray.</summary>
    public static PickHit? PickFace(SceneObject o, in Ray worldRay, bool evaluated = false,
                                     bool cullBack = false)
    {
        // cullBack: count only faces the ray hits on the front (normal toward the ray).
        float sign = o.World.GetDeterminant() < 0 ? -1 : 1;    // mirrored object flips winding
        // Without modifiers the evaluated mesh would equal the base mesh, so the base mesh is
        // used; that also allows the world-bounds cull below.
        var m = evaluated && o.Modifiers is { Count: > 0 } ? o.Evaluated(false, false) : o.Mesh;
        // Picking tests the mesh in the object's coordinates, but the ray is in world:
        // bring the world ray into the object's space instead.
        if (ReferenceEquals(m, o.Mesh))
        {
            // FastWorldBounds describes the base mesh, so the cull applies only when that mesh is
            // being tested. An evaluated mesh may reach outside those bounds.
            var (wmin, wmax) = o.FastWorldBounds();
            var pad = new Vector3(0.01f);
            if (!RayBox(in worldRay, wmin - pad, wmax + pad, out _)) return null;
        }
        var world = o.World;
        if (!Matrix4x4.Invert(world, out var inv)) return null;   // degenerate matrix - can't pick
        var r = new Ray(Vector3.Transform(worldRay.Origin, inv),
                        Vector3.TransformNormal(worldRay.Direction, inv));   // local dirs don't re-normalise
        var V = m.Verts; var F = m.Faces; int fc = F.Count;          // hoisted
        (float t, int i) Test(int from, int to)      // tests faces [from,to)
        {
            float best = float.MaxValue; int bi = -1;
            for (int f = from; f < to; f++)
            {
                var face = F[f].V;
                if (face.Length == 3)
                {
                    float d = Hit(f, V[face[0]], V[face[1]], V[face[2]]);
                    // Quads split along the 0-2 diagonal; either half counts as the quad's face
                    // index.
                    if (d > 0 && d < best) { best = d; bi = f; }
                }
                else if (face.Length == 4)
                {
                    float d = Hit(f, V[face[0]], V[face[1]], V[face[2]]);
                    if (d > 0 && d < best) { best = d; bi = f; }
                    d = Hit(f, V[face[0]], V[face[2]], V[face[3]]);
                    if (d > 0 && d < best) { best = d; bi = f; }
                }
                else if (face.Length > 4)
                {
                    // Ngons / n-gons pick against their actual (concave-capable) fan tris,
                    // not the convex complement of one leftover triangle.
                    foreach (var (i, j, k) in Triangulator.Triangulate(m, F[f]))
                    {
                        // Triangulate returns positions within the face, which are mapped to
                        // vertex indices through face[].
                        float d = Hit(f, V[face[i]], V[face[j]], V[face[k]]);
                        if (d > 0 && d < best) { best = d; bi = f; }
                    }
                }
            }
            return (best, bi);
        }
        float Hit(int fi, Vector3 a, Vector3 b, Vector3 c)
        {
            // On a mirrored object the cross product points the other way, and sign flips it back.
            // A zero result (edge-on) counts as a back face.
            if (cullBack && sign * Vector3.Dot(Vector3.Cross(b - a, c - a), r.Direction) >= 0)
                return -1;                            // back face - no target
            return RayTriangle(in r, a, b, c);
        }
        (float t, int i) res;
        // Below 20000 faces, building chunk boxes and starting threads costs more than a straight
        // scan.
        if (fc < 20000) res = Test(0, fc);   // small mesh: one pass
        else
        {
            // A cheap chunk-AABB pre-pass rejects most chunks without touching their faces;
            // only the surviving chunks are tested, in parallel.
            var cc = ChunkBoxes(o, m);
            var hitChunks = new List<int>();
            for (int ci = 0; ci < cc.Min.Length; ci++)
                if (RayBox(in r, cc.Min[ci], cc.Max[ci], out _)) hitChunks.Add(ci);
            var res2 = new (float t, int i)[hitChunks.Count];
            System.Threading.Tasks.Parallel.For(0, hitChunks.Count,
                j => { int ci = hitChunks[j]; res2[j] = Test(ci * ChunkSize, Math.Min(fc, (ci + 1) * ChunkSize)); });
            // Surviving chunks are listed in rising index order, and only a strictly smaller
            // distance replaces the current result, so on equal distances the earlier chunk wins.
            res = (float.MaxValue, -1);  // lowest index breaks distance ties
            foreach (var r2 in res2) if (r2.i >= 0 && r2.t < res.t) res = r2;
        }
        if (res.i < 0) return null;
        return new PickHit(o, res.i, res.t, worldRay.Origin + worldRay.Direction * res.t);
    }

    /// <summary>The closest face hit among many objects. <paramref name="skip"/> filters
    /// targets out (hidden, frozen, or excluded). Whole objects are culled by their world
    /// bounds first.</summary>
    public static PickHit? PickNearest(IEnumerable<SceneObject> objects, in Ray worldRay,
                                       Func<SceneObject, bool>? skip = null)
    {
        // Phase 1: cheap bounding-box cull, sorted nearest-first, so a closer hit quickly
        // prunes the rest.
        var candidates = new List<(float t, SceneObject o)>();
        foreach (var o in objects)
        {
            if (o.Hidden || o.Mesh == null || o.Mesh.Faces.Count == 0) continue;
            if (skip != null && skip(o)) continue;
            // Cheap world-space slab test off the object's bounds.
            var (wmin, wmax) = o.FastWorldBounds();
            var pad = new Vector3(0.01f);
            // tw is the ray's entry distance into the padded world box. It is used only to order
            // objects and stop early.
            if (RayBox(in worldRay, wmin - pad, wmax + pad, out float tw)) candidates.Add((tw, o));
        }
        candidates.Sort((a, b) => a.t.CompareTo(b.t));

        // Phase 2: the triangles of each surviving object, in the object's own space.
        PickHit? best = null;
        foreach (var (tw, o) in candidates)
        {
            // An object whose box entry already lies beyond the best hit cannot contain a nearer
            // face.
            if (best != null && tw > best.Value.Distance) break;      // everything left is farther

            if (!System.Numerics.Matrix4x4.Invert(o.World, out var worldToLocal)) continue;
            var loc = new Ray(Vector3.Transform(worldRay.Origin, worldToLocal),
                              Vector3.TransformNormal(worldRay.Direction, worldToLocal));
            var lmesh = o.Mesh!;
            var lverts = lmesh.Verts; var lfaces = lmesh.Faces;
            {
                // Starting from the best distance so far means only strictly nearer faces in this
                // object replace it.
                float bt = best?.Distance ?? float.MaxValue; int bi = -1;
                for (int f = 0; f < lfaces.Count; f++)
                {
                    var face = lfaces[f].V;
                    if (face.Length == 3)
                    {
                        float d = RayTriangle(in loc, lverts[face[0]], lverts[face[1]], lverts[face[2]]);
                        if (d > 0 && d < bt) { bt = d; bi = f; }
                    }
                    else if (face.Length == 4)
                    {
                        float d = RayTriangle(in loc, lverts[face[0]], lverts[face[1]], lverts[face[2]]);
                        if (d > 0 && d < bt) { bt = d; bi = f; }
                        d = RayTriangle(in loc, lverts[face[0]], lverts[face[2]], lverts[face[3]]);
                        if (d > 0 && d < bt) { bt = d; bi = f; }
                    }
                    else
                    {
                        // Ngons / n-gons pick against their actual (concave-capable) fan tris,
                        // not the convex complement of one leftover triangle.
                        foreach (var (i, j, k) in Triangulator.Triangulate(lmesh, lfaces[f]))
                        {
                            float d = RayTriangle(in loc, lverts[face[i]], lverts[face[j]], lverts[face[k]]);
                            if (d > 0 && d < bt) { bt = d; bi = f; }
                        }
                    }
                }
                // Distances compare across objects only because the local direction is not
                // normalised, so t measures along the world ray.
                if (bi >= 0) best = new PickHit(o, bi, bt, worldRay.Origin + worldRay.Direction * bt);
            }
        }
        return best;
    }

    /// <summary>Pick a scene object: the closest face hit among visible, unfrozen objects that
    /// <paramref name="keep"/> (when given) lets through.</summary>
    public static PickHit? PickObject(Scene s, in Ray worldRay, Func<SceneObject, bool>? keep = null)
    {
        // Two passes: first every object without modifiers, cheaply against its own mesh,
        // nearest first; then the few with a modifier stack, tested against their
        // evaluated mesh.
        var nearest = PickNearest(s.Objects, in worldRay, o =>
            o.Frozen || o.Modifiers is { Count: > 0 } || o.Gta?.BoundsOnly == true || (keep != null && !keep(o)));
        // EDITABLE MESH MODE: back faces are pickable (double-sided), exactly
        // like Max's editable mesh.
        // An answer is only needed when the face is nearer than whatever the first pass
        // already found.
        foreach (var o in s.Objects)
        {
            if (o.Hidden || o.Frozen || o.Modifiers is not { Count: > 0 } || keep?.Invoke(o) == false) continue;
            var hit = PickFace(o, in worldRay, evaluated: true);
            // On equal distance the first pass's hit is kept.
            if (hit != null && (nearest == null || hit.Value.Distance < nearest.Value.Distance))
                nearest = hit;
        }
        return nearest;
    }

    /// <summary>The world-space intersection of a ray with the horizontal plane z = <paramref name="z"/>.</summary>
    public static bool RayGround(in Ray r, float z, out Vector3 point)
    {
        point = default;
        if (MathF.Abs(r.Direction.Z) < 1e-8f) return false;   // parallel - no hit
        float t = (z - r.Origin.Z) / r.Direction.Z;
        // t <= 0 rejects an intersection behind the origin and also one at the origin itself.
        if (t <= 0) return false;
        point = r.Origin + r.Direction * t;
        return true;
    }

    /// <summary>
    /// The parameter along a drag line where the ray's closest approach to it falls.
    /// A ray exactly parallel to the line can't close in on it at all; there it returns 0,
    /// standing for "no drag this frame" rather than whatever the divisions would produce.
    /// </summary>
    public static float RayLineParam(this in Ray r, Vector3 linePoint, Vector3 lineDir)
    {
        var w = linePoint - r.Origin;
        float a = Vector3.Dot(lineDir, lineDir), b = Vector3.Dot(lineDir, r.Direction),
              c = Vector3.Dot(r.Direction, r.Direction), d = Vector3.Dot(lineDir, w), e = Vector3.Dot(r.Direction, w);
        float det = a * c - b * b;
        // Closest-approach parameter along lineDir, in units of lineDir's length; lineDir need not
        // be unit.
        return MathF.Abs(det) < 1e-10f ? 0f : (b * e - c * d) / det;
    }

    /// <summary>The world-space intersection of a ray with a plane (through <paramref name="planePoint"/> with the given normal).</summary>
    public static bool RayPlane(this in Ray r, Vector3 planePoint, Vector3 planeNormal, out Vector3 point)
    {
        point = default;
        float den = Vector3.Dot(planeNormal, r.Direction);
        if (MathF.Abs(den) < 1e-8f) return false;             // parallel - no hit
        float t = Vector3.Dot(planePoint - r.Origin, planeNormal) / den;
        // Unlike RayGround, t == 0 counts, so an origin lying on the plane returns the origin.
        if (t < 0) return false;
        point = r.Origin + r.Direction * t;
        return true;
    }
}
