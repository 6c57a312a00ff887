using System.Numerics;
using System.Text;
using WelreTo.Core.Gta.WaterLook;
using WelreTo.Rendering;

namespace Landenor.Tests;

public class MapLookTests
{
    static WaterMap Map(string items) => WaterMap.Load(path => path.EndsWith(@"gta5\water.xml")
        ? Encoding.UTF8.GetBytes("<WaterData><WaterQuads>" + items + "</WaterQuads></WaterData>") : null);

    static string Quad(float minX, float maxX, float minY, float maxY, int type) =>
        $"<Item><minX value=\"{minX}\"/><maxX value=\"{maxX}\"/><minY value=\"{minY}\"/><maxY value=\"{maxY}\"/><Type value=\"{type}\"/><z value=\"2\"/></Item>";

    [Fact]
    public void TheGameWaterDrawsTheCellsOfEachQuadsDrawnPartAndTheOpenSeaRoundTheMainList()
    {
        // A 40 m square is 10 x 10 cells of 4 m; the corner triangle keeps the cells under its diagonal.
        var (verts, indices, open) = GameWaterRenderer.Build(Map(Quad(0, 40, 0, 40, 0) + Quad(100, 140, 0, 40, 1)));
        Assert.True(open);
        var cells = new List<Vector3>();
        for (int i = 0; i < indices.Count; i += 6)
            cells.Add((verts[(int)indices[i]] + verts[(int)indices[i + 5]]) / 2);
        Assert.Equal(100, cells.Count(c => c.X < 40 && c.Z == 2));
        var corner = cells.Where(c => c.X > 100 && c.X < 140 && c.Z == 2).ToList();
        Assert.Equal(55, corner.Count);
        Assert.All(corner, c => Assert.True(c.X - 100 + c.Y <= 40));
        // The sea lies at the ocean's height outside the main list's bounds, never over them.
        Assert.DoesNotContain(cells, c => c.Z == 0 && c.X > 0 && c.X < 140 && c.Y > 0 && c.Y < 40);
        Assert.Contains(cells, c => c.Z == 0);
    }

    [Fact]
    public void ANightLampBurnsInItsHoursOnly()
    {
        // The game's default night hours: 20:00 to 05:59.
        uint night = WelreTo.Core.Gta.Map.DistantLights.NightHours;
        Assert.True(LampLightRenderer.LitAt(night, 22));
        Assert.True(LampLightRenderer.LitAt(night, 3));
        Assert.False(LampLightRenderer.LitAt(night, 13));
        Assert.False(LampLightRenderer.LitAt(night, 6));
    }
}
