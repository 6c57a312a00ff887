using System.Numerics;
using WelreTo.Core.Gta.Check;
using WelreTo.Core.Gta.Export;
using WelreTo.Core.Gta.Library;
using WelreTo.Core.Mesh;
using WelreTo.Core.Scenes;

namespace WelreTo.Core.Tests;

public class GtaCheckerTests
{
    [Fact]
    public void CheckerFindsAnOutwardRoomAndItsFixTurnsItIn()
    {
        var scene = new Scene();
        var room = scene.Add("room_a", Primitives.Box(4, 4, 3), Vector3.Zero, GtaObjectType.MloRoom);

        // A plain box used as a room is an error, because its faces point outward.
        var outward = Assert.Single(GtaChecker.Run(scene), i => i.ObjectId == room.Id && i.Message.Contains("face outward"));
        Assert.Equal(CheckLevel.Error, outward.Level);
        // Fix is nullable; this issue must carry one, and running it flips the room's faces
        // inward.
        outward.Fix!();

        var after = GtaChecker.Run(scene);
        Assert.DoesNotContain(after, i => i.Message.Contains("face outward"));
        Assert.DoesNotContain(after, i => i.ObjectId == room.Id && i.Level == CheckLevel.Error);
    }

    [Fact]
    public void MissingTextureOfAnExportedModelIsAnError()
    {
        var scene = new Scene();
        var mat = scene.AddMaterial("brick", new Vector3(0.5f));
        // A fresh GUID folder under the temp path, so the texture file cannot exist.
        mat.DiffuseTexture = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "brick.png");
        var wall = scene.Add("wall", Primitives.Box(1, 1, 1, mat: mat.Id), Vector3.Zero, GtaObjectType.Model);

        var issue = Assert.Single(GtaChecker.Run(scene), i => i.Group == "Textures");
        Assert.Equal(CheckLevel.Error, issue.Level);
        Assert.Contains("brick.png", issue.Message);

        // A model bound to a game archetype is not exported as geometry, so its textures are not checked.
        wall.Gta.GameArchetype = "prop_wall_01";
        Assert.DoesNotContain(GtaChecker.Run(scene), i => i.Group == "Textures");
    }

    [Fact]
    public void ProjectRulesWarnAndTheirFixesClear()
    {
        var scene = new Scene();
        // An empty scene yields one issue whose message is the ready line.
        Assert.Equal("Ready for GTA: no error found.", GtaChecker.Run(scene)[0].Message);

        // The name breaks ^[a-z0-9_]+$ with capitals, a space and '!'. The fix for the size of
        // 2048 brings it to 1024.
        scene.Gta.ResourceName = "My Map!";
        scene.Gta.MaxTextureSize = 2048;
        var issues = GtaChecker.Run(scene);
        Assert.All(issues.Where(i => i.Group is "Project" or "Textures"), i => Assert.Equal(CheckLevel.Warning, i.Level));
        foreach (var i in issues.Where(i => i.Fix != null)) i.Fix!();

        Assert.Equal(1024, scene.Gta.MaxTextureSize);
        Assert.Matches("^[a-z0-9_]+$", scene.Gta.ResourceName);
        Assert.Equal("Ready for GTA: no error found.", GtaChecker.Run(scene)[0].Message);
    }

    [Fact]
    public void DdsWithoutMipmapsIsConvertedByItsFix()
    {
        var dir = Path.Combine(Path.GetTempPath(), "welreto_tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, "tile.dds");
        File.WriteAllBytes(path, DdsEncoder.Encode(RgbaImage.Solid(8, 8, 200, 100, 50), DdsFormat.Dxt1, 1024, mips: false));
        var scene = new Scene();
        var mat = scene.AddMaterial("tile", new Vector3(0.5f));
        mat.DiffuseTexture = path;
        scene.Add("floor", Primitives.Box(1, 1, 1, mat: mat.Id), Vector3.Zero, GtaObjectType.Model);

        var issue = Assert.Single(GtaChecker.Run(scene), i => i.Group == "Textures");
        Assert.Contains("no mipmaps", issue.Message);
        issue.Fix!();

        Assert.DoesNotContain(GtaChecker.Run(scene), i => i.Group == "Textures");
        // The fix keeps the original as tile.orig.dds and rewrites tile.dds with a mip chain.
        Assert.True(File.Exists(Path.Combine(dir, "tile.orig.dds")));
        Assert.True(TextureBank.DdsInfo(File.ReadAllBytes(path), out var w, out _, out var mips, out _));
        Assert.Equal(8, w);
        Assert.True(mips > 1);
        // The converted file still holds the colour (DXT1 keeps 5/6/5 bits of it).
        var img = TextureReader.Load(Path.Combine(dir, "tile.orig.dds"))!;
        Assert.InRange(img.Pixels[0], 195, 205);
        Assert.InRange(img.Pixels[1], 95, 105);
    }

    // The viewport draws see-through materials (glass, decals) in its alpha pass, blended over
    // the solid pass, which takes the rest, cutouts and opaque lit glass included.
    [Fact]
    public void SeeThroughMaterialsWaitForTheAlphaPass()
    {
        static bool Alpha(string shader) => new WelreTo.Core.Gta.GtaMaterial { Shader = shader }.Preset.AlphaBlended;
        Assert.True(Alpha("glass"));
        Assert.True(Alpha("decal_dirt"));
        Assert.False(Alpha("normal_cutout"));
        Assert.False(Alpha("glass_emissive"));
        Assert.False(Alpha("normal_spec"));
    }
}
