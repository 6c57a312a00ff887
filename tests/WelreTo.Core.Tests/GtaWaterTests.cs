using System.Text;
using WelreTo.Core.Gta.WaterLook;

namespace WelreTo.Core.Tests;

public class GtaWaterTests
{
    const string Water = """
        <WaterData>
         <WaterQuads>
          <Item><minX value="0" /><maxX value="50" /><minY value="0" /><maxY value="100" /><z value="1" /></Item>
          <Item><minX value="40" /><maxX value="60" /><minY value="40" /><maxY value="60" /><z value="5" /><Type value="1" /></Item>
          <Item><minX value="0" /><maxX value="10" /><minY value="0" /><maxY value="10" /><z value="50" /><IsInvisible value="true" /></Item>
         </WaterQuads>
         <CalmingQuads>
          <Item><minX value="0" /><maxX value="1" /><minY value="0" /><maxY value="1" /><fDampening value="1.5" /></Item>
         </CalmingQuads>
         <WaveQuads>
          <Item><minX value="0" /><maxX value="1" /><minY value="0" /><maxY value="1" /><Amplitude value="-2" /><XDirection value="3" /><YDirection value="4" /></Item>
         </WaveQuads>
        </WaterData>
        """;

    [Fact]
    public void WaterMapTakesTheHighestQuadAndTheOceanBeyondTheMap()
    {
        var map = WaterMap.Load(f => f == WaterMap.WaterFiles[0] ? Encoding.UTF8.GetBytes(Water) : null);
        Assert.Empty(map.Errors);                        // only the first file is required
        Assert.Equal(2, map.Quads.Count);                 // the invisible row is skipped
        Assert.Equal(5f, map.HeightAt(45, 45));           // the higher quad wins
        Assert.Null(map.HeightAt(59, 59));                // the cut corner of the triangle quad is dry
        Assert.Null(map.HeightAt(55, 10));                // dry land inside the map's box
        Assert.Equal(0f, map.HeightAt(150, 50));          // beyond the main file's box: open sea
        Assert.Equal(1f, Assert.Single(map.Calming).Dampening);
        var wave = Assert.Single(map.Waves);
        Assert.Equal(0f, wave.Amplitude);
        Assert.Equal(0.6f, wave.Direction.X, 5);
    }

    [Fact]
    public void WaterFilesThatAreMissingOrBrokenAreReported()
    {
        var none = WaterMap.Load(_ => null);
        Assert.Single(none.Errors);
        Assert.Null(none.HeightAt(0, 0));                 // no main file: no ocean either

        var broken = WaterMap.Load(f => Encoding.UTF8.GetBytes(f == WaterMap.WaterFiles[0] ? Water : "<WaterData><WaterQuads>"));
        Assert.Single(broken.Errors);
        Assert.Equal(2, broken.Quads.Count);              // the good file still loads
    }
}
