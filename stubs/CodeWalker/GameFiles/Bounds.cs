// Stand-in for CodeWalker's collision bounds (CodeWalker.GameFiles): the shapes and polygon
// lists a caller reads and edits. Editing a geometry's polygons in memory is plain and does its
// real work; reading or writing the game's files is not here (see YbnFile).
using System.Xml;
using SharpDX;

namespace CodeWalker.GameFiles;

public enum BoundsType : byte { Sphere = 0, Capsule = 1, Box = 3, Geometry = 4, GeometryBVH = 8, Composite = 10, Disc = 12, Cylinder = 13, Cloth = 15 }

public enum BoundPolygonType : byte { Triangle = 0, Sphere = 1, Capsule = 2, Box = 3, Cylinder = 4 }

public class Bounds
{
    public BoundsType Type;
    public Vector3 BoxMin, BoxMax, BoxCenter, SphereCenter;
    public float SphereRadius;
    public byte MaterialIndex;
    public byte RoomId;
}

public class BoundComposite : Bounds
{
    public ResourcePointerArray64<Bounds>? Children;
    public Matrix[]? ChildrenTransformation1;
}

public struct BoundMaterial_s
{
    public uint Data1, Data2;
    public byte RoomId;
}

public abstract class BoundPolygon
{
    public BoundGeometry? Owner;
    public int Index;
    /// <summary>The XML element the polygon was read from, which a save writes back as it was.</summary>
    internal XmlElement? Xml;
    public abstract BoundPolygonType Type { get; }
}

public class BoundPolygonTriangle : BoundPolygon
{
    public int vertIndex1, vertIndex2, vertIndex3;
    public ushort edgeIndex1 = ushort.MaxValue, edgeIndex2 = ushort.MaxValue, edgeIndex3 = ushort.MaxValue;
    public override BoundPolygonType Type => BoundPolygonType.Triangle;
}

public class BoundPolygonSphere : BoundPolygon
{
    public int sphereIndex;
    public float sphereRadius;
    public override BoundPolygonType Type => BoundPolygonType.Sphere;
}

public class BoundPolygonCapsule : BoundPolygon
{
    public int capsuleIndex1, capsuleIndex2;
    public float capsuleRadius;
    public override BoundPolygonType Type => BoundPolygonType.Capsule;
}

public class BoundPolygonCylinder : BoundPolygon
{
    public int cylinderIndex1, cylinderIndex2;
    public float cylinderRadius;
    public override BoundPolygonType Type => BoundPolygonType.Cylinder;
}

public class BoundPolygonBox : BoundPolygon
{
    public int boxIndex1, boxIndex2, boxIndex3, boxIndex4;
    public override BoundPolygonType Type => BoundPolygonType.Box;
    public int[] VertexIndices => new[] { boxIndex1, boxIndex2, boxIndex3, boxIndex4 };
    Vector3 P(int i) => Owner?.GetVertexPos(i) ?? default;
    public Vector3 Vertex1 => P(boxIndex1);
    public Vector3 Vertex2 => P(boxIndex2);
    public Vector3 Vertex3 => P(boxIndex3);
    public Vector3 Vertex4 => P(boxIndex4);
}

public class BoundGeometry : Bounds
{
    public Vector3[]? Vertices;
    public BoundPolygon[]? Polygons;
    public BoundMaterial_s[]? Materials;
    public byte[]? PolygonMaterialIndices;
    /// <summary>The XML element the geometry was read from, into which a save writes its vertices and polygons.</summary>
    internal XmlElement? Xml;

    public Vector3 GetVertexPos(int i) => Vertices != null && i >= 0 && i < Vertices.Length ? Vertices[i] : default;
    public void SetVertexPos(int i, Vector3 v) { if (Vertices != null && i >= 0 && i < Vertices.Length) Vertices[i] = v; }

    /// <summary>Appends a polygon of a type with vertices of its own (at the origin until set) and material 0.</summary>
    public BoundPolygon AddPolygon(BoundPolygonType type)
    {
        int n = type switch { BoundPolygonType.Triangle => 3, BoundPolygonType.Box => 4, BoundPolygonType.Sphere => 1, _ => 2 };
        int first = Vertices?.Length ?? 0;
        Vertices = (Vertices ?? []).Concat(new Vector3[n]).ToArray();
        BoundPolygon p = type switch
        {
            BoundPolygonType.Triangle => new BoundPolygonTriangle { vertIndex1 = first, vertIndex2 = first + 1, vertIndex3 = first + 2 },
            BoundPolygonType.Box => new BoundPolygonBox { boxIndex1 = first, boxIndex2 = first + 1, boxIndex3 = first + 2, boxIndex4 = first + 3 },
            BoundPolygonType.Sphere => new BoundPolygonSphere { sphereIndex = first },
            BoundPolygonType.Capsule => new BoundPolygonCapsule { capsuleIndex1 = first, capsuleIndex2 = first + 1 },
            _ => new BoundPolygonCylinder { cylinderIndex1 = first, cylinderIndex2 = first + 1 },
        };
        p.Owner = this;
        p.Index = Polygons?.Length ?? 0;
        Polygons = (Polygons ?? []).Append(p).ToArray();
        if (PolygonMaterialIndices != null) PolygonMaterialIndices = PolygonMaterialIndices.Append((byte)0).ToArray();
        return p;
    }

    /// <summary>Removes a polygon and its material index; the polygons after it move down one.</summary>
    public bool DeletePolygon(BoundPolygon p)
    {
        if (Polygons == null) return false;
        int i = Array.IndexOf(Polygons, p);
        if (i < 0) return false;
        Polygons = Polygons.Where((_, k) => k != i).ToArray();
        if (PolygonMaterialIndices != null && i < PolygonMaterialIndices.Length)
            PolygonMaterialIndices = PolygonMaterialIndices.Where((_, k) => k != i).ToArray();
        for (int k = 0; k < Polygons.Length; k++) Polygons[k].Index = k;
        return true;
    }
}

public class BoundBVH : BoundGeometry
{
    /// <summary>Rebuilds the search tree over the polygons; the stand-in keeps no tree, so only the box is refitted.</summary>
    public void BuildBVH(bool updateParent = true)
    {
        if (Vertices == null || Vertices.Length == 0) return;
        BoxMin = Vertices.Aggregate(Vector3.Min);
        BoxMax = Vertices.Aggregate(Vector3.Max);
        BoxCenter = (BoxMin + BoxMax) * 0.5f;
    }
}
