/*
 * Checks that AppSettings writes its settings to settings.json under DataDir and reads them back
 * unchanged. A file with MapLookVersion 1 has its map-look values reset and is raised to version
 * 2, while other values are kept. Unparsable JSON yields the default settings.
 */
using WelreTo.Editor;

namespace Landenor.Tests;

// AppSettings.DataDir is static, so these tests run one after the other.
[Collection("AppSettings")]
public class AppSettingsTests : IDisposable
{
    /// <summary>
    /// DataDir is static and shared by the whole test run, so the real value is kept here and
    /// restored in Dispose.
    /// </summary>
    private readonly string old = AppSettings.DataDir;
    private readonly string dir = Path.Combine(Path.GetTempPath(), "landenor-settings-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// The "nested" folder does not exist yet. A first Load there gives defaults, and Save has to
    /// create the folder itself.
    /// </summary>
    public AppSettingsTests() => AppSettings.DataDir = Path.Combine(dir, "nested");

    public void Dispose()
    {
        AppSettings.DataDir = old;
        try { Directory.Delete(dir, true); } catch { }
    }

    [Fact]
    public void SavedSettingsLoadBack()
    {
        var s = AppSettings.Load();
        Assert.Equal(2, s.MapLookVersion);
        s.Mode = UiMode.Max;
        s.Keymap = Keymap.Industry;
        s.GridStep = 0.25f;
        s.MapShadowDistance = 300f;
        s.RecentFiles.Add("/maps/a.mmx");
        s.CustomKeys["grab"] = "G";
        s.FamilyOverrides["fam"] = 42;
        s.GtaFolder = "/games/gta";
        s.Save();

        var back = AppSettings.Load();
        Assert.Equal(UiMode.Max, back.Mode);
        Assert.Equal(Keymap.Industry, back.Keymap);
        Assert.Equal(0.25f, back.GridStep);
        Assert.Equal(300f, back.MapShadowDistance);
        Assert.Equal(new[] { "/maps/a.mmx" }, back.RecentFiles);
        Assert.Equal("G", back.CustomKeys["grab"]);
        Assert.Equal(42, back.FamilyOverrides["fam"]);
        Assert.Equal("/games/gta", back.GtaFolder);
    }

    [Fact]
    public void OlderLookIsResetOnceAndBadFileGivesDefaults()
    {
        var file = Path.Combine(AppSettings.DataDir, "settings.json");
        Directory.CreateDirectory(AppSettings.DataDir);
        File.WriteAllText(file, "{\"MapLookVersion\":1,\"MapShadowDistance\":50,\"GridStep\":0.5}");
        var s = AppSettings.Load();
        // The shadow distance 50 from the version-1 file is replaced by 1000, while GridStep 0.5
        // survives the upgrade.
        Assert.Equal(1000f, s.MapShadowDistance);
        Assert.Equal(0.5f, s.GridStep);
        Assert.Equal(2, s.MapLookVersion);

        File.WriteAllText(file, "{ not json");
        // For a broken file Load gives the defaults, whose GridStep is 0.1.
        Assert.Equal(0.1f, AppSettings.Load().GridStep);
    }
}
