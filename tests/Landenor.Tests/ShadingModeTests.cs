using WelreTo.Rendering;

namespace Landenor.Tests;

public class ShadingModeTests
{
    // PrepareLighting gathers the scene lights and sun shadows only for ShadingMode.Material, and
    // MapSkyOn asks for Shading == 0: both are the Realistic look views start in, while the
    // Shading menu lists each value once, Flat Color the last.
    [Fact]
    public void TheLightsModeIsTheRealisticLookAndTheMenuListsSixModes()
    {
        Assert.Equal(ShadingMode.Realistic, ShadingMode.Material);
        Assert.Equal(0, (int)ShadingMode.Realistic);
        var menu = Enum.GetValues<ShadingMode>().Distinct().ToList();
        Assert.Equal(6, menu.Count);
        Assert.Equal(ShadingMode.FlatColour, menu[^1]);
    }
}
