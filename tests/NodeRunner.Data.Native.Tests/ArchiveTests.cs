using System.Text;
using NodeRunner.Data.Installation;
using NodeRunner.Data.Native.Archives;
using NodeRunner.Data.Native.Classic;
using NodeRunner.Data.Native.Gta4;

namespace NodeRunner.Data.Native.Tests;

/// <summary>A game without keys: only archives written without encryption can be read.</summary>
internal sealed class NoKeys : IArchiveKeySource
{
    public ArchiveKeys Load(GameInstallation installation, IProgress<string>? progress) => ArchiveKeys.None;
}

/// <summary>A folder of its own under the temp folder, deleted at the end.</summary>
internal sealed class TempFolder : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("landenor-005-").FullName;
    public string File(string name) => System.IO.Path.Combine(Path, name);
    public void Dispose() => Directory.Delete(Path, true);
}

public class ArchiveTests
{
    [Fact]
    public void RpfWriter_ArchiveOpensWithNestedArchiveAndFolders()
    {
        using var temp = new TempFolder();
        var inner = new RpfWriter();
        inner.Add("data/inner.txt", Encoding.ASCII.GetBytes("inside"));
        var outer = new RpfWriter();
        outer.Add("Common/Data/Gta.DAT", Encoding.ASCII.GetBytes("hello"));
        outer.Add("dlc.rpf", inner.ToArray());
        outer.Write(temp.File("x64a.rpf"));
        System.IO.File.WriteAllBytes(temp.File("broken.rpf"), Encoding.ASCII.GetBytes("RPF8 not an archive"));

        using var files = new RpfFileSystem(new NoKeys());
        files.Open(new GameInstallation(temp.Path, GameEdition.Legacy, "test"));

        Assert.Equal("hello", Encoding.ASCII.GetString(files.ReadFile(@"x64a.rpf\common\data\gta.dat")!));
        Assert.Equal("inside", Encoding.ASCII.GetString(files.ReadFile(@"x64a.rpf\dlc.rpf\data\inner.txt")!));
        Assert.Null(files.ReadFile(@"x64a.rpf\missing.txt"));
        Assert.Equal([@"x64a.rpf", @"x64a.rpf\dlc.rpf"], files.EnumerateArchives());
        // The broken archive is reported and skipped; the good one still opens.
        Assert.Contains(files.Errors, e => e.StartsWith("broken.rpf"));
    }

    [Fact]
    public void LooseFilesFoundWhenTheGameFolderEndsInASeparator()
    {
        using var temp = new TempFolder();
        Directory.CreateDirectory(temp.File("data"));
        System.IO.File.WriteAllText(temp.File("data/gta.dat"), "loose");
        using var classic = new ClassicFileSystem();
        classic.Open(temp.Path + System.IO.Path.DirectorySeparatorChar, ClassicGame.ViceCity);
        using var gta4 = new Gta4FileSystem();
        gta4.Open(temp.Path + System.IO.Path.DirectorySeparatorChar);

        Assert.Equal("loose", Encoding.ASCII.GetString(classic.ReadFile("data/gta.dat")!));
        Assert.Equal("loose", Encoding.ASCII.GetString(gta4.ReadFile("data/gta.dat")!));
    }
}
