using System.Diagnostics;
using System.Text;
using NodeRunner.Data.FileSystem;
using NodeRunner.Data.Hashing;
using NodeRunner.Data.Installation;
using NodeRunner.Data.Models;
using NodeRunner.Data.Native.Archives;
using NodeRunner.Data.Native.Resources;

namespace NodeRunner.App.World.Tests;

/// <summary>
/// A small game folder: the executable, an archive of props and one of vehicles (both unencrypted,
/// written by RpfWriter), a project's save folder holding an edited prop as a resource, and a prop
/// library with one pack.
/// </summary>
public sealed class GameFolder : IDisposable
{
    public string Root { get; } = Directory.CreateTempSubdirectory("landenor-world-").FullName;
    public string Game => Path.Combine(Root, "game");
    public string Save => Path.Combine(Root, "project", "stream");
    public string Library => Path.Combine(Root, "library");
    public static readonly byte[] EditedProp = Encoding.ASCII.GetBytes("edited prop");

    public GameFolder()
    {
        Directory.CreateDirectory(Path.Combine(Game, "x64"));
        File.WriteAllBytes(Path.Combine(Game, GameFolderValidator.LegacyExecutable), []);
        var props = new RpfWriter();
        props.Add(@"levels\gta5\props\prop_box.ydr", Encoding.ASCII.GetBytes("game prop"));
        props.Add(@"levels\gta5\props\prop_crate.yft", Encoding.ASCII.GetBytes("game crate"));
        props.Write(Path.Combine(Game, "x64", "props.rpf"));
        var vehicles = new RpfWriter();
        vehicles.Add("adder.yft", Encoding.ASCII.GetBytes("car"));
        vehicles.Add("adder_hi.yft", Encoding.ASCII.GetBytes("car, near"));
        vehicles.Write(Path.Combine(Game, "x64", "vehicles.rpf"));

        Directory.CreateDirectory(Save);
        File.WriteAllBytes(Path.Combine(Save, "prop_box.ydr"), ResourceFile.Write(new ResourceHeader(165, 0, 0), EditedProp));
        // The project edits one of the game's bounds, and one of its own archive's: its saved copy
        // of the game's is not laid over, as the edits apply to the game's file.
        File.WriteAllBytes(Path.Combine(Save, "prop_fence.ybn"), []);
        File.WriteAllBytes(Path.Combine(Save, "own_wall.ybn"), []);
        File.WriteAllText(Path.Combine(Root, "project", "collisions.json"), """
            {"Format": 1, "Files": {
              "x64\\props.rpf\\levels\\gta5\\props\\prop_fence.ybn": {"Removed": [3]},
              "noderunner_project.rpf\\own_wall.ybn": {"Removed": [1]}}}
            """);
        Directory.CreateDirectory(Path.Combine(Library, "pack_a"));
        File.WriteAllBytes(Path.Combine(Library, "pack_a", "lib_bench.ydr"), Encoding.ASCII.GetBytes("bench"));
    }

    public void Dispose() => Directory.Delete(Root, recursive: true);
}

public class WorldLoaderTests(GameFolder folder) : IClassFixture<GameFolder>
{
    private static WorldLoader Load(string game, string? save, string? library)
    {
        var world = new WorldLoader { LibraryFolder = library };
        world.Load(new GameInstallation(game, GameEdition.Legacy, "test"), new MapSelection(MapVersion.SinglePlayer), null, save);
        var clock = Stopwatch.StartNew();
        while (world.IsBusy && clock.Elapsed < TimeSpan.FromSeconds(60)) Thread.Sleep(20);
        Assert.False(world.IsBusy);
        return world;
    }

    [Fact]
    public void LoadsTheArchivesWithTheLooseFilesLaidOver()
    {
        using var world = Load(folder.Game, folder.Save, folder.Library);

        Assert.Null(world.Error);
        Assert.NotNull(world.Maps);
        var models = world.Models!;
        Assert.Contains(models.FragmentFiles, p => p.EndsWith(@"props\prop_crate.yft", StringComparison.OrdinalIgnoreCase));
        // The project's edited prop wins over the game's, and reads as the resource's content.
        var box = models.DrawablePath(Joaat.Hash("prop_box"))!;
        Assert.True(GameContent.IsLooseFile(box));
        Assert.Equal(GameFolder.EditedProp, world.ModelFiles!.ReadFile(box));
        Assert.Equal(165, world.ModelFiles.GetResourceHeader(box)?.Version);
        // A library file is known by its pack.
        var bench = models.DrawablePath(Joaat.Hash("lib_bench"))!;
        Assert.True(GameContent.IsLibraryFile(bench));
        Assert.Equal("pack_a", world.ProjectFiles!.LibraryFileOf(bench)?.Pack);
        Assert.Equal(["own_wall.ybn"], world.ModelFiles.EnumerateFiles(".ybn").Where(GameContent.IsLooseFile)
            .Select(p => Path.GetFileName(p.Replace('\\', '/'))));
    }

    [Fact]
    public void ClosingTheProjectReloadsWithoutItsLooseFiles()
    {
        using var world = Load(folder.Game, folder.Save, null);

        world.Load(world.Game, world.Selection, null, null);
        var clock = Stopwatch.StartNew();
        while (world.IsBusy && clock.Elapsed < TimeSpan.FromSeconds(60)) Thread.Sleep(20);

        Assert.False(GameContent.IsLooseFile(world.Models!.DrawablePath(Joaat.Hash("prop_box"))!));
    }

    [Fact]
    public void AFolderWithoutTheGameIsRefused()
    {
        string empty = Directory.CreateTempSubdirectory("landenor-nogame-").FullName;
        try
        {
            using var world = Load(empty, null, null);

            Assert.Contains(GameFolderValidator.LegacyExecutable, world.Error);
            Assert.Null(world.Maps);
            Assert.Null(world.Files);
        }
        finally
        {
            Directory.Delete(empty, recursive: true);
        }
    }

    [Fact]
    public void ViewerListsEachVehicleOnceUnderItsBaseName()
    {
        using var world = Load(folder.Game, null, null);

        var catalog = ViewerCatalog.Build(world);

        Assert.Equal(["adder"], catalog.Vehicles.Select(v => v.Name));
        Assert.Equal(ViewerKind.Vehicle, catalog.Vehicles[0].Kind);
    }
}

public class ViewerCatalogTests
{
    // A catalog of files on disk, as when browsing a mods folder.
    [Fact]
    public void APedKeepsItsOutfitOnlyWithAModelDictionary()
    {
        var withDictionary = ModelCatalog.FromFiles([], ["peds/a_m_y_walker.ydd"], ["peds/a_m_y_walker.yft"]);
        var without = ModelCatalog.FromFiles([], [], ["peds/a_m_y_walker.yft"]);

        var dressed = ViewerCatalog.Ped(withDictionary, "a_m_y_walker", 3);
        var bare = ViewerCatalog.Ped(without, "a_m_y_walker", 3);

        Assert.Equal(("peds/a_m_y_walker.ydd", 3), (dressed.Location.Path, dressed.Ped!.Variant));
        Assert.Equal(("", (int?)null), (bare.Location.Path, bare.Ped!.Variant));
    }
}
