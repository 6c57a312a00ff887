using System.Numerics;
using System.Text;
using NodeRunner.Data.Hashing;
using NodeRunner.Data.Installation;
using NodeRunner.Data.Maps;
using NodeRunner.Data.Native.Classic;
using NodeRunner.Data.Native.Dlc;
using NodeRunner.Data.Native.Gta4;
using NodeRunner.Data.Native.Maps;
using NodeRunner.Data.Native.Models;
using NodeRunner.Data.Native.Textures;

namespace NodeRunner.Data.Native.Tests;

/// <summary>The game's text and XML data files, written by hand.</summary>
public class GameDataFileTests
{
    private static byte[] Bytes(string text) => Encoding.UTF8.GetBytes(text);

    [Fact]
    public void DoorTuning_WrittenTuningReadsBack()
    {
        var tuning = new DoorTuning("gate", new Vector3(1, 2, 3), DoorTuningFlags.DontCloseWhenTouched, 1.5f, 2, -1, true, false, true,
            new Vector3(-1), new Vector3(1), false, 0, true, 2, 1, 90, 5, DoorRotation.Positive);
        var parts = DoorTuningReader.Write(tuning, "prop_gate_01").Split("<!-- ModelToTuneMapping -->");
        var file = $"<CDoorTuningFile><NamedTuningArray>{parts[0]}</NamedTuningArray><ModelToTuneMapping>{parts[1]}</ModelToTuneMapping></CDoorTuningFile>";

        var (tunings, atlas) = new DoorTuningReader().Read(Bytes(file));

        Assert.Equal(tuning, Assert.Single(tunings));
        Assert.Equal(("prop_gate_01", "gate"), Assert.Single(atlas));
    }

    [Fact]
    public void Dlc_SetupAndContentRead()
    {
        var reader = new DlcManifestReader();
        var setup = reader.ReadSetup(Bytes("""
            <SSetupData><deviceName>dlc_test</deviceName><datFile>content.xml</datFile><order value="12" />
              <contentChangeSetGroups><Item><NameHash>GROUP_STARTUP</NameHash><ContentChangeSets><Item>test_startup</Item></ContentChangeSets></Item></contentChangeSetGroups>
            </SSetupData>
            """));
        Assert.Equal(("dlc_test", 12), (setup.DeviceName, setup.Order));
        Assert.Equal(["TEST_STARTUP"], setup.ChangeSetGroups["GROUP_STARTUP"]);

        var content = reader.ReadContent(Bytes("""
            <CDataFileMgr__ContentsOfDataFileXml>
              <dataFiles><Item><filename>dlc_test:/x64/maps.rpf</filename><fileType>RPF_FILE</fileType><disabled value="true" /></Item></dataFiles>
              <contentChangeSets><Item><changeSetName>test_startup</changeSetName><filesToEnable><Item>dlc_test:/x64/maps.rpf</Item></filesToEnable></Item></contentChangeSets>
            </CDataFileMgr__ContentsOfDataFileXml>
            """));
        Assert.True(Assert.Single(content.DataFiles).Disabled);
        Assert.Equal(["dlc_test:/x64/maps.rpf"], content.ChangeSets["TEST_STARTUP"].FilesToEnable);

        Assert.Throws<InvalidDataException>(() => reader.ReadSetup(Bytes("<SSetupData />")));
    }

    [Fact]
    public void ClipSets_XmlRead()
    {
        var sets = new ClipSetReader().Read(Bytes("""
            <fwClipSetManager><clipSets>
              <Item key="move_m@generic"><clipDictionaryName>move_m@generic</clipDictionaryName>
                <clipItems><Item key="walk" /><Item key="run" /></clipItems></Item>
            </clipSets></fwClipSetManager>
            """));
        var set = sets[Joaat.Hash("move_m@generic")];
        Assert.Equal([Joaat.Hash("walk"), Joaat.Hash("run")], set.Clips);
    }

    [Fact]
    public void TextureParents_XmlAndRbfRead()
    {
        var reader = new GtxdReader();
        Assert.Equal([new("vehshare_a", "vehshare")], reader.ReadParents(Bytes(
            "<CMapParentTxds><txdRelationships><Item><parent>vehshare</parent><child>vehshare_a</child></Item></txdRelationships></CMapParentTxds>")));

        var rbf = new List<byte>(Encoding.ASCII.GetBytes("RBF0"));
        void Open(byte id, string name) { rbf.AddRange([id, 0x00, (byte)name.Length, 0]); rbf.AddRange(Encoding.ASCII.GetBytes(name)); rbf.AddRange(new byte[6]); }
        void Text(byte id, string name, string text)
        {
            rbf.AddRange([id, 0x60, (byte)name.Length, 0]); rbf.AddRange(Encoding.ASCII.GetBytes(name));
            rbf.AddRange([(byte)text.Length, 0]); rbf.AddRange(Encoding.ASCII.GetBytes(text));
        }
        Open(0, "CMapParentTxds"); Open(1, "txdRelationships"); Open(2, "Item");
        Text(3, "parent", "vehshare"); Text(4, "child", "vehshare_a");
        rbf.AddRange([0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF]);
        Assert.Equal([new("vehshare_a", "vehshare")], reader.ReadParents([.. rbf]));
    }

    [Fact]
    public void ClassicPlacements_TextLinesOfEachEditionRead()
    {
        var vice = ClassicPlacements.ReadText("inst\n10, barrel, 0, 1, 2, 3, 1, 1, 1, 0, 0, 0, 1\n11, broken\nend\n", ClassicGame.ViceCity, out var bad);
        Assert.Equal(1, bad);
        Assert.Equal((10, "barrel", new Vector3(1, 2, 3), -1), (vice[0].ModelId, vice[0].ModelName, vice[0].Position, vice[0].Lod));

        var sa = ClassicPlacements.ReadText("inst\n620, palm, 3, 5, 6, 7, 0, 0, 0, 1, 42\nend\n", ClassicGame.SanAndreas, out bad);
        Assert.Equal((0, 3, 42, Vector3.One), (bad, sa[0].Interior, sa[0].Lod, sa[0].Scale));
    }

