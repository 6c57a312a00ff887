/*
 * Runs the editor's content checks on small hand-built cases: missing models and unknown
 * archetypes, doors duplicated in one spot or removed or moved by a save, interior portals to
 * rooms that are not there, walkable navmesh area under an object, occluder boxes outside
 * buildings, isolated road nodes, map files that clash across resources, and GUIDs shared between
 * maps. At builds an HD-level entity. The World fixture supplies the path network.
 */
using System.Numerics;
using NodeRunner.Data.Hashing;
using NodeRunner.Data.Maps;
using NodeRunner.Data.NavMeshes;
using NodeRunner.Data.Paths;

namespace NodeRunner.Editor.Tests;

/// <summary>Each check once on a case holding its fault, once on one without.</summary>
public class CheckTests
{
    private static MapEntity At(uint archetype, Vector3 position, uint guid = 0) =>
        new() { ArchetypeHash = archetype, Position = position, Guid = guid, LodLevel = LodLevel.Hd };

    [Fact]
    public void DependencyCheck_ReportsAModelNothingShipsAndAnUnknownArchetype()
    {
        uint prop = Joaat.Hash("my_prop");
        var types = new MapTypes { NameHash = 1, Archetypes = [new Archetype { NameHash = prop, AssetType = ArchetypeAssetType.Drawable, AssetNameHash = prop }] };
        var map = new MapData { NameHash = 2, Entities = [At(prop, Vector3.Zero)] };
        // Every game-file lookup answers false, so only the listed resource files can satisfy a
        // dependency.
        var none = new DependencyCheck.GameFiles(_ => false, _ => false, _ => false, _ => false, _ => false);

        var fine = DependencyCheck.Check(["res/stream/my_prop.ydr", "res/stream/my.ytyp"], [("my.ytyp", types)], [("my.ymap", map)], [], none, _ => 10);
        Assert.Empty(fine);

        // Without the .ydr, the archetype that the .ytyp defines has no model, and the map now
        // places an archetype that no .ytyp defines. Both issues are expected in that order, and
        // the missing model counts as an error.
        var broken = DependencyCheck.Check(["res/stream/my.ytyp"], [("my.ytyp", types)],
            [("my.ymap", new MapData { NameHash = 2, Entities = [At(Joaat.Hash("elsewhere"), Vector3.Zero)] })], [], none, _ => 10);
        Assert.Equal([DependencyCheck.Kind.MissingModel, DependencyCheck.Kind.UnknownArchetype], broken.Select(i => i.Kind));
        Assert.True(DependencyCheck.IsError(broken[0].Kind));
    }

    [Fact]
    public void DoorCheck_FindsDoorsInOnePlaceAndDoorsASaveRemovesOrMoves()
    {
        const uint door = 0xD00D;
        string Names(uint hash) => hash == door ? "prop_door_01" : "prop_bench";
        var a = At(door, new(0, 0, 0), 1);
        var b = At(door, new(0.1f, 0, 0), 2);
        var far = At(door, new(5, 0, 0), 3);
        IEnumerable<MapEntity> Around(IEnumerable<MapEntity> all) => all;

        // a and b share the door archetype and stand 0.1 apart, so they form one duplicate. far
        // stands 5 away and is not reported. The neighbour lookup here simply returns the list it
        // is given.
        Assert.Single(DoorCheck.Duplicates([a, b], (_, _) => Around([a, b]), Names));
        Assert.Empty(DoorCheck.Duplicates([a, far], (_, _) => Around([a, far]), Names));

        var movedB = At(door, new(1, 0, 0), 2);
        // movedB shares b's guid 2 and stands 0.9 further along. It is expected to come back as
        // moved, with a as the only removal. An unchanged copy of a, with the same guid and
        // position, gives neither.
        var (removed, moved) = DoorCheck.Changed([a, b], [movedB], Names);
        Assert.Same(a, Assert.Single(removed));
        Assert.Same(movedB, Assert.Single(moved).Current);
        var (none, still) = DoorCheck.Changed([a], [At(door, a.Position, 1)], Names);
        Assert.Empty(none);
        Assert.Empty(still);
    }

    [Fact]
    public void MloCheck_ReportsAPortalToARoomThatIsNotThere()
    {
        // A newly created shell is expected to pass. The broken copy adds a portal leading to room
        // 7, which is not one of the shell's rooms, so exactly one issue is expected, with index
        // 1.
        var shell = InteriorCreation.NewArchetype("check_shell");
        Assert.Empty(MloCheck.Check(shell, _ => true));

        var broken = new Archetype
        {
            NameHash = 9, Kind = ArchetypeKind.Interior, InteriorRooms = shell.InteriorRooms,
            InteriorPortals = [.. shell.InteriorPortals, shell.InteriorPortals[0] with { RoomTo = 7 }],
        };
        var issue = Assert.Single(MloCheck.Check(broken, _ => true));
        Assert.Equal((MloCheck.Kind.PortalUnknownRoom, 1), (issue.Kind, issue.Index));
    }

