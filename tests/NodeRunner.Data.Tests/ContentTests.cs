/*
 * Gives an in-memory file system and a line-based manifest reader as test doubles. With them, the
 * tests check how GameContent orders DLC packs and enables their data files for single-player or
 * multiplayer maps. It also tests that WaterMap picks the highest visible quad and records load
 * errors, and that VehicleRecording splits names and samples between frames.
 */
using System.Numerics;
using System.Text;
using NodeRunner.Data.Dlc;
using NodeRunner.Data.FileSystem;
using NodeRunner.Data.Installation;
using NodeRunner.Data.Recordings;
using NodeRunner.Data.Water;

namespace NodeRunner.Data.Tests;

/// <summary>Files in memory, archives named by the paths that hold files.</summary>
internal sealed class MemoryFileSystem(Dictionary<string, string> files, params string[] archives) : IGameFileSystem
{
    /// <summary>
    /// The installation is fixed; Open and Dispose do nothing.
    /// </summary>
    public GameInstallation Installation => new("game", GameEdition.Legacy, "test");
    public void Open(GameInstallation installation, IProgress<string>? progress = null) { }
    public bool FileExists(string path) => files.ContainsKey(path);
    /// <summary>
    /// A missing path gives null rather than an exception.
    /// </summary>
    public byte[] ReadFile(string path) => files.TryGetValue(path, out var text) ? Encoding.UTF8.GetBytes(text) : null!;
    public ResourceHeader? GetResourceHeader(string path) => null;
    /// <summary>
    /// Filtering is by suffix, in the dictionary's insertion order.
    /// </summary>
    public IEnumerable<string> EnumerateFiles(string extension) => files.Keys.Where(p => p.EndsWith(extension)).ToList();
    public IEnumerable<string> EnumerateArchives() => archives;
    public void Dispose() { }
}

/// <summary>Manifests as lines: "pack name", "order N", "off file", "enable GROUP file".</summary>
internal sealed class LineManifestReader : IDlcManifestReader
{
    /// <summary>
    /// Empty lines are dropped, so an empty manifest gives no lines at all.
    /// </summary>
    private static string[] Lines(byte[] data) => Encoding.UTF8.GetString(data).Split('\n', StringSplitOptions.RemoveEmptyEntries);
    public IReadOnlyList<string> ReadPackList(byte[] data) => Lines(data);
    public DlcSetup ReadSetup(byte[] data)
    {
        var lines = Lines(data);
        return new DlcSetup
        {
            DeviceName = lines[0], Order = int.Parse(lines[1]),
            ChangeSetGroups = lines.Skip(2).Select(l => l.Split(' ')).ToDictionary(p => p[0], p => (IReadOnlyList<string>)[p[1]]),
        };
    }
    /// <summary>
    /// "off" lines become data files with the last argument true. "enable" lines become change sets
    /// keyed by name, each enabling one file.
    /// </summary>
    public DlcContent ReadContent(byte[] data)
    {
        var lines = Lines(data).Select(l => l.Split(' ')).ToList();
        return new DlcContent
        {
            DataFiles = lines.Where(p => p[0] == "off").Select(p => new DlcDataFile(p[1], "", true)).ToList(),
            ChangeSets = lines.Where(p => p[0] == "enable").ToDictionary(p => p[1],
                p => new DlcChangeSet { Name = p[1], FilesToEnable = [p[2]] }),
        };
    }
}

public class GameContentTests
{
    private const string PackA = @"update\x64\dlcpacks\packa\dlc.rpf";
    private const string PackB = @"update\x64\dlcpacks\packb\dlc.rpf";

    /// <summary>
    /// The pack list names packb first. The three archive paths let mp.rpf count as an archive
    /// nested in packb.
    /// </summary>
    private static MemoryFileSystem Game() => new(new()
    {
        [GameContent.PackListPath] = "packb\npacka",
        [@"x64a.rpf\levels\a.ymap"] = "",
        [@"update\update.rpf\levels\a.ymap"] = "",
        [PackA + @"\setup2.xml"] = "dlc_packa\n1",
        [PackA + @"\content.xml"] = "",
        [PackA + @"\x64\a.ymap"] = "",
        [PackB + @"\setup2.xml"] = "dlc_packb\n2\nGROUP_MAP MPSET",
        [PackB + @"\content.xml"] = "off dlc_packb:/x64/mp.rpf\nenable MPSET dlc_packb:/x64/mp.rpf",
        [PackB + @"\x64\mp.rpf\b.ymap"] = "",
        [GameContent.LibraryPrefix + @"pack\a.ymap"] = "",
    }, PackA, PackB, PackB + @"\x64\mp.rpf");

