namespace NodeRunner.Data.Native.Collisions;

/// <summary>
/// The shape codes of a bound, as <see cref="XmlBound"/> stores them in its Type, under the names
/// the builder gives the two geometry kinds (4 without a BVH tree, 8 with one).
/// </summary>
internal static class BoundType
{
    public const byte Sphere = XmlBound.Sphere;
    public const byte Capsule = XmlBound.Capsule;
    public const byte Box = XmlBound.Box;
    public const byte Geometry4 = XmlBound.Geometry;
    public const byte Geometry8 = XmlBound.GeometryBvh;
    public const byte Composite = XmlBound.Composite;
    public const byte Disc = XmlBound.Disc;
    public const byte Cylinder = XmlBound.Cylinder;
}
