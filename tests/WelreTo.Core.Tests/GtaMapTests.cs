/*
 * These tests edit map (ymap) and interior (ytyp) documents, save them and read the bytes back,
 * both through the documents and through NodeRunner's YmapReader and OccluderFile. Game-shaped
 * inputs come from structure descriptions put into a MetaSchema (S and Schema) and XML converted
 * into a resource by YmapXml.Convert or YtypXml.Convert. OpenGame makes a game folder: an
 * executable plus one archive that a callback fills, opened through GameFiles. Several tests fill
 * that archive with what GtaExporter wrote for a Scene, so the world index, model search, texture
 * chains, entity index and distant lights are all read from an archive laid out like the game's.
 */
using System.Numerics;
using System.Text;
using NodeRunner.Data.FileSystem;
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
    /// <summary>
    /// A fresh GUID-named folder on each call, so tests never share output.
    /// </summary>
    static string TempDir()
    {
        var dir = Path.Combine(Path.GetTempPath(), "welreto_tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>A game folder as the game lays it out, its executable and one unencrypted archive holding what <paramref name="fill"/> adds, opened.</summary>
    internal static GameFiles OpenGame(string game, string archive, Action<RpfWriter> fill)
    {
        // The archive goes under x64, and the path that Search reports later starts there.
        Directory.CreateDirectory(Path.Combine(game, "x64"));
        File.WriteAllBytes(Path.Combine(game, "GTA5.exe"), []);
        var rpf = new RpfWriter();
        // fill must run before Write; whatever it adds after this point never reaches the archive
        // file.
        fill(rpf);
        rpf.Write(Path.Combine(game, "x64", archive));
        return GameFiles.Open(game, null);
    }

    [Fact]
    public void MapDocumentEditedSavedAndOpenedAgain()
    {
        // The document name drops the .ymap extension and is lowercased: "Harbour_Props.ymap"
        // becomes "harbour_props".
        var doc = MapDocument.New("Harbour_Props.ymap");
        Assert.Equal("harbour_props", doc.Name);
        var turn = Quaternion.CreateFromAxisAngle(Vector3.UnitZ, MathF.PI / 2);
        doc.Add("Prop_Crate_01", new Vector3(10, 20, 5), turn, Vector3.One, lodDist: 500f);
        var gone = doc.Add("prop_bin_01", new Vector3(-4, 0, 0), Quaternion.Identity, Vector3.One);
        var gen = doc.AddCarGen(new Vector3(1, 2, 3), 0f);
        gen.Model = "adder";
        // The bin is removed before the save, so only the crate is written.
        doc.Remove(gone);

        var path = Path.Combine(TempDir(), "harbour_props.ymap");
        File.WriteAllBytes(path, doc.Save());
        // Saving clears Modified.
        Assert.False(doc.Modified);
        // A unit cube round the crate (turned a quarter, so the same box), a cube of 3.5 round the
        // car generator (half its 5 m length plus 1); streaming adds 500 (LOD) and 100 (car).
        Assert.Equal(new Vector3(-2.5f, -1.5f, -0.5f), doc.EntitiesMin);
        Assert.Equal(new Vector3(10.5f, 20.5f, 6.5f), doc.EntitiesMax);
        // The crate's minimum X is 9.5 − 500 = −490.5 and the car's is −2.5 − 100 = −102.5, so the
        // crate sets the minimum; its maximum Z is 5.5 + 500 = 505.5 against the car's 6.5 + 100 =
        // 106.5.
        Assert.Equal(-490.5f, doc.StreamingMin.X, 3);
        Assert.Equal(505.5f, doc.StreamingMax.Z, 3);

        var back = MapDocument.LoadFile(path);
        var e = Assert.Single(back.Entities);
        // The archetype name comes back lowercased, and its hash is the hash of the lowercased
        // name.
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
        // Loading from bytes with a file name, then moving the entity, leaves the car generator
        // and occluder box as they were loaded.
        var back = MapDocument.Load(doc.Save(), "quay.ymap");
        back.Entities[0].Position = new Vector3(7, 8, 9);

        // ResourceFile.Read splits the header from the content; the game readers work on the
        // content only.
        var (_, c) = ResourceFile.Read(back.Save());
        var map = new YmapReader().Read(c);
        Assert.Equal(new Vector3(7, 8, 9), Assert.Single(map.Entities).Position);
        Assert.Equal(new Vector3(4, 5, 6), Assert.Single(map.CarGenerators).Position);
        // The occluder box is read from the same content by a separate reader.
        Assert.Equal(new Vector3(8, 0, 0), Assert.Single(new OccluderFile().ReadOccluders(c).Boxes).Center);
    }

    // Structure descriptions as a game file carries them: names hashed case and all; an array's item
    // described in front of it.
    const byte Struct = 0x05, Ptr = 0x07, Byte = 0x11, UShort = 0x13, UInt = 0x15, Float = 0x21, V3 = 0x33, V4 = 0x34, Text = 0x44, Hash = 0x4A, Arr = 0x52;
    /// <summary>
    /// A Jenkins one-at-a-time hash over each character's low byte, with no lowercasing, so names
    /// are hashed case and all.
    /// </summary>
    static uint H(string s) { uint h = 0; foreach (var c in s) { h += (byte)c; h += h << 10; h ^= h >> 6; } h += h << 3; h ^= h >> 11; return h + (h << 15); }
    /// <summary>
    /// Builds a 32-byte structure header (name hash at 0, size at 24) and 16-byte entries, each
    /// holding a name hash, an offset, a type, a zero byte, a 16-bit index and a reference hash (0
    /// when there is none).
    /// </summary>
    static MetaDocument.StructureInfo S(string name, int size, params (string F, int At, byte T, byte Items, string? Ref)[] fields)
    {
        var info = new byte[32];
        BitConverter.GetBytes(H(name)).CopyTo(info, 0);
        BitConverter.GetBytes(size).CopyTo(info, 24);
        var e = new List<byte>();
        void Add(uint f, int at, byte t, int index, string? r) => e.AddRange([.. BitConverter.GetBytes(f), .. BitConverter.GetBytes(at), t, 0, .. BitConverter.GetBytes((short)index), .. BitConverter.GetBytes(r == null ? 0u : H(r))]);
        foreach (var f in fields)
        {
            // An array's item entry, named 0x100, goes in first and carries the array's item type
            // and reference.
            if (f.T == Arr) Add(0x100, 0, f.Items, -1, f.Ref);
            // An array entry's index points at that item entry, e.Count / 16 − 1; e.g. an array as
            // the first field gives 16/16 − 1 = 0. Other entries get −1.
            Add(H(f.F), f.At, f.T, f.T == Arr ? e.Count / 16 - 1 : -1, f.T == Arr ? null : f.Ref);
        }
        return new(info, e.ToArray());
    }
    /// <summary>
    /// All the structures go into one MetaDocument, and that document is added to a new schema.
    /// </summary>
    static MetaSchema Schema(params MetaDocument.StructureInfo[] structures)
    {
        var d = new MetaDocument();
        d.Structures.AddRange(structures);
        var schema = new MetaSchema();
        schema.Add(d);
        return schema;
    }

    /// <summary>A game map as NodeRunner.Data.Native builds it: a prop, an interior instance, a timecycle
    /// modifier, a LOD light and a distant light.</summary>
    static byte[] LitGameMap(string prop)
    {
        (string, int, byte, byte, string?)[] entity = [("archetypeName", 8, Hash, 0, null), ("position", 32, V3, 0, null), ("rotation", 48, V4, 0, null),
            ("scaleXY", 64, Float, 0, null), ("scaleZ", 68, Float, 0, null), ("lodDist", 76, Float, 0, null)];
        var schema = Schema(
            S("CMapData", 512, ("name", 8, Hash, 0, null), ("entities", 96, Arr, Ptr, null), ("timeCycleModifiers", 224, Arr, Struct, "CTimeCycleModifier"),
                ("LODLightsSOA", 256, Struct, 0, "CLODLight"), ("DistantLODLightsSOA", 392, Struct, 0, "CDistantLODLight")),
            S("CEntityDef", 128, entity),
            S("CMloInstanceDef", 160, [.. entity, ("groupId", 128, UInt, 0, null), ("floorId", 132, UInt, 0, null),
                ("defaultEntitySets", 136, Arr, Hash, null), ("numExitPortals", 152, UInt, 0, null), ("MLOInstflags", 156, UInt, 0, null)]),
            S("CTimeCycleModifier", 64, ("name", 8, Hash, 0, null), ("minExtents", 16, V3, 0, null), ("maxExtents", 32, V3, 0, null),
                ("percentage", 48, Float, 0, null), ("range", 52, Float, 0, null), ("startHour", 56, UInt, 0, null), ("endHour", 60, UInt, 0, null)),
            S("VECTOR3", 12, ("x", 0, Float, 0, null), ("y", 4, Float, 0, null), ("z", 8, Float, 0, null)),
            S("CLODLight", 136, ("direction", 8, Arr, Struct, "VECTOR3"), ("falloff", 24, Arr, Float, null), ("falloffExponent", 40, Arr, Float, null),
                ("timeAndStateFlags", 56, Arr, UInt, null), ("hash", 72, Arr, UInt, null), ("coneInnerAngle", 88, Arr, Byte, null),
                ("coneOuterAngleOrCapExt", 104, Arr, Byte, null), ("coronaIntensity", 120, Arr, Byte, null)),
            S("CDistantLODLight", 48, ("position", 8, Arr, Struct, "VECTOR3"), ("RGBI", 24, Arr, UInt, null),
                ("numStreetLights", 40, UShort, 0, null), ("category", 42, UShort, 0, null)));
        // One vector, (1, 2, 9), serves as both the LOD light's direction and the distant light's
        // position.
        const string v3 = "<Item><x value=\"1\"/><y value=\"2\"/><z value=\"9\"/></Item>";
        var xml = $"""
            <CMapData><name>lit_game</name><entities>
              <Item type="CEntityDef"><archetypeName>{prop}</archetypeName><position x="1" y="2" z="0"/><rotation x="0" y="0" z="0" w="1"/><scaleXY value="1"/><scaleZ value="1"/><lodDist value="100"/></Item>
              <Item type="CMloInstanceDef"><archetypeName>lit_shop</archetypeName><position x="20" y="0" z="0"/><rotation x="0" y="0" z="0" w="1"/><scaleXY value="1"/><scaleZ value="1"/><lodDist value="150"/>
                <groupId value="3"/><floorId value="2"/><defaultEntitySets><Item>lit_set</Item></defaultEntitySets><numExitPortals value="1"/><MLOInstflags value="5"/></Item>
            </entities>
            <timeCycleModifiers><Item><name>lit_dark</name><minExtents x="-5" y="-5" z="-5"/><maxExtents x="5" y="5" z="5"/><percentage value="80"/><range value="20"/><startHour value="6"/><endHour value="20"/></Item></timeCycleModifiers>
            <LODLightsSOA><direction>{v3}</direction><falloff>4</falloff><falloffExponent>8</falloffExponent><timeAndStateFlags>7</timeAndStateFlags><hash>99</hash>
              <coneInnerAngle>10</coneInnerAngle><coneOuterAngleOrCapExt>20</coneOuterAngleOrCapExt><coronaIntensity>30</coronaIntensity></LODLightsSOA>
            <DistantLODLightsSOA><position>{v3}</position><RGBI>4278255360</RGBI><numStreetLights value="1"/><category value="2"/></DistantLODLightsSOA></CMapData>
            """;
        // The converter is given a resolver that returns null for every name it asks about.
        return YmapXml.Convert(new XmlExport("lit_game.ymap.xml", xml, _ => null!), schema);
    }

    [Fact]
    public void GameMapWithAPropMovedKeepsItsLightsTimecycleModifierAndInterior()
    {
        var ymap = LitGameMap("prop_crate_01");
        var doc = MapDocument.Load(ymap, "lit_game.ymap");
        doc.Entities[0].Position = new Vector3(5, 6, 7);
        var saved = doc.Save();

        var (h0, c0) = ResourceFile.Read(ymap);
        var (h1, c1) = ResourceFile.Read(saved);
        var (before, after) = (new YmapReader().Read(c0), new YmapReader().Read(c1));
        Assert.Equal(new Vector3(5, 6, 7), after.Entities[0].Position);
        Assert.Equal(new Vector3(1, 2, 9), Assert.Single(after.LodLights).Direction);
        // Equal compares the light lists element by element, so every field of both light kinds
        // must survive the save of a moved prop.
        Assert.Equal(before.LodLights, after.LodLights);
        Assert.Single(after.DistantLights);
        Assert.Equal(before.DistantLights, after.DistantLights);
        Assert.Equal(before.TimecycleModifiers, after.TimecycleModifiers);
        Assert.NotEmpty(after.TimecycleModifiers);
        // The interior instance keeps the fields the editor does not model (group, floor, entity sets, portals, flags).
        string Instance(byte[] c, ResourceHeader h) => System.Xml.Linq.XElement.Parse(YmapXml.Export("lit_game", c, h, _ => null!).Text)
            .Element("entities")!.Elements("Item").Last().ToString();
        Assert.Contains("<groupId value=\"3\"", Instance(c1, h1));
        Assert.Equal(Instance(c0, h0), Instance(c1, h1));
    }

    [Fact]
    public void GameInteriorSavedKeepsItsEntitysLightExtensionAndRoomFields()
    {
        var schema = Schema(
            S("CMapTypes", 80, ("archetypes", 0x18, Arr, Ptr, null), ("name", 0x28, Hash, 0, null)),
            S("CMloArchetypeDef", 240, ("name", 0x58, Hash, 0, null), ("entities", 0x98, Arr, Ptr, null), ("rooms", 0xA8, Arr, Struct, "CMloRoomDef")),
            S("CMloRoomDef", 0x70, ("name", 8, Text, 0, null), ("blend", 0x40, Float, 0, null), ("attachedObjects", 0x60, Arr, UInt, null)),
            S("CEntityDef", 128, ("archetypeName", 8, Hash, 0, null), ("position", 32, V3, 0, null), ("rotation", 48, V4, 0, null), ("extensions", 96, Arr, Ptr, null)),
            S("CExtensionDefLightEffect", 48, ("name", 8, Hash, 0, null), ("instances", 32, Arr, Struct, "CLightAttrDef")),
            S("CLightAttrDef", 32, ("posn", 0, V3, 0, null), ("intensity", 16, Float, 0, null)));
        const string xml = """
            <CMapTypes><name>lit_types</name><archetypes><Item type="CMloArchetypeDef"><name>lit_shop</name><entities>
              <Item type="CEntityDef"><archetypeName>prop_lamp_01</archetypeName><position x="1" y="0" z="2"/><rotation x="0" y="0" z="0" w="1"/>
                <extensions><Item type="CExtensionDefLightEffect"><name>lamp_fx</name><instances><Item><posn x="0" y="0" z="1"/><intensity value="7.5"/></Item></instances></Item></extensions></Item>
            </entities><rooms><Item><name>limbo</name></Item><Item><name>main</name><blend value="0.5"/><attachedObjects>0</attachedObjects></Item></rooms></Item></archetypes></CMapTypes>
            """;
        // Converts the XML into a binary ytyp with the schema described just above.
        var ytyp = YtypXml.Convert(new XmlExport("lit_types.ytyp.xml", xml, _ => null!), schema);
        uint shop = MapDocument.Hash("lit_shop");
        // The interior archetype is picked by the hash of its name.
        var doc = MloDocument.Load(ytyp, "lit_types.ytyp", shop);
        doc.Entities[0].Position = new Vector3(2, 0, 2);
        doc.Add("prop_chair_01", new Vector3(3, 0, 0), Quaternion.Identity, Vector3.One);
        var saved = doc.Save();

        var back = MloDocument.Load(saved, "lit_types.ytyp", shop);
        Assert.Equal(new Vector3(2, 0, 2), back.Entities[0].Position);
        // Extensions stay XML nodes, so the light effect and its intensity come back as attributes
        // and node values.
        var light = (System.Xml.XmlNode)Assert.Single(back.Mlo.entities![0].Extensions!);
        Assert.Equal("CExtensionDefLightEffect", light.Attributes!["type"]!.Value);
        Assert.Equal("7.5", light.SelectSingleNode("instances/Item/intensity/@value")!.Value);
        // The added chair gets an empty extensions list.
        Assert.Empty(back.Mlo.entities![1].Extensions!);
        var (header, content) = ResourceFile.Read(saved);
        // A room field the test never touched, blend, is still in the saved file.
        Assert.Contains("<blend value=\"0.5\"", YtypXml.Export("lit_types.ytyp", content, header, _ => null!).Text);
    }

    [Fact]
    public void NameOrHashTakesOnlyEightHexDigitsAsARawHash()
    {
        // A plain name is hashed, and "adder" gives 0xB779A091.
        Assert.Equal(0xB779A091u, MapDocument.NameOrHash("adder"));
        Assert.Equal(0xB779A091u, MapDocument.NameOrHash("0xB779A091"));
        // An "0x" prefix or surrounding spaces still leave eight hex digits, which are taken as
        // the hash itself.
        Assert.Equal(0xB779A091u, MapDocument.NameOrHash(" B779A091 "));
        // Seven hex digits are not a raw hash, so they are hashed as the lowercased name
        // "b779a09".
        Assert.Equal(MapDocument.Hash("b779a09"), MapDocument.NameOrHash("B779A09"));
        Assert.Equal(0u, MapDocument.NameOrHash(null));
    }

    [Fact]
    public void OccluderOverTheBlockLimitIsSplitAndEmptyMapHasZeroExtents()
    {
        // An empty map still saves to bytes, and its extents stay at zero.
        var doc = MapDocument.New("occ");
        Assert.NotEmpty(doc.Save());
        Assert.Equal(Vector3.Zero, doc.EntitiesMin);
        Assert.Equal(Vector3.Zero, doc.StreamingMax);

        // 100 separate triangles: 300 vertices, more than one block of 255 holds.
        var verts = new List<Vector3>();
        // Triangles 0 to 299 give 100 triangles, each with its own three vertices, 300 vertices in
        // all.
        for (int i = 0; i < 300; i++) verts.Add(new Vector3(i, i % 3, 0));
        doc.OccludeModels.Add(new MapOccludeModel { Vertices = verts.ToArray(), Triangles = Enumerable.Range(0, 300).ToArray() });
        var path = Path.Combine(TempDir(), "occ.ymap");
        File.WriteAllBytes(path, doc.Save());
        // The save splits the model in the document itself, into two models of at most 255
        // vertices each, with all 300 indices kept across them.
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
        // A .ymap.xml whose root is CMapTypes is refused with InvalidDataException instead of
        // being loaded as a map.
        File.WriteAllText(xml, "<CMapTypes><archetypes /></CMapTypes>");
        Assert.Throws<InvalidDataException>(() => MapDocument.LoadFile(xml));
    }

    [Fact]
    public void ExportedInteriorOpensEditsAndSavesAsAnMloDocument()
    {
        var scene = new Scene();
        scene.Gta.ResourceName = "shop_test";
        // Two rooms 4.2 apart inside one shell model; the exporter writes the interior into
        // shop_test/stream/mlo.
        scene.Add("room_a", Primitives.Room(4, 4, 3), Vector3.Zero, GtaObjectType.MloRoom);
        scene.Add("room_b", Primitives.Room(4, 4, 3), new Vector3(4.2f, 0, 0), GtaObjectType.MloRoom);
        scene.Add("shell", Primitives.Box(9, 5, 3.2f), new Vector3(2.1f, 0, -0.1f), GtaObjectType.Model);
        var dir = TempDir();
        GtaExporter.Export(scene, dir, _ => null);
        var ytyp = File.ReadAllBytes(Path.Combine(dir, "shop_test", "stream", "mlo", "shop_test.ytyp"));
        uint mlo = MapDocument.Hash("shop_test");

        var doc = MloDocument.Load(ytyp, "shop_test.ytyp", mlo);
        // Room 0 is limbo, then the exported rooms in order, each labelled with a 001 suffix.
        Assert.Equal(new[] { "limbo", "room_a001", "room_b001" }, doc.Rooms.Select(r => r.Label));
        var turn = Quaternion.CreateFromAxisAngle(Vector3.UnitZ, 0.5f);
        var chair = doc.Add("Prop_Chair_01", new Vector3(4.5f, 0, 0.5f), turn, Vector3.One);
        // Placing an entity picks its room from its position: x = 4.5 falls in room_b001, index 2.
        Assert.Equal(2, chair.Room);                     // the room holding its position
        Assert.Equal(1, doc.Add("prop_bin", new Vector3(50, 0, 0), Quaternion.Identity, Vector3.One).Room);   // outside every room: room 1

        var back = MloDocument.Load(doc.Save(), "shop_test.ytyp", mlo);
        // Saving clears Modified, as it does for maps.
        Assert.False(doc.Modified);
        var c = Assert.Single(back.Entities, e => e.Archetype == "prop_chair_01");
        Assert.Equal(2, c.Room);
        Assert.Equal(new Vector3(4.5f, 0, 0.5f), c.Position);
        Assert.True(MathF.Abs(Quaternion.Dot(turn, c.Rotation)) > 0.9999f);

        // Asking for an archetype hash the file does not hold throws InvalidDataException.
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
        var files = OpenGame(Path.Combine(dir, "game"), "dock_game.rpf", rpf =>
        {
            // Every exported exterior file goes into the archive under levels\gta5.
            foreach (var f in Directory.GetFiles(Path.Combine(dir, "dock_game", "stream", "exterior")))
                rpf.AddFile(@"levels\gta5\" + Path.GetFileName(f), f);
        });
        // Search finds the exported model by name and reports its extension and its path through
        // the archive.
        var model = Assert.Single(files.Search("dock_game_ext"));
        Assert.Equal((".ydr", @"x64\dock_game.rpf\levels\gta5\dock_game_ext.ydr"), (model.Ext, model.Path));
        var index = MapWorldIndex.Build(files, null);
        var map = Assert.Single(index.Ymaps);
        // The index lists the one exported map with its single entity.
        Assert.Equal(("dock_game_exterior", 1), (map.Name, map.Entities));
        var entity = Assert.Single(index.Open(map).Entities);
        Assert.Equal("dock_game_ext", entity.Archetype);

        var found = files.FindModel(entity.ArchetypeHash)!;
        var mesh = files.ImportInMemory(found, entity.ArchetypeHash, Path.Combine(dir, "import"), new())!;
        // A 1×1×1 box has 6 sides of 2 triangles each, so 12 faces.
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
        var files = OpenGame(Path.Combine(dir, "game"), "pier_game.rpf", rpf =>
        {
            foreach (var f in Directory.GetFiles(stream)) rpf.AddFile(@"levels\gta5\" + Path.GetFileName(f), f);
        });
        // The entity index is built from the world index and the archive's MLO names, given the
        // archetype LOD distances and a cache file path.
        var index = new MloCatalog(MapWorldIndex.Build(files, null), files.ArchetypeMloNames)
            .BuildEntityIndex(files.ArchetypeLodDist, Path.Combine(dir, "world_entities.bin"));
        Assert.Equal(500f, Assert.Single(index.E).LodDist);
    }

    [Fact]
    public void WorldIndexDrawsBothLodChildrenInPlaceOfTheirParent()
    {
        // The world index's cache as Build reads it: one parent whose child distance hands over to
        // its two children.
        var cache = Path.Combine(TempDir(), "world_entities.bin");
        // The cache as written here: the 0x45574D50 header word, the 4, an empty string, one file
        // named "town", then its three rows.
        using (var w = new BinaryWriter(File.Create(cache)))
        {
            w.Write(0x45574D50); w.Write(4); w.Write(""); w.Write(1); w.Write("town"); w.Write(3);
            for (int row = 0; row < 3; row++)
            {
                w.Write(0u); w.Write(row * 10f); w.Write(0f); w.Write(0f);                  // archetype, position
                w.Write(0f); w.Write(0f); w.Write(0f); w.Write(1f); w.Write(1f); w.Write(1f); // rotation, scales
                w.Write(500f); w.Write(row == 0 ? 200f : 0f);                               // lod, child lod distance
                // The last fields give each row its index, with −1 for row 0 and 0 for the two
                // rows after it.
                w.Write((byte)(row == 0 ? 2 : 0)); w.Write(false); w.Write(0); w.Write(row); w.Write(row == 0 ? -1 : 0);
            }
        }
        // Build is handed only the cache path and null for the others, so the three rows come from
        // the file written above.
        var world = WorldEntities.Build(null!, null, cache, "");
        // Rows 1 and 2 are selected instead of row 0, because the origin lies within the parent's
        // 200 child distance.
        Assert.Equal([1, 2], world.Select(Vector3.Zero, 1f));
    }

    [Fact]
    public void GtxdYmtInTheArchiveChainsADictionaryToItsParents()
    {
        // A gtxd.ymt as the game stores it (RBF) with two child -> parent links:
        // vehshare_a -> vehshare -> vehshare_root.
        var rbf = new List<byte>(Encoding.ASCII.GetBytes("RBF0"));
        // Writes an element's id and type; its name, with a length, is written only on the id's
        // first use, and type 0 elements add six zero bytes.
        void Element(byte id, byte type, string name, bool first)
        {
            rbf.AddRange([id, type]);
            if (first) { rbf.AddRange([(byte)name.Length, 0]); rbf.AddRange(Encoding.ASCII.GetBytes(name)); }
            if (type == 0) rbf.AddRange(new byte[6]);
        }
        // Text values carry a 2-byte length followed by the characters.
        void Text(string text) { rbf.AddRange([(byte)text.Length, 0]); rbf.AddRange(Encoding.ASCII.GetBytes(text)); }
        Element(0, 0, "CMapParentTxds", true); Element(1, 0, "txdRelationships", true);
        // Only the first Item writes its element names; the second reuses ids 2 to 4.
        foreach (var (parent, child, first) in new[] { ("vehshare", "vehshare_a", true), ("vehshare_root", "vehshare", false) })
        {
            Element(2, 0, "Item", first);
            Element(3, 0x60, "parent", first); Text(parent);
            Element(4, 0x60, "child", first); Text(child);
            rbf.AddRange([0xFF, 0xFF]);
        }
        // Four more 0xFF bytes come after the items and end the buffer.
        rbf.AddRange([0xFF, 0xFF, 0xFF, 0xFF]);
        var files = OpenGame(TempDir(), "vehicles.rpf", rpf =>
        {
            rpf.Add(@"levels\gta5\gtxd.ymt", [.. rbf]);
            foreach (var name in new[] { "vehshare_a.ydr", "vehshare_a.ytd", "vehshare.ytd", "vehshare_root.ytd" })
                rpf.Add(@"levels\gta5\" + name, [0]);
        });
        files.BuildTypeIndex();
        var model = Assert.Single(files.Search("vehshare_a"));
        // The chain starts at the model's own dictionary and follows the two links upward:
        // vehshare_a, vehshare, vehshare_root.
        Assert.Equal(["vehshare_a", "vehshare", "vehshare_root"], files.TextureChainOf(model).Select(t => t.Name));
    }

    [Fact]
    public void NightLightsComeFromTheGamesDistantAndLodLightMaps()
    {
        // Two lamps: a spot burning at night, pointing down with a cone, and a point lamp of the evening only.
        const uint night = 0xF0003F, evening = 0xFC0000, spot = 2u << 26;
        string Vecs(params Vector3[] v) => string.Concat(v.Select(p => $"<Item><x value=\"{p.X}\"/><y value=\"{p.Y}\"/><z value=\"{p.Z}\"/></Item>"));
        var maps = new Dictionary<string, string>
        {
            ["town_distantlights"] = $"<CMapData><name>town_distantlights</name><LODLightsSOA/><DistantLODLightsSOA><position>{Vecs(new(-10, 0, 6), new(10, 0, 4))}</position>" +
                "<RGBI>4290806015 2160132095</RGBI></DistantLODLightsSOA></CMapData>",
            ["town_lodlights"] = $"<CMapData><name>town_lodlights</name><parent>town_distantlights</parent><DistantLODLightsSOA/><LODLightsSOA>" +
                $"<direction>{Vecs(-Vector3.UnitZ, Vector3.Zero)}</direction><falloff>15 10</falloff><falloffExponent>8 8</falloffExponent>" +
                $"<timeAndStateFlags>{night | spot} {evening}</timeAndStateFlags><hash>1 2</hash><coneInnerAngle>40 0</coneInnerAngle>" +
                "<coneOuterAngleOrCapExt>64 0</coneOuterAngleOrCapExt><coronaIntensity>100 60</coronaIntensity></LODLightsSOA></CMapData>",
        };
        // The structures as the game's light maps describe them, at the offsets YmapReader reads.
        const byte Struct = 0x05, UByte = 0x11, UInt = 0x15, Float = 0x21, Hash = 0x4A, Array = 0x52;
        // The same hash as H, except that it adds each whole char instead of its low byte, which
        // gives the same result for ASCII names.
        static uint Lit(string t) { uint h = 0; foreach (var c in t) { h += c; h += h << 10; h ^= h >> 6; } h += h << 3; h ^= h >> 11; return h + (h << 15); }
        static MetaDocument.StructureInfo S(string name, int size, params (string Name, int At, byte Type, byte Items, string? Ref)[] fields)
        {
            var info = new byte[32];
            BitConverter.TryWriteBytes(info, Lit(name));
            BitConverter.TryWriteBytes(info.AsSpan(24), size);
            var e = new List<byte>();
            void Entry(uint n, int at, byte type, int index, string? r) =>
                e.AddRange([.. BitConverter.GetBytes(n), .. BitConverter.GetBytes(at), type, 0, .. BitConverter.GetBytes((short)index), .. BitConverter.GetBytes(r == null ? 0 : Lit(r))]);
            foreach (var f in fields)
            {
                // An array's items are described by the entry before it.
                if (f.Type == Array) Entry(0x100, 0, f.Items, -1, f.Ref);
                // The same index rule as in S: an array entry points at the item entry written
                // just before it.
                Entry(Lit(f.Name), f.At, f.Type, f.Type == Array ? e.Count / 16 - 1 : -1, f.Type == Array ? null : f.Ref);
            }
            return new(info, e.ToArray());
        }
        var doc = new MetaDocument();
        doc.Structures.AddRange([
            S("CMapData", 512, ("name", 8, Hash, 0, null), ("parent", 12, Hash, 0, null), ("LODLightsSOA", 256, Struct, 0, "CLODLight"),
                ("DistantLODLightsSOA", 392, Struct, 0, "CDistantLODLight")),
            S("CLODLight", 136, ("direction", 8, Array, Struct, "VECTOR3"), ("falloff", 24, Array, Float, null), ("falloffExponent", 40, Array, Float, null),
                ("timeAndStateFlags", 56, Array, UInt, null), ("hash", 72, Array, UInt, null), ("coneInnerAngle", 88, Array, UByte, null),
                ("coneOuterAngleOrCapExt", 104, Array, UByte, null), ("coronaIntensity", 120, Array, UByte, null)),
            S("CDistantLODLight", 48, ("position", 8, Array, Struct, "VECTOR3"), ("RGBI", 24, Array, UInt, null)),
            S("VECTOR3", 12, ("x", 0, Float, 0, null), ("y", 4, Float, 0, null), ("z", 8, Float, 0, null)),
        ]);
        var schema = new MetaSchema();
        schema.Add(doc);

        var files = OpenGame(TempDir(), "town.rpf", rpf =>
        {
            foreach (var (name, xml) in maps)
                rpf.Add(@"levels\gta5\" + name + ".ymap", YmapXml.Convert(new(name + ".ymap.xml", xml, _ => null!), schema));
        });

        // Two distant lights come from one distant-lights map, and the child LOD-light map, which
        // names it as its parent, supplies two detailed lamps.
        var lights = DistantLights.Load(MapWorldIndex.Build(files, null));
        Assert.Equal((2, 1, 2), (lights.Positions.Length, lights.Files, lights.Detailed));
        Assert.Equal((new Vector3(-10, 0, 6), 4290806015u), (lights.Positions[0], lights.Colours[0]));
        var (cone, point) = (lights.Lamps[0], lights.Lamps[1]);
        Assert.Equal((night, evening, 15f), (cone.Hours, point.Hours, cone.Reach));
        Assert.Equal(-Vector3.UnitZ, cone.Direction);
        // The outer cone byte 64 becomes cos(64π/255).
        Assert.Equal(MathF.Cos(64 * MathF.PI / 255), cone.CosOuter, 5);
        // A lamp whose cone bytes are 0 gets −2.
        Assert.Equal(-2, point.CosOuter);
    }
}
