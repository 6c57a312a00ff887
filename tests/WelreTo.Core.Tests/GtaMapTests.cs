using System.Numerics;
using System.Text;
using NodeRunner.Data.Native.Archives;
using NodeRunner.Data.Native.Maps;
using NodeRunner.Data.Native.Resources;
using WelreTo.Core.Gta.Export;
using WelreTo.Core.Gta.Game;
using WelreTo.Core.Gta.Map;
using WelreTo.Core.Mesh;
using WelreTo.Core.Scenes;

namespace WelreTo.Core.Tests;

public class GtaMapTests
{
    static string TempDir()
    {
        var dir = Path.Combine(Path.GetTempPath(), "welreto_tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    [Fact]
    public void MapDocumentEditedSavedAndOpenedAgain()
    {
        var doc = MapDocument.New("Harbour_Props.ymap");
        Assert.Equal("harbour_props", doc.Name);
        var turn = Quaternion.CreateFromAxisAngle(Vector3.UnitZ, MathF.PI / 2);
        doc.Add("Prop_Crate_01", new Vector3(10, 20, 5), turn, Vector3.One, lodDist: 500f);
        var gone = doc.Add("prop_bin_01", new Vector3(-4, 0, 0), Quaternion.Identity, Vector3.One);
        var gen = doc.AddCarGen(new Vector3(1, 2, 3), 0f);
        gen.Model = "adder";
        doc.Remove(gone);

        var path = Path.Combine(TempDir(), "harbour_props.ymap");
        File.WriteAllBytes(path, doc.Save());
        Assert.False(doc.Modified);
        // A unit cube round the crate (turned a quarter, so the same box), a cube of 3.5 round the
        // car generator (half its 5 m length plus 1); streaming adds 500 (LOD) and 100 (car).
        Assert.Equal(new Vector3(-2.5f, -1.5f, -0.5f), doc.EntitiesMin);
        Assert.Equal(new Vector3(10.5f, 20.5f, 6.5f), doc.EntitiesMax);
        Assert.Equal(-490.5f, doc.StreamingMin.X, 3);
        Assert.Equal(505.5f, doc.StreamingMax.Z, 3);

        var back = MapDocument.LoadFile(path);
        var e = Assert.Single(back.Entities);
        Assert.Equal("prop_crate_01", e.Archetype);
        Assert.Equal(MapDocument.Hash("prop_crate_01"), e.ArchetypeHash);
        Assert.Equal(new Vector3(10, 20, 5), e.Position);
        Assert.Equal(500f, e.LodDist);
        // The file keeps the conjugate; the document shows the rotation that was placed.
        Assert.True(MathF.Abs(Quaternion.Dot(turn, e.Rotation)) > 0.9999f);
        var g = Assert.Single(back.CarGens);
        Assert.Equal("adder", g.Model);
        Assert.Equal(new Vector3(1, 2, 3), g.Position);
    }

    [Fact]
    public void MovedEntitySavesAMapThatTheGameReadersRead()
    {
        var doc = MapDocument.New("quay");
        doc.Add("prop_crate_01", new Vector3(1, 2, 3), Quaternion.Identity, Vector3.One);
        doc.AddCarGen(new Vector3(4, 5, 6), 0f).Model = "adder";
        doc.OccluderBoxes.Add(new MapOccluderBox { Center = new Vector3(8, 0, 0) });
        var back = MapDocument.Load(doc.Save(), "quay.ymap");
        back.Entities[0].Position = new Vector3(7, 8, 9);

        var (_, c) = ResourceFile.Read(back.Save());
        var map = new YmapReader().Read(c);
        Assert.Equal(new Vector3(7, 8, 9), Assert.Single(map.Entities).Position);
        Assert.Equal(new Vector3(4, 5, 6), Assert.Single(map.CarGenerators).Position);
        Assert.Equal(new Vector3(8, 0, 0), Assert.Single(new OccluderFile().ReadOccluders(c).Boxes).Center);
    }

    [Fact]
    public void NameOrHashTakesOnlyEightHexDigitsAsARawHash()
    {
        Assert.Equal(0xB779A091u, MapDocument.NameOrHash("adder"));
        Assert.Equal(0xB779A091u, MapDocument.NameOrHash("0xB779A091"));
        Assert.Equal(0xB779A091u, MapDocument.NameOrHash(" B779A091 "));
        Assert.Equal(MapDocument.Hash("b779a09"), MapDocument.NameOrHash("B779A09"));
        Assert.Equal(0u, MapDocument.NameOrHash(null));
    }

    [Fact]
    public void OccluderOverTheBlockLimitIsSplitAndEmptyMapHasZeroExtents()
    {
        var doc = MapDocument.New("occ");
        Assert.NotEmpty(doc.Save());
        Assert.Equal(Vector3.Zero, doc.EntitiesMin);
        Assert.Equal(Vector3.Zero, doc.StreamingMax);

        // 100 separate triangles: 300 vertices, more than one block of 255 holds.
        var verts = new List<Vector3>();
        for (int i = 0; i < 300; i++) verts.Add(new Vector3(i, i % 3, 0));
        doc.OccludeModels.Add(new MapOccludeModel { Vertices = verts.ToArray(), Triangles = Enumerable.Range(0, 300).ToArray() });
        var path = Path.Combine(TempDir(), "occ.ymap");
        File.WriteAllBytes(path, doc.Save());
        Assert.Equal(2, doc.OccludeModels.Count);
        Assert.All(doc.OccludeModels, m => Assert.True(m.Vertices.Length <= 255));
        Assert.Equal(300, doc.OccludeModels.Sum(m => m.Triangles.Length));
        Assert.Equal(2, MapDocument.LoadFile(path).OccludeModels.Count);

        // A model with no whole triangle is dropped from the document.
        doc.OccludeModels.Add(new MapOccludeModel { Vertices = new[] { Vector3.Zero, Vector3.One }, Triangles = new[] { 0, 1 } });
        doc.Save();
        Assert.Equal(2, doc.OccludeModels.Count);
    }

    [Fact]
    public void MapFilesThatAreNotMapsAreRefused()
    {
        var dir = TempDir();
        var xml = Path.Combine(dir, "types.ymap.xml");
        File.WriteAllText(xml, "<CMapTypes><archetypes /></CMapTypes>");
        Assert.Throws<InvalidDataException>(() => MapDocument.LoadFile(xml));
    }

    [Fact]
    public void ExportedInteriorOpensEditsAndSavesAsAnMloDocument()
    {
        var scene = new Scene();
        scene.Gta.ResourceName = "shop_test";
        scene.Add("room_a", Primitives.Room(4, 4, 3), Vector3.Zero, GtaObjectType.MloRoom);
        scene.Add("room_b", Primitives.Room(4, 4, 3), new Vector3(4.2f, 0, 0), GtaObjectType.MloRoom);
        scene.Add("shell", Primitives.Box(9, 5, 3.2f), new Vector3(2.1f, 0, -0.1f), GtaObjectType.Model);
        var dir = TempDir();
        GtaExporter.Export(scene, dir, _ => null);
        var ytyp = File.ReadAllBytes(Path.Combine(dir, "shop_test", "stream", "mlo", "shop_test.ytyp"));
        uint mlo = MapDocument.Hash("shop_test");

        var doc = MloDocument.Load(ytyp, "shop_test.ytyp", mlo);
        Assert.Equal(new[] { "limbo", "room_a001", "room_b001" }, doc.Rooms.Select(r => r.Label));
        var turn = Quaternion.CreateFromAxisAngle(Vector3.UnitZ, 0.5f);
        var chair = doc.Add("Prop_Chair_01", new Vector3(4.5f, 0, 0.5f), turn, Vector3.One);
        Assert.Equal(2, chair.Room);                     // the room holding its position
        Assert.Equal(1, doc.Add("prop_bin", new Vector3(50, 0, 0), Quaternion.Identity, Vector3.One).Room);   // outside every room: room 1

        var back = MloDocument.Load(doc.Save(), "shop_test.ytyp", mlo);
        Assert.False(doc.Modified);
        var c = Assert.Single(back.Entities, e => e.Archetype == "prop_chair_01");
        Assert.Equal(2, c.Room);
        Assert.Equal(new Vector3(4.5f, 0, 0.5f), c.Position);
        Assert.True(MathF.Abs(Quaternion.Dot(turn, c.Rotation)) > 0.9999f);

        Assert.Throws<InvalidDataException>(() => MloDocument.Load(ytyp, "shop_test.ytyp", mlo + 1));
    }

    [Fact]
    public void GameFolderArchiveListsTheExportedMapAndImportsItsModel()
    {
        var scene = new Scene();
        scene.Gta.ResourceName = "dock_game";
        scene.Add("crate", Primitives.Box(1, 1, 1), new Vector3(2, 0, 0));
        var dir = TempDir();
        GtaExporter.Export(scene, dir, _ => null);
        // A game folder as the game lays it out: its executable and an unencrypted archive.
        var game = Path.Combine(dir, "game");
        Directory.CreateDirectory(Path.Combine(game, "x64"));
        File.WriteAllBytes(Path.Combine(game, "GTA5.exe"), []);
        var rpf = new RpfWriter();
        foreach (var f in Directory.GetFiles(Path.Combine(dir, "dock_game", "stream", "exterior")))
            rpf.AddFile(@"levels\gta5\" + Path.GetFileName(f), f);
        rpf.Write(Path.Combine(game, "x64", "dock_game.rpf"));

        var files = GameFiles.Open(game, null);
        var model = Assert.Single(files.Search("dock_game_ext"));
        Assert.Equal((".ydr", @"x64\dock_game.rpf\levels\gta5\dock_game_ext.ydr"), (model.Ext, model.Path));
        var index = MapWorldIndex.Build(files, null);
        var map = Assert.Single(index.Ymaps);
        Assert.Equal(("dock_game_exterior", 1), (map.Name, map.Entities));
        var entity = Assert.Single(index.Open(map).Entities);
        Assert.Equal("dock_game_ext", entity.Archetype);

        var found = files.FindModel(entity.ArchetypeHash)!;
        var mesh = files.ImportInMemory(found, entity.ArchetypeHash, Path.Combine(dir, "import"), new())!;
        Assert.Equal(12, Assert.Single(mesh.Meshes).Mesh.Faces.Count);
    }

    [Fact]
    public void EntityWithoutLodDistanceTakesItsArchetypesInTheWorldIndex()
    {
        var scene = new Scene();
        scene.Gta.ResourceName = "pier_game";
        scene.Add("crate", Primitives.Box(1, 1, 1), new Vector3(2, 0, 0));
        var dir = TempDir();
        GtaExporter.Export(scene, dir, _ => null);
        var stream = Path.Combine(dir, "pier_game", "stream", "exterior");
        var ymap = Path.Combine(stream, "pier_game_exterior.ymap");
        var doc = MapDocument.LoadFile(ymap);
        doc.Entities[0].LodDist = 0;                 // the placement leaves its distance to the archetype (500 m)
        File.WriteAllBytes(ymap, doc.Save());
        var game = Path.Combine(dir, "game");
        Directory.CreateDirectory(Path.Combine(game, "x64"));
        File.WriteAllBytes(Path.Combine(game, "GTA5.exe"), []);
        var rpf = new RpfWriter();
        foreach (var f in Directory.GetFiles(stream)) rpf.AddFile(@"levels\gta5\" + Path.GetFileName(f), f);
        rpf.Write(Path.Combine(game, "x64", "pier_game.rpf"));

        var files = GameFiles.Open(game, null);
        var index = new MloCatalog(MapWorldIndex.Build(files, null), files.ArchetypeMloNames)
            .BuildEntityIndex(files.ArchetypeLodDist, Path.Combine(dir, "world_entities.bin"));
        Assert.Equal(500f, Assert.Single(index.E).LodDist);
    }

    [Fact]
    public void GtxdYmtInTheArchiveChainsADictionaryToItsParents()
    {
        // A gtxd.ymt as the game stores it (RBF) with two child -> parent links:
        // vehshare_a -> vehshare -> vehshare_root.
        var rbf = new List<byte>(Encoding.ASCII.GetBytes("RBF0"));
        void Element(byte id, byte type, string name, bool first)
        {
            rbf.AddRange([id, type]);
            if (first) { rbf.AddRange([(byte)name.Length, 0]); rbf.AddRange(Encoding.ASCII.GetBytes(name)); }
            if (type == 0) rbf.AddRange(new byte[6]);
        }
        void Text(string text) { rbf.AddRange([(byte)text.Length, 0]); rbf.AddRange(Encoding.ASCII.GetBytes(text)); }
        Element(0, 0, "CMapParentTxds", true); Element(1, 0, "txdRelationships", true);
        foreach (var (parent, child, first) in new[] { ("vehshare", "vehshare_a", true), ("vehshare_root", "vehshare", false) })
        {
            Element(2, 0, "Item", first);
            Element(3, 0x60, "parent", first); Text(parent);
            Element(4, 0x60, "child", first); Text(child);
            rbf.AddRange([0xFF, 0xFF]);
        }
        rbf.AddRange([0xFF, 0xFF, 0xFF, 0xFF]);
        var game = TempDir();
        Directory.CreateDirectory(Path.Combine(game, "x64"));
        File.WriteAllBytes(Path.Combine(game, "GTA5.exe"), []);
        var rpf = new RpfWriter();
        rpf.Add(@"levels\gta5\gtxd.ymt", [.. rbf]);
        foreach (var name in new[] { "vehshare_a.ydr", "vehshare_a.ytd", "vehshare.ytd", "vehshare_root.ytd" })
            rpf.Add(@"levels\gta5\" + name, [0]);
        rpf.Write(Path.Combine(game, "x64", "vehicles.rpf"));

        var files = GameFiles.Open(game, null);
        files.BuildTypeIndex();
        var model = Assert.Single(files.Search("vehshare_a"));
        Assert.Equal(["vehshare_a", "vehshare", "vehshare_root"], files.TextureChainOf(model).Select(t => t.Name));
    }
}
