using System.Numerics;
using NodeRunner.Data.Collisions;
using NodeRunner.Data.Dlc;
using NodeRunner.Data.FileSystem;
using NodeRunner.Data.Installation;
using NodeRunner.Data.Maps;

namespace NodeRunner.Editor.Tests;

/// <summary>Planning what removing a building cuts out of the collision around it.</summary>
public class RemovalTests
{
    /// <summary>
    /// The one collision path this fake knows; FileExists, EnumerateFiles and Read answer only for
    /// it.
    /// </summary>
    private const string File = @"x64a.rpf\levels\city.ybn";

    /// <summary>One collision file, the rest of the game empty.</summary>
    private sealed class OneFile(CollisionMesh mesh) : IGameFileSystem, ICollisionReader, IMapCacheReader, IDlcManifestReader
    {
        public GameInstallation Installation => new("game", GameEdition.Legacy, "test");
        public void Open(GameInstallation installation, IProgress<string>? progress = null) { }
        public bool FileExists(string path) => path == File;
        public byte[] ReadFile(string path) => [];
        public ResourceHeader? GetResourceHeader(string path) => null;
        public IEnumerable<string> EnumerateFiles(string extension) => extension == ".ybn" ? [File] : [];
        public IEnumerable<string> EnumerateArchives() => [];
        public void Dispose() { }
        public CollisionMesh? Read(string path) => path == File ? mesh : null;
        public IReadOnlyList<CollisionBox> ReadCollisionBoxes(ReadOnlySpan<byte> data) => [];
        public IReadOnlyList<string> ReadPackList(byte[] data) => [];
        public DlcSetup ReadSetup(byte[] data) => throw new NotSupportedException();
        public DlcContent ReadContent(byte[] data) => throw new NotSupportedException();
    }

    [Fact]
    public void CollisionRemoval_CutsTheBuildingsWallsAndRoofButNotTheGroundAroundIt()
    {
        Vector3[] vertices =
        [
            // 0-3: the ground, well beyond the building; 4-6: a wall; 7-9: the roof; 10-12: a wall elsewhere.
            new(-50, -50, 0), new(50, -50, 0), new(50, 50, 0), new(-50, 50, 0),
            new(8, -2, 0), new(12, -2, 0), new(12, -2, 6),
            new(8, -2, 6), new(12, -2, 6), new(12, 2, 6),
            new(30, 0, 0), new(34, 0, 0), new(34, 0, 6),
        ];
        var mesh = new CollisionMesh
        {
            BoundsMin = new(-50, -50, 0), BoundsMax = new(50, 50, 6), Vertices = vertices,
            Indices = [0, 1, 2, 0, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12],
            Materials = [0, 0, 0, 0, 0], Polygons = [0, 0, 1, 2, 3],
        };
        var game = new OneFile(mesh);
        var catalog = CollisionCatalog.Create(GameContent.Load(game, game), game, game, new HashSet<uint>());
        var building = new Archetype { NameHash = 1, BoundsMin = new(-2, -2, 0), BoundsMax = new(2, 2, 6) };
        // With the building's ±2 bounds this spans x 8..12, y -2..2, z 0..6, so the wall at y = -2
        // and the roof at z = 6 lie on its box. The wall at x 30..34 lies outside it.
        var entity = new MapEntity { ArchetypeHash = 1, Position = new(10, 0, 0) };
        var errors = new List<string>();

        var cut = Assert.Single(CollisionRemoval.Plan(catalog, [(entity, building)], errors));
        // Only polygons 1 and 2 are cut, one triangle each. The ground's polygon 0 crosses the box
        // but is kept.
        Assert.Equal([1, 2], cut.Polygons.Order());
        Assert.Equal(2, cut.TriangleCount);
        Assert.Empty(errors);

        // A low object only counts as ground unless ground removal is asked for.
        var bench = new Archetype { NameHash = 2, BoundsMin = new(-2, -2, 0), BoundsMax = new(2, 2, 1) };
        Assert.Empty(CollisionRemoval.Plan(catalog, [(entity, bench)], errors));
        // Moved to (-30, 30), the same building covers only ground, so nothing is cut.
        Assert.Empty(CollisionRemoval.Plan(catalog, [(new MapEntity { ArchetypeHash = 1, Position = new(-30, 30, 0) }, building)], errors));
    }
}
