using WelreTo.Core.Gta.Game;
using WelreTo.Core.Gta.Import;

namespace WelreTo.Core.Tests;

public class GtaImportTests
{
    [Fact]
    public void GameFilesAndImporterRefuseWhatIsNotTheirs()
    {
        var dir = Path.Combine(Path.GetTempPath(), "welreto_tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        Assert.False(GameFiles.LooksLikeGta(dir, out _));
        Assert.Throws<DirectoryNotFoundException>(() => GameFiles.Open(dir, null));
        File.WriteAllText(Path.Combine(dir, "GTA5_Enhanced.exe"), "");
        Assert.True(GameFiles.LooksLikeGta(dir, out var gen9));
        Assert.True(gen9);

        Assert.True(GtaImporter.CanImport("a/B.YDR.xml"));
        Assert.False(GtaImporter.CanImport("a/b.obj"));
        var obj = Path.Combine(dir, "b.obj");
        File.WriteAllText(obj, "");
        Assert.Throws<NotSupportedException>(() => GtaImporter.Import(obj));
    }
}
