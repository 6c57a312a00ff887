namespace NodeRunner.Data.Native.Collisions;

/// <summary>Un polygone d'une collision au format XML.</summary>
internal struct XmlPolygon
{
    /// <summary>
    /// Values allowed for Kind; they determine which vertices and which radius are used.
    /// </summary>
    public const byte Triangle = 0, Sphere = 1, Capsule = 2, Box = 3, Cylinder = 4;

    public byte Kind;
    public int Material;
    public int V1, V2, V3, V4;
    public int VertexFlags;
    public float Radius;
}