    [Fact]
    public void Load_OrdersPacksBySetupAndTurnsDataFilesOnByMapVersion()
    {
        var single = GameContent.Load(Game(), new LineManifestReader(), new MapSelection(MapVersion.SinglePlayer));
        // Packs come out ordered by setup order, 1 then 2, not by their order in the list.
        Assert.Equal(["packa", "packb"], single.Packs);
        Assert.Equal([@"x64a.rpf\levels\a.ymap", @"update\update.rpf\levels\a.ymap", PackA + @"\x64\a.ymap",
                      GameContent.LibraryPrefix + @"pack\a.ymap"], single.EnumerateAllVersions(".ymap"));
        // Only the library file is expected non-recursively, and two files when recursive.
        Assert.Equal([GameContent.LibraryPrefix + @"pack\a.ymap"], single.EnumerateFiles(".ymap"));
        Assert.Equal(2, single.EnumerateFiles(".ymap", recursive: true).Count);

        // Naming packa limits the loaded packs to it, so packb's mp.rpf never appears.
        var online = GameContent.Load(Game(), new LineManifestReader(), new MapSelection(MapVersion.Multiplayer, "packa"));
        Assert.Equal(["packa"], online.Packs);
        Assert.DoesNotContain(PackB + @"\x64\mp.rpf\b.ymap", online.EnumerateAllVersions(".ymap"));
        // Multiplayer with no pack named loads both packs and lists b.ymap from mp.rpf.
        var all = GameContent.Load(Game(), new LineManifestReader(), new MapSelection(MapVersion.Multiplayer));
        Assert.Contains(PackB + @"\x64\mp.rpf\b.ymap", all.EnumerateAllVersions(".ymap"));
        Assert.True(GameContent.IsLooseFile(GameContent.LibraryPrefix + "x.ytyp") && GameContent.IsLibraryFile(GameContent.LibraryPrefix + "x.ytyp"));
        Assert.False(GameContent.IsLooseFile(PackA + @"\x64\a.ymap"));
    }
}

public class WaterAndRecordingTests
{
    private static string Water(string rows) => $"<WaterData><WaterQuads>{rows}</WaterQuads></WaterData>";
    /// <summary>
    /// Each quad is a square from min to max on both axes at height z, with extra markup appended
    /// inside the item.
    /// </summary>
    private static string Quad(float min, float max, float z, string extra = "") =>
        $"<Item><minX value=\"{min}\"/><maxX value=\"{max}\"/><minY value=\"{min}\"/><maxY value=\"{max}\"/><z value=\"{z}\"/>{extra}</Item>";

    [Fact]
    public void WaterMap_HighestQuadWinsAndOpenSeaTakesTheOceanHeight()
    {
        // File 0 holds three quads, the third invisible; file 1 is broken XML.
        var files = new MemoryFileSystem(new()
        {
            [WaterMap.WaterFiles[0]] = Water(Quad(0, 100, 1) + Quad(10, 20, 5) + Quad(30, 40, 9, "<IsInvisible value=\"true\"/>")),
            [WaterMap.WaterFiles[1]] = "<broken",
        });
        var map = WaterMap.Load(files);
        // The invisible quad is dropped, leaving two.
        Assert.Equal(2, map.Quads.Count);
        // (15, 15) lies in both the 0–100 quad at 1 and the 10–20 quad at 5, and the higher one
        // wins.
        Assert.Equal(5f, map.HeightAt(15, 15));
        // (35, 35) lies only in the dropped invisible quad and the large one, so the height is 1.
        Assert.Equal(1f, map.HeightAt(35, 35));
        Assert.Equal(map.OceanHeight, map.HeightAt(500, 500));
        // The broken file gives one error, and the other file still loads.
        Assert.Single(map.Errors);
        // With no water file at all, a single error is reported.
        Assert.Contains("introuvable", Assert.Single(WaterMap.Load(new MemoryFileSystem(new())).Errors));
    }

    [Fact]
    public void VehicleRecording_SplitsNamesAndSamplesBetweenFrames()
    {
        // Trailing digits become the number, so "012" gives 12. "CORPOL5" is expected to stay
        // whole with number 0.
        Assert.Equal(("carrec", 12), VehicleRecording.SplitName("carrec012"));
        Assert.Equal(("CORPOL5", 0), VehicleRecording.SplitName("CORPOL5"));
        // Both x and steering equal t, so the sampled values show interpolation directly.
        VehicleRecordingFrame Frame(float t, float x) => new(t, new(x, 0, 0), new(10, 0, 0), Vector3.UnitX, Vector3.UnitY, t, 1, 0, t > 1);
        var recording = new VehicleRecording { Name = "r", Group = "r", Number = 0, Frames = [Frame(0, 0), Frame(1, 10), Frame(2, 20)] };
        Assert.Equal(2f, recording.Duration);
        // 0.5 lies halfway between frames at x 0 and 10, so x is 5 and steering 0.5.
        var middle = recording.Sample(0.5f);
        Assert.Equal(5f, middle.Position.X, 3);
        Assert.Equal(0.5f, middle.Steering, 3);
        // A time past the end gives the last frame's position, 20.
        Assert.Equal(20f, recording.Sample(9).Position.X);
        // A time before the start gives the first frame's position, 0.
        Assert.Equal(0f, recording.Sample(-1).Position.X);
    }
}