    [Fact]
    public void NavMeshCheck_CountsTheWalkableAreaAnObjectStandsOn()
    {
        var wall = new Archetype { NameHash = 1, BoundsMin = new(-2, -2, 0), BoundsMax = new(2, 2, 3), AssetType = ArchetypeAssetType.Drawable };
        // A 4 by 4 by 3 box is expected to block peds, while the same footprint at only 0.5 high
        // does not.
        Assert.True(NavMeshCheck.BlocksPeds(wall));
        Assert.False(NavMeshCheck.BlocksPeds(new Archetype { NameHash = 2, BoundsMin = new(-2, -2, 0), BoundsMax = new(2, 2, 0.5f), AssetType = ArchetypeAssetType.Drawable }));

        var tile = new NavMeshTile
        {
            AreaId = 0, BoundsMin = new(-10, -10, 0), BoundsMax = new(10, 10, 0),
            Vertices = [new(-4, -4, 0), new(4, -4, 0), new(4, 4, 0), new(-4, 4, 0)],
            Indices = [0, 1, 2, 3],
            Polygons = [new NavMeshPolygon(0, 4, 0, 0, 0)],
        };
        // A box of triangles one metre up covers the polygon: its whole 64 m² is crossed.
        Vector3[] box = [new(-5, -5, 1), new(5, -5, 1), new(0, 5, 1), new(5, -5, 1), new(5, 5, 1), new(-5, 5, 1)];
        // The polygon spans -4 to 4 on both axes, so 8 × 8 = 64. Lifted 5 higher to height 6, the
        // same triangles cross none of it.
        Assert.Equal(64f, NavMeshCheck.CrossedArea([tile], Matrix4x4.Identity, wall.BoundsMin, wall.BoundsMax, box));
        Assert.Equal(0f, NavMeshCheck.CrossedArea([tile], Matrix4x4.Identity, wall.BoundsMin, wall.BoundsMax, [.. box.Select(v => v + new Vector3(0, 0, 5))]));
    }

    [Fact]
    public void OccluderCheck_ReportsABoxOutsideEveryBuilding()
    {
        var box = new OccluderBox(0, new(0, 0, 5), new(8, 8, 8), 0);
        var building = new PlacedVolume(Matrix4x4.Identity, new(-10, -10, 0), new(10, 10, 12));
        // The box lies within the building volume from -10 to 10 across and 0 to 12 up, so no
        // issue is raised. With no buildings at all, it is reported as outside.
        Assert.Empty(OccluderCheck.Run([box], [], [building], [], []));
        var issue = Assert.Single(OccluderCheck.Run([box], [], [], [], []));
        Assert.Equal(OccluderIssueKind.OutsideBuildings, issue.Kind);
    }

    [Fact]
    public void PathNodeCheck_ReportsAnIsolatedRoadNode()
    {
        var world = new World();
        var areas = world.Paths.Areas.Select(a => a.AreaId).ToList();
        // The fixture's network has exactly one issue, node 2 with no links. Linking node 1 to it
        // clears the report.
        var issue = Assert.Single(PathNodeCheck.Run(world.Paths, areas));
        Assert.Equal((PathNodeCheck.Kind.Isolated, world.Node(2)), (issue.Kind, issue.Node));

        world.Paths.AddLink(world.Node(1), world.Node(2), 1, 1);
        Assert.Empty(PathNodeCheck.Run(world.Paths, areas));
    }

    [Fact]
    public void ConflictScanner_FindsTheSameMapFileInAnotherResource()
    {
        string root = Directory.CreateTempSubdirectory("conflicts").FullName;
        try
        {
            string own = Path.Combine(root, "[maps]", "mine");
            string theirs = Path.Combine(root, "[maps]", "theirs");
            Directory.CreateDirectory(Path.Combine(own, "stream"));
            Directory.CreateDirectory(Path.Combine(theirs, "stream"));
            File.WriteAllText(Path.Combine(theirs, "fxmanifest.lua"), "fx_version 'cerulean'");
            File.WriteAllText(Path.Combine(own, "stream", "city.ymap"), "");
            File.WriteAllText(Path.Combine(theirs, "stream", "city.ymap"), "");

            // theirs holds the same stream/city.ymap beside a manifest. It is reported by folder
            // name with IsProject false, because only own is passed as the project's folder. A
            // file name that nobody else has gives nothing.
            var conflict = Assert.Single(ConflictScanner.ScanResources(root, [own], ["city.ymap"]));
            Assert.Equal(("theirs", false), (conflict.Owner, conflict.IsProject));
            Assert.Empty(ConflictScanner.ScanResources(root, [own], ["other.ymap"]));
        }
        finally { Directory.Delete(root, true); }
    }

    [Fact]
    public void DuplicateGuids_ReportsAGuidSharedByTwoMaps()
    {
        // Guid 5 appears in both files. The report takes archetype 1 from the first holder and
        // lists both files in order. Distinct guids 5 and 6 give nothing.
        var found = Assert.Single(DuplicateGuids.Find([("a.ymap", [At(1, Vector3.Zero, 5)]), ("b.ymap", [At(2, Vector3.Zero, 5), At(2, Vector3.Zero, 0)])]));
        Assert.Equal((5u, 1u), (found.Guid, found.ArchetypeHash));
        Assert.Equal(["a.ymap", "b.ymap"], found.Files);
        Assert.Empty(DuplicateGuids.Find([("a.ymap", [At(1, Vector3.Zero, 5)]), ("b.ymap", [At(2, Vector3.Zero, 6)])]));
    }
}
