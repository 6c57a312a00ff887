/*
 * Editable car generator: position, yaw, footprint size, flags, model, four colours, pop group and
 * livery, plus an optional internal CodeWalker YmapCarGen.
 */
using System.Numerics;

namespace WelreTo.Core.Gta.Map;

public sealed class MapCarGen
{
    public Vector3 Position;
    public float Yaw;
    public float Length = 5f, Width = 2.5f;
    public uint Flags;
    public string Model = "";
    public int Color1 = -1, Color2 = -1, Color3 = -1, Color4 = -1;
    public string PopGroup = "";
    public int Livery = -1;
    internal CodeWalker.GameFiles.YmapCarGen? Def;
}