    [Fact]
    public void Gta4Definitions_ObjectAndTimedLinesRead()
    {
        var definitions = new Gta4Definitions();
        var skipped = definitions.Read("""
            objs
            bench, bench_txd, 150, 0, 0, -1, -1, 0, 1, 1, 2, 0, 0, 1, 2, null
            bad, only, three
            end
            tobj
            lamp, lamp_txd, 80, 4, 0, 0, 0, 0, 1, 1, 3, 0, 0, 1.5, 2, lamps, 2048
            end
            """);

        Assert.Equal(1, skipped);
        var bench = definitions.Find(Joaat.Hash("bench"))!;
        Assert.Equal((150f, new Vector3(1, 1, 2), (string?)null, false), (bench.DrawDistance, bench.BoxMax, bench.DrawableDictionary, bench.IsTimed));
        var lamp = definitions.Find(Joaat.Hash("lamp"))!;
        Assert.Equal((4u, "lamps", true, 2048u), (lamp.Flags, lamp.DrawableDictionary, lamp.IsTimed, lamp.TimeFlags));
    }

    [Fact]
    public void Gta4Definitions_RoomWithOneObjectIndexRead()
    {
        var definitions = new Gta4Definitions();
        definitions.Read("""
            mlo
            shop, 1
            chair, 0, 0, 0, 0, 0, 0, 1, 0, 0
            mloroomstart
            main, 0, 0, 0, 0, 0, 1, 1, 1, 0, 0, 0
            0
            roomend
            mloend
            end
            """);

        var shop = definitions.Interiors[Joaat.Hash("shop")];
        Assert.Equal([0], Assert.Single(shop.Rooms).Objects);
    }

    [Fact]
    public void VehiclePaints_ColoursAndVariationsRead()
    {
        var reader = new VehiclePaintReader();
        var colors = reader.ReadColors(Bytes("""
            <CVehicleModelInfoVarGlobal><Colors>
              <Item><color value="0xFF0A141E" /><colorName>Metallic Black</colorName></Item>
              <Item><color value="0xFFFF0000" /><colorName>Chrome</colorName><rampTextureName>chrome_ramp</rampTextureName></Item>
            </Colors></CVehicleModelInfoVarGlobal>
            """));
        Assert.Equal(2, colors.Count);
        Assert.Equal(new Vector3(10, 20, 30) / 255f, colors[0].Color);
        Assert.Equal((1, "chrome_ramp"), (colors[1].Index, colors[1].RampTexture));

        var variations = reader.ReadVariations(Bytes("""
            <CVehicleModelInfoVariation><variationData>
              <Item><modelName>adder</modelName><colors><Item><indices content="char_array">1 2 x</indices></Item></colors></Item>
            </variationData></CVehicleModelInfoVariation>
            """));
        var (model, variation) = Assert.Single(variations);
        Assert.Equal(Joaat.Hash("adder"), model);
        Assert.Equal([1, 2, -1], Assert.Single(variation.ColorSets).Indices);
    }

    [Fact]
    public void MapCache_BoundsStoreBoxesRead()
    {
        var data = new List<byte>(new byte[100]);
        data.AddRange(Encoding.ASCII.GetBytes("fwMapDataStore\n"));
        data.AddRange(BitConverter.GetBytes(3)); data.AddRange([1, 2, 3]);
        data.AddRange(Encoding.ASCII.GetBytes("BoundsStore\n"));
        data.AddRange(BitConverter.GetBytes(32));
        data.AddRange(BitConverter.GetBytes(7u));
        foreach (var f in new[] { -1f, -2f, -3f, 1f, 2f, 3f, 0f }) data.AddRange(BitConverter.GetBytes(f));
        data.Add(0);

        var box = Assert.Single(new Collisions.MapCacheReader().ReadCollisionBoxes([.. data]));
        Assert.Equal(new NodeRunner.Data.Collisions.CollisionBox(7, new(-1, -2, -3), new(1, 2, 3)), box);
        Assert.Throws<InvalidDataException>(() => new Collisions.MapCacheReader().ReadCollisionBoxes(new byte[50]));
    }

    [Fact]
    public void VehicleRecording_HandWrittenSamplesRead()
    {
        var data = new byte[32 + 3 * 32];
        BitConverter.TryWriteBytes(data.AsSpan(16), 0x50000020UL);
        BitConverter.TryWriteBytes(data.AsSpan(24), (ushort)3);
        void Sample(int i, uint ms, float x, float y, float z)
        {
            var o = 32 + i * 32;
            BitConverter.TryWriteBytes(data.AsSpan(o), ms);
            data[o + 16] = 40; // steering 40 / 20
            BitConverter.TryWriteBytes(data.AsSpan(o + 20), x);
            BitConverter.TryWriteBytes(data.AsSpan(o + 24), y);
            BitConverter.TryWriteBytes(data.AsSpan(o + 28), z);
        }
        Sample(0, 1500, 1, 2, 3);
        Sample(1, 2000, 1e6f, 0, 0); // off the world: dropped
        Sample(2, 1000, 4, 5, 6);    // back in time: dropped

        var recording = Recordings.VehicleRecordingReader.Read(data, "carsteal2_001");
        var frame = Assert.Single(recording.Frames);
        Assert.Equal((1.5f, new Vector3(1, 2, 3), 2f), (frame.Time, frame.Position, frame.Steering));
    }
}
