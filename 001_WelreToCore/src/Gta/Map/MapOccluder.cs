/*
 * Editable occluders: a box with centre, size defaulting to 4 on each axis, and angle, and a mesh
 * with flags, vertices and triangle indices. Each keeps an optional CodeWalker definition.
 */
using System.Numerics;

namespace WelreTo.Core.Gta.Map;

public sealed class MapOccluderBox
{
    public Vector3 Center;
    public Vector3 Size = new(4f);
    public float Angle;
    internal CodeWalker.GameFiles.YmapBoxOccluder? Def;
}

public sealed class MapOccludeModel
{
    public uint Flags;
    public Vector3[] Vertices = Array.Empty<Vector3>();
    public int[] Triangles = Array.Empty<int>();
    internal CodeWalker.GameFiles.YmapOccludeModel? Def;
}
