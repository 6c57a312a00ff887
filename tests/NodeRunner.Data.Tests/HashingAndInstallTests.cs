/*
 * Tests name hashing, parsing of hash text, naming of unknown hashes, reading Steam library folder
 * lists, and finding a game folder through Epic manifests. Each install test gets its own
 * temporary folder, which Dispose deletes with everything in it.
 */
using NodeRunner.Data.Hashing;
using NodeRunner.Data.Installation;
using NodeRunner.Data.Installation.Sources;

namespace NodeRunner.Data.Tests;

public class HashingTests
{
    [Fact]
    public void Joaat_IsCaseInsensitiveAndMatchesKnownValue()
    {
        // The empty string must hash to zero, and two spellings that differ only in case must give
        // the same hash.
        Assert.Equal(0u, Joaat.Hash(""));
        Assert.Equal(Joaat.Hash("prop_bench_01a"), Joaat.Hash("PROP_Bench_01A"));
    }

    [Fact]
    public void HashText_ParsesHexSignedUnsignedAndRejectsNames()
    {
        Assert.Equal(0x7366A046u, HashText.TryParse("0x7366A046"));
        // Signed text wraps to its 32-bit unsigned value, so -1 gives all bits set. Surrounding
        // spaces are ignored. Hex wider than eight digits, nine here, gives null rather than a
        // cut-down value.
        Assert.Equal(0xFFFFFFFFu, HashText.TryParse("-1"));
        Assert.Equal(1937506054u, HashText.TryParse(" 1937506054 "));
        Assert.Null(HashText.TryParse("0x123456789"));
        Assert.Null(HashText.TryParse("prop_tree"));
        Assert.True(HashText.IsName("prop_tree.01"));
        Assert.False(HashText.IsName("a b"));
    }

    [Fact]
    public void HashNames_DescribesKnownAndUnknownHashes()
    {
        var names = new HashNames();
        names.Add("dt1_01_build");
        Assert.Equal("dt1_01_build", names.Describe(Joaat.Hash("dt1_01_build")));
        // An unregistered hash is shown as 0x and eight upper-case hex digits, so 42 becomes
        // 0x0000002A. TryGet gives null for it.
        Assert.Equal("0x0000002A", names.Describe(42));
        Assert.Null(names.TryGet(42));
    }
}

public class InstallLocatorTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("nr-install-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    [Fact]
    public void SteamLibraryFile_ListsEachLibraryUnescaped()
    {
        var vdf = "\"libraryfolders\"\n{\n \"0\"\n {\n  \"path\"\t\t\"C:\\\\Program Files (x86)\\\\Steam\"\n }\n \"1\"\n {\n  \"path\"  \"D:\\\\Games\"\n }\n}";
        // Doubled backslashes in quoted values are unescaped, and both tabs and spaces are
        // accepted between key and value.
        Assert.Equal([@"C:\Program Files (x86)\Steam", @"D:\Games"], SteamLibraryParser.ParseLibraryPaths(vdf));
    }

    [Fact]
    public void EpicManifest_FindsTheGameFolderAndTheLocatorKeepsValidFoldersOnce()
    {
        var game = Directory.CreateDirectory(Path.Combine(_root, "GTAV")).FullName;
        File.WriteAllText(Path.Combine(game, GameFolderValidator.EnhancedExecutable), "");
        var notGame = Directory.CreateDirectory(Path.Combine(_root, "Other")).FullName;
        var manifests = Directory.CreateDirectory(Path.Combine(_root, "Manifests")).FullName;
        string Manifest(string name, string folder) =>
            $"{{\"DisplayName\": \"{name}\", \"InstallLocation\": \"{folder.Replace("\\", "\\\\")}\"}}";
        File.WriteAllText(Path.Combine(manifests, "a.item"), Manifest("Grand Theft Auto V", game));
        File.WriteAllText(Path.Combine(manifests, "b.item"), Manifest("Grand Theft Auto V Enhanced", game + Path.DirectorySeparatorChar));
        File.WriteAllText(Path.Combine(manifests, "c.item"), Manifest("Grand Theft Auto V", notGame));
        File.WriteAllText(Path.Combine(manifests, "d.item"), Manifest("Another Game", game));
        File.WriteAllText(Path.Combine(manifests, "e.item"), "{ not json");

        // Only a and b name the valid folder under a matching title, and b's trailing separator
        // must not make it a second install, so exactly one result is expected. The folder in c
        // lacks the executable, d has another title, and e is not JSON and must be skipped without
        // throwing.
        var found = new GameInstallLocator([new EpicGamesSource(manifests)]).FindAll();

        var install = Assert.Single(found);
        Assert.Equal(GameEdition.Enhanced, install.Edition);
        Assert.Equal("Epic Games", install.Source);
        Assert.Null(GameFolderValidator.TryCreate(notGame, "test"));
    }
}
