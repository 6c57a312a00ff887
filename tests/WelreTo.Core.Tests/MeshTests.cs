using System.Numerics;
using WelreTo.Core.Mesh;
using WelreTo.Core.Paint;

namespace WelreTo.Core.Tests;

public class MeshTests
{
    static float Volume(PolyMesh m) => CsgClean.Volume(m);

    [Fact]
    public void PrimitivesAreClosedAndStandOnTheirBase()
    {
        var box = Primitives.Box(2, 3, 4, 2, 1, 1);
        Assert.True(box.IsClosedManifold(out _));
        Assert.Equal(2 * 3 * 4, Volume(box), 2);
        var (min, max) = box.Bounds();
        Assert.Equal(new Vector3(-1, -1.5f, 0), min);
        Assert.Equal(new Vector3(1, 1.5f, 4), max);
        // A room is the box turned inside out.
        Assert.Equal(-24, Volume(Primitives.Room(2, 3, 4)), 2);
        var sphere = Primitives.Sphere(1, 32);
        Assert.True(sphere.IsClosedManifold(out _));
        Assert.InRange(Volume(sphere), 4.0f, 4.19f);
        var cyl = Primitives.Cylinder(0.5f, 2, 24, 3);
        Assert.True(cyl.IsClosedManifold(out _));
        Assert.Equal(0f, cyl.Bounds().Min.Z, 4);
        Assert.True(Primitives.Cone(1, 0, 1, 16).IsClosedManifold(out _));
        var plane = Primitives.Plane(2, 2, 4, 4);
        Assert.Equal(16, plane.Faces.Count);
        Assert.All(plane.Faces, f => Assert.True(plane.FaceNormal(f).Z > 0.99f));
    }

    [Fact]
    public void EditsChangeTheShapeTheWayTheySay()
    {
        var box = Primitives.Box(1, 1, 1);
        int top = Enumerable.Range(0, box.Faces.Count).First(i => box.FaceNormal(i).Z > 0.9f);
        MeshOps.ExtrudeFaces(box, new HashSet<int> { top }, 1f);
        Assert.Equal(2f, box.Bounds().Max.Z, 4);
        Assert.Equal(2f, Volume(box), 3);

        var inset = Primitives.Box(1, 1, 1);
        int faces = inset.Faces.Count;
        MeshOps.InsetFaces(inset, new HashSet<int> { top }, 0.2f);
        Assert.Equal(faces + 4, inset.Faces.Count);
        Assert.Equal(1f, Volume(inset), 3);

        var bevel = Primitives.Box(1, 1, 1);
        MeshOps.BevelFaces(bevel, new HashSet<int> { top }, 0.5f, -0.25f);
        Assert.Equal(1.5f, bevel.Bounds().Max.Z, 4);
        Assert.True(bevel.IsClosedManifold(out _));
        Assert.Equal(0.25f, bevel.FaceArea(bevel.Faces[top]), 3);   // the top shrank by 0.25 on each side

        // Boolean: a box minus the half of it that another box covers.
        var a = Primitives.Box(2, 2, 2);
        var b = Primitives.Box(2, 2, 2);
        var cut = Csg.Apply(a, Matrix4x4.Identity, b, Matrix4x4.CreateTranslation(1, 0, 0), Csg.Op.Subtract);
        Assert.Equal(4f, Volume(cut), 1);
        var union = Csg.Apply(a, Matrix4x4.Identity, b, Matrix4x4.CreateTranslation(1, 0, 0), Csg.Op.Union);
        Assert.Equal(12f, Volume(union), 1);
    }

    [Fact]
    public void DecimateCleanWeldAndUnwrapKeepTheMeshSound()
    {
        var sphere = Primitives.Sphere(1, 32);
        var low = Decimate.Run(sphere, new Decimate.Options { Ratio = 0.3f });
        Assert.InRange(low.Verts.Count, 1, sphere.Verts.Count * 0.5f);
        Assert.InRange(Volume(low), 3.3f, 4.3f);

        // A split flat grid cleans down to fewer faces with the same outline.
        var grid = Primitives.Plane(2, 2, 6, 6);
        var clean = MeshClean.Run(grid, new CleanOptions(), out var report);
        Assert.True(clean.Faces.Count < grid.Faces.Count);
        Assert.Equal(grid.Faces.Count, report.FacesBefore);
        Assert.Equal(grid.Bounds(), clean.Bounds());

        // Two boxes meeting face to face share their corner points after welding.
        var two = Primitives.Box(1, 1, 1);
        var other = Primitives.Box(1, 1, 1);
        other.Transform(Matrix4x4.CreateTranslation(0, 0, 1));
        two.Append(other);
        Assert.Equal(4, MeshOps.WeldByDistance(two, 1e-4f));

        var m = Primitives.Box(1, 2, 3);
        foreach (var f in m.Faces) Array.Clear(f.UV);
        Assert.False(TexelMap.HasUsableUvs(m));
        UvUnwrap.SmartProject(m, 66);
        Assert.True(TexelMap.HasUsableUvs(m));
        Assert.All(m.Faces.SelectMany(f => f.UV), uv => Assert.True(uv.X is >= 0 and <= 1 && uv.Y is >= 0 and <= 1));
        // Islands do not overlap: every face gets texels of its own.
        var map = TexelMap.Build(m, 64, 0);
        Assert.Equal(m.Faces.Count, map.FaceOf.Distinct().Count());
    }
}
