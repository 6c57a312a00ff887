/*
 * Plain mutable data holder for one collision bound, with no behaviour of its own. Type is a byte
 * meant to hold one of the codes declared below, and Children lets a bound contain further bounds.
 * Transform starts as identity and UnkType as 1, and most lists start empty, while MaterialColours
 * and VertexColours stay null until assigned.
 */
using System.Numerics;

namespace NodeRunner.Data.Native.Collisions;

internal sealed class XmlBound
{
    public const byte Sphere = 0;
    public const byte Capsule = 1;
    public const byte Box = 3;
    public const byte Geometry = 4;
    public const byte GeometryBvh = 8;
    public const byte Composite = 10;
    public const byte Disc = 12;
    public const byte Cylinder = 13;
    public const byte Plane = 15;

    public byte Type;
    public uint UnkType = 1;
    public Vector3 BoxMin;
    public Vector3 BoxMax;
    public Vector3 BoxCenter;
    public Vector3 SphereCenter;
    public Vector3 Inertia;
    public float SphereRadius;
    public float Margin;
    public float Volume;
    public byte MaterialIndex;
    public byte MaterialColourIndex;
    public byte ProceduralId;
    public byte RoomId;
    public byte PedDensity;
    public byte UnkFlags;
    public byte PolyFlags;
    public uint Flags1;
    public uint Flags2;
    public Matrix4x4 Transform = Matrix4x4.Identity;
    public List<(uint Index, uint Colour)> Materials = [];
    public List<uint> MaterialColours;
    public List<Vector3> Vertices = [];
    public List<XmlPolygon> Polygons = [];
    public List<uint> VertexColours;
    public Vector3 GeometryCenter;
    public float UnkFloat1;
    public float UnkFloat2;
    public List<XmlBound> Children = [];
}
