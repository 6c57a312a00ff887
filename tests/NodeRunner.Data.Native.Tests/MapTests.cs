/*
 * Round-trips map, types and occluder files through their converters, readers and writers, with
 * structure descriptions from MetaSchemas in place of game files. XML is converted to resource
 * bytes, ResourceFile.Read splits those bytes into header and content, and the readers work on the
 * content alone. An entity is then moved with SetPlacement, written back over the original content
 * and read again. Exporting the unedited content to XML and converting that XML must give back
 * byte-identical files. Each class also checks that the wrong root or a too-short buffer raises
 * InvalidDataException.
 */
using System.Numerics;
using NodeRunner.Data.FileSystem;
using NodeRunner.Data.Hashing;
using NodeRunner.Data.Maps;
using NodeRunner.Data.Native.Maps;
using NodeRunner.Data.Native.Resources;

namespace NodeRunner.Data.Native.Tests;

public class MapTests
{
    /// <summary>
    /// Only fields the Map schema describes appear here; name and archetypeName are read back as
    /// Joaat hashes, which is why the assertions compare against Joaat.Hash.
    /// </summary>
    private const string Ymap = """
        <CMapData>
          <name>test_map</name>
          <flags value="2" />
          <entities>
            <Item type="CEntityDef">
              <archetypeName>prop_bench</archetypeName>
              <position x="1" y="2" z="3" />
              <rotation x="0" y="0" z="0" w="1" />
              <scaleXY value="1" />
              <scaleZ value="1" />
              <parentIndex value="-1" />
              <lodDist value="100" />
            </Item>
          </entities>
        </CMapData>
        """;

    [Fact]
    public void Ymap_ConvertedMapReadsWritesAndExportsBack()
    {
        // The map XML names no side file, so the file lookup passed to XmlExport just returns
        // null.
        var ymap = YmapXml.Convert(new XmlExport("test_map.ymap.xml", Ymap, _ => null!), MetaSchemas.Map());
        var (header, content) = ResourceFile.Read(ymap);

        // The reader takes the content part only, never the whole resource file with its header.
        var map = new YmapReader().Read(content);
        var bench = Assert.Single(map.Entities);
        Assert.Equal((Joaat.Hash("test_map"), 2u), (map.NameHash, map.Flags));
        Assert.Equal((Joaat.Hash("prop_bench"), new Vector3(1, 2, 3), 100f), (bench.ArchetypeHash, bench.Position, bench.LodDistance));

        bench.SetPlacement(new Vector3(5, 6, 7), Quaternion.Identity, Vector3.One);
        // The extents are given explicitly rather than derived from the entity: streaming min and
        // max are uniform -95 and 105, and both entity extents are the moved position (5, 6, 7).
        var extents = new MapExtents(new(-95), new(105), new(5, 6, 7), new(5, 6, 7));
        // The writer starts from the original content bytes and lays the edited map and the given
        // extents over them.
        var written = new YmapWriter().Write(content, map, extents);
        var moved = new YmapReader().Read(written.Content);
        Assert.Equal(new Vector3(5, 6, 7), Assert.Single(moved.Entities).Position);
        Assert.Equal(new Vector3(105), moved.StreamingExtentsMax);

        // The name lookup turns the bench hash back into "prop_bench" and answers null for every
        // other hash. This is what lets the export write the archetype name as text.
        var export = YmapXml.Export("test_map.ymap", content, header, h => h == bench.ArchetypeHash ? "prop_bench" : null!);
        Assert.Contains("<archetypeName>prop_bench</archetypeName>", export.Text);
        // The export was made from the original content, not the written one, so the move does not
        // show here and the rebuilt bytes must equal the first conversion exactly.
        Assert.Equal(ymap, YmapXml.Convert(new XmlExport("test_map.ymap.xml", export.Text, _ => null!), MetaSchemas.Map()));
    }

    [Fact]
    public void Ymap_WrongRootOrShortFileIsRefused()
    {
        // A CMapTypes root is refused by the map converter even though it is valid XML.
        Assert.Throws<InvalidDataException>(() => YmapXml.Convert(new XmlExport("a.xml", "<CMapTypes />", _ => null!), MetaSchemas.Map()));
        // Twenty zero bytes are too short to be read as a map.
        Assert.Throws<InvalidDataException>(() => new YmapReader().Read(new byte[20]));
    }
}

public class TypesTests
{
    private const string Ytyp = """
        <CMapTypes>
          <archetypes>
            <Item type="CBaseArchetypeDef">
              <lodDist value="150" />
              <bbMin x="-1" y="-1" z="0" />
              <bbMax x="1" y="1" z="2" />
              <bsRadius value="2" />
              <name>prop_bench</name>
              <textureDictionary>prop_bench_txd</textureDictionary>
              <assetType value="1" />
              <assetName>prop_bench</assetName>
            </Item>
          </archetypes>
          <name>test_types</name>
        </CMapTypes>
        """;

