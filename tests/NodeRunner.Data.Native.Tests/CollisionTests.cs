using System.Numerics;
using NodeRunner.Data.Collisions;
using NodeRunner.Data.Native.Collisions;
using NodeRunner.Data.Native.Resources;

namespace NodeRunner.Data.Native.Tests;

public class CollisionTests
{
    // A composite holding one BVH geometry, moved 10 along X: a 2 by 2 square in two triangles.
    private const string Xml = """
        <BoundsFile>
          <Bounds type="Composite">
            <Children>
              <Item type="GeometryBVH">
                <CompositeTransform>1 0 0 0 0 1 0 0 0 0 1 0 10 0 0 1</CompositeTransform>
                <CompositeFlags1>MAP_WEAPON</CompositeFlags1>
                <Materials><Item><Type value="5" /></Item></Materials>
                <Vertices>0 0 0, 2 0 0, 2 2 0, 0 2 0</Vertices>
                <Polygons>
                  <Triangle m="0" v1="0" v2="1" v3="2" />
                  <Triangle m="0" v1="0" v2="2" v3="3" />
                </Polygons>
              </Item>
            </Children>
          </Bounds>
        </BoundsFile>
        """;

    private static byte[] Content(byte[] ybn) => ResourceFile.Read(ybn).Content;

    [Fact]
    public void YbnXml_ConvertsReadsAndExportsToSameFile()
    {
        var ybn = YbnXml.Convert(Xml);
        var (header, content) = ResourceFile.Read(ybn);

        var mesh = YbnReader.Read(content)!;
        Assert.Equal(2, mesh.TriangleCount);
        Assert.Equal(new Vector3(10, 0, 0), mesh.BoundsMin);
        Assert.Equal(new Vector3(12, 2, 0), mesh.BoundsMax, new Vector3Comparer());
        Assert.All(mesh.Materials, m => Assert.Equal(5, m));

        var export = YbnXml.Export("a.ybn", content, header);
        Assert.Contains("MAP_WEAPON", export.Text);
        Assert.Equal(ybn, YbnXml.Convert(export.Text));
    }

    [Fact]
    public void YbnReader_RemovesAndMovesPolygons()
    {
        var content = Content(YbnXml.Convert(Xml));

        Assert.Equal(1, YbnReader.Read(YbnReader.RemovePolygons(content, new HashSet<int> { 1 }))!.TriangleCount);

        var lift = CollisionMove.Of([0, 1], Matrix4x4.CreateTranslation(0, 0, 5));
        var (moved, _) = YbnReader.Edit(content, 0, new HashSet<int>(), new Dictionary<int, byte>(), [lift]);
        Assert.All(YbnReader.Read(moved)!.Vertices, v => Assert.Equal(5, v.Z, 2));
    }

    [Fact]
    public void YbnXml_WrongRootOrTypeIsRefused()
    {
        Assert.Throws<InvalidDataException>(() => YbnXml.Convert("<Drawable />"));
        Assert.Throws<InvalidDataException>(() => YbnXml.Convert("""<Bounds type="Teapot" />"""));
        Assert.Throws<InvalidDataException>(() => YbnXml.Convert("<Bounds"));
    }
}

internal sealed class Vector3Comparer : IEqualityComparer<Vector3>
{
    public bool Equals(Vector3 a, Vector3 b) => Vector3.Distance(a, b) < 1e-3f;
    public int GetHashCode(Vector3 v) => 0;
}
