using System.Numerics;
using NodeRunner.Data.Textures;
using NodeRunner.Render;

namespace NodeRunner.Render.Tests;

public class TextureAverageTests
{
    private static Vector4? Average(TextureFormat format, int size, int mipLevels, byte[] data)
    {
        var texture = new TextureData { NameHash = 0, Name = "t", Width = size, Height = size, MipLevels = mipLevels, Format = format, Data = data };
        return TextureAverage.Of(texture, TextureLayout.GetMipLevels(texture));
    }

    [Fact]
    public void ThreeColourBlocksAverageWithTheirTransparentTexels()
    {
        // Blue then red (blue's 565 value is the smaller): the three-colour mode. Eight texels take
        // the midpoint, eight are transparent black.
        byte[] block = [0x1F, 0x00, 0x00, 0xF8, 0xAA, 0xAA, 0xFF, 0xFF];

        var average = Average(TextureFormat.Bc1, 4, 1, block)!.Value;

        Assert.True(Vector4.Distance(new Vector4(0.25f, 0, 0.25f, 0.5f), average) < 1e-5f);
    }

    [Fact]
    public void TheSmallestLevelIsReadInRedGreenBlueOrder()
    {
        // A 2×2 blue-green-red-alpha texture with a 1×1 level of pure blue after it.
        byte[] data = [.. Enumerable.Repeat<byte>(0, 16), 255, 0, 0, 255];

        Assert.Equal(new Vector4(0, 0, 1, 1), Average(TextureFormat.B8G8R8A8, 2, 2, data));
        Assert.Null(Average(TextureFormat.Bc7, 4, 1, new byte[16]));
    }
}
