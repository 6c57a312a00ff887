/*
 * Builds a scenario region from XML with the Scenarios schema and reads its points with
 * ScenarioRegionReader. One point is then edited and written over fresh original pages with
 * ScenarioRegionWriter, and the result is read again.
 */
using System.Numerics;
using System.Xml.Linq;
using NodeRunner.Data.Hashing;
using NodeRunner.Data.Native.Resources;
using NodeRunner.Data.Native.Scenarios;

namespace NodeRunner.Data.Native.Tests;

public class ScenarioTests
{
    /// <summary>
    /// Each call builds new pages, so the writer gets unedited bytes.
    /// </summary>
    private static byte[] Region() => MetaXml.Build(XElement.Parse("""
        <CScenarioPointRegion>
          <myPoints>
            <Item><iType value="1" /><iProbability value="50" /><vPositionAndDirection x="1" y="2" z="3" w="0.5" /></Item>
            <Item><iType value="0" /><vPositionAndDirection x="4" y="5" z="6" w="0" /></Item>
          </myPoints>
          <typeNames>WORLD_HUMAN_SMOKING PROP_HUMAN_SEAT_BENCH</typeNames>
        </CScenarioPointRegion>
        """), MetaSchemas.Scenarios()).Write().Pages;

    [Fact]
    public void ScenarioRegion_EditedPointsWriteAndReadBack()
    {
        var region = new ScenarioRegionReader().Read(Region(), "test");
        Assert.Equal(2, region.OwnPointCount);
        var first = region.Points[0];
        // The first point has iType 1, which picks the second type name, and its w of 0.5 is read
        // as the heading.
        Assert.Equal((new Vector3(1, 2, 3), 0.5f, Joaat.Hash("PROP_HUMAN_SEAT_BENCH"), (byte)50),
            (first.Position, first.Heading, first.TypeHash, first.Probability));

        first.Position = new Vector3(10, 20, 30);
        // WORLD_HUMAN_SMOKING is already type name 0, so the edit points at an existing entry.
        first.TypeHash = Joaat.Hash("WORLD_HUMAN_SMOKING");
        var (data, _) = ScenarioRegionWriter.Write(Region(), region);

        var read = new ScenarioRegionReader().Read(data, "test").Points[0];
        Assert.Equal((new Vector3(10, 20, 30), Joaat.Hash("WORLD_HUMAN_SMOKING")), (read.Position, read.TypeHash));
    }

    [Fact]
    public void ScenarioRegion_OtherMetaIsRefused()
    {
        var map = MetaXml.Build(XElement.Parse("<CMapData />"), MetaSchemas.Map()).Write().Pages;
        // Pages built as CMapData are not a scenario region.
        Assert.Throws<InvalidDataException>(() => new ScenarioRegionReader().Read(map, "map"));
    }
}