    [Fact]
    public void Ytyp_ConvertedTypesReadAndExportBack()
    {
        // Types() describes only CMapTypes and CBaseArchetypeDef, at the offsets YtypReader
        // expects.
        var ytyp = YtypXml.Convert(new XmlExport("test.ytyp.xml", Ytyp, _ => null!), MetaSchemas.Types());
        var (header, content) = ResourceFile.Read(ytyp);

        var types = new YtypReader().Read(content);
        Assert.Equal(Joaat.Hash("test_types"), types.NameHash);
        var bench = Assert.Single(types.Archetypes);
        Assert.Equal((Joaat.Hash("prop_bench"), 150f, new Vector3(1, 1, 2)), (bench.NameHash, bench.LodDistance, bench.BoundsMax));
        Assert.Equal(Joaat.Hash("prop_bench_txd"), bench.TextureDictionaryHash);

        // Every name lookup returns null here, and the round trip is still expected to give
        // identical bytes.
        var export = YtypXml.Export("test.ytyp", content, header, _ => null!);
        Assert.Equal(ytyp, YtypXml.Convert(new XmlExport("test.ytyp.xml", export.Text, _ => null!), MetaSchemas.Types()));
    }

    [Fact]
    public void YtypWriter_MovedInteriorEntityWritesBack()
    {
        // Both entities sit in the one room: attachedObjects "0 1" lists entity indices 0 and 1.
        // This is why entity 1 reads back with InteriorRoom 0.
        const string xml = """
            <CMapTypes><archetypes><Item type="CMloArchetypeDef">
              <name>int_test</name>
              <entities>
                <Item type="CEntityDef"><archetypeName>chair</archetypeName><position x="1" y="0" z="0" /><rotation x="0" y="0" z="0" w="1" /></Item>
                <Item type="CEntityDef"><archetypeName>table</archetypeName><position x="2" y="0" z="0" /><rotation x="0" y="0" z="0" w="1" /></Item>
              </entities>
              <rooms><Item><name>main</name><bbMin x="-5" y="-5" z="0" /><bbMax x="5" y="5" z="3" /><attachedObjects>0 1</attachedObjects></Item></rooms>
            </Item></archetypes></CMapTypes>
            """;
        // Interiors() reuses the CEntityDef description taken from Map(), so interior entities
        // share the map entity layout.
        var content = ResourceFile.Read(YtypXml.Convert(new XmlExport("i.ytyp.xml", xml, _ => null!), MetaSchemas.Interiors())).Content;
        var interior = Assert.Single(new YtypReader().Read(content).Archetypes);
        Assert.Equal((ArchetypeKind.Interior, "main", 2), (interior.Kind, Assert.Single(interior.InteriorRooms).Name, interior.InteriorEntities.Count));
        Assert.Equal(0, interior.InteriorEntities[1].InteriorRoom);

        interior.InteriorEntities[1].SetPlacement(new Vector3(3, 1, 0), Quaternion.Identity, Vector3.One);
        // The writer takes the original content and the list of edited archetypes.
        var written = new YtypWriter().Write(content, [interior]);

        var read = Assert.Single(new YtypReader().Read(written.Content).Archetypes);
        Assert.Equal(new Vector3(3, 1, 0), read.InteriorEntities[1].Position);
        // Moving entity 1 must leave its archetype hash and its room assignment unchanged.
        Assert.Equal((Joaat.Hash("table"), 0), (read.InteriorEntities[1].ArchetypeHash, read.InteriorEntities[1].InteriorRoom));
    }

    [Fact]
    public void Ytyp_WrongRootOrMapFileIsRefused()
    {
        Assert.Throws<InvalidDataException>(() => YtypXml.Convert(new XmlExport("a.xml", "<CMapData />", _ => null!), MetaSchemas.Types()));
        // A valid map file, converted from an empty CMapData, is still refused by the types
        // reader.
        var ymap = ResourceFile.Read(YmapXml.Convert(new XmlExport("a.xml", "<CMapData />", _ => null!), MetaSchemas.Map())).Content;
        Assert.Throws<InvalidDataException>(() => new YtypReader().Read(ymap));
    }
}

public class OccluderTests
{
    [Fact]
    public void Occluders_BuiltFromTemplateReadBack()
    {
        // The template comes from one box item, so its pages carry the BoxOccluder description
        // that BuildOccluders needs.
        var template = MetaXml.Build(System.Xml.Linq.XElement.Parse(
            "<CMapData><boxOccluders><Item><iCenterX value=\"4\" /></Item></boxOccluders></CMapData>"), MetaSchemas.Occluders()).Write().Pages;
        var box = new OccluderBox(0, new Vector3(10, -20, 5.25f), new Vector3(4, 6, 8), MathF.PI / 2);

        var file = new OccluderFile();
        var built = file.BuildOccluders(template, "occl_test", [box]);
        var read = Assert.Single(file.ReadOccluders(built.Content).Boxes);

        Assert.Equal((box.Center, box.Size), (read.Center, read.Size));
        // The angle is compared to three decimal places, not exactly.
        Assert.Equal(box.Angle, read.Angle, 3);
        // The built occluder file is itself a map, and the map reader finds its name hash.
        Assert.Equal(Joaat.Hash("occl_test"), new YmapReader().Read(built.Content).NameHash);
    }

    [Fact]
    public void Occluders_NoBoxesOrNoBoxDescriptionIsRefused()
    {
        var template = MetaXml.Build(System.Xml.Linq.XElement.Parse("<CMapData />"), MetaSchemas.Occluders()).Write().Pages;
        var box = new OccluderBox(0, Vector3.Zero, Vector3.One, 0);
        // An empty CMapData template has no box description, so building any box from it is
        // refused.
        Assert.Throws<InvalidDataException>(() => new OccluderFile().BuildOccluders(template, "a", [box]));
    }
}
