using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using WelreTo.Core.Mesh;
using WelreTo.Core.Scenes;

namespace WelreTo.Core.Gta.Export;

/// <summary>
/// Vertex-welded, collision-material-classified triangle soup, grouped into
/// children per room, each child capped at <see cref="MaxChildVerts"/> verts and
/// <see cref="MaxChildPolys"/> polys. Built in a target space: a map's world
/// metres or a model's local metres.
///
/// <see cref="AddCollisionObject"/> applies the designer's collision settings: a
/// per-object material index from <see cref="CollisionMaterials"/>, a room
/// override and the custom flags from <see cref="CollisionFlags"/>.
/// </summary>
public sealed class CollisionMesh
{
    public sealed class Child
    {
        public List<System.Numerics.Vector3> Verts = new();
        public List<(int a, int b, int c, int mat)> Tris = new();
        public List<(int type, int room, uint flags)> Materials = new();
        public Dictionary<(int, int, int), int> Weld = new(); // quantised → index
        public Vector3 Min = new(float.MaxValue), Max = new(float.MinValue);
    }

    public List<Child> Children = new();
    private readonly Dictionary<int, Child> openByRoom = new(); // current builder bucket per room

    private const int MaxChildVerts = 32000;
    private const int MaxChildPolys = 32000;

    /// <summary>True when no child holds a triangle.</summary>
    public bool IsEmpty => Children.All(c => c.Tris.Count == 0);
    /// <summary>Total triangles across all children.</summary>
    public int TriangleCount => Children.Sum(ch => ch.Tris.Count);

    /// <summary>Triangle with explicit collision type/room/behaviour.</summary>
    public void AddTriangle(Vector3 a, Vector3 b, Vector3 c, int materialType, int roomId, uint flags = 0)
    {
        // Triangles with twice-area squared under 1e-14 (about zero area) are dropped before any
        // vertex is welded.
        if (Vector3.Cross(b - a, c - a).LengthSquared() < 1e-14f) return; // degenerate rejection
        // A child is reused per room until adding three more vertices could pass MaxChildVerts or
        // the polygon cap is reached; a new child then takes over that room, so one room may span
        // several children.
        if (!openByRoom.TryGetValue(roomId, out var ch) || ch.Verts.Count > MaxChildVerts - 3 || ch.Tris.Count >= MaxChildPolys)
        {
            ch = new Child();
            Children.Add(ch);
            openByRoom[roomId] = ch;
        }
        // Materials is a per-child palette of distinct (type, room, flags) tuples; triangles store
        // the palette index, found by linear search.
        int mi = ch.Materials.IndexOf((materialType, roomId, flags));
        if (mi < 0) { mi = ch.Materials.Count; ch.Materials.Add((materialType, roomId, flags)); }
        int Idx(Vector3 p)
        {
            // Snaps to millimetres; welding is per child, so a vertex shared across children is
            // stored once in each.
            var key = ((int)MathF.Round(p.X * 1000), (int)MathF.Round(p.Y * 1000), (int)MathF.Round(p.Z * 1000));
            if (ch.Weld.TryGetValue(key, out int i)) return i;
            i = ch.Verts.Count;
            ch.Verts.Add(p);
            ch.Weld[key] = i;
            ch.Min = Vector3.Min(ch.Min, p);
            ch.Max = Vector3.Max(ch.Max, p);
            return i;
        }
        ch.Tris.Add((Idx(a), Idx(b), Idx(c), mi));
    }

    /// <summary>
    /// Visit every triangulated face of the object transformed into the target
    /// space, with the winding flipped when the transform reflects.
    /// </summary>
    public static void ForEachTriangle(SceneObject o, Matrix4x4 toSpace, System.Action<Vector3, Vector3, Vector3> visit)
    {
        var pm = o.Mesh;
        // A negative determinant means the transform mirrors, so two corners are swapped to keep
        // face orientation.
        bool reflect = toSpace.GetDeterminant() < 0;
        foreach (var face in pm.Faces)
            foreach (var (ia, ib, ic) in Triangulator.Triangulate(pm, face))
            {
                var pa = Vector3.Transform(pm.Verts[face.V[ia]], toSpace);
                var pb = Vector3.Transform(pm.Verts[face.V[ib]], toSpace);
                var pc = Vector3.Transform(pm.Verts[face.V[ic]], toSpace);
                if (reflect) visit(pa, pc, pb); else visit(pa, pb, pc);
            }
    }

    public void AddObject(SceneObject o, Matrix4x4 toSpace, int materialType, System.Func<Vector3, int> roomOf, uint flags = 0)
        => ForEachTriangle(o, toSpace, (pa, pb, pc) => AddTriangle(pa, pb, pc, materialType, roomOf((pa + pb + pc) / 3), flags));

    /// <summary>One object with all of its designer collision settings applied.</summary>
    public void AddCollisionObject(SceneObject o, Matrix4x4 toSpace, int defaultRoom = 0)
    {
        // Out-of-range material indices are clamped to the first or last known collision material.
        int mat = Math.Clamp(o.Gta.CollisionMaterial, 0, CollisionMaterials.Names.Length - 1);
        // A negative override means none; overrides are capped at 31.
        int room = o.Gta.RoomIdOverride >= 0 ? Math.Min(31, o.Gta.RoomIdOverride) : defaultRoom;
        AddObject(o, toSpace, mat, _ => room, CollisionFlags.Resolve(o));
    }

    /// <summary>Axis-aligned box from min/max corners.</summary>
    public static CollisionMesh Box(Vector3 min, Vector3 max, int materialType)
    {
        var cm = new CollisionMesh();
        var v = new Vector3[8];
        // Bits 0, 1 and 2 of i pick max over min for X, Y and Z, so corner 7 is max and corner 0
        // is min.
        for (int i = 0; i < 8; i++)
            v[i] = new((i & 1) != 0 ? max.X : min.X, (i & 2) != 0 ? max.Y : min.Y, (i & 4) != 0 ? max.Z : min.Z);
        int[][] faces = { new[] { 0, 2, 3, 1 }, new[] { 4, 5, 7, 6 }, new[] { 0, 1, 5, 4 }, new[] { 2, 6, 7, 3 }, new[] { 0, 4, 6, 2 }, new[] { 1, 3, 7, 5 } };
        foreach (var f in faces)
        {
            // Each quad is split into two triangles sharing its first and third corners; all go to
            // room 0.
            cm.AddTriangle(v[f[0]], v[f[1]], v[f[2]], materialType, 0);
            cm.AddTriangle(v[f[0]], v[f[2]], v[f[3]], materialType, 0);
        }
        return cm;
    }
}
